/*
 * Holds the edition role, product page and locked items read from an optional edition.json in the
 * content folder, and exposes the loaded result through the static Current. Load replaces Current
 * only when the file parses to a non-null object, then lets a command-line switch override just
 * the role, so switches work even when the file is missing or broken. Trial checks combine the
 * role with License.Current, so purchases matter only when the role is neither trial nor full.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>エディション（完成版／体験版）。配布物に添える <c>edition.json</c> とコマンドライン引数で決まる。
/// <c>"auto"</c> のときは購入確認（<see cref="License"/>）の結果に従う。</summary>
public sealed class Edition
{
    /// <summary>教材のページが決まらないときの既定。</summary>
    public const string FallbackProductUrl = "https://shop.example/";

    /// <summary>
    /// Per-subject pages keyed case-insensitively, consulted only after subject settings and
    /// ProductUrl give nothing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultProductUrls =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["excel"] = "https://shop.example/lp-excel/",
            ["excel-expert"] = "https://shop.example/lp-excelex/",
            ["ppt"] = "https://shop.example/lp-powerpoint/",
            ["word"] = "https://shop.example/lp-word/",
            ["word-expert"] = "https://shop.example/lp-wordex/",
        };
    /// <summary>役割：<c>"auto"</c>=購入確認の結果に従う／<c>"full"</c>=完成版／<c>"trial"</c>=体験版。</summary>
    [JsonPropertyName("edition")] public string Name { get; set; } = "auto";
    /// <summary>edition.json で指定する教材ページ。</summary>
    [JsonPropertyName("productUrl")] public string? ProductUrl { get; set; }
    /// <summary>配布物のメモ。</summary>
    [JsonPropertyName("note")] public string? Note { get; set; }
    /// <summary>ロックされた項目の一覧。</summary>
    [JsonPropertyName("locked")] public List<LockedItem> Locked { get; set; } = [];

    /// <summary>この教科について体験版か。明示（trial）または、full でなく購入確認も無い場合。</summary>
    public bool IsTrialFor(string? subject) => Is("trial") || (!Is("full") && !License.Current.Owns(subject));
    /// <summary>教科を問わない体験版判定。明示（trial）または、full でなく購入確認が一つも無い場合。</summary>
    [JsonIgnore] public bool IsTrial => Is("trial") || (!Is("full") && !License.Current.HasAny);

    /// <summary>教材ページの解決：教科設定 → edition.json の productUrl → 教科の既定 → 共通の既定。</summary>
    public string ProductPageFor(string? contentRoot, string? subject)
    {
        // A null result means the subject settings name no page, so resolution falls through.
        string? page = SubjectSettings.ProductUrlFor(contentRoot, subject);
        if (page != null) return page;
        // A blank or whitespace-only ProductUrl counts as unset.
        if (!string.IsNullOrWhiteSpace(ProductUrl)) return ProductUrl;
        // A null subject, or one not in the table such as "art", ends at FallbackProductUrl.
        return subject != null && DefaultProductUrls.TryGetValue(subject, out string? def) ? def : FallbackProductUrl;
    }
    /// <summary>読み込んだ現在のエディション。</summary>
    public static Edition Current { get; private set; } = new();

    /// <summary>
    /// Case-insensitive, so "Trial" or "FULL" also match; any other value, including a typo,
    /// behaves like "auto".
    /// </summary>
    private bool Is(string name) => string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>contentRoot の edition.json を読み、コマンドライン引数（--trial／--full／--auto）で役割を上書きする。</summary>
    public static Edition Load(string? contentRoot)
    {
        try
        {
            if (contentRoot != null)
            {
                string p = Path.Combine(contentRoot, "edition.json");
                if (File.Exists(p))
                {
                    // Comments and trailing commas are accepted; a read or parse error is logged
                    // and leaves Current unchanged.
                    Edition? e = JsonSerializer.Deserialize<Edition>(File.ReadAllText(p),
                        new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    if (e is not null) Current = e;
                }
            }
        }
        catch (Exception ex) { AppPaths.Log("Edition: " + ex.Message); }
        // Skip(1) drops the executable path; when several switches appear, --trial beats --full,
        // which beats --auto.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        if (args.Any(a => string.Equals(a, "--trial", StringComparison.OrdinalIgnoreCase))) Current.Name = "trial";
        else if (args.Any(a => string.Equals(a, "--full", StringComparison.OrdinalIgnoreCase))) Current.Name = "full";
        else if (args.Any(a => string.Equals(a, "--auto", StringComparison.OrdinalIgnoreCase))) Current.Name = "auto";
        return Current;
    }
}

/// <summary>edition.json に記すロック項目。</summary>
public sealed class LockedItem
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("subject")] public string Subject { get; set; } = "";
    [JsonPropertyName("detail")] public string? Detail { get; set; }
}
