using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Ascension: permanent difficulty the master opts into before each run (0-20). Account record,
    // host decides. Rewards back it: Research, Scrap, Data, gear luck. Each level is a
    // named modifier (see Ascension.Mods). Host-applied, host-derived, synced to clients.
    internal static class Ascension
    {
        public const int Max = 20;
        public const string FinaleName = "The Liquidator";

        public static int Level => On ? Mathf.Clamp(Game.IsMaster() || !Game.IsMultiplayer() ? HostLevel : _synced, 0, Max) : 0;
        private static int HostLevel => RpgRuntime.Instance?.HostRun?.team.ascension ?? 0;
        private static int _synced;               // from the host's ascension message
        public static bool On => C.AscensionOn.Value && Season.On;
        public static bool AtLeast(int n) => Level >= n;   // active at ascension >= n
        private static ModConfig C => Plugin.Cfg;

        // Reward multipliers
        public static float XpMult => 1f + Level * Mathf.Clamp(C.AscXpPerLevel.Value, 0f, 20f) / 100f;
        public static float ScrapMult => 1f + Level * Mathf.Clamp(C.AscScrapPerLevel.Value, 0f, 20f) / 100f;
        public static float DataMult => 1f + Level * Mathf.Clamp(C.AscDataPerLevel.Value, 0f, 20f) / 100f;
        public static float Luck => Level / 4;   // +1 gear-drop luck at A4/A8/A12/A16/A20

        public static string RewardLine(int lvl)
            => lvl > 0 ? $"+{lvl * C.AscXpPerLevel.Value:0}% XP, +{lvl * C.AscScrapPerLevel.Value:0}% Scrap, +{lvl * C.AscDataPerLevel.Value:0}% Data" + (lvl >= 4 ? $", +{lvl / 4} gear luck" : "") : "normal rewards";

        // --- Per-modifier values ---
        public static float EliteChanceMult => AtLeast(1) ? 1.25f : 1f;
        public static float ShopMult => AtLeast(2) ? 1.1f : 1f;
        public static int BossLevelSaves => AtLeast(3) ? 1 : 0;
        public static float ValuableDamageMult => AtLeast(4) ? 1.15f : 1f;
        public static int BossExtraMods => AtLeast(5) ? 1 : 0;
        public static int BoonOptions => AtLeast(6) ? 2 : 3;
        public static float MonsterDamage => AtLeast(7) ? 1.1f : 1f;
        public static float StartScrapMult => AtLeast(8) ? 0.5f : 1f;
        public static float HearMult => AtLeast(10) ? 1.15f : 1f;
        public static int ShopFewer => AtLeast(11) ? 1 : 0;
        public static float MonsterHealth => AtLeast(12) ? 1.15f : 1f;
        public static float ContractTargetMult => AtLeast(15) ? 1.15f : 1f;
        public static float HaulMult => AtLeast(16) ? 1.1f : 1f;
        public static float PartsMult => AtLeast(17) ? 0.7f : 1f;
        public static int EliteExtraMods => AtLeast(18) ? 1 : 0;

        // --- The modifiers. Each ascension level N unlocks one. ---
        public sealed class Mod { public int N; public string Name = ""; public string Desc = ""; }
        public static readonly Mod[] Mods =
        {
            new Mod { N = 1, Name = "Elite Patrols", Desc = "Elites spawn 25% more often." },
            new Mod { N = 2, Name = "Inflation", Desc = "Mod shop prices +10%." },
            new Mod { N = 3, Name = "Fewer Second Chances", Desc = "One fewer death save on boss levels (never below 0)." },
            new Mod { N = 4, Name = "Brittle Haul", Desc = "Valuables take 15% more damage when hit." },
            new Mod { N = 5, Name = "Mutating Bosses", Desc = "Bosses get one more modifier." },
            new Mod { N = 6, Name = "Narrow Choice", Desc = "Boon votes offer 2 boons instead of 3." },
            new Mod { N = 7, Name = "Hard Hitters", Desc = "Monsters deal 10% more damage." },
            new Mod { N = 8, Name = "Cold Start", Desc = "Starting Scrap (Seed money, late-join Scrap) is halved." },
            new Mod { N = 9, Name = "Rising Heat", Desc = "In heat votes, Skip only wins with a majority (otherwise the top card wins)." },
            new Mod { N = 10, Name = "Sharp Ears", Desc = "Monsters hear noises 15% farther." },
            new Mod { N = 11, Name = "Short Supply", Desc = "The shop has one fewer gear item and one fewer consumable each visit." },
            new Mod { N = 12, Name = "Tough Hides", Desc = "Monsters have 15% more health." },
            new Mod { N = 13, Name = "Slow Recovery", Desc = "Revived players come back with 25% less health." },
            new Mod { N = 14, Name = "Escorted Bosses", Desc = "Every boss comes with an elite escort (the finale gets two)." },
            new Mod { N = 15, Name = "Tight Contracts", Desc = "Contract targets are 15% higher." },
            new Mod { N = 16, Name = "Heavy Quotas", Desc = "Haul goals +10%." },
            new Mod { N = 17, Name = "Scarce Parts", Desc = "Monsters drop 30% fewer crafting parts." },
            new Mod { N = 18, Name = "Veteran Elites", Desc = "Elites get one more modifier (up to 3)." },
            new Mod { N = 19, Name = "Marked Earner", Desc = "Each level, last level's top Scrap earner is Marked: noises near them carry 25% farther." },
            new Mod { N = 20, Name = "Final Form", Desc = "The finale boss gets a third phase at 25% health: another escort and one more modifier." },
        };

        private static int _escortLevel = -1, _thirdLevel = -1;
        private static int _markLevel = -1;

        // --- Account record + host pick ---
        public static AscensionSave Mine
        {
            get
            {
                var a = Account.Data;
                a.ascension ??= new AscensionSave();
                a.ascension.classBest ??= new List<NodeRank>();
                a.ascension.rewarded ??= new List<int>();
                return a.ascension;
            }
        }
        public static int HighestWon => Mine.highest;
        /// <summary>Highest ascension the given class has won (note: classBest stores rank = N+1).</summary>
        public static int ClassBest(string cls)
        {
            var e = Mine.classBest.Find(x => x.id == cls);
            return e == null ? -1 : e.rank - 1;
        }

        /// <summary>Max pickable ascension: highest won + 1 (player) or the best in the party (host, with the setting on).</summary>
        public static int HostMaxPick()
        {
            int best = HighestWon;
            if (C.AscSource.Value == AscensionSource.Anyone)
                foreach (var p in Game.Players())
                {
                    if (p == null) continue;
                    var a = Account.PeerOf(Game.ActorNumber(p));
                    if (a != null) best = Mathf.Max(best, a.HighestAscensionWon);
                }
            return Mathf.Clamp(best + 1, 0, Max);
        }

        /// <summary>Pickable in the lobby: run not started, master.</summary>
        public static bool CanPick => Game.IsMaster() && On && RunInfo.LevelIndex == 0 && !Game.InLevel();

        /// <summary>Host sets the run ascension (clamped) and syncs it.</summary>
        public static void HostPick(int lvl)
        {
            var run = RpgRuntime.Instance?.HostRun?.team;
            if (run == null || !CanPick) return;
            run.ascension = Mathf.Clamp(lvl, 0, HostMaxPick());
            RpgRuntime.Instance?.MarkRunDirty();
            HostBroadcast();
            Plugin.Log.LogInfo($"[ascension] host picked A{run.ascension}.");
        }

        public static void HostBroadcast(int actor = -1)
        {
            if (Game.IsMaster()) Net.SendAscension(HostLevel, actor);
        }

        /// <summary>Client side: received the host's ascension.</summary>
        public static void Apply(int lvl)
        {
            _synced = Mathf.Clamp(lvl, 0, Max);
            RpgRuntime.Instance?.OnAscensionChanged();
        }

        /// <summary>Host at a new run start (lobby -> level 1): apply the master's queued pick.</summary>
        public static void HostNewRun()
        {
            var run = RpgRuntime.Instance?.HostRun?.team;
            if (run == null || !Game.IsMaster() || !On) return;
            int pick = Mine.nextPick >= 0 ? Mine.nextPick : 0;
            run.ascension = Mathf.Clamp(pick, 0, HostMaxPick());
            Mine.nextPick = -1;
            Account.MarkDirty();
            HostBroadcast();
        }

        /// <summary>Host after an evac win: tell every player to credit their account with the run's ascension.</summary>
        public static void HostCreditWin()
        {
            if (!On) return;
            int lvl = Level; // captured now; in case the run state moves on
            foreach (var p in Game.Players())
                if (p != null) Net.SendAscensionWin(p, lvl);
            Plugin.Log.LogInfo($"[ascension] win at A{lvl} credited to {Game.Players().Count} player(s).");
        }

        /// <summary>Debug page: the host credits everyone with a win at the run's ascension, which opens the next one.</summary>
        public static string DebugWinNext()
        {
            if (!Game.IsMaster()) return "Only the host can credit an ascension win";
            int lvl = Level;
            HostCreditWin();
            return lvl < Max ? $"Ascension {lvl} win credited to everyone; Ascension {lvl + 1} is open" : $"Ascension {lvl} win credited to everyone";
        }

        /// <summary>Client: the run's ascension won; credit the account (Research + records).</summary>
        public static void OnWin(int lvl, string cls)
        {
            var a = Mine;
            lvl = Mathf.Clamp(lvl, 0, Max);
            bool isNew = lvl > a.highest;
            if (isNew) a.highest = lvl;
            if (cls != "")
            {
                var e = a.classBest.Find(x => x.id == cls);
                if (e == null) a.classBest.Add(new NodeRank { id = cls, rank = lvl + 1 });
                else if (e.rank < lvl + 1) e.rank = lvl + 1;
            }
            // One-time win bounty.
            if (!a.rewarded.Contains(lvl))
            {
                a.rewarded.Add(lvl);
                Research.Receive(100f + 25f * lvl, $"Ascension {lvl} win");
            }
            Account.Max("ascension", a.highest);
            Account.MarkDirty();
            // Flush to disk now.
            Account.SaveNow();
            RpgRuntime.Instance?.SendAccountSummarySoon();

            RpgRuntime.Instance?.OnAscensionWin(lvl, isNew);
        }

        /// <summary>Greater Legacy boons require ascension wins.</summary>
        public static bool UniqueAllowed(string unlock) =>
            unlock == "asc10" ? HighestWon >= 10
            : unlock == "asc20" ? HighestWon >= Max
            : true;

        // --- Per-level behavior ---

        /// <summary>The host's Marked Earner for the current level (actor number; 0 = the mod is off / nobody).</summary>
        public static int MarkedActor { get; private set; }
        private static readonly Dictionary<int, double> ScrapThisLevel = new Dictionary<int, double>();
        private static readonly Dictionary<int, double> ScrapLastLevel = new Dictionary<int, double>();
        private static int _scrapLevel = -1;

        /// <summary>Scrap banked by a player. Rolls over when the level changes so the Marked Earner
        /// reveal reads last level's top earner.</summary>
        public static void NoteScrap(PlayerAvatar p, double amount)
        {
            if (!AtLeast(19) || p == null || amount <= 0) return;
            RollScrapLevel(RunInfo.LevelIndex);
            int actor = Game.ActorNumber(p);
            ScrapThisLevel.TryGetValue(actor, out double have);
            ScrapThisLevel[actor] = have + amount;
        }

        /// <summary>On the first call in a new level, this level's Scrap becomes last level's.</summary>
        private static void RollScrapLevel(int lvl)
        {
            if (_scrapLevel == lvl) return;
            ScrapLastLevel.Clear();
            foreach (var kv in ScrapThisLevel) ScrapLastLevel[kv.Key] = kv.Value;
            ScrapThisLevel.Clear();
            _scrapLevel = lvl;
        }

        private static float _nextTick;
        /// <summary>Host loop: lobby pick carry-over, plus in-level effects (escort spawn).</summary>
        public static void HostTick()
        {
            if (!Game.IsMaster() || !On || Time.time < _nextTick) return;
            // Apply a queued pick the moment picking is allowed.
            if (CanPick && Mine.nextPick >= 0 && RpgRuntime.Instance?.HostRun != null)
            {
                int want = Mine.nextPick;
                Mine.nextPick = -1;
                Account.MarkDirty();
                HostPick(want);
            }
            if (Level <= 0 || !Game.InLevel() || Game.IsLoading()) return;
            _nextTick = Time.time + 1f;
            int lvl = RunInfo.LevelIndex;

            // Marked Earner: reveal last level's top earner once per level.
            if (AtLeast(19) && _markLevel != lvl)
            {
                _markLevel = lvl;
                RollScrapLevel(lvl);
                MarkedActor = 0;
                double top = 0;
                foreach (var kv in ScrapLastLevel)
                    if (kv.Value > top) { top = kv.Value; MarkedActor = kv.Key; }
                foreach (var p in Game.Players())
                    if (p != null && Game.ActorNumber(p) == MarkedActor)
                        Net.SendNotice(p, Notice.Popup, 0f, "Ascension: you're the Marked Earner this level - noises near you carry farther");
            }

            EnemyHealth boss2 = null;
            foreach (var e in Game.LivingEnemies())
                if (Elites.TryGet(e, out var info) && info.Tier >= 3) { boss2 = e; break; }
            if (boss2 == null) return;

            bool finale = Season.IsFinaleLevel(lvl);
            if (AtLeast(14) && _escortLevel != lvl && Time.time - Bosses.SpawnedAt > 3f) // let the boss settle
            {
                _escortLevel = lvl;
                Escort(boss2, finale ? 2 : 1);
            }

            // Final Form: at 25% health the finale boss gets one more modifier and another escort.
            if (AtLeast(Max) && finale && _thirdLevel != lvl)
            {
                int hp = Game.Get<int>(boss2, "health", 0), cur = Game.Get<int>(boss2, "healthCurrent", 0);
                if (hp > 0 && cur <= hp * 0.25f)
                {
                    _thirdLevel = lvl;
                    int id2 = Elites.ViewId(boss2);
                    if (Elites.TryGet(id2, out var info))
                    {
                        EliteMod[] cand = { EliteMod.Swift, EliteMod.Unstoppable, EliteMod.Regenerating, EliteMod.Brutish };
                        foreach (var m in cand)
                        {
                            if ((info.Mods & m) == 0)
                            {
                                Elites.Set(id2, info.Mods | m, info.Tier);
                                Net.BroadcastElite(id2, info.Mods | m, info.Tier);
                                break;
                            }
                        }
                    }
                    Escort(boss2, 1); // extra adds with phase three
                    Plugin.Log.LogInfo("[ascension] Final Form: the finale boss's third phase.");
                }
            }
        }

        /// <summary>Escort: promote the nearest non-elite monsters to elites (two mods each).</summary>
        private static void Escort(EnemyHealth boss, int count)
        {
            var rng = new System.Random();
            for (int k = 0; k < count; k++)
            {
                EnemyHealth best = null;
                float bestD = float.MaxValue;
                foreach (var e in Game.LivingEnemies())
                {
                    if (e == boss) continue;
                    if (Elites.TryGet(e, out _)) continue;
                    if (BossGraveyard.IsRetired(e)) continue;
                    float d = (e.transform.position - boss.transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = e; }
                }
                if (best == null) return;
                var pool = new List<EliteMod>(Elites.ModList);
                EliteMod mods = EliteMod.None;
                for (int m = 0; m < 2 && pool.Count > 0; m++)
                {
                    int i = rng.Next(pool.Count);
                    mods |= pool[i]; pool.RemoveAt(i);
                }
                int id = Elites.ViewId(best);
                Elites.Set(id, mods, 2);
                Net.BroadcastElite(id, mods, 2);
                HostDirector.Instance?.TrackElite(best, id);
                Plugin.Log.LogInfo($"[ascension] boss escort: {best.name} ({Elites.Describe(mods)}).");
            }
        }
        /// <summary>Per-session reset: synced level, per-level markers and the earnings records.</summary>
        public static void Reset()
        {
            _synced = 0;
            _markLevel = _thirdLevel = _escortLevel = -1;
            MarkedActor = 0;
            ScrapThisLevel.Clear(); ScrapLastLevel.Clear();
        }

        public static readonly EliteMod FinaleMods = EliteMod.Armored | EliteMod.Enraged | EliteMod.Warlord;
    }
}
