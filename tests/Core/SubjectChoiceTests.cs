using NorraLio.Core;
using Xunit;

namespace NorraLio.Tests.Core;

/// <summary>Which subject the start window opens first. Lists are comma separated; "" is none.</summary>
public class SubjectChoiceTests
{
    static string[] L(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries);

    [Theory]
    [InlineData("excel,word,ppt", "word", "ppt", "word", false)]   // saved subject still visible
    [InlineData("excel,word,ppt", "access", "ppt", "ppt", false)]  // else the first owned one
    [InlineData("excel,word,ppt", null, "", "excel", true)]        // else the first, and ask
    [InlineData("excel", null, "", "excel", false)]                // one subject: never ask
    public void Picks_saved_then_owned_then_first(string subjects, string? saved, string owned, string pick, bool ask)
    {
        Func<string, bool> owns = L(owned).Contains;
        Assert.Equal(pick, SubjectChoice.Pick(L(subjects), saved!, owns));
        Assert.Equal(ask, SubjectChoice.NeedsFirstPick(L(subjects), saved!, owns));
        Assert.Equal(ask ? "word" : null, SubjectChoice.FromDownloadHint(L(subjects), saved!, owns, "word"));
    }

    [Theory]
    [InlineData("ppt", "excel", "excel,word", "word")]          // a newly owned subject wins
    [InlineData("ppt", "word", "word,ppt", "ppt")]              // the current one among the new stays
    [InlineData("word", "excel,word", "excel,word", "word")]    // nothing new: the current owned one stays
    [InlineData("ppt", "excel,word", "excel,word", "excel")]    // nothing new: else the first owned
    [InlineData("ppt", "", "", null)]
    public void After_activation_opens_a_newly_owned_subject(string current, string before, string after, string? expected)
    {
        Assert.Equal(expected, SubjectChoice.AfterActivation(L("excel,word,ppt"), current, L(before), L(after).Contains));
    }
}
