using System.Formats.Asn1;

namespace RaldaRix.Core.Card;

/// <summary>Mapeo de PACE (BSI TR-03110): genérico, integrado o con autenticación de chip (CAM).</summary>
public enum PaceMapping
{
    DhGeneric = 1,
    EcdhGeneric = 2,
    DhIntegrated = 3,
    EcdhIntegrated = 4,
    EcdhChipAuth = 6,
}

/// <summary>Una variante PACE publicada en EF.CardAccess (PACEInfo).</summary>
public sealed record PaceInfo(string Oid, int Version, int? ParameterId)
{
    /// <summary>id-PACE: 0.4.0.127.0.7.2.2.4; le siguen el mapeo y el cifrado.</summary>
    public const string PaceOid = "0.4.0.127.0.7.2.2.4";

    /// <summary>
    /// These are the arcs after id-PACE. For example, "0.4.0.127.0.7.2.2.4.2.4" gives [2, 4]: ECDH
    /// generic mapping with AES-256. CardAccessParser keeps only OIDs with exactly these two extra
    /// arcs.
    /// </summary>
    private int[] Arcs => Oid[(PaceOid.Length + 1)..].Split('.').Select(int.Parse).ToArray();

    /// <summary>
    /// This is an unchecked cast, so an arc such as 5 yields an undeclared PaceMapping value.
    /// </summary>
    public PaceMapping Mapping => (PaceMapping)Arcs[0];

    /// <summary>Longitud de la clave en bytes: 3DES y AES-128 = 16, AES-192 = 24, AES-256 = 32.</summary>
    public int KeyLength => Arcs[1] switch { 3 => 24, 4 => 32, _ => 16 };

    /// <summary>Lo que sabe hacer <see cref="Pace"/>: mapeo genérico ECDH (también CAM), con AES y una curva conocida.</summary>
    public bool IsSupported => Mapping is PaceMapping.EcdhGeneric or PaceMapping.EcdhChipAuth
        && Arcs[1] is >= 2 and <= 4
        && ParameterId is int id && PaceCurves.IsKnown(id);

    public override string ToString()
    {
        string cipher = Arcs[1] switch { 1 => "3DES", 2 => "AES-128", 3 => "AES-192", 4 => "AES-256", var c => $"cifrado {c}" };
        string curve = ParameterId is int id ? PaceCurves.Name(id) : "sin parámetros";
        return $"{Mapping} {cipher}, {curve} (v{Version}, {Oid})";
    }
}

/// <summary>Lee EF.CardAccess: el SET de SecurityInfos (BSI TR-03110) y, de ellos, los PACEInfo.</summary>
public static class CardAccessParser
{
    public static IReadOnlyList<PaceInfo> Parse(byte[] efCardAccess)
    {
        var found = new List<PaceInfo>();
        try
        {
            // SET OF elements are read in stored order under BER rules, with no check of DER sort
            // order.
            var set = new AsnReader(efCardAccess, AsnEncodingRules.BER).ReadSetOf(skipSortOrderValidation: true);
            while (set.HasData)
            {
                var info = set.ReadSequence();
                string oid = info.ReadObjectIdentifier();
                // PACEInfo: id-PACE.mapeo.cifrado, versión y, opcional, el id de los parámetros de dominio.
                // Lo demás (PACEDomainParameterInfo, ChipAuthenticationInfo…) se salta.
                if (!oid.StartsWith(PaceInfo.PaceOid + ".", StringComparison.Ordinal)
                    || oid.Count(c => c == '.') != PaceInfo.PaceOid.Count(c => c == '.') + 2)
                    continue;
                // A SecurityInfo whose version is not an INTEGER is skipped rather than failing
                // the whole file.
                if (!info.TryReadInt32(out int version)) continue;
                // The optional parameter id is read only when the next element is an INTEGER.
                // Anything else leaves it null.
                int? parameterId = info.HasData && info.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)
                    && info.TryReadInt32(out int p) ? p : null;
                found.Add(new PaceInfo(oid, version, parameterId));
            }
        }
        catch (AsnContentException e)
        {
            // Any structural error discards every variant read up to that point.
            throw new CardException("EF.CardAccess mal formado: no se pueden leer las variantes PACE.", e);
        }
        return found;
    }
}
