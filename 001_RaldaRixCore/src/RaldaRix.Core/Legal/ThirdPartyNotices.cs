/*
 * Holds the third-party credits in two static lists. The first has one notice per bundled package,
 * reference data source or piece of the local AI model, each with its license identifier, author,
 * home page and kind. Most notices also carry a use line, and some add a license link, an
 * attribution, a free-text note or an Unconfirmed flag. The second holds the full texts of three
 * licenses, read from embedded resources. Both lists are built once, when the class is first
 * touched, and keep declaration order; Of only filters All by kind, so each section keeps that
 * order. The ids in LicenseTexts ("Apache-2.0", "LGPL-2.0-only", "MIT") are the same strings the
 * package notices use in their license field. Data and model licenses such as "CC-BY-4.0" have no
 * embedded text.
 */
namespace RaldaRix.Core.Legal;

/// <summary>
/// Lo que RaldaRix usa de otros: programas que van dentro de la app, datos de referencia y la IA que
/// el usuario instala, con su licencia; y los textos completos de esas licencias (embebidos).
/// </summary>
public static class ThirdPartyNotices
{
    /// <summary>
    /// Base address for package pages on the public package gallery, joined with a package id when
    /// an entry has no project site of its own. For example, the LGPL entry's home page is this
    /// prefix plus its id, giving that package's gallery page. Keep the trailing slash: the ids are
    /// appended with no separator.
    /// </summary>
    private const string Nuget = "https://www.nuget.org/packages/";

