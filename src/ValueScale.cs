/*
 * Keeps a catalog of valuables (cleaned name, source, size, value range) and rescales each
 * valuable's dollar value on the host the first time it is rolled. The catalog is copied from
 * InterestingLevels' static catalog when that type exists, otherwise gathered from the valuable
 * presets of RunManager's levels, and Finish derives the top vanilla value per size from it. The
 * Harmony patch calls OnRolled only on a valuable's first roll. OnRolled builds the catalog if
 * needed, tracks per-level totals and multiplies the roll by the normalization factor, the
 * multiplier and the market factor. All state is static and shared between the build paths, the
 * report and the rolling code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    // =========================================================================
    // Makes modded valuables roughly match the game's vanilla values.
    //
    // A modded valuable whose top value is above ValueMaxAboveVanilla times the highest vanilla value of its
    // size is scaled down to that cap; a valuable at or below the cap is left alone, and a vanilla one always
    // is. Every rolled value is then multiplied by ValueMultiplier (and the market's factor). The catalog comes
    // from InterestingLevels when it's installed, otherwise from the levels' own valuable presets.
    // =========================================================================
    internal static class ValueScale
    {
        /// <summary>
        /// The index is the size ordinal 0 to 6 used by VanillaTop, Item.Size and the order of the
        /// preset lists in CollectRefs; catalog size names are matched against these with spaces
        /// ignored.
        /// </summary>
        public static readonly string[] SizeNames = { "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "Very tall" };

        /// <summary>
        /// One catalog row; Vanilla is true only when Source is exactly "vanilla", and Size indexes
        /// SizeNames.
        /// </summary>
        public sealed class Item
        {
            public string Name = "";
            public string Source = "vanilla";
            public int Size;
            public float Min, Max;
            public bool Vanilla => Source == "vanilla";
        }

        /// <summary>
        /// Keys are cleaned names compared without case; one Item can sit under two keys (its name
        /// and its key's last segment), which is why Report dedups by reference.
        /// </summary>
        static readonly Dictionary<string, Item> ByName = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Highest Max among vanilla items of each size, rebuilt by Finish; 0 means that size has
        /// no vanilla reference, so nothing of that size is normalized.
        /// </summary>
        static readonly float[] VanillaTop = new float[7];
        static string _from = "";
        /// <summary>
        /// Starts at -1 so the first refresh always counts as a change, since a real count is never
        /// negative.
        /// </summary>
        static int _ilPriced = -1;            // IL entries with a real price at the last load
        /// <summary>
        /// _building stops a second BuildSlowly from starting while one runs; once _built is set,
        /// only PreferInterestingLevels can load the catalog again.
        /// </summary>
        static bool _built, _building;
        static bool _fromIl;                  // the catalog in use came from InterestingLevels

        /// <summary>
        /// Starts at int.MinValue so the first roll of a session is treated as a new level.
        /// </summary>
        static int _levelKey = int.MinValue;

        /// <summary>
        /// The config string that _leave was parsed from; its starting value makes LeftAlone parse
        /// the list on its first call.
        /// </summary>
        static string _leaveFor = "\u0001";
        static string[] _leave = Array.Empty<string>();

        /// <summary>
        /// Stamp of the settings behind the last report; Finish clears it so a rebuilt catalog is
        /// always reported again.
        /// </summary>
        static string _reportFor = "";

        static ModConfig C => Plugin.Cfg;

        public static bool Ready => _built;

        public static Item Find(string cleanName)
        {
            return ByName.TryGetValue(cleanName, out var it) ? it : null;
        }

        public static float VanillaTopOf(int size) => size >= 0 && size < VanillaTop.Length ? VanillaTop[size] : 0f;
        public static IEnumerable<Item> AllItems => ByName.Values;
        public static string CleanName(string raw) => Clean(raw);
        public static string ShortName(string name) => (name ?? "").Replace("Valuable ", "").Trim();
        /// <summary>
        /// Mean scaled value of the valuables rolled on the current level; 0 before any roll.
        /// </summary>
        public static float LevelAverage => _seen > 0 ? (float)(_after / _seen) : 0f;

        // ----------------------------------------------------------------------------------- catalog
        public static IEnumerator BuildSlowly()
        {
            // Coroutine: the catalog copy is tried at once; otherwise the preset entries are
            // gathered at once and added over several frames.
            if (_built || _building) yield break;
            _building = true;
            bool vanillaDone = false;
            try { vanillaDone = FromInterestingLevels(); }
            catch (Exception ex) { Plugin.Log.LogInfo($"[valuables] InterestingLevels' catalog couldn't be read ({ex.GetBaseException().Message}); building our own."); }
            if (vanillaDone) { Finish(); yield break; }

            var refs = new List<(object pref, int size)>();
            bool ok = false;
            try { CollectRefs(refs); ok = true; }
            catch (Exception ex) { Plugin.Log.LogWarning($"[valuables] the level list couldn't be read: {ex.GetBaseException().Message}"); }
            // Clears _building without setting _built, so a later BuildSlowly or EnsureNow can try
            // again.
            if (!ok || refs.Count == 0)
            {
                // Leave the catalog waiting on something it might be able to use later.
                _building = false;
                yield break;
            }

            float t0 = Time.realtimeSinceStartup;
            for (int i = 0; i < refs.Count; i++)
            {
                // Each listing is wrapped on its own, so one that throws is skipped and the rest
                // are still added.
                try { AddRef(refs[i].pref, refs[i].size); } catch { }
                // Yields after every eighth entry (i = 7, 15, 23...).
                if (i % 8 == 7) yield return null;     // stay responsive on a big setup
            }
            _from = $"built from the levels' valuable lists ({refs.Count} entries, {Time.realtimeSinceStartup - t0:0.0} s)";
            Finish();
        }

        public static void EnsureNow()
        {
            // Synchronous build, used by OnRolled when a roll comes before the coroutine has
            // finished; AddRef skips names already present, so entries a partial BuildSlowly added
            // are not doubled.
            if (_built) return;
            try
            {
                if (!FromInterestingLevels())
                {
                    var refs = new List<(object pref, int size)>();
                    CollectRefs(refs);
                    foreach (var r in refs) { try { AddRef(r.pref, r.size); } catch { } }
                    _from = $"built from the levels' valuable lists ({refs.Count} entries, at level start)";
                }
                Finish();
            }
            catch (Exception ex)
            {
                _built = true;   // don't keep trying -- values will just not be normalized this session
                Plugin.Log.LogWarning($"[valuables] no valuable catalog ({ex.GetBaseException().Message}): values aren't normalized this session (ValueMultiplier still applies).");
            }
        }

        public static void PreferInterestingLevels()
        {
            // Acts only once a catalog exists and the InterestingLevels type is loaded.
            if (!_built || HarmonyLib.AccessTools.TypeByName("InterestingLevels.Catalog") == null) return;
            if (_fromIl) { RefreshFromInterestingLevels(); return; }     // its own prices may have finished loading by now
            // On success FromInterestingLevels writes over ByName without clearing it, so its
            // entries overlay the preset-built ones; this copy and _from are put back if the load
            // fails or throws.
            var before = new Dictionary<string, Item>(ByName, StringComparer.OrdinalIgnoreCase);
            string from = _from;
            bool ok = false;
            try { ok = FromInterestingLevels(); } catch { ok = false; }
            // Finish recomputes the vanilla tops from the merged catalog and reports it.
            if (ok) { Plugin.Log.LogInfo($"[valuables] switching to InterestingLevels' catalog (was {from}); from the next valuables spawned."); Finish(); }
            else { ByName.Clear(); foreach (var kv in before) ByName[kv.Key] = kv.Value; _from = from; }
        }

        /// <summary>Reloads InterestingLevels' catalog and rebuilds only when the number of priced entries
        /// has changed since the last load.</summary>
        static void RefreshFromInterestingLevels()
        {
            try { if (!FromInterestingLevels()) return; } catch { return; }
            // Counts priced entries per key, so an item stored under two keys counts twice; only a
            // change in the count triggers a rebuild.
            int priced = 0;
            foreach (var it in ByName.Values)
                if (it.Max > 0) priced++;
            if (priced == _ilPriced) return;
            _ilPriced = priced;
            Finish();
        }

        static void Finish()
        {
            _built = true;
            _building = false;
            // The tops are rebuilt from scratch, e.g. vanilla Small items with Max 2000 and 3500
            // give VanillaTop[1] = 3500.
            Array.Clear(VanillaTop, 0, VanillaTop.Length);
            foreach (var it in ByName.Values)
                if (it.Vanilla && it.Size >= 0 && it.Size < VanillaTop.Length)
                    VanillaTop[it.Size] = Mathf.Max(VanillaTop[it.Size], it.Max);
            int modded = 0;
            foreach (var it in ByName.Values) if (!it.Vanilla) modded++;
            Plugin.Log.LogInfo($"[valuables] catalog: {ByName.Count} valuables ({modded} modded), {_from}. Vanilla top value per size: " + string.Join(", ", Sizes()));
            _reportFor = "";            // re-ranked
            // Runs right after _reportFor was cleared, so a report is always written here.
            Report();
        }

        static IEnumerable<string> Sizes()
        {
            // Yields one entry per size, e.g. "Small $3,500".
            for (int i = 0; i < SizeNames.Length; i++) yield return SizeNames[i] + " $" + VanillaTop[i].ToString("N0");
        }

        // ----------------------------------------------------------------------------- walking levels
        // Works through RunManager's own fields.
        static void CollectRefs(List<(object pref, int size)> into)
        {
            var run = RunManager.instance;
            if (run == null) return;
            var levels = Game.Get<IList>(run, "levels", null);
            if (levels == null) return;
            // presets keeps a preset shared by several levels from being walked twice; seen keeps
            // each listing to one entry, with the size of the first list it was found in.
            var presets = new HashSet<object>();
            var seen = new HashSet<object>();
            // Only the presets' seven size lists are walked; entries that sit in none of them aren't priced.
            string[] fields = { "tiny", "small", "medium", "big", "wide", "tall", "veryTall" };
            foreach (var lvl in levels)
            {
                if (lvl == null) continue;
                var refs = Game.Get<IList>(lvl, "ValuablePresets", null);
                if (refs == null) continue;
                foreach (var pset in refs)
                {
                    if (pset == null || !presets.Add(pset)) continue;
                    for (int f = 0; f < fields.Length; f++)
                    {
                        var arr = Game.Get<IList>(pset, fields[f], null);
                        if (arr == null) continue;
                        foreach (var pref in arr)
                        {
                            if (pref == null || !seen.Add(pref)) continue;
                            // f doubles as the size ordinal because the field order matches
                            // SizeNames.
                            into.Add((pref, f));
                        }
                    }
                }
            }
        }

        static void AddRef(object pref, int size)
        {
            // Reads "Prefab" as a property or field of the listing; a listing without one is
            // skipped.
            var prefab = Prop<GameObject>(pref, "Prefab");
            if (prefab == null) return;
            var prefabItem = prefab.GetComponent<ValuableObject>();
            if (prefabItem == null || prefabItem.valuePreset == null) return;   // broken listing -- it fails at spawn too
            string name = Clean(prefab.name);
            // The first listing with a given cleaned name wins; later ones are ignored.
            if (ByName.ContainsKey(name)) return;
            string source = "vanilla";
            // Source is the bundle's cleaned name when there is a bundle, otherwise the REPOLib
            // label when REPOLib registered that name, otherwise "vanilla".
            var bundle = Prop<UnityEngine.Object>(pref, "Bundle");
            if (bundle != null) source = Clean(bundle.name);
            else if (RepoLibNames().Contains(name)) source = "REPOLib (mod unknown)";
            // The component's volume type takes precedence over the position of the list the entry
            // came from.
            int realSize = VolumeOf(prefabItem, size);
            ByName[name] = new Item
            {
                Name = name,
                Source = source,
                Size = realSize,
                Min = prefabItem.valuePreset.valueMin,
                Max = prefabItem.valuePreset.valueMax
            };
        }

        static int VolumeOf(ValuableObject vo, int fallback)
        {
            try
            {
                var v = AccessTools.Field(typeof(ValuableObject), "volumeType")?.GetValue(vo);
                // The enum is turned into an int and clamped, so 9 would become 6; a missing field
                // or a failed read gives the list-based fallback.
                return v != null ? Mathf.Clamp(Convert.ToInt32(v), 0, 6) : fallback;
            }
            catch { return fallback; }
        }

        static T Prop<T>(object o, string name) where T : class
        {
            try
            {
                // Tries a non-indexed property first, then a field of that name; a value of
                // another type, or any reflection error, gives null.
                var p = o.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(o) as T;
                return o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(o) as T;
            }
            catch { return null; }
        }

        // Names of the valuables REPOLib has registered, so bundle-less ones can still be told apart from vanilla.
        static HashSet<string> _repoLib;
        static HashSet<string> RepoLibNames()
        {
            // Built once and cached even when empty or cut short by an error, so names registered
            // later are not seen.
            if (_repoLib != null) return _repoLib;
            _repoLib = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var t = AccessTools.TypeByName("REPOLib.Modules.Valuables");
                if (t == null) return _repoLib;
                foreach (var m in t.GetMembers(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (m is not System.Reflection.PropertyInfo && m is not System.Reflection.FieldInfo) continue;
                    // Keeps only static members whose names contain "Registered" but not
                    // "Initial".
                    if (m.Name.IndexOf("Registered", StringComparison.OrdinalIgnoreCase) < 0 ||
                        m.Name.IndexOf("Initial", StringComparison.OrdinalIgnoreCase) >= 0) continue;   // registered collections, not the initial ones
                    object val = (m is System.Reflection.PropertyInfo p && p.GetIndexParameters().Length == 0) ? p.GetValue(null) : (m as System.Reflection.FieldInfo)?.GetValue(null);
                    // Strings are excluded because they also enumerate, as characters.
                    if (val is not IEnumerable en || val is string) continue;
                    foreach (var item in en)
                    {
                        if (item is GameObject go) _repoLib.Add(Clean(go.name));
                        else if (item is Component c) _repoLib.Add(Clean(c.gameObject.name));
                        else if (item != null)
                        {
                            // a lookup entry: take its key, then whatever object or prefab it holds
                            object v = item;
                            var t2 = item.GetType();
                            // For a dictionary entry the key is used, and the item itself only
                            // when the key is null; a key that is neither a GameObject, a
                            // Component nor something with a Prefab adds nothing.
                            if (t2.IsGenericType && t2.GetGenericTypeDefinition() == typeof(KeyValuePair<,>)) v = t2.GetProperty("Key")?.GetValue(item) ?? item;
                            var g = v as GameObject ?? (v as Component)?.gameObject ?? Prop<GameObject>(v, "Prefab");
                            if (g != null) _repoLib.Add(Clean(g.name));
                        }
                    }
                }
            }
            catch { }
            return _repoLib;
        }

        // ----------------------------------------------------------------------------- InterestingLevels
        static bool FromInterestingLevels()
        {
            // InterestingLevels keeps its own catalog of every valuable with its prices; copy it when present.
            var type = AccessTools.TypeByName("InterestingLevels.Catalog");
            // Entries is a static field read by reflection; for a dictionary only its values are
            // walked, otherwise the field itself must be a sequence.
            if (type == null) return false;
            var entries = AccessTools.Field(type, "Entries")?.GetValue(null);
            IEnumerable list = entries as IDictionary is IDictionary d ? d.Values : entries as IEnumerable;
            if (list == null) return false;
            int count = 0;
            foreach (var e in list)
            {
                if (e == null) continue;
                string name = Clean(Game.Get<string>(e, "Name", "") ?? "");
                string key = Game.Get<string>(e, "Key", "") ?? "";
                // Falls back to the text after the key's last '/', e.g. "a/b/Vase" gives "Vase"; a
                // key without '/' is used whole.
                if (name == "" && key != "") name = Clean(key.Substring(key.LastIndexOf('/') + 1));
                if (name == "" || Game.Get<bool>(e, "Broken", false)) continue;
                var sz = AccessTools.Field(e.GetType(), "Size")?.GetValue(e);
                // A string size is matched against SizeNames without spaces or case, so "VeryTall"
                // finds "Very tall"; a number or enum is converted directly; anything else gives
                // -1 and the entry is skipped.
                int sizeOrd = sz is string sizeName
                    ? Array.FindIndex(SizeNames, x => x.Replace(" ", "").Equals(sizeName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                    : (sz != null ? Convert.ToInt32(sz) : -1);
                if (sizeOrd < 0 || sizeOrd > 6) continue;
                string src = Game.Get<string>(e, "Source", "vanilla") ?? "vanilla";
                // An empty source also counts as vanilla, so which items count as vanilla depends
                // only on the catalog's Source field.
                var item = new Item { Name = name, Source = src == "" ? "vanilla" : src, Size = sizeOrd,
                    Min = Num(e, "ValueMin"), Max = Num(e, "ValueMax") };
                ByName[name] = item;
                if (key != "") ByName[Clean(key.Substring(key.LastIndexOf('/') + 1))] = item;   // also under the key's last segment
                count++;
            }
            // An empty catalog counts as not ready; the caller falls back to the levels' own valuable lists.
            if (count == 0)
            {
                // Clears all of ByName, including entries that were there before this call.
                ByName.Clear();
                return false;
            }
            _from = $"from InterestingLevels' catalog ({count} entries)";
            // From now on, PreferInterestingLevels takes the refresh path.
            _fromIl = true;
            return true;
        }

        static float Num(object o, string field)
        {
            try
            {
                var v = AccessTools.Field(o.GetType(), field)?.GetValue(o);
                // A missing or non-numeric field gives 0, and a Max of 0 makes FactorFor leave the
                // item unchanged.
                return v != null ? Convert.ToSingle(v) : 0f;
            }
            catch { return 0f; }
        }

        // Prefab names get a " (Clone)" tail; key on the name without it.
        static string Clean(string s)
        {
            // Cuts at the first "(Clone)" along with everything after it, e.g. "Vase (Clone)"
            // gives "Vase"; null gives "".
            s = (s ?? "").Trim();
            int i = s.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i >= 0) s = s.Substring(0, i).Trim();
            return s;
        }

        // ----------------------------------------------------------------------------- the factor
        public static float FactorFor(Item it, out string why)
        {
            // Example: VanillaTop Small 3500 and ValueMaxAboveVanilla 1.5 give a cap of 5250; a
            // modded small item with Max 10500 gets 0.5, and one with Max 5000 gets 1. Because of
            // the clamp, the cap is never below vanilla's top.
            why = "";
            if (!C.ValueNormalize.Value || it.Vanilla) return 1f;
            if (LeftAlone(it)) { why = "LeaveAlone"; return 1f; }
            float top = it.Size >= 0 && it.Size < VanillaTop.Length ? VanillaTop[it.Size] : 0f;
            // With no vanilla reference for the size, or no price, the item is left unchanged.
            if (top <= 0f || it.Max <= 0f) return 1f;
            float cap = top * Mathf.Clamp(C.ValueMaxAboveVanilla.Value, 1f, 10f);
            if (it.Max <= cap) return 1f;
            why = $"top ${it.Max:N0} > {C.ValueMaxAboveVanilla.Value:0.##}x vanilla {SizeNames[it.Size].ToLowerInvariant()} top ${top:N0}";
            return cap / it.Max;
        }

        static bool LeftAlone(Item it)
        {
            // The setting is split on ',' or ';', trimmed, with empty pieces dropped, and the
            // parse is cached until the string changes.
            var s = C.ValueLeaveAlone.Value ?? "";
            if (s != _leaveFor)
            {
                _leaveFor = s;
                var parts = new List<string>();
                foreach (var p in s.Split(new[] { ',', ';' }))
                {
                    string t = p.Trim();
                    if (t != "") parts.Add(t);
                }
                _leave = parts.ToArray();
            }
            // Case-insensitive substring match on source or name, e.g. "gold" matches "Gold Bar".
            foreach (var frag in _leave)
                if (it.Source.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    it.Name.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static float Multiplier => Mathf.Clamp(C.ValueMultiplier.Value, 0.25f, 3f);

        // ----------------------------------------------------------------------------- applying
        public static void OnRolled(ValuableObject v)
        {
            // Runs only on the master client; values with a nonzero override, and rolls of 0 or
            // less, are left as they are.
            if (v == null || !Game.IsMaster()) return;
            if (Game.Get<int>(v, "dollarValueOverride", 0) != 0) return;
            float rolledRaw = Game.Get<float>(v, "dollarValueCurrent", 0f);
            if (rolledRaw <= 0f) return;

            // NoteLevel runs before the counters change, so this roll is counted in the right
            // level's totals.
            EnsureNow();
            NoteLevel();
            float factor = 1f;
            string name = Clean(v.gameObject.name);
            // A name missing from the catalog keeps a factor of 1 but still gets the multiplier
            // and the market factor.
            if (ByName.TryGetValue(name, out var it)) factor = FactorFor(it, out _);
            float total = factor * Multiplier * Market.ValueMult(name);

            _seen++;
            _before += rolledRaw;
            // When the product is within 0.001 of 1, the roll is kept exactly as it is, with no
            // rounding.
            if (Mathf.Abs(total - 1f) < 0.001f) { _after += rolledRaw; return; }

            // Example: raw 4370 times 0.5 gives 21.85 hundreds, which rounds to 22, so 2200; the
            // result is never below 100.
            float rolled = Mathf.Max(100f, Mathf.Round(rolledRaw * total / 100f) * 100f);   // the game's own shape: whole hundreds
            Game.Set(v, "dollarValueOriginal", rolled);
            Game.Set(v, "dollarValueCurrent", rolled);
            _after += rolled;
            // Counts only normalized items, not ones changed just by the multiplier or the market.
            if (factor < 0.999f) _scaled++;
        }

        /// <summary>Detects a new level by the level generator's instance id (0 when there is none) and
        /// flushes the previous level's totals when it changes.</summary>
        static void NoteLevel()
        {
            // Market.HostEnsureCurrent runs on each level change, before the previous level's
            // totals are flushed.
            int key = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (key == _levelKey) return;
            Market.HostEnsureCurrent();
            FlushLevel();
            _levelKey = key;
        }

        static int _seen;
        static double _before, _after;
        static int _scaled;

        public static void FlushLevel()
        {
            // Logs the ratio of scaled to raw totals, e.g. 100000 to 80000 shows x0.80, then
            // resets the counters.
            if (_seen > 0)
                Plugin.Log.LogInfo($"[valuables] {_seen} valuables rolled ${_before:N0} -> ${_after:N0} (x{(_before > 0 ? _after / _before : 1):0.00}; {_scaled} overpriced modded ones normalized, value multiplier x{Multiplier:0.##}).");
            _seen = _scaled = 0; _before = _after = 0;
        }

        /// <summary>A count times the value multiplier, at least 1 when the count is positive.</summary>
        public static int Budget(int k)
        {
            // Example: with a multiplier of 0.25, k = 3 gives 0.75, which rounds to 1, and k = 5
            // gives 1.25, which rounds to 1; zero or negative k is returned unchanged.
            try { return k <= 0 ? k : Math.Max(1, Mathf.RoundToInt(k * Multiplier)); }
            catch { return k; }
        }

        public static void Report()
        {
            if (!_built) return;
            // Includes the catalog size, so a reload that changes the entry count also produces a
            // new report.
            string configStamp = $"{C.ValueNormalize.Value}|{C.ValueMaxAboveVanilla.Value}|{C.ValueMultiplier.Value}|{C.ValueLeaveAlone.Value}|{ByName.Count}";
            if (configStamp == _reportFor) return;
            _reportFor = configStamp;
            var rows = new List<(Item it, float factor, string why)>();
            // Dedups by reference, since one Item can sit under two keys.
            var seen = new HashSet<Item>();
            foreach (var it in ByName.Values)
                if (seen.Add(it)) { rows.Add((it, FactorFor(it, out var why), why)); }
            // Sorting by ascending factor puts the strongest cuts first; the log loop below stops
            // at the first unchanged row because of this.
            rows.Sort((a, b) => a.factor.CompareTo(b.factor));
            float mult = Multiplier;
            var sb = new StringBuilder();
            sb.Append($"RepoRPG valuable values (1.0.88). Normalize {(C.ValueNormalize.Value ? "on" : "off")}, up to {C.ValueMaxAboveVanilla.Value:0.##}x vanilla's top value per size, value multiplier x{mult:0.##}, leave alone: '{C.ValueLeaveAlone.Value}'.\n");
            sb.Append($"Catalog {_from}.\nVanilla top value per size: {string.Join(", ", Sizes())}.\n\n");
            sb.Append("Valuable | Source | Size | Value range | After | Factor | Why\n");
            int changed = 0;
            foreach (var (it, factor, why) in rows)
            {
                // The After and Factor columns include the multiplier but not the market factor;
                // changed counts only normalized rows.
                float f = factor * mult;
                if (factor < 0.999f) changed++;
                sb.Append($"{it.Name} | {it.Source} | {SizeNames[Mathf.Clamp(it.Size, 0, 6)]} | ${it.Min:N0}-${it.Max:N0} | ${it.Min * f:N0}-${it.Max * f:N0} | x{f:0.###} | {why}\n");
            }
            try
            {
                string path = System.IO.Path.Combine(ClassDatabase.Folder, "valuable-report.txt");
                System.IO.File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo($"[valuables] {changed} of {rows.Count} valuables are normalized (full list: {path}). Biggest changes:");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[valuables] couldn't write the report: {ex.Message}"); }
            int shown = 0;
            foreach (var (it, factor, _) in rows)
            {
                // Stops at the first row that is not reduced, and after 15 lines.
                if (factor >= 0.999f) break;
                if (shown++ >= 15) break;
                float f = factor * mult;
                Plugin.Log.LogInfo($"[valuables]   {it.Name} ({it.Source}, {SizeNames[Mathf.Clamp(it.Size, 0, 6)].ToLowerInvariant()}): ${it.Min:N0}-${it.Max:N0} -> ${it.Min * f:N0}-${it.Max * f:N0} (x{f:0.###})");
            }
        }
    }

    [HarmonyPatch]
    internal static class ValueScalePatch
    {
        /// <summary>
        /// Resolved by reflection; Prepare skips the patch when this method or the override field
        /// is absent.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(ValuableObject), "DollarValueSetLogic");

        // No DollarValueSetLogic or dollarValueOverride in this game version, nothing to patch.
        [HarmonyPrepare]
        static bool Prepare() => TargetMethod() != null && AccessTools.Field(typeof(ValuableObject), "dollarValueOverride") != null;

        [HarmonyPrefix]
        static void Prefix(ValuableObject __instance, out bool __state)
        {
            // Reads the set flag before the original runs and defaults to true, so a failed read
            // means no scaling.
            __state = true;
            try { __state = Game.Get<bool>(__instance, "dollarValueSet", true); } catch { }
        }

        /// <summary>Scales the value right after it has been rolled for the first time.</summary>
        [HarmonyPostfix]
        static void Postfix(ValuableObject __instance, bool __state)
        {
            // Scales only when the flag was false before the call, that is on the first roll, and
            // only while Guard.On allows it; exceptions go to Guard.Fail.
            if (__state || !Guard.On("ValueScalePatch")) return;
            try { ValueScale.OnRolled(__instance); }
            catch (Exception ex) { Guard.Fail("ValueScalePatch", ex); }
        }
    }
}
