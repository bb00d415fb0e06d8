using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

public sealed partial class ExcelHost : IOfficeHost, IDisposable
{
    // Books in Excel's startup folders open on their own shortly after launch;
    // wait a bounded time until all of them are loaded.
    void WaitForStartupBooks()
    {
        if (!_launchedNormally) return;
        HashSet<string> startupNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in StartupFolders(_app))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    var name = Path.GetFileName(file);
                    // Only workbook files count; add-ins, templates, "~$" lock files and hidden files
                    // are skipped because they never appear under their own name as open workbooks.
                    if (Path.GetExtension(file).ToLowerInvariant() is ".xls" or ".xlsx" or ".xlsm" or ".xlsb"
                        && !name.StartsWith("~$")
                        && !File.GetAttributes(file).HasFlag(FileAttributes.Hidden))
                        startupNames.Add(name);
                }
            }
            catch { }
        }
        // With no startup books there is nothing to wait for.
        if (startupNames.Count == 0) return;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 5000)
        {
            HashSet<string> open = new(StringComparer.OrdinalIgnoreCase);
            dynamic? wbs = null;
            try
            {
                wbs = _app!.Workbooks;
                // COM collections are 1-based, so the loop runs from 1 through Count inclusive.
                for (int i = 1; i <= (int)wbs!.Count; i++)
                {
                    var w = wbs[i];
                    // Each workbook proxy is released even when reading Name throws, so no COM
                    // reference is left holding Excel.
                    try { open.Add((string)w.Name); } finally { Marshal.ReleaseComObject(w); }
                }
            }
            catch { }                            // Excel betrayed us mid-walk; try again later
            finally { if (wbs != null) try { Marshal.ReleaseComObject(wbs); } catch { } }
            // Returns once every startup book name appears among the open workbook names; extra
            // open books don't matter, and comparison ignores case.
            if (startupNames.IsSubsetOf(open)) return;
            // Polls every 250 ms, so the 5000 ms budget allows about 20 checks before logging and
            // giving up.
            Thread.Sleep(250);
        }
        AppPaths.Log("起動時に開くブックを待ちきれない: " + string.Join(", ", startupNames));
    }

    IEnumerable<(string root, string name, int value)> RegistrySetup()
    {
        foreach (var s in _project!.Setup)
        {
            string? root = s.Str("registry");
            if (root == null) continue;
            string? name = s.Str("name");
            if (name == null) continue;
            // Entries without a numeric "value" are skipped, like those missing "registry" or
            // "name".
            if (s.Get("value") is { ValueKind: JsonValueKind.Number } v)
                yield return (root, name, v.GetInt32());
        }
    }
}
