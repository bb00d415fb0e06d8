/*
 * Snapshots Word's Building Blocks and Normal templates when they have unsaved building-block
 * changes, and later rebuilds those live templates to match the snapshot. Capture writes a file
 * copy of each such template beside a given path and records name and copy path. Restore opens
 * each copy, reads its entries as expected, deletes surplus live entries and re-adds missing ones
 * through a hidden scratch document. The two passes share only the recorded copies, so Restore
 * assumes the files from Capture still exist.
 */
using System.Runtime.InteropServices;

namespace NorraLio.Office.Documents;

internal sealed record WordBuildingBlockState
{
    internal const string SettingsKey = "$buildingBlocks";

    /// <summary>
    /// Template names looked up by case-insensitive match on each template's Name.
    /// </summary>
    private static readonly string[] Tracked = ["Building Blocks.dotx", "Normal.dotm"];

    public List<TemplateCopy> Templates { get; init; } = new();

    public sealed record TemplateCopy(string Name, string CopyPath);

    internal sealed record Entry(string Name, int Gallery, string Category, string Description, int InsertOptions);

    public static WordBuildingBlockState? Capture(object application, string keepPath)
    {
        dynamic app = application;
        // Template loading is attempted first; a COM failure is ignored and the search uses
        // whatever templates are already loaded.
        try { app.Templates.LoadBuildingBlocks(); } catch (COMException) { }
        var copies = new List<TemplateCopy>();
        foreach (var name in Tracked)
        {
            var template = (object?)Find(app, name);
            // Skipped when the template is absent or Saved is true, so only templates with pending
            // changes get a copy.
            if (template == null || (bool)((dynamic)template).Saved) continue;
            // For a keepPath of "run.state" and "Building Blocks.dotx", this yields
            // "run.quickparts-Building-Blocks.dotx" in the same folder.
            var copyPath = Path.Combine(Path.GetDirectoryName(keepPath)!,
                Path.GetFileNameWithoutExtension(keepPath) + ".quickparts-"
                    + Path.GetFileNameWithoutExtension(name).Replace(' ', '-') + Path.GetExtension(name));
            dynamic saved = ((dynamic)template).OpenAsDocument();
            try
            {
                try { saved.Windows[1].Visible = false; } catch (COMException) { }
                // The file format is picked from the template name: macro-enabled for ".dotm", the
                // other value otherwise.
                saved.SaveAs2(FileName: copyPath, FileFormat: name.EndsWith(".dotm", StringComparison.OrdinalIgnoreCase) ? 15 : 14, AddToRecentFiles: false);
            }
            finally
            {
                // Closes the temporary document without saving even if SaveAs2 threw, so no hidden
                // document is left open.
                saved.Close(SaveChanges: 0);
            }
            copies.Add(new TemplateCopy(name, copyPath));
        }
        // Null means nothing needed saving, not a failure.
        return copies.Count == 0 ? null : new WordBuildingBlockState { Templates = copies };
    }

