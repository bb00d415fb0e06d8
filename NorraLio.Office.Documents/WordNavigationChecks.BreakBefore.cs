/*
 * Finds the one body paragraph whose text starts with the given prefix, and checks for exactly one
 * manual break of the requested kind before it. The break may sit in the heading ahead of its
 * first text, or alone in an empty paragraph just before it. Zero or several matching paragraphs
 * fail.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal static partial class WordNavigationChecks {
    internal sealed class BreakBeforeCheck : ICheck<WordGradeContext> {
        public CheckResult Run(WordGradeContext ctx, JsonElement def, string label) {
            var w = OfficePackage.W;
            var paragraphs = ctx.Xml.Part("word/document.xml").Root.Element(w + "body")
                .Elements(w + "p").ToList();
            var matches = paragraphs.Where(p => string.Concat(p.Descendants(w + "t")
                .Select(t => t.Value)).StartsWith(def.Str("text"), StringComparison.Ordinal)).ToList();
            if (matches.Count != 1) return new(false, label, "区切りを挿入する見出しを確認してください。");
            var kind = def.Str("kind") ?? "page";
            // Breaks without a type attribute never match, so plain line breaks don't count.
            bool PageBreak(XElement e) => e.Name == w + "br" && (string?)e.Attribute(w + "type") == kind;
            bool directInline(XElement e) => e.Name != w + "t";
            var heading = matches[0];
            // TakeWhile stops at the first w:t, so any break that comes after text is ignored.
            var direct = heading.Descendants().TakeWhile(directInline).ToList();
            var ok = direct.Count(PageBreak) == 1;
            // The fallback skips any preceding paragraph that holds sectPr.
            if (!ok && heading.PreviousNode is XElement prev && prev.Name == w + "p"
                && !prev.Descendants(w + "sectPr").Any()
                && !prev.Descendants(w + "t").Any(t => t.Value.Length > 0))
                ok = prev.Descendants().Count(PageBreak) == 1;
            return new(ok, label, ok ? null : "指定した見出しの直前に、手動の改ページを挿入してください。");
        }
    }
}
