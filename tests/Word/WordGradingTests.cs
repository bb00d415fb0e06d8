using System.Text.Json;
using NorraLio.Core;
using NorraLio.Office.Documents;
using Xunit;
using static NorraLio.Tests.Word.WordDocx;

namespace NorraLio.Tests.Word;

public class WordGradingTests
{
    const string Inserted = "<w:ins w:id=\"2\" w:author=\"a\"><w:r><w:t>追記</w:t></w:r></w:ins>";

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

        Assert.Equal([true, true, true, true, false, false], results.Select(r => r.Ok));
        Assert.Equal("書式の変更が元に戻っていません。承諾（反映）ではなく、拒否（元に戻す）してください。", results[4].Checks[0].Detail);
        Assert.Equal("〈編集の制限〉の設定がありません。", results[5].Checks[0].Detail);
    }
}
