/*
 * A script holding only quit must still start the plugin and log its name, version and
 * "initialized". It must also leave a BepInEx config file in the session's data directory
 * containing each of the six listed keys as a "key = " entry.
 */
using System.IO;
using Xunit;

namespace RepoMarketHub.Tests;

public class PluginStartTests
{
    [Fact]
    public void Start_WritesConfigWithSixEntries_AndLogsInitialized()
    {
        var session = new ExampleSession();
        string output = session.Run("quit\n");

        Assert.Contains("RepoMarketHub v0.1.5", output);
        Assert.Contains("initialized", output);
        string config = File.ReadAllText(Path.Combine(session.DataDir, "BepInEx", "config", "com.modauthor.repomarkethub.cfg"));
        foreach (var key in new[] { "UnlockCostK", "RareBoxUnlockChance", "HackBlackMarketKeyChance", "MinimumMultiplier",
                     "HubMicroTickIntervalSeconds", "HubMicroDriftRange" })
            Assert.Contains(key + " = ", config);
    }
}
