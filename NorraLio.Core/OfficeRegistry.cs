/*
 * Reads and writes DWORD values under a per-version key in the current user's registry hive. Write
 * stores a number, or deletes the value when given null, so null on both sides means "not set".
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NorraLio.Core;

/// <summary>
/// Office のユーザー設定（<c>HKCU\Software\Microsoft\Office\&lt;Ver&gt;\…</c>）の DWORD 値を読み書きする。
/// </summary>
[SupportedOSPlatform("windows")]
public static class OfficeRegistry
{
    /// <summary>
    /// With version "V" and key "A\B", the path becomes Software\Microsoft\Office\V\A\B.
    /// </summary>
    private static string KeyPath(string version, string key) => @"Software\Microsoft\Office\" + version + @"\" + key;

    public static int? Read(string version, string key, string name)
    {
        using var registryKey = Registry.CurrentUser.OpenSubKey(KeyPath(version, key));
        // A missing key gives null through ?., and a value of any non-DWORD kind also gives null,
        // because only a boxed int passes the pattern.
        return registryKey?.GetValue(name) is int value ? value : null;
    }

    public static void Write(string version, string key, string name, int? value)
    {
        if (value is { } number)
        {
            // CreateSubKey creates any missing keys along the path and opens the last one
            // writable.
            using var registryKey = Registry.CurrentUser.CreateSubKey(KeyPath(version, key));
            registryKey.SetValue(name, number, RegistryValueKind.DWord);
        }
        else
        {
            using var registryKey = Registry.CurrentUser.OpenSubKey(KeyPath(version, key), true);
            // A missing key or value is left alone: ?. skips the call, and false stops DeleteValue
            // from throwing.
            registryKey?.DeleteValue(name, false);
        }
    }
}
