/*
 * Grades whether the format revisions in a Word body were rejected while its insert and delete
 * revisions were kept, by comparing the body with the starting package. Evaluate returns null on a
 * pass, or the message for the first rule that fails, and Run wraps that into a result. Format
 * reduces a run's properties to a comparable signature, and FormatsOf gives that signature for
 * each character of a text found in the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// word.formatRevisionsRejected — 書式の変更履歴（rPrChange 等）を、挿入・削除の変更履歴は残したまま、
// すべて「拒否（元に戻す）」になっているかを採点する。「承諾」すると書式が変わり検出される。
internal sealed class WordFormatRevisionsRejectedCheck : ICheck<WordGradeContext>
{
    internal const string Type = "word.formatRevisionsRejected";
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
        => WordResultChecks.Result(Evaluate(ctx.Xml, WordResultChecks.Original(ctx), d), label);

    internal static string Evaluate(OfficePackage xml, OfficePackage original, JsonElement d)
    {
        var body = WordXml.Body(xml);
        var originalBody = WordXml.Body(original);
        if (!originalBody.Descendants().Any(IsFormatChange)) throw new InvalidDataException("開始ファイルに書式の変更履歴がありません。");
        // 挿入・削除の変更履歴は、開始時の数だけ残っていなければならない
        var remaining = body.Descendants().Where(e => e.Name == WordXml.W + "ins" || e.Name == WordXml.W + "del").Select(Revision).ToList();
        // Removing one match per original revision means duplicates count: two identical original
        // insertions need two surviving ones. Extra revisions in the result do not fail.
        foreach (var revision in originalBody.Descendants().Where(e => e.Name == WordXml.W + "ins" || e.Name == WordXml.W + "del").Select(Revision))
            if (!remaining.Remove(revision)) return "挿入・削除の変更履歴は残してください。〈挿入と削除〉の表示を外し、書式設定の変更履歴だけを表示してから拒否してください。";
        if (body.Descendants().Any(IsFormatChange)) return "書式設定の変更履歴が残っています。表示したすべての変更を拒否（元に戻す）してください。";
        // 開始時の各変更箇所（rPrChange）で、拒否後の本文が持つ書式が変更前の書式と一致している必要がある。
        foreach (var run in originalBody.Descendants(WordXml.W + "r").Where(r => r.Element(WordXml.W + "rPr")?.Element(WordXml.W + "rPrChange") != null))
        {
            var text = string.Concat(run.Elements(WordXml.W + "t").Select(t => t.Value));
            // Runs without w:t text cannot be located in the result, so they are skipped.
            if (text.Length == 0) continue;
            // The rPr nested inside rPrChange holds the properties from before the change, which
            // is what rejecting restores.
            var expected = Format(run.Element(WordXml.W + "rPr").Element(WordXml.W + "rPrChange").Element(WordXml.W + "rPr"));
            var formats = FormatsOf(xml, text);
            // Null means the text was found nowhere, or in more than one paragraph position.
            if (formats == null) return "変更履歴の付いていた本文は書き換えないでください。";
            if (formats.Any(f => f != expected)) return "書式の変更が元に戻っていません。承諾（反映）ではなく、拒否（元に戻す）してください。";
        }
        return null;
    }

    /// <summary>
    /// Matches any w: element whose local name ends in PrChange, such as rPrChange or pPrChange,
    /// plus numberingChange.
    /// </summary>
    static bool IsFormatChange(XElement e) => e.Name.Namespace == WordXml.W && (e.Name.LocalName.EndsWith("PrChange", StringComparison.Ordinal) || e.Name.LocalName == "numberingChange");
    /// <summary>
    /// The key is the element kind plus its text, so a w:ins holding "ab" gives "ins:ab". Deleted
    /// text is read from delText.
    /// </summary>
    static string Revision(XElement e) => e.Name.LocalName + ":" + string.Concat(e.Descendants().Where(t => t.Name == WordXml.W + "t" || t.Name == WordXml.W + "delText").Select(t => t.Value));

    static readonly string[] Compared = ["b", "i", "u", "strike", "dstrike", "color", "highlight", "sz", "shd"];
    /// <summary>
    /// Every compared name appears in a fixed order, with an empty value when absent. A u without
    /// val counts as "single", and u val "none" equals no underline. Other val values are
    /// uppercased, so "ff0000" matches "FF0000". For shd, only fill is compared.
    /// </summary>
    static string Format(XElement rPr) => string.Join(";", Compared.Select(name =>
    {
        var e = rPr?.Element(WordXml.W + name);
        if (e == null) return name + "=";
        if (name is "b" or "i" or "strike" or "dstrike") return name + "=" + WordXml.On(e);
        if (name == "u") return name + "=" + ((string)e.Attribute(WordXml.W + "val") == "none" ? "" : (string)e.Attribute(WordXml.W + "val") ?? "single");
        if (name == "shd") return name + "=" + (string)e.Attribute(WordXml.W + "fill");
        return name + "=" + ((string)e.Attribute(WordXml.W + "val"))?.ToUpperInvariant();
    }));
    static List<string> FormatsOf(OfficePackage xml, string text)
    {
        var found = new List<List<string>>();
        foreach (var paragraph in WordXml.Paragraphs(xml))
        {
            var chars = new List<(char Ch, string Format)>();
            // Only runs whose nearest paragraph is this one are taken, so a run inside a nested
            // paragraph is not counted twice.
            foreach (var run in paragraph.Descendants(WordXml.W + "r").Where(r => WordXml.Visible(r) && r.Ancestors(WordXml.W + "p").First() == paragraph))
            {
                var format = Format(run.Element(WordXml.W + "rPr"));
                foreach (var textElement in run.Elements(WordXml.W + "t")) chars.AddRange(textElement.Value.Select(c => (c, format)));
            }
            var all = new string(chars.Select(c => c.Ch).ToArray());
            // The search restarts at i + 1, so overlapping matches count: "aa" in "aaa" is found
            // twice.
            for (var i = all.IndexOf(text, StringComparison.Ordinal); i >= 0; i = all.IndexOf(text, i + 1, StringComparison.Ordinal))
                found.Add(chars.Skip(i).Take(text.Length).Select(c => c.Format).ToList());
        }
        // The text must occur exactly once in the whole body, and a match cannot span paragraphs.
        return found.Count == 1 ? found[0] : null;
    }
}
