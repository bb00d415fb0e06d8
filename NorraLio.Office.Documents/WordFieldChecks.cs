/*
 * Grades a Word document against JSON rules, returning a failing CheckResult with a message at the
 * first mismatch or a passing one otherwise. FieldCheck gathers candidate fields, either the sole
 * field of a chosen header or footer in every section or fields touching one uniquely matched
 * text, then checks each field's type, first argument and switches. ControlCheck keeps the content
 * controls that pass every given position filter, needs exactly one, and then compares its type,
 * title, multi-line flag and dropdown entries. Document objects are reached through dynamic
 * members, and their collections are indexed from 1.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>Word のフィールド・コンテンツコントロールの検査。</summary>
internal static class WordFieldChecks
{
    /// <summary>指定文字列とフィールドの間が空白・タブ・全角スペースだけで、フィールドの直後が段落末・セル末・文書末なら真。</summary>
    internal static bool AfterTrailingSpaces(string between, string next)
        => between.Length > 0 && between.All(c => c is '\t' or ' ' or '　') && next is "\r" or "\a" or "";

    /// <summary>
    /// フィールド挿入の検査。<c>header</c>/<c>footer</c> の指定では各セクションの該当ヘッダー・フッターに
    /// フィールドがちょうど1つあること、それ以外は <c>before</c>（この文字列の直前）または <c>after</c>
    /// （この文字列の直後。<c>allowTrailingSpaces</c> なら行末の空白の後ろも可）にフィールドがあることを調べる。
    /// 見つけたフィールドの種類（fieldType）・引数（argument）・\p（path）・\@ の書式（format）を検査し、
    /// それ以外のスイッチは \*MERGEFORMAT だけ認める。
    /// </summary>
    internal sealed class FieldCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        {
            var found = new List<dynamic>();

            if (d.Get("header") is JsonElement || d.Get("footer") is JsonElement)
            {
                bool header = d.Get("header") is not null;
                int index = d.Get(header ? "header" : "footer")!.Value.GetInt32();
                // Every section must hold exactly one field in the chosen story, and the first
                // section that does not ends the check.
                for (int section = 1; section <= (int)ctx.Document.Sections.Count; section++)
                {
                    dynamic story = header
                        ? ctx.Document.Sections[section].Headers[index].Range
                        : ctx.Document.Sections[section].Footers[index].Range;
                    if ((int)story.Fields.Count != 1)
                        return new CheckResult(false, label, "指定のヘッダー・フッターに、指定のフィールドを1つ設定してください。");
                    found.Add(story.Fields[1]);
                }
            }
            else
            {
                bool after = d.Str("before") is null;
                var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = d.Str(after ? "after" : "before") }));
                if (ranges.Count != 1) return new CheckResult(false, label, "フィールドを挿入する文字列を確認してください。");
                // In after mode the anchor is the end of the matched text; in before mode it is
                // the start.
                int anchor = after ? (int)((dynamic)ranges[0]).End : (int)((dynamic)ranges[0]).Start;
                bool allowTrailingSpaces = after && d.Bool("allowTrailingSpaces") == true;

                for (int i = 1; i <= (int)ctx.Document.Fields.Count; i++)
                {
                    dynamic field = ctx.Document.Fields[i];
                    // The field is compared by the position just before its code range or just
                    // past its result range. Example: after text ending at 10 and a field whose
                    // Code.Start is 11 gives 11 - 1 = 10, which matches.
                    int position = after ? (int)field.Code.Start - 1 : (int)field.Result.End + 1;
                    if (position == anchor)
                        found.Add(field);
                    else if (allowTrailingSpaces)
                    {
                        // The gap from the anchor to the field must be non-empty and hold only
                        // blanks, and the one character after the field must be a paragraph mark,
                        // a cell end or nothing.
                        int start = (int)field.Code.Start - 1, end = (int)field.Result.End + 1;
                        if (start > anchor
                            && WordFieldChecks.AfterTrailingSpaces((string?)ctx.Document.Range(anchor, start).Text ?? "", (string?)ctx.Document.Range(end, end + 1).Text ?? ""))
                            found.Add(field);
                    }
                }
            }

            if (found.Count == 0)
            {
                bool allowTrailingSpaces = d.Bool("allowTrailingSpaces") == true;
                return new CheckResult(false, label, allowTrailingSpaces
                    ? "フィールドは「" + d.Str("after") + "」の直後（行末の空白の後ろでも可）に1つ挿入してください。"
                    : "表示文字の直接入力ではなく、指定の位置にフィールドを設定してください。");
            }
            foreach (dynamic field in found)
            {
                // Every collected field must pass, so in header/footer mode one bad section fails
                // the whole check.
                if ((int)field.Type != d.Get("fieldType")!.Value.GetInt32())
                    return new CheckResult(false, label, "フィールドの種類を確認してください。");
                // 引用符で囲まれた引数は空白を含み得るため、引用符ごと1語として分割する
                var tokens = System.Text.RegularExpressions.Regex.Matches((string)field.Code.Text, "\"[^\"]*\"|\\S+")
                    .Select(m => m.Value).ToList();
                if (tokens.Count == 0) return new CheckResult(false, label, "フィールドコードを確認してください。");
                int index = 1;   // tokens[0] はフィールド種類（"PAGE"・"REF" 等）
                if (d.Str("argument") is { } argument)
                {
                    // The argument is the token right after the field type, with its quotes
                    // stripped. A fieldType of 59 selects the merge-field message, and any other
                    // type selects the bookmark message.
                    if (index >= tokens.Count || tokens[index++].Trim('"') != argument)
                        return new CheckResult(false, label,
                            d.Get("fieldType")!.Value.GetInt32() == 59
                                ? "差し込むフィールドの名前を確認してください。"
                                : "参照するブックマークの名前を確認してください。");
                }
                // \*MERGEFORMAT は見た目が変わらないため許し、\p と \@ "書式" はそれぞれ1回だけ認める
                bool hasPath = false;
                string? numberFormat = null;
                // Each remaining token must be used by one rule. A second \p, a second \@, a \@
                // with no following token, or \* followed by anything but MERGEFORMAT falls
                // through to rejection.
                while (index < tokens.Count)
                {
                    string token = tokens[index++];
                    if (token == "\\*" && index < tokens.Count && tokens[index].Equals("MERGEFORMAT", StringComparison.OrdinalIgnoreCase)) index++;
                    else if (token.Equals("\\p", StringComparison.OrdinalIgnoreCase) && !hasPath) hasPath = true;
                    else if (token == "\\@" && numberFormat is null && index < tokens.Count) numberFormat = tokens[index++].Trim('"');
                    else return new CheckResult(false, label, "指定されていないフィールドの書式・オプションがあります。");
                }
                // \p must be present exactly when the rule's path is true, and the format must
                // equal the rule's format by ordinal comparison, which is null when the rule has
                // none. Example: a rule of "yyyy/MM/dd" against \@ "yyyy/mm/dd" fails.
                if (hasPath != (d.Bool("path") == true) || numberFormat != d.Str("format"))
                    return new CheckResult(false, label, "パスの表示または日付の書式を確認してください。月のMと分のmは異なります。");
            }
            return new CheckResult(true, label, null);
        }
    }

    /// <summary>
    /// コンテンツコントロールの検査。候補は <c>paragraphStarts</c>（コントロールのある段落がこの文字列で始まる）、
    /// <c>before</c>（この文字列より前にあり、間に文字がない）、<c>afterParagraph</c>（この段落の直後の段落にある）で
    /// 絞り込み、ちょうど1つでなければ不合格。controlType を検査し、指定があれば title・multiLine・entries
    /// （ドロップダウンの項目の表示名・値・順序・余分な項目。値が空の先頭項目は除く）も検査する。
    /// </summary>
    internal sealed class ControlCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        {
            var found = new List<dynamic>();
            // The filters are combined, and a missing key skips its filter, so with no filters the
            // document must contain exactly one control.
            for (int i = 1; i <= (int)ctx.Document.ContentControls.Count; i++)
            {
                dynamic control = ctx.Document.ContentControls[i];
                string? starts = d.Str("paragraphStarts");
                if (starts != null && !((string)control.Range.Paragraphs[1].Range.Text).StartsWith(starts, StringComparison.Ordinal))
                    continue;
                string? before = d.Str("before");
                if (before != null)
                {
                    var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = before }));
                    // If the text is not found exactly once, no control can qualify, and the check
                    // fails with the position message.
                    if (ranges.Count != 1) continue;
                    if ((int)control.Range.End > (int)((dynamic)ranges[0]).Start) continue;
                    // The control must end at or before the text, and the text between them must
                    // be empty after trimming \x01 and \x02 characters.
                    if (((string?)ctx.Document.Range((int)control.Range.End, (int)((dynamic)ranges[0]).Start).Text ?? "").Trim('\x01', '\x02') != "")
                        continue;
                }
                string? afterParagraph = d.Str("afterParagraph");
                if (afterParagraph != null)
                {
                    var paragraphs = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = afterParagraph, paragraph = true, includeParagraphMark = true }));
                    if (paragraphs.Count != 1) continue;
                    // The matched range includes the paragraph mark, so its end is where the
                    // following paragraph starts, and the control's first paragraph must start
                    // there.
                    if ((int)control.Range.Paragraphs[1].Range.Start != (int)((dynamic)paragraphs[0]).End)
                        continue;
                }
                found.Add(control);
            }
            if (found.Count != 1)
                return new CheckResult(false, label, "指定の位置にコンテンツコントロールを設定してください。");

            dynamic c = found[0];
            if ((int)c.Type != d.Get("controlType")!.Value.GetInt32())
                return new CheckResult(false, label, "コンテンツコントロールの種類を確認してください。");
            string? title = d.Str("title");
            if (title != null && (string)c.Title != title)
                return new CheckResult(false, label, "コンテンツコントロールのタイトルを確認してください。");
            // The multi-line flag is compared only when the rule gives it.
            if (d.Get("multiLine") is { } multiLine && (bool)c.MultiLine != multiLine.GetBoolean())
                return new CheckResult(false, label, "改行（複数の段落）の使用可を確認してください。");
            if (d.Get("entries") is { } entries)
            {
                var items = new List<(string Name, string Value)>();
                for (int i = 1; i <= (int)c.DropdownListEntries.Count; i++)
                    items.Add(((string)c.DropdownListEntries[i].Text, (string)c.DropdownListEntries[i].Value));
                // Only the first entry is dropped when its value is empty; later empty-value
                // entries stay and are compared.
                if (items.Count > 0 && items[0].Value == "") items.RemoveAt(0);
                var expected = entries.EnumerateArray().Select(e => e.GetString()!).ToList();
                // Each expected string must equal both the display text and the value at the same
                // index. Example: expected ["A","B"] against [("",""),("A","A"),("B","B")] passes
                // once the leading entry is dropped.
                if (items.Count != expected.Count || items.Where((item, i) => item.Name != expected[i] || item.Value != expected[i]).Any())
                    return new CheckResult(false, label, "リストの項目・順序・余分な項目を確認してください。");
            }
            return new CheckResult(true, label, null);
        }
    }
}
