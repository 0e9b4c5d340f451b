using System.Text.RegularExpressions;

namespace RaldaRix.Core.Verification;

/// <summary>What you get when you ask whether the name register answers.</summary>
/// <param name="Outcome">Did it answer, and if not, how did it fail.</param>
/// <param name="At">When the question was asked.</param>
/// <param name="Status">The HTTP status it answered with, when it answered at all.</param>
public sealed record RegistryCheck(RegistryOutcome Outcome, DateTimeOffset At, int? Status = null);

/// <summary>What the setup and dashboard pages need to know about the check.</summary>
/// <param name="Ok">True only when the last answer said the register is up.</param>
/// <param name="CheckedAt">When it last answered at all, or null if it never has.</param>
/// <param name="Problem">A nurse-facing sentence to show, or null when there is none.</param>
public sealed record RegistryStatusReport(bool Ok, DateTimeOffset? CheckedAt, string? Problem);

/// <summary>
/// Decides, without touching the network or the clock, every judgement the
/// keep-alive makes: when off, how often, what one answer means, and what to say
/// to the nurse about it.
/// </summary>
/// <remarks>
/// <para>
/// Kept apart from the service that runs the check, so that this logic, which
/// needs neither a database nor the network, can be tested on its own.
/// </para>
/// <para>
/// The one thing these rules exist for: treating a paused project as if it were
/// working would have the clinic wait for a check that can never pass. The fail-open
/// that keeps the telehealth sign-in working says empty keys mean off; that must
/// never be allowed to make a <em>paused</em> answer read as yes.
/// </para>
/// </remarks>
public static class RegistryKeepAlivePolicy
{
    /// <summary>
    /// The switch an operator can throw back off if this ever misfires.
    /// </summary>
    /// <remarks>
    /// It lives in the environment rather than in the server's SQLite settings,
    /// for the reason <see cref="RaldaRix.Core.Telehealth.TelehealthIceOptions"/> gives,
    /// so flipping it off after a misfire works without touching the clinic's
    /// database by hand.
    /// </remarks>
    public const string SwitchVariable = "RALDARIX_REGISTRY_KEEPALIVE";

    /// <summary>
    /// The identifier the check asks about.
    /// </summary>
    /// <remarks>
    /// It belongs to no one, so the same request works for every clinic and no
    /// one's record is in it.
    /// </remarks>
    public const string ProbeId = "00000-00000";

    /// <summary>The status the register answers with while its database is paused.</summary>
    public const int PausedStatus = 540;

    /// <summary>
    /// Whether this server has been given a register and a key to put in the check.
    /// </summary>
    /// <remarks>
    /// Both the URL <em>and</em> the publishable key have to be present: a register
    /// with no key answers 401 to everything, which is a configuration fault, not a
    /// pause, and nothing here may turn that into one.
    /// </remarks>
    public static bool IsConfigured(string url, string publishableKey)
        => !string.IsNullOrWhiteSpace(publishableKey)
        && Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Why no check should run, or null when one should.
    /// </summary>
    /// <remarks>
    /// The register is not configured, this is a development preview, or the switch
    /// has been turned off.
    /// </remarks>
    public static string? OffReason(bool registryConfigured, bool uiPreview, string? switchValue)
    {
        // The order decides which reason is shown: not configured wins over preview, and preview
        // wins over the switch. An unconfigured server says so even with the switch off.
        if (!registryConfigured)
            return "El registro de verificación no está configurado en este servidor.";
        if (uiPreview)
            return "Vista previa de desarrollo: aquí no se revisa el registro.";
        // Null, empty or any other spelling, such as "1" or "disabled", leaves the check on.
        if (IsOff(switchValue))
            return "La revisión automática del registro está apagada (RALDARIX_REGISTRY_KEEPALIVE=0).";
        return null;
    }

    /// <summary>The spellings that count as switching the check off.</summary>
    private static bool IsOff(string? value) => value?.Trim().ToLowerInvariant() is
        "0" or "false" or "off" or "no";

    /// <summary>What a status the register answered with means.</summary>
    /// <remarks>
    /// 2xx is Ok, <see cref="PausedStatus"/> is Paused, and anything else is Failing.
    /// </remarks>
    public static RegistryOutcome FromStatus(int status)
        => status is >= 200 and < 300 ? RegistryOutcome.Ok
        : status == PausedStatus ? RegistryOutcome.Paused
        : RegistryOutcome.Failing;

