/*
 * Sends background status posts to the trial endpoint and reads back optional trial settings and a
 * start subject. SendAsync posts the device, version, mode and subjects to /ping, saves any
 * "trial" object through TrialConfig.Save and returns a Reply. OpenAsync posts to /trial-open and
 * shares the same save step through SaveTrialAsync. StartSubjectWithinAsync lets a caller start
 * SendAsync and wait only a limited time for its subject. Exceptions are caught and become null or
 * false, and all requests share one static HttpClient.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraLio.Core;

/// <summary>
/// 生存確認 ping。失敗しても、あるいは応答がなくても、何もしない。
///
/// <para>
/// 応答に試用の設定が入っていれば <c>config</c> に保存する。
/// 応答に起動時の科目が入っていれば、それを返す。
/// </para>
/// </summary>
public static class Ping
{
    /// <summary>
    /// A single client serves every request; a request that runs past 10 seconds throws, and that
    /// exception is caught by the callers' catch blocks.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// 起動時の科目を待つ最大時間。
    /// </summary>
    public static readonly TimeSpan HintWait = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// 応答の中身。どちらも、なくても困らない。
    /// <list type="bullet">
    ///   <item><description><c>TrialChanged</c> — 試用の状態が変わり、config が保存してある。</description></item>
    ///   <item><description><c>StartSubject</c> — 応答が示した科目。起動の入口に使える。</description></item>
    /// </list>
    /// </summary>
    public sealed record Reply(bool TrialChanged, string? StartSubject);

    /// <returns>
    /// 応答の中身。送れなかった、または応答が失敗だったときは null。
    /// </returns>
    public static async Task<Reply?> SendAsync(
        string version, bool full, IReadOnlyList<string> open, bool hint = false, bool first = false)
    {
        try
        {
            var endpoint = TrialConfig.Endpoint;
            // When no endpoint is configured, nothing is sent and the result is null.
            if (endpoint is null) return null;
            var lic = License.Current;

            // The property names of the anonymous object become the JSON field names; hint and
            // first are sent as 1 or 0.
            using var res = await Http.PostAsJsonAsync(endpoint + "/ping", new
            {
                device = lic.Device,
                version,
                mode = full ? "full" : "trial",
                subjects = lic.Subjects,
                size = 2,
                // 端末で実際に開いた科目。
                open,
                hint = hint ? 1 : 0,
                first = first ? 1 : 0,
            });
            // A non-success status gives null, not a Reply with default values.
            if (!res.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // TrialChanged is true only when a "trial" property exists and TrialConfig.Save
            // reports that it stored it.
            var changed = root.TryGetProperty("trial", out var t) && TrialConfig.Save(t);
            return new Reply(changed, StartSubjectOf(root));
        }
        catch (Exception e)
        {
            AppPaths.Log("Ping: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Accepts only 1 to 20 lowercase ASCII letters or hyphens, so "excel-basic" passes and "Excel"
    /// is rejected.
    /// </summary>
    static readonly Regex SubjectWord = new("^[a-z-]{1,20}$");

    static string? StartSubjectOf(JsonElement root)
        => root.ValueKind is JsonValueKind.Object
           && root.TryGetProperty("startSubject", out var s)
           && s.ValueKind is JsonValueKind.String
           && SubjectWord.IsMatch(s.GetString()!)
               ? s.GetString()
               : null;

    /// <summary>
    /// 応答を待つ。応答が時限に間に合わなければ null を返す。
    /// </summary>
    public static async Task<string?> StartSubjectWithinAsync(Task<Reply?> ping, TimeSpan wait)
    {
        try
        {
            // If the delay finishes first, ping keeps running; its trial settings may still be
            // saved, but its subject is dropped here.
            if (await Task.WhenAny(ping, Task.Delay(wait)) != ping) return null;
            // By this point ping has finished, so the await returns at once; a null Reply gives a
            // null subject.
            return (await ping)?.StartSubject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 開いた科目を送る。応答に試用の設定があれば config に保存する。
    /// </summary>
    public static async Task<bool> OpenAsync(string subject)
    {
        try
        {
            var endpoint = TrialConfig.Endpoint;
            // With no endpoint, nothing is sent and false is returned.
            if (endpoint is null) return false;
            var lic = License.Current;

            using var res = await Http.PostAsJsonAsync(endpoint + "/trial-open", new
            {
                device = lic.Device,
                subject,
                subjects = lic.Subjects,
            });
            return await SaveTrialAsync(res);
        }
        catch (Exception e)
        {
            AppPaths.Log("TrialOpen: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Parse errors are not caught here; they reach the catch in OpenAsync.
    /// </summary>
    static async Task<bool> SaveTrialAsync(HttpResponseMessage res)
    {
        if (!res.IsSuccessStatusCode) return false;
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("trial", out var t) && TrialConfig.Save(t);
    }
}