    public void Restore(object application)
    {
        dynamic app = application;
        try { app.Templates.LoadBuildingBlocks(); } catch (COMException) { }
        foreach (var copy in Templates)
        {
            if (!File.Exists(copy.CopyPath)) throw new FileNotFoundException("保存したクイックパーツの写しがありません。再開を中止しました。", copy.CopyPath);
            dynamic saved = (object?)Find(app, copy.Name) ?? throw new InvalidDataException("Word の " + copy.Name + " を読み込めません。");
            dynamic openedDocument = app.Documents.Open(FileName: copy.CopyPath, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false);
            object? temporary = null;
            try
            {
                // Prefers the loaded template whose FullName is the copy path, falling back to the
                // opened copy's attached template.
                var savedTemplate = (object?)FindPath(app, copy.CopyPath) ?? (object?)openedDocument.AttachedTemplate;
                var expected = Entries(savedTemplate!);
                // Entry is a record, so identical entries compare equal and are counted as
                // duplicates; for example, two expected "A" entries give allowed["A"] = 2.
                var allowed = expected.GroupBy(e => e.Item1).ToDictionary(g => g.Key, g => g.Count());
                var observed = new Dictionary<Entry, int>();
                var blockEntries = saved.BuildingBlockEntries;
                // Walks backward so deleting item i leaves the indices still to be visited
                // unchanged. An entry missing from the copy has an allowance of 0 and is deleted;
                // a third live "A" against an allowance of 2 is deleted too.
                for (int i = (int)blockEntries.Count; i >= 1; i--)
                {
                    object extra = blockEntries.Item(i);
                    var entry = Read(extra);
                    observed[entry] = observed.GetValueOrDefault(entry) + 1;
                    if (observed[entry] > allowed.GetValueOrDefault(entry)) { ((dynamic)extra).Delete(); observed[entry]--; }
                }
                foreach (var (entry, original) in expected)
                {
                    // With one live "A" and two expected, the first pass adds a copy and raises
                    // the count to 2, and the second pass skips.
                    if (observed.GetValueOrDefault(entry) >= allowed[entry]) continue;
                    if (temporary == null) temporary = app.Documents.Add(Visible: false);
                    ((dynamic)temporary).Content.Delete();
                    var range = ((dynamic)original).Insert(Where: ((dynamic)temporary).Content, RichText: true);
                    saved.BuildingBlockEntries.Add(
                        Name: entry.Name,
                        Type: entry.Gallery,
                        Category: entry.Category,
                        Range: range,
                        Description: entry.Description,
                        InsertOptions: entry.InsertOptions);
                    observed[entry] = observed.GetValueOrDefault(entry) + 1;
                }
                // Compares both sides as sorted multisets of entries and fails rather than leave a
                // partial match.
                if (Sorted(Entries((object)saved).Select(e => e.Item1)) != Sorted(expected.Select(e => e.Item1))) throw new InvalidDataException("クイックパーツを中断時と同じ状態に戻せません。");
                // Marks the template as changed after it has been rebuilt.
                saved.Saved = false;
            }
            finally
            {
                try { if (temporary != null) ((dynamic)temporary).Close(SaveChanges: 0); } catch (COMException) { }
                try { openedDocument.Close(SaveChanges: 0); } catch (COMException) { }
            }
        }
        // Ordinal sorting makes the joined text independent of collection order.
        string Sorted(IEnumerable<Entry> entries) => string.Join("\n", entries.Select(e => e.ToString()).Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Pairs each value snapshot with its live COM object, so Restore can insert the original
    /// content; the collection is 1-based.
    /// </summary>
    private static List<(Entry Entry, object Object)> Entries(object templateObject)
    {
        var dynamicObject = (dynamic)templateObject;
        var result = new List<(Entry, object)>();
        var entries = dynamicObject.BuildingBlockEntries;
        for (int i = 1; i <= (int)entries.Count; i++)
        {
            object entry = entries.Item(i);
            result.Add((Read(entry), entry));
        }
        return result;
    }

    private static Entry Read(object entryObject)
    {
        dynamic entry = entryObject;
        // These five values form the identity used for matching and counting.
        return new Entry((string)entry.Name, (int)entry.Type.Index, (string)entry.Category.Name, (string)entry.Description, (int)entry.InsertOptions);
    }

    /// <summary>
    /// Returns the first template whose Name matches case-insensitively, or null; FindPath does the
    /// same against FullName.
    /// </summary>
    private static dynamic? Find(dynamic? app, string name)
    {
        var templates = app.Templates;
        for (int i = 1; i <= (int)templates.Count; i++) if (((string)templates[i].Name).Equals(name, StringComparison.OrdinalIgnoreCase)) return templates[i];
        return null;
    }

    private static dynamic? FindPath(dynamic? app, string path)
    {
        var templates = app.Templates;
        for (int i = 1; i <= (int)templates.Count; i++) if (((string)templates[i].FullName).Equals(path, StringComparison.OrdinalIgnoreCase)) return templates[i];
        return null;
    }
}
