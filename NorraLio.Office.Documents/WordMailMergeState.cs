/*
 * Captures a Word document's mail-merge data source settings into an immutable record so they can
 * be reapplied to a reopened document, and refuses to capture setups it cannot reproduce. Capture
 * reads the MailMerge object through late-bound COM, walks each recipient to read its check state,
 * and moves the active record back afterwards. Restore reopens the saved source, then compares
 * connection, query, record count, checks and view settings against the saved values, throwing on
 * any mismatch. CountRecords is shared by both and resolves a negative record count by jumping to
 * the last record.
 */
using System.Xml.Linq;

namespace NorraLio.Office.Documents;

/// <summary>
/// Exact restore data for a Word mail merge preview. It preserves the data
/// source, connection settings, last active record, and recipient checks.
/// </summary>
internal sealed record WordMailMergeState
{
    internal const string SettingsKey = "$mailMerge";

    public string Source { get; init; } = "";
    public string Connection { get; init; } = "";
    public string Query { get; init; } = "";
    public int MainDocumentType { get; init; }
    public int ActiveRecord { get; init; }
    public int RecordCount { get; init; }
    public int FirstRecord { get; init; }
    public int LastRecord { get; init; }
    public int ViewCodes { get; init; }
    /// <summary>
    /// One flag per record, with index 0 for record 1. It is null when there are no records, or
    /// when Word could not enumerate checks and no recipientData element exists.
    /// </summary>
    public bool[]? Included { get; init; }

    public static WordMailMergeState? Capture(dynamic document)
    {
        dynamic mergeRoot = document.MailMerge;
        int state = (int)mergeRoot.State;
        // Only merge states 2 and 4 are captured; any other state returns null, so there is
        // nothing to save.
        if (state is not (2 or 4))
        {
            return null;
        }
        dynamic source = mergeRoot.DataSource;
        // Only source type 5 with no separate header source is accepted; any other connection
        // throws instead of being saved incompletely.
        if ((int)source.Type != 5 ||
            !string.IsNullOrEmpty((string?)source.HeaderSourceName))
        {
            throw new InvalidOperationException(
                "この差し込み印刷の接続方式は、まだ中断・再開に対応していません。文書は開いたままです。");
        }

        string query = source.QueryString;
        // 510 is twice the 255-character slice that Restore passes to each of SQLStatement and
        // SQLStatement1, so a longer query could not be handed back.
        if (query.Length > 510)
        {
            throw new InvalidOperationException(
                "差し込み印刷の抽出条件が長いため中断できません。文書は開いたままです。");
        }
        int activeRecord = source.ActiveRecord;
        int count = CountRecords(source);
        bool[]? included = null;
        try
        {
            if (count > 0)
            {
                included = new bool[count];
                // Records are 1-based. A record counts as included only if Word actually moved to
                // it and reports it checked. For example, if setting ActiveRecord to 3 leaves it
                // at 2, slot 2 becomes false.
                for (int record = 1; record <= count; record++)
                {
                    source.ActiveRecord = record;
                    included[record - 1] =
                        (int)source.ActiveRecord == record &&
                        (bool)source.Included;
                }
            }
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x800A16DC))
        {
            // Word could not enumerate recipient checkboxes. If the intrinsic
            // recipient data part exists, keep the strict failure rather than
            // dropping a checked/excluded recipient state.
            if (XDocument.Parse((string)document.WordOpenXML).Descendants()
                    .Any(e => e.Name.LocalName == "recipientData"))
            {
                throw new InvalidOperationException(
                    "宛先のチェック状態を確認できないため、中断を取りやめました。現在の文書は開いたままです。", ex);
            }
            // Without a recipientData element there are no stored checks to lose, so capture
            // continues without per-record flags.
            included = null;
        }
        finally
        {
            // This runs on both success and failure, so enumeration does not leave the document on
            // a different record than the one it started on.
            int current = (int)source.ActiveRecord;
            if (current != activeRecord) source.ActiveRecord = activeRecord;
        }
        // Any unchecked recipient is rejected here, so a returned state carries either all-true
        // flags or null.
        EnsureSuspendable(included);

