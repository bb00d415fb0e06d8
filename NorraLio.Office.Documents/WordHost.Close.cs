/*
 * Closes a Word COM session and can also save a report copy of the open document. When the host
 * started Word itself, Close checks that Word still answers, reapplies and verifies each saved
 * original setting, closes the document without saving, and quits Word only if no documents
 * remain. It then releases the COM references, resets the session fields and waits for the process
 * to exit. Whether Word exited decides how user settings are restored, whether the settings backup
 * is deleted and whether leftovers are restored now.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// Word の COM ホスト。
/// </summary>
public sealed partial class WordHost : IOfficeHost, IDisposable
{
    public string SaveReportCopy()
    {
        if (_document is null)
        {
            throw new InvalidOperationException("演習が開かれていません。");
        }
        EnsureConnected();

        // A GUID in the name gives each call a separate .docx under the temp folder, built from
        // the document's WordOpenXML.
        string path = Path.Combine(AppPaths.Temp, $"report_{Guid.NewGuid():N}.docx");
        WordReport.Write((string)((dynamic)_document).WordOpenXML, path);
        return path;
    }

    public void Close()
    {
        // Cleared first so values captured by an earlier close do not linger; FinishUserSettings
        // may set it again.
        _closedUserValues = null;

        if (_app is null)
        {
            FinishUserSettings(true);
            return;
        }

        // The pid and ownership are copied here because the fields are reset below, before the
        // exit wait uses them.
        int pid = _pid;
        bool wasOwned = _ownsApplication;

        bool quitRequested = false;
        bool quitFailed = false;
        bool restored = true;

        if (_ownsApplication)
        {
            try { EnsureConnected(); } catch { }

            try
            {
                // Probe only: if reading Documents.Count throws, Word is treated as unreachable
                // and no setting is reapplied.
                _ = (int)((dynamic)_app).Documents.Count;
            }
            catch
            {
                restored = false;
            }

            if (restored)
            {
                foreach ((string path, JsonElement value) in _originalSettings)
                {
                    try
                    {
                        ApplyTrackedValue(path, value);

                        // Each setting is read back and compared with tolerance 0.01; any mismatch
                        // or exception leaves restored false, which keeps the backup file.
                        if (!NativeOffice.Equal(ReadTrackedValue(path), value, 0.01))
                        {
                            restored = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        restored = false;
                        AppPaths.Log($"Word 設定復元 {path}: {ex.Message}");
                    }
                }
            }

            if (_document is not null)
            {
                try { ((dynamic)_document).Close(SaveChanges: 0); }
                catch (Exception ex) { AppPaths.Log("Word 文書終了: " + ex.Message); }
            }

            try
            {
                // Word quits only when no documents are left; otherwise it stays running and
                // quitFailed skips the exit wait.
                if ((int)((dynamic)_app).Documents.Count == 0)
                {
                    ((dynamic)_app).Quit(SaveChanges: 0);
                    quitRequested = true;
                }
                else
                {
                    quitFailed = true;
                }
            }
            catch (Exception ex)
            {
                AppPaths.Log("Word 終了: " + ex.Message);
            }
        }

        NativeOffice.Release(ref _document);
        NativeOffice.Release(ref _app);

        // Both flags are taken before Clear empties the dictionary.
        bool hadSettings = _originalSettings.Count > 0;
        bool onlyDocumentSettings = _originalSettings.Keys.All(p => p.StartsWith("doc:", StringComparison.Ordinal));

        _originalSettings.Clear();

        _pid = 0;
        _documentWindow = 0;
        _processStartedUtcTicks = 0;
        _ownsApplication = false;

        // Forces pending finalizers to run so the released COM objects no longer hold Word open.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        if (!wasOwned)
        {
            FinishUserSettings(true);
            return;
        }

        // The wait is 15000 ms when user settings are active and 5000 ms otherwise.
        bool exited = !quitFailed && NativeOffice.WaitForExit(pid, _userSettings.Active ? 15000 : 5000);

        FinishUserSettings(exited);

        if (hadSettings && restored)
        {
            // For example, if Word quit and exited and every key starts with "doc:", the backup is
            // deleted; any other key keeps it.
            if (quitFailed || (quitRequested && exited && onlyDocumentSettings))
            {
                try { File.Delete(AppPaths.SettingsBackup("word")); }
                catch (Exception ex) { AppPaths.Log("Word 設定退避の削除: " + ex.Message); }
            }
        }

        if (!quitFailed && !exited)
        {
            AppPaths.Log("Word の終了待ち。設定の退避は次の回復まで保持します。");
        }
        else
        {
            RestoreApplicationLeftovers();
        }
    }

    public void Dispose() => Close();

    private void FinishUserSettings(bool wordExited)
    {
        if (!_userSettings.Active)
        {
            return;
        }

        // Capture and Restore failures are only logged, so Close never throws from here.
        try { _closedUserValues = _userSettings.Capture(); }
        catch (Exception ex) { AppPaths.Log("Word の設定の保持: " + ex.Message); }

        try { if (!_userSettings.Restore(wordExited)) AppPaths.Log("Word の設定（レジストリ・Word.officeUI）を戻しきれません。退避は次の回復まで保持します。"); }
        catch (Exception ex) { AppPaths.Log("Word の設定（レジストリ・Word.officeUI）の復元: " + ex.Message); }
    }
}
