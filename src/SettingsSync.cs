/*
 * Keeps a lobby's balance settings in step and prices the shop. The host snapshots every config
 * entry in the listed sections. Clients lay those serialized values over their own config without
 * writing them to their file, acknowledge each version, and pause the mod when the mod versions
 * differ. Local edits can be recorded as undoable batches, and a local save made while host values
 * are applied is written to the player's own file before the host values are put back. Shop prices
 * combine perk, class and curse modifiers, run currency goes through the game's run stats by
 * reflection, and the host keeps per-actor memory of reported discounts, rerolls and purchase
 * times.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>Makes everyone in a lobby use the balance settings of whoever is running it.</summary>
    internal static class SettingsSync
    {
        /// <summary>
        /// Section names match case-insensitively, and only entries in these sections are
        /// snapshotted, accepted from the host or reported as synced.
        /// </summary>
        private static readonly HashSet<string> Sections = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Leveling", "XP Sources", "Rules", "Healing", "RPG", "Perks", "Shop", "Currency", "Classes",
            "Team", "Bosses", "Loot", "TeamContracts", "Contracts", "LateJoin", "Players", "Scaling", "Threat",
            "Account", "Difficulty", "Attributes", "Valuables", "Milestones", "Streaks", "Season", "Routes",
            "Heat", "Boons", "Crew", "Unlocks", "Market", "Research", "Ascension", "Elements", "Starters"
        };

        /// <summary>
        /// Host-side counter that starts at 1 and is raised by each HostApply call.
        /// </summary>
        public static int Version { get; private set; } = 1;
        /// <summary>
        /// Highest version this client has applied. At -1 any incoming version is accepted, and
        /// RestoreLocal sets it back to -1.
        /// </summary>
        private static int _clientVersion = -1;
        /// <summary>
        /// Null while the client runs on its own file, which is what Overridden reports.
        /// </summary>
        private static Dictionary<string, string>? _applied;          // host values currently applied here
        public static string HostModVersion { get; private set; } = "";  // what the lobby runs, if it isn't us
        public static bool VersionBlocked { get; private set; }
        public static readonly List<string> LastChanges = new List<string>();  // for the lobby screen

        /// <summary>Local edits recorded as batches, undoable until they're saved.</summary>
        public static readonly List<List<Change>> History = new List<List<Change>>();
        /// <summary>
        /// While true, changes made through SaveLocalChange are captured into History.
        /// </summary>
        public static bool Record;
        /// <summary>
        /// Set by UndoLast so that replaying old values is not itself recorded as a new batch.
        /// </summary>
        private static bool _replaying;

        /// <summary>
        /// One entry's boxed value before and after a recorded change; undo writes Old back.
        /// </summary>
        public sealed class Change
        {
            public ConfigEntryBase Entry = null!;
            public object? Old;
            public object? New;
        }

        public static bool Overridden => _applied != null;
        public static bool Applying { get; private set; }
        public static bool Unsaved => History.Count > 0;

        public static bool IsSynced(ConfigDefinition d) => Sections.Contains(d.Section);

        private static ConfigFile Cfg => Plugin.Instance.Config;
        /// <summary>
        /// Builds "Section/Key" keys, the same form that IsSyncedKey takes apart at its first
        /// slash.
        /// </summary>
        private static string KeyOf(ConfigDefinition d) => d.Section + "/" + d.Key;

        /// <summary>The host's current (possibly live-edited) balance values, for the joiners.</summary>
        public static void Snapshot(out string[] keys, out string[] values)
        {
            // The keys and values lists grow together, so index i in one matches index i in the
            // other, which is the pairing ApplyFromHost reads.
            var k = new List<string>(); var v = new List<string>();
            foreach (var kv in Cfg)
                if (Sections.Contains(kv.Key.Section)) { k.Add(KeyOf(kv.Key)); v.Add(kv.Value.GetSerializedValue()); }
            keys = k.ToArray(); values = v.ToArray();
        }

        /// <summary>Versions don't pair: the same version number can be different code. Reject the other.</summary>
        public static void BlockForVersion(string what)
        {
            // The host never blocks itself, and after the first block later calls change nothing,
            // so HostModVersion keeps the first string reported.
            if (VersionBlocked || Game.IsMaster()) return;
            VersionBlocked = true;
            HostModVersion = what;
            RpgRuntime.Instance?.OnVersionMismatch(what);
        }

        /// <summary>Whether <paramref name="v"/> is an older release than this build ("an older ..." or a lower number).</summary>
        public static bool IsOlder(string v)
        {
            // Strings starting with "an older" count as older. Otherwise both strings must parse
            // as System.Version: "1.2.0" against a build of "1.3" gives true, and an unparseable
            // string on either side gives false.
            if (v.StartsWith("an older")) return true;                                // mods from before the version-check era
            return System.Version.TryParse(v, out var hv)
                && System.Version.TryParse(Plugin.Version, out var mine)
                && hv < mine;
        }

        /// <summary>
        /// Only the part before the first '/' is checked, so a key without a slash is tested as a
        /// whole.
        /// </summary>
        public static bool IsSyncedKey(string key) => Sections.Contains(key.Split('/')[0]);

        /// <summary>Client: the host's values arrived. Applied only when newer than what we have.</summary>
        public static void ApplyFromHost(string[] keys, string[] values, int version = 0, string modVersion = "")
        {
            if (Game.IsMaster()) return;
            // Any non-empty string that differs from this build pauses the mod, even "1.2" against
            // "1.2.0". An empty string skips the check.
            if (modVersion != "" && modVersion != Plugin.Version)   // different code, even at the same number
            {
                HostModVersion = modVersion;
                if (!VersionBlocked)
                {
                    VersionBlocked = true;
                    Plugin.Log.LogWarning($"[settings] the host runs RepoRPG {modVersion}, you run {Plugin.Version}: the mod is paused in this lobby.");
                    RpgRuntime.Instance?.OnVersionMismatch(modVersion);
                }
                // The acknowledgement is sent on every mismatched message, not only the first,
                // while the warning and callback fire once.
                Net.SendSettingsAck(version, Plugin.Version);                        // the host marks us "not paired"
                return;
            }
            // Messages older than the highest applied version are dropped. Version 0, the default,
            // always passes, and an equal version is applied again.
            if (version > 0 && version < _clientVersion) return;
            var map = new Dictionary<string, string>();
            // With unequal array lengths the extra items are ignored. Null items and keys outside
            // the synced sections are dropped, and for a duplicated key the last value wins.
            for (int i = 0; i < keys.Length && i < values.Length; i++)
                if (keys[i] != null && values[i] != null && IsSyncedKey(keys[i])) map[keys[i]] = values[i];
            // On the first application nothing is diffed, because there is no earlier host map to
            // compare against.
            bool first = _applied == null;
            LastChanges.Clear();
            // Only new or changed keys are listed, with "?" when there was no old value. Keys
            // missing from the new map are not listed.
            if (!first && _applied != null)
                foreach (var kv in map)
                    if (!_applied.TryGetValue(kv.Key, out var old) || old != kv.Value)
                        LastChanges.Add($"{kv.Key}: {old ?? "?"} -> {kv.Value}");
            // The map is applied before it is stored in _applied, so Overridden only turns true
            // once the values are in place.
            ApplyMap(map);
            _applied = map;
            // Max keeps a version-0 message from lowering the stored version.
            _clientVersion = Mathf.Max(_clientVersion, version);
            if (first) Plugin.Log.LogInfo($"Using the host's balance settings ({map.Count} values, version {version}).");
            Net.SendSettingsAck(version, Plugin.Version);
            RpgRuntime.Instance?.OnSettingsChanged();
            // The update notice fires only on later messages that actually changed something;
            // OnSettingsChanged above fires every time.
            if (!first && LastChanges.Count > 0) RpgRuntime.Instance?.OnHostSettingsUpdated(LastChanges.Count);
        }

        /// <summary>Host: apply new values and send them to everyone.</summary>
        public static void HostApply(Dictionary<ConfigEntryBase, object> changes)
        {
            // Refused only for a non-master in multiplayer, so single-player edits also go through
            // here.
            if (!Game.IsMaster() && Game.IsMultiplayer()) return;
            // Each set below is written straight to the host's file.
            Cfg.SaveOnConfigSet = true;     // the host's own file is always the source of truth
            LastChanges.Clear();
            foreach (var kv in changes)
            {
                try
                {
                    var before = kv.Key.GetSerializedValue();
                    kv.Key.BoxedValue = kv.Value;                               // keeps the C# type (doubles, ints...)
                    // A value outside the entry's acceptable range is replaced by the entry's
                    // default, and the logged change shows that default as the new value.
                    if (!Valid(kv.Key)) kv.Key.BoxedValue = kv.Key.DefaultValue;   // out of range: keep the default
                    LastChanges.Add($"{KeyOf(kv.Key.Definition)}: {before} -> {kv.Key.GetSerializedValue()}");
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[settings] {KeyOf(kv.Key.Definition)} not changed: {ex.Message}"); }
            }
            // The version rises and a broadcast goes out even if every change failed or the
            // dictionary was empty.
            Version++;
            Plugin.Log.LogInfo($"[settings] host applied {changes.Count} change(s), version {Version}.");
            Net.BroadcastSettings(-1);
            RpgRuntime.Instance?.OnSettingsChanged();
        }

        private static bool Valid(ConfigEntryBase e)
        {
            // An entry with no description or no acceptable-value rule counts as valid, and so
            // does one whose check throws.
            try { var av = e.Description?.AcceptableValues; return av == null || av.IsValid(e.BoxedValue); }
            catch { return true; }
        }

        /// <summary>Everyone (the host too) falls back to their own .cfg values.</summary>
        public static void RestoreLocal()
        {
            // Scaling and version state are reset even when no host values were applied; only the
            // reload depends on _applied.
            PlayerScaling.Reset();
            _clientVersion = -1;
            VersionBlocked = false;
            HostModVersion = "";
            if (_applied == null) return;
            _applied = null;
            Applying = true;
            // Applying stays true during the reload and is cleared in finally even if the reload
            // throws.
            try { Cfg.Reload(); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Config reload failed: {ex.Message}"); }
            finally { Applying = false; }
            // Turned back on because ApplyMap leaves saving off.
            Cfg.SaveOnConfigSet = true;
            Plugin.Log.LogInfo("Back to your own balance settings.");
            RpgRuntime.Instance?.OnSettingsChanged();
        }

        /// <summary>
        /// Only entries present both locally and in the map are touched, and the others keep their
        /// current values. Saving stays off after this returns.
        /// </summary>
        private static void ApplyMap(Dictionary<string, string> map)
        {
            Applying = true;
            try
            {
                Cfg.SaveOnConfigSet = false;        // don't write the host's values to our own file
                foreach (var kv in Cfg)
                {
                    if (map.TryGetValue(KeyOf(kv.Key), out var v))
                    {
                        try
                        {
                            // Parse first, then check the range. Both an out-of-range value and a
                            // value that throws while parsing fall back to the default.
                            kv.Value.SetSerializedValue(v);
                            if (!Valid(kv.Value))
                            {
                                Plugin.Log.LogWarning($"[settings] host value for {KeyOf(kv.Key)} ({v}) is out of range: using the default.");
                                kv.Value.BoxedValue = kv.Value.DefaultValue;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning($"Host setting {KeyOf(kv.Key)} ignored ({ex.Message}): using the default.");
                            // If even the default cannot be set, the entry keeps whatever value it
                            // had.
                            try { kv.Value.BoxedValue = kv.Value.DefaultValue; } catch { }
                        }
                    }
                }
            }
            finally { Applying = false; }
        }

        /// <summary>Runs a change and, while recording, keeps what it altered as one undoable batch.</summary>
        private static void RunRecorded(System.Action change)
        {
            // When not recording, or while undo is replaying, the change runs with no batch kept.
            if (!Record || _replaying) { change(); return; }
            var before = new Dictionary<ConfigEntryBase, object>();
            // Every entry's boxed value is captured beforehand and compared with object.Equals
            // afterwards, so boxed numbers compare by value and only entries that really changed
            // enter the batch.
            foreach (var kv in Cfg) before[kv.Value] = kv.Value.BoxedValue;
            change();
            var batch = new List<Change>();
            foreach (var kv in Cfg)
            {
                var entry = kv.Value;
                if (before.TryGetValue(entry, out var old) && !object.Equals(old, entry.BoxedValue))
                    batch.Add(new Change { Entry = entry, Old = old, New = entry.BoxedValue });
            }
            // A change that altered nothing adds no batch, so Unsaved stays accurate.
            if (batch.Count > 0) History.Add(batch);
        }

        /// <summary>The value an entry had before its first recorded change, or null.</summary>
        public static object? OriginalOf(ConfigEntryBase e)
        {
            // Batches are searched oldest first, so the first match is the value from before the
            // earliest recorded change. Null is also returned when the entry has no recorded
            // change.
            foreach (var batch in History)
                foreach (var c in batch)
                    if (ReferenceEquals(c.Entry, e)) return c.Old;
            return null;
        }

        public static int UnsavedCount()
        {
            var changed = new HashSet<ConfigEntryBase>();
            foreach (var batch in History)
                foreach (var c in batch)
                    if (!object.Equals(OriginalOf(c.Entry), c.Entry.BoxedValue)) changed.Add(c.Entry);
            return changed.Count;
        }

        public static void UndoLast()
        {
            if (History.Count == 0) return;
            // The batch is popped before it is replayed, so an exception during the replay still
            // leaves it removed.
            var batch = History[History.Count - 1];
            History.RemoveAt(History.Count - 1);
            _replaying = true;
            try
            {
                SaveLocalChange(() =>
                {
                    // Old values are written back in reverse order through SaveLocalChange, so the
                    // undo reaches the player's own file even while host values are applied.
                    for (int i = batch.Count - 1; i >= 0; i--) batch[i].Entry.BoxedValue = batch[i].Old;
                });
            }
            finally { _replaying = false; }
        }

        public static void UndoAll()
        {
            while (History.Count > 0) UndoLast();
        }

        /// <summary>
        /// Only the history is cleared; the values stay as they are but can no longer be undone.
        /// </summary>
        public static void SaveAll() => History.Clear();

        /// <summary>Writes a local change to our own file, even while the host's values are applied.</summary>
        public static void SaveLocalChange(System.Action change)
        {
            System.Action recorded = () => RunRecorded(change);
            // With no host values applied, the change goes straight into the live config.
            if (_applied == null) { recorded(); return; }
            var host = _applied;
            Applying = true;
            // The player's own file is reloaded first so the change lands on their own values. If
            // the reload fails, the change is dropped and the host map is applied again.
            try { Cfg.Reload(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't save your setting right now: {ex.Message}");
                Applying = false;
                ApplyMap(host);
                return;
            }
            finally { Applying = false; }
            try
            {
                // The host map is reapplied in finally, so the client keeps running on host values
                // while its file holds the local edit.
                Cfg.SaveOnConfigSet = true;
                recorded();
            }
            finally { ApplyMap(host); }
        }
    }

    /// <summary>Store prices, discounts and run currency, plus the host's checks on purchases.</summary>
    internal static class Shop
    {
        /// <summary>
        /// Cap on the class discount alone, applied before it is added to the player's own
        /// discount.
        /// </summary>
        private const float MaxClassDiscount = 45f;

        public static bool OpenNow
        {
            get
            {
                // No-shop mode wins over ShopAnywhere, and a failing game check counts as closed.
                if (Difficulty.NoShop) return false;                 // "no shop" mode: the stores stay closed
                if (Plugin.Cfg.ShopAnywhere.Value) return true;
                try { return SemiFunc.RunIsShop(); } catch { return false; }
            }
        }

        /// <summary>
        /// Example: a base of 100 with a 20% own discount, a 10% class discount and a greed curse
        /// of 0.5 gives a 30% discount and a 1.125 factor. That is 100 × 0.7 × 1.125 = 78.75,
        /// rounded to 79. A positive base never drops below 1, and a zero or negative base gives 0.
        /// </summary>
        public static int Price(int baseK)
        {
            if (baseK <= 0) return 0;
            float own = Mathf.Clamp(RpgRuntime.Instance?.StatValue(Stat.ShopDiscount) ?? 0f, 0f, MaxLegitDiscount());
            float klass = Mathf.Clamp(RpgRuntime.Instance?.ClassStat("quartermaster.discount") ?? 0f, 0f, MaxClassDiscount);
            float disc = Mathf.Clamp(own + klass, 0f, 80f);   // total discount cap stays 80%
            // The greed curse is clamped to 0–1, so it adds at most 25% to the price.
            float greed = 1f + 0.25f * Mathf.Clamp01(RpgRuntime.Instance?.Curse("greed") ?? 0f);
            return Mathf.Max(1, Mathf.RoundToInt(baseK * (1f - disc / 100f) * greed));
        }

        public static int GetCurrency()
        {
            try
            {
                // The game's getter is used only if it takes no parameters and returns an int.
                // Otherwise the runStats dictionary is read, and -1 means neither source had a
                // value.
                var m = Game.Method(typeof(SemiFunc), "StatGetRunCurrency", null);
                if (m != null && m.GetParameters().Length == 0) { var v = m.Invoke(null, null); if (v is int vc) return vc; }
            }
            catch { }
            var rs = RunStats();
            if (rs != null && rs.Contains("currency")) { var r = rs["currency"]; if (r is int rc) return rc; }
            return -1;
        }

        private static void SetCurrency(int value)
        {
            bool viaVanilla = false;
            try
            {
                // The game's setter is used if it takes exactly one parameter. Otherwise the value
                // is written into runStats directly.
                var m = Game.Method(typeof(SemiFunc), "StatSetRunCurrency", null);
                if (m != null && m.GetParameters().Length == 1) { m.Invoke(null, new object[] { value }); viaVanilla = true; }
            }
            catch { }
            if (!viaVanilla) { var rs = RunStats(); if (rs != null) rs["currency"] = value; }

            // Propagate: in multiplayer the value also goes through PunManager's run-stat setter.
            try
            {
                // In multiplayer the value is also pushed through PunManager's run-stat setter
                // found by reflection. Any failure there is swallowed, so the local write still
                // stands.
                var pm = AccessTools.TypeByName("PunManager");
                object? inst = pm == null ? null : AccessTools.Field(pm, "instance")?.GetValue(null);
                var set = pm == null ? null : AccessTools.Method(pm, "SetRunStatSet", new[] { typeof(string), typeof(int) });
                if (inst != null && set != null && Game.IsMultiplayer()) set.Invoke(inst, new object[] { "currency", value });
            }
            catch { }
        }

        private static System.Collections.IDictionary? RunStats()
        {
            try
            {
                // The runStats field is read by reflection, giving null when there is no stats
                // manager or the read fails.
                return StatsManager.instance == null ? null : Game.Get<System.Collections.IDictionary>(StatsManager.instance, "runStats", null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Host-side per-actor memory, keyed by actor number, which HostForget clears when a peer
        /// leaves.
        /// </summary>
        private static readonly Dictionary<int, float> ReportedDiscount = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> LastPurchase = new Dictionary<int, float>();
        private static readonly Dictionary<int, (int level, int count)> PerkRerolls = new Dictionary<int, (int level, int count)>();

        // Shop base prices as the host measures them; unknown keys go to the shop catalog.
        public static int HostBasePrice(string key)
        {
            // "crate" and "premium" give -1 while crates are turned off in the config.
            var c = Plugin.Cfg;
            return key switch
            {
                "crate" => c.ShopCrates.Value ? ShopX.CratePrice(false) : -1,
                "premium" => c.ShopCrates.Value ? ShopX.CratePrice(true) : -1,
                "reroll" => c.PriceGearReroll.Value,
                "upgrade" => c.PriceGearUpgrade.Value,
                "perkreroll" => c.PricePerkReroll.Value,
                "respec" => c.PriceRespec.Value,
                "moduleremove" => c.ModuleRemoveCost.Value,
                _ => ShopX.BasePrice(key),
            };
        }

        /// <summary>The most shop discount all perks and uniques together could give, capped at 80%.</summary>
        public static float MaxLegitDiscount()
        {
            // Adds up, over every perk and unique, the positive effect values whose StatIndex is
            // 42, and clamps the total to 0–80.
            float total = 0f;
            var rpg = Plugin.Rpg;
            foreach (var p in rpg.perks) total += SumDiscount(p.effects);
            foreach (var u in rpg.uniques) total += SumDiscount(u.effects);
            return Mathf.Clamp(total, 0f, 80f);
        }

        private static float SumDiscount(EffectDef[] effects)
        {
            float total = 0f;
            foreach (var e in effects)
                if (e.StatIndex == 42 && e.value > 0f) total += e.value;
            return total;
        }

        public static void HostSetReportedPerks(int actor, string[] perkIds)
        {
            float discount = 0f;
            // Unknown perk ids are skipped, and a repeated id is counted each time. The total is
            // capped at the most perks and uniques could legitimately give.
            foreach (var pid in perkIds) { var d = Plugin.Rpg.Perk(pid); if (d != null) discount += SumDiscount(d.effects); }
            ReportedDiscount[actor] = Mathf.Min(discount, MaxLegitDiscount());
        }

        // Perk rerolls this actor made on the current level (0 once the level changes).
        public static int HostPerkRerolls(int actor)
        {
            // A record from an earlier level reads as 0, so counts reset without any explicit
            // clearing.
            if (!PerkRerolls.TryGetValue(actor, out var r) || r.level != RunInfo.LevelIndex) return 0;
            return r.count;
        }

        /// <summary>
        /// The first reroll on a new level stores 1, because the stale count reads as 0.
        /// </summary>
        public static void HostNoteReroll(int actor) => PerkRerolls[actor] = (RunInfo.LevelIndex, HostPerkRerolls(actor) + 1);

        public static void HostForget(int actor)   // a peer left mid-run: its per-actor memory goes too
        {
            PerkRerolls.Remove(actor);
            ReportedDiscount.Remove(actor);
            LastPurchase.Remove(actor);
        }

        public static int HostPriceFor(int actor, int basePrice, bool isLocal)
        {
            // This uses the same formula as Price. A remote actor's own discount comes from its
            // reported perks, which are already capped, and it is 0 if nothing was reported.
            float own = isLocal
                ? Mathf.Clamp(RpgRuntime.Instance?.StatValue(Stat.ShopDiscount) ?? 0f, 0f, MaxLegitDiscount())
                : (ReportedDiscount.TryGetValue(actor, out var d) ? d : 0f);
            float klass = 0f;
            if (isLocal) klass = RpgRuntime.Instance?.ClassStat("quartermaster.discount") ?? 0f;
            else { var e = ClassStats.Of(actor); if (e != null && e.ClassId == "quartermaster") e.Stats.TryGetValue("quartermaster.discount", out klass); }
            float disc = Mathf.Clamp(own + Mathf.Clamp(klass, 0f, MaxClassDiscount), 0f, 80f);   // total discount cap stays 80%
            float curse = 0f;
            if (isLocal) curse = RpgRuntime.Instance?.Curse("greed") ?? 0f;
            else { var e = ClassStats.Of(actor); if (e != null) e.Stats.TryGetValue("gear.cursed.greed", out curse); }
            return Mathf.Max(1, Mathf.RoundToInt(basePrice * (1f - disc / 100f) * (1f + 0.25f * Mathf.Clamp01(curse))));
        }

        // Debounce: a double call would sell/buy twice.
        public static bool HostRateOk(int actor)
        {
            // Unscaled time keeps the 0.4-second window independent of the time scale. A refused
            // call does not move the timestamp, so the window is measured from the last accepted
            // call.
            float now = Time.unscaledTime;
            if (LastPurchase.TryGetValue(actor, out var last) && now - last < 0.4f) return false;
            LastPurchase[actor] = now;
            return true;
        }

        // Host-side path for adding scrap, through the same setter as every other write.
        public static bool DebugAdd(int amountK)
        {
            // Host only. The call fails without writing anything when the current currency cannot
            // be read.
            if (!Game.IsMaster()) return false;
            int cur = GetCurrency();
            if (cur < 0) return false;
            // The suppress flag is held only for the write and is cleared even if the write
            // throws. Scrap.ResetBaseline runs after the flag is cleared.
            Scrap.Suppress = true;
            try { SetCurrency(cur + amountK); }
            finally { Scrap.Suppress = false; }
            Scrap.ResetBaseline();
            return true;
        }
    }
}
