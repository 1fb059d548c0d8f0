/*
 * Drives the plug-in through HostRun with scripted commands (frames, key, click, screen, send,
 * master) and checks both the text it prints and the files it leaves under a temp folder's
 * BepInEx/config. Each test starts from its own NewFolder, so settings, saves and presets never
 * carry from one test to another. Tests that need a starting settings file write it before the
 * run, and some tests run twice on the same folder so the second start reads what the first one
 * saved. InOrder matters where the sequence of screens or messages is the point, not just their
 * presence.
 */
using System;
using System.IO;
using Xunit;

namespace RepoRPG.Tests
{
    // The start and settings: the plug-in's start, the mod menu, the MenuLib entry, the Settings tab and the Host tab.
    public class StartTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every call names a new folder.
        /// Nothing is created here: the run, or the test, makes the directories it needs.
        /// </summary>
        static string NewFolder() => Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
        static string Config(string folder) => Path.Combine(folder, "BepInEx", "config");
        /// <summary>
        /// Reads the settings file the run wrote; File.ReadAllText throws if it is missing, which
        /// fails the test.
        /// </summary>
        static string Cfg(string folder) => File.ReadAllText(Path.Combine(Config(folder), "rpgmod.semibotrpg.cfg"));

        // each text comes after the one before it in the output
        static void InOrder(string o, params string[] texts)
        {
            // Each search starts just past the end of the previous match, so a text found only
            // before an earlier one fails. For example, in output "B A B" the texts "A", "B" pass,
            // but "B", "A", "A" fail on the second "A".
            int at = 0;
            // Ordinal comparison keeps culture rules out of the match, which matters for texts
            // holding "·" or other non-ASCII characters.
            foreach (var t in texts) { at = o.IndexOf(t, at, StringComparison.Ordinal); Assert.True(at >= 0, "not found in order: " + t); at += t.Length; }
        }

        // ---- Start ----

        [Fact]
        public void StartLoadsEverythingAndRunsMenuLevelShopLobbyWithoutExceptions()
        {
            string f = NewFolder();
            // Goes menu, level, shop, lobby in that order, taking screens along the way so the
            // InOrder check below can see each one.
            string o = HostRun.RunIn(f, "frames 60", "key K", "screen", "level", "frames 300", "screen", "shop", "frames 60", "lobby", "frames 60", "screen");
            Assert.Contains("RepoRPG 1.0.88 ready. Menu: K, ability: F.", o);
            Assert.Contains("[compat] every patched method, game member, accessor and Unity API", o);
            // A "skipped" anywhere means some hook or member didn't bind. The next two lines catch
            // any thrown exception or error log.
            Assert.DoesNotContain("skipped", o);
            Assert.DoesNotContain("Exception", o);
            Assert.DoesNotContain("[Error", o);
            InOrder(o, "CHARACTER", "level: Level - Manor", "[K] open", "level: Level - Shop", "level: Level - Lobby", "CHOOSE YOUR CLASS");
            Assert.Contains("MenuKey = K", Cfg(f));
            Assert.Equal(21, Directory.GetFiles(Path.Combine(Config(f), "RepoRPG"), "*.default.json").Length); // brawl.json loads at the first fight
            Assert.True(File.Exists(Path.Combine(Config(f), "RepoRPG", "account.json")));
            // Takes the first file in saves; GetFiles returning nothing makes the [0] index throw,
            // so a run that saved nothing fails here too.
            Assert.Contains("\"steamId\":\"76561198000000001\"", File.ReadAllText(Directory.GetFiles(Path.Combine(Config(f), "RepoRPG", "saves"), "*.json")[0])); // the run, saved
        }

        [Fact]
        public void StartCarriesOverTheOldInstallAndFallsBackOnABadOverride()
        {
            string f = NewFolder();
            // Sets up an old install: the old-named settings file with MenuKey J, an old folder
            // holding one file, and a classes override that isn't valid JSON.
            Directory.CreateDirectory(Path.Combine(Config(f), "SemibotRPG"));
            Directory.CreateDirectory(Path.Combine(Config(f), "RepoRPG"));
            File.WriteAllText(Path.Combine(Config(f), "briletro.semibotrpg.cfg"), "[Controls]\nMenuKey = J\n");
            File.WriteAllText(Path.Combine(Config(f), "SemibotRPG", "notes.txt"), "old");
            File.WriteAllText(Path.Combine(Config(f), "RepoRPG", "classes.override.json"), "{ not json");
            string o = HostRun.RunIn(f, "frames 5");
            Assert.Contains("[rename] Semibot RPG is now RepoRPG: copied 1 file(s)", o);
            Assert.Contains("RepoRPG 1.0.88 ready. Menu: J", o);
            Assert.Contains("classes.override.json has no usable classes, falling back to built-in classes.", o);
            // The broken override must not cost the classes: all 30 built-in ones still load.
            Assert.Contains("Loaded 30 classes", o);
            Assert.True(File.Exists(Path.Combine(Config(f), "RepoRPG", "notes.txt")));
        }

