namespace NorraLio.Office.Documents;

using NorraLio.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

/// <summary>Word と PowerPoint に late-binding で触るための共通処理と、ウィンドウ操作。</summary>
internal static class NativeOffice
{
    /// <summary>
    /// "Font.Bold" のような . 区切りのプロパティを順にたどって読む。"Windows[1]" は Windows を読んでから
    /// Item(1)。添字は整数（負でもよい）か文字列。
    /// </summary>
    public static object? Get(object target, string path)
    {
        object? current = target;
        foreach (var segment in path.Split('.'))
            current = Step(current ?? throw new InvalidOperationException("値がありません: " + path), segment);
        return current;
    }

    /// <summary>最後のプロパティの手前までを <see cref="Get"/> でたどり、最後のプロパティに value を書く。</summary>
    public static void Set(object target, string path, object? value)
    {
        var dot = path.LastIndexOf('.');
        var owner = dot < 0 ? target : Get(target, path[..dot]) ?? throw new InvalidOperationException("値がありません: " + path);
        Invoke(owner, path[(dot + 1)..], BindingFlags.SetProperty, [value]);
    }

    static object? Step(object target, string segment)
    {
        var open = segment.IndexOf('[');
        if (open < 0) return Invoke(target, segment, BindingFlags.GetProperty, null);
        if (!segment.EndsWith(']')) throw new ArgumentException("パスの書き方が違います: " + segment);
        var collection = Invoke(target, segment[..open], BindingFlags.GetProperty, null)
            ?? throw new InvalidOperationException("値がありません: " + segment);
        var index = segment[(open + 1)..^1];
        object key = int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : index;
        return Invoke(collection, "Item", BindingFlags.InvokeMethod | BindingFlags.GetProperty, [key]);
    }

    static object? Invoke(object target, string name, BindingFlags flags, object?[]? args) =>
        target.GetType().InvokeMember(name, flags, null, target, args, CultureInfo.InvariantCulture);

    /// <summary>JSON の値を COM に渡せる値にする。整数は int、ほかの数は double。</summary>
    public static object? Value(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt32(out var i) ? (object)i : v.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Null => null,
        _ => throw new InvalidDataException("設定できない値です: " + v.GetRawText()),
    };

    /// <summary>
    /// COM から読んだ値が期待値と同じか。数は差が tolerance 以内、真偽は Word の True（-1）と False（0）も
    /// 認める（混在の 9999999 などは一致しない）。文字列は序数比較、null は null か DBNull。
    /// </summary>
    public static bool Equal(object? actual, JsonElement expected, double tolerance)
    {
        if (actual is DBNull) actual = null;
        switch (expected.ValueKind)
        {
            case JsonValueKind.Null: return actual is null;
            case JsonValueKind.String: return actual is not null && Convert.ToString(actual, CultureInfo.InvariantCulture) == expected.GetString();
            case JsonValueKind.True:
            case JsonValueKind.False:
                var want = expected.ValueKind == JsonValueKind.True;
                if (actual is bool b) return b == want;
                return Number(actual) is double d && d == (want ? -1 : 0);
            case JsonValueKind.Number:
                var number = actual is bool flag ? (flag ? -1 : 0) : Number(actual);
                return number is double x && Math.Abs(x - expected.GetDouble()) <= tolerance;
            default: return false;
        }
    }

    static double? Number(object? value) => value switch
    {
        null or bool or string => null,
        IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>COM の参照を手放す。COM でなければ何もしない。失敗しても o は必ず null にする。</summary>
    public static void Release(ref object? o)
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
        o = null;
    }

    /// <summary>ウィンドウを持つプロセスの id。</summary>
    public static int ProcessId(int hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid;
    }

    /// <summary>ウィンドウを元のサイズに戻して置く。失敗はログに残すだけで、呼び出し元には返さない。</summary>
    public static void Place(int hwnd, int x, int y, int width, int height)
    {
        try
        {
            ShowWindow(hwnd, SW_RESTORE);
            for (int i = 0; i < 3; i++)
            {
                if (!SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_SHOWWINDOW))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!GetWindowRect(hwnd, out var r))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Success needs an exact match of all four edges; otherwise the move is retried,
                // up to three attempts.
                if (r.Left == x && r.Top == y && r.Right == x + width && r.Bottom == y + height)
                    return;
            }
            AppPaths.Log($"PlaceWindow: 指定した位置・サイズに収まりませんでした ({x},{y},{width},{height})");
        }
        catch (Exception e) { AppPaths.Log("PlaceWindow: " + e.Message); }
    }

    /// <summary>プロセスの終了を待つ。もう無いプロセスは終わったものとする。</summary>
    public static bool WaitForExit(int pid, int milliseconds)
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return true; }
        using (process) return process.WaitForExit(milliseconds);
    }

    /// <summary>Office との接続が切れた（Office が落ちた、プロキシが切り離された）ときの例外か。</summary>
    public static bool IsDisconnected(Exception e) => e switch
    {
        TargetInvocationException { InnerException: { } inner } => IsDisconnected(inner),
        InvalidComObjectException => true,
        COMException c => c.HResult is unchecked((int)0x80010108) // RPC_E_DISCONNECTED
            or unchecked((int)0x80010007) // RPC_E_SERVER_DIED
            or unchecked((int)0x80010012) // RPC_E_SERVER_DIED_DNE
            or unchecked((int)0x800706BA) // RPC_S_SERVER_UNAVAILABLE
            or unchecked((int)0x800706BE) // RPC_S_CALL_FAILED
            or unchecked((int)0x800401FD), // CO_E_OBJNOTCONNECTED
        _ => false,
    };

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
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            // The top-level enumeration stops once an object has been found.
            return found == null;
        }, IntPtr.Zero);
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
                var text = new StringBuilder(512);
                GetWindowText(top, text, text.Capacity);
                if (!text.ToString().StartsWith(Path.GetFileNameWithoutExtension(title), StringComparison.Ordinal)) return true;
            }
            found = top;
            return false;
        }, IntPtr.Zero);
        return (int)found;
    }

    static string ClassOf(IntPtr hwnd)
    {
        var sb = new StringBuilder(64);
        // Class names longer than the buffer are truncated. The compared names are short enough to
        // fit.
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    const uint SWP_NOZORDER = 0x0004, SWP_SHOWWINDOW = 0x0040;
    const int SW_RESTORE = 9;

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
    [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(
        IntPtr hwnd, uint id, ref Guid iid, [MarshalAs(UnmanagedType.IDispatch)] out object obj);
}
