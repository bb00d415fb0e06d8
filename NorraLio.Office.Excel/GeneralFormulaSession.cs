using System.Runtime.InteropServices;

namespace NorraLio.Office.Excel {

// dynamic Excel.Application (late binding) evaluates general formulas that the
// in-process evaluator has no handler for. A late-bound call the object model
// rejects surfaces as an exception, so callers catch Exception.
internal sealed class GeneralFormulaSession : IDisposable
{
    private dynamic? app;
    private dynamic? book;
    private dynamic? sheet;

    internal GeneralFormulaSession()
    {
        try
        {
            // The ProgID is resolved at run time, so this throws when Excel is not installed. The
            // catch below then disposes whatever was already created.
            app = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application")!);
            app!.Visible = false;
            app.DisplayAlerts = false;
            app.EnableEvents = false;
            app.AutomationSecurity = 3;
            dynamic workbooks = app.Workbooks;
            // -4167 requests a workbook with a single worksheet, so sheets[1] is the only scratch
            // sheet.
            try { book = workbooks.Add(-4167); }
            finally { Release(workbooks); }
            dynamic sheets = book!.Worksheets;
            try { sheet = sheets[1]; }
            finally { Release(sheets); }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    // Clears the scratch sheet, writes the precedent constants plus the target
    // formula, then returns the Value2 of outputRange (or of the target when no
    // output range is given), so a spilled result comes back as a whole array.
    // An input from the contract wins over the workbook's value; a cell without
    // a value is left empty. A text value gets a text NumberFormat so Excel
    // keeps it as text.
    internal object? Evaluate(XlsxXml xml, string sheetName, string target, string formula, List<CellRect> allowed, System.Text.Json.JsonElement inputs, string? outputRange = null)
    {
        dynamic cells = sheet!.Cells;
        // Values and formats from the previous call are cleared, so a cell that now has no value
        // stays empty instead of keeping stale data.
        try { cells.Clear(); }
        finally { Release(cells); }
        sheet.Name = sheetName;
        // Overlapping rectangles can list the same cell twice. Distinct writes each cell once.
        foreach (string cell in allowed.SelectMany(r => r.Cells()).Distinct())
        {
            object? v = null;
            if (inputs.TryGetProperty(cell, out var element))
            {
                v = element.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Number => element.GetDouble(),
                    System.Text.Json.JsonValueKind.String => element.GetString(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    _ => null,
                };
            }
            else
            {
                string raw = xml.Value(sheetName, cell);
                if (!string.IsNullOrEmpty(raw))
                {
                    bool numeric = double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d);
                    string? type = (string?)xml.Cell(sheetName, cell)?.Attribute("t");
                    // A cell typed "s" or "inlineStr" stays text even when it parses as a number,
                    // so a stored "007" is not turned into 7.
                    v = numeric && type is not ("s" or "inlineStr") ? d : raw;
                }
            }
            dynamic slot = sheet.Range[cell];
            try
            {
                if (v is string t)
                {
                    // The text format goes on before the value. Written the other way round, Excel
                    // would first convert a numeric-looking string to a number.
                    slot.NumberFormat = "@";
                    slot.Value2 = t;
                }
                else if (v is not null)
                {
                    slot.Value2 = v;
                }
            }
            finally { Release(slot); }
        }
        dynamic target2 = sheet.Range[target];
        // Formula2 enters a dynamic-array formula, so a spilled result is not reduced to a single
        // cell.
        try { target2.Formula2 = "=" + formula.TrimStart('='); }
        finally { Release(target2); }
        sheet.Calculate();
        dynamic output = sheet.Range[outputRange ?? target];
        try { return output.Value2; }
        finally { Release(output); }
    }

    private static void Release(object? o)
    {
        if (o != null && Marshal.IsComObject(o))
            try { Marshal.FinalReleaseComObject(o); } catch { }
    }

    public void Dispose()
    {
        // The workbook is closed without saving before Quit, so no save prompt blocks the hidden
        // instance.
        try { if (book != null) book.Close(false); } catch { }
        try { if (app != null) app.Quit(); } catch { }
        // Every reference is released in full so that the Excel process can exit.
        foreach (object? o in new[] { sheet, book, app })
            if (o != null && Marshal.IsComObject(o))
                try { Marshal.FinalReleaseComObject(o); } catch { }
        sheet = null;
        book = null;
        app = null;
    }
}
}
