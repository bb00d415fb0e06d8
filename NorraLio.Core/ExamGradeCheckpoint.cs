/*
 * Keeps exam-mode passes across navigation: Before picks tasks to grade before moving ahead,
 * Record stores automatic passes by task number, and Apply swaps a stored pass in for a later
 * failure until Clear empties the store.
 */
namespace NorraLio.Core;

/// <summary>試験形式で、後続の問題へ進む前に採点して正答だった結果を保持する。</summary>
public sealed class ExamGradeCheckpoint
{
    private readonly Dictionary<int, TaskResult> _recorded = [];

    /// <summary>fromIndex から toIndex へ進むとき、越える問題の前に採点しておくべきタスクを返す。</summary>
    public static IReadOnlyList<TaskDef> Before(ProjectDef project, int fromIndex, int toIndex)
    {
        if (toIndex <= fromIndex) return [];
        // Indexes fromIndex+1 through toIndex are crossed; e.g. moving from 0 to 2 crosses indexes
        // 1 and 2.
        HashSet<int> crossed = project.Tasks.Skip(fromIndex + 1).Take(toIndex - fromIndex).Select(t => t.No).ToHashSet();
        // Returns only tasks before toIndex whose GradeBefore names the No of a crossed task.
        return project.Tasks.Take(toIndex).Where(t => t.GradeBefore is int i && crossed.Contains(i)).ToList();
    }

    public void Record(IEnumerable<TaskResult> results)
    {
        foreach (TaskResult result in results)
            if (result.Ok && !result.Manual) _recorded[result.Task.No] = result;
    }

    public IReadOnlyList<TaskResult> Apply(IReadOnlyList<TaskResult> current) =>
        current.Select(r => !r.Ok && _recorded.TryGetValue(r.Task.No, out TaskResult? saved)
            ? new TaskResult(r.Task, saved.Checks.Concat([new CheckResult(true, "後続問題の操作前に確認した正答を保持しています。")]).ToList())
            : r).ToList();

    public void Clear() => _recorded.Clear();
}
