/*
 * Maps the check keys used in JSON grading definitions to Word check objects, and supplies the
 * property comparison that most checks share. Each check takes the grading context, its JSON
 * definition and a label, and returns a CheckResult that carries a reason when it fails. Property
 * checks read named paths from Word objects through NativeOffice, compare each value with the
 * expected JSON value within a tolerance, and stop at the first mismatch.
 */
using System.Text.Json;
using System.Xml;
using NorraLio.Core;
using static NorraLio.Core.JsonExt;
namespace NorraLio.Office.Documents;
public static class WordChecks
{
    /// <summary>
    /// The inner checks go into a new registry, which WordResultChecks and then WordExpertChecks
    /// extend. The "manual" check is added last, to the registry they return.
    /// </summary>
    public static CheckRegistry<WordGradeContext> CreateRegistry() => WordExpertChecks.AddWordExpertChecks(WordResultChecks.AddWordResultChecks(new CheckRegistry<WordGradeContext>()
        .Add("word.range", new RangeCheck()).Add("word.document", new DocumentCheck()).Add("word.section", new SectionCheck()).Add("word.bookmark", new BookmarkCheck()).Add("word.style", new StyleCheck()).Add("word.xml", new XmlCheck())
        .Add("word.macroCopy", new WordMacroCopyCheck()).Add("word.savedFile", new WordSavedFileCheck()).Add("word.hiddenTextRemoval", new WordHiddenTextCheck()).Add("word.linkedObject", new WordLinkedObjectCheck()).Add("word.hyperlink", new WordNavigationChecks.HyperlinkCheck()).Add("word.pageNumber", new WordNavigationChecks.PageNumberCheck()).Add("word.watermark", new WordNavigationChecks.WatermarkCheck()).Add("word.textCounts", new TextCountsCheck()).Add("word.breakBefore", new WordNavigationChecks.BreakBeforeCheck()).Add("word.sameFont", new WordLayoutChecks.SameFontCheck()).Add("word.defaultFont", new WordLayoutChecks.DefaultFontCheck()).Add("word.columns", new WordLayoutChecks.ColumnsCheck()).Add("word.newPageSection", new WordLayoutChecks.NewPageSectionCheck()).Add("word.localMargins", new WordLayoutChecks.LocalMarginsCheck()).Add("word.table", new WordTableChecks()).Add("word.note", new WordNoteChecks()).Add("word.toc", new WordTocChecks()).Add("word.list", new WordListChecks())
        .Add("word.comment", new WordCommentChecks()).Add("word.revision", new WordRevisionChecks()).Add("word.footerAbsent", new WordNavigationChecks.FooterAbsentCheck()).Add("word.spacingBefore", new WordNavigationChecks.SpacingBeforeCheck())
        .Add("word.replacement", new WordExpertTextChecks.ReplacementCheck()).Add("word.ruby", new WordExpertTextChecks.RubyCheck()).Add("word.textboxRange", new WordExpertTextChecks.TextboxRangeCheck())
        .Add("word.graphic", new WordGraphicChecks.PropertiesCheck())
        .Add("word.insertedGraphic", new WordInsertedGraphicChecks())
        .Add("word.pasteText", new WordPasteTextCheck())
        .Add("word.movedList", new WordMovedListCheck())
        .Add("word.editableParagraphs", new WordEditableParagraphsCheck())
        .Add("word.mailMerge", new WordMailMergeCheck())
        .Add("word.boldReplace", new WordBoldReplaceCheck())
        .Add("word.smartArt", new WordGraphicChecks.SmartArtCheck()).Add("word.field", new WordFieldChecks.FieldCheck()).Add("word.contentControl", new WordFieldChecks.ControlCheck())
        .Add("word.protection", new WordProtectionChecks()).Add("word.index", new WordIndexChecks()).Add("word.copiedStyle", new WordCopiedStyleCheck()).Add("word.caption", new WordCaptionCheck()).Add("word.bibliography", new WordBibliographyChecks()).Add("word.bibliographyList", new WordBibliographyListCheck()).Add("word.tableOfFigures", new WordTableOfFiguresCheck()).Add("word.builtInHeader", new WordBuiltInHeaderCheck())
        .Add("word.pageBorderColor", new WordPageBorderColorCheck())
        .Add("word.pageColor", new WordPageColorCheck())))
        .Add("manual", new ManualCheck());
    /// <summary>
    /// Resolves each property path against a live Office object through NativeOffice.Get.
    /// </summary>
    internal static CheckResult Properties(object target, JsonElement def, string label)
        => Properties(path => NativeOffice.Get(target, path), def, label);
    /// <summary>
    /// Properties are compared in definition order and the first mismatch is returned, so a failure
    /// reports only one reason.
    /// </summary>
    internal static CheckResult Properties(Func<string, object?> read, JsonElement def, string label)
    {
        // A definition without "properties" is an authoring error, so it throws rather than
        // grading the answer as wrong.
        var props = def.Obj("properties") ?? throw new InvalidOperationException("採点条件 properties がありません。");
        // The tolerance defaults to 0.01 when absent. A custom "ng" message replaces the generated
        // reason for any failing property.
        foreach (var p in props.EnumerateObject()) { var actual = read(p.Name); if (!NativeOffice.Equal(actual, p.Value, def.Get("tolerance")?.GetDouble() ?? .01)) return new(false, label, def.Str("ng") ?? PropertyReason(p.Name, actual)); }
        return new(true, label);
    }
    /// <summary>
    /// Names the setting from its path, matching "Borders[" and "Background." by ordinal prefix and
    /// otherwise falling back to a generic name. The suffix normally says the setting differs from
    /// the task. When a value that is not a string or bool formats as 9999999, the suffix instead
    /// says the setting is mixed within the range.
    /// </summary>
    static string PropertyReason(string path, object? actual) => (path switch { "Font.Bold" => "太字", "Font.Italic" => "斜体", "Font.Underline" => "下線", "Font.Hidden" => "隠し文字", "Font.Name" or "Font.NameAscii" or "Font.NameFarEast" => "フォント", "Font.Size" => "フォントサイズ", "Font.Color" or "Font.ColorIndex" => "文字の色", "HighlightColorIndex" => "文字の強調表示の色", "Style.NameLocal" => "スタイル", "ParagraphFormat.Alignment" => "段落の配置", "ParagraphFormat.LineSpacingRule" => "行間の種類", "ParagraphFormat.LineSpacing" => "行間", "ParagraphFormat.LineUnitAfter" => "段落後の間隔", "ParagraphFormat.LineUnitBefore" => "段落前の間隔", "ParagraphFormat.LeftIndent" or "ParagraphFormat.CharacterUnitLeftIndent" => "左インデント", "ParagraphFormat.CharacterUnitFirstLineIndent" => "最初の行のインデント", "PageSetup.TopMargin" => "上余白", "PageSetup.BottomMargin" => "下余白", "PageSetup.LeftMargin" => "左余白", "PageSetup.RightMargin" => "右余白", "PageSetup.PaperSize" => "用紙サイズ", "PageSetup.DifferentFirstPageHeaderFooter" => "先頭ページの別指定", "Windows[1].View.ShowAll" => "編集記号の表示", "BuiltInDocumentProperties[1].Value" => "タイトル", "BuiltInDocumentProperties[4].Value" => "キーワード", "CompatibilityMode" => "互換モード", "Text" or "TextFrame.TextRange.Text" => "入力された文字列", "PageSetup.SlideWidth" => "スライドの幅", "PageSetup.SlideHeight" => "スライドの高さ", _ when path.StartsWith("Borders[",System.StringComparison.Ordinal) => "ページ罫線", _ when path.StartsWith("Background.",System.StringComparison.Ordinal) => "ページの色", _ => "書式・設定内容" }) + (actual is string or bool || Convert.ToString(actual,System.Globalization.CultureInfo.InvariantCulture)!="9999999"?"が問題の指定と異なります。":"が範囲内で混在しています。指定された範囲全体に設定してください。");
    /// <summary>
    /// Fails when the target resolves to nothing, or to a different number of ranges than "count".
    /// With "style", every character in the 1-based Characters collection must carry that style, so
    /// a partly styled range fails. The "outside" block is checked only after every range passes.
    /// </summary>
    sealed class RangeCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) { var list = ctx.Ranges(d.Obj("target") ?? throw new InvalidOperationException("対象がありません。")); int? count = d.Get("count")?.GetInt32(); if (list.Count == 0 || count is not null && list.Count != count) return new(false, label, "指定された文字列・段落が見つかりません。"); foreach (var r in list) { if (d.Get("style") is { } s) { var style = ctx.Document.Styles[s.GetInt32()]; var chars = ((dynamic)r).Characters; for (int i = 1; i <= (int)chars.Count; i++) if ((string)chars[i].Style.NameLocal != (string)style.NameLocal) return new(false, label, "指定したスタイルが範囲全体に適用されていません。"); } var result = Properties(r, d, label); if (!result.Ok) return result; } return d.Obj("outside") is { } outside ? WordOutsideRange.Verify(ctx, d, outside, label) : new(true, label); } }
    /// <summary>
    /// A "scope" of "application" reads paths through the context's application-setting reader. Any
    /// other value, or none, reads them from the document.
    /// </summary>
    sealed class DocumentCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) => d.Str("scope")=="application"?Properties(ctx.ReadApplicationSetting,d,label):Properties(ctx.Document,d,label); }
    /// <summary>
    /// Hidden text is included and field codes are excluded, so hidden characters and field results
    /// are counted. The search resumes after each hit, so matches never overlap: "aa" in "aaaa"
    /// counts 2. An empty key would make IndexOf return the same position forever, so it throws.
    /// </summary>
    sealed class TextCountsCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) { var doc=ctx.Document.Content;doc.TextRetrievalMode.IncludeHiddenText=true;doc.TextRetrievalMode.IncludeFieldCodes=false;string text=(string)doc.Text??"";foreach(var x in d.Obj("counts")!.Value.EnumerateObject()){ if(x.Name.Length==0)throw new System.IO.InvalidDataException("空の文字列は数えられません。");int count=0,i=0;while((i=text.IndexOf(x.Name,i,StringComparison.Ordinal))>=0){count++;i+=x.Name.Length;}if(count!=x.Value.GetInt32())return new(false,label,"置換する文字・半角と全角・対象の漏れを確認してください。");}return new(true,label);} }
    /// <summary>
    /// Without "section", sections 1 through Sections.Count are checked in order. With it, only
    /// that section is checked, and values outside 1..count fail.
    /// </summary>
    sealed class SectionCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) { int count = (int)(ctx.Document.Sections.Count); int? index = d.Get("section")?.GetInt32(); if (index is <= 0 || index > count) return new(false, label, "指定されたセクションがありません。"); for (int i = (index ?? 1); i <= (index ?? count); i++) { var result = Properties((object)ctx.Document.Sections[i], d, label); if (!result.Ok) return result; } return new(true, label); } }
    /// <summary>
    /// Passes only if the target resolves to exactly one range whose Start and End both equal the
    /// bookmark's, so a wider or narrower bookmark fails.
    /// </summary>
    sealed class BookmarkCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) { string name=d.Str("name")!;dynamic doc=ctx.Document;if(!(bool)doc.Bookmarks.Exists(name))return new(false,label,"指定された名前のブックマークがありません。");var bookmark=doc.Bookmarks[name].Range;var ranges=ctx.Ranges(d.Obj("target")!.Value);return new(ranges.Count==1&&(int)bookmark.Start==(int)((dynamic)ranges[0]).Start&&(int)bookmark.End==(int)((dynamic)ranges[0]).End,label,"ブックマークの範囲を確認してください。");} }
    /// <summary>
    /// "index" wins over "name". The style's own properties are checked first. Then each target
    /// range's Style is compared by local name, over the whole range rather than per character as
    /// in RangeCheck.
    /// </summary>
    sealed class StyleCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) { object style=d.Get("index") is {}i?ctx.Document.Styles[i.GetInt32()]:ctx.Document.Styles[d.Str("name")]; var result=Properties(style,d,label);if(!result.Ok)return result;if(d.Obj("target") is not {}t)return result;var list=ctx.Ranges(t);if(list.Count==0)return new(false,label,"スタイルを適用する対象がありません。");foreach(var x in list)if((string)((dynamic)x).Style.NameLocal!=(string)((dynamic)style).NameLocal)return new(false,label,"指定したスタイルが対象全体に適用されていません。");return new(true,label);} }
    /// <summary>
    /// Without "count", at least one node must match. With "count", the number of matches must be
    /// exact, so a count of 0 requires the node to be absent.
    /// </summary>
    sealed class XmlCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) { var found = ctx.Xml.Select(d.Str("part") ?? "word/document.xml", d.Str("xpath")!).ToList(); int? count = d.Get("count")?.GetInt32(); bool ok = count is null ? found.Count > 0 : found.Count == count; return new(ok, label, ok ? null : d.Str("ng") ?? "対象・範囲・設定内容を確認してください。"); } }
    /// <summary>
    /// Always fails with Manual set, so the item is left for a person to compare against the
    /// explanation.
    /// </summary>
    sealed class ManualCheck : ICheck<WordGradeContext> { public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) => new(false, label, d.Str("reason") ?? "画面上の操作結果を解説と照合してください。") { Manual = true }; }
}
