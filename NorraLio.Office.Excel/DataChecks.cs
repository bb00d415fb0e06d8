/*
 * Grading checks that read workbook XML and return null on success or a Japanese message on
 * failure. PivotGroupCheck inspects pivot caches, either those of pivots on a named sheet or every
 * cache in the workbook. It compares a field's grouping levels, bounds and interval with the
 * definition. ConsolidationCheck reads a sheet's consolidation settings and source ranges.
 * PivotFilterCheck follows a pivot's cache through the workbook relationships to compare its
 * visible items, and SortedRowsCheck matches each destination row to a source row by identifier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

sealed internal class PivotGroupCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string field = Req(def, "field");
        // Held as a set, so the order and any duplicates in groupBy do not matter.
        var groupBys = def.Get("groupBy")!.Value.EnumerateArray().Select(v => v.GetString()!).ToHashSet();
        bool auto = def.Bool("autoBounds") ?? false;

        bool found = false, boundsBad = false, intervalBad = false;
        // With a sheet, only pivots whose location starts at the anchor's top-left cell are used,
        // when an anchor is given. Without a sheet, every cache is paired with a null pivot, so
        // any axis requirement can never pass.
        foreach (var (p, cache) in (def.Str("sheet") is string sheet
            ? xml.Roots($"{CheckHelpers.Pivots}:{sheet}").Where(p => def.Str("anchor") is not string a
                || p.Element(CheckHelpers.M + "location")?.Attribute("ref") is { } r && CellRect.Parse(r.Value).C1 == CellRect.Parse(a).C1 && CellRect.Parse(r.Value).R1 == CellRect.Parse(a).R1)
                .Select(p => (Element: (XElement?)p, Cache: xml.CacheForPivot(p))).ToList()
            : xml.PivotCaches().Select(c => ((XElement?)null, c)).ToList()))
        {
            if (cache is null) continue;
            var cacheFields = cache.Root!.Element(CheckHelpers.M + "cacheFields")?.Elements(CheckHelpers.M + "cacheField").ToList() ?? [];
            // Caches that lack the named field are skipped and do not count toward found.
            int fi = cacheFields.FindIndex(f => (string?)f.Attribute("name") == field);
            if (fi < 0) continue;
            found = true;
            var got = new HashSet<string>();
            bool bounds = true, interval = true;
            var groupLevels = new List<int>();
            foreach (var f in cacheFields)
            {
                var fg = f.Element(CheckHelpers.M + "fieldGroup");
                string? gb = (string?)fg?.Element(CheckHelpers.M + "rangePr")?.Attribute("groupBy");
                if (gb is null) continue;
                // A level counts if it is on the field itself or on a derived cache field whose
                // fieldGroup base equals the field's index. For example, a field at index 3
                // grouped by months and years can keep one groupBy itself and another on a field
                // with base="3".
                bool matches = f == cacheFields[fi] || (string?)fg!.Attribute("base") == fi.ToString(CultureInfo.InvariantCulture);
                if (!matches) continue;
                got.Add(gb!);
                groupLevels.Add(cacheFields.IndexOf(f));
                var rp = fg!.Element(CheckHelpers.M + "rangePr")!;
                // autoStart and autoEnd default to true when absent, so only an explicit false
                // breaks the bounds rule.
                if (auto && !(CheckHelpers.Bool(rp, "autoStart", true) && CheckHelpers.Bool(rp, "autoEnd", true))) bounds = false;
                // A missing groupInterval counts as 1.
                if (def.Get("interval") is { } iv && ((int?)rp.Attribute("groupInterval") ?? 1) != iv.GetInt32()) interval = false;
            }
            // The sets must be equal, so an extra level such as quarters also rejects this cache.
            if (!got.SetEquals(groupBys)) continue;
            // axis check: grouped field sits on the requested axis
            if (def.Str("axis") is { } axis && (p?.Element(CheckHelpers.M + "pivotFields")?.Elements().ToList() is not { } pf
                || !groupLevels.Any(i => i < pf.Count && (string?)pf[i].Attribute("axis") == axis))) continue;
            // The first fully matching cache wins. Otherwise the flags pick the message: bounds
            // first, then interval, then the missing grouping.
            if (bounds && interval) return null;
            if (!bounds) boundsBad = true;
            if (!interval) intervalBad = true;
        }
        if (boundsBad) return "グループ化の開始日・最終日（先頭・末尾の値）が変更されています";
        if (intervalBad) return "グループ化の日数・間隔が違います";
        return found ? "指定の単位でグループ化されたフィールドがありません" : $"フィールド「{field}」が見つかりません";
    }
}
internal sealed class ManualCheck : ICheck<ExcelGradeContext>
{
    /// <summary>
    /// The result is always a failure marked Manual, whatever the workbook holds.
    /// </summary>
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label) =>
        new(false, label, "このタスクは自動採点の対象外です。解答動画で確認してください") { Manual = true };
}

sealed internal class ConsolidationCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var cons = CheckHelpers.Sheet(xml, Req(def, "sheet")).Element(CheckHelpers.M + "dataConsolidate");
        if (cons is null) return "データの統合が実行されていません";
        // function defaults to "sum" and the label flags default to false. If the definition omits
        // topLabels or leftLabels, the nullable value never equals a bool, so the check fails.
        if (((string?)cons.Attribute("function") ?? "sum") != Req(def, "function")
            || CheckHelpers.Bool(cons, "topLabels", false) != def.Bool("topLabels") || CheckHelpers.Bool(cons, "leftLabels", false) != def.Bool("leftLabels"))
            return "統合の集計方法・上端行・左端列を確認してください";
        // Label cells are compared only when leftLabels is true, and labelCells is then required.
        if (def.Bool("leftLabels") == true)
        {
            foreach (var kv in (def.Obj("labelCells") ?? throw new ArgumentException("labelCells がありません")).EnumerateObject())
                if (!Values.Same(xml.Value(Req(def, "sheet"), kv.Name), kv.Value))
                    return "統合結果の左端列の項目・位置が違います";
        }
        var refs = cons.Element(CheckHelpers.M + "dataRefs")?.Elements(CheckHelpers.M + "dataRef").ToList() ?? [];
        var sources = def.GetProperty("sources").EnumerateArray().ToList();
        // Each source must match exactly one dataRef by sheet and by ref with "$" removed, so
        // "$A$1:$C$5" matches "A1:C5". A dataRef with any attribute named id, in any namespace,
        // never matches.
        if (refs.Count != sources.Count || sources.Any(e => refs.Count(r =>
            (string?)r.Attribute("sheet") == e.Str("sheet") && ((string?)r.Attribute("ref"))?.Replace("$", "") == e.Str("range")
            && r.Attribute("id") is null && r.Attributes().All(a => a.Name.LocalName != "id")) != 1))
            return "統合元の表・範囲が違います。見出し・合計行を含めるかも確認してください";
        return null;
    }
}
internal sealed class PivotFilterCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        // Throws if two pivots on the sheet share the requested name.
        var pivot = xml.Roots($"{CheckHelpers.Pivots}:{Req(def, "sheet")}").SingleOrDefault(p => (string?)p.Attribute("name") == Req(def, "pivot"));
        if (pivot is null) return "対象のピボットテーブルが見つかりません";
        string? cacheId = (string?)pivot.Attribute("cacheId");
        // The chain runs from the cacheId, to the workbook's pivotCache entry, to its relationship
        // id, to the pivotCacheDefinition part.
        var pcache = xml.Workbook.Descendants(CheckHelpers.M + "pivotCache").FirstOrDefault(c => (string?)c.Attribute("cacheId") == cacheId);
        string? rid = (string?)pcache?.Attribute(XNamespace.Get("http://schemas.openxmlformats.org/officeDocument/2006/relationships") + "id");
        string? defPart = xml.Rels("xl/workbook.xml").FirstOrDefault(r => r.Item3 == rid && r.Item1 == "pivotCacheDefinition").Item2;
        var cacheFields = defPart is null ? null : xml.Part(defPart)?.Root?.Element(CheckHelpers.M + "cacheFields")?.Elements().ToList();
        int field = cacheFields?.FindIndex(f => (string?)f.Attribute("name") == Req(def, "field")) ?? -1;
        if (field < 0) return "対象フィールドが見つかりません";
        var sharedItems = cacheFields![field].Element(CheckHelpers.M + "sharedItems")?.Elements().ToList() ?? [];
        // pivotFields is read at the same position as the field's index in cacheFields.
        var items = pivot.Element(CheckHelpers.M + "pivotFields")?.Elements().Skip(field).FirstOrDefault()?
            .Element(CheckHelpers.M + "items")?.Elements().ToList();
        if (items is null) return "対象フィールドの絞り込みが確認できません";
        var selected = new List<string>();
        // Hidden items and non-data items such as subtotals are skipped. A missing t counts as
        // data.
        foreach (var item in items.Where(i => !CheckHelpers.Bool(i, "h", false) && ((string?)i.Attribute("t") ?? "data") == "data"))
        {
        // x indexes sharedItems, and any unreadable or out-of-range index fails the check.
        if (!int.TryParse((string?)item.Attribute("x"), out int x) || x < 0 || x >= sharedItems.Count) return "絞り込み項目を確認できません";
        selected.Add(Norm(sharedItems[x]));
        }
        var expected = def.GetProperty("visible").EnumerateArray().Select(e => e.GetString()!).ToHashSet();
        // The count is compared as well as the set, so a value shown twice fails even when the
        // sets agree.
        return selected.Count == expected.Count && expected.SetEquals(selected)
            ? null : "指定した日付だけの絞り込みになっていません";
    }

    /// <summary>
    /// Date items ("d") are cut to year-month-day text, so a timestamp with a time part still
    /// matches a plain date. Other items return their raw v.
    /// </summary>
    internal static string Norm(XElement e)
    {
        string v = (string?)e.Attribute("v") ?? "";
        return e.Name.LocalName == "d" && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : v;
    }
}
internal sealed class SortedRowsCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        var src = CellRect.Parse(Req(def, "source"));
        var range = CellRect.Parse(Req(def, "range"));
        var order = def.GetProperty("order").EnumerateArray().ToList();
        // The two ranges must be equally wide, and the destination must have exactly one row per
        // entry in order.
        if (src.C2 - src.C1 != range.C2 - range.C1 || range.R2 - range.R1 + 1 != order.Count) return "並べ替え先の範囲が違います";
        for (int i = 0; i < order.Count; i++)
        {
            // The identifier is searched for only in the source's first column and must occur
            // exactly once.
            var matches = Enumerable.Range(src.R1, src.R2 - src.R1 + 1).Where(r => Values.Same(xml.Value(sheet, CellRect.ColName(src.C1) + r), order[i])).ToList();
            if (matches.Count != 1) return "元データの識別番号が重複または欠落しています";
            for (int c = 0; c <= src.C2 - src.C1; c++)
            {
                string? expected = xml.Value(sheet, CellRect.ColName(range.C1 + c) + (range.R1 + i));
                string? actual = xml.Value(sheet, CellRect.ColName(src.C1 + c) + matches[0]);
                // An empty source cell is accepted where the destination shows 0.
                if ((actual ?? "") == "" && expected == "0") continue;
                // Numbers are equal within 1e-8, so "3" and "3.0" match. Anything else needs exact
                // text equality.
                if (!(double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
                    double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) &&
                    Math.Abs(a - b) < 1e-8) && actual != expected)
                    return $"{range.R1 + i} 行目の並び順またはデータが違います";
            }
        }
        return null;
    }
}
