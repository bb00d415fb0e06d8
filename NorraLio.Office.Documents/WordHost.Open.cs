/*
 * Opens a practice project in a Word instance of its own. It prepares materials and user settings,
 * then starts Word either through the normal launcher or through COM, and refuses any Word process
 * that was already running. Next it turns off alerts and macros, opens a working copy of the
 * document and records a grading baseline. It then either restores a resumed snapshot or applies
 * the project's setup entries. On any failure it closes the stray startup document, calls Close
 * and rethrows the original exception.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public sealed partial class WordHost : IOfficeHost, IDisposable
{
    public void Open(ProjectDef project, HostSnapshot? resume = null)
    {
        // A second Open throws until _app is null again.
        if (_app is not null) throw new InvalidOperationException("先に現在の演習を終了してください。");
        // Word process IDs are taken before launching so the later check can tell a newly started
        // process from an existing Word that COM reused.
        var beforeIds = Process.GetProcessesByName("WINWORD").Select(p => p.Id).ToHashSet();
        _project = project;
        object? blankDocument = null;
        try
        {
            MaterialsDirectory = PracticeMaterials.Prepare(project, resume is not null);
            _userSettings.Prepare(project, resume?.Registry);
            if (resume is null) WordExpertUserFiles.MoveLeftovers(project, null);
            var type = Type.GetTypeFromProgID("Word.Application") ?? throw new InvalidOperationException("Microsoft Word が見つかりません。");
            // The launcher is tried only when the host is visible and the project asks for a
            // normal start. If it returns null, the COM path runs instead and adds a document only
            // to read its window handle and find the owning process ID.
            if (_visible && project.NeedsNormalOfficeStart && WordLauncher.StartNormal(out var normalPid, out var startupDocument) is { } normalApp)
            { _app = normalApp; blankDocument = startupDocument; _pid = normalPid; }
            else { _app = Activator.CreateInstance(type)!; dynamic created = _app!; _document = created.Documents.Add(Visible: true); dynamic added = _document!; _pid = OfficeWindows.ProcessId((int)added.Windows[1].Hwnd); }
            // For example, if beforeIds is {4120} and _pid is 4120, Word was already running, so
            // the host is not its owner.
            _ownsApplication = !beforeIds.Contains(_pid);
            if (!_ownsApplication) { if (_document != null) { dynamic close = _document; close.Close(SaveChanges: 0); NativeOffice.Release(ref _document); } throw new InvalidOperationException("演習専用の Word を起動できませんでした。Word を閉じてから再試行してください。"); }
            // The temporary COM document is closed without saving.
            if (_document != null) {dynamic close=_document;close.Close(SaveChanges:0);NativeOffice.Release(ref _document);}
            dynamic app = _app!;
            app.DisplayAlerts=0;
            app.Visible=_visible;
            // Macros are disabled before the working copy is opened so nothing in it runs on open.
            app.WordBasic.DisableAutoMacros(1);
            app.AutomationSecurity=3; // msoAutomationSecurityForceDisable
            var source = CopyWorkingFile(project, resume);
            // The first openPassword in the setup entries is used; with none, Type.Missing leaves
            // the argument omitted.
            object readPassword = project.Setup.Select(s => s.Str("openPassword")).FirstOrDefault(s => s is not null) ?? Type.Missing;
            if (resume is not null)
            {
                var stored = File.ReadAllBytes(source);
                // Candidates are the savedFile check passwords first, then the setup open
                // passwords, with duplicates removed. The first one that decrypts the stored bytes
                // wins. If none does, Open throws before Word opens the file.
                if (EncryptedOfficeFile.IsEncrypted(stored))
                    readPassword = project.Tasks.SelectMany(t => t.Checks).Where(c => c.Str("type") == "word.savedFile").Select(c => c.Str("password")).Concat(project.Setup.Select(c => c.Str("openPassword"))).Where(v => v is not null).Distinct().FirstOrDefault(candidate => EncryptedOfficeFile.Decrypt(stored, candidate) is not null)
                        ?? throw new InvalidOperationException("保存した解答の読み取りパスワードが問題の指定値と異なります。保存済み解答は変更していません。");
            }
            _document = app.Documents.Open(FileName:source,ConfirmConversions:false,
                ReadOnly:false,AddToRecentFiles:false,PasswordDocument:readPassword,Visible:true);
            dynamic opened = _document!;
            _documentWindow = (int)opened.Windows[1].Hwnd;
            // The launcher's blank document is closed only after the working copy is open. A
            // failure here is logged, not rethrown.
            if (blankDocument is not null) { try { dynamic blank = blankDocument; blank.Close(SaveChanges:0); } catch (Exception e) { AppPaths.Log("Word の起動時の空の文書: " + e.Message); } NativeOffice.Release(ref blankDocument); }
            using (var process = Process.GetProcessById(_pid)) _processStartedUtcTicks = process.StartTime.ToUniversalTime().Ticks;
            CaptureSettings(project);
            // A fresh start copies the captured original settings. A resume restores the stored
            // validation state, and a null result throws.
            _gradingBaseline = resume?.ValidationState is null
                ? new Dictionary<string, JsonElement>(_originalSettings)
                : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(resume.ValidationState) ?? throw new InvalidDataException("開始時の設定を読み取れません。");
            if (resume is null)
                foreach (var check in project.Tasks.SelectMany(t => t.Checks).Where(c => c.Str("type") is "word.savedFile" or "word.savedPdf"))
                {
                    string name = check.Str("filename")!;
                    // For each saved-file or PDF check, the fingerprint of whatever is already at
                    // its target path is stored in the baseline under that check's key.
                    _gradingBaseline[WordSavedFileCheck.Key(name)] = JsonSerializer.SerializeToElement(
                        WordSavedFileCheck.Fingerprint(WordSavedFileCheck.PathFor(name)));
                }
            if (resume is null) WordExpertUserFiles.CaptureBaseline(project, _gradingBaseline, _app);
            // The keys $mailMerge and $buildingBlocks carry whole state objects, restored on the
            // document and the application. Every other key goes through ApplyTrackedValue.
            if (resume?.Settings is not null)
                foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(resume.Settings)!)
                    if (key == "$mailMerge") (JsonSerializer.Deserialize<WordMailMergeState>(value) ?? throw new InvalidDataException("差し込み印刷の保存状態を読み取れません。")).Restore(_document!);
                    else if (key == "$buildingBlocks") (JsonSerializer.Deserialize<WordBuildingBlockState>(value) ?? throw new InvalidDataException("クイックパーツの保存状態を読み取れません。")).Restore(_app!);
                    else ApplyTrackedValue(key, value);
            else
                foreach (var s in project.Setup)
                {
                    var prop = s.Str("prop");
                    // Each setup entry is handled by the first kind it matches: an application
                    // property, then a document property, then a field removal.
                    if (prop is not null && s.Get("value") is {} v) { NativeOffice.Set(_app!, prop, NativeOffice.Value(v)); continue; }
                    var docProp = s.Str("docProp");
                    if (docProp is not null && s.Get("value") is {} dv) { NativeOffice.Set(_document!, docProp, NativeOffice.Value(dv)); continue; }
                    // This else branch also runs on a resume whose Settings is null, which is why
                    // the removals test resume again.
                    if (resume is null && s.Get("removeFooterFieldType") is {} ft)
                    {
                        dynamic document = _document!;
                        for (int si = 1; si <= (int)document.Sections.Count; si++)
                        {
                            dynamic section = document.Sections[si];
                            for (int ri = 1; ri <= 3; ri++)
                            {
                                dynamic footer = section.Footers[ri];
                                if (!(bool)footer.Exists) continue;
                                // Fields are deleted from the highest index down. With three
                                // fields, removing field 1 first would shift field 3 to index 2
                                // and skip it.
                                for (int fi = (int)footer.Range.Fields.Count; fi >= 1; fi--)
                                    if ((int)footer.Range.Fields[fi].Type == ft.GetInt32()) footer.Range.Fields[fi].Delete();
                            }
                        }
                        continue;
                    }
                    if (resume is null && s.Get("removeEmptyFieldType") is {} emptyType)
                    {
                        dynamic document = _document!;
                        dynamic content = document.Content;
                        for (int fi = (int)content.Fields.Count; fi >= 1; fi--)
                        {
                            dynamic field = content.Fields[fi];
                            // A null result text counts as empty.
                            if ((int)field.Type == emptyType.GetInt32() && ((string?)field.Result.Text ?? "").Length == 0) field.Delete();
                        }
                    }
                }
            if (_userSettings.DeveloperTab is { } developer) ShowDeveloperTab(developer);
            // When visible, alerts are set back to -1; when hidden, they stay off.
            app.DisplayAlerts = _visible ? -1 : 0;
        }
        catch
        {
            // Errors while closing the blank document are ignored so Close still runs, and the
            // bare throw keeps the original exception.
            if (blankDocument != null) { try { dynamic close=blankDocument; close.Close(SaveChanges:0); } catch {} NativeOffice.Release(ref blankDocument); }
            Close();
            throw;
        }
    }
}
