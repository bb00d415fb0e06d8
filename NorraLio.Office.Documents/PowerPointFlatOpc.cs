using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// The snapshot of a part is the package part itself: <pkg:part> carries the part's name and content
// type, with its content inside <pkg:xmlData> or base64 in <pkg:binaryData>. Read the snapshot with
// PowerPoint's own SaveCopyAs rather than composing the file by hand, so the XML is exactly what the real
// format produces.
//
// The report carries no macro code: VBA parts are skipped and a macro-enabled main part is written
// with the plain presentation content type. Part names are URIs and binary parts are base64, so both
// are turned back into zip entries here.
internal static class PowerPointFlatOpc
{
    private static readonly XNamespace p = "http://schemas.microsoft.com/office/2006/xmlPackage";
    private static readonly XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace r = "http://schemas.openxmlformats.org/package/2006/relationships";

    internal static string Read(dynamic presentation)
    {
        string temp = Path.Combine(AppPaths.Temp, $"snapshot_{Guid.NewGuid():N}.xml");
        try
        {
            presentation.SaveCopyAs(temp, /* ppSaveAsXMLPresentation */ 34);
            return File.ReadAllText(temp);
        }
        finally
        {
            // The temporary snapshot is deleted even when saving or reading it fails.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static void WriteReport(string flatOpc, string file)
    {
        var contentTypes = new XElement(ct + "Types");
        using (var archive = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            foreach (XElement part in XDocument.Parse(flatOpc).Root!.Elements(p + "part"))
            {
                string name = (string)part.Attribute(p + "name")!;
                string type = (string)part.Attribute(p + "contentType")!;
                // Skip any part whose content type names vbaProject; it gets no zip entry and no
                // Override, so the report holds no macro code.
                if (type.Contains("vbaProject", StringComparison.OrdinalIgnoreCase)) continue;
                if (type == "application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml")
                    type = "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml";
                contentTypes.Add(new XElement(ct + "Override",
                    new XAttribute("PartName", name), new XAttribute("ContentType", type)));

                using Stream stream = archive.CreateEntry(name.TrimStart('/')).Open();
                // A pkg:xmlData holds the part's single root element; more than one child makes
                // SingleOrDefault throw.
                XElement? xml = part.Element(p + "xmlData")?.Elements().SingleOrDefault();
                if (xml != null)
                {
                    // The snapshot records the VBA part's relationship (vbaProject.bin), but the report carries no
                    // code and has no vbaProject.bin entry, so that relationship would point at nothing.
                    xml = new XElement(xml);
                    // Remove every relationship whose Type mentions vbaProject, in any part's XML,
                    // so no reference to the dropped code part remains.
                    xml.Descendants(r + "Relationship")
                       .Where(rl => ((string?)rl.Attribute("Type"))?.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) == true)
                       .Remove();
                    new XDocument(xml).Save(stream);
                }
                else if (part.Element(p + "binaryData") is XElement binary)
                {
                    // Binary parts such as images are stored as base64 text and are decoded back
                    // to raw bytes here.
                    stream.Write(Convert.FromBase64String(binary.Value));
                }
            }

            // The content types entry is written last because the Overrides are only known once
            // every part has been visited.
            using var types = archive.CreateEntry("[Content_Types].xml").Open();
            new XDocument(contentTypes).Save(types);
        }
        // This runs after the archive is disposed, so it works on the finished file.
        PresentationReport.StripPersonalInfo(file);
    }
}
