/*
 * Decides whether Excel must stay open because user workbooks remain, closing without saving the
 * workbooks that need no keeping. KeepsUserWorkbooks walks the open workbooks and closes those
 * opened from a startup folder, a hidden PERSONAL.XLSB, and new books that are saved or empty. Any
 * other workbook, a failed close or a failed scan makes it return true. StartupFolders supplies
 * the folder set it matches book paths against.
 */
using System;
using System.IO;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    /// <summary>
    /// 出力前の掃除後に Excel に残っているブックを確認する。スタートアップフォルダから開かれたブック、
    /// 見えない PERSONAL.XLSB、内容のない新規ブックは Save:=false で閉じる。
    /// 保存先のあるブックや内容のある未保存ブックが残る、または状態を確認できないなら、
    /// Excel ごと残して呼び出し側に判断を委ねるため true を返す。
    /// </summary>
    private static bool KeepsUserWorkbooks(dynamic app)
    {
        // Starts false and is only ever set to true, so one kept book, failed close or scan error
        // decides the result.
        bool keepsBooks = false;
        try
        {
            app.DisplayAlerts = false; // 「変更を保存しますか？」を出さない
            var startupFolders = StartupFolders(app);
            dynamic books = app.Workbooks; // 閉じると番号が詰まるので後ろから回す
            for (int i = books.Count; i >= 1; i--)
            {
                dynamic book = books[i];
                bool hasVisibleWindow = false;
                // A failure reading windows leaves hasVisibleWindow false, which still lets a
                // pathless PERSONAL.XLSB count as the hidden personal book.
                try
                {
                    // ウィンドウが見えているブックはユーザーの目に触れたもの
                    foreach (dynamic window in book.Windows)
                        if ((bool)window.Visible) hasVisibleWindow = true;
                }
                catch
                {
                }
                bool saved = (bool)book.Saved;
                string path = (string)book.Path;
                // Both sides lack a trailing backslash and the set ignores case, so a path of
                // C:\X\XLSTART\ matches an entry c:\x\xlstart.
                bool fromStartupFolder = path.Length > 0 && startupFolders.Contains(path.TrimEnd('\\')); // スタートアップフォルダから開かれたブック
                string name = (string)book.Name;
                // 見えない PERSONAL.XLSB（個人用マクロブック）
                bool personalBook = !hasVisibleWindow && path.Length == 0 && name.Equals("PERSONAL.XLSB", StringComparison.OrdinalIgnoreCase);
                // A pathless book that is Saved, or that IsEmpty reports as empty, does not meet
                // this test and is closed below.
                if (!fromStartupFolder && !personalBook && (path.Length > 0 || !saved && !IsEmpty(app, book)))
                {
                    keepsBooks = true;
                    Release(ref book);
                    continue;
                }
                try
                {
                    // 未保存の変更も含めて閉じる
                    book.Close(false);
                    AppPaths.Log((fromStartupFolder ? "起動時に開いたブック" : hasVisibleWindow ? "新しいブック" : "隠れたブック") + "を保存せずに閉じる:" + name + (saved ? "" : "（変更あり）"));
                }
                catch (Exception ex)
                {
                    keepsBooks = true;
                    AppPaths.Log(name + " を閉じられません: " + ex.Message);
                }
                Release(ref book);
            }
            Release(ref books);
        }
        catch (Exception ex)
        {
            keepsBooks = true;
            AppPaths.Log("ブックの確認に失敗（Excel は残す）: " + ex.Message);
        }
        finally
        {
            // Runs after any failure too; an error here is ignored so the result is still
            // returned.
            try { app.DisplayAlerts = true; } catch { }
        }
        return keepsBooks;
    }

    /// <summary>Excel が起動時にブックを開くフォルダー（XLSTART・代替スタートアップ・Excel の XLSTART）。末尾の \ なし。</summary>
    private static HashSet<string> StartupFolders(dynamic app)
    {
        HashSet<string> folders = new(StringComparer.OrdinalIgnoreCase);
        void Add(Func<string> read)
        {
            // Each source is read in its own try, so one failing property does not drop the
            // others, and empty results are skipped.
            try { var folder = read().TrimEnd('\\'); if (folder.Length > 0) folders.Add(folder); }
            catch { }
        }
        Add(() => (string)app.StartupPath);
        Add(() => (string)app.AltStartupPath);
        // An empty app.Path yields an empty string, which Add skips.
        Add(() => (string)app.Path is { Length: > 0 } path ? Path.Combine(path, "XLSTART") : "");
        return folders;
    }
}
