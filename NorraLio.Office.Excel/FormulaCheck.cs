/*
 * Checks spreadsheet formulas against a JSON rule. Check reads each cell in the rule's range from
 * the workbook XML, runs each configured rule in turn, and returns a message for the first
 * failure; if all pass, it hands off to Values.Compare. Functions collects the called function
 * names with the Fn regex. HasReference matches references as text after normalising both sides.
 * DateSumMatches and NeutralEquivalent compare whole formula shapes. Some rules run on every cell
 * of the range, others only on its first cell, and everyCell also accepts cells covered by an
 * array formula's spill range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

sealed class FormulaCheck : XmlCheck {
    /// <summary>
    /// The lookbehind stops a match from starting inside a longer name. In "_xlfn.STDEV.S(" the
    /// optional prefix is consumed and "STDEV.S" is captured; a match starting at "xlfn" is blocked
    /// because "_" precedes it.
    /// </summary>
    static readonly Regex Fn = new(
        @"(?<![A-Za-z0-9_\.\]])(?:_xlfn\.)?(?:_xlws\.)?([A-Za-z][A-Za-z0-9\.]*)\s*\(",
        RegexOptions.Compiled);

    /// <summary>
    /// dateSum の数式が、今日を基準にした日付条件で金額を合計しているかどうかを見る。
    /// 判定する形は SUMIF / SUMIFS と SUMPRODUCT / SUM(FILTER) / SUM(IF) で、
    /// 同じ条件で書かれていれば通る。
    /// </summary>
    internal static bool DateSumMatches(string formula, JsonElement def, string sheet = null) {
        // Normalises a formula or rule text the same way on both sides. It drops "$" and, when a
        // sheet is given, removes that sheet's own prefix, so "Sheet1!B2" compares equal to "B2".
        // The lookbehind keeps "MySheet1!" from losing its tail.
        string Bare(string s) {
            s = FormulaSyntax.Unwrap(s);
            var n = CheckHelpers.NormFormula(s).Replace("$", "");
            if (sheet != null)
                n = Regex.Replace(n, $@"(?<![A-Z0-9_.\p{{L}}]){Regex.Escape(CheckHelpers.NormFormula(sheet))}!", "");
            return n;
        }
        // Strips outer parentheses only while they enclose the whole string. "((A1>B1))" becomes
        // "A1>B1". "(A1)*(B1)" stays unchanged because the depth returns to 0 before the last
        // character.
        string Unbracket(string s) {
            while (s.StartsWith('(') && s.EndsWith(')')) {
                int depth = 0; bool whole = true;
                for (int k = 0; k < s.Length - 1; k++) {
                    if (s[k] == '(') depth++;
                    if (s[k] == ')') depth--;
                    if (depth == 0) { whole = false; break; }
                }
                if (!whole) break;
                s = s[1..^1];
            }
            return s;
        }
        // Square brackets also raise the depth, so the commas inside a structured reference do not
        // split it.
        List<string> Split(string s, char separator) { // 括弧の中のカンマは数えない
            var list = new List<string>();
            int depth = 0, start = 0;
            for (int k = 0; k < s.Length; k++) {
                if (s[k] == '(' || s[k] == '[') depth++;
                if (s[k] == ')' || s[k] == ']') depth--;
                if (s[k] == separator && depth == 0) { list.Add(s[start..k]); start = k + 1; }
            }
            list.Add(s[start..]);
            return list;
        }
        // The _XLFN./_XLWS. prefixes are removed so that "SUMPRODUCT(" and "SUM(FILTER(" can be
        // found by plain prefix tests.
        var f = Bare(formula).Replace("_XLFN.", "").Replace("_XLWS.", "");
        // Only these two criteria enable the SUMPRODUCT/FILTER/IF forms. Any other criteria, or a
        // null comparison, goes straight to the SUMIF/SUMIFS check below.
        var comparison = Bare(def.GetProperty("criteria").GetString()) == "\">=\"&TODAY()" ? ">="
            : Bare(def.GetProperty("criteria").GetString()) == "\"<\"&TODAY()" ? "<" : null;
        if (comparison != null) {
            foreach (var date in def.GetProperty("dates").EnumerateArray()) {
                foreach (var amount in def.GetProperty("amounts").EnumerateArray()) {
                    var d = Bare(date.GetString());
                    var m = Bare(amount.GetString());
                    // This is the operator used when TODAY() is written on the left. "D>=TODAY()"
                    // is equivalent to "TODAY()<=D", and "D<TODAY()" is equivalent to "TODAY()>D".
                    var reverse = comparison == ">=" ? "<=" : ">";
                    bool Condition(string s) =>
                        Unbracket(s) == d + comparison + "TODAY()" || Unbracket(s) == "TODAY()" + reverse + d;
                    bool Match(string s, bool comma) {
                        var negated = s.StartsWith("--");
                        if (negated) s = s[2..];
                        // Match needs the condition in its own outer brackets (Unbracket(s) != s). When
                        // the SUMPRODUCT arguments are comma-separated, the condition must also
                        // carry a leading -- so it turns into numbers.
                        return (!comma || negated) && s.StartsWith('(') && Unbracket(s) != s && Condition(s);
                    }
                    // Traced example: SUMPRODUCT((A2:A9>=TODAY())*B2:B9) has one comma part, so
                    // the text is split on "*". That gives "(A2:A9>=TODAY())" and "B2:B9", and the
                    // match succeeds with the amount on either side.
                    // SUMPRODUCT(--(A2:A9>=TODAY()),B2:B9) has two comma parts, so the condition
                    // needs "--".
                    if (f.StartsWith("SUMPRODUCT(") && f.EndsWith(')')) {
                        var inner = f[11..^1];
                        var parts = Split(inner, ',');
                        var comma = parts.Count == 2;
                        // With three or more factors, parts.Count is not 2 and this form fails.
                        if (parts.Count == 1) parts = Split(Unbracket(inner), '*');
                        if (parts.Count == 2 && ((Unbracket(parts[0]) == m && Match(parts[1], comma))
                            || (Match(parts[0], comma) && Unbracket(parts[1]) == m))) return true;
                    }
                    // The offsets 11 and ^2 cut "SUM(FILTER(" and "))". An optional third argument
                    // is accepted only when it is 0, and the amount must match exactly without
                    // unbracketing.
                    if (f.StartsWith("SUM(FILTER(") && f.EndsWith("))")) {
                        var parts = Split(f[11..^2], ',');
                        if ((parts.Count == 2 || (parts.Count == 3 && parts[2] == "0"))
                            && parts[0] == m && Condition(parts[1])) return true;
                    }
                    // Only SUM(IF(condition,amount,0)) is accepted, with the arguments in that
                    // order.
                    if (f.StartsWith("SUM(IF(") && f.EndsWith("))")) {
                        var parts = Split(f[7..^2], ',');
                        if (parts.Count == 3 && Condition(parts[0]) && parts[1] == m && parts[2] == "0")
                            return true;
                    }
                }
            }
        }
        // Bare is applied here without removing _XLFN., so the formula must start directly with
        // SUMIF or SUMIFS.
        var match = Regex.Match(Bare(formula), @"^(SUMIF|SUMIFS)\((.*)\)$");
        if (!match.Success) return false;
        var args = new List<string>();
        int depth = 0, start = 0;
        bool quote = false;
        string c = match.Groups[2].Value;
        // Quotes are toggled before the depth is counted, so a comma or bracket inside a criteria
        // string such as ">="&TODAY() never splits the arguments.
        for (int i = 0; i < c.Length; i++) {
            var ch = c[i];
            if (ch == '"') quote = !quote;
            if (quote) continue; // 文字列の中のカンマは区切りではない
            if (ch == '(' || ch == '[') depth++;
            if (ch == ')' || ch == ']') depth--;
            if (ch == ',' && depth == 0) { args.Add(c[start..i]); start = i + 1; }
        }
        args.Add(c[start..]);
        if (args.Count != 3) return false;
        // SUMIF is (range, criteria, sum_range) and SUMIFS is (sum_range, criteria_range,
        // criteria). The indices pick the dates, amounts and criteria from whichever order
        // applies. Any criteria text equal to the rule's criteria passes, not only the two TODAY()
        // forms.
        var sumIf = match.Groups[1].Value == "SUMIF";
        bool Has(string key, string arg) =>
            def.GetProperty(key).EnumerateArray().Any(v => Bare(v.GetString()) == arg);
        return Has("dates", args[sumIf ? 0 : 1]) && Has("amounts", args[sumIf ? 2 : 0])
            && args[sumIf ? 1 : 2] == Bare(def.GetProperty("criteria").GetString());
    }

    /// <summary>
    /// Quoted text is blanked first, so "SUM(" inside a string literal is not counted. Names are
    /// upper-cased into a set, so a repeated call counts once.
    /// </summary>
    public static HashSet<string> Functions(string formula) {
        var s = Regex.Replace(formula, "\"[^\"]*\"", "\"\"");
        return Fn.Matches(s).Select(m => m.Groups[1].Value.ToUpperInvariant())
            .Where(n => n != "_XLFN" && n != "_XLWS" && n != "TRUE" && n != "FALSE").ToHashSet();
    }

    /// <summary>
    /// Matches a single cell or number in parentheses that is not directly after a name or "]", so
    /// it is not a function's argument list. "(A1)+(2)" becomes "A1+2", while "ABS(A1)" is left
    /// alone.
    /// </summary>
    static readonly Regex Atom = new(
        @"(?<![A-Z0-9_.\p{L}\]])\(([A-Z]{1,3}[0-9]+|[0-9]+(?:\.[0-9]+)?)\)");
    /// <summary>
    /// Each pass removes one layer: "((A1))" becomes "(A1)" and then "A1". The loop is capped at 10
    /// passes.
    /// </summary>
    internal static string UnwrapAtoms(string s) {
        for (int i = 0; i < 10; i++) {
            var r = Atom.Replace(s, "$1");
            if (r == s) break;
            s = r;
        }
        return s;
    }

    internal static bool HasReference(string formula, string reference, string sheet = null) {
        // Rewrites the structured-reference forms into one shape. "[[#THISROW],[Price]]" and
        // "[@[Price]]" both become "[@Price]", and "_XLPM." is removed so that LET names compare
        // bare.
        string Normalize(string s) {
            return UnwrapAtoms(CheckHelpers.NormFormula(s).Replace("$", "")
                .Replace("_XLPM.", "")
                .Replace("[[#THISROW],[", "[@").Replace("[[#DATA],[", "[")
                .Replace("[@[", "[@").Replace("]]", "]"));
        }
        // String literals, including doubled quotes, are emptied so that text inside them never
        // counts as a reference.
        var f = Normalize(Regex.Replace(formula, "\"(?:[^\"]|\"\")*\"", "\"\""));
        var target = Normalize(reference);
        // The current sheet's prefix is removed from both the formula and the target. A reference
        // to another sheet keeps its "Other!" prefix, and the lookbehind below then rejects it.
        if (sheet != null) {
            var key = $@"(?<![A-Z0-9_.\p{{L}}]){Regex.Escape(Normalize(sheet))}!";
            f = Regex.Replace(f, key, "");
            target = Regex.Replace(target, key, "");
        }
        const string name = @"A-Z0-9_.\p{L}";
        // "cell" and "unquoted" are exclusive: B2 is a cell, while Sales is a plain name.
        bool cell = Regex.IsMatch(target, @"^[A-Z]{1,3}[1-9]\d*(?::[A-Z]{1,3}[1-9]\d*)?$");
        bool unquoted = Regex.IsMatch(target, @"^[\p{L}_][\p{L}\p{N}_.]*$") && !cell;
        // For a cell-like target, "!" is added to the forbidden preceding characters, so "B2" does
        // not match "Other!B2". For a plain name, "!", "[" and "]" may not follow, so "Sales" does
        // not match "Sales!A1" or "Sales[Col]". Example: "A1" is not found in "A10+1" because "0"
        // follows it.
        bool sheetLike = Regex.IsMatch(target, @"^[A-Z]{1,3}[1-9]\d*(?:$|[^A-Z0-9_])");
        string before = name + (sheetLike ? "!" : "");
        string after = name + (unquoted ? @"!\[\]" : "");
        // A target starting with "[" has no lookbehind, so "[@Price]" still matches inside
        // "Table1[@Price]".
        var pattern = (target.StartsWith('[') ? "" : $"(?<![{before}])")
            + "(?:" + Regex.Escape(target) + $")(?![{after}])";
        return Regex.IsMatch(f, pattern);
    }

    /// <summary>
    /// Example: "(NOW()+0)" first loses its outer parentheses and then "+0", giving "NOW()". This
    /// equals the expected "NOW()". The reduction stops after 20 passes or when a pass changes
    /// nothing.
    /// </summary>
    internal static bool NeutralEquivalent(string formula, string expected) {
        string Reduce(string s) {
            s = CheckHelpers.NormFormula(s);
            // 結果を変えない囲み括弧と、足し算・掛け算の 0 や 1 を消す
            for (int i = 0; i < 20; i++) {
                var before = s;
                if (s.StartsWith('(') && s.EndsWith(')')) {
                    int depth = 0; bool whole = true;
                    for (int k = 0; k < s.Length - 1; k++) {
                        if (s[k] == '(') depth++;
                        if (s[k] == ')') depth--;
                        if (depth == 0) { whole = false; break; }
                    }
                    if (whole) s = s[1..^1];
                }
                if (s.EndsWith("+0") || s.EndsWith("-0") || s.EndsWith("*1") || s.EndsWith("/1"))
                    s = s[..^2];
                if (s.StartsWith("0+") || s.StartsWith("1*")) s = s[2..];
                if (before == s) break;
            }
            return s;
        }
        return Reduce(formula) == Reduce(expected);
    }

    /// <summary>
    /// Rules absent from def are skipped. Each failure returns a message naming the cell. When
    /// every formula rule passes, the result of Values.Compare is returned.
    /// </summary>
    protected override string Check(XlsxXml xml, JsonElement def) {
        var sheet = Req(def, "sheet");
        CheckHelpers.Sheet(xml, sheet);
        var need = JsonExt.Get(def, "functions")?.EnumerateArray()
            .Select(v => v.GetString().ToUpperInvariant()).ToList() ?? [];
        var anyOf = JsonExt.Get(def, "anyOf")?.EnumerateArray()
            .Select(v => v.GetString().ToUpperInvariant()).ToList();
        var only = JsonExt.Get(def, "only")?.EnumerateArray()
            .Select(v => v.GetString().ToUpperInvariant()).ToHashSet();
        var needsReference = JsonExt.Get(def, "references")?.EnumerateArray()
            .Select(v => v.GetString()).ToList() ?? [];
        var formula = JsonExt.Str(def, "formula");
        bool first = true;
        foreach (var addr in CellRect.Parse(Req(def, "cells")).Cells()) {
            var f = xml.Formula(sheet, addr);
            if (f == null) return $"{addr} に数式が入っていません";
            // t="e" marks a cell whose cached result is an error, and the message shows that
            // stored value.
            if ((string)xml.Cell(sheet, addr)?.Attribute("t") == "e")
                return $"{addr} の数式がエラーになっています（{xml.Value(sheet, addr)}）";
            var actual = Functions(f);
            // XLOOKUP's fourth argument is the value used when nothing is found. It may be left
            // empty or set to NA(); any other value fails.
            if (JsonExt.Bool(def, "noLookupFallback") == true && FormulaSyntax.Calls(f).Any(call =>
                    call.NameUpper == "XLOOKUP" && call.Args.Count > 3 && call.Args[3].Length > 0
                    && CheckHelpers.NormFormula(call.Args[3]) != "NA()"))
                return $"{addr} の「見つからない場合」に指示のない値が設定されています";
            if (JsonExt.Bool(def, "exactLookup") == true && !FormulaSyntax.ExactLookups(f))
                return $"{addr} の検索・照合方法を完全一致にしてください";
            // If LET is used, the name must appear. The binding must assign the given reference,
            // and the body must use the name rather than the reference itself.
            if (JsonExt.Obj(def, "letBinding") is { } letDef) {
                var name = JsonExt.Str(letDef, "name");
                var source = JsonExt.Str(letDef, "reference");
                if (actual.Contains("LET") && !HasReference(f, name, sheet)) return $"{addr} の LET で「{name}」という名前を付けていません";
                if (!FormulaSyntax.LetBindingMatches(f, name, source, sheet)) return $"{addr} の LET で {name} に割り当てるセルが違います";
                var body = FormulaSyntax.LetBody(f);
                if (HasReference(body, source, sheet)) return $"{addr} の LET の計算式が {source} を直接参照しています（{name} に置き換えてください）";
                if (!HasReference(body, name, sheet)) return $"{addr} の LET の計算式で {name} を使っていません";
            }
            if (JsonExt.Bool(def, "singleFunction") == true && actual.Count != 1)
                return $"{addr} の関数は1種類だけにしてください";
            // Unlike actual, which holds distinct names, Fn.Matches counts every call.
            // SUM(A1)+SUM(B1) counts 2 here but gives one name in actual.
            if (JsonExt.Get(def, "functionCount") is { } functionCount
                && Fn.Matches(Regex.Replace(f, "\"[^\"]*\"", "\"\"")).Count != functionCount.GetInt32())
                return $"{addr} は元の数式に関数を1つだけ追加してください";
            if (JsonExt.Bool(def, "noNestedFunctions") == true
                && Fn.Matches(Regex.Replace(f, "\"[^\"]*\"", "\"\"")).Count != 1)
                return $"{addr} の関数はネストしないでください";
            if (need.FirstOrDefault(n => !actual.Contains(n)) is { } missingFunction)
                return $"{addr} の数式に {missingFunction} 関数が使われていません";
            if (anyOf != null && !anyOf.Any(actual.Contains))
                return $"{addr} の数式に {string.Join("・", anyOf)} のどれも使われていません";
            if (only != null && actual.FirstOrDefault(u => !only.Contains(u)) is { } extra)
                return $"{addr} の数式に指定以外の関数（{extra}）が使われています";
            // Each inner array lists alternatives, and at least one must be present. For cell D5,
            // "B{row}" becomes "B5" and "{col}5" becomes "D5".
            if (JsonExt.Get(def, "rowReferences") is { } rowReferences) {
                var rect = CellRect.Parse(addr);
                if (rowReferences.EnumerateArray().Any(alternatives
                        => !alternatives.EnumerateArray().Any(reference => HasReference(f,
                            reference.GetString()
                                .Replace("{row}", rect.R1.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                .Replace("{col}", CellRect.ColName(rect.C1)), sheet))))
                    return $"{addr} の数式に必要な参照がありません";
            }
            if (JsonExt.Get(def, "andConditions") is { } requirements
                && !FormulaSyntax.AndConditionsMatch(f, requirements, addr, sheet, xml))
                return $"{addr} の{JsonExt.Str(def, "andConditionsNg") ?? "AND の比較条件が違います"}";
            if (JsonExt.Str(def, "formulaPattern") is { } pattern
                && !Regex.IsMatch(CheckHelpers.NormFormula(f).Replace("$", ""), pattern))
                return $"{addr} の{JsonExt.Str(def, "formulaPatternNg") ?? "数式の書き方が違います"}";
            // The rules below are checked against the first cell of the range only. Later cells,
            // whose references may be shifted copies, are not held to these rules.
            if (first) {
                first = false;
                if (JsonExt.Get(def, "referenceGroups") is { } groups
                    && groups.EnumerateArray().Any(group => !group.EnumerateArray().Any(reference =>
                        HasReference(f, reference.GetString(), sheet))))
                    return $"{addr} の参照範囲・条件が違います";
                if (JsonExt.Str(def, "equivalentFormula") is { } equivalent
                    && !NeutralEquivalent(f, equivalent))
                    return $"{addr} の数式が現在の日時を表していません";
                if (needsReference.FirstOrDefault(name => !HasReference(f, name, sheet)) is { } missing)
                    return $"{addr} の数式で {missing} を参照していません";
                if (JsonExt.Get(def, "referencesAnyOf") is { } acceptedReferences
                    && acceptedReferences.EnumerateArray().Any(alternatives
                        => !alternatives.EnumerateArray().Any(reference => HasReference(f, reference.GetString(), sheet))))
                    return $"{addr} の数式に必要なセル参照がありません";
                if (JsonExt.Obj(def, "dateSum") is { } dateSum && !DateSumMatches(f, dateSum, sheet)) return $"{addr} の日付条件・合計範囲が違います";
                // Compared after NormFormula only, so "$" signs still count here.
                if (formula != null && CheckHelpers.NormFormula(formula) != CheckHelpers.NormFormula(f))
                    return $"{addr} の数式が違います（現在: ={f}）";
            }
        }
        // Collects array formulas that have a ref range and text. A cell inside such a spill range
        // has no formula of its own, so it is credited with the functions of the array formula.
        if (JsonExt.Str(def, "everyCell") is { } every) {
            var spills = CheckHelpers.Sheet(xml, sheet).Descendants(CheckHelpers.M + "f")
                .Where(f => (string)f.Attribute("t") == "array" && f.Attribute("ref") != null && f.Value.Length > 0)
                .Select(f => (range: CellRect.Parse((string)f.Attribute("ref")), fns: Functions(f.Value)))
                .ToList();
            foreach (var addr in CellRect.Parse(every).Cells()) {
                var cell = CellRect.Parse(addr);
                // With an empty need list, All is true, so any spill-covered cell or any non-empty
                // formula passes. A cell that has neither still fails.
                if (spills.Any(s => s.range.Contains(cell) && need.All(s.fns.Contains))) continue;
                var f = xml.Formula(sheet, addr);
                if (!string.IsNullOrEmpty(f) && need.All(Functions(f).Contains)) continue;
                return $"{addr} が {string.Join("・", need)} 関数で求めた値になっていません";
            }
        }
        return Values.Compare(xml, sheet, def);
    }
}
