/*
 * Removes personal details from a presentation package. It runs the shared ReportFile pass, then
 * reopens the zip and sets identifying attributes on author elements to "user" in each ppt/ XML
 * part whose path mentions comment or author.
 */
using NorraLio.Core;
using System.Xml.Linq;
using System.IO.Compression;
namespace NorraLio.Office.Documents;
public static class PresentationReport
{
    public static void StripPersonalInfo(string path)
    {
        ReportFile.StripPersonalInfo(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Update);
        // ToList snapshots the entries, since the loop deletes and creates entries.
        foreach (var e in archive.Entries.Where(e => e.FullName.StartsWith("ppt/", StringComparison.Ordinal) &&
            e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
            (e.FullName.Contains("comment", StringComparison.OrdinalIgnoreCase) || e.FullName.Contains("author", StringComparison.OrdinalIgnoreCase))).ToList())
        {
            XDocument doc; using (var s = e.Open()) doc = XDocument.Load(s);
            foreach (var n in doc.Descendants().Where(e => e.Name.LocalName is "cmAuthor" or "author").ToList())
                foreach (var a in n.Attributes().Where(a => a.Name.LocalName is "name" or "initials" or "userId" or "email").ToList()) a.Value = "user";
            // The part is deleted and recreated under the same name, so the new XML fully replaces
            // the old content.
            string name = e.FullName; e.Delete();
            using var w = archive.CreateEntry(name).Open(); doc.Save(w);
        }
    }
}
