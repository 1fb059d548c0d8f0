/*
 * Tracks research for the local account and the lobby: it loads project definitions, checks
 * whether projects are unlocked, spends Data to start them, advances them as levels pass and pays
 * Data for contracts and host grants. Load must run first, because Def, Cost, Levels and Unlocked
 * all read File and ById. Each player's own progress lives in the account save through Mine. In
 * multiplayer, clients send their finished ids to the host; the host merges the lobby-scope ones,
 * caches the result and broadcasts a sorted csv that clients store in LobbySet. Every path that
 * changes what the host would send clears _hostSet and calls HostBroadcastLobby.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
// Science. Data only arrives while ResearchOn is on, and every reward checks
// Research.On first.
//
// Data is account currency, carried to every lobby.
//   5 to 15 per finished contract, on roughly one contract in four. Host grants
//   pay too. ResearchDataMult scales all awards (0.5 gentler, 2 generous),
//   and the DataMine path adds 20% on top.

internal static partial class Research
{
    // Research.File is the file on disk, verbatim - the points, the section
    // headings and their order live there, in research.json. ById is the same
    // list keyed by id.
    public static ResearchFile File = new ResearchFile();
    private static readonly Dictionary<string, ResearchDef> ById = new Dictionary<string, ResearchDef>();

    // What the host says is on for the whole lobby (clients), and what each
    // player has reported as done (host).
    public static HashSet<string> LobbySet = new HashSet<string>();
    private static readonly Dictionary<int, List<string>> Reported = new Dictionary<int, List<string>>();
    private static HashSet<string> _hostSet;
    private static float _hostSetAt = -9f;
    /// <summary>
    /// Holds the csv last broadcast to everyone. HostBroadcastLobby compares against it to skip
    /// repeats, and the starting value differs from an empty csv, so the first broadcast still goes
    /// out.
    /// </summary>
    private static string _sentLobby = "\u0001";

    public enum Status { Locked, Available, Active, Done, InDev }

    public static void Load()
    {
        // The embedded text is passed as the fallback for any override. A parse failure is logged
        // and leaves an empty file rather than throwing.
        var embedded = ClassDatabase.ReadEmbedded("research");
        try { File = Json.Deserialize<ResearchFile>(ClassDatabase.ReadWithOverride("research", embedded)) ?? new ResearchFile(); }
        catch (Exception e) { Plugin.Log.LogError("research data parse error: " + e.Message); File = new ResearchFile(); }
        File.projects ??= Array.Empty<ResearchDef>();
        File.branches ??= Array.Empty<ResearchBranchDef>();
        // If either table is missing or has fewer than five entries, it is replaced with defaults,
        // so indexing by tier 1 to 5 never goes out of range.
        if (File.costs == null || File.costs.Length < 5) File.costs = new[] { 80, 150, 250, 350, 600 };
        if (File.levels == null || File.levels.Length < 5) File.levels = new[] { 2, 2, 3, 4, 5 };
        ById.Clear();
        // Null entries and entries with an empty id are left out of ById. A later duplicate id
        // replaces the earlier one.
        foreach (var p in File.projects) if (p != null && p.id != "") { p.requires ??= Array.Empty<string>(); ById[p.id] = p; }
    }

    public static ResearchDef Def(string id) { return ById.TryGetValue(id, out var d) ? d : null; }
    public static int Cost(ResearchDef d)
    {
        // The tier is clamped to 1..5 and the scale is a clamped percentage. Example: tier 3 with
        // the default table gives 250, and at scale 50 this becomes 125.
        return Mathf.RoundToInt(File.costs[Mathf.Clamp(d.tier, 1, 5) - 1] *
            Mathf.Clamp(C.ResearchCostScale.Value, 10f, 500f) / 100f);
    }
    public static int Levels(ResearchDef d) { return File.levels[Mathf.Clamp(d.tier, 1, 5) - 1]; }
    public static string BranchName(string id)
    {
        foreach (var b in File.branches) if (b.id == id) return b.name;
        return id;
    }

    private static ModConfig C => Plugin.Cfg;
    public static bool On => C.ResearchOn.Value;

    // My research state lives in the account save.
    public static ResearchSave Mine
    {
        get
        {
            var a = Account.Data;
            a.research ??= new ResearchSave();
            a.research.done ??= new List<string>();
            a.research.active ??= new List<ResearchActive>();
            a.research.unseen ??= new List<string>();
            return a.research;
        }
    }

    public static bool Done(string id) { return Mine.done.Contains(id); }
    public static bool InProgress(string id) { return Mine.active.Exists(a => a.id == id); }

    /// <summary>
    /// Lab Network gives 3 slots whether or not Parallel Lab is done. Otherwise Parallel Lab gives
    /// 2, and with neither you get 1.
    /// </summary>
    public static int Slots => Done("lab_network") ? 3 : Done("parallel_lab") ? 2 : 1;

    // Personal effect: my own research, or one borrowed from the crew.
    public static bool Has(string id) { return On && (Done(id) || ResearchCrew.Borrowed(id)); }

    // Lobby-wide effect: clients use what the host sent, the host works it out.
    public static bool Lobby(string id)
    {
        if (!On) return false;
        // Only a non-master in a multiplayer game trusts the host's set. The host, and
        // single-player, compute the set locally.
        if (!Game.IsMaster() && Game.IsMultiplayer()) return LobbySet.Contains(id);
        return HostLobbySet().Contains(id);
    }

    // requires: each entry must hold. "*" means every other project in the
    // branch; "a|b" means any one of them.
    public static bool Unlocked(ResearchDef d, out string needs)
    {
        needs = "";
        foreach (var req in d.requires)
        {
            if (req == "*")
            {
                // Only the count matters here. The collected names are never shown, because the
                // message is the generic branch text.
                var missing = new List<string>();
                foreach (var p in File.projects)
                    if (p.branch == d.branch && p.id != d.id && !Done(p.id)) missing.Add(p.name);
                if (missing.Count > 0)
                {
                    needs = "Every other " + BranchName(d.branch) + " project";
                    return false;
                }
            }
            else
            {
                bool any = false;
                var names = new List<string>();
                foreach (var id in req.Split('|'))
                {
                    var r = Def(id);
                    // An alternative whose id has no definition is skipped. A requirement made
                    // only of unknown ids therefore never holds, and needs stays empty.
                    if (r == null) continue;
                    names.Add(r.name);
                    if (Done(id)) any = true;
                }
                if (!any)
                {
                    needs = string.Join(" or ", names);
                    return false;
                }
            }
        }
        return true;
    }

    public static Status StateOf(ResearchDef d)
    {
        // The checks run in this order, so a finished or running project reports Done or Active
        // even if it is unbuilt or its prerequisites changed.
        if (Done(d.id)) return Status.Done;
        if (InProgress(d.id)) return Status.Active;
        if (!d.built) return Status.InDev;
        if (!Unlocked(d, out _)) return Status.Locked;
        return Status.Available;
    }

    public static bool CanStart(ResearchDef d, out string why)
    {
        why = "";
        if (!On) { why = "Research is turned off in this lobby"; return false; }
        var st = StateOf(d);
        if (st == Status.Done) { why = "Done"; return false; }
        if (st == Status.Active) { why = "In progress"; return false; }
        if (st == Status.InDev) { why = "Coming in a later update"; return false; }
        if (!Unlocked(d, out var needs)) { why = "Requires " + needs; return false; }
        if (Mine.active.Count >= Slots)
        {
            why = Slots == 1 ? "Lab slot in use (Parallel Lab adds a second)" : string.Format("All {0} lab slots in use", Slots);
            return false;
        }
        // The small tolerance lets a float balance such as 249.9995 count as enough for a cost of
        // 250.
        if (Mine.data + 0.001f < Cost(d))
        {
            why = string.Format("Needs {0} Data (you have {1})", Cost(d), Mathf.FloorToInt(Mine.data));
            return false;
        }
        return true;
    }

    public static bool Start(ResearchDef d)
    {
        if (!CanStart(d, out _)) return false;
        var m = Mine;
        m.data -= Cost(d);
        m.active.Add(new ResearchActive { id = d.id, progress = 0, need = Levels(d) });
        Account.MarkDirty();
        // The save is written immediately because Data has already been deducted.
        Account.SaveNow();
        Plugin.Log.LogInfo(string.Format("[research] started {0} ({1} Data, {2} levels). {3:0} Data left.", d.name, Cost(d), Levels(d), m.data));
        SendMineToHost();
        return true;
    }

    // Cancelling refunds half the cost.
    public static void Cancel(string id)
    {
        var m = Mine;
        var act = m.active.Find(x => x.id == id);
        var d = Def(id);
        if (act == null || d == null) return;
        m.active.Remove(act);
        // The refund uses the current cost, so if the cost scale changed since the start, the
        // refund follows the new cost. Progress already made is lost.
        m.data += Cost(d) / 2f;
        Account.MarkDirty();
        Account.SaveNow();
        Plugin.Log.LogInfo(string.Format("[research] cancelled {0}: {1:0} Data back.", d.name, Cost(d) / 2f));
    }

    // Active projects advance by the levels passed since the last tick (at
    // most 3 at once); a new run or a lower level only resets the marker.
    public static void TickProgress()
    {
        if (!On) return;
        var m = Mine;
        var run = RunInfo.RunId;
        int level = RunInfo.LevelIndex;
        if (run == "") return;
        // A new run, or a level index that went backwards, only re-bases the marker, so no
        // progress is awarded across runs.
        if (m.lastRun != run || level < m.lastLevel)
        {
            m.lastRun = run;
            m.lastLevel = level;
            Account.MarkDirty();
            return;
        }
        if (level <= m.lastLevel) return;
        // Example: lastLevel 2 and level 7 give 5, which is clamped to 3, so a project needing 4
        // levels with progress 1 finishes.
        int step = Mathf.Clamp(level - m.lastLevel, 1, 3);
        m.lastLevel = level;
        // The loop runs backwards so that RemoveAt does not skip the next entry.
        for (int i = m.active.Count - 1; i >= 0; i--)
        {
            var a = m.active[i];
            a.progress += step;
            if (a.progress < a.need) continue;
            m.active.RemoveAt(i);
            if (!m.done.Contains(a.id)) m.done.Add(a.id);
            if (!m.unseen.Contains(a.id)) m.unseen.Add(a.id);
            var d = Def(a.id);
            Plugin.Log.LogInfo("[research] finished " + (d?.name ?? a.id) + ".");
            RpgRuntime.Instance?.OnResearchFinished(d);
        }
        // The save is written and reported to the host even when no project finished, because
        // lastLevel moved.
        Account.MarkDirty();
        Account.SaveNow();
        SendMineToHost();
    }

    public static void Receive(float amount, string reason)
    {
        if (!On || amount <= 0f) return;
        var m = Mine;
        // A single award is capped at 2000. earned keeps a running total that spending never
        // lowers. This path only marks the save dirty and does not write it.
        amount = Mathf.Clamp(amount, 0f, 2000f);
        m.data += amount;
        m.earned += amount;
        Account.MarkDirty();
        Plugin.Log.LogInfo(string.Format("[research] +{0:0} Data ({1}); {2:0} now.", amount, reason, m.data));
        RpgRuntime.Instance?.OnResearchData(amount, reason);
    }

    // Deterministic per contract and level: one in four pays.
    public static void OnContractDone(string contractId)
    {
        if (!On) return;
        int h = 0;
        // Contract id plus level index is hashed with multiply-by-31; int overflow wraps. The same
        // contract on the same level always gives the same result.
        foreach (char ch in contractId + RunInfo.LevelIndex.ToString()) h = h * 31 + ch;
        // The award pays only when the low two bits are zero, which is about one hash in four.
        if ((h & 3) != 0) return;
        // Bits 4 to 6 choose 0..7 half-steps of 1.5 above 5. Example: a value of 2 gives 8, which
        // at a multiplier of 1.2 rounds to 10.
        Receive(Mathf.Round((5f + ((h >> 4) & 7) * 1.5f) * DataMult()), "contract");
    }

    public static float DataMult()
    {
        // The config multiplier is clamped to 0..5, then the ascension factor applies, then ×1.2
        // if the run shape has data_mine. A zero multiplier stops all awards.
        return Mathf.Clamp(C.ResearchDataMult.Value, 0f, 5f) * Ascension.DataMult * (RunShape.Has("data_mine") ? 1.2f : 1f);
    }

    public static void HostGrantAll(float baseAmount, string reason)
    {
        if (!On || !Game.IsMaster()) return;
        // The amount is worked out once on the host and sent unchanged to each player, so clients
        // do not apply their own multiplier.
        float amount = Mathf.Round(baseAmount * DataMult());
        if (amount <= 0f) return;
        foreach (var p in Game.Players()) if (p != null) Net.SendResearchData(p, amount, reason);
        Plugin.Log.LogInfo(string.Format("[research] {0:0} Data to each of {1} player(s): {2}.", amount, Game.Players().Count, reason));
    }

    // Host: my own lobby-scope projects, plus everyone's when the rule allows.
    // Cached for two seconds.
    private static HashSet<string> HostLobbySet()
    {
        // The cache is reused for two seconds of unscaled time. Setting _hostSet to null forces a
        // rebuild on the next call.
        if (_hostSet != null && Time.unscaledTime - _hostSetAt < 2f) return _hostSet;
        _hostSetAt = Time.unscaledTime;
        var set = new HashSet<string>();
        foreach (var id in Mine.done) if (Def(id)?.scope == "lobby") set.Add(id);
        // Reports from other players count only under the Anyone rule. Either way, only projects
        // whose scope is lobby are included.
        if (C.ResearchLobby.Value == ResearchLobbyRule.Anyone)
            foreach (var kv in Reported)
                foreach (var id in kv.Value) if (Def(id)?.scope == "lobby") set.Add(id);
        _hostSet = set;
        return set;
    }

    public static void SendMineToHost()
    {
        // The host and single-player have no one to report to, so they refresh their own cache and
        // rebroadcast instead.
        if (Game.IsMaster() || !Game.IsMultiplayer())
        {
            _hostSet = null;
            HostBroadcastLobby();
            return;
        }
        Net.SendResearchMine(string.Join(",", Mine.done));
    }

    public static void HostOnReported(int actor, string csv)
    {
        var list = new List<string>();
        foreach (var id in csv.Split(','))
            if (id != "" && Def(id) != null && list.Count < 64) list.Add(id);
        Reported[actor] = list;
        _hostSet = null;
        HostBroadcastLobby();
    }

    // actor < 0 broadcasts to everyone, and only when the set changed.
    public static void HostBroadcastLobby(int actor = -1)
    {
        if (!Game.IsMaster()) return;
        var ids = new List<string>(HostLobbySet());
        // Sorting in ordinal order makes an equal set always produce the same csv, which the
        // change check below relies on.
        ids.Sort(StringComparer.Ordinal);
        var csv = string.Join(",", ids);
        if (actor < 0 && csv == _sentLobby) return;
        // A send to one actor goes out even if nothing changed, and it does not update the
        // last-broadcast marker.
        if (actor < 0) _sentLobby = csv;
        Net.SendResearchLobby(csv, actor);
    }

    public static void ApplyLobby(string csv)
    {
        var set = new HashSet<string>();
        // The received set replaces the old one completely, and empty ids are ignored. Ids are not
        // checked against definitions here.
        foreach (var id in csv.Split(',')) if (id != "") set.Add(id);
        LobbySet = set;
    }

    public static IEnumerable<KeyValuePair<int, List<string>>> AllReported => Reported;

    public static void OnPlayerLeft(int actor)
    {
        // An actor who never reported leaves the lobby set unchanged, so nothing is rebroadcast.
        if (!Reported.Remove(actor)) return;
        _hostSet = null;
        HostBroadcastLobby();
    }
}

// Own save section: everything crew research produces.
[Serializable]
public class CrewResearchSave
{
    /// <summary>
    /// The lists and the sponsor string start non-null, so a freshly constructed section has no
    /// null collections.
    /// </summary>
    public List<string> drills = new List<string>();
    public int drillFor;
    public int drillDone;
    public List<string> drillOffer = new List<string>();
    public string sponsor = "";
    public int sponsorBase;
    public int sponsorTarget;
    public int sponsorBest;
    public int sponsorLevels;
    public bool sponsorPaid;
    public List<string> sponsorOffer = new List<string>();
}
}
