using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoMarketHub.Tests;

public class CryptoCaseTests
{
    [Fact]
    public void ExtractedCase_IsSellLocked_CrackedFor30K_IntoACoinThatSells()
    {
        // Cases spawn by a roll that grows with the levels completed: play levels (bounded) and extract each.
        string levels = string.Concat(Enumerable.Repeat("level\nextract\n", 20));
        // Terminal buttons: 4 Sell All, 1001 first card's hack (crack), 7 result OK, 1000 first card's sell.
        string output = new ExampleSession().Run("run\nextract\n" + levels
            + "shop\naim 4\npress\nscreen\naim 1001\npress\nwait 3\nscreen\naim 7\npress\naim 1000\npress\nscreen\nquit\n");

        Assert.Contains("[CryptoCase] Spawned ", output);
        int stored = output.IndexOf("Sealed Crypto Case stored", StringComparison.Ordinal);
        Assert.True(stored >= 0, output);
        // The HUD badge joins the extraction popup as its newest row.
        var badge = Regex.Match(output[stored..], @"\[ui\] cosmetics extracted: \d+ \((.*)\)");
        Assert.EndsWith("Legendary", badge.Groups[1].Value);

        // Sell All leaves the sealed cases in the warehouse: they are the only cards left, worth nothing yet.
        var screens = output.Split("\n> screen\n").Skip(1).ToArray();
        Assert.Contains("SEALED ($30K TO CRACK)", screens[0]);
        Assert.Contains("[screen] SELL ALL -10% (+$0)", screens[0]);

        // Cracking costs $30K and turns the case into a coin with a rolled payout.
        var crack = Regex.Match(screens[1], @"cracked Crypto Case \(-\$30K\) -> (.+?) \(\$(\d+)K\)");
        Assert.True(crack.Success, screens[1]);
        int payoutK = int.Parse(crack.Groups[2].Value);
        int afterSellAll = Cash(output, "> aim 1001\n");
        int afterCrack = Cash(output, "> wait 3\n");
        Assert.Equal(afterSellAll - 30, afterCrack);

        // The coin sells for its payout.
        Assert.Matches($@"sold .+ for \$[\d,]+ \(\+\${payoutK}K cash", screens[2]);
        Assert.Equal(afterCrack + payoutK, Cash(output, "> screen\n", last: true));
        Assert.Contains("[screen] CASH: $" + (afterCrack + payoutK) + "K", screens[2]);
    }

    /// <summary>The last run currency the HUD showed before the given command (or the last command of that kind).</summary>
    private static int Cash(string output, string command, bool last = false)
    {
        int at = last ? output.LastIndexOf(command, StringComparison.Ordinal) : output.IndexOf(command, StringComparison.Ordinal);
        var shown = Regex.Matches(output[..at], @"\[ui\] currency \$(\d+)K");
        return int.Parse(shown[^1].Groups[1].Value);
    }
}
