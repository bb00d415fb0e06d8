/*
 * Rewrites an Office zip package in place to blank or anonymize identifying text. Each entry's
 * path selects at most one regex rewrite, and entries with no rewrite are skipped. An entry is
 * replaced only when the rewrite changed its text: the old entry is deleted and a fresh one is
 * created under the same name.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace NorraLio.Core;

/// <summary>
/// Office 文書（xlsx / docx / pptx）の中に残る作成者などの個人情報を消す。
///  ・docProps/core.xml の dc:creator と cp:lastModifiedBy は空にする
///  ・docProps/app.xml の Company と Manager は空にする
///  ・comments の author と persons / people の表示名は匿名の作者名に置き換える
/// 中身が変わらないエントリは書き直さない。
/// </summary>
public static class ReportFile
{
    private const string Anon = "user";

    public static void StripPersonalInfo(string path)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Update);
        // Entries is copied with ToList because deleting and creating entries inside the loop
        // would otherwise change the collection being enumerated.
        foreach (var entry in archive.Entries.ToList())
        {
            static string Read(ZipArchiveEntry e) { using var r = new StreamReader(e.Open(), Encoding.UTF8); return r.ReadToEnd(); }
            Func<string, string> replace = entry.FullName switch
            {
                "docProps/core.xml" => static s => Regex.Replace(s, @"<(dc:creator|cp:lastModifiedBy)>[^<]*</\1>", "<$1></$1>"),
                "docProps/app.xml" => static s => Regex.Replace(s, @"<(Company|Manager)>[^<]*</\1>", "<$1></$1>"),
                _ when Regex.IsMatch(entry.FullName, @"^(xl|word|ppt)/comments[^/]*\.xml$") =>
                    static s => Regex.Replace(s, @"<author>[^<]*</author>", $"<author>{Anon}</author>"),
                _ when Regex.IsMatch(entry.FullName, @"^(xl|word|ppt)/(persons/person|people)[^/]*\.xml$") =>
                    static s => Regex.Replace(Regex.Replace(s, @"(displayName|w15:author|userId)=""[^""]*""", $"$1=\"{Anon}\""), @"providerId=""[^""]*""", @"providerId=""None"""),
                _ => null
            };
            if (replace == null) continue;
            var before = Read(entry);
            var after = replace(before);
            if (after == before) continue;
            entry.Delete();
            // The replacement entry is written as UTF-8 without a byte order mark.
            using var w = new StreamWriter(archive.CreateEntry(entry.FullName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            w.Write(after);
        }
    }
}
