/*
 * Checks cell lock state through the late-bound sheet object from ctx.Sheet rather than through
 * the sheet XML. With outside true, every cell outside the range must stay locked. Otherwise the
 * range's Locked value must equal the wanted state.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>ある範囲のロックが掛かっているかを見る。</summary>
/// <remarks>
/// <c>outside</c> が true のときは、範囲の<b>外側</b>のセルがすべてロックされたままかを見る。
/// それ以外のときは、範囲のロックの状態が <c>locked</c>（既定 true）と一致するかを見る。
/// </remarks>
internal sealed class RangeLockedCheck : ICheck<ExcelGradeContext>
{
    /// <summary>
    /// Worksheet limits of 16384 columns and 1048576 rows, used as the far edges of the outside
    /// rectangles.
    /// </summary>
    private const int MaxCol = 16384;
    private const int MaxRow = 1048576;

    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        string sheet = JsonExt.Str(def, "sheet")
                    ?? throw new ArgumentException("sheet がありません");
        string range = JsonExt.Str(def, "range")
                    ?? throw new ArgumentException("range がありません");
        bool wantLocked = JsonExt.Bool(def, "locked") ?? true;

        dynamic ws;
        try { ws = ctx.Sheet(sheet); }
        catch { return ExcelChecks.Ng(label, $"シート「{sheet}」が見つかりません"); }

        if (JsonExt.Bool(def, "outside") == true)
        {
            // 範囲の外側を上・下・左・右の長方形に分けて、どれもロックされたままかを見る
            CellRect r = CellRect.Parse(range);
            List<CellRect> rest = new();
            // CellRect here takes (C1, R1, C2, R2). For C3:E5 the pieces are rows 1–2 and rows
            // 6–1048576 across all columns, then A3:B5 and F3 to the last column on rows 3–5. The
            // side pieces span only the range's rows, so no pieces overlap.
            if (r.R1 > 1)      rest.Add(new CellRect(1, 1, MaxCol, r.R1 - 1));
            if (r.R2 < MaxRow) rest.Add(new CellRect(1, r.R2 + 1, MaxCol, MaxRow));
            if (r.C1 > 1)      rest.Add(new CellRect(1, r.R1, r.C1 - 1, r.R2));
            if (r.C2 < MaxCol) rest.Add(new CellRect(r.C2 + 1, r.R1, MaxCol, r.R2));

            foreach (CellRect q in rest)
            {
                string addr = $"{CellRect.ColName(q.C1)}{q.R1}:{CellRect.ColName(q.C2)}{q.R2}";
                object locked = ws.Range[addr].Locked;
                // Only boolean true passes; false and a mixed non-bool value both fail.
                if (locked is true) continue;
                return ExcelChecks.Ng(label, $"{range} 以外にもロックを解除したセルがあります");
            }
            return ExcelChecks.Ok(label);
        }

        // 混在しているときは bool 以外が返る
        object state = ws.Range[range].Locked;
        if (state is bool isLocked)
        {
            if (isLocked != wantLocked)
                return ExcelChecks.Ng(label, $"{range} が{(isLocked ? "ロックされています" : "ロック解除されています")}");
            return ExcelChecks.Ok(label);
        }
        return ExcelChecks.Ng(label, $"{range} にロックされたセルとされていないセルが混ざっています");
    }
}
