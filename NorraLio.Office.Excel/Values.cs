/*
 * Checks a sheet's cell values against a JSON definition and returns a message for the first
 * mismatch, or null when everything matches. Compare reads the tolerance, abs and anyOrder
 * options. With anyOrder it first matches the range values without regard to order through
 * AnyOrder. It then checks expected coordinates in place through Expected and Same, and finally
 * checks the valueIn allowed list. Same compares one value according to its JSON kind, and Show
 * formats actual values for the messages.
 */
using System.Globalization;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>検証用 <c>expect</c> / <c>cells</c> からセル値を取り出し、実値と比較する。</summary>
internal static class Values {
    public static string? Compare(XlsxXml xml, string sheet, JsonElement def) {
        // The default tolerance of 1e-9 reaches every numeric comparison in Same, including the
        // unordered and valueIn checks.
        double tol = def.Get("tolerance")?.GetDouble() ?? 1e-9;
        bool abs = def.Bool("abs") ?? false;
        bool anyOrder = def.Bool("anyOrder") ?? false;
        if (anyOrder) {
            string? miss = AnyOrder(xml, sheet, def, tol);
            if (miss != null) {
                return miss;
            }
        }
        // With anyOrder the range values were already matched without order, so includeRange false
        // leaves only the cells/expect entries here; otherwise range values are checked cell by
        // cell in order.
        foreach ((string coord, JsonElement? expected) in Expected(def, includeRange: !anyOrder)) {
            // With abs only the actual value loses its sign, so "-3" matches an expected 3;
            // expected values are left as written.
            string actual = abs ? Abs(xml.Value(sheet, coord)) : xml.Value(sheet, coord);
            if (!Same(actual, expected, tol)) {
                return $"{coord} の値が違います（現在: {Show(actual)}）";
            }
        }
        // This check runs only when valuesRange is given, because range alone is not consulted
        // here. Each cell must equal at least one allowed value, and cells may repeat the same
        // allowed value.
        if (def.Get("valueIn") is JsonElement set) {
            string? r = def.Str("valuesRange");
            if (r != null) {
                List<JsonElement> allowed = set.EnumerateArray().ToList();
                foreach (string coord in CellRect.Parse(r).Cells()) {
                    string actual = abs ? Abs(xml.Value(sheet, coord)) : xml.Value(sheet, coord);
                    if (!allowed.Any(v => Same(actual, v, tol))) {
                        return $"{coord} の値が違います（現在: {Show(actual)}）";
                    }
                }
            }
        }
        return null;
    }

