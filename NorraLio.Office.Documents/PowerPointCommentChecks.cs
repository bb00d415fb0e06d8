/*
 * Grades one slide's comments, checking both the context's slide objects and the package XML.
 * Comments resolves a slide id through presentation.xml to its slide part and collects modern and
 * legacy comment elements; Text reduces either kind to plain text. Run either expects exactly one
 * new comment with the requested text, or expects that slide's thread gone while every comment on
 * other slides in the package at the project file path survives in ctx.Xml with the same id and
 * text.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

sealed class PowerPointCommentChecks : ICheck<PowerPointGradeContext> {
  static readonly XNamespace Rel="http://schemas.openxmlformats.org/package/2006/relationships";
  static readonly XNamespace Modern="http://schemas.microsoft.com/office/powerpoint/2018/8/main";
  static readonly XNamespace R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  internal static List<XElement> Comments(OfficePackage package,int slideId){
    // An unknown slide id throws instead of returning an empty list.
    XElement slide=package.Part("ppt/presentation.xml")!.Descendants(OfficePackage.P+"sldId").SingleOrDefault(e=>(int)e.Attribute("id")==slideId)
      ?? throw new InvalidDataException("コメントのあるスライドを削除しないでください。");
    // Inserts _rels before the file name, so ppt/slides/slide2.xml gives
    // ppt/slides/_rels/slide2.xml.rels.
    string path=package.RelatedPart("ppt/presentation.xml",(string)slide.Attribute(R+"id")!);string rel=path[..(path.LastIndexOf('/')+1)]+"_rels/"+path[(path.LastIndexOf('/')+1)..]+".rels";
    var comments=new List<XElement>();
    // A slide with no relationships part yields no comments.
    foreach(var relation in package.Part(rel)?.Root?.Elements(Rel+"Relationship") ?? Array.Empty<XElement>())
      if((((string?)relation.Attribute("Type"))??"").EndsWith("/comments",StringComparison.Ordinal))
        comments.AddRange((package.Part(package.RelatedPart(path,(string)relation.Attribute("Id")!))
          ?? throw new InvalidDataException("コメントの保存内容を読み取れません。")).Descendants()
          .Where(e=>e.Name==Modern+"cm"||e.Name==OfficePackage.P+"cm"));
    return comments;
  }
  /// <summary>
  /// Modern comments join paragraphs with "\r"; legacy ones use the text element's whole value, or
  /// "" when it is absent.
  /// </summary>
  internal static string Text(XElement c)=>c.Name.Namespace==Modern
    ? string.Join("\r",c.Element(Modern+"txBody")?.Elements(OfficePackage.A+"p").Select(p=>string.Concat(p.Descendants(OfficePackage.A+"t").Select(t=>t.Value)))??[])
    : c.Element(OfficePackage.P+"text")?.Value??"";
  public CheckResult Run(PowerPointGradeContext ctx,JsonElement d,string label){int id=d.Get("slideId")!.Value.GetInt32();var slides=ctx.Slides(JsonSerializer.SerializeToElement(new{slideId=id}));
    if(slides.Count!=1)return new(false,label,"指定のスライドを削除しないでください。");
    var comments=Comments(ctx.Xml,id);
    // The slide object's Comments is indexed from 1, and both views must hold exactly one comment
    // matching the text.
    if(d.Str("operation")=="add"){dynamic slideComments=slides[0].Comments;return new((int)slideComments.Count==1&&(string)slideComments[1].Text==d.Str("text")&&comments.Count==1&&Text(comments[0])==d.Str("text"),label,"指定のスライドへ、指定された文字の新しいコメントを1件追加してください。返信や本文への入力ではありません。");}
    // Any operation other than "add" is graded as a deletion, so no comment may remain in either
    // view.
    if(comments.Count!=0||(int)slides[0].Comments.Count!=0)return new(false,label,"コメントを解決するだけでなく、スレッドを削除してください。");
    var package=OfficePackage.Open(ctx.Project.FilePath);
    // Comments(ctx.Xml, otherId) throws if that other slide was removed.
    foreach(XElement otherSlide in package.Part("ppt/presentation.xml")!.Descendants(OfficePackage.P+"sldId")){int otherId=(int)otherSlide.Attribute("id")!;if(otherId==id)continue;var other=Comments(package,otherId);if(other.Count==0)continue;var remaining=Comments(ctx.Xml,otherId);foreach(var comment in other)if(!remaining.Any(a=>(string?)a.Attribute("id")==(string?)comment.Attribute("id")&&Text(a)==Text(comment)))return new(false,label,"指定されていないスライドのコメントは残してください。");}
    return new(true,label,null);
  }
}
