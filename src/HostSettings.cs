using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// The host's side of the synced settings: when an applied change takes effect (now, from the next level, or
    /// from the next run; until then it waits as scheduled), which clients confirmed which settings version, and
    /// presets: named snapshots of the synced settings, kept as .cfg-style text files (sections, "Key = value")
    /// in the config folder, one of which can be the default applied when hosting a new lobby.
    /// </summary>
    internal static class HostSettings
    {
        public enum When { Now, NextLevel, NextRun }

        public sealed class PresetInfo
        {
            public string Name = "", Saved = "", Detail = "";
            public bool Valid;
            // The Host tab's row texts, built by it and kept here while the preset is unchanged.
            public string UiTitle, UiSubtitle;
            public bool UiDef, UiLoaded;
            internal string Path = "";
            internal DateTime Stamp;
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // ---- settings and their timing ----------------------------------------------------------

        // The host tab's groups, in this order (a synced section missing here is added after them).
        static readonly (string section, string desc)[] Groups =
        {
            ("Difficulty", "Monster strength, the payout tier and run modifiers"),
            ("Leveling", "Class levels: the XP curve, the level cap and points per level"),
            ("XP Sources", "XP from kills, extractions, level clears and revives"),
            ("Rules", "Caps on bonuses, respecs and other rules"),
            ("Healing", "Caps on regeneration and heals"),
            ("RPG", "Attributes, gear drops, elites and upgrades"),
            ("Attributes", "Attribute milestones and pairings"),
            ("Perks", "Perk picks, cursed perks, evolutions and banishes"),
            ("Classes", "Class abilities' limits and tuning"),
            ("Loot", "Gear rarity, modules, crafting and parts"),
            ("Shop", "Prices, stock and salvage"),
            ("Currency", "Scrap: its name, share and split"),
            ("Contracts", "The contract board"),
            ("TeamContracts", "The team contract and its vote"),
            ("Team", "Synergies, highlights and call-outs"),
            ("Bosses", "Named bosses, their health and drops"),
            ("Elements", "Elemental weapons and statuses"),
            ("Threat", "Run progress: the threat rating"),
            ("Scaling", "Difficulty by the number of players"),
            ("Players", "Lobby size"),
            ("LateJoin", "Joining a run in progress"),
            ("Valuables", "Valuable values"),
            ("Market", "The living economy"),
            ("Season", "Run length and the finale"),
            ("Milestones", "Milestone levels, bosses and rewards"),
            ("Streaks", "The team streak"),
            ("Boons", "Run boons"),
            ("Crew", "The crew level"),
            ("Routes", "Route votes"),
            ("Heat", "Heat cards"),
            ("Unlocks", "Deep-run content"),
            ("Research", "Research Data and projects"),
            ("Ascension", "Ascension levels"),
            ("Starters", "Class starter gear and tools"),
            ("Account", "Account progress in this lobby"),
        };

        // "In a run: XP rates and monsters change from the next level, point and perk gains from the next run."
        static readonly HashSet<string> NowSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Rules", "Shop", "Currency", "Contracts", "TeamContracts", "Team", "Players", "LateJoin", "Classes" };
        static readonly HashSet<string> RunSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Season", "Milestones", "Ascension", "Starters", "Account", "Unlocks", "Perks" };
        static readonly HashSet<string> RunKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Leveling/MaxLevel", "Leveling/PointsPerLevel", "Leveling/BonusPointEvery", "RPG/AttributePointsPerLevel", "Currency/StartingAmount" };

        static List<(string group, string groupDesc, List<ConfigEntryBase> entries)> _groups;
        static Dictionary<string, ConfigEntryBase> _byKey;

        static string KeyOf(ConfigEntryBase e) => e.Definition.Section + "/" + e.Definition.Key;

        /// <summary>The synced settings by group, for the Host tab (settings no longer used are left out).</summary>
        public static List<(string group, string groupDesc, List<ConfigEntryBase> entries)> Entries()
        {
            if (_groups != null) return _groups;
            var bySection = new Dictionary<string, List<ConfigEntryBase>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var kv in Plugin.Instance.Config)
            {
                if (!SettingsSync.IsSynced(kv.Key)) continue;
                string d = kv.Value.Description?.Description ?? "";
                if (d.StartsWith("No longer used") || d.StartsWith("Not used") || d.StartsWith("Replaced by")) continue;
                if (!bySection.TryGetValue(kv.Key.Section, out var list)) { bySection[kv.Key.Section] = list = new List<ConfigEntryBase>(); order.Add(kv.Key.Section); }
                list.Add(kv.Value);
            }
            var groups = new List<(string, string, List<ConfigEntryBase>)>();
            foreach (var (section, desc) in Groups)
                if (bySection.TryGetValue(section, out var list)) { groups.Add((section, desc, list)); bySection.Remove(section); }
            foreach (var s in order)
                if (bySection.TryGetValue(s, out var list)) groups.Add((s, "", list));
            return _groups = groups;
        }

        static ConfigEntryBase EntryOf(string key)
        {
            if (_byKey == null)
            {
                _byKey = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in Plugin.Instance.Config)
                    if (SettingsSync.IsSynced(kv.Key)) _byKey[kv.Key.Section + "/" + kv.Key.Key] = kv.Value;
            }
            return _byKey.TryGetValue(key, out var e) ? e : null;
        }

        /// <summary>When a change to this setting takes effect during a run.</summary>
        public static When TimingOf(ConfigEntryBase e)
        {
            var d = e.Definition;
            if (RunKeys.Contains(d.Section + "/" + d.Key) || RunSections.Contains(d.Section)) return When.NextRun;
            return NowSections.Contains(d.Section) ? When.Now : When.NextLevel;
        }

        /// <summary>A run is in progress: a level is running or one has been played.</summary>
        static bool InRun => Game.InLevel() || RunInfo.LevelIndex > 0;

        /// <summary>When a change made now takes effect: outside a run, everything applies at once.</summary>
        public static When EffectiveTiming(ConfigEntryBase e) => InRun ? TimingOf(e) : When.Now;

        public static string TimingLabel(When w) => w == When.Now ? "now" : w == When.NextLevel ? "next level" : "next run";

        /// <summary>A setting's value as the .cfg file writes it.</summary>
        public static string TomlOf(ConfigEntryBase e, object value)
        {
            try { return TomlTypeConverter.ConvertToString(value, e.SettingType); }
            catch { return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
        }

        /// <summary>Text as the .cfg file writes it, read for this setting; null when it doesn't read or isn't allowed.</summary>
        public static object Parse(ConfigEntryBase e, string text)
        {
            if (e == null || text == null) return null;
            try
            {
                var v = TomlTypeConverter.ConvertToValue(text.Trim(), e.SettingType);
                if (v == null || (e.SettingType.IsEnum && !Enum.IsDefined(e.SettingType, v))) return null;
                var av = e.Description?.AcceptableValues;
                return av == null || av.IsValid(v) ? v : null;
            }
            catch { return null; }
        }

        // ---- applying and scheduling --------------------------------------------------------------

        static readonly Dictionary<ConfigEntryBase, object> _scheduled = new Dictionary<ConfigEntryBase, object>();

        /// <summary>Changes applied but waiting for the next level or run.</summary>
        public static int Scheduled => _scheduled.Count;

        public static bool IsScheduled(ConfigEntryBase e, out object value) => _scheduled.TryGetValue(e, out value);

        /// <summary>Host: the changes that take effect now are applied and sent to everyone; the rest wait for their level or run.</summary>
        public static void Apply(Dictionary<ConfigEntryBase, object> changes)
        {
            var now = new Dictionary<ConfigEntryBase, object>();
            int waiting = 0;
            foreach (var kv in changes)
            {
                if (EffectiveTiming(kv.Key) == When.Now) { _scheduled.Remove(kv.Key); now[kv.Key] = kv.Value; }
                else if (Equals(kv.Value, kv.Key.BoxedValue)) _scheduled.Remove(kv.Key);
                else { _scheduled[kv.Key] = kv.Value; waiting++; }
            }
            if (now.Count > 0) SettingsSync.HostApply(now);
            if (waiting > 0) Plugin.Log.LogInfo($"[settings] {waiting} change(s) wait for the next level / run ({_scheduled.Count} waiting in all).");
        }

        static void Flush(bool runStart)
        {
            if (_scheduled.Count == 0 || !Game.IsMaster()) return;
            var due = new Dictionary<ConfigEntryBase, object>();
            foreach (var kv in _scheduled)
                if (runStart || TimingOf(kv.Key) == When.NextLevel) due[kv.Key] = kv.Value;
            if (due.Count == 0) return;
            foreach (var e in due.Keys) _scheduled.Remove(e);
            Plugin.Log.LogInfo($"[settings] {due.Count} waiting change(s) take effect at the {(runStart ? "new run" : "level start")}.");
            SettingsSync.HostApply(due);
        }

        /// <summary>A level starts: the changes waiting for it take effect.</summary>
        public static void OnLevelStart() { if (Game.InLevel()) Flush(false); }

        /// <summary>A run ends / starts over: every waiting change takes effect.</summary>
        public static void OnRunReset() => Flush(true);

        // ---- confirmations ------------------------------------------------------------------------

        static readonly Dictionary<int, (int version, string mod)> _acks = new Dictionary<int, (int, string)>();
        static readonly HashSet<int> _toldMismatch = new HashSet<int>();

        /// <summary>Host: a client confirmed settings version <paramref name="version"/>, running RepoRPG <paramref name="modVersion"/>.</summary>
        public static void OnAck(int actor, int version, string modVersion)
        {
            _acks[actor] = (_acks.TryGetValue(actor, out var old) ? Mathf.Max(old.version, version) : version, modVersion ?? "");
            if (modVersion == "" || modVersion == Plugin.Version || !_toldMismatch.Add(actor)) return;
            bool kick = Plugin.Cfg.VersionMismatch.Value == MismatchMode.Kick;
            Plugin.Log.LogWarning($"[settings] {Net.PlayerNameOf(actor)} runs RepoRPG {modVersion}, this is {Plugin.Version}: "
                + (kick ? "removed from the room (Lobby/VersionMismatch = Kick)." : "their mod is paused in this lobby."));
            if (kick) Net.Kick(actor);
        }

        public static bool HasAck(int actor) => _acks.ContainsKey(actor);

        /// <summary>Clients running this same version that confirmed at least this settings version.</summary>
        public static int AckedCount(int version)
        {
            int n = 0;
            foreach (var a in _acks.Values) if (a.version >= version && (a.mod == "" || a.mod == Plugin.Version)) n++;
            return n;
        }

        public static void Forget(int actor) { _acks.Remove(actor); _toldMismatch.Remove(actor); }

        // ---- presets ------------------------------------------------------------------------------

        static string Folder => Path.Combine(ClassDatabase.Folder, "presets");
        static string DefaultFile => Path.Combine(Folder, "default.txt");
        const string Ext = ".cfg";

        static List<PresetInfo> _presets;
        static float _scannedAt = -99f;
        static string _default;

        /// <summary>The saved presets by name (re-read from the folder at most every 2 seconds; unchanged files keep their entry).</summary>
        public static List<PresetInfo> PresetList()
        {
            float now = Time.unscaledTime;
            if (_presets != null && now - _scannedAt < 2f) return _presets;
            _scannedAt = now;
            var old = _presets ?? new List<PresetInfo>();
            var list = new List<PresetInfo>();
            try
            {
                if (Directory.Exists(Folder))
                    foreach (var path in Directory.GetFiles(Folder, "*" + Ext))
                    {
                        var stamp = File.GetLastWriteTimeUtc(path);
                        var had = old.Find(p => p.Path == path && p.Stamp == stamp);
                        list.Add(had ?? Read(path, stamp));
                    }
            }
            catch (Exception e) { Game.WarnOnce("[presets] couldn't list " + Folder + ": " + e.Message); }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return _presets = list;
        }

        static void Rescan() => _scannedAt = -99f;

        public static int PresetCount => PresetList().Count;

        public static PresetInfo Find(string name)
        {
            name = CleanName(name ?? "");
            return PresetList().Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A name usable as a file name: letters, digits, spaces and - _ ( ) . , ' kept, at most 40 characters.</summary>
        public static string CleanName(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in name ?? "")
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '(' || ch == ')' || ch == '.' || ch == ',' || ch == '\'') sb.Append(ch);
                else if (char.IsWhiteSpace(ch) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            string s = sb.ToString().Trim().Trim('.').Trim();
            return s.Length > 40 ? s.Substring(0, 40).Trim() : s;
        }

        static PresetInfo Read(string path, DateTime stamp)
        {
            var p = new PresetInfo { Name = Path.GetFileNameWithoutExtension(path), Path = path, Stamp = stamp };
            p.Saved = stamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            try
            {
                string section = null;
                int n = 0;
                foreach (var raw in File.ReadAllLines(path))
                {
                    n++;
                    string t = raw.Trim();
                    if (t == "" || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2).Trim(); continue; }
                    int eq = t.IndexOf('=');
                    if (eq <= 0 || section == null)
                    {
                        p.Detail = $"line {n} isn't a setting: '{(t.Length > 30 ? t.Substring(0, 30) + "..." : t)}'";
                        return p;
                    }
                    p.Values[section + "/" + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
                if (p.Values.Count == 0) { p.Detail = "no settings in it"; return p; }
                int changed = 0;
                string diff = "";
                foreach (var kv in p.Values)
                {
                    var e = EntryOf(kv.Key);
                    var v = Parse(e, kv.Value);
                    if (v == null) continue;
                    if (!Equals(v, e.DefaultValue)) changed++;
                    if (v is DifficultyPreset dp) diff = ", difficulty " + dp;
                }
                p.Valid = true;
                p.Detail = p.Values.Count + " settings, " + changed + " off their default" + diff;
            }
            catch (Exception e) { p.Detail = "unreadable: " + e.Message; }
            return p;
        }

        /// <summary>Saves the current host settings, pending changes (and scheduled ones) included, as a preset.</summary>
        public static bool Save(string name, Dictionary<ConfigEntryBase, object> pending)
        {
            name = CleanName(name);
            if (name == "") return false;
            try
            {
                var sb = new StringBuilder();
                sb.Append("## RepoRPG host settings preset '").Append(name).Append("' (RepoRPG ").Append(Plugin.Version).Append(")\n");
                sb.Append("## Saved ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append("; values as in BepInEx/config.\n");
                foreach (var (group, _, entries) in Entries())
                {
                    sb.Append("\n[").Append(group).Append("]\n");
                    foreach (var e in entries)
                    {
                        object v = pending != null && pending.TryGetValue(e, out var pv) ? pv : IsScheduled(e, out var sv) ? sv : e.BoxedValue;
                        sb.Append(e.Definition.Key).Append(" = ").Append(TomlOf(e, v)).Append('\n');
                    }
                }
                Directory.CreateDirectory(Folder);
                var old = Find(name);
                if (old != null && old.Name != name) File.Delete(old.Path);   // same name, new casing
                File.WriteAllText(Path.Combine(Folder, name + Ext), sb.ToString());
                Rescan();
                Plugin.Log.LogInfo($"[presets] saved '{name}'.");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[presets] couldn't save '{name}': {e.Message}"); return false; }
        }

        /// <summary>Stages a preset's values as pending changes (a value already in effect drops out of pending);
        /// returns how many differ, or -1 when the preset can't be read.</summary>
        public static int Load(string name, Dictionary<ConfigEntryBase, object> pending)
        {
            var p = Find(name);
            if (p == null || !p.Valid) return -1;
            int changed = 0, bad = 0;
            foreach (var kv in p.Values)
            {
                var e = EntryOf(kv.Key);
                var v = Parse(e, kv.Value);
                if (v == null) { bad++; continue; }
                object cur = IsScheduled(e, out var s) ? s : e.BoxedValue;
                if (Equals(v, cur)) pending.Remove(e);
                else { pending[e] = v; changed++; }
            }
            Plugin.Log.LogInfo($"[presets] '{p.Name}' loaded: {changed} change(s) pending until Apply"
                + (bad > 0 ? $", {bad} value(s) skipped (unknown setting or not allowed)." : "."));
            return changed;
        }

        public static bool Delete(string name)
        {
            var p = Find(name);
            if (p == null) return false;
            try
            {
                File.Delete(p.Path);
                if (string.Equals(DefaultName, p.Name, StringComparison.OrdinalIgnoreCase)) SetDefault("");
                Rescan();
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[presets] couldn't delete '{p.Name}': {e.Message}"); return false; }
        }

        /// <summary>Renames a preset; an existing preset under the new name is replaced only with <paramref name="replace"/>.</summary>
        public static bool Rename(string from, string to, bool replace)
        {
            var src = Find(from);
            to = CleanName(to);
            if (src == null || to == "") return false;
            var dst = Find(to);
            try
            {
                if (dst != null && dst != src)
                {
                    if (!replace) return false;
                    File.Delete(dst.Path);
                }
                string target = Path.Combine(Folder, to + Ext), tmp = target + ".tmp";
                File.Move(src.Path, tmp);   // by way of a temporary name, so a change of case alone works too
                File.Move(tmp, target);
                if (string.Equals(DefaultName, src.Name, StringComparison.OrdinalIgnoreCase)) SetDefault(to);
                Rescan();
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[presets] couldn't rename '{src.Name}' to '{to}': {e.Message}"); Rescan(); return false; }
        }

        /// <summary>The preset applied when hosting a new lobby ("" = none).</summary>
        public static string DefaultName
        {
            get
            {
                if (_default != null) return _default;
                try { _default = File.Exists(DefaultFile) ? File.ReadAllText(DefaultFile).Trim() : ""; }
                catch { _default = ""; }
                return _default;
            }
        }

        public static void SetDefault(string name)
        {
            _default = CleanName(name ?? "");
            try
            {
                if (_default == "") { if (File.Exists(DefaultFile)) File.Delete(DefaultFile); }
                else { Directory.CreateDirectory(Folder); File.WriteAllText(DefaultFile, _default + "\n"); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[presets] couldn't save the default preset: " + e.Message); }
        }

        static string _room;

        /// <summary>Every frame: when this machine starts hosting a new lobby (room), the default preset is applied once.</summary>
        public static void TickDefault()
        {
            string room = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name ?? "" : "";
            if (room == _room) return;
            _room = room;
            if (room == "" || !PhotonNetwork.IsMasterClient || DefaultName == "") return;
            var changes = new Dictionary<ConfigEntryBase, object>();
            int n = Load(DefaultName, changes);
            if (n < 0) { Plugin.Log.LogWarning($"[presets] the default preset '{DefaultName}' can't be read: not applied."); return; }
            if (n > 0) Apply(changes);
            Plugin.Log.LogInfo($"[presets] new lobby: default preset '{DefaultName}' applied ({n} change(s)).");
        }
    }
}
