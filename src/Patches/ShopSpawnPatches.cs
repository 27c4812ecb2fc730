/*
 * Spawns the hub terminal once per shop visit, after waiting for the shop to settle; on
 * multiplayer clients it then asks the master for a snapshot. Two static flags block duplicate
 * spawns and are cleared on each scene switch.
 */
namespace RepoMarketHub.Patches;

using System.Collections;
using HarmonyLib;
using RepoMarketHub.Localization;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using UnityEngine;

/// <summary>
/// Spawns the hub terminal in the shop after level generation.
/// </summary>
[HarmonyPatch]
internal static class ShopSpawnPatches
{
    private static HubTerminalController? _activeTerminal;
    private static bool _spawnQueued;

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.OnLevelGenDone))]
    [HarmonyPostfix]
    private static void OnLevelGenDonePostfix()
    {
        // Skips levels that are not a shop, a spawn already waiting in the coroutine, and a
        // terminal already built in this scene.
        if (!SemiFunc.RunIsShop() || _spawnQueued || _activeTerminal != null)
        {
            return;
        }

        _spawnQueued = true;
        Plugin.Instance.StartCoroutine(SpawnTerminalAfterShopSettles());
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch))]
    [HarmonyPrefix]
    private static void OnSceneSwitchPrefix()
    {
        _spawnQueued = false;
        _activeTerminal = null;
    }

    private static IEnumerator SpawnTerminalAfterShopSettles()
    {
        var elapsed = 0f;
        // Waits frame by frame, for up to 3 seconds of game time, for ShopManager and its
        // extraction point, then spawns after a further 0.25 s even if they never appeared.
        while (elapsed < 3f && (ShopManager.instance == null || ShopManager.instance.extractionPoint == null))
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        yield return new WaitForSeconds(0.25f);

        _spawnQueued = false;
        // The scene may have changed during the wait, so both checks are repeated.
        if (!SemiFunc.RunIsShop() || _activeTerminal != null)
        {
            yield break;
        }

        ModLocalization.RefreshLanguage(null);
        _activeTerminal = ShopTerminalBuilder.SpawnInShop();

        if (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient())
        {
            MarketSync.Instance?.SendToMaster(MarketNetOp.RequestSnapshot, string.Empty);
        }
    }
}
