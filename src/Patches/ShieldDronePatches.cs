/*
 * Harmony hooks that keep the shield drone item registered, pooled and named, and let it stop
 * valuables from breaking. Registration is requested when items load, when the shop initialises,
 * when a level starts and when the pool spawns the drone's resource path. Pool registration runs
 * before each of the level generator's prefab preparation and loading steps. Display names are
 * rewritten after item setup and after each localisation refresh, and on the host a valuable's
 * Break is skipped when the drone absorbs the hit.
 */
namespace RepoMarketHub.Patches;

using HarmonyLib;
using UnityEngine;

using RepoMarketHub.Drones;
using RepoMarketHub.Localization;

[HarmonyPatch]
public static class ShieldDronePatches
{
    /// <summary>
    /// Targets the method by its string name and passes the StatsManager that has just loaded the
    /// items on to the registry.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
    [HarmonyPostfix]
    private static void StatsManager_LoadItemsFromFolder_Postfix(StatsManager __instance)
    {
        ShieldDroneRegistry.EnsureRegistered(__instance);
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.ShopInitialize), typeof(System.Collections.Generic.List<PunManager.ItemSpawn>))]
    [HarmonyPrefix]
    private static void ShopManager_ShopInitialize_Prefix()
    {
        // No StatsManager is at hand here, so null is passed.
        ShieldDroneRegistry.EnsureRegistered(null);
    }

    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    [HarmonyPostfix]
    private static void LevelGenerator_Start_Postfix()
    {
        ShieldDroneRegistry.EnsureRegistered(null);
    }

    [HarmonyPatch(typeof(LevelGenerator), "PrefabsPrepare")]
    [HarmonyPrefix]
    private static void LevelGenerator_PrefabsPrepare_Prefix()
    {
        // Runs before prefab preparation, so the drone's pool entries are registered before the
        // generator prepares prefabs.
        ShieldDroneRegistry.RegisterPools();
    }

    [HarmonyPatch(typeof(LevelGenerator), "PrefabsLoad")]
    [HarmonyPrefix]
    private static void LevelGenerator_PrefabsLoad_Prefix()
    {
        ShieldDroneRegistry.RegisterPools();
    }

    [HarmonyPatch(typeof(LevelGenerator), "PrefabsLoadRPC")]
    [HarmonyPrefix]
    private static void LevelGenerator_PrefabsLoadRPC_Prefix()
    {
        // Covers the RPC path of prefab loading, so pools are also registered on that route.
        ShieldDroneRegistry.RegisterPools();
    }

    [HarmonyPatch(typeof(MultiplayerPool), nameof(MultiplayerPool.Instantiate))]
    [HarmonyPrefix]
    private static void MultiplayerPool_Instantiate_Prefix(string prefabId)
    {
        // Only spawns of the drone's resource path trigger registration; every other prefab id
        // passes straight through.
        if (prefabId == ShieldDroneRegistry.ResourcePath)
        {
            ShieldDroneRegistry.EnsureRegistered(null);
        }
    }

    // Re-apply the shield drone's display name after the game's own localisation pass.
    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.RefreshLocalizations))]
    [HarmonyPostfix]
    private static void ItemAttributes_RefreshLocalizations_Postfix(ItemAttributes __instance)
    {
        ApplyShieldDroneLocalization(__instance);
    }

    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.StartSetup))]
    [HarmonyPostfix]
    private static void ItemAttributes_StartSetup_Postfix(ItemAttributes __instance)
    {
        ApplyShieldDroneLocalization(__instance);
    }

    private static void ApplyShieldDroneLocalization(ItemAttributes? attrs)
    {
        if (attrs == null)
        {
            return;
        }

        // Matches either the attribute's own asset name or the linked item's name, so an instance
        // whose itemAssetName differs is still caught through its item.
        var isShieldDrone = attrs.itemAssetName == ShieldDroneRegistry.ItemAssetName
            || (attrs.item != null && attrs.item.name == ShieldDroneRegistry.ItemAssetName);

        if (!isShieldDrone)
        {
            return;
        }

        var name = ShieldDroneRegistry.GetLocalizedDisplayName();
        // Both the cached name and the shown name are overwritten, so either read returns the
        // localised drone name.
        attrs.cachedItemName = name;
        attrs.itemName = name;
    }

    // Runs before the original break; returning false suppresses it when a shield absorbs the impact.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Break))]
    [HarmonyPrefix]
    private static bool PhysGrabObjectImpactDetector_Break_Prefix(
        PhysGrabObjectImpactDetector __instance,
        Vector3 _contactPoint,
        int breakLevel,
        bool _forceBreak)
    {
        // Host-authoritative: clients always run the original Break.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return true;
        }

        // Only valuables that have a PhysGrabObject can have a shield absorb their impact.
        if (__instance == null || !__instance.isValuable || __instance.physGrabObject == null)
        {
            return true;
        }

        // Unless forced, indestructible or spawn-protected objects keep the original behaviour.
        if (!_forceBreak)
        {
            if (__instance.isIndestructible || __instance.destroyDisable || __instance.indestructibleSpawnTimer > 0f)
            {
                return true;
            }
        }

        // A true result means the shield took the hit, so returning false skips the original
        // Break.
        if (ShieldBarrierDrone.TryAbsorbImpact(__instance, _contactPoint, breakLevel))
        {
            return false;
        }

        return true;
    }
}
