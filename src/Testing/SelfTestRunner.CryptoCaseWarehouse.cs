/*
 * Checks the sealed crypto case flow from start to finish. It finds a sell-locked case in the
 * warehouse and confirms that selling it is refused. It then sets the wallet to 50, runs the hack
 * and waits for it to finish. Finally it sells the coin that results and checks the wallet
 * arithmetic. Wallet and pending dollars are restored before the last of the three checks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RepoMarketHub.Data;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using RepoMarketHub.UI;
using TMPro;
using UnityEngine;

namespace RepoMarketHub.Testing;

public sealed partial class SelfTestRunner : MonoBehaviour
{
    private IEnumerator VerifyCryptoCaseWarehouseCoroutine()
    {
        WarehouseItem? lockedItem = MarketSync.Instance.CurrentState.Warehouse.FirstOrDefault(x => x.IsSealedCryptoCase && x.IsSellLocked);
        AssertCheck("CryptoCasePersistedToShop", lockedItem != null, lockedItem != null ? $"id={lockedItem.Id}, costK={MarketManager.Instance.GetHackCostK(lockedItem)}" : "No locked crypto case in Warehouse");
        // Every later step needs this item, so without one the remaining checks are skipped
        // instead of failed.
        if (lockedItem == null) yield break;

        UnityEngine.Sprite? thumb = ItemIconProvider.GetOrCreateValuableIcon(lockedItem.PrefabKey);
        int lockedSellPrice = MarketManager.Instance.GetSellPriceK(lockedItem);
        int hackCost = MarketManager.Instance.GetHackCostK(lockedItem);
        MarketManager.Instance.SellItem(lockedItem.Id, "SelfTest");
        // Selling a locked case must leave it in the warehouse, so finding its id there still
        // counts as blocked.
        bool sellBlocked = MarketSync.Instance.CurrentState.Warehouse.Any(x => x.Id == lockedItem.Id);
        AssertCheck("CryptoCaseSellLockedAnd30KCost", thumb != null && lockedSellPrice == 0 && hackCost == 30 && sellBlocked, $"thumb={thumb != null}, lockedSellPrice={lockedSellPrice}, hackCost={hackCost}K, sellBlocked={sellBlocked}");

        int oldWallet = SemiFunc.StatGetRunCurrency();
        int oldPending = MarketSync.Instance.CurrentState.PendingDollars;
        // Clearing pending dollars and fixing the wallet at 50 makes the expected balance exact:
        // 50 minus the 30 hack cost leaves 20.
        MarketSync.Instance.CurrentState.PendingDollars = 0;
        SemiFunc.StatSetRunCurrency(50);
        MarketManager.Instance.StartHackOrInspect(lockedItem.Id, "SelfTest");
        int afterHack = SemiFunc.StatGetRunCurrency();
        float wait = 4f;
        // Waits up to about 4 seconds of unscaled time for the active hack id to clear. A timeout
        // does not fail here; the assertion below catches it.
        while (wait > 0f && !string.IsNullOrEmpty(MarketSync.Instance.CurrentState.ActiveHackItemId))
        {
            wait -= Time.unscaledDeltaTime;
            yield return null;
        }
        yield return null;

        WarehouseItem? crackedCoin = MarketSync.Instance.CurrentState.Warehouse.FirstOrDefault(x => x.IsCryptoCoin);
        int coinPrice = crackedCoin != null ? MarketManager.Instance.GetSellPriceK(crackedCoin) : 0;
        bool hasAmountMetadata = crackedCoin != null && !crackedCoin.IsSellLocked && coinPrice >= 1 && !string.IsNullOrEmpty(crackedCoin.CryptoAmountLabel) && !string.IsNullOrEmpty(crackedCoin.CryptoColorHex) && MarketSync.Instance.CurrentState.LastHackResult?.ActionKind == HackKind.CryptoUnlock;
        if (crackedCoin != null) MarketManager.Instance.SellItem(crackedCoin.Id, "SelfTest");
        int afterCoinSell = SemiFunc.StatGetRunCurrency();
        // Restored before asserting, so the wallet and pending dollars end as they were whether
        // the check passes or not.
        MarketSync.Instance.CurrentState.PendingDollars = oldPending;
        SemiFunc.StatSetRunCurrency(oldWallet);
        // With a coin price of 3, the wallet must read 20 after the hack and 23 after the sale.
        AssertCheck("CryptoCaseCrack30KAndSellCoin", afterHack == 20 && hasAmountMetadata && afterCoinSell == 20 + coinPrice, $"50->{afterHack}->sell +{coinPrice}K=>{afterCoinSell}K, amount='{crackedCoin?.CryptoAmountLabel}', color={crackedCoin?.CryptoColorHex}, coin='{crackedCoin?.DisplayNameEn}'");
    }
}
