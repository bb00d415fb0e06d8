/*
 * Collects the building-block entries of the Building Blocks.dotx and Normal.dotm templates from a
 * running Word instance through late-bound COM, and records for each whether it has unsaved
 * changes. Evaluate then judges that snapshot against the exercise spec without touching Word and
 * returns null on success or a failure message, which WordExpertXml.Result wraps. The spec has two
 * modes: with "absent" it checks that an entry was deleted, otherwise it checks that a named entry
 * exists with the required attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.InteropServices;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// Word の文書パーツ（クイックパーツ）の登録を確かめる判定。

internal sealed class WordBuildingBlockCheck : ICheck<WordGradeContext>
{
    internal const string BuildingBlocksFile = "Building Blocks.dotx";

    /// <summary>Building Blocks.dotx と Normal.dotm に登録された文書パーツを集め、
    /// 名前・説明・分類・ギャラリー・オプションごと検証する。
    /// 該当するパーツがなければ検査失敗にする。</summary>
    public CheckResult Run(WordGradeContext ctx, System.Text.Json.JsonElement d, string label)
    {
        var entries = new List<WordBuildingBlockEntry>();
        var changed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        dynamic app = ctx.Application;
        // A failed load is ignored unless IsBusy reports the exception as a busy error, so the
        // scan continues with whatever Word already has loaded.
        try { app.Templates.LoadBuildingBlocks(); }
        catch (COMException e) when (!CheckRegistry<dynamic>.IsBusy(e)) { }
        dynamic templates = app.Templates;
        // Word collections are 1-based, so both loops run from 1 through Count.
        for (int ti = 1; ti <= templates.Count; ti++)
        {
            dynamic template = templates[ti];
            string fileName = (string)template.Name;
            if (!fileName.Equals(BuildingBlocksFile, StringComparison.OrdinalIgnoreCase)
                && !fileName.Equals("Normal.dotm", StringComparison.OrdinalIgnoreCase)) continue;
            // Template.Saved is false when the template has changes since its last save, so true
            // here means pending edits.
            changed[fileName] = !(bool)template.Saved;
            dynamic built = template.BuildingBlockEntries;
            for (int i = 1; i <= built.Count; i++)
            {
                dynamic one = built.Item(i);
                entries.Add(new WordBuildingBlockEntry(
                    fileName,
                    (string)one.Name,
                    (string)one.Description,
                    (string)one.Category.Name,
                    (int)one.Type.Index,
                    (int)one.InsertOptions));
            }
        }
        return WordExpertXml.Result(Evaluate(entries, changed, d), label);
    }

    internal static string? Evaluate(
        IReadOnlyList<WordBuildingBlockEntry> entries,
        IReadOnlyDictionary<string, bool> changed,
        System.Text.Json.JsonElement d)
    {
        // This is false when Building Blocks.dotx was not found or had no pending edits, and every
        // passing path requires it to be true.
        bool savedChanges = changed.TryGetValue(BuildingBlocksFile, out bool value) && value;
        var absentName = JsonExt.Str(d, "absent");
        if (absentName is not null)
        {
            if (entries.Any(e => e.Name == absentName))
                return $"クイックパーツ「{absentName}」が残っています。〈文書パーツ オーガナイザー〉で削除してください。";
            var previousName = JsonExt.Str(d, "renamedFrom");
            if (previousName is not null && entries.Any(e => e.Name == previousName))
                return $"クイックパーツ「{previousName}」が残っています。名前の変更（前の問題）をしてから削除してください。";
            // The entry is gone, but this still passes only when the edits are pending in Building
            // Blocks.dotx.
            return savedChanges ? null : $"クイックパーツ「{absentName}」を削除していません（先に作成と名前の変更の問題を解いてください）。";
        }

        var name = JsonExt.Str(d, "name");
        // Names are compared with ordinal, case-sensitive equality, and duplicates across both
        // templates count.
        var matches = entries.Where(e => e.Name == name).ToList();
        if (matches.Count == 0) return $"クイックパーツ「{name}」がありません。名前を確認してください。";
        if (matches.Count > 1) return $"クイックパーツ「{name}」が複数あります。同じ名前のものは1つにしてください。";
        var match = matches[0];
        if (!match.Template.Equals(BuildingBlocksFile, StringComparison.OrdinalIgnoreCase))
            return "保存先を〈Building Blocks〉にしてください。";
        // Without a "gallery" value the expected gallery index is 1, so an entry with Type.Index 2
        // fails.
        if (match.Gallery != (JsonExt.Get(d, "gallery")?.GetInt32() ?? 1))
            return "ギャラリーを〈クイック パーツ〉にしてください。";
        // 問題文に属性の指定があるときだけ一致を必須にする。
        if (JsonExt.Str(d, "description") is { } wantDescription && match.Description != wantDescription)
            return "説明が問題の指定と違います。";
        if (JsonExt.Str(d, "category") is { } wantCategory && match.Category != wantCategory)
            return "分類が問題の指定と違います。";
        // The spec value is compared with the raw InsertOptions integer.
        if (JsonExt.Get(d, "insertOptions") is { } wantOptions
            && match.InsertOptions != wantOptions.GetInt32()) return "オプションを〈段落のまま挿入〉にしてください。";
        var previous = JsonExt.Str(d, "renamedFrom");
        if (previous is not null && entries.Any(e => e.Name == previous))
            return $"元のクイックパーツ「{previous}」が残っています。新しく作らず、〈プロパティの編集〉で名前を変更してください。";
        return savedChanges ? null : "前回までに保存したクイックパーツが残っています。今回の演習で保存し直してください。";
    }
}
