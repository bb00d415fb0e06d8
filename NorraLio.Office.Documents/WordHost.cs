/*
 * Keeps late-bound handles to one Word application and its open document, plus the process id,
 * process start time and document window handle needed to find them again. IsAlive and
 * EnsureConnected probe those handles with dynamic calls. When a failure is recognised as a
 * disconnect, Reconnect looks up the same process, reattaches to the window's Application and
 * Document, and releases the previous references.
 */
namespace NorraLio.Office.Documents;

using NorraLio.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using static NativeOffice;

/// <summary>Microsoft Word をオートメーションで動かす <see cref="IOfficeHost"/>。
/// Word には late-binding で触る。</summary>
public sealed partial class WordHost : IOfficeHost, IDisposable
{
    internal string Subject => _project?.Subject ?? "";
    object? _app;
    object? _document;
    ProjectDef? _project;
    readonly bool _visible;

    /// <summary>開いている文書。開かれていなければ例外。</summary>
    internal object ActiveDocument => _document ?? throw new InvalidOperationException("文書が開かれていません。");

    /// <summary>起動している Word。起動していなければ例外。</summary>
    internal object Application => _app ?? throw new InvalidOperationException("Word が起動していません。");

    readonly Dictionary<string, JsonElement> _originalSettings = [];
    Dictionary<string, JsonElement> _gradingBaseline = [];
    readonly CheckRegistry<WordGradeContext> _checks = WordChecks.CreateRegistry();

    public WordHost(bool visible = true)
    {
        _visible = visible;
    }

    public int ProcessId => _pid;
    public string MaterialsDirectory { get; private set; }
    public string OfficeVersion
    {
        get
        {
            return _app is null ? "" : System.Convert.ToString(((dynamic)_app).Version) ?? "";
        }
    }

    public IReadOnlyList<string> MissingFeatures() => [];
    public bool IsAlive
    {
        get
        {
            // A document whose name is empty counts as dead. A busy COM error still counts as
            // alive, and a disconnect counts as alive only if Reconnect succeeds. Any other
            // exception returns false.
            try { return _document is not null && (string)((dynamic)_document).Name != ""; }
            catch (COMException e) when (CheckRegistry<object>.IsBusy(e)) { return true; }
            catch (Exception e) when (NativeOffice.IsDisconnected(e) && Reconnect()) { return true; }
            catch { return false; }
        }
    }
    bool _ownsApplication;
    readonly WordUserSettings _userSettings = new();
    int _pid, _documentWindow;
    long _processStartedUtcTicks;
    Dictionary<string, int?>? _closedUserValues;

    bool Reconnect()
    {
        // Without a recorded process id and window handle there is nothing to look up, so
        // reconnection is refused.
        if (_pid == 0 || _documentWindow == 0) return false;
        object? window = null;
        try
        {
            using var process = Process.GetProcessById(_pid);
            // Matching the recorded start time rejects a different process that has since been
            // given the same id.
            if (process.StartTime.ToUniversalTime().Ticks != _processStartedUtcTicks) return false;
            window = OfficeWindows.DocumentWindow(_pid, _documentWindow, "OpusApp", "_WwG");
            if (window is null) return false;
            dynamic reconnectedWindow = window;
            var app = reconnectedWindow.Application;
            var document = reconnectedWindow.Document;
            // The old references are released only after the new Application and Document were
            // obtained, so a failed lookup leaves both fields unchanged.
            try { if (_document is not null) Marshal.ReleaseComObject(_document); } catch { }
            try { if (_app is not null) Marshal.ReleaseComObject(_app); } catch { }
            _app = app;
            _document = document;
            AppPaths.Log("Word との接続が切れたのでつなぎ直した: " + (string)document.FullName);
            return true;
        }
        catch (Exception e)
        {
            AppPaths.Log("Word につなぎ直せません: " + e.Message);
            return false;
        }
        finally
        {
            // The window is needed only to reach Application and Document, so it is released on
            // every path, success or failure.
            if (window is not null) try { Marshal.ReleaseComObject(window); } catch { }
        }
    }
    void EnsureConnected()
    {
        // Reading Name and Documents.Count forces a call on each object. A disconnect gets one
        // reconnection attempt, and the original exception is rethrown if that attempt fails.
        try { _ = (string)((dynamic)_document!).Name; _ = (int)((dynamic)_app!).Documents.Count; }
        catch (Exception e) when (NativeOffice.IsDisconnected(e))
        {
            if (!Reconnect()) throw;
        }
    }
}
