/*
 * Grading checks that read a workbook's XML. Each XmlCheck subclass takes its parameters from a
 * JSON definition and inspects cell values or chart parts through XlsxXml. It returns null when
 * the check passes, or a message telling the learner what to recheck. CheckRanges supplies a
 * rectangle overlap test and a target-range lookup that can shorten a range to its last filled
 * row. RowsCheck matches expected records to rows in any order, ScenarioReportCheck searches
 * report sheets by name prefix, and HistogramCheck looks for a single-series histogram chart whose
 * source and binning match.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

internal static class CheckRanges
{
    /// <summary>
    /// Bounds are inclusive on both axes, so rectangles sharing one edge cell count as overlapping;
    /// for example, columns 1–3 and 3–5 overlap.
    /// </summary>
    internal static bool Overlaps(CellRect a, CellRect b)
        => a.C1 <= b.C2 && b.C1 <= a.C2 && a.R1 <= b.R2 && b.R1 <= a.R2;

    /// <summary>現在の判定対象。固定長の行列は指定どおり、最終データ行の列が指定されていればその列の最後のデータ行まで。</summary>
    internal static CellRect Target(XlsxXml xml, JsonElement def, string property)
    {
        CellRect range = CellRect.Parse(def.Str(property));
        // Without lastDataRowColumn, the parsed range is returned as is and the "sheet" property
        // is not read.
        if (def.Str("lastDataRowColumn") is not string column)
        {
            return range;
        }
        string sheet = def.Str("sheet")!;
        // The range ends at the highest used row at or below R1 whose cell in the given column is
        // non-empty, and R1-1 stands for none found. Example: with R1=2 and column B filled in
        // rows 2, 3 and 5, last is 5, so a gap at row 4 does not cut the range short.
        int last = xml.UsedRows(sheet).Where(r => r >= range.R1 && !string.IsNullOrEmpty(xml.Value(sheet, column + r))).DefaultIfEmpty(range.R1 - 1).Max();
        if (last < range.R1)
        {
            throw new CheckFailed("対象のデータがありません");
        }
        return new CellRect(range.C1, range.R1, range.C2, last);
    }
}

/// <summary>指定レコードが、消すレコードを除いたレコード全体と一致するか確認する。</summary>
internal sealed class RowsCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        CellRect range = CellRect.Parse(Req(def, "range"));
        // Each record is a JSON array holding one expected value per range column.
        var records = def.GetProperty("records").EnumerateArray().Select(r => r.EnumerateArray().ToList()).ToList();
        if (records.Count != range.R2 - range.R1 + 1 || records.Any(r => r.Count != range.C2 - range.C1 + 1))
        {
            throw new ArgumentException("records と range の大きさが一致しません");
        }
        // Each matched row is removed from this list, so two identical records need two identical
        // rows.
        var rows = Enumerable.Range(range.R1, range.R2 - range.R1 + 1).ToList();
        foreach (var row in records)
        {
            // A record matches a row only when every column agrees within 1e-9, and the first
            // remaining matching row is taken, so rows may appear in any order.
            int at = rows.FindIndex(actual => row.Select((value, i) => Values.Same(xml.Value(sheet, CellRect.ColName(range.C1 + i) + actual), value, 1e-9)).All(ok => ok));
            if (at < 0)
            {
                return "削除後のレコードが違います。IDだけでなく、同じ行のデータと残す日付も確認してください";
            }
            rows.RemoveAt(at);
        }
        // The optional "empty" range lists cells that must all be blank, such as the place a
        // deleted record used to occupy.
        if (def.Str("empty") is string cells)
        {
            foreach (string a in CellRect.Parse(cells).Cells())
            {
                if (!string.IsNullOrEmpty(xml.Value(sheet, a)))
                {
                    return "削除すべきレコードのデータが残っています";
                }
            }
        }
        return null;
    }
}

/// <summary>シナリオ情報レポートの変化させたセル・結果のセルと比較値。</summary>
internal sealed class ScenarioReportCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        // Every sheet whose name starts with the given prefix is tried, and the check passes as
        // soon as one sheet meets all conditions.
        foreach (string name in xml.Workbook.Descendants(CheckHelpers.M + "sheet").Select(s => (string)s.Attribute("name")!).Where(n => n.StartsWith(Req(def, "name"), StringComparison.Ordinal)))
        {
            var sheet = xml.Sheet(name);
            var cells = sheet.Descendants(CheckHelpers.M + "c").Select(c => (string)c.Attribute("r")!).ToList();
            var results = def.GetProperty("results").EnumerateObject().ToList();
            var scenarioValues = def.GetProperty("scenarioValues").EnumerateArray().ToList();
            // A cell whose normalized text equals "input" marks a scenario row; its values are
            // read from two columns to the right onward.
            foreach (string input in cells.Where(a => CheckHelpers.Norm(xml.Value(name, a)) == CheckHelpers.Norm(def.GetProperty("input").GetString())))
            {
                CellRect at = CellRect.Parse(input);
                // Example: with the input label at B5 and two scenario values, D5 and E5 are
                // compared within 1e-6. Each result label must then sit in the same column as the
                // input label, with its values also starting two columns to the right.
                if (scenarioValues.Select((v, i) => Values.Same(xml.Value(name, CellRect.ColName(at.C1 + 2 + i) + at.R1), v, 1e-6)).All(b => b)
                    && results.All(e => cells.Any(a =>
                    {
                        if (CheckHelpers.Norm(xml.Value(name, a)) != CheckHelpers.Norm(e.Name))
                        {
                            return false;
                        }
                        CellRect pos = CellRect.Parse(a);
                        return pos.C1 == at.C1 && e.Value.EnumerateArray().Select((v, i) => Values.Same(xml.Value(name, CellRect.ColName(pos.C1 + 2 + i) + pos.R1), v, 1e-6)).All(b => b);
                    })))
                {
                    return null;
                }
            }
        }
        return "シナリオ情報レポートの変化させるセル・結果の参照先と比較値を確認してください";
    }
}

/// <summary>分析ツールのヒストグラムの結果が、指定した系統のセルから指定した階級幅で出ているか確認する。</summary>
internal sealed class HistogramCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        foreach (XElement chart in xml.Roots("charts:" + Req(def, "sheet")))
        {
            XNamespace c = chart.Name.Namespace;
            var series = chart.Descendants(c + "series").ToList();
            // Charts with more than one series or another layout are skipped, so the loop below
            // sees at most one series.
            if (series.Count != 1 || (string?)series[0].Attribute("layoutId") != "clusteredColumn")
            {
                continue;
            }
            foreach (XElement item in series)
            {
                XElement? binning = item.Descendants(c + "binning").FirstOrDefault();
                if (binning == null)
                {
                    continue;
                }
                string? title = def.Str("title");
                if (title != null)
                {
                    string? label = item.Element(c + "tx")?.Descendants(c + "f").FirstOrDefault()?.Value;
                    if (label == null || DefName(xml, label) != DefName(xml, title))
                    {
                        continue;
                    }
                }
                // dataId links the series to its data element, and the formula of that element's
                // "val" dimension is the chart's source.
                var id = (string?)item.Element(c + "dataId")?.Attribute("val");
                XElement? data = chart.Descendants(c + "data").FirstOrDefault(d => (string?)d.Attribute("id") == id);
                var numbers = data?.Elements(c + "numDim").FirstOrDefault(d => (string?)d.Attribute("type") == "val")?.Element(c + "f")?.Value;
                if (numbers == null || DefName(xml, numbers) != DefName(xml, Req(def, "source")))
                {
                    continue;
                }
                // A missing or non-numeric underflow or overflow attribute fails the match,
                // because Bin returns false when parsing fails.
                if (!Bin(def, (string?)binning.Attribute("underflow"), "underflow") || !Bin(def, (string?)binning.Attribute("overflow"), "overflow"))
                {
                    continue;
                }
                if (Bin(def, (string?)binning.Element(c + "binSize")?.Attribute("val"), "width"))
                {
                    return null;
                }
            }
        }
        return "時間のデータ範囲、ビンの幅、アンダーフロー・オーバーフローを確認してください";
    }

    private static string DefName(XlsxXml xml, string formula)
    {
        // A defined name is replaced by the formula it refers to; otherwise the text is used as
        // is. Removing "$" lets absolute and relative references compare equal.
        string value = CheckHelpers.NormFormula(xml.Workbook.Descendants(CheckHelpers.M + "definedName")
            .FirstOrDefault(n => (string?)n.Attribute("name") == formula)?.Value ?? formula);
        return value.Replace("$", "");
    }

    private static bool Bin(JsonElement def, string? actual, string key)
        => (double.TryParse(actual, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? Math.Abs(value - def.GetProperty(key).GetDouble()) < 1e-9
            : false);
}
