/*
 * Reads Excel's Watch Window entries through late-bound COM calls, keeping only those whose source
 * range lies in a given workbook, and adds such entries back later. Capture turns each entry into
 * a WatchSnapshot of sheet name and address, and Restore looks sheets up by that name. Sheets
 * therefore need the names they had at capture time when Restore runs.
 */
using System.Globalization;
using System.Reflection;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>
/// Excelのウォッチ式（「ウォッチ ウィンドウ」のエントリ）を、ブック単位で取得・再登録する。
/// </summary>
internal static class ExcelWatches
{
    /// <summary>
    /// Reads a property or calls a method by name, with en-US as the culture InvokeMember uses to
    /// convert arguments.
    /// </summary>
    private static object Get(object o, string name, params object[] args)
        => o.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, o, args, CultureInfo.GetCultureInfo("en-US"));

    // ウォッチ一覧（Application.Watches）を走査し、このブックが持つものだけ返す。
    // 参照先が取れないウォッチは Watch.Source 等の取得で COM 例外（0x800A03EC）になるため、
    // その行は黙って飛ばす。
    public static List<WatchSnapshot> Capture(object app, dynamic workbook)
    {
        var list = new List<WatchSnapshot>();
        object watches = Get(app, "Watches");
        // Unlike other COM collections, Application.Watches is 0-based (as ComCheck walks it).
        for (var i = 0; i < Convert.ToInt32(Get(watches, "Count")); i++)
        {
            try
            {
                object source = Get(Get(watches, "Item", i), "Source");
                object ws = Get(source, "Worksheet");
                string book = (string)Get(Get(ws, "Parent"), "FullName");
                // FullName is the full path, so books with the same file name in different folders
                // are kept apart.
                if (book != (string)workbook.FullName) continue; // 他ブック（このブック分だけ保存）
                list.Add(new((string)Get(ws, "Name"), (string)Get(source, "Address")));
            }
            catch (System.Reflection.TargetInvocationException ex) when
                (ex.InnerException is System.Runtime.InteropServices.COMException { HResult: -2146827284 })
            {
                continue;
            }
        }
        return list;
    }

    // ウォッチを再登録する。シート名はスナップショット取得時のもの。
    public static void Restore(dynamic app, dynamic workbook, IEnumerable<WatchSnapshot> watches)
    {
        foreach (var w in watches)
        {
            // Nothing here catches a failing sheet lookup or Add, so one bad snapshot stops the
            // watches after it from being restored.
            app.Watches.Add(workbook.Worksheets[w.Sheet].Range[w.Address]);
        }
    }
}
