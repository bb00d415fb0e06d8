/*
 * Grades the page background by reading the background element of word/document.xml against the
 * task data. Evaluate returns null on a pass or a message, and Run turns that into a result.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordPageColorCheck : ICheck<WordGradeContext> {
    internal const string Type = "word.pageColor";

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) =>
        WordResultChecks.Result(Evaluate(ctx.Xml, d), label);

    internal static string? Evaluate(OfficePackage xml, JsonElement d) {
        var background = xml.Part("word/document.xml")?.Root?.Element(WordXml.W + "background");
        var value = (string?)background?.Attribute(WordXml.W + "color");
        // A missing element, missing color, or "auto" means no page color was set.
        if (background == null || value is null or "auto") {
            return "ページの色が設定されていません。";
        }
        // The theme path requires a matching name and tint and rejects any shade, the reverse of
        // the border check.
        if ((string?)background.Attribute(WordXml.W + "themeColor") is { } themeColor) {
            if (!string.Equals(themeColor, d.Str("themeColor"), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals((string?)background.Attribute(WordXml.W + "themeTint"), d.Str("themeTint"), StringComparison.OrdinalIgnoreCase) ||
                background.Attribute(WordXml.W + "themeShade") != null) {
                return "ページの色が問題の指定と異なります。〈テーマの色〉から指定の色を選んでください。";
            }
            return null;
        }
        // Otherwise the plain color must match a "hex" entry case-insensitively.
        var allowed = d.Get("hex")?.EnumerateArray().Any(
            e => string.Equals(e.GetString(), value, StringComparison.OrdinalIgnoreCase)) == true;
        return allowed ? null : "ページの色が問題の指定と異なります。〈テーマの色〉から指定の色を選んでください。";
    }
}
