using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoMarketHub.Tests;

public class PersistenceTests
{
    [Fact]
    public void MarketState_IsSavedWithTheSaveSlot_AndLoadedBackInANewProcess()
    {
        var session = new ExampleSession();
        string first = session.Run("run\nextract\nsave\nquit\n");
        int stored = Regex.Matches(first, @"\[Warehouse\+\] ").Count;
        Assert.True(stored > 0, first);
        string save = Regex.Match(first, @"\[game\] saved (\S+):").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(session.DataDir, "saves", save, "repo_market_hub.json")));

        string second = session.Run($"load {save}\nshop\nscreen\nquit\n");
        Assert.Contains($"Loaded hub save '{save}' ({stored} warehouse items)", second);
        Assert.Contains($"[screen] WAREHOUSE ({stored})", second);
    }

    [Fact]
    public void NewRun_ResetsTheMarketState()
    {
        var session = new ExampleSession();
        string output = session.Run("run\nextract\nrun\nshop\nscreen\nquit\n");

        Assert.Matches(@"\[Warehouse\+\] ", output);
        Assert.Contains("[screen] WAREHOUSE (0)", output);
    }
}
