using System.Text.Json;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La renovación de fin de mes: el uso es gratis, pero cada mes se aceptan los términos de uso.
/// Sin aceptarlos (la primera vez, al cambiar los términos o al empezar un mes nuevo) las funciones
/// quedan en pausa y las pantallas ofrecen «Continuar», que abre la aceptación.
/// </summary>
public sealed class RenewalService(IPlatformHost host, TimeProvider clock)
{
    public const string FileName = "terminos.json";

    /// <summary>La versión vigente de los términos de uso.</summary>
    public const string TermsVersion = "2025-01";

    private sealed record Acceptance(string Version, DateTime At);

    private Acceptance? _accepted;
    private bool _read;

    /// <summary>Aviso de que cambió la aceptación o se pidió abrirla.</summary>
    public event Action? Changed;

    /// <summary>Alguien pidió abrir la aceptación de los términos.</summary>
    public bool IsOpen { get; private set; }

    private Acceptance? Accepted
    {
        get
        {
            if (_read) return _accepted;
            _read = true;
            try
            {
                var path = Path.Combine(host.DataDirectory, FileName);
                _accepted = File.Exists(path) ? JsonSerializer.Deserialize<Acceptance>(File.ReadAllText(path)) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _accepted = null; }
            return _accepted;
        }
    }

    private DateTime Now => clock.GetLocalNow().DateTime;

    /// <summary>Los términos que aceptó ya no son los vigentes.</summary>
    public bool HasNewTerms => Accepted is { } a && a.Version != TermsVersion;

    /// <summary>
    /// Hay que aceptar los términos: nunca se aceptaron, cambiaron, o la aceptación es de un mes anterior.
    /// </summary>
    public bool NeedsAcceptance => Accepted is not { } a || a.Version != TermsVersion
        || a.At.Year != Now.Year || a.At.Month != Now.Month;

    /// <summary>Si la función está activa: lo está todo mientras la aceptación siga vigente.</summary>
    public bool IsEnabled(Feature feature) => !NeedsAcceptance;

    /// <summary>Pide abrir la aceptación de los términos.</summary>
    public void RequestOpen()
    {
        IsOpen = true;
        Changed?.Invoke();
    }

    /// <summary>Acepta los términos vigentes para este mes y reactiva las funciones.</summary>
    public void Accept()
    {
        _accepted = new Acceptance(TermsVersion, Now);
        _read = true;
        IsOpen = false;
        try
        {
            Directory.CreateDirectory(host.DataDirectory);
            File.WriteAllText(Path.Combine(host.DataDirectory, FileName), JsonSerializer.Serialize(_accepted));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Vale para esta sesión; sin disco se vuelve a pedir en la próxima.
        }
        Changed?.Invoke();
    }

    /// <summary>Con qué nombre se habla de cada función.</summary>
    public static string Label(Feature feature) => feature switch
    {
        Feature.SignedPdf => "La firma de PDF",
        Feature.UnsignedPdf => "El PDF sin firma",
        Feature.PdfDesign => "El diseño de sus PDF",
        Feature.MedicalData => "La consulta de datos médicos",
        Feature.EmitSigned => "La emisión con firma digital",
        Feature.EmitPlain => "La emisión sin certificado",
        Feature.Dictation => "El dictado por voz",
        Feature.CaptureSignature => "La firma en pantalla",
        Feature.Batch => "La firma de varios PDF",
        Feature.Ai => "La IA local",
        _ => "Esta función",
    };
}
