namespace RaldaRix.Core.PublicDirectory;

/// <summary>
/// The words the profile page shows.
/// </summary>
public static class DirectoryTexts
{
    /// <summary>The limit of the service, stated before a patient writes.</summary>
    public const string Disclaimer = "RaldaRix no presta el servicio médico. La atención la da el profesional. No es para emergencias.";

    /// <summary>What the professional authorizes when they publish.</summary>
    public const string Consent = "Autorizo publicar estos datos en el directorio de RaldaRix";

    /// <summary>Version of the publication consent.</summary>
    public const string ConsentVersion = "directorio-2026-11";

    /// <summary>What the first contact will be, said before the patient writes.</summary>
    public const string FirstVisit = "Primera cita: el profesional evaluará si corresponde atenderlo por teleconsulta o en persona.";

    /// <summary>What the patient reads before tapping the WhatsApp button.</summary>
    public const string NoPatientData = "Al tocar el botón se abre WhatsApp con un mensaje ya escrito para el profesional. RaldaRix no recibe ni guarda sus datos.";

    /// <summary>Where support answers.</summary>
    public const string SupportEmail = "soporte@consultorio.example";

    /// <summary>What the verification of a profile covers, and what it does not.</summary>
    public const string VerifiedHelp = "Una persona de RaldaRix revisó la colegiatura de este profesional en la consulta pública de su colegio profesional o con su constancia de habilitación. Es lo único que RaldaRix revisó: los demás datos los declara el profesional.";

    /// <summary>The status word shown on the profile and in the admin queue.</summary>
    public static string StateLabel(ProfileState state) => state switch
    {
        ProfileState.Pending => "Pendiente de verificación",
        ProfileState.Published => "Publicado",
        ProfileState.Hidden => "Oculto",
        _ => "Quitado",
    };

    /// <summary>One line explaining a status, for the professional and for the public.</summary>
    public static string StateHelp(ProfileState state) => state switch
    {
        ProfileState.Pending => "Una persona de RaldaRix revisará su colegiatura. Hasta entonces su perfil no se ve en el directorio.",
        ProfileState.Published => "Su perfil se ve en el directorio y los pacientes pueden escribirle por WhatsApp.",
        ProfileState.Hidden => "RaldaRix ocultó su perfil y por ahora no se ve en el directorio. Si cree que es un error, escríbanos a soporte@consultorio.example.",
        _ => "Su perfil ya no está en el directorio.",
    };

    /// <summary>The verification line of the public profile, dated in Peru time.</summary>
    public static string VerifiedLine(System.DateTimeOffset at) =>
        "Colegiatura revisada por RaldaRix el "
        + at.ToOffset(System.TimeSpan.FromHours(-5)).ToString("dd/MM/yyyy");

    /// <summary>How a public profile consults, as the card shows it.</summary>
    public static string Modalities(PublicProfile p)
    {
        // Check refuses a profile with neither flag set. Without that rule such a profile would
        // show "Solo audio" here.
        bool video = p.Video, audio = p.Audio;
        // Video with audio gives "Video y solo audio", video alone gives "Video", and audio alone
        // gives "Solo audio".
        return video ? (audio ? "Video y solo audio" : "Video") : "Solo audio";
    }

    /// <summary>The fee as the directory shows it: "S/ 100", never a bare number.</summary>
    public static string FeeLabel(decimal fee) =>
        "S/ " + fee.ToString(fee == System.Math.Truncate(fee) ? "0" : "0.00",
            System.Globalization.CultureInfo.InvariantCulture);
}
