/*
 * Grades whether a Word mail-merge recipient list was made with "Type a New List". Run reads the
 * live data source through late-bound COM: its name, record count, field names and the values of
 * record 1. It then passes these as plain collections to Evaluate, which holds every rule and can
 * run without COM. Evaluate returns null on a pass, or the message of the first rule that fails.
 * Run turns that into a CheckResult through WordExpertXml.Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>「新しいリストを入力」で差し込み印刷の宛先リストを作成したかを確認する。
/// フィールド構成は変えず（列のカスタマイズは使わない）、入力は 1 件だけで、
/// リストはデスクトップに指定の名前で保存されている必要がある。</summary>
internal sealed class WordMergeNewListCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        dynamic mailMerge = ctx.Document.MailMerge;
        // 〈新しいリストの入力〉を選ぶと宛先が結び付いた差し込み状態になる。
        int state = (int)mailMerge.State;
        // Any state other than these two returns a failure before the data source is read.
        if (state != 2 && state != 4)
            return new CheckResult(false, label,
                "差し込み印刷の宛先がありません。〈宛先の選択〉→〈新しいリストの入力〉で作成してください。");

        dynamic dataSource = mailMerge.DataSource;
        string source = dataSource.Name;
        int records = WordMailMergeState.CountRecords(dataSource);

        // 実フィールド一覧
        var fields = new System.Collections.Generic.List<string>();
        for (int i = 1; i <= (int)dataSource.DataFields.Count; i++)
            fields.Add((string)dataSource.DataFields[i].Name);

        // 1 件目のデータを取得
        int active = dataSource.ActiveRecord;
        var first = new System.Collections.Generic.Dictionary<string, string>();
        try
        {
            dataSource.ActiveRecord = 1; // 1 件目
            for (int i = 1; i <= (int)dataSource.DataFields.Count; i++)
                first[(string)dataSource.DataFields[i].Name] = (string)dataSource.DataFields[i].Value;
        }
        finally
        {
            // The restore is only written when the position actually changed.
            if ((int)dataSource.ActiveRecord != active)
                dataSource.ActiveRecord = active; // 元のレコード位置に戻す
        }

        // The predicate from ChangedSinceStart is passed through, and Evaluate only calls it after
        // every other rule has passed.
        return WordExpertXml.Result(Evaluate(source, AppPaths.Desktop, fields, first, d, records,
            WordExpertUserFiles.ChangedSinceStart(ctx)), label);
    }

    /// <summary>正解の宛先ファイル（デスクトップ上の「filename」.mdb）。</summary>
    internal static string ListFile(JsonElement d) =>
        Path.Combine(AppPaths.Desktop, d.Str("filename") + ".mdb");

    /// 純粋に評価する（COM なし）。
    internal static string? Evaluate(
        string source, string desktop,
        System.Collections.Generic.IReadOnlyList<string> fields,
        System.Collections.Generic.IReadOnlyDictionary<string, string> first,
        JsonElement d, int records = 1,
        Func<string, bool>? changedSinceStart = null)
    {
        string file = d.Str("filename");

        // 決められた場所（デスクトップ）にファイル名通りで保存されていなければ不可
        if (!string.Equals(Path.GetFullPath(Path.GetDirectoryName(source) ?? "").TrimEnd('\\'),
                Path.GetFullPath(desktop).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileNameWithoutExtension(source), file, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(source), ".mdb", StringComparison.OrdinalIgnoreCase))
            return $"宛先のリストを、デスクトップに「{file}」という名前で新しく作成してください。";

        // 列のカスタマイズをしていないこと（フィールド数）を確認する。
        // ignoreFields に挙げたフィールドは数えない。
        var ignore = d.Get("ignoreFields")?.EnumerateArray()
                        .Select(e => e.GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    ?? new System.Collections.Generic.HashSet<string>();
        // If fields are [A, B, C, D] and ignoreFields is [D], effective is 3 and must equal
        // fieldCount. With no ignoreFields, every field is counted.
        int effective = fields.Count(f => !ignore.Contains(f));
        if (effective != d.Get("fieldCount")!.Value.GetInt32())
            return "フィールドを削除・追加しないでください（〈列のカスタマイズ〉は使いません）。";
        if (records != 1)
            return "1 件目のデータだけを入力してください（空の行や2件目を足さないでください）。";

        var vals = d.Obj("values")!.Value;
        // The actual value is trimmed but the expected one is not, and the comparison is
        // case-sensitive. A field missing from the first record also fails.
        foreach (var f in vals.EnumerateObject())
            if (!first.TryGetValue(f.Name, out var actual) || actual.Trim() != f.Value.GetString())
                return "1 件目のデータの姓・名が問題の指定と違います（〈名〉と〈姓〉の順番に注意）。";

        var given = vals.EnumerateObject().Select(v => v.Name).ToHashSet();
        // A field fails this check if it is neither listed in values nor ignored, yet holds
        // non-whitespace text.
        if (first.Any(kv => !given.Contains(kv.Key) && !ignore.Contains(kv.Key) && kv.Value.Trim().Length > 0))
            return "指定以外のフィールドには入力しないでください。";

        // 今回の演習中に作成・上書きされたリストかを確認する（判定できない場合は省略）。
        if (changedSinceStart != null && !changedSinceStart(source))
            return "前回の演習で作ったリストを選んだだけです。〈新しいリストの入力〉で作成し、" +
                   "同じ名前で保存（上書き）してください。";

        return null;
    }
}
