/*
 * Grades a PowerPoint file after document inspection has removed either presentation notes or
 * off-slide content. The inspector's result decides first whether such content is still found.
 * Then the original file at the project path is compared slide by slide with the current package.
 * Each original shape, note and comment must survive unless the check data lists it as removed,
 * replaced or allowed to change. Custom XML parts that remain must still match an original part by
 * content.
 */
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// Returns the first failure it finds; the result carries a message only when it fails.
/// </summary>
internal sealed class PowerPointInspectionCheck : ICheck<PowerPointGradeContext>
{
    /// <summary>
    /// Namespace of the r:id attribute on sldId elements.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of Relationship elements inside .rels parts.
    /// </summary>
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Resolves a sldId's r:id through presentation.xml's relationships to the slide part name.
    /// </summary>
    private static string SlidePart(OfficePackage package, XElement slide) => package.RelatedPart("ppt/presentation.xml", (string)slide.Attribute(R + "id")!);

    /// <summary>
    /// Lists only the direct children of the slide's single spTree, so shapes inside a group are
    /// not listed separately; Single throws if the tree is missing or repeated.
    /// </summary>
    private static XElement[] Shapes(OfficePackage package, string part) => package.Part(part).Descendants(OfficePackage.P + "spTree").Single().Elements().Where(e => e.Name.LocalName is "sp" or "pic" or "graphicFrame" or "grpSp" or "cxnSp").ToArray();

    /// <summary>
    /// Uses the first cNvPr below the element, which for a group is the group's own id.
    /// </summary>
    private static int Id(XElement shape) => (int)shape.Descendants(OfficePackage.P + "cNvPr").First().Attribute("id")!;

    /// <summary>
    /// Returns null for a non-placeholder; a ph without idx counts as index 0, so a title
    /// placeholder like &lt;p:ph type="title"/&gt; yields 0.
    /// </summary>
    private static int? Placeholder(XElement shape) => shape.Descendants(OfficePackage.P + "ph").FirstOrDefault() is { } ph ? (int?)ph.Attribute("idx") ?? 0 : null;

    private static string? Related(OfficePackage package, string part, string type)
    {
        // Builds the rels path beside the part, for example ppt/slides/slide1.xml becomes
        // ppt/slides/_rels/slide1.xml.rels.
        int i = part.LastIndexOf('/');
        string rels = part[..(i + 1)] + "_rels/" + part[(i + 1)..] + ".rels";
        // Matches the relationship type by its last path segment; SingleOrDefault throws if two
        // relationships share that type.
        var relationship = package.Part(rels)?.Root?.Elements(Rel + "Relationship").SingleOrDefault(e => ((string?)e.Attribute("Type") ?? "").EndsWith("/" + type, System.StringComparison.Ordinal));
        return relationship is null ? null : package.RelatedPart(part, (string)relationship.Attribute("Id")!);
    }

    /// <summary>
    /// Compares text only: runs are concatenated per paragraph and paragraphs joined with \r, so
    /// two paragraphs "A" and "B" give "A\rB".
    /// </summary>
    private static string Text(XElement element) => string.Join("\r", element.Descendants(OfficePackage.A + "p").Select(p => string.Concat(p.Descendants(OfficePackage.A + "t").Select(t => t.Value))));
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        // Any operation other than "notes" is treated as off-slide content.
        bool notes = d.Str("operation") == "notes";
        string kind = notes ? "プレゼンテーション ノート" : "スライド外のコンテンツ";

        // Exit code 2 means the inspection itself failed; any other nonzero code means the content
        // is still found.
        var (inspectCode, inspectOut) = OfficeDocumentInspector.Run((object)ctx.Presentation, kind, false);
        if (inspectCode == 2) throw new System.InvalidOperationException("ドキュメント検査に失敗しました。" + inspectOut);
        if (inspectCode != 0) return new CheckResult(false, label, notes ? "削除されていないプレゼンテーションノートが残っています。" : "スライド外のコンテンツが残っています。");

        // Check data lists are optional; a missing list becomes an empty set, so nothing is
        // exempt.
        var removed = d.Get("removedShapes")?.EnumerateArray().Select(e => (e.GetProperty("slideId").GetInt32(), e.GetProperty("shapeId").GetInt32())).ToHashSet()
            ?? Enumerable.Empty<(int, int)>().ToHashSet();
        var replaced = d.Get("replacedPlaceholders")?.EnumerateArray().Select(e => (e.GetProperty("slideId").GetInt32(), e.GetProperty("index").GetInt32())).ToHashSet()
            ?? Enumerable.Empty<(int, int)>().ToHashSet();
        var allowed = d.Get("laterCommentDeletion")?.EnumerateArray().Select(e => e.GetInt32()).ToHashSet()
            ?? Enumerable.Empty<int>().ToHashSet();

