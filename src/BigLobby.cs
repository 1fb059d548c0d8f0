/*
 * Sets the game's lobby size, follows up on joiners, adds spawn points and positions lobby-list
 * rows, reaching the game's GameManager and SpawnPoint types by reflection. Tick runs at most once
 * per second: it always checks recent joiners, then, on the host or before a room exists, writes
 * the wanted size into GameManager unless another lobby-size plugin was detected. Detection runs
 * once and is cached in StandDown, which also disables BeforeMatchmaking, EnsureSpawnPoints and
 * PlaceListed. HookScenes must be called for EnsureSpawnPoints to tell scenes apart, since its
 * per-scene count resets only when the scene-load serial changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoRPG;

// Bigger lobbies, and more spawn points when the host needs them.
internal static class BigLobby
{
    public const int VanillaMax = 6;
    public const int HardMax = 20;

    public static string OtherModName { get; private set; } = "";

    /// <summary>
    /// Three-state cache for StandDown: -1 not yet scanned, 0 nothing found, 1 another lobby-size
    /// plugin found.
    /// </summary>
    static int _other = -1;
    public static bool StandDown
    {
        get
        {
            if (_other >= 0) return _other == 1;
            // Set to 0 before scanning, so a scan that throws still counts as done and is not
            // retried.
            _other = 0;
            try
            {
                foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    string key = (kv.Key ?? "").ToLowerInvariant();
                    // Entries whose key contains this text are skipped even if their name would
                    // match below.
                    if (key.Contains("semibotrpg")) continue;
                    string name = (kv.Value?.Metadata?.Name ?? "").ToLowerInvariant();
                    if (key.Contains("moreplayers") || name.Contains("moreplayers") ||
                        name.Contains("more players") || key.Contains("more_players") || name.Contains("more_players"))
                    {
                        _other = 1;
                        // Falls back to the plugin key when the metadata has no name.
                        OtherModName = kv.Value?.Metadata?.Name ?? kv.Key ?? "";
                        Plugin.Log.LogInfo($"[players] '{OtherModName}' is installed: it controls the lobby size; " +
                            "RepoRPG's own lobby size, spawn points and lobby list stand down " +
                            "(difficulty scaling stays on).");
                        break;
                    }
                }
            }
            catch { }
            return _other == 1;
        }
    }

    static int _configuredMax = VanillaMax;
    public static int Desired
    {
        get
        {
            // While settings are overridden, the last value read from config is kept, or
            // VanillaMax if config was never read.
            if (!SettingsSync.Overridden) _configuredMax = Plugin.Cfg.MaxPlayers.Value;
            // For example, a configured 25 gives 20, and 0 gives 1.
            return Mathf.Clamp(_configuredMax, 1, HardMax);
        }
    }

    // --- GameManager handles ---
    static System.Type _gmType;
    static System.Reflection.FieldInfo _gmInst;
    static System.Reflection.MethodInfo _setMax;

    static object GameManagerInstance()
    {
        try
        {
            // The type and field are looked up once and cached; a missing type or a reflection
            // error yields null.
            if (_gmType == null) _gmType = AccessTools.TypeByName("GameManager");
            if (_gmType == null) return null;
            if (_gmInst == null) _gmInst = AccessTools.Field(_gmType, "instance");
            return _gmInst?.GetValue(null);
        }
        catch { return null; }
    }

    // The lobby size the game currently has (6 without a game manager).
    public static int GameMax()
    {
        var gm = GameManagerInstance();
        return gm != null ? Game.Get<int>(gm, "maxPlayers", VanillaMax) : VanillaMax;
    }

    public static int PhotonMax()
    {
        var gm = GameManagerInstance();
        // A missing field counts as HardMax, and any value is clamped, so 32 becomes 20.
        return gm != null ? Mathf.Clamp(Game.Get<int>(gm, "maxPlayersPhoton", HardMax), 1, HardMax) : HardMax;
    }

    static float _next;
    static bool _toldPhoton;

    public static void Tick()
    {
        // Unscaled time keeps the once-a-second throttle running while the time scale is zero.
        float now = Time.unscaledTime;
        if (now < _next) return;
        _next = now + 1f;
        // Runs before the StandDown check, so joiners are followed up even when another plugin
        // controls the size.
        try { CheckJoiners(); } catch (System.Exception ex) { Game.WarnOnce("[players] joiner check: " + ex.Message); }
        if (StandDown) return;
        var gm = GameManagerInstance();
        if (gm == null) return;
        bool inRoom = PhotonNetwork.InRoom;
        // Only the master client changes the size inside a room; before joining one, the local
        // value is set.
        if (inRoom && !PhotonNetwork.IsMasterClient) return;

        int ceiling = PhotonMax();
        // With Desired 12 and a ceiling of 10, the lobby becomes 10 and the warning below is
        // logged once.
        int want = Mathf.Clamp(Desired, 1, ceiling);
        if (Desired > ceiling && !_toldPhoton)
        {
            _toldPhoton = true;
            Plugin.Log.LogWarning($"[players] Photon allows at most {ceiling} players per room here: " +
                $"the lobby is {ceiling}, not {Desired}.");
        }
        int cur = Game.Get<int>(gm, "maxPlayers", VanillaMax);
        if (cur == want) return;

        try
        {
            // Inside a room the game's SetMaxPlayers(int) is used when it exists; otherwise the
            // field is written directly.
            if (inRoom)
            {
                if (_gmType == null) _gmType = gm.GetType();
                if (_setMax == null) _setMax = AccessTools.Method(_gmType, "SetMaxPlayers", new[] { typeof(int) });
                if (_setMax != null) _setMax.Invoke(gm, new object[] { want });
                else Game.Set<int>(gm, "maxPlayers", want);
            }
            else Game.Set<int>(gm, "maxPlayers", want);
            Plugin.Log.LogInfo($"[players] lobby size {cur} -> {want}.");
        }
        catch (System.Exception ex) { Game.WarnOnce("[players] couldn't set the lobby size: " + ex.GetBaseException().Message); }
    }

    // --- Players without the mod ---
    // Lobbies over 6 need every player to run the mod. Anyone who hasn't answered the settings
    // sheet 60s after joining such a lobby is reported once, and removed if the host chose that.

    static readonly Dictionary<int, float> JoinedAt = new Dictionary<int, float>();
    static readonly HashSet<int> ToldNoMod = new HashSet<int>();

    public static void OnPlayerEntered(int actor)
    {
        // Actor numbers of 0 or less are ignored; an actor who rejoins gets a fresh timestamp.
        if (actor > 0) JoinedAt[actor] = Time.unscaledTime;
    }

    static void CheckJoiners()
    {
        // Leaving the room drops all tracking, including Net.HeardFrom, so the next room starts
        // empty.
        if (!PhotonNetwork.InRoom)
        {
            if (JoinedAt.Count > 0 || ToldNoMod.Count > 0 || Net.HeardFrom.Count > 0)
            {
                JoinedAt.Clear();
                ToldNoMod.Clear();
                Net.HeardFrom.Clear();
            }
            return;
        }
        if (JoinedAt.Count == 0) return;
        if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
        float now = Time.unscaledTime;
        // Removals are collected and applied after the loop, because the dictionary can't change
        // while it is being enumerated.
        List<int> forget = null;
        foreach (var kv in JoinedAt)
        {
            var pl = PhotonNetwork.CurrentRoom.GetPlayer(kv.Key);
            // Players who left or already answered are dropped without any message.
            if (pl == null || HostSettings.HasAck(kv.Key) || Net.HeardFrom.ContainsKey(kv.Key))
            {
                (forget ??= new List<int>()).Add(kv.Key);   // already confirmed: nothing to say
                continue;
            }
            if (now - kv.Value < 60f) continue;             // give the sheet a minute to arrive
            // Such players stay tracked, so they are reported if the room later grows past
            // VanillaMax.
            if (PhotonNetwork.CurrentRoom.MaxPlayers <= VanillaMax) continue;   // small lobbies don't need the mod
            (forget ??= new List<int>()).Add(kv.Key);
            // ToldNoMod limits the warning, popup and kick to once per actor until the room is
            // left.
            if (ToldNoMod.Add(kv.Key))
            {
                bool removing = Plugin.Cfg.VersionMismatch.Value == MismatchMode.Kick;
                string nick = pl.NickName ?? $"Player {kv.Key}";
                Plugin.Log.LogWarning($"[players] {nick} hasn't answered RepoRPG's settings: they probably don't have the mod " +
                    $"(needed in lobbies over {VanillaMax}){(removing ? ": removed" : "")}.");
                var host = RpgRuntime.Instance;
                host?.Notify(RpgRuntime.PopupKind.Other,
                    $"{nick} doesn't seem to have RepoRPG: lobbies over {VanillaMax} players need it" + (removing ? " (removed)." : "."),
                    new Color(1f, 0.6f, 0.4f));
                if (removing) Net.Kick(kv.Key);
            }
        }
        if (forget != null) foreach (int a in forget) JoinedAt.Remove(a);
    }

    // Matchmaking keeps the game's player limit only while the wanted lobby size fits it.
    public static void BeforeMatchmaking()
    {
        if (StandDown) return;
        var gm = GameManagerInstance();
        if (gm == null) return;
        // A Desired of 8 sets the flag false, and 6 or less sets it true.
        Game.Set<bool>(gm, "matchmakingMaxPlayers", Desired <= VanillaMax);
    }

    // "players / max players" of the current room, or "" outside a room.
    public static string SizeText()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return "";
        int max = PhotonNetwork.CurrentRoom.MaxPlayers;
        // A MaxPlayers of 0 means Photon puts no limit on the room, so only the count is shown.
        return max <= 0 ? $"{PhotonNetwork.CurrentRoom.PlayerCount} players"
                        : $"{PhotonNetwork.CurrentRoom.PlayerCount} / {max} players";
    }

    // --- Spawn points ---
    static System.Type _spawnType;
    /// <summary>
    /// Shared buffer for the capsule queries below; a query reports no more than 8 colliders.
    /// </summary>
    static readonly Collider[] Overlap = new Collider[8];
    /// <summary>
    /// Raised on every scene load; a mismatch with _madeForSerial resets _madeCount for the new
    /// scene.
    /// </summary>
    static int _sceneSerial;
    static int _madeForSerial = -1;
    static int _madeCount;
    static bool _sceneHooked;

    public static void HookScenes()
    {
        // The handler is added only once, however often this is called.
        if (_sceneHooked) return;
        _sceneHooked = true;
        SceneManager.sceneLoaded += (s, m) => _sceneSerial++;
    }

    public static void EnsureSpawnPoints()
    {
        if (StandDown || !Game.IsMaster()) return;
        if (_spawnType == null) _spawnType = AccessTools.TypeByName("SpawnPoint");
        if (_spawnType == null) return;
        int players = Game.Players().Count;
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            players = Mathf.Max(players, PhotonNetwork.CurrentRoom.PlayerCount);
        if (players <= 1) return;
        var all = Object.FindObjectsByType(_spawnType, FindObjectsSortMode.None);
        var points = new List<Transform>();
        foreach (var o in all)
        {
            var c = o as Component;
            if (c == null || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
            if (Game.Get<bool>(c, "debug", false)) continue;
            points.Add(c.transform);
        }
        // Nothing is added when the scene has no usable points or already has one per player.
        if (points.Count == 0 || points.Count >= players) return;
        if (_sceneSerial != _madeForSerial) { _madeForSerial = _sceneSerial; _madeCount = 0; }

        // Sorting by x, then z, makes the order of seeds, and so the placement, repeatable for a
        // given layout.
        points.Sort((a, b) => a.position.x == b.position.x
            ? a.position.z.CompareTo(b.position.z) : a.position.x.CompareTo(b.position.x));
        var taken = new List<Vector3>();
        foreach (var p in points) taken.Add(p.position);
        int realN = points.Count, made = 0;
        // Up to 3 rings of 8 directions around each original point. The radius is 0.85 m per ring,
        // and each ring is turned by a further 22.5°: ring 1, direction 0 sits at 22.5° and 0.85
        // m, and ring 2, direction 0 at 45° and 1.7 m. Only the first realN points act as seeds,
        // so new points never seed more.
        for (int ring = 1; ring <= 3 && points.Count + made < players; ring++)
        {
            for (int dir = 0; dir < 8 && points.Count + made < players; dir++)
                for (int i = 0; i < realN && points.Count + made < players; i++)
                {
                    var p = points[i];
                    float a = ((dir * 45f) + ring * 22.5f) * Mathf.Deg2Rad;
                    Vector3 feet = p.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.85f * ring);
                    if (!Placeable(p.position, ref feet, taken)) continue;
                    var go = new GameObject("RepoRPG SpawnPoint");
                    // Parenting keeps world position, so the new point lands in the same hierarchy
                    // as its seed.
                    go.transform.SetParent(p.parent, true);
                    go.transform.position = feet;
                    go.transform.rotation = p.rotation;
                    go.AddComponent(_spawnType);
                    // Recorded so later candidates keep their spacing from this point too.
                    taken.Add(feet);
                    made++;
                }
        }
        _madeCount += made;
        int have = points.Count + made;
        if (made > 0)
            Plugin.Log.LogInfo($"[players] {players} players, {realN} spawn points in '{points[0].gameObject.scene.name}': " +
                $"made {made} more ({_madeCount} this scene).");
        if (have < players)
            Plugin.Log.LogInfo($"[players] only room for {have} spawn points here: some players share one.");
    }

    // Is anything other than a player in the way of someone standing here?
    public static bool Blocked(Vector3 feet)
    {
        // Capsule from 0.45 m to 1.6 m above the feet with a 0.33 m radius; trigger colliders are
        // ignored.
        int n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.6f, 0.33f, Overlap, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var c = Overlap[i];
            if (c == null) continue;
            // Colliders belonging to a player avatar or controller don't count as blocking.
            if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerController>() != null) continue;
            return true;
        }
        return false;
    }
    
    static bool Placeable(Vector3 from, ref Vector3 feet, List<Vector3> taken)
    {
        foreach (var o in taken)
        {
            float dx = o.x - feet.x, dz = o.z - feet.z;
            // Candidates within 0.75 m horizontally of a taken point are rejected.
            if (dx * dx + dz * dz < 0.75f * 0.75f) return false;
        }
        // Ground must lie between 0.5 m above and 0.7 m below the candidate, with a normal y of at
        // least 0.7 (about a 45° slope at most).
        if (!Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f) return false;
        // Snaps the candidate to the ground hit plus 0.05 m; the ref parameter hands this position
        // back to the caller.
        feet = hit.point + Vector3.up * 0.05f;
        Vector3 eye = from + Vector3.up * 0.9f, eyeTo = feet + Vector3.up * 0.9f;
        // Requires a clear line at 0.9 m height from the seed point, which keeps new points on the
        // seed's side of walls.
        if (Physics.Linecast(eye, eyeTo, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
        // Unlike Blocked, any overlap here, players included, rejects the spot.
        return Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.6f, 0.33f, Overlap, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) == 0;
    }

    // Band placement for lobby-list rows, so the game can't walk them off the screen.
    public static void PlaceListed(Component listed)
    {
        if (StandDown || listed == null) return;
        if (Game.Get<bool>(listed, "forceCrown", false)) return;
        int spot = Game.Get<int>(listed, "listSpot", 0);
        // listSpot packs band * 10 + row, so 23 means band 2, row 3; values below 10 are left
        // where the game put them.
        if (spot < 10) return;   // unset / default — leave them alone
        bool lobby = Game.InLobbyMenu();
        int band = spot / 10, row = spot % 10;
        float rowH = lobby ? 32f : 22f;
        float startX = lobby ? 0f : -23f;
        float w = 260f;
        // Column width is the row's rect width plus an 8 px margin, capped at 320, or 260 when the
        // rect is 40 px wide or less.
        if (listed.transform is RectTransform r && r.rect.width > 40f)
            w = Mathf.Min(r.rect.width + 8f, 320f);   // +margin, cap at 320px
        // In the lobby menu bands step right, elsewhere left. For example, in the lobby with width
        // 260, spot 23 gives x = 520 and y = -96.
        float x = startX + (lobby ? w : -w) * band;
        float y = -row * rowH;
        listed.transform.localPosition = new Vector3(x, y, 0f);
    }
}
