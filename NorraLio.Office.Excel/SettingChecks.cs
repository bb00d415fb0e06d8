/*
 * Implements two grading checks that read expectations from a JSON definition and compare them
 * with the live Excel state. The application setting check fetches a named property and matches it
 * against the equals value according to its JSON kind. The workbook check tests structure
 * protection and, when a password is given, verifies its hash from the saved snapshot.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

// ---- チェック実装。エラー理由が意味あるところだけ detail に入れる。

internal sealed class AppSettingCheck : ICheck<ExcelGradeContext>
{
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        string prop = def.Str("prop") ?? "";
        object? val = ExcelAppProps.Get(ctx.App, prop);
        var eq = def.Get("equals");
        // Numbers match only a boxed int, so a long or double value fails. Strings compare
        // case-insensitively, so "Manual" equals "manual", and a missing equals always fails.
        bool ok = eq is not null && eq.Value.ValueKind switch
        {
            JsonValueKind.True => val is bool b && b,
            JsonValueKind.False => val is bool b && !b,
            JsonValueKind.Number => val is int i && i == eq.Value.GetInt32(),
            JsonValueKind.String => string.Equals(val?.ToString(), eq.Value.GetString(), StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
        if (!ok) return ExcelChecks.Ng(label, "現在の設定: " + Show(val));
        return ExcelChecks.Ok(label);
    }

    private static string Show(object? v) => v switch
    {
        bool b => b ? "オン" : "オフ",
        "manual" => "手動", "automatic" => "自動", "semiautomatic" => "データテーブル以外自動",
        _ => v?.ToString() ?? "",
    };
}

internal sealed class WorkbookProtectedCheck : ICheck<ExcelGradeContext>
{
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        // structure defaults to true, so leaving it unset still requires ProtectStructure.
        if ((def.Bool("structure") ?? true) && !(bool)ctx.Workbook.ProtectStructure) return ExcelChecks.Ng(label, "");
        string? pw = def.Str("password");
        if (pw is not null)
        {
            // Reading Xml saves and parses a copy only when a password must be verified.
            var wp = ctx.Xml.Workbook.Root!.Element(XlsxXml.M + "workbookProtection");
            if (wp is null) return ExcelChecks.Ng(label, "");
            if (ExcelChecks.VerifyPassword(wp, pw, "workbook") is not true) return ExcelChecks.Ng(label, "");
        }
        return ExcelChecks.Ok(label);
    }
}
