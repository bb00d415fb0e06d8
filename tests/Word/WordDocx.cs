/*
 * Builds test fixtures from text: single paragraphs, a dictionary of parts by name, and that
 * dictionary packed as a zip, as Flat OPC text or as a loaded OfficePackage. Parts feeds Zip,
 * FlatOpc and Package. Context builds a WordGradeContext whose current state is Flat OPC text held
 * by FakeWordDocument, and whose start state, when given, is a zip written to start.docx in a new
 * temp folder.
 */
using System.IO.Compression;
using System.Text;
using NorraLio.Core;
using NorraLio.Office.Documents;

namespace NorraLio.Tests.Word;

/// <summary>Stands in for Word's Document object: the checks read only WordOpenXML from it.</summary>
public sealed class FakeWordDocument(string flatOpc)
{
    public string WordOpenXML { get; } = flatOpc;
}

/// <summary>Builds small .docx packages (parts by name) as a zip, as Flat OPC text, or as a package.</summary>
static class WordDocx
{
    /// <summary>
    /// Declares the w and r prefixes on each part's root element; the prefixed markup passed in
    /// does not parse without them.
    /// </summary>
    public const string Ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" "
        + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

    /// <summary>
    /// The pPr and rPr wrappers appear only for non-empty arguments, so P("x") is a bare paragraph
    /// with one run. The text is inserted as given, and xml:space="preserve" keeps its leading and
    /// trailing spaces.
    /// </summary>
    public static string P(string text, string pPr = "", string rPr = "") =>
        $"<w:p>{(pPr == "" ? "" : $"<w:pPr>{pPr}</w:pPr>")}<w:r>{(rPr == "" ? "" : $"<w:rPr>{rPr}</w:rPr>")}<w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

    /// <summary>
    /// beforeBody goes between the document root and w:body, which is where tests put w:background.
    /// Settings and styles parts exist only when their argument is not null, and an empty string
    /// gives an empty root element.
    /// </summary>
    public static Dictionary<string, string> Parts(string body, string beforeBody = "", string? settings = null, string? styles = null)
    {
        var parts = new Dictionary<string, string> { ["word/document.xml"] = $"<w:document {Ns}>{beforeBody}<w:body>{body}</w:body></w:document>" };
        if (settings is not null) parts["word/settings.xml"] = $"<w:settings {Ns}>{settings}</w:settings>";
        if (styles is not null) parts["word/styles.xml"] = $"<w:styles {Ns}>{styles}</w:styles>";
        return parts;
    }

    public static byte[] Zip(IDictionary<string, string> parts)
    {
        using var stream = new MemoryStream();
        // The inner using closes the archive before ToArray, because the zip's central directory
        // is written on close. Each entry is UTF-8 without a byte order mark.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
        return stream.ToArray();
    }

    /// <summary>Word's WordOpenXML form: one pkg:part per part, XML inline, anything else base64.</summary>
    public static string FlatOpc(IDictionary<string, string> parts, IDictionary<string, byte[]>? binary = null) =>
        "<pkg:package xmlns:pkg=\"http://schemas.microsoft.com/office/2006/xmlPackage\">"
        + string.Concat(parts.Select(p => $"<pkg:part pkg:name=\"/{p.Key}\"><pkg:xmlData>{p.Value}</pkg:xmlData></pkg:part>"))
        + string.Concat((binary ?? new Dictionary<string, byte[]>()).Select(p => $"<pkg:part pkg:name=\"/{p.Key}\"><pkg:binaryData>{Convert.ToBase64String(p.Value)}</pkg:binaryData></pkg:part>"))
        + "</pkg:package>";

    public static OfficePackage Package(string body, string beforeBody = "", string? settings = null, string? styles = null) =>
        OfficePackage.FromWord(FlatOpc(Parts(body, beforeBody, settings, styles)));

    /// <summary>A grading context on the current document; the start file, when given, is written to a temp folder.</summary>
    public static WordGradeContext Context(IDictionary<string, string> now, IDictionary<string, string>? start = null)
    {
        // Every call gets its own temp folder. Without start, the project still names start.docx
        // but no such file is written.
        var folder = Directory.CreateTempSubdirectory("norralio-word-").FullName;
        if (start is not null) File.WriteAllBytes(Path.Combine(folder, "start.docx"), Zip(start));
        var project = new ProjectDef { Id = "w1", App = "word", File = "start.docx", Folder = folder };
        // The first argument is a bare object, and the project's File and Folder point to the
        // start file.
        return new WordGradeContext(new object(), new FakeWordDocument(FlatOpc(now)), project);
    }
}
