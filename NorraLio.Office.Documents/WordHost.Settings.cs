/*
 * Records Word application and document settings before they are changed, so that they can be
 * restored afterwards. The recorded values are also written to a JSON backup file; if a previous
 * run ended before restoring, the next capture re-applies them first. Application settings are
 * read and written through WithSettingsDocument, which uses a temporary document when the open
 * document is final. CopyWorkingFile prepares the file Word works on, optionally resuming from a
 * saved snapshot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// Microsoft Word の操作ホスト。
/// 変更する設定は、変更前に記録した値へ戻す。
/// </summary>
public sealed partial class WordHost : IOfficeHost, IDisposable
{
  private void ShowDeveloperTab(bool shown)
  {
    try
    {
      dynamic options = ((dynamic)_app!).Options;
      // Assigning the opposite value first means the final assignment always changes the current
      // value.
      options.ShowDevTools = !shown;
      options.ShowDevTools = shown;
    }
    catch (Exception ex) { AppPaths.Log($"開発タブの表示: {ex.Message}"); }
  }

  internal static string CopyWorkingFile(ProjectDef project, HostSnapshot? resume)
  {
    string work = AppPaths.CopyToWork(project);
    if (resume == null) return work;
    if (!File.Exists(resume.Path))
      throw new FileNotFoundException("続きのファイルがありません。", resume.Path);
    // With a resume snapshot, the copy takes the snapshot's extension: work "a.docx" and snapshot
    // "x.docm" give "a.docm", and "a.docx" is then deleted.
    string target = Path.ChangeExtension(work, Path.GetExtension(resume.Path));
    File.Copy(resume.Path, target, true);
    if (!string.Equals(target, work, StringComparison.OrdinalIgnoreCase)) File.Delete(work);
    // Normal clears every attribute copied from the snapshot, including read-only.
    File.SetAttributes(target, FileAttributes.Normal);
    return target;
  }

  private void CaptureSettings(ProjectDef project)
  {
    // 前回、設定を戻す前に終了した場合は退避した値へ戻す。
    string backupPath = AppPaths.SettingsBackup("word");
    if (File.Exists(backupPath))
    {
      // Backed-up values are re-applied and kept as the originals, so the values from before the
      // earlier run stay the restore target.
      Dictionary<string, JsonElement> previous = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(backupPath))
        ?? throw new InvalidDataException("Word の退避設定を読み取れません。");
      foreach (var (path, value) in previous)
      {
        ApplyTrackedValue(path, value);
        _originalSettings[path] = value;
      }
    }
    // "prop" entries are used as they are, and "docProp" entries get the "doc:" prefix; each path
    // is recorded once.
    foreach (string path in project.Setup
      .Select(s => JsonExt.Str(s, "prop") ?? (JsonExt.Str(s, "docProp") is string p ? "doc:" + p : null))
      .Where(s => s != null).Cast<string>().Distinct())
    {
      // Paths already restored from the backup keep their backed-up originals.
      if (!_originalSettings.ContainsKey(path)) _originalSettings[path] = JsonSerializer.SerializeToElement(ReadTrackedValue(path));
    }
    if (_originalSettings.Count > 0)
    {
      // Writing to a temporary file and then moving it replaces the backup in one step.
      File.WriteAllText(backupPath + ".tmp", JsonSerializer.Serialize(_originalSettings));
      File.Move(backupPath + ".tmp", backupPath, true);
    }
  }

  private object? ReadTrackedValue(string path) => path.StartsWith("doc:", StringComparison.Ordinal)
    ? NativeOffice.Get(_document!, path[4..])
    : ReadApplicationSetting(path);

  internal object? ReadApplicationSetting(string path) => WithSettingsDocument(() => NativeOffice.Get(_app!, path));

  // 開いている文書が最終版の場合は、一時的な文書を追加して有効にしてから操作し、
  // 終了後にその文書を保存せずに閉じて画面更新の設定を戻す。
  private object WithSettingsDocument(Func<object?> action)
  {
    object? settingsDocument = null;
    bool? previousScreenUpdating = null;
    try
    {
      if (_document != null && (bool)((dynamic)_document).Final)
      {
        dynamic app = _app!;
        previousScreenUpdating = (bool)app.ScreenUpdating;
        app.ScreenUpdating = false;
        settingsDocument = app.Documents.Add(Visible: true);
        ((dynamic)settingsDocument!).Activate();
      }
      return action()!;
    }
    finally
    {
      try
      {
        if (settingsDocument != null)
        {
          try { ((dynamic)settingsDocument).Close(SaveChanges: 0); } finally { NativeOffice.Release(ref settingsDocument); }
          // The original document is reactivated only when Word is visible.
          if (_visible && _document != null) ((dynamic)_document).Activate();
        }
      }
      finally
      {
        // Screen updating is restored even if closing the temporary document throws.
        if (previousScreenUpdating is bool value) ((dynamic)_app!).ScreenUpdating = value;
      }
    }
  }

  private void ApplyTrackedValue(string path, JsonElement value)
  {
    if (path.StartsWith("doc:", StringComparison.Ordinal)) NativeOffice.Set(_document!, path[4..], NativeOffice.Value(value));
    else WithSettingsDocument(() => { NativeOffice.Set(_app!, path, NativeOffice.Value(value)); return true; });
  }
}
