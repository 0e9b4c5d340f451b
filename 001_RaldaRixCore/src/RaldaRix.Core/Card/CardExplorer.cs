using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RaldaRix.Core.Card;

/// <summary>
/// Lee una tarjeta inteligente con APDUs estándar y reconstruye el contenido de
/// PKCS#15, descendiendo por la ruta que el propio chip declara en cada EF
/// (EF.ODF, CDF, PrKDF y AODF) en vez de buscar ficheros para relacionarlos.
/// </summary>
public static class CardExplorer
{
    /// <summary>
    /// Aplicaciones estándar cuyo AID se puede seleccionar para saber qué se
    /// encuentra en la tarjeta.
    /// </summary>
    public static readonly (string Nombre, byte[] Aid)[] KnownApplications =
    {
        ("PKCS#15", Convert.FromHexString("A000000063504B43532D3135")),
        ("IAS-ECC", Convert.FromHexString("A000000077010800070000FE00000100")),
        ("eSign (BSI)", Convert.FromHexString("E828BD080FA000000167455349474E")),
        ("eMRTD (pasaporte/LDS)", Convert.FromHexString("A0000002471001")),
        ("IDEMIA/Oberthur PKI", Convert.FromHexString("A000000077010000070000100001"))
    };

    /// <summary>
    /// Ficheros donde suele guardarse un certificado aunque la aplicación
    /// PKCS#15 no lo declare. Se prueban en ese orden.
    /// </summary>
    private static readonly byte[][] FallbackCertificatePaths =
    [
        .. new ushort[] { 0x6004, 0x6081, 0x7004, 0x7005, 0x6001, 0x6002, 0xC000, 0xC001 }
            .Select(f => new byte[] { (byte)(f >> 8), (byte)f }),
        new byte[] { 0x60, 0x61, 0x70, 0x01 },
        new byte[] { 0x60, 0x61, 0x70, 0x02 },
        new byte[] { 0x60, 0x61, 0x70, 0x03 }
    ];

    /// <summary>
    /// This is the upper bound on the decompressed size Inflate will allocate. A header declaring
    /// more is rejected.
    /// </summary>
    private const int MaxCertificateSize = 65536;

