/*
 * Loads gear set definitions from JSON, tags rolled items with a set id, and counts the worn
 * pieces of each set to decide which 2-piece and 4-piece bonuses apply or would change with a
 * swap. It also runs the upgrade ladder: per-level scrap and part costs, the next-step text,
 * cached pick-lists of new lines, applying a level, step multipliers capped by the affix range,
 * rerolls, copies and salvage refunds. Set state lives in the static All/ById pair, filled by
 * Load. Upgrade state lives on each GearItem (up, upSteps, upFx, upFxAt, upOffer, upOfferFor,
 * sockets, modules). Offers caches a pick-list on the item, and Apply clears that cache after
 * raising the level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace RepoRPG
{
    // Data for one gear set.
    [Serializable]
    public class SetDef
    {
        /// <summary>
        /// Key in ById and the value stored in GearItem.set. Load skips entries with an empty id,
        /// and for duplicate ids it keeps only the first.
        /// </summary>
        public string id = "";
        public string name = "";
        public string color = "#FFFFFF";
        public string twoDesc = "";
        public string fourDesc = "";
        /// <summary>
        /// Active yields this array at two or more worn pieces and the four array at four or more,
        /// so a full set gets both.
        /// </summary>
        public EffectDef[] two = Array.Empty<EffectDef>();   // 2-piece bonus
        public EffectDef[] four = Array.Empty<EffectDef>();  // 4-piece bonus (stacks under two)
    }

    [Serializable]
    public class SetFile
    {
        public int version = 1;
        /// <summary>
        /// If this is null or empty after reading the override, Load parses the embedded text
        /// instead.
        /// </summary>
        public SetDef[] sets = Array.Empty<SetDef>();
    }

    // Set directory plus pulls. Equipment layer only.
    internal static class GearSets
    {
        /// <summary>
        /// Kept in file order. MakeSetPiece picks from it uniformly.
        /// </summary>
        public static readonly List<SetDef> All = new List<SetDef>();
        /// <summary>
        /// Ordinal, case-sensitive lookup. Get goes through it for every item.
        /// </summary>
        private static readonly Dictionary<string, SetDef> ById = new Dictionary<string, SetDef>();

        public static void Load()
        {
            // Both collections are emptied first, so reloading can't double-list sets or make the
            // duplicate check reject every id.
            All.Clear(); ById.Clear();
            string embedded = ClassDatabase.ReadEmbedded("sets");
            SetFile f = null;
            // The embedded text is passed as the default for the override read. A parse error is
            // logged but doesn't stop the fallback below.
            try { f = Json.Deserialize<SetFile>(ClassDatabase.ReadWithOverride("sets", embedded)); }
            catch (Exception e) { Plugin.Log.LogError("sets data parse error: " + e.Message); }
            // Falls back to the embedded data when the chosen text gave nothing usable. If that
            // parse also throws, the error is swallowed and an empty SetFile leaves no sets
            // loaded.
            if (f == null || f.sets == null || f.sets.Length == 0)
                try { f = Json.Deserialize<SetFile>(embedded); }
                catch { f = new SetFile(); }
            foreach (var d in (f != null ? f.sets : null) ?? Array.Empty<SetDef>())
            {
                if (d == null || d.id == "" || ById.ContainsKey(d.id)) continue;
                // Empty arrays replace null ones, so Active and CompareChange can hand these out
                // without null checks.
                if (d.two == null) d.two = Array.Empty<EffectDef>();
                if (d.four == null) d.four = Array.Empty<EffectDef>();
                // Unknown status id: one named error at load, never a crash.
                ClassDatabase.ResolveAll("set " + d.id, d.two);
                ClassDatabase.ResolveAll("set " + d.id, d.four);
                All.Add(d);
                ById[d.id] = d;
            }
        }

        public static SetDef Get(string id)
        {
            SetDef d;
            // Null or empty ids and unknown ids both give null, which Worn treats as "not a set
            // piece".
            return string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out d) ? null : d;
        }

        // Turns a rolled item into a piece of a random set.
        public static void MakeSetPiece(GearItem item, System.Random rng)
        {
            // With no sets loaded, or a null item, the item keeps whatever set it had.
            if (All.Count == 0 || item == null) return;
            item.set = All[rng.Next(All.Count)].id;
        }

        // Piece counts per set id over a candidate equipped kit.
        public static Dictionary<string, int> Worn(IEnumerable<GearItem> equipped)
        {
            var c = new Dictionary<string, int>();
            // Items whose set id doesn't resolve are ignored. For example, three pieces of "x"
            // plus one piece of an unknown set count as {x: 3}.
            foreach (var g in equipped)
                if (g != null && Get(g.set) != null)
                {
                    int n; c.TryGetValue(g.set, out n); c[g.set] = n + 1;
                }
            return c;
        }

        public static IEnumerable<(SetDef set, int pieces, EffectDef[] fx)> Active(IEnumerable<GearItem> equipped)
        {
            foreach (var kv in Worn(equipped))
            {
                var s = Get(kv.Key);
                if (s == null) continue;
                // Each set yields up to two entries. Five pieces still yield only the 2-piece and
                // 4-piece entries.
                if (kv.Value >= 2) yield return (s, 2, s.two);
                if (kv.Value >= 4) yield return (s, 4, s.four);
            }
        }

        // UI-facing paragraph, one per worn set, for the tooltip branch.
        public static string Progress(SetDef s, int worn)
        {
            const string lit = "#8cf2bf", dim = "#80838a";
            // The count shown is capped at 4, so a fifth piece still reads 4/4. Each threshold
            // line is lit once it has been reached.
            return $"<color={s.color}><b>{s.name} set {Mathf.Min(worn, 4)}/4</b></color>\n"
                + $"<color={(worn >= 2 ? lit : dim)}>2 pieces: {s.twoDesc}</color>\n"
                + $"<color={(worn >= 4 ? lit : dim)}>4 pieces: {s.fourDesc}</color>";
        }

        // Swap preview: the set thresholds gained and lost by equipping the candidate.
        public static List<(string line, bool gained)> CompareChange(RunSave run, GearItem candidate)
        {
            var before = new List<GearItem>(run.EquippedItems());
            var after = new List<GearItem>();
            // Every equipped item sharing the candidate's slot is dropped, then the candidate is
            // added. That models a swap in a single slot.
            foreach (var g in before) if (g.slot != candidate.slot) after.Add(g);
            after.Add(candidate);
            var a = Worn(before);
            var b = Worn(after);
            var lines = new List<(string, bool)>();
            // The union covers sets that appear only before or only after the swap.
            var ids = new HashSet<string>(a.Keys);
            ids.UnionWith(b.Keys);
            foreach (var id in ids)
            {
                var s = Get(id);
                if (s == null) continue;
                int before_; a.TryGetValue(id, out before_);
                int after_; b.TryGetValue(id, out after_);
                // Thresholds are checked one by one, so going from 1 to 4 pieces reports two
                // gained lines. Swapping the second piece of a set for another set's piece reports
                // "- X 2-piece".
                foreach (var step in new[] { 2, 4 })
                {
                    if (before_ < step && after_ >= step) lines.Add(($"+ {s.name} {step}-piece: {(step == 2 ? s.twoDesc : s.fourDesc)}", true));
                    if (before_ >= step && after_ < step) lines.Add(($"- {s.name} {step}-piece: {(step == 2 ? s.twoDesc : s.fourDesc)}", false));
                }
            }
            return lines;
        }
    }

    // Gear deepening: pieces climb +1..Max with scrap and crafting parts.
    // Equipment layer only.
    internal static class GearUp
    {
        /// <summary>
        /// Without an upgrades block in the pack, default rules are used.
        /// </summary>
        private static GearUpgradeDef Rules { get { return GearX.Pack.upgrades ?? new GearUpgradeDef(); } }
        public static int Max { get { return Mathf.Clamp(Rules.max, 1, 10); } }

        public static string Title(GearItem g)
        {
            return g.up <= 0 ? g.name : $"{g.name} +{g.up}";
        }

        public static float Shown(float v)
        {
            // Magnitudes of 1.5 and up round to whole numbers, smaller ones to two decimals: 12.4
            // becomes 12, 0.456 becomes 0.46.
            return Mathf.Abs(v) >= 1.5f ? Mathf.Round(v) : (float)Math.Round(v, 2);
        }

        // [■■□□□] pips, one per upgrade level.
        public static string Pips(GearItem g)
        {
            var sb = new System.Text.StringBuilder();
            // With Max 5 and up 2, this gives ■■□□□.
            for (int n = 1; n <= Max; n++) sb.Append(n <= g.up ? "■" : "□");
            return sb.ToString();
        }

        public static bool CanUpgrade(GearItem g, out string why)
        {
            why = "";
            if (Starters.Is(g)) { why = "Starter items can't be upgraded"; return false; }
            if (g.up >= Max) { why = "Fully upgraded"; return false; }
            return true;
        }

        private static int RarityOf(GearItem g) { return Mathf.Clamp(g.rarity, 0, Gear.MaxRarity); }

        /// <summary>
        /// Gives the fallback for a null array or an index past its end, so short config arrays
        /// mean default values rather than exceptions.
        /// </summary>
        private static int At(int[] a, int i, int fallback)
        { return a == null || i < 0 || i >= a.Length ? fallback : a[i]; }

        private static float At(float[] a, int i, float fallback)
        { return a == null || i < 0 || i >= a.Length ? fallback : a[i]; }

        /// <summary>
        /// Extra lines allowed at this rarity (1 if not configured), minus the lines already added,
        /// floored at 0.
        /// </summary>
        public static int LineRoom(GearItem g)
        { return Mathf.Max(0, At(Rules.extraLines, RarityOf(g), 1) - g.upFx.Length); }

        public static bool IsLineLevel(int level)
        { return Array.IndexOf(Rules.lineLevels ?? Array.Empty<int>(), level) >= 0; }

        public static bool AddsLine(GearItem g)
        { return IsLineLevel(g.up + 1) && LineRoom(g) > 0; }

        /// <summary>
        /// A socket comes only on the exact socketAt level, and only while the piece is under its
        /// per-rarity cap, which is clamped to 0..2 and defaults to 1.
        /// </summary>
        public static bool AddsSocket(GearItem g)
        { return g.up + 1 == Rules.socketAt && g.sockets < Mathf.Clamp(At(Rules.socketMax, RarityOf(g), 1), 0, 2); }

        public static string NextText(GearItem g)
        {
            if (g.up >= Max) return "fully upgraded";
            int to = g.up + 1;
            // Three cases: a new line fits; a line level is reached but there is no room, so it
            // falls back to the step bonus; or an ordinary step.
            var s = AddsLine(g) ? "a new line (pick 1 of 3)"
                : IsLineLevel(to) ? $"all lines +{Rules.step:0}% (no room for a new line)"
                : $"all lines +{Rules.step:0}%";
            if (AddsSocket(g)) s += " and a socket";
            return $"+{to}: {s}";
        }

        // The key is the rarity and the target level.
        public static string PriceKey(GearItem g) { return $"upg:{RarityOf(g)}:{g.up + 1}"; }

        // Scrap cost for an upgrade price key; -1 when the key isn't one.
        public static float ScrapFor(string key)
        {
            var p = key.Split(':');
            int rarity, level;
            // Any key that isn't "upg:<rarity>:<level>" with level in 1..Max gives -1.
            if (p.Length < 3 || !int.TryParse(p[1], out rarity) || !int.TryParse(p[2], out level)
                || level < 1 || level > Max) return -1f;
            // Scrap for the level times the rarity factor. For example, scrap[2]=100 for level 3
            // with rarityFactor 1.5 gives 150. A missing scrap entry costs 0, and a missing factor
            // counts as 1.
            return At(Rules.scrap, level - 1, 0) * At(Rules.rarityFactor, Mathf.Clamp(rarity, 0, Gear.MaxRarity), 1f);
        }

        public static int[] PartsFor(GearItem g)
        {
            int to = g.up + 1;
            var p = new int[4];
            // The final upgrade of a top-rarity item uses legendaryLastParts, but only if it lists
            // all four part counts.
            if (to == Max && RarityOf(g) >= Gear.MaxRarity && Rules.legendaryLastParts != null && Rules.legendaryLastParts.Length >= 4)
            {
                for (int n = 0; n < 4; n++) p[n] = Mathf.Max(0, Rules.legendaryLastParts[n]);
                return p;
            }
            // parts is flat, four entries per level, so level 3 reads indices 8 to 11. Negative
            // counts become 0.
            for (int n = 0; n < 4; n++) p[n] = Mathf.Max(0, At(Rules.parts, (to - 1) * 4 + n, 0));
            return p;
        }

        private static AffixDef Affix(GearItem g, string stat)
        {
            int s = Plugin.Rpg.SlotIndex(g.slot);
            if (s < 0) return null;
            foreach (var a in Plugin.Rpg.slots[s].affixes)
                if (string.Equals(a.stat, stat, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        private static float Roll(AffixDef af, float mult, System.Random rng)
        {
            double x = (af.min + (af.max - af.min) * rng.NextDouble()) * mult;
            float v = Math.Abs(af.max) >= 1.5f ? (float)Math.Round(x) : (float)Math.Round(x, 2);
            // Rounding can give 0; it is then replaced by 1 or -1, following the sign of max, so a
            // rolled line never comes out empty.
            return v != 0f ? v : (af.max >= 0f ? 1f : -1f);
        }

        private static bool Has(GearItem g, string stat)
        {
            // Both the base lines and the upgrade lines count, so an offer never repeats a stat
            // the piece already has.
            foreach (var e in g.effects)
                if (string.Equals(e.stat, stat, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var e in g.upFx)
                if (string.Equals(e.stat, stat, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Distinct stats from this slot's pool minus whatever the piece
        // already rolls, kept on the item until the level changes.
        public static EffectDef[] Offers(GearItem g)
        {
            int to = g.up + 1;
            // The cached offer is reused while the target level is unchanged. An empty cache is
            // rebuilt on every call.
            if (g.upOfferFor == to && g.upOffer.Length != 0) return g.upOffer;
            int s = Plugin.Rpg.SlotIndex(g.slot);
            var pool = s >= 0 ? new List<AffixDef>(Plugin.Rpg.slots[s].affixes) : new List<AffixDef>();
            pool.RemoveAll(a => Has(g, a.stat));
            // The generator is unseeded, so what keeps the choices stable between views is the
            // cache on the item.
            var rng = new System.Random();
            var offer = new List<EffectDef>();
            float mult = Gear.Rarity(g.rarity).mult;
            // Number of choices is clamped to 1..5, and fewer are offered when the slot pool runs
            // out.
            for (int i = 0; i < Mathf.Clamp(Rules.choices, 1, 5) && pool.Count > 0; i++)
            {
                int k = rng.Next(pool.Count);
                offer.Add(new EffectDef { stat = pool[k].stat, value = Roll(pool[k], mult, rng) });
                pool.RemoveAt(k);
            }
            g.upOffer = offer.ToArray();
            g.upOfferFor = to;
            ClassDatabase.ResolveAll("upgrade offer", g.upOffer);
            return g.upOffer;
        }

        // Each new line records the level it was added at.
        public static void Apply(GearItem g, EffectDef line, int scrapPaid)
        {
            int to = g.up + 1;
            // A null line, or a level that can't add one, counts as an ordinary step instead.
            // AddsLine and AddsSocket read g.up before it is raised below, so this order must
            // stay.
            if (line != null && AddsLine(g))
            {
                var list = new List<EffectDef>(g.upFx) { new EffectDef { stat = line.stat, value = line.value } };
                var at = new List<int>(g.upFxAt) { to };
                g.upFx = list.ToArray();
                g.upFxAt = at.ToArray();
                ClassDatabase.ResolveAll("gear upgrade " + g.name, g.upFx);
            }
            else g.upSteps++;
            if (AddsSocket(g))
            {
                g.sockets++;
                var m = new string[g.sockets];
                // Existing module ids keep their positions, and the new socket starts empty.
                for (int i = 0; i < m.Length; i++) m[i] = i < g.modules.Length ? g.modules[i] : "";
                g.modules = m;
            }
            g.up = to;
            g.upScrap += Mathf.Max(0, scrapPaid);
            // Clearing the offer makes the next level draw a fresh pick-list.
            g.upOffer = Array.Empty<EffectDef>();
            g.upOfferFor = 0;
        }

        // Trailing lines the step bonus never touches (cursed and unique tails).
        private static int FixedTail(GearItem g)
        {
            // Cursed pieces fix their last cursedLines lines. Uniques fix as many trailing lines
            // as their definition has effects. Both are clamped to the item's line count.
            if (Cursed.Is(g)) return Mathf.Clamp(g.cursedLines, 0, g.effects.Length);
            if (g.unique == "") return 0;
            foreach (var u in Plugin.Rpg.uniques)
                if (u.name == g.unique) return Mathf.Clamp(u.effects.Length, 0, g.effects.Length);
            return 0;
        }

        public static float LineMult(GearItem g, int i)
        {
            if (g.upSteps <= 0 || i < 0 || i >= g.effects.Length) return 1f;
            // A base line at index 0 and the fixed tail never scale.
            if (g.hasBase && i == 0) return 1f;
            if (i >= g.effects.Length - FixedTail(g)) return 1f;
            return StepMult(g, g.effects[i]);
        }

        public static float UpMult(GearItem g, EffectDef e)
        {
            return g.upSteps > 0 ? StepMult(g, e) : 1f;
        }

        // Capped at the affix's largest roll at this rarity.
        private static float StepMult(GearItem g, EffectDef e)
        {
            var af = Affix(g, e.stat);
            // Stats missing from the slot's pool, and near-zero values, are left unscaled.
            if (af == null || Mathf.Abs(e.value) < 0.0001f) return 1f;
            // With step 10 and upSteps 3, m is 1.3.
            float m = 1f + Mathf.Clamp(Rules.step, 0f, 100f) / 100f * g.upSteps;
            float full = Math.Abs(Mathf.Max(Math.Abs(af.max), Math.Abs(af.min)) * Gear.Rarity(g.rarity).mult);
            // With an affix max of 20, a rarity mult of 1 and a value of 18, 18×1.3=23.4 exceeds
            // 20, so m becomes 20/18≈1.11. A value already above the cap keeps m at 1.
            if (full > 0 && Mathf.Abs(e.value) * m > full)
                m = Mathf.Max(1f, full / Mathf.Abs(e.value));
            return m;
        }

        // Rerolls the upgrade lines from the slot's pool; the level markers stay.
        public static void RerollLines(GearItem g, System.Random rng)
        {
            if (g.upFx.Length == 0) return;
            int s = Plugin.Rpg.SlotIndex(g.slot);
            if (s < 0) return;
            var markers = g.upFxAt;
            int n = g.upFx.Length;
            // upFx is emptied before the pool is filtered, so only base stats are excluded and old
            // upgrade stats can come back.
            g.upFx = Array.Empty<EffectDef>();
            var pool = new List<AffixDef>(Plugin.Rpg.slots[s].affixes);
            pool.RemoveAll(a => Has(g, a.stat));
            var fx = new List<EffectDef>();
            float mult = Gear.Rarity(g.rarity).mult;
            // Can yield fewer lines than before if the pool is short.
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                int k = rng.Next(pool.Count);
                fx.Add(new EffectDef { stat = pool[k].stat, value = Roll(pool[k], mult, rng) });
                pool.RemoveAt(k);
            }
            g.upFx = fx.ToArray();
            var at = new int[g.upFx.Length];
            // Markers are reused by position, and any extra line gets level 1.
            for (int i = 0; i < at.Length; i++) at[i] = i < markers.Length ? markers[i] : 1;
            g.upFxAt = at;
            g.upOffer = Array.Empty<EffectDef>();
            g.upOfferFor = 0;
            ClassDatabase.ResolveAll("gear upgrade " + g.name, g.upFx);
        }

        // Copies another piece's upgrade onto this one. Level, lines and
        // socket count transfer so the pips, compare and tooltip all agree.
        public static void CopyTo(GearItem from, GearItem to)
        {
            to.up = from.up;
            to.upSteps = from.upSteps;
            to.upScrap = from.upScrap;
            // The lines are rebuilt as new EffectDef objects and the markers are cloned, so later
            // edits to one piece don't reach the other.
            to.upFx = new EffectDef[from.upFx.Length];
            for (int i = 0; i < from.upFx.Length; i++)
                to.upFx[i] = new EffectDef { stat = from.upFx[i].stat, value = from.upFx[i].value };
            to.upFxAt = (int[])from.upFxAt.Clone();
            ClassDatabase.ResolveAll("gear upgrade " + to.name, to.upFx);
            // Sockets only grow. The target keeps its modules, and added sockets start empty.
            if (from.sockets > to.sockets)
            {
                to.sockets = from.sockets;
                var m = new string[to.sockets];
                for (int i = 0; i < m.Length; i++) m[i] = i < to.modules.Length ? to.modules[i] : "";
                to.modules = m;
            }
        }

        // Breaking a piece hands a slice of its upgrade money back as scrap.
        public static int SalvageBonus(GearItem g)
        {
            // 300 scrap paid at salvageBack 25 gives 75. The percentage is clamped to 0..90.
            return Mathf.FloorToInt(Mathf.Max(0, g.upScrap) * Mathf.Clamp(Rules.salvageBack, 0f, 90f) / 100f);
        }

        // Bad data shows up where gear is already checked and sold.
        public static void Resolve(GearItem g)
        {
            if (g.upFx.Length != 0) ClassDatabase.ResolveAll("gear upgrade " + g.name, g.upFx);
            if (g.upOffer.Length != 0) ClassDatabase.ResolveAll("upgrade offer", g.upOffer);
        }
    }
}
