namespace RaldaRix.Core.Card;

/// <summary>Resultado de un SELECT: si la tarjeta lo aceptó, su estado y el tamaño que declara el FCI.</summary>
public sealed record SelectedFile(bool Ok, ushort StatusWord, int? Size);

/// <summary>Comandos básicos de ISO/IEC 7816-4: SELECT y READ BINARY.</summary>
public static class Iso7816
{
    private static readonly byte[] MasterFile = [0x3F, 0x00];

    public static SelectedFile SelectMasterFile(IApduTransport t)
        => Selected(t.Transmit(new CommandApdu(0x00, 0xA4, 0x00, 0x0C, MasterFile)));

    /// <summary>SELECT por identificador de fichero, sin pedir el FCI.</summary>
    public static SelectedFile SelectFile(IApduTransport t, ushort fid)
        => Selected(t.Transmit(new CommandApdu(0x00, 0xA4, 0x00, 0x0C, Fid(fid))));

    /// <summary>SELECT por identificador pidiendo el FCP, de donde sale el tamaño del fichero.</summary>
    public static SelectedFile SelectWithFci(IApduTransport t, ushort fid)
        => Selected(t.Transmit(new CommandApdu(0x00, 0xA4, 0x00, 0x04, Fid(fid), 256)));

    /// <summary>SELECT de una aplicación por su AID.</summary>
    public static SelectedFile SelectApplication(IApduTransport t, byte[] aid)
        => Selected(t.Transmit(new CommandApdu(0x00, 0xA4, 0x04, 0x0C, aid)));

    /// <summary>SELECT con el modo <paramref name="p1"/> (8 = ruta desde el MF); null si la tarjeta no lo acepta.</summary>
    public static SelectedFile? Select(IApduTransport t, byte p1, byte[] path)
    {
        // Requests the FCP with Le 256. A rejection returns null rather than a result with Ok
        // false.
        var f = Selected(t.Transmit(new CommandApdu(0x00, 0xA4, p1, 0x04, path, 256)));
        return f.Ok ? f : null;
    }

    /// <summary>
    /// Lee el fichero seleccionado (o el de identificador corto <paramref name="shortFileId"/>) en
    /// tramos de <see cref="IApduTransport.MaxReadChunk"/> bytes, hasta el tamaño declarado o
    /// hasta que la tarjeta indique el final, sin pasar de <paramref name="maxLength"/>.
    /// </summary>
    public static byte[] ReadWholeFile(IApduTransport t, byte? shortFileId = null, int maxLength = 16 * 1024, int? declared = null)
    {
        // A declared size never raises the cap above maxLength.
        int limit = Math.Min(declared ?? maxLength, maxLength);
        var content = new List<byte>(Math.Min(limit, 4096));
        while (content.Count < limit)
        {
            int offset = content.Count;
            // Without the short-id bit, P1-P2 hold a 15-bit offset, so 0x7FFF is the largest.
            if (offset > 0x7FFF) throw new CardException("Fichero demasiado grande para READ BINARY.");
            int want = Math.Min(t.MaxReadChunk, limit - offset);
            // El identificador corto solo va en la primera lectura, que además selecciona el fichero.
            var (p1, p2) = shortFileId is byte sfi && offset == 0
                ? ((byte)(0x80 | sfi), (byte)0)
                : ((byte)(offset >> 8), (byte)offset);
            var r = t.Transmit(new CommandApdu(0x00, 0xB0, p1, p2, null, want));
            // 6Cxx gives the correct length in its low byte, where 00 means 256. The read is
            // repeated once with that length.
            if (r.StatusWord >> 8 == 0x6C)
                r = t.Transmit(new CommandApdu(0x00, 0xB0, p1, p2, null, (r.StatusWord & 0xFF) is 0 ? 256 : r.StatusWord & 0xFF));

            // 6282 still carries the last bytes before the end of the file.
            if (r.StatusWord == 0x6282) { content.AddRange(r.Data); break; }   // fin del fichero
            // 6B00 after the first block means the offset passed the end. At offset 0 it is an
            // error.
            if (r.StatusWord == 0x6B00 && offset > 0) break;                    // se pasó del final
            r.EnsureSuccess("Leer fichero");
            content.AddRange(r.Data);
            // Without a declared size a short block ends the read. With one, reading goes on to
            // the limit.
            if (r.Data.Length == 0 || (declared is null && r.Data.Length < want)) break;
        }
        // Data beyond the limit is trimmed.
        return content.Count > limit ? content.GetRange(0, limit).ToArray() : content.ToArray();
    }

    private static byte[] Fid(ushort fid) => [(byte)(fid >> 8), (byte)fid];

    /// <summary>Estado del SELECT y tamaño del fichero: etiqueta 80 (datos) u 81 del FCP/FCI.</summary>
    private static SelectedFile Selected(ApduResponse r)
    {
        int? size = null;
        if (r.IsSuccess && r.Data.Length > 0)
        {
            try
            {
                // Looks inside an FCP (62) or FCI (6F) template, else in the raw data.
                byte[] template = Tlv.Find(r.Data, 0x62) ?? Tlv.Find(r.Data, 0x6F) ?? r.Data;
                // The size is big-endian in 1 to 4 bytes. For example, 01 F4 gives 500.
                if ((Tlv.Find(template, 0x80) ?? Tlv.Find(template, 0x81)) is { Length: > 0 and <= 4 } s)
                    size = s.Aggregate(0, (v, b) => (v << 8) | b);
            }
            catch (CardException)
            {
                // FCI ilegible: el fichero se lee hasta el final que indique la tarjeta.
            }
        }
        return new SelectedFile(r.IsSuccess, r.StatusWord, size);
    }
}
