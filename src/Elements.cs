/*
 * Works out which element each player's weapon carries, gives each monster a seeded resist and
 * weakness, and holds the latest monster status snapshot received as packed arrays. Of and
 * SourceOf check the same stat keys in the same order: coating, then module, then affix.
 * ApplyPlayers and Apply each rebuild their collection from scratch, and Apply bumps Version so
 * readers can spot a new snapshot. WeakenMult reads Live, so it reflects whatever the last Apply
 * call stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>Elements: coat a weapon to load a monster element for your next level (Fire/Static/Chill/Rot/Weaken),
    /// and monsters carry elemental resists &amp; vulnerabilities.</summary>
    internal static class Elements
    {
        /// <summary>
        /// Element ids index Names, Status, Keys and Colors, with slot 0 meaning None; the 1..5
        /// loops below depend on those arrays having six entries.
        /// </summary>
        public const int None = 0, Fire = 1, Shock = 2, Frost = 3, Rot = 4, Void = 5;
        public static readonly string[] Names = { "", "Fire", "Shock", "Frost", "Corrosive", "Void" };
        public static readonly string[] Status = { "", "Burn", "Static", "Chill", "Rot", "Weaken" };
        public static readonly string[] Keys = { "", "fire", "shock", "frost", "rot", "void" };
        public static readonly Color[] Colors = { Color.white, new Color(1f, .55f, .15f), new Color(1f, .92f, .3f), new Color(.55f, .85f, 1f), new Color(.45f, .95f, .35f), new Color(.72f, .45f, 1f) };

        public static readonly Dictionary<int, int> PlayerElem = new Dictionary<int, int>(); // actor -> element (broadcast)
        public static readonly List<Shown> Live = new List<Shown>();
        /// <summary>
        /// Incremented only by Apply.
        /// </summary>
        public static int Version;

        public struct Shown
        {
            public int ViewId;
            /// <summary>
            /// Packed flag byte; bit 64 is decoded into Frozen.
            /// </summary>
            public byte Bits;
            public byte Burn;
            public byte Chill;
            public byte Rot;
            public byte Weaken;
            public bool Frozen;
        }

        private static ModConfig C => Plugin.Cfg;
        public static bool On => C.ElementsOn.Value;
        /// <summary>
        /// Config percent clamped to 0..300 and turned into a multiplier, e.g. 150 gives 1.5.
        /// </summary>
        public static float Strength => Mathf.Clamp(C.ElementStrength.Value, 0f, 300f) / 100f;

        public static int Of(PlayerAvatar p)
        {
            if (!On || p == null) return None;
            // First match wins, so a coating beats a module and a module beats an affix; within
            // one source the lower id wins, so Fire beats Shock.
            for (int e = 1; e <= 5; e++)
                if (ClassStats.Get(p, "shop.coat_" + Keys[e]) > 0f) return e;
            for (int e = 1; e <= 5; e++)
                if (ClassStats.Get(p, "gear.elem_mod_" + Keys[e]) > 0f) return e;
            for (int e = 1; e <= 5; e++)
                if (ClassStats.Get(p, "gear.elem_" + Keys[e]) > 0f) return e;
            return None;
        }

        public static string SourceOf(PlayerAvatar p, int e)
        {
            if (p == null || e == None) return "";
            if (ClassStats.Get(p, "shop.coat_" + Keys[e]) > 0f) return "coating";
            if (ClassStats.Get(p, "gear.elem_mod_" + Keys[e]) > 0f) return "module";
            // Reached whenever neither the coating nor the module stat is set; the affix stat
            // itself is not checked.
            return "affix";
        }

        public static void ApplyPlayers(int[] actors, byte[] elems)
        {
            PlayerElem.Clear();
            // Reads at most 32 entries and stops at the shorter array; ids outside 1..5 are
            // skipped, so those actors get no entry.
            for (int i = 0; i < actors.Length && i < elems.Length && i < 32; i++)
                if (elems[i] > 0 && elems[i] <= 5) PlayerElem[actors[i]] = elems[i];
        }

        public static (int resist, int weak) Affinity(int viewId, int tier)
        {
            if (!On || tier <= 0 || viewId == 0) return (0, 0);
            // Seeded from the view id and the level index, so repeated calls for the same monster
            // on the same level return the same pair.
            System.Random rng = RunInfo.RngFor(viewId * 2654435 + RunInfo.LevelIndex * 97 + 13);
            int resist = 0, weak = 0;
            if (tier >= 3)
            {
                // Tier 3 and up always gets both. The weakness draws from 1..4 and is bumped past
                // the resist, e.g. resist 3 with weak 3 becomes 4, so the two always differ.
                resist = 1 + rng.Next(5);
                weak = 1 + rng.Next(4);
                if (weak >= resist) weak++;
                return (resist, weak);
            }
            // Lower tiers roll a 40% chance of a resist and a separate 25% chance of a weakness.
            if (rng.NextDouble() < 0.4) resist = 1 + rng.Next(5);
            if (rng.NextDouble() < 0.25)
            {
                weak = 1 + rng.Next(5);
                // On a clash the weakness moves to the next id, wrapping 5 around to 1.
                if (weak == resist) weak = weak % 5 + 1;
            }
            return (resist, weak);
        }

        public static string AffinityText(int viewId, int tier)
        {
            var (resist, weak) = Affinity(viewId, tier);
            // Returns an empty string when the monster has neither a resist nor a weakness.
            return (resist > 0 ? " · resists " + Names[resist] : "") + (weak > 0 ? " · weak to " + Names[weak] : "");
        }

        public static void Apply(int[] ids, byte[] packed)
        {
            Live.Clear();
            // Each monster uses five bytes; the loop stops at 64 monsters, at the end of ids, or
            // when packed has no full record left.
            for (int i = 0; i < ids.Length && i * 5 + 4 < packed.Length && i < 64; i++)
            {
                int o = i * 5;
                Live.Add(new Shown
                {
                    ViewId = ids[i],
                    Bits = packed[o],
                    Burn = packed[o + 1],
                    Chill = packed[o + 2],
                    Rot = packed[o + 3],
                    Weaken = packed[o + 4],
                    Frozen = (packed[o] & 64) != 0
                });
            }
            Version++;
        }

        public static float WeakenMult(int viewId)
        {
            if (!On || viewId == 0) return 1f;
            foreach (var s in Live)
                if (s.ViewId == viewId)
                    return 1f - Mathf.Clamp(s.Weaken, 0, 3) * 0.08f * Mathf.Clamp(Strength, 0f, 1.25f);
            return 1f;
        }

        public static string CoatingDesc(int e)
        {
            // Any id outside 1..5 returns an empty string.
            switch (e)
            {
                case Fire: return "Your weapon burns monsters for the next level (Burn: damage over time; the first one panics them).";
                case Shock: return "Your weapon shocks monsters for the next level (Static: a short stun, sometimes jumping to a second monster).";
                case Frost: return "Your weapon chills monsters for the next level (slower; enough hits in a row freeze them).";
                case Rot: return "Your weapon corrodes monsters for the next level (Rot: they take more damage from everything).";
                case Void: return "Your weapon weakens monsters for the next level (Weaken: they hit you softer).";
                default: return "";
            }
        }
    }
}