    /// <summary>
    /// The order is: EF.DIR, the known AIDs, the PKCS#15 application (by AID or by DF 5015), its
    /// EF.ODF, the fixed identifiers, and finally the fallback certificate paths. Failures inside
    /// TryRead are only logged.
    /// </summary>
    public static CardReport Explore(IApduTransport t)
    {
        var log = new List<string>();
        var apps = new List<CardApplication>();
        var certs = new List<CardCertificate>();
        var keys = new List<CardKey>();
        var pins = new List<CardPin>();

        // The MF is selected first so that 2F00 is resolved from the root, whatever was selected
        // before.
        TryRead(t, log, "EF.DIR", () => { Iso7816.SelectMasterFile(t); return SelectAndRead(t, 0x2F00); },
            dir =>
            {
                // Entradas [APPLICATION 1] que descubren que hay más de una aplicación.
                foreach (var (tag, content) in Tlv.Parse(dir))
                {
                    // Only 61 application templates are logged. Within them, 4F is the AID and 50
                    // is the label that LabelOf reads.
                    if (tag != 0x61) continue;
                    var dfName = Tlv.Find(content, 0x4F);
                    if (dfName is not null) log.Add("EF.DIR: aplicación " + Convert.ToHexString(dfName) + " " + LabelOf(content));
                }
            });

        // Each SELECT changes the current application. That is why later reads re-select through
        // selectApp instead of relying on the last selection made here.
        foreach (var (nombre, aid) in KnownApplications)
        {
            var seleccion = Iso7816.SelectApplication(t, aid);
            apps.Add(new CardApplication(nombre, aid, seleccion.Ok));
            log.Add($"SELECT {nombre}: {seleccion.StatusWord:X4} {ApduResponse.Explain(seleccion.StatusWord)}");
        }
        // The PKCS#15 AID is preferred. Otherwise the first known application that selected
        // successfully is used.
        var pkcs15 = apps.FirstOrDefault(a => a.Name == "PKCS#15" && a.Selected) ?? apps.FirstOrDefault(a => a.Selected);
        Func<bool>? selectApp =
            pkcs15 is not null ? () => Iso7816.SelectApplication(t, pkcs15.Aid).Ok :
            // Sin reconocer la aplicación aun se puede llegar a PKCS#15 con
            // SELECT FILE por identificador estándar DF 5015.
            null;
        if (pkcs15 is null)
        {
            Iso7816.SelectMasterFile(t);
            var df = Iso7816.SelectFile(t, 0x5015);
            log.Add($"SELECT DF 5015 (PKCS#15 por id): {df.StatusWord:X4} {ApduResponse.Explain(df.StatusWord)}");
            // The closure re-selects the MF and then 5015 on every call, so each path read starts
            // from a known position.
            if (df.Ok)
                selectApp = () => { Iso7816.SelectMasterFile(t); return Iso7816.SelectFile(t, 0x5015).Ok; };
        }

        if (selectApp is not null)
        {
            // These flags are set when EF.ODF lists the object type, even if parsing yields no
            // entries. When set, the fixed identifiers are not tried.
            bool vioCdf = false, vioPrkdf = false, vioAodf = false;
            // The result is ignored. If the selection failed, reading EF.ODF fails and that
            // failure is logged.
            selectApp();

            // EF.ODF indica para cada objeto la ruta del fichero concreto.
            TryRead(t, log, "EF.ODF", () => SelectAndRead(t, 0x5031), odf =>
            {
                foreach (var (tag, value) in Tlv.Parse(odf))
                {
                    var path = FirstPath(value);
                    if (path is null) continue;
                    var file = ReadPath(t, selectApp, path, log);
                    if (file is null) continue;
                    switch (tag)
                    {
                        // These are PKCS#15 ODF tags: A4, A5 and A6 are certificate lists, A0 is
                        // private keys, and A8 is authentication objects. Other tags are ignored.
                        case 0xA4: case 0xA5: case 0xA6: vioCdf = true; certs.AddRange(ParseCdf(t, selectApp, file, log)); break;
                        case 0xA0: vioPrkdf = true; keys.AddRange(ParsePrKdf(file)); break;
                        case 0xA8: vioAodf = true; pins.AddRange(ParseAodf(file)); break;
                    }
                }
            });

            // Sin EF.ODF (o sin la entrada correspondiente) se prueban los
            // identificadores fijos: búsqueda acotada, nunca en toda la tarjeta.
            if (!vioCdf) { var f = ReadPath(t, selectApp, new byte[] { 0x60, 0x04 }, log); if (f is not null) { log.Add("CDF por id fijo 6004"); certs.AddRange(ParseCdf(t, selectApp, f, log)); } }
            if (!vioPrkdf) { var f = ReadPath(t, selectApp, new byte[] { 0x60, 0x01 }, log); if (f is not null) { log.Add("PrKDF por id fijo 6001"); keys.AddRange(ParsePrKdf(f)); } }
            // The AODF has no fixed-identifier fallback.
            if (!vioAodf) log.Add("AODF no encontrado: la referencia del PIN se buscará consultando al chip.");
        }

        // Certificado en un fichero conocido, solo si PKCS#15 no ha dado ninguno.
        if (certs.Count == 0)
        {
            // Every path is tried, not just up to the first hit, so several certificates may be
            // collected. Certificates found this way carry an empty id.
            foreach (var path in FallbackCertificatePaths)
            {
                // The 3F00 prefix makes ReadPath treat the path as absolute, so no application is
                // needed.
                var der = ReadPath(t, null, [0x3F, 0x00, .. path], log);
                if (der is null) continue;
                var cert = DecodeCertificate(der);
                if (cert is not null) { certs.Add(new CardCertificate("EF " + Convert.ToHexString(path), Array.Empty<byte>(), path, cert)); log.Add("Certificado encontrado en " + Convert.ToHexString(path)); }
            }
        }

        foreach (var k in keys) log.Add($"Clave '{k.Label}': id {Convert.ToHexString(k.Id)}, ref {k.KeyReference?.ToString("X2") ?? "-"}, ruta {(k.Path is null ? "-" : Convert.ToHexString(k.Path))}" + (k.NonRepudiation == true ? ", no repudio" : "") + (k.UserConsent > 0 ? $", PIN por firma ({k.UserConsent})" : ""));
        foreach (var p in pins) log.Add($"PIN '{p.Label}': ref {p.Reference?.ToString("X2") ?? "?"}, largo {p.MinLength}-{p.MaxLength}" + (p.PadChar is { } pc ? $", relleno {pc:X2}" : ""));
        return new CardReport(apps, certs, keys, pins, log) { Pkcs15Aid = pkcs15?.Aid };
    }

