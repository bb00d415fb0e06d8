/*
 * Provides shared helpers for reading WordprocessingML from an OfficePackage, which the Word
 * checks build on. These cover namespace constants, access to the document body, and text and
 * paragraph lookups that skip markup-compatibility fallbacks and text-box content. They also cover
 * drawing lookup by docPr id, attribute parsing that yields null instead of throwing, and matching
 * a DrawingML style block against expected JSON values. Body throws when the main part or its body
 * is missing, and every lookup built on it inherits that behaviour.
 */
using System.Xml.Linq;

namespace NorraLio.Office.Documents;

static class WordXml
{
    internal static readonly XNamespace W = OfficePackage.W, A = OfficePackage.A;
    internal static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing",
        Wps = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape",
        Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture", W14 = "http://schemas.microsoft.com/office/word/2010/wordml",
        A14 = "http://schemas.microsoft.com/office/drawing/2010/main", Am3d = "http://schemas.microsoft.com/office/drawing/2017/model3d",
        Dgm = "http://schemas.openxmlformats.org/drawingml/2006/diagram", Dsp = "http://schemas.microsoft.com/office/drawing/2008/diagram",
        Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006",
        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    internal static XElement Body(OfficePackage xml) => xml.Part("word/document.xml")?.Root?.Element(W + "body")
        ?? throw new InvalidDataException("文書の本文を読み取れません。");
    /// <summary>
    /// Excludes elements under mc:Fallback, which repeats an mc:Choice alternative, under text-box
    /// content, and under w:del tracked deletions.
    /// </summary>
    internal static bool Visible(XElement e) => !e.Ancestors().Any(a => a.Name == Mc + "Fallback" || a.Name == W + "txbxContent" || a.Name == W + "del");
    internal static string Text(XElement e) => string.Concat(e.Descendants(W + "t").Where(Visible).Select(t => t.Value));
    /// <summary>
    /// Finds paragraphs at any depth, including those in tables, minus those in fallbacks or text
    /// boxes; paragraphs inside deletions are kept.
    /// </summary>
    internal static IEnumerable<XElement> Paragraphs(OfficePackage xml) => Body(xml).Descendants(W + "p")
        .Where(p => !p.Ancestors().Any(a => a.Name == Mc + "Fallback" || a.Name == W + "txbxContent"));
    internal static List<XElement> ParagraphsWithText(OfficePackage xml, string text) => Paragraphs(xml).Where(p => Text(p).Trim() == text.Trim()).ToList();
    /// <summary>
    /// A run is kept only when its nearest paragraph ancestor is this paragraph, which drops runs
    /// of paragraphs nested inside it, and when it has a non-empty w:t.
    /// </summary>
    internal static List<XElement> TextRuns(XElement paragraph) => paragraph.Descendants(W + "r")
        .Where(r => Visible(r) && r.Ancestors(W + "p").First() == paragraph && r.Elements(W + "t").Any(t => t.Value.Length > 0)).ToList();
    /// <summary>
    /// Finds both anchored and inline drawings, skipping the fallback copies so each drawing is
    /// counted once.
    /// </summary>
    internal static List<XElement> Drawings(this OfficePackage xml) => Body(xml).Descendants()
        .Where(e => (e.Name == Wp + "anchor" || e.Name == Wp + "inline") && !e.Ancestors().Any(a => a.Name == Mc + "Fallback")).ToList();
    internal static string? DrawingId(XElement drawing) => (string?)drawing.Element(Wp + "docPr")?.Attribute("id");
    internal static XElement? Drawing(OfficePackage xml, string id) => Drawings(xml).FirstOrDefault(d => DrawingId(d) == id);
    /// <summary>
    /// A missing element, a missing attribute or unparsable text all give null.
    /// </summary>
    internal static int? Int(XElement? e, XName attribute) => int.TryParse((string?)e?.Attribute(attribute), out var v) ? v : null;
    internal static long? Long(this XElement? e, XName attribute) => long.TryParse((string?)e?.Attribute(attribute), out var v) ? v : null;
    /// <summary>
    /// For example, &lt;w:b/&gt; is on, &lt;w:b w:val="false"/&gt; is off, and a null element is
    /// off.
    /// </summary>
    internal static bool On(XElement? e) => e is not null && (string?)e.Attribute(W + "val") is not ("0" or "false" or "off" or "none");
    /// <summary>
    /// Reads the idx attribute and the schemeClr value of the named style reference; either part is
    /// null when absent.
    /// </summary>
    internal static (int? Index, string? Scheme) StyleRef(XElement? style, string name) { var e = style?.Element(A + name); return (Int(e, "idx"), (string?)e?.Element(A + "schemeClr")?.Attribute("val")); }
    /// <summary>
    /// The expected JSON gives ln, fill and effect as [idx, scheme] arrays and font as a scheme
    /// string. Every part must match, and a null style never matches.
    /// </summary>
    internal static bool StyleMatches(XElement? style, System.Text.Json.JsonElement expected)
    {
        if (style is null) return false;
        foreach (var group in new[] { (Local: "ln", Ref: "lnRef"), (Local: "fill", Ref: "fillRef"), (Local: "effect", Ref: "effectRef") })
        {
            var exp = expected.GetProperty(group.Local);
            var actual = StyleRef(style, group.Ref);
            if (actual.Index != exp[0].GetInt32() || actual.Scheme != exp[1].GetString()) return false;
        }
        return (string?)style.Element(A + "fontRef")?.Element(A + "schemeClr")?.Attribute("val") == expected.GetProperty("font").GetString();
    }
}
