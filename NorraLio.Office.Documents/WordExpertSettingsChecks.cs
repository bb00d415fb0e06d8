/*
 * Grades Word tasks that change settings: a saved design part (colour scheme, font set, theme or
 * style set), a quick access toolbar entry, the macro security registry value, and the document's
 * default East Asian font. Each check's Run gathers its inputs: the current package, the
 * start-of-task package reopened from the project path, user files, the registry or the officeUI
 * file. It passes them to a static Evaluate that returns null on success or a message for the
 * user. WordExpertXml.Result turns that into a CheckResult, and WordExpertXml also holds the
 * shared helpers for reading styles, paragraphs and revisions.
 */
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// Passes only when a design part of the requested kind and name exists, was written during this
/// task, changes only the intended setting and, for colours and fonts, is applied to the current
/// document.
/// </summary>
internal sealed class WordDesignFileCheck : ICheck<WordGradeContext>
{
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var files = WordExpertUserFiles.CandidateFiles(d, ctx.Application);
        // The freshness test is passed in as a predicate and the start package as a separate
        // argument, so Evaluate itself only reads files and XML.
        var error = Evaluate(files, ctx.Xml, WordExpertUserFiles.ChangedSinceStart(ctx), d, WordExpertXml.Original(ctx));
        return WordExpertXml.Result(error, label);
    }

    // 「デザインの保存」ダイアログで開くフォルダの配下にある部品の置き場。
    internal static string Relative(string kind, string name) => kind switch
    {
        "colors" => Path.Combine("Theme Colors", name + ".xml"),
        "fonts" => Path.Combine("Theme Fonts", name + ".xml"),
        "theme" => name + ".thmx",
        "styleSet" => name + ".dotx",
        _ => throw new InvalidDataException("保存するデザインの種類が不明です: " + kind),
    };

    /// <summary>
    /// Checks run in a fixed order: the file exists, then it is fresh, then the kind-specific
    /// content checks. The first failure returns its message.
    /// </summary>
    internal static string? Evaluate(IEnumerable<string> candidates, OfficePackage document,
        Func<string, bool> changedSinceStart, JsonElement d, OfficePackage original)
    {
        XNamespace a = OfficePackage.A;
        string kind = d.Str("kind"), name = d.Str("name");
        // Any kind other than the first three is labelled and graded as a style set here, whereas
        // Relative throws for an unknown kind.
        string label = kind switch
        {
            "colors" => "配色パターン",
            "fonts" => "フォントセット",
            "theme" => "テーマ",
            _ => "スタイルセット",
        };
        // Candidates that do not exist are dropped. With none left, the user is told the part is
        // missing, since Word may have saved it under a numbered name instead.
        var files = candidates.Where(File.Exists).ToList();
        if (files.Count == 0)
            return label + "「" + name + "」が保存されていません。名前を確認してください"
                + "（同じ名前が残っていると、Word が名前に番号を付けることがあります）。";

        // 以前の課題で残ったもの（開始時点からあるもの・コピーへ保存し直されていないもの）では間に合わない。
        var fresh = files.FirstOrDefault(changedSinceStart);
        // Only the first existing candidate that has changed since the start is graded. If none
        // has changed, colours and fonts must be deleted and recreated, while themes and style
        // sets can simply be overwritten.
        if (fresh == null)
            return kind is "colors" or "fonts"
                ? $"前回までに作った{label}「{name}」が残っています。〈デザイン〉タブの一覧で右クリック→削除してから（番号の付いたものも）作り直してください。"
                : $"前回までに作った{label}「{name}」が残っています。今回の文書で保存し直してください（上書きで構いません）。";

        // Theme roots of the current and start packages. Either may be null, and the
        // null-conditional checks below then fail rather than throw.
        var theme = document.Part("word/theme/theme1.xml")?.Root;
        var start = original.Part("word/theme/theme1.xml")?.Root;
        switch (kind)
        {
            case "colors":
            {
                var scheme = Load(fresh);
                // The saved file's root must be an a:clrScheme whose name attribute equals the
                // requested name exactly.
                if (scheme?.Name != a + "clrScheme" || (string?)scheme.Attribute("name") != name)
                    return "保存された配色パターンを読み取れません。";
                // 部品は配色パターン1つがファイル1つなので、アクセント 1 以外の色が変わっていないことも確認する。
                string? accent = d.Str("accent1");
                // Hex colours compare case-insensitively, so "C00000" matches "c00000". If the
                // data has no accent1, this passes only when the saved scheme has no srgbClr value
                // either.
                if (!string.Equals(Accent(scheme), accent, StringComparison.OrdinalIgnoreCase))
                    return "アクセント 1 の色が問題の指定（赤・緑・青の値）と違います。";
                // Every child of the start theme's colour scheme except accent1 must have a
                // same-named child in the saved file that is deeply equal after normalising. If
                // the start theme has no colour scheme, Same returns false and this fails.
                if (!Same(scheme, start?.Descendants(a + "clrScheme").FirstOrDefault(), e => e.Name == a + "accent1"))
                    return "アクセント 1 以外の色まで変わっています。アクセント 1 だけを変更してください。";
                // The current theme's first colour scheme must carry the same name and accent,
                // which shows the scheme was applied to the document and not just saved.
                var now = theme?.Descendants(a + "clrScheme").FirstOrDefault();
                if ((string?)now?.Attribute("name") != name || !string.Equals(Accent(now), accent, StringComparison.OrdinalIgnoreCase))
                    return "作成した配色パターンが現在の文書に適用されていません。";
                return null;
            }
            case "fonts":
            {
                var font = Load(fresh);
                if (font?.Name != a + "fontScheme" || (string?)font.Attribute("name") != name)
                    return "保存されたフォントセットを読み取れません。";
                string? major = d.Str("majorEastAsia");
                // EastAsia reads the heading (majorFont) East Asian typeface, and the comparison
                // is exact and case-sensitive.
                if (EastAsia(font) != major)
                    return "見出しのフォント（日本語）が問題の指定と違います。";
                var from = start?.Descendants(a + "fontScheme").FirstOrDefault();
                // Only these three typefaces are compared with the start scheme. If the start has
                // no font scheme, every value there is null, so any typeface present in the saved
                // file fails.
                if (new[] { ("majorFont", "latin"), ("minorFont", "latin"), ("minorFont", "ea") }
                    .Any(x => TypeFace(font, x.Item1, x.Item2) != TypeFace(from, x.Item1, x.Item2)))
                    return "見出しの日本語フォント以外（英数字用・本文）まで変わっています。見出しのフォント（日本語）だけを変更してください。";
                var now = theme?.Descendants(a + "fontScheme").FirstOrDefault();
                if ((string?)now?.Attribute("name") != name || EastAsia(now) != major)
                    return "作成したフォントセットが現在の文書に適用されていません。";
                return null;
            }
            case "theme":
            {
                XElement? saved = null;
                // TryOpen yields null for a file that cannot be opened as a package, which is
                // reported as unreadable, the same as a package without a theme.
                var pkg = WordExpertUserFiles.TryOpen(fresh);
                if (pkg != null) saved = WordExpertUserFiles.Theme(pkg);
                if (saved == null || theme == null)
                    return "保存されたテーマを読み取れません。";

                // A theme counts as matching when its scheme names, accent 1 colour and heading
                // East Asian font all equal those of the saved theme. The saved theme passes if it
                // matches either the current or the start theme.
                bool Compatible(XElement? other) =>
                    other != null
                    && new[] { "clrScheme", "fontScheme" }.All(n => (string?)Find(saved!, n)?.Attribute("name") == (string?)Find(other, n)?.Attribute("name"))
                    && string.Equals(Accent(Find(saved!, "clrScheme")), Accent(Find(other, "clrScheme")), StringComparison.OrdinalIgnoreCase)
                    && EastAsia(Find(saved!, "fontScheme")) == EastAsia(Find(other, "fontScheme"));

                // 保存したときには文書のテーマと同じのはずだが、保存後に色やフォントを変えた人が文書のほうのテーマを
                // 作り変えるため、今の状態も見る。
                if (!Compatible(theme) && !Compatible(start))
                    return "現在の文書のテーマ（配色・フォント）と違う内容が保存されています。";
                return null;
            }
            default:
            {
                // The style set file is opened as a package and its styles part is read. Only
                // style display names are compared, not their formatting.
                var source = WordExpertUserFiles.TryOpen(fresh);
                XElement? saved = source == null ? null : WordExpertXml.Styles(source);
                if (saved == null)
                    return "保存されたスタイルセットを読み取れません。";
                var w = WordExpertXml.W;
                // Case-insensitive set of display names in the saved styles. Styles without a name
                // add null to the set.
                var names = saved.Elements(w + "style")
                    .Select(s => (string?)s.Element(w + "name")?.Attribute(w + "val"))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // For each distinct pStyle id used by a body paragraph, the display name is looked
                // up in the document's styles. Ids without a matching style are dropped, and
                // paragraphs with no pStyle are ignored. For example, a paragraph with style id
                // "1" named "heading 1" requires a saved style named "Heading 1" in any casing. If
                // no paragraph names a style, the list is empty and the check fails.
                var docStyles = WordExpertXml.Styles(document);
                // 文書の段落で使っているスタイルが、保存したスタイルセットにすべて含まれていること。
                var should = WordExpertXml.Body(document).Descendants(w + "p")
                    .Select(WordExpertXml.ParagraphStyle).Where(id => id != null)
                    .Distinct()
                    .Select(id => (string?)docStyles!.Elements(w + "style")
                        .FirstOrDefault(s => (string?)s.Attribute(w + "styleId") == id)?.Element(w + "name")?.Attribute(w + "val"))
                    .Where(n => n != null).Select(n => n!).ToList();
                if (should.Count == 0 || should.Any(n => !names.Contains(n)))
                    return "現在の文書のスタイルが保存されていません。〈新しいスタイル セットとして保存〉を使ってください。";
                return null;
            }
        }

        string? Accent(XElement? scheme) =>
            (string?)scheme?.Element(a + "accent1")?.Element(a + "srgbClr")?.Attribute("val");
        string? EastAsia(XElement? scheme) =>
            (string?)scheme?.Element(a + "majorFont")?.Element(a + "ea")?.Attribute("typeface");
        string? TypeFace(XElement? scheme, string part, string script) =>
            (string?)scheme?.Element(a + part)?.Element(a + script)?.Attribute("typeface");
        // Find returns the first match in document order anywhere under the root, so it locates
        // the scheme whether the root is a theme or the scheme itself.
        XElement? Find(XElement root, string n) => root.Descendants(a + n).FirstOrDefault();
    }

    /// <summary>
    /// The file is read through ReadShared into memory and then parsed. Any exception yields null,
    /// which callers report as an unreadable file.
    /// </summary>
    internal static XElement? Load(string f)
    {
        try { return XDocument.Load(new MemoryStream(WordSavedFileCheck.ReadShared(f))).Root; }
        catch { return null; }
    }

    /// <summary>
    /// Returns false if either side is null. Only the start element's children, minus those
    /// skipped, must have an equal counterpart (the first same-named child of saved), so extra
    /// children in saved are not examined.
    /// </summary>
    internal static bool Same(XElement? saved, XElement? start, Func<XElement, bool> skip) =>
        saved != null && start != null && start.Elements().Where(e => !skip(e))
            .All(e => saved.Element(e.Name) is { } other && XNode.DeepEquals(WordExpertUserFiles.Normalize(other), WordExpertUserFiles.Normalize(e)));
}


