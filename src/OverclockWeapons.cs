using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoRPG
{
    /// Overclock: a held modded weapon fires faster while the class is charged.
    internal static class OverclockWeapons
    {
        const float Interval = 0.25f;
        static float _next;
        static float _nextGlow;
        static readonly Dictionary<int, Tuned> Active = new Dictionary<int, Tuned>();
        static readonly List<int> Gone = new List<int>();

        static readonly HashSet<int> Seen = new HashSet<int>();
        static readonly Dictionary<Type, Adapter> ByType = new Dictionary<Type, Adapter>();

        static Adapter AdapterFor(Type t)
        {
            if (ByType.TryGetValue(t, out var a)) return a;
            a = null;
            // only modded weapons - the game's own guns are handled directly
            var asm = t.Assembly.GetName().Name ?? "";
            if (asm != "Assembly-CSharp" && !asm.StartsWith("Unity", StringComparison.Ordinal)
                && !asm.StartsWith("Photon", StringComparison.Ordinal) && asm != "RepoRPG")
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (f.FieldType != typeof(float) || f.IsInitOnly) continue;
                    var n = f.Name.ToLowerInvariant().Replace("_", "");
                    if (n.Contains("timer") || n.Contains("current") || n.Contains("last")) continue;
                    bool slow = Array.Exists(Slower, s => n.Contains(s));
                    bool fast = Array.Exists(Faster, s => n.Contains(s));
                    if (!slow && !fast) continue;
                    a ??= new Adapter();
                    a.Fields.Add((f, slow));
                }
                if (a != null)
                {
                    var found = new List<string>();
                    foreach (var (f, slow) in a.Fields) found.Add(f.Name + (slow ? " (lower = faster)" : " (higher = faster)"));
                    Plugin.Log.LogInfo("[overclock] modded weapon " + t.FullName + " (" + asm + "): fire rate through "
                        + string.Join(", ", found) + ".");
                }
            }
            ByType[t] = a;
            return a;
        }

        /// Anything of the kind this mod knows how to drive. Guns by the game's own
        /// fields; other weapons by a scan for a fire-rate setting, which is reversed
        /// back when the effect ends.
        public static bool Supported(PhysGrabObject held, out string what)
        {
            what = "";
            var gun = held.GetComponent<ItemGun>() ?? held.GetComponentInChildren<ItemGun>();
            if (gun != null)
            {
                what = $"{gun.GetType().Name} (game gun: shoot {Game.Get(gun, "shootTime", 0f):0.###}s, "
                 + $"reload {Game.Get(gun, "shootCooldown", 0f):0.###}s)";
                return true;
            }
            // other weapon? a fire-rate setting makes it worth handling
            foreach (var b in held.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null && AdapterFor(b.GetType()) != null)
                {
                    what = b.GetType().Name + " (modded weapon)";
                    return true;
                }
            return false;
        }

        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + Interval;
            Seen.Clear();

            if (Game.InLevel())
                foreach (var p in Game.Players())
                {
                    if (p == null || !ClassHost.Overclocked(p, out var hp, out var startTime) || hp <= 0f) continue;
                    var pg = p.physGrabber;
                    var held = pg != null && Game.Get(pg, "grabbed", false)
                        ? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject", null) : null;
                    if (held == null) continue;

                    if (Time.time >= _nextGlow) // a glow around the held item while charged
                        ClassFx.Show(held.transform.position, 0.35f, 0.55f, GlowCol, pulse: 2f);

                    if (held.GetComponent<ItemGun>() != null) continue;   // game gun: left to the game
                    // A modded weapon on the game's battery keeps its charge while overclocked.
                    HoldBattery(held);
                    float mult = 1f + Mathf.Clamp(hp, 0f, 100f) / 100f;   // fire twice as fast at full meter

                    foreach (var b in held.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (b == null) continue;
                        var a = AdapterFor(b.GetType());
                        if (a == null) continue;
                        int id = b.GetInstanceID();
                        Seen.Add(id);
                        if (Active.ContainsKey(id)) continue;
                        var t = new Tuned { Weapon = b };
                        foreach (var (f, slower) in a.Fields)
                        {
                            try
                            {
                                var cur = (float)f.GetValue(b);
                                t.Orig.Add((f, cur));
                                f.SetValue(b, slower ? cur / mult : cur * mult);
                            }
                            catch { }
                        }
                        Active[id] = t;
                    }
                }
            if (Time.time >= _nextGlow) _nextGlow = Time.time + 0.5f;

            // A battery no longer seen drops its floor.
            if (Floors.Count > 0)
            {
                FloorGone.Clear();
                foreach (var id in Floors.Keys)
                    if (!FloorSeen.Contains(id)) FloorGone.Add(id);
                foreach (var id in FloorGone) Floors.Remove(id);
                FloorSeen.Clear();
            }

            if (Active.Count == 0) return;
            Gone.Clear();
            foreach (var kv in Active)
                if (!Seen.Contains(kv.Key)) Gone.Add(kv.Key);
            foreach (var id in Gone)
            {
                Restore(Active[id]);
                Active.Remove(id);
            }
        }

        // per battery: the least remaining life its own holder is allowed to have
        static readonly Dictionary<int, float> Floors = new Dictionary<int, float>();
        static readonly HashSet<int> FloorSeen = new HashSet<int>();
        static readonly HashSet<int> FloorLogged = new HashSet<int>();
        static readonly List<int> FloorGone = new List<int>();

        // Per battery, the highest life seen is remembered; whatever the weapon's own
        // code spends below that floor is given back, unless Overclock has a battery cost.
        static void HoldBattery(PhysGrabObject held)
        {
            if (Plugin.Cfg.OverclockBatteryCost.Value > 0.01f) return;   // the class releases it
            var battery = held.GetComponentInChildren<ItemBattery>();
            if (battery == null) return;
            int id = battery.GetInstanceID();
            FloorSeen.Add(id);
            float life = Game.Get(battery, "batteryLife", -1f);
            if (life < 0f) return;
            if (!Floors.TryGetValue(id, out float floor) || life > floor) { Floors[id] = life; return; }
            if (life >= floor - 0.01f) return;
            Game.Set(battery, "batteryLife", floor);
            if (FloorLogged.Add(id))
                Plugin.Log.LogInfo(string.Format(
                    "[overclock] battery {0}: its own code spent {1:0.##} during Overclock - given back (fallback).",
                    held.name, floor - life));
            if (FloorLogged.Count > 128) FloorLogged.Clear();
        }

        static void Restore(Tuned t)
        {
            if (t.Weapon == null) return;
            foreach (var (f, v) in t.Orig)
            {
                try { f.SetValue(t.Weapon, v); } catch { }
            }
        }

        public static void Reset()
        {
            foreach (var t in Active.Values) Restore(t);
            Active.Clear();
            Floors.Clear();
            FloorSeen.Clear();
            BatteryRule.Reset();
        }

        static readonly Color GlowCol = new Color(0.55f, 0.98f, 1f, 0.9f);

        // How a modded weapon is spotted: a float field on one of its own behaviours whose
        // name sounds like a wait between shots (faster when lower) or a rate.
        static readonly string[] Slower = { "firecooldown", "shootcooldown", "firedelay", "shotdelay",
            "timebetweenshots", "timebetweenshot", "fireinterval", "shotinterval", "shootinterval",
            "attackcooldown", "cooldowntime" };
        static readonly string[] Faster = { "firerate", "rateoffire", "roundsperminute", "rpm",
            "shotspersecond", "firespeed" };

        sealed class Adapter
        {
            public readonly List<(FieldInfo f, bool slower)> Fields = new List<(FieldInfo, bool)>();
        }

        sealed class Tuned
        {
            public Component Weapon;
            public readonly List<(FieldInfo f, float orig)> Orig = new List<(FieldInfo, float)>();
        }
    }
}
