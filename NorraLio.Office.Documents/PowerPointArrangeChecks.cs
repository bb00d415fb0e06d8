/*
 * Grades a task that arranges three heart shapes on one slide, either by grouping them or by
 * right-aligning and spacing them evenly from top to bottom. The saved slide XML must still hold
 * the selected hearts. For grouping, it must contain exactly one top-level group made of only
 * those three shapes. For arranging, the original file on disk is the baseline: every other
 * top-level shape must be unchanged, and the live shapes must match positions worked out from the
 * original geometry.
 */
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
internal sealed class PowerPointArrangeChecks : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var slideId = d.Get("slideId")!.Value.GetInt32();
        var slides = ctx.Slides(JsonSerializer.SerializeToElement(new { slideId }));
        if (slides.Count != 1) return Fail("指定のスライドを確認してください。");
        var ids = d.Get("shapeIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
        var p = OfficePackage.P;
        var a = OfficePackage.A;
        var tree = ctx.Xml.Part(ctx.SlidePart(slideId)).Root!.Element(p + "cSld")!.Element(p + "spTree")!;
        var selected = tree.Descendants(p + "sp").Where(e => ShapeId(e) is { } id && ids.Contains(id)).ToList();
        // Descendants finds the selected hearts even when they sit inside groups, and every
        // selected id must resolve to a heart preset.
        if (selected.Count != ids.Count || selected.Any(e => (string?)e.Element(p + "spPr")?.Element(a + "prstGeom")?.Attribute("prst") != "heart"))
            return Fail("元の3つのハートを残してください。");
        if (d.Str("operation") == "group")
        {
            // Only direct children of the slide tree are searched, so a group nested inside
            // another group fails this check.
            var groups = tree.Elements(p + "grpSp").Where(g =>
            {
                var children = g.Elements().Where(e => e.Name.LocalName is "sp" or "pic" or "grpSp" or "graphicFrame" or "cxnSp").ToList();
                return children.Count == 3 && children.All(e => e.Name == p + "sp") && ids.SetEquals(children.Select(e => ShapeId(e) ?? -1));
            }).ToList();
            return groups.Count == 1 ? new(true, label, null) : Fail("3つのハートだけを、1つのグループにしてください。");
        }
        var document = OfficePackage.Open(ctx.Project.FilePath);
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var entry = document.Part("ppt/presentation.xml").Descendants(p + "sldId").Single(e => (int)e.Attribute("id")! == slideId);
        var path = document.RelatedPart("ppt/presentation.xml", (string)entry.Attribute(r + "id")!);
        var originalTree = document.Part(path).Root!.Element(p + "cSld")!.Element(p + "spTree")!;
        // Groups in the original are skipped here. Each other top-level sp, pic, graphicFrame or
        // cxnSp must reappear at top level with the same canonical form, so moved or regrouped
        // neighbours fail.
        foreach (var other in originalTree.Elements().Where(e => (e.Name.LocalName is "sp" or "pic" or "graphicFrame" or "cxnSp")
            && ShapeId(e) is { } id && !ids.Contains(id)))
        {
            var reference = tree.Elements().SingleOrDefault(e => ShapeId(e) == ShapeId(other));
            if (reference is null || PowerPointCopiedLayoutCheck.Canonical(other, false)
                != PowerPointCopiedLayoutCheck.Canonical(reference, false))
                return Fail("ハート以外の要素を一緒に選択して変更しないでください。");
        }
        // Offsets and sizes are converted from EMUs to points at 12700 EMUs per point. Sorting by
        // top fixes the order the hearts must keep.
        var before = originalTree.Elements(p + "sp").Where(e => ShapeId(e) is { } id && ids.Contains(id))
            .Select(e => { var x = e.Element(p + "spPr")!.Element(a + "xfrm")!; var off = x.Element(a + "off")!;
                var ext = x.Element(a + "ext")!; return (Id: ShapeId(e)!.Value,
                    Left: (double)off.Attribute("x")! / 12700, Top: (double)off.Attribute("y")! / 12700,
                    Width: (double)ext.Attribute("cx")! / 12700, Height: (double)ext.Attribute("cy")! / 12700); })
            .OrderBy(e => e.Top).ToArray();
        var actualShapes = new Dictionary<int, dynamic>();
        // Indexes from 1 and descends into shapes whose Type is 6 so that grouped hearts are
        // found. It throws rather than go deeper than 16 levels.
        void Collect(dynamic shapes, int depth)
        {
            if (depth > 16) throw new InvalidDataException("図形グループの入れ子が深すぎます。");
            for (var i = 1; i <= shapes.Count; i++)
            {
                dynamic shape = shapes[i];
                if (ids.Contains((int)shape.Id)) actualShapes.Add((int)shape.Id, shape);
                if ((int)shape.Type == 6) Collect(shape.GroupItems, depth + 1);
            }
        }
        Collect(slides[0].Shapes, 0);
        if (actualShapes.Count != 3) return Fail("3つのハートを確認してください。");
        double right = before.Max(e => e.Left + e.Width);
        // The first and last tops stay fixed and the space left between them is split evenly. For
        // example, tops 0, 100 and 300 with heights of 50 give a gap of (300 - 0 - 100) / 2 = 100,
        // so the expected tops are 0, 150 and 300.
        double gap = (before[^1].Top - before[0].Top - before[..^1].Sum(e => e.Height)) / (before.Length - 1);
        double top = before[0].Top;
        foreach (var b in before)
        {
            dynamic shape = actualShapes[b.Id];
            // Each heart must end at the shared right edge, start at its expected top and keep its
            // size, all within 0.07.
            if (Math.Abs((double)shape.Left + (double)shape.Width - right) > 0.07
                || Math.Abs((double)shape.Top - top) > 0.07
                || Math.Abs((double)shape.Width - b.Width) > 0.07
                || Math.Abs((double)shape.Height - b.Height) > 0.07)
                return Fail("右端を揃えて上下に整列してください。上下両端の位置と図形のサイズは変えません。");
            top += b.Height + gap;
        }
        return new(true, label, null);

        CheckResult Fail(string reason) => new(false, label, reason);
        // Takes the id of the first cNvPr below the element, which for a group is the group's own
        // id.
        int? ShapeId(XElement element) => element.Descendants(p + "cNvPr").FirstOrDefault()?.Attribute("id") is null
            ? null : (int)element.Descendants(p + "cNvPr").First().Attribute("id")!;
    }
}
