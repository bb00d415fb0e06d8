using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using NorraLio.Core;
using Microsoft.Win32;

namespace NorraLio.Office.Documents;

/// <summary>
/// Word を起動する。普通に起動できるときはそれを使う。
///
/// Word を普通に起動できないときは、従来どおり COM で起動する。ただし
/// 普通に起動を試して起動を待ちきれないときは例外（NorraLio.Core.OfficeStartException）。
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WordLauncher
{
    /// <summary>
    /// Word を実行ファイルから通常どおり起動し、COM オブジェクトを得る。
    /// blank には文書ウィンドウの文書を返す。実行ファイルが見つからないか
    /// 起動できないときは null、起動を待ちきれないときは例外
    /// （NorraLio.Core.OfficeStartException）。
    /// </summary>
    public static object? StartNormal(out int pid, out object? blank)
    {
        pid = 0;
        blank = null;
        var path = ExePath();
        if (path == null) return null;
        Process? process = null;
        try
        {
            // The process is started directly rather than through the shell, so process.Id belongs
            // to Word and can be matched against window owners.
            process = Process.Start(new ProcessStartInfo(path, "/w /q")
                { UseShellExecute = false })
                ?? throw new InvalidOperationException("Word を起動できません。");
            var watch = Stopwatch.StartNew();
            object? app = null;
            // The loop ends only when a document window yields an Application object. Until then
            // it polls every 250 ms until the process exits or StartTimeout passes.
            while (app == null)
            {
                if (process.HasExited)
                    throw new InvalidOperationException(
                        $"Word が終了しました（終了コード {process.ExitCode}）。");
                if (watch.Elapsed > StartTimeout)
                    throw new TimeoutException("Word の起動を待ちきれません。");
                var docWnd = NativeOffice.DocumentWindow(process.Id, 0, "OpusApp", "_WwG");
                if (docWnd != null)
                {
                    try
                    {
                        app = ((dynamic)docWnd).Application;
                        blank = ((dynamic)docWnd).Document;
                    }
                    catch (COMException)
                    {
                        // A COM error while the window is still starting up is treated as not
                        // ready yet, so polling continues.
                        app = null;
                        blank = null;
                    }
                    finally
                    {
                        // The window object is released on every pass. Only app and blank are
                        // kept.
                        Marshal.FinalReleaseComObject(docWnd);
                    }
                }
                if (app == null) Thread.Sleep(250);
            }
            pid = process.Id;
            return app;
        }
        catch (TimeoutException ex)
        {
            // 普通に起動できない
            AppPaths.Log("Word が起動しない（終了させずに残す）: " + ex.Message);
            // On a timeout the Word process is left running, not killed, and only the document
            // reference is released before OfficeStartException is thrown.
            if (blank != null)
                try { Marshal.FinalReleaseComObject(blank); } catch { }
            blank = null;
            throw new OfficeStartException(
                OfficeStartException.For("Word"));
        }
        catch (Exception ex)
        {
            // 実行ファイルを起動できないなどは、従来どおり起動する
            AppPaths.Log("Word を通常起動できないため COM で起動: " + ex.Message);
            // Every other failure kills the process this call started and returns null, so the
            // caller can fall back to starting Word through COM.
            try { if (process != null && !process.HasExited) process.Kill(); } catch { }
            blank = null;
            return null;
        }
        finally
        {
            // Disposing only releases the Process handle. It does not end Word, so a returned
            // instance stays running.
            process?.Dispose();
        }
    }

    /// <summary>起動を試してよい時間。普通に起動するときは数秒で終わる</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);

    private static string? ExePath()
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe"))
            {
                var p = k?.GetValue(null) as string;
                if (p != null && File.Exists(p)) return p;
            }
            // If the App Paths entry is missing or points to a missing file, the path is taken
            // from the COM server registration of Word.Application.
            using (var k = Registry.ClassesRoot.OpenSubKey(@"Word.Application\CLSID"))
            {
                var clsid = k?.GetValue(null) as string;
                if (clsid == null) return null;
                using (var s = Registry.ClassesRoot.OpenSubKey(
                    @"CLSID\" + clsid + @"\LocalServer32"))
                {
                    var cmd = s?.GetValue(null) as string;
                    if (cmd == null) return null;
                    // A quoted command line yields the text inside the first pair of quotes. An
                    // unquoted one yields everything before the first space.
                    var p = cmd.StartsWith('"') ? cmd[1..cmd.IndexOf('"', 1)] : cmd.Split(' ')[0];
                    return File.Exists(p) ? p : null;
                }
            }
        }
        catch (Exception ex)
        {
            AppPaths.Log("Word の場所を読めません: " + ex.Message);
            return null;
        }
    }
}
