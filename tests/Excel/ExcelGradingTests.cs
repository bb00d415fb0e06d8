/*
 * Grades hand-built workbooks through the registry from ExcelChecks.CreateRegistry and compares
 * pass/fail and the Japanese detail messages. Book writes each workbook and Context reads it back.
 * Run feeds one check's JSON to the registry, while Registry.Grade grades a whole TaskDef. The
 * cases cover cell values, formulas, number formats, validation, protection, the anyOf and allOf
 * wrappers, unknown types, errors thrown inside a check, and anchors that relocate addresses.
 */
using System.Text.Json;
using NorraLio.Core;
using NorraLio.Office.Excel;
using Xunit;

namespace NorraLio.Tests.Excel;

public sealed class ExcelGradingTests
{
    /// <summary>
    /// Built once and shared by every test; checks are looked up in it by their type string.
    /// </summary>
    static readonly CheckRegistry<ExcelGradeContext> Registry = ExcelChecks.CreateRegistry();

    static CheckResult Run(ExcelGradeContext ctx, string json) => Registry.Run(ctx, JsonDocument.Parse(json).RootElement);

    [Fact]
    public void GradesAWorkbookWithSomeTasksDone()
    {
        // Style index 1 applies the custom format 164. B3 and B5 use it but B4 keeps index 0, so
        // task 3 fails at B4, which still shows 標準.
        var ctx = new Book().Styles("<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"#,##0&quot;円&quot;\"/></numFmts>"
                + "<cellXfs count=\"2\"><xf numFmtId=\"0\"/><xf numFmtId=\"164\" applyNumberFormat=\"1\"/></cellXfs>")
            .Sheet("Sheet1", Book.Data("A1", "4月の売上", "B3", new Styled(100, 1), "B4", 120, "B5", new Styled(180, 1),
                    "B6", new F("SUM(B3:B5)", 400))
                + $"<sheetProtection {Book.PasswordAttributes("abc")} sheet=\"1\" objects=\"1\" scenarios=\"1\"/>"
                + "<dataValidations count=\"1\"><dataValidation type=\"list\" allowBlank=\"1\" showErrorMessage=\"1\" sqref=\"E1:E5\"><formula1>$G$1:$G$3</formula1></dataValidation></dataValidations>")
            .Context();
        // Tasks 5 and 6 check the same protection with different passwords, so only the password
        // hash decides that 6 fails.
        var tasks = JsonSerializer.Deserialize<List<TaskDef>>("""
            [
              { "no": 1, "checks": [ { "type": "excel.cells.values", "sheet": "Sheet1", "cells": { "A1": "4月の売上" } } ] },
              { "no": 2, "checks": [ { "type": "excel.formula", "sheet": "Sheet1", "cells": "B6", "functions": [ "SUM" ], "expect": { "B6": 400 } } ] },
              { "no": 3, "checks": [ { "type": "excel.range.numberFormat", "sheet": "Sheet1", "range": "B3:B5", "accept": [ "#,##0\"円\"" ] } ] },
              { "no": 4, "checks": [ { "type": "excel.validation", "sheet": "Sheet1", "range": "E1:E5", "dvType": "list", "formula1": "$G$1:$G$3" } ] },
              { "no": 5, "checks": [ { "type": "excel.sheet.protected", "sheet": "Sheet1", "password": "abc" } ] },
              { "no": 6, "checks": [ { "type": "excel.sheet.protected", "sheet": "Sheet1", "password": "abd" } ] }
            ]
            """)!;

        var results = tasks.Select(t => Registry.Grade(ctx, t)).ToList();

        Assert.Equal([true, true, false, true, true, false], results.Select(r => r.Ok));
        Assert.Equal("B4 の表示形式が違います（現在: 標準）", results[2].Checks[0].Detail);
        Assert.Equal("シートのパスワードが違います", results[5].Checks[0].Detail);
    }

