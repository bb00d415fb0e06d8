/*
 * Grades PowerPoint formatting tasks, where each check class reads its expected values from a JSON
 * task definition and inspects the live presentation through the grading context. Each Run returns
 * a CheckResult holding pass or fail, the label it was given, and a hint message. SmartArtCheck
 * and TransitionCheck locate their shapes or slides with the context's selectors. AdvanceCheck
 * walks every slide in the deck, and TextboxBelowTitleCheck scans the shapes of one slide.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>PowerPoint書式確認 — 全お題で共通するMicrosoft書式確認タスクの評価</summary>
internal static class PowerPointFormatChecks
{
    /// <summary>SmartArt変換: 指定のテキストをSmartArtへ変換し種類を確認する</summary>
    internal sealed class SmartArtCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            // Exactly one matching shape is required, and it must report SmartArt; zero or several
            // matches fail with the same message.
            var shapes = ctx.Shapes(d.Obj("target").Value);
            if (shapes.Count != 1 || (int)shapes[0].HasSmartArt == 0)
                return new CheckResult(false, label, "指定のSmartArtを確認してください。");
            dynamic smartArt = shapes[0].SmartArt;
            // Layout name and layout ID are each optional; a null value skips that comparison.
            var layout = d.Str("layout");
            if (layout is not null && (string)smartArt.Layout.Name != layout)
                return new CheckResult(false, label, "SmartArtの種類を確認してください。縦方向と横方向は異なります。");
            var layoutId = d.Str("layoutId");
            if (layoutId is not null && (string)smartArt.Layout.Id != layoutId)
                return new CheckResult(false, label, "SmartArtの種類を確認してください。縦方向と横方向は異なります。");
            var nodes = d.Get("nodes").Value.EnumerateArray().ToArray();
            if ((int)smartArt.AllNodes.Count != nodes.Length)
                return new CheckResult(false, label, "元の箇条書きの項目数を保って変換してください。");
            // AllNodes is 1-based, so node i in the JSON is compared with AllNodes[i + 1]; with
            // three JSON nodes, AllNodes[1..3] are compared with nodes[0..2], checking both text
            // and level.
            for (var i = 0; i < nodes.Length; i++)
            {
                if ((string)smartArt.AllNodes[i + 1].TextFrame2.TextRange.Text != nodes[i].Str("text")
                    || (int)smartArt.AllNodes[i + 1].Level != nodes[i].Get("level").Value.GetInt32())
                    return new CheckResult(false, label, "元の箇条書きの文字・順序・階層を保って変換してください。");
            }
            return new CheckResult(true, label, null);
        }
    }

    /// <summary>画面切り替え: 指定のスライドに指定の切り替え効果を設定する</summary>
    internal sealed class TransitionCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            var target = ctx.Slides(d.Obj("target").Value);
            // Effects is a list of accepted entry-effect values, and the slide passes if its
            // effect equals any one of them.
            var effects = d.Get("effects").Value.EnumerateArray().Select(v => v.GetInt32()).ToArray();
            var ok = target.Count == 1
                && effects.Contains((int)target[0].SlideShowTransition.EntryEffect);
            return new CheckResult(ok, label, "画面切り替えの種類を確認してください。");
        }
    }

    /// <summary>自動切り替え: 指定のスライドだけ指定秒で自動切り替えにする</summary>
    internal sealed class AdvanceCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            // Duplicate slide IDs collapse in the set; seen records which target IDs were actually
            // found in the deck.
            var ids = d.Get("slideIds").Value.EnumerateArray().Select(v => v.GetInt32()).ToHashSet();
            var seen = new HashSet<int>();
            var seconds = d.Get("seconds").Value.GetDouble();
            for (var i = 1; i <= (int)ctx.Presentation.Slides.Count; i++)
            {
                int id = ctx.Presentation.Slides[i].SlideID;
                var transition = ctx.Presentation.Slides[i].SlideShowTransition;
                var target = ids.Contains(id);
                if (target) seen.Add(id);
                // A slide's AdvanceOnTime being -1 must match its membership in the target set, so
                // auto-advance on a non-target slide fails as well as its absence on a target
                // slide.
                if (((int)transition.AdvanceOnTime == -1) != target) return new CheckResult(false, label, "自動切り替えを有効にするスライドと、秒数を確認してください。指定外のスライドへ一括適用しないでください。");
                // Target slides must advance within 0.01 seconds of the requested time.
                if (target && Math.Abs((float)transition.AdvanceTime - seconds) > 0.01) return new CheckResult(false, label, "自動切り替えを有効にするスライドと、秒数を確認してください。指定外のスライドへ一括適用しないでください。");
            }
            // Catches a target that was deleted: with IDs {256, 257} and only slide 256 present,
            // the loop passes but seen is {256} and SetEquals fails.
            return new CheckResult(seen.SetEquals(ids), label, "対象スライドが削除されています。");
        }
    }

    /// <summary>テキストボックス: 指定文字を入力したテキストボックスをタイトルの下に配置する</summary>
    internal sealed class TextboxBelowTitleCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            // Wraps the slide ID in a small JSON object so it can reuse the context's slide
            // selector.
            var slides = ctx.Slides(JsonSerializer.SerializeToElement(new
            {
                slideId = d.Get("slideId").Value.GetInt32()
            }));
            if (slides.Count != 1) return new CheckResult(false, label, "指定スライドがありません。");
            var slide = slides[0];
            var boxes = new List<dynamic>();
            for (var j = 1; j <= (int)slide.Shapes.Count; j++)
            {
                dynamic shape = slide.Shapes[j];
                if ((int)shape.Type == 17 && (string)shape.TextFrame.TextRange.Text == d.Str("text")) boxes.Add(shape);
            }
            // Exactly one shape must have Type 17 and the exact text; an extra copy fails.
            if (boxes.Count != 1) return new CheckResult(false, label, "指定文字を入力したテキストボックスを1つ挿入してください。");
            dynamic box = boxes[0];
            dynamic title = slide.Shapes.Title;
            // The box must be horizontal, start no higher than 1 point above the title's bottom
            // edge, and stay inside the slide with 1 point of slack; for a title with Top 50 and
            // Height 80, box Top must be at least 129.
            bool below = (int)box.TextFrame.Orientation == 1
                && (float)box.Top >= (float)title.Top + (float)title.Height - 1f
                && (float)box.Left >= 0f
                && (float)box.Left + (float)box.Width <= (float)ctx.Presentation.PageSetup.SlideWidth + 1f
                && (float)box.Top + (float)box.Height <= (float)ctx.Presentation.PageSetup.SlideHeight + 1f;
            return new CheckResult(below, label, "横書きテキストボックスを、スライド内のタイトルの下へ配置してください。");
        }
    }
}
