/*
 * Checks that a slide was duplicated directly below its original and that only the copy's title
 * was changed. Run finds the original by slideId and the copy by the expected title in the live
 * presentation, then compares their positions, layouts and designs. The package at the project
 * path serves as the earlier state, giving the slide ids that existed before and the original's
 * saved XML. Describe reduces a slide part to a canonical string with title text masked and
 * relationship ids replaced by content hashes, so the original and the copy match when only the
 * title differs.
 */
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;
/// <summary>同じレイアウトとデザインの直下複製を、複製元を保ったまま変更する確認。</summary>
internal sealed class PowerPointDuplicateSlideCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Fail(string reason) => new(false, label, reason);
        int id = d.Get("slideId")!.Value.GetInt32();
        var orgs = ctx.Slides(JsonSerializer.SerializeToElement(new { slideId = id }));
        if (orgs.Count != 1) return Fail("複製元のスライドを残してください。");
        dynamic org = orgs[0];
        // HasTitle of 0 fails here before Title is read, and the original's title must still equal
        // sourceTitle.
        if ((int)org.Shapes.HasTitle == 0 || (string)org.Shapes.Title.TextFrame.TextRange.Text != d.Str("sourceTitle")) return Fail("複製元のタイトルは変更しないでください。");
        var news = ctx.Slides(JsonSerializer.SerializeToElement(new { title = d.Str("title") }));
        // The copy must be a different slide sitting right after the original, e.g. original at
        // index 3 means the copy at 4.
        if (news.Count != 1 || (int)news[0].SlideID == id || (int)news[0].SlideIndex != (int)org.SlideIndex + 1)
            return Fail("元のスライドのすぐ下に複製を置き、複製した方のタイトルを変更してください。");
        dynamic cur = news[0];
        if ((int)cur.CustomLayout.Index != (int)org.CustomLayout.Index || (int)cur.Design.Index != (int)org.Design.Index)
            return Fail("複製元のレイアウトとデザインを保ってください。");
        var package = OfficePackage.Open(ctx.Project.FilePath);
        var oldIds = package.Part("ppt/presentation.xml")
            .Descendants(OfficePackage.P + "sldId").Select(e => (int)e.Attribute("id")).ToHashSet();
        var newIds = new HashSet<int>();
        // The Slides collection is 1-based, so i runs from 1 through Count.
        for (int i = 1; i <= (int)ctx.Presentation.Slides.Count; i++) newIds.Add((int)ctx.Presentation.Slides[i].SlideID);
        // The copy's id must be new, and every id from the file must survive, so no slide was
        // removed.
        if (oldIds.Contains((int)cur.SlideID) || !oldIds.IsSubsetOf(newIds))
            return Fail("元のスライドは残し、複製した新しいスライドのタイトルを変更してください。");
        string part = SlidePart(package, id);
        string source = Describe(package, part);
        if (Describe(ctx.Xml, ctx.SlidePart(id)) != source)
            return Fail("複製元の画像・本文・書式は変更しないでください。");
        // The copy is compared with the saved original, not the live one, so any drift in either
        // side fails.
        if (Describe(ctx.Xml, ctx.SlidePart((int)cur.SlideID)) != source)
            return Fail("タイトル以外は、複製元の画像・本文・配置・書式を保ってください。");
        return new CheckResult(true, label, null);
    }
    internal static string SlidePart(OfficePackage package, int id)
    {
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var sid = package.Part("ppt/presentation.xml").Descendants(OfficePackage.P + "sldId")
            .Single(e => (int)e.Attribute("id") == id);
        return package.RelatedPart("ppt/presentation.xml", (string)sid.Attribute(r + "id"));
    }
    internal static string Describe(OfficePackage package, string part)
    {
        // Works on a deep copy so the edits below leave the package's XML untouched.
        var root = new XElement(package.Part(part).Root);
        var p = OfficePackage.P;
        var a = OfficePackage.A;
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        foreach (var shape in root.Descendants(p + "sp").Where(s =>
        {
            string? type = (string?)s.Element(p + "nvSpPr")?.Element(p + "nvPr")?.Element(p + "ph")?.Attribute("type");
            return type is "title" or "ctrTitle";
        }))
        {
            shape.Descendants().Attributes("altLang").Remove();
            shape.Descendants(a + "endParaRPr").Remove();
            var texts = shape.Descendants(a + "t").ToList();
            // The first a:t becomes the marker and the rest are emptied, so runs "A","B" and a
            // single "C" compare equal.
            for (int i = 0; i < texts.Count; i++) texts[i].Value = i == 0 ? "$TITLE" : "";
        }
        // Each relationship attribute becomes the SHA-256 hex of its target part, so images
        // compare by content even when the copy uses other ids or part names.
        foreach (var attr in root.DescendantsAndSelf().Attributes().Where(a => a.Name.Namespace == r).ToList())
            attr.Value = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                package.BinaryPart(package.RelatedPart(part, attr.Value))));
        return PowerPointCopiedLayoutCheck.Canonical(root, false);
    }
}
