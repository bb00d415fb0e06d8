/*
 * Checks that a worksheet range carries an icon-set conditional format whose thresholds and icons
 * match the JSON definition. Check gathers the sheet's iconSet rules that touch the "covers"
 * range. Compare then tests one rule's iconSet element against the optional "thresholds" and
 * "icons" lists, returning null on a match or a message.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

internal sealed class IconSetCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet");
        var ws = CheckHelpers.Sheet(xml, sheet);
        var covers = CheckRanges.Target(xml, def, "covers");
        // With exactRange true, a rule must also lie wholly inside covers, so a rule that spills
        // past the range is dropped here.
        var rules =
            CfRuleCheck.Rules(xml, ws)
                .Where(r =>
                    (string?)r.El.Attribute("type") == "iconSet"
                    && r.Rects.Any(a => CheckRanges.Overlaps(a, covers))
                    && (def.Bool("exactRange") != true || r.Rects.All(a => covers.Contains(a))))
                .ToList();
        if (rules.Count == 0) return Req(def, "covers") + " にアイコンセットが設定されていません";
        // Passes when the rules that Compare accepts together cover the whole range, so two
        // matching rules over adjacent halves count. Otherwise it reports the first mismatch
        // message, or a partial-coverage message when every overlapping rule matched.
        if (CellRect.Covers(rules.Where(r => Compare(r.El, def) == null).SelectMany(r => r.Rects).ToList(), covers))
            return null;
        return rules.Select(r => Compare(r.El, def)).FirstOrDefault(reason => reason != null)
            ?? "対象範囲の一部にアイコンセットが設定されていません";
    }

    private static string? Compare(XElement rule, JsonElement def)
    {
        var set = rule.Elements().First(x => x.Name.LocalName == "iconSet");
        var setName = (string?)set.Attribute("iconSet") ?? "3TrafficLights1";
        var reverse = CheckHelpers.Bool(set, "reverse", false);
        var cfvos = set.Elements().Where(x => x.Name.LocalName == "cfvo").ToList();
        var icons = set.Elements().Where(x => x.Name.LocalName == "cfIcon")
            .Select(x => (string?)x.Attribute("iconSet") + ":" + (string?)x.Attribute("iconId")).ToList();
        if (icons.Count == 0) // 省略時はアイコンセットの定義順
        {
            var n = cfvos.Count;
            // Without cfIcon elements, the icons are numbered from the cfvo count. With three
            // cfvos and reverse set, the list is set:2, set:1, set:0, so index 0 stays the bottom
            // icon.
            icons = Enumerable.Range(0, n).Select(i => $"{setName}:{(reverse ? n - 1 - i : i)}").ToList();
        }
        if (def.Get("thresholds") is { } th)
        {
            var list = th.EnumerateArray().ToList();
            // A rule with n icons has n cfvos, and the first is the floor, so the expected list
            // holds one fewer entry: three icons need two thresholds.
            if (cfvos.Count != list.Count + 1) return $"アイコンの数が違います（現在: {cfvos.Count} 個）";
            for (var i = 0; i < list.Count; i++)
            {
                var node = cfvos[i + 1]; // 1 個目は一番下になるしきい値で、しきい値の一覧には現れない
                var type = (string?)node.Attribute("type");
                // The value comes from val or else from an f child.
                var val = (string?)node.Attribute("val") ?? node.Elements().FirstOrDefault(x => x.Name.LocalName == "f")?.Value;
                var gte = CheckHelpers.Bool(node, "gte", true);
                if (list[i].Str("type") is { } et && et != type) return $"しきい値の種類が違います（現在: {type}）";
                if (list[i].Str("value") is { } ev && CheckHelpers.NormFormula(ev) != CheckHelpers.NormFormula(val))
                    return $"しきい値が違います（現在: {val}）";
                if (list[i].Bool("gte") is { } eg && eg != gte) return $"「以上」「より大きい」の指定が違います";
            }
        }
        if (def.Get("icons") is { } ic)
        {
            var list = ic.EnumerateArray().ToList();
            if (icons.Count != list.Count) return $"アイコンの数が違います（現在: {icons.Count} 個）";
            // Each expected entry is an array of accepted "set:id" strings, compared
            // case-insensitively.
            for (var i = 0; i < list.Count; i++)
                if (!list[i].EnumerateArray().Any(a => string.Equals(a.GetString(), icons[i], StringComparison.OrdinalIgnoreCase)))
                    return (i == 0 ? "一番下" : i == list.Count - 1 ? "一番上" : "まん中")
                        + "のアイコンが違います（現在: " + icons[i] + "）";
        }
        return null;
    }
}
