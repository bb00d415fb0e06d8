/*
 * Protects Excel macro settings: each setting is written per working file, and the value it had
 * before its first write is saved to a backup file and written back on Dispose. If a backup is
 * left over from an earlier run, the first Prepare restores it before reading anything, so values
 * this class wrote are not mistaken for originals. Capture and Keep let a caller read current
 * values and write them again later, and RefreshResults re-reads settings to rebuild
 * excel.registry check results.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>
/// Excel のマクロ設定の保護と復元。
/// 最初に直した原本を退避しておき、次回起動時に痕跡があれば戻す。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ExcelRegistrySession : IDisposable
{
    public sealed record Entry(string Version, string Key, string Name, int? Value);

    /// <summary>
    /// Keyed by Id, so version "v", key "K" and name "N" give "v|K|N"; only the first value read
    /// for an id is kept.
    /// </summary>
    private readonly Dictionary<string, Entry> _original = []; // バージョン・キー・名前→退避した原本
    /// <summary>
    /// Holds projectId plus the Id, so a setting is written once per working file unless reset is
    /// passed.
    /// </summary>
    private readonly HashSet<string> _initialized = [];        // 作業ファイルごとに書き込んだ印
    private readonly Func<string, string, string, int?> _read;
    private readonly Action<string, string, string, int?> _write;
    private readonly string _backup;
    private bool _recovered;

    public ExcelRegistrySession()
        : this(OfficeRegistry.Read, OfficeRegistry.Write,
            AppPaths.SettingsBackup("excel-registry")) { }

    internal ExcelRegistrySession(Func<string, string, string, int?> read,
        Action<string, string, string, int?> write, string backup)
    {
        _read = read;
        _write = write;
        _backup = backup;
    }

    private static string Id(string version, string key, string name)
        => $"{version}|{key}|{name}";

    /// <summary>
    /// 作業ファイルごとに設定を書き込む。初めて触れるキーは原本を退避する。
    /// reset の時は前回の印を無視して書き直し、そうでなければ resume にある値を優先して書く。
    /// </summary>
    public void Prepare(string version, string projectId,
        IEnumerable<(string Key, string Name, int Value)> setup,
        IReadOnlyDictionary<string, int?>? resume = null, bool reset = false)
    {
        // Recovery runs before any read, or a value left by this class would be saved as the
        // original.
        if (!_recovered) RecoverLeftover();
        foreach (var (key, name, value) in setup)
        {
            var id = Id(version, key, name);
            if (!_original.ContainsKey(id))
            {
                _original.Add(id, new Entry(version, key, name, _read(version, key, name)));
                // The backup is rewritten as soon as a new original is added, so a crash still
                // leaves every original on disk.
                SaveBackup();
            }
            var tag = projectId + "|" + id;
            if (!reset && _initialized.Contains(tag)) continue;
            // resume keys omit the version, so {"K|N": 0} writes 0 in place of value for every
            // version; reset ignores resume entirely.
            var written = !reset && resume != null && resume.TryGetValue(key + "|" + name, out var saved)
                ? saved : value;
            _write(version, key, name, written);
            _initialized.Add(tag);
        }
    }

    /// <summary>
    /// 退避ファイルに痕跡があれば、以前に見失った原本を戻す。何かしたらtrue。
    /// </summary>
    public bool RecoverLeftover()
    {
        // Set even when no file exists, so Prepare checks for leftovers only once.
        _recovered = true;
        if (!File.Exists(_backup)) return false;
        // If deserialising gives null it throws, and the backup file is kept.
        var original = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_backup))
            ?? throw new IOException("マクロ設定の退避ファイルを読み込めません。");
        foreach (var e in original)
            _write(e.Version, e.Key, e.Name, e.Value);
        File.Delete(_backup);
        return true;
    }

    /// <summary>退避した原本を、一時ファイルを経由して書き出す。</summary>
    private void SaveBackup()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_backup))!);
        var tmp = _backup + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_original.Values));
        // Moving with overwrite swaps in the finished file, so an interrupted write leaves the old
        // backup intact.
        File.Move(tmp, _backup, true);
    }

    /// <summary>終わる前に、今の値を覚える。</summary>
    public List<Entry> Capture()
        => _original.Values.Select(e => e with { Value = _read(e.Version, e.Key, e.Name) }).ToList();

    /// <summary>渡された値を書き込む。</summary>
    public void Keep(IEnumerable<Entry> values)
    {
        foreach (var e in values)
            _write(e.Version, e.Key, e.Name, e.Value);
    }

    /// <summary>
    /// excel.registry の点検結果を、今の設定値を読み直して付け直す。
    /// </summary>
    public IReadOnlyList<TaskResult> RefreshResults(IReadOnlyList<TaskResult> results)
        => results.Select(result => result with
        {
            Checks = result.Checks.Select((check, i) =>
            {
                // Results pair with task definitions by index; extra results pass through
                // unchanged.
                if (i >= result.Task.Checks.Count) return check;
                var def = result.Task.Checks[i];
                if (def.Str("type") != "excel.registry") return check;
                // Matches on key and name only, taking the first saved entry whatever its version.
                var entry = _original.Values.FirstOrDefault(e =>
                    e.Key == def.Str("key") && e.Name == def.Str("name"));
                if (entry == null) return check;
                try
                {
                    return RegistryCheck.Result(_read(entry.Version, entry.Key, entry.Name), def, check.Label);
                }
                catch (Exception ex)
                {
                    return new CheckResult(false, check.Label, $"設定を読み取れません: {ex.Message}");
                }
            }).ToList(),
        }).ToList();

    public void Dispose()
    {
        // With nothing saved, any leftover backup file stays for a later recovery.
        if (_original.Count == 0) return;
        // Originals are written back before the backup is deleted, so a failing write keeps the
        // backup.
        Keep(_original.Values);
        File.Delete(_backup);
        _original.Clear();
        _initialized.Clear();
    }
}
