using System;
using System.Collections.Generic;

namespace RepoRPG
{
    /// <summary>
    /// Applies a batch of talent rank changes against a simulated copy of the class, so only
    /// ranks the host can accept are ever stored: ranks are learned in tree order while they
    /// are affordable and allowed, and a batch holding any rank that can't be learned is
    /// refused with the reason.
    /// </summary>
    internal static class TalentAlloc
    {
        /// <summary>The actor whose batch is being handled - the prestige tree check is keyed
        /// on the player.</summary>
        public static int HostActor;
        public static ClassProgress Clone(ClassProgress p)
        {
            ClassProgress copy = new ClassProgress();
            copy.classId = p.classId; copy.level = p.level; copy.xp = p.xp; copy.bonusPoints = p.bonusPoints;
            foreach (NodeRank r in p.ranks) copy.ranks.Add(new NodeRank { id = r.id, rank = r.rank });
            return copy;
        }

        /// <summary>Pending changes that can actually be applied in sequence - only
        /// learnable ranks that are affordable and level-allowed at the time. Whatever is
        /// left over sets the error to the first reason it can't be learned.</summary>
        public static Dictionary<string, int> Simulate(ClassDef c, ClassProgress confirmed,
            Dictionary<string, int> pending, out ClassProgress sim, out string error)
        {
            sim = Clone(confirmed);
            Dictionary<string, int> want = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kv in pending) if (kv.Value > 0) want[kv.Key] = kv.Value;
            Dictionary<string, int> applied = new Dictionary<string, int>();
            error = "";
            bool progress = true;
            while (progress && want.Count > 0)
            {
                progress = false;
                foreach (BranchDef br in c.branches)
                    foreach (NodeDef n in br.nodes)
                        if (want.TryGetValue(n.id, out int left) && ClassDatabase.RankUpBlock(c, br, n, sim) == ClassDatabase.RankBlock.None)
                        {
                            sim.SetRank(n.id, sim.RankOf(n.id) + 1);
                            applied[n.id] = (applied.TryGetValue(n.id, out int a) ? a : 0) + 1;
                            if (left <= 1) want.Remove(n.id); else want[n.id] = left - 1;
                            progress = true;
                        }
            }
            foreach (KeyValuePair<string, int> kv in want)
            {
                (BranchDef br, NodeDef n) = Find(c, kv.Key);
                if (n == null || br == null) { error = "unknown talent"; break; }
                error = ClassDatabase.RankUpBlock(c, br, n, sim) switch
                {
                    ClassDatabase.RankBlock.Maxed => n.name + " is already maxed",
                    ClassDatabase.RankBlock.NoPoints => "not enough skill points",
                    ClassDatabase.RankBlock.LevelTooLow => n.name + " unlocks at level " + ClassDatabase.UnlockLevel(n),
                    ClassDatabase.RankBlock.NeedsPrevious => n.name + " needs " + ClassDatabase.RequiredNode(c, br, n)?.name,
                    _ => n.name + " can't be learned",
                };
                break;
            }
            return applied;
        }
        public static (BranchDef branch, NodeDef node) Find(ClassDef c, string id)
        {
            foreach (BranchDef br in c.branches) foreach (NodeDef n in br.nodes) if (n.id == id) return (br, n);
            return (null, null);
        }

