/*
 * Runs the local player's third-wave class actions and their per-frame upkeep on the client. Aim
 * checks and class stats become value arrays that Net.SendClassAction or Net.SendGunState pass on.
 * ThirdWaveAction picks one action by its type string. Rummage timing, grapple aim and pull state,
 * the thrown voice, pings and threat labels live in instance fields that TickThirdWave and
 * TickThreats refresh each frame and ThirdWaveReset clears on leaving the level. Host results come
 * back through OnWatchPing and ShowThirdWaveFx, and DrawThirdWaveHud and ThirdWaveHudLines draw
 * pings, labels, the hook reticle and status lines from that same state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

/// <summary>Third-wave classes: their actions, per-frame ticks, permanent stats and HUD.</summary>
internal sealed partial class RpgRuntime
{
    // ---- Actives -----------------------------------------------------

    /// <summary>Runs a third-wave action. A Mimic's copy passes <paramref name="copied"/>
    /// and scales some values by <paramref name="scale"/> instead of the class's own stats.</summary>
    private bool ThirdWaveAction(PlayerAvatar local, ActiveDef active, ActionDef act, float power,
        float duration, float radius, float scale, bool copied)
    {
        Vector3 pos = local.transform.position;
        Camera cam = Camera.main;
        // Aim follows the main camera; without one the body's facing is used, so throw points
        // still get a direction.
        Vector3 forward = cam != null ? cam.transform.forward : local.transform.forward;
        switch (act.type)
        {
            case "Echo":
            {
                // A copy throws 10 m times the scale, for example 5 m at scale 0.5; the class's
                // own throw uses its throw_dist stat but never less than 6 m.
                float dist = copied ? 10f * scale : Mathf.Max(6f, ClassStat("ventriloquist.throw_dist"));
                Vector3 at = ClassHost.ThrowPoint(pos, forward, dist);
                // The four values are radius, duration, stun and double echo; only a copy scales
                // the first two.
                Net.SendClassAction(ClassHost.Act.Echo, at, new float[]
                {
                    radius * (copied ? scale : 1f), duration * (copied ? scale : 1f),
                    ClassStat("ventriloquist.echo_stun"), ClassStat("ventriloquist.double_echo")
                }, 0, true);
                return true;
            }
            case "Mend":
                // Heal amount is act.value times power, kept within 1 to 100; for example value 20
                // at power 1.5 gives 30.
                Net.SendClassAction(ClassHost.Act.Mend, pos,
                    new float[] { radius, Mathf.Clamp(act.value * power, 1f, 100f) }, 0, true);
                return true;
            case "Rummage":
            {
                // A running rummage is marked by _rummageEnd above zero, so a second use is
                // refused and the running timer is left as it is.
                if (_rummageEnd > 0f)
                {
                    Toast("Already rummaging", Color.gray, 3f);
                    return false;
                }
                // The configured time is cut by rummage_speed as a percent, capped at 60; for
                // example 10 s with speed 25 gives 7.5 s, and speed 90 counts as 60 and gives 4 s.
                float seconds = Plugin.Cfg.RummageSeconds.Value
                                * (1f - Mathf.Clamp(ClassStat("scavenger.rummage_speed"), 0f, 60f) / 100f);
                // The start time feeds the progress bar, and the stored position is what
                // TickRummage checks for movement.
                _rummageStart = Time.time;
                // However fast the stats make it, a rummage lasts at least one second.
                _rummageEnd = Time.time + Mathf.Max(1f, seconds);
                _rummagePos = pos;
                // The loot count, act.value times power clamped to 1 to 5, is held until the timer
                // ends and is then sent to the host.
                _rummageCount = Mathf.Clamp(act.value * power, 1f, 5f);
                return true;
            }
            case "Policy":
            {
                // The aim ray reaches at least 2 m, and the valuable is looked up on the hit
                // collider's parents; when nothing is hit the target is null and the policy is
                // still sent.
                ValuableObject target = Aim(Mathf.Max(2f, radius), out RaycastHit hit)
                    ? hit.collider.GetComponentInParent<ValuableObject>() : null;
                // A Mimic copy always gets a single slot; the class itself gets act.value plus its
                // policy_slots stat.
                float slots = copied ? 1f : act.value + ClassStat("insurer.policy_slots");
                SendAimed(ClassHost.Act.Policy, pos, new float[]
                {
                    radius, slots, ClassStat("insurer.policy_dist"), ClassStat("insurer.policy_quiet")
                }, target);
                return true;
            }
            case "Watchpost":
            {
                // Needs something solid: a wall, a floor or a kinematic body.
                if (!Aim(6f, out RaycastHit hit)
                    || hit.collider.attachedRigidbody != null && !hit.collider.attachedRigidbody.isKinematic)
                {
                    Toast("Aim at a wall or floor to place the Watchpost", Color.gray, 3f);
                    return false;
                }
                // Slots follow the same rule as Policy: one for a copy, act.value plus watch_slots
                // otherwise.
                float slots = copied ? 1f : act.value + ClassStat("lookout.watch_slots");
                // The post is set 0.1 m out along the surface normal, so its point sits just in
                // front of the wall or floor.
                Net.SendClassAction(ClassHost.Act.Watchpost, hit.point + hit.normal * 0.1f,
                    new float[] { radius, duration, slots, ClassStat("lookout.flash") }, 0, true);
                return true;
            }
            case "Overclock":
            {
                PhysGrabber grabber = local.physGrabber;
                // The grabber's grabbed flag and grabbed object are read by field name with false
                // and null as defaults, so holding nothing gives a null item.
                PhysGrabObject held = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                    ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
                // Supported fills in why; on success that text goes into the log line below.
                if (held == null || !OverclockWeapons.Supported(held, out string why))
                {
                    Toast("No supported weapon held", Color.gray, 3f);
                    MenuSound(UiSound.Error);
                    return false;
                }
                // Damage is three quarters of the fire-rate bonus, capped at 60; for example value
                // 40 at power 1.5 gives 60% fire rate and 45% damage, and a 100% fire rate gives
                // 60% damage.
                float fireRate = Mathf.Clamp(act.value * power, 0f, 100f);
                float damage = Mathf.Clamp(fireRate * 0.75f, 0f, 60f);
                // The boost is sent under the local player's actor number together with its
                // duration.
                Net.SendGunState(Game.ActorNumber(local), duration, fireRate, damage);
                Plugin.Log.LogInfo($"[overclock] on for {duration:0.#}s: +{fireRate:0}% fire rate, +{damage:0}% gun damage, "
                                   + $"no battery; held {held.name}: {why}{(copied ? " (Mimic copy)" : "")}.");
                return true;
            }
            case "Pacify":
            {
                // The monster must be within radius of the camera and inside LookedAtEnemy's
                // crosshair cone.
                EnemyHealth target = LookedAtEnemy(local, radius);
                if (target == null)
                {
                    Toast("Look at a monster to pacify it", Color.gray, 3f);
                    return false;
                }
                SendAimed(ClassHost.Act.Pacify, pos, new float[]
                {
                    radius, duration, ClassStat("shepherd.flock"), ClassStat("shepherd.drowsy")
                }, target);
                return true;
            }
            case "Hook":
                // A copy scales the hook's reach; the class itself uses radius unchanged.
                return Hook(local, copied ? radius * scale : radius, power, copied);
            case "Dispatch":
                return DispatchAction(local, radius, scale, copied);
            case "Provoke":
                return ProvokeAction(local, radius, duration, power, scale, copied);
            // Unknown action types do nothing and report false.
            default:
                return false;
        }
    }

    /// <summary>Sends an action aimed at one object, exposing it locally for the send.</summary>
    private static void SendAimed(ClassHost.Act act, Vector3 pos, float[] values, Component target)
    {
        // LocalTarget is set only while the send runs, and the finally block clears it even if the
        // send throws, so no later send sees a stale target.
        ClassHost.LocalTarget = target;
        try
        {
            Net.SendClassAction(act, pos, values, ClassHost.ViewId(target), true);
        }
        finally
        {
            ClassHost.LocalTarget = null;
        }
    }

    /// <summary>The living enemy closest to the crosshair (within 12°) in range and not
    /// hidden behind static geometry.</summary>
    private static EnemyHealth LookedAtEnemy(PlayerAvatar local, float range)
    {
        Camera cam = Camera.main;
        if (cam == null) return null;
        Vector3 eye = cam.transform.position;
        EnemyHealth best = null;
        // Starting the best angle at 12 makes 12° the cone limit; each enemy nearer the crosshair
        // narrows it further.
        float bestAngle = 12f;
        foreach (EnemyHealth eh in Game.LivingEnemies())
        {
            // The check aims at a point 1 m above the enemy's origin.
            Vector3 chest = eh.transform.position + Vector3.up;
            Vector3 to = chest - eye;
            // Squared lengths avoid a square root; a range of 10 is compared against 100.
            if (to.sqrMagnitude > range * range) continue;
            float angle = Vector3.Angle(cam.transform.forward, to);
            if (angle > bestAngle) continue;
            // A linecast over every layer but layer 2, ignoring triggers, rejects the enemy only
            // when it stops on something else that has no rigidbody; the enemy's own colliders and
            // loose physics objects do not hide it.
            if (Physics.Linecast(eye, chest, out RaycastHit hit, ~4, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<EnemyHealth>() != eh
                && hit.collider.attachedRigidbody == null) continue;
            bestAngle = angle;
            best = eh;
        }
        return best;
    }

    /// <summary>The heaviest mass the Grappler counts as a small item.</summary>
    private float SmallMass => Plugin.Cfg.GrapplerSmallMass.Value + Mathf.Clamp(ClassStat("grappler.heavy"), 0f, 10f);

    /// <summary>Refreshes the hook aim ten times a second and grants extra grab range
    /// while a small item is near or held.</summary>
    private void TickGrappler(PlayerAvatar local, float range, bool copied)
    {
        // A hook chain counts only airborne hooks, so it starts over once the player is grounded
        // and no pull is running.
        if (_pull == null && _hookChain > 0 && HookGrounded()) _hookChain = 0;
        if (Time.time >= _nextHookAim)
        {
            // Aim is reclassified ten times a second, not every frame.
            _nextHookAim = Time.time + 0.1f;
            _reachTarget = false;
            // ClassifyHook reuses the shared _aimPlan for the reticle; Hook gives it a fresh Pull
            // when it actually fires.
            _hookAim = ClassifyHook(local, range, copied, _aimPlan, out RaycastHit hit, out PhysGrabObject item, out _hookAimWhy);
            // Distance is zero when there is no target at all, so the prompt never shows a stale
            // distance.
            _hookAimDist = _hookAim == HookAim.None ? 0f : hit.distance;
            // An item in aim within 8 m counts as a reach target.
            if (item != null && hit.distance <= 8f) _reachTarget = true;
            if (!_reachTarget)
            {
                PhysGrabber grabber = local.physGrabber;
                PhysGrabObject held = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                    ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
                // Otherwise a held item counts only if its rigidbody's mass is within SmallMass.
                _reachTarget = held != null && held.rb != null && held.rb.mass <= SmallMass;
            }
        }
        // _reachTarget is kept between refreshes, so the bonus, reach clamped to 0 to 200, is
        // added every frame in between; a Mimic copy never gets it.
        if (!copied && _reachTarget)
            _stats.AddDyn(Stat.GrabRange, Mathf.Clamp(ClassStat("grappler.reach"), 0f, 200f));
    }

    /// <summary>
    /// True only when the player has the body_retrieval synergy and the object carries a
    /// PlayerDeathHead component.
    /// </summary>
    private static bool HeadForRetrieval(PlayerAvatar local, PhysGrabObject obj)
        => Synergies.Has(local, "body_retrieval") && obj.GetComponent<PlayerDeathHead>() != null;

    /// <summary>Fires the hook: yanks a small item toward the player, or starts a pull
    /// toward a ledge, floor, wall or ceiling.</summary>
    private bool Hook(PlayerAvatar local, float range, float power, bool copied)
    {
        // Same grounded reset as TickGrappler, done here too so a shot fired between aim refreshes
        // counts its chain correctly.
        if (_pull == null && HookGrounded()) _hookChain = 0;
        // A fresh plan leaves the reticle's _aimPlan untouched by firing.
        Pull plan = new Pull();
        HookAim kind = ClassifyHook(local, range, copied, plan, out RaycastHit hit, out PhysGrabObject item, out string why);
        Camera cam = Camera.main;
        // Without a camera the debug line starts 1.5 m above the player's feet.
        Vector3 eye = cam != null ? cam.transform.position : local.transform.position + Vector3.up * 1.5f;
        if (kind == HookAim.None)
        {
            Toast("Hook: nothing in reach", Color.gray, 3f);
            return false;
        }
        // The hit is valid here because None already returned, and refused shots are logged before
        // the Invalid check.
        HookLog($"fired: hit {hit.collider.name} at {hit.point} ({hit.distance:0.0}m), normal {hit.normal} -> {kind}"
                + (why != "" ? " (" + why + ")" : ""));
        if (kind == HookAim.Invalid)
        {
            // The refused path is still drawn, with false marking it as invalid.
            HookDebugDraw.Show(eye, hit.point, plan.Points, local.transform.position, false);
            Toast("Can't hook: " + why, new Color(1f, 0.45f, 0.4f), 3f);
            return false;
        }
        if (kind == HookAim.Item && item != null)
        {
            // Values sent are range, the power bonus as a percent (power 1.3 gives 30), the guard
            // time (config plus yank_guard capped at 4) and the small-mass limit.
            SendAimed(ClassHost.Act.Yank, local.transform.position, new float[]
            {
                range, (power - 1f) * 100f,
                Plugin.Cfg.GrapplerYankGuard.Value + Mathf.Clamp(ClassStat("grappler.yank_guard"), 0f, 4f),
                SmallMass
            }, item);
            return true;
        }
        HookDebugDraw.Show(eye, hit.point, plan.Points, local.transform.position, true);
        // A running pull is ended first, then the chain count rises; only landing resets it.
        if (_pull != null) EndPull("", false);
        _hookChain++;
        StartPull(local, plan, power, copied);
        // The anchor flashes in the class color, with a fixed fallback when no class is current.
        ClassFx.Show(plan.Anchor, 0.4f, 0.6f, ParseColor(Current?.color ?? "#CCAD52"), 0f, false);
        return true;
    }

    // ---- Background --------------------------------------------------

    /// <summary>Finishes a rummage once its time is up; moving, dying or leaving the
    /// level cancels it and refunds the charge.</summary>
    private void TickRummage(PlayerAvatar local)
    {
        // No rummage is running.
        if (_rummageEnd <= 0f) return;
        // Moving more than 0.7 m, checked as a squared distance of 0.49, counts as moving.
        bool moved = (local.transform.position - _rummagePos).sqrMagnitude > 0.7f * 0.7f;
        if (!Game.IsAlive(local) || !Game.InLevel() || moved)
        {
            _rummageEnd = 0f;
            // Cancelling hands the spent charge back; finishing does not.
            RefundCharge();
            Toast(moved ? "Rummage cancelled - stand still" : "Rummage cancelled", Color.gray, 3f);
            return;
        }
        if (Time.time < _rummageEnd) return;
        // The timer is cleared before sending, so each rummage is sent only once.
        _rummageEnd = 0f;
        Net.SendClassAction(ClassHost.Act.Rummage, local.transform.position, new float[] { _rummageCount }, 0, true);
    }

    /// <summary>While talking or humming the voice is shown as thrown; humming sends
    /// a throw point ahead of the player at most once a second.</summary>
    private void TickVentriloquist(PlayerAvatar local)
    {
        float dist = ClassStat("ventriloquist.throw_dist");
        object voice = VoiceInstance.Value();
        // The talking flag is read by field name from the voice object and counts as false when
        // there is no voice.
        bool talking = voice != null && Game.Get<bool>(voice, "isTalking", false);
        // && binds tighter than ||, so the chat check applies only to the keyboard key; an open
        // class menu blocks both the key and the pad chord.
        bool humming = !_menuOpen
                       && (_held.Contains(Plugin.Cfg.HumKey.Value) && !ChatOpen.Value()
                           || Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadHumButton.Value));
        // This flag drives only the HUD line; talking shows it but sends no throw.
        _voiceThrown = dist > 0f && (talking || humming) && Game.IsAlive(local);
        // Only humming sends throw points, and only when alive, in a level and with a throw
        // distance above zero.
        if (!humming || dist <= 0f || !Game.InLevel() || !Game.IsAlive(local) || Time.time < _nextThrow) return;
        // Throws are limited to one per second.
        _nextThrow = Time.time + 1f;
        Camera cam = Camera.main;
        Vector3 at = ClassHost.ThrowPoint(local.transform.position,
            cam != null ? cam.transform.forward : local.transform.forward, dist);
        Net.SendClassAction(ClassHost.Act.Throw, at, Array.Empty<float>(), 0, false);
    }

    /// <summary>Per-frame work for the local player's third-wave class.</summary>
    private void TickThirdWave(PlayerAvatar local, string id)
    {
        switch (id)
        {
            case "ventriloquist": TickVentriloquist(local); break;
            case "scavenger": TickRummage(local); break;
            case "grappler":
                TickPull(local);
                // Grappler reach is the active radius raised by the area stats as a percent; for
                // example radius 18 with 20 plus 10 gives 23.4 m, and 18 m is used when no class
                // is current.
                TickGrappler(local, Current == null ? 18f
                    : Current.active.radius * (1f + (_stats[Stat.ActiveArea] + _stats.Custom(Current.active.mods.area)) / 100f),
                    false);
                break;
        }
        if (id is "courier" or "instigator") TickCourierInstigator(local, id);

        // Switching class drops a rummage in progress; a pull ends unless a Mimic carries it on.
        if (id != "scavenger" && _rummageEnd > 0f) _rummageEnd = 0f;
        if (_pull != null && id != "grappler" && id != "mimic") EndPull("class changed");
        // A Mimic keeps ticking a pull it started as a copy until the pull ends.
        if (_pull != null && id == "mimic") TickPull(local);
    }

    /// <summary>Permanent stats each of these classes grants its own player.</summary>
    private void ApplyThirdWaveExtras(string id)
    {
        // The negative values lower stamina drain while carrying and damage taken.
        switch (id)
        {
            case "ventriloquist": _stats.AddPerm(Stat.NoiseReduction, ClassStat("ventriloquist.quiet")); break;
            case "restorer": _stats.AddPerm(Stat.HoldingStaminaDrain, -ClassStat("restorer.easy_carry")); break;
            case "lookout": _stats.AddPerm(Stat.DamageTaken, -ClassStat("lookout.cover")); break;
            case "shepherd": _stats.AddPerm(Stat.WeaponDamage, ClassStat("shepherd.defend")); break;
            case "grappler": _stats.AddPerm(Stat.MaxHealth, ClassStat("grappler.sturdy")); break;
        }
    }

    /// <summary>Level end / menu: pings, pending effects and the screen are specific
    /// to the level that made them.</summary>
    private void ThirdWaveReset()
    {
        // The pull is ended before the hook effects are cleared, so its own cleanup runs first.
        if (_pull != null) EndPull("left the level / menu");
        HookFx.Clear();
        _rummageEnd = 0f;
        _pings.Clear();
        _threats.Clear();
        _voiceThrown = false;
        _hookAim = HookAim.None;
        _hookChain = 0;
        _reachTarget = false;
        ThirdWaveFx.Clear();
        NewClassesReset();
    }

    /// <summary>Host-relayed Watchpost sighting: remembered as a ping for a few seconds
    /// and announced with its distance and direction.</summary>
    public void OnWatchPing(Vector3 pos, string name)
    {
        PlayerAvatar local = Game.LocalPlayer();
        // Pings are ignored with no local player, outside a level or under Blackout.
        if (local == null || !Game.InLevel() || Difficulty.Blackout) return;
        // At most eight pings are kept; the oldest is dropped first.
        if (_pings.Count >= 8) _pings.RemoveAt(0);
        // Each ping lasts three seconds; DrawThirdWaveHud removes expired ones.
        _pings.Add(new Ping { Pos = pos, Name = name, Until = Time.time + 3f });
        float dist = Vector3.Distance(local.transform.position, pos);
        Notify(PopupKind.Other, $"Watchpost: {name} {dist:0}m {Direction(pos)}",
            new Color(0.78f, 1f, 0.25f), "watch:" + name);
    }

    /// <summary>One FX code from the host, played here.</summary>
    private void ShowThirdWaveFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
    {
        switch (fx)
        {
            // An echo shows a ring for its duration and, if enabled in the config, plays the
            // garbled sound there.
            case ClassHost.Fx.Echo:
                ClassFx.Show(pos, 1.2f, seconds, new Color(0.62f, 0.4f, 1f, 0.9f), 1.6f);
                if (Plugin.Cfg.EchoSound.Value) ThirdWaveFx.PlayGarble(pos, seconds);
                break;
            // A sensor shows a small marker for its duration and a one-off 1.2 s ring at its
            // radius.
            case ClassHost.Fx.Sensor:
                ClassFx.Show(pos, 0.35f, seconds, new Color(0.78f, 1f, 0.25f, 0.9f), 0.8f);
                ClassFx.Show(pos, radius, 1.2f, new Color(0.78f, 1f, 0.25f, 0.5f));
                break;
            case ClassHost.Fx.Policy:
                ClassFx.Show(pos, radius, seconds, new Color(0.4f, 1f, 0.73f, 0.85f), 1.2f);
                break;
            // Codes not handled here go on to ShowNewClassFx.
            default: ShowNewClassFx(fx, pos, radius, seconds); break;
        }
    }

    /// <summary>
    /// Rebuilds the list of labeled enemies four times a second from the Lookouts in range, for
    /// DrawThirdWaveHud to draw.
    /// </summary>
    private void TickThreats(PlayerAvatar local)
    {
        if (Time.time < _nextThreat) return;
        _nextThreat = Time.time + 0.25f;
        // The list is cleared before the config checks, so turning labels off empties it at the
        // next refresh.
        _threats.Clear();
        if (!Plugin.Cfg.ThreatLabels.Value || !Plugin.Cfg.HudThreatLabels.Value || !Game.InLevel() || Difficulty.Blackout) return;

        // The longest spot range among living Lookouts whose radius covers us.
        float spot = 0f;
        foreach (PlayerAvatar p in Game.Players())
        {
            // Only living Lookouts count, and one counts for itself at any distance; others must
            // be within their spot_radius, capped at 40 and raised by pathfinder.
            if (p == null || ClassStats.ClassOf(p) != "lookout" || !Game.IsAlive(p)) continue;
            float radius = Mathf.Clamp(ClassStats.Get(p, "lookout.spot_radius"), 0f, 40f);
            if (Synergies.Has(p, "pathfinder")) radius += Synergies.V2("pathfinder");
            if (p != local && (p.transform.position - local.transform.position).sqrMagnitude > radius * radius) continue;
            // The best spot_range, capped at 60, sets how far enemies are labeled.
            spot = Mathf.Max(spot, Mathf.Clamp(ClassStats.Get(p, "lookout.spot_range"), 0f, 60f));
        }
        // A Scout with the pathfinder synergy sees further.
        if (spot > 0f && CurrentId == "scout" && Synergies.Has(local, "pathfinder")) spot += Synergies.V("pathfinder");
        // Without a Lookout in range nothing is labeled, even for a Scout with the synergy.
        if (spot <= 0f) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 origin = cam.transform.position;
        foreach (EnemyHealth eh in Game.LivingEnemies())
        {
            // Labels are tested from a point 1.6 m above the enemy's origin.
            Vector3 at = eh.transform.position + Vector3.up * 1.6f;
            if ((at - origin).sqrMagnitude > spot * spot) continue;
            // Static geometry in between hides the label.
            if (Physics.Linecast(origin, at, out RaycastHit hit, ~4, QueryTriggerInteraction.Ignore)
                && hit.collider.attachedRigidbody == null
                && hit.collider.GetComponentInParent<EnemyHealth>() != eh) continue;
            // Elites count one tier higher; for example a tier 2 elite is treated as tier 3.
            int tier = Game.EnemyTier(eh) + (Elites.TryGet(eh, out _) ? 1 : 0);
            // With no tier definition the label reads "Tier 3" in white.
            ThreatTierDef def = Plugin.Rpg.Threat(tier);
            _threats.Add(new Threat
            {
                Eh = eh, Text = ClassHost.EnemyName(eh) + "  ·  " + (def?.name ?? "Tier " + tier),
                Col = ParseColor(def?.color ?? "#FFFFFF")
            });
            // No more than twelve labels are kept per refresh.
            if (_threats.Count >= 12) break;
        }
    }

    // ---- HUD ---------------------------------------------------------

    /// <summary>World-space pings, threat labels, class marks and the hook reticle.</summary>
    private void DrawThirdWaveHud(float vw, float vh)
    {
        Camera cam = Camera.main;
        PlayerAvatar local = Game.LocalPlayer();
        if (cam == null || local == null || !Game.InLevel()) return;

        float now = Time.time;
        // Expired pings are removed from the back, so the indexes still to visit stay valid.
        for (int i = _pings.Count - 1; i >= 0; i--) if (now >= _pings[i].Until) _pings.RemoveAt(i);
        // The aim reticle shows only for a living Grappler whose hook is off cooldown and whose
        // menu is closed.
        bool aim = CurrentId == "grappler" && CooldownRemaining <= 0f && !_menuOpen && Game.IsAlive(local);
        bool clinging = _pull != null && _pull.Phase == PullPhase.Cling && !_menuOpen;
        PruneNewClassMarks(now);
        // Nothing is drawn and no textures are set up when there is nothing to show.
        if (_pings.Count == 0 && _threats.Count == 0 && !aim && !clinging && !HasNewClassMarks) return;
        EnsureScanTextures();
        CollectKeepClear(vw, vh);
        float scale = Mathf.Max(0.01f, _lastUiScale);
        float icon = 16f * _fontMul, lh = 22f * _fontMul;
        GUIStyle st = ScanStyle();
        Color prev = GUI.color;

        Vector3 me = local.transform.position;
        Color pingColor = new(0.78f, 1f, 0.25f);
        foreach (Ping p in _pings)
        {
            // Pings that WorldLabel cannot place on screen are skipped.
            if (!WorldLabel(p.Pos + Vector3.up * 1.5f, out Vector2 at)) continue;
            Scanline(at, $"{p.Name}  {Vector3.Distance(me, p.Pos):0}m", pingColor, _texTri);
        }

        // Threat labels sit higher when the enemy health display is shown.
        foreach (Threat th in _threats)
        {
            if (th.Eh == null) continue;
            // Labels sit at 2.9 m instead of 2.2 m when the enemy health display is shown.
            if (!WorldLabel(th.Eh.transform.position + Vector3.up * (Compat.ShowEnemyHealth ? 2.9f : 2.2f), out Vector2 at)) continue;
            Scanline(at, th.Text, th.Col, null);
        }

        // The lambda turns WorldLabel into the (visible, position) pair DrawFightLinks expects.
        if (HasNewClassMarks) DrawFightLinks(p => (WorldLabel(p, out Vector2 at), at));
        if (HasNewClassMarks) DrawNewClassMarks(me, ScanLabel);

        // The hook reticle and its prompt.
        if (aim || clinging) DrawHookReticle(vw, vh, st, lh, aim, clinging);
        // The GUI color is restored for HUD code that draws after this.
        GUI.color = prev;
    }

    /// <summary>Draws the cling timer ring, the aim glyph for the current hook target
    /// and the prompt below the crosshair.</summary>
    private void DrawHookReticle(float vw, float vh, GUIStyle st, float lh, bool aim, bool clinging)
    {
        HookReticles.Ensure();
        Color main = ParseColor(Current?.color ?? "#CCAD52");
        Color bad = new(1f, 0.38f, 0.33f);
        float size = 22f * _fontMul;
        Vector2 center = new(vw / 2f, vh / 2f);
        string text = "";
        Color textCol = main;

        if (clinging && _pull != null)
        {
            Pull pull = _pull;
            // Lit dots are the share of cling time left times 12, rounded up; for example 1.5 s
            // left of 3 s lights 6, and any time left keeps at least one lit.
            int lit = Mathf.CeilToInt(Mathf.Clamp01((pull.ClingUntil - Time.time) / Mathf.Max(0.1f, pull.ClingSeconds)) * 12f);
            float ring = size * 1.1f, dot = 5f * _fontMul;
            for (int i = 0; i < 12 && HookReticles.Dot != null; i++)
            {
                // Dots start at the top, since angle -π/2 points up in GUI space where y grows
                // downward, and run clockwise.
                float angle = i / 12f * Mathf.PI * 2f - Mathf.PI / 2f;
                Vector2 p = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring;
                GUI.color = i < lit ? main : new Color(main.r, main.g, main.b, 0.25f);
                GUI.DrawTexture(new Rect(p.x - dot / 2f, p.y - dot / 2f, dot, dot), HookReticles.Dot);
            }
            // The prompt names the way out: climb when a mantle is possible, drop only under a
            // ceiling, push off otherwise.
            text = pull.CanMantle ? "Jump: climb up  ·  Crouch: drop"
                : pull.Kind == HookAim.Ceiling ? "Jump / Crouch: drop"
                : "Jump: push off  ·  Crouch: drop";
        }

        if (aim && _hookAim != HookAim.None)
        {
            switch (_hookAim)
            {
                case HookAim.Item: DrawReticleGlyph(center, HookReticles.Ring, main, size * 0.8f); break;
                case HookAim.Ledge: DrawReticleGlyph(center, HookReticles.Up, main, size); break;
                case HookAim.Floor: DrawReticleGlyph(center, HookReticles.Bar, main, size); break;
                case HookAim.Wall: DrawReticleGlyph(center, HookReticles.Bracket, main, size); break;
                case HookAim.Ceiling: DrawReticleGlyph(center, HookReticles.Down, main, size); break;
                // Invalid targets show a cross and turn the prompt red.
                default:
                    DrawReticleGlyph(center, HookReticles.Cross, bad, size * 0.8f);
                    textCol = bad;
                    break;
            }

            // The prompt is only rebuilt when one of its parts changes.
            int dist = Mathf.RoundToInt(_hookAimDist);
            // The cling text is part of the cache key, because the joined prompt changes with it.
            if (_hookAim != _hookTextAim || dist != _hookTextDist || _hookAimWhy != _hookTextWhy || text != _hookTextCling)
            {
                _hookTextAim = _hookAim;
                _hookTextDist = dist;
                _hookTextWhy = _hookAimWhy;
                _hookTextCling = text;
                string word = _hookAim switch
                {
                    HookAim.Item => $"Hook: yank  {dist}m",
                    HookAim.Ledge => $"Hook: climb  {dist}m",
                    HookAim.Floor => $"Hook: land  {dist}m",
                    HookAim.Wall => $"Hook: cling  {dist}m",
                    HookAim.Ceiling => $"Hook: hang  {dist}m",
                    _ => "Can't hook: " + (_hookAimWhy == "" ? "no target" : _hookAimWhy)
                };
                // A cling prompt and an aim prompt are shown together, joined by a dot.
                _hookText = text != "" ? text + "  ·  " + word : word;
            }
            text = _hookText;
        }

        if (text == "") return;
        _measure.text = text;
        // Twelve pixels of padding are added to the measured width.
        float width = st.CalcSize(_measure).x + 12f;
        // The prompt sits below the crosshair and is moved by AvoidHud so it does not cover other
        // HUD parts.
        Rect rect = AvoidHud(new Rect(vw / 2f - width / 2f, vh / 2f + 28f * _fontMul, width, lh), vw, vh);
        GUI.color = Color.white;
        ShadowLabel(rect, text, st, textCol, 2f);
    }

    /// <summary>HUD status lines: rummage progress, the thrown voice, the courier and
    /// instigator lines and an active overclock.</summary>
    private void ThirdWaveHudLines(List<(string, Color)> lines, Color col)
    {
        switch (CurrentId)
        {
            case "scavenger":
                if (_rummageEnd > 0f)
                {
                    // The bar has ten cells; for example 2.4 s left of 8 s is 70% done and shows
                    // seven bars and three dots.
                    float total = Mathf.Max(0.1f, _rummageEnd - _rummageStart);
                    float left = Mathf.Max(0f, _rummageEnd - Time.time);
                    int filled = Mathf.RoundToInt((1f - left / total) * 10f);
                    lines.Add(("Rummaging  [" + new string('|', filled) + new string('.', 10 - filled)
                               + "]  stay still", col));
                }
                break;
            case "ventriloquist":
                if (_voiceThrown) lines.Add(($"Voice thrown {ClassStat("ventriloquist.throw_dist"):0}m ahead", col));
                break;
        }
        CourierInstigatorHudLines(lines, col);
        PlayerAvatar local = Game.LocalPlayer();
        // The line shows the boost percent and counts down to the first item of the player's
        // Overclocks entry.
        if (local != null && ClassHost.Overclocked(local, out float pct, out _) && ClassHost.Overclocks.TryGetValue(Game.ActorNumber(local), out var oc))
            lines.Add((string.Format("Overclock  +{0:0}% fire rate  {1:0}s", pct, oc.Item1 - Time.time), col));
    }
}