        return new WordMailMergeState
        {
            Source = (string)source.Name,
            Connection = (string)source.ConnectString,
            Query = query,
            MainDocumentType = (int)mergeRoot.MainDocumentType,
            ActiveRecord = activeRecord,
            RecordCount = count,
            FirstRecord = (int)source.FirstRecord,
            LastRecord = (int)source.LastRecord,
            ViewCodes = (int)mergeRoot.ViewMailMergeFieldCodes,
            Included = included,
        };
    }

    /// <summary>
    /// Throws when any flag is false; null and all-true arrays pass.
    /// </summary>
    internal static void EnsureSuspendable(bool[]? included)
    {
        if (included is not null && included.Any(value => !value))
        {
            throw new InvalidOperationException(
                "差し込み印刷で宛先を除外した状態は、現在プロジェクト間の移動に対応していません。解答を保持したまま、このプロジェクトに戻ります。");
        }
    }

    public void Restore(dynamic document)
    {
        // The source file is checked first, so nothing in the document changes when the file is
        // missing.
        if (!File.Exists(Source))
        {
            throw new FileNotFoundException(
                "保存した差し込み印刷の宛先ファイルがありません。元の素材で上書きせず、再開を中止しました。",
                Source);
        }
        if (Query.Length > 510)
            throw new InvalidDataException(
                "保存された差し込み印刷の抽出条件を復元できません。");
        dynamic mergeRoot = document.MailMerge;
        mergeRoot.MainDocumentType = MainDocumentType;
        // The query is split across the two statement arguments. A 300-character query goes as
        // characters 0–254 and 255–299, while one of 255 or fewer leaves SQLStatement1 empty.
        mergeRoot.OpenDataSource(
            Name: Source,
            ConfirmConversions: false,
            ReadOnly: false,
            LinkToSource: true,
            AddToRecentFiles: false,
            SQLStatement: Query.Substring(0, Math.Min(255, Query.Length)),
            SQLStatement1: Query.Length <= 255 ? "" : Query[255..],
            SubType: 0);
        dynamic source = mergeRoot.DataSource;
        // The connection string and query that Word reports after opening must equal the captured
        // values exactly.
        if ((string?)source.ConnectString != Connection ||
            (string?)source.QueryString != Query)
        {
            throw new InvalidDataException(
                "差し込み印刷の接続条件を保存時と同じ状態に復元できません。");
        }
        if (CountRecords(source) != RecordCount)
        {
            throw new InvalidDataException(
                "差し込み印刷の宛先件数が保存時から変わっています。解答状態を変更せず、再開を中止しました。");
        }
        // Flags are replayed only when at least one is false. Null or all-true arrays leave Word's
        // current checks untouched.
        if (Included is not null && Included.Any(value => !value))
        {
            if (Included.Length != RecordCount)
                throw new InvalidDataException("保存した宛先のチェック状態が不正です。");
            for (int record = 1; record <= Included.Length; record++)
            {
                source.ActiveRecord = record;
                /// <summary>
                /// A record Word cannot move to is tolerated only when it should be unchecked;
                /// otherwise restore fails.
                /// </summary>
                if ((int)source.ActiveRecord != record)
                {
                    if (Included[record - 1])
                        throw new InvalidDataException(
                            "宛先のチェック状態を復元できません。");
                    continue;
                }
                source.Included = Included[record - 1];
                if ((bool)source.Included != Included[record - 1])
                    throw new InvalidDataException(
                        "宛先のチェック状態を復元できません。");
            }
        }
        // Range and cursor are applied after the checks loop because that loop moves ActiveRecord.
        // Setting ActiveRecord last leaves the saved record current.
        source.FirstRecord = FirstRecord;
        source.LastRecord = LastRecord;
        source.ActiveRecord = ActiveRecord;
        mergeRoot.ViewMailMergeFieldCodes = ViewCodes;
        // Both values are read back to confirm Word accepted them.
        if ((int)source.ActiveRecord != ActiveRecord ||
            (int)mergeRoot.ViewMailMergeFieldCodes != ViewCodes)
        {
            throw new InvalidDataException(
                "差し込み印刷の表示状態を復元できません。");
        }
    }


    internal static int CountRecords(dynamic source)
    {
        int count = source.RecordCount;
        if (count >= 0) return count;

        // Word can report a negative RecordCount. Move the cursor to the last
        // record to obtain the real count, then put the active record back.
        int original = source.ActiveRecord;
        try
        {
            source.ActiveRecord = -5; // wdLastRecord
            // After the jump to the last record, its 1-based index equals the count, for example
            // 12 for twelve recipients.
            int materialized = source.ActiveRecord;
            if (materialized < 0)
                throw new InvalidDataException(
                    "差し込み印刷の宛先件数を確認できません。");
            return materialized;
        }
        finally
        {
            // The cursor is restored on both the return and the throw paths, so callers see the
            // record they started on.
            if ((int)source.ActiveRecord != original)
                source.ActiveRecord = original;
        }
    }
}