/// <summary>
/// Grades whether a given control is on Word's quick access toolbar by reading the per-user UI
/// customisation file.
/// </summary>
internal sealed class WordQatControlCheck : ICheck<WordGradeContext>
{
    internal static string OfficeUiFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Office", "Word.officeUI");

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        // The control's idQ comes from the check data.
        var error = Evaluate(OfficeUiFile, d.Str("idQ")!);
        return WordExpertXml.Result(error, label);
    }

    internal static string? Evaluate(string file, string idQ)
    {
        if (!File.Exists(file))
            return "クイックアクセスツールバーの設定（〈上書き保存〉の追加）を確認できません。"
                + "ツールバーの右の▼から〈上書き保存〉にチェックを付けてください。";
        XDocument xml;
        // The file is decoded as UTF-8 and parsed, and any read or parse failure becomes an
        // unreadable-settings message.
        try { xml = XDocument.Parse(Encoding.UTF8.GetString(WordSavedFileCheck.ReadShared(file))); }
        catch { return "クイックアクセスツールバーの設定を読み取れません。"; }
        XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
        // Only the first qat element is searched, and within it the last control with the matching
        // idQ decides. A missing visible attribute counts as shown, while "false" or "0" counts as
        // absent.
        var control = xml.Descendants(ns + "qat").FirstOrDefault()
            ?.Descendants(ns + "control").LastOrDefault(c => (string?)c.Attribute("idQ") == idQ);
        if (control == null || (string?)control.Attribute("visible") is "false" or "0")
            return "クイックアクセスツールバーに〈上書き保存〉がありません。"
                + "ツールバーの右の▼から〈上書き保存〉を選んでください。";
        return null;
    }
}


