/*
 * Grades a PowerPoint task by finding exactly one target shape with text, checking its text equals
 * the expected string, then requiring each character to carry a hyperlink to the expected address;
 * the first mismatch returns a failed result with a hint.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// 表示文字列全体に同じハイパーリンクURLが設定されているか。
internal sealed class PowerPointHyperlinkCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var shapes = ctx.Shapes(d.Obj("target")!.Value);
        if (shapes.Count != 1 || (int)shapes[0].HasTextFrame == 0) return new(false, label, "リンクを設定する文字列を確認してください。");
        dynamic range = shapes[0].TextFrame.TextRange;
        string text = d.Str("text");
        if ((string)range.Text != text) return new(false, label, "リンクの表示文字列を確認してください。");
        // Characters is 1-based, so i runs from 1 to text.Length; an empty expected text skips the
        // loop and passes.
        for (int i = 1; i <= text.Length; i++)
        {
            dynamic action = range.Characters(i, 1).ActionSettings[1];
            // A non-empty SubAddress fails, so only a link to the plain address passes.
            if ((int)action.Action == 7 // ppActionHyperlink
                && (string)action.Hyperlink.Address == d.Str("address")
                && string.IsNullOrEmpty((string)action.Hyperlink.SubAddress)) continue;
            return new(false, label, "指定の文字列全体に、クリック時に開く正しいURLのリンクを設定してください。");
        }
        return new(true, label, null);
    }
}
