/*
 * Walks every slide and its shapes in presentation order, recording 1-based (slide, shape)
 * positions of shapes whose trimmed alt text equals the wanted text, and of listed, non-decorative
 * shapes whose alt text is empty. The check passes only when exactly one shape holds the text and
 * no empty-alt shape comes before it. Listed decides which shape types count, and Decorative reads
 * the decorative flag, treating a failed read as not decorative.
 */
using NorraLio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NorraLio.Office.Documents;

// 指定の代替テキストが、スライドの順序で最初の〈代替テキストなし〉図形 1 つだけに設定されているかを確認する。
internal sealed class PowerPointFirstMissingAltCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var want = d.Str("text");
        var hitPos = new List<(int Slide, int Shape)>();
        var missingPos = new List<(int Slide, int Shape)>();
        var slideCount = (int)ctx.Presentation.Slides.Count;
        for (var s = 1; s <= slideCount; s++)
        {
            var slide = ctx.Presentation.Slides[s];
            var shapes = slide.Shapes;
            var shapeCount = (int)shapes.Count;
            for (var k = 1; k <= shapeCount; k++)
            {
                dynamic sh = shapes[k];
                if (!Listed(sh))
                    continue;
                // Null alt text becomes empty so trimming is safe, and a shape whose text matches
                // is never also counted as missing.
                var t = (string)sh.AlternativeText ?? "";
                t = t.Trim();
                if (t == want)
                    hitPos.Add((s, k));
                else if (t.Length == 0 && !Decorative(sh))
                    missingPos.Add((s, k));
            }
        }

        if (hitPos.Count == 0)
            return new CheckResult(false, label, $"〈代替テキストなし〉の 1 つめに［{want}］を設定してください。");
        if (hitPos.Count > 1)
            return new CheckResult(false, label, $"［{want}］を設定するのは 1 つめの図形だけにしてください。");

        var target = hitPos[0];
        // Positions compare by slide first, then by shape index. For example, a missing shape at
        // (1,3) comes before a target at (2,1), so the check fails.
        if (missingPos.Any(m => m.Slide < target.Slide || (m.Slide == target.Slide && m.Shape < target.Shape)))
            return new CheckResult(false, label, "アクセシビリティチェックで最初に出る〈代替テキストなし〉の図形に設定してください。");

        return new CheckResult(true, label);
    }

    private static bool Decorative(object shape)
    {
        try
        {
            dynamic soShape = shape;
            return Convert.ToInt32(soShape.Decorative) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool Listed(object shape)
    {
        var t = (int)((dynamic)shape).Type;
        if (t == (int)MsoShapeType.msoPlaceholder)
        {
            try
            {
                // A placeholder counts only when its contained type is one of the graphic types,
                // and a failed read leaves it out.
                var childType = (int)((dynamic)shape).PlaceholderFormat.ContainedType;
                return childType is (int)MsoShapeType.msoChart or (int)MsoShapeType.msoLinkedPicture
                    or (int)MsoShapeType.msoPicture or (int)MsoShapeType.msoMedia or (int)MsoShapeType.msoSmartArt
                    or (int)MsoShapeType.msoGraphic or (int)MsoShapeType.mso3DModel
                    or (int)MsoShapeType.msoLinked3DModel;
            }
            catch
            {
                return false;
            }
        }

        if (t is (int)MsoShapeType.msoChart or (int)MsoShapeType.msoLinkedPicture
            or (int)MsoShapeType.msoPicture or (int)MsoShapeType.msoMedia or (int)MsoShapeType.msoSmartArt
            or (int)MsoShapeType.msoGraphic or (int)MsoShapeType.mso3DModel
            or (int)MsoShapeType.msoLinked3DModel)
            return true;
        // Besides the graphic types, only auto shapes and freeforms can count, and only when they
        // show no text.
        if (t is not ((int)MsoShapeType.msoAutoShape or (int)MsoShapeType.msoFreeform))
            return false;
        try
        {
            return ((int)((dynamic)shape).HasTextFrame != 0 && (int)((dynamic)shape).TextFrame.HasText != 0) == false;
        }
        catch
        {
            // If the text frame can't be read, the shape is counted.
            return true;
        }
    }
}
