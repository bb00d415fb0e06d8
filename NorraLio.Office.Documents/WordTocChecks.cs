/*
 * Checks a Word document's automatic table of contents against a JSON spec, returning a failure
 * with the label and a message at the first mismatch and success only when every test passes. It
 * requires exactly one TOC built from heading styles 1 through the expected level (default 3),
 * with the expected page-number setting (default on) and optional format. The TOC must follow a
 * single match of the "after" text, with only the title between them. Its entries must equal, in
 * order, the document's headings outside it.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>自動目次の設定・挿入位置・内容が現在の見出しと一致しているかを確認する。</summary>
internal sealed class WordTocChecks : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        CheckResult F(string reason) => new(false, label, reason);

        dynamic toc = null!;
        // Word collections are 1-based, so after this count check index 1 is the only TOC.
        if ((int)ctx.Document.TablesOfContents.Count != 1) return F("文字を直接入力した目次ではなく、指定の自動目次を1つ挿入してください。");
        toc = ctx.Document.TablesOfContents[1];

        var levels = d.Get("levels")?.GetInt32() ?? 3;
        var pageNumbers = d.Bool("pageNumbers") ?? true;
        if (!(bool)toc.UseHeadingStyles || (int)toc.UpperHeadingLevel != 1 || (int)toc.LowerHeadingLevel != levels || (bool)toc.IncludePageNumbers != pageNumbers)
            return F("表示する見出しのレベルと、ページ番号の有無を確認してください。");

        if (d.Get("format") is { } formatEl && (int)ctx.Document.TablesOfContents.Format != formatEl.GetInt32())
            return F("目次の書式を「モダン」に設定してください。");

        // Only matches of the "after" text that start before the TOC count; exactly one must
        // precede it.
        var afterMatches = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = d.Str("after") }))
            .Cast<dynamic>().Where(r => (int)r.Start < (int)toc.Range.Start).ToList();
        if (afterMatches.Count != 1) return F("目次を挿入する見出しと位置を確認してください。");
        dynamic position = ctx.Document.Range((int)afterMatches[0].End, (int)toc.Range.Start);
        position.TextRetrievalMode.IncludeFieldCodes = false;
        // Trimming removes paragraph marks and Word field delimiters; with no title in the spec,
        // the gap must be empty.
        var tocText = ((string?)position.Text ?? "").Trim('\r', '\x13', '\x14', '\x15');
        if (tocText != (d.Str("title") ?? "")) return F("指定された空の段落へ挿入してください。自動作成の目次1の見出しは「内容」です。");

        // 目次の外にある見出しを集め、目次の各項目と順番どおりに一致するかを比較する。
        var headings = new List<string>();
        for (var i = 1; i <= (int)ctx.Document.Paragraphs.Count; i++)
        {
            dynamic paragraph = ctx.Document.Paragraphs[i];
            dynamic range = paragraph.Range;
            // Paragraphs starting inside the TOC are its own entries, so they are skipped as
            // headings.
            if ((int)range.Start >= (int)toc.Range.Start && (int)range.Start <= (int)toc.Range.End) continue;
            if ((int)paragraph.OutlineLevel <= levels)
            {
                range.TextRetrievalMode.IncludeFieldCodes = false;
                headings.Add(((string?)range.Text)!.TrimEnd('\r'));
            }
        }
        var entries = new List<string>();
        for (var i = 1; i <= (int)toc.Range.Paragraphs.Count; i++)
        {
            dynamic entry = toc.Range.Paragraphs[i].Range;
            entry.TextRetrievalMode.IncludeFieldCodes = false;
            var text = ((string?)entry.Text ?? "").Trim('\r', '\x13', '\x14', '\x15');
            // Empty TOC paragraphs are dropped before comparing.
            if (text != "")
            {
                // Strips a trailing tab and page number, e.g. "Intro\t3" becomes "Intro".
                if (pageNumbers) text = System.Text.RegularExpressions.Regex.Replace(text, @"\t[0-9]+$", "");
                entries.Add(text);
            }
        }
        // Equality needs the same count and order, so missing or stale entries fail.
        if (!entries.SequenceEqual(headings)) return F("現在の見出しに合わせて目次全体を更新してください。抜け・古い見出しが残っていないか確認してください。");

        return new(true, label);
    }
}
