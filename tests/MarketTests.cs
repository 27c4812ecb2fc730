using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RepoMarketHub.Tests.ExampleSession;

namespace RepoMarketHub.Tests;

public class MarketTests
{
    private static readonly Regex Regime = new(@"\[(BULL|MIXED|BEAR)\] Top: (.+?) \((\+\d+)%\) \| Low: (.+?) \((-\d+)%\)");

    /// <summary>The output printed after the n-th (1-based) typed command `command`, up to the next command.</summary>
    /// <summary>The Live Market tab's feed line (newest first, one entry per marker).</summary>
    private static string Feed(string screen) =>
        screen.Split('\n').Single(l => l.StartsWith("[screen] <color=") && l.Contains("Exchange terminal initialized"));

    [Fact]
    public void ShopAfterCompletedLevel_RollsMarket_ShowsItOnTabAndBoard_AndDriftsLive()
    {
        var session = new ExampleSession();
        Directory.CreateDirectory(Path.Combine(session.DataDir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(session.DataDir, "BepInEx", "config", "com.modauthor.repomarkethub.cfg"),
            "[Market]\nHubMicroTickIntervalSeconds = 3\n");
        string output = session.Run("run\nextract\nshop\nscreen\naim 1\npress\nscreen\nwait 3\nscreen\nquit\n");

        // Entering the shop after the level rolled a regime with a top and a low category (ticker).
        string first = After(output, "screen", 1);
        var roll = Regime.Match(first);
        Assert.True(roll.Success, output);
        Assert.DoesNotContain(" traded ", first);
        string top = roll.Groups[2].Value, topPct = roll.Groups[3].Value, low = roll.Groups[4].Value, lowPct = roll.Groups[5].Value;

        // Live Market tab: category cards carry the rolled multipliers; the feed starts with the run's seeding.
        string market = After(output, "screen", 2);
        Assert.Contains("[screen] CATEGORY DEMAND", market);
        Assert.Contains($"[screen] {top}", market);
        Assert.Contains($"[screen] {low}", market);
        Assert.Contains($"({topPct}%) ▲", market);
        Assert.Contains($"({lowPct}%) ▼", market);
        Assert.Contains("Exchange terminal initialized for new expedition.", market);
        // Overhead board tiles show the same roll.
        Assert.Contains("[screen] LIVE MARKET QUOTES // SYNDICATE EXCHANGE", market);
        Assert.Contains($"▲ {topPct}%", market);
        Assert.Contains($"▼ {lowPct}%", market);

        // After the configured 3 s in the shop a live tick lands in the feed.
        Assert.Matches(@"\[screen\] .*(Syndicate Broker #7|Orbital Pawn Co\.|Sector-4 Collector|Scrap Exchange Guild|Anonymous Vault|Blackbox Arbitrage) traded .+ \(\$\d+K\)",
            After(output, "screen", 3));
    }

    [Fact]
    public void MarketRollsOnlyWhenShopFollowsACompletedLevel()
    {
        var session = new ExampleSession();
        // shop -> shop: re-entered without a completed level; level -> shop: after a completed one.
        string output = session.Run("run\nextract\nshop\nshop\naim 1\npress\nscreen\nlevel\nshop\naim 1\npress\nscreen\nquit\n");

        Assert.Single(Regime.Matches(Feed(After(output, "screen", 1))));
        Assert.Equal(2, Regime.Matches(Feed(After(output, "screen", 2))).Count);
    }

    [Fact]
    public void MarketRollTicker_RussianLine_NamesCategoriesInRussian_WhenRolledUnderEnglish()
    {
        // The market is rolled on entering the shop while the game is in English; the ticker's
        // Russian line must still name the top and low categories in Russian.
        string output = new ExampleSession().Run("run\nextract\nshop\nlang ru\nscreen\nquit\n");

        string screen = After(output, "screen");
        const string ru = "(Электроника|Антиквариат|Техника и Быт|Артефакты|Драгоценности|Разное)";
        Assert.Matches(new Regex($@"Пик: {ru} \(.*\| Спад: {ru} \("), screen);
    }
}
