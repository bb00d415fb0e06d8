/*
 * Grades formula cells in an Excel workbook. Each cell in the configured range must hold a
 * formula, keep any required absolute references and defined names, call only allowlisted
 * functions, and reach only the allowed source ranges on its own sheet. Defined names are
 * rewritten into their ranges first, so the function and probe steps see plain addresses. For each
 * probe, the formula is screened as a script with its references turned into literal values; only
 * then is it evaluated and compared with the expected outputs. The first failure returns a
 * message, and getting through every cell returns success.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Excel;

/// <summary>
/// general-formula — 許可された関数・参照範囲だけを使った数式かを確認し、プローブ入力で期待値どおりに計算されるかを検証する。
/// </summary>
internal sealed class GeneralFormulaCheck : ICheck<ExcelGradeContext>
{
    /// <summary>
    /// Case-insensitive allowlist used twice: once for the called function names, and once for
    /// every identifier left in a probe script. TRUE and FALSE are listed so that boolean literals
    /// survive that second scan.
    /// </summary>
    static readonly HashSet<string> SafeFunctions = new(StringComparer.OrdinalIgnoreCase) {"IF","IFS","IFERROR","IFNA","SWITCH","AND","OR","NOT","TRUE","FALSE","MAX","MIN","MAXIFS","MINIFS","LARGE","SMALL","SUM","SUMIF","SUMIFS","SUMPRODUCT","AVERAGE","AVERAGEIF","AVERAGEIFS","COUNT","COUNTA","COUNTBLANK","COUNTIF","COUNTIFS","LEFT","RIGHT","MID","UPPER","LOWER","PROPER","LEN","CONCAT","CONCATENATE","TEXTJOIN","TEXT","VALUE","NUMBERVALUE","TRIM","SORT","SORTBY","UNIQUE","FILTER","INDEX","MATCH","XMATCH","XLOOKUP","VLOOKUP","HLOOKUP","TRANSPOSE","CHOOSE","CHOOSECOLS","CHOOSEROWS","TAKE","DROP","HSTACK","VSTACK","SEQUENCE","ROWS","COLUMNS","ROW","COLUMN","ISNUMBER","ISTEXT","ISBLANK","ISERROR","ISNA","ROUND","ROUNDUP","ROUNDDOWN","INT","TRUNC","MOD","ABS","SIGN","SUBTOTAL","AGGREGATE","EXACT","REPLACE","SUBSTITUTE","FIND","SEARCH"};

    /// <summary>
    /// Replaces uses of a defined name with its range text, skipping string literals and any use
    /// qualified by another sheet. Unqualified, [0]-qualified or same-sheet uses are replaced
    /// together with their qualifier. Example: SUM(Rate)*2 with range $B$2:$B$5 becomes
    /// SUM($B$2:$B$5)*2. The lookarounds stop it from matching inside longer names such as Rates.
    /// </summary>
    static string ReplaceName(string formula, string name, string replacement, string sheet) =>
        Regex.Replace(formula, @"""(?:[^""]|"""")*""|(?<![\p{L}\p{N}_.!])(?:(?<qual>'[^']*(?:''[^']*)*'|\[0\]|[\p{L}\p{N}_]+)!)?" + Regex.Escape(name) + @"(?![\p{L}\p{N}_.])", m =>
            m.Value.StartsWith('"') || m.Groups["qual"].Success
            && m.Groups["qual"].Value != "[0]"
            && m.Groups["qual"].Value.Trim('\'').Replace("''", "'") != sheet ? m.Value : replacement, RegexOptions.IgnoreCase);

    public CheckResult Run(ExcelGradeContext ctx, JsonElement d, string label)
    {
        // The whole check runs inside this try, so any exception except OutOfMemoryException
        // becomes a failed result carrying its message. This includes a setting that is missing.
        try
        {
            var sheet = d.Str("sheet")!;
            var allowed = d.Get("sources")!.Value.EnumerateArray().Select(e => CellRect.Parse(e.GetString()!)).ToList();
            var rect = CellRect.Parse(d.Str("range")!);
            foreach (var addr in rect.Cells())
            {
                var formula = ctx.Xml.Formula(sheet, addr);
                if (string.IsNullOrEmpty(formula)) return ExcelChecks.Ng(label, $"{addr} に数式がありません");
                if (d.Get("absoluteReferences") is { } absRefs)
                    foreach (var absRef in absRefs.EnumerateArray().Select(e => e.GetString()!))
                        foreach (Match m in Tokens.Matches(formula))
                            if (!m.Value.StartsWith('"') && FormulaSyntax.SameReference(m.Value, absRef, sheet) && m.Value.Split('!').Last() != absRef)
                                return ExcelChecks.Ng(label, $"{addr} の {absRef.Replace("$", "")} は絶対参照にしてください（使わない項への追記ではなく、計算に使う参照を変更してください）");
                if (d.Get("namedSources") is { } namedSources)
                    foreach (var src in namedSources.EnumerateArray())
                    {
                        var defName = src.Str("name")!;
                        var namedRange = src.Str("range")!;
                        // Index of the graded sheet among the workbook's sheet elements. It is
                        // compared with localSheetId below, and is -1 when the sheet is not found.
                        var sheetIndex = ctx.Xml.Workbook.Descendants(XlsxXml.M + "sheet").Select(e => (string?)e.Attribute("name")).ToList().IndexOf(sheet);
                        // Sheet-scoped definitions are sorted ahead of global ones, so defined[0]
                        // is the one Excel would resolve on this sheet.
                        var defined = ctx.Xml.Workbook.Descendants(XlsxXml.M + "definedName").Where(e => string.Equals((string?)e.Attribute("name"), defName, StringComparison.OrdinalIgnoreCase) && (e.Attribute("localSheetId") is null || (int?)e.Attribute("localSheetId") == sheetIndex)).OrderByDescending(e => e.Attribute("localSheetId") is not null).ToList();
                        if (defined.Count == 0 || !FormulaSyntax.SameReference(defined[0].Value, namedRange, sheet))
                            return ExcelChecks.Ng(label, $"定義された名前「{defName}」の参照範囲を変更しないでください");
                        var namedTarget = CellRect.Parse(namedRange);
                        // A same-sheet address that overlaps the named range counts as bypassing
                        // the name, even when the name is also used.
                        if (Tokens.Matches(formula).Cast<Match>().Any(m => !m.Value.StartsWith('"') && FormulaSyntax.TryReference(m.Value, sheet, out var book, out var range) && book == sheet && CheckRanges.Overlaps(range, namedTarget)))
                            return ExcelChecks.Ng(label, $"{addr} の計算ではセル番地の直接参照ではなく、定義された名前「{defName}」を使用してください");
                        var replaced = ReplaceName(formula, defName, namedRange, sheet);
                        // No change means the name appears only inside strings, or only qualified
                        // by another sheet, or not at all.
                        if (replaced == formula) return ExcelChecks.Ng(label, $"{addr} の数式で定義された名前「{defName}」を使用してください");
                        // From here on the formula holds the range address, so that range must
                        // itself lie inside an allowed source.
                        formula = replaced;
                    }
                var calls = FormulaSyntax.Calls(formula).ToList();
                if (d.Bool("requireFunction") == true && calls.Count == 0) return ExcelChecks.Ng(label, $"{addr} は関数を使ってください");
                if (calls.Any(c => !SafeFunctions.Contains(c.NameUpper))) return ExcelChecks.Ng(label, $"{addr} の関数・参照を確認してください");
                foreach (var probe in d.Get("probes")!.Value.EnumerateArray())
                {
                    var inputs = probe.GetProperty("inputs");
                    bool invalid = false;
                    // A letter right after a digit or point is a number's exponent (1E-05), not a name.
                    Regex identifier = new(@"(?<![0-9.])[A-Za-z_][A-Za-z0-9_.]*");
                    // The script is only screened and never evaluated. A string literal is kept as
                    // it is. A reference that is off-sheet or outside every allowed source becomes
                    // #REF! and marks the probe invalid. A single cell becomes one literal. A
                    // range becomes an array constant: B2:C3 turns into {B2,C2;B3,C3}, with each
                    // cell replaced by its value.
                    var script = Regex.Replace(Tokens.Replace(formula, m =>
                    {
                        if (m.Value.StartsWith('"')) return m.Value;
                        if (!FormulaSyntax.TryReference(m.Value, sheet, out var book, out var rect) || book != sheet || !allowed.Any(r => r.Contains(rect)))
                        { invalid = true; return "#REF!"; }
                        if (rect.C1 == rect.C2 && rect.R1 == rect.R2) return Literal(rect.Cells().Single());
                        return "{" + string.Join(";", Enumerable.Range(rect.R1, rect.R2 - rect.R1 + 1).Select(r => string.Join(",", Enumerable.Range(rect.C1, rect.C2 - rect.C1 + 1).Select(c => Literal(CellRect.ColName(c) + r))))) + "}";

                        string Literal(string addr)
                        {
                            // Probe inputs take priority over the workbook's stored value.
                            if (inputs.TryGetProperty(addr, out var input)) return GeneralFormulaCheck.Literal(input);
                            var text = ctx.Xml.Value(sheet, addr);
                            if (string.IsNullOrEmpty(text)) return "\"\"";
                            // Numeric text stays bare unless the cell is typed as a shared or
                            // inline string, in which case it is quoted as text.
                            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && (string?)ctx.Xml.Cell(sheet, addr)?.Attribute("t") is not ("s" or "inlineStr")) return text;
                            return Quote(text);
                        }
                    }).Replace("_xlfn.", "", StringComparison.OrdinalIgnoreCase).Replace("_xlws.", "", StringComparison.OrdinalIgnoreCase), @"""(?:[^""]|"""")*""", "");
                    // Any identifier left in the script after string literals are removed must be
                    // allowlisted. This catches names and other unapproved words.
                    foreach (Match m in identifier.Matches(script)) if (!SafeFunctions.Contains(m.Value)) invalid = true;
                    // The character ! also catches the #REF! placed for a reference that is not
                    // allowed.
                    if (invalid || script.IndexOfAny(['[', ']', '!', '@']) >= 0) return ExcelChecks.Ng(label, $"{addr} の参照範囲が違います");
                    // The evaluation session is created once and stored on the context, so later
                    // probes and cells reuse it.
                    var engine = ctx.GeneralFormulaSession ??= new GeneralFormulaSession();
                    var actual = engine.Evaluate(ctx.Xml, sheet, addr, formula, allowed, inputs, d.Str("outputRange"));
                    var expected = probe.GetProperty("outputs");
                    // A probe whose outputs do not list this cell only screens it and does not
                    // compare any value.
                    if (expected.TryGetProperty(addr, out var jsonExpected) && !Same(actual, jsonExpected)) return ExcelChecks.Ng(label, $"{addr} の計算条件が違います（境界値・参照範囲を確認してください）");
                }
            }
            return ExcelChecks.Ok(label);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return ExcelChecks.Ng(label, $"数式の動作を確認できません: {ex.Message}"); }
    }

    static string Quote(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Numbers keep their raw JSON text, and null becomes an empty string. Kinds other than number,
    /// boolean or null go through GetString, which throws for objects and arrays; Run turns that
    /// into a failure.
    /// </summary>
    static string Literal(JsonElement e) => e.ValueKind switch { JsonValueKind.Number => e.GetRawText(), JsonValueKind.True => "TRUE", JsonValueKind.False => "FALSE", JsonValueKind.Null => "\"\"", _ => Quote(e.GetString()!) };
    static bool Same(object? a, JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            // Length counts every element and foreach visits them all, so a multidimensional
            // result is compared in order against a flat expected list.
            if (a is not Array arr || arr.Length != e.GetArrayLength()) return false;
            var expected = e.EnumerateArray().ToList();
            int i = 0;
            foreach (var item in arr) if (!Same(item, expected[i++])) return false;
            return true;
        }
        // A null expectation accepts either null or an empty string.
        if (e.ValueKind == JsonValueKind.Null) return a is null || Convert.ToString(a, CultureInfo.InvariantCulture) == "";
        // Tolerance 1e-8: an actual value of 3.000000001 matches an expected 3.
        if (e.ValueKind == JsonValueKind.Number) return double.TryParse(Convert.ToString(a, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && Math.Abs(n - e.GetDouble()) < 0.00000001;
        // Expected true or false needs the same logical value back.
        if (e.ValueKind is JsonValueKind.True or JsonValueKind.False) return a is bool b && b == e.GetBoolean();
        // Text must match exactly, and case counts.
        return Convert.ToString(a, CultureInfo.InvariantCulture) == e.GetString();
    }
    /// <summary>
    /// Matches either a string literal or an A1 reference or range, with an optional sheet
    /// qualifier and $ marks. The lookbehind and lookahead reject text inside longer words and
    /// function names followed by "(", so LOG10( is not read as a cell.
    /// </summary>
    static readonly Regex Tokens = new(@"""(?:[^""]|"""")*""|(?<![A-Za-z0-9_.])(?:(?:'[^']*(?:''[^']*)*'|[A-Za-z0-9_]+)!)?\$?[A-Z]{1,3}\$?[1-9][0-9]*(?::\$?[A-Z]{1,3}\$?[1-9][0-9]*)?(?![A-Za-z0-9_(])", RegexOptions.IgnoreCase);
}