        // ---- Menu ----

        [Fact]
        public void MenuKeysMoveBetweenGroupsAndTabsAskBeforeLeavingAndCloseOnASceneChange()
        {
            // Crouch is sent before and after opening the menu so the output shows the game
            // getting it, then not. Tab, E and Alpha3 move between groups and tabs, each followed
            // by a screen.
            string o = HostRun.Run("frames 60", "input Crouch", "key K", "input Crouch", "key Tab", "screen", "key E", "screen", "key Alpha3", "screen",
                "key LeftShift Tab", "screen", "key Escape", "key Escape", "frames 10", "input Crouch",
                "key K", "key Alpha9", "click HUD", "click Compact mode", "key K", "frames 10", "screen", "level");
            InOrder(o, "game input Crouch: down", "game input Crouch: blocked", // the game doesn't see keys while the menu is open
                "Character · 1 of 3", "Character · 2 of 3", "Run · 1 of 3", "Loot · 1 of 2",
                "game input Crouch: down",                                      // Esc to the tab bar, Esc closed it
                "APPLY CHANGES?", "Settings: 1 change not saved", "Mod menu closed: a level transition started");
        }

        // ---- MenuLib entry ----

        [Fact]
        public void TheGamesMenuGetsTheModsButtonWhosePagesShowPerksPickAClassAndOpenTheMenu()
        {
            string f = NewFolder();
            Directory.CreateDirectory(Config(f));
            // DebugTools is turned on before the start so the Debug tab offers "Grant perk pick".
            // The perk pages below need one pick ready.
            File.WriteAllText(Path.Combine(Config(f), "rpgmod.semibotrpg.cfg"), "[Debug]\nDebugTools = true\n"); // its tab grants a perk pick
            string o = HostRun.RunIn(f, "frames 60", "lobby", "frames 30", "key K", "key Alpha4", "key Q", "click Grant perk pick", "key K", "frames 5",
                "menu lobby", "screen", "click RPG", "click Choose perk", "screen", "click Back", "key K", "click Choose class", "key K",
                "click Choose class", "click Brute", "frames 10", "screen", "click Skill tree", "frames 10", "screen", "key K", "click RPG", "screen");
            InOrder(o, "[menu lobby]", "[button] RPG", "[page] RepoRPG", "Perk picks ready: 1", "[button] Choose perk (1 ready)", "[page] Choose a perk", "[button] Back",
                "'Choose class' takes no click", "CLASS: BRUTE", "Brute  -  Level 1", "[button] Skill tree, gear & more", "REPORPG", "CHARACTER",   // no click under the mod menu (K)
                "REPORPG MENU", "[page] RepoRPG");   // the button, not the HUD's hint
        }

        // ---- Settings tab ----

        [Fact]
        public void SettingsTabSavesAPresetAndARebindAndUndoesAChange()
        {
            string f = NewFolder();
            Directory.CreateDirectory(Config(f));
            // These starting values differ from the defaults, so the second run's RESET ALL can be
            // seen restoring them.
            File.WriteAllText(Path.Combine(Config(f), "rpgmod.semibotrpg.cfg"), "[Interface]\nHudCompact = true\n[Notices]\nListPosition = LeftMiddle\nAutoHideSeconds = 30\n");
            HostRun.RunIn(f, "frames 60", "key K", "key Alpha4", "click HUD", "click CLEAN", "click SAVE", "click Compact mode", "click UNDO",
                "click KEYBOARD", "click REBIND", "frames 30", "key H", "click REBIND", "frames 30", "key J", "click SAVE", "click PERFORMANCE", "click LOW", "click SAVE");
            string cfg = Cfg(f);
            Assert.Contains("HudContracts = TruckAndShop", cfg);   // the Clean HUD preset
            Assert.Contains("HudCompact = true", cfg);             // undone
            Assert.Contains("MenuTabRight = J", cfg);              // rebound, twice: the second REBIND under the pointer, hovered, is the same row
            Assert.Contains("Preset = Low", cfg);                  // the performance preset
            Assert.Contains("NameplateRange = 10", cfg);
            // Second start on the same folder. RESET ALL is confirmed by "Reset all", and then one
            // key is rebound after scrolling the keyboard list.
            HostRun.RunIn(f, "frames 60", "key K", "key Alpha4", "click RESET ALL", "click Reset all", "click KEYBOARD", "scroll 1 USE CLASS",
                "scroll 5 REBIND", "click REBIND", "frames 30", "key L", "click SAVE");
            cfg = Cfg(f);
            Assert.Contains("HudCompact = false", cfg);            // RESET ALL
            Assert.Contains("NameplateRange = 20", cfg);
            Assert.Contains("ListPosition = AboveHud", cfg);
            Assert.Contains("AutoHideSeconds = 0", cfg);
            Assert.Contains("HumKey = L", cfg);                    // the wheel over the last REBIND, half shown, scrolls the list to Hum's row
        }

        // ---- Host tab ----

