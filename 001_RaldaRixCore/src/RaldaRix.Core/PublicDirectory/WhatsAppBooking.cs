namespace RaldaRix.Core.PublicDirectory;

using System;

/// <summary>
/// The appointment button of a public directory profile: one tap opens WhatsApp with
/// a message already written for the professional.
/// </summary>
/// <remarks>
/// The link is built here, from the number the professional gave and a fixed text.
/// </remarks>
public static class WhatsAppBooking
{
    /// <summary>Country code prepended to the mobile: this is a Peru-first product.</summary>
    public const string PeruPrefix = "51";

    /// <summary>The exact text a patient sends.</summary>
    public const string FixedText = "Hola, quisiera una cita por teleconsulta. Vi su perfil en RaldaRix.";

    /// <summary>The chat link for the profile's number, or null when the profile has no usable one.</summary>
    public static string Link(string whatsApp)
    {
        // The stored number is normalized again, so any accepted form gives the same link.
        string mobile = DirectoryRules.NormalizeMobile(whatsApp);
        if (mobile == null) return null;
        // "51" plus 9 digits is the 11-digit number without "+". The fixed text is escaped for the
        // query string.
        return "https://wa.me/" + PeruPrefix + mobile + "?text=" + Uri.EscapeDataString(FixedText);
    }
}
