/*
 * Harmony hooks that tie the market to the game's save and network lifecycle. The save, load,
 * new-file and stat-reset hooks act only on the host or in singleplayer and forward to
 * MarketManager. The host sends a snapshot to every client after it syncs all dictionaries, and to
 * each player when that player spawns. A scene switch first marks MarketSync as changed, and
 * entering the shop after a cleared level reports the completed level count.
 */
namespace RepoMarketHub.Patches;

using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;

/// <summary>
/// Save-slot persistence + lobby sync hooks.
/// </summary>
[HarmonyPatch]
internal static class SaveAndSyncPatches
{
    // Resets remote UI sync state on scene switch, before the game's own handling runs.
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch))]
    [HarmonyPrefix]
    private static void SceneSwitchSyncResetPrefix()
    {
        MarketSync.Instance?.MarkSceneChanged();
    }

    /// <summary>
    /// Refreshes the currency UI whenever the "currency" run stat is set.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetRunStatRPC))]
    [HarmonyPostfix]
    private static void SetRunStatRpcPostfix(string statName)
    {
        // Other run stats pass through untouched; only the currency stat triggers a UI refresh.
        if (statName == "currency")
        {
            MarketManager.RefreshCurrencyUI();
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveGame))]
    [HarmonyPostfix]
    private static void SaveGamePostfix(string fileName)
    {
        // A null or empty file name skips the market save, and so does any client that is not the
        // host in multiplayer.
        if (!string.IsNullOrEmpty(fileName) && SemiFunc.IsMasterClientOrSingleplayer())
        {
            MarketManager.Instance.SaveCurrentRun(fileName);
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame))]
    [HarmonyPostfix]
    private static void LoadGamePostfix(string fileName, System.Collections.Generic.List<string>? backupList)
    {
        if (!string.IsNullOrEmpty(fileName) && SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Loads the market's run data under the same file name the game just loaded;
            // backupList is not used.
            MarketManager.Instance.LoadRun(fileName);
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileCreate))]
    [HarmonyPostfix]
    private static void SaveFileCreatePostfix()
    {
        // A newly created save file starts the market with fresh run state, the same reset that
        // follows ResetAllStats.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            MarketManager.Instance.ResetRunState();
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ResetAllStats))]
    [HarmonyPostfix]
    private static void ResetAllStatsPostfix()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            MarketManager.Instance.ResetRunState();
        }
    }

    /// <summary>
    /// After the host syncs all dictionaries, the market snapshot is broadcast to every client.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SyncAllDictionaries), new[] { typeof(bool) })]
    [HarmonyPostfix]
    private static void SyncAllDictionariesPostfix()
    {
        // Runs only on the master client, after the game's own dictionary sync has finished.
        if (SemiFunc.IsMasterClient())
        {
            MarketSync.Instance.BroadcastSnapshot();
        }
    }

    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.PlayerSpawnedRPC))]
    [HarmonyPostfix]
    private static void PlayerSpawnedPostfix(PhotonMessageInfo _info)
    {
        // Sender is the player whose spawn RPC arrived, so the snapshot goes only to that actor; a
        // null sender is skipped.
        if (PhotonNetwork.IsMasterClient && _info.Sender != null)
        {
            MarketSync.Instance.SendSnapshotToActor(_info.Sender.ActorNumber);
        }
    }

    /// <summary>
    /// Notifies the market when the shop is entered after a completed, non-failed level.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    [HarmonyPostfix]
    private static void ChangeLevelPostfix(RunManager __instance, bool _completedLevel, bool _levelFailed)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // All three conditions must hold: the level was completed, it was not failed, and the new
        // current level is a shop.
        if (_completedLevel && !_levelFailed && SemiFunc.IsLevelShop(__instance.levelCurrent))
        {
            MarketManager.Instance.OnEnteredShopAfterRun(__instance.levelsCompleted);
        }
    }
}
