/*
 * Per-class behaviour for the local player, driven by per-frame tick methods that read tuning
 * values through ClassStat and turn them into stat bonuses in _stats, local buffs, or action
 * requests sent to the host through Net.SendClassAction. Results come back through OnClassNotice,
 * which routes host messages to toasts, health spending, refunds and HUD state. The charge count
 * and cooldown end time are shared by every class and are rescaled or refunded by the mimic and
 * bloodbound paths. Per-level fields such as inspire, copies and health accumulators are wiped by
 * OnLevelStartClasses. Class keys are queued first and dispatched later by RunQueuedClassKey.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        // ----------------------------------------------------------------
        // Class runtime for what each class does uniquely: the mimic's
        // borrowed power, the herald's build-up, rally cries, the quartermaster
        // hand-off and cart, and Fortune's Wheel, plus burst FX and the refund channel.
        // ----------------------------------------------------------------

        // ---- herald: presence builds inspire ----

        private void TickHerald(PlayerAvatar local)
        {
            // Runs every frame. It works out whether the player is talking or humming, sends a
            // throttled sound-draw request, and grows or decays inspire from 0 to 100 based on
            // nearby teammates. When inspire changes enough, it broadcasts the aura.
            float dt = Time.deltaTime;
            if (!Game.IsAlive(local))
            {
                // Clearing the flag while dead stops a stale talking state from carrying into
                // other readers after death.
                _talking = false;
                return;
            }

            // Voice detection: loudness of the local voice chat.
            bool talking = false;
            object voice = VoiceInstance.Value();
            if (voice != null)
                talking = Game.Get(voice, "clipLoudness", 0f) > Plugin.Cfg.HeraldVoiceThreshold.Value;

            // Hum keys, while the game is actually accepting input.
            bool humming = !_menuOpen && (_held.Contains(Plugin.Cfg.HumKey.Value) && !ChatOpen.Value() ||
                              (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadHumButton.Value)));

            // Inspire uses this combined flag to decide whether to grow, but the gain below still
            // weights real voice at full rate and humming at 0.4.
            _talking = talking || humming;

            // Whisper line: talking draws nothing.
            bool whisper = ClassStat("herald.alt_whisper") > 0f;

            float draw = whisper ? 0f : ClassStat("herald.voice_draw");
            // The draw request goes out at most once every 2 seconds while the player is making
            // noise, and only inside a level.
            if (_talking && draw > 0f && Time.time >= _nextVoiceDraw && Game.InLevel())
            {
                _nextVoiceDraw = Time.time + 2f;
                Vector3 drawPos = local.transform.position;
                if (Synergies.Has(local, "chorus"))
                {
                    Vector3 fwd = local.transform.forward;
                    fwd.y = 0f;
                    UnityEngine.AI.NavMeshHit navDraw;
                    // With the chorus synergy, the draw point moves ahead along the flattened
                    // facing, clamped to 12 units, then snaps onto the navmesh within 3 units. If
                    // no navmesh point is found, it stays at the player.
                    drawPos = UnityEngine.AI.NavMesh.SamplePosition(
                        drawPos + fwd.normalized * Mathf.Clamp(Synergies.V("chorus"), 0f, 12f), out navDraw, 3f, -1)
                        ? navDraw.position : drawPos;
                }
                // The strength is capped at 30 whatever herald.voice_draw says.
                Net.SendClassAction(ClassHost.Act.Investigate, drawPos,
                    new float[] { Mathf.Min(draw, 30f) }, 0, false);
            }

            // Inspire builds while talking near a teammate; voice counts fully, humming less.
            float gain = Mathf.Max(0f, ClassStat("herald.inspire_gain")) * (talking ? 1f : 0.4f);
            // The teammate scan runs only twice a second. Between scans, _audience and
            // _whisperTalk keep their last values, so inspire can keep growing for up to 0.5
            // seconds after a teammate walks out of range.
            if (Time.time >= _nextAudienceCheck)
            {
                _nextAudienceCheck = Time.time + 0.5f;
                float radius = Mathf.Max(1f, ClassStat("herald.inspire_radius"));
                _audience = false;
                _whisperTalk = false;
                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p == null || p == local || !Game.IsAlive(p)) continue;
                    // Squared distances avoid a square root. With a radius of 6, any teammate
                    // farther than 36 squared units is skipped.
                    if ((p.transform.position - local.transform.position).sqrMagnitude > radius * radius) continue;
                    _audience = true;
                    // Whisper line: note whether that teammate is talking.
                    if (ClassStat("herald.alt_whisper") <= 0f) continue;
                    object pvc = Game.Get<object>(p, "voiceChat", null);
                    if (pvc != null && Game.Get(pvc, "isTalking", false)) _whisperTalk = true;
                }
            }
            // Example: with inspire_gain 10 while humming (not talking), the gain is 4 per second,
            // so a 0.5 second stretch adds 2. With voice it would add 5.
            if (_talking && _audience)
                _inspire += gain * dt;
            else if (whisper && _whisperTalk)
                _inspire += Mathf.Max(0f, ClassStat("herald.inspire_gain")) * 0.5f * dt;
            else
            {
                // Silent or alone: creep up to the idle cap if the line allows it, otherwise decay.
                float cap = Mathf.Max(0f, ClassStat("herald.silent_cap"));
                float idle = Mathf.Max(0f, ClassStat("herald.silent_gain"));
                // Idle creep only fills up to silent_cap. At or above the cap, inspire decays at
                // inspire_decay, which is never less than 0.5 per second, so a silent herald
                // always drifts back toward the cap or zero.
                if (idle > 0f && _inspire < cap)
                    _inspire = Mathf.Min(cap, _inspire + idle * dt);
                else
                    _inspire -= Mathf.Max(0.5f, ClassStat("herald.inspire_decay")) * dt;
            }
            // Every gain and decay path above can overshoot, so this clamp keeps inspire in the
            // 0–100 range that RallyCry and the aura depend on.
            _inspire = Mathf.Clamp(_inspire, 0f, 100f);

            // Reaching full inspire fires the class event once.
            if (_inspire >= 100f && !_inspireWasFull)
                CEv("cls.herald", 1f, 0, 0);
            // Recording the full state each frame makes the event fire only on the frame inspire
            // first reaches 100, not on every frame it stays there.
            _inspireWasFull = _inspire >= 100f;

            // Reaching 0 or 100 forces a send even when the change is under 2, so other players
            // see the exact empty or full value instead of a value stuck 1 point short.
            bool reachedBand = (_inspire <= 0f && _lastInspireSent > 0f) ||
                               (_inspire >= 100f && _lastInspireSent < 100f);
            if (Time.unscaledTime >= _nextInspireSend && (Mathf.Abs(_inspire - _lastInspireSent) >= 2f || reachedBand))
            {
                // Rooms with more than 10 players send at most every 0.5 seconds instead of 0.3.
                // Unscaled time keeps this rate steady when time scale changes.
                _nextInspireSend = Time.unscaledTime + (PlayerScaling.RoomPlayers() > 10 ? 0.5f : 0.3f);
                _lastInspireSent = _inspire;
                _auraSentNonZero = true;
                Net.SendAura(LocalAura());
            }
        }

        // Speed cry: the whole squad moves faster for a few seconds.
        private void RallyCry(Vector3 pos, float speedPct, float duration, float radius, bool copied, float durMult)
        {
            // Inspire scales the cry. Copies are flat.
            float power = copied || CurrentId != "herald" ? 50f : _inspire;
            // Example: at 60 inspire the multiplier is 0.5 + 0.3 = 0.8, so a 20% cry sends 16,
            // with the two extra fields at 20 and 13.28. A copied cry uses power 50, which gives a
            // flat 0.75.
            float mul = 0.5f + 0.5f * power / 100f;
            float spd = speedPct * mul;

            // Field 7 is the optional Battle Cry taunt bonus; copies stay flat.
            float taunt = copied ? 0f : ClassStat("herald.rally_taunt");
            // The float order (radius, speed, two scaled speeds, duration, a zero, taunt) is what
            // the host's Rally handler reads by position, so any change here must match it.
            Net.SendClassAction(ClassHost.Act.Rally, pos,
                new float[] { radius, spd, spd * 1.25f, spd * 0.83f, duration, 0f, taunt }, 0, true);

            // Full refund: a cry at high inspire queues a cooldown refund instead of halving inspire.
            if (copied || CurrentId != "herald") return;
            // A herald with full_refund at 80 or more inspire keeps their inspire and only queues
            // the refund. Every other herald cry halves inspire, so 90 becomes 45.
            float full = ClassStat("herald.full_refund");
            if (full > 0f && _inspire >= 80f)
                _rallyRefund = full;
            else
                _inspire *= 0.5f;
        }

        // ---- mimic: learns and borrows ----

        public ClassDef MimicCopy()
        {
            // Gives the class learned into the active slot, or null while that slot is still
            // empty.
            string id = _copies[_copySlot];
            return id != "" ? Plugin.Db.Get(id) : null;
        }

        /// <summary>
        /// Polls four times a second. It locks onto the nearest living teammate within copy range
        /// who has a class other than mimic, and learns that class once they have stayed the
        /// nearest for copy_time seconds.
        /// </summary>
        private void TickMimic(PlayerAvatar local)
        {
            if (!Game.IsAlive(local))
            {
                _copyCandidate = -1;
                _copyTimer = 0f;
                return;
            }

            if (Time.time < _nextCopyLook) return;
            // The elapsed time is capped at 1 second so a long pause between polls cannot finish a
            // copy at once. The first poll after a reset counts as one 0.25 second step.
            float dt = _lastCopyLook < 0f ? 0.25f : Mathf.Min(1f, Time.time - _lastCopyLook);
            _lastCopyLook = Time.time;
            _nextCopyLook = Time.time + 0.25f;

            float range = Mathf.Max(1f, ClassStat("mimic.copy_range"));
            float needed = Mathf.Max(0f, ClassStat("mimic.copy_time"));

            PlayerAvatar best = null;
            float bestSq = range * range;
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || p == local || !Game.IsAlive(p)) continue;
                string cid = ClassStats.ClassOf(p);
                if (cid == "" || cid == "mimic") continue;
                float d = (p.transform.position - local.transform.position).sqrMagnitude;
                // Starting bestSq at range squared means only teammates strictly inside the copy
                // range can be chosen.
                if (d >= bestSq) continue;
                bestSq = d;
                best = p;
            }

            if (best == null)
            {
                _copyCandidate = -1;
                _copyTimer = 0f;
                return;
            }

            int actor = Game.ActorNumber(best);
            // If a different teammate becomes the nearest, the timer restarts, so the time must be
            // spent near one teammate without a break.
            if (actor != _copyCandidate)
            {
                _copyCandidate = actor;
                _copyTimer = 0f;
            }
            _copyTimer += dt;

            string copiedId = ClassStats.ClassOf(best);
            // Once the target's class is already in the active slot, polling continues but never
            // relearns it, so standing near the same teammate does not repeat the toast.
            if (_copyTimer < needed || copiedId == _copies[_copySlot]) return;
            LearnCopy(copiedId, Game.Get(best, "playerName", "a teammate"));
        }

        // Dual mind pushes the current copy to the second slot and learns into the first.
        // Split gives the second slot its own charges/timer, swapped in as a whole unit.
        private void LearnCopy(string classId, string from)
        {
            // Learns a class into the active slot, reshapes the charge and cooldown state for dual
            // and split mimics, and shows the copy to the player.
            ClassDef def = Plugin.Db.Get(classId);
            if (def == null) return;

            float dual = ClassStat("mimic.dual");
            bool split = ClassStat("mimic.split") > 0f;

            // Dual-only refuses the same class twice, since copying a copy is useless.
            if (dual > 0f && _copies[1 - _copySlot] == classId) return;

            // The cooldown rate before learning, to re-project the running cooldown afterwards.
            float before = _copies[_copySlot] != "" ? CooldownSeconds() : 0f;

            if (dual > 0f && _copies[_copySlot] != "")
            {
                int oldSlot = 1 - _copySlot;
                var held = _slotState[oldSlot];
                _copies[oldSlot] = _copies[_copySlot];
                _copyFrom[oldSlot] = _copyFrom[_copySlot];
                // The outgoing copy takes the current charges and cooldown with it into the other
                // slot, and whatever that slot held before is dropped here.
                _slotState[oldSlot] = (_charges, _cooldownEnd);

                if (split)
                {
                    // The new copy inherits the less recovered of the two states, so relearning cannot reset a cooldown.
                    if (held.charges < _charges || (held.charges == _charges && held.end > _cooldownEnd))
                        (_charges, _cooldownEnd) = held;
                }
            }

            _copies[_copySlot] = classId;
            _copyFrom[_copySlot] = from;

            // Re-project the running cooldown onto the new rate, so a learned [cooldown] item
            // actually shortens it instead of being thrown away by the next copy.
            if (before > 0f && _cooldownEnd > Time.time)
            {
                float after = CooldownSeconds();
                // Example: 8 seconds left on a 20 second cooldown, with a 15 second cooldown after
                // learning, leaves 8 × 15 / 20 = 6 seconds.
                _cooldownEnd = Time.time + (_cooldownEnd - Time.time) * after / before;
            }

            // Fresh: the first copy while on cooldown refunds part of it.
            float fresh = Mathf.Clamp(ClassStat("mimic.fresh"), 0f, 100f);
            // This applies only once until _freshUsed is reset, and only when no charge is left
            // and a cooldown is running. At fresh 50, 10 seconds left becomes 5.
            if (_charges <= 0 && _cooldownEnd > Time.time && fresh > 0f && !_freshUsed)
            {
                _cooldownEnd -= (_cooldownEnd - Time.time) * fresh / 100f;
                _freshUsed = true;
            }

            Toast("Copied " + def.active.name + " from " + from, ParseColor(def.color), 3f);
            Notify(PopupKind.Other, "Copied: " + def.active.name + " (" + from + ")", ParseColor((Current?.color ?? "#FFFFFF")), "mimic");
            // Setting the next combat send time to zero asks the periodic combat update to go out
            // at the next chance, so others see the new copy.
            _nextCombatSend = 0f;
        }

        /// <summary>
        /// Switches between the two learned copies. With split, each copy's whole charge and
        /// cooldown state is exchanged. Otherwise both copies share one state and only the
        /// remaining cooldown is rescaled to the new copy's length.
        /// </summary>
        private void MimicSwap()
        {
            if (CurrentId != "mimic" || ClassStat("mimic.dual") <= 0f) return;
            int other = 1 - _copySlot;
            if (_copies[other] == "")
            {
                Toast("No second copy yet", Color.gray, 3f);
                return;
            }
            // This must be read before the slot changes, because CooldownSeconds is based on the
            // active copy.
            float arrivedFrom = CooldownSeconds();

            if (ClassStat("mimic.split") > 0f)
            {
                // Split: each copy keeps its own charges and cooldown.
                var outgoing = (_charges, _cooldownEnd);
                var incoming = _slotState[other];
                _charges = incoming.charges;
                _cooldownEnd = incoming.end;
                _slotState[_copySlot] = outgoing;
                // The slot index changes only after the outgoing state is stored under the old
                // index, so the two states do not get mixed up.
                _copySlot = other;
            }
            else
            {
                _copySlot = other;
                // Re-project the running cooldown onto the new copy's rate.
                float rate = CooldownSeconds();
                if (_cooldownEnd > Time.time && arrivedFrom > 0f)
                    _cooldownEnd = Time.time + (_cooldownEnd - Time.time) * rate / arrivedFrom;
            }
            var def = MimicCopy();
            if (def != null)
                Toast("Ready: " + def.active.name, ParseColor(def.color), 3f);
            MenuSound(UiSound.Tick);
        }

        // After a use: refund part of the cooldown, and with split shorten the other copy's too.
        private void MimicAfterUse()
        {
            // Called after an ability use. Example: refund 20 on a 30 second cooldown takes 6
            // seconds off the end time. The value is clamped to 60% whatever the stat says.
            float back = Mathf.Clamp(ClassStat("mimic.refund"), 0f, 60f);
            if (back > 0f && _cooldownEnd > Time.time)
                _cooldownEnd -= CooldownSeconds() * back / 100f;

            float other = Mathf.Clamp(ClassStat("mimic.cross"), 0f, 60f);
            if (other <= 0f || ClassStat("mimic.split") <= 0f) return;

            int o = 1 - _copySlot;
            var slot = _slotState[o];
            // The cross refund cuts a share of the other slot's remaining time, not of its full
            // length. 10 seconds left at cross 25 becomes 7.5.
            if (slot.end > Time.time)
                _slotState[o] = (slot.charges, slot.end - (slot.end - Time.time) * other / 100f);
        }

        // ---- undertaker ----

        private bool HoldingHead() => Game.HeldComponent<PlayerDeathHead>() != null;

        // Carrying a head changes speed and grip.
        private void TickUndertaker(PlayerAvatar local)
        {
            // The bonuses are added to the dynamic stats only on ticks where a death head is held,
            // so dropping the head removes them.
            if (!HoldingHead()) return;

            float move = ClassStat("undertaker.head_speed");
            if (move > 0f)
            {
                _stats.AddDyn(Stat.MoveSpeed, move);
                _stats.AddDyn(Stat.SprintSpeed, move);
            }
            float grip = ClassStat("undertaker.head_grip");
            if (grip > 0f) _stats.AddDyn(Stat.GrabStrength, grip);
        }

        // Applies a level-start health rally once the health bar exists.
        private void ApplyPendingHealth(PlayerAvatar local)
        {
            // Tops health up to a saved percentage of the maximum, then clears the pending value
            // whether or not any healing was needed.
            PlayerHealth ph = local.playerHealth;
            if (ph == null || Game.Get(local, "isDisabled", false))
            {
                // Hold the promise for a few seconds, but give up rather
                // than healing much later in the level.
                if (Time.time - _pendingHealthAt > 5f) _pendingHealthPct = 0f;
                return;
            }
            int max = Game.MaxHealth(ph);
            int cur = Game.Health(ph);
            int want = Mathf.RoundToInt(max * Mathf.Clamp(_pendingHealthPct, 0f, 100f) / 100f);
            _pendingHealthPct = 0f;
            // It only ever raises health. At 60% on a 100 max bar, health 45 is healed by 15,
            // while health 70 is left as it is.
            if (want > cur) ph.Heal(want - cur, false);
        }

        // ---- gambler: launch a held valuable as a bet on itself ----

        private bool TryBet(float power)
        {
            // Returns false and sends nothing unless a valuable is held, the local bet check
            // passes and the valuable has a nonzero network view id. On success, the host gets a
            // Bet request aimed at that view.
            ValuableObject v = Game.HeldValuable();
            if (v == null)
            {
                Toast("Hold a valuable to bet on it", Color.gray, 3f);
                MenuSound(UiSound.Error);
                return false;
            }

            if (!BetAllowedLocally()) return false;

            int view = ClassHost.ViewId(v);
            if (view == 0) return false;
            Net.SendClassAction(ClassHost.Act.Bet, v.transform.position, Array.Empty<float>(), view, true);
            return true;
        }

        // Rolls this level's blessings and curse once and saves them.
        private void EnsureGambleRoll()
        {
            // Only a gambler inside a level rolls, and only once per run-and-level key kept in the
            // save. If either perk list is empty, nothing is saved, so the roll is tried again on
            // a later call.
            if (CurrentId != "gambler" || !Game.InLevel()) return;
            RunSave save = _store.Data;
            string key = RunInfo.Key + ":" + RunInfo.LevelIndex;
            if (save.gambleKey == key) return;
            RpgData data = Plugin.Rpg;
            if (data.blessings.Length == 0 || data.curses.Length == 0) return;

            // Seeded per steam + run + level, so re-entering the level is the same wheel.
            var rng = new System.Random(StableHash(key + ":" + Game.SteamId(Game.LocalPlayer())));
            save.gambleKey = key;
            save.gambleBless.Clear();
            int first = rng.Next(data.blessings.Length);
            save.gambleBless.Add(data.blessings[first].id);
            if (rng.NextDouble() * 100 < ClassStat("gambler.extra_bless") && data.blessings.Length > 1)
                save.gambleBless.Add(data.blessings[(first + 1 + rng.Next(data.blessings.Length - 1)) % data.blessings.Length].id);
            // The no-curse stat is a percent chance. At 25, a roll under 25 leaves the curse
            // empty, which Find turns into null and the no-curse line.
            save.gambleCurse = rng.NextDouble() * 100 < ClassStat("gambler.no_curse") ? ""
                : data.curses[rng.Next(data.curses.Length)].id;
            _store.MarkDirty();
            // Stats are marked dirty so ApplyClassExtras runs again and adds the new perks.
            _statsDirty = true;

            var lines = new List<string>();
            foreach (string id in save.gambleBless)
            {
                PerkDef b = Find(data.blessings, id);
                if (b != null) lines.Add("Blessing: " + b.name + " (" + b.desc + ")");
            }
            PerkDef c = Find(data.curses, save.gambleCurse);
            lines.Add(c != null ? "Curse: " + c.name + " (" + c.desc + ")" : "No curse this level!");

            Color color = ParseColor((Current?.color ?? "#FFFFFF"));
            Notify(PopupKind.Perk, string.Join("  |  ", lines), color, "gamble");
            // The toast shows only the part of each line before its description bracket.
            Toast("Fortune's Wheel: " + string.Join(", ", lines.ConvertAll(l => l.Split('(')[0].Trim())), color, 5f);
        }

        private static int StableHash(string s)
        {
            // Unchecked lets the multiply wrap on overflow instead of throwing, so any string
            // gives a fixed int for the same characters.
            unchecked
            {
                int hash = -2128831035;
                foreach (char ch in s)
                    hash = (hash ^ ch) * 16777619;
                return hash;
            }
        }

        /// <summary>
        /// A linear search by id. It returns null for an unknown id, including an empty curse id.
        /// </summary>
        private static PerkDef Find(PerkDef[] list, string id)
        {
            foreach (PerkDef p in list)
                if (p.id == id) return p;
            return null;
        }

        // Class-specific permanent stats: Gambler's rolled perks and gear find, Quartermaster's scrap.
        private void ApplyClassExtras()
        {
            // Adds permanent class bonuses whenever stats are rebuilt. Example: bless_power 25
            // scales blessings by 1.25, and curse_soft 40 scales the curse by 0.6. Any soften
            // above 100 becomes 0, which leaves the curse with no effect.
            if (CurrentId == "gambler")
            {
                RunSave save = _store.Data;
                // Only this level's roll applies.
                if (save.gambleKey == RunInfo.Key + ":" + RunInfo.LevelIndex)
                {
                    float boost = 1f + Mathf.Max(0f, ClassStat("gambler.bless_power")) / 100f;
                    float soften = Mathf.Max(0f, 1f - Mathf.Max(0f, ClassStat("gambler.curse_soft")) / 100f);
                    foreach (string id in save.gambleBless)
                    {
                        PerkDef b = Find(Plugin.Rpg.blessings, id);
                        if (b != null) _stats.AddPermEffects(b.effects, boost);
                    }
                    PerkDef c = Find(Plugin.Rpg.curses, save.gambleCurse);
                    if (c != null) _stats.AddPermEffects(c.effects, soften);
                }
                // Gear find is outside the level check, so it applies even on levels with no saved
                // roll.
                _stats.AddPerm(Stat.GearFind, ClassStat("gambler.gear_find"));
            }
            if (CurrentId == "quartermaster")
                _stats.AddPerm(Stat.ScrapBonus, ClassStat("quartermaster.scrap"));
            ApplyThirdWaveExtras(CurrentId);
        }

        // ---- shared passives and events ----

        private void OnLevelStartClasses()
        {
            // A new level clears ability limits and the per-level class state.
            ClearAbilityLimits();
            // Resetting _buffs and _selfDyn removes temporary speed and other buffs from the last
            // level, and both mimic slots go back to empty with one charge and no cooldown.
            _buffs.Clear();
            _selfDyn.Clear();
            _inspire = 0f;
            _pactEnd = 0f;
            _copies[0] = _copies[1] = "";
            _copyFrom[0] = _copyFrom[1] = "";
            _copySlot = 0;
            _slotState[0] = _slotState[1] = (1, 0f);
            _copyCandidate = -1;
            _copyTimer = 0f;
            _bloodAcc = 0f;
            _drainAcc = 0f;
            _refundAfterUse = false;
            ClassFx.HideAll();
            ThirdWaveReset();
            // The gamble roll check is pushed 3 seconds into the level.
            _gambleCheckAt = Time.time + 3f;
            // SendCartFollow does nothing unless the class is cartwright, so this line resends
            // only the off state for that class at each level start.
            if (!_cartFollowOn) SendCartFollow();
        }

        // Blood Price: more weapon power, and more still below 40% health.
        private void TickBloodbound(PlayerAvatar local)
        {
            // The low-health bonus applies below 40% of max health, for example under 40 on a 100
            // bar.
            PlayerHealth ph = local.playerHealth;
            float hit = ClassStat("bloodbound.hit_power");
            if (ph != null && Game.Health(ph) < Game.MaxHealth(ph) * 0.4f)
                hit += ClassStat("bloodbound.low_power");
            _stats.AddDyn(Stat.WeaponDamage, hit);
            _stats.AddDyn(Stat.ThrowStrength, ClassStat("bloodbound.throw_power"));
            // A change in weapon damage is a combat change.
            float now = _stats.Dyn(Stat.WeaponDamage);
            // Only a jump of more than 0.5 in weapon damage forces a combat update, so tiny
            // changes do not send one each frame.
            if (Mathf.Abs(now - _lastBloodWeapon) > 0.5f)
            {
                _lastBloodWeapon = now;
                _nextCombatSend = 0f;
            }

            TickPactDrain(local);
        }

        /// <summary>
        /// Spends _pactDrain health per second while the pact timer runs. The pact ends and the
        /// leftover fraction is cleared when it expires or no health component exists.
        /// </summary>
        private void TickPactDrain(PlayerAvatar local)
        {
            if (_pactEnd <= 0f) return;
            PlayerHealth ph = local.playerHealth;
            if (Time.time >= _pactEnd || ph == null)
            {
                _drainAcc = 0f;
                _pactEnd = 0f;
                return;
            }
            _drainAcc += _pactDrain * Time.deltaTime;
            // Fractions build up across frames. At 3 per second and 60 frames per second, each
            // frame adds 0.05, and one point is taken about every 20 frames.
            if (_drainAcc < 1f) return;
            int take = Mathf.FloorToInt(_drainAcc);
            _drainAcc -= take;
            SpendHealth(take);
        }

        // Spends from the local player and keeps sub-point spend between calls, so small
        // per-swing costs are not rounded into nothing.
        private void SpendHealth(float amount)
        {
            // Health is spent or restored in whole points, with the fractional rest kept in
            // _bloodAcc. Example: four 0.3 spends reach 1.2, so 1 point is taken and 0.2 is
            // carried over.
            PlayerAvatar lp = Game.LocalPlayer();
            PlayerHealth ph = lp != null ? lp.playerHealth : null;
            if (ph == null || lp == null || !Game.IsAlive(lp)) return;
            int cur = Game.Health(ph);

            // The ±50 clamp stops a long run of spends or refunds from building a debt or credit
            // that would later land all at once.
            _bloodAcc = Mathf.Clamp(_bloodAcc + amount, -50f, 50f);
            // A negative total heals instead. At −2.7, 2 points are healed and −0.7 is kept.
            if (_bloodAcc <= -1f)
            {
                // Negative spends feed you back whole points only.
                int healing = Mathf.FloorToInt(-_bloodAcc);
                _bloodAcc += healing;
                ph.Heal(healing, false);
                if (CurrentId == "bloodbound") CEv("cls.bloodbound", healing, 0, 0);
                return;
            }
            if (_bloodAcc < 1f) return;
            int take = Mathf.FloorToInt(_bloodAcc);
            _bloodAcc -= take;
            // At 1 health, spend becomes 0 and nothing is taken, but the whole points removed from
            // the accumulator are lost instead of carried over.
            int spend = Mathf.Min(take, cur - 1); // never spend the last point
            if (spend <= 0) return;
            int newHp = cur - spend;
            try
            {
                // Set the health directly and sync it.
                Game.Set(ph, "health", newHp);
                // The new value is written to the health field, the stats manager and, in
                // multiplayer, the other clients, so every copy of the health value matches.
                StatsManager.instance?.SetPlayerHealth(Game.SteamId(lp), newHp, false);
                Photon.Pun.PhotonView pv = Game.Get<Photon.Pun.PhotonView>(ph, "photonView", null);
                if (Game.IsMultiplayer() && pv != null)
                    pv.RPC("UpdateHealthRPC", Photon.Pun.RpcTarget.Others, new object[] { newHp, Game.MaxHealth(ph), false });
            }
            catch (Exception ex)
            {
                Game.WarnOnce("Blood Price failed: " + ex.GetBaseException().Message);
            }
            // Recording the new health locally keeps later health-change checks from treating this
            // spend as outside damage.
            _lastSeenHp = newHp;
        }

        private void OnKillNear(float dist)
        {
            if (CurrentId != "bloodbound") return;
            // The reach is the shared kill radius plus feed_range. With a radius of 10 and
            // feed_range 5, a kill 14 units away still counts.
            if (dist > Plugin.Cfg.KillShareRadius.Value + Mathf.Max(0f, ClassStat("bloodbound.feed_range"))) return;
            PlayerAvatar lp = Game.LocalPlayer();
            PlayerHealth ph = lp != null ? lp.playerHealth : null;

            // Flat heal whenever something is killed nearby.
            int feed = Mathf.RoundToInt(Mathf.Clamp(ClassStat("bloodbound.feed"), 0f, 60f));
            if (ph != null && feed > 0)
            {
                Game.HealSelf(ph, feed, false);
                NoteHeal(feed, HealKind.Instant, "Feed", "");
            }
            // Optional tempo: each kill nearby shortens the cooldown.
            float cut = ClassStat("bloodbound.feed_cd");
            // The cut is in seconds and applies whenever an end time is set.
            if (cut > 0f && _cooldownEnd > 0f) _cooldownEnd -= cut;

            float feast = ClassStat("bloodbound.feast_speed");
            if (feast > 0f) AddSelfBuff(new AllyBuff { Speed = feast, Duration = 5f, Source = "Sanguine Feast" });
        }

        /// <summary>
        /// Routes host messages to the local player. Each case either shows text or changes local
        /// state such as health, buffs, refunds or the cart HUD.
        /// </summary>
        public void OnClassNotice(Notice kind, float value, string text)
        {
            switch (kind)
            {
                case Notice.Text:
                    if (text != "")
                        Toast(text, ParseColor((Current?.color ?? "#FFFFFF")), 3f);
                    break;

                case Notice.BloodCost:
                    if (CurrentId == "bloodbound")
                        SpendHealth(value);
                    break;

                // A brief speed buff, capped at 40.
                case Notice.Slip:
                    if (value > 0f)
                        AddSelfBuff(new AllyBuff { Speed = Mathf.Min(value, 40f), Duration = 3f, Source = "" });
                    break;

                case Notice.CurseHurt:
                case Notice.CurseState:
                case Notice.CursedDrop:
                    OnCurseNotice(kind, value, text);
                    break;

                case Notice.Popup:
                    if (text != "")
                        Notify(PopupKind.Other, text, ParseColor((Current?.color ?? "#FFFFFF")), "");
                    break;

                // The host answered whether this ability state is real.
                case Notice.AbilityState:
                    OnAbilityState(text);
                    break;

                case Notice.RefundPart:
                    RefundPart(value);
                    break;

                case Notice.Courier:
                    OnCourierNotice(value, text);
                    break;

                // Cart state for the HUD.
                case Notice.CartState:
                    _cartState = text;
                    _nextHudBuild = 0f;
                    break;

                case Notice.RefundAbility:
                    _specialistPending = false;
                    // A refund that arrives mid-use is delayed until the active ends, so it cannot
                    // be wiped out by the use that is still running.
                    if (_inActive) _refundAfterUse = true;
                    else RefundCharge();
                    break;
            }
        }

        /// <summary>
        /// Example: with 2 max charges and 1 in hand, the count becomes 2 and the cooldown is
        /// cleared, because nothing is left to recharge.
        /// </summary>
        private void RefundCharge()
        {
            _charges = Mathf.Min(MaxCharges, _charges + 1);
            if (_charges >= MaxCharges) _cooldownEnd = 0f;
        }

        // ---- class FX ----

        public void ShowFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
        {
            // Maps each host effect kind to a colour and size for ClassFx. Boom always shows for
            // 0.5 seconds and Steps always uses a radius of 0.6, whatever values come in. Unknown
            // kinds go to the third-wave handler.
            switch (fx)
            {
                case ClassHost.Fx.ZeroG:
                    ClassFx.Show(pos, radius, seconds, new Color(0.88f, 0.38f, 1f, 0.9f), 0f, false);
                    break;
                case ClassHost.Fx.Beacon:
                    ClassFx.Show(pos, radius, seconds, new Color(0.28f, 0.9f, 0.37f, 0.95f), 1.2f, false);
                    break;
                case ClassHost.Fx.Breach:
                    ClassFx.Show(pos, radius, seconds, new Color(1f, 0.37f, 0.12f, 0.95f), 3f, false);
                    break;
                case ClassHost.Fx.Boom:
                    ClassFx.Show(pos, radius, 0.5f, new Color(1f, 0.6f, 0.2f, 1f), 0f, false);
                    break;
                case ClassHost.Fx.Steps:
                    ClassFx.Show(pos, 0.6f, seconds, new Color(0.28f, 0.9f, 0.37f, 0.7f), 0f, false);
                    break;
                case ClassHost.Fx.Bet:
                    ClassFx.Show(pos, radius, seconds, new Color(1f, 0.18f, 0.6f, 0.9f), 2f, false);
                    break;
                default:
                    ShowThirdWaveFx(fx, pos, radius, seconds);
                    break;
            }
        }

        // ---- alt-line passives ----

        private void TickAltPassives(PlayerAvatar local, string id, float now)
        {
            // Alt-line passives checked each tick for the given class id. Survivor's check works
            // out to health below 30% of max, so 29 of 100 counts.
            switch (id)
            {
                case "survivor":
                    float adren = Mathf.Clamp(ClassStat("survivor.alt_adren"), 0f, 40f);
                    PlayerHealth ph = local.playerHealth;
                    if (adren > 0f && ph != null && Game.Health(ph) * 100f < Game.MaxHealth(ph) * 30f)
                        _stats.AddDyn(Stat.MoveSpeed, adren);
                    break;

                case "scout":
                    float secondWind = Mathf.Clamp(ClassStat("scout.alt_wind"), 0f, 60f);
                    PlayerController ctrl = PlayerController.instance;
                    // Second wind needs the stat, a controller, a sprint in progress and its own
                    // 30 second timer to have run out.
                    if (secondWind <= 0f || ctrl == null || now < _windReadyAt ||
                        !Game.Get(ctrl, "sprinting", false)) break;
                    float before = Game.Get(ctrl, "EnergyCurrent", 0f);
                    float max = Game.Get(ctrl, "EnergyStart", 0f);
                    // Once stamina is nearly empty, it is refilled to a share of the starting
                    // stamina. At 40 with a start of 100, stamina goes to 40.
                    if (max > 0f && before <= 0.5f)
                    {
                        Game.Set(ctrl, "EnergyCurrent", max * secondWind / 100f);
                        _windReadyAt = now + 30f;
                        Toast("Second Wind", ParseColor((Current?.color ?? "#FFFFFF")), 1.5f);
                    }
                    break;
            }
        }
        // ---- quartermaster: hand-off and cart ----

        private void OnClassKey(KeyCode k)
        {
            // Queued and run later by RunQueuedClassKey.
            var cfg = Plugin.Cfg;
            // Only one key is held in the queue, so a second class key pressed before the run
            // replaces the first.
            if (k == cfg.HandOffKey.Value || k == cfg.MimicSwapKey.Value || k == cfg.CartFollowKey.Value || k == cfg.CallOutKey.Value)
                _queuedClassKey = k;
        }

        /// <summary>
        /// The queue is cleared before dispatch, so each press runs at most once even if a handler
        /// throws or queues again.
        /// </summary>
        private void RunQueuedClassKey()
        {
            KeyCode k = _queuedClassKey;
            _queuedClassKey = KeyCode.None;
            if (k == KeyCode.None) return;
            if (k == Plugin.Cfg.HandOffKey.Value) HandOff();
            if (k == Plugin.Cfg.MimicSwapKey.Value) MimicSwap();
            if (k == Plugin.Cfg.CartFollowKey.Value) ToggleCartFollow();
            if (k == Plugin.Cfg.CallOutKey.Value) TryCallOut();
        }

        /// <summary>
        /// Pad chords run their action right away on the down edge instead of going through the key
        /// queue.
        /// </summary>
        private void OnClassPad()
        {
            if (!Pad.Connected) return;
            var cfg = Plugin.Cfg;
            if (Pad.ChordDown(cfg.PadHandOffButton.Value)) HandOff();
            if (Pad.ChordDown(cfg.PadMimicSwapButton.Value)) MimicSwap();
            if (Pad.ChordDown(cfg.PadCartFollowButton.Value)) ToggleCartFollow();
            if (Pad.ChordDown(cfg.PadCallOutButton.Value)) TryCallOut();
        }

        /// <summary>
        /// Flips follow locally, tells the host, and sets the HUD text right away without waiting
        /// for the host's CartState notice.
        /// </summary>
        private void ToggleCartFollow()
        {
            if (CurrentId != "cartwright") return;
            if (ClassStat("cartwright.follow") <= 0f)
            {
                Toast("Loyal Cart isn't learned yet", Color.gray, 3f);
                return;
            }
            _cartFollowOn = !_cartFollowOn;
            SendCartFollow();
            _cartState = _cartFollowOn ? "following" : "follow off";
            _nextHudBuild = 0f;
            Toast(_cartFollowOn ? "Loyal Cart: following" : "Loyal Cart: follow off - the cart stays put",
                ParseColor((Current?.color ?? "#FFFFFF")), 3f);
            MenuSound(UiSound.Click);
        }

        // Tells the host whether the cart should follow this player.
        private void SendCartFollow()
        {
            // The host reads the first float as the follow flag, 1 for on and 0 for off. The
            // position sent is the player's current spot.
            PlayerAvatar lp = Game.LocalPlayer();
            if (lp == null || CurrentId != "cartwright") return;
            Net.SendClassAction(ClassHost.Act.CartFollow, lp.transform.position,
                new[] { _cartFollowOn ? 1f : 0f }, 0, false);
        }

        // Hand the held item to the teammate you are looking at, within reach.
        private void HandOff()
        {
            // Picks the living teammate nearest the centre of view, within a dot product of 0.9
            // and the clamped 1–12 range, aiming one unit above their feet.
            if (CurrentId != "quartermaster") return;
            PlayerAvatar lp = Game.LocalPlayer();
            PhysGrabObject held = Game.HeldComponent<PhysGrabObject>();
            if (lp == null || held == null) { Toast("Hold an item to hand it off", Color.gray, 3f); return; }

            float range = Mathf.Clamp(ClassStat("quartermaster.handoff"), 1f, 12f);
            Camera cam = Camera.main;
            // Without a main camera, the eye point is the player position raised by 1.5,
            // looking along the body's facing.
            Vector3 eye = cam != null ? cam.transform.position : lp.transform.position + Vector3.up * 1.5f;
            Vector3 gaze = cam != null ? cam.transform.forward : lp.transform.forward;

            PlayerAvatar best = null;
            float bestDot = 0.9f; // roughly 25 degrees off centre
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || p == lp || !Game.IsAlive(p)) continue;
                Vector3 dir = p.transform.position + Vector3.up - eye;
                if (dir.sqrMagnitude > range * range) continue;
                float dot = Vector3.Dot(gaze, dir.normalized);
                if (dot > bestDot) { bestDot = dot; best = p; }
            }
            if (best == null) { Toast("Look at a teammate to hand off", Color.gray, 3f); return; }

            // The target's actor number is sent as a float beside the range, and the held object's
            // view id tells the host which item to pass over.
            Net.SendClassAction(ClassHost.Act.HandOff, lp.transform.position,
                new[] { (float)Game.ActorNumber(best), range }, ClassHost.ViewId(held), false);
            MenuSound(UiSound.Click);
        }
    }
}
