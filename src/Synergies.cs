using System;
using System.Collections.Generic;

namespace RepoRPG
{
    // Two classes that mean something together: each person bends the other's power. Defined in
    // data/synergies.json, evaluated client-side - each client works out whether a player's partner
    // class is standing next to it (range below).
    [Serializable]
    public class SynergyDef
    {
        public string id = "", a = "", b = "", name = "", desc = "", research = "";
        public float value, value2;
        public string Text => desc.Replace("{v2}", value2.ToString("0.##")).Replace("{v}", value.ToString("0.##"));
        public string PartnerOf(string cls) => cls == a ? b : (cls == b ? a : "");
    }
    [Serializable] public class SynergyFile { public int version = 1; public SynergyDef[] synergies = Array.Empty<SynergyDef>(); }

    internal static class Synergies
    {
        // list/index so an entry that fails validation doesn't leave a hole in the indices
        public static readonly List<SynergyDef> All = new List<SynergyDef>();
        static readonly Dictionary<string, SynergyDef> ById = new Dictionary<string, SynergyDef>();
        static readonly Dictionary<string, List<SynergyDef>> ByClass = new Dictionary<string, List<SynergyDef>>();
        static readonly Dictionary<string, List<SynergyDef>> OpenFor = new Dictionary<string, List<SynergyDef>>();

        // a link stays live for Grace seconds after its partner was last seen in range
        static readonly Dictionary<int, Dictionary<string, float>> Seen = new Dictionary<int, Dictionary<string, float>>(); // actor -> id -> seen at
        static readonly Dictionary<int, float> TimeOn = new Dictionary<int, float>();      // seconds linked, this level

        static float _next;
        const float Grace = 2f;

        public static void Load()
        {
            All.Clear(); ById.Clear(); ByClass.Clear();
            string shipped = ClassDatabase.ReadEmbedded("synergies");
            SynergyFile parsed = null;
            try { parsed = Json.Deserialize<SynergyFile>(ClassDatabase.ReadWithOverride("synergies", shipped)); }
            catch (Exception e) { Plugin.Log.LogError("synergies data parse error: " + e.Message); }
            if (parsed?.synergies == null || parsed.synergies.Length == 0)
            {
                try { parsed = Json.Deserialize<SynergyFile>(shipped); } catch { parsed = new SynergyFile(); }
            }
            foreach (var s in parsed.synergies ?? Array.Empty<SynergyDef>())
            {
                if (s == null || s.id == "" || s.a == s.b || ById.ContainsKey(s.id)) continue;
                if (Plugin.Db.Get(s.a) == null || Plugin.Db.Get(s.b) == null)
                {
                    Plugin.Log.LogWarning("[synergies] '" + s.id + "' names a class that doesn't exist; skipped.");
                    continue;
                }
                All.Add(s);
                ById[s.id] = s;
                Add(s.a, s);
                Add(s.b, s);
            }
        }

        static void Add(string cls, SynergyDef s)
        {
            if (!ByClass.TryGetValue(cls, out var l)) ByClass[cls] = l = new List<SynergyDef>();
            l.Add(s);
        }

        // Research-locked synergies stay hidden: For returns only the synergies this campaign has unlocked.
        public static bool Locked(SynergyDef s) => s.research != "" && !Research.Lobby(s.research);

        public static IReadOnlyList<SynergyDef> For(string cls)
        {
            if (!ByClass.TryGetValue(cls, out var list)) return Array.Empty<SynergyDef>();
            bool anyLocked = false;
            foreach (var s in list) if (Locked(s)) { anyLocked = true; break; }
            if (!anyLocked) return list;                     // the common case: every synergy unlocked, no copy
            if (!OpenFor.TryGetValue(cls, out var open)) OpenFor[cls] = open = new List<SynergyDef>();
            open.Clear();
            foreach (var s in list) if (!Locked(s)) open.Add(s);
            return open;
        }

