/*
 * Harmony patches that make marked items free and handle them apart from paid ones in shop
 * extraction and purchase restoration. An item counts as marked when it carries a
 * BlackMarketFreeMarker, which EnsureFreeMarkerFromInstantiationData adds on demand if the item's
 * PhotonView instantiation data holds the marker token. Every patch calls that helper first. The
 * value patches then force the item's value to zero and have the host broadcast that zero. The
 * extraction prefixes destroy marked shopping-list entries themselves, and GetPurchasedItems
 * appends items recorded in MarketSync's black market purchases.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using UnityEngine;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;

namespace RepoMarketHub.Patches
{
    [HarmonyPatch]
    internal static class BlackMarketPatches
    {
        /// <summary>
        /// Returns true when the item is marked. If the marker is missing but the token is among
        /// the instantiation data, the marker is attached first, so later calls return at the first
        /// check. Returns false when there is no PhotonView, no instantiation data, or no matching
        /// string entry.
        /// </summary>
        private static bool EnsureFreeMarkerFromInstantiationData(ItemAttributes instance)
        {
            if (instance.GetComponent<BlackMarketFreeMarker>() != null)
            {
                return true;
            }

            var view = instance.GetComponent<PhotonView>();
            if (view?.InstantiationData == null)
            {
                return false;
            }

            foreach (var data in view.InstantiationData)
            {
                if (data is string label && label == BlackMarketFreeMarker.InstantiationToken)
                {
                    instance.gameObject.AddComponent<BlackMarketFreeMarker>();
                    return true;
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.StartSetup))]
        [HarmonyPrefix]
        private static void ItemAttributesStartSetupPrefix(ItemAttributes __instance)
        {
            // Runs before StartSetup so a marked item is already at zero while setup runs.
            if (EnsureFreeMarkerFromInstantiationData(__instance))
            {
                __instance.value = 0;
            }
        }

        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.StartSetup))]
        [HarmonyPostfix]
        private static void ItemAttributesStartSetupPostfix(ItemAttributes __instance)
        {
            // Zeroing again after the original runs overrides any value that StartSetup assigned.
            if (EnsureFreeMarkerFromInstantiationData(__instance))
            {
                __instance.value = 0;
            }
        }

        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GetValue))]
        [HarmonyPrefix]
        private static bool ItemAttributesGetValuePrefix(ItemAttributes __instance)
        {
            // Unmarked items return true so the original GetValue runs unchanged; marked items
            // return false and skip it.
            if (!EnsureFreeMarkerFromInstantiationData(__instance))
            {
                return true;
            }

            __instance.value = 0;
            // Only the master client sends the RPC, and only when the view has a nonzero ViewID,
            // so other clients also store 0 for the item.
            if (GameManager.Multiplayer() && __instance.photonView != null &&
                __instance.photonView.ViewID != 0 && PhotonNetwork.IsMasterClient)
            {
                __instance.photonView.RPC("GetValueRPC", RpcTarget.Others, 0);
            }

            return false;
        }

        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GetValueRPC))]
        [HarmonyPostfix]
        private static void ItemAttributesGetValueRpcPostfix(ItemAttributes __instance)
        {
            // Forces zero again after the RPC has applied whatever value it received.
            if (EnsureFreeMarkerFromInstantiationData(__instance))
            {
                __instance.value = 0;
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyTheFirstPhysObjectsInShopList))]
        [HarmonyPrefix]
        private static bool DestroyFirstShopItemPrefix(ExtractionPoint __instance)
        {
            // Clients and empty lists fall through to the original method.
            if (!SemiFunc.IsMasterClientOrSingleplayer() ||
                ShopManager.instance.shoppingList.Count == 0)
            {
                return true;
            }

            var firstItem = ShopManager.instance.shoppingList[0];
            if (firstItem == null ||
                firstItem.GetComponent<BlackMarketFreeMarker>() == null)
            {
                // Acts only when the first entry is marked, and then takes over the whole step: it
                // destroys that object, removes exactly that entry, recalculates the cost and
                // returns false so the original doesn't remove a second item.
                return true;
            }

            var physObject = firstItem.GetComponent<PhysGrabObject>();
            physObject?.DestroyPhysGrabObject();
            ShopManager.instance.shoppingList.RemoveAt(0);
            SemiFunc.ShopUpdateCost();
            return false;
        }

        [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInShoppingList))]
        [HarmonyPrefix]
        private static void DestroyAllShopItemsPrefix()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() ||
                ShopManager.instance?.shoppingList == null)
            {
                return;
            }

            // Matches are gathered first and removed afterwards, because removing from
            // shoppingList while enumerating it would throw.
            var toRemove = new List<ItemAttributes>();
            foreach (var item in ShopManager.instance.shoppingList)
            {
                if (item != null && item.GetComponent<BlackMarketFreeMarker>() != null)
                {
                    toRemove.Add(item);
                }
            }

            foreach (var item in toRemove)
            {
                var physObject = item.GetComponent<PhysGrabObject>();
                physObject?.DestroyPhysGrabObject();
                ShopManager.instance.shoppingList.Remove(item);
            }

            // Cost is recalculated only if something was removed; the original method then runs on
            // the unmarked items that remain.
            if (toRemove.Count > 0)
            {
                SemiFunc.ShopUpdateCost();
            }
        }

        [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
        [HarmonyPostfix]
        private static void GetPurchasedItemsPostfix(ItemManager __instance)
        {
            var blackMarketPurchases = MarketSync.Instance?.CurrentState.BlackMarketPurchases;
            if (blackMarketPurchases == null || blackMarketPurchases.Count == 0 ||
                StatsManager.instance?.itemDictionary == null)
            {
                return;
            }

            foreach (var entry in blackMarketPurchases)
            {
                // Skips entries with a non-positive count, keys missing from itemDictionary, and
                // disabled items.
                if (entry.Value <= 0 || !StatsManager.instance.itemDictionary.TryGetValue(entry.Key, out Item item) ||
                    item.disabled)
                {
                    continue;
                }

                bool isCrystalOutsideLobby = item.itemType == SemiFunc.itemType.power_crystal && !SemiFunc.RunIsLobby();
                bool isCartInLobby = item.itemType == SemiFunc.itemType.cart && SemiFunc.RunIsLobby();
                if (isCrystalOutsideLobby || isCartInLobby)
                {
                    continue;
                }

                // The recorded purchase count is looked up by item.name, while the dictionary
                // lookup uses the entry key.
                int recordedResult = StatsManager.instance.itemsPurchased.GetValueOrDefault(item.name, 0);
                // The cap is raised by the black market count. For example, with maxAmount 2 and
                // an entry of 1, the cap is 3, so a recorded 5 gives 3 and a recorded 2 gives 2.
                int maxLimit = item.maxAmount + entry.Value;
                int amountToGive = Mathf.Clamp(recordedResult, 0, maxLimit);
                // Copies already added by the original method are counted by name, so the loop
                // only tops up to amountToGive and never adds duplicates beyond it.
                int currentAmount = __instance.purchasedItems.FindAll(x => x != null && x.name == item.name).Count;

                for (int i = currentAmount; i < amountToGive; i++)
                {
                    __instance.purchasedItems.Add(item);
                }
            }
        }
    }
}