    [Theory]
    [InlineData("""{"type":"anyOf","options":[{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":2}},{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":1}}]}""", true, null)]
    [InlineData("""{"type":"anyOf","options":[{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":2}},{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":3}}]}""", false, "A1 の値が違います（現在: 1）")]
    [InlineData("""{"type":"anyOf","ng":"どちらでもありません","options":[{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":2}}]}""", false, "どちらでもありません")]
    [InlineData("""{"type":"allOf","checks":[{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":1}},{"type":"excel.sheet.exists","sheet":"Sheet1"}]}""", true, null)]
    [InlineData("""{"type":"allOf","checks":[{"type":"excel.cells.values","sheet":"Sheet1","cells":{"A1":1}},{"type":"excel.sheet.exists","sheet":"集計"}]}""", false, "シート「集計」が見つかりません")]
    [InlineData("""{"type":"excel.nope"}""", false, "未対応のチェック種別: excel.nope")]
    [InlineData("""{"type":"excel.cells.values","cells":{"A1":1}}""", false, "採点中にエラー: sheet がありません")]
    public void RunsWrappersUnknownTypesAndFailingChecks(string json, bool ok, string? detail)
    {
        // Each case grades one check against Sheet1 with A1 = 1. anyOf passes when any option
        // passes; when none does, it reports an option's detail unless ng replaces it. allOf fails
        // with the failing check's detail, and an unknown type or a check with no sheet fails with
        // a message instead of throwing.
        var result = Run(new Book().Sheet("Sheet1", Book.Data("A1", 1)).Context(), json);

        Assert.Equal((ok, detail), (result.Ok, result.Detail));
    }

    /// <summary>
    /// The lookup table A20:C22 maps P1-P3 to 100-300, so D10 (P2) caches 200 and D11 (P9) caches
    /// #N/A. D12's table runs to row 23, where P4 has no C value, so it caches 0. B3's scenario
    /// value 150 and Module1's Sub SalesTotal back the scenario and VBA cases.
    /// </summary>
    static readonly ExcelGradeContext Answers = new Book().Sheet("Sheet1",
            Book.Data("B3", 150, "B6", new F("SUM(B3:B5)", 400),
                "A10", "P2", "D10", new F("XLOOKUP(A10,$A$20:$A$22,$C$20:$C$22)", 200),
                "A11", "P9", "D11", new F("XLOOKUP(A11,$A$20:$A$22,$C$20:$C$22)", new Error("#N/A")),
                "A12", "P4", "D12", new F("XLOOKUP(A12,$A$20:$A$23,$C$20:$C$23)", 0), "A23", "P4",
                "A20", "P1", "B20", "ペン", "C20", 100, "A21", "P2", "B21", "ノート", "C21", 200, "A22", "P3", "B22", "定規", "C22", 300)
            + "<scenarios current=\"0\"><scenario name=\"高値\" count=\"1\" user=\"u\"><inputCells r=\"B3\" val=\"150\"/></scenario></scenarios>")
        .Vba(Book.VbaProject("Module1", "Attribute VB_Name = \"Module1\"\r\nSub SalesTotal()\r\n    ' 合計\r\n    Range(\"B6\").Formula = \"=SUM(B3:B5)\"\r\nEnd Sub\r\n"))
        .Context();

