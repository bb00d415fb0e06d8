/*
 * Grades whether one 3D model shape had its view turned rather than being replaced. The shape's
 * model3d element is found on the same slide in two places: the graded package and the package
 * opened from the project file. The rotation must then match the spec, the camera must be
 * unchanged, and the embedded model bytes must equal the original's.
 */
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointModelViewCheck : ICheck<PowerPointGradeContext>
{
    private static readonly XNamespace M = "http://schemas.microsoft.com/office/drawing/2017/model3d";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var target = d.Obj("target")!.Value;
        var shapes = ctx.Shapes(target);
        // Exactly one target shape is required, and it must be of the 3D model type.
        if (shapes.Count != 1 || (int)shapes[0].Type != (int)MsoShapeType.mso3DModel)
            return new(false, label, "指定された元の3Dモデルを確認してください。");
        XNamespace p = OfficePackage.P;
        int id = (int)shapes[0].Id;
        var slide = ctx.SlidePart(target.Get("slideId")!.Value.GetInt32());
        var current = Model(ctx.Xml, slide);
        var source = OfficePackage.Open(ctx.Project.FilePath);
        string sourcePart = PowerPointDuplicateSlideCheck.SlidePart(source, target.Get("slideId")!.Value.GetInt32());
        var original = Model(source, sourcePart);
        if (current == null || original == null)
            return new(false, label, "3Dモデルを画像に置き換えず、ビューを変更してください。");
        var actualRotation = current.Element(M + "trans")?.Element(M + "rot");
        var rotation = d.Obj("rotation")!.Value;
        // A rot attribute absent from the document reads as 0, so a spec value of 0 passes without
        // it.
        bool ok = rotation.EnumerateObject().All(v => ((int?)actualRotation?.Attribute(v.Name)).GetValueOrDefault() == v.Value.GetInt32()) &&
            XNode.DeepEquals(current.Element(M + "camera"), original.Element(M + "camera"));
        string? currentRel = (string?)current.Attribute(R + "embed");
        string? originalRel = (string?)original.Attribute(R + "embed");
        // Each embed id is resolved to its binary part and the bytes are compared, so a different
        // model shown at the same view is rejected.
        return new(
            ok && currentRel != null && originalRel != null &&
                ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(slide, currentRel)).AsSpan().SequenceEqual(
                    source.BinaryPart(source.RelatedPart(sourcePart, originalRel))),
            label,
            "元のモデルのビューを指定の向きにしてください。画像・別のモデル・別方向とは区別します。");
        // Matches the graphicFrame by its cNvPr id, and returns null if the part, the frame or the
        // model3d element is missing.
        XElement? Model(OfficePackage pkg, string slidePart)
        {
            var slideDoc = pkg.Part(slidePart);
            if (slideDoc == null) return null;
            return slideDoc.Descendants(p + "graphicFrame")
                .SingleOrDefault(e => (int?)e.Element(p + "nvGraphicFramePr")?.Element(p + "cNvPr")?.Attribute("id") == id)
                ?.Descendants(M + "model3d").SingleOrDefault();
        }
    }
}
