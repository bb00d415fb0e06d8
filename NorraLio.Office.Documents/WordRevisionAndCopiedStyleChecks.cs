/*
 * Grades Word documents on two tasks: handling tracked revisions, and copying a named style from a
 * template. WordRevisionChecks reads the body of word/document.xml. It then either requires that
 * no revision markup remains and the accepted text matches, or that exactly one paragraph carries
 * the requested tracked change and recording is off. Finally it compares the listed application
 * settings with those captured at start. WordCopiedStyleCheck reduces the template's style and the
 * result's style, both found by display name, to canonical strings and compares them. ReadText
 * renders text as if revisions were accepted or rejected.
 */
using System.Xml.Linq;
using System.Text.Json;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
/// <summary>変更履歴の承諾・拒否、処理後文字列、保存済み設定の未変更を検査する。</summary>
internal sealed class WordRevisionChecks : ICheck<WordGradeContext>
{
    private static readonly XNamespace W = OfficePackage.W;
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var body = ctx.Xml.Part("word/document.xml").Root!.Element(W + "body")!;
        if (d.Bool("all") == true)
        {
            // Any w:ins or w:del, and any element whose local name ends in PrChange
            // (property-change records such as rPrChange), counts as unprocessed.
            if (body.Descendants().Any(n => n.Name == W + "ins" || n.Name == W + "del" || n.Name.LocalName.EndsWith("PrChange", StringComparison.Ordinal)))
                return new(false, label, "処理されていない変更履歴が残っています。");
            // Only direct paragraph children of the body are read, so paragraphs inside tables are
            // left out of the comparison.
            var text = string.Join("\n", body.Elements(W + "p").Select(p => ReadText(p, true)));
            if (text != d.Str("finalText")) return new(false, label, "承諾・拒否した後の本文が指定と異なります。");
        }
        else
        {
            var error = TrackedChangeError(body, d);
            if (error != null) return new(false, label, error);
            // The document is reached through dynamic late binding, so a missing TrackRevisions
            // member fails only at run time.
            dynamic doc = ctx.Document;
            if ((bool)doc.TrackRevisions) return new(false, label, "変更履歴の記録を終了してください。");
        }
        if (d.Get("preserveSettings") is { } required)
            foreach (var item in required.EnumerateArray())
            {
                var name = item.GetString()!;
                // A setting that was not captured at start is a grading-setup error, so it throws
                // instead of failing the candidate.
                if (!ctx.InitialSettings.TryGetValue(name, out var original)) throw new InvalidOperationException("開始時の設定を保存できていません: " + name);
                if (!NativeOffice.Equal(ctx.ReadApplicationSetting(name), original, 0.01))
                    return new(false, label, "指示された箇所以外の変更履歴の設定も変更されています。");
            }
        if (d.Obj("properties") is not null) return WordChecks.Properties(ctx.ReadApplicationSetting, d, label);
        return new(true, label);
    }
    internal static string? TrackedChangeError(XElement body, JsonElement d)
    {
        var before = d.Str("before"); var after = d.Str("after");
        // A direct rewrite with no markup reads the same both ways, so it matches only if before
        // equals after. Zero matches or several identical matches both fail.
        var target = body.Descendants(W + "p").Where(p => ReadText(p, false) == before && ReadText(p, true) == after).ToList();
        if (target.Count != 1) return "指定の本文の変更を、変更履歴として残してください。直接の書き換えや履歴の承諾では条件を満たしません。";
        if (d.Get("unchanged") is { } originals)
            foreach (var original in originals.EnumerateArray())
            {
                var text = original.GetString()!;
                // A protected paragraph must read the same accepted and rejected and hold no
                // ins/del descendant at any depth.
                if (!body.Descendants(W + "p").Any(p => ReadText(p, false) == text && ReadText(p, true) == text && !p.Descendants().Any(n => n.Name == W + "ins" || n.Name == W + "del")))
                    return "指定された範囲の外の文字まで変更されています。指定された見出しの中だけを修正してください。";
            }
        return null;
    }
    /// <summary>
    /// In accept mode deletions are dropped and insertions kept; in reject mode the reverse.
    /// Example: run "A", w:del "B", w:ins "C" gives "AC" accepted and "AB" rejected. pPr and rPr
    /// are skipped so old property snapshots add no text, and rt (ruby text) is skipped.
    /// </summary>
    internal static string ReadText(XElement element, bool accept)
    {
        if (element.Name == W + "pPr" || element.Name == W + "rPr" || element.Name == W + "sectPr" || element.Name == W + "rt") return "";
        if (element.Name == W + "ins" && !accept || element.Name == W + "del" && accept) return "";
        if (element.Name == W + "t" || element.Name == W + "delText") return element.Value;
        if (element.Name == W + "tab") return "\t"; if (element.Name == W + "br") return "\n";
        return string.Concat(element.Elements().Select(e => ReadText(e, accept)));
    }
}
/// <summary>テンプレートの名前付きスタイルを、結果への余計な添付なしでコピーしたことを検査する。</summary>
internal sealed class WordCopiedStyleCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var w = OfficePackage.W;
        // The template path is resolved against the project folder.
        var source = OfficePackage.Open(Path.Combine(ctx.Project.Folder, d.Str("source"))).Part("word/styles.xml")!;
        var styles = ctx.Xml.Part("word/styles.xml")!;
        var name = d.Str("name");
        // SingleOrDefault throws if two styles in one document share the display name.
        XElement? Style(XDocument doc) => doc.Root!.Elements(w + "style").SingleOrDefault(s => (string?)s.Element(w + "name")?.Attribute(w + "val") == name);
        var expected = Style(source) ?? throw new InvalidDataException("コピー元の指定スタイルがありません。");
        var actual = Style(styles);
        if (actual == null) return new(false, label, "指定された名前のスタイルをコピーしてください。");
        // A template style without basedOn that arrives with basedOn shows a newly created style
        // of the same name rather than a copy.
        if (expected.Element(w + "basedOn") == null && actual.Element(w + "basedOn") != null)
            return new(false, label, "同じ名前の新しいスタイルではなく、指定テンプレートのスタイルをコピーしてください。");
        if (Describe(expected, source) != Describe(actual, styles))
            return new(false, label, "名前だけ同じスタイルではなく、指定テンプレートの書式・次の段落のスタイルをコピーしてください。");
        var settings = ctx.Xml.Part("word/settings.xml");
        // Any attachedTemplate element in settings.xml fails the check.
        if (settings?.Descendants(w + "attachedTemplate").Any() == true)
            return new(false, label, "スタイルだけをコピーし、テンプレートは文書へ添付しないでください。");
        return new(true, label);
    }

    /// <summary>
    /// A style that has basedOn throws inside the loop, so only styles without a base can be
    /// described.
    /// </summary>
    private static string Describe(XElement style, XDocument styles)
    {
        var w = OfficePackage.W;
        var e = new XElement(style);
        // Word が自動的に付ける ID などの属性は検査しない
        e.Attributes().Where(a => a.Name != w + "type").Remove();
        var semantic = new HashSet<string>(["basedOn", "next", "link", "pPr", "rPr", "tblPr", "trPr", "tcPr", "tblStylePr"]);
        e.Elements().Where(x => !semantic.Contains(x.Name.LocalName)).Remove();
        foreach (var part in new[] { "pPr", "rPr" })
        {
            var baseElement = styles.Root!.Element(w + "docDefaults")?.Element(w + part + "Default")?.Element(w + part);
            // Each side merges onto its own docDefaults, so equal effective formatting compares
            // equal. Example: template default size 21 with no style size, versus result default
            // 24 with style size 21, both give size 21.
            var merged = baseElement == null ? new XElement(w + part) : new XElement(baseElement);
            if (style.Element(w + "basedOn") != null) throw new InvalidDataException("このコピー元の基準スタイルは未対応です。");
            var specific = style.Element(w + part);
            // 文書の既定値を補った同じ正規形で比較し、書式の異なるスタイルは弾く。
            if (specific != null) Merge(merged, specific);
            if (part == "pPr")
            {
                // Filled in only where absent; existing values are never overwritten.
                Default(merged, w + "widowControl", w + "val", "1");
                Default(merged, w + "spacing", w + "after", "0");
            }
            else
            {
                Default(merged, w + "kern", w + "val", "0");
                // This is the Word 2010 (w14) namespace, so ligatures sits outside w and escapes
                // the toggle normalization below.
                var ligature = (XNamespace)"http://schemas.microsoft.com/office/word/2010/wordml";
                Default(merged, ligature + "ligatures", ligature + "val", "none");
            }
            // トグル式の書式は、"0"・"false"・"off" を "0" に、それ以外を "1" にそろえる
            foreach (var v in merged.Descendants().Where(x => x.Name.Namespace == w && new[] { "keepLines", "keepNext", "widowControl", "topLinePunct", "adjustRightInd", "snapToGrid", "b", "i" }.Contains(x.Name.LocalName)))
                v.SetAttributeValue(w + "val", v.Attribute(w + "val") is { Value: "0" or "false" or "off" } ? "0" : "1");
            e.Element(w + part)?.Remove();
            e.Add(merged);
        }
        // Run after the merge, so references compare by display name; an unresolvable ID throws.
        foreach (var s in e.Elements().Where(x => x.Name == w + "basedOn" || x.Name == w + "next" || x.Name == w + "link"))
        {
            var id = (string?)s.Attribute(w + "val");
            var target = styles.Root!.Elements(w + "style").SingleOrDefault(candidate => (string?)candidate.Attribute(w + "styleId") == id) ?? throw new InvalidDataException("参照先のスタイルを読み取れません。");
            // 参照先のスタイルは版が違うと ID が変わるため、表示名で比較する
            s.SetAttributeValue(w + "val", (string?)target.Element(w + "name")?.Attribute(w + "val"));
        }
        return Describe(e);
    }
    /// <summary>
    /// Builds name[sorted attributes]{sorted children} recursively. Namespace declarations and text
    /// content are ignored, and sibling order does not matter. OrderBy is stable, so same-named
    /// siblings keep their order.
    /// </summary>
    private static string Describe(XElement e) =>
        e.Name + "[" + string.Join(";", e.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => a.Name + "=" + a.Value))
        + "]{" + string.Concat(e.Elements().OrderBy(c => c.Name.ToString()).Select(c => Describe(c))) + "}";
    private static void Default(XElement parent, XName element, XName attribute, string value)
    {
        var item = parent.Element(element);
        if (item == null) parent.Add(item = new XElement(element));
        if (item.Attribute(attribute) == null) item.SetAttributeValue(attribute, value);
    }
    private static void Merge(XElement target, XElement source)
    {
        var w = OfficePackage.W;
        // Children are matched by name to the first target child of that name, and missing ones
        // are deep-copied in.
        foreach (var child in source.Elements())
        {
            var t = target.Element(child.Name);
            if (t == null) { target.Add(new XElement(child)); continue; }
            // val のないトグル式の指定は有効を表すため、既定値の val を消す
            if (child.Name.Namespace == w && child.Attribute(w + "val") == null && new[] { "keepLines", "keepNext", "widowControl", "topLinePunct", "adjustRightInd", "snapToGrid", "b", "i" }.Contains(child.Name.LocalName))
                t.Attribute(w + "val")?.Remove();
            foreach (var attribute in child.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                // フォント名が theme に連なっていると指定値へ結びつかない。見た目を作る値を優先する。
                if (child.Name == w + "rFonts" && attribute.Name.LocalName is "ascii" or "hAnsi" or "eastAsia" or "cs")
                { t.Attribute(w + attribute.Name.LocalName + "Theme")?.Remove(); if (attribute.Name.LocalName == "cs") t.Attribute(w + "cstheme")?.Remove(); }
                t.SetAttributeValue(attribute.Name, attribute.Value);
            }
            // Nested children replace the target's content wholesale instead of merging further.
            if (child.HasElements) { t.RemoveNodes(); t.Add(child.Elements().Select(e => new XElement(e))); }
        }
    }
}
