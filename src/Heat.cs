using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>HEAT: cumulative danger the team votes on between chapters;
    /// it pays haul SCRAP and luck. Defs come from the embedded "heat" data.</summary>
    [Serializable]
    public class HeatCardDef
    {
        public string id = "";
        public string name = "";
        public string desc = "";
        public int heat = 1;
    }

    [Serializable]
    public class HeatFile
    {
        public int version = 1;
        public int offered = 3;
        public int maxRewardHeat = 10;
        public float scrapPerHeat = 4f;
        public float luckPerHeat = 1f;
        public HeatCardDef[] cards = Array.Empty<HeatCardDef>();
    }

    internal static class Heat
    {
        public const string Skip = "skip";
        public static HeatFile Data = new HeatFile();
        /// actor -> option index; empty outside a vote.
        private static readonly Dictionary<int, int> Votes = new Dictionary<int, int>();

        public static void Load()
        {
            try { Data = Json.Deserialize<HeatFile>(ClassDatabase.ReadWithOverride("heat", ClassDatabase.ReadEmbedded("heat"))) ?? new HeatFile(); }
            catch (Exception e) { Plugin.Log.LogError("heat data parse error: " + e.Message); Data = new HeatFile(); }
            Data.cards = Data.cards ?? Array.Empty<HeatCardDef>();
        }

        public static bool On => Plugin.Cfg.HeatOn.Value;

        public static HeatCardDef Card(string id)
        {
            foreach (HeatCardDef c in Data.cards)
                if (c != null && c.id == id)
                    return c;
            return null;
        }

        /// <summary>The run's current heat; 0 while heat is off.</summary>
        public static int Total => !On ? 0 : RunShape.Cur.Heat;

        public static bool Has(string id) => On && Array.IndexOf(RunShape.Cur.HeatCards, id) >= 0;

        /// <summary>Scrap and luck rewards hang off one number, capped so a
        /// runaway heat can never break the reward economy.</summary>
        private static int RewardHeat => Mathf.Clamp(Total, 0, Mathf.Clamp(Data.maxRewardHeat, 0, 50));
        /// <summary>Haul SCRAP multiplier (1.08 at heat 2 with the default 4 per heat).</summary>
        public static float ScrapMult => 1f + RewardHeat * Mathf.Clamp(Data.scrapPerHeat, 0f, 20f) / 100f;
        /// <summary>Flat luck from heat alone (stacks with mantras).</summary>
        public static float Luck => RewardHeat * Mathf.Clamp(Data.luckPerHeat, 0f, 5f);

        // Boons read from the run's cards.
        /// <summary>1.2 with the monster surge card: whole-level monster budget.</summary>
        public static float Monsters => Has("monster_surge") ? 1.2f : 1f;
        /// <summary>1.15 with the lean shop card: every shop price.</summary>
        public static float ShopPrices => Has("lean_shop") ? 1.15f : 1f;
        /// <summary>1 extra boss modifier with the hardened bosses card.</summary>
        public static int BossMods => Has("hardened_bosses") ? 1 : 0;
        /// <summary>1.25 boss health with the hardened bosses card.</summary>
        public static float BossHealth => Has("hardened_bosses") ? 1.25f : 1f;

        // ---------------- names ----------------
        public static string Name(string option) => option == Skip ? "Skip" : Card(option)?.name ?? option;

        public static string Text(string option)
        {
            if (option == Skip)
                return $"<b>Skip</b>\nNo heat added this chapter. Heat stays at {Total}.";
            HeatCardDef c = Card(option);
            if (c == null)
                return option;
            int heatAfter = Total + c.heat;
            int rewardAfter = Mathf.Min(heatAfter, Data.maxRewardHeat);
            return $"<b>{c.name}</b>  <color=#ff8a5c>+{c.heat} heat</color>\n<color=#ff9a8a>{c.desc}</color>\n<color=#73ff66>Heat {Total} -> {heatAfter}: haul Scrap +{rewardAfter * Data.scrapPerHeat:0}%, luck +{rewardAfter * Data.luckPerHeat:0}</color>";
        }

        // ---------------- host engine ----------------
        public static int VoteCount => Votes.Count;
        public static int[] VoteBy => RunShape.Pairs(Votes);
        public static bool Voted(int actor) => Votes.ContainsKey(actor);

        /// <summary>Offer Skip plus N forward-only cards (never one already taken).</summary>
        public static void HostOpen(TeamRunSave t, int milestone)
        {
            Votes.Clear();
            t.heatOffer.Clear();
            t.heatFor = 0;
            if (!On)
                return;
            var pool = new List<HeatCardDef>();
            foreach (HeatCardDef c in Data.cards)
                if (c != null && c.id != "" && !t.heatCards.Contains(c.id))
                    pool.Add(c);
            if (pool.Count == 0)
                return;
            System.Random rng = RunInfo.RngFor(milestone * 6151 + 29);
            t.heatOffer.Add(Skip);
            for (int i = 0; i < Mathf.Clamp(Data.offered, 1, 4) && pool.Count > 0; i++)
            {
                int k = rng.Next(pool.Count);
                t.heatOffer.Add(pool[k].id);
                pool.RemoveAt(k);
            }
            t.heatFor = milestone;
            Plugin.Log.LogInfo($"[heat] milestone {milestone}: heat vote open (heat {t.heat}) - {string.Join(", ", t.heatOffer.ConvertAll(Name))}.");
        }

        /// <summary>Records a vote outside a level; decides once every player has voted.</summary>
        public static void HostVote(TeamRunSave t, int actor, int milestone, int option)
        {
            if (t.heatFor == 0 || t.heatFor != milestone || option < 0 || option >= t.heatOffer.Count || Game.InLevel())
                return;
            Votes[actor] = option;
            if (Votes.Count >= Game.Players().Count)
                HostDecide(t, "everyone voted");
        }

        /// <summary>A player with the crown gear counts as two votes.</summary>
        private static int CrownWeight(int actor)
        {
            foreach (PlayerAvatar pl in Game.Players())
                if (pl != null && Game.ActorNumber(pl) == actor)
                    return ClassStats.Get(pl, "gear.crown") > 0f ? 2 : 1;
            return 1;
        }

        /// <summary>Majority (ties to the earlier option); empty string outside
        /// an open vote.</summary>
        public static string HostDecide(TeamRunSave t, string why)
        {
            if (t.heatFor == 0 || t.heatOffer.Count == 0)
                return "";
            var tally = new int[t.heatOffer.Count];
            foreach (KeyValuePair<int, int> v in Votes)
                if (v.Value >= 0 && v.Value < tally.Length)
                    tally[v.Value] += CrownWeight(v.Key);
            int best = 0;
            for (int i = 1; i < tally.Length; i++)
                if (tally[i] > tally[best]) best = i;
            // Ascension 9: a Skip that won with no more than half the
            // ballots gives way to the best card.
            if (Ascension.AtLeast(9) && best == 0 && tally.Length > 1 && tally[0] * 2 <= Votes.Count)
            {
                best = 1;
                for (int i = 2; i < tally.Length; i++)
                    if (tally[i] > tally[best]) best = i;
            }
            string option = t.heatOffer[best];
            int want = Votes.Count;
            t.heatOffer.Clear();
            t.heatFor = 0;
            Votes.Clear();
            HeatCardDef c = Card(option);
            if (option == Skip || c == null)
            {
                Plugin.Log.LogInfo($"[heat] skipped ({tally[best]} of {want} vote(s), {why}): heat stays {t.heat}.");
                return $"heat|Heat stays at {t.heat}: the team skipped";
            }
            t.heatCards.Add(c.id);
            t.heat += Mathf.Max(0, c.heat);
            Plugin.Log.LogInfo($"[heat] {c.name} +{c.heat} ({tally[best]} of {want} vote(s), {why}): heat {t.heat}.");
            return $"heat|Heat {t.heat}: {c.name} ({c.desc})";
        }

        public static void Reset() => Votes.Clear();
    }
}
