/*
 * Gathers data validation rules from the sheet's standard dataValidations element and from x14
 * extension elements, then keeps the rules whose rectangles intersect the target range. The check
 * passes when the rules that meet every defined condition together cover the target. When
 * exactRange is set, a rule also counts only if every one of its rectangles lies inside the
 * target. On failure it returns the first reason given by an overlapping rule, or a wrong-range
 * message if none gave a reason.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>データの入力規則。 見本に同じ条件の規則を含むこと（範囲が違ってよい: exactRange 指定時は許容セルより広い規則を失格）。既定設定の変更も検出。</summary>
internal sealed class ValidationCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet");
        var el = CheckHelpers.Sheet(xml, sheet);
        var target = CellRect.Parse(Req(def, "range"));
        var dvs = new List<Dv>();
        // Standard rules keep their range in the sqref attribute and their formulas as child
        // element text.
        foreach (var d in (el.Element(CheckHelpers.M + "dataValidations")?.Elements(CheckHelpers.M + "dataValidation") ?? []))
            dvs.Add(new Dv(CellRect.ParseMany((string?)d.Attribute("sqref") ?? ""), d,
                d.Element(CheckHelpers.M + "formula1")?.Value, d.Element(CheckHelpers.M + "formula2")?.Value));
        // Extension rules keep sqref and each formula in xm child elements instead.
        foreach (var d in el.Descendants(CheckHelpers.X14 + "dataValidation"))
            dvs.Add(new Dv(CellRect.ParseMany(d.Element(CheckHelpers.XM + "sqref")?.Value ?? ""), d,
                d.Element(CheckHelpers.X14 + "formula1")?.Element(CheckHelpers.XM + "f")?.Value, d.Element(CheckHelpers.X14 + "formula2")?.Element(CheckHelpers.XM + "f")?.Value));
        // 重なる規則（矩形の交差で判定。ダブルクォート付きシート名等の表記差に依存しない）
        var overlapping = dvs.Where(d => d.Rects.Any(r => CheckRanges.Overlaps(r, target))).ToList();
        // 許容セル全体を覆うだけの規則があれば合格（見本にダミーの規則が残っていても失格としない）
        if (!CellRect.Covers(overlapping.Where(d => Compare(d, def) == null
            && (def.Bool("exactRange") != true || d.Rects.All(target.Contains))).SelectMany(d => d.Rects).ToList(), target))
        {
            // A null reason means every overlapping rule met the conditions, or none overlapped,
            // so the failure lies in coverage or in exactRange.
            var reason = overlapping.Select(d => Compare(d, def)).FirstOrDefault(reason => reason != null);
            if (reason == null) return $"{Req(def, "range")} の入力規則の適用先が違います";
            return reason;
        }
        return null;
    }

    /// <summary>重なる規則1件との比較。理由文字列（null=一致）。exactRange は呼び出し側で別扱い</summary>
    private static string? Compare(Dv d, JsonElement def)
    {
        var dv = d.El;
        // 条件・メッセージ引数（定義にない項目は判定しない）
        var type = (string?)dv.Attribute("type") ?? "none";
        var dvType = def.Str("dvType");
        if (dvType != null && dvType != type) return $"入力値の種類が違います（現在: {TypeJa(type)}）";
        // In the file format, showDropDown set to true hides the in-cell arrow, so a rule fails
        // when the flag equals the expected dropdown value.
        if (def.Bool("dropdown") is { } dd && dd == CheckHelpers.Bool(dv, "showDropDown", false)) return "ドロップダウンリストの表示設定が違います";
        // A missing operator is treated as "between".
        var op = (string?)dv.Attribute("operator") ?? "between";
        var opExpected = def.Str("operator");
        if (opExpected != null && opExpected != op) return $"条件（{op}）が違います";
        if (type == "list")
        {
            var src = d.F1;
            if (src != null)
            {
                // シート名接頭辞を除いたセル参照が相対参照だと選択範囲の左上起点として解釈されるため
                // 適用先がずれていく。絶対参照 $A$1 でなければ不合格（見本のリスト参照が相対参照でだまされない）
                var unqualified = Regex.Replace(src, @"(?:'(?:[^']|'')*'|[^!]+)!", "");
                // Captures whether each column and row part has a dollar sign, for example "$A$1"
                // or "A1". The lookbehind skips letters that belong to a longer name.
                var refs = Regex.Matches(unqualified, @"(?<![A-Za-z0-9_])(?<col>\$?)[A-Za-z]{1,3}(?<row>\$?)[1-9]\d*");
                // 単一セルの規則は相対参照でもずれない。適用先が 2 行（列）以上にわたる規則のみ対象
                bool rowsMove = d.Rects.SelectMany(r => new[] { r.R1, r.R2 }).Distinct().Skip(1).Any();
                bool colsMove = d.Rects.SelectMany(r => new[] { r.C1, r.C2 }).Distinct().Skip(1).Any();
                if (refs.Any(r => (rowsMove && r.Groups["row"].Value != "$")
                    || (colsMove && r.Groups["col"].Value != "$")))
                    return "リストの参照先が相対参照のため、選択するセルによってずれます";
            }
        }
        // Dollar signs are removed before comparing, so A1 and $A$1 count as equal here. Absolute
        // references are enforced only by the list check above.
        if (def.Str("formula1") is { } f1 && CheckHelpers.NormFormula(f1).Replace("$", "") != CheckHelpers.NormFormula(d.F1).Replace("$", "")) return $"値（{d.F1 ?? "なし"}）が違います";
        if (def.Str("formula2") is { } f2 && CheckHelpers.NormFormula(f2).Replace("$", "") != CheckHelpers.NormFormula(d.F2).Replace("$", "")) return $"値（{d.F2 ?? "なし"}）が違います";
        // 既定属性（明示しない変更を拒む）
        foreach (var a in new[] { "allowBlank", "showInputMessage" })
            if (def.Bool(a) is { } v && CheckHelpers.Bool(dv, a, false) != v) return "入力規則の既定の設定が変更されています";
        foreach (var a in new[] { "promptTitle", "prompt" })
            if (def.Str(a) is { } expected && CheckHelpers.Norm((string?)dv.Attribute(a)) != CheckHelpers.Norm(expected)) return "指示のない入力時メッセージが設定されています";
        // A missing errorStyle is treated as "stop".
        var errorStyle = (string?)dv.Attribute("errorStyle") ?? "stop";
        if (def.Str("errorStyle") is { } es && es != errorStyle) return $"エラーメッセージのスタイルが違います（現在: {errorStyle}）";
        if (def.Str("errorTitle") is { } et && CheckHelpers.Norm(et) != CheckHelpers.Norm((string?)dv.Attribute("errorTitle"))) return $"エラーメッセージのタイトルが違います（現在: {(string?)dv.Attribute("errorTitle") ?? "なし"}）";
        if (def.Str("error") is { } ee)
        {
            // An expected error text also requires showErrorMessage to be on, and a missing
            // attribute counts as off.
            if (!CheckHelpers.Bool(dv, "showErrorMessage", false)) return "エラーメッセージが表示されない設定です";
            if (CheckHelpers.Norm(ee) != CheckHelpers.Norm((string?)dv.Attribute("error"))) return $"エラーメッセージが違います（現在: {(string?)dv.Attribute("error") ?? "なし"}）";
        }
        // A missing imeMode is treated as "noControl".
        if (def.Str("imeMode") is { } ime && ime != ((string?)dv.Attribute("imeMode") ?? "noControl")) return $"日本語入力の設定が違います（現在: {(string?)dv.Attribute("imeMode") ?? "コントロールなし"}）";
        return null;
    }

    /// <summary>
    /// Any unknown type, including "none", is shown as "all values".
    /// </summary>
    private static string TypeJa(string t) => t switch
    {
        "whole" => "整数",
        "decimal" => "小数点数",
        "list" => "リスト",
        "date" => "日付",
        "time" => "時刻",
        "textLength" => "文字列（長さ指定）",
        "custom" => "ユーザー設定",
        _ => "すべての値",
    };

    /// <summary>
    /// Holds the rule's rectangles parsed from sqref, its source element, and the text of formula1
    /// and formula2.
    /// </summary>
    private sealed record Dv(List<CellRect> Rects, XElement El, string? F1, string? F2);
}
