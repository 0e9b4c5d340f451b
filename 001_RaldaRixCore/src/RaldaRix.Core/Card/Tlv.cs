/*
 * Encodes and parses flat BER-TLV sequences: Encode writes a one- or two-byte tag plus a short or
 * long-form length, and Parse walks consecutive objects at the top level, returning each tag with
 * a copy of its value, which Find searches by tag.
 */
namespace RaldaRix.Core.Card;

/// <summary>BER-TLV (ISO/IEC 7816-4, §5.2.2) restringido al conjunto que gasta el DNIe.</summary>
public static class Tlv
{
    public static byte[] Encode(int tag, ReadOnlySpan<byte> value)
    {
        var list = new List<byte>(value.Length + 6);
        if (tag > 0xFF) { list.Add((byte)(tag >> 8)); list.Add((byte)tag); }
        else list.Add((byte)tag);

        list.AddRange(EncodeLength(value.Length));
        list.AddRange(value.ToArray());
        return list.ToArray();
    }

    public static byte[] EncodeLength(int len)
    {
        // Short form for lengths under 128, otherwise a 0x81 or 0x82 prefix; for example, 200
        // gives 81 C8 and 300 gives 82 01 2C.
        if (len < 0x80)  return new[] { (byte)len };
        if (len <= 0xFF) return new[] { (byte)0x81, (byte)len };
        return new[] { (byte)0x82, (byte)(len >> 8), (byte)len };
    }

    /// <summary>Recorre los TLV de una respuesta. No aplana estructuras: cada TLV interno se encuentra por su etiqueta.</summary>
    public static List<(int Tag, byte[] Value)> Parse(ReadOnlySpan<byte> data)
    {
        var found = new List<(int, byte[])>();
        int i = 0;
        while (i < data.Length)
        {
            if (data[i] == 0x00 || data[i] == 0xFF) { i++; continue; }   // relleno entre estructuras

            int tag = data[i++];
            // Low five bits all set means one more tag byte follows, so 7F 49 becomes 0x7F49.
            if ((tag & 0x1F) == 0x1F) tag = (tag << 8) | data[i++];      // etiqueta multibyte
            int len = data[i++];
            if (len == 0x81) len = data[i++];
            else if (len == 0x82) { len = (data[i] << 8) | data[i + 1]; i += 2; }
            else if (len > 0x82) throw new CardException("Longitud TLV no soportada.");

            if (i + len > data.Length)
                throw new CardException("Estructura TLV truncada en la respuesta de la tarjeta.");

            found.Add((tag, data.Slice(i, len).ToArray()));
            i += len;
        }
        return found;
    }

    public static byte[]? Find(ReadOnlySpan<byte> data, int tag)
    {
        // Returns the first match in order, so a repeated tag yields its earliest value.
        foreach (var (t, v) in Parse(data))
            if (t == tag) return v;
        return null;
    }
}
