using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RepoRPG.Tests
{
    // Account, guide, debug tab, run save, host/client messages and the HUD, each run through the Host as a player would.
    public class AccountTests
    {
        // A game folder whose config turns the host's Debug tab on, as a tester would edit the .cfg.
        static string DebugFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "rpgmod.semibotrpg.cfg"), "[Debug]\nDebugTools = true\n");
            return folder;
        }

        // An ascension win is written to account.json; the next start reads it and the host may pick the level it opened;
        // a win there earns the Ascended title.
        [Fact]
        public void AccountIsKeptBetweenRunsAndOpensTheNextAscension()
        {
            string folder = DebugFolder();
            HostRun.RunIn(folder, "frames 5", "key K", "key Alpha4", "click DEBUG", "click Features", "click ASCENSION WIN", "frames 3");
            Assert.Contains("\"highest\": 0", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "RepoRPG", "account.json")));

            string second = HostRun.RunIn(folder, "frames 5", "key K", "key Alpha4", "click SETTINGS", "click Lobby", "click ›", "frames 2", "screen",
                "key Alpha4", "click DEBUG", "click Features", "click ASCENSION WIN", "frames 3", "key Q", "key Q", "frames 2", "click STYLE", "frames 2",
                "click Title:", "frames 2", "screen", "click Title:", "frames 2", "screen", "join Bob", "frames 150");
            Assert.Contains("[ascension] host picked A1.", second);
            Assert.Contains("ASCENSION 1  up to A1", second);
            Assert.Contains("your best win: A0", second);
            Assert.Contains("TITLE: ASCENDED", second);
            Assert.StartsWith("TITLE: NONE", second.Substring(second.LastIndexOf("TITLE:")));   // the cycler comes back to none
            Assert.Contains(", 56, |", second);   // a joined player gets the summary with no title, and no error
            Assert.DoesNotContain("[player runtime] error", second);
        }

        // Mastering a class (level 30) earns the unlocks counted on mastery and level, and its title can be worn and is saved.
        [Fact]
        public void MasteryEarnsUnlocksAndATitle()
        {
            string folder = DebugFolder();
            string output = HostRun.RunIn(folder, "frames 5", "lobby", "frames 5", "key K", "frames 2", "click SKIP", "frames 2", "click BRUTE", "frames 2",
                "click PLAY AS BRUTE", "frames 2", "click CONFIRM", "frames 3", "key Alpha4", "click DEBUG", "frames 2", "click Features", "frames 2",
                "click MASTER THIS CLASS", "frames 3", "key Q", "key Q", "frames 2", "click STYLE", "frames 2", "click Title:", "frames 2", "screen");
            Assert.Contains("Mastered 1/30   ·   Unlocks 2/24", output);
            Assert.Contains("TITLE: VETERAN", output);
            Assert.Contains("ALTERNATE CLASS COLOURS: OFF", output);
            Assert.Contains("\"title\": \"Veteran\"", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "RepoRPG", "account.json")));
        }

        // An unreadable account.json is not the end of the account: its .bak is read instead, and the Brute mastered there has
        // its prestige tree.
        [Fact]
        public void UnreadableAccountFallsBackOnItsBackup()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(folder, "BepInEx", "config", "RepoRPG");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "account.json"), "{ \"classes\": [");
            File.WriteAllText(Path.Combine(dir, "account.json.bak"), "{ \"classes\": [ { \"id\": \"brute\", \"masteredAt\": \"2026-01-01\" } ] }");
            string output = HostRun.RunIn(folder, "frames 5", "lobby", "frames 5", "key K", "frames 2", "click SKIP", "frames 2", "click BRUTE",
                "frames 2", "click PLAY AS BRUTE", "frames 2", "click CONFIRM", "frames 3", "click Prestige tree", "frames 3", "screen");
            Assert.Contains("[account] account.json unreadable", output);
            Assert.Contains("[account] 1 mastered classes, 0 unlocks.", output);
            Assert.Contains("PRESTIGE: COLOSSUS", output);
        }

        // The Account tab's Runs page, already drawn, shows a run that ends with the history full (20) and every record key there.
        [Fact]
        public void RunsPageShowsTheEndedRunWithAFullHistory()
        {
            string folder = RunTests.NewFolder();
            HostRun.RunIn(folder, "frames 5", "level", "frames 30", "valuable 6000", "extract", "frames 300", "shop", "frames 60");
            string save = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(folder, "persistent", "saves"))[0]);
            string account = Path.Combine(folder, "BepInEx", "config", "RepoRPG", "account.json");
            string old = "{ \"endedUtc\": \"2020-01-01 00:00\", \"levels\": 3, \"chapter\": 1, \"difficulty\": \"Easy\" }";
            File.WriteAllText(account, File.ReadAllText(account).Replace("\"history\": []", "\"history\": [" + string.Join(",", Enumerable.Repeat(old, 20)) + "]")
                .Replace("\"records\": []", "\"records\": [" + string.Join(",", new[] { "levels", "levels.Normal", "streak", "chapter", "bosses", "scrap", "haul" }
                    .Select(k => "{ \"id\": \"" + k + "\", \"rank\": 0 }")) + "]"));
            string[] runsPage = { "key K", "frames 2", "key Alpha4", "frames 2", "click ACCOUNT", "frames 2", "click Runs", "frames 3" };
            string output = HostRun.RunIn(folder, new[] { "frames 5", "load " + save, "frames 30" }.Concat(runsPage)
                .Concat(new[] { "key K", "frames 2", "delete " + save, "frames 5" }).Concat(runsPage).Concat(new[] { "screen" }).ToArray());
            Assert.Contains("[run] run ended: 1 level(s) cleared", output);
            Assert.Matches(@"(?m)^Most levels cleared: 1$", output);
            Assert.Contains("Normal  ·  1 level, chapter 1", output);
        }

        // The first open walks through the basics once; the guide's search narrows the topics.
        [Fact]
        public void GuideWalksThroughOnceAndSearchFindsTopics()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            string first = HostRun.RunIn(folder, "frames 5", "key K", "frames 2", "screen", "click SKIP", "key Alpha4", "click GUIDE",
                "click Search the guide", "key B", "key O", "key O", "key N", "frames 2", "screen");
            Assert.Contains("This is the RPG menu.", first);
            Assert.Contains("boon_", first);
            Assert.Contains("[BC] BONE COLLECTORS", first);

            string again = HostRun.RunIn(folder, "frames 5", "key K", "frames 2", "screen");
            Assert.DoesNotContain("This is the RPG menu.", again);
        }

        // With DebugTools on, the host's Debug tab is there and its buttons act; its layout check waits for its button. The
        // first element coating it gives in a level is Fire; the element module and weapon buttons give the next elements'. Its
        // skill tree check finds nothing: the prestige trees that Account adds as each class's fourth are not counted.
        [Fact]
        public void DebugTabActionsRun()
        {
            string output = HostRun.RunIn(DebugFolder(), "frames 5", "key K", "key Alpha4", "click DEBUG", "click +100 Research Data", "click Check skill trees", "frames 40", "screen",
                "key K", "level", "frames 60", "key K", "key Alpha4", "click DEBUG", "click Element coating", "click Element module", "click Element Weapon",
                "key K", "frames 80", "screen");
            Assert.Contains("HOST DEBUG TOOLS", output);
            Assert.Contains("[research] +100 Data (debug); 100 now.", output);
            Assert.Contains("Data 100", output);
            Assert.Contains("[skill trees] check: all effects are class-exclusive", output);
            Assert.DoesNotContain("trees (needs 3)", output);
            Assert.DoesNotContain("[layout]", output);
            Assert.Contains("[elements] weapon elements: Player Fire (coating)", output);
            Assert.Contains("Module: Shock Module (debug)", output);   // the element buttons give gear.json's own module and weapon
            Assert.Contains("Frost Weapon Module given", output);
        }

        // The RPG run rides on the game's save: saved at a level change, restored with the save, removed with it for good; the host
        // keeps a joining player's pushed run in that save and hands it back when they ask.
        [Fact]
        public void RunSaveFollowsTheGameSaveAndIsHandedToItsPlayer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            HostRun.RunIn(folder, "frames 5", "level", "frames 5");
            string save = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(folder, "persistent", "saves"))[0]);
            string rpgSave = Path.Combine(folder, "BepInEx", "config", "RepoRPG", "saves", save + ".json");
            Assert.True(File.Exists(rpgSave));

            HostRun.RunIn(folder, "frames 5", "load " + save, "lobby", "frames 5", "join Bob", "frames 5",
                $"send 2 150 [ {Key} 4 20b [ {save} 76561198000000002 {{\"selectedClass\":\"brute\"}} ] ]", "frames 5", "level", "frames 5");
            Assert.Contains("\"selectedClass\":\"brute\"", File.ReadAllText(rpgSave));

            string third = HostRun.RunIn(folder, "frames 5", "load " + save, "lobby", "frames 5", "key K", "frames 2", "click SKIP", "frames 2",
                "click BRUTE", "frames 2", "click PLAY AS BRUTE", "frames 2", "click CONFIRM", "frames 3", "key K", "level", "frames 60", "enemy",
                "hurt 11 1000", "join Bob", "frames 5", $"send 2 150 [ {Key} 4 18b [ {save} 76561198000000002 ] ]", "frames 5", "delete " + save, "frames 5");
            Assert.Contains($"Run '{save}' restored for 76561198000000001", third);
            Assert.Contains("Sent Bob (76561198000000002) their saved progress.", third);
            Assert.Contains($"Save '{save}' was deleted by the game (run over): its RPG progress was removed too.", third);
            Assert.False(File.Exists(rpgSave));   // the host's Brute and its XP are not written back under the new run
        }

        // The plug-in's messages as another player's machine sends them: [key, protocol, type, payload] on event 150.
        const int Key = 1397903431;

        // A joining player asks for the host's settings and gets them; an older mod is paused (version and protocol);
        // a repeated request is answered again but decided once; a client waiting for its progress asks, not floods, and takes the answer.
        // When Bob hosts with another version, the Host tab says we are paused.
        [Fact]
        public void HostAnswersClientsAndPausesOtherVersions()
        {
            string output = HostRun.Run("frames 5", "lobby", "join Bob", "frames 5",
                $"send 2 150 [ {Key} 4 55b 0b ]", "frames 3",
                $"send 2 150 [ {Key} 4 54b [ 1 1.0.0 ] ]", "frames 3",
                $"send 2 150 [ {Key} 3 54b [ 1 1.0.0 ] ]", "frames 3",
                $"send 2 150 [ {Key} 4 10b [ 7 nothing 10 ] ]", "frames 3",
                $"send 2 150 [ {Key} 4 10b [ 7 nothing 10 ] ]", "frames 3",
                "master 2", "frames 3", $"send 2 150 [ {Key} 4 9b [ s[ ] s[ ] ] ]", "frames 3", $"send 2 150 [ {Key} 4 9b [ s[ ] s[ ] ] ]",
                $"send 2 150 [ {Key} 4 3b [ other 1 0 3 abc ] ]", "frames 150", $"send 2 150 [ {Key} 4 19b [ other {{\"selectedClass\":\"brute\"}} ] ]", "frames 3",
                $"send 2 150 [ {Key} 4 9b [ s[ ] s[ ] 1 1.0.99 ] ]", "frames 5", "key K", "key Alpha4", "key E", "frames 5", "screen");
            Assert.Contains("Paused: the host runs RepoRPG 1.0.99, you run 1.0.88.", output);
            Assert.Contains($"event 150 (Object[] {Key}, 4, 9, Object[4]) -> actor 2", output);
            Assert.Contains("[settings] Bob runs RepoRPG 1.0.0, this is ", output);
            Assert.Contains("their mod is paused in this lobby.", output);
            Assert.Contains("Player 2 (Bob) runs an older version (protocol 3;", output);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, @"Mod shop: refused Bob \(nothing\)"));
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(output, $@"event 150 \(Object\[\] {Key}, 4, 11,").Count);
            // As a client (Bob hosts) asking for its progress and waiting for the answer: a push or two, not one a frame; the answer used once.
            int host = output.IndexOf("actor 2 is the host"), answer = output.IndexOf("Run 'other' restored for 76561198000000001: class 'brute'");
            string waiting = output.Substring(host, answer - host);
            Assert.Contains($"{Key}, 4, 18,", waiting);
            Assert.InRange(System.Text.RegularExpressions.Regex.Matches(waiting, $@"{Key}, 4, 20,").Count, 1, 3);
            Assert.Equal(answer, output.LastIndexOf("Run 'other' restored for"));
        }

        // With Lobby/VersionMismatch = Kick the host removes a player whose mod version differs.
        [Fact]
        public void VersionMismatchKickRemovesThePlayer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "rpgmod.semibotrpg.cfg"), "[Lobby]\nVersionMismatch = Kick\n");
            string output = HostRun.RunIn(folder, "frames 5", "join Bob", "frames 3", $"send 2 150 [ {Key} 4 54b [ 1 1.0.0 ] ]", "frames 3");
            Assert.Contains("removed from the room (Lobby/VersionMismatch = Kick).", output);
            Assert.Contains("'Bob' left the room", output);
        }

        // In a level the HUD shows the class card with its ability, the team panel while L is held, the notices that O steps
        // through and X dismisses, and a toast for the XP of a kill. The team vote is important: its own row, which
        // [Notices] HideReminders leaves listed. At the Host's UI scale (1.2 on 1920x1080) a click beside its ✖ leaves it and a
        // click on the ✖ dismisses it.
        [Fact]
        public void HudShowsClassTeamNoticesAndToasts()
        {
            string[] inLevel = { "frames 5", "lobby", "frames 5", "key K", "frames 2", "click SKIP", "frames 2", "click BRUTE", "frames 2",
                "click PLAY AS BRUTE", "frames 2", "click CONFIRM", "frames 3", "key K", "level", "frames 60" };
            string output = HostRun.Run(inLevel.Concat(new[] { "key O", "key L L", "screen", "key X", "enemy", "hurt 11 1000", "frames 30", "screen" }).ToArray());
            int kill = output.IndexOf("enemy 11: health 0/");
            Assert.True(kill > 0);
            string before = output.Substring(0, kill), after = output.Substring(kill);
            Assert.Contains("BRUTE", before);
            Assert.Contains("LV 1", before);
            Assert.Contains("GROUND SLAM", before);
            Assert.Contains("TEAM   1 player", before);
            Assert.Contains("Brute  Lv 1", before);
            Assert.Contains("[K] open   [O] next   [X] dismiss", before);
            Assert.Contains("VOTE ON THE TEAM CONTRACT → RUN › VOTES  ([K] TO OPEN)", before);
            Assert.Contains("! Vote on the team contract  → Run › Votes", before);
            Assert.DoesNotContain("REMINDERS", after);
            Assert.DoesNotContain("TEAM   1 player", after);
            Assert.Matches(@"\+\d+ XP – Monster killed", after);   // 15, more on a level whose map modifier gives more XP
            string clicked = HostRun.RunIn(RunTests.WithConfig(RunTests.NewFolder(), "[Notices]\nHideReminders = true\n"), inLevel.Concat(new[] { "click ! Vote on the team contract", "screen", "click ✖", "screen" }).ToArray());
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(clicked, "^! Vote on the team contract", System.Text.RegularExpressions.RegexOptions.Multiline));
            Assert.Contains("[notices] dismissed vote.team.", clicked.Substring(clicked.IndexOf("! Vote on the team contract")));
        }

        // The level's highlights are kept when the level settles and shown as a card in the next shop; I hides it. The player's three
        // one-hit kills are each credited to them (Monster slayer).
        [Fact]
        public void HighlightsCardShowsInTheShopAndIHidesIt()
        {
            string output = HostRun.Run("frames 5", "level", "frames 30", "enemy", "enemy", "enemy", "hit 10 1000", "hit 11 1000", "hit 12 1000",
                "valuable 6000", "extract", "frames 300", "shop", "frames 300", "screen", "key I", "frames 30", "screen");
            Assert.Contains("[highlights] level 1: 2 highlight(s) kept for the next shop.", output);
            Assert.Contains("HIGHLIGHTS", output);
            Assert.Contains("3 monsters finished off", output);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, @"\[I\] hide  ·  hold \[I\] to keep it up"));
        }

        // A boss gets a world marker over it: its name and distance, projected through the player's camera.
        [Fact]
        public void BossGetsAWorldMarker()
        {
            string output = HostRun.RunIn(DebugFolder(), "frames 5", "level", "frames 30", "enemy", "key K", "key Alpha4", "click DEBUG", "frames 2",
                "click Features", "frames 2", "click NEAREST MONSTER", "frames 3", "key K", "frames 30", "screen");
            Assert.Matches(@"BOSS  [A-Z][a-z].* \d+m", output);
        }
    }
}
