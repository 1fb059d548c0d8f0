/*
 * Runs the local player's late-join checks, catch-up grants and perk effects inside the single
 * RpgRuntime component. StartJoinWatch resets the watch fields and the tracked controller values.
 * TickJoinWatch, called repeatedly, then samples every half second for 30 s: it logs progress,
 * asks the host for a spawn up to three times, checks the spawn spot, and reports or clears
 * movement blockers. Host messages arrive through OnLateJoinNote, OnLateJoinDestroyed and
 * OnPerkEvent. Perk counters go through PerkBump into the run save. Awake keeps a single instance
 * and hooks scene loads, and Update wraps UpdateMain in a guard, timing and network metering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoRPG
{
    // Late join: the joiner runs the same handshake as at connect. Then a short watch verifies
    // we ended up spawned, with the game's controls on, and a free menu.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the first runtime; any later one disables and destroys itself, so
        /// Instance keeps pointing at the first.
        /// </summary>
        public static RpgRuntime Instance { get; private set; }
        /// <summary>
        /// Read through the store on every access, so it always reflects the data the store
        /// currently holds.
        /// </summary>
        public RunSave Run => _store.Data;
        public void MarkSettingsDirty() => _settingsDirtyAt = Time.unscaledTime;
        public ClassDef Current { get; private set; }
        public ClassProgress CurrentProgress { get; private set; }

        /// <summary>
        /// Compared with scaled Time.time in LateJoinShielded, unlike the join watch timers, which
        /// use unscaled time.
        /// </summary>
        private float _ljShieldUntil; // avatar position writes by RepoRPG are held back until then

        /// <summary>
        /// Builds a new array on every read; it lists the ten tracked controller fields that the
        /// join watch restores as a group.
        /// </summary>
        private TrackedField[] AllTracked => new TrackedField[]
        {
            _maxHealth, _move, _sprint, _crouch, _jumpForce, _jumpExtra, _energyMax, _grabStrength, _grabRange, _throw
        };

        /// <summary>
        /// Arms the watch: the 30 s deadline, the spawn-ask counters and every once-only log flag
        /// are reset, so a second call starts a full new watch.
        /// </summary>
        private void StartJoinWatch()
        {
            const float watchSeconds = 30f;
            float now = Time.unscaledTime;
            _ljWatchStart = now;
            _ljWatchUntil = now + watchSeconds;
            // Zero lets the first tick sample at once instead of waiting out the half-second
            // interval.
            _ljWatchNext = 0f;
            _ljSpawnAskAt = 0f;
            _ljSpawnAsks = 0;
            _ljSawSpawn = _ljToldBlock = _ljToldSettings = _ljToldData = _ljToldSnap = false;
            // A separate, longer 90 s watch runs alongside this 30 s one.
            StartUnstickWatch("a late join", 90f);
            ForceCloseMenu("late join: the player starts free to move");
            // The scene was built on another machine: start our own copy of the value
            // corrections from scratch, or multipliers could stack on top of a stale entry.
            foreach (TrackedField f in AllTracked) f.Restore();
            // The sprint drain multiplier and floor exemption return to neutral along with the
            // tracked fields, and _statsDirty flags the stats to be applied again on top of these
            // values.
            SprintDrain.RpgMult = 1f;
            SprintDrain.FloorExempt = false;
            _statsDirty = true;
        }

        /// <summary>
        /// Once _ljWatchUntil is zero, each call costs a single comparison. While armed it samples
        /// at most every 0.5 s, and since counts the seconds from StartJoinWatch.
        /// </summary>
        private void TickJoinWatch()
        {
            if (_ljWatchUntil <= 0f) return;
            float now = Time.unscaledTime;
            // Reaching the deadline clears the watch and logs once; later calls return at the
            // first check.
            if (now >= _ljWatchUntil)
            {
                _ljWatchUntil = 0f;
                Plugin.Log.LogInfo("[late join] join check finished.");
                return;
            }
            if (now < _ljWatchNext) return;
            _ljWatchNext = now + 0.5f;
            float since = now - _ljWatchStart;

            PlayerAvatar me = Game.LocalPlayer();
            PlayerController pc = PlayerController.instance;
            // With no local avatar or controller nothing is checked; the next sample time has
            // already moved on, so the check is retried 0.5 s later.
            if (me == null || pc == null) return;

            // Progress steps, each logged once as it finishes.
            if (!_ljToldSettings && SettingsSync.Overridden)
            {
                _ljToldSettings = true;
                Plugin.Log.LogInfo($"[late join] step 3/4: host settings in ({since:0.0} s).");
            }
            if (!_ljToldData && RunReady)
            {
                _ljToldData = true;
                Plugin.Log.LogInfo($"[late join] step 4/4: RepoRPG data in ({since:0.0} s, class {(Current != null ? Current.name : "none")}).");
            }

            // The field is read by name through Game.Get, with false passed as the fallback value.
            bool spawned = Game.Get<bool>(me, "spawned", false);
            // One snapshot is logged after 5 s whether or not anything is wrong, so healthy and
            // stuck joins can be compared.
            if (since > 5f && !_ljToldSnap)
            {
                _ljToldSnap = true;
                Plugin.Log.LogInfo(
                    $"[late join] 5 s check: spawned {spawned}, disabled {Game.Get<bool>(me, "isDisabled", false)}, " +
                    $"input lock {Game.Get<float>(pc, "InputDisableTimer", 0f):0.0} s, " +
                    $"move speed {Game.Get<float>(pc, "MoveSpeed", 0f):0.0}, chat open {ChatIsOpen()}, menu open {MenuOpen}, " +
                    $"menu can open: {(CanOpenMenu(out string whySnap) ? "yes" : whySnap)}, " +
                    $"level state {(GameDirector.instance != null ? GameDirector.instance.currentState.ToString() : "?")}, " +
                    $"spectating {SpectateCamera.instance != null}; the game: {VanillaStateLine()}.");
            }
            if (!spawned)
            {
                // Not spawned yet: ask the host to spawn us, a few times.
                if (since > 6f && _ljSpawnAsks < 3 && now >= _ljSpawnAskAt)
                {
                    _ljSpawnAsks++;
                    _ljSpawnAskAt = now + 5f;
                    Plugin.Log.LogWarning($"[late join] not spawned {since:0} s after the scene was built: asking the host to spawn us (try {_ljSpawnAsks}).");
                    Net.SendLateJoinSpawnAsk(false);
                }
                // Until the avatar is spawned, none of the later checks run.
                return;
            }

            Vector3 pos = me.transform.position;

            // Step 2: the avatar just got a position. Check it is somewhere it can stand.
            if (!_ljSawSpawn)
            {
                if (now < _ljSpawnAskAt) return;
                _ljSawSpawn = true;
                bool onGround = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit ghit, 3f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                bool inside = BigLobby.Blocked(pos);
                Plugin.Log.LogInfo($"[late join] step 2/4: spawned at {pos} after {since:0.0} s; ground below: {(onGround ? $"yes ({ghit.distance - 0.5f:0.0} m)" : "NO")}, inside something: {(inside ? "YES" : "no")}.");
                // Spawned under the map / in empty space: ask for another spawn spot.
                if ((!onGround || inside || pos.y < -40f) && _ljSpawnAsks < 3)
                {
                    _ljSpawnAsks++;
                    _ljSpawnAskAt = now + 5f;
                    _ljSawSpawn = false; // look again at the new spot
                    Plugin.Log.LogWarning("[late join] the spawn spot isn't safe: asking the host for another one.");
                    Net.SendLateJoinSpawnAsk(true);
                }
                // Returns even on a safe spot, so the blocker check starts one sample later.
                return;
            }

            // Spawned: the game's own blockers (level state, spectating, input lock) and the
            // RepoRPG menu. A healthy join has none of these.
            if (since > 5f && !_ljToldBlock)
            {
                List<string> why = new List<string>();
                if (Game.Get<bool>(me, "isDisabled", false)) why.Add("the game has the avatar disabled (dead / spectating)");
                if (Game.Get<float>(pc, "InputDisableTimer", 0f) > 0f) why.Add("the game's player input lock is on (a vanilla menu page counts as open, or something holds it)");
                if (Game.Get<float>(pc, "kinematicTimer", 0f) > 0.5f) why.Add("the game's kinematic lock is on");
                if (MenuBlocksGame) why.Add("the RepoRPG menu is open");
                if (ChatIsOpen()) why.Add("the game's chat is open (typing)");
                try { if (SpectateCamera.instance != null) why.Add("the game has us spectating (as if dead)"); } catch { }
                try
                {
                    GameDirector gd = GameDirector.instance;
                    if (gd != null && gd.currentState != GameDirector.gameState.Main)
                        why.Add($"the game's level state is {gd.currentState}");
                }
                catch { }
                if (!CanOpenMenu(out string blocker)) why.Add($"the RepoRPG menu can't open ({blocker})");
                float ms = Game.Get<float>(pc, "MoveSpeed", 0f);
                // Written as !(ms > 0f) so that a NaN speed also counts as blocked.
                if (!(ms > 0f)) why.Add($"move speed is {ms}");
                // Only a non-empty list sets _ljToldBlock. A clean join therefore keeps rechecking
                // every 0.5 s until the watch ends, and a block that appears later is still
                // reported once.
                if (why.Count > 0)
                {
                    _ljToldBlock = true;
                    Plugin.Log.LogWarning($"[late join] {since:0} s in, movement may be blocked: {string.Join("; ", why)}. The game: {VanillaStateLine()}.");
                    // Open menus are shut and the tracked controller values are restored.
                    if (MenuBlocksGame) ForceCloseMenu("late join: unblock movement");
                    // The tracked fields are restored only when move speed is zero, negative or
                    // NaN.
                    if (!(ms > 0f)) foreach (TrackedField f in AllTracked) f.Restore();
                }
            }
        }

        // The host named scene objects destroyed before we joined: remove those still here.
        public void OnLateJoinDestroyed(int[] objects, int[] hinges)
        {
            int gone = 0;
            foreach (int id in objects)
            {
                PhotonView v = PhotonView.Find(id);
                if (v != null) { UnityEngine.Object.Destroy(v.gameObject); gone++; }
            }
            foreach (int id in hinges)
            {
                PhotonView v = PhotonView.Find(id);
                if (v != null) { UnityEngine.Object.Destroy(v.gameObject); gone++; }
            }
            if (gone > 0) Plugin.Log.LogInfo($"[late join] removed {gone} objects destroyed before we joined.");
        }

        // Within this window RepoRPG does not rewrite the avatar's position, so the spawn
        // chosen by the game is left alone.
        public bool LateJoinShielded => Time.time < _ljShieldUntil;

        // Host sent where we placed, how long we spend picking, and how many catch-up levels
        // our data promises.
        public void OnLateJoinNote(int where, float pickSeconds, int catchUpLevel, float shieldSeconds)
        {
            RunSave save = _store?.Data;
            string place = where == 2 ? "mid-level" : where == 1 ? "in the shop" : "in the truck";
            // Only a mid-level joiner without a class gets a timed pick window, clamped to 10–120
            // s; for example, 5 becomes 10 and 300 becomes 120.
            if (where == 2 && Current == null && pickSeconds > 0f)
            {
                float pickWindow = Mathf.Clamp(pickSeconds, 10f, 120f);
                Game.LateJoinPickUntil = Time.unscaledTime + pickWindow;
                Notify(PopupKind.Other, $"You joined {place}: pick a class in the next {pickWindow:0} s ({MenuPrompt})", Accent, "chooseclass");
            }
            else if (Current == null)
                Notify(PopupKind.Other, where == 2 ? "You joined mid-level: pick a class in the next lobby or shop" : "You joined " + place + ": choose your class (" + MenuPrompt + ")", Accent, "chooseclass");
            else
                Notify(PopupKind.Other, $"You joined {place} - welcome back, {Current?.name ?? "your class"} Lv {CurrentProgress?.level ?? 1}", Accent);
            // Shield length is capped at 30 s; a zero or negative value leaves any earlier shield
            // in place.
            if (shieldSeconds > 0f) _ljShieldUntil = Time.time + Mathf.Clamp(shieldSeconds, 0f, 30f);
            // A classless joiner with level data gets the host's catch-up account so far.
            if (save != null && catchUpLevel > 1 && !save.catchUpDone && save.classes.Count == 0)
            {
                save.catchUpLevel = catchUpLevel;
                _store?.MarkDirty();
            }
            if (where == 2 && save != null)
                Toast("Contracts: the next board is between levels", new Color(0.8f, 0.8f, 0.8f), 4f);
        }

        /// <summary>
        /// Gated by the LateJoinAnnounce setting; it uses the same place codes as OnLateJoinNote.
        /// </summary>
        public void OnLateJoinAnnounce(string name, int where)
        {
            if (!Plugin.Cfg.LateJoinAnnounce.Value) return;
            Notify(PopupKind.Other, $"{name} joined {(where == 2 ? "mid-level" : where == 1 ? "in the shop" : "in the truck")}", new Color(0.6f, 0.9f, 1f));
        }

        // A late joiner with catch-up level data gets the XP up to that level, then a start
        // kit if enabled.
        private void LateJoinCatchUp()
        {
            // Runs at most once per save, because catchUpDone is set before any grant. It needs a
            // current class with progress.
            RunSave save = _store.Data;
            if (save.catchUpDone || save.catchUpLevel <= 1 || Current == null || CurrentProgress == null) return;
            save.catchUpDone = true;
            // Adds XpToNext for every level from the current one up to the target, which is capped
            // at MaxLevel. At Lv 2 with a target of 5, it adds XpToNext(2), XpToNext(3) and
            // XpToNext(4). At or above the target the sum is zero and no popup shows.
            int target = Mathf.Min(save.catchUpLevel, Leveling.MaxLevel);
            int xp = 0;
            for (int l = CurrentProgress.level; l < target; l++) xp += Leveling.XpToNext(l);
            if (xp > 0)
            {
                Leveling.AddXp(CurrentProgress, xp);
                _statsDirty = true; CheckPerkMilestones();
                Notify(PopupKind.Level, $"Catch-up: {Current.name} starts at Lv {CurrentProgress.level} - {Leveling.AvailablePoints(CurrentProgress)} skill points to spend ({MenuPrompt})", null, "level");
            }
            // The kit is given even when no XP was needed.
            if (Plugin.Cfg.StartGear.Value)
            {
                int lvl = RunInfo.LevelIndex;
                // Rarity follows the run's level index: 0–2 gives 0, 3–6 gives 1, 7–12 gives 2,
                // and 13 or more gives 3, all capped by Gear.MaxRarity.
                int rarity = Mathf.Min(Gear.MaxRarity, lvl >= 13 ? 3 : lvl >= 7 ? 2 : lvl >= 3 ? 1 : 0);
                // The generator is unseeded, so each kit rolls differently; one item is rolled for
                // each configured slot.
                System.Random rng = new System.Random();
                foreach (SlotDef slot in Plugin.Rpg.slots)
                {
                    GearItem item = Gear.RollExact(rng, rarity, slot.id);
                    item.freeValue = SalvageCalc.Gross(item); // a start gift counts as already paid for
                    GiveGear(item, "catch-up kit");
                }
            }
            // Written at once so that catchUpDone and the kit persist.
            _store.SaveNow();
        }

        // -----------------------------------------------------------------------------------
        // Perks
        // -----------------------------------------------------------------------------------

        private float HealMoreMult => 1f + Mathf.Clamp(_stats.Custom("perk.heal_more"), 0f, 30f) / 100f;

        // Running backpack cap with the Hoarder perk.
        public int InventoryCap => Mathf.Max(4, Plugin.Cfg.InventorySize.Value - Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("perk.hoarder"), 0f, 10f)));

        // Holding the picker open marks those perks seen (the neon never hides a perk you
        // are reading).
        private void NotePerkOffer(List<List<string>> sets, int picks)
        {
            int key = 17;
            for (int i = 0; i < picks && i < sets.Count; i++)
                foreach (string id in sets[i]) key = key * 31 + id.GetHashCode();
            if (key == _perkRevealKey) return;
            _perkRevealKey = key; _perkRevealAt = Time.unscaledTime;
            for (int i = 0; i < picks && i < sets.Count; i++) Account.SeePerks(sets[i]);
        }

        /// <summary>
        /// The controller counts as ready once its original sprint speed reads positive, and as
        /// overridden while either override timer is above zero.
        /// </summary>
        private static bool PcReady(object pc) => Game.Get<float>(pc, "playerOriginalSprintSpeed", 0f) > 0f;
        private static bool PcOverridden(object pc) => Game.Get<float>(pc, "overrideSpeedTimer", 0f) > 0f || Game.Get<float>(pc, "overrideTimeScaleTimer", 0f) > 0f;
        private static bool HealthReady(object ph) => Game.Get<bool>(ph, "healthSet", false);

        // A counter-perk reached one or more thresholds: the new names show at once and the
        // neon dot fires.
        private void PerkBump(string counter, int amount = 1)
        {
            RunSave save = _store.Data;
            if (amount <= 0 || !Perks.Tracking(save, counter)) return;
            List<PerkDef> evolved = Perks.Bump(save, counter, amount);
            _store.MarkDirty();
            if (evolved.Count == 0) return;
            foreach (PerkDef def in evolved) { Notify(PopupKind.Perk, "Evolved! " + def.name + " → " + def.evolveName + ": " + def.evolveDesc, new Color(1f, 0.85f, 0.35f)); _perkFlash[def.id] = Time.unscaledTime; }
            MenuSound(UiSound.Confirm);
            _statsDirty = true;
            _store.SaveNow();
        }

        // Per-second perk work: Pack Mule proximity, Marathon bookkeeping.
        private void TickPerks(PlayerAvatar local)
        {
            // team speed must hold every frame it applies
            float team = _stats.Custom("perk.team_speed");
            if (team > 0f && _teamNear)
            {
                _stats.AddDyn(Stat.MoveSpeed, team);
                _stats.AddDyn(Stat.SprintSpeed, team);
            }

            // Everything below runs at most once per second of scaled time, so each counter bump
            // stands for one second.
            if (Time.time < _nextPerkTick) return;
            _nextPerkTick = Time.time + 1f;
            // Out of a level or when dead, proximity is cleared so that team speed stops at once.
            if (!Game.InLevel() || !Game.IsAlive(local)) { _teamNear = false; return; }
            RunSave save = _store.Data;
            Vector3 pos = local.transform.position;
            bool near = false, farNear = false;
            // The player scan runs only when the perk or the near counter uses it. It compares
            // squared distances to avoid square roots.
            if (team > 0f || Perks.Tracking(save, "near"))
                foreach (PlayerAvatar other in Game.Players())
                {
                    if (other == null || other == local || !Game.IsAlive(other)) continue;
                    float dsq = (other.transform.position - pos).sqrMagnitude;
                    if (dsq <= 36f) near = true;   // 6 m: Pack Mule proximity
                    if (dsq <= 64f) farNear = true; // 8 m: the near counter
                }
            if (near != _teamNear) _teamNear = near;
            if (farNear) PerkBump("near", 1);
            PlayerController pc = PlayerController.instance;
            if (pc != null && Game.Get<bool>(pc, "sprinting", false))
            {
                PerkBump("sprint", 1);
                // Ultramarathon (evolution): 1 HP per 10 s of sprinting.
                if (_stats.Custom("perk.sprint_heal") > 0f && !Difficulty.IronBodies && local.playerHealth != null)
                {
                    _sprintSampled += 1f;
                    if (_sprintSampled >= 10f)
                    {
                        _sprintSampled = 0f;
                        Game.HealSelf(local.playerHealth, 1);
                        NoteHeal(1, HealKind.OverTime, "Ultramarathon");
                    }
                }
            }
        }

        // An ability was used (dash, Bubble, Second Wind, a strength use).
        private void PerkOnAbilityUsed()
        {
            PerkBump("uses", 1);
            // The refund is a percent of full energy, clamped to 0–50 and capped at full. With
            // full 100, current 30 and 20 %, energy becomes 50.
            float back = Mathf.Clamp(_stats.Custom("perk.ability_stamina"), 0f, 50f);
            PlayerController pc = PlayerController.instance;
            if (back > 0f && pc != null)
            {
                float full = Game.Get<float>(pc, "EnergyStart", 0f), cur = Game.Get<float>(pc, "EnergyCurrent", 0f);
                Game.Set(pc, "EnergyCurrent", Mathf.Min(full, cur + full * back / 100f));
            }
            // Encore: every Nth ability stays free (cooldown already started; charge returned,
            // capped at the max).
            int every = Mathf.RoundToInt(_stats.Custom("perk.encore"));
            if (every >= 2 && ++_encoreCount >= every)
            {
                _encoreCount = 0;
                _charges = Mathf.Min(MaxCharges, _charges + 1);
                Toast("Encore: that one was free", new Color(1f, 0.74f, 0.22f));
            }
        }

        // The local player hit an enemy: Ghost Protocol (once per level), Butter Hands.
        private void PerkOnHit()
        {
            // Fires once per level index, recorded in _ghostLevel; the duration is clamped to at
            // most 8 s.
            float ghost = Mathf.Clamp(_stats.Custom("perk.ghost"), 0f, 8f);
            if (ghost > 0f && _ghostLevel != RunInfo.LevelIndex)
            {
                _ghostLevel = RunInfo.LevelIndex;
                AddSelfDyn(Stat.NoiseReduction, 100f, ghost); // tripwires skip for the window on everyone's checks
                _nextCombatSend = 0f;
                Toast($"Ghost Protocol: silent for {ghost:0}s", new Color(0.7f, 0.85f, 1f));
            }
            // FirmHold prevents the drop. The release runs inside PatchGuard.Run and only happens
            // when the grabber reports a held object that has a PhotonView.
            if (_stats.Custom("perk.drop_on_hit") > 0f && !FirmHold)
                PatchGuard.Run("butter hands", () =>
                {
                    PhysGrabber grab = PhysGrabber.instance;
                    if (grab == null || !Game.Get<bool>(grab, "grabbed", false)) return;
                    PhysGrabObject grabbed = Game.Get<PhysGrabObject>(grab, "grabbedPhysGrabObject", null);
                    if (grabbed != null && grabbed.photonView != null) grab.ReleaseObject(grabbed.photonView.ViewID, 0.5f);
                });
        }

        // About to die (non-lethal path): Resolve makes the comeback a sprint.
        private void PerkOnDeathSave()
        {
            // Both speed bonuses are clamped to 50 and last 3 s.
            float boost = Mathf.Clamp(_stats.Custom("perk.save_speed"), 0f, 50f);
            if (boost <= 0f) return;
            AddSelfDyn(Stat.MoveSpeed, boost, 3f);
            AddSelfDyn(Stat.SprintSpeed, boost, 3f);
        }

        /// <summary>
        /// Picks the first living teammate whose perk.angel radius, clamped to 15 m, covers us and
        /// who has not saved anyone this level. It grants 1.5 s of invulnerability and returns
        /// true, or returns false when no one qualifies. _angelUsed maps an actor number to the
        /// level of that actor's last save.
        /// </summary>
        private bool TryGuardianAngel(PlayerAvatar local)
        {
            int level = RunInfo.LevelIndex;
            foreach (PlayerAvatar mate in Game.Players())
            {
                if (mate == null || mate == local || !Game.IsAlive(mate)) continue;
                float radius = Mathf.Clamp(ClassStats.Get(mate, "perk.angel"), 0f, 15f);
                if (radius <= 0f) continue;
                if ((mate.transform.position - local.transform.position).sqrMagnitude > radius * radius) continue;
                int actor = Game.ActorNumber(mate);
                if (_angelUsed.TryGetValue(actor, out int used) && used == level) continue;
                _angelUsed[actor] = level;
                Net.SendPerkEvent(2, actor, level, -1); // everyone sees the used badge
                _invulnUntil = Time.time + 1.5f; // enough to stand up without a chain of saves
                Toast("Guardian Angel: " + ClassClaims.NameOf(actor) + " saved you!", new Color(1f, 0.9f, 0.5f));
                return true;
            }
            return false;
        }

        // Team-credited counters (Pack Mule) and Guardian Angel bookkeeping both step
        // here on every peer.
        public void OnPerkEvent(int kind, int a, int b)
        {
            switch (kind)
            {
                case 1: PerkBump("carried", Mathf.Clamp(a, 1, 50)); AttuneAdd(3 * Mathf.Clamp(a, 1, 50)); break;
                case 2:
                    _angelUsed[a] = b; // b = level (shown next to the class name this level)
                    PlayerAvatar mine = Game.LocalPlayer();
                    // Only the saving teammate's own client shows this popup.
                    if (mine != null && Game.ActorNumber(mine) == a)
                        Notify(PopupKind.Perk, "Guardian Angel saved a teammate (used for this level)", new Color(1f, 0.9f, 0.5f));
                    break;
            }
        }

        // An extraction counted: the extraction counter, and Blood Money's self-damage.
        private void PerkOnExtraction()
        {
            // The Blood Money cost is clamped to 0–20 and never takes health below 1; a cost of 5
            // at 3 HP takes 2, and at 1 HP it takes nothing.
            PerkBump("extractions", 1);
            int cost = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("perk.blood_money"), 0f, 20f));
            PlayerAvatar local = Game.LocalPlayer();
            if (cost <= 0 || local == null || local.playerHealth == null || !Game.IsAlive(local)) return;
            int cur = Game.Health(local.playerHealth);
            if (cur > 1)
            {
                SelfHurt(local.playerHealth, Mathf.Min(cost, cur - 1));
                Toast($"Blood Money: -{Mathf.Min(cost, cur - 1)} HP", Perks.CursedColor);
            }
        }

        // This player just died: Dead Man's Pulse hits enemies around the body.
        private void PerkOnOwnDeath(PlayerAvatar me)
        {
            // Damage is clamped to at most 4 and only applies inside a level; the effect is
            // centred on the death head when there is one, otherwise on the avatar.
            float dmg = Mathf.Clamp(_stats.Custom("perk.death_pulse"), 0f, 4f);
            if (dmg <= 0f || !Game.InLevel()) return;
            PlayerDeathHead head = Game.DeathHead(me);
            Net.SendEnemyEffect(head != null ? head.transform.position : me.transform.position, 5f, 0, dmg);
            Toast("Dead Man's Pulse!", new Color(1f, 0.74f, 0.22f));
        }

        // This player killed an elite: part of the ability cooldown is refunded.
        private void PerkOnEliteKill()
        {
            // Refunds only while a cooldown is running, by subtracting a percent of the full
            // cooldown. For example, 20 % of a 30 s cooldown moves the end 6 s earlier, and this
            // can move it into the past.
            float back = Mathf.Clamp(_stats.Custom("perk.elite_refund"), 0f, 50f);
            if (back > 0f && _cooldownEnd > Time.time)
                _cooldownEnd -= CooldownSeconds() * back / 100f;
        }

        /// <summary>
        /// Resets the per-level perk counters. Ghost Protocol and Guardian Angel compare against
        /// the level index instead, so they need no reset here.
        /// </summary>
        public void OnLevelStartPerks()
        {
            _encoreCount = 0; _teamNear = false; _sprintSampled = 0f;
        }

        // -----------------------------------------------------------------------------------
        // Lifecycle, mod-menu entry and status lines
        // -----------------------------------------------------------------------------------

        private void Start()
        {
            // Menu registration and compatibility detection run once. The patch-neighbour report
            // waits 5 real seconds, so the timescale does not affect it.
            NativeMenu.TryRegister();
            Compat.Detect();
            StartCoroutine(ReportNeighbours());
        }

        private IEnumerator ReportNeighbours()
        {
            yield return new WaitForSecondsRealtime(5f);
            Plugin.ReportPatchNeighbours();
        }

        public void OpenModMenu() => SetMenuOpen(true);

        /// <summary>
        /// The attribute-points line is added even with no class picked, in which case a null
        /// progress is passed to AvailableAttributePoints.
        /// </summary>
        public List<string> StatusLines()
        {
            List<string> lines = new List<string>();
            RunSave save = _store.Data;
            if (Current == null || CurrentProgress == null)
                lines.Add("No class picked yet");
            else
            {
                lines.Add($"{Current.name}  -  Level {CurrentProgress.level}");
                lines.Add($"Skill points: {Leveling.AvailablePoints(CurrentProgress)}");
            }
            lines.Add($"Attribute points: {Leveling.AvailableAttributePoints(CurrentProgress, save)}");
            if (save.perkPicksPending > 0) lines.Add($"Perk picks ready: {save.perkPicksPending}");
            lines.Add($"Gear: {save.inventory.Count} items, perks: {save.perks.Count}");
            return lines;
        }

        /// <summary>
        /// Keeps the first runtime. A duplicate disables itself before Destroy so it gets no Update
        /// calls, and returns before hooking any events. _instances counts every creation,
        /// duplicates included.
        /// </summary>
        private void Awake()
        {
            useGUILayout = false;
            _instances++;
            if (Instance != null && Instance != this)
            {
                Plugin.Log.LogWarning("A second RepoRPG runtime was created - removed (only one may run)");
                enabled = false;
                Destroy(this);
                return;
            }
            Instance = this;
            RunInfo.Changed += () => _statsDirty = true;
            // Each scene load resets per-scene state in this order: game caches, scene notes, a 6
            // s rebase window for tracked fields, menu close, scrap baseline, style probe, then
            // guarded cleanup.
            SceneManager.sceneLoaded += (_, __) =>
            {
                Game.SceneLoaded();
                NoteSceneLoaded();
                NoteSceneForUnstick();
                TrackedField.OpenRebaseWindow(6f);
                ForceCloseMenu("the scene changed");
                Scrap.ResetBaseline();
                StartCoroutine(VanillaStyle.ProbeSoon());
                PatchGuard.Run("scene change cleanup", () =>
                {
                    ThirdWaveReset();
                    ClassHost.Instance?.OnSceneChanged();
                });
            };
        }

        /// <summary>
        /// The game's values are put back first, then every store is written so that nothing
        /// pending is lost on exit.
        /// </summary>
        private void OnApplicationQuit()
        {
            RestoreGameValues();
            _store.SaveNow();
            SaveBook.WriteNow();
            SaveWriter.Flush();
            Account.SaveNow();
        }

        /// <summary>
        /// The light ticks run every frame, and their failures warn once instead of throwing. The
        /// main update runs only while the player-runtime guard is on; exceptions go to Guard.Fail,
        /// and timing and network metering bracket the call.
        /// </summary>
        private void Update()
        {
            Perf.Tick();
            try { PerfVis.TickAuto(); }
            catch (Exception ex) { Game.WarnOnce("[performance] auto: " + ex.Message); }
            Guard.TickNotice();
            GameCheck.TickNotice();
            try
            {
                BigLobby.Tick();
                NetMeter.Tick();
            }
            catch (Exception ex) { Game.WarnOnce("[players] " + ex.GetBaseException().Message); }
            if (!Guard.On("player runtime")) return;
            long netMark = NetMeter.Begin();
            Perf.Mark perfMark = Perf.Start();
            try { UpdateMain(); }
            catch (Exception ex) { Guard.Fail("player runtime", ex); }
            Perf.Stop(Perf.Section.ClientUpdate, perfMark);
            NetMeter.EndMod(netMark);
        }
    }
}
