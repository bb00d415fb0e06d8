/*
 * Loads the report destination from report.json under the content root found from the
 * application's base directory. It returns null instead of throwing whenever the root, the file or
 * a usable endpoint is missing, and it logs any exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraLio.Core;

/// <summary>
/// 報告を送る先。content/report.json。
/// ファイルが無い・読めない・送り先が空のときは null を返す。
/// </summary>
public sealed class ReportConfig
{
    /// <summary>送り先のアドレス。</summary>
    public string Endpoint { get; set; }

    public static ReportConfig Load()
    {
        try
        {
            var root = ProjectCatalog.FindContentRoot(AppContext.BaseDirectory);
            if (root == null) return null;
            var path = Path.Combine(root, "report.json");
            if (!File.Exists(path)) return null;
            var c = JsonSerializer.Deserialize<ReportConfig>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
            // c is null when the file holds the JSON literal null, and an endpoint that is only
            // whitespace is rejected too.
            return string.IsNullOrWhiteSpace(c?.Endpoint) ? null : c;
        }
        catch (Exception e) { AppPaths.Log($"ReportConfig: {e.Message}"); return null; }
    }
}
