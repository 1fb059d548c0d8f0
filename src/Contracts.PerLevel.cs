/*
 * Rolls, describes and advances the per-level contracts built from seven fixed templates. Roll
 * takes a generator from RunInfo.RngFor using a value computed only from the level index, drops
 * multiplayer-only templates when solo, and draws without replacement. Make fixes each contract's
 * target and XP for that level. Progress, Fail, TickTimers and LevelCompleted change status in
 * place on the caller's list and only ever act on Active contracts, so a Done or Failed contract
 * is never changed again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// Per-level contracts rolled from a fixed template pool. The level's seed
    /// picks the same set on every client.
    internal static class Contracts
    {
        /// <summary>
        /// Values stored in ContractState.status.
        /// </summary>
        public const int Active = 0;
        public const int Done = 1;
        public const int Failed = 2;

        private sealed class Template
        {
            public string Type = "";
            /// <summary>
            /// Maps a level index to the goal count; the default goal is 1.
            /// </summary>
            public Func<int, int> Target = _ => 1;
            public int Xp;
            /// <summary>
            /// -1 means no gear reward, 0 means plain gear, and anything above 0 is a rarity floor
            /// named through Gear.Rarity.
            /// </summary>
            public int GearFloor = -1;
            public int AttributePoints;
            public bool MultiplayerOnly;
        }

        /// <summary>
        /// Targets use integer division: Exterminate at level 9 needs 2 + 3 = 5 kills and is
        /// clamped to 6 from level 12 on; Speedrun at level 5 allows 8 + 2 = 10 minutes.
        /// </summary>
        private static readonly Template[] Templates =
        {
            new Template { Type = "Exterminate", Target = lvl => Mathf.Clamp(2 + lvl / 3, 2, 6), Xp = 70 },
            new Template { Type = "EliteHunter", Target = _ => 1, Xp = 90, GearFloor = 2, AttributePoints = 1 },
            new Template { Type = "Speedrun", Target = lvl => 8 + lvl / 2, Xp = 120, GearFloor = 1 },
            new Template { Type = "NoCasualties", Target = _ => 1, Xp = 110, GearFloor = 1, MultiplayerOnly = true },
            new Template { Type = "Rescue", Target = _ => 1, Xp = 60, AttributePoints = 1, MultiplayerOnly = true },
            new Template { Type = "Specialist", Target = _ => 3, Xp = 90 },
            new Template { Type = "Haul", Target = _ => 2, Xp = 60, GearFloor = 0 },
        };

        /// XP scales 4% per level index.
        private static ContractState Make(Template t, int levelIndex) => new ContractState
        {
            type = t.Type,
            target = t.Target(levelIndex),
            rewardXp = Mathf.RoundToInt(t.Xp * (1f + levelIndex * 0.04f)),
            rewardGearFloor = t.GearFloor,
            rewardAttributePoints = t.AttributePoints,
        };

        /// <summary>
        /// XP grows 4% per level index, so Speedrun at level 10 pays RoundToInt(120 * 1.4) = 168.
        /// </summary>
        public static List<ContractState> Roll(int levelIndex, bool multiplayer, int extra = 0)
        {
            // The seed depends only on the level index, so repeated calls for the same level
            // return the same draws.
            System.Random rng = RunInfo.RngFor(levelIndex * 7477 + 11);
            var pool = new List<Template>();
            foreach (Template t in Templates)
                if (multiplayer || !t.MultiplayerOnly) pool.Add(t);

            var rolled = new List<ContractState>();
            // A negative extra is ignored, and the count is capped at the pool size; solo play
            // leaves 5 templates, so no more than 5 contracts roll.
            int count = Math.Min(RunInfo.ContractCount + Math.Max(0, extra), pool.Count);
            for (int i = 0; i < count; i++)
            {
                int pick = rng.Next(pool.Count);
                Template t = pool[pick];
                // Removing the pick keeps the same contract type from being rolled twice.
                pool.RemoveAt(pick);
                rolled.Add(Make(t, levelIndex));
            }
            return rolled;
        }

        /// Every template for this level, with whether it needs multiplayer.
        public static List<(ContractState contract, bool multiplayerOnly)> Catalog(int levelIndex)
        {
            // Skips both the random draw and the multiplayer filter, listing all seven templates
            // in array order.
            var all = new List<(ContractState, bool)>();
            foreach (Template t in Templates)
                all.Add((Make(t, levelIndex), t.MultiplayerOnly));
            return all;
        }

        public static string Title(ContractState c)
        {
            switch (c.type)
            {
                case "Exterminate": return "Exterminate: kill " + c.target + " enemies";
                case "EliteHunter": return "Elite Hunter: kill an elite enemy";
                case "Speedrun": return "Speedrun: finish the level within " + c.target + " min";
                case "NoCasualties": return "No Casualties: nobody dies this level";
                case "Rescue": return "Rescue: revive a teammate";
                case "Specialist": return "Specialist: use your ability " + c.target + " times (personal)";
                case "Haul": return "Haul: complete " + c.target + " extraction points";
                default: return c.type;
            }
        }

        public static string Reward(ContractState c)
        {
            var parts = new List<string> { c.rewardXp + " XP" };
            // For example, EliteHunter shows its rarity name followed by "+ gear", and Haul, with
            // a floor of 0, shows plain "gear".
            if (c.rewardGearFloor >= 0)
                parts.Add(c.rewardGearFloor > 0 ? Gear.Rarity(c.rewardGearFloor).name + "+ gear" : "gear");
            if (c.rewardAttributePoints > 0)
                parts.Add("+" + c.rewardAttributePoints + " attribute point");
            return string.Join(", ", parts);
        }

        /// Advances active contracts of this type; returns the ones just completed.
        public static List<ContractState> Progress(List<ContractState> list, string type, int amount = 1)
        {
            var completed = new List<ContractState>();
            foreach (ContractState c in list)
            {
                if (c.status != Active || c.type != type) continue;
                // Progress is capped at the target, and a contract is added to completed only
                // once, because it stops being Active.
                c.progress = Math.Min(c.target, c.progress + amount);
                if (c.progress >= c.target)
                {
                    c.status = Done;
                    completed.Add(c);
                }
            }
            return completed;
        }

        public static void Fail(List<ContractState> list, string type)
        {
            foreach (ContractState c in list)
                if (c.status == Active && c.type == type) c.status = Failed;
        }

        /// Level end: No Casualties and an in-time Speedrun complete; a late Speedrun fails.
        public static List<ContractState> LevelCompleted(List<ContractState> list, float elapsedSeconds)
        {
            var completed = new List<ContractState>();
            foreach (ContractState c in list)
            {
                if (c.status != Active) continue;
                // NoCasualties completes whenever it is still Active here. A Speedrun with a
                // 10-minute target completes at exactly 600 seconds. Any other type stays Active.
                if (c.type == "NoCasualties" || (c.type == "Speedrun" && elapsedSeconds <= c.target * 60f))
                {
                    c.progress = c.target;
                    c.status = Done;
                    completed.Add(c);
                }
                else if (c.type == "Speedrun")
                    c.status = Failed;
            }
            return completed;
        }

        public static void TickTimers(List<ContractState> list, float elapsedSeconds)
        {
            // Uses a strict greater-than, matching the <= check in LevelCompleted, so a run ending
            // exactly on the limit still counts as in time.
            foreach (ContractState c in list)
                if (c.status == Active && c.type == "Speedrun" && elapsedSeconds > c.target * 60f)
                    c.status = Failed;
        }
    }
}
