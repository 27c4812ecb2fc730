using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RepoMarketHub.Tests.ExampleSession;

namespace RepoMarketHub.Tests;

public class TerminalTests
{
    // Sync ids the terminal assigns: tabs 0-3, warehouse arrows 5 (up) and 6 (down), card n's Sell button 1000 + 2n.
    private const string Tabs = "aim 1\npress\nscreen\naim 2\npress\nscreen\naim 3\npress\nscreen\naim 0\npress\nscreen\n";

    /// <summary>The output printed after the n-th (1-based) typed command `command`, up to the next command.</summary>
    private static int WarehouseCount(string screen) =>
        int.Parse(Regex.Match(screen, @"\[screen\] WAREHOUSE \((\d+)\)").Groups[1].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void EnteringShop_SpawnsTerminalNearItsExtractionPoint_WithScreenAndOverheadBoard()
    {
        string output = new ExampleSession().Run("run\nscreen\nshop\nscreen\nlevel\nscreen\nquit\n");

        Assert.Equal("no terminal", After(output, "screen", 1).Split('\n')[1].Trim());

        // Placed by the slot search (not the fallback) on the shop floor, beyond the 2.85 m keep-out of the shop's
        // extraction point, which the stand-in shop puts at (0, 0, 8).
        var spawned = Regex.Match(After(output, "shop"), @"Spawned 3D Exchange Terminal & Overhead Board at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        Assert.True(spawned.Success, output);
        Assert.DoesNotContain("Could not find ideal wall-backed shop slot", output);
        float x = float.Parse(spawned.Groups[1].Value, CultureInfo.InvariantCulture);
        float y = float.Parse(spawned.Groups[2].Value, CultureInfo.InvariantCulture);
        float z = float.Parse(spawned.Groups[3].Value, CultureInfo.InvariantCulture);
        double distance = Math.Sqrt(x * x + (z - 8f) * (z - 8f));
        Assert.Equal(0f, y, 2);
        Assert.InRange(distance, 2.85, 6.0);

        // The overhead quote board sits above the screen: its title prints before the screen's header and tabs.
        var lines = After(output, "screen", 2).Split('\n').Select(l => l.Trim()).ToList();
        int board = lines.IndexOf("[screen] LIVE MARKET QUOTES // SYNDICATE EXCHANGE");
        int title = lines.IndexOf("[screen] SYNDICATE EXCHANGE HUB");
        Assert.True(board >= 0 && title > board, output);
        foreach (var tab in new[] { "[screen] WAREHOUSE (0)", "[screen] LIVE MARKET", "[screen] BUYBACK [X]", "[screen] EXPEDITIONS" })
            Assert.Contains(tab, lines);

        // Leaving the shop takes the terminal away with the scene.
        Assert.Equal("no terminal", After(output, "screen", 3).Split('\n')[1].Trim());
    }

    [Fact]
    public void AimAndPress_SwitchesBetweenTheFourTabs()
    {
        string output = new ExampleSession().Run("run\nshop\n" + Tabs + "quit\n");

        string market = After(output, "screen", 1);
        Assert.Contains("[screen] CATEGORY DEMAND", market);
        Assert.Contains("[screen] LIVE EXCHANGE FEED", market);
        Assert.DoesNotContain("SELL ALL", market);

        string blackMarket = After(output, "screen", 2);
        Assert.Contains("[screen] BLACK MARKET BUYBACK // RESTRICTED", blackMarket);
        Assert.Contains("[screen] UNLOCK ACCESS (-$", blackMarket);
        Assert.DoesNotContain("CATEGORY DEMAND", blackMarket);

        string expeditions = After(output, "screen", 3);
        Assert.Contains("[screen] NEXT LEVEL SECTOR PLAN", expeditions);
        Assert.Contains("[screen] EXPEDITION INSPECTOR", expeditions);
        Assert.DoesNotContain("BLACK MARKET BUYBACK", expeditions);

        string warehouse = After(output, "screen", 4);
        Assert.Contains("[screen] SELL ALL -10%", warehouse);
        Assert.Contains("[screen] Warehouse is empty.", warehouse);
        Assert.DoesNotContain("NEXT LEVEL SECTOR PLAN", warehouse);
    }

    [Fact]
    public void CardsBelowOrAboveTheViewport_TakePressesOnlyAfterWheelOrArrowsScrollThemIn()
    {
        // Card 6's Sell (1012) sits in row 4 (below the 410 px viewport); four wheel notches scroll 384 px down.
        // Then card 12 (1024, row 7) needs three Down arrows (178 px each); card 0 then needs the Up arrow. Sorted by
        // price (sort button 16), a sealed crypto case, which has no Sell, sorts last. A clipped button can't be aimed at.
        string output = new ExampleSession().Run(
            "run\nextract\nshop\naim 16\npress\nscreen\n" +
            "aim 1012\naim 1000\nwheel -4\nwait 1\naim 1012\npress\nscreen\n" +
            "aim 1024\naim 6\npress\npress\npress\nwait 1\naim 1024\npress\nscreen\n" +
            "aim 1000\naim 5\npress\npress\npress\npress\npress\npress\nwait 1\naim 1000\npress\nscreen\nquit\n");

        Assert.Contains("no button 1012", After(output, "aim 1012"));
        Assert.Contains("no button 1024", After(output, "aim 1024"));
        Assert.Contains("no button 1000", After(output, "aim 1000", 2));
        int count = WarehouseCount(After(output, "screen", 1));
        Assert.True(count >= 16, output);
        for (int i = 1; i <= 3; i++)
            Assert.True(count - i == WarehouseCount(After(output, "screen", i + 1)), $"screen {i + 1}:\n{output}");
    }
}
