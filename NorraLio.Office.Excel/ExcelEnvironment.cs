/*
 * Estimates the installed Excel product from the local machine registry, decides whether it
 * handles the functions in NewFunctions, and builds the warning shown when it does not. Guess
 * reads the Click-to-Run release IDs first. It falls back to the MSI install roots only when those
 * IDs are absent or blank. ReadString does every registry lookup, and any exception while guessing
 * is logged and yields null.
 */
using System.Collections;
using Microsoft.Win32;
using NorraLio.Core;

namespace NorraLio.Office.Excel;

/// <summary>
/// 入っている Excel は MOS 365 で出る関数（LET・FILTER・XLOOKUP など）に対応しているか。
/// </summary>
/// <remarks>
/// レジストリの <c>ClickToRun\Configuration\ProductReleaseIds</c> から製品を推測し、
/// それが無ければ MSI 版の <c>InstallRoot</c> を見る。
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ExcelEnvironment
{
    /// <summary>
    /// MOS 365 で出る関数。<c>(関数名, その関数だけを使う式)</c>。
    /// </summary>
    public static readonly (string Name, string Expr)[] NewFunctions =
    [
        ("XLOOKUP",   "XLOOKUP(1,{1},{1})"),
        ("FILTER",    "ROWS(FILTER({1;2},{TRUE;FALSE}))"),
        ("SORT",      "INDEX(SORT({2;1}),1)"),
        ("UNIQUE",    "ROWS(UNIQUE({1;1}))"),
        ("SEQUENCE",  "SUM(SEQUENCE(3))"),
        ("RANDARRAY", "ROWS(RANDARRAY(2))"),
        ("LET",       "LET(x,1,x+1)"),
    ];

    /// <summary>
    /// 推測する。分からなければ <c>null</c>。
    /// </summary>
    public static Product? Guess()
    {
        try
        {
            if (ReadString(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration",
                           "ProductReleaseIds") is { } ids && !string.IsNullOrWhiteSpace(ids))
            {
                var list = ids.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // Case-insensitive substring test across all IDs, so an ID such as
                // O365ProPlusRetail satisfies Has("O365").
                bool Has(string s) => list.Any(x => x.Contains(s, StringComparison.OrdinalIgnoreCase));

                // Tests run newest first, so a list holding both a 365 ID and a 2019 ID reports
                // Microsoft 365 as supported.
                if (Has("O365") || Has("Microsoft365")) return new Product("Microsoft 365", Supported: true);
                if (Has("2024"))                        return new Product("Office 2024", Supported: true);
                if (Has("2021"))                        return new Product("Office 2021", Supported: true);
                if (Has("2019"))                        return new Product("Office 2019", Supported: false);
                // An ID that ends in Retail and contains no digit names no year, for example
                // ProPlusRetail, and is taken as 2016.
                if (Has("2016") || list.Any(x => x.EndsWith("Retail", StringComparison.OrdinalIgnoreCase)
                                              && !x.Any(char.IsDigit)))
                    return new Product("Office 2016", Supported: false);
                // A Click-to-Run list that matches no pattern returns null here without trying the
                // MSI keys.
                return null;
            }
            // MSI 版
            if (ReadString(@"SOFTWARE\Microsoft\Office\16.0\Excel\InstallRoot", "Path") is not null)
                return new Product("Office 2016", Supported: false);
            // 16.0 is tried first, so a machine with both keys reports 2016.
            if (ReadString(@"SOFTWARE\Microsoft\Office\15.0\Excel\InstallRoot", "Path") is not null)
                return new Product("Office 2013", Supported: false);
        }
        catch (Exception ex) { AppPaths.Log($"ExcelEnvironment.Guess: {ex.Message}"); }
        return null;
    }

    private static string? ReadString(string path, string name)
    {
        // 32bit 版 Excel は WOW6432Node 側に書くので、両方見る
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key  = root.OpenSubKey(path);
            // OpenSubKey gives null for a missing key, and a value of another type, such as a
            // number, is skipped like an absent one, so the 32-bit view is tried next.
            if (key?.GetValue(name) is string s) return s;
        }
        return null;
    }

    /// <summary>
    /// この Excel では新しい関数が使えないことを知らせるメッセージ。
    /// </summary>
    public static string Message(string product, IEnumerable<string>? missing = null)
        => $"お使いの Excel（{product}）は、MOS 365 で出る新しい関数（{(missing is null || !missing.Any() ? "XLOOKUP・FILTER・SORT・UNIQUE・SEQUENCE・RANDARRAY・LET など" : string.Join("・", missing))}）に対応していません。"
         + "これらを使う問題は解けず、正しく操作しても × になることがあります。Microsoft 365 の Excel でお使いください。";

    /// <summary>推測した製品名と、新しい関数に対応しているか。</summary>
    public sealed record Product(string Name, bool Supported);
}
