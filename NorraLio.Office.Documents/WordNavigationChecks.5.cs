using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal static partial class WordNavigationChecks
{
    internal sealed partial class PageNumberCheck : ICheck<WordGradeContext>
    {
    }
}
