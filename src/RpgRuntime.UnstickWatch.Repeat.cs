using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
    // ---------- stamina-drain diagnostics ----------
        private void StaminaDiag(PlayerController pc, float maxBonus, float drainPct)
        {
            bool sprinting = Game.Get<bool>(pc, "sprinting", false);
            float now = Time.unscaledTime;
            float e = Game.Get<float>(pc, "EnergyCurrent", 0f);
            if (!sprinting || e <= 0f) { _stDiagStartE = -1f; return; }
            if (_stDiagStartE < 0f)
            {
                _stDiagStartE = e; _stDiagStartT = now; _stDiagFrames = 0; _stDiagAt = now + 2f;
                return;
            }
            _stDiagFrames++;
            if (now < _stDiagAt) return;
            float elapsed = Mathf.Max(0.01f, now - _stDiagStartT);
            float measured = (_stDiagStartE - e) / elapsed;
            Plugin.Log.LogInfo(
                $"[stamina] sprinting {elapsed:0.0}s: max {Game.Get<float>(pc, "EnergyStart", 0f):0.0} "
                + $"(bonus {maxBonus:0}% of {_stats[Stat.MaxStamina]:0}%, cap {Plugin.Cfg.MaxStaminaBonus.Value:0}%), "
                + $"now {e:0.0}, measured drain {measured:0.00}/s, game drain {Game.Get<float>(pc, "EnergySprintDrain", 0f):0.00}"
                + $"+{Game.Get<float>(pc, "SprintSpeedUpgrades", 0f):0.00}/s "
                + $"(drain change {drainPct:0}% of {_stats[Stat.StaminaDrain]:0}% sprint / {_stats[Stat.HoldingStaminaDrain]:0}% carrying, "
                + $"cap -{Plugin.Cfg.MaxStaminaDrainReduction.Value:0}%{(_featherFree ? ", Featherlight free" : "")}), "
                + $"sprint drain vanilla {SprintDrain.Vanilla:0.###} -> upgrade mods {SprintDrain.LastGame:0.###} "
                + $"-> used {SprintDrain.LastUsed:0.###}/s (RepoRPG x{SprintDrain.RpgMult:0.###}, floor {SprintDrain.FloorPct:0}%"
                + $"{(SprintDrain.LastFloored ? " reached" : "")}), "
                + $"regen bonus {StaminaRegenBonus:0.0}/s (only while recharging), {_stDiagFrames / elapsed:0} FPS. "
                + Upgrades.StaminaLevelsText(Game.SteamId(Game.LocalPlayer())));
            _stDiagStartE = e;
            _stDiagStartT = now;
            _stDiagFrames = 0;
            _stDiagAt = now + 2f;
        }

    // ---------- stuck-but-alive watchdog ----------
    // The game can leave the player in a level but unable to do anything: a menu page left open,
    // its controls left on the UI map, a chat or text-input flag left on, or one of its own input
    // locks left running. A watch starts with a new scene or a late join and reads the game's own
    // state for the given number of seconds; a late join keeps its reason over a plain new scene.
    private void StartUnstickWatch(string why, float seconds)
    {
        float now = Time.unscaledTime;
        if (_vuUntil < now)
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
        _vuUntil = Mathf.Max(_vuUntil, now + seconds);
    }

    // New-scene marker the unstick watcher reads: each call starts a fresh watch once the scene is live.
    private static void NoteSceneForUnstick()
    {
        if (Instance != null)
        {
            Instance._vuSceneSerial++;
        }
    }

    // Checked every half second while in a level, the lobby or the shop, once the game's level
    // state is Main. Nothing is checked while our own menu or a dialog is open, or while the local
    // player is not spawned yet.
    private void TickUnstick()
    {
        float now = Time.unscaledTime;
        if (now < _vuNext)
        {
            return;
        }
        _vuNext = now + 0.5f;
        if ((!Game.InLevel() && !Game.InLobby() && !Game.InShopLevel())
            || (Game.InLevel() && Game.IsLoading()) || _transitioning)
        {
            _vuSince.Clear();
            return;
        }
        GameDirector director = GameDirector.instance;
        if (director == null || director.currentState != GameDirector.gameState.Main)
        {
            _vuSince.Clear();
            return;
        }
        if (_vuScene != _vuSceneSerial)
        {
            _vuScene = _vuSceneSerial;
            bool walkin = _vuUntil >= now && _vuWhy.StartsWith("a late join");
            StartUnstickWatch(walkin ? _vuWhy : "a new scene", 60f);
            _vuStart = now;
            _vuSince.Clear();
            _vuDone.Clear();
            _vuSnap = false;
            if (walkin)
            {
                Plugin.Log.LogInfo("[late join] the scene is live here (the game's level state is Main); watching the game's own state.");
            }
        }
        if (now >= _vuUntil)
        {
            return;
        }
        if (_menuOpen || _dialogOpen)
        {
            _vuSince.Clear();
            return;
        }
        PlayerAvatar local = Game.LocalPlayer();
        if (local == null || !Game.Get<bool>(local, "spawned", false) || Game.Get<bool>(local, "isDisabled", false))
        {
            return;  // not spawned yet (a mid-level join still loading): everything reads as zero
        }
        try
        {
            CheckVanillaState(now);
        }
        catch (Exception e)
        {
            Game.WarnOnce("[unstick] couldn't read the game's state: " + e.GetBaseException().Message);
            _vuUntil = 0f;
        }
    }

    private static FieldInfo FieldOf(Type t, string n) { return t == null ? null : AccessTools.Field(t, n); }
    private static object UnstickVal(FieldInfo f, object o)
    {
        try { return f == null || (o == null && !f.IsStatic) ? null : f.GetValue(o); }
        catch { return null; }
    }

    private static float UnstickNum(FieldInfo f, object o)
    {
        object v = UnstickVal(f, o);
        try { return v == null ? 0f : Convert.ToSingle(v); }
        catch { return 0f; }
    }

    private static bool UnstickFlag(FieldInfo f, object o)
    {
        object v = UnstickVal(f, o);
        return v is bool && (bool)v;
    }

    // The game's menu/input/chat singletons are reached by reflection, so only the fields we
    // actually read are named. Everything below only READS this state, except the rules' fixes.
    private static void Resolve()
    {
        if (_vuResolved)
        {
            return;
        }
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
            _actPlayer = AccessTools.Property(_imActions.FieldType, "Player");
            _actUi = AccessTools.Property(_imActions.FieldType, "UI");
        }
    }

    private static bool? MapOn(PropertyInfo map, object actions)
    {
        try
        {
            if (map == null || actions == null)
            {
                return null;
            }
            object inst = map.GetValue(actions);
            object en = inst?.GetType().GetProperty("enabled")?.GetValue(inst);
            if (en is bool)
            {
                return (bool)en;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private VanillaState ReadVanilla()
    {
        Resolve();
        VanillaState s = new VanillaState { Page = "" };
        object mm = UnstickVal(_mmInst, null);
        if (mm != null)
        {
            object state = UnstickVal(_mmState, mm);
            s.MenuOpen = state != null && Convert.ToInt32(state) == 0;  // MenuState 0: open
            Component page = UnstickVal(_mmPage, mm) as Component;
            if (page != null)
            {
                object pi = UnstickVal(_pageIndex, page);
                s.Page = pi != null ? pi.ToString() : page.name;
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
            object state = UnstickVal(_chatState, chat);
            s.ChatState = state != null ? Convert.ToInt32(state) : -1;  // 0 hidden, 1 typing, 2 possessed, 3 sending
        }
        GameDirector d = GameDirector.instance;
        s.EscLock = UnstickNum(_gdEsc, d);
        s.Disable = UnstickFlag(_gdDisable, d);
        s.DisableTimer = UnstickNum(_gdDisableTimer, d);
        s.InputLock = UnstickNum(_pcInput, PlayerController.instance);
        return s;
    }

    private string VanillaStateLine()
    {
        try
        {
            return Describe(ReadVanilla());
        }
        catch
        {
            return "(unreadable)";
        }
    }

    private static string Describe(VanillaState s)
    {
        return "menu manager " + (s.MenuOpen ? "OPEN" : "closed")
            + (s.Page != "" ? " (page " + s.Page + ", " + (s.PageVisible ? "visible" : "not visible") + ")" : " (no page)")
            + ", controls: player map " + (s.PlayerMap == null ? "?" : (s.PlayerMap.Value ? "on" : "OFF"))
            + ", UI map " + (s.UiMap == null ? "?" : (s.UiMap.Value ? "on" : "off"))
            + $", player input lock {s.InputLock:0.0} s, movement lock {s.MoveLock:0.0} s, controls lock {Mathf.Max(s.ExceptLock, s.IncludeLock):0.0} s, "
            + $"game input off {(s.Disable ? $"YES ({s.DisableTimer:0.0} s)" : "no")}, Escape lock {s.EscLock:0.0} s, "
            + "chat " + (s.ChatState == 1 ? "typing" : (s.ChatState == 3 ? "sending" : (s.ChatState == 2 ? "possessed" : "inactive")))
            + (s.ChatActive ? " (flag on)" : "")
            + ", text input " + (s.TextInput ? "ON" : "off");
    }

    // A snapshot of the game's state is logged four seconds into a late join's watch (or once a
    // rule is pending), then each rule is checked.
    private void CheckVanillaState(float now)
    {
        VanillaState s = ReadVanilla();
        float age = now - _vuStart;
        if (!_vuSnap && age >= 4f)
        {
            if (_vuWhy.StartsWith("a late join") || _vuSince.Count > 0)
            {
                _vuSnap = true;
                Plugin.Log.LogInfo($"[unstick] {age:0.0} s after {_vuWhy}: {Describe(s)}.");
            }
        }
        // Stale game menu page: the menu manager reports a page open that is not visible, or a
        // menu-only page during the first 20 seconds of the watch: close all pages.
        bool stale = s.MenuOpen && s.Page != "" && (!s.PageVisible || (s.MenuOnlyPage && age < 20f));
        Rule("menu page", stale, now, s, () =>
        {
            _closeAll?.Invoke(UnstickVal(_mmInst, null), null);
            return "the menu page '" + s.Page + "' (" + (s.PageVisible ? "a page from the menus" : "not visible")
                + ") was left open, so the game kept the player in menu mode (no moving, no Escape menu, no interacting): closed it";
        });
        // Stale menu control state: menus closed but the player map off, with nobody typing in
        // chat or a text field; the game's own SwitchToPlayerInputs switches back.
        Rule("controls", !s.MenuOpen && s.PlayerMap == false && s.ChatState != 1 && !s.TextInput, now, s, () =>
        {
            _toPlayer?.Invoke(UnstickVal(_imInst, null), null);
            return "the game's menus are closed but its controls were still on the menu (UI) map: switched back to the player controls";
        });
        // Stale chat flag: the chat is flagged active while hidden.
        Rule("chat flag", s.ChatActive && s.ChatState == 0, now, s, () =>
        {
            _chatActive?.SetValue(UnstickVal(_chatInst, null), false);
            return "the chat was flagged active with nobody typing (that blocks the Escape menu): flag cleared";
        });
        // Stale text-input flag with no menu open.
        Rule("text input", s.TextInput && !s.MenuOpen, now, s, () =>
        {
            _mmText?.SetValue(UnstickVal(_mmInst, null), false);
            return "a text field was flagged as being typed in with no menu open: flag cleared";
        });
        // The game's own lock timers left above five seconds.
        bool stuckLocks = s.MoveLock > 5f || s.ExceptLock > 5f || s.IncludeLock > 5f || s.EscLock > 5f;
        Rule("locks", stuckLocks, now, s, () =>
        {
            object im = UnstickVal(_imInst, null);
            if (s.MoveLock > 5f) _imMove?.SetValue(im, 0f);
            if (s.ExceptLock > 5f) _imExcept?.SetValue(im, 0f);
            if (s.IncludeLock > 5f) _imInclude?.SetValue(im, 0f);
            if (s.EscLock > 5f) _gdEsc?.SetValue(GameDirector.instance, 0f);
            return "one of the game's own input locks was set for a long time: ended it";
        });
        // A player input lock with the menus closed is something else's business (an item, a
        // vehicle, a scripted moment): observe only, never 'fix'.
        Rule("input lock", !s.MenuOpen && s.InputLock > 0f, now, s, () =>
            "the player input lock stays on with the menus closed (set every frame by something else: an item, a vehicle, a scripted moment); left alone", fix: false);
    }

    // One rule: seen as broken for three seconds, then ended - at most three times per kind per
    // watch (an observe-only rule is logged once) - with the game's state around it logged.
    private void Rule(string id, bool on, float now, VanillaState s, Func<string> act, bool fix = true)
    {
        if (!on)
        {
            _vuSince.Remove(id);
            return;
        }
        if (!_vuSince.TryGetValue(id, out float since))
        {
            _vuSince[id] = now;
            return;
        }
        _vuDone.TryGetValue(id, out int done);
        if (now - since < 3f || done >= (fix ? 3 : 1))
        {
            return;
        }
        _vuDone[id] = done + 1;
        _vuSince.Remove(id);
        string what;
        try
        {
            what = act();
        }
        catch (Exception e)
        {
            what = "couldn't undo it (" + e.GetBaseException().Message + ")";
        }
        string line = $"[unstick] {now - _vuStart:0.0} s after {_vuWhy}: {what}. State was: {Describe(s)}.";
        if (fix)
        {
            Plugin.Log.LogWarning(line);
        }
        else
        {
            Plugin.Log.LogInfo(line);
        }
    }

        // ---------- dramatic moments: boss spawns and boss rewards ----------
        public void Banner(string text, Color color, float seconds = 6f)
        {
            _banner = text;
            _bannerColor = color;
            _bannerUntil = Time.unscaledTime + seconds;
        }

        public void OnBossSpawned(int viewId, EliteMod mods)
        {
            if (!Game.InLevel())
            {
                return;
            }
            string key = RunInfo.LevelIndex + ":" + viewId;
            if (_bossShown == key)
            {
                return;
            }
            _bossShown = key;
            string label = Season.IsFinaleLevel(RunInfo.LevelIndex) ? "FINALE BOSS"
                : (RunShape.IsMilestoneLevel(RunInfo.LevelIndex) ? "MILESTONE BOSS" : "BOSS");
            Banner(label + ": " + Bosses.NameFor(viewId) + "  -  " + Elites.Describe(mods).Replace(" ", ", "),
                new Color(1f, 0.78f, 0.25f), 6f);
            MenuSound(UiSound.Error);
            Notify(PopupKind.Other, "A boss has appeared: " + Bosses.NameFor(viewId), new Color(1f, 0.78f, 0.25f), "boss");
        }

        // Every boss kill gets a visible reward: a gear roll that is legendary on milestone levels
        // or by chance (with a unique chance on top), plus a module roll. Deduplicated so a boss
        // reported twice still pays once.
        private void BossReward(EnemyHealth eh)
        {
            string key = RunInfo.Key + ":" + RunInfo.LevelIndex + ":" + Elites.ViewId(eh);
            if (!_bossRewarded.Add(key))
            {
                return;
            }
            if (_bossRewarded.Count > 200)
            {
                _bossRewarded.Clear();
            }
            System.Random rng = new System.Random();
            bool milestone = RunShape.IsMilestoneLevel(RunInfo.LevelIndex);
            bool legendary = milestone || rng.NextDouble() * 100.0 < Plugin.Cfg.BossLegendaryChance.Value;
            bool unique = legendary && (Season.IsFinaleLevel(RunInfo.LevelIndex)
                || rng.NextDouble() * 100.0 < Plugin.Cfg.BossUniqueChance.Value);
            GearItem g = Gear.RollExact(rng, legendary ? Gear.MaxRarity : Mathf.Max(0, Gear.MaxRarity - 1), null, unique);
            if (rng.NextDouble() < 0.5)
            {
                GearSets.MakeSetPiece(g, rng);
            }
            g.freeValue = SalvageCalc.Gross(g);
            GiveGear(g, "boss");
            RollModuleDrop(100f, "boss");
            Account.Count("bosses", 1);
            string name = Bosses.NameFor(Elites.ViewId(eh));
            Banner(name.ToUpperInvariant() + " IS DOWN!", new Color(1f, 0.85f, 0.3f), 5f);
            // A world marker at the corpse.
            AddWorldMark("boss:" + Elites.ViewId(eh), ((Component)eh).transform.position + Vector3.up,
                "BOSS DOWN", new Color(1f, 0.85f, 0.3f), 15f);
            // A gold effect on top of the marker.
            ClassFx.Show(((Component)eh).transform.position, 2f, 15f, new Color(1f, 0.85f, 0.3f), 1f);
        }

        // The banner is drawn near the top of the screen instead of full-screen: it takes no
        // input and no cursor.
        private bool BannerShowing { get { return _banner != "" && Time.unscaledTime < _bannerUntil; } }

        private Rect BannerRect(float vw, float vh)
        {
            float w = Mathf.Min(vw - 32f, 1100f * _fontMul);
            return new Rect((vw - w) / 2f, vh * 0.1f, w, LineH(_h2) + 8f);
        }

        private void DrawBanner(float vw, float vh)
        {
            if (_banner == "" || Time.unscaledTime >= _bannerUntil)
            {
                return;
            }
            float fade = Plugin.Cfg.ReducedEffects.Value ? 1f : Mathf.Clamp01((_bannerUntil - Time.unscaledTime) / 1.5f);
            Color c = new Color(_bannerColor.r, _bannerColor.g, _bannerColor.b, fade);
            float h = LineH(_h2) + 8f;
            float w = Mathf.Min(vw - 32f, 1100f * _fontMul);
            Rect r = new Rect((vw - w) / 2f, vh * 0.1f, w, h);
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.8f * fade);
            GUI.DrawTexture(r, _texPanel);
            GUI.color = prev;
            ShadowLabel(r, _banner, _h2Center, (c), 2f);
        }

        // ---------- world markers ----------
        // Bosses and part drops appear somewhere on the level, not next to the player, so each
        // marker is projected to the screen from its world position and drawn as a label there,
        // with its distance.
        private void AddWorldMark(string id, Vector3 pos, string text, Color color, float seconds)
        {
            _worldMarks.RemoveAll(m => m.Id == id);
            if (_worldMarks.Count >= 40)
            {
                _worldMarks.RemoveAt(0);
            }
            _worldMarks.Add(new WorldMark { Id = id, Pos = pos, Text = text, Color = color, Until = Time.time + seconds });
        }

        private void RemoveWorldMark(string id)
        {
            _worldMarks.RemoveAll(m => m.Id == id);
        }

        private void DrawWorldMarks(float vw, float vh)
        {
            if (_worldMarks.Count == 0)
            {
                return;
            }
            Camera cam = Camera.main;
            PlayerAvatar local = Game.LocalPlayer();
            if (cam == null || local == null)
            {
                return;
            }
            float now = Time.time;
            float scale = Mathf.Max(0.01f, _lastUiScale);
            float size = 22f * _fontMul;
            for (int i = _worldMarks.Count - 1; i >= 0; i--)
            {
                WorldMark m = _worldMarks[i];
                if (now >= m.Until)
                {
                    _worldMarks.RemoveAt(i);
                    continue;
                }
                float dist = Vector3.Distance(local.transform.position, m.Pos);
                if (dist > 160f)
                {
                    continue;
                }
                Vector3 v = Game.ToScreen(cam, m.Pos + Vector3.up * 0.4f);
                if (v.z < 0f)
                {
                    continue;  // behind the camera
                }
                Vector2 p = new Vector2(v.x / scale, (Screen.height - v.y) / scale);
                if (p.x < 0f || p.x > vw || p.y < 0f || p.y > vh)
                {
                    continue;
                }
                string txt = $"{m.Text}  {dist:0}m";
                _measure.text = txt;
                float w = _smallRight.CalcSize(_measure).x + 16f;
                ShadowLabel(new Rect(p.x - w / 2f, p.y - size / 2f, w, size), txt, _smallCenter, m.Color, 2f);
            }
        }

        // ---------- timed migration notes ----------
        private void TickMigration()
        {
            if (Time.unscaledTime < _migrateTickAt)
            {
                return;
            }
            _migrateTickAt = Time.unscaledTime + 0.5f;
            // Account-level note: shown in the lobby, the shop or a level.
            if (ClassMigration.AccountNote != "" && (Game.InLobby() || Game.InShopLevel() || Game.InLevel()))
            {
                Notify(PopupKind.Other, ClassMigration.AccountNote, new Color(1f, 0.82f, 0.3f), "migrate-account");
                ClassMigration.AccountNote = "";
            }
            if (!RunReady)
            {
                return;
            }
            // Run-level note: shown during a lobby/shop visit.
            RunSave run = _store.Data;
            if (run.migrationNote != "" && (Game.InLobby() || Game.InShopLevel()))
            {
                string note = run.migrationNote;
                // Free re-pick: offered during this visit only.
                note += " You can keep it, or pick any other class once for free here: it starts at Lv "
                    + run.repickLevel + " (" + MenuPrompt + ").";
                Banner("CLASS REPLACED - FREE RE-PICK", new Color(1f, 0.82f, 0.3f), 7f);
                Notify(PopupKind.Level, note, new Color(1f, 0.82f, 0.3f), "migrate-run");
                MenuSound(UiSound.Confirm);
                run.migrationNote = "";
                run.repickSeen = true;
                _store.MarkDirty();
            }
            // The re-pick lapses quietly once the next level starts without it being taken.
            if (run.repickLevel > 0 && run.repickSeen && Game.InLevel())
            {
                run.repickLevel = 0;
                run.repickSeen = false;
                _store.MarkDirty();
                Plugin.Log.LogInfo("[migrate] the free re-pick was not used (the next level started).");
            }
        }

        // True when picking this class NOW is the migration prompt's free re-pick: a re-pick is
        // pending, the target is another class below the re-pick level, in a lobby or the shop.
        // toLevel receives the level the pick starts at.
        private bool RepickSwitch(ClassDef target, out int toLevel)
        {
            toLevel = 0;
            RunSave save = _store.Data;
            if (save.repickLevel <= 0 || target == Current || (!Game.InLobby() && !Game.InShopLevel()))
            {
                return false;
            }
            ClassProgress p = save.classes.Find(x => x.classId == target.id);
            int target_level = Mathf.Clamp(save.repickLevel, 1, Leveling.MaxLevel);
            if (p != null && p.level >= target_level)
            {
                return false;
            }
            toLevel = target_level;
            return true;
        }

        // ---------- crafting parts ----------
        private int[] Parts
        {
            get
            {
                RunSave s = _store.Data;
                if (s.parts == null || s.parts.Length < 4)
                {
                    int[] p = new int[4];
                    if (s.parts != null)
                    {
                        Array.Copy(s.parts, p, s.parts.Length);
                    }
                    s.parts = p;
                }
                return s.parts;
            }
        }

        public string PartsShort()
        {
            int[] p = Parts;
            return $"{Crafting.Short[0]}{p[0]} {Crafting.Short[1]}{p[1]} {Crafting.Short[2]}{p[2]} {Crafting.Short[3]}{p[3]}";
        }

        // A level part drop was announced: remember it and mark it in the world. It stays until
        // its own countdown ends or it is taken.
        public void OnPartDrop(int id, Vector3 pos, int[] counts, float seconds)
        {
            if (!Game.InLevel() || counts == null || counts.Length < 4)
            {
                return;  // a client that already left its level must not mark a stale drop
            }
            if (_partDrops.Count >= 60)
            {
                ClearPartDrops();
            }
            _partDrops[id] = new PartDrop { Pos = pos, Counts = counts, Until = Time.time + Mathf.Clamp(seconds, 5f, 600f) };
            int first = 0;
            for (int i = 0; i < 4; i++)
            {
                if (counts[i] > 0)
                {
                    first = i;  // the highest tier in the pile colours the marker
                }
            }
            AddWorldMark("part:" + id, pos,
                Crafting.Names[first] + (counts[0] + counts[1] + counts[2] + counts[3] > 1 ? " +" : ""),
                Crafting.Colors[first], seconds);
        }

        private void TickParts(PlayerAvatar local)
        {
            // Walking up to a part drop claims it: the host takes it directly, a guest asks the
            // host for it. Expired and taken drops are removed with their markers.
            if (_partDrops.Count == 0 || Time.time < _nextPartCheck)
            {
                return;
            }
            _nextPartCheck = Time.time + 0.25f;
            if (!Game.IsAlive(local) || !Game.InLevel() || Game.IsLoading())
            {
                return;
            }
            float now = Time.time;
            List<int> done = new List<int>();
            foreach (KeyValuePair<int, PartDrop> e in _partDrops)
            {
                PartDrop d = e.Value;
                if (now >= d.Until || d.Taken)
                {
                    done.Add(e.Key);
                    continue;
                }
                if (now - d.AskedAt < 5f || (local.transform.position - d.Pos).sqrMagnitude > 1.5f * 1.5f)
                {
                    continue;
                }
                d.AskedAt = now;
                if (Game.IsMaster())
                {
                    Crafting.HostTake(Game.ActorNumber(local), e.Key);
                }
                else
                {
                    Net.SendPartTake(e.Key);
                }
            }
            foreach (int id in done)
            {
                _partDrops.Remove(id);
                RemoveWorldMark("part:" + id);
            }
        }

        public void OnPartGrant(int id, int[] counts, string reason)
        {
            if (id >= 0 && _partDrops.TryGetValue(id, out PartDrop d))
            {
                if (reason == "far")
                {
                    d.AskedAt = Time.time - 4f;  // retry soon
                    return;
                }
                d.Taken = true;
                RemoveWorldMark("part:" + id);
            }
            if (reason == "gone" || reason == "taken")
            {
                return;
            }
            AddParts(counts, reason);
        }

        private void AddParts(int[] counts, string reason)
        {
            if (!Plugin.Cfg.CraftingParts.Value || counts == null)
            {
                return;
            }
            int[] p = Parts;
            bool any = false;
            for (int i = 0; i < 4 && i < counts.Length; i++)
            {
                int c = Mathf.Clamp(counts[i], 0, 50);
                if (c > 0)
                {
                    p[i] = Mathf.Min(9999, p[i] + c);
                    any = true;
                }
            }
            if (!any)
            {
                return;
            }
            Notify(PopupKind.Loot, "+" + Crafting.Describe(counts) + (reason != "" && reason != "pickup" ? " (" + reason + ")" : ""), Crafting.Colors[1], "parts");
            _store.MarkDirty();
        }

        // Per-level part bonuses: the counters reset when a new level index is seen.
        private void PartLevelCheck()
        {
            RunSave s = _store.Data;
            if (s.partBonusLevel == RunInfo.LevelIndex)
            {
                return;
            }
            s.partBonusLevel = RunInfo.LevelIndex;
            s.dodgesThisLevel = 0;
            s.dodgePartGiven = false;
            s.lurePartGiven = false;
        }

        private void PartsOnDodge()
        {
            if (!Game.InLevel())
            {
                return;
            }
            PartLevelCheck();
            RunSave s = _store.Data;
            s.dodgesThisLevel++;
            if (s.dodgesThisLevel >= 5 && !s.dodgePartGiven)
            {
                s.dodgePartGiven = true;
                AddParts(new[] { 0, 1, 0, 0 }, "5 dodges");
            }
        }

        private void PartsOnSalvage(int rarity)
        {
            // Salvaging rarity 2 and up pays parts: 1 or 2 of the first tier, or 1 of the second
            // tier from rarity 4.
            if (rarity == 2)
            {
                AddParts(new[] { 1, 0, 0, 0 }, "salvage");
            }
            else if (rarity == 3)
            {
                AddParts(new[] { 2, 0, 0, 0 }, "salvage");
            }
            else if (rarity >= 4)
            {
                AddParts(new[] { 0, 1, 0, 0 }, "salvage");
            }
        }

        private void ClearPartDrops()
        {
            foreach (int id in _partDrops.Keys)
            {
                RemoveWorldMark("part:" + id);
            }
            _partDrops.Clear();
        }

        private static int[] Cost(Recipe r)
        {
            int[] cost;
            switch (r)
            {
                case Recipe.Reroll: cost = new[] { 3, 1, 0, 0 }; break;
                case Recipe.Raise: cost = new[] { 0, 2, 0, 0 }; break;
                case Recipe.Upgrade: cost = new[] { 0, 2, 1, 0 }; break;
                default: cost = new[] { 0, 0, 2, 1 }; break;
            }
            if (RunShape.Has("spare_parts"))
            {
                // Cheaper recipes, down to a 1-part floor.
                for (int i = 0; i < cost.Length; i++)
                {
                    if (cost[i] > 1)
                    {
                        cost[i]--;
                    }
                }
            }
            return cost;
        }
    }

}
