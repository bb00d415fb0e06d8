/*
 * Grades slide insertion in the live PowerPoint presentation against JSON expectations.
 * OutlineCheck compares slide ids read from the package file with the open presentation, then
 * walks the expected slides: each is found by exact title, must follow the anchor slide in
 * sequence, and must hold placeholders whose text and paragraph indent levels match. SectionCheck
 * requires exactly one section with the given name, starting at the titled slide. Both return a
 * failed result with a message at the first mismatch.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>PowerPoint — スライド挿入系の判定（アウトライン・セクション）。</summary>
internal static class PowerPointInsertedSlidesChecks
{
    /// <summary>
    ///   input: { after:int 挿入先（この直後に挿入する）スライドのID,
    ///            slides:[ { title:string 作業中プレゼン内のタイトル（アウトラインと一致＝未編集であることの証明）,
    ///                       content:[ { text:string, levels:[int] 段落ごとのインデント階層 } ] } ] }
    /// </summary>
    internal sealed class OutlineCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            CheckResult Fail(string text) => new(false, label, text);

            // 元のスライドがすべて残っていること。
            HashSet<int> before = [.. OfficePackage.Open(ctx.Project.FilePath).Part("ppt/presentation.xml")
                .Descendants(OfficePackage.P + "sldId").Select(e => (int)e.Attribute("id")!)];
            // The Slides collection is 1-based, so indexes run from 1 to Count.
            HashSet<int> existing = [.. Enumerable.Range(1, (int)ctx.Presentation.Slides.Count)
                .Select(i => (int)ctx.Presentation.Slides[i].SlideID)];
            // Extra slides are allowed; only ids from the package that are absent from the live
            // presentation fail.
            if (!before.IsSubsetOf(existing))
                return Fail("元のスライドを削除しないでください。");

            List<dynamic> anchors = ctx.Slides(JsonSerializer.SerializeToElement(new { slideId = d.Get("after")!.Value.GetInt32() }));
            if (anchors.Count != 1)
                return Fail("挿入先のスライドを残してください。");
            // Example: if the anchor sits at index 3, the first expected slide must be at 4 and
            // the next at 5.
            int next = (int)anchors[0].SlideIndex + 1;

            foreach (var s in d.Get("slides")!.Value.EnumerateArray())
            {
                List<dynamic> found = ctx.Slides(JsonSerializer.SerializeToElement(new { title = s.Str("title") }));
                if (found.Count != 1)
                    return Fail("アウトラインのスライドを不足・重複なく挿入してください。");
                dynamic slide = found[0];
                // Because next advances once per expected slide, the slides must appear
                // consecutively and in JSON order; an id already in the package set means the
                // slide was not newly inserted.
                if ((int)slide.SlideIndex != next++ || before.Contains((int)slide.SlideID))
                    return Fail("指定スライドの直後に、元の順番のまま挿入してください。");

                // 本文とプレースホルダー。
                JsonElement[] items = s.Get("content")!.Value.EnumerateArray().ToArray();
                // The shape count must equal the number of content items exactly, so any added or
                // removed shape fails.
                if ((int)slide.Shapes.Count != items.Length)
                    return Fail("アウトラインから作成した本文とプレースホルダーを残してください。");
                for (int i = 0; i < items.Length; i++)
                {
                    // Shapes is 1-based, so content item i pairs with shape i+1 by position.
                    dynamic shape = slide.Shapes[i + 1];
                    if ((int)shape.Type != (int)MsoShapeType.msoPlaceholder || (int)shape.HasTextFrame != (int)MsoTriState.msoTrue || (string)shape.TextFrame.TextRange.Text != items[i].Str("text"))
                        return Fail("アウトラインのタイトル・本文を変更しないでください。");

                    int[] levels = items[i].Get("levels")!.Value.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                    if ((int)shape.TextFrame.TextRange.Paragraphs().Count != levels.Length)
                        return Fail("アウトラインの段落の数を確認してください。");
                    for (int j = 0; j < levels.Length; j++)
                        if ((int)shape.TextFrame.TextRange.Paragraphs(j + 1, 1).IndentLevel != levels[j]) return Fail("アウトラインの箇条書きの階層を変更しないでください。");
                }
            }
            return new(true, label);
        }
    }

    /// <summary>
    ///   input: { title:string 対象スライドの作業中プレゼン内の完全一致タイトル（未編集の証明）,
    ///            name:string セクション名 }
    /// </summary>
    internal sealed class SectionCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            List<dynamic> slides = ctx.Slides(JsonSerializer.SerializeToElement(new { title = d.Str("title") }));
            if (slides.Count != 1)
                return new(false, label, "セクションを追加する対象のスライドを確認してください。");

            dynamic sections = ctx.Presentation.SectionProperties;
            var matching = new List<int>();
            // Every matching section index is collected, so a duplicated name can be rejected as
            // well as a missing one.
            for (int i = 1; i <= (int)sections.Count; i++)
                if ((string)sections.Name(i) == d.Str("name")) matching.Add(i);

            // Zero or several matches fail. Otherwise the section's first slide must equal the
            // titled slide's index, so the section must begin at that slide.
            return new(matching.Count != 1 ? false
                : (int)sections.FirstSlide(matching[0]) == (int)slides[0].SlideIndex,
                label, "指定スライドの前に、指定名のセクションを1つ追加してください。");
        }
    }
}
