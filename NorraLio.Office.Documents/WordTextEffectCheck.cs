/*
 * Grades a Word package against a JSON description of a text effect that should be on exactly one
 * paragraph, returning the first Japanese message found or null when everything matches. Run
 * passes the original package only when the description has "outside" fragments. Evaluate first
 * checks every text run of the target paragraph for colour, shadow and outline. Only if the target
 * passes does it check that the paragraphs named by the fragments still carry the same effects as
 * in the original.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

sealed class WordTextEffectCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.textEffect";
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) =>
        WordResultChecks.Result(Evaluate(ctx.Xml, d, d.Get("outside") is {} ? WordResultChecks.Original(ctx) : null), label);

    internal static string? Evaluate(OfficePackage xml, JsonElement d, OfficePackage? start = null) =>
        TargetError(xml, d) ?? OutsideError(xml, d, start);

    internal static string? OutsideError(OfficePackage xml, JsonElement d, OfficePackage? start)
    {
        if (d.Get("outside") is not {} outside) return null;
        // Run supplies the original whenever "outside" exists, so this only fires on a direct call
        // that omits it.
        if (start is null) throw new InvalidOperationException("範囲外を比べる開始ファイルがありません。");
        // 他の段落にも文字の効果が付いていたら、指定より広い範囲に設定されている
        foreach (var fragment in outside.EnumerateArray().Select(x => x.GetString()!))
        {
            var source = WordXml.Paragraphs(start).Where(p => WordXml.Text(p).Contains(fragment, StringComparison.Ordinal)).ToList();
            // A fragment that is ambiguous in the original is a fault in the description, so it
            // throws instead of returning a grading message.
            if (source.Count != 1) throw new InvalidDataException("範囲外の代表の段落が開始ファイルで1つに決まりません: " + fragment);
            var actual = WordXml.Paragraphs(xml).Where(p => WordXml.Text(p).Contains(fragment, StringComparison.Ordinal)).ToList();
            // A fragment matching zero or several paragraphs in the graded file is skipped. Only a
            // single match is compared with its original paragraph.
            if (actual.Count == 1 && !Effects(actual[0]).SetEquals(Effects(source[0])))
                return "指定された段落の外にも文字の効果が設定されています。指定された段落だけに設定してください。";
        }
        return null;
    }

    /// <summary>
    /// Each run becomes the ordinally sorted, concatenated local names of its w14 properties, so a
    /// run with shadow and textOutline gives "shadowtextOutline" and a run without rPr gives "".
    /// The set collapses runs with identical signatures.
    /// </summary>
    static HashSet<string> Effects(XElement paragraph) =>
        WordXml.TextRuns(paragraph).Select(run => string.Concat((run.Element(WordXml.W + "rPr")?.Elements() ?? [])
            .Where(e => e.Name.Namespace == WordXml.W14).OrderBy(e => e.Name.LocalName, StringComparer.Ordinal).Select(e => e.Name.LocalName))).ToHashSet(StringComparer.Ordinal);

    static string? TargetError(OfficePackage xml, JsonElement d)
    {
        var matches = WordXml.ParagraphsWithText(xml, d.Str("paragraph"));
        // Zero matches and several matches both count as not found.
        if (matches.Count != 1) return "指定の段落が見つかりません。段落の文字は書き換えないでください。";
        var runs = WordXml.TextRuns(matches[0]);
        if (runs.Count == 0) return "指定の段落が見つかりません。";
        foreach (var run in runs)
        {
            var rPr = run.Element(WordXml.W + "rPr");
            // Colour is checked only when "text1" is requested; other values are ignored.
            if (d.Str("color") == "text1" && !IsText1(rPr))
                return "文字の色が指定の効果と異なります。段落全体を選択して、指定の文字の効果を選んでください。";
            if (d.Obj("shadow") is {} shadow)
                if (ShadowError(rPr?.Element(WordXml.W14 + "shadow"), shadow) is {} problem) return problem;
            if (d.Str("outline") is {} outline)
                if (OutlineError(rPr?.Element(WordXml.W14 + "textOutline"), outline) is {} problem) return problem;
        }
        return null;
    }

    static bool IsText1(XElement? rPr)
    {
        var color = rPr?.Element(WordXml.W + "color");
        var theme = (string?)color?.Attribute(WordXml.W + "themeColor");
        var val = (string?)color?.Attribute(WordXml.W + "val");
        // A w:color element takes precedence, and textFill is then not consulted. Any tint or
        // shade disqualifies it.
        if (color is not null)
            return color.Attribute(WordXml.W + "themeTint") is null && color.Attribute(WordXml.W + "themeShade") is null
                && (theme == "text1" || (theme is null && string.Equals(val, "000000", StringComparison.OrdinalIgnoreCase)));
        // Without w:color, a w14 solid fill of scheme tx1 or RGB 000000 also counts as text1.
        var fill = rPr?.Element(WordXml.W14 + "textFill")?.Element(WordXml.W14 + "solidFill");
        return (string?)fill?.Element(WordXml.W14 + "schemeClr")?.Attribute(WordXml.W14 + "val") == "tx1"
            || string.Equals((string?)fill?.Element(WordXml.W14 + "srgbClr")?.Attribute(WordXml.W14 + "val"), "000000", StringComparison.OrdinalIgnoreCase);
    }

    static string? ShadowError(XElement? shadow, JsonElement expected)
    {
        if (shadow is null) return "影が設定されていません。段落全体に、指定の効果を選んでください。";
        // Missing attributes fall back to their defaults: 100000 for the sx and sy scales, 0 for
        // everything else.
        static long Value(string name, XElement shadow) => shadow.Long(WordXml.W14 + name) ?? (name is "sx" or "sy" ? 100000 : 0);
        // The direction difference is reduced modulo a full turn (21600000) and the shorter arc
        // must be within 60000. For example, an actual 21590000 against an expected 0 gives an arc
        // of 10000, which passes.
        if (expected.Get("dir") is {} dir && Math.Abs(((Value("dir", shadow) - dir.GetInt64()) % 21600000 + 21600000) % 21600000) is var dirRaw
            && Math.Min(dirRaw, 21600000 - dirRaw) > 60000)
            return "影の種類・向きが指定と異なります。段落全体に、指定の効果を選んでください。";
        foreach (var name in new[] { "blurRad", "dist" })
            if (expected.Get(name) is {} number && Value(name, shadow) != number.GetInt64())
                return "影の種類・向きが指定と異なります。段落全体に、指定の効果を選んでください。";
        if (expected.Str("algn") is {} align && (string?)shadow.Attribute(WordXml.W14 + "algn") != align)
            return "影の種類・向きが指定と異なります。段落全体に、指定の効果を選んでください。";
        // The offset flag needs a positive distance with no scaling or skew.
        if ((expected.Bool("offset") ?? false) && (Value("dist", shadow) <= 0 || Value("sx", shadow) != 100000 || Value("sy", shadow) != 100000 || Value("kx", shadow) != 0 || Value("ky", shadow) != 0))
            return "影の種類・向きが指定と異なります。段落全体に、指定の効果を選んでください。";
        if (expected.Str("scheme") is {} scheme && (string?)shadow.Element(WordXml.W14 + "schemeClr")?.Attribute(WordXml.W14 + "val") != scheme)
            return "影の種類・向きが指定と異なります。段落全体に、指定の効果を選んでください。";
        return null;
    }

    static string? OutlineError(XElement? outline, string expected)
    {
        // A missing outline element and an explicit noFill both mean no outline.
        var noFill = outline is null || outline.Element(WordXml.W14 + "noFill") is not null;
        if (expected == "none") return noFill ? null : "指定の効果には文字の輪郭はありません。別の効果を選んでいないか確認してください。";
        var color = (string?)outline?.Element(WordXml.W14 + "solidFill")?.Element(WordXml.W14 + "srgbClr")?.Attribute(WordXml.W14 + "val");
        // Only an sRGB solid fill can match. A scheme colour yields null here and fails, while hex
        // case is ignored.
        return noFill || !string.Equals(color, expected, StringComparison.OrdinalIgnoreCase)
            ? "文字の輪郭の色が指定と異なります。〈標準の色〉から指定の色を選んでください。" : null;
    }
}
