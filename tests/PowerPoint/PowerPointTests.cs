using System.IO.Compression;
using System.Text;
using System.Text.Json;
using NorraLio.Core;
using NorraLio.Office.Documents;
using Xunit;

namespace NorraLio.Tests.PowerPoint;

/// <summary>Stands where PowerPoint's presentation is: SaveCopyAs writes the deck the test built.</summary>
public sealed class SavedPresentation(byte[] file)
{
    public bool HasVBProject => false;
    public void SaveCopyAs(string path, int format) => File.WriteAllBytes(path, file);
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
        return stream.ToArray();
    }

    private static bool Grade(byte[] saved, string check, string? openPassword = null)
    {
        var project = new ProjectDef { Tasks = [new TaskDef { Checks = [JsonDocument.Parse(check).RootElement] }] };
        if (openPassword is not null) project.Setup.Add(JsonSerializer.SerializeToElement(new { openPassword }));
        using var ctx = new PowerPointGradeContext(new object(), new SavedPresentation(saved), project);
        return PowerPointChecks.CreateRegistry().Grade(ctx, project.Tasks[0]).Ok;
    }

    [Fact]
    public void Decrypt_RightPassword_GivesThePackage()
    {
        var plain = EncryptedOfficeFile.Decrypt(Encrypted, "norra");
        Assert.Equal(300, OfficePackage.Open(plain!).Select("ppt/presentation.xml", "//p:sldId").Count());
    }

    [Theory]
    [InlineData("wrong")]
    [InlineData(null)]
    public void Decrypt_WrongOrMissingPassword_GivesNull(string? password) =>
        Assert.Null(EncryptedOfficeFile.Decrypt(Encrypted, password));

    [Fact]
    public void IsEncrypted_OnlyForTheEncryptedPackage()
    {
        Assert.True(EncryptedOfficeFile.IsEncrypted(Encrypted));
        Assert.False(EncryptedOfficeFile.IsEncrypted(Deck(256)));
    }

    [Theory]
    [InlineData(new[] { 256, 257 }, true)]
    [InlineData(new[] { 256 }, false)]
    public void XmlCheck_OnTheSavedCopy(int[] slideIds, bool done) =>
        Assert.Equal(done, Grade(Deck(slideIds), """{"type":"ppt.xml","part":"ppt/presentation.xml","xpath":"//p:sldId[@id='257']"}"""));

    [Fact]
    public void XmlCheck_EncryptedCopy_ReadWithSetupPassword() =>
        Assert.True(Grade(Encrypted, """{"type":"ppt.xml","part":"ppt/presentation.xml","xpath":"//p:sldId[@id='555']"}""", "norra"));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PasswordCheck_NeedsTheReadPassword(bool encrypted) =>
        Assert.Equal(encrypted, Grade(encrypted ? Encrypted : Deck(256), """{"type":"ppt.password","password":"norra"}"""));
}
