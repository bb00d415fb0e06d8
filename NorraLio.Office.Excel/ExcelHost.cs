/*
 * Launches Excel through COM for a project, restoring any registry values left by a crashed run
 * before writing this mode's own entries through a registry session. Open keeps a fixed order:
 * registry, launch and hide, workbook, settings backup, then either the resume snapshot or the
 * fresh setup, and only then shows Excel and gives it to the user. The user's Excel settings are
 * saved to a backup at once so a later crash can restore them.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorraLio.Core;
using Microsoft.Win32;

namespace NorraLio.Office.Excel;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    private const int xlNormal = -4143;

    private dynamic _app; private dynamic _wb; private ProjectDef _project; private string? _workPath;
    private string  _version = "16.0";
    private ExcelSettings? _original;
    private readonly CheckRegistry<ExcelGradeContext> _checks = ExcelChecks.CreateRegistry();
    private int _pid;
    private bool   _launchedNormally;
    private readonly ExcelRegistrySession _registrySession;
    private readonly bool _ownsRegistrySession;

    public ExcelHost(ExcelRegistrySession? registrySession = null)
    {
        // The host owns the session only when it creates one itself; a session passed in by the
        // caller is not owned by this host.
        _ownsRegistrySession = registrySession == null;
        _registrySession = registrySession ?? new ExcelRegistrySession();
    }

    public void Open(ProjectDef project, HostSnapshot? resume = null)
    {
        _project = project;
        if (Type.GetTypeFromProgID("Excel.Application") == null)
            throw new InvalidOperationException(
                "Excel が見つかりません。Microsoft Excel がインストールされているか確認してください。");

        _version = InstalledVersion();

        var backup = ExcelSettings.LoadBackup();     // 前回クラッシュの残りがあれば先に戻す
        if (backup?.Registry.Count > 0)
        {
            // Each key holds two parts split on '|', written under the current version; clearing
            // and resaving the backup afterwards stops the same values being written again on the
            // next start.
            foreach (var (key, oldV) in backup.Registry)
            { var p = key.Split('|'); OfficeRegistry.Write(_version, p[0], p[1], oldV); }
            backup.Registry.Clear();
            backup.SaveBackup();
        }
        // 自モードだけを件数保持しながら書き込む。共有登録は他モードのVBAが見るため閉じるまで残す。
        _registrySession.Prepare(_version, project.Id, RegistrySetup(), resume?.Registry);

        // The launcher also reports, through out parameters, the process id and whether Excel was
        // started normally.
        _app  = ExcelLauncher.Start(project.NeedsNormalOfficeStart, _version, out _pid, out _launchedNormally);
        try { _app.Visible = false; } catch { }  // ← レジストリ後・GetObject前
        _app.DisplayAlerts = false;     // 新規起動は黙らせる
        // The running Excel's own version replaces the registry guess, which stays if the COM call
        // fails.
        try { _version = (string)_app.Version; } catch { }

        CopyExtraFiles();
        OpenWorkbook(resume);
        // A settings backup still present here comes from an earlier run, so it holds the user's
        // real settings and is applied instead of reading Excel's current values.
        _original = ExcelSettings.LoadBackup();
        if (_original != null) { AppPaths.Log("前回の退避設定を復元: " + _original); _original.Apply(_app); }
        else { _original = ExcelSettings.Read(_app); AppPaths.Log("設定を退避: " + _original); }
        _original.SaveBackup();                        // クラッシュ時に復元できるよう即保存
        if (resume != null) RestoreSnapshot(resume);
        else ApplySetup();
        // Alerts come back only after setup, so setup runs without dialogs.
        _app.DisplayAlerts = true;
        _app.Visible       = true;
        _app.UserControl   = true;  // ユーザー起動相当（付箋返信ボタン等のUI要件）
        WaitForStartupBooks();
        try { _wb.Activate(); } catch { }
    }

    private static string InstalledVersion()
    {
        using var k = Registry.ClassesRoot.OpenSubKey(@"Excel.Application\CurVer");
        var cur = k?.GetValue("") as string;     // 例 "Excel.Application.16"
        // The version is the number after the last dot, so "Excel.Application.16" gives
        // "16.0". If the value is missing or not a number, the default "16.0" is returned.
        return cur != null && int.TryParse(cur.Split('.').Last(), out int ver) ? ver + ".0" : "16.0";  // 16.0 / 15.0 …
    }

    private const uint SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;
    private const int SW_RESTORE = 9;
    private const uint WM_CLOSE = 0x0010;
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
}
