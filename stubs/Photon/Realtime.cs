// Stand-in for Photon.Realtime (players, rooms, the client object and event options).
// There is no server: the room lives in this process and is set up by PhotonNetwork.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; } = "";
        public bool IsLocal { get; }

        public bool IsMasterClient =>
            Photon.Pun.PhotonNetwork.CurrentRoom != null && Photon.Pun.PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        internal Room(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;
    }

    /// <summary>The client object; events addressed to the local actor are raised through EventReceived.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        /// <summary>When set, the event goes to exactly these actors and Receivers is ignored.</summary>
        public int[] TargetActors;
    }
}
