/*
 * Grades a PowerPoint task in which slides from another file must be inserted directly after a
 * given slide. Run finds the anchor slide and checks that no original slide was removed, by
 * comparing slide ids read from the package at the project's file path with those in the live
 * presentation. It then finds each expected slide by title and checks its position, that it is
 * new, its design and its content. Content is compared through LayoutType and a JSON fingerprint
 * from Describe, built for both the source part and the inserted part. The first failing condition
 * returns a failure with a message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

// 別ファイルのスライドを再利用して、指定スライドの直後へ挿入したかを確認する採点項目。
internal sealed class PowerPointReusedSlidesCheck : ICheck<PowerPointGradeContext>
{
    // r:embed や r:dm などが参照する関係 id の名前空間。
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    // スライド XML の p: 要素の名前空間。
    private static readonly XNamespace P = OfficePackage.P;
    // スライド XML の a: 要素の名前空間。
    private static readonly XNamespace A = OfficePackage.A;
    // SmartArt の data/layout ノード構造を走査する dgm: 名前空間。
    private static readonly XNamespace D = "http://schemas.openxmlformats.org/drawingml/2006/diagram";

    // 指定スライドの直後へ、元ファイルのスライドが順番どおり・移動先のデザインで・内容を保って挿入されているかを判定する。
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        // Local helper so every failure result carries the same label.
        CheckResult Fail(string text) => new CheckResult(false, label, text);

        // 挿入先の基準となるスライド。
        System.Collections.Generic.List<dynamic> slides = ctx.Slides(JsonSerializer.SerializeToElement(new { slide = JsonExt.Get(d, "after").Value.GetInt32() }));
        // Exactly one slide must match the "after" number; zero or several matches fail.
        if (slides.Count != 1) return Fail("挿入先の元スライドを残してください。");
        dynamic anchor = slides[0];
        // 最初の挿入スライドが来るべき位置。
        int insertAt = (int)anchor.SlideIndex + 1;
        // 採点前のファイルにあったスライド id の集合。
        System.Collections.Generic.HashSet<int> before = OfficePackage.Open(ctx.Project.FilePath)
            .Part("ppt/presentation.xml").Root!.Element(P + "sldIdLst")!.Elements(P + "sldId")
            .Select(e => (int)e.Attribute("id")!).ToHashSet();
        // 現在のプレゼンテーションにあるスライド id の集合。
        int slideCount = (int)ctx.Presentation.Slides.Count;
        // The presentation's Slides collection is indexed from 1 to slideCount here.
        System.Collections.Generic.HashSet<int> presentation = Enumerable.Range(1, slideCount).Select(i => (int)ctx.Presentation.Slides[i].SlideID).ToHashSet();
        // Extra ids are allowed, since the inserted slides add them, but any missing original
        // fails: before {256,257} against {256,257,260,261} passes.
        if (!before.IsSubsetOf(presentation)) return Fail("元のスライドは削除しないでください。");
        // 再利用元のファイル。
        OfficePackage source = OfficePackage.Open(Path.Combine(ctx.Project.Folder, JsonExt.Str(d, "source")));
        // 指定されたスライドを順に確認する。
        foreach (JsonElement o in JsonExt.Get(d, "slides").Value.EnumerateArray())
        {
            System.Collections.Generic.List<dynamic> match = ctx.Slides(JsonSerializer.SerializeToElement(new { title = JsonExt.Str(o, "title") }));
            // A title found on zero slides, or on several, fails.
            if (match.Count != 1) return Fail("指定した2枚を、重複なく挿入してください。");
            // 挿入されたスライド本体。
            dynamic s = match[0];
            // insertAt advances after each comparison, so with the anchor at index 3 the first
            // listed slide must be at 4 and the second at 5. The id must also be new, so an
            // existing slide renamed to the title does not count.
            if ((int)s.SlideIndex != insertAt++ || before.Contains((int)s.SlideID)) return Fail("指定スライドの直後へ、元の順番で挿入してください。");
            // The inserted slide must share the anchor's design index, not keep the source's
            // design.
            if ((int)s.Design.Index != (int)anchor.Design.Index) return Fail("元の書式を保持せず、移動先のデザインを使用してください。");
            // 再利用元ファイル側のスライド part 名。
            string sourcePart = PowerPointDuplicateSlideCheck.SlidePart(source, JsonExt.Get(o, "sourceSlideId").Value.GetInt32());
            // 再利用元スライドのレイアウト種別。
            string layout = LayoutType(source, sourcePart);
            // 挿入先ファイル側のスライド part 名。
            string insertedPart = ctx.SlidePart((int)s.SlideID);
            // レイアウト種別とスライド内容が再利用元と一致するかを確認する。
            if (LayoutType(ctx.Xml, insertedPart) != layout || Describe(ctx.Xml, insertedPart) != Describe(source, sourcePart))
                return Fail("元のスライドの本文・画像・SmartArt・レイアウトを残して挿入してください。");
        }
        // Reached only when every listed slide passed; an empty "slides" array passes once the
        // anchor and deletion checks succeed.
        return new CheckResult(true, label);
    }

    // スライド part(例: ppt/slides/slide3.xml)が参照するレイアウトの type 属性値(例: title/blank)を取得する。
    private static string LayoutType(OfficePackage pkg, string part)
    {
        // Relationships live beside the part, so ppt/slides/slide3.xml resolves to
        // ppt/slides/_rels/slide3.xml.rels.
        XNamespace rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        // スライド part の親ディレクトリ(先頭から最後のスラッシュまで)。
        string name = part[..(part.LastIndexOf('/') + 1)];
        // slideLayout を指す Relationship 要素。
        XElement r = pkg.Part(name + "_rels/" + part[(part.LastIndexOf('/') + 1)..] + ".rels").Descendants(rels + "Relationship")
            .Single(e => ((string?)e.Attribute("Type"))?.EndsWith("/slideLayout") == true);
        // Single throws unless there is exactly one slideLayout relationship; a missing layout
        // part or type attribute yields "".
        return (string?)pkg.Part(pkg.RelatedPart(part, (string)r.Attribute("Id")!))?.Root?.Attribute("type") ?? "";
    }

    // スライド上の各図形について、プレースホルダー・段落テキスト・画像内容・SmartArt 構造を JSON にまとめる。
    private static string Describe(OfficePackage pkg, string part)
    {
        // One entry per top-level child of spTree in document order, so reordering shapes changes
        // the result.
        var list = new System.Collections.Generic.List<object?>();
        // The group's own property elements are skipped; nested group contents are flattened
        // through the Descendants calls.
        foreach (XElement e in pkg.Part(part).Root!.Element(P + "cSld")!.Element(P + "spTree")!.Elements()
            .Where(e => e.Name != P + "nvGrpSpPr" && e.Name != P + "grpSpPr"))
        {
            // プレースホルダーの種別と idx。type 属性が無い場合は obj とする。
            string ph = string.Join(";", e.Descendants(P + "ph").Select(e => (e.Attribute("type")?.Value ?? "obj") + ":" + (e.Attribute("idx")?.Value ?? "0")));
            // シェイプ内の段落テキストを結合したもの。
            string t = string.Join("\n", e.Descendants(A + "p").Select(e => string.Concat(e.Descendants(A + "t").Select(t => t.Value))));
            // 図形が参照する画像実体のハッシュ列。
            string[] images = e.Descendants(A + "blip").Select(e => (string?)e.Attribute(R + "embed")).Where(e => e != null)
                .Select(r => Convert.ToHexString(SHA256.HashData(pkg.BinaryPart(pkg.RelatedPart(part, r!)))))
                .ToArray();
            // SmartArt の構造一覧。
            var smartArts = new System.Collections.Generic.List<object?>();
            // Each SmartArt frame names its data part (r:dm) and layout part (r:lo) by
            // relationship id.
            foreach (XElement smartArt in e.Descendants(D + "relIds"))
            {
                // data part XML(ノード・エッジ定義)。
                XDocument data = pkg.Part(pkg.RelatedPart(part, (string)smartArt.Attribute(R + "dm")!));
                // layout part XML(見た目の定義)。
                XDocument layout = pkg.Part(pkg.RelatedPart(part, (string)smartArt.Attribute(R + "lo")!));
                // ノード id からテキストへのマップ。
                var nodes = data.Descendants(D + "pt").Where(e => (e.Attribute("type")?.Value ?? "node") == "node")
                    .ToDictionary(e => (string)e.Attribute("modelId")!, e => string.Join("\n", e.Element(D + "t")?.Elements(A + "p").Select(p => string.Concat(p.Descendants(A + "t").Select(t => t.Value))) ?? []));
                // 親子構造として扱うエッジ一覧。
                XElement[] edges = data.Descendants(D + "cxn").Where(e => (e.Attribute("type")?.Value ?? "parOf") == "parOf").ToArray();
                // 再帰呼出しで循環を検出するためのガード集合。
                var visiting = new System.Collections.Generic.HashSet<string>();
                // ツリーを深さ優先走査して文字列化するローカル関数。
                string Walk(string? id)
                {
                    // 循環参照を検出した場合は例外を投げる。
                    if (!visiting.Add(id!)) throw new InvalidDataException("SmartArtの階層が循環しています。");
                    // Children are edges whose srcId equals id, ordered by srcOrd (missing counts
                    // as 0). Each child is its JSON-quoted text followed by its bracketed subtree,
                    // and siblings are joined by "|", so two leaf children A and B give
                    // "A"[]|"B"[].
                    string text = string.Join("|", edges.Where(e => (string?)e.Attribute("srcId") == id).OrderBy(e => (int?)e.Attribute("srcOrd") ?? 0)
                        .Select(e => { string? destId = (string?)e.Attribute("destId"); return JsonSerializer.Serialize(nodes.GetValueOrDefault(destId!, "")) + "[" + Walk(destId) + "]"; }));
                    // Removing the id after the walk lets a node be reached through two parents;
                    // only a true cycle throws.
                    visiting.Remove(id!);
                    return text;
                }
                // doc 型ノードを起点にしてツリーを文字列化する。
                XElement doc = data.Descendants(D + "pt").Single(e => (string?)e.Attribute("type") == "doc");
                // Single throws unless exactly one doc point exists; the layout is identified by
                // its uniqueId.
                smartArts.Add(new { name = (string?)layout.Root!.Attribute("uniqueId"), nodes = Walk((string?)doc.Attribute("modelId")) });
            }
            // The element's local name keeps, for example, a shape and a picture with equal text
            // apart.
            list.Add(new { type = e.Name.LocalName, ph, t, images, smartArts });
        }
        // Run compares these strings for equality. Images are compared by the SHA-256 of their
        // bytes, so their relationship ids may differ.
        return JsonSerializer.Serialize(list);
    }
}
