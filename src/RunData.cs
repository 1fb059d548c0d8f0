using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // ===================================================================== routes
    // Each level after the first (milestone levels excepted) can open a route
    // vote: a safe route, or a map-modifier risk paired with a reward. The
    // host tallies the votes and takes the option with the most.
    [Serializable]
    public class RouteRewardDef
    {
        public string id = "", name = "", desc = "";
        // e.g. "scrap" | "luck" | "gear" | "parts"
        public string kind = "";
        public float value = 1f;    // multiplier for scrap; for luck the percent added
        public float weight = 1f;
    }

    [Serializable]
    public class RouteFile
    {
        public int version = 1;
        public MapModifierDef[] risks = Array.Empty<MapModifierDef>();
        public RouteRewardDef[] rewards = Array.Empty<RouteRewardDef>();
    }

    internal static class Routes
    {
        public static RouteFile Data = new RouteFile();
        public const string Safe = "safe";
        private static readonly Dictionary<int, int> Votes = new Dictionary<int, int>();

        private static ModConfig C { get { return Plugin.Cfg; } }

        public static void Load()
        {
            try { Data = Json.Deserialize<RouteFile>(ClassDatabase.ReadWithOverride("routes", ClassDatabase.ReadEmbedded("routes"))) ?? new RouteFile(); }
            catch (Exception e) { Plugin.Log.LogError("routes data parse error: " + e.Message); Data = new RouteFile(); }
            if (Data.risks == null) Data.risks = Array.Empty<MapModifierDef>();
            if (Data.rewards == null) Data.rewards = Array.Empty<RouteRewardDef>();
            Plugin.Log.LogInfo(string.Format("[routes] {0} route risks, {1} route rewards.", Data.risks.Length, Data.rewards.Length));
        }

        public static bool On { get { return C.RoutesOn.Value; } }

        public static bool HasRoute(int levelIndex)
        {
            return On && levelIndex > 0 && !RunShape.IsMilestoneLevel(levelIndex);
        }

        // Looks a risk up by id: route risks first, then the map modifiers,
        // then the expedition.
        public static MapModifierDef Risk(string id)
        {
            foreach (MapModifierDef m in Data.risks) if (m != null && m.id == id) return m;
            foreach (MapModifierDef m in RunDepth.Data.modifiers) if (m != null && m.id == id) return m;
            if (id == "expedition") return FieldResearch.Expedition;
            return null;
        }

        public static RouteRewardDef Reward(string id)
        {
            foreach (RouteRewardDef r in Data.rewards) if (r != null && r.id == id) return r;
            return null;
        }

        // "risk:reward", "risk" (expedition), or safe.
        public static (MapModifierDef, RouteRewardDef) Parse(string option)
        {
            if (option == Safe || option == "") return (null, null);
            int c = option.IndexOf(':');
            if (c >= 0) return (Risk(option.Substring(0, c)), Reward(option.Substring(c + 1)));
            return (Risk(option), null);
        }

        public static string Name(string option)
        {
            if (option == Safe) return "Safe Route";
            if (option == "expedition") return "Expedition";
            var p = Parse(option);
            return (p.Item1?.name ?? "?") + " + " + (p.Item2?.name ?? "?");
        }

        public static string Text(string option)
        {
            if (option == Safe) return "<b>Safe Route</b>\nNo risk, no extra reward: the level as usual.";
            if (option == "expedition")
                return "<b>Expedition</b>\n<color=#ff9a8a>Risk: monsters +20%, haul goal +10%</color>\n<color=#73ff66>Reward: 40% more valuables and twice the research samples</color>";
            var p = Parse(option);
            MapModifierDef m = p.Item1; RouteRewardDef r = p.Item2;
            return "<b>" + (m?.name ?? "?") + "</b>\n<color=#ff9a8a>Risk: " + (m?.risk ?? "?") + "</color>"
                + (m != null && m.reward != "" ? "\n<color=#9a9ca0>(" + m.reward + ")</color>" : "")
                + "\n<color=#73ff66>Reward: " + (r?.name ?? "?") + " - " + (r != null ? r.desc : null) + "</color>";
        }

        // Up to three options: safe, then a deterministic two-card draw of a
        // risk (route risks plus any unlocked map modifier) and a weighted
        // reward.
        public static List<string> OffersFor(int levelIndex)
        {
            List<string> offers = new List<string> { Safe };
            List<MapModifierDef> risks = new List<MapModifierDef>();
            foreach (MapModifierDef m in Data.risks) if (m != null && m.id != "") risks.Add(m);
            foreach (MapModifierDef m in RunDepth.Data.modifiers)
                if (m != null && m.id != "" && RunDepth.UnlockedAt(m.unlock, levelIndex) && FieldResearch.ModAllowed(m))
                    risks.Add(m);
            List<RouteRewardDef> rewards = new List<RouteRewardDef>();
            foreach (RouteRewardDef r in Data.rewards) if (r != null && r.id != "") rewards.Add(r);
            if (risks.Count == 0 || rewards.Count == 0) return offers;

            // Seeded per level, so the draw is the same on every copy.
            System.Random rng = RunInfo.RngFor(levelIndex * 9973 + 5);
            for (int pick = 0; pick < 2 && risks.Count > 0 && rewards.Count > 0; pick++)
            {
                MapModifierDef risk = risks[rng.Next(risks.Count)]; risks.Remove(risk);
                float total = 0f;
                foreach (RouteRewardDef r in rewards) total += Mathf.Max(0.01f, r.weight);
                double roll = rng.NextDouble() * total;
                RouteRewardDef reward = rewards[rewards.Count - 1];
                foreach (RouteRewardDef r in rewards)
                {
                    roll -= Mathf.Max(0.01f, r.weight);
                    if (roll <= 0) { reward = r; break; }
                }
                rewards.Remove(reward);
                offers.Add(risk.id + ":" + reward.id);
            }

            // An expedition offer replaces the last draw card.
            if (FieldResearch.OfferExpedition() && offers.Count >= 2) offers[offers.Count - 1] = "expedition";
            return offers;
        }

        // The route the chosen level was played on ("" when there is none).
        public static string ChosenFor(int levelIndex)
        {
            RunShape.State rs = RunShape.Cur;
            if (!On || rs.RouteFor != levelIndex || rs.RouteChosen < 0 || rs.RouteChosen >= rs.RouteOptions.Length)
                return "";
            return rs.RouteOptions[rs.RouteChosen];
        }

        // Adds the chosen route's risk modifier; true when a route was chosen,
        // which takes the place of RunDepth's own roll.
        public static bool ModsFromRoute(int levelIndex, List<MapModifierDef> into)
        {
            string o = ChosenFor(levelIndex);
            if (o == "") return false;
            MapModifierDef m = Parse(o).Item1;
            if (m != null) into.Add(m);
            return true;
        }

        private static RouteRewardDef RewardOn(int levelIndex)
        {
            string o = ChosenFor(levelIndex);
            return o == "" ? null : Parse(o).Item2;
        }

        public static float ScrapMult(int playedLevel)
        {
            RouteRewardDef rw = RewardOn(playedLevel);
            return rw != null && rw.kind == "scrap" ? Mathf.Clamp(rw.value, 1f, 3f) : 1f;
        }

        // Lucky route's percent added to the room's loot luck (0 elsewhere).
        public static float Luck
        {
            get
            {
                if (!Game.InLevel()) return 0f;
                var rw = RewardOn(RunInfo.LevelIndex);
                return rw != null && rw.kind == "luck" ? Mathf.Clamp(rw.value, 0f, 10f) : 0f;
            }
        }

        // The parts/gear bonus: applied once on a CLEARED level by the host.
        public static RouteRewardDef ClearReward(int levelIndex)
        {
            RouteRewardDef rw = RewardOn(levelIndex);
            return rw != null && (rw.kind == "gear" || rw.kind == "parts") ? rw : null;
        }

        public static int VoteCount { get { return Votes.Count; } }
        public static int[] VoteBy => RunShape.Pairs(Votes);

        public static bool Voted(int actor) { return Votes.ContainsKey(actor); }

        // Host: opens the vote for the next level, or clears it when that
        // level has no route. A single option is chosen at once.
        public static void HostOpen(TeamRunSave t, int nextLevel)
        {
            Votes.Clear();
            if (!HasRoute(nextLevel))
            {
                t.routeFor = -1;
                t.routeOptions.Clear();
                t.routeChosen = -1;
                return;
            }
            t.routeFor = nextLevel;
            t.routeOptions.Clear();
            t.routeOptions.AddRange(OffersFor(nextLevel));
            t.routeChosen = t.routeOptions.Count <= 1 ? 0 : -1;
            Plugin.Log.LogInfo(string.Format("[routes] level {0}: route vote open - {1}.", nextLevel + 1, string.Join(", ", t.routeOptions.ConvertAll<string>(Name))));
        }

        // Host: records a vote; once everyone has voted the route is decided.
        public static void HostVote(TeamRunSave t, int actor, int levelIndex, int option)
        {
            if (t.routeFor != levelIndex || t.routeChosen >= 0 || option < 0 || option >= t.routeOptions.Count || Game.InLevel()) return;
            Votes[actor] = option;
            if (Votes.Count >= Game.Players().Count) HostDecide(t, "everyone voted");
        }

        // Host: picks the most voted option (ties go to the earlier one).
        public static bool HostDecide(TeamRunSave t, string why)
        {
            if (t.routeFor < 0 || t.routeChosen >= 0 || t.routeOptions.Count == 0) return false;
            int[] counts = new int[t.routeOptions.Count];
            foreach (int v in Votes.Values) if (v >= 0 && v < counts.Length) counts[v]++;
            int best = 0;
            for (int i = 1; i < counts.Length; i++) if (counts[i] > counts[best]) best = i;
            t.routeChosen = best;
            Plugin.Log.LogInfo(string.Format("[routes] level {0}: {1} ({2} of {3} vote(s), {4}).",
                t.routeFor + 1, Name(t.routeOptions[best]), counts[best], Votes.Count, why));
            Votes.Clear();
            return true;
        }

        public static void Reset() { Votes.Clear(); }
    }

    // Deep-run unlocks and map modifiers, loaded from the unlocks data:
    // unlocks open as levels are cleared, and map modifiers remix a level
    // once their unlock has opened. Route offers draw from unlocked
    // modifiers too.

    [Serializable]
    public class DepthUnlockDef
    {
        public int level;
        public string id = "", kind = "", name = "", hint = "";
    }

    [Serializable]
    public class MapModifierDef
    {
        public string id = "", name = "", unlock = "";
        public string risk = "", reward = "";   // the route listing of the tradeoff
        public float monsters = 1f, valuables = 1f, haul = 1f, elites = 1f, xp = 1f, scrap = 1f;
        public float contracts = 1f, valueDamage = 1f;
        public float stamina;                 // additive percent on the stamina drain
        public float eliteGear;               // bonus chance on an elite's gear drop
        public bool noExtractGear;            // no gear from extraction in this level
        public string research = "";
    }

    [Serializable]
    public class DepthFile
    {
        public int version = 1;
        public DepthUnlockDef[] unlocks = Array.Empty<DepthUnlockDef>();
        public MapModifierDef[] modifiers = Array.Empty<MapModifierDef>();
    }

    internal static class RunDepth
    {
        public static DepthFile Data = new DepthFile();
        private static readonly Dictionary<string, DepthUnlockDef> ById = new Dictionary<string, DepthUnlockDef>();

        private static ModConfig C { get { return Plugin.Cfg; } }

        public static void Load()
        {
            ById.Clear();
            try { Data = Json.Deserialize<DepthFile>(ClassDatabase.ReadWithOverride("unlocks", ClassDatabase.ReadEmbedded("unlocks"))) ?? new DepthFile(); }
            catch (Exception e) { Plugin.Log.LogError("unlocks data parse error: " + e.Message); Data = new DepthFile(); }
            if (Data.unlocks == null) Data.unlocks = Array.Empty<DepthUnlockDef>();
            if (Data.modifiers == null) Data.modifiers = Array.Empty<MapModifierDef>();
            foreach (DepthUnlockDef d in Data.unlocks) if (d != null && d.id != "") ById[d.id] = d;
            Plugin.Log.LogInfo(string.Format("[depth] {0} deep-run unlocks, {1} map modifiers.", ById.Count, Data.modifiers.Length));
        }

        public static bool Enabled { get { return C.UnlocksOn.Value; } }

        public static DepthUnlockDef Def(string id)
        {
            DepthUnlockDef d;
            return ById.TryGetValue(id ?? "", out d) ? d : null;
        }

        // The cleared-level count at which an unlock opens this run. Off, or an
        // unknown id, reads as "never".
        public static int LevelOf(string id)
        {
            DepthUnlockDef d = Def(id);
            return d == null || !Enabled ? int.MaxValue
                : Mathf.Max(0, Mathf.RoundToInt(d.level * Season.UnlockStretch) + Mathf.Clamp(C.UnlockShift.Value, -5, 10));
        }

        // The "" id is the ungated case and always counts as unlocked.
        public static bool UnlockedAt(string id, int cleared)
        {
            return id == "" || cleared >= LevelOf(id);
        }

        public static bool Unlocked(string id) { return UnlockedAt(id, RunInfo.LevelIndex); }

        // Unlocks that OPEN at exactly the given cleared-level count.
        public static List<DepthUnlockDef> OpeningAt(int cleared)
        {
            var res = new List<DepthUnlockDef>();
            if (!Enabled) return res;
            foreach (DepthUnlockDef d in Data.unlocks) if (d != null && LevelOf(d.id) == cleared) res.Add(d);
            return res;
        }

        // The map modifiers riding the current level, re-rolled only when the
        // level (or the seed) changes: usually none, sometimes one, and
        // deeper runs can stack a second.
        private static int _modsFor = int.MinValue;
        private static int _modsSeed;   // the seed the cache was rolled for
        private static readonly List<MapModifierDef> _mods = new List<MapModifierDef>();

        public static List<MapModifierDef> LevelMods { get { return ModsFor(RunInfo.LevelIndex); } }

        // Modifiers for any level: the same deterministic roll everywhere.
        public static List<MapModifierDef> ModsFor(int levelIndex)
        {
            int seed = RunInfo.Seed * 7 + Mathf.RoundToInt(C.UnlockModChance.Value * 10f) + C.UnlockShift.Value * 131 + (Enabled ? 1 : 0)
                + Routes.ChosenFor(levelIndex).GetHashCode() * 17
                + (RunShape.Cur.RouteFor == levelIndex ? RunShape.Cur.RouteChosen * 7 + 3 : 0)
                + (Research.Lobby("new_hazards") ? 977 : 0);
            if (levelIndex == _modsFor && seed == _modsSeed) return _mods;
            _modsFor = levelIndex; _modsSeed = seed; _mods.Clear();
            if (Routes.ModsFromRoute(levelIndex, _mods)) return _mods;
            // The route vote for this level is still open: no modifiers yet.
            if (Routes.On && RunShape.Cur.RouteFor == levelIndex && RunShape.Cur.RouteChosen < 0) return _mods;
            if (!Enabled || levelIndex < 0) return _mods;
            // The pool: modifiers whose unlock has opened.
            var pool = new List<MapModifierDef>();
            foreach (MapModifierDef m in Data.modifiers)
                if (m != null && UnlockedAt(m.unlock, levelIndex) && FieldResearch.ModAllowed(m)) pool.Add(m);
            if (pool.Count == 0) return _mods;

            System.Random rng = RunInfo.RngFor(levelIndex * 7907 + 17);
            int allow = UnlockedAt("overtime", levelIndex) ? Mathf.Min(2, pool.Count)
                : (rng.NextDouble() * 100d < Mathf.Clamp(C.UnlockModChance.Value, 0f, 100f) ? 1 : 0);
            for (int i = 0; i < allow && pool.Count > 0; i++)
            {
                int pick = rng.Next(pool.Count);
                _mods.Add(pool[pick]);
                pool.RemoveAt(pick);
            }
            return _mods;
        }

        public static bool HasMods { get { return LevelMods.Count > 0; } }

        // Product of each modifier's multiplier, clamped so stacked mods stay
        // sane.
        private static float Prod(System.Func<MapModifierDef, float> f)
        {
            float p = 1f;
            foreach (MapModifierDef m in LevelMods) p *= Mathf.Clamp(f(m), 0.1f, 4f);
            return p;
        }

        private static float Sum(System.Func<MapModifierDef, float> f)
        {
            float s = 0f;
            foreach (MapModifierDef m in LevelMods) s += f(m);
            return s;
        }

        public static float Monsters { get { return Prod(m => m.monsters); } }
        public static float Valuables { get { return Prod(m => m.valuables); } }
        public static float Haul { get { return Prod(m => m.haul); } }
        public static float EliteChance { get { return Prod(m => m.elites); } }
        // XP counts only inside a level; scrap is read at level end, after
        // InLevel has cleared, so it reads the level that just played.
        public static float XpMult { get { return Game.InLevel() ? Prod(m => m.xp) : 1f; } }
        public static float ScrapMult
        {
            get
            {
                List<MapModifierDef> done = ModsFor(_played);
                float p = 1f;
                foreach (MapModifierDef m in done) p *= Mathf.Clamp(m.scrap, 0.1f, 4f);
                ModsFor(RunInfo.LevelIndex);   // put the cache back for the current level
                return p * Routes.ScrapMult(_played);
            }
        }

        // Remembers the level being played, for ScrapMult at level end.
        public static void NoteLevelStart() { if (Game.InLevel()) _played = RunInfo.LevelIndex; }
        public static float ContractMult { get { return Prod(m => m.contracts); } }
        public static float ValueDamage { get { return Game.InLevel() ? Prod(m => m.valueDamage) : 1f; } }
        public static float StaminaDrainPct { get { return Game.InLevel() ? Sum(m => m.stamina) : 0f; } }
        public static float EliteGearChance { get { return Game.InLevel() ? Sum(m => m.eliteGear) : 0f; } }
        public static bool NoExtractGear
        {
            get
            {
                if (!Game.InLevel()) return false;
                foreach (MapModifierDef m in LevelMods) if (m.noExtractGear) return true;
                return false;
            }
        }

        private static int _played = -1;   // level whose modifiers ScrapMult uses
        // The level header's mods line, rebuilt only when the level or the mods do.
        private static string _modLine = "";
        private static int _modLineFor = int.MinValue;

        public static string ModsLine()
        {
            int k = RunInfo.LevelIndex * 31 + _modsSeed;
            if (k == _modLineFor) return _modLine;
            _modLineFor = k;
            List<string> names = new List<string>();
            foreach (MapModifierDef m in LevelMods) names.Add(m.name + " (" + m.risk + "; " + m.reward + ")");
            _modLine = string.Join(" + ", names);
            return _modLine;
        }

        // Elite/boss mod pools with unlocks folded in.
        public static List<EliteMod> ElitePool()
        {
            List<EliteMod> p = new List<EliteMod>(Elites.ModList);
            if (Unlocked("brutish")) p.Add(EliteMod.Brutish);
            if (Unlocked("vampiric")) p.Add(EliteMod.Vampiric);
            if (Unlocked("juggernaut")) p.Add(EliteMod.Juggernaut);
            if (Unlocked("shielded")) p.Add(EliteMod.Shielded);
            return p;
        }

        public static List<EliteMod> BossPool()
        {
            List<EliteMod> p = new List<EliteMod>(Elites.BossModList);
            foreach (EliteMod e in ElitePool()) if (!p.Contains(e)) p.Add(e);
            if (Unlocked("warlord")) p.Add(EliteMod.Warlord);
            return p;
        }

        // Boss rooms hold two bosses (milestone levels only).
        public static bool TwinBosses(int levelIndex) { return RunShape.IsMilestoneLevel(levelIndex) && UnlockedAt("twinbosses", levelIndex); }

        // Unique gating: a unique rolls only once its unlock opens this run.
        public static bool UniqueAllowed(UniqueDef u)
        {
            // "" is ungated; "asc" ids are gated by Ascension instead.
            if (u.unlock == "") return true;
            if (u.unlock.StartsWith("asc", StringComparison.Ordinal)) return Ascension.UniqueAllowed(u.unlock);
            return Unlocked(u.unlock);
        }
    }
}