    /// <summary>値を比較・表示用の文字列にする。数値は 0.0000001 などの浮動小数ノイズを丸める
    /// （ノイズは数式の再計算・往復で常に出る。これを出すと「1 が違います（現在: 1）」と
    /// 見えて原因不明になる）。</summary>
    internal static string Show(string? v) {
        if (string.IsNullOrEmpty(v)) {
            return "空";
        }
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) {
            return v;
        }
        // For example, 0.99999999 rounds to "1", while 0.00001 rounds to "0" but is not zero, so
        // it falls back to G4 and shows "1E-05".
        string rounded = Math.Round(n, 4).ToString("0.####", CultureInfo.InvariantCulture);
        return rounded == "0" && n != 0 ? n.ToString("G4", CultureInfo.InvariantCulture) : rounded;
    }

    /// <summary>
    /// Null and non-numeric text pass through unchanged; "R" keeps the full precision for Same.
    /// </summary>
    private static string? Abs(string? v) =>
        v != null && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
            ? Math.Abs(n).ToString("R", CultureInfo.InvariantCulture)
            : v;

    private static string? AnyOrder(XlsxXml xml, string sheet, JsonElement def, double tol) {
        // valuesRange takes priority over range; with neither, the unordered check passes.
        string? range = def.Str("valuesRange") ?? def.Str("range");
        if (range == null) {
            return null;
        }
        List<string> pool = CellRect.Parse(range).Cells().ToList();
        List<JsonElement?> wanted = Expected(def, includeRange: true, rangeOnly: true).Select(x => x.Expected).ToList();
        List<string> actual = pool.Select(a => xml.Value(sheet, a)).ToList();
        foreach (JsonElement? w in wanted) {
            // Each expected value takes the first remaining actual value within tolerance, and
            // removing that value makes duplicates count. For example, expected [2,2] against
            // actual [2,3] fails on the second 2. Leftover actual cells are not reported.
            int i = actual.FindIndex(h => Same(h, w, tol));
            if (i < 0) {
                return $"{range} に {(w?.ToString() ?? "空")} がありません";
            }
            actual.RemoveAt(i);
        }
        return null;
    }
    /// <summary>期待値を列挙する。</summary>
    /// <param name="rangeOnly">並び順に依存しない比較（<c>anyOrder</c>）のために、
    /// 範囲内の期待値だけを返す。その比較で <c>cells</c>／<c>expect</c> まで同じ多重集合に混ぜると、
    /// 範囲外のセル（検証用セルなど）が比較の対象になり、範囲内で合っていても失敗する。</param>
    private static List<(string Coord, JsonElement? Expected)> Expected(JsonElement def, bool includeRange = true, bool rangeOnly = false) {
        List<(string, JsonElement?)> list = new();
        if (!rangeOnly) {
            foreach (string key in new[] { "cells", "expect" }) {
                if (def.Obj(key) is JsonElement obj) {
                    foreach (JsonProperty p in obj.EnumerateObject()) {
                        list.Add((p.Name, p.Value));
                    }
                }
            }
        }
        string? range = def.Str("valuesRange") ?? def.Str("range");
        if (range != null && includeRange) {
            List<string> cells = CellRect.Parse(range).Cells().ToList();
            if (def.Obj("sequence") is JsonElement seq) {
                // sequence takes precedence over values and yields start + step*i in the range's
                // cell order, so start 1 and step 2 gives 1, 3, 5.
                double start = seq.GetProperty("start").GetDouble(), step = seq.GetProperty("step").GetDouble();
                for (int i = 0; i < cells.Count; i++) {
                    // The number is written with the invariant culture and parsed back so that it
                    // becomes a Number element for Same.
                    list.Add((cells[i], JsonDocument.Parse((start + step * i).ToString(CultureInfo.InvariantCulture)).RootElement));
                }
            } else if (def.Get("values") is JsonElement vals && vals.ValueKind == JsonValueKind.Array) {
                int i = 0;
                foreach (JsonElement v in vals.EnumerateArray()) {
                    // Values beyond the range's cell count are dropped; if there are fewer values
                    // than cells, the trailing cells go unchecked.
                    if (i < cells.Count) {
                        list.Add((cells[i], v));
                    }
                    i++;
                }
            }
        }
        return list;
    }
    // -- 比較 ------------------------------------------------------------------

    /// <summary>期待値と実値を比較する（型で分岐）。</summary>
    public static bool Same(string? actual, JsonElement? expected, double tol = 1e-9) {
        // A missing or JSON null expectation matches only a null or empty actual value.
        if (expected is not JsonElement e || e.ValueKind == JsonValueKind.Null) {
            return string.IsNullOrEmpty(actual);
        }
        if (e.ValueKind == JsonValueKind.Number) {
            // An actual value that does not parse as a number fails.
            return actual != null && double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && Math.Abs(n - e.GetDouble()) <= tol;
        }
        if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) {
            // 数式の論理値は "1"／"0"、セルの値は "TRUE"／"FALSE"。どちらも同じ真偽として扱う。
            return actual == (e.GetBoolean() ? "1" : "0") ||
                (string.Equals(actual, e.GetBoolean().ToString(), StringComparison.OrdinalIgnoreCase));
        }
        // Strings match after trimming both sides, with case significant.
        return (actual ?? "").Trim() == (e.GetString() ?? "").Trim();
    }
}
