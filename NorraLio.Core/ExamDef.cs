/*
 * Describes one mock exam: the JSON-mapped fields come from exam.json, while the ignored members
 * are filled in later by the catalog loader or by the random-exam code.
 */
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>模擬試験定義（content/&lt;科目&gt;/&lt;試験&gt;/exam.json）。</summary>
public sealed class ExamDef
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("minutes")] public int? Minutes { get; set; }
    [JsonPropertyName("passRate")] public double? PassRate { get; set; }
    [JsonPropertyName("projects")] public List<string> ProjectFolders { get; set; } = new();
    /// <summary>
    /// When a random plan is set, the plan's question count is used instead of the summed tasks in
    /// Projects.
    /// </summary>
    [JsonIgnore] public int TaskCount => RandomPlan?.QuestionCount
        ?? Projects.Sum(p => p.Tasks.Count);
    /// <summary>
    /// Minutes falls back to 50 in both wordings when the file gives none.
    /// </summary>
    [JsonIgnore] public string Summary => RandomPlan is null
        ? $"{Projects.Count} プロジェクト・{TaskCount} タスク・{Minutes ?? 50} 分"
        : $"{TaskCount} 問・{Minutes ?? 50} 分・毎回ランダム出題";

    [JsonIgnore] public string Subject { get; set; } = "";
    [JsonIgnore] public string Folder { get; set; } = "";
    [JsonIgnore] public List<ProjectDef> Projects { get; set; } = new();
    [JsonIgnore] public RandomExamPlan? RandomPlan { get; set; }
}
