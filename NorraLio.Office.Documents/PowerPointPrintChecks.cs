/*
 * Compares a presentation's print options with expected values from JSON. It checks the range type
 * first, then the named section if one is given, then the exact set of slides if one is given. The
 * first mismatch returns a failing result with a hint; otherwise the result passes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>印刷設定値比較。</summary>
internal sealed class PowerPointPrintChecks : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var p = ctx.Presentation.PrintOptions;
        int rt = (int)p.RangeType;
        int want = d.Get("rangeType")!.Value.GetInt32();
        // A stored range type of 0 is accepted when 6 is expected.
        if (want == 6 && rt == 0) rt = 6;
        if (rt != want) return new CheckResult(false, label, "印刷する対象の指定方法を確認してください。");

        var section = d.Str("section");
        if (section != null)
        {
            int si = (int)p.sectionIndex;
            // The section index is 1-based and is range-checked before Name is read.
            if (si < 1 || si > (int)ctx.Presentation.SectionProperties.Count || (string)ctx.Presentation.SectionProperties.Name(si) != section)
                return new CheckResult(false, label, "指定されたセクションだけを印刷対象にしてください。");
        }

        var slides = d.Get("slides");
        if (slides != null)
        {
            // The sorted set merges overlapping ranges, so ranges 1–3 and 3–4 give 1, 2, 3, 4.
            var printed = new SortedSet<int>();
            int start = 1;
            // Ranges is indexed from 1.
            while (start <= (int)p.Ranges.Count)
            {
                int s = (int)p.Ranges[start].Start, e = (int)p.Ranges[start].End;
                if (s < 1 || e > (int)ctx.Presentation.Slides.Count || e < s) return new CheckResult(false, label, "印刷するスライドの範囲を確認してください。");
                for (int i = s; i <= e; i++) printed.Add(i);
                start++;
            }
            var expected = slides.Value.EnumerateArray().Select(v => v.GetInt32()).Order();
            if (!printed.SequenceEqual(expected)) return new CheckResult(false, label, "印刷対象のスライドに過不足があります。連続範囲と個別指定のどちらでも構いません。");
        }

        return new CheckResult(true, label, null);
    }
}
