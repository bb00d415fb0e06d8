/*
 * Grades whether a sheet's XML holds a protectedRange whose cells include the required area,
 * optionally stay inside a bounding area, and optionally match a password. Run reads these
 * settings from the JSON definition. It then tests each protectedRange in document order and
 * returns OK for the first one that passes every test.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>範囲編集を許可するユーザーの有無と範囲を見る。</summary>
/// <remarks>
/// シートの <c>protectedRanges</c> にある <c>protectedRange</c> を 1 つずつ見て、
/// 条件をすべて満たすものが 1 つあれば OK。
///
/// <list type="bullet">
///   <item><c>sheet</c>   — 対象シート名</item>
///   <item><c>covers</c>  — 編集を許可する範囲。<b>含めば OK</b>（それより広くてもよい）</item>
///   <item><c>within</c>  — これを<b>超えてはならない</b>（広すぎ防止）</item>
///   <item><c>password</c> — 範囲編集のパスワード。指定があるときだけ見る</item>
/// </list>
/// </remarks>
internal sealed class AllowEditRangeCheck : ICheck<ExcelGradeContext>
{
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        // A missing sheet or covers value throws instead of returning NG; within and password are
        // optional.
        string sheet  = JsonExt.Str(def, "sheet")  ?? throw new ArgumentException("sheet がありません");
        CellRect need = CellRect.Parse(JsonExt.Str(def, "covers") ?? throw new ArgumentException("covers がありません"));
        CellRect? within = JsonExt.Str(def, "within") is { } w ? CellRect.Parse(w) : null;
        string? password = JsonExt.Str(def, "password");

        XElement? ws = ctx.Xml.Sheet(sheet);
        if (ws is null) return ExcelChecks.Ng(label, $"シート「{sheet}」が見つかりません");

        var ranges = ws.Element(XlsxXml.M + "protectedRanges")
                        ?.Elements(XlsxXml.M + "protectedRange").ToList() ?? new List<XElement>();
        if (ranges.Count == 0) return ExcelChecks.Ng(label, "範囲編集を許可するユーザーが設定されていません");

        string? why = null;
        foreach (XElement pr in ranges)
        {
            var qs = CellRect.ParseMany((string?)pr.Attribute("sqref") ?? "");
            if (!CellRect.Covers(qs, need))
            { why = $"範囲 {(string?)pr.Attribute("sqref")} では {JsonExt.Str(def, "covers")} を含みきれていません"; continue; }
            // Every rectangle parsed from sqref must pass the within test, so one stray area
            // rejects the whole entry.
            if (within is { } wv && qs.Any(q => !wv.Contains(q)))
            { why = $"範囲 {(string?)pr.Attribute("sqref")} が広すぎます"; continue; }   // 広すぎ防止
            if (password is not null)
            {
                // A null result means the range has no password to compare, and false means a
                // mismatch; only true goes on to reach OK.
                if (ExcelChecks.VerifyPassword(pr, password, "") is null)
                { why = "範囲にパスワードが設定されていません"; continue; }
                if (ExcelChecks.VerifyPassword(pr, password, "") is false)
                { why = "範囲のパスワードが違います"; continue; }
            }
            return ExcelChecks.Ok(label);
        }
        // why keeps only the reason from the last rejected range, because each rejection
        // overwrites it.
        return ExcelChecks.Ng(label, why ?? "条件に合う範囲がありません");
    }
}
