/*
 * Grades whether every section's four page borders use a color the task data allows. Run reads
 * each border color from the document object first, and a non-negative value must appear in the
 * "rgb" list. Any other value falls back to the saved XML. There, the section property elements
 * are collected once, on first need, and paired one-to-one with the sections, and XmlColorError
 * checks the matching pgBorders side. The first failing border ends the check with a mismatch
 * message.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordPageBorderColorCheck : ICheck<WordGradeContext> {
    internal const string Type = "word.pageBorderColor";

    /// <summary>
    /// Pairs each index passed to Borders with the pgBorders child name for the same side, so both
    /// paths check the same edge.
    /// </summary>
    private static readonly (int index, string side)[] Sides =
    {
        (-1, "top"),
        (-2, "left"),
        (-3, "bottom"),
        (-4, "right"),
    };

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) {
        // A missing "rgb" entry yields an empty set, so any non-negative color then fails.
        var allowed = d.Get("rgb")?.EnumerateArray().Select(e => e.GetInt32()).ToHashSet() ?? [];
        int count = ctx.Document.Sections.Count;
        List<System.Xml.Linq.XElement>? xmlSections = null;

        // Sections is indexed from 1 and xmlSections from 0, hence the i - 1 below.
        for (int i = 1; i <= count; i++) {
            foreach (var (index, side) in Sides) {
                int rgb = ctx.Document.Sections[i].Borders[index].Color;
                if (rgb >= 0) {
                    if (!allowed.Contains(rgb)) {
                        return new CheckResult(false, label, "ページ罫線の色が問題の指定と異なります。");
                    }
                    continue;
                }

                xmlSections ??= SectionProperties(ctx.Xml);
                // Without a one-to-one match the section-to-XML pairing would be a guess, so the
                // check throws.
                if (xmlSections.Count != count) {
                    throw new InvalidDataException("セクションとページ罫線の保存情報の対応を確認できません。");
                }
                var border = xmlSections[i - 1].Element(WordXml.W + "pgBorders")?.Element(WordXml.W + side);
                var message = XmlColorError(border, d);
                if (message != null) {
                    return new CheckResult(false, label, message);
                }
            }
        }
        return new CheckResult(true, label);
    }

    /// <summary>
    /// Skips sectPr elements nested in sectPrChange, which hold prior tracked-revision values
    /// rather than current settings.
    /// </summary>
    internal static List<System.Xml.Linq.XElement> SectionProperties(OfficePackage xml) =>
        WordXml.Body(xml).Descendants(WordXml.W + "sectPr")
            .Where(s => !s.Ancestors(WordXml.W + "sectPrChange").Any())
            .ToList();

    internal static string? XmlColorError(System.Xml.Linq.XElement? border, JsonElement d) {
        // A missing element, a missing val, or "none"/"nil" counts as no border.
        if (border == null || (string?)border.Attribute(WordXml.W + "val") is null or "none" or "nil") {
            return "ページ罫線が設定されていません。";
        }
        // A theme color wins over the plain color attribute: the theme name and shade must match
        // the task data, and any tint fails.
        if ((string?)border.Attribute(WordXml.W + "themeColor") is { } themeColor) {
            var shade = (string?)border.Attribute(WordXml.W + "themeShade");
            var tint = (string?)border.Attribute(WordXml.W + "themeTint");
            if (!string.Equals(themeColor, d.Str("themeColor"), StringComparison.OrdinalIgnoreCase) ||
                tint != null ||
                !string.Equals(shade, d.Str("themeShade"), StringComparison.OrdinalIgnoreCase)) {
                return "ページ罫線の色が問題の指定と異なります。";
            }
            return null;
        }
        var value = (string?)border.Attribute(WordXml.W + "color");
        // Hex values compare case-insensitively, and a missing "hex" list rejects every color.
        var allowed = d.Get("hex")?.EnumerateArray().Any(
            e => string.Equals(e.GetString(), value, StringComparison.OrdinalIgnoreCase)) == true;
        return allowed ? null : "ページ罫線の色が問題の指定と異なります。";
    }
}