        [Fact]
        public void HostTabAppliesADifficultyPresetToThePlayersAndIsReadOnlyForAClient()
        {
            string f = NewFolder();
            // After Hard is applied, "master 2" makes Bob the host, so the local player becomes a
            // client. The later EASY click then lands on a locked tab, which is why "Easy:" must
            // never appear.
            string o = HostRun.RunIn(f, "frames 60", "join Bob", "frames 10", "key K", "key Alpha4", "key E", "click HARD", "click APPLY", "frames 5",
                "screen", "click APPLY", "frames 30", "screen", "master 2", "frames 40", "click EASY", "frames 5", "screen");
            // The first APPLY only asks to confirm the changes; the second one sends them to actor
            // 2 as settings version 2.
            InOrder(o, "Hard: 58 changes pending - press Apply", "APPLY 58 CHANGES?", "-> actor 2", "Settings version 2",
                "actor 2 is the host", "[LOCKED] Set by host - read only.");   // as a client: read only
            Assert.DoesNotContain("Easy:", o);
            // The host's own file keeps the applied preset and one of its values.
            string cfg = Cfg(f);
            Assert.Contains("Preset = Hard", cfg);
            Assert.Contains("XpMultiplier = 0.9", cfg);
        }

        // A client uses the host's settings without saving them; its read-only Host tab shows the host's last change.
        [Fact]
        public void AClientUsesTheHostsSettingsAndTheHostTabShowsItsChange()
        {
            string f = NewFolder();
            // A settings message from actor 2 with one key, its value and version 7. The same
            // message is sent twice because the first copy is dropped while the client is still
            // taking in the new host.
            string settingsVersion7 = "send 2 150 [ 1397903431 4 9b [ s[ Leveling/XpMultiplier ] s[ 2.5 ] 7 1.0.88 ] ]";
            string o = HostRun.RunIn(f, "frames 30", "join Bob", "lobby", "frames 30", "master 2", "frames 30",
                settingsVersion7, "frames 5", settingsVersion7, "frames 5",   // the first is dropped when the client sees the new host
                "send 2 150 [ 1397903431 4 9b [ s[ Leveling/XpMultiplier ] s[ 3 ] 8 1.0.88 ] ]", "frames 5", "screen", "frames 600",
                "key K", "key Alpha4", "key E", "frames 5", "screen");
            InOrder(o, "actor 2 is the host", "Using the host's balance settings (1 values, version 7).", "Host updated settings (1 change)",
                "[LOCKED] Set by host - read only.", "Last change from the host: Leveling/XpMultiplier: 2.5 -> 3");
            // The leading newline ties the match to the start of a line, so a longer key that ends
            // in XpMultiplier can't satisfy it.
            Assert.Contains("\nXpMultiplier = 1", Cfg(f));   // the client's own file keeps its value
        }

        // In a run a change waits for the next level; stepping back to the live value stages it, and Apply takes the wait back.
        [Fact]
        public void HostTabTakesBackAChangeThatWaitsForTheNextLevel()
        {
            string f = NewFolder();
            // One ◂ lowers Monster Strength and the double APPLY confirms it, leaving it waiting
            // for the next level. The four ◂ then step back toward the live value, staging that
            // value.
            string o = HostRun.RunIn(f, "frames 60", "level", "frames 60", "key K", "key Alpha4", "key E", "click MONSTER STRENGTH", "click ◂",
                "click APPLY", "frames 5", "click APPLY", "frames 5", "click ◂", "click ◂", "click ◂", "click ◂", "screen",
                "click APPLY", "frames 5", "click APPLY", "frames 5", "level", "frames 60");
            InOrder(o, "1 waiting for the next level / run", "Tier  NEXT LEVEL  (pending)", "Standard");
            // After the next level starts, the saved tier is the live one, Standard, not the one
            // that was waiting.
            Assert.Contains("Tier = Standard", Cfg(f));
        }

        [Fact]
        public void HostTabPresetsSaveSetDefaultRenameAndDelete()
        {
            string f = NewFolder();
            // Keys M, Y and Return name the preset "my". In RENAME, the two Backspaces clear that
            // name and Z with Return makes it "z".
            string o = HostRun.RunIn(f, "frames 60", "key K", "key Alpha4", "key E", "click HARD", "click SAVE PRESET", "key M", "key Y", "key Return", "frames 30",
                "click SET DEFAULT", "screen", "click RENAME", "key Backspace", "key Backspace", "key Z", "key Return", "frames 30", "screen",
                "click DELETE", "click DELETE", "frames 5", "screen");
            InOrder(o, "'my' is the default: it's applied when you host a new lobby", "my  DEFAULT  LOADED", "Renamed 'my' to 'z'", "z  DEFAULT", "Deleted preset 'z'");
            // Directory.GetFiles throws if the presets folder is gone, so this needs the folder
            // kept and empty after the delete.
            Assert.Empty(Directory.GetFiles(Path.Combine(Config(f), "RepoRPG", "presets")));
        }
    }
}
