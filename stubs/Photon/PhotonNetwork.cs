// Stand-in for Photon.Pun's PhotonNetwork and PUN behaviours: one in-process room where this machine is the master client.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPCAttribute : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    // Prefabs that PhotonNetwork.Instantiate finds by name (PUN's default pool reads them from Resources).
    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public static class PhotonNetwork
    {
        static readonly List<object> Targets = new List<object>();
        static readonly List<(EventData e, int frame)> Queue = new List<(EventData, int)>();
        static int lastActor = 1;
        static PhotonHandler handler;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static DefaultPool PrefabPool { get; set; } = new DefaultPool();
        public static Player LocalPlayer { get; } = new Player("Player", 1, true);
        public static Room CurrentRoom { get; private set; } = NewRoom();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static bool OfflineMode { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => InRoom;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        static Room NewRoom()
        {
            var room = new Room("StandIn") { MasterClientId = LocalPlayer.ActorNumber };
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            return room;
        }

        public static void AddCallbackTarget(object target) { if (!Targets.Contains(target)) Targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        // Live callback targets of type T (targets that are destroyed Unity objects are dropped).
        static List<T> TargetsOf<T>()
        {
            Targets.RemoveAll(t => t is UnityEngine.Object o && o == null);
            return Targets.OfType<T>().ToList();
        }

        // For the Host's `join NAME`: a remote player enters the room (the next actor number); null when the room is full.
        public static Player AddPlayer(string nickName, string userId = null)
        {
            if (CurrentRoom == null || (CurrentRoom.MaxPlayers > 0 && CurrentRoom.PlayerCount >= CurrentRoom.MaxPlayers)) return null;
            var p = new Player(nickName, ++lastActor, false, userId);
            CurrentRoom.Players[p.ActorNumber] = p;
            Console.WriteLine($"[photon] {p} entered the room");
            foreach (var t in TargetsOf<IInRoomCallbacks>()) t.OnPlayerEnteredRoom(p);
            return p;
        }

        // The master client removes a remote player from the room.
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal || !CurrentRoom.Players.Remove(kickPlayer.ActorNumber)) return false;
            Console.WriteLine($"[photon] {kickPlayer} left the room (connection closed)");
            foreach (var t in TargetsOf<IInRoomCallbacks>()) t.OnPlayerLeftRoom(kickPlayer);
            return true;
        }

        // The actors in the room that a receiver group or a target actor list reaches.
        internal static List<int> Receivers(ReceiverGroup to, int[] targetActors)
        {
            if (targetActors != null) return targetActors.Distinct().Where(a => CurrentRoom.Players.ContainsKey(a)).ToList();
            return PlayerList.Where(p => to == ReceiverGroup.All || (to == ReceiverGroup.Others ? !p.IsLocal : p.IsMasterClient))
                .Select(p => p.ActorNumber).ToList();
        }

        // Prints what is meant for other actors; returns whether this machine is among the receivers.
        internal static bool Route(List<int> actors, string what)
        {
            NetworkingClient.LoadBalancingPeer.Count(true);
            var others = actors.Where(a => a != LocalPlayer.ActorNumber).ToList();
            if (others.Count > 0) Console.WriteLine($"[photon] {what} -> actor{(others.Count > 1 ? "s" : "")} {string.Join(", ", others)}");
            return others.Count < actors.Count;
        }

        // Queues the event; the local receivers get it at the start of the next frame.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var to = Receivers(raiseEventOptions?.Receivers ?? ReceiverGroup.Others, raiseEventOptions?.TargetActors);
            if (Route(to, $"event {eventCode} ({Show(eventContent)})"))
                Queue.Add((new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber }, Time.frameCount));
            Handler();
            return true;
        }

        // A payload one level deep for the printout: "Object[] 1397903431, 4, 9, Object[12]".
        static string Show(object o) => o is object[] a
            ? "Object[] " + string.Join(", ", a.Select(x => x is Array y ? $"{y.GetType().GetElementType().Name}[{y.Length}]" : x is string s && s.Length > 40 ? s.Substring(0, 40) + "..." : x?.ToString() ?? "null"))
            : o?.GetType().Name ?? "null";

        // For the Host's `send`: an event a remote player raised for this machine; delivered next frame like any other.
        public static bool ReceiveFrom(int actor, byte eventCode, object eventContent)
        {
            if (CurrentRoom?.GetPlayer(actor) == null || actor == LocalPlayer.ActorNumber) return false;
            Queue.Add((new EventData { Code = eventCode, CustomData = eventContent, Sender = actor }, Time.frameCount));
            Handler();
            return true;
        }

        static void Handler()
        {
            if (handler != null) return;
            var go = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(go);
            handler = go.AddComponent<PhotonHandler>();
        }

        // Delivers the queued events in order to IOnEventCallback targets and NetworkingClient.EventReceived.
        // The hidden PhotonMono object calls it each frame.
        internal static void Deliver(int raisedBefore)
        {
            var due = Queue.Where(q => q.frame < raisedBefore).ToList();
            Queue.RemoveAll(q => q.frame < raisedBefore);
            foreach (var (e, _) in due)
            {
                NetworkingClient.LoadBalancingPeer.Count(false);
                foreach (var t in TargetsOf<IOnEventCallback>())
                    try { t.OnEvent(e); } catch (Exception x) { Console.WriteLine($"[photon] event {e.Code}: {t.GetType().Name}.OnEvent threw {x}"); }
                try { NetworkingClient.OnEvent(e); } catch (Exception x) { Console.WriteLine($"[photon] event {e.Code}: EventReceived threw {x}"); }
            }
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber);

        // A room object: owned by the room, controlled by the master client. Only the master client makes them.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => IsMasterClient ? Spawn(prefabName, position, rotation, 0) : null;

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner)
        {
            if (prefabName == null || !PrefabPool.ResourceCache.TryGetValue(prefabName, out GameObject prefab) || prefab == null)
            {
                Console.WriteLine($"[photon] Failed to load prefab \"{prefabName}\": it is not in PhotonNetwork.PrefabPool.");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) { view.ViewID = PhotonView.NewId(); view.ownerActorNr = owner; }
            return go;
        }
    }

    // Runs the event delivery each frame (PUN's PhotonMono does the same).
    internal class PhotonHandler : MonoBehaviour
    {
        void Update() => PhotonNetwork.Deliver(Time.frameCount);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView view;
        public PhotonView photonView => view != null ? view : (view = GetComponent<PhotonView>());
    }

    // Registers itself for room callbacks while enabled; derived classes override what they need (and call base.OnEnable/OnDisable).
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
}
