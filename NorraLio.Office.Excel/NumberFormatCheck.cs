/*
 * Checks that every cell in a range uses one of the accepted number formats and reports the first
 * cell that matches none. Returning null means the check passed.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>表示形式が許容値のいずれか。 accept: 許容リスト; positiveFormatOnly: 書式の第1区分に一致</summary>
internal sealed class NumberFormatCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet");
        CheckHelpers.Sheet(xml, sheet);
        // If the accept list is missing, no format is allowed, so the first cell of a non-empty
        // range fails.
        var accept = def.Get("accept")?.EnumerateArray().Select(a => a.GetString() ?? "").ToList() ?? [];
        foreach (var c in CellRect.Parse(Req(def, "range")).Cells())
        {
            var code = xml.FormatCode(sheet, c);
            if (!accept.Any(expected => CheckHelpers.FormatMatches(code, expected, def.Bool("positiveFormatOnly") == true)))
                return $"{c} の表示形式が違います（現在: {(code == "General" ? "標準" : code)}）";
        }
        return null;
    }
}
