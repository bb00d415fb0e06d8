/*
 * Grades a slide task in which a content placeholder must hold one clustered column chart built
 * from a given table. Run first reads the live shape through dynamic properties. It then follows
 * the package XML from the slide part to the graphicFrame with the matching shape id, then to the
 * chart part and its single series, and finally to the embedded workbook's sheet cells. Each stage
 * returns its own failure message. Clean normalises every string that is compared.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;
sealed class PowerPointPlaceholderChartCheck : ICheck<PowerPointGradeContext> {
 static readonly XNamespace P=OfficePackage.P,A=OfficePackage.A,C="http://schemas.openxmlformats.org/drawingml/2006/chart",R="http://schemas.openxmlformats.org/officeDocument/2006/relationships",S="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
 public CheckResult Run(PowerPointGradeContext ctx,JsonElement d,string label){
  var target=d.Obj("target").Value;var shapes=ctx.Shapes(target);
  if(shapes.Count!=1||(int)shapes[0].HasChart==0)return Fail(label,"指定のコンテンツのプレースホルダーからグラフを挿入してください。");
  dynamic chart=shapes[0].Chart;var hide=d.Get("hideTitleLegend")?.GetBoolean()??true;
  // Chart type 51 is required, and when hideTitleLegend is absent the title and legend must both
  // be hidden.
  if((int)chart.ChartType!=51||(hide&&Convert.ToBoolean(chart.HasTitle))||(hide&&Convert.ToBoolean(chart.HasLegend)))
   return Fail(label,hide?"集合縦棒グラフにして、タイトルと凡例を非表示にしてください。":"集合縦棒グラフにしてください。");
  var part=ctx.SlidePart(target.Get("slideId").Value.GetInt32());
  // Single throws unless exactly one graphicFrame has a cNvPr id equal to the shape's Id.
  int id=(int)shapes[0].Id;var frame=ctx.Xml.Part(part).Descendants(P+"graphicFrame").Single(e=>(int?)e.Element(P+"nvGraphicFramePr")?.Element(P+"cNvPr")?.Attribute("id")==id);
  var cId=ctx.Xml.RelatedPart(part,(string)frame.Descendants(C+"chart").Single().Attribute(R+"id"));var chartPart=ctx.Xml.Part(cId);var series=chartPart.Descendants(C+"ser").ToList();
  var rows=d.Get("rows").Value.EnumerateArray().Select(v=>v.EnumerateArray().Select(c=>c.GetString()).ToArray()).ToArray();
  if(series.Count!=1)return Fail(label,"表の1系列だけを使用し、不要な系列は削除してください。");
  // Row 0 holds the header, with the series name at [0][1]. Each later row gives a category in
  // column 0 and a value in column 1.
  var expected=rows.Select(r=>r.Select(Clean).ToArray()).ToArray();
  var s=series[0];
  if(!Points(s.Element(C+"tx")).SequenceEqual([expected[0][1]])||!Points(s.Element(C+"cat")).SequenceEqual(expected.Skip(1).Select(r=>r[0]))||
   !Points(s.Element(C+"val")).SequenceEqual(expected.Skip(1).Select(r=>r[1])))return Fail(label,"表の全項目と数値を、元の順序でグラフにしてください。");
  string cat=s.Element(C+"cat")?.Element(C+"strRef")?.Element(C+"f")?.Value,val=s.Element(C+"val")?.Element(C+"numRef")?.Element(C+"f")?.Value,lab=s.Element(C+"tx")?.Element(C+"strRef")?.Element(C+"f")?.Value;
  // Count includes the header row, so four rows must give A2:A4. Group 1 captures an optional
  // quote that must also close the sheet name, and group 2 captures the name itself.
  var count=expected.Length;var range=cat==null?Match.Empty:System.Text.RegularExpressions.Regex.Match(cat,@"^('?)(.+?)\1!\$?A\$?2:\$?A\$?"+count+"$");
  // Ignoring dollar signs, the values formula must equal the category formula with A2:A{count}
  // replaced by B2:B{count}. The name formula must point to B1.
  if(!range.Success||val?.Replace("$","")!=cat.Replace("$","").Replace($"A2:A{count}",$"B2:B{count}")||lab?.Replace("$","")!=cat.Replace("$","").Replace($"A2:A{count}","B1"))
   return Fail(label,"入力した表のセル範囲をグラフのデータとして使用してください。");
  var ext=chartPart.Root?.Element(C+"externalData")?.Attribute(R+"id");if(ext==null)return Fail(label,"グラフのデータシートがありません。");
  var book=OfficePackage.Open(ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(cId,(string)ext)));
  // Doubled quotes inside a quoted sheet name are unescaped before the name is compared.
  var sheet=book.Part("xl/workbook.xml").Descendants(S+"sheet").SingleOrDefault(e=>(string)e.Attribute("name")==range.Groups[2].Value.Replace("''","'"));
  if(sheet==null)return Fail(label,"グラフの参照先シートを確認してください。");
  var sheetPart=book.Part(book.RelatedPart("xl/workbook.xml",(string)sheet.Attribute(R+"id")));var strings=book.Part("xl/sharedStrings.xml")?.Root?.Elements(S+"si").Select(e=>string.Concat(e.Descendants(S+"t").Select(x=>x.Value)))?.ToArray()??[];
  // Shared-string cells index the strings table, and an out-of-range index gives "". Inline
  // strings join their text nodes, and any other cell returns its raw value.
  string Txt(XElement cell){var raw=cell.Element(S+"v")?.Value??"";return(string)cell.Attribute("t")switch{"s"=>int.TryParse(raw,out int i)&&i>=0&&i<strings.Length?strings[i]:"","inlineStr"=>string.Concat(cell.Descendants(S+"t").Select(e=>e.Value)),_=>raw};}
  // Blank cells are dropped, and a duplicate cell reference throws.
  var cells=sheetPart.Descendants(S+"c").Where(e=>Clean(Txt(e))!="").ToDictionary(e=>(string)e.Attribute("r"),e=>Clean(Txt(e)),StringComparer.OrdinalIgnoreCase);
  // An empty A1 header still counts, so a sheet with no header is not rejected.
  if(!cells.ContainsKey("A1"))cells["A1"]=expected[0][0];
  // The sheet must hold exactly two filled columns per table row.
  if(cells.Count!=expected.Length*2)return Fail(label,"データシートには指定の表を入力し、不要な列のデータは削除してください。");
  for(int i=0;i<expected.Length;i++)for(int j=0;j<2;j++)if(!cells.TryGetValue($"{(char)('A'+j)}{i+1}",out var v)||v!=expected[i][j])
   return Fail(label,"グラフの元データを確認してください。");return new CheckResult(true,label,null);
 }
 static CheckResult Fail(string label,string text)=>new CheckResult(false,label,text);
 internal static string Clean(string s)=>(s??"").Normalize(NormalizationForm.FormKC).Trim();
 /// <summary>
 /// Points are ordered by idx, and a missing element yields an empty array.
 /// </summary>
 internal static string[] Points(XElement e)=>e?.Descendants(C+"pt").OrderBy(v=>(int?)v.Attribute("idx")).Select(v=>Clean((string)v.Element(C+"v"))).ToArray()??[];
}
