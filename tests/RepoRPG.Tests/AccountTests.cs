using System;
using System.IO;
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

        // 27. An ascension win is written to account.json; the next start reads it and the host may pick the level it opened.
        [Fact]
        public void AccountIsKeptBetweenRunsAndOpensTheNextAscension()
        {
            string folder = DebugFolder();
            HostRun.RunIn(folder, "frames 5", "key K", "key Alpha4", "click DEBUG", "click Features", "click ASCENSION WIN", "frames 3");
            Assert.Contains("\"highest\": 0", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "RepoRPG", "account.json")));

            string second = HostRun.RunIn(folder, "frames 5", "key K", "key Alpha4", "click SETTINGS", "click Lobby", "click ›", "frames 2", "screen");
            Assert.Contains("[ascension] host picked A1.", second);
            Assert.Contains("ASCENSION 1  up to A1", second);
            Assert.Contains("your best win: A0", second);
        }

        // 28. The first open walks through the basics once; the guide's search narrows the topics.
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

        // 29. With DebugTools on, the host's Debug tab is there and its buttons act.
        [Fact]
        public void DebugTabActionsRun()
        {
            string output = HostRun.RunIn(DebugFolder(), "frames 5", "key K", "key Alpha4", "click DEBUG", "click +100 Research Data", "frames 3", "screen");
            Assert.Contains("HOST DEBUG TOOLS", output);
            Assert.Contains("[research] +100 Data (debug); 100 now.", output);
            Assert.Contains("Data 100", output);
        }
    }
}
