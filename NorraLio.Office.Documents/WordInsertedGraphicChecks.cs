/*
 * Grades whether one picture or SmartArt sits alone in a target paragraph of a Word document. The
 * check reads the live document through dynamic COM calls and, for pictures, also the saved
 * package XML. The JSON spec's "picture" key selects the path: without it, the shape is graded as
 * SmartArt. A shape's index in InlineShapes is what links it to its XML inline element.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordInsertedGraphicChecks : ICheck<WordGradeContext> {
    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label) {
        var ranges = ctx.Ranges(JsonExt.Obj(d, "target").Value);
        // The target must resolve to exactly one range. Zero or several ranges fail.
        if (ranges.Count != 1) return F("挿入先の見出しと段落を確認してください。");
        dynamic target = ranges[0];
        var empty = new System.Collections.Generic.List<(int, object)>();
        // InlineShapes is 1-based. The index is kept so the shape can later be matched to its XML
        // element.
        for (int i = 1; i <= (int)ctx.Document.InlineShapes.Count; i++) {
            dynamic shape = ctx.Document.InlineShapes[i];
            if ((int)shape.Range.Start >= (int)target.Start && (int)shape.Range.End <= (int)target.End) empty.Add((i, (object)shape));
        }
        if (empty.Count != 1) return F("指定の空の段落に、画像またはSmartArtを1つ挿入してください。");
        object o = empty[0].Item2;
        // With the shape alone in the paragraph, the text before it is empty and the text after it
        // is only the paragraph mark.
        string before = (string)ctx.Document.Range((int)target.Start, (int)((dynamic)o).Range.Start).Text ?? "";
        string after = (string)ctx.Document.Range((int)((dynamic)o).Range.End, (int)target.End).Text ?? "";
        if (before != "" || after != "\r") return F("画像またはSmartArtは、本文や見出しの文字と同じ段落ではなく、指定の空の段落へ挿入してください。");
        string? picture = JsonExt.Str(d, "picture");
        if (picture is not null) {
            if ((int)((dynamic)o).Type != 3) return F("指定された画像ファイルを挿入してください。");
            double w = (double)((dynamic)o).Width; JsonElement? width = JsonExt.Get(d, "width");
            // The width must be within 0.07 of the spec. For a spec of 144, a width of 144.05
            // passes and 144.1 fails.
            if (Math.Abs(w - width.Value.GetDouble()) > .07) return F("画像の幅を指定された値に設定してください。高さの指定とは異なります。");
            var wp = (XNamespace)"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"; var r = (XNamespace)"http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var xml = ctx.Xml.Part("word/document.xml");
            // Text-box content and deleted revisions are skipped, and duplicates by docPr id are
            // dropped. This keeps the list in step with InlineShapes.
            var visible = xml.Descendants(wp + "inline").Where(e => !e.Ancestors(OfficePackage.W + "txbxContent").Any() && !e.Ancestors(OfficePackage.W + "del").Any())
                .GroupBy(e => (string?)e.Element(wp + "docPr")?.Attribute("id"), StringComparer.Ordinal).Select(g => g.First()).ToList();
            // A count mismatch throws rather than failing, because index mapping would be
            // unreliable.
            if (visible.Count != (int)ctx.Document.InlineShapes.Count) throw new InvalidDataException("画像の位置と保存情報が一致しません。");
            // The shape's 1-based COM index minus one selects its XML element.
            string? rid = visible[empty[0].Item1 - 1].Descendants(OfficePackage.A + "blip").SingleOrDefault()?.Attribute(r + "embed")?.Value;
            if (rid is null) return F("外部ファイルへのリンクではなく、画像を文書に挿入してください。");
            byte[] embedded = ctx.Xml.BinaryPart(ctx.Xml.RelatedPart("word/document.xml", rid));
            byte[] expected = File.ReadAllBytes(Path.Combine(ctx.Project.Folder, picture));
            // Only identical bytes pass, whatever the file name.
            if (!SHA256.HashData(embedded).SequenceEqual(SHA256.HashData(expected))) return F("指定された画像ファイルを使用してください。");
            return new CheckResult(true, label, null);
        }
        if ((int)((dynamic)o).HasSmartArt == 0) return F("指定されたSmartArtを挿入してください。");
        dynamic sa = ((dynamic)o).SmartArt;
        if ((string)sa.Layout.Name != JsonExt.Str(d, "layout")) return F("SmartArtのレイアウトを確認してください。");
        var expectedNodes = JsonExt.Get(d, "nodes").Value.EnumerateArray().ToList();
        // Counts nodes at every level, so extra child nodes fail here.
        if ((int)sa.AllNodes.Count != expectedNodes.Count) return F("SmartArtの項目の数を確認してください。");
        for (int i = 0; i < expectedNodes.Count; i++) {
            string text = (string)sa.AllNodes[i + 1].TextFrame2.TextRange.Text;
            if (text != expectedNodes[i].GetString() || (int)sa.AllNodes[i + 1].Level != 1) return F("SmartArtの項目・順番・階層を確認してください。");
        }
        return new CheckResult(true, label, null);

        CheckResult F(string message) => new(false, label, message);
    }
}
