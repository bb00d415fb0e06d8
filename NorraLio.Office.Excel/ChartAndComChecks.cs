/*
 * Grades an Excel workbook in two ways: ChartSourceCheck reads chart parts from the saved package
 * XML, and ComCheck walks live automation objects by dotted paths and compares what it finds with
 * JSON conditions. In ComCheck, Run sends the definition to Collection or Condition, and these two
 * call each other for nested collections and anyOf. Both reach objects through Eval, which cuts
 * the path with SplitOn, turns each segment into a name and arguments with Parse, and calls each
 * member through Get. A failed condition yields a message string and a passed one yields null; Run
 * turns exceptions into a failed result, except busy COM errors, which it rethrows.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

// 指定シートのグラフ部品を順に見て、系列数・レイアウト・全系列の元データ・項目軸・見出しが
// すべて一致するグラフが 1 つあれば合格。
internal sealed class ChartSourceCheck : XmlCheck
{
    /// <summary>
    /// Returns null on a pass and a message otherwise; each chart of the sheet is tried on its own,
    /// and the first chart that fits ends the search.
    /// </summary>
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet");
        var layout = Req(def, "layout");
        var series = def.GetProperty("series").EnumerateArray().ToList();
        foreach (var chart in xml.Roots("charts:" + sheet))
        {
            // A null formula becomes "". If a workbook defined name is spelled exactly like the
            // formula, the name's value replaces it; otherwise the formula text comes back
            // unchanged.
            string? Resolve(string? formula) =>
                formula == null ? "" :
                xml.Workbook.Descendants(CheckHelpers.M + "definedName").FirstOrDefault(
                    n => (string?)n.Attribute("name") == formula)?.Value ?? formula;

            // Child elements are looked up in the chart root's own namespace, so the lookups
            // follow whatever namespace the part uses.
            var ns = chart.Name.Namespace;
            var all = chart.Descendants(ns + "series").ToList();
            // The series count must match exactly; a chart with an extra or a missing series is
            // skipped.
            if (all.Count != series.Count)
                continue;

            if (all.Any(d => (string?)d.Attribute("layoutId") != layout))
                continue;

            // Each expected series consumes one actual series, so two expected entries cannot
            // match the same one, and order does not matter. For expected A,B and actual B,A, A
            // matches index 1 and is removed, then B matches index 0.
            var rest = all.ToList();
            var ok = true;
            foreach (var want in series)
            {
                // The series is tied to its data element by dataId, and then the value range comes
                // from the numDim of type "val" and the category range from the strDim of type
                // "cat".
                var i = rest.FindIndex(s =>
                {
                    var id = (string?)s.Element(ns + "dataId")?.Attribute("val");
                    var data = chart.Descendants(ns + "data")
                        .FirstOrDefault(d => (string?)d.Attribute("id") == id);
                    var values = Resolve(data?.Elements(ns + "numDim")
                        .FirstOrDefault(d => (string?)d.Attribute("type") == "val")?.Element(ns + "f")?.Value);
                    var cats = Resolve(data?.Elements(ns + "strDim")
                        .FirstOrDefault(d => (string?)d.Attribute("type") == "cat")?.Element(ns + "f")?.Value);
                    var tx = s.Element(ns + "tx")?.Element(ns + "txData");
                    var title = tx?.Element(ns + "v")?.Value;
                    // The title passes when the tx formula names the same reference as the
                    // expected title, or when the cached tx text equals the expected title cell's
                    // value read from the sheet.
                    var resolved = xml.Value(sheet, want.Str("title"));
                    var titleOk = FormulaSyntax.SameReference(Resolve(tx?.Element(ns + "f")?.Value), want.Str("title"), sheet)
                        || (title != null && resolved != null && title == resolved);
                    return titleOk
                        && FormulaSyntax.SameReference(values, want.Str("values"), sheet)
                        && FormulaSyntax.SameReference(cats, Req(def, "categories"), sheet);
                });
                // Matching is greedy, taking the first fitting series; one unmatched expectation
                // rejects the whole chart.
                if (i < 0) { ok = false; break; }
                rest.RemoveAt(i);
            }
            if (ok)
                return null;
        }
        // Also returned when the sheet has no chart parts at all.
        return "グラフの種類、全系列の元データ・項目軸・見出しを確認してください";
    }
}

internal sealed class ComCheck : ICheck<ExcelGradeContext>
{
    /// <summary>
    /// Passed to InvokeMember so that argument and return coercion follow en-US rather than the
    /// machine's culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo ComCulture =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        // The definition takes one of three shapes: a "collection" root, a "conditions" array, or
        // a single condition.
        try
        {
            // 条件は配列で書けます。配列は上から順に見て、最初に成立しなかった理由を返します。
            var ng = def.Str("collection") is { } root
                ? Collection(ctx, root, def)
                : (def.Get("conditions") is { } cs && cs.ValueKind == JsonValueKind.Array)
                    ? cs.EnumerateArray().Select(c => Condition(ctx, null, c)).FirstOrDefault(x => x != null)
                    : Condition(ctx, null, def);
            return ng is null ? ExcelChecks.Ok(label) : ExcelChecks.Ng(label, ng);
        }
        catch (Exception ex)
        {
            // A busy Excel aborts the whole check instead of being graded as a failure.
            ThrowIfBusy(ex);
            return ExcelChecks.Ng(label, "確認できませんでした: " + Inner(ex).Message);
        }
    }

    /// <summary>
    /// InvokeMember wraps exceptions thrown by the called member in TargetInvocationException; one
    /// level is unwrapped so the COM error itself is seen.
    /// </summary>
    static Exception Inner(Exception ex) =>
        ex is System.Reflection.TargetInvocationException t && t.InnerException != null
            ? t.InnerException : ex;

    // Excel が塞がっていたら確認中止
    static void ThrowIfBusy(Exception ex)
    {
        // ExceptionDispatchInfo rethrows the COM exception with its original stack trace.
        if (Inner(ex) is System.Runtime.InteropServices.COMException ce && CheckRegistry<object>.IsBusy(ce))
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ce).Throw();
    }

    /// 集合：where の条件を各要素で見る。
    /// all　　＝ すべての要素が成立で合格
    /// 既定　 ＝ どれか 1 つの要素が成立で合格
    static string? Collection(ExcelGradeContext ctx, string path, JsonElement def, object? baseObj = null)
    {
        object cols;
        try
        {
            // If the collection cannot be reached, the error is logged and the collection's ng, or
            // a default, is returned.
            cols = Eval(ctx, baseObj, path);
        }
        catch (Exception ex)
        {
            ThrowIfBusy(ex);
            var inner = Inner(ex);
            AppPaths.Log($"ComCheck {path}: {inner.GetType().Name} {inner.Message}");
            return def.Str("ng") ?? "対象が見つかりません";
        }
        var count = Convert.ToInt32(Get(cols, "Count"));

        // With no where list every item passes, so the default mode passes on the first item and
        // the all mode passes whenever Count is above zero.
        var where = def.Get("where")?.EnumerateArray().ToList() ?? new List<JsonElement>();
        string? first = null;
        string? firstViolation = null;
        // COM の集合は 1 始まり。App.Watches だけは 0 始まり。
        var start = path == "App.Watches" ? 0 : 1;
        // Running from start to start + count visits count items in either numbering; for Count 2,
        // Watches gets 0 and 1, and other collections get 1 and 2.
        for (var i = start; i < start + count; i++)
        {
            object obj;
            try { obj = Get(cols, "Item", i)!; }
            catch (Exception ex)
            {
                ThrowIfBusy(ex);
                return def.Str("ng") ?? "対象を確認できませんでした";
            }
            // bad holds the first failing where condition on this item; countedViolation is set
            // only when that condition has its own ng.
            string? bad = null, countedViolation = null;
            foreach (var w in where)
            {
                bad = Condition(ctx, obj, w);
                if (bad != null)
                {
                    // ng を持つ条件の不成立だけを違反として控える。
                    if (w.Str("ng") == null) break;
                    countedViolation = bad;
                    break;
                }
            }
            // In the all mode the first failing item ends the check, and the message is the
            // counted violation, then the collection's ng, then the raw reason.
            if (def.Bool("all") is true)
            {
                if (bad != null) return countedViolation ?? def.Str("ng") ?? bad;
            }
            else if (bad is null) return null; // any

            // In the default mode the first raw reason and the first counted violation are kept
            // for the final message.
            first ??= bad;
            firstViolation ??= countedViolation;
        }

        // Reaching here in the all mode with items means every item passed.
        if (count > 0 && def.Bool("all") is true) return null;
        // An empty collection reports emptyNg, then ng. Otherwise a counted violation wins over
        // the collection's ng, which wins over the first raw reason. For example, items failing
        // only with raw reasons under an ng of "X" give "X".
        return count == 0 ? def.Str("emptyNg") ?? def.Str("ng") ?? "対象がありません"
            : firstViolation ?? def.Str("ng") ?? first ?? "対象がありません";
    }

    /// 1 つの判定。失敗なら理由を返す／成功なら null。baseObj は集合の中の 1 個。
    static string? Condition(ExcelGradeContext ctx, object? baseObj, JsonElement c)
    {
        // A nested collection path is evaluated from the current item, not from the root.
        if (c.Str("collection") is { } sub)
            return Collection(ctx, sub, c, baseObj);

        // anyOf passes if any sub-condition passes; the reasons of the failing sub-conditions are
        // dropped.
        if (c.Get("anyOf") is { } any)
            return any.EnumerateArray().Any(a => Condition(ctx, baseObj, a) == null)
                ? null
                : (c.Str("ng") ?? "条件に一致しません");

        // A missing path throws, and Run reports that as a failed check.
        var path = c.Str("path") ?? throw new ArgumentException("path がありません");
        object? v;
        try { v = Eval(ctx, baseObj, path); }
        catch (Exception ex)
        {
            ThrowIfBusy(ex);
            var inner = Inner(ex);
            AppPaths.Log($"ComCheck {path}: {inner.GetType().Name} {inner.Message}");
            // A path that cannot be evaluated counts as absent, so exists:false passes and any
            // other condition fails.
            return c.Bool("exists") == false ? null : (c.Str("ng") ?? Short(path) + " が見つかりません");
        }

        // When exists is given, the comparison keys below are ignored; a reachable object passes
        // exists:true and fails exists:false.
        if (c.Bool("exists") is { } exists)
            return exists ? null : (c.Str("ng") ?? Short(path) + " が残っています");

        // All comparison keys present are combined with AND; a condition with none of them passes.
        bool ok = true;
        if (c.Get("equals") is { } eq)
            ok &= Same(v, eq, c);
        if (c.Str("formulaEquals") is { } formulaEq)
            ok &= CheckHelpers.NormFormula(Text(v)) == CheckHelpers.NormFormula(formulaEq);
        if (c.Get("notEquals") is { } neq)
            ok &= !Same(v, neq, c);
        if (c.Get("in") is { } ins)
            ok &= ins.EnumerateArray().Any(x => Same(v, x, c));
        if (c.Str("contains") is { } contains)
            ok &= Text(v).Contains(contains, StringComparison.OrdinalIgnoreCase);
        // Spaces, full-width spaces and apostrophes are stripped from both sides before the
        // case-insensitive containment test.
        if (c.Get("containsAll") is { } all)
            ok &= all.EnumerateArray().All(x => Norm(Text(v)).Contains(Norm(x.GetString() ?? ""), StringComparison.OrdinalIgnoreCase));
        if (c.Bool("percentFormat") is true)
            ok &= IsPercentFormat(Text(v));
        if (c.Obj("sourceRange") is { } source)
            ok &= FormulaSyntax.SourceRangeMatches(ctx, Text(v), source);
        if (c.Obj("seriesSource") is { } series)
            ok &= FormulaSyntax.SeriesMatches(Text(v), series);
        // The default tolerance is 0.01; a value that is not numeric fails.
        if (c.Get("approx") is { } a)
            ok &= ToDouble(v) is double actual && Math.Abs(actual - a.GetDouble()) <= (c.Get("tolerance")?.GetDouble() ?? 0.01);

        if (!ok)
            AppPaths.Log($"ComCheck {path}: 値 {Text(v)}");
        return ok ? null : (c.Str("ng") ?? Short(path) + " が違います（現在: " + Text(v) + "）");
    }

    /// <summary>
    /// "0.0%;[Red]-0.0%" gives two sections that both hold %, so it is true; "0%;0" is false; an
    /// empty format or "\"%\"0" leaves no % and is false.
    /// </summary>
    internal static bool IsPercentFormat(string format)
    {
        // 引用部・\ エスケープ・_ と * の埋め文字・[色] などを除いて、
        // 先頭 3 セクションすべてに % があればパーセント書式。
        var body = System.Text.RegularExpressions.Regex.Replace(format, "\"[^\"]*\"|\\\\.|_.|\\*.|\\[[^\\]]*\\]", "");
        return body.Split(';').Take(3).All(section => section.Contains('%'));
    }

    /// <summary>
    /// Keeps only the last 60 characters behind an ellipsis, so long paths stay readable in
    /// messages.
    /// </summary>
    static string Short(string path) => path.Length > 60 ? "…" + path[^60..] : path;
    static string Norm(string s) => s.Replace(" ", "").Replace("　", "").Replace("'", "");

    /// <summary>
    /// Numbers compare within "tolerance", default 1e-6. Strings compare ordinally and untrimmed
    /// when "exact" is true, and otherwise trimmed and case-insensitively. A JSON null matches null
    /// or DBNull, and arrays or objects never match.
    /// </summary>
    static bool Same(object? v, JsonElement e, JsonElement c) => e.ValueKind switch
    {
        JsonValueKind.Number => ToDouble(v) is double d && Math.Abs(d - e.GetDouble()) <= (c.Get("tolerance")?.GetDouble() ?? 1e-6),
        JsonValueKind.True => v is bool b && b,
        JsonValueKind.False => v is bool b && !b,
        JsonValueKind.String => c.Bool("exact") == true
            ? string.Equals(Text(v), e.GetString() ?? "", StringComparison.Ordinal)
            : string.Equals(Text(v).Trim(), (e.GetString() ?? "").Trim(), StringComparison.OrdinalIgnoreCase),
        JsonValueKind.Null => v is null or DBNull,
        _ => false,
    };

    /// <summary>
    /// Text goes through an invariant-culture parse, so a string such as "1.5" becomes 1.5, and
    /// unparsable text yields null.
    /// </summary>
    static double? ToDouble(object? v) => v switch
    {
        null or DBNull => null,
        DateTime d => d.ToOADate(), // 正本の日付比較は OLE 値
        bool b => b ? 1.0 : 0.0,
        IConvertible ic => double.TryParse(Convert.ToString(ic, System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null,
    };

    /// <summary>
    /// Dates become yyyy/MM/dd and bools become True or False, so the JSON expectations are written
    /// in those forms.
    /// </summary>
    static string Text(object? v) => v switch
    {
        null or DBNull => "",
        DateTime d => d.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "True" : "False",
        IConvertible ic => Convert.ToString(ic, System.Globalization.CultureInfo.InvariantCulture) ?? "",
        _ => v.ToString() ?? "",
    };

    // ── パス解決（InvokeMember）──
    static readonly Regex Seg = new(@"^(?<name>[A-Za-z_][A-Za-z0-9_]*)(?:\((?<args>.*)\))?$", RegexOptions.Compiled);

    /// <summary>
    /// With baseObj every segment is a member chain on that item; without it the first segment
    /// picks the root. "Sheet('Data').Range('A1').Value" gives Worksheets["Data"], then
    /// Range("A1"), then Value; the Sheet argument must be a quoted name, since it is cast to
    /// string.
    /// </summary>
    static object Eval(ExcelGradeContext ctx, object? baseObj, string path)
    {
        var segs = Split(path);
        object obj;
        if (baseObj != null)
            obj = baseObj; // 集合の中の 1 個から辿る
        else
        {
            var (name, args) = Parse(segs[0]);
            obj = name switch
            {
                "App" => ctx.App,
                "Workbook" => ctx.Workbook,
                "Sheet" => ctx.Workbook.Worksheets[(string)args[0]],
                _ => throw new ArgumentException("パスは App / Workbook / Sheet('…') から始めます: " + path),
            };
        }
        for (var i = baseObj == null ? 1 : 0; i < segs.Count; i++)
        {
            var (name, args) = Parse(segs[i]);
            obj = Get(obj, name, args)!;
        }
        return obj;
    }

    /// <summary>
    /// Both InvokeMethod and GetProperty are allowed, so "Count" and indexed "Item" resolve the
    /// same way.
    /// </summary>
    static object? Get(object obj, string name, params object[] args) =>
        obj.GetType().InvokeMember(name,
            System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
            null, obj, args, ComCulture);

    /// <summary>
    /// Arguments are typed in order: a quoted value becomes a string without its quotes, then int,
    /// double (invariant), true or false, and finally the raw text. "Cells(2, 3)" gives Cells with
    /// [2, 3].
    /// </summary>
    static (string Name, object[] Args) Parse(string seg)
    {
        var m = Seg.Match(seg.Trim());
        if (!m.Success) throw new ArgumentException("パスの書き方が違います: " + seg);
        var args = new List<object>();
        var a = m.Groups["args"].Value;
        if (m.Groups["args"].Success && a.Trim().Length > 0)
            foreach (var x in SplitArgs(a))
            {
                var t = x.Trim();
                if (t.StartsWith("'") && t.EndsWith("'") && t.Length >= 2) args.Add(t[1..^1]);
                else if (int.TryParse(t, out var n)) args.Add(n);
                else if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dbl)) args.Add(dbl);
                else if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) args.Add(true);
                else if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) args.Add(false);
                else args.Add(t);
            }
        return (m.Groups["name"].Value, args.ToArray());
    }

    // 括弧内・引用内の区切り文字では切らない。
    static List<string> Split(string path) => SplitOn(path, '.');
    static List<string> SplitArgs(string args) => SplitOn(args, ',');

    /// <summary>
    /// Each apostrophe toggles the quote state, parentheses count only outside quotes, and the
    /// separator splits only at depth 0 outside quotes. "Sheet('a.b').Range('A1')" splits into
    /// "Sheet('a.b')" and "Range('A1')"; empty input yields one empty piece.
    /// </summary>
    static List<string> SplitOn(string s, char sep)
    {
        var r = new List<string>();
        var depth = 0;
        var inQuote = false;
        var cur = new System.Text.StringBuilder();
        foreach (var ch in s)
        {
            if (ch == '\'') inQuote = !inQuote;
            else if (!inQuote && ch == '(') depth++;
            else if (!inQuote && ch == ')') depth--;
            if (ch == sep && depth == 0 && !inQuote) { r.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        r.Add(cur.ToString());
        return r;
    }
}
