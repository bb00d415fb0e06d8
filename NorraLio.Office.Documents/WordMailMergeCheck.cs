/*
 * Grades a Word mail merge through late-bound calls, using expected values from d. The merge
 * state, data source file and header columns are checked in order, failing at the first mismatch.
 * Only then does "operation" choose the final step: the source alone, one field handed to the
 * field check, or the previewed last record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordMailMergeCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        dynamic document = ctx.Document;
        dynamic m = document.MailMerge;
        int state = (int)m.State;
        if (state != 2 && state != 4)
            return Fail("宛先の選択から、指定のブックを接続してください。");
        dynamic ds = m.DataSource;
        // Only the file name part is matched, ignoring case, yet the full path must still exist.
        if (!Path.GetFileName((string)ds.Name).Equals(d.Str("source"), StringComparison.OrdinalIgnoreCase) ||
            !File.Exists((string)ds.Name))
            return Fail("宛先に使うブックを確認してください。");
        var headers = new List<string>();
        for (int i = 1; i <= (int)ds.DataFields.Count; i++)
            headers.Add((string)ds.DataFields[i].Name);
        // Order and count must match exactly, so an extra, missing or reordered column fails.
        if (!headers.SequenceEqual(d.Get("columns")!.Value.EnumerateArray().Select(e => e.GetString())))
            return Fail("指定のブックの見出し行を使い、すべての列を接続してください。");
        switch (d.Str("operation"))
        {
            case "source":
                return new CheckResult(true, label, null);
            case "field":
                if ((int)document.Fields.Count != 1)
                    return Fail("差し込みフィールドを指定の位置に1つ挿入してください。");
                return new WordFieldChecks.FieldCheck().Run(ctx, d, label);
            case "preview":
                if ((int)m.ViewMailMergeFieldCodes != 0)
                    return Fail("結果のプレビューを表示してください。");
                int actual = ds.ActiveRecord;
                int count = WordMailMergeState.CountRecords((object)ds);
                // With recordCount 20, ActiveRecord and the counted records must both be 20, so a
                // filter or sort that changes the set fails.
                if (actual != count || count != d.Get("recordCount")!.Value.GetInt32() ||
                    (string)ds.DataFields[d.Str("key")].Value != d.Str("lastValue"))
                    return Fail("名簿全体の最後のレコードを表示してください。抽出や並べ替えで対象を変えないでください。");
                return new CheckResult(true, label, null);
            default:
                throw new InvalidDataException("差し込み印刷の採点操作が不明です。");
        }

        CheckResult Fail(string reason) => new(false, label, reason);
    }
}
