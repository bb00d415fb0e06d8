/*
 * Checks a sheet's conditional-formatting rules against a JSON definition and returns a Japanese
 * explanation of the first mismatch, or null when the definition is met. Rules reads both the
 * main-namespace and the x14 extension rules into one record shape, each with its parsed ranges,
 * formulas and differential format. Check narrows these in stages (type, overlap with the target,
 * condition via ConditionMismatch, format via DxfCheck.Compare), then applies the optional
 * conflict and duplicate checks before a final coverage test. Plain, Close and TopLevelArgs
 * normalise formulas so that wrapper parentheses or IF(…,TRUE,FALSE) do not count as differences.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Excel;

/// <summary>セル範囲の条件付き書式のルールを確認する。数式の値は再計算しない。</summary>
internal sealed class CfRuleCheck : XmlCheck
{
    /// <summary>
    /// El is the cfRule element itself, used for attribute lookups and, in the conflict check, for
    /// identity by reference; Dxf is null when no format resolves.
    /// </summary>
    internal sealed record Rule(List<CellRect> Rects, string Sqref, XElement El, List<string> Formulas, XElement? Dxf);

    /// <summary>条件付き書式のルール一式（新形式・旧形式）。</summary>
    internal static List<Rule> Rules(XlsxXml xml, XElement root)
    {
        List<Rule> rules = [];
        XNamespace m = CheckHelpers.M, x14 = CheckHelpers.X14, xm = CheckHelpers.XM;
        foreach (XElement cf in root.Elements(m + "conditionalFormatting"))
        {
            string sqref = (string?)cf.Attribute("sqref") ?? "";
            foreach (XElement r in cf.Elements(m + "cfRule"))
            {
                int? id = (int?)r.Attribute("dxfId");
                // dxfId indexes the workbook's shared differential formats; an absent id, or one
                // at or past the end of Dxfs, gives a null Dxf.
                XElement? dxf = id is { } i && i < xml.Dxfs.Count ? xml.Dxfs[i] : null;
                rules.Add(new(CellRect.ParseMany(sqref), sqref, r, [.. r.Elements(m + "formula").Select(f => f.Value)], dxf));
            }
        }
        // 拡張形式（x14）のルールも同じ形で集める
        foreach (XElement cf in root.Descendants(x14 + "conditionalFormatting"))
        {
            // Extension rules keep their range in an xm:sqref child and their format inline as
            // x14:dxf instead of a dxfId; a missing sqref becomes an empty string.
            string sqref = cf.Element(xm + "sqref")?.Value ?? "";
            foreach (XElement r in cf.Elements(x14 + "cfRule"))
                rules.Add(new(CellRect.ParseMany(sqref), sqref, r, [.. r.Elements(xm + "f").Select(f => f.Value)], r.Element(x14 + "dxf")));
        }
        return rules;
    }

    /// <summary>
    /// Each stage returns at its first failure, so the message names the earliest failing stage.
    /// With rejectConflicts, any rule overlapping the target that is not one of the correct rules
    /// fails the check if it has the same type or stopIfTrue="1". Both Rules calls read the same
    /// ws, so ReferenceEquals on El matches them.
    /// </summary>
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        XElement ws = CheckHelpers.Sheet(xml, sheet);
        CellRect covers = CheckRanges.Target(xml, def, "covers");
        string type = Req(def, "cfType");

        // 同じ種類のルール
        var candidates = Rules(xml, ws).Where(r => (string?)r.El.Attribute("type") == type).ToList();
        if (candidates.Count == 0) return "該当する条件付き書式のルールがありません";
        // With exactRange, every area of the rule must also lie inside the target: a rule on
        // A1:A20 against target A1:A10 passes without it but fails with it.
        var touching = candidates.Where(r => r.Rects.Any(area => CheckRanges.Overlaps(area, covers))
            && (def.Bool("exactRange") != true || r.Rects.All(covers.Contains))).ToList();
        if (touching.Count == 0)
            return $"ルールの適用先が違います（現在: {string.Join(", ", candidates.Select(c => c.Sqref))}）";
        // Best fits come first, so touching[0] is the closest candidate when no condition matches.
        touching = [.. touching.OrderBy(r => Fit(r.Rects, covers))];
        // 条件が一致するルール（なければ一番近いものの違いを返す）
        var same = touching.Where(r => ConditionMismatch(r, def, covers) is null).ToList();
        if (same.Count == 0) return ConditionMismatch(touching[0], def, covers);
        // 書式も一致しているか
        var correct = same.Where(r => def.Obj("format") is not { } fmt || DxfCheck.Compare(r.Dxf, fmt) is null).ToList();

        // 同じセルに、別のルールが上書きしていないか
        if (def.Bool("rejectConflicts") == true &&
            Rules(xml, ws).Any(r => r.Rects.Any(area => CheckRanges.Overlaps(area, covers))
                && (!correct.Any(c => ReferenceEquals(c.El, r.El)) // 正解のルール以外に
                  && ((string?)r.El.Attribute("type") == type || (string?)r.El.Attribute("stopIfTrue") == "1"))))
            return "対象範囲に、指定と異なる条件・書式のルールが残っています（ルールの管理を確認してください）";

        // 同じ条件のルールは1つだけで済む
        if (def.Bool("single") == true && same.Count > 1)
            return $"同じ条件のルールが{same.Count}つあります（新しく追加するのではなく、元のルールを変更してください）";

        // 書式の合うルールがないときは、その書式の違いを説明にする
        string? formatNg() => correct.Count == 0 && def.Obj("format") is { } fmt
            ? same.Select(r => DxfCheck.Compare(r.Dxf, fmt)).First(x => x != null) : null;

        // 指定セルのスポットチェックではなく、まとめて1つのルールで管理する形を見る
        if (type is not ("expression" or "cellIs"))
        {
            // Other rule types need one correct rule that covers the whole target on its own.
            // formatNg is non-null only when no rule in same matched the format, and then it
            // reports the first format difference found.
            return correct.Any(r => CellRect.Covers(r.Rects, covers)) ? null : formatNg() ?? "範囲全体をまとめて判定するルールにしてください";
        }
        // 数式・値のルールは、合わせて対象のすべてのセルを覆っていればよい
        return CellRect.Covers([.. correct.SelectMany(r => r.Rects)], covers) ? null
            : formatNg() ?? $"対象のすべてのセルに指定の条件・書式が設定されていません";
    }

    /// <summary>0 = 対象とぴったり同じ、1 = 対象を覆うがはみ出す、2 = 対象の一部だけ、3 = はみ出しつつ一部だけ。</summary>
    private static int Fit(List<CellRect> rects, CellRect covers)
    {
        // For target A1:A10, a rule on A1:A20 gives within false and exact true, so 1; a rule on
        // A1:A5 gives within true and exact false, so 2.
        bool within = rects.All(covers.Contains), exact = CellRect.Covers(rects, covers);
        return within && exact ? 0 : exact ? 1 : within ? 2 : 3;
    }

    /// <summary>条件（演算子・数式・上位/下位・％・順位）がすべて指定どおりなら null、違えば説明。</summary>
    private static string? ConditionMismatch(Rule r, JsonElement def, CellRect target)
    {
        XElement ele = r.El;
        // Only keys present in def are checked; an absent key accepts any value.
        if (def.Str("operator") is { } op && op != (string?)ele.Attribute("operator"))
            return "条件（" + ((string?)ele.Attribute("operator") ?? "なし") + "）が違います";
        if (def.Str("formula") != null || def.Get("formulaAnyOf") is not null)
        {
            // Only the first formula is compared; a rule without one compares as empty. It is then
            // shifted back by the offset between the target's top-left and the rule's first area:
            // a rule starting at column 3, row 5 against a target at column 1, row 1 shifts by -2
            // columns and -4 rows.
            string actual = r.Formulas.Count > 0 ? r.Formulas[0] : "";
            // 指定と対象の範囲の左上の差だけ戻してから比べる（相対参照の書き方だけ違っても同じ数式とみなす）
            if (r.Rects.Count > 0) actual = XlsxXml.TranslateFormula(actual, target.C1 - r.Rects[0].C1, target.R1 - r.Rects[0].R1);
            // Only expression rules may have an IF(…,TRUE,FALSE) wrapper stripped; for other types
            // the formula is kept as written.
            bool predicate = (string?)ele.Attribute("type") == "expression";
            // Both sides are normalised the same way; ignoreDollar makes $A$1 and A1 compare
            // equal.
            string norm(string x) => Plain(def.Bool("ignoreDollar") == true ? CheckHelpers.NormFormula(x).Replace("$", "") : CheckHelpers.NormFormula(x), predicate);
            // formulaAnyOf takes precedence over formula when both are given.
            List<string> wanted = def.Get("formulaAnyOf") is { } arr
                ? [.. arr.EnumerateArray().Select(v => v.GetString()!)] : [def.Str("formula")!];
            if (!wanted.Any(f => norm(f) == norm(actual))) return $"条件の値・数式が違います（現在: {actual}）";
        }
        // A missing bottom or percent attribute counts as false.
        if (def.Bool("bottom") is { } bo && bo != CheckHelpers.Bool(ele, "bottom", false))
            return bo ? "下位ではなく上位のルールです" : "上位ではなく下位のルールです";
        if (def.Bool("percent") is { } pe && pe != CheckHelpers.Bool(ele, "percent", false)) return "％指定かどうかが違います";
        // A missing rank attribute counts as 10.
        if (def.Get("rank") is { } rk && rk.GetInt32() != ((int?)ele.Attribute("rank") ?? 10))
            return $"順位（{(int?)ele.Attribute("rank")}）が違います";
        return null;
    }

    /// <summary>外側の括弧と、IF(…,TRUE,FALSE) の包みをはずす。</summary>
    internal static string Plain(string f, bool allowBooleanWrapper = true)
    {
        // Layers are stripped repeatedly: "IF((A1>5),TRUE,FALSE)" becomes "(A1>5)" and then
        // "A1>5".
        while (true)
        {
            // The matching close must be the last character, so "(A1)+(B1)" is left alone (Close
            // returns 3, not 8).
            if (f.Length >= 2 && f[0] == '(' && Close(f, 0) == f.Length - 1) { f = f[1..^1]; continue; }
            if (allowBooleanWrapper && f.StartsWith("IF(") && Close(f, 2) == f.Length - 1)
            {
                List<string> a = TopLevelArgs(f[3..^1]);
                // The arguments must be exactly "TRUE" and "FALSE"; any other shape leaves the
                // wrapper in place.
                if (a.Count != 3 || a[1] != "TRUE" || a[2] != "FALSE") break;
                f = a[0]; continue;
            }
            break;
        }
        return f;
    }

    /// <summary>開き括弧に対応する閉じ括弧の位置（引用符の中は数えない）。なければ -1。</summary>
    private static int Close(string f, int open)
    {
        int depth = 0; bool quote = false;
        for (int k = open; k < f.Length; k++)
        {
            // A doubled quote inside a string literal toggles twice, so the scan stays inside the
            // literal; parentheses inside quotes are ignored.
            if (f[k] == '"') quote = !quote;
            if (quote) continue;
            if (f[k] == '(') depth++;
            else if (f[k] == ')' && --depth == 0) return k;
        }
        // -1 never equals f.Length - 1 for the inputs Plain passes, so unbalanced text is not
        // stripped.
        return -1;
    }

    /// <summary>
    /// Splits on commas at depth 0 outside quotes: "A1,TRUE,FALSE" gives three parts, and an empty
    /// string gives one empty part.
    /// </summary>
    private static List<string> TopLevelArgs(string s)
    {
        List<string> a = [];
        int depth = 0, start = 0; bool quote = false;
        for (int k = 0; k < s.Length; k++)
        {
            if (s[k] == '"') quote = !quote;
            if (quote) continue;
            if (s[k] == '(') depth++;
            else if (s[k] == ')') depth--;
            else if (s[k] == ',' && depth == 0) { a.Add(s[start..k]); start = k + 1; }
        }
        // The text after the last top-level comma is always added as the final argument.
        a.Add(s[start..]);
        return a;
    }
}