    private static void TryRead(IApduTransport t, List<string> log, string what, Func<byte[]> read, Action<byte[]> use)
    {
        // Any other exception type propagates out of Explore.
        try { var bytes = read(); log.Add($"{what}: {bytes.Length} bytes"); use(bytes); }
        catch (Exception ex) when (ex is CardException or AsnContentException) { log.Add(what + ": no disponible (" + ex.Message + ")"); }
    }

    /// <summary>
    /// Selecciona un fichero por su identificador de dos bytes y lo lee entero
    /// hasta el tamaño que declara su FCI.
    /// </summary>
    private static byte[] SelectAndRead(IApduTransport t, ushort fid)
    {
        var sel = Iso7816.SelectWithFci(t, fid);
        if (!sel.Ok) throw new CardException($"Seleccionar {fid:X4}: la tarjeta respondió {sel.StatusWord:X4} ({ApduResponse.Explain(sel.StatusWord)}).");
        // The read stops at 16 KiB even if the FCI declares a larger size.
        return Iso7816.ReadWholeFile(t, maxLength: 16 * 1024, declared: sel.Size);
    }

    /// <summary>
    /// Sigue una ruta del chip hasta leer el EF al que apunta.
    /// La ruta {3F 00, …} parte del MF; cualquier otra pasa primero por la
    /// aplicación PKCS#15 y, si esa fórmula no selecciona el fichero, prueba
    /// después desde el MF.
    /// </summary>
    private static byte[]? ReadPath(IApduTransport t, Func<bool>? selectApp, byte[] path, List<string> log)
    {
        // A path is a sequence of two-byte file identifiers. A path of odd length or shorter than
        // two bytes cannot be followed.
        if (path.Length < 2 || path.Length % 2 != 0)
        {
            log.Add("Ruta " + Convert.ToHexString(path) + ": formato no soportado");
            return null;
        }
        bool absoluta = path[0] == 0x3F && path[1] == 0x00;
        var formulas = new List<(string nombre, Func<SelectedFile?> seleccionar)>();
        // An absolute path is first tried as a single select of the remainder, then one identifier
        // at a time from the MF. A bare 3F00 gets only the step form, and SelectSteps returns null
        // for it.
        if (absoluta)
        {
            if (path.Length > 2)
                formulas.Add(("ruta", () => { var f = Iso7816.Select(t, 8, path[2..]); return f?.Ok == true ? f : null; }));
            formulas.Add(("MF paso a paso", () => { Iso7816.SelectMasterFile(t); return SelectSteps(t, path[2..]); }));
        }
        else
        {
            if (selectApp is not null)
                formulas.Add(("aplicación", () => selectApp() ? SelectSteps(t, path) : null));
            formulas.Add(("desde MF", () => { Iso7816.SelectMasterFile(t); return SelectSteps(t, path); }));
        }
        // Only the failure of the last formula reaches the log.
        string? ultimoFallo = null;
        foreach (var (nombre, seleccionar) in formulas)
        {
            try
            {
                var seleccionado = seleccionar();
                if (seleccionado is null) { ultimoFallo = "no se pudo seleccionar (" + nombre + ")"; continue; }
                return Iso7816.ReadWholeFile(t, maxLength: 16 * 1024, declared: seleccionado.Size);
            }
            catch (CardException ex) { ultimoFallo = ex.Message; // siguiente fórmula
            }
        }
        log.Add("Ruta " + Convert.ToHexString(path) + ": " + ultimoFallo);
        return null;
    }

    /// <summary>
    /// Selecciona uno a uno los identificadores de la ruta; los intermedios con
    /// SELECT FILE y el último con FCI, que queda seleccionado para leerlo.
    /// </summary>
    private static SelectedFile? SelectSteps(IApduTransport t, byte[] fids)
    {
        if (fids.Length == 0) return null;
        // Intermediate steps use plain SELECT FILE. Only the last step requests the FCI, so that
        // its declared size is known for the read.
        for (int j = 0; j + 1 < fids.Length; j += 2)
        {
            ushort fid = (ushort)((fids[j] << 8) | fids[j + 1]);
            bool ultimo = j + 2 >= fids.Length;
            var sel = ultimo ? Iso7816.SelectWithFci(t, fid) : Iso7816.SelectFile(t, fid);
            if (!sel.Ok) return null;
            if (ultimo) return sel;
        }
        return null;
    }

    // ---- contenido de los ficheros PKCS#15 ----

    private readonly record struct Node(Asn1Tag Tag, byte[] Content)
    {
        public bool Is(UniversalTagNumber u) => Tag.TagClass == TagClass.Universal && Tag.TagValue == (int)u;
        public bool IsContext(int n) => Tag.TagClass == TagClass.ContextSpecific && Tag.TagValue == n;
    }

