/*
 * Grades the bibliography step of a Word document against the settings in d. It parses every
 * registered source's XML and requires exactly one source to match the expected type, title, year,
 * publisher and single personal author. If operation is "source", that match alone passes.
 * Otherwise exactly one field of type 96 must sit directly after the "after" text, cite the
 * matched source's Tag, carry only \l number or \* MERGEFORMAT switches, and show a non-blank
 * result.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordBibliographyChecks : ICheck<WordGradeContext>
{
    static readonly XNamespace B = (XNamespace)"http://schemas.openxmlformats.org/officeDocument/2006/bibliography";
    public NorraLio.Core.CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        // Each of the four elements must appear exactly once and equal its setting, and the author
        // must be one NameList Person whose Last equals "author", with empty First and Middle and
        // no Corporate author.
        Func<XElement, bool> sourceMatchesSettings = source => new[] { ("SourceType", "sourceType"), ("Title", "title"), ("Year", "year"), ("Publisher", "publisher") }.All(e => source.Elements(B + e.Item1).Count() == 1 && (string?)source.Element(B + e.Item1) == d.Str(e.Item2)) && ((source.Element(B + "Author")?.Element(B + "Author")?.Element(B + "NameList")?.Elements(B + "Person").ToList() is { } names && source.Element(B + "Author")?.Element(B + "Author")?.Element(B + "Corporate") is null && names.Count == 1 && (string?)names[0].Element(B + "Last") == d.Str("author") && string.IsNullOrEmpty((string?)names[0].Element(B + "First")) && string.IsNullOrEmpty((string?)names[0].Element(B + "Middle"))));
        Func<string, NorraLio.Core.CheckResult> fail = reason => new(false, label, reason);
        var sources = new List<XElement>();
        // Both the Sources and Fields collections are indexed from 1, so i runs up to Count
        // inclusive.
        for (int i = 1; i <= (int)ctx.Document.Bibliography.Sources.Count; i++)
            sources.Add(XElement.Parse((string)ctx.Document.Bibliography.Sources[i].XML));
        var matches = sources.Where(sourceMatchesSettings).ToList();
        // Zero matches fail, and so do two or more, which rejects the same source registered
        // twice.
        if (matches.Count != 1)
            return fail("文献の種類・著者・タイトル・年・発行元を確認してください。同じ文献を重複登録しないでください。");
        if (d.Str("operation") == "source")
            return new(true, label);

        string? tag = (string?)matches[0].Element(B + "Tag");
        if (string.IsNullOrEmpty(tag))
            return fail("引用元の文献の登録を確認してください。");
        var inserted = new List<dynamic>();
        for (int i = 1; i <= (int)ctx.Document.Fields.Count; i++)
            if ((int)ctx.Document.Fields[i].Type == 96)
                inserted.Add(ctx.Document.Fields[i]);
        if (inserted.Count != 1)
            return fail("表示文字の入力ではなく、登録した文献の引用を1つ挿入してください。");
        var field = inserted[0];
        var ranges = ctx.Ranges(JsonSerializer.SerializeToElement(new { text = d.Str("after") }));
        XNamespace W = OfficePackage.W;
        // When the field directly follows the text, this value should equal the text range's End,
        // e.g. End 10 and Code.Start 11 give 10.
        int fieldStart = (int)field.Code.Start - 1;
        var sdts = ctx.Xml.Part("word/document.xml").Descendants(W + "sdt").Where(e => e.Element(W + "sdtPr")?.Element(W + "citation") is not null).ToList();
        // One extra position is tolerated when the single citation content control sits in a
        // paragraph whose preceding text ends with "after". For example, End 10 and fieldStart 11
        // become 10.
        if (ranges.Count == 1 && fieldStart == (int)((dynamic)ranges[0]).End + 1 && sdts.Count == 1 && sdts[0].Parent?.Name == W + "p" && string.Concat(sdts[0].ElementsBeforeSelf().SelectMany(e => e.DescendantsAndSelf(W + "t")).Select(e => e.Value)).EndsWith(d.Str("after"), StringComparison.Ordinal)) fieldStart--;
        if (ranges.Count != 1 || fieldStart != (int)((dynamic)ranges[0]).End)
            return fail("指定の文字列を残し、そのすぐ後ろに引用文献を挿入してください。文字列を置き換えません。");
        // Splits the code into quoted or whitespace-free tokens and strips the quotes, so CITATION
        // Smi20 \l 1041 gives four tokens.
        string[] arguments = System.Text.RegularExpressions.Regex.Matches((string)field.Code.Text, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
        if (arguments.Length < 2 || !arguments[0].Equals("CITATION", StringComparison.OrdinalIgnoreCase) || arguments[1] != tag)
            return fail("挿入する引用元の文献を確認してください。");
        // Switches are read in pairs, so a trailing switch without a value fails.
        for (int i = 2; i < arguments.Length; i += 2)
        {
            if (i + 1 >= arguments.Length)
                return fail("引用文献のオプションを確認してください。");
            if (!(arguments[i] == "\\l" && int.TryParse(arguments[i + 1], out _)) && !(arguments[i] == "\\*" && arguments[i + 1].Equals("MERGEFORMAT", StringComparison.OrdinalIgnoreCase)))
                return fail("著者・年の非表示など、指示のない引用オプションを設定しないでください。");
        }
        // A blank result means the citation was never displayed or updated.
        if (string.IsNullOrWhiteSpace((string?)field.Result.Text)) return fail("引用文献を表示・更新してください。");
        return new(true, label);
    }
}
