// Stand-in for a clinic's EHR (historia clínica electrónica), the outside system that asks RaldaRix
// to sign: it serves one job on 127.0.0.1 (the documents of a job file, by default trabajo.json
// beside it, plus the PDFs given), takes the signed results into a folder and prints the link.
using System.Text.RegularExpressions;
using ClinicEhr;

int port = 5280;
string results = Path.Combine(Path.GetTempPath(), "historia-clinica-firmados");
string? jobFile = null;
var pdfs = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--resultados" && i + 1 < args.Length) results = Path.GetFullPath(args[++i]);
    else if (args[i].EndsWith(".json", StringComparison.OrdinalIgnoreCase)) jobFile = args[i];
    else pdfs.Add(args[i]);
}

using var server = new ClinicServer(jobFile is null ? null : File.ReadAllText(jobFile), port, results);
foreach (var pdf in pdfs)
{
    // El nombre del archivo, en la forma que admite un documentId.
    var id = Regex.Replace(Path.GetFileNameWithoutExtension(pdf), "[^A-Za-z0-9._-]", "-");
    server.Pdfs[id[..Math.Min(id.Length, 64)]] = File.ReadAllBytes(pdf);
}

Console.WriteLine($"Historia clínica de prueba en {server.Origin}");
Console.WriteLine("Agregue esa dirección en «Sistemas conectados» de RaldaRix y ábralo con este enlace:");
Console.WriteLine();
Console.WriteLine(server.Link);
Console.WriteLine();
Console.WriteLine($"Los PDF firmados llegan a {results}. Ctrl+C para terminar.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
