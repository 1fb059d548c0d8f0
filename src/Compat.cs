/*
 * Detects other installed BepInEx plugins by matching their normalized ids and names, sets static
 * flags that the rest of the plugin reads, and logs one summary of the compatibility modes in use.
 * While detecting, it also pulls two things from other plugins' config: which upgrade sections
 * have team sharing on, and an extra-health entry whose value is read on each access.
 * ActiveMutator finds a manager type by reflection, looks it up only once, and returns the current
 * mutator's name or "". CheckKeysOnce waits until the game's input manager exists, then reports
 * own key binds that clash with game or plugin binds, using KeyName to give both sides the same
 * key names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoRPG
{
    // Which other mods are there, and what to do about each.
    internal static class Compat
    {
        // upgrade sharing (two forks, handled alike)
        public static bool SharedUpgradesPlus;
        public static bool SharedUpgradesFix;
        /// <summary>
        /// True when either sharing flag is set; Detect's summary reads it to decide whether to log
        /// the sharing line.
        /// </summary>
        public static bool UpgradeSharingMod { get { return SharedUpgradesPlus || SharedUpgradesFix; } }
        // MoreUpgrades sections with "Allow Team Upgrades" / "Sync Host Upgrades" switched on.
        public static readonly List<string> MoreUpgradesTeamShared = new List<string>();
        /// <summary>
        /// Set together with MoreUpgradesTeamShared, which Detect fills from the matched plugin's
        /// config at the moment of the match.
        /// </summary>
        public static bool MoreUpgrades;
        // late join handled by another mod
        public static bool LateJoinMod;
        public static bool CartFix;        // cart mass is theirs
        public static bool CartSpeedSync;
        // MoreReviveHP: its ExtraHealth config entry is read here (0 while the mod is out).
        public static bool MoreReviveHP;
        /// <summary>
        /// Reads the stored entry on every access, so later edits to the other plugin's config show
        /// up here. A missing entry converts to 0 and a value that can't convert falls to the
        /// catch. The result is clamped to 0..200, so 350 gives 200 and -5 gives 0.
        /// </summary>
        public static int MoreReviveExtra
        {
            get
            {
                try { return Mathf.Clamp(Convert.ToInt32(_moreReviveExtra?.BoxedValue), 0, 200); }
                catch { return 0; }
            }
        }
        /// <summary>
        /// Holds the other plugin's config entry itself, not its value; it stays null when no
        /// "ExtraHealth" key is found.
        /// </summary>
        private static ConfigEntryBase _moreReviveExtra;
        public static bool ShowEnemyHealth;// RepoRPG raises its threat labels above its numbers
        public static bool Mutators;       // the active mutator is read by reflection
        public static bool FragileValuables;    // RepoRPG's Fragile Goods modifier is skipped
        public static bool KeybindLib;     // its keys are checked for clashes
        public static bool CustomLevelSizes;
        public static bool InterestingLevels;

        /// <summary>
        /// Makes Detect run only once; repeat calls return at once with the flags from the first
        /// run.
        /// </summary>
        private static bool _done;
        // Mutators' MutatorManager.Instance.CurrentMutator.NamespacedName ("<id>:<name>", ending in
        // ":none" with no mutator) — read by reflection, present or not.
        private static PropertyInfo _mmInstance, _mmCurrent;
        /// <summary>
        /// Marks the reflection lookup as done even when the type wasn't found, so a missing type
        /// costs one search and then ActiveMutator returns "".
        /// </summary>
        private static bool _mmLooked;
        public static void Detect()
        {
            if (_done) return;
            _done = true;
            try
            {
                // The keys are plugin ids, and each value carries the plugin's metadata and loaded
                // instance.
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var info = kv.Value;
                    // Id and display name are joined, lowercased, and have spaces and underscores
                    // removed. For example, id "a.Cart_Fix" with name "Cart Fix" becomes
                    // "a.cartfixcartfix". Every test below is a substring test on this string,
                    // except one.
                    string g = (kv.Key + " " + info?.Metadata?.Name).ToLowerInvariant().Replace(" ", "").Replace("_", "");
                    // The else makes one plugin set at most one sharing flag, with Plus taking
                    // priority; two separate plugins can still set both.
                    if (g.Contains("sharedupgradesplus")) SharedUpgradesPlus = true;
                    else if (g.Contains("sharedupgradesfix")) SharedUpgradesFix = true;
                    // A plain "moreupgrades" match is dropped when "fix" also appears, while the
                    // fully named id always counts.
                    if (g.Contains("sampleauthor.moreupgrades") || (g.Contains("moreupgrades") && !g.Contains("fix")))
                    { MoreUpgrades = true; ReadMoreUpgradesSharing(info?.Instance?.Config); }
                    // The second test compares the whole normalized string exactly, not as a
                    // substring.
                    if (g.Contains("latejoin") || g == "sampledev.late") LateJoinMod = true;
                    if (g.Contains("cartfix")) CartFix = true;
                    if (g.Contains("cartspeedsync")) CartSpeedSync = true;
                    if (g.Contains("morerevivehp"))
                    {
                        MoreReviveHP = true;
                        var cfg = info?.Instance?.Config;
                        // The first "ExtraHealth" key in any section wins.
                        if (cfg != null) foreach (var def in cfg.Keys)
                                if (def.Key == "ExtraHealth") { _moreReviveExtra = cfg[def]; break; }
                    }
                    if (g.Contains("showenemyhealth")) ShowEnemyHealth = true;
                    if (g.Contains("mutators")) Mutators = true;
                    if (g.Contains("fragilevaluables")) FragileValuables = true;
                    if (g.Contains("keybindlib")) KeybindLib = true;
                    if (g.Contains("modulesize") || g.Contains("customlevelsize")) CustomLevelSizes = true;
                    if (g.Contains("interestinglevels")) InterestingLevels = true;
                }
            }
            catch (Exception e) { Plugin.Log.LogInfo("[compat] couldn't read the plugin list: " + e.Message); }
            // The summary is built after the try, so it is still logged, with whatever flags were
            // set, when reading the plugin list threw.
            var lines = new List<string>();
            // With both flags set, the source reads "SharedUpgradesPlus + SharedUpgradesFix".
            if (UpgradeSharingMod)
                lines.Add("upgrade sharing by " + (SharedUpgradesPlus ? "SharedUpgradesPlus" : "") +
                          (SharedUpgradesPlus && SharedUpgradesFix ? " + " : "") + (SharedUpgradesFix ? "SharedUpgradesFix" : "") + " (RepoRPG only logs extra levels)");
            if (MoreUpgradesTeamShared.Count > 0)
                lines.Add("MoreUpgrades team options on for " + string.Join(", ", MoreUpgradesTeamShared));
            if (LateJoinMod) lines.Add("late join by another mod (RepoRPG catches joiners up)");
            if (CartSpeedSync) lines.Add("CartSpeedSync (Teamster boost applied after its sync)");
            if (CartFix) lines.Add("CartFix (cart mass left to it)");
            if (MoreReviveHP) lines.Add($"MoreReviveHP (+{MoreReviveExtra} HP counted in the Medic's revive cap)");
            if (ShowEnemyHealth) lines.Add("ShowEnemyHealth (threat labels raised above its numbers)");
            // Reads Plugin.Cfg, so the plugin's own config must be bound before Detect runs.
            if (Mutators) lines.Add($"Mutators (on mutator levels: {Plugin.Cfg.WithMutators.Value})");
            if (FragileValuables) lines.Add("FragileValuables (RepoRPG's Fragile Goods modifier skipped)");
            if (KeybindLib) lines.Add("KeybindLib (its keys are checked for clashes)");
            if (CustomLevelSizes || InterestingLevels) lines.Add("custom level layouts (spawn points keep the game's own as fallback)");
            Plugin.Log.LogInfo(lines.Count > 0 ? "[compat] modes: " + string.Join("; ", lines) + "." : "[compat] no mods that need a compatibility mode.");
        }
        // MoreUpgrades: which sections have "Allow Team Upgrades" or "Sync Host Upgrades" on
        private static void ReadMoreUpgradesSharing(BepInEx.Configuration.ConfigFile cfg)
        {
            // A plugin with no loaded instance passes null here and adds no sections.
            if (cfg == null) return;
            try
            {
                foreach (var def in cfg.Keys)
                {
                    if (def.Key != "Allow Team Upgrades" && def.Key != "Sync Host Upgrades") continue;
                    // Only boolean entries set to true count; any other value type is skipped.
                    if (!(cfg[def].BoxedValue is bool b) || !b) continue;
                    // A section with both switches on is listed once.
                    if (!MoreUpgradesTeamShared.Contains(def.Section)) MoreUpgradesTeamShared.Add(def.Section);
                }
            }
            catch { }
        }

        // Mutators: the active mutator's display name ("" with none active / not installed)
        public static string ActiveMutator()
        {
            // Checking the flag first skips all reflection when the plugin isn't installed.
            if (!Mutators) return "";
            try
            {
                if (!_mmLooked)
                {
                    _mmLooked = true;
                    var t = AccessTools.TypeByName("Mutators.Managers.MutatorManager");
                    // If the type is missing, both properties stay null and every later call
                    // returns "".
                    _mmInstance = t == null ? null : AccessTools.Property(t, "Instance");
                    _mmCurrent = t == null ? null : AccessTools.Property(t, "CurrentMutator");
                }
                // Instance is static, so it is read with a null target.
                var mgr = _mmInstance?.GetValue(null);
                var cur = mgr == null ? null : _mmCurrent?.GetValue(mgr);
                if (cur == null) return "";
                // Looked up on every call from the current object's runtime type rather than
                // cached.
                var pi = AccessTools.Property(cur.GetType(), "NamespacedName");
                string ns = pi?.GetValue(cur) as string ?? "";
                // An empty name, or one ending in ":none" in any case, means no mutator is active;
                // for example "x:NONE" gives "".
                if (ns == "" || ns.EndsWith(":none", StringComparison.OrdinalIgnoreCase)) return "";
                var nm = AccessTools.Property(cur.GetType(), "Name")?.GetValue(cur) as string;
                // Prefers the short Name and falls back to the namespaced string.
                return nm ?? ns;
            }
            catch { return ""; }
        }
        private static bool _keysChecked;
        // Key clashes: RepoRPG's own keys against the game's bindings and every plugin's
        // KeyCode / KeyboardShortcut config. Read-only — a clash is reported, not changed.
        public static void CheckKeysOnce()
        {
            if (_keysChecked) return;
            object im = InputManagerInstance();
            // Returns without setting _keysChecked, so a later call tries again once the input
            // manager exists.
            if (im == null) return;        // not built yet — will look again
            // Set before the try, so a check that throws is not repeated on every call.
            _keysChecked = true;
            try
            {
                var mine = new[] {
                    ("open the menu", Plugin.Cfg.MenuKey.Value),     ("use your ability", Plugin.Cfg.AbilityKey.Value),
                    ("Herald hum", Plugin.Cfg.HumKey.Value),         ("Quartermaster hand-off", Plugin.Cfg.HandOffKey.Value),
                    ("Mimic swap", Plugin.Cfg.MimicSwapKey.Value),   ("Cartwright cart follow", Plugin.Cfg.CartFollowKey.Value),
                    ("call out (death head)", Plugin.Cfg.CallOutKey.Value),
                    ("highlights card", Plugin.Cfg.HighlightsKey.Value),
                    ("next action-needed notice", Plugin.Cfg.NoticeCycleKey.Value) };
                // The first binder recorded for a key wins, so game bindings (added first) are the
                // ones reported over plugins.
                var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);      // normalized key -> who binds it
                // 1) the game's own gameplay bindings (from InputManager.inputDictionaries)
                foreach (var (name, path) in GameBindings(im))
                {
                    const string kbd = "<Keyboard>/";
                    // Mouse, gamepad and other non-keyboard paths are skipped; "<Keyboard>/space"
                    // becomes the key "space".
                    if (!path.StartsWith(kbd, StringComparison.OrdinalIgnoreCase)) continue;
                    string key = path.Substring(kbd.Length);
                    if (key != "" && !seen.ContainsKey(key)) seen[key] = "the game's '" + name + "'";
                }
                // 2) other plugins' KeyCode / KeyboardShortcut config (RepoRPG itself excluded)
                foreach (var kv in Chainloader.PluginInfos)
                {
                    var cfg = kv.Value?.Instance?.Config;
                    // Skips this plugin's own id so its keys are not compared with themselves.
                    if (cfg == null || kv.Key == "rpgmod.semibotrpg") continue;
                    string who = kv.Value?.Metadata?.Name ?? kv.Key;
                    foreach (var def in cfg.Keys)
                    {
                        var e = cfg[def];
                        string key;
                        // KeyName turns both config kinds into the same key names as the game
                        // paths.
                        if (e.BoxedValue is KeyCode kc) key = KeyName(kc);
                        else if (e.BoxedValue is BepInEx.Configuration.KeyboardShortcut sc)
                        { if (sc.Modifiers != null && sc.Modifiers.GetEnumerator().MoveNext()) continue; key = KeyName(sc.MainKey); }
                        else continue;
                        // KeyCode.None gives "" and is never recorded.
                        if (key != "" && !seen.ContainsKey(key)) seen[key] = who + "'s '" + def.Key + "'";
                    }
                }
                var hits = new List<string>();
                // An own key set to None maps to "", which is never in seen, so an unbound key
                // reports nothing.
                foreach (var (name, k) in mine)
                    if (seen.TryGetValue(KeyName(k), out var who)) hits.Add($"{k} ({name}) is also {who}");
                if (hits.Count == 0) Plugin.Log.LogInfo("[compat] keys: no RepoRPG key clashes with the game or another mod.");
                else Plugin.Log.LogWarning("[compat] keys: " + string.Join("; ", hits) +
                                           ". Change RepoRPG's on the Settings tab (Controls) if they get in the way.");
            }
            catch (Exception e) { Plugin.Log.LogInfo($"[compat] keys: couldn't check ({e.Message})."); }
        }

        private static object InputManagerInstance()
        {
            var t = AccessTools.TypeByName("InputManager");
            // Reads the static "instance" field; the result is null when the type, the field or
            // its value is missing.
            return t == null ? null : AccessTools.Field(t, "instance")?.GetValue(null);
        }
        // every non-composite binding's effective control path, with its action's name
        private static IEnumerable<(string, string)> GameBindings(object im)
        {
            // Scans every instance field, public or not, and treats any dictionary among them as a
            // possible map of actions.
            foreach (var f in im.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                object dictVal;
                // Fields whose read throws are skipped rather than ending the scan.
                try { dictVal = f.GetValue(im); } catch { continue; }
                if (!(dictVal is System.Collections.IDictionary d)) continue;
                foreach (var av in d.Values)
                {
                    if (!(av is InputAction action)) continue;
                    foreach (var b in action.bindings)
                        if (!b.isComposite && !string.IsNullOrEmpty(b.effectivePath)) yield return (action.name, b.effectivePath);
                }
            }
        }
        private static string KeyName(KeyCode k)
        {
            if (k == KeyCode.None) return "";
            // Letters and digits map to Input System key names by offset: KeyCode.C is 'a' + 2,
            // giving "c", and Alpha7 gives "7".
            if (k >= KeyCode.A && k <= KeyCode.Z) return ((char)('a' + (k - KeyCode.A))).ToString();
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
            switch (k)
            {
                // These cases are keys whose Input System names differ from the lowercased enum
                // name, such as Return giving "enter" and LeftControl giving "leftCtrl".
                case KeyCode.Space: return "space";
                case KeyCode.Tab: return "tab";
                case KeyCode.Return: return "enter";
                case KeyCode.Escape: return "escape";
                case KeyCode.LeftShift: return "leftShift";
                case KeyCode.LeftControl: return "leftCtrl";
                case KeyCode.LeftAlt: return "leftAlt";
                // Any other key is just lowercased, so F5 gives "f5"; the dictionary lookup
                // ignores case anyway.
                default: return k.ToString().ToLowerInvariant();
            }
        }
    }
}
