/*
 * Builds throwaway content and user folders with Sandbox and checks what the start window reads
 * from them: the practice and exam catalog, which subjects subjects.json shows and in what order,
 * and whether Edition treats a subject as trial. The edition test changes the shared
 * License.Current in memory and clears it in finally. The class sits in the UserFolders
 * collection, so xUnit does not run it in parallel with other tests of that collection.
 */
using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>The start window's data: practice projects, exams, shown subjects and the edition.</summary>
[Collection(UserFolders.Name)]
public class SubjectMenuTests
{
    [Fact]
    public void Catalog_numbers_practice_per_subject_and_keeps_exam_projects_apart()
    {
        using var box = new Sandbox();
        // Serials run on across a subject's projects: x1 takes 1-2 and x2 continues with 3-5,
        // while word's w1 starts again at 1. Position counts only within one project, so x2's
        // tasks are 1, 2 and 3.
        box.Project("excel/basics", "x1", 2);
        box.Project("excel/exam1b", "x2", 3);      // named like the exam folder, still practice
        box.Project("excel/exam1/e1", "e1", 2);
        // Only listed projects that exist are kept, so m1 keeps e1 and drops gone. m2, left with
        // no project, is expected to yield no exam at all, which Assert.Single checks.
        box.Write("excel/exam1/exam.json", """{"id":"m1","projects":["e1","gone"]}""");
        box.Write("excel/exam2/exam.json", """{"id":"m2","projects":["gone"]}""");
        box.Project("word/w1", "w1", 1);

        var practice = ProjectCatalog.Load(box.Content);
        Assert.Equal(new[] { "excel x1 #1 1-2", "excel x2 #2 3-5", "word w1 #1 1-1" },
            practice.Select(p => $"{p.Subject} {p.Id} #{p.Number} {p.Tasks[0].Serial}-{p.Tasks[^1].Serial}"));
        Assert.Equal(new[] { 1, 2, 3 }, practice[1].Tasks.Select(t => t.Position));
        var exam = Assert.Single(ProjectCatalog.LoadExams(box.Content));
        Assert.Equal(("m1", "excel"), (exam.Id, exam.Subject));
        Assert.Equal(new[] { "e1" }, exam.Projects.Select(p => p.Id));
        Assert.Equal(2, exam.TaskCount);
    }

    [Fact]
    public void Subject_settings_pick_shown_ordered_and_preparing_subjects()
    {
        using var box = new Sandbox(user: true);
        box.Write("subjects.json", """
            { "show": ["word", "excel", "ppt"], "devShow": ["lab"], "preparing": ["ppt", "access"],
              "productUrls": { "Word": " https://x.test/w " } }
            """);
        // show both filters and orders. lab is only in devShow and other is absent from show, so
        // neither is shown. preparing keeps file order, and the product URL key Word is matched to
        // word with its spaces trimmed.
        var shown = new[] { "excel", "lab", "ppt", "word", "other" }.Where(s => SubjectSettings.IsShown(box.Content, s));
        Assert.Equal(new[] { "word", "excel" }, shown.OrderBy(s => SubjectSettings.OrderOf(box.Content, s)));
        Assert.Equal(new[] { "ppt", "access" }, SubjectSettings.PreparingSubjects(box.Content));
        Assert.Equal("https://x.test/w", SubjectSettings.ProductUrlFor(box.Content, "word"));

        // Without a show list every subject is shown except those in devShow.
        using var empty = new Sandbox();
        empty.Write("subjects.json", """{ "devShow": ["lab"] }""");
        Assert.True(SubjectSettings.IsShown(empty.Content, "other"));
        Assert.False(SubjectSettings.IsShown(empty.Content, "lab"));
    }

    /// <summary>
    /// auto is trial except for a subject the licence owns, full is never trial, and trial stays
    /// trial even for an owned subject.
    /// </summary>
    [Theory]
    [InlineData("auto", false, true, true)]
    [InlineData("auto", true, false, true)]
    [InlineData("full", false, false, false)]
    [InlineData("trial", true, true, true)]
    public void Edition_is_trial_unless_a_licence_owns_the_subject(string name, bool ownsExcel, bool excelTrial, bool wordTrial)
    {
        using var box = new Sandbox(user: true);
        box.Write("edition.json", $$"""{ "edition": "{{name}}" }""");
        var licence = License.Current;
        // What a successful activation leaves in memory; put back afterwards.
        if (ownsExcel) { licence.Token = "t"; licence.Subjects = new() { "excel" }; }
        try
        {
            var edition = Edition.Load(box.Content);
            Assert.Equal((excelTrial, wordTrial), (edition.IsTrialFor("excel"), edition.IsTrialFor("word")));
        }
        finally { licence.Token = null; licence.Subjects = new(); }
    }
}
