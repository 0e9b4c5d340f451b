using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
namespace RaldaRix.Core.Hce;
/// <summary>
/// The clinic's data export and import. An ordinary zip would hand the patients' records
/// to whoever found it, so the file is always encrypted: the password is turned into a key with
/// PBKDF2 (600,000 iterations of SHA-256) and the contents are sealed with AES-256-GCM.
///
/// The file is written in chunks rather than in one block, so neither backup nor restore has to
/// keep the whole contents in memory.
///
/// <para>Layout: header (magic, format version, iteration count, salt, nonce prefix) followed by
/// sealed chunks — a little-endian length, a 16-byte tag and the ciphertext. Each chunk's nonce
/// is the shared 4-byte prefix plus a 64-bit counter, and its associated data binds the header,
/// the chunk's index and a last-chunk marker, so a reordered, swapped or truncated file is
/// rejected just like a modified one. A file that ends in the middle of a chunk is reported as
/// incomplete (it was cut off when it was copied), not as wrong.</para>
/// </summary>
public static class ClinicBackup
{
    private static readonly byte[] Magic = "DFHCE"u8.ToArray();
    private const byte FormatVersion = 1;
    public const int Iterations = 600_000;
    private const int ChunkSize = 1 << 20;
    public const int MinPasswordLength = 8;
    public const string DatabaseEntry = "clinica.db";
    public const string DocumentsEntry = "documentos/";
    public static string? Weakness(string? password)
        => string.IsNullOrEmpty(password) || password.Length < MinPasswordLength
            ? $"La contraseña del respaldo debe tener al menos {MinPasswordLength} caracteres."
            : null;
    /// <summary>Encrypts <paramref name="plain"/> into <paramref name="destination"/>, chunk by chunk.</summary>
    public static async Task EncryptAsync(Stream plain, Stream destination, string password,
        CancellationToken ct = default, int iterations = Iterations)
    {
        // The password is checked before anything is written, so a rejected password leaves the
        // destination untouched.
        if (Weakness(password) is { } problem) throw new ClinicException(problem);
        var salt = RandomNumberGenerator.GetBytes(16);
        var prefix = RandomNumberGenerator.GetBytes(4);
        // The header is 30 bytes: 5 of magic, 1 of version, 4 of iteration count, 16 of salt and 4
        // of nonce prefix. It is written before any chunk and is bound into every chunk's
        // associated data.
        var header = new byte[Magic.Length + 1 + 4 + 16 + 4];
        Magic.CopyTo(header, 0);
        header[Magic.Length] = FormatVersion;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(Magic.Length + 1), iterations);
        salt.CopyTo(header, Magic.Length + 5);
        prefix.CopyTo(header, Magic.Length + 21);
        await destination.WriteAsync(header, ct);
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            using var aes = new AesGcm(key, 16);
            // Read one chunk ahead, so the last one is sealed as the final chunk.
            var current = new byte[ChunkSize];
            var next = new byte[ChunkSize];
            var read = await FillAsync(plain, current, ct);
            var currentLen = read;
            long index = 0;
            for (;;)
            {
                // A chunk shorter than ChunkSize can only come at the end of the input, so the
                // next read is skipped. An empty input still produces one zero-length chunk marked
                // as last.
                read = currentLen == ChunkSize ? await FillAsync(plain, next, ct) : 0;
                var nextLen = read;
                var last = nextLen == 0;
                var nonce = Nonce(prefix, index);
                var aad = Aad(header, index, last);
                var cipher = new byte[currentLen];
                var tag = new byte[16];
                aes.Encrypt(nonce, current.AsSpan(0, currentLen), cipher, tag, aad);
                var lenBuf = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(lenBuf, currentLen);
                await destination.WriteAsync(lenBuf, ct);
                await destination.WriteAsync(tag, ct);
                await destination.WriteAsync(cipher, ct);
                if (last) break;
                (current, next) = (next, current);
                currentLen = nextLen;
                index++;
            }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        await destination.FlushAsync(ct);
    }
    /// <summary>Decrypts <paramref name="source"/> into <paramref name="plain"/>, chunk by chunk.</summary>
    public static async Task DecryptAsync(Stream source, Stream plain, string password, CancellationToken ct = default)
    {
        // The last-chunk marker is inferred from Position reaching Length, which needs a seekable
        // stream.
        if (!source.CanSeek) throw new NotSupportedException("The backup must be read from a seekable stream (a file).");
        var header = new byte[Magic.Length + 1 + 4 + 16 + 4];
        if (await FillAsync(source, header, ct) != header.Length
            || !header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new ClinicException("Este archivo no es un respaldo de la HCE de RaldaRix.");
        if (header[Magic.Length] != FormatVersion) throw new ClinicException("Este respaldo es de una versión más nueva. Actualice RaldaRix.");
        var iterations = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length + 1));
        // The count comes from the file, so it is bounded before deriving the key. A damaged
        // header cannot ask for billions of PBKDF2 rounds, or for too few.
        if (iterations < 10_000 || iterations > 10_000_000) throw new ClinicException("El respaldo está dañado.");
        var salt = header.AsSpan(Magic.Length + 5, 16).ToArray();
        var prefix = header.AsSpan(Magic.Length + 21, 4).ToArray();
        // A null password is derived like an empty one, so it fails at the tag check like any
        // wrong password.
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            using var aes = new AesGcm(key, 16);
            long index = 0;
            var lenBuf = new byte[4];
            var tag = new byte[16];
            for (;;)
            {
                if (await FillAsync(source, lenBuf, ct) != 4) throw new ClinicException("El respaldo está incompleto (se cortó al copiarlo).");
                var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
                // The length is bounded before allocating, because a damaged value could otherwise
                // ask for up to 2 GB.
                if (len < 0 || len > ChunkSize) throw new ClinicException("El respaldo está dañado.");
                var cipher = new byte[len];
                if (await FillAsync(source, tag, ct) != 16 || await FillAsync(source, cipher, ct) != len)
                    throw new ClinicException("El respaldo está incompleto (se cortó al copiarlo).");
                // If a file is cut exactly at a chunk boundary, the chunk it now ends on is opened
                // as last. That chunk was sealed as not-last, so authentication fails.
                var last = source.Position >= source.Length;
                var open = new byte[len];
                // Nothing reaches the output until its chunk has authenticated.
                try { aes.Decrypt(Nonce(prefix, index), cipher, tag, open, Aad(header, index, last)); }
                catch (AuthenticationTagMismatchException)
                {
                    // Only the first chunk can say the password is wrong: the rest fail only because
                    // the file was modified, reordered or cut short.
                    throw new ClinicException(index == 0
                        ? "La contraseña no es correcta (o el archivo fue modificado)."
                        : "El respaldo fue modificado o está dañado.");
                }
                await plain.WriteAsync(open, ct);
                if (last) break;
                index++;
            }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    private static byte[] Nonce(byte[] prefix, long index)
    {
        // The nonce is 12 bytes: the 4-byte prefix, then the index as 8 little-endian bytes. For
        // index 1, bytes 4..11 are 01 00 00 00 00 00 00 00.
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteInt64LittleEndian(nonce.AsSpan(4), index);
        return nonce;
    }
    private static byte[] Aad(byte[] header, long index, bool last)
    {
        // Associated data is the 30-byte header, then the 8-byte index, then 1 marker byte: 39
        // bytes in all.
        var aad = new byte[header.Length + 8 + 1];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(header.Length), index);
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }
    /// <summary>Restores into an empty directory: refuses a non-empty one rather than merging.</summary>
    public static async Task RestoreToAsync(Stream source, string password, string emptyDirectory, CancellationToken ct = default)
    {
        Directory.CreateDirectory(emptyDirectory);
        if (Directory.EnumerateFileSystemEntries(emptyDirectory).Any())
            throw new ClinicException("Elija una carpeta vacía para restaurar el respaldo.");
        // The decrypted zip is staged inside the target folder and deleted in the finally block,
        // whether or not the restore succeeds.
        var zipPath = Path.Combine(emptyDirectory, ".restaurando.zip");
        try
        {
            await using (var zipOut = File.Create(zipPath))
                await DecryptAsync(source, zipOut, password, ct);
            var fullDirectory = Path.GetFullPath(emptyDirectory);
            // The trailing separator keeps a sibling such as "dir2" from passing the prefix check
            // for "dir".
            var root = Path.EndsInDirectorySeparator(fullDirectory) ? fullDirectory : fullDirectory + Path.DirectorySeparatorChar;
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // Directory entries are skipped; folders are created from each file's own path
                // instead.
                if (entry.FullName.EndsWith('/')) continue;
                var target = Path.GetFullPath(Path.Combine(emptyDirectory, entry.FullName));
                // An entry whose path resolves outside the target folder, for example through
                // "..", fails the whole restore.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new ClinicException("El respaldo está dañado.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Without overwrite, a duplicate entry name throws instead of replacing the
                // earlier file.
                entry.ExtractToFile(target);
            }
        }
        finally { File.Delete(zipPath); }
    }
    /// <summary>
    /// This returns fewer bytes than the buffer holds only when the stream ends first.
    /// </summary>
    private static async Task<int> FillAsync(Stream s, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = await s.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
