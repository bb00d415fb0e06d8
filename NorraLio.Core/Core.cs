/*
 * Grades tasks by sending each JSON check definition to the check registered for its type, with
 * anyOf and allOf combining nested checks, and defines the interface an Office host exposes to
 * produce TaskResults. It also keeps license state. That state loads lazily from a JSON file, is
 * refreshed by POSTing to a server endpoint, and is saved after each successful server reply.
 * MaterialLink builds material URLs only for owned subjects and appends tracking query parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace NorraLio.Core;

/// <summary>1 つの設問（タスク）の採点結果。</summary>
public sealed record TaskResult(TaskDef Task, IReadOnlyList<CheckResult> Checks)
{
    /// <summary>
    /// Manual checks are ignored here: at least one non-manual check must exist and all non-manual
    /// checks must pass. For example, [manual, passing] gives true, while [manual] alone gives
    /// false, and an empty list also gives false.
    /// </summary>
    public bool Ok => Checks.Any(c => !c.Manual) && Checks.Where(c => !c.Manual).All(c => c.Ok);
    /// <summary>
    /// True only when there is at least one check and every check is manual, so an empty list is
    /// neither Ok nor Manual.
    /// </summary>
    public bool Manual => Checks.Count > 0 && Checks.All(c => c.Manual);
}

/// <summary>
/// チェック種別 type → 実装 の対応表。型を足すときはここに 1 行足す。
/// </summary>
public sealed class CheckRegistry<TCtx>
{
    /// <summary>
    /// Keys are case-insensitive, so "Range" and "range" select the same check, and adding an
    /// existing type replaces the earlier implementation.
    /// </summary>
    private readonly Dictionary<string, ICheck<TCtx>> _map = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the registry itself so that registrations can be chained.
    /// </summary>
    public CheckRegistry<TCtx> Add(string type, ICheck<TCtx> check) { _map[type] = check; return this; }

    /// <summary>
    /// Produces one CheckResult per top-level definition, in the task's order, even when some of
    /// them fail.
    /// </summary>
    public TaskResult Grade(TCtx ctx, TaskDef task)
    {
        var results = new List<CheckResult>();
        foreach (var c in task.Checks) results.Add(Run(ctx, c));
        return new TaskResult(task, results);
    }

    /// <summary>
    /// The type defaults to "" and the label defaults to the type. anyOf and allOf are handled
    /// before the map lookup, so registering a check under those names has no effect.
    /// </summary>
    public CheckResult Run(TCtx ctx, JsonElement def)
    {
        var type = def.Str("type") ?? "";
        var label = def.Str("label") ?? type;

        if (type == "anyOf")
        {
            CheckResult? firstNg = null;
            // A missing "options" property gives an empty sequence, so the check fails with a null
            // detail unless "ng" is set.
            foreach (var o in def.Get("options")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
            {
                var r = Run(ctx, o);
                // Stops at the first passing option, so later options are never run.
                if (r.Ok) return new CheckResult(true, label);
                // Keeps only the first failure, whose detail is reported when no option passes.
                firstNg ??= r;
            }
            return new CheckResult(false, label, def.Str("ng") ?? firstNg?.Detail);
        }

        if (type == "allOf")
        {
            // Stops at the first failing nested check. An empty or missing "checks" list passes,
            // because nothing failed.
            foreach (var c in def.Get("checks")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
            {
                var r = Run(ctx, c);
                if (!r.Ok) return new CheckResult(false, label, def.Str("ng") ?? r.Detail);
            }
            return new CheckResult(true, label);
        }

        // An unknown type is reported as a failed check instead of throwing, so the other checks
        // in the task still run.
        if (!_map.TryGetValue(type, out var check))
            return new CheckResult(false, label, $"未対応のチェック種別: {type}");

        // A COM busy error is rethrown, including from inside anyOf or allOf because they recurse
        // through Run, so the caller can retry later. Any other exception becomes a failed result
        // that carries its message.
        try { return check.Run(ctx, def, label); }
        catch (COMException ex) when (IsBusy(ex)) { throw; }
        catch (Exception ex) { return new CheckResult(false, label, $"採点中にエラー: {ex.Message}"); }
    }

    // Office が「メッセージを拒否」している間は COM 呼び出しがこの HRESULT のまま返る。
    public static bool IsBusy(COMException ex) =>
        ex.HResult == unchecked((int)0x80010001) || // RPC_E_CALL_REJECTED
        ex.HResult == unchecked((int)0x8001010A); // RPC_E_SERVERCALL_RETRYLATER
}

public static class JsonExt
{
    /// <summary>
    /// Returns null when the element is not an object, the property is absent, or the value is not
    /// a JSON string. A number such as 5 therefore yields null, not "5".
    /// </summary>
    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Returns null unless the property is a JSON true or false, so "true" as a string yields null.
    /// </summary>
    public static bool? Bool(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    public static JsonElement? Obj(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    /// <summary>
    /// Returns the property whatever its kind, including a JSON null, which callers must still
    /// check before calling EnumerateArray.
    /// </summary>
    public static JsonElement? Get(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : null;
}

/// <summary>
/// 採点対象の Office アプリを開き、採点する窓口。
/// </summary>
public interface IOfficeHost : IDisposable
{
    /// <summary>
    /// resume takes the snapshot that Suspend returned, so Open can continue from a kept state
    /// instead of starting fresh.
    /// </summary>
    void Open(ProjectDef project, HostSnapshot? resume = null);

    /// <summary>採点に使える状態を残す。resume で戻ってくる。</summary>
    HostSnapshot? Suspend(string keepPath);

    /// <summary>アプリを起動したままで状態を戻す。</summary>
    void Reset();
    IReadOnlyList<TaskResult> GradeAll();
    IReadOnlyList<TaskResult> Grade(IEnumerable<TaskDef> tasks);
    void PlaceWindow(int x, int y, int width, int height);
    int ProcessId { get; }
    string OfficeVersion { get; }
    string SaveReportCopy();
    IReadOnlyList<string> MissingFeatures();
    bool IsAlive { get; }
    void Close();

    /// <summary>
    /// Default interface member returning null; a host overrides it only when it has materials.
    /// </summary>
    string? MaterialsDirectory => null;
}

/// <summary>Office が応答しないときに起こす理由。</summary>
public sealed class OfficeStartException : Exception
{
    public OfficeStartException(string message) : base(message) { }

    /// <summary>
    /// Builds a two-line message naming the Office app, suitable for the constructor's message.
    /// </summary>
    public static string For(string officeName) =>
        $"{officeName} が応答しません。\n" +
        $"{officeName} の画面を確かめて、閉じてから（閉じられないときはタスクマネージャーで {officeName} を終了してから）もう一度開いてください。";
}

// ============ ライセンス ============
//  確認コードの送信・照合はサーバーが行います。アプリは、その結果
//  （アクセストークンと使える科目）を保存し、サーバーに問い合わせて最新の内容にします。
public sealed class License
{
    /// <summary>
    /// Filled once by Current on first access and reused afterwards.
    /// </summary>
    private static License? _current;
    /// <summary>
    /// Replaceable clock used by the Mitazo deadline logic only; CheckedAt still uses DateTime.Now.
    /// </summary>
    public static System.Func<System.DateTimeOffset> Clock { get; set; } = () => System.DateTimeOffset.Now;
    private static readonly JsonSerializerOptions Opt = new JsonSerializerOptions { WriteIndented = true };
    /// <summary>
    /// A single shared client. A request longer than 15 seconds throws, and Post turns that into
    /// null, which callers report as "network".
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// MOSそんの締切から、使い続けられる日数。
    /// </summary>
    public const int MitazoGraceDays = 7;
    public record Result(bool Ok, string? Error);

    /// <summary>
    /// Shape of every server reply; fields the server omits stay null.
    /// </summary>
    private sealed class Resp
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("subjects")] public List<string>? Subjects { get; set; }
        [JsonPropertyName("examDates")] public Dictionary<string, string>? ExamDates { get; set; }
        [JsonPropertyName("purchased")] public List<string>? Purchased { get; set; }
        [JsonPropertyName("mitazo")] public MitazoInfo? Mitazo { get; set; }
    }

    [JsonPropertyName("token")] public string? Token { get; set; }
    /// <summary>
    /// Not serialized, so Email is lost on restart until the next activation sets it again.
    /// </summary>
    [JsonIgnore] public string? Email { get; set; }
    [JsonPropertyName("checkedAt")] public DateTime? CheckedAt { get; set; }
    [JsonPropertyName("purchased")] public List<string>? Purchased { get; set; }
    [JsonPropertyName("mitazo")] public MitazoInfo? Mitazo { get; set; }
    [JsonPropertyName("subjects")] public List<string> Subjects { get; set; } = new();
    [JsonPropertyName("examDates")] public Dictionary<string, string> ExamDates { get; set; } = new();
    /// <summary>
    /// Generated once in Load when empty and saved immediately, so the id stays stable across runs.
    /// </summary>
    [JsonPropertyName("device")] public string Device { get; set; } = "";
    [JsonIgnore] public bool MitazoJustEnded { get; private set; }

    private static string FilePath => Path.Combine(AppPaths.Data, "license.json");
    public static License Current => _current ??= Load();

    /// <summary>
    /// Usable until seven days after Until. For example, if Until is the 1st at 00:00, access ends
    /// at the 8th at 00:00.
    /// </summary>
    [JsonIgnore]
    public bool MitazoUsable => Mitazo is { } m && Clock() < m.Until.AddDays(MitazoGraceDays);

    /// <summary>使って良い科目。MOSそんの科目は締切から 7 日まで、製品版の科目は期限なし。</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Usable =>
        Token is null ? Array.Empty<string>()
        : Mitazo == null || MitazoUsable || Purchased == null ? Subjects
        // MOSそんの加入期間が終わったあとは、製品版を持っていない科目は使わない。
        : Purchased;

    /// <summary>
    /// Exact, case-sensitive match against Usable.
    /// </summary>
    public bool Owns(string subject) => Usable.Contains(subject);
    [JsonIgnore]
    public bool HasAny => Usable.Count > 0;

    [JsonIgnore]
    public string? MitazoNotice
    {
        get
        {
            var now = Clock();
            // MitazoJustEnded is not saved, so this message shows only in the run where
            // RefreshAsync saw the subscription disappear. It takes priority over the deadline
            // messages.
            if (MitazoJustEnded) return "MOSそんのご加入期間が終わったため、MOSそんで使えていた科目を閉じました。";
            // No notice before Until, or when there is no subscription or no token.
            if (Mitazo is null || Token is null || now < Mitazo.Until) return null;
            var drop = Mitazo.Until.AddDays(MitazoGraceDays);
            // In the seven days after Until, the first message names the cutoff date; after that,
            // the second message applies. For example, with Until on the 1st, the date shown is
            // the 8th.
            return now < drop
                ? $"MOSそんの更新を確かめられませんでした。{drop.LocalDateTime:M月d日}までに、インターネットにつないでアプリを起動してください。"
                : "MOSそんの更新を確かめられないため、MOSそんの科目を閉じています。インターネットにつないで、アプリを開き直してください。";
        }
    }

    /// <summary>
    /// Only exact yyyy-MM-dd strings parse. A missing or malformed value gives null, so
    /// NeedsExamDate then asks again.
    /// </summary>
    public DateTime? ExamDateFor(string subject) =>
        ExamDates.TryGetValue(subject, out var s) && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>使って良い科目で、まだ受験日を伝えていないもの。</summary>
    public bool NeedsExamDate(string subject) => Owns(subject) && ExamDateFor(subject) == null;

    /// <summary>
    /// A missing file or a JSON null yields a fresh License. A corrupt file is logged and also
    /// replaced with a fresh one, which drops the saved token.
    /// </summary>
    private static License Load()
    {
        License lic;
        try { lic = File.Exists(FilePath) ? JsonSerializer.Deserialize<License>(File.ReadAllText(FilePath)) ?? new License() : new License(); }
        catch (Exception ex) { AppPaths.Log("License: " + ex.Message); lic = new License(); }
        if (string.IsNullOrEmpty(lic.Device)) { lic.Device = "pc-" + Guid.NewGuid().ToString("N"); lic.Save(); }
        return lic;
    }

    /// <summary>
    /// A write failure is only logged; the in-memory state keeps its changes.
    /// </summary>
    public void Save()
    {
        try { Directory.CreateDirectory(AppPaths.Data); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Opt)); }
        catch (Exception ex) { AppPaths.Log("License save: " + ex.Message); }
    }

    /// <summary>
    /// A non-empty NORRALIO_API overrides ReportConfig. The trailing slash is trimmed so that
    /// "/license" joins without a double slash. With neither set, Post returns null.
    /// </summary>
    private static string? Endpoint =>
        (Environment.GetEnvironmentVariable("NORRALIO_API") is { Length: > 0 } e ? e : ReportConfig.Load()?.Endpoint)
            ?.TrimEnd('/');

    /// <summary>通信できなかったら null（認証の失敗は {Ok:false} で返る）。</summary>
    private static async Task<Resp?> Post(string path, object body)
    {
        var ep = Endpoint;
        if (ep == null) return null;
        try
        {
            // The status code is not checked, so an error response with a JSON body is still read
            // as a Resp carrying ok:false.
            using var res = await Http.PostAsJsonAsync(ep + path, body);
            return await res.Content.ReadFromJsonAsync<Resp>();
        }
        catch (Exception ex) { AppPaths.Log("License " + path + ": " + ex.Message); return null; }
    }

    /// <summary>
    /// Only asks the server to send a code; no license state changes.
    /// </summary>
    public async Task<Result> SendOtpAsync(string email)
    {
        var r = await Post("/activate/email", new { email });
        return r == null ? new Result(false, "network") : new Result(r.Ok, r.Error);
    }

    /// <summary>
    /// Both activation paths send the device id and machine name so the server can count this PC.
    /// </summary>
    public Task<Result> VerifyOtpAsync(string email, string otp) =>
        ActivateAsync("/activate/verify", new { email, otp, device = Device, name = Environment.MachineName, bundle = 1 });

    public Task<Result> ActivateCodeAsync(string code) =>
        ActivateAsync("/activate/code", new { code, device = Device, name = Environment.MachineName, bundle = 1 });

    /// <summary>
    /// Success needs both ok and a token. The server's values then replace subjects, purchases and
    /// subscription, and exam dates are replaced only when sent. The flag is cleared and the result
    /// saved.
    /// </summary>
    private async Task<Result> ActivateAsync(string path, object body)
    {
        var r = await Post(path, body);
        if (r == null) return new Result(false, "network");
        if (!r.Ok || r.Token == null) return new Result(false, r.Error);
        Token = r.Token; Email = r.Email; Subjects = r.Subjects ?? new(); Purchased = r.Purchased; Mitazo = r.Mitazo; MitazoJustEnded = false;
        if (r.ExamDates != null) ExamDates = r.ExamDates;
        CheckedAt = DateTime.Now;
        Save();
        return new Result(true, null);
    }

    public async Task<Result> RegisterExamDateAsync(string subject, DateTime date)
    {
        // Without a token this returns "revoked" without contacting the server.
        if (Token == null) return new Result(false, "revoked");
        var r = await Post("/examdate", new { token = Token, subject, exam = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        if (r == null) return new Result(false, "network");
        if (!r.Ok) return new Result(false, r.Error);
        if (r.ExamDates != null) ExamDates = r.ExamDates;
        Save();
        return new Result(true, null);
    }

    /// <summary>ライセンスを更新する。取り消されていたらトークンを空にして false。</summary>
    public async Task<bool> RefreshAsync()
    {
        // Without a token this returns false and makes no request.
        if (Token == null) return false;
        var r = await Post("/license", new { token = Token, device = Device, bundle = 1 });
        if (r == null) return false; // 通信できないときは今の登録を残す
        // The snapshot is taken before any field changes so it can be compared after the update.
        var before = Snapshot();
        // A rejected token clears every entitlement and the exam dates.
        if (!r.Ok) { Token = null; Subjects = new(); Purchased = null; Mitazo = null; ExamDates = new(); }
        else
        {
            // This must be computed before Mitazo is overwritten. It is true only when a
            // subscription was present and the server now sends none.
            MitazoJustEnded = Mitazo != null && r.Mitazo == null;
            // Exam dates are kept when the reply omits them.
            Subjects = r.Subjects ?? new(); Purchased = r.Purchased; Mitazo = r.Mitazo; if (r.ExamDates != null) ExamDates = r.ExamDates;
        }
        // Updated and saved even when the token was just revoked.
        CheckedAt = DateTime.Now;
        Save();
        return before != Snapshot(); // 使える科目・受験日が変わったときだけ true
    }

    /// <summary>
    /// Keys are sorted so dictionary order cannot cause a false change. For example, Usable [A,B]
    /// with dates {B=2025-01-02} gives "A,B|B=2025-01-02".
    /// </summary>
    private string Snapshot() => string.Join(",", Usable) + "|" + string.Join(",", ExamDates.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));

    /// <summary>
    /// Unknown codes fall through to a generic message that includes the raw code.
    /// </summary>
    public static string Message(string error) => error switch
    {
        "not_found" => "このメールアドレスでのご購入が見つかりません。ご購入時のメールアドレスか確かめてください。\nお礼ページ・購入メールにある「アクティベート用コード（MJ-…）」でも製品版にできます。",
        "wait" => "確認コードを送ったばかりです。少し待ってからもう一度お試しください。",
        "wrong" => "確認コードが違います。メールに書かれた 6 桁を入力してください。",
        "expired" => "確認コードの有効期限が切れました。もう一度「確認コードを送る」を押してください。",
        "devices" => "このご購入で使える PC の台数（3 台）を超えています。お問い合わせフォームからご連絡ください。",
        "bad_code" => "アクティベート用コードが違います。MJ-XXXX-XXXX の形で入力してください。",
        "bad_email" => "メールアドレスの形が正しくありません。",
        "mail" => "メールを送れませんでした。時間をおいてもう一度お試しください。",
        "network" => "サーバーにつながりませんでした。インターネットの接続を確かめてください。",
        "bad_date" => "受験日は今日から 400 日以内の日付を選んでください。",
        "not_owned" => "この科目の製品版が見つかりません。アプリを開き直してからもう一度お試しください。",
        "update" => "MOSそんの科目を使うには、アプリを新しい版にしてください。アプリを閉じて開き直すと更新されます。",
        "revoked" => "この PC の製品版の登録が取り消されています。もう一度アクティベートしてください。",
        _ => $"うまくいきませんでした（{error}）。お問い合わせフォームからご連絡ください。",
    };
}

/// <summary>
/// Until is the value the deadline and notice logic reads.
/// </summary>
public sealed class MitazoInfo
{
    [JsonPropertyName("until")] public DateTimeOffset Until { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("cancelAtPeriodEnd")] public bool CancelAtPeriodEnd { get; set; }
}

public static class MaterialLink
{
    /// <summary>
    /// Passed as from and combined with the subject into utm_content.
    /// </summary>
    public const string FromActivation = "activation";
    public const string FromStart = "start";

    /// <summary>
    /// Returns null when the subject is not owned, the subject is blank, or SubjectSettings has no
    /// URL for it.
    /// </summary>
    public static string? For(string contentRoot, string? subject, bool owned, string from)
    {
        if (!owned || string.IsNullOrWhiteSpace(subject)) return null;
        return SubjectSettings.MaterialUrlFor(contentRoot, subject) is { } url
            ? WithTracking(url, subject, from)
            : null;
    }

    /// <summary>
    /// Each parameter is added only if "key=" does not already appear anywhere in the URL, compared
    /// case-insensitively. A substring such as "xutm_source=" also counts as present.
    /// </summary>
    public static string WithTracking(string url, string subject, string from)
    {
        var add = new List<string>();
        void AddParam(string key, string value)
        {
            if (!url.Contains(key + "=", StringComparison.OrdinalIgnoreCase))
                add.Add($"{key}={Uri.EscapeDataString(value)}");
        }

        AddParam("utm_source", "gallevan_app");
        AddParam("utm_medium", "app");
        AddParam("utm_campaign", "material");
        // For example, subject "X" with from "start" gives utm_content=X_start.
        AddParam("utm_content", subject + "_" + from);
        // When every key is already present, the URL is returned unchanged.
        if (add.Count == 0) return url;
        // Parameters go before any fragment. For example, "a/b#s" becomes
        // "a/b?utm_source=…&utm_content=…#s", and a URL already containing '?' gets '&' instead.
        var frag = url.IndexOf('#');
        var tail = frag < 0 ? "" : url[frag..];
        var head = frag < 0 ? url : url[..frag];
        return head + (head.Contains('?') ? "&" : "?") + string.Join("&", add) + tail;
    }
}
