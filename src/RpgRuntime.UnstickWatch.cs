/*
 * Implements part of the per-player progression runtime: signature perk state (frenzy stacks, scar
 * tissue, momentum, shadowstep and rally windows), the aura the local player broadcasts, and the
 * auras received from others that feed a damage multiplier. It also samples sprint stamina for a
 * periodic log line. It runs a timed watch that reads the game's menu, input and chat fields by
 * reflection and, once a bad state has lasted three seconds, resets it a limited number of times.
 * Boss spawn and kill paths set a banner, send a notification, roll gear and place world marks.
 * All of these share state through fields of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

// Signature perks and shared auras, the stamina diagnostic, the watch that frees stuck game input, banners and boss rewards.
internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Adds one frenzy stack up to a cap, which is FrenzyMax rounded and clamped to 0..8, and
    /// restarts the 15-second window on every call, even at the cap. Example: FrenzyMax 3.4 gives a
    /// cap of 3; at 2 stacks, a call reaches 3, shows "Frenzy x3" and, for the brute class, fires
    /// the class event.
    /// </summary>
    private void AddFrenzy()
    {
        int cap = Mathf.Clamp(Mathf.RoundToInt(_stats[Stat.FrenzyMax]), 0, 8);
        // With no cap or no power, nothing changes, not even the timer.
        if (cap <= 0 || _stats[Stat.FrenzyPower] <= 0f) return;
        // Captured before the increment, so the toast and the class event fire only when a stack
        // was actually added; calls at the cap only extend the timer.
        bool gaining = _frenzy < cap;
        _frenzy = Mathf.Min(cap, _frenzy + 1);
        _frenzyEnd = Time.time + 15f;
        if (gaining && _frenzy == cap && CurrentId == "brute")
            {
                CEv("cls.brute", 1f, 0, 0);
            }
        if (gaining)
            {
                Toast("Frenzy x" + _frenzy, new Color(1f, 0.35f, 0.3f), 1.5f);
            }
    }

    private void OnDodged()
    {
        // The shadowstep window runs 3 seconds plus the misdirection time from now, and a new
        // dodge replaces any older end time.
        if (_stats[Stat.ShadowstepSpeed] > 0f) _shadowstepEnd = Time.time + 3f + MisdirectionSeconds();
        PartsOnDodge();
        AttrOnDodged();
        GearOnDodged();
        float after = Mathf.Clamp(ClassStat("phantom.alt_after"), 0f, 4f);
        if (after > 0f)
            {
                AddSelfDyn(Stat.NoiseReduction, 100f, after);
                _nextCombatSend = 0f;
            }
        float back = _stats[Stat.DodgeRefund];
        // A refund applies only while a cooldown end is set, and at most once per second, pulling
        // that end earlier by DodgeRefund seconds. Example: a refund of 2 moves an end of 30 to
        // 28; a second dodge 0.5 s later refunds nothing.
        if (back > 0f && _cooldownEnd > 0f && Time.time - _lastDodgeRefund >= 1f)
            {
                _lastDodgeRefund = Time.time;
                _cooldownEnd -= back;
            }
    }

    /// <summary>
    /// Returns a damage factor built by multiplying three reductions: scar tissue, the single
    /// strongest guard aura in range (guards are not summed), and the strongest stabilize aura
    /// while health is low. Example: scar 10, guard 20, stabilize 10 gives 0.9 × 0.8 × 0.9 = 0.648.
    /// </summary>
    private float SignatureDamageMult(PlayerAvatar local, PlayerHealth ph)
    {
        float m = 1f;
        if (_stats[Stat.ScarTissue] > 0f)
            {
                m *= 1f - Mathf.Clamp(_scar, 0f, Plugin.Cfg.MaxScarTissue.Value) / 100f;
            }
        int max = Game.MaxHealth(ph);
        // Low means below 0.3 of max health; with a max of 0, low stays false, so stabilize
        // never applies.
        bool low = max > 0 && Game.Health(ph) < max * 0.3f;
        float guard = 0f, stab = 0f;
        // Reset on every call, so the value stays -1 when no guard aura is in range.
        _guardActor = -1;
        foreach ((Aura a, float dist) in NearbyAuras(local))
            {
                if (a.Guard > 0f && dist <= a.GuardRadius)
                    {
                        if (a.Guard > guard)
                            {
                                guard = a.Guard;
                                _guardActor = a.Actor;
                            }
                    }
                if (low && a.Stabilize > 0f && dist <= a.StabilizeRadius) stab = Mathf.Max(stab, a.Stabilize);
            }
        _guardPct = Mathf.Clamp(guard, 0f, ShieldWallCap);
        m *= 1f - _guardPct / 100f;
        m *= 1f - Mathf.Clamp(stab, 0f, Plugin.Cfg.MaxStabilize.Value) / 100f;
        return m;
    }

    /// <summary>
    /// Uses the ScarTissue stat itself as the amount added per stack.
    /// </summary>
    private void AddScar() => AddScar(_stats[Stat.ScarTissue]);

    /// <summary>
    /// Adds scar up to the smaller of the stat maximum and the configured maximum; does nothing for
    /// a non-positive amount or without the perk. Example: max 20, scar 18, amount 5 gives 20.
    /// </summary>
    private void AddScar(float amount)
    {
        if (amount <= 0f || _stats[Stat.ScarTissue] <= 0f) return;
        float max = Mathf.Min(_stats[Stat.ScarTissueMax], Plugin.Cfg.MaxScarTissue.Value);
        _scar = Mathf.Min(max, _scar + amount);
    }

    private void FillMomentum()
    {
        // Sets momentum straight to its full cap instead of building it up, and stamps the sprint
        // time.
        _momentum = Mathf.Clamp(Mathf.RoundToInt(_stats[Stat.MomentumMax]), 0, 12);
        _lastSprint = Time.time;
    }

    private void OnDeathSave()
    {
        // The heal is save_heal rounded and clamped to 0..60; it is stored with a time
        // 0.3 seconds ahead, not applied here.
        int heal = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("survivor.save_heal"), 0f, 60f));
        if (heal > 0)
            {
                _saveHeal = heal;
                _saveHealAt = Time.time + 0.3f;
            }
        if (_stats.Custom("survivor.save_speed") > 0f) _rallyEnd = Time.time + 5f;
    }

    public Aura LocalAura()
    {
        // Guard adds the permanent and dynamic parts, clamps that sum to the configured
        // shield-wall maximum, then adds any positive temporary part, so the temporary part can
        // exceed the config cap up to ShieldWallCap. Example: perm 30 plus dyn 10 with a config
        // max of 35 gives 35, plus temp 10 gives 45 before the outer clamp. Inspire is non-zero
        // only for the herald class.
        return new Aura {
            Guard = Mathf.Clamp(
                Mathf.Clamp(_stats.Perm(Stat.GuardAura) + _stats.Dyn(Stat.GuardAura), 0f, Plugin.Cfg.MaxShieldWall.Value)
                    + Mathf.Max(0f, _stats.Temp(Stat.GuardAura)),
                0f, ShieldWallCap),
            GuardRadius = Mathf.Clamp(_stats[Stat.GuardRadius], 0f, 25f),
            Stabilize = Mathf.Clamp(_stats[Stat.StabilizeAura], 0f, Plugin.Cfg.MaxStabilize.Value),
            StabilizeRadius = Mathf.Clamp(_stats[Stat.AuraRadius], 0f, 25f),
            Link = Mathf.Clamp(_stats[Stat.LinkStamina], 0f, 10f),
            LinkRadius = Mathf.Clamp(_stats[Stat.LinkRadius], 0f, 25f),
            Inspire = CurrentId == "herald" ? Mathf.Clamp(_inspire, 0f, 100f) : 0f,
            InspireRadius = Mathf.Clamp(ClassStat("herald.inspire_radius"), 0f, 25f),
            InspireSpeed = Mathf.Clamp(ClassStat("herald.inspire_speed"), 0f, 40f),
            InspireGrip = Mathf.Clamp(ClassStat("herald.inspire_grip"), 0f, 60f)
        };
    }

    private void SendAuraIfNeeded()
    {
        Aura a = LocalAura();
        // Sends while any effect is positive, and sends one all-zero aura after a non-zero one so
        // that receivers drop the entry in OnAura; after that it stays silent until something
        // turns non-zero again.
        bool any = a.Guard > 0f || a.Stabilize > 0f || a.Link > 0f || a.Inspire > 0f;
        if (!any && !_auraSentNonZero)
            {
                return;
            }
        _auraSentNonZero = any;
        Net.SendAura(a);
    }

    public void OnAura(int actor, Aura a)
    {
        // The receive time and actor overwrite whatever the sender filled in; At is what
        // NearbyAuras checks for freshness.
        a.At = Time.time;
        a.Actor = actor;
        // An aura with every effect at zero removes the actor's entry instead of storing it.
        if (a.Guard <= 0f && a.Stabilize <= 0f && a.Link <= 0f && a.Inspire <= 0f)
            {
                _auras.Remove(actor);
            }
        else
            {
                _auras[actor] = a;
            }
    }

    private IEnumerable<(Aura aura, float dist)> NearbyAuras(PlayerAvatar local)
    {
        // Returning early skips the walk over the player list when no auras are stored.
        if (_auras.Count == 0)
            {
                yield break;
            }
        foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || p == local || !Game.IsAlive(p)) continue;
                int actor = Game.ActorNumber(p);
                // Only auras received within the last 90 seconds count; auras from players not in
                // the current list are never yielded. Distance is measured between avatar
                // positions.
                if (_auras.TryGetValue(actor, out Aura a) && Time.time - a.At <= 90f)
                    {
                        yield return (a, Vector3.Distance(p.transform.position, local.transform.position));
                    }
            }
    }

    // For the panel.
    private void SignatureHudLines(List<(string text, Color color)> lines)
    {
        // The sprint bonus shown is stacks × MomentumPower, e.g. 3 × 5 gives "+15% sprint"; the
        // color changes once momentum reaches the cap.
        int cap = MomentumCap();
        if (cap > 0 && _stats[Stat.MomentumPower] > 0f)
            {
                lines.Add(($"Momentum {_momentum}/{cap}  (+{_momentum * _stats[Stat.MomentumPower]:0}% sprint)", _momentum >= cap ? new Color(0.4f, 0.85f, 1f) : new Color(0.6f, 0.75f, 0.85f)));
            }
        // The remaining frenzy time is floored at zero, so an expired window with stacks left
        // shows "0s".
        if (_frenzy > 0) lines.Add(($"Frenzy x{_frenzy}  {Mathf.Max(0f, _frenzyEnd - Time.time):0}s", new Color(1f, 0.4f, 0.35f)));
        if (Time.time < _shadowstepEnd) lines.Add(($"Shadowstep  {_shadowstepEnd - Time.time:0.0}s", new Color(0.7f, 0.75f, 0.95f)));
        if (_stats[Stat.ScarTissue] > 0f && _scar > 0f) lines.Add(($"Scar Tissue  -{_scar:0.#}% damage", new Color(0.65f, 0.8f, 0.45f)));
        if (_guardedBy > 0f) lines.Add(($"Shield Wall  -{_guardedBy:0}% damage", new Color(1f, 0.75f, 0.35f)));
        if (_linkRegen > 0f) lines.Add(($"Power Link  +{_linkRegen:0.#} stamina/s", new Color(0.7f, 0.6f, 1f)));
        NewClassHudLines(lines);
    }

    // Logs the measured sprint drain every two seconds of sprinting.
    private void StaminaDiag(PlayerController pc, float maxBonus, float drainPct)
    {
        bool sprinting = Game.Get<bool>(pc, "sprinting", false);
        float now = Time.unscaledTime;
        float energy = Game.Get<float>(pc, "EnergyCurrent", 0f);
        // Stopping the sprint or running out of energy puts the -1 marker back, so the next sprint
        // starts a fresh window.
        if (!sprinting || energy <= 0f)
        {
            _stDiagStartE = -1f;
            return;
        }
        // The first sprinting call only records the baseline energy and time; frames are counted
        // from the next call on.
        if (_stDiagStartE < 0f)
        {
            _stDiagStartE = energy;
            _stDiagStartT = now;
            _stDiagFrames = 0f;
            _stDiagAt = now + 2f;
            return;
        }
        _stDiagFrames++;
        if (now < _stDiagAt) return;
        // The span is floored at 0.01 to avoid dividing by zero. Example: energy dropping from 40
        // to 30 over 2.0 s gives a measured drain of 5.00/s. The FPS figure is the call count
        // divided by the span.
        float span = Mathf.Max(0.01f, now - _stDiagStartT);
        float drain = (_stDiagStartE - energy) / span;
        float start = Game.Get<float>(pc, "EnergyStart", 0f);
        float gameDrain = Game.Get<float>(pc, "EnergySprintDrain", 0f);
        float upgrades = Game.Get<float>(pc, "SprintSpeedUpgrades", 0f);
        string feather = _featherFree ? ", Featherlight free" : "";
        string reached = SprintDrain.LastFloored ? " reached" : "";
        Plugin.Log.LogInfo(
            $"[stamina] sprinting {span:0.0}s: max {start:0.0} (bonus {maxBonus:0}% of {_stats[Stat.MaxStamina]:0}%, cap {Plugin.Cfg.MaxStaminaBonus.Value:0}%), "
            + $"now {energy:0.0}, measured drain {drain:0.00}/s, game drain {gameDrain:0.00}+{upgrades:0.00}/s "
            + $"(drain change {drainPct:0}% of {_stats[Stat.StaminaDrain]:0}% sprint / {_stats[Stat.HoldingStaminaDrain]:0}% carrying, cap -{Plugin.Cfg.MaxStaminaDrainReduction.Value:0}%{feather}), "
            + $"sprint drain vanilla {SprintDrain.Vanilla:0.###} -> upgrade mods {SprintDrain.LastGame:0.###} -> used {SprintDrain.LastUsed:0.###}/s (RepoRPG x{SprintDrain.RpgMult:0.###}, floor {SprintDrain.FloorPct:0}%{reached}), "
            + $"regen bonus {StaminaRegenBonus:0.0}/s (only while recharging), {_stDiagFrames / span:0} FPS. {Upgrades.StaminaLevelsText(Game.SteamId(Game.LocalPlayer()))}");
        // Rebases all four values, so each log line covers only the last window.
        _stDiagStartE = energy;
        _stDiagStartT = now;
        _stDiagFrames = 0f;
        _stDiagAt = now + 2f;
    }

    private void StartUnstickWatch(string why, float seconds)
    {
        float now = Time.unscaledTime;
        // The negated comparison also treats a NaN end time as expired. An expired watch starts
        // fresh, clearing pending conditions, fix counts and the snapshot flag.
        if (!(_vuUntil >= now))
        {
            _vuSince.Clear();
            _vuDone.Clear();
            _vuSnap = false;
            _vuStart = now;
            _vuWhy = why;
        }
        else if (!_vuWhy.StartsWith("a late join") || why.StartsWith("a late join"))
        {
            _vuWhy = why;
        }
        // The end time is only ever extended. Example: end 50, now 40, seconds 5 keeps 50.
        _vuUntil = Mathf.Max(_vuUntil, now + seconds);
    }

    private static void NoteSceneForUnstick()
    {
        // Bumps a serial that TickUnstick compares to detect a scene change; it does nothing when
        // there is no instance.
        if (Instance != null) Instance._vuSceneSerial++;
    }

    private void TickUnstick()
    {
        float now = Time.unscaledTime;
        // Runs at most every 0.5 unscaled seconds.
        if (now < _vuNext) return;
        _vuNext = now + 0.5f;
        // Outside a level, lobby or shop, while a level loads, or during a transition, pending
        // conditions are cleared, so a condition counts only if it is seen during uninterrupted
        // live play.
        if (!(Game.InLevel() || Game.InLobby() || Game.InShopLevel()) || Game.InLevel() && Game.IsLoading() || _transitioning)
        {
            _vuSince.Clear();
            return;
        }
        GameDirector gd = GameDirector.instance;
        if (gd == null || gd.currentState != GameDirector.gameState.Main)
        {
            _vuSince.Clear();
            return;
        }
        // On a new scene, the watch restarts for 60s and keeps the late-join label if
        // that watch is still running. The explicit clears follow because StartUnstickWatch leaves
        // the counters alone while a watch is active.
        if (_vuScene != _vuSceneSerial)
        {
            _vuScene = _vuSceneSerial;
            bool lateJoin = _vuUntil >= now && _vuWhy.StartsWith("a late join");
            StartUnstickWatch(lateJoin ? _vuWhy : "a new scene", 60f);
            _vuStart = now;
            _vuSince.Clear();
            _vuDone.Clear();
            _vuSnap = false;
            if (lateJoin) Plugin.Log.LogInfo("[late join] the scene is live here (the game's level state is Main); watching the game's own state.");
        }
        if (now >= _vuUntil) return;
        // While _menuOpen or _dialogOpen is set, pending conditions are dropped so they never
        // reach a fix.
        if (_menuOpen || _dialogOpen)
        {
            _vuSince.Clear();
            return;
        }
        PlayerAvatar local = Game.LocalPlayer();
        // Waits for a spawned, enabled local avatar; pending timers are kept in the meantime.
        if (local == null || !Game.Get<bool>(local, "spawned", false) || Game.Get<bool>(local, "isDisabled", false)) return;
        try
        {
            CheckVanillaState(now);
        }
        catch (Exception e)
        {
            Game.WarnOnce("[unstick] couldn't read the game's state: " + e.GetBaseException().Message);
            // Any read failure ends the watch for the current run.
            _vuUntil = 0f;
        }
    }

    /// <summary>
    /// A null type gives a null field, so a type that is not found leaves every field read from it
    /// null.
    /// </summary>
    private static FieldInfo FieldOf(Type t, string n) => t == null ? null : AccessTools.Field(t, n);

    private static object UnstickVal(FieldInfo f, object o)
    {
        try
        {
            // Static fields are read with a null object; an instance field with a null object, or
            // any reflection error, gives null.
            return f == null || o == null && !f.IsStatic ? null : f.GetValue(o);
        }
        catch
        {
            return null;
        }
    }

    private static float UnstickNum(FieldInfo f, object o)
    {
        object v = UnstickVal(f, o);
        try
        {
            // A missing or non-numeric value reads as 0.
            return v == null ? 0f : Convert.ToSingle(v);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// True only for a real bool that is true.
    /// </summary>
    private static bool UnstickFlag(FieldInfo f, object o) => UnstickVal(f, o) is bool b && b;

    private static void Resolve()
    {
        // The flag is set before any lookup, so a partial failure is never retried; names that are
        // not found stay null and read as defaults.
        if (_vuResolved) return;
        _vuResolved = true;
        _menuManagerType = AccessTools.TypeByName("MenuManager");
        _inputManagerType = AccessTools.TypeByName("InputManager");
        _chatManagerType = AccessTools.TypeByName("ChatManager");
        _mmInst = FieldOf(_menuManagerType, "instance");
        _mmState = FieldOf(_menuManagerType, "currentMenuState");
        _mmPage = FieldOf(_menuManagerType, "currentMenuPage");
        _mmText = FieldOf(_menuManagerType, "textInputActive");
        _pageIndex = FieldOf(AccessTools.TypeByName("MenuPage"), "menuPageIndex");
        _imInst = FieldOf(_inputManagerType, "instance");
        _imActions = FieldOf(_inputManagerType, "inputSystemActions");
        _imMove = FieldOf(_inputManagerType, "disableMovementTimer");
        _imExcept = FieldOf(_inputManagerType, "disableControlsExceptTimer");
        _imInclude = FieldOf(_inputManagerType, "disableControlsIncludeTimer");
        _chatInst = FieldOf(_chatManagerType, "instance");
        _chatActive = FieldOf(_chatManagerType, "chatActive");
        _chatState = FieldOf(_chatManagerType, "chatState");
        _gdEsc = FieldOf(typeof(GameDirector), "disableEscMenuTimer");
        _gdDisable = FieldOf(typeof(GameDirector), "DisableInput");
        _gdDisableTimer = FieldOf(typeof(GameDirector), "DisableInputTimer");
        _pcInput = FieldOf(typeof(PlayerController), "InputDisableTimer");
        _closeAll = _menuManagerType == null ? null : AccessTools.Method(_menuManagerType, "PageCloseAll");
        _toPlayer = _inputManagerType == null ? null : AccessTools.Method(_inputManagerType, "SwitchToPlayerInputs");
        if (_imActions != null)
        {
            // Player and UI are looked up as properties on the declared type of the
            // inputSystemActions field.
            _actPlayer = AccessTools.Property(_imActions.FieldType, "Player");
            _actUi = AccessTools.Property(_imActions.FieldType, "UI");
        }
    }

    private static bool? MapOn(PropertyInfo map, object actions)
    {
        try
        {
            if (map == null || actions == null) return null;
            object m = map.GetValue(actions);
            object on = m?.GetType().GetProperty("enabled")?.GetValue(m);
            // Three states: null when unknown, otherwise the map's enabled property.
            return on is bool b ? b : (bool?)null;
        }
        catch
        {
            return null;
        }
    }

    private VanillaState ReadVanilla()
    {
        Resolve();
        // An empty Page means no page was found.
        VanillaState s = new VanillaState { Page = "" };
        object mm = UnstickVal(_mmInst, null);
        if (mm != null)
        {
            object state = UnstickVal(_mmState, mm);
            // The menu counts as open only when its state converts to 0.
            s.MenuOpen = state != null && Convert.ToInt32(state) == 0;
            Component page = UnstickVal(_mmPage, mm) as Component;
            if (page != null)
            {
                object index = UnstickVal(_pageIndex, page);
                // Uses the page index text when it is readable, otherwise the object's name.
                s.Page = index != null ? index.ToString() : page.name;
                s.PageVisible = page.gameObject.activeInHierarchy;
                s.MenuOnlyPage = MenuOnlyPages.Contains(s.Page);
            }
            s.TextInput = UnstickFlag(_mmText, mm);
        }
        object im = UnstickVal(_imInst, null);
        if (im != null)
        {
            object actions = UnstickVal(_imActions, im);
            s.PlayerMap = MapOn(_actPlayer, actions);
            s.UiMap = MapOn(_actUi, actions);
            s.MoveLock = UnstickNum(_imMove, im);
            s.ExceptLock = UnstickNum(_imExcept, im);
            s.IncludeLock = UnstickNum(_imInclude, im);
        }
        object chat = UnstickVal(_chatInst, null);
        if (chat != null)
        {
            s.ChatActive = UnstickFlag(_chatActive, chat);
            object chatState = UnstickVal(_chatState, chat);
            // Unreadable chat state becomes -1, which Describe shows as inactive.
            s.ChatState = chatState != null ? Convert.ToInt32(chatState) : -1;
        }
        GameDirector gd = GameDirector.instance;
        // With no director instance, these instance fields read as 0 or false.
        s.EscLock = UnstickNum(_gdEsc, gd);
        s.Disable = UnstickFlag(_gdDisable, gd);
        s.DisableTimer = UnstickNum(_gdDisableTimer, gd);
        s.InputLock = UnstickNum(_pcInput, PlayerController.instance);
        return s;
    }

    private string VanillaStateLine()
    {
        try
        {
            // Never throws, so log lines can always include a state description.
            return Describe(ReadVanilla());
        }
        catch
        {
            return "(unreadable)";
        }
    }

    private static string Describe(VanillaState s)
    {
        string page = s.Page != "" ? " (page " + s.Page + ", " + (s.PageVisible ? "visible" : "not visible") + ")" : " (no page)";
        string player = !s.PlayerMap.HasValue ? "?" : s.PlayerMap.Value ? "on" : "OFF";
        string ui = !s.UiMap.HasValue ? "?" : s.UiMap.Value ? "on" : "off";
        string inputOff = s.Disable ? $"YES ({s.DisableTimer:0.0} s)" : "no";
        // Chat states 1, 3 and 2 are named; every other value, including -1, reads as inactive.
        string chat = s.ChatState == 1 ? "typing" : s.ChatState == 3 ? "sending" : s.ChatState == 2 ? "possessed" : "inactive";
        return "menu manager " + (s.MenuOpen ? "OPEN" : "closed") + page
            + ", controls: player map " + player + ", UI map " + ui + ", "
            + $"player input lock {s.InputLock:0.0} s, movement lock {s.MoveLock:0.0} s, controls lock {Mathf.Max(s.ExceptLock, s.IncludeLock):0.0} s, "
            + $"game input off {inputOff}, Escape lock {s.EscLock:0.0} s, "
            + "chat " + chat + (s.ChatActive ? " (flag on)" : "") + ", text input " + (s.TextInput ? "ON" : "off");
    }

    private void CheckVanillaState(float now)
    {
        VanillaState s = ReadVanilla();
        float since = now - _vuStart;
        // The snapshot is logged once, 4 seconds in, and only for late joins or when some
        // condition is already pending.
        if (!_vuSnap && since >= 4f && (_vuWhy.StartsWith("a late join") || _vuSince.Count > 0))
        {
            _vuSnap = true;
            Plugin.Log.LogInfo($"[unstick] {since:0.0} s after {_vuWhy}: {Describe(s)}.");
        }

        // A stray page is an open menu page that is hidden, or a menu-only page during the first
        // 20 seconds of the watch.
        bool strayPage = s.MenuOpen && s.Page != "" && (!s.PageVisible || s.MenuOnlyPage && since < 20f);
        Rule("menu page", strayPage, now, s, () =>
        {
            // Each action reads the instance again when it runs instead of using the snapshot.
            _closeAll?.Invoke(UnstickVal(_mmInst, null), null);
            return "the menu page '" + s.Page + "' (" + (s.PageVisible ? "a page from the menus" : "not visible") + ") was left open, so the game kept the player in menu mode (no moving, no Escape menu, no interacting): closed it";
        });

        // Requires the player map to be known and off; an unknown map does not trigger the rule.
        // Typing in chat or in a text field also keeps it from firing.
        bool uiControls = !s.MenuOpen && s.PlayerMap == false && s.ChatState != 1 && !s.TextInput;
        Rule("controls", uiControls, now, s, () =>
        {
            _toPlayer?.Invoke(UnstickVal(_imInst, null), null);
            return "the game's menus are closed but its controls were still on the menu (UI) map: switched back to the player controls";
        });

        bool idleChat = s.ChatActive && s.ChatState == 0;
        Rule("chat flag", idleChat, now, s, () =>
        {
            _chatActive?.SetValue(UnstickVal(_chatInst, null), false);
            return "the chat was flagged active with nobody typing (that blocks the Escape menu): flag cleared";
        });

        bool strayText = s.TextInput && !s.MenuOpen;
        Rule("text input", strayText, now, s, () =>
        {
            _mmText?.SetValue(UnstickVal(_mmInst, null), false);
            return "a text field was flagged as being typed in with no menu open: flag cleared";
        });

        // Only locks above 5 seconds count, and only those locks are reset to 0.
        bool longLocks = s.MoveLock > 5f || s.ExceptLock > 5f || s.IncludeLock > 5f || s.EscLock > 5f;
        Rule("locks", longLocks, now, s, () =>
        {
            object im = UnstickVal(_imInst, null);
            if (s.MoveLock > 5f) _imMove?.SetValue(im, 0f);
            if (s.ExceptLock > 5f) _imExcept?.SetValue(im, 0f);
            if (s.IncludeLock > 5f) _imInclude?.SetValue(im, 0f);
            if (s.EscLock > 5f) _gdEsc?.SetValue(GameDirector.instance, 0f);
            return "one of the game's own input locks was set for a long time: ended it";
        });

        // A note-only rule: with fix false, it takes no action and is logged once, as info.
        Rule("input lock", !s.MenuOpen && s.InputLock > 0f, now, s,
            () => "the player input lock stays on with the menus closed (set every frame by something else: an item, a vehicle, a scripted moment); left alone",
            false);
    }

    // A condition must hold for three seconds before it is acted on; fixes are tried at most three times, notes logged once.
    private void Rule(string id, bool on, float now, VanillaState s, Func<string> act, bool fix = true)
    {
        if (!on)
        {
            _vuSince.Remove(id);
            return;
        }
        // The first sighting only records the time.
        if (!_vuSince.TryGetValue(id, out float since))
        {
            _vuSince[id] = now;
            return;
        }
        _vuDone.TryGetValue(id, out int done);
        // Example: first seen at 10.0, it acts on the first tick at or after 13.0. The timer is
        // then dropped, so a lasting condition waits through a new sighting plus 3 s before the
        // next attempt. Fix counts persist until the watch resets.
        if (now - since < 3f || done >= (fix ? 3 : 1)) return;
        _vuDone[id] = done + 1;
        _vuSince.Remove(id);
        string what;
        try
        {
            what = act();
        }
        catch (Exception e)
        {
            // A failing action still counts as an attempt and is still logged.
            what = "couldn't undo it (" + e.GetBaseException().Message + ")";
        }
        string line = $"[unstick] {now - _vuStart:0.0} s after {_vuWhy}: {what}. State was: {Describe(s)}.";
        if (fix) Plugin.Log.LogWarning(line);
        else Plugin.Log.LogInfo(line);
    }

    public void Banner(string text, Color color, float seconds = 6f)
    {
        _banner = text;
        _bannerColor = color;
        // Replaces any banner already showing; unscaled time keeps it counting down while the game
        // is paused.
        _bannerUntil = Time.unscaledTime + seconds;
    }

    public void OnBossSpawned(int viewId, EliteMod mods)
    {
        if (!Game.InLevel()) return;
        string key = RunInfo.LevelIndex + ":" + viewId;
        // Only the last announced key is remembered, so announcements alternating between two
        // bosses show again each time.
        if (_bossShown == key) return;
        _bossShown = key;
        // Finale takes priority over milestone, which takes priority over a plain boss.
        string kind = Season.IsFinaleLevel(RunInfo.LevelIndex) ? "FINALE BOSS" : RunShape.IsMilestoneLevel(RunInfo.LevelIndex) ? "MILESTONE BOSS" : "BOSS";
        Banner(kind + ": " + Bosses.NameFor(viewId) + "  -  " + Elites.Describe(mods).Replace(" ", ", "), new Color(1f, 0.78f, 0.25f));
        MenuSound(UiSound.Error);
        Notify(PopupKind.Other, "A boss has appeared: " + Bosses.NameFor(viewId), new Color(1f, 0.78f, 0.25f), "boss");
    }

    private void BossReward(EnemyHealth eh)
    {
        // The key holds the run, level and view id, and a false Add means this boss was already
        // rewarded. The set is emptied in one go once it passes 200 entries.
        if (!_bossRewarded.Add(RunInfo.Key + ":" + RunInfo.LevelIndex + ":" + Elites.ViewId(eh))) return;
        if (_bossRewarded.Count > 200) _bossRewarded.Clear();
        System.Random rng = new System.Random();
        // Legendary is certain on milestone levels, otherwise the configured percent chance;
        // unique needs legendary and is certain on finale levels.
        bool legendary = RunShape.IsMilestoneLevel(RunInfo.LevelIndex) || rng.NextDouble() * 100d < Plugin.Cfg.BossLegendaryChance.Value;
        bool unique = legendary && (Season.IsFinaleLevel(RunInfo.LevelIndex) || rng.NextDouble() * 100d < Plugin.Cfg.BossUniqueChance.Value);
        // Non-legendary drops roll one rarity below the maximum, floored at 0.
        GearItem item = Gear.RollExact(rng, legendary ? Gear.MaxRarity : Mathf.Max(0, Gear.MaxRarity - 1), null, unique);
        if (rng.NextDouble() < 0.5) GearSets.MakeSetPiece(item, rng);
        item.freeValue = SalvageCalc.Gross(item);
        GiveGear(item, "boss");
        RollModuleDrop(100f, "boss");
        Account.Count("bosses", 1);
        string name = Bosses.NameFor(Elites.ViewId(eh));
        Color gold = new Color(1f, 0.85f, 0.35f);
        Banner(name.ToUpperInvariant() + " IS DOWN!", gold, 5f);
        AddWorldMark("boss:" + Elites.ViewId(eh), eh.transform.position + Vector3.up, "BOSS DOWN", gold, 15f);
        ClassFx.Show(eh.transform.position, 2f, 15f, gold, 1f, false);
    }

    private bool BannerShowing => _banner != "" && Time.unscaledTime < _bannerUntil;

    private Rect BannerRect(float vw, float vh)
    {
        // Example: a 1920-wide view with a font scale of 1 gives a 1100-wide banner at x 410,
        // placed 10% down the screen.
        float w = Mathf.Min(vw - 32f, 1100f * _fontMul);
        return new Rect((vw - w) / 2f, vh * 0.1f, w, LineH(_h2) + 8f);
    }

    private void DrawBanner(float vw, float vh)
    {
        if (_banner == "" || Time.unscaledTime >= _bannerUntil) return;
        // Fades out over the last 0.6 seconds unless reduced effects is on.
        float alpha = Plugin.Cfg.ReducedEffects.Value ? 1f : Mathf.Clamp01((_bannerUntil - Time.unscaledTime) / 0.6f);
        Color textColor = new Color(_bannerColor.r, _bannerColor.g, _bannerColor.b, alpha);
        Rect r = BannerRect(vw, vh);
        Color old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.8f * alpha);
        GUI.DrawTexture(r, _texPanel);
        // Restoring the color keeps later GUI drawing from being tinted.
        GUI.color = old;
        ShadowLabel(r, _banner, _h2Center, textColor, 2f);
    }

    private void AddWorldMark(string id, Vector3 pos, string text, Color color, float seconds)
    {
        // A mark with the same id is replaced rather than duplicated, and at 40 marks the oldest
        // added is dropped. Marks expire on scaled time, unlike the banner.
        _worldMarks.RemoveAll(m => m.Id == id);
        if (_worldMarks.Count >= 40) _worldMarks.RemoveAt(0);
        _worldMarks.Add(new WorldMark { Id = id, Pos = pos, Text = text, Color = color, Until = Time.time + seconds });
    }

    private void RemoveWorldMark(string id)
    {
        _worldMarks.RemoveAll(m => m.Id == id);
    }
}