    /// <summary>Toda la lista.</summary>
    public static readonly IReadOnlyList<ThirdPartyNotice> All =
    [
        new("BouncyCastle.Cryptography", "2.7.0", "MIT", "Legion of the Bouncy Castle Inc.", "https://www.bouncycastle.org/", NoticeKind.Package)
            { Use = "Curvas elípticas y CMAC del canal seguro con el DNIe.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "Copyright © Legion of the Bouncy Castle Inc. 2000-2025" },
        new("iTextSharp.LGPLv2.Core", "3.8.1", "LGPL-2.0-only", "Vahid Nasiri y colaboradores", Nuget + "iTextSharp.LGPLv2.Core", NoticeKind.Package,
            "Se usa sin cambios, en un archivo aparte que se puede reemplazar.")
            { Use = "Firma y verificación de los PDF.", LicenseUrl = "https://licenses.nuget.org/LGPL-2.0-only" },
        new("Microsoft.Data.Sqlite.Core", "10.0.15", "MIT", "Microsoft Corporation", "https://github.com/dotnet/efcore", NoticeKind.Package)
            { Use = "Acceso a las bases SQLite (historia clínica, catálogo).", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "© Microsoft Corporation. All rights reserved." },
        new("PdfPig", "0.1.16", "Apache-2.0", "UglyToad y colaboradores", "https://github.com/UglyToad/PdfPig", NoticeKind.Package)
            { Use = "Lectura del texto de PDF para la biblioteca de consulta.", LicenseUrl = "https://licenses.nuget.org/Apache-2.0" },
        new("QRCoder", "1.8.1", "MIT", "Raffael Herrmann, Shane Krueger", "https://github.com/Shane32/QRCoder", NoticeKind.Package)
            { Use = "El código QR de verificación de los documentos.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "Copyright © 2013-2025 Raffael Herrmann. Copyright © 2024-2025 Shane Krueger." },
        new("SQLite3 Multiple Ciphers (SQLite3MC.PCLRaw.bundle)", "2.4.0", "MIT", "Ulrich Telle y colaboradores",
            "https://github.com/utelle/SQLite3MultipleCiphers", NoticeKind.Package,
            "Incluye SQLite, que es de dominio público.")
            { Use = "Cifrado de la historia clínica en el equipo.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "Copyright (c) 2023-2026 Ulrich Telle, et al." },
        new("SQLitePCLRaw.core", "", "Apache-2.0", "SourceGear, LLC", "https://github.com/ericsink/SQLitePCL.raw", NoticeKind.Package)
            { Use = "Enlace entre .NET y SQLite.", LicenseUrl = "https://licenses.nuget.org/Apache-2.0",
              Attribution = "Copyright 2014-2024 SourceGear, LLC" },
        new("System.Security.Cryptography.Pkcs", "10.0.15", "MIT", "Microsoft Corporation", "https://github.com/dotnet/runtime", NoticeKind.Package)
            { Use = "Firmas CMS y sellos de tiempo.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "© Microsoft Corporation. All rights reserved." },
        new("SkiaSharp", "4.157.0", "MIT", "Microsoft Corporation", "https://github.com/mono/SkiaSharp", NoticeKind.Package)
            { Use = "Dibujo de los PDF y de las imágenes.", LicenseUrl = "https://licenses.nuget.org/MIT" },
        new("Svg.Skia", "5.2.3", "MIT", "Wiesław Šoltés", "https://github.com/wieslawsoltes/Svg.Skia", NoticeKind.Package)
            { Use = "Las ilustraciones SVG de los diseños de PDF.", LicenseUrl = "https://licenses.nuget.org/MIT" },
        new("Pkcs11Interop", "5.3.0", "Apache-2.0", "The Pkcs11Interop Project", "https://www.pkcs11interop.net/", NoticeKind.Package)
            { Use = "Firma con tokens y tarjetas por la biblioteca PKCS#11 de su fabricante.", LicenseUrl = "https://licenses.nuget.org/Apache-2.0",
              Attribution = "Copyright (c) 2012-2025 The Pkcs11Interop Project. This product includes software developed at The Pkcs11Interop Project (http://www.pkcs11interop.net)." },
        new("@microsoft/signalr", "10.0.11", "MIT", ".NET Foundation y colaboradores", "https://github.com/dotnet/aspnetcore", NoticeKind.Package,
            "Solo su archivo signalr.min.js, sin cambios.")
            { Use = "La conexión de la teleconsulta en el navegador del profesional y del paciente.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "Copyright (c) .NET Foundation and Contributors" },
        new("Velopack", "1.2.161", "MIT", "Velopack Ltd", "https://github.com/velopack/velopack", NoticeKind.Package)
            { Use = "Instalación y actualizaciones de la app de Windows.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "Copyright © Velopack Ltd. All rights reserved." },
        new("Whisper.net", "1.9.1", "MIT", "Sandro Hanea", "https://github.com/sandrohanea/whisper.net", NoticeKind.Package)
            { Use = "El dictado por voz en el equipo, en la app de Windows.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "Copyright (c) 2024 sandrohanea" },
        new("NAudio.WinMM", "3.3.0", "MIT", "Mark Heath", "https://naudio.github.io/NAudio/", NoticeKind.Package)
            { Use = "El micrófono del dictado por voz, en la app de Windows.", LicenseUrl = "https://licenses.nuget.org/MIT",
              Attribution = "© Mark Heath 2026" },

        new("Orphanet", "", "CC-BY-4.0", "INSERM / Orphanet", "https://www.orpha.net/", NoticeKind.Data)
            { Use = "Definiciones de enfermedades raras y medicamentos huérfanos.",
              LicenseUrl = "https://creativecommons.org/licenses/by/4.0/",
              Attribution = "Datos de Orphadata (www.orphadata.com), © INSERM." },
        new("MedlinePlus", "", "Dominio público", "U.S. National Library of Medicine", "https://medlineplus.gov/", NoticeKind.Data)
            { Use = "Temas de salud en español para la biblioteca de consulta.",
              LicenseUrl = "https://medlineplus.gov/about/using/usingcontent/",
              Attribution = "Cortesía de MedlinePlus, de la Biblioteca Nacional de Medicina de EE. UU." },
        new("PubMed (E-utilities)", "", "Condiciones de uso de NCBI", "U.S. National Library of Medicine", "https://pubmed.ncbi.nlm.nih.gov/", NoticeKind.Data)
            { Use = "Búsqueda de estudios publicados.", LicenseUrl = "https://www.ncbi.nlm.nih.gov/home/about/policies/" },
        new("CDC en español", "", "Dominio público", "Centers for Disease Control and Prevention", "https://www.cdc.gov/spanish/", NoticeKind.Data)
            { Use = "Textos de salud pública para la biblioteca de consulta.",
              Attribution = "Fuente: CDC. El uso de este material no implica respaldo de los CDC ni del gobierno de EE. UU." },
        new("CIE-10", "", "OMS / OPS", "Organización Mundial de la Salud", "https://icd.who.int/browse10/", NoticeKind.Data)
            { Use = "Códigos y nombres de los diagnósticos.", Unconfirmed = true },
        new("DIGEMID", "", "Datos abiertos del Estado peruano", "Ministerio de Salud del Perú", "https://www.digemid.minsa.gob.pe/", NoticeKind.Data)
            { Use = "Productos farmacéuticos, registros sanitarios, precios y alertas.", Unconfirmed = true },

        new("MedGemma", "1.5 4B", "Health AI Developer Foundations", "Google LLC", "https://developers.google.com/health-ai-developer-foundations/medgemma", NoticeKind.Model,
            "No reemplaza el criterio del profesional.")
            { Use = "Doki, la ayuda de IA que corre en su equipo.",
              LicenseUrl = "https://developers.google.com/health-ai-developer-foundations/terms" },
        new("Ollama", "", "MIT", "Ollama", "https://ollama.com/", NoticeKind.Model)
            { Use = "El programa que ejecuta el modelo en su equipo.", LicenseUrl = "https://github.com/ollama/ollama/blob/main/LICENSE" },
    ];

    /// <summary>Los textos completos de las licencias que la lista nombra.</summary>
    public static readonly IReadOnlyList<LicenseText> LicenseTexts =
    [
        new("Apache-2.0", "Apache License 2.0", "https://www.apache.org/licenses/LICENSE-2.0", Resource("Apache-2.0.txt")),
        new("LGPL-2.0-only", "GNU Library General Public License 2.0", "https://www.gnu.org/licenses/old-licenses/lgpl-2.0.html", Resource("LGPL-2.0.txt")),
        new("MIT", "MIT License", "https://opensource.org/license/mit", Resource("MIT.txt")),
    ];

    /// <summary>Lo de una sección: programas, datos o modelos.</summary>
    public static IEnumerable<ThirdPartyNotice> Of(NoticeKind kind) => All.Where(n => n.Kind == kind);

    /// <summary>
    /// Returns the full text of a license file embedded in this assembly. It is called only from
    /// the initializer of LicenseTexts, so all three files are read together the first time any
    /// member of the class is used, not when a text is displayed. The embedded name is the fixed
    /// prefix plus the file name, so "MIT.txt" is looked up as "RaldaRix.Core.Legal.MIT.txt". The
    /// resource must be embedded under exactly that name, which depends on the namespace-and-folder
    /// naming of embedded resources.
    /// </summary>
    private static string Resource(string file)
    {
        // A missing resource makes the lookup return null, which is turned into a message naming
        // the file. Because this runs during static initialization, the runtime wraps that
        // exception in a TypeInitializationException. After that, every later use of the class,
        // including All and Of, fails the same way. So one absent license file also makes the
        // notice list unreachable.
        using var stream = typeof(ThirdPartyNotices).Assembly.GetManifestResourceStream("RaldaRix.Core.Legal." + file)
                           ?? throw new InvalidOperationException("Falta el texto de la licencia " + file + ".");
        // With no encoding given, the reader detects a byte-order mark and otherwise decodes
        // UTF-8, so the embedded files must be UTF-8 or carry a BOM for accented or special
        // characters to come out right. The reader owns the stream and closes it too.
        using var reader = new StreamReader(stream);
        // Reads the whole file at once, which suits license texts of a few kilobytes. An empty
        // embedded file is not an error here: it yields an empty string that is stored in
        // LicenseTexts as is.
        return reader.ReadToEnd();
    }
}
