/*
 * Manages the workbook side of a visible Excel host. It opens a working copy of the project file,
 * optionally overwritten by a snapshot, with macro security and events adjusted around the open.
 * It also resets the exercise, removes keep_ files from Temp, and probes Excel for functions it
 * lacks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;




/// <summary>可視のExcelを管理する。</summary>
public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    string CurrentExtension()
    {
        // If reading FullName throws, the work path's extension is used, or ".xlsx" when no work
        // path is set.
        try { return System.IO.Path.GetExtension((string)_wb!.FullName); }
        catch { return System.IO.Path.GetExtension(_workPath ?? ".xlsx"); }
    }

    /// <summary>
    /// The match is case-insensitive, so "Book.XLSM" gives 52; any other extension gives null.
    /// </summary>
    static int? FileFormatOf(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xlsx" => 51,
        ".xlsm" => 52,
        _ => null,
    };

    /// <summary>
    /// DeleteSnapshots finds these files by their keep_ prefix.
    /// </summary>
    public static string TempKeepPath(ProjectDef p)
        => Path.Combine(AppPaths.Temp, $"keep_{p.Subject}_{p.Id}{Path.GetExtension(p.File)}");

    /// <summary>Tempに残った退避ファイルをすべて消す。</summary>
    public static void DeleteSnapshots()
    {
        try
        {
            // A failed delete is skipped so the remaining files are still tried.
            foreach (var file in Directory.EnumerateFiles(AppPaths.Temp, "keep_*"))
                try { File.Delete(file); } catch { }
        }
        catch { }
    }

    /// <summary>AutomationSecurity=1とセキュリティ警告を呼ばない開き方。</summary>
    void OpenWorkbook(HostSnapshot? snap = null)
    {
        _workPath = AppPaths.CopyToWork(_project!);
        // The snapshot replaces the fresh copy, so the snapshot's content is what opens.
        if (snap != null && File.Exists(snap.Path)) File.Copy(snap.Path, _workPath, overwrite: true);
        try { File.Delete(_workPath + ":Zone.Identifier"); } catch { }   // MOTWのコピーで発動させない
        try { _app!.AutomationSecurity = 1; } catch { }
        try { _app!.EnableEvents = false; } catch { }   // OpenでSheet_Activateがマクロを呼び出すのを防ぐ
        // The finally block turns events back on even if Open throws.
        try { _wb = _app!.Workbooks.Open(_workPath!); }
        finally { try { _app!.EnableEvents = true; } catch { } }
        try { _wb!.Activate(); } catch { }
        try { _wb!.Worksheets[1].Activate(); } catch { }
    }

    /// <summary>課題を初期状態へ戻す。レジストリ設定のある課題はExcelを開き直す。</summary>
    public void Reset()
    {
        if (_app == null || _project == null) return;
        var p = _project;
        // With registry setup, Excel is closed and reopened through Open, and the workbook-only
        // path below is skipped.
        if (RegistrySetup().Any())
        {
            Close();
            _registrySession.Prepare(_version!, p.Id, RegistrySetup(), reset: true);
            Open(p);
            return;
        }
        if (_original != null)
            _original.Apply(_app);
        CloseWorkbook();
        OpenWorkbook();
        ApplySetup();
        _app.Visible = true;
    }

    public int ProcessId => _pid;

    /// <summary>このExcelで使えない新しい関数の一覧を返し、ログに残す。</summary>
    public IReadOnlyList<string> MissingFeatures()
    {
        var missing = new List<string>();
        if (_app == null) return missing;
        foreach (var (name, formula) in ExcelEnvironment.NewFunctions)
        {
            // An int result or a thrown exception marks the function as missing.
            try { if (_app.Evaluate(formula) is int) missing.Add(name); }
            catch { missing.Add(name); }
        }
        if (missing.Count > 0)
            AppPaths.Log("Excel " + OfficeVersion + " に無い関数: " + string.Join(",", missing));
        return missing;
    }
}
