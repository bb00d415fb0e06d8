using NorraLio.Core;
using NorraLio.Core.Ooxml;

namespace NorraLio.Office.Documents;

internal static partial class WordNavigationChecks
{
    internal sealed partial class PageNumberCheck : ICheck<WordGradeContext>
    {
    }
}
