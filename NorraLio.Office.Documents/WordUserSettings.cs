/*
 * Saves, applies and later restores the Word registry values and the Word.officeUI file that an
 * exercise's setup entries name, and keeps a JSON backup on disk so that a run stopped before
 * restoring can be undone on a later start. Prepare first recovers or inherits any leftover
 * backup, records original values and file bytes in a Saved object, writes the backup, then writes
 * the exercise values and rebuilds the toolbar XML from the original file content. Capture reads
 * the same slots back so that a later Prepare can reapply them through resume. Restore writes the
 * originals back, and RecoverLeftover does the same through OnlyUnchanged.
 */
using System.Text;
using System.Xml.Linq;
using NorraLio.Core;
using Microsoft.Win32;

namespace NorraLio.Office.Documents;

/// <summary>
/// 演習の前に，演習が指定する Word のレジストリ（<c>HKCU\Software\Microsoft\Office\&lt;Ver&gt;\…</c>）の値と
/// クイック アクセス ツールバーを決める Word.officeUI を退避してから演習の指定を反映し，演習の後で戻す。
/// 退避は退避ファイルにも書くので，戻す前に止まった場合も次の起動で後始末できる（<see cref="RecoverLeftover"/>）。
/// 演習の後で生徒が変えた値・内容は戻さない（<see cref="OnlyUnchanged"/>）。
/// </summary>
public sealed class WordUserSettings
{
    /// <summary>
    /// The one key and value name whose applied value is mirrored into DeveloperTab.
    /// </summary>
    private const string DeveloperKey = @"Word\Options", DeveloperName = "DeveloperTools";

    /// <summary>
    /// Registry access by (version, key, name), passed in so tests can run without the registry;
    /// restoring always uses the version stored in Saved.
    /// </summary>
    private readonly Func<string, string, string, int?> _read;
    private readonly Action<string, string, string, int?> _write;
    /// <summary>
    /// _officeUi is the toolbar file; _backup is the JSON backup path, also used with ".tmp" while
    /// writing and ".bad" for an unreadable backup.
    /// </summary>
    private readonly string _officeUi, _backup;
    private readonly Func<string> _version;

    public WordUserSettings() : this(OfficeRegistry.Read, OfficeRegistry.Write,
        WordQatControlCheck.OfficeUiFile, AppPaths.SettingsBackup("word-user"), InstalledVersion)
    {
    }

    // テストでレジストリ・ファイル・Word を使わない置き換え
    internal WordUserSettings(Func<string, string, string, int?> read, Action<string, string, string, int?> write,
        string officeUi, string backup, Func<string> version)
    {
        _read = read; _write = write; _officeUi = officeUi; _backup = backup; _version = version;
    }

    /// <summary>
    /// 退避の中身。演習の終わりの値（<see cref="EndedRegistry"/>・<see cref="EndedFiles"/>）は，戻すときにあとから書き足す。
    /// </summary>
    public sealed class Saved
    {
        /// <summary>
        /// A backup whose JSON has no Version property keeps 16.0 after deserializing.
        /// </summary>
        public string Version { get; set; } = "16.0";
        public List<RegistryValue> Registry { get; set; } = [];
        public List<FileContent> Files { get; set; } = [];
        /// <summary>
        /// These stay null until Restore(false) records them; OnlyUnchanged filters only when at
        /// least one of them is set.
        /// </summary>
        public List<RegistryValue>? EndedRegistry { get; set; }
        public List<FileContent>? EndedFiles { get; set; }
    }

    public sealed record RegistryValue(string Key, string Name, int? Value);
    /// <summary>
    /// A null Base64 records that the file did not exist, and Apply then deletes the file.
    /// </summary>
    public sealed record FileContent(string Path, string? Base64);

    /// <summary>演習の初期化で退避した状態で演習を開いている間は <c>true</c>。</summary>
    public bool Active => _saved is not null;
    /// <summary>
    /// Set by Prepare only when the setup has something to apply, and cleared by Restore.
    /// </summary>
    private Saved? _saved;

    /// <summary>演習が反映した <c>Word\Options\DeveloperTools</c> の値：<c>null</c>＝指定なし，<c>true</c>＝0 以外，<c>false</c>＝0。</summary>
    public bool? DeveloperTab { get; private set; }

    /// <summary>演習が登録したレジストリ値（キー名は「キー|名前」）。反映していないときは空。</summary>
    private Dictionary<string, (string Key, string Name)> _registryKeys = [];

