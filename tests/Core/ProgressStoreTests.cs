using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>Practice progress and exam records, written as the practice panel writes them and read back as
/// the start and practice windows read them.</summary>
[Collection(UserFolders.Name)]
public class ProgressStoreTests
{
    [Fact]
    public void Keeps_state_history_exam_records_and_attempts_across_a_reload()
    {
        using var box = new Sandbox(user: true);
        var store = ProgressStore.Load("excel");
        var keep = store.KeepPath(new ProjectDef { Id = "p1", File = "book.xlsx" });
        File.WriteAllText(keep, "kept");
        store.Set("p1", new ProjectState { Snapshot = new HostSnapshot { Path = keep }, Done = { 1 }, Graded = { [2] = false } });
        store.LastProjectId = "p1";
        store.RecordOk("p1", new[] { 3, 1 });
        store.Save();
        store.RecordExam("m1", 0.8, true);
        store.RecordPassed("p2", 4);             // writes the history on its own
        store.SaveAttempt("m1", new ExamAttempt { ElapsedSeconds = 90, Projects = { new() { ProjectId = "p1", SelectedTaskNos = new() { 2 } } } });

        var again = ProgressStore.Load("excel");
        Assert.Equal("p1", again.LastProjectId);
        var state = again.Get("p1")!;
        Assert.Equal((keep, 1, false), (state.Snapshot!.Path, Assert.Single(state.Done), state.Graded[2]));
        Assert.Equal(new[] { 1, 3 }, again.EverOk("p1"));
        Assert.Equal(new[] { 4 }, again.EverOk("p2"));
        Assert.Equal((0.8, true), (again.Exam("m1")!.Rate, again.Exam("m1")!.Pass));
        var attempt = Assert.Single(again.Attempts("m1"));
        Assert.Equal((90, 2), (attempt.ElapsedSeconds, attempt.Projects[0].SelectedTaskNos![0]));
        Assert.False(ProgressStore.Load("word").HasAnyState);
    }

    [Fact]
    public void Reload_finds_a_moved_copy_and_drops_states_it_cannot_restore()
    {
        using var box = new Sandbox(user: true);
        var store = ProgressStore.Load("excel");
        string Gone(string name) => Path.Combine(box.Root, "gone", name);
        var moved = store.KeepPath(new ProjectDef { Id = "moved", File = "a.xlsx" });
        File.WriteAllText(moved, "kept");
        store.Set("moved", new ProjectState { Snapshot = new HostSnapshot { Path = Gone("moved.xlsx") } });
        store.Set("lost", new ProjectState { Snapshot = new HostSnapshot { Path = Gone("lost.xlsx") } });
        store.Set("bare", new ProjectState());
        store.Save();

        var again = ProgressStore.Load("excel");
        Assert.Equal(moved, again.Get("moved")?.Snapshot?.Path);
        Assert.Null(again.Get("lost"));
        Assert.Null(again.Get("bare"));
    }

    [Fact]
    public void Keeps_the_newest_twenty_attempts()
    {
        using var box = new Sandbox(user: true);
        var store = ProgressStore.Load("excel");
        for (var i = 1; i <= 21; i++) store.SaveAttempt("m1", new ExamAttempt { ElapsedSeconds = i });

        var kept = ProgressStore.Load("excel").Attempts("m1");
        Assert.Equal((20, 21, 2), (kept.Count, kept[0].ElapsedSeconds, kept[^1].ElapsedSeconds));
    }
}
