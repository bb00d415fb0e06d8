/*
 * Decides through late-bound COM calls whether an Excel workbook still looks freshly created. It
 * checks for charts, a VBA project, defined names, custom properties, filled-in built-in
 * properties, the sheet count, sheet names, cell contents and shapes, then defers to
 * EmptyFormatting.
 */
using System;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    /// <summary>
    /// Returns false at the first sign of content; true only when every check passes and
    /// EmptyFormatting agrees.
    /// </summary>
    private static bool IsEmpty(dynamic? app, dynamic wb)
    {
        dynamic? sheets = null;
        dynamic? wsFn = null;
        dynamic? charts = null;
        try
        {
            charts = wb.Charts;
            if (charts.Count > 0)
                return false;

            if (wb.HasVBProject)
                return false;

            if (wb.Names.Count > 0)
                return false;

            if (wb.CustomDocumentProperties.Count > 0)
                return false;

            foreach (var name in new[] { "Title", "Subject", "Comments", "Keywords", "Category" })
            {
                dynamic? builtIn = null;
                dynamic? prop = null;
                try
                {
                    builtIn = wb.BuiltinDocumentProperties;
                    prop = builtIn[name];
                    var val = prop.Value;
                    if (!string.IsNullOrEmpty(Convert.ToString(val)))
                        return false;
                }
                finally
                {
                    Release(ref prop);
                    Release(ref builtIn);
                }
            }

            wsFn = app.WorksheetFunction;

            sheets = wb.Worksheets;
            int wsCount = sheets.Count;
            // The sheet count must equal Excel's default for new workbooks; e.g. a default of 1
            // with 2 sheets present gives false.
            if (wsCount != (int)app.SheetsInNewWorkbook)
                return false;

            // COM collections are 1-based, so indexing runs from 1 to Count inclusive.
            for (int i = 1; i <= (int)sheets.Count; i++)
            {
                dynamic? ws = sheets[i];
                dynamic? cells = null;
                dynamic? shapes = null;
                try
                {
                    string cn = ws.CodeName;
                    // The tab name must match the code name, or "Sheet" plus the position when the
                    // code name is empty; e.g. the third such sheet must be named "Sheet3".
                    if (ws.Name != (cn.Length > 0 ? cn : "Sheet" + i))
                        return false;

                    cells = ws.Cells;
                    // CountA over all cells counts every non-blank cell, so one value anywhere
                    // gives false.
                    if ((double)wsFn.CountA(cells) > 0)
                        return false;

                    shapes = ws.Shapes;
                    if (shapes.Count > 0)
                        return false;
                }
                finally
                {
                    Release(ref shapes);
                    Release(ref cells);
                    Release(ref ws);
                }
            }

            return EmptyFormatting(app, wb);
        }
        catch
        {
            // Any COM failure, including a null app, is reported as not empty.
            return false;
        }
        finally
        {
            Release(ref sheets);
            Release(ref wsFn);
            Release(ref charts);
        }
    }
}