        /// <summary>Host: apply a batch of rank changes for one player's class. Validated against
        /// a simulation (selected class, prestige access, level gates, point budget) before
        /// anything is written to the player's progress.</summary>
        public static string HostHandle(RunSave run, string payload, out string result)
        {
            result = "";
            int bar = payload.IndexOf('|');
            if (bar <= 0) return "invalid request";
            string classId = payload.Substring(0, bar);
            ClassDef c = Plugin.Db.Get(classId);
            if (c == null) return "unknown class";
            if (run.selectedClass != classId) return "you aren't playing " + c.name;
            ClassProgress progress = run.classes.Find(x => x.classId == classId);
            if (progress == null) return "no progress for that class yet";
            Dictionary<string, int> want = AttributeAlloc.Decode(payload.Substring(bar + 1));
            if (want == null || want.Count == 0) return "invalid request";
            // Prestige points only spend on the prestige tree when the player has it unlocked.
            // Checked per node being raised, before anything is simulated or applied.
            if (c.branches.Length > 3)
                foreach (string nid in want.Keys)
                    if (Array.IndexOf(c.branches[3].nodes, Find(c, nid).node) >= 0
                        && !Account.HostAllowsPrestige(HostActor, classId))
                        return "that prestige tree isn't unlocked";
            string error;
            Dictionary<string, int> applied = Simulate(c, progress, want, out ClassProgress sim, out error);
            if (error != "") return error;
            Dictionary<string, int> ranks = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> kv in applied)
            {
                progress.SetRank(kv.Key, sim.RankOf(kv.Key));
                ranks[kv.Key] = sim.RankOf(kv.Key);
            }
            result = classId + "|" + AttributeAlloc.Encode(ranks);
            return "";
        }
    }

    /// <summary>
    /// Applies perk picks from the choice sets on offer. The host is authoritative: only
    /// perks in sets it recorded get through, each kept at most once, and any sets not
    /// picked from are left on offer for later.
    /// </summary>
    internal static class PerkAlloc
    {
        /// <summary>Every set still on offer, primary first then the queued ones in order.</summary>
        public static List<List<string>> Sets(RunSave run)
        {
            List<List<string>> all = new List<List<string>> { new List<string>(run.perkChoices) };
            foreach (string s in run.perkChoiceSets)
                all.Add(new List<string>(s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));
            return all;
        }
        public static void WriteSets(RunSave run, List<List<string>> sets)
        {
            run.perkChoices = sets.Count > 0 ? new List<string>(sets[0]) : new List<string>();
            run.perkChoiceSets = new List<string>();
            for (int i = 1; i < sets.Count; i++) run.perkChoiceSets.Add(string.Join(",", sets[i]));
        }

        /// <summary>"index:perk;index:perk" - which offering each kept perk came from, so that
        /// set can be cleared out when the pick is applied.</summary>
        public static string Encode(Dictionary<int, string> picks)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (KeyValuePair<int, string> kv in picks)
            {
                if (b.Length > 0) b.Append(';');
                b.Append(kv.Key).Append(':').Append(kv.Value);
            }
            return b.ToString();
        }
        public static Dictionary<int, string> Decode(string s)
        {
            Dictionary<int, string> picks = new Dictionary<int, string>();
            if (string.IsNullOrEmpty(s)) return picks;
            string[] parts = s.Split(';');
            if (parts.Length > 20) return null;
            foreach (string part in parts)
            {
                int colon = part.IndexOf(':');
                if (colon <= 0 || !int.TryParse(part.Substring(0, colon), out int idx) || picks.ContainsKey(idx)) return null;
                picks[idx] = part.Substring(colon + 1);
            }
            return picks;
        }
        /// <summary>What has to hold before any of the picks are applied - checked across the
        /// whole batch first, so a bad pick leaves nothing half-applied.</summary>
        public static string Validate(RunSave run, Dictionary<int, string> picks)
        {
            if (picks.Count == 0) return "nothing to apply";
            if (picks.Count > run.perkPicksPending) return "not that many perk picks";
            List<List<string>> sets = Sets(run);
            HashSet<string> seen = new HashSet<string>();
            foreach (KeyValuePair<int, string> kv in picks)
            {
                if (kv.Key < 0 || kv.Key >= sets.Count || kv.Key >= run.perkPicksPending) return "that pick isn't available";
                if (!sets[kv.Key].Contains(kv.Value)) return "that perk isn't on offer";
                if (run.perks.Contains(kv.Value)) return "you already have that perk";
                if (!seen.Add(kv.Value)) return "the same perk was picked twice";
                PerkDef d = Plugin.Rpg.Perk(kv.Value);
                if (d == null) return "unknown perk";
                if (run.banished.Contains(kv.Value)) return "that perk was banished";
                if (d.cursed && !Perks.CursedOn) return "cursed perks are turned off";
            }
            return "";
        }
        /// <summary>Apply the validated picks: each perk is added, its whole offering is
        /// cleared out, and the pending count drops by how many were taken.</summary>
        public static void Apply(RunSave run, Dictionary<int, string> picks)
        {
            List<List<string>> sets = Sets(run);
            List<int> indexes = new List<int>(picks.Keys);
            indexes.Sort();
            foreach (KeyValuePair<int, string> kv in picks) run.perks.Add(kv.Value);
            for (int i = indexes.Count - 1; i >= 0; i--) if (indexes[i] < sets.Count) sets.RemoveAt(indexes[i]);
            WriteSets(run, sets);
            run.perkPicksPending = Math.Max(0, run.perkPicksPending - picks.Count);
        }
        public static string HostHandle(RunSave run, string payload, out string result)
        {
            result = "";
            Dictionary<int, string> picks = Decode(payload);
            if (picks == null) return "invalid request";
            string error = Validate(run, picks);
            if (error != "") return error;
            Apply(run, picks);
            result = payload;
            return "";
        }
    }

    /// <summary>
    /// One request type the host accepts from a client: spending talent points, spending
    /// perk picks, or claiming a class for yourself. Kept together so every side agrees on
    /// what each value means.
    /// </summary>
    internal static class Commit
    {
        public const byte Talents = 1;
        public const byte Perks = 2;
        public const byte Claim = 3;

        /// <summary>Validate a commit against the host's authoritative state - never against
        /// what the client believes it owns - and on success update SaveBook (through
        /// TalentAlloc/PerkAlloc) so the next time the player joins, the change is there too.</summary>
        public static string HostHandle(byte type, string key, string steamId, int actor, string playerName, string payload, out string result)
        {
            result = "";
            if (type == Claim)
            {
                // First come first served in the shared claim list; a claim only fails
                // against a class someone else already holds.
                ClassDef c = Plugin.Db.Get(payload);
                if (c == null) return "unknown class";
                if (!Game.ClassSelectionOpenForLobby() && !LateJoinHost.InPickWindow(actor)) return "class selection is only open in the lobby or shop";
                if (!ClassClaims.HostTryClaim(actor, c.id, out string holder)) return "taken by " + holder;
                result = c.id;
                return "";
            }
            if (key != RunInfo.Key || RunStore.IsTempKey(key)) return "the host is on a different save";
            if (string.IsNullOrEmpty(steamId)) return "not verified";
            RunSave run = SaveBook.Get(key, steamId);
            if (run == null)
                return "the host doesn't have your progress yet - try again in a moment";
            TalentAlloc.HostActor = actor;
            string error = type switch
            {
                Talents => TalentAlloc.HostHandle(run, payload, out result),
                Perks => PerkAlloc.HostHandle(run, payload, out result),
                _ => "invalid request",
            };
            if (error == "") SaveBook.Put(key, steamId, run, playerName);
            return error;
        }
    }
}
