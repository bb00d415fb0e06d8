/*
 * Grading rules that read a saved workbook's XML, or an Office registry value, and turn it into a
 * verdict. Each XmlCheck subclass overrides Check, which returns null when the rule holds and a
 * message for the learner otherwise; required definition fields come through Req. RegistryCheck
 * instead implements ICheck directly: it reads a live registry value under the running Excel's
 * version. Its Result method can also rebuild the same verdict from a value read later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>シートがある（absent なら無い）か確認する。</summary>
internal sealed class SheetExistsCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        bool exists = xml.Sheet(sheet) is not null;
        // With absent set to true the test flips, and a sheet that is still present fails. A
        // missing or false absent falls through to the plain existence test.
        if (def.Bool("absent") == true) return exists ? $"シート「{sheet}」が残っています" : null;
        return exists ? null : $"シート「{sheet}」が見つかりません";
    }
}

/// <summary>シナリオの登録（名前・変化させるセルとその値）を確認する。</summary>
internal sealed class ScenariosCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var found = CheckHelpers.Sheet(xml, Req(def, "sheet")).Element(CheckHelpers.M + "scenarios")?.Elements(CheckHelpers.M + "scenario").ToList() ?? [];
        foreach (var want in def.GetProperty("scenarios").EnumerateArray())
        {
            string name = Req(want, "name");
            // Names match after CheckHelpers.Norm on both sides, and the first scenario that
            // matches is the one used.
            var scenario = found.FirstOrDefault(s => CheckHelpers.Norm((string?)s.Attribute("name") ?? "") == CheckHelpers.Norm(name));
            if (scenario is null) return $"シナリオ「{name}」がありません";
            // Cell references lose their dollar signs and are keyed case-insensitively, so $B$2 in
            // the file matches b2 in the definition.
            var inputs = scenario.Elements(CheckHelpers.M + "inputCells")
                .ToDictionary(c => ((string?)c.Attribute("r") ?? "").Replace("$", ""), c => (string?)c.Attribute("val"), StringComparer.OrdinalIgnoreCase);
            var cells = want.Obj("cells")?.EnumerateObject().ToList() ?? [];
            // The changing cells must be exactly the listed ones, each with its value.
            if (inputs.Count != cells.Count || cells.Any(c => !inputs.TryGetValue(c.Name.Replace("$", ""), out var v) || !Values.Same(v, c.Value, 1e-6)))
                return $"シナリオ「{name}」の変化させるセル・値が違います";
        }
        return null;
    }
}

/// <summary>ブックのマクロのコードを、文書のマクロと同じ規則（<see cref="VbaMacroCode"/>）で採点する。</summary>
internal sealed class VbaCheck : XmlCheck
{
    // The original workbook is not part of the grading context, so sameAs has no original macros.
    protected override string? Check(XlsxXml xml, JsonElement def)
        => VbaMacroCode.Evaluate(xml.VbaModules(), new Dictionary<string, string>(), def, "ブック");
}

/// <summary>Office のレジストリの設定値（key・name）が equals か確認する。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RegistryCheck : ICheck<ExcelGradeContext>
{
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        // A missing key or name throws instead of failing the check.
        string key = def.Str("key") ?? throw new ArgumentException("key がありません");
        string name = def.Str("name") ?? throw new ArgumentException("name がありません");
        return Result(OfficeRegistry.Read((string)ctx.App.Version, key, name), def, label);
    }

    /// <summary>読んだ値の判定。Excel を閉じた後の付け直し（ExcelRegistrySession.RefreshResults）も使う。</summary>
    internal static CheckResult Result(int? value, JsonElement def, string label)
    {
        // A null read never equals the wanted integer, so it fails, and the message shows it with
        // the default wording.
        var passed = value == def.Get("equals")!.Value.GetInt32();
        return new CheckResult(passed, label, passed ? null : $"設定が違います（現在: {value?.ToString() ?? "既定"}）");
    }
}

/// <summary>
/// 検索の結果：range の各セルが、同じ行の keys の値を table の先頭列で完全一致で探し、
/// column 列目（1 始まり）から取った値になっているか。見つからない値は #N/A。
/// </summary>
internal sealed class LookupValuesCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        CheckHelpers.Sheet(xml, sheet);
        string tableSheet = def.Str("tableSheet") ?? sheet;
        CheckHelpers.Sheet(xml, tableSheet);
        var cells = CellRect.Parse(Req(def, "range")).Cells().ToList();
        var keys = CellRect.Parse(Req(def, "keys")).Cells().ToList();
        // Keys pair with result cells by position, in the order Cells() yields them, so both
        // ranges must hold the same number of cells.
        if (keys.Count != cells.Count) throw new ArgumentException("keys と range の大きさが一致しません");
        var table = CellRect.Parse(Req(def, "table"));
        // column counts from the table's first column, so 1 is the key column itself.
        int column = def.GetProperty("column").GetInt32();
        for (int i = 0; i < cells.Count; i++)
        {
            string? key = xml.Value(sheet, keys[i]);
            // Rows are scanned top-down, and the first row whose first-column value matches the
            // key wins; the match is numeric, or else trimmed case-insensitive text.
            // FirstOrDefault gives 0 when nothing matches, which works as not-found because sheet
            // rows start at 1. For example, table A2:C10 with the key found in A5 gives row 5.
            int row = Enumerable.Range(table.R1, table.R2 - table.R1 + 1)
                .FirstOrDefault(r => Same(xml.Value(tableSheet, CellRect.ColName(table.C1) + r), key, StringComparison.OrdinalIgnoreCase));
            // A found key whose result cell is blank gives 0, as VLOOKUP, XLOOKUP and INDEX do.
            string? expected = row == 0 ? "#N/A" : xml.Value(tableSheet, CellRect.ColName(table.C1 + column - 1) + row) ?? "0";
            string? actual = xml.Value(sheet, cells[i]);
            // Results compare ordinally, so a text result or #N/A must match in case, while the
            // key lookup above ignores case.
            if (!Same(actual, expected, StringComparison.Ordinal))
                return $"{cells[i]} の値が違います（現在: {Values.Show(actual)}）";
        }
        return null;
    }

    // Numbers compare as numbers; anything else as trimmed text.
    private static bool Same(string? a, string? b, StringComparison text)
        => double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            ? Math.Abs(x - y) <= 1e-9
            : string.Equals((a ?? "").Trim(), (b ?? "").Trim(), text);
}

/// <summary>
/// 一般：range のセルが、値の入力・数式のどちらでもよく、エラーでない期待どおりの値になっているか
/// （値は excel.cells.values と同じキー）。
/// </summary>
internal sealed class GeneralCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        CheckHelpers.Sheet(xml, sheet);
        foreach (string addr in CellRect.Parse(Req(def, "range")).Cells())
        {
            // A blank cell fails first, and a cell of type e fails even if its text looks right,
            // so only filled, non-error cells reach Values.Compare.
            if (string.IsNullOrEmpty(xml.Value(sheet, addr))) return $"{addr} が入力されていません";
            if ((string?)xml.Cell(sheet, addr)?.Attribute("t") == "e") return $"{addr} がエラーになっています（{xml.Value(sheet, addr)}）";
        }
        return Values.Compare(xml, sheet, def);
    }
}
