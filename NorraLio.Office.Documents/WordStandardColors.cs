namespace NorraLio.Office.Documents;

// MS Word 規定色。Microsoft 365 版では赤 (255,0,0) が (238,0,0) として返る。
static class WordStandardColors
{
    const int Red = 255, RedM365 = 238;
    /// <summary>
    /// Only red has an alternate value; every other expected colour must match exactly.
    /// </summary>
    public static bool Same(int actual, int expected) => actual == expected || (expected == Red && actual == RedM365);
}
