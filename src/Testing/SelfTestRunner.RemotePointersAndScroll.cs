/*
 * Two coroutine self-tests for how shared terminal UI state received over the network is applied
 * to the hub terminal. They send hand-built payloads through MarketSync.HandleMarketEventData and
 * read the results back from both MarketSync.Instance.TerminalUi and the HubTerminalController.
 * Each test first serializes the current hub snapshot to JSON. It then adds test warehouse items
 * to the live state and runs its checks in a fixed order, because later steps reuse the sequence,
 * epoch and pointer state left by earlier ones. All results go into a single AssertCheck call, and
 * a finally block restores the snapshot, resets the terminal UI state and refreshes the Warehouse
 * tab.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using RepoMarketHub.Data;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using UnityEngine;

namespace RepoMarketHub.Testing
{
    public sealed partial class SelfTestRunner : MonoBehaviour
    {
        /// <summary>
        /// Covers remote pointer name badges, stale-payload dropping, keeping scroll separate from
        /// pointer and snapshot updates, deferred scroll, the local scroll lease, screen epochs and
        /// acks. The assert message lists each sub-result so a failure shows which step broke.
        /// </summary>
        private IEnumerator VerifyRemotePointerBadgeAndScrollIsolationCoroutine()
        {
            var terminal = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>();
            // Without an initialized terminal and a MarketSync singleton, none of the steps can
            // run, so the test records a failure instead of throwing.
            if (terminal == null || !terminal.IsUiInitialized || MarketSync.Instance == null)
            {
                AssertCheck("RemotePointerBadgeAndScrollIsolation", false, "terminal or MarketSync missing");
                yield break;
            }

            // The JSON string is a deep copy of the state, taken before the items below are added
            // to the live object, so the finally block can put back exactly what was there.
            var savedSnapshotJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            try
            {
                // snap is the live CurrentState object, not a copy, so the eight items appear in
                // the terminal without a ReplaceState call.
                var snap = MarketSync.Instance.CurrentState;
                // Eight items give the warehouse list enough content to scroll well past 120
                // units.
                for (var i = 0; i < 8; i++)
                {
                    snap.Warehouse.Add(new WarehouseItem
                    {
                        Id = $"ptr_scroll_{i}",
                        PrefabKey = "Valuable Goblet",
                        DisplayNameEn = $"Ptr Scroll {i}",
                        DisplayNameRu = $"Скролл {i}",
                        Category = ItemCategory.Antiques,
                        OriginalValue = 10000f,
                        ExtractedValue = 10000f
                    });
                }

                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
                terminal.ApplyFonts();

                // Clearing the shared terminal UI state and forcing Sequence to 0 lets the first
                // payload, sent with sequence 1, count as newer.
                MarketSync.Instance.ResetTerminalUiForNewScreen(false);
                MarketSync.Instance.TerminalUi.Sequence = 0;

                // Sets the remote warehouse scroll to 160 as actor 2. The check below only
                // requires at least 120 on the terminal.
                var wsPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    1, 2, "Павел",
                    0, 160f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    1, 0, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(wsPayload, 2);
                // Gives the terminal one frame to apply the received scroll before it is sampled.
                yield return null;

                var scrollAfterSet = terminal.WarehouseScrollY;
                // Repeats sequence 1 and the same trailing counter 1, changing only the scroll to
                // 15. The test expects this to be treated as not newer, so the scroll stays at
                // scrollAfterSet.
                var staleWs = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    1, 2, "Павел",
                    0, 15f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    1, 0, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(staleWs, 2);
                var staleScrollDropped = Mathf.Approximately(terminal.WarehouseScrollY, scrollAfterSet);

                // A pointer-only payload with cursor (55, -40) and pointer counter 10. It must
                // move the remote cursor without touching the warehouse scroll.
                var ptrPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "Павел",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    55f, -40f, true,
                    0, 10, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(ptrPayload, 2);
                // Runs the terminal's pointer slot update directly, so the badge state can be read
                // in the same frame.
                terminal.InvokeUpdateRemotePointersForTest();
                yield return null;

                var scrollPreservedFromPointer =
                    Mathf.Approximately(terminal.WarehouseScrollY, scrollAfterSet)
                    && scrollAfterSet >= 120f;

                // The pointer counter 5 is lower than the 10 already accepted, so the cursor must
                // stay at 55 rather than jump to -320.
                var stalePtr = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "Павел",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    -320f, 200f, true,
                    0, 5, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(stalePtr, 2);
                var stalePtrDropped = Mathf.Approximately(
                    MarketSync.Instance.TerminalUi.RemotePointers[2].CursorX, 55f);

                // Puts a conflicting value, 10, into the shared scroll field. If ReplaceState
                // re-applied TerminalUi scroll to the terminal, the check after the frame would
                // fail.
                MarketSync.Instance.TerminalUi.WarehouseScrollY = 10f;
                // ReplaceState gets a JSON round-trip copy of snap, so the replacement is a
                // separate object with the same eight items.
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(
                    JsonConvert.SerializeObject(snap)) ?? new HubSnapshot());
                yield return null;

                var scrollPreservedFromSnapshot =
                    Mathf.Approximately(terminal.WarehouseScrollY, scrollAfterSet);

                // The test reads the first remote pointer slot and expects actor 2 to occupy it.
                var slot = terminal.RemotePointers[0];
                // Forces TextMeshPro to rebuild textInfo now, so the glyph count reflects the
                // current name text.
                slot.NameText.ForceMeshUpdate(true);
                var visibleGlyphs = 0;
                // Bounds the loop by both characterCount and the characterInfo array length,
                // because the array can be longer than the count.
                for (var ci = 0; ci < Math.Min(slot.NameText.textInfo.characterCount,
                         slot.NameText.textInfo.characterInfo.Length); ci++)
                {
                    if (slot.NameText.textInfo.characterInfo[ci].isVisible)
                    {
                        visibleGlyphs++;
                    }
                }
                // "Павел" has five letters, so it needs at least five visible glyphs. The badge
                // width must fall between 38 and 130.
                var cyrillicBadgeWidth = slot.NameTagRoot.sizeDelta.x;
                var badgeOk = slot.Root.gameObject.activeSelf
                    && slot.NameTagRoot.gameObject.activeSelf
                    && slot.NameText.text == "Павел"
                    && visibleGlyphs >= 5
                    && cyrillicBadgeWidth >= 38f
                    && cyrillicBadgeWidth < 130f;

                // Empty name (blank or whitespace)
                var emptyNamePayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "   ",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    55f, -40f, true,
                    0, 11, 0, 0, 0, 0, false);
                // A name made only of spaces is expected to fall back to the label "P2" for actor
                // 2, with the badge still shown.
                MarketSync.Instance.HandleMarketEventData(emptyNamePayload, 2);
                terminal.InvokeUpdateRemotePointersForTest();
                var emptyFallbackOk = slot.NameTagRoot.gameObject.activeSelf
                    && slot.NameText.text == "P2";

                // Rich text
                var richPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "<VIP>Ёжик",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    55f, -40f, true,
                    0, 12, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(richPayload, 2);
                terminal.InvokeUpdateRemotePointersForTest();
                slot.NameText.ForceMeshUpdate(true);
                var richVisibleGlyphs = 0;
                for (var ri = 0; ri < Math.Min(slot.NameText.textInfo.characterCount,
                         slot.NameText.textInfo.characterInfo.Length); ri++)
                {
                    if (slot.NameText.textInfo.characterInfo[ri].isVisible)
                    {
                        richVisibleGlyphs++;
                    }
                }
                var richTagOk = slot.NameTagRoot.gameObject.activeSelf
                    && slot.NameText.text == "<VIP>Ёжик"
                    && richVisibleGlyphs >= 9;

                // Emptying the state removes the warehouse content, so the scroll payload that
                // follows arrives while the list has nothing to scroll.
                MarketSync.Instance.ReplaceState(new HubSnapshot());
                yield return null;

                // Sequence 20 asks for scroll 145 on an empty list. After the items are restored,
                // nearEdgeOk expects the terminal to end at 120 or more, meaning the value was
                // kept and applied once content existed.
                var deferredWsPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    20, 2, "Павел",
                    0, 145f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    2, 0, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(deferredWsPayload, 2);
                yield return null;

                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(
                    JsonConvert.SerializeObject(snap)) ?? new HubSnapshot());
                yield return null;

                var nearEdgeOk = terminal.WarehouseScrollY >= 120f;

                // Both the local aim dot and the remote pointer root must sit at z of -13 or
                // lower.
                var zDepthOk = terminal.AimDot.anchoredPosition3D.z <= -13f
                    && slot.Root.anchoredPosition3D.z <= -13f;
                // First hides actor 2's pointer with the visible flag false. The next payload then
                // shows it again with a name made only of the zero-width characters U+200B and
                // U+FEFF.
                var hiddenP2Payload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "P2",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    0, 13, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(hiddenP2Payload, 2);
                terminal.InvokeUpdateRemotePointersForTest();
                var zwspPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "\u200B\uFEFF",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    540f, 320f, true,
                    0, 14, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(zwspPayload, 2);
                terminal.InvokeUpdateRemotePointersForTest();
                // A name with no printable characters must fall back to "P2", just like the blank
                // name.
                var zwspOk = slot.Root.gameObject.activeSelf
                    && slot.NameTagRoot.gameObject.activeSelf
                    && slot.NameText.text == "P2";

                // At cursor (540, 320) the test expects the name tag offset to be negative on both
                // axes, placing the badge on the opposite side of the pointer.
                var afterZwsp = slot.NameTagRoot.anchoredPosition;
                var edgeFlipOk = afterZwsp.x < 0f && afterZwsp.y < 0f;

                // The nine-letter name "Александр" reuses the slot that last showed the short
                // "P2". The slot must grow wider than 60 and show all nine letters.
                var longName = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 2, "Александр",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    55f, -40f, true,
                    0, 15, 0, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(longName, 2);
                terminal.InvokeUpdateRemotePointersForTest();
                slot.NameText.ForceMeshUpdate(true);
                var longNameVisibleGlyphs = 0;
                var longNameIntact = slot.NameText.text == "Александр";
                for (var ei = 0; ei < Math.Min(slot.NameText.textInfo.characterCount,
                         slot.NameText.textInfo.characterInfo.Length); ei++)
                {
                    var ch = slot.NameText.textInfo.characterInfo[ei];
                    // Finding U+2026 (horizontal ellipsis) or U+0003 in the rendered characters
                    // counts as the name not being shown intact.
                    if (ch.character == 0x2026 || ch.character == 0x0003)
                    {
                        longNameIntact = false;
                    }
                    if (ch.isVisible && !char.IsWhiteSpace(ch.character))
                    {
                        longNameVisibleGlyphs++;
                    }
                }
                var longNameOk = longNameIntact
                    && longNameVisibleGlyphs == 9
                    && slot.NameTagRoot.sizeDelta.x > 60f;

                // Clears the local scroll lease so the wheel step below is not measured against
                // leftover lease state.
                terminal.InvokeClearLocalScrollLeaseForTest();
                var scrollBeforeWheel = terminal.WarehouseScrollY;
                // A wheel step of 24 must lower WarehouseScrollY by about 19.2, which is 0.8 × 24,
                // within ±1. This proves the step is applied and not overwritten.
                terminal.InvokeMouseWheelStepForTest(24f);
                var wheelDelta = scrollBeforeWheel - terminal.WarehouseScrollY;
                var wheelAppliedNotWiped = Math.Abs(wheelDelta - 19.2f) < 1f;

                // Starting a drag and scrolling the other way sets up a local scroll that an
                // incoming payload must not override.
                terminal.InvokeBeginDragScrollForTest(0f);
                terminal.InvokeMouseWheelStepForTest(-24f);
                var scrollDuringDrag = terminal.WarehouseScrollY;

                // Sequence 21, trailing counter 3, epoch 1, scroll 0. While the drag is active,
                // the terminal scroll must stay at scrollDuringDrag.
                var incomingDragWs = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    21, 2, "Павел",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    3, 0, 1, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(incomingDragWs, 2);
                var dragBlocksIncomingWs = terminal.IsDraggingScrollForTest
                    && Mathf.Approximately(terminal.WarehouseScrollY, scrollDuringDrag);

                // After the lease is cleared, the same kind of payload (sequence 22, counter 4)
                // must be applied, bringing the scroll below 1.
                terminal.InvokeClearLocalScrollLeaseForTest();
                var postLeaseWs = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    22, 2, "Павел",
                    0, 0f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    4, 0, 1, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(postLeaseWs, 2);
                var wsAppliedAfterLeaseClear = terminal.WarehouseScrollY < 1f;

                // The first payload with screen epoch 2, at sequence 30 with scroll 95, must
                // switch TerminalUi to epoch 2 and be applied, allowing down to 90.
                var epoch2Wh = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    30, 2, "Павел",
                    0, 95f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    5, 0, 2, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(epoch2Wh, 2);
                var epoch2Resync = MarketSync.Instance.TerminalUi.ScreenEpoch == 2
                    && terminal.WarehouseScrollY >= 90f;

                // Sequence 99 and counter 99 are higher than anything before, but the payload
                // still carries epoch 1. It must be dropped, so Sequence stays 30 and the scroll
                // stays at 90 or more.
                var staleE1 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    99, 2, "Павел",
                    0, 5f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    99, 0, 1, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(staleE1, 2);
                var staleEpoch1Dropped = MarketSync.Instance.TerminalUi.Sequence == 30
                    && terminal.WarehouseScrollY >= 90f;

                // A UiSyncMask.None payload from actor 1 that names the local actor and shared-out
                // sequence 7 acts as an ack. LastAckedSharedOutSeq must reach 7 and Sequence must
                // reach 35.
                var localActor = MarketSync.GetLocalActorNumber();
                var ackPayload = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.None,
                    35, 1, "Host",
                    0, 95f, 0f,
                    string.Empty,
                    0,
                    0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 2, localActor, 7, 0, false);
                MarketSync.Instance.HandleMarketEventData(ackPayload, 1);
                var ackUpdates = MarketSync.Instance.LastAckedSharedOutSeq >= 7
                    && MarketSync.Instance.TerminalUi.Sequence >= 35;

                var pass = badgeOk && emptyFallbackOk && richTagOk && staleScrollDropped
                    && scrollPreservedFromPointer && stalePtrDropped
                    && scrollPreservedFromSnapshot && nearEdgeOk && zDepthOk && zwspOk && edgeFlipOk
                    && longNameOk && wheelAppliedNotWiped && dragBlocksIncomingWs
                    && wsAppliedAfterLeaseClear && epoch2Resync && staleEpoch1Dropped && ackUpdates;
                AssertCheck("RemotePointerBadgeAndScrollIsolation", pass,
                    $"cyrillicGlyphs={visibleGlyphs}, tagW={cyrillicBadgeWidth:F1}, "
                    + $"emptyFallback={emptyFallbackOk}, richTag={richTagOk}({richVisibleGlyphs}), "
                    + $"staleScrollDrop={staleScrollDropped}, ptrScrollIso={scrollPreservedFromPointer}, "
                    + $"stalePtrDrop={stalePtrDropped}, snapScrollIso={scrollPreservedFromSnapshot}, "
                    + $"deferredScroll={nearEdgeOk}, zDepth={zDepthOk}, "
                    + $"zwsp={zwspOk}, edgeFlip={edgeFlipOk}, reuseWide={longNameOk}({longNameVisibleGlyphs}), "
                    + $"wheel={wheelDelta:F1}, lease={dragBlocksIncomingWs}->{wsAppliedAfterLeaseClear}, "
                    + $"epoch={epoch2Resync}/{staleEpoch1Dropped}, ack={ackUpdates}");
            }
            finally
            {
                // Cleanup runs even if a step threw: the UI sync state is reset, the saved JSON is
                // restored, and the Warehouse tab is redrawn.
                MarketSync.Instance.ResetTerminalUiForNewScreen(false);
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(savedSnapshotJson)
                    ?? new HubSnapshot());
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
            }
        }

        /// <summary>
        /// Checks how a client handles pending local scroll state when the host's screen epoch
        /// changes. The first change from 0 to a non-zero epoch must keep pending and unacked local
        /// scrolls. A later change between non-zero epochs, whether carried by a full payload or a
        /// pointer payload, must clear them and end any drag.
        /// </summary>
        private IEnumerator VerifyClientEpochTransitionResetsPendingScrollsCoroutine()
        {
            var terminal = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>();
            if (terminal == null || !terminal.IsUiInitialized || MarketSync.Instance == null)
            {
                AssertCheck("ClientEpochTransitionResetsPendingScrolls", false, "terminal or MarketSync missing");
                yield break;
            }

            // The current game mode is saved so the finally block can restore it. It falls back to
            // 0 when GameManager.instance is null.
            var origGameMode = GameManager.instance != null ? GameManager.instance.gameMode : 0;
            var savedSnapshotJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            try
            {
                var snap = MarketSync.Instance.CurrentState;
                // Turning on BlackMarketUnlocked lets the test switch to the BlackMarket tab and
                // read its scroll.
                snap.BlackMarketUnlocked = true;
                for (var i = 0; i < 8; i++)
                {
                    snap.Warehouse.Add(new WarehouseItem
                    {
                        Id = $"epoch_scroll_{i}",
                        PrefabKey = "Valuable Goblet",
                        DisplayNameEn = $"Epoch Scroll {i}",
                        DisplayNameRu = $"Скролл эпохи {i}",
                        Category = ItemCategory.Antiques,
                        OriginalValue = 10000f,
                        ExtractedValue = 10000f
                    });
                }

                GameManager.instance?.SetGameMode(1);
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();

                // Clears the shared state and the local lease, then a wheel step of -180 moves the
                // warehouse scroll down past 100 as a local edit.
                MarketSync.Instance.ResetTerminalUiForNewScreen(false);
                terminal.InvokeClearLocalScrollLeaseForTest();

                terminal.InvokeMouseWheelStepForTest(-180f);
                var localPreSyncScroll = terminal.WarehouseScrollY;

                // Seeds client bookkeeping to look like unacked local scrolls: pending warehouse
                // sequence 8 and black market sequence 9, with lastAcked at 7, while still at
                // epoch 0.
                MarketSync.Instance.SeedClientEpochPendingForTest(
                    screenEpoch: 0,
                    sequence: 0,
                    lastAckedSharedSeq: 7,
                    pendingWarehouseSharedSeq: 8,
                    pendingBlackMarketSharedSeq: 9,
                    clientEditedUiThisScene: true,
                    terminalUiSyncedThisScene: false);

                // A full UiSyncMask.All payload at epoch 1 from host actor 1. Moving from 0 to 1
                // must keep the pending sequences, the unacked flags, the edited flag and the
                // local scroll.
                var ws0 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.All,
                    5, 1, "Host",
                    0, 0f, 0f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 1, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(ws0, 1);
                yield return null;

                var zeroToNonZeroPreserved = MarketSync.Instance.TerminalUi.ScreenEpoch == 1
                    && MarketSync.Instance.PendingWarehouseScrollSharedSeq == 8
                    && MarketSync.Instance.PendingBlackMarketScrollSharedSeq == 9
                    && MarketSync.Instance.HasUnackedLocalWarehouseScroll
                    && MarketSync.Instance.HasUnackedLocalBlackMarketScroll
                    && MarketSync.Instance.ClientEditedUiThisScene
                    && Mathf.Approximately(terminal.WarehouseScrollY, localPreSyncScroll)
                    && localPreSyncScroll > 100f;

                // Starts a drag and seeds epoch 1 with sequence 30. The next payload reuses
                // sequence 30, so it is accepted only because its epoch, 2, is new.
                terminal.InvokeBeginDragScrollForTest(0f);
                MarketSync.Instance.SeedClientEpochPendingForTest(
                    screenEpoch: 1,
                    sequence: 30,
                    lastAckedSharedSeq: 7,
                    pendingWarehouseSharedSeq: 8,
                    pendingBlackMarketSharedSeq: 9,
                    clientEditedUiThisScene: true,
                    terminalUiSyncedThisScene: true);
                // Carries warehouse scroll 48 and black market scroll 64. The change from epoch 1
                // to 2 must clear every pending and unacked flag, end the drag, mark the UI
                // synced, and apply 48 to the terminal.
                var ws1e2 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.All,
                    30, 1, "Host",
                    0, 48f, 64f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 2, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(ws1e2, 1);
                yield return null;

                var nonZeroEpochResetOk = MarketSync.Instance.TerminalUi.ScreenEpoch == 2
                    && MarketSync.Instance.PendingWarehouseScrollSharedSeq == 0
                    && MarketSync.Instance.PendingBlackMarketScrollSharedSeq == 0
                    && !MarketSync.Instance.HasUnackedLocalWarehouseScroll
                    && !MarketSync.Instance.HasUnackedLocalBlackMarketScroll
                    && !MarketSync.Instance.HasPendingLocalWarehouseScroll
                    && !MarketSync.Instance.HasPendingLocalBlackMarketScroll
                    && !MarketSync.Instance.ClientEditedUiThisScene
                    && !terminal.IsDraggingScrollForTest
                    && MarketSync.Instance.TerminalUiSyncedThisScene
                    && Mathf.Approximately(MarketSync.Instance.TerminalUi.WarehouseScrollY, 48f)
                    && Mathf.Approximately(MarketSync.Instance.TerminalUi.BlackMarketScrollY, 64f)
                    && Mathf.Abs(terminal.WarehouseScrollY - 48f) < 0.5f;

                // Sequence 31 within epoch 2 must apply warehouse scroll 125 once nothing is
                // pending locally.
                var ws2 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.WarehouseScroll,
                    31, 1, "Host",
                    0, 125f, 64f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 2, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(ws2, 1);
                yield return null;
                var subsequentWhOk = Mathf.Abs(terminal.WarehouseScrollY - 125f) < 0.5f;

                // A tab-only payload switches to BlackMarket. The test expects the 64 received
                // earlier, while that tab was hidden, to be applied now.
                var tab2 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab,
                    32, 1, "Host",
                    (int)TerminalTab.BlackMarket, 125f, 64f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 2, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(tab2, 1);
                yield return null;

                var deferredBmOk = terminal.ActiveTab == TerminalTab.BlackMarket
                    && Mathf.Abs(terminal.BlackMarketScrollY - 64f) < 0.5f;

                // Combines the tab and black market scroll bits at sequence 33, moving the black
                // market scroll to 135.
                var bmScroll2 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Tab | UiSyncMask.BlackMarketScroll,
                    33, 1, "Host",
                    (int)TerminalTab.BlackMarket, 125f, 135f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 2, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(bmScroll2, 1);
                yield return null;

                var subsequentBmOk = terminal.ActiveTab == TerminalTab.BlackMarket
                    && Mathf.Abs(terminal.BlackMarketScrollY - 135f) < 0.5f;

                var localActor = MarketSync.GetLocalActorNumber();
                // Sequence 99 and ack 99 at the old epoch 1 must be ignored. Both Sequence (33)
                // and LastAckedSharedOutSeq (7) must stay as they were.
                var staleEp1 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.None,
                    99, 1, "Host",
                    0, 0f, 0f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 1, localActor, 99, 0, false);
                MarketSync.Instance.HandleMarketEventData(staleEp1, 1);
                var lateEpoch1Ignored = MarketSync.Instance.TerminalUi.Sequence == 33
                    && MarketSync.Instance.LastAckedSharedOutSeq == 7;

                // Sets up a new drag and pending sequences 10 and 11 at epoch 2, to check that a
                // pointer-only payload alone can carry an epoch change.
                terminal.InvokeBeginDragScrollForTest(0f);
                MarketSync.Instance.SeedClientEpochPendingForTest(
                    screenEpoch: 2,
                    sequence: 33,
                    lastAckedSharedSeq: 7,
                    pendingWarehouseSharedSeq: 10,
                    pendingBlackMarketSharedSeq: 11,
                    clientEditedUiThisScene: true,
                    terminalUiSyncedThisScene: true);
                // A pointer payload at epoch 3 must clear the pending state, the edited flag and
                // the drag. Unlike the full payload at 448, it must leave
                // TerminalUiSyncedThisScene false.
                var ptr3 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.Pointer,
                    0, 1, "Host",
                    0, 0f, 0f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    25f, -10f, true,
                    0, 1, 3, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(ptr3, 1);
                var ptrResetOk = MarketSync.Instance.TerminalUi.ScreenEpoch == 3
                    && MarketSync.Instance.PendingWarehouseScrollSharedSeq == 0
                    && MarketSync.Instance.PendingBlackMarketScrollSharedSeq == 0
                    && !MarketSync.Instance.HasUnackedLocalWarehouseScroll
                    && !MarketSync.Instance.HasUnackedLocalBlackMarketScroll
                    && !MarketSync.Instance.ClientEditedUiThisScene
                    && !MarketSync.Instance.TerminalUiSyncedThisScene
                    && !terminal.IsDraggingScrollForTest;

                // A full payload at epoch 3, sequence 34, with tab argument 0. The check expects
                // the Warehouse tab, scroll 20, and the UI marked synced again.
                var ws3Epoch3 = MarketSync.BuildTerminalUiPayload(
                    UiSyncMask.All,
                    34, 1, "Host",
                    0, 20f, 30f,
                    string.Empty,
                    0, 0,
                    1, -1,
                    0f, 0f, false,
                    0, 0, 3, 0, 0, 0, false);
                MarketSync.Instance.HandleMarketEventData(ws3Epoch3, 1);
                yield return null;

                var epoch3SyncOk = terminal.ActiveTab == TerminalTab.Warehouse;
                epoch3SyncOk = epoch3SyncOk
                    && Mathf.Abs(terminal.WarehouseScrollY - 20f) < 0.5f
                    && MarketSync.Instance.TerminalUiSyncedThisScene;

                AssertCheck("ClientEpochTransitionResetsPendingScrolls",
                    zeroToNonZeroPreserved && nonZeroEpochResetOk && subsequentWhOk && deferredBmOk
                    && subsequentBmOk && lateEpoch1Ignored && ptrResetOk && epoch3SyncOk,
                    $"0->1Keep={zeroToNonZeroPreserved}, 1->2Reset={nonZeroEpochResetOk} (wh={terminal.WarehouseScrollY:F0}), "
                    + $"postWh={subsequentWhOk}, defBm={deferredBmOk}, postBm={subsequentBmOk} (bm={terminal.BlackMarketScrollY:F0}), "
                    + $"lateEp1Drop={lateEpoch1Ignored}, 2->3PtrReset={ptrResetOk}/{epoch3SyncOk}");
            }
            finally
            {
                // Restores the game mode and clears the lease before resetting UI state and the
                // snapshot, so the dragging and lease state set here does not carry into later
                // tests.
                GameManager.instance?.SetGameMode(origGameMode);
                terminal.InvokeClearLocalScrollLeaseForTest();
                MarketSync.Instance.ResetTerminalUiForNewScreen(false);
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(savedSnapshotJson)
                    ?? new HubSnapshot());
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
            }
        }
    }
}
