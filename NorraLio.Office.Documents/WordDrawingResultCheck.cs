/*
 * Grades a Word drawing after a task. It finds the drawing by its numeric id in both the submitted
 * package and the starting package, then runs one check, chosen by which key the criteria object
 * carries. Each check returns null when the drawing matches, or a message describing the mismatch,
 * and Run passes that with the label to WordResultChecks.Result. A drawing missing from the
 * starting file means the criterion itself is broken and throws, while one missing from the
 * submission is reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// 図・図形に設定した結果の検定。
internal sealed class WordDrawingResultCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.drawingResult";
    /// <summary>
    /// One full turn of 360 degrees in units of 1/60000 degree (360 × 60000 = 21600000), used to
    /// compare angles modulo a full turn.
    /// </summary>
    private const long FullTurn = 21600000L;

    public CheckResult Run(WordGradeContext ctx, System.Text.Json.JsonElement d, string label)
    {
        return WordResultChecks.Result(Evaluate(ctx.Xml, WordResultChecks.Original(ctx), d), label);
    }

    internal static string? Evaluate(OfficePackage xml, OfficePackage original, System.Text.Json.JsonElement d)
    {
        // The id is formatted with the invariant culture, so the lookup string is plain digits
        // whatever the locale.
        var drawingId = d.GetProperty("target").GetProperty("drawingId").GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture);
        XElement? drawing = WordXml.Drawing(xml, drawingId);
        XElement before = WordXml.Drawing(original, drawingId)
            ?? throw new InvalidDataException("開始ファイルに指定の図がありません: " + drawingId);
        if (drawing == null)
        {
            return "指定の図・図形が見つかりません。削除や差し替えをせず、元の図・図形に設定してください。";
        }

        // Keys are tested in this order, and only the first one present is checked, so criteria
        // carrying several keys are graded by the first alone.
        if (JsonExt.Obj(d, "pictureStyle") is { } picture)
        {
            return PictureStyle(drawing, picture);
        }
        if (JsonExt.Obj(d, "shapeStyle") is { } shape)
        {
            return ShapeStyle(drawing, before, shape);
        }
        if (JsonExt.Bool(d, "backgroundRemoval") == true)
        {
            return BackgroundRemoval(drawing);
        }
        if (JsonExt.Obj(d, "modelRotation") is { } rotation)
        {
            return ModelRotation(drawing, rotation);
        }
        if (JsonExt.Obj(d, "smartArtNode") is { } smart)
        {
            return SmartArtNode(xml, drawing, smart);
        }

        throw new InvalidDataException("採点条件の種類がありません。");
    }

    // 図のスタイル（図形の種類とぼかし）。
    private static string? PictureStyle(XElement drawing, System.Text.Json.JsonElement expected)
    {
        XElement? shape = drawing.Descendants(WordXml.Pic + "spPr").FirstOrDefault();
        if (shape == null)
        {
            return "指定の写真が見つかりません。";
        }
        var geometry = (string?)shape.Element(WordXml.A + "prstGeom")?.Attribute("prst");
        // A soft edge counts only when its rad is above zero; a missing effect list or missing rad
        // reads as 0, meaning no soft edge.
        var softEdge = (WordXml.Long(shape.Element(WordXml.A + "effectLst")?.Element(WordXml.A + "softEdge"), "rad") ?? 0) > 0;
        // Geometry and soft edge are both compared, so a style without a soft edge is checked too.
        if (geometry != JsonExt.Str(expected, "geometry") || softEdge != (JsonExt.Bool(expected, "softEdge") == true))
        {
            return "図のスタイルが指定と異なります。名前を確かめて、指定のスタイルを選んでください。";
        }
        return null;
    }

    // 図形のスタイル。図形の種類は変えずに、スタイルだけが設定されたかを確かめます。
    private static string? ShapeStyle(XElement drawing, XElement before, System.Text.Json.JsonElement expected)
    {
        XElement? shape = drawing.Descendants(WordXml.Wps + "wsp").FirstOrDefault();
        if (shape == null)
        {
            return "指定の図形が見つかりません。";
        }
        // Only the first preset geometry on each side is compared; if neither side has prstGeom,
        // both values are null and count as unchanged.
        if ((string?)shape.Descendants(WordXml.A + "prstGeom").FirstOrDefault()?.Attribute("prst")
            != (string?)before.Descendants(WordXml.A + "prstGeom").FirstOrDefault()?.Attribute("prst"))
        {
            return "図形の種類は変えずに、スタイルだけを設定してください。";
        }
        if (!WordXml.StyleMatches(shape.Element(WordXml.Wps + "style"), expected))
        {
            return "図形のスタイルが指定と異なります。種類（パステルなど）と色（アクセント）の両方を確かめてください。";
        }
        // 塗りつぶしや枠線の個別の指定がないことも確かめます。
        XElement? fill = shape.Element(WordXml.Wps + "spPr");
        string[] fills = { "solidFill", "gradFill", "pattFill", "blipFill", "noFill" };
        // Any fill element directly in spPr or inside the outline (a:ln) is treated as a direct
        // setting that overrides the style, and noFill counts as well.
        if (fill != null && (fill.Elements().Any(e => e.Name.Namespace == WordXml.A && fills.Contains(e.Name.LocalName))
            || fill.Element(WordXml.A + "ln")?.Elements().Any(e => fills.Contains(e.Name.LocalName)) == true))
        {
            return "スタイルを設定した後に、塗りつぶしや枠線を個別に変更しないでください。";
        }
        return null;
    }

    // 背景の削除。
    private static string? BackgroundRemoval(XElement drawing)
    {
        return drawing.Descendants(WordXml.A14 + "backgroundRemoval").FirstOrDefault() == null
            ? "画像の背景を削除し、〈変更を保持〉で確定してください。" : null;
    }

    // 3D モデル ビュー。回転（度）は 60000 分の 1 度で記録されます。
    private static string? ModelRotation(XElement drawing, System.Text.Json.JsonElement expected)
    {
        XElement? model = drawing.Descendants(WordXml.Am3d + "model3d").FirstOrDefault();
        if (model == null)
        {
            return "3D モデルを画像などに置き換えず、ビューを変更してください。";
        }
        XElement? rotation = model.Element(WordXml.Am3d + "trans")?.Element(WordXml.Am3d + "rot");
        foreach (var angle in new[] { "ax", "ay", "az" })
        {
            // Each axis difference is reduced modulo a full turn, and adding FullTurn before the
            // second % keeps negative remainders non-negative. For example, actual -5400000 and
            // expected 16200000 differ by -21600000, which gives 0 and is accepted. Missing
            // attributes or keys count as 0.
            if ((((WordXml.Long(rotation, angle) ?? 0) - (JsonExt.Get(expected, angle)?.GetInt64() ?? 0)) % FullTurn + FullTurn) % FullTurn != 0)
            {
                return "3D モデルのビューが指定と異なります。〈3D モデル ビュー〉から名前を確かめて選んでください。";
            }
        }
        return null;
    }

    // SmartArt グラフィック。指定の文字を持つ図形だけにスタイルが付いたかを確かめます。
    private static string? SmartArtNode(OfficePackage xml, XElement drawing, System.Text.Json.JsonElement expected)
    {
        // The r:dm relationship id on dgm:relIds names the diagram data part, which is resolved
        // relative to word/document.xml.
        var dataId = (string?)drawing.Descendants(WordXml.Dgm + "relIds").FirstOrDefault()?.Attribute(WordXml.R + "dm");
        if (dataId == null)
        {
            return "指定の SmartArt グラフィックが見つかりません。";
        }
        XElement? data = xml.Part(xml.RelatedPart("word/document.xml", dataId))?.Root;
        if (data == null)
        {
            return "SmartArt グラフィックを読み取れません。";
        }
        // スタイルは図形そのものか、その図形にひも付く表示用の点（prSet の presAssocID）に付きます。
        var points = data.Element(WordXml.Dgm + "ptLst")?.Elements(WordXml.Dgm + "pt").ToList() ?? new List<XElement>();
        // Points without a type attribute default to node, so untyped points are counted as
        // shapes.
        var shapes = points.Where(p => ((string?)p.Attribute("type") ?? "node") == "node").ToList();
        var text = JsonExt.Str(expected, "text");
        var target = shapes.Where(n => Text(n) == text).ToList();
        // Exactly one node must carry the expected text; no match and duplicate matches both fail.
        if (target.Count != 1)
        {
            return "指定の図形（文字）が見つかりません。SmartArt の文字は変えないでください。";
        }
        // A node counts as styled if the expected style is on its own prSet, or on any pres point
        // whose presAssocID equals the node's modelId.
        bool StyleOf(XElement node) => points
            .Where(p => p == node
                || (string?)p.Attribute("type") == "pres" && (string?)p.Element(WordXml.Dgm + "prSet")?.Attribute("presAssocID") == (string?)node.Attribute("modelId"))
            .Any(p => WordXml.StyleMatches(p.Element(WordXml.Dgm + "prSet")?.Element(WordXml.Dgm + "style"), expected.GetProperty("style")));
        if (!StyleOf(target[0]))
        {
            return "指定の図形のスタイルが指定と異なります。SmartArt 全体ではなく、指定の図形だけを選んで設定してください。";
        }
        // Every other node is checked with the same rule, so a style applied to the whole graphic
        // fails here even after the target passed.
        if (shapes.Where(n => n != target[0]).Any(StyleOf))
        {
            return "指定の図形だけに設定してください。ほかの図形にも同じスタイルが付いています。";
        }
        return null;
    }

    // ノードの文字。
    internal static string Text(XElement p)
    {
        // Joins all a:t runs under the node's dgm:t with no separator; a node without dgm:t yields
        // an empty string.
        return string.Concat(p.Element(WordXml.Dgm + "t")?.Descendants(WordXml.A + "t").Select(t => t.Value) ?? Array.Empty<string>());
    }
}
