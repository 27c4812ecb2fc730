/*
 * These tests check that the hub's market state travels with the save slot. Warehouse items stored
 * before a save come back on a later load. A hack started before a load does not survive that
 * load. Starting a new run empties the warehouse. Each test feeds ExampleSession a
 * newline-separated script of console commands and checks its text output with regexes.
 */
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
        // Each "[Warehouse+] " line counts as one stored item, so this count must appear again in
        // both the load message and the WAREHOUSE screen header of the second script.
        int stored = Regex.Matches(first, @"\[Warehouse\+\] ").Count;
        Assert.True(stored > 0, first);
        // The slot name is read from the "[game] saved <name>:" line, and repo_market_hub.json
        // must then exist under saves/<name> in the session's data directory.
        string save = Regex.Match(first, @"\[game\] saved (\S+):").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(session.DataDir, "saves", save, "repo_market_hub.json")));

        string second = session.Run($"load {save}\nshop\nscreen\nquit\n");
        Assert.Contains($"Loaded hub save '{save}' ({stored} warehouse items)", second);
        Assert.Contains($"[screen] WAREHOUSE ({stored})", second);
    }

    [Fact]
    public void LoadingASave_DropsAHackStillInProgress()
    {
        var session = new ExampleSession();
        string first = session.Run("run\nextract\nshop\naim 16\npress\naim 1000\npress\naim 1000\npress\nlevel\nextract\nsave\nquit\n");
        string save = Regex.Match(first, @"\[game\] saved (\S+):").Groups[1].Value;

        // Hackable cards sorted first (17), card 0's hack (1001) started, then the save loaded within its 2 s.
        string second = session.Run($"load {save}\nshop\naim 17\npress\nscreen\naim 1001\npress\n"
            + $"load {save}\nwait 3\nshop\nscreen\nquit\n");
        // The slice that After returns for the second press must contain a currency line.
        Assert.Contains("[ui] currency", ExampleSession.After(second, "press", 2));
        string Hackable(int n) => Regex.Match(ExampleSession.After(second, "screen", n), @"\[screen\] HACK ↑ \(\d+\)").Value;
        // The HACK header from the screen shown before the hack must equal the one shown after
        // reloading and waiting 3 s, so the started hack left no trace in the hackable count.
        Assert.Equal(Hackable(1), Hackable(2));
    }

    [Fact]
    public void NewRun_ResetsTheMarketState()
    {
        var session = new ExampleSession();
        // The first extract stores loot, which the [Warehouse+] match confirms, yet the screen
        // after the second run must report an empty warehouse.
        string output = session.Run("run\nextract\nrun\nshop\nscreen\nquit\n");

        Assert.Matches(@"\[Warehouse\+\] ", output);
        Assert.Contains("[screen] WAREHOUSE (0)", output);
    }
}
