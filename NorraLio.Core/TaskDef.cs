/*
 * Defines the task model read from tasks.json, together with derived members that decide the
 * displayed number, which video plays, and whether step-by-step explanation is shown. Serial,
 * Position and Subject are not read from JSON; ProjectCatalog fills them in. ExplanationPolicy
 * lists the subjects whose written steps give way to video.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

public static class ExplanationPolicy
{
    /// <summary>
    /// Compared case-insensitively against a task's Subject.
    /// </summary>
    public static readonly HashSet<string> VideoFirstSubjects = new(StringComparer.OrdinalIgnoreCase)
    {
        "word", "word-expert"
    };
}

public sealed class ExplanationBlock
{
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("image")] public string? Image { get; set; }
}

/// <summary>タスク 1 件（tasks.json の各要素）。</summary>
public sealed class TaskDef
{
    [JsonPropertyName("no")] public int No { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("copyText")] public List<string> CopyText { get; set; } = new();
    [JsonPropertyName("video")] public string? Video { get; set; }
    [JsonPropertyName("explainVideo")] public string? ExplainVideo { get; set; }
    [JsonPropertyName("explain")] public string? Explain { get; set; }
    [JsonPropertyName("explainBlocks")] public List<ExplanationBlock> ExplainBlocks { get; set; } = new();
    [JsonIgnore] public bool HasExplanation => !string.IsNullOrWhiteSpace(Explain) || ExplainBlocks.Count > 0;
    /// <summary>
    /// Steps show only when an explanation exists and either there is no video or the subject is
    /// not video-first; for example, a word task with both a video and text hides its steps.
    /// </summary>
    [JsonIgnore] public bool ShowSteps => HasExplanation && (!HasVideo || !ExplanationPolicy.VideoFirstSubjects.Contains(Subject));
    [JsonPropertyName("gradeBefore")] public int? GradeBefore { get; set; }

    /// <summary>科目内の連番（全課通算の問1..）。ProjectCatalog.Load が付与する。</summary>
    [JsonIgnore] public int Serial { get; set; }
    /// <summary>
    /// Index within its project starting at 1, set by ProjectCatalog.Load; it stays 0 when Load did
    /// not number the task.
    /// </summary>
    [JsonIgnore] public int Position { get; set; }
    /// <summary>表示番号。Serial が付いていなければ No。</summary>
    [JsonIgnore] public int DisplayNo => Serial > 0 ? Serial : No;
    /// <summary>
    /// Review prefers Video and falls back to ExplainVideo, while non-review does the reverse; the
    /// result may be null or empty when neither is set.
    /// </summary>
    public string VideoFor(bool review) => review ? (string.IsNullOrEmpty(Video) ? ExplainVideo : Video)! : (string.IsNullOrEmpty(ExplainVideo) ? Video : ExplainVideo);
    /// <summary>
    /// True if either video field is non-empty, so VideoFor then returns a usable value in both
    /// modes.
    /// </summary>
    [JsonIgnore] public bool HasVideo => !string.IsNullOrEmpty(Video) || !string.IsNullOrEmpty(ExplainVideo);
    /// <summary>checks がすべて manual（指示だけ）の課題。実行可能な checks は無い。</summary>
    [JsonIgnore] public bool IsManual => Checks.Count > 0 && Checks.All(c => c.Str("type") == "manual");
    /// <summary>科目名（"excel"/"word"）。ProjectCatalog がファイルの置き場から確定させる。</summary>
    [JsonIgnore] public string Subject { get; set; } = "";
    /// <summary>
    /// 正誤判定ルール。type ごとに形式が異なるため JSON のまま保持し、評価側で解釈する。
    /// </summary>
    [JsonPropertyName("checks")] public List<JsonElement> Checks { get; set; } = new();
}
