/*
 * Turns per-project task verdicts into a score and a stored attempt record, rebuilds them from a
 * record, and renders them as a standalone HTML results page. Every method works on the same
 * shape: a list of projects, each paired with its task results, where a null list means the
 * project was left unanswered. Count supplies the rate that ToAttempt compares with the pass rate,
 * and ToHtml takes a Score of the same type. FromAttempt rebuilds the paired list from a record
 * and the exam definition, so a past attempt can be drawn again through ToHtml. GroupList fills
 * unanswered projects with failing checks so the page can draw them like the others.
 */
namespace NorraLio.Core;

/// <summary>受験結果の集計・記録変換・結果ページ描画。</summary>
public static class ExamResult
{
    /// <summary>集計（groups はプロジェクトごと・タスクごとの判定。null は未解答扱いで全不正解）。</summary>
    public static Score Count(IEnumerable<(ProjectDef Project, IReadOnlyList<TaskResult>? Results)> groups)
    {
        int ok = 0, total = 0, manual = 0;
        foreach (var g in groups)
        {
            // An unanswered project adds all its tasks to the total and none to ok, so 2
            // unanswered tasks plus 3 answered with 2 right give 2 / 5.
            if (g.Results is null) total += g.Project.Tasks.Count;
            else
            {
                ok += g.Results.Count(r => r.Ok);
                // Self-scored tasks are left out of the total, and TaskResult.Ok is never true for
                // them, so they never reach ok either: 3 auto-checked tasks with 2 correct, plus 1
                // self-scored task, give 2 / 3.
                total += g.Results.Count(r => !r.Manual);
                manual += g.Results.Count(r => r.Manual);
            }
        }
        // Rate is a fraction from 0 to 1, for example 2 / 3 gives about 0.667; with nothing to
        // score (no groups, or only self-scored tasks) it is 0 instead of a division by zero.
        return new(ok, total, manual, total == 0 ? 0 : (double)ok / total);
    }

    /// <summary>
    /// Ok and Total leave out self-scored tasks, which are counted only in Manual.
    /// </summary>
    public sealed record Score(int Ok, int Total, int Manual, double Rate);

    /// <summary>記録用の結果（ExamAttempt 形式）に変換。</summary>
    public static ExamAttempt ToAttempt(
        IEnumerable<(ProjectDef Project, IReadOnlyList<TaskResult>? Results)> groups,
        double passRate, TimeSpan elapsed)
    {
        // The groups are materialized once because they are enumerated twice, by Count and by the
        // Projects projection below.
        var list = groups.ToList();
        var sc = Count(list);
        // Pass compares inclusively, so a rate of 0.7 against a passRate of 0.7 passes, and
        // elapsed is truncated to whole seconds. An unanswered project keeps its selected task
        // numbers but gets an empty task list, flagged by Unanswered.
        return new ExamAttempt
        {
            At = DateTime.Now,
            Rate = sc.Rate,
            Pass = sc.Rate >= passRate,
            ElapsedSeconds = (int)elapsed.TotalSeconds,
            Projects = list.Select(g => new ExamAttemptProject
            {
                ProjectId = g.Project.Id,
                SelectedTaskNos = g.Project.Tasks.Select(t => t.No).ToList(),
                Unanswered = g.Results is null,
                Tasks = (g.Results ?? new List<TaskResult>()).Select(r => new ExamAttemptTask
                {
                    No = r.Task.No,
                    Checks = r.Checks.Select(c => new ExamAttemptCheck
                    {
                        Ok = c.Ok, Manual = c.Manual, Label = c.Label, Detail = c.Detail
                    }).ToList(),
                }).ToList(),
            }).ToList(),
        };
    }

    /// <summary>記録 → 結果ページ用データ。問題が見つからない分は代わりの内容で表示する。</summary>
    public static List<(ProjectDef Project, IReadOnlyList<TaskResult>? Results)> FromAttempt(ExamDef exam, ExamAttempt a)
    {
        var list = new List<(ProjectDef, IReadOnlyList<TaskResult>?)>();
        // The recorded selection is used only when the record has projects and every one of them
        // carries SelectedTaskNos; otherwise the exam's own projects and tasks are shown as
        // defined.
        var srcs = a.Projects.Count > 0 && a.Projects.All(p => p.SelectedTaskNos is not null)
            ? a.Projects.Select(ap =>
            {
                // A project id missing from the exam becomes a placeholder with no tasks of its
                // own, so every selected task number under it falls back to a placeholder task
                // too.
                var p = exam.Projects.FirstOrDefault(x => x.Id == ap.ProjectId) ?? new ProjectDef { Id = ap.ProjectId, Title = "（問題データが見つかりません）", Subject = exam.Subject };
                // Tasks follow the recorded order of SelectedTaskNos; a number not found in the
                // project becomes a placeholder task that keeps that number.
                return p.WithTasks(ap.SelectedTaskNos!.Select(no => p.Tasks.FirstOrDefault(t => t.No == no) ?? new TaskDef { No = no, Text = "（この問題のデータが見つかりません）" }));
            })
            : exam.Projects;
        foreach (var p in srcs)
        {
            // Records are matched by project id, and the first match wins on duplicates. A project
            // with no record, or one marked unanswered, gets null, which GroupList later shows as
            // all wrong.
            var ap = a.Projects.FirstOrDefault(x => x.ProjectId == p.Id);
            if (ap is null || ap.Unanswered) { list.Add((p, null)); continue; }
            var res = new List<TaskResult>();
            foreach (var t in p.Tasks)
            {
                var at = ap.Tasks.FirstOrDefault(x => x.No == t.No);
                // A task with no stored entry gets one failing check saying the record is missing,
                // so it shows as wrong. Manual is set separately because the positional
                // constructor does not take it.
                var cs = at is null
                    ? new List<CheckResult> { new(false, "（この回の記録がありません）") }
                    : at.Checks.Select(c => new CheckResult(c.Ok, c.Label, c.Detail) { Manual = c.Manual }).ToList();
                res.Add(new TaskResult(t, cs));
            }
            list.Add((p, res));
        }
        return list;
    }

