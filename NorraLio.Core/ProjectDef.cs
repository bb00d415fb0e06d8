/*
 * Describes one project read from JSON, together with Number, Subject and Folder, which the JSON
 * does not carry. FilePath resolves File against the project's folder, and SerialRange formats the
 * span of task serial numbers. NeedsNormalOfficeStart inspects the setup steps, and WithTasks
 * makes a copy with a different task list.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>
/// プロジェクトの定義。
/// </summary>
public sealed class ProjectDef
{
    [JsonPropertyName("source")] public string? Source { get; set; }
    /// <summary>制限時間（分）。</summary>
    [JsonPropertyName("minutes")] public int? Minutes { get; set; }

    [JsonIgnore]
    public bool NeedsNormalOfficeStart => Setup.Any(s =>
        JsonExt.Str(s, "registry")?.EndsWith(@"\Security", StringComparison.OrdinalIgnoreCase) == true
        || JsonExt.Get(s, "qat") is JsonElement);

    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("app")] public string App { get; set; } = "excel";
    [JsonIgnore] public int Number { get; set; }
    /// <remarks>
    /// サブフォルダ付きの名前が来ても、このプロジェクトが属するフォルダを起点に解く。
    /// </remarks>
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("tasks")] public List<TaskDef> Tasks { get; set; } = new();
    [JsonPropertyName("setup")] public List<JsonElement> Setup { get; set; } = new();
    [JsonPropertyName("files")] public List<string> Files { get; set; } = new();

    /// <summary>科目のフォルダ名。</summary>
    [JsonIgnore] public string Subject { get; set; } = "";

    /// <summary>JSON ファイルのあるフォルダ。</summary>
    [JsonIgnore] public string Folder { get; set; } = "";

    // ドキュメントの場所。JSON ファイルのあるフォルダを起点にする。
    [JsonIgnore] public string FilePath => System.IO.Path.Combine(Folder, File);

    /// <summary>問番号の範囲。先頭と末尾のタスクの番号から「問1〜問3」のように出す。</summary>
    [JsonIgnore]
    public string SerialRange
    {
        get
        {
            // Gives an empty string when there are no tasks or the first serial is 0.
            if (Tasks.Count == 0 || Tasks[0].Serial == 0) return "";
            // With serials 1 and 3, this gives "問1〜3".
            return Tasks.Count == 1 ? $"問{Tasks[0].Serial}" : $"問{Tasks[0].Serial}〜{Tasks[^1].Serial}";
        }
    }

    /// <summary>タスクだけを入れ替えた複製を作る。</summary>
    public ProjectDef WithTasks(IEnumerable<TaskDef> tasks)
    {
        // MemberwiseClone is shallow, so Setup and Files remain shared with the original; only
        // Tasks gets a new list.
        var copy = (ProjectDef)MemberwiseClone();
        copy.Tasks = tasks.ToList();
        return copy;
    }
}
