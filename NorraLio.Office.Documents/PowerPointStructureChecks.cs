/*
 * Grades a PowerPoint presentation against expected values read from a JSON element, one check
 * class per rule. Each check walks the slides or sections of ctx.Presentation through dynamic COM
 * access, with 1-based indexes, and returns a CheckResult holding pass or fail, the given label
 * and a message. Slides and sections are matched by their SlideID or SectionID, not by their
 * position.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal static class PowerPointStructureChecks
{
    internal sealed class AddedSlideCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            // Listed original slides may be moved but none may be removed. Added slides whose
            // layout is not 11 are ignored unless they push the layout-11 slide off the end. For
            // example, originals {256, 257} and current slides 256, 257, 300 (layout 11) pass, but
            // a further added slide 301 after 300 fails, because SlideIndex 3 is not Count 4.
            var original = d.Get("originalIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
            var allIds = new HashSet<int>();
            var titleOnlyAdded = new List<dynamic>();
            for (int i = 1; i <= ctx.Presentation.Slides.Count; i++)
            {
                dynamic s = ctx.Presentation.Slides[i];
                int id = s.SlideID;
                allIds.Add(id);
                if (!original.Contains(id) && (int)s.Layout == 11) titleOnlyAdded.Add(s);
            }
            if (original.IsSubsetOf(allIds) && titleOnlyAdded.Count == 1 && (int)titleOnlyAdded[0].SlideIndex == (int)ctx.Presentation.Slides.Count)
                return new(true, label, null);
            return new(false, label, "元のスライドを残し、末尾に「タイトルのみ」のスライドを1枚追加してください。");
        }
    }

    internal sealed class HiddenSlidesCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            var expected = d.Get("slideIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
            var actual = new HashSet<int>();
            for (int i = 1; i <= ctx.Presentation.Slides.Count; i++)
            {
                dynamic transition = ctx.Presentation.Slides[i].SlideShowTransition;
                // -1 is the COM true value for Hidden. Both sides are compared as sets, so order
                // and duplicate ids in the JSON do not matter.
                if ((int)transition.Hidden == -1) actual.Add((int)ctx.Presentation.Slides[i].SlideID);
            }
            return new(expected.SetEquals(actual), label, "非表示にするスライドの不足・余分な指定を確認してください。");
        }
    }

    internal sealed class FooterCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            int slideId = d.Get("slideId")!.Value.GetInt32();
            bool configured = false;
            for (int i = 1; i <= ctx.Presentation.Slides.Count; i++)
            {
                dynamic slide = ctx.Presentation.Slides[i];
                var header = slide.HeadersFooters.Footer;
                bool target = (int)slide.SlideID == slideId;
                // This records whether the target slide exists. If no slide has that id, every
                // footer must be hidden and the check still fails at the end.
                configured |= target;
                // A footer must be visible on the target slide and hidden on every other one. For
                // example, with target 257, a visible footer on slide 256 fails at once.
                if ((int)header.Visible == -1 != target) return new(false, label, "指定のスライドだけに、指定のフッターを表示してください。「すべてに適用」にしないでください。");
                if (target && (string)header.Text != d.Str("text")) return new(false, label, "指定のスライドだけに、指定のフッターを表示してください。「すべてに適用」にしないでください。");
            }
            return new(configured, label, "フッターを設定するスライドがありません。");
        }
    }

    internal sealed class ProjectedOrderCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            var original = d.Get("slideIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToArray();
            var projected = new List<int>();
            for (int i = 1; i <= ctx.Presentation.Slides.Count; i++)
            {
                int id = ctx.Presentation.Slides[i].SlideID;
                // Only listed ids are kept, so unrelated slides may sit anywhere between them. For
                // example, listed [256, 257, 258] with current slides 258, 256, 999, 257 projects
                // to [258, 256, 257] and fails the final comparison.
                if (original.Contains(id)) projected.Add(id);
            }

            if (d.Get("sections") is { } sectionsValue)
            {
                dynamic properties = ctx.Presentation.SectionProperties;
                foreach (var section in sectionsValue.EnumerateArray())
                {
                    int originalIndex = 0;
                    // The loop does not stop at a match, so if several section ids match
                    // case-insensitively, the last one wins. 0 means no section matched.
                    for (int i = 1; i <= properties.Count; i++)
                    {
                        if (string.Equals((string)properties.SectionID(i), section.Str("id"), StringComparison.OrdinalIgnoreCase))
                        {
                            originalIndex = i;
                        }
                    }
                    if (originalIndex == 0) return new(false, label, "元のセクションを削除せず、セクション全体を移動してください。");

                    var sectionOriginal = section.Get("slideIds")!.Value.EnumerateArray().Select(e => e.GetInt32()).ToArray();
                    var sectionProjected = new List<int>();
                    // The section's current slide range is scanned, not its original one. Only
                    // listed ids are kept, so the section must still hold exactly its own slides
                    // in their original order. Moving a single slide into another section fails
                    // here even when the overall order checked at the end still matches.
                    int firstSlide = (int)properties.FirstSlide(originalIndex);
                    int slidesCount = (int)properties.SlidesCount(originalIndex);
                    for (int offset = 0; offset < slidesCount; offset++)
                    {
                        int id = ctx.Presentation.Slides[firstSlide + offset].SlideID;
                        if (original.Contains(id)) sectionProjected.Add(id);
                    }
                    if (!sectionOriginal.SequenceEqual(sectionProjected)) return new(false, label, "スライドを別のセクションへ移すのではなく、セクション全体を移動してください。");
                }
            }
            return new(original.SequenceEqual(projected), label, "対象スライドの順番、またはセクション全体の移動を確認してください。");
        }
    }

    internal sealed class SectionCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
        {
            dynamic properties = ctx.Presentation.SectionProperties;
            for (int i = 1; i <= properties.Count; i++)
            {
                // The first section whose id matches case-insensitively decides the result. Its
                // name must then equal the expected name exactly, with case-sensitive ordinal
                // comparison.
                if (string.Equals((string)properties.SectionID(i), d.Str("id"), StringComparison.OrdinalIgnoreCase))
                    return new((string)properties.Name(i) == d.Str("name"), label, "元のセクションの名前を、指定の名前に変更してください。");
            }
            return new(false, label, "名前を変更する元のセクションがありません。");
        }
    }
}
