using System.Runtime.InteropServices;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>Excel ワークブックのホスト実装。</summary>
public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    public string OfficeVersion
    {
        get
        {
            // With Excel attached, this returns the version and build joined by a dot. If there is
            // no app or the COM read throws, it falls back to the stored _version.
            try { return _app is null ? _version : $"{(string)_app.Version}.{(int)_app.Build}"; }
            catch { return _version; }
        }
    }

    public string SaveReportCopy()
    {
        if (_app == null || _wb == null || _project == null) throw new InvalidOperationException("問題が開かれていません");
        // Reading the name makes a broken workbook connection throw here, before a path is built
        // or alerts are changed.
        _ = (string)_wb.Name;
        string path = Path.Combine(AppPaths.Temp, $"report_{Guid.NewGuid():N}{CurrentExtension()}");
        // Suppresses Excel prompts during the copy; the finally restores them even if saving
        // fails.
        _app.DisplayAlerts = false;
        try { _wb.SaveCopyAs(path); }
        finally { _app.DisplayAlerts = true; }
        ReportFile.StripPersonalInfo(path);
        return path;
    }

    public bool IsAlive
    {
        get
        {
            if (_app == null || _wb == null) return false;
            // Errors that IsBusy accepts still count as alive; any other failure means the
            // workbook is gone.
            try { _ = (string)_wb.Name; return true; }
            catch (COMException ex) when (IsBusy(ex)) { return true; }
            catch { return false; }
        }
    }
}
