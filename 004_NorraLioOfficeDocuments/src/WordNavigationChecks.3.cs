using NorraLio.Core;
using static NorraLio.Office.Documents.WordGradingHelpers;

namespace NorraLio.Office.Documents;

internal static partial class WordNavigationChecks
{
    internal sealed partial class HyperlinkCheck : ICheck<WordGradeContext>
    {
        public HyperlinkCheck()
        {
            Id = "hyperlink";
            Name = "Hyperlink";
            Description = "Inserts a hyperlink to https://course-project.example";
            Points = 2.0;
            // FullCredit is false, and the check reports the URL and the display text as separate
            // results.
            FullCredit = false;

            Instruction = "Place the cursor at the end of the line below the two empty lines, insert a hyperlink " +
                          "that links to https://course-project.example and display the text \"course-project.example\" for the hyperlink.";
            Hint = "1. Place the cursor at the end of the last line (below the 2 empty lines).\n" +
                   "2. Select Insert > Hyperlink (or press Ctrl + K).\n" +
                   "3. Enter the URL 'https://course-project.example'.\n" +
                   "4. Under Display, type the visible text \"course-project.example\" (once).\n" +
                   "5. Select OK.";
        }

        public void Check(CheckResult result, WordGradeContext ctx)
        {
            var hyperlinks = ctx.Hyperlinks;

            // An empty collection is reported as a single error, since the loop below would
            // otherwise add nothing to the result.
            if (hyperlinks.Count == 0)
            {
                result.Error("No hyperlink found in document.");
                return;
            }

            const string expectedUrl    = "https://course-project.example";
            const string expectedDisplay = "course-project.example";

            foreach (var hl in hyperlinks)
            {
                string? hlUrl;
                // A COM failure reading the address leaves the URL null, which fails the match
                // below instead of throwing out of the check.
                try { hlUrl = hl.Range.Hyperlink.Address; }
                catch { hlUrl = null; }

                // The URL comparison ignores case, but the display-text comparison below is
                // ordinal and case-sensitive.
                if (string.Equals(hlUrl, expectedUrl, StringComparison.OrdinalIgnoreCase) == false)
                {
                    result.Error("A hyperlink was found, but the URL does not match the expected value.");
                    return;
                }
                else
                {
                    result.Ok("Hyperlink with the correct URL was found.");
                }

                // Strip hidden field chars from the displayed text
                string? rangeText;
                try
                {
                    // Field codes wrap the display text in the \x0013, \x0014 and \x0015 marker
                    // characters, so they are removed before comparing. A null Text becomes an
                    // empty string, which then fails the comparison.
                    rangeText = hl.Range.Text?.Replace("\x0013", "")
                                              .Replace("\x0014", "")
                                              .Replace("\x0015", "")
                                              .Trim() ?? string.Empty;
                }
                catch { rangeText = null; }

                if (rangeText == expectedDisplay)
                {
                    result.Ok("Hyperlink displays the correct text.");
                }
                else
                {
                    result.Error("A hyperlink was found, but the displayed text does not match the expected text.");
                    return;
                }

                // Only the first hyperlink is graded; any later hyperlinks are never examined,
                // whatever they contain.
                return;   // first hyperlink checked
            }
        }
    }
}
