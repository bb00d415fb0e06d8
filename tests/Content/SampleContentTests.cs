using System.Dynamic;
using System.IO.Compression;
using System.Xml.Linq;
using NorraLio.Core;
using NorraLio.Office.Documents;
using NorraLio.Office.Excel;
using NorraLio.Tests.Core;
using Xunit;

namespace NorraLio.Tests.Content;

// TrialRange.Load reads the per-user trial-config.json: point the user folders at a temp folder.
[Collection(UserFolders.Name)]
public class SampleContentTests
{
    // The repo's content/ is found the way the app finds it: upward from the running folder.
    private static readonly string Root = ProjectCatalog.FindContentRoot(AppContext.BaseDirectory)
        ?? throw new DirectoryNotFoundException("content");

    [Fact]
    public void Load_ListsOnePracticeProjectPerAppAndTheExcelExam_AllOpenInTheTrial()
    {
        using var box = new Sandbox(user: true);
        var projects = ProjectCatalog.Load(Root);
        Assert.Equal(["excel/excel-p01/excel", "ppt/ppt-p01/powerpoint", "word/word-p01/word"],
            projects.Select(p => $"{p.Subject}/{p.Id}/{p.App}"));
        Assert.All(projects, p => { Assert.True(File.Exists(p.FilePath)); Assert.Equal([1, 2], p.Tasks.Select(t => t.Serial)); });
        var exam = Assert.Single(ProjectCatalog.LoadExams(Root));
        Assert.Equal(("excel", "excel-p01"), (exam.Subject, Assert.Single(exam.Projects).Id));
        var trial = TrialRange.Load(Root);
        Assert.All(projects, p => Assert.Same(p, trial.Playable(p)));
    }

    [Theory]
    [InlineData("excel")]
    [InlineData("word")]
    [InlineData("ppt")]
    public void SampleFile_Untouched_GradesEveryTaskNotDone(string subject)
    {
        var p = ProjectCatalog.Load(Root).Single(x => x.Subject == subject);
        var results = Grade(p);
        Assert.Equal(2, results.Count);
        Assert.All(results, r =>
        {
            Assert.False(r.Ok);
            Assert.False(r.Manual);
            // Each check ran: its type is registered and it read the file without failing.
            Assert.All(r.Checks, c => Assert.DoesNotMatch("^(未対応のチェック種別|採点中にエラー)", c.Detail ?? ""));
        });
    }

    private static List<TaskResult> Grade(ProjectDef p)
    {
        switch (p.App)
        {
            case "excel":
            {
                using var ctx = new ExcelGradeContext(new XlsxXml(p.FilePath));
                return p.Tasks.Select(t => ExcelChecks.CreateRegistry().Grade(ctx, t)).ToList();
            }
            case "word":
            {
                // Stands where Word's document is: WordOpenXML gives the package as Flat OPC.
                dynamic doc = new ExpandoObject();
                doc.WordOpenXML = FlatOpc(p.FilePath);
                var ctx = new WordGradeContext(new object(), (object)doc, p);
                return p.Tasks.Select(t => WordChecks.CreateRegistry().Grade(ctx, t)).ToList();
            }
            default:
            {
                // Stands where PowerPoint's presentation is: SaveCopyAs copies the sample file.
                dynamic pres = new ExpandoObject();
                pres.HasVBProject = false;
                pres.SaveCopyAs = (Action<string, int>)((to, _) => File.Copy(p.FilePath, to));
                using var ctx = new PowerPointGradeContext(new object(), (object)pres, p);
                return p.Tasks.Select(t => PowerPointChecks.CreateRegistry().Grade(ctx, t)).ToList();
            }
        }
    }

    private static string FlatOpc(string path)
    {
        XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
        using var zip = ZipFile.OpenRead(path);
        return new XElement(pkg + "package", zip.Entries.Where(e => e.FullName.EndsWith(".xml") || e.FullName.EndsWith(".rels")).Select(e =>
        {
            using var s = e.Open();
            return new XElement(pkg + "part", new XAttribute(pkg + "name", "/" + e.FullName), new XElement(pkg + "xmlData", XElement.Load(s)));
        })).ToString();
    }
}
