using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static RepoMarketHub.Tests.ExampleSession;

namespace RepoMarketHub.Tests;

public class BlackMarketTests
{
    /// <summary>The last run currency the HUD showed in a piece of output.</summary>
    private static int Cash(string text) => int.Parse(Regex.Matches(text, @"\[ui\] currency \$(-?\d+)K").Last().Groups[1].Value);

    private static ExampleSession SessionWithConfig(string config)
    {
        var session = new ExampleSession();
        Directory.CreateDirectory(Path.Combine(session.DataDir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(session.DataDir, "BepInEx", "config", "com.modauthor.repomarkethub.cfg"), config);
        return session;
    }

    /// <summary>Plays the commands again (up to 4 times) while an epic crate in the loot unlocked the market before the shop.</summary>
    private static string RunWithoutCrateUnlock(string blackMarketConfig, string commands)
    {
        string output = "";
        for (int attempt = 0; attempt < 4 && (attempt == 0 || output[..output.IndexOf("> shop\n")].Contains("ACCESS UNLOCKED")); attempt++)
            output = SessionWithConfig("[BlackMarket]\nRareBoxUnlockChance = 0\n" + blackMarketConfig).Run(commands);
        return output;
    }

    [Fact]
    public void UnlockByPayment_BuyDrone_FreeAtShopExtraction_OwnedNextLevel()
    {
        // Four levels of loot, Sell All (4), Buyback tab (2), unlock (8), buy the second offer (2001).
        string output = RunWithoutCrateUnlock("UnlockCostK = 5\n", "run\nextract\nlevel\nextract\nlevel\nextract\nlevel\nextract\nshop\n"
            + "aim 4\npress\naim 2\npress\nscreen\naim 8\npress\nscreen\naim 2001\npress\nscreen\nextract\nlevel\ndrone 0\nquit\n");

        int cash = Cash(After(output, "press", 1));
        Assert.Contains("UNLOCK ACCESS (-$5K)", After(output, "screen", 1));

        string unlock = After(output, "press", 3);
        Assert.Contains("[ui] big message: BLACK MARKET ACCESS UNLOCKED!", unlock);
        Assert.Equal(cash - 5, Cash(unlock));

        // Offers carry the type's markup; the second offer is the cheapest drone (x5.0).
        string catalog = After(output, "screen", 2);
        Assert.Contains("[screen] OWNED: 0 | x5.0", catalog);

        var bought = Regex.Match(After(output, "screen", 3), @"bought BLACK MARKET (.+?) \(\$(\d+)K\)");
        Assert.True(bought.Success, output);
        string name = bought.Groups[1].Value;
        int price = int.Parse(bought.Groups[2].Value);
        Assert.Contains($"[screen] <color=#FFCC33>[DRONE]</color> {name}", catalog);
        Assert.Contains($"[screen] BUY ${price}K", catalog);
        Assert.Equal(cash - 5 - price, Cash(After(output, "press", 4)));
        Assert.Contains("[screen] OWNED: 1 | x5.0", After(output, "screen", 3));

        // The spawned item is carried into the shop's extraction point: it costs nothing there.
        string extract = After(output, "extract", 5);
        Assert.Contains("[game] extract (shop): carried 1 item(s)", extract);
        Assert.DoesNotContain("[shop] bought", extract);
        Assert.DoesNotContain("NOT ENOUGH MONEY", extract);
        Assert.Equal(cash - 5 - price, Cash(extract));

        // Owned: the next level brings it along.
        Assert.Contains($"[game] drone: Item {name} switched on", After(output, "drone 0"));
    }

    [Fact]
    public void DefaultUnlockCost_200K_NotAffordable_StaysLocked()
    {
        string output = RunWithoutCrateUnlock("", "run\nextract\nshop\naim 4\npress\naim 2\npress\naim 8\npress\nscreen\nquit\n");

        int cash = Cash(After(output, "press", 1));
        Assert.InRange(cash, 1, 199);
        string screen = After(output, "screen", 1);
        Assert.Contains("[screen] UNLOCK ACCESS (-$200K)", screen);
        Assert.Contains("[screen] BUYBACK [X]", screen);
        Assert.Contains($"[screen] CASH: ${cash}K", screen);
        Assert.DoesNotContain("UNLOCKED", output);
    }

    [Fact]
    public void HackKey_UnlocksBlackMarket_WithoutPayment()
    {
        // The key chance is capped at 0.57 per hacked item; four levels bring several hackable items. Rare crates
        // are kept from unlocking first; an epic crate still can, so such a session is played again.
        string output = "";
        for (int attempt = 0; attempt < 3 && !output.Contains("BLACK MARKET KEY FOUND!"); attempt++)
        {
            var session = SessionWithConfig("[BlackMarket]\nHackBlackMarketKeyChance = 0.57\nRareBoxUnlockChance = 0\n");
            output = session.Run("run\nextract\nshop\naim 4\npress\n" + string.Concat(Enumerable.Repeat("level\nextract\n", 4))
                                 + "shop\naim 18\npress\npress\naim 2\npress\nscreen\nquit\n");
        }

        Assert.Contains("[ui] big message: BLACK MARKET KEY FOUND!", After(output, "press", 3));
        string screen = After(output, "screen", 1);
        Assert.Contains("[screen] BUYBACK [+]", screen);
        Assert.Contains("[screen] <color=#FFCC33>[CRYSTAL]</color> Power Crystal", screen);
        Assert.DoesNotContain("UNLOCK ACCESS", screen);
        Assert.DoesNotContain("paid $200K", output);
    }

    [Fact]
    public void RareOrEpicCrateExtraction_UnlocksBlackMarket()
    {
        // Crate rarities are rolled by the levels: a session plays 15 levels, and another one when no rare or
        // epic crate came up. With the rare chance at 1, the first rare or epic crate unlocks, nothing before it.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            var session = SessionWithConfig("[BlackMarket]\nRareBoxUnlockChance = 1\n");
            string output = session.Run("run\nextract\n" + string.Concat(Enumerable.Repeat("level\nextract\n", 14)) + "quit\n");
            var extracts = Enumerable.Range(1, 15).Select(n => After(output, "extract", n)).ToList();
            int firstRare = extracts.FindIndex(e => Regex.IsMatch(e, @"\[ui\] cosmetics extracted: .*\b(Rare|Epic)\b"));
            if (firstRare < 0)
            {
                Assert.DoesNotContain("UNLOCKED", output);
                continue;
            }

            Assert.Equal(firstRare, extracts.FindIndex(e => e.Contains("[ui] big message: BLACK MARKET ACCESS UNLOCKED!")));
            return;
        }

        Assert.Fail("no rare or epic crate came up in six sessions");
    }
}
