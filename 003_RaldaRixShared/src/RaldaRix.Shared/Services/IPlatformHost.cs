namespace RaldaRix.Shared.Services;

/// <summary>
/// Lo que cada plataforma pone debajo de las pantallas: dónde guarda sus datos, si firma en este
/// equipo, y cómo abre, muestra, imprime y comparte los archivos. Lo que un host no sabe hacer
/// queda en su forma por defecto: falso o nada.
/// </summary>
public interface IPlatformHost
{
    /// <summary>Si en este equipo se firma con el certificado del médico (la app instalada).</summary>
    bool CanSignLocally { get; }

    /// <summary>Si este equipo es un puesto de la clínica que depende de la computadora principal.</summary>
    bool IsClinicStation { get; }

    /// <summary>El nombre de la plataforma («Windows», «Android», «Red local»…).</summary>
    string PlatformName { get; }

    /// <summary>La versión de la aplicación que corre.</summary>
    string AppVersion { get; }

    /// <summary>La carpeta de los datos del programa en este equipo.</summary>
    string DataDirectory { get; }

    /// <summary>Guarda un archivo emitido y devuelve su ruta.</summary>
    Task<string> SaveOutputAsync(string fileName, byte[] content);

    /// <summary>Muestra dónde quedó un archivo.</summary>
    Task RevealAsync(string path);

    /// <summary>Abre un archivo con el programa del sistema.</summary>
    Task OpenFileAsync(string path);

    /// <summary>Versión de prueba: deja ver lo que aún no se publica.</summary>
    bool IsDevPreview => false;

    /// <summary>La carpeta de la historia clínica, o null para la de siempre dentro de <see cref="DataDirectory"/>.</summary>
    string? ClinicDataDirectory => null;

    /// <summary>Si el sistema puede abrir la carpeta de un archivo.</summary>
    bool CanRevealFolder => false;

    /// <summary>Manda un archivo a la impresora.</summary>
    Task PrintFileAsync(string path) => Task.CompletedTask;

    /// <summary>Abre el panel de compartir; falso donde no hay.</summary>
    Task<bool> ShareFileAsync(string path, string title) => Task.FromResult(false);

    /// <summary>Abre un enlace (WhatsApp, correo, web); falso si no se pudo.</summary>
    Task<bool> OpenUriAsync(string uri) => Task.FromResult(false);

    /// <summary>Si hay un programa que abra ese tipo de enlace.</summary>
    Task<bool> CanOpenUriAsync(string uri) => Task.FromResult(false);

    /// <summary>Deja un archivo para entregarlo a otro programa (una cita para el calendario).</summary>
    Task<string> SaveHandoverFileAsync(string fileName, byte[] bytes)
        => throw new NotSupportedException("Este equipo no entrega archivos a otros programas.");

    /// <summary>Las primeras páginas de un PDF como imágenes PNG; ninguna donde no se sabe dibujarlas.</summary>
    Task<IReadOnlyList<byte[]>> RenderPdfPagesAsync(string path, int maxPages, int widthPx)
        => Task.FromResult<IReadOnlyList<byte[]>>(Array.Empty<byte[]>());
}
