using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    // Team contracts: one challenge offered to the whole team for a level, with a reward in scrap and
    // crafting parts. Every player votes; the host settles the vote and tracks the conditions.
    // The vote rule (majority, unanimous or host-only) is a config option.
    internal static class TeamContracts
    {
        public static TeamContractFile Data = new TeamContractFile();
        static readonly Dictionary<string, TeamContractDef> ById = new Dictionary<string, TeamContractDef>();
        public static string CurseNow { get; private set; } = "";
        static int _curseLevel = -1;

        public static void Load()
        {
            ById.Clear();
            string embedded = ClassDatabase.ReadEmbedded("teamcontracts");
            TeamContractFile file = null;
            try { file = Json.Deserialize<TeamContractFile>(ClassDatabase.ReadWithOverride("teamcontracts", embedded)); }
            catch (Exception ex) { Plugin.Log.LogError("team contracts data parse error: " + ex.Message); }
            if (file?.contracts == null || file.contracts.Length == 0)
            {
                try { file = Json.Deserialize<TeamContractFile>(embedded); } catch { file = new TeamContractFile(); }
            }

            Data = file ?? new TeamContractFile();
            Data.curses = Data.curses ?? Array.Empty<CurseDef>();
            foreach (TeamContractDef d in Data.contracts ?? Array.Empty<TeamContractDef>())
            {
                if (d == null || d.id == "" || ById.ContainsKey(d.id)) continue;
                // Arrays straight from a JSON file are trusted blindly otherwise: a contract with a
                // short parts array would index past its end when scaled or claimed.
                if (d.parts == null || d.parts.Length < 4)
                {
                    int[] padded = new int[4];
                    if (d.parts != null) Array.Copy(d.parts, padded, d.parts.Length);
                    d.parts = padded;
                }
                ById[d.id] = d;
            }
        }

        public static TeamContractDef Get(string id) => ById.TryGetValue(id ?? "", out TeamContractDef d) ? d : null;
        public static string CurseDesc(string id)
        {
            foreach (CurseDef c in Data.curses) if (c != null && c.id == id) return c.desc;
            return id;
        }

        // Stakes grow with depth: a stake that fits level one is nothing on level five.
        // The config multiplier scales the whole thing.
        public static float Scale(int levelIndex) =>
            (1f + 0.10f * Mathf.Max(0, levelIndex)) *
            Mathf.Clamp(Plugin.Cfg.TeamStakeScale.Value, 0.25f, 4f);

        // With two or fewer players the elite contract asks for one elite less.
        public static int Target(TeamContractDef d, int players) =>
            d.id == "elite_purge" && players <= 2 ? Mathf.Max(1, d.target - 1) : d.target;
        public static string Goal(TeamContractDef d, int target) => d.goal.Replace("{t}", d.id == "heavy_lifting"
            ? target.ToString("N0") : target.ToString());

        public static string RewardText(TeamContractDef d, float scale)
        {
            var parts = new List<string>();
            if (d.scrap > 0) parts.Add($"{Mathf.RoundToInt(d.scrap * scale)} {Scrap.Short}");
            var crafted = ScaledParts(d, scale);
            if (crafted[0] + crafted[1] + crafted[2] + crafted[3] > 0) parts.Add(Crafting.Describe(crafted));
            if (d.gear >= 0) parts.Add(Gear.Rarity(d.gear).name + " gear");
            if (d.attr > 0) parts.Add($"{d.attr} attribute point{(d.attr == 1 ? "" : "s")}");
            return string.Join(", ", parts);
        }
        public static string LossText(TeamContractDef d, float scale)
        {
            var parts = new List<string>();
            if (d.loss > 0) parts.Add($"-{Mathf.RoundToInt(d.loss * scale)} {Scrap.Short}");
            if (d.curse != "") parts.Add("curse next level: " + d.curse + " (" + CurseDesc(d.curse) + ")");
            return string.Join(", ", parts);
        }
        public static int[] ScaledParts(TeamContractDef d, float scale)
        {
            var list = new int[4];
            for (int i = 0; i < 4; i++)
                list[i] = d.parts[i] > 0 ? Mathf.Max(1, Mathf.RoundToInt(d.parts[i] * scale)) : 0;
            return list;
        }

        public static void SetCurse(string curse, int level)
        {
            CurseNow = level == RunInfo.LevelIndex ? curse ?? "" : "";
            _curseLevel = level;
        }
        public static void CheckCurseLevel() { if (_curseLevel != RunInfo.LevelIndex) CurseNow = ""; }

        // ------------------------------------------------------------- host side: state

        public const int Voting = 0, Accepted = 1, Success = 2, Failed = 3, Declined = 4;

        static TeamContractDef _def;
        static int _target;
        static float _voteEnd;
        static int _kills, _elites, _deaths, _breaks, _extracted;
        static float _goalSum;
        static int _goalCount;
        static float _bestCarried;
        static bool _offered, _curseSent, _boardVote;

        static int _state = -1, _level = -1;
        static float _scale = 1f, _liveAt = -1f;
        static readonly Dictionary<int, bool> Votes = new Dictionary<int, bool>();
        static readonly List<int> Participants = new List<int>();
        static float _resendAt = -1f;
        public static bool Voted(int actor) => Votes.ContainsKey(actor);

        public static void NewLevel()
        {
            // A contract offered for this same level is kept, so it survives a reload of the level;
            // anything from an earlier level is dropped.
            bool keep = _def != null && _level == RunInfo.LevelIndex;
            _offered = false; _curseSent = false; _liveAt = -1f; _resendAt = -1f;
            if (!keep) { _def = null; _state = -1; Votes.Clear(); Participants.Clear(); }
            _extracted = _breaks = _deaths = _elites = _kills = 0; _bestCarried = 0f;
            _goalSum = 0f; _goalCount = 0;
            CheckCurseLevel();
        }

        public static void HostTick()
        {
            if (!Game.IsMaster() || !Game.InLevel()) return;
            if (_liveAt < 0f) _liveAt = Time.time;      // the timer starts when the players are in
            if (!_curseSent) { _curseSent = true; SendCurseIfAny(); }
            if (!_offered)
            {
                _offered = true;
                if (_def != null && _level == RunInfo.LevelIndex)
                {
                    // A contract already on this level is settled if still voting and resent,
                    // never re-offered.
                    if (_state == Voting) Decide();
                    Resend();
                }
                else if (Plugin.Cfg.TeamContracts.Value) Offer(false);
                return;
            }

            if (_def == null) return;
            float now = Time.time;
            if (_resendAt > 0f && now >= _resendAt) { _resendAt = -1f; Resend(); }
            if (_state == Voting && (now >= _voteEnd || AllVoted())) Decide();
            if (_state != Accepted) return;
            switch (_def.id)
            {
                case "blitz":
                    if (now - _liveAt > _target * 60f) Settle(false);
                    break;
                case "boss_bounty":
                    if (Bosses.SpawnedAt > 0f && Bosses.KilledAt < 0f && now - Bosses.SpawnedAt > _target * 60f) Settle(false);
                    break;
            }
        }

        // While class selection is open in the lobby, the host posts this level's contract on the
        // board, unless one is already on offer for this level.
        public static void HostBoardTick()
        {
            if (!Game.IsMaster() || !Plugin.Cfg.TeamContracts.Value || !Game.ClassSelectionOpenForLobby()) return;
            if (_def != null && _level == RunInfo.LevelIndex) return;
            Offer(true);
        }

        // ------------------------------------------------------------- offer and votes

        // One contract on offer per level, drawn from the contracts that fit this level (boss-only
        // contracts only on boss levels).
        static void Offer(bool board)
        {
            var eligible = new List<TeamContractDef>();
            bool boss = Bosses.IsBossLevel(RunInfo.LevelIndex);
            foreach (TeamContractDef c in ById.Values) if (!c.bossOnly || boss) eligible.Add(c);
            if (eligible.Count == 0) return;
            // The draw's eligible pool is its JSON order otherwise, and that shifts whenever
            // teamcontract entries are added or removed.
            eligible.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
            var rng = RunInfo.RngFor(RunInfo.LevelIndex * 4241 + 77);

            _def = eligible[rng.Next(eligible.Count)];
            _level = RunInfo.LevelIndex;
            _scale = Scale(_level);
            _target = Target(_def, Game.Players().Count);
            _state = Voting;
            _boardVote = board;
            _voteEnd = board ? float.MaxValue : Time.time + Mathf.Clamp(Plugin.Cfg.TeamVoteSeconds.Value, 10f, 180f);
            Votes.Clear();
            Participants.Clear();

            Net.SendTeamOffer(new object[] { _def.id, _target, _level, VoteLeft(), _scale });
            Broadcast("");
            _resendAt = Time.time + 5f;
        }
        public static void Resend()
        {
            if (!Game.IsMaster() || _def == null) return;
            Net.SendTeamOffer(new object[] { _def.id, _target, _level, VoteLeft(), _scale });
            Broadcast("");
            SendCurseIfAny();
        }
        static void SendCurseIfAny()
        {
            RunSave save = RpgRuntime.Instance?.HostRun;
            if (save == null) return;
            Net.SendCurse(save.curseLevel == RunInfo.LevelIndex ? save.curse : "",
                RunInfo.LevelIndex);
        }
        // A board vote that is still open never expires: -1 says so.
        static float VoteLeft() => _boardVote && _state == Voting ? -1f : Mathf.Max(0f, _voteEnd - Time.time);

        static bool AllVoted()
        {
            foreach (PlayerAvatar player in Game.Players())
            {
                if (player == null) continue;
                int actor = Game.ActorNumber(player);
                if (!Votes.ContainsKey(actor)) return false;
            }
            return true;
        }

        public static void HostVote(int actor, bool accept)
        {
            if (!Game.IsMaster() || _state != Voting || _def == null) return;
            bool onDevice = false;
            foreach (PlayerAvatar player in Game.Players())
                if (player != null && Game.ActorNumber(player) == actor) { onDevice = true; break; }
            if (!onDevice) return;
            Votes[actor] = accept;
            Broadcast("");
            // Once everyone has voted, settle right away.
            if (AllVoted()) Decide();
        }

        static void Decide()
        {
            if (_def == null || _state != Voting) return;
            int yes = 0, total = Votes.Count;
            foreach (bool v in Votes.Values) if (v) yes++;
            TeamVote mode = Plugin.Cfg.TeamVoteMode.Value;
            bool accepted;
            if (mode == TeamVote.Host)
            {
                // Only the host's own vote counts; no vote from the host means declined.
                PlayerAvatar local = Game.LocalPlayer();
                accepted = local != null && Votes.TryGetValue(Game.ActorNumber(local), out bool mine) && mine;
            }
            else if (mode == TeamVote.Unanimous) accepted = yes > 0 && yes >= Game.Players().Count && yes == total;
            else accepted = total > 0 && yes * 2 > total;

            // Participants are the players present at settlement. A player who left gets neither
            // the stake if it goes south nor the team's reward.
            Participants.Clear();
            if (accepted) foreach (PlayerAvatar p in Game.Players()) if (p != null) Participants.Add(Game.ActorNumber(p));

            _state = accepted ? Accepted : Declined;
            Plugin.Log.LogInfo($"[team contract] {_def.name}: {(accepted ? "accepted" : "declined - discarded, no reward and no stakes")} ({yes} accept, {total - yes} decline, {Game.Players().Count} players, {VoteRuleText}).");
            Broadcast(accepted ? "Team contract accepted: " + _def.name : "Team contract declined: " + _def.name + " - no reward, no stakes");
            if (!accepted) return;
            // Conditions already broken on this level before the vote landed fail immediately.
            if (_def.id == "deathless" && _deaths > 0) { Settle(false); return; }
            if (_def.id == "pacifist" && _kills > 0) { Settle(false); return; }
            if (_def.id == "clean_hands" && _breaks > 0) { Settle(false); return; }
            Check();
        }

        static void Broadcast(string text)
        {
            if (_def == null) return;
            // Vote totals with who voted which way.
            int yes = 0;
            var yesWho = new List<int>();
            var noWho = new List<int>();
            foreach (var vote in Votes)
            {
                if (vote.Value) { yes++; yesWho.Add(vote.Key); }
                else noWho.Add(vote.Key);
            }
            // Haul progress for Big Haul, computed on the host; zero for other contracts.
            var (haulNow, haulGoal) = HaulProgress();
            Net.SendTeamState(new object[] { _state, _def.id, yes, Votes.Count, VoteLeft(), Participants.ToArray(), text ?? "", _level, yesWho.ToArray(), noWho.ToArray(), haulNow, haulGoal });
        }

        // ------------------------------------------------------------- conditions, host side

        static void Check()
        {
            if (_state != Accepted || _def == null) return;
            switch (_def.id)
            {
                case "clean_hands":
                    if (_breaks > 0) Settle(false);
                    else if (_extracted >= _target) Settle(true);
                    break;
                case "deathless":
                    if (_deaths > 0) Settle(false);
                    break;
                case "pacifist":
                    if (_kills > 0) Settle(false);
                    break;
                case "elite_purge":
                    if (_elites >= _target) Settle(true);
                    break;
                case "heavy_lifting":
                    if (_bestCarried >= _target) Settle(true);
                    break;
                case "boss_bounty":
                    if (Bosses.KilledAt > 0f)
                        Settle(Bosses.SpawnedAt > 0f && Bosses.KilledAt - Bosses.SpawnedAt <= _target * 60f);
                    break;
            }
        }

        public static void HostOnKill(EnemyHealth eh) { _kills++; if (Elites.TryGet(eh, out _)) _elites++; Check(); }
        public static void HostOnBossKilled() => Check();
        public static void HostOnDeath() { if (Game.InLevel()) { _deaths++; Check(); } }
        public static void HostOnBroken() { if (Game.InLevel()) { _breaks++; Check(); } }
        public static void HostOnExtracted(float value)
        {
            _extracted++;
            _bestCarried = Mathf.Max(_bestCarried, value);
            Check();
        }
        // At the end of the level a vote still open is settled first, then an accepted contract
        // is judged on how the level went.
        public static void HostOnLevelDone()
        {
            if (_state == Voting) Decide();
            if (_state != Accepted || _def == null) return;
            switch (_def.id)
            {
                case "deathless":
                case "pacifist":
                    // Reaching the end of the level without breaking the condition completes it.
                    Settle(true);
                    break;
                case "blitz":
                    Settle(Time.time - _liveAt <= _target * 60f);
                    break;
                // Big Haul is judged on the level's total haul against the asked-for share of the goal.
                case "big_haul":
                {
                    RoundDirector rd = RoundDirector.instance;
                    float haul = rd != null ? Num(rd, "totalHaul") : 0f;
                    float quota = LevelGoal(rd, out string how);
                    float goal = quota * _target / 100f;
                    bool won = quota > 0f && haul + 0.5f >= goal;
                    Plugin.Log.LogInfo($"[team contract] Big Haul judged: hauled ${haul:N0} (the game's level total: every extraction, surplus included, with Drop Pad and Policy credit) " +
                        $"vs ${goal:N0} needed = {_target}% of ${quota:N0} ({how}) -> {(won ? "COMPLETE" : "FAILED")}.");
                    Settle(won);
                    break;
                }
                default:
                    Settle(false);
                    break;
            }
        }

        // The level's haul goal for Big Haul: the sum of the extraction goals once all were seen,
        // otherwise the larger of the game's level goal and the sum so far.
        static float LevelGoal(RoundDirector rd, out string how)
        {
            float roundGoal = rd != null ? Num(rd, "haulGoal") : 0f;
            int plannedCount = rd != null ? Mathf.RoundToInt(Num(rd, "extractionPoints")) : 0;
            if (_goalCount > 0 && _goalCount >= plannedCount && _goalSum > 0f)
            {
                how = $"the sum of {_goalCount} extraction goals; the game's level goal is ${roundGoal:N0}";
                return _goalSum;
            }
            how = $"the game's level goal; {_goalCount}/{plannedCount} extraction goals seen (${_goalSum:N0})";
            return Mathf.Max(roundGoal, _goalSum);
        }
        public static void HostExtractionStarting(RoundDirector rd)
        {
            float g = Num(rd, "extractionHaulGoal");
            if (g > 0f) { _goalSum += g; _goalCount++; }
        }
        // Logs Big Haul progress when an extraction banks and refreshes the board.
        public static void HostExtractionBanked(RoundDirector rd)
        {
            if (_def == null) return;
            if (_def.id == "big_haul")
            {
                float haul = Num(rd, "totalHaul");
                float quota = LevelGoal(rd, out string how);
                Plugin.Log.LogInfo($"[team contract] Big Haul ({StateName(_state)}): extraction {Mathf.RoundToInt(Num(rd, "extractionPointsCompleted"))}/{Mathf.RoundToInt(Num(rd, "extractionPoints"))} done, " +
                    $"this extraction's goal ${Num(rd, "extractionHaulGoal"):N0}; hauled ${haul:N0} of ${quota * _target / 100f:N0} needed ({_target}% of ${quota:N0}: {how}).");
                Broadcast("");
                return;
            }
        }
        static string StateName(int s) => s switch
        {
            Voting => "voting",
            Accepted => "accepted", Declined => "declined",
            Success => "complete", Failed => "failed", _ => "-"
        };

        // Big Haul's running total and the goal it is measured against; zero for other contracts.
        static (float haul, float goal) HaulProgress()
        {
            if (_def == null || _def.id != "big_haul") return (0f, 0f);
            RoundDirector rd = RoundDirector.instance;
            if (rd == null) return (0f, 0f);
            return (Num(rd, "totalHaul"), LevelGoal(rd, out _) * _target / 100f);
        }
        static float Num(object o, string field)
        {
            try { object v = Game.Get<object>(o, field, null); return v == null ? 0f : Convert.ToSingle(v); } catch { return 0f; }
        }
        static string VoteRuleText => Plugin.Cfg.TeamVoteMode.Value.ToString().ToLowerInvariant();

        static void Settle(bool won)
        {
            if (_state != Accepted || _def == null) return;
            Plugin.Log.LogInfo($"[team contract] {_def.name}: {(won ? "complete" : "failed")}.");
            _state = won ? Success : Failed;
            if (won) PatchGuard.Run("run shape (team contract)", RunShape.HostTeamContractDone);
            // Participants only: a payment to players who left would land in a stranger's save.
            int amount = Mathf.RoundToInt((won ? _def.scrap : _def.loss) * _scale);
            foreach (PlayerAvatar player in Game.Players())
            {
                if (player == null || !Participants.Contains(Game.ActorNumber(player))) continue;
                if (amount > 0)
                {
                    if (won) Scrap.HostGrant(player, amount, "Team contract");
                    else Scrap.HostTake(player, amount, "Team contract failed");
                }
            }
            // A failure's curse applies to the next level.
            if (!won && _def.curse != "")
            {
                RunSave run = RpgRuntime.Instance?.HostRun;
                if (run != null)
                {
                    run.curse = _def.curse;
                    run.curseLevel = RunInfo.LevelIndex + 1;
                    RpgRuntime.Instance?.MarkRunDirty();
                }
            }
            Broadcast(won ? "Team contract complete: " + _def.name + "!" : "Team contract failed: " + _def.name);
        }
    }
}
