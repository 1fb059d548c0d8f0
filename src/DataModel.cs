using System;
using System.Collections.Generic;

namespace RepoRPG
{
    // The definitions read from the data files (classes, rpg, perks, gear). Arrays are never null once loaded.

    /// <summary>One stat change. StatIndex is the Stat it names (StatInfo.Parse), set by
    /// ClassDatabase.ResolveAll; -1 for class-local ("cls.x") stats and for effects built in code until resolved.
    /// It is a field, so it rides along when an item is copied through Json.</summary>
    [Serializable] public class EffectDef
    {
        public string stat = "";
        public float value;
        public int StatIndex = -1;
    }

    // ---------------- classes.json ----------------

    [Serializable] public class ClassDatabaseFile
    {
        public int treeVersion = 1;
        public ClassDef[] classes = Array.Empty<ClassDef>();
    }

    [Serializable] public class ClassDef
    {
        public string id = "", name = "", desc = "", role = "", color = "#FFFFFF", group = "", complexityTip = "";
        /// <summary>1..3; 0 or less reads as 2.</summary>
        public int complexity;
        public bool recommended;
        /// <summary>Class-local stats that the class's own code reads.</summary>
        public string[] mechanics = Array.Empty<string>();
        /// <summary>Upgrade keys (Upgrades aliases such as "Health") the class leans on.</summary>
        public string[] affinities = Array.Empty<string>();
        public PassiveDef[] passives = Array.Empty<PassiveDef>();
        /// <summary>Three skill trees; prestige adds a fourth at run time.</summary>
        public BranchDef[] branches = Array.Empty<BranchDef>();
        public ActiveDef active = new ActiveDef();

        public bool HasAffinity(string key)
        {
            foreach (var a in affinities) if (string.Equals(a, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    [Serializable] public class BranchDef
    {
        public string name = "", desc = "";
        public NodeDef[] nodes = Array.Empty<NodeDef>();
    }

    [Serializable] public class NodeDef
    {
        /// <summary>"{cls}.b{n}.t{tier}" when the file leaves it empty.</summary>
        public string id = "", name = "", desc = "";
        /// <summary>A node id of any branch of the class; "" = the node before it in its branch.</summary>
        public string requires = "";
        public int tier = 1, maxRank = 1;
        /// <summary>0 = unlocked by tier.</summary>
        public int unlockLevel;
        public bool capstone;
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    [Serializable] public class PassiveDef
    {
        public string name = "", desc = "";
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    [Serializable] public class ActiveDef
    {
        public string name = "", desc = "";
        public float cooldown, duration, radius;
        public EffectDef[] buffs = Array.Empty<EffectDef>();
        public ActionDef[] actions = Array.Empty<ActionDef>();
        public RiderDef[] riders = Array.Empty<RiderDef>();
        public ActiveMods mods = new ActiveMods();
    }

    /// <summary>The class-local stats ("cls.x") that scale the active, read by StatSheet.Custom.</summary>
    [Serializable] public class ActiveMods
    {
        public string power = "", duration = "", area = "", cooldown = "", charges = "";
    }

    /// <summary>A class-local stat that feeds an action's value or a temporary buff while the active runs.</summary>
    [Serializable] public class RiderDef
    {
        public string stat = "", action = "", buff = "";
        /// <summary>StatInfo.Parse(buff); -1 when none.</summary>
        public int BuffIndex = -1;
    }

    /// <summary>One thing the active does; type is a case of RpgRuntime's/ClassHost's switch (HealSelfPct ...).</summary>
    [Serializable] public class ActionDef
    {
        public string type = "";
        public float value;
    }

    /// <summary>A class's starter item (gear.json).</summary>
    [Serializable] public class StarterDef
    {
        public string cls = "", slot = "", name = "", desc = "";
        /// <summary>A game item name handed out with the starter, and how it is shown.</summary>
        public string tool = "", toolName = "";
        public int toolCount;
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    // ---------------- rpg.json ----------------

    [Serializable] public class RpgData
    {
        public int attributeVersion;
        /// <summary>Index 0 is the lowest.</summary>
        public RarityDef[] rarities = Array.Empty<RarityDef>();
        public SlotDef[] slots = Array.Empty<SlotDef>();
        public AttributeDef[] attributes = Array.Empty<AttributeDef>();
        /// <summary>gear.json's uniques replace these when it has any.</summary>
        public UniqueDef[] uniques = Array.Empty<UniqueDef>();
        public PerkDef[] perks = Array.Empty<PerkDef>();
        /// <summary>The gambler's pools.</summary>
        public PerkDef[] blessings = Array.Empty<PerkDef>(), curses = Array.Empty<PerkDef>();
        public UpgradeDef[] upgrades = Array.Empty<UpgradeDef>();
        /// <summary>Enemy threat tiers 1..4, in order.</summary>
        public ThreatTierDef[] threats = Array.Empty<ThreatTierDef>();

        public PerkDef Perk(string id)
        {
            foreach (var p in perks) if (p.id == id) return p;
            return null;
        }

        public UpgradeDef Upgrade(string key)
        {
            foreach (var u in upgrades) if (string.Equals(u.key, key, StringComparison.OrdinalIgnoreCase)) return u;
            return null;
        }

        public int SlotIndex(string id)
        {
            for (int i = 0; i < slots.Length; i++) if (slots[i].id == id) return i;
            return -1;
        }

        public ThreatTierDef Threat(int tier) => tier >= 1 && tier <= threats.Length ? threats[tier - 1] : null;
    }

    [Serializable] public class RarityDef
    {
        public string name = "", color = "#FFFFFF";
        /// <summary>Stat multiplier and sale value multiplier.</summary>
        public float mult = 1f, valueMult = 1f;
        /// <summary>Drop weights: by chance, and by value.</summary>
        public float weight, valueWeight;
        /// <summary>How many stat lines an item of this rarity rolls.</summary>
        public int affixes;
        public int salvageScrap, salvageXp;
    }

    [Serializable] public class SlotDef
    {
        public string id = "", name = "", desc = "";
        /// <summary>Base item names; the slot's name when the file has none.</summary>
        public string[] bases = Array.Empty<string>();
        public AffixDef[] affixes = Array.Empty<AffixDef>();
    }

    [Serializable] public class AffixDef
    {
        public string stat = "";
        public float min, max;
    }

    [Serializable] public class AttributeDef
    {
        public string id = "", name = "", desc = "";
        /// <summary>"Combat", "Physical" or "Utility".</summary>
        public string category = "";
        public int maxPoints, softCap;
        /// <summary>Per point; plain Stat names only.</summary>
        public EffectDef[] effects = Array.Empty<EffectDef>();

        /// <summary>Points as they count: full up to softCap, each point above it at half rate (the code gives no
        /// rate; half is our plain choice). softCap &lt;= 0: no cap.</summary>
        public float EffectivePoints(int points)
            => softCap <= 0 || points <= softCap ? points : softCap + (points - softCap) * 0.5f;
    }

    /// <summary>A named (unique) item; name is its id.</summary>
    [Serializable] public class UniqueDef
    {
        public string name = "", desc = "", flavor = "", role = "", slot = "";
        /// <summary>"" always; "asc..." by Ascension; otherwise a depth unlock id.</summary>
        public string unlock = "";
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    /// <summary>What a game upgrade (Health, Speed ...) adds per level.</summary>
    [Serializable] public class UpgradeDef
    {
        public string key = "", name = "";
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    [Serializable] public class ThreatTierDef
    {
        public string name = "", color = "#FFFFFF";
    }

    // ---------------- perks.json ----------------

    [Serializable] public class PerkDef
    {
        public string id = "", name = "", desc = "";
        /// <summary>0..3 (Common .. Legendary).</summary>
        public int rarity;
        public bool cursed;
        public string[] tags = Array.Empty<string>();
        public EffectDef[] effects = Array.Empty<EffectDef>();
        /// <summary>The evolution: a run counter that must reach evolveTarget, then evolveEffects apply.</summary>
        public EffectDef[] evolveEffects = Array.Empty<EffectDef>();
        public string evolveCounter = "", evolveHow = "", evolveName = "", evolveDesc = "";
        public int evolveTarget;

        public bool Evolves => !string.IsNullOrEmpty(evolveCounter) && evolveTarget > 0;
    }

    /// <summary>A tag's synergy at 3 and 5 perks.</summary>
    [Serializable] public class PerkTagDef
    {
        public string tag = "", threeDesc = "", fiveDesc = "";
        public EffectDef[] three = Array.Empty<EffectDef>(), five = Array.Empty<EffectDef>();
    }

    [Serializable] public class PerkPack
    {
        /// <summary>Rarity, tags and evolutions for perks rpg.json already has.</summary>
        public PerkDef[] meta = Array.Empty<PerkDef>();
        /// <summary>New perks.</summary>
        public PerkDef[] perks = Array.Empty<PerkDef>();
        public PerkTagDef[] tags = Array.Empty<PerkTagDef>();
    }

    // ---------------- gear.json ----------------

    [Serializable] public class GearPack
    {
        public GearBaseDef[] bases = Array.Empty<GearBaseDef>();
        public GearBehaviorDef[] behaviors = Array.Empty<GearBehaviorDef>();
        public GearModuleDef[] modules = Array.Empty<GearModuleDef>();
        public UniqueDef[] uniques = Array.Empty<UniqueDef>();
        /// <summary>Percent chance of a behavior, by rarity.</summary>
        public float[] behaviorChance = Array.Empty<float>();
        public GearMilestoneDef[] attunement = Array.Empty<GearMilestoneDef>();
        public CursedDef[] cursed = Array.Empty<CursedDef>();
        public GearWordDef[] prefixes = Array.Empty<GearWordDef>(), suffixes = Array.Empty<GearWordDef>();
        public StarterDef[] starters = Array.Empty<StarterDef>();
        /// <summary>Null when the file has none (callers fall back on a default GearUpgradeDef).</summary>
        public GearUpgradeDef upgrades;
    }

    /// <summary>A slot's base stat line.</summary>
    [Serializable] public class GearBaseDef
    {
        public string slot = "", stat = "";
        public float min, max;
    }

    /// <summary>"proto_" ids are prototypes.</summary>
    [Serializable] public class GearBehaviorDef
    {
        public string id = "", name = "", desc = "", research = "";
        public string[] slots = Array.Empty<string>();
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    [Serializable] public class GearModuleDef
    {
        public string id = "", name = "", research = "";
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    /// <summary>An attunement milestone (the tiers themselves are GearX.TierAt).</summary>
    [Serializable] public class GearMilestoneDef { }

    /// <summary>The name word a stat gives an item.</summary>
    [Serializable] public class GearWordDef
    {
        public string stat = "", word = "";
    }

    [Serializable] public class CursedDef
    {
        public string id = "", name = "", flavor = "", benefit = "", curse = "", slot = "", unlock = "";
        /// <summary>A curse that attunement does not weaken.</summary>
        public bool fixedCurse;
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }

    /// <summary>Gear upgrades +1..max; the defaults serve when gear.json has none.</summary>
    [Serializable] public class GearUpgradeDef
    {
        public int max = 5, choices = 3, socketAt = 3;
        /// <summary>Percent added to every line per level.</summary>
        public float step = 10f;
        /// <summary>Percent of the upgrade scrap that salvage gives back (0..90).</summary>
        public float salvageBack = 50f;
        /// <summary>By rarity: new lines an item may gain, and sockets.</summary>
        public int[] extraLines = Array.Empty<int>(), socketMax = Array.Empty<int>();
        /// <summary>Levels that add a line.</summary>
        public int[] lineLevels = Array.Empty<int>();
        /// <summary>Crafting parts, 4 a level; the last level of a top-rarity item.</summary>
        public int[] parts = Array.Empty<int>(), legendaryLastParts = Array.Empty<int>();
        /// <summary>Scrap by level, times rarityFactor by rarity.</summary>
        public int[] scrap = Array.Empty<int>();
        public float[] rarityFactor = Array.Empty<float>();
    }
}