    /// <summary>結果ページ（HTML）。</summary>
    /// <param name="reviewVideo">再生に出す解答動画の切り替え。</param>
    public static string ToHtml(
        string title,
        string subtitle,
        bool pass,
        Score score,
        IReadOnlyList<(ProjectDef Project, IReadOnlyList<TaskResult>? Results)> groups,
        bool reviewVideo)
    {
        // A self-scored task gets a dash and the grey mn style whatever Ok says; other tasks get a
        // circle or a cross.
        string Mark(TaskResult r) => r.Manual ? "－" : (r.Ok ? "○" : "×");
        string Cls(TaskResult r) => r.Manual ? "mn" : (r.Ok ? "ok" : "ng");

        var sb = new System.Text.StringBuilder();
        // Literal CSS braces are doubled because the head is an interpolated verbatim string. The
        // headline's colour and pass wording come from pass alone, and the percentage is Rate
        // times 100 rounded, so 2 / 3 shows 67%.
        sb.Append($@"<!doctype html><html lang=""ja""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>{Html(title)} 結果</title>
<style>
body{{margin:0;background:#f7f8fa;color:#1f2937;font-family:""Yu Gothic UI"",Meiryo,system-ui,sans-serif;line-height:1.6}}
.w{{max-width:980px;margin:0 auto;padding:24px 16px 40px}}
.score{{font-size:34px;font-weight:800;margin:0;color:{(pass ? "#2e7d32" : "#c62828")}}}
.sub{{color:#4b5563;margin:2px 0 18px}}
.sum{{background:#fff;border:1px solid #d9dde3;border-radius:8px;padding:14px 16px;margin:0 0 18px}}
.sum h3{{margin:0 0 10px;font-size:15px;color:#1f3864}} .sum h3 span{{font-size:12px;font-weight:400;color:#4b5563;margin-left:12px}}
.row{{display:flex;align-items:center;gap:10px;margin:6px 0;flex-wrap:wrap}}
.row .p{{width:100px;font-weight:700;font-size:14px;color:#1f3864}}
.c{{display:inline-block;width:44px;border-radius:5px;border:1px solid #d9dde3;text-align:center;padding:2px 0 3px;text-decoration:none;color:inherit;background:#fff}}
.c b{{display:block;font-size:11px;font-weight:400;color:#4b5563}} .c i{{display:block;font-style:normal;font-size:17px;font-weight:800;line-height:1.1}}
.c.ok{{background:#e3f3e5;border-color:#a5d6a7}} .c.ok i{{color:#2e7d32}}
.c.ng{{background:#fdecea;border-color:#f2b8b5}} .c.ng i{{color:#c62828}}
.c.mn{{background:#f1f2f4}} .c.mn i{{color:#6b7280}}
.row .s{{font-size:14px;color:#4b5563}}
h2{{font-size:20px;margin:26px 0 10px;color:#1f3864}}
.card{{background:#fff;border:2px solid #f2b8b5;border-radius:10px;padding:12px 18px;margin:0 0 12px}}
.card.ok{{border-color:#a5d6a7}} .card.mn{{border-color:#d9dde3}}
.hd{{display:flex;align-items:center;gap:14px}} .mk{{font-size:20px;font-weight:800;width:22px}}
.card.ok .mk{{color:#2e7d32}} .card .mk{{color:#c62828}} .card.mn .mk{{color:#6b7280}}
.t{{font-size:18px;font-weight:700;flex:1}} .v{{font-size:13px;color:#1e7a44}}
.q{{color:#4b5563;margin:6px 0 6px 36px}}
.ck{{margin:1px 0 1px 36px}} .ck.x{{color:#c62828}} .ck.o{{color:#2e7d32}} .ck.m{{color:#6b7280}}
details{{margin:6px 0 0 36px}} summary{{cursor:pointer}} .ex{{white-space:pre-wrap;margin:4px 0 0}}
.foot{{font-size:12px;color:#6b7280;margin-top:24px}}
@media print{{body{{background:#fff}} .card{{break-inside:avoid}}}}
</style></head><body><div class=""w"">
<p class=""score"">{(pass ? "合格" : "不合格")}　{score.Ok} / {score.Total} 正解（{Math.Round(score.Rate * 100)}%）</p>
<p class=""sub"">{Html(subtitle)}</p>
<div class=""sum""><h3>タスクごとの結果<span>○ 正解　× 不正解　－ 自己採点　／　マスを押すと、そのタスクへ移動</span></h3>");
        // The summary grid and the cards number projects and tasks by position from 1, so a grid
        // cell linking to p2t3 lands on the card with id p2t3. Both loops must walk groups in the
        // same order.
        int pn = 0;
        foreach (var g in groups)
        {
            pn++;
            // For an unanswered project, GroupList yields one wrong cell per task, while the
            // unanswered note below still tests the original null.
            var rs = GroupList(g);
            sb.Append($@"<div class=""row""><span class=""p"">プロジェクト{pn}</span>");
            int tn = 0;
            foreach (var r in rs)
            {
                tn++;
                sb.Append($@"<a class=""c {Cls(r)}"" href=""#p{pn}t{tn}""><b>{tn}</b><i>{Mark(r)}</i></a>");
            }
            // Uses the same rule as Count: correct tasks over tasks that are not self-scored.
            sb.Append($@"<span class=""s"">{rs.Count(r => r.Ok)} / {rs.Count(r => !r.Manual)}{(g.Results is null ? "（未解答）" : "")}</span></div>");
        }
        sb.Append("</div>");
        // Numbering restarts so the card ids match the grid's anchors.
        pn = 0;
        foreach (var g in groups)
        {
            pn++;
            var rs = GroupList(g);
            sb.Append($"<h2>プロジェクト {pn}　{Html(g.Project.Title)}　{rs.Count(r => r.Ok)} / {rs.Count(r => !r.Manual)} 正解</h2>");
            int tn = 0;
            foreach (var r in rs)
            {
                tn++;
                // The reviewVideo switch is passed on to VideoFor; a null or empty URL leaves the
                // video link out.
                var url = r.Task.VideoFor(reviewVideo);
                // Every text taken from the data passes through Html before it goes into the HTML.
                sb.Append($@"<div class=""card {Cls(r)}"" id=""p{pn}t{tn}""><div class=""hd""><span class=""mk"">{Mark(r)}</span><span class=""t"">タスク{tn}{(QuestionNo.Source(g.Project, r.Task) is { } qn ? "　" + Html(qn) : "")}</span>");
                // The heading adds the source question number only when QuestionNo.Source returns
                // non-null, and the video link opens in a new tab.
                if (!string.IsNullOrEmpty(url))
                    sb.Append($@"<a class=""v"" href=""{Html(url)}"" target=""_blank"" rel=""noopener"">▶ 解答動画</a>");
                sb.Append($@"</div><p class=""q"">{Html(r.Task.Text)}</p>");
                foreach (var c in r.Checks)
                {
                    // Each check gets its own mark: a dash if it is self-scored, otherwise a tick
                    // or a cross.
                    var cls = c.Manual ? "m" : (c.Ok ? "o" : "x");
                    var mark = c.Manual ? "－" : (c.Ok ? "✓" : "✗");
                    // Detail is appended only when the check is not Ok and Detail is non-empty.
                    var note = c.Ok || string.IsNullOrEmpty(c.Detail) ? "" : "　… " + Html(c.Detail);
                    sb.Append($"<p class=\"ck {cls}\">{mark} {Html(c.Label)}{note}</p>");
                }
                // The explanation appears only when ShowSteps is set and Explain is not blank. It
                // starts expanded when the task is not Ok, which includes self-scored and
                // unanswered tasks.
                if (r.Task.ShowSteps && !string.IsNullOrWhiteSpace(r.Task.Explain))
                    sb.Append($@"<details{(r.Ok ? "" : " open")}><summary>解説（操作手順）</summary><div class=""ex"">{Html(r.Task.Explain)}</div></details>");
                sb.Append("</div>");
            }
        }
        sb.Append("<p class=\"foot\">MOSじゃぱ で書き出した結果です。</p></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string, and &lt;, &gt;, &amp; and quotes are escaped so data text
    /// stays inside the markup.
    /// </summary>
    internal static string Html(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>判定のリスト。未解答（null）は全不正解に見せる。</summary>
    internal static List<TaskResult> GroupList((ProjectDef Project, IReadOnlyList<TaskResult>? Results) g)
        => g.Results?.ToList()
           ?? g.Project.Tasks.Select(t => new TaskResult(t, new[] { new CheckResult(false, "未解答") })).ToList();
}
