/*
 * Grades whether a Word document is protected with protection type 3 and has exactly the expected
 * numbered introduction paragraphs as ranges that everyone can edit. It first checks list
 * numbering through the document object. It then walks the body XML into a flat text buffer with
 * paragraph offsets, pairing permission start and end markers into text spans. It passes only if
 * the named paragraphs occur once as a consecutive run and the spans, chained together, cover each
 * of them without reaching outside that run.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordEditableParagraphsCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Fail() => new(false, label, "「はじめに」の4つの番号付き段落だけを、すべてのユーザーが編集できるようにしてください。");
        if (ctx.Document.ProtectionType != 3) return Fail();
        var names = d.Get("paragraphs")!.Value.EnumerateArray().Select(e => e.GetString()).ToArray();
        var intro = WordMovedListCheck.Introduction(ctx);
        for (int i = 0; i < names.Length; i++)
        {
            // Each expected name must match exactly one introduction paragraph, and the i-th must
            // be a list item with value i+1, so both order and numbering count.
            var rs = intro.Where(r => ((string)r.Text).TrimEnd('\r') == names[i]).ToList();
            if (rs.Count != 1 || (int)rs[0].ListFormat.ListType == 0 || (int)rs[0].ListFormat.ListValue != i + 1) return Fail();
        }
        var w = OfficePackage.W;
        // Permission markers in any part other than the main body, such as headers, fail the
        // check.
        foreach (var n in ctx.Xml.Names.Where(n => n != "word/document.xml"))
            if (ctx.Xml.Part(n).Descendants(w + "permStart").Any()) return Fail();
        var body = ctx.Xml.Part("word/document.xml").Root!.Element(w + "body")!;
        var text = new System.Text.StringBuilder();
        var paragraphs = new List<(int start, int end, int anchor, string text)>();
        var starts = new Dictionary<string, int>(); var ids = new HashSet<string>(); var spans = new List<(int start, int end)>(); bool invalid = false;
        void Collect(XElement e)
        {
            // Text boxes, deleted runs, Fallback alternates and paragraph properties (whose tab
            // stops are w:tab too) are skipped so offsets follow only the visible body text.
            if (e.Name == w + "txbxContent" || e.Name == w + "del" || e.Name.LocalName == "Fallback" || e.Name == w + "pPr") return;
            if (e.Name == w + "permStart")
            {
                string? id = (string?)e.Attribute(w + "id");
                // A start id must be new and granted to the everyone group, with no single-editor
                // attribute; otherwise the walk is marked invalid.
                if (id == null || !ids.Add(id) || (string?)e.Attribute(w + "edGrp") != "everyone" || e.Attribute(w + "ed") != null) { invalid = true; return; }
                starts[id] = text.Length; return;
            }
            if (e.Name == w + "permEnd")
            {
                string? id = (string?)e.Attribute(w + "id");
                // An end marker with no open start of the same id is invalid; removing matched
                // starts lets the later count catch unclosed ranges.
                if (id == null || !starts.Remove(id, out int start)) { invalid = true; return; }
                spans.Add((start, text.Length)); return;
            }
            if (e.Name == w + "t") { text.Append(e.Value); return; }
            if (e.Name == w + "tab") { text.Append('\t'); return; }
            if (e.Name == w + "br" || e.Name == w + "cr") { text.Append('\v'); return; }
            int paragraphStart = text.Length;
            foreach (var child in e.Elements()) Collect(child);
            if (e.Name == w + "p")
            {
                int paragraphEnd = text.Length;
                string paragraphText = text.ToString(paragraphStart, paragraphEnd - paragraphStart);
                // The paragraph mark is appended after the end is recorded, so anchor is one past
                // it and a span may end on the last paragraph mark.
                text.Append('\r');
                paragraphs.Add((paragraphStart, paragraphEnd, text.Length, paragraphText));
            }
        }
        Collect(body);
        // Comparing all permStart descendants with the ids seen catches markers hidden in skipped
        // regions such as text boxes or deleted runs.
        if (invalid || starts.Count != 0 || spans.Count == 0 || ctx.Xml.Part("word/document.xml").Descendants(w + "permStart").Count() != ids.Count) return Fail();
        var matches = new List<int>();
        for (int i = 0; i + names.Length <= paragraphs.Count; i++)
            if (names.Select((name, n) => paragraphs[i + n].text == name).All(equal => equal)) matches.Add(i);
        if (matches.Count != 1) return Fail();
        var targets = paragraphs.Skip(matches[0]).Take(names.Length).ToArray();
        // Spans must be non-empty and lie between the first target's start and the last target's
        // paragraph mark.
        if (spans.Any(s => s.start < targets[0].start || s.end > targets[^1].anchor || s.end <= s.start)) return Fail();
        foreach (var target in targets)
        {
            int editable = target.start;
            // Sorted spans chain together. For a target at 10..20, spans 10..15 and 15..21 move
            // editable to 15, then 21, so it is covered. A gap after 15 would leave editable at
            // 15, which is less than 20, and the check fails.
            foreach (var span in spans.OrderBy(s => s.start))
                if (span.start <= editable && span.end > editable) editable = span.end;
            if (editable < target.end) return Fail();
        }
        return new(true, label);
    }
}
