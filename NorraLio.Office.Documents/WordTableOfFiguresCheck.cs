/*
 * Grades whether a Word document, reached through late-bound COM calls, holds exactly one table of
 * figures that matches the JSON spec `d`. It checks the table's caption, format, tab leader and
 * unchanged default flags, and that it starts right after the paragraph named by `after`. It then
 * compares the table's entries, in order, with the text of the paragraphs that hold table sequence
 * fields. The first failing check returns its own reason.
 */
using NorraLio.Core;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraLio.Office.Documents;

sealed class WordTableOfFiguresCheck : ICheck<WordGradeContext>
{
    private const int WdFieldSequence = 12;

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        dynamic doc = ctx.Document;
        if ((int)doc.TablesOfFigures.Count != 1) return Fail("指定の図表目次を1つ挿入してください。手入力の文字ではありません。");
        dynamic tof = doc.TablesOfFigures[1];
        // The format is read from the TablesOfFigures collection, not from the single table.
        if ((string)tof.Caption != d.Str("caption") || (int)doc.TablesOfFigures.Format != d.Get("format")!.Value.GetInt32() || (int)tof.TabLeader != d.Get("leader")!.Value.GetInt32())
            return Fail("図表番号のラベル、エレガントの書式、破線のタブリーダーを確認してください。");
        if (!(bool)tof.IncludeLabel || !(bool)tof.IncludePageNumbers || !(bool)tof.RightAlignPageNumbers || (bool)tof.UseHeadingStyles) return Fail("指定されていない図表目次の設定は変更しないでください。");

        var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = d.Str("after"), inParagraph = d.Str("after"), paragraph = true, includeParagraphMark = true }));
        // The table must start exactly where the single paragraph whose whole text is the heading
        // ends, so any blank paragraph between them fails.
        if (ranges.Count != 1 || (int)tof.Range.Start != (int)((dynamic)ranges[0]).End) return Fail("「表一覧」の次の行へ挿入してください。");

        var expected = new List<string>();
        for (int i = 1; i <= (int)doc.Fields.Count; i++)
        {
            dynamic field = doc.Fields[i];
            // Matches "SEQ 表" or "SEQ "表"", ignoring case, only when followed by whitespace or the
            // end, so "SEQ 表 \* ARABIC" passes and "SEQ 表2" does not.
            if ((int)field.Type != WdFieldSequence || !Regex.IsMatch((string)field.Code.Text, @"^\s*SEQ\s+(?:""表""|表)(?=\s|$)", RegexOptions.IgnoreCase)) continue;
            dynamic range = field.Code.Paragraphs[1].Range;
            // Reads displayed field results rather than codes, so the caption paragraph reads as
            // Word shows it.
            range.TextRetrievalMode.IncludeFieldCodes = false;
            expected.Add(((string)range.Text).TrimEnd('\r'));
        }
        // With no matching fields the entry comparison is skipped entirely.
        if (expected.Count > 0)
        {
            dynamic tofRange = tof.Range;
            tofRange.TextRetrievalMode.IncludeFieldCodes = false;
            string tofText = (string)tofRange.Text;
            // Each entry line loses field marker characters and a trailing tab plus page number,
            // so "Table 1 Sales\t3" becomes "Table 1 Sales"; empty lines are dropped before the
            // ordered comparison.
            if (!tofText.Split('\r').Select(s => s.Trim('\u0013', '\u0014', '\u0015', '\u000C')).Where(s => s.Length > 0).Select(s => System.Text.RegularExpressions.Regex.Replace(s, @"\t[0-9]+$", "")).ToList().SequenceEqual(expected))
                return Fail("現在の表の図表番号とタイトルを反映した図表目次にしてください。");
        }
        return new CheckResult(true, label);

        CheckResult Fail(string reason) => new(false, label, reason);
    }
}
