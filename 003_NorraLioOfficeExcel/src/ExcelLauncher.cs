using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using NorraLio.Core;
using Microsoft.Win32;

namespace NorraLio.Office.Excel;

/// <summary>
/// Excel を起動する。normal のときは利用者と同じく EXCEL.EXE から起動し（XLSTART・Security の
/// レジストリ値・クイック アクセス ツールバーが効く）、できなければ COM で起動する。
/// 普通に起動を試して起動を待ちきれないときは例外（NorraLio.Core.OfficeStartException）。
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ExcelLauncher
{
    /// <summary>Excel.Application を返す。launchedNormally は EXCEL.EXE から起動したか、pid はその Excel。</summary>
    public static object Start(bool normal, out int pid, out bool launchedNormally)
    {
        if (normal && StartNormal(out pid) is { } app)
        {
            launchedNormally = true;
            return app;
        }
        launchedNormally = false;
        var type = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Excel が見つかりません。Microsoft Excel がインストールされているか確認してください。");
        dynamic com = Activator.CreateInstance(type)!;
        GetWindowThreadProcessId(new IntPtr((int)com.Hwnd), out var p);
        pid = (int)p;
        return com;
    }

    /// <summary>
    /// Excel を実行ファイルから通常どおり起動し、ブックのウィンドウから COM オブジェクトを得る。
    /// 実行ファイルが見つからないか起動できないときは null、起動を待ちきれないときは例外。
    /// </summary>
    private static object? StartNormal(out int pid)
    {
        pid = 0;
        var path = ExePath();
        if (path == null) return null;
        Process? process = null;
        try
        {
            // /x starts a separate Excel process even when the learner already has Excel open, so
            // process.Id belongs to this Excel and can be matched against window owners.
            process = Process.Start(new ProcessStartInfo(path, "/x") { UseShellExecute = false })
                ?? throw new InvalidOperationException("Excel を起動できません。");
            var watch = Stopwatch.StartNew();
            object? app = null;
            // Polls every 250 ms until a workbook window yields the Application object.
            while (app == null)
            {
                if (process.HasExited)
                    throw new InvalidOperationException($"Excel が終了しました（終了コード {process.ExitCode}）。");
                if (watch.Elapsed > StartTimeout)
                    throw new TimeoutException("Excel の起動を待ちきれません。");
                var window = BookWindow((uint)process.Id);
                if (window != null)
                {
                    try { app = ((dynamic)window).Application; }
                    catch (COMException) { app = null; } // 起動の途中
                    finally { Marshal.FinalReleaseComObject(window); }
                }
                if (app == null) Thread.Sleep(250);
            }
            pid = process.Id;
            return app;
        }
        catch (TimeoutException ex)
        {
            // 普通に起動できない。Excel は終了させずに残す
            AppPaths.Log("Excel が起動しない（終了させずに残す）: " + ex.Message);
            throw new OfficeStartException(OfficeStartException.For("Excel"));
        }
        catch (Exception ex)
        {
            // 実行ファイルを起動できないなどは、COM で起動する
            AppPaths.Log("Excel を通常起動できないため COM で起動: " + ex.Message);
            try { if (process != null && !process.HasExited) process.Kill(); } catch { }
            return null;
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>起動を試してよい時間。普通に起動するときは数秒で終わる</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);

    private static string? ExePath()
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe"))
            {
                var p = k?.GetValue(null) as string;
                if (p != null && File.Exists(p)) return p;
            }
            // Otherwise the path comes from the COM server registration of Excel.Application.
            using (var k = Registry.ClassesRoot.OpenSubKey(@"Excel.Application\CLSID"))
            {
                var clsid = k?.GetValue(null) as string;
                if (clsid == null) return null;
                using var s = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\LocalServer32");
                var cmd = s?.GetValue(null) as string;
                if (cmd == null) return null;
                var p = cmd.StartsWith('"') ? cmd[1..cmd.IndexOf('"', 1)] : cmd.Split(' ')[0];
                return File.Exists(p) ? p : null;
            }
        }
        catch (Exception ex)
        {
            AppPaths.Log("Excel の場所を読めません: " + ex.Message);
            return null;
        }
    }

    private delegate bool EnumProc(IntPtr hwnd, IntPtr param);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr param);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromWindow(
        IntPtr hwnd, uint id, ref Guid iid, [MarshalAs(UnmanagedType.IDispatch)] out object obj);

    /// <summary>pid の Excel のブックのウィンドウ（XLMAIN の中の EXCEL7）の Window。無ければ null</summary>
    private static object? BookWindow(uint pid)
    {
        object? found = null;
        EnumWindows((top, _) =>
        {
            GetWindowThreadProcessId(top, out var p);
            if (p != pid || ClassOf(top) != "XLMAIN") return true;
            EnumChildWindows(top, (child, __) =>
            {
                if (ClassOf(child) != "EXCEL7") return true;
                var iid = new Guid("00020400-0000-0000-C000-000000000046"); // IDispatch
                // OBJID_NATIVEOM
                if (AccessibleObjectFromWindow(child, 0xFFFFFFF0u, ref iid, out var o) == 0) { found = o; return false; }
                return true;
            }, IntPtr.Zero);
            return found == null;
        }, IntPtr.Zero);
        return found;
    }

    private static string ClassOf(IntPtr hwnd)
    {
        var sb = new StringBuilder(64);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }
}
