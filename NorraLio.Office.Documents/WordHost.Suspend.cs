using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public sealed partial class WordHost : IOfficeHost
{
    public HostSnapshot Suspend(string keepPath)
    {
        // With no open document or application there is nothing to suspend, and a null snapshot is
        // returned.
        if (_document is null || _app is null)
        {
            return null!;
        }

        EnsureConnected();
        // Reading the name is a round-trip to Word, so a dead COM connection fails here, before
        // any settings are read or files are written.
        _ = (string)((dynamic)_document!).Name;
        var settings = _originalSettings.Keys
            .ToDictionary(p => p, p => JsonSerializer.SerializeToElement(ReadTrackedValue(p)));
        var mailMerge = WordMailMergeState.Capture(_document);
        if (mailMerge is not null)
        {
            settings["$mailMerge"] = JsonSerializer.SerializeToElement(mailMerge);
        }

        var (format, extension) = SnapshotFormat(
            (int)((dynamic)_document!).SaveFormat,
            (int)((dynamic)_document!).CompatibilityMode,
            (bool)((dynamic)_document!).HasVBProject);
        // The extension always follows the chosen format, so a keep path of "a.docx" for a
        // document with macros becomes "a.docm".
        string saved = Path.ChangeExtension(keepPath, extension);
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);

        var blocks = WordBuildingBlockState.Capture(_app, saved);
        if (blocks is not null)
        {
            settings["$buildingBlocks"] = JsonSerializer.SerializeToElement(blocks);
        }

        ((dynamic)_app!).DisplayAlerts = 0;
        try
        {
            // Alerts are off so that Word raises no dialog during the save that would block the
            // automation call; the finally restores the user-visible value even if the save
            // throws.
            ((dynamic)_document!).SaveAs2(FileName: saved, FileFormat: format, AddToRecentFiles: false);
        }
        finally
        {
            ((dynamic)_app!).DisplayAlerts = _visible ? -1 : 0;
        }

        var snapshot = new HostSnapshot
        {
            Path = saved,
            Settings = JsonSerializer.Serialize(settings),
            ValidationState = JsonSerializer.Serialize(_gradingBaseline),
        };
        // Closing runs only after the snapshot is built, so a failed save leaves the document open
        // and nothing is closed.
        Close();
        // Registry values are known only once Close has run, which is why they are attached
        // afterwards.
        if (_closedUserValues is not null)
        {
            snapshot.Registry = _closedUserValues;
        }

        return snapshot;
    }

    /// <summary>
    /// The format and extension for saving a snapshot. A document with macros is saved as a
    /// macro-enabled document or template; one without macros keeps its converter family.
    /// </summary>
    public static (int Format, string Extension) SnapshotFormat(int format, int compatibility, bool macros)
    {
        if (macros)
        {
            // Templates become macro-enabled templates; everything else a macro-enabled document.
            if (format is not (1 or 14 or 15)) // wdFormatTemplate / wdFormatXMLTemplate / wdFormatXMLTemplateMacroEnabled
            {
                return (13, ".docm");
            }
            return (15, ".dotm"); // wdFormatXMLTemplateMacroEnabled
        }

        // A .doc or .dot is written in the 97-2003 family only while the document is
        // in compatibility mode.
        if (format == 0 && compatibility < 15)
        {
            return (0, ".doc");
        }

        if (format == 1 && compatibility < 15)
        {
            return (1, ".dot");
        }

        return format switch
        {
            0 or 12 or 16 => (12, ".docx"),   // wdFormatDocument / ...XMLDocument / ...DocumentDefault
            1 or 14 => (14, ".dotx"),          // wdFormatTemplate / wdFormatXMLTemplate
            13 => (13, ".docm"),               // wdFormatXMLDocumentMacroEnabled
            15 => (15, ".dotm"),               // wdFormatXMLTemplateMacroEnabled
            2 or 3 or 4 or 5 or 7 => (format, ".txt"),
            6 => (6, ".rtf"),
            8 or 10 => (format, ".html"),      // HTML
            9 => (9, ".mht"),                  // single-file web page
            11 or 19 or 20 or 21 or 22 => (format, ".xml"),
            23 => (23, ".odt"),
            24 => (24, ".docx"),
            _ => throw new InvalidOperationException(
                $"この保存形式を中断保存する方法がありません: {format}。" +
                "現在の文書は開いたままです。"),
        };
    }

    /// <summary>
    /// Recovers Word's own settings first and then anything the session left behind.
    /// </summary>
    public static bool RestoreLeftovers()
    {
        try
        {
            // A failure here is logged and does not stop the application-level recovery below.
            new WordUserSettings().RecoverLeftover();
        }
        catch (Exception ex)
        {
            AppPaths.Log("Word の設定（レジストリ・Word.officeUI）の回復: " + ex.Message);
        }

        return RestoreApplicationLeftovers();
    }

    /// <summary>
    /// Recovers from the saved session backup, if there is one, and deletes the backup once
    /// recovery has succeeded.
    /// </summary>
    private static bool RestoreApplicationLeftovers()
    {
        string backupPath = AppPaths.SettingsBackup("word");
        if (!File.Exists(backupPath))
        {
            // No backup file means nothing was left behind, which counts as success.
            return true;
        }

        try
        {
            var backup = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(backupPath))
                ?? throw new InvalidDataException("Word の退避設定を読み取れません。");
            // Document-scoped entries, those keyed "doc:", are recovered first; the backup is
            // deleted only after every pass succeeds, so a failure keeps it for the next start.
            if (!RecoverySession(backup, true))
            {
                return false;
            }

            // The second pass runs only when some key lacks the "doc:" prefix.
            if (backup.Keys.Any(p => !p.StartsWith("doc:", StringComparison.Ordinal)) &&
                !RecoverySession(backup, false))
            {
                return false;
            }

            File.Delete(backupPath);
            return true;
        }
        catch (Exception ex)
        {
            AppPaths.Log("Word 設定の回復: " + ex.Message);
            return false;
        }
    }
}
