using System.Threading;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Sin fricción en la <b>cara instalada</b> (web en proceso propio): comprueba si hay
/// versión nueva, la baja, instala y <b>reinicia sola</b> — o, donde el sistema lo gobierna,
/// <b>orienta</b> al usuario (una tienda se actualiza sola, no hay nada útil que hacer
/// donde este no pone nada). Las caras reales viven en plataforma.
/// Esta interfaz es lo que ve la página de Configuración,
/// para que la pantalla no dependa de cuál motor corre debajo.
/// </summary>
public interface IAppUpdater
{
    /// <summary>¿Sirve este proceso para actualizarse? (Falso fuera de Windows y por defecto).</summary>
    bool IsSupported { get; }
    string CurrentVersion { get; }
    /// <summary>La versión publicada, o null si se está al día / aún no se ha comprobado.</summary>
    string? Available { get; }
    /// <summary>Hay novedades (o terminó de bajarse): que la página se repinte.</summary>
    event Action Changed;

    /// <summary>¿Hay versión nueva?  Guarda la respuesta para <see cref="Available"/>. Sin red o sin firma que verificar: null (no hay versión nueva que entregar).</summary>
    Task<string?> CheckAsync(CancellationToken ct = default);
    /// <summary>Baja, instala y aplica; si es un equipo aparte lo avisa y termina el proceso.
    /// <paramref name="progress"/>: 0-100 cuando se conoce el total.</summary>
    Task DownloadAndRestartAsync(IProgress<int> progress, CancellationToken ct = default);

    /// <summary>¿Puede abrirse solo con la sesión? (Falso fuera de Windows y por defecto).</summary>
    bool AutoStartSupported { get; }
    /// <summary>
    /// Abrirse solo con la sesión: una <b>entrada al inicio por usuario, sin permisos de
    /// Windows</b>. Escribirla y borrarla ocurre <i>en este click</i> (nunca «al guardar
    /// las preferencias» a escondidas); leerla es la verdad del sistema — si otro lo
    /// cambió de sitio (el Administrador de tareas), se ve, y no corre dos veces.
    /// </summary>
    bool AutoStart { get; set; }

    /// <summary>
    /// ¿Lo actualiza una <b>tienda</b>? Ahí no hay qué «actualizar» desde esta página.
    /// Falso fuera de una tienda.
    /// </summary>
    public bool StoreManaged => false;

    /// <summary>
    /// Una indicación sobre el arranque con la sesión para la tarjeta de Ajustes.
    /// Null por defecto.
    /// </summary>
    public string? AutoStartHint => null;
}

/// <summary>
/// <b>Sin motor de actualización</b>: lo que corre donde no hay motor que actualice
/// (la web, macOS+Linux y el resto). La página de Configuración ve
/// «No disponible»; cero archivos sueltos.
/// </summary>
public sealed class NoAppUpdater : IAppUpdater
{
    public bool IsSupported => false;
    public string CurrentVersion => typeof(NoAppUpdater).Assembly.GetName().Version?.ToString(3) ?? "";
    public string? Available => null;
    public event Action? Changed { add { } remove { } }
    public Task<string?> CheckAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
    public Task DownloadAndRestartAsync(IProgress<int> progress, CancellationToken ct = default) => Task.CompletedTask;
    public bool AutoStartSupported => false;
    public bool AutoStart { get => false; set { } }
}
