using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>Excel 操作核。</summary>
public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    /// <summary>
    /// Copies each listed project file from the project folder into a fixed folder under My
    /// Documents, overwriting existing copies; a failed copy is logged and the remaining files are
    /// still copied.
    /// </summary>
    void CopyExtraFiles()
    {
        // Returning early means the destination folder is created only when there is something to
        // copy.
        if (_project!.Files.Count == 0) return;
        var dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MOS演習ファイル");
        Directory.CreateDirectory(dest);
        foreach (var f in _project.Files)
        {
            try { File.Copy(Path.Combine(_project.Folder, f), Path.Combine(dest, f), true); }
            catch (Exception e) { AppPaths.Log("CopyExtraFiles: " + e.Message); }
        }
    }

    // ---- Setup --------------------------------------------------

    void ApplySetup()
    {
        foreach (var it in _project!.Setup)
        {
            var prop = it.Str("prop");
            if (prop is null) continue;
            // Entries lacking a prop or a value are skipped, and a failing property is logged
            // without stopping the remaining entries.
            if (it.Get("value") is { } value)
            {
                try { ExcelAppProps.Set(_app, prop, value); }
                catch (Exception e) { AppPaths.Log($"setup {prop}: {e.Message}"); }
            }
        }
    }

    // ---- Suspend / resume ------------------------------------------------

    void RestoreSnapshot(HostSnapshot snap)
    {
        ExcelSettings? settings = null;
        // Bad settings JSON is logged and leaves settings null, so only the watches are restored.
        try { if (snap.Settings is not null) settings = JsonSerializer.Deserialize<ExcelSettings>(snap.Settings); }
        catch (Exception e) { AppPaths.Log("resume settings: " + e.Message); }
        if (settings is not null) settings.Apply(_app);
        ExcelWatches.Restore(_app, _wb, snap.Watches);
    }

    /// <summary>ブックを keepPath に保存して閉じ、再開用のスナップショットを返す。
    /// ブックが開いていなければ null。</summary>
    public HostSnapshot? Suspend(string keepPath)
    {
        if (_app == null || _wb == null || _project == null) return null;
        _ = (string)_wb.Name;
        Directory.CreateDirectory(Path.GetDirectoryName(keepPath)!);
        // Alerts are off only for the save; the finally block turns them back on even if saving
        // throws.
        _app.DisplayAlerts = false;
        try
        {
            // SaveAs is used when the workbook's extension differs from keepPath's, such as .xlsm
            // against .xlsx, and a format is known; otherwise SaveCopyAs keeps the current format.
            if (!string.Equals(CurrentExtension(), Path.GetExtension(keepPath), StringComparison.OrdinalIgnoreCase)
                && FileFormatOf(keepPath) is { } fmt)
            {
                // ブック形式は SaveCopyAs では変えられない
                AppPaths.Log($"ブックが {CurrentExtension()} で保存し直されているので、{Path.GetExtension(keepPath)} で保存して続きに使う");
                _wb.SaveAs(keepPath, fmt);
            }
            else
            {
                _wb.SaveCopyAs(keepPath);
            }
        }
        finally
        {
            _app.DisplayAlerts = true;
        }
        var settings = ExcelSettings.Read(_app);
        // Registry values go into the snapshot's own dictionary, keyed "root|sub"; values that
        // fail to read are left out.
        settings.Registry.Clear();
        var registry = new Dictionary<string, int?>();
        foreach (var (root, sub, _) in RegistrySetup())
        {
            try { registry[root + "|" + sub] = OfficeRegistry.Read(_version, root, sub); }
            catch { }
        }
        // Watches must be captured before Close releases the workbook.
        var watches = ExcelWatches.Capture(_app, _wb);
        Close();
        return new HostSnapshot
        {
            Path = keepPath,
            Settings = JsonSerializer.Serialize(settings),
            Registry = registry,
            Watches = watches,
        };
    }
}
