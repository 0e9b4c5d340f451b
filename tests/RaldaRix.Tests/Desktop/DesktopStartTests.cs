using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RaldaRix.Tests.Desktop;

public sealed class DesktopStartTests
{
    /// <summary>El programa arranca en un puerto libre de este equipo y sirve su primera página.</summary>
    [Fact]
    public async Task The_program_starts_and_serves_its_first_page()
    {
        // Port 0 lets the OS pick a free port, which is freed again so the program can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A fresh data folder for each run means the program starts with nothing from earlier
        // runs. It is deleted in finally.
        var data = Directory.CreateTempSubdirectory("raldarix-desktop-").FullName;
        var program = Path.Combine(AppContext.BaseDirectory, "RaldaRix.Desktop.dll");
        using var process = Process.Start(new ProcessStartInfo("dotnet", [program, "--Port", port.ToString(), "--DataFolder", data])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        })!;
        try
        {
            using var http = new HttpClient();
            string? page = null;
            // Up to 100 tries 200 ms apart, about 20 seconds, while the server starts. A refused
            // connection surfaces as HttpRequestException.
            for (var i = 0; i < 100 && page is null; i++)
            {
                try { page = await http.GetStringAsync($"http://127.0.0.1:{port}/"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.NotNull(page);
            Assert.Contains("RaldaRix", page);
            Assert.Contains("_framework/blazor.web.js", page);
            // Prerendered, the first render took the start link (raldarix:) and was thrown away.
            Assert.DoesNotContain("prerenderId", page);
            // Outside Development the static assets came back empty and the page never connected.
            Assert.NotEmpty(await http.GetByteArrayAsync($"http://127.0.0.1:{port}/_framework/blazor.web.js"));
            Assert.NotEmpty(await http.GetByteArrayAsync($"http://127.0.0.1:{port}/_content/RaldaRix.Shared/raldarix.css"));
        }
        finally
        {
            // The whole process tree is killed and awaited before the data folder is deleted, so
            // no process still has files open in it.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            Directory.Delete(data, recursive: true);
        }
    }
}
