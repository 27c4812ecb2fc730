namespace RepoMarketHub.Patches;

using System;
using HarmonyLib;
using UnityEngine;

using RepoMarketHub.Services;

/// <summary>
/// Lets the shop's budget rolls feel the player's warehouse items.
///
/// Two touchpoints, both wrapped around stock generation only:
/// 1. ShopManager.GetAllItemsFromStatsManager — items are rolled against cash + warehouse.
/// 2. SemiFunc.StatGetRunCurrency (while rolling an upgrade stand) — the read is transient (no setter),
///    so the economy HUD and everything else stay untouched.
/// </summary>
[HarmonyPatch]
internal static class ShopBudgetPatches
{
    /// <summary>
    /// The depth is per thread. It is a counter rather than a flag, so nested rolls stay marked
    /// until the outermost one ends.
    /// </summary>
    [ThreadStatic]
    private static int _upgradeStandRollDepth;

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
    [HarmonyPrefix]
    private static void ShopManager_GetAllItems_Prefix(ShopManager __instance, out int __state)
    {
        // The real cash is captured before any change. The finalizer restores it even if stock
        // generation throws. For example, 20K cash plus 15K of warehouse goods rolls against 35K,
        // then returns to 20K.
        __state = __instance.totalCurrency;

        // Clients keep the value unchanged, and the finalizer writes back the same value.
        if (!SemiFunc.IsMasterClientOrSingleplayer()
            || MarketManager.Instance == null)
        {
            return;
        }

        var bonusK = MarketManager.Instance.GetTotalWarehouseSellValueK();
        if (bonusK > 0)
        {
            __instance.totalCurrency = __state + bonusK;
            Plugin.Log.LogDebug($"[ShopBudget] Evaluating shop assortment with cash=${__state}K + warehouse=${bonusK}K => ${__instance.totalCurrency}K.");
        }
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
    [HarmonyFinalizer]
    private static void ShopManager_GetAllItems_Finalizer(ShopManager __instance, int __state)
    {
        __instance.totalCurrency = __state;
    }

    // Adds the warehouse value to SemiFunc.StatGetRunCurrency only while an upgrade-stand roll is running.
    [HarmonyPatch(typeof(UpgradeStand), nameof(UpgradeStand.GetWeightedUpgradeExcluding))]
    [HarmonyPrefix]
    private static void UpgradeStand_GetWeighted_Prefix()
    {
        _upgradeStandRollDepth++;
    }

    [HarmonyPatch(typeof(UpgradeStand), nameof(UpgradeStand.GetWeightedUpgradeExcluding))]
    [HarmonyFinalizer]
    private static void UpgradeStand_GetWeighted_Finalizer()
    {
        // The clamp keeps the depth from going negative.
        if (_upgradeStandRollDepth > 0)
        {
            _upgradeStandRollDepth--;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.StatGetRunCurrency))]
    [HarmonyPostfix]
    private static void SemiFunc_StatGetRunCurrency_Postfix(ref int __result)
    {
        if (_upgradeStandRollDepth <= 0
            // No host gate: this read is transient (no setter), so it can't touch replicated economy state.
            || MarketManager.Instance == null)
        {
            return;
        }

        var bonusK = MarketManager.Instance.GetTotalWarehouseSellValueK();
        if (bonusK > 0)
        {
            __result += bonusK;
        }
    }
}
