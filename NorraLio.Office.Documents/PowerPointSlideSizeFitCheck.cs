/*
 * Grades slide size and shape fit against JSON expectations: the slide's width and height must
 * match the given centimetre values, then each listed frame must match exactly one shape with the
 * expected left, top, width and height. The first mismatch returns a failed result with a hint,
 * and passing every check returns success.
 */
using System;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>スライドサイズが設定値かつ全対象オブジェクトが「サイズに合わせて調整」でフィットしているかを判定</summary>
internal sealed class PowerPointSlideSizeFitCheck : ICheck<PowerPointGradeContext>
{
    private const double TOL = 0.5;

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        double actual = (float)(dynamic)ctx.Presentation.PageSetup.SlideWidth;
        // Centimetres become points at 72 per inch and 2.54 cm per inch, so 25.4 cm gives 720 pt;
        // slide size allows only 0.25 pt of difference.
        double expected = d.Get("widthCm")!.Value.GetDouble() * 72d / 2.54;
        if (!Approx(actual, expected, 0.25))
            return new CheckResult(false, label, $"幅{d.Get("widthCm")!.Value.GetDouble()}cm・高さ{d.Get("heightCm")!.Value.GetDouble()}cmを設定してください。");
        actual = (float)(dynamic)ctx.Presentation.PageSetup.SlideHeight;
        expected = d.Get("heightCm")!.Value.GetDouble() * 72d / 2.54;
        if (!Approx(actual, expected, 0.25))
            return new CheckResult(false, label, $"幅{d.Get("widthCm")!.Value.GetDouble()}cm・高さ{d.Get("heightCm")!.Value.GetDouble()}cmを設定してください。");

        foreach (var frame in d.Get("frames")!.Value.EnumerateArray())
        {
            var shapes = ctx.Shapes(frame);
            // Zero matched shapes and several matched shapes both fail before any geometry is
            // read.
            if (shapes.Count != 1)
                return new CheckResult(false, label, "元のスライドと画像を残したまま、サイズを調整してください。");
            dynamic s = shapes[0];
            // Frame values are compared directly with the shape's point properties, each within
            // TOL of 0.5.
            if (Approx((float)(dynamic)s.Left, frame.Get("left")!.Value.GetDouble(), TOL)
                && Approx((float)(dynamic)s.Top, frame.Get("top")!.Value.GetDouble(), TOL)
                && Approx((float)(dynamic)s.Width, frame.Get("width")!.Value.GetDouble(), TOL)
                && Approx((float)(dynamic)s.Height, frame.Get("height")!.Value.GetDouble(), TOL))
                continue;
            return new CheckResult(false, label, "サイズ変更時に「サイズに合わせて調整」を選択してください。寸法だけの変更や「最大化」とは異なります。");
        }
        return new CheckResult(true, label, null);
    }

    internal static bool Approx(double actual, double expected, double tolerance = TOL)
        => Math.Abs(actual - expected) <= tolerance;
}
