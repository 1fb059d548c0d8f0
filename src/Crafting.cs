using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoRPG
{
    /// Enemies drop crafting parts on death: 0 Sinew, 1 Core Shard,
    /// 2 Prime Essence, 3 Boss Heart.
    /// Host-authoritative drops; a part picks up on proximity and joins YOUR stash.
    internal static class Crafting
    {
        public static readonly string[] Names = { "Sinew", "Core Shard", "Prime Essence", "Boss Heart" };
        public static readonly string[] Short = { "S", "C", "P", "H" };
        public static readonly Color[] Colors = {
            new Color(0.85f, 0.75f, 0.6f), new Color(0.45f, 0.75f, 1.0f),
            new Color(0.75f, 0.5f, 1.0f), new Color(1.0f, 0.6f, 0.25f) };

        private sealed class Drop
        {
            public Vector3 Pos;
            public float Until;
            public int[] Counts = new int[4];
            public readonly HashSet<int> Taken = new HashSet<int>();
        }
        private static readonly Dictionary<int, Drop> Drops = new Dictionary<int, Drop>();
        /// Per-actor one-shot grant on lobby lure totals.
        private static readonly HashSet<int> LureGranted = new HashSet<int>();
        private static int _nextId = 1;
        private static readonly System.Random Rng = new System.Random();

        public static string Describe(int[] counts)
        {
            var parts = new List<string>();
            for (int t = 0; t < 4 && t < counts.Length; t++)
                if (counts[t] > 0) parts.Add(counts[t] + " " + Names[t]);
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing";
        }

        public static void NewLevel() { Drops.Clear(); LureGranted.Clear(); }

        /// Host: enemy died -> maybe drop parts at its position.
        public static void HostOnEnemyDied(EnemyHealth eh)
        {
            if (!Game.IsMaster() || !Plugin.Cfg.CraftingParts.Value || eh == null || !Game.InLevel()) return;
            var counts = new int[4];
            bool elite = Elites.TryGet(eh, out Elites.Info el);
            if (elite && el.Tier >= 3)
            {
                counts[0] = 3; counts[1] = 2; counts[2] = 1; counts[3] = 1;
            }
            else if (elite && el.Tier == 2) { counts[0] = 2; counts[1] = 2; counts[2] = 1; }
            else if (elite) { counts[0] = 2; counts[1] = 1; counts[2] = Rng.NextDouble() < 0.25 ? 1 : 0; }
            else if (Game.EnemyTier(eh) >= 2) { counts[0] = 1; counts[1] = Rng.NextDouble() < 0.4 ? 1 : 0; }
            else counts[0] = Rng.NextDouble() < 0.35 ? 1 : 0;

            // The Bone Collectors run shape lifts the haul by half.
            if (RunShape.Has("bone_collectors"))
                for (int i = 0; i < 4; i++)
                {
                    float scaled = counts[i] * 1.5f;
                    counts[i] = Mathf.FloorToInt(scaled) + (Rng.NextDouble() < (scaled - Mathf.Floor(scaled)) ? 1 : 0);
                }
            // Salvage Drill lifts the whole-house haul (crew research).
            if (ResearchCrew.HasDrill("salvage_drill"))
                for (int i = 0; i < 4; i++)
                {
                    float scaled = counts[i] * 1.25f;
                    counts[i] = Mathf.FloorToInt(scaled) + (Rng.NextDouble() < (scaled - Mathf.Floor(scaled)) ? 1 : 0);
                }
            // Ascension may thin the haul. Exact 1.0 = skip the RNG entirely.
            if (Ascension.PartsMult < 0.999f)
                for (int i = 0; i < 4; i++)
                {
                    float scaled = counts[i] * Ascension.PartsMult;
                    counts[i] = Mathf.FloorToInt(scaled) + (Rng.NextDouble() < (scaled - Mathf.Floor(scaled)) ? 1 : 0);
                }
            if (counts[0] + counts[1] + counts[2] + counts[3] == 0) return;

            // Bounded: each drop is up to 4 pickup objects on every client — a
            // swarm scenario must not spawn unbounded scene objects. Oldest goes.
            if (Drops.Count >= 60)
            {
                int oldest = int.MaxValue;
                foreach (int k in Drops.Keys) oldest = Mathf.Min(oldest, k);
                Drops.Remove(oldest);
            }
            int id = _nextId++;
            float life = Mathf.Clamp(Plugin.Cfg.PartLifetime.Value, 15f, 600f);
            Vector3 pos = eh.transform.position + Vector3.up * 0.3f;
            Drops[id] = new Drop { Pos = pos, Counts = counts, Until = Time.time + life };
            Net.SendPartDrop(id, pos, counts, life);
        }

        /// Host: a client says it is near a drop -> grant to THEM (idempotent per actor).
        public static void HostTake(int actor, int id)
        {
            if (!Game.IsMaster()) return;
            if (!Drops.TryGetValue(id, out Drop d) || Time.time >= d.Until)
            { Net.SendPartGrant(actor, id, new int[4], "gone"); return; }
            if (d.Taken.Contains(actor))
            { Net.SendPartGrant(actor, id, new int[4], "taken"); return; }
            PlayerAvatar ply = null;
            foreach (PlayerAvatar p in Game.Players())
                if (p != null && Game.ActorNumber(p) == actor) { ply = p; break; }
            if (ply == null || !Game.IsAlive(ply)
                || (ply.transform.position - d.Pos).sqrMagnitude > 12.25f)
            { Net.SendPartGrant(actor, id, new int[4], "far"); return; }
            d.Taken.Add(actor);
            Net.SendPartGrant(actor, id, (int[])d.Counts.Clone(), "pickup");
        }

        /// Host: luring 5 monsters in the lobby grants a one-shot Core Shard.
        public static void HostLures(int actor, float total)
        {
            if (!Game.IsMaster() || !Plugin.Cfg.CraftingParts.Value
                || total < 5f || !LureGranted.Add(actor)) return;
            Net.SendPartGrant(actor, -1, new[] { 0, 1, 0, 0 }, "5 monsters lured");
        }

        /// Host: evict expired drops.
        public static void HostTick()
        {
            if (Drops.Count == 0) return;
            float now = Time.time;
            var dead = new List<int>();
            foreach (var kv in Drops) if (now >= kv.Value.Until) dead.Add(kv.Key);
            foreach (int k in dead) Drops.Remove(k);
        }
    }
}
