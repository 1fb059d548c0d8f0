// Stand-in for Photon.Realtime (Photon's players, rooms and client): the in-process room's model.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    // TargetActors, when set, decides the receivers instead of Receivers.
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
    }

    public class Player
    {
        public Player(string nickName, int actorNumber, bool isLocal, string userId = null)
        {
            NickName = nickName; ActorNumber = actorNumber; IsLocal = isLocal; UserId = userId ?? Guid.NewGuid().ToString();
        }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    // MaxPlayers 0 means no limit, as in Photon.
    public class Room
    {
        public Room(string name, int maxPlayers = 0) { Name = name; MaxPlayers = maxPlayers; }
        public string Name { get; }
        public int MaxPlayers { get; set; }
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player p) ? p : null;
    }

    // The client: EventReceived sees every event delivered to this machine.
    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public event Action<EventData> EventReceived;
        internal void OnEvent(EventData e) => EventReceived?.Invoke(e);
    }

    // Counts the messages this machine sends (events and RPCs) and the events it receives, while stats are enabled.
    public class LoadBalancingPeer
    {
        public bool TrafficStatsEnabled { get; set; }
        public TrafficStatsGameLevel TrafficStatsGameLevel { get; } = new TrafficStatsGameLevel();
        internal void Count(bool outgoing)
        {
            if (!TrafficStatsEnabled) return;
            if (outgoing) TrafficStatsGameLevel.TotalOutgoingMessageCount++; else TrafficStatsGameLevel.TotalIncomingMessageCount++;
        }
    }

    public class TrafficStatsGameLevel
    {
        public int TotalOutgoingMessageCount { get; internal set; }
        public int TotalIncomingMessageCount { get; internal set; }
    }
}
