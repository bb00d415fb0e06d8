/*
 * Grades whether the one paragraph starting with the given text has zero space before. It finds
 * that paragraph both through the context's ranges and through the raw document XML, and each must
 * yield exactly one match.
 */
namespace NorraLio.Office.Documents;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

static partial class WordNavigationChecks
{
    internal sealed class SpacingBeforeCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        {
            string text = d.Str("text");
            // Only matches at the start of their paragraph count, as on the XML side.
            var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text }))
                .Where(r => (int)((dynamic)r).Start == (int)((dynamic)r).Paragraphs[1].Range.Start).ToList();
            // Only direct children of body are searched, so paragraphs inside tables never match
            // here.
            var paragraphs = ctx.Xml.Part("word/document.xml").Root!
                .Element(OfficePackage.W + "body")!
                .Elements(OfficePackage.W + "p")
                .Where(p => WordRevisionChecks.ReadText(p, true).StartsWith(text, StringComparison.Ordinal))
                .ToList();
            // No match, or several matches, on either side fails outright.
            if (ranges.Count != 1 || paragraphs.Count != 1)
            {
                return new CheckResult(false, label, "段落前の間隔を変更する段落を確認してください。");
            }
            dynamic paragraphFormat = ((dynamic)ranges[0]).ParagraphFormat;
            XAttribute? autoAttribute = paragraphs[0].Element(OfficePackage.W + "pPr")?.Element(OfficePackage.W + "spacing")?.Attribute(OfficePackage.W + "beforeLines");
            // When a beforeLines attribute is present, it decides the result instead of
            // SpaceBefore: a value of "0" passes, and a non-numeric value fails.
            bool automatic = autoAttribute is null
                ? (double)paragraphFormat.SpaceBefore == 0
                : int.TryParse(autoAttribute.Value, out int autoValue) && autoValue == 0;
            // Automatic spacing before must also be off for the check to pass.
            bool removed = automatic && (int)paragraphFormat.SpaceBeforeAuto == 0;
            return new CheckResult(removed, label, "指定の段落の段落前の間隔を0にしてください。");
        }
    }
}
