/*
 * Registers the Hook's four behaviour settings under Classes, each with its allowed range. It also
 * turns the comma-separated block list into a cached array of lowercase name fragments. Bind must
 * run before the entries are read; until then, Blocked treats the list as empty.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RepoRPG
{
    /// <summary>Behaviour settings for the Hook, under [Classes] in the config.</summary>
    internal static class HookCfg
    {
        public static ConfigEntry<float> ClingSeconds = null;
        public static ConfigEntry<float> ClingStamina = null;
        public static ConfigEntry<int> MaxChain = null;
        public static ConfigEntry<string> BlockList = null;

        public static void Bind(ConfigFile c)
        {
            ClingSeconds = c.Bind("Classes", "HookClingSeconds", 2f, new ConfigDescription(
                "Grappler: seconds you cling to a wall or hang from a ceiling after hooking it (talents add a little; a Mimic's copy gets half).",
                new AcceptableValueRange<float>(0.5f, 6f)));
            ClingStamina = c.Bind("Classes", "HookClingStaminaPerSec", 4f, new ConfigDescription(
                "Grappler: stamina drained per second while clinging or hanging (0 = none). At zero stamina you let go.",
                new AcceptableValueRange<float>(0f, 20f)));
            MaxChain = c.Bind("Classes", "HookMaxChain", 3, new ConfigDescription(
                "Grappler: hooks in a row before you must touch the ground again (each one still needs a charge or the cooldown; a Mimic's copy: 1).",
                new AcceptableValueRange<int>(1, 6)));
            BlockList = c.Bind("Classes", "HookBlockList", "",
                "Grappler: parts of object names the Hook can't attach to, comma-separated (e.g. \"railing, fence\"). Empty = none.");
        }

        /// <summary>
        /// Starts as a one-character control string rather than empty, so an empty list on the
        /// first read still differs from it and gets parsed.
        /// </summary>
        private static string _parsedFrom = "\u0000";
        private static string[] _parsed = Array.Empty<string>();

        public static string[] Blocked
        {
            get
            {
                string raw = BlockList?.Value ?? "";
                // The cache is rebuilt only when the raw text changes, so repeated reads cost a
                // single string comparison.
                if (raw == _parsedFrom) return _parsed;
                _parsedFrom = raw;
                string[] parts = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                var keep = new List<string>();
                foreach (string p in parts)
                {
                    // Each piece is trimmed and lowercased, and pieces shorter than two characters
                    // are dropped: " Railing; a ,fence" gives ["railing", "fence"].
                    string s = p.Trim().ToLowerInvariant();
                    if (s.Length >= 2) keep.Add(s);
                }
                _parsed = keep.ToArray();
                return _parsed;
            }
        }
    }
}
