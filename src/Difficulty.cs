using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Difficulty: the Difficulty tier plus the opt-in modifiers (some also switched on by the run's
    /// Heat), applied to damage, elites, bosses and the payout.
    /// </summary>
    static class Difficulty
    {
        static ModConfig C { get { return Plugin.Cfg; } }

        public static DifficultyTier Tier => C.Tier.Value;

        /// <summary>Incoming damage multiplier to a player: the tier, times the Glass Cannon bonus.</summary>
        public static float DamageTakenMult()
        {
            float m = Tier switch { DifficultyTier.Relaxed => 0.75f, DifficultyTier.Hard => 1.2f, DifficultyTier.Brutal => 1.4f, DifficultyTier.Nightmare => 1.6f, _ => 1f };
            if (GlassCannon) m *= 1.3f;
            return m;
        }

        /// <summary>Outgoing damage multiplier from a player: only the Glass Cannon dealer bonus.</summary>
        public static float PlayerDamageMult() => GlassCannon ? 1.3f : 1f;

        /// <summary>Glass Cannon: you and monsters both hit 30% harder.</summary>
        static bool GlassCannon => C.ModGlassCannon.Value || Heat.Has("glass_cannon");

        /// <summary>Added to the elite chance (percentage points).</summary>
        public static float EliteBonus() { switch (Tier) { case DifficultyTier.Relaxed: return -10f; case DifficultyTier.Hard: return 10f; case DifficultyTier.Brutal: return 20f; case DifficultyTier.Nightmare: return 30f; default: return 0f; } }
        /// <summary>Extra multiplier when Elite Swarm is on (applied on top of the level-scaled chance).</summary>
        public static float EliteMult() { return (C.ModEliteSwarm.Value || Heat.Has("elite_swarm") ? 2f : 1f) * Ascension.EliteChanceMult; }

        /// <summary>Brutal and up cap the boss cadence at every second level.</summary>
        public static int BossEvery(int every) { return (int)Tier >= (int)DifficultyTier.Brutal ? Mathf.Min(every, 2) : every; }

        /// <summary>Nightmare bosses carry at least four modifiers.</summary>
        public static int BossMods(int mods) { return (int)Tier >= (int)DifficultyTier.Nightmare ? Mathf.Max(mods, 4) : mods; }

        /// <summary>Nightmare: To save gets twice as expensive, so to save is a real decision.</summary>
        public static int SaveCost => (int)Tier >= (int)DifficultyTier.Nightmare ? 2 : 1;

        public static bool Hardcore => C.ModHardcore.Value;

        /// <summary>No Shop: the shops are closed this run.</summary>
        public static bool NoShop => C.ModNoShop.Value;

        /// <summary>Fragile Goods: off when an installed valuables mod already handles fragile valuables.</summary>
        public static bool FragileGoods => (C.ModFragileGoods.Value || Heat.Has("fragile_goods")) && !Compat.FragileValuables;
        public static bool LoneWolves => C.ModLoneWolves.Value;
        public static bool ThinWallets => C.ModThinWallets.Value || Heat.Has("thin_wallets");
        public static bool IronBodies => C.ModIronBodies.Value || Heat.Has("iron_bodies");
        public static bool ShortFuse => C.ModShortFuse.Value || Heat.Has("short_fuse");
        public static bool Blackout => C.ModBlackout.Value || Heat.Has("blackout");

        /// <summary>The tier's own share of the payout: easy tiers pay less, hard tiers more.</summary>
        static float TierPay => Tier switch { DifficultyTier.Relaxed => 0.8f, DifficultyTier.Hard => 1.3f, DifficultyTier.Brutal => 1.7f, DifficultyTier.Nightmare => 2.2f, _ => 1f };

        /// <summary>
        /// Payout multiplier from the difficulty: the difficulty mods stack their bonus on the
        /// tier's own share (Relaxed -20%, Standard none, Hard +30%, Brutal +70%, Nightmare +120%
        /// before mods).
        /// </summary>
        public static float Payout(bool forScrap = false)
        {
            float m = TierPay;
            if (C.ModHardcore.Value) m += 0.2f;
            if (C.ModGlassCannon.Value) m += 0.15f;
            if (C.ModNoShop.Value) m += 0.2f;
            if (C.ModFragileGoods.Value) m += 0.15f;
            if (C.ModEliteSwarm.Value) m += 0.25f;
            if (C.ModLoneWolves.Value) m += 0.1f;
            if (C.ModThinWallets.Value && !forScrap) m += 0.1f; // ScrapMult halves for Thin Wallets instead
            if (C.ModIronBodies.Value) m += 0.25f;
            if (C.ModShortFuse.Value) m += 0.15f;
            if (C.ModBlackout.Value) m += 0.1f;
            return m;
        }

        /// <summary>
        /// The Scrap multiplier: the payout without the Thin Wallets bonus, halved by Thin Wallets,
        /// times the market's haul multiplier and the ascension's Scrap multiplier.
        /// </summary>
        public static float ScrapMult() => Payout(true) * (ThinWallets ? 0.5f : 1f) * Market.HaulScrapMult * Ascension.ScrapMult;

        /// <summary>Names of the active mods, for the mission card and the HUD badge.</summary>
        public static List<string> ActiveMods()
        {
            var active = new List<string>();
            if (C.ModHardcore.Value) active.Add("Hardcore");
            if (C.ModGlassCannon.Value) active.Add("Glass Cannon");
            if (C.ModNoShop.Value) active.Add("No Shop");
            if (C.ModFragileGoods.Value) active.Add("Fragile Goods");
            if (C.ModEliteSwarm.Value) active.Add("Elite Swarm");
            if (C.ModLoneWolves.Value) active.Add("Lone Wolves");
            if (C.ModThinWallets.Value) active.Add("Thin Wallets");
            if (C.ModIronBodies.Value) active.Add("Iron Bodies");
            if (C.ModShortFuse.Value) active.Add("Short Fuse");
            if (C.ModBlackout.Value) active.Add("Blackout");
            return active;
        }

        /// <summary>HUD badge text: empty on Standard with no mods.</summary>
        public static string Badge()
        {
            var mods = ActiveMods();
            if (Tier == DifficultyTier.Standard && mods.Count == 0) return "";
            return "PAYOUT " + Tier.ToString().ToUpperInvariant() + (mods.Count > 0 ? " +" + mods.Count : "") + "  x" + Payout().ToString("0.##");
        }
    }

    /// <summary>
    /// The five difficulty presets, each a bundle of setting values. Loading a preset writes its
    /// values into a pending-settings set; the current preset reads as "Custom" when any of the
    /// live values differ from the preset's.
    /// </summary>
    static class DifficultyPresets
    {
        public static readonly string[] Names = { "Relaxed", "Easy", "Normal", "Hard", "Brutal" };

        public static readonly string[] Blurbs =
        {
            "Gentle scaling, quick leveling and generous rewards: the max class level comes in about 19 levels.",
            "A softer run: fewer, weaker monsters, quicker leveling (max class level in about 24 levels), a bit more Scrap and better loot.",
            "The intended experience: the max class level comes late in a long run (around level 30).",
            "Busier, tougher levels and slower leveling (about 30% of the max class level by level 8, the max around level 38), tighter caps and economy.",
            "Strict scaling, slow leveling (the max class level around level 47), a tight economy and the tightest caps.",
        };

        public static int Count => Names.Length;

        /// <summary>Setting key ("Section/Key") and its value per column, 0..4 = Relaxed/Easy/Normal/Hard/Brutal.
        /// The Normal column is expected to match each setting's default.</summary>
        public static readonly (string key, string[] values)[] Table =
        {
            ("Leveling/XpMultiplier",      new[] { "1.25", "1.1", "1", "0.9", "0.8" }),
            ("Leveling/XpCurveBase",       new[] { "80", "80", "80", "80", "80" }),
            ("Leveling/XpCurvePerLevel",      new[] { "30", "40", "65", "90", "130" }),
            ("Leveling/XpCurveSquare",      new[] { "0.8", "1", "1.2", "1.4", "1.6" }),
            ("Leveling/MaxXpBonus",      new[] { "100", "90", "75", "65", "50" }),
            ("Leveling/BonusPointEvery",    new[] { "5", "8", "10", "12", "15" }),
            ("RPG/AttributePointsPerLevel", new[] { "3", "2", "2", "2", "2" }),
            ("Perks/PerkEvery",             new[] { "4", "4", "5", "6", "7" }),
            ("Currency/Percent",            new[] { "14", "12", "10", "8", "7" }),
            ("Shop/PriceMultiplier",        new[] { "0.8", "0.9", "1", "1.15", "1.3" }),
            ("Shop/SalvageMultiplier",      new[] { "130", "115", "100", "85", "70" }),
            ("Contracts/RewardMultiplier",          new[] { "1.3", "1.15", "1", "0.85", "0.7" }),
            ("Contracts/RerollScrap",      new[] { "10", "12", "15", "20", "25" }),
            ("Contracts/RerollStep",       new[] { "5", "8", "10", "12", "15" }),
            ("Shop/PerkRerollScrap",      new[] { "20", "25", "30", "35", "40" }),
            ("Perks/RerollStep",          new[] { "10", "12", "15", "20", "25" }),
            ("Valuables/ValueMultiplier",   new[] { "1.2", "1.1", "1", "0.9", "0.8" }),
            ("RPG/GearChanceOnExtraction",  new[] { "45", "40", "35", "28", "22" }),
            ("Loot/RareOdds",               new[] { "130", "115", "100", "85", "70" }),
            ("Loot/UniqueChance",           new[] { "100", "100", "100", "75", "50" }),
            ("Bosses/BossUniqueChance",                new[] { "40", "30", "25", "20", "15" }),
            ("Bosses/CursedDropChance",          new[] { "3", "4", "8", "12", "16" }),
            ("Market/Volatility",          new[] { "0.5", "0.75", "1", "1.25", "1.5" }),
            ("Research/DataMultiplier",          new[] { "0.5", "0.75", "1", "1.35", "1.75" }),
            ("Bosses/BossLegendaryChance",            new[] { "100", "100", "100", "70", "40" }),
            ("Loot/ModuleDropChance",       new[] { "20", "18", "15", "12", "10" }),
            ("Loot/SetPieceChance",         new[] { "20", "18", "15", "12", "10" }),
            ("Difficulty/MonsterCount",     new[] { "80", "90", "100", "115", "130" }),
            ("Difficulty/MonsterHealth",    new[] { "80", "90", "100", "120", "140" }),
            ("Difficulty/MonsterDamage",    new[] { "75", "90", "100", "120", "140" }),
            ("RPG/EliteBaseChance",         new[] { "8", "12", "15", "18", "22" }),
            ("RPG/EliteChancePerLevel",     new[] { "1.5", "2", "2.5", "3", "3.5" }),
            ("RPG/EliteMaxChance",          new[] { "35", "45", "50", "60", "70" }),
            ("Bosses/BossEvery",            new[] { "3", "3", "3", "3", "3" }),
            ("Bosses/FirstBossLevel",       new[] { "4", "3", "3", "3", "3" }),
            ("Bosses/BossModifiers",        new[] { "2", "2", "3", "4", "5" }),
            ("Threat/Speed",               new[] { "0.4", "0.5", "0.6", "0.75", "0.95" }),
            ("Threat/MaxRating",           new[] { "6", "8", "10", "12", "15" }),
            ("Threat/GraceLevels",            new[] { "4", "3", "2", "1", "0" }),
            ("Scaling/Strength",           new[] { "70", "85", "100", "115", "130" }),
            ("Milestones/BossModifiers",     new[] { "1", "1", "2", "2", "3" }),
            ("Milestones/BossHealth",        new[] { "1.3", "1.4", "1.5", "1.75", "2" }),
            ("Milestones/BossHealthPerChapter", new[] { "0.15", "0.2", "0.25", "0.3", "0.35" }),
            ("Milestones/ScrapPayout",       new[] { "200", "175", "150", "130", "110" }),
            ("Milestones/ChapterThreat",     new[] { "0.5", "0.75", "1", "1.25", "1.5" }),
            ("Milestones/ChapterRewards",    new[] { "8", "9", "10", "10", "10" }),
            ("Streaks/Cap",             new[] { "10", "9", "8", "8", "8" }),
            ("Streaks/DeathPenalty",         new[] { "0", "1", "1", "2", "3" }),
            ("Streaks/FailMode",             new[] { "Halve", "Reset", "Reset", "Reset", "Reset" }),
            ("Boons/BossVoteChance",           new[] { "35", "30", "25", "20", "15" }),
            ("LateJoin/CatchUpShare",        new[] { "90", "85", "80", "75", "70" }),
            ("LateJoin/StartScrapPerLevel",  new[] { "25", "22", "20", "18", "15" }),
            ("LateJoin/BehindXpBonus",       new[] { "40", "30", "25", "20", "15" }),
            ("Unlocks/ModifierChance",        new[] { "25", "30", "35", "40", "45" }),
            ("Classes/SwitchShare",     new[] { "80", "75", "70", "60", "50" }),
            ("Rules/MaxTotalDamageReduction",   new[] { "90", "88", "85", "75", "65" }),
            ("Rules/MaxDamageReduction",  new[] { "75", "72", "70", "60", "50" }),
            ("Rules/MaxActiveDamageReduction",  new[] { "85", "82", "80", "70", "60" }),
            ("Rules/MaxSpeedBonus",             new[] { "120", "110", "100", "80", "60" }),
            ("Rules/MaxStaminaDrainReduction",  new[] { "70", "65", "60", "50", "40" }),
            ("Rules/MinSprintDrain",            new[] { "30", "35", "40", "50", "60" }),
            ("Rules/MaxStaminaRegenBonus",      new[] { "25", "22", "20", "15", "10" }),
            ("Healing/MaxHealthRegen",         new[] { "0.8", "0.7", "0.6", "0.45", "0.3" }),
            ("Rules/MaxCooldownReduction",      new[] { "65", "62", "60", "50", "40" }),
            ("Rules/MaxDodgeChance",            new[] { "55", "52", "50", "40", "30" }),
        };

        public static int SettingCount => Table.Length;

        /// <summary>
        /// Fills the pending-settings dictionary with this preset's values, or removes a pending
        /// value the preset's value already matches; the preset setting itself goes along.
        /// Returns how many changed.
        /// </summary>
        public static int LoadInto(int preset, System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigEntryBase, object> pending)
        {
            preset = UnityEngine.Mathf.Clamp(preset, 0, Count - 1);
            var changed = 0;
            foreach (var (e, values) in Parsed())
            {
                var want = values[preset];
                if (want == null) continue;
                if (Equals(want, Effective(e))) pending.Remove(e);
                else { pending[e] = want; changed++; }
            }
            var pe = Plugin.Cfg.Preset;
            var v = (object)(DifficultyPreset)preset;
            if (Equals(v, Effective(pe))) pending.Remove(pe); else pending[pe] = v;
            Plugin.Log.LogInfo("[difficulty] " + Names[preset] + " loaded: " + changed + " setting(s) change (pending until Apply).");
            return changed;
        }

        internal static object Effective(BepInEx.Configuration.ConfigEntryBase e)
            => HostSettings.IsScheduled(e, out var s) ? s : e.BoxedValue;

        static Dictionary<string, BepInEx.Configuration.ConfigEntryBase> _byKey;
        static List<(BepInEx.Configuration.ConfigEntryBase e, object[] values)> _parsed;

        /// <summary>The config entry for a "Section/Key" table key, or null when there is none.</summary>
        static BepInEx.Configuration.ConfigEntryBase Entry(string key)
        {
            if (_byKey == null)
            {
                _byKey = new Dictionary<string, BepInEx.Configuration.ConfigEntryBase>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var kv in Plugin.Instance.Config)
                    _byKey[kv.Key.Section + "/" + kv.Key.Key] = kv.Value;
            }
            return _byKey.TryGetValue(key, out var e) ? e : null;
        }

        /// <summary>
        /// The Table resolved to live entries and parsed values, once (a table key that isn't a
        /// setting is skipped; Validate reports it).
        /// </summary>
        static List<(BepInEx.Configuration.ConfigEntryBase, object[])> Parsed()
        {
            if (_parsed != null) return _parsed;
            var parsed = new List<(BepInEx.Configuration.ConfigEntryBase, object[])>();
            foreach (var (key, values) in Table)
            {
                var e = Entry(key);
                if (e == null) continue;
                var parsedValues = new object[Count];
                for (var i = 0; i < Count && i < values.Length; i++) parsedValues[i] = HostSettings.Parse(e, values[i]);
                parsed.Add((e, parsedValues));
            }
            _parsed = parsed;
            return _parsed;
        }

        /// <summary>
        /// Checks each table key and every preset value against the settings: catalogue keys can drift
        /// (a renamed or removed setting or option) without a compile error, and the writes would go nowhere.
        /// </summary>
        public static void Validate()
        {
            var bad = 0;
            foreach (var (key, values) in Table)
            {
                var e = Entry(key);
                if (e == null) { Plugin.Log.LogWarning("[difficulty] preset table: no setting " + key + "."); bad++; continue; }
                if (!SettingsSync.IsSynced(e.Definition)) Plugin.Log.LogWarning("[difficulty] preset table: " + key + " isn't a host setting (not synced).");
                for (var i = 0; i < Count; i++)
                {
                    if (i >= values.Length || HostSettings.Parse(e, values[i]) == null)
                        { Plugin.Log.LogWarning("[difficulty] preset table: " + Names[i] + " " + key + " = '" + (i < values.Length ? values[i] : "") + "' isn't allowed."); bad++; }
                }
                var nv = values.Length > 2 ? HostSettings.Parse(e, values[2]) : null;
                if (nv != null && !Equals(nv, e.DefaultValue))
                    Plugin.Log.LogWarning("[difficulty] preset table: Normal " + key + " = " + values[2] + ", but its default is " + HostSettings.TomlOf(e, e.DefaultValue) + ".");
            }
            if (bad == 0) Plugin.Log.LogInfo("[difficulty] " + Names.Length + " presets, " + Table.Length + " settings each.");
        }

        /// <summary>The current base preset from the settings, and whether the values are modded off it
        /// (rescans when something changed, or at most every two seconds otherwise).</summary>
        public static int Base { get { Refresh(); return _base; } }
        public static bool Custom { get { Refresh(); return _custom; } }
        /// <summary>The current preset's name, "Custom (based on X)" when modded off it.</summary>
        public static string Label { get { Refresh(); return _label; } }
        /// <summary>Short banner text: "Difficulty: Normal" or "Difficulty: Custom (based on Normal)".</summary>
        public static string BannerText { get { Refresh(); return _banner; } }

        static int _seenVersion = -1, _seenSync = -1, _seenScheduled = -1;
        static string _label = "Normal", _banner = "Difficulty: Normal";
        static float _checkedAt = -9f;
        static string[] _customLabels, _banners, _customBanners;
        static int _base;
        static bool _custom;

        /// <summary>
        /// The difficulty preset held in the pending values (-1 if none).
        /// </summary>
        public static int PendingPreset(Dictionary<BepInEx.Configuration.ConfigEntryBase, object> pending)
        {
            return pending.TryGetValue(Plugin.Cfg.Preset, out var v) && v is DifficultyPreset d ? (int)d : -1;
        }

        static void Refresh()
        {
            Hook();
            // Rescan when a setting changed, a new settings snapshot arrived, the scheduled count
            // changed, or after two seconds regardless.
            var now = UnityEngine.Time.unscaledTime;
            int scheduled = HostSettings.Scheduled;
            if (_seenVersion == _cfgVersion && _seenSync == SettingsSync.Version && _seenScheduled == scheduled && now - _checkedAt < 2f) return;
            _checkedAt = now; _seenVersion = _cfgVersion; _seenSync = SettingsSync.Version; _seenScheduled = scheduled;
            // Names are stable: cache the labels so a screen that asks for them every frame doesn't allocate
            if (_customLabels == null)
            {
                _customLabels = new string[Count];
                _banners = new string[Count];
                _customBanners = new string[Count];
                for (var i = 0; i < Count; i++)
                {
                    _customLabels[i] = "Custom (based on " + Names[i] + ")";
                    _banners[i] = "Difficulty: " + Names[i];
                    _customBanners[i] = "Difficulty: " + _customLabels[i];
                }
            }
            var baseIdx = UnityEngine.Mathf.Clamp((int)Plugin.Cfg.Preset.Value, 0, Count - 1);
            // A scheduled preset value counts over the live one
            if (HostSettings.IsScheduled(Plugin.Cfg.Preset, out var s) && s is DifficultyPreset sp)
                baseIdx = (int)sp;
            var modded = false;
            foreach (var (e, parsedValues) in Parsed())
            {
                var v = parsedValues[baseIdx];
                if (v != null && !Equals(v, Effective(e))) { modded = true; break; }
            }
            _base = baseIdx;
            _custom = modded;
            _label = modded ? _customLabels[baseIdx] : Names[baseIdx];
            _banner = modded ? _customBanners[baseIdx] : _banners[baseIdx];
        }

        static int _cfgVersion;
        static bool _hooked;
        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            try { Plugin.Instance.Config.SettingChanged += (sender, args) => { _cfgVersion++; }; } catch { }
        }
    }
}
