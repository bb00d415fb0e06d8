/*
 * Grades a Word exercise in which hidden text must be deleted with the document inspector. The
 * inspector result is checked first. The original file at ctx.Project.FilePath is then reopened
 * and compared with the current package in ctx.Xml. The comparison checks that hidden runs are
 * gone rather than merely unhidden, that visible paragraphs, the creator and customXml items
 * survive. Checks run in order and the first failure is returned.
 */
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class WordHiddenTextCheck:ICheck<WordGradeContext> {
  public CheckResult Run(WordGradeContext ctx,System.Text.Json.JsonElement d,string label) {
    CheckResult Fail(string message)=>new(false,label,message);
    var (code,detail)=OfficeDocumentInspector.Run((object)ctx.Document,"隠し文字",false);
    // Code 2 is treated as an inspector error rather than a grading failure; any other nonzero
    // code fails.
    if(code==2) throw new InvalidOperationException(detail);
    if(code!=0) return Fail("隠し文字が残っています。検査で隠し文字だけを削除してください。");
    XNamespace w=OfficePackage.W;var original=OfficePackage.Open(ctx.Project.FilePath);
    var currentBody=ctx.Xml.Part("word/document.xml");
    // Each original hidden run's text fails the check if it is non-empty, differs from d's
    // "previouslyUnhidden" value and ctx.Ranges still finds it.
    foreach(var r in original.Part("word/document.xml").Descendants(w+"r").Where(r=>r.Element(w+"rPr")?.Element(w+"vanish")!=null).Select(r=>string.Concat(r.Elements(w+"t").Select(t=>t.Value))))
      if(r.Length>0&&r!=JsonExt.Str(d,"previouslyUnhidden")&&ctx.Ranges(System.Text.Json.JsonSerializer.SerializeToElement(new{text=r})).Count>0)
        return Fail("隠し文字の設定を解除するだけではなく、検査で対象の文字自体を削除してください。");
    var currentParagraphs=currentBody.Descendants(w+"body").Elements(w+"p").Select(p=>string.Concat(p.Descendants(w+"t").Select(t=>t.Value))).ToList();
    foreach(var paragraph in original.Part("word/document.xml").Descendants(w+"body").Elements(w+"p")){
      var visible=string.Concat(paragraph.Descendants(w+"r").Where(r=>r.Element(w+"rPr")?.Element(w+"vanish")==null).SelectMany(r=>r.Elements(w+"t")).Select(t=>t.Value));
      // Paragraphs whose visible text contains "*補足" are exempt from the survival check.
      if(visible.Length>0&&!visible.Contains("*補足")&&!currentParagraphs.Any(p=>VisibleText(paragraph,p,w)==visible)) return Fail("隠し文字以外の元の本文を削除しないでください。");
    }
    XNamespace dc="http://purl.org/dc/elements/1.1/";
    string? creator=original.Part("docProps/core.xml")?.Root?.Element(dc+"creator")?.Value;
    if(!string.IsNullOrEmpty(creator)&&(string)ctx.Document.BuiltInDocumentProperties[3].Value!=creator) return Fail("ドキュメントのプロパティや個人情報まで削除しないでください。");
    var originalParts=original.Names.Where(n=>n.StartsWith("customXml/item",StringComparison.Ordinal)&&!n.Contains("Props",StringComparison.Ordinal)&&n.EndsWith(".xml",StringComparison.Ordinal)).Select(n=>original.Part(n).Root!).ToList();
    var current=ctx.Xml.Names.Where(n=>n.StartsWith("customXml/item",StringComparison.Ordinal)&&!n.Contains("Props",StringComparison.Ordinal)&&n.EndsWith(".xml",StringComparison.Ordinal)).Select(n=>ctx.Xml.Part(n).Root!).ToList();
    // Duplicate original items may all match a single current item.
    if(originalParts.Any(e=>!current.Any(c=>Canonical(c)==Canonical(e)))) return Fail("カスタムXMLデータを削除しないでください。");
    return new(true,label);
  }
  /// <summary>
  /// For runs "A" (visible) and "B" (hidden), current text "AB" becomes "A" and matches; every
  /// occurrence of hidden text is removed, then one leading "★".
  /// </summary>
  private static string VisibleText(XElement paragraph,string text,XNamespace w){
    foreach(var hidden in paragraph.Descendants(w+"r").Where(r=>r.Element(w+"rPr")?.Element(w+"vanish")!=null).Select(r=>string.Concat(r.Elements(w+"t").Select(t=>t.Value))))
      if(hidden.Length>0) text=text.Replace(hidden,"");
    return text.StartsWith("★",StringComparison.Ordinal)?text.Substring(1):text;
  }
  /// <summary>
  /// Attribute order and namespace declarations are ignored; comments and processing instructions
  /// add nothing.
  /// </summary>
  internal static string Canonical(XElement e){return e.Name+"["+string.Join(";",e.Attributes().Where(a=>!a.IsNamespaceDeclaration).OrderBy(a=>a.Name.ToString()).Select(a=>a.Name+"="+a.Value))+"]"+string.Concat(e.Nodes().Select(n=>n is XElement c?Canonical(c):n is XText t?t.Value:""));}
}
