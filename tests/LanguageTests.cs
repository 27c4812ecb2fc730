using System;
using Xunit;
using static RepoMarketHub.Tests.ExampleSession;

namespace RepoMarketHub.Tests;

public class LanguageTests
{
    /// <summary>The output printed between the marker line of one command and the next command's marker.</summary>
    [Fact]
    public void TerminalText_FollowsTheGamesSelectedLocale()
    {
        var session = new ExampleSession();
        string output = session.Run("lang ru\nrun\nshop\nscreen\nlang en\nscreen\nquit\n");

        // Russian selected before the run: the terminal is built in Russian.
        string russian = After(output, "screen", 1);
        Assert.Contains("[screen] БИРЖЕВОЙ ХАБ СИНДИКАТА", russian);
        Assert.Contains("[screen] СКЛАД (", russian);
        Assert.DoesNotContain("[screen] WAREHOUSE (", russian);

        // Switching the game's locale back re-labels the open terminal.
        string english = After(output, "screen", 2);
        Assert.Contains("[screen] SYNDICATE EXCHANGE HUB", english);
        Assert.Contains("[screen] WAREHOUSE (", english);
        Assert.DoesNotContain("[screen] СКЛАД (", english);
    }
}
