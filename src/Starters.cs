/*
 * Keeps a per-class starter definition table, filled by Load from a gear pack, and uses it in two
 * ways. Make turns a definition into a free gear item by rolling a normal item for the slot and
 * replacing everything but its base stat. Describe and Is recognise such items by their starter
 * field. HostTick, run on the host during a level, gives each living player their class's tool
 * once per run key and Steam id: FindItem looks the tool up in the game's item dictionary, Spawn
 * places the copies, and 25 Scrap is granted when none could be placed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;

namespace RepoRPG
{
    // Default loadouts, by class: 1 free unique gear item, plus an optional tool - a game item (revive
    // baton...) given once per run, when that class is first alive after a level starts.
    internal static class Starters
    {
        public const string Hex = "#8fd18f";

        static readonly Dictionary<string, StarterDef> ByClass = new Dictionary<string, StarterDef>();
        /// <summary>
        /// The key holds the run and the player but not the class, so a class switch later in the
        /// same run gives no second tool.
        /// </summary>
        static readonly HashSet<string> ToolsGiven = new HashSet<string>(); // "<runKey>#<steamId>"

        public static bool GearOn => Plugin.Cfg.StartersGear.Value;
        public static bool ToolsOn => Plugin.Cfg.StartersTools.Value;

        public static void Load(GearPack pack)
        {
            // Cleared first so a reload drops classes no longer in the pack. A later entry with
            // the same class overwrites an earlier one.
            ByClass.Clear();
            foreach (var d in pack.starters ?? Array.Empty<StarterDef>())
            {
                if (d == null || d.cls == "") continue;
                // Null effects become an empty array, so ResolveAll here and the foreach in Make
                // never see null.
                d.effects = d.effects ?? Array.Empty<EffectDef>();
                ClassDatabase.ResolveAll("starter " + d.cls, d.effects);
                ByClass[d.cls] = d;
            }
        }

        /// <summary>
        /// Returns null for a null, empty or unknown class, and callers treat that as "no starter".
        /// </summary>
        public static StarterDef Def(string cls)
            => !string.IsNullOrEmpty(cls) && ByClass.TryGetValue(cls, out var d) ? d : null;

        public static bool Is(GearItem g) => g != null && !string.IsNullOrEmpty(g.starter);

        // The starting item: rolled for the data's slot, keeping only its base stat, then the data's stats
        // added. It is free - no scrap value.
        public static GearItem Make(StarterDef d)
        {
            var R = Plugin.Rpg;
            // A negative index means the slot name isn't known. Make then returns null, so callers
            // must check for it.
            int si = R.SlotIndex(d.slot);
            if (si < 0)
            {
                Plugin.Log.LogWarning("[starters] " + d.cls + ": unknown slot '" + d.slot + "'.");
                return null;
            }
            var g = GearX.RollItem(new System.Random(), 0, R.slots[si], allowUnique: false, forceUnique: false, exclude: null);
            var effs = new List<EffectDef>();       // the base stat, then the data's stats
            // Only the first rolled effect survives, and only when the item has a base. For
            // example, a base plus three affixes with two data effects ends as three effects: the
            // base, then the two data stats.
            if (g.hasBase && g.effects.Length > 0) effs.Add(g.effects[0]);
            // Copies hold only stat and value, which is why they are resolved again below instead
            // of sharing the definition's objects.
            foreach (var e in d.effects) effs.Add(new EffectDef { stat = e.stat, value = e.value });
            g.effects = effs.ToArray();
            g.behavior = ""; g.hidden = Array.Empty<EffectDef>();
            g.set = ""; g.unique = "";
            g.name = d.name;
            g.starter = d.cls;
            g.freeValue = 0;
            ClassDatabase.ResolveAll("starter " + d.cls, g.effects);
            return g;
        }

        public static string Describe(GearItem g)
        {
            var d = Def(g.starter);
            var cls = Plugin.Db.Get(g.starter);
            string head = cls != null ? "<color=" + cls.color + ">" + cls.name + "</color>" : g.starter;
            // When every data effect resolves to a stat index, the desc line is left out. With no
            // definition or no class entry, only the restriction line shows, headed by the raw
            // class id.
            bool statsOnly = d != null && Array.TrueForAll(d.effects, e => e.StatIndex >= 0);
            return (d != null && !statsOnly
                ? "<color=#8fd18f><b>STARTER:</b> " + d.desc + "</color>\n" : "")
                + "<color=#9a9ca0>" + head + " only. Salvages for 0 Scrap; can't be rerolled, upgraded or crafted. A class switch swaps it for the new class's.</color>\n";
        }

        /// <summary>Debug page: the local player's tool counts as not given yet, so the host's tick hands it over again.</summary>
        public static void DebugResetTools()
        {
            var me = Game.LocalPlayer();
            if (me != null) ToolsGiven.Remove(RunInfo.Key + "#" + Game.SteamId(me));
        }

        // Host, ~once per second in a level: give each player whose class is the one alive the tool, once.
        public static void HostTick(float sinceLevelStart)
        {
            // The 4-second wait after level start gives players time to be placed before anything
            // spawns.
            if (!ToolsOn || !Game.InLevel() || sinceLevelStart < 4f) return;
            if (RunStore.IsTempKey(RunInfo.Key)) return;   // arena / dungeon: no starter tool
            foreach (var p in Game.Players())
            {
                if (p == null || !Game.IsAlive(p)) continue;
                var d = Def(ClassStats.ClassOf(p));
                if (d == null || d.tool == "" || d.toolCount <= 0) continue;
                // The player is marked before spawning. A failed spawn therefore still counts as
                // given, so the scrap fallback is paid only once per run.
                if (!ToolsGiven.Add(RunInfo.Key + "#" + Game.SteamId(p))) continue;
                int n = 0;
                var gi = FindItem(d.tool);
                if (gi != null)
                    for (int i = 0; i < d.toolCount; i++)
                        if (Spawn(gi, p.transform.position, i)) n++;
                string what = d.toolName != "" ? d.toolName : d.tool;
                if (n > 0)
                {
                    Plugin.Log.LogInfo("[starters] " + Net.PlayerNameOf(Game.ActorNumber(p)) + " (" + d.cls + "): " + n + "x "
                                     + what + " spawned.");
                    // The count is shown only for more than one copy, e.g. "2x " but never "1x ".
                    Net.SendNotice(p, Notice.Banner, 0, "Starter tool: " + (n > 1 ? n + "x " : "") + what + " at your feet");
                }
                else
                {
                    Plugin.Log.LogWarning("[starters] " + d.cls + ": item '" + d.tool + "' "
                                        + (gi == null ? "isn't in the game's item list" : "couldn't be spawned")
                                        + " - 25 Scrap instead.");
                    Scrap.HostGrant(p, 25, "starter tool");
                    Net.SendNotice(p, Notice.Popup, 0, "Starter tool unavailable (" + what + "): +25 Scrap instead");
                }
            }
        }

        // The game's item by 'Item <Name>' asset name; falls back to the first item whose name contains the key.
        static UnityEngine.Object FindItem(string key)
        {
            var dict = StatsManager.instance != null
                       ? Game.Get<IDictionary>(StatsManager.instance, "itemDictionary")
                       : null;
            if (dict == null) return null;
            // Matching ignores case, and a leading "Item " on asset names is stripped. An exact
            // match returns at once. Otherwise the first name that contains the key, in dictionary
            // order, is used.
            key = key.ToLowerInvariant();
            UnityEngine.Object fallback = null;
            foreach (var v in dict.Values)
            {
                if (!(v is UnityEngine.Object o) || o == null) continue;
                string n = o.name.StartsWith("Item ", StringComparison.OrdinalIgnoreCase) ? o.name.Substring(5) : o.name;
                n = n.ToLowerInvariant();
                if (n == key) return o;
                if (fallback == null && n.Contains(key)) fallback = o;
            }
            return fallback;
        }

        // One tool, on the NavMesh near the player, spread across a circle by index.
        static bool Spawn(UnityEngine.Object item, UnityEngine.Vector3 near, int i)
        {
            // Copy i is offset from the player by (0.7, 0, 0.4) rotated 70·i degrees about the
            // vertical, which is about 0.81 away. Copy 0 sits at 0°, copy 1 at 70°, and so on.
            var pos = near + UnityEngine.Quaternion.Euler(0f, 70f * i, 0f) * new UnityEngine.Vector3(0.7f, 0f, 0.4f);
            // Snaps to the NavMesh within 1.5 units, and keeps the raw point if none is found. It
            // is then raised 0.8 so the item doesn't start inside the floor.
            if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, 1.5f, UnityEngine.AI.NavMesh.AllAreas))
                pos = hit.position;
            pos += UnityEngine.Vector3.up * 0.8f;
            try
            {
                var itemObj = HarmonyLib.AccessTools.Field(item.GetType(), "prefab")?.GetValue(item);
                if (itemObj == null) return false;
                UnityEngine.GameObject go = null;
                // In multiplayer, InstantiateRoomObject by resource path makes a room-owned object
                // that every client gets. Offline, the prefab is instantiated directly.
                if (Game.IsMultiplayer())
                {
                    string path = Prop(itemObj, "ResourcePath") as string;
                    if (!string.IsNullOrEmpty(path))
                        go = PhotonNetwork.InstantiateRoomObject(path, pos, UnityEngine.Quaternion.identity, 0);
                }
                else if (Prop(itemObj, "Prefab") is UnityEngine.GameObject p)
                    go = UnityEngine.Object.Instantiate(p, pos, UnityEngine.Quaternion.identity);
                return go != null;
            }
            catch (Exception e)
            {
                // Any reflection or spawn exception is logged once and counted as a failed copy,
                // which can lead to the scrap fallback.
                Game.WarnOnce("Starter tool: couldn't spawn " + item.name + " (" + e.GetBaseException().Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Looks for a public or non-public instance property first, then a field of that name. It
        /// returns null when neither exists.
        /// </summary>
        static object Prop(object o, string name)
        {
            var t = o.GetType();
            var prop = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null) return prop.GetValue(o);
            return HarmonyLib.AccessTools.Field(t, name)?.GetValue(o);
        }
    }
}
