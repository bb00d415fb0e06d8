/*
 * Grades a Word table exercise by reading the document's XML body alongside the live document
 * object, with expectations taken from the JSON spec `d`. Blocks finds the body elements under a
 * heading. Run then checks the tables and paragraphs in that range in a fixed order and returns
 * the first failure with its hint. Tables maps the XML tables in range to one-based items of
 * `doc.Tables` by position, so object-model property checks hit the same tables.
 */
using System.Xml.Linq;
using System.Text.Json;
using NorraLio.Core;
using static NorraLio.Core.JsonExt;

namespace NorraLio.Office.Documents;

internal sealed class WordTableChecks : ICheck<WordGradeContext>
{
    private static readonly XNamespace W = OfficePackage.W;

    /// <summary>
    /// Only the first paragraph whose text matches "heading" or any "headingAlternatives" is used.
    /// The range excludes both the heading and the "until" paragraph. For example, heading at 3 and
    /// until at 7 gives GetRange(4,3), which is elements 4 to 6. Without "until" the range runs to
    /// the end of the body. A missing heading or a missing "until" returns an empty list.
    /// </summary>
    internal static List<XElement> Blocks(WordGradeContext ctx, JsonElement d)
    {
        var body = ctx.Xml.Part("word/document.xml").Root!.Element(W+"body")!.Elements().ToList();
        var headings = new HashSet<string?> { d.Str("heading") };
        if (d.Get("headingAlternatives") is {} a) foreach (JsonElement h in a.EnumerateArray()) headings.Add(h.GetString());
        int headingIndex=body.FindIndex(e=>e.Name==W+"p" && headings.Contains(WordRevisionChecks.ReadText(e, true))); if(headingIndex<0) return [];
        string? until=d.Str("until"); int untilIndex=until is null?body.Count:body.FindIndex(headingIndex+1,e=>e.Name==W+"p" && Text(e)==until); return untilIndex<0?[]:body.GetRange(headingIndex+1,untilIndex-headingIndex-1);
    }
    internal static List<object> Tables(WordGradeContext ctx, JsonElement d)
    {
        var all=ctx.Xml.Part("word/document.xml").Root!.Element(W+"body")!.Elements(W+"tbl").ToList();
        dynamic doc=ctx.Document;
        // The positional mapping is only valid when both views count the same top-level tables. On
        // a mismatch, Run later fails at the ranges.Count comparison.
        if((int)doc.Tables.Count!=all.Count) return [];
        var inRange=Blocks(ctx,d).Where(e=>e.Name==W+"tbl").ToHashSet();
        var result=new List<object>();
        // `i+1` converts the zero-based XML index to the one-based object-model index.
        for(int i=0;i<all.Count;i++) if(inRange.Contains(all[i])) result.Add(doc.Tables[i+1]);
        return result;
    }

