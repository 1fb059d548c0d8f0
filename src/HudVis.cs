/*
 * Decides whether HUD elements show, using a four-way visibility setting and whether the player is
 * in a level. HUD presets are plain values written into a fixed list of config entries. Apply
 * writes a preset's values and Current recognises which preset the present values match. Both rely
 * on PresetValue, where null means the preset leaves that setting alone. CardSig packs a few
 * toggles into an int so that any change shows up as a different value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RepoRPG
{
    // Where + which elements are visible. Every configurable HUD element follows the same rule (never, always,
    // levels only, or truck and shop).
    internal static class HudVis
    {
        /// <summary>
        /// Never and Always ignore location. LevelsOnly shows inside a level, and any other value,
        /// that is TruckAndShop, shows whenever the player is not in a level.
        /// </summary>
        public static bool On(HudShow s) { return s == HudShow.Never ? false : s == HudShow.Always ? true : s == HudShow.LevelsOnly ? Game.InLevel() : !Game.InLevel(); }
        public static bool Card { get { return On(Plugin.Cfg.HudCardShow.Value); } }
        public static bool ClassLines { get { return On(Plugin.Cfg.HudClassLines.Value); } }
        public static bool Contracts { get { return On(Plugin.Cfg.HudContracts.Value); } }

        /// <summary>
        /// Bits 0 to 6 follow the seven toggles in array order, and bit 10 holds ClassLines
        /// visibility. Example: with only HudIdentity and HudXpBar on and ClassLines visible, the
        /// result is 1 + 4 + 1024 = 1029. Because ClassLines depends on location, entering or
        /// leaving a level can change the value too.
        /// </summary>
        public static int CardSig() // the menus' card preview follows toggles made while a menu is open
        {
            var c = Plugin.Cfg; int s = 0, bit = 1;
            foreach (var e in new ConfigEntry<bool>[] { c.HudIdentity, c.HudScrap, c.HudXpBar, c.HudAbility, c.HudAbilityName, c.AbilityRingSeconds, c.HudExtraKeys })
            { if (e.Value) s |= bit; bit <<= 1; }
            s |= (ClassLines ? 1 : 0) << 10;
            return s;
        }

        // Preset BUTTONS write the individual settings; the presets are not a live mode, so tweaking anything
        // afterwards simply reads as a custom setup.
        static ConfigEntryBase[] _all;
        /// <summary>
        /// Built once, on first read, from Plugin.Cfg, so the config must already be bound. Apply,
        /// Current and ResetAll ignore any entry that is missing from this list.
        /// </summary>
        public static ConfigEntryBase[] All { get {
            if (_all != null) return _all;
            var c = Plugin.Cfg;
            _all = new ConfigEntryBase[] { c.HudCardShow, c.HudIdentity, c.HudScrap, c.HudXpBar, c.HudAbility, c.HudAbilityName,
                c.AbilityRingSeconds, c.HudExtraKeys, c.HudClassLines, c.RunLineMode, c.HudChipChapter, c.HudChipStreak,
                c.ShowBoons, c.HudChipHeat, c.HudChipAscension, c.HudChipCrew, c.HudChipPayout, c.HudChipMapMod,
                c.HudChipRoute, c.HudChipPoints, c.SynergyHud, c.HudChipCatchUp, c.PopupsEnabled, c.PopupXp,
                c.PopupLevel, c.PopupLoot, c.PopupContracts, c.PopupPerks, c.PopupCurrency, c.PopupOther, c.PopupResearch,
                c.HealFeedback, c.HudAlerts, c.Nameplates, c.TriageBars, c.TriageList, c.HudScanMarkers, c.HudScanOutlines,
                c.HudElementIcons, c.HudThreatLabels, c.LobbyRoster, c.ShowMenuHint, c.MenuHintInLevels, c.HudHighlights,
                c.HudContracts, c.RunSummaryCard, c.BossMarker, c.HudEliteLines, c.HudBeams };
            return _all; } }

        // null = the preset keeps your value for this setting
        static object PresetValue(HudPreset p, ConfigEntryBase e)
        {
            // In Minimal, the MenuHintInLevels check must come before the bool rule, or that hint
            // would be switched on like every other bool. Every other bool becomes true and every
            // HudShow setting becomes Always.
            var c = Plugin.Cfg;
            if (p == HudPreset.Minimal)
            {
                if (e == (ConfigEntryBase)c.MenuHintInLevels) return false;
                if (e.SettingType == typeof(bool)) return true;
                if (e.SettingType == typeof(HudShow)) return HudShow.Always;
                if (e == (ConfigEntryBase)c.RunLineMode) return RunLineShow.Always;
                if (e == (ConfigEntryBase)c.HealFeedback) return HealFeedbackLevel.Standard;
                return null;
            }
            // Full and Clean share one table. Entries that return `full` are on for Full and off
            // for Clean; the rest are the same in both. Returned enums must be of the setting's
            // own type, because Apply and Current compare boxed values with Equals, and a value of
            // another type never matches.
            bool full = p != HudPreset.Clean;
            if (e == (ConfigEntryBase)c.HudCardShow) return HudShow.Always;
            if (e == (ConfigEntryBase)c.HudIdentity) return full;
            if (e == (ConfigEntryBase)c.HudAbility || e == (ConfigEntryBase)c.AbilityRingSeconds || e == (ConfigEntryBase)c.HudAlerts) return true;
            if (e == (ConfigEntryBase)c.HudAbilityName || e == (ConfigEntryBase)c.HudExtraKeys) return full;
            if (e == (ConfigEntryBase)c.HudScrap || e == (ConfigEntryBase)c.HudXpBar) return false;
            if (e == (ConfigEntryBase)c.HudClassLines) return HudShow.Never;
            if (e == (ConfigEntryBase)c.RunLineMode) return RunLineShow.Never;
            if (e == (ConfigEntryBase)c.HudChipPoints) return full;
            if (e == (ConfigEntryBase)c.HudChipChapter || e == (ConfigEntryBase)c.HudChipStreak || e == (ConfigEntryBase)c.ShowBoons || e == (ConfigEntryBase)c.HudChipHeat
                || e == (ConfigEntryBase)c.HudChipAscension || e == (ConfigEntryBase)c.HudChipCrew || e == (ConfigEntryBase)c.HudChipPayout
                || e == (ConfigEntryBase)c.HudChipMapMod || e == (ConfigEntryBase)c.HudChipRoute || e == (ConfigEntryBase)c.SynergyHud || e == (ConfigEntryBase)c.HudChipCatchUp) return false;
            if (e == (ConfigEntryBase)c.PopupsEnabled) return full;
            if (e == (ConfigEntryBase)c.PopupLevel || e == (ConfigEntryBase)c.PopupLoot || e == (ConfigEntryBase)c.PopupContracts || e == (ConfigEntryBase)c.PopupPerks) return true;
            if (e == (ConfigEntryBase)c.PopupXp || e == (ConfigEntryBase)c.PopupCurrency || e == (ConfigEntryBase)c.PopupOther || e == (ConfigEntryBase)c.PopupResearch) return false;
            if (e == (ConfigEntryBase)c.HealFeedback) return full ? HealFeedbackLevel.Full : HealFeedbackLevel.Standard;
            if (e == (ConfigEntryBase)c.TriageBars || e == (ConfigEntryBase)c.TriageList || e == (ConfigEntryBase)c.HudScanMarkers || e == (ConfigEntryBase)c.HudThreatLabels || e == (ConfigEntryBase)c.BossMarker) return true;
            // Full shows contracts in levels; Clean shows them only in the truck and shop.
            if (e == (ConfigEntryBase)c.HudContracts) return full ? HudShow.LevelsOnly : HudShow.TruckAndShop;
            if (e == (ConfigEntryBase)c.Nameplates || e == (ConfigEntryBase)c.HudElementIcons || e == (ConfigEntryBase)c.HudEliteLines) return full;
            if (e == (ConfigEntryBase)c.HudScanOutlines || e == (ConfigEntryBase)c.HudBeams) return full;
            if (e == (ConfigEntryBase)c.LobbyRoster) return true;
            if (e == (ConfigEntryBase)c.ShowMenuHint) return full;
            if (e == (ConfigEntryBase)c.MenuHintInLevels || e == (ConfigEntryBase)c.HudHighlights || e == (ConfigEntryBase)c.RunSummaryCard) return false;
            // Settings not listed here are left untouched by Full and Clean.
            return null;
        }

        /// <summary>
        /// Custom leaves everything as it is. Only entries whose value differs are written, and all
        /// writes happen inside one SettingsSync.SaveLocalChange call.
        /// </summary>
        public static void Apply(HudPreset p)
        {
            if (p == HudPreset.Custom) return;
            SettingsSync.SaveLocalChange(() =>
            {
                foreach (var e in All)
                {
                    var v = PresetValue(p, e);
                    if (v != null && !Equals(e.BoxedValue, v)) e.BoxedValue = v;
                }
            });
        }

        /// <summary>
        /// Presets are tried in the order Full, Minimal, Clean, and the first whose non-null values
        /// all match wins. One setting off a preset's value makes the result Custom. Full sets
        /// HudScrap off while Minimal sets it on, so no state can match both.
        /// </summary>
        public static HudPreset Current()
        {
            foreach (var p in new[] { HudPreset.Full, HudPreset.Minimal, HudPreset.Clean })
            {
                bool match = true;
                foreach (var e in All)
                {
                    var v = PresetValue(p, e);
                    if (v != null && !Equals(e.BoxedValue, v)) { match = false; break; }
                }
                if (match) return p;
            }
            return HudPreset.Custom;
        }

        /// <summary>
        /// Writes each entry's default value directly. Afterwards Current reports whichever preset
        /// the defaults match, or Custom.
        /// </summary>
        public static void ResetAll()
        {
            foreach (var e in All) e.BoxedValue = e.DefaultValue;
        }

        /// <summary>
        /// Any value not matched above falls through to "Never".
        /// </summary>
        public static string Name(HudShow s) => s == HudShow.Always ? "Always" : s == HudShow.TruckAndShop ? "Truck & shop" : s == HudShow.LevelsOnly ? "Levels only" : "Never";
    }
}
