/*
 * Grades a PowerPoint table by finding the one table among the shapes picked by "target", checking
 * its size against the "cells" grid, then comparing every cell's text and returning the first
 * failure message.
 */
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointTableChecks : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var tables = ctx.Shapes(d.Obj("target")!.Value).Where(s => (int)s.HasTable != 0).ToList();
        // Zero tables and several tables both fail here.
        if (tables.Count != 1)
        {
            return new CheckResult(false, label, "指定の位置にある表を確認してください。");
        }

        var table = tables[0].Table;
        var expected = d.Get("cells")!.Value.EnumerateArray().Select(row => row.EnumerateArray().Select(c => c.GetString()).ToList()).ToList();
        // The expected column count is taken from the first row of "cells".
        if ((int)table.Rows.Count != expected.Count || (int)table.Columns.Count != expected[0].Count)
        {
            return new CheckResult(false, label, "表の行数・列数を確認してください。文字を消すだけでは行の削除になりません。");
        }

        for (var row = 0; row < expected.Count; row++)
        {
            for (var col = 0; col < expected[row].Count; col++)
            {
                // Table.Cell is 1-based, so zero-based row 0, col 0 reads Cell(1, 1).
                if ((string)table.Cell(row + 1, col + 1).Shape.TextFrame.TextRange.Text != expected[row][col])
                {
                    return new CheckResult(false, label, "セル内の文字と行・列の位置を確認してください。指定されていないセルは変更しません。");
                }
            }
        }

        return new CheckResult(true, label);
    }
}
