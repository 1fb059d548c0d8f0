using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Cooperation that the cards could not see: what each player contributed to the run.
    //
    // Each client counts what its own player did (damage healed on teammates, damage taken, the
    // fastest revive, ...) and pushes the table to the host at most every five seconds, only when
    // something changed. The host keeps the whole table, and when a level ends it picks the
    // highlights and keeps them with the run for the card shown at the next shop.
    //
    // The same end-of-level step settles the team contracts, the archivist and the rival contracts.
    internal static class TeamPlay
    {
        // What cooperation means. Order matters: it is the wire id (float[] rows, Net messages).
        public enum Ev : byte
        {
            Carried,    // banked value of extraction hauls this player carried
            Clutch,     // fastest teammate revive
            Prevented,  // damage avoided: saves, absorbed hits, reductions, blocks
            Taken,      // damage taken (only reaches the card for people who stayed standing)
            Healed,     // health given to teammates
            Kills,      // monsters finished off
            Elites,     // elites this player ended
            BetWon,     // biggest Double or Nothing pot
            Lures,      // monsters lured away by this player's Echo / Decoy Beacon casts
            CartValue,  // value moved by a cart while this player held it
            Restored,   // scrap restored + insurance claims
            Scrap,      // scrap earned
            Contracts,  // contracts completed
            Rooms,      // rooms this player was the first into
            Spotted,    // monsters this player revealed through Watchposts
            Broken,     // value lost to breaks - drives the 'Butterfingers' joke card
            Revives,    // teammates revived
            Dispatched, // valuables Dispatch sent to the truck
            Fight,      // damage of the biggest monster fight this player started
            Count,
        }

        private static readonly float[] Mine = new float[(int)Ev.Count];

        private static bool _dirty;
        private static float _nextSend;

        public static void Add(Ev e, float amount)
        {
            if (amount <= 0 || !Game.InLevel()) return;
            Mine[(int)e] += amount;
            _dirty = true;
        }

        public static void Best(Ev e, float value)
        {
            if (!Game.InLevel() || value <= Mine[(int)e]) return;
            Mine[(int)e] = value;
            _dirty = true;
        }

        // The host is simply another player for its own count: it never sends to itself.
        public static void TickClient(float now)
        {
            if (!_dirty || now < _nextSend) return;
            _dirty = false;
            _nextSend = now + 5f;

            var local = Game.LocalPlayer();
            if (local == null) return;
            if (Game.IsMaster()) Report(Game.ActorNumber(local), (float[])Mine.Clone());
            else Net.SendHighlightStats((float[])Mine.Clone());
        }

        // --- host side: the run's numbers and the cards that get printed between levels ---------

        private static readonly Dictionary<int, float[]> HostStats = new Dictionary<int, float[]>();
        private static readonly Dictionary<int, float[]> Reported = new Dictionary<int, float[]>();
        private static readonly Dictionary<int, int> LastHolder = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> CartOf = new Dictionary<int, int>();
        private static readonly HashSet<int> Credited = new HashSet<int>();

        private static float[] HostRow(int actor)
        {
            float[] row;
            if (!HostStats.TryGetValue(actor, out row)) HostStats[actor] = row = new float[(int)Ev.Count];
            return row;
        }

        public static void HostAdd(int actor, Ev e, float amount = 1f)
        {
            if (actor <= 0 && Game.IsMultiplayer() || amount <= 0 || !Game.IsMaster() || !Game.InLevel()) return;
            HostRow(actor)[(int)e] += amount;
            if (e == Ev.Lures) Crafting.HostLures(actor, HostRow(actor)[(int)e]);
        }

        public static void HostBest(int actor, Ev e, float value)
        {
            if (actor <= 0 && Game.IsMultiplayer() || !Game.IsMaster() || !Game.InLevel()) return;
            if (value > HostRow(actor)[(int)e]) HostRow(actor)[(int)e] = value;
        }

        public static void Report(int actor, float[] values)
        {
            if (!Game.IsMaster() || values == null) return;
            var row = new float[(int)Ev.Count];
            for (int i = 0; i < row.Length && i < values.Length; i++)
                row[i] = Mathf.Clamp(float.IsNaN(values[i]) ? 0 : values[i], 0, 100000f);
            Reported[actor] = row;
        }

        // Whoever last held a valuable is remembered until that valuable is extracted.
        public static void HostHeld(PhysGrabObject obj, int actor)
        {
            if (obj == null || obj.GetComponent<ValuableObject>() == null) return;
            LastHolder[obj.GetInstanceID()] = actor;
        }

        // The player holding the cart is remembered for what the cart carries.
        public static void HostCartItem(PhysGrabObject obj, int actor)
        {
            if (obj != null) CartOf[obj.GetInstanceID()] = actor;
        }

        private static float _nextHostTick;
        private static bool _cardSent;
        private static bool _finalHaul;

        public static void TickHost(float now)
        {
            if (!Game.IsMaster() || !Game.InLevel() || now < _nextHostTick) return;
            _nextHostTick = now + 1f;
            var rd = RoundDirector.instance;
            if (rd == null) return;
            HostCreditHaul(rd);

            // The level is done when the last extraction's haul is in (see HostFinalHaul); if
            // that is never seen, the level settles 20 seconds after all extractions completed.
            if (!_cardSent && Game.Get(rd, "allExtractionPointsCompleted", false))
            {
                if (_allDoneAt < 0) _allDoneAt = now;
                if (_finalHaul)
                    HostSettleLevel("the last extraction's haul is in");
                else if (now - _allDoneAt > 20f)
                    HostSettleLevel("fallback: the last extraction's haul wasn't seen within 20 s");
            }
        }

        // Called when the final extraction is done: the level settles right away.
        public static void HostFinalHaul()
        {
            _finalHaul = true;
            if (!_cardSent && Game.InLevel()) HostSettleLevel("the last extraction's haul is in");
        }

        private static float _allDoneAt = -1f;              // when the last mission finished

        private static void HostSettleLevel(string why)
        {
            _cardSent = true;                               // once per level
            Plugin.Log.LogInfo($"[team contract] level done ({why}): settling the contracts.");
            PatchGuard.Run("team contract settle", () =>
            {
                TeamContracts.HostOnLevelDone();
            });
            PatchGuard.Run("archivist level done", ResearchCrew.HostLevelDone);
            // Rival contracts settle after the team contracts and the archivist above.
            PatchGuard.Run("rival contracts", ContractHost.HostLevelDone);
            if (Plugin.Cfg.Highlights.Value)
                PatchGuard.Run("highlights card", StoreLevel);
        }

        // Credited valuables are remembered until the next level starts, so none is counted twice.
        public static void HostCreditHaul(RoundDirector rd)
        {
            var list = rd.dollarHaulList;
            if (list == null) return;
            foreach (var obj in list)
            {
                if (obj == null) continue;
                var phys = obj.GetComponent<PhysGrabObject>();
                if (phys == null) continue;                             // about to despawn
                int id = phys.GetInstanceID();
                if (Credited.Contains(id)) continue;

                var val = obj.GetComponent<ValuableObject>();
                float value = val != null ? Game.Get(val, "dollarValueCurrent", 0f) : 0f;
                if (value <= 0) continue;
                Credited.Add(id);

                TeamContracts.HostOnExtracted(value);
                if (val != null)
                    Market.HostExtracted(val, value);
                if (val != null) ResearchSamples.HostExtracted(val);
                if (val != null) FieldResearch.HostExtracted(val);
                int recTagger, recTagCart;
                if (val != null && ResearchSamples.IsSample(val))
                    ResearchCrew.HostSampleOut(id, LastHolder.TryGetValue(id, out var recCarrier) ? recCarrier : int.MinValue);
                RunShape.HostExtracted(value);
                if (LastHolder.TryGetValue(id, out recTagger))
                {
                    HostRow(recTagger)[(int)Ev.Carried] += value;
                    int tagCarrier = recTagger; float tagVal = value; ValuableObject tagObj = val;
                    PatchGuard.Run("contract carry", () => ContractHost.HostCarried(tagCarrier, tagVal, tagObj));
                }
                if (CartOf.TryGetValue(id, out recTagCart)) HostRow(recTagCart)[(int)Ev.CartValue] += value;
            }
        }

        // What the host counted for a player plus what that player's client reported.
        public static float HostValue(int actor, Ev e) => Val(actor, e);

        private static float Val(int actor, Ev e)
        {
            float v = 0;
            if (HostStats.TryGetValue(actor, out var row)) v += row[(int)e];
            if (Reported.TryGetValue(actor, out var rep)) v += rep[(int)e];
            return v;
        }

        // --- highlight store: per-run, saved with the briefing (survives reconnects) -----------

        // Per-level highlights are kept with the run and merged at the next shop (Merge).
        private static void StoreLevel()
        {
            var run = RpgRuntime.Instance?.HostRun;
            if (run == null) return;
            int level = RunInfo.LevelIndex;
            // A second settle of the same level replaces that level's entries (RPG-2204).
            run.highlights.RemoveAll(h => h.level == level);
            var picks = BuildCard(Mathf.Clamp(Plugin.Cfg.HighlightCount.Value, 1, 6));
            foreach (var e in picks)
                run.highlights.Add(new HighlightSave
                {
                    title = e.Title, who = e.Who, detail = e.Detail, cls = e.Cls,
                    actor = e.Actor, level = level, score = e.Score,
                });
            // Only the latest 60 are kept: the save never grows with the run.
            if (run.highlights.Count > 60) run.highlights.RemoveRange(0, run.highlights.Count - 60);
            RpgRuntime.Instance?.MarkRunDirty();
            Plugin.Log.LogInfo($"[highlights] level {level + 1}: {run.highlights.FindAll(h => h.level == level).Count} highlight(s) kept for the next shop.");
        }

        // --- the shop card: every kept level's highlights ---------------------------------------
        // The host prints the card during the shop level, two seconds after it became usable,
        // once per shop level. Everyone gets the same card for the same seconds, a late joiner
        // gets the card for the time it has left, and the kept list is drained once printed.
        private static List<Entry> _shopCard;
        private static float _shopCardEnds = -1;
        private static float _shopLiveAt = -1; // when the live shop level became usable
        private static int _shopSentFor = -1; // the level whose card is being printed (or was)

        public static void HostShopTick()
        {
            if (!Game.IsMaster() || !Plugin.Cfg.Highlights.Value) return;
            if (!Game.InShopLevel() || Game.IsLoading())
            {
                _shopLiveAt = -1;
                if (!Game.InShopLevel()) { _shopCard = null; _shopSentFor = -1; }
                return;
            }
            float now0 = Time.unscaledTime;
            if (_shopLiveAt < 0) { _shopLiveAt = now0; return; }
            if (now0 - _shopLiveAt < 2f || _shopSentFor == RunInfo.LevelIndex) return;
            _shopSentFor = RunInfo.LevelIndex;

            var run = RpgRuntime.Instance?.HostRun;
            if (run == null || run.highlights.Count == 0) return;
            var entries = Merge(run.highlights, Mathf.Clamp(Plugin.Cfg.HighlightCount.Value, 1, 6));
            run.highlights.Clear();                 // printed
            RpgRuntime.Instance?.MarkRunDirty();
            if (entries.Count == 0) return;
            float seconds = Mathf.Clamp(Plugin.Cfg.HighlightSeconds.Value, 5f, 30f);
            _shopCard = entries;
            _shopCardEnds = now0 + seconds;
            Plugin.Log.LogInfo($"[highlights] shop: card with {entries.Count} highlight(s) for {seconds:0} s.");
            Net.SendHighlightCard(entries, seconds);
        }

        // A player who joins while the card is up gets it for the time that is left.
        public static void OnPlayerEntered(int actor)
        {
            if (!Game.IsMaster() || _shopCard == null) return;
            float left = _shopCardEnds - Time.unscaledTime;
            if (left > 2f) Net.SendHighlightCardTo(actor, _shopCard, left);
        }

        // Highest scores first, no title twice, at most one per player when there are enough
        // players to fill the card (two otherwise).
        private static List<Entry> Merge(List<HighlightSave> all, int count)
        {
            var sorted = new List<HighlightSave>(all);
            sorted.Sort((a, b) => b.score.CompareTo(a.score));

            var levels = new HashSet<int>();
            var actors = new HashSet<int>();
            foreach (var h in all) { levels.Add(h.level); actors.Add(h.actor); }

            int capLevel = actors.Count >= count ? 1 : 2;
            var perLevel = new Dictionary<int, int>();
            var titles = new HashSet<string>();
            var picked = new List<HighlightSave>();
            foreach (var s in sorted)
            {
                if (picked.Count >= count) break;
                if (titles.Contains(s.title)) continue;
                perLevel.TryGetValue(s.actor, out int used);
                if (used >= capLevel) continue;
                perLevel[s.actor] = used + 1;
                titles.Add(s.title);
                picked.Add(s);
            }
            // Fewer distinct highlights than card slots: the rest fills the card regardless of player.
            foreach (var s in sorted)
            {
                if (picked.Count >= count) break;
                if (picked.Contains(s) || titles.Contains(s.title)) continue;
                titles.Add(s.title);
                picked.Add(s);
            }

            var result = new List<Entry>();
            foreach (var s in picked)
            {
                result.Add(new Entry
                {
                    Title = s.title, Who = s.who,
                    Detail = levels.Count > 1 ? $"{s.detail} (level {s.level + 1})" : s.detail,
                    Cls = s.cls, Actor = s.actor, Level = s.level, Score = s.score,
                });
            }
            return result;
        }

        public struct Entry
        {
            public string Title, Who, Detail, Cls;
            public int Actor, Level;
            public float Score;
        }

        private sealed class Candidate
        {
            public int Actor;
            public float Score;
            public bool Joke;
            public string Title = "";
            public string Detail = "";
        }

        // Every title the card can carry, with the rule behind it.
        public static readonly (string Title, string Rule)[] Pool = new[]
        {
            ("Most valuable carried", "most value carried into an extraction ($2,000+)"),
            ("Clutch revive", "the fastest revive after a death (under 30 s)"),
            ("Untouchable", "no damage all level, $1,000+ carried"),
            ("Most damage dodged", "most damage avoided by dodges, saves and reductions (50+)"),
            ("Iron wall", "most damage taken and still standing (100+)"),
            ("Field medic", "most health healed on teammates (60+)"),
            ("Monster slayer", "most monsters finished off (3+)"),
            ("Elite hunter", "took down an elite"),
            ("Biggest bet won", "largest Double or Nothing payout"),
            ("Pied piper", "most monsters lured by Echo or Decoy Beacon (5+)"),
            ("Cart MVP", "most value moved by a cart you pushed ($2,000+)"),
            ("Restoration", "most value restored or insured ($500+)"),
            ("Scrap tycoon", "most Scrap earned (10+)"),
            ("Contract closer", "most contracts completed"),
            ("Explorer", "first into the most rooms (4+)"),
            ("Team player", "longest time with a synergy on (1 min+)"),
            ("Sharp eyes", "most monsters spotted by Watchposts (5+)"),
            ("Express delivery", "most valuables sent by Dispatch (2+)"),
            ("Fight promoter", "the biggest monster fight you started (100+ damage)"),
            ("Butterfingers", "most value lost to breaks ($1,000+, only when few others qualify)"),
        };

        // --- the card itself ---------------------------------------------------------------------
        internal static List<Entry> BuildCard(int count)
        {
            var players = Game.Players();
            var cands = new List<Candidate>();

            // A candidate that clears its bar, scored by how far above the bar it is.
            void push(string title, int actor, float value, float min, string detail, bool joke = false)
            {
                if (value >= min && min > 0)
                    cands.Add(new Candidate { Title = title, Actor = actor, Score = value / min, Detail = detail, Joke = joke });
            }

            // The player with the highest value of one ev.
            void top(string title, Ev e, float min, Func<float, string> detail, bool joke = false)
            {
                int actor = -1; float best = 0;
                foreach (var p in players)
                {
                    if (p == null) continue;
                    int a = Game.ActorNumber(p);
                    float v = Val(a, e);
                    if (v > best) { best = v; actor = a; }
                }
                if (actor >= 0) push(title, actor, best, min, detail(best), joke);
            }

            top("Most valuable carried", Ev.Carried, 2000, v => $"${v:N0} carried to extraction");
            top("Clutch revive", Ev.Clutch, 60, v => $"revived a teammate in {Mathf.Max(1f, 90f - v):0} s");
            top("Most damage dodged", Ev.Prevented, 50, v => $"{v:0} damage avoided");
            top("Field medic", Ev.Healed, 60, v => $"{v:0} HP healed on teammates");
            top("Monster slayer", Ev.Kills, 3, v => $"{v:0} monsters finished off");
            top("Elite hunter", Ev.Elites, 1, v => v >= 2 ? $"{v:0} elites down" : "took down an elite");
            top("Biggest bet won", Ev.BetWon, 1, v => $"Double or Nothing paid ${v:N0}");
            top("Pied piper", Ev.Lures, 5, v => $"{v:0} monsters lured away");
            top("Cart MVP", Ev.CartValue, 2000, v => $"${v:N0} moved by cart");
            top("Restoration", Ev.Restored, 500, v => $"${v:N0} of value restored or insured");
            top("Scrap tycoon", Ev.Scrap, 10, v => $"{v:0} Scrap earned");
            top("Contract closer", Ev.Contracts, 1, v => $"{v:0} contract{(v >= 2 ? "s" : "")} completed");
            top("Explorer", Ev.Rooms, 4, v => $"first into {v:0} rooms");
            top("Sharp eyes", Ev.Spotted, 5, v => $"{v:0} monsters spotted");
            top("Express delivery", Ev.Dispatched, 2, v => $"{v:0} valuables dispatched");
            top("Fight promoter", Ev.Fight, 100, v => $"a monster fight worth {v:0} damage");

            // The joke card: only shown when the real ones cannot fill the card.
            top("Butterfingers", Ev.Broken, 1000, v => $"${v:N0} lost to breaks", joke: true);

            int ironActor = -1, teamActor = -1, untouchedActor = -1;
            float mostTaken = 0, mostSynergy = 0, mostUntouched = 0;
            foreach (var p in players)
            {
                if (p == null) continue;
                int a = Game.ActorNumber(p);
                float taken = Val(a, Ev.Taken);
                float carried = Val(a, Ev.Carried);
                float synergy = Synergies.SecondsOn(a);
                if (Game.IsAlive(p) && taken > mostTaken) { mostTaken = taken; ironActor = a; }
                if (synergy > mostSynergy) { mostSynergy = synergy; teamActor = a; }
                if (taken <= 0 && carried > mostUntouched) { mostUntouched = carried; untouchedActor = a; }
            }
            if (ironActor >= 0) push("Iron wall", ironActor, mostTaken, 100f, $"took {mostTaken:0} damage and walked out");
            if (teamActor >= 0) push("Team player", teamActor, mostSynergy, 60f, $"{mostSynergy / 60f:0.#} min with a synergy on");
            if (untouchedActor >= 0) push("Untouchable", untouchedActor, mostUntouched, 1000f, $"not a scratch, ${mostUntouched:N0} carried");

            // At most two per player in a small crew, one otherwise.
            cands.Sort((a, b) => b.Score.CompareTo(a.Score));
            int haveFar = 0;
            foreach (var p in players) if (p != null) haveFar++;
            int capLevel = haveFar <= 2 ? 2 : 1;
            if (haveFar <= 1) count = Mathf.Min(count, 3);  // playing alone: three plaques are enough
            // While the card can be filled with real highlights, jokes stay out.
            int realCount = 0;
            foreach (var c in cands) if (!c.Joke) realCount++;
            var perLevel = new Dictionary<int, int>();
            var level = new List<Candidate>();
            foreach (var c in cands)
            {
                if (level.Count >= count) break;
                if (c.Joke && realCount >= count) continue;
                perLevel.TryGetValue(c.Actor, out int used);
                if (used >= capLevel) continue;
                perLevel[c.Actor] = used + 1;
                level.Add(c);
            }
            if (level.Count < count)
            {
                foreach (var c in cands)
                {
                    if (level.Count >= count) break;
                    if (level.Contains(c)) continue;
                    if (c.Joke && realCount >= count) continue;
                    level.Add(c);
                }
            }

            var result = new List<Entry>();
            foreach (var c in level)
            {
                var found = Find(c.Actor, players);
                result.Add(new Entry
                {
                    Title = c.Title,
                    Detail = c.Detail,
                    Who = found != null ? Account.Decorate(c.Actor, Game.Get(found, "playerName", "?")) : "?",
                    Cls = found != null ? ClassStats.ClassOf(found) : "",
                    Actor = c.Actor,
                    Level = RunInfo.LevelIndex,
                    Score = c.Score,
                });
            }

            return result;
        }

        private static PlayerAvatar Find(int actor, List<PlayerAvatar> players)
        {
            foreach (var p in players)
                if (p != null && Game.ActorNumber(p) == actor) return p;
            return null;
        }

        // Called from the player-death postfix (host branch / single-player host).
        private static readonly Dictionary<int, float> DiedAt = new Dictionary<int, float>();

        public static void OnDied(PlayerAvatar p)
        {
            if (p == null || !Game.InLevel()) return;
            DiedAt[Game.ActorNumber(p)] = Time.time;
            if (p == Game.LocalPlayer()) RpgRuntime.Instance?.OnLocalDiedTeam();
        }

        public static void OnRevived(PlayerAvatar p)
        {
            if (p != null) DiedAt.Remove(Game.ActorNumber(p));
        }

        // Seconds since the player died (or -1).
        public static float DownSeconds(PlayerAvatar p)
        {
            if (p == null || !DiedAt.TryGetValue(Game.ActorNumber(p), out float t)) return -1;
            return Time.time - t;
        }

        // Clutch revive bonus per ClutchReviveBonus: full bonus up to 20 s, tapering to a third
        // at 45 s and nothing after 90 s (never negative).
        public static float ClutchBonus(float downFor)
        {
            if (downFor < 0) return 0;
            float full = Mathf.Clamp(Plugin.Cfg.ClutchReviveBonus.Value, 0f, 200f);
            float low = full / 3f;
            if (downFor <= 20) return full;
            if (downFor <= 45) return Mathf.Lerp(full, low, (downFor - 20f) / 25f);
            if (downFor <= 90) return Mathf.Lerp(low, 0f, (downFor - 45f) / 45f);
            return 0;
        }

        public static void NewLevel()
        {
            Array.Clear(Mine, 0, Mine.Length);
            _dirty = false;
            _nextSend = 0;
            HostStats.Clear();                       // level rows do not outlive their level
            Reported.Clear();
            LastHolder.Clear();
            CartOf.Clear();
            Credited.Clear();
            DiedAt.Clear();
            _cardSent = false;
            _nextHostTick = 0;
            _finalHaul = false;
            _allDoneAt = -1;
        }

        public static void PlayerLeft(int actor)
        {
            Reported.Remove(actor);
            DiedAt.Remove(actor);
        }
    }
}
