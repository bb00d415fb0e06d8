/*
 * Finds the per-user files that Word exercise checks look for (saved templates, theme or style-set
 * design files and a merge list), fingerprints them when a session starts, and later tells whether
 * each one changed. CaptureBaseline first moves leftover design files aside, then stores a
 * fingerprint for every candidate path under Key. ChangedSinceStart compares a file with that
 * baseline, or, for a path not in it, with the start time of the Word process.
 * WordSavedTemplateCheck uses these to require a changed .dotx in a default folder whose body
 * still holds the original document's text.
 */
namespace NorraLio.Office.Documents;
/// <summary>出題ごとに PC が異なる保存場所。</summary>
internal static class WordExpertUserFiles
{
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Full path plus upper case make relative and differently cased spellings of one file share a
    /// single baseline entry.
    /// </summary>
    internal static string Key(string file) => "$userFile:" + Path.GetFullPath(file).ToUpperInvariant();

    internal static DateTime SessionStartUtc(WordGradeContext ctx)
    {
        // Windows is a one-based COM collection; the process owning the first window's handle
        // gives the session start time.
        using var process = System.Diagnostics.Process.GetProcessById(NorraLio.Core.OfficeWindows.ProcessId((int)ctx.Document.Windows[1].Hwnd));
        return process.StartTime.ToUniversalTime();
    }

    internal static IEnumerable<string> UserTemplateFolders(dynamic? application)
    {
        if (application is not null)
        {
            string? folder = null;
            // Any failure is swallowed so the AppData folder below is still returned.
            try { folder = (string)application.Options.DefaultFilePath(2); } catch { }
            if (!string.IsNullOrEmpty(folder)) yield return folder!;
        }
        yield return Path.Combine(AppData, "Microsoft", "Templates");
    }