    private static List<Node> Children(byte[] content)
    {
        var nodos = new List<Node>();
        int p = 0;
        while (p < content.Length)
        {
            // 00 and FF bytes between entries are skipped as padding. A malformed TLV ends the
            // list, which keeps whatever was parsed before it.
            if (content[p] == 0 || content[p] == 0xFF) { p++; continue; }   // relleno
            try
            {
                var span = content.AsSpan(p);
                var tag = Asn1Tag.Decode(span, out _);
                AsnDecoder.ReadEncodedValue(span, AsnEncodingRules.BER, out int offset, out int length, out int consumed);
                nodos.Add(new Node(tag, span.Slice(offset, length).ToArray()));
                p += consumed;
            }
            catch (AsnContentException) { break; }
        }
        return nodos;
    }

    /// <summary>
    /// In a PKCS#15 object, the first SEQUENCE holds the common attributes and the second the class
    /// attributes. The constructed [1] holds the type attributes, which may be wrapped in one more
    /// SEQUENCE.
    /// </summary>
    private static (List<Node> Common, List<Node> Specific, List<Node> TypeAttributes) Split(Node entry)
    {
        var campos = Children(entry.Content);
        var envoltorio = campos.Where(c => c.Is(UniversalTagNumber.Sequence)).ToList();
        var common = envoltorio.Count > 0 ? Children(envoltorio[0].Content) : new List<Node>();
        var specific = envoltorio.Count > 1 ? Children(envoltorio[1].Content) : new List<Node>();
        var attrs = new List<Node>();
        var contextual = campos.FirstOrDefault(c => c.IsContext(1) && c.Tag.IsConstructed);
        // default(Node) has null Content, which means no constructed [1] was found.
        if (contextual.Content is not null)
        {
            var hijos = Children(contextual.Content);
            attrs = hijos.Count > 0 && hijos[0].Is(UniversalTagNumber.Sequence) ? Children(hijos[0].Content) : hijos;
        }
        return (common, specific, attrs);
    }

    private static string? Utf8(List<Node> nodes) => nodes.FirstOrDefault(x => x.Is(UniversalTagNumber.UTF8String)).Content is { } c ? Encoding.UTF8.GetString(c) : null;
    private static byte[]? Octets(List<Node> nodes) => nodes.FirstOrDefault(x => x.Is(UniversalTagNumber.OctetString)).Content;

    /// <summary>Entero sin signo de 1 a 4 bytes; null si falta o es más largo.</summary>
    private static int? UInt(byte[]? c)
    {
        // The bytes are read big-endian, so 01 00 gives 256. Empty input, or more than four bytes,
        // gives null.
        if (c is null || c.Length > 4 || c.Length == 0) return null;
        int v = 0; foreach (var b in c) v = (v << 8) | b;
        return v;
    }

    /// <summary>Ruta de un objeto PKCS#15: primera cadena de octetos de al menos dos bytes dentro de una secuencia.</summary>
    private static byte[]? PathOf(List<Node> typeAttributes)
    {
        foreach (var n in typeAttributes.Where(x => x.Is(UniversalTagNumber.Sequence)))
        {
            var valores = Octets(Children(n.Content));
            if (valores is not null && valores.Length >= 2) return valores;
        }
        return null;
    }

    // AODF: cada entrada declara referencia, largo del PIN y relleno.
    internal static IEnumerable<CardPin> ParseAodf(byte[] aodf)
    {
        foreach (var entrada in Children(aodf))
        {
            // For PINs the attributes sit in the [1] type attributes, so the third element of the
            // tuple is taken.
            var (common, _, specific) = Split(entrada);
            var etiqueta = Utf8(common) ?? "PIN";
            // Without type attributes, the PIN has no reference; it keeps only its label and
            // AuthId.
            if (specific.Count == 0) { yield return new CardPin(etiqueta, null) { AuthId = Octets(common) }; continue; }
            // The INTEGERs are taken in order as minimum, stored and maximum length. Any that are
            // missing stay null.
            var enteros = specific.Where(x => x.Is(UniversalTagNumber.Integer)).Select(x => UInt(x.Content)).ToList();
            // The primitive [0] value is passed as the PIN reference and later logged as "ref".
            // When it is absent, 0 is used.
            var flags = specific.FirstOrDefault(x => x.IsContext(0) && !x.Tag.IsConstructed);
            yield return new CardPin(etiqueta, flags.Content is null ? 0 : UInt(flags.Content)) { AuthId = Octets(common), MinLength = enteros.ElementAtOrDefault(0), StoredLength = enteros.ElementAtOrDefault(1), MaxLength = enteros.ElementAtOrDefault(2), PadChar = specific.FirstOrDefault(x => x.Is(UniversalTagNumber.OctetString)).Content is { Length: 1 } p ? p[0] : null, Path = PathOf(specific) };
        }
    }