    /// <summary>演習の officeUI タグが指定したクイック アクセス ツールバーの要素。反映していないときは空。</summary>
    private List<string> _qatIds = [];

    /// <summary>
    /// Entries without both registry and name strings, or without a numeric value, are skipped; a
    /// number with a fraction or outside Int32 makes GetInt32 throw.
    /// </summary>
    private static IEnumerable<(string Key, string Name, int Value)> RegistrySetup(ProjectDef project)
    {
        foreach (var s in project.Setup)
        {
            if (s.Str("registry") is not { } key || s.Str("name") is not { } name) continue;
            if (s.Get("value") is { ValueKind: System.Text.Json.JsonValueKind.Number } v)
                yield return (key, name, v.GetInt32());
        }
    }

    private static IEnumerable<System.Text.Json.JsonElement> OfficeUiSetup(ProjectDef project) =>
        project.Setup.Where(s => s.Str("officeUI") is not null);

    /// <summary>
    /// 演習の指定（レジストリ値とクイック アクセス ツールバーの要素）を退避してから反映する。
    /// <paramref name="resume"/> があれば，そこにある値（<see cref="Capture"/> で取ったもの）を演習の指定より優先して反映する。
    /// </summary>
    public void Prepare(ProjectDef project, IReadOnlyDictionary<string, int?>? resume = null)
    {
        // Reset first so that every early return leaves it null.
        DeveloperTab = null;
        // 残っている退避を戻せなければ，その退避の元の値を引き継ぐ
        var earlier = RecoverLeftover() ? null : LoadBackup();
        var registry = RegistrySetup(project).ToList();
        var officeUi = OfficeUiSetup(project).ToList();
        // Without registry or officeUI entries, no backup is written and nothing is applied.
        if (registry.Count == 0 && officeUi.Count == 0) return;

        // 引き継いだ退避があれば，そのバージョンを使う
        var version = earlier?.Version ?? _version();
        var saved = new Saved { Version = version };
        if (earlier is not null)
        {
            saved.Registry.AddRange(earlier.Registry);
            saved.Files.AddRange(earlier.Files);
        }

        // Only pairs missing from the inherited backup are read now, so an inherited original wins
        // over a current value that a previous exercise may have set.
        foreach (var (key, name, _) in registry)
            if (!saved.Registry.Any(r => r.Key == key && r.Name == name))
                saved.Registry.Add(new RegistryValue(key, name, _read(version, key, name)));

        // The file is recorded once, and a missing file is recorded as null.
        if (officeUi.Count > 0 && !saved.Files.Any(f => SamePath(f.Path, _officeUi)))
            saved.Files.Add(new FileContent(_officeUi,
                File.Exists(_officeUi) ? Convert.ToBase64String(File.ReadAllBytes(_officeUi)) : null));

        // The backup is on disk before any value is written, so a stop after this point leaves
        // something for RecoverLeftover.
        WriteBackup(saved);
        _saved = saved;
        // Two setup entries with the same key and name make ToDictionary throw.
        _registryKeys = registry.ToDictionary(
            r => $"{r.Key}|{r.Name}", r => (r.Key, r.Name));

        foreach (var (key, name, value) in registry)
        {
            // A resume slot wins even when its value is null; for example, resume
            // {"Word\Options|DeveloperTools": 0} writes 0 although the setup says 1.
            var applied = resume is not null && resume.TryGetValue($"{key}|{name}", out var keep) ? keep : value;
            _write(version, key, name, applied);
            // Applied 2 gives true, while 0 or null gives false; without this pair in the setup it
            // stays null.
            if (key == DeveloperKey && name == DeveloperName)
                DeveloperTab = applied is not null and not 0;
        }

        // A later entry overrides an earlier one for the same id, and a non-boolean value makes
        // GetBoolean throw.
        var tags = new Dictionary<string, bool>();
        foreach (var s in officeUi)
        {
            if (s.Obj("qat") is not { } qatTag) continue;
            foreach (var property in qatTag.EnumerateObject())
                tags[property.Name] = property.Value.GetBoolean();
        }
        _qatIds = tags.Keys.ToList();
        // officeUI entries with no qat properties leave the file untouched.
        if (tags.Count == 0) return;

        // A null in resume keeps the setup value, and any non-zero value means visible.
        foreach (var id in _qatIds)
            if (resume is not null && resume.TryGetValue(QatPrefix + id, out var want) && want is { } wanted)
                tags[id] = wanted != 0;

        // 反映は元の内容（退避した内容）から組み立てる
        var original = saved.Files.First(f => SamePath(f.Path, _officeUi)).Base64;
        // The saved original is decoded as UTF-8; when there was no file, WithQat starts a new
        // customUI document.
        var qat = WithQat(original is not null ? Encoding.UTF8.GetString(Convert.FromBase64String(original)) : null, tags);
        if (qat is not null)
        {
            // The folder may not exist when the file did not.
            Directory.CreateDirectory(Path.GetDirectoryName(_officeUi)!);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(_officeUi, qat, new UTF8Encoding(false));
            return;
        }
        // The file keeps its current content, and the backup still holds the original bytes for
        // restoring.
        AppPaths.Log("Word.officeUI を読み取れないので、クイック アクセス ツールバーの開始状態をそろえませんでした。");
    }

