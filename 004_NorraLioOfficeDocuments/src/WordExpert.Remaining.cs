using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// 文書のマクロのコードを採点する。
/// </summary>
internal sealed class WordMacroCodeCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var known = OriginalModules(ctx.Project.FilePath);
        var actual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // NewMacros is always read even when the material lacks it, because the macro the user
        // records lands there.
        foreach (var name in known.Keys.Append("NewMacros").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Modules are fetched one at a time, so a module that cannot be read leaves only its
            // own key missing instead of losing every result.
            var part = WordMacroCopyCheck.Snapshot(ctx, [name]);
            if (part != null)
            {
                foreach (var pair in part) actual[pair.Key] = pair.Value;
            }
        }
        // 教材のモジュールがすべて読み取れたかを、取出しの結果で判定する。
        if (known.Keys.Any(k => !actual.ContainsKey(k)))
        {
            return new CheckResult(false, label,
                "文書のマクロを読み取れませんでした。マクロの記録を終了し、VBE（Visual Basic Editor）を閉じてから、もう一度採点してください。");
        }
        return WordExpertXml.Result(Evaluate(actual, known, d), label);
    }

    /// <summary>文書に入れる前の教材にあった標準モジュール。ThisDocument は入れた時点で中身が変わる</summary>
    internal static Dictionary<string, string> OriginalModules(string file) =>
        VbaProject.ReadModules(OfficePackage.Open(file).BinaryPart("word/vbaProject.bin"))
            .Where(kv => !kv.Key.Equals("ThisDocument", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

    // 全角・半角の違いと大文字・小文字の違いを無視して名前を比べる
    internal static string Name(string name) => name.Normalize(NormalizationForm.FormKC).ToUpperInvariant();

    /// <summary>全モジュールからマクロを取る</summary>
    internal static Dictionary<string, string> Procedures(IEnumerable<string> modules)
    {
        var procs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var module in modules)
        {
            // Converting CRLF to LF first lets ^ and \n mark line starts; without it the trailing
            // \r would stay in the captured lines until Trim.
            foreach (Match m in Regex.Matches(module.Replace("\r\n", "\n"),
                @"^[ \t]*(?:(?:Public|Private)[ \t]+)?Sub[ \t]+([^\s(]+)[ \t]*\([^\n]*\n(.*?)^[ \t]*End[ \t]+Sub", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // 空行・コメント行・Attribute 行は比べない
                var code = m.Groups[2].Value.Split('\n').Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith("'") && !l.StartsWith("Attribute ", StringComparison.OrdinalIgnoreCase));
                // Names go through Name, so a sub declared twice under names that differ only in
                // width or case keeps just the body found last.
                procs[Name(m.Groups[1].Value)] = string.Join("\n", code);
            }
        }
        return procs;
    }

    /// <summary>
    /// Returns null when every condition is met, otherwise the message to show; the checks run in
    /// order and the first failure wins.
    /// </summary>
    internal static string? Evaluate(IReadOnlyDictionary<string, string> actualModules,
        IReadOnlyDictionary<string, string> originalModules, JsonElement d)
    {
        // かっこの後と , の前の空白はVBEの表示の名残。半角スペースの個数には意味がない
        static string Spaces(string code) =>
            Regex.Replace(Regex.Replace(code, @"[ \t]*([=(),])[ \t]*", "$1"), @"[ \t]+", " ");
        var procs = Procedures(actualModules.Values);
        var name = d.Str("sub");
        if (!procs.TryGetValue(Name(name), out var code))
            return $"現在の文書にマクロ「{name}」がありません。マクロの保存先は、この文書にしてください。";
        var absent = d.Str("absent");
        if (absent != null && procs.ContainsKey(Name(absent)))
            return $"元のマクロ「{absent}」が残っています。名前を変更してください。";
        foreach (var re in d.Get("contains")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
        {
            if (!Regex.IsMatch(code, re.GetString()!, RegexOptions.IgnoreCase))
                return d.Str("ng") ?? "マクロの内容が問題の指定と違います。";
        }
        var origin = d.Str("sameAs");
        if (origin != null)
        {
            // A missing source macro means the exercise data is broken, not the answer, so it
            // throws rather than marking the answer wrong.
            if (!Procedures(originalModules.Values).TryGetValue(Name(origin), out var original))
                throw new InvalidDataException($"元のマクロが教材にありません: {origin}");
            // Each replacement runs in JSON order on the result of the one before, so a later
            // pattern must match text as the earlier ones left it.
            foreach (var r in d.Get("replace")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
                original = Regex.Replace(original, r.GetProperty("pattern").GetString()!, r.GetProperty("with").GetString()!);
            // Both sides pass through Spaces first, so "Call X ( a , b )" and "Call X(a,b)"
            // compare equal; this makes the check ignore spacing but not changes to names or
            // literals.
            if (Spaces(code) != Spaces(original))
                return d.Str("ng") ?? "マクロの内容が問題の指定と違います。指定の箇所だけを変更してください。";
        }
        return null;
    }
}

internal static class WordExpertRemainingChecks
{
    internal static CheckRegistry<WordGradeContext> AddWordExpertRemaining(this CheckRegistry<WordGradeContext> registry) =>
        registry
            .Add("word.docDefaultFont", new WordDocDefaultFontCheck())
            .Add("word.combine", new WordCombineCheck())
            .Add("word.keepRunFormat", new WordKeepRunFormatCheck())
            .Add("word.restriction", new WordRestrictionCheck())
            .Add("word.styleDefinition", new WordStyleDefinitionCheck())
            .Add("word.savedTemplate", new WordSavedTemplateCheck())
            .Add("word.designFile", new WordDesignFileCheck())
            .Add("word.qatControl", new WordQatControlCheck())
            .Add("word.macroSecurity", new WordMacroSecurityCheck())
            .Add("word.buildingBlock", new WordBuildingBlockCheck())
            .Add("word.mergeRecipients", new WordMergeRecipientsCheck())
            .Add("word.mergeSourceEdit", new WordMergeSourceEditCheck())
            .Add("word.mergeNewList", new WordMergeNewListCheck())
            .Add("word.macroCode", new WordMacroCodeCheck());
}