        public static SynergyDef Get(string id) { ById.TryGetValue(id, out var d); return d; }
        public static float V(string id) => ById.TryGetValue(id, out var d) ? d.value : 0f;
        public static float V2(string id) => ById.TryGetValue(id, out var d) ? d.value2 : 0f;

        static bool Enabled => Plugin.Cfg.Synergies.Value && !Difficulty.LoneWolves;

        // ---- per-client evaluation
        // ~0.5s cadence; each tick credits the elapsed time (at most 1s) to every player with a live link.
        public static void Tick()
        {
            float now = UnityEngine.Time.time;
            if (now < _next) return;
            float elapsedT = _next <= 0f ? 0.5f : UnityEngine.Mathf.Min(1f, now - (_next - 0.5f));
            _next = now + 0.5f;
            if (!Enabled || !Game.InLevel()) { Seen.Clear(); return; }

            float range = UnityEngine.Mathf.Clamp(Plugin.Cfg.SynergyRange.Value, 3f, 60f);
            var players = Game.Players();
            foreach (var p in players)
            {
                if (p == null || !Game.IsAlive(p)) continue;
                string cls = ClassStats.ClassOf(p);
                if (cls == "" || !ByClass.TryGetValue(cls, out var mine)) continue;
                int actor = Game.ActorNumber(p);
                bool anyActive = false;
                foreach (var s in mine)
                {
                    if (Locked(s)) continue;                 // still researching: link checks skipped too
                    string partner = s.PartnerOf(cls);
                    foreach (var o in players)
                    {
                        if (o == null || o == p || !Game.IsAlive(o) || ClassStats.ClassOf(o) != partner) continue;
                        if ((o.transform.position - p.transform.position).sqrMagnitude > range * range) continue;
                        if (!Seen.TryGetValue(actor, out var per)) Seen[actor] = per = new Dictionary<string, float>();
                        per[s.id] = now;
                        anyActive = true;
                        break;                              // one partner is enough
                    }
                }
                if (anyActive || HasAny(actor, now))
                {
                    TimeOn.TryGetValue(actor, out float t0);
                    TimeOn[actor] = t0 + elapsedT;
                }
            }
        }

        static bool HasAny(int actor, float now)
        {
            if (!Seen.TryGetValue(actor, out var per)) return false;
            foreach (var kv in per) if (now - kv.Value <= Grace) return true;
            return false;
        }

        public static bool Has(PlayerAvatar p, string id)
        {
            if (p == null || !Enabled) return false;
            return Seen.TryGetValue(Game.ActorNumber(p), out var per) && per.TryGetValue(id, out float t)
                   && UnityEngine.Time.time - t <= Grace;
        }

        // whether any player has this link live right now, on this client
        public static bool AnyActive(string id)
        {
            if (!Enabled) return false;
            float now = UnityEngine.Time.time;
            foreach (var per in Seen.Values)
                if (per.TryGetValue(id, out float t) && now - t <= Grace) return true;
            return false;
        }

        // for the HUD/loadout: which link is live right now, on this client
        public static void ActiveFor(PlayerAvatar p, List<SynergyDef> into)
        {
            into.Clear();
            if (p == null || !Enabled || !Seen.TryGetValue(Game.ActorNumber(p), out var per)) return;
            float now = UnityEngine.Time.time;
            foreach (var kv in per)
                if (now - kv.Value <= Grace && ById.TryGetValue(kv.Key, out var d)) into.Add(d);
        }

        // How long this player has been linked this level, as counted on this client.
        public static float SecondsOn(int actor) => TimeOn.TryGetValue(actor, out float t) ? t : 0f;

        // ---- lifecycle
        public static void NewLevel()
        {
            Seen.Clear();
            TimeOn.Clear();
            _next = 0f;
        }

        // drop a leaving actor's state
        public static void PlayerLeft(int actor) { Seen.Remove(actor); TimeOn.Remove(actor); }
    }
}
