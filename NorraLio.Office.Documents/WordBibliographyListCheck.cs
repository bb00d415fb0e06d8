/*
 * Grades a Word document by first requiring exactly one field of type 97 in the live document
 * object, then checking the package XML for exactly one content control from the "Bibliographies"
 * gallery. The checks run in order, and the first one that fails returns its reason. To pass, the
 * control must hold a bibliography element and a BIBLIOGRAPHY field code, and it must start with
 * the heading paragraph. It must also sit directly in the body, right after a paragraph whose text
 * equals the "after" setting.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>参考文献: 組み込みの「文献目録」ボックスを見出しの下へ配置している。</summary>
internal sealed class WordBibliographyListCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Bad(string reason) => new(false, label, reason);
        var roots = new List<dynamic>();
        // Field indexes are 1-based, so the loop runs from 1 to Count inclusive.
        for (var i = 1; i <= (int)ctx.Document.Fields.Count; i++)
            if ((int)ctx.Document.Fields[i].Type == 97)
                roots.Add(ctx.Document.Fields[i]);
        if (roots.Count != 1) return Bad("組み込みの文献目録を1つ挿入してください。");

        XNamespace w = OfficePackage.W;
        var boxes = ctx.Xml.Part("word/document.xml").Descendants(w + "sdt")
            .Where(e => (string)e.Element(w + "sdtPr")?.Element(w + "docPartObj")?.Element(w + "docPartGallery")
                ?.Attribute(w + "val") == "Bibliographies").ToList();
        if (boxes.Count != 1) return Bad("「文献目録の挿入」だけではなく、組み込みの「文献目録」を選んでください。");
        var box = boxes[0];
        var content = box.Element(w + "sdtContent");
        // Field codes can be split across runs, so every instrText is joined first, and TrimStart
        // lets a code such as " BIBLIOGRAPHY " still match.
        var instr = string.Concat(content?.Descendants(w + "instrText").Select(e => e.Value) ?? Array.Empty<string>())
            .TrimStart();
        if (content is null || !content.Descendants(w + "bibliography").Any()
            || !System.Text.RegularExpressions.Regex.IsMatch(instr, @"^BIBLIOGRAPHY(\s|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return Bad("目録の自動更新用フィールドを残してください。");
        var header = string.Concat(content.Elements(w + "p").FirstOrDefault()?.Descendants(w + "t").Select(e => e.Value)
            ?? Array.Empty<string>());
        if (header != "文献目録") return Bad("組み込みの種類と見出し「文献目録」を確認してください。");
        // Only the immediately preceding sibling counts, so any paragraph between the heading and
        // the box fails.
        var prev = box.ElementsBeforeSelf().LastOrDefault();
        var prevText = string.Concat(prev?.Descendants(w + "t").Select(e => e.Value) ?? Array.Empty<string>());
        if (box.Parent?.Name != w + "body" || prev?.Name != w + "p" || prevText != JsonExt.Str(d, "after"))
            return Bad("指定の見出しの次の段落に文献目録を挿入してください。");
        return new(true, label);
    }
}
