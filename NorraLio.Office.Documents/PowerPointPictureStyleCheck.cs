/*
 * Grades the style applied to one picture by reading its spPr from the slide XML. The outline must
 * have the given width and color, a single compound line, square caps and a solid dash. The effect
 * list must hold only an outer shadow whose blur, distance, direction and alpha match the spec.
 * The geometry must be a plain rectangle with no 3D or effect-DAG properties.
 */
using System.Text.Json;
using System.Linq;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointPictureStyleCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var target = d.Obj("target")!.Value; var shapes = ctx.Shapes(target);
        if (shapes.Count != 1) return new(false, label, "指定の画像を確認してください。");
        XNamespace pn = OfficePackage.P, an = OfficePackage.A;
        var slide = ctx.Xml.Part(ctx.SlidePart(target.Get("slideId")!.Value.GetInt32()));
        int id = (int)shapes[0].Id;
        // The pic element is matched to the shape through its cNvPr id; props is null when none
        // matches, and that makes ok false.
        var props = slide.Descendants(pn + "pic")
            .SingleOrDefault(e => (int?)e.Element(pn + "nvPicPr")?.Element(pn + "cNvPr")?.Attribute("id") == id)
            ?.Element(pn + "spPr");
        var ln = props?.Element(an + "ln"); var effects = props?.Element(an + "effectLst");
        var shadow = effects?.Element(an + "outerShdw"); var spec = d.Obj("shadow")!.Value;
        bool ok = ln != null &&
            (int?)ln.Attribute("w") == d.Get("lineWidth")!.Value.GetInt32() &&
            ((string?)ln.Attribute("cmpd") ?? "sng") == "sng" &&
            ((string?)ln.Attribute("cap") ?? "flat") == "sq" &&
            (string?)ln.Element(an + "solidFill")?.Element(an + "srgbClr")?.Attribute("val") == d.Str("lineColor") &&
            !ln.Element(an + "solidFill")!.Element(an + "srgbClr")!.HasElements &&
            (string?)ln.Element(an + "prstDash")?.Attribute("val") == "solid" &&
            effects is { } && effects.Elements().Count() == 1 && shadow != null &&
            (int?)shadow.Attribute("blurRad") == spec.Get("blurRad")!.Value.GetInt32() &&
            (int?)shadow.Attribute("dist") == spec.Get("dist")!.Value.GetInt32() &&
            (int?)shadow.Attribute("dir") == spec.Get("dir")!.Value.GetInt32() &&
            (string?)shadow.Attribute("algn") == "tl" &&
            (string?)shadow.Attribute("rotWithShape") == "0" &&
            (string?)shadow.Element(an + "srgbClr")?.Attribute("val") == "000000" &&
            shadow.Element(an + "srgbClr") is { } color &&
            color.Elements().Count() == 1 &&
            (int?)shadow.Element(an + "srgbClr")?.Element(an + "alpha")?.Attribute("val") == spec.Get("alpha")!.Value.GetInt32() &&
            (string?)Prop("prstGeom")?.Attribute("prst") == "rect" &&
            Prop("scene3d") == null && Prop("sp3d") == null && Prop("effectDag") == null;
        return new(ok, label, "黒い枠だけでなく、指定スタイルの線幅・影・形状も確認してください。");
        XElement? Prop(string name) => props?.Element(an + name);
    }
}
