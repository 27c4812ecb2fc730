/*
 * Two coroutines of the self-test runner drive the running game and record each outcome through
 * AssertCheck, which takes a check name, a pass flag and a detail string. The first checks the hub
 * terminal's tabs, the Shield Drone's registration and icon, the rebuilding of a cached valuable
 * icon, the shop's spawned items and catalog pricing at several budgets, a Black Market purchase
 * and the GZip snapshot codec. The second places a Shield Drone over a breakable valuable in a
 * level, then lands light, medium and heavy hits to check charge drain, breaking, damage while
 * broken and recovery. Both yield frames or real-time waits between steps so game components
 * update before their state is read. The shop budget and run currency changed by the shop audit
 * are restored before the Black Market step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RepoMarketHub.Data;
using RepoMarketHub.Services;
using RepoMarketHub.Crypto;
using RepoMarketHub.Drones;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using UnityEngine;

namespace RepoMarketHub.Testing;

public sealed partial class SelfTestRunner : MonoBehaviour
{
    /// <summary>
    /// Checks run one after another, and a failed check does not stop later ones. Only the tab
    /// cycle is skipped when no terminal exists.
    /// </summary>
    private IEnumerator VerifyShopSystemsCoroutine()
    {
        // Only the first terminal found is examined. The detail string reports its world position.
        var terminal = FindFirstObjectByType<HubTerminalController>();
        AssertCheck("TerminalSpawned", terminal != null, terminal != null
            ? $"Found at {terminal.transform.position}"
            : "Missing");
        if (terminal != null)
        {
            // Every panel must survive a full tab cycle.
            terminal.SwitchTab(TerminalTab.LiveMarket);
            // Each yield gives the switched tab one frame before the next switch.
            yield return null;
            terminal.SwitchTab(TerminalTab.BlackMarket);
            yield return null;
            terminal.SwitchTab(TerminalTab.Expeditions);
            yield return null;
            // The isometric image, its sprite and both nodes are read while Expeditions is still
            // the current tab, before moving on to Warehouse.
            bool isoOk = terminal.ExpIsometricRoomImage != null
                && terminal.ExpIsometricRoomImage.sprite != null
                && terminal.ExpExtractionsNode != null
                && terminal.ExpMonstersNode != null;
            terminal.SwitchTab(TerminalTab.Warehouse);
            yield return null;
            // The detail prints the sprite rect rounded with F0. For example, a 512.4 by 256 rect
            // prints as 512x256.
            AssertCheck("TerminalTabSwitch", isoOk,
                "Switched all 4 tabs; isometricRoomSprite=" +
                (isoOk ? $"{terminal.ExpIsometricRoomImage.sprite.rect.width:F0}x{terminal.ExpIsometricRoomImage.sprite.rect.height:F0}" : "missing"));
        }

        // Shield Drone registry: StatsManager definition + level pool bootstrap + icon
        var inItemDictionary = StatsManager.instance.itemDictionary.TryGetValue("Item Shield Drone", out var droneRef) && droneRef != null;
        // The item dictionary is keyed by the bare name, while both level pools use the "Items/"
        // prefixed key.
        var inLevelPool = RunManager.instance.singleplayerPool.ContainsKey("Items/Item Shield Drone");
        var inMultiPool = RunManager.instance.multiplayerPool.ResourceCache.ContainsKey("Items/Item Shield Drone");
        // The icon is requested only after the dictionary lookup succeeded, because droneRef is
        // unusable otherwise.
        var droneIcon = inItemDictionary ? ItemIconProvider.GetOrCreateShopItemIcon(droneRef) : null;
        AssertCheck("ShieldDroneRegistry", inItemDictionary && inLevelPool && inMultiPool
            && ShieldDroneRegistry.TemplatePrefab != null && droneIcon != null,
            $"dict={inItemDictionary}, spPool={inLevelPool}, mpPool={inMultiPool}, icon={(droneIcon != null ? droneIcon.rect.size.ToString() : "null")}");

        // Icon persistence: evict the in-memory sprite and its cache file, then rehydrate it
        ItemIconProvider.EvictValuableCacheForTest("SealedCryptoCase", deleteDiskCache: true);
        // Passing needs three things: a sprite with a texture, hydrated reported true, and at
        // least one visible pixel.
        var persistedOk = ItemIconProvider.TryHydrateValuableIcon("SealedCryptoCase", out var caseSprite, out var hydrated)
            && caseSprite != null && caseSprite.texture != null;
        var visible = false;
        // GetPixels32 requires a readable texture, so an unreadable one leaves visible false and
        // the check fails.
        if (persistedOk && caseSprite!.texture!.isReadable)
        {
            var pixels = caseSprite.texture.GetPixels32();
            // Any pixel with alpha above 20 out of 255 counts as visible, so an icon that is
            // entirely transparent fails.
            visible = pixels.Any(p => p.a > 20);
        }

        AssertCheck("ColdShopCryptoCaseIcon", persistedOk && hydrated && visible,
            $"ok={persistedOk}, rendered={hydrated}, readable={persistedOk && caseSprite!.texture!.isReadable}, visiblePixels={visible}, templateLoaded={CryptoCaseRegistry.TemplatePrefab != null}");

        // Shop flow: tally the ItemAttributes spawned in the shop scene
        var shopItems = FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
            .Where(a => a != null && a.item != null).ToList();
        // Each entry reads like Name($12K), using the item's value in thousands.
        var itemDesc = string.Join(", ", shopItems.Select(a => $"{a.itemAssetName}(${a.value}K)"));
        Plugin.Log.LogInfo($"[SelfTest] Shop spawned {shopItems.Count} ItemAttributes (currency=${SemiFunc.StatGetRunCurrency()}K): {itemDesc}");
        // The check passes with four or more spawned items and a live ShopManager.
        AssertCheck("ShopPopulatedCleanly", shopItems.Count >= 4 && ShopManager.instance != null,
            $"spawned={shopItems.Count}, items=[{itemDesc}]");

        // Shop catalog balance audit: reads the game's own item pool and upgrade pricing
        if (ShopManager.instance != null)
        {
            // Everything in this block only logs, except the final warehouse budget check.
            var sm = ShopManager.instance;
            Plugin.Log.LogInfo($"[SelfTest] [ShopAudit] Quotas: target={sm.itemSpawnTargetAmount}, consumables={sm.itemConsumablesAmount}, upgrades={sm.itemUpgradesAmount}, healthPacks={sm.itemHealthPacksAmount}, valueMult={sm.itemValueMultiplier}, upgradeInc={sm.upgradeValueIncrease}");
            var upgradeDefs = StatsManager.instance.itemDictionary.Values
                .Where(x => x != null && x.itemType == SemiFunc.itemType.item_upgrade)
                .OrderBy(x => x!.name)
                .ToList();
            foreach (var up in upgradeDefs)
            {
                // Base price in thousands is valueMax divided by 1000, then scaled by
                // itemValueMultiplier. For example, valueMax 3000 with multiplier 4 gives 12,
                // which UpgradeValueGet then turns into the effective price. A definition without
                // a value prices at 0 and logs valMax as -1.
                var basePriceK = (up!.value != null ? up.value.valueMax : 0f) / 1000f * sm.itemValueMultiplier;
                var effectivePriceK = sm.UpgradeValueGet(basePriceK, up);
                Plugin.Log.LogInfo($"[SelfTest] [ShopAudit] UpgradeDef: {up.name} | vol={up.itemVolume} | valMax={(up.value != null ? up.value.valueMax : -1f)} -> ${effectivePriceK:F0}K | maxShop={up.maxAmountInShop} | maxPurch={up.maxPurchase}({up.maxPurchaseAmount}) | minPlayers={up.minPlayerCount} | secret={up.itemSecretShopType}");
            }

            // The real run currency is saved so that totalCurrency can be put back after the
            // synthetic budgets.
            var savedCurrency = SemiFunc.StatGetRunCurrency();
            // The item pools are rebuilt at budgets 0, 5 and 500 and only logged, with no pass or
            // fail.
            foreach (var testBudget in new[] { 0, 5, 500 })
            {
                sm.totalCurrency = testBudget;
                sm.GetAllItemsFromStatsManager();
                // Upgrades are grouped by name, so two entries named Foo print as Foox2.
                var upgrades = string.Join(", ", sm.potentialItemUpgrades.GroupBy(x => x.name, (name, g) => $"{name}x{g.Count()}"));
                Plugin.Log.LogInfo($"[SelfTest] [ShopAudit] GetAllItems @ ${testBudget}K -> potentialItems={sm.potentialItems.Count}, upgrades={sm.potentialItemUpgrades.Count} [{upgrades}], consumables={sm.potentialItemConsumables.Count}, hp={sm.potentialItemHealthPacks.Count}");
            }

            // Restore the session's ground truth for the rest of the shop
            sm.totalCurrency = savedCurrency;
            // The pools are rebuilt at the real budget so the stand and warehouse steps start from
            // the session's own state.
            sm.GetAllItemsFromStatsManager();

            // Live UpgradeStand reroll audit at two run budgets.
            var stand = FindFirstObjectByType<UpgradeStand>();
            if (stand != null)
            {
                // The run currency is a separate value from sm.totalCurrency and is saved on its
                // own for the reroll audit.
                var prevTotal = SemiFunc.StatGetRunCurrency();
                SemiFunc.StatSetRunCurrency(5);
                // Unity destroys objects at the end of the frame, so the yield keeps old upgrades
                // out of the spawn and the count that follow.
                stand.CacheAndDestroyUpgrades();
                yield return null;
                stand.SpawnNewUpgrades();
                yield return null;
                // This counts every ItemUpgrade in the scene, not only those on this stand.
                // Upgrades without a resolvable item name count as "?".
                var rerollUpgrades = string.Join(", ", FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None)
                    .Select(u => u.GetComponent<ItemAttributes>()?.item?.name ?? "?")
                    .GroupBy(n => n, (n, g) => $"{n}x{g.Count()}"));
                Plugin.Log.LogInfo($"[SelfTest] [ShopAudit] UpgradeStand Reroll @ $5K: {rerollUpgrades}");

                SemiFunc.StatSetRunCurrency(0);
                stand.CacheAndDestroyUpgrades();
                yield return null;
                stand.SpawnNewUpgrades();
                yield return null;
                var rerollUpgradesAtZero = string.Join(", ", FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None)
                    .Select(u => u.GetComponent<ItemAttributes>()?.item?.name ?? "?")
                    .GroupBy(n => n, (n, g) => $"{n}x{g.Count()}"));
                Plugin.Log.LogInfo($"[SelfTest] [ShopAudit] UpgradeStand Reroll @ $0K: {rerollUpgradesAtZero}");

                // The run currency is restored whether or not the rerolls produced upgrades.
                SemiFunc.StatSetRunCurrency(prevTotal);
            }
            else
            {
                Plugin.Log.LogWarning("[SelfTest] [ShopAudit] No UpgradeStand found in shop scene.");
            }

            // Unhacked Warehouse valuables must top up the shop budget too.
            // Mocks 2 unhacked valuables via the MarketSync singleton so this stays deterministic.
            var tempIds = new List<string>();
            // Two entries with distinct ids, selftest_budget_0 and selftest_budget_1, are created.
            // Their ids are kept so exactly these entries can be removed later.
            for (var i = 0; i < 2; i++)
            {
                var mockWarehouseItem = new WarehouseItem
                {
                    Id = $"selftest_budget_{i}",
                    PrefabKey = "Valuable Diamond",
                    DisplayNameEn = "Test Val",
                    DisplayNameRu = "Тест",
                    Category = ItemCategory.Jewelry,
                    ExtractedValue = 30000f,
                    OriginalValue = 30000f,
                    HackKind = HackKind.Appraise,
                    HackStatus = HackStatus.Unhacked,
                    HackValueMultiplier = 1.0f
                };
                tempIds.Add(mockWarehouseItem.Id);
                // The mocks go straight into the shared warehouse list that the shop rebuild
                // reads.
                MarketSync.Instance.CurrentState.Warehouse.Add(mockWarehouseItem);
            }

            // With the shop budget at zero, any pool growth must come from the mock warehouse
            // entries.
            sm.totalCurrency = 0;
            sm.GetAllItemsFromStatsManager();
            var warehouseOnlyCount = sm.potentialItems.Count;
            var warehouseOnlyUpgrades = sm.potentialItemUpgrades.Count;
            // This is read right after the rebuild, so passing requires that the rebuild did not
            // write warehouse value into totalCurrency.
            var totalCurrencyStillZero = sm.totalCurrency == 0;
            // The mocks are removed and the budget rebuilt before asserting, so shared state is
            // cleaned up whatever the outcome.
            MarketSync.Instance.CurrentState.Warehouse.RemoveAll(x => tempIds.Contains(x.Id));
            sm.totalCurrency = savedCurrency;
            sm.GetAllItemsFromStatsManager();

            // The pools must reach at least 16 upgrades and 35 items with only the warehouse
            // entries funding them.
            AssertCheck("WarehouseShopBudgetApplied",
                totalCurrencyStillZero && warehouseOnlyUpgrades >= 16 && warehouseOnlyCount >= 35,
                $"$0K+Warehouse => items={warehouseOnlyCount}, upgrades={warehouseOnlyUpgrades}, totalCurrencyRestored={(totalCurrencyStillZero ? "0" : sm.totalCurrency.ToString())}");
        }

        // Black Market wholesale purchase of the Shield Drone (real ExecutePurchase path)
        MarketManager.Instance.UnlockBlackMarketByPayment("SelfTest");
        // The Black Market is unlocked just above so that the offer list can include the drone.
        var offers = BlackMarketService.GetOffers();
        var shieldOffer = offers.FirstOrDefault(o => o.ItemAssetName == "Item Shield Drone");
        // hasOffer relies on Item being null when no offer matched the asset name.
        var hasOffer = shieldOffer.Item != null;
        // Currency is read before the purchase so the check can require it to drop.
        var currencyBeforeBuy = SemiFunc.StatGetRunCurrency();
        if (hasOffer)
        {
            BlackMarketService.ExecutePurchase("Item Shield Drone", "SelfTest");
            yield return null; // let the purchase settle for a frame
        }
        var currencyAfterBuy = SemiFunc.StatGetRunCurrency();
        // GetValueOrDefault gives 0 when the drone was never recorded as purchased.
        var purchasedCount = StatsManager.instance.itemsPurchased.GetValueOrDefault("Item Shield Drone", 0);
        // The spawn check accepts any ShieldBarrierDrone found in the scene.
        var droneSpawned = FindObjectsByType<ShieldBarrierDrone>(FindObjectsSortMode.None).FirstOrDefault();
        AssertCheck("BlackMarketShieldPurchase",
            hasOffer && purchasedCount > 0 && currencyAfterBuy < currencyBeforeBuy && droneSpawned != null,
            $"offerPrice={(hasOffer ? shieldOffer.PriceK : -1)}K, currency {currencyBeforeBuy}->{currencyAfterBuy}, purchased={purchasedCount}, spawned={droneSpawned != null}");

        // GZip snapshot codec: padded payload must round-trip through CompressUtf8/DecompressUtf8
        var syntheticJson = Newtonsoft.Json.JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
        // Appending 40000 'A' characters gives a highly repetitive tail. GZip should therefore
        // come out shorter than the raw length, and the round trip must match exactly.
        var syntheticPayload = syntheticJson + new string('A', 40000);
        var compressed = MarketSync.CompressUtf8(syntheticPayload);
        var decompressed = MarketSync.DecompressUtf8(compressed);
        AssertCheck("GZipSnapshotCodec", compressed.Length < syntheticPayload.Length && decompressed == syntheticPayload,
            $"raw={syntheticPayload.Length}B, gz={compressed.Length}B");
    }

    /// <summary>
    /// Each stage asserts on the valuable's value and the shield's state after a real-time wait, so
    /// the stages must stay in this order.
    /// </summary>
    private IEnumerator VerifyShieldDroneCombatCoroutine()
    {
        // Pick a breakable valuable worth at least 500
        var targetValuable = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .FirstOrDefault(v =>
            {
                // Null valuables and those worth under 500 are rejected first.
                if (v == null || v.dollarValueCurrent < 500f)
                {
                    return false;
                }

                var impact = v.GetComponent<PhysGrabObjectImpactDetector>();
                // The valuable also needs an impact detector flagged as valuable with
                // destroyDisable off.
                return impact != null && impact.isValuable && !impact.destroyDisable;
            });
        AssertCheck("LevelValuableFound", targetValuable != null,
            targetValuable != null
                ? $"{targetValuable.name} value={targetValuable.dollarValueCurrent:F0}"
                : "No valid valuable in level");
        // Without a target or a drone template, the coroutine ends after the single
        // LevelValuableFound check.
        if (targetValuable == null || ShieldDroneRegistry.TemplatePrefab == null)
        {
            yield break;
        }

        var valPhys = targetValuable.GetComponent<PhysGrabObject>();
        var detector = targetValuable.GetComponent<PhysGrabObjectImpactDetector>();

        // Make the valuable breakable so hits can reach it.
        detector.indestructibleSpawnTimer = 0f;
        detector.isIndestructible = false;
        // This is called after both detector fields are cleared.
        valPhys.ResetIndestructible();
        // This baseline is the value every later absorbed hit must leave unchanged.
        var initialVal = targetValuable.dollarValueCurrent;

        // Spawn the shield directly above it
        var droneGo = Instantiate(ShieldDroneRegistry.TemplatePrefab!, valPhys.transform.position + Vector3.up * 0.75f, Quaternion.identity);
        // Two frames pass before the drone's components are read.
        yield return null;
        yield return null;

        var itemDrone = droneGo.GetComponent<ItemDrone>();
        var equippable = droneGo.GetComponent<ItemEquippable>();
        var shield = droneGo.GetComponent<ShieldBarrierDrone>();
        // A fresh drone must report charge 100. Approximately absorbs float rounding.
        AssertCheck("ShieldDroneSpawnedInLevel", itemDrone != null && shield != null && Mathf.Approximately(shield.ShieldCharge, 100f),
            $"charge={(shield != null ? shield.ShieldCharge : -1f)}");
        if (itemDrone == null || shield == null)
        {
            yield break;
        }

        // Activate the drone and point its magnet at the valuable directly.
        if (equippable != null)
        {
            // The equipped flag is cleared only when the drone has an ItemEquippable.
            equippable.isEquipped = false;
        }

        itemDrone.itemActivated = true;
        itemDrone.magnetActive = true;
        // The target is assigned directly rather than found by the drone.
        itemDrone.magnetTargetPhysGrabObject = valPhys;
        yield return null;
        yield return null;

        // Levitation: timerZeroGravity must be refreshed while target is alive
        var droneBody = droneGo.GetComponent<PhysGrabObject>();
        var levitates = droneBody != null && droneBody.timerZeroGravity > 0f;
        AssertCheck("ShieldDroneLevitates", levitates, $"timerZeroGravity={(droneBody != null ? droneBody.timerZeroGravity : -1f):F3}");

        // Beam and icon must start out blue.
        var beamColorOnSpawn = itemDrone.lineBetweenTwoPoints != null ? itemDrone.lineBetweenTwoPoints.lineColor : Color.clear;
        // A missing switch transform gives Color.clear, which fails the blue test because 0 > 0 is
        // false.
        var iconColorOnSpawn = itemDrone.onSwitchTransform != null
            ? itemDrone.onSwitchTransform.GetComponent<Renderer>().material.GetColor("_EmissionColor")
            : Color.clear;
        // Blue must exceed 1.8 times red for both colors. For example, (0.2, 0.5, 0.9) passes
        // because 0.9 > 0.36.
        AssertCheck("ShieldInitialColorBlue", beamColorOnSpawn.b > beamColorOnSpawn.r * 1.8f && iconColorOnSpawn.b > iconColorOnSpawn.r * 1.8f,
            $"beam=({beamColorOnSpawn.r:F2},{beamColorOnSpawn.g:F2},{beamColorOnSpawn.b:F2}), icon=({iconColorOnSpawn.r:F2},{iconColorOnSpawn.g:F2},{iconColorOnSpawn.b:F2})");

        // IsActivelyProtecting is called twice: once for the pass flag and once for the detail.
        AssertCheck("ShieldActiveProtection", shield.IsActivelyProtecting(valPhys), $"isActivelyProtecting={shield.IsActivelyProtecting(valPhys)}");

        // === Light hit: absorbed by the shield, charge drops to about 75% ===
        detector.BreakLight(valPhys.centerPoint, false);
        // Real-time waits ignore Time.timeScale, so the gaps between hits stay fixed.
        yield return new WaitForSecondsRealtime(0.15f);

        var rippleSpawned = FindObjectsByType<ShieldRippleEffect>(FindObjectsSortMode.None).Length > 0;
        // Passing needs the value unchanged, charge between 73 and 77, and at least one ripple
        // effect in the scene.
        AssertCheck("ShieldHitLight25",
            Mathf.Approximately(targetValuable.dollarValueCurrent, initialVal) && shield.ShieldCharge <= 77f && shield.ShieldCharge >= 73f && rippleSpawned,
            $"value={targetValuable.dollarValueCurrent:F0}/{initialVal:F0}, charge={shield.ShieldCharge:F1}%, rippleFx={rippleSpawned}");

        // === Medium hit: also absorbed, charge drops to about 35% ===
        detector.BreakMedium(valPhys.centerPoint, false);
        yield return new WaitForSecondsRealtime(0.15f);

        // After the medium hit, charge must sit between 33 and 39, and the shield must not yet be
        // broken.
        AssertCheck("ShieldHitMedium40",
            Mathf.Approximately(targetValuable.dollarValueCurrent, initialVal) && shield.ShieldCharge <= 39f && shield.ShieldCharge >= 33f && !shield.IsBroken,
            $"value={targetValuable.dollarValueCurrent:F0}/{initialVal:F0}, charge={shield.ShieldCharge:F1}%, broken={shield.IsBroken}");

        // === Heavy hit: absorbed, but the shield is drained and breaks ===
        detector.BreakHeavy(valPhys.centerPoint, false, 0f);
        // The heavy hit gets a longer wait than the lighter hits before checking.
        yield return new WaitForSecondsRealtime(0.25f);

        // The heavy hit must be fully soaked: the value is unchanged even though the charge ends
        // near 0 and the shield is broken.
        AssertCheck("ShieldHitHeavy65ShatterSoaked",
            Mathf.Approximately(targetValuable.dollarValueCurrent, initialVal)
            && Mathf.Approximately(shield.ShieldCharge, 0f)
            && shield.IsBroken,
            $"value={targetValuable.dollarValueCurrent:F0}/{initialVal:F0}, charge={shield.ShieldCharge:F1}%, broken={shield.IsBroken}");

        // Wait a moment, then hit the valuable while the shield is still broken
        yield return new WaitForSecondsRealtime(0.45f);

        // This second medium hit lands while the shield is still broken.
        detector.BreakMedium(valPhys.centerPoint, false);
        yield return new WaitForSecondsRealtime(0.1f);

        var brokenHitVal = targetValuable.dollarValueCurrent;
        // The value must fall strictly below the original baseline, with the shield still reported
        // broken.
        AssertCheck("BrokenShieldAllowsDamage", shield.IsBroken && brokenHitVal < initialVal,
            $"value dropped {initialVal:F0} -> {brokenHitVal:F0}, broken={shield.IsBroken}");

        // Let the shield reboot
        yield return new WaitForSecondsRealtime(2.85f);

        // After the reboot a light hit must be absorbed again
        var recovered = !shield.IsBroken && shield.ShieldCharge > 0f;
        // Charge and value are captured before the hit. recovered is judged before it as well.
        var preHit5Charge = shield.ShieldCharge;
        var preHit5Val = targetValuable.dollarValueCurrent;
        detector.BreakLight(valPhys.centerPoint, false);
        yield return new WaitForSecondsRealtime(0.12f);
        // Only recovery and an unchanged value decide the result. The charge after the hit is
        // logged only.
        AssertCheck("ShieldRebootAndResumeProtection",
            recovered && Mathf.Approximately(targetValuable.dollarValueCurrent, preHit5Val),
            $"recovered={recovered} ({preHit5Charge:F1}%), chargeAfterHit={shield.ShieldCharge:F1}%, value={targetValuable.dollarValueCurrent:F0}/{preHit5Val:F0}");
    }

}
