/*
 * Decides which tasks a trial opens and reports trial use. TrialRange merges per-subject serial
 * ranges from trial.json with assignments saved through TrialConfig.Save, and a saved range that
 * parses to a non-empty set replaces the file's set for that subject. TrialEvent posts lp and
 * grade events in the background. It does so only when Enabled is set, the edition is a trial for
 * that subject and a saved assignment exists for it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>
/// 試用版で開く問題の範囲。題目ごとに問題の通し番号の集合を持つ。
/// </summary>
public sealed class TrialRange
{
    /// <summary>content/trial.json を読み、trial-config.json の割り当てがあればそちらで上書きする。</summary>
    public static TrialRange Load(string contentRoot)
    {
        var m = new TrialRange();
        try
        {
            var path = contentRoot is null ? null : Path.Combine(contentRoot, "trial.json");
            if (path is not null && File.Exists(path))
            {
                var root = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path),
                    new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? new();
                // The map is keyed by subject exactly as written in the file, and its default
                // comparer makes IsOpen's lookup case-sensitive.
                foreach (var (subject, spec) in root) m._serials[subject] = Parse(spec);
            }
        }
        catch (Exception e) { AppPaths.Log($"TrialRange: {e.Message}"); }
        // This runs even when trial.json failed to load, so saved assignments still apply. An
        // assignment whose range parses to nothing leaves the file's set untouched.
        foreach (var (subject, a) in TrialConfig.Load())
        {
            var set = Parse(a.Range);
            if (set.Count > 0) m._serials[subject] = set;
        }
        return m;
    }

    public static HashSet<int> Parse(string spec)
    {
        var set = new HashSet<int>();
        // For example "1-3, 7, 5-4" gives {1,2,3,7,4,5}. Each comma part is trimmed, a two-sided
        // range is walked from its smaller to its larger end, and a single number is added alone.
        // Anything else, such as "x" or "1-2-3", is ignored.
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var rng = part.Split('-', StringSplitOptions.TrimEntries);
            if (rng.Length == 2 && int.TryParse(rng[0], out var lo) && int.TryParse(rng[1], out var hi))
                for (var i = Math.Min(lo, hi); i <= Math.Max(lo, hi); i++) set.Add(i);
            else if (int.TryParse(part, out var one)) set.Add(one);
        }
        return set;
    }

    public bool IsOpen(TaskDef t, string subject) =>
        _serials.TryGetValue(subject, out var set) && set.Contains(t.Serial);

    /// <summary>開いている問題が無ければ null、すべて開いていればそのまま、一部なら開いている問題だけの版を返す。</summary>
    public ProjectDef Playable(ProjectDef p)
    {
        var open = p.Tasks.Where(t => IsOpen(t, p.Subject)).ToList();
        // Comparing counts suffices because open is a filtered subset of p.Tasks.
        return open.Count == 0 ? null : open.Count == p.Tasks.Count ? p : p.WithTasks(open);
    }

    private readonly Dictionary<string, HashSet<int>> _serials = new();
}

/// <summary>サーバから受け取った試用版の割り当て（trial-config.json）。</summary>
public static class TrialConfig
{
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppPaths.Data, "trial-config.json");

    public static Dictionary<string, Assignment> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, Assignment>>(File.ReadAllText(FilePath))
                       ?? new Dictionary<string, Assignment>();
        }
        catch (Exception e) { AppPaths.Log($"TrialConfig: {e.Message}"); }
        return new Dictionary<string, Assignment>();
    }

    /// <summary>受け取った割り当てを保存する。中身が変わったときだけ true。</summary>
    public static bool Save(JsonElement trial)
    {
        try
        {
            var next = new Dictionary<string, Assignment>();
            if (trial.ValueKind == JsonValueKind.Object)
                foreach (var p in trial.EnumerateObject())
                {
                    var a = JsonSerializer.Deserialize<Assignment>(p.Value);
                    // Only entries with a non-blank range are kept, so a non-object value, or one
                    // whose ranges are all blank, clears the saved assignment.
                    if (a is not null && !string.IsNullOrWhiteSpace(a.Range)) next[p.Name] = a;
                }
            var existing = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
            // An empty result deletes the saved file and reports a change only if the file
            // existed.
            if (next.Count == 0)
            {
                if (existing is null) return false;
                File.Delete(FilePath);
                return true;
            }
            var json = JsonSerializer.Serialize(next, Opt);
            // Change is detected by comparing the indented serialization with the file text, so a
            // file with other formatting is rewritten once even when its content is equal.
            if (json == existing) return false;
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(FilePath, json);
            return true;
        }
        catch (Exception e) { AppPaths.Log($"TrialConfig save: {e.Message}"); return false; }
    }

    /// <summary>送り先。環境変数 NORRALIO_API があればそれ、無ければ report.json の送り先。末尾のスラッシュは外す。</summary>
    public static string Endpoint
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("NORRALIO_API");
            // A non-empty NORRALIO_API always takes precedence over report.json. An empty variable
            // counts as unset.
            var ep = string.IsNullOrEmpty(env) ? ReportConfig.Load()?.Endpoint : env;
            // Trailing slashes are trimmed so Send can append "/trial-event" directly, and a null
            // endpoint stays null.
            return ep?.TrimEnd('/');
        }
    }

    /// <summary>環境変数 NORRALIO_API で送り先を指定しているか。</summary>
    public static bool DevApi => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NORRALIO_API"));

    /// <summary>一つの題目の割り当て。</summary>
    public sealed class Assignment
    {
        [JsonPropertyName("test")] public int Test { get; set; }
        [JsonPropertyName("variant")] public string Variant { get; set; } = "";
        /// <summary>開く問題の通し番号（例: "1-5,8"）。</summary>
        [JsonPropertyName("range")] public string Range { get; set; } = "";
    }
}

/// <summary>
/// 試用版での利用を送り先へ知らせる。送信は裏で行い、失敗してもログに残すだけ。
/// </summary>
public static class TrialEvent
{
    public static bool Enabled { get; set; }

    public static void Lp(string subject)
    {
        if (subject is null || !ShouldSend(subject)) return;
        Send(new { dev = License.Current.Device, subject, kind = "lp" });
    }

    /// <param name="all">全問の採点なら true、一問の採点なら false。</param>
    public static void Grade(string subject, bool all, IEnumerable<TaskResult> results)
    {
        if (!ShouldSend(subject)) return;
        // Manual tasks and those with a serial of zero or below are left out, and nothing is sent
        // when none remain.
        var outcomes = results.Where(r => !r.Manual && r.Task.Serial > 0)
                              .Select(r => new { serial = r.Task.Serial, ok = r.Ok }).ToList();
        if (outcomes.Count == 0) return;
        Send(new { dev = License.Current.Device, subject, kind = "grade", scope = all ? "all" : "one", outcomes });
    }

    private static bool ShouldSend(string subject) =>
        Enabled && Edition.Current.IsTrialFor(subject) && TrialConfig.Load().ContainsKey(subject);

    private static void Send(object body)
    {
        var ep = TrialConfig.Endpoint;
        if (ep is null) return;
        // The post runs on the thread pool without being awaited, so callers do not wait for it.
        // Any failure, including the ten-second timeout, is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                using var r = await Http.PostAsJsonAsync(ep + "/trial-event", body);
            }
            catch (Exception e) { AppPaths.Log($"TrialEvent: {e.Message}"); }
        });
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
}
