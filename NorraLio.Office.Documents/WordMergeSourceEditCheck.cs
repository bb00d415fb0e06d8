/*
 * Grades a mail-merge exercise by checking that the data workbook behind the Word document has
 * exactly one named cell changed to an expected value and nothing else changed. Run chooses which
 * workbook file to read, loads it and the project's own copy, and passes both to Evaluate.
 * Evaluate parses each book with SimpleSheet into rows of cell strings, with the header in row 0.
 * It then finds the single row whose key column matches, checks the target cell, and compares
 * every other original cell by header name through SameValue. A null result means the check
 * passed; any string is the failure message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>差し込み印刷: 指定された人（キー列で行を特定）の名前の項目だけを、修正済みの内容に1か所直す（人物1・2の名前テキストボックスを直すのと同じ考え方）。</summary>
internal sealed class WordMergeSourceEditCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        string xlsx = d.Str("source");
        // WordMergeRecipientsCheck と同じく、差し込みに今使っているブックを優先し、その名前が違うときだけ同名の元ファイルに当たる。
        string path = Path.Combine(AppPaths.Data, "practice-materials", ctx.Project.Subject, ctx.Project.Id, xlsx);
        // A COM failure that CheckRegistry does not treat as busy is ignored, so the
        // practice-materials path stays in use.
        try
        {
            dynamic merge = ctx.Document.MailMerge;
            if ((int)merge.State is 2 or 4)
            {
                string bookPath = (string)merge.DataSource.Name;
                // The attached book is used only when it exists and its file name matches the
                // configured name, ignoring case.
                if (bookPath != null
                    && Path.GetFileName(bookPath).Equals(xlsx, StringComparison.OrdinalIgnoreCase) && File.Exists(bookPath))
                    path = bookPath;
            }
        }
        catch (System.Runtime.InteropServices.COMException ex) when (!CheckRegistry<object>.IsBusy(ex)) { }
        if (!File.Exists(path)) return new CheckResult(false, label, "差し込み印刷のデータのブックが見つかりません。");
        byte[] actual = WordSavedFileCheck.ReadShared(path);
        byte[] original = File.ReadAllBytes(Path.Combine(ctx.Project.Folder, xlsx));
        return WordExpertXml.Result(Evaluate(actual, original, d), label);
    }

    /// <summary>
    /// Strips every whitespace character and maps null to "", so "山田 太郎" equals "山田太郎".
    /// </summary>
    private static string Plain(string s) => Regex.Replace(s ?? "", @"\s", "");

    internal static string? Evaluate(byte[] actualBook, byte[] originalBook, JsonElement d)
    {
        List<List<string>> actual = SimpleSheet.Read(actualBook), original = SimpleSheet.Read(originalBook);
        string keyColumn = d.Str("keyColumn"), key = d.Str("key"), column = d.Str("column"), value = d.Str("value");
        if (HeaderIndex(actual, keyColumn) < 0 || HeaderIndex(actual, column) < 0) return "データの見出し行が変わっています。";
        // Data rows start at index 1, past the header, and keys are trimmed before an exact match.
        List<int> targets = Enumerable.Range(1, Math.Max(0, actual.Count - 1))
            .Where(r => CellAt(actual, r, HeaderIndex(actual, keyColumn)).Trim() == key).ToList();
        // Both cases fail here: no matching row, or a key that appears on several rows.
        if (targets.Count != 1) return $"{keyColumn}「{key}」の行が見つかりません。";
        if (Plain(CellAt(actual, targets[0], HeaderIndex(actual, column))) != Plain(value))
            return $"{keyColumn}「{key}」の{column}が「{value}」になっていません。〈編集〉で修正し、変更を保存してください。";
        // Only rows with a non-blank cell are counted, so added or deleted records fail but extra
        // empty rows do not.
        if (actual.Count(r => r.Any(c => c.Trim().Length > 0)) != original.Count(r => r.Any(c => c.Trim().Length > 0)))
            return "データの件数が変わっています。指定の人の名前だけを変更してください。";
        // Columns are matched by header text, so reordered columns still pass. A header missing
        // from the edited book reads as "", which fails unless the original cell was blank.
        for (int r = 1; r < original.Count; r++)
            for (int c = 0; c < original[0].Count; c++)
            {
                if (r == targets[0] && c == HeaderIndex(original, column)) continue;
                int newIndex = HeaderIndex(actual, original[0][c]);
                // A row missing from the edited book fails at once.
                if (r >= actual.Count || !SameValue(CellAt(actual, r, newIndex), CellAt(original, r, c)))
                    return "指定以外のデータまで変わっています。指定の人の名前だけを変更してください。";
            }
        return null;
    }

    /// <summary>日付や数値を表記だけ変えて保存されていても、同じ値として見る（値が読めないものは文字列で比べる）。</summary>
    internal static bool SameValue(string a, string b)
    {
        // Checks run in order: whitespace-insensitive text, then numbers, then dates. For example,
        // "1" and "1.0" match as numbers.
        if (Plain(a) == Plain(b)) return true;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Two numbers are compared only as numbers, so fractions on the same serial day still differ.
        if (double.TryParse(a, System.Globalization.NumberStyles.Float, inv, out double na)
            && double.TryParse(b, System.Globalization.NumberStyles.Float, inv, out double nb))
            return Math.Abs(na - nb) < 0.000000001;
        // This step runs only when at least one side is not a number, such as a serial day against
        // a ja-JP date string for the same day.
        DateTime? da = SerialDate(a, inv), db = SerialDate(b, inv);
        return da != null && da == db;
    }

    /// <summary>
    /// The first header equal to the name after trimming wins; -1 means no header row or no match.
    /// </summary>
    internal static int HeaderIndex(List<List<string>> rows, string header) => rows.Count == 0 ? -1 : rows[0].FindIndex(h => h.Trim() == header);
    /// <summary>
    /// Only c is range-checked; r must already be a valid row index.
    /// </summary>
    internal static string CellAt(List<List<string>> rows, int r, int c) => c < 0 || c >= rows[r].Count ? "" : rows[r][c];

    /// <summary>日付は保存のしかたで示す値が違う: 値そのものが日付番号のこと（1900年の閏年バグを見込んだシリアル値）と、日本語表示の文字列のこと。</summary>
    private static DateTime? SerialDate(string v, System.Globalization.CultureInfo inv)
    {
        // The positive bound keeps the value inside the range DateTime.FromOADate accepts, and
        // .Date drops any time of day.
        if (double.TryParse(v, System.Globalization.NumberStyles.Float, inv, out double n) && n > 0 && n < 2958466) return DateTime.FromOADate(n).Date;
        return DateTime.TryParse(v, System.Globalization.CultureInfo.GetCultureInfo("ja-JP"), System.Globalization.DateTimeStyles.None, out DateTime dt)
            ? dt.Date : null;
    }
}

/// <summary>差し込み印刷のデータのブック: 最初のシートだけを、見出し行も含めて行ごとに読む。</summary>
internal static class SimpleSheet
{
    internal static List<List<string>> Read(byte[] book)
    {
        OfficePackage package = OfficePackage.Open(book);
        XNamespace spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main",
            relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Rich-text runs are joined into one string. A book with no shared-strings part gives an
        // empty table.
        List<string> shared = package.Part("xl/sharedStrings.xml")?.Root?.Elements(spreadsheet + "si")
            .Select(si => string.Concat(si.Descendants(spreadsheet + "t").Select(t => t.Value))).ToList() ?? new List<string>();
        XElement first = (package.Part("xl/workbook.xml")?.Root?.Element(spreadsheet + "sheets")?.Elements(spreadsheet + "sheet")
            .FirstOrDefault()) ?? throw new InvalidDataException("ブックにシートがありません。");
        // The first sheet in workbook order is resolved to its part path through its relationship
        // id.
        string sheetPath = package.RelatedPart("xl/workbook.xml", (string?)first.Attribute(relationships + "id"))!;

        var rows = new List<List<string>>();
        foreach (XElement row in package.Part(sheetPath)?.Root?.Descendants(spreadsheet + "row") ?? Enumerable.Empty<XElement>())
        {
            // The 1-based "r" attribute becomes the list index, with empty rows filling any gaps.
            // Without it, the row is appended.
            int index = (int?)row.Attribute("r") is int n ? n - 1 : rows.Count;
            while (rows.Count <= index) rows.Add(new List<string>());
            List<string> cells = rows[index];
            foreach (XElement c in row.Elements(spreadsheet + "c"))
            {
                string reference = (string?)c.Attribute("r") ?? "";
                int column = 0;
                // Column letters are read in base 26: "AB" gives 1*26+2 = 28, so index 27.
                foreach (char ch in reference.TakeWhile(char.IsLetter)) column = column * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
                column = reference.Length == 0 ? cells.Count : column - 1;
                while (cells.Count <= column) cells.Add("");
                string? value = (string?)c.Element(spreadsheet + "v");
                // "s" indexes the shared table and inlineStr joins its text runs. Other cells keep
                // the raw value, so dates stay serial numbers.
                cells[column] = (string?)c.Attribute("t") switch
                {
                    "s" => value != null ? shared[int.Parse(value)] : "",
                    "inlineStr" => string.Concat(c.Descendants(spreadsheet + "t").Select(t => t.Value)),
                    _ => value ?? ""
                };
            }
        }
        return rows;
    }
}
