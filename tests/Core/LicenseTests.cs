using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>Activation and refresh as the activation and start windows call them, against no server or a
/// local listener that refuses.</summary>
[Collection(UserFolders.Name)]
public class LicenseTests
{
    [Theory]
    [InlineData(null, "network")]
    [InlineData("""{ "ok": false, "error": "bad_code", "token": "t", "subjects": ["excel"] }""", "bad_code")]
    public async Task Failed_activation_owns_nothing(string? reply, string error)
    {
        using var box = new Sandbox(user: true);
        using var server = reply is null ? null : new LocalServer(reply);
        if (server != null) box.Api(server.Url);
        var licence = new License();

        Assert.Equal(new License.Result(false, error), await licence.ActivateCodeAsync("MJ-AAAA-BBBB"));
        Assert.Equal((null, false), (licence.Token, licence.HasAny));
        if (server != null) Assert.Equal(new[] { "/activate/code" }, server.Paths);
    }

    [Theory]
    [InlineData(null, false, true)]      // no server: the licence stays until the server answers
    [InlineData("""{ "ok": false, "error": "revoked" }""", true, false)]
    public async Task Refresh_clears_a_revoked_licence(string? reply, bool changed, bool owns)
    {
        using var box = new Sandbox(user: true);
        using var server = reply is null ? null : new LocalServer(reply);
        if (server != null) box.Api(server.Url);
        var licence = new License { Token = "t", Subjects = new() { "excel" } };

        Assert.Equal(changed, await licence.RefreshAsync());
        Assert.Equal(owns, licence.Owns("excel"));
        if (server != null) Assert.Equal(new[] { "/license" }, server.Paths);
        Assert.Equal(owns, licence.Token != null);
    }
}
