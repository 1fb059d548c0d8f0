// Stand-in for Photon.Pun's PhotonView: a view id per object, its owner, and RPCs run by reflection on this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Live = new Dictionary<int, PhotonView>();
        static int lastId;
        int viewId;
        internal int ownerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;   // made here unless transferred; 0 = a room object

        internal static int NewId() => ++lastId;

        /// <summary>
        /// Each view takes a fresh id as soon as it is constructed, unlike PUN, where a view added
        /// at runtime keeps ViewID 0 until an id is allocated for it.
        /// </summary>
        public PhotonView() { ViewID = NewId(); }

        // A copy made by Instantiate keeps the original's id until Awake gives it its own.
        void Awake()
        {
            if (Live.TryGetValue(viewId, out PhotonView v) && !ReferenceEquals(v, this) && v != null) ViewID = NewId();
            else Live[viewId] = this;
        }

        void OnDestroy() { if (Live.TryGetValue(viewId, out PhotonView v) && ReferenceEquals(v, this)) Live.Remove(viewId); }

        public int ViewID
        {
            get => viewId;
            set
            {
                if (Live.TryGetValue(viewId, out PhotonView v) && ReferenceEquals(v, this)) Live.Remove(viewId);
                viewId = value;
                if (value != 0) Live[value] = this;
            }
        }

        public static PhotonView Find(int viewID)
        {
            if (!Live.TryGetValue(viewID, out PhotonView v)) return null;
            if (v == null || v.viewId != viewID) { Live.Remove(viewID); return null; }
            return v;
        }

        public int OwnerActorNr => ownerActorNr;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr);
        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => Controller == null || Controller.IsLocal;
        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner?.ActorNumber ?? 0);
        public void TransferOwnership(int newOwnerId) => ownerActorNr = newOwnerId;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var group = target == RpcTarget.All ? ReceiverGroup.All : target == RpcTarget.Others ? ReceiverGroup.Others : ReceiverGroup.MasterClient;
            Send(methodName, PhotonNetwork.Receivers(group, null), parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
            => Send(methodName, PhotonNetwork.Receivers(ReceiverGroup.All, targetPlayer == null ? new int[0] : new[] { targetPlayer.ActorNumber }), parameters);

        void Send(string methodName, List<int> actors, object[] parameters)
        {
            parameters ??= new object[0];
            string args = string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"));
            if (PhotonNetwork.Route(actors, $"RPC {methodName}({args}) on view {ViewID}")) Run(methodName, parameters);
        }

        // Runs the method on every component of this object that has one taking these arguments
        // (or these arguments and a trailing PhotonMessageInfo).
        void Run(string methodName, object[] parameters)
        {
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this };
            bool found = false;
            foreach (var c in GetComponents<Component>())
            {
                if (c == null) continue;
                MethodInfo m = null; object[] args = null;
                for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                    foreach (var cand in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Methods are matched by name and argument types alone, with no check for
                        // [PunRPC], unlike PUN, which only calls RPC methods marked with that
                        // attribute.
                        if (cand.Name != methodName) continue;
                        if (!Fits(cand.GetParameters(), parameters)) continue;
                        m = cand;
                        args = cand.GetParameters().Length == parameters.Length ? parameters : parameters.Concat(new object[] { info }).ToArray();
                        break;
                    }
                if (m == null) continue;
                found = true;
                try { m.Invoke(c, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            if (!found) Console.WriteLine($"[photon] RPC method '{methodName}' taking ({string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"))}) not found on view {ViewID} ({name}).");
        }

        static bool Fits(ParameterInfo[] ps, object[] args)
        {
            int n = args.Length;
            if (ps.Length != n && !(ps.Length == n + 1 && ps[n].ParameterType == typeof(PhotonMessageInfo))) return false;
            for (int i = 0; i < n; i++)
                if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }
    }
}
