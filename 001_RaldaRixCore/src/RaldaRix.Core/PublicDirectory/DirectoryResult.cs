namespace RaldaRix.Core.PublicDirectory;

/// <summary>
/// Resultado de una operación del directorio. Mismo patrón que <c>OperationResult</c> en el núcleo:
/// el llamador revisa <see cref="Ok"/> y, si no, muestra <see cref="Message"/>. Sin excepciones por
/// «no se encontró» o «la colegiatura ya está publicada», que son situaciones esperadas.
/// </summary>
public sealed record DirectoryResult(DirectoryEntry? Entry, DirectoryProblem Problem, IReadOnlyList<string> Errors)
{
    /// <summary>El texto que se muestra hoy al no encontrar el caso; también el que dice un médico del que ya no hay nada que conservar.</summary>
    public const string NotFoundText = "Ese perfil ya no está en el directorio.";

    /// <summary>
    /// El perfil sigue existiendo, pero ya no dice lo mismo que el médico confirmó: otro equipo con su misma
    /// clave acaba de cambiarlo o de retirarlo. Se pide revisar de nuevo, no se insiste.
    /// </summary>
    public const string ChangedText =
        "El perfil cambió después de que usted lo abrió. Revíselo de nuevo y, si está conforme, pulse «Verificar» otra vez.";

    /// <summary>
    /// El directorio no se pudo consultar (servicio ausente, cerrado o tardado). Distinto de «el perfil ya no está»:
    /// no se le dice al médico que lo retiraron, porque no es cierto.
    /// </summary>
    public const string UnavailableText = "El directorio no está disponible en este momento. Vuelva a intentar en unos minutos.";

    /// <summary>
    /// El directorio existe pero este equipo no puede leerlo. Es una situación de administrador (revisar el archivo o sus
    /// permisos), no algo que entienda el médico. <c>ServiceHealth</c> comprueba esto mismo, así que muestra y servicio
    /// coinciden: mientras esta situación dure no se ofrece ni se cambia nada.
    /// </summary>
    public const string UnreadableForAdmin =
        "El servidor no puede leer el archivo del directorio (directorio.json). " +
        "No se muestra ni se cambia ningún perfil hasta que se pueda leer: revise el archivo y sus permisos en el servidor.";

    /// <summary>
    /// These explicit properties replace the generated ones. Each is seeded from the constructor
    /// argument of the same name.
    /// </summary>
    public DirectoryEntry? Entry { get; init; } = Entry;

    public DirectoryProblem Problem { get; init; } = Problem;

    public IReadOnlyList<string> Errors { get; init; } = Errors;

    /// <summary>
    /// Ok depends only on Problem, not on Entry. Good pairs None with an entry, and Bad always
    /// leaves Entry null.
    /// </summary>
    public bool Ok => Problem == DirectoryProblem.None;

    public static DirectoryResult Good(DirectoryEntry entry) => new(entry, DirectoryProblem.None, Array.Empty<string>());

    /// <summary>
    /// Errors may be empty. Only the Invalid and fallback arms of Message read them.
    /// </summary>
    public static DirectoryResult Bad(DirectoryProblem problem, params string[] errors) =>
        new(null, problem, errors);

    /// <summary>
    /// Invalid with no errors yields an empty message. A problem without its own arm shows the
    /// joined errors, or the duplicate-colegiatura text when there are none.
    /// </summary>
    public string Message => Problem switch
    {
        DirectoryProblem.None => "",
        DirectoryProblem.Invalid => string.Join(" ", Errors),
        DirectoryProblem.NoConsent => "Marque la casilla para autorizar la publicación de sus datos.",
        DirectoryProblem.NotOwner => "No se reconoció la clave de este equipo. Cierre la aplicación, ábrala de nuevo y vuelva a intentar.",
        DirectoryProblem.NotFound => NotFoundText,
        DirectoryProblem.Full => "El directorio no recibe perfiles nuevos por ahora. Inténtelo más adelante.",
        DirectoryProblem.Changed => ChangedText,
        DirectoryProblem.Unavailable => UnavailableText,
        _ => Errors.Count > 0 ? string.Join(" ", Errors) : "Ya hay un perfil publicado con esa colegiatura.",
    };
}
