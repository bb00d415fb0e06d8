/*
 * Grades whether a given audio file was newly embedded on one slide, set to start automatically,
 * while that slide's existing animations stay unchanged. Shape ids read from the package at
 * ctx.Project.FilePath count as already present, and live shapes from ctx.Slides with other ids
 * count as added. The checks then read ctx.Xml for the embed, compare bytes by SHA-256, inspect
 * the main timeline and compare the timings of the present shapes. The checks run in order, and
 * the first failure returns its message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>title に目標音声を挿入させる</summary>
internal sealed class PowerPointInsertedAudioCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        int slideId = d.Get("slideId")!.Value.GetInt32();

        List<dynamic> slides = ctx.Slides(JsonSerializer.SerializeToElement(new { slideId }));
        if (slides.Count != 1)
            return new CheckResult(false, label, "タイトルスライドに音声を挿入してください。");

        XNamespace p = OfficePackage.P;
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace p14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";

        OfficePackage pkg = OfficePackage.Open(ctx.Project.FilePath);
        // Single throws if the slide id is absent from presentation.xml or listed twice.
        XElement slideEntry = pkg.Part("ppt/presentation.xml").Descendants(p + "sldId")
            .Single(e => (int)e.Attribute("id")! == slideId);
        XDocument doc = pkg.Part(pkg.RelatedPart("ppt/presentation.xml", (string)slideEntry.Attribute(r + "id")!));
        // Every shape id on this slide as stored in that package; any media shape whose Id is
        // missing here is treated as newly inserted.
        HashSet<int> ids = doc.Descendants(p + "cNvPr").Select(e => (int)e.Attribute("id")!).ToHashSet();

        List<dynamic> added = [];
        dynamic slide = slides[0];
        for (int i = 1; i <= (int)slide.Shapes.Count; ++i)
            if ((int)slide.Shapes[i].Type == (int)MsoShapeType.msoMedia && !ids.Contains((int)slide.Shapes[i].Id))
                added.Add(slide.Shapes[i]);

        // Zero or two new media shapes both fail, as does one whose MediaType is not 2.
        if (added.Count != 1 || added[0].MediaType != 2)
            return new CheckResult(false, label, "元の音声を設定し直すだけでなく、指定の音声を新しく1つ挿入してください。");

        int addedId = added[0].Id;
        string sldPart = ctx.SlidePart(slideId);
        XDocument xml = ctx.Xml.Part(sldPart);
        // Null when no pic carries the new id, it lacks p14:media, or that has no r:embed; more
        // than one match makes SingleOrDefault throw.
        string? embedId = xml.Descendants(p + "pic")
            .SingleOrDefault(e => (int?)e.Element(p + "nvPicPr")?.Element(p + "cNvPr")?.Attribute("id") == addedId)
            ?.Descendants(p14 + "media").SingleOrDefault()?.Attribute(r + "embed")?.Value;
        if (embedId is null)
            return new CheckResult(false, label, "指定の音声をリンクではなく埋め込んでください。");

        string path = Path.Combine(ctx.Project.Folder, d.Str("file"));
        byte[] audio = File.ReadAllBytes(path);
        // Hashing the embedded part against the file rejects a different or re-encoded audio even
        // when the names agree.
        if (!SHA256.HashData(ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(sldPart, embedId))).SequenceEqual(SHA256.HashData(audio)))
            return new CheckResult(false, label, "指定された音声ファイルそのものを挿入してください。");

        List<dynamic> seq = [];
        dynamic mainSeq = slide.TimeLine.MainSequence;
        for (int i = 1; i <= (int)mainSeq.Count; ++i)
            if ((int)mainSeq[i].Shape.Id == addedId)
                seq.Add(mainSeq[i]);
        // Exactly one main-sequence effect may target the new shape, with EffectType 83 and
        // TriggerType 3.
        if (seq.Count != 1 || seq[0].EffectType != 83 || seq[0].Timing.TriggerType != 3)
            return new CheckResult(false, label, "追加した音声の開始を「自動」にしてください。クリック時とは異なります。");

        List<string> OriginalTimings(XDocument document)
        {
            // Only timing nodes with a presetID that target an already-present shape are kept; a
            // target without spid maps to -1, which no id matches.
            return document.Descendants(p + "cTn")
                .Where(e => e.Attribute("presetID") is not null
                    && e.Descendants(p + "spTgt").Any(t => ids.Contains((int?)t.Attribute("spid") ?? -1)))
                .Select(e => PowerPointCopiedLayoutCheck.Canonical(e, false)).ToList();
        }
        // SequenceEqual is order-sensitive, so reordering those animations also fails.
        if (!OriginalTimings(doc).SequenceEqual(OriginalTimings(xml)))
            return new CheckResult(false, label, "元からある音声やタイトルのアニメーションは変更・削除しないでください。");

        return new CheckResult(true, label);
    }
}
