/*
 * Grades whether a presentation holds the summary zoom or section zooms described by a JSON spec.
 * For "summary", it scans every slide for summary zooms and needs exactly one, with links matching
 * the expected first-slide ids. It also needs the slide ids from the package at the project file
 * path to survive, the host slide to be new, and the host to sit directly before the "before"
 * slide. Otherwise it checks the target slide's section zooms one link at a time: target section,
 * matching title text, and a thumbnail placed below that text. Bounds turns a shape's transform
 * into slide coordinates for the placement test.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
internal sealed class PowerPointZoomCheck : ICheck<PowerPointGradeContext>
{
    static readonly XNamespace P=OfficePackage.P,A=OfficePackage.A,P14="http://schemas.microsoft.com/office/powerpoint/2010/main";
    static readonly XNamespace Summary="http://schemas.microsoft.com/office/powerpoint/2016/summaryzoom",Section="http://schemas.microsoft.com/office/powerpoint/2016/sectionzoom";
    public CheckResult Run(PowerPointGradeContext ctx,JsonElement d,string label)
    {
        var pres=ctx.Xml.Part("ppt/presentation.xml");
        // Keys are compared case-insensitively; a repeated section id makes ToDictionary throw.
        var sections=pres.Descendants(P14+"section").ToDictionary(e=>(string)e.Attribute("id")!,StringComparer.OrdinalIgnoreCase);
        CheckResult Bad(string text)=>new(false,label,text);
        // Resolves a zoom object to the id of the first slide in its linked section. An unknown or
        // missing sectionId gives null, and the caller maps that to -1 so it never matches.
        int? sectionSlide(XElement obj)=>sections.TryGetValue((string?)obj.Attribute("sectionId")??"",out var s)?(int?)s.Descendants(P14+"sldId").FirstOrDefault()?.Attribute("id"):null;
        if(d.Str("kind")=="summary")
        {
            var summaries=new List<(int Hosting,int Index,XElement Zm)>();
            // Slides is indexed from 1, so Index holds the 1-based position used later against
            // SlideIndex.
            for(int i=1;i<=(int)ctx.Presentation.Slides.Count;i++)
            {
                int id=(int)ctx.Presentation.Slides[i].SlideID;
                summaries.AddRange(ctx.Xml.Part(ctx.SlidePart(id)).Descendants(Summary+"summaryZm").Select(z=>(id,i,z)));
            }
            var expectedLinks=d.Get("links")!.Value.EnumerateArray().Select(e=>e.GetInt32()).ToHashSet();
            if(summaries.Count!=1)return Bad("サマリーズームのスライドを1枚挿入してください。通常の画像やスライドズームとは異なります。");
            var summary=summaries[0]; var objs=summary.Zm.Elements(Summary+"summaryZmObj").ToList();
            // Each zoom object maps to its section's first slide id, with -1 for an unresolved
            // one. With expected {256,260} and two objects both linking to 256, the set is {256}
            // and the check fails, so duplicates are rejected as well as gaps.
            if(objs.Count!=expectedLinks.Count||!objs.Select(sectionSlide).Select(i=>i??-1).ToHashSet().SetEquals(expectedLinks))return Bad($"指定された{expectedLinks.Count}つへのリンクを、不足や重複なく作成してください。");
            // Slide ids come from the package at the project file path and are compared with those
            // in the presentation part loaded in ctx.Xml.
            var expectedSlideIds=OfficePackage.Open(ctx.Project.FilePath).Part("ppt/presentation.xml").Root!.Element(P+"sldIdLst")!.Elements(P+"sldId").Select(e=>(int)e.Attribute("id")!).ToHashSet();
            var actualSlideIds=pres.Root!.Element(P+"sldIdLst")!.Elements(P+"sldId").Select(e=>(int)e.Attribute("id")!).ToHashSet();
            var beforeSlides=ctx.Slides(JsonSerializer.SerializeToElement(new{slideId=d.Get("before")!.Value.GetInt32()}));
            // Index+1 equal to the before slide's index means the summary slide sits immediately
            // before it. A hosting id absent from the file path's slide ids means the summary
            // slide is newly added.
            return new(beforeSlides.Count==1&&summary.Index+1==(int)beforeSlides[0].SlideIndex&&expectedSlideIds.IsSubsetOf(actualSlideIds)&&!expectedSlideIds.Contains(summary.Hosting),label,"元のスライドを残し、指定スライドの直前に新しいサマリーズームを挿入してください。");
        }
        var host=ctx.Slides(d.Obj("target")!.Value);if(host.Count!=1)return Bad("指定スライドを確認してください。");
        var slide=ctx.Xml.Part(ctx.SlidePart((int)host[0].SlideID));
        var zooms=slide.Descendants(Section+"sectionZmObj").ToList();
        var links=d.Get("links")!.Value.EnumerateArray().ToArray();
        if(zooms.Count!=links.Length)return Bad("指定のセクションズームを不足・重複なく挿入してください。");
        foreach(var link in links)
        {
            var zoom=zooms.Where(z=>sectionSlide(z)==link.Get("slideId")!.Value.GetInt32()).ToList();
            var title=slide.Descendants(P+"sp").Where(s=>string.Concat(s.Descendants(A+"t").Select(t=>t.Value))==link.Str("text")).ToList();
            if(zoom.Count!=1||title.Count!=1)return Bad("セクションズームのリンク先と、対応するテキストを確認してください。");
            // The indexer cannot miss here, because zoom was only matched when sectionSlide found
            // this sectionId in the dictionary.
            if((string?)sections[(string?)zoom[0].Attribute("sectionId")!].Attribute("name")!=link.Str("text"))return Bad("指定名のセクションにリンクしてください。");
            var g=Bounds(zoom[0].Ancestors(P+"graphicFrame").First());var t=Bounds(title[0]);
            // Page size in points times 12700 gives EMU, the unit of the xfrm values.
            double cx=(float)ctx.Presentation.PageSetup.SlideWidth*12700,cy=(float)ctx.Presentation.PageSetup.SlideHeight*12700;
            // 12700 EMU is a one-point tolerance. The thumbnail's top may sit that far above the
            // text's bottom. The horizontal overlap must be at least half the narrower width: g
            // x=0,cx=100 and t x=50,cx=100 overlap by 50, which just passes.
            if(g==null||t==null||g.Value.cx<=0||g.Value.cy<=0||g.Value.x<0||g.Value.y<t.Value.y+t.Value.cy-12700||g.Value.x+g.Value.cx>cx+12700||g.Value.y+g.Value.cy>cy+12700||Math.Min(g.Value.x+g.Value.cx,t.Value.x+t.Value.cx)-Math.Max(g.Value.x,t.Value.x)<Math.Min(g.Value.cx,t.Value.cx)*.5)return Bad("サムネイルを対応するテキストの下に配置してください。位置はおおよそで構いません。");
        }
        return new(true,label);
    }
    static (double x,double y,double cx,double cy)? Bounds(XElement shape)
    {
        // A graphicFrame holds p:xfrm directly and a shape holds it under spPr. Rotated transforms
        // give null, and missing offsets or extents count as 0.
        var xfrm=shape.Element(P+"xfrm")??shape.Element(P+"spPr")?.Element(A+"xfrm");if(xfrm==null||((int?)xfrm.Attribute("rot")??0)!=0)return null;
        double x=(double?)xfrm.Element(A+"off")?.Attribute("x")??0,y=(double?)xfrm.Element(A+"off")?.Attribute("y")??0,cx=(double?)xfrm.Element(A+"ext")?.Attribute("cx")??0,cy=(double?)xfrm.Element(A+"ext")?.Attribute("cy")??0;
        // Ancestors runs from the nearest group outward, so each step maps child coordinates into
        // the parent's space: off + (x - chOff) * ext/chExt. With chOff 0, chExt 1000, ext 500,
        // off 200 and x 400, x becomes 400.
        foreach(var g in shape.Ancestors(P+"grpSp"))
        {
            var gx=g.Element(P+"grpSpPr")?.Element(A+"xfrm");if(gx==null)continue;if(((int?)gx.Attribute("rot")??0)!=0||(string?)gx.Attribute("flipH")=="1"||(string?)gx.Attribute("flipV")=="1")return null;
            double scaleX=(double?)gx.Element(A+"ext")?.Attribute("cx")??0,scaleY=(double?)gx.Element(A+"ext")?.Attribute("cy")??0,bw=(double?)gx.Element(A+"chExt")?.Attribute("cx")??0,bh=(double?)gx.Element(A+"chExt")?.Attribute("cy")??0;
            // A zero or negative child extent gives null before the scale division.
            if(bw<=0||bh<=0)return null;x=((double?)gx.Element(A+"off")?.Attribute("x")??0)+(x-((double?)gx.Element(A+"chOff")?.Attribute("x")??0))*(scaleX/bw);y=((double?)gx.Element(A+"off")?.Attribute("y")??0)+(y-((double?)gx.Element(A+"chOff")?.Attribute("y")??0))*(scaleY/bh);cx*=scaleX/bw;cy*=scaleY/bh;
        }
        return (x,y,cx,cy);
    }
}
