using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Cursed gear definitions, loaded from a pack's cursed section. Each item carries fixed bane
    /// lines on top of its rolled stats, and its curse is scaled by the item's tier (higher item
    /// tier = weaker curse) unless the definition pins it.
    /// </summary>
    static class Cursed
    {
        public const string ColorHex = "#E0344B";
        public const string CurseHex = "#FF8A8A";

        public static readonly Color Frame = new Color(0.70f, 0.07f, 0.18f);
        public static readonly Color Text = new Color(0.88f, 0.20f, 0.29f);

        static readonly Dictionary<string, CursedDef> ById = new Dictionary<string, CursedDef>();

        public static IEnumerable<CursedDef> All { get { return ById.Values; } }
        public static int Count { get { return ById.Count; } }

        public static void Load(GearPack pack)
        {
            ById.Clear();
            foreach (var c in pack.cursed ?? Array.Empty<CursedDef>())
            { if (c == null || c.id == "") continue; if (c.effects == null) c.effects = Array.Empty<EffectDef>(); ClassDatabase.ResolveAll("cursed " + c.id, c.effects); ById[c.id] = c; }
        }

        public static CursedDef Def(string id) { CursedDef c; return string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out c) ? null : c; }
        /// <summary>True when the item carries a curse id.</summary>
        public static bool Is(GearItem g) => g != null && !string.IsNullOrEmpty(g.cursed);

        /// <summary>How strongly this item's curse applies (0-1), scaled by item tier: below tier 2
        /// the curse is full, tier 2 weakens it partway and tier 3 and up further. Unknown or fixed
        /// curses always apply in full.</summary>
        public static float Strength(GearItem g)
        {
            var def = Def(g.cursed);
            if (def == null || def.fixedCurse) return 1f;
            int rank = GearX.Tier(g);
            return rank >= 3 ? 0.70f : rank >= 2 ? 0.85f : 1f;
        }

        /// <summary>True for a cursed marker stat line.</summary>
        public static bool IsMarker(EffectDef e) => e.stat.StartsWith("gear.cursed.", StringComparison.Ordinal);

        /// <summary>Rolls a cursed item from its definition: the usual roll over its slot at the
        /// highest rarity, plus the def's effects as trailing lines, the def's name and flavor, no
        /// set, and at least one module socket.</summary>
        public static GearItem Make(System.Random rng, CursedDef d)
        {
            var rpg = Plugin.Rpg;
            var slot = Math.Max(0, rpg.SlotIndex(d.slot));
            var g = GearX.RollItem(rng, Gear.MaxRarity, rpg.slots[slot], false, false, null);
            var e = new List<EffectDef>(g.effects);
            foreach (var x in d.effects) e.Add(new EffectDef { stat = x.stat, value = x.value });
            g.effects = e.ToArray();
            g.cursed = d.id; g.cursedLines = d.effects.Length;
            g.name = d.name; g.flavor = d.flavor; g.set = "";
            if (g.sockets < 1) { g.sockets = 1; g.modules = new[] { "" }; }
            ClassDatabase.ResolveAll("gear " + g.name, g.effects);
            return g;
        }

        /// <summary>Appends a cursed item's bane lines to a merged effect list: the definition's
        /// effects when it is known, otherwise the item's trailing cursedLines effects.</summary>
        public static void AppendLines(GearItem from, List<EffectDef> into)
        {
            var def = Def(from.cursed);
            if (def != null)
            {
                foreach (var e in def.effects) into.Add(new EffectDef { stat = e.stat, value = e.value });
                return;
            }
            for (int i = Math.Max(0, from.effects.Length - from.cursedLines); i < from.effects.Length; i++)
                into.Add(new EffectDef { stat = from.effects[i].stat, value = from.effects[i].value });
        }

        /// <summary>The rarity banner for any item: cursed, starter, or its rarity tier.</summary>
        public static string RarityName(GearItem g) => Is(g) ? "Cursed" : Starters.Is(g) ? "Starter" : Gear.Rarity(g.rarity).name;
        public static string RarityHex(GearItem g) => Is(g) ? ColorHex : Starters.Is(g) ? "#8fd18f" : Gear.Rarity(g.rarity).color;

        /// <summary>The description-card block: the benefit, the curse, and the attunement note
        /// when the curse is fixed or weakened.</summary>
        public static string Describe(GearItem g)
        {
            var def = Def(g.cursed);
            if (def == null) return "";
            float str = Strength(g);
            string note = def.fixedCurse ? "  <color=#9a9ca0>(this curse doesn't weaken)</color>"
                : str < 0.999f ? string.Format("  <color=#9a9ca0>(attunement: {0}% weaker)</color>", Mathf.RoundToInt((1f - str) * 100f)) : "";
            return "<color=" + ColorHex + "><b>CURSED:</b></color> " + def.benefit
                + "\n<color=" + CurseHex + "><b>[!] CURSE:</b> " + def.curse + "</color>" + note;
        }

        /// <summary>The chance that a cursed item drops: the base, plus a bonus per chapter past the
        /// first, the bonus capped by its own maximum and the total at 100%.</summary>
        public static float DropChance()
        {
            var cfg = Plugin.Cfg;
            var bonus = Mathf.Min(Mathf.Max(0, RunShape.Chapter - 1) * Mathf.Clamp(cfg.CursedMilestoneBonus.Value, 0f, 20f), Mathf.Clamp(cfg.CursedMilestoneBonusMax.Value, 0f, 50f));
            return Mathf.Clamp(cfg.CursedDropChance.Value + bonus, 0f, 100f);
        }

        /// <summary>HOST. Rolls the cursed drop for each player after a boss dies; each player who
        /// wins is sent a notice carrying the position so their own client can build the item there.
        /// Nothing is rolled when cursed gear is off or none is defined.</summary>
        public static void HostRollDrops(EnemyHealth eh)
        {
            if (!Plugin.Cfg.CursedGear.Value || Count == 0) return;
            var chance = DropChance();
            var p = eh.transform.position;
            var pos = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}|{1:0.##}|{2:0.##}", p.x, p.y, p.z);
            var rng = new System.Random();
            var hits = 0;
            foreach (var pl in Game.Players())
            {
                if (pl == null) continue;
                if (rng.NextDouble() * 100.0 >= chance) continue;
                hits++;
                Net.SendNotice(pl, Notice.CursedDrop, 0f, pos);
            }
            Plugin.Log.LogInfo("[cursed] boss down: " + hits + " cursed drop(s) at " + chance.ToString("0.#") + "% each (" + Game.Players().Count + " player(s)).");
        }

        /// <summary>Parses an x|y|z position string (the cursed-drop notice).</summary>
        public static bool TryParsePos(string text, out Vector3 pos)
        {
            pos = Vector3.zero;
            var p = text.Split('|');
            if (p.Length < 3) return false;
            float x, y, z;
            bool ok = float.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                & float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                & float.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z);
            if (ok) pos = new Vector3(x, y, z);
            return ok;
        }
    }
}
