/*
 * Keeps each subject's learning progress as JSON files under AppPaths.Data/progress/<subject>.
 * Load is the only way to build a ProgressStore: it reads the state, history, exam and attempt
 * files, and any missing or unreadable file becomes empty. It then repoints snapshot paths and
 * drops projects whose snapshot file cannot be found. Changes are held in memory until Save,
 * except that RecordPassed and SaveAttempt write their own file at once. AppOptions is a separate,
 * lazily loaded set of settings stored in options.json.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>開始時点の作業ファイルの状態。</summary>
public sealed class HostSnapshot
{
    /// <summary>
    /// Path of the restore copy; Load may repoint it into the subject folder, and Remove and
    /// ClearStates delete the file it names.
    /// </summary>
    public string Path { get; set; } = "";
    public Dictionary<string, int?> Registry { get; set; } = new();
    public string? Settings { get; set; }
    public string? ValidationState { get; set; }
    public List<WatchSnapshot> Watches { get; set; } = new();
}

public sealed record WatchSnapshot(string Sheet, string Address);

/// <summary>
/// プロジェクトごとの進捗。
/// </summary>
public sealed class ProjectState
{
    /// <summary>
    /// 開始時点の復元元。
    /// </summary>
    public HostSnapshot? Snapshot { get; set; }
    public List<int> Done { get; set; } = new();
    public List<int> Review { get; set; } = new();
    /// <summary>true=正答 / false=不正解 / null=ファイル確認済で正誤判定なし</summary>
    public Dictionary<int, bool?> Graded { get; set; } = new();
    public List<int> FileOk { get; set; } = new();
    /// <summary>
    /// IsUpdated compares this value with HashOf; a null value turns that check off.
    /// </summary>
    public string? Hash { get; set; }
    /// <summary>
    /// LastSavedAt takes the latest of these across all projects.
    /// </summary>
    public DateTime SavedAt { get; set; }
}

/// <summary>模擬試験 1 回分の記録。</summary>
public sealed class ExamAttempt
{
    public DateTime At { get; set; }
    public double Rate { get; set; }
    public bool Pass { get; set; }
    public int ElapsedSeconds { get; set; }
    public List<ExamAttemptProject> Projects { get; set; } = new();
}

public sealed class ExamAttemptProject
{
    /// <summary>採点しなかったプロジェクト</summary>
    public bool Unanswered { get; set; }
    /// <summary>選んだタスクの番号</summary>
    public List<int>? SelectedTaskNos { get; set; }
    public string ProjectId { get; set; } = "";
    public List<ExamAttemptTask> Tasks { get; set; } = new();
}

public sealed class ExamAttemptTask
{
    public int No { get; set; }
    public List<ExamAttemptCheck> Checks { get; set; } = new();
}

public sealed class ExamAttemptCheck
{
    public string Label { get; set; } = "";
    public bool Ok { get; set; }
    public bool Manual { get; set; }
    public string? Detail { get; set; }
}

/// <summary>模擬試験の採点記録。</summary>
public sealed class ExamRecord
{
    public double Rate { get; set; }      // 0-100
    public bool Pass { get; set; }
    public DateTime At { get; set; }
}

/// <remarks>
/// 保存場所はカレントディレクトリではなくユーザー領域。
/// </remarks>
public sealed class ProgressStore
{
    /// <summary>
    /// SaveAttempt keeps at most this many attempts per exam, newest first.
    /// </summary>
    const int ExamKeep = 20;

    public string Subject { get; }
    readonly string _dir;

    /// <summary>
    /// Each of these four fields maps to one JSON file in _dir and is replaced by Load.
    /// </summary>
    StateFile _state = new();
    HistoryFile _history = new();
    Dictionary<string, ExamRecord> _exams = new();
    Dictionary<string, List<ExamAttempt>> _attempts = new();

    ProgressStore(string subject)
    {
        Subject = subject;
        // The directory is created up front, so later writes do not fail on a missing folder.
        _dir = System.IO.Path.Combine(AppPaths.Data, "progress", subject);
        Directory.CreateDirectory(_dir);
    }

    public static ProgressStore Load(string subject)
    {
        var store = new ProgressStore(subject);
        // Read returns null for a missing or corrupt file, and ?? new() turns that into empty
        // state.
        store._state = Read<StateFile>(store.FilePath("state.json")) ?? new();
        store._history = Read<HistoryFile>(store.FilePath("history.json")) ?? new();
        store._exams = Read<Dictionary<string, ExamRecord>>(store.FilePath("exams.json")) ?? new();
        store._attempts = Read<Dictionary<string, List<ExamAttempt>>>(store.FilePath("exam-results.json")) ?? new();
        // 保存先にないときは、この科目フォルダ内の同名ファイルを探す。
        foreach (var s in store._state.Projects.Values)
        {
            var h = s.Snapshot;
            // If a stored path such as C:\old\p1.xlsx no longer exists but <dir>\p1.xlsx does, the
            // snapshot is repointed to the copy in the subject folder.
            if (h is not null && !File.Exists(h.Path))
            {
                var kept = store.FilePath(System.IO.Path.GetFileName(h.Path));
                if (File.Exists(kept)) h.Path = kept;
            }
        }
        // The keys are copied with ToList first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var id in store._state.Projects.Where(kv => kv.Value.Snapshot is null || !File.Exists(kv.Value.Snapshot.Path)).Select(kv => kv.Key).ToList())
            store._state.Projects.Remove(id);
        return store;
    }

    string FilePath(string name) => System.IO.Path.Combine(_dir, name);

    static T? Read<T>(string path) where T : class
    {
        // Read errors are logged and treated like a missing file.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception ex) { AppPaths.Log($"ProgressStore 読み込み {path}: {ex.Message}"); return null; }
    }

    static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
    static void Write(string path, object value)
    {
        try
        {
            // The JSON is written to a .tmp file and then moved over the target, so the target is
            // replaced in one step.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Opt));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { AppPaths.Log($"ProgressStore 書き込み {path}: {ex.Message}"); }
    }

    public void Save()
    {
        // exam-results.json is not written here; only SaveAttempt writes it.
        Write(FilePath("state.json"), _state);
        Write(FilePath("history.json"), _history);
        Write(FilePath("exams.json"), _exams);
    }

    public string? LastProjectId
    {
        get => _state.LastProjectId;
        set => _state.LastProjectId = value;
    }

    public ProjectState? Get(string projectId)
        => _state.Projects.TryGetValue(projectId, out var s) ? s : null;

    public bool HasAnyState => _state.Projects.Count > 0;
    /// <summary>
    /// This is null when no project state is held.
    /// </summary>
    public DateTime? LastSavedAt => _state.Projects.Count > 0
        ? _state.Projects.Values.Max(s => s.SavedAt) : null;

    /// <summary>
    /// This changes memory only; the state is written by the next Save.
    /// </summary>
    public void Set(string projectId, ProjectState state) => _state.Projects[projectId] = state;

    public void Remove(string projectId)
    {
        // 復元用コピーもファイルごと消す。
        if (Get(projectId)?.Snapshot is { } snap) { try { File.Delete(snap.Path); } catch { } }
        // Delete failures are ignored; the entry is removed and saved either way.
        _state.Projects.Remove(projectId);
        Save();
    }

    /// <summary>
    /// The name is the project Id plus the extension of its File; for example, Id "p3" with File
    /// "data/book.xlsx" gives &lt;dir&gt;\p3.xlsx.
    /// </summary>
    public string KeepPath(ProjectDef p) => FilePath(p.Id + System.IO.Path.GetExtension(p.File));

    /// <summary>開始時点と採用中ファイルのハッシュを比べる（外から上書きされたかの検知）。</summary>
    public bool IsUpdated(ProjectDef p)
    {
        var st = Get(p.Id);
        // This is false when there is no state or no stored hash. If the file cannot be read,
        // HashOf gives null, which differs from a stored hash and so counts as updated.
        return st is not null && st.Hash is not null && st.Hash != HashOf(p);
    }

    public void ClearStates()
    {
        foreach (var s in _state.Projects.Values)
            if (s.Snapshot is { } snap) { try { File.Delete(snap.Path); } catch { } }
        _state.Projects.Clear();
        Save();
    }

    public IReadOnlySet<int> EverOk(string projectId)
        => _history.Ok.TryGetValue(projectId, out var s) ? s : new SortedSet<int>();

    /// <summary>1タスクだけ記憶する（通し採点の途中経過）。既に同じなら書かない。</summary>
    public void RecordPassed(string projectId, int taskNo)
    {
        // A task already in the history causes no write; otherwise only history.json is written.
        if (EverOk(projectId).Contains(taskNo)) return;
        RecordOk(projectId, new[] { taskNo });
        Write(FilePath("history.json"), _history);
    }

    public void RecordOk(string projectId, IEnumerable<int> okTaskNos)
    {
        // The set is created on first use; nothing is written until Save or RecordPassed.
        if (!_history.Ok.TryGetValue(projectId, out var set)) _history.Ok[projectId] = set = new();
        foreach (var n in okTaskNos) set.Add(n);
    }

    public void ClearHistory()
    {
        _history.Ok.Clear();
        Save();
    }

    public ExamRecord? Exam(string examId) => _exams.TryGetValue(examId, out var r) ? r : null;
    public void RecordExam(string examId, double rate, bool pass)
    {
        // Replaces any earlier record for the exam and stamps it with local time.
        _exams[examId] = new ExamRecord { Rate = rate, Pass = pass, At = DateTime.Now };
        Save();
    }

    /// <summary>
    /// 模擬試験 1 回分の記録を先頭に加える。<see cref="RecordExam"/> と違い、
    /// どのタスクで何ができなかったかを持つ。新しいものから <see cref="ExamKeep"/> 件だけ残す。
    /// </summary>
    public void SaveAttempt(string examId, ExamAttempt attempt)
    {
        if (!_attempts.TryGetValue(examId, out var list)) _attempts[examId] = list = new();
        list.Insert(0, attempt);
        // With 21 entries, the one at index 20, the oldest, is removed.
        if (list.Count > ExamKeep) list.RemoveRange(ExamKeep, list.Count - ExamKeep);
        Write(FilePath("exam-results.json"), _attempts);
    }

    public IReadOnlyList<ExamAttempt> Attempts(string examId)
        => _attempts.TryGetValue(examId, out var l) ? l : new List<ExamAttempt>();

    /// <summary>呼び出し側が保存済み状態と比べるための指紋。ファイルの SHA256 の先頭 16 桁。</summary>
    public static string? HashOf(ProjectDef p)
    {
        // The hex string is 64 uppercase characters, and the first 16 are kept; any I/O error
        // gives null.
        try { using var fs = File.OpenRead(p.FilePath); return Convert.ToHexString(SHA256.HashData(fs))[..16]; }
        catch { return null; }
    }

    sealed class StateFile
    {
        public string? LastProjectId { get; set; }
        public Dictionary<string, ProjectState> Projects { get; set; } = new();
    }

    sealed class HistoryFile
    {
        /// <summary>
        /// A SortedSet keeps each task number once, in ascending order.
        /// </summary>
        public Dictionary<string, SortedSet<int>> Ok { get; set; } = new();
    }
}

/// <summary>
/// 起動しなおしても残したい操作設定。
/// </summary>
public sealed class AppOptions
{
    [JsonPropertyName("practiceTimer")] public bool PracticeTimer { get; set; }

    [JsonPropertyName("reviewVideo")] public bool ReviewVideo { get; set; }

    [JsonPropertyName("projectNumbers")] public bool ProjectNumbers { get; set; }

    [JsonPropertyName("excelWarned")] public string? ExcelWarned { get; set; }

    [JsonPropertyName("mainSubject")] public string? MainSubject { get; set; }

    static string FilePath => System.IO.Path.Combine(AppPaths.Data, "options.json");

    static AppOptions? _current;
    /// <summary>
    /// The options are loaded on first access and then cached for the life of the process.
    /// </summary>
    public static AppOptions Current => _current ??= Load();

    public static AppOptions Load()
    {
        try
        {
            // A missing, empty or unreadable file gives default options.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppOptions>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { AppPaths.Log($"AppOptions: {ex.Message}"); }
        return new();
    }

    public void Save()
    {
        // Unlike ProgressStore, the file is written directly, with no temp file and no
        // indentation.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
        catch (Exception ex) { AppPaths.Log($"AppOptions: {ex.Message}"); }
    }
}
