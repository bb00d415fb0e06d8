/*
 * Loads a Word package through OfficePackage both from a zip and from the Flat OPC text Word
 * exposes as WordOpenXML, and checks that both give the same parts and binaries. Further tests
 * cover relationship targets and WordXml's reading of visible text, drawings and toggle
 * properties. A last test covers WordReport writing a .docx that keeps no author name. Fixtures
 * come from the statically imported WordDocx helpers.
 */
using NorraLio.Office.Documents;
using Xunit;
using static NorraLio.Tests.Word.WordDocx;

namespace NorraLio.Tests.Word;

public class OfficePackageTests
{
    /// <summary>
    /// Each relationship serves one case. rId2 climbs out of word/ and has a percent-escaped space,
    /// so it resolves to "customXml/item 1.xml". rId3 is marked External, rId4 is an absolute URI
    /// without that mark, and rId5 carries a fragment; all three must be refused.
    /// </summary>
    const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + "<Relationship Id=\"rId1\" Target=\"media/image1.png\"/>"
        + "<Relationship Id=\"rId2\" Target=\"../customXml/item%201.xml\"/>"
        + "<Relationship Id=\"rId3\" Target=\"https://example.com/a\" TargetMode=\"External\"/>"
        + "<Relationship Id=\"rId4\" Target=\"https://example.com/a\"/>"
        + "<Relationship Id=\"rId5\" Target=\"media/a.png#x\"/></Relationships>";

    /// <summary>
    /// Places the relationships at the standard _rels path for word/document.xml, so RelatedPart
    /// resolves targets relative to word/.
    /// </summary>
    static Dictionary<string, string> WithRels()
    {
        var parts = Parts(P("本文"));
        parts["word/_rels/document.xml.rels"] = Rels;
        return parts;
    }

    [Fact]
    public void Zip_and_flat_opc_give_the_same_parts_and_binaries()
    {
        byte[] image = [137, 80, 78, 71];
        var parts = WithRels();
        // Append yields a new sequence, so the image (stored as the text "PNG") goes into the zip
        // only, while parts keeps just the XML parts. The flat package gets the image as base64
        // binary data instead.
        var zipped = Zip(parts.Append(new("word/media/image1.png", "PNG")).ToDictionary());
        var fromZip = OfficePackage.Open(zipped);
        var fromFlat = OfficePackage.FromWord(FlatOpc(parts, new Dictionary<string, byte[]> { ["word/media/image1.png"] = image }));

        // Names must equal the XML part names alone, so neither the zipped image entry nor the
        // flat binary part is listed.
        Assert.Equal(parts.Keys.Order(), fromZip.Names.Order());
        Assert.Equal(parts.Keys.Order(), fromFlat.Names.Order());
        Assert.Equal("本文", fromFlat.Select("word/document.xml", "//w:t").Single().Value);
        // Selecting from a part that is not in the package gives an empty result instead of an
        // error.
        Assert.Empty(fromFlat.Select("word/missing.xml", "//w:t"));
        // BinaryPart accepts a name with or without the leading slash, and throws
        // InvalidOperationException for a part it does not hold.
        Assert.Equal(image, fromFlat.BinaryPart("/word/media/image1.png"));
        Assert.Equal("PNG"u8.ToArray(), fromZip.BinaryPart("word/media/image1.png"));
        Assert.Throws<InvalidOperationException>(() => fromFlat.BinaryPart("word/media/other.png"));
    }

    [Theory]
    [InlineData("rId2", "customXml/item 1.xml")]
    [InlineData("rId3", null)]
    [InlineData("rId4", null)]
    [InlineData("rId5", null)]
    [InlineData("rId9", null)]
    public void RelatedPart_resolves_package_targets_only(string id, string? expected)
    {
        var package = OfficePackage.FromWord(FlatOpc(WithRels()));
        // Every target other than rId2, including the unknown rId9, must raise
        // InvalidDataException rather than return null.
        if (expected is null) Assert.Throws<InvalidDataException>(() => package.RelatedPart("word/document.xml", id));
        else Assert.Equal(expected, package.RelatedPart("word/document.xml", id));
    }

