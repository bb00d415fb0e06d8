using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraLio.Core;

/// <summary>
/// マクロのコード（<see cref="VbaProject.ReadModules"/> のモジュール）を問題の指定と比べる規則。
/// </summary>
public static class VbaMacroCode
{
    // 全角・半角の違いと大文字・小文字の違いを無視して名前を比べる
    public static string NameKey(string name) => name.Normalize(NormalizationForm.FormKC).ToUpperInvariant();

    /// <summary>全モジュールからマクロを取る</summary>
    public static Dictionary<string, string> Procedures(IEnumerable<string> modules)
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
                // Names go through NameKey, so a sub declared twice under names that differ only in
                // width or case keeps just the body found last.
                procs[NameKey(m.Groups[1].Value)] = string.Join("\n", code);
            }
        }
        return procs;
    }

    /// <summary>
    /// Returns null when every condition is met, otherwise the message to show; the checks run in
    /// order and the first failure wins. noun names the file holding the macros in the message.
    /// </summary>
    public static string? Evaluate(IReadOnlyDictionary<string, string> actualModules,
        IReadOnlyDictionary<string, string> originalModules, JsonElement d, string noun = "文書")
    {
        // かっこの後と , の前の空白はVBEの表示の名残。半角スペースの個数には意味がない
        static string Spaces(string code) =>
            Regex.Replace(Regex.Replace(code, @"[ \t]*([=(),])[ \t]*", "$1"), @"[ \t]+", " ");
        var procs = Procedures(actualModules.Values);
        var name = d.Str("sub");
        if (!procs.TryGetValue(NameKey(name), out var code))
            return $"現在の{noun}にマクロ「{name}」がありません。マクロの保存先は、この{noun}にしてください。";
        var absent = d.Str("absent");
        if (absent != null && procs.ContainsKey(NameKey(absent)))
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
            if (!Procedures(originalModules.Values).TryGetValue(NameKey(origin), out var original))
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
