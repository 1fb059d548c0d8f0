/*
 * The small host helpers that the other ClassHost parts and the runtime call: the aimed target of
 * a request, enemy names, explosion and gun checks, Overclock state, the Gunsmith's cart charger,
 * the research E and C acts, the Insurer's haul credit, the doorway passage log, and the
 * scene-change cleanup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG
{
    internal sealed partial class ClassHost
    {
        private readonly List<ItemBattery> _cartBats = new List<ItemBattery>();

        // The object a request aims at: the host's own sends pass it directly (LocalTarget), a
        // client's send names it by its view id.
        private Component Target(PlayerAvatar from, int viewId)
        {
            if (LocalTarget != null && from == Game.LocalPlayer()) return LocalTarget;
            if (viewId == 0) return null;
            return PhotonView.Find(viewId);
        }

        // Where a thrown voice or echo lands: along the aim up to dist, short of any wall, then
        // down onto the floor.
        public static Vector3 ThrowPoint(Vector3 from, Vector3 forward, float dist)
        {
            Vector3 eye = from + Vector3.up * 1.5f;
            Vector3 dir = forward.sqrMagnitude > 1e-4f ? forward.normalized : Vector3.forward;
            Vector3 at = Physics.Raycast(eye, dir, out RaycastHit hit, dist, ~4, QueryTriggerInteraction.Ignore)
                ? hit.point - dir * 0.3f : eye + dir * dist;
            if (Physics.Raycast(at + Vector3.up * 0.2f, Vector3.down, out RaycastHit floor, 8f, ~4, QueryTriggerInteraction.Ignore)) at = floor.point;
            if (NavMesh.SamplePosition(at, out var nav, 2f, NavMesh.AllAreas)) at = nav.position;
            return at;
        }

        // The game's display name of a monster, without the "(Clone)" suffix of its object.
        public static string EnemyName(EnemyHealth eh)
        {
            if (eh == null) return "a monster";
            var parent = eh.GetComponentInParent<EnemyParent>();
            string name = parent != null ? Game.Get<string>(parent, "enemyName", "") : "";
            if (string.IsNullOrEmpty(name)) name = eh.transform.root.name.Replace("(Clone)", "").Trim();
            return name;
        }

        // True when the hurt collider belongs to an explosion (the game's explosion script sits on it
        // or on a parent).
        public static bool IsExplosion(Component col)
        {
            if (col == null) return false;
            if (!_explosionLooked)
            {
                _explosionLooked = true;
                _explosionType = AccessTools.TypeByName("ParticleScriptExplosion");
            }
            return _explosionType != null && (col.GetComponent(_explosionType) != null || col.GetComponentInParent(_explosionType) != null);
        }

        // Overclock: fire-rate and damage bonus (percent) while the player's boost lasts.
        public static bool Overclocked(PlayerAvatar p, out float firePct, out float damagePct)
        {
            firePct = damagePct = 0f;
            if (p == null || !Overclocks.TryGetValue(Game.ActorNumber(p), out var oc) || Time.time >= oc.Item1) return false;
            firePct = oc.Item2;
            damagePct = oc.Item3;
            return true;
        }

        // Overclock's damage bonus, for hits made with the gun the attacker holds.
        public static float GunDamageMult(PlayerAvatar attacker, Component col)
        {
            if (attacker == null || col == null || !Overclocked(attacker, out _, out float dmg) || dmg <= 0f) return 1f;
            PhysGrabObject held = HeldBy(attacker);
            if (held == null || !OverclockWeapons.Supported(held, out _)) return 1f;
            PhysGrabObject onCol = col.GetComponentInParent<PhysGrabObject>();
            return onCol == null || onCol == held ? 1f + Mathf.Clamp(dmg, 0f, 60f) / 100f : 1f;
        }

        // ---- the Gunsmith's cart charger ----
        public static float ChargerReach(PlayerAvatar p) => 2.5f + Mathf.Clamp(ClassStats.Get(p, "gunsmith.range"), 0f, 50f) * 0.05f;
        // Battery percent one use moves from the cart into the gun.
        public static float ChargerRate(PlayerAvatar p, float stat) => Mathf.Clamp(stat, 0f, 100f);
        // A stronger charger needs a shorter hold: 2 s at rate 0 down to 0.5 s at rate 75 and up.
        public static float ChargerHoldSeconds(float rate) => Mathf.Clamp(2f - rate / 50f, 0.5f, 2f);

        private void HostCartRecharge(PlayerAvatar from)
        {
            int actor = Game.ActorNumber(from);
            float now = Time.time;
            if (!Game.InLevel() || !Game.IsAlive(from) || ClassStats.ClassOf(from) != "gunsmith") return;
            if (_rechargeAt.TryGetValue(actor, out float last) && now - last < 0.7f) return;
            _rechargeAt[actor] = now;
            PhysGrabObject held = HeldBy(from);
            ItemBattery gun = held != null && OverclockWeapons.Supported(held, out _)
                ? held.GetComponent<ItemBattery>() ?? held.GetComponentInChildren<ItemBattery>() : null;
            if (gun == null) { Net.SendNotice(from, Notice.Text, 0f, "Charger: hold a supported gun"); return; }
            RefreshScene();
            float reach = ChargerReach(from) + 1f;
            _rechargeFrom.Clear();
            foreach (PhysGrabCart cart in _carts)
            {
                if (cart == null || (cart.transform.position - from.transform.position).sqrMagnitude > reach * reach) continue;
                BatteryRule.CartBatteries(cart, _cartBats);
                foreach (ItemBattery b in _cartBats) if (!_rechargeFrom.Contains(b)) _rechargeFrom.Add(b);
            }
            if (_rechargeFrom.Count == 0) { Net.SendNotice(from, Notice.Text, 0f, "Charger: no cart battery in reach"); return; }
            float moved = BatteryRule.MoveInto(gun, _rechargeFrom, Mathf.Max(5f, ChargerRate(from, ClassStats.Get(from, "gunsmith.charge_rate"))));
            Net.SendNotice(from, Notice.Text, 0f, moved >= 0.5f ? $"Charger: +{moved:0}% battery from the cart" : "Charger: nothing to take");
        }

        // ---- research acts E (consumables, tether) and C ----
        private void HandleResearchE(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            if (!Research.On || !Game.InLevel() || !Game.IsAlive(from)) return;
            int actor = Game.ActorNumber(from);
            switch (act)
            {
                case Act.ResE1:
                {
                    // Tether: an item the player let go floats for a second.
                    if (_resETetherAt.TryGetValue(actor, out float at) && Time.time - at < 0.5f) return;
                    if (ClassStats.Get(from, "gear.tether") <= 0f) return;
                    var obj = Target(from, viewId)?.GetComponentInParent<PhysGrabObject>();
                    if (obj == null || (obj.transform.position - pos).sqrMagnitude > 25f) return;
                    _resETetherAt[actor] = Time.time;
                    _floats.Add(new Floater { Obj = obj, End = Time.time + 1f });
                    return;
                }
                case Act.ResE2:
                    if (a.Length > 0) HostConsumableE(from, actor, Mathf.RoundToInt(a[0]), pos);
                    return;
            }
        }

        // No C research sends an act yet; any that arrives is logged and dropped.
        private void HandleResearchC(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            DiagLog("host: research act " + act + " has no host effect");
        }

        // ---- the Insurer's haul credit ----
        // After the game recounts the haul, insured losses count toward it.
        public void AddHaulCredit(object roundDirector)
        {
            if (!Host || roundDirector == null || _haulCredit <= 0f) return;
            if (_currentHaul == null) _currentHaul = AccessTools.Field(roundDirector.GetType(), "currentHaul");
            AddNumber(_currentHaul, roundDirector, _haulCredit);
        }

        // Once the extraction has banked its haul, the credit goes into the run's total.
        public void BankHaulCredit()
        {
            if (!Host || _haulCredit <= 0f) return;
            RoundDirector rd = RoundDirector.instance;
            if (rd == null) return;
            if (_totalHaul == null) _totalHaul = AccessTools.Field(rd.GetType(), "totalHaul");
            AddNumber(_totalHaul, rd, _haulCredit);
            Plugin.Log.LogInfo($"[insurer] ${_haulCredit:N0} of insured losses banked with the haul.");
            _haulCredit = 0f;
        }

        // Adds to a numeric field (int or float) of the game's object.
        private static void AddNumber(FieldInfo f, object obj, float add)
        {
            if (f == null || obj == null || add == 0f) return;
            object cur = f.GetValue(obj);
            if (cur is int i) f.SetValue(obj, i + Mathf.RoundToInt(add));
            else if (cur is float fl) f.SetValue(obj, fl + add);
        }

        // ---- doorway passages (cart debug report) ----
        private void EndPassage(Pilot pl, string outcome, string why)
        {
            if (!_passing.TryGetValue(pl, out var ps)) return;
            _passing.Remove(pl);
            _wideTicks.Remove(pl);
            ps.Outcome = outcome;
            ps.Why = why;
            Done.Add(ps);
            if (Done.Count > 50) Done.RemoveAt(0);
            if (!Plugin.Cfg.CartDoorwayReport.Value) return;
            string gap = ps.MinGap < float.MaxValue ? $"{ps.MinGap:0.00}m" : "-";
            Plugin.Log.LogInfo($"[cart doorway] passage {outcome}{(why != "" ? " (" + why + ")" : "")}: opening {gap}, cart {ps.CartW:0.00}m (empty {ps.EmptyW:0.00}m), "
                + $"{ps.Seconds:0.0}s, in at {ps.SpeedIn:0.0} m/s, stops {ps.Stops}, waits {ps.Waits}, grazes {ps.Contacts}, back-ups {ps.Backups}"
                + (ps.Reasons.Count > 0 ? " [" + string.Join(", ", ps.Reasons) + "]" : "")
                + $" | {ps.Mode}, {(ps.Loaded ? $"loaded ({ps.LoadMass:0})" : "empty")}, {ps.Level}");
        }

        // A plan refused for a fit reason; the same reason is logged once per 5 s.
        private void ProbePlanRefused(Pilot pl, string why, float gap)
        {
            float now = Time.time;
            bool again = why == pl.RefusedWhy && now - pl.RefusedAt < 5f;
            pl.RefusedAt = now;
            pl.RefusedWhy = why;
            if (again || !ProbeOn) return;
            Plugin.Log.LogInfo($"[cart doorway] route refused: {why}" + (gap > 0f && gap < float.MaxValue ? $" (opening {gap:0.00}m vs cart {2f * pl.HalfWidth:0.00}m)" : "")
                + $" | {(pl.State == CartSt.Overdrive ? "overdrive" : "follow")}, {LevelName()}");
        }

        private void ProbeForget(Pilot pl)
        {
            _passing.Remove(pl);
            _wideTicks.Remove(pl);
        }

        // ---- lifecycle and diagnostics ----
        public void OnSceneChanged()
        {
            ResetPilots();
            _passing.Clear(); _wideTicks.Clear(); _seenCarts.Clear(); _movers.Clear();
            _fields.Clear(); _beacons.Clear(); _charges.Clear(); _floats.Clear(); _thrown.Clear(); _zones.Clear();
            _held.Clear(); _lastCart.Clear(); _fights.Clear(); _dispatches.Clear(); _perkThrows.Clear();
            ThirdWaveClear();
            _carts = Array.Empty<PhysGrabCart>(); _batteries = Array.Empty<ItemBattery>(); _extractions = Array.Empty<Transform>();
            _hinges = Array.Empty<PhysGrabHinge>();
            ChargeRates.Clear();
            _nextScene = _nextHingeScan = 0f;
            _haulCredit = 0f;
        }

        public string StateCounts() =>
            $"pilots {_pilots.Count}, fields {_fields.Count}, beacons {_beacons.Count}, charges {_charges.Count}, floats {_floats.Count}, "
            + $"thrown {_thrown.Count}, bets {_bets.Count}, dispatches {_dispatches.Count}, fights {_fights.Count}, echoes {_echoes.Count}, "
            + $"sensors {_sensors.Count}, policies {_policies.Count}, pacified {_pacified.Count}, books {_books.Count}, held {_held.Count}";
    }

    // Stat ids of the research consumables (shop items).
    internal static class Special
    {
        public const string IdSmoke = "shop.smoke", IdPing = "shop.decoy", IdFlash = "shop.flash";
    }
}
