/*
 * Grades a Word document on whether the paragraphs named in the check's "paragraphs" array were
 * moved into the numbered list of the section headed はじめに. Introduction collects the ranges in
 * that section, and Run matches each name to exactly one of them. Run then requires the matches to
 * sit back to back in array order and be numbered 1, 2, … in a level-1 "%1." list. Their font and
 * indent must match the first match, and later paragraphs must carry no numbering or leftover
 * indent. The first mismatch returns a failure.
 */
using NorraLio.Core;
using System.Text.Json;

namespace NorraLio.Office.Documents;

/// <summary>
/// 「はじめに」節内の指定段落が、コピーではなく元の番号付きリストの続き(1.〜4.)へ移動され、
/// 先頭項目と同じ書式になっているかを確認する。
/// </summary>
internal sealed class WordMovedListCheck : ICheck<WordGradeContext>
{
    /// <summary>
    /// Word paragraphs are 1-based, and each Text ends with a '\r' paragraph mark, which is
    /// trimmed. Collection starts after the level-1 heading whose text is exactly はじめに and stops at
    /// the next level-1 paragraph. With no such heading, the list is empty and every later match
    /// fails.
    /// </summary>
    internal static List<dynamic> Introduction(WordGradeContext ctx)
    {
        var items = new List<dynamic>();
        var inIntroduction = false;
        for (var i = 1; i <= ctx.Document.Paragraphs.Count; i++)
        {
            var paragraph = ctx.Document.Paragraphs[i];
            var text = ((string)paragraph.Range.Text).TrimEnd('\r');
            if ((int)paragraph.OutlineLevel == 1)
            {
                if (inIntroduction) break;
                if (text == "はじめに") inIntroduction = true;
                continue;
            }
            if (inIntroduction) items.Add(paragraph.Range);
        }
        return items;
    }

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Fail(string message) => new(false, label, message);
        var introduction = Introduction(ctx);
        // The array order sets both the required order and the expected list value of each item.
        var original = JsonExt.Get(d, "paragraphs")!.Value.EnumerateArray().Select(e => e.GetString()!).ToArray();
        var paragraphsToCheck = new List<dynamic>();
        foreach (var name in original)
        {
            // Zero matches means the text is missing, and two means a copy was left behind, so
            // only exactly one passes.
            var matches = introduction.Where(p => ((string)p.Text).TrimEnd('\r') == name).ToList();
            if (matches.Count != 1) return Fail("「はじめに」内の4項目を残し、コピーではなく移動してください。");
            paragraphsToCheck.Add(matches[0]);
        }

        for (var idx = 0; idx < paragraphsToCheck.Count; idx++)
        {
            var paragraph = paragraphsToCheck[idx];
            var listFormat = paragraph.ListFormat;
            if (idx > 0)
            {
                // A Start equal to the previous End means no paragraph lies between the two items.
                int previousEnd = paragraphsToCheck[idx - 1].End;
                if ((int)paragraph.Start != previousEnd) return Fail("4項目を元の番号付きリストの末尾へ、指定の順で続けて配置してください。");
            }
            if ((int)listFormat.ListType == 0 || (int)listFormat.ListLevelNumber != 1 || (int)listFormat.ListValue != idx + 1 || (int)listFormat.ListTemplate.ListLevels[1].NumberStyle != 0 || (string)listFormat.ListTemplate.ListLevels[1].NumberFormat != "%1.")
            {
                return Fail("行頭文字ではなく、元のリストの続きの1.〜4.にしてください。");
            }
            // End - 1 drops the paragraph mark, so only the item's text is read. At idx 0 the item
            // is compared with itself.
            object moved = ctx.Document.Range((int)paragraph.Start, (int)paragraph.End - 1);
            object first = ctx.Document.Range((int)paragraphsToCheck[0].Start, (int)paragraphsToCheck[0].End - 1);
            foreach (var path in new[] { "Font.NameAscii", "Font.NameFarEast", "Font.NameBi", "Font.Size", "Font.Bold", "Font.Italic", "Font.Underline", "Font.Color", "ParagraphFormat.LeftIndent", "ParagraphFormat.RightIndent", "ParagraphFormat.FirstLineIndent" })
            {
                if (!SameValue(path, NativeOffice.Get(moved, path), NativeOffice.Get(first, path)))
                {
                    return Fail("移動先の書式に合わせ、元の箇条書きの書式や余分なインデントを残さないでください。");
                }
            }
        }

        foreach (var p in introduction)
        {
            // Only paragraphs starting at or after the last item's End are checked.
            if ((int)p.Start < (int)paragraphsToCheck[^1].End) continue;
            if ((int)p.ListFormat.ListType != 0) return Fail("4項目の後に残った余分な行頭番号を削除してください。");
            if (((string)p.Text).TrimEnd('\r').Length == 0)
            {
                if (Math.Abs((double)p.ParagraphFormat.LeftIndent) > .01) return Fail("行頭番号を削除した後の、空の段落に残ったインデントも解除してください。");
                if (Math.Abs((double)p.ParagraphFormat.FirstLineIndent) > .01) return Fail("行頭番号を削除した後の、空の段落に残ったインデントも解除してください。");
            }
        }
        return new(true, label);
    }

    internal static bool SameValue(string path, object? a, object? b)
    {
        // Indents pass within 0.5 points, so 18 and 18.4 match but 18 and 19 don't. A failed
        // conversion falls back to Equals.
        if (path.Contains("Indent", StringComparison.Ordinal) && a is IConvertible && b is IConvertible)
        {
            try { return Math.Abs(Convert.ToDouble(a) - Convert.ToDouble(b)) <= .5; } catch { }
        }
        return Equals(a, b);
    }
}
