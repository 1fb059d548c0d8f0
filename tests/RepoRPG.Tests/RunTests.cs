using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace RepoRPG.Tests
{
    // The run: contracts, votes, research, run shape, elites and bosses, elements, bigger lobbies,
    // late join and the game rules the mod changes, each driven through the Host as a player would.
    public class RunTests
    {
        internal static string NewFolder() => Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));

        // The settings file as a player would have edited it before the start.
        internal static string WithConfig(string folder, string cfg)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "rpgmod.semibotrpg.cfg"), cfg);
            return folder;
        }

        // A data override (config/RepoRPG/<stem>.override.json) made from the plug-in's own data.
        internal static string WithOverride(string folder, string stem, Action<JsonNode> edit)
        {
            using var s = System.Reflection.Assembly.Load("RepoRPG").GetManifestResourceStream("RepoRPG." + stem + ".json");
            var root = JsonNode.Parse(new StreamReader(s).ReadToEnd());
            edit(root);
            string dir = Path.Combine(folder, "BepInEx", "config", "RepoRPG");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, stem + ".override.json"), root.ToJsonString());
            return folder;
        }

        // ---- Contracts -------------------------------------------------------------------------------------
        // Only the "extract" and "rival carry" contracts exist, so the board's offers are known; rerolls are free.
        static string OnlyExtractContract() => WithOverride(WithConfig(NewFolder(), "[Contracts]\nRerollScrap = 0\nRerollStep = 0\n"), "contracts", d =>
            d["contracts"] = new JsonArray(d["contracts"].AsArray().Where(c => (string)c["obj"] is "extract" or "rival.carry").Select(c => c.DeepClone()).ToArray()));

        [Fact]
        public void ContractTakenAtTheShopBoardIsCompletedByExtracting()
        {
            var cmds = new System.Collections.Generic.List<string> { "frames 5", "join Bob", "shop", "frames 120", "key K", "key Alpha8", "frames 2",
                "click PERSONAL ·", "screen", "click ACCEPT", "click BUY", "frames 10", "screen", "key K",
                "level", "frames 120", "extract", "frames 300", "shop", "frames 120", "key K", "key Alpha8", "frames 2" };
            // On the second level the host races Bob (his accept as his machine sends it) on a rival contract; a board
            // offers one half the time, so it is rerolled until it does.
            for (int i = 0; i < 20; i++) cmds.AddRange(new[] { "click RIVAL CARRY", "click ACCEPT", "click BUY", "click REROLL", "click BUY" });
            cmds.AddRange(new[] { "key K", "send 2 150 1397903431 4 59b [ 1b 7 b1 rival_carry 1 1 2 ]", "frames 2",
                "level", "frames 120", "valuable 5000", "grab 27", "extract", "frames 300", "screen" });
            string o = HostRun.RunIn(OnlyExtractContract(), cmds.ToArray());
            Assert.Contains("Open · slots 1/2", o);
            Assert.Contains("Complete 1 extraction.", o);
            Assert.Contains("[rep] Archivist: 0 -> 1 (+1, Extract).", o);
            Assert.Contains("Rival carry: 1. Player 1  2. Bob 0", o);
        }

        [Fact]
        public void DroppingATakenContractFreesItsSlot()
        {
            string o = HostRun.RunIn(OnlyExtractContract(), "frames 5", "shop", "frames 120", "key K", "key Alpha8", "frames 2", "click PERSONAL ·", "click ACCEPT",
                "click BUY", "frames 10", "screen", "click Next level", "frames 2", "click DROP", "frames 2", "click BUY", "frames 10", "screen");
            Assert.Contains("Open · slots 1/2", o);
            Assert.StartsWith("Open · slots 0/2", o.Substring(o.LastIndexOf("Open · slots")));
        }

        // ---- Votes ------------------------------------------------------------------------------------------
        // With the Sponsors research done (account.json) the run also opens a sponsor vote of three givers.
        [Fact]
        public void TeamContractVoteCastInTheVotesTabDecidesIt()
        {
            string folder = WithConfig(NewFolder(), "[Notices]\nOpenToNotice = false\n"), dir = Path.Combine(folder, "BepInEx", "config", "RepoRPG");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "account.json"), "{ \"research\": { \"done\": [ \"crew_drills\", \"sponsors\" ] } }");
            // The contract is accepted from the pane, which still shows it at the next shop: its VOTE FOR THIS casts nothing on the next
            // contract (save "a" draws Big haul, then Deathless).
            string o = HostRun.RunIn(folder, "frames 5", "load a", "level", "frames 60", "extract", "frames 300", "shop", "frames 120", "key K", "key Alpha7", "frames 2",
                "click SAFE ROUTE", "scroll 0 ACCEPT", "click VOTE FOR THIS", "frames 10", "key K", "level", "frames 60",
                "extract", "frames 300", "shop", "frames 120", "key K", "click SKIP", "key Alpha7", "frames 2", "click VOTE FOR THIS", "frames 3");
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(o, @"\[team contract\] [\w ]+: accepted \(1 accept, 0 decline, 1 players, majority\)\."));
            Assert.Matches(@"\[research\] sponsor vote: \w+, \w+, \w+\.", o);
            Assert.Contains("[routes] level 2: Safe Route (1 of 1 vote(s), everyone voted).", o);
        }

        // ---- Research ---------------------------------------------------------------------------------------
        [Fact]
        public void ResearchStartedWithBossDataFinishesAfterTwoLevels()
        {
            // A boss on the first level pays 60 Data; at half cost the Recall Beacon takes 40.
            string folder = WithConfig(NewFolder(), "[RPG]\nEliteBaseChance = 0\n[Bosses]\nFirstBossLevel = 1\n[Research]\nCostScale = 50\n");
            var cmds = new System.Collections.Generic.List<string> { "frames 5", "level", "frames 60", "enemy", "frames 1300", "hurt 10 2000",
                "frames 10", "shop", "frames 120", "key K", "key Alpha7", "key E", "frames 2", "click Recall", "frames 2",
                "click START RESEARCH", "frames 2", "click START", "frames 10", "key K" };
            for (int i = 0; i < 3; i++) cmds.AddRange(new[] { "level", "frames 150", "extract", "frames 150", "shop", "frames 150" });
            string o = HostRun.RunIn(folder, cmds.ToArray());
            Assert.Contains("[research] started Recall Beacon (40 Data, 2 levels). 20 Data left.", o);
            Assert.Contains("[research] finished Recall Beacon.", o);
        }

        // ---- Run shape --------------------------------------------------------------------------------------
        [Fact]
        public void SeasonReachesMilestonesAndSealsTheFinaleWhileItsBossLives()
        {
            // A short season: 3 chapters of 2 levels, so level 2 is a milestone and level 6 the finale. Level 2 takes long
            // enough (20 s) for its boss to be picked. After the victory Bob joins and the host alone votes to end the run;
            // leaving the shop decides it, and the team goes back to the main menu 15 s later.
            string folder = WithConfig(NewFolder(), "[RPG]\nEliteBaseChance = 0\nEliteChancePerLevel = 0\nEliteMaxChance = 0\n[Milestones]\nEvery = 2\n[Season]\nLength = Custom\nChapters = 3\n");
            var cmds = new System.Collections.Generic.List<string> { "frames 5" };
            for (int i = 0; i < 5; i++) cmds.AddRange(new[] { "level", i == 1 ? "frames 1300" : "frames 60", "extract", "frames 60", "shop", "frames 60" });
            // In the shop after level 2 the pinned route card's SAFE ROUTE is clicked twice: the second click, after the vote closed, casts nothing.
            cmds.InsertRange(13, new[] { "key K", "key Alpha3", "frames 2", "click VOTES", "frames 2", "click ROUTE VOTE", "frames 2", "click SAFE ROUTE", "frames 3", "click SAFE ROUTE", "frames 3", "key Q", "key K" });
            cmds.AddRange(new[] { "level", "frames 60", "enemy", "frames 1300", "extract", "hurt 70 100000", "frames 5", "extract", "frames 300", "shop", "frames 60",
                "join Bob", "frames 5", "key K", "key Alpha7", "frames 2", "click END THE RUN", "frames 2", "click END THE RUN", "key K", "lobby", "frames 960" });
            string o = HostRun.RunIn(folder, cmds.ToArray());
            Assert.Contains("[run] milestone 1 reached (level 2): 1 reward(s) owed", o);
            Assert.Contains("[routes] level 3: route vote open", o);
            Assert.Contains("[routes] level 3: Safe Route (1 of 1 vote(s), everyone voted).", o);
            Assert.DoesNotContain("everyone voted): heat", o);
            Assert.Contains("[boss] no eligible monster this level.", o);
            Assert.Contains("[boss] milestone boss The Liquidator (", o);
            Assert.Contains("extraction point Idle", o);
            Assert.Contains("extraction point Active", o.Substring(o.IndexOf("enemy 70: health 0/")));
            Assert.Contains("[season] VICTORY: the finale (level 6, chapter 3) was won", o);
            Assert.Contains("[run] VICTORY recap: 6 level(s) cleared", o);
            Assert.Contains("[season] the team chose End: the run is complete (1 of 1 vote(s)).", o);
            Assert.Contains("[season] run complete: back to the main menu.", o);
        }

        // ---- Elites and bosses ------------------------------------------------------------------------------
        [Fact]
        public void BossLevelPromotesAMonsterAndItsKillPays()
        {
            string folder = WithConfig(NewFolder(), "[RPG]\nEliteBaseChance = 0\n[Bosses]\nFirstBossLevel = 1\n");
            // past the game's 60 s despawn the parent tries to spawn it again
            string o = HostRun.RunIn(folder, "frames 5", "level", "frames 60", "enemy", "frames 1300", "hurt 10 2000", "frames 10", "frames 3700", "hurt 10 0");
            Assert.Matches(@"\[boss\] \w+ [\w ]+ \([\w ]+\) on Enemy\.", o);
            Assert.Contains("killed (Enemy, id 10): it stays dead this level.", o);
            Assert.Contains("[research] +60 Data (Boss core)", o);
            Assert.Contains("[boss] respawn of killed Enemy Parent 1 (id 10) blocked: it stays dead this level.", o);
            Assert.EndsWith("enemy 10: dead", o.Substring(0, o.LastIndexOf("enemy 10:") + 14));
        }

        [Fact]
        public void KilledBossComesBackOnlyAsANormalMonsterWhenSetTo()
        {
            string folder = WithConfig(NewFolder(), "[RPG]\nEliteBaseChance = 0\n[Bosses]\nFirstBossLevel = 1\nKilledBossRespawn = AsNormalMonster\n[Debug]\nBossDebug = true\n");
            string o = HostRun.RunIn(folder, "frames 5", "level", "frames 60", "enemy", "frames 1300", "hurt 10 2000", "frames 3710", "hurt 10 0", "frames 1300");
            Assert.Contains("killed (Enemy, id 10): it can come back only as a normal monster.", o);
            Assert.Contains("[boss] Enemy Parent 1 (id 10) respawns as a normal monster.", o);
            Assert.Contains("enemy 10: health 100/100", o);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(o, @"\[boss\] [\w ]+ \([\w ]+\) on Enemy\."));
        }

        [Fact]
        public void EnemiesRollEliteAtTheElitePercent()
        {
            string folder = WithConfig(NewFolder(), "[RPG]\nEliteBaseChance = 100\nEliteMaxChance = 100\n");
            string o = HostRun.RunIn(folder, "frames 5", "level", "frames 60", "enemy", "frames 120");
            Assert.Contains("Elite Champion (", o);
        }

        // ---- Elements ---------------------------------------------------------------------------------------
        // The first level's haul pays for the gun, hauled to the shop's extraction point (id 12), and it waits by the truck in the next level (id 15).
        static string[] BuyGunAndHoldIt(params string[] inShop) => new[] { "extract", "frames 300", "shop", "frames 120", "extract 12", "frames 90" }
            .Concat(inShop).Concat(new[] { "level", "frames 60", "grab 15" }).ToArray();

        [Fact]
        public void BoughtCoatingBurnsAMonsterHitWithTheHeldGun()
        {
            // The first level's boss pays the 30 Scrap an Incendiary Coating costs in the mod's shop; no elite in the second level.
            string folder = WithConfig(NewFolder(), "[RPG]\nEliteBaseChance = 0\nEliteChancePerLevel = 0\n[Bosses]\nFirstBossLevel = 1\n");
            string o = HostRun.RunIn(folder, new[] { "frames 5", "level", "frames 60", "enemy", "frames 1300", "hurt 10 2000", "frames 10" }
                .Concat(BuyGunAndHoldIt("key K", "key Alpha2", "key E", "frames 2", "click CONSUMABLES", "frames 2", "click Incendiary",
                "frames 2", "click BUY 30 SCRAP", "frames 2", "click BUY", "frames 5", "key K")).Concat(new[] { "enemy 3", "frames 60", "hit 21 10", "frames 120", "hurt 21 0" }).ToArray());
            Assert.Contains("Shop: 1 item(s) for $2K", o);
            Assert.Contains("[elements] Player's Fire (coating) applied Burn to Enemy 1 with holding Item Gun Handgun (supported).", o);
            Assert.Matches(@"enemy 21: health 90/100\r?\nenemy 21: health [1-8]\d/100", o);   // the burn ticks on after the hit
        }

        // ---- Bigger lobbies ---------------------------------------------------------------------------------
        [Fact]
        public void TwelvePlayersScaleTheLevelGetSpawnPointsMadeAndAreListedInColumns()
        {
            var cmds = new System.Collections.Generic.List<string> { "frames 5" };
            for (int n = 2; n <= 12; n++) cmds.Add("join P" + n);
            cmds.AddRange(new[] { "frames 30", "level", "frames 120", "menu escape", "frames 1", "screen", "menu lobby", "frames 1", "screen" });
            string o = HostRun.RunIn(WithConfig(NewFolder(), "[Players]\nMaxPlayers = 12\n"), cmds.ToArray());
            Assert.Contains("[scaling] level 1: 12 players: Monsters x1.73, Health x1.37, Valuables x1.88, Haul goal x1.73", o);
            Assert.Contains("[players] 12 players, 6 spawn points in 'Level - Manor': made 6 more", o);
            Assert.Contains("[player 9] P10 at (0.00, -198.00, 0.00)", o);
            Assert.Contains("[player 10] P11 at (-131.00, 0.00, 0.00)", o);   // the eleventh row heads a second column
            string lobby = o.Substring(o.IndexOf("level: Level - Lobby Menu"));
            Assert.Contains("[player 10] P11 at (108.00, 0.00, 0.00)", lobby);   // the lobby menu's columns go right, 32 px a row
            Assert.Contains("[player 11] P12 at (108.00, -32.00, 0.00)", lobby);
        }

        // The game's room holds 6 players unless MaxPlayers says otherwise: a seventh is refused.
        [Fact]
        public void TheGamesRoomOfSixRefusesASeventhPlayer()
        {
            string o = HostRun.Run("frames 5", "join P2", "join P3", "join P4", "join P5", "join P6", "join P7", "frames 5");
            Assert.Contains("P6 joined as actor 6", o);
            Assert.Contains("the room is full", o);
            Assert.DoesNotContain("P7 joined", o);
        }

        // ---- Late join --------------------------------------------------------------------------------------
        [Fact]
        public void PlayerJoiningMidLevelIsWelcomedGivenTheWorldAndSpawned()
        {
            // Bob's machine answers as the plug-in's client would: its scene is ready (60/3), then it asks to be spawned (60/7).
            string o = HostRun.Run("frames 5", "level", "frames 120", "join Bob", "frames 60",
                "send 2 150 1397903431 4 60b [ 3b ]", "frames 60", "send 2 150 1397903431 4 60b [ 7b false ]", "frames 30", "me Bob");
            Assert.Contains("[late join] Bob joined mid-level: welcomed, waiting for their scene.", o);
            Assert.Contains("[photon] event 150 (Object[] 1397903431, 4, 60, Object[2]) -> actor 2", o);
            Assert.Contains("[late join] Bob is in (mid-level,", o);
            Assert.Contains("[late join] Bob asks to be spawned.", o);
            Assert.Matches(@"Bob at \([-\d., ]+\): health [1-9]\d*/100", o.Substring(o.LastIndexOf("asks to be spawned")));
        }

        // ---- Game rules the mod changes ---------------------------------------------------------------------
        [Fact]
        public void ValueMultiplierScalesTheLevelsValuables()
        {
            string folder = WithConfig(NewFolder(), "[Valuables]\nValueMultiplier = 2\n");
            string o = HostRun.RunIn(folder, "frames 5", "level", "frames 60");
            var m = System.Text.RegularExpressions.Regex.Match(o, @"\[valuables\] (\d+) valuables rolled \$([\d,]+) -> \$([\d,]+) \(x[\d.]+; 0 overpriced modded ones normalized, value multiplier x2\)");
            Assert.True(m.Success, o);
            int Num(int g) => int.Parse(m.Groups[g].Value.Replace(",", ""));
            // each value is doubled, then rounded to whole hundreds
            Assert.InRange(Num(3) - 2 * Num(2), -50 * Num(1), 50 * Num(1));
        }

        // Curses: the Debug page's cursed items (only the Rift Striders and the Hollow Plating here). The Rift Striders, worn in
        // a level, block Jump; the Hollow Plating, put on in their place, halves health on the run's first level too.
        [Fact]
        public void WornRiftStridersBlockJumpAndHollowPlatingHalvesHealth()
        {
            string folder = WithOverride(WithConfig(NewFolder(), "[Debug]\nDebugTools = true\n"), "gear", d =>
                d["cursed"] = new JsonArray(d["cursed"].AsArray().Where(c => (string)c["id"] is "rift" or "hollow").Select(c => c.DeepClone()).ToArray()));
            string o = HostRun.RunIn(folder, "frames 5", "lobby", "frames 5", "key K", "frames 2", "click SKIP", "frames 2", "click BRUTE", "frames 2",
                "click PLAY AS BRUTE", "frames 2", "click CONFIRM", "frames 3", "key Alpha4", "click DEBUG", "click SPAWN CURSED", "click SPAWN CURSED", "frames 2",
                "key Alpha5", "frames 30", "click Rift Striders", "frames 2", "click EQUIP", "frames 5", "key K", "level", "frames 60", "input Jump", "input Crouch",
                "key K", "frames 2", "click Hollow Plating", "frames 2", "click EQUIP", "key K", "frames 200", "me");
            Assert.Contains("game input Jump: blocked", o);
            Assert.Contains("game input Crouch: down", o);
            var m = System.Text.RegularExpressions.Regex.Match(o, @"Player at \([-\d., ]+\): health (\d+)/(\d+)");
            Assert.InRange(int.Parse(m.Groups[1].Value), 1, (int.Parse(m.Groups[2].Value) + 1) / 2);
        }

        [Fact]
        public void HaulersHeldValuableLosesLessInAHardImpact()
        {
            string o = HostRun.Run(CharacterTests.Pick("HAULER").Concat(new[] { "level", "frames 60", "valuable 1000", "valuable 1000", "grab 10", "impact 10", "impact 11" }).ToArray());
            var lost = System.Text.RegularExpressions.Regex.Matches(o, @"Valuable Small\(Clone\) 1[01]: worth \$(\d+)").Select(m => 1000 - int.Parse(m.Groups[1].Value)).ToArray();
            Assert.InRange(lost[0], lost[1] * 0.85 - 1, lost[1] * 0.85 + 1);   // the Hauler's held one is spared 15% of the loss
        }

        // At OverclockBatteryCost 50 an overclocked shot costs half of its 20; each overclock shortens the shooting and reload it
        // starts, and the next overclock (after the 45 s cooldown) starts again from the gun's own pace.
        [Fact]
        public void GunsmithOverclocksTheBoughtGunWhoseShotDrawsTheMonster()
        {
            string o = HostRun.RunIn(WithConfig(NewFolder(), "[Classes]\nOverclockBatteryCost = 50\n"), new[] { "frames 5" }.Concat(CharacterTests.Pick("GUNSMITH"))
                .Concat(new[] { "level", "frames 60" }).Concat(BuyGunAndHoldIt()).Concat(new[] { "enemy 3", "frames 60", "key F", "frames 5",
                "input Interact", "frames 60", "hurt 21 0", "frames 2700", "key F", "frames 5", "input Interact", "frames 60" }).ToArray());
            Assert.Contains("[overclock] on for 10s: +40% fire rate, +30% gun damage, no battery; held Item Gun Handgun", o);
            Assert.Contains("[overclock] battery Item Gun Handgun: 100 -> 90 (shot, cost x0.5).", o);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(o, @"\(ItemGun\): shooting 0\.5s -> 0\.357s\.").Count);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(o, @"\(ItemGun\): reload 1s -> 0\.714s\.").Count);
            Assert.Matches(@"enemy 21: health \d+/\d+, investigating \(1\.50, 0\.50, -2\.00\)", o);   // it went to look where the gun went off
        }

        // Cartwright's Overdrive: the cart, let go of, drives itself over the floor to the extraction.
        [Fact]
        public void OverdriveCartArrives()
        {
            string o = HostRun.RunIn(WithConfig(NewFolder(), "[Debug]\nCartSpeedLog = true\n"), CharacterTests.Pick("CARTWRIGHT")
                .Concat(new[] { "level", "frames 120", "grab 4", "frames 60", "grab 6", "frames 10", "key F", "frames 200" }).ToArray());
            Assert.Contains("(Overdrive ended: arrived)", o);
        }

        // Monster fights: the Instigator provokes the monster 9 m ahead and the one beside it goes after it; after each hit's shove
        // it walks up to it again, so the fight lands more than two hits.
        [Fact]
        public void ProvokedMonsterIsHitMoreThanOnce()
        {
            string o = HostRun.Run(CharacterTests.Pick("INSTIGATOR").Concat(new[] { "level", "frames 60", "enemy 8", "enemy 9", "frames 40", "key F", "frames 900" }).ToArray());
            Assert.Contains("[provoke] host: Enemy 1 (?, 1 m away) goes after Enemy 2 (?).", o);
            Assert.Matches(@"\[provoke\] host: fight over - [^(]*\(([3-9]|\d\d) hits", o);
        }

        [Fact]
        public void FallingOffTheLevelKillsUnlessLethalFallsIsOff()
        {
            string[] cmds = { "frames 5", "level", "frames 60", "fall 100", "frames 60", "me" };
            Assert.Contains("Player at (0.00, -100.00, 0.00): health 0/100", HostRun.Run(cmds));
            Assert.Contains("Player at (0.00, -100.00, 0.00): health 100/100", HostRun.RunIn(WithConfig(NewFolder(), "[Rules]\nLethalFalls = false\n"), cmds));
        }
    }
}
