using System.Text.Json;
using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>Exam scoring as the result window shows it and the exam record keeps it.</summary>
public class ExamResultTests
{
    [Fact]
    public void Count_leaves_self_scored_tasks_out_and_counts_unanswered_projects_wrong()
    {
        var a = Make.Project("a", 3);
        var b = Make.Project("b", 2);
        var score = ExamResult.Count(new[] { (a, Make.Results(a, "oxm")), (b, (IReadOnlyList<TaskResult>?)null) });
        Assert.Equal(new ExamResult.Score(1, 4, 1, 0.25), score);
    }

    [Fact]
    public void Attempt_round_trip_restores_the_drawn_tasks_and_their_results()
    {
        var a = Make.Project("a", 3);
        var b = Make.Project("b", 2);
        var exam = new ExamDef { Id = "m1", Subject = "excel", Projects = { a, b } };
        var drawn = a.WithTasks(new[] { a.Tasks[0], a.Tasks[2] });
        var groups = new[] { (drawn, Make.Results(drawn, "ox")), (b, (IReadOnlyList<TaskResult>?)null) };

        var attempt = ExamResult.ToAttempt(groups, 0.7, TimeSpan.FromSeconds(95.6));
        var stored = JsonSerializer.Deserialize<ExamAttempt>(JsonSerializer.Serialize(attempt))!;
        var back = ExamResult.FromAttempt(exam, stored);

        Assert.Equal((0.25, false, 95), (stored.Rate, stored.Pass, stored.ElapsedSeconds));
        Assert.Equal(new[] { "a:1o,3x", "b:-" }, back.Select(g =>
            g.Project.Id + ":" + (g.Results is null ? "-" : string.Join(",", g.Results.Select(r => $"{r.Task.No}{(r.Ok ? 'o' : 'x')}")))));
        Assert.Equal(ExamResult.Count(groups), ExamResult.Count(back));
    }

    [Theory]
    [InlineData("oooooooxxx", 0.7, true)]
    [InlineData("ooooooxxxx", 0.7, false)]
    public void Passes_at_or_above_the_pass_rate(string marks, double passRate, bool pass)
    {
        var p = Make.Project("a", marks.Length);
        Assert.Equal(pass, ExamResult.ToAttempt(new[] { (p, (IReadOnlyList<TaskResult>?)Make.Results(p, marks)) }, passRate, TimeSpan.Zero).Pass);
    }
}
