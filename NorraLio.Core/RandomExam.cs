/*
 * Builds random mock exams for two subjects and draws one sitting at a time. Catalog narrows each
 * subject's practice projects to eligible tasks, checks the fixed plan against that pool with
 * Validate, and yields an exam that carries the pool and the plan. Draw shuffles the chapter
 * order, splits the question count into per-chapter quotas, and fills each quota from shuffled
 * projects. SelectTasks picks the tasks and keeps each one together with its prerequisite chain.
 * Tasks are identified throughout by the per-subject Serial that ProjectCatalog.Load assigns.
 */
using System.IO;

namespace NorraLio.Core;

/// <summary>
/// ランダム模試の出題規則。章ごとにほぼ等数を引き、前提問題は同じ題材からまとめて出す。
/// </summary>
public static class RandomExam
{
    /// <summary>
    /// Runs lazily, so Validate's exceptions surface only when the result is enumerated.
    /// </summary>
    public static IEnumerable<ExamDef> Catalog(IEnumerable<ProjectDef> practice)
    {
        var all = practice.ToList();
        foreach (var (subject, title, plan) in new[]
        {
            ("word", "Word 模擬試験（ランダム）", Word),
            ("word-expert", "Word エキスパート 模擬試験（ランダム）", Expert),
        })
        {
            // Content ids carry the subject prefix; for example, chapter entry ex03 matches
            // project word-ex03.
            var ids = plan.Chapters.SelectMany(c => c).Select(id => subject + "-" + id).ToHashSet();
            // An eligible task has a Serial from 1 to LastSerial and at least one check, is not
            // manual-only, and is not in Excluded.
            var pool = all.Where(p => p.Subject == subject && ids.Contains(p.Id))
                          .Select(p => p.WithTasks(p.Tasks.Where(t => t.Serial > 0 && t.Serial <= plan.LastSerial
                                  && t.Checks.Count > 0 && !t.IsManual && plan.Excluded?.Contains(t.Serial) != true)))
                          .ToList();
            // The subject is left out without error unless the pool has as many projects as listed
            // ids and every one of them keeps at least one eligible task.
            if (pool.Count != ids.Count || pool.Any(p => p.Tasks.Count == 0))
            {
                continue;
            }
            Validate(pool, plan);
            yield return new ExamDef
            {
                Id = subject + "-random",
                Title = title,
                Subject = subject,
                Minutes = 50,
                PassRate = 0.7,
                Projects = pool,
                RandomPlan = plan,
            };
        }
    }

    private const int wordQuestions = 35, wordLastSerial = 119;
    private static readonly string[][] wordChapters =
    {
        new[] { "ex01", "ex02" }, new[] { "ex03" }, new[] { "ex04", "ex05" }, new[] { "ex06", "ex07" },
        new[] { "ex08", "ex09" }, new[] { "ex10", "ex11", "ex12" }, new[] { "ex13", "ex14" },
    };
    /// <summary>
    /// Keys are task Serials, mapped to the Serials that must be drawn with them; chains such as
    /// 43→42→40 are followed transitively by SelectTasks.
    /// </summary>
    private static readonly Dictionary<int, int[]> wordPrerequisites = new() { [42] = new[] { 40 }, [43] = new[] { 42 }, [66] = new[] { 64 }, [69] = new[] { 68 } };
    private static readonly RandomExamPlan Word = new(wordQuestions, wordLastSerial, wordChapters,
        wordPrerequisites);

    private const int expertQuestions = 25, expertLastSerial = 67;
    private static readonly string[][] expertChapters =
    {
        new[] { "ex01" }, new[] { "ex02" }, new[] { "ex03" }, new[] { "ex04", "ex05" },
        new[] { "ex06" }, new[] { "ex07" },
    };
    private static readonly Dictionary<int, int[]> expertPrerequisites = new()
    {
        [27] = new[] { 26 }, [28] = new[] { 27 }, [34] = new[] { 33 }, [36] = new[] { 35 },
        [37] = new[] { 36 }, [39] = new[] { 38 }, [40] = new[] { 39 }, [44] = new[] { 43 },
        [51] = new[] { 49 }, [52] = new[] { 49 }, [53] = new[] { 52 }, [67] = new[] { 64 },
    };
    /// <summary>
    /// Serial 50 is kept out of the pool through the Excluded set.
    /// </summary>
    private static readonly RandomExamPlan Expert = new(expertQuestions, expertLastSerial, expertChapters,
        expertPrerequisites, new HashSet<int> { 50 });

