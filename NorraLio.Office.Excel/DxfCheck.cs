/*
 * Compares a differential format (dxf) with a JSON format spec and produces a Japanese description
 * of the first difference. Compare checks bold, the optional bold-and-fill-only restriction, font
 * colour and fill colour in that order, and returns at the first failure. ColorNg compares one
 * colour element, and Describe turns a colour into readable text using the standard-colour and
 * theme-role tables. Elements are matched by local name, so both main-namespace and x14 dxf
 * elements work.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Excel;

internal static class DxfCheck
{
    // 標準の色の名前と、テーマの色の役割（テーマ番号の順）
    private static readonly Dictionary<string, string> StandardColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C00000"] = "濃い赤", ["FF0000"] = "赤", ["FFC000"] = "オレンジ", ["FFFF00"] = "黄", ["92D050"] = "薄い緑",
        ["00B050"] = "緑", ["00B0F0"] = "薄い青", ["0070C0"] = "青", ["002060"] = "濃い青", ["7030A0"] = "紫",
    };
    /// <summary>
    /// Describe indexes this array by the theme attribute; values outside 0–9 fall back to a
    /// numbered label.
    /// </summary>
    private static readonly string[] ThemeRoles =
        ["背景1", "テキスト1", "背景2", "テキスト2", "アクセント1", "アクセント2", "アクセント3", "アクセント4", "アクセント5", "アクセント6"];

    /// <summary>差分様式（dxf）を指定の書式（JSON）と比べる。一致なら null、不一致なら説明。</summary>
    public static string? Compare(XElement? dxf, JsonElement fmt)
    {
        // 要素は名前空間を問わず local name で探す
        XElement? font = dxf?.Elements().FirstOrDefault(x => x.Name.LocalName == "font");
        XElement? fill = dxf?.Elements().FirstOrDefault(x => x.Name.LocalName == "fill");
        if (fmt.Bool("bold") is { } b)
        {
            XElement? fb = font?.Elements().FirstOrDefault(x => x.Name.LocalName == "b");
            // A b element without val counts as bold; no b element counts as not bold.
            bool have = fb != null && CheckHelpers.Bool(fb, "val", true);
            if (b != have) return b ? "太字になっていません" : "太字になっています";
        }
        // The font may contain only b and an i that is switched off; a font colour, or any dxf
        // child other than font and fill, fails this check.
        if (fmt.Bool("onlyBoldAndFill") == true &&
            (font?.Elements().Any(e => e.Name.LocalName != "b" && (e.Name.LocalName != "i" || CheckHelpers.Bool(e, "val", true))) == true
                || dxf?.Elements().Any(e => e.Name.LocalName is not ("font" or "fill")) == true))
            return "太字と塗りつぶし以外の書式が変更されています";
        if (fmt.Obj("fontColor") is { } fc
            && ColorNg(font?.Elements().FirstOrDefault(x => x.Name.LocalName == "color"), fc, "文字の色") is { } fontNg)
            return fontNg;
        if (fmt.Obj("fill") is { } fl)
        {
            XElement? pf = fill?.Elements().FirstOrDefault(x => x.Name.LocalName == "patternFill");
            // The fill colour is read from bgColor, falling back to fgColor.
            if (ColorNg(pf?.Elements().FirstOrDefault(x => x.Name.LocalName == "bgColor")
                ?? pf?.Elements().FirstOrDefault(x => x.Name.LocalName == "fgColor"), fl, "塗りつぶしの色") is { } fillNg)
                return fillNg;
        }
        return null;
    }

    private static string? ColorNg(XElement? c, JsonElement want, string what)
    {
        if (c == null) return what + "が設定されていません";
        if (want.Str("rgb") is { } rgb)
        {
            string have = (string?)c.Attribute("rgb") ?? "";
            // EndsWith lets an eight-digit ARGB value such as FFFF0000 match a spec of FF0000,
            // ignoring case.
            if (!have.EndsWith(rgb, StringComparison.OrdinalIgnoreCase)) return $"{what}が違います（現在: {Describe(c)}）";
        }
        if (want.Get("theme") is { } th)
        {
            // When both rgb and theme are given, both must match. A missing or unparsable tint
            // counts as 0, and tints within 0.01 are equal, so 0.399 matches 0.4.
            if ((int?)c.Attribute("theme") != th.GetInt32()) return $"{what}が違います（現在: {Describe(c)}）";
            double tint = double.TryParse((string?)c.Attribute("tint"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t) ? t : 0;
            if (Math.Abs(tint - (want.Get("tint") is { } w ? w.GetDouble() : 0)) > 0.01)
                return $"{what}の明るさが違います（現在: {Describe(c)}）";
        }
        return null;
    }

    /// <summary>色を説明の文章にする。</summary>
    internal static string Describe(XElement c)
    {
        if ((string?)c.Attribute("rgb") is { } rgb)
        {
            // Drops the first two characters of an eight-character ARGB value before the name
            // lookup.
            string hex = rgb.Length == 8 ? rgb[2..] : rgb;
            return StandardColors.TryGetValue(hex, out string? name) ? $"標準の色の「{name}」（#{hex}）" : $"#{hex}";
        }
        if ((int?)c.Attribute("theme") is { } th)
        {
            string role = th >= 0 && th < ThemeRoles.Length ? ThemeRoles[th] : $"テーマの色 {th}";
            double tint = double.TryParse((string?)c.Attribute("tint"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t) ? t : 0;
            // A negative tint such as -0.25 darkens the colour and is shown as 黒+基本色25%; 0.4 is
            // shown as 白+基本色40%.
            string shade = Math.Abs(tint) < 0.01 ? "" : tint < 0 ? $"、黒+基本色{Math.Round(-tint * 100)}%" : $"、白+基本色{Math.Round(tint * 100)}%";
            return $"テーマの色の「{role}{shade}」";
        }
        // A colour with neither rgb nor theme is shown as 自動.
        return "自動";
    }
}
