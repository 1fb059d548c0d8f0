/*
 * Runs the per-frame RPG layer as a single MonoBehaviour. Update wraps UpdateMain in guards and
 * NetMeter timing. UpdateMain ticks the subsystems in a fixed order and returns early while a
 * level loads, while host settings are pending, or until EnsureRun has bound the save store to
 * this player and run key. As a client, EnsureRun and LoadRun wait for the host's run info and
 * progress before loading. Late-join notes record a pick window and a catch-up level, and
 * LateJoinCatchUp applies them once a class exists. Perk hooks bump counters and apply effects,
 * and set the shared _statsDirty and _nextCombatSend fields that make UpdateMain rebuild stats and
 * resend reports.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first runtime; any later one disables and destroys itself, so this
        /// keeps pointing at the first.
        /// </summary>
        public static RpgRuntime Instance { get; private set; }
        /// <summary>
        /// Reads through to the store on each access, so it follows whichever save LoadRun last
        /// bound with _store.Use.
        /// </summary>
        public RunSave Run { get { return _store.Data; } }

        /// <summary>
        /// Each call moves the timestamp forward. UpdateMain broadcasts only after 0.5 s of
        /// unscaled time passes with no further call, so a burst of edits yields one broadcast.
        /// </summary>
        public void MarkSettingsDirty() { _settingsDirtyAt = Time.unscaledTime; }

        /// <summary>
        /// Null means no class is picked; EnsureRun clears it on every reload and rebuilds it from
        /// the save's selectedClass.
        /// </summary>
        public ClassDef Current { get; private set; }
        public ClassProgress CurrentProgress { get; private set; }

        /// <summary>
        /// Counts the controller as set up once its stored original sprint speed is positive; the 0
        /// fallback makes an unreadable field count as not ready.
        /// </summary>
        static bool PcReady(object pc) { return Game.Get<float>(pc, "playerOriginalSprintSpeed", 0f) > 0.0f; }

        /// <summary>
        /// True while either override timer is still counting down, meaning the game is temporarily
        /// driving speed or time scale itself.
        /// </summary>
        static bool PcOverridden(object pc)
        {
            return Game.Get<float>(pc, "overrideSpeedTimer", 0f) > 0.0f
                || Game.Get<float>(pc, "overrideTimeScaleTimer", 0f) > 0.0f;
        }

        /// <summary>
        /// Reads the health component's healthSet flag; it is false until the game marks health as
        /// set.
        /// </summary>
        static bool HealthReady(object ph) { return Game.Get<bool>(ph, "healthSet"); }

        /// <summary>
        /// Builds a new array on each read, holding the ten tracked fields in a fixed order.
        /// </summary>
        TrackedField[] AllTracked
        {
            get
            {
                return new[]
                {
                    _maxHealth, _move, _sprint, _crouch, _jumpForce, _jumpExtra, _energyMax, _grabStrength,
                    _grabRange, _throw,
                };
            }
        }

        /// <summary>
        /// Runs after Awake; the neighbour report starts as a coroutine so Start itself never
        /// blocks.
        /// </summary>
        void Start()
        {
            NativeMenu.TryRegister();
            Compat.Detect();
            StartCoroutine(ReportNeighbours());
        }

        /// <summary>
        /// Uses a realtime wait, so the 5 s delay ignores time scale and pauses.
        /// </summary>
        System.Collections.IEnumerator ReportNeighbours()
        {
            // Let the other mods patch first
            yield return new WaitForSecondsRealtime(5f);
            Plugin.ReportPatchNeighbours();
        }

        /// <summary>
        /// Only opens; closing goes through SetMenuOpen or ForceCloseMenu.
        /// </summary>
        public void OpenModMenu() { SetMenuOpen(true); }

        /// <summary>Status lines for a native-menu readout.</summary>
        public List<string> StatusLines()
        {
            // The class and skill lines need both Current and CurrentProgress. The attribute, gear
            // and perk lines are added in either case.
            var lines = new List<string>();
            RunSave run = _store.Data;
            if (Current == null || CurrentProgress == null) lines.Add("No class picked yet");
            else
            {
                lines.Add(string.Format("{0}  -  Level {1}", Current.name, CurrentProgress.level));
                lines.Add(string.Format("Skill points: {0}", Leveling.AvailablePoints(CurrentProgress)));
            }
            lines.Add(string.Format("Attribute points: {0}", Leveling.AvailableAttributePoints(CurrentProgress, run)));
            // Shown only while at least one pick is waiting.
            if (run.perkPicksPending > 0) lines.Add(string.Format("Perk picks ready: {0}", run.perkPicksPending));
            lines.Add(string.Format("Gear: {0} items, perks: {1}", run.inventory.Count, run.perks.Count));
            return lines;
        }

        /// <summary>
        /// A second runtime is rejected here, before it subscribes to any event.
        /// </summary>
        void Awake()
        {
            // Turns off Unity's OnGUI layout pass for this component.
            useGUILayout = false;
            // Counts every Awake, including rejected duplicates.
            _instances++;
            if (Instance != null && Instance != this)
            {
                // The game normally runs at most ONE runtime - a second would claim the same hooks and put the
                // same component on the avatar.
                Plugin.Log.LogWarning("A second RepoRPG runtime was created - removed (only one may run)");
                // Disabling first stops Update from running on the duplicate before the deferred
                // Destroy takes effect at the end of the frame.
                enabled = false;
                Destroy(this);
                return;
            }
            Instance = this;
            // A run-info change only raises the flag; the rebuild happens once, later, in
            // UpdateMain.
            RunInfo.Changed += () => _statsDirty = true;
            // Runs on every scene load. Game state is notified first, then scene bookkeeping, the
            // rebase window, the menu close, the scrap baseline and the UI probe. The class
            // cleanup runs last under PatchGuard.Run with its own label.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded +=
                (UnityEngine.SceneManagement.Scene _, UnityEngine.SceneManagement.LoadSceneMode __) =>
                {
                    Game.SceneLoaded();
                    NoteSceneLoaded();
                    NoteSceneForUnstick();
                    // Gives TrackedField a 6-second rebase window after each load.
                    TrackedField.OpenRebaseWindow(6f);
                    ForceCloseMenu("the scene changed");  // never survive across a scene (a leftover can lock the UI open)
                    Scrap.ResetBaseline();
                    StartCoroutine(VanillaStyle.ProbeSoon());  // the UI theme
                    PatchGuard.Run("scene change cleanup", () => { ThirdWaveReset(); ClassHost.Instance?.OnSceneChanged(); });
                };
        }

        /// <summary>
        /// Game values are restored before anything is written. Then the run store, the save book,
        /// the writer and the account are each flushed.
        /// </summary>
        void OnApplicationQuit()
        {
            RestoreGameValues();
            _store.SaveNow();
            SaveBook.WriteNow();
            SaveWriter.Flush();
            Account.SaveNow();
        }

        /// <summary>
        /// The notices tick even when the runtime guard is off. Player-count and meter errors only
        /// produce a one-time warning. NetMeter.EndMod runs even after UpdateMain throws, because
        /// the catch swallows the exception.
        /// </summary>
        void Update()
        {
            Guard.TickNotice();
            GameCheck.TickNotice();
            long t;
            try { BigLobby.Tick(); NetMeter.Tick(); }
            catch (Exception ex) { Game.WarnOnce("[players] " + ex.GetBaseException().Message); }
            if (!Guard.On("player runtime")) return;
            t = NetMeter.Begin();
            try { UpdateMain(); }
            catch (Exception ex) { Guard.Fail("player runtime", ex); }
            NetMeter.EndMod(t);
        }

        /// <summary>
        /// Everything up to the early returns runs every frame, with or without a level, a local
        /// player or a loaded run.
        /// </summary>
        void UpdateMain()
        {
            TickTransition();
            WatchLevelEnd();
            UiDiag.Tick();
            try { HandleInput(); } catch (Exception ex) { UiDiag.Error(ex); }
            NetReliability.Tick(Net.ResendAction);
            TickPendingBuys();
            TickPendingSalvage();
            TickContractRequests();
            SyncUiInputBlock();
            TickAttributes();
            TickCommits();
            try { TickClassWindow(); } catch (Exception ex) { UiDiag.Error(ex); }
            // Retries on every 90th frame (about 1.5 s at 60 fps) until ValueScale reports ready,
            // only in the menu level and only once RunManager exists.
            if (!ValueScale.Ready && Time.frameCount % 90 == 0 && Game.InMenuLevel())
            {
                try { if (RunManager.instance != null) StartCoroutine(ValueScale.BuildSlowly()); }
                catch (Exception ex) { Plugin.Log.LogWarning("[valuables] catalog: " + ex.Message); }
            }
            try { HostSettings.TickDefault(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[presets] default preset: " + ex.Message); }
            // Late-join work has its own guard, so a throw there disables only this section.
            if (Guard.On("late join"))
            {
                try
                {
                    LateJoinHost.Tick();
                    TickLateJoinJoiner();
                    TickJoinWatch();
                    TickUnstick();
                    // Checked on every 120th frame, roughly every 2 s at 60 fps.
                    if (Time.frameCount % 120 == 0) Compat.CheckKeysOnce();  // keybind conflict note (after late rebinds)
                }
                catch (Exception ex) { Guard.Fail("late join", ex); }
            }
            // Everything below needs a finished load, the host's settings, a local player and a
            // bound run.
            if (Game.InLevel() && Game.IsLoading()) return;
            if (WaitingForHostSettings()) return;
            PlayerAvatar local = Game.LocalPlayer();
            // False from EnsureRun means still waiting for an identity, the host's run info or
            // progress. It is tried again next frame.
            if (local == null || !EnsureRun(local)) return;

            _store.Tick();
            // Host-only ticks; clients skip the save book, scrap polling and shop highlights.
            if (Game.IsMaster()) { SaveBook.Tick(); Scrap.HostPoll(); PatchGuard.Run("highlights (shop)", TeamPlay.HostShopTick); }
            TickHighlightsCard();
            RunThreat.Tick();
            Account.Tick();
            TickAccountSummary();
            TickRunShape();
            // Each feature has its own guard name, so an exception passed to Guard.Fail stops that
            // feature and leaves the others running.
            if (Guard.On("mod shop")) try { TickShop(local); } catch (Exception ex) { Guard.Fail("mod shop", ex); }
            if (Guard.On("contracts")) try { TickContracts(local); } catch (Exception ex) { Guard.Fail("contracts", ex); }
            if (Guard.On("part pickups")) try { TickParts(local); TickTeamVoteHold(local); } catch (Exception ex) { Guard.Fail("part pickups", ex); }
            ClassClaims.Tick(Current == null ? null : Current.id);
            if (Guard.On("roster")) try { Roster.Tick(); } catch (Exception ex) { Guard.Fail("roster", ex); }
            // Any number of sources may set the flag in a frame, but stats rebuild once here.
            // Bumping the version and zeroing both send timers makes the class stats and combat
            // report go out on this pass.
            if (_statsDirty)
            {
                _stats.Rebuild(Current, CurrentProgress, _store.Data, Plugin.Rpg);
                ApplyClassExtras();
                ApplyRunExtras();
                _statsDirty = false;
                _statsVersion++;
                _classStatsSendAt = 0f;
                _nextCombatSend = 0f;
            }

            if (Time.time >= _nextCombatSend)
            {
                // Without a forced reset, the combat report and aura go out every 30 s; a reset to
                // 0 sends them on the next pass, since Time.time is never below 0.
                _nextCombatSend = Time.time + 30f;
                Net.SendCombat(LocalCombat());
                SendAuraIfNeeded();
            }

            // Contracts get seconds since _levelStartTime, which EnsureRun sets when it first sees
            // a new level index.
            if (Game.InLevel()) Contracts.TickTimers(_store.Data.contracts, Time.time - _levelStartTime);

            if (Game.InLevel()) TeamPlay.TickClient(Time.time);

            TickCharges();
            TickHealFeedback(Game.LocalPlayer());
            TickClassStatsSend();

            TickPerkReport();
            if (Game.IsMaster()) PatchGuard.Run("market", Market.HostTick);
            if (Game.IsMaster()) PatchGuard.Run("ascension", Ascension.HostTick);
            if (Guard.On("research")) try { TickResearch(Game.LocalPlayer()); } catch (Exception ex) { Guard.Fail("research", ex); }

            // Settled lobby change (idle ~0.5 s) to every peer, but
            // not broadcast our own view while we are following the host's preset.
            if (_settingsDirtyAt > 0f && Time.unscaledTime - _settingsDirtyAt > 0.5f)
            {
                // Cleared before the check, so non-hosts and hosts following a preset just drop
                // the change. Example: a change at 10.0 s with nothing after it broadcasts once
                // time passes 10.5 s.
                _settingsDirtyAt = 0f;
                if (Game.IsMaster() && !SettingsSync.Overridden) Net.BroadcastSettings(-1);
            }

            // Buff timer
            if (Time.time >= _buffEnd && _buffEnd > 0.0f)
            {
                // _buffEnd of 0 means no buff is running. Clearing the temp stat and zeroing
                // _nextCombatSend sends the unbuffed numbers at once.
                _buffEnd = 0.0f;
                _stats.SetTemp(null, 0.0f);
                _nextCombatSend = 0f;
                Toast(Current?.active.name + " ended", new Color(0.7f, 0.7f, 0.7f), 3f);
            }

            // The fall guard runs for any living player, even one with no class.
            if (Game.IsAlive(local)) TickFallGuard(local);

            // With no class, any active pull ends and all class, perk and stat ticks are skipped.
            if (Current == null)
            {
                if (_pull != null) EndPull("class changed");
                return;
            }
            TickSignature(local);
            if (Guard.On("class abilities")) try { TickNewClasses(local); } catch (Exception ex) { Guard.Fail("class abilities", ex); }
            if (Guard.On("perks")) try { TickPerks(local); TickAttrs(local); TickGear(local); }
                catch (Exception ex) { Guard.Fail("perks", ex); }

            // Applied even while dead; only the ticks below need a living avatar.
            ApplyStats(local);

            if (!Game.IsAlive(local)) return;
            TickRegen(local);
            TickAura(local);
            TickHealOverTime(local);
            TickSense(local);
            TickScan(local);
        }

        /// <summary>Reset the store when the local id OR the run key changes. Reads the matching save
        /// (or starts a fresh one).</summary>
        bool EnsureRun(PlayerAvatar local)
        {
            // The save file is per person, so the owner id decides which progress is loaded.
            string steamId = Game.SteamId(local);
            if (string.IsNullOrEmpty(steamId))
            {
                // Multiplayer with no identity yet: the save file is per person, so wait
                if (Game.IsMultiplayer()) return false;
                // Single player without an id shares one owner id, "local".
                steamId = "local";
            }

            RunInfo.CheckRoom();
            if (Game.IsMaster())
            {
                // The host refreshes run info when the key is empty, did not come from the host,
                // or it is outside a level. Inside a level with a host key, the key stays fixed.
                if (RunInfo.Key == "" || !RunInfo.FromHost || !Game.InLevel()) RunInfo.RefreshAsHost();
            }
            else
            {
                RunInfo.EnsureClient();
                // Joined a multiplayer lobby: wait for the host's run info before loading any progress
                if (!RunInfo.FromHost)
                {
                    // -1 means not waiting. The first waiting frame stores the start, so with a
                    // start at 100 s the client returns false until 106 s, then goes on with the
                    // key it has.
                    if (_waitForHostSince < 0f) _waitForHostSince = Time.unscaledTime;
                    // ...but never for ever: without an answer from the host, stop waiting after a few seconds
                    if (Time.unscaledTime - _waitForHostSince < 6f) return false;
                }
                else _waitForHostSince = -1f;
            }

            // Reloads on a new owner, a new run key or a pending host reload. The reason text
            // picks the first of these that matches.
            if (_store.OwnerId != steamId || _store.RunKey != RunInfo.Key || _reloadFromHost)
            {
                string why = _store.OwnerId != steamId ? "player"
                    : _store.RunKey != RunInfo.Key ? "run key '" + _store.RunKey + "' -> '" + RunInfo.Key + "'"
                    : "progress from the host";
                // The flag is cleared before loading. If LoadRun returns false, only an owner or
                // key mismatch triggers another attempt.
                _reloadFromHost = false;
                if (!LoadRun(steamId)) return false;
                NoteRunReload(why);   // cross-save account: record what ARRIVED (before class startup changes values)
                RefundOldTrees();
                if (Current != null || _store.Data.selectedClass != "")
                    ClassTrace("run data (re)loaded (" + why + "): class in this save '" + _store.Data.selectedClass
                        + "' (was playing '" + (Current == null ? "none" : Current.id) + "')");
                // Re-create the current class from the save; raise the event if the class went away
                ClassDef beforeReload = Current;
                // Clearing Current makes SelectClass rebuild from the save alone. The old class is
                // kept so a class that vanished raises the change event.
                Current = null;
                SelectClass(_store.Data.selectedClass, false);
                if (Current == null && beforeReload != null)
                    RaiseClassChanged(beforeReload, null, "the run was reloaded");
                // Milestones and stats are recomputed for the newly loaded data.
                CheckPerkMilestones();
                _statsDirty = true;
                // The welcome toast appears only for an existing, non-temporary save that restores
                // a class.
                if (_store.LoadedExisting && !RunStore.IsTempKey(RunInfo.Key) && Current != null && CurrentProgress != null)
                    Toast(string.Format("Welcome back - {0} Lv {1}, {2} gear, ", Current.name, CurrentProgress.level,
                        _store.Data.inventory.Count) + string.Format("{0} perks restored", _store.Data.perks.Count),
                        new Color(1f, 0.7f, 0.12f), 5f);
            }

            // A new run id under the same key: a fresh run starts
            if (RunInfo.RunId != "" && _store.RunKey == RunInfo.Key && _store.Data.runId != RunInfo.RunId)
            {
                // no run id recorded yet: adopt it (not a new run)
                if (_store.Data.runId == "") { _store.Data.runId = RunInfo.RunId; _store.MarkDirty(); }
                else { NewRunReset(steamId, "run '" + _store.Data.runId + "' ended, now run '" + RunInfo.RunId + "'"); }
            }

            // The level block below runs only inside a level, after any reload or run reset above.
            RunSave run = _store.Data;
            if (Game.InLevel())
            {
                // Only ever raised, so this holds the deepest level index reached in this save.
                if (RunInfo.LevelIndex > run.highestLevelSeen)
                {
                    run.highestLevelSeen = RunInfo.LevelIndex;
                    _store.MarkDirty();
                }

                // contractLevel also marks level-start work as done. Going from index 3 to 4 runs
                // contracts, starter unlocks, starter gear and research once, and starts the level
                // timer.
                if (run.contractLevel != RunInfo.LevelIndex)
                {
                    run.contractLevel = RunInfo.LevelIndex;
                    _levelStartTime = Time.time;
                    PatchGuard.Run("contracts level start",
                        () => { ContractsLevelStart(run); });  // bounties for this level
                    GiveStarterUnlocks(run);   // Tier 0 perks/boosters (one-time)
                    PatchGuard.Run("class starter", EnsureStarterGear);
                    PatchGuard.Run("research level", () => { ResearchLevelStartClientE(); ResearchLevelStartClientX(); ResearchLevelStartClientC(); });
                    _store.MarkDirty();
                }
            }
            return true;
        }


        /// <summary>Load the save for this player and run key; the previous save is written first
        /// when the key changes.</summary>
        bool LoadRun(string id)
        {
            // On a key change the previous save is written while the store still holds it, before
            // Use replaces it.
            string key = RunInfo.Key;
            if (_store.Loaded && _store.RunKey != key) _store.SaveNow();

            // Temporary keys are never shared progress and never cached
            if (RunStore.IsTempKey(key)) { _store.Use(id, key, null); return true; }

            // Host: the save book holds the progress
            if (Game.IsMaster())
            {
                // The host reads its own save book. A null entry goes to the store as it is, and
                // the store is written at once.
                RunSave preferred = SaveBook.Get(key, id);
                _store.Use(id, key, preferred);
                if (preferred == null) _store.SaveNow();  // new run UNDER THIS KEY: write the file
                RunStore.PruneCaches(id);
                return true;
            }

            // Client: ask the host for this player's progress
            if (_askKey != key)
            {
                // A new key resets all ask state. _askNext of 0 sends the first request on this
                // same call, and old replies are dropped.
                _askKey = key; _askSince = Time.unscaledTime; _askNext = 0f; _gotKey = ""; _gotData = null; _fellBackKey = "";
            }
            // _gotKey equal to the key means the host answered. An answer with no data falls back
            // to the local cache for this run id.
            if (_gotKey == key)
            {
                RunSave host = _gotData ?? RunStore.ReadCache(id, key, RunInfo.RunId);  // nothing sent = this host save has no entry for us yet
                if (_gotData == null && host != null) Plugin.Log.LogInfo("The host had no progress for you in this save; using your own copy.");
                _store.Use(id, key, host);
                _store.SaveNow();
                RunStore.PruneCaches(id);
                return true;
            }
            // After 8 s without an answer, the local cache is used and _fellBackKey records the
            // fallback for this key.
            if (Time.unscaledTime - _askSince > 8f)
            {
                // No answer from the host: the cached run copy with the same run id
                Plugin.Log.LogWarning("The host didn't send your progress (older mod version?); using your own copy of this save.");
                RunSave cached = RunStore.ReadCache(id, key, RunInfo.RunId);
                _store.Use(id, key, cached);
                _fellBackKey = key;
                if (cached != null) _store.SaveNow();  // refresh the cache for offline play next time
                return true;
            }
            // While waiting, the request repeats every 2 s, at about 0, 2, 4, 6 and 8 s, before
            // the timeout takes over.
            if (Time.unscaledTime >= _askNext) { _askNext = Time.unscaledTime + 2f; Net.AskProgress(key, id); }
            return false;  // wait until the progress arrives
        }

        /// <summary>Let the combat and perk reports go out again soon: a host or a late joiner may
        /// have missed them.</summary>
        public void ResendState()
        {
            // On a big lobby: stagger each peer's reply by its actor number.
            float jitter = PlayerScaling.RoomPlayers() > BigLobby.VanillaMax ? Game.ActorNumber(Game.LocalPlayer()) % 20 * 0.1f : 0f;
            // ...and sooner than the 30 s tick would deliver: the joiner is waiting for these.
            _nextCombatSend = jitter > 0f ? Time.time + jitter : 0f;
            // Combat uses game time and the perk report uses unscaled time. Example: in a lobby
            // above VanillaMax, actor 27 waits 27 % 20 * 0.1 = 0.7 s; otherwise both go out on the
            // next pass.
            _nextPerkReport = jitter > 0f ? Time.unscaledTime + jitter : 0f;
        }

        /// <summary>Refund points spent under an older attribute or skill-tree version.</summary>
        void RefundOldTrees()
        {
            // Class migration runs first, so the refunds below see the migrated data.
            RunSave run = _store.Data;
            if (ClassMigration.MigrateRun(run)) _store.MarkDirty();
            // Attributes rework: the spent attribute points are refunded
            if (run.attributeVersion != Plugin.Rpg.attributeVersion)
            {
                // Spent points are counted before the clear. The version is updated even when
                // nothing was spent, so this runs once per version change.
                int points = run.SpentAttributePoints();
                run.attributes.Clear();
                run.attributeVersion = Plugin.Rpg.attributeVersion;
                _store.MarkDirty();
                if (points > 0)
                {
                    Plugin.Log.LogInfo(string.Format("Attributes changed (v{0}): refunded {1} attribute point(s).", run.attributeVersion, points));
                    Toast(string.Format("Attributes reworked - your {0} attribute point{1} were refunded", points, points == 1 ? "" : "s"),
                        new Color(1f, 0.7f, 0.12f), 6f);
                }
            }
            // A tree version change clears the ranks of every class in the save, not just the
            // current one. Example: 5 and 3 spent points toast as 8 refunded.
            int current = Plugin.Db.TreeVersion;
            if (run.treeVersion == current) return;

            int refunded = 0;
            foreach (ClassProgress p in run.classes)
            {
                refunded += p.SpentPoints();
                p.ranks.Clear();
            }
            run.treeVersion = current;
            _store.MarkDirty();
            if (refunded > 0)
            {
                Plugin.Log.LogInfo(string.Format("Skill trees changed (v{0}): refunded {1} skill point(s).", current, refunded));
                Toast(string.Format("Skill trees redesigned - your {0} skill point{1} were refunded", refunded, refunded == 1 ? "" : "s"),
                    new Color(1f, 0.7f, 0.12f), 6f);
            }
        }

        // === Late join ===

        public void OnLateJoinNote(int where, float pickSeconds, int catchUpLevel, float shieldSeconds)
        {
            // where codes: 2 is mid-level, 1 is the shop, any other value is the truck.
            RunSave run = _store?.Data;
            string place = where == 2 ? "mid-level" : where == 1 ? "in the shop" : "in the truck";
            // A timed pick window opens only mid-level with no class. The seconds are clamped to
            // 10–120, so 5 becomes 10 and 300 becomes 120.
            if (where == 2 && Current == null && pickSeconds > 0f)
            {
                Game.LateJoinPickUntil = Time.unscaledTime + Mathf.Clamp(pickSeconds, 10f, 120f);
                Notify(PopupKind.Other, string.Format("You joined {0}: pick a class in the next {1:0} s ({2})", place, Mathf.Clamp(pickSeconds, 10f, 120f), MenuPrompt),
                    Accent, "chooseclass");
            }
            else if (Current == null)
            {
                Notify(PopupKind.Other, where == 2 ? "You joined mid-level: pick a class in the next lobby or shop"
                    : "You joined " + place + ": choose your class (" + MenuPrompt + ")", Accent, "chooseclass");
            }
            else
            {
                Notify(PopupKind.Other, string.Format("You joined {0} - welcome back, {1} Lv {2}", place,
                    Current?.name ?? "your class", CurrentProgress?.level ?? 1), Accent, "");
            }
            // brief calm while you pick a class
            if (shieldSeconds > 0f) _ljShieldUntil = Time.time + Mathf.Clamp(shieldSeconds, 0f, 30f);
            // The catch-up level is recorded only for a save with no class progress yet and no
            // catch-up done. LateJoinCatchUp applies it once a class exists.
            if (run != null && catchUpLevel > 1 && !run.catchUpDone && run.classes.Count == 0)
            {
                run.catchUpLevel = catchUpLevel;
                _store?.MarkDirty();
            }
            // Mid-level joiners are told contracts wait for the next board.
            if (where == 2 && run != null)
                Toast("Contracts: the next board is between levels", new Color(0.8f, 0.8f, 0.8f), 4f);
        }

        public void OnLateJoinAnnounce(string name, int where)
        {
            // Controlled by the LateJoinAnnounce config entry.
            if (!Plugin.Cfg.LateJoinAnnounce.Value) return;
            Notify(PopupKind.Other, name + " joined " + (where == 2 ? "mid-level" : where == 1 ? "in the shop" : "in the truck"),
                new Color(0.6f, 0.9f, 1f), "");
        }

        void LateJoinCatchUp()
        {
            RunSave run = _store.Data;
            // Needs a pending catch-up above level 1 and an active class.
            if (run.catchUpDone || run.catchUpLevel <= 1 || Current == null || CurrentProgress == null) return;
            // Marked done before granting anything, so it applies at most once per save even if no
            // XP is due.
            run.catchUpDone = true;
            // Capped at Leveling.MaxLevel.
            int target = Mathf.Min(run.catchUpLevel, Leveling.MaxLevel);
            int xp = 0;
            // Sums the XP for each missing level. From level 1 to target 4, that is XpToNext(1) +
            // XpToNext(2) + XpToNext(3).
            for (int lv = CurrentProgress.level; lv < target; lv++) xp += Leveling.XpToNext(lv);
            if (xp > 0)
            {
                Leveling.AddXp(CurrentProgress, xp);
                _statsDirty = true;
                CheckPerkMilestones();
                Notify(PopupKind.Level, string.Format("Catch-up: {0} starts at Lv {1} - {2} skill points to spend ({3})",
                    Current.name, CurrentProgress.level, Leveling.AvailablePoints(CurrentProgress), MenuPrompt), null, "level");
            }
            if (Plugin.Cfg.StartGear.Value)
            {
                // a starter kit that fits how deep the run already is
                int levelIndex = RunInfo.LevelIndex;
                // Level index 0–2 gives rarity 0, 3–6 gives 1, 7–12 gives 2 and 13 or more gives
                // 3, each capped by Gear.MaxRarity.
                int rarity = Mathf.Min(Gear.MaxRarity, levelIndex >= 13 ? 3 : levelIndex >= 7 ? 2 : levelIndex >= 3 ? 1 : 0);
                System.Random rng = new System.Random();
                // One item per defined slot; freeValue is set to the item's gross salvage value
                // before it is given.
                foreach (SlotDef slot in Plugin.Rpg.slots)
                {
                    GearItem item = Gear.RollExact(rng, rarity, slot.id, false);
                    item.freeValue = SalvageCalc.Gross(item);
                    GiveGear(item, "catch-up kit");
                }
            }
            // Written at once rather than only marked dirty.
            _store.SaveNow();
        }

        // === Perks (evolving passives) ===

        float HealMoreMult
        {
            // The perk value is a percent clamped to 0–30, so 20 gives a 1.2 multiplier.
            get { return 1f + Mathf.Clamp(_stats.Custom("perk.heal_more"), 0f, 30f) / 100f; }
        }

        public int InventoryCap
        {
            // Each hoarder point, rounded and clamped to 0–10, removes one slot, never below 4.
            // Example: size 8 with hoarder 6 gives 4.
            get { return Mathf.Max(4, Plugin.Cfg.InventorySize.Value - Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("perk.hoarder"), 0f, 10f))); }
        }

        void PerkBump(string counter, int amount)
        {
            RunSave run = _store.Data;
            // Zero or negative amounts and untracked counters change nothing.
            if (amount <= 0 || !Perks.Tracking(run, counter)) return;
            // Every accepted bump marks the store dirty. Evolutions also notify, flash, play one
            // sound, rebuild stats and save at once.
            List<PerkDef> evolved = Perks.Bump(run, counter, amount);
            _store.MarkDirty();
            if (evolved.Count == 0) return;
            foreach (PerkDef perk in evolved)
            {
                Notify(PopupKind.Perk, "Evolved! " + perk.name + " → " + perk.evolveName + ": " + perk.evolveDesc,
                    new Color(1f, 0.85f, 0.35f), "");
                // The evolve time is stored per perk id.
                _perkFlash[perk.id] = Time.unscaledTime;
            }
            MenuSound(UiSound.Confirm);
            _statsDirty = true;
            _store.SaveNow();
        }

        void TickPerks(PlayerAvatar local)
        {
            // The speed bonus is added every frame while _teamNear holds. _teamNear itself is
            // recomputed only in the once-a-second part below.
            float teamSpeed = _stats.Custom("perk.team_speed");
            if (teamSpeed > 0f && _teamNear)
            {
                _stats.AddDyn(Stat.MoveSpeed, teamSpeed);
                _stats.AddDyn(Stat.SprintSpeed, teamSpeed);
            }
            // the rest runs once a second
            if (Time.time < _nextPerkTick) return;
            _nextPerkTick = Time.time + 1f;
            // Outside a level or while dead, the team bonus stops at the next frame.
            if (!Game.InLevel() || !Game.IsAlive(local))
            {
                _teamNear = false;
                return;
            }
            RunSave run = _store.Data;
            Vector3 pos = local.transform.position;
            bool near = false;
            bool inRange = false;
            // The player scan runs only when a perk needs it.
            if (teamSpeed > 0f || Perks.Tracking(run, "near"))
            {
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || p == local || !Game.IsAlive(p)) continue;
                    float d2 = (p.transform.position - pos).sqrMagnitude;
                    // 36 and 64 are 6 m and 8 m squared. A teammate at 7 m counts toward "near"
                    // but gives no speed bonus.
                    if (d2 <= 36f) near = true;
                    if (d2 <= 64f) inRange = true;
                }
            }
            _teamNear = near;
            // One bump per second at most, however many teammates are in range.
            if (inRange) PerkBump("near", 1);
            PlayerController pc = PlayerController.instance;
            if (pc != null && Game.Get<bool>(pc, "sprinting", false))
            {
                PerkBump("sprint", 1);
                // Ultramarathon: one pip of health per ten sprint-seconds
                if (_stats.Custom("perk.sprint_heal") > 0f && !Difficulty.IronBodies && local.playerHealth != null)
                {
                    // Counts seconds sprinted while the perk is active. At 10 it heals 1 and
                    // restarts; OnLevelStartPerks clears it each level.
                    _sprintSampled++;
                    if (_sprintSampled >= 10f)
                    {
                        _sprintSampled = 0f;
                        Game.HealSelf(local.playerHealth, 1, false);
                        NoteHeal(1, HealKind.OverTime, "Ultramarathon", "");
                    }
                }
            }
        }

        void PerkOnAbilityUsed()
        {
            PerkBump("uses", 1);
            // Restores this percent of maximum energy, clamped to 0–50 and capped at the maximum.
            // Example: maximum 40 at 25% adds 10.
            float stamina = Mathf.Clamp(_stats.Custom("perk.ability_stamina"), 0f, 50f);
            PlayerController pc = PlayerController.instance;
            if (stamina > 0f && pc != null)
            {
                float max = Game.Get<float>(pc, "EnergyStart", 0f);
                float cur = Game.Get<float>(pc, "EnergyCurrent", 0f);
                Game.Set<float>(pc, "EnergyCurrent", Mathf.Min(max, cur + max * stamina / 100f));
            }
            // Encore: every Nth use this level is refunded
            int every = Mathf.RoundToInt(_stats.Custom("perk.encore"));
            // A rounded value below 2 disables Encore. With 3, every third use this level adds a
            // charge, capped at MaxCharges.
            if (every >= 2)
            {
                _encoreCount++;
                if (_encoreCount >= every)
                {
                    _encoreCount = 0;
                    _charges = Mathf.Min(MaxCharges, _charges + 1);
                    Toast("Encore: that one was free", new Color(1f, 0.74f, 0.22f), 3f);
                }
            }
        }

        void PerkOnHit()
        {
            // Ghost Protocol: silent for a while, once per level
            float ghost = Mathf.Clamp(_stats.Custom("perk.ghost"), 0f, 8f);
            // _ghostLevel limits this to once per level index.
            if (ghost > 0f && _ghostLevel != RunInfo.LevelIndex)
            {
                _ghostLevel = RunInfo.LevelIndex;
                // Adds 100 noise reduction for the clamped 0–8 seconds, and zeroing
                // _nextCombatSend sends the change now.
                AddSelfDyn(Stat.NoiseReduction, 100f, ghost);
                _nextCombatSend = 0f;
                Toast(string.Format("Ghost Protocol: silent for {0:0}s", ghost), new Color(0.7f, 0.85f, 1f), 3f);
            }
            // Drops the held object on hit unless FirmHold is set; the release is wrapped in
            // PatchGuard.Run.
            if (_stats.Custom("perk.drop_on_hit") > 0f && !FirmHold)
            {
                PatchGuard.Run("butter hands", () =>
                {
                    PhysGrabber grabber = PhysGrabber.instance;
                    if (grabber == null || !Game.Get<bool>(grabber, "grabbed", false)) return;
                    PhysGrabObject held = Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null);
                    if (held != null && held.photonView != null) grabber.ReleaseObject(held.photonView.ViewID, 0.5f);
                });
            }
        }

        void PerkOnDeathSave()
        {
            // Gives a 3-second speed bonus, clamped to 0–50, after a death save.
            float boost = Mathf.Clamp(_stats.Custom("perk.save_speed"), 0f, 50f);
            if (boost <= 0f) return;
            AddSelfDyn(Stat.MoveSpeed, boost, 3f);
            AddSelfDyn(Stat.SprintSpeed, boost, 3f);
        }

        /// <summary>A living teammate with Guardian Angel in reach saves you, once per level per teammate.</summary>
        bool TryGuardianAngel(PlayerAvatar local)
        {
            // Takes the first living teammate whose clamped reach (up to 15) covers the local
            // player and whose angel is unused at this level index.
            int level = RunInfo.LevelIndex;
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || p == local || !Game.IsAlive(p)) continue;
                float reach = Mathf.Clamp(ClassStats.Get(p, "perk.angel"), 0f, 15f);
                if (reach <= 0f) continue;
                if ((p.transform.position - local.transform.position).sqrMagnitude > reach * reach) continue;
                int actor = Game.ActorNumber(p);
                int usedAt;
                // _angelUsed maps actor number to the level index of last use.
                if (_angelUsed.TryGetValue(actor, out usedAt) && usedAt == level) continue;
                _angelUsed[actor] = level;
                // Kind 2 lets peers record the use too. The 1.5 s of invulnerability follows, and
                // the first match returns true.
                Net.SendPerkEvent(2, actor, level, -1);
                _invulnUntil = Time.time + 1.5f;
                Toast("Guardian Angel: " + ClassClaims.NameOf(actor) + " saved you!", new Color(1f, 0.9f, 0.5f), 3f);
                return true;
            }
            return false;
        }

        public void OnPerkEvent(int kind, int a, int b)
        {
            switch (kind)
            {
                case 1:
                    // Kind 1: a is clamped to 1–50, so a = 4 bumps "carried" by 4 and adds 12
                    // attunement.
                    PerkBump("carried", Mathf.Clamp(a, 1, 50));
                    AttuneAdd(3 * Mathf.Clamp(a, 1, 50));
                    return;
                case 2:
                {
                    // Kind 2 records teammate a's angel as used at level b. Only the player with
                    // actor number a, the one who saved someone, gets the popup; other kinds are
                    // ignored.
                    _angelUsed[a] = b;
                    PlayerAvatar me = Game.LocalPlayer();
                    if (me != null && Game.ActorNumber(me) == a)
                        Notify(PopupKind.Perk, "Guardian Angel saved a teammate (used for this level)", new Color(1f, 0.9f, 0.5f), "");
                    return;
                }
            }
        }

        void PerkOnExtraction()
        {
            PerkBump("extractions", 1);
            // Rounded and clamped to 0–20, and never takes the last point of health. Example: at 5
            // HP a cost of 10 deals 4.
            int cost = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("perk.blood_money"), 0f, 20f));
            PlayerAvatar me = Game.LocalPlayer();
            if (cost <= 0 || me == null || me.playerHealth == null || !Game.IsAlive(me)) return;
            int health = Game.Health(me.playerHealth);
            if (health > 1)
            {
                SelfHurt(me.playerHealth, Mathf.Min(cost, health - 1));
                Toast(string.Format("Blood Money: -{0} HP", Mathf.Min(cost, health - 1)), Perks.CursedColor, 3f);
            }
        }

        void PerkOnOwnDeath(PlayerAvatar me)
        {
            float pulse = Mathf.Clamp(_stats.Custom("perk.death_pulse"), 0f, 4f);
            // Needs the perk and a level.
            if (pulse <= 0f || !Game.InLevel()) return;
            PlayerDeathHead head = Game.DeathHead(me);
            // Centred on the death head when there is one, otherwise on the avatar.
            Net.SendEnemyEffect(head != null ? head.transform.position : me.transform.position, 5f, 0, pulse, 0f, 0f);
            Toast("Dead Man's Pulse!", new Color(1f, 0.74f, 0.22f), 3f);
        }

        void PerkOnEliteKill()
        {
            float refund = Mathf.Clamp(_stats.Custom("perk.elite_refund"), 0f, 50f);
            // Applies only during a cooldown and takes a percent of the full cooldown off.
            // Example: a 10 s cooldown at 20% ends 2 s sooner.
            if (refund > 0f && _cooldownEnd > Time.time)
                _cooldownEnd -= CooldownSeconds() * refund / 100f;
        }

        /// <summary>Offer reveal: noted once per distinct set of offered perks.</summary>
        void NotePerkOffer(List<List<string>> sets, int picks)
        {
            // Hashes the ids of the first picks sets, seeded with 17 and multiplied by 31. The
            // same offer shown again is not noted twice.
            int key = 17;
            for (int i = 0; i < picks && i < sets.Count; i++)
                foreach (string id in sets[i]) key = key * 31 + id.GetHashCode();
            if (key == _perkRevealKey) return;
            _perkRevealKey = key;
            _perkRevealAt = Time.unscaledTime;
            // Reports only the sets within picks to the account.
            for (int i = 0; i < picks && i < sets.Count; i++) Account.SeePerks(sets[i]);
        }

        /// <summary>Per-level resets of the perk trigger state.</summary>
        public void OnLevelStartPerks()
        {
            // Resets the per-level counters. Ghost Protocol and Guardian Angel are tracked by
            // level index instead, so they are not reset here.
            _encoreCount = 0;
            _teamNear = false;
            _sprintSampled = 0f;
        }
    }
}
