/*
 * Walks each row of a span and reads one column to decide whether that row must be grouped. Rows
 * whose trimmed value is in groupedValues must have an outline level above zero, and all other
 * rows must not. The first row that breaks this ends the check.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>rows の各行がグループ化状態か（アウトライン）。groupedValues: その値の行はグループ内であること。</summary>
internal sealed class OutlineRowsByValueCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet");
        CheckHelpers.Sheet(xml, sheet);
        var col = Req(def, "column");
        var target = CellRect.Parse(Req(def, "rows"));
        var grouped = def.Get("groupedValues")?.EnumerateArray().Select(v => v.GetString() ?? "").ToHashSet() ?? [];
        var groupedRows = 0;
        for (int r = target.R1; r <= target.R2; r++)
        {
            // The column letters and the row number are joined into an address, for example "B"
            // and 5 give "B5". A missing value counts as empty text.
            var v = (xml.Value(sheet, col + r) ?? "").Trim();
            var should = grouped.Contains(v);
            var isGrouped = xml.RowLevel(sheet, r) > 0;
            if (isGrouped) groupedRows++;
            if (should && !isGrouped) return $"{r} 行目（{v}）がグループ化されていません";
            if (!should && isGrouped) return $"{r} 行目（{v}）までグループ化されています";
        }
        // 1 行もグループ化していない「0 件の合格」を防ぐ
        return groupedRows > 0 ? null : "グループ化されていません";
    }
}
