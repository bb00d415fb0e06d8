/*
 * Grades one slide's animation against a JSON spec. It reads the slide's main animation sequence
 * through a late-bound object model, and reads the slide and chart XML parts for chart and preset
 * details. The spec picks one of three paths: a "shapeOrder" list checks playback order, a
 * "chartBuild" value checks a by-series chart build, and otherwise a single effect on "shapeId" is
 * checked against whichever optional keys are present. Each failure returns early with a hint
 * message, and only reaching the end passes.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;
namespace NorraLio.Office.Documents;
internal sealed class PowerPointAnimationChecks:ICheck<PowerPointGradeContext>{
    public CheckResult Run(PowerPointGradeContext ctx,JsonElement d,string label){
        var s=ctx.Slides(JsonExt.Obj(d,"target")!.Value);
        // Zero or several matched slides fail, so s[0] below is always the single target.
        if(s.Count!=1)return new(false,label,"指定のスライドを確認してください。");
        dynamic sq=s[0].TimeLine.MainSequence;
        if(JsonExt.Get(d,"shapeOrder") is{} shapeOrder){var expected=shapeOrder.EnumerateArray().Select(v=>v.GetInt32()).ToList();var actual=new List<int>();
            // The sequence is 1-based. Effects on shapes not in the list are skipped, but a listed
            // shape animated twice is added twice, so expected [5,3] fails against [5,3,3] as well
            // as against [3,5].
            for(int i=1;i<=sq.Count;i++){int id=(int)sq[i].Shape.Id;if(!expected.Contains(id))continue;int fx=(int)sq[i].EffectType;if(fx!=JsonExt.Get(d,"effect")!.Value.GetInt32()||(int)sq[i].Exit!=0)return new(false,label,"元の開始効果は変更せず、再生順だけを変更してください。");actual.Add(id);}
            return new(actual.SequenceEqual(expected),label,"図形の見た目の位置ではなく、アニメーションの再生順を変更してください。効果は削除しません。");}
        int shapeId=JsonExt.Get(d,"shapeId")!.Value.GetInt32();var eff=new List<dynamic>();
        for(int i=1;i<=sq.Count;i++)if((int)sq[i].Shape.Id==shapeId)eff.Add(sq[i]);
        string? graphBuild=JsonExt.Str(d,"chartBuild");
        if(graphBuild!=null){
            // Every effect on the chart must be the required entrance effect, and having no
            // effects at all also fails.
            if(eff.Count==0||eff.Any(e=>(int)e.EffectType!=JsonExt.Get(d,"effect")!.Value.GetInt32()||(int)e.Exit!=0))return new(false,label,"グラフの全系列に指定の開始アニメーションを設定してください。");
            XNamespace p=OfficePackage.P,a=OfficePackage.A,c=(XNamespace)"http://schemas.openxmlformats.org/drawingml/2006/chart",r=(XNamespace)"http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            var slide=ctx.Xml.Part(ctx.SlidePart((int)s[0].SlideID));
            var groups=slide.Descendants(p+"bldGraphic").Where(e=>(int?)e.Attribute("spid")==shapeId).ToList();
            // Exactly one build entry may exist for the shape, and its chart build mode must equal
            // the spec string.
            if(groups.Count!=1||(string?)groups[0].Element(p+"bldSub")?.Element(a+"bldChart")?.Attribute("bld")!=graphBuild)return new(false,label,"グラフの再生単位を系列別にしてください。項目別・全体とは異なります。");
            var chartFrame=slide.Descendants(p+"graphicFrame").SingleOrDefault(e=>(int?)e.Element(p+"nvGraphicFramePr")?.Element(p+"cNvPr")?.Attribute("id")==shapeId);
            string? chartRid=(string?)chartFrame?.Descendants(c+"chart").SingleOrDefault()?.Attribute(r+"id");
            if(chartRid==null)return new(false,label,"指定されたグラフを確認してください。");
            var ser=ctx.Xml.Part(ctx.Xml.RelatedPart(ctx.SlidePart((int)s[0].SlideID),chartRid)).Descendants(c+"ser").Count();
            var steps=new List<(string? Step,int? Series)>();
            // Each preset timing node that targets the chart adds one (step, series) pair. A
            // target without a chart sub-element addresses the whole chart and fails, and so do
            // differing pairs within one node.
            foreach(var cTn in slide.Descendants(p+"cTn").Where(e=>e.Attribute("presetID")!=null)){var tg=cTn.Descendants(p+"spTgt").Where(e=>(int?)e.Attribute("spid")==shapeId).Select(e=>e.Element(p+"graphicEl")?.Element(a+"chart")).ToList();if(tg.Count==0)continue;if(tg.Any(e=>e==null))return new(false,label,"グラフ全体に別の効果を追加せず、系列別の効果を設定してください。");var kinds=tg.Select(e=>((string?)e!.Attribute("bldStep"),(int?)e!.Attribute("seriesIdx"))).Distinct().ToList();if(kinds.Count!=1)return new(false,label,"系列別のアニメーションを確認してください。");steps.Add(kinds[0]);}
            // A missing series index becomes -1, which never matches the range below. Sorting
            // means only coverage is checked, not playback order.
            var order=steps.Where(x=>x.Step=="series").Select(x=>x.Series??-1).OrderBy(i=>i);
            // With 3 series, steps must hold series 0, 1 and 2 once each plus at most one
            // gridLegend step, and their count must equal the number of effects found.
            bool complete=steps.Count==eff.Count&&steps.All(x=>x.Step is "series" or "gridLegend")&&steps.Count(x=>x.Step=="gridLegend")<=1&&order.SequenceEqual(Enumerable.Range(0,ser));
            return new(complete,label,"系列を飛ばしたり効果を追加したりせず、グラフの全系列を1回ずつ再生してください。");
        }
        if(eff.Count!=1)return new(false,label,"対象の画像・図形に、指定されたアニメーションを1つ設定してください。");
        var e0=eff[0];
        // The exit test applies even when no "effect" key is given, because && binds tighter than
        // ||.
        if(JsonExt.Get(d,"effect") is{} fxv&&(int)e0.EffectType!=fxv.GetInt32()||(int)e0.Exit!=0)return new(false,label,"アニメーションの種類を確認してください。開始・強調・終了・軌跡は異なります。");
        if(JsonExt.Get(d,"direction") is{} dirv&&(int)e0.EffectParameters.Direction!=dirv.GetInt32())return new(false,label,"アニメーションの方向（効果のオプション）を確認してください。");
        // Durations within 0.005 of the spec pass, since the value is compared after a float cast.
        if(JsonExt.Get(d,"duration") is{} dur&&Math.Abs((float)e0.Timing.Duration-dur.GetDouble())>0.005)return new(false,label,"アニメーションの継続時間を確認してください。");
        // Exactly one preset timing node may target the shape. A missing presetSubtype counts as
        // 0, and some attrName must equal the spec's attribute.
        if(JsonExt.Obj(d,"preset") is{} pr){var slide=ctx.Xml.Part(ctx.SlidePart((int)s[0].SlideID));var timings=slide.Descendants(OfficePackage.P+"cTn").Where(e=>e.Attribute("presetID")!=null&&e.Descendants(OfficePackage.P+"spTgt").Any(t=>(int?)t.Attribute("spid")==shapeId)).ToList();if(timings.Count!=1||((int?)timings[0].Attribute("presetID"))!=JsonExt.Get(pr,"id")!.Value.GetInt32()||(string?)timings[0].Attribute("presetClass")!=JsonExt.Str(pr,"class")||((int?)timings[0].Attribute("presetSubtype")??0)!=JsonExt.Get(pr,"subtype")!.Value.GetInt32()||!timings[0].Descendants(OfficePackage.P+"attrName").Any(e=>e.Value==JsonExt.Str(pr,"attribute")))return new(false,label,"3Dアニメーションの種類と回転方向を確認してください。");}
        if(JsonExt.Get(d,"trigger") is{} trv&&(int)e0.Timing.TriggerType!=trv.GetInt32())return new(false,label,"アニメーションの開始タイミングを確認してください。直前と同時・直前の後は異なります。");
        if(JsonExt.Get(d,"level") is{} lvv&&(int)e0.EffectInformation.BuildByLevelEffect!=lvv.GetInt32())return new(false,label,"グラフのアニメーションを再生する単位を確認してください。系列別・項目別・全体は異なります。");
        return new(true,label);
    }
}
