/*
 * Keeps a per-actor record of the class and numeric stats that each remote teammate last reported,
 * and answers class and stat lookups for any avatar. The local avatar is answered from
 * RpgRuntime.Instance, and everyone else from the Remote dictionary keyed by Game.ActorNumber.
 * Encode builds the text that OnRemote parses: the class id, a '|', then key=value pairs joined by
 * ';'. Each OnRemote call replaces an actor's stats wholesale, while Forget and Clear drop one
 * entry or all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>The one thing the scene has to know about players: what class a body has been
    /// playing, and the stats that came with it.</summary>
    internal static class ClassStats
    {
        /// <summary>The class at a body: the local one from the runtime, a teammate's from
        /// whatever they told us.</summary>
        public static string ClassOf(PlayerAvatar p)
        {
            if (p == null) { return ""; }
            if (p == Game.LocalPlayer()) { return RpgRuntime.Instance?.CurrentId ?? ""; }
            return Remote.TryGetValue(Game.ActorNumber(p), out var e) ? e.ClassId : "";
        }

        public static float Get(PlayerAvatar p, string stat)
        {
            if (p == null) { return 0f; }
            if (p == Game.LocalPlayer()) { return RpgRuntime.Instance?.ClassStat(stat) ?? 0f; }
            if (!Remote.TryGetValue(Game.ActorNumber(p), out var e) || !e.Stats.TryGetValue(stat, out var v))
            {
                return 0f;
            }
            return v;
        }

        public static Entry Of(int actor)
        {
            return Remote.TryGetValue(actor, out var e) ? e : null;
        }

        /// <summary>
        /// Values are written in the invariant culture with at most three decimals, so 1.23456
        /// becomes "1.235" with a dot in any locale; class "x" with stats a=1.5 and b=2 encodes as
        /// "x|a=1.5;b=2".
        /// </summary>
        public static string Encode(string classId, Dictionary<string, float> stats)
        {
            var sb = new StringBuilder(classId);
            sb.Append('|');
            var first = true;
            foreach (var kv in stats)
            {
                if (!first) { sb.Append(';'); }
                first = false;
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static void OnRemote(int actor, string payload, float grab, float thr)
        {
            // An oversized payload is dropped whole and leaves any existing entry untouched.
            if (payload.Length > 4000) { return; }
            if (!Remote.TryGetValue(actor, out var e)) { Remote[actor] = e = new Entry(); }
            // Bounded and numeric, and the keys are the sender's own closed vocabulary — a
            // chatty peer can be ignored, it cannot be allowed to hand us a million entries.
            e.Stats.Clear();
            var cut = payload.IndexOf('|');
            // A '|' at index 0 and a missing '|' both give an empty class id; with no '|' at all
            // no stats are read, so the entry ends with empty Stats.
            e.ClassId = cut > 0 ? payload.Substring(0, cut) : "";
            if (cut >= 0)
            {
                foreach (var kv in payload.Substring(cut + 1).Split(';'))
                {
                    var eq = kv.IndexOf('=');
                    // Skips pieces that have no '=' or an empty key.
                    if (eq <= 0) { continue; }
                    var k = kv.Substring(0, eq);
                    // Only keys of the sender's own class, or of the shared prefixes.
                    if (!k.StartsWith(e.ClassId + ".", StringComparison.Ordinal)
                        && !k.StartsWith("set.", StringComparison.Ordinal)
                        && !k.StartsWith("perk.", StringComparison.Ordinal)
                        && !k.StartsWith("attr.", StringComparison.Ordinal)
                        && !k.StartsWith("gear.", StringComparison.Ordinal)
                        && !k.StartsWith("shop.", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (!float.TryParse(kv.Substring(eq + 1), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var v) || float.IsNaN(v))
                    {
                        continue;
                    }
                    // TryParse with NumberStyles.Float accepts infinity, and the clamp turns it
                    // into ±1000.
                    e.Stats[k] = Mathf.Clamp(v, -1000f, 1000f);
                }
            }
            // NaN fails the < 0 test, so it needs its own check; grab 25 is stored as 20 and grab
            // -2 as the -1 sentinel.
            e.Grab = grab < 0f || float.IsNaN(grab) ? -1f : Mathf.Clamp(grab, 0f, 20f);
            // A throw at or below -9 counts as unset and becomes NaN; -3 is clamped to -0.5.
            e.Throw = float.IsNaN(thr) || thr <= -9f ? float.NaN : Mathf.Clamp(thr, -0.5f, 20f);
            // Unscaled time, so the stamp is unaffected by Time.timeScale.
            e.At = Time.unscaledTime;
        }

        public static void Forget(int actor)
        {
            Remote.Remove(actor);
        }

        public static void Clear()
        {
            Remote.Clear();
        }

        private static readonly Dictionary<int, Entry> Remote = new Dictionary<int, Entry>();

        /// <summary>What one player said they are. Empty until their next tick lands; treat an
        /// entry with class "" as no opinion at all.</summary>
        public sealed class Entry
        {
            public string ClassId = "";
            public float At;
            public readonly Dictionary<string, float> Stats = new Dictionary<string, float>();
            // Sentinels mean "never told us".
            public float Grab = -1f;
            public float Throw = float.NaN;
        }
    }
}
