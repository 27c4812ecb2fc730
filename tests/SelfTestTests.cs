using System.IO;
using System.Linq;
using Xunit;

namespace RepoMarketHub.Tests;

public class SelfTestTests
{
    /// <summary>
    /// Checks that cannot pass here, because they need what the stand-ins do not rebuild:
    /// - rendered images (a camera render leaves its target cleared, so every off-screen icon render is blank):
    ///   ShieldDroneRegistry, ColdShopCryptoCaseIcon, CryptoCaseSellLockedAnd30KCost (its thumbnail),
    ///   ExhaustiveAllIconsResolved, IconRenderIsolationAndTransparency, IconResolutionAndNonBlockingHydration;
    /// - measured glyphs (text is laid out with plain arithmetic, not the font's metrics): TerminalTypographyMeasuredFit;
    /// - the host game's full item catalog (16 upgrades and 35 items at a $0K cash budget; the stand-in shop has
    ///   3 upgrades and 10 other items, all of which the warehouse budget already unlocks): WarehouseShopBudgetApplied;
    /// - a ticker line holding both "BLACK MARKET" and "CRYPTO", which no line the mod writes contains:
    ///   CoopClientToMasterRequestsAndDoubleSpend.
    /// </summary>
    private static readonly string[] ExpectedFailures =
    {
        "ShieldDroneRegistry", "ColdShopCryptoCaseIcon", "WarehouseShopBudgetApplied", "CryptoCaseSellLockedAnd30KCost",
        "CoopClientToMasterRequestsAndDoubleSpend", "ExhaustiveAllIconsResolved",
        "IconRenderIsolationAndTransparency", "IconResolutionAndNonBlockingHydration", "TerminalTypographyMeasuredFit",
    };

    [Fact]
    public void SelfTest_RunsSuiteToItsEnd_WritesReport_AndQuits()
    {
        var session = new ExampleSession();
        string reportDir = Path.Combine(session.DataDir, "report");
        // Empty standard input: the game keeps running until the self-test quits it; Run returns once the process ended.
        string output = session.Run("", ("REPO_MARKETHUB_SELFTEST", "1"), ("REPO_MARKETHUB_TEST_OUT", reportDir));

        // The suite quit the game: nothing ran after its last line.
        Assert.Matches(@"\[SelfTest\] Finished: \d+ passed, \d+ failed\. Report: [^\n]*\s*$", output);
        string[] report = File.ReadAllLines(Path.Combine(reportDir, "latest_report.txt"));
        var passed = report.Where(l => l.StartsWith("[PASS] ")).ToList();
        var failed = report.Where(l => l.StartsWith("[FAIL] ")).Select(l => l[7..l.IndexOf(':')]).ToList();
        Assert.Contains("[PASS] ExpeditionsPurchase: ", string.Join("\n", passed));
        Assert.Contains($"{passed.Count} passed, {failed.Count} failed", report.Last());
        Assert.Equal(ExpectedFailures.OrderBy(n => n), failed.OrderBy(n => n));
    }
}
