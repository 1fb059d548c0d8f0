using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

/// <summary>Reflection/read helpers tolerant of assembly changes; failures warn once and degrade the feature.</summary>
internal static class Game
{
    private static readonly Dictionary<(Type, string), FieldInfo> Fields = new();
    private static readonly Dictionary<string, MethodInfo> Methods = new();
    private static readonly HashSet<string> Warned = new();

    private static AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> _deathHeadRef;
    private static bool _deathHeadTried;

    /// <summary>PlayerAvatar.playerDeathHead when the game exposes it; null otherwise.</summary>
    public static PlayerDeathHead DeathHead(PlayerAvatar p)
    {
        if (p == null) return null;
        EnsureDeathHeadRef();
        if (_deathHeadRef == null) return null;
        try { return _deathHeadRef(p); }
        catch { return null; }
    }

    private static void EnsureDeathHeadRef()
    {
        if (_deathHeadTried) return;
        _deathHeadTried = true;
        try { _deathHeadRef = AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead"); }
        catch (Exception e) { WarnOnce("[compat] PlayerAvatar.playerDeathHead can't be read (" + e.GetBaseException().Message + "): death-head features (Undertaker, Medic list) are off."); }
    }

    /// <summary>Which game members RPG reaches that are missing now: each name and what degrades.</summary>
    public static List<(string member, string feature)> CheckAccessors()
    {
        var l = new List<(string, string)>();
        EnsureDeathHeadRef();
        if (_deathHeadRef == null) l.Add(("PlayerAvatar.playerDeathHead", "Undertaker Reboot / Head Sense, Medic positions of downed teammates"));
        return l;
    }

    public static void WarnOnce(string msg)
    {
        if (Warned.Add(msg)) Plugin.Log.LogWarning(msg);
    }

    public static FieldInfo Field(Type t, string name)
    {
        if (!Fields.TryGetValue((t, name), out var f))
        {
            f = AccessTools.Field(t, name);
            Fields[(t, name)] = f;
            if (f == null) WarnOnce("Game field " + t.FullName + "." + name + " not found; related feature disabled.");
        }
        return f;
    }

    public static MethodInfo Method(Type t, string name, Type[] args = null)
    {
        string key = t.FullName + "." + name + (args == null ? "" : "(" + string.Join(",", Array.ConvertAll(args, a => a.Name)) + ")");
        if (!Methods.TryGetValue(key, out var m))
        {
            try { m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args); }
            catch (AmbiguousMatchException) { m = null; WarnOnce("Game method " + key + " is overloaded; pass argument types."); }
            Methods[key] = m;
            if (m == null) WarnOnce("Game method " + key + " not found; related feature disabled.");
        }
        return m;
    }

    private static readonly Dictionary<(Type, string, Type), Delegate> Refs = new();

    /// <summary>FieldRef getter/setter (compiled delegate, far cheaper than FieldInfo at per-frame rates), or null when the field shape changed.</summary>
    private static AccessTools.FieldRef<object, T> RefOf<T>(Type t, string name)
    {
        var key = (t, name, typeof(T));
        if (!Refs.TryGetValue(key, out var d))
        {
            d = null;
            var fi = Field(t, name);
            if (fi != null && !fi.IsStatic && fi.FieldType == typeof(T))
                try { d = AccessTools.FieldRefAccess<T>(t, name); } catch { d = null; }
            Refs[key] = d;
        }
        return d as AccessTools.FieldRef<object, T>;
    }

    public static T Get<T>(object obj, string name, T fallback = default)
    {
        if (obj == null) return fallback;
        var t = obj.GetType();
        var r = RefOf<T>(t, name);
        if (r != null) { try { return r(obj); } catch { return fallback; } }
        var fi = Field(t, name);
        if (fi == null) return fallback;
        try { return fi.GetValue(obj) is T v ? v : fallback; }
        catch { return fallback; }
    }

    public static void Set<T>(object obj, string name, T value)
    {
        if (obj == null) return;
        var t = obj.GetType();
        var r = RefOf<T>(t, name);
        if (r != null) { try { r(obj) = value; return; } catch { /* fall back to FieldInfo */ } }
        var fi = Field(t, name);
        if (fi == null) return;
        try { fi.SetValue(obj, value); }
        catch (Exception e) { WarnOnce("Could not set " + t.Name + "." + name + ": " + e.Message); }
    }

    public static bool IsMultiplayer() { try { return SemiFunc.IsMultiplayer(); } catch { return false; } }

