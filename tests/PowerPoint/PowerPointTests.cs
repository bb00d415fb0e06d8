using System.IO.Compression;
using System.Text;
using System.Text.Json;
using NorraLio.Core;
using NorraLio.Office.Documents;
using NorraLio.Tests.Word;
using Xunit;

namespace NorraLio.Tests.PowerPoint;

/// <summary>Stands where PowerPoint's presentation is: SaveCopyAs writes the deck the test built.</summary>
public sealed class SavedPresentation(byte[] file)
{
    /// <summary>
    /// No VBA project, and SaveCopyAs ignores the format and writes the given bytes to the
    /// requested path.
    /// </summary>
    public bool HasVBProject => false;
    public void SaveCopyAs(string path, int format) => File.WriteAllBytes(path, file);
    /// <summary>
    /// Left null unless a test needs slides or inspectors.
    /// </summary>
    public Items? Slides { get; init; }
    public Items? DocumentInspectors { get; init; }
}

/// <summary>Stands where a document inspector is: Inspect finds nothing left.</summary>
public sealed class CleanInspector(string name)
{
    public string Name => name;
    /// <summary>
    /// status 0 and empty results report nothing found.
    /// </summary>
    public void Inspect(ref int status, ref string results) { status = 0; results = ""; }
}

public class PowerPointTests
{
    // encrypted.pptx was made once with the npm package officecrypto-tool (Agile, AES-256, SHA-512):
    //   officeCrypto.encrypt(fs.readFileSync('plain.pptx'), { password: 'norra' })
    // where plain.pptx is a stored (uncompressed) zip of one ppt/presentation.xml holding
    // <p:sldId id="256"/> to id="555", about 6 KB, so the package spans two 4096-byte segments.
    private static readonly byte[] Encrypted = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "PowerPoint", "encrypted.pptx"));

    private static byte[] Deck(params int[] slideIds)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("ppt/presentation.xml").Open(), Encoding.UTF8))
            writer.Write("<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"><p:sldIdLst>"
                + string.Concat(slideIds.Select(id => $"<p:sldId id=\"{id}\"/>")) + "</p:sldIdLst></p:presentation>");
        // The zip is closed by the end of its using block, which writes its central directory
        // before ToArray copies the stream.
        return stream.ToArray();
    }

    private static bool Grade(byte[] saved, string check, string? openPassword = null)
    {
        var project = new ProjectDef { Tasks = [new TaskDef { Checks = [JsonDocument.Parse(check).RootElement] }] };
        // The setup entry is serialized as an object with the single property openPassword.
        if (openPassword is not null) project.Setup.Add(JsonSerializer.SerializeToElement(new { openPassword }));
        // The first argument is only a placeholder object, and this project has no folder or start
        // file.
        using var ctx = new PowerPointGradeContext(new object(), new SavedPresentation(saved), project);
        return PowerPointChecks.CreateRegistry().Grade(ctx, project.Tasks[0]).Ok;
    }

    private const string Ns = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
        + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p14=\"http://schemas.microsoft.com/office/powerpoint/2010/main\"";

    private static string Rels(string target) =>
        $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"t\" Target=\"{target}\"/></Relationships>";

    /// <summary>Runs one check on the saved deck, with the project's starting file when given.</summary>
    private static CheckResult Run(SavedPresentation deck, string check, Dictionary<string, string>? start = null)
    {
        // Each call gets its own temporary folder, and the starting deck is written there as
        // start.pptx, the file the project names.
        var folder = Directory.CreateTempSubdirectory("norralio-ppt-").FullName;
        if (start is not null) File.WriteAllBytes(Path.Combine(folder, "start.pptx"), WordDocx.Zip(start));
        using var ctx = new PowerPointGradeContext(new object(), deck, new ProjectDef { Folder = folder, File = "start.pptx" });
        return PowerPointChecks.CreateRegistry().Run(ctx, JsonDocument.Parse(check).RootElement);
    }

    /// <summary>
    /// A layout with one date placeholder whose width is the only part that varies.
    /// </summary>
    private static string Layout(string name, int width) =>
        $"<p:sldLayout {Ns}><p:cSld name=\"{name}\"><p:spTree><p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"日付\"/><p:nvPr><p:ph type=\"dt\"/></p:nvPr></p:nvSpPr>"
        + $"<p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{width}\" cy=\"100\"/></a:xfrm></p:spPr></p:sp></p:spTree></p:cSld></p:sldLayout>";

    [Fact]
    public void CopiedLayout_ResizedSourcePlaceholder_Fails()
    {
        var start = new Dictionary<string, string> { ["ppt/slideLayouts/slideLayout1.xml"] = Layout("タイトル", 100) };
        // The saved deck keeps the copy at width 100 but widens the source from 100 to 200, which
        // the check refuses.
        var saved = new Dictionary<string, string> { ["ppt/slideLayouts/slideLayout1.xml"] = Layout("タイトル", 200), ["ppt/slideLayouts/slideLayout2.xml"] = Layout("コピー", 100) };
        var result = Run(new SavedPresentation(WordDocx.Zip(saved)), """{"type":"ppt.copiedLayout","source":"タイトル","name":"コピー"}""", start);
        Assert.Equal("複製元のレイアウトは変更しないでください。", result.Detail);
    }

    [Fact]
    public void Highlighter_InkWithAPenBrushAndAHighlighterBrush_Passes()
    {
        // Both brushes share width, height and colour and differ only in rasterOp, copyPen or
        // maskPen.
        static string Brush(string rasterOp) => "<inkml:brush>" + string.Concat(new[] { ("width", "0.3"), ("height", "0.6"), ("color", "#FFFC00"), ("rasterOp", rasterOp) }
            .Select(p => $"<inkml:brushProperty name=\"{p.Item1}\" value=\"{p.Item2}\"/>")) + "</inkml:brush>";
        var deck = WordDocx.Zip(new Dictionary<string, string>
        {
            ["ppt/presentation.xml"] = $"<p:presentation {Ns}><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId1\"/></p:sldIdLst></p:presentation>",
            ["ppt/_rels/presentation.xml.rels"] = Rels("slides/slide1.xml"),
            // At 100 x 110 pt, 200 pt wide and 10 pt high: under the text's line from 100 to 300 pt.
            ["ppt/slides/slide1.xml"] = $"<p:sld {Ns}><p:cSld><p:spTree><p:contentPart r:id=\"rId1\"><p14:xfrm><a:off x=\"1270000\" y=\"1397000\"/><a:ext cx=\"2540000\" cy=\"127000\"/></p14:xfrm></p:contentPart></p:spTree></p:cSld></p:sld>",
            ["ppt/slides/_rels/slide1.xml.rels"] = Rels("../ink/ink1.xml"),
            ["ppt/ink/ink1.xml"] = $"<inkml:ink xmlns:inkml=\"http://www.w3.org/2003/InkML\"><inkml:definitions>{Brush("copyPen")}{Brush("maskPen")}</inkml:definitions></inkml:ink>",
        });
        // Bounds are in points, while the ink's offsets are in EMU at 12,700 per point, so 1270000
        // / 12700 = 100.
        var range = Com.Obj(("Text", "重要"), ("BoundLeft", 100.0), ("BoundTop", 100.0), ("BoundWidth", 200.0), ("BoundHeight", 20.0));
        var box = Com.Obj(("Id", 2), ("TextFrame", Com.Obj(("TextRange", range))));
        // Slide ID 256 and shape Id 2 are what the check's target names.
        var slides = new Items(Com.Obj(("SlideID", 256), ("Shapes", new Items(box))));
        var result = Run(new SavedPresentation(deck) { Slides = slides }, """{"type":"ppt.highlighter","target":{"slideId":256,"shapeId":2}}""");
        Assert.True(result.Ok, result.Detail);
    }

    [Theory]
    [InlineData("<b>残す</b>", true)]
    [InlineData("<b>変更</b>", false)]
    public void Inspection_CustomXmlLeftAfterADependentOneWent_MustKeepItsContent(string left, bool ok)
    {
        var presentation = $"<p:presentation {Ns}><p:sldIdLst/></p:presentation>";
        var start = new Dictionary<string, string> { ["ppt/presentation.xml"] = presentation, ["customXml/item1.xml"] = "<a>依存</a>", ["customXml/item2.xml"] = "<b>残す</b>" };
        // Saving renumbers the parts left, so item2 comes back as item1.
        var saved = new Dictionary<string, string> { ["ppt/presentation.xml"] = presentation, ["customXml/item1.xml"] = left };
        // Passes only when the remaining part keeps the content of the start's item2; a changed
        // body fails even though the inspector reports nothing.
        var deck = new SavedPresentation(WordDocx.Zip(saved)) { DocumentInspectors = new Items(new CleanInspector("スライド外のコンテンツ")) };
        Assert.Equal(ok, Run(deck, """{"type":"ppt.inspection","operation":"offSlide"}""", start).Ok);
    }

    [Fact]
    public void Decrypt_RightPassword_GivesThePackage()
    {
        var plain = EncryptedOfficeFile.Decrypt(Encrypted, "norra");
        // Slide IDs 256 to 555 inclusive make 300 entries.
        Assert.Equal(300, OfficePackage.Open(plain!).Select("ppt/presentation.xml", "//p:sldId").Count());
    }

    /// <summary>
    /// Both a wrong password and no password yield null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("wrong")]
    [InlineData(null)]
    public void Decrypt_WrongOrMissingPassword_GivesNull(string? password) =>
        Assert.Null(EncryptedOfficeFile.Decrypt(Encrypted, password));

    [Fact]
    public void IsEncrypted_OnlyForTheEncryptedPackage()
    {
        Assert.True(EncryptedOfficeFile.IsEncrypted(Encrypted));
        // A plain zip from Deck is not taken for encrypted.
        Assert.False(EncryptedOfficeFile.IsEncrypted(Deck(256)));
    }

    /// <summary>
    /// The check passes only when the XPath finds slide ID 257 in the saved copy.
    /// </summary>
    [Theory]
    [InlineData(new[] { 256, 257 }, true)]
    [InlineData(new[] { 256 }, false)]
    public void XmlCheck_OnTheSavedCopy(int[] slideIds, bool done) =>
        Assert.Equal(done, Grade(Deck(slideIds), """{"type":"ppt.xml","part":"ppt/presentation.xml","xpath":"//p:sldId[@id='257']"}"""));

    /// <summary>
    /// The password from setup lets the grader decrypt the saved copy before running the XPath,
    /// which finds the last ID, 555.
    /// </summary>
    [Fact]
    public void XmlCheck_EncryptedCopy_ReadWithSetupPassword() =>
        Assert.True(Grade(Encrypted, """{"type":"ppt.xml","part":"ppt/presentation.xml","xpath":"//p:sldId[@id='555']"}""", "norra"));

    /// <summary>
    /// The password check passes for the encrypted fixture and fails for a plain deck.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PasswordCheck_NeedsTheReadPassword(bool encrypted) =>
        Assert.Equal(encrypted, Grade(encrypted ? Encrypted : Deck(256), """{"type":"ppt.password","password":"norra"}"""));
}
