/*
 * Self-tests that drive the market hub through its network event handler and shop API, then check
 * the state that results. The first coroutine saves the game mode, hub state and run currency. It
 * then runs three guarded blocks in order: client requests replayed through HandleMarketEventData
 * on a fresh snapshot, a gzip snapshot split into chunks and fed back as a late-joining client
 * would get it, and a free-item value RPC. Game mode is put back after each block, but hub state
 * and currency only in the third block's finally. After that it yields to a chain of further
 * checks that ends with the economy test, which prices, sells and hacks identical warehouse items
 * and restores its own snapshot.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RepoMarketHub.Data;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using UnityEngine;

namespace RepoMarketHub.Testing
{
  public sealed partial class SelfTestRunner : MonoBehaviour
  {
    /// <summary>
    /// Runs the cooperative shop checks one after another, each recorded through AssertCheck, and
    /// then hands control to the later verification coroutines in a fixed order.
    /// </summary>
    private System.Collections.IEnumerator VerifyCoopEmulationShopCoroutine()
    {
      // Falls back to game mode 0 when there is no GameManager, so each finally below restores 0
      // in that case.
      int savedGameMode = GameManager.instance == null ? 0 : GameManager.instance.gameMode;
      // Kept as JSON so the third block's finally can rebuild the whole snapshot, since the live
      // state is replaced and changed in place by the blocks in between.
      string savedHubJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
      int savedMoney = SemiFunc.StatGetRunCurrency();
      bool coopClientToMasterPassed = false;
      string coopClientToMasterDetail = string.Empty;
      try
      {
        // Each check below starts from an empty snapshot plus a seeded catalog, so any result
        // comes only from the events this test sends.
        MarketSync.Instance.ReplaceState(new HubSnapshot());
        MarketManager.Instance.EnsureCatalogSeeded(allowInitialMacroRoll: true);
        // The crypto checks later look up a sealed crypto case in the warehouse after these calls;
        // if none is there, those checks fail instead of throwing.
        MarketManager.Instance.CaptureSealedCryptoCase(null);

        WarehouseItem testVal = new WarehouseItem
        {
          Id = "coop_test_val",
          PrefabKey = "Valuable Diamond",
          DisplayNameEn = "Coop Gem",
          DisplayNameRu = "Самоцвет Кооп",
          Category = ItemCategory.Jewelry,
          OriginalValue = 40000f,
          ExtractedValue = 40000f,
          HackKind = HackKind.None,
          HackStatus = HackStatus.Unhacked,
          HackValueMultiplier = 1f
        };
        MarketSync.Instance.CurrentState.Warehouse.Add(testVal);

        // Event 9 is sent twice with the same payload. The pass condition wants currency 300 to
        // become 293 and the next extraction tier to be 1, so the repeat must not charge a second
        // time.
        SemiFunc.StatSetRunCurrency(300);
        MarketSync.Instance.HandleMarketEventData(new object?[] { (byte)9, "0:1" }, 2);
        MarketSync.Instance.HandleMarketEventData(new object?[] { (byte)9, "0:1" }, 2);
        int afterExtractionBuy = SemiFunc.StatGetRunCurrency();
        int extractionTierAfterBuy = MarketSync.Instance.CurrentState.Expeditions.NextRunExtractionTier;

        // Event 10 and then event 6 (this one passed 3 instead of 2) come before the black market
        // flag is read, and the check wants that flag set.
        MarketSync.Instance.HandleMarketEventData(new object?[] { (byte)10, "1" }, 2);
        MarketSync.Instance.HandleMarketEventData(new object?[] { (byte)6, string.Empty }, 3);
        bool blackMarketUnlocked = MarketSync.Instance.CurrentState.BlackMarketUnlocked;

        SemiFunc.StatSetRunCurrency(200);
        // GetValueOrDefault gives 0 when the drone was never bought, so the check that the count
        // rises by exactly one also covers a first purchase.
        int purchasedBeforeBm = StatsManager.instance.itemsPurchased
          .GetValueOrDefault("Item Shield Drone");
        MarketSync.Instance.HandleMarketEventData(
          new object?[] { (byte)7, "Item Shield Drone" },
          2);
        int purchasedAfterBm = StatsManager.instance.itemsPurchased
          .GetValueOrDefault("Item Shield Drone");

        WarehouseItem coopHotProfit = new WarehouseItem
        {
          Id = "coop_hot_profit",
          PrefabKey = "Valuable Diamond",
          DisplayNameEn = "Coop Hot Gem",
          DisplayNameRu = "Горячий самоцвет",
          Category = ItemCategory.Jewelry,
          OriginalValue = 5000f,
          ExtractedValue = 5000f,
          HackKind = HackKind.Appraise,
          HackStatus = HackStatus.Unhacked,
          HackValueMultiplier = 1f
        };
        WarehouseItem coopColdHold = new WarehouseItem
        {
          Id = "coop_cold_hold",
          PrefabKey = "Valuable Goblet",
          DisplayNameEn = "Coop Cold Goblet",
          DisplayNameRu = "Холодный кубок",
          Category = ItemCategory.Antiques,
          OriginalValue = 4000f,
          ExtractedValue = 4000f,
          HackKind = HackKind.Hack,
          HackStatus = HackStatus.Unhacked,
          HackValueMultiplier = 1f
        };
        // Jewelry demand is pushed up to 1.4 and Antiques down to 0.7, with drift set to zero. Any
        // per-prefab demand is reset to 1 so it cannot move either price.
        MarketSync.Instance.CurrentState.CategoryDemands[ItemCategory.Jewelry].BaseMultiplier = 1.4f;
        MarketSync.Instance.CurrentState.CategoryDemands[ItemCategory.Jewelry].HubDrift = 0f;
        MarketSync.Instance.CurrentState.CategoryDemands[ItemCategory.Antiques].BaseMultiplier = 0.7f;
        MarketSync.Instance.CurrentState.CategoryDemands[ItemCategory.Antiques].HubDrift = 0f;
        ItemDemandState hotDemand;
        if (MarketSync.Instance.CurrentState.ItemDemands.TryGetValue(
          coopHotProfit.PrefabKey,
          out hotDemand))
        {
          hotDemand.BaseMultiplier = 1f;
          hotDemand.HubDrift = 0f;
        }
        ItemDemandState coldDemand;
        if (MarketSync.Instance.CurrentState.ItemDemands.TryGetValue(
          coopColdHold.PrefabKey,
          out coldDemand))
        {
          coldDemand.BaseMultiplier = 1f;
          coldDemand.HubDrift = 0f;
        }
        MarketSync.Instance.CurrentState.Warehouse.Add(coopHotProfit);
        MarketSync.Instance.CurrentState.Warehouse.Add(coopColdHold);

        // After event 16 the check wants the Jewelry item gone and the Antiques item still stored,
        // so it must sell the item in the high-demand category and keep the one in the low-demand
        // category.
        MarketSync.Instance.HandleMarketEventData(
          new object?[] { (byte)16, string.Empty },
          2);

        bool coopSellProfitApplied = !MarketSync.Instance.CurrentState.Warehouse
            .Any(i => i.Id == coopHotProfit.Id)
          && MarketSync.Instance.CurrentState.Warehouse
            .Any(i => i.Id == coopColdHold.Id);

        // Event 17 on the kept goblet must take currency from 10 down to 9, change its hack status
        // and leave it in the warehouse.
        SemiFunc.StatSetRunCurrency(10);
        MarketSync.Instance.HandleMarketEventData(
          new object?[] { (byte)17, coopColdHold.Id },
          2);
        bool coopColdHoldApplied = SemiFunc.StatGetRunCurrency() == 9
          && coopColdHold.HackStatus != HackStatus.Unhacked
          && MarketSync.Instance.CurrentState.Warehouse
            .Any(i => i.Id == "coop_cold_hold");

        // After event 4 the plain gem and the goblet must both be gone while the sealed crypto
        // case stays in the warehouse.
        MarketSync.Instance.HandleMarketEventData(new object?[] { (byte)4, string.Empty }, 2);
        bool coopSellAllCleared = !MarketSync.Instance.CurrentState.Warehouse
            .Any(i => i.Id == testVal.Id)
          && !MarketSync.Instance.CurrentState.Warehouse
            .Any(i => i.Id == coopColdHold.Id);
        bool coopCryptoKept = MarketSync.Instance.CurrentState.Warehouse
          .Any(i => i.IsSealedCryptoCase);

        SemiFunc.StatSetRunCurrency(100);
        // With no case left (event 4 dropped it or none was seeded) the crack checks fail instead
        // of throwing, so the last block still restores hub state and currency.
        WarehouseItem cryptoCase = MarketSync.Instance.CurrentState.Warehouse
          .FirstOrDefault(i => i.IsSealedCryptoCase);
        if (cryptoCase != null)
          MarketSync.Instance.HandleMarketEventData(
            new object?[] { (byte)5, cryptoCase.Id },
            2);
        // Starting the crack must lower currency from 100 to 70 and mark the case as the active
        // hack item.
        bool hackStarted = cryptoCase != null && SemiFunc.StatGetRunCurrency() == 70
          && MarketSync.Instance.CurrentState.ActiveHackItemId == cryptoCase.Id;

        // Waits at most 4 seconds of unscaled time, so a paused or slowed time scale does not
        // stretch the wait. It stops early once no hack is active.
        float hackProgressWaits = 4f;
        while (hackProgressWaits > 0f
          && !string.IsNullOrEmpty(MarketSync.Instance.CurrentState.ActiveHackItemId))
        {
          hackProgressWaits -= Time.unscaledDeltaTime;
          yield return null;
        }
        // Gives one more frame after the hack clears before reading the case's sell lock and
        // crypto label.
        yield return null;

        bool cryptoCaseCracked = cryptoCase != null && !cryptoCase.IsSellLocked && !string.IsNullOrEmpty(cryptoCase.CryptoAmountLabel);
        // The mint counts as seen when any ticker entry's English text contains both "BLACK
        // MARKET" and "CRYPTO", compared as exact ordinal substrings.
        bool mintedCrypto = MarketSync.Instance.CurrentState.Ticker
          .Any(t => t.MessageEn.Contains("BLACK MARKET", StringComparison.Ordinal)
            && t.MessageEn.Contains("CRYPTO", StringComparison.Ordinal));

        bool coopExtractTierOk = extractionTierAfterBuy == 1
          && afterExtractionBuy == 293;
        bool coopBmUnlockStocked = coopExtractTierOk
          && blackMarketUnlocked
          && purchasedAfterBm == purchasedBeforeBm + 1;
        // Passes only when every step above held. The detail string records each part, so a
        // failure shows which step broke.
        coopClientToMasterPassed = coopBmUnlockStocked
          && coopSellProfitApplied
          && coopColdHoldApplied
          && coopSellAllCleared
          && coopCryptoKept
          && hackStarted
          && cryptoCaseCracked
          && mintedCrypto;
        coopClientToMasterDetail = string.Format(
          "doubleClickGuard={0}, extTier={1}, bmUnlock={2}, bmBuy={3}->{4}, sellProfitNet={5}, hackAllNet={6}, sellSkipCrypto={7}, crack={8}, actorTag={9}",
          afterExtractionBuy == 293,
          extractionTierAfterBuy,
          blackMarketUnlocked,
          purchasedBeforeBm,
          purchasedAfterBm,
          coopSellProfitApplied,
          coopColdHoldApplied,
          coopSellAllCleared && coopCryptoKept,
          cryptoCaseCracked,
          mintedCrypto);
      }
      finally
      {
        // Only the game mode is restored here. The chunked-sync block reuses the hub state this
        // block left behind.
        GameManager.instance?.SetGameMode(savedGameMode);
      }
      AssertCheck("CoopClientToMasterRequestsAndDoubleSpend", coopClientToMasterPassed,
        coopClientToMasterDetail);
      {
        // Chunked snapshot payload + late-join sync
        bool coopChunkedPassed = false;
        string coopChunkedDetail = string.Empty;
        try
        {
          // Works on the live snapshot left by the first block. The reference is kept after
          // ReplaceState so the synced result can be compared against it.
          HubSnapshot coopSnap = MarketSync.Instance.CurrentState;
          coopSnap.Revision = 777;
          // Each of the 420 entries carries two random 32-hex-digit GUIDs, so the text barely
          // compresses and the gzip payload is large enough to need at least two chunks.
          for (int tickerIndex = 0; tickerIndex < 420; tickerIndex++)
          {
            string suffix = $"{Guid.NewGuid():N}{Guid.NewGuid():N}";
            coopSnap.Ticker.Add(new TickerEntry
            {
              TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + tickerIndex,
              MessageEn = $"COOP-CHUNK-{tickerIndex}-{suffix}",
              MessageRu = $"КУСОК-{tickerIndex}-{suffix}",
              DeltaPercent = tickerIndex % 25
            });
          }
          string json = JsonConvert.SerializeObject(coopSnap);
          byte[] gz = MarketSync.CompressUtf8(json);
          // Ceiling division into 20000-byte chunks. For example, a 45000-byte payload gives
          // (45000 + 19999) / 20000 = 3 chunks of 20000, 20000 and 5000 bytes.
          int chunkCount = (gz.Length + 20000 - 1) / 20000;
          GameManager.instance?.SetGameMode(1);

          // After the scene change the client must report itself unsynced. Only the chunked
          // snapshot below may set the synced flag again.
          MarketSync.Instance.MarkSceneChanged();
          bool wasUnsynced = !MarketSync.Instance.ClientSyncedThisScene;
          // Clears local state, so a final revision of 777 can only come from reassembling the
          // chunks.
          MarketSync.Instance.ReplaceState(new HubSnapshot());

          const int coopSnapshotId = 424242;
          for (int idx = 0; idx < chunkCount; idx++)
          {
            int off = idx * 20000;
            int take = Math.Min(20000, gz.Length - off);
            byte[] piece = new byte[take];
            Buffer.BlockCopy(gz, off, piece, 0, take);
            // Every chunk shares snapshot id 424242 and carries its index and the total count,
            // which lets the receiver tell when the set is complete.
            MarketSync.Instance.HandleMarketEventData(new object?[]
            {
              (byte)11, coopSnapshotId, idx, chunkCount, piece, 100
            }, 1);
          }

          // A whole snapshot with revision 555 arrives after revision 777 is applied. The check
          // wants 777 to remain, so this lower revision must be ignored.
          HubSnapshot stale = new HubSnapshot { Revision = 555 };
          byte[] staleGz = MarketSync.CompressUtf8(JsonConvert.SerializeObject(stale));
          MarketSync.Instance.HandleMarketEventData(new object?[]
          {
            (byte)1, staleGz, 99
          }, 1);

          // A one-chunk snapshot under a new id but with revision 444 must also be ignored, even
          // though it completes on its own.
          HubSnapshot olderRev = new HubSnapshot { Revision = 444 };
          byte[] olderGz = MarketSync.CompressUtf8(JsonConvert.SerializeObject(olderRev));
          MarketSync.Instance.HandleMarketEventData(new object?[]
          {
            (byte)11, coopSnapshotId + 1, 0, 1, olderGz, 98
          }, 1);

          HubSnapshot final = MarketSync.Instance.CurrentState;
          // Besides the revision, equal ticker counts (420 plus whatever was there before) and an
          // equal black market flag show the full payload came through.
          coopChunkedPassed = wasUnsynced
            && chunkCount >= 2
            && MarketSync.Instance.ClientSyncedThisScene
            && final.Revision == 777
            && final.Ticker.Count == coopSnap.Ticker.Count
            && final.BlackMarketUnlocked == coopSnap.BlackMarketUnlocked;
          coopChunkedDetail = string.Format(
            "gz={0}B, chunks={1}, synced={2}, rev={3}, ticker={4}/{5}",
            gz.Length,
            chunkCount,
            MarketSync.Instance.ClientSyncedThisScene,
            final.Revision,
            final.Ticker.Count,
            coopSnap.Ticker.Count);
        }
        finally
        {
          GameManager.instance?.SetGameMode(savedGameMode);
        }
        AssertCheck("CoopChunkedSnapshotAndLateJoinSync", coopChunkedPassed,
          coopChunkedDetail);
      }
      {
        bool coopFreeRewardPassed = false;
        string coopFreeRewardDetail = string.Empty;
        // Holds the object built for the fallback, so the finally can destroy it whether or not
        // the RPC call throws.
        GameObject? stage = null;
        try
        {
          // Uses an item already in the scene that carries the free marker when there is one.
          // Otherwise a temporary object with both components is built.
          ItemAttributes? sceneItem = UnityEngine.Object.FindObjectsByType<ItemAttributes>(
              FindObjectsSortMode.None)
            .FirstOrDefault(i => i.GetComponent<BlackMarketFreeMarker>() != null);
          GameManager.instance?.SetGameMode(1);

          if (sceneItem != null)
          {
            // With game mode set to 1, the value RPC called with 99 must leave the marked item's
            // value at 0.
            sceneItem.GetValueRPC(99, default);
            coopFreeRewardPassed = sceneItem.value == 0;
            coopFreeRewardDetail = string.Format(
              "freeItem={0}, valueAfterClientRpc99={1}",
              sceneItem.itemAssetName,
              sceneItem.value);
          }
          else
          {
            stage = new GameObject("SelfTestFreeItem");
            ItemAttributes fallbackItem = stage.AddComponent<ItemAttributes>();
            stage.AddComponent<BlackMarketFreeMarker>();
            // Starts at 55, a nonzero value, so a result of 0 shows the RPC guard changed it
            // rather than the default value.
            fallbackItem.value = 55;
            fallbackItem.GetValueRPC(99, default);
            coopFreeRewardPassed = fallbackItem.value == 0;
            coopFreeRewardDetail = "fallbackFreeItem valueAfterRpc99=" + fallbackItem.value;
          }
        }
        finally
        {
          GameManager.instance?.SetGameMode(savedGameMode);

          if (stage != null)
          {
            // Destroy is deferred by Unity to the end of the frame, so the object still exists
            // until then.
            UnityEngine.Object.Destroy(stage);
          }

          // Undoes every block above: the hub snapshot saved at the start, or an empty one if it
          // deserializes to null, plus the saved run currency.
          HubSnapshot? restored = JsonConvert.DeserializeObject<HubSnapshot>(savedHubJson);
          MarketSync.Instance.ReplaceState(restored ?? new HubSnapshot());
          SemiFunc.StatSetRunCurrency(savedMoney);
        }
        AssertCheck("CoopBlackMarketFreeMarkerRpcGuard", coopFreeRewardPassed,
          coopFreeRewardDetail);
      }
      // Each later check is yielded in turn, so each finishes before the next one starts and the
      // log lines bracket it.
      yield return VerifyExtractionCapEscalationAndSaveCompatCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyCoopTerminalUiSyncCoroutine");
      yield return VerifyCoopTerminalUiSyncCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyExactDollarsAndPendingBankCoroutine");
      yield return VerifyExactDollarsAndPendingBankCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyRemotePointerBadgeAndScrollIsolationCoroutine");
      yield return VerifyRemotePointerBadgeAndScrollIsolationCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyClientEpochTransitionResetsPendingScrollsCoroutine");
      yield return VerifyClientEpochTransitionResetsPendingScrollsCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyIconResolutionAndNonBlockingHydrationCoroutine");
      yield return VerifyIconResolutionAndNonBlockingHydrationCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyTypographyAndBlockFitCoroutine");
      yield return VerifyTypographyAndBlockFitCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Done VerifyTypographyAndBlockFitCoroutine");
      Plugin.Log.LogInfo("[SelfTest] -> Enter VerifyEconomyBalanceAndWarehouseActionsCoroutine");
      yield return VerifyEconomyBalanceAndWarehouseActionsCoroutine();
      Plugin.Log.LogInfo("[SelfTest] -> Done VerifyEconomyBalanceAndWarehouseActionsCoroutine");
      // Screenshots are taken only when this environment variable holds a non-empty directory
      // path.
      string? captureDir = Environment.GetEnvironmentVariable("REPO_MARKETHUB_CAPTURE_DIR");
      if (!string.IsNullOrEmpty(captureDir))
      {
        yield return CaptureShowcaseScreenshotsCoroutine(captureDir);
      }
    }

    /// <summary>
    /// Last step of the shop chain. A sale must lower the demand it sold into, so an identical
    /// second item pays less. A hack must charge its cost, and sell-all must pay its preview while
    /// leaving the item being hacked and the sealed crypto case in the warehouse.
    /// </summary>
    private System.Collections.IEnumerator VerifyEconomyBalanceAndWarehouseActionsCoroutine()
    {
      // Without either singleton, the first economy check is recorded as failed and the remaining
      // checks are skipped.
      if (MarketManager.Instance == null || MarketSync.Instance == null)
      {
        AssertCheck("EconomySaleLowersDemand", false, "MarketManager or MarketSync missing");
        yield break;
      }

      // Restored in the finally even if a check throws, because every step below changes both the
      // snapshot and the run currency.
      string savedHubJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
      int savedMoney = SemiFunc.StatGetRunCurrency();
      try
      {
        // Neutral demand everywhere and no item demand, so only the sale penalty moves prices.
        HubSnapshot fresh = new HubSnapshot();
        // Later steps read and change fresh directly, so they hold only while it is the live
        // CurrentState.
        MarketSync.Instance.ReplaceState(fresh);
        // Overwrites every category entry with multiplier 1 and no drift, so no category keeps a
        // value left over from an earlier test.
        foreach (ItemCategory category in Enum.GetValues(typeof(ItemCategory)))
        {
          fresh.CategoryDemands[category] = new CategoryDemandState { Category = category, BaseMultiplier = 1f, HubDrift = 0f };
        }
        // All test items share a prefab key, category and value and differ only in id and hack
        // kind, so any price gap between first and second comes from the sale itself.
        WarehouseItem EconomyItem(string id, HackKind kind) => new WarehouseItem
        {
          Id = id,
          PrefabKey = "EconomyTestGoblet",
          DisplayNameEn = id,
          DisplayNameRu = id,
          Category = ItemCategory.Antiques,
          OriginalValue = 8000f,
          ExtractedValue = 8000f,
          HackKind = kind,
          HackStatus = HackStatus.Unhacked,
          HackValueMultiplier = 1f
        };
        WarehouseItem first = EconomyItem("eco_first", HackKind.None);
        WarehouseItem second = EconomyItem("eco_second", HackKind.None);
        WarehouseItem hacked = EconomyItem("eco_hacked", HackKind.Hack);
        WarehouseItem sealedCase = EconomyItem("eco_sealed", HackKind.CryptoUnlock);
        // Four items go in, two of which are sellable. After the hack starts and sell-all runs,
        // exactly the hacked item and the sealed case must remain.
        fresh.Warehouse.AddRange(new[] { first, second, hacked, sealedCase });
        // Measures money in dollars as thousands of currency plus pending dollars. For example, 18
        // and 250 pending give 18250, so sell-all payouts that are not whole thousands are still
        // compared exactly.
        int Wallet() => SemiFunc.StatGetRunCurrency() * 1000 + fresh.PendingDollars;

        // $8,000 at 1.0 pays 8 K (10 to 18). The category then drops by the sale penalty, so the
        // identical second item must be priced lower.
        SemiFunc.StatSetRunCurrency(10);
        int firstPrice = MarketManager.Instance.GetSellPriceDollars(first);
        MarketManager.Instance.SellItem(first.Id, "SelfTest");
        int secondPrice = MarketManager.Instance.GetSellPriceDollars(second);
        AssertCheck("EconomySaleLowersDemand",
          firstPrice == 8000 && SemiFunc.StatGetRunCurrency() == 18 && secondPrice > 0 && secondPrice < firstPrice,
          $"first=${firstPrice}, cash={SemiFunc.StatGetRunCurrency()}K, second=${secondPrice}");

        // The hack is paid up front. While it runs, sell-all may only take the second item and
        // must pay exactly its preview.
        int hackCostK = MarketManager.Instance.GetHackCostK(hacked);
        int cashBeforeHack = SemiFunc.StatGetRunCurrency();
        MarketManager.Instance.StartHackOrInspect(hacked.Id, "SelfTest");
        // The cost is read before the hack starts and must come off the balance at once, while the
        // item becomes the active hack.
        bool hackCharged = SemiFunc.StatGetRunCurrency() == cashBeforeHack - hackCostK
          && fresh.ActiveHackItemId == hacked.Id;
        // Preview and payout are both in dollars, so sellAllPaid must equal this preview exactly.
        int sellAllPreview = MarketManager.Instance.GetSellAllPayoutDollars();
        int walletBeforeSellAll = Wallet();
        MarketManager.Instance.SellAll("SelfTest");
        int sellAllPaid = Wallet() - walletBeforeSellAll;
        bool keptHackAndSealed = fresh.Warehouse.Count == 2
          && fresh.Warehouse.Contains(hacked)
          && fresh.Warehouse.Contains(sealedCase);

        // Same 4 s unscaled wait as the crypto crack above, for the hack to resolve.
        float hackWait = 4f;
        while (hackWait > 0f && !string.IsNullOrEmpty(fresh.ActiveHackItemId))
        {
          hackWait -= Time.unscaledDeltaTime;
          yield return null;
        }
        // The hack counts as resolved only when no item is still active and the hacked item's
        // status has changed from Unhacked.
        bool hackResolved = string.IsNullOrEmpty(fresh.ActiveHackItemId) && hacked.HackStatus != HackStatus.Unhacked;
        AssertCheck("WarehouseActionsRespectHackAndSealedCase",
          hackCharged && sellAllPreview > 0 && sellAllPaid == sellAllPreview && keptHackAndSealed && hackResolved,
          $"hackCost={hackCostK}K charged={hackCharged}, sellAll=${sellAllPaid}/${sellAllPreview}, kept={keptHackAndSealed}, resolved={hackResolved} ({hacked.HackStatus})");
      }
      finally
      {
        // Falls back to an empty snapshot if the saved JSON deserializes to null, then puts back
        // the currency saved at the start.
        HubSnapshot restored = JsonConvert.DeserializeObject<HubSnapshot>(savedHubJson);
        MarketSync.Instance.ReplaceState(restored ?? new HubSnapshot());
        SemiFunc.StatSetRunCurrency(savedMoney);
      }
    }
  }
}
