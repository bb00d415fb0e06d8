/*
 * Holds the settings of one practice or exam run, built by three factory methods. FromProject
 * wraps a single project. FromExam draws the exam through RandomExam.Draw and marks the session as
 * an exam. Practice keeps the whole project list but takes the title, subject and minutes from the
 * project at start. Missing minutes fall back to 50 in every factory, and a missing pass rate
 * falls back to 0.7 in FromExam.
 */
using NorraLio.Core;

namespace NorraLio;

/// <summary>
/// 1回の演習または試験の設定。
/// </summary>
public sealed class Session
{
    /// <summary>
    /// Only Practice sets this, and there it is optional.
    /// </summary>
    public IReadOnlyList<ProjectDef>? FullProjects { get; init; }

    public required string Title { get; init; }
    public required string Subject { get; init; }
    public required IReadOnlyList<ProjectDef> Projects { get; init; }
    public int Minutes { get; init; } = 50;
    public double PassRate { get; init; } = 0.70;
    public bool IsExam { get; init; }
    /// <summary>無作為化した試験かどうか</summary>
    public bool IsRandomExam { get; init; }
    /// <summary>
    /// Only Practice sets this; sessions from the other factories start at index 0.
    /// </summary>
    public int StartIndex { get; init; }
    public string? ExamId { get; init; }
    /// <summary>演習の状態を持つ場所。</summary>
    public ProgressStore? Store { get; init; }
    /// <summary>タイマーを表示するかどうか</summary>
    public bool ShowTimer { get; init; } = true;

    public static Session FromProject(ProjectDef p) => new()
    {
        Title = p.Title,
        Subject = p.Subject,
        Projects = new[] { p },
        Minutes = p.Minutes ?? 50,
    };

    public static Session FromExam(ExamDef definition)
    {
        // IsRandomExam below is true only when the drawn exam carries a RandomPlan.
        var e = RandomExam.Draw(definition);
        return new Session
        {
            Title = e.Title, Subject = e.Subject, Projects = e.Projects,
            IsExam = true, ExamId = e.Id, IsRandomExam = e.RandomPlan != null,
            Minutes = e.Minutes ?? 50, PassRate = e.PassRate ?? 0.7,
        };
    }

    /// <summary>演習のプロジェクト一覧から、指定の位置で始める演習を作る。</summary>
    public static Session Practice(IReadOnlyList<ProjectDef> projects, int start, ProgressStore store, bool showTimer, IReadOnlyList<ProjectDef>? full = null) =>
        new()
    {
        Title = projects[start].Title,
        Subject = projects[start].Subject,
        Projects = projects,
        StartIndex = start,
        Minutes = projects[start].Minutes ?? 50,
        Store = store,
        ShowTimer = showTimer,
        FullProjects = full,
    };
}
