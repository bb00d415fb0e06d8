/*
 * Gathers the user's description of a problem with one exercise step and can attach a saved copy
 * of the open Office document. It posts both as JSON to the configured endpoint's /report path. On
 * success it swaps the form for the done view and keeps the server-returned id in _reportId. The
 * reply link later passes that id to a web form whose URL and field names come from the endpoint's
 * /config. The temporary document copy is deleted after every send attempt, including the early
 * return.
 */
using System.IO;

using NorraLio.Core;
using NorraLio.Office.Excel;

using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace NorraLio;

/// <summary>報告する「問題」の特定情報。</summary>
/// <param name="Grade">表示用に整形済みの文字列。</param>
/// <param name="Display">例「表　練習９　プロジェクト新規作成　手順２」。null なら種類・題名・手順から組み立てる。</param>
public sealed record ReportInfo(string Subject, string SubjectName, string Kind,
    string ProjectId, string ProjectTitle, string TaskLabel, int Serial,
    string Grade, string AppVersion, string OfficeVersion, string? Display = null);

/// <summary>不具合の報告。</summary>
public partial class ReportWindow : Window
{
    /// <summary>
    /// One client is shared by every window, and its 60-second timeout also covers uploading the
    /// base64-encoded file.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly ReportInfo _info;
    private readonly ReportConfig _config;
    private readonly IOfficeHost _host;
    /// <summary>
    /// This is set only when the server reply carries an integer "id". If the reply link is used
    /// before a successful send, it stays null and the form's reportId field is sent empty.
    /// </summary>
    private int? _reportId;

    public ReportWindow(ReportInfo info, ReportConfig config, IOfficeHost host)
    {
        InitializeComponent();
        _info = info;
        _config = config;
        _host = host;
        SubjectText.Text = info.SubjectName;
        // Display is used when given. Otherwise kind, project title and task label are joined with
        // full-width spaces.
        ProblemText.Text = info.Display ?? $"{info.Kind}　{info.ProjectTitle}　{info.TaskLabel}";
        SerialText.Text = $"No.{info.Serial}";
        Loaded += (_, _) => BodyBox.Focus();
    }

    /// <summary>
    /// Send is enabled only when the body has non-whitespace text, so a body of only spaces keeps
    /// it disabled.
    /// </summary>
    private void BodyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => SendButton.IsEnabled = BodyBox.Text.Trim().Length > 0;

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Disabling at the start stops a second click from posting twice. ShowError enables it
        // again on failure, while success leaves it off because the form is hidden.
        SendButton.IsEnabled = false;
        StatusText.Foreground = Brushes.Gray;
        StatusText.Text = "送信しています…";
        string? copy = null;
        try
        {
            string? fileBase64 = null, fileExt = null;
            // The attachment is tried only when the box is ticked and the Office host is alive.
            // Otherwise fileBase64 and fileExt stay null and are posted as nulls.
            if (FileCheck.IsChecked == true && _host.IsAlive)
            {
                try
                {
                    copy = _host.SaveReportCopy();
                    fileBase64 = Convert.ToBase64String(await File.ReadAllBytesAsync(copy));
                    fileExt = Path.GetExtension(copy);
                }
                catch (System.Runtime.InteropServices.COMException ex) when (ExcelHost.IsBusy(ex))
                {
                    // A busy Office aborts the whole send so the user can retry, and the finally
                    // block still deletes any copy. Any other copy failure is only logged, and the
                    // report goes out without a file.
                    ShowError("Office が操作中のためファイルを保存できません。編集を確定し、開いているダイアログを閉じてから、もう一度押してください。");
                    return;
                }
                catch (Exception ex)
                {
                    AppPaths.Log("Report copy: " + ex);   // 保存できなくても報告自体は送る
                }
            }
            var payload = new
            {
                subject = _info.Subject,
                kind = _info.Kind,
                projectId = _info.ProjectId,
                task = _info.TaskLabel,
                serial = _info.Serial.ToString(),
                body = BodyBox.Text.Trim(),
                grade = _info.Grade,
                app = _info.AppVersion,
                office = _info.OfficeVersion,
                fileBase64,
                fileExt,
            };
            // Trailing slashes are trimmed from the endpoint, so one ending in "/" does not
            // produce a double slash before "report".
            using var res = await Http.PostAsJsonAsync(_config.Endpoint.TrimEnd('/') + "/report", payload);
            var raw = await res.Content.ReadAsStringAsync();
            using (var doc = JsonDocument.Parse(raw))
            {
                // A reply without "ok": true counts as failure even on HTTP success. Its first 200
                // characters go into the exception for the log. A non-JSON reply makes Parse throw
                // and lands in the same catch.
                if (!doc.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                    throw new InvalidOperationException(raw.Length > 200 ? raw[..200] : raw);
                if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var id))
                    _reportId = id;
            }
            FormView.Visibility = Visibility.Collapsed;
            DoneView.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppPaths.Log("Report send: " + ex);
            ShowError("送信できませんでした。インターネットにつながっているか確認して、もう一度お試しください。");
        }
        finally
        {
            // Delete errors are swallowed so cleanup never masks the send result.
            if (copy is not null) { try { File.Delete(copy); } catch { } }
        }
    }

    private void ShowError(string msg)
    {
        StatusText.Foreground = Brushes.Firebrick;
        StatusText.Text = msg;
        SendButton.IsEnabled = BodyBox.Text.Trim().Length > 0;
    }

    private async void ReplyLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            // フォームの構成 (URL と項目名) は報告先の GET /config から取得する。
            using var cfg = JsonDocument.Parse(await Http.GetStringAsync(_config.Endpoint.TrimEnd('/') + "/config"));
            var formUrl = cfg.RootElement.GetProperty("formUrl").GetString()!;
            var entries = cfg.RootElement.GetProperty("entries");
            var values = new Dictionary<string, string>
            {
                ["subject"] = _info.SubjectName,
                ["problem"] = $"{_info.Kind} {_info.ProjectTitle} {_info.TaskLabel}",
                ["serial"] = _info.Serial.ToString(),
                ["body"] = BodyBox.Text.Trim(),
                ["info"] = $"{_info.Grade}／アプリ {_info.AppVersion}／Excel {_info.OfficeVersion}",
                ["reportId"] = _reportId?.ToString() ?? ""
            };
            // Only keys that the config's "entries" object lists are sent. Each key is replaced by
            // the field name given there, and its value is URL-escaped.
            var query = string.Join("&", values
                .Where(kv => entries.TryGetProperty(kv.Key, out _))
                .Select(kv => entries.GetProperty(kv.Key).GetString() + "=" + Uri.EscapeDataString(kv.Value)));
            // The query is joined with "&" when the form URL already has a "?", otherwise with
            // "?", and the prefill flag is placed before the field values.
            PanelWindow.OpenUrl(formUrl + (formUrl.Contains('?') ? "&" : "?") + "usp=pp_url&" + query);
        }
        catch (Exception ex)
        {
            AppPaths.Log("Report form: " + ex);
            MessageBox.Show(this, "フォームを開けませんでした。インターネットにつながっているか確認してください。",
                "不具合の報告", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The wait cursor is cleared whether the form opened or failed.
            Cursor = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
