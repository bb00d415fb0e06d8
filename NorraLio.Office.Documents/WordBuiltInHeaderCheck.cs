/*
 * Grades a Word answer by requiring each section's header at index 1 to exist and to contain an
 * anchored drawing whose normalized tree equals the expected JSON under "drawing". Describe copies
 * an anchor and drops fallback content, proofing marks, rsid and editing ids, and docPr/cNvPr id
 * and name. It swaps image references for content hashes and masks PAGE field results, so only the
 * drawing's own markup and image bytes are compared. Run serializes each description and
 * deep-compares it with the expected tree.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>ヘッダービルトイン挿入答案の検証。</summary>
internal sealed class WordBuiltInHeaderCheck : ICheck<WordGradeContext>
{
    readonly static XNamespace W = OfficePackage.W;
    readonly static XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    internal readonly static XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

    internal static object Describe(XElement input, OfficePackage package, string part)
    {
        // Works on a copy so the package's own XML stays unchanged.
        var element = new XElement(input);
        element.Descendants(Mc + "Fallback").Remove();
        element.Descendants().Where(e => e.Name == W + "proofErr" || e.Name == W + "lastRenderedPageBreak").Remove();
        // Attributes are sorted by name for a stable order, and text is kept only on leaf
        // elements.
        object Node(XElement e) => new
        {
            name = e.Name.ToString(),
            attrs = e.Attributes()
                .Where(r => !r.IsNamespaceDeclaration && !r.Name.LocalName.StartsWith("rsid", StringComparison.Ordinal)
                    && r.Name.LocalName is not ("paraId" or "textId" or "anchorId" or "editId" or "relativeHeight")
                    && !(e.Name.LocalName is "docPr" or "cNvPr" && r.Name.LocalName is "id" or "name"))
                .OrderBy(attribute => attribute.Name.ToString(), StringComparer.Ordinal).ToDictionary(attribute => attribute.Name.ToString(), attribute => attribute.Value),
            nodes = e.Elements().Select(Node).ToArray(),
            text = e.HasElements ? null : e.Value,
        };
        XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Relationship ids differ between packages, so each r:embed value becomes the SHA-256 hex
        // of the image bytes it points to.
        foreach (var attr in element.Descendants().Attributes(rel + "embed"))
            attr.Value = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                package.BinaryPart(package.RelatedPart(part, attr.Value))));
        foreach (var p in element.Descendants(W + "p"))
        {
            var pagePart = false;
            var inst = "";
            foreach (var r in p.Elements(W + "r"))
                foreach (var child in r.Elements())
                {
                    if (child.Name == W + "fldChar")
                    {
                        var type = (string)child.Attribute(W + "fldCharType");
                        // Between begin and separate, instrText accumulates the field code. After
                        // separate, w:t holds the result, which is masked for PAGE fields; " PAGE
                        // \* MERGEFORMAT" matches, but "PAGEREF" does not.
                        if (type == "begin") { inst = ""; pagePart = false; }
                        else if (type == "separate") pagePart = true;
                        else if (type == "end") pagePart = false;
                    }
                    if (child.Name == W + "instrText") inst += child.Value;
                    if (child.Name == W + "t" && pagePart && Regex.IsMatch(inst, @"^\s*PAGE(?:\s|$)", RegexOptions.IgnoreCase))
                        child.Value = "PAGE_RESULT";
                }
        }
        return Node(element);
    }

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var expected = JsonNode.Parse(d.GetProperty("drawing").GetRawText())!;
        // Sections are indexed from 1; the first section that fails ends the check.
        for (int index = 1; index <= (int)ctx.Document.Sections.Count; index++)
        {
            var header = ctx.Document.Sections[index].Headers[1];
            if (!(bool)header.Exists)
                return new CheckResult(false, label, "ファセット（偶数ページ）のヘッダーを挿入してください。");
            var package = OfficePackage.FromWord((string)header.Range.WordOpenXML);
            // Anchors inside mc:Fallback are skipped, and any single match across all parts passes
            // the section.
            if (!package.Names.SelectMany(n => package.Part(n).Descendants(Wp + "anchor").Where(e => !e.Ancestors(Mc + "Fallback").Any())
                .Select(e => Describe(e, package, n))).ToList().Any(drawing => JsonNode.DeepEquals(
                    JsonSerializer.SerializeToNode(drawing), expected)))
                return new CheckResult(false, label, "ファセットの偶数ページ用を選んでください。奇数ページ用や、図形の位置・形・色を変更したものは異なります。");
        }
        // Reached only after every section passed, including when there are no sections.
        return new CheckResult(true, label);
    }
}
