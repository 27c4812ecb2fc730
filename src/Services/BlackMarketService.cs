/*
 * Builds the host-side black market. It filters the game's item dictionary down to seven item
 * types, prices each one in thousands from its maximum value and a per-type markup, and lists them
 * by category and then by price. A purchase is checked again on the host against the unlock state,
 * eligibility and run currency. It then deducts currency, records stats, spawns the item with its
 * value zeroed, posts a ticker line in English and Russian, and broadcasts the market snapshot.
 * TerminalSpawnAnchor is the only state held here, and it must be set elsewhere for the preferred
 * spawn point to be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RepoMarketHub.Networking;
using UnityEngine;

namespace RepoMarketHub.Services
{
    /// <summary>
    /// Immutable row of the black market listing; PriceK counts thousands, matching the $…K ticker
    /// format, and Markup is kept so it can be shown beside the price.
    /// </summary>
    public readonly struct BlackMarketOffer
    {
        public Item Item { get; }
        public string ItemAssetName { get; }
        public string DisplayNameEn { get; }
        public string DisplayNameRu { get; }
        public int PriceK { get; }
        public float Markup { get; }
        public string CategoryTagEn { get; }
        public string CategoryTagRu { get; }

        public BlackMarketOffer(Item item, string itemAssetName, string displayNameEn, string displayNameRu, int priceK, float markup, string categoryTagEn, string categoryTagRu)
        {
            Item = item;
            ItemAssetName = itemAssetName;
            DisplayNameEn = displayNameEn;
            DisplayNameRu = displayNameRu;
            PriceK = priceK;
            Markup = markup;
            CategoryTagEn = categoryTagEn;
            CategoryTagRu = categoryTagRu;
        }
    }

    public static class BlackMarketService
    {
        /// <summary>
        /// Assigned from outside; while it is null, purchases spawn at the extraction point, then
        /// near the local player, then at a fixed point.
        /// </summary>
        public static Transform TerminalSpawnAnchor { get; set; }

        public static bool IsEligibleBlackMarketItem(Item item)
        {
            // Items that are missing, disabled or lack a valid prefab reference are rejected,
            // because a purchase has to spawn that prefab.
            if (item == null || item.disabled || item.prefab == null || !item.prefab.IsValid())
            {
                return false;
            }

            return item.itemType switch
            {
                SemiFunc.itemType.drone => true,
                SemiFunc.itemType.power_crystal => true,
                SemiFunc.itemType.grenade => true,
                SemiFunc.itemType.melee => true,
                SemiFunc.itemType.gun => true,
                SemiFunc.itemType.mine => true,
                SemiFunc.itemType.cart_laser => true,
                _ => false
            };
        }

        /// <summary>
        /// Multiplier applied to the tier price; the 5.0 fallback only covers types outside the
        /// eligible list, which GetOffers and ExecutePurchase never pass in.
        /// </summary>
        public static float GetMarkupForType(SemiFunc.itemType itemType)
        {
            return itemType switch
            {
                SemiFunc.itemType.power_crystal => 2.75f,
                SemiFunc.itemType.drone => 5.0f,
                SemiFunc.itemType.gun => 8.5f,
                SemiFunc.itemType.cart_laser => 9.0f,
                SemiFunc.itemType.melee => 7.5f,
                SemiFunc.itemType.grenade => 7.0f,
                SemiFunc.itemType.mine => 7.0f,
                _ => 5.0f
            };
        }

        public static int CalculateBlackMarketPriceK(Item item)
        {
            // Uses the shop's item value multiplier when a shop exists, otherwise 4.0.
            float budgetMul = ShopManager.instance != null ? ShopManager.instance.itemValueMultiplier : 4.0f;
            // Example: a valueMax of 3000 at multiplier 4 gives 12000 dollars; a missing value
            // counts as 1000, and the floor keeps the result at 1000 dollars or more.
            float baseDollars = Mathf.Max(1000.0f, (item.value?.valueMax ?? 1000.0f) * budgetMul);
            // Rounded up to whole thousands, so 12000 becomes 12, and the floor guarantees at
            // least 1.
            float tierPrice = Mathf.Ceil(baseDollars / 1000.0f);

            if (item.itemType == SemiFunc.itemType.power_crystal && ShopManager.instance != null)
            {
                // Crystals replace the tier price with whatever the shop's crystal pricing returns
                // for that tier.
                tierPrice = ShopManager.instance.CrystalValueGet(tierPrice);
            }

            float markup = GetMarkupForType(item.itemType);
            // A gun at tier 12 costs ceil(12 * 8.5) = 102; the outer Max keeps every price at
            // least 1.
            return Mathf.Max(1, Mathf.CeilToInt(tierPrice * markup));
        }

        public static IReadOnlyList<BlackMarketOffer> GetOffers()
        {
            // With no stats manager or dictionary, the listing is empty rather than null.
            if (StatsManager.instance?.itemDictionary == null)
            {
                return Array.Empty<BlackMarketOffer>();
            }

            List<BlackMarketOffer> offers = new List<BlackMarketOffer>();
            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                if (!IsEligibleBlackMarketItem(item))
                {
                    continue;
                }

                var (tagEn, tagRu) = GetTypeTags(item.itemType);
                // A blank display name falls back to the asset name.
                string nameEn = string.IsNullOrWhiteSpace(item.itemName) ? item.name : item.itemName;
                string nameRu = TranslateItemName(nameEn);
                
                int priceK = CalculateBlackMarketPriceK(item);
                float markup = GetMarkupForType(item.itemType);

                offers.Add(new BlackMarketOffer(item, item.name, nameEn, nameRu, priceK, markup, tagEn, tagRu));
            }

            // Groups by GetSortOrder, crystals first, then cheapest first within each group.
            return offers
                .OrderBy(o => GetSortOrder(o.Item.itemType))
                .ThenBy(o => o.PriceK)
                .ToList();
        }

        /// <summary>
        /// Runs only on the master client or in single player, and returns silently on every failed
        /// check; the price is recomputed here from the item rather than taken from a listed offer.
        /// </summary>
        public static void ExecutePurchase(string itemAssetName, string actorName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            var snapshot = MarketSync.Instance.CurrentState;
            // Purchases are refused until the shared snapshot marks the black market unlocked.
            if (!snapshot.BlackMarketUnlocked)
            {
                return;
            }

            // itemAssetName must be a key of the item dictionary, and the item must still pass
            // eligibility.
            if (StatsManager.instance?.itemDictionary == null || !StatsManager.instance.itemDictionary.TryGetValue(itemAssetName, out Item item) || !IsEligibleBlackMarketItem(item))
            {
                return;
            }

            int priceK = CalculateBlackMarketPriceK(item);
            int coins = SemiFunc.StatGetRunCurrency();
            if (coins < priceK)
            {
                return;
            }

            // Example: 150 coins at a price of 102 leave 48, and the UI refresh then shows the new
            // balance.
            SemiFunc.StatSetRunCurrency(coins - priceK);
            MarketManager.RefreshCurrencyUI();

            // Record the purchase in the game's own stats
            StatsManager.instance.ItemPurchase(item.name);

            // Update Black Market local snapshot stats
            snapshot.BlackMarketPurchases[item.name] = snapshot.BlackMarketPurchases.GetValueOrDefault(item.name, 0) + 1;

            if (item.itemType == SemiFunc.itemType.power_crystal)
            {
                // A crystal adds 17 charge capped at 100, so 50 becomes 67 and 90 becomes 100; a
                // missing entry counts as full.
                int currentCharge = StatsManager.instance.runStats.GetValueOrDefault("chargingStationChargeTotal", 100);
                StatsManager.instance.runStats["chargingStationChargeTotal"] = Mathf.Min(100, currentCharge + 17);
            }

            // Syncs once, after every stat change above.
            SemiFunc.StatSyncAll();

            // Spawn physical preview item
            SpawnPhysicalPreview(item);

            string nameEn = string.IsNullOrWhiteSpace(item.itemName) ? item.name : item.itemName;
            string nameRu = TranslateItemName(nameEn);
            // The Russian ticker text uses the name from TranslateItemName.
            MarketManager.Instance.RecordExternalTicker($"{actorName} bought BLACK MARKET {nameEn} (${priceK}K)", $"{actorName} выкупил {nameRu} с Чёрного рынка (${priceK}K)", 0);

            // Broadcast comes last, after every change this method makes.
            MarketSync.Instance.BroadcastSnapshot();
        }

        /// <summary>
        /// Spawns the bought item as a Photon room object in multiplayer, or as a local copy in
        /// single player. It then marks the item free, zeroes its value and gives it a small random
        /// spin.
        /// </summary>
        private static void SpawnPhysicalPreview(Item item)
        {
            var (spawnPos, spawnRot) = ResolveSpawnPose(item);

            GameObject spawned = null;
            
            if (SemiFunc.IsMultiplayer())
            {
                // The instantiation data carries the marker token to each client that creates this
                // object.
                spawned = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, spawnPos, spawnRot, 0, new object[] { BlackMarketFreeMarker.InstantiationToken });
            }
            else if (item.prefab.Prefab != null)
            {
                spawned = UnityEngine.Object.Instantiate(item.prefab.Prefab, spawnPos, spawnRot);
            }

            if (spawned == null)
            {
                Plugin.Log.LogWarning($"Could not spawn Black Market physical preview for '{item.name}'.");
                return;
            }

            // Mark the spawned object as a free Black Market item
            if (spawned.GetComponent<BlackMarketFreeMarker>() == null)
            {
                // Added only when absent, so the object never carries two markers.
                spawned.AddComponent<BlackMarketFreeMarker>();
            }

            // Zero out the item's value
            var attributes = spawned.GetComponent<ItemAttributes>();
            if (attributes != null)
            {
                attributes.value = 0;
                
                if (SemiFunc.IsMultiplayer())
                {
                    PhotonView pv = spawned.GetComponent<PhotonView>();
                    // Other clients get the zero value by RPC only once the view has a nonzero ID;
                    // the local copy was already set above.
                    if (pv != null && pv.ViewID != 0)
                    {
                        pv.RPC("GetValueRPC", RpcTarget.Others, 0);
                    }
                }
            }

            // Add playful spin
            PhysGrabObject physGrab = spawned.GetComponent<PhysGrabObject>();
            if (physGrab != null)
            {
                // Random torque with a magnitude of up to 0.04, in any direction.
                physGrab.spawnTorque = UnityEngine.Random.insideUnitSphere * 0.04f;
            }
        }

        /// <summary>
        /// Takes the first source available: terminal anchor, shop extraction point, local player,
        /// then 1.5 above the world origin. Every rotation except the last includes the item's
        /// spawn rotation offset.
        /// </summary>
        private static (Vector3 Position, Quaternion Rotation) ResolveSpawnPose(Item item)
        {
            if (TerminalSpawnAnchor != null)
            {
                // Random offset of up to 0.35 either way on X and from -0.15 to 0.25 on Z, with Y
                // unchanged, which spreads repeated purchases apart.
                Vector3 localJitter = new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), 0f, UnityEngine.Random.Range(-0.15f, 0.25f));
                Vector3 worldPos = TerminalSpawnAnchor.position + localJitter;
                Quaternion rot = TerminalSpawnAnchor.rotation * item.spawnRotationOffset;
                return (worldPos, rot);
            }

            if (ShopManager.instance?.extractionPoint != null)
            {
                var extraction = ShopManager.instance.extractionPoint;
                // 1.5 units in front of the extraction point and 1.1 above it.
                Vector3 worldPos = extraction.position + extraction.forward * 1.5f + Vector3.up * 1.1f;
                return (worldPos, extraction.rotation * item.spawnRotationOffset);
            }

            var player = PlayerAvatar.instance;
            if (player != null)
            {
                Vector3 worldPos = player.transform.position + player.transform.forward * 1.2f + Vector3.up * 1.0f;
                return (worldPos, player.transform.rotation * item.spawnRotationOffset);
            }

            return (Vector3.up * 1.5f, Quaternion.identity);
        }

        private static int GetSortOrder(SemiFunc.itemType t)
        {
            // The fallback 10 is never reached from GetOffers, which holds only eligible types.
            return t switch
            {
                SemiFunc.itemType.power_crystal => 0,
                SemiFunc.itemType.drone => 1,
                SemiFunc.itemType.gun => 2,
                SemiFunc.itemType.cart_laser => 3,
                SemiFunc.itemType.melee => 4,
                SemiFunc.itemType.grenade => 5,
                SemiFunc.itemType.mine => 6,
                _ => 10
            };
        }

        private static (string En, string Ru) GetTypeTags(SemiFunc.itemType t)
        {
            // Only drones and crystals get their own tag; guns, melee, grenades, mines and cart
            // lasers all show as WEAPON.
            return t switch
            {
                SemiFunc.itemType.drone => ("DRONE", "ДРОН"),
                SemiFunc.itemType.power_crystal => ("CRYSTAL", "КРИСТАЛЛ"),
                _ => ("WEAPON", "ОРУЖИЕ")
            };
        }

        /// <summary>
        /// Order matters: shotgun and tranq match whole names before the generic gun branch, energy
        /// crystal comes before power crystal, and shield drone before drone. Partial branches swap
        /// only the matched English word, so "Item Grenade Stun" becomes "Item Граната Stun", and
        /// unmatched names come back unchanged.
        /// </summary>
        private static string TranslateItemName(string enName)
        {
            string lower = enName.ToLowerInvariant();
            if (lower.Contains("energy crystal")) return "Кристалл энергии";
            if (lower.Contains("power crystal")) return "Силовой кристалл";
            if (lower.Contains("shotgun")) return "Дробовик";
            if (lower.Contains("tranq")) return "Транквилизатор";
            if (lower.Contains("gun") || lower.Contains("pistol")) return enName.Replace("Gun", "Пистолет", StringComparison.OrdinalIgnoreCase);
            if (lower.Contains("baseball bat")) return "Бейсбольная бита";
            if (lower.Contains("frying pan")) return "Сковорода";
            if (lower.Contains("sledge")) return "Кувалда";
            if (lower.Contains("sword")) return "Меч";
            if (lower.Contains("grenade")) return enName.Replace("Grenade", "Граната", StringComparison.OrdinalIgnoreCase);
            if (lower.Contains("mine")) return enName.Replace("Mine", "Мина", StringComparison.OrdinalIgnoreCase);
            if (lower.Contains("shield drone") || lower.Contains("барьерный дрон")) return "Барьерный дрон";
            if (lower.Contains("drone")) return enName.Replace("Drone", "Дрон", StringComparison.OrdinalIgnoreCase);
            return enName;
        }
    }
}
