/*
 * Keeps a shared market snapshot and a shared terminal UI in step across a Photon room, with the
 * master client as the authority. All traffic is RaiseEvent calls on one event code, and the first
 * payload element picks the operation. Snapshots are serialized to JSON, gzip-compressed and sent
 * whole or in chunks with a rising sequence, so clients drop older ones; a client keeps requesting
 * a snapshot on a timer until one is applied. Terminal UI changes are applied locally first, then
 * sent to the host, which checks them against per-actor sequences and its screen epoch,
 * rebroadcasts them to the other players and acknowledges them to the author. Client requests such
 * as selling or buying are routed to the host, which hands them to MarketManager or
 * BlackMarketService; the host also pushes HUD notices, shield drone updates and crypto case
 * badges to clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using Platforms;
using RepoMarketHub.Data;
using RepoMarketHub.Localization;
using RepoMarketHub.Services;
using UnityEngine;

namespace RepoMarketHub.Networking
{
    /// <summary>
    /// Unity component. Awake publishes the instance through Instance, and the Photon event handler
    /// is attached or detached in Awake, OnEnable, OnDisable and every Update.
    /// </summary>
    public sealed class MarketSync : MonoBehaviour
    {
        public static MarketSync Instance { get; private set; }

        /// <summary>Захардкоженный RaiseEvent event code для всех hub-сообщений.</summary>
        public const byte PhotonEventCode = 171;

        /// <summary>
        /// Upper bound in bytes for a compressed snapshot sent as one event, and also the size of
        /// each slice when the snapshot is larger.
        /// </summary>
        internal const int MaxChunkBytes = 20_000;

        /// <summary>Общие (shared) поля терминального UI.</summary>
        public const UiSyncMask SharedFieldsMask =
            UiSyncMask.Tab | UiSyncMask.WarehouseScroll | UiSyncMask.BlackMarketScroll | UiSyncMask.DismissHack | UiSyncMask.Inspect
            | UiSyncMask.WarehouseSort | UiSyncMask.HackAllArm;
        /// <summary>
        /// Replaced as a whole by ReplaceState and by each accepted incoming snapshot rather than
        /// merged; BroadcastSnapshot changes it in place only to bump Revision.
        /// </summary>
        public HubSnapshot CurrentState { get; private set; } = new HubSnapshot();
        /// <summary>
        /// One object for the life of the component: sessions reset it through ResetForNewScreen
        /// and its Sequence and ScreenEpoch fields instead of replacing it, so holders of the
        /// reference stay valid.
        /// </summary>
        public TerminalUiSnapshot TerminalUi { get; } = new TerminalUiSnapshot();
        /// <summary>
        /// True on a client once a snapshot has been applied in the current scene; it stops the
        /// RequestSnapshot retry loop.
        /// </summary>
        public bool ClientSyncedThisScene => _clientSyncedThisScene;
        /// <summary>
        /// Room name last seen by MarkSceneChanged or the per-frame handshake. It is empty outside
        /// a room, so both leaving and rejoining read as a change.
        /// </summary>
        private string _lastRoomName = string.Empty;

        /// <summary>Эпоха текущей терминальной сессии — инкремент при входе в новую сессию.</summary>
        private int _hostScreenEpoch = 1;

        /// <summary>
        /// Host side: highest shared sequence accepted from each client actor; packets at or below
        /// it are dropped as duplicates or out of order.
        /// </summary>
        private readonly Dictionary<int, int> _lastClientSharedSeqByActor = new Dictionary<int, int>();
        /// <summary>
        /// Host side: the same for pointer sequences, kept in a separate map so cursor samples and
        /// shared changes do not reject each other.
        /// </summary>
        private readonly Dictionary<int, int> _lastClientPointerSeqByActor = new Dictionary<int, int>();
        /// <summary>
        /// Client side: highest pointer sequence applied for each remote actor, used to drop late
        /// cursor samples.
        /// </summary>
        private readonly Dictionary<int, int> _lastRemotePointerSeqByActor = new Dictionary<int, int>();
        /// <summary>
        /// Reused scratch list for PruneDisconnectedRemotePointers, so the per-frame scan does not
        /// allocate.
        /// </summary>
        private readonly List<int> _staleRemoteActorsBuffer = new List<int>();

        /// <summary>Transfer-level state for chunked snapshot reassembly.</summary>
        private int _activeTransferId = -1;

        /// <summary>
        /// Photon client whose EventReceived currently holds this handler. It is compared by
        /// reference, so a replaced NetworkingClient is detected.
        /// </summary>
        private Photon.Realtime.LoadBalancingClient _subscribedClient;

        private bool _clientSyncedThisScene;
        /// <summary>
        /// Set once a full-baseline UI packet has been processed on a client; until then a baseline
        /// may overwrite the local UI fields.
        /// </summary>
        private bool _terminalUiSyncedThisScene;

        /// <summary>Локальный клиент хотя бы раз сам менял UI с текущей сессии.</summary>
        private bool _clientEditedUiThisScene;

        /// <summary>
        /// Countdown to the next RequestSnapshot. It is seeded with 0.25 s on a scene change and
        /// 0.1 s on a room change.
        /// </summary>
        private float _clientSyncRetryTimer;
        /// <summary>
        /// Requests sent so far this scene; after the twelfth, the retry interval grows from 1.5 s
        /// to 3 s.
        /// </summary>
        private int _clientSyncAttempts;

        /// <summary>
        /// Raised with the new snapshot after CurrentState changes, whether locally or from the
        /// network.
        /// </summary>
        public event Action<HubSnapshot> SnapshotUpdated;
        /// <summary>
        /// Raised when terminal UI fields changed, without saying which.
        /// </summary>
        public event Action OnTerminalUiChanged;
        /// <summary>
        /// Raised with the mask of the parts actually applied, so listeners can redraw only those;
        /// after pruning it carries Pointer alone.
        /// </summary>
        public event Action<UiSyncMask> OnTerminalUiDeltaReceived;
        /// <summary>
        /// Raised on a client when a newer host epoch replaced an already known one and the local
        /// pending state was dropped.
        /// </summary>
        public event Action OnTerminalUiEpochReset;

        /// <summary>Последний исходящий shared sequence этого клиента (отправлен хосту/всем).</summary>
        internal int LocalSharedOutSeq => _localSharedOutSeq;
        /// <summary>Наибольший подтверждённый хостом shared sequence этого клиента.</summary>
        internal int LastAckedSharedOutSeq => _lastAckedSharedOutSeq;
        /// <summary>Shared sequence последней отправленной прокрутки склада (до подтверждения хостом).</summary>
        internal int PendingWarehouseScrollSharedSeq => _pendingWarehouseScrollSharedSeq;
        internal int PendingBlackMarketScrollSharedSeq => _pendingBlackMarketScrollSharedSeq;
        internal bool ClientEditedUiThisScene => _clientEditedUiThisScene;
        internal bool TerminalUiSyncedThisScene => _terminalUiSyncedThisScene;
        internal int HostScreenEpoch => _hostScreenEpoch;

        /// <summary>
        /// Example: a scroll sent with shared sequence 5 while the host has acked 4 gives true;
        /// once an ack of 5 or higher arrives it gives false. A cleared token of 0 is never above
        /// the acked value, so it reads false.
        /// </summary>
        internal bool HasUnackedLocalWarehouseScroll => _pendingWarehouseScrollSharedSeq > _lastAckedSharedOutSeq;
        internal bool HasUnackedLocalBlackMarketScroll => _pendingBlackMarketScrollSharedSeq > _lastAckedSharedOutSeq;
        /// <summary>
        /// Только клиент: есть ли несохранённый/неподтверждённый локальный жест того же overlay —
        /// чтобы вызывающий код мог не стирать его своим переоткрытием (например, переходом по вкладкам).
        /// </summary>
        internal bool HasPendingLocalWarehouseScroll =>
            PhotonNetwork.InRoom && !SemiFunc.IsMasterClient() && HasUnackedLocalWarehouseScroll;
        internal bool HasPendingLocalBlackMarketScroll =>
            PhotonNetwork.InRoom && !SemiFunc.IsMasterClient() && HasUnackedLocalBlackMarketScroll;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        void Awake()
        {
            // Publishes the instance and subscribes at once, so events that arrive before the
            // first Update are handled.
            Instance = this;
            EnsureSubscribed();
        }

        /// <summary>
        /// Reattaches after a disable and enable cycle, because OnDisable removes the handler.
        /// </summary>
        void OnEnable()  => EnsureSubscribed();

        void OnDisable()
        {
            // Detaches so a disabled component stops processing Photon events; clearing the
            // reference lets EnsureSubscribed attach again on enable.
            if (_subscribedClient != null)
            {
                _subscribedClient.EventReceived -= OnPhotonEventReceived;
                _subscribedClient = null;
            }
        }

        void Update()
        {
            // Polled every frame so that a different PhotonNetwork.NetworkingClient object is
            // picked up; the handshake then runs against whichever client is current.
            EnsureSubscribed();
            TickClientSyncHandshake();
        }

        /// <summary>
        /// Drops the per-scene sync flags, the pending scroll tokens and any half-received chunked
        /// snapshot, and schedules the first snapshot request 0.25 s later. Room-wide counters are
        /// reset only when the room changed or there is no room.
        /// </summary>
        public void MarkSceneChanged()
        {
            _clientSyncedThisScene = false;
            _terminalUiSyncedThisScene = false;
            _clientEditedUiThisScene = false;
            _pendingWarehouseScrollSharedSeq = 0;
            _pendingBlackMarketScrollSharedSeq = 0;
            _clientSyncRetryTimer = 0.25f;
            _clientSyncAttempts = 0;
            _activeTransferId = -1;
            _activeTransferSnapshotSeq = 0;
            _receivedChunks = null;
            TerminalUi.ResetForNewScreen();

            // Outside a room the name is empty and the reset always runs. In singleplayer the
            // epoch therefore goes to 1 in ResetRoomSessionState and then to 2 below.
            string roomName = PhotonNetwork.InRoom ? (PhotonNetwork.CurrentRoom?.Name ?? string.Empty) : string.Empty;
            if (!PhotonNetwork.InRoom || !string.Equals(roomName, _lastRoomName, StringComparison.Ordinal))
            {
                _lastRoomName = roomName;
                ResetRoomSessionState();
            }

            // The host opens a new screen epoch, so clients can tell packets of the old screen
            // from the new one. A client forgets its epoch and sequence and learns both from the
            // next host packet.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                _hostScreenEpoch++;
                TerminalUi.ScreenEpoch = _hostScreenEpoch;
            }
            else
            {
                TerminalUi.Sequence = 0;
                TerminalUi.ScreenEpoch = 0;
            }
        }

        /// <summary>
        /// Новая пара счётчиков на новую сессию — иначе пакет после перезахода в комнату режется старым
        /// <c>≤ lastAckedSharedOutSeq</c> / <c>LocalSharedOutSeq</c>.
        /// </summary>
        private void ResetRoomSessionState()
        {
            _localSharedOutSeq = 0;
            _lastAckedSharedOutSeq = 0;
            _pendingWarehouseScrollSharedSeq = 0;
            _pendingBlackMarketScrollSharedSeq = 0;
            _localPointerOutSeq = 0;
            // The epoch restarts at 1, not 0, because a packet epoch of 0 means no epoch and skips
            // the epoch checks on both host and client.
            _hostScreenEpoch = 1;
            _hostSnapshotSeq = 0;
            _highestAppliedSnapshotSeq = 0;

            // A half-built chunked snapshot from the previous session is discarded, so its chunks
            // cannot mix with those of the new session.
            _activeTransferId = -1;
            _activeTransferSnapshotSeq = 0;
            _receivedChunks = null;

            // Per-actor maps are cleared so that a client whose counter restarts at 1 is not
            // rejected against its old, higher value.
            _lastClientSharedSeqByActor.Clear();
            _lastClientPointerSeqByActor.Clear();
            _lastRemotePointerSeqByActor.Clear();

            TerminalUi.Sequence = 0;
            if (SemiFunc.IsMasterClientOrSingleplayer())
                TerminalUi.ScreenEpoch = _hostScreenEpoch;
            else
                TerminalUi.ScreenEpoch = 0;
        }

        /// <summary>
        /// Moves the EventReceived handler to the current NetworkingClient. It detaches from the
        /// old client first, so events are not handled twice, and does nothing while the reference
        /// is unchanged.
        /// </summary>
        void EnsureSubscribed()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (ReferenceEquals(client, _subscribedClient)) return;

            if (_subscribedClient != null)
                _subscribedClient.EventReceived -= OnPhotonEventReceived;

            _subscribedClient = client;
            if (_subscribedClient != null)
                _subscribedClient.EventReceived += OnPhotonEventReceived;
        }

        /// <summary>
        /// Runs every frame. It detects a room change by name, prunes pointers of departed players,
        /// and on a non-host multiplayer client repeats RequestSnapshot until a snapshot is
        /// applied.
        /// </summary>
        private void TickClientSyncHandshake()
        {
            string roomName = PhotonNetwork.InRoom ? (PhotonNetwork.CurrentRoom?.Name ?? string.Empty) : string.Empty;
            // A room change found here resets the same flags as MarkSceneChanged plus the room
            // counters, and the first request goes out after 0.1 s.
            if (!string.Equals(roomName, _lastRoomName, StringComparison.Ordinal))
            {
                _lastRoomName = roomName;
                _clientSyncedThisScene = false;
                _terminalUiSyncedThisScene = false;
                _clientEditedUiThisScene = false;
                _clientSyncAttempts = 0;
                _clientSyncRetryTimer = 0.1f;
                ResetRoomSessionState();
            }

            PruneDisconnectedRemotePointers();

            // Host, singleplayer and out-of-room peers have nothing to request. Their flags are
            // kept cleared, so the loop starts fresh if this peer later runs as a client.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || SemiFunc.IsMasterClient())
            {
                _clientSyncedThisScene = false;
                _clientSyncAttempts = 0;
                return;
            }

            if (_clientSyncedThisScene) return;

            // Trace: the 0.25 s timer expires, attempt 1 is sent and the timer is set to 1.5 s.
            // Attempts 1 to 11 are each followed by a 1.5 s wait, and from attempt 12 on the wait
            // is 3 s, until ApplyIncomingSnapshotJson sets _clientSyncedThisScene.
            _clientSyncRetryTimer -= Time.deltaTime;
            if (_clientSyncRetryTimer <= 0f)
            {
                _clientSyncAttempts++;
                _clientSyncRetryTimer = _clientSyncAttempts < 12 ? 1.5f : 3f;
                SendToMaster(MarketNetOp.RequestSnapshot);
            }
        }

        /// <summary>
        /// Removes cursor overlays and per-actor sequence entries for actors that the current room
        /// no longer lists.
        /// </summary>
        private void PruneDisconnectedRemotePointers()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || TerminalUi.RemotePointers.Count == 0)
                return;

            // Stale keys are gathered into the buffer first and removed afterwards, so
            // RemotePointers is not changed while its own keys are being enumerated.
            _staleRemoteActorsBuffer.Clear();
            foreach (int actorNumber in TerminalUi.RemotePointers.Keys)
            {
                if (PhotonNetwork.CurrentRoom.GetPlayer(actorNumber) == null)
                    _staleRemoteActorsBuffer.Add(actorNumber);
            }
            if (_staleRemoteActorsBuffer.Count == 0) return;

            for (int i = 0; i < _staleRemoteActorsBuffer.Count; i++)
            {
                int stale = _staleRemoteActorsBuffer[i];
                TerminalUi.RemotePointers.Remove(stale);
                _lastClientSharedSeqByActor.Remove(stale);
                _lastClientPointerSeqByActor.Remove(stale);
                _lastRemotePointerSeqByActor.Remove(stale);
            }

            // Reached only when at least one actor was removed, so listeners redraw cursors only
            // after a real change.
            OnTerminalUiDeltaReceived?.Invoke(UiSyncMask.Pointer);
        }

        // ------------------------------------------------------------------
        // Public outbound calls
        // ------------------------------------------------------------------
        public void ReplaceState(HubSnapshot next)
        {
            // Swaps in a snapshot locally and notifies listeners, without bumping Revision or
            // sending anything. A null Expeditions is replaced with a new ExpeditionState so
            // listeners get a non-null value.
            if (next.Expeditions == null) next.Expeditions = new ExpeditionState();
            CurrentState = next;
            SnapshotUpdated?.Invoke(CurrentState);
        }

        /// <summary>
        /// Host or singleplayer only. It bumps Revision, notifies local listeners and the currency
        /// UI, and then, only in a multiplayer room, sends the snapshot to every other player.
        /// </summary>
        public void BroadcastSnapshot()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (CurrentState.Expeditions == null) CurrentState.Expeditions = new ExpeditionState();

            CurrentState.Revision++;
            SnapshotUpdated?.Invoke(CurrentState);
            MarketManager.RefreshCurrencyUI();

            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;

            RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            SendSnapshotBytes(opts, "Others");
        }

        /// <summary>
        /// Targeted resync for one actor, used when answering RequestSnapshot: it sends the
        /// snapshot and then the full terminal UI baseline. Unlike BroadcastSnapshot, it does not
        /// bump Revision or raise SnapshotUpdated.
        /// </summary>
        public void SendSnapshotToActor(int targetActorNumber)
        {
            if (!SemiFunc.IsMasterClient() || !PhotonNetwork.InRoom || targetActorNumber <= 0) return;
            RaiseEventOptions option = new RaiseEventOptions { TargetActors = new[] { targetActorNumber } };
            SendSnapshotBytes(option, $"Actor#{targetActorNumber}");
            SendTerminalUiToActor(targetActorNumber);
        }

        public static int GetLocalActorNumber()
        {
            // Outside a room the local player is reported as actor 1.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return 1;
            return PhotonNetwork.LocalPlayer.ActorNumber;
        }

        public static string GetLocalActorName()
        {
            // Name order: the Photon nickname when in a room, then the platform username if
            // PlatformManager is initialised, then the literal Player; a found name is trimmed.
            string localName = PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer?.NickName : null;
            if (string.IsNullOrWhiteSpace(localName) && PlatformManager.instance != null && PlatformManager.instance.IsInitialised())
                localName = PlatformManager.instance.GetUsername();
            if (!string.IsNullOrWhiteSpace(localName)) return localName.Trim();
            return "Player";
        }

        /// <summary>Только хост: рассылает текущий UI терминала всем остальным игрокам.</summary>
        public void BroadcastCurrentTerminalUiOnSpawn()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Stamps the current host epoch on the local UI snapshot before anything is sent or
            // announced.
            TerminalUi.ScreenEpoch = _hostScreenEpoch;

            if (SemiFunc.IsMasterClient() && PhotonNetwork.InRoom)
            {
                int actorNumber = GetLocalActorNumber();
                string actorName = GetLocalActorName();
                // Sequence is raised to at least 1, so the baseline carries a positive sequence
                // for clients to compare. It is not otherwise advanced, so resending unchanged
                // state does not look newer to clients that already synced.
                int seq = Math.Max(1, TerminalUi.Sequence);
                TerminalUi.Sequence = seq;
                // Full baseline: mask All, hover -1 and an inactive cursor, plus a fresh shared
                // sequence from this host's own outgoing counter.
                object[] payload = BuildTerminalUiPayload(
                    UiSyncMask.All,
                    seq,
                    actorNumber,
                    actorName,
                    TerminalUi.ActiveTab,
                    TerminalUi.WarehouseScrollY,
                    TerminalUi.BlackMarketScrollY,
                    TerminalUi.DismissedHackResultId,
                    TerminalUi.ExpInspectKind,
                    TerminalUi.ExpInspectNode,
                    TerminalUi.ExpInspectStep,
                    -1,
                    0f,
                    0f,
                    false,
                    sharedSeq: ++_localSharedOutSeq,
                    pointerSeq: 0,
                    screenEpoch: _hostScreenEpoch,
                    warehouseSortMode: TerminalUi.WarehouseSortMode,
                    hackAllArmed: TerminalUi.HackAllArmed);
                // Sent reliably to every player except the host.
                PhotonNetwork.RaiseEvent(PhotonEventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            // Local listeners are told even outside a room, with mask All so every field is
            // redrawn.
            OnTerminalUiChanged?.Invoke();
            OnTerminalUiDeltaReceived?.Invoke(UiSyncMask.All);
        }

        /// <summary>
        /// Terminal open / full reset. On the host increments <see cref="TerminalUiSnapshot.ScreenEpoch"/>;
        /// outside a room the session counters are reset.
        /// </summary>
        public void ResetTerminalUiForNewScreen(bool broadcast)
        {
            // Clears the UI fields, the local edited flag and the pending scroll tokens, so the
            // next host baseline is taken as a prime.
            TerminalUi.ResetForNewScreen();
            _terminalUiSyncedThisScene = false;
            _clientEditedUiThisScene = false;
            _pendingWarehouseScrollSharedSeq = 0;
            _pendingBlackMarketScrollSharedSeq = 0;

            // A client in a room keeps its outgoing counters but forgets epoch and sequence, so
            // the next host packet sets both.
            if (!PhotonNetwork.InRoom)
            {
                ResetRoomSessionState();
            }
            else if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                _hostScreenEpoch++;
                TerminalUi.ScreenEpoch = _hostScreenEpoch;
            }
            else
            {
                TerminalUi.Sequence = 0;
                TerminalUi.ScreenEpoch = 0;
            }

            if (broadcast && SemiFunc.IsMasterClient() && PhotonNetwork.InRoom)
            {
                int actorNumber = GetLocalActorNumber();
                string actorName = GetLocalActorName();
                // Unlike the spawn and per-actor baselines, this one advances Sequence, so clients
                // that already synced see a newer baseline. It still primes only clients that have
                // not edited the UI this scene.
                int seq = ++TerminalUi.Sequence;
                TerminalUi.LastUpdatedByActor = actorNumber;
                object[] payload = BuildTerminalUiPayload(
                    UiSyncMask.All,
                    seq,
                    actorNumber,
                    actorName,
                    TerminalUi.ActiveTab,
                    TerminalUi.WarehouseScrollY,
                    TerminalUi.BlackMarketScrollY,
                    TerminalUi.DismissedHackResultId,
                    TerminalUi.ExpInspectKind,
                    TerminalUi.ExpInspectNode,
                    TerminalUi.ExpInspectStep,
                    -1,
                    0f,
                    0f,
                    false,
                    sharedSeq: ++_localSharedOutSeq,
                    pointerSeq: 0,
                    screenEpoch: _hostScreenEpoch,
                    warehouseSortMode: TerminalUi.WarehouseSortMode,
                    hackAllArmed: TerminalUi.HackAllArmed);
                PhotonNetwork.RaiseEvent(PhotonEventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            OnTerminalUiChanged?.Invoke();
            OnTerminalUiDeltaReceived?.Invoke(UiSyncMask.All);
        }

        /// <summary>Только хост: baseline для одного клиента.</summary>
        public void SendTerminalUiToActor(int targetActorNumber)
        {
            // Same full baseline as on spawn, sent to one actor only. sharedSeq and pointerSeq
            // stay 0, and the host's shared counter is not advanced.
            if (!SemiFunc.IsMasterClient() || !PhotonNetwork.InRoom || targetActorNumber <= 0) return;
            int actorNumber = GetLocalActorNumber();
            string actorName = GetLocalActorName();
            int seq = Math.Max(1, TerminalUi.Sequence);
            TerminalUi.Sequence = seq;
            object[] data = BuildTerminalUiPayload(
                UiSyncMask.All,
                seq,
                actorNumber,
                actorName,
                TerminalUi.ActiveTab,
                TerminalUi.WarehouseScrollY,
                TerminalUi.BlackMarketScrollY,
                TerminalUi.DismissedHackResultId,
                TerminalUi.ExpInspectKind,
                TerminalUi.ExpInspectNode,
                TerminalUi.ExpInspectStep,
                -1,
                0f,
                0f,
                false,
                screenEpoch: _hostScreenEpoch,
                warehouseSortMode: TerminalUi.WarehouseSortMode,
                hackAllArmed: TerminalUi.HackAllArmed);
            PhotonNetwork.RaiseEvent(PhotonEventCode, data, new RaiseEventOptions { TargetActors = new[] { targetActorNumber } }, SendOptions.SendReliable);
        }

        /// <summary>Client-originated state change or every live cursor sample.</summary>
        public void SendTerminalUiAction(
            UiSyncMask mask,
            int activeTab,
            float warehouseScrollY,
            float blackMarketScrollY,
            string dismissedHackResultId,
            int expInspectKind,
            int expInspectNode,
            int expInspectStep,
            int hoveredButtonSyncId,
            float cursorX,
            float cursorY,
            bool cursorActive,
            bool reliable = true,
            int warehouseSortMode = 0,
            bool hackAllArmed = false)
        {
            // An empty mask neither applies nor sends anything.
            if (mask == UiSyncMask.None) return;

            int actorNumber = GetLocalActorNumber();
            string actorName = GetLocalActorName();

            UiSyncMask shared = mask & SharedFieldsMask;
            bool hasSharedMask = shared != UiSyncMask.None;
            bool hasPointerMask = (mask & UiSyncMask.Pointer) != 0;

            // Applied locally before any send, so the local terminal shows the change at once and
            // behaves the same outside a room.
            ApplyTerminalUiSharedFields(mask, activeTab, warehouseScrollY, blackMarketScrollY, dismissedHackResultId, expInspectKind, expInspectNode, expInspectStep, actorNumber, warehouseSortMode, hackAllArmed);

            if (!PhotonNetwork.InRoom) return;

            // Any shared edit marks the scene as locally edited, which stops later full baselines
            // from overwriting these fields.
            if (hasSharedMask)
                _clientEditedUiThisScene = true;

            // Shared and pointer parts draw from separate counters. A part absent from the mask
            // carries 0, which the host accepts without a duplicate check.
            int localSharedSeq = hasSharedMask ? ++_localSharedOutSeq : 0;
            int localPointerSeq = hasPointerMask ? ++_localPointerOutSeq : 0;

            // Records which shared sequence carried each scroll, so HasUnackedLocal…Scroll stays
            // true until the host acks that sequence or a later one.
            if ((shared & UiSyncMask.WarehouseScroll) != 0)
                _pendingWarehouseScrollSharedSeq = localSharedSeq;
            if ((shared & UiSyncMask.BlackMarketScroll) != 0)
                _pendingBlackMarketScrollSharedSeq = localSharedSeq;

            // Unreliable only for a pure cursor sample with reliable false and an active cursor.
            // Shared changes and cursor deactivation always go reliably, so the final state is
            // delivered.
            bool sendReliable = hasSharedMask || reliable || !cursorActive;
            SendOptions sendOptions = sendReliable ? SendOptions.SendReliable : SendOptions.SendUnreliable;

            // The host is the authority: it bumps the UI sequence for shared changes and sends its
            // own clamped, already applied field values to all others.
            if (SemiFunc.IsMasterClient())
            {
                int masterSeq = hasSharedMask ? ++TerminalUi.Sequence : 0;
                object[] data = BuildTerminalUiPayload(
                    mask,
                    masterSeq,
                    actorNumber,
                    actorName,
                    TerminalUi.ActiveTab,
                    TerminalUi.WarehouseScrollY,
                    TerminalUi.BlackMarketScrollY,
                    TerminalUi.DismissedHackResultId,
                    TerminalUi.ExpInspectKind,
                    TerminalUi.ExpInspectNode,
                    TerminalUi.ExpInspectStep,
                    hoveredButtonSyncId,
                    cursorX,
                    cursorY,
                    cursorActive,
                    localSharedSeq,
                    localPointerSeq,
                    screenEpoch: _hostScreenEpoch,
                    warehouseSortMode: TerminalUi.WarehouseSortMode,
                    hackAllArmed: TerminalUi.HackAllArmed);
                PhotonNetwork.RaiseEvent(PhotonEventCode, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, sendOptions);
                return;
            }

            // A client sends its raw arguments only to the master, with sequence 0; the host
            // assigns the authoritative sequence and rebroadcasts. ScreenEpoch is 0 until a host
            // packet has been seen, and that makes the host skip its epoch check.
            object[] clientData = BuildTerminalUiPayload(
                mask,
                0,
                actorNumber,
                actorName,
                activeTab,
                warehouseScrollY,
                blackMarketScrollY,
                dismissedHackResultId,
                expInspectKind,
                expInspectNode,
                expInspectStep,
                hoveredButtonSyncId,
                cursorX,
                cursorY,
                cursorActive,
                localSharedSeq,
                localPointerSeq,
                screenEpoch: TerminalUi.ScreenEpoch,
                warehouseSortMode: warehouseSortMode,
                hackAllArmed: hackAllArmed);
            PhotonNetwork.RaiseEvent(PhotonEventCode, clientData,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, sendOptions);
        }

        /// <summary>
        /// Builds the positional wire array. Elements 0 to 15 are required by
        /// HandleTerminalUiSyncEvent, and 16 to 22 are read only when present, defaulting to 0 or
        /// false, so the order here must match the index reads there exactly.
        /// </summary>
        internal static object[] BuildTerminalUiPayload(
            UiSyncMask mask,
            int sequence,
            int actorNumber,
            string actorName,
            int activeTab,
            float warehouseScrollY,
            float blackMarketScrollY,
            string dismissedHackResultId,
            int expInspectKind,
            int expInspectNode,
            int expInspectStep,
            int hoveredButtonSyncId,
            float cursorX,
            float cursorY,
            bool cursorActive,
            int sharedSeq = 0,
            int pointerSeq = 0,
            int screenEpoch = 0,
            int ackActor = 0,
            int ackSharedSeq = 0,
            int warehouseSortMode = 0,
            bool hackAllArmed = false)
        {
            return new object[]
            {
                (byte)MarketNetOp.TerminalUiSync,
                (byte)mask,
                sequence,
                actorNumber,
                actorName,
                activeTab,
                warehouseScrollY,
                blackMarketScrollY,
                dismissedHackResultId,
                expInspectKind,
                expInspectNode,
                expInspectStep,
                hoveredButtonSyncId,
                cursorX,
                cursorY,
                cursorActive,
                sharedSeq,
                pointerSeq,
                screenEpoch,
                ackActor,
                ackSharedSeq,
                warehouseSortMode,
                hackAllArmed
            };
        }

        /// <summary>
        /// Writes only the fields whose mask bits are set. It clamps tab and sort mode to 0–3,
        /// scrolls to non-negative values and the inspect step to
        /// 1..ExpeditionRules.MaxEscalationLevel, and turns a null hack id into an empty string.
        /// </summary>
        private void ApplyTerminalUiSharedFields(
            UiSyncMask mask,
            int activeTab,
            float warehouseScrollY,
            float blackMarketScrollY,
            string dismissedHackResultId,
            int expInspectKind,
            int expInspectNode,
            int expInspectStep,
            int actorNumber,
            int warehouseSortMode = 0,
            bool hackAllArmed = false)
        {
            if ((mask & UiSyncMask.Tab) != 0)
                TerminalUi.ActiveTab = Mathf.Clamp(activeTab, 0, 3);
            if ((mask & UiSyncMask.WarehouseScroll) != 0)
                TerminalUi.WarehouseScrollY = Mathf.Max(0f, warehouseScrollY);
            if ((mask & UiSyncMask.BlackMarketScroll) != 0)
                TerminalUi.BlackMarketScrollY = Mathf.Max(0f, blackMarketScrollY);
            if ((mask & UiSyncMask.DismissHack) != 0)
                TerminalUi.DismissedHackResultId = dismissedHackResultId ?? string.Empty;
            if ((mask & UiSyncMask.Inspect) != 0)
            {
                TerminalUi.ExpInspectKind = expInspectKind;
                TerminalUi.ExpInspectNode = expInspectNode;
                TerminalUi.ExpInspectStep = Mathf.Clamp(expInspectStep, 1, ExpeditionRules.MaxEscalationLevel);
            }
            if ((mask & UiSyncMask.WarehouseSort) != 0)
            {
                TerminalUi.WarehouseSortMode = Mathf.Clamp(warehouseSortMode, 0, 3);
                // Смена режима свежая — гарантированно сбрасывает двойное подтверждение взлома.
                if ((mask & UiSyncMask.HackAllArm) == 0)
                    TerminalUi.HackAllArmed = false;
            }
            // Order matters here: leaving tab 0 clears the arm before the arm bit is read, so
            // arming holds only on tab 0. Example: mask Tab|HackAllArm with tab 2 and armed true
            // ends disarmed, and with tab 0 it ends armed.
            if ((mask & UiSyncMask.Tab) != 0 && TerminalUi.ActiveTab != 0)
                TerminalUi.HackAllArmed = false;
            if ((mask & UiSyncMask.HackAllArm) != 0)
                TerminalUi.HackAllArmed = TerminalUi.ActiveTab == 0 && hackAllArmed;
            // The author is recorded only when a shared bit was applied; a pointer-only mask
            // leaves it unchanged.
            if ((mask & SharedFieldsMask) != 0)
                TerminalUi.LastUpdatedByActor = actorNumber;
        }

        /// <summary>
        /// Creates or refreshes the cursor overlay for a remote actor, ignoring the local actor and
        /// actor numbers of 0 or below. An inactive cursor reports hover -1, a blank name becomes P
        /// plus the actor number, and the unscaled time records when it was last seen.
        /// </summary>
        private void UpdateRemotePointer(int actorNumber, string actorName, int hoveredButtonSyncId, float cursorX, float cursorY, bool cursorActive)
        {
            if (actorNumber <= 0 || actorNumber == GetLocalActorNumber()) return;

            if (!TerminalUi.RemotePointers.TryGetValue(actorNumber, out var pointer))
            {
                pointer = new RemotePointerState { ActorNumber = actorNumber };
                TerminalUi.RemotePointers[actorNumber] = pointer;
            }

            pointer.ActorName = string.IsNullOrWhiteSpace(actorName) ? $"P{actorNumber}" : actorName;
            pointer.HoveredButtonSyncId = cursorActive ? hoveredButtonSyncId : -1;
            pointer.CursorX = cursorX;
            pointer.CursorY = cursorY;
            pointer.CursorActive = cursorActive;
            pointer.LastSeenUnscaledTime = Time.unscaledTime;
        }

        /// <summary>Test-only: seed client-side epoch/pending ack state without a live Photon session.</summary>
        internal void SeedClientEpochPendingForTest(
            int screenEpoch,
            int sequence,
            int lastAckedSharedSeq,
            int pendingWarehouseSharedSeq,
            int pendingBlackMarketSharedSeq,
            bool clientEditedUiThisScene,
            bool terminalUiSyncedThisScene)
        {
            // Sets the client epoch, sequence and ack state directly. The outgoing counter becomes
            // the highest given sequence so the next send stays above them all: acked 3 with
            // pending 5 and 2 gives 5, and the next send uses 6.
            TerminalUi.ScreenEpoch = screenEpoch;
            TerminalUi.Sequence = sequence;
            _lastAckedSharedOutSeq = lastAckedSharedSeq;
            _localSharedOutSeq = Math.Max(lastAckedSharedSeq, Math.Max(pendingWarehouseSharedSeq, pendingBlackMarketSharedSeq));
            _pendingWarehouseScrollSharedSeq = pendingWarehouseSharedSeq;
            _pendingBlackMarketScrollSharedSeq = pendingBlackMarketSharedSeq;
            _clientEditedUiThisScene = clientEditedUiThisScene;
            _terminalUiSyncedThisScene = terminalUiSyncedThisScene;
        }

        /// <summary>Client: adopts a newer host screen epoch and drops the pending local state of the old one.</summary>
        private void AdvanceClientScreenEpoch(int packetScreenEpoch)
        {
            int oldEpoch = TerminalUi.ScreenEpoch;
            if (packetScreenEpoch <= oldEpoch) return;

            TerminalUi.ScreenEpoch = packetScreenEpoch;
            // When no epoch was known yet (0), the first host epoch is simply adopted and the
            // pending tokens and flags are kept. Example: 0 to 3 only adopts, while 3 to 4 also
            // clears state, zeroes Sequence and raises the epoch reset event.
            if (oldEpoch <= 0) return;

            // Снятые в новой сессии pending-токены — иначе старый порядок исказит ack/скролл.
            _pendingWarehouseScrollSharedSeq = 0;
            _pendingBlackMarketScrollSharedSeq = 0;
            _clientEditedUiThisScene = false;
            _terminalUiSyncedThisScene = false;
            TerminalUi.Sequence = 0;
            OnTerminalUiEpochReset?.Invoke();
        }

        /// <summary>
        /// On the host this validates epoch and per-actor sequences, applies the change,
        /// rebroadcasts it to the other clients and acks the author. On a client it accepts only
        /// packets from the master and merges them by epoch, ack and sequence.
        /// </summary>
        private void HandleTerminalUiSyncEvent(object[] data, int senderActorNumber, bool rejectNonMasterSource)
        {
            // Packets shorter than 16 elements, or with any required element of the wrong type,
            // are dropped silently.
            if (data.Length < 16) return;
            if (data[1] is not byte maskByte || data[2] is not int seq || data[3] is not int actorNumber ||
                data[4] is not string actorName || data[5] is not int activeTab || data[6] is not float warehouseScrollY ||
                data[7] is not float blackMarketScrollY || data[8] is not string dismissedHackResultId ||
                data[9] is not int expInspectKind || data[10] is not int expInspectNode || data[11] is not int expInspectStep ||
                data[12] is not int hoveredButtonSyncId || data[13] is not float cursorX || data[14] is not float cursorY ||
                data[15] is not bool cursorActive)
                return;

            // The trailing fields are optional, and absent ones default to 0 or false, so a short
            // packet is read as unsequenced and without an epoch.
            int sharedSeq = data.Length >= 17 && data[16] is int sseq ? sseq : 0;
            int pointerSeq = data.Length >= 18 && data[17] is int pseq ? pseq : 0;
            int packetScreenEpoch = data.Length >= 19 && data[18] is int ep ? ep : 0;
            int ackActor = data.Length >= 20 && data[19] is int ack ? ack : 0;
            int ackSharedSeq = data.Length >= 21 && data[20] is int acks ? acks : 0;
            int warehouseSortMode = data.Length >= 22 && data[21] is int wsm ? wsm : 0;
            bool hackAllArmed = data.Length >= 23 && data[22] is bool haa && haa;

            UiSyncMask mask = (UiSyncMask)maskByte;
            UiSyncMask shared = mask & SharedFieldsMask;
            bool hasPointer = (mask & UiSyncMask.Pointer) != 0;

            if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
            {
                // The Photon sender number is preferred over the actor number in the payload. The
                // payload value is used only when the sender is 0, as when HandleMarketEventData
                // is called with sender 0.
                int clientActorNumber = senderActorNumber > 0 ? senderActorNumber : actorNumber;
                string clientActorName = senderActorNumber > 0
                    ? ResolveActorName(senderActorNumber, actorName)
                    : string.IsNullOrWhiteSpace(actorName) ? $"Player #{clientActorNumber}" : actorName.Trim();

                // Example with the host at epoch 3: a packet stamped 2 is dropped and triggers a
                // fresh baseline for that client, a packet stamped 4 is dropped without reply, and
                // a packet stamped 0 skips this check.
                if (packetScreenEpoch > 0 && packetScreenEpoch != _hostScreenEpoch)
                {
                    // Лишь устаревший клиент получает актуальную сессию. Будущий эпох опубликует будущий
                    // хост; если этот хост ещё прежний — тихо игнорируется.
                    if (packetScreenEpoch < _hostScreenEpoch && clientActorNumber > 0)
                        SendTerminalUiToActor(clientActorNumber);
                    return;
                }

                bool allowShared = shared != UiSyncMask.None;
                // Duplicate check per actor: if the last accepted value is 4, a packet with 4 or 3
                // is refused and 5 is accepted and stored. Sequence 0 passes unchecked and is not
                // stored.
                if (allowShared && sharedSeq > 0)
                {
                    if (_lastClientSharedSeqByActor.TryGetValue(clientActorNumber, out int lastShared) &&
                        sharedSeq <= lastShared)
                        allowShared = false;
                    else
                        _lastClientSharedSeqByActor[clientActorNumber] = sharedSeq;
                }

                bool allowPointer = hasPointer;
                // Pointer sequences are checked the same way against their own map.
                if (allowPointer && pointerSeq > 0)
                {
                    if (_lastClientPointerSeqByActor.TryGetValue(clientActorNumber, out int lastPointer) &&
                        pointerSeq <= lastPointer)
                        allowPointer = false;
                    else
                        _lastClientPointerSeqByActor[clientActorNumber] = pointerSeq;
                }

                // Only the parts that passed go forward. If neither passed, nothing changes and
                // nothing is sent.
                UiSyncMask appliedMask = (allowShared ? shared : UiSyncMask.None) | (allowPointer ? UiSyncMask.Pointer : UiSyncMask.None);
                if (appliedMask == UiSyncMask.None)
                    return; // Stale packet: do not reorder the host-owned terminal.

                // The host sequence advances only for accepted shared changes, and the same number
                // goes into the rebroadcast and the ack.
                int authoritativeSeq = allowShared ? ++TerminalUi.Sequence : 0;

                if (allowShared)
                    ApplyTerminalUiSharedFields(shared, activeTab, warehouseScrollY, blackMarketScrollY, dismissedHackResultId, expInspectKind, expInspectNode, expInspectStep, clientActorNumber, warehouseSortMode, hackAllArmed);

                bool pointerChanged = false;
                if (allowPointer)
                {
                    // The change is judged against the previous overlay before it is overwritten.
                    // A cursor turning inactive, becoming active or hovering a different button
                    // counts as a change and is rebroadcast reliably; movement over the same
                    // button goes unreliably.
                    bool pointerWasActive = TerminalUi.RemotePointers.TryGetValue(clientActorNumber, out var prevPointer) && prevPointer.CursorActive;
                    int previousHoveredButtonSyncId = pointerWasActive ? prevPointer.HoveredButtonSyncId : -1;
                    pointerChanged = !cursorActive || !pointerWasActive || hoveredButtonSyncId != previousHoveredButtonSyncId;
                    UpdateRemotePointer(clientActorNumber, clientActorName, hoveredButtonSyncId, cursorX, cursorY, cursorActive);
                }

                // The rebroadcast skips the author and the host itself. It carries the host's
                // post-apply fields along with the author's own sequence numbers, so other clients
                // can order that author's pointer samples.
                int[] others = GetOtherActorsExcluding(clientActorNumber);
                if (others.Length > 0)
                {
                    object[] rebroadcast = BuildTerminalUiPayload(
                        appliedMask,
                        authoritativeSeq,
                        clientActorNumber,
                        clientActorName,
                        TerminalUi.ActiveTab,
                        TerminalUi.WarehouseScrollY,
                        TerminalUi.BlackMarketScrollY,
                        TerminalUi.DismissedHackResultId,
                        TerminalUi.ExpInspectKind,
                        TerminalUi.ExpInspectNode,
                        TerminalUi.ExpInspectStep,
                        hoveredButtonSyncId,
                        cursorX,
                        cursorY,
                        cursorActive,
                        sharedSeq,
                        pointerSeq,
                        screenEpoch: _hostScreenEpoch,
                        warehouseSortMode: TerminalUi.WarehouseSortMode,
                        hackAllArmed: TerminalUi.HackAllArmed);
                    SendOptions options = (allowShared || pointerChanged) ? SendOptions.SendReliable : SendOptions.SendUnreliable;
                    PhotonNetwork.RaiseEvent(PhotonEventCode, rebroadcast,
                        new RaiseEventOptions { TargetActors = others }, options);
                }

                // Прицельное подтверждение автору shared-мутации (ack loop орудует только по ackActor == локальному).
                if (allowShared && sharedSeq > 0 && clientActorNumber > 0 && clientActorNumber != GetLocalActorNumber())
                {
                    // The ack has an empty mask, names the author in ackActor and echoes the
                    // author's sharedSeq. The client uses it to advance its acked counter and then
                    // stops processing the packet.
                    object[] ackPayload = BuildTerminalUiPayload(
                        UiSyncMask.None,
                        authoritativeSeq,
                        GetLocalActorNumber(),
                        GetLocalActorName(),
                        TerminalUi.ActiveTab,
                        TerminalUi.WarehouseScrollY,
                        TerminalUi.BlackMarketScrollY,
                        TerminalUi.DismissedHackResultId,
                        TerminalUi.ExpInspectKind,
                        TerminalUi.ExpInspectNode,
                        TerminalUi.ExpInspectStep,
                        -1,
                        0f,
                        0f,
                        false,
                        0,
                        0,
                        _hostScreenEpoch,
                        clientActorNumber,
                        sharedSeq,
                        warehouseSortMode: TerminalUi.WarehouseSortMode,
                        hackAllArmed: TerminalUi.HackAllArmed);
                    PhotonNetwork.RaiseEvent(PhotonEventCode, ackPayload,
                        new RaiseEventOptions { TargetActors = new[] { clientActorNumber } }, SendOptions.SendReliable);
                }

                // Host listeners receive the applied mask, not the mask the client sent.
                OnTerminalUiChanged?.Invoke();
                OnTerminalUiDeltaReceived?.Invoke(appliedMask);
            }
            else
            {
                // From here on this peer is a client, and anything from a sender other than the
                // master is ignored. Traffic with sender 0, or received outside a room, counts as
                // coming from the master.
                if (rejectNonMasterSource) return;

                if (packetScreenEpoch > 0)
                {
                    // Client epoch example with 3 known: a packet stamped 2 is dropped, 3 is
                    // processed, and 4 first moves the client to epoch 4, clearing pending state
                    // because an epoch was already known.
                    if (TerminalUi.ScreenEpoch > 0 && packetScreenEpoch < TerminalUi.ScreenEpoch) return;
                    if (packetScreenEpoch > TerminalUi.ScreenEpoch) AdvanceClientScreenEpoch(packetScreenEpoch);
                }

                int localActor = GetLocalActorNumber();

                // An ack addressed to this client raises the acked counter without ever lowering
                // it and lifts the UI sequence to the host's value. A pure ack with no fields ends
                // here.
                if (ackActor == localActor && ackSharedSeq > 0)
                {
                    _lastAckedSharedOutSeq = Math.Max(_lastAckedSharedOutSeq, ackSharedSeq);
                    if (seq > 0) TerminalUi.Sequence = Math.Max(TerminalUi.Sequence, seq);
                    if (mask == UiSyncMask.None) return; // Pure ack.
                }

                bool isFullBaseline = mask == UiSyncMask.All;
                // The host's rebroadcast of this client's own change is skipped because local
                // state already holds it. A full baseline is still applied even when it names this
                // client.
                if (PhotonNetwork.InRoom && actorNumber == localActor && !isFullBaseline)
                    return; // Local styling uses local snapshot; full replay may restore state after deselect.

                bool primeFromBaseline = isFullBaseline;
                UiSyncMask overlayRestore = UiSyncMask.None;

                if (shared != UiSyncMask.None)
                {
                    bool overlayAccepted = false;

                    if (primeFromBaseline)
                    {
                        // A baseline primes the UI only if the local user has not edited it this
                        // scene and either no baseline was taken yet or this one is newer.
                        // Otherwise only the sequence moves up, so a local edit made before the
                        // baseline is not overwritten.
                        bool needsBaselinePrime = !_clientEditedUiThisScene &&
                                                 (!_terminalUiSyncedThisScene || seq > TerminalUi.Sequence);
                        if (needsBaselinePrime)
                            overlayAccepted = true;
                        else if (seq > TerminalUi.Sequence)
                            TerminalUi.Sequence = seq;

                        // Marked as synced even when the baseline was not applied, so later
                        // baselines with the same sequence are ignored.
                        _terminalUiSyncedThisScene = true;
                    }
                    else if (seq == 0 || seq > TerminalUi.Sequence)
                    {
                        // A delta is accepted when it is newer than the last host sequence, or
                        // when it carries 0. Example: with Sequence at 7, a delta stamped 7 is
                        // dropped and one stamped 8 is applied.
                        overlayAccepted = true;
                    }

                    if (overlayAccepted)
                    {
                        if (seq > 0)
                            TerminalUi.Sequence = Math.Max(TerminalUi.Sequence, seq);
                        // The author recorded here is the actor named in the payload.
                        ApplyTerminalUiSharedFields(shared, activeTab, warehouseScrollY, blackMarketScrollY, dismissedHackResultId, expInspectKind, expInspectNode, expInspectStep, actorNumber, warehouseSortMode, hackAllArmed);
                        overlayRestore |= shared;
                    }
                }

                if (hasPointer && actorNumber != localActor)
                {
                    // A remote cursor sample is applied when it is unsequenced, part of a
                    // baseline, the first from that actor, or newer than the last one applied.
                    bool pointerAccepted = pointerSeq == 0 || primeFromBaseline
                        || !_lastRemotePointerSeqByActor.TryGetValue(actorNumber, out int lastRemote)
                        || pointerSeq > lastRemote;
                    if (pointerAccepted)
                    {
                        if (pointerSeq > 0)
                            _lastRemotePointerSeqByActor[actorNumber] = pointerSeq;
                        UpdateRemotePointer(actorNumber, actorName, hoveredButtonSyncId, cursorX, cursorY, cursorActive);
                        overlayRestore |= UiSyncMask.Pointer;
                    }
                }

                // Listeners hear only about parts that were actually applied; a fully rejected
                // packet raises nothing.
                if (overlayRestore != UiSyncMask.None)
                {
                    OnTerminalUiChanged?.Invoke();
                    OnTerminalUiDeltaReceived?.Invoke(overlayRestore);
                }
            }
        }

        /// <summary>All joined actors except the host and one excluded actor.</summary>
        private static int[] GetOtherActorsExcluding(int excludedActorNumber)
        {
            // Two passes, first counting and then filling, so the array has exactly the right
            // length. Null entries are skipped, and an empty array comes back when no one is left.
            if (!PhotonNetwork.InRoom) return Array.Empty<int>();

            Photon.Realtime.Player[] others = PhotonNetwork.PlayerListOthers;
            if (others == null || others.Length == 0) return Array.Empty<int>();

            int count = 0;
            for (int i = 0; i < others.Length; i++)
            {
                if (others[i] != null && others[i].ActorNumber != excludedActorNumber)
                    count++;
            }

            if (count == 0) return Array.Empty<int>();

            int[] result = new int[count];
            int write = 0;
            for (int i = 0; i < others.Length; i++)
            {
                if (others[i] != null && others[i].ActorNumber != excludedActorNumber)
                    result[write++] = others[i].ActorNumber;
            }

            return result;
        }

        // ------------------------------------------------------------------
        // Snapshot transport (reliable, unrestricted size via chunking)
        // ------------------------------------------------------------------
        private void SendSnapshotBytes(RaiseEventOptions options, string targetDesc)
        {
            // Serialization, compression and send failures are logged and swallowed, so callers
            // keep running.
            try
            {
                string json = JsonConvert.SerializeObject(CurrentState);
                byte[] gz = CompressUtf8(json);

                // Монотонная последовательность снимков хоста. Клиент применяет только более новый —
                // иначе поздний/зачастую сжатый пакет старой ревизии откатил бы авторитетное состояние,
                // и терминал визуально «переключал» вкладки уже после присланного ответа именно.
                int snapshotSeq = ++_hostSnapshotSeq;

                // A small snapshot goes as one event of op, gzip bytes and seq. A larger one is
                // split, and every chunk of the transfer carries the same transfer id, chunk count
                // and seq.
                if (gz.Length <= MaxChunkBytes)
                {
                    // Un-chunked path: same 3-element wire format the client already handles.
                    object[] packet = { (byte)MarketNetOp.SyncSnapshot, gz, snapshotSeq };
                    bool ok = PhotonNetwork.RaiseEvent(PhotonEventCode, packet, options, SendOptions.SendReliable);
                    Plugin.Log.LogInfo($"[MarketSync] Sent SyncSnapshot rev={CurrentState.Revision} seq={snapshotSeq} items={CurrentState.Warehouse.Count} ({gz.Length}B gz) -> {targetDesc} (ok={ok})");
                }
                else
                {
                    // The transfer id mixes revision, sequence and tick count with unchecked
                    // arithmetic, so overflow wraps instead of throwing; receivers only compare it
                    // for equality.
                    int transferId = unchecked(CurrentState.Revision * 1009 + snapshotSeq * 31 + Environment.TickCount);
                    // Ceiling division: 45,000 bytes give (45,000 + 19,999) / 20,000 = 3 chunks of
                    // 20,000, 20,000 and 5,000 bytes.
                    int chunkCount = (gz.Length + MaxChunkBytes - 1) / MaxChunkBytes;
                    for (int i = 0; i < chunkCount; i++)
                    {
                        int offset = i * MaxChunkBytes;
                        int len = Math.Min(MaxChunkBytes, gz.Length - offset);
                        // Copied into a fresh array, so each event carries only its own slice.
                        byte[] slice = new byte[len];
                        Buffer.BlockCopy(gz, offset, slice, 0, len);
                        object[] chunkPacket = { (byte)MarketNetOp.SyncSnapshotChunk, transferId, i, chunkCount, slice, snapshotSeq };
                        PhotonNetwork.RaiseEvent(PhotonEventCode, chunkPacket, options, SendOptions.SendReliable);
                    }
                    Plugin.Log.LogInfo($"[MarketSync] Sent Chunked SyncSnapshot rev={CurrentState.Revision} seq={snapshotSeq} items={CurrentState.Warehouse.Count} ({gz.Length}B gz in {chunkCount} chunks) -> {targetDesc}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[MarketSync] Failed sending SyncSnapshot to {targetDesc}: {ex}");
            }
        }

        /// <summary>
        /// Per-session counter for this peer's outgoing shared UI changes; on the host it also
        /// numbers the baselines sent on spawn and on reset.
        /// </summary>
        private int _localSharedOutSeq;
        /// <summary>
        /// Highest shared sequence the host has confirmed for this client, compared against the
        /// pending scroll tokens.
        /// </summary>
        private int _lastAckedSharedOutSeq;
        /// <summary>
        /// Shared sequence of the last warehouse scroll sent; 0 means none is pending.
        /// </summary>
        private int _pendingWarehouseScrollSharedSeq;
        private int _pendingBlackMarketScrollSharedSeq;
        /// <summary>
        /// Outgoing pointer counter, kept separate so cursor samples do not use up shared sequence
        /// numbers.
        /// </summary>
        private int _localPointerOutSeq;

        /// <summary>
        /// Монотонная последовательность объявлений о смене снимка: только более новые доходят до UI.
        /// Сбрасывается вместе со сменой сессии (<see cref="ResetRoomSessionState"/>), иначе
        /// пакет новой пары хоста отбрасывается старыми счётчиками.
        /// </summary>
        private int _hostSnapshotSeq;
        /// <summary>
        /// Client side: sequence of the last applied snapshot. An equal sequence is still applied,
        /// a lower positive one is dropped, and 0 bypasses the check.
        /// </summary>
        private int _highestAppliedSnapshotSeq;

        // ------------------------------------------------------------------
        // HUD notice helpers (layered above base UIBigMessage)
        // ------------------------------------------------------------------
        public void BroadcastHudNotice(string en, string ru, string colorHex = "#FFFFFF")
        {
            // Shown locally on every caller first. Only a multiplayer host in a room forwards it,
            // as JSON carrying both texts, so each client picks its own language.
            ShowLocalHudNotice(en, ru, colorHex);
            if (!SemiFunc.IsMasterClient() || !SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            string payload = JsonConvert.SerializeObject(new HudNoticePayload { En = en, Ru = ru, ColorHex = colorHex });
            SendEvent((byte)MarketNetOp.ShowHudNotice, payload, ReceiverGroup.Others);
        }

        // ------------------------------------------------------------------
        // Shield barrier drone sync (host -> clients)
        // ------------------------------------------------------------------
        public void BroadcastShieldHit(int droneViewId, int targetViewId, Vector3 contactPoint, float chargePercent, bool shattered)
        {
            // Host only. The vector is flattened into three floats, giving eight elements that the
            // receiver reads by position after checking there are at least eight.
            if (!SemiFunc.IsMasterClient() || !SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            try
            {
                object[] payload = {
                    (byte)MarketNetOp.ShieldDroneHit,
                    droneViewId,
                    targetViewId,
                    contactPoint.x, contactPoint.y, contactPoint.z,
                    chargePercent,
                    shattered
                };
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(PhotonEventCode, payload, opts, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[MarketSync] BroadcastShieldHit failed: {ex}");
            }
        }

        /// <summary>
        /// Same host-only route as hits; the reliable flag lets callers send unreliably, and
        /// failures are logged as a warning with the message only.
        /// </summary>
        public void BroadcastShieldState(int droneViewId, float chargePercent, bool isBroken, bool reliable)
        {
            if (!SemiFunc.IsMasterClient() || !SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            try
            {
                object[] payload = { (byte)MarketNetOp.ShieldDroneState, droneViewId, chargePercent, isBroken };
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(
                    PhotonEventCode,
                    payload,
                    opts,
                    reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MarketSync] BroadcastShieldState failed: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Crypto case HUD badges (authoritative extract count → clients)
        // ------------------------------------------------------------------
        /// <summary>Локально (ивент при издании) + клиенты: teal-бейдж HUD на каждом без изменений ванильного.</summary>
        public void BroadcastCryptoCaseHudBadge()
        {
            // The badge is added locally before the host-only send. Clients add theirs on
            // CryptoCaseExtractedHud, which carries an empty payload.
            Crypto.CryptoCaseHudBadge.AddExtractedBadge();
            if (!SemiFunc.IsMasterClient() || !SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            SendEvent((byte)MarketNetOp.CryptoCaseExtractedHud, string.Empty, ReceiverGroup.Others);
        }

        // ------------------------------------------------------------------
        // Low-level helpers
        // ------------------------------------------------------------------
        public void SendToMaster(MarketNetOp op, string payload = "")
        {
            // On the host or in singleplayer the request is handled in place, with the local
            // player's name and sender 0, so a RequestSnapshot there leads to BroadcastSnapshot.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HandleMasterRequest(op, payload, GetLocalPlayerName());
                return;
            }

            SendEvent((byte)op, payload, ReceiverGroup.MasterClient);
        }

        /// <summary>
        /// Generic two-element packet of op and string payload, always sent reliably. Nothing is
        /// sent outside a room, and a false return or an exception is logged rather than thrown.
        /// </summary>
        private static void SendEvent(byte opCode, string payload, ReceiverGroup receivers)
        {
            if (!PhotonNetwork.InRoom) return;
            try
            {
                object[] content = { opCode, payload };
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = receivers };
                bool ok = PhotonNetwork.RaiseEvent(PhotonEventCode, content, opts, SendOptions.SendReliable);
                if (!ok)
                    Plugin.Log.LogWarning($"[MarketSync] RaiseEvent op={(MarketNetOp)opCode} -> {receivers} returned false.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[MarketSync] RaiseEvent op={(MarketNetOp)opCode} failed: {ex}");
            }
        }

        void OnPhotonEventReceived(EventData photonEvent)
        {
            // Other event codes are ignored, and the content must be an object array of at least
            // two elements.
            if (photonEvent.Code != PhotonEventCode) return;
            if (photonEvent.CustomData is not object[] data || data.Length < 2) return;
            HandleMarketEventData(data, photonEvent.Sender);
        }

        /// <summary>Internal entry-point для IL-тестов, которые инжектят сообщения без реального Photon.</summary>
        internal void HandleMarketEventData(object[] data, int senderActorNumber)
        {
            try
            {
                // Convert.ToByte accepts any numeric type for the op code; a value that matches no
                // case is ignored.
                MarketNetOp op = (MarketNetOp)Convert.ToByte(data[0]);
                // True only for a real remote sender who is not the current master. Outside a
                // room, or with sender 0, it is false, so messages reserved for the host's output
                // are then accepted.
                bool senderIsNotMaster = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null
                    && senderActorNumber > 0 && senderActorNumber != PhotonNetwork.MasterClient.ActorNumber;

                switch (op)
                {
                    case MarketNetOp.SyncSnapshot:
                        // The master ignores snapshots, and clients accept them only from the
                        // master.
                        if (SemiFunc.IsMasterClient() || senderIsNotMaster) return; // authenticity: only real host
                        int snapshotSeq = data.Length >= 3 && data[2] is int seqValue ? seqValue : 0;
                        // Старый (обогнавший новый) пакет сознательно отбрасывается: иначе явная смена
                        // вкладки, прилетевшая раньше прежнего снимка, затёрлась бы обратно.
                        if (snapshotSeq > 0 && snapshotSeq < _highestAppliedSnapshotSeq) return;
                        // Полновесный снимок перекрывает оставшийся в работе chunked-перенос.
                        if (snapshotSeq == 0 || snapshotSeq >= _activeTransferSnapshotSeq)
                        {
                            // A whole snapshot with seq 0, or with a seq at least that of the
                            // transfer in progress, drops the partial chunk buffer.
                            _activeTransferId = -1;
                            _activeTransferSnapshotSeq = 0;
                            _receivedChunks = null;
                        }
                        string incomingJson;
                        // The payload is either the gzip bytes from SendSnapshotBytes or plain
                        // JSON text.
                        if (data[1] is byte[] gz)
                            incomingJson = DecompressUtf8(gz);
                        else if (data[1] is string str)
                            incomingJson = str;
                        else
                        {
                            Plugin.Log.LogWarning($"[MarketSync] Unexpected SyncSnapshot payload type: {data[1]?.GetType().Name}");
                            return;
                        }
                        ApplyIncomingSnapshotJson(incomingJson, snapshotSeq);
                        break;

                    case MarketNetOp.SyncSnapshotChunk:
                        // Index, count and bytes are validated before use, and a bad chunk is
                        // dropped without touching the buffer.
                        if (SemiFunc.IsMasterClient() || senderIsNotMaster || data.Length < 5) return;

                        int transferId = Convert.ToInt32(data[1]);
                        int chunkIndex = Convert.ToInt32(data[2]);
                        int chunkCount = Convert.ToInt32(data[3]);
                        int chunkSnapshotSeq = data.Length >= 6 && data[5] is int csseq ? csseq : 0;
                        if (data[4] is not byte[] chunkBytes || chunkCount <= 0 || chunkIndex < 0 || chunkIndex >= chunkCount)
                            return;
                        if (chunkSnapshotSeq > 0 && chunkSnapshotSeq < _highestAppliedSnapshotSeq) return;

                        // A different transfer id or chunk count starts a new buffer, unless its
                        // seq is below that of the transfer in progress, in which case the chunk
                        // is dropped.
                        if (_activeTransferId != transferId || _expectedChunks != chunkCount || _receivedChunks == null)
                        {
                            if (chunkSnapshotSeq > 0 && _activeTransferSnapshotSeq > 0 &&
                                chunkSnapshotSeq < _activeTransferSnapshotSeq)
                                return;
                            _activeTransferId = transferId;
                            _activeTransferSnapshotSeq = chunkSnapshotSeq;
                            _expectedChunks = chunkCount;
                            _receivedChunks = new byte[chunkCount][];
                        }

                        // A repeated index overwrites the earlier copy.
                        _receivedChunks[chunkIndex] = chunkBytes;

                        // Every arrival rescans all slots, and nothing is assembled until each
                        // slot is filled. For example, chunks 0 and 2 of 3 wait for chunk 1.
                        bool complete = true;
                        int totalLen = 0;
                        for (int i = 0; i < chunkCount; i++)
                        {
                            if (_receivedChunks[i] == null) { complete = false; break; }
                            totalLen += _receivedChunks[i].Length;
                        }
                        if (!complete) return;

                        byte[] assembled = new byte[totalLen];
                        int writePos = 0;
                        for (int i = 0; i < chunkCount; i++)
                        {
                            byte[] part = _receivedChunks[i];
                            Buffer.BlockCopy(part, 0, assembled, writePos, part.Length);
                            writePos += part.Length;
                        }

                        // Transfer state is cleared before decompressing, so a failure there
                        // leaves no half-used buffer behind.
                        _activeTransferId = -1;
                        _activeTransferSnapshotSeq = 0;
                        _receivedChunks = null;

                        string assembledJson = DecompressUtf8(assembled);
                        ApplyIncomingSnapshotJson(assembledJson, chunkSnapshotSeq);
                        break;

                    case MarketNetOp.RequestSnapshot:
                        // Only the host answers, and a request without a sender number gets a
                        // broadcast instead of a targeted reply.
                        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                        if (senderActorNumber > 0)
                            SendSnapshotToActor(senderActorNumber);
                        else
                            BroadcastSnapshot();
                        break;

                    case MarketNetOp.RequestSellItem:
                    case MarketNetOp.RequestSellAll:
                    case MarketNetOp.RequestSellProfitable:
                    case MarketNetOp.RequestHackItem:
                    case MarketNetOp.RequestHackAll:
                    case MarketNetOp.RequestUnlockBlackMarket:
                    case MarketNetOp.RequestBuyBlackMarketItem:
                    case MarketNetOp.RequestUpgradeExpeditionNode:
                    case MarketNetOp.RequestBuyEscalationStep:
                        // Game actions run only on the host. The payload is the string in element
                        // 1, or empty if it is not a string, and the actor name comes from the
                        // room roster.
                        if (SemiFunc.IsMasterClientOrSingleplayer())
                        {
                            string payload = data[1] as string ?? string.Empty;
                            string senderName = ResolveActorName(senderActorNumber);
                            HandleMasterRequest(op, payload, senderName, senderActorNumber);
                        }
                        break;

                    case MarketNetOp.ShowHudNotice:
                        // The notice JSON is deserialized, and a null result shows nothing.
                        if (SemiFunc.IsMasterClient() || senderIsNotMaster) return;
                        string noticeJson = data[1] as string ?? string.Empty;
                        HudNoticePayload notice = JsonConvert.DeserializeObject<HudNoticePayload>(noticeJson);
                        if (notice != null)
                            ShowLocalHudNotice(notice.En, notice.Ru, notice.ColorHex);
                        break;

                    case MarketNetOp.ShieldDroneHit:
                        // The Convert calls accept whatever numeric types the payload holds, and
                        // short packets are dropped.
                        if (SemiFunc.IsMasterClient() || senderIsNotMaster || data.Length < 8) return;
                        int hitDroneView = Convert.ToInt32(data[1]);
                        int hitTargetView = Convert.ToInt32(data[2]);
                        Vector3 hitPoint = new Vector3(Convert.ToSingle(data[3]), Convert.ToSingle(data[4]), Convert.ToSingle(data[5]));
                        float hitCharge = Convert.ToSingle(data[6]);
                        bool hitShattered = Convert.ToBoolean(data[7]);
                        Drones.ShieldBarrierDrone.HandleRemoteImpact(hitDroneView, hitTargetView, hitPoint, hitCharge, hitShattered);
                        break;

                    case MarketNetOp.ShieldDroneState:
                        if (SemiFunc.IsMasterClient() || senderIsNotMaster || data.Length < 4) return;
                        int stateDroneView = Convert.ToInt32(data[1]);
                        float stateCharge = Convert.ToSingle(data[2]);
                        bool stateBroken = Convert.ToBoolean(data[3]);
                        Drones.ShieldBarrierDrone.HandleRemoteState(stateDroneView, stateCharge, stateBroken);
                        break;

                    case MarketNetOp.CryptoCaseExtractedHud:
                        if (SemiFunc.IsMasterClient() || senderIsNotMaster) return;
                        Crypto.CryptoCaseHudBadge.AddExtractedBadge();
                        break;

                    case MarketNetOp.TerminalUiSync:
                        // The source check is passed on, and the handler uses it only on its
                        // client path, so the host accepts UI packets from any client.
                        HandleTerminalUiSyncEvent(data, senderActorNumber, senderIsNotMaster);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[MarketSync] OnPhotonEventReceived error: {ex}");
            }
        }

        /// <summary>
        /// Empty JSON or a null deserialization result is ignored. The seq check runs before
        /// deserializing, so the highest seq is recorded even when deserialization then yields
        /// null.
        /// </summary>
        private void ApplyIncomingSnapshotJson(string json, int snapshotSeq = 0)
        {
            if (string.IsNullOrEmpty(json)) return;

            if (snapshotSeq > 0)
            {
                if (snapshotSeq < _highestAppliedSnapshotSeq) return;
                _highestAppliedSnapshotSeq = snapshotSeq;
            }

            HubSnapshot incoming = JsonConvert.DeserializeObject<HubSnapshot>(json);
            if (incoming == null) return;
            if (incoming.Expeditions == null) incoming.Expeditions = new ExpeditionState();

            CurrentState = incoming;
            // Applying any snapshot ends the client's request loop for this scene.
            _clientSyncedThisScene = true;
            SnapshotUpdated?.Invoke(CurrentState);
            MarketManager.RefreshCurrencyUI();
            Plugin.Log.LogInfo($"[MarketSync] Client synced snapshot rev={incoming.Revision} seq={snapshotSeq} warehouse={incoming.Warehouse.Count} esc={incoming.Expeditions.EscalationLevel}");
        }

        /// <summary>
        /// Host-side dispatcher: routes each request op to MarketManager.Instance or
        /// BlackMarketService with the payload and the acting player's name; ops not listed do
        /// nothing.
        /// </summary>
        void HandleMasterRequest(MarketNetOp op, string payload, string actorName, int senderActor = 0)
        {
            switch (op)
            {
                case MarketNetOp.RequestSnapshot:
                    if (senderActor > 0)
                        SendSnapshotToActor(senderActor);
                    else
                        BroadcastSnapshot();
                    break;
                case MarketNetOp.RequestSellItem:        MarketManager.Instance.SellItem(payload, actorName);              break;
                case MarketNetOp.RequestSellAll:         MarketManager.Instance.SellAll(actorName);                        break;
                case MarketNetOp.RequestSellProfitable:  MarketManager.Instance.SellProfitable(actorName);                 break;
                case MarketNetOp.RequestHackItem:        MarketManager.Instance.StartHackOrInspect(payload, actorName);   break;
                case MarketNetOp.RequestHackAll:         MarketManager.Instance.HackAll(payload, actorName);              break;
                case MarketNetOp.RequestUnlockBlackMarket:      MarketManager.Instance.UnlockBlackMarketByPayment(actorName);    break;
                case MarketNetOp.RequestBuyBlackMarketItem:     BlackMarketService.ExecutePurchase(payload, actorName);          break;
                case MarketNetOp.RequestUpgradeExpeditionNode:  MarketManager.Instance.UpgradeExpeditionNode(payload, actorName); break;
                case MarketNetOp.RequestBuyEscalationStep:      MarketManager.Instance.BuyEscalationStep(payload, actorName);    break;
            }
        }

        // ------------------------------------------------------------------
        // Compression helpers
        // ------------------------------------------------------------------
        internal static byte[] CompressUtf8(string text)
        {
            // The inner using disposes the GZipStream before ToArray runs, which writes out the
            // remaining compressed data and the gzip trailer. leaveOpen keeps the MemoryStream
            // usable for that read.
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        internal static string DecompressUtf8(byte[] compressed)
        {
            // Inflates the whole stream into memory, then decodes it as UTF-8, the encoding
            // CompressUtf8 uses.
            using (MemoryStream ms = new MemoryStream(compressed))
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream outStream = new MemoryStream())
            {
                gz.CopyTo(outStream);
                return System.Text.Encoding.UTF8.GetString(outStream.ToArray());
            }
        }

        // ------------------------------------------------------------------
        // Actor / name resolution
        // ------------------------------------------------------------------
        private static string GetLocalPlayerName() => PhotonNetwork.LocalPlayer?.NickName ?? PlayerAvatar.instance?.playerName ?? "Player";

        /// <summary>
        /// Prefers the room's nickname for the actor, then the payload name, then Player #n; the
        /// names found are trimmed.
        /// </summary>
        private static string ResolveActorName(int actorNumber, string fallbackPayloadName = null)
        {
            Photon.Realtime.Player actor = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber);
            if (!string.IsNullOrWhiteSpace(actor?.NickName)) return actor.NickName.Trim();
            if (!string.IsNullOrWhiteSpace(fallbackPayloadName)) return fallbackPayloadName.Trim();
            return $"Player #{actorNumber}";
        }

        private static void ShowLocalHudNotice(string en, string ru, string colorHex)
        {
            // Picks the Russian text when that language is active and English otherwise; a colour
            // that fails to parse falls back to white.
            string text = ModLocalization.CurrentLanguage == ModLanguage.Russian ? ru : en;
            if (!ColorUtility.TryParseHtmlString(colorHex, out Color color)) color = Color.white;
            SemiFunc.UIBigMessage(text, string.Empty, 20f, color, color);
        }

        // Chunked snapshot reassembly
        private int _activeTransferSnapshotSeq;
        /// <summary>
        /// Chunk count of the transfer in progress; a chunk with a different count starts a new
        /// buffer.
        /// </summary>
        private int _expectedChunks;
        /// <summary>
        /// One slot per chunk index, each null until that chunk arrives; the whole array is null
        /// when no transfer is in progress.
        /// </summary>
        private byte[][] _receivedChunks;
    }
}
