/*
 * Grading checks for an xlsx workbook. Each reads a JSON definition and returns null when the
 * workbook matches, or a Japanese message for the first mismatch found. The cell style check walks
 * every cell of a range, optionally extended down to the last used row and filtered to numeric
 * cells. It compares font, fill, border, alignment, number format and named style against
 * whichever keys the definition contains. The hyperlink and defined-name checks each look up one
 * element in the sheet or workbook XML, and the file check only tests that a file exists on the
 * Desktop or in Documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>出題者拡張</summary>
internal sealed class CellStyleCheck : XmlCheck
{
    /// <summary>
    /// Stops at the first failing cell, and within a cell at the first failing property in the
    /// order below, so only one message is ever returned.
    /// </summary>
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet"); CheckHelpers.Sheet(xml, sheet);
        var rect = CellRect.Parse(Req(def, "range"));
        IEnumerable<string> cells = rect.Cells();
        if (def.Bool("dataRows") is true)
        {
            // With no used rows, DefaultIfEmpty keeps R2, so the range can grow but never shrink;
            // for example, A2:A5 with data down to row 40 becomes A2:A40.
            var last = xml.UsedRows(sheet).DefaultIfEmpty(rect.R2).Max();
            rect = new CellRect(rect.C1, rect.R1, rect.C2, Math.Max(last, rect.R2));
            // Keeps only cells whose type attribute is missing or "n" and whose value parses as an
            // invariant-culture number, so text cells, shared strings and blanks are skipped.
            cells = rect.Cells().Where(a => (string?)xml.Cell(sheet, a)?.Attribute("t") is null or "n"
                                          && double.TryParse(xml.Value(sheet, a), System.Globalization.NumberStyles.Float,
                                                             System.Globalization.CultureInfo.InvariantCulture, out _)).ToList();
            // minCells counts only the numeric cells kept above, not the rows in the range.
            if (def.Get("minCells") is { } min && cells.Count() < min.GetInt32())
                return $"{Req(def, "range")} から下のデータが {min.GetInt32()} 件ありません（現在: {cells.Count()} 件）";
        }
        foreach (var addr in cells)
        {
            var (cellXfs, font, fill) = xml.Style(sheet, addr);
            var align = cellXfs?.Element(CheckHelpers.M + "alignment");

            // Each preserve key holds the expected XML as a string, or JSON null when the element
            // must be absent (null gives an empty signature). Sig sorts attributes and children,
            // so order differences in the XML do not count as changes.
            if (def.Obj("preserve") is { } pr)
            {
                foreach (var (key, cur) in new[] { ("font", font), ("fill", fill), ("border", xml.Border(sheet, addr)),
                                                   ("alignment", align), ("protection", cellXfs?.Element(CheckHelpers.M + "protection")) })
                    if (pr.Get(key) is { } exp && Sig(cur) != Sig(exp.ValueKind == JsonValueKind.Null ? null! : XElement.Parse(exp.GetString()!)))
                        return $"{addr} の元の書式が変わっています（書式なしでコピーしてください）";
                // Passes false as the last argument here; formatIn below passes the
                // positiveFormatOnly flag instead.
                if (pr.Str("format") is { } pf && !CheckHelpers.FormatMatches(xml.FormatCode(sheet, addr), pf, false)) return $"{addr} の表示形式が変わっています";
            }

            // When the definition has neither rgb nor theme, a color element that merely exists
            // passes; no color element fails.
            if (def.Obj("fontColor") is { } fc && !ColorOk(font?.Element(CheckHelpers.M + "color"), fc)) return $"{addr} の文字の色が違います";
            if (def.Obj("fill") is { } fgc && !ColorOk(fill?.Element(CheckHelpers.M + "patternFill")?.Element(CheckHelpers.M + "fgColor"), fgc)) return $"{addr} の塗りつぶしの色が違います";
            // A missing b element counts as not bold; a present one is read with
            // CheckHelpers.Bool, using true as its third argument.
            if (def.Bool("bold") is { } b && b != (font?.Element(CheckHelpers.M + "b") is { } bx && CheckHelpers.Bool(bx, "val", true)))
                return $"{addr} の太字が違います";
            // Missing alignment attributes are compared as their defaults: "general" here,
            // "bottom" for vertical, and 0 for rotation and indent.
            if (def.Str("horizontal") is { } h && h != (Att(align, "horizontal") ?? "general"))
                return $"{addr} の横位置が違います（現在: {Att(align, "horizontal") ?? "標準"}）";
            if (def.Str("vertical") is { } v && v != (Att(align, "vertical") ?? "bottom"))
                return $"{addr} の縦位置が違います";
            if (def.Get("textRotation") is { } tr && tr.GetInt32() != ((int?)align?.Attribute("textRotation") ?? 0))
                return $"{addr} の文字の方向が違います";
            if (def.Get("indent") is { } ind && ind.GetInt32() != ((int?)align?.Attribute("indent") ?? 0))
                return $"{addr} のインデントが違います（現在: {(int?)align?.Attribute("indent") ?? 0}）";
            if (def.Bool("wrapText") is { } w && w != (align is { } wx && CheckHelpers.Bool(wx, "wrapText", false)))
                return $"{addr} の折り返しが違います";
            // styleName: 見出し等の組み込みスタイル
            if (def.Str("styleName") is { } sn && CheckHelpers.Norm(sn) != CheckHelpers.Norm(xml.CellStyleName(sheet, addr)))
                return $"{addr} のスタイルが違います（現在: {xml.CellStyleName(sheet, addr) ?? "標準"}）";
            // Passes when any one of the listed formats matches the cell's format code.
            if (def.Get("formatIn") is { } fi && !fi.EnumerateArray().Any(x =>
                    CheckHelpers.FormatMatches(xml.FormatCode(sheet, addr), x.GetString() ?? "", def.Bool("positiveFormatOnly") == true)))
                return $"{addr} の表示形式が違います（現在: {xml.FormatCode(sheet, addr)}）";
            // A plain case-insensitive substring test; for example, "%" accepts both "0%" and
            // "0.0%".
            if (def.Get("formatContains") is { } fcs && !fcs.EnumerateArray().Any(x =>
                    xml.FormatCode(sheet, addr).Contains(x.GetString() ?? "", StringComparison.OrdinalIgnoreCase)))
                return $"{addr} の表示形式が違います（現在: {xml.FormatCode(sheet, addr)}）";
            if (def.Str("sameAs") is { } same)
            {
                var other = xml.Style(sheet, same).Item1;
                // Cxf joins the five style ids, each defaulting to "0", with the alignment XML.
                // Two cells therefore match only if they share the same font, fill and border ids,
                // even if the referenced elements are equal in content.
                if (Cxf(cellXfs) != Cxf(other)) return $"{addr} の書式が {same} と同じではありません";
            }
            if (def.Obj("border") is { } bd)
            {
                var bdr = xml.Border(sheet, addr);
                foreach (var d in bd.EnumerateObject())
                {
                    var style = (string?)bdr?.Element(CheckHelpers.M + d.Name)?.Attribute("style");
                    // A side counts as bordered when its style attribute exists and is not "none";
                    // the JSON boolean states whether it must be bordered.
                    if ((style is not null && style != "none") != d.Value.GetBoolean())
                        return $"{addr} の罫線（{d.Name}）が変わっています";
                }
            }
            // Cells with no cell element, or with style index 0, pass without further checks.
            if (def.Bool("plain") == true && xml.Cell(sheet, addr) is { } pc
                && ((int?)pc.Attribute("s") ?? 0) != 0)
            {
                // Any number format other than id 0 fails at once.
                var nf = Att(cellXfs, "numFmtId");
                if (nf is not null && nf != "0") return $"{addr} の書式が残っています";
                // A style whose only differences are in font color, size, border and similar
                // passes; bold, a pattern fill, or any alignment element fails.
                if (font?.Element(CheckHelpers.M + "b") is null
                    && (Att(fill?.Element(CheckHelpers.M + "patternFill"), "patternType") ?? "none") == "none"
                    && align is null) continue;
                return $"{addr} の書式が残っています";
            }
        }
        return null;
    }

    /// <summary>書式そのものの比較用（属性値＋要素構造）。</summary>
    internal static string Sig(XElement? element) => element is null ? ""
        : element.Name.LocalName + "["
            + string.Join(",", element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.LocalName).Select(a => a.Name.LocalName + "=" + a.Value)) + "]("
            + string.Concat(element.Elements().OrderBy(e => e.Name.LocalName).Select(Sig)) + ")";

    internal static string? Att(XElement? e, string n) => (string?)e?.Attribute(n);

    /// <summary>書式（cellXfs の 1 要素）の比較用。</summary>
    internal static string Cxf(XElement? e) => e is null ? "" : string.Join("|", new[] { "numFmtId", "fontId", "fillId", "borderId", "xfId" }
        .Select(a => (string?)e.Attribute(a) ?? "0")) + "|" + e.Element(CheckHelpers.M + "alignment")?.ToString(SaveOptions.DisableFormatting);

    /// <summary>セルの色が期待どおりか。theme 指定はテーマ番号と tint（明るさ）で見る</summary>
    private static bool ColorOk(XElement? c, JsonElement want)
    {
        if (c is null) return false;
        // Matched as a suffix, so "FF0000" accepts the ARGB value "FFFF0000".
        if (want.Str("rgb") is { } rgb) return ((string?)c.Attribute("rgb") ?? "").EndsWith(rgb, StringComparison.OrdinalIgnoreCase);
        if (want.Get("theme") is { } th)
        {
            if ((int?)c.Attribute("theme") != th.GetInt32()) return false;
            // A missing or unparsable tint is read as 0, as is an expected tint that is not given.
            double tint = double.TryParse((string?)c.Attribute("tint"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 0;
            // Allows rounding in stored tints; for example, an expected 0.4 accepts 0.39997
            // because the difference is below 0.01.
            return Math.Abs(tint - (want.Get("tint") is { } tt ? tt.GetDouble() : 0)) < 0.01;
        }
        return true;
    }
}

internal sealed class HyperlinkCheck : XmlCheck
{
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var sheet = Req(def, "sheet"); var sx = CheckHelpers.Sheet(xml, sheet);
        var cell = Req(def, "cell");
        // A ref can list several ranges; the first hyperlink whose ranges contain the cell is
        // used.
        var link = sx.Element(CheckHelpers.M + "hyperlinks")?.Elements(CheckHelpers.M + "hyperlink")
            .FirstOrDefault(h => CellRect.ParseMany((string?)h.Attribute("ref") ?? "").Any(r => r.Contains(CellRect.Parse(cell))));
        // In absent mode, no other keys are looked at.
        if (def.Bool("absent") == true) return link is null ? null : $"{cell} にハイパーリンクが残っています";
        if (link is null) return $"{cell} にハイパーリンクがありません";
        // Single quotes are dropped on both sides, so 'Sheet 1'!A1 and Sheet 1!A1 compare equal.
        if (def.Str("location") is { } loc && CheckHelpers.Norm(loc).Replace("'", "") != CheckHelpers.Norm((string?)link.Attribute("location")).Replace("'", ""))
            return $"リンク先が違います（現在: {(string?)link.Attribute("location") ?? "なし"}）";
        if (def.Str("target") is { } tgt)
        {
            // External links store their URL in the sheet's relationships; the relationship whose
            // Item3 equals the link's r:id supplies the target in Item2.
            var rid = (string?)link.Attribute(R + "id");
            var rels = xml.Rels(xml.SheetPartPath(sheet));
            var url = rels.FirstOrDefault(r => r.Item3 == rid).Item2;
            if (!string.Equals((url ?? "").TrimEnd('/'), tgt.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return $"リンク先が違います（現在: {url ?? "なし"}）";
        }
        if (def.Str("tooltip") is { } tip && CheckHelpers.Norm(tip) != CheckHelpers.Norm((string?)link.Attribute("tooltip")))
            return $"ヒントが違います（現在: {(string?)link.Attribute("tooltip") ?? "なし"}）";
        return null;
    }
}

internal sealed class DefinedNameCheck : XmlCheck
{
    protected override string? Check(XlsxXml xml, JsonElement def)
    {
        var name = Req(def, "name");
        // Takes the first definedName in document order with exactly this name, with no regard for
        // its sheet scope.
        var dn = xml.Workbook.Root!.Element(CheckHelpers.M + "definedNames")?.Elements(CheckHelpers.M + "definedName").FirstOrDefault(d => (string?)d.Attribute("name") == name);
        if (dn is null) return $"名前「{name}」がありません";
        // Dollar signs are removed, so absolute and relative references compare equal.
        if (def.Str("refersTo") is { } refs && CheckHelpers.NormFormula(refs).Replace("$", "") != CheckHelpers.NormFormula(dn.Value).Replace("$", ""))
            return $"名前の範囲が違います（現在: {dn.Value}）";
        return null;
    }
}

internal sealed class FileExistsCheck : ICheck<ExcelGradeContext>
{
    public CheckResult Run(ExcelGradeContext ctx, JsonElement def, string label)
    {
        // Only "Documents" selects the Documents folder; any other value, or none, selects the
        // Desktop.
        var folder = def.Str("folder") == "Documents"
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // With no name, the path is the folder itself; File.Exists is false for a directory, so
        // the check fails.
        var path = Path.Combine(folder, def.Str("name") ?? "");
        if (!File.Exists(path)) return ExcelChecks.Ng(label, $"{Path.GetFileName(path)} が見つかりません");
        return ExcelChecks.Ok(label);
    }
}
