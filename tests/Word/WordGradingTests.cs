/*
 * Grades whole tasks through the registry from WordChecks.CreateRegistry, using a WordGradeContext
 * built either from WordDocx fixtures or from COM-like objects made with Com.Obj and Items. Each
 * task is JSON holding one check whose type picks the check. Each result carries Ok and, per
 * check, a Detail message.
 */
using System.Text.Json;
using NorraLio.Core;
using NorraLio.Office.Documents;
using Xunit;
using static NorraLio.Tests.Word.WordDocx;

namespace NorraLio.Tests.Word;

public class WordGradingTests
{
    /// <summary>
    /// The same tracked insertion is in both start and now, so checks see it as left in place.
    /// </summary>
    const string Inserted = "<w:ins w:id=\"2\" w:author=\"a\"><w:r><w:t>追記</w:t></w:r></w:ins>";

    /// <summary>
    /// Wraps the single check object in a checks array.
    /// </summary>
    static TaskDef Task(string check) => JsonSerializer.Deserialize<TaskDef>($"{{\"checks\":[{check}]}}")!;

    [Fact]
    public void Registry_grades_ooxml_tasks_of_a_document_partly_done()
    {
        var start = Parts(P("はじめに") + P("第2章")
            + "<w:p><w:r><w:rPr><w:b/><w:rPrChange w:id=\"1\" w:author=\"a\"><w:rPr/></w:rPrChange></w:rPr><w:t>強調</w:t></w:r>" + Inserted + "</w:p>");
        // Page colour, page break and table-to-text done; the format change accepted instead of rejected; no restriction.
        var now = Parts(P("はじめに") + "<w:p><w:r><w:br w:type=\"page\"/></w:r><w:r><w:t>第2章</w:t></w:r></w:p>"
            + "<w:p><w:r><w:rPr><w:b/></w:rPr><w:t>強調</w:t></w:r>" + Inserted + "</w:p>" + P("表") + P("a,b") + P("c,d"),
            beforeBody: "<w:background w:color=\"FFFF00\"/>");
        var ctx = Context(now, start);
        var registry = WordChecks.CreateRegistry();

        var results = new[]
        {
            """{"type":"word.pageColor","hex":["ffff00"]}""",
            """{"type":"word.breakBefore","text":"第2章"}""",
            """{"type":"word.xml","xpath":"//w:ins","count":1}""",
            """{"type":"word.table","heading":"表","paragraphs":["a,b","c,d"]}""",
            """{"type":"word.formatRevisionsRejected"}""",
            """{"type":"word.restriction"}""",
        }.Select(c => registry.Grade(ctx, Task(c))).ToList();

        // The lower-case "ffff00" still matches the FFFF00 background. breakBefore passes with a
        // page break run ahead of the text in the same paragraph. The restriction check fails
        // because no settings part exists at all.
        Assert.Equal([true, true, true, true, false, false], results.Select(r => r.Ok));
        Assert.Equal("書式の変更が元に戻っていません。承諾（反映）ではなく、拒否（元に戻す）してください。", results[4].Checks[0].Detail);
        Assert.Equal("〈編集の制限〉の設定がありません。", results[5].Checks[0].Detail);
    }

    [Fact]
    public void EditableParagraphs_open_to_everyone_with_tab_stops_in_their_numbering()
    {
        const string Numbered = "<w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"1\"/></w:numPr><w:tabs><w:tab w:val=\"left\" w:pos=\"840\"/></w:tabs>";
        var body = P("はじめに") + $"<w:p><w:pPr>{Numbered}</w:pPr><w:permStart w:id=\"1\" w:edGrp=\"everyone\"/><w:r><w:t>目的</w:t></w:r></w:p>"
            + $"<w:p><w:pPr>{Numbered}</w:pPr><w:r><w:t>範囲</w:t></w:r><w:permEnd w:id=\"1\"/></w:p>" + P("本文");
        // Builds a COM-like paragraph whose Range text ends in "\r", as Word paragraph ranges do.
        // ListType stays 0 unless a list number is given.
        static object Paragraph(string text, int level, int number = 0) => Com.Obj(("OutlineLevel", level), ("Range", Com.Obj(("Text", text + "\r"),
            ("ListFormat", Com.Obj(("ListType", number == 0 ? 0 : 2), ("ListValue", number))))));
        var document = Com.Obj(("ProtectionType", 3), ("WordOpenXML", FlatOpc(Parts(body))),
            ("Paragraphs", new Items(Paragraph("はじめに", 1), Paragraph("目的", 10, 1), Paragraph("範囲", 10, 2), Paragraph("本文", 1))));
        var ctx = new WordGradeContext(new object(), (object)document, new ProjectDef());

        // Passes when the permission range, opened for everyone in "目的" and closed in "範囲", spans
        // exactly the listed paragraphs, even though both carry numbering and tab stops.
        var result = WordChecks.CreateRegistry().Grade(ctx, Task("""{"type":"word.editableParagraphs","paragraphs":["目的","範囲"]}"""));

        // On failure, the check's Detail becomes the assertion message.
        Assert.True(result.Ok, result.Checks[0].Detail);
    }

    [Fact]
    public void MailMerge_preview_needs_the_merge_to_show_results()
    {
        var book = Path.Combine(Directory.CreateTempSubdirectory("norralio-merge-").FullName, "名簿.xlsx");
        // An empty file is enough to give the data source a real path whose file name matches the
        // task's source.
        File.WriteAllBytes(book, []);
        var source = Com.Obj(("Name", book), ("DataFields", new Items(Com.Obj(("Name", "氏名")))));
        var document = Com.Obj(("MailMerge", Com.Obj(("State", 2), ("DataSource", source), ("ViewMailMergeFieldCodes", -1))));
        var ctx = new WordGradeContext(new object(), (object)document, new ProjectDef());

        // With ViewMailMergeFieldCodes set to -1, a preview task must fail, asking for the results
        // preview to be shown.
        var result = WordChecks.CreateRegistry().Grade(ctx, Task("""{"type":"word.mailMerge","source":"名簿.xlsx","columns":["氏名"],"operation":"preview"}"""));

        Assert.Equal("結果のプレビューを表示してください。", result.Checks[0].Detail);
    }
}
