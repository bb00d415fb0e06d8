using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    // True when a saved copy of the workbook is an .xlsx that carries no custom
    // properties, no descriptive metadata, no extra cell styles, no cells and no
    // non-default sheet settings. Any doubt reads false. The check works on a
    // copy, never on the live workbook; DisplayAlerts is switched off around the
    // save and restored afterwards.
    private static bool EmptyFormatting(dynamic app, dynamic wb)
    {
        // The random name keeps concurrent checks from overwriting each other's copy.
        var tmp = Path.Combine(AppPaths.Temp, $"empty-check-{Guid.NewGuid():N}.xlsx");
        // Read before the try so the finally block always restores the caller's setting, even
        // after an early return.
        bool wasAlerts = (bool)app.DisplayAlerts;
        try
        {
            if ((int)wb.FileFormat != 51) return false; // keep the .xlsx marker
            app.DisplayAlerts = false;
            wb.SaveCopyAs(tmp);
            // The archive is opened in the try block, so it is disposed before the finally block
            // deletes the file.
            using var z = System.IO.Compression.ZipFile.OpenRead(tmp);
            var ns = XlsxXml.M;
            if (z.GetEntry("docProps/custom.xml") is not null) return false;
            var core = z.GetEntry("docProps/core.xml");
            if (core is not null)
            {
                using var cs = core.Open();
                if (System.Xml.Linq.XDocument.Load(cs).Root!.Elements()
                        .Any(e => e.Name.LocalName is "title" or "subject" or "description"
                            or "keywords" or "category" or "contentStatus"
                            && e.Value.Length > 0)) return false;
            }
            var styles = z.GetEntry("xl/styles.xml");
            if (styles is not null)
            {
                using var ss = styles.Open();
                var cs = System.Xml.Linq.XDocument.Load(ss).Root!.Element(ns + "cellStyles");
                // One entry is the default style, so only a second entry means an added cell
                // style.
                if (cs is not null && cs.Elements().Count() > 1) return false;
            }
            foreach (var e in z.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet")
                && e.FullName.EndsWith(".xml")))
            {
                using var s = e.Open();
                var sheet = System.Xml.Linq.XDocument.Load(s).Root!;
                // Only the children a blank sheet carries are allowed.
                var hasExtraElements = sheet.Elements().Any(el => el.Name.LocalName
                    is not ("dimension" or "sheetViews" or "sheetFormatPr" or "sheetData"
                        or "phoneticPr" or "pageMargins"));
                var data = sheet.Element(ns + "sheetData");
                if (hasExtraElements || (data?.Elements().Any() == true)) return false;
                // Only a selection child and the tabSelected and workbookViewId attributes are
                // allowed in a sheet view.
                if (sheet.Descendants(ns + "sheetView").Any(v => v.Elements().Any(el
                        => el.Name.LocalName != "selection")
                    || v.Attributes().Any(a => a.Name.LocalName
                        is not ("tabSelected" or "workbookViewId")))) return false; // frozen sheets count as formatting
                var fmt = sheet.Element(ns + "sheetFormatPr");
                // Only the row-height, base-width and dyDescent attributes are allowed, so any
                // other sheet default reads as formatting.
                if (fmt?.Attributes().Any(a => a.Name.LocalName
                    is not ("defaultRowHeight" or "baseColWidth" or "dyDescent")) == true) return false;
                var margins = sheet.Element(ns + "pageMargins");
                // Each margin must parse as an invariant-culture number within 1e-5 of its
                // default: 0.7 for left and right, 0.75 for top and bottom, 0.3 for any other
                // attribute. An unparseable value counts as formatting.
                if (margins is not null && margins.Attributes().Any(a
                    => !double.TryParse(a.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var p)
                    || Math.Abs(p - (a.Name.LocalName is "left" or "right" ? 0.7
                                   : a.Name.LocalName is "top" or "bottom" ? 0.75 : 0.3)) > 1e-5)) return false;
            }
            return true;
        }
        catch
        {
            // Any failure to save, open or parse reads as not empty.
            return false;
        }
        finally
        {
            try { app.DisplayAlerts = wasAlerts; } catch { }
            try { File.Delete(tmp); } catch { }
        }
    }

    private void CloseWorkbook()
    {
        if (_wb is null) return;
        // Alerts are silenced so closing never waits on a prompt.
        try { _app!.DisplayAlerts = false; _wb.Close(false); _app.DisplayAlerts = true; }
        catch { /* close failures must not mask the main result; Release still runs */ }
        Release(ref _wb);
    }

    public void Dispose() => Close();

    public static bool IsBusy(COMException ex) => CheckRegistry<object>.IsBusy(ex);

    // Release the handle so Excel can exit.
    private static void Release(ref dynamic? o)
    {
        if (o is not null)
        {
            try
            {
                // This drops every runtime-callable-wrapper reference at once, not just one;
                // non-COM objects are skipped.
                if (Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o);
            }
            catch { }
        }
        // Cleared even when the release throws, so the field is never reused.
        o = null;
    }
}
