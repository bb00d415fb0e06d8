/*
 * Grades Word graphics against JSON criteria. Each check resolves "target" through the grading
 * context and requires exactly one match. The general check then defers to the shared property
 * comparison; the SmartArt check first compares node text, levels and bevel. Failures carry a
 * Japanese feedback message.
 */
using System.Linq;
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents
{
    internal static class WordGraphicChecks
    {
        // 図形の書式設定
        internal sealed class PropertiesCheck : ICheck<WordGradeContext>
        {
            public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
            {
                var graph = ctx.Graphics(d.Obj("target").Value);
                // Zero or several matches both fail, so an ambiguous target is never graded.
                if (graph.Count != 1) return new CheckResult(false, label, "指定の図・図形を確認してください。");
                return WordChecks.Properties(graph[0], d, label);
            }
        }

        // SmartArt
        internal sealed class SmartArtCheck : ICheck<WordGradeContext>
        {
            public CheckResult Run(WordGradeContext ctx, JsonElement d, string label)
            {
                var graph = ctx.Graphics(d.Obj("target").Value);
                // The || short-circuits, so graph[0] is read only when exactly one graphic
                // matched; a HasSmartArt value of zero fails the check.
                if (graph.Count != 1 || (int)((dynamic)graph[0]).HasSmartArt == 0) return new CheckResult(false, label, "指定のSmartArtを確認してください。");

                var smart = ((dynamic)graph[0]).SmartArt;
                if (d.Get("nodes") is { } arr)
                {
                    var req = arr.EnumerateArray().ToList();
                    // The node count must match exactly, so extra or missing nodes fail before
                    // order and level are compared.
                    if ((int)smart.AllNodes.Count != req.Count) return new CheckResult(false, label, "SmartArtの項目の数を確認してください。");
                    // AllNodes is indexed from 1, so JSON entry i is compared with node i+1; the
                    // first entry checks AllNodes[1].
                    for (int i = 0; i < req.Count; i++)
                        if ((string)smart.AllNodes[i + 1].TextFrame2.TextRange.Text != req[i].Str("text") ||
                            (int)smart.AllNodes[i + 1].Level != req[i].Get("level").Value.GetInt32())
                            return new CheckResult(false, label, "SmartArtの項目の順序と階層を確認してください。");
                }

                if (d.Get("nodeBevel") is { } bv)
                {
                    // Every shape of every node must carry the requested bevel type, and one
                    // mismatch fails the whole check.
                    for (int node = 1; node <= (int)smart.AllNodes.Count; node++)
                    {
                        var shapes = smart.AllNodes[node].Shapes;
                        for (int n = 1; n <= (int)shapes.Count; n++)
                        {
                            if ((int)shapes[n].ThreeD.BevelTopType != bv.GetInt32())
                                return new CheckResult(false, label, "SmartArt全体に面取りを設定してください。");
                        }
                    }
                }

                // Without "properties", passing the node and bevel checks is enough.
                if (d.Obj("properties") is not { }) return new CheckResult(true, label, null);
                return WordChecks.Properties(smart, d, label);
            }
        }
    }
}
