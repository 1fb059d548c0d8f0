using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    /// Host-only contract brain. Pending contracts live HERE (keyed by the
    /// claiming player's actor) — never on the claiming client — and a
    /// completion is verified against the host's own tally of gameplay events
    /// it observed happening. Everything below runs only on the master client.

    internal static class ContractHost
    {
        private sealed class Rec
        {
            public int Kind;       // ContractKind
            public int Tier;
            public string Uid = "";
            public string Id = "";
            public int Level;
            public string Obj = "";
            public int Target;       // host truth (the id rolls same seed everywhere)
            public string Chain = "";
            public bool Claimed;
        }

        /// Per run-level-visit, per actor: pending personal contracts.
        private static readonly Dictionary<int, List<Rec>> Recs = new Dictionary<int, List<Rec>>();
        /// Per level-visit (LevelIndex-scoped), per actor: event tallies.
        private static readonly Dictionary<int, Dictionary<string, float>> Tally =
            new Dictionary<int, Dictionary<string, float>>();
        private static readonly Dictionary<int, (int Level, int Count)> Rerolls =
            new Dictionary<int, (int, int)>();
        private static readonly Dictionary<int, int> Lenient = new Dictionary<int, int>();
        private static readonly HashSet<string> Paid = new HashSet<string>();
        private static int _boardSeenLevel = -1;
        /// Run identity — Lenient, Paid, Tally and Rerolls would otherwise leak
        /// across runs (actor-indexed, and LevelIndex repeats) and strand real
        /// contracts as "already paid" in a new run. Re-checked BEFORE any
        /// handler acts, so the first event of a run clears day-one's state.
        private static string _runKey = "";
        /// Every event id the host counts as run progress. Defeat/wipe and
        /// leveldone are excluded from backend adjudication deliberately —
        /// defeat records carry no validation, and world events fan out to
        /// every client, so either would let a client forge one key for all.
        private static readonly HashSet<string> HostCounted = new HashSet<string>
        {
            "value", "strictvalue", "carry", "cleancarry",
            "rarecarry", "bigclean", "cls.hauler",
        };

        private static void CheckRun()
        {
            string key = RunInfo.Key + "@" + PhotonNetwork.CurrentRoom?.Name;
            if (key == _runKey) return;
            _runKey = key;
            Recs.Clear();
            Tally.Clear();
            Rerolls.Clear();
            Lenient.Clear();
            Paid.Clear();
            _boardSeenLevel = -1;
            _rivalsJudged = false;
        }
        /// The host presented the board — claims are only plausible after.
        public static void HostNoteBoard()
        {
            CheckRun();
            _boardSeenLevel = RunInfo.LevelIndex;
        }

        public static void NewLevel()
        {
            CheckRun();
            Tally.Clear();
            Lenient.Clear();
            _rivalsJudged = false;
            int now = RunInfo.LevelIndex;
            // Accepted personal contracts for finished levels are abandoned.
            foreach (List<Rec> list in Recs.Values)
                list.RemoveAll(r => r.Level < now);
        }

        public static void PlayerLeft(int actor) => Tally.Remove(actor);

        private static List<Rec> RecsOf(int actor)
        {
            if (!Recs.TryGetValue(actor, out List<Rec> list))
                Recs[actor] = list = new List<Rec>();
            return list;
        }
        /// Tally and compare through the same floats — a truncating cast here
        /// could read an exactly-met contract as unmet by a fraction.
        private static float Get(int actor, string key) =>
            Tally.TryGetValue(actor, out var d) && d.TryGetValue(key, out var v) ? v : 0f;
        private static void Add(int actor, string key, float v)
        {
            if (!Tally.TryGetValue(actor, out var d))
                Tally[actor] = d = new Dictionary<string, float>();
            d.TryGetValue(key, out float cur);
            d[key] = cur + v;
        }
        public static PlayerAvatar PlayerOf(int actor)
        {
            if (!Game.IsMultiplayer() || actor == ClassClaims.LocalActor)
                return Game.LocalPlayer();
            foreach (PlayerAvatar p in Game.Players())
                if (p != null && Game.ActorNumber(p) == actor) return p;
            return null;
        }

        // ---- Host-observed gameplay events (sanctioned client reports + local) -

        public static void NoteEvent(int actor, string key, float amount = 1f)
        {
            if (!Game.IsMaster() || (actor < 0 && Game.IsMultiplayer())
                || amount <= 0f || !Game.InLevel()) return;
            Net.SendContractEvent(actor, key, amount);
        }
        public static void NoteEvent(PlayerAvatar p, string key, float amount = 1f)
        { if (p != null) NoteEvent(Game.ActorNumber(p), key, amount); }
        public static void NoteClassEvent(int actor, string cls, float amount = 1f)
        {
            if (!Game.IsMaster() || !Game.InLevel()) return;
            if (ClassClaims.ClassOf(actor) != cls) return;
            NoteEvent(actor, "cls." + cls, amount);
        }
        public static void NoteClassEvent(PlayerAvatar p, string cls, float amount = 1f)
        { if (p != null) NoteClassEvent(Game.ActorNumber(p), cls, amount); }

        public static void HostCarried(int actor, float value, ValuableObject v)
        {
            if (!Game.IsMaster() || value <= 0f) return;
            float original = v != null ? Game.Get<float>(v, "dollarValueOriginal", value) : value;
            bool clean = value >= original * 0.99f;
            int rarity = 0;
            if (v != null)
            {
                PhotonView pv = v.GetComponent<PhotonView>() ?? v.GetComponentInParent<PhotonView>();
                if (pv != null) rarity = Gear.ValuableRarity(pv.ViewID);
            }
            Add(actor, "value", value);
            Add(actor, "carry", 1f);
            if (clean) Add(actor, "cleancarry", 1f);
            if (rarity >= 2) Add(actor, "rarecarry", 1f);
            if (clean && value >= 10000f) Add(actor, "bigclean", 1f);
            if (value >= 3000f) Add(actor, "cls.hauler", 1f);
            Net.SendContractEvent(actor, "valuable", value, clean ? 1 : 0, rarity);
        }

        public static void HostBroke(int actor)
        {
            if (!Game.IsMaster() || !Game.InLevel()) return;
            Add(actor, "broke", 1f);
            Net.SendContractEvent(actor, "broke", 1f);
        }

        // ---- Claim protocol: client RPC -> host records/verifies -> receipt ----

        public static bool BoardOpen => Game.ClassSelectionOpenForLobby();

        /// Accept/drop/claim mutate the actor dictionary, so each is a MASTER
        /// handler (RpcTarget.MasterClient) — a brief host re-sim drain or a
        /// laggy first level must not silently drop an acceptance. Reads stay
        /// plain Others broadcasts.
        public static string HostAccept(int actor, string uid, string id, int tier, int level, int slots)
        {
            CheckRun();
            if (!BoardOpen) return "closed";
            _boardSeenLevel = RunInfo.LevelIndex;
            if (level != RunInfo.LevelIndex) return "stale";
            if (uid.Length == 0 || uid.Length > 16) return "bad";
            List<Rec> list = RecsOf(actor);
            int thisLevel = 0;
            foreach (Rec r in list)
            {
                if (r.Uid == uid) return "";   // idempotent: ack was dropped, retrying
                if (r.Level == level) thisLevel++;
            }
            int cap = Mathf.Clamp(slots, 1, ContractBoard.HostMaxSlots);
            if (thisLevel >= cap) return "full";

            Rec rec = new Rec { Uid = uid, Id = id, Level = level, Tier = Mathf.Clamp(tier, 0, 2) };
            int sep = id.IndexOf('#');
            if (sep > 0)   // chain step, id = "<chain>#<step>"
            {
                ChainDef chain = ContractBoard.Chain(id.Substring(0, sep));
                if (!int.TryParse(id.Substring(sep + 1), out int si)
                    || chain == null || si < 0 || si >= chain.steps.Length)
                    return "bad";
                rec.Kind = 3;   // chain claims ride the client path
                rec.Tier = 1;
                rec.Chain = chain.id;
                rec.Obj = chain.steps[si].obj;
                rec.Target = chain.steps[si].target;
            }
            else
            {
                ContractDef def = ContractBoard.Get(id);
                if (def == null) return "bad";
                rec.Kind = ContractKind.Parse(def.kind);
                rec.Obj = def.obj;
                rec.Target = def.targets[rec.Tier];   // host's own row, not the client's claim
                if (rec.Kind == ContractKind.Rival)
                {
                    if (!Plugin.Cfg.RivalContracts.Value) return "rivals off";
                    // Solo a rival has nobody to race.
                    if (Game.Players().Count < 2) return "solo";
                    rec.Tier = 1;   // rivals have no tiers
                }
                foreach (Rec r in list)   // no second copy of the same contract this level
                    if (r.Level == level && r.Id == id) return "dup";
            }
            list.Add(rec);
            return "";
        }

        public static void HostDrop(int actor, string uid)
        {
            if (!BoardOpen) return;
            // A claimed contract stays; a dropped pick just won't be claimable.
            RecsOf(actor).RemoveAll(r => r.Uid == uid && !r.Claimed);
        }

        public static int HostRerollPrice(int actor)
        {
            int used = Rerolls.TryGetValue(actor, out var u) && u.Level == RunInfo.LevelIndex ? u.Count : 0;
            return ContractBoard.RerollPrice(used);
        }

        /// Returns (granted, price, reason). Scrap only leaves on a grant.
        public static (bool ok, int price, string why) HostReroll(int actor, string steamId)
        {
            CheckRun();
            if (!BoardOpen) return (false, 0, "closed");
            if (steamId == "") return (false, 0, "not verified");
            int price = HostRerollPrice(actor);
            if (price > 0 && !Scrap.HostTrySpend(steamId, actor, price))
                return (false, price, "not enough");
            int used = Rerolls.TryGetValue(actor, out var u) && u.Level == RunInfo.LevelIndex ? u.Count : 0;
            Rerolls[actor] = (RunInfo.LevelIndex, used + 1);
            return (true, price, "");
        }

        public static (bool ok, int reward, string why) HostClaim(int actor, string uid, bool bonus,
            int clientTier, int clientKind)
        {
            CheckRun();
            if (!Game.InLevel()) return (false, 0, "not in a level");
            string nonce = RunInfo.Key + "#" + RunInfo.LevelIndex + "#" + actor + "#" + uid;
            if (Paid.Contains(nonce)) return (false, 0, "paid");

            Rec rec = null;
            foreach (Rec r in RecsOf(actor))
                if (r.Uid == uid) { rec = r; break; }

            int kind, tier;
            if (rec == null)
            {
                // The board ack may have been lost; after a settle window a claim
                // on an actually-completed contract is honoured leniently. Kind
                // and tier are client state — clamped, and a lenient rival is
                // refused outright (only an accepted one carries a prefilled
                // reward; a ghost must not mint one with no Scrap leaving).
                int seen = RunInfo.LevelIndex;
                bool settled = _boardSeenLevel != seen;
                foreach (Rec r in RecsOf(actor))
                    if (r.Level == seen) { settled = false; break; }
                if (!settled) return (false, 0, "not accepted");
                // Lenient grants per actor per level are capped at the slot
                // count: a replayed Claim RPC (lost receipt) must not mint
                // rewards without end.
                Lenient.TryGetValue(actor, out int lc);
                if (lc >= ContractBoard.HostMaxSlots) return (false, 0, "not accepted");
                Lenient[actor] = lc + 1;
                kind = Mathf.Clamp(clientKind, 0, 3);
                tier = Mathf.Clamp(clientTier, 0, 2);
                if (kind == ContractKind.Rival) return (false, 0, "rival");
            }
            else
            {
                if (rec.Claimed) return (false, 0, "paid");
                if (rec.Level != RunInfo.LevelIndex) return (false, 0, "stale");
                if (rec.Kind == ContractKind.Rival) return (false, 0, "rival");
                // Verify only the objectives the host actually counts:
                // prog and sync are client-exposure claims by nature and are judged
                // on the same terms everywhere else — a host tally that structurally
                // can't see them would void every one of them with a silent scrap loss.
                if (HostCounted.Contains(rec.Obj))
                {
                    float need = rec.Obj == "strictvalue" ? Get(actor, "value") : Get(actor, rec.Obj);
                    if (need < rec.Target * 0.95f) return (false, 0, "not reached");
                }
                if (rec.Obj == "strictvalue" && Get(actor, "broke") > 0f)
                    return (false, 0, "not reached");
                rec.Claimed = true;
                kind = rec.Kind;
                tier = rec.Tier;
            }
            Paid.Add(nonce);
            if (Paid.Count > 2000) Paid.Clear();

            int reward = ContractBoard.ScrapFor(kind, tier, bonus);
            PlayerAvatar p = PlayerOf(actor);
            if (reward > 0 && p != null) Scrap.HostGrant(p, reward, "Contract");
            if (p != null && rec != null)
                ResearchCrew.HostContractPaid(p, rec.Id, tier);
            return (true, reward, "");
        }

        // ---- Rival results (judged at extraction; world-wide, once) -------

        /// One sweep per extraction.
        private static bool _rivalsJudged;

        /// Runs once per level: tells every player the level is done, then
        /// pairs and judges the rival contracts the host tracks.
        public static void HostLevelDone()
        {
            if (!Game.IsMaster() || _rivalsJudged) return;
            _rivalsJudged = true;
            foreach (PlayerAvatar p in Game.Players())
                if (p != null)
                    Net.SendContractEvent(Game.ActorNumber(p), "leveldone", 1f);

            // Pair rivals per level: ONLY contracts a host Rec actually tracks —
            // never reconstructed from the id in a client's claim, which would
            // let one client void or inflate every rival pair by lying about
            // the id.
            Dictionary<string, List<int>> byId = new Dictionary<string, List<int>>();
            foreach (var kv in Recs)
            {
                if (PlayerOf(kv.Key) == null) continue;
                foreach (Rec r in kv.Value)
                    if (r.Kind == ContractKind.Rival && r.Level == RunInfo.LevelIndex)
                    {
                        if (!byId.TryGetValue(r.Id, out var l))
                            byId[r.Id] = l = new List<int>();
                        if (!l.Contains(kv.Key)) l.Add(kv.Key);
                    }
            }
            foreach (var kv in byId)
            {
                ContractDef d = ContractBoard.Get(kv.Key);
                if (d == null) continue;
                List<int> actors = kv.Value;
                if (actors.Count < 2)
                {
                    foreach (int a in actors)
                        Net.SendRivalResult(a, kv.Key, 0, 0, "No rivals took it - void");
                    continue;
                }
                var scores = new List<(int actor, float score)>();
                foreach (int a in actors)
                    scores.Add((a, RivalScore(d.obj, a)));
                scores.Sort((x, y) => y.score.CompareTo(x.score));

                // Winners = the top score, or the top two from five rivals up;
                // ties at the cut win too.
                int slots = actors.Count >= 5 ? 2 : 1;
                float cut = scores[Mathf.Min(slots, scores.Count) - 1].score;
                List<int> won = new List<int>();
                foreach (var s in scores) if (s.score >= cut && s.score > 0f) won.Add(s.actor);

                int pot = ContractBoard.ScrapFor(ContractKind.Rival, 1, false) * slots;
                int each = won.Count > 0 ? Mathf.Max(1, pot / won.Count) : 0;
                string standing = Standing(d, scores);
                foreach (int a in actors)
                {
                    bool win = won.Contains(a);
                    PlayerAvatar p = PlayerOf(a);
                    if (win && p != null && each > 0)
                        Scrap.HostGrant(p, each, "Rival contract");
                    Net.SendRivalResult(a, kv.Key, win ? 1 : 2, win ? each : 0, standing);
                }
            }
        }

        private static float RivalScore(string obj, int actor)
        {
            switch (obj)
            {
                case "rival.value": return TeamPlay.HostValue(actor, TeamPlay.Ev.Carried);
                case "rival.kills": return TeamPlay.HostValue(actor, TeamPlay.Ev.Kills);
                case "rival.guard":
                    return TeamPlay.HostValue(actor, TeamPlay.Ev.Healed)
                        + 25f * TeamPlay.HostValue(actor, TeamPlay.Ev.Revives);
                case "rival.carry": return Get(actor, "carry");
                default: return 0f;
            }
        }

        private static string Standing(ContractDef d, List<(int actor, float score)> scores)
        {
            List<string> bits = new List<string>();
            for (int i = 0; i < scores.Count && i < 4; i++)
            {
                float s = scores[i].score;
                string val = d.obj == "rival.value" ? "$" + s.ToString("N0") : s.ToString("0");
                bits.Add((i + 1) + ". " + ClassClaims.NameOf(scores[i].actor) + " " + val);
            }
            string text = string.Join("  ", bits);
            return text.Length <= 120 ? text : text.Substring(0, 120);
        }
    }
}
