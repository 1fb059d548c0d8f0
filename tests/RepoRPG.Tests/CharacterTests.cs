using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace RepoRPG.Tests
{
    // The character: class pick, XP and levels, skill trees, attributes, perks, the ability, class keys and
    // passives, each run through the Host as a player would.
    public class CharacterTests
    {
        // In the lobby: the menu's Class tab, the class found by search, "Play as", Confirm, then the menu closed.
        internal static string[] Pick(string cls) => new[] { "lobby", "frames 30", "key K", "key Alpha1", "frames 2", "click SEARCH" }
            .Concat(cls.Take(4).Select(c => "key " + c)).Concat(new[] { "key Return", "frames 2", "click " + cls, "frames 2",
            "click PLAY AS " + cls, "frames 2", "click CONFIRM", "frames 90", "key K", "frames 2" }).ToArray();

        // Into a level and 12 monsters killed there (view ids 10 up): a level-up's worth of XP.
        static readonly string[] LevelUp = new[] { "level", "frames 60" }
            .Concat(Enumerable.Range(10, 12).SelectMany(id => new[] { "enemy", $"hurt {id} 1000", $"hurt {id} 1000" })).Append("frames 5").ToArray();

        static string Run(params IEnumerable<string>[] parts) => HostRun.Run(parts.SelectMany(p => p).ToArray());

        // A game folder whose .cfg holds these settings, as a tester would edit it.
        static string Folder(string cfg)
        {
            string folder = Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "rpgmod.semibotrpg.cfg"), cfg);
            return folder;
        }

        // The picked class is set and its stats reach the player: Brute's +10% grab strength.
        [Fact]
        public void PlayingAsAClassSetsItAndItsStatsReachThePlayer()
        {
            string o = Run(Pick("BRUTE"), new[] { "me" });
            Assert.Contains("class set locally: none -> brute (picked)", o);
            Assert.Contains("grab 1.1 range 4", o);
        }

        // The picked class's starter tool is the game's item named in its data, written with capitals as item names are.
        [Fact]
        public void StarterToolNamedWithCapitalsIsHandedOver()
        {
            string folder = RunTests.WithOverride(RunTests.NewFolder(), "gear", d =>
                { foreach (var s in d["starters"].AsArray()) if ((string)s["cls"] == "medic") { s["tool"] = "Handgun"; s["toolName"] = "Handgun"; } });
            string o = HostRun.RunIn(folder, Pick("MEDIC").Concat(new[] { "level", "frames 300" }).ToArray());
            Assert.Contains("[starters] Player (medic): 1x Handgun spawned.", o);
        }

        // Kills, an extraction, the level cleared, an upgrade pack and a teammate's revive give XP; enough is a level-up with points.
        // The pack, bought in the shop and used in the next level, is used up: it is not by the truck in the level after.
        [Fact]
        public void KillsExtractionLevelClearUpgradesAndRevivesGiveXpAndLevelUps()
        {
            string o = Run(Pick("BRUTE"), LevelUp, new[] { "screen", "extract", "frames 300", "screen", "shop", "frames 3", "screen", "frames 57", "screen",
                "extract 22", "frames 90", "level", "frames 60", "grab 26", "key E", "frames 30", "screen", "join Bob", "frames 30", "die Bob", "frames 30",
                "revive Bob", "frames 5", "screen", "shop", "frames 60", "level", "frames 60", "grab" });
            Assert.Contains("XP – Monsters killed (x12)", o);
            Assert.Contains("Level up! Brute Lv 2 – 1 skill / 2 attribute points", o);
            Assert.Contains("XP – Extraction complete", o);
            Assert.Contains("XP – Level complete", o);
            Assert.Contains("XP – Shop upgrade used", o);
            Assert.Contains("XP – Revived teammate", o);
            Assert.DoesNotContain("Item Upgrade Player Health", o.Substring(o.LastIndexOf("objects:")));
        }

        // A rank is added and confirmed (the point is spent), then bought back with a respec in the shop.
        [Fact]
        public void SkillPointIsSpentOnATalentThenRespecRefundsIt()
        {
            string o = Run(Pick("BRUTE"), LevelUp, new[] { "valuable 30000", "extract", "frames 300", "key K", "frames 2", "key Alpha1",
                "frames 2", "click POWER", "frames 2", "screen", "click CONFIRM", "frames 10", "screen", "shop", "frames 60", "key K", "frames 2",
                "key Alpha1", "frames 2", "click RESPEC", "frames 10", "screen" });
            Assert.Contains("T1  RANK 0 → 1  (pending)", o);
            Assert.Contains("skill points spent (applied): brute, 0 left", o);
            Assert.Contains("T1  Rank 1/3", o);
            Assert.Contains("SKILL POINTS REFUNDED", o);
            Assert.Contains("Skill points: 1", o);   // only after the refund: the screens before show it pending or spent
        }

        // The rank rules in their order (max rank, points, unlock level, the node before), on classes.json as
        // ClassDatabase.Load reads it.
        [Fact]
        public void RankUpNeedsRoomPointsLevelAndTheNodeBefore()
        {
            BepInEx.Paths.SetRoot(Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N")));
            Plugin.Log ??= BepInEx.Logging.Logger.CreateLogSource("RepoRPG");
            Plugin.Cfg ??= new ModConfig(new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "rules.cfg"), false));
            var cls = ClassDatabase.Load().Get("brute");
            var branch = cls.branches[0];
            NodeDef first = branch.nodes[0], second = branch.nodes[1];
            var p = new ClassProgress { level = 1 };
            Assert.Equal(ClassDatabase.RankBlock.NoPoints, ClassDatabase.RankUpBlock(cls, branch, first, p));
            p.level = ClassDatabase.UnlockLevel(second) - 1;
            Assert.Equal(ClassDatabase.RankBlock.None, ClassDatabase.RankUpBlock(cls, branch, first, p));
            Assert.Equal(ClassDatabase.RankBlock.LevelTooLow, ClassDatabase.RankUpBlock(cls, branch, second, p));
            p.level++;
            Assert.Equal(ClassDatabase.RankBlock.NeedsPrevious, ClassDatabase.RankUpBlock(cls, branch, second, p));
            p.SetRank(first.id, first.maxRank);
            Assert.Equal(ClassDatabase.RankBlock.Maxed, ClassDatabase.RankUpBlock(cls, branch, first, p));
            Assert.Equal(ClassDatabase.RankBlock.None, ClassDatabase.RankUpBlock(cls, branch, second, p));
        }

        // Attribute points: two added, one taken back, confirmed (Vitality raises max health), refunded by a respec.
        [Fact]
        public void AttributePointsAreSpentAndRespecced()
        {
            string o = Run(Pick("BRUTE"), LevelUp, new[] { "valuable 30000", "extract", "frames 300", "me", "key K", "frames 2", "key Alpha1",
                "frames 2", "click ATTRIBUTES", "frames 2", "click VITALITY", "frames 2", "click +1 POINT", "frames 2", "click +1 POINT",
                "frames 2", "click TAKE ONE BACK", "frames 2", "screen", "click CONFIRM", "frames 10", "me", "shop", "frames 60", "key K",
                "frames 2", "key Alpha1", "frames 2", "click ATTRIBUTES", "frames 2", "click RESPEC", "frames 10", "screen" });
            Assert.Contains("1 pending:  Vitality +1", o);
            Assert.Contains("attribute points spent (applied)", o);
            var max = Regex.Matches(o, @"health \d+/(\d+),").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.True(max.Length == 2 && max[1] > max[0], o);   // Vitality raised max health
            Assert.Contains("ATTRIBUTE POINTS REFUNDED", o);
        }

        // A granted pick: a perk is selected and owned; the next offer has one perk banished and is rerolled for Scrap.
        [Fact]
        public void PerkIsPickedThenOffersAreBanishedAndRerolled()
        {
            string o = HostRun.RunIn(Folder("[Debug]\nDebugTools = true\n"), Pick("BRUTE").Skip(1).Prepend("shop").Concat(new[] { "key K", "key Alpha4",
                "click DEBUG", "frames 2", "click Grant perk pick", "click +100", "frames 2", "key Alpha1", "frames 2", "click PERKS",
                "frames 2", "click PICK (1)", "frames 2", "click SELECT", "frames 2", "click CONFIRM", "frames 10", "click OWNED", "frames 2",
                "screen", "key Alpha4", "click DEBUG", "frames 2", "click Grant perk pick", "key Alpha1", "frames 2", "click PERKS", "frames 2",
                "click PICK (1)", "frames 2", "click BANISH", "frames 2", "click SURE? BANISH", "frames 2", "screen", "click REROLL",
                "frames 10", "screen", "click ALL PERKS", "frames 2", "screen" }).ToArray());
            Assert.Contains("1 perk owned this run", o);
            Assert.Contains("Banishes left this run: 0.", o);
            Assert.Contains("REROLL CHOICES 45 SCRAP", o);
            Assert.Contains("Scrap 70", o);
            Assert.Contains("1/27 OWNED", o);
        }

        // F: the Demolitionist's Breach Charge goes to the host, whose charge hurts the monster nearby; then the cooldown holds.
        [Fact]
        public void AbilityRunsOnTheHostThenWaitsForItsCooldown()
        {
            string o = HostRun.RunIn(Folder("[RPG]\nEliteEnemies = false\n"), Pick("DEMOLITIONIST").Concat(new[] { "level", "frames 60",
                "enemy 3", "frames 40", "key F", "frames 5", "screen", "frames 200", "hurt 10 0", "key F", "frames 5", "screen" }).ToArray());
            Assert.Contains("BREACH CHARGE!", o);
            Assert.Contains("enemy 10: health 60/100", o);
            Assert.Matches(@"BREACH CHARGE: \d+S", o);
        }

        // N: a Cartwright with Loyal Cart has the host make the cart follow; Y: a death head calls for help; C held: a Herald
        // humming near a teammate builds Inspire; J: a Quartermaster hands the held item to a teammate.
        [Fact]
        public void CartFollowCallOutHumAndHandOffKeys()
        {
            string o = Run(Pick("CARTWRIGHT"), LevelUp, new[] { "key K", "frames 2", "key Alpha1", "frames 2", "click DURATION", "frames 2",
                "click CONFIRM", "frames 10", "key K", "frames 30", "key N", "frames 30", "screen", "die", "frames 30", "key Y", "frames 3", "screen" });
            Assert.Contains("LOYAL CART: FOLLOWING", o);
            Assert.Contains("CART: FOLLOWING", o);
            Assert.Contains("YOU CALLED FOR HELP (2 LEFT)", o);

            string herald = Run(Pick("HERALD"), new[] { "join Bob", "level", "frames 60", "hold C 300", "screen" });   // C held: a hum
            Assert.Matches(@"INSPIRE [1-9]\d*  \[\|+\.*\]  \(SPEAKING\)", herald);

            // J: a Quartermaster with the Handoff node's reach (given here as a passive) turned to Bob, 1.5 m away, hands him the
            // held valuable: it lands in front of him.
            string folder = RunTests.WithOverride(RunTests.NewFolder(), "classes", d =>
            {
                var qm = d["classes"].AsArray().First(c => (string)c["id"] == "quartermaster");
                var handoff = qm["branches"].AsArray().SelectMany(b => b["nodes"].AsArray()).First(n => (string)n["name"] == "Handoff");
                qm["passives"][0]["effects"].AsArray().Add(handoff["effects"][0].DeepClone());
            });
            string qm = HostRun.RunIn(folder, Pick("QUARTERMASTER").Concat(new[] { "join Bob", "level", "frames 60", "valuable 100", "grab 12",
                "face Bob", "key J", "frames 30", "grab" }).ToArray());
            Assert.Matches(@"12 Valuable Small\(Clone\) \(\$\d+\) at \(1\.50, 1\.20, 0\.80\)", qm);
        }

        // Passives on incoming hits: the Survivor's death save holds a killing hit at 1; the Demolitionist takes 5% less.
        [Fact]
        public void DeathSaveAndDamageReductionChangeIncomingHits()
        {
            string survivor = Run(Pick("SURVIVOR"), new[] { "level", "frames 60", "die" });
            Assert.Contains("Death save used (hit); 0 left this level.", survivor);
            Assert.Contains("Player has 1 health", survivor);

            string demolitionist = Run(Pick("DEMOLITIONIST"), new[] { "level", "frames 60", "die" });
            Assert.Matches(@"Player has [2-9] health", demolitionist);
        }

        // Passives around the player: a Medic's aura heals a revived teammate over time; a Lookout senses a monster nearby.
        // The Medic's Duration rank makes Patch Up's heal over time (F) more than its own 20% of max health, never less.
        [Fact]
        public void MedicAuraHealsTeammateAndLookoutSensesMonsters()
        {
            string medic = Run(Pick("MEDIC"), new[] { "join Bob" }, LevelUp, new[] { "die Bob", "revive Bob", "frames 120", "screen",
                "frames 1200", "screen", "key K", "frames 2", "key Alpha1", "frames 2", "click DURATION", "frames 2", "click CONFIRM",
                "frames 10", "key K", "frames 30", "die", "frames 30", "revive", "frames 5", "key F", "frames 900", "me" });
            var bob = Regex.Matches(medic, @"Bob  (\d+)/100").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.True(bob.Length >= 2 && bob[^1] > bob[0], medic);
            Assert.Contains("Player is alive with 1 health", medic);
            Assert.True(int.Parse(Regex.Match(medic, @"health (\d+)/100, move").Groups[1].Value) > 21, medic);

            string lookout = Run(Pick("LOOKOUT"), new[] { "level", "frames 60", "enemy 6", "frames 60", "screen" });
            Assert.Contains("! 1 ENEMY NEARBY - CLOSEST 6M", lookout);
        }
    }
}
