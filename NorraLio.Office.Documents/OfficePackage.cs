/*
 * Loads an Office package from Word Flat OPC XML or from zip bytes and keeps each XML or .rels
 * part as an XDocument keyed by part name. Binary parts come either from base64 text kept from
 * Flat OPC, or from the zip bytes read again on demand. RelatedPart resolves a relationship Id
 * into another part name, and Select runs XPath over a part with the common Word and PowerPoint
 * prefixes bound.
 */
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml.XPath;

namespace NorraLio.Office.Documents;

public sealed class OfficePackage
{
    public static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static readonly XNamespace A =
        "http://schemas.openxmlformats.org/drawingml/2006/main";

    public static readonly XNamespace P =
        "http://schemas.openxmlformats.org/presentationml/2006/main";

    /// <summary>
    /// Part names are compared ordinally, so case must match exactly.
    /// </summary>
    private readonly Dictionary<string, XDocument> _parts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Base64 text from Flat OPC binaryData is decoded only when BinaryPart asks for it.
    /// </summary>
    private readonly Dictionary<string, string> _binary =
        new(StringComparer.Ordinal);

    /// <summary>
    /// This holds the zip bytes that BinaryPart reopens, and it stays null for a Flat OPC package.
    /// </summary>
    private byte[]? _packageData;

    /// <summary>
    /// Word の FlatOpc XML を読み取ります。
    /// </summary>
    public static OfficePackage FromWord(string flatOpc)
    {
	        var package = new OfficePackage();
	        var ns = (XNamespace)
            "http://schemas.microsoft.com/office/2006/xmlPackage";
        foreach (var part in XDocument.Parse(flatOpc).Root!.Elements(ns + "part"))
        {
            var name = (string?)part.Attribute(ns + "name");
            // SingleOrDefault throws if xmlData holds more than one element, and gives null if it
            // holds none.
            var document = part.Element(ns + "xmlData")?.Elements().SingleOrDefault();
            if (name is not null && document is not null)
                package._parts[name.TrimStart('/')] = new XDocument(new XElement(document));

            if (name is not null)
            {
                var binary = part.Element(ns + "binaryData");
                if (binary is not null)
                    package._binary[name.TrimStart('/')] = binary.Value;
            }
        }

        return package;
    }

    public static OfficePackage Open(string file)
    {
        return Open(File.ReadAllBytes(file));
    }

    public static OfficePackage Open(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var package = Open(stream);
        package._packageData = data;
        return package;
    }

    private static OfficePackage Open(Stream stream)
    {
        var package = new OfficePackage();
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Only .xml and .rels entries are parsed; images and other entries are reached later
        // through BinaryPart.
        foreach (var entry in archive.Entries.Where(e =>
                     e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                     e.FullName.EndsWith(".rels",
                         StringComparison.OrdinalIgnoreCase)))
        {
            using var part = entry.Open();
            package._parts[entry.FullName] = XDocument.Load(part);
        }

        return package;
    }

    public XDocument? Part(string name)
    {
        // Removing the leading slash makes "/word/document.xml" and "word/document.xml" find the
        // same part.
        return _parts.GetValueOrDefault(name.TrimStart('/'));
    }

    public IEnumerable<string> Names => _parts.Keys;

    /// <summary>
    /// 文書部品のバイナリデータを返します。
    /// Word FlatOpc の binaryData を優先し、文書ファイルからも確認します。
    /// </summary>
    public byte[] BinaryPart(string name)
    {
        if (_binary.TryGetValue(name.TrimStart('/'), out var data))
            return Convert.FromBase64String(data);
        if (_packageData is null)
            throw new InvalidOperationException("バイナリの確認には保存済みパッケージが必要です。");
        using var stream = new MemoryStream(_packageData, false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entry = archive.GetEntry(name) ??
            throw new InvalidDataException("画像の参照先がありません。");
        using var source = entry.Open();
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    }

    public string RelatedPart(string source, string relationshipId)
    {
        var folder = source[..(source.LastIndexOf('/') + 1)];
        // For source "word/document.xml", folder is "word/" and this gives
        // "word/_rels/document.xml.rels"; a source with no slash gives "_rels/name.rels".
        var relationships = $"{folder}_rels/{source[(source.LastIndexOf('/') + 1)..]}.rels";
        XNamespace ns =
            "http://schemas.openxmlformats.org/package/2006/relationships";
        // A missing relationships part, a missing Id or a duplicate Id all end in an exception.
        var relationship = Part(relationships)?.Root?
            .Elements(ns + "Relationship")
            .SingleOrDefault(e =>
                (string?)e.Attribute("Id") == relationshipId) ??
            throw new InvalidDataException("対象の参照先を読み取れません。");
        if ((string?)relationship.Attribute("TargetMode") == "External")
            throw new InvalidDataException("文書外への参照です。");
        // The target is resolved against an https base built from source, so "media/image1.png"
        // from "word/document.xml" becomes "word/media/image1.png", and "../customXml/item1.xml"
        // becomes "customXml/item1.xml".
        var reference = new Uri(new Uri("https://package.invalid/" + source),
            (string?)relationship.Attribute("Target") ??
                throw new InvalidDataException("参照先がありません。"));
        // An absolute target with another scheme or host is rejected here, and so is a target with
        // a query or a fragment.
        if (reference.Host != "package.invalid" || reference.Scheme != "https" ||
            reference.Query != "" || reference.Fragment != "")
            throw new InvalidDataException("不正な参照先です。");
        // Unescaping turns "%20" back into a space.
        return Uri.UnescapeDataString(reference.AbsolutePath.TrimStart('/'));
    }

    /// <summary>
    /// Word/PowerPoint の主要名前空間で検索します。
    /// </summary>
    public IEnumerable<XElement> Select(string part, string xpath)
    {
	        var document = Part(part);
	        // A missing part yields an empty sequence rather than an exception.
	        if (document is null) return [];
	        // The XPath can use the prefixes w, a, p, r, rel, wp, c, w14 and p14, for example
	        // "//w:p" or "//a:t".
	        var ns = new System.Xml.XmlNamespaceManager(
	            new System.Xml.NameTable());
	        ns.AddNamespace("w", W.NamespaceName);
	        ns.AddNamespace("a", A.NamespaceName);
	        ns.AddNamespace("p", P.NamespaceName);
	        ns.AddNamespace("r",
	            "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
	        ns.AddNamespace("rel",
	            "http://schemas.openxmlformats.org/package/2006/relationships");
	        ns.AddNamespace("wp",
	            "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
	        ns.AddNamespace("c",
	            "http://schemas.openxmlformats.org/drawingml/2006/chart");
	        ns.AddNamespace("w14", "http://schemas.microsoft.com/office/word/2010/wordml");
	        ns.AddNamespace("p14",
	            "http://schemas.microsoft.com/office/powerpoint/2010/main");
	        return document.XPathSelectElements(xpath, ns);
	    }
}
