/*
 * Checks that every footer of the Word document is empty, walking each section and each of its
 * three footer kinds, and fails at the first footer holding text, tables, shapes, fields or inline
 * pictures.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.XPath;
using Microsoft.Win32;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal static partial class WordNavigationChecks
{
    /// <summary>フッターが全て空であること(文字・表・図形・フィールドが無い)</summary>
    internal sealed class FooterAbsentCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        {
            for (int s = 1; s <= (int)ctx.Document.Sections.Count; s++)
            {
                for (int fi = 1; fi <= 3; fi++)
                {
                    dynamic ftr = ctx.Document.Sections[s].Footers[fi];
                    // Footers that do not exist are skipped, so they count as empty.
                    if (!(bool)ftr.Exists) continue;
                    bool shapes = false;
                    for (int si = 1; si <= (int)ftr.Shapes.Count; si++)
                    {
                        // A shape counts only when its anchor lies inside this footer's range.
                        if ((bool)ftr.Shapes[si].Anchor.InRange(ftr.Range)) shapes = true;
                    }
                    string text = (string)ftr.Range.Text;
                    // The trailing paragraph marks are trimmed first, so an empty footer whose
                    // text is just "\r" has length 0 and passes.
                    if (text.TrimEnd('\r').Length > 0 || (int)ftr.Range.Tables.Count != 0 || shapes || (int)ftr.Range.Fields.Count != 0 || (int)ftr.Range.InlineShapes.Count != 0)
                        return new CheckResult(false, label, "フッターに文字・表・図形などが残っています。フッター全体を削除してください。");
                }
            }
            // Reached only when no footer failed, including a document with no sections.
            return new CheckResult(true, label, null);
        }
    }
}
