using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace RepoRPG
{
    /// <summary>
    /// Shared by request/reply exchanges. The host remembers its answer to
    /// each request per sender, type and id, and answers a repeat from
    /// that memory without applying it twice. Ability actions owed an ack
    /// are re-sent once after ReplyTimeout with the same payload, and then
    /// given up on with a notice (giving back a spent charge).</summary>
    internal static class NetReliability
    {
        public const float ReplyTimeout = 5f;

        private sealed class Action
        {
            public byte Act;
            public object[] Payload;
            public float SentAt;
            public bool Retried;
            public bool UsesCharge;
        }

        private static readonly Dictionary<(int, byte, int), (byte, object)> Replies
            = new Dictionary<(int, byte, int), (byte, object)>();
        private static readonly Queue<(int, byte, int)> ReplyOrder = new Queue<(int, byte, int)>();
        private static readonly Dictionary<int, Action> Actions = new Dictionary<int, Action>();
        private static int _actionSeq = new System.Random().Next(1, 1 << 30);
        private static int _master = -1;
        private static bool _wasInRoom;

        /// <summary>Remembered replies belong to one room: they are
        /// forgotten whenever we join or leave one.</summary>
        public static void ForgetReplies()
        {
            Replies.Clear();
            ReplyOrder.Clear();
        }

        /// <summary>A repeat of an already-answered request is answered
        /// again without running its handler. Returns true when it was
        /// one.</summary>
        public static bool Replay(int sender, byte type, int id, System.Action<byte, object, int> sendTo)
        {
            if (!Replies.TryGetValue((sender, type, id), out var reply)) return false;
            if (NetDebug.Logging)
                Plugin.Log.LogInfo($"[net] repeat of request {type}#{id} from {sender}: answered again, not applied twice");
            sendTo(reply.Item1, reply.Item2, sender);
            return true;
        }

        public static void Remember(int sender, byte type, int id, byte replyType, object reply)
        {
            var key = (sender, type, id);
            if (Replies.ContainsKey(key)) return;
            Replies[key] = (replyType, reply);
            ReplyOrder.Enqueue(key);
            while (ReplyOrder.Count > 256)
                Replies.Remove(ReplyOrder.Dequeue());
        }

        public static int NextActionId() { return ++_actionSeq; }

        /// <summary>Ability/class actions owed an Ack.</summary>
        public static void ActionSent(int id, byte act, object[] payload, bool usesCharge)
        {
            Actions[id] = new Action { Act = act, Payload = payload, SentAt = Time.unscaledTime, UsesCharge = usesCharge };
        }

        public static void ActionAcked(int id)
        {
            if (Actions.Remove(id)) RpgRuntime.Instance?.OnActionAcked();
        }

        public static void Tick(System.Action<object[]> resend)
        {
            NetDebug.Tick();
            bool inRoom = PhotonNetwork.InRoom;
            int master = -1;
            try
            {
                if (inRoom && PhotonNetwork.MasterClient != null)
                    master = PhotonNetwork.MasterClient.ActorNumber;
            }
            catch { master = -1; }

            if (inRoom != _wasInRoom) ForgetReplies();
            if (_wasInRoom && !inRoom)
                CancelAll("You left the game");
            else if (inRoom && _wasInRoom && _master != -1 && master != -1 && master != _master)
                CancelAll("The host changed");
            if (!inRoom) _master = -1;
            _wasInRoom = inRoom;
            if (master != -1) _master = master;

            if (Actions.Count == 0) return;
            float now = Time.unscaledTime;
            List<int> dead = null;
            foreach (var kv in Actions)
            {
                Action a = kv.Value;
                if (now - a.SentAt < (Plugin.Cfg.ForceWaitTimeouts.Value ? 0.25f : ReplyTimeout)) continue;
                if (!a.Retried)
                {
                    // One re-send with the same payload after no answer came.
                    a.Retried = true;
                    a.SentAt = now;
                    if (NetDebug.Logging)
                        Plugin.Log.LogInfo($"[net] no answer to ability action #{kv.Key} - sending it once more");
                    resend(a.Payload);
                    continue;
                }
                (dead ?? (dead = new List<int>())).Add(kv.Key);
            }
            if (dead == null) return;
            foreach (int k in dead)
            {
                bool charge = Actions[k].UsesCharge;
                Actions.Remove(k);
                Plugin.Log.LogWarning($"[net] the host never answered ability action #{k}" + (charge ? ": giving the charge back." : "."));
                if (charge)
                    RpgRuntime.Instance?.OnActionLost("Couldn't reach the host - ability not used");
                else
                    RpgRuntime.Instance?.Toast("Couldn't reach the host", Color.gray, 3f);
            }
        }

        /// <summary>No answer is ever coming to anything pending (the host
        /// changed or we left): every pending action is dropped, charges
        /// they spent are given back, and pending requests are
        /// cancelled.</summary>
        public static void CancelAll(string why)
        {
            int charged = 0;
            foreach (var a in Actions.Values) if (a.UsesCharge) charged++;
            Actions.Clear();
            if (charged > 0)
                for (int i = 0; i < charged; i++)
                    RpgRuntime.Instance?.OnActionLost("");
            RpgRuntime.Instance?.CancelPendingRequests(why);
            if (NetDebug.Logging)
                Plugin.Log.LogInfo($"[net] cancelled everything waiting on the host ({why})");
        }
    }
}
