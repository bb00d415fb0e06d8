/*
 * Reads option values from a late-bound (dynamic) application object into nullable properties and
 * writes back only those that are set. It can also store or load them as a JSON backup at the path
 * AppPaths gives for "excel". Each read or write of a single option runs through Try, so a failing
 * property is logged and skipped instead of aborting the whole operation.
 */
using NorraLio.Core;
// Persistente Excel-Einstellungen + Backup/Restore (AppPaths)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NorraLio.Office.Excel;

/// <summary>
/// Vom Nutzer eingestellte Excel-Optionen. Alle Felder optional – beim
/// Anwenden/Zurücksetzen werden nur die gesetzten angefasst.
/// </summary>
public sealed class ExcelSettings
{
    public bool?   AutoRecoverEnabled  { get; set; }   // SaveAutoRecover
    public int?    AutoRecoverTime     { get; set; }   // Minuten, SaveAutoRecoverTime
    public int?    Calculation         { get; set; }   // XlCalculation
    public bool?   CalculateBeforeSave { get; set; }   // CalculateBeforeSave
    public bool?   NumberAsText        { get; set; }   // ErrorCheckingOptions (Zahl als Text)
    public bool?   BackgroundChecking  { get; set; }   // BackgroundChecking

    /// <summary>
    /// Read and Apply never touch this map. SaveBackup serializes it with the other properties, and
    /// PersistentOnly gives its copy a new empty map.
    /// </summary>
    public Dictionary<string, int?> Registry { get; set; } = new();

    public static ExcelSettings Read(dynamic app)
    {
        var s = new ExcelSettings();
        // Each property is read in its own Try, so if one COM property throws, only that field
        // stays null and the remaining reads still run.
        Try(() => { s.AutoRecoverEnabled = (bool)app.AutoRecover.Enabled; });
        Try(() => { s.AutoRecoverTime    = (int)app.AutoRecover.Time; });
        Try(() => { s.Calculation        = (int)app.Calculation; });
        Try(() => { s.CalculateBeforeSave = (bool)app.CalculateBeforeSave; });
        Try(() => { s.NumberAsText       = (bool)app.ErrorCheckingOptions.NumberAsText; });
        Try(() => { s.BackgroundChecking = (bool)app.ErrorCheckingOptions.BackgroundChecking; });
        return s;
    }

    /// <summary>
    /// Null properties are skipped. Because of ok &amp;=, one failed write makes the result false
    /// while the later writes still run: with two options set and the first throwing, the second is
    /// still applied and false is returned.
    /// </summary>
    public bool Apply(dynamic app)
    {
        bool ok = true;
        if (AutoRecoverEnabled.HasValue) ok &= Try(() => app.AutoRecover.Enabled = AutoRecoverEnabled.Value);
        if (AutoRecoverTime.HasValue)    ok &= Try(() => app.AutoRecover.Time = AutoRecoverTime.Value);
        if (CalculateBeforeSave.HasValue) ok &= Try(() => app.CalculateBeforeSave = CalculateBeforeSave.Value);
        if (Calculation.HasValue)        ok &= Try(() => app.Calculation = Calculation.Value);
        if (NumberAsText.HasValue)       ok &= Try(() => app.ErrorCheckingOptions.NumberAsText = NumberAsText.Value);
        if (BackgroundChecking.HasValue) ok &= Try(() => app.ErrorCheckingOptions.BackgroundChecking = BackgroundChecking.Value);
        return ok;
    }

    /// <summary>Nur die Optionen, die im Backup liegen sollen (keine nativen Objekte).</summary>
    public ExcelSettings PersistentOnly() => new()
    {
        AutoRecoverEnabled  = AutoRecoverEnabled,
        AutoRecoverTime     = AutoRecoverTime,
        NumberAsText        = NumberAsText,
        BackgroundChecking  = BackgroundChecking,
    };

    /// <summary>
    /// Serializes this instance exactly as it is, including Calculation, CalculateBeforeSave and
    /// Registry. A PersistentOnly copy leaves the first two null.
    /// </summary>
    public void SaveBackup() => File.WriteAllText(AppPaths.SettingsBackup("excel"), JsonSerializer.Serialize(this));

    public static ExcelSettings? LoadBackup()
    {
        string p = AppPaths.SettingsBackup("excel");
        if (!File.Exists(p)) return null;
        // A missing file and a file that cannot be read or parsed both yield null, so callers
        // cannot tell these cases apart.
        try { return JsonSerializer.Deserialize<ExcelSettings>(File.ReadAllText(p)); } catch { return null; }
    }

    public static void DeleteBackup()
    {
        // Any deletion error is swallowed, and File.Delete does not throw when the file is
        // missing.
        try { File.Delete(AppPaths.SettingsBackup("excel")); } catch { }
    }

    private static bool Try(Action a)
    {
        // The exception is reduced to its message, prefixed with the class name, and logged
        // through AppPaths.
        try { a(); return true; }
        catch (Exception e) { AppPaths.Log("ExcelSettings: " + e.Message); return false; }
    }

    /// <summary>
    /// Null values print as empty text, so a null AutoRecoverEnabled with a time of 10 gives
    /// "AutoRecover=/10min".
    /// </summary>
    public override string ToString() =>
        $"AutoRecover={AutoRecoverEnabled}/{AutoRecoverTime}min Calc={Calculation} CalcBeforeSave={CalculateBeforeSave} NumberAsText={NumberAsText}";
}
