/*
 * Runs the screen of an in-world terminal. Each frame it casts a ray from the centre of the main
 * camera onto a screen collider, moves a reticle there and tracks which button is hovered.
 * Interact or left-click becomes either a tap or a vertical drag-scroll that keeps coasting after
 * release. RefreshAll rebuilds the header, tab buttons and the active panel from the shared market
 * snapshot whenever that snapshot, the run currency, the language or the synced UI state changes.
 * Local UI state (tab, scroll, sort, inspector, hack-all arming, cursor) goes out through
 * MarketSync as bit-masked deltas. Remote deltas are applied under an _applyingRemoteUi guard so
 * they are not sent back out, and a short local scroll lease keeps peers' packets from overwriting
 * this user's own drag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoMarketHub.Data;
using RepoMarketHub.Localization;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RepoMarketHub.UI
{
    /// <summary>
    /// Screen logic (raycast, tabs, overlays, overhead board). Rendering lives in <see cref="ShopTerminalBuilder"/>.
    /// </summary>
    public sealed class HubTerminalController : MonoBehaviour
    {
        // Hard game action distance for world interactions
        private const float MaxInteractDistance = 4.6f;
        /// <summary>
        /// Total vertical canvas movement since the press that turns it into a scroll drag. A
        /// release before the pointer has moved this far counts as a tap on the button that was
        /// pressed.
        /// </summary>
        private const float DragThresholdPx = 14f;
        /// <summary>
        /// Heights of the visible scroll windows. Max scroll is content height minus this value,
        /// and the scrollbar thumb is sized by this value divided by the total content height.
        /// </summary>
        private const float WarehouseViewportHeightPx = 410f;
        private const float BlackMarketViewportHeightPx = 450f;
        /// <summary>
        /// Length of the hack-all confirm window. The first click arms the button and a second
        /// click inside this many unscaled seconds sends the batch request. Otherwise
        /// UpdateHackAllArmTimeout disarms it.
        /// </summary>
        private const float HackAllArmDurationSeconds = 4.5f;

        // Button and reticle colors
        private static readonly Color ColTabActive = new Color(0.10f, 0.36f, 0.45f, 1f);
        private static readonly Color ColTabInactive = new Color(0.08f, 0.14f, 0.19f, 1f);
        private static readonly Color ColSellNormal = new Color(0.12f, 0.42f, 0.24f, 1f);
        private static readonly Color ColScrapNormal = new Color(0.32f, 0.17f, 0.17f, 1f);
        private static readonly Color ColHackNormal = new Color(0.45f, 0.30f, 0.08f, 1f);
        /// <summary>
        /// Reticle tints, picked each frame in priority order: drag colour while scroll-dragging,
        /// hover colour over an interactable button, normal colour otherwise.
        /// </summary>
        private static readonly Color ColReticleNormal = new Color(0.28f, 0.96f, 1f, 0.92f);
        private static readonly Color ColReticleHover = new Color(0.42f, 1f, 0.68f, 1f);
        private static readonly Color ColReticleDrag = new Color(1f, 0.82f, 0.32f, 1f);

        /// <summary>
        /// These widget references are set from outside the class. RefreshAll and the tab
        /// refreshers use most of them directly, so they need to be filled before IsUiInitialized
        /// is turned on.
        /// </summary>
        internal Collider ScreenPlaneCollider;
        internal RectTransform ScreenCanvasRect;
        /// <summary>
        /// The reticle is moved to the ray hit point on the canvas every frame and hidden whenever
        /// the ray misses the screen or a menu is open.
        /// </summary>
        internal RectTransform AimDot;
        internal Image AimDotImage;
        internal TextMeshProUGUI HeaderTitleText;
        internal TextMeshProUGUI HeaderCashText;
        internal TextMeshProUGUI HeaderStockText;
        internal TextMeshProUGUI FooterTickerText;
        internal TextMeshProUGUI FooterHintText;
        internal HubScreenButton TabWarehouseBtn;
        internal TextMeshProUGUI TabWarehouseLabel;
        internal HubScreenButton TabMarketBtn;
        internal TextMeshProUGUI TabMarketLabel;
        internal HubScreenButton TabBlackMarketBtn;
        internal TextMeshProUGUI TabBlackMarketLabel;
        internal GameObject WarehousePanel;
        internal HubScreenButton SellAllBtn;
        internal TextMeshProUGUI SellAllLabel;
        internal HubScreenButton SellProfitBtn;
        internal TextMeshProUGUI SellProfitLabel;
        internal HubScreenButton SortDefaultBtn;
        internal TextMeshProUGUI SortDefaultLabel;
        internal HubScreenButton SortCoeffBtn;
        internal TextMeshProUGUI SortCoeffLabel;
        internal HubScreenButton SortPriceBtn;
        internal TextMeshProUGUI SortPriceLabel;
        internal HubScreenButton SortHackBtn;
        internal TextMeshProUGUI SortHackLabel;
        internal HubScreenButton HackAllBtn;
        internal TextMeshProUGUI HackAllLabel;
        internal TextMeshProUGUI WarehouseScrollInfoText;
        internal HubScreenButton WarehouseScrollUpBtn;
        internal TextMeshProUGUI WarehouseScrollUpLabel;
        internal HubScreenButton WarehouseScrollDownBtn;
        internal TextMeshProUGUI WarehouseScrollDownLabel;
        internal RectTransform WarehouseViewport;
        internal RectTransform WarehouseContent;
        internal RectTransform WarehouseScrollTrack;
        internal RectTransform WarehouseScrollThumb;
        internal TextMeshProUGUI WarehouseEmptyText;
        internal GameObject HackOverlay;
        internal TextMeshProUGUI HackOverlayTitle;
        internal TextMeshProUGUI HackOverlayItemText;
        internal RectTransform HackProgressFill;
        /// <summary>
        /// In the button raycast, hitting this collider ends the search, so buttons lying behind an
        /// open overlay cannot be hovered or tapped.
        /// </summary>
        internal Collider OverlayShieldCollider;
        internal GameObject HackResultOverlay;
        internal Image HackResultAccentBar;
        internal TextMeshProUGUI HackResultTitleText;
        internal TextMeshProUGUI HackResultItemPriceText;
        internal TextMeshProUGUI HackResultStoryText;
        internal HubScreenButton HackResultOkBtn;
        internal TextMeshProUGUI HackResultOkLabel;
        internal GameObject MarketPanel;
        internal TextMeshProUGUI MarketCategoriesHeader;
        internal TextMeshProUGUI MarketFeedHeader;
        internal TextMeshProUGUI MarketFeedText;
        internal GameObject BlackMarketPanel;
        internal GameObject BlackMarketLockedRoot;
        internal TextMeshProUGUI BlackMarketLockedTitle;
        internal TextMeshProUGUI BlackMarketLockedHint;
        internal HubScreenButton BlackMarketUnlockBtn;
        internal TextMeshProUGUI BlackMarketUnlockLabel;
        internal GameObject BlackMarketCatalogRoot;
        internal TextMeshProUGUI BlackMarketHintText;
        internal HubScreenButton BlackMarketScrollUpBtn;
        internal TextMeshProUGUI BlackMarketScrollUpLabel;
        internal HubScreenButton BlackMarketScrollDownBtn;
        internal TextMeshProUGUI BlackMarketScrollDownLabel;
        internal RectTransform BlackMarketViewport;
        internal RectTransform BlackMarketContent;
        internal RectTransform BlackMarketScrollTrack;
        internal RectTransform BlackMarketScrollThumb;
        internal HubScreenButton TabExpeditionsBtn;
        internal TextMeshProUGUI TabExpeditionsLabel;
        internal GameObject ExpeditionsPanel;
        internal TextMeshProUGUI ExpBlueprintTitleText;
        internal TextMeshProUGUI ExpBlueprintTagText;
        internal Image ExpIsometricRoomImage;
        internal ExpeditionNodeRefs ExpExtractionsNode;
        internal ExpeditionNodeRefs ExpMonstersNode;
        internal Image ExpInspectorAccent;
        internal TextMeshProUGUI ExpSummaryText;
        internal TextMeshProUGUI ExpInspectTitleText;
        internal TextMeshProUGUI ExpInspectCostText;
        internal TextMeshProUGUI ExpInspectBodyText;
        internal TextMeshProUGUI ExpEscalationHeaderText;
        internal TextMeshProUGUI ExpEscalationStatsText;
        internal RectTransform ExpEscalationFill;
        internal TextMeshProUGUI BoardTitleText;
        internal TextMeshProUGUI BoardTickerText;

        /// <summary>
        /// Every text element whose font ApplyFonts swaps when the language changes. Cards added to
        /// the pools later are only re-fonted because the tab refreshers call ApplyFonts after
        /// growing a pool.
        /// </summary>
        internal readonly List<TextMeshProUGUI> AllTextElements = new List<TextMeshProUGUI>();
        /// <summary>
        /// Card pools grow on demand during refresh and never shrink. Cards past the current item
        /// count are hidden and unbound instead of being destroyed.
        /// </summary>
        internal readonly List<WarehouseCardRefs> WarehouseCards = new List<WarehouseCardRefs>();
        internal readonly List<CategoryCardRefs> CategoryCards = new List<CategoryCardRefs>();
        internal readonly List<BlackMarketCardRefs> BlackMarketCards = new List<BlackMarketCardRefs>();
        internal readonly List<EscalationStepRefs> EscalationSteps = new List<EscalationStepRefs>();
        internal readonly List<BoardTileRefs> BoardTiles = new List<BoardTileRefs>();
        /// <summary>
        /// A fixed set of slots for remote cursors, filled in the order pointers come out of the
        /// shared dictionary. Pointers beyond the slot count are not drawn, but their hovered
        /// buttons are still highlighted.
        /// </summary>
        internal readonly List<RemotePointerRefs> RemotePointers = new List<RemotePointerRefs>();
        /// <summary>
        /// Maps network sync ids to buttons, so that a remote peer's hovered id can light the
        /// matching local button. Registering a second button with the same id replaces the first.
        /// </summary>
        private readonly Dictionary<int, HubScreenButton> _buttonsBySyncId = new Dictionary<int, HubScreenButton>();
        /// <summary>
        /// Gate for Update, ApplyFonts and RefreshAll. Until it is true they do nothing.
        /// </summary>
        internal bool IsUiInitialized;

        private TerminalTab _activeTab = TerminalTab.Warehouse;
        private HubScreenButton _hoveredButton;
        /// <summary>
        /// The active hack item seen last frame. A change, including a change to null, resets the
        /// progress animation and refreshes the overlay.
        /// </summary>
        private string _lastHackItemId;
        /// <summary>
        /// The hack-result overlay is hidden while the latest result id equals this value. The
        /// value is synced, so one player's OK closes the overlay for everyone.
        /// </summary>
        private string _dismissedHackResultId;
        /// <summary>
        /// Result id whose sound has already played, so each result is heard only once even though
        /// RefreshAll runs many times.
        /// </summary>
        private string _lastPlayedResultId;

        private float _hackAnimTimer;
        private float _boardCycleTimer;
        private int _boardTickerIdx;
        /// <summary>
        /// Starts at -1 so the first currency read normally differs from it and triggers one full
        /// refresh.
        /// </summary>
        private int _lastCurrencySeen = -1;
        private ExpeditionInspectKind _expInspectKind = ExpeditionInspectKind.None;
        private ExpeditionNodeType _expInspectNode = ExpeditionNodeType.Extractions;
        private int _expInspectStep = 1;
        /// <summary>
        /// True only when this client's own hover set the inspector. Only the owner clears it on
        /// un-hover or when its pointer leaves the screen, so a remote inspect is not wiped by
        /// local pointer loss.
        /// </summary>
        private bool _localOwnsInspect;
        private WarehouseSortMode _warehouseSortMode = WarehouseSortMode.Default;
        private bool _hackAllArmed;
        private float _hackAllArmExpiresAt;
        private bool _localOwnsHackAllArm;
        /// <summary>
        /// Snapshot of the hack-all candidate batch (progress flag, ids and total cost) taken when
        /// arming. If a later refresh computes a different signature, the arm is dropped so the
        /// confirm cannot send a batch other than the one shown.
        /// </summary>
        private string _armedCandidateSignature = string.Empty;
        /// <summary>
        /// Set while remote state is being applied. Setters that would broadcast or mark state
        /// dirty check it, so applied state is not echoed back to the network.
        /// </summary>
        private bool _applyingRemoteUi;
        private float _localCursorX;
        private float _localCursorY;
        private bool _localCursorActive;
        /// <summary>
        /// Values of the last pointer packet. A new packet is needed only when the cursor moved at
        /// least 3 canvas units, the hovered button changed or the heartbeat is due.
        /// </summary>
        private float _lastSentCursorX;
        private float _lastSentCursorY;
        private bool _lastSentCursorActive;
        private int _lastSentHoveredSyncId = -1;
        /// <summary>
        /// Pointer packets are spaced at least 50 ms apart, and an unchanged cursor is resent every
        /// 1.5 s as a heartbeat. Remote viewers drop cursors not seen for 4 s.
        /// </summary>
        private float _nextPointerSendTime;
        private float _nextPointerHeartbeatTime;
        private float _nextScrollSendTime;
        private bool _warehouseScrollDirty;
        private bool _blackMarketScrollDirty;
        private float _lastSentWarehouseScrollY;
        private float _lastSentBlackMarketScrollY;
        /// <summary>
        /// A remote scroll value that arrived while the local content was too short to scroll to
        /// it. The matching tab refresher applies it once the content has grown.
        /// </summary>
        private float? _pendingRemoteWarehouseScrollY;
        private float? _pendingRemoteBlackMarketScrollY;
        /// <summary>
        /// Unscaled time until which a local scroll owns the position. Scroll packets from other
        /// actors are ignored before it, so a user's own scroll is not yanked back by older remote
        /// values.
        /// </summary>
        private float _warehouseLocalScrollLeaseUntil;
        private float _blackMarketLocalScrollLeaseUntil;
        /// <summary>
        /// Pointer changes waiting for FlushPendingUiSync. The reliable flag is raised when the
        /// cursor appears or the hover target changes, so those transitions are not lost.
        /// </summary>
        private bool _pointerSyncDirty;
        private bool _pointerSyncPendingReliable;

        private AudioClip _clickClip;
        private AudioClip _successClip;
        private AudioClip _dudClip;

        /// <summary>
        /// Each tab has a logical scroll target clamped to [0, max] and a visual value that eases
        /// toward it. Max is recomputed from content height on each refresh of that tab.
        /// </summary>
        private float _warehouseScrollY;
        private float _warehouseVisualScrollY;
        private float _warehouseMaxScrollY;
        private float _blackMarketScrollY;
        private float _blackMarketVisualScrollY;
        private float _blackMarketMaxScrollY;
        /// <summary>
        /// One coasting velocity shared by both tabs. It always applies to the active tab and is
        /// zeroed on tab switch, on a new press and on wheel input.
        /// </summary>
        private float _scrollVelocity;

        /// <summary>
        /// State of the current press: which input started it, where it began, whether it became a
        /// drag and which button was under the reticle at press time.
        /// </summary>
        private bool _pointerDownOnScreen;
        private bool _pointerDownUsedInteract;
        private bool _pointerDownStartedInViewport;
        private bool _isDraggingScroll;
        private float _pointerDownCanvasY;
        private float _dragStartCanvasY;
        private float _dragStartScrollY;
        private HubScreenButton _pointerDownButton;

        /// <summary>
        /// Adds a button to the sync-id map. Buttons with a negative SyncId are left out and so can
        /// never show remote hover.
        /// </summary>
        internal void RegisterButton(HubScreenButton btn)
        {
            if (btn != null && btn.SyncId >= 0)
            {
                _buttonsBySyncId[btn.SyncId] = btn;
            }
        }

        /// <summary>
        /// Read-only views of the controller state, used by code that builds or inspects the
        /// terminal.
        /// </summary>
        internal TerminalTab ActiveTab => _activeTab;
        internal WarehouseSortMode WarehouseSortMode => _warehouseSortMode;
        internal bool HackAllArmed => _hackAllArmed;
        internal float WarehouseScrollY => _warehouseScrollY;
        internal float BlackMarketScrollY => _blackMarketScrollY;
        internal string DismissedHackResultId => _dismissedHackResultId;
        internal ExpeditionInspectKind CurrentInspectKind => _expInspectKind;
        internal ExpeditionNodeType CurrentInspectNode => _expInspectNode;
        internal int CurrentInspectStep => _expInspectStep;
        internal bool IsDraggingScrollForTest => _isDraggingScroll;

        /// <summary>
        /// Returns null when no button was registered under the id.
        /// </summary>
        internal HubScreenButton FindButtonBySyncId(int syncId)
        {
            return _buttonsBySyncId.TryGetValue(syncId, out var btn) ? btn : null;
        }

        /// <summary>
        /// The Invoke...ForTest members run private steps directly, without camera, raycast or
        /// input. They change the same fields the frame loop uses.
        /// </summary>
        internal void InvokeResetPointerForTest()
        {
            ResetPointerState();
        }

        internal void InvokeHydrateOneIconForTest()
        {
            HydrateOneMissingIconPerFrame();
        }

        internal void InvokeUpdateRemotePointersForTest()
        {
            UpdateRemotePointerVisuals();
        }

        /// <summary>
        /// Sets the inspector target without taking ownership and without broadcasting, then
        /// redraws the inspector. The redraw does nothing unless the Expeditions tab is active.
        /// </summary>
        internal void InvokeSetInspectForTest(ExpeditionInspectKind kind, ExpeditionNodeType node, int step)
        {
            _expInspectKind = kind;
            _expInspectNode = node;
            _expInspectStep = step;
            RefreshExpeditionInspector();
        }

        internal void InvokeMouseWheelStepForTest(float wheelY)
        {
            ApplyWheelScrollDelta(wheelY);
        }

        /// <summary>
        /// Puts the controller straight into a drag already past the threshold, anchored at the
        /// given canvas y and at the active tab's current scroll.
        /// </summary>
        internal void InvokeBeginDragScrollForTest(float startY)
        {
            _pointerDownOnScreen = true;
            _pointerDownStartedInViewport = true;
            _isDraggingScroll = true;
            _pointerDownCanvasY = startY;
            _dragStartCanvasY = startY;
            _dragStartScrollY = GetActiveScrollY();
        }

        internal void InvokeEndDragScrollForTest()
        {
            _pointerDownOnScreen = false;
            _pointerDownStartedInViewport = false;
            _isDraggingScroll = false;
            _pointerDownButton = null;
        }

        /// <summary>
        /// Clears both scroll leases and any motion, so that the next remote scroll value is
        /// applied instead of being held back.
        /// </summary>
        internal void InvokeClearLocalScrollLeaseForTest()
        {
            _warehouseLocalScrollLeaseUntil = 0f;
            _blackMarketLocalScrollLeaseUntil = 0f;
            _scrollVelocity = 0f;
            _isDraggingScroll = false;
            _pointerDownOnScreen = false;
        }

        // ==========================================
        // LIFECYCLE
        // ==========================================

        private void Awake()
        {
            // Builds the three sounds as sine tones at 22050 Hz. 750 samples last about 34 ms,
            // 3200 about 145 ms and 4400 about 200 ms.
            _clickClip = CreateToneClip("RepoMarketHub_Click", 1150f, 750);
            _successClip = CreateToneClip("RepoMarketHub_Success", 1480f, 3200);
            _dudClip = CreateToneClip("RepoMarketHub_Dud", 320f, 4400);
        }

        /// <summary>
        /// Subscribes to snapshot, UI-delta and epoch-reset events. If the UI was already built, it
        /// redraws, because events that came while the component was disabled were missed.
        /// </summary>
        private void OnEnable()
        {
            if (MarketSync.Instance != null)
            {
                MarketSync.Instance.SnapshotUpdated += OnSnapshotUpdated;
                MarketSync.Instance.OnTerminalUiDeltaReceived += HandleRemoteTerminalUiDelta;
                MarketSync.Instance.OnTerminalUiEpochReset += HandleRemoteTerminalUiEpochReset;
            }

            ModLocalization.LanguageChanged += OnLanguageChanged;
            if (IsUiInitialized)
            {
                ApplyFonts();
                RefreshAll();
            }
        }

        /// <summary>
        /// The host or single player pushes its current terminal UI to peers before applying the
        /// shared snapshot. Clients only apply it. Both use the All mask so a freshly spawned
        /// terminal starts in the shared tab, scroll and inspector state. With no MarketSync at
        /// this point, no initial sync happens.
        /// </summary>
        private void Start()
        {
            if (MarketSync.Instance == null)
            {
                return;
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                MarketSync.Instance.BroadcastCurrentTerminalUiOnSpawn();
                ApplyTerminalUiFromSync(UiSyncMask.All);
            }
            else
            {
                ApplyTerminalUiFromSync(UiSyncMask.All);
            }
        }

        /// <summary>
        /// Mirrors the OnEnable subscriptions so a disabled or destroyed terminal receives no more
        /// callbacks.
        /// </summary>
        private void OnDisable()
        {
            if (MarketSync.Instance != null)
            {
                MarketSync.Instance.SnapshotUpdated -= OnSnapshotUpdated;
                MarketSync.Instance.OnTerminalUiDeltaReceived -= HandleRemoteTerminalUiDelta;
                MarketSync.Instance.OnTerminalUiEpochReset -= HandleRemoteTerminalUiEpochReset;
            }

            ModLocalization.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Order matters. Input sets scroll targets first, inertia and visual smoothing then move
        /// from them, and sync flushes after that so same-frame changes go out at once. The
        /// watchers, animations, timeouts and the one-icon-per-frame hydration come last.
        /// </summary>
        private void Update()
        {
            if (!IsUiInitialized)
            {
                return;
            }

            UpdateRaycastAndTouchScroll();
            UpdateScrollInertia();
            UpdateSmoothVisualScroll();
            FlushPendingUiSync();
            UpdateRemotePointerVisuals();
            UpdateCurrencyWatch();
            UpdateHackAnimation();
            UpdateHackAllArmTimeout();
            UpdateBoardTickerCycle();
            HydrateOneMissingIconPerFrame();
        }

        /// <summary>
        /// Uses unscaled time, so changing the time scale does not stretch the confirm window. On
        /// expiry it disarms, broadcasting if this client owns the arm, and redraws the label.
        /// </summary>
        private void UpdateHackAllArmTimeout()
        {
            if (!_hackAllArmed || Time.unscaledTime < _hackAllArmExpiresAt)
            {
                return;
            }

            DisarmHackAll(broadcastIfOwned: true);
            RefreshAll();
        }

        /// <summary>
        /// Does nothing when not armed. Only the client that armed, or the host, sends the disarm,
        /// and never while remote state is being applied. Otherwise only the local copy of the
        /// shared flag is cleared and nothing is sent.
        /// </summary>
        private void DisarmHackAll(bool broadcastIfOwned)
        {
            if (!_hackAllArmed)
            {
                return;
            }

            _hackAllArmed = false;
            _hackAllArmExpiresAt = 0f;
            _armedCandidateSignature = string.Empty;
            bool sendReliable = broadcastIfOwned
                && !_applyingRemoteUi
                && (_localOwnsHackAllArm || SemiFunc.IsMasterClientOrSingleplayer());
            _localOwnsHackAllArm = false;
            if (sendReliable)
            {
                BroadcastUiState(UiSyncMask.HackAllArm, reliable: true);
            }
            else if (MarketSync.Instance != null)
            {
                MarketSync.Instance.TerminalUi.HackAllArmed = false;
            }
        }

        /// <summary>
        /// Any new market snapshot redraws the whole screen.
        /// </summary>
        private void OnSnapshotUpdated(HubSnapshot state)
        {
            RefreshAll();
        }

        /// <summary>
        /// A language change swaps fonts first, so that text written by RefreshAll renders in the
        /// new font.
        /// </summary>
        private void OnLanguageChanged(ModLanguage lang)
        {
            ApplyFonts();
            RefreshAll();
        }

        /// <summary>
        /// Polls run currency every frame because cash drives which buy, hack and unlock buttons
        /// are enabled. A full refresh runs only when the value changes.
        /// </summary>
        private void UpdateCurrencyWatch()
        {
            int current = SemiFunc.StatGetRunCurrency();
            if (current != _lastCurrencySeen)
            {
                _lastCurrencySeen = current;
                RefreshAll();
            }
        }

        /// <summary>
        /// The progress bar fills over 2 seconds of scaled time. For example, after 1 s pct is 0.5,
        /// the fill is 280 of 560 px and the title shows the second of three steps because 0.33 ≤
        /// 0.5 &lt; 0.67. After 2 s it stays full until the active id changes.
        /// </summary>
        private void UpdateHackAnimation()
        {
            string activeId = MarketSync.Instance?.CurrentState.ActiveHackItemId;
            if (activeId != _lastHackItemId)
            {
                _lastHackItemId = activeId;
                _hackAnimTimer = 0f;
                RefreshHackOverlay();
            }

            if (!string.IsNullOrEmpty(activeId))
            {
                _hackAnimTimer += Time.deltaTime;
                float pct = Mathf.Clamp01(_hackAnimTimer / 2f);
                if (HackProgressFill != null) HackProgressFill.sizeDelta = new Vector2(560f * pct, 24f);
                if (HackOverlayTitle != null)
                {
                    bool ru = ModLocalization.CurrentLanguage == ModLanguage.Russian;
                    // Looks the item up again each frame to pick the step wording for its hack
                    // kind. It falls back to the plain hack wording if the item is not in the
                    // warehouse list.
                    var activeItem = MarketSync.Instance?.CurrentState.Warehouse.FirstOrDefault(x => x.Id == activeId);
                    var kind = activeItem?.HackKind ?? HackKind.Hack;
                    HackOverlayTitle.text = GetProcessingStepText(kind, pct, ru);
                }
            }
        }

        /// <summary>
        /// Advances the overhead ticker every 4 s through at most the first five entries. With 7
        /// entries the index cycles 0..4, and with 2 entries it cycles 0, 1. The timer does not run
        /// while the ticker is empty.
        /// </summary>
        private void UpdateBoardTickerCycle()
        {
            var ticker = MarketSync.Instance?.CurrentState.Ticker;
            if (ticker == null || ticker.Count == 0) return;
            _boardCycleTimer += Time.deltaTime;
            if (_boardCycleTimer >= 4.0f)
            {
                _boardCycleTimer = 0f;
                _boardTickerIdx = (_boardTickerIdx + 1) % Mathf.Min(5, ticker.Count);
                UpdateBoardTickerLine(ticker);
            }
        }

        /// <summary>
        /// Looks at visible cards still showing no icon or the fallback icon. Keys already marked
        /// as failed are skipped. A sprite returned at once is applied. The scan stops after the
        /// first load that was scheduled, so at most one new icon load starts per frame.
        /// </summary>
        private void HydrateOneMissingIconPerFrame()
        {
            if (_activeTab == TerminalTab.Warehouse)
            {
                foreach (var refs in WarehouseCards)
                {
                    if (!refs.Root.gameObject.activeSelf) continue;
                    if (string.IsNullOrEmpty(refs.BoundPrefabKey)) continue;
                    if (refs.IconImage.sprite == null || refs.IconImage.sprite == ShopTerminalBuilder.GetFallbackIconSprite())
                    {
                        if (ItemIconProvider.IsValuableIconFailed(refs.BoundPrefabKey)) continue;
                        if (ItemIconProvider.TryHydrateValuableIcon(refs.BoundPrefabKey, out var sprite, out var scheduled))
                        {
                            if (sprite != null) refs.IconImage.sprite = sprite;
                        }
                        if (scheduled) break; // only one per frame, but keep scanning if skipped
                    }
                }
            }
            else if (_activeTab == TerminalTab.BlackMarket)
            {
                // Black market cards are only hydrated while the catalog is unlocked, because the
                // locked view hides them.
                if (MarketSync.Instance?.CurrentState.BlackMarketUnlocked != true) return;
                foreach (var refs in BlackMarketCards)
                {
                    if (!refs.Root.gameObject.activeSelf) continue;
                    if (refs.BoundItem == null) continue;
                    if (refs.IconImage.sprite == null || refs.IconImage.sprite == ShopTerminalBuilder.GetFallbackIconSprite())
                    {
                        if (ItemIconProvider.IsShopItemIconFailed(refs.BoundItem.name)) continue;
                        if (ItemIconProvider.TryHydrateShopItemIcon(refs.BoundItem, out var sprite, out var scheduled))
                        {
                            if (sprite != null) refs.IconImage.sprite = sprite;
                        }
                        if (scheduled) break;
                    }
                }
            }
        }

        /// <summary>
        /// Per-frame input for the screen: aim, hover, wheel, press, drag and tap. Any early exit
        /// calls ResetPointerState, which also tells peers that this cursor has left.
        /// </summary>
        private void UpdateRaycastAndTouchScroll()
        {
            // Never touch the screen UI while the main menu, pause menu, or chat/names is open.
            bool mainMenuOpen = MenuManager.instance != null && MenuManager.instance.currentMenuPage != null;
            if (mainMenuOpen || !SemiFunc.NoTextInputsActive())
            {
                ResetPointerState();
                if (AimDot != null) AimDot.gameObject.SetActive(false);
                return;
            }

            // The second menu check repeats the first, so a missing main camera is the only new
            // case it adds.
            var cam = Camera.main;
            if (cam == null || MenuManager.instance?.currentMenuPage != null)
            {
                ResetPointerState();
                if (AimDot != null) AimDot.gameObject.SetActive(false);
                return;
            }

            // Aims from the centre of the viewport (the crosshair), not from the mouse position. A
            // hit only counts within MaxInteractDistance of the camera.
            Ray aimRay = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (ScreenPlaneCollider == null || !ScreenPlaneCollider.Raycast(aimRay, out RaycastHit screenHit, MaxInteractDistance))
            {
                ResetPointerState();
                if (AimDot != null) AimDot.gameObject.SetActive(false);
                return;
            }

            // The world hit point is converted to canvas-local units. Its x and y become the
            // cursor coordinates sent to peers, and z -14 draws the reticle in front of the canvas
            // content.
            Vector3 localPt = ScreenCanvasRect.InverseTransformPoint(screenHit.point);
            AimDot.gameObject.SetActive(true);
            AimDot.anchoredPosition3D = new Vector3(localPt.x, localPt.y, -14f);
            _localCursorX = localPt.x;
            _localCursorY = localPt.y;
            _localCursorActive = true;

            // The viewport is null on tabs that cannot scroll, which turns off both wheel and drag
            // scrolling there.
            var scrollViewport = GetActiveScrollViewport();
            // Tells whether the hit lies inside the visible scroll window. Scrollable card buttons
            // outside it are ignored below.
            bool pointerOverScrollViewport = scrollViewport != null && IsPointInsideRect(scrollViewport, screenHit.point);

            // While either hack overlay is up, wheel and drag scrolling are suppressed. Taps still
            // reach buttons in front of the shield collider.
            bool overlayActive = (HackOverlay != null && HackOverlay.activeSelf) || (HackResultOverlay != null && HackResultOverlay.activeSelf);

            // Mouse wheel scroll support (PC)
            if (!overlayActive && scrollViewport != null && Mouse.current != null)
            {
                // The wheel is read only when the physics grabber is not holding anything.
                if (PhysGrabber.instance == null || !PhysGrabber.instance.grabbed)
                {
                    float wheelY = Mouse.current.scroll.ReadValue().y;
                    if (Mathf.Abs(wheelY) > 0.01f)
                    {
                        ApplyWheelScrollDelta(wheelY);
                    }
                }
            }

            // Find button we are aiming at (ignoring scrollable card areas outside viewport)
            HubScreenButton targetButton = null;
            // Hits all layers, triggers included, and sorts by distance because RaycastAll returns
            // hits in no set order. The screen plane is skipped, the overlay shield ends the
            // search, and the first HubScreenButton wins. A card button is accepted only when the
            // hit is inside the viewport, since scrolled-away cards keep their colliders.
            RaycastHit[] buttonHits = Physics.RaycastAll(aimRay, MaxInteractDistance, ~0, QueryTriggerInteraction.Collide);
            System.Array.Sort(buttonHits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit bh in buttonHits)
            {
                if (bh.collider == ScreenPlaneCollider) continue;
                if (bh.collider == OverlayShieldCollider) break;
                if (bh.collider.TryGetComponent<HubScreenButton>(out var candidate))
                {
                    if (!candidate.IsScrollableCardButton || pointerOverScrollViewport)
                    {
                        targetButton = candidate;
                        break;
                    }
                }
            }

            // Hover is cleared for the whole drag, so a card does not light up while content
            // slides under the reticle.
            SetHoveredButton(_isDraggingScroll ? null : targetButton);

            // A pointer update is due when the cursor first appears, moves at least 3 canvas units
            // on either axis, or the hovered sync id changes. The first appearance is marked
            // reliable. An unchanged cursor is only resent as the 1.5 s heartbeat.
            // FlushPendingUiSync does the sending.
            bool moved = !_lastSentCursorActive
                || Mathf.Abs(_localCursorX - _lastSentCursorX) >= 3f
                || Mathf.Abs(_localCursorY - _lastSentCursorY) >= 3f
                || (_hoveredButton?.SyncId ?? -1) != _lastSentHoveredSyncId;
            bool needsHeartbeat = _lastSentCursorActive && Time.unscaledTime >= _nextPointerHeartbeatTime;
            if (moved)
            {
                _pointerSyncDirty = true;
                if (!_lastSentCursorActive)
                {
                    _pointerSyncPendingReliable = true;
                }
            }
            else if (needsHeartbeat)
            {
                _pointerSyncDirty = true;
            }

            bool hoveringInteractable = targetButton != null && targetButton.IsInteractable;
            // Reticle scale goal: 1.35 while dragging, 1.24 over an interactable button, 1.12 over
            // a disabled one, otherwise 1. The lerp factor deltaTime*18 closes about 30% of the
            // gap per frame at 60 fps.
            float targetScale = _isDraggingScroll ? 1.35f : (hoveringInteractable ? 1.24f : (targetButton != null ? 1.12f : 1.0f));
            AimDot.localScale = Vector3.Lerp(AimDot.localScale, Vector3.one * targetScale, Time.deltaTime * 18f);
            if (AimDotImage != null)
            {
                AimDotImage.color = _isDraggingScroll ? ColReticleDrag : (hoveringInteractable ? ColReticleHover : ColReticleNormal);
            }

            bool inputStart = SemiFunc.InputDown(InputKey.Interact);
            // Left click counts only when the physics grabber holds nothing. The game's interact
            // key counts regardless.
            bool inputMouseLeft = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && (PhysGrabber.instance == null || !PhysGrabber.instance.grabbed);

            // A new press is taken only when none is being tracked. It records the source input,
            // whether it began inside the viewport, the start point, the start scroll and the
            // pressed button, and it stops any coasting.
            if (!_pointerDownOnScreen && (inputStart || inputMouseLeft))
            {
                _pointerDownOnScreen = true;
                _pointerDownUsedInteract = inputStart;
                _pointerDownStartedInViewport = pointerOverScrollViewport;
                _isDraggingScroll = false;
                _pointerDownCanvasY = localPt.y;
                _dragStartCanvasY = localPt.y;
                _dragStartScrollY = GetActiveScrollY();
                _pointerDownButton = targetButton;
                _scrollVelocity = 0f;
            }

            if (_pointerDownOnScreen)
            {
                // The press is held by the same input that started it, so pressing E and then
                // releasing the mouse button does not end an E press.
                bool inputHeld = _pointerDownUsedInteract
                    ? SemiFunc.InputHold(InputKey.Interact)
                    : (Mouse.current != null && Mouse.current.leftButton.isPressed && (PhysGrabber.instance == null || !PhysGrabber.instance.grabbed));

                if (inputHeld)
                {
                    // Drag starts once the total movement reaches the threshold, and only for
                    // presses that began inside the viewport with no overlay shown. The drag
                    // anchor is then moved to the current point so the content does not jump by
                    // the 14 px already travelled.
                    float cumulativeDeltaY = localPt.y - _pointerDownCanvasY;

                    if (!_isDraggingScroll && !overlayActive && _pointerDownStartedInViewport && scrollViewport != null && Mathf.Abs(cumulativeDeltaY) >= DragThresholdPx)
                    {
                        _isDraggingScroll = true;
                        _dragStartCanvasY = localPt.y;
                        _dragStartScrollY = GetActiveScrollY();
                        SetHoveredButton(null);
                    }

                    if (_isDraggingScroll)
                    {
                        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.002f, 0.05f);
                        float previousScrollForDrag = GetActiveScrollY();
                        // Content follows the pointer one to one. Scroll equals the start scroll
                        // plus the pointer's y movement since the anchor, so moving the reticle up
                        // by 50 units raises the content 50 units, within the [0, max] clamp.
                        SetActiveScrollY(_dragStartScrollY + (localPt.y - _dragStartCanvasY), immediateVisual: true);
                        float deltaScroll = GetActiveScrollY() - previousScrollForDrag;
                        // Velocity comes from the change that actually happened after clamping, so
                        // dragging against an end adds no momentum. Frame time is clamped to 2–50
                        // ms, the speed is capped at ±2200 units/s and blended 45% toward the new
                        // sample. The return skips release handling while dragging.
                        float instantaneousVelocity = Mathf.Clamp(deltaScroll / dt, -2200f, 2200f);
                        _scrollVelocity = Mathf.Lerp(_scrollVelocity, instantaneousVelocity, 0.45f);
                        return;
                    }
                }
                else
                {
                    // Single tap - trigger pressed button click
                    if (!_isDraggingScroll && _pointerDownButton != null && _pointerDownButton == targetButton)
                    {
                        PlayClickSound();
                        _pointerDownButton.TriggerClick();
                    }

                    _pointerDownOnScreen = false;
                    _pointerDownStartedInViewport = false;
                    _isDraggingScroll = false;
                    _pointerDownButton = null;
                }
            }
        }

        /// <summary>
        /// Coasting after a drag. Example: velocity 1000 at 60 fps moves the target 16.7 units,
        /// then decays by exp(-0.125) ≈ 0.88 to about 882. It stops under 5 units/s, or when
        /// clamping at an end leaves less than 0.01 of travel.
        /// </summary>
        private void UpdateScrollInertia()
        {
            if (_isDraggingScroll || Mathf.Abs(_scrollVelocity) < 1f)
            {
                return;
            }

            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);
            float previousScroll = GetActiveScrollY();
            SetActiveScrollY(previousScroll + (_scrollVelocity * dt), immediateVisual: false);
            float travel = Mathf.Abs(GetActiveScrollY() - previousScroll);
            _scrollVelocity *= Mathf.Exp(-7.5f * dt);
            if (Mathf.Abs(_scrollVelocity) < 5f || travel < 0.01f)
            {
                _scrollVelocity = 0f;
            }
        }

        /// <summary>
        /// Eases each tab's visual scroll toward its target with t = 1 − exp(−15·dt), about 0.22
        /// per frame at 60 fps. It snaps when within 0.2, skips work for changes under 0.02, and
        /// tracks exactly while the tab is being dragged. Both tabs are updated even when hidden.
        /// </summary>
        private void UpdateSmoothVisualScroll()
        {
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);
            float smoothSpeed = 15f;
            float t = 1f - Mathf.Exp(-smoothSpeed * dt);

            if (WarehouseContent != null)
            {
                bool warehouseManual = _activeTab == TerminalTab.Warehouse && _isDraggingScroll;
                float target = warehouseManual ? _warehouseScrollY : Mathf.Lerp(_warehouseVisualScrollY, _warehouseScrollY, t);
                if (Mathf.Abs(_warehouseScrollY - target) < 0.2f) target = _warehouseScrollY;

                if (Mathf.Abs(target - _warehouseVisualScrollY) > 0.02f)
                {
                    _warehouseVisualScrollY = target;
                    ApplyScrollPosition(WarehouseContent, WarehouseScrollTrack, WarehouseScrollThumb, _warehouseVisualScrollY, _warehouseMaxScrollY, WarehouseViewportHeightPx);
                }
            }

            if (BlackMarketContent != null)
            {
                bool blackMarketManual = _activeTab == TerminalTab.BlackMarket && _isDraggingScroll;
                float target = blackMarketManual ? _blackMarketScrollY : Mathf.Lerp(_blackMarketVisualScrollY, _blackMarketScrollY, t);
                if (Mathf.Abs(_blackMarketScrollY - target) < 0.2f) target = _blackMarketScrollY;

                if (Mathf.Abs(target - _blackMarketVisualScrollY) > 0.02f)
                {
                    _blackMarketVisualScrollY = target;
                    ApplyScrollPosition(BlackMarketContent, BlackMarketScrollTrack, BlackMarketScrollThumb, _blackMarketVisualScrollY, _blackMarketMaxScrollY, BlackMarketViewportHeightPx);
                }
            }
        }

        /// <summary>
        /// Sends queued pointer and scroll state. It is skipped entirely while remote state is
        /// being applied. ResetPointerState passes allowPointer false because it sends its own
        /// pointer packet right after.
        /// </summary>
        private void FlushPendingUiSync(bool allowPointer = true)
        {
            if (_applyingRemoteUi)
            {
                return;
            }

            float now = Time.unscaledTime;

            // Pointer packets go out only once the 50 ms gap since the last one has passed, and
            // the send clears the pending flags.
            if (allowPointer && _pointerSyncDirty && (now >= _nextPointerSendTime || now >= _nextPointerHeartbeatTime))
            {
                bool reliable = _pointerSyncPendingReliable;
                _pointerSyncDirty = false;
                _pointerSyncPendingReliable = false;
                BroadcastUiState(UiSyncMask.Pointer, reliable);
            }

            UiSyncMask scrollMask = (_warehouseScrollDirty ? UiSyncMask.WarehouseScroll : UiSyncMask.None)
                | (_blackMarketScrollDirty ? UiSyncMask.BlackMarketScroll : UiSyncMask.None);
            if (scrollMask == UiSyncMask.None)
            {
                return;
            }

            // During a drag or coasting, scroll packets are spaced 65 ms apart. Once motion stops,
            // the final position is sent at once so peers settle on the exact end value.
            bool finalCatchUp = !_isDraggingScroll && Mathf.Abs(_scrollVelocity) < 1f;
            if (!finalCatchUp && now < _nextScrollSendTime)
            {
                return;
            }

            // Changes under 0.25 units from the last sent value are dropped and the dirty flag is
            // cleared, so sub-pixel easing produces no traffic.
            bool warehouseChanged = _warehouseScrollDirty && Mathf.Abs(_warehouseScrollY - _lastSentWarehouseScrollY) >= 0.25f;
            bool blackMarketChanged = _blackMarketScrollDirty && Mathf.Abs(_blackMarketScrollY - _lastSentBlackMarketScrollY) >= 0.25f;
            if (!warehouseChanged && !blackMarketChanged)
            {
                _warehouseScrollDirty = false;
                _blackMarketScrollDirty = false;
                return;
            }

            UiSyncMask actualMask = (warehouseChanged ? UiSyncMask.WarehouseScroll : UiSyncMask.None)
                | (blackMarketChanged ? UiSyncMask.BlackMarketScroll : UiSyncMask.None);
            _warehouseScrollDirty = false;
            _blackMarketScrollDirty = false;
            _lastSentWarehouseScrollY = _warehouseScrollY;
            _lastSentBlackMarketScrollY = _blackMarketScrollY;
            _nextScrollSendTime = now + 0.065f;
            BroadcastUiState(actualMask, reliable: true);
        }

        /// <summary>
        /// Drops every local pointer effect: cursor, hover, press, drag, and an inspector this
        /// client owns. Pending scroll is still flushed. Peers get one reliable packet only when
        /// something was actually showing, so calling this every frame while looking away sends
        /// nothing extra.
        /// </summary>
        private void ResetPointerState()
        {
            bool hadCursor = _localCursorActive || _hoveredButton != null;
            _localCursorActive = false;
            _localCursorX = 0f;
            _localCursorY = 0f;
            _pointerSyncDirty = false;
            _pointerSyncPendingReliable = false;
            if (AimDot != null && AimDot.gameObject.activeSelf)
            {
                AimDot.gameObject.SetActive(false);
            }
            if (_hoveredButton != null)
            {
                _hoveredButton.SetHovered(false);
                _hoveredButton = null;
            }

            bool hadInspect = false;
            if (_localOwnsInspect && _expInspectKind != ExpeditionInspectKind.None)
            {
                _localOwnsInspect = false;
                _expInspectKind = ExpeditionInspectKind.None;
                RefreshExpeditionInspector();
                hadInspect = true;
            }

            _pointerDownOnScreen = false;
            _pointerDownStartedInViewport = false;
            _isDraggingScroll = false;
            _pointerDownButton = null;

            FlushPendingUiSync(allowPointer: false);

            if (!_applyingRemoteUi && (hadCursor || hadInspect))
            {
                var mask = UiSyncMask.Pointer | (hadInspect ? UiSyncMask.Inspect : UiSyncMask.None);
                BroadcastUiState(mask, reliable: true);
            }
        }

        /// <summary>
        /// A new sync epoch discards all local transient state: leases, pending scroll values,
        /// motion, press, inspector ownership and hack-all arming, and it returns sort to Default.
        /// It neither redraws nor broadcasts. The tab and scroll values themselves are left as they
        /// are.
        /// </summary>
        private void HandleRemoteTerminalUiEpochReset()
        {
            _warehouseLocalScrollLeaseUntil = 0f;
            _blackMarketLocalScrollLeaseUntil = 0f;
            _warehouseScrollDirty = false;
            _blackMarketScrollDirty = false;
            _pendingRemoteWarehouseScrollY = null;
            _pendingRemoteBlackMarketScrollY = null;
            _scrollVelocity = 0f;
            _isDraggingScroll = false;
            _pointerDownOnScreen = false;
            _pointerDownStartedInViewport = false;
            _pointerDownButton = null;
            _localOwnsInspect = false;
            _warehouseSortMode = WarehouseSortMode.Default;
            _hackAllArmed = false;
            _hackAllArmExpiresAt = 0f;
            _localOwnsHackAllArm = false;
            _armedCandidateSignature = string.Empty;
        }

        /// <summary>
        /// Flags only the warehouse or black market scroll. Other tabs have nothing to sync, and
        /// remote-applied scrolls are never marked.
        /// </summary>
        private void MarkActiveScrollDirty()
        {
            if (_applyingRemoteUi)
            {
                return;
            }

            if (_activeTab == TerminalTab.Warehouse)
            {
                _warehouseScrollDirty = true;
            }
            else if (_activeTab == TerminalTab.BlackMarket)
            {
                _blackMarketScrollDirty = true;
            }
        }

        /// <summary>
        /// Every packet carries all UI fields. The mask tells receivers which ones to apply. Scroll
        /// bits mark those scroll values as sent. A pointer bit records the sent cursor and
        /// restarts the 50 ms spacing and the 1.5 s heartbeat.
        /// </summary>
        private void BroadcastUiState(UiSyncMask mask, bool reliable)
        {
            if (_applyingRemoteUi || mask == UiSyncMask.None)
            {
                return;
            }

            var sync = MarketSync.Instance;
            if (sync == null)
            {
                return;
            }

            if ((mask & UiSyncMask.WarehouseScroll) != 0)
            {
                _warehouseScrollDirty = false;
                _lastSentWarehouseScrollY = _warehouseScrollY;
            }

            if ((mask & UiSyncMask.BlackMarketScroll) != 0)
            {
                _blackMarketScrollDirty = false;
                _lastSentBlackMarketScrollY = _blackMarketScrollY;
            }

            int hoveredSyncId = _hoveredButton != null ? _hoveredButton.SyncId : -1;
            sync.SendTerminalUiAction(
                mask,
                (int)_activeTab,
                _warehouseScrollY,
                _blackMarketScrollY,
                _dismissedHackResultId ?? string.Empty,
                (int)_expInspectKind,
                (int)_expInspectNode,
                _expInspectStep,
                hoveredSyncId,
                _localCursorX,
                _localCursorY,
                _localCursorActive,
                reliable,
                (int)_warehouseSortMode,
                _hackAllArmed);

            if ((mask & UiSyncMask.Pointer) != 0)
            {
                _pointerSyncDirty = false;
                _pointerSyncPendingReliable = false;
                _lastSentCursorX = _localCursorX;
                _lastSentCursorY = _localCursorY;
                _lastSentCursorActive = _localCursorActive;
                _lastSentHoveredSyncId = hoveredSyncId;
                _nextPointerSendTime = Time.unscaledTime + 0.050f;
                _nextPointerHeartbeatTime = Time.unscaledTime + 1.5f;
            }
        }

        /// <summary>
        /// The this == null test uses Unity's check for a destroyed component, since the event can
        /// still fire after destruction. Deltas with no shared-field bits only move remote cursors.
        /// </summary>
        private void HandleRemoteTerminalUiDelta(UiSyncMask deltaMask)
        {
            if (!IsUiInitialized || this == null || !gameObject.activeInHierarchy || deltaMask == UiSyncMask.None)
            {
                return;
            }

            bool heavy = (deltaMask & MarketSync.SharedFieldsMask) != 0;
            if (!heavy)
            {
                // Pointer-only deltas just update the remote pointer visuals instead of
                // calling ApplyTerminalUiFromSync for every packet.
                UpdateRemotePointerVisuals();
                return;
            }

            ApplyTerminalUiFromSync(deltaMask);
        }

        /// <summary>
        /// Applies the masked fields of the shared UI snapshot. _applyingRemoteUi is saved and
        /// restored in finally, so nested calls keep the guard and an exception cannot leave it
        /// stuck. Changes that need a redraw are gathered so RefreshAll runs at most once.
        /// </summary>
        private void ApplyTerminalUiFromSync(UiSyncMask mask)
        {
            var sync = MarketSync.Instance;
            if (sync == null)
            {
                return;
            }

            TerminalUiSnapshot ui = sync.TerminalUi;
            int localActor = MarketSync.GetLocalActorNumber();
            bool previousApplying = _applyingRemoteUi;
            _applyingRemoteUi = true;
            try
            {
                bool refreshAll = false;

                if ((mask & UiSyncMask.Tab) != 0)
                {
                    // The tab index is clamped to 0..3, so a bad value falls to the nearest tab.
                    // Switching stops coasting and any press.
                    TerminalTab newTab = (TerminalTab)Mathf.Clamp(ui.ActiveTab, 0, 3);
                    if (_activeTab != newTab)
                    {
                        _activeTab = newTab;
                        _scrollVelocity = 0f;
                        _isDraggingScroll = false;
                        _pointerDownOnScreen = false;
                        refreshAll = true;
                    }
                    // Hack-all only exists on the Warehouse tab. Leaving it clears the arm locally
                    // and in the shared copy without broadcasting.
                    if (_activeTab != TerminalTab.Warehouse && _hackAllArmed)
                    {
                        _hackAllArmed = false;
                        _hackAllArmExpiresAt = 0f;
                        _localOwnsHackAllArm = false;
                        _armedCandidateSignature = string.Empty;
                        ui.HackAllArmed = false;
                        refreshAll = true;
                    }
                }

                if ((mask & UiSyncMask.WarehouseSort) != 0)
                {
                    // A remote sort change resets warehouse scroll to the top, unless the same
                    // packet also carries a warehouse scroll value, which is then applied below.
                    var newMode = (WarehouseSortMode)Mathf.Clamp(ui.WarehouseSortMode, 0, 3);
                    if (_warehouseSortMode != newMode)
                    {
                        _warehouseSortMode = newMode;
                        if ((mask & UiSyncMask.WarehouseScroll) == 0)
                        {
                            // Sorting changes item order. A remote peer cannot know where this client
                            // should have been scrolled after the local reorder, so reset deterministically.
                            _warehouseScrollY = 0f;
                            _warehouseVisualScrollY = 0f;
                            _scrollVelocity = 0f;
                            _lastSentWarehouseScrollY = 0f;
                            _warehouseScrollDirty = false;
                        }
                        refreshAll = true;
                    }
                    // A sort packet without an arm bit always disarms hack-all, because the sorted
                    // batch the arm referred to may have changed.
                    if (_hackAllArmed && (mask & UiSyncMask.HackAllArm) == 0)
                    {
                        _hackAllArmed = false;
                        _hackAllArmExpiresAt = 0f;
                        _localOwnsHackAllArm = false;
                        _armedCandidateSignature = string.Empty;
                        refreshAll = true;
                    }
                }

                if ((mask & UiSyncMask.WarehouseScroll) != 0)
                {
                    // Scroll from another actor is ignored while this client is dragging or
                    // coasting on the warehouse, inside its 0.45 s lease, or while MarketSync
                    // reports an unsent local scroll. This client's own echoes are always applied.
                    bool keepLocalLease = ui.LastUpdatedByActor != localActor && (
                        (_activeTab == TerminalTab.Warehouse && _isDraggingScroll)
                        || (_activeTab == TerminalTab.Warehouse && Mathf.Abs(_scrollVelocity) > 2f)
                        || Time.unscaledTime < _warehouseLocalScrollLeaseUntil
                        || sync.HasPendingLocalWarehouseScroll);
                    if (!keepLocalLease)
                    {
                        // When the remote value is more than 0.25 past the local max and local
                        // content cannot scroll yet, the value is held. Example: remote 300 with
                        // local max 0 sets scroll 0 now and keeps 300 pending. Once a refresh
                        // raises max to 500, scroll becomes 300.
                        _pendingRemoteWarehouseScrollY = (ui.WarehouseScrollY > _warehouseMaxScrollY + 0.25f && _warehouseMaxScrollY <= 1f)
                            ? ui.WarehouseScrollY
                            : (float?)null;
                        float newWarehouseScroll = Mathf.Clamp(ui.WarehouseScrollY, 0f, _warehouseMaxScrollY);
                        // Gaps of 0.25 or less are ignored. Only a value from another actor stops
                        // local coasting, so this client's own echo does not brake its inertia.
                        if (Mathf.Abs(_warehouseScrollY - newWarehouseScroll) > 0.25f)
                        {
                            _warehouseScrollY = newWarehouseScroll;
                            _lastSentWarehouseScrollY = newWarehouseScroll;
                            _warehouseScrollDirty = false;
                            if (ui.LastUpdatedByActor != localActor)
                            {
                                _scrollVelocity = 0f;
                            }
                            UpdateScrollButtonStates();
                        }
                        else
                        {
                            _lastSentWarehouseScrollY = newWarehouseScroll;
                            _warehouseScrollDirty = false;
                        }
                    }
                }

                if ((mask & UiSyncMask.BlackMarketScroll) != 0)
                {
                    // Same lease rules as the warehouse scroll, checked against the black market
                    // tab and lease.
                    bool keepLocalLease = ui.LastUpdatedByActor != localActor && (
                        (_activeTab == TerminalTab.BlackMarket && _isDraggingScroll)
                        || (_activeTab == TerminalTab.BlackMarket && Mathf.Abs(_scrollVelocity) > 2f)
                        || Time.unscaledTime < _blackMarketLocalScrollLeaseUntil
                        || sync.HasPendingLocalBlackMarketScroll);
                    if (!keepLocalLease)
                    {
                        _pendingRemoteBlackMarketScrollY = (ui.BlackMarketScrollY > _blackMarketMaxScrollY + 0.25f && _blackMarketMaxScrollY <= 1f)
                            ? ui.BlackMarketScrollY
                            : (float?)null;
                        float newBlackMarketScroll = Mathf.Clamp(ui.BlackMarketScrollY, 0f, _blackMarketMaxScrollY);
                        if (Mathf.Abs(_blackMarketScrollY - newBlackMarketScroll) > 0.25f)
                        {
                            _blackMarketScrollY = newBlackMarketScroll;
                            _lastSentBlackMarketScrollY = newBlackMarketScroll;
                            _blackMarketScrollDirty = false;
                            if (ui.LastUpdatedByActor != localActor)
                            {
                                _scrollVelocity = 0f;
                            }
                            UpdateScrollButtonStates();
                        }
                        else
                        {
                            _lastSentBlackMarketScrollY = newBlackMarketScroll;
                            _blackMarketScrollDirty = false;
                        }
                    }
                }

                // An empty dismiss id is ignored, so a packet cannot bring a dismissed result back
                // by clearing the id.
                if ((mask & UiSyncMask.DismissHack) != 0 && !string.IsNullOrEmpty(ui.DismissedHackResultId)
                    && _dismissedHackResultId != ui.DismissedHackResultId)
                {
                    _dismissedHackResultId = ui.DismissedHackResultId;
                    refreshAll = true;
                }

                if ((mask & UiSyncMask.Inspect) != 0)
                {
                    // Kind is clamped to 0..2 and step to 1..MaxEscalationLevel. Node is cast
                    // without a clamp. A remote change always takes inspector ownership away from
                    // this client.
                    var newKind = (ExpeditionInspectKind)Mathf.Clamp(ui.ExpInspectKind, 0, 2);
                    var newNode = (ExpeditionNodeType)ui.ExpInspectNode;
                    int newStep = Mathf.Clamp(ui.ExpInspectStep, 1, ExpeditionRules.MaxEscalationLevel);
                    bool inspectChanged = _expInspectKind != newKind || _expInspectNode != newNode || _expInspectStep != newStep;
                    if (inspectChanged)
                    {
                        _localOwnsInspect = false;
                        _expInspectKind = newKind;
                        _expInspectNode = newNode;
                        _expInspectStep = newStep;

                        // When a full refresh is already queued, it redraws the inspector itself,
                        // so the direct redraw is skipped.
                        if (!refreshAll)
                        {
                            RefreshExpeditionInspector();
                        }
                    }
                }

                if ((mask & UiSyncMask.HackAllArm) != 0)
                {
                    // A remote arm counts only while this client is on the Warehouse tab. The 4.5
                    // s window restarts from the moment of receipt, so each client times out on
                    // its own clock. A remote arm never makes this client the owner.
                    bool newArmed = ui.HackAllArmed && _activeTab == TerminalTab.Warehouse;
                    if (_hackAllArmed != newArmed)
                    {
                        _hackAllArmed = newArmed;
                        _hackAllArmExpiresAt = newArmed
                            ? Time.unscaledTime + HackAllArmDurationSeconds
                            : 0f;
                        if (!newArmed)
                        {
                            _localOwnsHackAllArm = false;
                            _armedCandidateSignature = string.Empty;
                        }
                        refreshAll = true;
                    }
                }

                if (refreshAll)
                {
                    RefreshAll();
                }

                // The All mask from Start also redraws remote cursors.
                if ((mask & UiSyncMask.Pointer) != 0 || mask == UiSyncMask.All)
                {
                    UpdateRemotePointerVisuals();
                }
            }
            finally
            {
                _applyingRemoteUi = previousApplying;
            }
        }

        /// <summary>
        /// Draws remote cursors from the shared pointer table. Entries for this client, inactive
        /// entries and entries older than 4 s are skipped. Hovered ids are gathered even for
        /// pointers without a free slot. Unused slots are hidden, and every registered button's
        /// remote-hover state is set from the gathered ids.
        /// </summary>
        private void UpdateRemotePointerVisuals()
        {
            var sync = MarketSync.Instance;
            if (sync == null) return;

            var ui = sync.TerminalUi;
            int localActor = MarketSync.GetLocalActorNumber();
            float now = Time.unscaledTime;
            var hoveredIds = new HashSet<int>();
            int slot = 0;
            const float staleSeconds = 4f;
            // A light per-frame spring glides between received cursor samples.
            float t = 1f - Mathf.Exp(-24f * Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f));

            foreach (var pointer in ui.RemotePointers.Values)
            {
                if (pointer.ActorNumber == localActor) continue;
                if (!pointer.CursorActive) continue;
                if (now - pointer.LastSeenUnscaledTime > staleSeconds) continue;

                if (pointer.HoveredButtonSyncId >= 0) hoveredIds.Add(pointer.HoveredButtonSyncId);

                if (slot >= RemotePointers.Count) continue;
                var refs = RemotePointers[slot++];

                bool shown = refs.Root.gameObject.activeSelf;
                if (!shown)
                {
                    refs.Root.gameObject.SetActive(true);
                    refs.LastMeasuredName = string.Empty;
                }

                // A slot that changes owner forgets its position and cached name, so it snaps to
                // the new player instead of gliding over from the previous one.
                if (refs.BoundActorNumber != pointer.ActorNumber)
                {
                    refs.BoundActorNumber = pointer.ActorNumber;
                    refs.HasDisplayPos = false;
                    refs.LastMeasuredName = string.Empty;
                }

                // A newly shown or rebound slot jumps straight to the received point. After that
                // it eases toward each new sample.
                if (!shown || !refs.HasDisplayPos)
                {
                    refs.DisplayX = pointer.CursorX;
                    refs.DisplayY = pointer.CursorY;
                    refs.HasDisplayPos = true;
                }
                else
                {
                    refs.DisplayX = Mathf.Lerp(refs.DisplayX, pointer.CursorX, t);
                    refs.DisplayY = Mathf.Lerp(refs.DisplayY, pointer.CursorY, t);
                }

                refs.Root.anchoredPosition3D = new Vector3(refs.DisplayX, refs.DisplayY, -15f);

                string safeName = SanitizeRemoteDisplayName(pointer.ActorName);
                if (string.IsNullOrEmpty(safeName)) safeName = "P" + pointer.ActorNumber;
                UpdateRemotePointerNameBadge(refs, safeName, pointer.ActorNumber);

                // Flip the badge to the other side near the right and top screen edges.
                if (refs.NameTagRoot != null && refs.NameTagRoot.gameObject.activeSelf)
                {
                    // Half-sizes of the screen canvas. Example: cursor x 400 with a 180-wide badge
                    // gives 400 + 4 + 180 = 584 > 548, so the badge moves to x -186, left of the
                    // cursor. A cursor y above 300 puts the badge below it at -24.
                    const float screenHalfWidth = 548f;
                    const float screenHalfHeight = 332f;
                    float badgeWidth = refs.NameTagRoot.sizeDelta.x;
                    float desiredBadgeX = refs.DisplayX + 4f + badgeWidth > screenHalfWidth
                        ? -6f - badgeWidth
                        : 15f;
                    float desiredBadgeY = refs.DisplayY + 32f > screenHalfHeight
                        ? -24f
                        : 16f;
                    refs.NameTagRoot.anchoredPosition3D = new Vector3(desiredBadgeX, desiredBadgeY, -1f);
                }
            }

            for (int i = slot; i < RemotePointers.Count; i++)
            {
                var refs = RemotePointers[i];
                refs.HasDisplayPos = false;
                refs.BoundActorNumber = 0;
                if (refs.Root.gameObject.activeSelf)
                {
                    refs.Root.gameObject.SetActive(false);
                }
            }

            foreach (var kvp in _buttonsBySyncId)
            {
                kvp.Value.SetRemoteHovered(hoveredIds.Contains(kvp.Key));
            }
        }

        /// <summary>
        /// Removes control characters, the zero-width and direction-override ranges U+200B–U+200F,
        /// U+202A–U+202E and U+2060–U+206F, and the byte-order mark, then trims. A name made only
        /// of these becomes empty, and callers then show "P" plus the actor number.
        /// </summary>
        private static string SanitizeRemoteDisplayName(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return string.Empty;

            var safe = new StringBuilder(rawName.Length);
            for (int i = 0; i < rawName.Length; i++)
            {
                char ch = rawName[i];
                if (char.IsControl(ch)) continue;
                if ((ch >= '\u200B' && ch <= '\u200F') || (ch >= '\u202A' && ch <= '\u202E')
                    || (ch >= '\u2060' && ch <= '\u206F') || ch == '\uFEFF') continue;
                safe.Append(ch);
            }

            return safe.ToString().Trim();
        }

        /// <summary>
        /// Lays out the name tag only when the name, the font or the tag's visibility has changed
        /// since the last layout. If the font renders no visible glyph for the name, it tries "P"
        /// plus the actor number. If that also shows nothing, the tag is hidden and the result
        /// cached so it is not measured again every frame.
        /// </summary>
        private static void UpdateRemotePointerNameBadge(RemotePointerRefs slot, string displayName, int actorNumber)
        {
            if (slot.NameText == null || slot.NameTagRoot == null) return;

            string safeName = SanitizeRemoteDisplayName(displayName);
            if (string.IsNullOrEmpty(safeName)) safeName = "P" + actorNumber;

            if (string.Equals(slot.LastMeasuredName, safeName, StringComparison.Ordinal)
                && ReferenceEquals(slot.LastMeasuredFont, slot.NameText.font)
                && slot.NameTagRoot.gameObject.activeSelf)
            {
                return;
            }

            // Measure at a generous size first so the name is not clipped while laying out.
            HubFontHelper.AttachFallbackFont(slot.NameText.font);
            // Rich text is off so that tags typed into a player name are shown as literal text
            // rather than applied.
            slot.NameText.richText = false;
            slot.NameText.overflowMode = TextOverflowModes.Overflow;
            // Measures inside a wide 380×32 box first, so the width read below is not cut short by
            // the previous, narrower badge.
            slot.NameTagRoot.sizeDelta = new Vector2(380f, 32f);
            slot.NameText.rectTransform.sizeDelta = new Vector2(364f, 32f);
            slot.NameTagRoot.gameObject.SetActive(true);
            slot.NameText.gameObject.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(slot.NameTagRoot);
            slot.NameText.text = safeName;
            slot.NameText.SetAllDirty();
            slot.NameText.ForceMeshUpdate(forceTextReparsing: true, ignoreActiveState: true);

            bool hasVisibleGlyph = HasAnyVisibleGlyph(slot.NameText);
            if (!hasVisibleGlyph)
            {
                string fallbackName = "P" + actorNumber;
                if (!string.Equals(safeName, fallbackName, StringComparison.Ordinal))
                {
                    slot.NameText.text = fallbackName;
                    slot.NameText.ForceMeshUpdate(forceTextReparsing: true, ignoreActiveState: true);
                    hasVisibleGlyph = HasAnyVisibleGlyph(slot.NameText);
                }
            }

            if (!hasVisibleGlyph)
            {
                slot.NameTagRoot.gameObject.SetActive(false);
                slot.LastMeasuredName = safeName;
                slot.LastMeasuredFont = slot.NameText.font;
                return;
            }

            // Example: a measured width of 100 gives a 124-wide badge with a 110-wide text area. A
            // measured width of 320 is clamped to a 300 badge, and because 320 > 284 the name is
            // cut with an ellipsis.
            float preferredWidth = slot.NameText.GetPreferredValues(slot.NameText.text, 364f, 32f).x;
            // Rendered/textInfo width catches shaper/fallback advances that can exceed the
            // single-line preferred width reported by TMP for certain layout nodes.
            float renderedWidth = ComputeMeasuredTextWidth(slot.NameText);
            float measuredWidth = Mathf.Max(preferredWidth, renderedWidth);
            float badgeWidth = Mathf.Clamp(measuredWidth + 24f, 52f, 300f);
            slot.NameTagRoot.sizeDelta = new Vector2(badgeWidth, 32f);
            slot.NameText.rectTransform.sizeDelta = new Vector2(badgeWidth - 14f, 32f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(slot.NameTagRoot);

            slot.NameText.overflowMode = measuredWidth > 284f ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            slot.NameText.SetAllDirty();
            slot.NameText.ForceMeshUpdate(forceTextReparsing: true, ignoreActiveState: true);

            slot.LastMeasuredName = safeName;
            slot.LastMeasuredFont = slot.NameText.font;
        }

        /// <summary>
        /// Returns the widest of the rendered width, the text bounds, and the span from the
        /// leftmost left edge or origin to the rightmost right edge or advance among visible and
        /// whitespace characters. With no characters it returns the first two only.
        /// </summary>
        private static float ComputeMeasuredTextWidth(TextMeshProUGUI tmp)
        {
            float width = Mathf.Max(tmp.renderedWidth, tmp.textBounds.size.x);
            TMP_TextInfo info = tmp.textInfo;
            if (info == null || info.characterCount <= 0)
            {
                return width;
            }

            // The loop is bounded by both counts, because the character info array can be longer
            // or shorter than the character count.
            int count = Math.Min(info.characterCount, info.characterInfo.Length);
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible && !char.IsWhiteSpace(c.character))
                {
                    continue;
                }

                if (c.bottomLeft.x < min) min = c.bottomLeft.x;
                if (c.origin < min) min = c.origin;
                if (c.topRight.x > max) max = c.topRight.x;
                if (c.xAdvance > max) max = c.xAdvance;
            }

            if (max > min && min < float.MaxValue)
            {
                width = Mathf.Max(width, max - min);
            }

            return width;
        }

        /// <summary>
        /// True when at least one character is visible, not whitespace and drawn at a scale above
        /// zero. Empty or missing text info counts as no glyph.
        /// </summary>
        private static bool HasAnyVisibleGlyph(TextMeshProUGUI tmp)
        {
            TMP_TextInfo info = tmp.textInfo;
            if (info == null || info.characterCount <= 0)
            {
                return false;
            }

            int count = Math.Min(info.characterCount, info.characterInfo.Length);
            for (int i = 0; i < count; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (c.isVisible && !char.IsWhiteSpace(c.character) && c.scale > 0f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for Market and Expeditions, and for the black market while it is locked. A
        /// null viewport turns off wheel and drag scrolling on that tab.
        /// </summary>
        private RectTransform GetActiveScrollViewport()
        {
            switch (_activeTab)
            {
                case TerminalTab.Warehouse:
                    return WarehouseViewport;
                case TerminalTab.BlackMarket:
                    return (MarketSync.Instance?.CurrentState.BlackMarketUnlocked ?? false) ? BlackMarketViewport : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Any tab other than Warehouse reads the black market value. On Market or Expeditions that
        /// value is only recorded as a start point and never applied.
        /// </summary>
        private float GetActiveScrollY()
        {
            return _activeTab == TerminalTab.Warehouse ? _warehouseScrollY : _blackMarketScrollY;
        }

        /// <summary>
        /// A local set clears any held remote value for the tab and opens a 0.45 s lease against
        /// incoming scroll packets. Remote-applied sets leave both alone. On tabs without scrolling
        /// only the button states refresh.
        /// </summary>
        private void SetActiveScrollY(float y, bool immediateVisual)
        {
            if (_activeTab == TerminalTab.Warehouse)
            {
                if (!_applyingRemoteUi)
                {
                    _pendingRemoteWarehouseScrollY = null;
                    _warehouseLocalScrollLeaseUntil = Time.unscaledTime + 0.45f;
                }
                _warehouseScrollY = Mathf.Clamp(y, 0f, _warehouseMaxScrollY);
                if (immediateVisual)
                {
                    _warehouseVisualScrollY = _warehouseScrollY;
                    ApplyScrollPosition(WarehouseContent, WarehouseScrollTrack, WarehouseScrollThumb, _warehouseVisualScrollY, _warehouseMaxScrollY, WarehouseViewportHeightPx);
                }
            }
            else if (_activeTab == TerminalTab.BlackMarket)
            {
                if (!_applyingRemoteUi)
                {
                    _pendingRemoteBlackMarketScrollY = null;
                    _blackMarketLocalScrollLeaseUntil = Time.unscaledTime + 0.45f;
                }
                _blackMarketScrollY = Mathf.Clamp(y, 0f, _blackMarketMaxScrollY);
                if (immediateVisual)
                {
                    _blackMarketVisualScrollY = _blackMarketScrollY;
                    ApplyScrollPosition(BlackMarketContent, BlackMarketScrollTrack, BlackMarketScrollThumb, _blackMarketVisualScrollY, _blackMarketMaxScrollY, BlackMarketViewportHeightPx);
                }
            }
            UpdateScrollButtonStates();
            MarkActiveScrollDirty();
        }

        private void AdjustActiveScroll(float deltaY)
        {
            SetActiveScrollY(GetActiveScrollY() + deltaY, immediateVisual: false);
        }

        /// <summary>
        /// Example: a raw value of 120 on Windows is 1 notch and gives -96, so wheel-up moves
        /// toward the top. A value of 1 elsewhere is also 1 notch. Notches are clamped to ±4, which
        /// is ±384 units per frame.
        /// </summary>
        private void ApplyWheelScrollDelta(float wheelY)
        {
            if (Mathf.Abs(wheelY) <= 0.01f)
            {
                return;
            }

            // Wheel input is normally reported in notches (±1); on Windows, or when the value
            // is large, it is treated as raw deltas of 120 per notch.
            bool windowsPlatform = Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WindowsEditor;
            float normalizedNotches = windowsPlatform || Mathf.Abs(wheelY) > 10f
                ? Mathf.Clamp(wheelY / 120f, -4f, 4f)
                : Mathf.Clamp(wheelY, -4f, 4f);
            float delta = -normalizedNotches * 96f;
            float previousScroll = GetActiveScrollY();
            _scrollVelocity = 0f;
            // The wheel cancels coasting. During a drag the drag start is shifted by the wheel's
            // actual movement, so the drag continues from the new position instead of snapping
            // back.
            AdjustActiveScroll(delta);

            if (_isDraggingScroll)
            {
                _dragStartScrollY += GetActiveScrollY() - previousScroll;
            }
        }

        /// <summary>
        /// Up is enabled more than 1 unit below the top, and down more than 1 unit above the
        /// bottom. Both tabs are updated whichever one is active.
        /// </summary>
        private void UpdateScrollButtonStates()
        {
            if (WarehouseScrollUpBtn != null) WarehouseScrollUpBtn.SetInteractable(_warehouseScrollY > 1f);
            if (WarehouseScrollDownBtn != null) WarehouseScrollDownBtn.SetInteractable(_warehouseScrollY < _warehouseMaxScrollY - 1f);
            if (BlackMarketScrollUpBtn != null) BlackMarketScrollUpBtn.SetInteractable(_blackMarketScrollY > 1f);
            if (BlackMarketScrollDownBtn != null) BlackMarketScrollDownBtn.SetInteractable(_blackMarketScrollY < _blackMarketMaxScrollY - 1f);
        }

        /// <summary>
        /// Content y equals scroll y. The thumb travels in the track height minus 4 and is hidden
        /// when max scroll is 1 or less. Example: viewport 410, max 410 and a 400 track give a
        /// travel of 396 and a 198 thumb. At scroll 205 the thumb top sits at 2 + 0.5·198 = 101
        /// down the track.
        /// </summary>
        private static void ApplyScrollPosition(RectTransform content, RectTransform track, RectTransform thumb, float scrollY, float maxScrollY, float viewportHeightPx)
        {
            if (content != null)
            {
                content.anchoredPosition3D = new Vector3(0f, scrollY, -1f);
            }
            if (track == null || thumb == null)
            {
                return;
            }

            float travelableTrackHeight = track.sizeDelta.y - 4f;
            if (maxScrollY <= 1f)
            {
                thumb.gameObject.SetActive(false);
                return;
            }

            thumb.gameObject.SetActive(true);
            float totalContentHeight = viewportHeightPx + maxScrollY;
            // The thumb is at least 38 tall so it stays grabbable to the eye on long lists, and
            // never taller than the travel height.
            float thumbH = Mathf.Clamp(travelableTrackHeight * (viewportHeightPx / totalContentHeight), 38f, travelableTrackHeight);
            float progress = scrollY / maxScrollY;
            float localThumbY = 2f + (progress * (travelableTrackHeight - thumbH));
            thumb.sizeDelta = new Vector2(16f, thumbH);
            thumb.anchoredPosition3D = new Vector3(2f, -localThumbY, -2f);
        }

        /// <summary>
        /// Assumes a top-left pivot, with x running 0..width and y running 0..-height in local
        /// space.
        /// </summary>
        private static bool IsPointInsideRect(RectTransform rt, Vector3 worldPoint)
        {
            Vector3 localPt = rt.InverseTransformPoint(worldPoint);
            return localPt.x >= 0f && localPt.x <= rt.sizeDelta.x && localPt.y <= 0f && localPt.y >= -rt.sizeDelta.y;
        }

        /// <summary>
        /// Every hover change, local or remote, moves the local highlight. Local changes also queue
        /// a reliable pointer packet so peers see the new target.
        /// </summary>
        private void SetHoveredButton(HubScreenButton next)
        {
            if (_hoveredButton == next) return;
            if (_hoveredButton != null) _hoveredButton.SetHovered(false);
            _hoveredButton = next;
            if (_hoveredButton != null) _hoveredButton.SetHovered(true);
            if (!_applyingRemoteUi)
            {
                _pointerSyncDirty = true;
                _pointerSyncPendingReliable = true;
            }
        }

        /// <summary>
        /// Pressing the current tab still goes through when an inspector is open, which closes it.
        /// Per-tab scroll is kept, coasting stops, and leaving the Warehouse disarms hack-all.
        /// Peers get the tab, the cleared inspector, the pointer and any disarm in one reliable
        /// packet.
        /// </summary>
        public void SwitchTab(TerminalTab tab)
        {
            if (_activeTab == tab && _expInspectKind == ExpeditionInspectKind.None)
            {
                return;
            }

            UiSyncMask leaveMask = UiSyncMask.None;
            if (tab != TerminalTab.Warehouse && _hackAllArmed)
            {
                _hackAllArmed = false;
                _hackAllArmExpiresAt = 0f;
                _localOwnsHackAllArm = false;
                _armedCandidateSignature = string.Empty;
                leaveMask = UiSyncMask.HackAllArm;
            }
            _activeTab = tab;
            _scrollVelocity = 0f;
            _expInspectKind = ExpeditionInspectKind.None;
            RefreshAll();

            if (!_applyingRemoteUi)
            {
                BroadcastUiState(UiSyncMask.Tab | UiSyncMask.Inspect | UiSyncMask.Pointer | leaveMask, reliable: true);
            }
        }

        /// <summary>
        /// Runs even when the mode is unchanged. It always disarms hack-all and jumps warehouse
        /// scroll to the top, because the item order may differ. It then sends the scroll, sort and
        /// pointer together so peers reset the same way.
        /// </summary>
        public void SwitchWarehouseSort(WarehouseSortMode mode)
        {
            UiSyncMask disarmMask = UiSyncMask.None;
            if (_hackAllArmed)
            {
                _hackAllArmed = false;
                _hackAllArmExpiresAt = 0f;
                _localOwnsHackAllArm = false;
                _armedCandidateSignature = string.Empty;
                disarmMask = UiSyncMask.HackAllArm;
            }
            _warehouseSortMode = mode;
            _warehouseScrollY = 0f;
            _warehouseVisualScrollY = 0f;
            _scrollVelocity = 0f;
            _lastSentWarehouseScrollY = 0f;
            _warehouseScrollDirty = false;
            RefreshAll();

            if (!_applyingRemoteUi)
            {
                BroadcastUiState(
                    UiSyncMask.WarehouseScroll | UiSyncMask.Pointer | UiSyncMask.WarehouseSort | disarmMask,
                    reliable: true);
            }
        }

        /// <summary>
        /// Does nothing when the current language has no font.
        /// </summary>
        public void ApplyFonts()
        {
            if (!IsUiInitialized) return;
            TMP_FontAsset activeFont = HubFontHelper.GetFontForCurrentLanguage();
            if (activeFont == null) return;
            foreach (TextMeshProUGUI tmp in AllTextElements)
            {
                if (tmp != null && tmp.font != activeFont) tmp.font = activeFont;
            }
        }

        /// <summary>
        /// Rebuilds the whole screen from the snapshot. Tab buttons get fresh callbacks and colours
        /// every time. Each tab refresher returns unless its tab is active, while the overlays and
        /// the overhead board are always updated. It does nothing before init or without a
        /// snapshot.
        /// </summary>
        public void RefreshAll()
        {
            if (!IsUiInitialized) return;
            var state = MarketSync.Instance?.CurrentState;
            if (state == null) return;

            bool isRu = ModLocalization.CurrentLanguage == ModLanguage.Russian;
            // Run currency is shown as thousands with a K suffix. Pending dollars are clamped at
            // zero and shown in gold only when positive.
            int cashK = SemiFunc.StatGetRunCurrency();
            int pendingK = Math.Max(0, state.PendingDollars);
            int stockValueDollars = MarketManager.Instance.GetTotalWarehouseSellValueDollars();

            HeaderTitleText.text = ModLocalization.Get("hub.title");
            HeaderCashText.text = pendingK > 0
                ? $"{ModLocalization.Get("header.cash")}: ${cashK}K <color=#FFD166>(+{MarketManager.FormatDollars(pendingK)})</color>"
                : $"{ModLocalization.Get("header.cash")}: ${cashK}K";
            HeaderStockText.text = $"{ModLocalization.Get("header.stock")}: {MarketManager.FormatDollars(stockValueDollars)} ({state.Warehouse.Count})";

            TabWarehouseLabel.text = $"{ModLocalization.Get("tab.warehouse")} ({state.Warehouse.Count})";
            TabMarketLabel.text = ModLocalization.Get("tab.market");

            string bmStatus = state.BlackMarketUnlocked ? ModLocalization.Get("tab.open_tag") : ModLocalization.Get("tab.locked_tag");
            TabBlackMarketLabel.text = ModLocalization.Get("tab.blackmarket") + " " + bmStatus;

            // The escalation level is clamped to 0..MaxEscalationLevel, and the "[+N]" tag appears
            // only above zero.
            int expeditionLevel = Mathf.Clamp(state.Expeditions?.EscalationLevel ?? 0, 0, ExpeditionRules.MaxEscalationLevel);
            TabExpeditionsLabel.text = expeditionLevel > 0
                ? $"{ModLocalization.Get("tab.expeditions")} [+{expeditionLevel}]"
                : ModLocalization.Get("tab.expeditions");

            TabWarehouseBtn.Configure(() => SwitchTab(TerminalTab.Warehouse), true, _activeTab == TerminalTab.Warehouse ? ColTabActive : ColTabInactive);
            TabMarketBtn.Configure(() => SwitchTab(TerminalTab.LiveMarket), true, _activeTab == TerminalTab.LiveMarket ? ColTabActive : ColTabInactive);
            // The active black market tab is amber when unlocked and the normal active colour when
            // locked.
            TabBlackMarketBtn.Configure(() => SwitchTab(TerminalTab.BlackMarket), true, _activeTab == TerminalTab.BlackMarket ? (state.BlackMarketUnlocked ? new Color(0.42f, 0.25f, 0.08f, 1f) : ColTabActive) : ColTabInactive);
            TabExpeditionsBtn.Configure(() => SwitchTab(TerminalTab.Expeditions), true, _activeTab == TerminalTab.Expeditions ? new Color(0.14f, 0.34f, 0.48f, 1f) : ColTabInactive);

            // Exactly one panel is active, and it matches _activeTab.
            WarehousePanel.SetActive(_activeTab == TerminalTab.Warehouse);
            MarketPanel.SetActive(_activeTab == TerminalTab.LiveMarket);
            BlackMarketPanel.SetActive(_activeTab == TerminalTab.BlackMarket);
            ExpeditionsPanel.SetActive(_activeTab == TerminalTab.Expeditions);

            RefreshWarehouseTab(state, cashK, stockValueDollars, isRu);
            RefreshMarketTab(state, isRu);
            RefreshBlackMarketTab(state, cashK, isRu);
            RefreshExpeditionsTab(state, cashK, isRu);
            RefreshHackOverlay();
            RefreshHackResultOverlay(state, isRu);
            RefreshOverheadBoard(state, isRu);

            // The footer hint is written in Russian or English here directly, not looked up in the
            // localization table, and ends with the build tag.
            FooterHintText.text = isRu
                ? "Тап [E/ЛКМ] | Скролл   <color=#5CCAE0>" + Plugin.BuildTag + "</color>"
                : "Tap [E/LMB] | Scroll   <color=#5CCAE0>" + Plugin.BuildTag + "</color>";

            // The footer always shows the first ticker entry, while the overhead board rotates
            // through the first five.
            if (state.Ticker.Count > 0)
            {
                var first = state.Ticker[0];
                FooterTickerText.text = "* " + (isRu ? first.MessageRu : first.MessageEn);
            }
            else
            {
                FooterTickerText.text = "* ...";
            }
        }

        /// <summary>
        /// Redraws the warehouse panel: bulk sell buttons, sort buttons, hack-all batch, scroll
        /// bounds and one card per item in the current sort order.
        /// </summary>
        private void RefreshWarehouseTab(HubSnapshot state, int cashK, int stockValueDollars, bool isRu)
        {
            if (_activeTab != TerminalTab.Warehouse) return;

            var sortedWarehouse = MarketManager.Instance.GetSortedWarehouseItems(_warehouseSortMode);
            bool hackInProgress = !string.IsNullOrEmpty(state.ActiveHackItemId);

            int sellAllDollars = MarketManager.Instance.GetSellAllPayoutDollars();
            SellAllLabel.text = ModLocalization.Get("action.sell_all_bulk") + $" (+{MarketManager.FormatDollars(sellAllDollars)})";
            // Both bulk sell buttons are disabled while a hack is running and when there is
            // nothing to pay out. Clicks only send a request to the master.
            SellAllBtn.Configure(() => MarketSync.Instance.SendToMaster(MarketNetOp.RequestSellAll, ""), sellAllDollars > 0 && !hackInProgress);

            var (profitCount, profitTotalDollars) = MarketManager.Instance.GetSellProfitablePayoutInfo();
            SellProfitLabel.text = profitCount > 0
                ? $"{ModLocalization.Get("action.sell_profitable")} ({profitCount}) +{MarketManager.FormatDollars(profitTotalDollars)}"
                : ModLocalization.Get("action.sell_profitable") + " (0)";
            SellProfitBtn.Configure(() => MarketSync.Instance.SendToMaster(MarketNetOp.RequestSellProfitable, ""), profitCount > 0 && !hackInProgress, ColSellNormal);

            int pendingK = Math.Max(0, state.PendingDollars);
            WarehouseScrollInfoText.text = $"<color=#FFD166>{MarketManager.FormatDollars(pendingK)}/$1K</color> | {sortedWarehouse.Count}";
            WarehouseScrollUpLabel.text = "▲";
            WarehouseScrollDownLabel.text = "▼";
            // The arrow buttons step 178 units, close to the 180-unit card row height.
            WarehouseScrollUpBtn.Configure(() => AdjustActiveScroll(-178f), _warehouseScrollY > 1f);
            WarehouseScrollDownBtn.Configure(() => AdjustActiveScroll(178f), _warehouseScrollY < _warehouseMaxScrollY - 1f);

            int hackableCount = sortedWarehouse.Count(x => x.IsHackable && x.HackStatus == HackStatus.Unhacked);
            SortDefaultLabel.text = ModLocalization.Get("sort.default");
            SortCoeffLabel.text = ModLocalization.Get("sort.coeff");
            SortPriceLabel.text = ModLocalization.Get("sort.price");
            SortHackLabel.text = $"{ModLocalization.Get("sort.hackable")} ({hackableCount})";
            SortDefaultBtn.Configure(() => SwitchWarehouseSort(WarehouseSortMode.Default), true, _warehouseSortMode == WarehouseSortMode.Default ? ColTabActive : ColTabInactive);
            SortCoeffBtn.Configure(() => SwitchWarehouseSort(WarehouseSortMode.CoeffDesc), true, _warehouseSortMode == WarehouseSortMode.CoeffDesc ? ColTabActive : ColTabInactive);
            SortPriceBtn.Configure(() => SwitchWarehouseSort(WarehouseSortMode.PriceDesc), true, _warehouseSortMode == WarehouseSortMode.PriceDesc ? ColTabActive : ColTabInactive);
            SortHackBtn.Configure(() => SwitchWarehouseSort(WarehouseSortMode.HackableFirst), true, _warehouseSortMode == WarehouseSortMode.HackableFirst ? ColTabActive : ColTabInactive);

            // Greedy batch in sort order. Every unhacked, hackable item that is not a sealed
            // crypto case is taken if the cash still left covers it, and costlier items are
            // skipped while the scan continues. Example: cash 10K with costs 6, 5 and 3 takes 6,
            // skips 5 (4 left), takes 3, for 2 items costing 9K.
            var batchHackableIds = new List<string>();
            int cumulativeBatchCostK = 0;
            foreach (var candidate in sortedWarehouse)
            {
                if (candidate.IsSealedCryptoCase || !candidate.IsHackable || candidate.HackStatus != HackStatus.Unhacked) continue;
                int itemCostK = MarketManager.Instance.GetHackCostK(candidate);
                if (cashK - cumulativeBatchCostK >= itemCostK)
                {
                    cumulativeBatchCostK += itemCostK;
                    batchHackableIds.Add(candidate.Id);
                }
            }

            // The signature changes when a hack starts or stops, when the chosen ids change or
            // when the total cost changes. An armed button whose signature no longer matches is
            // disarmed. An arm that came in remotely has no signature yet, so it adopts the
            // current one on its first refresh.
            string signature = string.Concat(
                hackInProgress ? "1" : "0", "|",
                string.Join(",", batchHackableIds), "|",
                cumulativeBatchCostK);
            if (_hackAllArmed)
            {
                if (hackInProgress || batchHackableIds.Count == 0
                    || (!string.IsNullOrEmpty(_armedCandidateSignature) && _armedCandidateSignature != signature))
                {
                    DisarmHackAll(broadcastIfOwned: true);
                }
                else if (string.IsNullOrEmpty(_armedCandidateSignature))
                {
                    _armedCandidateSignature = signature;
                }
            }

            bool canHackAll = !hackInProgress && batchHackableIds.Count > 0;
            if (_hackAllArmed && canHackAll)
            {
                HackAllLabel.text = $"{ModLocalization.Get("action.hack_all_confirm")} ({batchHackableIds.Count}): -${cumulativeBatchCostK}K";
            }
            else
            {
                HackAllLabel.text = batchHackableIds.Count > 0
                    ? $"{ModLocalization.Get("action.hack_all")} ({batchHackableIds.Count}): -${cumulativeBatchCostK}K"
                    : ModLocalization.Get("action.hack_all") + " (0)";
            }
            // The ids are captured when the label is drawn, so the confirm click sends exactly the
            // batch shown on the button.
            string capturedBatchPayload = string.Join(",", batchHackableIds);
            string capturedSig = signature;

            // The first click arms, redraws the confirm label and broadcasts the arm. The second
            // click disarms, broadcasts, sends RequestHackAll with the comma-separated ids and
            // redraws. The guard re-checks the captured canHackAll in case a stale callback fires.
            HackAllBtn.Configure(() => {
                if (!canHackAll) return;
                if (!_hackAllArmed)
                {
                    _hackAllArmed = true;
                    _hackAllArmExpiresAt = Time.unscaledTime + HackAllArmDurationSeconds;
                    _localOwnsHackAllArm = true;
                    _armedCandidateSignature = capturedSig;
                    RefreshAll();
                    BroadcastUiState(UiSyncMask.Pointer | UiSyncMask.HackAllArm, reliable: true);
                }
                else
                {
                    _hackAllArmed = false;
                    _hackAllArmExpiresAt = 0f;
                    _localOwnsHackAllArm = false;
                    _armedCandidateSignature = string.Empty;
                    BroadcastUiState(UiSyncMask.Pointer | UiSyncMask.HackAllArm, reliable: true);
                    MarketSync.Instance.SendToMaster(MarketNetOp.RequestHackAll, capturedBatchPayload);
                    RefreshAll();
                }
            }, canHackAll, (_hackAllArmed && canHackAll)
                ? new Color(0.72f, 0.22f, 0.08f, 1f)
                : ColHackNormal);

            WarehouseEmptyText.text = ModLocalization.Get("warehouse.empty");
            WarehouseEmptyText.gameObject.SetActive(sortedWarehouse.Count == 0);

            // Grow the card pool on demand
            while (WarehouseCards.Count < sortedWarehouse.Count)
            {
                // New cards are built under the content rect with their pool index. ApplyFonts is
                // called next so they use the current language's font.
                WarehouseCards.Add(ShopTerminalBuilder.CreateWarehouseCard(this, WarehouseContent, WarehouseCards.Count));
            }

            ApplyFonts();

            // Cards sit in two columns 530 apart, in rows 180 tall. Example: 5 items make 3 rows,
            // so the content is 548 tall and max scroll is 548 − 410 = 138. Fewer items keep the
            // viewport height and max scroll 0.
            int rowCount = Mathf.CeilToInt(sortedWarehouse.Count / 2f);
            float totalContentHeight = Mathf.Max(WarehouseViewportHeightPx, rowCount * 180f + 8f);
            WarehouseContent.sizeDelta = new Vector2(1054f, totalContentHeight);
            _warehouseMaxScrollY = Mathf.Max(0f, totalContentHeight - WarehouseViewportHeightPx);

            // Apply a remote scroll value that arrived before the content was tall enough to hold it.
            if (_pendingRemoteWarehouseScrollY.HasValue && _warehouseMaxScrollY > 1f)
            {
                _warehouseScrollY = Mathf.Clamp(_pendingRemoteWarehouseScrollY.Value, 0f, _warehouseMaxScrollY);
                _lastSentWarehouseScrollY = _warehouseScrollY;
                _pendingRemoteWarehouseScrollY = null;
            }
            // The target and visual scroll are clamped again because the list may have shrunk
            // below the old position.
            _warehouseScrollY = Mathf.Clamp(_warehouseScrollY, 0f, _warehouseMaxScrollY);
            _warehouseVisualScrollY = Mathf.Clamp(_warehouseVisualScrollY, 0f, _warehouseMaxScrollY);
            ApplyScrollPosition(WarehouseContent, WarehouseScrollTrack, WarehouseScrollThumb, _warehouseVisualScrollY, _warehouseMaxScrollY, WarehouseViewportHeightPx);
            UpdateScrollButtonStates();

            for (int i = 0; i < WarehouseCards.Count; i++)
            {
                var refs = WarehouseCards[i];
                if (i >= sortedWarehouse.Count)
                {
                    refs.Root.gameObject.SetActive(false);
                    refs.BoundPrefabKey = string.Empty;
                    continue;
                }

                refs.Root.gameObject.SetActive(true);
                int col = i % 2;
                int row = i / 2;
                refs.Root.anchoredPosition3D = new Vector3(4f + col * 530f, -(4f + row * 180f), -1f);

                var itemData = sortedWarehouse[i];
                refs.BoundPrefabKey = itemData.PrefabKey;
                // Uses an icon only if the provider already has one for the key. Otherwise the
                // fallback sprite shows until hydration loads the real icon.
                Sprite resolvedIcon = ItemIconProvider.HasValuableIcon(itemData.PrefabKey)
                    ? ItemIconProvider.GetOrCreateValuableIcon(itemData.PrefabKey)
                    : null;
                refs.IconImage.sprite = resolvedIcon ?? ShopTerminalBuilder.GetFallbackIconSprite();

                // The bar is 110 wide at full condition. Condition at or above 80% is green, at or
                // above 45% yellow, and anything lower red, judged on the rounded percent.
                float healthRatio = itemData.ConditionRatio;
                int healthPercent = Mathf.RoundToInt(healthRatio * 100f);
                Color wearColor = healthPercent >= 80 ? new Color(0.3f, 0.94f, 0.54f, 1f) : healthPercent >= 45 ? new Color(1f, 0.8f, 0.3f, 1f) : new Color(1f, 0.38f, 0.38f, 1f);
                refs.ConditionFill.sizeDelta = new Vector2(110f * healthRatio, 16f);
                refs.ConditionFillImage.color = wearColor;

                string nameStr = isRu ? itemData.DisplayNameRu : itemData.DisplayNameEn;
                string catStr = MarketManager.GetCategoryName(itemData.Category, ModLocalization.CurrentLanguage);
                bool isLocked = itemData.IsSellLocked;
                // A case counts as sealed crypto for display only when it is not sell-locked.
                // Locked cases take the locked styling instead. A bad colour hex falls back to
                // cyan.
                bool isSealedCrypto = itemData.IsSealedCryptoCase && !itemData.IsSellLocked;
                string cryptoRgb = !string.IsNullOrEmpty(itemData.CryptoColorHex) ? itemData.CryptoColorHex : "#66E6FF";
                Color cryptoColor = ColorUtility.TryParseHtmlString(cryptoRgb, out Color parsedColor) ? parsedColor : new Color(0.4f, 0.9f, 1f, 1f);
                // A sealed case title shows the coloured amount and the item name up to its first
                // parenthesis.
                refs.TitleText.text = isSealedCrypto && !string.IsNullOrEmpty(itemData.CryptoAmountLabel)
                    ? $"<color={cryptoRgb}><b>{itemData.CryptoAmountLabel}</b></color> | {nameStr.Split('(')[0].Trim()}"
                    : nameStr;
                float multiplier = MarketManager.Instance.GetEffectiveMultiplier(itemData);
                // Multiplier colours: 1.15 and up bright green, 1.0 and up green, 0.85 and down
                // red, anything between tan. The arrow is up at 1.0 and above, down at 0.85 and
                // below, and a square between.
                string mColor = multiplier >= 1.15f ? "#55FF99" : multiplier >= 1.0f ? "#99EE99" : multiplier <= 0.85f ? "#FF6B6B" : "#E8D8A8";
                string modTxt = multiplier >= 1.0f ? "▲" : multiplier <= 0.85f ? "▼" : "■";

                // For opened cases, success and jackpot read as crypto opened. Other items show
                // the hack multiplier to one decimal. Unhacked items show a status only when
                // locked or hackable.
                string statusLine = itemData.HackStatus switch
                {
                    HackStatus.Dud => "<color=#FF6B6B>" + ModLocalization.Get("status.dud") + "</color>",
                    HackStatus.Success => isSealedCrypto ? "<color=" + cryptoRgb + ">" + ModLocalization.Get("status.crypto_opened") + "</color>" : $"<color=#66F0FF>{ModLocalization.Get("status.success")}{itemData.HackValueMultiplier:F1}</color>",
                    HackStatus.Jackpot => isSealedCrypto ? "<color=" + cryptoRgb + ">" + ModLocalization.Get("status.crypto_opened") + "</color>" : $"<color=#FFCC33>{ModLocalization.Get("status.jackpot")}{itemData.HackValueMultiplier:F1}</color>",
                    HackStatus.CryptoOpened => "<color=" + cryptoRgb + ">" + ModLocalization.Get("status.crypto_opened") + "</color>",
                    _ => isLocked ? "<color=#FFAA44>" + ModLocalization.Get("status.sealed_crypto") + "</color>" : (itemData.IsHackable ? "<color=#99AABB>" + ModLocalization.Get("status.unhacked") + "</color>" : string.Empty)
                };

                // Locked cards hide the multiplier and condition. Sealed crypto shows the
                // condition only. Others show category, multiplier and condition, adding the
                // status line when there is one.
                refs.MetaText.text = isLocked
                    ? $"<color=#82A8BA>[{catStr}]</color> | <color=#66E6FF>{(isRu ? "ЗАКРЫТ" : "LOCKED")}</color>\n{statusLine}"
                    : isSealedCrypto
                        ? $"<color=#82A8BA>[{(isRu ? "Крипто" : "Crypto")}]</color> | {healthPercent}%\n{statusLine}"
                        : string.IsNullOrEmpty(statusLine)
                            ? $"<color=#82A8BA>[{catStr}]</color>\n<color={mColor}>x{multiplier:F2} {modTxt}</color> | {healthPercent}%"
                            : $"<color=#82A8BA>[{catStr}]</color> | {healthPercent}%\n<color={mColor}>x{multiplier:F2} {modTxt}</color> | {statusLine}";

                int currentSellDollars = MarketManager.Instance.GetSellPriceDollars(itemData);
                string dollarPriceStr = MarketManager.FormatDollars(currentSellDollars);
                // A locked price is shown as ???, and a zero price is red $0. In that case the
                // button below reads scrap instead of sell.
                refs.PriceText.text = isLocked ? "<color=#FFAA44>???</color>" : (currentSellDollars > 0 ? $"<color=#55FF99>{dollarPriceStr}</color>" : "<color=#FF6B6B>$0</color>");
                refs.AccentBar.color = isLocked ? new Color(0.95f, 0.58f, 0.16f, 1f)
                    : (isSealedCrypto ? cryptoColor
                    : (itemData.HackStatus == HackStatus.Jackpot ? new Color(1f, 0.82f, 0.25f, 1f)
                    : (multiplier >= 1.15f ? new Color(0.28f, 0.9f, 0.56f, 1f)
                    : (multiplier >= 1.0f ? new Color(0.36f, 0.78f, 0.52f, 0.95f)
                    : (multiplier <= 0.85f ? new Color(0.86f, 0.3f, 0.3f, 0.92f)
                    : new Color(0.18f, 0.62f, 0.76f, 0.85f))))));

                string capturedId = itemData.Id;
                
                bool hackable = itemData.IsHackable && itemData.HackStatus == HackStatus.Unhacked;
                var sellRt = refs.SellButton.GetComponent<RectTransform>();
                var sellCol = refs.SellButton.GetComponent<BoxCollider>();
                // When a hack button is shown, the sell button is narrowed to 174 to make room.
                // The collider is resized to match, with its centre half a width right and half a
                // height down because the rect's pivot is top-left.
                if (hackable)
                {
                    sellRt.sizeDelta = new Vector2(174f, 48f);
                    sellCol.size = new Vector3(174f, 48f, 10f);
                    sellCol.center = new Vector3(87f, -24f, 0f);
                }
                else
                {
                    sellRt.sizeDelta = new Vector2(360f, 48f);
                    sellCol.size = new Vector3(360f, 48f, 10f);
                    sellCol.center = new Vector3(180f, -24f, 0f);
                }

                // A locked item gets a disabled no-op sell button.
                if (isLocked)
                {
                    refs.SellLabel.text = ModLocalization.Get("action.sell_locked");
                    refs.SellButton.Configure(() => { }, false, ColScrapNormal);
                }
                else
                {
                    refs.SellLabel.text = currentSellDollars > 0 ? ModLocalization.Get("action.sell") + " " + dollarPriceStr : ModLocalization.Get("action.scrap");
                    refs.SellButton.Configure(() => MarketSync.Instance.SendToMaster(MarketNetOp.RequestSellItem, capturedId), !hackInProgress, currentSellDollars > 0 ? ColSellNormal : ColScrapNormal);
                }

                refs.HackButton.gameObject.SetActive(hackable);
                if (hackable)
                {
                    int hackCostK = MarketManager.Instance.GetHackCostK(itemData);
                    refs.HackLabel.text = $"{ModLocalization.GetActionLabel(itemData.HackKind)} (-${hackCostK}K)";
                    // The hack button is enabled only while no hack is running and cash covers
                    // this item's cost.
                    refs.HackButton.Configure(() => MarketSync.Instance.SendToMaster(MarketNetOp.RequestHackItem, capturedId), !hackInProgress && cashK >= hackCostK, ColHackNormal);
                }
            }
        }

        /// <summary>
        /// The in-progress overlay is shown only on the Warehouse tab. Its title is reset here, and
        /// UpdateHackAnimation replaces it with step text on the following frames.
        /// </summary>
        private void RefreshHackOverlay()
        {
            string activeId = MarketSync.Instance?.CurrentState.ActiveHackItemId;
            bool inProgress = !string.IsNullOrEmpty(activeId) && _activeTab == TerminalTab.Warehouse;
            HackOverlay.SetActive(inProgress);
            if (!inProgress) return;

            HackOverlayTitle.text = ModLocalization.Get("hacking.progress");
            var activeItem = MarketSync.Instance.CurrentState.Warehouse.FirstOrDefault(x => x.Id == activeId);
            bool isRu = ModLocalization.CurrentLanguage == ModLanguage.Russian;
            HackOverlayItemText.text = activeItem != null
                ? (isRu ? activeItem.DisplayNameRu : activeItem.DisplayNameEn)
                : "...";
        }

        /// <summary>
        /// The result overlay is shown on the Warehouse tab once a result exists, no hack is
        /// running and the result has not been dismissed here or by a peer. The sound plays once
        /// per result id: a dud tone for dud or crypto-opened outcomes, a success tone otherwise.
        /// </summary>
        private void RefreshHackResultOverlay(HubSnapshot state, bool isRu)
        {
            var res = state.LastHackResult;
            bool isActiveView = res != null
                && string.IsNullOrEmpty(state.ActiveHackItemId)
                && res.ResultId != _dismissedHackResultId
                && _activeTab == TerminalTab.Warehouse;
            HackResultOverlay.SetActive(isActiveView);
            if (!isActiveView || res == null) return;

            if (_lastPlayedResultId != res.ResultId)
            {
                _lastPlayedResultId = res.ResultId;
                var clip = (res.Outcome == HackStatus.Dud || res.Outcome == HackStatus.CryptoOpened) ? _dudClip : _successClip;
                if (clip != null)
                {
                    AudioSource.PlayClipAtPoint(clip, transform.position, 0.45f);
                }
            }

            var (titleKey, titleColor) = res.Outcome switch
            {
                HackStatus.Dud => ("result.dud", new Color(0.95f, 0.3f, 0.3f, 1f)),
                HackStatus.CryptoOpened => ("result.crypto_low", new Color(1.0f, 0.56f, 0.22f, 1f)),
                HackStatus.Success => ("result.success", new Color(0.28f, 0.92f, 1f, 1f)),
                HackStatus.Jackpot => ("result.jackpot", new Color(0.32f, 1f, 0.56f, 1f)),
                HackStatus.AccessKeyBurned => ("result.key", new Color(1f, 0.78f, 0.22f, 1f)),
                _ => ("result.dud", Color.white)
            };

            // Batch results always use the batch title. Crypto unlocks take their colour from the
            // result's hex when it parses.
            string localizedTitleKey = titleKey;
            if (res.ActionKind == HackKind.BatchHack)
            {
                localizedTitleKey = "result.batch";
            }
            Color resultColor = titleColor;
            if (res.ActionKind == HackKind.CryptoUnlock
                && !string.IsNullOrEmpty(res.CryptoColorHex)
                && ColorUtility.TryParseHtmlString(res.CryptoColorHex, out Color hexResultColor))
            {
                resultColor = hexResultColor;
            }

            HackResultAccentBar.color = resultColor;
            string hexColorStr = ColorUtility.ToHtmlStringRGB(resultColor);
            HackResultTitleText.text = "<color=#" + hexColorStr + ">" + ModLocalization.Get(localizedTitleKey) + "</color>";

            string localizedItemName = isRu ? res.ItemNameRu : res.ItemNameEn;
            // Dollar fields win when present. Otherwise the K fields are scaled by 1000. Example:
            // OldPriceDollars 0 with OldPriceK 12 gives $12000. The new price uses dollars
            // whenever either dollar field is set.
            int oldDollars = res.OldPriceDollars > 0 ? res.OldPriceDollars : res.OldPriceK * 1000;
            int newDollars = res.NewPriceDollars > 0 || res.OldPriceDollars > 0 ? res.NewPriceDollars : res.NewPriceK * 1000;
            string oldStr = MarketManager.FormatDollars(oldDollars);
            string newStr = MarketManager.FormatDollars(newDollars);

            if (res.ActionKind == HackKind.BatchHack)
            {
                string batchNewColor = newDollars >= oldDollars ? "#55FF99" : "#FF6B6B";
                HackResultItemPriceText.text = localizedItemName + "   |   " + oldStr + " -> <color=" + batchNewColor + ">" + newStr + "</color>";
            }
            else if (res.Outcome == HackStatus.AccessKeyBurned)
            {
                string keyStatus = isRu ? "ПРЕДМЕТ РАЗОБРАН -> ВЫКУП ОТКРЫТ" : "ITEM DISMANTLED -> BUYBACK OPEN";
                HackResultItemPriceText.text = localizedItemName + "   |   <color=#FFCC33>" + keyStatus + "</color>";
            }
            else if (res.Outcome == HackStatus.Dud)
            {
                HackResultItemPriceText.text = localizedItemName + "   |   " + oldStr + " -> <color=#FF5555>$0</color>";
            }
            else if (res.ActionKind == HackKind.CryptoUnlock)
            {
                string cColor = !string.IsNullOrEmpty(res.CryptoColorHex) ? res.CryptoColorHex : "#" + hexColorStr;
                string cAmount = !string.IsNullOrEmpty(res.CryptoAmountLabel) ? res.CryptoAmountLabel : localizedItemName;
                // A crypto unlock is shown as a fixed 30K outlay against the coin value. The value
                // is green at or above 30000 dollars and red below.
                string nColor = newDollars >= 30000 ? "#55FF99" : "#FF6B6B";
                HackResultItemPriceText.text = "<color=" + cColor + "><b>" + cAmount + "</b></color>   |   -$30K -> <color=" + nColor + ">" + newStr + "</color>";
            }
            else
            {
                HackResultItemPriceText.text = $"{localizedItemName}   |   {oldStr} -> <color=#55FF99>{newStr} (x{res.Multiplier:F1})</color>";
            }

            HackResultStoryText.text = isRu ? res.MessageRu : res.MessageEn;

            HackResultOkLabel.text = ModLocalization.Get("action.ok");
            string capturedResultId = res.ResultId;
            // OK records the dismissed id, hides the overlay at once and broadcasts the dismissal
            // so every peer's overlay closes too.
            HackResultOkBtn.Configure(() => {
                _dismissedHackResultId = capturedResultId;
                HackResultOverlay.SetActive(false);
                BroadcastUiState(UiSyncMask.DismissHack | UiSyncMask.Pointer, reliable: true);
            }, true, new Color(0.12f, 0.38f, 0.48f, 1f));
        }

        /// <summary>
        /// Splits progress into thirds: below 0.33 is step 1, below 0.67 step 2, then step 3. Each
        /// hack kind has its own wording, and unknown kinds use a generic set.
        /// </summary>
        private static string GetProcessingStepText(HackKind kind, float pct, bool isRu)
        {
            return kind switch
            {
                HackKind.Hack => pct < 0.33f ? (isRu ? "1/3 ПОДКЛЮЧЕНИЕ К ЧИПУ..." : "1/3 BYPASSING ENCRYPTION...") :
                                 pct < 0.67f ? (isRu ? "2/3 СКАНИРОВАНИЕ ПАМЯТИ..." : "2/3 READING DATA SECTORS...") :
                                               (isRu ? "3/3 ИЗВЛЕЧЕНИЕ ФАЙЛОВ..." : "3/3 EXTRACTING PAYLOAD..."),
                HackKind.Dismantle => pct < 0.33f ? (isRu ? "1/3 СНЯТИЕ КОЖУХА..." : "1/3 REMOVING CASING...") :
                                      pct < 0.67f ? (isRu ? "2/3 ПРОВЕРКА УЗЛОВ..." : "2/3 CHECKING INTERNAL NODES...") :
                                                    (isRu ? "3/3 СОРТИРОВКА ДЕТАЛЕЙ..." : "3/3 SORTING COMPONENTS..."),
                HackKind.Inspect => pct < 0.33f ? (isRu ? "1/3 ОСМОТР КОРПУСА..." : "1/3 EXAMINING CASING...") :
                                    pct < 0.67f ? (isRu ? "2/3 ПОИСК ТАЙНИКА..." : "2/3 PROBING COMPARTMENTS...") :
                                                  (isRu ? "3/3 ОЦЕНКА ПОДЛИННОСТИ..." : "3/3 VERIFYING AUTHENTICITY..."),
                HackKind.Decode => pct < 0.33f ? (isRu ? "1/3 СКАНИРОВАНИЕ РУН..." : "1/3 SCANNING RUNES...") :
                                   pct < 0.67f ? (isRu ? "2/3 РЕЗОНАНС МАНЫ..." : "2/3 ALIGNING RESONANCE...") :
                                                 (isRu ? "3/3 РАСШИФРОВКА ЯДРА..." : "3/3 DECODING CORE..."),
                HackKind.Appraise => pct < 0.33f ? (isRu ? "1/3 СПЕКТРАЛЬНЫЙ АНАЛИЗ..." : "1/3 SPECTRAL SCAN...") :
                                     pct < 0.67f ? (isRu ? "2/3 ПРОВЕРКА ПРОБЫ..." : "2/3 CHECKING PURITY...") :
                                                   (isRu ? "3/3 ВЫНЕСЕНИЕ ВЕРДИКТА..." : "3/3 FINAL APPRAISAL..."),
                HackKind.CryptoUnlock => pct < 0.33f ? (isRu ? "1/3 СРЕЗ ЦЕПЕЙ И ЗАМКА..." : "1/3 CUTTING CHAINS & LOCK...") :
                                         pct < 0.67f ? (isRu ? "2/3 БРУТФОРС СИД-ФРАЗЫ..." : "2/3 DECRYPTING WALLET SEED...") :
                                                       (isRu ? "3/3 ПРОВЕРКА БАЛАНСА КОШЕЛЬКА..." : "3/3 READING COIN BALANCE..."),
                _ => pct < 0.33f ? (isRu ? "1/3 ВСКРЫТИЕ ЗАМКА..." : "1/3 BREAKING SEAL...") :
                     pct < 0.67f ? (isRu ? "2/3 ПРОСМОТР СОДЕРЖИМОГО..." : "2/3 INSPECTING CONTENTS...") :
                                   (isRu ? "3/3 ФИКСАЦИЯ НАХОДКИ..." : "3/3 LOGGING FIND...")
            };
        }

        /// <summary>
        /// Category multiplier = max(configured minimum, base + drift). Example: base 1.1 and drift
        /// 0.05 give 1.15, which shows "+15%", green because it is ≥ 1.12, an up arrow because it
        /// is ≥ 1.05, the neutral background because it is &lt; 1.18, and status NORMAL unless
        /// there were 3 or more recent sales.
        /// </summary>
        private void RefreshMarketTab(HubSnapshot state, bool isRu)
        {
            if (_activeTab != TerminalTab.LiveMarket) return;
            MarketCategoriesHeader.text = ModLocalization.Get("market.categories");
            MarketFeedHeader.text = ModLocalization.Get("market.feed");

            foreach (CategoryCardRefs card in CategoryCards)
            {
                card.NameText.text = MarketManager.GetCategoryName(card.Category, ModLocalization.CurrentLanguage);

                if (state.CategoryDemands.TryGetValue(card.Category, out var demand))
                {
                    // Categories missing from the demand table keep whatever text and colour they
                    // last had.
                    float totalMult = Mathf.Max(Plugin.Instance.MinimumMarketMultiplier.Value, demand.BaseMultiplier + demand.HubDrift);
                    int pct = Mathf.RoundToInt((totalMult - 1f) * 100f);
                    string multColor = totalMult >= 1.12f ? "#55FF99" : totalMult <= 0.85f ? "#FF6B6B" : "#E0E6ED";
                    string mod = totalMult >= 1.05f ? "▲" : totalMult <= 0.85f ? "▼" : "■";
                    card.MultiplierText.text = $"<color={multColor}>x{totalMult:F2} ({pct:+#;-#;0}%) {mod}</color>";
                    card.Background.color = totalMult >= 1.18f ? new Color(0.08f, 0.24f, 0.16f, 0.95f) : totalMult <= 0.82f ? new Color(0.24f, 0.09f, 0.1f, 0.95f) : new Color(0.09f, 0.14f, 0.2f, 0.95f);

                    if (demand.RecentSalesCount >= 3)
                        card.StatusText.text = $"<color=#FF8866>{ModLocalization.Get("market.saturated")} ({demand.RecentSalesCount})</color>";
                    else if (totalMult >= 1.2f)
                        card.StatusText.text = "<color=#55FF99>" + ModLocalization.Get("market.hot") + "</color>";
                    else if (totalMult <= 0.8f)
                        card.StatusText.text = "<color=#FF6B6B>" + ModLocalization.Get("market.cold") + "</color>";
                    else
                        card.StatusText.text = "<color=#8FA6B5>NORMAL</color>";
                }
            }

            // The feed lists up to the first five ticker entries, each with its marker coloured
            // green for a rise, red for a fall and cyan for no change.
            var lines = state.Ticker.Take(5).Select(t =>
            {
                string msg = isRu ? t.MessageRu : t.MessageEn;
                string clr = t.DeltaPercent > 0 ? "#55FF99" : t.DeltaPercent < 0 ? "#FF7777" : "#66F0FF";
                return $"<color={clr}>></color> {msg}";
            });
            MarketFeedText.text = string.Join("\n", lines);
        }

        /// <summary>
        /// Locked state shows only the unlock button, which is enabled when cash covers the
        /// configured cost. Unlocked state lays out offers the same way as the warehouse, with
        /// 178-unit rows, and each buy button is enabled when cash covers its price.
        /// </summary>
        private void RefreshBlackMarketTab(HubSnapshot state, int cashK, bool isRu)
        {
            if (_activeTab != TerminalTab.BlackMarket) return;
            bool bmUnlocked = state.BlackMarketUnlocked;
            BlackMarketLockedRoot.SetActive(!bmUnlocked);
            BlackMarketCatalogRoot.SetActive(bmUnlocked);

            if (!bmUnlocked)
            {
                int unlockCost = Plugin.Instance.BlackMarketUnlockCostK.Value;
                BlackMarketLockedTitle.text = ModLocalization.Get("blackmarket.locked_title");
                BlackMarketLockedHint.text = ModLocalization.Get("blackmarket.locked_hint");
                BlackMarketUnlockLabel.text = $"{ModLocalization.Get("action.unlock")} (-${unlockCost}K)";
                BlackMarketUnlockBtn.Configure(() => MarketSync.Instance.SendToMaster(MarketNetOp.RequestUnlockBlackMarket, ""), cashK >= unlockCost, new Color(0.45f, 0.27f, 0.07f, 1f));
                return;
            }

            var offers = BlackMarketService.GetOffers();
            BlackMarketHintText.text = ModLocalization.Get("blackmarket.catalog_hint");
            BlackMarketScrollUpLabel.text = "▲";
            BlackMarketScrollDownLabel.text = "▼";
            BlackMarketScrollUpBtn.Configure(() => AdjustActiveScroll(-168f), _blackMarketScrollY > 1f);
            BlackMarketScrollDownBtn.Configure(() => AdjustActiveScroll(168f), _blackMarketScrollY < _blackMarketMaxScrollY - 1f);

            // Grow the card pool on demand
            while (BlackMarketCards.Count < offers.Count)
            {
                BlackMarketCards.Add(ShopTerminalBuilder.CreateBlackMarketCard(this, BlackMarketContent, BlackMarketCards.Count));
            }

            ApplyFonts();

            // Example: 3 offers make 2 rows, giving 364 content height, so height stays at 450 and
            // max scroll is 0.
            int rowCount = Mathf.CeilToInt(offers.Count / 2f);
            float totalContentHeight = Mathf.Max(BlackMarketViewportHeightPx, rowCount * 178f + 8f);
            BlackMarketContent.sizeDelta = new Vector2(1054f, totalContentHeight);
            _blackMarketMaxScrollY = Mathf.Max(0f, totalContentHeight - BlackMarketViewportHeightPx);
            // Same deferred remote scroll as the warehouse tab, applied once the content is tall
            // enough to scroll.
            if (_pendingRemoteBlackMarketScrollY.HasValue && _blackMarketMaxScrollY > 1f)
            {
                _blackMarketScrollY = Mathf.Clamp(_pendingRemoteBlackMarketScrollY.Value, 0f, _blackMarketMaxScrollY);
                _lastSentBlackMarketScrollY = _blackMarketScrollY;
                _pendingRemoteBlackMarketScrollY = null;
            }
            _blackMarketScrollY = Mathf.Clamp(_blackMarketScrollY, 0f, _blackMarketMaxScrollY);
            _blackMarketVisualScrollY = Mathf.Clamp(_blackMarketVisualScrollY, 0f, _blackMarketMaxScrollY);
            ApplyScrollPosition(BlackMarketContent, BlackMarketScrollTrack, BlackMarketScrollThumb, _blackMarketVisualScrollY, _blackMarketMaxScrollY, BlackMarketViewportHeightPx);
            UpdateScrollButtonStates();

            for (int i = 0; i < BlackMarketCards.Count; i++)
            {
                var refs = BlackMarketCards[i];
                if (i >= offers.Count)
                {
                    refs.Root.gameObject.SetActive(false);
                    refs.BoundItem = null;
                    continue;
                }

                refs.Root.gameObject.SetActive(true);
                int col = i % 2;
                int row = i / 2;
                refs.Root.anchoredPosition3D = new Vector3(4f + col * 530f, -(4f + row * 178f), -1f);

                var offer = offers[i];
                refs.BoundItem = offer.Item;

                // Uses only an already cached icon here. Missing icons are loaded later by the
                // per-frame hydration.
                refs.IconImage.sprite = ItemIconProvider.TryGetCachedShopItemIcon(offer.ItemAssetName, out var sp) ? sp : ShopTerminalBuilder.GetFallbackIconSprite();
                string disp = isRu ? offer.DisplayNameRu : offer.DisplayNameEn;
                string cat = isRu ? offer.CategoryTagRu : offer.CategoryTagEn;

                // Owned count is the larger of the game's purchase statistics and the purchases
                // saved in the snapshot, so either source alone is enough.
                int purchasedCount = StatsManager.instance?.itemsPurchased.GetValueOrDefault(offer.ItemAssetName, 0) ?? 0;
                int persisted = state.BlackMarketPurchases.GetValueOrDefault(offer.ItemAssetName, 0);
                int ownCount = Math.Max(purchasedCount, persisted);

                refs.TitleText.text = $"<color=#FFCC33>[{cat}]</color>\n{disp}";
                refs.OwnedText.text = $"{ModLocalization.Get("blackmarket.owned")}: {ownCount} | x{offer.Markup:F1}";
                refs.PriceText.text = $"<color=#FFAA44>${offer.PriceK}K</color>";
                string capturedKey = offer.ItemAssetName;
                refs.BuyLabel.text = $"{ModLocalization.Get("action.buy")} ${offer.PriceK}K";
                refs.BuyButton.Configure(() => MarketSync.Instance.SendToMaster(MarketNetOp.RequestBuyBlackMarketItem, capturedKey), cashK >= offer.PriceK, new Color(0.4f, 0.23f, 0.07f, 1f));
            }
        }

        /// <summary>
        /// Draws the expeditions blueprint, the two next-run nodes, the escalation track and the
        /// inspector. A missing expedition state is treated as a default one.
        /// </summary>
        private void RefreshExpeditionsTab(HubSnapshot state, int cashK, bool isRu)
        {
            if (_activeTab != TerminalTab.Expeditions) return;

            var exp = state.Expeditions ?? new ExpeditionState();
            ExpBlueprintTitleText.text = ModLocalization.Get("exp.blueprint_title");

            int nextExt = ExpeditionRules.GetNextRunTier(exp, ExpeditionNodeType.Extractions);
            int nextMon = ExpeditionRules.GetNextRunTier(exp, ExpeditionNodeType.Monsters);
            int extraModules = ExpeditionRules.GetExtraModuleCount(exp);
            int completedLoops = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            int vanillaLimitVis = ExpeditionRules.GetVanillaTotalExtractions(completedLoops);
            int totalSimulated = ExpeditionRules.GetEffectiveTotalExtractions(exp, completedLoops);
            // Example: a vanilla 3 raised to 4 by upgrades reads "3->4/5 EXT". Without a raise it
            // reads "3/5 EXT".
            string quotaStr = totalSimulated > vanillaLimitVis
                ? (isRu ? $"{vanillaLimitVis}->{totalSimulated}/5 ЭКСТР." : $"{vanillaLimitVis}->{totalSimulated}/5 EXT")
                : (isRu ? $"{vanillaLimitVis}/5 ЭКСТР." : $"{vanillaLimitVis}/5 EXT");

            ExpBlueprintTagText.text = $"+{extraModules} {(isRu ? "КОМН." : "RMS")}  |  {quotaStr}";
            if (ExpIsometricRoomImage != null)
            {
                ExpIsometricRoomImage.sprite = IsometricBlueprintArt.GetOrCreateSprite(nextExt, nextMon);
            }

            ConfigureSchematicNode(ExpExtractionsNode, ExpeditionNodeType.Extractions, exp, cashK, isRu,
                new Color(0.06f, 0.30f, 0.22f, 0.14f), new Color(0.1f, 0.36f, 0.24f, 0.22f));
            ConfigureSchematicNode(ExpMonstersNode, ExpeditionNodeType.Monsters, exp, cashK, isRu,
                new Color(0.36f, 0.11f, 0.08f, 0.14f), new Color(0.42f, 0.16f, 0.1f, 0.22f));

            int escalationLevel = Mathf.Clamp(exp.EscalationLevel, 0, ExpeditionRules.MaxEscalationLevel);
            ExpEscalationHeaderText.text = ModLocalization.Get("exp.escalation_title");
            int hpBonusPct = Mathf.RoundToInt((ExpeditionRules.GetEnemyHpMultiplier(exp) - 1f) * 100f);
            int speedBonusPct = Mathf.RoundToInt((ExpeditionRules.GetEnemySpeedMultiplier(exp) - 1f) * 100f);
            int valueBonusPct = Mathf.RoundToInt((ExpeditionRules.GetLootValueMultiplier(exp) - 1f) * 100f);
            ExpEscalationStatsText.text = isRu
                ? $"УР.{escalationLevel}/6  |  HP +{hpBonusPct}%  СКР +{speedBonusPct}%  ЛУТ +{valueBonusPct}%"
                : $"LV.{escalationLevel}/6  |  HP +{hpBonusPct}%  SPD +{speedBonusPct}%  LOOT +{valueBonusPct}%";

            // Level 1 or below shows an empty fill. Each later level adds 179.2, so level 6 fills
            // 896.
            float escalationFillWidth = escalationLevel <= 1 ? 0f : (escalationLevel - 1) * 179.2f;
            ExpEscalationFill.sizeDelta = new Vector2(escalationFillWidth, 10f);

            foreach (var stepWidget in EscalationSteps)
            {
                int step = stepWidget.Step;
                // Steps up to the current level are active. Only the very next step can be bought,
                // and only when cash covers its cost. Higher steps show their price greyed.
                bool isActiveStep = step <= escalationLevel;
                bool isNextPurchase = step == escalationLevel + 1;
                int costK = ExpeditionRules.GetEscalationStepCostK(step);
                bool canBuy = isNextPurchase && cashK >= costK;

                int bonusVal = ExpeditionRules.GetEscalationLootValueBonusPercent(step);
                stepWidget.TitleText.text = $"LV.{step}";

                // A throwaway state at this step's level is used to read the speed bonus that step
                // would give.
                var tempState = new ExpeditionState { EscalationLevel = step };
                int speedPct = Mathf.RoundToInt((ExpeditionRules.GetEnemySpeedMultiplier(tempState) - 1f) * 100f);
                stepWidget.BonusText.text = isRu
                    ? $"ЛУТ +{bonusVal}%\nСКР +{speedPct}%"
                    : $"LOOT +{bonusVal}%\nSPD +{speedPct}%";

                if (isActiveStep)
                {
                    stepWidget.AccentBar.color = new Color(0.32f, 0.96f, 0.56f, 1f);
                    stepWidget.CostText.text = isRu ? "<color=#55FF99>АКТИВНО</color>" : "<color=#55FF99>ACTIVE</color>";
                }
                else if (isNextPurchase)
                {
                    stepWidget.AccentBar.color = new Color(1f, 0.72f, 0.22f, 1f);
                    string costColor = canBuy ? "#FFCC44" : "#FF6B6B";
                    stepWidget.CostText.text = $"<color={costColor}>${costK}K</color>";
                }
                else
                {
                    stepWidget.AccentBar.color = new Color(0.32f, 0.40f, 0.48f, 0.75f);
                    stepWidget.CostText.text = $"<color=#7B8E9C>${costK}K [..]</color>";
                }

                var frameCol = new Color(0.24f, 0.16f, 0.08f, 1f);
                var uiCol = isActiveStep ? new Color(0.08f, 0.24f, 0.15f, 0.96f)
                    : isNextPurchase ? new Color(0.18f, 0.12f, 0.1f, 0.88f)
                    : new Color(0.09f, 0.12f, 0.16f, 0.72f);

                int capturedStep = step;
                // Clicking sends the step number to the master. Hovering takes inspector ownership
                // and broadcasts it. Un-hover clears it only if this client still owns an
                // inspector showing this same step.
                stepWidget.Button.Configure(
                    () => MarketSync.Instance.SendToMaster(MarketNetOp.RequestBuyEscalationStep, capturedStep.ToString()),
                    canBuy, frameCol, uiCol,
                    onHover: (hovered) => {
                        if (hovered) {
                            _localOwnsInspect = true;
                            _expInspectKind = ExpeditionInspectKind.EscalationStep;
                            _expInspectStep = capturedStep;
                            RefreshExpeditionInspector();
                            BroadcastUiState(UiSyncMask.Inspect | UiSyncMask.Pointer, reliable: true);
                        } else if (_localOwnsInspect && _expInspectKind == ExpeditionInspectKind.EscalationStep && _expInspectStep == capturedStep) {
                            _localOwnsInspect = false;
                            _expInspectKind = ExpeditionInspectKind.None;
                            RefreshExpeditionInspector();
                            BroadcastUiState(UiSyncMask.Inspect | UiSyncMask.Pointer, reliable: true);
                        }
                    });
            }

            RefreshExpeditionInspector();
        }

        /// <summary>
        /// A node is locked only for extractions when the level allows no extraction tier. It is
        /// maxed when the next-run tier has reached the allowed maximum. A maxed node has no cost,
        /// and the button is enabled only when not maxed and cash covers the cost.
        /// </summary>
        private void ConfigureSchematicNode(ExpeditionNodeRefs refs, ExpeditionNodeType node, ExpeditionState exp, int cashK, bool isRu, Color normalColor, Color maxedColor)
        {
            int nextRunTier = ExpeditionRules.GetNextRunTier(exp, node);
            int completedLoops = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            int baseQuotaVis = ExpeditionRules.GetVanillaTotalExtractions(completedLoops);
            int maxTier = node == ExpeditionNodeType.Extractions
                ? ExpeditionRules.GetMaxAllowedExtractionTier(completedLoops)
                : ExpeditionRules.MaxNextRunTier;

            bool isLocked = node == ExpeditionNodeType.Extractions && maxTier <= 0;
            bool isMaxed = nextRunTier >= maxTier;
            int nextCostK = isMaxed ? 0 : ExpeditionRules.GetNextRunUpgradeCostK(node, nextRunTier);
            bool canBuy = !isMaxed && cashK >= nextCostK;

            string titleKey = node == ExpeditionNodeType.Extractions ? "exp.node.extractions" : "exp.node.monsters";
            refs.TitleText.text = ModLocalization.Get(titleKey);

            if (node == ExpeditionNodeType.Extractions)
            {
                if (isLocked)
                {
                    refs.TierText.text = "5/5 [MAX]";
                }
                else if (maxTier == 1)
                {
                    string t0 = nextRunTier >= 1 ? "*" : "-";
                    refs.TierText.text = $"LV.{nextRunTier}/1 [{t0}]";
                }
                else
                {
                    string t0 = nextRunTier >= 1 ? "*" : "-";
                    string t1 = nextRunTier >= 2 ? "*" : "-";
                    refs.TierText.text = $"LV.{nextRunTier}/2 [{t0}][{t1}]";
                }
            }
            else
            {
                string t0 = nextRunTier >= 1 ? "*" : "-";
                string t1 = nextRunTier >= 2 ? "*" : "-";
                refs.TierText.text = $"LV.{nextRunTier}/2 [{t0}][{t1}]";
            }

            // Projected extraction counts never exceed MaxTotalExtractions.
            int extPlus1 = Math.Min(ExpeditionRules.MaxTotalExtractions, baseQuotaVis + 1);
            int extPlus2 = Math.Min(ExpeditionRules.MaxTotalExtractions, baseQuotaVis + 2);

            refs.SummaryText.text = node switch
            {
                ExpeditionNodeType.Extractions when isLocked => isRu ? "На уровне уже макс. 5/5" : "Already at 5/5 cap",
                ExpeditionNodeType.Extractions => nextRunTier switch
                {
                    0 => isRu ? $"База: {baseQuotaVis}/5 вых. и лут" : $"Base: {baseQuotaVis}/5 ext. & loot",
                    1 => isRu ? $"Вых: {baseQuotaVis}->{extPlus1} | +4 комн | +35% лута" : $"Ext: {baseQuotaVis}->{extPlus1} | +4 rms | +35% loot",
                    _ => isRu ? $"Вых: {baseQuotaVis}->{extPlus2} | +8 комн | +70% лута" : $"Ext: {baseQuotaVis}->{extPlus2} | +8 rms | +70% loot",
                },
                ExpeditionNodeType.Monsters => nextRunTier switch
                {
                    0 => isRu ? "Станд. цены и враги" : "Vanilla loot & foes",
                    1 => isRu ? $"Цены +{ExpeditionRules.GetMonsterLootValueBonusPercent(1)}% | +1 враг" : $"Val +{ExpeditionRules.GetMonsterLootValueBonusPercent(1)}% | +1 foe",
                    _ => isRu ? $"Цены +{ExpeditionRules.GetMonsterLootValueBonusPercent(2)}% | +2 врага" : $"Val +{ExpeditionRules.GetMonsterLootValueBonusPercent(2)}% | +2 foes",
                },
                _ => ""
            };

            if (isLocked)
            {
                refs.CostText.text = isRu ? "<color=#8FA6B5>ЛИМИТ (5/5 ЭКСТР.)</color>" : "<color=#8FA6B5>BLOCKED (5/5 MAX)</color>";
            }
            else
            {
                if (isMaxed)
                {
                    string maxedTextRu = node == ExpeditionNodeType.Extractions && maxTier < 2 ? "МАКС 5/5 (1 ЗАБЕГ)" : "МАКС (НА 1 ЗАБЕГ)";
                    string maxedTextEn = node == ExpeditionNodeType.Extractions && maxTier < 2 ? "MAX 5/5 (NEXT RUN)" : "MAXED (NEXT RUN)";
                    refs.CostText.text = "<color=#55FF99>" + (isRu ? maxedTextRu : maxedTextEn) + "</color>";
                }
                else
                {
                    string costColor = canBuy ? "#FFCC44" : "#FF6B6B";
                    refs.CostText.text = $"<color={costColor}>{(isRu ? "УЛУЧШ." : "BUY")} -${nextCostK}K</color>";
                }
            }

            Color uiCol = isLocked ? new Color(0.11f, 0.14f, 0.18f, 0.42f) : isMaxed ? maxedColor : new Color(0.08f, 0.11f, 0.15f, 0.18f);
            // The upgrade request payload is "node:tier", with the node as its integer value and
            // the tier the one after the current next-run tier.
            int nextTier = nextRunTier + 1;
            refs.Button.Configure(
                () => MarketSync.Instance.SendToMaster(MarketNetOp.RequestUpgradeExpeditionNode, $"{(int)node}:{nextTier}"),
                canBuy, normalColor, uiCol,
                onHover: (hovered) => {
                    if (hovered) {
                        _localOwnsInspect = true;
                        _expInspectKind = ExpeditionInspectKind.NextRunNode;
                        _expInspectNode = node;
                        RefreshExpeditionInspector();
                        BroadcastUiState(UiSyncMask.Inspect | UiSyncMask.Pointer, reliable: true);
                    } else if (_localOwnsInspect && _expInspectKind == ExpeditionInspectKind.NextRunNode && _expInspectNode == node) {
                        _localOwnsInspect = false;
                        _expInspectKind = ExpeditionInspectKind.None;
                        RefreshExpeditionInspector();
                        BroadcastUiState(UiSyncMask.Inspect | UiSyncMask.Pointer, reliable: true);
                    }
                });
        }

        /// <summary>
        /// Does nothing unless the Expeditions tab is active. The summary shows the combined
        /// current bonuses. Then the body shows either the hovered node, the hovered escalation
        /// step or the default prompt.
        /// </summary>
        private void RefreshExpeditionInspector()
        {
            var state = MarketSync.Instance?.CurrentState;
            if (state == null || _activeTab != TerminalTab.Expeditions) return;

            var exp = state.Expeditions ?? new ExpeditionState();
            bool isRu = ModLocalization.CurrentLanguage == ModLanguage.Russian;
            int cashK = SemiFunc.StatGetRunCurrency();

            int valPct = Mathf.RoundToInt((ExpeditionRules.GetLootValueMultiplier(exp) - 1f) * 100f);
            // Quota impact is estimated as 35% of the value bonus. For example, +40% value shows a
            // quota of ~+14%.
            int valQ = Mathf.RoundToInt(valPct * 0.35f);
            int cntPct = Mathf.RoundToInt((ExpeditionRules.GetLootCountMultiplier(exp) - 1f) * 100f);
            int hpPct = Mathf.RoundToInt((ExpeditionRules.GetEnemyHpMultiplier(exp) - 1f) * 100f);
            int spdPct = Mathf.RoundToInt((ExpeditionRules.GetEnemySpeedMultiplier(exp) - 1f) * 100f);
            int crtPct = Mathf.RoundToInt(ExpeditionRules.GetCosmeticChanceBonusPercent(exp));

            string activeSummaryRu = $"ИТОГ: Цены +{valPct}% (квота ~+{valQ}%) | Лут +{cntPct}%\n" +
                                     $"Враги: HP +{hpPct}% | Скр +{spdPct}% | Скины +{crtPct}%";
            string activeSummaryEn = $"ACTIVE: Values +{valPct}% (quota ~+{valQ}%) | Count +{cntPct}%\n" +
                                     $"Foes: HP +{hpPct}% | Spd +{spdPct}% | Boxes +{crtPct}%";
            ExpSummaryText.text = isRu ? activeSummaryRu : activeSummaryEn;

            if (_expInspectKind == ExpeditionInspectKind.NextRunNode)
            {
                PopulateNodeInspector(exp, _expInspectNode, cashK, isRu);
                return;
            }

            if (_expInspectKind == ExpeditionInspectKind.EscalationStep)
            {
                PopulateEscalationInspector(exp, _expInspectStep, cashK, isRu);
                return;
            }

            ExpInspectorAccent.color = new Color(0.26f, 0.86f, 1f, 1f);
            ExpInspectTitleText.text = isRu ? "ИНСПЕКТОР ЭКСПЕДИЦИИ" : "EXPEDITION INSPECTOR";
            ExpInspectCostText.text = isRu ? "Наведите на любой узел или шаг..." : "Aim at any node or progression step...";
            ExpInspectBodyText.text = ModLocalization.Get("exp.hover_default");
        }

        /// <summary>
        /// Shows the tier the next purchase would reach. When maxed it shows the current tier
        /// against the cap. The cost line reports blocked, maxed, affordable or short of cash, and
        /// for a blocked extraction node the body explains the cap.
        /// </summary>
        private void PopulateNodeInspector(ExpeditionState exp, ExpeditionNodeType node, int cashK, bool isRu)
        {
            int currentTier = ExpeditionRules.GetNextRunTier(exp, node);
            int completedLoops = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            int baseQuotaVis = ExpeditionRules.GetVanillaTotalExtractions(completedLoops);
            int maxTier = node == ExpeditionNodeType.Extractions
                ? ExpeditionRules.GetMaxAllowedExtractionTier(completedLoops)
                : ExpeditionRules.MaxNextRunTier;

            bool isLocked = node == ExpeditionNodeType.Extractions && maxTier <= 0;
            bool isMaxed = currentTier >= maxTier;
            // Example: tier 1 of a max 2 targets tier 2. A maxed node targets max(current, max),
            // so the body text describes the tier that is actually active.
            int displayTargetTier = isMaxed ? Math.Max(currentTier, maxTier) : currentTier + 1;
            int nextCostK = isMaxed ? 0 : ExpeditionRules.GetNextRunUpgradeCostK(node, currentTier);

            string titleKey;
            Color inspAccent;
            if (node == ExpeditionNodeType.Extractions)
            {
                inspAccent = new Color(0.32f, 0.96f, 0.58f, 1f);
                titleKey = "exp.node.extractions";
            }
            else
            {
                inspAccent = new Color(1f, 0.50f, 0.28f, 1f);
                titleKey = "exp.node.monsters";
            }

            ExpInspectorAccent.color = inspAccent;
            string localizedNodeTitle = ModLocalization.Get(titleKey);
            ExpInspectTitleText.text = isLocked ? localizedNodeTitle + "  [5/5]"
                : isMaxed ? $"{localizedNodeTitle}  [LV.{currentTier}/{maxTier}]"
                : $"{localizedNodeTitle}  [LV.{currentTier} -> {displayTargetTier}]";

            if (isLocked)
            {
                ExpInspectCostText.text = isRu ? "<color=#8FA6B5>ПОКУПКА ЗАБЛОКИРОВАНА: УЖЕ 5/5 ЭКСТРАКЦИЙ</color>" : "<color=#8FA6B5>PURCHASE BLOCKED: ALREADY 5/5 EXTRACTIONS</color>";
            }
            else if (isMaxed)
            {
                ExpInspectCostText.text = isRu ? "<color=#55FF99>АКТИВНО НА СЛЕДУЮЩИЙ ЗАБЕГ (МАКС)</color>" : "<color=#55FF99>READY FOR NEXT RUN (MAX)</color>";
            }
            else if (cashK >= nextCostK)
            {
                ExpInspectCostText.text = isRu ? $"<color=#FFCC44>НАЖМИТЕ [E / ЛКМ]: -${nextCostK}K (на 1 забег)</color>" : $"<color=#FFCC44>CLICK [E / LMB]: -${nextCostK}K (1 run only)</color>";
            }
            else
            {
                ExpInspectCostText.text = isRu ? $"<color=#FF6B6B>НУЖНО ${nextCostK}K (У ВАС ${cashK}K)</color>" : $"<color=#FF6B6B>REQUIRES ${nextCostK}K (HAVE ${cashK}K)</color>";
            }

            if (node == ExpeditionNodeType.Extractions && isLocked)
            {
                ExpInspectBodyText.text = isRu
                    ? $"<color=#8FA6B5>На этом уровне по умолчанию уже {baseQuotaVis}/5 точек экстракции (максимум игры — 5).\nПокупка доп. экстракций автоматически заблокирована.</color>"
                    : $"<color=#8FA6B5>This level already spawns {baseQuotaVis}/5 extractions by default (game max is 5).\nExtra extraction upgrades are locked to avoid wasted scrap.</color>";
                return;
            }

            int extPlus1 = Math.Min(ExpeditionRules.MaxTotalExtractions, baseQuotaVis + 1);
            int extPlus2 = Math.Min(ExpeditionRules.MaxTotalExtractions, baseQuotaVis + 2);
            int monValBonus = ExpeditionRules.GetMonsterLootValueBonusPercent(displayTargetTier);
            int monQuotaBlendBonus = Mathf.RoundToInt(monValBonus * 0.35f);

            ExpInspectBodyText.text = node switch
            {
                ExpeditionNodeType.Extractions when displayTargetTier == 1 => isRu
                    ? $"<color=#55FF99>+ +1 доп. точка экстракции ({baseQuotaVis} -> {extPlus1}, макс. 5)\n+ Сектор больше: +4 комн. (+34% масштаб)\n+ Кол-во лута +35% | Бюджет спавна +40%</color>\n<color=#FF9977>- +1 обычный враг на уровне</color>"
                    : $"<color=#55FF99>+ +1 extra extraction point ({baseQuotaVis} -> {extPlus1}, cap 5)\n+ Larger sector: +4 rooms (+34% scale)\n+ +35% valuable count | +40% loot budget</color>\n<color=#FF9977>- +1 Tier-1 enemy on map</color>",
                ExpeditionNodeType.Extractions => isRu
                    ? $"<color=#55FF99>+ +2 доп. точки экстракции ({baseQuotaVis} -> {extPlus2}, макс. 5)\n+ Огромный сектор: +8 комн. (+68% масштаб)\n+ Кол-во лута +70% | Бюджет спавна +80%</color>\n<color=#FF9977>- +2 врага (обычный и средний)</color>"
                    : $"<color=#55FF99>+ +2 extra extraction points ({baseQuotaVis} -> {extPlus2}, cap 5)\n+ Huge sector: +8 rooms (+68% scale)\n+ +70% valuable count | +80% loot budget</color>\n<color=#FF9977>- +2 enemies (Tier-1 + Tier-2)</color>",
                ExpeditionNodeType.Monsters when displayTargetTier == 1 => isRu
                    ? $"<color=#55FF99>+ Цена ВСЕГО лута +{monValBonus}% (и дроп врагов)\n+ Шанс ящика скинов +8%\n+ Квота растёт всего на ~{monQuotaBlendBonus}%</color>\n<color=#FF9977>- +1 средний враг | респавн -15%</color>"
                    : $"<color=#55FF99>+ +{monValBonus}% value on ALL loot & foe drops\n+ +8% cosmetic crate spawn chance\n+ Quota only rises ~{monQuotaBlendBonus}% -> pure profit</color>\n<color=#FF9977>- +1 Tier-2 foe | respawn delay -15%</color>",
                _ => isRu
                    ? $"<color=#55FF99>+ Цена ВСЕГО лута +{monValBonus}% (и дроп врагов)\n+ Шанс ящика скинов +16%\n+ Квота растёт всего на ~{monQuotaBlendBonus}%</color>\n<color=#FF9977>- +2 опасных врага | респавн -25%</color>"
                    : $"<color=#55FF99>+ +{monValBonus}% value on ALL loot & foe drops\n+ +16% cosmetic crate spawn chance\n+ Quota only rises ~{monQuotaBlendBonus}% -> net profit</color>\n<color=#FF9977>- +2 strong foes | respawn delay -25%</color>",
            };
        }

        /// <summary>
        /// Describes one escalation step using a state set to that step's level. The cost line is
        /// active, locked until the previous step is bought, affordable, or short of cash.
        /// </summary>
        private void PopulateEscalationInspector(ExpeditionState exp, int step, int cashK, bool isRu)
        {
            int currentLevel = Mathf.Clamp(exp.EscalationLevel, 0, ExpeditionRules.MaxEscalationLevel);
            int costK = ExpeditionRules.GetEscalationStepCostK(step);
            bool isActive = step <= currentLevel;
            bool isPurchase = step == currentLevel + 1;

            var tempEscState = new ExpeditionState { EscalationLevel = step };
            int valPct = ExpeditionRules.GetEscalationLootValueBonusPercent(step);
            int valQ = Mathf.RoundToInt(valPct * 0.35f);
            int hpPct = Mathf.RoundToInt((ExpeditionRules.GetEnemyHpMultiplier(tempEscState) - 1f) * 100f);
            int spdPct = Mathf.RoundToInt((ExpeditionRules.GetEnemySpeedMultiplier(tempEscState) - 1f) * 100f);
            // Rounds step × 7.5 with Mathf.RoundToInt, which rounds halves to even: step 1 gives
            // 8, step 3 gives 22 (from 22.5).
            int respPct = Mathf.RoundToInt(step * 7.5f);

            ExpInspectorAccent.color = isActive ? new Color(0.32f, 0.96f, 0.56f, 1f) : new Color(1f, 0.62f, 0.2f, 1f);
            ExpInspectTitleText.text = isRu ? $"ЭСКАЛАЦИЯ УГРОЗЫ - ШАГ {step}/6" : $"THREAT ESCALATION - STEP {step}/6";

            if (isActive)
            {
                ExpInspectCostText.text = isRu ? "<color=#55FF99>АКТИВНО ПОСТОЯННО (ВСЁ СОХРАНЕНИЕ)</color>" : "<color=#55FF99>PERMANENTLY ACTIVE (THIS SAVE)</color>";
            }
            else if (!isPurchase)
            {
                ExpInspectCostText.text = isRu ? $"<color=#8FA6B5>ЗАБЛОКИРОВАНО — СНАЧАЛА ОТКРОЙТЕ УР.{currentLevel + 1}</color>" : $"<color=#8FA6B5>LOCKED — UNLOCK LV.{currentLevel + 1} FIRST</color>";
            }
            else if (cashK >= costK)
            {
                ExpInspectCostText.text = isRu ? $"<color=#FFCC44>НАЖМИТЕ [E / ЛКМ]: -${costK}K (НАВСЕГДА)</color>" : $"<color=#FFCC44>CLICK [E / LMB]: -${costK}K (PERMANENT)</color>";
            }
            else
            {
                ExpInspectCostText.text = isRu ? $"<color=#FF6B6B>НУЖНО ${costK}K (У ВАС ${cashK}K)</color>" : $"<color=#FF6B6B>REQUIRES ${costK}K (HAVE ${cashK}K)</color>";
            }

            // Extra enemy slots per step. Steps 6 and above share the last wording.
            string extSlotsRu = step switch { 1 => "Нет", 2 => "+1 обычный враг", 3 => "+1 обычный, +1 средний", 4 => "+1 обычный, +2 средних", 5 => "+2 обычных, +2 средних", _ => "+2 обычн., +3 средн., +1 босс-тир" };
            string extSlotsEn = step switch { 1 => "None", 2 => "+1 Tier-1 enemy", 3 => "+1 Tier-1, +1 Tier-2 enemy", 4 => "+1 Tier-1, +2 Tier-2 enemies", 5 => "+2 Tier-1, +2 Tier-2 enemies", _ => "+2 Tier-1, +3 Tier-2, +1 Tier-3" };

            ExpInspectBodyText.text = isRu
                ? $"<color=#55FF99>+ Цена лута и дропа: +{valPct}% (квота ~+{valQ}%)\n+ Без увеличения комнат и БЕЗ баффа урона врагов</color>\n<color=#FF9977>- HP врагов: +{hpPct}% | Скорость: +{spdPct}%\n- Быстрее возрождение (-{respPct}% ожидания)\n- Доп. спавны: {extSlotsRu}</color>"
                : $"<color=#55FF99>+ Loot & Enemy Drop Value: +{valPct}% (quota ~+{valQ}%)\n+ Zero room bloat & NO enemy damage buff</color>\n<color=#FF9977>- Enemy HP: +{hpPct}% | Move Speed: +{spdPct}%\n- Faster respawn (-{respPct}% despawn wait)\n- Extra slots: {extSlotsEn}</color>";
        }

        /// <summary>
        /// Updates the overhead board tiles with the same multiplier formula as the market tab. The
        /// colour cut-offs differ slightly: the background turns green at 1.15 and the neutral text
        /// is a different grey. Then it redraws the ticker line.
        /// </summary>
        private void RefreshOverheadBoard(HubSnapshot state, bool isRu)
        {
            BoardTitleText.text = ModLocalization.Get("board.title");
            foreach (var tile in BoardTiles)
            {
                tile.NameText.text = MarketManager.GetCategoryName(tile.Category, ModLocalization.CurrentLanguage);
                if (state.CategoryDemands.TryGetValue(tile.Category, out var demand))
                {
                    float totalMult = Mathf.Max(Plugin.Instance.MinimumMarketMultiplier.Value, demand.BaseMultiplier + demand.HubDrift);
                    int pct = Mathf.RoundToInt((totalMult - 1f) * 100f);
                    string multColor = totalMult >= 1.12f ? "#55FF99" : totalMult <= 0.85f ? "#FF6B6B" : "#DDE6ED";
                    string mod = totalMult >= 1.05f ? "▲" : totalMult <= 0.85f ? "▼" : "■";
                    tile.PercentText.text = $"<color={multColor}>{mod} {pct:+#;-#;0}%</color>";
                    tile.MultText.text = $"x{totalMult:F2}";
                    tile.Background.color = totalMult >= 1.15f ? new Color(0.06f, 0.22f, 0.14f, 0.95f) : totalMult <= 0.85f ? new Color(0.24f, 0.08f, 0.09f, 0.95f) : new Color(0.08f, 0.12f, 0.17f, 0.95f);
                }
            }
            UpdateBoardTickerLine(state.Ticker);
        }

        private void UpdateBoardTickerLine(List<TickerEntry> ticker)
        {
            // The stored index is clamped because the ticker may have shrunk since the index was
            // advanced. The counter shows at most 5.
            if (ticker.Count == 0) { BoardTickerText.text = "LIVE // ..."; return; }
            int activeIdx = Mathf.Clamp(_boardTickerIdx, 0, ticker.Count - 1);
            var entry = ticker[activeIdx];
            bool isRu = ModLocalization.CurrentLanguage == ModLanguage.Russian;
            BoardTickerText.text = $"[{activeIdx + 1}/{Mathf.Min(5, ticker.Count)}]  " + (isRu ? entry.MessageRu : entry.MessageEn);
        }

        /// <summary>
        /// Plays the click as a one-shot at the terminal's position at 0.35 volume.
        /// </summary>
        private void PlayClickSound()
        {
            if (_clickClip != null)
            {
                AudioSource.PlayClipAtPoint(_clickClip, transform.position, 0.35f);
            }
        }

        /// <summary>
        /// Mono sine wave at 22050 Hz with a linear fade squared, peaking at 0.45 amplitude.
        /// Example: 1150 Hz over 750 samples is about 34 ms, and it decays to silence by the last
        /// sample.
        /// </summary>
        private static AudioClip CreateToneClip(string name, float freqHz, int samples)
        {
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float env = 1f - ((float)i / samples);
                data[i] = Mathf.Sin(2f * Mathf.PI * freqHz * i / 22050f) * env * env * 0.45f;
            }
            var clip = AudioClip.Create(name, samples, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }

    }
}
