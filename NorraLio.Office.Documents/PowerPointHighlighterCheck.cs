/*
 * Grades a slide by looking for an ink drawing under a given text box that was made with a
 * highlighter brush of the expected color and size. Run finds the single target shape and takes
 * its text bounds in points. It then walks each contentPart on the slide, converts its placement
 * from EMU and reads the brush properties from the linked ink part. The first drawing that passes
 * the position, brush and alignment tests succeeds; otherwise the failure message shows how far
 * the closest attempt got.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>指定のテキストの下に、蛍光ペンで線が引かれているかを確かめる。
/// 線はスライドのインク (contentPart) として保存され、蛍光ペンかどうかはブラシのプロパティで見分ける。</summary>
internal sealed class PowerPointHighlighterCheck : ICheck<PowerPointGradeContext>
{
    /// <summary>
    /// Dividing EMU by this gives points, so 254000 EMU becomes 20 pt, the same unit as the text
    /// range bounds.
    /// </summary>
    const double EmuPerPoint = 12700;
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
    static readonly XNamespace Ink = "http://www.w3.org/2003/InkML";

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Fail(string text) => new(false, label, text);

        var target = d.Obj("target")!.Value;
        var boxes = ctx.Shapes(target);
        // Zero or several matches both fail, so the bounds below always come from one shape.
        if (boxes.Count != 1) return Fail("指定のテキストボックスを確認してください。");
        dynamic box = boxes[0];
        dynamic range = box.TextFrame.TextRange;
        double bx = (double)range.BoundLeft, by = (double)range.BoundTop;
        double bw = (double)range.BoundWidth, bh = (double)range.BoundHeight;
        // The tolerance scales with the text: a 20 pt tall line allows 20 pt of slack at the sides
        // and top, and 40 pt below.
        double right = bx + bw, bottom = by + bh, slop = bh;

        string slide = ctx.SlidePart(target.Get("slideId")!.Value.GetInt32());
        string color = d.Str("color") ?? "#FFFC00";
        // Brush sizes are compared in centimetres, and absent values default to 0.3 by 0.6.
        double width = d.Get("widthCm") is { } w ? w.GetDouble() : 0.3;
        double height = d.Get("heightCm") is { } h ? h.GetDouble() : 0.6;
        // 同じ場所に線を引けば、幅・色の条件を満たしていない報告に昇格できるように、場所は別に見る。
        bool placed = false, present = false;

        foreach (XElement cp in ctx.Xml.Part(slide).Descendants(OfficePackage.P + "contentPart"))
        {
            string? rid = (string?)cp.Attribute(R + "id");
            if (rid is null) continue;
            var inkPart = ctx.Xml.Part(ctx.Xml.RelatedPart(slide, rid));
            if (inkPart is null) continue;
            var xfrm = cp.Element(P14 + "xfrm");
            var off = xfrm?.Element(OfficePackage.A + "off");
            var ext = xfrm?.Element(OfficePackage.A + "ext");
            // A drawing without a p14:xfrm offset and extent cannot be located, so it is ignored.
            if (off is null || ext is null) continue;
            double x = (double)off.Attribute("x")! / EmuPerPoint, y = (double)off.Attribute("y")! / EmuPerPoint;
            double cw = (double)ext.Attribute("cx")! / EmuPerPoint, ch = (double)ext.Attribute("cy")! / EmuPerPoint;
            // Coarse overlap test against the widened text box; passing it sets placed even when
            // the brush turns out wrong.
            if (x + cw < bx - slop || x > right + slop || y + ch < by - slop || y > bottom + 2 * slop) continue;
            placed = true;

            // Each brush is read on its own, since an ink part with several brushes repeats the
            // property names; one brush with the right pen is enough.
            bool pen = inkPart.Descendants(Ink + "brush").Any(brush =>
            {
                var props = brush.Descendants(Ink + "brushProperty").ToDictionary(
                    e => (string?)e.Attribute("name") ?? "", e => (string?)e.Attribute("value") ?? "");
                // A highlighter stroke is recognised by the maskPen raster operation, not by its
                // color alone.
                bool highlighter = props.GetValueOrDefault("rasterOp") == "maskPen";
                bool samecolor = string.Equals(props.GetValueOrDefault("color"), color, StringComparison.OrdinalIgnoreCase);
                bool samewidth = Near(props.GetValueOrDefault("width"), width) && Near(props.GetValueOrDefault("height"), height);
                return highlighter && samecolor && samewidth;
            });
            if (!pen) continue;
            present = true;
            double aly = y + ch / 2;
            // Each end must lie within slack of the text's edges, and the vertical centre must sit
            // below 60% of the text height: with top 100 and height 20 it must fall between 112
            // and 140.
            if (Math.Abs(x - bx) <= slop && Math.Abs(x + cw - right) <= slop && aly > by + bh * 0.6 && aly < bottom + slop)
                return new CheckResult(true, label);
        }
        return present ? Fail("指定のテキストの下に、文字の左端から右端まで線を引いてください。")
             : placed ? Fail("〈描画〉の〈蛍光ペン〉で、色を黄、太さを 6 mm にして線を引いてください。")
             : Fail("指定のテキストの下に、蛍光ペンで線を引いてください。");
    }

    /// <summary>
    /// Parses with the invariant culture so a decimal point works under any locale; a missing or
    /// unparsable value counts as a mismatch.
    /// </summary>
    static bool Near(string? value, double expected)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
           && Math.Abs(v - expected) < 0.005;
}
