/*
 * Drives ExcelRegistrySession against a dictionary standing in for the registry, keyed
 * "version|key|name", with a per-instance backup file deleted in Dispose. The tests cover writing
 * a project's setup values and their backup, and regrading registry checks after the values
 * change. They also cover restoring the original on Dispose, preparing a project once unless
 * reset, and recovering from the backup of a session that was never disposed.
 */
using System.Text.Json;
using NorraLio.Core;
using NorraLio.Office.Excel;
using Xunit;

namespace NorraLio.Tests.Excel;

// The session is Windows-only through its registry; the internal constructor takes the registry as
// delegates, so these tests run anywhere.
#pragma warning disable CA1416

public sealed class ExcelRegistrySessionTests : IDisposable
{
    const string Key = @"Excel\Security", Name = "VBAWarnings", Id = @"16.0|Excel\Security|VBAWarnings";
    static readonly (string, string, int)[] Setup = [(Key, Name, 1)];
    /// <summary>
    /// The original value 2 is what Dispose and RecoverLeftover must put back.
    /// </summary>
    readonly Dictionary<string, int?> _registry = new() { [Id] = 2 };
    readonly string _backup = Path.Combine(Path.GetTempPath(), $"norralio-{Guid.NewGuid():N}.json");

    ExcelRegistrySession Session() => new((v, k, n) => _registry.GetValueOrDefault($"{v}|{k}|{n}"),
        (v, k, n, value) => _registry[$"{v}|{k}|{n}"] = value, _backup);

    public void Dispose() => File.Delete(_backup);

    [Fact]
    public void WritesTheSetupRegradesAfterExcelClosesAndRestoresTheOriginal()
    {
        var session = Session();
        session.Prepare("16.0", "p01", Setup);
        Assert.Equal(1, _registry[Id]);
        Assert.True(File.Exists(_backup));

        var task = JsonSerializer.Deserialize<TaskDef>("""
            {"checks":[{"type":"excel.registry","key":"Excel\\Security","name":"VBAWarnings","equals":4},
                       {"type":"excel.registry","key":"Excel\\Security","name":"VBAWarnings","equals":1},
                       {"type":"manual"}]}
            """)!;
        _registry[Id] = 4; // Excel wrote the learner's choice when it closed
        // RefreshResults rereads only the registry checks. The first now sees 4 and passes, the
        // second fails with the current value, and the manual check keeps its earlier result.
        var checks = session.RefreshResults([new TaskResult(task, [new(false, "a"), new(true, "b"), new(false, "c", "手動")])])[0].Checks;
        Assert.Equal([(true, null), (false, "設定が違います（現在: 4）"), (false, "手動")], checks.Select(c => (c.Ok, c.Detail)));

        session.Dispose();
        Assert.Equal(2, _registry[Id]);
        Assert.False(File.Exists(_backup));
    }

    [Fact]
    public void PreparesEachProjectOnceUnlessReset()
    {
        var session = Session();
        session.Prepare("16.0", "p01", Setup);
        _registry[Id] = 3;
        // The second Prepare of p01 without reset leaves the learner's 3 in place.
        session.Prepare("16.0", "p01", Setup);
        Assert.Equal(3, _registry[Id]);

        session.Prepare("16.0", "p01", Setup, reset: true);
        Assert.Equal(1, _registry[Id]);
    }

    [Fact]
    public void RecoversTheOriginalLeftByARunThatStopped()
    {
        // This session is never disposed, so its backup remains for a new session to restore.
        Session().Prepare("16.0", "p01", Setup);

        Assert.True(Session().RecoverLeftover());
        Assert.Equal(2, _registry[Id]);
        Assert.False(File.Exists(_backup));
    }
}
