/*
 * Shuts down the Excel instance this host drove and puts back what it changed: macro settings held
 * by the registry session and Excel options saved in a backup. Close captures the registry
 * entries, applies the stored original options, then hands the COM object to ExitExcel and keeps
 * the captured entries afterwards. RestoreLeftovers does the same cleanup for an earlier run that
 * stopped midway, starting a hidden Excel only when a settings backup exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    public void Close()
    {
        // With no Excel object, the only remaining step is disposing the registry session if this
        // host owns it.
        if (_app == null)
        {
            if (_ownsRegistrySession) _registrySession.Dispose();
            return;
        }

        List<ExcelRegistrySession.Entry>? saved = null;
        try { saved = _registrySession.Capture(); }
        catch (Exception ex) { AppPaths.Log("マクロ設定の保持に失敗: " + ex.Message); }

        var original = _original;
        _original = null;
        // With no original options there is nothing to restore, so the backup can be deleted; if
        // Apply returns false or throws, the backup stays for RestoreLeftovers.
        var restore = original == null;
        if (original != null)
        {
            try { restore = original.Apply(_app); }
            catch (Exception ex) { AppPaths.Log("設定の復元に失敗: " + ex.Message); }
        }
        CloseWorkbook();
        ExitExcel(ref _app!, _pid, _launchedNormally);
        _pid = 0;

        // If Capture failed, saved stays null and nothing is kept.
        if (saved != null) _registrySession.Keep(saved);
        if (_ownsRegistrySession) _registrySession.Dispose();
        if (restore) ExcelSettings.DeleteBackup();
    }

    private static void ExitExcel(ref object app, int pid, bool launchedNormally)
    {
        var hwnd = nint.Zero;
        // 利用者が開いたブックがあれば閉じない。マクロ用だけなら閉じて構わない。
        bool keepsUserWorkbook = KeepsUserWorkbooks(app);

        if (keepsUserWorkbook)
        {
            try { dynamic a = app; a.Visible = true; a.UserControl = true; }
            catch { }
            AppPaths.Log("演習用の Excel に利用者のブックが開いているので、Excel は閉じずに残す");
        }
        else if (launchedNormally)
        {
            // The window handle is read before the object is released so WM_CLOSE can still be
            // posted; this Excel is hidden rather than told to quit.
            try { hwnd = new nint((int)((dynamic)app).Hwnd); } catch { }
            try { ((dynamic)app).Visible = false; } catch { }
        }
        else
        {
            try { ((dynamic)app).Quit(); } catch { }
        }

        Release(ref app);
        // Collecting twice lets the runtime drop remaining COM references before the process is
        // waited on.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Without a process id, or with a user workbook kept open, there is no process to wait on
        // or kill.
        if (pid == 0 || keepsUserWorkbook) return;

        try
        {
            var process = Process.GetProcessById(pid);
            if (hwnd != nint.Zero) PostMessage(hwnd, WM_CLOSE, 0, 0);
            // A normally launched Excel gets 10 seconds to exit and others get 5, after which the
            // process is killed.
            if (!process.WaitForExit(launchedNormally ? 10000 : 5000))
            {
                AppPaths.Log("Excel が終わらないので終了させる（ウィンドウ" + (hwnd != nint.Zero && IsWindow(hwnd) ? "あり" : "なし") + "）");
                process.Kill();
            }
        }
        catch { }
    }

    // 前回の起動が途中で止まっていたときの後始末。Excel を始める前に動かす。
    public static void RestoreLeftovers()
    {
        try { if (new ExcelRegistrySession().RecoverLeftover()) AppPaths.Log("前回のマクロ設定を元に戻した"); }
        catch (Exception ex) { AppPaths.Log("前回のマクロ設定を戻せません: " + ex.Message); }

        var backup = ExcelSettings.LoadBackup();
        if (backup == null) return;

        object? app = null;
        var pid = 0;
        var launchedNormally = false;
        try
        {
            app = ExcelLauncher.Start(true, InstalledVersion(), out pid, out launchedNormally);
            dynamic a = app!;
            try { a.Visible = false; } catch { }
            a.DisplayAlerts = false;
            if (backup.PersistentOnly().Apply(app)) { ExcelSettings.DeleteBackup(); AppPaths.Log("前回の Excel の設定を元に戻した: " + backup); }
            a.DisplayAlerts = true;
        }
        catch (Exception ex)
        {
            AppPaths.Log("前回の Excel の設定を戻せません: " + ex.Message);
            // Only start failures propagate, after finally has closed any Excel that did start;
            // other errors are just logged.
            if (ex is OfficeStartException) throw;
        }
        finally
        {
            if (app != null) ExitExcel(ref app, pid, launchedNormally);
        }
    }
}
