/*
 * Reads, removes and adds the readonlyRecommended extension in a presentation's presProps part.
 * Has detects a flag whose val is 1 or true. Strip and Restore rewrite the part inside the zip
 * file through Edit, which saves only when the change callback reports a modification. Ensure
 * appends the extension, creating extLst if it is missing.
 */
using System.Xml.Linq;

namespace NorraLio.Office.Documents;

/// <summary>読み取り専用を推奨する設定を調べ、除去・復元する。</summary>
public static class PowerPointReadOnlyRecommended
{
    private const string Uri = "{1BD7E111-0CB8-44D6-8891-C1BB2F81B7CC}";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace P1710 = "http://schemas.microsoft.com/office/powerpoint/2017/10/main";
    private const string PartName = "ppt/presProps.xml";

    public static bool Has(XDocument? doc) =>
        doc != null &&
        doc.Descendants(P1710 + "readonlyRecommended").Any(e =>
        {
            var value = (string?)e.Attribute("val");
            return value == "1" || value == "true";
        });

    public static bool Strip(string path) =>
        Edit(path, doc =>
        {
            // Whole ext wrappers holding the flag are removed, not just the flag, so no empty ext
            // is left behind.
            var nodes = doc.Descendants(P + "ext")
                .Where(e => e.Elements(P1710 + "readonlyRecommended").Any()).ToList();
            foreach (var node in nodes) node.Remove();
            return nodes.Count > 0;
        });

    public static void Restore(string path) => Edit(path, Ensure);

    public static bool Ensure(XDocument? doc)
    {
        var root = doc?.Root;
        // Returns false without changes when the flag is already present, so Restore then leaves
        // the file untouched.
        if (root == null || Has(doc)) return false;
        var extLst = root.Element(P + "extLst");
        if (extLst == null)
        {
            extLst = new XElement(P + "extLst");
            root.Add(extLst);
        }
        extLst.Add(new XElement(
            P + "ext",
            new XAttribute("uri", Uri),
            new XElement(
                P1710 + "readonlyRecommended",
                new XAttribute(XNamespace.Xmlns + "p1710", P1710.NamespaceName),
                new XAttribute("val", "1"))));
        return true;
    }

    private static bool Edit(string path, Func<XDocument, bool> change)
    {
        using var archive = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update);
        var entry = archive.GetEntry(PartName);
        if (entry == null) return false;
        XDocument doc;
        // The document is fully loaded and the read stream closed before the entry is deleted.
        using (var stream = entry.Open()) doc = XDocument.Load(stream);
        if (!change(doc)) return false;
        entry.Delete();
        // Because output is declared after the archive, it is disposed first, so the entry is
        // written before the archive is saved.
        using var output = archive.CreateEntry(PartName).Open();
        doc.Save(output, SaveOptions.DisableFormatting);
        return true;
    }
}
