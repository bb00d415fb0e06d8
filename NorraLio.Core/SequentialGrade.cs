/*
 * Handles tasks whose check can turn to failed once a later task is done. FailedPairs pairs each
 * failed, automatically graded task with the task whose No equals its GradeBefore, and drops the
 * pair when no such task exists. Apply replaces a failed result with a single passing check when a
 * true verdict was recorded under that task's No, and leaves every other result as it is.
 */
namespace NorraLio.Core;

/// <summary>
/// 同じ系統の問題を一箇所に集めたため、先の問題を解くと不正解に変わってしまう問題がある。
/// そうした問題は、先の問題を解く前に〈採点〉しておくと○が記録されて残る。
/// </summary>
public static class SequentialGrade
{
    /// <summary>
    /// Explanation text for the user; nothing else in this class reads it.
    /// </summary>
    public const string Notice = "効率性を重視し、同じ系統の問題を一箇所に集めました。そのため、先の問題を解くと、不正解になってしまう問題もあります。該当する問題は、先の問題を解く前に〈採点〉しておくと、○が記録されて残ります。";

    /// <summary>
    /// 不正解になっている問題のうち、先に解く問題が決まっているものを
    /// （不正解の問題, その前に〈採点〉しておく問題）の組で返す。
    /// </summary>
    public static IReadOnlyList<(TaskDef Failed, TaskDef First)> FailedPairs(ProjectDef project, IReadOnlyList<TaskResult> results) =>
        results.Where(r => !r.Ok && !r.Manual && r.Task.GradeBefore != null)
               .Select(r => (r.Task, First: project.Tasks.FirstOrDefault(t => t.No == r.Task.GradeBefore)))
               .Where(p => p.First != null)
               .Select(p => (p.Task, p.First!))
               .ToList();

    /// <summary>
    /// 先に解く問題が決まっている問題で、今は不正解でも以前に○が記録されていれば、その○を保持した結果に置き換える。
    /// </summary>
    public static IReadOnlyList<TaskResult> Apply(IReadOnlyList<TaskResult> current, IReadOnlyDictionary<int, bool?> recorded) =>
        current.Select(r => r.Task.GradeBefore is int b && !r.Ok &&
                            recorded.TryGetValue(r.Task.No, out var verdict) && verdict == true
                ? new TaskResult(r.Task, new[] { new CheckResult(true, "都度採点で確認済み",
                    $"問{b}の操作前に記録した○を保持しています。現在の状態を確認し直すには、この問題の［採点］を押してください。") })
                : r)
              .ToList();
}
