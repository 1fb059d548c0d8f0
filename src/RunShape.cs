/*
 * Tracks the shape of a co-op run (chapters, milestones, streaks, crew level and team-voted boons)
 * and turns it into reward and difficulty multipliers. The host changes the saved team record in
 * response to game events: levels cleared or failed, deaths, boss and elite kills, and
 * extractions. HostBroadcast then snapshots that record into a State, applies it locally and sends
 * it, so every machine reads the same Cur. The rule properties read Cur and config, so host and
 * clients get the same numbers. Boon and season votes are collected only on the host and settled
 * by Decide, and the run closes with a serialized recap.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    // === Milestones + Run Boons + Streaks + Crew XP ======================

    internal static class RunShape
    {
        private static ModConfig C => Plugin.Cfg;

        /// <summary>
        /// Parsed milestone data. Load replaces it whole and falls back to an empty file on a
        /// failed parse, so it is not left null.
        /// </summary>
        public static MilestoneFile Data = new MilestoneFile();
        /// <summary>
        /// Boon definitions keyed by id, rebuilt by each Load. A later entry with a repeated id
        /// replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, BoonDef> ById = new Dictionary<string, BoonDef>();

        /// <summary>
        /// Reads the milestones text through ClassDatabase.ReadWithOverride, with the embedded text
        /// as its second argument, then indexes the boons. Clearing ById first means a reload drops
        /// boons no longer in the data.
        /// </summary>
        public static void Load()
        {
            ById.Clear();
            try { Data = Json.Deserialize<MilestoneFile>(ClassDatabase.ReadWithOverride("milestones", ClassDatabase.ReadEmbedded("milestones"))) ?? new MilestoneFile(); }
            catch (Exception e) { Plugin.Log.LogError("milestones data parse error: " + e.Message); Data = new MilestoneFile(); }
            // A file without a boons array gets an empty one, so StartVote and the loop below can
            // iterate it without a null check on the array itself.
            if (Data.boons == null) Data.boons = Array.Empty<BoonDef>();
            foreach (var b in Data.boons)
                if (b != null && b.id != "") ById[b.id] = b;
        }

        /// <summary>
        /// A null id is looked up as the empty string. Unknown ids give null, which Decide's
        /// broadcast covers by falling back to the raw id.
        /// </summary>
        public static BoonDef Boon(string id) => ById.TryGetValue(id ?? "", out var b) ? b : null;
        /// <summary>
        /// Checks the broadcast shape rather than the host save, so clients see the same boon
        /// effects. The host's own Cur is updated by Apply inside HostBroadcast.
        /// </summary>
        public static bool Has(string boon) => Array.IndexOf(Cur.Boons, boon) >= 0;

        // --- Pure rules ---

        // A chapter every N cleared levels (a season sets N itself), at least 2.
        public static int Every => Season.On ? Season.LevelsPerChapter : Mathf.Clamp(C.MilestoneEvery.Value, 2, 20);

        // The chapter the run is in (1-based), given how many levels it has cleared.
        public static int ChapterAt(int cleared) => C.MilestonesOn.Value ? 1 + Mathf.Max(0, cleared) / Every : 1;

        /// <summary>
        /// Uses the level index as the cleared count. With Every = 3, indices 0 to 2 are chapter 1
        /// and index 3 starts chapter 2.
        /// </summary>
        public static int Chapter => ChapterAt(RunInfo.LevelIndex);
        // 1-based: the level in front of you.
        public static int LevelNumber => RunInfo.LevelIndex + 1;
        // A milestone lands on levels N, 2N, 3N... never on the very first one.
        public static bool IsMilestoneLevel(int levelIndex) => C.MilestonesOn.Value && (levelIndex + 1) % Every == 0;
        /// <summary>
        /// Levels left before the next milestone level, or -1 when milestones are off. With Every =
        /// 3, index 0 gives LevelNumber 1 and (3 - 1) % 3 = 2. Index 2 gives (3 - 0) % 3 = 0,
        /// matching IsMilestoneLevel(2).
        /// </summary>
        public static int LevelsToMilestone => !C.MilestonesOn.Value ? -1 : (Every - LevelNumber % Every) % Every;

        // How much harder each later chapter makes things (0 = off). A season spreads
        // the rate across its chapters so the last one lands around +4 threat.
        public static float ChapterThreatAt(int cleared)
        {
            // Chapters past the first, held at the season's last chapter, so levels beyond the
            // final chapter add no more threat.
            var c = Mathf.Min(ChapterAt(cleared), Season.On ? Season.Chapters : int.MaxValue) - 1;
            // Example: ChapterThreat 1 with a 9-chapter season gives a step of 1 * min(1, 4/8) =
            // 0.5, so chapter 9 (c = 8) lands at +4. With the season off, the step is the clamped
            // config value itself.
            var step = Mathf.Clamp(C.ChapterThreat.Value, 0f, 5f) * (Season.On
                ? Mathf.Min(1f, 4f / Mathf.Max(1, Season.Chapters - 1)) : 1f);
            return c * step;
        }

        // Streak levels, capped for the bonus math.
        private static float StreakLevels => C.StreaksOn.Value ? Mathf.Min(Cur.Streak, Mathf.Clamp(C.StreakCap.Value, 0, 30)) : 0f;
        /// <summary>
        /// Chapter reward percentage. Chapter 3 with ChapterRewards 5 gives (3 - 1) * 5 = 10%.
        /// </summary>
        private static float ChapterPct => (Chapter - 1) * Mathf.Clamp(C.ChapterRewards.Value, 0f, 50f);
        /// <summary>
        /// Ceiling, in percent, on the summed bonus inside each capped multiplier below. The streak
        /// note in HostLevelCleared uses it too.
        /// </summary>
        private static float Cap => Mathf.Clamp(C.StreakMaxBonus.Value, 0f, 200f);

        // Each bonus's own streak component (shown in the recap).
        public static float StreakXpPct => StreakLevels * Mathf.Clamp(C.StreakXp.Value, 0f, 20f);
        public static float StreakScrapPct => StreakLevels * Mathf.Clamp(C.StreakScrap.Value, 0f, 20f);

        /// <summary>
        /// Sums the streak, chapter and crew percentages before capping. Example: streak 4 at
        /// StreakXp 2 gives 8%, chapter 2 at 5% gives 5%, and crew level 3 adds 5%, for 18% and a
        /// result of 1.18 unless Cap is lower.
        /// </summary>
        public static float XpMult => 1f + Mathf.Min(Cap, StreakXpPct + ChapterPct + CrewXpPct) / 100f;
        /// <summary>
        /// Capped the same way as XpMult. Hazard pay is multiplied on afterwards, so Cap does not
        /// limit it.
        /// </summary>
        public static float HaulScrapMult => (1f + Mathf.Min(Cap, StreakScrapPct + ChapterPct + CrewHaulPct) / 100f) * HazardPayMult;
        public static float ChapterRewardMult => 1f + Mathf.Min(Cap, ChapterPct) / 100f;
        /// <summary>
        /// Stacks multiplicatively: chapter rewards, the tip_jar boon, crew level 7 and the market
        /// factor, with no overall cap.
        /// </summary>
        public static float ContractScrapMult => ChapterRewardMult * (Has("tip_jar") ? 1.15f : 1f) * CrewContractMult * Market.ContractMult;
        /// <summary>
        /// Luck is additive, not a percentage. Each chapter past the first adds 1, plus the streak,
        /// crew, route and heat terms.
        /// </summary>
        public static float LuckBonus => StreakLevels * Mathf.Clamp(C.StreakLuck.Value, 0f, 5f) + (Chapter - 1) + CrewLuck + Routes.Luck + Heat.Luck;

        /// <summary>
        /// The base payout grows linearly by milestone. Base 100 with step 50 gives 100 * (1 + 2 *
        /// 0.5) = 200 at milestone 3, then 250 at crew level 10 and 325 with deep_pockets, rounded
        /// to an int.
        /// </summary>
        public static int PayoutFor(int milestone) =>
            Mathf.RoundToInt(Mathf.Clamp(C.MilestonePayout.Value, 0, 2000)
                * (1f + Mathf.Max(0, milestone - 1) * Mathf.Clamp(C.MilestonePayoutStep.Value, 0f, 200f) / 100f)
                * CrewPayoutMult * (Has("deep_pockets") ? 1.3f : 1f));

        /// <summary>
        /// Crew level ceiling. CrewLevelFor and CrewProgress stop here, and CrewPayoutMult requires
        /// it.
        /// </summary>
        public const int MaxCrew = 10;

        // XP to reach level L (L>=2) is 150 + 75*(L-2).
        public static int CrewNeed(int level) => 150 + 75 * (Mathf.Max(1, level) - 1);

        /// <summary>
        /// Spends xp level by level, where CrewNeed(l) is the cost of going from l to l + 1.
        /// Example: 400 xp pays 150 to reach 2 and 225 to reach 3, leaving 25, which is short of
        /// 300, so the result is level 3.
        /// </summary>
        public static int CrewLevelFor(int xp)
        {
            var l = 1;
            while (l < MaxCrew && xp >= CrewNeed(l)) { xp -= CrewNeed(l); l++; }
            return l;
        }

        // (xp into the current level, requirement for the next); at the cap: (0, 0).
        public static (int have, int need) CrewProgress(int xp)
        {
            // Same walk as CrewLevelFor, so 400 xp returns (25, 300). At level 10 the need
            // reported is 0.
            var l = 1;
            while (l < MaxCrew && xp >= CrewNeed(l)) { xp -= CrewNeed(l); l++; }
            return (xp, l >= MaxCrew ? 0 : CrewNeed(l));
        }

        /// <summary>
        /// Stays at level 1 when crew progression is off, which also switches off every crew bonus
        /// below.
        /// </summary>
        public static int CrewLevel => C.CrewOn.Value ? CrewLevelFor(Cur.CrewXp) : 1;
        /// <summary>
        /// Each crew bonus switches on at a fixed level and stays on above it. The CrewBonus labels
        /// are indexed by the same levels, and the two XP steps at 3 and 8 add up to 10%.
        /// </summary>
        public static float CrewXpPct => (CrewLevel >= 3 ? 5f : 0f) + (CrewLevel >= 8 ? 5f : 0f);
        public static float CrewHaulPct => CrewLevel >= 5 ? 5f : 0f;
        public static float CrewHealthPct => CrewLevel >= 4 ? 10f : 0f;
        public static float CrewLuck => CrewLevel >= 6 ? 1f : 0f;
        public static float CrewContractMult => CrewLevel >= 7 ? 1.1f : 1f;
        public static float CrewShopMult => CrewLevel >= 9 ? 0.95f : 1f;
        public static float CrewPayoutMult => CrewLevel >= MaxCrew ? 1.25f : 1f;

        // What each level unlocks; %-bonus ones are applied where the % is applied.
        public static readonly string[] CrewBonus =
        {
            "", "", "+1 Featured item in each shop restock", "+5% XP", "+10% max health",
            "+5% haul Scrap", "+1 gear and shop luck", "Contract rewards +10%",
            "+5% XP (+10% in all)", "Mod shop prices -5%", "Milestone payouts +25%",
        };

        // Extra Featured items in each shop restock.
        public static int CrewFeatured => (CrewLevel >= 2 ? 1 : 0) + (Has("stockpile") ? 1 : 0);

        // Hazard pay: +1% haul Scrap per Elite killed on this level, at most +10%.
        public static float HazardPayMult
        {
            // Counts only when the elite tally belongs to the current level index, which
            // HostEliteKilled resets when the level changes. Returns 1 without a team save.
            // Example: 12 elites gives min(10, 12) = 10, so 1.10.
            get
            {
                var t = Team;
                return t != null && Has("hazard_pay") && t.levelElitesAt == RunInfo.LevelIndex
                    ? 1f + Mathf.Min(10, t.levelElites) / 100f : 1f;
            }
        }

        // The team's average class level, as sent by the host.
        public static float TeamLevel => Cur.TeamLevel10 / 10f;

        // The milestone boss's health multiplier, grown per chapter and tuned by
        // Season.FinaleHealth on the finale level.
        public static float MilestoneBossHealth(int levelIndex) => (
            Mathf.Clamp(C.MilestoneBossHealth.Value, 1f, 5f)
            + (ChapterAt(levelIndex) - 1) * Mathf.Clamp(C.MilestoneBossHealthStep.Value, 0f, 2f))
            * (Season.IsFinaleLevel(levelIndex) ? Season.FinaleHealth : 1f);

        // --- Runtime state (driven by Net.RunShape) ---

        public sealed class State
        {
            public int Streak;
            public int BestStreak;
            public int Milestones;
            /// <summary>
            /// Id of the open boon or season vote, 0 when none: a milestone number, 1000 plus a
            /// count for boss votes, or Season.VoteId.
            /// </summary>
            public int VoteFor;
            /// <summary>
            /// Ballots cast in the host's vote table. Voters is the player count, at least 1.
            /// </summary>
            public int Votes;
            public int Voters;
            /// <summary>
            /// Level index on which Second Wind was last used, -1 before any use.
            /// </summary>
            public int SecondWindLevel = -1;
            /// <summary>
            /// Goes up by one with each HostBroadcast. 0 means no shape has been built yet, which
            /// HostSendTo and the crew level-up note both test.
            /// </summary>
            public int Seq;
            public string[] Boons = Array.Empty<string>();
            public string[] VoteOptions = Array.Empty<string>();
            /// <summary>
            /// Keys of the form steamId|milestone for picks not yet taken, parsed by MyOwed and
            /// removed by HostTake.
            /// </summary>
            public string[] Owed = Array.Empty<string>();
            public string Note = "";
            public int CrewXp;
            /// <summary>
            /// Average class level times ten, rounded and carried as an int. TeamLevel divides it
            /// back, so 5.5 travels as 55.
            /// </summary>
            public int TeamLevel10;
            /// <summary>
            /// Parallel to Boons: where each boon came from, padded with empty strings by the host.
            /// </summary>
            public string[] BoonFrom = Array.Empty<string>();
            public string VoteFrom = "";
            public bool SeasonWon;
            public bool Endless;
            public bool Complete;
            public int RouteFor = -1;
            public int RouteChosen = -1;
            public int RouteVotes;
            // Who voted what: (actor, option) pairs for the boon, route and heat votes.
            public int[] BoonBy = Array.Empty<int>(), RouteBy = Array.Empty<int>(), HeatBy = Array.Empty<int>();
            public string[] RouteOptions = Array.Empty<string>();
            public int Heat;
            public int HeatFor;
            public int HeatVotes;
            public string[] HeatCards = Array.Empty<string>();
            public string[] HeatOffer = Array.Empty<string>();
        }

        /// <summary>
        /// The latest shape. Apply replaces it whole, and MyOwed uses its reference to detect a new
        /// snapshot.
        /// </summary>
        public static State Cur = new State();
        /// <summary>
        /// This player's ballot in the current boon vote, -1 when none. Apply clears it when
        /// VoteFor changes.
        /// </summary>
        public static int MyVote = -1;

        /// <summary>
        /// Host-side table for the boon or season vote, mapping actor number to option index. A
        /// repeat ballot from the same actor overwrites the earlier one.
        /// </summary>
        private static readonly Dictionary<int, int> Votes = new Dictionary<int, int>();
        /// <summary>
        /// The vote id the Votes table belongs to. HostBroadcast clears the table when the save's
        /// vote id has moved on.
        /// </summary>
        private static int _voteFor;
        /// <summary>
        /// Level index and extraction count behind Full Sweep. They are held only in memory and
        /// restart when the level index changes.
        /// </summary>
        private static int _sweepLevel = -1;
        private static int _sweepCount;

        /// <summary>
        /// The host save's team record, null when no host run is loaded. Every host method here
        /// starts from it.
        /// </summary>
        private static TeamRunSave Team => RpgRuntime.Instance?.HostRun?.team;
        public static bool BoonVoted(int actor) => Votes.ContainsKey(actor);

        /// <summary>
        /// Flags the run save as changed. The host mutations below call it before broadcasting.
        /// </summary>
        private static void Dirty() => RpgRuntime.Instance?.MarkRunDirty();

        /// <summary>
        /// Does nothing unless this machine is master and has a team save. Otherwise it snapshots
        /// the save into a fresh State, applies it locally and sends it.
        /// </summary>
        public static void HostBroadcast(string note = "")
        {
            var t = Team;
            if (t == null || !Game.IsMaster()) return;
            // A vote has opened or closed since the last broadcast, so the old ballots no longer
            // apply.
            if (_voteFor != t.voteFor) { Votes.Clear(); _voteFor = t.voteFor; }
            // Compares the last broadcast's crew xp with the save to add a level-up line. It is
            // skipped when Seq is 0, so a session's first shape doesn't announce the current
            // level. Example: going from 140 to 160 xp crosses 150, so the note reads Crew level 2
            // with its bonus text.
            if (C.CrewOn.Value && Cur.Seq > 0)
            {
                var was = CrewLevelFor(Cur.CrewXp);
                var now = CrewLevelFor(t.crewXp);
                if (now > was)
                    note = (note != "" ? note + "\n" : "") + "crew|Crew level " + now + ": " + CrewBonus[Mathf.Clamp(now, 0, CrewBonus.Length - 1)];
            }
            while (t.boonFrom.Count < t.boons.Count) t.boonFrom.Add("");
            // Arrays are copied with ToArray, so later edits to the save don't change a shape
            // already applied or sent. Seq is one past the current shape.
            var s = new State
            {
                Streak = t.streak, BestStreak = t.bestStreak, Milestones = t.milestones,
                VoteFor = t.voteFor, Votes = Votes.Count, Voters = Mathf.Max(1, Game.Players().Count),
                SecondWindLevel = t.secondWindLevel, Boons = t.boons.ToArray(),
                VoteOptions = t.voteOptions.ToArray(), Owed = t.owed.ToArray(),
                Note = note, Seq = Cur.Seq + 1, CrewXp = t.crewXp,
                TeamLevel10 = Mathf.RoundToInt(HostTeamLevel() * 10f),
                BoonFrom = t.boonFrom.ToArray(), VoteFrom = t.voteFrom,
                SeasonWon = t.seasonWon, Endless = t.endless, Complete = t.complete,
                RouteFor = t.routeFor, RouteChosen = t.routeChosen, RouteVotes = Routes.VoteCount,
                RouteOptions = t.routeOptions.ToArray(),
                Heat = t.heat, HeatFor = t.heatFor, HeatVotes = Heat.VoteCount,
                HeatCards = t.heatCards.ToArray(), HeatOffer = t.heatOffer.ToArray(),
                BoonBy = Pairs(Votes), RouteBy = Routes.VoteBy, HeatBy = Heat.VoteBy,
            };
            // The host applies its own shape first, so host-side reads of Cur match what clients
            // receive.
            Apply(s);
            Net.SendRunShape(s, -1);
        }

        // A client that just connected gets the current shape directly.
        public static void HostSendTo(int actor)
        {
            // Sends the other systems' state to the joining player before the run shape.
            if (!Game.IsMaster() || Team == null) return;
            Market.HostSendTo(actor);
            ResearchSamples.HostSendTo(actor);
            Research.HostBroadcastLobby(actor);
            ResearchCrew.HostSendTo(actor);
            Ascension.HostBroadcast(actor);
            if (Cur.Seq == 0) { HostBroadcast(""); return; } // no shape sent yet: build it now
            // Resends the current snapshot with Seq unchanged and an empty Note, so the joiner
            // doesn't replay an old announcement. Only the team level is recomputed, and the
            // arrays are shared with Cur rather than copied.
            var s = Cur;
            Net.SendRunShape(new State
            {
                Streak = s.Streak, BestStreak = s.BestStreak, Milestones = s.Milestones,
                VoteFor = s.VoteFor, Votes = s.Votes, Voters = s.Voters,
                SecondWindLevel = s.SecondWindLevel, Seq = s.Seq,
                Boons = s.Boons, VoteOptions = s.VoteOptions, Owed = s.Owed,
                Note = "", CrewXp = s.CrewXp,
                TeamLevel10 = Mathf.RoundToInt(HostTeamLevel() * 10f),
                BoonFrom = s.BoonFrom, VoteFrom = s.VoteFrom, SeasonWon = s.SeasonWon,
                Endless = s.Endless, Complete = s.Complete, RouteFor = s.RouteFor,
                RouteChosen = s.RouteChosen, RouteVotes = s.RouteVotes,
                RouteOptions = s.RouteOptions,
                Heat = s.Heat, HeatFor = s.HeatFor, HeatVotes = s.HeatVotes,
                HeatCards = s.HeatCards, HeatOffer = s.HeatOffer,
                BoonBy = s.BoonBy, RouteBy = s.RouteBy, HeatBy = s.HeatBy,
            }, actor);
        }

        /// <summary>A vote table as flat (actor, option) pairs, for the vote cards' who-voted-what.</summary>
        internal static int[] Pairs(Dictionary<int, int> votes)
        {
            // Two slots per entry, in dictionary order. For example, {5: 1, 7: 0} gives [5, 1, 7,
            // 0].
            var a = new int[votes.Count * 2];
            int i = 0;
            foreach (var kv in votes) { a[i++] = kv.Key; a[i++] = kv.Value; }
            return a;
        }

        /// <summary>
        /// Averages the selected class level over players whose Steam id and run save resolve to a
        /// class; others count in neither sum nor n. Levels 4 and 7 plus one unresolved player give
        /// 5.5, and no resolved players give 0.
        /// </summary>
        public static float HostTeamLevel()
        {
            var sum = 0f;
            var n = 0;
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                var id = Game.SteamId(p);
                var run = id == "" ? null : SaveBook.Get(RunInfo.Key, id);
                var cls = run?.classes.Find(c => c.classId == run.selectedClass);
                if (cls != null) { sum += cls.level; n++; }
            }
            return n == 0 ? 0f : sum / n;
        }

        // --- Host: progression and run events ---

        private static void AddCrew(TeamRunSave t, float xp)
        {
            // Crew XP is scaled by CrewXpScale percent and rounded, with a floor of 1 for any
            // positive award. An award of 25 adds 25 at scale 100 and adds 1 at scale 0.
            if (!C.CrewOn.Value || xp <= 0f) return;
            t.crewXp += Mathf.Max(1, Mathf.RoundToInt(xp * Mathf.Clamp(C.CrewXpScale.Value, 0f, 400f) / 100f));
        }

        /// <summary>
        /// With safety_net, a streak loss can't drop below a third of the best streak. A best
        /// streak of 10 gives a floor of 3.
        /// </summary>
        private static int StreakFloor(TeamRunSave t) => t.boons.Contains("safety_net") ? t.bestStreak / 3 : 0;

        /// <summary>
        /// Returns the team save for run events and stamps the start time on the first such event.
        /// HostRunOver and SendRecap use that stamp to tell whether a run has started.
        /// </summary>
        private static TeamRunSave HostTeam()
        {
            var t = Team;
            if (t == null) return null;
            if (t.startedUtc == "") t.startedUtc = DateTime.UtcNow.ToString("o");
            return t;
        }

        public static void HostLevelCleared()
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster()) return;
            var idx = RunInfo.LevelIndex;
            // countedLevel lets each level index be counted only once, as either cleared or
            // failed. A second report for the same index is ignored.
            if (t.countedLevel == idx) return;
            t.countedLevel = idx;
            // Per-player tallies are folded in before counting, so this level's contracts also
            // feed crew XP.
            HostLevelTotals();
            // Max keeps the count at the furthest level reached, so a lower index can't reduce it.
            t.levelsCleared = Mathf.Max(t.levelsCleared, idx + 1);
            AddCrew(t, 25f);

            var note = "";
            if (C.StreaksOn.Value)
            {
                t.streak++;
                t.bestStreak = Mathf.Max(t.bestStreak, t.streak);
                // The note estimates the XP bonus with the streak limited to StreakCap and capped
                // by Cap.
                note = "streak+|Streak " + t.streak + "! +" + Mathf.Min(Cap, Mathf.Min(t.streak, C.StreakCap.Value) * C.StreakXp.Value).ToString("0") + "% XP and Scrap";
            }

            // A finale not yet won ends the season here instead of opening the next boon and heat
            // votes.
            var over = Season.IsFinaleLevel(idx) && !t.seasonWon;
            if (IsMilestoneLevel(idx))
            {
                // Milestone number for this level: with Every 3, index 5 gives 6 / 3 = 2. Only a
                // number above the saved count is handled, so each milestone number is processed
                // once.
                var n = (idx + 1) / Every;
                if (n > t.milestones)
                {
                    t.milestones = n;
                    AddCrew(t, 60f);
                    // Research earned by play.
                    PatchGuard.Run("milestone data", () => Research.HostGrantAll(25f, "Milestone"));
                    // Each present player with a Steam id is owed one pick for milestone n, keyed
                    // steamId|n.
                    foreach (var p in Game.Players())
                    {
                        var steamId = Game.SteamId(p);
                        if (steamId != "") t.owed.Add(steamId + "|" + n);
                    }
                    // Skipped on the finale, because HostVictory replaces the vote options with
                    // the season vote.
                    if (!over) StartVote(t, n, "Milestone " + n);
                    if (!over) Heat.HostOpen(t, n);
                    // Names the chapter that starts next, n + 1, using the season's label, name
                    // and flavour text when a season is running.
                    var where = Season.On ? Season.ChapterLabel(n + 1) + ": " + Season.ChapterName(n + 1) : "chapter " + (n + 1);
                    if (Season.On && Season.ChapterFlavor(n + 1) != "") where += " - " + Season.ChapterFlavor(n + 1);
                    note = over ? "" : "milestone|Milestone " + n + " reached - " + where + " begins";
                    Plugin.Log.LogInfo("[run] milestone " + n + " reached (level " + (idx + 1) + "): "
                        + t.owed.Count + " reward(s) owed, boon vote: " + string.Join(", ", t.voteOptions) + ".");
                }
            }
            // HostVictory appends its line to whatever note remains. On a milestone finale that
            // note is already empty.
            if (over) note = HostVictory(t, note);
            // Open the route vote for the next level.
            Routes.HostOpen(t, idx + 1);
            Dirty();
            HostBroadcast(note);
            // The recap goes out after the broadcast, so clients already hold the won shape when
            // it arrives.
            if (over) HostVictoryRecap();
        }

        // The finale died. Reward it, and hand the team the decision of their run: bank
        // the win and head home, or go on.
        private static string HostVictory(TeamRunSave t, string note)
        {
            // Pays every present player the season's victory Scrap, clamped to 0 to 5000, and
            // records it in their totals.
            t.seasonWon = true;
            var perMember = Mathf.Clamp(Season.Data.victoryScrap, 0, 5000);
            foreach (var p in Game.Players())
                if (p != null && perMember > 0) { Scrap.HostGrant(p, perMember, "Victory"); Totals(t, p).scrap += perMember; }
            // A pending boon vote is settled first, so its offer is resolved before the options
            // are overwritten.
            if (t.voteFor != 0) Decide(t);
            t.voteOptions.Clear();
            t.voteOptions.Add("season:end");
            t.voteOptions.Add("season:endless");
            // The ascend option is offered only while Ascension is on and below its maximum.
            if (Ascension.On && Ascension.Level < Ascension.Max)
                t.voteOptions.Add("season:ascend");
            PatchGuard.Run("ascension win", Ascension.HostCreditWin);
            t.voteFrom = "Victory";
            // Season.VoteId marks this as the season vote. Decide and HostShopLeft branch on it.
            t.voteFor = Season.VoteId;
            // Ballots are cleared here directly, because this vote replaces the boon vote without
            // going through StartVote.
            Votes.Clear();
            _voteFor = t.voteFor;
            Plugin.Log.LogInfo("[season] VICTORY: the finale (level " + (RunInfo.LevelIndex + 1) + ", chapter "
                + ChapterAt(RunInfo.LevelIndex) + ") was won; " + perMember + " Scrap each; End / Endless vote open.");
            return (note != "" ? note + "\n" : "") + "victory|VICTORY! The run is won - " + perMember + " " + Scrap.Short
                + " each. Vote: end the run, or keep going (Endless)";
        }

        // --- Host: routes and heat ---

        public static void HostRouteVote(int actor, int levelIndex, int option)
        {
            var t = Team;
            if (t == null || !Game.IsMaster()) return;
            // Captured before the ballot, so the route note is sent only by the ballot that closes
            // the vote.
            var open = t.routeChosen < 0;
            Routes.HostVote(t, actor, levelIndex, option);
            Dirty();
            HostBroadcast(open && t.routeChosen >= 0 ? "route|Route: " + Routes.Name(t.routeOptions[t.routeChosen]) : "");
        }

        // When the level starts: heat first, then the route.
        public static void HostRouteDecide()
        {
            var t = Team;
            if (t == null || !Game.IsMaster()) return;
            // Heat is settled before the route. The route is decided only when its vote was opened
            // for this level index.
            var note = Heat.HostDecide(t, "the level started");
            if (t.routeFor == RunInfo.LevelIndex && Routes.HostDecide(t, "the level started"))
                note = (note != "" ? note + "\n" : "") + "route|Route: " + Routes.Name(t.routeOptions[t.routeChosen]);
            // When nothing changed, the save is not marked and nothing is broadcast.
            if (note == "") return;
            Dirty();
            HostBroadcast(note);
        }

        public static void HostHeatVote(int actor, int milestone, int option)
        {
            var t = Team;
            if (t == null || !Game.IsMaster()) return;
            // heatFor is non-zero while a heat vote is open. If it drops to 0 after this ballot,
            // the vote just closed.
            var open = t.heatFor != 0;
            Heat.HostVote(t, actor, milestone, option);
            // Heat cards are conditions, not treasure: they go straight onto the run.
            var note = open && t.heatFor == 0 ? HeatNote(t) : "";
            Dirty();
            HostBroadcast(note);
        }

        /// <summary>
        /// Reports the newest card, the last one in heatCards, when heat is above zero. Otherwise
        /// it reports that heat did not rise.
        /// </summary>
        private static string HeatNote(TeamRunSave t) =>
            t.heatCards.Count > 0 && t.heat > 0
                ? "heat|Heat " + t.heat + ": " + Heat.Name(t.heatCards[t.heatCards.Count - 1])
                : "heat|Heat stays at " + t.heat;

        // Host only: broadcast a note to everyone.
        public static void HostNote(string note)
        {
            if (!Game.IsMaster() || Team == null) return;
            HostBroadcast(note);
        }

        // Host only: the current level ended in a wipe.
        public static void HostLevelFailed()
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster()) return;
            var idx = RunInfo.LevelIndex;
            // Same once-per-level guard as in HostLevelCleared.
            if (t.countedLevel == idx) return;
            t.countedLevel = idx;
            HostLevelTotals();
            t.levelsFailed++;
            var note = "";
            if (C.StreaksOn.Value && t.streak > 0)
            {
                var was = t.streak;
                // Halve rounds down, so 7 becomes 3. Any other mode resets the streak to 0.
                t.streak = C.StreakFailMode.Value == StreakFail.Halve ? t.streak / 2 : 0;
                // The floor lifts the new value, but min(was, ...) stops it going above the old
                // streak. With streak 2 and a floor of 4, the streak stays at 2.
                t.streak = Mathf.Min(was, Mathf.Max(t.streak, StreakFloor(t))); // never below your banked share
                note = "streak-|Streak " + (t.streak == 0 ? "broken" : was + " -> " + t.streak) + ": the level was lost";
            }
            Dirty();
            HostBroadcast(note);
        }

        // Host only: a player died on a level.
        public static void HostPlayerDied(PlayerAvatar p)
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster() || !Game.InLevel()) return;
            Totals(t, p).deaths++;
            // Streak points lost per death, from 0 to 10. hold_the_line halves it with integer
            // division, so 3 becomes 1 and 1 becomes 0.
            var per = Mathf.Clamp(C.StreakDeath.Value, 0, 10);
            if (t.boons.Contains("hold_the_line")) per /= 2;
            var note = "";
            if (C.StreaksOn.Value && per > 0 && t.streak > 0)
            {
                var was = t.streak;
                t.streak = Mathf.Max(0, t.streak - per);
                t.streak = Mathf.Min(was, Mathf.Max(t.streak, StreakFloor(t)));
                // Announced only when the streak actually fell, since the floor can absorb the
                // loss.
                if (t.streak < was) note = "streak-|Streak -" + (was - t.streak) + ": " + Game.Get<string>(p, "playerName", "a player") + " died";
            }
            Dirty();
            HostBroadcast(note);
        }

        // --- Host: votes ---

        // `milestone` is the id for milestone boons; boss boons pass 1000 + a running number.
        private static void StartVote(TeamRunSave t, int milestone, string from)
        {
            // An open vote is settled before its options are replaced.
            if (t.voteFor != 0) Decide(t);
            t.voteOptions.Clear();
            t.voteFrom = from;
            // Weighted draw without replacement from the boons this run hasn't got yet.
            var pool = new List<BoonDef>();
            foreach (var b in Data.boons)
                // Research-locked boons go into the pool once restored at the hub.
                if (b != null && !t.boons.Contains(b.id) && (b.research == "" || Research.Lobby(b.research))) pool.Add(b);
            // The generator is seeded from the vote id through RunInfo.RngFor, so a given vote id
            // always yields the same seed value.
            var rng = RunInfo.RngFor(milestone * 7919 + 31);
            // Draws up to Ascension.BoonOptions offers, or fewer if the pool runs dry.
            for (var i = 0; i < Ascension.BoonOptions && pool.Count > 0; i++)
            {
                float total = 0;
                // Weights below 0.01 count as 0.01, so zero-weight boons can still be drawn.
                foreach (var b in pool) total += Mathf.Max(0.01f, b.weight);
                var roll = rng.NextDouble() * total;
                var pick = 0;
                // Subtracts weights until the roll is used up, and the last entry takes any
                // remainder. Example: with weights 1 and 3, a roll of 2.5 leaves 1.5 after the
                // first entry, so the pick moves to index 1.
                for (; pick < pool.Count - 1; pick++)
                {
                    roll -= Mathf.Max(0.01f, pool[pick].weight);
                    if (roll <= 0) break;
                }
                t.voteOptions.Add(pool[pick].id);
                pool.RemoveAt(pick);
            }
            // An empty pool leaves no vote open, so voteFor is 0.
            t.voteFor = t.voteOptions.Count > 0 ? milestone : 0;
            Votes.Clear();
            _voteFor = t.voteFor;
        }

        public static void HostVote(int actor, int milestone, int option)
        {
            var t = Team;
            // Ballots for a stale vote id or an out-of-range option are dropped.
            if (t == null || !Game.IsMaster() || t.voteFor == 0 || milestone != t.voteFor) return;
            if (option < 0 || option >= t.voteOptions.Count) return;
            if (Game.InLevel()) return; // voting waits until the new level is actually starting
            // Each actor holds one ballot. The vote closes once the number of ballots reaches the
            // player count.
            Votes[actor] = option;
            if (Votes.Count >= Game.Players().Count) Decide(t);
            else HostBroadcast("");
        }

        public static void HostLevelStart()
        {
            var t = Team;
            if (t == null || !Game.IsMaster() || !Game.InLevel()) return;
            // Settles the route and heat first, then forces any open boon vote with whatever
            // ballots exist.
            HostRouteDecide();
            if (t.voteFor != 0) Decide(t); // nobody cast: keep the first offer
            else HostBroadcast("");
        }

        // Leaving the shop for the next level: the season vote is decided topside.
        public static void HostShopLeft()
        {
            var t = Team;
            // Only the season vote is settled here. Boon votes wait for HostLevelStart.
            if (t != null && Game.IsMaster() && Season.IsSeasonVote(t.voteFor)) Decide(t);
        }

        private static void Decide(TeamRunSave t)
        {
            if (t.voteFor == 0 || t.voteOptions.Count == 0) return;
            // Counts ballots per option, skipping out-of-range options.
            var tally = new int[t.voteOptions.Count];
            foreach (var o in Votes.Values)
                if (o >= 0 && o < tally.Length) tally[o]++;
            var best = 0;
            // best is the first option with the top count, and every option sharing that count is
            // a tie. One tied option is picked with an unseeded System.Random, so with no ballots
            // every option ties.
            for (var i = 1; i < tally.Length; i++) if (tally[i] > tally[best]) best = i;
            var ties = new List<int>();
            for (var i = 0; i < tally.Length; i++) if (tally[i] == tally[best]) ties.Add(i);
            var pick = ties.Count == 1 ? best : ties[new System.Random().Next(ties.Count)];
            if (Season.IsSeasonVote(t.voteFor))
            {
                // The script has ended: the vote is only a record. season:ascend raises the
                // host's Ascension level for the next start(s) - votes are only ever cast
                // topside, so this never lands mid-level.
                var ascend = t.voteOptions[pick] == "season:ascend" && tally[pick] > 0 && ties.Count == 1 && !Game.InLevel();
                // Ascend needs a strict winner with at least one ballot, outside a level. It
                // writes the next Ascension pick to the account and saves it at once.
                if (ascend)
                {
                    Ascension.Mine.nextPick = Mathf.Min(Ascension.Max, Ascension.Level + 1);
                    Account.MarkDirty();
                    Account.SaveNow();
                }
                // End also needs a strict winner, and an ascend win counts as End. Any other
                // result, including no ballots or a tie, makes the run Endless.
                var end = (t.voteOptions[pick] == "season:end" || ascend) && tally[pick] > 0 && ties.Count == 1 && !Game.InLevel();
                t.endless = !end;
                t.complete = end;
                Plugin.Log.LogInfo("[season] the team chose " + (end ? "End: the run is complete" : "Endless")
                    + " (" + tally[pick] + " of " + Votes.Count + " vote(s)).");
                // Clears the vote and ballots, so no boon is granted from the season result.
                t.voteFor = 0; t.voteOptions.Clear(); t.voteFrom = ""; Votes.Clear(); _voteFor = 0;
                Dirty();
                HostBroadcast(end ? "season|The run is complete. Back to the main menu in 15 s - well played!"
                    : "season|Endless: the run goes on. Every chapter from here is a new record.");
                return;
            }
            var boon = t.voteOptions[pick];
            while (t.boonFrom.Count < t.boons.Count) t.boonFrom.Add("");
            // The boon and its source are appended together, keeping boonFrom parallel to boons. A
            // boon the team already owns is not added again.
            if (!t.boons.Contains(boon)) { t.boons.Add(boon); t.boonFrom.Add(t.voteFrom); }
            Plugin.Log.LogInfo("[run] boon vote (" + t.voteFrom + "): " + boon + " (" + tally[pick] + " of "
                + Votes.Count + " vote(s)" + (ties.Count > 1 ? ", tie broken at random" : "") + ").");
            t.voteFor = 0; t.voteOptions.Clear(); t.voteFrom = ""; Votes.Clear(); _voteFor = 0;
            Dirty();
            HostBroadcast("boon|Run boon: " + (Boon(boon)?.name ?? boon));
        }

        /// <summary>
        /// Claims one owed milestone reward. Returns -1 when the save, the host role or the owed
        /// key is missing, and removing the key first makes a second claim for the same milestone
        /// fail.
        /// </summary>
        public static int HostTake(int actor, string steamId, int milestone, int choice)
        {
            var t = Team;
            if (t == null || !Game.IsMaster() || steamId == "") return -1;
            var key = steamId + "|" + milestone;
            if (!t.owed.Remove(key)) return -1;
            var paid = 0;
            // Choice 1 pays Scrap by PayoutFor. Any other choice pays nothing here, is logged as a
            // Unique and returns 0.
            if (choice == 1)
            {
                var p = ContractHost.PlayerOf(actor);
                paid = PayoutFor(milestone);
                // The owed key is spent even if the actor has no avatar, in which case nothing is
                // granted.
                if (p != null) Scrap.HostGrant(p, paid, "Milestone " + milestone + " payout");
                if (p != null) Totals(t, p).scrap += paid;
            }
            Plugin.Log.LogInfo("[run] milestone " + milestone + " reward for " + steamId + ": "
                + (choice == 1 ? paid + " Scrap" : "a Unique") + ".");
            Dirty();
            HostBroadcast("");
            return paid;
        }

        public static bool HostClaimSecondWind(int level)
        {
            var t = Team;
            // Second Wind is allowed once per level. The claim is refused if it was already used
            // on this level index or if the level is not the current one.
            if (t == null || !Game.IsMaster() || !t.boons.Contains("second_wind")
                || t.secondWindLevel == level || level != RunInfo.LevelIndex) return false;
            t.secondWindLevel = level;
            Dirty();
            HostBroadcast("boon|Second Wind saved a life");
            return true;
        }

        /// <summary>
        /// Finds the player's record by Steam id, creating it with their name on first use.
        /// </summary>
        private static RunPlayerTotals Totals(TeamRunSave t, PlayerAvatar p)
        {
            var id = Game.SteamId(p);
            foreach (var x in t.players) if (x.steamId == id) return x;
            var rec = new RunPlayerTotals { steamId = id, name = Game.Get<string>(p, "playerName", "") ?? "" };
            t.players.Add(rec);
            return rec;
        }

        // Scrap haul (the extraction-money tally), accumulated by the host.
        public static void HostExtracted(float value)
        {
            var t = Team;
            // Negative values are clamped to 0, so the haul never decreases.
            if (t != null && Game.IsMaster()) t.haul += Mathf.Max(0f, value);
        }

        public static void HostBossKilled(bool milestone, string name = "")
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster()) return;
            t.bosses++;
            if (milestone) t.milestoneBosses++;
            AddCrew(t, 30f);
            // Boss boons: a chance per non-milestone boss kill.
            if (!milestone && t.voteFor == 0 && UnityEngine.Random.value * 100f < Mathf.Clamp(C.BossVoteChance.Value, 0f, 100f))
            {
                t.bossVotes++;
                // Boss vote ids start above 1000 to stay apart from milestone numbers. bossVotes
                // advances even when an empty pool opens no vote.
                StartVote(t, 1000 + t.bossVotes, name != "" ? "Boss: " + name : "A boss kill");
                if (t.voteFor != 0) Plugin.Log.LogInfo("[run] boss boon vote (" + t.voteFrom + "): " + string.Join(", ", t.voteOptions) + ".");
            }
            Dirty();
            HostBroadcast("");
        }

        public static void HostEliteKilled()
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster()) return;
            t.elites++;
            // Resets the per-level count when the level index changes. HazardPayMult reads this
            // pair.
            if (t.levelElitesAt != RunInfo.LevelIndex) { t.levelElitesAt = RunInfo.LevelIndex; t.levelElites = 0; }
            t.levelElites++;
            AddCrew(t, 4f);
        }

        // Per extraction. Full Sweep: every extraction point of the level completed.
        public static void HostExtraction()
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster() || !Game.InLevel()) return;
            var idx = RunInfo.LevelIndex;
            // The extraction count restarts when the level index changes.
            if (_sweepLevel != idx) { _sweepLevel = idx; _sweepCount = 0; }
            _sweepCount++;
            AddCrew(t, 10f);
            ResearchCrew.HostOnExtraction();
            var note = "";
            // The number of extraction points is read from RoundDirector's extractionPoints field.
            // A value of 0 turns Full Sweep off.
            var needed = RoundDirector.instance != null ? Game.Get<int>(RoundDirector.instance, "extractionPoints", 0) : 0;
            // Paid once per level through sweptLevel, when the count reaches the needed number.
            if (t.boons.Contains("full_sweep") && t.sweptLevel != idx && needed > 0 && _sweepCount >= needed)
            {
                t.sweptLevel = idx;
                foreach (var p in Game.Players())
                    if (p != null) Scrap.HostGrant(p, 15, "Full Sweep");
                note = "sweep|Full Sweep: every extraction point done - +15 Scrap and bonus XP for everyone";
                Plugin.Log.LogInfo("[run] Full Sweep on level " + (idx + 1) + " (" + needed + " extraction points).");
            }
            Dirty();
            HostBroadcast(note);
        }

        // After a team contract's reward roll (host only).
        public static void HostTeamContractDone()
        {
            var t = HostTeam();
            if (t == null || !Game.IsMaster()) return;
            AddCrew(t, 20f);
            Dirty();
        }

        // Host only: fold this level's per-player tallies (Scrap, Kills, Revives,
        // Contracts, Carried - TeamPlay) into the team record.
        public static void HostLevelTotals()
        {
            var t = Team;
            if (t == null || !Game.IsMaster()) return;
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                var actor = Game.ActorNumber(p);
                if (!Game.IsMultiplayer()) actor = ClassClaims.LocalActor; // single player records the local actor
                var r = Totals(t, p);
                // Carried adds to the run total and also updates the best single-level value.
                var carried = TeamPlay.HostValue(actor, TeamPlay.Ev.Carried);
                r.carried += carried;
                r.bestCarryLevel = Mathf.Max(r.bestCarryLevel, carried);
                r.kills += Mathf.RoundToInt(TeamPlay.HostValue(actor, TeamPlay.Ev.Kills));
                r.revives += Mathf.RoundToInt(TeamPlay.HostValue(actor, TeamPlay.Ev.Revives));
                var contracts = Mathf.RoundToInt(TeamPlay.HostValue(actor, TeamPlay.Ev.Contracts));
                r.contracts += contracts;
                // Each contract is worth 24 crew XP split by player count. For example, 2
                // contracts with 4 players adds 12.
                AddCrew(t, contracts * 24f / Mathf.Max(1, Game.Players().Count));
                r.scrap += TeamPlay.HostValue(actor, TeamPlay.Ev.Scrap);
            }
            Dirty();
        }

        // Host only: the menu is back - the run is over. A level that was never counted
        // is counted as failed. One recap per run (recapped).
        public static void HostRunOver()
        {
            var t = Team;
            if (t == null || !Game.IsMaster() || t.recapped) return;
            // A level never counted is counted as failed only if the run had started.
            if (t.countedLevel != RunInfo.LevelIndex && t.startedUtc != "") { t.countedLevel = RunInfo.LevelIndex; t.levelsFailed++; }
            HostRunEnded();
        }

        // Host only: the team just won the season: send a victory recap.
        public static void HostVictoryRecap()
        {
            SendRecap(true);
        }

        // Host only: summarize the run and send it to everyone.
        public static void HostRunEnded()
        {
            SendRecap(false);
        }

        private static void SendRecap(bool victory)
        {
            var save = RpgRuntime.Instance?.HostRun;
            var t = save != null ? save.team : null;
            if (t == null || !Game.IsMaster() || t.recapped) return;
            // Runs with nothing cleared, failed or started send no recap.
            if (t.levelsCleared <= 0 && t.levelsFailed <= 0 && t.startedUtc == "") return;
            if (!victory) t.recapped = true; // a victory recap leaves this open for the later run end
            ResearchCrew.HostRunEnd(t);

            var recap = new Recap
            {
                difficulty = DifficultyPresets.Label,
                ended = DateTime.UtcNow.ToString("o"), startedUtc = t.startedUtc,
                levels = t.levelsCleared, failed = t.levelsFailed,
                chapter = ChapterAt(t.levelsCleared), milestones = t.milestones,
                bestStreak = t.bestStreak, bosses = t.bosses, milestoneBosses = t.milestoneBosses,
                elites = t.elites, haul = t.haul,
                players = new List<RunPlayerTotals>(t.players),
                victory = victory || t.seasonWon, chapters = Season.On ? Season.Chapters : 0,
                heat = t.heat,
            };
            // The three highest-scored highlights, most exciting first.
            var picks = new List<HighlightSave>(save.highlights);
            // Sorted by score, highest first. The first three become moments, and the milestone
            // boss and streak lines are added after them.
            picks.Sort((a, b) => b.score.CompareTo(a.score));
            foreach (var h in picks)
            {
                if (recap.moments.Count >= 3) break;
                recap.moments.Add("Level " + (h.level + 1) + ": " + h.title + " - " + h.who + (h.detail != "" ? " (" + h.detail + ")" : ""));
            }
            if (t.milestoneBosses > 0) recap.moments.Add(t.milestoneBosses + " milestone boss" + (t.milestoneBosses == 1 ? "" : "es") + " down");
            // Streaks below 3 are not listed.
            if (t.bestStreak >= 3) recap.moments.Add("A " + t.bestStreak + "-level streak");
            recap.mvps = Mvps(recap.players);
            Plugin.Log.LogInfo("[run] " + (victory ? "VICTORY recap" : "run ended") + ": " + recap.levels + " level(s) cleared, chapter " + recap.chapter + ", best streak "
                + recap.bestStreak + ", $" + recap.haul.ToString("N0") + " hauled. Recap sent.");

            // Serialized once, then sent to clients and passed to the host's own runtime.
            var state = Json.Serialize(recap, false);
            Net.SendRecap(state);
            RpgRuntime.Instance?.OnRecap(state);
        }

        /// <summary>
        /// Each title goes to the player with the highest value, or the lowest for deaths.
        /// Comparisons are strict, so a tie keeps the earlier player in the list.
        /// </summary>
        private static List<string> Mvps(List<RunPlayerTotals> ps)
        {
            var l = new List<string>();
            if (ps.Count == 0) return l;
            void tg(string title, Func<RunPlayerTotals, float> f, string fmt, bool low = false)
            {
                RunPlayerTotals b = null;
                foreach (var p in ps) if (b == null || (low ? f(p) < f(b) : f(p) > f(b))) b = p;
                // Titles for the highest value need a value above 0. Fewest deaths is listed only
                // when there is more than one player.
                if (b != null && (low || f(b) > 0)) l.Add(title + ": " + b.name + " (" + string.Format(fmt, f(b)) + ")");
            }
            tg("Most valuable carried", p => p.carried, "${0:N0}");
            tg("Most revives", p => p.revives, "{0:0}");
            tg("Most kills", p => p.kills, "{0:0}");
            tg("Most contracts", p => p.contracts, "{0:0}");
            tg("Most Scrap earned", p => p.scrap, "{0:N0}");
            if (ps.Count > 1) tg("Fewest deaths", p => p.deaths, "{0:0}", low: true);
            return l;
        }

        /// <summary>
        /// Serializable so that Json can write it. SendRecap fills it in and sends the serialized
        /// text.
        /// </summary>
        [Serializable]
        public class Recap
        {
            public int levels;
            public int failed;
            public int chapter;
            public int milestones;
            public int bestStreak;
            public int bosses;
            public int milestoneBosses;
            public int elites;
            public double haul;
            public bool victory;
            public int heat;
            public int chapters;
            public string difficulty = "";
            public string ended = "";
            public string startedUtc = "";
            public List<RunPlayerTotals> players = new List<RunPlayerTotals>();
            public List<string> moments = new List<string>();
            public List<string> mvps = new List<string>();
        }

        /// <summary>
        /// Replaces Cur with the new shape and hands both the previous and new shapes to the
        /// runtime. A new vote id clears the local ballot.
        /// </summary>
        public static void Apply(State s)
        {
            var prev = Cur;
            if (s.VoteFor != prev.VoteFor) MyVote = -1;
            Cur = s;
            RpgRuntime.Instance?.OnRunShape(prev, s);
        }

        /// <summary>
        /// Cache for MyOwed: the snapshot and the Steam id it was computed for.
        /// </summary>
        private static string _owedMe = "";
        private static readonly List<int> _owed = new List<int>();
        private static State _owedOf;

        // Milestone numbers this player still has a pick owed on, from the current shape.
        public static List<int> MyOwed()
        {
            var me = Game.SteamId(Game.LocalPlayer());
            // Returns the same list instance until Cur or the local Steam id changes. Callers get
            // this shared list, refilled when needed, rather than a copy.
            if (ReferenceEquals(_owedOf, Cur) && me == _owedMe) return _owed;
            _owedOf = Cur; _owedMe = me;
            var o = _owed;
            o.Clear();
            if (me == "") return o;
            foreach (var k in Cur.Owed)
            {
                // Splits at the last bar, so id|3 gives milestone 3 when the id matches. Keys with
                // no bar before the number or a non-numeric tail are skipped.
                var bar = k.LastIndexOf('|');
                if (bar > 0 && k.Substring(0, bar) == me && int.TryParse(k.Substring(bar + 1), out var n)) o.Add(n);
            }
            o.Sort();
            return o;
        }

        /// <summary>
        /// Clears all local run shape and host vote state, including route and heat.
        /// </summary>
        public static void Reset()
        {
            Cur = new State(); MyVote = -1; MyRouteVote = -1; MyHeatVote = -1;
            Routes.Reset(); Heat.Reset();
            Votes.Clear(); _voteFor = 0; _sweepLevel = -1; _sweepCount = 0;
        }

        // This player's own route and heat votes.
        public static int MyRouteVote = -1;
        public static int MyHeatVote = -1;
    }
}