    [Fact]
    public void WordXml_reads_visible_text_and_drawings()
    {
        // The first paragraph holds a kept run, a tracked deletion and a text box in a w:pict. The
        // second paragraph holds one drawing twice, once in mc:Choice and once in mc:Fallback,
        // both with docPr id 7.
        var xml = Package(
            "<w:p><w:r><w:t>残す</w:t></w:r><w:del w:id=\"1\"><w:r><w:t>消した</w:t></w:r></w:del>"
            + "<w:r><w:pict><w:txbxContent><w:p><w:r><w:t>箱</w:t></w:r></w:p></w:txbxContent></w:pict></w:r></w:p>"
            + "<w:p xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">"
            + "<w:r><mc:AlternateContent><mc:Choice><w:drawing><wp:anchor><wp:docPr id=\"7\"/></wp:anchor></w:drawing></mc:Choice>"
            + "<mc:Fallback><w:drawing><wp:inline><wp:docPr id=\"7\"/></wp:inline></w:drawing></mc:Fallback></mc:AlternateContent></w:r></w:p>");

        // Only the two body paragraphs are listed, not the paragraph nested in the text box. Their
        // text drops both the deleted run and the text-box text, and the drawing-only paragraph
        // reads as empty.
        Assert.Equal(["残す", ""], WordXml.Paragraphs(xml).Select(WordXml.Text));
        // The drawing is reported once even though both AlternateContent branches contain it.
        Assert.Equal(["7"], xml.Drawings().Select(WordXml.DrawingId));
        // The query " 残す " carries spaces around the paragraph text and still finds exactly one
        // paragraph.
        Assert.Single(WordXml.ParagraphsWithText(xml, " 残す "));
    }

    [Theory]
    [InlineData("<w:b/>", true)]
    [InlineData("<w:b w:val=\"0\"/>", false)]
    [InlineData("", false)]
    public void WordXml_On_reads_toggle_properties(string rPr, bool on)
    {
        var run = WordXml.Paragraphs(Package(P("x", rPr: rPr))).Single().Descendants(WordXml.W + "r").Single();
        // A bare w:b counts as on, w:val="0" as off, and a missing element, passed as null, as
        // off.
        Assert.Equal(on, WordXml.On(run.Element(WordXml.W + "rPr")?.Element(WordXml.W + "b")));
    }

    [Fact]
    public void WordReport_writes_the_package_without_author_names()
    {
        const string Pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
        // Unlike WordDocx.FlatOpc, each part here also carries a pkg:contentType.
        string Part(string name, string type, string xml) => $"<pkg:part pkg:name=\"{name}\" pkg:contentType=\"{type}\"><pkg:xmlData>{xml}</pkg:xmlData></pkg:part>";
        // The author name appears twice: as w:author on a tracked insertion and as dc:creator in
        // the core properties.
        var flat = $"<pkg:package xmlns:pkg=\"{Pkg}\">"
            + Part("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", $"<w:document {Ns}><w:body><w:p><w:ins w:id=\"1\" w:author=\"青木\"><w:r><w:t>追記</w:t></w:r></w:ins></w:p></w:body></w:document>")
            + Part("/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml", "<cp:coreProperties xmlns:cp=\"cp\" xmlns:dc=\"dc\"><dc:creator>青木</dc:creator></cp:coreProperties>")
            + "</pkg:package>";
        var path = Path.Combine(Directory.CreateTempSubdirectory("norralio-report-").FullName, "report.docx");

        WordReport.Write(flat, path);

        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        var text = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        // The zip must hold [Content_Types].xml plus the two given parts and nothing else.
        Assert.Equal(["[Content_Types].xml", "docProps/core.xml", "word/document.xml"], text.Keys.Order());
        // The author name must be gone from every entry, both the revision attribute and the core
        // properties.
        Assert.DoesNotContain(text.Values, t => t.Contains("青木"));
    }
}