// マクロのセキュリティ設定。レジストリに値がないときは既定値（2）として扱う。
internal sealed class WordMacroSecurityCheck : ICheck<WordGradeContext>
{
    /// <summary>
    /// The registry key path includes the version reported for the running application. A missing
    /// key, a missing value or a non-integer value leaves the value null.
    /// </summary>
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        int? value = null;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\" + WordExpertUserFiles.OfficeVersion(ctx.Application) + @"\Word\Security"))
            if (key?.GetValue("VBAWarnings") is int n) value = n;
        // The expected value is the "equals" integer from the check data.
        return WordExpertXml.Result(Evaluate(value, d.Get("equals")!.Value.GetInt32()), label);
    }

    internal static string? Evaluate(int? value, int expected)
    {
        // A missing value is treated as 2. With an expected value of 3, no value fails; with an
        // expected value of 2, no value passes.
        if ((value ?? 2) != expected)
            return "マクロの設定が問題の指定と違います。"
                + "〈デジタル署名されたマクロを除き、すべてのマクロを無効にする〉を選んでください。";
        return null;
    }
}


// 保存された文書のパッケージの XML を読むための共通処理。
internal static class WordExpertXml
{
    internal static readonly XNamespace W = OfficePackage.W;
    internal static readonly XNamespace W14 = "http://schemas.microsoft.com/office/word/2010/wordml";

