/*
 * Runs the mod's per-frame client logic and keeps the local run save tied to the room's current
 * run. UpdateMain ticks UI, networking and subsystems first. It then stops during level loads,
 * while host settings are pending, or while EnsureRun reports that no run save is loaded yet.
 * EnsureRun loads the save through LoadRun, either from the host's per-player book or by asking
 * the host with a cached fallback. It also refunds outdated point spends, restores the saved class
 * and resets progress when the run id changes. Class picks, rank-ups and respecs set _statsDirty,
 * and the next frame rebuilds stats once. ApplyStats then writes the resulting multipliers into
 * the game's health, controller and grabber values, while ModifyIncomingDamage, regeneration, aura
 * and sensing read the same stats and damage timestamps.
 */
#nullable enable
namespace RepoRPG;

using System;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Drives the class system at runtime: loads classes, tracks the player's
/// level/XP, grants skill points, applies the class's stat ideas to the game,
/// converts incoming damage into healing for tanks, and exposes the active
/// ability. It makes NO items by itself; the existing shop/blueprint core does.
/// </summary>
sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Everything before the loading and host-settings checks runs every frame, even during level
    /// loads and before any run save exists. Everything after them may read _store.Data, Current
    /// and CurrentProgress, so it must stay below the EnsureRun gate.
    /// </summary>
    private void UpdateMain()
    {
        TickTransition();
        WatchLevelEnd();
        UiDiag.Tick();
        // Input and the class window are each wrapped so that an exception is handed to
        // UiDiag.Error and the rest of the frame still runs.
        try
        {
            HandleInput();
        }
        catch (Exception e)
        {
            UiDiag.Error(e);
        }
        NetReliability.Tick(Net.ResendAction);
        TickPendingBuys();
        TickPendingSalvage();
        TickContractRequests();
        SyncUiInputBlock();
        TickAttributes();
        TickCommits();
        try
        {
            TickClassWindow();
        }
        catch (Exception e)
        {
            UiDiag.Error(e);
        }

        // The valuables catalog build is only attempted on every 90th frame, in the menu level,
        // until ValueScale.Ready is set; it runs as a coroutine so the work is spread over several
        // frames.
        if (!ValueScale.Ready
            && Time.frameCount % 90 == 0
            && Game.InMenuLevel())
        {
            try
            {
                if (RunManager.instance != null) StartCoroutine(ValueScale.BuildSlowly());
            }
            catch (Exception e) { Plugin.Log.LogWarning("[valuables] catalog: " + e.Message); }
        }

        try
        {
            HostSettings.TickDefault();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[presets] default preset: " + e.Message);
        }

        // Each optional feature is checked with Guard.On and, if it throws, reported to Guard.Fail
        // under the same name that Guard.On checks.
        if (Guard.On("late join"))
        {
            try
            {
                LateJoinHost.Tick();
                TickLateJoinJoiner();
                TickJoinWatch();
                TickUnstick();
                if (Time.frameCount % 120 == 0) Compat.CheckKeysOnce();
            }
            catch (Exception e) { Guard.Fail("late join", e); }
        }

        // While a level is loading, no progress work runs for the frame.
        if (Game.InLevel() && Game.IsLoading()) return;

        // Present the mod's settings BEFORE anything can write progress with the wrong knobs.
        if (WaitingForHostSettings()) return;

        PlayerAvatar local = Game.LocalPlayer();
        // EnsureRun returns false while a multiplayer client is still waiting for the host, so
        // nothing below may touch the run save until it returns true.
        if (local == null || !EnsureRun(local))
        {
            return;
        }

        _store.Tick();
        // Only the master runs the save book, scrap poll and shop highlights; clients run the
        // shared ticks below.
        if (Game.IsMaster())
        {
            SaveBook.Tick();
            Scrap.HostPoll();
            PatchGuard.Run("highlights (shop)", TeamPlay.HostShopTick);
            PatchGuard.Run("team play (host)", () => TeamPlay.TickHost(Time.time));
        }
        TickHighlightsCard();
        RunThreat.Tick();
        Account.Tick();
        TickAccountSummary();
        TickRunShape();
        Perf.Mark fShop = Perf.Start();
        if (Guard.On("mod shop")) { try { TickShop(local); } catch (Exception e) { Guard.Fail("mod shop", e); } }
        if (Guard.On("contracts")) { try { TickContracts(local); } catch (Exception e) { Guard.Fail("contracts", e); } }
        Perf.Stop(Perf.Section.ClientShopContracts, fShop);
        if (Guard.On("part pickups")) { try { TickParts(local); TickTeamVoteHold(local); }
            catch (Exception e) { Guard.Fail("part pickups", e); } }
        ClassClaims.Tick(Current?.id);
        if (Guard.On("roster")) { try { Roster.Tick(); } catch (Exception e) { Guard.Fail("roster", e); } }

        // Stats are rebuilt at most once per frame, however many changes set the flag. Zeroing
        // _classStatsSendAt and _nextCombatSend makes the throttled sends further down fire on
        // this same frame.
        if (_statsDirty)
        {
            _stats.Rebuild(Current!, CurrentProgress!, _store.Data, Plugin.Rpg);
            ApplyClassExtras();
            ApplyRunExtras();
            _statsDirty = false;
            _statsVersion++;
            _classStatsSendAt = 0;
            _nextCombatSend = 0; // push fresh stats so allies see our buffs
        }

        // Keep pushing combat info (throttled) in case it changed, e.g. headcount.
        if (Time.time >= _nextCombatSend)
        {
            // Sends repeat every 30 seconds; anything that sets _nextCombatSend to 0 (a stats
            // rebuild, a buff ending, ResendState) forces an earlier send.
            _nextCombatSend = Time.time + 30f;
            Net.SendCombat(LocalCombat());
            SendAuraIfNeeded();
        }

        if (Game.InLevel())
        {
            // Contract timers get the seconds since _levelStartTime, which EnsureRun resets when
            // the level index changes.
            Contracts.TickTimers(_store.Data.contracts, Time.time - _levelStartTime);
        }
        if (Game.InLevel()) TeamPlay.TickClient(Time.time);
        TickCharges();
        TickHealFeedback(Game.LocalPlayer());
        TickClassStatsSend();
        TickPerkReport();
        if (Game.IsMaster()) PatchGuard.Run("market", Market.HostTick);
        if (Game.IsMaster()) PatchGuard.Run("ascension", Ascension.HostTick);
        Perf.Mark fResearch = Perf.Start();
        if (Guard.On("research")) { try { TickResearch(Game.LocalPlayer()); }
            catch (Exception e) { Guard.Fail("research", e); } }
        Perf.Stop(Perf.Section.ClientResearch, fResearch);

        // The mod's settings from the Settings menu are pushed to the room after a quiet moment (not on every change).
        if (_settingsDirtyAt > 0f && Time.unscaledTime - _settingsDirtyAt > 0.5f)
        {
            // The timestamp is cleared before broadcasting, so each quiet period of 0.5 unscaled
            // seconds gives one broadcast; only the master sends, and not while
            // SettingsSync.Overridden is set.
            _settingsDirtyAt = 0f;
            if (Game.IsMaster() && !SettingsSync.Overridden) Net.BroadcastSettings();
        }

        // Expire activated buffs.
        if (Time.time >= _buffEnd && _buffEnd > 0f)
        {
            // _buffEnd > 0 keeps this from firing when no buff was started; zeroing it makes the
            // end toast show once.
            _buffEnd = 0f;
            _stats.SetTemp(null!, 0f);
            _nextCombatSend = 0; // drop the team stat buff
            Toast(Current?.active.name + " ended", new Color(0.7f, 0.7f, 0.7f));
        }

        // The fall guard runs whether or not a class is picked; everything after the Current check
        // needs a class.
        if (Game.IsAlive(local)) TickFallGuard(local);
        if (Current == null)
        {
            if (_pull != null) EndPull("class changed");
            return;
        }

        TickSignature(local);
        Perf.Mark fAbil = Perf.Start();
        if (Guard.On("class abilities")) { try { TickNewClasses(local); } catch (Exception e) { Guard.Fail("class abilities", e); } }
        Perf.Stop(Perf.Section.ClientClassAbilities, fAbil);
        Perf.Mark fPerk = Perf.Start();
        if (Guard.On("perks")) { try { TickPerks(local); TickAttrs(local); TickGear(local); }
            catch (Exception e) { Guard.Fail("perks", e); } }
        Perf.Stop(Perf.Section.ClientPerksGear, fPerk);
        Perf.Mark fStat = Perf.Start();
        // Stats are applied even when the player is dead; only regen, aura, heal-over-time and
        // sensing wait for a living player.
        ApplyStats(local);
        Perf.Stop(Perf.Section.ClientStats, fStat);

        if (!Game.IsAlive(local)) return;

        Perf.Mark fReg = Perf.Start();
        TickRegen(local);
        TickAura(local);
        TickHealOverTime(local);
        Perf.Stop(Perf.Section.ClientRegenAura, fReg);
        Perf.Mark fSense = Perf.Start();
        TickSense(local);
        TickScan(local);
        Perf.Stop(Perf.Section.ClientScanSense, fSense);

    }

    /// <summary>Keep _store in sync with the current room's run; returns false while there's no safe
    ///  run yet (multiplayer client waiting for the host) and the rest of the tick should be skipped.</summary>
    private bool EnsureRun(PlayerAvatar local)
    {
        // Single player without an id uses "local"; a multiplayer player without an id waits for
        // the next frame.
        string me = Game.SteamId(local);
        if (string.IsNullOrEmpty(me))
        {
            if (Game.IsMultiplayer()) return false;
            me = "local";
        }

        // Detect a new run (or the host restarting it) and re-key the local save.
        RunInfo.CheckRoom();
        if (Game.IsMaster())
        {
            // The host refreshes the run info when there is no key yet, when the info didn't come
            // from the host path, or outside a level. Inside a level, a key the host already set
            // stays fixed.
            if (RunInfo.Key == "" || !RunInfo.FromHost || !Game.InLevel())
            {
                RunInfo.RefreshAsHost();
            }
        }
        else
        {
            RunInfo.EnsureClient();
            // A multiplayer client waits a few seconds to learn the run from the host before going on without it.
            if (!RunInfo.FromHost)
            {
                // _waitForHostSince is -1 when not waiting. The first frame without host info
                // starts the clock, and the client keeps returning false for 6 unscaled seconds.
                // For example, if waiting starts at 10, it carries on at 16 with the key it has,
                // and the sentinel resets once host info arrives.
                if (_waitForHostSince < 0) _waitForHostSince = Time.unscaledTime;
                if (Time.unscaledTime - _waitForHostSince < 6f)
                {
                    return false;
                }
            }
            else _waitForHostSince = -1f;
        }

        // A reload happens when the player id changes, the run key changes, or a late host copy
        // arrived; the reason string names the first of these that is true.
        if (_store.OwnerId != me || _store.RunKey != RunInfo.Key || _reloadFromHost)
        {
            string why = _store.OwnerId != me ? "player" : _store.RunKey != RunInfo.Key
                ? "run key '" + _store.RunKey + "' -> '" + RunInfo.Key + "'" : "progress from the host";
            _reloadFromHost = false;
            // Returning false here means LoadRun is still waiting for the host's answer.
            if (!LoadRun(me)) return false;
            NoteRunReload(why);
            // This runs before SelectClass so the class progress it hands over already has
            // refunded ranks.
            RefundOldTrees(); // skill trees changed since this save was written: clean refund
            if (Current != null || _store.Data.selectedClass != "")
            {
                ClassTrace("run data (re)loaded (" + why + "): class in this save '" + _store.Data.selectedClass + "' (was playing '" + (Current?.id ?? "none") + "')");
            }
            ClassDef? wasIt = Current;
            // Clearing Current first stops SelectClass from skipping the same class through its
            // ReferenceEquals check; wasIt lets a lost class be raised here when the save has
            // none.
            Current = null;
            SelectClass(_store.Data.selectedClass, announce: false);
            if (Current == null && wasIt != null) RaiseClassChanged(wasIt, null, "the run was reloaded");
            CheckPerkMilestones();
            _statsDirty = true;
            // The welcome toast is only shown for an existing, non-temporary save that restored a
            // class.
            if (_store.LoadedExisting && !RunStore.IsTempKey(RunInfo.Key) && Current != null && CurrentProgress != null)
            {
                Toast(string.Format("Welcome back - {0} Lv {1}, {2} gear, ", Current.name,
                    CurrentProgress.level, _store.Data.inventory.Count) +
                    string.Format("{0} perks restored", _store.Data.perks.Count),
                    new Color(1f, 0.7f, 0.12f), 5f);
            }
        }

        // A save with no run id adopts the room's id. A different id means the run this save
        // belongs to ended, so progress is reset under the same key.
        if (RunInfo.RunId != "" && _store.RunKey == RunInfo.Key && _store.Data.runId != RunInfo.RunId)
        {
            if (_store.Data.runId == "")
            {
                _store.Data.runId = RunInfo.RunId;
                _store.MarkDirty();
            }
            else NewRunReset(me, "run '" + _store.Data.runId + "' ended, now run '" + RunInfo.RunId + "'");
        }

        RunSave d = _store.Data;
        if (Game.InLevel())
        {
            // highestLevelSeen only ever rises.
            if (RunInfo.LevelIndex > d.highestLevelSeen)
            {
                d.highestLevelSeen = RunInfo.LevelIndex;
                _store.MarkDirty();
            }
            // contractLevel is stored before the level-start steps, so they run once per level
            // index and not every frame.
            if (d.contractLevel != RunInfo.LevelIndex)
            {
                d.contractLevel = RunInfo.LevelIndex;
                _levelStartTime = Time.time;
                PatchGuard.Run("contracts level start", () => ContractsLevelStart(d));
                GiveStarterUnlocks(d);
                PatchGuard.Run("class starter", EnsureStarterGear);
                PatchGuard.Run("research level", () => {
                    ResearchLevelStartClientE();
                    ResearchLevelStartClientX();
                    ResearchLevelStartClientC(); });
                _store.MarkDirty();
            }
        }
        return true;
    }

    /// <summary>Load this player's save for the current run key. The host reads its per-player book; a client
    ///  asks the host and falls back to its own cached copy if no answer arrives in time.
    ///  Returns false while waiting for the host's answer.</summary>
    private bool LoadRun(string id)
    {
        // Writing the loaded save before Use replaces it keeps its data in the old key's file.
        string key = RunInfo.Key;
        // Switching to another save: write the current save's unsaved changes to its own file first (once, not
        // on every frame a client waits for the host's answer).
        if (_store.Loaded && _store.RunKey != key && _store.Dirty) _store.SaveNow();

        // A temporary key always starts from an empty save and never reads or prunes caches.
        if (RunStore.IsTempKey(key))
        {
            // Temporary run key: fresh save, no cache.
            _store.Use(id, key, null);
            return true;
        }

        if (Game.IsMaster())
        {
            // A null entry means the host has no record for this player and key; saving right away
            // puts the fresh copy into the book.
            RunSave? mine = SaveBook.Get(key, id);
            _store.Use(id, key, mine);
            if (mine == null) _store.SaveNow(); // fresh run: write our (empty) copy so it also lands in the per-player book straight away
            RunStore.PruneCaches(id);
            return true;
        }

        // Client: ask the host for this run's own progress; the local copy is only a
        // fallback after we waited and no-one answered.
        if (_askKey != key)
        {
            // A new key resets all ask state, so answers and fallbacks from an earlier key can't
            // be used for this one.
            _askKey = key;
            _askSince = Time.unscaledTime;
            _askNext = 0f;
            _gotKey = "";
            _gotData = null;
            _fellBackKey = "";
        }
        // _gotKey is set by OnProgressFromHost. The host's data wins; if the host had none, the
        // cached copy matching the key and RunInfo.RunId is used; if both are null, the save
        // starts empty.
        if (_gotKey == key)
        {
            // The host's copy, else our own cached copy for this exact run.
            RunSave? chosen = _gotData ?? RunStore.ReadCache(id, key, RunInfo.RunId);
            if (_gotData == null && chosen != null) Plugin.Log.LogInfo("The host had no progress for you in this save; using your own copy.");
            _store.Use(id, key, chosen);
            _store.SaveNow();
            RunStore.PruneCaches(id);
            return true;
        }
        // After 8 unscaled seconds without an answer, the client uses its own cache. _fellBackKey
        // records this so a late answer can trigger a reload through OnProgressFromHost.
        if (Time.unscaledTime - _askSince > 8f)
        {
            Plugin.Log.LogWarning("The host didn't send your progress (older mod version?); using your own copy of this save.");
            RunSave? own = RunStore.ReadCache(id, key, RunInfo.RunId);
            _store.Use(id, key, own);
            _fellBackKey = key;
            if (own != null)
            {
                _store.SaveNow();
            }
            return true;
        }
        if (Time.unscaledTime >= _askNext)
        {
            // Requests repeat every 2 seconds until an answer or the timeout, roughly at 0, 2, 4,
            // 6 and 8 seconds after asking began.
            _askNext = Time.unscaledTime + 2f;
            Net.AskProgress(key, id);
        }
        return false;
    }

    /// <summary>Re-send our combat info and perk report soon; in rooms of more than 6 players the sends are
    /// staggered by actor number.</summary>

    public void ResendState()
    {
        // Jitter is the actor number mod 20, times 0.1, which gives 0 to 1.9 seconds. Actor 27
        // waits 0.7 s; actor 20 gets 0 and, like rooms of six or fewer, sends at once.
        float jitter = PlayerScaling.RoomPlayers() > BigLobby.VanillaMax ? ((Game.ActorNumber(Game.LocalPlayer())) % 20) * 0.1f : 0f;
        _nextCombatSend = jitter > 0f ? Time.time + jitter : 0f;
        _nextPerkReport = jitter > 0f ? Time.unscaledTime + jitter : 0f;
    }

    /// <summary>When the attribute or skill-tree definitions changed since this save was written, refund the
    /// spent points so ranks/allocations always match the current definitions. Awarded points are untouched.</summary>
    private void RefundOldTrees()
    {
        RunSave rd = _store.Data;
        // Migrate older saves first.
        if (ClassMigration.MigrateRun(rd)) _store.MarkDirty();

        // The version is stamped even when nothing was spent, so the refund happens once per
        // attribute-version change. The spent count is read before Clear empties the allocations.
        if (rd.attributeVersion != Plugin.Rpg.attributeVersion)
        {
            int spentAttr = rd.SpentAttributePoints();
            rd.attributes.Clear();
            rd.attributeVersion = Plugin.Rpg.attributeVersion;
            _store.MarkDirty();
            if (spentAttr > 0)
            {
                Plugin.Log.LogInfo($"Attributes changed (v{rd.attributeVersion}): refunded {spentAttr} attribute point(s).");
                Toast($"Attributes reworked - your {spentAttr} attribute point{(spentAttr == 1 ? "" : "s")} were refunded",
                    new Color(1f, 0.7f, 0.12f), 6f);
            }
        }

        int v = Plugin.Db.TreeVersion;
        if (rd.treeVersion == v) return;
        int refunded = 0;
        // Ranks are cleared for every class in the save, not only the current one. For example, 4,
        // 0 and 2 spent points give a refund of 6 and a plural toast.
        foreach (ClassProgress cp in rd.classes)
        {
            refunded += cp.SpentPoints();
            cp.ranks.Clear();
        }
        rd.treeVersion = v;
        _store.MarkDirty();
        if (refunded > 0)
        {
            Plugin.Log.LogInfo($"Skill trees changed (v{v}): refunded {refunded} skill point(s).");
            Toast($"Skill trees redesigned - your {refunded} skill point{(refunded == 1 ? "" : "s")} were refunded",
                new Color(1f, 0.7f, 0.12f), 6f);
        }
    }

    /// <summary>The run this save belonged to ended: reset this mod's run progress (classes, gear, shop,
    /// market, research, ascension) under the same key. Account progress survives.</summary>
    private void NewRunReset(string id, string why)
    {
        LoopTrace.Note("NEW RUN: progress reset (" + why + ")");
        string key = _store.RunKey;
        // The counts are taken before Use swaps in the fresh save, because they are only needed
        // for the log line.
        int cls = _store.Data.classes.Count, gear = _store.Data.inventory.Count;
        RunStore.DeleteCache(id, key); // the ended run's mirror copy goes with it (a fresh one forms as the new run plays)
        _store.Use(id, key, null); // fresh per-run save, same key
        // Stamping the new run id keeps EnsureRun's run-id check from resetting again on the next
        // frame.
        _store.Data.runId = RunInfo.RunId;
        _store.MarkDirty();
        ClassDef? was = Current;
        RestoreGameValues();
        // Current is cleared directly, so UpdateMain skips the class ticks until a class is picked
        // again.
        Current = null;
        CurrentProgress = null;
        if (was != null) RaiseClassChanged(was, null, "a new run started");
        RunShape.Reset();
        Market.Reset();
        ResearchSamples.Reset();
        Ascension.Reset();
        if (Game.IsMaster()) PatchGuard.Run("ascension (new run)", Ascension.HostNewRun);
        Scrap.ForgetLocal();
        ClearPendingBuys();
        DropAllPending();
        _cart.Clear();
        _shopVote = "";
        _statsDirty = true;
        // Saved immediately so the reset reaches disk even if the session ends before the next
        // dirty save.
        _store.SaveNow();
        Plugin.Log.LogInfo($"[run] new run ({why}): your run progress was reset ({cls} class(es), {gear} gear item(s), loadouts, modules, parts, shop and reputation cleared); account progress kept.");
        Notify(PopupKind.Other, "New run started: everyone's run progress was reset (account unlocks and records are kept)",
            new Color(1f, 0.85f, 0.35f), key: "newrun");
    }

    public void OnProgressFromHost(string key, RunSave data)
    {
        // Answers for any key but the current one are ignored; LoadRun picks up _gotKey and
        // _gotData on its next call.
        if (key != RunInfo.Key) return;
        _gotKey = key;
        _gotData = data; // null = the host keeps no record of this save's progress
        // We settled for our own save while waiting (the host was slow): if the host's copy arrives after all, reload from it.
        if (_fellBackKey == key && data != null && _store.RunKey == key)
        {
            _fellBackKey = "";
            _reloadFromHost = true;
        }
    }

    /// <summary>The per-player save for this run is loaded and safe to save over.</summary>
    public bool RunReady => _store.Loaded && _store.RunKey == RunInfo.Key;

    /// <summary>A class may switch only while class picking is open (lobby or shop). Returns false with the
    /// reason when blocked.</summary>
    public bool CanSwitchClass(out string reason)
    {
        // reason stays empty when switching is allowed.
        reason = "";
        if (Game.ClassPickOpen()) return true;
        reason = "Class selection opens in the lobby or shop.";
        return false;
    }

    /// <summary>Change the active class and persist it.</summary>
    public void SelectClass(string? id, bool announce = true)
    {
        ClassDef? def = Plugin.Db.Get(id);
        // Picking the class already active does nothing; picking none while none is active still
        // runs and clears state again.
        if (ReferenceEquals(def, Current) && def != null) return;
        if (!string.IsNullOrEmpty(id) && def == null) ClassTrace("6 class '" + id + "' isn't in the class list (classes.json / override) - can't be set");
        ClassDef? wasClass = Current;
        // Restoring game values first makes the next stats rebuild scale from the game's own base
        // values.
        RestoreGameValues();
        _talentPending.Clear();
        Current = def;
        CurrentProgress = def == null ? null : _store.ProgressFor(def.id);
        if (CurrentProgress != null && Leveling.FixOverspend(CurrentProgress))
            Toast("Skill tree refunded (level settings changed)", Color.white);
        // A negative balance, for example after a level setting changed, clears all attribute
        // allocations instead of removing some of them.
        if (Leveling.AvailableAttributePoints(CurrentProgress, _store.Data) < 0)
        {
            _store.Data.attributes.Clear();
            Toast("Attribute points refunded", Color.white);
        }
        _store.Data.selectedClass = def?.id ?? "";
        _store.MarkDirty();
        _statsDirty = true;
        ResetAbilityState(true);
        ClassClaims.AnnounceLocal(def?.id);
        if (announce && def != null) Toast("Class: " + def.name, ParseColor(def.color));
        // The change event fires only for a different class; its reason text depends on announce.
        if (!ReferenceEquals(wasClass, def)) RaiseClassChanged(wasClass, def, announce ? "picked" : "loaded / synced");
        if (announce && def != null) PatchGuard.Run("late join catch-up", LateJoinCatchUp);
        // If a claim was lost, OnClaimsUpdated calls SelectClass(null), and that nested call
        // returns at once because Current is then null.
        OnClaimsUpdated();
    }

    /// <summary>Another lobby member's class claims changed: if that took one of ours, we can't play it - say so and
    /// let the player pick again.</summary>
    public void OnClaimsUpdated()
    {
        // Only the current class's claim matters; with no class this returns at once.
        if (Current == null || !ClassClaims.LostTieFor(Current.id, out string? was)) return;
        ClassTrace("6 " + Current.id + " is held by " + was + " in this lobby - given up");
        string old = Current.name;
        SelectClass(null, announce: false);
        // "press " is only added when no pad is connected.
        Toast(was + " is playing " + old + " - " + (Pad.Connected ? "" : "press ") + MenuPrompt + " to pick another class",
            new Color(1f, 0.6f, 0.4f), 6f);
    }

    /// <summary>Try to rank up a node in a branch.</summary>
    public bool TryRankUp(BranchDef branch, NodeDef node)
    {
        if (Current == null || CurrentProgress == null) return false;
        // All rules (cost, prerequisites, max rank) are left to RankUpBlock; only Ok lets the rank
        // rise by exactly one.
        if (ClassDatabase.RankUpBlock(Current, branch, node, CurrentProgress) != ClassDatabase.RankBlock.None) return false;
        CurrentProgress.SetRank(node.id, CurrentProgress.RankOf(node.id) + 1);
        _store.MarkDirty();
        _statsDirty = true;
        return true;
    }

    /// <summary>Refund all skill points (respec) if allowed.</summary>
    public void Respec()
    {
        // Respec needs the AllowRespec config option; with no class progress it does nothing.
        if (CurrentProgress == null || !Plugin.Cfg.AllowRespec.Value) return;
        _talentPending.Clear();
        _commits.Remove(Commit.Talents); // withdraw the committed talent queue: its ranks are being refunded
        CurrentProgress.ranks.Clear();
        _store.MarkDirty();
        _statsDirty = true;
        Toast("Skill points refunded", Color.white);
    }

    // --- stat application to game values ---

    private void ApplyStats(PlayerAvatar local)
    {
        PlayerHealth? ph = local.playerHealth;
        PlayerController? ctrl = PlayerController.instance;
        PhysGrabber? grab = null;
        try
        {
            // If reading PhysGrabber.instance throws, grab stays null and grab stats are skipped
            // this frame.
            grab = PhysGrabber.instance;
        }
        catch
        {
        }
        // "Stronger when hurt" bonus for movement stats: applies while below 35% health.
        float hurtMul = 0f;
        // Once per PlayerHealth (after the game has set health): a player at full base health is topped up to the raised maximum.
        if (ph != null)
        {
            // The factor is 1 + bonus/100; a MaxHealth stat of 25 gives 1.25.
            _maxHealth.Apply(ph, 1.0 + _stats[Stat.MaxHealth] / 100.0, 0);
            // The top-up happens once per PlayerHealth instance, after the game flags healthSet.
            // It only applies if health is at least the rounded base maximum. With base 100 raised
            // to 125 and health 100, it heals 25 with RawHeal on, and the finally block always
            // switches RawHeal off again.
            if (!ReferenceEquals(ph, _hpFilledFor) && Game.Get<bool>(ph, "healthSet", false))
            {
                _hpFilledFor = ph;
                int cur = Game.Health(ph), max = Game.MaxHealth(ph);
                if (cur >= System.Math.Round(_maxHealth.Base) && max > cur)
                {
                    Game.RawHeal = true;
                    try { Game.HealSelf(ph, max - cur, false); } finally { Game.RawHeal = false; }
                }
            }
            int mhp = Game.MaxHealth(ph);
            // The hurt bonus applies below 35% of the raised maximum; a 125 maximum means below
            // 43.75 health.
            if (mhp > 0 && Game.Health(ph) < mhp * 0.35f) hurtMul = _stats[Stat.LowHealthSpeed];
        }

        if (ctrl != null)
        {
            double maxBonus = Plugin.Cfg.MaxSpeedBonus.Value; // config cap on the speed bonus
            // The move and hurt bonuses are summed, capped by MaxSpeedBonus, and floored at a 0.2
            // factor. For example, 30 + 20 with a cap of 40 gives 1.4, and -90 gives 0.1, which is
            // raised to 0.2. Crouch and jump are floored but not capped.
            _move.Apply(ctrl, System.Math.Max(0.2, 1.0 + System.Math.Min(_stats[Stat.MoveSpeed] + hurtMul, maxBonus) / 100.0), 0);
            _sprint.Apply(ctrl, System.Math.Max(0.2, 1.0 + System.Math.Min(_stats[Stat.SprintSpeed] + hurtMul, maxBonus) / 100.0), 0);
            _crouch.Apply(ctrl, System.Math.Max(0.2, 1.0 + _stats[Stat.CrouchSpeed] / 100.0), 0);
            _jumpForce.Apply(ctrl, System.Math.Max(0.2, 1.0 + _stats[Stat.JumpForce] / 100.0), 0);
            // Extra jumps go in the second argument, rounded to a whole number, with a factor of
            // 1.
            _jumpExtra.Apply(ctrl, 1.0, System.Math.Round(_stats[Stat.ExtraJumps]));
            float stamBonus = Mathf.Min(_stats[Stat.MaxStamina], Plugin.Cfg.MaxStaminaBonus.Value);
            _energyMax.Apply(ctrl, System.Math.Max(0.2, 1.0 + stamBonus / 100.0), 0);
            float drain = _stats[Stat.StaminaDrain]; // negative = drains slower, positive = faster
            if (Game.IsHoldingSomething()) drain += _stats[Stat.HoldingStaminaDrain];
            // Exempt from the safeguard: the feather effect, or an active buff that cancels the drain completely.
            bool floorExempt = _featherFree || _stats.Temp(Stat.StaminaDrain) <= -99.9f;
            if (!floorExempt)
            {
                // Without an exemption, drain can't drop below -MaxStaminaDrainReduction.
                drain = Mathf.Max(drain, -Plugin.Cfg.MaxStaminaDrainReduction.Value); // safeguard: cap how far the drain can be reduced
            }
            // The multiplier is 1 + drain/100, never below 0; -30 gives 0.7, and an exempt -120
            // gives 0.
            SprintDrain.RpgMult = Mathf.Max(0f, 1f + drain / 100f);
            SprintDrain.FloorExempt = floorExempt;
            if (Plugin.Cfg.StaminaDebug.Value) StaminaDiag(ctrl, stamBonus, drain);
        }

        if (grab != null)
        {
            // Grab strength is capped by MaxGrabBonus; grab and throw factors are floored at 0.1.
            _grabStrength.Apply(grab, System.Math.Max(0.1, 1.0 + System.Math.Min(_stats[Stat.GrabStrength], MaxGrabBonus) / 100.0), 0);
            _grabRange.Apply(grab, System.Math.Max(0.1, 1.0 + _stats[Stat.GrabRange] / 100.0), 0);
            double tm = System.Math.Max(0.1, 1.0 + _stats[Stat.ThrowStrength] / 100.0);
            // The second argument is half the throw bonus; tm 1.4 passes 0.2.
            _throw.Apply(grab, tm, 0.5 * (tm - 1.0));
        }
    }

    /// <summary>Put back any values we overrode (e.g. when the class changes).</summary>

    private void RestoreGameValues()
    {
        // Besides the tracked fields, the sprint-drain multiplier is reset to neutral, because
        // ApplyStats writes it directly.
        foreach (TrackedField t in AllTracked) t.Restore();
        SprintDrain.RpgMult = 1f;
        SprintDrain.FloorExempt = false;
    }
    // --- combat ---

    /// <summary>Shapes damage the local player is about to take. Returns false when the hit is blocked entirely
    /// (invulnerability, late-join shield, dodge, death save at 1 HP); otherwise adjusts the damage in place and
    /// returns true. On a killing hit (KillHit) only death saves apply.</summary>
    public bool ModifyIncomingDamage(PlayerHealth ph, ref int damage, bool savingGrace = false)
    {
        PlayerAvatar? local = Game.LocalPlayer();
        // Hits on anyone but the local player pass through unchanged.
        if (local == null || !ReferenceEquals(local.playerHealth, ph)) return true;

        // Our own self-damage is already shaped at the source.
        if (_selfHurt) return true;

        if (GameIgnoresHurt(local, ph)) return true; // the game handles this hit as usual

        // The checks run in a fixed order: self-damage, game-handled hits, invulnerability,
        // late-join shield, killing blow, curse, then mitigation. A blocked hit returns before the
        // damage timestamp is updated.
        if (Time.time < _invulnUntil) return false; // brief invulnerability window

        if (LateJoinShielded) return false; // just joined a run in progress

        // A killing blow skips mitigation: only a death save can turn it into a survivable hit.
        if (KillHit)
        {
            // For example, health 30 and a killing blow of 50 with a save becomes damage 29. At 1
            // health the damage would be 0, so the hit is blocked.
            int curKill = Game.Health(ph);
            if (curKill - damage <= 0 && TryDeathSave("hit"))
            {
                // Saved: leave the player at 1 HP.
                damage = curKill - 1;
                if (damage <= 0) { _lastDamageTime = Time.time; return false; }
            }
            _lastDamageTime = Time.time;
            // Setting _lastDamageTime and clearing _regenAcc restarts the regen delay after any
            // landed hit.
            _regenAcc = 0f;
            return true;
        }

        if (CurseNoFall(local)) return false;

        // Difficulty: player damage taken multiplier.
        damage = Mathf.Max(1, Mathf.RoundToInt(damage * Difficulty.DamageTakenMult()));
        int before = damage; // for TeamPlay: what was absorbed (mitigation + dodge)
        // The dodge chance is capped by MaxDodgeChance and scaled by CurseDodgeMult, then compared
        // with a roll from 0 to 100, so a value of 15 means a 15% chance. The full post-difficulty
        // damage counts as prevented.
        float dodge = Mathf.Min(_stats[Stat.DodgeChance], Plugin.Cfg.MaxDodgeChance.Value) * CurseDodgeMult;
        if (dodge > 0f && UnityEngine.Random.value * 100f < dodge)
        {
            Toast("Dodged!", new Color(0.6f, 0.9f, 1f));
            OnDodged();
            TeamPlay.Add(TeamPlay.Ev.Prevented, damage);
            if (CurrentId == "phantom") CEv("cls.phantom", 1f);
            return false; // dodged: no damage
        }

        float firstHit = Mathf.Clamp(_stats.Custom("set.first_hit"), 0f, 80f);
        // The first-hit cut is clamped to 0 to 80% and can fire again 20 seconds later; 40 damage
        // with a 50% cut becomes 20.
        if (firstHit > 0f && Time.time >= _bulwarkReadyAt)
        {
            _bulwarkReadyAt = Time.time + 20f;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1f - firstHit / 100f)));
        }

        float permanentTaken = Mathf.Clamp(_stats.Perm(Stat.DamageTaken), -Plugin.Cfg.MaxDamageReduction.Value, 200f);
        float activeTaken = Mathf.Clamp(_stats.Temp(Stat.DamageTaken), -Plugin.Cfg.MaxActiveDamageReduction.Value, 200f);
        // The permanent and active reductions multiply: -30 and -20 give 0.7 × 0.8 = 0.56. The
        // total floor then lifts this to 0.6 if MaxTotalDamageReduction is 40, so 20 damage
        // becomes 12.
        float multiplier = (1f + permanentTaken / 100f) * (1f + activeTaken / 100f);
        multiplier *= SignatureDamageMult(local, ph);
        multiplier *= NewClassDamageMult();
        multiplier *= AttrDamageMult(local);
        multiplier = Mathf.Max(multiplier, 1f - Mathf.Clamp(Plugin.Cfg.MaxTotalDamageReduction.Value, 0f, 99f) / 100f);
        damage = Mathf.Max(1, Mathf.RoundToInt(damage * multiplier));
        damage = CurseMartyr(local, damage);

        int cur = Game.Health(ph);
        // A graced hit (saving grace, damage 25 or less, health from 6 to 20) skips the death-save
        // and guardian-angel path. TryGuardianAngel is only tried when TryDeathSave fails.
        bool graced = savingGrace && damage <= 25 && cur > 5 && cur <= 20;
        if (cur - damage <= 0 && !graced && (TryDeathSave("hit") || TryGuardianAngel(local)))
        {
            damage = cur - 1;
            if (damage <= 0) { _lastDamageTime = Time.time; return false; }
        }

        _lastDamageTime = Time.time;
        _regenAcc = 0f;
        OnHitTaken();
        PerkOnHit();
        AttrOnHit();
        AddScar();
        // Prevented is measured from the post-difficulty damage and clamped at 0, in case the
        // martyr curse raised the damage.
        TeamPlay.Add(TeamPlay.Ev.Prevented, Mathf.Max(0, before - damage));
        TeamPlay.Add(TeamPlay.Ev.Taken, damage);
        if (damage > 0) CEv("damage", damage);
        // Requiring 0 < _guardPct < 100 avoids division by zero. For example, 30 damage at 25%
        // gives 30 × 25 / 75 = 10.
        if (_guardActor > 0 && _guardPct > 0f && _guardPct < 100f && damage > 0)
            Net.SendContractAssist(_guardActor, "cls.juggernaut",
                Mathf.Min(100f, damage * _guardPct / (100f - _guardPct))); // amount = the damage the guard absorbed
        return true; // let the game apply the adjusted damage
    }

    /// <summary>Slow passive health regen (tanks).</summary>
    private void TickRegen(PlayerAvatar local)
    {
        // Iron Bodies turns regen off; otherwise it is capped by MaxHealthRegen in health per
        // second.
        float iron = Difficulty.IronBodies ? 0f : Mathf.Min(_stats[Stat.HealthRegen], Plugin.Cfg.MaxHealthRegen.Value);
        PlayerHealth? ph = local.playerHealth;
        if (ph == null) return;
        int cur = Game.Health(ph);
        // A health drop seen here also restarts the delay, which catches damage that didn't pass
        // through ModifyIncomingDamage. _lastSeenHp is -1 until the first reading.
        if (_lastSeenHp >= 0 && cur < _lastSeenHp)
        {
            _lastDamageTime = Time.time;
            _regenAcc = 0f;
        }
        _lastSeenHp = cur;
        // The delay is RegenDelay minus RegenDelayCut, never negative.
        if (iron <= 0f || Time.time - _lastDamageTime < Mathf.Max(0f, Plugin.Cfg.RegenDelay.Value - RegenDelayCut)) return;
        if (cur >= Game.MaxHealth(ph)) { _regenAcc = 0f; return; }

        // Fractions accumulate across frames: at 0.5 per second, 1 health is healed about every 2
        // seconds and the remainder is kept. At full health the accumulator is reset.
        _regenAcc += iron * Time.deltaTime;
        if (_regenAcc >= 1f)
        {
            int amt = Mathf.FloorToInt(_regenAcc);
            _regenAcc -= amt;
            Game.HealSelf(ph, amt, false);
            NoteHeal(amt, HealKind.OverTime, "Regeneration");
        }
    }

    /// <summary>Healers heal nearby allies (throttled).</summary>
    private void TickAura(PlayerAvatar local)
    {
        // The heal per pulse is capped by MaxAllyHealPerPulse; pulses come every 3 seconds, and
        // the squared radius avoids a square root per player.
        float allyHeal = Difficulty.IronBodies ? 0f : Mathf.Min(_stats[Stat.AllyRegen] * HealMoreMult, Plugin.Cfg.MaxAllyHealPerPulse.Value);
        float radius = _stats[Stat.AuraRadius];
        if (allyHeal <= 0f || radius <= 0f || Time.time < _nextAuraPulse) return;
        _nextAuraPulse = Time.time + 3f;

        float r2 = radius * radius;
        foreach (PlayerAvatar pa in Game.Players())
        {
            if (pa == null || pa == local || !Game.IsAlive(pa) || pa.playerHealth == null) continue;
            if ((pa.transform.position - local.transform.position).sqrMagnitude > r2) continue;
            if (Game.Health(pa.playerHealth) >= Game.MaxHealth(pa.playerHealth)) continue;
            int key = pa.GetInstanceID();
            // Each ally has its own accumulator, keyed by instance id, that keeps fractions
            // between pulses. At 2.5 per pulse, the first pulse heals 2 and keeps 0.5; the second
            // reaches 3.0 and heals 3.
            _allyHealAcc.TryGetValue(key, out float acc);
            // Several Medics near the same ally: each one's share is weighted by its place in ActorNumber order (see AuraShare).
            acc += allyHeal * AuraShare(local, pa, radius);
            int amt = Mathf.FloorToInt(acc);
            _allyHealAcc[key] = acc - amt;
            if (amt > 0)
            {
                Game.HealOther(pa.playerHealth!, amt, false);
                Net.SendHealNotice(pa, amt, HealKind.OverTime, "Healing aura");
            }
        }
    }

    /// <summary>The weight of this Medic's healing aura pass on the target: 1 when stacking costs nothing; otherwise
    /// the stack share for the number of other living Medics within range of the target whose ActorNumber comes
    /// before this Medic's.</summary>
    private static float AuraShare(PlayerAvatar local, PlayerAvatar target, float radius)
    {
        // No stacking penalty: full weight.
        if (PlayerScaling.StackShare(1) >= 1f) return 1f;
        // Only other living Medics near the target with a lower actor number count. For example, a
        // Medic with actor 5 and Medics 2 and 9 in range gets StackShare(1), and the lowest actor
        // gets StackShare(0).
        int mine = Game.ActorNumber(local);
        int before = 0;
        float r2 = radius * radius;
        foreach (PlayerAvatar pa in Game.Players())
        {
            if (pa == null || pa == local || pa == target || !Game.IsAlive(pa)) continue;
            if (ClassStats.ClassOf(pa) != "medic") continue;
            if ((pa.transform.position - target.transform.position).sqrMagnitude > r2) continue;
            if (Game.ActorNumber(pa) < mine) before++;
        }
        return PlayerScaling.StackShare(before);
    }

    /// <summary>Heal over time from the active ability, spread evenly over its duration.</summary>
    private void TickHealOverTime(PlayerAvatar local)
    {
        if (Time.time >= _hotEnd || local.playerHealth == null) return;
        // Healing accumulates per frame until _hotEnd, and whole points are paid out with the
        // remainder kept, like regen.
        _hotAcc += _hotPerSecond * Time.deltaTime;
        if (_hotAcc >= 1f)
        {
            int amt = Mathf.FloorToInt(_hotAcc);
            _hotAcc -= amt;
            Game.HealSelf(local.playerHealth, amt, false);
            NoteHeal(amt, default(HealKind), Current?.active.name ?? "Healing");
        }
    }

    /// <summary>Enemy sense: passively detect enemies within range.</summary>
    private void TickSense(PlayerAvatar local)
    {
        float range = _stats[Stat.EnemySense];
        // With no sense stat the count is cleared every frame; otherwise the scan runs every 0.5
        // seconds.
        if (range <= 0f) { _senseCount = 0; return; }
        if (Time.time < _nextSense) return;
        _nextSense = Time.time + 0.5f;

        _senseCount = 0;
        // Outside a level, or with no enemy in range, the count is 0 and the nearest distance
        // stays float.MaxValue.
        _senseNearest = float.MaxValue;
        if (!Game.InLevel()) return;
        foreach (EnemyHealth e in Game.LivingEnemies())
        {
            float d = Vector3.Distance(e.transform.position, local.transform.position);
            if (d > range) continue;
            _senseCount++;
            _senseNearest = Mathf.Min(_senseNearest, d);
        }
    }
    // --- cooldown / charges ---

    public float CooldownRemaining => _charges > 0 ? 0f : Mathf.Max(0f, _cooldownEnd - Time.time);
    public int Charges => _charges;
}
