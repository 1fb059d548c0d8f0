/*
 * Holds one run's saved progress as plain public fields, with a few helpers that read and write
 * the attributes list and resolve gear. Equipped slots store item uids, not items, and are looked
 * up in inventory on demand, so an item must be in inventory to count as equipped. Every lookup is
 * a linear scan where the first matching id or uid wins, and a missing entry gives 0 or null
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace RepoRPG
{
    /// <summary>
    /// Every string and collection field has a non-null initializer, so the helpers below can
    /// iterate a freshly constructed instance without null checks.
    /// </summary>
    [Serializable]
    public class RunSave
    {
        public int treeVersion;
        public int attributeVersion;
        public int freshToken;
        public int bonusAttributePoints;
        public int perkPicksPending;
        public int catchUpLevel;
        public bool catchUpDone;
        public int switchMilestone;
        public int repickLevel;
        public bool repickSeen;
        public int version = 2;
        public string runKey = "";
        public string runId = "";
        public int highestLevelSeen = -1;
        public string selectedClass = "";
        public List<ClassProgress> classes = new List<ClassProgress>();
        public List<NodeRank> attributes = new List<NodeRank>();
        public List<GearItem> inventory = new List<GearItem>();
        public List<string> salvaged = new List<string>();
        public string[] equipped = Array.Empty<string>();
        public int contractLevel = -1;
        public List<ContractState> contracts = new List<ContractState>();
        public List<string> perks = new List<string>();
        public List<string> perkChoices = new List<string>();
        public List<string> perkChoiceSets = new List<string>();
        /// <summary>
        /// The -1 initializer binds only to deathSavesLevel, so deathSavesUsed starts at the int
        /// default of 0.
        /// </summary>
        public int deathSavesUsed, deathSavesLevel = -1;
        public string gambleKey = "";
        public List<string> gambleBless = new List<string>();
        public string gambleCurse = "";
        public List<NodeRank> upgradeBonus = new List<NodeRank>();
        /// <summary>
        /// A fixed length of four, like giverRep below, so code indexing these arrays must stay
        /// within 0 to 3.
        /// </summary>
        public int[] parts = new int[4];
        public int perkMilestone;
        public string curse = "";
        public int curseLevel = -1;
        public int dodgesThisLevel;
        public int partBonusLevel = -1;
        public List<string> altClasses = new List<string>();
        public bool dodgePartGiven, lurePartGiven;
        public string starterFor = "";
        public List<string> banished = new List<string>();
        public bool starterGiven;
        /// <summary>
        /// rerollLevel starts at -1 and rerollCount at 0, each initialized separately in the one
        /// declaration.
        /// </summary>
        public int rerollLevel = -1, rerollCount = 0;
        public bool freeRerollUsed;
        public List<NodeRank> perkProgress = new List<NodeRank>();
        public List<string> evolved = new List<string>();
        public List<string> moduleBag = new List<string>();
        public List<GearLoadout> loadouts = new List<GearLoadout>();
        public int dieLevel = -1;
        public string dieUp = "", dieDown = "";
        public int shopVisit = -1;
        public List<ShopEntry> shopStock = new List<ShopEntry>();
        public List<BuybackEntry> buyback = new List<BuybackEntry>();
        public string wishlist = "";
        public int shopRep;
        public List<string> consBought = new List<string>();
        public List<string> consActive = new List<string>();
        public List<string> attuneBoosted = new List<string>();
        public ResearchEconSave econ = new ResearchEconSave();
        public int boardRerolls;
        public int boardLevel = -1;
        public string boardClass = "";
        public List<ContractState> board = new List<ContractState>();
        public List<ContractState> accepted = new List<ContractState>();
        public int[] giverRep = new int[4];
        public string chain = "";
        public int chainStep;
        public bool chainRetried;
        public List<string> chainStory = new List<string>();
        public List<string> chainsDone = new List<string>();
        public List<ContractState> rewardQueue = new List<ContractState>();
        public List<ContractHistory> contractHistory = new List<ContractHistory>();
        public List<HighlightSave> highlights = new List<HighlightSave>();
        public string migrationNote = "";
        public TeamRunSave team = new TeamRunSave();

        /// <summary>
        /// An unknown id returns 0, so an attribute that was never set reads the same as one set to
        /// zero rank.
        /// </summary>
        public int AttributePoints(string id)
        {
            foreach (NodeRank node in attributes)
            {
                if (node.id == id)
                    return node.rank;
            }
            return 0;
        }

        /// <summary>
        /// Sums every entry's rank, so ranks of 3 and 2 give 5 spent; duplicate ids would each be
        /// counted.
        /// </summary>
        public int SpentAttributePoints()
        {
            int total = 0;
            foreach (NodeRank node in attributes)
                total += node.rank;
            return total;
        }

        /// <summary>
        /// Overwrites the first entry with this id in place, otherwise appends a new one; setting 0
        /// keeps the entry rather than removing it.
        /// </summary>
        public void SetAttribute(string id, int value)
        {
            foreach (NodeRank node in attributes)
            {
                if (node.id == id)
                {
                    node.rank = value;
                    return;
                }
            }
            attributes.Add(new NodeRank { id = id, rank = value });
        }

        /// <summary>
        /// A null or empty uid returns null before the scan, so blank equipped slots resolve to no
        /// item.
        /// </summary>
        public GearItem FindItem(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return null;
            foreach (GearItem item in inventory)
            {
                if (item.uid == uid)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// A lazy iterator that follows slot order and drops uids with no matching inventory item,
        /// so it can yield fewer items than equipped has slots and reflects inventory as it is when
        /// enumerated.
        /// </summary>
        public IEnumerable<GearItem> EquippedItems()
        {
            foreach (string uid in equipped)
            {
                GearItem item = FindItem(uid);
                if (item != null)
                    yield return item;
            }
        }

        /// <summary>
        /// Matches by uid string value against the slots, so any inventory item whose uid appears
        /// in equipped counts; passing null throws when g.uid is read.
        /// </summary>
        public bool IsEquipped(GearItem g)
        {
            return Array.IndexOf(equipped, g.uid) >= 0;
        }
    }
}
