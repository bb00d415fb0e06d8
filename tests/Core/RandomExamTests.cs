using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>The random Word exam the start window adds to the catalog and each exam start draws.</summary>
public class RandomExamTests
{
    // Projects word-ex01..14 numbered 1..118, so that the plan's prerequisites (40 → 42 → 43,
    // 64 → 66, 68 → 69) each sit inside one project.
    static readonly int[] Sizes = { 8, 8, 8, 8, 12, 8, 8, 10, 8, 8, 8, 8, 8, 8 };

    static List<ProjectDef> Practice(Sandbox box, int skip = 0)
    {
        for (var i = 1; i <= Sizes.Length; i++)
            if (i != skip) box.Project($"word/ex{i:00}", $"word-ex{i:00}", Sizes[i - 1]);
        return ProjectCatalog.Load(box.Content);
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(14, 0)]    // a planned project missing: no random exam
    public void Catalog_offers_the_random_exam_only_when_every_planned_project_exists(int skip, int count)
    {
        using var box = new Sandbox();
        var exams = RandomExam.Catalog(Practice(box, skip)).ToList();
        Assert.Equal(count, exams.Count);
        Assert.All(exams, e => Assert.Equal(("word-random", "word", 35), (e.Id, e.Subject, e.TaskCount)));
    }

    [Fact]
    public void Draw_takes_five_per_chapter_with_their_prerequisites()
    {
        using var box = new Sandbox();
        var definition = RandomExam.Catalog(Practice(box)).Single();
        var prerequisite = new Dictionary<int, int> { [42] = 40, [43] = 42, [66] = 64, [69] = 68 };
        for (var seed = 0; seed < 40; seed++)
        {
            var drawn = RandomExam.Draw(definition, new Random(seed));
            var serials = drawn.Projects.SelectMany(p => p.Tasks).Select(t => t.Serial).ToList();
            Assert.Equal(35, serials.Distinct().Count());
            Assert.All(serials.Where(prerequisite.ContainsKey), s => Assert.Contains(prerequisite[s], serials));
            // chapters: ex01-02, ex03, ex04-05, ex06-07, ex08-09, ex10-12, ex13-14
            var chapter = drawn.Projects.GroupBy(p => int.Parse(p.Id[^2..]) switch { <= 2 => 1, 3 => 2, <= 5 => 3, <= 7 => 4, <= 9 => 5, <= 12 => 6, _ => 7 });
            Assert.All(chapter, c => Assert.Equal(5, c.Sum(p => p.Tasks.Count)));
        }
    }
}
