/*
 * Grades sheet protection from the sheet XML. The sheetProtection element must exist with its
 * sheet attribute on. After that, optional password rules and an allow map are compared with that
 * element's attributes. Each earlier rule returns at its first failure, while allow mismatches are
 * gathered and reported together.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>シート保護の有無と、保護中に許可されている操作を見る。</summary>
/// <remarks>
/// <para>
/// <c>sheetProtection</c> 要素の属性（ECMA-376）は、その操作を<b>禁止する</b>ときに 1 になる。
/// 属性が無いときの既定は <c>selectLockedCells</c> / <c>selectUnlockedCells</c> /
/// <c>objects</c> / <c>scenarios</c> が 0、残りが 1。
/// </para>
/// <para>
/// <c>allow</c> の各値が <c>true</c> ならその操作が許可されていること、
/// それ以外なら禁止されていることを求める。
/// </para>
/// </remarks>
internal sealed class SheetProtectedCheck : ICheck<ExcelGradeContext>
{
    // 属性名 → (既定値, 日本語名)。日本語名は NG メッセージに出す。
    private static readonly Dictionary<string, (bool defOn, string ja)> Attrs = new()
    {
        ["selectLockedCells"]   = (false, "ロックされたセル範囲の選択"),
        ["selectUnlockedCells"] = (false, "ロックされていないセル範囲の選択"),
        ["formatCells"]         = (true,  "セルの書式設定"),
        ["formatColumns"]       = (true,  "列の書式設定"),
        ["formatRows"]          = (true,  "行の書式設定"),
        ["insertColumns"]       = (true,  "列の挿入"),
        ["insertRows"]          = (true,  "行の挿入"),
        ["insertHyperlinks"]    = (true,  "ハイパーリンクの挿入"),
        ["deleteColumns"]       = (true,  "列の削除"),
        ["deleteRows"]          = (true,  "行の削除"),
        ["sort"]                = (true,  "並べ替え"),
        ["autoFilter"]          = (true,  "オートフィルターの使用"),
        ["pivotTables"]         = (true,  "ピボットテーブルの使用"),
        ["objects"]             = (false, "オブジェクトの編集"),
        ["scenarios"]           = (false, "シナリオの編集"),
    };

    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        string sheet = JsonExt.Str(def, "sheet") ?? throw new ArgumentException("sheet がありません");
        XElement? ws = ctx.Xml.Sheet(sheet);
        if (ws is null) return ExcelChecks.Ng(label, $"シート「{sheet}」が見つかりません");

        XElement? sp = ws.Element(XlsxXml.M + "sheetProtection");
        if (sp is null || !IsOn((string?)sp.Attribute("sheet")))
            return ExcelChecks.Ng(label, $"シート「{sheet}」が保護されていません");

        // The presence of either password or hashValue fails noPassword, whatever their values.
        if (JsonExt.Bool(def, "noPassword") == true
            && new[] { "password", "hashValue" }.Any(a => sp.Attribute(a) is not null))
            return ExcelChecks.Ng(label, "シートにパスワードが設定されています");

        // Anything but true fails, so a sheet with no password set also fails when a password is
        // requested.
        if (JsonExt.Str(def, "password") is { } pw && ExcelChecks.VerifyPassword(sp, pw, "") is not true)
            return ExcelChecks.Ng(label, "シートのパスワードが違います");

        JsonElement? allow = JsonExt.Obj(def, "allow");
        if (allow is { } a)
        {
            List<string> bad = new();
            foreach (JsonProperty p in a.EnumerateObject())
            {
                // A misspelled name is skipped as well, so it imposes no rule.
                if (!Attrs.TryGetValue(p.Name, out var meta)) continue;   // 未知の名は読み捨て
                string? v = (string?)sp.Attribute(p.Name);
                // An absent attribute takes its default. For example, allow {formatCells: true}
                // with no formatCells attribute gives on = true, meaning forbidden, so it is
                // reported as not permitted.
                bool on = v is null ? meta.defOn : IsOn(v);
                // Only JSON true asks for permission; false, null, numbers and strings all ask for
                // the operation to be forbidden.
                bool want = p.Value.ValueKind == JsonValueKind.True;
                // 属性が 1 ＝ その操作は禁止
                if (!on != want)
                    bad.Add($"「{meta.ja}」が{(want ? "許可されていません" : "許可されています")}");
            }
            if (bad.Count > 0)
                return ExcelChecks.Ng(label, string.Join(" / ", bad));
        }

        return ExcelChecks.Ok(label);
    }

    /// <summary>
    /// Accepts 1 or true in any case; any other text, such as 0, counts as off.
    /// </summary>
    private static bool IsOn(string? v) => v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
}