    public Dictionary<string, int?> Capture()
    {
        // Slots use the same keys that Prepare looks up in resume: "key|name" and QatPrefix plus
        // the control id.
        var state = new Dictionary<string, int?>();
        if (_saved is null) return state;
        foreach (var (slot, (key, name)) in _registryKeys) state[slot] = _read(_saved.Version, key, name);
        if (_qatIds.Count > 0)
        {
            string? qat = null; bool unreadable = false;
            try
            {
                if (File.Exists(_officeUi)) qat = File.ReadAllText(_officeUi);
            }
            catch (Exception exception) { unreadable = true; AppPaths.Log("Word.officeUI の読み取り: " + exception.Message); }
            // 1 means visible and 0 hidden; the value is null when reading threw or the XML does
            // not parse, and a missing file falls back to DefaultQat through QatVisible.
            foreach (var id in _qatIds) state[QatPrefix + id] = !unreadable && QatVisible(qat, id) is { } v ? v ? 1 : 0 : null;
        }
        return state;
    }

    /// <summary>
    /// With deleteBackup false, the backup is kept with the end values so that a later
    /// RecoverLeftover restores only items still at those values; with true, the backup is deleted
    /// only when every item restored.
    /// </summary>
    public bool Restore(bool deleteBackup)
    {
        if (_saved is null) return true;
        if (!deleteBackup)
        {
            // 演習の終わりの値を覚え，後始末のときにそこから変わっている項目は戻さない（生徒が変えた項目は戻さない）
            try
            {
                _saved.EndedRegistry =
                    _saved.Registry.Select(r => r with { Value = _read(_saved.Version, r.Key, r.Name) }).ToList();
                _saved.EndedFiles = _saved.Files.Select(f => new FileContent(f.Path,
                    File.Exists(f.Path) ? Convert.ToBase64String(File.ReadAllBytes(f.Path)) : null)).ToList();
                // If this throws, the backup on disk may lack the end values, and a later recovery
                // then restores every item.
                WriteBackup(_saved);
            }
            catch (Exception exception)
            {
                AppPaths.Log("Word の設定の終わりの値を退避できません: " + exception.Message);
            }
        }
        // This restore uses the full Saved, not OnlyUnchanged.
        var ok = Apply(_saved);
        if (ok && deleteBackup) TryDelete(_backup);
        // State is cleared whether or not restoring succeeded, and a failed restore leaves the
        // backup file in place.
        _saved = null;
        _registryKeys = [];
        _qatIds = [];
        DeveloperTab = null;
        return ok;
    }

    /// <summary>
    /// 退避ファイルが残っていれば戻し，消す。退避ファイルができたあと戻す前に止まった場合の後始末で，ほかの演習の初期化の前にも行う。
    /// </summary>
    public bool RecoverLeftover()
    {
        var saved = LoadBackup();
        // Returns false for no backup, an unreadable backup, or any item that fails, and keeps the
        // file for Prepare to inherit; items skipped by OnlyUnchanged still allow the delete.
        if (saved is null || !Apply(OnlyUnchanged(saved))) return false;
        TryDelete(_backup);
        AppPaths.Log("前回の Word の設定（レジストリ・Word.officeUI）を元に戻した");
        return true;
    }

    /// <summary>設定の退避ファイルの中身。読み取りに失敗したら <c>null</c>。</summary>
    private Saved? LoadBackup()
    {
        if (!File.Exists(_backup)) return null;
        try
        {
            // A JSON literal null deserializes to null and goes the same way as a parse error.
            return System.Text.Json.JsonSerializer.Deserialize<Saved>(File.ReadAllText(_backup))
                ?? throw new InvalidDataException("空です。");
        }
        catch (Exception exception)
        {
            AppPaths.Log("Word の設定（レジストリ・Word.officeUI）の退避ファイルを読み取れません: " + exception.Message);
            // Renaming moves the bad file aside so that the next call sees no backup; a failed
            // rename is ignored.
            try { File.Move(_backup, _backup + ".bad", true); } catch { }
            return null;
        }
    }