    public static bool IsMaster()
    {
        try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return true; }
    }

    public static bool InLevel()
    {
        try { return SemiFunc.RunIsLevel(); } catch { return false; }
    }

    /// <summary>True while a level is loading. RunIsLevel() flips at scene load, before the director reaches its main state and the level is generated.</summary>
    public static bool IsLoading()
    {
        if (_levelLive) return false;
        try
        {
            var gd = GameDirector.instance;
            var gen = LevelGenerator.Instance;
            if (gd != null && gd.currentState == GameDirector.gameState.Main
                && (gen == null || gen.Generated))
                _levelLive = true;
            return !_levelLive;
        }
        catch { return false; }
    }

    /// <summary>Clears the live flag so the next level counts as loading again.</summary>
    public static void SceneLoaded()
    {
        _levelLive = false;
    }

    private static bool _levelLive;

    /// <summary>A level is running and has finished loading.</summary>
    public static bool LevelReady()
    {
        return InLevel() && !IsLoading();
    }

    public static bool InLobby() { try { return SemiFunc.RunIsLobby(); } catch { return false; } }

    /// <summary>The run is in the shop scene.</summary>
    public static bool InShopLevel() { try { return SemiFunc.RunIsShop(); } catch { return false; } }

    public static bool InLobbyMenu() { try { return SemiFunc.RunIsLobbyMenu(); } catch { return false; } }

    /// <summary>The run is on the main menu (between runs).</summary>
    public static bool InMenuLevel() { try { return SemiFunc.MenuLevel(); } catch { return false; } }

    /// <summary>The lobby page is the current menu page and no other page is stacked on top of it.</summary>
    public static bool LobbyPageOnly()
    {
        try
        {
            var mm = MenuManager.instance;
            if (mm == null) return false;
            var cur = Get<object>(mm, "currentMenuPage", null) as Component;
            if (cur == null || cur.GetComponent("MenuPageLobby") == null) return false;
            var added = Get<object>(mm, "addedPagesOnTop", null) as System.Collections.IList;
            return added == null || added.Count == 0;
        }
        catch { return false; }
    }

    /// <summary>The class selection is on screen: lobby menu, or lobby/shop where the local player is still alive.</summary>
    public static bool ClassSelectionOpen()
    {
        bool inLobby = InLobbyMenu();
        if (!inLobby && !InLobby() && !InShopLevel()) return false;
        // A lobby flag arriving while the scene is still loading must not pop the menu over a loading screen.
        if (IsLoading()) return false;
        // Only while the director is in its main state.
        try { var gd = GameDirector.instance; if (gd == null || gd.currentState != GameDirector.gameState.Main) return false; }
        catch { return false; }
        var lp = LocalPlayer();
        return lp != null && (inLobby || IsAlive(lp));
    }

    public static float LateJoinPickUntil;

    /// <summary>The class selection could open: on screen, or a late-join pick is pending while the local player has no class yet.</summary>
    public static bool ClassPickOpen()
    {
        if (ClassSelectionOpen()) return true;
        return LateJoinPickUntil > 0f && Time.unscaledTime < LateJoinPickUntil && LevelReady()
            && LocalPlayer() != null
            && RpgRuntime.Instance != null && RpgRuntime.Instance.Current == null;
    }

    /// <summary>The lobby/shop class selection, independent of the local player's state.</summary>
    public static bool ClassSelectionOpenForLobby()
    {
        if (!InLobbyMenu() && !InLobby() && !InShopLevel()) return false;
        if (IsLoading()) return false;
        try { var gd = GameDirector.instance; return gd != null && gd.currentState == GameDirector.gameState.Main; }
        catch { return false; }
    }

    // MenuCursor is looked up by name. Its hide override keeps the native cursor off while our overlay is up; reset when it goes down.
    private static bool _mcLooked;
    private static FieldInfo _mcInstance;
    private static MethodInfo _mcHide, _mcReset;
    private static readonly object[] HideArgs = { 0.2f };
    public static void MenuCursorHide(bool hide)
    {
        try
        {
            if (!_mcLooked)
            {
                _mcLooked = true;
                var t = AccessTools.TypeByName("MenuCursor");
                if (t != null)
                {
                    _mcInstance = AccessTools.Field(t, "instance");
                    _mcHide = AccessTools.Method(t, "OverrideHide", new Type[] { typeof(float) });
                    _mcReset = AccessTools.Method(t, "OverrideHideReset", Type.EmptyTypes);
                }
            }
            var inst = _mcInstance?.GetValue(null);
            if (inst == null) return;
            if (hide) _mcHide?.Invoke(inst, HideArgs);
            else _mcReset?.Invoke(inst, null);
        }
        catch { }
    }

    /// <summary>Release the OS cursor from the game's confinement.</summary>
    public static void CursorUnlock()
    {
        var m = Method(typeof(SemiFunc), "CursorUnlock");
        if (m == null) return;
        try { var ps = m.GetParameters(); m.Invoke(null, ps.Length == 1 ? new object[] { 0.1f } : Array.Empty<object>()); }
        catch { }
    }

    public static PlayerAvatar LocalPlayer()
    {
        try { var a = SemiFunc.PlayerAvatarLocal(); if (a != null) return a; } catch { }
        foreach (var p in Players())
            if (Get(p, "isLocal", false)) return p;
        return null;
    }

    private static List<PlayerAvatar> _players;
    private static float _playersAt;

    public static List<PlayerAvatar> Players()
    {
        try { var l = GameDirector.instance?.PlayerList; if (l != null) return l; } catch { }
        if (Time.unscaledTime >= _playersAt || _players == null)
        { _playersAt = Time.unscaledTime + 1f; _players = new List<PlayerAvatar>(UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None)); }
        return _players;
    }

    /// <summary>Drop every short-lived scene-object cache (they hold the previous level's instances when a new one loads).</summary>
    public static void ClearSceneCache()
    {
        _enemiesAt = -1f;
        _valuablesAt = -1f;
        _playersAt = 0f;
    }

    public static string SteamId(PlayerAvatar p)
    {
        if (p == null) return "";
        try
        {
            var sid = SemiFunc.PlayerGetSteamID(p);
            if (!string.IsNullOrEmpty(sid)) return sid;
        }
        catch { }
        try { return p.photonView?.Owner?.UserId ?? ""; }
        catch { return ""; }
    }

    public static bool IsAlive(PlayerAvatar p)
    {
        if (p == null || !p.gameObject.activeInHierarchy) return false;
        if (Get(p, "deadSet", false) || Get(p, "isDisabled", false)) return false;
        return p.playerHealth == null || Health(p.playerHealth) > 0;
    }

    public static int Health(PlayerHealth ph)
    {
        return Get(ph, "health", 0);
    }

    /// <summary>World point to screen pixels; z is the depth in front of the camera (negative behind it).</summary>
    public static Vector3 ToScreen(Camera cam, Vector3 world)
    {
        var v = cam.WorldToViewportPoint(world);
        return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
    }

    public static int MaxHealth(PlayerHealth ph)
    {
        return Get(ph, "maxHealth", 100);
    }

    public static bool RawHeal;

    /// <summary>PlayerHealth.Heal(amount, effect) heals this player.</summary>
    public static void HealSelf(PlayerHealth ph, int amount, bool effect = false)
    {
        if (amount <= 0) return;
        var m = Method(typeof(PlayerHealth), "Heal", new[] { typeof(int), typeof(bool) })
                ?? Method(typeof(PlayerHealth), "Heal");
        if (m == null) return;
        try
        {
            var ps = m.GetParameters();
            var args = new object[ps.Length];
            args[0] = amount;
            for (int i = 1; i < ps.Length; i++)
                args[i] = ps[i].ParameterType == typeof(bool) ? (object)effect : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
            m.Invoke(ph, args);
        }
        catch (Exception e) { WarnOnce("Heal failed: " + e.GetBaseException().Message); }
    }

    /// <summary>PlayerHealth.HealOther(amount, effect) heals the player whose health component this is; unless own, a blood pact on that player reduces the amount.</summary>
    public static void HealOther(PlayerHealth ph, int amount, bool effect = false, bool own = false)
    {
        if (amount <= 0) return;
        if (!own)
        {
            var target = ph.GetComponent<PlayerAvatar>() ?? ph.GetComponentInParent<PlayerAvatar>();
            float siphon = target != null ? Mathf.Clamp01(ClassStats.Get(target, "gear.cursed.bloodpact")) : 0f;
            if (siphon > 0f) { amount = Mathf.RoundToInt(amount * (1f - siphon)); if (amount <= 0) return; }
        }
        try { ph.HealOther(amount, effect); }
        catch (Exception e) { WarnOnce("HealOther failed: " + e.GetBaseException().Message); }
    }

    /// <summary>PhysGrabber.grabbed is true for any held object (valuables, loot, bodies), not only enemies.</summary>
    public static bool IsHoldingSomething()
    {
        try { var pg = PhysGrabber.instance; return pg != null && Get(pg, "grabbed", false); }
        catch { return false; }
    }

    private static EnemyHealth[] _enemies = System.Array.Empty<EnemyHealth>();
    private static float _enemiesAt = -1f;

    public static IEnumerable<EnemyHealth> LivingEnemies()
    {
        if (Time.unscaledTime >= _enemiesAt || _enemiesAt < 0f)
        { _enemiesAt = Time.unscaledTime + 0.5f; _enemies = UnityEngine.Object.FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None); }
        foreach (var eh in _enemies)
        {
            if (eh == null || !eh.gameObject.activeInHierarchy) continue;
            if (Get(eh, "dead", false)) continue;
            yield return eh;
        }
    }

    /// <summary>Enemy tier from the game's own difficulty index (EnemyParent.difficulty): 1 normal, 2 elite, 3 boss.</summary>
    public static int EnemyTier(EnemyHealth eh)
    {
        try
        {
            var parent = Get<object>(Get<object>(eh, "enemy", null), "EnemyParent", null);
            if (parent == null) return 1;
            var f = Field(parent.GetType(), "difficulty");
            if (f == null) return 1;
            return Mathf.Clamp(Convert.ToInt32(f.GetValue(parent)) + 1, 1, 3);
        }
        catch { return 1; }
    }

    /// <summary>Apply damage through EnemyHealth.Hurt (the game's own entry point) with the given direction.</summary>
    public static void HurtEnemy(EnemyHealth eh, int damage, Vector3 direction)
    {
        if (damage <= 0) return;
        var m = Method(typeof(EnemyHealth), "Hurt", new[] { typeof(int), typeof(Vector3) });
        if (m == null) return;
        try { m.Invoke(eh, new object[] { damage, direction }); }
        catch (Exception e) { WarnOnce("Enemy hurt failed: " + e.GetBaseException().Message); }
    }

    /// <summary>Stun an enemy for a duration via its own StateStunned state.</summary>
    public static void StunEnemy(EnemyHealth eh, float seconds)
    {
        if (seconds <= 0f) return;
        try
        {
            var enemy = Get<object>(eh, "enemy", null);
            var state = Get<object>(enemy, "StateStunned", null);
            if (state == null) { WarnOnce("Enemy has no StateStunned; stun skipped."); return; }
            var m = Method(state.GetType(), "Set", new[] { typeof(float) });
            m?.Invoke(state, new object[] { seconds });
        }
        catch (Exception e) { WarnOnce("Enemy stun failed: " + e.GetBaseException().Message); }
    }

    /// <summary>A PlayerAvatar's network actor number via its photon view (-1 when unavailable).</summary>
    public static int ActorNumber(PlayerAvatar p)
    {
        try { return p?.photonView?.Owner?.ActorNumber ?? -1; }
        catch { return -1; }
    }

    /// <summary>Set a valuable's value: via RPC in multiplayer for sync, local call otherwise.</summary>
    public static void SetValuableValue(ValuableObject v, float value)
    {
        try
        {
            var pv = v.GetComponent<PhotonView>() ?? v.GetComponentInParent<PhotonView>();
            if (IsMultiplayer() && pv != null && pv.ViewID != 0)
                pv.RPC("DollarValueSetRPC", RpcTarget.All, new object[] { value });
            else
                v.DollarValueSetRPC(value, default(PhotonMessageInfo));
        }
        catch (Exception e) { WarnOnce("Valuable value change failed: " + e.GetBaseException().Message); }
    }

    /// <summary>A component of the given type on the currently held object, its parents or its children.</summary>
    public static T HeldComponent<T>() where T : Component
    {
        try
        {
            var pg = PhysGrabber.instance;
            if (pg == null || !Get(pg, "grabbed", false)) return null;
            var obj = Get<Component>(pg, "grabbedPhysGrabObject", null);
            var tf = obj != null ? obj.transform : Get<Transform>(pg, "grabbedObjectTransform", null);
            if (tf == null) return null;
            var c = tf.GetComponent<T>();
            return c != null ? c : (tf.GetComponentInParent<T>() ?? tf.GetComponentInChildren<T>());
        }
        catch { return null; }
    }

    /// <summary>The valuable object currently held by the local player's grabber (or null).</summary>
    public static ValuableObject HeldValuable()
    {
        try
        {
            var pg = PhysGrabber.instance;
            if (pg == null || !Get(pg, "grabbed", false)) return null;
            var obj = Get<Component>(pg, "grabbedPhysGrabObject", null);
            if (obj != null) return obj.GetComponentInParent<ValuableObject>() ?? obj.GetComponent<ValuableObject>();
            var tr = Get<Transform>(pg, "grabbedObjectTransform", null);
            return tr != null ? tr.GetComponentInParent<ValuableObject>() : null;
        }
        catch { return null; }
    }

    private static ValuableObject[] _valuables = System.Array.Empty<ValuableObject>();
    private static float _valuablesAt = -1f;

    public static IEnumerable<(ValuableObject valuable, float value)> Valuables()
    {
        if (Time.unscaledTime >= _valuablesAt || _valuablesAt < 0f)
        { _valuablesAt = Time.unscaledTime + 1f; _valuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None); }
        foreach (var v in _valuables)
        {
            if (v == null || !v.gameObject.activeInHierarchy) continue;
            yield return (v, Get(v, "dollarValueCurrent", 0f));
        }
    }
}