    /// <summary>
    /// Reads a toggle element such as w:b. An absent element is off, an element without w:val is
    /// on, and otherwise only "1", "true" and "on" count as on.
    /// </summary>
    internal static bool On(XElement? e)
    {
        if (e == null) return false;
        var v = (string?)e.Attribute(W + "val");
        return v == null || v is "1" or "true" or "on";
    }

    /// <summary>
    /// Unlike On, a missing attribute counts as off.
    /// </summary>
    internal static bool OnAttribute(XAttribute? a)
    {
        var v = (string?)a;
        return v is "1" or "true" or "on";
    }

    internal static XElement? Styles(OfficePackage pkg) => pkg.Part("word/styles.xml")?.Root;

    /// <summary>
    /// Looks a style up by display name, case-insensitively, and returns the first match.
    /// </summary>
    internal static XElement? Style(OfficePackage pkg, string name)
    {
        var styles = Styles(pkg);
        return styles?.Elements(W + "style")
            .FirstOrDefault(s => string.Equals((string?)s.Element(W + "name")?.Attribute(W + "val"), name, StringComparison.OrdinalIgnoreCase));
    }

    internal static string? StyleId(OfficePackage pkg, string name) => (string?)Style(pkg, name)?.Attribute(W + "styleId");

    // 段落スタイルを指定していない段落の書式の出どころ。
    internal static XElement? DefaultParagraphStyle(OfficePackage pkg)
    {
        var styles = Styles(pkg);
        // The paragraph style marked w:default, which applies to paragraphs that name no style.
        return styles?.Elements(W + "style")
            .FirstOrDefault(s => (string?)s.Attribute(W + "type") == "paragraph" && OnAttribute(s.Attribute(W + "default")));
    }

