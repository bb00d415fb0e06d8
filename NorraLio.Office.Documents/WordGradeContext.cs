/*
 * Resolves JSON selectors against a Word application and document, which are late-bound objects
 * used through dynamic, into lists of matching Word objects. Graphics finds drawings and Ranges
 * finds text ranges. Graphics matches floating shapes by ID and pairs inline shapes with the docPr
 * ids read from the document XML. Ranges picks one kind of target from a fixed precedence: header
 * or footer, heading, bookmark, or text. Xml is parsed from WordOpenXML on first use and then
 * cached, so later edits to the document are not seen by it.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public sealed class WordGradeContext
{
    private OfficePackage? _xml;
    public dynamic Application { get; }
    public dynamic Document { get; }
    public ProjectDef Project { get; }
    public IReadOnlyDictionary<string, JsonElement> InitialSettings { get; }
    public Func<string, object?> ReadApplicationSetting { get; }
    /// <summary>
    /// The first access serializes the document and parses it, and every later access reuses that
    /// package.
    /// </summary>
    public OfficePackage Xml => _xml ??= OfficePackage.FromWord((string)Document.WordOpenXML);

    public WordGradeContext(object application, object document, ProjectDef project, IReadOnlyDictionary<string, JsonElement>? initialSettings = null, Func<string, object?>? readApplicationSetting = null)
    {
        Application = application;
        Document = document;
        Project = project;
        InitialSettings = initialSettings ?? new Dictionary<string, JsonElement>();
        // Without a supplied reader, settings are read by NativeOffice.Get from the application
        // passed in here.
        ReadApplicationSetting = readApplicationSetting ?? (path => NativeOffice.Get(application, path));
    }

    public List<object> Graphics(JsonElement selector)
    {
        // The selector must carry drawingId, because reading the value of a missing entry throws.
        int id = selector.Get("drawingId")!.Value.GetInt32();
        var items = new List<object>();
        // Document.Shapes is 1-based, so i runs from 1 to Count inclusive.
        for (int i = 1; i <= Document.Shapes.Count; i++) if ((int)Document.Shapes[i].ID == id) items.Add(Document.Shapes[i]);
        XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        // Collects the docPr ids of inline drawings in document order, skipping drawings inside
        // text boxes or deleted revisions, and keeping only the first of repeated ids.
        var order = Xml.Part("word/document.xml").Descendants(wp + "inline")
            .Where(e => !e.Ancestors(OfficePackage.W + "txbxContent").Any() && !e.Ancestors(OfficePackage.W + "del").Any())
            .Select(e => (string?)e.Element(wp + "docPr")?.Attribute("id")).Where(v => v != null).Distinct(StringComparer.Ordinal).ToList();
        // The pairing below depends on position, so an XML count that differs from
        // InlineShapes.Count throws rather than pairing the wrong shapes.
        if (order.Count != (int)Document.InlineShapes.Count) throw new InvalidDataException("本文の図と保存情報の対応を確認できません。");
        // The id at list index i-1 corresponds to InlineShapes[i], so an id found at the third
        // position selects InlineShapes[3].
        for (int i = 1; i <= order.Count; i++) if (order[i - 1] == id.ToString(System.Globalization.CultureInfo.InvariantCulture)) items.Add(Document.InlineShapes[i]);
        return items;
    }

    public List<object> Ranges(JsonElement selector)
    {
        dynamic content = Document.Content;
        var items = new List<object>();
        if (selector.Get("header") is not null || selector.Get("footer") is not null)
        {
            bool header = selector.Get("header") is not null;
            // If both header and footer are present, header wins, and the number is the index
            // passed to Headers or Footers.
            int type = selector.Get(header ? "header" : "footer")!.Value.GetInt32();
            for (int s=1; s<=Document.Sections.Count; s++)
            {
                // An optional section number filters the result; without it, one range is returned
                // per section.
                var section = selector.Get("section"); if (section is not null && s != section.Value.GetInt32()) continue;
                dynamic headerFooter = header ? Document.Sections[s].Headers[type] : Document.Sections[s].Footers[type];
                items.Add(headerFooter.Range);
            }
            return items;
        }
        if (selector.Get("heading") is JsonElement h)
        {
            int wanted=h.GetInt32(), seen=0;
            for (int p=1; p<=Document.Paragraphs.Count; p++)
            {
                dynamic paragraph = Document.Paragraphs[p];
                // Outline levels below 10 count as headings, so heading 2 is the second such
                // paragraph, counting only as far as the target.
                if ((int)paragraph.OutlineLevel < 10 && ++seen == wanted)
                {
                    dynamic range = paragraph.Range;
                    // The paragraph mark is cut off by moving End back one, unless
                    // includeParagraphMark is true.
                    if (NorraLio.Core.JsonExt.Bool(selector, "includeParagraphMark") != true) range.End = (int)range.End - 1;
                    items.Add(range);
                    break;
                }
            }
            return items;
        }
        if (NorraLio.Core.JsonExt.Str(selector, "bookmark") is string bookmark)
        {
            // A bookmark name that does not exist yields an empty list.
            if ((bool)Document.Bookmarks.Exists(bookmark)) items.Add(Document.Bookmarks[bookmark].Range);
            return items;
        }
        string? text = NorraLio.Core.JsonExt.Str(selector, "text");
        // An empty string is rejected, because IndexOf would match it at every position.
        if (text == null) { items.Add(content); return items; }
        if (text.Length == 0) throw new InvalidDataException("空の文字列では対象範囲を指定できません。");
        // Zero, the default, keeps every match, while n keeps only the nth match that passes the
        // inParagraph filter.
        int wantedOccurrence = selector.Get("occurrence")?.GetInt32() ?? 0;
        // Keyed by document start position, so matches come out in document order and a repeated
        // start is added once.
        var matches = new SortedDictionary<int, object>();
        var paragraphTexts = new Dictionary<int, string>();
        var sectionEnds = new HashSet<int>();
        // The loop stops before the last section, so it records the position just before the end
        // of every section except the last.
        for (int s = 1; s < Document.Sections.Count; s++) sectionEnds.Add((int)Document.Sections[s].Range.End - 1);
        for (int p = 1; p <= (int)content.Paragraphs.Count; p++) AddExactMatches((object)content.Paragraphs[p].Range, 0);

        // A form feed counts as a paragraph boundary only at a recorded section end; carriage
        // returns and cell marks always count.
        bool IsParagraphEnd(int position)
        {
            dynamic character = Document.Range(position, position + 1);
            character.TextRetrievalMode.IncludeHiddenText = true;
            string? boundary = (string?)character.Text;
            return boundary == "\r" || boundary == "\a" || (boundary == "\f" && sectionEnds.Contains(position));
        }

        void AddExactMatches(dynamic range, int depth)
        {
            if (depth > 16) throw new InvalidDataException("入れ子のフィールドが深すぎるため、対象範囲を読み取れません。");
            int start = (int)range.Start;
            int end = (int)range.End;
            if (end <= start) return;
            range.TextRetrievalMode.IncludeHiddenText = true;
            range.TextRetrievalMode.IncludeFieldCodes = false;
            var original = (string?)range.Text ?? "";
            // Fast path: when the text length equals the range length and there are no fields, a
            // string index maps directly to a document position. For example, start 100 plus index
            // 5 gives Range(105, 105+length).
            if (original.Length == end - start && (int)range.Fields.Count == 0)
            {
                paragraphTexts[start] = original;
                // The search resumes one match length later, so matches do not overlap: "aa" in
                // "aaaa" is found at 0 and 2.
                for (int at = 0; at <= original.Length - text.Length; at += Math.Max(text.Length, 1))
                {
                    at = original.IndexOf(text, at, StringComparison.Ordinal);
                    if (at < 0) break;
                    if (!matches.ContainsKey(start + at))
                        matches.Add(start + at, Document.Range(start + at, start + at + text.Length));
                }
                return;
            }
            // Slow path: when fields are present the text length differs from the range length, so
            // the text is rebuilt one character at a time while each character's document position
            // is recorded.
            var fields = new List<object>();
            for (int i = 1; i <= (int)range.Fields.Count; i++) fields.Add(range.Fields[i]);
            var codes = new List<(int Start, int End)>();
            foreach (var field in fields) ExcludeFieldCode(field, 0, codes);
            var expandedText = new System.Text.StringBuilder();
            var positions = new List<int>();
            var exclusiveEnds = new List<int>();
            for (int position = start; position < end; position++)
            {
                var code = codes.FirstOrDefault(c => position >= c.Start && position < c.End);
                // Inside an excluded span, position jumps to End-1 so that the loop's increment
                // lands on the first character after the span.
                if (code.End > position) { position = code.End - 1; continue; }
                dynamic character = Document.Range(position, position + 1);
                character.TextRetrievalMode.IncludeHiddenText = true; character.TextRetrievalMode.IncludeFieldCodes = false;
                string value = (string?)character.Text ?? "";
                expandedText.Append(value);
                // Every character of the returned text records the same document position, so
                // multi-character results still map back to a position.
                foreach (var _ in value) { positions.Add(position); exclusiveEnds.Add(position + 1); }
            }
            string expanded = expandedText.ToString();
            paragraphTexts[start] = expanded;
            for (int at = 0; at <= expanded.Length - text.Length; at += text.Length)
            {
                at = expanded.IndexOf(text, at, StringComparison.Ordinal); if (at < 0) break;
                // The expanded match index is mapped back to document positions, with the end
                // taken from the exclusive end of the last matched character.
                int rawStart = positions[at], rawEnd = exclusiveEnds[at + text.Length - 1];
                if (!matches.ContainsKey(rawStart)) matches.Add(rawStart, Document.Range(rawStart, rawEnd));
            }
        }

        static void ExcludeFieldCode(dynamic field, int nested, List<(int Start, int End)> ranges)
        {
            if (nested > 16) throw new InvalidDataException("入れ子のフィールドが深すぎるため、対象範囲を読み取れません。");
            // Each code span is widened by one character on each side. Nested fields inside the
            // result are walked unless the type is 4 or 9.
            ranges.Add(((int)field.Code.Start - 1, (int)field.Code.End + 1));
            int type = (int)field.Type;
            if (type == 4 || type == 9) return;
            for (int i = 1; i <= (int)field.Result.Fields.Count; i++) ExcludeFieldCode((object)field.Result.Fields[i], nested + 1, ranges);
        }

        int matchCount = 0;
        foreach (var matchValue in matches.Values)
        {
            dynamic match = matchValue;
            string? paragraphText = NorraLio.Core.JsonExt.Str(selector, "inParagraph");
            // The match's first paragraph must start where a scanned text was recorded, and that
            // text, minus trailing carriage returns, must equal inParagraph.
            if (paragraphText is not null && (!paragraphTexts.TryGetValue((int)match.Paragraphs[1].Range.Start, out string? containing) || containing.TrimEnd('\r') != paragraphText)) continue;
            if (wantedOccurrence != 0 && ++matchCount != wantedOccurrence) continue;
            dynamic scope = match;
            if (NorraLio.Core.JsonExt.Bool(selector, "paragraph") == true)
            {
                // Paragraph bounds are found by walking outward one character at a time until
                // IsParagraphEnd is true or the content edge is reached.
                int paragraph = (int)scope.Start;
                int paragraphEnd = (int)scope.End;
                while (paragraph > (int)content.Start && !IsParagraphEnd(paragraph - 1)) paragraph--;
                while (paragraphEnd < (int)content.End && !IsParagraphEnd(paragraphEnd - 1)) paragraphEnd++;
                // A positive offset moves that many paragraphs forward and a negative offset moves
                // that many paragraphs back.
                int offset = selector.Get("paragraphOffset")?.GetInt32() ?? 0;
                for (; offset > 0; offset--)
                {
                    // Stepping past the content end returns a new empty list, discarding any items
                    // already collected.
                    if (paragraphEnd >= (int)content.End) return new List<object>();
                    paragraph = paragraphEnd;
                    paragraphEnd++;
                    while (paragraphEnd < (int)content.End && !IsParagraphEnd(paragraphEnd - 1)) paragraphEnd++;
                }
                for (; offset < 0; offset++)
                {
                    if (paragraph <= (int)content.Start) return new List<object>();
                    paragraphEnd = paragraph;
                    paragraph--;
                    while (paragraph > (int)content.Start && !IsParagraphEnd(paragraph - 1)) paragraph--;
                }
                scope = Document.Range(paragraph, paragraphEnd);
                // The mark is trimmed only for a non-empty range, so End never drops below Start.
                if (NorraLio.Core.JsonExt.Bool(selector, "includeParagraphMark") != true && (int)scope.End > (int)scope.Start) scope.End = (int)scope.End - 1;
            }
            items.Add(scope);
        }
        return items;
    }
}