    // PrKDF: referencia de clave utilizable, usos y ruta del certificado asociado.
    internal static IEnumerable<CardKey> ParsePrKdf(byte[] prkdf)
    {
        foreach (var entrada in Children(prkdf))
        {
            var (common, specific, attrs) = Split(entrada);
            // With no class attributes, the label and id come from the first UTF8String and OCTET
            // STRING found anywhere in the entry, and the key reference is null.
            if (specific.Count == 0) { var der = Encode(entrada); yield return new CardKey(Strings(der).FirstOrDefault() ?? "Clave", OctetStrings(der).FirstOrDefault() ?? Array.Empty<byte>(), null); continue; }
            bool? nr = null;
            var usage = specific.FirstOrDefault(x => x.Is(UniversalTagNumber.BitString)).Content;
            // The first byte of a BIT STRING counts unused bits, so usage[1] holds flags 0–7 and
            // usage[2] holds flags 8–15; 0x40 in usage[2] is flag 9. A single flags byte gives
            // false, and no flags byte leaves the value null.
            if (usage is { Length: >= 2 }) nr = usage.Length >= 3 && (usage[2] & 0x40) != 0; // el bit 9 (no repudio) está en el segundo byte de usos
            // The key reference is the first INTEGER of the class attributes. UserConsent is the
            // first INTEGER of the common attributes.
            yield return new CardKey(Utf8(common) ?? "Clave", Octets(specific) ?? Array.Empty<byte>(), UInt(specific.FirstOrDefault(x => x.Is(UniversalTagNumber.Integer)).Content))
            { AuthId = Octets(common), Path = PathOf(attrs), NonRepudiation = nr, UserConsent = UInt(common.FirstOrDefault(x => x.Is(UniversalTagNumber.Integer)).Content) };
        }
    }

    // CDF: etiqueta, identificador y ruta del certificado.
    private static IEnumerable<CardCertificate> ParseCdf(IApduTransport t, Func<bool> selectApp, byte[] cdf, List<string> log)
    {
        foreach (var entrada in Children(cdf))
        {
            var (common, specific, attrs) = Split(entrada);
            var etiqueta = Utf8(common) ?? Strings(Encode(entrada)).FirstOrDefault() ?? "Certificado";
            var id = Octets(specific) ?? Array.Empty<byte>();
            var path = PathOf(attrs);
            if (path is null)
            {
                // Sin ruta en los atributos: la primera cadena de octetos hace de
                // identificador y la siguiente de dos a ocho bytes, de ruta.
                var octetos = OctetStrings(Encode(entrada)).ToList();
                if (id.Length == 0) id = octetos.FirstOrDefault() ?? Array.Empty<byte>();
                path = octetos.Skip(1).FirstOrDefault(p => p.Length is >= 2 and <= 8);
            }
            // Entries without a usable path are dropped with no log line.
            if (path is null) continue;
            var der = ReadPath(t, selectApp, path, log);
            if (der is null) continue;
            var cert = DecodeCertificate(der);
            if (cert is not null) yield return new CardCertificate(etiqueta, id, path, cert);
            else log.Add($"Ruta {Convert.ToHexString(path)}: no es un certificado X.509 reconocible ({der.Length} bytes)");
        }
    }

    // ---- decodificación DER ----

    /// <summary>Vuelve a codificar un TLV ya analizado.</summary>
    private static byte[] Encode(Node n)
    {
        // The entry is re-encoded so that Strings and OctetStrings can walk it as a single TLV.
        var tagBytes = new byte[n.Tag.CalculateEncodedSize()]; n.Tag.Encode(tagBytes);
        return tagBytes.Concat(Tlv.EncodeLength(n.Content.Length)).Concat(n.Content).ToArray();
    }