    /// <summary>
    /// Throws when the document part or its body is missing, rather than returning null.
    /// </summary>
    internal static XElement Body(OfficePackage pkg) =>
        pkg.Part("word/document.xml")?.Root?.Element(W + "body") ?? throw new InvalidDataException("本文を読み取れません。");

    /// <summary>
    /// Used by ParagraphText and RevisionText to skip ruby annotation text.
    /// </summary>
    internal static bool InRubyText(XElement e) => e.Ancestors(W + "rt").Any();

    // 段落の本文（ルビ <rt> の文字は除く）。
    internal static string ParagraphText(XElement p) =>
        string.Concat(p.Descendants(W + "t").Where(t => t.Ancestors(W + "p").First() == p && !InRubyText(t)).Select(t => t.Value));

    /// <summary>
    /// Returns the style id, not the display name, and null when the paragraph names no style.
    /// </summary>
    internal static string? ParagraphStyle(XElement p) => (string?)p.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val");

    // 変更履歴を採用／却下した結果の本文。段落の区切りは改行にする。
    internal static string RevisionText(XElement body, bool accept)
    {
        // Walks every descendant in document order, so a newline is appended when each paragraph
        // starts and the result begins with '\n'. With accept set, text inside del or moveFrom is
        // dropped and inserted text is kept; without it, text inside ins or moveTo is dropped and
        // delText is kept. For example, "A" inserted and "B" deleted give "\nA" when accepting and
        // "\nB" when rejecting.
        var sb = new StringBuilder();
        foreach (var e in body.Descendants())
        {
            if (e.Name == W + "p") sb.Append('\n');
            else if (e.Name != W + "t" && e.Name != W + "delText") continue;
            else if (InRubyText(e)) continue;
            else
            {
                bool deleted = e.Ancestors().Any(a => a.Name == W + "del" || a.Name == W + "moveFrom");
                bool inserted = e.Ancestors().Any(a => a.Name == W + "ins" || a.Name == W + "moveTo");
                if (accept ? deleted : inserted) continue;
                sb.Append(e.Value);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each paragraph, nested ones included, yields only its own text. Paragraphs that are empty or
    /// contain only whitespace are left out.
    /// </summary>
    internal static IEnumerable<string> NonEmptyParagraphs(OfficePackage pkg) =>
        Body(pkg).Descendants(W + "p").Select(ParagraphText).Where(t => t.Trim().Length > 0);

    /// <summary>
    /// Maps the prefixes w, w14 and a for XPath queries over these packages.
    /// </summary>
    internal static XmlNamespaceManager Namespaces()
    {
        var ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("w", W.NamespaceName);
        ns.AddNamespace("w14", W14.NamespaceName);
        ns.AddNamespace("a", OfficePackage.A.NamespaceName);
        return ns;
    }

    // 開始時点のファイルを開き直す。
    internal static OfficePackage Original(WordGradeContext ctx) => OfficePackage.Open(ctx.Project.FilePath);

    /// <summary>
    /// The check passes exactly when there is no error message, which is also carried as the
    /// detail.
    /// </summary>
    internal static CheckResult Result(string? error, string label) => new(error == null, label, error);

    // Normal テンプレート（すべての新しい文書の初期値）に保存されていない変更があるか。
    internal static bool NormalTemplateChanged(WordGradeContext ctx)
    {
        // Saved being false means the template has unsaved changes. COM errors that are not busy
        // errors count as unchanged, and busy errors propagate.
        try { return !(bool)ctx.Application.NormalTemplate.Saved; }
        catch (System.Runtime.InteropServices.COMException ex) when (!CheckRegistry<object>.IsBusy(ex)) { return false; }
    }
}


// 文書の既定のフォント（日本語用）の確認。
internal sealed class WordDocDefaultFontCheck : ICheck<WordGradeContext>
{
    /// <summary>
    /// The Normal template state is read at run time and checked last by Evaluate.
    /// </summary>
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        return WordExpertXml.Result(Evaluate(ctx.Xml, WordExpertXml.Original(ctx), d.Str("eastAsia")!, WordExpertXml.NormalTemplateChanged(ctx)), label);
    }

    internal static string? Evaluate(OfficePackage actual, OfficePackage original, string eastAsia, bool normalTemplateChanged = false)
    {
        var w = WordExpertXml.W;
        // The w:rFonts element of docDefaults/rPrDefault/rPr, which holds the document-wide
        // default fonts.
        var fonts = DocFonts(actual)?.Element(w + "rFonts");
        // A theme font attribute takes precedence over an explicit font in OOXML, so eastAsiaTheme
        // must be absent as well as eastAsia being equal.
        if ((string?)fonts?.Attribute(w + "eastAsia") != eastAsia || fonts?.Attribute(w + "eastAsiaTheme") != null)
            return "文書の既定のフォント（日本語用）が「" + eastAsia + "」になっていません。"
                + "〈フォント〉ダイアログの〈既定に設定〉で、この文書だけを選んでください。";
        // 標準スタイルに別の日本語用フォントが残っていないこと。
        if (WordExpertXml.DefaultParagraphStyle(actual)?.Element(w + "rPr")?.Element(w + "rFonts") is { } r
            && (r.Attribute(w + "eastAsiaTheme") != null || (string?)r.Attribute(w + "eastAsia") is { } e && e != eastAsia))
            return "標準スタイルに別の日本語用フォントが残っています。既定のフォントを変更してください。";
        // 日本語用フォント以外（文字サイズ・太字・斜体・色・英数字用フォント）は開始時のままであること。
        var before = DocFonts(original);
        // Compares the current document with the start: sizes in half-points, both in docDefaults
        // and in the default paragraph style, plus bold, italic, colour and the four Latin font
        // attributes. For example, a start size of "21" and a current size of "24" fails. An
        // absent element and w:val="0" both read as off, so they count as equal.
        if (Size(DocFonts(actual)) != Size(before) || StyleSize(actual) != StyleSize(original)
            || WordExpertXml.On(DocFonts(actual)?.Element(w + "b")) != WordExpertXml.On(before?.Element(w + "b"))
            || WordExpertXml.On(DocFonts(actual)?.Element(w + "i")) != WordExpertXml.On(before?.Element(w + "i"))
            || (string?)DocFonts(actual)?.Element(w + "color")?.Attribute(w + "val") != (string?)before?.Element(w + "color")?.Attribute(w + "val")
            || new[] { "ascii", "asciiTheme", "hAnsi", "hAnsiTheme" }.Any(n => (string?)fonts!.Attribute(w + n) != (string?)before?.Element(w + "rFonts")?.Attribute(w + n)))
            return "フォント以外の書式（英数字用のフォント・文字サイズ・色など）まで既定に変わっています。"
                + "スタイルが「標準」の段落で、日本語用のフォントだけを変えてください。";
        // Checked last, so formatting problems in the document itself are reported before any
        // change to the Normal template.
        if (normalTemplateChanged)
            return "Normal テンプレート（すべての新しい文書）まで変更しています。〈この文書だけ〉を選んでください。";
        return null;

        static XElement? DocFonts(OfficePackage p) =>
            WordExpertXml.Styles(p)?.Element(WordExpertXml.W + "docDefaults")?.Element(WordExpertXml.W + "rPrDefault")?.Element(WordExpertXml.W + "rPr");
        static string? Size(XElement? r) => (string?)r?.Element(WordExpertXml.W + "sz")?.Attribute(WordExpertXml.W + "val");
        static string? StyleSize(OfficePackage p) => Size(WordExpertXml.DefaultParagraphStyle(p)?.Element(WordExpertXml.W + "rPr"));
    }
}
