// Stand-in for Photon.Pun.PhotonNetwork. There is no server: one process holds one room. By default the session is
// offline (OfflineMode: the local actor is master, and no room is joined, as nothing here creates an offline room).
// Tests and the start program make a multiplayer room with CreateRoomForTest, act as another actor with
// DeliverEvent, and read what other actors would receive from SentEvents.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>An event (or RPC, code 200, or room instantiation, code 202) sent to actors other than the local one.</summary>
        public sealed class SentEvent
        {
            public SentEvent(byte code, object content, int[] targetActors, bool reliable)
            {
                Code = code;
                Content = content;
                TargetActors = targetActors;
                Reliable = reliable;
            }

            public byte Code { get; }
            public object Content { get; }
            public int[] TargetActors { get; }
            public bool Reliable { get; }
        }

        /// <summary>Photon's event code for RPCs; recorded content is { viewID, methodName, object[] parameters }.</summary>
        public const byte RpcEventCode = 200;
        /// <summary>Photon's event code for instantiation; recorded content is { prefabName, position, rotation, int[] viewIDs, data }.</summary>
        public const byte InstantiationEventCode = 202;

        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();

        private static readonly LoadBalancingClient Client = new LoadBalancingClient();
        private static Room _room;
        private static string _nickName = "";
        private static Player _localPlayer = new Player(-1, true);
        private static bool _offlineMode;
        private static IPunPrefabPool _prefabPool;

        static PhotonNetwork()
        {
            OfflineMode = true;
        }

        public static LoadBalancingClient NetworkingClient => Client;

        /// <summary>
        /// True makes the local player master without a server; a room is only joined by creating one, so InRoom
        /// stays false. Either way any room is left.
        /// </summary>
        public static bool OfflineMode
        {
            get => _offlineMode;
            set
            {
                _offlineMode = value;
                _room = null;
                _localPlayer = new Player(-1, true) { NickName = _nickName };
            }
        }

        /// <summary>The local player's name; it carries over to every room the player joins.</summary>
        public static string NickName
        {
            get => _nickName;
            set
            {
                _nickName = value ?? "";
                _localPlayer.NickName = _nickName;
            }
        }

        public static bool IsConnected => _offlineMode || _room != null;
        public static bool InRoom => _room != null;
        public static Room CurrentRoom => _room;
        public static Player LocalPlayer => _localPlayer;
        public static Player MasterClient => _room?.GetPlayer(_room.MasterClientId);
        public static bool IsMasterClient => _offlineMode || (_room != null && _room.MasterClientId == _localPlayer.ActorNumber);

        public static Player[] PlayerListOthers => SortedPlayers(true);

        public static IPunPrefabPool PrefabPool
        {
            get => _prefabPool ??= new DefaultPool();
            set => _prefabPool = value;
        }

        /// <summary>
        /// Joins a fresh online room named <paramref name="name"/> as <paramref name="localActor"/>, together with
        /// <paramref name="otherActors"/>. The lowest actor number is the master client.
        /// </summary>
        public static void CreateRoomForTest(string name, int localActor, params int[] otherActors)
        {
            if (localActor <= 0) throw new ArgumentOutOfRangeException(nameof(localActor));
            _offlineMode = false;
            _room = new Room(name);
            _localPlayer = new Player(localActor, true) { NickName = _nickName };
            _room.Players[localActor] = _localPlayer;
            _room.MasterClientId = localActor;
            foreach (int actor in otherActors ?? Array.Empty<int>())
            {
                if (actor <= 0 || _room.Players.ContainsKey(actor)) throw new ArgumentException($"Bad or duplicate actor {actor}.");
                _room.Players[actor] = new Player(actor, false);
                if (actor < _room.MasterClientId) _room.MasterClientId = actor;
            }
        }

        /// <summary>Another actor joins the current room.</summary>
        public static Player AddPlayerForTest(int actor, string nickName = "")
        {
            if (_room == null) throw new InvalidOperationException("Not in a room.");
            if (actor <= 0 || _room.Players.ContainsKey(actor)) throw new ArgumentException($"Bad or duplicate actor {actor}.");
            var player = new Player(actor, false) { NickName = nickName ?? "" };
            _room.Players[actor] = player;
            return player;
        }

        /// <summary>Hands an event to the local EventReceived handlers as if <paramref name="senderActor"/> had raised it.</summary>
        public static void DeliverEvent(byte code, object content, int senderActor)
        {
            Client.OnEvent(new EventData { Code = code, CustomData = CopyContent(content), Sender = senderActor });
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning($"RaiseEvent({eventCode}) failed. Your event is not being sent! Check if your are in a Room.");
                return false;
            }
            if (eventCode >= 200)
            {
                Debug.LogWarning("RaiseEvent() failed. Your event is not being sent. Event Codes must be less than 200.");
                return false;
            }

            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            List<int> targets = options.TargetActors != null
                ? ActorsInRoom(options.TargetActors)
                : ActorsOf(options.Receivers);
            Send(eventCode, eventContent, targets, sendOptions.Reliability);
            if (targets.Contains(_localPlayer.ActorNumber))
                Client.OnEvent(new EventData { Code = eventCode, CustomData = CopyContent(eventContent), Sender = _localPlayer.ActorNumber });
            return true;
        }

        /// <summary>
        /// Master client only: takes the prefab from PrefabPool (which returns it inactive), gives its views room view IDs
        /// and the instantiation data, activates it, and records the instantiation sent to the other actors.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Debug.LogError($"Failed to InstantiateRoomObject prefab: {prefabName}. Client should be in a room. Current connectionStateDetailed: {(IsConnected ? "Connected" : "Disconnected")}");
                return null;
            }
            if (!IsMasterClient)
            {
                Debug.LogError($"Failed to InstantiateRoomObject prefab: {prefabName}. Client is not the MasterClient in this room.");
                return null;
            }

            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;

            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            int[] viewIds = new int[views.Length];
            for (int i = 0; i < views.Length; i++)
            {
                views[i].InstantiationData = data;
                views[i].ViewID = viewIds[i] = PhotonView.AllocateRoomViewId();
            }
            go.SetActive(true);

            Send(InstantiationEventCode, new object[] { prefabName, position, rotation, viewIds, data }, ActorsOf(ReceiverGroup.Others), true);
            return go;
        }

        internal static List<int> ActorsOf(ReceiverGroup receivers)
        {
            var result = new List<int>();
            if (_room == null) return result;
            if (receivers == ReceiverGroup.MasterClient)
            {
                if (_room.Players.ContainsKey(_room.MasterClientId)) result.Add(_room.MasterClientId);
                return result;
            }
            foreach (Player player in SortedPlayers(receivers == ReceiverGroup.Others))
                result.Add(player.ActorNumber);
            return result;
        }

        /// <summary>Records what the actors other than the local one would receive.</summary>
        internal static void Send(byte code, object content, List<int> targets, bool reliable)
        {
            List<int> remote = targets.FindAll(actor => actor != _localPlayer.ActorNumber);
            if (remote.Count > 0)
                SentEvents.Add(new SentEvent(code, CopyContent(content), remote.ToArray(), reliable));
        }

        private static List<int> ActorsInRoom(int[] actors)
        {
            var result = new List<int>();
            if (_room == null) return result;
            foreach (int actor in actors)
                if (_room.Players.ContainsKey(actor) && !result.Contains(actor)) result.Add(actor);
            return result;
        }

        private static Player[] SortedPlayers(bool othersOnly)
        {
            if (_room == null) return Array.Empty<Player>();
            var list = new List<Player>();
            foreach (Player player in _room.Players.Values)
                if (!othersOnly || !player.IsLocal) list.Add(player);
            list.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
            return list.ToArray();
        }

        /// <summary>Each receiver gets its own copy of arrays, as after a real send; other values are passed as they are.</summary>
        internal static object CopyContent(object content)
        {
            switch (content)
            {
                case byte[] bytes:
                    return (byte[])bytes.Clone();
                case object[] items:
                    var copy = new object[items.Length];
                    for (int i = 0; i < items.Length; i++) copy[i] = CopyContent(items[i]);
                    return copy;
                case int[] ints:
                    return (int[])ints.Clone();
                default:
                    return content;
            }
        }
    }
}