    private static void Validate(IReadOnlyList<ProjectDef> pool, RandomExamPlan plan)
    {
        foreach (var (serial, required) in plan.Prerequisites)
        {
            // Each key Serial must be found in exactly one pool project; SingleOrDefault also
            // throws if two projects hold it.
            var project = pool.SingleOrDefault(p => p.Tasks.Any(t => t.Serial == serial))
                ?? throw new InvalidDataException($"ランダム模試の問{serial}の前提問題を確認してください。");
            // Prerequisites must have a lower Serial and be in the same project, because
            // SelectTasks draws within one project; the lower-Serial rule also keeps Closure's
            // recursion finite.
            if (required.Any(n => n >= serial || !project.Tasks.Any(t => t.Serial == n)))
            {
                throw new InvalidDataException($"ランダム模試の問{serial}の前提問題を確認してください。");
            }
        }
        // Example: Word has 35 questions over 7 chapters, so max is 5; Expert has 25 over 6, so
        // ceil(4.17) gives 5.
        var max = (int)Math.Ceiling(plan.QuestionCount / (double)plan.Chapters.Count);
        // Strips the subject and its hyphen from the Id so it can be compared with the plan's bare
        // chapter ids.
        if (plan.Chapters.Any(c => pool.Where(p => c.Contains(p.Id[(p.Subject.Length + 1)..]))
                                       .Sum(p => p.Tasks.Count) < max))
        {
            throw new InvalidDataException("ランダム模試の章ごとの問題数が不足しています。");
        }
    }

    /// <summary>章の抽選と、指定数になるまでの前提問題の補充を行う。</summary>
    public static ExamDef Draw(ExamDef definition, Random? random = null)
    {
        var plan = definition.RandomPlan;
        if (plan is null)
        {
            // Exams without a plan are returned unchanged.
            return definition;
        }
        random ??= Random.Shared;
        var order = Enumerable.Range(0, plan.Chapters.Count).ToArray();
        random.Shuffle(order);

        var selected = new List<ProjectDef>();
        for (var chapterIndex = 0; chapterIndex < order.Length; chapterIndex++)
        {
            var ids = plan.Chapters[order[chapterIndex]].Select(id => definition.Subject + "-" + id).ToHashSet();
            // Example: 25 questions over 6 chapters gives a base of 4 with remainder 1, so
            // whichever chapter was shuffled first takes 5 and the others take 4; the quotas sum
            // to QuestionCount.
            var quota = plan.QuestionCount / order.Length + (chapterIndex < plan.QuestionCount % order.Length ? 1 : 0);
            var projects = definition.Projects.Where(p => ids.Contains(p.Id)).ToArray();
            random.Shuffle(projects);
            foreach (var project in projects)
            {
                // A project gives at most all of its tasks, and the rest of the quota moves on to
                // the next shuffled project.
                var take = Math.Min(quota, project.Tasks.Count);
                selected.Add(project.WithTasks(SelectTasks(project, take, plan, random)));
                quota -= take;
                if (quota == 0)
                {
                    break;
                }
            }
            if (quota != 0)
            {
                throw new InvalidDataException("ランダム模試の問題数が不足しています。");
            }
        }
        var ordered = selected.ToArray();
        // Shuffling mixes chapters within the sitting; inside each project, SelectTasks keeps the
        // file order of the tasks.
        random.Shuffle(ordered);
        // A new ExamDef is returned, and definition itself is not modified here.
        return new ExamDef
        {
            Id = definition.Id,
            Title = definition.Title,
            Subject = definition.Subject,
            Minutes = definition.Minutes,
            PassRate = definition.PassRate,
            RandomPlan = plan,
            Projects = ordered.ToList(),
        };
    }

    private static IEnumerable<TaskDef> SelectTasks(ProjectDef project, int count, RandomExamPlan plan, Random random)
    {
        // Returns a Serial together with all of its prerequisites, followed recursively.
        HashSet<int> Closure(int serial)
        {
            var set = new HashSet<int> { serial };
            if (plan.Prerequisites.TryGetValue(serial, out var required))
            {
                foreach (var n in required)
                {
                    set.UnionWith(Closure(n));
                }
            }
            return set;
        }

        var selected = new HashSet<int>();
        // One unit per task; for example, Word task 43 yields {43, 42, 40}.
        var unitsByTask = project.Tasks.Select(t => Closure(t.Serial)).ToArray();
        while (selected.Count < count)
        {
            // Each round removes the Serials already chosen, keeps units that still add something
            // and fit the slots left, and adds one of them at random. For example, with 2 slots
            // left and nothing chosen, {43, 42, 40} is skipped but a lone task fits.
            var usable = unitsByTask.Select(unit => unit.Except(selected).ToArray())
                .Where(unit => unit.Length != 0 && unit.Length <= count - selected.Count)
                .ToArray();
            if (usable.Length == 0)
            {
                // Reached when only oversized units remain, for example when one slot is left and
                // every remaining task brings an unchosen prerequisite.
                throw new InvalidDataException("前提問題を含めて指定の問題数にできません。");
            }
            selected.UnionWith(usable[random.Next(usable.Length)]);
        }
        // Load numbers Serials in list order, so prerequisites, which have lower Serials, come
        // before the tasks that need them.
        return project.Tasks.Where(t => selected.Contains(t.Serial));
    }
}

/// <summary>
/// Chapters hold bare project ids without the subject prefix; Excluded, when given, removes those
/// Serials from the pool.
/// </summary>
public sealed record RandomExamPlan(int QuestionCount, int LastSerial, IReadOnlyList<string[]> Chapters,
    IReadOnlyDictionary<int, int[]> Prerequisites, IReadOnlySet<int>? Excluded = null);
