using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Test harness for the protocol on bad networks: drops and delays
    /// this client's inbound RPG messages as the drop and delay settings
    /// ask. Off unless those settings are raised.
    /// </summary>
    internal static class NetDebug
    {
        public static bool Logging =>
            Plugin.Cfg.NetDropPercent.Value > 0f || Plugin.Cfg.NetDelayMs.Value > 0
            || Plugin.Cfg.AbilityDiagnostics.Value;

        private struct Held
        {
            public float At;
            public int Sender;
            public byte Type;
            public object Data;
        }

        private static readonly List<Held> Queue = new List<Held>();
        private static readonly System.Random Rng = new System.Random();

        /// <summary>The first place an arriving message passes through:
        /// honours the incoming drop/delay settings, then hands the message
        /// on.</summary>
        public static void Receive(int sender, byte type, object data)
        {
            float drop = Plugin.Cfg.NetDropPercent.Value;
            if (drop > 0f && Rng.NextDouble() * 100.0 < drop)
            {
                Plugin.Log.LogInfo($"[net debug] dropped message {type} from player {sender}");
                return;
            }
            int delay = Plugin.Cfg.NetDelayMs.Value;
            if (delay > 0)
            {
                Queue.Add(new Held { At = Time.unscaledTime + delay / 1000f, Sender = sender, Type = type, Data = data });
                return;
            }
            Net.Dispatch(sender, type, data);
        }

        /// <summary>Called every frame from the reliability tick.</summary>
        public static void Tick()
        {
            if (Queue.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < Queue.Count; i++)
            {
                if (Queue[i].At > now) continue;
                Held h = Queue[i];
                Queue.RemoveAt(i--);
                Net.Dispatch(h.Sender, h.Type, h.Data);
            }
        }
    }
}
