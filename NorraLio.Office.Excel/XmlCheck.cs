/*
 * Grading checks that compare a saved workbook's XML with a JSON definition. CheckHelpers supplies
 * the lenient normalizations used to compare text, formulas and number formats. Anchor finds the
 * row where a label actually sits and moves the row numbers of references inside the definition by
 * the same amount. XmlCheck.Run applies that anchor, calls a subclass's Check, and turns either
 * the returned message or a thrown CheckFailed into an NG result. CellValuesCheck can first reject
 * cells that hold formulas, then leaves the value comparison to Values.Compare.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

internal static class CheckHelpers
{
    public static XNamespace M => XlsxXml.M;
    public static XNamespace X14 => XlsxXml.X14;
    public static XNamespace XM => XlsxXml.XM;
    /// <summary>XlsxXml.Roots の種類：シートのピボットテーブル。</summary>
    public const string Pivots = "pivots";

    /// <summary>値・文字列系の課題の甘さ：NFKC正規化・全空白除去・末尾の句点除去。</summary>
    public static string Norm(string s) => (s ?? "")
        .Normalize(System.Text.NormalizationForm.FormKC)
        .Replace('〜', '~') // U+301C の字形ゆれ
        .KeepChars(c => !char.IsWhiteSpace(c))
        .TrimEnd('。', '.', '｡');

    /// <summary>
    /// Keeps only the characters for which f is true; Norm uses it to drop all whitespace.
    /// </summary>
    private static string KeepChars(this string s, Func<char, bool> f) { var b = new System.Text.StringBuilder(); foreach (var c in s) if (f(c)) b.Append(c); return b.ToString(); }

    /// <summary>数式の比較用正規化：前後の空白・先頭の =・空白・引用符を除き、大文字にする。</summary>
    public static string NormFormula(string f) => (f ?? "").Trim().TrimStart('=').Replace(" ", "").Replace("'", "").ToUpperInvariant();

    /// <summary>
    /// 表示形式の比較用正規化：末尾の「;@」だけ捨て、[...] のブロックは小文字化してそのまま残す。
    /// 引用符内の文字・\x・_x・*x の x はリテラルとして {xxxx}（小文字化した文字コード）にし、
    /// 書式記号は小文字化、それ以外の文字もリテラルとして扱う。
    /// </summary>
    public static string NormFormat(string f)
    {
        // Example: #,##0" kg" becomes #,##0{0020}{006b}{0067}, and #,##0\ \k\g gives the same
        // result, so quoting and backslash escaping compare equal.
        var s = f.Trim();
        // Only a trailing text section ";@" is removed, so "0;@" and "0" compare equal.
        if (s.EndsWith(";@")) s = s[..^2];
        var result = new System.Text.StringBuilder();
        // The character is lowercased before its code is written, so literal text is compared
        // without regard to case.
        void Literal(char ch) => result.Append('{').Append(((int)char.ToLowerInvariant(ch)).ToString("x4")).Append('}');
        bool quoted = false;
        for (var i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '"') { quoted = !quoted; continue; }
            if (quoted) { Literal(ch); continue; }
            if (ch == '\\' && i + 1 < s.Length) { Literal(s[++i]); continue; }
            // If the '[' has no closing ']', it falls through and is encoded as a literal.
            if (ch == '[') { var end = s.IndexOf(']', i); if (end >= 0) { result.Append(s[i..(end + 1)].ToLowerInvariant()); i = end; continue; } }
            // The fill or padding symbol itself stays, but the character after it is encoded as a
            // literal.
            if ((ch == '_' || ch == '*') && i + 1 < s.Length) { result.Append(ch); Literal(s[++i]); continue; }
            // Symbols are lowercased, so "YYYY/MM/DD" and "yyyy/mm/dd" compare equal.
            if ("#0?.,;%Ee+/@:ymdhsapYMDHSAP".Contains(ch)) result.Append(char.ToLowerInvariant(ch));
            else Literal(ch);
        }
        return result.ToString();
    }

    /// <summary>
    /// 表示形式一致。positiveOnly=false：NormFormat 同士の比較。
    /// positiveOnly=true：正の値のセクションだけを比べる（条件付きセクションがあるか、
    /// 引用符が閉じていなければ不一致）。
    /// </summary>
    public static bool FormatMatches(string actual, string expected, bool positiveOnly = false)
    {
        if (!positiveOnly) return NormFormat(actual) == NormFormat(expected);
        // Example: "#,##0;[Red]-#,##0" and "#,##0" both reduce to "#,##0" and match, but neither
        // matches when a section has a condition such as [>100].
        var pa = PositiveFormat(actual);
        var pe = PositiveFormat(expected);
        return pa != null && pe != null && NormFormat(pa) == NormFormat(pe);
    }

    /// <summary>書式の正の値セクション（最初の ; まで）。_x と「* 」は捨てる。
    /// 条件（[&lt;&gt;=]）を含むか、[ や引用符が閉じていなければ null。</summary>
    private static string PositiveFormat(string format)
    {
        var b = new System.Text.StringBuilder();
        bool quoted = false, positive = true;
        for (var i = 0; i < format.Length; i++)
        {
            char c = format[i];
            // Quotes are kept so that NormFormat can later tell quoted literals from symbols.
            if (c == '"') { quoted = !quoted; if (positive) b.Append(c); continue; }
            if (!quoted)
            {
                // "_x" padding and "* " fill are dropped completely, while "\x" and other "*x"
                // pairs are kept as written.
                if ((c == '\\' || c == '_' || c == '*') && i + 1 < format.Length) { char n = format[++i]; if (positive && c != '_' && !(c == '*' && n == ' ')) b.Append(c).Append(n); continue; }
                if (c == '[')
                {
                    int end = format.IndexOf(']', i);
                    if (end < 0) return null;
                    var tok = format[i..(end + 1)];
                    if (tok.IndexOfAny(new[] { '<', '>', '=' }) >= 0) return null; // 条件付きセクション。正の値のセクションを特定できない
                    if (positive) b.Append(tok);
                    i = end;
                    continue;
                }
                // Later sections are skipped, but their brackets are still scanned, so a condition
                // anywhere in the format returns null.
                if (c == ';') { positive = false; continue; }
            }
            if (positive) b.Append(c);
        }
        // An unclosed quote makes the section ambiguous, so null is returned.
        return quoted ? null : b.ToString();
    }

    /// <summary>
    /// 真偽値属性。"1" か "true"（大文字小文字を問わない）なら True、それ以外は False、
    /// 属性が無ければ def。
    /// </summary>
    public static bool Bool(XElement e, string attr, bool def)
        => e.Attribute(attr) is { } a ? a.Value is "1" || a.Value.Equals("true", StringComparison.OrdinalIgnoreCase) : def;
    /// <summary>
    /// Throws CheckFailed, so a missing sheet is reported by Run as NG rather than escaping as an
    /// error.
    /// </summary>
    public static XElement Sheet(XlsxXml xml, string name) => xml.Sheet(name) ?? throw new CheckFailed($"シート「{name}」が見つかりません");
}

/// <summary>
/// anchor（sheet・text・at）：at の列で text のあるセルを探し、at の行からずれた行数だけ
/// 定義中のセル参照（at の行以降のもの）をずらす。
/// </summary>
internal static class Anchor
{
    /// <summary>
    /// Matches a cell reference not preceded by a name character and not followed by one, by "(" or
    /// by "!", so names like LOG10( and sheet names like Q1! are not taken as references.
    /// </summary>
    private static readonly Regex Ref = new(
        @"(?<![A-Za-z0-9_])(?<d1>\$?)(?<c>[A-Z]{1,3})(?<d2>\$?)(?<r>\d+)(?![A-Za-z0-9_(!])",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches strings made only of cell references or ranges, optionally sheet-qualified and
    /// separated by spaces or commas, such as "Sheet1!A1:B2,C3". A formula such as "=SUM(A5:A9)"
    /// does not match, so it is not shifted.
    /// </summary>
    private static readonly Regex RefOnly = new(
        @"^(('[^']+'|[^!\s]+)!)?\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?([ ,](('[^']+'|[^!\s]+)!)?\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?)*$",
        RegexOptions.Compiled);

    // 値がオブジェクトなら、そのキー（参照）をずらすキー
    private static readonly HashSet<string> RefKeys = new()
    {
        "cells", "expect",
    };

    /// <summary>
    /// Example: at is B5 and the text is found in B8, so d is 3. References in rows 5 and later
    /// move down by 3 (B5 becomes B8), while A4 stays as it is.
    /// </summary>
    public static JsonElement Apply(XlsxXml xml, JsonElement def, JsonElement an)
    {
        string sheet = an.Str("sheet") ?? def.Str("sheet") ?? throw new ArgumentException("anchor の sheet がありません");
        string text = an.Str("text") ?? throw new ArgumentException("anchor の text がありません");
        var at = CellRect.Parse(an.Str("at") ?? throw new ArgumentException("anchor の at がありません"));
        // Only the column of at is searched, and its first row is the base row the offset is
        // measured from.
        string col = CellRect.ColName(at.C1);

        int? found = null;
        // The first matching row in UsedRows order is taken.
        foreach (int r in xml.UsedRows(sheet))
        {
            if (CheckHelpers.Norm(xml.Value(sheet, col + r)) == CheckHelpers.Norm(text))
            {
                found = r;
                break;
            }
        }
        if (found is not { } actual) throw new CheckFailed($"「{text}」が見つかりません");
        int d = actual - at.R1;
        // With no offset, def is returned unchanged, anchor included.
        if (d == 0) return def;

        // The work is done on a mutable copy, and the result is parsed back into a JsonElement for
        // the return.
        var n = JsonNode.Parse(def.GetRawText());
        n.AsObject().Remove("anchor"); // ずらした結果に残すと二重に足される

        Shift(n, null, at.R1, d);
        return JsonDocument.Parse(n.ToJsonString()).RootElement;
    }

    // from 行以降の参照だけずらす
    private static string ShiftRefs(string s, int from, int d) => Ref.Replace(s, m =>
    {
        // Absolute ($) rows move as well, and any sheet prefix is ignored when deciding whether to
        // shift.
        int r = int.Parse(m.Groups["r"].Value);
        return $"{m.Groups["d1"].Value}{m.Groups["c"].Value}{m.Groups["d2"].Value}{(r >= from ? r + d : r)}";
    });

    private static void Shift(JsonNode n, string key, int from, int d)
    {
        switch (n)
        {
            case JsonObject o:
                // The properties are enumerated from a snapshot, because entries are replaced
                // during the loop.
                foreach (var p in o.ToList())
                {
                    if (p.Key == "anchor") continue; // anchor 自体はずらさない
                    if (RefKeys.Contains(p.Key))
                    {
                        // オブジェクトならキー（参照）をずらす
                        if (p.Value is JsonObject m)
                        {
                            var rm = new JsonObject();
                            // Each value is removed from m first, because a JsonNode can have only
                            // one parent; for example {"A5":10} becomes {"A8":10}.
                            foreach (var kv in m.ToList()) { m.Remove(kv.Key); rm[ShiftRefs(kv.Key, from, d)] = kv.Value; }
                            o[p.Key] = rm;
                        }
                        else Shift(p.Value, p.Key, from, d);
                    }
                    else Shift(p.Value, p.Key, from, d);
                }
                break;
            case JsonArray a:
                // Array elements are replaced through the index, so a reference-only string at
                // this level is rewritten in place.
                for (int i = 0; i < a.Count; i++)
                {
                    // 参照だけの文字列要素はずらし、それ以外は中へたどる
                    if (a[i] is JsonValue jv && jv.TryGetValue<string>(out var s) && RefOnly.IsMatch(s))
                        a[i] = ShiftRefs(s, from, d);
                    else
                        Shift(a[i], key, from, d);
                }
                break;
            case JsonValue v:
                if (v.TryGetValue<string>(out var str) && RefOnly.IsMatch(str))
                    n.ReplaceWith(ShiftRefs(str, from, d));
                break;
        }
    }
}

/// <summary>
/// 比較失敗の理由（散文）
/// </summary>
internal sealed class CheckFailed(string m) : Exception(m);

internal abstract class XmlCheck : ICheck<ExcelGradeContext>
{
    /// <summary>anchor を適用してから Check を行い、結果を OK/NG にする。</summary>
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        var xml = ctx.Xml;
        try
        {
            // anchor があれば定義中の参照をずらす
            if (def.Obj("anchor") is { } an) def = Anchor.Apply(xml, def, an);
            return Check(xml, def) is { } err ? ExcelChecks.Ng(label, err) : ExcelChecks.Ok(label);
        }
        catch (CheckFailed e)
        {
            return ExcelChecks.Ng(label, e.Message);
        }
    }

    /// <summary>失敗なら理由、合格ならnull</summary>
    protected abstract string? Check(XlsxXml xml, JsonElement def);

    /// <summary>
    /// A missing required key is treated as a fault in the definition, not as a grading failure.
    /// </summary>
    protected static string Req(JsonElement def, string name) => def.Str(name) ?? throw new ArgumentException(name + " がありません");
}

/// <summary>
/// 値のチェック
/// </summary>
internal sealed class CellValuesCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        string sheet = Req(def, "sheet");
        // Called only for its throw: a missing sheet becomes NG.
        CheckHelpers.Sheet(xml, sheet);

        // A missing noFormulas counts as false.
        if (def.Bool("noFormulas") == true)
        {
            // cells があればそのキーのセル、無ければ valuesRange（または range）の範囲
            var cells = def.Obj("cells") is { } c
                ? c.EnumerateObject().Select(p => p.Name)
                : CellRect.Parse(def.Str("valuesRange") ?? Req(def, "range")).Cells();
            // The first formula cell found ends the check with its message.
            foreach (string cell in cells)
                if (xml.Formula(sheet, cell) is not null)
                    return $"{cell} が数式になっています（指定された操作で値を入力してください）";
        }

        return Values.Compare(xml, sheet, def);
    }
}
