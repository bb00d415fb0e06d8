/*
 * Checks whether an open Word document holds exact copies of the macro modules found in a source
 * package. Run reads the expected modules from the source, leaving out ThisDocument. It then
 * passes their names to Snapshot, which copies those modules from the graded document into a
 * hidden new document, saves it to a temporary file and reads the modules back from it. Each
 * expected module must then match its copy after normalizing. Whether the copy succeeds or fails,
 * Snapshot restores the alert setting, reactivates the graded document and deletes the temporary
 * file.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordMacroCopyCheck : ICheck<WordGradeContext>
{
    /// <summary>
    /// 指定文書のマクロを新規文書へコピーして一時ファイルに保存し、そのファイルから読みなおす。
    /// 終わると一時文書を閉じ、警告表示を元へ戻し、指定文書をアクティブにする。
    /// </summary>
    internal static Dictionary<string, string>? Snapshot(WordGradeContext ctx, IEnumerable<string> names)
    {
        object? copy = null;
        dynamic app = ctx.Application!;
        // Saved so that the finally block can restore the caller's alert setting after it has been
        // changed.
        int alerts = (int)app.DisplayAlerts;
        // The GUID gives each run its own file name, so runs don't overwrite each other's files.
        var temp = Path.Combine(AppPaths.Temp, $"macro-grade-{Guid.NewGuid():N}.docm");
        try
        {
            app.DisplayAlerts = 0;
            dynamic documents = app.Documents;
            copy = documents.Add(Visible: false);
            dynamic doc = copy!;
            // The temporary path is the destination that OrganizerCopy is given, so the file is
            // saved before anything is copied.
            doc.SaveAs2(FileName: temp, FileFormat: 13, AddToRecentFiles: false);
            foreach (var name in names)
                app.OrganizerCopy(Source: (string)ctx.Document.FullName, Destination: temp, Name: name, Object: 3);
            // Saving again writes the copied modules into the file, so the read below sees them.
            doc.Save();
            var package = OfficePackage.Open(WordSavedFileCheck.ReadShared(temp));
            return VbaProject.ReadModules(package.BinaryPart("word/vbaProject.bin"));
        }
        catch (COMException e) when (!CheckRegistry<object>.IsBusy(e)) { return null; }
        finally
        {
            if (copy is not null)
            {
                // Release runs even if Close throws, so the COM reference is not kept.
                try { ((dynamic)copy).Close(0); }
                finally { NativeOffice.Release(ref copy); }
            }
            app.DisplayAlerts = alerts;
            // Adding a document can change which document is active, so the graded one is
            // activated again.
            ctx.Document.Activate();
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        var doc = ctx.Document;
        if (!(bool)doc.HasVBProject)
            return new CheckResult(false, label, "指定文書のマクロをコピーしてください。");
        // ThisDocument is dropped from the expected set, so only the other modules are compared.
        var snapshot = VbaProject.ReadModules(OfficePackage.Open(
                Path.Combine(ctx.Project.Folder, d.Str("source"))).BinaryPart("word/vbaProject.bin"))
            .Where(kv => kv.Key != "ThisDocument")
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // An empty source is treated as bad task data and throws, rather than being graded as a
        // failure.
        if (snapshot.Count == 0) throw new InvalidDataException("コピー元のマクロがありません。");
        var actual = Snapshot(ctx, snapshot.Keys);
        // Extra modules in the document are ignored. A null snapshot, which means a COM failure,
        // fails the grade.
        return new CheckResult(actual is not null && snapshot.All(kv =>
            actual.TryGetValue(kv.Key, out var code) && NormalizeCode(code) == NormalizeCode(kv.Value)),
            label, "指定文書のマクロを、名前と内容を変えずにすべてコピーしてください。");
    }

    /// <summary>
    /// For example, "Sub A()\r\nEnd Sub\r\n" becomes "Sub A()\nEnd Sub".
    /// </summary>
    internal static string NormalizeCode(string code) => code.Replace("\r\n", "\n").Trim();
}
