using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

// Formula parsing and formula-aware matching shared by the graders. `ExactLookups`/`TryReference` serve both
// formulas and chart-source SERIES references.
internal static class FormulaSyntax
{
    // The top-level arguments of a call body, in written order, trimmed. Commas inside strings, brackets,
    // array constants or nested calls are not separators; empty arguments are kept.
    internal static List<string> Arguments(string body)
    {
        var arguments = new List<string>();
        int start = 0, depth = 0; char quote = '\0';
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (quote != 0) { if (c == quote) { if (i + 1 < body.Length && body[i + 1] == quote) i++; else quote = '\0'; } continue; }
            if (c == '"' || c == '\'') quote = c;
            else if (c == '(' || c == '[' || c == '{') depth++;
            else if (c == ')' || c == ']' || c == '}') depth--;
            else if (c == ',' && depth == 0) { arguments.Add(body[start..i].Trim()); start = i + 1; }
        }
        arguments.Add(body[start..].Trim());
        return arguments;
    }

    // The value without a leading `=` and without redundant outer brackets.
    internal static string Unwrap(string value)
    {
        value = value.Trim().TrimStart('=').Trim();
        while (value.StartsWith('(') && value.EndsWith(')'))
        {
            int depth = 0; bool balanced = true;
            for (int i = 0; i < value.Length - 1; i++)
            {
                if (value[i] == '(') depth++; else if (value[i] == ')') depth--;
                if (depth == 0) { balanced = false; break; }
            }
            if (!balanced) break;
            value = value[1..^1].Trim();
        }
        return value;
    }

    // Every function call in a formula, in the order its opening bracket appears: the name just before the
    // `(` (prefixes peeled off, upper-cased) with its top-level arguments. Strings, bracketed references and
    // nested calls are skipped over; a call whose bracket never closes is left out.
    internal static IEnumerable<(string NameUpper, List<string> Args)> Calls(string formula)
    {
        char quote = '\0'; int brackets = 0;
        for (int i = 0; i < formula.Length; i++)
        {
            char c = formula[i];
            if (quote != 0) { if (c == quote) { if (i + 1 < formula.Length && formula[i + 1] == quote) i++; else quote = '\0'; } continue; }
            if (c == '"' || c == '\'') { quote = c; continue; }
            if (c == '[') { brackets++; continue; }
            if (c == ']') { brackets--; continue; }
            if (brackets > 0 || c != '(') continue;
            int end = i;
            while (end > 0 && char.IsWhiteSpace(formula[end - 1])) end--;
            int nameStart = end;
            while (nameStart > 0 && (char.IsLetterOrDigit(formula[nameStart - 1]) || formula[nameStart - 1] is '.' or '_')) nameStart--;
            if (nameStart == end) continue;
            int depth = 1, j = i + 1; char q = '\0'; int brk = 0;
            for (; j < formula.Length; j++)
            {
                char d = formula[j];
                if (q != 0) { if (d == q) { if (j + 1 < formula.Length && formula[j + 1] == q) j++; else q = '\0'; } continue; }
                if (d == '"' || d == '\'') { q = d; continue; }
                if (d == '[') { brk++; continue; }
                if (d == ']') { brk--; continue; }
                if (brk > 0) continue;
                if (d == '(') depth++;
                else if (d == ')' && --depth == 0) break;
            }
            if (j >= formula.Length) continue;
            yield return (formula[nameStart..end].Split('.').Last().ToUpperInvariant(), Arguments(formula[(i + 1)..j]));
        }
    }

    // A formula holding a single AND(...) whose conditions pair off, in any order, with the wanted ones: each a
    // reference (table-relative `[@Column]` spellings included, `{row}` standing for the cell's row) compared
    // with a constant, on either side of the operator.
    internal static bool AndConditionsMatch(string formula, JsonElement conditions, string address, string sheet, XlsxXml xml)
    {
        var calls = Calls(formula).Where(call => call.NameUpper == "AND").ToList();
        if (calls.Count != 1) return false;
        var candidates = calls[0].Args.ToList();
        var wanted = conditions.EnumerateArray().ToList();
        if (candidates.Count != wanted.Count) return false;
        var tables = xml.Roots("tables:" + sheet)
            .Where(t => (string)t.Attribute("ref") is { } tableRef && CellRect.Parse(tableRef).Contains(CellRect.Parse(address)))
            .Select(t => CheckHelpers.NormFormula((string)t.Attribute("name")))
            .ToList();

        string Normalize(string v)
        {
            v = CheckHelpers.NormFormula(Unwrap(v)).Replace("$", "").Replace("[[#THISROW],[", "[@").Replace("[@[", "[@").Replace("]]", "]");
            foreach (var table in tables)
                if (v.StartsWith(table + "[@", StringComparison.Ordinal)) return v[table.Length..];
            return v;
        }

        bool ReferenceMatches(string v, JsonElement want) =>
            want.GetProperty("references").EnumerateArray().Any(r =>
            {
                string reference = r.GetString().Replace("{row}",
                    CellRect.Parse(address).R1.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return Normalize(v) == Normalize(reference) || SameReference(v, reference, sheet);
            });

        bool ConditionMatches(string candidate, JsonElement want)
        {
            var comparison = Comparison(candidate);
            if (comparison is null) return false;
            var (left, op, right) = comparison.Value;
            foreach (var alternative in want.GetProperty("alternatives").EnumerateArray())
            {
                string wantedOp = alternative.Str("operator");
                string mirrored = wantedOp switch { ">=" => "<=", ">" => "<", "<=" => ">=", "<" => ">", _ => wantedOp };
                if (op == wantedOp && ReferenceMatches(left, want) && ConstantMatches(right, alternative) ||
                    op == mirrored && ReferenceMatches(right, want) && ConstantMatches(left, alternative)) return true;
            }
            return false;
        }

        foreach (var want in wanted)
        {
            int index = candidates.FindIndex(candidate => ConditionMatches(candidate, want));
            if (index < 0) return false;
            candidates.RemoveAt(index);
        }
        return true;
    }

    // An expression split at its first top-level comparison operator (`<`, `=`, `>`, `<=`, `>=`, `<>`);
    // null when there is none outside strings, brackets and nested calls.
    private static (string Left, string Op, string Right)? Comparison(string expression)
    {
        string value = Unwrap(expression); int depth = 0, brackets = 0; char quote = '\0';
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (quote != 0) { if (c == quote) { if (i + 1 < value.Length && value[i + 1] == quote) i++; else quote = '\0'; } continue; }
            if (c == '"' || c == '\'') quote = c;
            else if (c == '[') brackets++; else if (c == ']') brackets--;
            else if (brackets == 0)
            {
                if (c == '(') depth++; else if (c == ')') depth--;
                if (depth == 0 && c is '<' or '=' or '>')
                {
                    int length = i + 1 < value.Length && value[i + 1] is '=' or '>' ? 2 : 1;
                    return (value[..i], value[i..(i + length)], value[(i + length)..]);
                }
            }
        }
        return null;
    }

    // Whether every lookup call in the formula asks for an exact match.
    internal static bool ExactLookups(string formula)
    {
        static bool Zero(string f) { string v = Unwrap(f).ToUpperInvariant(); return v is "0" or "FALSE" or "FALSE()"; }
        foreach (var (name, args) in Calls(formula))
        {
            if (name is "VLOOKUP" or "HLOOKUP" && (args.Count < 4 || !Zero(args[3]))) return false;
            if (name == "MATCH" && (args.Count < 3 || !Zero(args[2]))) return false;
            if (name == "XMATCH" && args.Count > 2 && args[2].Length > 0 && !Zero(args[2])) return false;
            if (name == "XLOOKUP" && args.Count > 4 && args[4].Length > 0 && !Zero(args[4])) return false;
        }
        return true;
    }

    // Parse a cell reference, optionally sheet-qualified (`A1`, `$B$7`, `Sheet2!A1:B2`), into a sheet name and
    // a row/column range, A1 and R1C1 styles included. A single cell becomes a one-cell range; sheet
    // names are unquoted and bracketed external workbooks refused. Shared by formula references and
    // chart source `Sheet!ranges`.
    internal static bool TryReference(string value, string defaultSheet, out string sheet, out CellRect range)
    {
        value = Unwrap(value); sheet = defaultSheet; range = default;
        int bang = value.LastIndexOf('!');
        if (bang >= 0)
        {
            sheet = value[..bang].Trim();
            value = value[(bang + 1)..].Trim();
            if (sheet.StartsWith('\'') && sheet.EndsWith('\''))
                sheet = sheet[1..^1].Replace("''", "'");
            if (sheet.Contains('[') || sheet.Contains(']')) return false;
        }
        value = value.Replace("$", "").ToUpperInvariant();
        var match = Regex.Match(value, @"^R([1-9]\d*)C([1-9]\d*)(?::R([1-9]\d*)C([1-9]\d*))?$");
        if (match.Success)
        {
            int r1 = int.Parse(match.Groups[1].Value), c1 = int.Parse(match.Groups[2].Value);
            int r2 = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : r1;
            int c2 = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : c1;
            range = new CellRect(c1, r1, c2, r2); return true;
        }
        if (!Regex.IsMatch(value, @"^[A-Z]{1,3}[1-9]\d*(?::[A-Z]{1,3}[1-9]\d*)?$")) return false;
        try { range = CellRect.Parse(value); return true; }
        catch { return false; }
    }

    // Two reference spellings name the same cell in the same sheet regardless of `$` style or case.
    internal static bool SameReference(string actual, string expected, string sheet) =>
        TryReference(actual, sheet, out var a, out var x) && TryReference(expected, sheet, out var b, out var y) &&
        a.Equals(b, StringComparison.OrdinalIgnoreCase) && x == y;

    // The arguments of a LET; null when the formula is not a LET with at least one
    // name/value pair and a result expression (trailing argument).
    private static List<string> LetArguments(string formula)
    {
        var match = Regex.Match(Unwrap(formula), @"^(?:_xlfn\.)?LET\((.*)\)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) return null;
        var arguments = Arguments(match.Groups[1].Value);
        return arguments.Count >= 3 && arguments.Count % 2 != 0 ? arguments : null;
    }

    internal static string LetBody(string formula) => LetArguments(formula)?[^1];

    // LET(name, the named cell reference, ...): whether the first binding of `name` refers to the named cell.
    internal static bool LetBindingMatches(string formula, string name, string reference, string sheet)
    {
        var arguments = LetArguments(formula);
        if (arguments == null) return false;
        for (int index = 0; index < arguments.Count - 1; index += 2)
        {
            var bound = arguments[index];
            if (Regex.Replace(bound, @"^_xlpm\.", "", RegexOptions.IgnoreCase)
                .Equals(name, StringComparison.OrdinalIgnoreCase))
                return SameReference(arguments[index + 1], reference, sheet);
        }
        return false;
    }

    // A series source names the data range, optionally qualified with the source workbook: "[Book.xlsx]Sheet!A1"
    // or a ListObject name for a ListObject-backed source. The def's `originalRange` is accepted as well.
    internal static bool SourceRangeMatches(ExcelGradeContext ctx, string source, JsonElement def)
    {
        string expectedSheet = def.Str("sheet");
        var workbookSheet = ctx.Sheet(expectedSheet);
        dynamic expectedRange;
        if (def.Str("table") is { } tableName)
        {
            expectedRange = workbookSheet.ListObjects[tableName].Range;
            if (source.Equals(tableName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        else expectedRange = workbookSheet.Range[def.Str("anchor") ?? "A1"].CurrentRegion;
        string expectedAddress = (string)expectedRange.Address;
        string workbookName = (string)ctx.Workbook.Name;
        source = source.Replace("[" + workbookName + "]", "", StringComparison.OrdinalIgnoreCase);
        // The range as the workbook reports it now, otherwise the range recorded in `originalRange`.
        if (SameReference(source, expectedSheet + "!" + expectedAddress, expectedSheet)) return true;
        return def.Str("originalRange") is { } originalRange && SameReference(source, originalRange, expectedSheet);
    }

    // A chart series formula committed as the xlsx-format SERIES(name, categories, values[, order]) with the
    // case's data ranges referenced in order: title, sheet-qualified categories, sheet-qualified values. The
    // fourth parameter (series order) is metadata and not pairable as data, so it is not compared.
    internal static bool SeriesMatches(string formula, JsonElement def)
    {
        var match = Regex.Match(Unwrap(formula), @"^SERIES\((.*)\)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) return false;
        var arguments = Arguments(match.Groups[1].Value);
        if (arguments.Count != 4) return false;
        string sheet = def.Str("sheet");
        return SameReference(arguments[1], def.Str("categories"), sheet) &&
            SameReference(arguments[2], def.Str("values"), sheet) &&
            (def.Str("title") is not { } title || SameReference(arguments[0], title, sheet));
    }

    // Whether a compared constant matches a choice: a `number` equal in value, or a `dateValue` (yyyy-MM-dd)
    // written as the exact call `DATEVALUE("yyyy/M/d")`.
    internal static bool ConstantMatches(string value, JsonElement choice)
    {
        value = Unwrap(value);
        if (choice.TryGetProperty("number", out var number)) return double.TryParse(value,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) &&
            parsed == number.GetDouble();
        if (choice.Str("dateValue") is { } date)
        {
            var match = Regex.Match(value, @"^(?:_xlfn\.)?DATEVALUE\(\s*""(\d{4}/\d{1,2}/\d{1,2})""\s*\)$",
                RegexOptions.IgnoreCase);
            return match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyy/M/d",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value2) &&
                value2.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) == date;
        }
        return false;
    }
}