    /// <summary>The status inside the message the telehealth client reports, when there is one.</summary>
    /// <remarks>
    /// A status is written as three digits in parentheses, such as <c>(540)</c>; a
    /// failure with no such number never got an answer, so the number is the
    /// difference between "paused" and "unreachable".
    /// </remarks>
    private static readonly Regex StatusInMessage = new(@"\((\d{3})\)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Takes the first exactly-three-digit number in parentheses. "lookup failed (540)" gives 540.
    /// "(12)", "(1234)" or a null message give null.
    /// </summary>
    public static int? StatusIn(string? lookupError)
        => lookupError is not null && StatusInMessage.Match(lookupError) is { Success: true } m
            ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// What a lookup's recorded failure reason means, read back for the dashboard.
    /// </summary>
    /// <remarks>
    /// A fault with no status in it — the network said no — reads as
    /// <see cref="RegistryOutcome.Unreachable"/> rather than <see cref="RegistryOutcome.Paused"/>,
    /// because <see cref="Problem"/> only names a pause from a real answer.
    /// </remarks>
    public static RegistryCheck FromLookup(string? lookupError, DateTimeOffset at)
    {
        if (lookupError is null) return new RegistryCheck(RegistryOutcome.Ok, at);
        // With no status in the message the request never got an answer, so it must not read as
        // Paused.
        if (StatusIn(lookupError) is not { } status)
            return new RegistryCheck(RegistryOutcome.Unreachable, at);
        // A recorded error always means the lookup failed, so even a 2xx status in it reads as
        // Failing, never Ok. "(200)" gives Failing with Status 200, "(540)" gives Paused, "(503)"
        // gives Failing.
        return new RegistryCheck(FromStatus(status) == RegistryOutcome.Ok
            ? RegistryOutcome.Failing : FromStatus(status), at, status);
    }

    /// <summary>
    /// What an exception out of the check means: the register could not be reached
    /// at all.
    /// </summary>
    public static RegistryCheck FromException(Exception error, DateTimeOffset at)
    {
        // Only null is rejected; the exception's type and message do not change the outcome.
        ArgumentNullException.ThrowIfNull(error);
        return new RegistryCheck(RegistryOutcome.Unreachable, at);
    }

    /// <summary>
    /// How long to wait before the first check.
    /// </summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(15);

    /// <remarks>
    /// A good answer waits six hours. A bad one waits fifteen minutes, because
    /// waiting the full interval on a paused project just postpones the moment the
    /// clinic hears about it.
    /// </remarks>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    /// <summary>
    /// Used for every outcome except Ok, including Paused, Unreachable and Failing.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long an answer may stand before the dashboard stops trusting it.
    /// </summary>
    /// <remarks>
    /// Twice the interval: that long without an answer is not a pause, it is a
    /// broken check, and showing the old answer with no qualification would be the
    /// same lie as having no check at all.
    /// </remarks>
    public static readonly TimeSpan StaleAfter = Interval + Interval;

    /// <summary>
    /// For example, Ok waits 6 hours, while Paused or Unreachable wait 15 minutes.
    /// </summary>
    public static TimeSpan NextDelay(RegistryOutcome last)
        => last == RegistryOutcome.Ok ? Interval : RetryDelay;

    /// <summary>How the outcome is worded in a log line.</summary>
    public static string LogWord(RegistryOutcome outcome) => outcome switch
    {
        RegistryOutcome.Ok => "ok",
        RegistryOutcome.Paused => "paused",
        RegistryOutcome.Unreachable => "unreachable",
        _ => "error",
    };

    /// <summary>
    /// What to say to the nurse about one check, or null when there is nothing to say.
    /// </summary>
    public static string? Problem(RegistryCheck check) => check.Outcome switch
    {
        RegistryOutcome.Ok => null,
        RegistryOutcome.Paused =>
            "El registro de verificación está en pausa. Hay que reanudarlo desde el panel de Supabase.",
        RegistryOutcome.Unreachable =>
            "El registro de verificación no responde (sin conexión o tardó demasiado).",
        _ => check.Status is { } status
            ? $"El registro de verificación respondió con un error ({status.ToString(System.Globalization.CultureInfo.InvariantCulture)})."
            : "El registro de verificación respondió con un error.",
    };

    /// <summary>What the dashboard is allowed to show, given the last answer.</summary>
    /// <remarks>
    /// Three things are kept apart that are easy to collapse into one: never having
    /// checked (a device with no network yet must read as not yet checked, not as
    /// down), going stale (qualified, because the answer is an old one), and a check
    /// that has been turned off for a reason.
    /// </remarks>
    public static RegistryStatusReport Report(
        RegistryCheck? last, DateTimeOffset now, string? offReason)
    {
        // The off reason comes first, so a check that is turned off never shows Ok, even after a
        // good last answer. The last answer's time is still passed through.
        if (offReason is not null)
            return new(Ok: false, CheckedAt: last?.At, Problem: offReason);
        // Never checked is Ok false but worded as pending, not as down.
        if (last is null)
            return new(Ok: false, CheckedAt: null,
                Problem: "Todavía no se ha revisado el registro. Vuelva a consultar en un minuto.");
        // The comparison is strictly greater than 12 hours. A check at 08:00 is still current at
        // 20:00 exactly and stale at 20:00:01.
        if (now - last.At > StaleAfter)
            return new(Ok: false, CheckedAt: last.At,
                Problem: "La última revisión del registro es antigua. Puede que el servidor necesite reiniciarse.");
        // Ok only for an Ok outcome, and then Problem returns null.
        return new(last.Outcome == RegistryOutcome.Ok, last.At, Problem(last));
    }
}
