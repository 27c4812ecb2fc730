using System;
using Xunit;

namespace RepoMarketHub.Tests;

public class LanguageTests
{
    /// <summary>The output printed between the marker line of one command and the next command's marker.</summary>
    private static string After(string output, string command, int occurrence = 1)
    {
        int start = -1;
        for (int i = 0; i < occurrence; i++)
            start = output.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
        Assert.True(start >= 0, $"no \"{command}\" #{occurrence} in output:\n{output}");
        int end = output.IndexOf("\n> ", start + 2, StringComparison.Ordinal);
        return end < 0 ? output[start..] : output[start..end];
    }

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
