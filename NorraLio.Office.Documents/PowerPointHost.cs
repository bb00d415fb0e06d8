/*
 * Drives a PowerPoint application over COM for one exercise. The application, presentation and
 * project fields are filled while an exercise is open, and grading, window placement, report
 * copies, suspension and reset all read them. Grading runs every task through the check registry
 * against one shared context. Suspend saves a copy together with serialized session settings and
 * the initial-files map, then closes; Reset closes and reopens the same project. Close releases
 * the COM objects and, only when this host owns the application, quits it and may kill a leftover
 * process whose ID and start time match the recorded ones.
 */
using System.Diagnostics;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public sealed partial class PowerPointHost : IOfficeHost
{
    private dynamic? _app;
    private dynamic? _presentation;
    private ProjectDef? _project;
    /// <summary>
    /// Serialized into the suspend snapshot and passed to each grading context; an empty map means
    /// nothing was recorded.
    /// </summary>
    private Dictionary<string, string> _initialFiles = [];
    private readonly CheckRegistry<PowerPointGradeContext> _checks = PowerPointChecks.CreateRegistry();
    private readonly bool _visible;
    private bool _ownsApplication;
    private bool _readOnlyRecommended;
    /// <summary>
    /// ID and UTC start ticks of a process this host launched; Close compares both before killing,
    /// so a reused PID that now belongs to another process is left alone.
    /// </summary>
    private (int Id, long StartTicks)? _ownedProcess;
    /// <summary>
    /// Zero when unknown; used to find the frame window and to wait for exit.
    /// </summary>
    private int _pid;

    internal dynamic ActivePresentation =>
        _presentation ?? throw new InvalidOperationException("演習が開かれていません。");
    internal dynamic Application => _app ?? throw new InvalidOperationException("PowerPoint が起動していません。");

    public PowerPointHost(bool visible = true) => _visible = visible;

    public int ProcessId => _pid;
    public string? MaterialsDirectory { get; private set; }
    public string OfficeVersion => _app is null ? "" : Convert.ToString(_app.Version) ?? "";

    public IReadOnlyList<string> MissingFeatures() => [];

    public bool IsAlive
    {
        get
        {
            // A busy COM server still counts as alive, while any other failure reading the name
            // means the presentation or the application is gone.
            try { return _presentation is not null && (string)_presentation.Name != ""; }
            catch (System.Runtime.InteropServices.COMException e) when (CheckRegistry<object>.IsBusy(e)) { return true; }
            catch { return false; }
        }
    }

    public HostSnapshot? Suspend(string keepPath)
    {
        if (_presentation is null) return null;
        _ = (string)_presentation.Name; // すでに終了した資料を保存しようとしない
        bool macro = (bool)Convert.ToBoolean(_presentation.HasVBProject);
        string settings = JsonSerializer.Serialize(PowerPointSessionSettings.Read(_presentation));

        // The extension follows whether the presentation has a VBA project, so macros keep a
        // macro-capable file, and the same flag picks the SaveCopyAs format code.
        string target = Path.ChangeExtension(keepPath, macro ? ".pptm" : ".pptx");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        _presentation.SaveCopyAs(target, macro ? 25 : 24);
        // When the flag is tracked it is written back onto the saved copy; a damaged or locked
        // file is only logged, so suspension still completes.
        if (_readOnlyRecommended)
        {
            try { PowerPointReadOnlyRecommended.Restore(target); }
            catch (Exception e) when (e is InvalidDataException or IOException)
            {
                AppPaths.Log("PowerPoint 読み取り専用推奨を付け直す: " + e.Message);
            }
        }

        Close();
        return new HostSnapshot
        {
            Path = target,
            Settings = settings,
            ValidationState = _initialFiles.Count > 0
                ? JsonSerializer.Serialize(_initialFiles)
                : null
        };
    }

    public IReadOnlyList<TaskResult> GradeAll()
    {
        var tasks = _project?.Tasks ?? throw new InvalidOperationException("演習が開かれていません。");
        return Grade(tasks);
    }

    public IReadOnlyList<TaskResult> Grade(IEnumerable<TaskDef> tasks)
    {
        if (_app is null || _presentation is null || _project is null)
            throw new InvalidOperationException("演習が開かれていません。");

        // One context serves all tasks and is disposed on return, which is why ToList forces every
        // grade before the context goes away instead of returning a lazy sequence.
        using var ctx = new PowerPointGradeContext(_app, _presentation, _project)
        {
            ReadOnlyRecommendedRemoved = _readOnlyRecommended,
            InitialFiles = _initialFiles
        };
        return tasks.Select(task => _checks.Grade(ctx, task)).ToList();
    }

    public void Reset()
    {
        var project = _project ?? throw new InvalidOperationException("演習が開かれていません。");
        // Reset is a full close and reopen, so every COM reference is renewed and current edits
        // are discarded.
        Close();
        Open(project, null);
    }

    public void PlaceWindow(int x, int y, int width, int height)
    {
        // A hidden instance is never moved.
        if (_app is null || !_visible) return;
        _presentation!.Windows[1].WindowState = 1;
        // Hwnd prefers the frame window found by process and title and falls back to the document
        // window's HWND; null or zero means there is nothing to place.
        if (Hwnd() is int hwnd && hwnd != 0)
        {
            OfficeWindows.Place(hwnd, x, y, width, height);
            return;
        }
        AppPaths.Log("PowerPoint のウィンドウが見つからないので配置しない");
    }

    private int? Hwnd()
    {
        string? name = null;
        // The name is only a title hint; if reading it fails, it is passed as null.
        try { name = Convert.ToString(_presentation?.Name); } catch { }
        if (_pid != 0)
        {
            int found = OfficeWindows.MainWindow(_pid, "PPTFrameClass", name);
            if (found != 0) return found;
        }
        try { return Convert.ToInt32(_presentation!.Windows[1].HWND); } catch { }
        return null;
    }

    public string SaveReportCopy()
    {
        if (_presentation is null)
            throw new InvalidOperationException("演習が開かれていません。");

        // A fresh GUID file name in the temp folder keeps separate report copies from colliding.
        string path = Path.Combine(AppPaths.Temp, $"report_{Guid.NewGuid():N}.pptx");
        _presentation.SaveCopyAs(path, (int)PpSaveAsFileType.ppSaveAsOpenXMLPresentation);
        byte[] bytes = File.ReadAllBytes(path);
        if (EncryptedOfficeFile.IsEncrypted(bytes))
        {
            // The password comes from the first setup step that defines one; for example, setups
            // with none, "abc" and "xyz" yield "abc".
            string? password = _project!.Setup.Select(s => s.Str("openPassword")).FirstOrDefault(s => s is not null);
            byte[]? plain = password is null ? null : EncryptedOfficeFile.Decrypt(bytes, password);
            // With no password or a failed decryption, the report is rebuilt from the
            // presentation's flat OPC XML, and personal-info stripping is skipped for that path.
            if (plain is null)
            {
                string xml = PowerPointFlatOpc.Read(_presentation);
                File.Delete(path);
                PowerPointFlatOpc.WriteReport(xml, path);
                return path;
            }
            File.WriteAllBytes(path, plain);
        }
        PresentationReport.StripPersonalInfo(path);
        return path;
    }

    public void Close()
    {
        // With no application this returns at once, so repeated Close or Dispose calls do nothing.
        if (_app is null) return;
        bool killProcess = false;
        try
        {
            if (_presentation is not null)
            {
                // Marking the presentation as saved keeps Close from asking about unsaved changes.
                try { _presentation.Saved = (int)MsoTriState.msoTrue; } catch (Exception e) { AppPaths.Log("PowerPoint 演習終了（Saved）: " + e.Message); }
                _presentation.Close();
            }
        }
        catch (Exception e) { AppPaths.Log("PowerPoint 演習終了: " + e.Message); }
        try
        {
            // Only an owned instance has its hidden, saved presentations closed, so that the count
            // can reach zero and Quit can run.
            if (_ownsApplication) CloseWindowlessPresentations();
        }
        catch (Exception e) { AppPaths.Log("PowerPoint 窓のない資料を閉じる: " + e.Message); }
        try
        {
            // Quit runs only when nothing else is open, so other presentations keep an owned
            // instance running.
            if (_ownsApplication && (int)_app.Presentations.Count == 0)
            {
                _app.Quit();
                // Recording that Quit was called here is the only way the leftover process can
                // later be killed.
                killProcess = true;
            }
        }
        catch (Exception e) { AppPaths.Log("PowerPoint 終了: " + e.Message); }
        // Each release has its own try, so one failure does not skip the others.
        try { if (_presentation is not null && System.Runtime.InteropServices.Marshal.IsComObject(_presentation)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_presentation); } catch { }
        try { if (_app is not null && System.Runtime.InteropServices.Marshal.IsComObject(_app)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_app); } catch { }
        _presentation = _app = null;
        // PID and ownership are copied to locals and cleared first, so the host is reset even when
        // the kill path returns early.
        int pid = _pid;
        (int Id, long StartTicks)? owned = _ownedProcess;
        _ownedProcess = null;
        _ownsApplication = false;
        _pid = 0;
        // Two collect-and-finalize rounds let the runtime wrappers drop their COM references so
        // the process can exit.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); GC.WaitForPendingFinalizers();

        // Quit しても終わらない PowerPoint は、自分が起動したものだけ
        // ID と起動時刻を確かめてから終わらせる。
        if (killProcess && pid != 0 && !NativeOffice.WaitForExit(pid, 1500))
        {
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited, and
                // that case is ignored silently.
                using var leftover = Process.GetProcessById(pid);
                if (owned is not { } recorded || recorded.Id != leftover.Id ||
                    recorded.StartTicks != leftover.StartTime.ToUniversalTime().Ticks)
                    return;
                AppPaths.Log("PowerPoint が終わらないので終了させる");
                leftover.Kill();
                // Waits up to ten seconds for the killed process to end.
                leftover.WaitForExit(10_000);
            }
            catch (ArgumentException) { }
            catch (Exception e) { AppPaths.Log("PowerPoint の終了: " + e.Message); }
        }
    }

    /// <summary>窓がなく保存済みの資料だけを閉じる。</summary>
    private void CloseWindowlessPresentations()
    {
        var presentations = _app!.Presentations;
        // COM collections start at 1, and counting down keeps indices valid while closing shrinks
        // the collection; counting up would skip the item after each closed one.
        for (int i = (int)presentations.Count; i >= 1; i--)
        {
            var presentation = presentations[i];
            bool windowless = (int)presentation.Windows.Count == 0;
            // Unsaved hidden presentations stay open, which leaves the count above zero and stops
            // Quit from running.
            if (windowless && Convert.ToBoolean(presentation.Saved))
            {
                AppPaths.Log("PowerPoint 窓のない資料を閉じる: " + (string)presentation.Name);
                presentation.Close();
            }
        }
    }

    /// <summary>
    /// Disposing is the same as Close.
    /// </summary>
    public void Dispose() => Close();
}
