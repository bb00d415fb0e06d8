/*
 * Builds the WPF result screen shown after grading, in one of two forms. The first constructor
 * takes a single project's task results: it shows a correct count, a notice for pairs found by
 * SequentialGrade.FailedPairs, and one card per task. The exam constructors take several projects,
 * decide pass or fail against a pass rate, and put a grid of clickable ○/×/－ cells above the
 * per-task cards. Clicking a cell scrolls to that task's card. Only the exam path fills the fields
 * that SaveHtml_Click needs. Both paths build cards with Card and end by calling ShowProductLink.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NorraLio.Core;

namespace NorraLio;

public partial class ResultWindow : Window
{
    /// <summary>
    /// These four brushes color the card borders and the ○/× marks; the Frozen ones below are for
    /// the grid cells and the muted text.
    /// </summary>
    private static readonly Brush OkBorder = new SolidColorBrush(Color.FromRgb(0x9A, 0xE6, 0xB4));
    private static readonly Brush NgBorder = new SolidColorBrush(Color.FromRgb(0xFE, 0xB2, 0xB2));
    private static readonly Brush OkText = new SolidColorBrush(Color.FromRgb(0x2F, 0x85, 0x5A));
    private static readonly Brush NgText = new SolidColorBrush(Color.FromRgb(0xC5, 0x30, 0x30));
    private static readonly Brush CellOkBack = Frozen(0xE3, 0xF3, 0xE5);
    private static readonly Brush CellOkLine = Frozen(0xA5, 0xD6, 0xA7);
    private static readonly Brush CellNgBack = Frozen(0xFD, 0xEC, 0xEA);
    private static readonly Brush CellNgLine = Frozen(0xF2, 0xB8, 0xB5);
    private static readonly Brush CellMnBack = Frozen(0xF1, 0xF2, 0xF4);
    private static readonly Brush CellLine = Frozen(0xD9, 0xDD, 0xE3);
    private static readonly Brush Mute = Frozen(0x6B, 0x72, 0x80);
    /// <summary>
    /// Both constructors set this; ShowProductLink and Product_Click read it to find the product
    /// page.
    /// </summary>
    private string? _subject;

    public ResultWindow(ProjectDef project, IReadOnlyList<TaskResult> results, TimeSpan elapsed)
    {
        _subject = project.Subject;
        InitializeComponent();
        // Manual (self-graded) tasks are left out of the denominator. For example, 5 results with
        // 1 manual and 3 correct show "3 / 4 正解（自己採点 1 問）".
        int ok = results.Count(r => r.Ok);
        int scored = results.Count(r => !r.Manual);
        ScoreText.Text = $"{ok} / {scored} 正解" + (scored < results.Count ? $"（自己採点 {results.Count - scored} 問）" : "");
        // The h\:mm\:ss format prints, for example, 1:05:09 for one hour, five minutes and nine
        // seconds.
        SubText.Text = $"{project.Title}　経過 {elapsed:h\\:mm\\:ss}";

        // 先の問題を解いたために×になった問題があれば、その組み合わせを案内する。
        var conflicts = SequentialGrade.FailedPairs(project, results);
        // FailedPairs may return null as well as an empty list, and both mean the notice box is
        // skipped.
        if (conflicts != null && conflicts.Count > 0)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "効率性を重視し、同じ系統の問題を一箇所に集めました。そのため、先の問題を解くと、不正解になってしまう問題もあります。該当する問題は、先の問題を解く前に〈採点〉しておくと、○が記録されて残ります。",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = Frozen(0x5A, 0x3B, 0x00),
                LineHeight = 21
            });
            // Each pair names the task that became × and the later task whose solving caused it;
            // the line reads "solving breaker makes failed ×".
            foreach (var (failed, breaker) in conflicts)
                panel.Children.Add(new TextBlock
                {
                    Text = $"※{QuestionNo.Main(project, breaker)}を解くと、{QuestionNo.Main(project, failed)}は×になります",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = Frozen(0x7A, 0x4A, 0x00),
                    Margin = new Thickness(0, 4, 0, 0)
                });
            // The notice is added before any cards, so it sits at the top of the list.
            ResultList.Children.Add(new Border
            {
                Background = Frozen(0xFF, 0xF8, 0xE6),
                BorderBrush = Frozen(0xF2, 0xB6, 0x32),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = panel
            });
        }

        foreach (var r in results)
        {
            // An empty sub-number gives no parenthesised suffix on the card title.
            var sub = QuestionNo.Sub(project, r.Task);
            ResultList.Children.Add(Card(r, QuestionNo.Main(project, r.Task), sub == "" ? null : "（" + sub + "）"));
        }
        ShowProductLink();
    }

    // 練習版の結果に、正規版への案内を出す。
    private void ShowProductLink()
    {
        // The link appears only when a subject is known and the current edition is a trial for
        // that subject.
        if (_subject == null || !Edition.Current.IsTrialFor(_subject)) return;
        ProductNote.Visibility = Visibility.Visible;
        ProductButton.Visibility = Visibility.Visible;
    }

    private void Product_Click(object sender, RoutedEventArgs e)
        => StartWindow.OpenProductPage(_subject, "result");

    /// <summary>
    /// These fields are set only by the exam constructor. In the single-project window _groups and
    /// _score stay null, so SaveHtml_Click returns at once.
    /// </summary>
    private readonly IReadOnlyList<(ProjectDef project, IReadOnlyList<TaskResult>? results)>? _groups;
    private readonly ExamResult.Score? _score;
    private readonly string _title = "";
    private readonly string _subtitle = "";
    private readonly bool _pass;
    private readonly DateTime _at = DateTime.Now;

    /// <summary>
    /// This passes no time stamp, so _at falls back to the moment of construction.
    /// </summary>
    public ResultWindow(Session session, IReadOnlyList<(ProjectDef project, IReadOnlyList<TaskResult>? results)> groups, TimeSpan elapsed)
        : this(session.Title, session.PassRate, session.Subject, groups, elapsed) { }

    /// <summary>
    /// A frozen brush cannot be changed, so one static instance can be shared by every control that
    /// uses it.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// When at is given, it appears in the subtitle and in the saved file name. Otherwise the
    /// subtitle has no date and _at is the current time.
    /// </summary>
    public ResultWindow(string title, double passRate, string? subject, IReadOnlyList<(ProjectDef project, IReadOnlyList<TaskResult>? results)> groups, TimeSpan elapsed, DateTime? at = null)
    {
        _subject = subject;
        InitializeComponent();
        Title = "模擬試験の結果";

        var score = ExamResult.Count(groups);
        // The comparison is inclusive, so a rate of 0.70 against a pass rate of 0.70 passes. The
        // :P0 format shows both as whole percents, such as 70%.
        var pass = score.Rate >= passRate;
        ScoreText.Text = $"{(pass ? "合格" : "不合格")}　{score.Ok} / {score.Total} 正解（{score.Rate:P0}）";
        ScoreText.Foreground = pass ? OkText : NgText;
        SubText.Text = $"{title}　" + (at is { } when ? $"{when:yyyy/M/d HH:mm}　" : "") + $"経過 {elapsed:h\\:mm\\:ss}　合格ライン {passRate:P0}"
            + (score.Manual > 0 ? $"　自己採点 {score.Manual} 問は点数に含めていません" : "");
        _title = title;
        // The finished subtitle is kept so the saved HTML shows the same line as the screen.
        _subtitle = SubText.Text;
        _pass = pass;
        _score = score;
        _groups = groups;
        _at = at ?? DateTime.Now;
        SaveHtmlButton.Visibility = Visibility.Visible;

        // The summary box is added to ResultList first, so it stays above every project heading
        // and card appended later.
        var host = new StackPanel();
        ResultList.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = CellLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 12),
            Child = host
        });

        host.Children.Add(new TextBlock
        {
            Text = "タスクごとの結果　（○ 正解　× 不正解　－ 自己採点　／　マスを押すと、そのタスクへ移動）",
            FontSize = 12,
            Foreground = Mute,
            Margin = new Thickness(0, 0, 0, 6)
        });

        int number = 0;
        foreach (var (project, results) in groups)
        {
            number++;
            // A null result list means the project was not attempted. Each of its tasks gets one
            // failed "未解答" check, so it still produces a × cell and a card.
            var list = results != null ? results.ToList() : project.Tasks.Select(t => new TaskResult(t, new[] { new CheckResult(false, "未解答") })).ToList();
            // For unattempted projects the heading shows "（未解答）" instead of counts.
            var tally = results != null ? $"{list.Count(r => r.Ok)} / {list.Count(r => !r.Manual)} 正解" : "（未解答）";

            ResultList.Children.Add(new TextBlock
            {
                Text = $"プロジェクト {number}　{project.Title}　{tally}",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Navy"),
                Margin = new Thickness(0, number == 1 ? 0 : 12, 0, 6)
            });

            // 問題ごとのマスを、プロジェクトごとに一番上の枠へ並べる。マスを押すと下のカードへ移る。
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock
            {
                Text = $"プロジェクト{number}",
                Width = 92,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Navy")
            });
            var cells = new WrapPanel();
            // Task numbers restart at 1 for each project and serve as both the card label and the
            // cell caption.
            var n = 0;
            foreach (var result in list)
            {
                n++;
                var label = $"タスク{n}";
                var source = QuestionNo.Source(project, result.Task);
                // The card is created inside the loop, so each cell's click handler captures its
                // own card.
                var card = Card(result, label, source != null ? "　" + source : null);
                ResultList.Children.Add(card);

                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = n.ToString(), FontSize = 11, Foreground = Mute, HorizontalAlignment = HorizontalAlignment.Center });
                content.Children.Add(new TextBlock
                {
                    Text = result.Manual ? "－" : result.Ok ? "○" : "×",
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = result.Manual ? Mute : result.Ok ? OkText : NgText
                });
                var cell = new Border
                {
                    Width = 42,
                    Margin = new Thickness(0, 0, 5, 4),
                    Padding = new Thickness(0, 1, 0, 2),
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = result.Manual ? CellMnBack : result.Ok ? CellOkBack : CellNgBack,
                    BorderBrush = result.Manual ? CellLine : result.Ok ? CellOkLine : CellNgLine,
                    Child = content,
                    ToolTip = result.Task.Text.Length <= 80 ? result.Task.Text : result.Task.Text[..80] + "…"
                };
                // Clicking a cell scrolls the ResultList so that cell's card becomes visible.
                cell.MouseLeftButtonUp += (_, _) => card.BringIntoView();
                cells.Children.Add(cell);
            }
            var countText = new TextBlock { Text = results != null ? $"{list.Count(r => r.Ok)} / {list.Count(r => !r.Manual)}" : "未解答", Foreground = Mute, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            // The right-docked count is added before the cell panel, because the DockPanel's last
            // child fills the space left between the label and the count.
            DockPanel.SetDock(countText, Dock.Right);
            row.Children.Add(countText);
            row.Children.Add(cells);
            host.Children.Add(row);
        }

        ShowProductLink();
    }

    // この画面に出ている内容をそのまま1つの HTML にして保存する。
    private void SaveHtml_Click(object sender, RoutedEventArgs e)
    {
        if (_groups == null || _score == null) return;
        // The default name combines the title with the result time to the minute.
        var title = $"{_title}_結果_{_at:yyyyMMdd_HHmm}.html";
        // Characters not allowed in file names, such as a slash in the title, become underscores.
        foreach (var c in Path.GetInvalidFileNameChars()) title = title.Replace(c, '_');
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = title,
            DefaultExt = ".html",
            Filter = "HTML ファイル (*.html)|*.html",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns a nullable bool, so both cancel and null leave without saving.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The text is written as UTF-8 without a byte order mark, and the saved file is then
            // opened. Videos are linked according to PanelWindow.ReviewVideo.
            File.WriteAllText(dialog.FileName, ExamResult.ToHtml(_title, _subtitle, _pass, _score, _groups, PanelWindow.ReviewVideo), new System.Text.UTF8Encoding(false));
            PanelWindow.OpenUrl(dialog.FileName);
        }
        catch (Exception ex)
        {
            // On failure the error is logged and shown to the user, and the window stays open.
            AppPaths.Log("SaveHtml: " + ex.Message);
            MessageBox.Show(this, "保存できませんでした。\n" + ex.Message, "HTMLで保存", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds one task card: a border colored by outcome, a header with the mark, the label and an
    /// optional video button, the task text, one line per check, and an optional explanation.
    /// </summary>
    private static Border Card(TaskResult r, string label, string? sub = null)
    {
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = r.Manual ? CellLine : r.Ok ? OkBorder : NgBorder,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var stack = new StackPanel();
        var header = new DockPanel();
        header.Children.Add(new TextBlock
        {
            Text = r.Manual ? "－" : r.Ok ? "○" : "×",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Width = 32,
            Foreground = r.Manual ? Mute : r.Ok ? OkText : NgText
        });
        if (r.Task.HasVideo)
        {
            var video = new Button { Content = "▶ 解答動画", Padding = new Thickness(8, 2, 8, 2), FontSize = 12 };
            // Copying the task into a local keeps the click handler bound to this card's task.
            var task = r.Task;
            // The video choice is read from PanelWindow.ReviewVideo when the button is clicked,
            // not when the card is built.
            video.Click += (_, _) => PanelWindow.OpenUrl(task.VideoFor(PanelWindow.ReviewVideo));
            DockPanel.SetDock(video, Dock.Right);
            header.Children.Add(video);
        }
        var title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        title.Inlines.Add(new Run(label));
        if (sub != null)
            title.Inlines.Add(new Run(sub) { FontSize = 12, FontWeight = FontWeights.Normal, Foreground = Brushes.Gray });
        // The title is added last so it fills the header between the mark and the right-docked
        // button.
        header.Children.Add(title);
        stack.Children.Add(header);
        stack.Children.Add(new TextBlock
        {
            Text = r.Task.Text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(32, 2, 0, 4)
        });
        foreach (var c in r.Checks)
        {
            var line = (c.Manual ? "－ " : c.Ok ? "✓ " : "✗ ") + c.Label + (c.Ok || string.IsNullOrEmpty(c.Detail) ? "" : "　… " + c.Detail);
            stack.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(32, 1, 0, 1),
                Foreground = c.Manual ? Mute : c.Ok ? Brushes.SeaGreen : Brushes.Firebrick
            });
        }
        // The explanation appears only when the task allows steps and its text is not blank.
        if (r.Task.ShowSteps && !string.IsNullOrWhiteSpace(r.Task.Explain))
        {
            var explain = new Expander
            {
                Header = "解説（操作手順）",
                Margin = new Thickness(32, 4, 0, 0),
                IsExpanded = !r.Ok
            };
            explain.Content = new TextBlock
            {
                Text = r.Task.Explain,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 4, 0, 0),
                LineHeight = 22
            };
            stack.Children.Add(explain);
        }
        card.Child = stack;
        return card;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
