/*
 * Resolves and creates the per-user folders the app writes to: a local root for logs, work copies,
 * temp files and the last grading report, and a roaming data folder for settings and progress. The
 * first read of Data in a process moves legacy progress and settings files out of the local root.
 * Each getter creates its folder on access, so callers can write into the returned paths directly.
 */
using System.IO;

namespace NorraLio.Core;

/// <summary>作業ファイルと設定の置き場。
/// <para>練習用ファイルはすべて <c>%LocalAppData%</c>/NorraLio/work に複製して開く。</para></summary>
public static class AppPaths
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("", "S2223", Justification = "起動ごとに一度だけ実行するため staticにする")]
    private static bool _migrated;
    /// <summary>課題ファイルを置くデスクトップ。</summary>
    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>%LocalAppData%/NorraLio ─ ログや作業ファイルなど、端末ごとに書くもの（旧版の設定もここ）。</summary>
    public static string Root
    {
        get
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraLio");
            // Runs on every read, so callers never see a missing folder; CreateDirectory does not
            // fail when the folder already exists.
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>%AppData%/NorraLio ─ 設定と進捗の置き場。初めて参照したときに旧版の設定を引っ越す。</summary>
    public static string Data
    {
        get
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorraLio");
            Directory.CreateDirectory(p);
            MigrateOnce(p);
            return p;
        }
    }

    /// <summary>旧版が <see cref="Root"/> に置いた進捗（progress/）と設定（options.json・settings-backup.*.json）を、
    /// 起動ごとに一度だけ <see cref="Data"/> へ移す。移動先に既にあるものは移さない。</summary>
    private static void MigrateOnce(string data)
    {
        if (_migrated) return;
        _migrated = true;

        string root = Root;
        try
        {
            string oldProgress = Path.Combine(root, "progress");
            string newProgress = Path.Combine(data, "progress");
            // The whole progress folder moves only when Data has none; if both exist, the old one
            // stays in Root untouched.
            if (Directory.Exists(oldProgress) && !Directory.Exists(newProgress)) Directory.Move(oldProgress, newProgress);
            foreach (string f in Directory.EnumerateFiles(root, "*.json"))
            {
                string name = Path.GetFileName(f);
                // Only options.json and settings-backup.* files are candidates; other JSON files
                // in Root are skipped.
                if (name != "options.json" && !name.StartsWith("settings-backup.")) continue;
                string to = Path.Combine(data, name);
                // A file already in Data wins and the old copy is left in Root.
                if (!File.Exists(to)) File.Move(f, to);
            }
        }
        catch (Exception ex) { Log("データの引っ越しに失敗: " + ex.Message); }
    }

    /// <summary>課題を複製して開く作業場（<c>%LocalAppData%</c>/NorraLio/work）。</summary>
    public static string Work => Ensure(Path.Combine(Root, "work"));

    /// <summary>一時フォルダ（<c>%LocalAppData%</c>/NorraLio/temp）。</summary>
    public static string Temp => Ensure(Path.Combine(Root, "temp"));

    /// <summary>アプリの設定を書き換える前に取っておく控え。アプリ名ごとに別ファイルにする。</summary>
    public static string SettingsBackup(string app) => Path.Combine(Data, "settings-backup." + app + ".json");

    /// <summary>失敗時の調査用ログ（<c>%LocalAppData%</c>/NorraLio/log.txt）。</summary>
    public static string LogFile => Path.Combine(Root, "log.txt");

    /// <summary>ログへ一行追記する。書けない環境でも本来の処理を止めない。</summary>
    public static void Log(string msg)
    {
        // Because Root is read inside the try, a failure to create the folder is swallowed along
        // with write errors.
        try { File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}"); }
        catch { /* ログできない場合は黙る */ }
    }

    /// <summary>直近の採点結果を last-grade.txt に書き出す。</summary>
    public static void WriteGradeReport(ProjectDef p, IEnumerable<TaskResult> results)
    {
        try
        {
            var lines = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {p.Subject}/{p.Id}" };
            foreach (var r in results)
            {
                lines.Add($"問{r.Task.DisplayNo}（タスク{r.Task.No}）: {(r.Ok ? "○" : "×")}");
                // Each check is indented under its task, and its detail is appended after an
                // ellipsis only when non-null.
                foreach (var c in r.Checks) lines.Add($"  {(c.Ok ? "✓" : "✗")} {c.Label}{(c.Detail == null ? "" : " … " + c.Detail)}");
            }
            // Overwrites the previous file, so only the latest grading run is kept.
            File.WriteAllLines(Path.Combine(Root, "last-grade.txt"), lines);
        }
        catch { /* ログできない場合は黙って進める */ }
    }

    /// <summary>課題ファイルを作業場へ複製し、書き込めるようにして複製のパスを返す。
    /// 作業場に残る前回の複製は消す（開いたままのものは残る）。</summary>
    public static string CopyToWork(ProjectDef p)
    {
        string dir = Ensure(Path.Combine(Work, p.Subject, p.Id));
        // Failed deletes are ignored, so a copy still open elsewhere survives next to the new one.
        foreach (string f in Directory.EnumerateFiles(dir)) { try { File.Delete(f); } catch { /* まだ開いているもの */ } }
        // The time suffix keeps the new name apart from a survivor; e.g. Id "q1", a source ending
        // in .docx, at 14:05:09 gives q1_140509.docx.
        string dst = Path.Combine(dir, $"{p.Id}_{DateTime.Now:HHmmss}{Path.GetExtension(p.File)}");
        File.Copy(p.FilePath, dst, overwrite: true);
        // Clears attributes such as read-only carried over from the source, so the copy can be
        // edited and saved.
        File.SetAttributes(dst, FileAttributes.Normal);
        return dst;
    }

    private static string Ensure(string d) { Directory.CreateDirectory(d); return d; }
}
