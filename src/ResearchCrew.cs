/*
 * Runs the crew research layer of a run. The host holds the record in the team save through Res,
 * opens drill and sponsor votes in HostCheck, collects votes in HostVote and closes any open vote
 * in HostLevelStart. HostRunEnd grades the sponsor goal and pays it out. Each change goes out
 * through HostSync as a State, and clients load it into the Cur cache through Apply, which
 * HasDrill and the drill hooks read. The file also pays Archivist contracts, tracks research
 * samples per level and builds lab borrowing lists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

internal static class ResearchCrew
{
    public const string ArchivistId = "archivist";
    /// <summary>
    /// These are the payouts for a met sponsor goal. A half grade pays 75 Scrap and 30 Data
    /// instead, and SponsorMult scales both cases.
    /// </summary>
    public const int SponsorScrap = 150, SponsorData = 60;

    /// <summary>
    /// Host snapshot sent to clients. DrillFor is the crew level the open drill vote is for, or 0
    /// when no vote is open. DrillOffer is filled only while that vote is open, and SponsorOffer
    /// only while no sponsor is chosen.
    /// </summary>
    public sealed class State
    {
        public string[] Drills = Array.Empty<string>();
        public int DrillFor;
        public string[] DrillOffer = Array.Empty<string>();
        public int DrillVotes;
        public string Sponsor = "";
        public string[] SponsorOffer = Array.Empty<string>();
        public int SponsorVotes;
        // Who voted what: (actor, option) pairs.
        public int[] DrillBy = Array.Empty<int>(), SponsorBy = Array.Empty<int>();
        /// <summary>
        /// Player count when the state was built, never below 1.
        /// </summary>
        public int Voters = 1;
        public string SponsorLine = "";
    }

    public sealed class Drill
    {
        public string Id = "";
        public string Name = "";
        public string Desc = "";
    }

    /// <summary>
    /// The pool of drills that can be offered. HostCheck draws up to three that the crew does not
    /// own yet, so once all eight are owned, no further drill vote opens.
    /// </summary>
    public static readonly Drill[] Drills =
    {
        new() { Id = "tight_formation", Name = "Tight Formation", Desc = "Take 6% less damage while a living teammate is within 8 m." },
        new() { Id = "quick_draw", Name = "Quick Draw", Desc = "Ability cooldowns are 6% shorter." },
        new() { Id = "study_hall", Name = "Study Hall", Desc = "Everyone earns 6% more XP (inside the XP bonus cap)." },
        new() { Id = "payday", Name = "Payday", Desc = "Every finished extraction pays everyone 4 Scrap." },
        new() { Id = "first_aid", Name = "First Aid", Desc = "Finished extractions heal you 5 HP more (inside the extraction heal cap)." },
        new() { Id = "recovery", Name = "Recovery", Desc = "Revived players come back with at least 35% health." },
        new() { Id = "salvage_drill", Name = "Salvage Drill", Desc = "Monsters drop 25% more crafting parts." },
        new() { Id = "bounty_drill", Name = "Bounty Drill", Desc = "Every elite killed pays everyone 4 Scrap." }
    };

    /// <summary>
    /// Sponsor candidates. Only ids that ContractBoard.Giver resolves enter the offer pool.
    /// </summary>
    public static readonly string[] SponsorIds = { "brass", "kaboom", "hollis", "dispatch", "auditor" };

    // ---- client state cache ----
    public static State Cur = new();
    /// <summary>
    /// The option index the local player picked in the current drill offer, or -1 for none.
    /// MySponsorVote follows the same rule, and Apply resets both when a new offer arrives.
    /// </summary>
    public static int MyDrillVote = -1;
    public static int MySponsorVote = -1;

    /// <summary>
    /// Linear search that returns null for an unknown id. DrillName turns that null into the raw
    /// id.
    /// </summary>
    public static Drill DrillDef(string id)
    {
        foreach (var d in Drills)
        {
            if (d.Id == id) return d;
        }

        return null;
    }

    public static string DrillName(string id)
    {
        return DrillDef(id)?.Name ?? id;
    }

    public static string SponsorName(string id)
    {
        return ContractBoard.Giver(id)?.name ?? id;
    }

    public static float SponsorMult(string id)
    {
        return id == "auditor" ? 1.5f : 1f;
    }

    /// <summary>
    /// Goal size, with the player count floored at 1. With 3 players, brass needs 4 + 2*3 = 10
    /// contracts and hollis allows 2 + 3 = 5 deaths. With 0 players brass needs 6, and an unknown
    /// id gets 1.
    /// </summary>
    public static int TargetFor(string id, int players)
    {
        switch (id)
        {
            case "brass":
                return 4 + 2 * Mathf.Max(1, players);
            case "kaboom":
                return 20;
            case "hollis":
                return 2 + Mathf.Max(1, players);
            case "dispatch":
                return 8;
            case "auditor":
                return 3;
            default:
                return 1;
        }
    }

    public static string SponsorGoal(string id, int target)
    {
        switch (id)
        {
            case "brass":
                return $"Finish {target} contracts as a team";
            case "kaboom":
                return $"Take down {target} elites (a boss counts 3)";
            case "hollis":
                return $"Lose no more than {target} lives in the whole team (and clear 5 levels)";
            case "dispatch":
                return $"Reach a streak of {target} levels";
            case "auditor":
                return $"Reach {target} more milestones";
            default:
                return "";
        }
    }

    /// <summary>
    /// Returns true only while Research.On is set, and it reads the cached Cur rather than the
    /// save.
    /// </summary>
    public static bool HasDrill(string id)
    {
        return Research.On && Array.IndexOf(Cur.Drills, id) >= 0;
    }

    /// <summary>
    /// Swaps in a host snapshot. The local drill vote is cleared when the vote's crew level
    /// changes. The sponsor vote is cleared when the comma-joined offer list changes, so an old
    /// index never points into a new offer. The runtime then receives both the old and the new
    /// state.
    /// </summary>
    public static void Apply(State s)
    {
        var old = Cur;
        if (s.DrillFor != old.DrillFor) MyDrillVote = -1;
        if (string.Join(",", s.SponsorOffer) != string.Join(",", old.SponsorOffer)) MySponsorVote = -1;
        Cur = s;
        RpgRuntime.Instance?.OnCrewStateC(old, s);
    }

    // ---- drill hooks ----
    public static float ExtractionHealBonus => HasDrill("first_aid") ? 5f : 0f;

    /// <summary>
    /// With Recovery, a revive at 20 health becomes 35, and higher values pass through unchanged.
    /// </summary>
    public static float ReviveHealthFloor(float health)
    {
        return HasDrill("recovery") ? Mathf.Max(health, 35f) : health;
    }

    /// <summary>
    /// Runs only on the host with Payday owned, and grants 4 Scrap to each non-null player.
    /// </summary>
    public static void HostOnExtraction()
    {
        if (!Game.IsMaster() || !HasDrill("payday")) return;
        foreach (var p in Game.Players())
        {
            if (p != null) Scrap.HostGrant(p, 4, "Payday drill");
        }
    }

    // ---- lab borrowing ----
    public static bool Borrowed(string id)
    {
        // True only when the borrowed id matches, the borrow was recorded in the current run and
        // lab_network is done. Empty ids never match.
        var r = Research.Mine;
        return r.borrowId != "" && r.borrowId == id && r.borrowRun != "" && r.borrowRun == RunInfo.RunId &&
               r.done.Contains("lab_network");
    }

    public static bool BorrowedThisRun => Research.Mine.borrowRun != "" && Research.Mine.borrowRun == RunInfo.RunId;

    /// <summary>
    /// Builds entries of the form "name|comma-separated research ids" for the asker. The host's own
    /// entry comes first, but only in multiplayer and only when the asker is not the host. The
    /// asker's own report is skipped, and adding stops once the list holds 24 entries.
    /// </summary>
    public static string[] HostBorrowList(int asker)
    {
        var list = new List<string>();
        if (asker != ClassClaims.LocalActor || !Game.IsMultiplayer())
        {
            if (Game.IsMultiplayer())
                list.Add(Game.Get<string>(Game.LocalPlayer(), "playerName", "Host") + "|" + string.Join(",", Research.Mine.done));
        }
        foreach (var kv in Research.AllReported)
        {
            if (kv.Key == asker) continue;
            if (list.Count >= 24) break;
            list.Add(ClassClaims.NameOf(kv.Key) + "|" + string.Join(",", kv.Value));
        }

        return list.ToArray();
    }

    // ---- Archivist contracts (the host pays the player on completion) ----
    private static readonly int[] ArchivistBase = { 8, 14, 22 };

    /// <summary>
    /// The tier is clamped to 0..2. Tier 1 with a DataMult of 1.5 gives round(14*1.5) = 21, and any
    /// tier above 2 uses the base of 22.
    /// </summary>
    public static int ArchivistData(int tier)
    {
        return Mathf.RoundToInt(ArchivistBase[Mathf.Clamp(tier, 0, 2)] * Research.DataMult());
    }

    public static string ArchivistRewardText(int tier)
    {
        return $" + {ArchivistData(tier)} Research Data";
    }

    public static void HostContractPaid(PlayerAvatar p, string id, int tier)
    {
        try
        {
            // Pays only on the host, with research on, the Archivist in the lobby and a contract
            // whose giver is the Archivist. Any exception is logged and not passed on to the
            // caller.
            if (!Game.IsMaster() || !Research.On || !Research.Lobby(ArchivistId)) return;
            var def = ContractBoard.Get(id);
            if (def == null || def.giver != ArchivistId) return;
            var amt = Mathf.Round(ArchivistBase[Mathf.Clamp(tier, 0, 2)] * Research.DataMult());
            if (amt > 0) Net.SendResearchData(p, amt, "The Archivist");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[research] archivist payout failed: " + e.Message);
        }
    }

    // sample tracking for "secured a sample" ticks
    private static readonly HashSet<int> SamplesOut = new();

    /// <summary>
    /// The level index that SamplesOut belongs to. The first call on a new level clears the set.
    /// </summary>
    private static int _samplesLevel = int.MinValue;
    public static void HostSampleOut(int objId, int actor)
    {
        if (!Game.IsMaster()) return;
        if (_samplesLevel != RunInfo.LevelIndex)
        {
            SamplesOut.Clear();
            _samplesLevel = RunInfo.LevelIndex;
        }

        // Each object counts once per level. An actor of int.MinValue still marks the sample as
        // out but earns no contract event.
        if (!SamplesOut.Add(objId)) return;
        if (actor != int.MinValue && Research.Lobby(ArchivistId)) ContractHost.NoteEvent(actor, "res.sample", 1f);
    }

    public static void HostLevelDone()
    {
        if (!Game.IsMaster() || !Research.On || !Research.Lobby(ArchivistId) || !Game.InLevel()) return;
        var total = ResearchSamples.Live.Count;
        // If the set belongs to an earlier level it counts as zero. Everyone is credited only when
        // the count reaches the number of live samples, so a level with no live samples also
        // passes.
        var out0 = _samplesLevel == RunInfo.LevelIndex ? SamplesOut.Count : 0;
        if (out0 < total) return;
        foreach (var p in Game.Players())
        {
            if (p != null) ContractHost.NoteEvent(p, "res.allsamples", 1f);
        }
    }

    // ---- host ----
    private static TeamRunSave Team => RpgRuntime.Instance?.HostRun?.team;
    /// <summary>
    /// Fills missing save pieces in place, so the host code below can use the lists and the sponsor
    /// string without null checks.
    /// </summary>
    private static CrewResearchSave Res(TeamRunSave t)
    {
        t.resC ??= new CrewResearchSave();
        t.resC.drills ??= new List<string>();
        t.resC.drillOffer ??= new List<string>();
        t.resC.sponsorOffer ??= new List<string>();
        t.resC.sponsor ??= "";
        return t.resC;
    }

    /// <summary>
    /// Maps actor number to option index, and a repeat vote overwrites the earlier one. These
    /// tables live only in memory, not in the save.
    /// </summary>
    private static readonly Dictionary<int, int> DrillVotes = new();
    private static readonly Dictionary<int, int> SponsorVotes = new();

    /// <summary>
    /// The raw team counter each sponsor is measured on. Dispatch returns 0 because Progress grades
    /// it on the best streak instead.
    /// </summary>
    private static int Metric(TeamRunSave t, string id)
    {
        switch (id)
        {
            case "brass":
            {
                var s = 0;
                foreach (var tot in t.players) s += tot.contracts;
                return s;
            }
            case "kaboom":
                return t.elites + 3 * t.bosses;
            case "hollis":
            {
                var s = 0;
                foreach (var tot in t.players) s += tot.deaths;
                return s;
            }
            case "auditor":
                return t.milestones;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Progress since the pick: the metric minus its value at pick time, floored at 0. For example,
    /// 12 team contracts now against 5 at the pick gives 7.
    /// </summary>
    private static int Progress(TeamRunSave t, CrewResearchSave r)
    {
        return r.sponsor == "dispatch" ? r.sponsorBest : Mathf.Max(0, Metric(t, r.sponsor) - r.sponsorBase);
    }

    // 0 fail, 1 half, 2 met
    private static int Grade(TeamRunSave t, CrewResearchSave r)
    {
        var p = Progress(t, r);
        var target = Mathf.Max(1, r.sponsorTarget);
        // Hollis is a limit on losses. With a target of 5, up to 5 deaths grades 2, 6 to 10 grades
        // 1 and more grades 0. Fewer than 5 levels cleared since the pick caps the grade at 1.
        if (r.sponsor == "hollis")
        {
            var g = p <= target ? 2 : p <= target * 2 ? 1 : 0;
            if (t.levelsCleared - r.sponsorLevels < 5) g = Mathf.Min(g, 1);
            return g;
        }

        // For the other sponsors, a target of 10 with progress 5 is half met because 5*2 >= 10,
        // while progress 4 fails.
        if (p < target) return p * 2 >= target ? 1 : 0;
        return 2;
    }

    private static string SponsorLine(TeamRunSave t, CrewResearchSave r)
    {
        if (r.sponsor == "") return "";
        var p = Progress(t, r);
        // Shows "paid out" once the sponsor is settled. Hollis shows deaths so far, and the others
        // show progress capped at the target.
        var prog = r.sponsorPaid ? "paid out" : r.sponsor == "hollis" ? $"{p} lost so far" : $"{Mathf.Min(p, r.sponsorTarget)}/{r.sponsorTarget}";
        return SponsorGoal(r.sponsor, r.sponsorTarget) + ": " + prog;
    }

    /// <summary>
    /// Host tick that opens any due drill or sponsor vote and tracks the dispatch streak. It marks
    /// the run dirty only when something changed, then calls HostSync, which skips the broadcast
    /// when nothing differs.
    /// </summary>
    public static void HostCheck()
    {
        var t = Team;
        if (t == null || !Game.IsMaster()) return;
        var r = Res(t);
        var dirty = false;

        // catch up vote windows from levels that gave no XP
        if (Research.On && Research.Lobby("crew_drills") && Plugin.Cfg.CrewOn.Value)
        {
            var clv = RunShape.CrewLevelFor(t.crewXp);
            if (r.drillDone == 0)
            {
                // On first use, drillDone starts one below the current crew level (at least 1), so
                // only the latest level earns a vote rather than every earlier one.
                r.drillDone = Mathf.Max(1, clv - 1);
                dirty = true;
            }

            // Only one vote is open at a time. With drillDone 3 and crew level 5, the vote is for
            // level 4, and level 5 waits until that vote is decided.
            if (r.drillFor == 0 && clv > r.drillDone)
            {
                var forLv = r.drillDone + 1;
                var pool = new List<string>();
                foreach (var d in Drills)
                {
                    if (!r.drills.Contains(d.Id)) pool.Add(d.Id);
                }

                // The seed comes from the level being voted on; level 4 gives 4*4111+7 = 16451.
                // Each drawn drill leaves the pool, so the up to three offers are distinct.
                var rng = RunInfo.RngFor(forLv * 4111 + 7);
                r.drillOffer.Clear();
                while (r.drillOffer.Count < 3 && pool.Count > 0)
                {
                    var i = rng.Next(pool.Count);
                    r.drillOffer.Add(pool[i]);
                    pool.RemoveAt(i);
                }

                // With every drill owned, the crew level is marked done and no vote opens.
                if (r.drillOffer.Count == 0) r.drillDone = clv;
                else
                {
                    r.drillFor = forLv;
                    DrillVotes.Clear();
                    Plugin.Log.LogInfo($"[research] crew drill vote (crew level {forLv}): {string.Join(", ", r.drillOffer)}.");
                }

                dirty = true;
            }
        }

        // A sponsor vote opens only while no sponsor is set, no offer is pending and the run is
        // neither recapped nor complete.
        if (Research.On && Research.Lobby("sponsors") && r.sponsor == "" && r.sponsorOffer.Count == 0 && !t.recapped && !t.complete)
        {
            var pool = new List<string>();
            foreach (var id in SponsorIds)
            {
                if (ContractBoard.Giver(id) != null) pool.Add(id);
            }

            var rng = RunInfo.RngFor(9173);
            while (r.sponsorOffer.Count < 3 && pool.Count > 0)
            {
                var i = rng.Next(pool.Count);
                r.sponsorOffer.Add(pool[i]);
                pool.RemoveAt(i);
            }

            if (r.sponsorOffer.Count > 0)
            {
                SponsorVotes.Clear();
                dirty = true;
                Plugin.Log.LogInfo($"[research] sponsor vote: {string.Join(", ", r.sponsorOffer)}.");
            }
        }

        // Dispatch keeps a running best streak for grading
        if (r.sponsor == "dispatch" && !r.sponsorPaid && t.streak > r.sponsorBest)
        {
            r.sponsorBest = t.streak;
            dirty = true;
        }

        if (dirty) RpgRuntime.Instance?.MarkRunDirty();
        HostSync(t, r, -1);
    }

    /// <summary>
    /// Signature of the last broadcast. Every real signature contains "|", so the first broadcast
    /// always goes out.
    /// </summary>
    private static string _sentSig = "\u0001";
    /// <summary>
    /// Builds the State from the save and the in-memory vote tables. An actor above 0 gets a direct
    /// copy regardless of the signature. Otherwise the state is broadcast only when the joined
    /// signature of all its fields differs from the last one sent.
    /// </summary>
    private static void HostSync(TeamRunSave t, CrewResearchSave r, int actor)
    {
        var s = new State
        {
            Drills = r.drills.ToArray(),
            DrillFor = r.drillFor,
            DrillOffer = r.drillFor != 0 ? r.drillOffer.ToArray() : Array.Empty<string>(),
            DrillVotes = DrillVotes.Count,
            Sponsor = r.sponsor,
            SponsorOffer = r.sponsor == "" ? r.sponsorOffer.ToArray() : Array.Empty<string>(),
            SponsorVotes = SponsorVotes.Count,
            DrillBy = RunShape.Pairs(DrillVotes), SponsorBy = RunShape.Pairs(SponsorVotes),
            Voters = Mathf.Max(1, Game.Players().Count),
            SponsorLine = SponsorLine(t, r)
        };
        if (actor > 0)
        {
            Net.SendCrewState(s, actor);
            return;
        }

        var sig = string.Join(",", s.Drills) + "|" + s.DrillFor + "|" + string.Join(",", s.DrillOffer) + "|" +
                  s.DrillVotes + "|" + s.Sponsor + "|" + string.Join(",", s.SponsorOffer) + "|" + s.SponsorVotes + "|" +
                  s.Voters + "|" + s.SponsorLine + "|" + string.Join(",", s.DrillBy) + "|" + string.Join(",", s.SponsorBy);
        if (sig == _sentSig) return;
        _sentSig = sig;
        Net.SendCrewState(s, -1);
    }

    /// <summary>
    /// Sends the current state to a single actor. Actor numbers of 0 or below are ignored.
    /// </summary>
    public static void HostSendTo(int actor)
    {
        var t = Team;
        if (t == null || !Game.IsMaster() || actor <= 0) return;
        HostSync(t, Res(t), actor);
    }

    /// <summary>
    /// A which of 0 is the drill vote, and any other value is the sponsor vote. Votes are refused
    /// inside a level, for a drill vote whose forId is no longer current, for an out-of-range
    /// option and once a sponsor is chosen. As soon as as many actors have voted as there are
    /// players, the vote is decided.
    /// </summary>
    public static void HostVote(int actor, int which, int forId, int option)
    {
        var t = Team;
        if (t == null || !Game.IsMaster() || Game.InLevel()) return;
        var r = Res(t);
        var players = Mathf.Max(1, Game.Players().Count);
        if (which == 0)
        {
            if (r.drillFor == 0 || forId != r.drillFor || option < 0 || option >= r.drillOffer.Count) return;
            DrillVotes[actor] = option;
            if (DrillVotes.Count >= players) DecideDrill(r);
        }
        else
        {
            if (r.sponsor != "" || option < 0 || option >= r.sponsorOffer.Count) return;
            SponsorVotes[actor] = option;
            if (SponsorVotes.Count >= players) DecideSponsor(t, r);
        }

        RpgRuntime.Instance?.MarkRunDirty();
        HostSync(t, r, -1);
    }

    /// <summary>
    /// Entering a level closes any open vote with whatever votes exist, so choices settle between
    /// levels. With no votes at all, every option ties and one is picked at random.
    /// </summary>
    public static void HostLevelStart()
    {
        var t = Team;
        if (t == null || !Game.IsMaster() || !Game.InLevel()) return;
        var r = Res(t);
        var dirty = false;
        if (r.drillFor != 0)
        {
            DecideDrill(r);
            dirty = true;
        }

        if (r.sponsor == "" && r.sponsorOffer.Count > 0)
        {
            DecideSponsor(t, r);
            dirty = true;
        }

        if (!dirty) return;
        RpgRuntime.Instance?.MarkRunDirty();
        HostSync(t, r, -1);
    }

    /// <summary>
    /// Tallies votes per option, ignoring out-of-range indexes, and returns the most voted. Ties,
    /// including the all-zero case, are broken by an unseeded System.Random; counts of [2,2,1] give
    /// option 0 or 1.
    /// </summary>
    private static int Pick(Dictionary<int, int> votes, int n)
    {
        var counts = new int[n];
        foreach (var v in votes.Values)
        {
            if (v >= 0 && v < n) counts[v]++;
        }

        var best = 0;
        for (var i = 1; i < n; i++)
        {
            if (counts[i] > counts[best]) best = i;
        }

        var tied = new List<int>();
        for (var i = 0; i < n; i++)
        {
            if (counts[i] == counts[best]) tied.Add(i);
        }

        return tied.Count != 1 ? tied[new System.Random().Next(tied.Count)] : best;
    }

    /// <summary>
    /// With nothing pending, it only clears drillFor. Otherwise it adds the winner once, marks that
    /// crew level done, clears the offer and the votes and posts a note.
    /// </summary>
    private static void DecideDrill(CrewResearchSave r)
    {
        if (r.drillFor == 0 || r.drillOffer.Count == 0)
        {
            r.drillFor = 0;
            return;
        }

        var pick = r.drillOffer[Pick(DrillVotes, r.drillOffer.Count)];
        if (!r.drills.Contains(pick)) r.drills.Add(pick);
        Plugin.Log.LogInfo($"[research] crew drill (crew level {r.drillFor}): {pick} ({DrillVotes.Count} vote(s)).");
        r.drillDone = r.drillFor;
        r.drillFor = 0;
        r.drillOffer.Clear();
        DrillVotes.Clear();
        RunShape.HostNote("crew|Crew drill: " + DrillName(pick) + " - " + DrillDef(pick)?.Desc);
    }

    /// <summary>
    /// Fixes the sponsor and records the baseline metric, the current streak and the levels
    /// cleared, so Progress and Grade count only what follows. The target uses the player count at
    /// this moment.
    /// </summary>
    private static void DecideSponsor(TeamRunSave t, CrewResearchSave r)
    {
        if (r.sponsor != "" || r.sponsorOffer.Count == 0) return;
        var pick = r.sponsorOffer[Pick(SponsorVotes, r.sponsorOffer.Count)];
        r.sponsor = pick;
        r.sponsorTarget = TargetFor(pick, Game.Players().Count);
        r.sponsorBase = Metric(t, pick);
        r.sponsorBest = t.streak;
        r.sponsorLevels = t.levelsCleared;
        r.sponsorOffer.Clear();
        SponsorVotes.Clear();
        Plugin.Log.LogInfo($"[research] sponsor: {pick} (target {r.sponsorTarget}, from {r.sponsorBase}).");
        RunShape.HostNote("crew|Sponsor: " + SponsorName(pick) + " - " + SponsorGoal(pick, r.sponsorTarget));
    }

    /// <summary>
    /// Settles the sponsor once, at the run's end; sponsorPaid is set before paying, so a second
    /// call does nothing. Grade 2 pays 150 Scrap and 60 Data, grade 1 pays 75 and 30, and grade 0
    /// only sends a notice. The Auditor's 1.5 multiplier turns a met goal into 225 Scrap and 90
    /// Data.
    /// </summary>
    public static void HostRunEnd(TeamRunSave t)
    {
        try
        {
            if (!Game.IsMaster() || !Research.On) return;
            var r = Res(t);
            if (r.sponsor == "" || r.sponsorPaid) return;
            r.sponsorPaid = true;
            var grade = Grade(t, r);
            var sponsor = SponsorName(r.sponsor);
            var m = SponsorMult(r.sponsor);
            var scrap = Mathf.RoundToInt((grade == 2 ? SponsorScrap : grade == 1 ? 75 : 0) * m);
            var data = (grade == 2 ? SponsorData : grade == 1 ? 30 : 0) * m;
            var line = grade == 2
                ? $"Sponsor {sponsor}: goal met! +{scrap} Scrap and Research Data"
                : grade == 1
                    ? $"Sponsor {sponsor}: half way there. +{scrap} Scrap and some Research Data"
                    : $"Sponsor {sponsor}: the goal wasn't reached. No payout";
            // Scrap is granted to each player separately, while the Data goes out through one
            // HostGrantAll call.
            foreach (var p in Game.Players())
            {
                if (p == null) continue;
                if (scrap > 0) Scrap.HostGrant(p, scrap, "Sponsor: " + sponsor);
                Net.SendNotice(p, Notice.Popup, 0, line);
            }

            if (data > 0) Research.HostGrantAll(data, "Sponsor: " + sponsor);
            Plugin.Log.LogInfo($"[research] sponsor {r.sponsor} paid at the run's end: grade {grade}, {scrap} Scrap, {data:0} base Data each ({Progress(t, r)}/{r.sponsorTarget}).");
            RpgRuntime.Instance?.MarkRunDirty();
            HostSync(t, r, -1);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[research] sponsor payout failed: " + e.Message);
        }
    }
}
