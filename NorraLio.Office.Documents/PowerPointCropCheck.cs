/*
 * Grades a crop on one slide by comparing a target and a reference picture between a baseline
 * package opened from the project's file path and the graded package in ctx.Xml. Pictures are
 * found by cNvPr id, and Geometry turns each into offset, size and four srcRect crop values,
 * compared with a tolerance of 1270 for positions and 2 for crops. Each pair is then checked for
 * rotation, flips and identical embedded image bytes.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>Images must remain unchanged, the target's right edge is aligned to the
/// right edge of the reference image, and only the target's right crop is increased.</summary>
internal sealed class PowerPointCropCheck : ICheck<PowerPointGradeContext>
{
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        // Positions and sizes within 1270 of each other count as equal.
        bool Close(double left, double right) => Math.Abs(left - right) <= 1270;
        CheckResult Fail(string text) => new(false, label, text);
        var selector = d.Obj("target").Value;
        if (ctx.Slides(selector).Count != 1) return Fail("指定のスライドを確認してください。");
        string slidePart = ctx.SlidePart(selector.Get("slideId").Value.GetInt32());
        OfficePackage orig = OfficePackage.Open(ctx.Project.FilePath);
        // Single throws unless exactly one sldId in the baseline presentation carries this id; its
        // relationship id then leads to the baseline slide part.
        XElement slide = orig.Part("ppt/presentation.xml").Descendants(OfficePackage.P + "sldId").Single(e => (int)e.Attribute("id") == selector.Get("slideId").Value.GetInt32());
        string origSlidePart = orig.RelatedPart("ppt/presentation.xml", (string)slide.Attribute(R + "id"));
        int targetId = d.Get("shapeId").Value.GetInt32(), referenceId = d.Get("alignTo").Value.GetInt32();
        XElement originalTarget = Picture(orig, origSlidePart, targetId), originalReference = Picture(orig, origSlidePart, referenceId);
        XElement target = Picture(ctx.Xml, slidePart, targetId), reference = Picture(ctx.Xml, slidePart, referenceId);
        if (target == null || reference == null) return Fail("元の上下2枚の画像を残してください。");
        var originalTar = Geometry(originalTarget); var originalRef = Geometry(originalReference); var currentTar = Geometry(target); var currentRef = Geometry(reference);
        // The reference must keep its offset, size and all four crop values.
        if (!Close(currentRef.Item1, originalRef.Item1) || !Close(currentRef.Item2, originalRef.Item2) || !Close(currentRef.Item3, originalRef.Item3) || !Close(currentRef.Item4, originalRef.Item4) || currentRef.Item5.Zip(originalRef.Item5).Any(v => Math.Abs(v.Item1 - v.Item2) > 2)) return Fail("基準にする上の画像は変更しないでください。");
        // The target keeps x, y and height, and x plus cx must land on the baseline reference's
        // right edge: a reference at x 1000000 with cx 5000000 requires a target x + cx of
        // 6000000, within 1270.
        if (!Close(currentTar.Item1, originalTar.Item1) || !Close(currentTar.Item2, originalTar.Item2) || !Close(currentTar.Item4, originalTar.Item4) || !Close(currentTar.Item1 + currentTar.Item3, originalRef.Item1 + originalRef.Item3)) return Fail("下の画像の右端だけを、上の画像の右端に合わせてトリミングしてください。");
        // Crop indices are l, t, r, b: left, top and bottom stay within 2, and right must grow by
        // more than 2.
        if (new[] { 0, 1, 3 }.Any(i => Math.Abs(currentTar.Item5[i] - originalTar.Item5[i]) > 2) || currentTar.Item5[2] <= originalTar.Item5[2] + 2) return Fail("左・上・下のトリミングは変えず、右側だけを切り取ってください。");
        // The width of the whole, uncropped image must stay the same, so the
        // picture was cropped rather than shrunk.
        double originalVisibleScale = originalTar.Item3 / (1 - (originalTar.Item5[0] + originalTar.Item5[2]) / 100000);
        // srcRect values are thousandths of a percent, so this divides the shown width by the
        // uncropped fraction: cx 4000000 with r 20000 gives 4000000 / 0.8 = 5000000, and cx
        // 3000000 with r 40000 also gives 5000000.
        double visibleScale = currentTar.Item3 / (1 - (currentTar.Item5[0] + currentTar.Item5[2]) / 100000);
        // IsFinite rejects a crop where left plus right equals 100000, which makes the divisor
        // zero.
        if (!double.IsFinite(visibleScale) || !Close(originalVisibleScale, visibleScale)) return Fail("画像全体を縮小せず、右側をトリミングしてください。");
        foreach (var pair in new[] { (originalTarget, target), (originalReference, reference) })
        {
            XElement oldTransform = pair.Item1.Element(OfficePackage.P + "spPr")?.Element(OfficePackage.A + "xfrm");
            XElement newTransform = pair.Item2.Element(OfficePackage.P + "spPr")?.Element(OfficePackage.A + "xfrm");
            // A missing rot counts as 0 and missing flips as false, so writing out an explicit
            // default value does not fail.
            bool transformChanged = ((int?)oldTransform?.Attribute("rot") ?? 0) != ((int?)newTransform?.Attribute("rot") ?? 0)
                || new[] { "flipH", "flipV" }.Any(n => ((bool?)oldTransform?.Attribute(n) ?? false) != ((bool?)newTransform?.Attribute(n) ?? false));
            if (transformChanged) return Fail("画像を回転・反転せず、右側だけをトリミングしてください。");
            string oldEmbed = (string)pair.Item1.Element(OfficePackage.P + "blipFill")?.Element(OfficePackage.A + "blip")?.Attribute(R + "embed");
            string newEmbed = (string)pair.Item2.Element(OfficePackage.P + "blipFill")?.Element(OfficePackage.A + "blip")?.Attribute(R + "embed");
            // The image bytes behind each r:embed are compared, so the relationship id may change
            // as long as the linked part has identical content.
            if (oldEmbed == null || newEmbed == null || !orig.BinaryPart(orig.RelatedPart(origSlidePart, oldEmbed)).SequenceEqual(ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(slidePart, newEmbed)))) return Fail("元の画像を使ってトリミングしてください。");
        }
        return new CheckResult(true, label);
    }
    internal static (double, double, double, double, double[]) Geometry(XElement picture)
    {
        var a = OfficePackage.A;
        // A picture without xfrm throws rather than failing the check, since no coordinates can be
        // compared.
        XElement pictureTransform = picture.Element(OfficePackage.P + "spPr")?.Element(a + "xfrm") ?? throw new InvalidDataException("画像の位置情報がありません。");
        XElement off = pictureTransform.Element(a + "off");
        XElement ext = pictureTransform.Element(a + "ext");
        XElement crop = picture.Element(OfficePackage.P + "blipFill")?.Element(a + "srcRect");
        // An absent srcRect or crop attribute reads as 0; the array order l, t, r, b is what Run
        // indexes.
        return ((double)off.Attribute("x"), (double)off.Attribute("y"), (double)ext.Attribute("cx"), (double)ext.Attribute("cy"), new[] { "l", "t", "r", "b" }.Select(n => (double?)crop?.Attribute(n) ?? 0).ToArray());
    }
    /// <summary>
    /// SingleOrDefault returns null when no pic has the id and throws if more than one does; a null
    /// slide part also yields null.
    /// </summary>
    internal static XElement Picture(OfficePackage package, string slidePart, int id) => package.Part(slidePart)?.Descendants(OfficePackage.P + "pic").SingleOrDefault(e => (int?)e.Element(OfficePackage.P + "nvPicPr")?.Element(OfficePackage.P + "cNvPr")?.Attribute("id") == id);
}
