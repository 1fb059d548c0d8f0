using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    // Shared boss records. The host is the authority (it assigns mods at spawn),
    // the clients read the same table and show the same banner.
    internal static class Elites
    {
        public struct Info { public EliteMod Mods; public int Tier; }   // 1 Champion, 2 Overlord, 3 Boss
        private static readonly Dictionary<int, Info> Table = new Dictionary<int, Info>();

        // All registered elite enemies, with their Info (for the dev spawn picker).
        public static IEnumerable<KeyValuePair<int, Info>> All { get { return Table; } }

        public static void Clear()
        {
            Table.Clear();
        }

        public static void Set(int viewId, EliteMod mods, int tier)
        {
            // First time this enemy is known as a Boss-tier, fire the banner.
            // Later updates of an enemy already at Boss-tier don't re-announce.
            bool announce = tier >= 3 && (!Table.TryGetValue(viewId, out var prev) || prev.Tier < 3);
            Table[viewId] = new Info { Mods = mods, Tier = tier };
            if (announce)
            {
                try { RpgRuntime.Instance?.OnBossSpawned(viewId, mods); }
                catch (Exception ex) { Guard.Fail("boss banner", ex); }
            }
        }

        public static bool TryGet(int viewId, out Info info) { return Table.TryGetValue(viewId, out info); }
        public static bool Contains(int viewId) { return Table.ContainsKey(viewId); }
        public static void Remove(int viewId) { Table.Remove(viewId); }

        public static bool TryGet(EnemyHealth eh, out Info info)
        {
            info = default(Info);
            if (eh == null) return false;
            return Table.TryGetValue(ViewId(eh), out info);
        }

        // The PhotonView that represents this object on the network. The
        // child collider's own PhotonView may be unassigned (ViewID 0) until
        // it syncs, so walk up and fall back to the GameObject instance id
        // when nothing usable is found.
        public static int ViewId(Component c)
        {
            if (c == null) return 0;
            PhotonView pv = c.GetComponentInParent<PhotonView>();
            if (pv != null && pv.ViewID != 0) return pv.ViewID;
            return c.gameObject.GetInstanceID();
        }

        public static string TierName(int tier)
        {
            if (tier >= 3) return "Boss";
            if (tier >= 2) return "Overlord";
            return "Champion";
        }

        // Short, stat-only list
        public static string Describe(EliteMod mods)
        {
            var list = new List<string>();
            foreach (var m in AllMods)
                if ((mods & m) != 0) list.Add(m.ToString());
            return string.Join(" ", list);
        }

        public static readonly EliteMod[] ModList = new[] {
            EliteMod.Armored, EliteMod.Regenerating, EliteMod.Swift,
            EliteMod.Unstoppable, EliteMod.Enraged,
        };

        // Pool a Boss draws from (a superset of ModList).
        public static readonly EliteMod[] BossModList = new[] {
            EliteMod.Armored, EliteMod.Regenerating, EliteMod.Swift,
            EliteMod.Unstoppable, EliteMod.Enraged, EliteMod.Relentless, EliteMod.Stalwart,
        };

        // Every individual mod, for dev cheats / tests (NOT spawn rolls).
        public static readonly EliteMod[] AllMods = new[] {
            EliteMod.Armored, EliteMod.Regenerating, EliteMod.Swift,
            EliteMod.Unstoppable, EliteMod.Enraged, EliteMod.Relentless,
            EliteMod.Stalwart, EliteMod.Brutish, EliteMod.Vampiric,
            EliteMod.Juggernaut, EliteMod.Shielded, EliteMod.Warlord,
        };

        // Escalates with the level so later runs are meaningfully deadlier
        // (the base rate is in Plugin.Cfg).
        public static bool Roll(System.Random rng, int levelIndex, out EliteMod mods, out int tier)
        {
            mods = EliteMod.None; tier = 0;
            // A Marked curse and the difficulty both add threat.
            float threat = (TeamContracts.CurseNow == "Marked" ? 15f : 0f)
                + Difficulty.EliteBonus();

            float maxPct = Mathf.Min(Plugin.Cfg.EliteMaxChance.Value +
                Mathf.Max(0f, threat), Plugin.Cfg.EliteBaseChance.Value +
                Plugin.Cfg.EliteChancePerLevel.Value * levelIndex + threat);
            float chance = maxPct / 100f;
            chance = Mathf.Clamp01(chance * Difficulty.EliteMult());
            float ec = chance * PlayerScaling.EliteChance;           // scaling factor
            if (ec > chance)
                // Floor by relative multiplier, not absolute, so the difficulty caps dominate.
                chance = Mathf.Min(ec, Mathf.Max(chance, (Plugin.Cfg.EliteMaxChance.Value + Mathf.Max(0f, threat)) / 100f
                    * Difficulty.EliteMult()));
            else
                chance = ec;
            chance = Mathf.Clamp01(chance);
            bool crowded = RunShape.Has("crowd_control");   // a Crowded run rolls fewer elites, its Overlords get one mod
            if (crowded)
                chance *= 0.8f;
            chance = Mathf.Clamp01(chance * RunDepth.EliteChance);
            if (rng.NextDouble() >= chance) return false;

            tier = levelIndex >= 3 && rng.NextDouble() < 0.25 ? 2 : 1;

            int count = Mathf.Min(3, (tier == 2 && !crowded ? 2 : 1) + Ascension.EliteExtraMods);   // deeper tower = nastier elites
            var pool = RunDepth.ElitePool();
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                int k = rng.Next(pool.Count);
                mods |= pool[k];
                pool.RemoveAt(k);
            }
            return true;
        }
    }

    // Equipment-only layer: rarity and item rolls.
    internal static class Gear
    {
        public static RarityDef Rarity(int i)
        {
            var r = Plugin.Rpg.rarities;
            return r[Mathf.Clamp(i, 0, r.Length - 1)];
        }
        public static int MaxRarity { get { return Plugin.Rpg.rarities.Length - 1; } }

        // Weighted rarity roll with a floor. `luck` lifts the higher tiers.
        public static int RollRarity(System.Random rng, float luck, int floor)
        {
            var r = Plugin.Rpg.rarities;
            floor = Mathf.Clamp(floor, 0, r.Length - 1);
            double total = 0;
            var w = new double[r.Length];
            // Config knob scales each higher tier geometrically so the roll
            // keeps its shape.
            double top = Mathf.Clamp(Plugin.Cfg.RareOdds.Value, 25f, 300f) / 100.0;
            for (int i = floor; i < r.Length; i++)
            {
                w[i] = Math.Max(0f, r[i].weight) * (1.0 + Math.Max(0f, luck) * 0.08 * i) * Math.Pow(top, i);
                total += w[i];
            }
            if (total <= 0) return floor;
            double x = rng.NextDouble() * total;
            for (int i = floor; i < r.Length; i++)
            {
                x -= w[i];
                if (x <= 0) return i;
            }
            return r.Length - 1;
        }

        // Roll the rarity first, then the item at that rarity.
        public static GearItem Roll(System.Random rng, float luck, int rarityFloor, string forcedSlot = null)
        {
            return RollExact(rng, RollRarity(rng, luck, rarityFloor), forcedSlot, true);
        }

        // One of the run's trophies. No rarity is rolled, and anyone who
        // already owns every one simply keeps getting top-rarity items.
        public static GearItem RollUnique(System.Random rng, System.Collections.Generic.ICollection<string> owned)
        {
            var rpg = Plugin.Rpg;
            var slots = new List<int>();
            for (int s = 0; s < rpg.slots.Length; s++)
            {
                foreach (var u in rpg.uniques)
                    if (u.slot == rpg.slots[s].id && RunDepth.UniqueAllowed(u) && !owned.Contains(u.name)) { slots.Add(s); break; }
            }
            if (slots.Count == 0) return RollExact(rng, MaxRarity, null, false);
            return GearX.RollItem(rng, MaxRarity, rpg.slots[slots[rng.Next(slots.Count)]], true, true, owned);
        }

        public static GearItem RollExact(System.Random rng, int rarity, string forcedSlot = null, bool allowUnique = true)
        {
            var rpg = Plugin.Rpg;
            rarity = Mathf.Clamp(rarity, 0, MaxRarity);
            int slotIdx = forcedSlot != null ? Math.Max(0, rpg.SlotIndex(forcedSlot)) : rng.Next(rpg.slots.Length);
            return GearX.RollItem(rng, rarity, rpg.slots[slotIdx], allowUnique, false, null);
        }

        public static string Describe(GearItem g)
        {
            var parts = new List<string>();
            foreach (var e in g.effects)
                if (e.StatIndex >= 0) parts.Add(StatInfo.Describe((Stat)e.StatIndex, e.value));
            return string.Join(", ", parts);
        }

        public static string SlotName(string id)
        {
            foreach (var s in Plugin.Rpg.slots)
                if (s.id == id) return s.name;
            return id;
        }

        // Weighted by rarity valueWeight, not the uniform roll.
        public static int ValuableRarity(int viewId)
        {
            var r = Plugin.Rpg.rarities;
            var rng = RunInfo.RngFor(viewId * 7919 + RunInfo.LevelIndex * 104729);
            double total = 0;
            foreach (var t in r) total += Math.Max(0f, t.valueWeight);
            double x = rng.NextDouble() * total;
            for (int i = 0; i < r.Length; i++)
            {
                x -= Math.Max(0f, r[i].valueWeight);
                if (x <= 0) return i;
            }
            return 0;
        }
    }
}
