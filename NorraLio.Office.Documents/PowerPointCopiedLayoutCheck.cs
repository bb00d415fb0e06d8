/*
 * Grades a copied slide layout against a baseline package opened from the project's file path. Run
 * finds layouts by their cSld name, compares the source layout strictly and the named copy with
 * date-placeholder bold ignored, then queries the copy's shapes to confirm the bold. Canonical
 * reduces a layout to a string without names, ids, revision markers, cached date text or empty
 * formatting elements, so only real shape, placement and format differences remain.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>Original layout stays unchanged; the copied layout exists, matches the original apart from date bolding, and bolds the whole date placeholder.</summary>
internal sealed class PowerPointCopiedLayoutCheck : ICheck<PowerPointGradeContext>
{
    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        CheckResult Fail(string reason) => new(false, label, reason);
        // The baseline is reopened from the project file, so the source layout in the graded
        // package can be compared against its unedited state.
        XElement original = Layout(OfficePackage.Open(ctx.Project.FilePath), d.Str("source"));
        XElement source = Layout(ctx.Xml, d.Str("source"));
        XElement target = Layout(ctx.Xml, d.Str("name"));
        // A baseline without the source layout is a data problem, so it throws instead of
        // returning a failed result.
        if (original == null) throw new InvalidDataException("元教材のレイアウトがありません。");
        if (source == null || target == null) return Fail("元のレイアウトを残し、指定の名前のレイアウトを新しく作成してください。");
        if (Canonical(original, false) != Canonical(source, false)) return Fail("複製元のレイアウトは変更しないでください。");
        // Both sides are canonicalized with date bold ignored, so bold added only in a dt
        // placeholder passes while any other difference fails.
        if (Canonical(original, true) != Canonical(target, true)) return Fail("元と同じ図形・配置・書式を保ち、日付だけを太字にしてください。");
        var dates = ctx.Shapes(JsonSerializer.SerializeToElement(new { scope = "layout", layout = d.Str("name"), placeholder = 16 }));
        // Exactly one shape must match the selector, and its whole text range must report Bold as
        // -1; any other value fails.
        if (dates.Count != 1 || (int)dates[0].TextFrame.TextRange.Font.Bold != -1) return Fail("新しいレイアウトの日付プレースホルダー全体を太字にしてください。");
        return new CheckResult(true, label);
    }
    internal static XElement Layout(OfficePackage package, string name)
    {
        // Two layouts with the same name give null, as does no match, which Run reports as a
        // failure.
        var matches = package.Names.Where(n => n.StartsWith("ppt/slideLayouts/slideLayout", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal))
            .Select(n => package.Part(n).Root)
            .Where(e => (string)e.Element(OfficePackage.P + "cSld")?.Attribute("name") == name)
            .ToList();
        return matches.Count == 1 ? matches[0] : null;
    }
    internal static string Canonical(XElement element, bool ignoreDateBold)
    {
        // The copy constructor deep-copies, so the removals below leave the package's own tree
        // untouched.
        XElement c = new(element); XNamespace p = OfficePackage.P, a = OfficePackage.A;
        c.Attribute("matchingName")?.Remove();
        c.Element(p + "cSld")?.Attribute("name")?.Remove();
        foreach (var n in c.Descendants().Where(e => e.Name.LocalName is "creationId" or "modId").ToList()) n.Remove();
        foreach (var n in c.Descendants(p + "cNvPr")) { n.Attribute("id")?.Remove(); n.Attribute("name")?.Remove(); }
        foreach (var f in c.Descendants(a + "fld"))
        {
            f.Attribute("id")?.Remove();
            // Cached text inside datetime fields is dropped so only the field itself and its
            // formatting are compared.
            if (((string)f.Attribute("type"))?.StartsWith("datetime", StringComparison.Ordinal) == true) f.Elements(a + "t").Remove();
        }
        // ToList materializes the matches first, because removing attributes while enumerating the
        // live tree would break the query.
        foreach (var x in c.DescendantsAndSelf().SelectMany(e => e.Attributes()).Where(v => v.IsNamespaceDeclaration || v.Name.LocalName is "dirty" or "smtClean").ToList()) x.Remove();
        // Every b attribute under a dt placeholder is removed, whatever its value.
        if (ignoreDateBold) foreach (var sp in c.Descendants(p + "sp").Where(e => (string)e.Element(p + "nvSpPr")?.Element(p + "nvPr")?.Element(p + "ph")?.Attribute("type") == "dt")) sp.Descendants().Attributes("b").Remove();
        // Runs in reverse so children are removed before their parents are tested, letting emptied
        // parents go too. Only ext entries of an extLst go; a:ext in a:xfrm holds the size.
        foreach (var e in c.Descendants().Reverse().ToList()) if (!e.HasElements && String.IsNullOrEmpty(e.Value) && (e.Name.LocalName == "extLst" || e.Name.LocalName == "ext" && e.Parent?.Name.LocalName == "extLst" || !e.HasAttributes && (e.Name.LocalName is "rPr" or "defRPr" or "endParaRPr" or "pPr" || e.Name.Namespace == a && Regex.IsMatch(e.Name.LocalName, "^lvl[1-9]pPr$")))) e.Remove();
        // With attributes sorted and formatting disabled, layouts differing only in attribute
        // order serialize to the same string.
        return SortAttributes(c).ToString(SaveOptions.DisableFormatting);
    }
    // Sort element attributes so their order does not affect the comparison.
    internal static XElement SortAttributes(XElement node) => new(node.Name,
        node.Attributes().OrderBy(v => v.Name.ToString()).Select(v => new XAttribute(v)),
        node.Nodes().Select(n => n is XElement e ? SortAttributes(e) : n is XText t ? new XText(t.Value) : n));
}
