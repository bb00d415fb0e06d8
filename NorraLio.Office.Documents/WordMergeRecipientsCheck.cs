/*
 * Grades a Word mail-merge task: the merge must use the named workbook, and exactly the recipients
 * whose key-column value is listed as excluded must be unchecked. Run reads each record's checkbox
 * through COM into a bool array and then puts the learner's active record back. It then reads the
 * workbook's rows from disk and hands both to Evaluate, which checks the file name, header, row
 * count and the excluded set without COM. Evaluate returns null when every rule holds, and its
 * result goes with the label to WordExpertXml.Result.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>差し込み印刷: 指定のブックを宛先にして、指定された人（キー列で行を特定）だけのチェックを外す。</summary>
internal sealed class WordMergeRecipientsCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        dynamic merge = ctx.Document.MailMerge;
        if ((int)merge.State is not (2 or 4))
            return new CheckResult(false, label, "差し込み印刷の宛先がありません。〈宛先の選択〉で指定のブックを選んでください。");
        dynamic source = merge.DataSource;
        string book = (string)source.Name;
        // The active record is kept so that the finally block can return Word to it after the loop
        // has moved through every record.
        int active = (int)source.ActiveRecord;
        var included = new bool[WordMailMergeState.CountRecords(source)];
        try
        {
            // As in WordMailMergeState.Capture, a record Word does not move to counts as unchecked.
            for (int record = 1; record <= included.Length; record++)
            {
                source.ActiveRecord = record;
                /// <summary>
                /// ActiveRecord is read back after it is set, so a record Word would not move to
                /// reads as false instead of taking the Included flag of the record Word stayed on.
                /// </summary>
                included[record - 1] = (int)source.ActiveRecord == record && (bool)source.Included;
            }
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x800A16DC))
        {
            // As in WordMailMergeState.Capture, Word could not list the checks: with no recipientData
            // part none is unchecked, and with one the checks cannot be known.
            if (System.Xml.Linq.XDocument.Parse((string)ctx.Document.WordOpenXML).Descendants().Any(e => e.Name.LocalName == "recipientData"))
                return new CheckResult(false, label, "宛先のチェック状態を確認できません。");
            // With no recipientData part, every record counts as checked, and included still has
            // one entry per record for Evaluate.
            Array.Fill(included, true);
        }
        finally
        {
            // The learner's record position is put back even when reading fails.
            if ((int)source.ActiveRecord != active) source.ActiveRecord = active;
        }
        if (!File.Exists(book)) return new CheckResult(false, label, "差し込み印刷のデータのブックが見つかりません。");
        return WordExpertXml.Result(Evaluate(book, SimpleSheet.Read(WordSavedFileCheck.ReadShared(book)), included, d), label);
    }

    /// <summary>
    /// 純粋に評価する（COM なし）。rows はブックの行（0 行目は見出し）、included[i] は i+1 件目の宛先のチェック。
    /// 空の行は宛先にならないので数えない。
    /// </summary>
    internal static string? Evaluate(string book, List<List<string>> rows, bool[] included, JsonElement d)
    {
        string name = d.Str("source"), keyColumn = d.Str("keyColumn");
        if (!Path.GetFileName(book).Equals(name, StringComparison.OrdinalIgnoreCase))
            return $"差し込み印刷の宛先に「{name}」を選んでください。";
        int column = WordMergeSourceEditCheck.HeaderIndex(rows, keyColumn);
        if (column < 0) return "データの見出し行が変わっています。";
        // Keys come from data rows only, since row 0 is the header. A row whose cells are all
        // blank after trimming is skipped, and a row too short for the key column gives an empty
        // key. For example, header, A, blank row, B gives the keys [A, B], which must pair with
        // two records.
        var keys = rows.Skip(1).Where(r => r.Any(c => c.Trim().Length > 0))
            .Select(r => (column < r.Count ? r[column] : "").Trim()).ToList();
        if (keys.Count != included.Length) return "データの件数が変わっています。";
        var excluded = d.Get("excluded")!.Value.EnumerateArray().Select(e => e.GetString()).ToHashSet();
        foreach (var key in excluded)
            if (!keys.Contains(key)) return $"{keyColumn}「{key}」の宛先が見つかりません。";
        for (int i = 0; i < keys.Count; i++)
        {
            if (included[i] && excluded.Contains(keys[i])) return $"{keyColumn}「{keys[i]}」の宛先のチェックを外してください。";
            if (!included[i] && !excluded.Contains(keys[i])) return $"{keyColumn}「{keys[i]}」の宛先のチェックは外さないでください。";
        }
        return null;
    }
}
