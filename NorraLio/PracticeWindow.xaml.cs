/*
 * Shows the practice screen for one subject: a project list with scores and a grid of task cells
 * for the selected project. Refresh reloads the ProgressStore and builds a Row per project,
 * holding the trial-playable subset and the set of passed task numbers. ShowCells then draws the
 * grid for the selected row. The tab switches the passed set between the last graded file and
 * tasks passed at any time. Launch passes only unlocked rows to a practice session and refreshes
 * the list afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorraLio.Core;

namespace NorraLio;

/// <summary>演習: プロジェクト一覧と、タスクごとの○のマス目。</summary>
public partial class PracticeWindow : Window
{
    /// <summary>
    /// Field initializers run before this body, so _loading is true while the checkboxes get their
    /// initial values; the change handlers therefore return without saving options.
    /// </summary>
    public PracticeWindow(List<ProjectDef> projects, string subject, TrialRange? trial)
    {
        InitializeComponent();
        _projects = projects;
        _subject = subject;
        _trial = trial;
        Title = "演習 ─ " + App.SubjectName(subject);
        HeadText.Text = "演習\u3000" + App.SubjectName(subject);
        TimerCheck.IsChecked = _options.PracticeTimer;

        _loading = false; // 以降のトグル操作は保存する
        // selectLast: true opens on the project the store recorded as last used.
        Refresh(selectLast: true);
    }

    private readonly List<ProjectDef> _projects;
    private readonly string _subject;
    private readonly TrialRange? _trial;
    private readonly AppOptions _options = AppOptions.Current;
    /// <summary>
    /// Null until the first Refresh; View_Checked and Launch return early while it is null, which
    /// covers tab events raised during InitializeComponent.
    /// </summary>
    private ProgressStore? _store;
    private bool _loading = true;

    /// <summary>いま見ているのは「最後の採点結果」か。</summary>
    private bool FileView => FileTab.IsChecked == true;

    /// <summary>
    /// With selectLast, or when nothing is selected, the selection moves to the project matching
    /// store.LastProjectId, falling back to index 0; otherwise the current index is kept.
    /// </summary>
    private void Refresh(bool selectLast)
    {
        _store = ProgressStore.Load(_subject);
        // A non-nullable local copy for the lambdas below.
        var store = _store;
        ProjectNumbersCheck.IsChecked = _options.ProjectNumbers;
        var keep = ProjectList.SelectedIndex;
        if (selectLast || keep < 0)
        {
            keep = _projects.FindIndex(p => p.Id == store.LastProjectId);
            if (keep < 0) keep = 0;
        }

        var rows = _projects.Select(p =>
        {
            var state = store.Get(p.Id);
            // In file view the set is the stored FileOk numbers, or empty when the project has no
            // saved state; otherwise it is EverOk.
            var ok = FileView
                ? new HashSet<int>(state?.FileOk ?? new())
                : store.EverOk(p.Id);
            // Without a trial every project is fully playable. With one, Playable can return null
            // (locked) or a smaller project; for example, 3 of 8 tasks gives the prefix "体験版 3 / 8
            // タスク・".
            var play = _trial is null ? (ProjectDef?)p : _trial.Playable(p);
            return new Row
            {
                Project = p,
                Play = play,
                Ok = ok,
                Sub = play is null ? "製品版で解けます"
                    : (play != p ? $"体験版 {play.Tasks.Count} / {p.Tasks.Count} タスク・" : "")
                        + (state is null ? "未着手" : $"途中・{state.SavedAt:M/d HH:mm}"),
                UpdatedVisibility = store.IsUpdated(p) ? Visibility.Visible : Visibility.Collapsed
            };
        }).ToList();
        ProjectList.ItemsSource = rows;
        // Math.Min keeps the restored index in range; with no rows it becomes -1, which clears the
        // selection.
        ProjectList.SelectedIndex = Math.Min(keep, rows.Count - 1);

        // Only auto-graded tasks inside each playable range are counted, so locked rows add 0 to
        // both totals.
        var all = rows.Sum(r => r.Total);
        var okAll = rows.Sum(r => r.OkCount);
        // hasGrade changes only the wording of the file-view labels, not the counts.
        var hasGrade = rows.Any(r => r.Project.Tasks.Any(t => t.GradeBefore is not null));

        TotalText.Text = FileView ? $"{(hasGrade ? "現在の採点結果" : "いまのファイルで")} ○ {okAll} / {all}"
                                  : $"一度でも ○ {okAll} / {all}";
        ViewNote.Text = FileView
            ? (hasGrade ? "最後の採点結果（都度採点の問題は、操作前に記録した○を含みます）"
                        : "最後に終えたときのファイルを採点した結果")
            : "これまでに一度でも○になったタスク";

        // 途中状態の有無で呼び方と「最初から」ボタンを切り替える
        if (store.HasAnyState)
        {
            ResumeButton.Content = $"▶ 続きから（前回 {store.LastSavedAt:M/d HH:mm}）";
            FreshButton.Visibility = Visibility.Visible;
        }
        else
        {
            ResumeButton.Content = "▶ 開始する";
            FreshButton.Visibility = Visibility.Collapsed;
        }
        // Assigning SelectedIndex can already call ShowCells through SelectionChanged; ShowCells
        // clears the panel first, so the second call just redraws.
        ShowCells();
    }

    /// <summary>
    /// Frozen brushes cannot change, so a single static instance can be shared by every row and
    /// cell.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    { var c = new SolidColorBrush(Color.FromRgb(r, g, b)); c.Freeze(); return c; }
    private static readonly Brush BarOk = Frozen(0x43, 0xA0, 0x47);
    private static readonly Brush BarNone = Frozen(0xE5, 0xE7, 0xEB);
    private static readonly Brush CellOkBack = Frozen(0xE3, 0xF3, 0xE5);
    private static readonly Brush CellOkLine = Frozen(0xA5, 0xD6, 0xA7);
    private static readonly Brush CellOkFore = Frozen(0x2E, 0x7D, 0x32);
    private static readonly Brush CellLine = Frozen(0xD9, 0xDD, 0xE3);
    private static readonly Brush Mute = Frozen(0x6B, 0x72, 0x80);
    private static readonly Brush LockedBack = Frozen(0xF1, 0xF2, 0xF4);
    /// <summary>
    /// One list item; every display property is recomputed from Project, Play and Ok on each read.
    /// </summary>
    private sealed class Row
    {
        public required ProjectDef Project { get; init; }
        /// <summary>試用で解ける範囲。製品版でしか解けないときは null。
        /// 一覧の表示・マス目・○の数はこの範囲だけを扱う。</summary>
        public ProjectDef? Play { get; init; }
        public bool Locked => Play is null;
        public string Title => (Locked ? "🔒 " : "")
            + (Project.SerialRange == "" ? "" : Project.SerialRange + "\u3000") + Project.Title;
        public double Opacity => Locked ? 0.55 : 1;
        public string Sub { get; init; } = "";
        public Visibility UpdatedVisibility { get; init; } = Visibility.Collapsed; // 「更新されました」の印
        /// <summary>
        /// Holds task numbers (TaskDef.No) judged ○ in the current view.
        /// </summary>
        public required IReadOnlySet<int> Ok { get; init; }
        /// <summary>
        /// Manual tasks are excluded, and a locked row has no tasks at all, so it shows "○ 0 / 0".
        /// </summary>
        public IEnumerable<TaskDef> Graded => (Play?.Tasks ?? []).Where(t => !t.IsManual);
        public int Total => Graded.Count();
        public int OkCount => Graded.Count(t => Ok.Contains(t.No));
        /// <summary>一覧用の「○ 3 / 8」。</summary>
        public string Score => $"○ {OkCount} / {Total}";
        /// <summary>自動採点のタスクごとの帯の色（○は緑）。</summary>
        public List<Brush> Bars => [.. Graded.Select(t => Ok.Contains(t.No) ? BarOk : BarNone)];
    }

    /// <summary>
    /// Draws a cell for every task of the full project, using Play only to decide which cells are
    /// locked.
    /// </summary>
    private void ShowCells()
    {
        TaskCells.Children.Clear();
        var r = ProjectList.SelectedItem as Row;
        if (r is null)
        {
            GridTitle.Text = "";
            GridScore.Text = "";
            return;
        }
        GridTitle.Text = r.Title;
        GridScore.Text = $"○ {r.OkCount} / {r.Total} 問";
        // すべてのタスクのマスを並べる（製品版にしか無いタスクは鍵つき）
        var playNos = r.Play?.Tasks.Select(t => t.No).ToHashSet() ?? [];
        foreach (var t in r.Project.Tasks)
        {
            if (!playNos.Contains(t.No))
            {
                var locked = new StackPanel();
                locked.Children.Add(new TextBlock
                {
                    Text = QuestionNo.Short(t).ToString(), FontSize = 11,
                    Foreground = Mute, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
                locked.Children.Add(new TextBlock
                {
                    Text = "🔒", FontSize = 12, Height = 20,
                    Foreground = Mute, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
                TaskCells.Children.Add(new Border
                {
                    Width = 44, Margin = new Thickness(0, 0, 5, 5), Padding = new Thickness(0, 2, 0, 1),
                    CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
                    Opacity = 0.6, Background = LockedBack, BorderBrush = CellLine,
                    Child = locked, ToolTip = "製品版で解けます"
                });
                continue;
            }
            // A manual task never shows ✔, even if its number is in Ok; it shows "－" in the muted
            // colour instead.
            var ok = !t.IsManual && r.Ok.Contains(t.No);
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = QuestionNo.Short(t).ToString(), FontSize = 11, Foreground = Mute,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text = ok ? "✔" : t.IsManual ? "－" : "",
                FontSize = 15, Height = 20, FontWeight = FontWeights.Bold,
                Foreground = t.IsManual ? Mute : CellOkFore,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            TaskCells.Children.Add(new Border
            {
                Width = 44, Margin = new Thickness(0, 0, 5, 5), Padding = new Thickness(0, 2, 0, 1),
                CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
                Background = ok ? CellOkBack : Brushes.White,
                BorderBrush = ok ? CellOkLine : CellLine,
                Child = content,
                ToolTip = QuestionNo.Label(r.Project, t) + "\n" + (t.IsManual ? "（自動採点の対象外）" : "")
                          + Shorten(t.Text)
            });
        }
    }
    /// <summary>
    /// Cuts at 120 characters; a 130-character text becomes its first 120 characters followed by
    /// "…".
    /// </summary>
    private static string Shorten(string s) => s.Length <= 120 ? s : s[..120] + "…";

    private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowCells();

    /// <summary>
    /// Keeps the current selection while the passed set is rebuilt for the chosen tab.
    /// </summary>
    private void View_Checked(object sender, RoutedEventArgs e)
    {
        if (_store is null) return;
        Refresh(selectLast: false);
    }

    private void Timer_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _options.PracticeTimer = TimerCheck.IsChecked == true;
        _options.Save();
    }

    /// <summary>
    /// Refresh writes the saved value back into this checkbox each time; the equality check stops
    /// that from triggering another save.
    /// </summary>
    private void ProjectNumbers_Changed(object sender, RoutedEventArgs e)
    {
        var on = ProjectNumbersCheck.IsChecked == true;
        if (_loading || _options.ProjectNumbers == on) return;
        _options.ProjectNumbers = on;
        _options.Save();
        ShowCells();
    }

    /// <summary>選択したプロジェクトから始める（途中状態から）。</summary>
    private void Resume_Click(object sender, RoutedEventArgs e) => Launch();

    /// <summary>
    /// Clears saved mid-task files only after OK, then starts the selected project.
    /// </summary>
    private void Fresh_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "すべてのプロジェクトの途中のファイルを消して、最初から始めます。\n（進捗は残ります）\n\nよろしいですか？",
            "最初から", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _store?.ClearStates();
        Launch();
    }

    /// <summary>
    /// Locked rows open the locked notice instead of a session.
    /// </summary>
    private void Launch()
    {
        if (_store is null || ProjectList.SelectedItem is not Row r) return;
        if (r.Locked) { ShowLocked(r.Project.Title); return; }
        // r.Play の列に位置を合わせて渡す
        var rows = ((IEnumerable<Row>)ProjectList.ItemsSource).Where(x => !x.Locked).ToList();
        var session = Session.Practice([.. rows.Select(x => x.Play!)], rows.IndexOf(r), _store,
            _options.PracticeTimer, _trial is null ? null : [.. rows.Select(x => x.Project)]);
        // The callback refreshes and reselects the last project; when Launch returns false, the
        // list is refreshed at once and the selection is kept.
        if (!PanelWindow.Launch(this, session, () => Refresh(selectLast: true))) Refresh(selectLast: false);
    }

    private void ShowLocked(string title)
        => LockedWindow.Show(this, title, _subject, "practice-locked");

    /// <summary>
    /// Cancel is the default button; only the history of ✔ marks is cleared.
    /// </summary>
    private void ResetProgress_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, $"{App.SubjectName(_subject)}の演習の進捗（✔）をすべて消します。\n（途中のファイルは残ります）\n\nよろしいですか？",
            "進捗をリセット", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        _store?.ClearHistory();
        Refresh(selectLast: false);
    }

    private void ProjectList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 行の上でダブルクリックしたときだけ開く
        if (e.OriginalSource is FrameworkElement { DataContext: Row }) Launch();
    }
    private void Back_Click(object sender, RoutedEventArgs e) => Close();
}
