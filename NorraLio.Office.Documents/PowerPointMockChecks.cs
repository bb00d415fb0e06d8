/*
 * Grading checks for presentation exercises, each comparing the live presentation object model,
 * the current slide XML in ctx.Xml, or both against a JSON spec and returning a pass/fail
 * CheckResult with a Japanese hint. Several checks reopen the package at ctx.Project.FilePath
 * through OriginalFrames or the slide-id list to get a baseline, while ctx.Xml gives the current
 * state. Shared helpers resolve a slide by id (Slide), find shapes by id in the live tree
 * including nested groups (Collect), and read cNvPr ids from XML (Id). Checks exit at the first
 * failed condition, so the order of tests decides which hint is shown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal static class PowerPointMockChecks
{
    /// <summary>
    /// Relationships namespace, used for the r:id on sldId and the r:embed on p14:media.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static XNamespace P => OfficePackage.P;
    private static XNamespace A => OfficePackage.A;
    private static readonly XNamespace P14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
    private static readonly XNamespace SlideZoom = "http://schemas.microsoft.com/office/powerpoint/2016/slidezoom";

    /// <summary>
    /// Takes the first cNvPr in document order below the element, or null when there is none or it
    /// has no id attribute.
    /// </summary>
    private static int? Id(XElement e) => (int?)e.Descendants(P + "cNvPr").FirstOrDefault()?.Attribute("id");

    internal sealed class GroupCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Passes only when exactly one grpSp directly under spTree holds exactly the requested
        /// shapes as direct children, with nothing extra.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            int id = JsonExt.Get(d, "slideId")!.Value.GetInt32();
            var want = JsonExt.Get(d, "shapeIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
            if (Slide(ctx, id) == null) return new Core.CheckResult(false, label, "指定のスライドを確認してください。");
            // A child with no readable id counts as -1, so it can never match; the Count test also
            // rejects two children that share an id, which SetEquals alone would accept.
            var groups = ctx.Xml.Part(ctx.SlidePart(id)).Root!.Element(P + "cSld")!.Element(P + "spTree")!.Elements(P + "grpSp")
                .Where(g => { var items = g.Elements().Where(e => e.Name.LocalName is "sp" or "pic" or "grpSp" or "graphicFrame" or "cxnSp").ToList(); return want.SetEquals(items.Select(e => Id(e) ?? -1)) && items.Count == want.Count; }).ToList();
            return new Core.CheckResult(groups.Count == 1, label, "指定の図形だけを、1つのグループにしてください。ほかの図形は含めません。");
        }
    }

    /// <summary>
    /// Wraps the id in a small JSON object so it goes through the same ctx.Slides lookup as other
    /// specs; it yields null unless exactly one slide matches.
    /// </summary>
    private static object? Slide(PowerPointGradeContext ctx, int slideId)
    {
        var slides = ctx.Slides(JsonSerializer.SerializeToElement(new { slideId }));
        return slides.Count == 1 ? slides[0] : null;
    }

    internal sealed class AlignTopCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Passes when every requested shape's top equals the mapped top of the highest shape in
        /// the baseline, and its left, width and height are unchanged after mapping.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            int id = JsonExt.Get(d, "slideId")!.Value.GetInt32();
            var want = JsonExt.Get(d, "shapeIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
            var slide = Slide(ctx, id);
            if (slide == null) return new Core.CheckResult(false, label, "指定のスライドを確認してください。");
            var original = OriginalFrames(ctx, id);
            var found = Collect(slide, want);
            if (found.Count != want.Count) return new Core.CheckResult(false, label, "対象の図形を削除しないでください。");
            double width = (float)ctx.Presentation.PageSetup.SlideWidth;
            double height = (float)ctx.Presentation.PageSetup.SlideHeight;
            var sample = want.First();
            // The scale k comes from one shape's current width over its baseline width, on the
            // assumption that the baseline frames sit in a 960 by 540 frame scaled by k and
            // centred on the current slide.
            double k = (float)found[sample].Width / original[sample].Item3;
            // Example: on a 1280 by 720 slide with k = 1, Xo(10) = (1280 - 960) / 2 + 10 = 170 and
            // Yo(10) = 90 + 10 = 100.
            double Xo(double v) => (width - 960 * k) / 2 + v * k;
            double Yo(double v) => (height - 540 * k) / 2 + v * k;
            double top = Yo(want.Min(i => original[i].Item2));
            foreach (int i in want)
            {
                dynamic s = found[i];
                // Tolerances are 0.1 points, so even a small nudge after aligning fails.
                if (Math.Abs((float)s.Top - top) > 0.1) return new Core.CheckResult(false, label, "図形の上端を、いちばん上にある図形にそろえてください（上揃え）。");
                if (Math.Abs((float)s.Left - Xo(original[i].Item1)) > 0.1 ||
                    Math.Abs((float)s.Width - original[i].Item3 * k) > 0.1 ||
                    Math.Abs((float)s.Height - original[i].Item4 * k) > 0.1)
                    return new Core.CheckResult(false, label, "水平方向の位置や大きさは変えないでください。");
            }
            return new Core.CheckResult(true, label);
        }
    }

    /// <summary>
    /// Reads only direct children of spTree, so shapes inside a group are not recorded; a later
    /// element with the same id overwrites an earlier one. Single throws if the slide id is absent
    /// or appears twice.
    /// </summary>
    private static Dictionary<int, (double X, double Y, double W, double H)> OriginalFrames(PowerPointGradeContext ctx, int slideId)
    {
        var pkg = OfficePackage.Open(ctx.Project.FilePath);
        var sldId = pkg.Part("ppt/presentation.xml").Descendants(P + "sldId").Single(e => (int)e.Attribute("id")! == slideId);
        var slide = pkg.Part(pkg.RelatedPart("ppt/presentation.xml", (string)sldId.Attribute(R + "id")!)).Root!.Element(P + "cSld")!.Element(P + "spTree")!;
        var map = new Dictionary<int, (double X, double Y, double W, double H)>();
        foreach (var el in slide.Elements())
        {
            // Shapes and pictures keep their frame in spPr/a:xfrm, while graphic frames use p:xfrm
            // directly; elements with neither are skipped.
            var xfrm = el.Element(P + "spPr")?.Element(A + "xfrm") ?? el.Element(P + "xfrm");
            var off = xfrm?.Element(A + "off");
            var ext = xfrm?.Element(A + "ext");
            int? sid = Id(el);
            if (sid is { } pid && off is not null && ext is not null)
                map[pid] = ((double)off.Attribute("x")! / 12700d, (double)off.Attribute("y")! / 12700d,
                    (double)ext.Attribute("cx")! / 12700d, (double)ext.Attribute("cy")! / 12700d);
        }
        return map;
    }

    /// <summary>
    /// Walks the live shape tree depth-first and records each shape whose Id is in ids; a repeated
    /// Id keeps the last one seen.
    /// </summary>
    private static Dictionary<int, dynamic> Collect(dynamic slide, HashSet<int> ids)
    {
        var found = new Dictionary<int, dynamic>();
        void Walk(dynamic shapes, int depth)
        {
            // Recursion stops below depth 16 so a deep group tree cannot recurse without bound.
            if (depth > 16) return;
            // Object-model collections are 1-based, hence the loop from 1 to Count inclusive.
            for (int i = 1; i <= (int)shapes.Count; i++)
            {
                dynamic s = shapes[i];
                if (ids.Contains((int)s.Id)) found[(int)s.Id] = s;
                // Only shapes whose Type is 6 have their GroupItems walked.
                if ((int)s.Type == 6) Walk(s.GroupItems, depth + 1);
            }
        }
        Walk(slide.Shapes, 0);
        return found;
    }

    internal sealed class CropBottomCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Checks that the picture was cropped only at the bottom, ends at the slide's bottom edge,
        /// and kept its scale and its mapped left and top.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            var shapes = ctx.Shapes(JsonExt.Obj(d, "target")!.Value);
            if (shapes.Count != 1) return new Core.CheckResult(false, label, "対象の画像を削除しないでください。");
            dynamic s = shapes[0];
            double slideH = (float)ctx.Presentation.PageSetup.SlideHeight;
            double slideW = (float)ctx.Presentation.PageSetup.SlideWidth;
            int slideId = JsonExt.Get(JsonExt.Obj(d, "target")!.Value, "slideId")!.Value.GetInt32();
            var original = PowerPointMockChecks.OriginalFrames(ctx, slideId)[JsonExt.Get(JsonExt.Obj(d, "target")!.Value, "shapeId")!.Value.GetInt32()];
            double k = s.Width / original.W;
            float y = (float)s.Top;
            double bottom = y + (float)s.Height;
            if ((float)s.PictureFormat.CropBottom <= 0) return new Core.CheckResult(false, label, "画像の下側をトリミングしてください。縮小・移動とは異なります。");
            // Two bottoms are accepted: the slide edge, or the bottom of the centred 960 by 540
            // frame scaled by k; on a 720-high slide with k = 1 that is (720 + 540) / 2 = 630.
            if (Math.Abs(bottom - slideH) > 1.5 && Math.Abs(bottom - (slideH + 540 * k) / 2) > 1.5)
                return new Core.CheckResult(false, label, "トリミングした画像の下端を、スライドの下端に合わせてください。");
            if (Math.Abs((float)s.PictureFormat.CropTop) > 0.1 || Math.Abs((float)s.PictureFormat.CropLeft) > 0.1 || Math.Abs((float)s.PictureFormat.CropRight) > 0.1)
                return new Core.CheckResult(false, label, "トリミングするのは画像の下側だけです。");
            // k must equal the fit scale or 1; on a 1280 by 720 slide the fit scale is min(1280 /
            // 960, 720 / 540) = 1.333.
            if ((Math.Abs(k - Math.Min(slideW / 960, slideH / 540)) > 0.01 && Math.Abs(k - 1) > 0.01) ||
                Math.Abs((float)s.Left - ((slideW - 960 * k) / 2 + original.X * k)) > 1)
                return new Core.CheckResult(false, label, "画像の幅や左右の位置は変えないでください。");
            if (Math.Abs((float)s.Top - ((slideH - 540 * k) / 2 + original.Y * k)) > 1)
                return new Core.CheckResult(false, label, "画像を移動せずに、下側をトリミングしてスライドの下端に合わせてください。");
            return new Core.CheckResult(true, label);
        }
    }

    internal sealed class SlideZoomCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Requires exactly one slide-zoom object on the slide, pointing at the slide id given as
        /// "link"; with aboveTitle it also requires the zoom to sit above the title text and not
        /// above the slide's top edge.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            int id = JsonExt.Get(d, "slideId")!.Value.GetInt32();
            int target = JsonExt.Get(d, "link")!.Value.GetInt32();
            dynamic? slide = Slide(ctx, id);
            if (slide == null) return new Core.CheckResult(false, label, "指定のスライドを確認してください。");
            // Summary and section zooms use other element names, so they do not count here.
            var zooms = ctx.Xml.Part(ctx.SlidePart(id)).Descendants(SlideZoom + "sldZmObj").ToList();
            if (zooms.Count != 1) return new Core.CheckResult(false, label, "スライドズームを1つ挿入してください。サマリーズーム・セクションズームとは異なります。");
            if ((int?)zooms[0].Attribute("sldId") != target)
                return new Core.CheckResult(false, label, "指定されたスライドへのスライドズームを挿入してください。");
            if (JsonExt.Bool(d, "aboveTitle") == true)
            {
                var zoomFrame = zooms[0].Ancestors(P + "graphicFrame").FirstOrDefault();
                // The zoom's cNvPr id is read from its enclosing graphicFrame so it can be matched
                // to the live shape's Id.
                int? zoomId = zoomFrame == null ? null : PowerPointMockChecks.Id(zoomFrame);
                if (zoomId == null)
                    return new Core.CheckResult(false, label, "元のタイトルを残してください。");
                if ((int)slide.Shapes.HasTitle == 0)
                    return new Core.CheckResult(false, label, "元のタイトルを残してください。");
                dynamic? zoom = null;
                for (int i = 1; i <= (int)slide.Shapes.Count; i++)
                {
                    if ((int)slide.Shapes[i].Id == zoomId)
                        zoom = slide.Shapes[i];
                }
                if (zoom == null)
                    return new Core.CheckResult(false, label, "スライドズームを確認してください。");
                dynamic title = slide.Shapes.Title;
                double titleTextTop = (float)title.TextFrame.TextRange.BoundTop;
                float zoomTop = (float)zoom.Top;
                // Example: title text BoundTop 100, zoom Top 20 and Height 80 gives a bottom of
                // 100, within the 2-point slack, so it passes; a Top below -1 fails.
                if (zoomTop + (float)zoom.Height > titleTextTop + 2 || (float)zoom.Top < -1)
                    return new Core.CheckResult(false, label, "サムネイルをタイトルの上（スライドの中）に移動してください。細かい位置は問いません。");
            }
            return new Core.CheckResult(true, label);
        }
    }

    internal sealed class PersonalInfoCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Passes when no baseline slide was removed, remove-on-save is set, and the core creator
        /// and lastModifiedBy are empty.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            var before = OfficePackage.Open(ctx.Project.FilePath).Part("ppt/presentation.xml").Descendants(P + "sldId")
                .Select(e => (int)e.Attribute("id")!).ToHashSet();
            var after = Enumerable.Range(1, (int)ctx.Presentation.Slides.Count).Select(i => (int)ctx.Presentation.Slides[i].SlideID).ToHashSet();
            // A subset test, so added slides are allowed and only missing baseline ids fail.
            if (!before.IsSubsetOf(after)) return new Core.CheckResult(false, label, "スライドは削除しないでください。");
            var removeOnSave = Convert.ToInt32(ctx.Presentation.RemovePersonalInformation);
            // Either the live property or the presentation.xml attribute written as "1" or "true"
            // counts as set.
            bool saveFlag = removeOnSave != 0 ||
                (string?)ctx.Xml.Part("ppt/presentation.xml")!.Root!.Attribute("removePersonalInfoOnSave") is "1" or "true";
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            XNamespace cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
            var core = ctx.Xml.Part("docProps/core.xml")?.Root;
            // A missing core.xml part counts as metadata removed, as does a missing element or
            // whitespace-only text.
            var metadataRemoved = core == null || (string.IsNullOrWhiteSpace((string?)core.Element(dc + "creator")) &&
                string.IsNullOrWhiteSpace((string?)core.Element(cp + "lastModifiedBy")));
            return new Core.CheckResult(saveFlag && metadataRemoved, label, "ドキュメント検査で「ドキュメントのプロパティと個人情報」を［すべて削除］してください。");
        }
    }

    internal sealed class PictureShadowCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Compares the picture's XML styling with a shadow spec: no visible border, one effect
        /// that is an outer shadow with matching blur, distance, direction and alpha, rectangle
        /// geometry and no 3-D elements.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            var jTarget = JsonExt.Obj(d, "target")!.Value;
            var shapes = ctx.Shapes(jTarget);
            if (shapes.Count != 1) return new Core.CheckResult(false, label, "指定の画像を確認してください。");
            int id = (int)shapes[0].Id;
            var xml = ctx.Xml.Part(ctx.SlidePart(JsonExt.Get(jTarget, "slideId")!.Value.GetInt32()))
                .Descendants(P + "pic").SingleOrDefault(e => (int?)e.Element(P + "nvPicPr")?.Element(P + "cNvPr")?.Attribute("id") == id)?.Element(P + "spPr");
            var ln = xml?.Element(A + "ln");
            var effectList = xml?.Element(A + "effectLst");
            var shadow = effectList?.Element(A + "outerShdw");
            var shadowSpec = JsonExt.Obj(d, "shadow")!.Value;
            // A line element whose fill is noFill is treated the same as having no line.
            bool noBorder = ln == null || ln.Element(A + "noFill") != null;
            // A missing attribute reads as null and never equals a spec integer, so each value
            // must be written explicitly; any second effect in effectLst also fails.
            bool matches = effectList != null && effectList.Elements().Count() == 1 &&
                (int?)shadow?.Attribute("blurRad") == JsonExt.Get(shadowSpec, "blurRad")!.Value.GetInt32() &&
                (int?)shadow?.Attribute("dist") == JsonExt.Get(shadowSpec, "dist")!.Value.GetInt32() &&
                (int?)shadow?.Attribute("dir") == JsonExt.Get(shadowSpec, "dir")!.Value.GetInt32() &&
                (int?)shadow?.Descendants(A + "alpha").FirstOrDefault()?.Attribute("val") == JsonExt.Get(shadowSpec, "alpha")!.Value.GetInt32() &&
                (string?)xml?.Element(A + "prstGeom")?.Attribute("prst") == "rect" &&
                xml?.Element(A + "scene3d") == null && xml?.Element(A + "sp3d") == null;
            return new Core.CheckResult(noBorder && matches, label, "図のスタイルを確認してください。枠線・影の向きや形が違うスタイルとは異なります。");
        }
    }

    internal sealed class PlaceholderVideoCheck : Core.ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Requires one video picture on the slide that fills the given placeholder index, is
        /// embedded rather than linked, and whose bytes hash the same as the reference file.
        /// </summary>
        public Core.CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            int id = JsonExt.Get(d, "slideId")!.Value.GetInt32();
            int index = JsonExt.Get(d, "placeholderIndex")!.Value.GetInt32();
            if (Slide(ctx, id) == null) return new Core.CheckResult(false, label, "指定のスライドを確認してください。");
            string part = ctx.SlidePart(id);
            var pics = ctx.Xml.Part(part).Descendants(P + "pic").Where(e => e.Descendants(A + "videoFile").Any()).ToList();
            if (pics.Count != 1) return new Core.CheckResult(false, label, "指定の動画を1つ挿入してください。");
            var ph = pics[0].Element(P + "nvPicPr")?.Element(P + "nvPr")?.Element(P + "ph");
            // A ph without idx reads as index 0.
            if (ph == null || ((int?)ph.Attribute("idx") ?? 0) != index)
                return new Core.CheckResult(false, label, "動画は、指定のコンテンツのプレースホルダーのアイコン（ビデオの挿入）から挿入してください。");
            string? media = (string?)pics[0].Descendants(P14 + "media").FirstOrDefault()?.Attribute(R + "embed");
            if (media == null) return new Core.CheckResult(false, label, "動画をリンクではなく埋め込んでください。");
            byte[] expected = File.ReadAllBytes(Path.Combine(ctx.Project.Folder, JsonExt.Str(d, "file")));
            // Both sides are hashed with SHA-256 and the digests are compared.
            byte[] actual = SHA256.HashData(ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(part, media)));
            return new Core.CheckResult(actual.SequenceEqual(SHA256.HashData(expected)), label, "指定された動画ファイルそのものを挿入してください。");
        }
    }
}
