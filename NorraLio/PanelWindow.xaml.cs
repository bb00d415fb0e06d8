/*
 * Runs one practice or exam session beside Office. Only one panel is open at a time; it docks at
 * the right of the owner's work area and places the Office window in the space left over. Projects
 * open and close through OpenProject, LeaveProject and MoveTo. Each project keeps its own host,
 * state, done and review marks, exam results and checkpoint in arrays indexed by project position,
 * while _index and _task pick what is shown. Grading runs through Grade, which retries while
 * Office is busy, and through RecordAll, which stores exam results or practice ○ marks. Closing
 * goes through OnClosing, which ends an exam or saves practice, and then through OnClosed, which
 * cleans up once, shows the owner again and calls back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorraLio.Core;
using NorraLio.Office.Excel;

namespace NorraLio;

/// <summary>
/// 演習・模擬試験の操作パネル。Office の横に置き、タスクを見せて採点し、進み具合を記録する。
/// </summary>
public partial class PanelWindow : Window
{
    const string BusyText = "Office が操作中のため採点できません。編集を確定し、開いているダイアログを閉じてから［OK］を押してください。";
    private static readonly Brush CurrentBack = Frozen(0xDB, 0xEA, 0xFE);
    private static readonly Brush OkText = Frozen(0x2E, 0x7D, 0x32);
    private static readonly Brush NgText = Frozen(0xC6, 0x28, 0x28);

    /// <summary>開いているパネル。同時に開くのは 1 つだけ。</summary>
    static PanelWindow? _open;

    readonly Window _owner;
    readonly Session _session;
    readonly Action _onClosed;
    /// <summary>演習の記録先。試験は終わりに科目の記録を読み込んで書く。</summary>
    readonly ProgressStore? _store;
    /// <summary>
    /// Null when ReportConfig.Load gives no configuration; the report button is then collapsed.
    /// </summary>
    readonly ReportConfig? _report = ReportConfig.Load();
    /// <summary>
    /// One registry session for the whole run: shared macro settings stay until the panel closes.
    /// </summary>
    readonly ExcelRegistrySession _registry = new();
    readonly IOfficeHost?[] _hosts;
    readonly ProjectState[] _states;
    /// <summary>
    /// One set of task numbers per project, copied from the stored state, so edits stay in memory
    /// until SaveState writes them back.
    /// </summary>
    readonly HashSet<int>[] _done, _review;
    /// <summary>試験: プロジェクトごとの採点結果（採点しなかったものは null）。</summary>
    readonly IReadOnlyList<TaskResult>?[] _results;
    /// <summary>
    /// One checkpoint per project; it holds exam results graded before moving forward, and
    /// RecordAll merges them through Apply.
    /// </summary>
    readonly ExamGradeCheckpoint[] _checkpoints;
    /// <summary>開いているプロジェクトの、直近の採点結果（タスク番号ごと）。</summary>
    readonly Dictionary<int, TaskResult> _last = new();
    readonly Stopwatch _clock = new();
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    ExplanationWindow? _explanation;
    /// <summary>
    /// _index is the open project's position in the session and _task the shown task's position in
    /// that project; neither is a task number.
    /// </summary>
    int _index, _task;
    /// <summary>
    /// _finished keeps the exam end and the practice save from running twice. _closed records that
    /// OnClosed has already cleaned up. Launch sets both when the first project fails to open.
    /// </summary>
    bool _finished, _closed;

    /// <summary>解答動画を見直し用で開くか（パネルのチェックが唯一の書き手）。</summary>
    public static bool ReviewVideo => AppOptions.Current.ReviewVideo;

    ProjectDef Project => _session.Projects[_index];
    TaskDef CurrentTask => Project.Tasks[_task];
    /// <summary>
    /// Valid only for a project that OpenProject has opened, since hosts are created there.
    /// </summary>
    IOfficeHost Host => _hosts[_index]!;

    PanelWindow(Window owner, Session session, Action onClosed)
    {
        InitializeComponent();
        _owner = owner;
        _session = session;
        _onClosed = onClosed;
        // Exams have no store, so their states start empty and SaveState does nothing.
        _store = session.IsExam ? null : session.Store;
        var n = session.Projects.Count;
        _hosts = new IOfficeHost?[n];
        // Practice resumes each project from its stored state when there is one, and otherwise
        // starts from a new ProjectState.
        _states = session.Projects.Select(p => _store?.Get(p.Id) ?? new ProjectState()).ToArray();
        _done = _states.Select(s => new HashSet<int>(s.Done)).ToArray();
        _review = _states.Select(s => new HashSet<int>(s.Review)).ToArray();
        _results = new IReadOnlyList<TaskResult>?[n];
        _checkpoints = session.Projects.Select(_ => new ExamGradeCheckpoint()).ToArray();

        Title = session.IsExam ? session.Title : "演習 ─ " + App.SubjectName(session.Subject);
        EndButton.Content = session.IsExam ? "試験を終了する" : "演習を終わる";
        // In an exam nothing is graded or explained until the end.
        var practice = session.IsExam ? Visibility.Collapsed : Visibility.Visible;
        PracticeButtons.Visibility = practice;
        GradeAllButton.Visibility = practice;
        ReviewVideoCheck.Visibility = practice;
        ReviewVideoCheck.IsChecked = ReviewVideo;
        ReportButton.Visibility = _report != null ? Visibility.Visible : Visibility.Collapsed;
        TimerText.Visibility = session.ShowTimer ? Visibility.Visible : Visibility.Collapsed;
        _timer.Tick += (_, _) => Tick();

        // 持ち主の画面の右端に、作業領域の高さいっぱいで置く（残りを Office に渡す）
        var area = WindowPlacement.WorkArea(owner);
        // The panel is docked before any project opens, so PlaceOffice can later give Office
        // everything to the left of it.
        Left = area.Right - Width;
        Top = area.Top;
        Height = area.Height;
    }

    /// <summary>
    /// Opens the session's first project and shows the panel beside it. False means nothing was
    /// opened (the reason was shown) and onClosed will never run.
    /// </summary>
    public static bool Launch(Window owner, Session session, Action onClosed)
    {
        // A second launch only brings the open panel forward and returns false, so onClosed is
        // never run for it.
        if (_open != null) { _open.Activate(); return false; }
        var panel = new PanelWindow(owner, session, onClosed);
        if (!panel.OpenProject(session.StartIndex))
        {
            // The unshown panel stays among the app's windows and is closed at shutdown: marked
            // finished and closed, that close saves nothing and never runs onClosed.
            panel._finished = panel._closed = true;
            panel.Cleanup();
            return false;
        }
        // The panel is registered only after its first project has opened.
        _open = panel;
        // The panel has no owner, so the opener is hidden while it runs and shown again when it
        // closes.
        panel.Show();
        owner.Hide();
        // OpenProject skipped placement and the Excel warning while the panel was hidden, so they
        // are done here, after Show.
        panel.PlaceOffice();
        panel.WarnExcel();
        // The clock starts after Office has opened, so the time spent opening does not count
        // against the exam.
        panel._clock.Start();
        panel._timer.Start();
        panel.Tick();
        return true;
    }

    /// <summary>URL やファイルを既定のアプリで開く。開けなければログに残す。</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { AppPaths.Log("OpenUrl " + url + ": " + ex.Message); }
    }

    /// <summary>プロジェクトを開く（前回の続きがあればそこから）。開けなければ理由を見せて false。</summary>
    bool OpenProject(int i)
    {
        var p = _session.Projects[i];
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // A host is created once per project and reused when the learner comes back; Open is
            // given that project's saved snapshot.
            _hosts[i] ??= App.CreateHost(p, _registry);
            _hosts[i]!.Open(p, _states[i].Snapshot);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Open " + p.Id + ": " + ex);
            // A failed open closes the half-open host. A failure while closing is only logged, so
            // the first error is the one shown.
            try { _hosts[i]?.Close(); } catch (Exception e) { AppPaths.Log("Close: " + e.Message); }
            // The wait cursor is cleared before the message box so that it does not stay over the
            // dialog.
            Mouse.OverrideCursor = null;
            Say(ex.Message, icon: MessageBoxImage.Warning);
            return false;
        }
        finally { Mouse.OverrideCursor = null; }
        // The panel switches to the new project only after a successful open, so after a failure
        // _index still names the previous one.
        _index = i;
        _last.Clear();
        if (_store != null) _store.LastProjectId = p.Id;
        MaterialsButton.Visibility = Host.MaterialsDirectory != null ? Visibility.Visible : Visibility.Collapsed;
        if (IsVisible) { PlaceOffice(); WarnExcel(); }
        ShowTask(0);
        return true;
    }

    /// <summary>Office を、パネルの左に残る作業領域へ置く（画面のピクセル）。</summary>
    void PlaceOffice()
    {
        var area = WindowPlacement.WorkAreaPixels(this);
        // The panel's width is turned from device-independent units into pixels with the DPI
        // scale, because the work area is in pixels. For example, a panel 400 units wide at a
        // scale of 1.5 takes 600 pixels.
        var panel = (int)(ActualWidth * VisualTreeHelper.GetDpi(this).DpiScaleX);
        // A placement failure is only logged, and the project stays usable.
        try { Host.PlaceWindow(area.X, area.Y, area.Width - panel, area.Height); }
        catch (Exception e) { AppPaths.Log("PlaceWindow: " + e.Message); }
    }

    /// <summary>新しい関数の無い Excel なら、その版について一度だけ知らせる。</summary>
    void WarnExcel()
    {
        try
        {
            var options = AppOptions.Current;
            // ExcelWarned holds the last version warned about, so each Office version warns at
            // most once; it is saved only when something is missing.
            if (options.ExcelWarned == Host.OfficeVersion) return;
            var missing = Host.MissingFeatures();
            if (missing.Count == 0) return;
            options.ExcelWarned = Host.OfficeVersion;
            options.Save();
            Say(ExcelEnvironment.Message(ExcelEnvironment.Guess()?.Name ?? Host.OfficeVersion, missing), icon: MessageBoxImage.Warning);
        }
        catch (Exception e) { AppPaths.Log("WarnExcel: " + e.Message); }
    }

    /// <summary>
    /// Leaves the open project: grades it (practice keeps the file's ○, an exam its result),
    /// saves it for a later resume and closes Office. False when it could not be saved: the reason
    /// was shown and the project stays open.
    /// </summary>
    bool LeaveProject()
    {
        var i = _index;
        var p = Project;
        var st = _states[i];
        try
        {
            // A host whose Office the learner has closed cannot be graded or suspended, so it is
            // only closed, and the earlier snapshot is kept.
            if (Host.IsAlive)
            {
                var results = Grade(true);
                // Exams have no store and suspend to a temporary path. A null from Suspend keeps
                // the previous snapshot.
                st.Snapshot = Host.Suspend(_store?.KeepPath(p) ?? ExcelHost.TempKeepPath(p)) ?? st.Snapshot;
                // excel.registry verdicts are read again now that Excel has closed.
                if (results != null) RecordAll(_registry.RefreshResults(results));
            }
            else Host.Close();
        }
        catch (Exception ex)
        {
            AppPaths.Log("Suspend " + p.Id + ": " + ex);
            Say("作業中のファイルを保存できませんでした。\n" + ex.Message, icon: MessageBoxImage.Warning);
            return false;
        }
        // Also reached when Office had already been closed, so the marks are saved in either case.
        SaveState(i);
        return true;
    }

    /// <summary>演習: プロジェクトの状態を記録する。</summary>
    void SaveState(int i)
    {
        if (_store == null) return;
        var p = _session.Projects[i];
        var st = _states[i];
        st.Done = [.. _done[i]];
        st.Review = [.. _review[i]];
        // Hash is computed only the first time a state is saved.
        st.Hash ??= ProgressStore.HashOf(p);
        st.SavedAt = DateTime.Now;
        _store.Set(p.Id, st);
        _store.Save();
    }

    /// <summary>ほかのプロジェクトへ移る。開けなければ元のプロジェクトへ戻る。</summary>
    void MoveTo(int pi, int ti = 0)
    {
        var from = _index;
        // An exam that timed out during the leave has closed the panel.
        if (!LeaveProject() || _closed) return;
        // If the target project fails to open, the previous one is reopened; if that fails too,
        // the panel closes.
        if (!OpenProject(pi) && !OpenProject(from)) { Close(); return; }
        // ti is used only when the wanted project actually opened.
        if (_index == pi) GoToTask(ti);
    }

    /// <summary>
    /// Grades the open project, or only the given tasks. A busy Office gets the advice and may be
    /// retried; null when nothing was graded.
    /// </summary>
    IReadOnlyList<TaskResult>? Grade(bool all, IEnumerable<TaskDef>? tasks = null)
    {
        if (!Host.IsAlive)
        {
            Say(App.OfficeName(Project.App) + " が閉じられているため採点できません。", icon: MessageBoxImage.Warning);
            return null;
        }
        // The loop repeats only in the busy case: OK retries, and Cancel returns null.
        while (true)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var results = all ? Host.GradeAll() : Host.Grade(tasks!);
                // A grade report is written for every successful grade before the results are
                // returned.
                AppPaths.WriteGradeReport(Project, results);
                return results;
            }
            catch (COMException ex) when (ExcelHost.IsBusy(ex))
            {
                Mouse.OverrideCursor = null;
                if (Say(BusyText, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return null;
            }
            catch (Exception ex)
            {
                AppPaths.Log("Grade " + Project.Id + ": " + ex);
                Mouse.OverrideCursor = null;
                Say("採点できませんでした。\n" + ex.Message, icon: MessageBoxImage.Warning);
                return null;
            }
            finally { Mouse.OverrideCursor = null; }
        }
    }

    /// <summary>プロジェクト全体の採点を記録し、見せる結果を返す。</summary>
    IReadOnlyList<TaskResult> RecordAll(IReadOnlyList<TaskResult> results)
    {
        // In an exam, the checkpoint's earlier results are merged in and kept in _results for the
        // final score.
        if (_session.IsExam) return _results[_index] = _checkpoints[_index].Apply(results);
        var st = _states[_index];
        // 都度採点で記録した○は、先の問題を解いて×になっても残す
        results = SequentialGrade.Apply(results, st.Graded);
        // FileOk keeps only automatic passes, so manual tasks never count here.
        st.FileOk = results.Where(r => r.Ok && !r.Manual).Select(r => r.Task.No).ToList();
        _store?.RecordOk(Project.Id, st.FileOk);
        foreach (var r in results) _last[r.Task.No] = r;
        return results;
    }

    /// <summary>タスクを見せる。</summary>
    void ShowTask(int ti)
    {
        _task = ti;
        var p = Project;
        var t = CurrentTask;
        ProjectText.Text = _session.IsExam
            ? $"プロジェクト {_index + 1} / {_session.Projects.Count}　{p.Title}"
            : (p.SerialRange == "" ? "" : p.SerialRange + "　") + p.Title;
        TaskLabel.Text = Label(p, t, ti);
        TaskText.Text = t.Text;
        CopyButtons.Children.Clear();
        foreach (var s in t.CopyText)
        {
            var copy = new Button { Content = "📋 " + s, ToolTip = "クリップボードにコピー", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 6) };
            copy.Click += (_, _) => { Clipboard.SetText(s); StatusText.Text = "コピーしました: " + s; };
            CopyButtons.Children.Add(copy);
        }
        DoneCheck.IsChecked = _done[_index].Contains(t.No);
        ReviewCheck.IsChecked = _review[_index].Contains(t.No);
        VideoButton.Visibility = t.HasVideo ? Visibility.Visible : Visibility.Collapsed;
        // A result shows only if the task was graded since this project opened or was reset,
        // because _last is cleared then.
        if (_last.TryGetValue(t.No, out var r))
        {
            // Manual tasks show the self-grade mark. Each check is listed with ✓, ✗ or －, and its
            // detail is added only when the check did not pass.
            GradeText.Text = (r.Manual ? "－ 自己採点" : r.Ok ? "○ 正解" : "× 不正解")
                + string.Concat(r.Checks.Select(c => "\n" + (c.Manual ? "－ " : c.Ok ? "✓ " : "✗ ") + c.Label
                    + (c.Ok || string.IsNullOrEmpty(c.Detail) ? "" : "　… " + c.Detail)));
            GradeText.Foreground = r.Ok ? OkText : NgText;
        }
        else GradeText.Text = "";
        // The previous and next buttons are disabled at the ends of the task list and the project
        // list.
        PrevTaskButton.IsEnabled = ti > 0;
        NextTaskButton.IsEnabled = ti < p.Tasks.Count - 1;
        PrevProjectButton.IsEnabled = _index > 0;
        NextProjectButton.IsEnabled = _index < _session.Projects.Count - 1;
        ShowTabs();
    }

    /// <summary>タスクの番号の並び（完了 ✔・見直し ⚑ の印つき）。</summary>
    void ShowTabs()
    {
        TaskTabs.Children.Clear();
        var p = Project;
        for (var i = 0; i < p.Tasks.Count; i++)
        {
            var t = p.Tasks[i];
            // ti is copied on each pass so that every tab's click handler goes to its own task.
            var ti = i;
            var tab = new Button
            {
                Content = (_session.IsExam ? (i + 1).ToString() : QuestionNo.Short(t).ToString())
                    + (_done[_index].Contains(t.No) ? " ✔" : "") + (_review[_index].Contains(t.No) ? " ⚑" : ""),
                MinWidth = 40, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4),
                FontWeight = i == _task ? FontWeights.Bold : FontWeights.Normal,
                ToolTip = Label(p, t, i),
            };
            if (i == _task) tab.Background = CurrentBack;
            tab.Click += (_, _) => GoToTask(ti);
            TaskTabs.Children.Add(tab);
        }
    }

    /// <summary>演習は問題番号、試験はプロジェクト内の位置で呼ぶ。</summary>
    string Label(ProjectDef p, TaskDef t, int ti) => _session.IsExam
        ? $"タスク{ti + 1}" + (QuestionNo.Source(p, t) is { } source ? "　" + source : "")
        : QuestionNo.Label(p, t);

    /// <summary>同じプロジェクトのタスクへ移る。試験で先へ進むときは、越える問題の前に採点して○を残す。</summary>
    void GoToTask(int ti)
    {
        // Only a forward move in an exam grades the tasks that are passed over; going back grades
        // nothing.
        if (_session.IsExam && ti > _task)
        {
            var before = ExamGradeCheckpoint.Before(Project, _task, ti);
            // If grading fails or is cancelled, the move still happens, with nothing recorded.
            if (before.Count > 0 && Grade(false, before) is { } results) _checkpoints[_index].Record(results);
        }
        ShowTask(ti);
    }

    void Tick()
    {
        // The time left is the session's minutes less the stopwatch. For example, 50 minutes with
        // 45:30 elapsed shows 4:30 left, in red, because red starts at five minutes or less.
        var left = TimeSpan.FromMinutes(_session.Minutes) - _clock.Elapsed;
        TimerText.Text = left > TimeSpan.Zero ? $"残り {(int)left.TotalMinutes}:{left.Seconds:00}" : "時間切れ";
        TimerText.Foreground = left > TimeSpan.FromMinutes(5) ? Brushes.Black : NgText;
        // The exam ends at the first tick past the limit, even while a panel dialog is open.
        if (!_session.IsExam || left > TimeSpan.Zero || _finished) return;
        EndExam(ask: false);
    }

    /// <summary>
    /// Ends the exam: grades the open project and closes Office, records the attempt and shows the
    /// result (ask false: the time is up); the panel then closes.
    /// </summary>
    void EndExam(bool ask)
    {
        // Stops a second end: one from a timeout during the confirmation, or one after the panel
        // has closed.
        if (_finished || _closed) return;
        // The time may run out while the question is open.
        if (ask && Say("試験を終了して採点します。よろしいですか？", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK || _finished) return;
        // Set before grading, so a tick during a busy-Office retry prompt cannot start a second
        // end.
        _finished = true;
        _timer.Stop();
        _clock.Stop();
        var graded = Grade(true);
        // Office is closed before the registry verdicts are refreshed, the same order LeaveProject
        // uses.
        try { Host.Close(); } catch (Exception ex) { AppPaths.Log("Close: " + ex.Message); }
        if (graded != null) RecordAll(_registry.RefreshResults(graded));
        // A project that was never graded is paired with a null result.
        var groups = _session.Projects.Select((p, i) => (p, _results[i])).ToList();
        var elapsed = _clock.Elapsed;
        // The subject's store is loaded here because an exam runs without one.
        var store = ProgressStore.Load(_session.Subject);
        store.SaveAttempt(_session.ExamId!, ExamResult.ToAttempt(groups, _session.PassRate, elapsed));
        var score = ExamResult.Count(groups);
        store.RecordExam(_session.ExamId!, score.Rate, score.Rate >= _session.PassRate);
        if (!ask) Say("試験時間が終わりました。採点しました。");
        Dialog(new ResultWindow(_session, groups, elapsed));
        // This close passes through OnClosing, because _finished is now set.
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_session.IsExam && !_finished)
        {
            // 閉じている途中では結果を出せないので、閉じるのをやめて終了の確認へ回す
            e.Cancel = true;
            // Queued so that the exam ends after this closing event has unwound; the Close that
            // EndExam makes then goes through.
            Dispatcher.InvokeAsync(() => EndExam(ask: true));
            return;
        }
        // Practice saves the open project, and a failed save keeps the window open.
        if (!FinishPractice()) e.Cancel = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Skips the Launch-failure path, which has already cleaned up and must neither show the
        // owner nor run onClosed.
        if (_closed) return;
        _closed = true;
        Cleanup();
        _owner.Show();
        _onClosed();
    }

    /// <summary>演習: 開いているプロジェクトを記録して閉じる（一度だけ）。保存できなければ false。</summary>
    bool FinishPractice()
    {
        if (_session.IsExam || _finished) return true;
        // _finished becomes true only when the save succeeds, so a later close tries again.
        return _finished = LeaveProject();
    }

    /// <summary>Office を閉じ、試験の退避ファイルを消し、マクロ設定を元に戻す。</summary>
    void Cleanup()
    {
        _timer.Stop();
        // The slot is freed so that a new panel can launch.
        if (_open == this) _open = null;
        foreach (var host in _hosts.OfType<IOfficeHost>())
            try { host.Close(); } catch (Exception ex) { AppPaths.Log("Close: " + ex.Message); }
        // Exam snapshots are deleted when the session ends.
        if (_session.IsExam) ExcelHost.DeleteSnapshots();
        try { _registry.Dispose(); } catch (Exception ex) { AppPaths.Log("Registry: " + ex.Message); }
    }

    MessageBoxResult Say(string text, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        => MessageBox.Show(IsVisible ? this : _owner, text, Title, buttons, icon);

    bool? Dialog(Window dialog)
    {
        dialog.Owner = this;
        return WindowPlacement.ShowDialogOnSameDisplay(dialog, this);
    }

    private void Grade_Click(object sender, RoutedEventArgs e)
    {
        var t = CurrentTask;
        if (Grade(false, new[] { t }) is not { Count: > 0 } results) return;
        TrialEvent.Grade(_session.Subject, false, results);
        var r = results[0];
        // Graded keeps this single-task verdict for RecordAll to pass to SequentialGrade; a manual
        // task stores null.
        _states[_index].Graded[t.No] = r.Manual ? null : r.Ok;
        if (r.Ok) _store?.RecordPassed(Project.Id, t.No);
        _last[t.No] = r;
        ShowTask(_task);
    }

    private void GradeAll_Click(object sender, RoutedEventArgs e)
    {
        if (Grade(true) is not { } graded) return;
        TrialEvent.Grade(_session.Subject, true, graded);
        // Results are recorded and saved before the summary opens, so a jump from it shows the
        // updated marks.
        var results = RecordAll(graded);
        _store?.Save();
        ShowTask(_task);
        var summary = new GradeSummaryWindow(results);
        Dialog(summary);
        if (summary.ShowDetail) Dialog(new ResultWindow(Project, results, _clock.Elapsed));
        else if (summary.JumpToTask is int no && Project.Tasks.FindIndex(t => t.No == no) is var ti and >= 0) ShowTask(ti);
    }

    private void Explain_Click(object sender, RoutedEventArgs e)
    {
        // One explanation window is reused. Its Closed handler clears the field, so the next click
        // creates a new one.
        if (_explanation == null)
        {
            _explanation = new ExplanationWindow { Owner = this };
            _explanation.Closed += (_, _) => _explanation = null;
            WindowPlacement.CenterOnSameDisplay(_explanation, this);
            _explanation.Show();
        }
        _explanation.ShowExplanation(Project, CurrentTask, QuestionNo.Main(Project, CurrentTask));
        _explanation.Activate();
    }

    private void Video_Click(object sender, RoutedEventArgs e) => OpenUrl(CurrentTask.VideoFor(ReviewVideo));

    private void ReviewVideo_Click(object sender, RoutedEventArgs e)
    {
        AppOptions.Current.ReviewVideo = ReviewVideoCheck.IsChecked == true;
        AppOptions.Current.Save();
    }

    private void Marks_Click(object sender, RoutedEventArgs e)
    {
        var no = CurrentTask.No;
        // Marks change only in memory; SaveState writes them when the project is left.
        if (DoneCheck.IsChecked == true) _done[_index].Add(no); else _done[_index].Remove(no);
        if (ReviewCheck.IsChecked == true) _review[_index].Add(no); else _review[_index].Remove(no);
        ShowTabs();
    }

    private void Review_Click(object sender, RoutedEventArgs e)
    {
        var review = new ReviewWindow(_session, _done, _review);
        Dialog(review);
        // A jump is ignored if the exam ended while the review window was open.
        if (_finished || review.JumpTo is not { } jump) return;
        if (jump.ProjectIndex == _index) GoToTask(jump.TaskIndex);
        else MoveTo(jump.ProjectIndex, jump.TaskIndex);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (Say("このプロジェクトを最初からやり直します。作業中のファイルは元に戻ります。\n\nよろしいですか？",
            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try { Host.Reset(); }
        catch (Exception ex)
        {
            AppPaths.Log("Reset " + Project.Id + ": " + ex);
            Mouse.OverrideCursor = null;
            Say("やり直せませんでした。\n" + ex.Message, icon: MessageBoxImage.Warning);
            return;
        }
        finally { Mouse.OverrideCursor = null; }
        // A reset clears the stored state and every mark, checkpoint and result for this project
        // only.
        _store?.Remove(Project.Id);
        _states[_index] = new ProjectState();
        _done[_index].Clear();
        _review[_index].Clear();
        _checkpoints[_index].Clear();
        _last.Clear();
        // Office is placed again after the reset.
        PlaceOffice();
        ShowTask(0);
    }

    private void Materials_Click(object sender, RoutedEventArgs e)
    {
        if (Host.MaterialsDirectory is { } folder) OpenUrl(folder);
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        var p = Project;
        var t = CurrentTask;
        var grade = _last.TryGetValue(t.No, out var r) ? (r.Manual ? "自己採点" : r.Ok ? "○" : "×") : "未採点";
        Dialog(new ReportWindow(new ReportInfo(_session.Subject, App.SubjectName(_session.Subject),
            _session.IsExam ? "模擬試験" : "演習", p.Id, p.Title, Label(p, t, _task), t.Serial, grade,
            Updater.Version, Host.OfficeVersion), _report!, Host));
    }

    private void PrevTask_Click(object sender, RoutedEventArgs e) => GoToTask(_task - 1);
    private void NextTask_Click(object sender, RoutedEventArgs e) => GoToTask(_task + 1);
    private void PrevProject_Click(object sender, RoutedEventArgs e) => MoveTo(_index - 1);
    private void NextProject_Click(object sender, RoutedEventArgs e) => MoveTo(_index + 1);

    private void End_Click(object sender, RoutedEventArgs e)
    {
        if (_session.IsExam) EndExam(ask: true);
        else Close();
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is read-only, so the static fields can be shared by every panel.
        brush.Freeze();
        return brush;
    }
}
