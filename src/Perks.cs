using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG {
	/// <summary>Perk rarities, tags, synergies and evolutions: the combo layer over the main perk system.
	///
	/// PERK TAGS — every perk has tags, and holding enough perks with the same tag switches that tag's
	/// synergy on (3 perks = minor, 5 = major). Draws are weighted by rarity, toward the tags a player
	/// already has, and toward the tags the player's class leans on.
	///
	/// PERK EVOLUTIONS — some perks carry a challenge counter; once the run's progress on it reaches the
	/// target, the perk is marked evolved. Progress and evolved perks live on the run save.
	///
	/// Cursed perks are only counted and offered while cursed perks are enabled.</summary>
	internal static class Perks {
		private static ModConfig C => Plugin.Cfg;
		public static bool CursedOn => C.CursedPerks.Value;
		public static bool EvolveOn => C.PerkEvolutions.Value;
		public static bool TagsOn => C.PerkTagBonuses.Value;

		public static readonly string[] TagNames = { "Carry", "Throw", "Stealth", "Support", "Loot", "Monster", "Risk", "Ability", "Mobility" };
		public static readonly string[] RarityNames = { "Common", "Rare", "Epic", "Legendary" };
		private static readonly int[] RarityWeight = { 60, 28, 10, 2 };

		public const float CursedChance = 5f;
		public static readonly Color CursedColor = new Color(0.95f, 0.27f, 0.32f);

		public static Color RarityColor(int r) {
			switch (r) {
				case 1: return new Color(0.35f, 0.68f, 1f);
				case 2: return new Color(0.76f, 0.47f, 1f);
				case 3: return new Color(1f, 0.74f, 0.22f);
				default: return new Color(0.8f, 0.82f, 0.85f);
			}
		}
		public static string RarityName(int r) => RarityNames[Mathf.Clamp(r, 0, 3)];
		public static Color ColorOf(PerkDef p) => p.cursed ? CursedColor : RarityColor(p.rarity);
		public static string LabelOf(PerkDef p) => p.cursed ? "Cursed" : RarityName(p.rarity);

		// ---------------- data ----------------

		public static readonly List<PerkTagDef> Tags = new List<PerkTagDef>();
		private static readonly Dictionary<string, PerkTagDef> TagById = new Dictionary<string, PerkTagDef>(StringComparer.OrdinalIgnoreCase);

		public static void Load() {
			Tags.Clear(); TagById.Clear();
			string body = ClassDatabase.ReadEmbedded("perks");
			PerkPack p = null;
			try { p = Json.Deserialize<PerkPack>(ClassDatabase.ReadWithOverride("perks", body)); }
			catch (Exception e) { Plugin.Log.LogError("perks data parse error: " + e.Message); }
			if (p == null || ((p.meta?.Length ?? 0) == 0 && (p.perks?.Length ?? 0) == 0)) {
				try { p = Json.Deserialize<PerkPack>(body); } catch { p = new PerkPack(); }
			}
			if (p == null) return;
			RpgData db = Plugin.Rpg;
			// Defaults first, so every existing perk has its arrays and strings filled in.
			foreach (PerkDef d in db.perks) Fix(d);
			// Existing perks get their meta copied in; meta for ids that do not exist is ignored entirely.
			foreach (PerkDef m in p.meta ?? Array.Empty<PerkDef>()) {
				PerkDef d = m == null ? null : db.Perk(m.id);
				if (d == null) continue;
				d.rarity = Mathf.Clamp(m.rarity, 0, 3);
				d.tags = m.tags ?? Array.Empty<string>();
				d.cursed = m.cursed;
				d.evolveCounter = m.evolveCounter ?? "";
				d.evolveTarget = m.evolveTarget;
				d.evolveHow = m.evolveHow ?? "";
				d.evolveName = m.evolveName ?? "";
				d.evolveDesc = m.evolveDesc ?? "";
				d.evolveEffects = m.evolveEffects ?? Array.Empty<EffectDef>();
				ClassDatabase.ResolveAll("perk " + d.id, d.evolveEffects);
			}
			// Perks that are not known yet are appended.
			var perks = new List<PerkDef>(db.perks);
			foreach (PerkDef n in p.perks ?? Array.Empty<PerkDef>()) {
				if (n == null || n.id == "" || db.Perk(n.id) != null || perks.Exists(x => x.id == n.id)) continue;
				Fix(n); ClassDatabase.ResolveAll("perk " + n.id, n.effects); ClassDatabase.ResolveAll("perk " + n.id, n.evolveEffects);
				perks.Add(n);
			}
			db.perks = perks.ToArray();
			foreach (PerkTagDef t in p.tags ?? Array.Empty<PerkTagDef>()) {
				if (t == null || t.tag == "" || TagById.ContainsKey(t.tag)) continue;
				if (t.three == null) t.three = Array.Empty<EffectDef>();
				if (t.five == null) t.five = Array.Empty<EffectDef>();
				ClassDatabase.ResolveAll("tag " + t.tag, t.three);
				ClassDatabase.ResolveAll("tag " + t.tag, t.five);
				Tags.Add(t); TagById[t.tag] = t;
			}
		}

		private static void Fix(PerkDef p) {
			if (p.effects == null) p.effects = Array.Empty<EffectDef>();
			if (p.tags == null) p.tags = Array.Empty<string>();
			if (p.evolveEffects == null) p.evolveEffects = Array.Empty<EffectDef>();
			if (p.evolveCounter == null) p.evolveCounter = "";
			if (p.evolveHow == null) p.evolveHow = "";
			if (p.evolveName == null) p.evolveName = "";
			if (p.evolveDesc == null) p.evolveDesc = "";
			p.rarity = Mathf.Clamp(p.rarity, 0, 3);
		}

		public static PerkTagDef Tag(string tag) => TagById.TryGetValue(tag, out PerkTagDef t) ? t : null;

		/// <summary>Whether a perk's tags count: any known perk, except cursed ones while cursed perks are off.</summary>
		public static bool Counts(PerkDef p) => p != null && (!p.cursed || CursedOn);

		public static bool HasTag(PerkDef p, string tag) {
			foreach (string s in p.tags) if (string.Equals(s, tag, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>How many copies of each tag a player's perks add up to. Cursed perks count only while
		/// Cursed perks are enabled.</summary>
		public static Dictionary<string, int> TagCounts(IEnumerable<string> owned) {
			var n = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (string o in owned) {
				PerkDef d = Plugin.Rpg.Perk(o);
				if (!Counts(d)) continue;
				foreach (string t in d.tags) { n.TryGetValue(t, out int c); n[t] = c + 1; }
			}
			return n;
		}

		public static int TagCount(RunSave run, string tag) => TagCounts(run.perks).TryGetValue(tag, out int n) ? n : 0;

		/// <summary>Synergies switched on, for the character sheet: tag, threshold reached, the effects
		/// (3 = minor, 5 = major) and their description.</summary>
		public static List<(PerkTagDef tag, int count, EffectDef[] effects, string desc)> ActiveTags(IEnumerable<string> owned) {
			var list = new List<(PerkTagDef, int, EffectDef[], string)>();
			if (!TagsOn) return list;
			Dictionary<string, int> counts = TagCounts(owned);
			foreach (PerkTagDef t in Tags) {
				counts.TryGetValue(t.tag, out int c);
				if (c >= 3) list.Add((t, 3, t.three, t.threeDesc));
				if (c >= 5) list.Add((t, 5, t.five, t.fiveDesc));
			}
			return list;
		}

		// ---------------- evolutions ----------------

		public static bool IsEvolved(RunSave run, string id) => EvolveOn && run.evolved.Contains(id);
		public static int Progress(RunSave run, string id) {
			foreach (NodeRank x in run.perkProgress) if (x.id == id) return x.rank;
			return 0;
		}

		/// <summary>Counts toward challenges that are running right now. Returned list: perks that just
		/// evolved, for the announcement.</summary>
		public static List<PerkDef> Bump(RunSave run, string counter, int amount) {
			var done = new List<PerkDef>();
			if (!EvolveOn || amount <= 0) return done;
			foreach (string id in run.perks) {
				PerkDef d = Plugin.Rpg.Perk(id);
				if (d == null || !d.Evolves || d.evolveCounter != counter || run.evolved.Contains(id)) continue;
				NodeRank pr = null;
				foreach (NodeRank x in run.perkProgress) if (x.id == id) { pr = x; break; }
				if (pr == null) { pr = new NodeRank { id = id }; run.perkProgress.Add(pr); }
				pr.rank = Mathf.Min(d.evolveTarget, pr.rank + amount);
				if (pr.rank >= d.evolveTarget) { run.evolved.Add(id); done.Add(d); }
			}
			return done;
		}

		/// <summary>True while any held, not-yet-evolved perk listens to that counter. Lets the hot paths
		/// skip bookkeeping when nothing is being tracked.</summary>
		public static bool Tracking(RunSave run, string counter) {
			if (!EvolveOn) return false;
			foreach (string id in run.perks) {
				PerkDef d = Plugin.Rpg.Perk(id);
				if (d != null && d.Evolves && d.evolveCounter == counter && !run.evolved.Contains(id)) return true;
			}
			return false;
		}

		// ---------------- draws ----------------

		/// <summary>Legal to offer: not owned, not banished, and cursed perks only while cursed perks are on.</summary>
		public static bool Offerable(RunSave run, PerkDef p) =>
			!run.perks.Contains(p.id) && !run.banished.Contains(p.id) && (!p.cursed || CursedOn);

		/// <summary>Common/Rare/Epic/Legendary weighting (60/28/10/2), multiplied up for perks that feed the
		/// player's current tags and a further step for the class's leaning tags. Returns null for an empty
		/// pool, and a uniform pick if no entry in the pool is a known perk.</summary>
		public static string WeightedPick(List<string> pool, RunSave run, string classId, System.Random rng) {
			if (pool.Count == 0) return null;
			Dictionary<string, int> owned = TagCounts(run.perks);
			ClassTags.TryGetValue(classId ?? "", out string[] lean);
			double total = 0;
			var ws = new double[pool.Count];
			for (int i = 0; i < pool.Count; i++) {
				PerkDef p = Plugin.Rpg.Perk(pool[i]);
				if (p == null) continue;
				double w = RarityWeight[Mathf.Clamp(p.rarity, 0, 3)];
				bool mine = false, onLean = false;
				foreach (string t in p.tags) {
					if (owned.ContainsKey(t)) mine = true;
					if (lean != null && Array.IndexOf(lean, t) >= 0) onLean = true;
				}
				if (mine) w *= 1.5;
				if (onLean) w *= 1.3;
				ws[i] = w; total += w;
			}
			if (total <= 0) return pool[rng.Next(pool.Count)];
			double r = rng.NextDouble() * total;
			for (int i = 0; i < pool.Count; i++) {
				r -= ws[i];
				if (r <= 0) return pool[i];
			}
			return pool[pool.Count - 1];
		}

		/// <summary>Tag each class tilts its draws toward (e.g. Scout/Mobility).</summary>
		private static readonly Dictionary<string, string[]> ClassTags = new Dictionary<string, string[]> {
			{ "juggernaut", new[] { "Support", "Monster" } },   { "medic", new[] { "Support" } },
			{ "scout", new[] { "Mobility" } },                  { "hauler", new[] { "Carry", "Loot" } },
			{ "brute", new[] { "Monster", "Throw" } },          { "engineer", new[] { "Ability", "Mobility" } },
			{ "phantom", new[] { "Stealth", "Mobility" } },     { "survivor", new[] { "Risk", "Support" } },
			{ "appraiser", new[] { "Loot" } },                  { "warden", new[] { "Monster", "Ability" } },
			{ "herald", new[] { "Support", "Ability" } },      { "mimic", new[] { "Ability" } },
			{ "undertaker", new[] { "Support", "Carry" } },     { "cartwright", new[] { "Carry" } },
			{ "physicist", new[] { "Throw", "Carry" } },        { "trickster", new[] { "Stealth", "Throw" } },
			{ "demolitionist", new[] { "Monster", "Risk" } },   { "quartermaster", new[] { "Loot", "Support" } },
			{ "gambler", new[] { "Risk", "Loot" } },            { "bloodbound", new[] { "Risk", "Monster" } },
			{ "instigator", new[] { "Monster", "Risk" } },      { "ventriloquist", new[] { "Stealth", "Ability" } },
			{ "restorer", new[] { "Carry", "Loot" } },          { "scavenger", new[] { "Loot" } },
			{ "insurer", new[] { "Carry", "Support" } },        { "lookout", new[] { "Stealth", "Support" } },
			{ "gunsmith", new[] { "Monster" } },                { "shepherd", new[] { "Stealth", "Support" } },
			{ "grappler", new[] { "Mobility", "Throw" } },      { "courier", new[] { "Loot", "Mobility" } },
		};

		public static int RerollBase(RunSave run) =>
			C.PricePerkReroll.Value + Mathf.Max(0, C.PerkRerollStep.Value) * (run.rerollLevel == RunInfo.LevelIndex ? run.rerollCount : 0);
		public static int BanishesLeft(RunSave run) {
			int used = 0;
			foreach (string id in run.banished) if (Plugin.Rpg.Perk(id) != null) used++;
			return Mathf.Max(0, C.PerkBanishes.Value - used);
		}

		// ---------------- display ----------------

		/// <summary>What picking one would *do* for tags: tags it would complete, and counts in progress
		/// below five, plus the challenge it would start. One entry per line.</summary>
		public static List<string> PickPreview(RunSave run, PerkDef p) {
			var lines = new List<string>();
			if (TagsOn && Counts(p)) {
				Dictionary<string, int> n = TagCounts(run.perks);
				foreach (string t in p.tags) {
					n.TryGetValue(t, out int c);
					int next = c + 1;
					if (next == 3 || next == 5) lines.Add("Completes " + t + " x" + next);
					else if (next < 5) lines.Add(t + " " + next + "/" + (next < 3 ? 3 : 5));
				}
			}
			if (EvolveOn && p.Evolves) lines.Add("Starts a challenge: " + p.evolveHow);
			return lines;
		}

		/// <summary>Short tag label for panels: "Carry · Loot", or empty when the perk has no tags.</summary>
		public static string TagLine(PerkDef p) => p.tags.Length == 0 ? "" : string.Join(" · ", p.tags);
	}
}