    private static IEnumerable<AsnReader> Walk(byte[] der)
    {
        // This uses an explicit stack instead of recursion. Each level's siblings are yielded
        // before any nested content, and nested contents are then visited last-pushed first. So
        // "first" in Strings and OctetStrings does not mean document order.
        var pila = new Stack<AsnReader>();
        pila.Push(new AsnReader(der, AsnEncodingRules.BER));
        while (pila.Count > 0)
        {
            var r = pila.Pop();
            while (r.HasData)
            {
                Asn1Tag tag;
                ReadOnlyMemory<byte> enc;
                try { tag = r.PeekTag(); enc = r.ReadEncodedValue(); }
                catch (AsnContentException) { break; }
                var child = new AsnReader(enc, AsnEncodingRules.BER);
                yield return child;
                if (tag.IsConstructed)
                {
                    // The reader is cloned so that the one already yielded to the caller keeps its
                    // own position.
                    var contenido = child.Clone();
                    // Reading with the element's own tag lets context-specific constructed
                    // elements, such as [1], be descended too.
                    try { pila.Push(contenido.ReadSequence(tag)); } catch (AsnContentException) { /* contenido no analizable como secuencia */ }
                }
            }
        }
    }

    private static IEnumerable<string> Strings(byte[] der) => Walk(der).Select(r =>
    {
        try { return r.PeekTag().HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UTF8String)) ? r.ReadCharacterString(UniversalTagNumber.UTF8String) : null; }
        catch (AsnContentException) { return null; }
    }).OfType<string>();

    private static IEnumerable<byte[]> OctetStrings(byte[] der) => Walk(der).Select(r =>
    {
        try { return r.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString) ? r.ReadOctetString() : null; }
        catch (AsnContentException) { return null; }
    }).OfType<byte[]>();

    /// <summary>Ruta (primera cadena de octetos) de una entrada de EF.ODF.</summary>
    private static byte[]? FirstPath(byte[] odfValue) =>
        OctetStrings(odfValue).FirstOrDefault();

    private static string LabelOf(byte[] tpl)
    {
        var b = Tlv.Find(tpl, 0x50);
        return b is null ? "" : Encoding.ASCII.GetString(b);
    }

    /// <summary>
    /// Certificado X.509 dentro de los bytes leídos, descartando lo que sigue
    /// al primer TLV; si no lo hay, se prueba con el contenido descomprimido.
    /// </summary>
    public static X509Certificate2? DecodeCertificate(byte[] bytes)
    {
        foreach (var candidato in new[] { bytes, Inflate(bytes) })
        {
            // A certificate must start with a SEQUENCE. The raw bytes are tried before the
            // inflated ones.
            if (candidato is null || candidato.Length == 0 || candidato[0] != 0x30) continue;
            try
            {
                var tlv = new AsnReader(candidato, AsnEncodingRules.BER).ReadEncodedValue();
                // Only the first TLV is loaded, so any padding after it is ignored. For example, a
                // 2048-byte file holding a 1500-byte certificate loads just those 1500 bytes.
                return X509CertificateLoader.LoadCertificate(candidato[..tlv.Length]);
            }
            catch (Exception ex) when (ex is CryptographicException or AsnContentException or ArgumentException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Fichero comprimido: largo descomprimido (4 bytes), largo comprimido
    /// (4 bytes) y a continuación un flujo zlib con cabecera válida.
    /// </summary>
    internal static byte[]? Inflate(byte[] bytes)
    {
        // Bytes 8 and 9 must form a zlib header: CMF is 78, and CMF·256+FLG must divide by 31. For
        // example, 78 9C gives 30876, which is 31 × 996.
        if (bytes.Length <= 10 || bytes[8] != 0x78 || (((bytes[8] << 8) | bytes[9]) % 31) != 0) return null;
        // Both lengths are little-endian 32-bit integers, at offsets 0 and 4.
        int rawSize = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(0, 4));
        int csize = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4, 4));
        if (rawSize <= 0 || rawSize > MaxCertificateSize) return null;
        int n = bytes.Length - 8;
        // A compressed length that is zero, negative, or larger than what remains falls back to
        // all bytes after offset 8.
        int readLength = csize > 0 && csize <= n ? csize : n;
        try
        {
            using var z = new System.IO.Compression.ZLibStream(new MemoryStream(bytes, 8, readLength), System.IO.Compression.CompressionMode.Decompress);
            var outb = new byte[rawSize]; int p = 0, r;
            while (p < outb.Length && (r = z.Read(outb, p, outb.Length - p)) > 0) p += r;
            // The stream must yield exactly rawSize bytes. A shorter result gives null, and
            // nothing beyond rawSize is read.
            return p == rawSize ? outb : null;
        }
        catch (System.IO.InvalidDataException) { return null; }
    }
}
