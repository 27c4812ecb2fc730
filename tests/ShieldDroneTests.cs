using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoMarketHub.Tests;

public class ShieldDroneTests
{
    // Two hauls sold with Sell All (button 4), then the drone bought; the shop's stock is rolled, so the next
    // shop visits try again when one did not stock it (a second drone bought on the way stays idle).
    private static string BuyDrone(string name) =>
        "run\nextract\nlevel\nextract\nshop\naim 4\npress\n"
        + string.Concat(Enumerable.Repeat($"buy {name}\nlevel\nshop\n", 3)) + $"buy {name}\nlevel\ndrone 0\n";

    [Fact]
    public void ActiveDrone_AbsorbsABreakOfItsTarget_OthersStillBreak()
    {
        string output = new ExampleSession().Run(BuyDrone("Shield Drone") + "break 0 heavy\nbreak 1 heavy\nquit\n");

        Assert.Contains("[shop] bought Shield Drone for $", output);
        var magnet = Regex.Match(output, @"\[game\] drone Item Shield Drone(?:\(Clone\))?: magnet on (.+)");
        Assert.True(magnet.Success, output);

        var breaks = Breaks(output);
        Assert.Equal(magnet.Groups[1].Value.Trim(), breaks[0].Name);
        Assert.True(breaks[0].Before > 0 && breaks[0].After == breaks[0].Before, output);
        Assert.True(breaks[1].After < breaks[1].Before, output);
    }

    [Fact]
    public void Charge_DrainsPerImpactLevel_ShattersAndReboots_WithTheLocalizedName()
    {
        // Full charge 100: heavy costs 65, medium 40, light 25; a shattered shield is back to full ~13 s later.
        string output = new ExampleSession().Run("lang ru\n" + BuyDrone("Item Shield Drone")
            + "break 0 heavy\nbreak 0 heavy\nbreak 0 heavy\nwait 14\n"
            + "break 0 medium\nbreak 0 medium\nbreak 0 medium\nbreak 0 medium\nwait 14\n"
            + "break 0 light\nbreak 0 light\nbreak 0 light\nbreak 0 light\nbreak 0 light\nquit\n");

        Assert.Contains("[shop] bought Барьерный дрон for $", output);
        var held = Breaks(output).Select(b => b.After == b.Before).ToList();
        Assert.Equal(new[] { true, true, false, true, true, true, false, true, true, true, true, false }, held);
    }

    private static List<(string Name, int Before, int After)> Breaks(string output)
    {
        return Regex.Matches(output, @"\[game\] break \w+ \d+ \((.+?)(?:\(Clone\))?\): \$(\d+) -> \$(\d+)")
            .Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)))
            .ToList();
    }
}
