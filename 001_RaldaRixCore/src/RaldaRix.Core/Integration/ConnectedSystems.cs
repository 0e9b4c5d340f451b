namespace RaldaRix.Core.Integration;

/// <summary>
/// Sistemas conectados: los orígenes de historia clínica que el usuario autoriza a pedirle firmas
/// (el <c>origin</c> del enlace <see cref="SigningLink"/>). Se guardan como los compara el enlace.
/// </summary>
public static class ConnectedSystems
{
    /// <summary>
    /// La dirección escrita por el usuario → el origen que se guarda («https://dominio», en minúsculas).
    /// Solo HTTPS; HTTP solo en esta misma computadora, para probar. Lanza <see cref="IntegrationException"/>
    /// si no es un origen válido.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new IntegrationException("Escriba la dirección de su historia clínica.");
        return SigningLink.OriginText(SigningLink.ParseOrigin(text, allowLoopbackHttp: true));
    }

    /// <summary>Un origen de prueba local: HTTP en esta misma computadora.</summary>
    public static bool IsLocalTest(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri)
           && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
}
