/*
 * Wraps a live PowerPoint presentation, held as late-bound COM objects, together with its project
 * definition, and finds slides, layouts, masters and shapes that match JSON selectors. Every
 * selector field that is present narrows the result, and absent fields match everything. On first
 * use, the package XML is built from a copy of the presentation saved once to a temp file, and
 * both the bytes and the parsed package are cached. Encrypted copies are decrypted with the first
 * `openPassword` found in the project setup. Dispose deletes the temp copy.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;


namespace NorraLio.Office.Documents;


public sealed class PowerPointGradeContext : IDisposable
{
    public dynamic Application { get; }
    public dynamic Presentation { get; }
    public ProjectDef Project { get; }
    public bool ReadOnlyRecommendedRemoved { get; init; }
    public IReadOnlyDictionary<string, string> InitialFiles { get; init; } = new Dictionary<string, string>();

    private OfficePackage? _xml;
    public PowerPointGradeContext(dynamic app, dynamic presentation, ProjectDef project)
    {
        Application = app;
        Presentation = presentation;
        Project = project;
    }

    public OfficePackage Xml
    {
        get
        {
            // The first access triggers the save in SnapshotBytes, and every later access reuses
            // the cached package.
            if (_xml != null) return _xml;
            byte[] bytes = SnapshotBytes;
            if (EncryptedOfficeFile.IsEncrypted(bytes))
            {
                // Setup entries are scanned in order, and the first non-null `openPassword` wins.
                string? pw = Project.Setup.Select(s => JsonExt.Str(s, "openPassword")).FirstOrDefault(s => s != null);
                byte[]? decrypted = pw == null ? null : EncryptedOfficeFile.Decrypt(bytes, pw);
                // When there is no password or decryption yields null, the package is read from
                // the live presentation through PowerPointFlatOpc instead. That result is cached
                // and skips the presProps step below.
                if (decrypted == null) return _xml = OfficePackage.FromWord(PowerPointFlatOpc.Read(Presentation));
                bytes = decrypted;
            }
            _xml = OfficePackage.Open(bytes);
            if (ReadOnlyRecommendedRemoved) PowerPointReadOnlyRecommended.Ensure(_xml.Part("ppt/presProps.xml"));
            return _xml;
        }
    }

    private string? _copy;
    private byte[]? _savedBytes;
    public byte[] SnapshotBytes
    {
        get
        {
            // The copy is taken once per context, so changes made to the presentation afterwards
            // are not seen here or in Xml.
            if (_savedBytes != null) return _savedBytes;
            bool macroSave = Convert.ToBoolean(Presentation.HasVBProject);
            // The file extension and the format code passed to SaveCopyAs are both chosen by
            // whether the presentation has a VB project.
            _copy = Path.Combine(AppPaths.Temp, $"grade_{Guid.NewGuid():N}{(macroSave ? ".pptm" : ".pptx")}");
            Presentation.SaveCopyAs(_copy, macroSave ? 25 : 24);
            return _savedBytes = File.ReadAllBytes(_copy);
        }
    }

    /// <summary>
    /// COM collections are 1-based, and every present filter must match. For example,
    /// {"slide":2,"title":"Intro"} keeps slide 2 only if its title text is exactly "Intro".
    /// </summary>
    public List<dynamic> Slides(JsonElement selector)
    {
        var result = new List<dynamic>();
        for (int i = 1; i <= Presentation.Slides.Count; i++)
        {
            dynamic slide = Presentation.Slides[i];
            if (JsonExt.Get(selector, "slideId") is { } id && (int)slide.SlideID != id.GetInt32()) continue;
            if (JsonExt.Get(selector, "slide") is { } number && i != number.GetInt32()) continue;
            // When a title is requested, slides without a title placeholder are skipped.
            if (JsonExt.Str(selector, "title") is { } pattern && ((int)slide.Shapes.HasTitle == 0
                || (string)slide.Shapes.Title.TextFrame.TextRange.Text != pattern)) continue;
            result.Add(slide);
        }
        return result;
    }

    public List<dynamic> Shapes(JsonElement selector)
    {
        var result = new List<dynamic>();
        foreach (dynamic container in Containers(selector))
        {
            HashSet<int>? designIds = null;
            // The placeholder index is resolved from the slide's XML. A `ph` element without `idx`
            // counts as 0, and the nearest sp, pic or graphicFrame ancestor supplies the `cNvPr`
            // id that is compared with shape.Id.
            if (JsonExt.Get(selector, "placeholderIndex") is { } index)
            {
                designIds = Xml.Part(SlidePart((int)container.SlideID)).Descendants(OfficePackage.P + "ph")
                    .Where(e => ((int?)e.Attribute("idx") ?? 0) == index.GetInt32())
                    .Select(e => e.Ancestors().First(p => p.Name == OfficePackage.P + "sp" || p.Name == OfficePackage.P + "pic" || p.Name == OfficePackage.P + "graphicFrame"))
                    .Select(e => (int)e.Descendants(OfficePackage.P + "cNvPr").First().Attribute("id"))
                    .ToHashSet();
            }

            for (int j = 1; j <= container.Shapes.Count; j++)
            {
                dynamic shape = container.Shapes[j];
                if (designIds != null && !designIds.Contains((int)shape.Id)) continue;
                if (JsonExt.Get(selector, "shapeId") is { } sid && (int)shape.Id != sid.GetInt32()) continue;
                if (JsonExt.Get(selector, "kind") is { } kind && (int)shape.Type != kind.GetInt32()) continue;
                // This filter also rejects any shape that is not a placeholder.
                if (JsonExt.Get(selector, "placeholder") is { } placeholder && ((int)shape.Type != (int)MsoShapeType.msoPlaceholder
                    || (int)shape.PlaceholderFormat.Type != placeholder.GetInt32())) continue;
                if (JsonExt.Str(selector, "shapeName") is { } name && (string)shape.Name != name) continue;
                if (JsonExt.Str(selector, "text") is { } text && ((int)shape.HasTextFrame == 0
                    || (string)shape.TextFrame.TextRange.Text != text)) continue;
                result.Add(shape);
            }
        }
        return result;
    }

    /// <summary>
    /// Maps a SlideID to its part path through the matching `sldId` in presentation.xml and its
    /// relationship id. Single throws unless exactly one entry matches.
    /// </summary>
    public string SlidePart(int id)
    {
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var slide = Xml.Part("ppt/presentation.xml").Descendants(OfficePackage.P + "sldId").Single(e => (int)e.Attribute("id") == id);
        return Xml.RelatedPart("ppt/presentation.xml", (string)slide.Attribute(r + "id")!);
    }
    /// <summary>
    /// "master" and "handoutMaster" each give a one-item list. "layout" gives the first slide
    /// master's custom layouts, optionally filtered by name. Any other scope, including none, falls
    /// through to Slides with the same selector.
    /// </summary>
    public List<dynamic> Containers(JsonElement selector)
    {
        if (JsonExt.Str(selector, "scope") == "master")
        {
            var result = new List<dynamic>();
            result.Add(Presentation.SlideMaster);
            return result;
        }
        if (JsonExt.Str(selector, "scope") == "handoutMaster")
        {
            var result = new List<dynamic>();
            result.Add(Presentation.HandoutMaster);
            return result;
        }
        if (JsonExt.Str(selector, "scope") == "layout")
        {
            var layouts = new List<dynamic>();
            for (int i = 1; i <= Presentation.SlideMaster.CustomLayouts.Count; i++)
            {
                dynamic layout = Presentation.SlideMaster.CustomLayouts[i];
                if (JsonExt.Str(selector, "layout") is { } name && (string)layout.Name != name) continue;
                layouts.Add(layout);
            }
            return layouts;
        }
        return Slides(selector);
    }

    public void Dispose()
    {
        // Only an IOException from the delete is swallowed.
        if (_copy != null) try { File.Delete(_copy); } catch (IOException) { }
    }
}
