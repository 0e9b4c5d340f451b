namespace RaldaRix.Core.Card;

/// <summary>Canal por el que viajan los APDU hacia la tarjeta (lector PC/SC o mensajería segura).</summary>
public interface IApduTransport : IDisposable
{
    /// <summary>Descripción del canal para los registros de diagnóstico.</summary>
    string Description { get; }

    /// <summary>Bytes que se piden en cada READ BINARY.</summary>
    int MaxReadChunk { get; }

    ApduResponse Transmit(CommandApdu command);
}

/// <summary>Identidad del chip que expone el transporte (por ejemplo, el ATR).</summary>
public interface ICardIdentity
{
    string IdentityKind { get; }

    byte[] Identity { get; }
}

/// <summary>Fallo al hablar con la tarjeta; el mensaje se muestra tal cual al usuario.</summary>
public sealed class CardException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Comando APDU (ISO/IEC 7816-4). <see cref="Le"/> es la longitud esperada: 256 y 65536 se
/// codifican con ceros; más de 256 o más de 255 bytes de datos piden la forma extendida.
/// </summary>
public sealed record CommandApdu(byte Cla, byte Ins, byte P1, byte P2, byte[]? Data = null, int? Le = null)
{
    /// <summary>Los bytes del comando: cabecera, Lc y datos, y Le, en forma corta o extendida.</summary>
    public byte[] Encode()
    {
        var apdu = new List<byte>(4 + (Data?.Length ?? 0) + 5) { Cla, Ins, P1, P2 };
        // An Le of exactly 256 still fits the short form as 00. Only data over 255 bytes, or an Le
        // over 256, switches both Lc and Le to the extended form.
        bool extended = Data is { Length: > 255 } || Le > 256;
        if (Data is { Length: > 0 } data)
        {
            if (data.Length > 65535) throw new CardException("Comando demasiado largo para la tarjeta.");
            // An extended Lc is 00 followed by two length bytes. For example, 300 bytes of data
            // give 00 01 2C.
            if (extended) apdu.AddRange([0x00, (byte)(data.Length >> 8), (byte)data.Length]);
            else apdu.Add((byte)data.Length);
            apdu.AddRange(data);
        }
        if (Le is int le)
        {
            if (le is < 1 or > 65536) throw new CardException($"Le fuera de rango: {le}.");
            // Casting 256 to byte yields 00, which is the short-form code for 256.
            if (!extended) apdu.Add((byte)le);                       // 256 → 00
            else
            {
                // When data is present, the 00 that opens the extended Lc already marks the form,
                // so Le is just two bytes. Without data, Le needs its own leading 00.
                if (Data is not { Length: > 0 }) apdu.Add(0x00);     // sin Lc, Le extendido lleva 00 delante
                // 65536 >> 8 is 256, which casts to 00, so 65536 is sent as 00 00.
                apdu.AddRange([(byte)(le >> 8), (byte)le]);          // 65536 → 00 00
            }
        }
        return apdu.ToArray();
    }
}

/// <summary>Respuesta de la tarjeta: datos y palabra de estado SW1SW2.</summary>
public sealed record ApduResponse(byte[] Data, ushort StatusWord)
{
    public bool IsSuccess => StatusWord == 0x9000;

    /// <summary>Devuelve la misma respuesta si es 9000; si no, lanza <see cref="CardException"/> con el paso y el motivo.</summary>
    public ApduResponse EnsureSuccess(string step) => IsSuccess
        ? this
        : throw new CardException($"{step}: la tarjeta respondió {StatusWord:X4} ({Explain(StatusWord)}).");

    /// <summary>Separa la palabra de estado (los dos últimos bytes) de los datos.</summary>
    public static ApduResponse Parse(byte[] raw)
    {
        if (raw.Length < 2) throw new CardException("Respuesta de la tarjeta incompleta (sin palabra de estado).");
        // The status word is the last two bytes read big-endian, so ... 6A 82 becomes 0x6A82.
        // Everything before them is the data, which may be empty.
        return new ApduResponse(raw[..^2], (ushort)((raw[^2] << 8) | raw[^1]));
    }

