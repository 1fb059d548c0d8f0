using System;
using System.Collections.Generic;

namespace RepoRPG
{
    // What a run saves (RunSave's parts) and what is sent between players: items, class progress, contracts.

    /// <summary>A plain id -> count pair: node ranks, attribute points, counters, records.</summary>
    [Serializable] public class NodeRank
    {
        public string id = "";
        public int rank;
    }

    /// <summary>One piece of gear, as saved and sent.</summary>
    [Serializable] public class GearItem
    {
        /// <summary>12 hex digits.</summary>
        public string uid = "";
        public string slot = "", name = "", flavor = "";
        /// <summary>UniqueDef.name when named, and its text.</summary>
        public string unique = "", uniqueDesc = "";
        /// <summary>GearBehaviorDef id, CursedDef id, StarterDef class, set id ("" = none).</summary>
        public string behavior = "", cursed = "", starter = "", set = "";
        public int rarity;
        /// <summary>0..2; modules holds one entry (a module id or "") per socket.</summary>
        public int sockets;
        public int attune, crafts, rarityUps, cursedLines;
        /// <summary>Upgrade level, +step% steps bought, scrap paid for upgrades, scrap paid in by rerolls/buys.</summary>
        public int up, upSteps, upScrap, scrapIn;
        /// <summary>Scrap of its salvage value that comes free; -1 = not set (all of it).</summary>
        public int freeValue = -1;
        /// <summary>The level upOffer was rolled for.</summary>
        public int upOfferFor;
        public bool hasBase;
        public EffectDef[] effects = Array.Empty<EffectDef>(), hidden = Array.Empty<EffectDef>();
        /// <summary>Lines added by upgrades, the level each came at, and the offered choices.</summary>
        public EffectDef[] upFx = Array.Empty<EffectDef>(), upOffer = Array.Empty<EffectDef>();
        public int[] upFxAt = Array.Empty<int>();
        public string[] modules = Array.Empty<string>();
    }

    /// <summary>A saved set of equipped items.</summary>
    [Serializable] public class GearLoadout
    {
        public string name = "";
        public string[] uids = Array.Empty<string>();
    }

    /// <summary>A player's level and skill ranks in one class.</summary>
    [Serializable] public class ClassProgress
    {
        public string classId = "";
        public int level = 1, xp, bonusPoints;
        public List<NodeRank> ranks = new List<NodeRank>();

        public int RankOf(string id)
        {
            foreach (var r in ranks) if (r.id == id) return r.rank;
            return 0;
        }

        /// <summary>Sets a node's rank; rank 0 drops the entry.</summary>
        public void SetRank(string id, int rank)
        {
            int i = ranks.FindIndex(r => r.id == id);
            if (rank <= 0) { if (i >= 0) ranks.RemoveAt(i); }
            else if (i >= 0) ranks[i].rank = rank;
            else ranks.Add(new NodeRank { id = id, rank = rank });
        }

        public int SpentPoints()
        {
            int n = 0;
            foreach (var r in ranks) n += r.rank;
            return n;
        }
    }

    /// <summary>One contract on the board, accepted, or waiting for its reward.</summary>
    [Serializable] public class ContractState
    {
        public string uid = "", id = "";
        /// <summary>"Board" or a template type.</summary>
        public string type = "";
        public string giver = "", obj = "", cls = "", bonus = "", chain = "";
        /// <summary>0 personal, 1 class, 2 rival, 3 chain.</summary>
        public int kind;
        public int tier, level, target, progress;
        /// <summary>0 active, 1 done, 2 failed.</summary>
        public int status;
        public int bonusState, chainStep;
        public int rewardGearFloor, rewardScrap, rewardXp, rewardAttributePoints, bonusArg;
        /// <summary>Seconds into the level when it was finished; -1 while open.</summary>
        public float doneAt = -1f;
        public bool claimed;
    }

    [Serializable] public class ContractHistory
    {
        public string uid = "", name = "", giver = "", result = "", reward = "";
        public int kind, tier, level, scrap;
    }

    /// <summary>A moment of the run worth showing in the recap.</summary>
    [Serializable] public class HighlightSave
    {
        public string title = "", who = "", detail = "", cls = "";
        public int actor, level;
        public float score;
    }

    /// <summary>One player's totals over the run.</summary>
    [Serializable] public class RunPlayerTotals
    {
        public string steamId = "", name = "";
        /// <summary>Value carried (in all and best in one level) and scrap earned.</summary>
        public float carried, bestCarryLevel, scrap;
        public int kills, revives, contracts, deaths;
    }

    /// <summary>What the whole team shares in a run (RunSave.team).</summary>
    [Serializable] public class TeamRunSave
    {
        public int ascension, streak, bestStreak, milestones, milestoneBosses, crewXp;
        public int countedLevel = -1;
        public int elites, bosses, bossVotes, levelElites;
        public int levelElitesAt = -1;
        public int levelsCleared, levelsFailed, heat, heatFor, marketLevel;
        public int marketEventCat = -1, marketEventSec = -1, marketEventFrom = -1, marketEventUntil = -1;
        public int reqCat, reqLevel = -1, reqHave, reqNeed, reqReward;
        public int routeFor, routeChosen, secondWindLevel;
        public int sweptLevel = -1;
        public int voteFor;
        public bool complete, recapped, reqPaid, endless, seasonWon;
        public double haul;
        public string marketEvent = "", marketEventItem = "", reqGiver = "", startedUtc = "", voteFrom = "";
        public List<string> boons = new List<string>(), boonFrom = new List<string>(), owed = new List<string>();
        public List<string> voteOptions = new List<string>(), routeOptions = new List<string>();
        public List<string> heatCards = new List<string>(), heatOffer = new List<string>();
        public List<string> catchUpGiven = new List<string>(), demandKeys = new List<string>();
        public List<float> market = new List<float>(), marketPrev = new List<float>(), marketDelta = new List<float>();
        public List<float> demandMult = new List<float>();
        public List<int> marketTaken = new List<int>(), demandIdle = new List<int>();
        public List<RunPlayerTotals> players = new List<RunPlayerTotals>();
        public CrewResearchSave resC = new CrewResearchSave();
    }

    /// <summary>Per-level use of the gambler's and quartermaster's abilities.</summary>
    [Serializable] public class AbilityLedger
    {
        public int level, betsUsed, supplyUsed, supplyBought;
        /// <summary>Scrap at risk on the open bet.</summary>
        public double betStake;
        public List<string> supplied = new List<string>();
    }
}
