/*
 * Shows the start screen. It reads practice projects, exams and subject settings from the content
 * folder, picks a subject to show, and builds a menu of practice, exam and locked rows for it. The
 * constructor loads the edition, trial range and catalogs. The Loaded handler then, in order,
 * starts the startup visit ping, runs the first subject pick if needed, checks for updates and
 * refreshes the license. The ping task is shared: FirstPickAsync reads its reply for a download
 * hint, and OpenTrialAsync waits for it before reporting. Refresh is the single rebuild path, and
 * closing this window ends the application.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorraLio.Core;
using NorraLio.Office.Excel;

namespace NorraLio;

/// <summary>
/// スタート画面。
/// </summary>
public partial class StartWindow : Window {
    private readonly Edition _edition;
    /// <summary>
    /// Not readonly because ReloadTrialRange replaces it when the server reports that the trial
    /// range changed.
    /// </summary>
    private TrialRange _trialRange;
    private List<ProjectDef> _projects = new();
    private List<ExamDef> _exams = new();
    private List<string> _subjects = new();
    /// <summary>
    /// Passed only to the subject pick dialog; these subjects never get menu rows.
    /// </summary>
    private List<string> _preparing = new();   // 準備中の科目
    private string? _subject;                  // 表示中の科目
    private Task? _ping;                       // 起動時の訪問（遷移する前に完了を待つ）
    private Task<Ping.Reply?>? _pingReply;     // 起動時の訪問の返事
    /// <summary>
    /// Trial subjects already reported this session. HashSet.Add returning false is what limits
    /// each subject to one report.
    /// </summary>
    private readonly HashSet<string> _opened = new();
    /// <summary>
    /// Decided once in the constructor. PingAsync also reads it, so that nothing counts as opened
    /// before the user has chosen.
    /// </summary>
    private bool _needSubjectPick;
    /// <summary>
    /// Brushes are frozen so one static instance can be shared by every row and every window
    /// instance.
    /// </summary>
    private static readonly Brush Resume = Frozen(0xB2, 0x6A, 0x00);
    private static readonly Brush Pass = Frozen(0x2E, 0x7D, 0x32);
    private static readonly Brush Fail = Frozen(0xC6, 0x28, 0x28);

    /// <summary>
    /// Null means full access for the shown subject. The trial range applies only when the edition
    /// marks that subject as trial.
    /// </summary>
    private TrialRange? CurrentTrial =>
        _subject == null || !_edition.IsTrialFor(_subject) ? null : _trialRange;

    public StartWindow() {
        InitializeComponent();
        // Root may be null. Projects and exams then stay empty, no subjects are found, and the
        // status shows the missing-content message.
        var root = ProjectCatalog.FindContentRoot(AppContext.BaseDirectory);
        _edition = Edition.Load(root);
        _trialRange = TrialRange.Load(root);   // 訪問の返事で上書きする前の値。失敗しても残す
        if (root != null) {
            _projects = ProjectCatalog.Load(root);
            _exams = ProjectCatalog.LoadExams(root);
            // ランダム模擬試験はアプリ側で生成する
            _exams.AddRange(RandomExam.Catalog(_projects));
        }

        // Subjects come from projects and exams, plus the locked entries when this is the trial
        // edition.
        var subjects = _projects.Select(p => p.Subject)
            .Concat(_exams.Select(e => e.Subject));
        // 体験版でも未購入科目をグレーで置く。ここに無いと表示順に入らず、🔒本文へ進めない
        var locked = _edition.IsTrial ? _edition.Locked.Select(l => l.Subject) : Enumerable.Empty<string>();
        // Empty names are dropped and duplicates removed, then settings filter and order the list.
        // For example, projects "excel","excel" and locked "word" give ["excel","word"] before
        // filtering.
        _subjects = subjects.Concat(locked).Where(s => s != "").Distinct()
        .Where(s => SubjectSettings.IsShown(root, s))
        .OrderBy(s => SubjectSettings.OrderOf(root, s)).ToList();
        // Removing subjects that already have data keeps one subject from showing both as a menu
        // subject and as preparing.
        _preparing = SubjectSettings.PreparingSubjects(root)
            .Where(s => !_subjects.Contains(s)).ToList();   // 問題データが入ったら一覧側へ出す

        // Refresh writes its default note only when this trial note is absent, so the trial note
        // survives every redraw.
        if (_edition.IsTrial && !string.IsNullOrWhiteSpace(_edition.Note)) NoteText.Text = _edition.Note;

        var office = ExcelEnvironment.Guess();
        // Only the warning text is set here. Refresh shows the bar only for Excel subjects.
        if (office is { Supported: false }) ExcelWarnText.Text = "⚠ " + ExcelEnvironment.Message(office.Name);

        if (_subjects.Count > 0) {
            _needSubjectPick = SubjectChoice.NeedsFirstPick(_subjects, AppOptions.Current.MainSubject, License.Current.Owns);
            // The preferred subject is shown even while a first pick is pending, so the window
            // behind the dialog is not empty.
            ShowSubject(PreferredSubject());
        } else {
            StatusText.Text = "問題データ（content フォルダ）が見つかりません";
        }
        Title += "\u3000v" + Updater.Version;

        // The ping is started but not awaited. Its reply task is therefore already set when
        // FirstPickAsync runs on the next line.
        Loaded += async (_, _) => {
            TrialEvent.Enabled = Updater.IsInstalled || TrialConfig.DevApi;
            // 訪問はインストール版（または開発用 API）のときだけ送る
            if (TrialEvent.Enabled) _ping = PingAsync();
            if (_needSubjectPick) await FirstPickAsync();
            var err = await Updater.CheckAsync();
            // An update error is shown only if the status is empty, so it cannot hide the
            // missing-content message.
            if (err != null && string.IsNullOrEmpty(StatusText.Text)) StatusText.Text = err;
            if (Updater.Ready != null) RestartButton.Visibility = Visibility.Visible;
            // A refreshed license may change ownership, so the preferred subject is chosen and
            // drawn again.
            if (await License.Current.RefreshAsync()) ShowSubject(PreferredSubject());
            // This notice replaces any status text written above.
            if (License.Current.MitazoNotice != null) StatusText.Text = License.Current.MitazoNotice;
        };
    }

    private async Task PingAsync() {
        // 訪問では、表示中の体験版の科目を開いた科目として送る
        var opened = !_needSubjectPick && _subject != null && _edition.IsTrialFor(_subject) ? new[] { _subject } : Array.Empty<string>();
        // Marking the subject here stops OpenTrialAsync from reporting it a second time.
        if (opened.Length > 0) _opened.Add(opened[0]);
        var first = FirstOpen.IsPending();   // 判定は起動直後の最初の一度だけ。Sent は応答を受けてから
        // The assignment happens before the first await, so FirstPickAsync can see the reply task
        // as soon as PingAsync returns to the Loaded handler.
        _pingReply = Ping.SendAsync(Updater.Version, !Edition.Current.IsTrial, opened, _needSubjectPick, first);
        var reply = await _pingReply;
        if (first && reply != null) FirstOpen.Sent();      // 届かないまま消すと以後案内が出ない
        // 体験範囲が変わったときだけ読み直す
        if (reply?.TrialChanged != true) return;
        ReloadTrialRange();
    }

    /// <summary>初回起動だけ科目選択を先にする</summary>
    private async Task FirstPickAsync() {
        // The reply task is null when visits are disabled. The user then goes straight to the pick
        // dialog.
        if (_pingReply != null) {
            // ダウンロードしたリンクの科目がわかれば、それを選ぶ（待つ間は操作させない）
            string? hint;
            // The window stays disabled only for the bounded wait, and the finally block restores
            // it even if the wait throws.
            IsEnabled = false;
            Cursor = System.Windows.Input.Cursors.AppStarting;
            try {
                hint = await Ping.StartSubjectWithinAsync(_pingReply, Ping.HintWait);
            } finally {
                IsEnabled = true;
                Cursor = null;
            }
            // A hint that resolves to a listed subject is chosen without showing the dialog.
            // Anything else falls through to PickSubject.
            if (SubjectChoice.FromDownloadHint(_subjects, AppOptions.Current.MainSubject, License.Current.Owns, hint)
                is { } byHint) {
                AppPaths.Log("StartSubject: " + byHint + "（ダウンロードしたリンクの科目）");
                ChooseSubject(byHint);
                return;
            }
        }
        PickSubject();
    }

    /// <summary>体験版の科目を開いたことを一度だけ知らせる</summary>
    private async Task OpenTrialAsync(string subject) {
        // The Add call comes last, so a subject is marked only once visits are enabled and the
        // subject is a trial one. Opening the same subject twice returns here on the second call.
        if (!TrialEvent.Enabled || !_edition.IsTrialFor(subject) || !_opened.Add(subject)) return;
        // Exceptions from the ping are swallowed. The wait exists only to order the report after
        // the visit.
        if (_ping != null) { try { await _ping; } catch { } }   // 訪問の完了を待ってから
        if (TrialConfig.Load().ContainsKey(subject)) return;    // 設定済みの科目は送らない
        // The range is reloaded only when the open report succeeds.
        if (await Ping.OpenAsync(subject)) ReloadTrialRange();
    }

    /// <summary>体験範囲を読み直し、表示中なら一覧も描き直す</summary>
    private void ReloadTrialRange() {
        _trialRange = TrialRange.Load(ProjectCatalog.FindContentRoot(AppContext.BaseDirectory));
        // While a practice window has this window hidden, the redraw is skipped. The practice
        // window's Closed handler refreshes later.
        if (IsVisible) Refresh();
    }

    /// <summary>表示する科目</summary>
    private string? PreferredSubject() =>
        SubjectChoice.Pick(_subjects, AppOptions.Current.MainSubject, License.Current.Owns);

    /// <summary>科目の選択</summary>
    private void PickSubject() {
        var recorded = SubjectChoice.SavedMain(_subjects, AppOptions.Current.MainSubject);
        // The saved main subject is passed to the dialog as its preselection.
        var win = new SubjectPickWindow(_subjects, recorded, _preparing) { Owner = this };
        // Cancelling or choosing nothing leaves the shown subject unchanged.
        if (win.ShowDialog() != true || win.Selected == null) return;
        ChooseSubject(win.Selected);
    }

    private void OtherSubjects_Click(object sender, RoutedEventArgs e) => PickSubject();

    /// <summary>
    /// Ignores unknown subjects. Otherwise it saves the choice as the main subject, so
    /// PreferredSubject returns it later, and reports the trial open without awaiting it.
    /// </summary>
    private void ChooseSubject(string subject) {
        if (!_subjects.Contains(subject)) return;
        AppOptions.Current.MainSubject = subject;
        AppOptions.Current.Save();
        ShowSubject(subject);
        _ = OpenTrialAsync(subject);
    }

    /// <summary>
    /// Unlike ChooseSubject, this neither saves nor reports. The constructor and the license
    /// refresh use it.
    /// </summary>
    private void ShowSubject(string? subject) {
        if (subject == null || !_subjects.Contains(subject)) return;
        _subject = subject;
        Refresh();
    }

    private string SubjectLabel(string s) => App.SubjectName(s) + (_edition.IsTrialFor(s) ? " 🔒" : "");

    private void RefreshSubjectHeader() {
        SubjectText.Text = _subject == null ? "" : SubjectLabel(_subject);
        OtherSubjectsText.Visibility = SubjectChoice.ShowsOtherSubjects(_subjects)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Refresh() {
        if (_subject == null) return;
        RefreshSubjectHeader();
        // "word" and "word-expert" map to Word and "ppt" to PowerPoint. Every other subject falls
        // back to Excel.
        var app = _subject switch { "word" or "word-expert" => "Word", "ppt" => "PowerPoint", _ => "Excel" };
        if (!_edition.IsTrial || string.IsNullOrWhiteSpace(_edition.Note))
            NoteText.Text = $"演習か模擬試験を選んで開いてください。{app} が自動で開きます。";
        ExcelWarnBar.Visibility =
            (_subject is "excel" or "excel-expert") && !string.IsNullOrEmpty(ExcelWarnText.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        var trial = CurrentTrial;
        TrialBar.Visibility = trial != null ? Visibility.Visible : Visibility.Collapsed;
        // Full is true when no trial range applies to the shown subject.
        RefreshExamDateBar(full: trial == null);
        RefreshMaterialLink(full: trial == null);

        // 描き直しても選択位置を保つ
        var keep = Math.Max(0, MenuList.SelectedIndex);
        var store = ProgressStore.Load(_subject);
        var list = new List<Item>();

        var projs = _projects.Where(p => p.Subject == _subject).ToList();
        if (projs.Count > 0) {
            // In trial mode each project passes through trial.Playable. Projects that map to null
            // are dropped by OfType.
            var pp = trial == null ? projs : projs.Select(trial.Playable).OfType<ProjectDef>().ToList();   // 体験範囲外は製品版で押せない（ADR051）
            // Manual tasks are left out of both counts. For example, 5 tasks with 1 manual and 2
            // ever passed give "○ 2 / 4".
            var tasks = pp.Sum(p => p.Tasks.Count(t => !t.IsManual));
            var passed = pp.Sum(p => p.Tasks.Count(t => !t.IsManual && store.EverOk(p.Id).Contains(t.No)));
            // This total includes manual tasks, like the trial count in the header, while the full
            // header counts only non-manual tasks.
            var totalTasks = projs.Sum(p => p.Tasks.Count);   // 体験版の件数と並べて、範囲外の分量を見せる
            list.Add(new Item {
                Practice = projs,
                Header = trial != null
                    ? $"体験版 {pp.Sum(p => p.Tasks.Count)} タスク（製品版は {projs.Count} プロジェクト・{totalTasks} タスク）"
                    : $"{projs.Count} プロジェクト・{tasks} タスク",
                Title = "演習",
                Score = $"○ {passed} / {tasks}",
                Note = store.HasAnyState ? "続きあり" : "",
                NoteBrush = Resume,
            });
        }
        foreach (var e in _exams.Where(e => e.Subject == _subject)) {
            // In trial mode every exam becomes a locked row. Exams are checked before the
            // license's exam-date rule.
            if (trial != null) {
                list.Add(new Item { Locked = new LockedItem { Subject = e.Subject, Title = ShortTitle(e.Title) },
                    Header = $"{e.Summary}\u3000/\u3000🔒 製品版で解けます", Title = "🔒 " + ShortTitle(e.Title) });
                continue;
            }
            if (License.Current.NeedsExamDate(e.Subject)) {
                list.Add(new Item { Exam = e, NeedsExamDate = true,
                    Header = $"{e.Summary}\u3000/\u3000🔒 受験日を登録すると受けられます", Title = "🔒 " + ShortTitle(e.Title) });
                continue;
            }
            // With P0, a rate of 0.85 shows as "前回 85%". With no record, the Fail brush is
            // harmless because the note is empty.
            var rec = store.Exam(e.Id);
            list.Add(new Item {
                Exam = e, Header = e.Summary ?? "", Title = ShortTitle(e.Title),
                Score = rec != null ? $"前回 {rec.Rate:P0}" : "未受験",
                Note = rec == null ? "" : rec.Pass ? "合格" : "不合格",
                NoteBrush = rec?.Pass == true ? Pass : Fail,
            });
        }
        // 体験版の枠に無い項目は、文章の案内（体験版バー）ではなく灰色の行で見せる（`_edition.Locked`）
        if (trial != null)
            list.AddRange(_edition.Locked.Where(l => l.Subject == _subject).Select(l => new Item {
                Locked = l, Header = $"{l.Detail}\u3000/\u3000🔒 製品版で解けます",
                Title = "🔒 " + l.Title,
            }));
        MenuList.ItemsSource = list;
        // The old position is clamped to the new list. Keep 5 with 3 rows selects index 2.
        if (list.Count > 0) MenuList.SelectedIndex = Math.Min(keep, list.Count - 1);
    }

    private void RefreshExamDateBar(bool full) {
        // The bar needs full access and an owned subject. Trial or unowned subjects hide it.
        if (!full || _subject == null || !License.Current.Owns(_subject)) {
            ExamDateBar.Visibility = Visibility.Collapsed;
            return;
        }
        ExamDateBar.Visibility = Visibility.Visible;
        if (License.Current.ExamDateFor(_subject) is { } d) {
            // Only whole dates are compared. An exam tomorrow gives 1 ("あと 1 日"), today gives 0,
            // and past dates give the passed message.
            var diff = (d.Date - DateTime.Today).Days;
            var left = diff > 0 ? $"あと {diff} 日" : diff == 0 ? "今日です！" : "受験日を過ぎました";
            ExamDateText.Text = $"受験日 {d:yyyy/MM/dd}（{left}）";
            SetExamDateChangeLink(true);
        } else {
            ExamDateText.Text = "受験日を登録すると、模擬試験を受けられます。";
            SetExamDateChangeLink(false);
        }
    }

    private void RefreshMaterialLink(bool full) {
        // The URL is computed only to decide visibility. Material_Click recomputes it with the
        // equivalent arguments at click time.
        var url = MaterialLink.For(ProjectCatalog.FindContentRoot(AppContext.BaseDirectory), _subject,
            full && _subject != null && License.Current.Owns(_subject), MaterialLink.FromStart);
        MaterialLinkText.Visibility = url != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Material_Click(object sender, RoutedEventArgs e) {
        if (_subject == null) return;
        var url = MaterialLink.For(ProjectCatalog.FindContentRoot(AppContext.BaseDirectory), _subject,
            CurrentTrial == null && License.Current.Owns(_subject), MaterialLink.FromStart);
        if (url != null) PanelWindow.OpenUrl(url);
    }

    private void SetExamDateChangeLink(bool registered) {
        ExamDateButton.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
        // The full-width space separates the text from the change link, and only when that link is
        // shown.
        ExamDateGap.Text = registered ? "\u3000" : "";
        ExamDateChangeLink.Inlines.Clear();
        if (registered) ExamDateChangeLink.Inlines.Add("変更");
    }

    /// <summary>
    /// Returns whether the dialog saved. A save triggers a redraw so that exam rows lose the
    /// exam-date lock.
    /// </summary>
    private bool EditExamDate(bool opensExam = false) {
        if (_subject == null) return false;
        var saved = WindowPlacement.ShowDialogOnSameDisplay(new ExamDateWindow(_subject, opensExam) { Owner = this }, this) == true;
        if (saved) Refresh();
        return saved;
    }

    private void ExamDate_Click(object sender, RoutedEventArgs e) => EditExamDate();

    /// <summary>
    /// Frozen brushes are immutable in WPF, which lets them be shared as static fields.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b) {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// One menu row. Start_Click checks Locked first, then NeedsExamDate, then Practice, then Exam.
    /// An exam-date row also carries its Exam.
    /// </summary>
    private sealed class Item {
        public List<ProjectDef>? Practice { get; init; }
        public ExamDef? Exam { get; init; }
        public LockedItem? Locked { get; init; }
        public bool NeedsExamDate { get; init; }
        public double Opacity => Locked == null && !NeedsExamDate ? 1 : 0.55;   // 体験版と同じで一目で見分けがつくようにする
        public string Header { get; init; } = "";
        public string Title { get; init; } = "";
        public string Score { get; init; } = "";
        public string Note { get; init; } = "";
        public Brush NoteBrush { get; init; } = Brushes.Gray;
    }

    /// <summary>
    /// Strips the subject's display name from the front. With name "Excel", "Excel 模擬試験1" becomes
    /// "模擬試験1". A title equal to the name is kept whole.
    /// </summary>
    private string ShortTitle(string title) {
        var name = App.SubjectName(_subject);
        return title.StartsWith(name) && title.Length > name.Length ? title[name.Length..].TrimStart(' ', '　') : title;
    }

    private void Start_Click(object? sender, RoutedEventArgs e) {
        if (MenuList.SelectedItem is not Item item) return;
        if (item.Locked != null) { ShowLocked(item.Locked); return; }
        if (item.NeedsExamDate) {
            // After the date is saved, the license is asked again, and the exam launches only if
            // it no longer needs a date.
            if (!EditExamDate(opensExam: true) || item.Exam == null || License.Current.NeedsExamDate(item.Exam.Subject)) return;
            LaunchExam(item.Exam);
            return;
        }
        if (item.Practice != null) {
            var practice = new PracticeWindow(item.Practice, _subject!, CurrentTrial) { Owner = null };
            // Closing the practice window brings this window back and redraws the scores.
            practice.Closed += (_, _) => { Show(); Refresh(); };
            WindowPlacement.CenterOnSameDisplay(practice, this);
            practice.Show();
            Hide();
        }
        else if (item.Exam != null) LaunchExam(item.Exam);
    }

    private void LaunchExam(ExamDef exam) {
        StatusText.Text = App.OfficeName(exam.Projects.FirstOrDefault()?.App ?? "") + " を起動しています…";
        // When Launch fails, the status is cleared here. The callback passed in clears it and
        // refreshes after a successful session ends.
        if (!PanelWindow.Launch(this, Session.FromExam(exam), () => { StatusText.Text = ""; Refresh(); }))
            StatusText.Text = "";   // 入口 HTML が見つからないとき等
    }

    /// <summary>体験版の枠外だった項目の案内を出す</summary>
    private void ShowLocked(LockedItem l) => LockedWindow.Show(this, l.Title, l.Subject, "start-locked");

    /// <summary>製品ページを計測用のパラメータを付けて開く（既に付いているキーは足さない）</summary>
    public static void OpenProductPage(string subject, string from) {
        var root = ProjectCatalog.FindContentRoot(AppContext.BaseDirectory);
        var url = Edition.Current.ProductPageFor(root, subject);
        var add = new List<string>();
        // Skips empty values and any key whose "key=" text already appears anywhere in the URL,
        // compared case-insensitively.
        static void Add(string key, string value, ref string url, List<string> add) {
            if (string.IsNullOrEmpty(value) || url.Contains(key + "=", StringComparison.OrdinalIgnoreCase)) return;
            add.Add(key + "=" + Uri.EscapeDataString(value));
        }
        Add("utm_source", "norralio", ref url, add);
        Add("utm_medium", "trial", ref url, add);
        Add("utm_campaign", subject, ref url, add);
        Add("utm_content", from, ref url, add);
        if (add.Count > 0) {
            // New parameters go before any fragment. For example, "p?a=1#top" becomes
            // "p?a=1&utm_source=norralio&…#top". A head with no '?' gets '?' instead of '&'.
            var hash = url.IndexOf('#');
            var tail = hash >= 0 ? url[hash..] : "";
            var head = hash >= 0 ? url[..hash] : url;
            url = head + (head.Contains('?') ? "&" : "?") + string.Join("&", add) + tail;
        }
        PanelWindow.OpenUrl(url);
        // Records that the product page was opened for this subject.
        TrialEvent.Lp(subject);
    }

    private void Activate_Click(object sender, RoutedEventArgs e) {
        // Ownership is captured before the dialog so AfterActivate can compare it with the
        // ownership after activation.
        var owned = _subjects.Where(License.Current.Owns).ToList();
        var win = new ActivateWindow(_subjects) { Owner = this };
        // Activation counts as done when the dialog returns true or reports success by another way
        // of closing.
        if (win.ShowDialog() == true || win.Succeeded) AfterActivate(owned);
    }

    /// <summary>有効化の直後、案内する科目が 1 つに決まるなら、手動で押させない</summary>
    private void AfterActivate(IReadOnlyCollection<string> ownedBefore) {
        // If activation settles on a single subject, that subject is chosen. Otherwise only the
        // current view is redrawn.
        if (SubjectChoice.AfterActivation(_subjects, _subject, ownedBefore, License.Current.Owns) is { } subject) {
            ChooseSubject(subject);
            return;
        }
        Refresh();   // 学習中の科目のまま進むときは、体験版の枠も見た目も正式版へ戻す
    }

    private void MenuList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        ExamDef? exam = MenuList.SelectedItem is Item item ? item.Exam : null;
        // The button appears only for exam rows that have at least one stored attempt.
        LastResultButton.Visibility = exam != null && _subject != null
            && ProgressStore.Load(_subject).Attempts(exam.Id).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LastResult_Click(object sender, RoutedEventArgs e) {
        if (MenuList.SelectedItem is not Item { Exam: { } exam } || _subject == null) return;
        // The first stored attempt is treated as the last result.
        var attempt = ProgressStore.Load(_subject).Attempts(exam.Id).FirstOrDefault();
        if (attempt == null) return;
        var page = ExamResult.FromAttempt(exam, attempt);
        WindowPlacement.ShowDialogOnSameDisplay(new ResultWindow(
            exam.Title, exam.PassRate ?? 0.7, exam.Subject, page,
            TimeSpan.FromSeconds(attempt.ElapsedSeconds), attempt.At) { Owner = this }, this);
    }

    private void MenuList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        // Only double clicks on a row's own element start it. Empty list space has no Item as its
        // DataContext.
        if (e.OriginalSource is FrameworkElement fe && fe.DataContext is Item) Start_Click(sender, e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Restart_Click(object sender, RoutedEventArgs e) {
        // The button is disabled to stop repeated clicks and is enabled again only if the restart
        // fails.
        RestartButton.IsEnabled = false;
        StatusText.Text = "更新しています…";
        if (!Updater.RestartNow()) {
            StatusText.Text = "更新できませんでした。アプリを閉じて開き直すと更新されます。";
            RestartButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e) {
        base.OnClosed(e);
        // 子ウィンドウが残っていても、スタート画面を閉じるときは必ず終了する
        Application.Current.Shutdown();
    }
}