    /// <summary>
    /// A null detail means the check must pass, since the assertion pairs detail is null with Ok.
    /// Column 2 expects the names in B, so D10's 200 is reported. The general checks fail on a
    /// wrong value, on an error value such as D11's #N/A, and on the empty C6.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"excel.sheet.exists","sheet":"Sheet1"}""", null)]
    [InlineData("""{"type":"excel.sheet.exists","sheet":"集計"}""", "シート「集計」が見つかりません")]
    [InlineData("""{"type":"excel.sheet.exists","sheet":"Sheet1","absent":true}""", "シート「Sheet1」が残っています")]
    [InlineData("""{"type":"excel.scenarios","sheet":"Sheet1","scenarios":[{"name":"高値","cells":{"B3":150}}]}""", null)]
    [InlineData("""{"type":"excel.scenarios","sheet":"Sheet1","scenarios":[{"name":"高値","cells":{"B3":160}}]}""", "シナリオ「高値」の変化させるセル・値が違います")]
    [InlineData("""{"type":"excel.scenarios","sheet":"Sheet1","scenarios":[{"name":"安値","cells":{"B3":150}}]}""", "シナリオ「安値」がありません")]
    [InlineData("""{"type":"excel.vba","sub":"SalesTotal","contains":["SUM\\(B3:B5\\)"]}""", null)]
    [InlineData("""{"type":"excel.vba","sub":"SalesTotal","contains":["AVERAGE"]}""", "マクロの内容が問題の指定と違います。")]
    [InlineData("""{"type":"excel.vba","sub":"Macro1"}""", "現在のブックにマクロ「Macro1」がありません。マクロの保存先は、このブックにしてください。")]
    [InlineData("""{"type":"excel.lookupValues","sheet":"Sheet1","range":"D10:D11","keys":"A10:A11","table":"A20:C22","column":3}""", null)]
    [InlineData("""{"type":"excel.lookupValues","sheet":"Sheet1","range":"D10:D11","keys":"A10:A11","table":"A20:C22","column":2}""", "D10 の値が違います（現在: 200）")]
    [InlineData("""{"type":"excel.lookupValues","sheet":"Sheet1","range":"D12","keys":"A12","table":"A20:C23","column":3}""", null)]
    [InlineData("""{"type":"excel.general","sheet":"Sheet1","range":"B6","cells":{"B6":400}}""", null)]
    [InlineData("""{"type":"excel.general","sheet":"Sheet1","range":"B6","cells":{"B6":500}}""", "B6 の値が違います（現在: 400）")]
    [InlineData("""{"type":"excel.general","sheet":"Sheet1","range":"D10:D11"}""", "D11 がエラーになっています（#N/A）")]
    [InlineData("""{"type":"excel.general","sheet":"Sheet1","range":"C6"}""", "C6 が入力されていません")]
    public void GradesTheNewChecks(string json, string? detail)
    {
        var result = Run(Answers, json);

        Assert.Equal((detail is null, detail), (result.Ok, result.Detail));
    }

    [Fact]
    public void GeneralFormula_reads_a_value_in_exponent_form_as_a_number()
    {
        // V writes 0.00001 as 1E-05 and 0.00002 as 2E-05, so the check must parse exponent form as
        // numbers.
        var ctx = new Book().Sheet("Sheet1", Book.Data("B1", 0.00001, "B2", new F("B1*2", 0.00002))).Context();
        // Triple-dollar interpolation keeps the JSON's single and double braces literal.
        string? Detail(string sources) => Run(ctx, $$$"""{"type":"excel.general.formula","sheet":"Sheet1","range":"B2","sources":["{{{sources}}}"],"probes":[{"inputs":{},"outputs":{}}]}""").Detail;

        // A1 is not what B2's formula refers to, so the reference check fails before anything else
        // runs.
        Assert.Equal("B2 の参照範囲が違います", Detail("A1"));
        // With B1 allowed the formula goes on to Excel, which answers on Windows only.
        Assert.NotEqual("B2 の参照範囲が違います", Detail("B1"));
    }

    /// <summary>
    /// The anchor text 合計 is at A8, two rows below at, and the 400 expected at B6 is found in B8,
    /// while B2 = 7 still passes. A text that is not on the sheet fails with its own message.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"excel.cells.values","sheet":"Sheet1","anchor":{"text":"合計","at":"A6"},"cells":{"B2":7,"B6":400}}""", true, null)]
    [InlineData("""{"type":"excel.cells.values","sheet":"Sheet1","anchor":{"text":"合計","at":"A6"},"valuesRange":"B6","values":[400]}""", true, null)]
    [InlineData("""{"type":"excel.cells.values","sheet":"Sheet1","anchor":{"text":"総計","at":"A6"},"cells":{"B6":400}}""", false, "「総計」が見つかりません")]
    public void AnchorsMoveReferencesToWhereTheTextIs(string json, bool ok, string? detail)
    {
        var result = Run(new Book().Sheet("Sheet1", Book.Data("B2", 7, "A8", "合計", "B8", 400)).Context(), json);

        Assert.Equal((ok, detail), (result.Ok, result.Detail));
    }
}
