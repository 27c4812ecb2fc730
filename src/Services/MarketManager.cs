/*
 * Runs the host side of the hub terminal's economy. Extracted valuables become warehouse items in
 * a HubSnapshot held by MarketSync, priced from category and item demand multipliers, then sold,
 * hacked or cracked on request. Most public actions return early unless SemiFunc reports master
 * client or singleplayer; they change the snapshot through State and then call
 * MarketSync.BroadcastSnapshot so clients see the result. Sale income passes through a bank that
 * pays out whole thousands as run currency and keeps the remainder in PendingDollars. Sales raise
 * RecentSalesCount, which the between-run market roll turns into price penalties. Update drives
 * periodic drift ticks while in the shop, and events are logged to a bilingual ticker capped at 24
 * lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Photon.Pun;
using RepoMarketHub.Data;
using RepoMarketHub.Networking;
using RepoMarketHub.Localization;
using UnityEngine;

namespace RepoMarketHub.Services
{
    /// <summary>
    /// Реестр рыночной экономики хаба: продажа Склада, взлом (Hack), Чёрный выкуп,
    /// авто-обвал рынка после забегов, хранение состояния и мини-тикер.
    /// </summary>
    public sealed class MarketManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake. The null! initializer only silences nullability, so any access before
        /// Awake runs sees null.
        /// </summary>
        public static MarketManager Instance { get; private set; } = null!;

        /// <summary>
        /// Flat crack price in thousands for a sealed crypto case. GetHackCostK returns it for such
        /// items, and ResolveCryptoCaseUnlock subtracts it from the payout to judge net gain.
        /// </summary>
        public const int CryptoCaseCrackCostK = 30;
        /// <summary>
        /// Discount applied once to the gross of a SellAll batch. For example, $12,340 gross pays
        /// RoundToInt(11,106) = $11,106.
        /// </summary>
        public const float SellAllBulkMultiplier = 0.9f;

        /// <summary>
        /// Order and count matter: RollMarketBetweenRuns shuffles these six entries and gives
        /// shuffled entry i the value values[i]. Each regime array therefore needs exactly six
        /// values.
        /// </summary>
        private static readonly ItemCategory[] AllCategories = new[]
        {
            ItemCategory.Electronics, ItemCategory.Antiques, ItemCategory.Appliances,
            ItemCategory.Mystic, ItemCategory.Jewelry, ItemCategory.Misc
        };

        /// <summary>
        /// Pairs of English and Russian buyer names. ApplyHubMicroTick picks one at random to dress
        /// up a drift tick as a trade in the ticker.
        /// </summary>
        private static readonly (string en, string ru)[] AmbientBuyers = new[]
        {
            ("Syndicate Broker #7", "Брокер Синдиката #7"),
            ("Orbital Pawn Co.", "Орбитальный ломбард"),
            ("Sector-4 Collector", "Коллекционер Сектора-4"),
            ("Scrap Exchange Guild", "Гильдия утиль-биржи"),
            ("Anonymous Vault", "Анонимное хранилище"),
            ("Blackbox Arbitrage", "Арбитраж Чёрного ящика")
        };

        /// <summary>
        /// Seconds gathered from Time.deltaTime while in the shop. It is reset to zero outside the
        /// shop and after each tick.
        /// </summary>
        private float _microTickTimer;
        /// <summary>
        /// Makes Update seed the catalog only once, as soon as RunManager has levels. ResetRunState
        /// clears it so the next session seeds again.
        /// </summary>
        private bool _catalogPreloaded;
        /// <summary>
        /// Set by capture methods that skip an immediate broadcast. FlushPendingCaptureBroadcast
        /// sends one snapshot for the whole batch and clears the flag.
        /// </summary>
        private bool _pendingBatchBroadcast;
        /// <summary>
        /// Handle of the delayed single-item hack. ResetRunState and LoadRun stop it so it cannot
        /// resolve against a replaced snapshot.
        /// </summary>
        private Coroutine? _activeHackCoroutine;

        /// <summary>
        /// Read on every access rather than cached. After MarketSync.ReplaceState, all later code
        /// here works on the new snapshot object.
        /// </summary>
        private HubSnapshot State => MarketSync.Instance.CurrentState;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            // Only the host ticks the market; clients just receive broadcast snapshots.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Seeding waits until RunManager.levels is non-empty, and it runs at most once per
            // reset.
            if (!_catalogPreloaded && RunManager.instance?.levels != null && RunManager.instance.levels.Count > 0)
            {
                EnsureCatalogSeeded(allowInitialMacroRoll: true);
                _catalogPreloaded = true;
            }

            // Leaving the shop zeroes the timer, so each shop visit waits a full interval before
            // its first drift tick.
            if (!SemiFunc.RunIsShop())
            {
                _microTickTimer = 0f;
                return;
            }

            // The configured interval is floored at 2 seconds; a setting of 0.5 still ticks every
            // 2 seconds.
            float interval = Mathf.Max(2f, Plugin.Instance.HubMicroTickIntervalSeconds.Value);
            _microTickTimer += Time.deltaTime;
            if (_microTickTimer >= interval)
            {
                // The timer is zeroed rather than reduced by the interval, so overshoot is dropped
                // and a long frame never causes back-to-back ticks.
                _microTickTimer = 0f;
                ApplyHubMicroTick();
            }
        }

        /// <summary>
        /// Pre-seeds catalog on lobby/run start, independent of StatsManager.highestLevelAmount
        /// (which can lag behind saved slots until the first shop visit).
        /// </summary>
        public void EnsureCatalogSeeded(bool allowInitialMacroRoll = true)
        {
            // Only the host fills the demand tables; clients get them through the snapshot.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Loaded or fresh snapshots may lack expedition state, so it is created here before
            // anything else can read it.
            State.Expeditions ??= new ExpeditionState();
            // Taken before any items are added, so the initial macro roll happens only when the
            // item demand table started out empty.
            bool firstSeed = State.ItemDemands.Count == 0;
            bool changed = false;

            foreach (var category in AllCategories)
            {
                // Existing categories keep their values. Repeated calls only fill in missing keys
                // and leave the market alone otherwise.
                if (State.CategoryDemands.ContainsKey(category)) continue;
                State.CategoryDemands[category] = new CategoryDemandState
                {
                    Category = category,
                    BaseMultiplier = 1.0f,
                    HubDrift = 0f,
                    RecentSalesCount = 0
                };
                changed = true;
            }

            foreach (var cls in ValuableCatalog.GetAllGameValuables())
            {
                if (State.ItemDemands.ContainsKey(cls.PrefabKey)) continue;
                // Each newly seen valuable gets a random base multiplier in 0.78 to 1.20, with no
                // drift and no sales history.
                State.ItemDemands[cls.PrefabKey] = new ItemDemandState
                {
                    PrefabKey = cls.PrefabKey,
                    DisplayNameEn = cls.DisplayNameEn,
                    DisplayNameRu = cls.DisplayNameRu,
                    Category = cls.Category,
                    BaseMultiplier = UnityEngine.Random.Range(0.78f, 1.20f),
                    HubDrift = 0f,
                    RecentSalesCount = 0
                };
                changed = true;
            }

            // First seeding replaces the flat 1.0 category values with a real regime.
            // skipEnsureSeeded keeps the roll from calling back into this method.
            if (allowInitialMacroRoll && firstSeed && State.ItemDemands.Count > 0)
            {
                RollMarketBetweenRuns(emitTicker: false, skipEnsureSeeded: true);
                changed = true;
            }

            // Broadcasts only when something was added. That matters because the micro tick and
            // every capture call this method.
            if (changed)
            {
                MarketSync.Instance.BroadcastSnapshot();
            }
        }

        public void ResetRunState()
        {
            // Host only; clients cannot wipe the hub state.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Stops a pending hack before the snapshot is replaced, so its resolution cannot write
            // into the new state.
            if (_activeHackCoroutine != null)
            {
                StopCoroutine(_activeHackCoroutine);
                _activeHackCoroutine = null;
            }

            // Starts from an empty snapshot; the seeding call below fills it, including the
            // initial market roll.
            MarketSync.Instance.ReplaceState(new HubSnapshot());
            // Lets Update seed again on its own once levels are available.
            _catalogPreloaded = false;
            // The table is empty at this point, so this seeds every category and item, rolls the
            // first market regime and broadcasts.
            EnsureCatalogSeeded(allowInitialMacroRoll: true);
            // The ticker line is added after seeding, so it is the newest entry.
            AddTicker("Exchange terminal initialized for new expedition.", "Терминал биржи инициализирован для нового забега.", 0);
            // A second broadcast so the ticker line added after seeding also reaches clients.
            MarketSync.Instance.BroadcastSnapshot();
        }

        public void SaveCurrentRun(string saveFileName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Persists the live snapshot under the given save name; SaveStorage owns the format.
            SaveStorage.Save(saveFileName, State);
        }

        public void LoadRun(string saveFileName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // A missing or unreadable save returns null, and the else branch then starts a fresh
            // hub state.
            var loaded = SaveStorage.Load(saveFileName);
            if (loaded != null)
            {
                // Any hack in flight belongs to the old snapshot, so its coroutine is cancelled.
                if (_activeHackCoroutine != null)
                {
                    StopCoroutine(_activeHackCoroutine);
                    _activeHackCoroutine = null;
                }

                // The hack lock and last result are cleared because no coroutine is left to
                // resolve them; a kept ActiveHackItemId would block every hack and sell of that
                // item.
                loaded.ActiveHackItemId = null;
                loaded.LastHackResult = null;
                // Negative bank balances from a save are treated as zero.
                loaded.PendingDollars = Mathf.Max(0, loaded.PendingDollars);
                loaded.Expeditions ??= new ExpeditionState();

                MarketSync.Instance.ReplaceState(loaded);
                // Adds categories or valuables missing from the save. The macro roll only runs if
                // the saved item table was empty.
                EnsureCatalogSeeded(allowInitialMacroRoll: true);
                MarketSync.Instance.BroadcastSnapshot();
                Plugin.Log.LogInfo($"Loaded hub save '{saveFileName}' ({loaded.Warehouse.Count} warehouse items).");
            }
            else
            {
                // No usable save means a fresh state with the initialization ticker line.
                ResetRunState();
            }
        }

        public void CaptureValuable(ValuableObject valuable)
        {
            // Host only, and a destroyed or null Unity object is ignored.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !valuable) return;

            // Objects with SurplusValuable never enter the warehouse.
            if (valuable.GetComponent<SurplusValuable>() != null) return;

            // The marker component stops the same live object from being stored twice if capture
            // fires again.
            if (valuable.GetComponent<WarehouseCapturedMarker>() != null) return;
            valuable.gameObject.AddComponent<WarehouseCapturedMarker>();

            var info = ValuableCatalog.Classify(valuable);
            // Broadcast is deferred; the caller is expected to end the batch with
            // FlushPendingCaptureBroadcast.
            AddItemToWarehouse(info, valuable.dollarValueOriginal, valuable.dollarValueCurrent, broadcastNow: false);
            _pendingBatchBroadcast = true;

            // The item is already stored, so a failed icon capture is only logged and does not
            // undo the capture.
            try
            {
                UI.ItemIconProvider.CaptureFromLiveObject(info.PrefabKey, valuable.gameObject);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Icon pre-capture skipped for '{info.PrefabKey}': {ex.Message}");
            }
        }

        public void CaptureValuableBox(ItemValuableBox box)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !box) return;

            // Same marker-based dedupe as single valuables, applied to the box object.
            if (box.GetComponent<WarehouseCapturedMarker>() != null) return;
            box.gameObject.AddComponent<WarehouseCapturedMarker>();

            var manifest = box.GetComponent<ValuableBoxManifest>();
            // When the box recorded what it absorbed, each entry becomes its own warehouse item
            // with its own values, and the bundle fallback below is skipped.
            if (manifest != null && manifest.Absorbed.Count > 0)
            {
                foreach (var entry in manifest.Absorbed)
                {
                    AddItemToWarehouse(entry.Classification, entry.OriginalValue, entry.CurrentValue, broadcastNow: false);
                }

                _pendingBatchBroadcast = true;
                return;
            }

            // With no manifest, the box becomes a single Misc bundle worth its extraction value.
            // AddItemToWarehouse still floors the original value at 100, so a $40 box stores
            // original 100 and extracted 40.
            if (box.ExtractionValue > 0.01f)
            {
                var lootClass = new ValuableClassification(
                    prefabKey: "ValuableBoxBundle",
                    displayNameEn: "Valuable Box Bundle",
                    displayNameRu: "Набор из кейса ценностей",
                    category: ItemCategory.Misc,
                    hackKind: HackKind.Inspect
                );

                AddItemToWarehouse(lootClass, originalValue: box.ExtractionValue, currentValue: box.ExtractionValue, broadcastNow: false);
                _pendingBatchBroadcast = true;
            }
        }

        public void CaptureSealedCryptoCase(GameObject? liveObj = null)
        {
            // Host only; clients never add crypto cases.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Dedupe only works when a live object is passed; calls without one always add a new
            // case.
            if (liveObj != null)
            {
                if (liveObj.GetComponent<WarehouseCapturedMarker>() != null) return;
                liveObj.AddComponent<WarehouseCapturedMarker>();
            }

            // Seeding runs first so the random seed roll cannot overwrite the fixed entry added
            // below.
            EnsureCatalogSeeded(allowInitialMacroRoll: true);

            const string prefabKey = "SealedCryptoCase";
            // The crypto demand entry gets a fixed 1.0 base instead of a random one. Case prices
            // skip market multipliers in any case.
            if (!State.ItemDemands.ContainsKey(prefabKey))
            {
                State.ItemDemands[prefabKey] = new ItemDemandState
                {
                    PrefabKey = prefabKey,
                    DisplayNameEn = "Sealed Crypto Case",
                    DisplayNameRu = "Опечатанный крипто-кейс",
                    Category = ItemCategory.Misc,
                    BaseMultiplier = 1.0f
                };
            }

            // Id is the first 10 hex digits of a new GUID. Both values are zero until cracking
            // rewrites them.
            var item = new WarehouseItem
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                PrefabKey = prefabKey,
                DisplayNameEn = "Sealed Crypto Case",
                DisplayNameRu = "Опечатанный крипто-кейс",
                Category = ItemCategory.Misc,
                OriginalValue = 0f,
                ExtractedValue = 0f,
                HackKind = HackKind.CryptoUnlock,
                HackStatus = HackStatus.Unhacked,
                HackValueMultiplier = 1.0f
            };

            State.Warehouse.Add(item);
            Plugin.Log.LogInfo($"[Warehouse+] Sealed Crypto Case stored (Id={item.Id}, locked until $30K crack).");
            AddTicker("Sealed Crypto Case extracted -> locked in Warehouse ($30K to crack)", "Добыт Опечатанный крипто-кейс -> на Складе (взлом $30K)", 0);

            if (liveObj != null)
            {
                try
                {
                    UI.ItemIconProvider.CaptureFromLiveObject(prefabKey, liveObj);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Icon capture skipped for '{prefabKey}': {ex.Message}");
                }
            }

            // Broadcasts at once, yet also sets the flag, so a later FlushPendingCaptureBroadcast
            // sends one more snapshot.
            _pendingBatchBroadcast = true;
            MarketSync.Instance.BroadcastSnapshot();
        }

        public void FlushPendingCaptureBroadcast()
        {
            // A no-op unless some capture set the flag since the last flush.
            if (!_pendingBatchBroadcast || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // The flag is cleared before broadcasting, so a capture during the broadcast schedules
            // another flush instead of being lost.
            _pendingBatchBroadcast = false;
            MarketSync.Instance.BroadcastSnapshot();
        }

        private void AddItemToWarehouse(ValuableClassification info, float originalValue, float currentValue, bool broadcastNow = true)
        {
            // Seeding first keeps catalog valuables on their seeded random multiplier rather than
            // the lazy entry below.
            EnsureCatalogSeeded(allowInitialMacroRoll: true);

            // Classifications outside the catalog, such as the box bundle, get a demand entry on
            // first capture so pricing can find them.
            if (!State.ItemDemands.ContainsKey(info.PrefabKey))
            {
                State.ItemDemands[info.PrefabKey] = new ItemDemandState
                {
                    PrefabKey = info.PrefabKey,
                    DisplayNameEn = info.DisplayNameEn,
                    DisplayNameRu = info.DisplayNameRu,
                    Category = info.Category,
                    BaseMultiplier = UnityEngine.Random.Range(0.78f, 1.20f)
                };
            }

            // Original value is floored at 100, and the current value is clamped into 0 to that
            // original. For example, original 80 and current 95 give original 100 and extracted
            // 95, while original 500 and current 620 give extracted 500.
            float safeOriginal = Mathf.Max(100f, originalValue);
            float safeCurrent = Mathf.Clamp(currentValue, 0f, safeOriginal);

            // The new item starts unhacked with a neutral hack multiplier, so its price is
            // extracted value times market multipliers alone.
            var item = new WarehouseItem
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                PrefabKey = info.PrefabKey,
                DisplayNameEn = info.DisplayNameEn,
                DisplayNameRu = info.DisplayNameRu,
                Category = info.Category,
                OriginalValue = safeOriginal,
                ExtractedValue = safeCurrent,
                HackKind = info.HackKind,
                HackStatus = HackStatus.Unhacked,
                HackValueMultiplier = 1.0f
            };

            State.Warehouse.Add(item);
            Plugin.Log.LogInfo($"[Warehouse+] {item.DisplayNameEn} [{item.Category}] Cond={item.ConditionRatio:P0} Extracted=${item.ExtractedValue:F0} Hack={item.HackKind}");

            // Capture paths pass false and batch their broadcast through the pending flag.
            if (broadcastNow)
            {
                MarketSync.Instance.BroadcastSnapshot();
            }
        }

        public void HandleCosmeticExtracted(SemiFunc.Rarity rarity)
        {
            // Once Black Market access is unlocked, cosmetic extractions have no further effect
            // here.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || State.BlackMarketUnlocked) return;

            // Epic always unlocks. Rare unlocks when a uniform draw is at or below the configured
            // chance. Any other rarity never unlocks.
            bool unlock = (rarity == SemiFunc.Rarity.Rare && UnityEngine.Random.value <= Plugin.Instance.RareBoxUnlockChance.Value) ||
                          (rarity == SemiFunc.Rarity.Epic);

            if (!unlock) return;

            // The flag is set before the ticker and HUD notice, so the broadcast snapshot and the
            // notice agree.
            State.BlackMarketUnlocked = true;

            string tickerEn = rarity == SemiFunc.Rarity.Epic ? "Gold Cosmetic Crate" : "Purple Cosmetic Crate";
            string tickerRu = rarity == SemiFunc.Rarity.Epic ? "Золотой ящик скинов" : "Фиолетовый ящик скинов";

            AddTicker($"{tickerEn} decrypted: Black Market Buyback UNLOCKED!", $"{tickerRu} расшифрован: вкладка «Выкуп» ОТКРЫТА!", 0);

            MarketSync.Instance.BroadcastHudNotice(
                "BLACK MARKET ACCESS UNLOCKED!",
                "ДОСТУП К ЧЁРНОМУ ВЫКУПУ ОТКРЫТ!",
                "#FFCC33");

            MarketSync.Instance.BroadcastSnapshot();
        }

        public void OnEnteredShopAfterRun(int levelsCompleted)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Runs once per completed level count. Re-entering the shop without finishing another
            // level does not re-roll or re-save.
            if (levelsCompleted <= State.CompletedRunsTracked) return;

            // Updating the count first blocks a repeat roll even if a later step in this method
            // fails.
            State.CompletedRunsTracked = levelsCompleted;
            State.LastHackResult = null;
            // Next-run expedition purchases are reset by ExpeditionRules once the run they were
            // bought for is over.
            ExpeditionRules.ResetNextRunInvestments(State.Expeditions);

            // A full regime roll with a ticker headline; it also re-seeds any missing catalog
            // entries.
            RollMarketBetweenRuns(emitTicker: true, skipEnsureSeeded: false);

            // Autosaves only when StatsManager has a ready save file with a non-empty name.
            if (StatsManager.instance != null && StatsManager.instance.saveFileReady &&
                !string.IsNullOrEmpty(StatsManager.instance.saveFileCurrent))
            {
                SaveCurrentRun(StatsManager.instance.saveFileCurrent);
            }

            MarketSync.Instance.BroadcastSnapshot();
        }

        public void RollMarketBetweenRuns(bool emitTicker = true, bool skipEnsureSeeded = false)
        {
            // Seeding never triggers its own macro roll from here, which avoids a double roll.
            if (!skipEnsureSeeded) EnsureCatalogSeeded(allowInitialMacroRoll: false);

            // The configured floor is clamped to 0.25 to 0.9 before use, so a setting of 0.1 still
            // floors prices at 0.25.
            float minClamp = Mathf.Clamp(Plugin.Instance.MinimumMarketMultiplier.Value, 0.25f, 0.9f);
            // One draw picks the regime: below 0.25 is BULL (25%), 0.25 to 0.70 is MIXED (45%),
            // and the rest is BEAR (30%).
            float roll = UnityEngine.Random.value;

            float[] values;
            string regimeEn;
            string regimeRu;

            if (roll < 0.25f)
            {
                regimeEn = "[BULL]";
                regimeRu = "[ПАМП]";
                // Each regime has one strong slot, a couple of weak ones and the rest near flat.
                // The shuffle below decides which category lands in which slot.
                values = new[]
                {
                    UnityEngine.Random.Range(1.38f, 1.72f),
                    UnityEngine.Random.Range(0.60f, 0.84f),
                    UnityEngine.Random.Range(0.60f, 0.84f),
                    UnityEngine.Random.Range(0.86f, 1.08f),
                    UnityEngine.Random.Range(0.86f, 1.08f),
                    UnityEngine.Random.Range(0.86f, 1.08f)
                };
            }
            else if (roll < 0.70f)
            {
                // MIXED is a milder version of BULL: a lower peak, and the flat slots top out at
                // 1.00.
                regimeEn = "[MIXED]";
                regimeRu = "[ФЛЭТ]";
                values = new[]
                {
                    UnityEngine.Random.Range(1.26f, 1.56f),
                    UnityEngine.Random.Range(0.56f, 0.80f),
                    UnityEngine.Random.Range(0.56f, 0.80f),
                    UnityEngine.Random.Range(0.78f, 1.00f),
                    UnityEngine.Random.Range(0.78f, 1.00f),
                    UnityEngine.Random.Range(0.78f, 1.00f)
                };
            }
            else
            {
                // BEAR has three weak slots instead of two, and its peak is capped at 1.32.
                regimeEn = "[BEAR]";
                regimeRu = "[СПАД]";
                values = new[]
                {
                    UnityEngine.Random.Range(1.12f, 1.32f),
                    UnityEngine.Random.Range(0.50f, 0.76f),
                    UnityEngine.Random.Range(0.50f, 0.76f),
                    UnityEngine.Random.Range(0.50f, 0.76f),
                    UnityEngine.Random.Range(0.72f, 0.94f),
                    UnityEngine.Random.Range(0.72f, 0.94f)
                };
            }

            // Sorting by fresh random keys shuffles the category order, so no category always gets
            // the peak.
            var cats = AllCategories.OrderBy(_ => UnityEngine.Random.value).ToArray();
            for (int i = 0; i < cats.Length; i++)
            {
                // The indexer requires every category to exist, which the seeding step guarantees
                // before the roll.
                var cat = State.CategoryDemands[cats[i]];
                cat.HubDrift = 0f;
                // Each recent sale costs 0.03, capped at 0.25. With 5 sales and a slot value of
                // 1.50, the penalty is 0.15 and the base becomes 1.35, clamped into minClamp to
                // 1.85.
                float penalty = Mathf.Min(0.25f, cat.RecentSalesCount * 0.03f);
                // Integer halving lets sales history fade over runs: 5 becomes 2, then 1, then 0.
                cat.RecentSalesCount /= 2;
                cat.BaseMultiplier = Mathf.Clamp(values[i] - penalty, minClamp, 1.85f);
            }

            // Items get a new random base each roll, minus 0.04 per recent sale capped at 0.22,
            // clamped into minClamp to 1.75.
            foreach (var item in State.ItemDemands.Values)
            {
                item.HubDrift = 0f;
                float penalty = Mathf.Min(0.22f, item.RecentSalesCount * 0.04f);
                item.RecentSalesCount /= 2;
                float baseVal = UnityEngine.Random.Range(0.78f, 1.20f);
                item.BaseMultiplier = Mathf.Clamp(baseVal - penalty, minClamp, 1.75f);
            }

            // The first-seed roll passes false and leaves no headline in the ticker.
            if (!emitTicker) return;

            // OrderBy is stable, so ties between categories go to the one listed first in
            // AllCategories.
            var topCat = AllCategories.OrderByDescending(c => State.CategoryDemands[c].BaseMultiplier).First();
            var lowCat = AllCategories.OrderBy(c => State.CategoryDemands[c].BaseMultiplier).First();
            // Percent move from neutral, used in the headline. A base of 1.47 gives +47%, and 0.62
            // gives -38% through the sign-aware format.
            int topPct = Mathf.RoundToInt((State.CategoryDemands[topCat].BaseMultiplier - 1f) * 100f);
            int lowPct = Mathf.RoundToInt((State.CategoryDemands[lowCat].BaseMultiplier - 1f) * 100f);

            string topEn = GetCategoryName(topCat, ModLanguage.English);
            string topRu = GetCategoryName(topCat, ModLanguage.Russian);
            string lowEn = GetCategoryName(lowCat, ModLanguage.English);
            string lowRu = GetCategoryName(lowCat, ModLanguage.Russian);

            AddTicker(
                $"{regimeEn} Top: {topEn} ({topPct:+#;-#;0}%) | Low: {lowEn} ({lowPct:+#;-#;0}%)",
                $"{regimeRu} Пик: {topRu} ({topPct:+#;-#;0}%) | Спад: {lowRu} ({lowPct:+#;-#;0}%)",
                topPct);
        }

        private void ApplyHubMicroTick()
        {
            // Fills any missing entries before picking random keys.
            EnsureCatalogSeeded(allowInitialMacroRoll: true);

            // Drift amplitude comes from config, clamped to 0.01 to 0.10.
            float range = Mathf.Clamp(Plugin.Instance.HubMicroDriftRange.Value, 0.010f, 0.100f);

            // Each tick nudges one random category and one random item; the rest keep their drift.
            var cat = AllCategories[UnityEngine.Random.Range(0, AllCategories.Length)];
            if (State.CategoryDemands.TryGetValue(cat, out var catState))
            {
                float noise = UnityEngine.Random.Range(-0.025f, 0.025f);
                // Old drift decays by 0.85 before ±0.025 noise is added, then it is clamped to
                // ±range. With drift 0.04, noise +0.01 and range 0.03, the result is 0.044 clamped
                // to 0.03.
                catState.HubDrift = Mathf.Clamp((catState.HubDrift * 0.85f) + noise, -range, range);
            }

            if (State.ItemDemands.Count > 0)
            {
                // Keys are copied into a list so a random index can pick one.
                var keys = State.ItemDemands.Keys.ToList();
                string key = keys[UnityEngine.Random.Range(0, keys.Count)];
                var itemState = State.ItemDemands[key];

                float noise = UnityEngine.Random.Range(-0.025f, 0.025f);
                itemState.HubDrift = Mathf.Clamp((itemState.HubDrift * 0.85f) + noise, -range, range);

                var buyer = AmbientBuyers[UnityEngine.Random.Range(0, AmbientBuyers.Length)];
                // Range with ints excludes the upper bound, so the fake trade volume is $2K to
                // $17K.
                int tradeVol = UnityEngine.Random.Range(2, 18);
                // The ticker colour hint is the noise in percent. Noise of -0.018 shows as -2.
                int suggestedPct = Mathf.RoundToInt(noise * 100f);

                AddTicker(
                    $"{buyer.en} traded {itemState.DisplayNameEn} (${tradeVol}K)",
                    $"{buyer.ru}: сделка {itemState.DisplayNameRu} (${tradeVol}K)",
                    suggestedPct);
            }

            // Broadcasts on every tick so drifting prices show on clients.
            MarketSync.Instance.BroadcastSnapshot();
        }

        public float GetEffectiveMultiplier(WarehouseItem item)
        {
            // Same clamped floor as the market roll, so drift cannot push the product below it.
            float minClamp = Mathf.Clamp(Plugin.Instance.MinimumMarketMultiplier.Value, 0.25f, 0.9f);

            float catMult = 1.0f;
            // A missing category or item entry counts as a neutral 1.0.
            if (State.CategoryDemands.TryGetValue(item.Category, out var catState))
            {
                catMult = catState.BaseMultiplier + catState.HubDrift;
            }

            float itemMult = 1.0f;
            if (State.ItemDemands.TryGetValue(item.PrefabKey, out var itemState))
            {
                itemMult = itemState.BaseMultiplier + itemState.HubDrift;
            }

            // Category and item factors multiply, and the result is clamped to minClamp to 2.40.
            // For example, (1.20 + 0.03) × (0.90 - 0.01) = 1.0947.
            return Mathf.Clamp(catMult * itemMult, minClamp, 2.40f);
        }

        public static string FormatDollars(int dollars)
        {
            // Negative amounts show as $0. The invariant culture keeps comma grouping, so 12345
            // renders as "$12,345".
            return "$" + Math.Max(0, dollars).ToString("N0", CultureInfo.InvariantCulture);
        }

        public int GetSellPriceDollars(WarehouseItem item)
        {
            // Sell-locked items quote zero, and every bulk total skips them.
            if (item.IsSellLocked) return 0;
            // Dud and key-burned outcomes always quote zero, whatever the extracted value.
            if (item.HackStatus is HackStatus.Dud or HackStatus.AccessKeyBurned) return 0;

            // Crypto cases skip market and hack multipliers: the price is the stored dollar value.
            // A cracked case holds paidK × 1000.
            if (item.IsSealedCryptoCase)
            {
                return Mathf.Max(1, Mathf.RoundToInt(item.ExtractedValue));
            }

            // For example, $4,000 extracted × 1.10 market × 2.0 hack multiplier = $8,800.
            float payoutDollars = item.ExtractedValue * GetEffectiveMultiplier(item) * item.HackValueMultiplier;
            // Payouts at or below half a dollar count as worthless, so the at-least-one floor only
            // lifts values like 0.7 up to $1.
            if (payoutDollars <= 0.5f) return 0;

            return Mathf.Max(1, Mathf.RoundToInt(payoutDollars));
        }

        public int GetSellPriceK(WarehouseItem item)
        {
            int usd = GetSellPriceDollars(item);
            if (usd <= 0) return 0;
            // Rounds to the nearest thousand, with at least 1K for any positive price: $400 shows
            // as 1K and $2,600 as 3K.
            return Mathf.Max(1, Mathf.RoundToInt(usd / 1000f));
        }

        public int GetTotalWarehouseSellValueDollars()
        {
            // Tolerates a missing snapshot or warehouse by returning zero.
            if (State?.Warehouse == null || State.Warehouse.Count == 0) return 0;

            // Unlike the Sell All payout, this sum has no bulk discount and includes the item
            // under an active hack.
            int total = 0;
            for (int i = 0; i < State.Warehouse.Count; i++)
                total += GetSellPriceDollars(State.Warehouse[i]);
            return total;
        }

        public int GetTotalWarehouseSellValueK()
        {
            int warehouseDollars = GetTotalWarehouseSellValueDollars();
            // Adds the bank remainder so the figure covers money already earned but not yet paid
            // out.
            int pending = Mathf.Max(0, State?.PendingDollars ?? 0);
            // Integer division truncates: $12,999 in total reports 12K.
            return (warehouseDollars + pending) / 1000;
        }

        public int GetSellAllPayoutDollars()
        {
            if (State?.Warehouse == null || State.Warehouse.Count == 0) return 0;

            int grossDollars = 0;
            for (int i = 0; i < State.Warehouse.Count; i++)
            {
                var item = State.Warehouse[i];
                // The item being hacked and locked items are excluded, matching the batch that
                // SellAll builds.
                if (item.Id == State.ActiveHackItemId) continue;
                if (item.IsSellLocked) continue;
                grossDollars += GetSellPriceDollars(item);
            }

            if (grossDollars <= 0) return 0;
            // The 90% bulk rate is applied once to the gross, for example $10,000 becomes $9,000.
            return Mathf.Max(1, Mathf.RoundToInt(grossDollars * SellAllBulkMultiplier));
        }

        public bool IsProfitableSellCandidate(WarehouseItem? item)
        {
            // Crypto cases are never profitable candidates, even with a positive price.
            if (item == null || item.IsSellLocked || item.IsSealedCryptoCase) return false;
            if (item.Id == State.ActiveHackItemId) return false;
            if (GetSellPriceDollars(item) <= 0) return false;
            // Profitable means the market multiplier is at least neutral, so the item sells at or
            // above its extracted value before hack effects.
            return GetEffectiveMultiplier(item) >= 1f;
        }

        public (int count, int grossDollars) GetSellProfitablePayoutInfo()
        {
            // Quotes count and gross at full price, which is what SellProfitable pays.
            if (State?.Warehouse == null || State.Warehouse.Count == 0) return (0, 0);

            int count = 0;
            int gross = 0;
            for (int i = 0; i < State.Warehouse.Count; i++)
            {
                var item = State.Warehouse[i];
                if (!IsProfitableSellCandidate(item)) continue;
                count++;
                gross += GetSellPriceDollars(item);
            }

            return (count, gross);
        }

        public List<WarehouseItem> GetSortedWarehouseItems(WarehouseSortMode mode)
        {
            if (State?.Warehouse == null || State.Warehouse.Count == 0)
                return new List<WarehouseItem>();

            // Each item keeps its warehouse index as the final tie-break, so items with equal keys
            // keep warehouse order.
            var indexed = State.Warehouse.Select((item, idx) => (item, idx)).ToList();

            // CoeffDesc groups priced ordinary items first, then unlocked crypto cases, then
            // locked cases and worthless items. Inside a group it sorts by multiplier, then price.
            // Unrecognised modes return warehouse order.
            return mode switch
            {
                WarehouseSortMode.CoeffDesc => indexed
                    .OrderBy(x => x.item.IsSealedCryptoCase ? (x.item.IsSellLocked ? 2 : 1) : GetSellPriceDollars(x.item) > 0 ? 0 : 2)
                    .ThenByDescending(x => x.item.IsSealedCryptoCase ? 0f : GetEffectiveMultiplier(x.item))
                    .ThenByDescending(x => GetSellPriceDollars(x.item))
                    .ThenBy(x => x.idx)
                    .Select(x => x.item)
                    .ToList(),

                WarehouseSortMode.PriceDesc => indexed
                    .OrderBy(x =>
                    {
                        // PriceDesc puts items with a price first, then locked zero-price items,
                        // then the remaining worthless ones.
                        int p = GetSellPriceDollars(x.item);
                        return p > 0 ? 0 : (x.item.IsSellLocked ? 1 : 2);
                    })
                    .ThenByDescending(x => GetSellPriceDollars(x.item))
                    .ThenBy(x => x.idx)
                    .Select(x => x.item)
                    .ToList(),

                WarehouseSortMode.HackableFirst => indexed
                    .OrderBy(x => (x.item.IsHackable && x.item.HackStatus == HackStatus.Unhacked) ? 0 : 1)
                    .ThenByDescending(x => GetSellPriceDollars(x.item))
                    .ThenBy(x => x.idx)
                    .Select(x => x.item)
                    .ToList(),

                _ => indexed.Select(x => x.item).ToList()
            };
        }

        public int GetHackCostK(WarehouseItem item)
        {
            // Crypto cases always cost the flat crack price, regardless of stored value.
            if (item.IsSealedCryptoCase) return CryptoCaseCrackCostK;
            // Otherwise the cost is a quarter of extracted value in thousands, at least 1K.
            // $20,000 extracted costs 5K, and $1,000 rounds 0.25 down to 0 and is raised to 1K.
            return Mathf.Max(1, Mathf.RoundToInt((item.ExtractedValue * 0.25f) / 1000f));
        }

        /// <summary>
        /// Зачисляет продажу в банковскую копилку консоли ($0.1K–$0.9K остаётся), крупные купюры — в кассу раунда.
        /// </summary>
        private (int cashK, int pendingDollars) CreditTerminalDollars(int saleDollars)
        {
            int previousPending = Mathf.Max(0, State.PendingDollars);
            // With nothing to add and less than $1,000 banked, nothing is paid and the bank is
            // left as it was.
            if (saleDollars <= 0 && previousPending < 1000)
            {
                State.PendingDollars = previousPending;
                return (0, previousPending);
            }

            // Summed as long so a huge sale cannot overflow. Pending $700 plus a $2,450 sale gives
            // $3,150: 3K is paid out and $150 stays banked.
            long combined = (long)previousPending + Math.Max(0, saleDollars);
            int cashK = (int)(combined / 1000);
            State.PendingDollars = (int)(combined % 1000);

            // Run currency is only touched when at least one whole thousand is paid.
            if (cashK > 0)
                AddCurrency(cashK);

            return (cashK, State.PendingDollars);
        }

        private void ApplyItemSaleDemandImpact(WarehouseItem item, float catPenalty, float itemPenalty)
        {
            // A sale counts toward the next roll's penalty and also lowers the base right away.
            if (State.CategoryDemands.TryGetValue(item.Category, out var catState))
            {
                catState.RecentSalesCount++;
                // The floor here is the raw configured minimum, not the value clamped to 0.25 to
                // 0.9 used in pricing.
                catState.BaseMultiplier = Mathf.Max(Plugin.Instance.MinimumMarketMultiplier.Value, catState.BaseMultiplier - catPenalty);
            }

            if (State.ItemDemands.TryGetValue(item.PrefabKey, out var itemState))
            {
                itemState.RecentSalesCount++;
                itemState.BaseMultiplier = Mathf.Max(Plugin.Instance.MinimumMarketMultiplier.Value, itemState.BaseMultiplier - itemPenalty);
            }
        }

        public void SellItem(string itemId, string actorName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Unknown ids, locked items and the item under an active hack are silently ignored.
            var item = State.Warehouse.FirstOrDefault(x => x.Id == itemId);
            if (item == null || item.IsSellLocked) return;
            if (State.ActiveHackItemId == itemId) return;

            // Price is taken before the demand penalty, so the seller gets the pre-sale
            // multiplier.
            int saleDollars = GetSellPriceDollars(item);
            // The item is removed even when worthless; that case is logged as scrapping below.
            State.Warehouse.Remove(item);

            if (saleDollars > 0)
            {
                var (cashK, pendingOut) = CreditTerminalDollars(saleDollars);

                // One sale lowers the category base by 0.015 and the item base by 0.025.
                ApplyItemSaleDemandImpact(item, catPenalty: 0.015f, itemPenalty: 0.025f);

                string saleLabel = FormatDollars(saleDollars);
                // The detail reads like "+$3K cash, $150 bank" when thousands were paid, or "bank
                // $650/$1,000" while the bank is still filling.
                string cashLineEn = cashK > 0
                    ? $"+${cashK}K cash" + (pendingOut > 0 ? $", {FormatDollars(pendingOut)} bank" : string.Empty)
                    : $"bank {FormatDollars(pendingOut)}/$1,000";
                string cashLineRu = cashK > 0
                    ? $"+${cashK}K в кассу" + (pendingOut > 0 ? $", сдача {FormatDollars(pendingOut)}" : string.Empty)
                    : $"копилка {FormatDollars(pendingOut)}/$1,000";

                AddTicker(
                    $"{actorName} sold {item.DisplayNameEn} for {saleLabel} ({cashLineEn})",
                    $"{actorName} продал {item.DisplayNameRu} за {saleLabel} ({cashLineRu})",
                    -3);
            }
            else
            {
                AddTicker(
                    $"{actorName} scrapped worthless {item.DisplayNameEn}",
                    $"{actorName} утилизировал пустышку {item.DisplayNameRu}",
                    0);
            }

            MarketSync.Instance.BroadcastSnapshot();
        }

        private void ExecuteBatchSale(List<WarehouseItem> batch, float payoutMultiplier, string actorName,
            string verbEn, string verbRu, int tickerDelta)
        {
            int itemCount = batch.Count;
            // An empty batch does nothing: no ticker line and no broadcast.
            if (itemCount == 0)
            {
                return;
            }

            // All prices are captured before any demand penalty, so earlier items in the batch do
            // not cheapen later ones.
            int rawSaleDollars = 0;
            var priceSnapshot = new List<(WarehouseItem item, int priceDollars)>(itemCount);
            foreach (var item in batch)
            {
                int price = GetSellPriceDollars(item);
                priceSnapshot.Add((item, price));
                if (price <= 0) continue;

                rawSaleDollars += price;
            }

            foreach (var (item, price) in priceSnapshot)
            {
                // Every batch item leaves the warehouse, but only priced ones affect demand.
                State.Warehouse.Remove(item);
                if (price <= 0) continue;

                ApplyItemSaleDemandImpact(item, catPenalty: 0.015f, itemPenalty: 0.025f);
            }

            // The payout multiplier applies to the batch total: $5,000 raw at 0.9 pays $4,500.
            int finalSaleDollars = rawSaleDollars > 0
                ? Mathf.Max(1, Mathf.RoundToInt(rawSaleDollars * payoutMultiplier))
                : 0;
            // The whole batch is credited in one step, so leftover dollars merge with the existing
            // bank.
            var (cashK, pendingOut) = CreditTerminalDollars(finalSaleDollars);

            string moneyLabel = FormatDollars(finalSaleDollars);
            string cashDetailEn = cashK > 0
                ? $"+${cashK}K cash" + (pendingOut > 0 ? $", {FormatDollars(pendingOut)} bank" : string.Empty)
                : $"bank {FormatDollars(pendingOut)}/$1,000";
            string cashDetailRu = cashK > 0
                ? $"+${cashK}K в кассу" + (pendingOut > 0 ? $", сдача {FormatDollars(pendingOut)}" : string.Empty)
                : $"копилка {FormatDollars(pendingOut)}/$1,000";

            AddTicker(
                $"{actorName} {verbEn} {itemCount} items ({moneyLabel} -> {cashDetailEn})",
                $"{actorName} {verbRu} {itemCount} предм. ({moneyLabel} -> {cashDetailRu})",
                tickerDelta);

            MarketSync.Instance.BroadcastSnapshot();
        }

        public void SellAll(string actorName)
        {
            // Host only; an empty warehouse does nothing.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || State.Warehouse.Count == 0) return;

            // Worthless items are included and get scrapped along with the sold ones.
            var batch = State.Warehouse.Where(x => x.Id != State.ActiveHackItemId && !x.IsSellLocked).ToList();
            ExecuteBatchSale(batch, SellAllBulkMultiplier, actorName, "liquidated", "продал (опт)", -5);
        }

        public void SellProfitable(string actorName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || State.Warehouse.Count == 0) return;

            // Reuses the profitability test, so crypto cases, locked items, the hacked item and
            // worthless items stay behind.
            var batch = State.Warehouse.Where(IsProfitableSellCandidate).ToList();
            // Profitable sales pay full price and log a smaller ticker drop than a full
            // liquidation.
            ExecuteBatchSale(batch, 1.0f, actorName, "sold profitable", "продал плюсовых", -3);
        }

        public void StartHackOrInspect(string itemId, string actorName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Only one timed hack can run at a time, shared by all players.
            if (!string.IsNullOrEmpty(State.ActiveHackItemId)) return;

            var item = State.Warehouse.FirstOrDefault(x => x.Id == itemId);
            // Only hackable items that have never been hacked are accepted.
            if (item == null || !item.IsHackable || item.HackStatus != HackStatus.Unhacked) return;

            int cost = GetHackCostK(item);
            int playerCash = SemiFunc.StatGetRunCurrency();
            // Hack cost and run currency are both in thousands; with too little money nothing
            // happens and nothing is announced.
            if (playerCash < cost) return;

            // The cost is charged before the delay and is not returned if the item is gone when
            // the hack resolves.
            SemiFunc.StatSetRunCurrency(playerCash - cost);
            RefreshCurrencyUI();

            // Marking the item blocks selling it, and all other hacks, until the coroutine clears
            // the mark.
            State.ActiveHackItemId = itemId;
            MarketSync.Instance.BroadcastSnapshot();
            // The handle is kept so ResetRunState and LoadRun can cancel the delayed resolution.
            _activeHackCoroutine = StartCoroutine(ResolveHackAfterDelay(itemId, actorName));
        }

        public static (HackStatus outcome, float multiplier) RollStandardHackOutcome(bool blackMarketUnlocked)
        {
            // The configured key chance is clamped to 0 to 0.57. 0.03 is used when Plugin.Instance
            // is missing.
            float keyChance = Plugin.Instance != null
                ? Mathf.Clamp(Plugin.Instance.HackBlackMarketKeyChance.Value, 0f, 0.57f)
                : 0.03f;

            // One draw is compared against every threshold in turn, so the bands share one scale.
            float chance = UnityEngine.Random.value;
            // A key can only drop while Black Market access is still locked; after unlock that
            // band falls through to Dud.
            bool rollKeyDrop = !blackMarketUnlocked && chance < keyChance;

            if (rollKeyDrop)
            {
                return (HackStatus.AccessKeyBurned, 0f);
            }

            // With a 0.05 key chance and a locked market the odds are 5% key, 53% dud, 30% success
            // and 12% jackpot. The 0.57 key cap always leaves a dud band.
            if (chance < 0.58f)
            {
                return (HackStatus.Dud, 0f);
            }

            if (chance < 0.88f)
            {
                // Success multiplies the sale price by 1.65 to 2.35.
                return (HackStatus.Success, UnityEngine.Random.Range(1.65f, 2.35f));
            }

            // Jackpot takes the top 12% and multiplies by 2.8 to 4.2.
            return (HackStatus.Jackpot, UnityEngine.Random.Range(2.8f, 4.2f));
        }

        /// <summary>
        /// Массовый взлом обычного складского хлама. <paramref name="payload"/> — список Id через запятую
        /// (из клиентского TerminalUi); пустая строка — fallback на сортировку хоста.
        /// Крипто-кейсы не входят.
        /// </summary>
        public void HackAll(string payload, string actorName)
        {
            // Blocked while a single timed hack is pending, so the two paths never touch the same
            // item at once.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !string.IsNullOrEmpty(State.ActiveHackItemId))
            {
                return;
            }

            var candidates = new List<WarehouseItem>();
            if (!string.IsNullOrWhiteSpace(payload))
            {
                // Duplicate ids in the payload are counted once, compared ordinally.
                var seenIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rawId in payload.Split(','))
                {
                    string id = rawId.Trim();
                    if (string.IsNullOrEmpty(id) || !seenIds.Add(id)) continue;

                    var item = State.Warehouse.FirstOrDefault(x => x.Id == id);
                    // Unknown ids, crypto cases, non-hackable and already-hacked items are dropped
                    // without notice.
                    if (item == null || item.IsSealedCryptoCase || !item.IsHackable) continue;
                    if (item.HackStatus != HackStatus.Unhacked) continue;

                    candidates.Add(item);
                }
            }
            else
            {
                // Without a payload, the terminal UI's sort mode, clamped to 0 to 3, sets which
                // items get funded first.
                var mode = (WarehouseSortMode)Mathf.Clamp(MarketSync.Instance.TerminalUi.WarehouseSortMode, 0, 3);
                var sorted = GetSortedWarehouseItems(mode);
                foreach (var item in sorted)
                {
                    if (item.IsSealedCryptoCase) continue;
                    if (!item.IsHackable) continue;
                    if (item.HackStatus != HackStatus.Unhacked) continue;
                    candidates.Add(item);
                }
            }

            if (candidates.Count == 0) return;

            int playerCash = SemiFunc.StatGetRunCurrency();
            var batch = new List<WarehouseItem>();
            int totalCost = 0;
            // Greedy in candidate order: an item too expensive for the remaining money is skipped,
            // but cheaper later ones can still fit. With 10K and costs 6, 5 and 3, it takes 6 and
            // 3.
            foreach (var item in candidates)
            {
                int cost = GetHackCostK(item);
                if (playerCash - totalCost < cost) continue;

                totalCost += cost;
                batch.Add(item);
            }

            if (batch.Count == 0) return;

            // The whole batch is charged in one deduction before any outcome is rolled.
            SemiFunc.StatSetRunCurrency(playerCash - totalCost);
            RefreshCurrencyUI();

            int totalOldDollars = 0;
            int totalNewDollars = 0;
            int successCount = 0;
            int jackpotCount = 0;
            int dudCount = 0;
            int burnedKeys = 0;

            foreach (var item in batch)
            {
                // Prices before hacking add up to the "before" figure of the summary.
                totalOldDollars += GetSellPriceDollars(item);

                // The unlock flag is re-read for every item, so after one key drop no later item
                // in the batch can roll another key.
                var (outcome, multiplier) = RollStandardHackOutcome(State.BlackMarketUnlocked);
                var (storyEn, storyRu) = HackOutcomes.PickStory(item.PrefabKey, outcome);
                item.HackNoteEn = storyEn;
                item.HackNoteRu = storyRu;

                switch (outcome)
                {
                    case HackStatus.AccessKeyBurned:
                        item.HackStatus = HackStatus.AccessKeyBurned;
                        item.HackValueMultiplier = 0f;
                        // Key-burned items leave the warehouse; duds stay in it at zero value.
                        State.Warehouse.Remove(item);
                        State.BlackMarketUnlocked = true;
                        burnedKeys++;
                        break;
                    case HackStatus.Dud:
                        item.HackStatus = HackStatus.Dud;
                        item.HackValueMultiplier = 0f;
                        dudCount++;
                        break;
                    case HackStatus.Success:
                        item.HackStatus = HackStatus.Success;
                        item.HackValueMultiplier = multiplier;
                        successCount++;
                        totalNewDollars += GetSellPriceDollars(item);
                        break;
                    case HackStatus.Jackpot:
                        item.HackStatus = HackStatus.Jackpot;
                        item.HackValueMultiplier = multiplier;
                        jackpotCount++;
                        totalNewDollars += GetSellPriceDollars(item);
                        break;
                }
            }

            // A key notice outranks a jackpot notice, and only one HUD notice is sent per batch.
            if (burnedKeys > 0)
            {
                MarketSync.Instance.BroadcastHudNotice(
                    "BLACK MARKET KEY FOUND!",
                    "НАЙДЕН КЛЮЧ К ЧЁРНОМУ ВЫКУПУ!",
                    "#FFCC33");
            }
            else if (jackpotCount > 0)
            {
                MarketSync.Instance.BroadcastHudNotice(
                    $"BATCH HACK JACKPOT x{jackpotCount}!",
                    $"МАССОВЫЙ ВЗЛОМ: ДЖЕКПОТ x{jackpotCount}!",
                    "#33FF88");
            }

            // The summary outcome follows the same priority: key, then jackpot, then success,
            // otherwise dud.
            var summaryOutcome = burnedKeys > 0
                ? HackStatus.AccessKeyBurned
                : jackpotCount > 0
                    ? HackStatus.Jackpot
                    : successCount > 0
                        ? HackStatus.Success
                        : HackStatus.Dud;

            string summaryEn = $"Processed {batch.Count} items (-${totalCost}K): {successCount} success, {jackpotCount} jackpot, {dudCount} dud"
                + (burnedKeys > 0 ? $", {burnedKeys} Black Market key!" : ".");
            string summaryRu = $"Обработано {batch.Count} предм. (-${totalCost}K): успех {successCount}, джекпот {jackpotCount}, сбой {dudCount}"
                + (burnedKeys > 0 ? $", ключ Чёрного выкупа: {burnedKeys}!" : ".");

            // Multiplier below is the ratio of total after to total before: $20,000 becoming
            // $31,000 reports 1.55.
            State.LastHackResult = new HackResultSnapshot
            {
                ResultId = Guid.NewGuid().ToString("N").Substring(0, 8),
                ItemNameEn = $"Batch Hack ({batch.Count} items, -${totalCost}K)",
                ItemNameRu = $"Массовый взлом ({batch.Count} предм., -${totalCost}K)",
                ActionKind = HackKind.BatchHack,
                Outcome = summaryOutcome,
                OldPriceK = Mathf.RoundToInt(totalOldDollars / 1000f),
                NewPriceK = Mathf.RoundToInt(totalNewDollars / 1000f),
                OldPriceDollars = totalOldDollars,
                NewPriceDollars = totalNewDollars,
                Multiplier = totalOldDollars > 0 ? (float)totalNewDollars / totalOldDollars : 0f,
                MessageEn = summaryEn,
                MessageRu = summaryRu
            };

            // The ticker colour hint is +40 when the batch gained value overall and -40 otherwise.
            AddTicker(
                $"{actorName} batch-hacked {batch.Count} items (-${totalCost}K): {FormatDollars(totalOldDollars)} -> {FormatDollars(totalNewDollars)}",
                $"{actorName} массовый взлом {batch.Count} предм. (-${totalCost}K): {FormatDollars(totalOldDollars)} -> {FormatDollars(totalNewDollars)}",
                totalNewDollars >= totalOldDollars ? 40 : -40);

            MarketSync.Instance.BroadcastSnapshot();
        }

        private IEnumerator ResolveHackAfterDelay(string itemId, string actorName)
        {
            // The outcome resolves two seconds after payment.
            yield return new WaitForSeconds(2.0f);

            // The lock is released before any early exit, so an aborted hack never leaves the
            // warehouse blocked.
            _activeHackCoroutine = null;
            State.ActiveHackItemId = null;

            // If the item is no longer in the warehouse, nothing is rolled and the paid cost stays
            // spent.
            var item = State.Warehouse.FirstOrDefault(x => x.Id == itemId);
            if (item == null)
            {
                MarketSync.Instance.BroadcastSnapshot();
                yield break;
            }

            // The "before" prices are read before the outcome changes status and multiplier.
            int oldPriceK = GetSellPriceK(item);
            int oldPriceDollars = GetSellPriceDollars(item);
            var actionKind = item.HackKind;

            // Crypto cases use the coin roll instead of the standard outcome table.
            if (item.IsSealedCryptoCase)
            {
                ResolveCryptoCaseUnlock(item, actorName);
                MarketSync.Instance.BroadcastSnapshot();
                yield break;
            }

            // Uses the same outcome table as batch hacking.
            var (outcome, multiplier) = RollStandardHackOutcome(State.BlackMarketUnlocked);

            if (outcome == HackStatus.AccessKeyBurned)
            {
                item.HackStatus = HackStatus.AccessKeyBurned;
                item.HackValueMultiplier = 0.0f;
                // The key is what the item yields, so the item itself is removed from the
                // warehouse.
                State.Warehouse.Remove(item);
                State.BlackMarketUnlocked = true;

                AddTicker($"{actorName} extracted Black Market Access Key from {item.DisplayNameEn}!", $"{actorName} извлёк ключ Чёрного выкупа из {item.DisplayNameRu}!", 0);
                MarketSync.Instance.BroadcastHudNotice("BLACK MARKET KEY FOUND!", "НАЙДЕН КЛЮЧ К ЧЁРНОМУ ВЫКУПУ!", "#FFCC33");
            }
            else if (outcome == HackStatus.Dud)
            {
                item.HackStatus = HackStatus.Dud;
                item.HackValueMultiplier = 0.0f;
                AddTicker($"{actorName}: {item.DisplayNameEn} turned out worthless ($0)", $"{actorName}: {item.DisplayNameRu} оказался пустышкой ($0)", -100);
            }
            else if (outcome == HackStatus.Success)
            {
                item.HackStatus = HackStatus.Success;
                item.HackValueMultiplier = multiplier;
                AddTicker($"{actorName} uncovered valuable find in {item.DisplayNameEn} (x{item.HackValueMultiplier:F1})", $"{actorName} нашёл ценную находку в {item.DisplayNameRu} (x{item.HackValueMultiplier:F1})", 100);
            }
            else
            {
                item.HackStatus = HackStatus.Jackpot;
                item.HackValueMultiplier = multiplier;
                AddTicker($"JACKPOT! {actorName} hit gold on {item.DisplayNameEn} (x{item.HackValueMultiplier:F1})!", $"ДЖЕКПОТ! {actorName} сорвал куш на {item.DisplayNameRu} (x{item.HackValueMultiplier:F1})!", 500);
                MarketSync.Instance.BroadcastHudNotice($"JACKPOT: {item.DisplayNameEn} x{item.HackValueMultiplier:F1}!", $"ДЖЕКПОТ: {item.DisplayNameRu} x{item.HackValueMultiplier:F1}!", "#33FF88");
            }

            var (storyEn, storyRu) = HackOutcomes.PickStory(item.PrefabKey, outcome);
            item.HackNoteEn = storyEn;
            item.HackNoteRu = storyRu;

            // A burned item has been removed, so its after price is reported as zero instead of
            // read from the item.
            int newPriceK = outcome == HackStatus.AccessKeyBurned ? 0 : GetSellPriceK(item);
            int newPriceDollars = outcome == HackStatus.AccessKeyBurned ? 0 : GetSellPriceDollars(item);
            // The UI reads this as the latest result; each one gets a new 8-hex-digit ResultId.
            State.LastHackResult = new HackResultSnapshot
            {
                ResultId = Guid.NewGuid().ToString("N").Substring(0, 8),
                ItemNameEn = item.DisplayNameEn,
                ItemNameRu = item.DisplayNameRu,
                ActionKind = actionKind,
                Outcome = outcome,
                OldPriceK = oldPriceK,
                NewPriceK = newPriceK,
                OldPriceDollars = oldPriceDollars,
                NewPriceDollars = newPriceDollars,
                Multiplier = item.HackValueMultiplier,
                MessageEn = storyEn,
                MessageRu = storyRu
            };

            MarketSync.Instance.BroadcastSnapshot();
        }

        private void ResolveCryptoCaseUnlock(WarehouseItem item, string actorName)
        {
            // CryptoCurrencyCatalog decides the coin, amount, payout in thousands and outcome
            // status.
            var roll = CryptoCurrencyCatalog.RollCryptoDrop();

            int paidK = roll.PayoutK;
            var outcome = roll.Outcome;
            var coin = roll.Coin;
            string coinStampEn = $"{coin.NameEn} ({roll.AmountFormatted})";
            string coinStampRu = $"{coin.NameRu} ({roll.AmountFormatted})";

            // При джекпоте стреляем HUD-объявление.
            if (outcome == HackStatus.Jackpot)
            {
                // Payouts of 160K or more use a fixed gold colour; smaller jackpots use the coin's
                // own colour.
                string hudColor = paidK >= 160 ? "#FFE066" : coin.ColorHex;
                MarketSync.Instance.BroadcastHudNotice(
                    $"CRYPTO JACKPOT: {roll.AmountFormatted} (${paidK}K)!",
                    $"КРИПТО-ДЖЕКПОТ: {roll.AmountFormatted} (${paidK}K)!",
                    hudColor);
            }

            // Состояние предмета: заменяем кейс на выпавшую монету и её долларовую стоимость.
            float newOriginalDollars = paidK * 1000f;
            // Original and extracted values are both set to paidK × 1000, so through the crypto
            // branch of GetSellPriceDollars the coin sells for exactly its payout.
            item.DisplayNameEn = coinStampEn;
            item.DisplayNameRu = coinStampRu;
            item.OriginalValue = newOriginalDollars;
            item.ExtractedValue = newOriginalDollars;
            item.HackStatus = outcome;
            item.HackValueMultiplier = 1.0f;
            item.HackNoteEn = roll.NoteEn;
            item.HackNoteRu = roll.NoteRu;
            item.CryptoAmountLabel = roll.AmountFormatted;
            item.CryptoColorHex = coin.ColorHex;

            // Net gain against the 30K crack: a 45K payout is +15K and logs +120, while anything
            // under 30K logs -65.
            int netK = paidK - CryptoCaseCrackCostK;
            AddTicker(
                $"{actorName} cracked Crypto Case (-${CryptoCaseCrackCostK}K) -> {roll.AmountFormatted} (${paidK}K)",
                $"{actorName} вскрыл крипто-кейс (-${CryptoCaseCrackCostK}K) -> {roll.AmountFormatted} (${paidK}K)",
                netK >= 0 ? 120 : -65);

            // The "before" figures report the crack cost, not the case's zero stored value.
            State.LastHackResult = new HackResultSnapshot
            {
                ResultId = Guid.NewGuid().ToString("N").Substring(0, 8),
                ItemNameEn = coinStampEn,
                ItemNameRu = coinStampRu,
                ActionKind = HackKind.CryptoUnlock,
                Outcome = outcome,
                OldPriceK = CryptoCaseCrackCostK,
                NewPriceK = paidK,
                OldPriceDollars = CryptoCaseCrackCostK * 1000,
                NewPriceDollars = paidK * 1000,
                Multiplier = 1.0f,
                MessageEn = roll.NoteEn,
                MessageRu = roll.NoteRu,
                CryptoAmountLabel = roll.AmountFormatted,
                CryptoColorHex = coin.ColorHex
            };
        }

        public void UnlockBlackMarketByPayment(string actorName)
        {
            // Host only, and a no-op once access is already unlocked.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || State.BlackMarketUnlocked) return;

            // The configured cost is in thousands of run currency.
            int cost = Plugin.Instance.BlackMarketUnlockCostK.Value;
            int playerCash = SemiFunc.StatGetRunCurrency();
            // With too little money the request is ignored without a ticker line.
            if (playerCash < cost) return;

            SemiFunc.StatSetRunCurrency(playerCash - cost);
            RefreshCurrencyUI();

            State.BlackMarketUnlocked = true;
            AddTicker($"{actorName} paid ${cost}K for Black Market Buyback clearance.", $"{actorName} оплатил доступ к Чёрному выкупу (${cost}K).", 0);
            MarketSync.Instance.BroadcastHudNotice(
                "BLACK MARKET ACCESS UNLOCKED!",
                "ДОСТУП К ЧЁРНОМУ ВЫКУПУ ОТКРЫТ!",
                "#FFCC33");
            MarketSync.Instance.BroadcastSnapshot();
        }

        /// <summary>
        /// Инвестиция в экстракции или угрозы: эффект на следующий забег, оплата — сейчас.
        /// payload: "nodeType:targetLevel" для проверки на хосте.
        /// </summary>
        public void UpgradeExpeditionNode(string payload, string actorName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // A null payload becomes an empty string, which fails the number parse below and is
            // rejected.
            string[] parts = (payload ?? string.Empty).Split(':');
            // The first field must parse to a defined ExpeditionNodeType value.
            if (parts.Length < 1 || !int.TryParse(parts[0], out int nodeIndex) || !Enum.IsDefined(typeof(ExpeditionNodeType), nodeIndex))
            {
                return;
            }

            State.Expeditions ??= new ExpeditionState();
            var expeditionType = (ExpeditionNodeType)nodeIndex;

            // The Rooms node cannot be funded through this path.
            if (expeditionType == ExpeditionNodeType.Rooms)
            {
                return;
            }

            // Tiers already bought for the next run count toward the cap.
            int currentTier = ExpeditionRules.GetNextRunTier(State.Expeditions, expeditionType);
            int runsDone = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            // The Extractions cap grows with completed levels through ExpeditionRules; other nodes
            // use the fixed MaxNextRunTier.
            int tierCap = expeditionType == ExpeditionNodeType.Extractions
                ? ExpeditionRules.GetMaxAllowedExtractionTier(runsDone, 1f)
                : ExpeditionRules.MaxNextRunTier;
            if (currentTier >= tierCap)
            {
                return;
            }

            // An optional target tier must be exactly the next tier, so a stale double click is
            // rejected. With current tier 2, "type:3" passes, "type:4" fails, and an unparsable
            // target is ignored.
            if (parts.Length >= 2 && int.TryParse(parts[1], out int targetLevel) && targetLevel != currentTier + 1)
            {
                return;
            }

            // Cost depends on the tier being upgraded from.
            int cost = ExpeditionRules.GetNextRunUpgradeCostK(expeditionType, currentTier);
            int playerCash = SemiFunc.StatGetRunCurrency();
            if (playerCash < cost) return;

            SemiFunc.StatSetRunCurrency(playerCash - cost);
            RefreshCurrencyUI();

            // The purchase raises the stored next-run tier by exactly one.
            int appliesTier = currentTier + 1;
            ExpeditionRules.SetNextRunTier(State.Expeditions, expeditionType, appliesTier);

            // The node label used in the ticker and HUD; every node other than Extractions uses
            // the Threats label.
            var (labelEn, labelRu) = expeditionType == ExpeditionNodeType.Extractions
                ? ("Extractions & Sector", "Экстракции и Локация")
                : ("Threats & Valuables", "Монстры и Куш");

            AddTicker(
                $"{actorName} funded next-run {labelEn} Lv.{appliesTier} (-${cost}K)",
                $"{actorName} улучшил «{labelRu}» ур.{appliesTier} на след. забег (-${cost}K)",
                0);

            MarketSync.Instance.BroadcastHudNotice(
                $"NEXT RUN: {labelEn.ToUpperInvariant()} LV.{appliesTier}",
                $"СЛЕД. ЗАБЕГ: {labelRu.ToUpper()} УР.{appliesTier}",
                "#44E0FF");

            MarketSync.Instance.BroadcastSnapshot();
        }

        /// <summary>
        /// Покупка следующей ступени эскалации угрозы в ExpeditionState.
        /// </summary>
        public void BuyEscalationStep(string payload, string actorName)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            State.Expeditions ??= new ExpeditionState();
            // The stored level is clamped to 0 to MaxEscalationLevel before comparison, so
            // out-of-range saved values cannot skip or repeat steps.
            int currentTier = Math.Clamp(State.Expeditions.EscalationLevel, 0, ExpeditionRules.MaxEscalationLevel);

            // Запрещаем покупку сверх лимита
            if (currentTier >= ExpeditionRules.MaxEscalationLevel)
            {
                return;
            }

            // Escalation is bought one step at a time.
            int nextTier = currentTier + 1;

            // A numeric payload must name exactly the next level; a non-numeric payload is ignored
            // and the purchase goes ahead.
            if (int.TryParse(payload, out int payloadLevel) && payloadLevel != nextTier)
            {
                return;
            }

            // Cost is set per target level by ExpeditionRules.
            int cost = ExpeditionRules.GetEscalationStepCostK(nextTier);
            int playerCash = SemiFunc.StatGetRunCurrency();
            if (playerCash < cost) return;

            SemiFunc.StatSetRunCurrency(playerCash - cost);
            RefreshCurrencyUI();

            State.Expeditions.EscalationLevel = nextTier;
            // Loot bonus is read after the level is raised. A loot multiplier of 1.15 shows as
            // +15%, which also serves as the ticker colour hint.
            int lootBonusPct = Mathf.RoundToInt((ExpeditionRules.GetLootValueMultiplier(State.Expeditions) - 1f) * 100f);

            AddTicker(
                $"{actorName} raised Threat Escalation to Lv.{nextTier} (Loot +{lootBonusPct}%, -${cost}K)",
                $"{actorName} поднял Эскалацию до Ур.{nextTier} (Лут +{lootBonusPct}%, -${cost}K)",
                lootBonusPct);

            MarketSync.Instance.BroadcastHudNotice(
                $"THREAT ESCALATION LV.{nextTier} ACTIVE!",
                $"ЭСКАЛАЦИЯ УГРОЗЫ УР.{nextTier} АКТИВНА!",
                "#FF9944");

            MarketSync.Instance.BroadcastSnapshot();
        }

        public static string GetCategoryName(ItemCategory category, ModLanguage lang)
        {
            // Russian names come from ModLocalization keys. English names, and any other language,
            // use the fixed strings here.
            return category switch
            {
                ItemCategory.Electronics => lang == ModLanguage.Russian ? ModLocalization.Get("cat.electronics", lang) : "Electronics",
                ItemCategory.Antiques => lang == ModLanguage.Russian ? ModLocalization.Get("cat.antiques", lang) : "Antiques & Art",
                ItemCategory.Appliances => lang == ModLanguage.Russian ? ModLocalization.Get("cat.appliances", lang) : "Hardware & Tech",
                ItemCategory.Mystic => lang == ModLanguage.Russian ? ModLocalization.Get("cat.mystic", lang) : "Mystic & Relics",
                ItemCategory.Jewelry => lang == ModLanguage.Russian ? ModLocalization.Get("cat.jewelry", lang) : "Valuables & Gems",
                ItemCategory.Misc => lang == ModLanguage.Russian ? ModLocalization.Get("cat.misc", lang) : "Misc Goods",
                _ => "Misc Goods"
            };
        }

        public void RecordExternalTicker(string en, string ru, int deltaPercent)
        {
            // No host check and no broadcast here; the caller has to send the snapshot for the
            // line to reach clients.
            AddTicker(en, ru, deltaPercent);
        }

        private void AddTicker(string en, string ru, int deltaPercent)
        {
            // The newest entry goes to index 0, and the time is stored as UTC Unix milliseconds.
            State.Ticker.Insert(0, new TickerEntry
            {
                TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                MessageEn = en,
                MessageRu = ru,
                DeltaPercent = deltaPercent
            });

            // The ticker keeps the newest 24 entries and drops everything older.
            if (State.Ticker.Count > 24)
            {
                State.Ticker.RemoveRange(24, State.Ticker.Count - 24);
            }
        }

        private static void AddCurrency(int deltaK)
        {
            // Run currency is in thousands; a negative delta can lower it, but never below zero.
            int currentK = SemiFunc.StatGetRunCurrency();
            SemiFunc.StatSetRunCurrency(Mathf.Max(0, currentK + deltaK));
            RefreshCurrencyUI();
        }

        public static void RefreshCurrencyUI()
        {
            // Refreshes the currency HUD only if a CurrencyUI instance exists and has not been
            // destroyed.
            if (CurrencyUI.instance)
            {
                CurrencyUI.instance.FetchCurrency();
                CurrencyUI.instance.Show();
            }
        }
    }
}
