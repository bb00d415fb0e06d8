/*
 * Shows every task of a session grouped by project so the user can pick one to go back to. Each
 * task shows whether it is done or flagged for review. The constructor builds ProjectRow and
 * TaskRow values from the session's projects and from per-project sets of done and flagged task
 * numbers, then binds them to ProjectList. A task click stores that task's position in JumpTo and
 * closes the window, while the return button closes it with JumpTo left null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorraLio.Core;

namespace NorraLio;

public partial class ReviewWindow : Window
{
    /// <summary>見直し候補のタスク1件分。</summary>
    public sealed record TaskRow(int ProjectIndex, int TaskIndex, int Number, bool NeedsReview, bool Done, string? Hint = null)
    {
        public string Label => $"問題 {Number}";
    }

    /// <summary>プロジェクト1本分。</summary>
    public sealed record ProjectRow(string Title, IReadOnlyList<TaskRow> Tasks);

    /// <summary>一覧の元データ。</summary>
    public IReadOnlyList<ProjectRow> Projects { get; }

    /// <summary>戻り先として選んだタスク。null はキャンセル（直前の場所に戻る）。</summary>
    public (int ProjectIndex, int TaskIndex)? JumpTo { get; private set; }

    /// <summary>
    /// done and review are indexed by project position and hold task No values, so each needs an
    /// entry for every project in session.Projects.
    /// </summary>
    public ReviewWindow(Session session, IReadOnlyList<IReadOnlySet<int>> done, IReadOnlyList<IReadOnlySet<int>> review)
    {
        InitializeComponent();
        ReturnButton.Content = session.IsExam ? "試験に戻る" : "演習に戻る";

        // Serial ranges are left off in exams, and so is an empty one (tasks without numbers).
        Projects = session.Projects.Select((p, pi) => new ProjectRow(
            (string.IsNullOrWhiteSpace(p.Title) ? $"プロジェクト {pi + 1}" : p.Title)
                + (session.IsExam || p.SerialRange == "" ? "" : "（" + p.SerialRange + "）"),
            p.Tasks.Select((t, ti) => new TaskRow(pi, ti, session.IsExam ? ti + 1 : QuestionNo.Short(t),
                review[pi].Contains(t.No), done[pi].Contains(t.No),
                session.IsExam ? QuestionNo.Source(p, t) : QuestionNo.Label(p, t))).ToList()))
            .ToList();
        ProjectList.ItemsSource = Projects;
    }

    private void Question_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything but a button tagged with a TaskRow are ignored and leave JumpTo
        // unchanged.
        if (sender is not Button b || b.Tag is not TaskRow t) return;
        // These are list positions, not the shown number: in an exam the second task of a project
        // shows 問題 2 and jumps to (pi, 1).
        JumpTo = (t.ProjectIndex, t.TaskIndex);
        Close();
    }

    private void Return_Click(object sender, RoutedEventArgs e) => Close();
}
