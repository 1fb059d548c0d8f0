/*
 * Builds the timed, per-frame stat bonuses. Momentum stacks grow from sustained sprinting, frenzy
 * stacks expire, and rally and shadowstep give speed bursts. Last Stand holds a delayed heal, and
 * the scan keeps the best nearby guard and link auras. Every tick clears the dynamic stat layer
 * and rebuilds it, so a buff ends as soon as its condition does.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        /// <summary>
        /// Returns every timed buff to zero and empties the dynamic stat layer.
        /// </summary>
        void ResetSignature()
        {
            _momentum = 0; _frenzy = 0; _frenzyEnd = 0f; _shadowstepEnd = 0f;
            _scar = 0f; _rallyEnd = 0f; _saveHeal = 0; _saveHealAt = 0f;
            _stats.ClearDyn();
        }

        void TickSignature(PlayerAvatar local)
        {
            float now = Time.time;

            // --- Momentum: sprint in steps, carry it ---
            float power = _stats[Stat.MomentumPower];
            // Momentum runs only while both power and cap are positive; otherwise stacks are
            // dropped.
            int cap = MomentumCap();
            if (power > 0 && cap > 0)
            {
                var pm = PlayerController.instance;
                bool sprinting = pm != null && Game.Get(pm, "sprinting", false);
                if (sprinting)
                {
                    // A new sprint waits a full second before its first stack, then earns one per
                    // second up to the cap.
                    if (!_wasSprinting) _momentumNext = now + 1f;   // starting a sprint isn't instant
                    _lastSprint = now;
                    if (_momentum < cap && now >= _momentumNext)
                    {
                        _momentum++;
                        _momentumNext = now + 1f;
                    }
                }
                else if (_momentum > 0 && now - _lastSprint > 1f + _stats[Stat.MomentumGrace])   // a short break won't drop it
                    _momentum = 0;
                _wasSprinting = sprinting;
                // Keeps the count within the cap if the cap drops mid-run.
                if (_momentum > cap) _momentum = cap;
            }
            else _momentum = 0;

            // --- Expire timed buffs ---
            if (_frenzy > 0 && now >= _frenzyEnd) _frenzy = 0;

            // --- Compose into dynamic stats ---
            _stats.ClearDyn();
            // For example, 3 stacks at power 2 add 6 sprint speed.
            if (_momentum > 0) _stats.AddDyn(Stat.SprintSpeed, _momentum * power);
            if (_frenzy > 0)
            {
                // Frenzy uses the permanent FrenzyPower only, so its own dynamic bonus never feeds
                // back into it.
                float f = _frenzy * _stats.Perm(Stat.FrenzyPower);
                _stats.AddDyn(Stat.ThrowStrength, f);
                _stats.AddDyn(Stat.WeaponDamage, f);
                _stats.AddDyn(Stat.MoveSpeed, _frenzy * 2f);
                _stats.AddDyn(Stat.SprintSpeed, _frenzy * 2f);
            }
            if (now < _rallyEnd)   // a burst of speed after a save
            {
                float boost = _stats.Custom("survivor.save_speed");
                _stats.AddDyn(Stat.MoveSpeed, boost);
                _stats.AddDyn(Stat.SprintSpeed, boost);
            }
            // The queued heal runs once, at its due time, and is then cleared.
            if (_saveHeal > 0 && now >= _saveHealAt && local.playerHealth != null)   // Last Stand
            {
                Game.HealSelf(local.playerHealth, _saveHeal, false);
                NoteHeal(_saveHeal, HealKind.Instant, "Last Stand");
                _saveHeal = 0;
            }
            if (now < _shadowstepEnd)
            {
                float burst = _stats[Stat.ShadowstepSpeed];
                _stats.AddDyn(Stat.MoveSpeed, burst);
                _stats.AddDyn(Stat.SprintSpeed, burst);
            }

            // Resend combat stats when the temporary weapon buff changes.
            float dynW = _stats.Dyn(Stat.WeaponDamage);
            if (Mathf.Abs(dynW - _lastDynWeapon) > 0.01f)
            {
                _lastDynWeapon = dynW;
                _nextCombatSend = 0f;   // let the next tick re-apply
            }

            // Aura scan. Guard does NOT stack - you get the best one. Link neither.
            if (now >= _nextAuraLook)
            {
                // The scan runs every 0.5 s; between scans the last values stay.
                _nextAuraLook = now + 0.5f;
                _guardedBy = 0f; _linkRegen = 0f;
                foreach (var (au, d) in NearbyAuras(local))
                {
                    if (au.Guard > 0 && d <= au.GuardRadius) _guardedBy = Mathf.Max(_guardedBy, au.Guard);
                    if (au.Link > 0 && d <= au.LinkRadius) _linkRegen = Mathf.Max(_linkRegen, au.Link);
                }

                // Guard is capped at ShieldWallCap and link regen at 10.
                _guardedBy = Mathf.Min(_guardedBy, ShieldWallCap);   // the best one, never stacked
                _linkRegen = Mathf.Min(_linkRegen, 10f);
            }
        }

    }
}
