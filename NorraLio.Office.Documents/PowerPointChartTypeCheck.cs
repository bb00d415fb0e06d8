/*
 * Grades a PowerPoint task in which exactly one chart's type must change while everything else
 * stays as it was. Run checks the target shape and its chart type, then reads the graphic frame
 * and chart XML from both the original project file and the current package. It compares them in
 * three stages: the frame, the chart with the source normalised to clustered grouping, and the
 * embedded workbook's cells. The first mismatch returns its own failure message.
 */
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointChartTypeCheck : ICheck<PowerPointGradeContext>
{
    private static readonly XNamespace C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        // Captures label, so every failure carries the same label.
        CheckResult Fail(string message) => new(false, label, message);
        var shapes = ctx.Shapes(d.Obj("target")!.Value);
        // Zero or several matching shapes fail here, as does a single shape without a chart.
        if (shapes.Count != 1 || (int)shapes[0].HasChart == 0)
            return Fail("元のグラフの種類を変更してください。");
        // Requires chart type 51 before any XML comparison runs.
        if ((int)shapes[0].Chart.ChartType != 51)
            return Fail("グラフ全体を集合縦棒に変更してください。");
        var slideId = d.Obj("target")!.Value.Get("slideId")!.Value.GetInt32();
        var shapeId = d.Obj("target")!.Value.Get("shapeId")!.Value.GetInt32();

        // Opens the original file so that it can be compared with the edited package in ctx.Xml.
        var source = OfficePackage.Open(ctx.Project.FilePath);
        var sourceShape = PowerPointChartTypeCheck.Read(source, PowerPointDuplicateSlideCheck.SlidePart(source, slideId), shapeId);
        var actualShape = PowerPointChartTypeCheck.Read(ctx.Xml, ctx.SlidePart(slideId), shapeId);
        // Read has already set the chart's r:id to $CHART, so a different relationship id alone
        // does not fail this step.
        if (PowerPointCopiedLayoutCheck.Canonical(sourceShape.Graphic, false) != PowerPointCopiedLayoutCheck.Canonical(actualShape.Graphic, false))
            return Fail("グラフの大きさ・位置・外枠などは変更しないでください。");

        // Only the source is normalised. For example, a source with stacked grouping and overlap
        // 100 becomes clustered with no overlap. An actual chart with overlap val="0" loses that
        // element too, so the two still match.
        if (PowerPointChartTypeCheck.Describe(sourceShape.Chart, true) != PowerPointChartTypeCheck.Describe(actualShape.Chart, false))
            return Fail("種類だけを変更し、元の系列・値・タイトル・凡例・書式などを保ってください。");
        var beforeData = PowerPointChartTypeCheck.WorkbookData(source, sourceShape.ChartPart, sourceShape.Chart);
        var afterData = PowerPointChartTypeCheck.WorkbookData(ctx.Xml, actualShape.ChartPart, actualShape.Chart);
        if (beforeData != afterData)
            return Fail("グラフの元データや参照先は変更しないでください。");
        return new CheckResult(true, label, null);
    }

    /// <summary>
    /// Finds the graphicFrame whose cNvPr id equals shapeId. Single throws if there are none or
    /// several, and it returns copies so the package XML is left unchanged.
    /// </summary>
    internal static (XElement Graphic, XElement Chart, string ChartPart) Read(OfficePackage package, string slidePart, int shapeId)
    {
        var graphic = new XElement(package.Part(slidePart).Descendants(OfficePackage.P + "graphicFrame").Single(e => (int)e.Descendants(OfficePackage.P + "cNvPr").Single().Attribute("id")! == shapeId));
        var chart = graphic.Descendants(C + "chart").Single();
        var chartPart = package.RelatedPart(slidePart, (string?)chart.Attribute(R + "id"));
        chart.SetAttributeValue(R + "id", "$CHART");
        return (graphic, new XElement(package.Part(chartPart).Root!), chartPart);
    }
    internal static string Describe(XElement chart, bool changeType)
    {
        var analysis = new XElement(chart);
        if (changeType)
        {
            // Single throws unless the source chart has exactly one barChart.
            var bar = analysis.Descendants(C + "barChart").Single();
            bar.Element(C + "grouping")!.SetAttributeValue("val", "clustered");
            bar.Element(C + "overlap")?.Remove();
        }
        foreach (var overlap in analysis.Descendants(C + "overlap").Where(e => (string?)e.Attribute("val") == "0").ToList()) overlap.Remove();
        // Masks the workbook relationship id so that renumbered ids compare equal.
        foreach (var id in analysis.Descendants(C + "externalData").Attributes(R + "id")) id.Value = "$WORKBOOK";
        return PowerPointCopiedLayoutCheck.Canonical(analysis, false);
    }
    private static string WorkbookData(OfficePackage package, string chartPart, XElement chart)
    {
        var id = (string?)chart.Element(C + "externalData")!.Attribute(R + "id");
        var wb = OfficePackage.Open(package.BinaryPart(package.RelatedPart(chartPart, id)));
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Joins each shared-string item's text runs. If the part is absent, the array is empty.
        var strings = wb.Part("xl/sharedStrings.xml")?.Root?.Elements(s + "si").Select(e => string.Concat(e.Descendants(s + "t").Select(t => t.Value))).ToArray() ?? [];
        var rows = new List<object>();
        foreach (var sheet in wb.Part("xl/workbook.xml").Descendants(s + "sheet"))
        foreach (var cell in wb.Part(wb.RelatedPart("xl/workbook.xml", (string)sheet.Attribute(R + "id")!)).Descendants(s + "c"))
        {
            // A cell without t is treated as numeric.
            var type = (string?)cell.Attribute("t") ?? "n";
            var value = cell.Element(s + "v")?.Value ?? "";
            if (type == "s") value = strings[int.Parse(value)];
            // Inline strings are relabelled "s", so the same text stored inline or shared compares
            // equal.
            if (type == "inlineStr") { value = string.Concat(cell.Descendants(s + "t").Select(t => t.Value)); type = "s"; }
            rows.Add(new { sheet = (string?)sheet.Attribute("name"), reference = (string?)cell.Attribute("r"), type, value, formula = cell.Element(s + "f")?.Value });
        }
        // Compares the JSON text, so sheet and cell order matter.
        return JsonSerializer.Serialize(rows);
    }
}
