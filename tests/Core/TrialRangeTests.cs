using System.Text.Json;
using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>The trial's open tasks, from content/trial.json or the server's assignment.</summary>
[Collection(UserFolders.Name)]
public class TrialRangeTests
{
    /// <param name="assigned">the server's range for excel, saved as the start ping saves it</param>
    /// <param name="playable">per project the open serials, "-" when locked</param>
    [Theory]
    [InlineData(null, "1,2,3 5 -")]
    [InlineData("8-7", "- - 7,8")]
    [InlineData("", "1,2,3 5 -")]     // an empty assignment leaves trial.json in force
    public void Playable_cuts_a_project_to_its_open_tasks_or_locks_it(string? assigned, string playable)
    {
        using var box = new Sandbox(user: true);
        box.Project("excel/p1", "p1", 3);
        box.Project("excel/p2", "p2", 3);
        box.Project("excel/p3", "p3", 2);
        box.Write("trial.json", """{ "excel": "1-3, 5", "word": "1-9" }""");
        if (assigned != null)
            TrialConfig.Save(JsonDocument.Parse($$"""{ "excel": { "test": 1, "range": "{{assigned}}" } }""").RootElement);

        var trial = TrialRange.Load(box.Content);
        var projects = ProjectCatalog.Load(box.Content);
        var cut = projects.Select(trial.Playable).ToList();
        Assert.Equal(playable, string.Join(" ", cut.Select(p => p is null ? "-" : string.Join(",", p.Tasks.Select(t => t.Serial)))));
        Assert.Equal(new[] { 3, 3, 2 }, projects.Select(p => p.Tasks.Count));     // the originals stay whole
        Assert.All(cut.Where(p => p != null && p.Tasks.Count == 3), p => Assert.Contains(p, projects));
    }
}
