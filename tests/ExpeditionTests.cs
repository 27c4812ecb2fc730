using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoMarketHub.Tests;

public class ExpeditionTests
{
    // Terminal buttons: 0 Warehouse tab, 3 Expeditions tab, 4 Sell All, 11 Monsters node, 12 Extractions node, 21.. escalation steps.
    private const string TwoHaulsSold = "run\nextract\nlevel\nextract\nshop\naim 4\npress\naim 3\npress\n";

    private sealed record LevelReport(int Modules, int Extractions, int Valuables, int Enemies, int HaulGoal, int ValueSum);

    [Fact]
    public void BoughtTiers_EnlargeTheNextLevel_ThenReset_WhileEscalationStays()
    {
        string output = new ExampleSession().Run(TwoHaulsSold
            + "aim 12\npress\naim 12\npress\naim 11\npress\naim 21\npress\nscreen\n"
            + "level\nshop\naim 3\npress\nscreen\nlevel\nquit\n");

        var screens = Sections(output, "screen");
        Assert.Contains("[screen] LV.2/2 [*][*]", screens[0]);
        Assert.Contains("[screen] LV.1/2 [*][-]", screens[0]);
        Assert.Contains("[screen] LV.1/6 ", screens[0]);

        // Run levels in order: first, second (vanilla), the invested one, the one after the next shop.
        var levels = RunLevels(output);
        Assert.Equal(4, levels.Count);
        var (before, invested, after) = (levels[1], levels[2], levels[3]);
        Assert.True(invested.Modules > before.Modules && invested.Modules > after.Modules, output);
        Assert.True(invested.Extractions > before.Extractions && invested.Extractions > after.Extractions, output);
        Assert.True(invested.Valuables > before.Valuables && invested.Valuables > after.Valuables, output);
        Assert.True(invested.Enemies > before.Enemies, output);
        // Vanilla haul goal is 70 % of the level's value; the expedition's goal grows less than its loot value.
        Assert.True(before.HaulGoal >= 0.69 * before.ValueSum, output);
        Assert.True(invested.HaulGoal <= 0.67 * invested.ValueSum, output);

        // Back in the shop the one-run tiers are reset, the escalation step is kept.
        Assert.Equal(2, Regex.Matches(screens[1], @"\[screen\] LV\.0/2 \[-\]\[-\]").Count);
        Assert.Contains("[screen] LV.1/6 ", screens[1]);
    }

    [Fact]
    public void Purchases_NeedTheCash_AndEscalationStepsGoInOrder()
    {
        string output = new ExampleSession().Run(
            "run\nextract\nlevel\nextract\nshop\naim 3\npress\naim 12\npress\n" // no cash yet
            + "aim 0\npress\naim 4\npress\naim 3\npress\naim 22\npress\nscreen\n" // cash, but step 2 before step 1
            + "aim 21\npress\naim 22\npress\nscreen\nquit\n");

        var presses = Sections(output, "press");
        Assert.DoesNotContain("big message", presses[1]);
        Assert.Contains("[ui] currency", presses[3]);
        Assert.DoesNotContain("big message", presses[5]);

        var screens = Sections(output, "screen");
        Assert.Equal(2, Regex.Matches(screens[0], @"\[screen\] LV\.0/2 \[-\]\[-\]").Count);
        Assert.Contains("[screen] LV.0/6 ", screens[0]);
        Assert.Contains("big message: THREAT ESCALATION LV.1 ACTIVE!", presses[6]);
        Assert.Contains("big message: THREAT ESCALATION LV.2 ACTIVE!", presses[7]);
        Assert.Contains("[screen] LV.2/6 ", screens[1]);
    }

    /// <summary>The output printed after each occurrence of a command (the whole line), up to the next command.</summary>
    private static List<string> Sections(string output, string command)
    {
        return output.Split("\n> ").Skip(1)
            .Where(s => s.Split('\n')[0] == command)
            .ToList();
    }

    /// <summary>The run levels' reports (not the shop's), each with the sum of its valuables' values.</summary>
    private static List<LevelReport> RunLevels(string output)
    {
        var reports = new List<LevelReport>();
        int valueSum = 0;
        foreach (var line in output.Split('\n'))
        {
            var valuable = Regex.Match(line, @"^\[Level\] valuable \d+: .* \$(\d+)$");
            if (valuable.Success)
            {
                valueSum += int.Parse(valuable.Groups[1].Value);
                continue;
            }

            var level = Regex.Match(line, @"^\[Level\] Level - (\w+): modules=(\d+) extractions=(\d+) valuables=(\d+) enemies=(\d+) haulGoal=(\d+)");
            if (level.Success && level.Groups[1].Value != "Shop")
            {
                int G(int i) => int.Parse(level.Groups[i].Value);
                reports.Add(new LevelReport(G(2), G(3), G(4), G(5), G(6), valueSum));
            }

            if (level.Success)
            {
                valueSum = 0;
            }
        }

        return reports;
    }
}
