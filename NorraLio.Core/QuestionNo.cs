/*
 * Builds the question-number strings shown on screen from a task's Serial and Position and its
 * project's Number. It switches between the per-subject running number and the per-project form
 * using the ProjectNumbers option, read afresh on every call.
 */
namespace NorraLio.Core;

/// <summary>
/// 問題番号の表示。科目内通番（Serial）と課内番号（Position）を ProjectNumbers 設定で切り替える。
/// 画面へ出す問題番号はこの契約だけから作る。
/// </summary>
public static class QuestionNo
{
    public static bool PerProject => AppOptions.Current.ProjectNumbers;

    /// <summary>短い表示（数字だけのバッジ・要約一覧の 1, 2, 3）。</summary>
    public static int Short(TaskDef t) => Short(t, PerProject);
    /// <summary>
    /// A Position of 0 (a task not numbered by Load) falls back to DisplayNo even in per-project
    /// mode.
    /// </summary>
    public static int Short(TaskDef t, bool perProject) => perProject && t.Position > 0 ? t.Position : t.DisplayNo;

    /// <summary>通し表示（科目内通番）。</summary>
    public static string Serial(TaskDef t) => $"問{t.DisplayNo}";   // 全課通し（参照）

    /// <summary>出典: (ファイル名)Q{連番}。</summary>
    public static string? Source(ProjectDef p, TaskDef t) =>
        p.Number > 0 && t.Serial > 0 ? $"({Path.GetFileNameWithoutExtension((p.Source ?? p.Id).Replace('\\', '/'))})Q{t.Serial}" : null;

    /// <summary>
    /// Example: Number 2 and Position 3 give "P2-問3"; if either is 0, the serial form is used.
    /// </summary>
    public static string InProject(ProjectDef p, TaskDef t) =>
        p.Number > 0 && t.Position > 0 ? $"P{p.Number}-問{t.Position}" : Serial(t);

    /// <summary>主表示: オンなら課内、オフならその科目の通し。</summary>
    public static string Main(ProjectDef p, TaskDef t) => PerProject ? InProject(p, t) : Serial(t);

    /// <summary>副表示: 主と同じなら出さない。</summary>
    public static string Sub(ProjectDef p, TaskDef t)
    {
        var other = PerProject ? Serial(t) : InProject(p, t);
        // Empty when both forms are equal, as happens for tasks that fell back to the serial form.
        return other == Main(p, t) ? "" : other;
    }

    /// <summary>記録・履歴用 — どちらの意味かを括弧で明示。</summary>
    public static string Label(ProjectDef p, TaskDef t)
    {
        var sub = Sub(p, t);
        return Main(p, t) + (sub == "" ? "" : "（" + sub + "）");
    }
}