    /// <summary>退避から戻す内容を抜く：演習の終わりの値・内容を覚えていて，そこから変わっているものは戻さない。</summary>
    private Saved OnlyUnchanged(Saved saved)
    {
        // Without end values, every item is restored.
        if (saved.EndedRegistry is null && saved.EndedFiles is null) return saved;
        var only = new Saved { Version = saved.Version };
        foreach (var value in saved.Registry)
        {
            var ended = saved.EndedRegistry?.FirstOrDefault(e => e.Key == value.Key && e.Name == value.Name);
            // Example: original 0, ended 1 and now 1 restores 0; if the value is now 2, it is
            // skipped.
            if (ended is null || _read(saved.Version, value.Key, value.Name) == ended.Value)
                only.Registry.Add(value);
            else
                AppPaths.Log($"演習の後に変わっている設定は戻さない: {value.Key}\\{value.Name}");
        }
        foreach (var file in saved.Files)
        {
            var ended = saved.EndedFiles?.FirstOrDefault(e => SamePath(e.Path, file.Path));
            // Compared as Base64 strings, where null on both sides means the file is absent on
            // both.
            var now = File.Exists(file.Path) ? Convert.ToBase64String(File.ReadAllBytes(file.Path)) : null;
            if (ended is null || now == ended.Base64)
                only.Files.Add(file);
            else
                AppPaths.Log("演習の後に変わっている設定ファイルは戻さない: " + file.Path);
        }
        return only;
    }

    /// <summary>
    /// Full paths are compared case-insensitively, so relative and differently cased forms of one
    /// path match.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps going after a failure so that every item is tried; the result is false if any write
    /// throws or reads back differently.
    /// </summary>
    private bool Apply(Saved saved)
    {
        var ok = true;
        foreach (var value in saved.Registry)
        {
            try
            {
                _write(saved.Version, value.Key, value.Name, value.Value);
                if (_read(saved.Version, value.Key, value.Name) != value.Value) ok = false;
            }
            catch (Exception exception)
            {
                ok = false;
                AppPaths.Log($"Word の設定を戻せません {value.Key}\\{value.Name}: {exception.Message}");
            }
        }

        foreach (var file in saved.Files)
        {
            try
            {
                if (file.Base64 is null)
                {
                    if (File.Exists(file.Path)) File.Delete(file.Path);
                }
                else
                {
                    var bytes = Convert.FromBase64String(file.Base64);
                    Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
                    File.WriteAllBytes(file.Path, bytes);
                    // Reading the bytes back confirms the write.
                    if (!File.ReadAllBytes(file.Path).AsSpan().SequenceEqual(bytes)) ok = false;
                }
            }
            catch (Exception exception)
            {
                ok = false;
                AppPaths.Log("Word の設定ファイルを戻せません " + file.Path + ": " + exception.Message);
            }
        }

        return ok;
    }

