/*
 * Launches an Office application from its own executable and finds its windows through user32
 * calls. StartNormal takes the executable path from ExePath, then polls DocumentWindow every 250
 * ms until the caller's application delegate turns a document window object into a non-null
 * result, for up to StartTimeout. A timeout leaves the process running and throws
 * OfficeStartException. Every other failure ends the process and returns null. ProcessId,
 * MainWindow and DocumentWindow match windows by owning process and by class name through ClassOf.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace NorraLio.Core;

/// <summary>
/// Office（Excel・Word・PowerPoint）のウィンドウ操作と、実行ファイルからの通常どおりの起動。
/// </summary>
[SupportedOSPlatform("windows")]
public static class OfficeWindows
{
    /// <summary>
    /// officeName（"Excel"・"Word"）を実行ファイル exeName から arguments で通常どおり起動し、frameClass の中の
    /// documentClass の文書ウィンドウの Window から application で COM オブジェクトを得る。実行ファイルが
    /// 見つからないか起動できないときは null、起動を待ちきれないときは例外（NorraLio.Core.OfficeStartException）。
    /// </summary>
    public static object? StartNormal(string officeName, string exeName, string arguments,
        string frameClass, string documentClass, Func<dynamic, object?> application, out int pid)
    {
        // pid stays 0 on every path that returns null or throws. It is set only once an object has
        // been obtained.
        pid = 0;
        var path = ExePath(officeName, exeName);
        // With no executable found, nothing is started and the result is the same null as a failed
        // start.
        if (path == null) return null;
        Process? process = null;
        try
        {
            // The process is started directly rather than through the shell, so process.Id belongs
            // to this Office process and can be matched against window owners.
            process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false })
                ?? throw new InvalidOperationException(officeName + " を起動できません。");
            // The timeout is checked before each poll, so the wait ends within about StartTimeout
            // plus one poll.
            var watch = Stopwatch.StartNew();
            object? app = null;
            while (app == null)
            {
                // This InvalidOperationException is not a TimeoutException, so it reaches the
                // general catch and the call returns null.
                if (process.HasExited)
                    throw new InvalidOperationException($"{officeName} が終了しました（終了コード {process.ExitCode}）。");
                if (watch.Elapsed > StartTimeout)
                    throw new TimeoutException(officeName + " の起動を待ちきれません。");
                // hwnd 0 accepts any frame window of the started process.
                var docWnd = DocumentWindow(process.Id, 0, frameClass, documentClass);
                if (docWnd != null)
                {
                    // A COMException from the delegate counts as "not ready yet" and the loop
                    // polls again. Any other exception leaves through the general catch.
                    try { app = application(docWnd); }
                    catch (COMException)
                    {
                        app = null;
                    }
                    finally
                    {
                        // The window object is released on every pass.
                        Marshal.FinalReleaseComObject(docWnd);
                    }
                }
                // With 250 ms pauses and a 90 s limit, there are at most about 360 polls.
                if (app == null) Thread.Sleep(250);
            }
            pid = process.Id;
            return app;
        }
        catch (TimeoutException ex)
        {
            // 普通に起動できない
            AppPaths.Log(officeName + " が起動しない（終了させずに残す）: " + ex.Message);
            // Throwing from a catch block is not caught by the sibling catch below, so this
            // exception reaches the caller and the process is not killed.
            throw new OfficeStartException(OfficeStartException.For(officeName));
        }
        catch (Exception ex)
        {
            // 実行ファイルを起動できないなどは、従来どおり起動する
            AppPaths.Log(officeName + " を通常起動できないため COM で起動: " + ex.Message);
            // Every other failure kills the process this call started and returns null, so the
            // caller can fall back to starting Office through COM.
            try { if (process != null && !process.HasExited) process.Kill(); } catch { }
            return null;
        }
        finally
        {
            // Disposing only releases the Process handle. It does not end Office, so a returned
            // instance stays running.
            process?.Dispose();
        }
    }

    /// <summary>起動を試してよい時間。普通に起動するときは数秒で終わる</summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Checks the App Paths entry first, then the LocalServer32 command of the COM class. A path is
    /// returned only if the file exists, and any exception is logged and gives null.
    /// </summary>
    private static string? ExePath(string officeName, string exeName)
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName))
            {
                var p = k?.GetValue(null) as string;
                if (p != null && File.Exists(p)) return p;
            }
            // If the App Paths entry is missing or points to a missing file, the path is taken
            // from the COM server registration of <officeName>.Application.
            using (var k = Registry.ClassesRoot.OpenSubKey(officeName + @".Application\CLSID"))
            {
                var clsid = k?.GetValue(null) as string;
                if (clsid == null) return null;
                using (var s = Registry.ClassesRoot.OpenSubKey(
                    @"CLSID\" + clsid + @"\LocalServer32"))
                {
                    var cmd = s?.GetValue(null) as string;
                    if (cmd == null) return null;
                    // A command such as "\"C:\dir\app.exe\" /automation" yields the text between
                    // the first two quotes. An unquoted "C:\dir\app.exe /automation" yields
                    // everything before the first space.
                    var p = cmd.StartsWith('"') ? cmd[1..cmd.IndexOf('"', 1)] : cmd.Split(' ')[0];
                    return File.Exists(p) ? p : null;
                }
            }
        }
        catch (Exception ex)
        {
            AppPaths.Log(officeName + " の場所を読めません: " + ex.Message);
            return null;
        }
    }

    /// <summary>ウィンドウを持つプロセスの id。</summary>
    public static int ProcessId(int hwnd)
    {
        // Only the process id is used. The thread id returned by the call is dropped.
        GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid;
    }

    /// <summary>ウィンドウを元のサイズに戻して置く。失敗はログに残すだけで、呼び出し元には返さない。</summary>
    public static void Place(int hwnd, int x, int y, int width, int height)
    {
        try
        {
            // SW_RESTORE brings a minimized or maximized window back to its normal state before it
            // is placed. ShowWindow's result is not checked.
            ShowWindow(hwnd, SW_RESTORE);
            // SetWindowPos の戻り値は検証する
            for (int i = 0; i < 3; i++)
            {
                // Up to three tries, each one setting the position and size and then reading the
                // rectangle back. For x=10, y=20, width=800, height=600, success needs the
                // rectangle (10,20,810,620).
                if (!SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_SHOWWINDOW))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // GetLastWin32Error is meaningful here because both imports declare SetLastError =
                // true.
                if (!GetWindowRect(hwnd, out var r))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (r.Left == x && r.Top == y && r.Right == x + width && r.Bottom == y + height)
                    return;
            }
            // After three mismatches the result is only logged, and the window stays wherever the
            // last try left it.
            AppPaths.Log($"PlaceWindow: 指定した位置・サイズに収まりませんでした ({x},{y},{width},{height})");
        }
        catch (Exception e) { AppPaths.Log("PlaceWindow: " + e.Message); }
    }

    /// <summary>
    /// pid の frameClass のウィンドウ（hwnd が 0 でなければそのウィンドウだけ）の中にある documentClass の
    /// 子ウィンドウから、Office の Window オブジェクトを得る（OBJID_NATIVEOM）。無ければ null。
    /// </summary>
    public static object? DocumentWindow(int pid, int hwnd, string frameClass, string documentClass)
    {
        object? found = null;
        EnumWindows((top, _) =>
        {
            GetWindowThreadProcessId(top, out var p);
            // Returning true continues the enumeration.
            if (p != (uint)pid || (hwnd != 0 && top != hwnd) || ClassOf(top) != frameClass) return true;
            EnumChildWindows(top, (child, __) =>
            {
                if (ClassOf(child) != documentClass) return true;
                var iid = new Guid("00020400-0000-0000-C000-000000000046"); // IDispatch
                // OBJID_NATIVEOM
                if (AccessibleObjectFromWindow(child, 0xFFFFFFF0u, ref iid, out var o) == 0)
                {
                    // The child enumeration stops at the first document window that provides an
                    // object.
                    found = o;
                    // Returning false stops the child enumeration. The top-level callback then
                    // sees found set.
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            // The top-level enumeration continues only while nothing has been found, so the first
            // match across all frames wins.
            return found == null;
        }, IntPtr.Zero);
        // The returned object belongs to the caller, which must release it, as StartNormal does
        // with FinalReleaseComObject.
        return found;
    }

    /// <summary>
    /// pid の windowClass の最上位ウィンドウ。title があれば、題名がその名前（拡張子は省いてもよい）で
    /// 始まるものだけ。無ければ 0。
    /// </summary>
    public static int MainWindow(int pid, string windowClass, string? title)
    {
        var found = IntPtr.Zero;
        EnumWindows((top, _) =>
        {
            GetWindowThreadProcessId(top, out var p);
            if (p != (uint)pid || ClassOf(top) != windowClass) return true;
            if (title is not null)
            {
                // A title longer than the buffer comes back cut to 511 characters. This matters
                // only when the wanted prefix is longer than that.
                var text = new StringBuilder(512);
                GetWindowText(top, text, text.Capacity);
                // Path.GetFileNameWithoutExtension also drops any directory, so "C:\d\Report.pptx"
                // gives the prefix "Report". The comparison is ordinal, so case counts.
                if (!text.ToString().StartsWith(Path.GetFileNameWithoutExtension(title), StringComparison.Ordinal)) return true;
            }
            found = top;
            return false;
        }, IntPtr.Zero);
        return (int)found;
    }

    /// <summary>
    /// Class names longer than 63 characters come back cut and will not equal a longer expected
    /// name.
    /// </summary>
    static string ClassOf(IntPtr hwnd)
    {
        var sb = new StringBuilder(64);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>
    /// SWP_NOZORDER makes SetWindowPos ignore its insert-after argument, which is why Place passes
    /// IntPtr.Zero.
    /// </summary>
    const uint SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;
    const int SW_RESTORE = 9;

    /// <summary>
    /// Matches the Win32 RECT layout. Right and Bottom are the left edge plus width and the top
    /// edge plus height, which Place compares against.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WindowRect { public int Left, Top, Right, Bottom; }

    delegate bool EnumProc(IntPtr hwnd, IntPtr param);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, IntPtr param);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern bool GetWindowRect(IntPtr hWnd, out WindowRect rect);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
    /// <summary>
    /// Returns an HRESULT. DocumentWindow treats only 0 (S_OK) as success.
    /// </summary>
    [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(
        IntPtr hwnd, uint id, ref Guid iid, [MarshalAs(UnmanagedType.IDispatch)] out object obj);
}
