/*
 * Grades a Word document against JSON check definitions: each nested check resolves ranges through
 * the context, reads font, section or page-setup values through late-bound COM calls, and returns
 * a pass flag or a Japanese hint. The font checks compare the shared property list between two
 * ranges or against the Normal style. The section checks locate the enclosing section through the
 * Section helper and inspect its start type, columns and margins.
 */
using System.Text.Json;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
internal static class WordLayoutChecks
{
    /// <summary>
    /// Dotted names reach nested font objects; DefaultFontCheck skips them and tests those effects
    /// separately.
    /// </summary>
    internal static readonly string[] FontProperties = ["NameAscii","NameFarEast","Size","Bold","Italic","Underline","Color","StrikeThrough","DoubleStrikeThrough","Subscript","Superscript","SmallCaps","AllCaps","Hidden","Scaling","Spacing","Position","Kerning","Outline","Shadow","TextShadow.Type","TextShadow.Visible","TextShadow.OffsetX","TextShadow.OffsetY","TextShadow.Blur","TextShadow.Transparency","ThreeD.Depth","ThreeD.BevelTopType","ThreeD.BevelTopDepth","ThreeD.BevelTopInset","ThreeD.PresetMaterial"];
    internal sealed class SameFontCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx,JsonElement def,string label)
        {
            // Source and target must each resolve to exactly one range; zero or several matches
            // fail before any font is read.
            var a=ctx.Ranges(def.Obj("source")!.Value);var b=ctx.Ranges(def.Obj("target")!.Value);if(a.Count!=1||b.Count!=1)return new(false,label,"コピー元とコピー先の見出しを確認してください。");
            // The optional sourceProperties are wrapped as a properties object so
            // WordChecks.Properties can confirm the source heading itself was left unchanged.
            var source=def.Obj("sourceProperties");if(source!=null&&!WordChecks.Properties(a[0],JsonSerializer.SerializeToElement(new{properties=source.Value}),label).Ok)return new(false,label,"コピー元の見出しの書式も変更されています。元の書式を確認してください。");
            // Each source value is serialized to JSON and compared with the target's value at a
            // tolerance of .01, so a Size of 14 against 14.004 still passes; the first mismatch
            // fails.
            dynamic sf=((dynamic)a[0]).Font;dynamic tf=((dynamic)b[0]).Font;foreach(var p in FontProperties){object? v=NativeOffice.Get(sf,p);if(!NativeOffice.Equal(NativeOffice.Get(tf,p),JsonSerializer.SerializeToElement(v),.01))return new(false,label,"元の見出しの文字書式を、指定された見出し全体にコピーしてください。");}return new(true,label);
        }
    }
    internal sealed class DefaultFontCheck : ICheck<WordGradeContext>
    {
        public CheckResult Run(WordGradeContext ctx,JsonElement def,string label)
        {
            var ranges=ctx.Ranges(def.Obj("target")!.Value);if(ranges.Count!=1)return new(false,label,"書式をクリアする文字列を確認してください。");
            // Index -1 selects the built-in Normal style, whose font is the baseline a cleared
            // range should match.
            dynamic r=ranges[0];var defaultFont=ctx.Document.Styles[-1].Font;
            // Only the undotted top-level properties are compared here.
            foreach(var p in FontProperties.Where(p=>!p.Contains('.')))if(!NativeOffice.Equal(NativeOffice.Get(r.Font,p),JsonSerializer.SerializeToElement((object)NativeOffice.Get(defaultFont,p)),.01))return new(false,label,"斜体・下線・色など、対象の文字書式をすべてクリアしてください。");
            // These effects sit outside the shared list: shadow, 3D depth, outline, fill type,
            // visibility and opacity, glow and reflection must all be at their plain states, and
            // either of two bevel values is accepted.
            if((int)r.Font.TextShadow.Visible!=0||(double)r.Font.ThreeD.Depth!=0||(int)r.Font.Line.Visible!=0||(int)r.Font.Fill.Type!=1||(int)r.Font.Fill.Visible!=-1||Math.Abs((double)r.Font.Fill.Transparency)>.001||(double)r.Font.Glow.Radius!=0||(int)r.Font.Reflection.Type!=0||(int)r.Font.ThreeD.BevelTopType is not (-2 or 1)||(int)r.Font.ThreeD.BevelBottomType is not (-2 or 1))return new(false,label,"追加の文字効果が残っています。");
            return new((int)r.HighlightColorIndex==0 /* Word.WdColorIndex.wdNoHighlight */,label,"文字の強調表示も解除してください。");
        }
    }
    /// <summary>
    /// The checked span runs from the start range's Start to the end range's End. Text after it up
    /// to the section end, hidden text included, may hold only paragraph marks and breaks, so the
    /// section covers exactly that span.
    /// </summary>
    internal sealed class ColumnsCheck:ICheck<WordGradeContext>{public CheckResult Run(WordGradeContext ctx,JsonElement def,string label){var st=ctx.Ranges(def.Obj("start")!.Value);var en=ctx.Ranges(def.Obj("end")!.Value);if(st.Count!=1||en.Count!=1)return new(false,label,"段組みにする範囲を確認してください。");int start=(int)((dynamic)st[0]).Start,end=(int)((dynamic)en[0]).End;dynamic s=Section(ctx,start);if(s==null||(int)s.Range.Start!=start||(int)s.Range.End<end)return new(false,label,"指定された段落だけを段組みにしてください。");dynamic rest=ctx.Document.Range(end,(int)s.Range.End);rest.TextRetrievalMode.IncludeHiddenText=true;if(((string)rest.Text??"").Any(c=>c!='\r'&&c!='\f'))return new(false,label,"段組みの範囲に指定外の文字列が含まれています。");dynamic cols=s.PageSetup.TextColumns;if((int)cols.Count!=2||(int)cols.LineBetween!=-1)return new(false,label,"2段組と境界線の両方を設定してください。");
    // Every section not starting at the span must keep a single column.
    for(int i=1;i<=(int)ctx.Document.Sections.Count;i++){var sec=ctx.Document.Sections[i];var r=sec.Range;if((int)r.Start!=start&&(int)sec.PageSetup.TextColumns.Count!=1)return new(false,label,"指定外の範囲を段組みにしないでください。");}return new(true,label);}}
    /// <summary>
    /// Repaginate runs before the page number is read so it reflects current layout. Information is
    /// invoked by reflection with an argument, and its inner exception is rethrown with its stack;
    /// the bare throw only keeps actual definitely assigned.
    /// </summary>
    internal sealed class NewPageSectionCheck:ICheck<WordGradeContext>{public CheckResult Run(WordGradeContext ctx,JsonElement def,string label){var rs=ctx.Ranges(def.Obj("target")!.Value);if(rs.Count!=1)return new(false,label,"セクション区切りの見出しを確認してください。");dynamic heading=rs[0];dynamic s=Section(ctx,(int)heading.Start);if(s==null||(int)s.Range.Start!=(int)heading.Start||(int)s.PageSetup.SectionStart!=2 /* Word.WdSectionStart.wdSectionNewPage */)return new(false,label,"指定の見出しの先頭に「次のページから開始」のセクション区切りを挿入してください。");ctx.Document.Repaginate();int actual;try{actual=Convert.ToInt32(rs[0].GetType().InvokeMember("Information",System.Reflection.BindingFlags.GetProperty,null,rs[0],[3]) /* Word.WdInformation.wdActiveEndPageNumber */);}catch(System.Reflection.TargetInvocationException ex) when(ex.InnerException!=null){System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();throw;}return new(actual==def.Get("page")!.Value.GetInt32(),label,"指定されたページの先頭に表示されることを確認してください。");}}
    /// <summary>
    /// The margin check requires the target heading to already open its own new-page section.
    /// </summary>
    internal sealed class LocalMarginsCheck:ICheck<WordGradeContext>{public CheckResult Run(WordGradeContext ctx,JsonElement def,string label){var target=ctx.Ranges(def.Obj("target")!.Value);if(target.Count!=1)return new(false,label,def.Str("targetNg")??"余白を変更するページを確認してください。");int start=(int)((dynamic)target[0]).Start;dynamic s=Section(ctx,start);if(s==null||(int)s.Range.Start!=start||(int)s.PageSetup.SectionStart!=2)return new(false,label,"先に指定の見出しからセクションを分けてください。");
 // The section starting at the target is compared with properties, every other section with
 // otherProperties, at a tolerance of .02.
 for(int i=1;i<=(int)ctx.Document.Sections.Count;i++){var sec=ctx.Document.Sections[i];bool sameTarget=(int)sec.Range.Start==start;var props=def.Obj(sameTarget?"properties":"otherProperties")!.Value;foreach(var p in props.EnumerateObject())if(!NativeOffice.Equal(NativeOffice.Get(sec,p.Name),p.Value,.02))return new(false,label,sameTarget?(def.Str("ng")??"指定ページの上下の余白を確認してください。"):(def.Str("otherNg")??"ほかのページの余白まで変更しないでください。"));}return new(true,label);}}
    /// <summary>
    /// Returns the section whose half-open range Start to End contains position, scanning the
    /// one-based collection; a position at or past the last End gives null.
    /// </summary>
    static object? Section(WordGradeContext ctx,int position){for(int i=1;i<=(int)ctx.Document.Sections.Count;i++){dynamic sec=ctx.Document.Sections[i];if((int)sec.Range.Start<=position&&(int)sec.Range.End>position)return sec;}return null;}
}