    /// <summary>Texto en castellano de una palabra de estado ISO 7816-4.</summary>
    public static string Explain(int sw) => sw switch
    {
        0x9000 => "correcto",
        >= 0x6100 and <= 0x61FF => $"quedan {(sw & 0xFF) switch { 0 => 256, var n => n }} bytes de respuesta por recoger",
        0x6281 => "parte de los datos devueltos puede estar dañada",
        0x6282 => "se llegó al final del fichero antes de leer lo pedido",
        0x6283 => "el fichero seleccionado está invalidado",
        0x6284 => "la información de control del fichero no tiene el formato esperado",
        0x63C0 => "verificación fallida; no quedan intentos",
        >= 0x63C1 and <= 0x63CF => $"verificación fallida; quedan {sw & 0x0F} intentos",
        0x6581 => "fallo de memoria de la tarjeta",
        0x6700 => "longitud incorrecta",
        0x6881 => "canal lógico no soportado",
        0x6882 => "mensajería segura no soportada",
        0x6883 => "se esperaba el último comando de la cadena",
        0x6884 => "encadenamiento de comandos no soportado",
        0x6982 => "condiciones de seguridad no satisfechas",
        0x6983 => "método de autenticación bloqueado",
        0x6984 => "datos de referencia inutilizables",
        0x6985 => "condiciones de uso no satisfechas",
        0x6986 => "comando no permitido (no hay fichero seleccionado)",
        0x6987 => "faltan objetos de mensajería segura",
        0x6988 => "objetos de mensajería segura incorrectos",
        0x6A80 => "parámetros incorrectos en los datos",
        0x6A81 => "función no soportada",
        0x6A82 => "fichero o aplicación no encontrado",
        0x6A83 => "registro no encontrado",
        0x6A84 => "no queda memoria en el fichero",
        0x6A86 => "parámetros P1-P2 incorrectos",
        0x6A88 => "datos de referencia no encontrados",
        0x6B00 => "parámetros fuera de rango (desplazamiento más allá del fichero)",
        >= 0x6C00 and <= 0x6CFF => $"longitud esperada incorrecta; la tarjeta tiene {(sw & 0xFF) switch { 0 => 256, var n => n }} bytes",
        0x6D00 => "instrucción no soportada",
        0x6E00 => "clase no soportada",
        0x6F00 => "error interno de la tarjeta sin diagnóstico",
        >= 0x6200 and <= 0x63FF => "aviso de la tarjeta",
        _ => "estado desconocido",
    };
}

/// <summary>
/// Envío de un APDU por un lector que solo acepta tramos cortos: encadena los datos de más de
/// 255 bytes (bit 0x10 de CLA), recoge con GET RESPONSE lo que anuncia 61xx y repite con el Le
/// correcto ante 6Cxx.
/// </summary>
public static class ApduChaining
{
    /// <summary>
    /// 255 is the largest Lc a short-form command can carry.
    /// </summary>
    private const int ChunkSize = 255;

    public static ApduResponse Transmit(CommandApdu command, Func<byte[], ApduResponse> send)
    {
        ApduResponse response;
        // For example, 600 bytes go out as 255 and 255 with CLA bit 0x10 set, then 90 with the
        // original CLA and the Le.
        if (command.Data is { Length: > ChunkSize } data)
        {
            int offset = 0;
            while (true)
            {
                int length = Math.Min(ChunkSize, data.Length - offset);
                bool last = offset + length >= data.Length;
                var part = new CommandApdu(
                    last ? command.Cla : (byte)(command.Cla | 0x10), command.Ins, command.P1, command.P2,
                    data[offset..(offset + length)], last ? command.Le : null);
                response = send(part.Encode());
                offset += length;
                // Keeping only the last chunk means a 6Cxx retry resends just that chunk, not the
                // whole chain.
                if (last) { command = part; break; }
                // An error on an intermediate chunk ends the chain. That response is returned as
                // is, with no 6C or 61 handling.
                if (!response.IsSuccess) return response;
            }
        }
        else
        {
            response = send(command.Encode());
        }

        // 6Cxx: la tarjeta indica el Le exacto; se repite el mismo comando con él.
        if (response.StatusWord >> 8 == 0x6C)
            response = send((command with { Le = (response.StatusWord & 0xFF) is 0 ? 256 : response.StatusWord & 0xFF }).Encode());

        // 61xx: quedan datos; se recogen con GET RESPONSE hasta el final.
        var collected = new List<byte>(response.Data);
        while (response.StatusWord >> 8 == 0x61)
        {
            int pending = response.StatusWord & 0xFF;
            // A count byte of 00 announces 256 bytes, so GET RESPONSE asks for Le 256.
            response = send(new CommandApdu(0x00, 0xC0, 0x00, 0x00, null, pending == 0 ? 256 : pending).Encode());
            collected.AddRange(response.Data);
        }
        // Data is the concatenation of every response's data. The status word is the one from the
        // last response.
        return response with { Data = collected.ToArray() };
    }
}