    public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Bad(string reason)=>new(false,label,reason);
        var blocks=Blocks(ctx,d); var tables=blocks.Where(e=>e.Name==W+"tbl").ToList();
        if(blocks.Count==0) return Bad("対象の見出しと表の位置を確認してください。");
        // Table-to-text mode returns here and skips every later check. It passes only when no
        // table remains and the non-empty paragraph texts equal "paragraphs" in order.
        if(d.Get("paragraphs") is {} ps){var per=blocks.Where(e=>e.Name==W+"p").Select(Text).Where(s=>s.Length>0).ToArray();var exp=ps.EnumerateArray().Select(e=>e.GetString()).ToArray();return new(tables.Count==0&&per.SequenceEqual(exp),label,"表を解除する範囲・区切り文字・文字列の内容を確認してください。");}
        // "tableCount" defaults to 1. "allowSplit" additionally accepts exactly two tables.
        int n=d.Get("tableCount")?.GetInt32()??1; if(tables.Count!=n && !(d.Bool("allowSplit")==true && tables.Count==2)) return Bad("指定された範囲の表の数を確認してください。");
        // Rows from every table in range are flattened, so the row count, matrix and header checks
        // span a split table as one sequence.
        var tableRows=tables.SelectMany(t=>t.Elements(W+"tr")).ToList();
        if(d.Get("rowCount") is {} rc && tableRows.Count!=rc.GetInt32()) return Bad("分割・結合の対象と、表全体の行数を確認してください。");
        if(d.Bool("noTextOutsideTable")==true){ if(blocks.Any(e=>e.Name==W+"p"&&Text(e).Length>0))return Bad("変換前の文字列が表の外にも残っています。指定の5段落を表に変換してください。");}
        if(d.Get("matrix") is {} m){ var expected=m.EnumerateArray().Select(r=>r.EnumerateArray().Select(c=>c.GetString()).ToArray()).ToArray(); if(tableRows.Count!=expected.Length || tableRows.Where((row,i)=>!row.Elements(W+"tc").Select(Text).SequenceEqual(expected[i])).Any())return Bad("行数・列数、見出しを含めた範囲、各行の内容と順序を確認してください。");}
        // Takes the first row containing a cell with the given text. That row and the next must
        // each have two cells. The first cell must be "restart" and the cell below must continue,
        // where a missing w:val counts as "continue". A third row must not continue, so exactly
        // two cells are merged.
        if(d.Get("verticalMerge") is {} mg){ var merge=mg; var rs=tableRows.Select(r=>r.Elements(W+"tc").ToList()).ToList(); int k=rs.FindIndex(r=>r.Any(c=>Text(c)==merge.Str("text"))); if(k<0 || k+1>=rs.Count || rs[k].Count!=2 || rs[k+1].Count!=2) return Bad("結合するセルの位置と方向を確認してください。"); var next=rs[k+1][0].Element(W+"tcPr")?.Element(W+"vMerge"); var after=k+2<rs.Count?rs[k+2][0].Element(W+"tcPr")?.Element(W+"vMerge"):null; if(!(Text(rs[k][0])==merge.Str("text") && Value(rs[k][0],"vMerge")=="restart" && next!=null && ((string?)next.Attribute(W+"val")??"continue")=="continue" && (after==null || ((string?)after.Attribute(W+"val")??"continue")!="continue"))) return Bad("指定のセルとその下のセルだけを縦方向に結合してください。");}
        // The split cell must show "top" above "bottom" in the first column, neither carrying
        // vMerge, in rows of two cells.
        if(d.Get("splitCell") is {} sp){ var split=sp; var rs=tableRows.Select(r=>r.Elements(W+"tc").ToList()).ToList(); int k=rs.FindIndex(r=>r.Any(c=>Text(c)==split.Str("top"))); if(!(k>=0 && k+1<rs.Count && rs[k].Count==2 && rs[k+1].Count==2 && Text(rs[k][0])==split.Str("top") && Text(rs[k+1][0])==split.Str("bottom") && rs[k][0].Element(W+"tcPr")?.Element(W+"vMerge")==null && rs[k+1][0].Element(W+"tcPr")?.Element(W+"vMerge")==null)) return Bad("1列・2行に分割し、下のセルに指定の文字を入力してください。");}
        // When "splitAt" is present, "firstRows" and "secondRows" are dereferenced
        // unconditionally. The second table's first cell must hold the splitAt text.
        if(d.Str("splitAt") is {} splitAt && !(tables.Count==2 && tables[0].Elements(W+"tr").Count()==d.Get("firstRows")!.Value.GetInt32() && tables[1].Elements(W+"tr").Count()==d.Get("secondRows")!.Value.GetInt32() && Text(tables[1].Element(W+"tr")!.Element(W+"tc")!)==splitAt))return Bad("分割後の表の先頭行と、上下それぞれの行数を確認してください。");
        // A tblHeader element counts as on unless w:val is "0", "false" or "off". Only the first
        // flattened row may be on.
        if(d.Bool("repeatHeaderOnly")==true){ for(int j=0;j<tableRows.Count;j++){var head=tableRows[j].Element(W+"trPr")?.Element(W+"tblHeader"); if((head!=null && !new[]{"0","false","off"}.Contains((string?)head.Attribute(W+"val")))!=(j==0))return Bad("タイトル行だけを各ページに繰り返す設定にしてください。");}}
        var ranges=Tables(ctx,d); if(ranges.Count!=tables.Count)return Bad("見出しの下にある対象の表を特定できません。");
        foreach(dynamic table in ranges){
            if(d.Obj("properties") is {} p){CheckResult q=WordChecks.Properties((object)table,d,label); if(!q.Ok)return q;}
            if(d.Obj("rowProperties") is {} wp) for(int i=1;i<=(int)table.Rows.Count;i++) if(!Match(table.Rows[i],wp))return Bad("表全体の行の高さと、高さの種類を確認してください。");
            if(d.Obj("cellProperties") is {} cp) for(int i=1;i<=(int)table.Range.Cells.Count;i++) if(!Match(table.Range.Cells[i],cp))return Bad("表全体の設定に加えて、個別のセルに異なる余白が残っていないか確認してください。");
            // Row 1 is compared against "headerCellProperties", which must exist whenever
            // "bodyCellProperties" is given.
            if(d.Obj("bodyCellProperties") is {} bcp) for(int i=1;i<=(int)table.Rows.Count;i++) for(int j=1;j<=(int)table.Columns.Count;j++) if(!Match(table.Cell(i,j),i==1?(JsonElement)d.Obj("headerCellProperties")!:bcp))return Bad("タイトル行を除く各セルの上下余白を設定し、タイトル行の余白は変更しないでください。");
            if(d.Get("columnProperties") is {} cols) foreach(var def in cols.EnumerateArray()) if(!ColumnMatch(table,def.Get("column")!.Value.GetInt32(),def.Obj("properties")!.Value))return Bad("指定した列の幅と、単位（mm／%）を確認してください。");
            // Every row, including row 1, needs a HeightRule other than 0. Each height must be
            // within 0.026 of row 1's.
            if(d.Bool("equalRowHeights")==true){ double height=Convert.ToDouble(table.Rows[1].Height,System.Globalization.CultureInfo.InvariantCulture); for(int i=1;i<=(int)table.Rows.Count;i++) if((int)table.Rows[i].HeightRule==0 || Math.Abs(Convert.ToDouble(table.Rows[i].Height,System.Globalization.CultureInfo.InvariantCulture)-height)>.026)return Bad("タイトル行を含むすべての行の高さを揃えてください。"); }
        }
        return new CheckResult(true,label);
    }
    /// <summary>
    /// Every listed property must match within the tolerance. An empty properties object matches
    /// trivially.
    /// </summary>
    private static bool Match(object target,JsonElement properties,double tolerance=.026)=>properties.EnumerateObject().All(p=>NativeOffice.Equal(NativeOffice.Get(target,p.Name),p.Value,tolerance));
    /// <summary>
    /// The column is tried first. The per-cell fallback applies only when every property name
    /// starts with "PreferredWidth". Each cell must either match or have PreferredWidthType 1, and
    /// at least one cell must match. A COMException, such as one raised on merged cells, fails the
    /// column.
    /// </summary>
    private static bool ColumnMatch(dynamic table,int column,JsonElement properties){if(Match(table.Columns[column],properties,.06))return true;if(!properties.EnumerateObject().All(p=>p.Name.StartsWith("PreferredWidth",StringComparison.Ordinal)))return false;int matched=0;try{for(int row=1;row<=(int)table.Rows.Count;row++){dynamic cell=table.Cell(row,column);if(Match(cell,properties,.06))matched++;else if((int)cell.PreferredWidthType!=1)return false;}}catch(System.Runtime.InteropServices.COMException){return false;}return matched>0;}
    /// <summary>
    /// Concatenates all w:t descendants with no separator, so text split across runs compares as
    /// one string.
    /// </summary>
    private static string Text(XElement element)=>string.Concat(element.Descendants(W+"t").Select(t=>t.Value));
    private static string? Value(XElement cell,string name)=>(string?)cell.Element(W+"tcPr")?.Element(W+name)?.Attribute(W+"val");
}
