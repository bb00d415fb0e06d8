/*
 * Finds and loads course content on disk. Each tasks.json under the content root is read as a
 * practice project, unless it sits in or below a folder that holds an exam.json. Each exam.json
 * becomes a mock exam built from the project folders it lists. Both paths go through ReadProject,
 * which sets the folder on the project and sets a subject on the project and its tasks, taken from
 * the first path segment below the root. Load then numbers practice projects and tasks per subject
 * in ordinal path order, so renaming folders changes the numbering. FindContentRoot walks upward
 * to locate a root.
 */
using System.Text.Json;
using System.IO;

namespace NorraLio.Core;

public static class ProjectCatalog
{
    /// <summary>
    /// Shared by both readers, so content files may contain comments and trailing commas.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static ProjectDef? ReadProject(string contentRoot, string path)
    {
        // A JSON literal null yields null here, and that file is then skipped by the callers; a
        // read or parse exception is not caught.
        var p = JsonSerializer.Deserialize<ProjectDef>(File.ReadAllText(path), Opt);
        if (p is null)
        {
            return null;
        }
        // Folder must be set before SubjectOf, which derives the subject from it.
        p.Folder = Path.GetDirectoryName(path)!;
        p.Subject = SubjectOf(contentRoot, p.Folder);
        foreach (var t in p.Tasks)
        {
            t.Subject = p.Subject;   // 科目の確定はファイルの置き場だけが持つ
        }
        return p;
    }

    // <content>/<科目>/... の第 1 要素が科目。exam.json 探索と題材探索で同じ規則を共有する。
    private static string SubjectOf(string contentRoot, string folder) =>
        Path.GetRelativePath(contentRoot, folder).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];

    // content/**/exam.json のあるフォルダ。
    private static List<string> ExamFolders(string contentRoot) =>
        Directory.EnumerateFiles(contentRoot, "exam.json", SearchOption.AllDirectories)
                 .Select(f => Path.GetDirectoryName(f)!)
                 .ToList();
    /// <summary>content/ 配下を再帰走査して科目の題材を順序付けて返す。</summary>
    public static List<ProjectDef> Load(string contentRoot)
    {
        var list = new List<ProjectDef>();
        if (!Directory.Exists(contentRoot))
        {
            return list;
        }
        // Collected once, so that every tasks.json can be tested against all exam folders.
        var exams = ExamFolders(contentRoot);
        foreach (var path in Directory.EnumerateFiles(contentRoot, "tasks.json", SearchOption.AllDirectories)
                                       .OrderBy(p => p, StringComparer.Ordinal))
        {
            var dir = Path.GetDirectoryName(path)!;
            // Matches the exam folder itself or any descendant, case-insensitively; appending the
            // separator keeps a sibling such as exam1x from matching exam1.
            if (exams.Any(e => dir.StartsWith(e + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.Equals(dir, e, StringComparison.OrdinalIgnoreCase)))
            {
                continue;                       // 模試の内訳は LoadExams が読む。
            }
            var p = ReadProject(contentRoot, path);
            if (p is not null)
            {
                list.Add(p);
            }
        }
        // Grouping keeps the path order within each subject. Example: two word projects with 3 and
        // 2 tasks get Number 1 and 2, Serials 1–5 continuing across both, and Positions 1–3, then
        // 1–2.
        foreach (var group in list.GroupBy(p => p.Subject))
        {
            var serial = 0;
            var n = 0;
            foreach (var p in group)
            {
                p.Number = ++n;
                for (var i = 0; i < p.Tasks.Count; i++)
                {
                    p.Tasks[i].Serial = ++serial;
                    p.Tasks[i].Position = i + 1;
                }
            }
        }
        return list;
    }

    public static List<ExamDef> LoadExams(string contentRoot)
    {
        var list = new List<ExamDef>();
        if (!Directory.Exists(contentRoot))
        {
            return list;
        }
        foreach (var folder in ExamFolders(contentRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            var path = Path.Combine(folder, "exam.json");
            var def = JsonSerializer.Deserialize<ExamDef>(File.ReadAllText(path), Opt);
            if (def is null)
            {
                continue;
            }
            def.Folder = folder;
            def.Subject = SubjectOf(contentRoot, folder);   // ← content/<科目>/<試験>
            // Exam projects are not numbered by Load, so their tasks keep Serial and Position 0.
            foreach (var rel in def.ProjectFolders)
            {
                var projectPath = Path.Combine(folder, rel, "tasks.json");
                // A listed folder without tasks.json is skipped silently; an exam left with no
                // projects is dropped below.
                if (!File.Exists(projectPath))
                {
                    continue;
                }
                var p = ReadProject(contentRoot, projectPath);
                if (p is not null)
                {
                    def.Projects.Add(p);
                }
            }
            if (def.Projects.Count > 0)
            {
                list.Add(def);
            }
        }
        return list;
    }

    /// <summary>
    /// startDir から上方に content/ フォルダを探す。
    /// 見つからなければ null。
    /// </summary>
    public static string? FindContentRoot(string startDir)
    {
        // Checks the start directory first, then each parent up to the filesystem root, so the
        // nearest content folder wins.
        for (var dir = new DirectoryInfo(startDir); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "content");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
