/*
 * Chooses which subject to open at start and after activation, from the visible subjects, a saved
 * choice and an owns predicate. A saved subject counts only while it is still in the list. The
 * user is asked to pick only when several subjects exist and neither a saved nor an owned one is
 * available.
 */
namespace NorraLio.Core;

/// <summary>
/// どの題目を最初に開くかの決め事。
/// </summary>
public static class SubjectChoice
{
    /// <summary>保存済みの題目が、いま見えている題目のどれかならそれを返す。無ければ null。</summary>
    public static string SavedMain(IReadOnlyList<string> subjects, string saved) =>
        saved is not null && subjects.Contains(saved) ? saved : null;

    /// <summary>
    /// With subjects [A, B, C], saved null and only B owned, this returns B. With nothing owned it
    /// returns A, and with an empty list it returns null.
    /// </summary>
    public static string Pick(IReadOnlyList<string> subjects, string saved, Func<string, bool> owns) =>
        SavedMain(subjects, saved) ?? subjects.FirstOrDefault(owns) ?? subjects.FirstOrDefault();

    /// <summary>題目が二つ以上あり、保存済みの題目も、持っている題目も無いときだけ最初に問う。</summary>
    public static bool NeedsFirstPick(IReadOnlyList<string> subjects, string saved, Func<string, bool> owns) =>
        subjects.Count > 1 && SavedMain(subjects, saved) is null && !subjects.Any(owns);

    /// <summary>最初に問う場面で、ヒントの題目が見えている題目にあればそれを返す。</summary>
    public static string FromDownloadHint(IReadOnlyList<string> subjects, string saved, Func<string, bool> owns, string hint) =>
        NeedsFirstPick(subjects, saved, owns) && hint is not null && subjects.Contains(hint) ? hint : null;

    /// <summary>題目が一つしか無いなら、ほかの題目は出さない。</summary>
    public static bool ShowsOtherSubjects(IReadOnlyList<string> subjects) => subjects.Count > 1;

    /// <summary>
    /// 有効化のあとに開く題目を決める。
    /// 新しく持った題目があればその中から、無ければ持っている題目の中から選ぶ。今の題目がその中にあれば今の題目のまま。
    /// </summary>
    public static string AfterActivation(
        IReadOnlyList<string> subjects, string current,
        IEnumerable<string> ownedBefore, Func<string, bool> owns)
    {
        var before = new HashSet<string>(ownedBefore);
        var gained = subjects.Where(s => owns(s) && !before.Contains(s)).ToList();
        // If activation added no new subject, the pool falls back to all owned subjects. An empty
        // pool makes the result null.
        var pool = gained.Count > 0 ? gained : subjects.Where(owns).ToList();
        return current is not null && pool.Contains(current) ? current : pool.FirstOrDefault();
    }
}
