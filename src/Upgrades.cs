/*
 * Tracks upgrade-pack uses on the host. Before a pack is used it records the user and a copy of
 * that player's `playerUpgrade*` levels. After the use it compares fresh levels with that copy to
 * find which upgrade rose, and broadcasts the use through Net once per pack view id. If nothing
 * has changed yet, a coroutine looks again after 0.5 and 1.5 seconds, and can fall back to a key
 * guessed from the pack's names. A second coroutine compares every player's levels 2.5 seconds
 * later against the count of recent uses and, if the config allows, caps any larger rise. PaidOut,
 * Rechecking, DupChecking, Uses and the stamina baseline are static state shared by all these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

// =====================================================================================================
//  Upgrades — the upgrade packs players use. StatsManager can't be patched or synced, so we snapshot its
//  `playerUpgrade*` per-player tables just before each use, see which one the pack bumped, and broadcast
//  the use then.
// =====================================================================================================
static class Upgrades
{
    // Name fragments of a pack mapped to its upgrade key, checked in order.
    private static readonly (string, string)[] Aliases =
    {
        ("DeathHeadBattery", "DeathHeadBattery"), ("MapPlayerCount", "MapPlayerCount"),
        ("TumbleLaunch", "Launch"), ("TumbleWings", "TumbleWings"), ("TumbleClimb", "TumbleClimb"),
        ("GrabStrength", "Strength"), ("SprintSpeed", "Speed"), ("CrouchRest", "CrouchRest"),
        ("GrabThrow", "Throw"), ("GrabRange", "Range"), ("ExtraJump", "ExtraJump"),
        ("Stamina", "Stamina"), ("Energy", "Stamina"),
        ("Health", "Health"), ("Strength", "Strength"), ("Throw", "Throw"),
        ("Range", "Range"), ("Speed", "Speed"), ("Launch", "Launch"),
    };

    // ItemUpgrade packs already paid out.
    static readonly HashSet<int> PaidOut = new HashSet<int>();
    /// <summary>
    /// View ids of packs with a Recheck coroutine running, so a second AfterUse for the same pack
    /// starts no second one.
    /// </summary>
    static readonly HashSet<int> Rechecking = new HashSet<int>();

    /// <summary>
    /// Cached on the first call, even when empty, so the reflection scan and the warning run only
    /// once.
    /// </summary>
    static List<FieldInfo> _dicts;
    static List<FieldInfo> Dicts()
    {
        if (_dicts != null) return _dicts;
        _dicts = new List<FieldInfo>();
        // Takes instance fields of StatsManager whose name starts with `playerUpgrade` and whose
        // type fits Dictionary<string, int>.
        foreach (var f in typeof(StatsManager).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (f.Name.StartsWith("playerUpgrade", StringComparison.Ordinal) &&
                typeof(Dictionary<string, int>).IsAssignableFrom(f.FieldType))
                _dicts.Add(f);
        if (_dicts.Count == 0) Game.WarnOnce("No playerUpgrade* stats found; shop upgrade bonuses are off.");
        return _dicts;
    }

    /// <summary>
    /// Returns one player's levels keyed by the field name minus the prefix, so
    /// `playerUpgradeHealth` gives "Health". A table without this player adds no key. A field that
    /// throws on read is skipped. With no StatsManager or an empty id the result is empty.
    /// </summary>
    public static Dictionary<string, int> Snapshot(string steamId)
    {
        var d = new Dictionary<string, int>();
        StatsManager sm = StatsManager.instance;
        if (sm == null || string.IsNullOrEmpty(steamId)) return d;
        foreach (var f in Dicts())
        {
            try
            {
                var t = f.GetValue(sm) as Dictionary<string, int>;
                if (t != null && t.TryGetValue(steamId, out int v)) d[f.Name.Substring("playerUpgrade".Length)] = v;
            }
            catch { }
        }
        return d;
    }

    /// <summary>
    /// Returns the first key, in `after`'s enumeration order, whose level is above its `before`
    /// value; a key missing from `before` counts as 0. For example, before {Health:2} and after
    /// {Health:3} gives "Health". It returns "" when nothing rose.
    /// </summary>
    public static string Changed(Dictionary<string, int> before, Dictionary<string, int> after)
    {
        foreach (var kv in after)
        {
            before.TryGetValue(kv.Key, out int o);
            if (kv.Value > o) return kv.Key; // levels only ever go up
        }
        return "";
    }

    /// <summary>
    /// Weighted pick that is deterministic per pack and level, since the seed comes from the view
    /// id and RunInfo.LevelIndex. Negative weights count as zero. With weights [60,30,10] and roll
    /// 75: 75-60=15 stays above 0, 15-30=-15 ends at index 1. If every weight is zero, the roll is
    /// 0 and index 0 wins.
    /// </summary>
    public static int Rarity(int viewId)
    {
        RarityDef[] rs = Plugin.Rpg.rarities;
        System.Random rng = RunInfo.RngFor(viewId * 6151 + RunInfo.LevelIndex * 7907 + 3);
        double total = 0;
        foreach (var x in rs) total += Math.Max(0f, x.weight);
        double roll = rng.NextDouble() * total;
        for (int i = 0; i < rs.Length; i++)
        {
            roll -= Math.Max(0f, rs[i].weight);
            if (roll <= 0) return i;
        }
        return 0;
    }

    /// <summary>
    /// Rarity 0 gives 1x, 2 gives 2x and 4 gives 3x.
    /// </summary>
    public static float XpMultiplier(int rarity) { return 1f + 0.5f * rarity; }

    // Guess a pack's upgrade key from its object name and the type names of its components.
    public static string GuessKey(Component item)
    {
        // Builds the object name plus each component's type name, joined by '|' with spaces
        // removed, then returns the first alias fragment found case-insensitively. For example,
        // "Upgrade Energy" becomes "UpgradeEnergy", which matches "Energy" and gives "Stamina".
        var desc = new System.Text.StringBuilder(item.gameObject.name);
        foreach (var c in item.GetComponents<Component>())
            if (c != null) desc.Append('|').Append(c.GetType().Name);
        string s = desc.ToString().Replace(" ", "");
        foreach (var (needle, key) in Aliases)
            if (s.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return key;
        return "";
    }

    // Display name of an upgrade defined in the config, or the key itself.
    public static string Name(string key) { var u = Plugin.Rpg.Upgrade(key); return u != null ? u.name : key; }

    // Status-panel description of what a pack grants: how much XP it is worth, its stat effects if it
    // has any, and a note on the higher-rarity extras.
    public static System.Collections.Generic.List<string> DescribeReward(string key, int rarity, ClassDef cls)
    {
        var parts = new System.Collections.Generic.List<string>();
        bool affine = cls != null && cls.HasAffinity(key);
        // With UpgradeXp 100 and rarity 2 this gives 200, and affinity doubles it to 400. The
        // global bonus below is then applied and the result rounded a second time.
        int xp = Mathf.RoundToInt(Plugin.Cfg.UpgradeXp.Value * XpMultiplier(rarity) * (affine ? 2f : 1f));
        float bonus = (RpgRuntime.Instance != null ? RpgRuntime.Instance.XpBonusMult(null) : 1f) * Plugin.Cfg.XpMultiplier.Value;
        xp = Mathf.RoundToInt(xp * bonus);
        parts.Add("+" + xp + " XP" + (affine ? " (x2 " + cls.name + " affinity)" : ""));
        var def = Plugin.Rpg.Upgrade(key);
        if (def != null)
        {
            var bits = new System.Collections.Generic.List<string>();
            foreach (var e in def.effects)
                if (e.StatIndex >= 0) bits.Add(StatInfo.Describe((Stat)e.StatIndex, e.value * (affine ? 2 : 1)));
            if (bits.Count > 0) parts.Add(string.Join(", ", bits));
        }
        // These thresholds add up, so rarity 4 lists all three extras.
        if (rarity >= 2) parts.Add("+1 attribute point");
        if (rarity >= 3) parts.Add("+ Rare-or-better gear");
        if (rarity >= 4) parts.Add("+ a perk pick");
        return parts;
    }

    /// <summary>Host: forget the packs paid out and the pending rechecks.</summary>
    public static void ClearPaid() { PaidOut.Clear(); Rechecking.Clear(); }

    /// <summary>
    /// Host only; null means "don't track this use". It skips packs flagged as non-player upgrades
    /// (a missing flag field does not skip), packs already paid, and packs whose toggle has no
    /// player Photon id or whose avatar can't be resolved.
    /// </summary>
    public static UseState BeforeUse(ItemUpgrade item)
    {
        if (!Game.IsMaster()) return null;
        object dv = IsPlayerField?.GetValue(item);
        if (dv is bool && !(bool)dv) return null;       // not a player upgrade
        int viewId = Elites.ViewId(item);
        if (PaidOut.Contains(viewId)) return null;
        ItemToggle tog = item.GetComponent<ItemToggle>();
        // The type pattern also rejects a null result when the field is missing.
        if (tog == null || TogglePlayerField?.GetValue(tog) is not int toggleId) return null;
        PlayerAvatar who = null;
        try { who = SemiFunc.PlayerAvatarGetFromPhotonID(toggleId); } catch { }
        if (who == null) return null;
        string steamId = Game.SteamId(who);
        return new UseState
        {
            SteamId = steamId,
            Actor = Game.ActorNumber(who),
            ViewId = viewId,
            GuessedKey = GuessKey(item),
            Before = Snapshot(steamId),
            AllBefore = AllLevels(),
            At = UnityEngine.Time.time,
        };
    }

    /// <summary>
    /// The time and the per-level counter are recorded before the payment check, so DupCheck and
    /// LogLevelStart count every tracked use. DupCheck starts once per view id while one is still
    /// pending.
    /// </summary>
    public static void AfterUse(ItemUpgrade item, UseState st)
    {
        if (st == null || !Game.IsMaster() || PaidOut.Contains(st.ViewId)) return;
        Uses.Add(st.At);
        _usesSinceLevel++;
        if (DupChecking.Add(st.ViewId)) RpgRuntime.Instance?.StartCoroutine(DupCheck(st));
        string key = Changed(st.Before, Snapshot(st.SteamId));
        if (key != "") { Pay(st, key); return; }

        // Not in its `playerUpgrade*` table yet, so check again a moment later before deciding this one
        // did nothing; if it still didn't show, it's the guessed key, or nothing if that's blank.
        if (Rechecking.Add(st.ViewId)) RpgRuntime.Instance?.StartCoroutine(Recheck(st));
    }

    /// <summary>
    /// Looks at the table about 0.5 and 2 seconds after the use. It stops early if another path
    /// already paid this pack.
    /// </summary>
    static System.Collections.IEnumerator Recheck(UseState st)
    {
        foreach (float wait in new[] { 0.5f, 1.5f })
        {
            yield return new WaitForSeconds(wait);
            if (PaidOut.Contains(st.ViewId)) { Rechecking.Remove(st.ViewId); yield break; }
            string key = Changed(st.Before, Snapshot(st.SteamId));
            if (key != "") { Pay(st, key); Rechecking.Remove(st.ViewId); yield break; }
        }
        // Gave up: never showed in the table, the pack is done, and the guess isn't blank -> pay that.
        if (st.GuessedKey != "" && !PaidOut.Contains(st.ViewId) && UsedUp(st.ViewId))
            Pay(st, st.GuessedKey);
        // Cleared on every exit path so a later use of the same view id can start a new recheck.
        Rechecking.Remove(st.ViewId);
    }

    /// <summary>
    /// AccessTools.Field gives null when a field doesn't exist, which is why every use goes through
    /// `?.`.
    /// </summary>
    static readonly FieldInfo DoneField = AccessTools.Field(typeof(ItemUpgrade), "upgradeDone");
    static readonly FieldInfo IsPlayerField = AccessTools.Field(typeof(ItemUpgrade), "isPlayerUpgrade");
    static readonly FieldInfo ToggleStateField = AccessTools.Field(typeof(ItemToggle), "toggleState");
    static readonly FieldInfo TogglePlayerField = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");

    /// <summary>
    /// Reads the upgradeDone flag of the live pack with this view id; an unreadable flag counts as
    /// not done. A pack no longer found in the scene counts as used up.
    /// </summary>
    static bool UsedUp(int viewId)
    {
        foreach (var o in UnityEngine.Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None))
            if (o != null && Elites.ViewId(o) == viewId) { var d = DoneField?.GetValue(o); return (d is bool b) && b; }
        return true;
    }

    // `playerUpgrade*` for everyone, keyed as in StatsManager without the prefix.
    public static Dictionary<string, Dictionary<string, int>> AllLevels()
    {
        Dictionary<string, Dictionary<string, int>> result = new Dictionary<string, Dictionary<string, int>>();
        StatsManager sm = StatsManager.instance;
        if (sm == null) return result;
        // Reads StatsManager's dictionaryOfDictionaries through Game.Get.
        Dictionary<string, Dictionary<string, int>> all = Game.Get<Dictionary<string, Dictionary<string, int>>>(sm, "dictionaryOfDictionaries");
        if (all == null) return result;
        // Each inner table is copied so that AllBefore keeps the levels of that moment instead of
        // following the live tables.
        foreach (var kv in all)
            if (kv.Key.StartsWith("playerUpgrade", StringComparison.Ordinal) && kv.Value != null)
                result[kv.Key.Substring("playerUpgrade".Length)] = new Dictionary<string, int>(kv.Value);
        return result;
    }

    // Some shared upgrades write more than one `playerUpgrade*` table. This counts the packs itself,
    // so a level that jumps by more than the packs used came from somewhere else; Settings decides
    // whether to put it back.
    static System.Collections.IEnumerator DupCheck(UseState st)
    {
        // The delay gives other writers of the shared tables time to apply their changes before
        // the levels are compared.
        yield return new WaitForSeconds(2.5f);
        DupChecking.Remove(st.ViewId);
        float now = UnityEngine.Time.time;
        // Uses older than 30 seconds are dropped here and nowhere else.
        Uses.RemoveAll(t => t < now - 30f);
        int used = 0;                                   // uses that coincide with this one
        // Counts uses from 0.05 s before this one up to now, so packs used at almost the same
        // moment don't look like extra writes. For example, uses at 10.00 and 10.03 checked at
        // 12.5 give used=2.
        foreach (var t in Uses) if (t >= st.At - 0.05f && t <= now) used++;
        used = Mathf.Max(1, used);                      // at least this one
        StatsManager sm = StatsManager.instance;
        Dictionary<string, Dictionary<string, int>> live = sm != null ? Game.Get<Dictionary<string, Dictionary<string, int>>>(sm, "dictionaryOfDictionaries") : null;
        if (live == null) yield break;
        foreach (var kv in AllLevels())
        {
            st.AllBefore.TryGetValue(kv.Key, out Dictionary<string, int> old);
            foreach (var p in kv.Value)
            {
                int was = (old != null && old.TryGetValue(p.Key, out int o)) ? o : 0;
                // A rise no bigger than the uses counted is normal. For example, was 3, now 5,
                // used 1: the rise of 2 is above 1, so it is reported and, with the fix on, set to
                // 4.
                if (p.Value - was <= used) continue;
                string name = PlayerName(p.Key);
                Dictionary<string, int> own = null;
                // Corrects only when the config switch is on, no sharing mod is detected, and the
                // live table for this key exists.
                bool fix = Plugin.Cfg.FixDoubleSharedUpgrades.Value && !Compat.UpgradeSharingMod
                    && live.TryGetValue("playerUpgrade" + kv.Key, out own) && own != null;
                Plugin.Log.LogWarning($"[upgrades] {kv.Key}: {name} went from level {was} to {p.Value} after {used} purchase(s) - " +
                    $"the upgrade is shared by more than one system ({SharingMods()}). " + (fix
                        ? $"Kept {was + used}."
                        : (Compat.UpgradeSharingMod ? "Left to the sharing mod." : "Left as is (Rules/FixDoubleSharedUpgrades is off).")));
                // Writes straight into StatsManager's live table.
                if (fix && own != null) own[p.Key] = was + used;
            }
        }
    }

    /// <summary>
    /// Falls back to the id itself when no player matches or the name lookup throws.
    /// </summary>
    static string PlayerName(string steamId)
    {
        foreach (var pa in Game.Players())
            if (Game.SteamId(pa) == steamId) { try { return SemiFunc.PlayerGetName(pa); } catch { } break; }
        return steamId;
    }

    /// <summary>
    /// Built on the first call and reused after that, including when an error message was stored.
    /// </summary>
    static string _sharingMods;

    /// <summary>What is installed that can write `playerUpgrade*` for a second system.</summary>
    public static string SharingMods()
    {
        if (_sharingMods != null) return _sharingMods;
        var found = new System.Collections.Generic.List<string>();
        try
        {
            // Matches sharing words against the plugin's key and display name together,
            // lowercased.
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo info = kv.Value;
                string name = (kv.Key + " " + info?.Metadata?.Name).ToLowerInvariant();
                if (name.Contains("sharedupgrade") || name.Contains("shared upgrade") ||
                    name.Contains("shared_upgrade") || name.Contains("teamupgrade") || name.Contains("team upgrade"))
                    found.Add(info?.Metadata?.Name ?? kv.Key);
                // For one plugin matched by name, lists which of two named team-sharing config
                // switches are set to true.
                if (name.Contains("moreupgrades") && info?.Instance != null)
                {
                    ConfigFile cfg = info.Instance.Config;
                    var shared = new System.Collections.Generic.List<string>();
                    foreach (ConfigDefinition d in cfg.Keys)
                        if ((d.Key == "Allow Team Upgrades" || d.Key == "Sync Host Upgrades") &&
                            cfg[d].BoxedValue is bool on && on) shared.Add(d.Section + ": " + d.Key);
                    found.Add(shared.Count > 0
                        ? "MoreUpgrades (" + string.Join(", ", shared) + ")"
                        : "MoreUpgrades (no team sharing on)");
                }
            }
        }
        catch (Exception e) { found.Add("(couldn't read: " + e.Message + ")"); }
        // An empty result is stored as a readable sentence so the log lines always have text.
        _sharingMods = found.Count > 0 ? string.Join("; ", found) : "no upgrade-sharing mod found";
        return _sharingMods;
    }

    /// <summary>Every stamina-shaped upgrade level the player holds.</summary>
    public static string StaminaLevelsText(string steamId)
    {
        // Uses keys whose lowercase name contains stamina, sprint, energy or endurance; a player
        // missing from a table shows 0. For example: "Upgrade levels: Stamina 2, SprintSpeed 1".
        if (string.IsNullOrEmpty(steamId)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var kv in AllLevels())
        {
            string k = kv.Key.ToLowerInvariant();
            if (!k.Contains("stamina") && !k.Contains("sprint") && !k.Contains("energy") && !k.Contains("endurance")) continue;
            kv.Value.TryGetValue(steamId, out int v);
            sb.Append(sb.Length == 0 ? "Upgrade levels: " : ", ").Append(kv.Key).Append(' ').Append(v);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Last seen level per "table|player id", carried from one level start to the next.
    /// </summary>
    static readonly Dictionary<string, int> _lastStamina = new Dictionary<string, int>();
    /// <summary>
    /// Raised in AfterUse and reset at each level start.
    /// </summary>
    static int _usesSinceLevel;

    /// <summary>Host: a line at each level start with everyone's stamina levels, warning about any rise
    /// without a purchase since the last level.</summary>
    public static void LogLevelStart()
    {
        if (!Game.IsMaster()) return;
        var seen = new System.Collections.Generic.List<string>();
        foreach (var kv in AllLevels())
        {
            string k = kv.Key.ToLowerInvariant();
            if (!k.Contains("stamina") && !k.Contains("sprint") && !k.Contains("energy") && !k.Contains("endurance")) continue;
            foreach (var p in kv.Value)
            {
                string k2 = kv.Key + "|" + p.Key;
                // Warns only when a baseline exists, the level rose, no pack was used since the
                // last level start, and no sharing mod is detected. The first level has no
                // baseline, so it never warns.
                if (_lastStamina.TryGetValue(k2, out int old) && p.Value > old && _usesSinceLevel == 0 && !Compat.UpgradeSharingMod)
                    Plugin.Log.LogWarning($"[upgrades] {kv.Key}: {PlayerName(p.Key)} went from {old} to {p.Value} without a purchase since the last level (re-added by a sync or reload?).");
                _lastStamina[k2] = p.Value;
                if (p.Value > 0) seen.Add($"{PlayerName(p.Key)} {kv.Key} {p.Value}");
            }
        }
        // Reset only after the scan, so the check above sees the uses made during the level that
        // just ended.
        _usesSinceLevel = 0;
        if (seen.Count > 0) Plugin.Log.LogInfo("[upgrades] level start: " + string.Join(", ", seen) + ". Sharing: " + SharingMods() + ".");
    }

    static void Pay(UseState st, string key)
    {
        // PaidOut.Add lets only one of AfterUse, Recheck and the guessed-key fallback pay a given
        // view id.
        if (!PaidOut.Add(st.ViewId)) return;
        Net.BroadcastUpgradeUsed(st.Actor, key, st.ViewId);
    }

    /// <summary>
    /// Use times that DupCheck counts.
    /// </summary>
    static readonly List<float> Uses = new List<float>();
    /// <summary>
    /// View ids that have a DupCheck coroutine waiting.
    /// </summary>
    static readonly HashSet<int> DupChecking = new HashSet<int>();

    /// <summary>
    /// What BeforeUse captured about one use. It is handed to AfterUse and to both coroutines,
    /// which compare later levels against it.
    /// </summary>
    public sealed class UseState
    {
        public string SteamId = "";
        public int Actor = -1;
        public int ViewId;
        public string GuessedKey = "";
        public float At;
        public Dictionary<string, int> Before = new Dictionary<string, int>();
        public Dictionary<string, Dictionary<string, int>> AllBefore = new Dictionary<string, Dictionary<string, int>>();
    }
}
