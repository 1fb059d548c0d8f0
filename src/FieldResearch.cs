/*
 * Tracks the research-related objects on a level and mirrors them from host to clients. The host
 * keeps `Host`, a list of `Special` records (component, kind code, view id). The `Host*` methods
 * change that list and set `Dirty`. `HostSend` clears `Dirty` and packs ids, kinds and the twin
 * pad and anomaly flags and positions for `Net.SendFieldState`. Clients rebuild `Seen` in `Apply`
 * and bind it to live objects in `Resolve`, while the host fills `Seen` from its own objects
 * through `ApplyHostLocal`. The file also spawns valuables by reflection and grants team research
 * when a tracked core or anomaly sample is extracted.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    // Research-sourced things on a level: the Expedition route, the tracked
    // specials (supply, vault, core, anomaly and the like) and the twin pad /
    // anomaly positions. The host is authoritative and syncs them; clients keep
    // a seen list built from what the host sends.
    internal static class FieldResearch
    {
        // The Expedition route: more monsters and a higher haul goal, for more
        // valuables and twice the research samples.
        public static readonly MapModifierDef Expedition = new MapModifierDef
        {
            id = "expedition",
            name = "Expedition",
            risk = "monsters +20%, haul goal +10%",
            reward = "40% more valuables, twice the research samples",
            monsters = 1.2f, valuables = 1.4f, haul = 1.1f
        };
        /// <summary>
        /// Same text as `Expedition.id`; `IsExpedition` compares the route chosen for a level
        /// against this string.
        /// </summary>
        public const string ExpeditionId = "expedition";
        public const string ExpeditionText = "<b>Expedition</b>\n<color=#ff9a8a>Risk: monsters +20%, haul goal +10%</color>\n<color=#73ff66>Reward: 40% more valuables and twice the research samples</color>";

        /// <summary>
        /// Kind codes stored in `Special.Kind` and `Shown.Kind` and sent as bytes; `HostSetKind`
        /// can move an entry from one code to another, such as a vault to an opened vault.
        /// </summary>
        public const byte KSupply = 1, KVault = 2, KVaultOpen = 3, KCore = 4, KAnomaly = 5, KInsulated = 6, KHitched = 7, KGuard = 8, KChuteUsed = 9;
        public const float AnomalyRadius = 6f;

        /// <summary>
        /// Host-side record of one tracked object. `Obj` can turn null when the object is
        /// destroyed, and `HostPrune` drops such entries.
        /// </summary>
        public sealed class Special
        {
            public Component Obj;
            public byte Kind;
            /// <summary>
            /// Taken once in `HostAdd` through `Elites.ViewId` and never refreshed; it is the only
            /// per-object value `HostSend` transmits.
            /// </summary>
            public int Id; // view id, for clients
        }
        // Host's list. Clients share none of these objects.
        public static readonly List<Special> Host = new List<Special>();
        /// <summary>
        /// Instance ids of objects `HostExtracted` has already paid for; only `Reset` clears it.
        /// </summary>
        private static readonly HashSet<int> Credited = new HashSet<int>();

        // What the host tells everyone, and what each client's watcher runs from.
        public sealed class Shown
        {
            /// <summary>
            /// On clients `Apply` leaves this null, and `Resolve` fills it from the view id; guard
            /// entries never get one.
            /// </summary>
            public Transform T;
            /// <summary>
            /// Filled only for guard entries on clients, or on the host when the tracked component
            /// is itself an `EnemyHealth`.
            /// </summary>
            public EnemyHealth Eh;
            public byte Kind;
            public int Id;
        }
        /// <summary>
        /// Set by every host-side change and by `Reset`; cleared at the start of `HostSend`.
        /// </summary>
        public static bool Dirty;

        /// <summary>
        /// Only meaningful while `TwinPadOn` is set; sent as floats 1 to 3 of the extra array.
        /// </summary>
        public static UnityEngine.Vector3 TwinPad;
        public static UnityEngine.Vector3 Anomaly;
        public static bool TwinPadOn, AnomalyOn;

        /// <summary>
        /// Built from scratch on each `Apply` or `ApplyHostLocal`, so it always reflects one whole
        /// message and never merges two.
        /// </summary>
        public static readonly List<Shown> Seen = new List<Shown>();
        /// <summary>
        /// `int.MinValue` means no list has been received; `SeenAs` answers false unless this
        /// matches the current level index.
        /// </summary>
        public static int SeenLevel = int.MinValue;
        public static bool SeenPad, SeenAnomaly;
        public static UnityEngine.Vector3 SeenPadPos, SeenAnomalyPos;
        private static bool _seenLocal; // the seen list was built from the host's own objects

        // Offered once the lobby has researched expeditions.
        public static bool OfferExpedition() => Research.Lobby("expeditions");

        public static bool IsExpedition(int levelIndex) => Routes.ChosenFor(levelIndex) == ExpeditionId;

        // A modifier with `research` set is only allowed once the lobby has
        // researched it.
        public static bool ModAllowed(MapModifierDef m) => string.IsNullOrEmpty(m.research) || Research.Lobby(m.research);
        /// <summary>
        /// Scans the current level's modifiers by id, skipping null entries; false when nothing
        /// matches.
        /// </summary>
        public static bool LevelHas(string modId)
        {
            foreach (MapModifierDef m in RunDepth.LevelMods)
            {
                if (m != null && m.id == modId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears only host-side state; the seen list has its own `ClientReset`. Setting `Dirty`
        /// lets the next send carry the empty state.
        /// </summary>
        public static void Reset()
        {
            Host.Clear();
            Credited.Clear();
            TwinPadOn = AnomalyOn = false;
            Dirty = true;
        }

        public static bool HasState => Host.Count > 0 || TwinPadOn || AnomalyOn;

        /// <summary>
        /// Matches on both kind and object, so the same component may be tracked under several
        /// kinds at once.
        /// </summary>
        public static Special Find(Component c, byte kind)
        {
            if (c == null)
            {
                return null;
            }
            foreach (Special s in Host)
            {
                if (s.Kind == kind && s.Obj == c)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Like `Find`, but ignores the kind.
        /// </summary>
        public static bool IsAny(Component c)
        {
            if (c == null)
            {
                return false;
            }
            foreach (Special s in Host)
            {
                if (s.Obj == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares squared distances, with `range * range` as the starting bound. With range 5 the
        /// bound is 25, so an object 3 units away (9) is taken and the bound drops to 9. Ties go to
        /// the later entry because of `&lt;=`, and null is returned when nothing is within range.
        /// </summary>
        public static Special Nearest(Vector3 at, byte kind, float range)
        {
            Special best = null;
            float bestD = range * range;
            foreach (Special s in Host)
            {
                if (s.Kind != kind || s.Obj == null)
                {
                    continue;
                }
                float d = (s.Obj.transform.position - at).sqrMagnitude;
                if (d <= bestD)
                {
                    bestD = d;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Ignores null and any object already tracked under this kind.
        /// </summary>
        public static void HostAdd(Component obj, byte kind)
        {
            if (obj == null || Find(obj, kind) != null)
            {
                return;
            }
            Host.Add(new Special { Obj = obj, Kind = kind, Id = Elites.ViewId(obj) });
            Dirty = true;
        }

        public static void HostRemove(Component obj, byte kind)
        {
            Special s = Find(obj, kind);
            if (s == null)
            {
                return;
            }
            Host.Remove(s);
            Dirty = true;
        }

        // Changes what a special is, and marks the state for resending.
        public static void HostSetKind(Special s, byte kind)
        {
            s.Kind = kind;
            Dirty = true;
        }

        /// <summary>
        /// Unity-destroyed components compare equal to null, so this drops dead entries and marks
        /// dirty only when at least one went.
        /// </summary>
        public static void HostPrune()
        {
            if (Host.RemoveAll(s => s.Obj == null) > 0)
            {
                Dirty = true;
            }
        }

        // Extracting a nest core or an anomaly sample grants research to the whole
        // team, once per object. The host does the credit for everyone.
        public static void HostExtracted(ValuableObject v)
        {
            // Only the master credits, so a grant is not repeated on every client.
            if (!Game.IsMaster() || v == null)
            {
                return;
            }
            // An object tracked as both core and anomaly takes the core branch below and grants
            // 20, not 45.
            bool core = Find(v, KCore) != null;
            bool loot = Find(v, KAnomaly) != null;
            if (!core && !loot)
            {
                return;
            }
            // `HashSet.Add` returns false for an id already present, which keeps a second
            // extraction of the same object from paying again.
            if (!Credited.Add(v.GetInstanceID()))
            {
                return; // counted once
            }
            if (core)
            {
                Research.HostGrantAll(20f, "Nest core");
            }
            else
            {
                Research.HostGrantAll(45f, "Anomaly sample");
            }
        }

        public static void HostSend()
        {
            Dirty = false;
            // At most 64 entries are sent; any beyond that are left out of this message.
            int n = Mathf.Min(Host.Count, 64);
            int[] ids = new int[n];
            byte[] kinds = new byte[n];
            for (int i = 0; i < n; i++)
            {
                ids[i] = Host[i].Id;
                kinds[i] = Host[i].Kind;
            }
            // Layout: pad flag, pad x, y, z, anomaly flag, anomaly x, y, z. `Apply` reads the same
            // positions and treats a flag above 0.5 as on.
            float[] extra =
            {
                TwinPadOn ? 1f : 0f, TwinPad.x, TwinPad.y, TwinPad.z,
                AnomalyOn ? 1f : 0f, Anomaly.x, Anomaly.y, Anomaly.z
            };
            Net.SendFieldState(RunInfo.LevelIndex, ids, kinds, extra);
        }

        // Spawns a random valuable from the named lists of the level's valuable
        // director; a room object in multiplayer, a plain instance otherwise.
        public static GameObject SpawnValuable(Vector3 at, params string[] lists)
        {
            // Returns null with no director, as it also does with an empty pool, a missing prefab
            // or path, or a thrown exception.
            ValuableDirector vd = ValuableDirector.instance;
            if (vd == null)
            {
                return null;
            }
            List<object> pool = new List<object>();
            foreach (string field in lists)
            {
                // Each name is read as a member of the director and used only if it holds an
                // `IList`. A missing or non-list name is skipped.
                System.Collections.IList l = Game.Get<object>(vd, field, null) as System.Collections.IList;
                if (l == null)
                {
                    continue;
                }
                foreach (object o in l)
                {
                    if (o != null)
                    {
                        pool.Add(o);
                    }
                }
            }
            if (pool.Count == 0)
            {
                Game.WarnOnce("Research: this level has no valuables to spawn from.");
                return null;
            }
            // One uniform pick over all lists merged, so a longer list is more likely to supply
            // the valuable.
            object pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            try
            {
                if (Game.IsMultiplayer())
                {
                    // In multiplayer the pick is spawned by its resource path as a room object; an
                    // empty or missing path yields null.
                    string path = Prop<string>(pick, "ResourcePath") ?? "";
                    return path != "" ? PhotonNetwork.InstantiateRoomObject(path, at, Quaternion.identity) : null;
                }
                GameObject prefab = Prop<GameObject>(pick, "Prefab");
                return prefab != null ? Object.Instantiate(prefab, at, Quaternion.identity) : null;
            }
            catch (Exception e)
            {
                Game.WarnOnce("Research: couldn't spawn a valuable (" + e.GetBaseException().Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Tries an instance property first, public or not, then a field through Harmony's
        /// `AccessTools`. A value of the wrong type, or a missing member, gives null.
        /// </summary>
        private static T Prop<T>(object o, string name) where T : class
        {
            Type t = o.GetType();
            var p = t.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (p != null)
            {
                return p.GetValue(o) as T;
            }
            return AccessTools.Field(t, name)?.GetValue(o) as T;
        }

        /// <summary>
        /// The host's own copy of what clients get. It skips destroyed objects and sets
        /// `_seenLocal` so `Resolve` leaves these direct references alone.
        /// </summary>
        public static void ApplyHostLocal()
        {
            Seen.Clear();
            foreach (Special s in Host)
            {
                if (s.Obj == null)
                {
                    continue;
                }
                Seen.Add(new Shown
                {
                    T = s.Obj.transform,
                    Eh = s.Obj as EnemyHealth,
                    Kind = s.Kind,
                    Id = s.Id
                });
            }
            SeenLevel = RunInfo.LevelIndex;
            _seenLocal = true;
            SeenPad = TwinPadOn;
            SeenPadPos = TwinPad;
            SeenAnomaly = AnomalyOn;
            SeenAnomalyPos = Anomaly;
        }

        public static void Apply(int level, int[] ids, byte[] kinds, float[] extra)
        {
            Seen.Clear();
            // Pairs ids and kinds only up to the shorter array.
            for (int i = 0; i < ids.Length && i < kinds.Length; i++)
            {
                Seen.Add(new Shown { Kind = kinds[i], Id = ids[i] });
            }
            SeenLevel = level;
            _seenLocal = false;
            // An extra array shorter than 4 leaves the pad off at zero, and one shorter than 8
            // does the same for the anomaly.
            SeenPad = extra.Length > 3 && extra[0] > 0.5f;
            SeenPadPos = extra.Length > 3 ? new Vector3(extra[1], extra[2], extra[3]) : Vector3.zero;
            SeenAnomaly = extra.Length > 7 && extra[4] > 0.5f;
            SeenAnomalyPos = extra.Length > 7 ? new Vector3(extra[5], extra[6], extra[7]) : Vector3.zero;
            // Objects not yet spawned here keep a null transform, and a later `Resolve` call can
            // still bind them.
            Resolve();
        }

        // Clients: find the seen objects by view id, and link each guard whose
        // enemy is missing or dead to a living enemy with the same view id.
        public static void Resolve()
        {
            if (_seenLocal)
            {
                return;
            }
            bool prune = false;
            foreach (Shown s in Seen)
            {
                // Guards are tracked through their enemy, not a transform. A new `Apply` starts
                // every guard with a null enemy, so each one triggers the relink pass.
                if (s.Kind == KGuard)
                {
                    // The enemy's `dead` field is read by name, with false as the fallback.
                    if (s.Eh == null || Game.Get<bool>(s.Eh, "dead", false))
                    {
                        s.Eh = null;
                        prune = true;
                    }
                }
                else if (s.T == null && s.Id != 0)
                {
                    // `PhotonView.Find` returns null for an id not present on this client; the
                    // entry then stays unbound until a later call.
                    PhotonView pv = PhotonView.Find(s.Id);
                    if (pv != null)
                    {
                        s.T = pv.transform;
                    }
                }
            }
            if (!prune)
            {
                return;
            }
            // Each living enemy's view id is checked against every unlinked guard entry.
            foreach (EnemyHealth eh in Game.LivingEnemies())
            {
                int vid = Elites.ViewId(eh);
                foreach (Shown s in Seen)
                {
                    if (s.Kind == KGuard && s.Eh == null && s.Id == vid)
                    {
                        s.Eh = eh;
                    }
                }
            }
        }

        /// <summary>
        /// Matches by transform reference and only for the level the seen list belongs to.
        /// </summary>
        public static bool SeenAs(Component c, byte kind)
        {
            if (c == null || SeenLevel != RunInfo.LevelIndex)
            {
                return false;
            }
            Transform t = c.transform;
            foreach (Shown s in Seen)
            {
                if (s.Kind == kind && s.T == t)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the stored id against the given number and ignores `SeenLevel`.
        /// </summary>
        public static bool ChuteUsed(int epId)
        {
            foreach (Shown s in Seen)
            {
                if (s.Kind == KChuteUsed && s.Id == epId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Leaves `_seenLocal` and the stored positions as they are; the cleared flags and level
        /// stop them being used.
        /// </summary>
        public static void ClientReset()
        {
            Seen.Clear();
            SeenPad = SeenAnomaly = false;
            SeenLevel = int.MinValue;
        }
    }
}
