/*
 * Grades one slide through the PowerPoint object model and the package XML, returning the first
 * failing reason or a success result. It requires a single picture shape on the target slide and
 * checks that the picture is embedded rather than linked. It also checks that the embedded bytes
 * hash the same as the expected file in the project folder. Placement, height and aspect-ratio
 * checks run only when the JSON descriptor asks for them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
sealed class PowerPointInsertedPictureCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        CheckResult fail(string reason) => new(false, label, reason);
        // The target must resolve to exactly one slide; a missing "target" throws at the forced
        // Value.
        var slides = ctx.Slides(d.Obj("target")!.Value);
        if (slides.Count != 1)
            return fail("指定のスライドを確認してください。");
        dynamic s = slides[0];
        var pictures = new System.Collections.Generic.List<dynamic>();
        // The Shapes collection is 1-based, so the loop runs from 1 to Count inclusive.
        for (int i = 1; i <= s.Shapes.Count; i++)
        {
            var t = (int)s.Shapes[i].Type;
            // Linked pictures are collected too, so a linked insert counts toward the
            // single-picture rule and then fails the type test below.
            if (t == (int)MsoShapeType.msoLinkedPicture || t == (int)MsoShapeType.msoPicture)
                pictures.Add(s.Shapes[i]);
        }
        if (pictures.Count != 1 || (int)pictures[0].Type != (int)MsoShapeType.msoPicture)
            return fail("指定された画像ファイルを、リンクではなく1つ挿入してください。");
        dynamic picture = pictures[0];
        var part = ctx.SlidePart((int)s.SlideID);
        var p = OfficePackage.P;
        var a = OfficePackage.A;
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Finds the p:pic whose cNvPr id equals the shape Id and reads its blip's r:embed
        // relationship id; SingleOrDefault throws if two pics share that id.
        string? embed = (string?)ctx.Xml.Part(part).Descendants(p + "pic").SingleOrDefault(e =>
            (int?)e.Element(p + "nvPicPr")?.Element(p + "cNvPr")?.Attribute("id") == (int)picture.Id
        )?.Element(p + "blipFill")?.Element(a + "blip")?.Attribute(r + "embed");
        if (embed is null)
            return fail("指定の画像を埋め込んでください。");
        var expected = File.ReadAllBytes(Path.Combine(ctx.Project.Folder, d.Str("file")!));
        var actual = ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(part, embed));
        // Comparing hashes checks content, so a different image saved under the expected name
        // still fails.
        if (!SHA256.HashData(actual).SequenceEqual(SHA256.HashData(expected)))
            return fail("ファイル名だけでなく、指定された画像そのものを挿入してください。");
        if (d.Bool("belowTitle") == true)
        {
            if (((int)s.Shapes.HasTitle) == 0)
                return fail("元のタイトルを残してください。");
            dynamic title = s.Shapes.Title;
            float titleBottom = (float)title.Top + (float)title.Height;
            // This allows 1 point of tolerance: a title with Top 20 and Height 50 ends at 70, so a
            // picture Top of 69.5 passes.
            if ((float)picture.Top < titleBottom - 1)
                return fail("画像をスライド内のタイトルの下へ配置してください。位置はおおよそでかまいません。");
            if ((float)picture.Left < -1 || (float)picture.Left + (float)picture.Width > (float)ctx.Presentation.PageSetup.SlideWidth + 1 || (float)picture.Top + (float)picture.Height > (float)ctx.Presentation.PageSetup.SlideHeight + 1)
                return fail("画像をスライド内のタイトルの下へ配置してください。位置はおおよそでかまいません。");
        }
        if (d.Bool("leftSide") == true)
        {
            double slideWidth = (float)ctx.Presentation.PageSetup.SlideWidth;
            double slideHeight = (float)ctx.Presentation.PageSetup.SlideHeight;
            double left = (float)picture.Left;
            // The picture's horizontal centre must lie within the left 40% of the slide: on a
            // 960-wide slide, Left 100 and Width 500 give a centre of 350, under 384, so it
            // passes.
            if (left + (float)picture.Width / 2d > slideWidth * 0.4)
                return fail("画像をスライドの左側（スライドの中）に配置してください。細かい位置は問いません。");
            if ((float)picture.Left < -1 || (float)picture.Top < -1 || (float)picture.Left + (float)picture.Width > slideWidth + 1 || (float)picture.Top + (float)picture.Height > slideHeight + 1)
                return fail("画像をスライドの左側（スライドの中）に配置してください。細かい位置は問いません。");
        }
        if (d.Get("height") is { } height)
        {
            var expectedh = height.GetDouble();
            if (Math.Abs((double)picture.Height - expectedh) > 0.07)
                return fail("幅ではなく、画像の高さを10cmにしてください。");
            var width = (double)picture.Width;
            // aspectRatio must be present whenever height is. For example, height 283.5 and ratio
            // 1.5 expect a width of 425.25 ± 0.07.
            var ratio = d.Get("aspectRatio")!;
            if (Math.Abs(width - expectedh * ratio.Value.GetDouble()) > 0.07)
                return fail("画像の元の縦横比を保って高さを変更してください。");
        }
        return new CheckResult(true, label);
    }
}
