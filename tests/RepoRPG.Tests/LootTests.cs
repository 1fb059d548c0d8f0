using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoRPG.Tests
{
    // Loot and money: gear, the shop, Scrap and the market, driven through the Host as a player would.
    public class LootTests
    {
        // A level with two rich valuables extracted, then the shop between levels with the mod menu on its Shop tab.
        static readonly string[] EarnThenShop =
            { "frames 30", "level", "frames 60", "valuable 90000", "valuable 90000", "extract", "frames 300", "shop", "frames 30", "key K", "frames 2", "key Alpha6", "frames 2" };
        static readonly string[] BuyCrate = { "click CRATES", "frames 2", "click BUY", "frames 2", "click BUY", "frames 10", "key Alpha5", "frames 2", "click SORT", "click SORT", "screen" }; // the premium crate: Rare or better; SORT: NEWEST puts its piece first in the grid

        static int[] All(string output, string pattern) => Regex.Matches(output, pattern, RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value.Replace(",", ""))).ToArray();

        // Shop: a crate bought in the shop costs its price (the market may move it) in Scrap and its gear lands in the inventory.
        // Its reputation (5 a Scrap) opens the next shop's Modules, where each module card shows its own description.
        [Fact]
        public void ShopCrateIsPaidInScrapAndItsGearArrives()
        {
            var output = HostRun.RunIn(RunTests.WithConfig(RunTests.NewFolder(), "[Shop]\nReputationSpeed = 5\n"), EarnThenShop.Concat(new[] { "screen", "key Alpha5", "frames 2", "screen", "key Alpha6", "frames 2", "click CRATES", "frames 2", "click BUY", "frames 2", "screen" }).Concat(BuyCrate.Skip(4))
                .Concat(new[] { "key K", "level", "frames 60", "shop", "frames 120", "key K", "key Alpha6", "click MODULES", "screen" }).ToArray());
            var scrap = All(output, @"^Scrap ([\d,]+)$");
            var inventory = All(output, @"^INVENTORY  (\d+)/");
            int price = All(output, @"Buy a Premium Mystery Crate for (\d+) Scrap\?$")[0];
            Assert.Equal(scrap[0] - price, scrap[^1]);
            Assert.Equal(inventory[0] + 1, inventory[^1]);
            Assert.Contains("◆ NEW", output);
            var modules = Regex.Matches(output, @"^\w+ MODULE\n(.+)$", RegexOptions.Multiline);
            Assert.NotEqual(modules[^2].Groups[1].Value, modules[^1].Groups[1].Value);
        }

        // Shop, the cart: what is put in it is bought together for the total it shows, and the cart empties; with the
        // market's event (save d's: a clearance on consumables) announced as the shop opens, that total is what is charged.
        [Fact]
        public void CartIsBoughtForItsTotal()
        {
            var output = HostRun.RunIn(RunTests.WithConfig(RunTests.NewFolder(), "[Market]\nEventChance = 100\n"), new[] { "frames 5", "load d" }.Concat(EarnThenShop).Concat(new[] { "click CONSUMABLES", "frames 2", "click INCENDIARY COATING", "frames 2", "click ADD TO CART", "frames 2",
                "screen", "click BUY CART", "frames 2", "click BUY", "frames 5", "screen" }).ToArray());
            int total = All(output, @"^BUY CART: 1  \((\d+) SCRAP\)$")[0];
            var scrap = All(output, @"^Scrap ([\d,]+)$");
            Assert.Equal(scrap[0] - total, scrap[^1]);
            Assert.Contains("CART: EMPTY", output.Substring(output.LastIndexOf("BUY CART: 1")));
        }

        // Shop, buyback: gear salvaged in the shop is offered back for exactly what salvaging paid.
        [Fact]
        public void SalvagedGearIsBoughtBackForWhatItPaid()
        {
            var output = HostRun.Run(EarnThenShop.Concat(BuyCrate).Concat(new[] { "click NEW", "frames 2", "screen", "click SALVAGE +", "frames 5", "click SALVAGE", "frames 10",
                "key Alpha6", "frames 2", "click CRATES", "click ›", "click BUYBACK", "frames 2", "screen", "click BUY", "frames 2", "click BUY", "frames 5", "screen" }).ToArray());
            int paid = All(output, @"^SALVAGE \+(\d+)$")[0];
            Assert.Equal(paid, All(output, @"^Exact price: (\d+) Scrap")[0]);
            var scrap = All(output, @"^Scrap ([\d,]+)$");
            Assert.Equal(scrap[^2] - paid, scrap[^1]);
            Assert.Contains("NOTHING TO BUY BACK", output.Substring(output.LastIndexOf("Exact price")));
        }

        // Shop, the section tabs: with Featured selected, the arrows scroll the tab row on to the hidden Black Market tab.
        [Fact]
        public void ShopSectionArrowsReachTheHiddenTabs()
        {
            var output = HostRun.Run("frames 30", "shop", "frames 30", "key K", "frames 2", "key Alpha6", "frames 2", "click ›", "click ›", "click ›", "click ›", "click ›", "click ›", "click BLACK MARKET", "frames 2", "screen");
            Assert.Contains("BLACK MARKET IS LOCKED", output);
        }

        // Gear, loadouts: a saved loadout puts the gear back on after it was taken off.
        [Fact]
        public void LoadoutReequipsSavedGear()
        {
            var output = HostRun.Run(EarnThenShop.Concat(BuyCrate).Concat(new[]
                { "click NEW", "frames 2", "click EQUIP", "frames 5", "click SAVE 1", "frames 5", "click UNEQUIP", "frames 5", "screen", "click EQUIP 1", "frames 5", "screen" }).ToArray());
            int off = output.LastIndexOf("Nothing equipped yet."), on = output.LastIndexOf("GEAR TOTALS");
            Assert.True(off > 0 && on > off, output);
            Assert.DoesNotContain("Nothing equipped yet.", output.Substring(on));
            Assert.Contains("Equipped", output.Substring(on));
        }

        // Gear: the new piece is equipped (its lines reach the gear totals), then salvaged for the Scrap its card shows.
        [Fact]
        public void GearIsEquippedThenSalvagedForScrap()
        {
            var output = HostRun.Run(EarnThenShop.Concat(BuyCrate).Concat(new[]
                { "click NEW", "frames 2", "click EQUIP", "frames 5", "screen", "click SALVAGE +", "frames 5", "click SALVAGE", "frames 10", "screen" }).ToArray());
            Assert.Contains("Nothing equipped yet.", output.Substring(0, output.IndexOf("UNEQUIP")));
            Assert.Matches(@"Equipped", output);
            int gain = All(output, @"^SALVAGE \+(\d+)$")[0];
            var scrap = All(output, @"^Scrap ([\d,]+)$");
            var inventory = All(output, @"^INVENTORY  (\d+)/");
            Assert.Equal(scrap[^2] + gain, scrap[^1]);
            Assert.Equal(inventory[^2] - 1, inventory[^1]);
        }

        // Gear, salvage as a client: when the host's first answer is lost and it answers the resend with "already done", the piece
        // leaves the bag and the module in its socket goes back to the module bag, as on a plain salvage.
        [Fact]
        public void SalvageAnsweredAsAlreadyDoneGivesTheModulesBack()
        {
            string folder = RunTests.WithConfig(RunTests.NewFolder(), "[Debug]\nDebugTools = true\n");
            HostRun.RunIn(folder, "frames 5", "level", "frames 60", "key K", "key Alpha4", "click DEBUG", "click Spawn Legendary", "click Element module",
                "key Alpha5", "frames 2", "click NEW", "frames 2", "scroll 20 Salvage:", "frames 2", "click Socket 1", "frames 2", "scroll 20 Salvage:", "frames 2",
                "click Fire Module", "frames 2", "key K", "level", "frames 5");
            string save = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(folder, "persistent", "saves"))[0]);
            string run = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "RepoRPG", "saves", save + ".json"));
            Assert.Contains("\"moduleBag\":[]", run);
            string uid = Regex.Match(run, "\"uid\":\"(\\w+)\"").Groups[1].Value;

            var output = HostRun.RunIn(folder, "frames 5", "load " + save, "lobby", "frames 5", "join Bob", "frames 5", "master 2", "frames 3", "key K", "key Alpha5",
                "frames 2", "click Legendary", "frames 2", "click SALVAGE +", "frames 5", "click SALVAGE", "frames 5", $"send 2 150 [ 1397903431 4 39b [ 1 false {uid} 0 done ] ]",
                "frames 5", "screen");
            Assert.Contains("INVENTORY  0/16", output);
            Assert.Contains("MODULE BAG 1/10", output);
        }

        // Gear, upgrade: with a third valuable's Scrap to spare, UPGRADE +1 on the new crate item (the extraction's Sinew; its row is scrolled to once
        // the first open's layout check is over) shows at once on its card; then RARITY UP, confirmed, costs its price in Scrap and upgrades the gear.
        // Legendary, which has no rarity above it, is taken out of the crate's roll.
        [Fact]
        public void RarityUpCostsItsPriceAndUpgradesTheGear()
        {
            string folder = RunTests.WithOverride(RunTests.NewFolder(), "rpg", d => d["rarities"][4]["weight"] = 0);
            var output = HostRun.RunIn(folder, new[] { "frames 30", "level", "frames 60", "valuable 90000" }.Concat(EarnThenShop.Skip(3)).Concat(BuyCrate).Concat(new[]
                { "click NEW", "frames 300", "scroll 10 DOES NOW", "frames 2", "click Upgrade +1", "click Upgrade", "screen",
                  "click RARITY UP", "frames 2", "screen", "click RARITY UP", "frames 5", "screen" }).ToArray());
            Assert.Contains("UPGRADE ■□□□□ +1/5", output.Substring(0, output.LastIndexOf("[gear] upgraded")));
            Assert.Matches(@"\nRARITY UP: .+\?\n", output.Substring(0, output.LastIndexOf("[gear] upgraded")));   // the first click opened its dialog
            var scrap = All(output, @"^Scrap ([\d,]+)$");
            Assert.Equal(scrap[^2] - All(output, @"^RARITY UP (\d+) SCRAP$")[0], scrap[^1]);
        }

        // Scrap: the team's extracted money becomes Scrap, split evenly between the two players in the room.
        [Fact]
        public void ExtractedMoneyIsSplitAsScrapBetweenPlayers()
        {
            var output = HostRun.Run("frames 30", "join Bob", "frames 10", "level", "frames 60", "valuable 50000", "extract", "frames 300",
                "key K", "frames 2", "key Alpha6", "frames 2", "screen");
            var earned = Regex.Match(output, @"Team earned \$\d+K: (\d+) Scrap split between the players \(Valuables extracted\)");
            Assert.True(earned.Success, output);
            Assert.Equal(int.Parse(earned.Groups[1].Value) / 2, All(output, @"^Scrap ([\d,]+)$")[^1]);
        }

        // Scrap, gifts: where the host allows gifting, "10 to Bob" (below the shop's services, scrolled to) gives 10 of the player's Scrap.
        [Fact]
        public void ScrapGiftToAJoinedPlayerCostsTheGiverTen()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "rpgmod.semibotrpg.cfg"), "[Currency]\nAllowGifting = true\n");
            var output = HostRun.RunIn(folder, new[] { "frames 30", "join Bob", "frames 10" }.Concat(EarnThenShop.Skip(1)).Concat(new[]
                { "click SERVICES", "frames 2", "screen", "scroll 30 paid with your own Scrap", "frames 2", "click 10 to Bob", "frames 5", "screen" }).ToArray());
            var scrap = All(output, @"^Scrap ([\d,]+)$");
            Assert.Equal(scrap[^2] - 10, scrap[^1]);
        }

        // Scrap, starter Scrap: an account with the Seed money unlock starts the run's first level with 15 Scrap.
        [Fact]
        public void SeedMoneyUnlockGivesStarterScrap()
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config", "RepoRPG"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "RepoRPG", "account.json"), "{\"version\":1,\"unlocks\":[{\"id\":\"seed_money\",\"at\":\"test\"}]}");
            var output = HostRun.RunIn(folder, "frames 30", "level", "frames 60", "key K", "frames 2", "key Alpha6", "frames 2", "screen");
            Assert.Equal(15, All(output, @"^Scrap ([\d,]+)$")[^1]);
        }

        // Market: the market moves after each level, and the black market stays locked until its depth, then stocks. Save f's market
        // has a gear shortage as it opens: the Gear page keeps 1 of its 3 pieces, and the Black Market all 3 of its entries.
        [Fact]
        public void MarketMovesAndBlackMarketOpensAtItsDepth()
        {
            string[] blackMarket = { "key K", "frames 2", "key Alpha6", "frames 2", "click CRATES", "click ›", "click ›", "click ›", "click ›", "click ›", "click BLACK MARKET", "frames 2", "screen", "key K", "frames 2" };
            string[] nextShop = { "level", "frames 30", "shop", "frames 30" };
            var output = HostRun.RunIn(RunTests.WithConfig(RunTests.NewFolder(), "[Market]\nEventChance = 100\n"), new[] { "frames 5", "load f", "frames 30", "level", "frames 30", "shop", "frames 30" }.Concat(blackMarket)
                .Concat(nextShop).Concat(nextShop).Concat(nextShop).Concat(blackMarket)
                .Concat(new[] { "key K", "frames 2", "key Alpha6", "frames 2", "click ‹", "click ‹", "click ‹", "click CRATES", "click ‹", "click ‹", "click ‹", "click ‹", "click GEAR", "frames 2", "screen" }).ToArray());
            Assert.Contains("[market] after level 1:", output);
            int late = output.LastIndexOf("[market] after level 4:"), gear = output.LastIndexOf("> GEAR");
            Assert.True(late > 0, output);
            Assert.Contains("BLACK MARKET IS LOCKED", output.Substring(0, late));
            Assert.DoesNotContain("IS LOCKED", output.Substring(late));
            Assert.Equal(3, Regex.Matches(output.Substring(late, gear - late), @"^Need [\d,]+ more Scrap$", RegexOptions.Multiline).Count);
            Assert.Single(Regex.Matches(output.Substring(gear), @"^Need [\d,]+ more Scrap$", RegexOptions.Multiline));
        }
    }
}