    /// <summary>
    /// Yields in a fixed order: the registry value, the localized and English Documents folders,
    /// then the user template folders.
    /// </summary>
    internal static IEnumerable<string> PersonalTemplateFolders(object? application, string officeVersion)
    {
        string? saved = null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Office\" + officeVersion + @"\Word\Options");
            saved = key?.GetValue("PersonalTemplates") as string;
        }
        catch { }
        // The stored value may hold %VARIABLE% parts, which are expanded before use.
        if (!string.IsNullOrWhiteSpace(saved)) yield return Environment.ExpandEnvironmentVariables(saved!);
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Path.Combine(documents, "Office のカスタム テンプレート");
        yield return Path.Combine(documents, "Custom Office Templates");
        foreach (var folder in UserTemplateFolders(application)) yield return folder;
    }

    internal static string OfficeVersion(dynamic? application)
    {
        // A null application makes the dynamic call throw, so it and any missing Version both give
        // "16.0".
        try { return Convert.ToString(application!.Version) ?? "16.0"; }
        catch { return "16.0"; }
    }

    internal static IEnumerable<string> CandidateFiles(System.Text.Json.JsonElement check, object? application)
    {
        switch (NorraLio.Core.JsonExt.Str(check, "type"))
        {
            case "word.savedTemplate":
                // The folder lists can overlap, so paths are made distinct case-insensitively and
                // materialized, which also reads the registry only once.
                return PersonalTemplateFolders(application, OfficeVersion(application))
                    .Select(f => Path.Combine(f, NorraLio.Core.JsonExt.Str(check, "filename")))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Falls through to the design-file handling after the switch.
            case "word.designFile":
                break;
            case "word.mergeNewList":
                return new[] { WordMergeNewListCheck.ListFile(check) };
            default:
                return Array.Empty<string>();
        }
        string kind = NorraLio.Core.JsonExt.Str(check, "kind");
        string relative = WordDesignFileCheck.Relative(kind, NorraLio.Core.JsonExt.Str(check, "name"));
        // Style sets are looked up only in QuickStyles; every other kind is looked up under
        // "Document Themes" in each user template folder.
        IEnumerable<string> folders = kind == "styleSet"
            ? new[] { Path.Combine(AppData, "Microsoft", "QuickStyles") }
            : UserTemplateFolders(application).Select(f => Path.Combine(f, "Document Themes"));
        return folders.Select(f => Path.Combine(f, relative))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>操作の開始時点で、保存先にあるすべての出題ファイルを控える。開始後に増えた分は、作成された時刻で見分ける。</summary>
    internal static void CaptureBaseline(NorraLio.Core.ProjectDef project, IDictionary<string, System.Text.Json.JsonElement> baseline, object? application)
    {
        // Leftovers are moved first, so their paths are fingerprinted as "" (absent); if the user
        // saves such a file later, its fingerprint differs from "" and it counts as changed.
        MoveLeftovers(project, application);
        foreach (var check in project.Tasks.SelectMany(t => t.Checks))
            foreach (var file in CandidateFiles(check, application))
                baseline[Key(file)] = System.Text.Json.JsonSerializer.SerializeToElement(Fingerprint(file));
    }

    /// <summary>
    /// The destination is named with the local time to the second, so two calls in the same second
    /// share one folder and overwrite same-named files.
    /// </summary>
    internal static List<string> MoveLeftovers(NorraLio.Core.ProjectDef project, object? application) =>
        MoveLeftovers(project.Tasks.SelectMany(t => t.Checks)
            .Where(c => NorraLio.Core.JsonExt.Str(c, "type") == "word.designFile")
            .SelectMany(c => CandidateFiles(c, application)),
            Path.Combine(NorraLio.Core.AppPaths.Data, "word-expert-leftovers", DateTime.Now.ToString("yyyyMMdd-HHmmss")));

    internal static List<string> MoveLeftovers(IEnumerable<string> files, string destination)
    {
        var moved = new List<string>();
        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            if (File.Exists(file))
                try
                {
                    // The parent folder's name is kept, e.g. …\Document Themes\a.thmx moves to
                    // destination\Document Themes\a.thmx.
                    string target = Path.Combine(destination, Path.GetFileName(Path.GetDirectoryName(file)) ?? "", Path.GetFileName(file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(file, target, true);
                    moved.Add(file);
                    NorraLio.Core.AppPaths.Log($"前回の演習の残りを移した: {file} → {target}");
                }
                catch (Exception e) { NorraLio.Core.AppPaths.Log($"前回の演習の残りを移せません: {file}: {e.Message}"); }
        return moved;
    }

    /// <summary>
    /// Content fingerprint plus last-write ticks, so rewriting identical content still changes the
    /// value; a missing file gives "".
    /// </summary>
    internal static string Fingerprint(string file) =>
        File.Exists(file) ? WordSavedFileCheck.Fingerprint(file) + "|" + File.GetLastWriteTimeUtc(file).Ticks : "";

    internal static Func<string, bool> ChangedSinceStart(WordGradeContext ctx) =>
        ChangedSinceStart(ctx.InitialSettings, () => SessionStartUtc(ctx));

    internal static Func<string, bool> ChangedSinceStart(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> baseline, Func<DateTime> sessionStartUtc)
    {
        // Captured by the returned function and computed at most once, and only when a file has no
        // baseline entry.
        DateTime? start = null;
        return file =>
        {
            if (!File.Exists(file)) return false;
            if (baseline.TryGetValue(Key(file), out var before))
                return Fingerprint(file) != before.GetString();
            start ??= sessionStartUtc();
            // Allows five seconds of slack: with a start of 10:00:00 UTC, a file written at
            // 09:59:57 still counts as changed.
            return File.GetLastWriteTimeUtc(file) >= start.Value.AddSeconds(-5);
        };
    }

    internal static OfficePackage? TryOpen(string file)
    {
        // Any read or parse failure gives null, which Evaluate skips.
        try { return OfficePackage.Open(WordSavedFileCheck.ReadShared(file)); }
        catch { return null; }
    }

    /// <summary>比べる前に、属性の順と名前空間の宣言を整える。名前の割り当ては変えない。</summary>
    internal static System.Xml.Linq.XElement Normalize(System.Xml.Linq.XElement e) => new(
        e.Name,
        e.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()),
        e.Elements().Select(Normalize));

    /// <summary>
    /// Returns the root of the first part, in Names order, whose root element is a:theme.
    /// </summary>
    internal static System.Xml.Linq.XElement? Theme(OfficePackage pkg) =>
        pkg.Names.Select(n => pkg.Part(n)?.Root)
            .FirstOrDefault(r => r?.Name == OfficePackage.A + "theme");
}

/// <summary>今回の文書から保存したテンプレート。</summary>
internal sealed class WordSavedTemplateCheck : NorraLio.Core.ICheck<WordGradeContext>
{
    public NorraLio.Core.CheckResult Run(WordGradeContext ctx, System.Text.Json.JsonElement d, string label) =>
        WordExpertXml.Result(Evaluate(WordExpertUserFiles.CandidateFiles(d, ctx.Application),
            WordExpertUserFiles.ChangedSinceStart(ctx), WordExpertXml.Original(ctx)), label);

    internal static string? Evaluate(IEnumerable<string> candidates, Func<string, bool> changedSinceStart, OfficePackage original)
    {
        // Each failure stage has its own message: no file at all, then no file changed this
        // session, then wrong format or wrong text.
        var existing = candidates.Where(File.Exists).ToList();
        if (existing.Count == 0)
            return "テンプレートの既定の保存先に、指定の名前のテンプレートがありません。ファイルの種類を〈Word テンプレート〉にして、保存先は変えずに保存してください。";
        var changed = existing.Where(changedSinceStart).ToList();
        if (changed.Count == 0)
            return "前回までに保存したテンプレートが残っています。今回の文書をテンプレートとして保存し直してください（上書きで構いません）。";
        // Only the first readable changed file is judged; unreadable ones are skipped, and if none
        // can be read the last message is returned.
        foreach (var file in changed)
        {
            var pkg = WordExpertUserFiles.TryOpen(file);
            if (pkg is null) continue;
            var types = pkg.Part("[Content_Types].xml");
            System.Xml.Linq.XNamespace c = "http://schemas.openxmlformats.org/package/2006/content-types";
            bool isTemplate = types?.Root?.Elements(c + "Override")
                .Any(o => (string?)o.Attribute("PartName") == "/word/document.xml"
                          && ((string?)o.Attribute("ContentType") ?? "").Contains("template.main", StringComparison.Ordinal)) == true;
            if (!isTemplate) return "Word テンプレート（.dotx）の形式で保存してください。";
            string text = WordExpertXml.RevisionText(WordExpertXml.Body(pkg), false);
            // Every text from the original's non-empty paragraphs must appear in the saved body as
            // an exact ordinal substring.
            return WordExpertXml.NonEmptyParagraphs(original).All(t => text.Contains(t, StringComparison.Ordinal))
                ? null
                : "今回の文書の本文を保ったまま保存してください。別の文書を保存しないでください。";
        }
        return "保存したテンプレートを読み取れません。";
    }
}
