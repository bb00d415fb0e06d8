/*
 * Grades whether the operator inserted exactly one drawn shape or horizontal text box as
 * instructed and placed it where the task demands. Evaluate reads the document XML: it finds the
 * drawings the operator added, picks the one candidate by preset geometry or by text-box text, and
 * requires it to be floating. It then asks the box and lines callbacks for positions on the page.
 * Run wires those callbacks to Word's object model through ComBox and ComLines, and Evaluate
 * returns null on success or a message for the operator.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// 「挿入、図形」に描かれた図形と横書きテキストボックスを点検する検査。
///
/// 図の種類と文字列は XML を直接読んで点検し (<see cref="Evaluate"/>)、
/// 紙の上での位置と大きさは Word の図形と範囲から読む。
/// </summary>
internal sealed class WordDrawnShapeCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.drawnShape";

    /// <summary>
    /// Type codes passed to Info for the page number and for horizontal and vertical offsets on the
    /// page.
    /// </summary>
    private const int PageNumber = 3;
    private const int HorizontalOnPage = 5;
    private const int VerticalOnPage = 6;

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        // Repaginating first makes the page numbers and offsets read by ComBox and ComLines match
        // the current layout.
        ctx.Document.Repaginate();
        return WordResultChecks.Result(
            Evaluate(ctx.Xml, WordResultChecks.Original(ctx), d,
                id => ComBox(ctx, id), text => ComLines(ctx, text)),
            label);
    }

    /// <summary>
    /// 点検本体。指示どおりでなければその理由を返し、指示どおりに置かれている場合は null を返す。
    /// </summary>
    internal static string? Evaluate(
        OfficePackage xml,
        OfficePackage original,
        JsonElement d,
        Func<long, Box?> box,
        Func<string, Lines?> lines)
    {
        // 操作者が入れた図形だけを点検し、問題文がもともと持つ図形は除く。
        var existing = original.Drawings().Select(WordXml.DrawingId).ToHashSet();
        // A drawing counts as added only if its id is absent from the original package and it
        // holds a wps:wsp shape, so drawings without wsp are never candidates.
        var added = xml.Drawings().Where(e => !existing.Contains(WordXml.DrawingId(e))
            && e.Descendants(WordXml.Wps + "wsp").Any()).ToList();

        XElement shape;
        // With a "geometry" key, the candidate is matched on the prst attribute of its first
        // prstGeom; otherwise the "textbox" key must be present.
        if (JsonExt.Str(d, "geometry") is { } geometry)
        {
            var shaped = added.Where(e =>
                (string?)e.Descendants(WordXml.A + "prstGeom").FirstOrDefault()?.Attribute("prst") == geometry)
                .ToList();
            if (shaped.Count == 0) return "指定の図形を挿入してください。名前を確かめて選んでください。";
            if (shaped.Count > 1) return "指定の図形は 1 つだけ挿入してください。";
            shape = shaped[0];
        }
        else
        {
            var expected = Normalize(JsonExt.Str(d, "textbox")!);
            var boxed = added.Where(e => e.Descendants(WordXml.Wps + "txbx").Any()).ToList();
            // Normalize trims the text and turns full-width exclamation marks into ASCII ones, so
            // " 完了！" matches "完了!".
            var matching = boxed.Where(e => Normalize(BoxText(e)) == expected).ToList();
            if (matching.Count == 0)
            {
                // The message depends on whether any text box was added, telling wrong text apart
                // from a missing box.
                return boxed.Count > 0
                    ? "テキストボックスの文字列が指定と異なります。問題文からコピーして入力してください。"
                    : "テキストボックスを挿入し、指定の文字列を入力してください。";
            }
            if (matching.Count > 1) return "テキストボックスは 1 つだけ挿入してください。";
            shape = matching[0];

            var body = shape.Descendants(WordXml.Wps + "wsp").First();
            var txBox = (string?)body.Element(WordXml.Wps + "cNvSpPr")?.Attribute("txBox");
            // The txBox flag must be "1" or "true"; a wps:wsp shape whose cNvSpPr lacks that flag
            // is rejected even if it holds a txbx.
            if (txBox is not ("1" or "true")) return "図形ではなく、〈テキストボックス〉から横書きテキストボックスを描いてください。";
            var vert = (string?)body.Element(WordXml.Wps + "bodyPr")?.Attribute("vert");
            // A missing vert attribute counts as horizontal.
            if (vert is not (null or "horz")) return "縦書きではなく、横書きテキストボックスを挿入してください。";
        }
        // Only wp:anchor drawings are floating; inline drawings are rejected before any position
        // is read.
        if (shape.Name != WordXml.Wp + "anchor") return "行内ではなく、ドラッグで描いた位置に置いてください。";

        var rect = box(long.Parse(WordXml.DrawingId(shape), CultureInfo.InvariantCulture));
        if (rect is null) return "置いた位置を読み取れません。印刷レイアウト表示で、図形をドラッグで描いて指定の場所に置いてください。";
        // Width and height are in the units Word reports for the shape; anything under 5 in either
        // direction fails.
        if (rect.Width < 5 || rect.Height < 5) return "図形が小さすぎます。ドラッグで常識的な大きさに描いてください。";

        if (JsonExt.Obj(d, "rightOf") is { } rightOf)
        {
            var target = box(rightOf.GetProperty("drawingId").GetInt64());
            if (target is null) return "基準の図形が見つかりません。元の図形は動かさず、削除しないでください。";
            // The shapes must share a page and overlap vertically: a target spanning 100–150
            // accepts a shape spanning 140–200.
            if (rect.Page != target.Page || !(rect.Top < target.Bottom && rect.Bottom > target.Top))
                return "基準の図形の右方向の延長線上（右上・右下ではなく、真横）に置いてください。";
            // The left edge may reach back a quarter of the target's width: a target with Right
            // 300 and Width 80 requires Left ≥ 280.
            if (rect.Left < target.Right - target.Width / 4)
                return "基準の図形の右側に置いてください。";
        }
        if (JsonExt.Obj(d, "between") is { } between)
        {
            var after = lines(JsonExt.Str(between, "after")!);
            var before = lines(JsonExt.Str(between, "before")!);
            if (after is null || before is null) return "指定の文字列と見出しは書き換えないでください。";
            // The shape's vertical centre must lie between the after text's last line top + 12 and
            // the before text's first line top + 12, compared by page first, so after on page 2 at
            // 200 needs at least (2, 212).
            var centre = (rect.Page, rect.Top + rect.Height / 2);
            if (Compare(centre, (after.Page, after.LastTop + 12)) < 0
                || Compare(centre, (before.Page, before.FirstTop + 12)) > 0)
                return "指定の文字列と見出しの間に置いてください。";
        }
        return null;
    }

    private static int Compare((int Page, double Top) a, (int Page, double Top) b)
        => a.Page == b.Page ? a.Top.CompareTo(b.Top) : a.Page.CompareTo(b.Page);

    /// <summary>
    /// Only the first txbxContent is read, and w:t text inside w:del is left out.
    /// </summary>
    private static string BoxText(XElement drawing)
        => string.Concat(drawing.Descendants(WordXml.W + "txbxContent").Take(1)
            .Descendants(WordXml.W + "t")
            .Where(t => !t.Ancestors(WordXml.W + "del").Any())
            .Select(t => t.Value));

    private static string Normalize(string text) => text.Trim().Replace('！', '!');

    /// <summary>
    /// Information is called late-bound; negative results and invocation failures both become null.
    /// </summary>
    private static double? Info(object range, int type)
    {
        try
        {
            var value = Convert.ToDouble(
                range.GetType().InvokeMember("Information",
                    System.Reflection.BindingFlags.GetProperty, null, range, [type]),
                CultureInfo.InvariantCulture);
            return value < 0 ? null : value;
        }
        catch (System.Reflection.TargetInvocationException)
        {
            return null;
        }
    }

    private static dynamic Collapse(WordGradeContext ctx, dynamic range)
        => ctx.Document.Range((int)range.Start, (int)range.Start);

    private static Box? ComBox(WordGradeContext ctx, long id)
    {
        // 描かれた図形がグラフィックの一覧に無いときは、名前で文書の図形から探す。
        var shapes = ctx.Graphics(JsonSerializer.SerializeToElement(new { drawingId = id }));
        // When Graphics finds nothing, the drawing's docPr name is matched against the document's
        // Shapes collection.
        if (shapes.Count == 0)
        {
            var name = (string?)WordXml.Drawing(ctx.Xml, id.ToString(CultureInfo.InvariantCulture))
                ?.Element(WordXml.Wp + "docPr")?.Attribute("name");
            for (var index = 1; name is not null && index <= (int)ctx.Document.Shapes.Count; index++)
                if ((string)ctx.Document.Shapes[index].Name == name) shapes.Add(ctx.Document.Shapes[index]);
        }
        // Zero or several matching shapes leave the position unknown.
        if (shapes.Count != 1) return null;
        dynamic shape = shapes[0];
        try
        {
            // The anchor is collapsed to its start; its first section supplies the margins.
            object anchor = Collapse(ctx, shape.Anchor);
            dynamic page = ((dynamic)anchor).Sections[1].PageSetup;
            double top = shape.Top, left = shape.Left;
            // Top or Left at or below -999990 is treated as unreadable.
            if (top < -999990 || left < -999990) return null;
            // Mode 0 adds the top margin, mode 1 uses Top as is, and modes 2 and 3 add the
            // anchor's vertical offset; with margin 72 and Top 30, mode 0 gives 102.
            double? vertical = (int)shape.RelativeVerticalPosition switch
            {
                0 => (double)page.TopMargin + top,
                1 => top,
                2 or 3 => Info(anchor, VerticalOnPage) + top,
                _ => null,
            };
            // Modes 0 and 2 add the left margin, mode 1 uses Left as is, mode 3 adds the anchor's
            // horizontal offset, and other modes give null.
            double? horizontal = (int)shape.RelativeHorizontalPosition switch
            {
                0 or 2 => (double)page.LeftMargin + left,
                1 => left,
                3 => Info(anchor, HorizontalOnPage) + left,
                _ => null,
            };
            if (horizontal is null || vertical is null || Info(anchor, PageNumber) is not { } pageNo)
                return null;
            return new Box((int)pageNo, horizontal.Value, vertical.Value, (double)shape.Width, (double)shape.Height);
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return null;
        }
    }

    private static Lines? ComLines(WordGradeContext ctx, string text)
    {
        var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text }));
        // The text must be found exactly once.
        if (ranges.Count != 1) return null;
        dynamic range = ranges[0];
        // firstChar is the position of the range's final character, or Start for an empty range,
        // so LastTop reads the line where the text ends.
        var firstChar = Math.Max((int)range.Start, (int)range.End - 1);
        object firstLine = ctx.Document.Range((int)range.Start, (int)range.Start);
        object lastLine = ctx.Document.Range(firstChar, firstChar);
        var page = Info(firstLine, PageNumber);
        var first = Info(firstLine, VerticalOnPage);
        var last = Info(lastLine, VerticalOnPage);
        return page is null || first is null || last is null ? null : new Lines((int)page.Value, first.Value, last.Value);
    }

    /// <summary>
    /// Page coordinates of a shape; Right and Bottom are derived from the size.
    /// </summary>
    internal sealed record Box(int Page, double Left, double Top, double Width, double Height)
    {
        public double Right => Left + Width;
        public double Bottom => Top + Height;
    }

    /// <summary>
    /// Page is taken from the text's start only.
    /// </summary>
    internal sealed record Lines(int Page, double FirstTop, double LastTop);
}
