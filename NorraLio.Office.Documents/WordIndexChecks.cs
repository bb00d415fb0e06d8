/*
 * Grades a Word document's index entries (XE fields) and its index against a JSON task
 * description. Run first collects every XE entry through Entries and checks that any entries
 * listed in "preserveEntries" each survive once as plain entries. It then takes exactly one
 * branch: "entries" checks where each required entry sits; "removed" checks that an entry was
 * deleted and the index refreshed, using WrongPages for page numbers; otherwise it checks the
 * inserted index's format, columns, position and lines. WrongPages changes the first window's view
 * settings and restores them in a finally block.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordIndexChecks : ICheck<WordGradeContext> {
    // 文書の XE 項目一覧。
    private static List<Entry> Entries(dynamic document) {
        var entries = new List<Entry>();
        // Word's Fields collection is 1-based, so the loop runs from 1 through Count inclusive.
        for (int i = 1; i <= document.Fields.Count; i++) {
            dynamic field = document.Fields[i];
            if ((int)field.Type != 4) {
                continue;
            }
            string instruction = field.Code.Text;
            // The name is everything between the first pair of quotes, so a subentry such as
            // "Fruit:Apple" stays one string, and the rest of the code goes into options.
            var regexMatch = Regex.Match(
                instruction,
                """^\s*XE\s+"(?<name>[^"]+)"(?<options>.*)$""",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (regexMatch.Success) {
                // An entry is plain only when its options are empty or a single \y switch with a
                // quoted value, e.g. ` \y "reading"`; any other switch makes it not plain, and
                // most checks count only plain entries.
                bool plain = Regex.IsMatch(
                    regexMatch.Groups["options"].Value,
                    """^\s*(?:\\y\s+"[^"]*"\s*)?$""",
                    RegexOptions.IgnoreCase);
                entries.Add(new Entry(field, regexMatch.Groups["name"].Value, plain));
            }
        }
        return entries;
    }

    // 編集記号を非表示にして各項目のページ番号を求め、終了後に表示設定を元に戻す。
    private static bool WrongPages(
        WordGradeContext ctx,
        List<Entry> entries,
        string indexText,
        IEnumerable<string> names) {
        var pagesByName = new Dictionary<string, SortedSet<int>>(StringComparer.Ordinal);
        dynamic view = ctx.Document.Windows[1].View;
        // The original view settings are saved so the finally block can put back exactly what the
        // user had.
        bool showAll = view.ShowAll;
        bool hiddenText = view.ShowHiddenText;
        try {
            if (showAll) {
                view.ShowAll = false;
            }
            if ((bool)view.ShowHiddenText) {
                view.ShowHiddenText = false;
            }
            // Repagination after hiding marks makes the page numbers below match the layout the
            // index should reflect.
            ctx.Document.Repaginate();
            foreach (string name in names) {
                var pages = new SortedSet<int>();
                // Only plain entries contribute pages, and the SortedSet collapses entries that
                // fall on the same page.
                foreach (Entry entry in entries.Where(e => e.Name == name && e.Plain)) {
                    pages.Add((int)((dynamic)entry.Field).Code.Information(1));
                }
                pagesByName[name] = pages;
            }
        } finally {
            // Settings are written back only when they differ.
            if ((bool)view.ShowHiddenText != hiddenText) {
                view.ShowHiddenText = hiddenText;
            }
            if ((bool)view.ShowAll != showAll) {
                view.ShowAll = showAll;
            }
        }

        // The index text is split into paragraphs on carriage returns, and field marker
        // characters, form feeds and spaces are trimmed from each.
        var lines = indexText.Split('\r').Select(s => s.Trim('\u0013', '\u0014', '\u0015', '\f', ' ')).ToList();
        foreach (KeyValuePair<string, SortedSet<int>> pair in pagesByName) {
            var (name, pages) = (pair.Key, pair.Value);
            // Finds the first line of the form "name, pages" or "name<tab>pages"; for "Apple, 2,
            // 5-7" the shown set is {2, 5, 7}, because each digit run is parsed on its own.
            Match line = lines.Select(l => Regex.Match(l, $"^{Regex.Escape(name)}(?:,\\s*|\\t)(?<pages>[0-9][0-9, –-]*)$"))
                .FirstOrDefault(m => m.Success);
            if (line is null) {
                // A name with no matching line counts as a page mismatch.
                return true;
            }
            var shown = new SortedSet<int>(
                Regex.Matches(line.Groups["pages"].Value, "[0-9]+").Select(m => int.Parse(m.Value)));
            // Order does not matter, but any missing or extra page fails.
            if (!shown.SetEquals(pages)) {
                return true;
            }
        }
        return false;
    }

    private sealed record Entry(object Field, string Name, bool Plain);

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) {
        List<Entry> entries = Entries(ctx.Document);
        static CheckResult Fail(string label, string message) => new(false, label, message);
        // This check applies before every branch: each listed name must occur exactly once as a
        // plain entry.
        if (d.Get("preserveEntries") is { } preserve) {
            foreach (string name in preserve.EnumerateArray().Select(v => v.GetString()!)) {
                if (entries.Count(e => e.Name == name && e.Plain) != 1) {
                    return Fail(label, "指定されていない索引項目は残してください。");
                }
            }
        }

        if (d.Get("entries") is { } entriesList) {
            foreach (JsonElement item in entriesList.EnumerateArray()) {
                string expected = item.Str("entry");
                List<Entry> matches = entries.Where(e => e.Name == expected).ToList();
                List<object> targets = ctx.Ranges(item.Obj("target").Value);
                // The entry name must match exactly, including any subentry part, and the target
                // text must be found at exactly one place.
                if (matches.Count != 1 || !matches[0].Plain || targets.Count != 1) {
                    return Fail(label, "指定された1か所だけを、正しいメイン項目・サブ項目で索引登録してください。");
                }
                // One less than the field code's start is compared with the target's end, so the
                // XE field must follow the target text directly.
                int start = (int)((dynamic)matches[0].Field).Code.Start - 1;
                if (start != (int)((dynamic)targets[0]).End) {
                    return Fail(label, "索引に登録する本文の位置を確認してください。同じ文字でも、別の箇所は対象外です。");
                }
                // With rejectMainOnly, any entry named after the bare target text, which is a main
                // entry on that word, fails the task.
                if (d.Bool("rejectMainOnly") == true && entries.Any(e => e.Name == item.Obj("target").Value.Str("text"))) {
                    return Fail(label, "メイン項目としての登録を残さず、指定のサブ項目として登録してください。");
                }
            }
            // This branch passes without looking at any index.
            return new CheckResult(true, label);
        }

        dynamic indexes = ctx.Document.Indexes;
        if ((int)indexes.Count != 1) {
            return Fail(label, "指定の位置に自動の索引を1つ挿入してください。");
        }
        dynamic index = indexes[1];

        if (d.Str("removed") is { } removed) {
            // The removed name and every subentry under it, e.g. "Fruit:Apple" for "Fruit", must
            // be gone.
            if (entries.Any(e => e.Name == removed || e.Name.StartsWith(removed + ":", StringComparison.Ordinal))) {
                return Fail(label, "指定された索引項目を削除してください。");
            }
            if (ctx.Ranges(d.Obj("keepText").Value).Count != 1) {
                return Fail(label, "索引項目だけを削除し、本文の文字列は残してください。");
            }
            string indexText = index.Range.Text;
            // This branch requires "preserveEntries"; the null-forgiving access assumes it is
            // present.
            var preserved = d.Get("preserveEntries")!.Value.EnumerateArray().Select(v => v.GetString()!).ToList();
            // These are substring tests on the displayed index, so a stale index still showing the
            // removed text fails.
            if (indexText.Contains(removed, StringComparison.Ordinal)
                || preserved.Any(v => !indexText.Contains(v, StringComparison.Ordinal))) {
                return Fail(label, "削除後に索引を更新してください。本文だけの変更では索引の表示は更新されません。");
            }
            if (WrongPages(ctx, entries, indexText, preserved)) {
                return Fail(label, "索引のページ番号が本文のページと合っていません。編集記号を非表示にした状態で索引を更新してください。");
            }
            return new CheckResult(true, label);
        }

        if ((int)ctx.Document.Indexes.Format != d.Get("format")!.Value.GetInt32()
            || (int)index.NumberOfColumns != d.Get("columns")!.Value.GetInt32()) {
            return Fail(label, "索引の書式と段数を確認してください。");
        }

        string anchor = d.Str("after")!;
        List<object> anchorRanges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = anchor, inParagraph = anchor, paragraph = true, includeParagraphMark = true }));
        // The index must start exactly at the end of the one paragraph whose whole text is the heading.
        if (anchorRanges.Count != 1 || (int)index.Range.Start != (int)((dynamic)anchorRanges[0]).End) {
            return Fail(label, "指定の見出しの直後の段落へ索引を挿入してください。");
        }
        // The expected lines are the distinct names of all entries, plain or not, sorted
        // ordinally.
        var expectedEntries = entries.Select(e => e.Name).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
        var actualLines = new List<string>();
        foreach (string line in ((string)index.Range.Text).Split('\r').Select(s => s.Trim('\u0013', '\u0014', '\u0015', '\f')).Where(s => s.Length > 0)) {
            // The lazy group takes the text before the first comma or tab that is followed by a
            // page list, so "Apple, 4" gives "Apple".
            Match regexMatch = Regex.Match(line, $"^(?<entry>.+?)(?:,\\s*|\\t)[0-9][0-9, –-]*$");
            if (regexMatch.Success) {
                actualLines.Add(regexMatch.Groups["entry"].Value);
            } else {
                // A non-entry line passes only as a letter heading: headings are turned on, the
                // line is one character after NFKC (full-width "Ａ" becomes "A"), and some expected
                // name starts with it, ignoring case.
                string heading = line.Normalize(System.Text.NormalizationForm.FormKC);
                if ((int)index.HeadingSeparator == 0
                    || heading.Length != 1
                    || !expectedEntries.Any(e => e.StartsWith(heading, StringComparison.OrdinalIgnoreCase))) {
                    return Fail(label, "索引内に、現在の登録内容に対応しない行が残っています。");
                }
            }
        }
        // The comparison ignores order but counts duplicates, so a repeated line fails.
        if (!actualLines.OrderBy(s => s, StringComparer.Ordinal).SequenceEqual(expectedEntries)) {
            return Fail(label, "現在の索引項目を反映した索引を挿入・更新してください。");
        }
        return new CheckResult(true, label);
    }
}
