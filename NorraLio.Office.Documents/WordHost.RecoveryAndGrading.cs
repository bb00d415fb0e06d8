/*
 * Runs a separate, hidden Word instance to check or restore remembered Word settings. It also
 * grades exercise tasks against the open document, reopens the current exercise from scratch, and
 * moves the document window to given screen bounds. The recovery path refuses to touch any Word
 * process that was already running before it started. Grading builds one shared context from the
 * live application and document and runs each task's check through it.
 */
using System.Runtime.InteropServices;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public sealed partial class WordHost : IOfficeHost, IDisposable
{
    /// <summary>
    /// Returns true only if this call started a new Word process, every setting matched, and that
    /// process exited within 5000 ms. Keys prefixed "doc:" are read on the scratch document with
    /// the prefix stripped, and all other keys on the application. When apply is false, the
    /// document keys are skipped and application settings are only verified, not written.
    /// </summary>
    private static bool RecoverySession(
        Dictionary<string, System.Text.Json.JsonElement> settings, bool apply)
    {
        object? scratch = null;
        object? document = null;
        bool created = false, ok = false;
        int scratchPid = 0;
        try
        {
            // The process IDs are captured before creation so the new window's process can be told
            // apart. If COM hands back an already running Word, its PID is in this set, created
            // stays false and the method throws before any setting is changed.
            var before = System.Diagnostics.Process.GetProcessesByName("WINWORD")
                .Select(p => p.Id).ToHashSet();
            scratch = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application")
                ?? throw new InvalidOperationException("Microsoft Word が見つかりません。"))!;
            object documents = scratch.GetType().InvokeMember("Documents",
                System.Reflection.BindingFlags.GetProperty, null, scratch, null)!;
            document = documents.GetType()
                .InvokeMember("Add", System.Reflection.BindingFlags.InvokeMethod,
                    null, documents, [Type.Missing, Type.Missing, Type.Missing, true])!;
            object windows = document.GetType().InvokeMember("Windows",
                System.Reflection.BindingFlags.GetProperty, null, document, null)!;
            object window = windows.GetType().InvokeMember("Item",
                System.Reflection.BindingFlags.InvokeMethod, null, windows, [1])!;
            // The PID is found through the first window's handle, which is why the document has to
            // be created before the check.
            scratchPid = OfficeWindows.ProcessId((int)window.GetType().InvokeMember("Hwnd",
                System.Reflection.BindingFlags.GetProperty, null, window, null)!);
            created = !before.Contains(scratchPid);
            if (!created) throw new InvalidOperationException(
                "設定を戻す専用の Word を起動できませんでした。");

            scratch.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty,
                null, scratch, [false]);
            // 0 turns off Word's alert dialogs, so a prompt cannot block the hidden instance.
            scratch.GetType().InvokeMember("DisplayAlerts", System.Reflection.BindingFlags.SetProperty,
                null, scratch, [0]);
            foreach (var (key, expected) in settings)
            {
                if (!apply && key.StartsWith("doc:", StringComparison.Ordinal)) continue;
                object target = key.StartsWith("doc:", StringComparison.Ordinal) ? document : scratch;
                string name = key.StartsWith("doc:", StringComparison.Ordinal) ? key[4..] : key;
                if (apply) NativeOffice.Set(target, name, NativeOffice.Value(expected));
                // Values are compared with a 0.01 tolerance, so an expected 10.0 read back as
                // 10.005 still passes; any mismatch aborts the loop for all remaining keys.
                if (!NativeOffice.Equal(NativeOffice.Get(target, name), expected, 0.01))
                    throw new InvalidOperationException("Word の設定を元に戻せませんでした: " + key);
            }
            // 0 closes without saving. The document is released before Quit so the instance can
            // shut down.
            document.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod,
                null, document, [0]);
            NativeOffice.Release(ref document);
            scratch.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod,
                null, scratch, [0]);
            ok = true;
        }
        catch (Exception error)
        {
            AppPaths.Log("Word 設定の回復: " + error.Message);
        }
        finally
        {
            // On a failure path the document may still be open, so it is closed here. Errors are
            // swallowed so cleanup continues.
            try { document?.GetType().InvokeMember("Close",
                System.Reflection.BindingFlags.InvokeMethod, null, document, [0]); }
            catch { }
            try
            {
                // The scratch Word is quit only if this call started it, the work failed, and it
                // has no documents left open.
                if (created && !ok && scratch is not null)
                {
                    object documents = scratch.GetType().InvokeMember("Documents",
                        System.Reflection.BindingFlags.GetProperty, null, scratch, null)!;
                    if ((int)documents.GetType().InvokeMember("Count",
                            System.Reflection.BindingFlags.GetProperty, null, documents, null)! == 0)
                        scratch.GetType().InvokeMember("Quit",
                            System.Reflection.BindingFlags.InvokeMethod, null, scratch, [0]);
                }
            }
            catch { }
            NativeOffice.Release(ref document);
            NativeOffice.Release(ref scratch);
        }
        // Because of short-circuiting, the 5000 ms wait happens only after a successful run on a
        // newly created instance.
        return ok && created && NativeOffice.WaitForExit(scratchPid, 5000);
    }

    public IReadOnlyList<TaskResult> GradeAll()
    {
        var tasks = _project?.Tasks ?? throw new InvalidOperationException("演習が開かれていません。");
        return Grade(tasks);
    }

    public IReadOnlyList<TaskResult> Grade(IEnumerable<TaskDef> tasks)
    {
        if (_document is null || _app is null || _project is null)
            throw new InvalidOperationException("演習が開かれていません。");
        EnsureConnected();
        // The value is discarded. The property read makes a broken link to the document fail here,
        // before any task is graded.
        _ = (string)_document.GetType().InvokeMember("Name",
            System.Reflection.BindingFlags.GetProperty, null, _document, null)!;
        var ctx = new WordGradeContext(_app, _document, _project, _gradingBaseline, ReadApplicationSetting);
        // ToList runs every check immediately, in task order, while the context's COM objects are
        // still in use.
        return tasks.Select(task => _checks.Grade(ctx, task)).ToList();
    }

    public void Reset()
    {
        // The project is captured before Close so it is still on hand to pass to Open.
        var project = _project ?? throw new InvalidOperationException("演習が開かれていません。");
        Close();
        Open(project, null);
    }

    public void PlaceWindow(int x, int y, int width, int height)
    {
        // Does nothing while there is no application or Word is hidden.
        if (_app is null || !_visible) return;
        EnsureConnected();
        object windows = _document!.GetType().InvokeMember("Windows",
            System.Reflection.BindingFlags.GetProperty, null, _document, null)!;
        object window = windows.GetType().InvokeMember("Item",
            System.Reflection.BindingFlags.InvokeMethod, null, windows, [1])!;
        // 0 sets the window to its normal state, so a maximized or minimized window can be moved
        // and resized.
        window.GetType().InvokeMember("WindowState",
            System.Reflection.BindingFlags.SetProperty, null, window, [0]);
        int hwnd = (int)window.GetType().InvokeMember("Hwnd",
            System.Reflection.BindingFlags.GetProperty, null, window, null)!;
        OfficeWindows.Place(hwnd, x, y, width, height);
    }
}
