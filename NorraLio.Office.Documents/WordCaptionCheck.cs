/*
 * Grades a Word table caption. It requires exactly one table from WordTableChecks.Tables and
 * exactly one SEQ field in the whole document. The field's paragraph must end exactly where that
 * table starts. It then splits the field code to check the label and numbering switches, compares
 * the format and displayed number with the expected values in d, and checks the text on either
 * side of the field against the expected title. Each failed step returns its own message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordCaptionCheck : ICheck<WordGradeContext>
{
    /// <summary>
    /// Word's field type value for SEQ fields, compared with each field's Type.
    /// </summary>
    private const int WdFieldSequence = 12;

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        List<object> tables = WordTableChecks.Tables(ctx, d);
        if (tables.Count != 1)
            return Fail("指定の見出し内の表を確認してください。", label);

        dynamic table = tables[0];
        List<object> fields = new();
        // Word collections are 1-based, so the loop runs from 1 through Count inclusive.
        for (int i = 1; i <= (int)ctx.Document.Fields.Count; i++)
            if ((int)ctx.Document.Fields[i].Type == WdFieldSequence)
                fields.Add(ctx.Document.Fields[i]);

        if (fields.Count > 1)
            return Fail("図表番号が複数あります。番号付けを変えるときは、新しく挿入せず、今ある図表番号を選んで変更してください。", label);
        if (fields.Count != 1)
            return Fail("文字の直接入力ではなく、図表番号を1つ挿入してください。", label);

        dynamic field = fields[0];
        dynamic paragraph = field.Code.Paragraphs[1].Range;
        int paragraphEnd = (int)paragraph.End;
        int tableStart = (int)table.Range.Start;
        // The paragraph's End equals the table's Start only when the caption paragraph sits
        // directly above the table.
        if (paragraphEnd != tableStart)
            return Fail("図表番号は指定の表のすぐ上に挿入してください。", label);

        // Quoted parts stay one token with quotes removed, so SEQ "表" \* ARABIC \* MERGEFORMAT
        // gives SEQ, 表, \*, ARABIC, \*, MERGEFORMAT.
        string[] codes = Regex.Matches((string)field.Code.Text, "\"[^\"]*\"|\\S+")
            .Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
        if (codes.Length < 2 || !codes[0].Equals("SEQ", StringComparison.OrdinalIgnoreCase) || codes[1] != "表")
            return Fail("図表番号のラベルを「表」に設定してください。", label);
        string format = "ARABIC";
        bool hasFormat = false;
        // Tokens after the label are read in pairs and must all be \* switches. MERGEFORMAT is
        // ignored and at most one other format is allowed; with none, format stays ARABIC.
        for (int i = 2; i < codes.Length; i += 2)
        {
            if (codes[i] != "\\*" || i + 1 >= codes.Length)
                return Fail("図表番号の番号付けを確認してください。", label);
            if (!codes[i + 1].Equals("MERGEFORMAT", StringComparison.OrdinalIgnoreCase))
            {
                if (hasFormat)
                    return Fail("図表番号の番号付けを確認してください。", label);
                format = codes[i + 1];
                hasFormat = true;
            }
        }
        if (format != JsonExt.Str(d, "format") || (string)field.Result.Text != JsonExt.Str(d, "number"))
            return Fail("図表番号の書式を確認してください。大文字Aと小文字aは異なります。", label);

        // The offsets of -1 and +1 step past the field's delimiter characters, so only the plain
        // paragraph text before and after the field is read.
        string before = (string)ctx.Document.Range((int)paragraph.Start, (int)field.Code.Start - 1).Text;
        string after = (string)ctx.Document.Range((int)field.Result.End + 1, (int)paragraph.End).Text;
        // Before the field must be 表 with an optional single space. After it must be the title,
        // optionally preceded by one space, ending with the paragraph mark \r.
        if (!((before == "表" || before == "表 ") && (after == JsonExt.Str(d, "title") + "\r" || after == " " + JsonExt.Str(d, "title") + "\r")))
            return Fail("図表番号に続く文字列を、原稿どおりに入力してください。", label);

        return new CheckResult(true, label);
    }

    private static CheckResult Fail(string reason, string label) => new(false, label, reason);
}
