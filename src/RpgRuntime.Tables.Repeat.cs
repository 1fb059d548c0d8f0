/*
 * Holds RpgRuntime's static lookup data (colours, fixed-size physics result arrays, tab, section
 * and filter name lists, compiled rich-text regexes and unit-square polygon outlines) together
 * with a few small drawing and layout helpers. Nearly every table is a readonly value fixed at
 * type initialisation. PresetKeys and StarPts are computed at that point by BuildPresetKeys and
 * MakeStar, VoiceInstance defers its reflection lookup until first use, and ArcTex, IconTex,
 * SoundArgs and CurseKeys start empty. Being static, all of them are shared by every RpgRuntime
 * instance. Four helpers take their layout or pixel state through ref arguments, so a change they
 * make to it, such as RowBtn moving a.sx, is seen by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using HarmonyLib;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.Structs;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace RepoRPG
{
    // Heavy per-frame UI lives apart from RpgMain: RpgRuntime owns the MenuLib RPG
    // tabs, rendering, controller input, run sync, shops, contracts and debug surfaces.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private static readonly Color CcDim = new Color(.72f, .74f, .78f, .9f);

        /// <summary>
        /// Resolves the PlayerVoiceChat type and its static instance field by name through
        /// HarmonyLib's AccessTools only when Value is first read; the returned delegate then reads
        /// that field on each call. If the type or field is not found, or reading the field throws,
        /// the delegate yields null instead of propagating an error, so callers must handle a null
        /// instance.
        /// </summary>
        private static readonly Lazy<Func<object>> VoiceInstance = new Lazy<Func<object>>(() =>
        {
            var vt = AccessTools.TypeByName("PlayerVoiceChat");
            var fld = vt == null ? null : AccessTools.Field(vt, "instance");
            return () => { try { return fld?.GetValue(null); } catch { return null; } };
        });

        /// <summary>
        /// One static 16-slot Collider array, so every RpgRuntime writes into the same buffer and
        /// its contents hold only until the next write.
        /// </summary>
        private static readonly Collider[] HookOverlap = new Collider[16];
        private static readonly RaycastHit[] HookHits = new RaycastHit[16];
        /// <summary>
        /// Five sample offsets: the origin plus a quarter unit forward, back, left and right; none
        /// has a vertical component.
        /// </summary>
        private static readonly Vector3[] FloorProbes = { Vector3.zero, Vector3.forward * .25f, Vector3.back * .25f,
                                                         Vector3.left * .25f, Vector3.right * .25f };

        /// <summary>
        /// Mutable record whose public fields have no validation, so keeping Phase, Kind and the
        /// timing fields (Start, LastProgressAt, Timeout, ClingUntil, KickUntil) consistent is up
        /// to the code that writes them.
        /// </summary>
        private sealed class Pull
        {
            public int Index;
            public float Start;
            public float LastProgressAt;
            public float Speed;
            public float FeetOffset;
            public float Timeout;
            public Vector3 Anchor;
            public int HealthAtStart;
            public HookAim Kind;
            public PullPhase Phase;
            public Vector3 Face;
            public Vector3 Hand;
            public float ClingSeconds;
            public float ClingUntil;
            public float ClingStart;
            public float Drain;
            public float KickUntil;
            public Vector3 KickDir;
            public bool CanMantle;
            public Vector3 MantleTop;
            public Vector3 MantleLip;
        }

        private static readonly Color CourierCol = new(.1f, .64f, 1f);
        private static readonly Color FightCol = new(1f, .7f, 0f);
        private static readonly Color CancelCol = new(1f, .38f, .33f);

        /// <summary>
        /// A 24-slot RaycastHit array, larger than the 16-slot HookHits and PlateHits arrays; like
        /// them it is allocated once and shared.
        /// </summary>
        private static readonly RaycastHit[] AimHits = new RaycastHit[24];
        /// <summary>
        /// Uses the default case-sensitive string comparer, so "echo" is not found though "Echo"
        /// is. Echo, Mend, Policy, Watchpost, Pacify, Dispatch and Provoke also appear in
        /// HostActions; Rummage, Overclock and Hook do not.
        /// </summary>
        private static readonly HashSet<string> ThirdWaveActions = new(){"Echo","Mend","Rummage","Policy","Watchpost","Overclock","Pacify","Hook","Dispatch","Provoke"};

        // ------------------------------------------------------------- contracts UI helpers

        private static readonly Color CtGood = new(.55f, 1f, .55f);
        private static readonly Color CtBad = new(1f, .45f, .4f);
        private static readonly Color CtGold = new(1f, .8f, .35f);
        /// <summary>
        /// Starts empty and, being static, keeps every added entry for as long as the type stays
        /// loaded.
        /// </summary>
        private static readonly Dictionary<string, string> CurseKeys = new();
        /// <summary>
        /// ModuleRandomCost, ModuleChosenCost and PartsUpCost each have exactly four entries, so
        /// any index outside 0 to 3 throws IndexOutOfRangeException.
        /// </summary>
        private static readonly int[] ModuleRandomCost = { 2, 1, 0, 0 };
        private static readonly int[] ModuleChosenCost = { 0, 0, 1, 0 };
        private static readonly HashSet<string> HostActions = new(){"RallyCry","Reboot","CartOverdrive",
            "ZeroGField","DecoyBeacon","BreachCharge","Resupply","DoubleOrNothing","Echo","Mend",
            "Policy","Watchpost","Pacify","Dispatch","Provoke"};

        private static readonly int[] PartsUpCost = { 0, 2, 0, 0 };

        /// <summary>
        /// Compared with OrdinalIgnoreCase, so "lobby" and "LOBBY" both match "Lobby", unlike the
        /// case-sensitive action sets above.
        /// </summary>
        private static readonly HashSet<string> MenuOnlyPages = new(StringComparer.OrdinalIgnoreCase) {
            "Main", "Lobby", "Saves", "Password", "Regions", "ServerList", "ServerListCreateNew",
            "PublicGameChoice", "ServerListSearch", "Moons", "SavesRename"
        };

        /// <summary>
        /// Pairs each HostChip value with its display label; iteration follows array order, not
        /// enum order.
        /// </summary>
        private static readonly (HostChip Kind, string Text)[] HostChips = {
            (HostChip.Changed, "Changed"), (HostChip.Pending, "Pending"),
            (HostChip.Now, "Applies now"), (HostChip.NextLevel, "Next level"), (HostChip.NextRun, "Run start") };

        // ------------------------------------------------------------- HOST SETTINGS drawing primitives

        private static readonly string[] PresetKeys = BuildPresetKeys();

        /// <summary>
        /// Nine step sizes in ascending order, from .01 up to 10.
        /// </summary>
        private static readonly double[] FineSteps = { .01, .05, .1, .25, .5, 1, 2, 5, 10 };

        // ------------------------------------------------------------- POINT OF INTEREST drawing

        private static readonly Color DrillCol = new(.45f, .85f, 1f);
        private static readonly Color SponsorCol = new(1f, .82f, .4f);

        private static readonly Color UplinkMonster = new(1f, .45f, .35f);
        private static readonly Color UplinkValuable = new(1f, .85f, .35f);

        private static readonly Color TracerCol = new(1f, .45f, .25f);
        private static readonly Color RxGold = new(1f, .8f, .3f), RxRed = new(1f, .4f, .35f);
        private static readonly Color RxPurple = new(.8f, .5f, 1f), RxGreen = new(.5f, 1f, .5f), RxBlue = new(.5f, .8f, 1f);

        /// <summary>
        /// Texture cache keyed by an int; it starts empty, and the static dictionary keeps every
        /// stored texture referenced.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> ArcTex = new();
        private static readonly string[] AccountPages = { "Unlocks", "Mastery", "Style", "Runs", "Ascension" };
        private static readonly Color AscColor = new(.78f, .6f, 1f);

        // ------------------------------------------------------------- BOSS HUD

        private static readonly Color BossGold = new(1f, .78f, .25f);
        private static readonly Color BossBarBg = new(0f, 0f, 0f, .6f);
        private static readonly Color BossBar = new(.95f, .3f, .2f, .95f);
        /// <summary>
        /// Text starts as an empty string, so it is non-null unless set to null; every other field
        /// starts at its default, zero or null for Target.
        /// </summary>
        private sealed class BetMark { public int Actor; public float Mult; public float Remaining, Armed, At; public string Text = ""; public Transform Target; public float LookedUp; }

        private sealed class NewMark { public MarkKind Kind; public Vector3 Pos; public Transform Follow, Attacker; public float End; }


        private static readonly string[] GroupOrder = { "Combat", "Support", "Control", "Utility", "Mobility", "Economy" };
        /// <summary>
        /// Entry n holds n+1 lines of "Ag", a pair with both an ascender and a descender, so
        /// measuring entry n gives the full height of n+1 text lines; index 5 is the six-line case.
        /// </summary>
        private static readonly string[] Probes = { "Ag", "Ag\nAg", "Ag\nAg\nAg", "Ag\nAg\nAg\nAg", "Ag\nAg\nAg\nAg\nAg", "Ag\nAg\nAg\nAg\nAg\nAg" };
        private static readonly string[] CtSections = { "Board", "Active", "Chains", "History", "Givers" };
        /// <summary>
        /// ElemModIds and ElemBehaviorIds run in parallel: index 0 is empty in both, and the same
        /// index pairs a module id with its behaviour id. Index 5, pairing "void_mod" with
        /// "hollowing", is the only pair whose stems differ.
        /// </summary>
        private static readonly string[] ElemModIds = { "", "incendiary_mod", "voltaic_mod", "glacial_mod", "caustic_mod", "void_mod" };
        private static readonly string[] ElemBehaviorIds = { "", "incendiary", "voltaic", "glacial", "caustic", "hollowing" };
        private static readonly string[] GearSorts = { "Rarity", "Slot", "Newest", "Attunement" };
        private static readonly string[] GearKinds = { "All kinds", "Set pieces", "Uniques", "New", "Behavior", "Attuned", "Cursed" };
        /// <summary>
        /// Keyed by lowercase slot ids with the default case-sensitive comparer, so a lookup of
        /// "Weapon" misses the "weapon" entry.
        /// </summary>
        private static readonly Dictionary<string, string> SlotDescFallback = new() {
            ["weapon"] = "Your hits: damage, stuns, bleeds, throws.",
            ["plating"] = "Survival: health, armour, healing, dodging.",
            ["servos"] = "Movement: speed, jumps and stamina.",
            ["core"] = "Your ability: cooldown, power, area, XP." };
        /// <summary>
        /// Matches {key:payload}: group 1 is one or more lowercase ASCII letters, group 2 any
        /// brace-free text, possibly empty. "{btn:Jump}" gives "btn" and "Jump"; "{Btn:Jump}" does
        /// not match, and in "{a:{b:c}}" only the inner "{b:c}" is found.
        /// </summary>
        private static readonly Regex GuideToken = new(@"\{([a-z]+):([^{}]*)\}", RegexOptions.Compiled);
        private static readonly Color HealGreen = new(.42f, .95f, .52f);
        private static readonly Color HcBg = new(.05f, .05f, .06f, 1f);
        private static readonly Color HcGold = new(1f, .82f, .35f);
        private static readonly Color HcDim = new(.62f, .63f, .66f);
        private static readonly Color RunChipGold = new(1f, .82f, .35f);
        private static readonly Color RunChipHot = new(1f, .6f, .4f);
        private static readonly Color RunChipBlue = new(.6f, .82f, 1f);
        private static float _transitionAt = -99f;
        private static readonly Color NoticeVoteCol = new(1f, .78f, .3f);
        private static readonly Color NoticeChoiceCol = new(.55f, .88f, 1f);
        private static readonly Color NoticeMinorCol = new(.78f, .79f, .82f);
        /// <summary>
        /// Each direction accepts one WASD key and the matching arrow key; all four arrays hold
        /// exactly two keys.
        /// </summary>
        private static readonly KeyCode[] NavKeysUp = { KeyCode.W, KeyCode.UpArrow };
        private static readonly KeyCode[] NavKeysDown = { KeyCode.S, KeyCode.DownArrow };
        private static readonly KeyCode[] NavKeysLeft = { KeyCode.A, KeyCode.LeftArrow };
        private static readonly KeyCode[] NavKeysRight = { KeyCode.D, KeyCode.RightArrow };

        private static readonly string[] PerkViewNames = { "PICK", "OWNED", "ALL PERKS" };
        private static readonly string[] PerkSortNames = { "Rarity", "Tag", "When picked" };
        private static readonly string[] PerkOwnNames = { "Everything", "Owned", "Not owned", "Banished" };

        // floater colour by kind - the whole point is knowing what you just earned at a glance
        private static readonly Color PopXp = new(.62f, .86f, 1f);
        private static readonly Color PopLevel = new(1f, .85f, .3f);
        private static readonly Color PopContract = new(.95f, .83f, .55f);
        private static readonly Color PopPerk = new(1f, .7f, .12f);
        private static readonly Color PopOther = new(.86f, .87f, .89f);
        /// <summary>
        /// Same six roles in the same order as GroupOrder with "All" prepended, so RoleFilters[i +
        /// 1] names the role GroupOrder[i] names.
        /// </summary>
        private static readonly string[] RoleFilters = { "All", "Combat", "Support", "Control", "Utility", "Mobility", "Economy" };

        private static readonly Color ResTeal = new(.25f, .95f, .85f);
        private static readonly Color ResLocked = new(.62f, .64f, .68f);
        private static readonly Color ResActive = new(1f, .85f, .4f);
        private static readonly Color RosterBg = new(.05f, .05f, .06f, .78f);

        private static readonly Color Neutral = new(.62f, .63f, .66f);
        private static readonly Color Warn = new(1f, .72f, .25f);
        private static readonly RaycastHit[] PlateHits = new RaycastHit[16];

        /// <summary>
        /// TabsDebug is TabsBase with "Debug" appended, so the first 12 indices name the same tab
        /// in both arrays.
        /// </summary>
        private static readonly string[] TabsBase = { "Class", "Attributes", "Perks", "Gear", "Shop", "Contracts", "Votes", "Research", "Settings", "Host", "Account", "Guide" };
        private static readonly string[] TabsDebug = { "Class", "Attributes", "Perks", "Gear", "Shop", "Contracts", "Votes", "Research", "Settings", "Host", "Account", "Guide", "Debug" };

        private static readonly string[] AttrCategories = { "Combat", "Physical", "Utility" };
        private static readonly string[] BoonRarityNames = { "common", "rare", "very rare" };
        private static readonly string[] ShopSections = { "Featured", "Gear", "Modules", "Consumables", "Services", "Crates", "Buyback", "Wishlist", "Run Boons", "Black Market", "Contraband", "Market", "Research" };

        /// <summary>
        /// Several stats share one key: MoveSpeed and SprintSpeed both map to MaxSpeedBonus, and
        /// StaminaDrain and HoldingStaminaDrain to MaxStaminaDrainReduction. A stat not listed has
        /// no entry, and indexing it directly throws KeyNotFoundException, so TryGetValue or
        /// ContainsKey is needed first.
        /// </summary>
        private static readonly Dictionary<Stat, string> Caps = new() {
            {Stat.DodgeChance,"MaxDodgeChance"}, {Stat.CooldownReduction,"MaxCooldownReduction"},
            {Stat.DamageTaken,"MaxDamageReduction"}, {Stat.HeldItemProtection,"MaxHeldItemProtection"},
            {Stat.AppraiseValue,"MaxAppraiseBonus"}, {Stat.AppraiseRareBonus,"MaxAppraiseBonus"},
            {Stat.GuardAura,"MaxShieldWall"}, {Stat.StabilizeAura,"MaxStabilize"}, {Stat.ScarTissueMax,"MaxScarTissue"},
            {Stat.MarkDamage,"MaxMarkDamage"}, {Stat.NoiseReduction,"MaxNoiseReduction"},
            {Stat.ScrapBonus,"MaxScrapBonus"}, {Stat.HealOnKill,"MaxHealOnKill"},
            {Stat.HealthRegen,"MaxHealthRegen"}, {Stat.Lifesteal,"MaxLifesteal"},
            {Stat.ExtractionHeal,"MaxExtractionHeal"}, {Stat.MoveSpeed,"MaxSpeedBonus"},
            {Stat.SprintSpeed,"MaxSpeedBonus"}, {Stat.MaxStamina,"MaxStaminaBonus"},
            {Stat.StaminaRegen,"MaxStaminaRegenBonus"}, {Stat.StaminaDrain,"MaxStaminaDrainReduction"},
            {Stat.HoldingStaminaDrain,"MaxStaminaDrainReduction"} };

        /// <summary>
        /// Matches an integer with an optional decimal part that needs a leading digit: "12.5%"
        /// yields "12.5", while ".5" yields only "5".
        /// </summary>
        private static readonly Regex Num = new(@"\d+(\.\d+)?", RegexOptions.Compiled);
        private static readonly Color Good = new(.45f, 1f, .4f), Bad = new(1f, .38f, .32f);
        /// <summary>
        /// Matches opening and closing color tags with any attribute text, e.g. both
        /// "&lt;color=#FF0000&gt;" and "&lt;/color&gt;".
        /// </summary>
        private static readonly Regex ColorTags = new(@"</?color[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Captures the digits of an absolute size tag: "&lt;size=24&gt;" gives "24";
        /// "&lt;size=+2&gt;" and "&lt;size=120%&gt;" do not match.
        /// </summary>
        private static readonly Regex SizeTag = new(@"<size=(\d+)>", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the six RGB hex digits and group 2 the optional two alpha digits, empty when
        /// absent: "&lt;color=#FF8000&gt;" gives "FF8000" and "", "&lt;color=#FF800080&gt;" gives
        /// "FF8000" and "80". Named colours such as "&lt;color=red&gt;" do not match.
        /// </summary>
        private static readonly Regex ColorTag = new(@"<color=#([0-9a-fA-F]{6})([0-9a-fA-F]{2})?>", RegexOptions.Compiled);

        // Sound names are resolved and cached per logical sound.
        private static readonly Dictionary<UiSound, object[]> SoundArgs = new();
        /// <summary>
        /// Candidate names per logical sound in a fixed order; "Action" appears in every list, last
        /// in all but Click, where it comes first.
        /// </summary>
        private static readonly Dictionary<UiSound, string[]> SoundNames = new() {
            [UiSound.Click]   = new[]{"Action","Click","Confirm"},
            [UiSound.Confirm] = new[]{"Confirm","Buy","Action"},
            [UiSound.Back]    = new[]{"Back","Cancel","Deny","Action"},
            [UiSound.Error]   = new[]{"Deny","Error","Fail","Back","Action"},
            [UiSound.Tick]    = new[]{"Tick","Move","Action"},
        };
        /// <summary>
        /// IconTex uses the default case-sensitive comparer while IconKeys ignores case, so a name
        /// IconKeys accepts in another casing still needs exact case to hit the same IconTex entry.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> IconTex = new();
        private static readonly HashSet<string> IconKeys = new(StringComparer.OrdinalIgnoreCase){
            "Carry","Throw","Stealth","Support","Loot","Monster","Risk","Ability","Mobility","Lobby",
            "Interface","HUD","Action needed","Accessibility","Audio","Gameplay","Host settings",
            "Notifications","Keyboard","Controller"};

        private static readonly Vector2[] BoltPts = {
            new(.58f,.04f), new(.20f,.56f), new(.46f,.56f), new(.38f,.96f), new(.80f,.42f), new(.54f,.42f)};
        private static readonly Vector2[] CrownPts = {
            new(.10f,.80f), new(.10f,.30f), new(.32f,.52f), new(.50f,.20f), new(.68f,.52f), new(.90f,.30f), new(.90f,.80f)};
        private static readonly Vector2[] SpeakerPts = {
            new(.10f,.38f), new(.30f,.38f), new(.55f,.15f), new(.55f,.85f), new(.30f,.62f), new(.10f,.62f)};
        private static readonly Vector2[] FlagPts = { new(.26f,.12f), new(.86f,.24f), new(.26f,.56f) };
        private static readonly Vector2[] WarnPts = { new(.50f,.08f), new(.94f,.88f), new(.06f,.88f) };
        /// <summary>
        /// WarnIn lies inside WarnPts: apex at y .28 instead of .08, base at .78 instead of .88,
        /// and x inset from .06 to .94 down to .22 to .78.
        /// </summary>
        private static readonly Vector2[] WarnIn = { new(.50f,.28f), new(.78f,.78f), new(.22f,.78f) };

        private static readonly Color StAvail = new(.435f, .89f, .416f);
        private static readonly Color StPend = new(1f, .71f, .239f);
        private static readonly Color StLock = new(.639f, .651f, .678f);
        private static readonly Color StMax = new(.961f, .835f, .278f);
        private static readonly Color StEquip = new(.498f, .722f, 1f);
        private static readonly Color StNew = new(1f, .482f, .816f);
        private static readonly Color StDev = new(.561f, .639f, .722f);
        private static readonly Color DangerCol = new(1f, .38f, .32f);

        /// <summary>
        /// Computed once by MakeStar during type initialisation, so an exception there makes the
        /// type's static initialisation fail.
        /// </summary>
        private static readonly Vector2[] StarPts = MakeStar();

        /// <summary>
        /// Eight points alternating between four outer tips at .04 or .96 and four inner corners at
        /// .39 or .61, giving a four-pointed star.
        /// </summary>
        private static readonly Vector2[] SparklePts = {
            new(.50f,.04f), new(.61f,.39f), new(.96f,.50f), new(.61f,.61f),
            new(.50f,.96f), new(.39f,.61f), new(.04f,.50f), new(.39f,.39f) };
        private static readonly Vector2[] TriPts = { new(.05f,.12f), new(.95f,.12f), new(.50f,.92f) };
        private static float _probeTs = 1f;

        /// <summary>
        /// Nine width, height and label triples; CheckScales adds four multipliers from .75 to 2.
        /// </summary>
        private static readonly (int w, int h, string label)[] CheckSizes = {
            (1280, 720, "1280x720"), (1280, 800, "Steam Deck 1280x800"),
            (1366, 768, "1366x768"), (1600, 900, "1600x900"),
            (1920, 1080, "1920x1080"), (2560, 1080, "ultrawide 2560x1080"),
            (2560, 1440, "2560x1440"), (3440, 1440, "ultrawide 3440x1440"),
            (3840, 2160, "3840x2160") };
        private static readonly float[] CheckScales = { .75f, 1f, 1.5f, 2f };
        /// <summary>
        /// Holds 13 tab names across four groups, the same 13 names as TabsDebug, with "Debug" in
        /// the last group.
        /// </summary>
        private static readonly (string label, string[] tabs)[] NavGroups = {
            ("Character", new[]{"Class", "Attributes", "Perks"}),
            ("Loot", new[]{"Gear", "Shop"}),
            ("Run", new[]{"Contracts", "Votes", "Research"}),
            ("Options", new[]{"Settings", "Host", "Account", "Guide", "Debug"}) };
        private static readonly string[] DirectTabs = { "Gear", "Shop", "Votes", "Contracts", "Settings" };
        /// <summary>
        /// Case-sensitive set holding exactly the 12 TabsBase names, leaving out only "Debug".
        /// </summary>
        private static readonly HashSet<string> TemplateTabs = new(){"Class", "Attributes", "Gear", "Perks", "Contracts", "Votes", "Shop", "Account", "Research", "Settings", "Host", "Guide"};

        /// <summary>
        /// Matches each run from '&lt;' to the next '&gt;', e.g. in "&lt;b&gt;Hi&lt;/b&gt;" it
        /// matches "&lt;b&gt;" and "&lt;/b&gt;" but not "Hi".
        /// </summary>
        private static readonly Regex RichTags = new(@"<[^>]+>", RegexOptions.Compiled);

        /// <summary>
        /// Returns at once when tex is null or a destroyed Unity object. Otherwise it draws tex
        /// three times on an s-by-s square centred on a.c: twice in black at 60% alpha, shifted one
        /// pixel down-right and one pixel up-left, then in col on top, giving the icon a thin dark
        /// halo. GUI.color is still col on return.
        /// </summary>
        private static void DrawIconShadowed(Texture2D tex, Color col, float s, ref em a) { if (!tex) return; var r = new Rect(a.c.x - s / 2f, a.c.y - s / 2f, s, s);
            GUI.color = new Color(0, 0, 0, .6f); GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), tex);
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width, r.height), tex);
            GUI.color = col; GUI.DrawTexture(r, tex); }

        /// <summary>
        /// Places a BtnH-high button of the given width at a.sx, a.cy, then advances a.sx by width
        /// plus a 4-pixel gap before Btn runs, so consecutive calls lay buttons left to right. With
        /// a.sx 10 and width 80 the button spans 10 to 90, and the next starts at 94. enabled is
        /// marked optional with a default of true.
        /// </summary>
        private bool RowBtn(string label, float width, [Optional, DefaultParameterValue(true)] bool enabled, ref hr a) { var r = new Rect(a.sx, a.cy, width, BtnH); a.sx += width + 4f; return Btn(r, label, enabled); }

        /// <summary>
        /// Writes one pixel of the square a.px buffer of side a.size, ignoring coordinates outside
        /// 0 to size-1. Rows are flipped: with size 64, x 3, y 0 gives index 63*64+3 = 4035, in the
        /// last row. Channels mix by k = col.a/255: a channel of 200 over 0 at alpha 128 gives 100
        /// after truncation. Result alpha is the larger of old and new, so blending never lowers
        /// it.
        /// </summary>
        private static void BlendPx(int x, int y, Color32 col, ref bm a) { if (x < 0 || y < 0 || x >= a.size || y >= a.size) return;
            var i = (a.size - 1 - y) * a.size + x; var p = a.px[i]; float k = col.a / 255f;
            a.px[i] = new Color32((byte)(col.r * k + p.r * (1f - k)), (byte)(col.g * k + p.g * (1f - k)),
                (byte)(col.b * k + p.b * (1f - k)), (byte)Mathf.Max(p.a, col.a)); }

        /// <summary>
        /// Scales size by _fontMul and rounds, e.g. 14 at 1.2 gives 16.8, so 17. Each call copies
        /// GUI.skin.label into a new GUIStyle with rich text on, overflow clipping and the
        /// requested alignment and wrapping. It sets _font only when that font is assigned, and
        /// uses TextMain as the normal text colour.
        /// </summary>
        private GUIStyle MakeStyle(int size, FontStyle fs, TextAnchor anchor = TextAnchor.UpperLeft, bool wrap = false)
        {
            size = Mathf.RoundToInt(size * _fontMul);
            var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, richText = true, wordWrap = wrap,
                alignment = anchor, clipping = TextClipping.Overflow };
            if (_font) s.font = _font;
            s.normal.textColor = TextMain;
            return s;
        }

        /// <summary>
        /// Sorts by rarity descending, then by slot, then by name, both ordinal ascending. Rarity 3
        /// comes before rarity 1; at equal rarity, slot "core" precedes "plating", and equal slots
        /// fall back to the name. Ordinal order puts uppercase first, so "Zap" sorts before "arc".
        /// </summary>
        internal static int CompareGear(GearItem a, GearItem b)
        { return b.rarity == a.rarity ? (a.slot == b.slot ? string.CompareOrdinal(a.name, b.name) : string.CompareOrdinal(a.slot, b.slot)) : b.rarity.CompareTo(a.rarity); }

        /// <summary>
        /// Measures the height with TextH at width a.w when the line is added and stores it with
        /// the text and style, so the stored height holds only for that width; a different width
        /// needs the line re-added.
        /// </summary>
        private void AddEffectLine(string text, GUIStyle st, ref ev a) { _effectsLines.Add((text, st, TextH(text, st, a.w))); }
    }
}
