/*
 * Grades whether one embedded video on a slide was compressed to 480p without changing its
 * content, trim range, embedding or cover image. Run first reads live shape and media-format
 * properties through the context, then inspects the slide XML in ctx.Xml, and finally opens the
 * project's original package to compare cover-image bytes by SHA-256. Each failed condition
 * returns a failing result with a message, and success comes only after every check passes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// 項目: ビデオの圧縮
internal sealed class PowerPointVideoCompressionCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        List<dynamic> list = ctx.Shapes(JsonExt.Obj(d, "target")!.Value);
        if (list.Count != 1 || (int)list[0].Type != (int)MsoShapeType.msoMedia || (int)list[0].MediaType != 3) return new(false, label, "元のビデオを残して圧縮してください。");
        dynamic shape = list[0];
        dynamic format = shape.MediaFormat;
        int status = (int)format.ResamplingStatus;
        if (status is 1 or 2) return new(false, label, "圧縮が終わるまで待ってください。");
        // Width must equal the expected "width", height must be 480, and length may differ from
        // the expected "length" by at most 50, so with an expected 10000, 10050 passes and 10051
        // fails.
        if ((int)format.SampleWidth != JsonExt.Get(d, "width")!.Value.GetInt32() || (int)format.SampleHeight != 480 || Math.Abs((int)format.Length - JsonExt.Get(d, "length")!.Value.GetInt32()) > 50) return new(false, label, "ビデオの内容と長さを保ち、標準480pに圧縮してください。スライド上の縮小とは異なります。");
        // The start point must stay within 1 of zero and the end point within 50 of the expected
        // length, so the playback range is unchanged.
        if (Math.Abs((int)format.StartPoint) > 1 || Math.Abs((int)format.EndPoint - JsonExt.Get(d, "length")!.Value.GetInt32()) > 50) return new(false, label, "圧縮の際にビデオの再生範囲を変更しないでください。");
        string part = ctx.SlidePart(JsonExt.Get(JsonExt.Obj(d, "target")!.Value, "slideId")!.Value.GetInt32());
        XNamespace P = OfficePackage.P, A = OfficePackage.A;
        // Matches the pic by its first cNvPr id against the shape's Id; SingleOrDefault throws if
        // several pics match.
        XElement? pic = ctx.Xml.Part(part).Descendants(P + "pic").SingleOrDefault(e => e.Descendants(P + "cNvPr").FirstOrDefault()?.Attribute("id") is { } a && (int)a == (int)shape.Id);
        // Any descendant named media with an embed attribute, in any namespace, counts as the
        // video being stored inside the file.
        if (pic is null || !pic.Descendants().Any(e => e.Name.LocalName == "media" && e.Attributes().Any(t => t.Name.LocalName == "embed"))) return new(false, label, "ビデオをファイル内に保持してください。");
        // Opens the project's original file as a second package, so the cover image there can be
        // compared with the one in ctx.Xml.
        OfficePackage package = OfficePackage.Open(ctx.Project.FilePath);
        string originalPart = PowerPointDuplicateSlideCheck.SlidePart(package, JsonExt.Get(JsonExt.Obj(d, "target")!.Value, "slideId")!.Value.GetInt32());
        XElement originalPic = package.Part(originalPart).Descendants(P + "pic").Single(e => e.Descendants(P + "cNvPr").FirstOrDefault()?.Attribute("id") is { } a && (int)a == (int)shape.Id);
        XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        string? originalCover = (string?)originalPic.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed"), currentCover = (string?)pic.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed");
        // The cover counts as kept only when the blip-embedded image bytes hash identically in
        // both packages; a missing blip on either side fails.
        if (originalCover is null || currentCover is null || !SHA256.HashData(package.BinaryPart(package.RelatedPart(originalPart, originalCover))).SequenceEqual(SHA256.HashData(ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(part, currentCover))))) return new(false, label, "元のビデオの表紙画像を保って圧縮してください。");
        return new(true, label);
    }
}
