/*
 * Loads the gear data pack into static lookup tables, then rolls, names, rerolls and scores gear
 * items from it. Load must run first: it clears the tables, parses the override or embedded pack,
 * replaces null arrays with empty ones, and passes the finished pack on to Cursed and Starters.
 * RollItem builds an item's effect lines in a fixed order: base line, random stat lines, behavior
 * lines, then named-item lines. StrongestLine, Reroll and RandomAffixCount all depend on that
 * order by position. Effective and AddStats turn an item and its attunement tier into weighted
 * effects and sum them into a stat array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // ========================================================================
    // GEAR DEPTH: prefix/suffix naming, enchant modules, behaviors.
    // ========================================================================
    internal static class GearX
    {
        public const int BagSize = 10;
        /// <summary>
        /// Replaced as a whole by each Load; after Load its arrays are never null, so other code
        /// can loop over them without checks.
        /// </summary>
        public static GearPack Pack = new GearPack();
        /// <summary>
        /// Keyed by id with the default case-sensitive comparer, unlike Prefix and Suffix below; a
        /// later def with the same id replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<string, GearBehaviorDef> Behaviors = new Dictionary<string, GearBehaviorDef>();
        private static readonly Dictionary<string, GearModuleDef> Modules = new Dictionary<string, GearModuleDef>();
        /// <summary>
        /// Maps a stat name, ignoring case, to the word Name puts before or after the base name; a
        /// duplicate stat keeps the last word loaded.
        /// </summary>
        private static readonly Dictionary<string, string> Prefix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Suffix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Attunement thresholds and the names of their tiers.
        public static readonly int[] TierAt = new[] { 25, 75, 150 };
        /// <summary>
        /// TierAt[t - 1] is the attunement needed for tier t; Tier and NextTier read exactly three
        /// entries, so these arrays must keep at least three.
        /// </summary>
        public static readonly string[] TierNames = new[] { "Bonded", "Tempered", "Soulbound" };

        private static ModConfig C => Plugin.Cfg;

        // ---------------- data ----------------
        public static void Load()
        {
            // Clearing first means a reload drops defs that are no longer in the data instead of
            // keeping stale entries.
            Behaviors.Clear();
            Modules.Clear();
            Prefix.Clear();
            Suffix.Clear();
            // The embedded text is read up front so it can serve as the fallback when the override
            // fails to parse or has no bases.
            string def = ClassDatabase.ReadEmbedded("gear");
            GearPack p = null;
            try { p = Json.Deserialize<GearPack>(ClassDatabase.ReadWithOverride("gear", def)); }
            catch (Exception e) { Plugin.Log.LogError("gear data parse error: " + e.Message); }
            // An override without bases is unusable: fall back to the embedded file.
            if (p == null || (p.bases?.Length ?? 0) == 0)
            {
                // If the embedded text also fails, the error is swallowed and an empty pack is
                // used, so Load itself does not throw on bad data.
                try { p = Json.Deserialize<GearPack>(def); } catch { p = new GearPack(); }
            }
            Pack = p ?? new GearPack();
            // From here on every array in Pack is non-null, which the loops below and every lookup
            // method depend on.
            Pack.bases = Pack.bases ?? Array.Empty<GearBaseDef>();
            Pack.behaviors = Pack.behaviors ?? Array.Empty<GearBehaviorDef>();
            Pack.modules = Pack.modules ?? Array.Empty<GearModuleDef>();
            Pack.uniques = Pack.uniques ?? Array.Empty<UniqueDef>();
            Pack.behaviorChance = Pack.behaviorChance ?? Array.Empty<float>();
            Pack.attunement = Pack.attunement ?? Array.Empty<GearMilestoneDef>();
            foreach (GearBehaviorDef b in Pack.behaviors)
            {
                // Null entries and empty ids are skipped, so they never reach the lookup table.
                if (b == null || b.id == "") continue;
                b.effects = b.effects ?? Array.Empty<EffectDef>();
                b.slots = b.slots ?? Array.Empty<string>();
                ClassDatabase.ResolveAll("behavior " + b.id, b.effects);
                Behaviors[b.id] = b;
            }
            foreach (GearModuleDef mdef in Pack.modules)
            {
                if (mdef == null || mdef.id == "") continue;
                mdef.effects = mdef.effects ?? Array.Empty<EffectDef>();
                ClassDatabase.ResolveAll("module " + mdef.id, mdef.effects);
                Modules[mdef.id] = mdef;
            }
            foreach (GearWordDef w in Pack.prefixes ?? Array.Empty<GearWordDef>())
                if (w != null) Prefix[w.stat] = w.word;
            foreach (GearWordDef w in Pack.suffixes ?? Array.Empty<GearWordDef>())
                if (w != null) Suffix[w.stat] = w.word;
            // An empty unique list must not replace the current pool.
            if (Pack.uniques.Length > 0)
            {
                // Null text fields become empty strings, so RollItem and the display code can copy
                // them without null checks.
                foreach (UniqueDef u in Pack.uniques)
                {
                    u.effects = u.effects ?? Array.Empty<EffectDef>();
                    u.role = u.role ?? "";
                    u.flavor = u.flavor ?? "";
                    u.unlock = u.unlock ?? "";
                    ClassDatabase.ResolveAll("unique " + u.name, u.effects);
                }
                // The global unique pool is replaced only when this pack brings uniques, as the
                // comment above requires.
                Plugin.Rpg.uniques = Pack.uniques;
            }
            // Cursed and Starters load last, so they see the pack only after it has been
            // normalised.
            Pack.cursed = Pack.cursed ?? Array.Empty<CursedDef>();
            Cursed.Load(Pack);
            Starters.Load(Pack);
        }

        /// <summary>
        /// Returns null for a null, empty or unknown id; callers treat null as meaning no behavior.
        /// </summary>
        public static GearBehaviorDef Behavior(string id) => string.IsNullOrEmpty(id) || !Behaviors.TryGetValue(id, out GearBehaviorDef b) ? null : b;
        public static GearModuleDef Module(string id) => string.IsNullOrEmpty(id) || !Modules.TryGetValue(id, out GearModuleDef m) ? null : m;
        public static IEnumerable<GearModuleDef> AllModules
        {
            // Research gating is checked lazily on each enumeration, so the result reflects
            // research at the moment of iteration.
            get { foreach (GearModuleDef m in Modules.Values) if (string.IsNullOrEmpty(m.research) || Research.Has(m.research)) yield return m; }
        }

        /// <summary>Named item's unique definition, or null.</summary>
        public static UniqueDef UniqueOf(GearItem g)
        {
            // A linear, case-sensitive scan over the current unique pool; the first def whose name
            // matches wins.
            if (string.IsNullOrEmpty(g.unique)) return null;
            foreach (UniqueDef u in Plugin.Rpg.uniques) if (u.name == g.unique) return u;
            return null;
        }

        /// <summary>
        /// Example: attune 80 passes 75 but not 150, giving tier 2; attune 24 gives tier 0.
        /// </summary>
        public static int Tier(GearItem g)
        {
            if (g.attune >= TierAt[2]) return 3;
            if (g.attune >= TierAt[1]) return 2;
            return g.attune >= TierAt[0] ? 1 : 0;
        }

        /// <summary>Progress inside the current attunement tier as done/total;
        /// (0, 0) once the last tier is reached.</summary>
        public static (int d, int n) NextTier(GearItem g)
        {
            // Example: attune 80 is tier 2, so from = 75 and the result is (5, 75); attune 10 is
            // tier 0, giving (10, 25).
            int t = Tier(g);
            if (t >= 3) return (0, 0);
            int from = t == 0 ? 0 : TierAt[t - 1];
            return (g.attune - from, TierAt[t] - from);
        }

        /// <summary>Bags and socket insert: Soulbound only.</summary>
        public static bool Soulbound(GearItem g) => Tier(g) >= 3;

        /// <summary>Effect index with the highest share of its affix's roll
        /// range, skipping the base and cursed lines; -1 if none.</summary>
        public static int StrongestLine(GearItem g)
        {
            // An item whose slot is unknown has no affix ranges to compare against, so it yields
            // -1.
            int s = Plugin.Rpg.SlotIndex(g.slot);
            if (s < 0) return -1;
            RarityDef r = Gear.Rarity(g.rarity);
            int best = -1;
            float bestR = -1f;
            // The range starts after the base line and stops before the trailing cursed lines; the
            // clamp keeps a bad cursedLines count from pushing end below zero or past the array.
            for (int i = g.hasBase ? 1 : 0,
                     end = g.effects.Length - Mathf.Clamp(g.cursedLines, 0, g.effects.Length); i < end; i++)
            {
                EffectDef e = g.effects[i];
                // Lines whose stat did not resolve are skipped.
                if (e.StatIndex < 0) continue;
                AffixDef a = null;
                // Example: affix max 10 at rarity mult 1.5 with value 12 gives ratio 12/15 = 0.8.
                // A line with no matching affix, such as a behavior line, is measured against its
                // own value, so it scores 1 unless its value is zero. The strict greater-than
                // means ties go to the earlier line.
                foreach (AffixDef af in Plugin.Rpg.slots[s].affixes)
                    if (string.Equals(af.stat, e.stat, StringComparison.OrdinalIgnoreCase)) { a = af; break; }
                float max = a != null ? Mathf.Abs(a.max * r.mult) : Mathf.Abs(e.value);
                float ratio = max > 0.0001f ? Mathf.Abs(e.value) / max : 0f;
                if (ratio > bestR) { bestR = ratio; best = i; }
            }
            // Nothing else qualifies: line 0 it is.
            if (best < 0 && g.effects.Length > 0 && g.effects[0].StatIndex >= 0) best = 0;
            return best;
        }

        // ---------------- effective stats ----------------
        private static readonly List<(EffectDef, float)> Buf = new List<(EffectDef, float)>();
        /// <summary>All contributing effects with their multiplier: the
        /// strongest line from attunement tier 2 (1.25), line 0 again at
        /// tier 3 (1.25), hidden lines from tier 1, and socketed modules.</summary>
        public static void Effective(GearItem g, List<(EffectDef, float)> into)
        {
            int tier = Tier(g);
            // The strongest-line search runs only from tier 2, because below that it would not
            // change any multiplier.
            int strong = tier >= 2 ? StrongestLine(g) : -1;
            // Cursed items: only marker lines ride the curse strength.
            float cF = Cursed.Is(g) ? Cursed.Strength(g) : 1f;
            for (int i = 0; i < g.effects.Length; i++)
            {
                float m = 1f;
                if (cF < 1f && Cursed.IsMarker(g.effects[i])) m *= cF;
                if (i == strong) m *= 1.25f;
                // At tier 3 the base line gains its own 1.25. If it is also the strongest line,
                // the two stack to 1.5625.
                if (tier >= 3 && i == 0 && g.effects[0].StatIndex >= 0) m *= 1.25f;
                // GearUp's per-line factor multiplies on top of the curse and attunement factors.
                m *= GearUp.LineMult(g, i);
                into.Add((g.effects[i], m));
            }
            // Paid up-lines carry their own multiplier.
            foreach (EffectDef e in g.upFx) into.Add((e, GearUp.UpMult(g, e)));
            // Hidden lines count only from tier 1 and always at full weight; empty module ids
            // resolve to null through Module and are skipped.
            if (tier >= 1)
                foreach (EffectDef h in g.hidden) into.Add((h, 1f));
            foreach (string mid in g.modules)
            {
                GearModuleDef m = Module(mid);
                if (m != null) foreach (EffectDef e in m.effects) into.Add((e, 1f));
            }
        }

        /// <summary>Sums into stat totals with optional scale.</summary>
        public static void AddStats(GearItem g, float[] into, float scale = 1f)
        {
            // Buf is shared static scratch space, cleared before each use, so its contents are
            // valid only until the next AddStats call.
            Buf.Clear();
            Effective(g, Buf);
            // Example: value 10, multiplier 1.25 and scale 0.5 add 6.25; an index outside into is
            // ignored.
            foreach ((EffectDef e, float m) in Buf)
                if (e.StatIndex >= 0 && e.StatIndex < into.Length) into[e.StatIndex] += e.value * m * scale;
        }

        /// <summary>
        /// Checks only the main effect lines, ignoring case; up-lines, hidden lines and modules are
        /// not searched.
        /// </summary>
        public static bool Has(GearItem g, string key)
        {
            for (int i = 0; i < g.effects.Length; i++)
                if (string.Equals(g.effects[i].stat, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---------------- rolling ----------------
        /// <summary>The slot's base roll (stat/min/max) or null.</summary>
        public static GearBaseDef BaseOf(string slot)
        {
            // The first base whose slot id matches exactly wins.
            foreach (GearBaseDef b in Pack.bases) if (b.slot == slot) return b;
            return null;
        }

        private static float Roll(float min, float max, float mult, System.Random rng)
        {
            // The draw is uniform over [min, max) and then scaled by mult. Example: min 2, max 6,
            // mult 1.5 and a draw of 0.5 give 6.
            double raw = (min + (max - min) * rng.NextDouble()) * mult;
            // Whole-number rounding applies when |max| is at least 1.5, judged before mult;
            // otherwise two decimals. Math.Round defaults to rounding halves to even, so 2.5
            // becomes 2.
            float v = Math.Abs(max) >= 1.5f ? (float)Math.Round(raw) : (float)System.Math.Round(raw, 2);
            // Non-zero floor: a roll that rounds to zero becomes 1, or -1
            // for an affix whose maximum is negative.
            if (v != 0f) return v;
            return max >= 0f ? 1f : -1f;
        }

        /// <summary>Sockets follow rarity (rarity 2: 40% one socket, rarity 3:
        /// one, rarity 4 and up: 50/50 one or two); a named item always
        /// carries at least one.</summary>
        public static int SocketsFor(int rarity, bool unique, System.Random rng)
        {
            // Rarity 4 and above flips a coin between 2 and 1; rarity 3 gets exactly 1; rarity 2
            // gets 1 with a 0.4 chance; lower rarities get none.
            int s = rarity >= 4 ? (rng.NextDouble() < 0.5 ? 2 : 1) : rarity == 3 ? 1
                : rarity == 2 ? (rng.NextDouble() < 0.40 ? 1 : 0) : 0;
            // RollItem passes false here and raises the count itself only once a named item is
            // actually chosen.
            return unique ? Mathf.Max(s, 1) : s;
        }

        /// <summary>Roll an item. allowUnique false for rare (and below) chests;
        /// forceUnique skips the unique chance roll. Reads
        /// UniqueChance/BehaviorAffixChance so scrap forges match drops.
        /// exclude skips named items the host ledger already carries (no
        /// duplicates; empty pool -> plain legendary).</summary>
        public static GearItem RollItem(System.Random rng, int rarity, SlotDef slot, bool allowUnique, bool forceUnique = false, ICollection<string> exclude = null)
        {
            RarityDef r = Gear.Rarity(rarity);
            // The uid is the first 12 hex digits of a GUID in "N" format, which has no hyphens.
            var g = new GearItem { uid = Guid.NewGuid().ToString("N").Substring(0, 12), slot = slot.id, rarity = rarity };
            string baseName = slot.bases.Length > 0 ? slot.bases[rng.Next(slot.bases.Length)] : slot.name;
            var effects = new List<EffectDef>();
            // The pool is a copy, so the removals below never touch the slot's own affix list.
            var pool = new List<AffixDef>(slot.affixes);

            // Starting stat: the slot's base roll.
            GearBaseDef bd = BaseOf(slot.id);
            if (bd != null)
            {
                effects.Add(new EffectDef { stat = bd.stat, value = Roll(bd.min, bd.max, r.mult, rng) });
                // Removing the base stat keeps the random lines from repeating it.
                pool.RemoveAll(a => string.Equals(a.stat, bd.stat, StringComparison.OrdinalIgnoreCase));
                g.hasBase = true;
            }

            // A behavior takes one of the rarity's affix slots.
            int statCount = Math.Min(Math.Max(0, r.affixes - (bd != null ? 1 : 0)), pool.Count);
            // behaviorChance holds a percent for each rarity index; a rarity past the end of the
            // array gets 0.
            float chance = rarity < Pack.behaviorChance.Length ? Pack.behaviorChance[rarity] : 0f;
            // The config factor is clamped to 0..3. Example: 10% times 1.5 gives a 15% chance.
            chance *= Mathf.Clamp(C.BehaviorAffixChance.Value, 0f, 3f);
            GearBehaviorDef beh = null;
            // At least one stat slot is needed to trade for the behavior; if no behavior is
            // eligible, statCount keeps its value.
            if (statCount >= 1 && rng.NextDouble() * 100.0 < chance)
            {
                var eligible = new List<GearBehaviorDef>();
                foreach (GearBehaviorDef b in Behaviors.Values)
                    if ((b.slots.Length == 0 || Array.IndexOf(b.slots, slot.id) >= 0)
                        && (string.IsNullOrEmpty(b.research) || Research.Has(b.research))) eligible.Add(b);
                if (eligible.Count > 0) { beh = eligible[rng.Next(eligible.Count)]; statCount--; }
            }

            var statAffixes = new List<string>();
            // Drawing without replacement means no stat repeats, and statCount was capped at
            // pool.Count, so the pool never runs out mid-loop.
            for (int i = 0; i < statCount; i++)
            {
                int k = rng.Next(pool.Count);
                AffixDef a = pool[k];
                pool.RemoveAt(k);
                effects.Add(new EffectDef { stat = a.stat, value = Roll(a.min, a.max, r.mult, rng) });
                statAffixes.Add(a.stat);
            }
            // Behavior lines come after the stat lines; Reroll uses this order to tell the two
            // groups apart.
            if (beh != null)
            {
                g.behavior = beh.id;
                // Values are copied into new EffectDefs, so later edits to the item do not change
                // the shared def.
                foreach (EffectDef e in beh.effects) effects.Add(new EffectDef { stat = e.stat, value = e.value });
            }

            // Hidden line at half strength from the remaining affixes.
            if (pool.Count > 0)
            {
                // The hidden line comes only from affixes left after the stat draws, rolled at
                // half the rarity multiplier; if none are left, hidden keeps the item's default.
                AffixDef a = pool[rng.Next(pool.Count)];
                g.hidden = new[] { new EffectDef { stat = a.stat, value = Roll(a.min, a.max, r.mult * 0.5f, rng) } };
            }

            // The prefix/suffix name is set first and is replaced below if a named item is chosen.
            g.name = Name(baseName, beh, statAffixes);
            g.sockets = SocketsFor(rarity, false, rng);

            // A named item needs the top rarity and allowUnique; then either forceUnique or a
            // percent roll against UniqueChance clamped to 0..100.
            if (rarity == Gear.MaxRarity && allowUnique && (forceUnique
                || rng.NextDouble() * 100.0 < Mathf.Clamp(C.UniqueChance.Value, 0f, 100f)))
            {
                var uq = new List<UniqueDef>();
                foreach (UniqueDef u in Plugin.Rpg.uniques)
                    if (u.slot == slot.id && RunDepth.UniqueAllowed(u)
                        && (exclude == null || !exclude.Contains(u.name))) uq.Add(u);
                // An empty candidate pool leaves the plain top-rarity item as rolled.
                if (uq.Count > 0)
                {
                    UniqueDef u = uq[rng.Next(uq.Count)];
                    g.unique = u.name;
                    g.uniqueDesc = u.desc;
                    g.flavor = u.flavor ?? "";
                    g.name = u.name;
                    // Named-item lines go after any behavior lines, at the end of the effect list.
                    foreach (EffectDef e in u.effects) effects.Add(new EffectDef { stat = e.stat, value = e.value });
                    g.sockets = Mathf.Max(g.sockets, 1);
                }
            }

            // Each socket starts as an empty string, which Module treats as an open socket.
            g.modules = new string[g.sockets];
            for (int i = 0; i < g.modules.Length; i++) g.modules[i] = "";
            g.effects = effects.ToArray();
            ClassDatabase.ResolveAll("gear " + g.name, g.effects);
            ClassDatabase.ResolveAll("gear " + g.name, g.hidden);
            return g;
        }

        /// <summary>
        /// With a behavior, its name is the prefix and the first stat gives the suffix; otherwise
        /// the first stat gives the prefix and the second the suffix. Example: base "Helm" with
        /// prefix word P and suffix word S becomes "P Helm of the S". A word that has no entry is
        /// simply left out.
        /// </summary>
        public static string Name(string baseName, GearBehaviorDef beh, List<string> statAffixes)
        {
            string pre = "";
            if (beh != null) pre = beh.name;
            else if (statAffixes.Count > 0 && Prefix.TryGetValue(statAffixes[0], out string p)) pre = p;
            string suffKey = beh != null ? (statAffixes.Count > 0 ? statAffixes[0] : "")
                : statAffixes.Count > 1 ? statAffixes[1] : "";
            string suf = suffKey != "" && Suffix.TryGetValue(suffKey, out string s) ? s : "";
            string n = (pre != "" ? pre + " " : "") + baseName;
            return suf != "" ? n + " of the " + suf : n;
        }

        /// <summary>Forge reroll: keeps the base line (scaled to the new
        /// rarity), named or cursed lines, modules, sockets, hidden line and
        /// attunement; stat lines and behavior come from a fresh roll at the
        /// new rarity, which never drops below the current one.</summary>
        public static GearItem Reroll(GearItem cur, System.Random rng, int rarity)
        {
            RpgData rpg = Plugin.Rpg;
            // An unknown slot falls back to slot 0 rather than failing.
            int si = Math.Max(0, rpg.SlotIndex(cur.slot));
            SlotDef slot = rpg.slots[si];
            // The clamp keeps a forge from lowering rarity or going past the top.
            rarity = Mathf.Clamp(rarity, cur.rarity, Gear.MaxRarity);
            // Fresh stat lines from the same generator as drops.
            GearItem puff = RollItem(rng, rarity, slot, false);
            // The base line keeps its value, scaled by the rarity step.
            float up = Gear.Rarity(rarity).mult / Mathf.Max(0.01f, Gear.Rarity(cur.rarity).mult);
            var effects = new List<EffectDef>();
            string baseStat = "";
            if (cur.hasBase && cur.effects.Length > 0)
            {
                baseStat = cur.effects[0].stat;   // the base
                // Rounds the scaled value the same way Roll does, by size: 8 × 1.25 gives 10 and
                // 0.12 × 1.25 gives 0.15. Unlike Roll, there is no zero floor here.
                effects.Add(new EffectDef { stat = baseStat, value = up == 1f ? cur.effects[0].value
                    : Mathf.Abs(cur.effects[0].value) >= 1.5f ? Mathf.Round(cur.effects[0].value * up)
                    : (float)Math.Round(cur.effects[0].value * up, 2) });
            }
            // puff is rolled with allowUnique false, so its lines are only base, stats and
            // behavior, in that order.
            GearBehaviorDef b = Behavior(puff.behavior);
            int bEff = b != null ? b.effects.Length : 0;
            int g0 = puff.hasBase ? 1 : 0;
            // Example: 5 lines with a base and a 2-effect behavior give statArea 3, so indices 1
            // and 2 are stat lines and 3 and 4 are behavior lines.
            int statArea = puff.effects.Length - bEff;
            var statAffixes = new List<string>();
            for (int i = g0; i < puff.effects.Length; i++)
            {
                EffectDef e = puff.effects[i];
                if (i < statArea)
                {
                    // A stat line equal to the kept base stat is dropped so it does not appear
                    // twice; behavior lines are always kept.
                    if (baseStat != "" && string.Equals(e.stat, baseStat, StringComparison.OrdinalIgnoreCase)) continue;   // rebuilt above
                    statAffixes.Add(e.stat);
                }
                effects.Add(new EffectDef { stat = e.stat, value = e.value });
            }
            UniqueDef u = null;
            // A named item's lines are rebuilt from its current def, not copied from the old
            // rolled values.
            if (cur.unique != "")
                foreach (UniqueDef cand in rpg.uniques) if (cand.name == cur.unique) { u = cand; break; }
            if (u != null)
                foreach (EffectDef e in u.effects) effects.Add(new EffectDef { stat = e.stat, value = e.value });
            else if (Cursed.Is(cur))
                Cursed.AppendLines(cur, effects);
            else if (cur.unique != "")
            {
                // Named item without a definition: its extra lines carry over.
                GearBehaviorDef em = Behavior(cur.behavior);
                // pre counts the lines RollItem placed before the named lines, using the old
                // rarity and behavior. Example: base, 4 affixes and a 2-effect behavior give 1 + 2
                // + 2 = 5, so lines from index 5 onward carry over.
                int pre = (cur.hasBase ? 1 : 0) + Math.Max(0, Gear.Rarity(cur.rarity).affixes
                    - (cur.hasBase ? 1 : 0) - (em != null ? 1 : 0)) + (em != null ? em.effects.Length : 0);
                for (int i = pre; i < cur.effects.Length; i++)
                    effects.Add(new EffectDef { stat = cur.effects[i].stat, value = cur.effects[i].value });
            }
            // A new item is built rather than editing cur, so the old piece stays intact until the
            // caller swaps it.
            var g = new GearItem
            {
                uid = cur.uid,               // feature data follows the piece through a forge
                slot = cur.slot, rarity = rarity,
                unique = cur.unique, uniqueDesc = cur.uniqueDesc, flavor = cur.flavor, set = cur.set,
                crafts = cur.crafts,
                rarityUps = cur.rarityUps,
                hasBase = cur.hasBase,
                behavior = puff.behavior,                      // new roll's behavior (maybe none)
                attune = cur.attune, sockets = cur.sockets, modules = (string[])cur.modules.Clone(),
                hidden = cur.hidden != null && cur.hidden.Length > 0 ? cur.hidden : puff.hidden,
                freeValue = cur.freeValue,
                scrapIn = cur.scrapIn,
                effects = effects.ToArray(),
                cursed = cur.cursed,         // the curse does not leave
                cursedLines = Cursed.Is(cur) ? (Cursed.Def(cur.cursed)?.effects.Length ?? cur.cursedLines) : 0,
            };
            // Rarity 3 and above always gets at least one socket.
            if (rarity >= 3 && g.sockets == 0) { g.sockets = 1; g.modules = new[] { "" }; }  // rarity 3+ has a socket
            // Resizes modules to match sockets, keeping placed modules in order and dropping any
            // that no longer fit.
            if (g.modules.Length != g.sockets)
            {
                var mods = new string[g.sockets];
                for (int i = 0; i < mods.Length; i++) mods[i] = i < g.modules.Length ? g.modules[i] : "";
                g.modules = mods;
            }
            // Named and cursed items keep their name; everything else
            // is a fresh prefix/suffix name from the rolled affixes.
            g.name = cur.unique != "" || Cursed.Is(cur) ? cur.name : Name(BaseNameOf(cur, slot), b, statAffixes);
            // Only the main effect lines are resolved here; a hidden line taken from puff was
            // already resolved by RollItem.
            ClassDatabase.ResolveAll("gear " + g.name, g.effects);
            g.starter = cur.starter;
            // GearUp data is copied before the same-rarity reroll so that reroll works on the
            // carried lines.
            GearUp.CopyTo(cur, g);
            if (rarity == cur.rarity) GearUp.RerollLines(g, rng);  // sidegrade reroll
            return g;
        }

        /// <summary>Base name = the longest slot base that appears in the old name.</summary>
        private static string BaseNameOf(GearItem g, SlotDef slot)
        {
            // Example: with bases "Helm" and "Great Helm", the name "P Great Helm of the S" yields
            // "Great Helm"; matching ignores case.
            string best = "";
            foreach (string s in slot.bases) if (g.name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0 && s.Length > best.Length) best = s;
            return best != "" ? best : (slot.bases.Length > 0 ? slot.bases[0] : slot.name);
        }

        /// <summary>Affix slots of the item's rarity beyond the base, the behavior's included.</summary>
        public static int RandomAffixCount(GearItem g)
        {
            GearBehaviorDef b = Behavior(g.behavior);
            // Example: 4 affixes, a base and a behavior give max(0, 2) + 1 = 3, the same as
            // without a behavior, since the behavior takes one stat slot.
            return Math.Max(0, Gear.Rarity(g.rarity).affixes - (g.hasBase ? 1 : 0) - (b != null ? 1 : 0)) + (b != null ? 1 : 0);
        }

        /// <summary>Attunement survives a rarity change; placed modules are
        /// carried too.</summary>
        public static void CarryOver(GearItem from, GearItem to)
        {
            // Placed modules are packed to the front. Example: ["a", "", "b"] into an item with 1
            // socket gives 2 sockets holding ["a", "b"]; more than 2 kept modules are cut to 2.
            to.attune = from.attune;
            var kept = new List<string>();
            foreach (string m in from.modules) if (!string.IsNullOrEmpty(m)) kept.Add(m);
            // Sockets cap at 2.
            to.sockets = Mathf.Clamp(Mathf.Max(to.sockets, kept.Count), 0, 2);
            var mods = new string[to.sockets];
            for (int i = 0; i < mods.Length; i++) mods[i] = i < kept.Count ? kept[i] : "";
            to.modules = mods;
        }

        /// <summary>Extra named (non-random) stat lines a behavior adds.</summary>
        public static int BehaviorExtraLines(GearItem g)
        {
            // Counts every behavior line after the first, so a behavior with 3 effects gives 2 and
            // one with no effects gives 0.
            GearBehaviorDef b = Behavior(g.behavior);
            if (b == null) return 0;
            int n = 0;
            foreach (EffectDef _ in b.effects) n++;
            return Mathf.Max(0, n - 1);
        }
    }
}
