/*
 * Wraps the Windows PC/SC smart-card API to find a reader, connect to its card and exchange APDUs.
 * Connect lists readers through a short-lived context, then opens a second context that the
 * returned instance keeps with the card handle and the negotiated protocol until Dispose releases
 * them. Transmit passes each command to ApduChaining, which calls TransmitRaw for every raw APDU.
 * The ATR is read once at connect time and also serves as the card's identity.
 */
using System.Runtime.InteropServices;

namespace RaldaRix.Core.Card;

/// <summary>
/// Acceso a la tarjeta a través de PC/SC con las funciones nativas de <c>winscard.dll</c>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PcscTransport : IApduTransport, IDisposable, ICardIdentity
{
    /// <summary>
    /// Shared mode lets other processes use the card at the same time; LeaveCard disconnects
    /// without resetting or ejecting it.
    /// </summary>
    private const uint ScopeUser = 0;
    private const uint ShareShared = 2;
    private const uint ProtocolT0 = 0x1;
    private const uint ProtocolT1 = 0x2;
    private const uint LeaveCard = 0;

    /// <summary>
    /// Not readonly so Dispose can zero them; zero marks a handle as released, so a second Dispose
    /// does nothing.
    /// </summary>
    private nint _context;
    private nint _card;
    private readonly uint _protocol;

    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(uint scope, nint r1, nint r2, out nint context);
    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(nint context);
    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint context, string? groups, char[]? readers, ref uint length);
    [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(nint context, string reader, uint shareMode, uint preferredProtocols,
                                           out nint card, out uint activeProtocol);
    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(nint card, uint disposition);
    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(nint card, ref ScardIoRequest sendPci, byte[] sendBuffer, uint sendLength,
                                            nint recvPci, byte[] recvBuffer, ref uint recvLength);
    [DllImport("winscard.dll", EntryPoint = "SCardStatusW", CharSet = CharSet.Unicode)]
    private static extern int SCardStatus(nint card, char[]? readerName, ref uint readerLen,
                                          out uint state, out uint protocol, byte[] atr, ref uint atrLen);

    public string Description { get; }
    public int MaxReadChunk => 223;

    /// <summary>
    /// ATR de la tarjeta conectada; vacío si no se pudo leer. Se expone también como identidad.
    /// </summary>
    public byte[] Atr { get; }

    private PcscTransport(nint context, nint card, uint protocol, string reader, byte[] atr)
    {
        _context = context;
        _card = card;
        _protocol = protocol;
        Atr = atr;
        // Any protocol value other than T=1 is reported as T=0.
        Description = $"PC/SC: {reader} (T={(protocol == ProtocolT1 ? 1 : 0)})";
    }

    /// <summary>
    /// Lectores que no son físicos sino virtuales (Windows Hello, tarjetas inteligentes virtuales).
    /// Se descartan al buscar un lector sin indicar su nombre.
    /// </summary>
    public static bool IsVirtual(string reader)
        => reader.Contains("Windows Hello", StringComparison.OrdinalIgnoreCase)
        || reader.Contains("Virtual", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lectores conectados al ordenador, sean o no virtuales.</summary>
    public static IReadOnlyList<string> ListReaders()
    {
        Check(SCardEstablishContext(ScopeUser, 0, 0, out nint ctx), "Iniciar servicio de tarjetas");
        try
        {
            uint len = 0;
            // First call passes no buffer and only gets the required length in characters; the
            // second call fills a buffer of that size.
            int rc = SCardListReaders(ctx, null, null, ref len);
            // No readers is an empty list, not an error.
            if (rc == unchecked((int)0x8010002E)) return [];   // SCARD_E_NO_READERS_AVAILABLE
            Check(rc, "Listar lectores");

            // The result is a multi-string: names separated by NUL with a trailing double NUL, so
            // splitting with RemoveEmptyEntries drops the empty tail.
            char[] buf = new char[len];
            Check(SCardListReaders(ctx, null, buf, ref len), "Listar lectores");
            return new string(buf, 0, (int)len).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        finally
        {
            // Released even when Check throws.
            SCardReleaseContext(ctx);
        }
    }

    /// <summary>
    /// Abre el primer lector no virtual con tarjeta, o el primero cuyo nombre contenga
    /// <paramref name="readerName"/> si se indica. Admite los protocolos T=0 y T=1.
    /// </summary>
    public static PcscTransport Connect(string? readerName = null)
    {
        IReadOnlyList<string> readers = ListReaders();
        if (readers.Count == 0) throw new CardException("No hay lectores de tarjetas conectados.");

        // On success this context is owned by the new instance and freed in Dispose; it is
        // released here only when no reader connects.
        Check(SCardEstablishContext(ScopeUser, 0, 0, out nint ctx), "Iniciar servicio de tarjetas");

        // An explicit name matches any reader containing it, ignoring case, virtual ones included.
        IEnumerable<string> candidates = readerName is null
            ? readers.Where(x => !IsVirtual(x))
            : readers.Where(x => x.Contains(readerName, StringComparison.OrdinalIgnoreCase));

        foreach (string reader in candidates)
        {
            // A reader that fails to connect is skipped; the first success wins, and proto
            // receives the protocol actually negotiated, T=0 or T=1.
            if (SCardConnect(ctx, reader, ShareShared, ProtocolT0 | ProtocolT1, out nint card, out uint proto) == 0)
                return new PcscTransport(ctx, card, proto, reader, ReadAtr(card));
        }

        // Also reached when the filter leaves no candidates.
        SCardReleaseContext(ctx);
        throw new CardException("No hay tarjeta en el lector (o el DNIe no se detecta). Inserte o acerque el DNIe.");
    }

    public string IdentityKind => "ATR";

    public byte[] Identity => Atr;

    // Los comandos largos se encadenan antes de enviarlos al lector.
    public ApduResponse Transmit(CommandApdu command) => ApduChaining.Transmit(command, TransmitRaw);

    private ApduResponse TransmitRaw(byte[] apdu)
    {
        // The send PCI carries the protocol negotiated at connect time; passing 0 as recvPci sends
        // a null receive PCI.
        ScardIoRequest pci = new() { Protocol = _protocol, PciLength = (uint)Marshal.SizeOf<ScardIoRequest>() };
        // Room for 65536 data bytes plus the two status bytes; recvLen goes in as capacity and
        // comes back as the received length.
        byte[] recv = new byte[65536 + 2];
        uint recvLen = (uint)recv.Length;

        Check(SCardTransmit(_card, ref pci, apdu, (uint)apdu.Length, 0, recv, ref recvLen), "Enviar comando a la tarjeta");
        return ApduResponse.Parse(recv[..(int)recvLen]);
    }

    private static byte[] ReadAtr(nint card)
    {
        uint readerLen = 0, protocol;
        // atrLen goes in as buffer size and returns the real ATR length used to trim the array;
        // readerLen 0 with a null buffer skips the reader name.
        uint atrLen = 36;
        byte[] atr = new byte[36];
        // Si falla, se sigue sin ATR.
        return SCardStatus(card, null, ref readerLen, out _, out protocol, atr, ref atrLen) == 0
            ? atr[..(int)atrLen]
            : [];
    }

    private static void Check(int rc, string what)
    {
        // Any nonzero code is an error, shown as eight hex digits, e.g. 0x8010002E.
        if (rc != 0) throw new CardException($"{what}: error de lector 0x{rc:X8}.");
    }

    public void Dispose()
    {
        // The card is disconnected before its context is released.
        if (_card != 0) { SCardDisconnect(_card, LeaveCard); _card = 0; }
        if (_context != 0) { SCardReleaseContext(_context); _context = 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScardIoRequest
    {
        public uint Protocol;
        public uint PciLength;
    }
}
