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
    /// <summary>Excel.Application を返す。version は Office のバージョン（例 "16.0"）、launchedNormally は EXCEL.EXE から起動したか、pid はその Excel。</summary>
    public static object Start(bool normal, string version, out int pid, out bool launchedNormally)
    {
        if (normal)
        {
            // With no file given, Excel 2013 and later open on the Start screen, which has no EXCEL7
            // window; the Start screen is turned off for this launch only, under the given version.
            var boot = OfficeRegistry.Read(version, @"Excel\Options", "DisableBootToOfficeStart");
            OfficeRegistry.Write(version, @"Excel\Options", "DisableBootToOfficeStart", 1);
            try
            {
                // /x starts a separate Excel process even when the learner already has Excel open,
                // so the process id belongs to this Excel and can be matched against window owners.
                if (OfficeWindows.StartNormal("Excel", "excel.exe", "/x", "XLMAIN", "EXCEL7",
                        window => window.Application, out pid) is { } app)
                {
                    launchedNormally = true;
                    return app;
                }
            }
            finally { OfficeRegistry.Write(version, @"Excel\Options", "DisableBootToOfficeStart", boot); }
        }
        launchedNormally = false;
        var type = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Excel が見つかりません。Microsoft Excel がインストールされているか確認してください。");
        dynamic com = Activator.CreateInstance(type)!;
        pid = OfficeWindows.ProcessId((int)com.Hwnd);
        return com;
    }
}
