using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// The host's side of a mid-run join (LateJoin.cs hands it the game's events, Net the joiner's requests). A
    /// player entering the room while a run is on, where LateJoin/Allow* permits, is welcomed with where the run is
    /// (0 truck, 1 shop, 2 mid-level). Once the joiner's scene is built the host sends its note (class pick window,
    /// catch-up level, spawn shield) and the scene objects destroyed before it came, and announces it to the others.
    /// The level's player spawn isn't run again over players already standing in the level. Stands down when
    /// another late-join mod is installed.
    /// </summary>
    internal static class LateJoinHost
    {
        const int Truck = 0, Shop = 1, MidLevel = 2;
        const float PickSeconds = 60f, ForgetAfter = 180f;

        sealed class Joiner
        {
            public int Where;
            public float At, PickUntil;
            public bool Ready;
            public int ModuleAsks, SpawnAsks;
        }

        static readonly Dictionary<int, Joiner> Joiners = new Dictionary<int, Joiner>();
        static readonly List<int> DestroyedObjects = new List<int>(), DestroyedHinges = new List<int>();
        static bool _levelSpawned, _skip, _inSpawn, _joinedThisLevel;

        // ---- another late-join mod --------------------------------------------------------------

        static int _other = -1;
        static string _otherName = "";

        public static bool OtherModInstalled
        {
            get
            {
                if (_other >= 0) return _other == 1;
                _other = 0;
                try
                {
                    foreach (var kv in Chainloader.PluginInfos)
                    {
                        string g = (kv.Key + " " + kv.Value?.Metadata?.Name).ToLowerInvariant().Replace(" ", "").Replace("_", "");
                        if (g.Contains("semibotrpg") || g.Contains("reporpg")) continue;
                        if (!g.Contains("latejoin") && kv.Key != "sampledev.late") continue;
                        _other = 1;
                        _otherName = kv.Value?.Metadata?.Name ?? kv.Key ?? "";
                        Plugin.Log.LogInfo($"[late join] '{_otherName}' is installed: it handles players joining mid-run; RepoRPG's late join stands down.");
                        break;
                    }
                }
                catch { }
                return _other == 1;
            }
        }

        public static string OtherModName { get { _ = OtherModInstalled; return _otherName; } }

        static bool On => Plugin.Cfg.LateJoin.Value && !OtherModInstalled;

        /// <summary>Host, with someone who joined mid-level in this level: monsters' vision must know the joiner.</summary>
        public static bool Active => _joinedThisLevel && On && Game.IsMaster();

        static bool InRun => !Game.InMenuLevel() && !Game.InLobbyMenu() && (Game.InLevel() || Game.InShopLevel() || Game.InLobby());

        static int WhereNow => Game.InLevel() ? MidLevel : Game.InShopLevel() ? Shop : Truck;

        static bool Allowed(int where) => where == MidLevel ? Plugin.Cfg.LateJoinLevels.Value
            : where == Shop ? Plugin.Cfg.LateJoinShop.Value : Plugin.Cfg.LateJoinTruck.Value;

        static string Place(int where) => where == MidLevel ? "mid-level" : where == Shop ? "in the shop" : "in the truck";

        // ---- the joiner's steps -----------------------------------------------------------------

        public static void OnPlayerEntered(Player p)
        {
            if (p == null || p.IsLocal || !Game.IsMaster() || !On || !InRun) return;
            int where = WhereNow;
            if (!Allowed(where))
            {
                Plugin.Log.LogInfo($"[late join] {p.NickName} joined {Place(where)}, which LateJoin/Allow* doesn't cover: left to the game.");
                return;
            }
            Joiners[p.ActorNumber] = new Joiner { Where = where, At = Time.unscaledTime };
            if (where == MidLevel) _joinedThisLevel = true;
            Net.SendLateJoinWelcome(p.ActorNumber, where);
            Plugin.Log.LogInfo($"[late join] {p.NickName} joined {Place(where)}: welcomed, waiting for their scene.");
        }

        /// <summary>The joiner's level isn't building yet and it asked for the level's modules.</summary>
        public static void OnModulesAsked(int actor)
        {
            if (!Joiners.TryGetValue(actor, out var j)) return;
            j.ModuleAsks++;
            int mods = 0;
            try { mods = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Length; } catch { }
            Plugin.Log.LogInfo($"[late join] {Net.PlayerNameOf(actor)}'s level is still building (ask {j.ModuleAsks}; {mods} level modules here).");
        }

        /// <summary>The joiner's scene is built: its note, what was destroyed before it came, and the announcement.</summary>
        public static void OnJoinerReady(int actor)
        {
            if (!Joiners.TryGetValue(actor, out var j) || j.Ready) return;
            j.Ready = true;
            var cfg = Plugin.Cfg;
            float pick = j.Where == MidLevel && cfg.LateJoinClassPick.Value ? PickSeconds : 0f;
            if (pick > 0f) j.PickUntil = Time.unscaledTime + pick + 5f;   // a little over the joiner's own window, for the claim's trip
            int catchUp = Mathf.RoundToInt(RunShape.TeamLevel * Mathf.Clamp(cfg.CatchUpShare.Value, 0f, 100f) / 100f);
            Net.SendLateJoinNote(actor, j.Where, pick, catchUp, Mathf.Clamp(cfg.LateJoinShield.Value, 0f, 30f));
            if (DestroyedObjects.Count > 0 || DestroyedHinges.Count > 0)
                Net.SendLateJoinDestroyed(actor, DestroyedObjects.ToArray(), DestroyedHinges.ToArray());
            if (cfg.LateJoinAnnounce.Value) Net.SendLateJoinAnnounce(Net.PlayerNameOf(actor), j.Where, actor);
            Plugin.Log.LogInfo($"[late join] {Net.PlayerNameOf(actor)} is in ({Place(j.Where)}, {Time.unscaledTime - j.At:0.0} s): "
                + $"catch-up level {catchUp}, {DestroyedObjects.Count + DestroyedHinges.Count} destroyed object(s) named.");
        }

        /// <summary>The joiner isn't spawned some seconds after its scene was built (or stands somewhere unsafe):
        /// the level's player spawn runs again, for the players not yet spawned.</summary>
        public static void OnSpawnAsked(int actor, bool stuck)
        {
            if (!Game.IsMaster() || !On) return;
            if (!Joiners.TryGetValue(actor, out var j) || ++j.SpawnAsks > 3) return;
            var lg = LevelGenerator.Instance;
            var spawn = lg == null ? null : AccessTools.Method(lg.GetType(), "PlayerSpawn", Type.EmptyTypes);
            Plugin.Log.LogInfo($"[late join] {Net.PlayerNameOf(actor)} asks to be spawned{(stuck ? " again (unsafe spot)" : "")}"
                + (spawn == null ? ": no level spawn to run." : "."));
            if (spawn == null) return;
            _stuckAsk = stuck ? actor : 0;
            try
            {
                object r = spawn.Invoke(lg, null);
                if (r is IEnumerator co) lg.StartCoroutine(co);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[late join] the level's player spawn failed: " + (e.InnerException ?? e).Message); }
            finally { _stuckAsk = 0; }
        }

        static int _stuckAsk;

        /// <summary>The claim window of a joiner who came mid-level (class selection is otherwise lobby / shop only).</summary>
        public static bool InPickWindow(int actor) => Joiners.TryGetValue(actor, out var j) && Time.unscaledTime < j.PickUntil;

        // ---- the level's own events -------------------------------------------------------------

        /// <summary>The level's player spawn is about to run: a repeat, with every player already standing in the
        /// level and no unsafe spot to fix, is skipped so nobody is put back at the start.</summary>
        public static void BeforePlayerSpawn()
        {
            _inSpawn = true;
            _skip = false;
            if (!_levelSpawned || _stuckAsk != 0 || !On) return;
            bool all = true;
            foreach (var p in Game.Players())
                if (p != null && !Game.Get<bool>(p, "spawned", false)) { all = false; break; }
            _skip = all;
        }

        public static bool SkipPlayerSpawn => _skip;

        /// <summary>After the player spawn (or its skip); may run twice for one spawn.</summary>
        public static void AfterPlayerSpawn()
        {
            if (!_inSpawn) return;
            _inSpawn = false;
            if (_skip) Plugin.Log.LogInfo("[late join] the level's player spawn ran again with everyone already in: skipped.");
            _skip = false;
            _levelSpawned = true;
        }

        /// <summary>Host: a scene object is being destroyed; a joiner arriving later is told to remove its copy.</summary>
        public static void NoteDestroyed(Component c, bool hinge)
        {
            if (c == null || !Game.IsMaster() || !On || !InRun) return;
            var view = c.GetComponent<PhotonView>();
            if (view == null || view.ViewID <= 0) return;
            var list = hinge ? DestroyedHinges : DestroyedObjects;
            if (!list.Contains(view.ViewID)) list.Add(view.ViewID);
        }

        /// <summary>The run moves to another level: what this level knew about its objects and spawns is done.</summary>
        public static void BeforeLevelChange()
        {
            DestroyedObjects.Clear();
            DestroyedHinges.Clear();
            _levelSpawned = _joinedThisLevel = false;
            _skip = _inSpawn = false;
        }

        /// <summary>A level transition started (every machine): the joiners of the level being left are settled.</summary>
        public static void OnTransition()
        {
            foreach (var j in Joiners.Values) j.PickUntil = 0f;
        }

        /// <summary>Every frame: forgets joiners who left the room, and finished joins after a while.</summary>
        public static void Tick()
        {
            if (Joiners.Count == 0) return;
            if (!Game.IsMaster() || !PhotonNetwork.InRoom) { Joiners.Clear(); return; }
            float now = Time.unscaledTime;
            List<int> gone = null;
            foreach (var kv in Joiners)
                if (PhotonNetwork.CurrentRoom?.GetPlayer(kv.Key) == null || (now - kv.Value.At > ForgetAfter && now >= kv.Value.PickUntil))
                    (gone ??= new List<int>()).Add(kv.Key);
            if (gone != null) foreach (int a in gone) Joiners.Remove(a);
        }

        // ---- monsters' vision -------------------------------------------------------------------

        static FieldInfo[] _visionTables;

        /// <summary>The vision keeps per-player tables, filled at level start; a player who came later gets its
        /// empty entry in each before a monster looks at them.</summary>
        public static void EnsureVision(EnemyVision vision, int playerId)
        {
            if (vision == null) return;
            if (_visionTables == null)
            {
                var found = new List<FieldInfo>();
                foreach (var f in AccessTools.GetDeclaredFields(typeof(EnemyVision)))
                    if (!f.IsStatic && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                        && f.FieldType.GetGenericArguments()[0] == typeof(int))
                        found.Add(f);
                _visionTables = found.ToArray();
            }
            foreach (var f in _visionTables)
            {
                if (!(f.GetValue(vision) is IDictionary table) || table.Contains(playerId)) continue;
                var valueType = f.FieldType.GetGenericArguments()[1];
                table[playerId] = valueType.IsValueType ? Activator.CreateInstance(valueType) : null;
            }
        }
    }
}
