/*
 * Keeps a first-run flag as a file in the data folder, or in dir when one is given; only whether
 * the file exists matters, not what it contains. Write and delete errors are logged and swallowed,
 * and a failed existence check reads as not pending.
 */
namespace NorraLio.Core;

/// <summary>初回起動の印（データフォルダのファイル。中身は見ない）。</summary>
public static class FirstOpen
{
    public const string FileName = "first-open.pending";

    private static string PathIn(string? dir) => Path.Combine(dir ?? AppPaths.Data, FileName);

    /// <summary>印をつける。</summary>
    public static void MarkPending(string? dir = null)
    {
        try { File.WriteAllText(PathIn(dir), DateTime.UtcNow.ToString("o")); }
        catch (Exception ex) { AppPaths.Log("FirstOpen: " + ex.Message); }
    }

    /// <summary>印がついているか。</summary>
    public static bool IsPending(string? dir = null)
    {
        try { return File.Exists(PathIn(dir)); }
        catch { return false; }
    }

    /// <summary>印を消す。</summary>
    public static void Sent(string? dir = null)
    {
        try { File.Delete(PathIn(dir)); }
        catch (Exception ex) { AppPaths.Log("FirstOpen: " + ex.Message); }
    }
}
