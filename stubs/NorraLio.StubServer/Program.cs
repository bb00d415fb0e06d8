// Stands in for the app's outside server (the API base that NORRALIO_API or content/report.json's
// "endpoint" names): the licence calls always refuse, /ping, /trial-open and /trial-event accept and
// change nothing, /report keeps each report and its file under reports/, GET /config points the
// reply form at this server's own /form page, which shows what it received.
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var reports = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "reports")).FullName;
var gate = new object();

// No purchase is known here and no token is ever issued, so every licence call is refused with one
// of the error words License.Message knows.
app.MapPost("/activate/email", (JsonObject b) => Refuse(Regex.IsMatch((string?)b["email"] ?? "", @"^[^@\s]+@[^@\s]+$") ? "not_found" : "bad_email"));
app.MapPost("/activate/verify", (JsonObject b) => Refuse("wrong"));
app.MapPost("/activate/code", (JsonObject b) => Refuse(Regex.IsMatch((string?)b["code"] ?? "", @"^MJ-\w{4}-\w{4}$", RegexOptions.IgnoreCase) ? "not_found" : "bad_code"));
app.MapPost("/license", (JsonObject b) => Refuse("revoked"));
app.MapPost("/examdate", (JsonObject b) => Refuse("revoked"));

// No "trial" and no "startSubject" in the reply: the app keeps its own trial.json range.
app.MapPost("/ping", (JsonObject b) => Accept("ping", b));
app.MapPost("/trial-open", (JsonObject b) => Accept("trial-open", b));
app.MapPost("/trial-event", (JsonObject b) => Accept("trial-event", b));

app.MapPost("/report", (JsonObject b) =>
{
    int id;
    string dir;
    lock (gate)
    {
        id = Directory.GetDirectories(reports).Length + 1;
        dir = Directory.CreateDirectory(Path.Combine(reports, id.ToString())).FullName;
    }
    if ((string?)b["fileBase64"] is { Length: > 0 } data)
    {
        var ext = (string?)b["fileExt"] is { } e && Regex.IsMatch(e, @"^\.[A-Za-z0-9]{1,8}$") ? e : ".bin";
        File.WriteAllBytes(Path.Combine(dir, "file" + ext), Convert.FromBase64String(data));
        b.Remove("fileBase64");
    }
    File.WriteAllText(Path.Combine(dir, "report.json"), b.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    app.Logger.LogInformation("report {Id} kept in {Dir}", id, dir);
    return Results.Json(new { ok = true, id });
});

// The reply form's fields are named after the keys ReportWindow fills.
app.MapGet("/config", (HttpRequest r) => Results.Json(new
{
    formUrl = $"{r.Scheme}://{r.Host}/form",
    entries = new[] { "subject", "problem", "serial", "body", "info", "reportId" }.ToDictionary(k => k, k => k),
}));

app.MapGet("/form", (HttpRequest r) => Results.Content(
    "<!DOCTYPE html><meta charset=\"utf-8\"><title>report form</title><h1>Received</h1><dl>"
    + string.Concat(r.Query.Select(q => $"<dt>{WebUtility.HtmlEncode(q.Key)}</dt><dd>{WebUtility.HtmlEncode(q.Value.ToString())}</dd>"))
    + "</dl>", "text/html; charset=utf-8"));

app.Run("http://127.0.0.1:5080");

IResult Refuse(string error) => Results.Json(new { ok = false, error });

IResult Accept(string path, JsonObject body)
{
    app.Logger.LogInformation("{Path}: {Body}", path, body.ToJsonString());
    return Results.Json(new { });
}