    /// <summary>
    /// The temp file is renamed over the backup, so the backup file is replaced in one step.
    /// </summary>
    private void WriteBackup(Saved saved)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_backup))!);
        var temp = _backup + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(saved));
        File.Move(temp, _backup, true);
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (Exception exception) { AppPaths.Log("Word 設定の退避ファイルの削除: " + exception.Message); }
    }

    // Capture が返すクイック アクセス ツールバーの要素のキーにつける接頭辞
    internal const string QatPrefix = "officeUI|";

    /// <summary>sharedControls がない Word.officeUI に入れる，クイック アクセス ツールバーの既定の項目と表示状態。</summary>
    internal static readonly (string Id, bool Visible)[] DefaultQat =
    [
        ("mso:AutoSaveSwitch", true), ("mso:FileNewDefault", false), ("mso:FileOpenUsingBackstage", false),
        ("mso:FileSave", true), ("mso:FileSendAsAttachment", false), ("mso:FilePrintQuick", false),
        ("mso:PrintPreviewAndPrint", false), ("mso:WritingAssistanceCheckDocument", false), ("mso:ReadAloud", false),
        ("mso:Undo", true), ("mso:RedoOrRepeat", true), ("mso:TableDrawTable", false), ("mso:PointerModeOptions", false),
    ];

    /// <summary>
    /// Every element that WithQat creates or looks up, and every element that QatVisible looks up,
    /// is in this namespace.
    /// </summary>
    internal static readonly XNamespace Mso = "http://schemas.microsoft.com/office/2009/07/customui";

    /// <summary>
    /// Word.officeUI の内容で，クイック アクセス ツールバーの指定した要素の visible をそろえた XML を返す。
    /// <para>
    /// 同じ要素はすべて書き換え，無ければ表示するときだけ sharedControls の最後に足す。ほかの要素は残す。
    /// sharedControls が無ければ既定の項目（<see cref="DefaultQat"/>）で作る。
    /// 内容を読み取れないとき・ルートが customUI でないときは null を返す。
    /// </para></summary>
    internal static string? WithQat(string? content, IReadOnlyDictionary<string, bool> visible)
    {
        XDocument document;
        // Empty or whitespace content becomes a bare customUI root that declares the mso prefix.
        if (string.IsNullOrWhiteSpace(content))
            document = new XDocument(new XElement(Mso + "customUI", new XAttribute(XNamespace.Xmlns + "mso", Mso.NamespaceName)));
        else
        {
            try { document = XDocument.Parse(content); }
            catch { return null; }
        }
        var root = document.Root!;
        if (root.Name != Mso + "customUI") return null;

        var ribbon = root.Element(Mso + "ribbon");
        // A missing ribbon goes right after commands when that exists, and otherwise becomes the
        // first child.
        if (ribbon is null)
        {
            ribbon = new XElement(Mso + "ribbon");
            var commands = root.Element(Mso + "commands");
            if (commands is not null) commands.AddAfterSelf(ribbon);
            else root.AddFirst(ribbon);
        }
        var qat = ribbon.Element(Mso + "qat");
        if (qat is null)
        {
            qat = new XElement(Mso + "qat");
            ribbon.AddFirst(qat);
        }
        var controls = qat.Element(Mso + "sharedControls");
        // A new sharedControls is filled from DefaultQat, so a new file starts with the default
        // set.
        if (controls is null)
        {
            controls = new XElement(Mso + "sharedControls", DefaultQat.Select(c => Control(c.Id, c.Visible)));
            qat.AddFirst(controls);
        }

        // Example: {"mso:FileSave": false} sets every matching control to false; an id not in the
        // file is appended only when it is true.
        foreach (var (id, wanted) in visible)
        {
            var existing = controls.Elements().Where(e => (string?)e.Attribute("idQ") == id).ToList();
            foreach (var inFile in existing)
                inFile.SetAttributeValue("visible", wanted ? "true" : "false");
            if (existing.Count == 0 && wanted)
                controls.Add(Control(id, true));
        }
        // Only the root is serialized, with no XML declaration and no added indentation.
        return root.ToString(SaveOptions.DisableFormatting);
    }

    private static XElement Control(string id, bool visible) =>
        new(Mso + "control", new XAttribute("idQ", id), new XAttribute("visible", visible ? "true" : "false"));

    internal static bool? QatVisible(string? content, string id)
    {
        XElement? controls = null;
        if (!string.IsNullOrWhiteSpace(content))
        {
            try
            {
                // A missing ribbon, qat or sharedControls leaves controls null.
                controls = XDocument.Parse(content).Root
                    ?.Element(Mso + "ribbon")?.Element(Mso + "qat")?.Element(Mso + "sharedControls");
            }
            catch
            {
                return null;
            }
        }
        if (controls is null)
            return DefaultQat.Any(c => c.Id == id && c.Visible);
        var last = controls.Elements().LastOrDefault(e => (string?)e.Attribute("idQ") == id);
        // The last matching control decides; a missing visible attribute counts as shown, and
        // "false" or "0" counts as hidden.
        return last is not null && (string?)last.Attribute("visible") != "false" && (string?)last.Attribute("visible") != "0";
    }

    /// <summary>インストールされている Word のバージョン（例：<c>16.0</c>）。分からなければ <c>16.0</c>。</summary>
    internal static string InstalledVersion()
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(@"Word.Application\CurVer");
            // The text after the last dot of the CurVer default value becomes the major version;
            // for example, "X.16" gives "16.0". Anything else, or any exception, falls through to
            // 16.0.
            if (key?.GetValue(null) is string current && int.TryParse(current.Split('.').Last(), out var major))
                return major + ".0";
        }
        catch
        {
        }
        return "16.0";
    }
}
