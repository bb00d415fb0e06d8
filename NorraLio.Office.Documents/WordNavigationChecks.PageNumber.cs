/*
 * Checks through Word COM interop that each section numbers its pages only in the footer, in tilde
 * style. Sections are tested in turn and the first broken rule returns its message. A pass needs
 * every section to pass, so a document with no sections also passes.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;


namespace NorraLio.Office.Documents;

#pragma warning disable CS1591 // XML documentation
internal static partial class WordNavigationChecks
{
    /// <summary>
    /// ページ番号の挿入位置の確認
    /// </summary>
    internal sealed class PageNumberCheck : ICheck<WordGradeContext>
    {
        private const int WdFieldPage = 33;
        private const int WdAlignParagraphCenter = 1;

        /// <inheritdoc cref="ICheck{WordGradeContext}.Run"/> 
        public CheckResult Run(WordGradeContext ctx, JsonElement def, string label)
        {
            for (int i = 1; i <= (int) ctx.Document.Sections.Count; i++)
            {
                // Indices 1 to 3 cover Word's primary, first-page and even-page headers, so a page
                // field in any of them fails.
                for (int h = 1; h <= 3; h++)
                {
                    var fields = ctx.Document.Sections[i].Headers[h].Range.Fields;

                    for (int f = 1; f <= (int) fields.Count; f++)
                    {
                        if ((int) fields[f].Type == WdFieldPage)
                        {
                            return new CheckResult(false, label, "ページ番号は上部ではなく下部に挿入してください。");
                        }
                    }
                }

                dynamic footer = ctx.Document.Sections[i].Footers[1].Range;

                // Only the primary footer is checked, and a second field there fails even if it is
                // another page field.
                if ((int) footer.Fields.Count != 1 || (int) footer.Fields[1].Type != WdFieldPage)
                {
                    return new CheckResult(false, label, "ページ下部にページ番号のフィールドを挿入してください。");
                }

                // Word ends range text with a paragraph mark, so '~ 5 ~\r' trims to a match.
                if (!Regex.IsMatch(((string) footer.Text).TrimEnd('\r'), @"^~ [0-9]+ ~$")
                    || (int) footer.Paragraphs[1].Alignment != WdAlignParagraphCenter)
                {
                    return new CheckResult(false, label, "ページ番号「チルダ」の文字列・中央揃えを確認してください。");
                }

                dynamic pageResult = footer.Fields[1].Result;

                // The size is compared within 0.01 to allow for floating-point values near 14.
                if (Math.Abs((double) pageResult.Font.Size - 14d) > 0.01)
                {
                    return new CheckResult(false, label, "組み込みのページ番号「チルダ」の書式を確認してください。");
                }
            }

            return new CheckResult(true, label, null);
        }
    }
}
#pragma warning restore CS1591
