using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoMarketHub.Tests;

public class WarehouseCaptureTests
{
    [Fact]
    public void Extracting_StoresEveryValuableInTheWarehouse_InsteadOfPayingCash()
    {
        var session = new ExampleSession();
        string output = session.Run("run\nextract\nshop\nscreen\nquit\n");

        var valuables = Regex.Matches(output, @"\[Level\] valuable \d+: Valuable (.+?) \$\d+").Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(valuables);

        // The haul is not paid out: run currency stays at $0K through the extraction.
        int extractAt = output.IndexOf("> extract\n", StringComparison.Ordinal);
        int shopAt = output.IndexOf("> shop\n", StringComparison.Ordinal);
        string extraction = output[extractAt..shopAt];
        var currency = Regex.Matches(extraction, @"\[ui\] currency \$(\d+)K").Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(currency);
        Assert.All(currency, c => Assert.Equal("0", c));

        // Each valuable (and a crypto case, when the level rolled one) went into the warehouse, which the terminal lists in the shop.
        int stored = Regex.Matches(extraction, @"\[Warehouse\+\] ").Count;
        Assert.Equal(valuables.Count, stored - Regex.Matches(extraction, @"\[Warehouse\+\] Sealed Crypto Case").Count);
        string screen = output[output.IndexOf("> screen\n", StringComparison.Ordinal)..];
        Assert.Contains("[screen] CASH: $0K", screen);
        Assert.Contains($"[screen] WAREHOUSE ({stored})", screen);
        Assert.Contains($"[screen] {valuables[0]}\n", screen);
    }
}

public class ValuableBoxCaptureTests
{
    [Fact]
    public void ExtractedValuableBox_StoresWhatItAbsorbed_ItemByItem_NotAsOneBundle()
    {
        // The player drops valuables 0 and 1 into the level's box, which absorbs them; then the box is extracted with the rest.
        string output = new ExampleSession().Run("run\nbox 0\nbox 1\nextract\nquit\n");

        var absorbed = Regex.Matches(output, @"\[game\] valuable box absorbed Valuable (.+?) \(\$(\d+)\)").ToList();
        Assert.Equal(2, absorbed.Count);
        foreach (var valuable in absorbed)
            Assert.Matches($@"\[Warehouse\+\] {Regex.Escape(valuable.Groups[1].Value)} \[\w+\] .* Extracted=\${valuable.Groups[2].Value} ", output);
        Assert.DoesNotContain("Valuable Box Bundle", output);
    }
}
