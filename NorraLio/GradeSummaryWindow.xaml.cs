/*
 * Shows a grading summary: a score line counting correct results, and a grid with one column per
 * task, its short number on top and a ○ or × beneath. The caller reads the user's choice after the
 * window closes. ShowDetail is set by the detail button, and JumpToTask by clicking any cell. The
 * OK button leaves both unset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorraLio.Core;

namespace NorraLio;

/// <summary>採点結果（問題ごとの○×）。「解説を見る」で詳細モードへ戻る。</summary>
public partial class GradeSummaryWindow : Window
{
    public bool ShowDetail { get; private set; }
    /// <summary>セルクリックで移動したい問題番号。</summary>
    public int? JumpToTask { get; private set; }

    public GradeSummaryWindow(IReadOnlyList<TaskResult> results)
    {
        InitializeComponent();
        ScoreText.Text = $"採点結果　{results.Count(r => r.Ok)} / {results.Count}";

        // 問題数ぶんの列×2段（問題番号の段・○×の段）
        Cells.Columns = Math.Max(1, results.Count);
        var head = new SolidColorBrush(Color.FromRgb(43, 108, 176));
        foreach (var r in results)
            Cells.Children.Add(Cell(QuestionNo.Short(r.Task).ToString(), Brushes.White, head, 12, r.Task.No));
        foreach (var r in results)
            Cells.Children.Add(Cell(r.Ok ? "○" : "×",
                r.Ok ? new SolidColorBrush(Color.FromRgb(47, 133, 90))
                     : new SolidColorBrush(Color.FromRgb(211, 20, 20)), Brushes.White, 22, r.Task.No));
    }

    /// <summary>枠一つ。クリックでその問題へ移動する。</summary>
    private Border Cell(string text, Brush fg, Brush bg, double size, int taskNo)
    {
        var b = new Border
        {
            Background = bg,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 224)),
            BorderThickness = new Thickness(0.5),
            MinWidth = 52,
            Padding = new Thickness(6, 2, 6, 2),
            Cursor = Cursors.Hand,   // 枠の平面上のどこでも（文字の上でも）指カーソル
            Child = new TextBlock
            {
                Text = text, Foreground = fg, FontSize = size, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        // Both cells of a column carry the same task number, so clicking either one jumps to that
        // task.
        b.MouseLeftButtonUp += (_, _) => { JumpToTask = taskNo; Close(); };
        return b;
    }

    private void Detail_Click(object sender, RoutedEventArgs e) { ShowDetail = true; Close(); }
    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
