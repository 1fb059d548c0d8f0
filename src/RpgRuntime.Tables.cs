/*
 * Holds the shared static tables for RpgRuntime and a few small drawing helpers. The tables cover
 * colours, tab and shop section names, stat-cap setting keys, UI sound fallbacks, icon polygon
 * shapes and fixed physics hit buffers. DrawOutlinedIcon and RowButton draw immediate-mode GUI.
 * PolarPoint, BlendPixel, DrawLine and FillPolygon rasterize shapes into a square Color32 buffer
 * held in a VectorCanvas. Each helper takes its context as a ref struct and may update it in
 * place; RowButton, for example, moves its x cursor along. MakeStyle builds label styles scaled by
 * _fontMul, and CompareGear orders gear by rarity, highest first, then by slot and name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    private static readonly Color CcDim = new Color(0.72f, 0.74f, 0.78f, 0.9f);

    // Lazily resolved PlayerVoiceChat.instance; yields null when it is not there.
    private static readonly Lazy<Func<global::System.Object>> VoiceInstance = new(() =>
    {
        // The type and field lookup runs once, on the first access to Value. The delegate it
        // returns reads the static field again on every call, so an instance assigned later is
        // still seen. A missing type leaves f null, and a failing GetValue is swallowed, so both
        // cases yield null.
        Type t = AccessTools.TypeByName("PlayerVoiceChat");
        System.Reflection.FieldInfo f = t == null ? null : AccessTools.Field(t, "instance");
        return () => { try { return f?.GetValue(null); } catch { return null; } };
    });

    /// <summary>
    /// Fixed 16-entry buffers, allocated once and shared by every RpgRuntime because they are
    /// static. They can hold at most 16 results.
    /// </summary>
    private static readonly Collider[] HookOverlap = new Collider[16];
    private static readonly RaycastHit[] HookHits = new RaycastHit[16];

    /// <summary>
    /// Five offsets: the centre, then a quarter unit forward, back, left and right, all in the
    /// horizontal plane.
    /// </summary>
    private static readonly Vector3[] FloorProbes =
    {
        Vector3.zero, Vector3.forward * 0.25f, Vector3.back * 0.25f, Vector3.left * 0.25f, Vector3.right * 0.25f,
    };

    private static readonly Color CourierCol = new Color(0.10f, 0.64f, 1.0f);
    private static readonly Color FightCol = new Color(1f, 0.70f, 0f);
    private static readonly Color CancelCol = new Color(1f, 0.38f, 0.33f);

    /// <summary>
    /// A larger shared buffer with room for 24 hits.
    /// </summary>
    private static readonly RaycastHit[] AimHits = new RaycastHit[24];

    /// <summary>
    /// Uses the default comparer, so lookups are case-sensitive, unlike MenuOnlyPages and IconKeys.
    /// </summary>
    private static readonly HashSet<string> ThirdWaveActions = new HashSet<string>
        { "Echo", "Mend", "Rummage", "Policy", "Watchpost", "Overclock", "Pacify", "Hook", "Dispatch", "Provoke" };

    private static readonly Color CtGood = new Color(0.55f, 1f, 0.55f);
    private static readonly Color CtBad = new Color(1f, 0.45f, 0.40f);
    private static readonly Color CtGold = new Color(1f, 0.8f, 0.35f);
    /// <summary>
    /// Starts empty; entries are only ever added at runtime.
    /// </summary>
    private static readonly Dictionary<string, string> CurseKeys = new Dictionary<string, string>();
    /// <summary>
    /// ModuleRandomCost, ModuleChosenCost and PartsUpCost each hold four entries. They differ only
    /// in which positions are non-zero.
    /// </summary>
    private static readonly int[] ModuleRandomCost = { 2, 1, 0, 0 };
    private static readonly int[] ModuleChosenCost = { 0, 0, 1, 0 };
    /// <summary>
    /// Shares Echo, Mend, Policy, Watchpost, Pacify, Dispatch and Provoke with ThirdWaveActions.
    /// Rummage, Overclock and Hook appear only in ThirdWaveActions.
    /// </summary>
    private static readonly HashSet<string> HostActions = new HashSet<string>
        { "RallyCry", "Reboot", "CartOverdrive", "ZeroGField", "DecoyBeacon", "BreachCharge",
          "Resupply", "DoubleOrNothing", "Echo", "Mend", "Policy", "Watchpost", "Pacify", "Dispatch", "Provoke" };

    private static readonly int[] PartsUpCost = { 0, 2, 0, 0 };

    /// <summary>
    /// Case-insensitive, so "main" and "MAIN" both match "Main".
    /// </summary>
    private static readonly HashSet<string> MenuOnlyPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Main", "Lobby", "Saves", "Password", "Regions", "ServerList",
          "ServerListCreateNew", "PublicGameChoice", "ServerListSearch", "Moons", "SavesRename" };

    /// <summary>
    /// Pairs each HostChip value with its display label. Enumerating the array yields the pairs in
    /// this fixed order.
    /// </summary>
    private static readonly (HostChip kind, string label)[] HostChips =
    {
        (HostChip.Changed, "Changed"), (HostChip.Pending, "Pending"),
        (HostChip.Now, "Applies now"), (HostChip.NextLevel, "Next level"), (HostChip.NextRun, "Run start"),
    };

    /// <summary>
    /// Static initializers run in textual order, so BuildPresetKeys runs at type initialization.
    /// Any static field it reads that is declared further down is still null or zero at that point.
    /// </summary>
    private static readonly string[] PresetKeys = BuildPresetKeys();

    /// <summary>
    /// Nine step sizes in ascending order, from 0.01 up to 10.
    /// </summary>
    private static readonly double[] FineSteps = { 0.01, 0.05, 0.1, 0.25, 0.5, 1d, 2d, 5d, 10d };

    private static readonly Color DrillCol = new Color(0.45f, 0.85f, 1f);
    private static readonly Color SponsorCol = new Color(1f, 0.82f, 0.4f);
    private static readonly Color UplinkMonster = new Color(1f, 0.45f, 0.35f);
    private static readonly Color UplinkValuable = new Color(1f, 0.85f, 0.35f);
    private static readonly Color TracerCol = new Color(1f, 0.45f, 0.25f);

    private static readonly Color RxGold = new Color(1f, 0.8f, 0.3f);
    private static readonly Color RxRed = new Color(1f, 0.4f, 0.35f);
    private static readonly Color RxPurple = new Color(0.8f, 0.5f, 1f);
    private static readonly Color RxGreen = new Color(0.5f, 1f, 0.5f);
    private static readonly Color RxBlue = new Color(0.5f, 0.8f, 1f);

    /// <summary>
    /// Texture cache keyed by an int. It starts empty.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> ArcTex = new Dictionary<int, Texture2D>();

    private static readonly string[] AccountPages = { "Unlocks", "Mastery", "Style", "Runs", "Ascension" };

    private static readonly Color AscColor = new Color(0.78f, 0.6f, 1f);
    private static readonly Color BossGold = new Color(1f, 0.78f, 0.25f);
    private static readonly Color BossBarBg = new Color(0f, 0f, 0f, 0.6f);
    private static readonly Color BossBar = new Color(0.95f, 0.3f, 0.2f, 0.95f);

    private static readonly string[] GroupOrder = { "Combat", "Support", "Control", "Utility", "Mobility", "Economy" };

    /// <summary>
    /// Entry k holds k+1 lines of the same text, so index 0 has one line and index 5 has six.
    /// </summary>
    private static readonly string[] Probes =
        { "Ag", "Ag\nAg", "Ag\nAg\nAg", "Ag\nAg\nAg\nAg", "Ag\nAg\nAg\nAg\nAg", "Ag\nAg\nAg\nAg\nAg\nAg" };

    /// <summary>
    /// ElemModIds and ElemBehaviorIds both have six entries, aligned by index, and entry 0 is the
    /// empty string in both. Reordering one without the other breaks the pairing.
    /// </summary>
    private static readonly string[] ElemModIds = { "", "incendiary_mod", "voltaic_mod", "glacial_mod", "caustic_mod", "void_mod" };
    private static readonly string[] ElemBehaviorIds = { "", "incendiary", "voltaic", "glacial", "caustic", "hollowing" };

    private static readonly string[] GearSorts = { "Rarity", "Slot", "Newest", "Attunement" };

    private static readonly string[] GearKinds = { "All kinds", "Set pieces", "Uniques", "New", "Behavior", "Attuned", "Cursed" };

    /// <summary>
    /// Keys are lower-case and matched with the default comparer, so a lookup with "Weapon" misses.
    /// </summary>
    private static readonly Dictionary<string, string> SlotDescFallback = new Dictionary<string, string>
    {
        ["weapon"] = "Your hits: damage, stuns, bleeds, throws.", ["plating"] = "Survival: health, armour, healing, dodging.",
        ["servos"] = "Movement: speed, jumps and stamina.", ["core"] = "Your ability: cooldown, power, area, XP.",
    };

    /// <summary>
    /// Matches tokens of the form {key:argument}: group 1 is one or more lower-case letters and
    /// group 2 is any text without braces. For example, "{icon:Star}" gives "icon" and "Star".
    /// "{Icon:Star}" does not match because of the capital letter.
    /// </summary>
    private static readonly Regex GuideToken = new Regex(@"\{([a-z]+):([^{}]*)\}", RegexOptions.Compiled);

    private static readonly Color HealGreen = new Color(0.42f, 0.95f, 0.52f);

    private static readonly Color HcBg = new Color(0.05f, 0.05f, 0.06f, 1f);
    private static readonly Color HcGold = new Color(1f, 0.82f, 0.35f);
    private static readonly Color HcDim = new Color(0.62f, 0.63f, 0.66f);

    private static readonly Color RunChipGold = new Color(1f, 0.82f, 0.35f);
    private static readonly Color RunChipHot = new Color(1f, 0.6f, 0.4f);
    private static readonly Color RunChipBlue = new Color(0.6f, 0.82f, 1f);

    private static readonly HudPreset[] HudPresets = { HudPreset.Full, HudPreset.Minimal, HudPreset.Clean };

    /// <summary>
    /// Starts far below zero, as a time that has already long passed.
    /// </summary>
    private static float _transitionAt = -99f;

    private static readonly Color NoticeVoteCol = new Color(1f, 0.78f, 0.3f);
    private static readonly Color NoticeChoiceCol = new Color(0.55f, 0.88f, 1f);
    private static readonly Color NoticeMinorCol = new Color(0.78f, 0.79f, 0.82f);

    /// <summary>
    /// Each direction accepts a WASD key and the matching arrow key.
    /// </summary>
    private static readonly KeyCode[] NavKeysUp = { KeyCode.W, KeyCode.UpArrow };
    private static readonly KeyCode[] NavKeysDown = { KeyCode.S, KeyCode.DownArrow };
    private static readonly KeyCode[] NavKeysLeft = { KeyCode.A, KeyCode.LeftArrow };
    private static readonly KeyCode[] NavKeysRight = { KeyCode.D, KeyCode.RightArrow };

    private static readonly PerfPreset[] PerfButtons = { PerfPreset.Auto, PerfPreset.Low, PerfPreset.Medium, PerfPreset.High };

    private static readonly string[] PerkViewNames = { "PICK", "OWNED", "ALL PERKS" };

    private static readonly string[] PerkSortNames = { "Rarity", "Tag", "When picked" };

    private static readonly string[] PerkOwnNames = { "Everything", "Owned", "Not owned", "Banished" };

    private static readonly Color PopXp = new Color(0.62f, 0.86f, 1f);
    private static readonly Color PopLevel = new Color(1f, 0.85f, 0.3f);
    private static readonly Color PopContract = new Color(0.95f, 0.83f, 0.55f);
    private static readonly Color PopPerk = new Color(1f, 0.7f, 0.12f);
    private static readonly Color PopOther = new Color(0.86f, 0.87f, 0.89f);

    private static readonly string[] RoleFilters = { "All", "Combat", "Support", "Control", "Utility", "Mobility", "Economy" };

    private static readonly Color ResTeal = new Color(0.25f, 0.95f, 0.85f);
    private static readonly Color ResLocked = new Color(0.62f, 0.64f, 0.68f);
    private static readonly Color ResActive = new Color(1f, 0.85f, 0.4f);

    private static readonly Color RosterBg = new Color(0.05f, 0.05f, 0.06f, 0.78f);

    private static readonly Color Neutral = new Color(0.62f, 0.63f, 0.66f);
    private static readonly Color Warn = new Color(1f, 0.72f, 0.25f);

    private static readonly RaycastHit[] PlateHits = new RaycastHit[16];

    private static readonly string[] TabsBase = { "Class", "Attributes", "Perks", "Gear", "Shop", "Contracts", "Votes", "Research", "Settings", "Host", "Account", "Guide" };
    /// <summary>
    /// Identical to TabsBase with "Debug" appended. Indices 0 to 11 name the same tab in both
    /// arrays, so an index taken from one stays valid in the other.
    /// </summary>
    private static readonly string[] TabsDebug = { "Class", "Attributes", "Perks", "Gear", "Shop", "Contracts", "Votes", "Research", "Settings", "Host", "Account", "Guide", "Debug" };

    private static readonly string[] AttrCategories = { "Combat", "Physical", "Utility" };

    private static readonly string[] BoonRarityNames = { "common", "rare", "very rare" };

    private static readonly string[] ShopSections =
        { "Featured", "Gear", "Modules", "Consumables", "Services", "Crates", "Buyback", "Wishlist", "Run Boons", "Black Market", "Contraband", "Market", "Research" };

    // Stat caps from the game's own settings.
    private static readonly Dictionary<Stat, string> Caps = new Dictionary<Stat, string>
    {
        { Stat.DodgeChance, "MaxDodgeChance" }, { Stat.CooldownReduction, "MaxCooldownReduction" },
        { Stat.DamageTaken, "MaxDamageReduction" }, { Stat.HeldItemProtection, "MaxHeldItemProtection" },
        { Stat.AppraiseValue, "MaxAppraiseBonus" }, { Stat.AppraiseRareBonus, "MaxAppraiseBonus" },
        { Stat.GuardAura, "MaxShieldWall" }, { Stat.StabilizeAura, "MaxStabilize" },
        { Stat.ScarTissueMax, "MaxScarTissue" }, { Stat.MarkDamage, "MaxMarkDamage" },
        { Stat.NoiseReduction, "MaxNoiseReduction" }, { Stat.ScrapBonus, "MaxScrapBonus" },
        { Stat.HealOnKill, "MaxHealOnKill" }, { Stat.HealthRegen, "MaxHealthRegen" },
        { Stat.Lifesteal, "MaxLifesteal" }, { Stat.ExtractionHeal, "MaxExtractionHeal" },
        { Stat.MoveSpeed, "MaxSpeedBonus" }, { Stat.SprintSpeed, "MaxSpeedBonus" },
        { Stat.MaxStamina, "MaxStaminaBonus" }, { Stat.StaminaRegen, "MaxStaminaRegenBonus" },
        { Stat.StaminaDrain, "MaxStaminaDrainReduction" }, { Stat.HoldingStaminaDrain, "MaxStaminaDrainReduction" },
        { Stat.AllyRegen, "MaxAllyHealPerPulse" }, { Stat.ReviveHeal, "MaxReviveHeal" },
    };

    /// <summary>
    /// Matches an unsigned integer or decimal. In "-12.5%" it matches "12.5": the sign and the
    /// percent sign are not part of the match.
    /// </summary>
    private static readonly Regex Num = new Regex(@"\d+(\.\d+)?", RegexOptions.Compiled);
    private static readonly Color Good = new Color(0.45f, 1f, 0.4f);
    private static readonly Color Bad = new Color(1f, 0.38f, 0.32f);
    /// <summary>
    /// Matches both opening tags with attributes and closing &lt;/color&gt; tags.
    /// </summary>
    private static readonly Regex ColorTags = new Regex("</?color[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures only the digits of the size value.
    /// </summary>
    private static readonly Regex SizeTag = new Regex(@"<size=(\d+)>", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is six hex digits and group 2 is an optional two-digit alpha. For example,
    /// "&lt;color=#FF8800CC&gt;" gives "FF8800" and "CC". A three-digit short form does not match.
    /// </summary>
    private static readonly Regex ColorTag = new Regex("<color=#([0-9a-fA-F]{6})([0-9a-fA-F]{2})?>", RegexOptions.Compiled);

    /// <summary>
    /// Starts empty; entries are only ever added at runtime.
    /// </summary>
    private static readonly Dictionary<UiSound, object[]> SoundArgs = new Dictionary<UiSound, object[]>();

    /// <summary>
    /// Each sound maps to candidate names in order of preference. Every list ends in or contains
    /// "Action", which acts as a shared last resort.
    /// </summary>
    private static readonly Dictionary<UiSound, string[]> SoundNames = new Dictionary<UiSound, string[]>
    {
        [UiSound.Click] = new[] { "Action", "Click", "Confirm" },
        [UiSound.Confirm] = new[] { "Confirm", "Buy", "Action" },
        [UiSound.Back] = new[] { "Back", "Cancel", "Deny", "Action" },
        [UiSound.Error] = new[] { "Deny", "Error", "Fail", "Back", "Action" },
        [UiSound.Tick] = new[] { "Tick", "Move", "Action" },
    };

    /// <summary>
    /// Texture cache keyed by icon name. It starts empty.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> IconTex = new Dictionary<string, Texture2D>();

    /// <summary>
    /// Case-insensitive set, so "hud" matches "HUD".
    /// </summary>
    private static readonly HashSet<string> IconKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Carry", "Throw", "Stealth", "Support", "Loot", "Monster", "Risk", "Ability", "Mobility",
          "Lobby", "Interface", "HUD", "In-world", "Panels & notices", "Performance", "Action needed",
          "Accessibility", "Audio", "Gameplay", "Host settings", "Notifications", "Keyboard", "Controller" };

    /// <summary>
    /// Polygon vertices in normalized 0..1 coordinates. They must be scaled to pixel units before
    /// they reach FillPolygon, which works in canvas pixels.
    /// </summary>
    private static readonly Vector2[] BoltPts =
    {
        new Vector2(0.58f, 0.04f), new Vector2(0.20f, 0.56f), new Vector2(0.46f, 0.56f), new Vector2(0.38f, 0.96f),
        new Vector2(0.80f, 0.42f), new Vector2(0.54f, 0.42f),
    };

    private static readonly Vector2[] CrownPts =
    {
        new Vector2(0.10f, 0.80f), new Vector2(0.10f, 0.30f), new Vector2(0.32f, 0.52f), new Vector2(0.50f, 0.20f),
        new Vector2(0.68f, 0.52f), new Vector2(0.90f, 0.30f), new Vector2(0.90f, 0.80f),
    };

    private static readonly Vector2[] SpeakerPts =
    {
        new Vector2(0.10f, 0.38f), new Vector2(0.30f, 0.38f), new Vector2(0.55f, 0.15f),
        new Vector2(0.55f, 0.85f), new Vector2(0.30f, 0.62f), new Vector2(0.10f, 0.62f),
    };

    private static readonly Vector2[] FlagPts =
    {
        new Vector2(0.26f, 0.12f), new Vector2(0.86f, 0.24f), new Vector2(0.26f, 0.56f),
    };

    private static readonly Vector2[] WarnPts =
    {
        new Vector2(0.5f, 0.08f), new Vector2(0.94f, 0.88f), new Vector2(0.06f, 0.88f),
    };

    /// <summary>
    /// A smaller triangle that sits wholly inside WarnPts.
    /// </summary>
    private static readonly Vector2[] WarnIn =
    {
        new Vector2(0.5f, 0.28f), new Vector2(0.78f, 0.78f), new Vector2(0.22f, 0.78f),
    };

    private static readonly Color StAvail = new Color(0.435f, 0.890f, 0.416f);
    private static readonly Color StPend = new Color(1f, 0.710f, 0.239f);
    private static readonly Color StLock = new Color(0.639f, 0.651f, 0.678f);
    private static readonly Color StMax = new Color(0.961f, 0.835f, 0.278f);
    private static readonly Color StEquip = new Color(0.498f, 0.722f, 1f);
    private static readonly Color StNew = new Color(1f, 0.482f, 0.816f);
    private static readonly Color StDev = new Color(0.561f, 0.639f, 0.722f);

    private static readonly Color DangerCol = new Color(1f, 0.38f, 0.32f);

    /// <summary>
    /// Built by MakeStar during static initialization; the ordering rule noted at PresetKeys
    /// applies here too.
    /// </summary>
    private static readonly Vector2[] StarPts = MakeStar();

    /// <summary>
    /// Eight vertices that alternate between an outer point at the edge and an inner point near the
    /// centre, giving a four-pointed shape.
    /// </summary>
    private static readonly Vector2[] SparklePts =
    {
        new Vector2(0.5f, 0.04f), new Vector2(0.61f, 0.39f), new Vector2(0.96f, 0.5f), new Vector2(0.61f, 0.61f),
        new Vector2(0.5f, 0.96f), new Vector2(0.39f, 0.61f), new Vector2(0.04f, 0.5f), new Vector2(0.39f, 0.39f),
    };

    /// <summary>
    /// Three vertices of a triangle, in the same 0..1 space.
    /// </summary>
    private static readonly Vector2[] TriPts = { new Vector2(0.05f, 0.12f), new Vector2(0.95f, 0.12f), new Vector2(0.5f, 0.92f) };

    /// <summary>
    /// Starts at 1.
    /// </summary>
    private static float _probeTs = 1f;

    /// <summary>
    /// Nine resolutions. Together with the four entries in CheckScales they give 36 combinations.
    /// </summary>
    private static readonly (int w, int h, string label)[] CheckSizes =
    {
        (1280, 720, "1280x720"), (1280, 800, "Steam Deck 1280x800"), (1366, 768, "1366x768"), (1600, 900, "1600x900"),
        (1920, 1080, "1920x1080"), (2560, 1080, "ultrawide 2560x1080"), (2560, 1440, "2560x1440"),
        (3440, 1440, "ultrawide 3440x1440"), (3840, 2160, "3840x2160"),
    };

    private static readonly float[] CheckScales = { 0.75f, 1f, 1.5f, 2f };

    /// <summary>
    /// The four groups together cover all 13 tabs of TabsDebug, and each tab appears exactly once.
    /// </summary>
    private static readonly (string Group, string[] Tabs)[] NavGroups =
    {
        ("Character", new[] { "Class", "Attributes", "Perks" }),
        ("Loot", new[] { "Gear", "Shop" }),
        ("Run", new[] { "Contracts", "Votes", "Research" }),
        ("Options", new[] { "Settings", "Host", "Account", "Guide", "Debug" }),
    };
    /// <summary>
    /// Every entry also appears in TabsBase.
    /// </summary>
    private static readonly string[] DirectTabs = { "Gear", "Shop", "Votes", "Contracts", "Settings" };

    /// <summary>
    /// Contains exactly the twelve TabsBase tabs, so it excludes only "Debug".
    /// </summary>
    private static readonly HashSet<string> TemplateTabs = new HashSet<string>
        { "Class", "Attributes", "Gear", "Perks", "Contracts", "Votes", "Shop", "Account", "Research", "Settings", "Host", "Guide" };

    /// <summary>
    /// Matches any angle-bracketed tag, including size and color tags.
    /// </summary>
    private static readonly Regex RichTags = new Regex("<[^>]+>", RegexOptions.Compiled);

    private struct IconSpot
    {
        public Vector2 c;
    }

    /// <summary>
    /// A null texture draws nothing. Otherwise the icon is drawn twice in 60% black, offset one
    /// pixel down-right and one pixel up-left, and then drawn tinted on top. For example, s=24 at
    /// centre (100,50) gives a main rect at (88,38) with shadows at (89,39) and (87,37). GUI.color
    /// is left set to col afterwards.
    /// </summary>
    private static void DrawOutlinedIcon(Texture2D tex, Color col, float s, ref IconSpot a)
    {
        if (tex == null) return;
        Rect r = new Rect(a.c.x - s / 2f, a.c.y - s / 2f, s, s);
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), tex);
        GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width, r.height), tex);
        GUI.color = col;
        GUI.DrawTexture(r, tex);
    }

    private struct ButtonRow
    {
        public float sx;
        public float cy;
    }

    /// <summary>
    /// Places buttons left to right. Each call moves sx on by width plus a 4-pixel gap, whether or
    /// not the button is enabled or clicked. For example, with sx=10 and width 80 the rect starts
    /// at x 10 and the next button starts at 94.
    /// </summary>
    private bool RowButton(string label, float width, bool enabled, ref ButtonRow a)
    {
        var r = new Rect(a.sx, a.cy, width, BtnH);
        a.sx += width + 4f;
        return Btn(r, label, enabled);
    }

    /// <summary>
    /// px is a size-by-size row-major buffer. cx, cy and R give the centre and radius in y-up pixel
    /// space, and n is the number of evenly spaced directions that PolarPoint divides the circle
    /// into.
    /// </summary>
    private struct VectorCanvas
    {
        public float cx, cy, R;
        public int n;
        public Color32[] px;
        public int size;
    }

    /// <summary>
    /// The angle starts at -90 degrees and steps by 360/n, and frac scales the radius. For example,
    /// with n=4, cx=cy=50, R=40 and frac=1, i=0 gives about (50,10) and i=1 gives (90,50).
    /// </summary>
    private static Vector2 PolarPoint(int i, float frac, ref VectorCanvas a)
    {
        float ang = (-90f + i * 360f / a.n) * Mathf.Deg2Rad;
        return new Vector2(a.cx + Mathf.Cos(ang) * a.R * frac, a.cy + Mathf.Sin(ang) * a.R * frac);
    }

    /// <summary>
    /// Writes outside the canvas are ignored, so callers may draw across its edges. RGB is mixed by
    /// the source alpha, and the result takes the larger of the two alphas. For example, drawing at
    /// alpha 128 gives roughly an even mix. The byte casts truncate rather than round.
    /// </summary>
    private static void BlendPixel(int x, int y, Color32 col, ref VectorCanvas a)
    {
        if (x < 0 || y < 0 || x >= a.size || y >= a.size) return;
        int i = (a.size - 1 - y) * a.size + x;          // vector space is y-up; the texture is not
        Color32 under = a.px[i];
        float al = col.a / 255f;
        a.px[i] = new Color32((byte)(col.r * al + under.r * (1 - al)), (byte)(col.g * al + under.g * (1 - al)),
            (byte)(col.b * al + under.b * (1 - al)), (byte)Mathf.Max(under.a, col.a));
    }

    /// <summary>
    /// Samples the segment about 1.5 times per unit of length, with at least one step, and stamps a
    /// square of side 2*half+1 at each sample. Mathf.RoundToInt rounds halves to even, so w=1 gives
    /// half 0 (single pixels), w=3 gives 2 and w=5 also gives 2. Because stamps overlap,
    /// translucent colours are blended several times and build up darker.
    /// </summary>
    private static void DrawLine(Vector2 a, Vector2 b, Color32 col, float w, ref VectorCanvas c)
    {
        float len = (b - a).magnitude;
        int steps = Mathf.Max(1, Mathf.CeilToInt(len * 1.5f));
        int half = Mathf.Max(0, Mathf.RoundToInt(w / 2f));
        for (int t = 0; t <= steps; t++)
        {
            Vector2 p = Vector2.Lerp(a, b, t / (float)steps);
            for (int dy = -half; dy <= half; dy++) for (int dx = -half; dx <= half; dx++)
                    BlendPixel(Mathf.RoundToInt(p.x) + dx, Mathf.RoundToInt(p.y) + dy, col, ref c);
        }
    }

    // Scanline fill with even-odd crossing.
    private static void FillPolygon(Vector2[] pts, Color32 col, ref VectorCanvas a)
    {
        // Only rows between the polygon's lowest and highest y are scanned, clamped to the canvas.
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var p in pts) { lo = Mathf.Min(lo, p.y); hi = Mathf.Max(hi, p.y); }
        var xs = new List<float>();
        for (int row = Mathf.Max(0, Mathf.FloorToInt(lo)); row <= Mathf.Min(a.size - 1, Mathf.CeilToInt(hi)); row++)
        {
            xs.Clear();
            // Each row is tested at its centre, row+0.5.
            float sy = row + 0.5f;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 p0 = pts[i], p1 = pts[(i + 1) % pts.Length];
                // The half-open test counts a vertex lying on the scanline only once and skips
                // horizontal edges, so the division never has a zero denominator. The wrap-around
                // index closes the polygon.
                if ((p0.y <= sy && p1.y > sy) || (p1.y <= sy && p0.y > sy)) xs.Add(p0.x + (sy - p0.y) / (p1.y - p0.y) * (p1.x - p0.x));
            }
            xs.Sort();
            // Sorted crossings are filled in pairs, from the ceiling of the left crossing to the
            // floor of the right one. For example, with the square (2,2),(6,2),(6,6),(2,6), row 3
            // crosses at x 2 and x 6 and fills pixels 2 through 6. A leftover odd crossing is
            // ignored.
            for (int i = 0; i + 1 < xs.Count; i += 2)
                for (int x = Mathf.Max(0, Mathf.CeilToInt(xs[i])); x <= Mathf.Min(a.size - 1, Mathf.FloorToInt(xs[i + 1])); x++)
                    BlendPixel(x, row, col, ref a);
        }
    }

    /// <summary>
    /// A new style is built on every call, copied from the skin's label style. The size is scaled
    /// by _fontMul and then rounded, halves to even: size 14 with a multiplier of 1.25 gives 17.5,
    /// which becomes 18. Rich text is on and clipping is set to overflow, so text is not cut off at
    /// the rect edge.
    /// </summary>
    private GUIStyle MakeStyle(int size, FontStyle fs, TextAnchor anchor = TextAnchor.UpperLeft, bool wrap = false)
    {
        size = Mathf.RoundToInt(size * _fontMul);
        var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, richText = true,
            wordWrap = wrap, alignment = anchor, clipping = TextClipping.Overflow };
        if (_font != null) s.font = _font;
        s.normal.textColor = TextMain;
        return s;
    }

    /// <summary>
    /// Sorts by rarity descending, since b is compared to a, then by slot and name ascending with
    /// ordinal comparison. For example, rarity 3 sorts before rarity 1, and at equal rarity "core"
    /// sorts before "weapon". It returns 0 only when rarity, slot and name are all equal.
    /// </summary>
    internal static int CompareGear(GearItem a, GearItem b)
    {
        if (b.rarity != a.rarity) return b.rarity.CompareTo(a.rarity);
        if (a.slot != b.slot) return string.CompareOrdinal(a.slot, b.slot);
        return string.CompareOrdinal(a.name, b.name);
    }

    private struct EffectsLayout
    {
        public float w;
    }

    /// <summary>
    /// Stores the line together with its style and the height that TextH gives at layout width w.
    /// Each line is therefore measured once, when it is added.
    /// </summary>
    private void AddEffectLine(string text, GUIStyle st, ref EffectsLayout a)
        => _effectsLines.Add((text, st, TextH(text, st, a.w)));

    private sealed class BetMark
    {
        public int Actor;
        public float Mult, Remaining, Armed, At, LookedUp;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Text = "";
        public Transform Target;
    }

    private sealed partial class Pull
    {
        /// <summary>
        /// Until assigned, every field of a new Pull holds its default: zero, false, null or
        /// Vector3.zero.
        /// </summary>
        public int Index, HealthAtStart;
        public float Start, LastProgressAt;
        public float Speed, FeetOffset, ClingSeconds, ClingUntil, ClingStart, Drain, KickUntil;
        public Vector3 Anchor, Face, Hand, KickDir, MantleTop, MantleLip;
        public HookAim Kind;
        public PullPhase Phase;
        public bool CanMantle;
        public float Timeout;
        public readonly List<Vector3> Points = new();
        public float BestDist = float.MaxValue;
        public void Reset() { Points.Clear(); Index = 0; Start = LastProgressAt = Speed = FeetOffset = Timeout = 0;
            Anchor = Face = Hand = KickDir = MantleTop = MantleLip = Vector3.zero; BestDist = float.MaxValue;
            HealthAtStart = 0; Kind = HookAim.None; Phase = PullPhase.Travel;
            ClingSeconds = ClingUntil = ClingStart = Drain = KickUntil = 0; CanMantle = false; }
    }

    private static readonly Lazy<Func<bool>> ChatOpen = new(() =>
    {
        var t = AccessTools.TypeByName("ChatManager");
        var inst = t == null ? null : AccessTools.Field(t, "instance");
        var active = t == null ? null : AccessTools.Field(t, "chatActive");
        var state = t == null ? null : AccessTools.Field(t, "chatState");
        if (inst == null || (active == null && state == null)) return () => false;
        return () => { try {
            var o = inst.GetValue(null) as MonoBehaviour; if (!o) return false;
            if (active != null && (bool)active.GetValue(o)) return true;
            if (state != null && active == null) return !Enum.Equals(state.GetValue(o), Enum.ToObject(state.FieldType, 0));
            return false; } catch { return false; } };
    });

    // A minted ping the host has not answered yet. The stable request id stops a retry from minting twice.
    private sealed class CtRequest { public byte What; public string Uid = ""; public float SentAt; public int Tries; public Action Resend; }

    private sealed class PendingBuy { public Action OnPaid; public float SentAt; public int Cost; public bool Retried; public string Label = "", Item = ""; }

    private sealed class WorldMark { public string Id = ""; public Vector3 Pos; public Color Color; public float Until; public string Text = ""; }

    private sealed class PartDrop { public Vector3 Pos; public int[] Counts = new int[4]; public float Until, AskedAt = -99f; public bool Taken; }

    private sealed class NumSpec
    {
        public bool Ranged; public bool Whole; public double Lo, Hi, Step;
        public Array EnumValues;   // non-null for an enum row: the choices, cycled rather than stepped
    }

    // One slider/number row on the Host Settings page.
    private sealed class HostRowActs
    {
        public string Title = "", TitlePending = "", Tag = "", ShownText = "", ShownBold = "";
        public NumSpec Spec;
        public Action Dec, Inc, Reset;
        public Action<double> Commit;
        public object ShownFor;
    }

    // A pending gear trade request the lobby owner is being asked about.
    private sealed class GearTrade { public int Id; public int From, To; public string FromUid = "", FromName = "", ToName = ""; public float Until; }
    private sealed class PendingPawn { public string Uid = ""; public GearItem Item; public float At; }

    private sealed class PendingSalvage { public string Uid = "", Name = ""; public int Rarity; public float SentAt; public bool Retried, Bulk; }

    private sealed class CallOut { public int Actor; public string Name = ""; public Vector3 Pos; public float Until; }

    private sealed class BossMark { public string Name = ""; public EnemyHealth Eh; public float Health = 1f; public int ViewId; }

    private sealed partial class HudBlock { public GUIStyle Style, Base; }
}
