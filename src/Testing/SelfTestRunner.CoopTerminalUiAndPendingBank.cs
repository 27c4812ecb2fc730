/*
 * Two coroutine self-checks run against the live hub terminal and the MarketSync state in the
 * shop. The first seeds the shared snapshot and feeds a chain of terminal-UI payloads from a fake
 * co-op peer into HandleMarketEventData. After each payload it waits a frame, then reads both the
 * terminal controller and MarketSync.TerminalUi to confirm that tab, scroll, sort, hack-all
 * arming, inspect, remote pointer and dismissal are mirrored. The second swaps in a blank snapshot
 * with neutral demand and sells items through MarketManager, checking that dollar values reach run
 * currency in whole thousands while the remainder is kept in PendingDollars. Each coroutine
 * records one AssertCheck result and restores the saved snapshot and run currency in a finally
 * block.
 */
using HarmonyLib;
using Newtonsoft.Json;
using RepoMarketHub.Data;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using RepoMarketHub.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoMarketHub.Testing
{
    public sealed partial class SelfTestRunner : MonoBehaviour
    {
        /// <summary>
        /// Drives one remote peer's terminal UI through the hub and checks that the local terminal
        /// follows it. The steps depend on each other: arming is set, cleared by a tab change, set
        /// again and cleared by a sort change, and the hovered button found at one step is checked
        /// again later.
        /// </summary>
        private IEnumerator VerifyCoopTerminalUiSyncCoroutine()
        {
            var terminal = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>();
            // If the terminal is missing or not initialized, or MarketSync is absent, the check is
            // recorded as failed and the coroutine ends before any state is saved or changed.
            if (terminal == null || !terminal.IsUiInitialized || MarketSync.Instance == null)
            {
                AssertCheck("CoopTerminalUiFullSync", false, "terminal or MarketSync missing in Shop");
                yield break;
            }

            // The snapshot is serialized to a string before the in-place edits below, because
            // state is the same object as CurrentState; the finally block rebuilds the pre-test
            // state from this string.
            var savedSnapshotJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            var savedCash = SemiFunc.StatGetRunCurrency();
            try
            {
                // Run currency is pinned for the length of the test and put back in the finally
                // block.
                SemiFunc.StatSetRunCurrency(20);
                var state = MarketSync.Instance.CurrentState;
                state.BlackMarketUnlocked = true;
                // This result id is the one the dismiss payload later sends, so the overlay check
                // at the end depends on the two strings matching.
                state.LastHackResult = new HackResultSnapshot
                {
                    ResultId = "ui_sync_res_1",
                    ItemNameEn = "UI Test Case",
                    ItemNameRu = "Тест Кейс",
                    MessageEn = "Coop sync test",
                    MessageRu = "Тест синхронизации",
                    Outcome = HackStatus.Success,
                    OldPriceK = 10,
                    NewPriceK = 25,
                    Multiplier = 2.5f
                };
                // Eight antiques give the warehouse list rows to scroll and sort; only the first
                // is marked as hacked.
                for (var i = 0; i < 8; i++)
                {
                    state.Warehouse.Add(new WarehouseItem
                    {
                        Id = $"ui_scroll_item_{i}",
                        PrefabKey = "Valuable Goblet",
                        DisplayNameEn = $"Scroll Test Item {i}",
                        DisplayNameRu = $"Тест Скролла {i}",
                        Category = ItemCategory.Antiques,
                        OriginalValue = 12000,
                        ExtractedValue = 12000,
                        HackKind = i == 0 ? HackKind.Hack : HackKind.None
                    });
                }
                // The local terminal starts on the warehouse with fresh UI sync state and Sequence
                // zeroed, a known starting point below the first payload's sequence of 9. Each
                // later payload uses the next number up.
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
                MarketSync.Instance.ResetTerminalUiForNewScreen(false);
                MarketSync.Instance.TerminalUi.Sequence = 0;

                // The mask selects which fields the receiver applies. Here tab, warehouse scroll,
                // sort mode 1 and hack-all arming are applied together, and the other arguments
                // are zero fillers.
                var scrollPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.WarehouseScroll | UiSyncMask.WarehouseSort | UiSyncMask.HackAllArm,
                    sequence: 9,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    warehouseSortMode: 1,
                    warehouseScrollY: 140f,
                    blackMarketScrollY: 0f,
                    dismissedHackResultId: string.Empty,
                    activeTab: 0,
                    expInspectKind: 0, expInspectNode: 0, expInspectStep: 1,
                    hoveredButtonSyncId: -1, cursorX: 0f, cursorY: 0f, cursorActive: false,
                    hackAllArmed: true);
                // The sender actor 2 matches actorNumber in every payload.
                MarketSync.Instance.HandleMarketEventData(scrollPayload, 2);
                yield return null;

                // The scroll check accepts 120 or more rather than exactly the 140 sent, leaving
                // slack in where the view actually settles.
                var whScrollOk = terminal.WarehouseScrollY >= 120f;
                // Sort mode 1 must come out as CoeffDesc on the terminal and stay 1 in the synced
                // UI state.
                var sortSyncOk = terminal.WarehouseSortMode == WarehouseSortMode.CoeffDesc &&
                                 MarketSync.Instance.TerminalUi.WarehouseSortMode == 1;
                var armSyncOk = terminal.HackAllArmed && MarketSync.Instance.TerminalUi.HackAllArmed;

                // Switches to tab 3 with an inspect and a pointer; the later checks pair tab 3
                // with Expeditions.
                var inspectPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.Inspect | UiSyncMask.Pointer,
                    sequence: 10,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    activeTab: 3,
                    warehouseScrollY: 140f,
                    blackMarketScrollY: 0f, dismissedHackResultId: string.Empty, expInspectNode: 0,
                    expInspectKind: (int)ExpeditionInspectKind.EscalationStep,
                    expInspectStep: 4,
                    hoveredButtonSyncId: 24,
                    cursorX: 120f, cursorY: -180f, cursorActive: true);
                MarketSync.Instance.HandleMarketEventData(inspectPayload, 2);
                yield return null;

                // No HackAllArm bit is sent in the previous payload, yet arming must be off
                // afterwards, so the tab change alone has to disarm.
                var armResetOnTabOk = !terminal.HackAllArmed && !MarketSync.Instance.TerminalUi.HackAllArmed;

                // Sending Tab with tab 0 together with HackAllArm re-arms, which sets up the
                // sort-change check that follows.
                var armOnlyPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.HackAllArm,
                    sequence: 11,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    activeTab: 0,
                    warehouseScrollY: 0f, blackMarketScrollY: 0f, dismissedHackResultId: string.Empty,
                    expInspectKind: 0, expInspectNode: 0, expInspectStep: 1,
                    hoveredButtonSyncId: -1, cursorX: 0f, cursorY: 0f, cursorActive: false,
                    warehouseSortMode: 1,
                    hackAllArmed: true);
                MarketSync.Instance.HandleMarketEventData(armOnlyPayload, 2);
                yield return null;
                var reArmedOk = terminal.HackAllArmed && MarketSync.Instance.TerminalUi.HackAllArmed;

                // Only the WarehouseSort bit is set, so cursorActive: false here must be
                // ignored. Sort mode 2 is PriceDesc, and changing the sort must disarm.
                var sortOnlyPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseSort,
                    sequence: 12,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    activeTab: 0, warehouseScrollY: 0f, blackMarketScrollY: 0f, dismissedHackResultId: string.Empty,
                    expInspectKind: 0, expInspectNode: 0, expInspectStep: 1,
                    hoveredButtonSyncId: -1, cursorX: 0f, cursorY: 0f,
                    warehouseSortMode: 2,
                    cursorActive: false);
                MarketSync.Instance.HandleMarketEventData(sortOnlyPayload, 2);
                yield return null;

                // reArmedOk is folded in so that a disarm only counts when arming was really on
                // just before.
                var armResetOnSortOk = reArmedOk &&
                    !terminal.HackAllArmed && !MarketSync.Instance.TerminalUi.HackAllArmed &&
                    terminal.WarehouseSortMode == WarehouseSortMode.PriceDesc;

                // Same content as the earlier inspect payload under the next sequence: escalation
                // step 4, button sync id 24 hovered, and the cursor at (120, -180).
                var pointerOnPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.Inspect | UiSyncMask.Pointer,
                    sequence: 13,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    activeTab: 3,
                    warehouseScrollY: 140f,
                    blackMarketScrollY: 0f, dismissedHackResultId: string.Empty, expInspectNode: 0,
                    expInspectKind: (int)ExpeditionInspectKind.EscalationStep,
                    expInspectStep: 4,
                    hoveredButtonSyncId: 24,
                    cursorX: 120f, cursorY: -180f, cursorActive: true);
                MarketSync.Instance.HandleMarketEventData(pointerOnPayload, 2);
                yield return null;

                var tabExpOk = terminal.ActiveTab == TerminalTab.Expeditions && terminal.ExpeditionsPanel.activeSelf;
                // The title must show the step as 4/6, so the visible text has to reflect the
                // remote inspect, not only the stored step.
                var inspectOk = terminal.CurrentInspectKind == ExpeditionInspectKind.EscalationStep &&
                                terminal.CurrentInspectStep == 4 &&
                                terminal.ExpInspectTitleText.text.Contains("4/6");
                // The button is looked up once and kept, so the hidden-pointer check after the
                // next payload tests the same instance.
                var escBtn4 = terminal.FindButtonBySyncId(24);
                // Only the first remote pointer slot is read. It must be visible, labelled with
                // the sender name and placed at the sent x of 120.
                var pointerShownOk = terminal.RemotePointers.Count > 0 &&
                                     terminal.RemotePointers[0].Root.gameObject.activeSelf &&
                                     terminal.RemotePointers[0].NameText.text == "CoopMate" &&
                                     Mathf.Approximately(terminal.RemotePointers[0].Root.anchoredPosition.x, 120f) &&
                                     escBtn4 != null && escBtn4.IsRemoteHovered;

                // Resetting the local pointer must not drop an inspect that came from the peer.
                terminal.InvokeResetPointerForTest();
                var remoteInspectPreserved = terminal.CurrentInspectKind == ExpeditionInspectKind.EscalationStep &&
                                             terminal.CurrentInspectStep == 4;

                // Tab 2 with the Pointer bit set and cursorActive false: the terminal must show
                // the black market panel and hide the peer's pointer.
                var blackPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.Pointer,
                    sequence: 14,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    activeTab: 2,
                    warehouseScrollY: 140f,
                    blackMarketScrollY: 0f, dismissedHackResultId: string.Empty,
                    expInspectKind: 0, expInspectNode: 0, expInspectStep: 1,
                    hoveredButtonSyncId: -1, cursorX: 0f, cursorY: 0f,
                    cursorActive: false);
                MarketSync.Instance.HandleMarketEventData(blackPayload, 2);
                yield return null;

                var tabBmOk = terminal.ActiveTab == TerminalTab.BlackMarket && terminal.BlackMarketPanel.activeSelf;
                // Count is checked first so that indexing slot 0 cannot throw. The pointer slot
                // stays, but its root goes inactive and button 24 loses its remote hover.
                var pointerHiddenOk = terminal.RemotePointers.Count > 0 &&
                                      !terminal.RemotePointers[0].Root.gameObject.activeSelf &&
                                      escBtn4 != null && !escBtn4.IsRemoteHovered;

                // Tab 0 with DismissHack carrying the seeded result id: the terminal must return
                // to the warehouse, record the id and hide the hack result overlay.
                var dismissPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.DismissHack,
                    sequence: 15,
                    actorNumber: 2,
                    actorName: "CoopMate",
                    activeTab: 0,
                    warehouseScrollY: 140f,
                    blackMarketScrollY: 0f,
                    dismissedHackResultId: "ui_sync_res_1",
                    expInspectKind: 0, expInspectNode: 0, expInspectStep: 1,
                    hoveredButtonSyncId: -1, cursorX: 0f, cursorY: 0f, cursorActive: false);
                MarketSync.Instance.HandleMarketEventData(dismissPayload, 2);
                yield return null;

                var dismissOk = terminal.ActiveTab == TerminalTab.Warehouse &&
                                terminal.DismissedHackResultId == "ui_sync_res_1" &&
                                !terminal.HackResultOverlay.activeSelf;

                // All step results go into a single assertion; the message carries each flag and
                // the actual scroll value, so it shows which step failed.
                var allTabSyncAndArmOk = whScrollOk && sortSyncOk && armSyncOk && armResetOnTabOk && armResetOnSortOk &&
                                         tabExpOk && inspectOk && pointerShownOk && remoteInspectPreserved &&
                                         tabBmOk && pointerHiddenOk && dismissOk;
                AssertCheck("CoopTerminalUiFullSync", allTabSyncAndArmOk,
                    $"whScroll={whScrollOk} ({terminal.WarehouseScrollY:F0}), sort={sortSyncOk}, arm={armSyncOk}, " +
                    $"armResetTab={armResetOnTabOk}, armResetSort={armResetOnSortOk}, " +
                    $"exp={tabExpOk}, insp={inspectOk}, ptrOn={pointerShownOk}, keepInsp={remoteInspectPreserved}, " +
                    $"bmTab={tabBmOk}, ptrOff={pointerHiddenOk}, dismiss={dismissOk}");
            }
            finally
            {
                // This runs even when a check throws. It restores cash, the synced UI state and
                // its dismissed id, and the snapshot from the saved JSON (or an empty one if that
                // deserializes to null). It then resets sort and tab and redraws, so the terminal
                // matches the restored data.
                SemiFunc.StatSetRunCurrency(savedCash);
                MarketSync.Instance.TerminalUi.ResetForNewScreen();
                MarketSync.Instance.TerminalUi.DismissedHackResultId = string.Empty;
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(savedSnapshotJson) ?? new HubSnapshot());
                terminal.SwitchWarehouseSort(WarehouseSortMode.Default);
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
            }
        }

        /// <summary>
        /// Checks dollar-exact pricing: items are valued in dollars, run currency is credited in
        /// whole thousands, and the leftover is banked in PendingDollars. Both the UI text and the
        /// stored numbers are checked.
        /// </summary>
        private IEnumerator VerifyExactDollarsAndPendingBankCoroutine()
        {
            var terminal = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>();
            if (terminal == null || !terminal.IsUiInitialized || MarketManager.Instance == null || MarketSync.Instance == null)
            {
                AssertCheck("ExactDollarPricingAndPendingChangeBank", false, "terminal or MarketManager missing");
                yield break;
            }

            var savedSnapshotJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            var savedCash = SemiFunc.StatGetRunCurrency();
            try
            {
                // fresh is edited after ReplaceState and read back after each sale, so the checks
                // rely on the hub keeping this very instance.
                var fresh = new HubSnapshot();
                MarketSync.Instance.ReplaceState(fresh);

                // Every category gets a 1x multiplier with no drift, so a sale price equals the
                // item's extracted value.
                foreach (var category in Enum.GetValues(typeof(ItemCategory)).Cast<ItemCategory>())
                {
                    fresh.CategoryDemands[category] = new CategoryDemandState
                    {
                        Category = category,
                        BaseMultiplier = 1f,
                        HubDrift = 0f,
                    };
                }

                // Builds a neutral 1x demand entry with no drift for one prefab key and category.
                ItemDemandState DemandFor(string prefab, string name, ItemCategory category) => new ItemDemandState
                {
                    PrefabKey = prefab,
                    DisplayNameEn = name,
                    Category = category,
                    BaseMultiplier = 1f,
                    HubDrift = 0f,
                };

                fresh.ItemDemands["ExactTestA"] = DemandFor("ExactTestA", "Exact Item A", ItemCategory.Electronics);
                fresh.ItemDemands["ExactTestB"] = DemandFor("ExactTestB", "Exact Item B", ItemCategory.Appliances);
                fresh.ItemDemands["ExactTestC"] = DemandFor("ExactTestC", "Exact Item C", ItemCategory.Mystic);
                fresh.ItemDemands["ExactTestD"] = DemandFor("ExactTestD", "Exact Item D", ItemCategory.Mystic);
                fresh.ItemDemands["ExactTestE"] = DemandFor("ExactTestE", "Exact Item E", ItemCategory.Jewelry);

                // The values 1350, 1800, 600 and 650 sum to 4,400, the stock figure the header
                // must show.
                var itemA = new WarehouseItem
                {
                    Id = "exact_a", PrefabKey = "ExactTestA", DisplayNameEn = "Exact Item A", DisplayNameRu = "Тест A",
                    Category = ItemCategory.Electronics, OriginalValue = 1350f, ExtractedValue = 1350f,
                };
                var itemB = new WarehouseItem
                {
                    Id = "exact_b", PrefabKey = "ExactTestB", DisplayNameEn = "Exact Item B", DisplayNameRu = "Тест B",
                    Category = ItemCategory.Appliances, OriginalValue = 1800f, ExtractedValue = 1800f,
                };
                var itemC = new WarehouseItem
                {
                    Id = "exact_c", PrefabKey = "ExactTestC", DisplayNameEn = "Exact Item C", DisplayNameRu = "Тест C",
                    Category = ItemCategory.Mystic, OriginalValue = 600f, ExtractedValue = 600f,
                };
                var itemD = new WarehouseItem
                {
                    Id = "exact_d", PrefabKey = "ExactTestD", DisplayNameEn = "Exact Item D", DisplayNameRu = "Тест D",
                    Category = ItemCategory.Mystic, OriginalValue = 650f, ExtractedValue = 650f,
                };
                fresh.Warehouse.AddRange(new[] { itemA, itemB, itemC, itemD });

                // Cash starts at 10 so that each sale's credit can be read off directly.
                SemiFunc.StatSetRunCurrency(10);
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
                yield return null;

                // The first warehouse card must be item A, showing $1,350 on both its price and
                // its sell button.
                var uiBefore = terminal.HeaderStockText.text.Contains("$4,400") &&
                               terminal.SellAllLabel.text.Contains("+$3,960") &&
                               terminal.WarehouseCards.Count > 0 &&
                               terminal.WarehouseCards[0].PriceText.text.Contains("$1,350") &&
                               terminal.WarehouseCards[0].SellLabel.text.Contains("$1,350");

                // Selling A for $1,350 adds one whole thousand (10 to 11) and leaves $350 pending;
                // the header and the "$350/$1K" progress text must show that remainder.
                MarketManager.Instance.SellItem(itemA.Id, "ExactTest");
                terminal.RefreshAll();
                var step1 = SemiFunc.StatGetRunCurrency() == 11 &&
                            fresh.PendingDollars == 350 &&
                            terminal.HeaderCashText.text.Contains("+$350") &&
                            terminal.WarehouseScrollInfoText.text.Contains("$350/$1K");

                // Selling B adds $1,800 to the $350 pending, 2,150 in all: two thousands move to
                // cash (11 to 13) and $150 stays pending.
                MarketManager.Instance.SellItem(itemB.Id, "ExactTest");
                var step2 = SemiFunc.StatGetRunCurrency() == 13 && fresh.PendingDollars == 150;

                // Selling the remaining C and D must empty the warehouse, add one to cash and
                // leave $275 pending.
                MarketManager.Instance.SellAll("ExactTest");
                var step3 = SemiFunc.StatGetRunCurrency() == 14 && fresh.PendingDollars == 275 && fresh.Warehouse.Count == 0;

                fresh.Warehouse.Add(new WarehouseItem
                {
                    Id = "exact_e", PrefabKey = "ExactTestE", DisplayNameEn = "Exact Item E", DisplayNameRu = "Тест E",
                    Category = ItemCategory.Jewelry, OriginalValue = 725f, ExtractedValue = 725f,
                });
                // The single $725 item must be reported as 725 in dollars and as 1 in the
                // thousands figure.
                var budget = MarketManager.Instance.GetTotalWarehouseSellValueDollars() == 725 &&
                             MarketManager.Instance.GetTotalWarehouseSellValueK() == 1;

                // A JSON round trip must keep PendingDollars, so the banked change survives the
                // snapshot being serialized.
                var roundTripJson = JsonConvert.SerializeObject(fresh);
                var roundTrip = JsonConvert.DeserializeObject<HubSnapshot>(roundTripJson);
                var roundTripOk = roundTrip != null && roundTrip.PendingDollars == 275;

                // The warehouse is cleared, pending is reset and cash goes back to 10 before the
                // profitable-sell case.
                fresh.Warehouse.Clear();
                fresh.PendingDollars = 0;
                SemiFunc.StatSetRunCurrency(10);

                // Профит-срез: высокий лот сильно выше пресета, низкий — холодный.
                fresh.CategoryDemands[ItemCategory.Electronics].BaseMultiplier = 1.2f;
                fresh.CategoryDemands[ItemCategory.Electronics].HubDrift = 0f;
                fresh.CategoryDemands[ItemCategory.Misc].BaseMultiplier = 0.8f;
                fresh.CategoryDemands[ItemCategory.Misc].HubDrift = 0f;
                fresh.ItemDemands["ExactTestA"].BaseMultiplier = 1f;
                fresh.ItemDemands["ExactTestA"].HubDrift = 0f;
                // Both lots are worth $1,000. With item demand at 1x, the Electronics lot prices
                // at 1.2 × 1000 = $1,200 and the Misc lot at $800.
                fresh.ItemDemands["ExactTestF"] = DemandFor("ExactTestF", "Exact Item F", ItemCategory.Misc);
                fresh.Warehouse.Add(new WarehouseItem
                {
                    Id = "prof_high", PrefabKey = "ExactTestA", DisplayNameEn = "Profitable Item", DisplayNameRu = "Плюсовой лот",
                    Category = ItemCategory.Electronics, OriginalValue = 1000f, ExtractedValue = 1000f,
                });
                fresh.Warehouse.Add(new WarehouseItem
                {
                    Id = "prof_low", PrefabKey = "ExactTestF", DisplayNameEn = "Cold Item", DisplayNameRu = "Холодный лот",
                    Category = ItemCategory.Misc, OriginalValue = 1000f, ExtractedValue = 1000f,
                });

                // The info is read before selling and must report one lot worth $1,200. Selling
                // that lot credits one thousand (10 to 11), leaves $200 pending and keeps only the
                // cold lot.
                var profInfo = MarketManager.Instance.GetSellProfitablePayoutInfo();
                MarketManager.Instance.SellProfitable("ExactTest");
                var profit = profInfo.Item1 == 1 && profInfo.Item2 == 1200 &&
                             SemiFunc.StatGetRunCurrency() == 11 &&
                             fresh.PendingDollars == 200 &&
                             fresh.Warehouse.Count == 1 && fresh.Warehouse[0].Id == "prof_low";

                // One aggregate result; the message carries cash, pending and the profitable-sell
                // info so a failing step can be traced.
                AssertCheck("ExactDollarPricingAndPendingChangeBank",
                    uiBefore && step1 && step2 && step3 && budget && roundTripOk && profit,
                    $"uiBefore={uiBefore}, s1={step1}(cash={SemiFunc.StatGetRunCurrency()}, pend={fresh.PendingDollars}), " +
                    $"s2={step2}, s3={step3}, budget={budget}, roundTrip={roundTripOk}, " +
                    $"profit={profit}(info={profInfo.Item1}:${profInfo.Item2})");
            }
            finally
            {
                // Restores the saved snapshot (or a blank one if it deserializes to null), the
                // cash and the terminal display, even when a check throws.
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(savedSnapshotJson) ?? new HubSnapshot());
                SemiFunc.StatSetRunCurrency(savedCash);
                terminal.RefreshAll();
            }
        }
    }
}
