/*
 * Runs the local player's class session: it resets run-scoped state for a new run, takes run saves
 * pushed by the host, picks or gives up a class, spends and refunds skill ranks, and turns
 * percentage stats into multipliers on the game's health, movement and grab components. Per-frame
 * tick methods drive regeneration, the ally healing aura, heal-over-time, enemy sensing and
 * ability charge recovery. Each healing tick keeps a fractional accumulator so only whole hit
 * points are applied. Incoming hits pass through a fixed chain of bypasses, dodge, reductions and
 * death saves. TryUseActive validates the ability, runs it, spends a charge and starts the
 * cooldown, with every timer compared against Time.time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UTime = UnityEngine.Time;

namespace RepoRPG
{
    /// <summary>
    /// The player's RPG state: which class, its stat bonuses, the active ability,
    /// and the healing/speed/aura effects the stats describe.
    /// </summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        private void NewRunReset(string id, string why)
        {
            // The key and the class and gear counts are read before the cache is deleted and the
            // store is reopened, so the log line reports the totals that existed before the reset.
            string runKey = _store.RunKey;
            int classCount = _store.Data.classes.Count;
            int gearCount = _store.Data.inventory.Count;
            // The cache for this key is deleted and the store is reopened on the same key with no
            // data, so the run starts over. The new run id is stamped and marked dirty, and
            // SaveNow below writes it out.
            RunStore.DeleteCache(id, runKey);
            _store.Use(id, runKey, null);
            _store.Data.runId = RunInfo.RunId;
            _store.MarkDirty();
            ClassDef previous = Current;
            // Tracked game fields go back to their base values before Current is cleared, so no
            // class bonus stays on health, speed or grab values.
            RestoreGameValues();
            Current = null;
            CurrentProgress = null;
            // Listeners hear about a class change only if a class was actually active.
            if (previous != null) RaiseClassChanged(previous, null, "a new run started");
            RunShape.Reset();
            Market.Reset();
            ResearchSamples.Reset();
            Ascension.Reset();
            // Every peer resets its local ascension state on the line above, but only the master
            // runs the host-side new-run step.
            if (Game.IsMaster()) PatchGuard.Run("ascension (new run)", Ascension.HostNewRun);
            Scrap.ForgetLocal();
            ClearPendingBuys();
            DropAllPending();
            _cart.Clear();
            _shopVote = "";
            // This marks the stat totals as stale so they are rebuilt.
            _statsDirty = true;
            _store.SaveNow();
            Plugin.Log.LogInfo(string.Format("[run] new run ({0}): your run progress was reset ({1} class(es), {2} gear item(s), loadouts, modules, parts, shop and reputation cleared); account progress kept.", why, classCount, gearCount));
            Notify(PopupKind.Other, "New run started: everyone's run progress was reset (account unlocks and records are kept)", new UnityEngine.Color(1f, 0.85f, 0.35f), "newrun");
        }

        /// <summary>
        /// Payloads for any run key other than the current one are ignored. The latest pair is kept
        /// in _gotKey/_gotData. If this client had fallen back to local data for this same key and
        /// the store is already on it, a non-null payload clears the fallback marker and sets
        /// _reloadFromHost.
        /// </summary>
        public void OnProgressFromHost(string key, RunSave data)
        {
            if (key != RunInfo.Key) return;
            _gotKey = key;
            _gotData = data;
            if (_fellBackKey == key && data != null && _store.RunKey == key)
            {
                _fellBackKey = "";
                _reloadFromHost = true;
            }
        }

        /// <summary>
        /// Stays false after a run key change until the store has loaded under the new key.
        /// </summary>
        public bool RunReady => _store.Loaded && _store.RunKey == RunInfo.Key;

        /// <summary>
        /// On success the reason is empty. Only Game.ClassPickOpen decides the outcome.
        /// </summary>
        public bool CanSwitchClass(out string reason)
        {
            reason = "";
            if (Game.ClassPickOpen()) return true;
            reason = "Class selection opens in the lobby or shop.";
            return false;
        }

        /// <summary>
        /// Re-picking the current non-null class does nothing. An unknown id is traced and then
        /// handled as a deselect, because def is null. Game values and pending talent edits are
        /// cleared before Current changes.
        /// </summary>
        public void SelectClass(string id, bool announce = true)
        {
            ClassDef def = Plugin.Db.Get(id);
            if (def == Current && def != null) return;
            if (!string.IsNullOrEmpty(id) && def == null)
                ClassTrace("6 class '" + id + "' isn't in the class list (classes.json / override) - can't be set");
            ClassDef previous = Current;
            RestoreGameValues();
            _talentPending.Clear();
            Current = def;
            CurrentProgress = def == null ? null : _store.ProgressFor(def.id);
            // FixOverspend repairs the class's ranks when they exceed what current level settings
            // allow; a toast appears only when it reports a change.
            if (CurrentProgress != null && Leveling.FixOverspend(CurrentProgress))
                Toast("Skill tree refunded (level settings changed)", UnityEngine.Color.white, 3f);
            // A negative count means more attribute points are spent than are available. The whole
            // allocation is cleared rather than trimmed.
            if (Leveling.AvailableAttributePoints(CurrentProgress, _store.Data) < 0)
            {
                _store.Data.attributes.Clear();
                Toast("Attribute points refunded", UnityEngine.Color.white, 3f);
            }
            // No class is stored as an empty string.
            _store.Data.selectedClass = def?.id ?? "";
            _store.MarkDirty();
            _statsDirty = true;
            // Passing true keeps _cooldownEnd and _charges, so switching classes does not refill
            // the ability.
            ResetAbilityState(true);
            ClassClaims.AnnounceLocal(def?.id);
            if (announce && def != null) Toast("Class: " + def.name, ParseColor(def.color), 3f);
            if (previous != def) RaiseClassChanged(previous, def, announce ? "picked" : "loaded / synced");
            // Late-join catch-up runs only for an explicit pick of a real class, guarded by
            // PatchGuard.
            if (announce && def != null) PatchGuard.Run("late join catch-up", LateJoinCatchUp);
            // This runs last, so a class another player already holds is given up straight away.
            OnClaimsUpdated();
        }

        /// <summary>
        /// This acts only when a class is held and ClassClaims reports a lost tie for it. The class
        /// name is captured first because SelectClass(null) clears Current. The nested
        /// OnClaimsUpdated call then returns at once, so there is no loop.
        /// </summary>
        public void OnClaimsUpdated()
        {
            string holder;
            if (Current == null || !ClassClaims.LostTieFor(Current.id, out holder)) return;
            ClassTrace("6 " + Current.id + " is held by " + holder + " in this lobby - given up");
            string className = Current.name;
            SelectClass(null, false);
            // Gamepad users see the prompt without the word "press".
            Toast(holder + " is playing " + className + " - " + (Pad.Connected ? "" : "press ") + MenuPrompt + " to pick another class",
                  new UnityEngine.Color(1f, 0.6f, 0.4f), 6f);
        }

        /// <summary>
        /// RankUpBlock returns 0 when the rank-up is allowed, and any other code refuses it. Each
        /// successful call raises the node by exactly one rank, for example from 2 to 3.
        /// </summary>
        public bool TryRankUp(BranchDef b, NodeDef n)
        {
            if (Current == null || CurrentProgress == null) return false;
            if (ClassDatabase.RankUpBlock(Current, b, n, CurrentProgress) != 0) return false;
            CurrentProgress.SetRank(n.id, CurrentProgress.RankOf(n.id) + 1);
            _store.MarkDirty();
            _statsDirty = true;
            return true;
        }

        /// <summary>
        /// This needs loaded progress and the AllowRespec setting. Pending talent edits and the
        /// pending Talents commit are dropped first so nothing reapplies ranks after the wipe.
        /// </summary>
        public void Respec()
        {
            if (CurrentProgress == null || !Plugin.Cfg.AllowRespec.Value) return;
            _talentPending.Clear();
            _commits.Remove(Commit.Talents);
            CurrentProgress.ranks.Clear();
            _store.MarkDirty();
            _statsDirty = true;
            Toast("Skill points refunded", UnityEngine.Color.white, 3f);
        }

        /// <summary>
        /// Percentage stats become multipliers as 1 + stat/100, so MaxHealth 25 gives 1.25. Each
        /// tracked field's Apply takes a multiplier and a flat addition. A component that is
        /// missing has its stats skipped.
        /// </summary>
        private void ApplyStats(PlayerAvatar local)
        {
            PlayerHealth health = local.playerHealth;
            PlayerController controller = PlayerController.instance;
            PhysGrabber grabber = null;
            // If reading the grabber instance throws, grabber stays null and grab stats are
            // skipped for this pass.
            try { grabber = PhysGrabber.instance; }
            catch { }
            float lowHealthBonus = 0f;
            if (health != null)
            {
                _maxHealth.Apply(health, 1d + _stats[Stat.MaxHealth] / 100d, 0d);
                // The top-up runs once per PlayerHealth instance, after the game flags healthSet.
                // If hp is at least the base maximum, it heals up to the raised maximum; with base
                // 100, max 125 and hp 100 it heals 25. RawHeal is set only around that call and
                // reset in finally.
                if (!ReferenceEquals(health, _hpFilledFor) && Game.Get<bool>(health, "healthSet", false))
                {
                    _hpFilledFor = health;
                    int hp = Game.Health(health);
                    int max = Game.MaxHealth(health);
                    if (hp >= (int)Math.Round(_maxHealth.Base) && max > hp)
                    {
                        Game.RawHeal = true;
                        try { Game.HealSelf(health, max - hp, false); }
                        finally { Game.RawHeal = false; }
                    }
                }
                int maxHp = Game.MaxHealth(health);
                // Below 35% of max health, LowHealthSpeed is added to move and sprint; with max
                // 100 this means under 35 hp.
                if (maxHp > 0 && Game.Health(health) < maxHp * 0.35f)
                    lowHealthBonus = _stats[Stat.LowHealthSpeed];
            }
            if (controller != null)
            {
                double speedCap = Plugin.Cfg.MaxSpeedBonus.Value;
                // The move and sprint bonus, including the low-health part, is capped at
                // MaxSpeedBonus, and the multiplier never falls below 0.2. With stat 30,
                // low-health 20 and cap 40, the result is 1.4.
                _move.Apply(controller, Math.Max(0.2, 1d + Math.Min(_stats[Stat.MoveSpeed] + lowHealthBonus, speedCap) / 100d), 0d);
                _sprint.Apply(controller, Math.Max(0.2, 1d + Math.Min(_stats[Stat.SprintSpeed] + lowHealthBonus, speedCap) / 100d), 0d);
                _crouch.Apply(controller, Math.Max(0.2, 1d + _stats[Stat.CrouchSpeed] / 100d), 0d);
                _jumpForce.Apply(controller, Math.Max(0.2, 1d + _stats[Stat.JumpForce] / 100d), 0d);
                // Extra jumps are a flat, rounded count added with a multiplier of 1.
                _jumpExtra.Apply(controller, 1d, Math.Round(_stats[Stat.ExtraJumps]));
                float stamina = UnityEngine.Mathf.Min(_stats[Stat.MaxStamina], Plugin.Cfg.MaxStaminaBonus.Value);
                _energyMax.Apply(controller, Math.Max(0.2, 1d + stamina / 100d), 0d);
                // A negative drain is a reduction. Unless _featherFree is set, it is limited by
                // MaxStaminaDrainReduction: drain -70 with a cap of 50 becomes -50, so RpgMult is
                // 0.5. The multiplier is never negative.
                float drain = _stats[Stat.StaminaDrain];
                if (Game.IsHoldingSomething()) drain += _stats[Stat.HoldingStaminaDrain];
                if (!_featherFree) drain = UnityEngine.Mathf.Max(drain, -Plugin.Cfg.MaxStaminaDrainReduction.Value);
                SprintDrain.RpgMult = UnityEngine.Mathf.Max(0f, 1f + drain / 100f);
                SprintDrain.FloorExempt = _featherFree;
                if (Plugin.Cfg.StaminaDebug.Value) StaminaDiag(controller, stamina, drain);
            }
            if (grabber != null)
            {
                _grabStrength.Apply(grabber, Math.Max(0.1, 1d + _stats[Stat.GrabStrength] / 100d), 0d);
                _grabRange.Apply(grabber, Math.Max(0.1, 1d + _stats[Stat.GrabRange] / 100d), 0d);
                double throwMult = Math.Max(0.1, 1d + _stats[Stat.ThrowStrength] / 100d);
                // The flat term is half of the multiplier's excess, so throwMult 1.4 adds 0.2.
                _throw.Apply(grabber, throwMult, 0.5 * (throwMult - 1d));
            }
        }

        /// <summary>
        /// Every tracked field returns to its stored base, and the sprint-drain hooks return to
        /// neutral: a multiplier of 1 and no exemption.
        /// </summary>
        private void RestoreGameValues()
        {
            foreach (TrackedField field in AllTracked) field.Restore();
            SprintDrain.RpgMult = 1f;
            SprintDrain.FloorExempt = false;
        }

        /// <summary>
        /// Returns whether the hit lands, and may rewrite damage. Only the local player's own
        /// health is touched. The order is bypasses, invulnerability, late-join shield, kill hits,
        /// curse, difficulty, dodge, first-hit set bonus, damage-taken multipliers, martyr curse,
        /// then death saves.
        /// </summary>
        public bool ModifyIncomingDamage(PlayerHealth ph, ref int damage, bool savingGrace = false)
        {
            var local = Game.LocalPlayer();
            if (local == null || local.playerHealth != ph) return true;
            if (_selfHurt) return true;
            if (GameIgnoresHurt(local, ph)) return true;
            if (UTime.time < _invulnUntil) return false;
            if (LateJoinShielded) return false;
            // A kill hit skips dodge and every reduction; only a death save changes it. With
            // current 30 and damage 50, damage becomes 29 and leaves 1 hp.
            if (KillHit)
            {
                int current = Game.Health(ph);
                if (current - damage <= 0 && TryDeathSave("hit"))
                {
                    // When current health is already 1 or less, the rewritten damage is not
                    // positive, so the hit is cancelled instead.
                    damage = current - 1;
                    if (damage <= 0)
                    {
                        _lastDamageTime = UTime.time;
                        return false;
                    }
                }
                _lastDamageTime = UTime.time;
                _regenAcc = 0f;
                return true;
            }
            if (CurseNoFall(local)) return false;

            damage = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(damage * Difficulty.DamageTakenMult()));
            // The amount is recorded after difficulty scaling but before dodge and reductions; it
            // is the base for the prevented-damage count.
            int incoming = damage;
            // The dodge percent is capped by config, then scaled by the curse, and rolled against
            // a value from 0 to 100.
            float dodge = UnityEngine.Mathf.Min(_stats[Stat.DodgeChance], Plugin.Cfg.MaxDodgeChance.Value) * CurseDodgeMult;
            if (dodge > 0f && UnityEngine.Random.value * 100f < dodge)
            {
                Toast("Dodged!", new UnityEngine.Color(0.6f, 0.9f, 1f), 3f);
                OnDodged();
                TeamPlay.Add(TeamPlay.Ev.Prevented, damage);
                if (CurrentId == "phantom") CEv("cls.phantom", 1f);
                return false;
            }
            // The set bonus is clamped to 0–80%, cuts one hit, then rearms 20 s later; 30% on a
            // 50-damage hit leaves 35.
            float bulwark = UnityEngine.Mathf.Clamp(_stats.Custom("set.first_hit"), 0f, 80f);
            if (bulwark > 0f && UTime.time >= _bulwarkReadyAt)
            {
                _bulwarkReadyAt = UTime.time + 20f;
                damage = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(damage * (1f - bulwark / 100f)));
            }
            // Permanent and temporary damage-taken are clamped separately, then multiplied: -30
            // and -20 give 0.7 × 0.8 = 0.56.
            float permTaken = UnityEngine.Mathf.Clamp(_stats.Perm(Stat.DamageTaken), -Plugin.Cfg.MaxDamageReduction.Value, 200f);
            float tempTaken = UnityEngine.Mathf.Clamp(_stats.Temp(Stat.DamageTaken), -Plugin.Cfg.MaxActiveDamageReduction.Value, 200f);
            float mult = (1f + permTaken / 100f) * (1f + tempTaken / 100f);
            mult *= SignatureDamageMult(local, ph);
            mult *= NewClassDamageMult();
            mult *= AttrDamageMult(local);
            // This floors the combined multiplier. With MaxTotalDamageReduction at 60 it cannot go
            // under 0.4, and clamping the setting to 99 keeps at least 1% of each hit.
            mult = UnityEngine.Mathf.Max(mult, 1f - UnityEngine.Mathf.Clamp(Plugin.Cfg.MaxTotalDamageReduction.Value, 0f, 99f) / 100f);
            damage = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(damage * mult));
            damage = CurseMartyr(local, damage);

            int health = Game.Health(ph);
            // Saving grace, when the caller asks for it, covers hits of 25 or less at 6–20 health.
            // The lethal branch is skipped, so no death save or Guardian Angel is spent on such a
            // hit.
            bool grace = savingGrace && damage <= 25 && health > 5 && health <= 20;
            if (health - damage <= 0 && !grace)
            {
                // Guardian Angel is tried only if the death save fails.
                if (TryDeathSave("hit") || TryGuardianAngel(local))
                {
                    damage = health - 1;
                    if (damage <= 0)
                    {
                        _lastDamageTime = UTime.time;
                        return false;
                    }
                }
            }
            _lastDamageTime = UTime.time;
            _regenAcc = 0f;
            OnHitTaken();
            PerkOnHit();
            AttrOnHit();
            AddScar();
            // Prevented damage is the scaled incoming value minus the final damage, floored at 0
            // in case the martyr curse raised the hit.
            TeamPlay.Add(TeamPlay.Ev.Prevented, UnityEngine.Mathf.Max(0, incoming - damage));
            TeamPlay.Add(TeamPlay.Ev.Taken, damage);
            if (damage > 0) CEv("damage", damage);
            // The sent amount is damage × pct / (100 − pct); pct 25 with 30 damage gives 10,
            // capped at 100. A pct of 0 or 100 is excluded, which also avoids dividing by zero.
            if (_guardActor > 0 && _guardPct > 0f && _guardPct < 100f && damage > 0)
                Net.SendContractAssist(_guardActor, "cls.juggernaut", UnityEngine.Mathf.Min(100f, damage * _guardPct / (100f - _guardPct)));
            return true;
        }

        /// <summary>
        /// Any drop in observed health since the last tick, from any source, restarts the regen
        /// delay. The rate is capped by config and is zero under IronBodies. The fractional
        /// accumulator means 2 hp/s heals 1 point about every half second.
        /// </summary>
        private void TickRegen(PlayerAvatar local)
        {
            float regen = Difficulty.IronBodies ? 0f : UnityEngine.Mathf.Min(_stats[Stat.HealthRegen], Plugin.Cfg.MaxHealthRegen.Value);
            PlayerHealth health = local.playerHealth;
            if (health == null) return;
            int hp = Game.Health(health);
            if (_lastSeenHp >= 0 && hp < _lastSeenHp)
            {
                _lastDamageTime = UTime.time;
                _regenAcc = 0f;
            }
            // Health is tracked even while regen is off, so a later stat gain does not compare
            // against a stale value.
            _lastSeenHp = hp;
            if (regen <= 0f || UTime.time - _lastDamageTime < UnityEngine.Mathf.Max(0f, Plugin.Cfg.RegenDelay.Value - RegenDelayCut)) return;
            // At full health the accumulator is cleared, so healing cannot be banked.
            if (hp >= Game.MaxHealth(health))
            {
                _regenAcc = 0f;
                return;
            }
            _regenAcc += regen * UTime.deltaTime;
            if (_regenAcc >= 1f)
            {
                int whole = UnityEngine.Mathf.FloorToInt(_regenAcc);
                _regenAcc -= whole;
                Game.HealSelf(health, whole, false);
                NoteHeal(whole, HealKind.OverTime, "Regeneration", "");
            }
        }

        /// <summary>
        /// The aura pulses every 3 s; per-pulse healing is AllyRegen × HealMoreMult, capped by
        /// config. Each ally has its own fractional accumulator keyed by instance id, so 1.5 per
        /// pulse heals 1, then 2, alternately. Skipped allies keep their accumulators untouched.
        /// </summary>
        private void TickAura(PlayerAvatar local)
        {
            float perPulse = Difficulty.IronBodies ? 0f : UnityEngine.Mathf.Min(_stats[Stat.AllyRegen] * HealMoreMult, Plugin.Cfg.MaxAllyHealPerPulse.Value);
            float radius = _stats[Stat.AuraRadius];
            if (perPulse <= 0f || radius <= 0f || UTime.time < _nextAuraPulse) return;
            // The next pulse is scheduled whether or not any ally is healed.
            _nextAuraPulse = UTime.time + 3f;
            float radiusSq = radius * radius;
            foreach (PlayerAvatar ally in Game.Players())
            {
                if (ally == null || ally == local || !Game.IsAlive(ally) || ally.playerHealth == null) continue;
                if ((ally.transform.position - local.transform.position).sqrMagnitude > radiusSq) continue;
                if (Game.Health(ally.playerHealth) >= Game.MaxHealth(ally.playerHealth)) continue;
                int key = ally.GetInstanceID();
                _allyHealAcc.TryGetValue(key, out float acc);
                acc += perPulse * AuraShare(local, ally, radius);
                int whole = UnityEngine.Mathf.FloorToInt(acc);
                _allyHealAcc[key] = acc - whole;
                if (whole > 0)
                {
                    Game.HealOther(ally.playerHealth, whole, false, false);
                    Net.SendHealNotice(ally, whole, HealKind.OverTime, "Healing aura", false);
                }
            }
        }

        /// <summary>
        /// When StackShare(1) is already full, stacking is undiminished and the share is 1.
        /// Otherwise it counts living medics near the target with a lower actor number; that
        /// position selects the share, and the lowest actor gets StackShare(0).
        /// </summary>
        private static float AuraShare(PlayerAvatar local, PlayerAvatar target, float radius)
        {
            if (PlayerScaling.StackShare(1) >= 1f) return 1f;
            int myActor = Game.ActorNumber(local);
            int ahead = 0;
            float radiusSq = radius * radius;
            foreach (PlayerAvatar other in Game.Players())
            {
                if (other == null || other == local || other == target || !Game.IsAlive(other)) continue;
                if (ClassStats.ClassOf(other) != "medic") continue;
                if ((other.transform.position - target.transform.position).sqrMagnitude > radiusSq) continue;
                if (Game.ActorNumber(other) < myActor) ahead++;
            }
            return PlayerScaling.StackShare(ahead);
        }

        /// <summary>
        /// Heals at _hotPerSecond until _hotEnd, using the same whole-point accumulator, and
        /// credits the heal to the active ability's name.
        /// </summary>
        private void TickHealOverTime(PlayerAvatar local)
        {
            if (UTime.time >= _hotEnd || local.playerHealth == null) return;
            _hotAcc += _hotPerSecond * UTime.deltaTime;
            if (_hotAcc >= 1f)
            {
                int whole = UnityEngine.Mathf.FloorToInt(_hotAcc);
                _hotAcc -= whole;
                Game.HealSelf(local.playerHealth, whole, false);
                NoteHeal(whole, HealKind.Direct, Current?.active.name ?? "Healing", "");
            }
        }

        /// <summary>
        /// A range of 0 clears the count at once. Otherwise it rescans every 0.5 s. Outside a level
        /// the count is 0 and the nearest distance stays at MaxValue.
        /// </summary>
        private void TickSense(PlayerAvatar local)
        {
            float range = _stats[Stat.EnemySense];
            if (range <= 0f)
            {
                _senseCount = 0;
                return;
            }
            if (UTime.time < _nextSense) return;
            _nextSense = UTime.time + 0.5f;
            _senseCount = 0;
            _senseNearest = float.MaxValue;
            if (!Game.InLevel()) return;
            foreach (EnemyHealth enemy in Game.LivingEnemies())
            {
                float dist = Vector3.Distance(enemy.transform.position, local.transform.position);
                if (dist > range) continue;
                _senseCount++;
                _senseNearest = UnityEngine.Mathf.Min(_senseNearest, dist);
            }
        }

        // ---- active ability ------------------------------------------------

        /// <summary>Charges ready to use (ascension can give a class extra).</summary>
        public int Charges => _charges;
        /// <summary>
        /// One charge plus the floored bonus, where negatives add nothing; a bonus of 1.7 gives 2
        /// charges.
        /// </summary>
        public int MaxCharges => 1 + UnityEngine.Mathf.Max(0, UnityEngine.Mathf.FloorToInt(
            _stats[Stat.AbilityCharges] + _stats.Custom(Current?.active.mods.charges)));

        /// <summary>Seconds for one charge (the class's cooldown, less reduction).</summary>
        private float CooldownSeconds()
        {
            // With no class the cooldown is 30 s.
            if (Current == null) return 30f;
            // The charge-rate perk counts only when more than one charge exists, clamped to 0–30%.
            float charge = MaxCharges > 1 ? UnityEngine.Mathf.Clamp(_stats.Custom("perk.charge_rate"), 0f, 30f) : 0f;
            float reduction = UnityEngine.Mathf.Min(_stats[Stat.CooldownReduction] + _stats.Custom(Current.active.mods.cooldown) + charge, Plugin.Cfg.MaxCooldownReduction.Value);
            float baseCooldown = Current.active.cooldown;
            // Mimic uses the copied class's cooldown plus its penalty percent; 40 s with a 25%
            // penalty becomes 50 s.
            if (Current.id == "mimic")
            {
                ClassDef copy = MimicCopy();
                if (copy != null) baseCooldown = copy.active.cooldown * (1f + UnityEngine.Mathf.Max(0f, ClassStat("mimic.copy_cdpenalty")) / 100f);
            }
            baseCooldown *= SynergyCooldownMult(Current.id);
            if (TeamContracts.CurseNow == "Drained") baseCooldown *= 1.2f;
            if (Difficulty.ShortFuse) baseCooldown *= 1.25f;
            // After the synergy, curse (×1.2) and ShortFuse (×1.25) factors, the reduction
            // applies, with a floor of 1 s; 60 s with 30% reduction gives 42 s.
            return UnityEngine.Mathf.Max(1f, baseCooldown * (1f - reduction / 100f));
        }

        /// <summary>
        /// Charges above a lowered maximum are trimmed. A full stock stops the timer, and a zero
        /// timer means no cycle has started yet. Each expiry adds one charge and starts another
        /// cycle only while charges are still short, so max 3 with 1 held needs two cycles.
        /// </summary>
        private void TickCharges()
        {
            int max = MaxCharges;
            if (_charges > max) _charges = max;
            if (_charges >= max)
            {
                _cooldownEnd = 0f;
                return;
            }
            if (_cooldownEnd <= 0f)
            {
                _cooldownEnd = UTime.time + CooldownSeconds();
                return;
            }
            if (UTime.time >= _cooldownEnd)
            {
                _charges++;
                _freshUsed = false;
                _cooldownEnd = _charges < max ? UTime.time + CooldownSeconds() : 0f;
            }
        }

        /// <summary>Remaining cooldown, or 0 when an ability charge is ready.</summary>
        public float CooldownRemaining => _charges > 0 ? 0f
            : UnityEngine.Mathf.Max(0f, _cooldownEnd - UTime.time);

        /// <summary>
        /// Never negative once the buff has ended.
        /// </summary>
        public float BuffRemaining => UnityEngine.Mathf.Max(0f, _buffEnd - UTime.time);

        /// <summary>
        /// Unless keepCooldown is set, charges refill to MaxCharges and the timer clears. Buff,
        /// heal-over-time and scan end, and temporary stats are zeroed.
        /// </summary>
        private void ResetAbilityState(bool keepCooldown = false)
        {
            ResetSignature();
            if (!keepCooldown)
            {
                _cooldownEnd = 0f;
                _charges = MaxCharges;
            }
            _buffEnd = 0f;
            _hotEnd = 0f;
            _scanEnd = 0f;
            ClearScan();
            _stats.SetTemp(null, 0f);
            _nextCombatSend = 0f;
        }

        /// <summary>
        /// Checks run in order, and every refusal returns before any charge is touched. A spectator
        /// ping takes the input first.
        /// </summary>
        private void TryUseActive()
        {
            if (TrySpectatorPingC()) return;
            if (Current == null)
            {
                AbilityDiag("refused: no class");
                if (Game.ClassPickOpen()) Toast("Choose your class - " + (Pad.Connected ? "" : "press ") + MenuPrompt, UnityEngine.Color.white, 3f);
                return;
            }
            var local = Game.LocalPlayer();
            if (local == null || !Game.IsAlive(local))
            {
                AbilityDiag("refused: " + (local == null ? "no local player" : "you're dead"));
                return;
            }
            if (!Game.InLevel())
            {
                AbilityDiag("refused: not in a level (truck / shop / lobby)");
                Toast("Abilities only work during levels", UnityEngine.Color.gray, 3f);
                return;
            }
            // CooldownRemaining is 0 whenever a charge is held, so this refuses only with none.
            if (CooldownRemaining > 0f)
            {
                AbilityDiag(string.Format("refused: cooldown {0:0.0}s", CooldownRemaining));
                Toast($"{ActiveName()}: {CooldownRemaining:0}s", UnityEngine.Color.gray, 3f);
                return;
            }
            if (Curse("hourglass") > 0f && Game.IsHoldingSomething())
            {
                AbilityDiag("refused: Hourglass Heart (holding something)");
                Toast("Hourglass Heart: empty your hands first", Cursed.Text, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            AbilityDiag(string.Format("checks passed: {0}, charges {1}/{2}", Current.id, _charges, MaxCharges));

            ClassDef source = Current;
            float copyPower = 1f;
            bool copying = false;
            // Mimic runs the copied class's active. copyPower is copy_power plus the understudy
            // bonus when ally inspiration was received, clamped to 10–100 and scaled to 0.1–1.
            // Perfect Mirror forces full power once per level index.
            if (Current.id == "mimic")
            {
                ClassDef copy = MimicCopy();
                if (copy == null) { Toast("Nothing copied yet - stay near a teammate", UnityEngine.Color.gray, 3f); MenuSound(UiSound.Error); return; }
                source = copy;
                bool researched = _inspireFromAllies.Item1 > 0f || _inspireFromAllies.Item2 > 0f;
                bool mirror = ClassStat("mimic.cap_mirror") > 0f && _mirrorLevel != RunInfo.LevelIndex;
                copyPower = UnityEngine.Mathf.Clamp(ClassStat("mimic.copy_power") + (researched && Synergies.Has(local, "understudy") ? Synergies.V("understudy") : 0f), 10f, 100f) / 100f;
                if (mirror) { copyPower = 1f; _mirrorLevel = RunInfo.LevelIndex; Toast("Perfect Mirror: full-strength copy", ParseColor(Current.color), 3f); }
                copying = true;
            }

            // Every ability path gives its charge back when it found nothing to act on.
            _refundAfterUse = false;
            // The flag is set only while ExecuteActive runs and is cleared in finally, even if the
            // ability throws.
            _inActive = true;
            bool ok;
            try { ok = ExecuteActive(local, source.active, copyPower, copying); }
            finally { _inActive = false; }
            // A refusal by the ability keeps the charge and drops any refund it queued.
            if (!ok)
            {
                AbilityDiag("refused by the ability itself (see the message)");
                _refundAfterUse = false;
                _rallyRefund = 0f;
                return;
            }

            // Crescendo: a full bar makes Rally Cry free once per level.
            _charges--;
            // Herald's Crescendo: after the charge is spent, a full bar of at least 99.9 gives it
            // back once per level index.
            if (Current.id == "herald" && ClassStat("herald.cap_crescendo") > 0f
                && _inspire >= 99.9f && _crescendoLevel != RunInfo.LevelIndex)
            {
                _crescendoLevel = RunInfo.LevelIndex;
                _charges++;
                Toast("Crescendo: Rally Cry was free", ParseColor(Current.color), 3f);
            }
            AbilityDiag(string.Format("ran {0}{1}: charge spent, {2}/{3} left", source.active.name, copying ? string.Format(" (copy at {0:P0})", copyPower) : "", _charges, MaxCharges) + (_refundAfterUse ? " - nothing to use it on, refunding" : (UsesHost(source.active) && Game.IsMultiplayer() && !Game.IsMaster() ? " - waiting for the host" : "")));
            _freshUsed = false;
            // A cooldown starts only if none is running; a cycle already counting down for an
            // earlier charge is left alone.
            if (_cooldownEnd <= UTime.time) _cooldownEnd = UTime.time + CooldownSeconds();
            // With nothing to act on, the charge is returned and the perk, gear and toast steps
            // are skipped.
            if (_refundAfterUse) { _refundAfterUse = false; _rallyRefund = 0f; RefundCharge(); return; }
            // Rally refund cuts the running cooldown by a percentage of one cycle, clamped to
            // 0–90; 25% of a 40 s cycle is 10 s.
            if (_rallyRefund > 0f) { _cooldownEnd -= CooldownSeconds() * UnityEngine.Mathf.Clamp(_rallyRefund, 0f, 90f) / 100f; _rallyRefund = 0f; }
            PatchGuard.Run("perk ability", PerkOnAbilityUsed);
            PatchGuard.Run("attribute ability", AttrOnAbilityUsed);
            PatchGuard.Run("gear ability", GearOnAbilityUsed);
            Toast(source.active.name + (copying ? " (copy)" : "") + "!" + (MaxCharges > 1 ? string.Format(" ({0} left)", _charges) : ""), ParseColor(source.color), 3f);
            // Specialist counts a use that actually happened - on the host's
            // say-so when the activation had to go through it.
            if (Game.IsMultiplayer() && !Game.IsMaster() && UsesHost(source.active)) _specialistPending = true;
            else
            {
                // Solo play, the host, or an ability without host actions credits Specialist
                // immediately.
                RewardContracts(Contracts.Progress(_store.Data.contracts, "Specialist", 1));
                CEv("ability", 1f);
            }
            if (copying)
            {
                MimicAfterUse();
                // The OR with 1 keeps the copied-class tag non-zero.
                if (CurrentId == "mimic") CEv("cls.mimic", 1f, RunInfo.StableHash(source.id) | 1);
            }
        }

        /// <summary>
        /// True if any action's type is in HostActions.
        /// </summary>
        private static bool UsesHost(ActiveDef a)
        {
            foreach (var ac in a.actions) if (HostActions.Contains(ac.type)) return true;
            return false;
        }

        /// <summary>The host's say-so that the ability actually ran.</summary>
        public void OnActionAcked()
        {
            AbilityDiag("host acknowledged the ability action");
            // One credit per pending use; any further acknowledgement only logs.
            if (!_specialistPending) return;
            _specialistPending = false;
            RewardContracts(Contracts.Progress(_store.Data.contracts, "Specialist", 1));
            CEv("ability", 1f);
        }

        /// <summary>
        /// Mimic shows the copied ability with "(copy)", or its own ability name when nothing has
        /// been copied.
        /// </summary>
        private string ActiveName()
        {
            if (Current == null) return "";
            if (Current.id == "mimic")
            {
                ClassDef copy = MimicCopy();
                return copy == null ? Current.active.name : copy.active.name + " (copy)";
            }
            return Current.active.name;
        }
    }
}
