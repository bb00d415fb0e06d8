/*
 * Grades a Word document's watermark by walking every section and each header in use there,
 * looking at shapes of type 15 anchored in that header's range. With "absent" set, the first such
 * shape fails the check. Otherwise every visited header needs exactly one such shape with the
 * expected text, rotation, colour, 0.5 transparency and hidden outline.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NorraLio.Core;
using static NorraLio.Core.JsonExt;

namespace NorraLio.Office.Documents;

internal static partial class WordNavigationChecks
{
    internal sealed class WatermarkCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement def, string label)
        {
            for (int s = 1; s <= (int)ctx.Document.Sections.Count; s++)
            {
                dynamic section = ctx.Document.Sections[s];
                var sets = new List<int> { 1 };
                // Header set 1 is always checked; sets 2 and 3 are added only when the section
                // turns on its first-page or odd/even header flags.
                if ((int)section.PageSetup.DifferentFirstPageHeaderFooter != 0) sets.Add(2);
                if ((int)section.PageSetup.OddAndEvenPagesHeaderFooter != 0) sets.Add(3);
                foreach (int set in sets)
                {
                    var shapes = section.Headers[set].Shapes;
                    bool found = false;
                    int count = 0;
                    for (int i = 1; i <= (int)shapes.Count; i++)
                    {
                        dynamic sh = shapes[i];
                        // The anchor test skips shapes listed here whose anchor lies outside this
                        // header's range.
                        if ((bool)sh.Anchor.InRange(section.Headers[set].Range) && (int)sh.Type == 15)
                        {
                            if (def.Bool("absent") == true) return new CheckResult(false, label, "透かしの文字だけでなく、透かし自体を削除してください。");
                            count++;
                            // Rotation defaults to 315 and colour to 0xC0C0C0 when the definition
                            // omits them; rotation must be within 0.1 degrees, so 314.95 passes
                            // against 315.
                            if ((string)sh.TextEffect.Text == def.Str("text") && Math.Abs((double)sh.Rotation - (def.Get("rotation")?.GetDouble() ?? 315)) < 0.1
                                && WordStandardColors.Same((int)sh.Fill.ForeColor.RGB, def.Get("color")?.GetInt32() ?? 0xC0C0C0)
                                && Math.Abs((double)sh.Fill.Transparency - 0.5) < 0.01
                                && (int)sh.Line.Visible == 0) found = true;
                        }
                    }
                    // A second type-15 shape fails the header even when one of them matches,
                    // because count must be exactly 1.
                    if (def.Bool("absent") != true && (!found || count != 1)) return new CheckResult(false, label, "各ページに、指定された文字・色・向きの透かしを1つ挿入してください。");
                }
            }
            return new CheckResult(true, label, null);
        }
    }
}
