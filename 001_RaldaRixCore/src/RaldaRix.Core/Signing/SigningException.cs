namespace RaldaRix.Core.Signing;

/// <summary>Fallo al firmar; el mensaje se muestra tal cual al usuario.</summary>
public sealed class SigningException(string message, Exception? inner = null) : Exception(message, inner);
