/*
 * Grades one hyperlink in a Word document against a JSON definition. A single range is resolved
 * from "target", and with "absent" set the check passes only if that range has no hyperlinks.
 * Otherwise it needs exactly one hyperlink whose span matches the range exactly. That link must
 * then equal "address" as an external URL, or point to an existing bookmark whose paragraph text
 * equals "heading".
 */
namespace NorraLio.Office.Documents;

using System.Collections.Generic;
using System.Text.Json;
using NorraLio.Core;

internal static partial class WordNavigationChecks
{
    internal sealed class HyperlinkCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx, JsonElement def, string label)
        {
            List<dynamic> rs = ctx.Ranges(def.Obj("target")!.Value);
            // Zero or several matching ranges both fail, so an ambiguous target never passes.
            if (rs.Count != 1)
            {
                return new CheckResult(false, label, "リンクを設定する文字列を確認してください。");
            }

            dynamic r = rs[0];

            if (def.Bool("absent") == true)
            {
                return new CheckResult((int)r.Hyperlinks.Count == 0, label, "指定の文字列は残して、ハイパーリンクだけを削除してください。");
            }

            if ((int)r.Hyperlinks.Count != 1)
            {
                return new CheckResult(false, label, "指定範囲にリンクが設定されていません。");
            }

            dynamic hlObj = r.Hyperlinks[1];
            dynamic hlRange = hlObj.Range;
            // For a single hyperlink field, the field's result range is compared, so the field
            // code does not widen the bounds.
            if ((int)hlRange.Fields.Count == 1 && (int)hlRange.Fields[1].Type == /*wdFieldHyperlink*/ 88)
            {
                hlRange = hlRange.Fields[1].Result;
            }

            // A link one character too long or short fails.
            if ((int)hlRange.Start != (int)r.Start || (int)hlRange.End != (int)r.End)
            {
                return new CheckResult(false, label, "リンクの設定範囲に過不足があります。");
            }

            string? address = def.Str("address");
            if (address is not null)
            {
                // A URL carrying any sub-address part fails even if the main address matches.
                bool ok = (string)hlObj.Address == address && string.IsNullOrEmpty((string)hlObj.SubAddress);
                return new CheckResult(ok, label, "リンク先のURLを確認してください。");
            }

            string sub = (string)hlObj.SubAddress;
            if (string.IsNullOrEmpty((string)hlObj.Address)
                && (bool)ctx.Document.Bookmarks.Exists(sub))
            {
                dynamic bmRange = ctx.Document.Bookmarks[sub].Range;
                // The bookmark's paragraph is used as the heading text, with the trailing
                // paragraph mark trimmed off.
                bmRange.Expand(/*wdParagraph*/ 4);
                string headingText = ((string)bmRange.Text).TrimEnd('\r');
                return new CheckResult(headingText == def.Str("heading"), label, "リンク先の見出しを確認してください。");
            }

            // Reached when the link has an external address, or names a bookmark that does not
            // exist.
            return new CheckResult(false, label, "同じ文書内の指定した見出しにリンクしてください。");
        }
    }
}
