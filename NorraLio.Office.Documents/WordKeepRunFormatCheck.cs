/*
 * Checks that, for a chosen set of run properties, the formatting of given text spans in the
 * answer document still matches the starting document. Evaluate reads the property list and the
 * samples from the JSON definition. For each sample, Characters finds the span's per-character run
 * properties in both packages, and Value turns each property into a comparable string. The result
 * is null when every sample matches, or the ng message at the first difference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// 指定された文字列にだけ指定された属性を付ける問題。その文字列の書式を
/// 「定めた属性」に当たるプロパティごとに並べ、開始時の文書と比べる。
/// これで属性を足す方法はほぼ防げる。
///
/// 確かめる文字列が段落の中で1か所に決まらなければ、開始時の文書では故障とし、
/// 解答の文書では書式が変わったものと見る。
/// </summary>
internal sealed class WordKeepRunFormatCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        => WordExpertXml.Result(Evaluate(ctx.Xml, WordExpertXml.Original(ctx), d), label);

    internal static string? Evaluate(OfficePackage actual, OfficePackage original, JsonElement d)
    {
        var props = d.Get("properties")!.Value.EnumerateArray()
            .Select(e => e.GetString()!).ToList();
        var ng = d.Str("ng") ?? "指定された文字列以外の書式も変わっています。指定された文字列だけに設定してください。";
        foreach (var s in d.Get("samples")!.Value.EnumerateArray())
        {
            var text = s.Str("text")!;
            var inParagraph = s.Str("inParagraph") ?? text;
            // 開始時の文書で確かめる文字が1か所に決まらないなら、結果に出さず故障にする
            var before = Characters(original, text, inParagraph)
                ?? throw new InvalidDataException($"開始時の文書で確かめる文字が1か所に決まりません: {text}");
            var after = Characters(actual, text, inParagraph);
            if (after == null) return ng;   // 文字列そのものが消えたら、書式が変わったものと見る
            // Both lists have exactly text.Length entries, because Characters takes text.Length
            // items from a full match.
            for (var i = 0; i < text.Length; i++)
                foreach (var p in props)
                    if (Value(before[i], p) != Value(after[i], p))
                        return ng;
        }
        return null;
    }

    /// <summary>onOff のための指定。この問題が使うプロパティであり、
    /// Word の onOff 属性はただ(または既定値でない値)でオンを表す</summary>
    private static readonly HashSet<string> Toggles = new(StringComparer.Ordinal)
        { "b", "bCs", "i", "iCs", "caps", "smallCaps", "strike", "dstrike", "vanish" };

    private static List<XElement>? Characters(OfficePackage pkg, string text, string inParagraph)
    {
        XNamespace W = WordExpertXml.W;
        // txbxContent の中は別の段落。他の段落と取り違えないように除いて探す
        var paragraphs = WordExpertXml.Body(pkg).Descendants(W + "p")
            .Where(p => !p.Ancestors(W + "txbxContent").Any()
                        && WordExpertXml.ParagraphText(p).Contains(inParagraph, StringComparison.Ordinal))
            .ToList();
        // Zero or several matching paragraphs both count as not uniquely located.
        if (paragraphs.Count != 1) return null;
        var paragraph = paragraphs[0];
        var chars = new List<(char C, XElement? RPr)>();
        foreach (var t in paragraph.Descendants(W + "t"))
        {
            // Skips text whose nearest paragraph is a nested one, and ruby text, so only the
            // paragraph's own characters are counted.
            if (t.Ancestors(W + "p").First() != paragraph || WordExpertXml.InRubyText(t)) continue;
            // Each character is paired with its run's rPr. A run without rPr gives null, which
            // Value reads as "" for every property.
            var rPr = t.Parent?.Element(W + "rPr");
            foreach (var c in t.Value) chars.Add((c, rPr));
        }
        var str = new string(chars.Select(c => c.C).ToArray());
        var i = str.IndexOf(text, StringComparison.Ordinal);
        // The second search starts at i + 1, so overlapping repeats also fail. For example, "aa"
        // in "aaa" is found at 0 and again at 1.
        if (i < 0 || str.IndexOf(text, i + 1, StringComparison.Ordinal) >= 0) return null;
        return chars.Skip(i).Take(text.Length).Select(c => c.RPr).ToList();
    }

    private static string Value(XElement? rpr, string property)
    {
        XNamespace W = WordExpertXml.W;
        // A name such as "u.val" splits at the first dot into element u and attribute w:val.
        var parts = property.Split('.', 2);
        var element = rpr?.Element(W + parts[0]);
        if (parts.Length == 2) return (string?)element?.Attribute(W + parts[1]) ?? "";
        if (Toggles.Contains(parts[0]))
            return WordExpertXml.On(element) ? "on" : "";
        // Attributes are sorted by full name, so their order in the XML does not affect the
        // comparison.
        return element == null ? ""
            : string.Join(";", element.Attributes().OrderBy(a => a.Name.ToString(),
                StringComparer.Ordinal).Select(a => a.Name.LocalName + "=" + a.Value));
    }
}
