using System.Runtime.Versioning;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// Word を起動する。普通に起動できるときはそれを使う。
///
/// Word を普通に起動できないときは、従来どおり COM で起動する。ただし
/// 普通に起動を試して起動を待ちきれないときは例外（NorraLio.Core.OfficeStartException）。
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WordLauncher
{
    /// <summary>
    /// Word を実行ファイルから通常どおり起動し、COM オブジェクトを得る。
    /// blank には文書ウィンドウの文書を返す。実行ファイルが見つからないか
    /// 起動できないときは null、起動を待ちきれないときは例外
    /// （NorraLio.Core.OfficeStartException）。
    /// </summary>
    public static object? StartNormal(out int pid, out object? blank)
    {
        object? document = null;
        // /w opens a blank document, so its window yields the Application; /q skips the splash.
        var app = OfficeWindows.StartNormal("Word", "Winword.exe", "/w /q", "OpusApp", "_WwG",
            window => { var a = window.Application; document = window.Document; return a; }, out pid);
        blank = app == null ? null : document;
        return app;
    }
}
