/*
 * Builds a per-project working copy of a project's material files under the app data folder, in a
 * folder keyed by subject and id, and returns that folder, or null when the project lists no
 * files. Every source and destination path passes through Child, which rejects rooted or escaping
 * paths. On resume the method only checks that the manifest and every copy exist and never
 * recopies; otherwise it copies every file and writes the manifest last.
 */
using NorraLio.Core;
using System.Text.Json;
namespace NorraLio.Office.Documents;
internal static class PracticeMaterials
{
    public static string? Prepare(ProjectDef project, bool resume)
    {
        if (project.Files.Count == 0) return null;
        string folder = Child(Path.Combine(AppPaths.Data, "practice-materials"), Path.Combine(project.Subject, project.Id));
        var source = project.Files.Select(name => (Name: name, From: Child(project.Folder, name), To: Child(folder, name))).ToList();
        // Names such as "a.docx" and "x/../A.DOCX" resolve to one destination here and count as
        // duplicates.
        if (source.Select(f => f.To).Distinct(StringComparer.OrdinalIgnoreCase).Count() != source.Count)
            throw new InvalidDataException("問題の素材に重複した名前があります。");
        string manifest = Path.Combine(folder, ".mos-materials.json");
        if (resume)
        {
            // Any missing copy stops the resume, rather than copying fresh originals over saved
            // edits.
            if (!File.Exists(manifest) || source.Any(f => !File.Exists(f.To))) throw new FileNotFoundException("保存した問題の素材が見つかりません。編集内容を元の素材で上書きせず、演習の再開を中止しました。");
            return folder;
        }
        // Copies overwrite and clear attributes so a read-only source still yields an editable
        // working copy. An earlier manifest goes first, so only this copy's own can mark it done.
        if (File.Exists(manifest)) File.Delete(manifest);
        foreach (var f in source) { Directory.CreateDirectory(Path.GetDirectoryName(f.To)!); File.Copy(f.From, f.To, true); File.SetAttributes(f.To, FileAttributes.Normal); }
        // Written after every copy succeeds, so a failed copy leaves no manifest and a later
        // resume throws.
        File.WriteAllText(manifest, JsonSerializer.Serialize(project.Files));
        return folder;
    }
    static string Child(string root, string relative)
    {
        // Checked first because Path.Combine would drop the root entirely for a rooted part.
        if (Path.IsPathRooted(relative)) throw new InvalidDataException("素材のパスに絶対パスは使用できません。");
        // The trailing separator keeps root "pm" from accepting a sibling such as "pm2\x".
        string full = Path.GetFullPath(Path.Combine(root, relative)), rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("素材のパスが保存先の外を指しています。");
        return full;
    }
}
