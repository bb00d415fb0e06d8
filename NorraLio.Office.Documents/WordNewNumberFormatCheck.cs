/*
 * Grades whether a Word package gives a set of target paragraphs one shared number list that
 * starts at 1 and uses the requested number format and text. Evaluate finds each target paragraph
 * and each guard paragraph by its text. It uses ListOf to get each paragraph's numbering and then
 * reads the matching level definition from numbering.xml. Checks run in a fixed order, and the
 * first failure returns its message. Null means every check passed.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

sealed class WordNewNumberFormatCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.newNumberFormat";

    /// <summary>
    /// Passes Evaluate's outcome to WordResultChecks.Result: null on success, otherwise the first
    /// failing message.
    /// </summary>
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) =>
        WordResultChecks.Result(Evaluate(ctx.Xml, d), label);

    /// <summary>
    /// Reads "paragraphs", "numFmt" and "lvlText" from the check data, plus an optional "guards"
    /// array.
    /// </summary>
    internal static string? Evaluate(OfficePackage xml, JsonElement d)
    {
        var numbering = xml.Part("word/numbering.xml")?.Root;
        var styles = xml.Part("word/styles.xml")?.Root;
        var targets = new List<XElement>();
        // Each target text must match exactly one paragraph, so a missing or duplicated text fails
        // before any numbering is read.
        foreach (var text in d.GetProperty("paragraphs").EnumerateArray().Select(e => e.GetString()!))
        {
            var found = WordXml.ParagraphsWithText(xml, text);
            if (found.Count != 1)
            {
                return "対象の段落を確認してください。元の本文は書き換えないでください。";
            }
            targets.Add(found[0]);
        }
        var lists = targets.Select(p => ListOf(p, styles)).ToList();
        // A NumId of 0 means ListOf found no numPr, either on the paragraph or along its style
        // chain.
        if (lists.Any(l => l.NumId == 0) || numbering == null)
        {
            return "指定のすべての段落に段落番号を設定してください。";
        }
        if (lists.Any(l => l.NumId != lists[0].NumId || l.Level != lists[0].Level))
        {
            return "指定の段落をまとめて選択し、1つの番号リストとして設定してください。";
        }
        // Guards are the paragraphs just outside the range. Each must also match exactly once and
        // must carry no numbering.
        foreach (var text in d.Get("guards")?.EnumerateArray().Select(e => e.GetString()!) ?? Enumerable.Empty<string>())
        {
            var found = WordXml.ParagraphsWithText(xml, text);
            if (found.Count != 1)
            {
                return "指定範囲の前後の見出しを確認してください。";
            }
            if (ListOf(found[0], styles).NumId != 0)
            {
                return "指定範囲の外の見出し・段落には段落番号を設定しないでください。";
            }
        }
        var (numId, level) = lists[0];
        var number = numbering.Elements(WordXml.W + "num")
            .FirstOrDefault(n => (string?)n.Attribute(WordXml.W + "numId") == numId.ToString());
        var abstractId = (string?)number?.Element(WordXml.W + "abstractNumId")?.Attribute(WordXml.W + "val");
        var abstractNum = numbering.Elements(WordXml.W + "abstractNum")
            .FirstOrDefault(a => (string?)a.Attribute(WordXml.W + "abstractNumId") == abstractId);
        // A lvlOverride's own lvl element takes precedence over the abstractNum's lvl for the same
        // ilvl.
        var levelOverride = number?.Elements(WordXml.W + "lvlOverride")
            .FirstOrDefault(o => WordXml.Int(o, WordXml.W + "ilvl") == level);
        var effective = levelOverride?.Element(WordXml.W + "lvl")
            ?? abstractNum?.Elements(WordXml.W + "lvl")
                .FirstOrDefault(l => WordXml.Int(l, WordXml.W + "ilvl") == level);
        if (effective == null)
        {
            return "番号書式を読み取れません。〈新しい番号書式の定義〉から設定してください。";
        }
        var numFmt = (string?)effective.Element(WordXml.W + "numFmt")?.Attribute(WordXml.W + "val");
        var lvlText = (string?)effective.Element(WordXml.W + "lvlText")?.Attribute(WordXml.W + "val");
        // The expected text is written for the first level. For example, "%1." becomes "%2." when
        // the targets sit at level 1.
        var expectedText = d.Str("lvlText").Replace("%1", $"%{level + 1}");
        if (!d.GetProperty("numFmt").EnumerateArray().Select(e => e.GetString()!).Contains(numFmt))
        {
            return "番号の種類を半角の数字（1, 2, 3, ...）にしてください。";
        }
        if (lvlText != expectedText)
        {
            return "番号書式を確認してください。番号の前の文字と、番号の後ろのピリオドの消し忘れに注意してください。";
        }
        // The start value is taken in this order: the override's startOverride, then the level's
        // start, then 1.
        var start = WordXml.Int(levelOverride?.Element(WordXml.W + "startOverride"), WordXml.W + "val")
            ?? WordXml.Int(effective.Element(WordXml.W + "start"), WordXml.W + "val")
            ?? 1;
        if (start != 1)
        {
            return "番号が 1 から始まるようにしてください。";
        }
        // Without a startOverride, numbering continues from earlier paragraphs on any num that
        // shares this abstractNum, including the same num. Such a paragraph before the first
        // target at the same level means the list would not restart at 1.
        if (levelOverride?.Element(WordXml.W + "startOverride") == null)
        {
            var otherLists = numbering.Elements(WordXml.W + "num")
                .Where(n => n.Element(WordXml.W + "abstractNumId")?.Attribute(WordXml.W + "val")?.Value == abstractId)
                .Select(n => WordXml.Int(n, WordXml.W + "numId") ?? -1).ToHashSet();
            foreach (var p in WordXml.Paragraphs(xml).TakeWhile(p => p != targets[0]))
            {
                var prior = ListOf(p, styles);
                if (otherLists.Contains(prior.NumId) && prior.Level == level)
                {
                    return "番号が 1 から始まるように、新しい番号として設定してください。";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns (0, 0) when the paragraph has no numbering. A direct numPr wins over numPr inherited
    /// from styles.
    /// </summary>
    static (int NumId, int Level) ListOf(XElement paragraph, XElement? styles)
    {
        var numPr = paragraph.Element(WordXml.W + "pPr")?.Element(WordXml.W + "numPr");
        var styleId = (string?)paragraph.Element(WordXml.W + "pPr")?.Element(WordXml.W + "pStyle")?.Attribute(WordXml.W + "val");
        // Follows pStyle, then basedOn links, for at most ten styles, so a cyclic chain cannot
        // loop forever.
        for (var i = 0; numPr == null && styleId != null && i < 10; i++)
        {
            var style = styles?.Elements(WordXml.W + "style")
                .FirstOrDefault(s => (string?)s.Attribute(WordXml.W + "styleId") == styleId);
            numPr = style?.Element(WordXml.W + "pPr")?.Element(WordXml.W + "numPr");
            styleId = (string?)style?.Element(WordXml.W + "basedOn")?.Attribute(WordXml.W + "val");
        }
        return (WordXml.Int(numPr?.Element(WordXml.W + "numId"), WordXml.W + "val") ?? 0,
            WordXml.Int(numPr?.Element(WordXml.W + "ilvl"), WordXml.W + "val") ?? 0);
    }
}
