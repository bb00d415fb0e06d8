using System;
using System.Runtime.Versioning;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>
/// Excel を起動する。normal のときは利用者と同じく EXCEL.EXE から起動し（XLSTART・Security の
/// レジストリ値・クイック アクセス ツールバーが効く）、できなければ COM で起動する。
/// 普通に起動を試して起動を待ちきれないときは例外（NorraLio.Core.OfficeStartException）。
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ExcelLauncher
{
    /// <summary>Excel.Application を返す。launchedNormally は EXCEL.EXE から起動したか、pid はその Excel。</summary>
    public static object Start(bool normal, out int pid, out bool launchedNormally)
    {
        // /x starts a separate Excel process even when the learner already has Excel open, so the
        // process id belongs to this Excel and can be matched against window owners.
        if (normal && OfficeWindows.StartNormal("Excel", "excel.exe", "/x", "XLMAIN", "EXCEL7",
                window => window.Application, out pid) is { } app)
        {
            launchedNormally = true;
            return app;
        }
        launchedNormally = false;
        var type = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Excel が見つかりません。Microsoft Excel がインストールされているか確認してください。");
        dynamic com = Activator.CreateInstance(type)!;
        pid = OfficeWindows.ProcessId((int)com.Hwnd);
        return com;
    }
}
