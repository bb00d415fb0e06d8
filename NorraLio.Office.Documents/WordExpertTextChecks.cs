/*
 * Grades a Word document against expectations read from JSON, using either the saved package XML
 * or the live document objects exposed by WordGradeContext. Each check returns a CheckResult that
 * carries a user-facing message when it fails. The ruby check walks document.xml itself,
 * flattening each paragraph into text pieces that may carry a reading. The text box check collects
 * matching ranges from shapes and hands the single match to WordChecks.Properties.
 */
using NorraLio.Core;
using System.Text.Json;
using System.Xml.Linq;

namespace NorraLio.Office.Documents;

internal static class WordExpertTextChecks
{
    internal sealed class ReplacementCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        {
            var body = ctx.Xml.Part("word/document.xml").Root!.Element(OfficePackage.W + "body")!;
            // Elements rather than Descendants, so only paragraphs directly under the body are
            // compared, not those nested in tables or other containers.
            var paragraphs = body.Elements(OfficePackage.W + "p").Select(p => WordRevisionChecks.ReadText(p, true)).ToList();
            foreach (var pair in d.Get("paragraphs")!.Value.EnumerateArray())
            {
                // Comparisons are whole-paragraph equality: each "after" text must match exactly
                // one paragraph and no paragraph may still equal "before", so two identical
                // replaced paragraphs fail.
                if (paragraphs.Count(p => p == JsonExt.Str(pair, "after")) != 1 || paragraphs.Contains(JsonExt.Str(pair, "before")))
                    return new CheckResult(false, label, "すべての対象を、指定された特殊文字に置き換えてください。本文や置換位置も確認してください。");
            }
            // Skipped when "removed" is absent; otherwise it is an ordinal substring search over
            // the live document's full text.
            if (d.Str("removed") is { } removed && ((string)ctx.Document.Content!.Text!).Contains(removed, StringComparison.Ordinal))
                return new CheckResult(false, label, "置換されていない文字が残っています。");
            return new CheckResult(true, label);
        }
    }

    internal sealed class RubyCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
            => new(MatchesRuby(ctx.Xml.Part("word/document.xml").Root!, JsonExt.Str(d, "text"), JsonExt.Str(d, "ruby")), label, "指定の氏名全体に、指定された読みのルビを設定してください。");
    }

    internal sealed class TextboxRangeCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        {
            var text = JsonExt.Str(d, "text");
            var found = new List<dynamic>();
            for (var index = 1; index <= ctx.Document.Shapes.Count; index++)
            {
                var shape = ctx.Document.Shapes[index];
                if (shape.Type != 17 || (int)shape.TextFrame.HasText == 0)
                    continue;
                var shapeText = (string)shape.TextFrame.TextRange.Text;
                // Collects every non-overlapping ordinal occurrence in every qualifying shape,
                // offsetting each by the text range start; searching resumes after a match, so
                // "aa" in "aaa" counts once.
                var start = shapeText.IndexOf(text!, StringComparison.Ordinal);
                while (start >= 0)
                {
                    var dup = shape.TextFrame.TextRange.Duplicate;
                    dup.SetRange(shape.TextFrame.TextRange.Start + start, shape.TextFrame.TextRange.Start + start + text!.Length);
                    found.Add(dup);
                    start = shapeText.IndexOf(text, start + text.Length, StringComparison.Ordinal);
                }
            }
            // Zero matches or matches in several places both fail, because the property check
            // needs exactly one range.
            if (found.Count != 1) return new CheckResult(false, label, "指定のテキストボックス内の文字列を確認してください。");
            return WordChecks.Properties(found[0], d, label);
        }
    }

    internal static bool MatchesRuby(XElement document, string target, string? reading)
    {
        XNamespace w = OfficePackage.W;
        var count = 0;
        var foundReadings = 0;
        // Paragraphs under deletions, moved-from text or text box content are ignored.
        foreach (var paragraph in document.Descendants(w + "p").Where(p => !p.Ancestors().Any(a => a.Name == w + "del" || a.Name == w + "moveFrom" || a.Name == w + "txbxContent")))
        {
            // Empty pieces are dropped so that a zero-length run inside the target cannot falsely
            // mark the match as lacking ruby.
            var items = Text(paragraph).Where(p => p.text.Length > 0).ToList();
            var text = string.Concat(items.Select(p => p.text));
            var index = text.IndexOf(target, StringComparison.Ordinal);
            while (index >= 0)
            {
                count++;
                var cursor = 0;
                var value = "";
                var sameRuby = true;
                foreach (var item in items)
                {
                    var cursorEnd = cursor + item.text.Length;
                    if (cursorEnd > index && cursor < index + target.Length)
                    {
                        // A piece overlapping the match must lie fully inside it and carry a
                        // reading; pieces "AB" reading "x" and "CD" reading "y" give value "xy"
                        // for target "ABCD".
                        if (cursor < index || cursorEnd > index + target.Length || item.reading is null) sameRuby = false;
                        value += item.reading;
                    }
                    cursor = cursorEnd;
                }
                if (sameRuby && value == reading) foundReadings++;
                index = text.IndexOf(target, index + target.Length, StringComparison.Ordinal);
            }
        }
        // The target must occur exactly once across all counted paragraphs, and that occurrence
        // must carry the expected reading.
        return count == 1 && foundReadings == 1;

        IEnumerable<(string text, string? reading)> Text(XElement element)
        {
            if (element.Name == w + "del" || element.Name == w + "moveFrom" || element.Name == w + "txbxContent") yield break;
            if (element.Name == w + "ruby")
            {
                // A ruby element becomes one piece, pairing its base text with its rt text as the
                // reading.
                yield return (Plain(element.Element(w + "rubyBase")), Plain(element.Element(w + "rt")));
                yield break;
            }
            if (element.Name == w + "t") yield return (element.Value, null);
            else if (element.Name == w + "tab" || element.Name == w + "br" || element.Name == w + "cr" || element.Name == w + "drawing" || element.Name == w + "pict" || element.Name == w + "object" || element.Name == w + "sym" || element.Name == w + "noBreakHyphen" || element.Name == w + "softHyphen")
                yield return ("\uFFFC", null);
            else if (element.Name == w + "rPr" || element.Name == w + "pPr") yield break;
            else foreach (var child in element.Elements()) foreach (var item in Text(child)) yield return item;
        }
        // Flattens a node's text, giving an empty string when the node is missing.
        string Plain(XElement? node) => node is null ? "" : string.Concat(Text(node).Select(p => p.text));
    }
}
