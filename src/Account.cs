/*
 * Loads the unlock rules, alternate passives and prestige trees from JSON data, then restores the
 * account file, falling back to its backup and then to defaults. Because the passives and trees
 * are checked against Plugin.Db, the class database must already be loaded when Load runs.
 * Counter, record and class updates only set a dirty flag, and Tick turns that flag into a
 * throttled save. Count, Max and OnClassXp re-run CheckUnlocks, which grants every rule whose
 * measured value has reached its target. Summary and OnPeer swap a pipe-separated string between
 * players, and the stored peers feed Decorate and the host's prestige check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Per-class account record, created on first lookup by ClassRec and found by its id.
    /// </summary>
    [Serializable]
    public class AccountClass
    {
        /// <summary>
        /// Summed in OnClassXp after scaling by Difficulty.Payout(false), and capped just below
        /// int.MaxValue.
        /// </summary>
        public int masteryXp;
        public int bestLevel;
        public bool alt;
        public string id = "";
        /// <summary>
        /// Stays empty until a reported level reaches MasteryLevel, then holds the local date. Any
        /// non-empty value counts as mastered.
        /// </summary>
        public string masteredAt = "";
    }

    /// <summary>
    /// An earned unlock: id matches an UnlockDef id and at is the local date it was granted.
    /// </summary>
    [Serializable]
    public class AccountUnlock
    {
        public string id = "";
        public string at = "";
    }

    /// Persisted once per account so it never resets between lobbies or restarts.
    [Serializable]
    public class AccountFile
    {
        public int version = 1;
        public List<AccountClass> classes = new List<AccountClass>();
        public List<AccountUnlock> unlocks = new List<AccountUnlock>();
        /// <summary>
        /// NodeRank is used as a plain id/value pair here. rank holds the counter's value, and a
        /// missing id reads as 0.
        /// </summary>
        public List<NodeRank> counters = new List<NodeRank>();
        /// <summary>
        /// For the local player, Decorate shows this only when the title unlock that defines it is
        /// owned.
        /// </summary>
        public string title = "";
        public bool goldFrame = true;
        /// <summary>
        /// Sent to peers as "1" only when the flare_callout unlock is also owned.
        /// </summary>
        public bool flareCallout = true;
        /// Perks whose log entry has been seen.
        public List<string> seenPerks = new List<string>();
        /// Personal bests, keyed by what they measure.
        public List<NodeRank> records = new List<NodeRank>();
        /// Run history, newest first, capped.
        public List<RunHistoryEntry> history = new List<RunHistoryEntry>();
        /// Last recap shown, once, on the menu screen.
        public string lastRecap = "";
        /// Boons already discovered, empowered or not.
        public List<string> seenBoons = new List<string>();
        /// Research Lab state for this account.
        public ResearchSave research = new ResearchSave();
        /// Ascension (account-wide, not per class).
        public AscensionSave ascension = new AscensionSave();
        public bool altColours;
        /// Unique ids ever acquired.
        public List<string> uniquesFound = new List<string>();
    }

    /// One finished run, as a row on the Account page.
    [Serializable]
    public class RunHistoryEntry
    {
        public string endedUtc = "";   // "yyyy-MM-dd HH:mm"
        public int levels;
        public int chapter;
        public int bestStreak;
        public int bosses;
        public float scrap;
        public bool lost;
        public bool won;
        public string difficulty = "";
        public string classes = "";    // e.g. "Scavenger/Paladin"
    }

    [Serializable]
    public class UnlockDef
    {
        public string id = "";
        public string name = "";        // what the player sees
        public string kind = "";        // starter | class | title
        public string title = "";       // for kind=title: the label next to your name
        public string gives = "";       // optional one-line reward description
        public string how = "";         // human description, shown until earned
        /// <summary>
        /// Read through Value: "mastered" and "ascension" are special cases, and any other string
        /// is looked up as a counter.
        /// </summary>
        public string counter = "";     // mastered | ascension, or any run/account counter id
        /// <summary>
        /// CheckUnlocks grants the rule once Value(counter) is at least this number.
        /// </summary>
        public int target = 1;
    }

    /// <summary>Data-only unlock rules. An external file REPLACES these; no code change is needed.</summary>
    [Serializable]
    public class ProgressionFile
    {
        public int version = 1;
        /// <summary>
        /// On Load, null entries and entries with an empty id are dropped.
        /// </summary>
        public UnlockDef[] unlocks = Array.Empty<UnlockDef>();
    }

    [Serializable]
    public class AltPassiveDef
    {
        /// <summary>
        /// Alts whose class is unknown to Plugin.Db are skipped. A later alt for the same class
        /// replaces an earlier one.
        /// </summary>
        public string @class = "";       // class id this belongs to
        public string replaces = "";     // which passive line swaps out
        public string name = "";
        public string desc = "";
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    [Serializable]
    public class AltFile
    {
        public int version = 1;
        public AltPassiveDef[] alts = Array.Empty<AltPassiveDef>();
    }

    [Serializable]
    public class PrestigeTree
    {
        /// <summary>
        /// A tree is used only if this class exists and has exactly three branches. It is then
        /// appended as a fourth branch.
        /// </summary>
        public string @class = "";
        public string name = "";
        public string desc = "";
        /// <summary>
        /// On load these are sorted by tier, and a maxRank below 1 is raised to 1.
        /// </summary>
        public NodeDef[] nodes = Array.Empty<NodeDef>();
    }

    [Serializable]
    public class PrestigeFile
    {
        public int version = 1;
        public PrestigeTree[] trees = Array.Empty<PrestigeTree>();
    }

    /// <summary>
    /// Meta-progression: counters that never reset, unlocks earned from them, and cross-run titles.
    /// </summary>
    internal static class Account
    {
        /// <summary>
        /// Reaching this level stamps masteredAt, so level 30 or higher masters the class.
        /// </summary>
        public const int MasteryLevel = 30;   // level at which a class counts as mastered

        /// <summary>
        /// Replaced as a whole by Load, and read directly by every accessor below.
        /// </summary>
        public static AccountFile Data = new AccountFile();
        /// <summary>
        /// Rebuilt by each Load from the progression data, in file order.
        /// </summary>
        public static readonly List<UnlockDef> Unlocks = new List<UnlockDef>();
        /// <summary>
        /// One alternate passive per class id.
        /// </summary>
        private static readonly Dictionary<string, AltPassiveDef> Alts = new Dictionary<string, AltPassiveDef>();
        /// <summary>
        /// Keyed by actor number. OnPeer fills it and Forget removes entries.
        /// </summary>
        private static readonly Dictionary<int, Peer> Peers = new Dictionary<int, Peer>();

        private static string PathFile => Path.Combine(ClassDatabase.Folder, "account.json");

        /// <summary>
        /// Each data file sits in its own try block, so a parse error in one only logs and leaves
        /// the other two loading.
        /// </summary>
        public static void Load()
        {
            Unlocks.Clear(); Alts.Clear();
            try
            {
                // The embedded copy is read and passed along with the "progression" override
                // lookup.
                var f = Json.Deserialize<ProgressionFile>(ClassDatabase.ReadWithOverride("progression", ClassDatabase.ReadEmbedded("progression")));
                foreach (var u in f?.unlocks ?? Array.Empty<UnlockDef>()) if (u != null && u.id != "") Unlocks.Add(u);
            }
            catch (Exception ex) { Plugin.Log.LogError($"progression data parse error: {ex.Message}"); }
            try
            {
                var f = Json.Deserialize<AltFile>(ClassDatabase.ReadWithOverride("altpassives", ClassDatabase.ReadEmbedded("altpassives")));
                foreach (var a in f?.alts ?? Array.Empty<AltPassiveDef>())
                {
                    // Skipped instead of stored, so AltDef returns null for classes the database
                    // doesn't know.
                    if (a == null || a.@class == "" || Plugin.Db.Get(a.@class) == null) continue;
                    a.effects ??= Array.Empty<EffectDef>();
                    ClassDatabase.ResolveAll(a.@class, a.effects);
                    Alts[a.@class] = a;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"alternate passives parse error: {ex.Message}"); }
            try
            {
                var f = Json.Deserialize<PrestigeFile>(ClassDatabase.ReadWithOverride("prestige", ClassDatabase.ReadEmbedded("prestige")));
                foreach (var t in f?.trees ?? Array.Empty<PrestigeTree>())
                {
                    var cls = t == null ? null : Plugin.Db.Get(t.@class);
                    // Trees with no nodes, or for classes without exactly three branches, are
                    // ignored.
                    if (cls == null || cls.branches.Length != 3 || t.nodes == null || t.nodes.Length == 0) continue;
                    foreach (var n in t.nodes)
                    {
                        // Null strings and arrays are normalised so that the tab and ResolveAll
                        // never see null.
                        n.desc ??= ""; n.requires ??= ""; if (n.maxRank < 1) n.maxRank = 1;
                        ClassDatabase.ResolveAll(cls.id, n.effects ??= Array.Empty<EffectDef>());
                    }
                    // Let nodes be authored in any order; the tab lays them out by tier anyway.
                    Array.Sort(t.nodes, (x, y) => x.tier.CompareTo(y.tier));
                    // The prestige tree becomes the last entry in cls.branches, which is a new
                    // array.
                    var branches = new List<BranchDef>(cls.branches)
                        { new BranchDef { name = t.name, desc = t.desc, nodes = t.nodes } };
                    cls.branches = branches.ToArray();
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"prestige data parse error: {ex.Message}"); }
            // ReadFile returns null when a file is missing or unreadable. The chain then tries the
            // .bak that SaveNow keeps, and finally a blank account.
            Data = ReadFile(PathFile) ?? ReadFile(PathFile + ".bak") ?? new AccountFile();
            // After these, every list and sub-object is non-null, so the rest of the class
            // iterates without null checks.
            Data.classes ??= new List<AccountClass>();
            Data.unlocks ??= new List<AccountUnlock>();
            Data.counters ??= new List<NodeRank>();
            Data.seenPerks ??= new List<string>();
            Data.records ??= new List<NodeRank>();
            Data.history ??= new List<RunHistoryEntry>();
            Data.lastRecap ??= "";
            Data.seenBoons ??= new List<string>();
            Data.research ??= new ResearchSave();
            Data.ascension ??= new AscensionSave();
            // Runs after the null-filling, so migration sees complete collections.
            ClassMigration.MigrateAccount(Data);
            Plugin.Log.LogInfo($"[account] {Data.classes.FindAll(c => c.masteredAt != "").Count} mastered classes, {Data.unlocks.Count} unlocks.");
        }

        private static AccountFile ReadFile(string path)
        {
            // Any read or parse failure is logged as a warning and turned into null, so Load can
            // fall back.
            try { return File.Exists(path) ? Json.Deserialize<AccountFile>(File.ReadAllText(path)) : null; }
            catch (Exception ex) { Plugin.Log.LogWarning($"[account] {Path.GetFileName(path)} unreadable ({ex.Message})."); return null; }
        }

        /// <summary>
        /// Clears the dirty flag first and sets it again in the catch, so Tick retries after a
        /// failed write.
        /// </summary>
        public static void SaveNow()
        {
            _dirty = false;
            try
            {
                Directory.CreateDirectory(ClassDatabase.Folder);
                var tmp = PathFile + ".tmp";
                File.WriteAllText(tmp, Json.Serialize(Data, true));
                // The current file is copied to .bak before it is deleted. Between the delete and
                // the move, .bak holds the last good state, which is Load's fallback.
                if (File.Exists(PathFile)) { File.Copy(PathFile, PathFile + ".bak", true); File.Delete(PathFile); }
                File.Move(tmp, PathFile);
            }
            catch (Exception ex) { _dirty = true; Plugin.Log.LogWarning($"[account] couldn't save: {ex.Message}"); }
        }

        /// <summary>Cheap to call many times: writes at most every 10 s while dirty.</summary>
        public static void MarkDirty() => _dirty = true;

        /// <summary>Marks log entries as seen; survives restarts.</summary>
        public static void SeePerks(IEnumerable<string> ids)
        {
            // Null, empty and already-seen ids are ignored, and only a real addition marks the
            // data dirty.
            foreach (var id in ids)
                if (!string.IsNullOrEmpty(id) && !Data.seenPerks.Contains(id)) { Data.seenPerks.Add(id); _dirty = true; }
        }
        public static bool SeenPerk(string id) => Data.seenPerks.Contains(id);

        /// <summary>
        /// Returns unless the data is dirty and the throttle time has passed. _nextSave starts at
        /// 0, so the first dirty tick saves at once.
        /// </summary>
        public static void Tick()
        {
            if (!_dirty || Time.unscaledTime < _nextSave) return;
            // Saving is held back while a level is loading.
            if (Game.InLevel() && Game.IsLoading()) return;
            // The next slot is set before saving, so a failed save waits another 10 s before
            // retrying.
            _nextSave = Time.unscaledTime + 10f;
            SaveNow();
        }
        private static bool _dirty;
        private static float _nextSave;

        public static bool Enabled => Plugin.Cfg.AccountProgress.Value;

        // ---- counters ----------------------------------------------------

        public static int Counter(string id)
        {
            // Linear scan over the counters; an unknown id gives 0.
            foreach (var c in Data.counters) if (c.id == id) return c.rank;
            return 0;
        }
        private static void SetCounter(string id, int v)
        {
            // Updates the value in place if the id exists, otherwise appends a new entry.
            foreach (var c in Data.counters) if (c.id == id) { c.rank = v; return; }
            Data.counters.Add(new NodeRank { id = id, rank = v });
        }

        // ---- records -----------------------------------------------------

        /// <summary>Keep the max for a key; true if it's a new best.</summary>
        public static bool Record(string key, int value)
        {
            Data.records ??= new List<NodeRank>();   // accounts written before this field existed
            // Example: a stored 5 with value 5 returns false and changes nothing, while value 7
            // stores 7 and returns true.
            foreach (var r in Data.records) if (r.id == key)
                { if (value <= r.rank) return false; r.rank = value; MarkDirty(); return true; }
            // A first entry is always stored, but it reports a new best only when the value is
            // positive.
            Data.records.Add(new NodeRank { id = key, rank = value }); MarkDirty(); return value > 0;
        }
        public static int RecordOf(string key)
        {
            if (Data.records != null) foreach (var r in Data.records) if (r.id == key) return r.rank;
            return 0;
        }

        public static void SeeBoon(string id)
        {
            Data.seenBoons ??= new List<string>();
            // Empty ids and duplicates are ignored.
            if (id == "" || Data.seenBoons.Contains(id)) return;
            Data.seenBoons.Add(id); MarkDirty();
        }
        public static bool SawBoon(string id) => Data.seenBoons != null && Data.seenBoons.Contains(id);

        /// <summary>Newest first, capped at 20.</summary>
        public static void AddHistory(RunHistoryEntry e)
        {
            Data.history ??= new List<RunHistoryEntry>();
            // Inserted at the front, then trimmed. With 21 entries, only index 20 (the oldest) is
            // removed.
            Data.history.Insert(0, e);
            if (Data.history.Count > 20) Data.history.RemoveRange(20, Data.history.Count - 20);
            MarkDirty();
        }

        public static void Count(string id, int n = 1)
        {
            if (!Enabled || n <= 0) return;
            // Saturates instead of overflowing. With n = 5 and a counter at int.MaxValue − 2, Min
            // gives int.MaxValue − 5, and adding 5 gives exactly int.MaxValue.
            SetCounter(id, Mathf.Min(int.MaxValue - n, Counter(id)) + n);
            MarkDirty();
            CheckUnlocks();
        }
        /// <summary>Keep the highest value seen (e.g. deepest level reached).</summary>
        public static void Max(string id, int v)
        {
            // Only raises the value. An equal or lower v, or a disabled account, changes nothing
            // and doesn't check unlocks.
            if (!Enabled || v <= Counter(id)) return;
            SetCounter(id, v);
            MarkDirty();
            CheckUnlocks();
        }

        /// <summary>The number a progression rule is measured against.</summary>
        public static int Value(string counter)
        {
            // Resolves an UnlockDef counter string to the number compared with its target.
            switch (counter)
            {
                case "mastered":  return MasteredCount;
                case "ascension": return Ascension.HighestWon;
                default:          return Counter(counter);
            }
        }

        // ---- unlocks -----------------------------------------------------

        public static bool Has(string unlockId)
        {
            // Checks earned unlocks in Data, not the rule list.
            foreach (var u in Data.unlocks) if (u.id == unlockId) return true;
            return false;
        }
        public static string EarnedAt(string unlockId)
        {
            foreach (var u in Data.unlocks) if (u.id == unlockId) return u.at;
            return "";
        }
        private static void CheckUnlocks()
        {
            // Scans every rule on each call. The Has check makes each unlock grant, and notify the
            // runtime, only once.
            foreach (var u in Unlocks)
            {
                if (Has(u.id) || Value(u.counter) < u.target) continue;
                // Stamped with the local date, not UTC.
                Data.unlocks.Add(new AccountUnlock { id = u.id, at = DateTime.Now.ToString("yyyy-MM-dd") });
                MarkDirty();
                RpgRuntime.Instance?.OnUnlockEarned(u);
            }
        }

        /// <summary>Is a starting unlock actually in effect? Two independent switches, both default on.</summary>
        public static bool Active(string unlockId) => Enabled && Plugin.Cfg.StartingUnlocks.Value && Has(unlockId);

        // ---- classes -----------------------------------------------------

        public static AccountClass ClassRec(string id)
        {
            // Looking up an unknown id adds an empty record without marking the data dirty.
            var c = Data.classes.Find(x => x.id == id);
            if (c == null) { c = new AccountClass { id = id }; Data.classes.Add(c); }
            return c;
        }
        public static bool Mastered(string id) => Data.classes.Exists(x => x.id == id && x.masteredAt != "");
        public static int MasteredCount => Data.classes.FindAll(x => x.masteredAt != "").Count;

        public static void OnClassXp(string cls, int xp, int level)
        {
            // Ignored when account progress is off or the class id is empty.
            if (!Enabled || cls == "") return;
            var r = ClassRec(cls);
            // Clamped in float, below int.MaxValue, so the cast back to int stays in range.
            r.masteryXp = (int)Mathf.Min(2147483000f, r.masteryXp + xp * Difficulty.Payout(false));
            if (level > r.bestLevel) r.bestLevel = level;
            // Max may already grant unlocks here. The later CheckUnlocks is still needed so that
            // rules on "mastered" see the new mastery.
            Max("maxlevel", level);
            if (r.masteredAt == "" && level >= MasteryLevel)
            {
                r.masteredAt = DateTime.Now.ToString("yyyy-MM-dd");
                RpgRuntime.Instance?.OnMastered(cls);
                CheckUnlocks();
                RpgRuntime.Instance?.SendAccountSummarySoon();
            }
            MarkDirty();
        }

        // ---- alternate passives & prestige trees -------------------------

        public static AltPassiveDef AltDef(string cls) => Alts.TryGetValue(cls, out var a) ? a : null;
        /// <summary>
        /// True only with a run, the option on, the class mastered, an alt defined for it, and the
        /// class chosen for alternates in this run.
        /// </summary>
        public static bool AltInRun(RunSave run, string cls)
            => run != null && Plugin.Cfg.AlternatePassives.Value && Mastered(cls) && AltDef(cls) != null && run.altClasses.Contains(cls);
        public static bool PrestigeUsable(string cls) => Plugin.Cfg.PrestigeTrees.Value && Mastered(cls);

        // ---- cross-run titles & sharing ----------------------------------

        /// Wire format: "title|id,id,id|flare|ascension". Ids only, nothing else leaves the machine.
        public static string Summary()
        {
            // Example: title "T" with classes a and b mastered, flare off and no ascension won
            // gives "T|a,b,|0|-1". The trailing comma yields an empty id, which OnPeer skips.
            var sb = new StringBuilder();
            // Pipes are stripped from the title so it can't shift the later fields.
            sb.Append((Data.title ?? "").Replace("|", "")).Append('|');
            foreach (var c in Data.classes) if (c.masteredAt != "") sb.Append(c.id).Append(',');
            // Flare only travels when it is unlocked and switched on.
            sb.Append('|').Append(Has("flare_callout") && Data.flareCallout ? "1" : "0");
            sb.Append('|').Append(Ascension.HighestWon);   // -1 if never won
            return sb.ToString();
        }
        public static void OnPeer(int actor, string s)
        {
            // Null strings and strings over 2000 characters are dropped, and any earlier entry for
            // the actor is kept.
            if (s == null || s.Length > 2000) return;
            var p = s.Split('|');
            // The title is cut to 24 characters. Missing fields keep the Peer defaults: empty
            // title, no flare, -1 ascension.
            var peer = new Peer { Title = p.Length > 0 ? (p[0].Length > 24 ? p[0].Substring(0, 24) : p[0]) : "", Flare = p.Length > 2 && p[2] == "1" };
            if (p.Length > 1)
                foreach (var id in p[1].Split(','))
                    if (id != "" && Plugin.Db.Get(id) != null) peer.Mastered.Add(id);
            // An unparseable value leaves -1, and a parsed one is clamped to the range −1 to
            // Ascension.Max.
            if (p.Length > 3 && int.TryParse(p[3], out var a)) peer.HighestAscensionWon = Mathf.Clamp(a, -1, Ascension.Max);
            Peers[actor] = peer;
        }
        public static Peer PeerOf(int actor) => Peers.TryGetValue(actor, out var p) ? p : null;
        public static void Forget(int actor) => Peers.Remove(actor);

        /// <summary>Host-side: would this actor's prestige node be accepted?</summary>
        public static bool HostAllowsPrestige(int actor, string cls)
        {
            // Because && binds tighter than ||, the local actor or single-player checks this
            // account's own mastery. Any other actor relies on the mastery list they reported, and
            // an unknown peer is refused.
            if (!Plugin.Cfg.PrestigeTrees.Value) return false;
            var me = Game.LocalPlayer();
            if (me != null && Game.ActorNumber(me) == actor || !Game.IsMultiplayer()) return Mastered(cls);
            return Peers.TryGetValue(actor, out var p) && p.Mastered.Contains(cls);
        }

        /// Display name with ascension prefix, mastery mark and equipped title.
        public static string Decorate(int actor, string name)
        {
            // Example: ascension 3, at least one mastered class and title X gives "A3 ★Name [X]".
            // An ascension of 0 or -1 adds no prefix.
            var me = Game.LocalPlayer();
            bool mine = me != null && Game.ActorNumber(me) == actor;
            // Peers' titles are shown as they sent them. The local title needs its unlock owned.
            string title = mine ? (Has(TitleUnlock(Data.title)) ? Data.title : "") : (PeerOf(actor)?.Title ?? "");
            int mastered = mine ? MasteredCount : (PeerOf(actor)?.Mastered.Count ?? 0);
            int asc = mine ? Ascension.HighestWon : (PeerOf(actor)?.HighestAscensionWon ?? -1);
            // Highest ascension won, plain text ("A3"). Display only.
            return (asc >= 1 ? $"A{asc} " : "") + (mastered > 0 ? "★" : "") + name + (title != "" ? $" [{title}]" : "");
        }
        private static string TitleUnlock(string title)
        {
            // Returns "" when no title rule has this label.
            foreach (var u in Unlocks) if (u.kind == "title" && u.title == title) return u.id;
            return "";
        }

        // ---- titles ------------------------------------------------------

        public static List<string> EarnedTitles()
        {
            // Labels of owned title unlocks, in rule order.
            var r = new List<string>();
            foreach (var u in Unlocks) if (u.kind == "title" && Has(u.id)) r.Add(u.title);
            return r;
        }
        public sealed class Peer
        {
            /// <summary>
            /// Holds only ids that Plugin.Db knew when OnPeer parsed them.
            /// </summary>
            public readonly HashSet<string> Mastered = new HashSet<string>();
            public string Title = "";
            public bool Flare;
            public int HighestAscensionWon = -1;   // highest ascension they've won; -1 if never. Display only.
        }
    }
}
