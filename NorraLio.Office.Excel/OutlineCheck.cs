/*
 * Compares the outline grouping of columns and rows against expected flags. Each flag is keyed by
 * a single column, a single row or a span. Columns are checked before rows, and the check stops at
 * the first mismatch; null means every listed column and row matched.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>行・列のグループ化状態（アウトライン）</summary>
internal sealed class OutlineCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet");
        CheckHelpers.Sheet(xml, sheet);
        if (def.Obj("columns") is { } cols)
            foreach (var p in cols.EnumerateObject())
            {
                // A lone key such as "C" is widened to "C:C", so single entries and spans go
                // through the same parse; the loop below reads only the column bounds.
                var rect = CellRect.Parse(p.Name.Contains(':') ? p.Name : $"{p.Name}:{p.Name}");
                // Only JSON true asks for grouping, meaning an outline level above zero; false or
                // any other value asks for the column to be ungrouped.
                var expected = p.Value.ValueKind == JsonValueKind.True;
                for (int c = rect.C1; c <= rect.C2; c++)
                    if ((xml.ColumnLevel(sheet, c) > 0) != expected)
                        return $"{CellRect.ColName(c)} 列が{(expected ? "グループ化されていません" : "グループ化されています")}";
            }
        if (def.Obj("rows") is { } rows)
            foreach (var p in rows.EnumerateObject())
            {
                // A row key such as "3" becomes "3:3" in the same way, and only the row bounds are
                // used.
                var rect = CellRect.Parse(p.Name.Contains(':') ? p.Name : $"{p.Name}:{p.Name}");
                var expected = p.Value.ValueKind == JsonValueKind.True;
                for (int r = rect.R1; r <= rect.R2; r++)
                    if ((xml.RowLevel(sheet, r) > 0) != expected)
                        return $"{r} 行目が{(expected ? "グループ化されていません" : "グループ化されたままです")}";
            }
        return null;
    }
}
