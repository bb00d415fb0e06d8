/*
 * Turns a Flat OPC XML string into a ZIP package at `path`. Each pkg:part becomes an entry named
 * without its leading slash, plus an Override in a [Content_Types].xml that is built alongside and
 * written last. XML parts have their w:author and w:initials attributes set to "user", and Base64
 * binary parts are decoded. ReportFile.StripPersonalInfo then runs on the finished archive.
 */
using NorraLio.Core;
using System.IO.Compression;
using System.Xml.Linq;

namespace NorraLio.Office.Documents;

/// <summary>Flat OPC 形式の Word 文書を、作成者名を伏せた ZIP パッケージとして書き出す。</summary>
public static class WordReport
{
	public static void Write(string flatOpc, string path)
	{
		XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
		XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
		var types = new XElement(ct + "Types");
		// Create mode opens the path with FileMode.CreateNew, so an existing file at `path` makes
		// this throw.
		using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
		foreach (var part in XDocument.Parse(flatOpc).Root!.Elements(pkg + "part"))
		{
			string name = (string)part.Attribute(pkg + "name")!;
			string contentType = (string)part.Attribute(pkg + "contentType")!;
			// A content type containing "macroEnabled" is swapped for the plain document main
			// type, so the Override no longer declares macro content.
			if (contentType.Contains("macroEnabled"))
				contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
			types.Add(new XElement(ct + "Override",
				new XAttribute("PartName", name),
				new XAttribute("ContentType", contentType)));
			using var stream = zip.CreateEntry(name.TrimStart('/')).Open();
			// A part counts as XML only when xmlData holds a single child element; SingleOrDefault
			// throws if there is more than one.
			if (part.Element(pkg + "xmlData")?.Elements().SingleOrDefault() is { } xml)
			{
				// 作成者名とイニシャルを匿名の値に置き換える。
				foreach (var attr in xml.DescendantsAndSelf().Attributes()
					.Where(a => a.Name.Namespace == OfficePackage.W && a.Name.LocalName is "author" or "initials")
					.ToList())
					attr.Value = "user";
				new XDocument(xml).Save(stream);
			}
			else if (part.Element(pkg + "binaryData") is { } bin)
				stream.Write(Convert.FromBase64String(bin.Value));
		}
		// Only Override entries are written, one per part, with no Default extension mappings.
		using (var stream = zip.CreateEntry("[Content_Types].xml").Open())
		{
			new XDocument(types).Save(stream);
		}
		// The archive is closed first, so the step below works on the finished file.
		zip.Dispose();
		ReportFile.StripPersonalInfo(path);
	}
}
