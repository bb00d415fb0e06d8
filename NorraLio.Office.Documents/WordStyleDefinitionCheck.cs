/*
 * Grades a Word style-creation task against the style named in the check data. Evaluate looks up
 * the style and compares its type and its basedOn and next references. It then runs each XPath
 * condition against the style element. After that it checks where the style is applied: body
 * paragraphs picked by their leading text, and tables after a named heading. A Normal template
 * change, which Run reads from the context, fails last. Failures return a message, while a missing
 * target paragraph or heading, or a wrong table count, throws InvalidDataException instead.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// スキル 3.4.3.1「スタイルの作成」。
/// 指定の種類で、基準にするスタイル・次の段落のスタイル・指定の書式がすべて合っていて、
/// 指定の段落や表に適用されていること。
/// </summary>
internal sealed class WordStyleDefinitionCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) =>
        WordExpertXml.Result(Evaluate(ctx.Xml, d, WordExpertXml.NormalTemplateChanged(ctx)), label);

    // normalTemplateChanged は ctx から渡す。
    internal static string? Evaluate(
        OfficePackage actual, JsonElement d, bool normalTemplateChanged = false)
    {
        XNamespace w = WordExpertXml.W;
        string name = d.Str("name")!;
        XElement? s = WordExpertXml.Style(actual, name);
        if (s is null)
        {
            return $"スタイル「{name}」がありません。名前を確認してください。";
        }
        string? type = d.Str("styleType");
        if (type is not null && (string?)s.Attribute(w + "type") != type)
        {
            return "スタイルの種類が問題の指定と違います（文字・段落・表など）。";
        }
        // 「基準にするスタイル」「次の段落のスタイル」は、指定の名前をスタイル ID に直して比べる。
        foreach ((string attr, string label) in new[] { ("basedOn", "基準にするスタイル"), ("next", "次の段落のスタイル") })
        {
            // The data gives a style name. If it resolves to no ID the check fails; otherwise
            // w:basedOn or w:next val must equal that ID. The message uses the optional
            // basedOnLabel or nextLabel key, falling back to the name.
            if (d.Str(attr) is string wanted)
            {
                string? want = WordExpertXml.StyleId(actual, wanted);
                if (want is null ||
                    (string?)s.Element(w + attr)?.Attribute(w + "val") != want)
                {
                    return $"{label}が「{d.Str(attr + "Label") ?? wanted}」になっていません。";
                }
            }
        }
        var ns = WordExpertXml.Namespaces();
        foreach (JsonElement c in d.Get("conditions") is { } conds
            ? (IEnumerable<JsonElement>)conds.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            // XPathEvaluate can return a string, number, boolean or node sequence. The switch
            // reduces each to text, taking the first node's value, so an empty node set gives
            // null. For example, a count returning 2 becomes "2".
            object? v = s.XPathEvaluate(c.Str("xpath")!, ns);
            string? t = v switch
            {
                string x => x,
                double x => x.ToString(CultureInfo.InvariantCulture),
                bool x => x ? "true" : "false",
                IEnumerable<object> e => e.FirstOrDefault() switch
                {
                    XAttribute attribute => attribute.Value,
                    XElement el => el.Value,
                    _ => null,
                },
                _ => null,
            };
            // The equals, min and max settings combine with AND, and a condition with none of them
            // always passes. A null or non-numeric value fails any bound; for example, "24" with
            // min 20 and max 28 passes.
            bool ok = true;
            if (c.Str("equals") is { } eq)
            {
                ok = t == eq;
            }
            if (c.Get("min") is { } mn)
            {
                ok &= double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && x >= mn.GetDouble();
            }
            if (c.Get("max") is { } mx)
            {
                ok &= double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && x <= mx.GetDouble();
            }
            if (!ok)
            {
                return c.Str("ng") ?? "スタイルの書式が問題の指定と違います。";
            }
        }
        // 適用先。作成したスタイルの ID で見る。
        string? id = (string?)s.Attribute(w + "styleId");
        XElement body = WordExpertXml.Body(actual);
        if (d.Obj("paragraphs") is { } p)
        {
            string? start = p.Str("startsWith");
            // Paragraphs inside text boxes (w:txbxContent) are excluded from both the target set
            // and the only check.
            var paras = body.Descendants(w + "p").Where(x => !x.Ancestors(w + "txbxContent").Any()).ToList();
            // Targets are the paragraphs whose text starts with startsWith under ordinal
            // comparison. Every target must carry the new style's ID.
            var adopters = paras.Where(x => WordExpertXml.ParagraphText(x).StartsWith(start!, StringComparison.Ordinal)).ToList();
            if (adopters.Count == 0)
            {
                throw new InvalidDataException("適用先の段落が見つかりません: " + start);
            }
            if (adopters.Any(x => WordExpertXml.ParagraphStyle(x) != id))
            {
                return $"スタイル「{name}」が指定の段落に適用されていません。";
            }
            // When only is true, any non-target paragraph carrying the same style ID fails.
            if (p.Bool("only") == true && paras.Except(adopters).Any(x => WordExpertXml.ParagraphStyle(x) == id))
            {
                return $"指定以外の段落にもスタイル「{name}」が適用されています。段落スタイルは、適用先の段落に移動してから作成してください。";
            }
        }
        // 表なら、指定の見出しの後のすべての表にスタイルを適用していること。
        if (d.Obj("tablesAfter") is { } tablesAfter)
        {
            string heading = tablesAfter.Str("heading")!;
            // Only direct children of the body are scanned. The heading must therefore be a
            // top-level paragraph matched by exact text, and the first match is used.
            var elems = body.Elements().ToList();
            int at = elems.FindIndex(x => x.Name == w + "p" && WordExpertXml.ParagraphText(x) == heading);
            if (at < 0)
            {
                throw new InvalidDataException("見出しが見つかりません: " + heading);
            }
            // Every top-level table after the heading counts, up to the end of the body. For
            // example, with count 3 the check throws unless exactly three w:tbl children follow.
            var tables = elems.Skip(at + 1).Where(x => x.Name == w + "tbl").ToList();
            if (tables.Count != tablesAfter.Get("count")!.Value.GetInt32())
            {
                throw new InvalidDataException("見出しの後の表の数が想定と違います。");
            }
            if (tables.Any(x => (string?)x.Element(w + "tblPr")?.Element(w + "tblStyle")?.Attribute(w + "val") != id))
            {
                return $"表のスタイル「{name}」が、見出し「{heading}」の下のすべての表に適用されていません。";
            }
        }
        // Normal テンプレートまで変更していないこと。
        if (normalTemplateChanged)
        {
            return "Normal テンプレート（新規文書）まで変更しています。〈この文書のみ〉を選んでください。";
        }
        return null;
    }
}
