/*
 * Grades a saved PDF: the named desktop file must differ from its start-time fingerprint, begin
 * with "%PDF-", and have the current user's ViewFixedFormat value set to 0.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointSavedPdfCheck : ICheck<PowerPointGradeContext>
{
    internal const string Type = "ppt.savedPdf";
    internal const string FixedFormatKey = @"Software\Microsoft\Office\16.0\Common\FixedFormat";
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var fileName = JsonExt.Str(d, "filename");
        var path = WordSavedFileCheck.PathFor(fileName);
        if (!File.Exists(path)) return new CheckResult(false, label, "指定された名前で、PDF としてデスクトップに保存してください。");
        // Start-time fingerprints must be recorded per file name, so a missing entry is a setup
        // error rather than a student mistake.
        if (!ctx.InitialFiles.TryGetValue(fileName, out var initial)) throw new InvalidOperationException("開始時の保存先の状態がありません。");
        if (WordSavedFileCheck.Fingerprint(path) == initial) return new CheckResult(false, label, "開始前からある同名ファイルではなく、今回の資料を保存してください。");
        var header = new byte[5];
        // Shared access lets the read succeed while another process holds the file, and files
        // under five bytes fail the header test.
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) _ = input.Read(header, 0, header.Length);
        if (Encoding.ASCII.GetString(header) != "%PDF-") return new CheckResult(false, label, "ファイルの種類を PDF にして保存してください。");
        using var key = Registry.CurrentUser.OpenSubKey(FixedFormatKey);
        // A missing key or value, or a non-integer value, counts as not 0 and fails.
        var openPublished = key?.GetValue("ViewFixedFormat") is int n && n == 0;
        return openPublished ? new CheckResult(true, label) : new CheckResult(false, label, "保存画面で〈発行後にファイルを開く〉のチェックを外して保存してください。");
    }
}
