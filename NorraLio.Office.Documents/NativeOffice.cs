/*
 * Gives late-bound access to Office COM objects through reflection's InvokeMember. Get walks a
 * dotted path one Step at a time, and Set reuses Get to reach the owner of the last property.
 * Every member call goes through Invoke, which rethrows the member's own exception, so callers can
 * pass it to IsDisconnected. Value turns JSON into COM arguments, and Equal compares values read
 * back against JSON expectations. Release and WaitForExit help end a session.
 */
namespace NorraLio.Office.Documents;

using NorraLio.Core;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>Word と PowerPoint に late-binding で触るための共通処理（ウィンドウ操作は Core の OfficeWindows）。</summary>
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
        // A path without a dot sets the property on target itself. "Font.Bold" reads Font, then
        // sets Bold on it.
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
        // "Slides[-1]" passes the int -1, while "Styles[Normal]" passes the string "Normal"
        // unchanged.
        object key = int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : index;
        // Both flags are given so that Item resolves whether the collection exposes it as a method
        // or as an indexed property.
        return Invoke(collection, "Item", BindingFlags.InvokeMethod | BindingFlags.GetProperty, [key]);
    }

    static object? Invoke(object target, string name, BindingFlags flags, object?[]? args)
    {
        // InvokeMember wraps the member's error; the inner one (a busy Office's COMException) is rethrown.
        try { return target.GetType().InvokeMember(name, flags, null, target, args, CultureInfo.InvariantCulture); }
        catch (TargetInvocationException ex) when (ex.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }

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
        // DBNull is mapped to null first, so every case below treats it as null.
        if (actual is DBNull) actual = null;
        switch (expected.ValueKind)
        {
            case JsonValueKind.Null: return actual is null;
            // Numbers are turned into text with the invariant culture, so a read value of 1.5
            // matches the expected string "1.5".
            case JsonValueKind.String: return actual is not null && Convert.ToString(actual, CultureInfo.InvariantCulture) == expected.GetString();
            case JsonValueKind.True:
            case JsonValueKind.False:
                var want = expected.ValueKind == JsonValueKind.True;
                if (actual is bool b) return b == want;
                // If true is expected, an actual -1 matches, while 1 or 9999999 does not.
                return Number(actual) is double d && d == (want ? -1 : 0);
            case JsonValueKind.Number:
                // A bool read against a numeric expectation becomes -1 or 0, so true matches an
                // expected -1 with tolerance 0.
                var number = actual is bool flag ? (flag ? -1 : 0) : Number(actual);
                // An actual 12.04 against an expected 12 with tolerance 0.05 gives 0.04, which is
                // within the tolerance.
                return number is double x && Math.Abs(x - expected.GetDouble()) <= tolerance;
            default: return false;
        }
    }

    /// <summary>
    /// Strings never count as numbers, so the text "12" does not equal an expected 12. Bools are
    /// handled by the callers above.
    /// </summary>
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
                // Any exception from the release is swallowed.
                if (Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o);
            }
            catch { }
        }
        o = null;
    }

    /// <summary>プロセスの終了を待つ。もう無いプロセスは終わったものとする。</summary>
    public static bool WaitForExit(int pid, int milliseconds)
    {
        Process process;
        // GetProcessById throws ArgumentException when no process has that id, which counts as
        // already exited.
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return true; }
        // Returns false when the process is still running after the given milliseconds. The
        // Process handle is disposed either way.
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
}