        var original = OfficePackage.Open(ctx.Project.FilePath);
        // Current slides are keyed by their presentation-level sldId id. A duplicate id makes
        // ToDictionary throw.
        var slides = ctx.Xml.Part("ppt/presentation.xml").Descendants(OfficePackage.P + "sldId").ToDictionary(e => (int)e.Attribute("id")!);
        foreach (var originalSlide in original.Part("ppt/presentation.xml").Descendants(OfficePackage.P + "sldId"))
        {
            int id = (int)originalSlide.Attribute("id")!;
            // Every original slide must still be in the current file with the same id.
            if (!slides.TryGetValue(id, out var currentSlide)) return new CheckResult(false, label, "スライドごと削除しないでください。");
            string originalPart = SlidePart(original, originalSlide), currentPart = SlidePart(ctx.Xml, currentSlide);
            var currentShapes = Shapes(ctx.Xml, currentPart);
            foreach (var shape in Shapes(original, originalPart))
            {
                int shapeId = Id(shape);
                // Shapes are matched by id only, so moved or resized shapes still count as
                // present.
                bool exists = currentShapes.Any(e => Id(e) == shapeId);
                // Listed shapes must be gone entirely; any that remain fail the check.
                if (removed.Contains((id, shapeId)))
                {
                    if (exists) return new CheckResult(false, label, "元のスライド外コンテンツは、移動や非表示ではなく削除してください。");
                    continue;
                }
                int? placeholder = Placeholder(shape);
                // An original shape whose id is no longer present passes only as a listed placeholder
                // replacement. Its index must be in "replacedPlaceholders", and the current slide
                // must have a placeholder with the same index.
                if (!exists && (placeholder is null || !replaced.Contains((id, placeholder.Value)) || !currentShapes.Any(e => Placeholder(e) == placeholder))) return new CheckResult(false, label, "指定されていないスライド上の図形や本文は残してください。");
            }
            // In notes mode the notes are the removal target, so their text is not compared.
            if (!notes)
            {
                string? originalNotes = Related(original, originalPart, "notesSlide");
                if (originalNotes is not null)
                {
                    string? currentNotes = Related(ctx.Xml, currentPart, "notesSlide");
                    if (currentNotes is null || Text(original.Part(originalNotes).Root!) != Text(ctx.Xml.Part(currentNotes).Root!)) return new CheckResult(false, label, "プレゼンテーションノートは削除・変更しないでください。");
                }
            }
            // Slides listed in laterCommentDeletion skip the comment comparison entirely.
            if (!allowed.Contains(id))
            {
                var originalComments = PowerPointCommentChecks.Comments(original, id);
                foreach (var comment in originalComments)
                {
                    // Each original comment must still be in the current file with the same id
                    // and text.
                    if (!PowerPointCommentChecks.Comments(ctx.Xml, id).Any(c => (string?)c.Attribute("id") == (string?)comment.Attribute("id") && PowerPointCommentChecks.Text(c) == PowerPointCommentChecks.Text(comment))) return new CheckResult(false, label, "指定されていないコメントは残してください。");
                }
            }
        }
        // 指定対象の依存関係でカスタムXMLが削除される場合があるため、残ったXMLデータの内容保持だけを確認する。
        // 削除の後は部品名が振り直されるので、残った部品は名前ではなく内容で元の部品と照合する。
        foreach (string part in ctx.Xml.Names.Where(p => p.StartsWith("customXml/", System.StringComparison.Ordinal) && !p.Contains("/_rels/", System.StringComparison.Ordinal)))
        {
            // Every remaining part must deep-equal some original customXml part, but original
            // parts may disappear without failing.
            if (!original.Names.Where(p => p.StartsWith("customXml/", System.StringComparison.Ordinal)).Any(originalPart => XNode.DeepEquals(original.Part(originalPart), ctx.Xml.Part(part)))) return new CheckResult(false, label, "指定されていないカスタムXMLデータは残してください。");
        }

        // Reached only when every slide, shape, note, comment and custom XML check above passed.
        return new CheckResult(true, label);
    }
}
