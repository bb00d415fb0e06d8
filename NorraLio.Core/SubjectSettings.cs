/*
 * Loads subjects.json from a content root and answers per-subject questions about visibility,
 * display order, preparing state and URLs, matching subject names case-insensitively. Load caches
 * the settings for one content root, so the static queries reuse them until a different root is
 * passed. A failed parse returns fresh empty settings without caching them. Test mode comes from a
 * --test-mode command-line argument and decides whether devShow subjects appear and whether
 * preparing subjects stay hidden.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>題目の表示設定（content/subjects.json）。</summary>
public sealed class SubjectSettings
{
    /// <summary>表示する題目。空なら devShow 以外をすべて出す。</summary>
    [JsonPropertyName("show")]
    public List<string> Show { get; set; } = new();

    /// <summary>テストモード（--test-mode）のときだけ表示する題目。</summary>
    [JsonPropertyName("devShow")]
    public List<string> DevShow { get; set; } = new();

    /// <summary>準備中の題目。テストモードで devShow にあるとき以外は隠す。</summary>
    [JsonPropertyName("preparing")]
    public List<string> Preparing { get; set; } = new();

    /// <summary>題目ごとの製品ページのアドレス。</summary>
    [JsonPropertyName("productUrls")]
    public Dictionary<string, string> ProductUrls { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>題目ごとの教材のアドレス。</summary>
    [JsonPropertyName("materialUrls")]
    public Dictionary<string, string> MaterialUrls { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static string ProductUrlFor(string contentRoot, string subject) => Find(Load(contentRoot).ProductUrls, subject);
    public static string MaterialUrlFor(string contentRoot, string subject) => Find(Load(contentRoot).MaterialUrls, subject);

    private static string Find(Dictionary<string, string> urls, string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return null;
        // Keys are compared here because a deserialized dictionary need not keep the
        // case-insensitive comparer from the initializer. Blank values are skipped.
        foreach (var kv in urls)
            if (string.Equals(kv.Key, subject, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(kv.Value)) return kv.Value.Trim();
        return null;
    }

    /// <summary>
    /// Read from the process arguments on every access, skipping the executable path at index 0.
    /// </summary>
    public static bool TestMode => Environment.GetCommandLineArgs().Skip(1)
        .Any(a => string.Equals(a, "--test-mode", StringComparison.OrdinalIgnoreCase));

    private static bool Has(List<string> list, string subject) =>
        list.Contains(subject, StringComparer.OrdinalIgnoreCase);

    private bool DevShown(string subject) => TestMode && Has(DevShow, subject);

    private bool PreparingNow(string subject) => Has(Preparing, subject) && !DevShown(subject);

    private bool InShow(string subject)
    {
        // A non-empty show list acts as a whitelist. An empty one admits everything except devShow
        // subjects, which then appear only through DevShown in test mode.
        if (Show.Count != 0) return Has(Show, subject);
        return !Has(DevShow, subject);
    }

    /// <summary>
    /// Show comes first, then, in test mode, devShow, without duplicates. With an empty show list
    /// outside test mode the list is empty, so OrderOf returns int.MaxValue for every subject.
    /// </summary>
    private List<string> Visible => Show.Concat(TestMode ? DevShow : Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static SubjectSettings Load(string contentRoot)
    {
        if (_cache is not null && _cacheRoot == contentRoot) return _cache;
        SubjectSettings s = new();
        try
        {
            var path = contentRoot is null ? null : Path.Combine(contentRoot, "subjects.json");
            if (path is not null && File.Exists(path))
                s = JsonSerializer.Deserialize<SubjectSettings>(File.ReadAllText(path),
                        new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? s;
        }
        catch (Exception e) { AppPaths.Log($"SubjectSettings ({contentRoot}): {e.Message}"); return new SubjectSettings(); }
        // A JSON null for a list or map overrides the initializers, so each collection is restored
        // here and later queries do not meet a null collection.
        s.Show ??= new(); s.DevShow ??= new(); s.Preparing ??= new();
        s.ProductUrls ??= new(StringComparer.OrdinalIgnoreCase); s.MaterialUrls ??= new(StringComparer.OrdinalIgnoreCase);
        _cache = s; _cacheRoot = contentRoot;
        return s;
    }

    /// <summary>表示順での位置。見えない題目は末尾。</summary>
    public static int OrderOf(string contentRoot, string subject)
    {
        var all = Load(contentRoot).Visible;
        var i = all.FindIndex(x => string.Equals(x, subject, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : int.MaxValue;
    }

    public static bool IsShown(string contentRoot, string subject)
    {
        var s = Load(contentRoot);
        // Preparing overrides show: a preparing subject is hidden unless test mode is on and the
        // subject is in devShow.
        if (s.PreparingNow(subject)) return false;
        return s.InShow(subject) || s.DevShown(subject);
    }

    public static bool IsPreparing(string contentRoot, string subject) => Load(contentRoot).PreparingNow(subject);

    public static List<string> PreparingSubjects(string contentRoot)
    {
        var s = Load(contentRoot);
        return s.Preparing.Where(x => !string.IsNullOrWhiteSpace(x) && s.PreparingNow(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static SubjectSettings _cache;
    private static string _cacheRoot;
}
