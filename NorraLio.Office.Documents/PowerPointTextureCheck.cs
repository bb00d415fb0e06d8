/*
 * Checks whether a slide's background uses a given preset texture by comparing it with a reference
 * that PowerPoint itself produces. Run reads the slide's background image hash and tile settings.
 * It then gets the expected Texture for the application version and preset from a static cache. On
 * a miss, it makes a blank presentation through automation, applies the preset, saves a temporary
 * copy and reads it back with the same ReadTexture logic.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointTextureCheck : ICheck<PowerPointGradeContext>
{
    /// <summary>
    /// Shared by all runs and keyed by version and preset, so each reference is built at most once
    /// per process.
    /// </summary>
    private static readonly Dictionary<string, Texture> Reference = new();

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var slide = d.Get("slideId")!.Value.GetInt32();
        var preset = d.Get("preset")!.Value.GetInt32();
        // Fails unless exactly one slide matches the id.
        if (ctx.Slides(JsonSerializer.SerializeToElement(new { slideId = slide })).Count != 1) return new(false, label, "背景を設定するスライドがありません。");
        Texture? actual = ReadTexture(ctx.Xml, ctx.SlidePart(slide));
        if (actual is null) return new(false, label, "背景に、指定のテクスチャを設定してください。");
        // For example, preset 5 gives the key "<Version>:5".
        var key = (string)ctx.Application.Version + ":" + preset;
        if (!Reference.TryGetValue(key, out var expected))
        {
            object? presentation = null;
            var path = Path.Combine(AppPaths.Temp, $"texture-reference-{Guid.NewGuid():N}.pptx");
            try
            {
                presentation = ctx.Application.Presentations.Add((int)MsoTriState.msoFalse);
                dynamic slideCopy = ((dynamic)presentation).Slides.Add(1, (int)PpSlideLayout.ppLayoutBlank);
                slideCopy.FollowMasterBackground = (int)MsoTriState.msoFalse;
                slideCopy.Background.Fill.PresetTextured(preset);
                ((dynamic)presentation).SaveCopyAs(path, (int)PpSaveAsFileType.ppSaveAsOpenXMLPresentation);
                // Throws instead of caching null, so a later run tries again.
                expected = ReadTexture(OfficePackage.Open(path), "ppt/slides/slide1.xml") ?? throw new InvalidDataException("Officeの既定テクスチャを読み取れません。");
                Reference[key] = expected;
            }
            finally
            {
                // The nested finally still releases the object and deletes the temp file if Close
                // throws.
                try
                {
                    if (presentation != null)
                    {
                        ((dynamic)presentation).Saved = (int)MsoTriState.msoTrue;
                        ((dynamic)presentation).Close();
                    }
                }
                finally
                {
                    NativeOffice.Release(ref presentation!);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
        }
        // Record equality requires both the image hash and the tile string to match.
        return new(actual == expected, label, "指定したテクスチャの種類・倍率・配置を確認してください。");
    }

    private static Texture? ReadTexture(OfficePackage package, string slidePart)
    {
        XNamespace p = OfficePackage.P, a = OfficePackage.A, r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // SingleOrDefault throws if bgPr holds more than one blipFill.
        var fill = package.Part(slidePart)?.Descendants(p + "bgPr").Elements(a + "blipFill").SingleOrDefault();
        var tile = fill?.Element(a + "tile");
        var embed = (string?)fill?.Element(a + "blip")?.Attribute(r + "embed");
        if (tile is null || embed is null) return null;
        // Sorting makes attribute order irrelevant, for example algn="tl" sx="100000" becomes
        // "algn=tl;sx=100000".
        return new(Convert.ToHexString(SHA256.HashData(package.BinaryPart(package.RelatedPart(slidePart, embed)))), string.Join(";", tile.Attributes().OrderBy(x => x.Name.ToString()).Select(x => x.Name + "=" + x.Value)));
    }

    private sealed record Texture(string Hash, string Tile);
}
