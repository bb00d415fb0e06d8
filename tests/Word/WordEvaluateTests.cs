/*
 * Calls the static Evaluate methods of single Word checks with packages built by WordDocx and a
 * JSON task definition. Each Evaluate returns null on a pass, or else the message shown to the
 * learner. Each theory changes one input at a time, so the expected messages also show which
 * condition a check tests first when several could fail.
 */
using System.Text.Json;
using NorraLio.Office.Documents;
using Xunit;
using static NorraLio.Tests.Word.WordDocx;

namespace NorraLio.Tests.Word;

/// <summary>The static rules of the checks that grade from the document's OOXML alone.</summary>
public class WordEvaluateTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// w:color="auto" counts the same as no background. 00FF00 fails because it is neither the
    /// theme colour nor in the hex list. The DEEAF6 case passes on themeColor accent1 with tint 33,
    /// although DEEAF6 is not in the hex list. It fails with tint 66, or when a themeShade is added
    /// to the right tint.
    /// </summary>
    [Theory]
    [InlineData("", "ページの色が設定されていません。")]
    [InlineData("<w:background w:color=\"auto\"/>", "ページの色が設定されていません。")]
    [InlineData("<w:background w:color=\"00FF00\"/>", "ページの色が問題の指定と異なります。〈テーマの色〉から指定の色を選んでください。")]
    [InlineData("<w:background w:color=\"DEEAF6\" w:themeColor=\"accent1\" w:themeTint=\"33\"/>", null)]
    [InlineData("<w:background w:color=\"DEEAF6\" w:themeColor=\"accent1\" w:themeTint=\"66\"/>", "ページの色が問題の指定と異なります。〈テーマの色〉から指定の色を選んでください。")]
    [InlineData("<w:background w:color=\"DEEAF6\" w:themeColor=\"accent1\" w:themeTint=\"33\" w:themeShade=\"BF\"/>", "ページの色が問題の指定と異なります。〈テーマの色〉から指定の色を選んでください。")]
    public void PageColor(string background, string? expected) =>
        Assert.Equal(expected, WordPageColorCheck.Evaluate(Package(P("本文"), background),
            Json("""{"themeColor":"accent1","themeTint":"33","hex":["FFFF00"]}""")));

    [Theory]
    [InlineData(true, 2, 425, null)]
    [InlineData(true, 3, 425, "段数を確認してください。")]
    [InlineData(true, 2, 500, "段の間隔を確認してください。〈段組みの詳細設定〉の〈間隔〉に、単位「字」のまま指定の値を入力します。")]
    [InlineData(false, 2, 425, "指定された段落だけを段組みにしてください。範囲の前後の段落まで含めないでください。")]
    public void SectionColumns(bool breakBeforeStart, int columns, int space, string? expected)
    {
        // A sectPr inside a paragraph's pPr ends a section at that paragraph, and the final sectPr
        // closes the last section.
        const string OneColumn = "<w:sectPr><w:type w:val=\"continuous\"/></w:sectPr>";
        // With breakBeforeStart, "前" ends a one-column section, so the columned section holds only
        // "始め" to "終わり". Without it, "前" falls inside that section too, which is reported as
        // extending past the range. A spacing of 425 is in the allowed list [420,425] and passes,
        // while 500 fails.
        var body = (breakBeforeStart ? P("前", OneColumn) : P("前")) + P("始め")
            + P("終わり", $"<w:sectPr><w:type w:val=\"continuous\"/><w:cols w:num=\"{columns}\" w:space=\"{space}\"/></w:sectPr>")
            + P("後") + "<w:sectPr/>";
        Assert.Equal(expected, WordSectionColumnsCheck.Evaluate(Package(body),
            Json("""{"start":"始め","end":"終わり","columns":2,"spacing":[420,425]}""")));
    }

    /// <summary>
    /// Heading1 is unlocked, while Title and Quote are locked. Latent styles are locked by default,
    /// except Strong, which is unlocked.
    /// </summary>
    const string Styles = "<w:style w:styleId=\"Heading1\"><w:name w:val=\"heading 1\"/></w:style>"
        + "<w:style w:styleId=\"Title\"><w:name w:val=\"Title\"/><w:locked/></w:style>"
        + "<w:style w:styleId=\"Quote\"><w:name w:val=\"Quote\"/><w:locked/></w:style>"
        + "<w:latentStyles w:defLockedState=\"1\"><w:lsdException w:name=\"Strong\" w:locked=\"0\"/></w:latentStyles>";

    /// <summary>
    /// "heading 1" passes as an unlocked defined style, and Strong passes through its unlocked
    /// latent exception. Allowing Title fails because Title is still locked. Enforcement "1", edit
    /// readOnly or a missing formatting attribute each fail with their own message. With keepUsed
    /// naming Emphasis, which no paragraph uses, the check reports removed styles, while Quote
    /// passes because the one paragraph still carries it.
    /// </summary>
    [Theory]
    [InlineData("<w:documentProtection w:edit=\"comments\" w:formatting=\"1\"/>", "heading 1", "Quote", null)]
    [InlineData("<w:documentProtection w:edit=\"comments\" w:formatting=\"1\"/>", "Strong", "Quote", null)]
    [InlineData("<w:documentProtection w:edit=\"comments\" w:formatting=\"1\" w:enforcement=\"1\"/>", "heading 1", "Quote", "文書の保護を開始しています。問題の指示どおり、文書は保護しないでください。")]
    [InlineData("<w:documentProtection w:edit=\"readOnly\" w:formatting=\"1\"/>", "heading 1", "Quote", "〈ユーザーに許可する編集の種類を指定する〉で、指定の種類（コメント）を選んでください。")]
    [InlineData("<w:documentProtection w:edit=\"comments\"/>", "heading 1", "Quote", "〈利用可能な書式を制限する〉にチェックがありません。")]
    [InlineData("<w:documentProtection w:edit=\"comments\" w:formatting=\"1\"/>", "Title", "Quote", "許可するスタイルにチェックが入っていません。〈設定〉で指定のスタイルにチェックを付けてください。")]
    [InlineData("<w:documentProtection w:edit=\"comments\" w:formatting=\"1\"/>", "heading 1", "Emphasis", "許可されていないスタイルが文書から解除されています。メッセージには〈いいえ〉を選んでください。")]
    public void Restriction(string protection, string allowed, string keepUsed, string? expected)
    {
        var xml = Package(P("引用", "<w:pStyle w:val=\"Quote\"/>"), settings: protection, styles: Styles);
        // The triple-$ raw string lets single braces stay literal JSON while {{{ }}} interpolates.
        var d = Json($$$"""{"edit":"comments","formatting":{"allowed":["{{{allowed}}}"],"locked":["Title","Emphasis"],"keepUsed":["{{{keepUsed}}}"]}}""");
        Assert.Equal(expected, WordRestrictionCheck.Evaluate(xml, d));
    }

    [Theory]
    [InlineData("<w:r><w:t>強調</w:t></w:r><w:ins w:id=\"2\"><w:r><w:t>追記</w:t></w:r></w:ins>", null)]
    [InlineData("<w:r><w:t>強調</w:t></w:r><w:r><w:t>追記</w:t></w:r>", "挿入・削除の変更履歴は残してください。〈挿入と削除〉の表示を外し、書式設定の変更履歴だけを表示してから拒否してください。")]
    [InlineData("<w:r><w:rPr><w:b/><w:rPrChange w:id=\"1\"><w:rPr/></w:rPrChange></w:rPr><w:t>強調</w:t></w:r><w:ins w:id=\"2\"><w:r><w:t>追記</w:t></w:r></w:ins>", "書式設定の変更履歴が残っています。表示したすべての変更を拒否（元に戻す）してください。")]
    [InlineData("<w:r><w:t>強く</w:t></w:r><w:ins w:id=\"2\"><w:r><w:t>追記</w:t></w:r></w:ins>", "変更履歴の付いていた本文は書き換えないでください。")]
    public void FormatRevisionsRejected(string now, string? expected)
    {
        // The start holds a bold run whose rPrChange records a format change, and a tracked
        // insertion.
        var start = Package("<w:p><w:r><w:rPr><w:b/><w:rPrChange w:id=\"1\"><w:rPr/></w:rPrChange></w:rPr><w:t>強調</w:t></w:r><w:ins w:id=\"2\"><w:r><w:t>追記</w:t></w:r></w:ins></w:p>");
        // The now markup is wrapped in its own paragraph. Dropping both the bold and its rPrChange
        // while keeping w:ins passes. Turning the insertion into a plain run, keeping the
        // rPrChange or changing the tracked text "強調" each fails.
        Assert.Equal(expected, WordFormatRevisionsRejectedCheck.Evaluate(Package($"<w:p>{now}</w:p>"), start, Json("{}")));
    }

    [Theory]
    [InlineData("ellipse", null)]
    [InlineData("rect", "図のスタイルが指定と異なります。名前を確かめて、指定のスタイルを選んでください。")]
    public void DrawingResult_picture_style_without_soft_edge(string geometry, string? expected)
    {
        // Builds a picture drawing with docPr id 5 and the given preset geometry. The start is
        // always rect, and ellipse without any soft edge element meets the task.
        static OfficePackage Picture(string prst) => Package("<w:p><w:r><w:drawing><wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><wp:docPr id=\"5\"/>"
            + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
            + $"<pic:spPr><a:prstGeom prst=\"{prst}\"/></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
        Assert.Equal(expected, WordDrawingResultCheck.Evaluate(Picture(geometry), Picture("rect"),
            Json("""{"target":{"drawingId":5},"pictureStyle":{"geometry":"ellipse","softEdge":false}}""")));
    }

    [Theory]
    [InlineData("/d/名簿.xlsx", "101", null)]
    [InlineData("/d/名簿.xlsx", "111", "番号「2」の宛先のチェックを外してください。")]
    [InlineData("/d/名簿.xlsx", "100", "番号「3」の宛先のチェックは外さないでください。")]
    [InlineData("/d/名簿.xlsx", "10", "データの件数が変わっています。")]
    [InlineData("/d/住所.xlsx", "101", "差し込み印刷の宛先に「名簿.xlsx」を選んでください。")]
    public void MergeRecipients(string book, string checks, string? expected)
    {
        // The data rows are "1", " 2" with a leading space, an empty row, and "3". Each character
        // of checks is one included flag.
        List<List<string>> rows = [["番号", "氏名"], ["1", "青木"], [" 2", "井上"], [], ["3", "上田"]];
        var included = checks.Select(c => c == '1').ToArray();
        var d = Json("""{"source":"名簿.xlsx","keyColumn":"番号","excluded":["2"]}""");
        // "101" passes, so the empty row takes no flag and the key " 2" matches the excluded "2"
        // after trimming. "111" and "100" name the wrong key, and "10" has too few flags, which is
        // reported as a changed record count. A different book name fails on the source before
        // anything else.
        Assert.Equal(expected, WordMergeRecipientsCheck.Evaluate(book, rows, included, d));
    }
}
