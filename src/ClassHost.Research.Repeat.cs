/*
 * Runs the host side of researched gadgets and passive research effects: one-shot consumables,
 * cart pulling and recall, extraction speed-up, vault cracking, cart hitching and item chutes.
 * Player actions arrive through handlers that check the player's class, stat or per-level use and
 * then act on enemies, carts or valuables. The tick methods rate-limit themselves with "next time"
 * fields and rescan extraction points every 3 s. Per-level bookkeeping is stored with the level
 * index, or cleared when RunInfo.LevelIndex changes, so once-per-level limits reset on a new
 * level. Results reach players as notices and effects sent through Net.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>E here covers smoke canisters, flash charges and decoy whistles, each usable
        /// once per level per player.</summary>
        private void HostConsumableE(PlayerAvatar from, int actor, int kind, Vector3 pos)
        {
            // Maps the kind to its shop stat name; an unknown kind gets "" and is rejected on the
            // next line.
            string ms = kind == ConsumableE.Smoke  ? "shop.smoke"
                      : kind == ConsumableE.Decoy  ? "shop.decoy"
                      : kind == ConsumableE.Flash  ? "shop.flash" : "";
            // The player must own the item, meaning a stat value above zero.
            if (ms == "" || ClassStats.Get(from, ms) <= 0f) return;
            // Packs actor and kind into one key, e.g. actor 3 with kind 2 gives 3*16+2 = 50.
            long key = actor * 16L + kind;
            int lv = RunInfo.LevelIndex;
            // A use is recorded with the level index, so a stored index from an earlier level lets
            // the item fire again. The use is recorded before any effect runs, so it counts even
            // if nothing is hit.
            if (_resEConsUsed.TryGetValue(key, out int got) && got == lv) return;
            _resEConsUsed[key] = lv;

            Vector3 me = from.transform.position;
            int n = 0;
            if (kind == ConsumableE.Smoke)
            {
                foreach (var e in Game.LivingEnemies())
                {
                    // 64 is 8 squared, so only enemies within 8 m are affected.
                    if ((e.transform.position - me).sqrMagnitude > 64f) continue;
                    var en = e.GetComponent<Enemy>() ?? e.GetComponentInParent<Enemy>();
                    // Each enemy gets its own try, so one failure does not stop the rest; the
                    // counter rises only when the block finishes without throwing.
                    try
                    {
                        var v = en != null ? Game.Get<EnemyVision>(en, "Vision") : null;
                        v?.DisableVision(6f);
                        en?.DisableChase(6f);
                        n++;
                    }
                    catch (Exception ex) { Game.WarnOnce("Smoke Canister failed: " + ex.GetBaseException().Message); }
                }
                Net.SendNotice(from, Notice.Popup, 0f, n > 0
                    ? $"Smoke: {n} monster{(n == 1 ? "" : "s")} lost sight of you" : "Smoke Canister burst");
            }
            else if (kind == ConsumableE.Decoy)
            {
                // Clamps the target to the player's own position when it is more than 20 m away.
                if ((pos - me).sqrMagnitude > 20f * 20f) pos = me; // can't whistle across the level
                Investigate(pos, 20f);
                Net.SendNotice(from, Notice.Popup, 0f, "Decoy Whistle: monsters go to check it out");
            }
            else
            {
                foreach (var e in Game.LivingEnemies())
                {
                    // Flash reaches only enemies within 5 m and stuns each for 2.5 s.
                    if ((e.transform.position - me).sqrMagnitude > 5f * 5f) continue;
                    Game.StunEnemy(e, 2.5f);
                    n++;
                }
                Net.SendNotice(from, Notice.Popup, 0f, n > 0
                    ? $"Flash: {n} monster{(n == 1 ? "" : "s")} stunned" : "Flash Charge went off");
            }
            Plugin.Log.LogInfo($"[research] {ms} by {ClassClaims.NameOf(actor)}: {n} monster(s).");
        }

        /// <summary>Extraction Drill: while every living player stands within 4.5 m of an
        /// extraction point in its warning state, that point's state timer runs down an extra
        /// 0.1 s every tick.</summary>
        private void TickResearchHost(List<PlayerAvatar> players, float now)
        {
            // Runs only with the extraction_drill research active inside a level, at most once per
            // 0.1 s.
            if (!Research.Lobby("extraction_drill") || now < _drillNext || !Game.InLevel()) return;
            _drillNext = now + 0.1f;

            // Finding all extraction points is costly, so the list is refreshed only every 3 s and
            // reused between scans; a failed search leaves an empty list.
            if (now >= _drillScan)
            {
                _drillScan = now + 3f;
                try { _drillEps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); }
                catch { _drillEps = Array.Empty<ExtractionPoint>(); }
            }
            // Reflection lookups are done once and cached; if either member is missing the drill
            // does nothing.
            if (_epState == null || _epTimer == null)
            {
                _epState = AccessTools.Field(typeof(ExtractionPoint), "currentState");
                _epTimer = AccessTools.Field(typeof(ExtractionPoint), "stateTimer");
            }
            if (_epState == null || _epTimer == null) return;
            foreach (var ep in _drillEps)
            {
                if (ep == null) continue;
                // The state is compared by its name text.
                if (_epState.GetValue(ep)?.ToString() != "Warning") continue;
                // Every living player has to stand at the point.
                bool someoneOn = true;
                // Counts living players so that a lobby with no one alive does not pass the check
                // by default.
                int any = 0;
                foreach (var p in players)
                {
                    if (p == null || !Game.IsAlive(p)) continue;
                    any++;
                    // Height is ignored, so players on a ramp or step above the point still count.
                    Vector3 d = p.transform.position - ep.transform.position; d.y = 0f;
                    if (d.sqrMagnitude > 4.5f * 4.5f) { someoneOn = false; break; }
                }
                if (!someoneOn || any == 0) continue;
                float left = (float)_epTimer.GetValue(ep);
                // Takes 0.1 s only while more than 0.15 s remains, so the drill never drives the
                // timer to zero or below; e.g. 0.2 becomes 0.1, and then the drill leaves it
                // alone.
                if (left > 0.15f) _epTimer.SetValue(ep, left - 0.1f);
            }
        }

        /// <summary>Cart Winch: on the host, pulls a cart that is 2.5 to 11 m away toward the
        /// player.</summary>
        private void HostCartWinch(PlayerAvatar from, int viewId)
        {
            // A view id of 0 means no target; the cart component may sit on the view's object or a
            // parent.
            var pv = viewId != 0 ? PhotonView.Find(viewId) : null;
            var cart = pv != null ? (pv.GetComponent<PhysGrabCart>() ?? pv.GetComponentInParent<PhysGrabCart>()) : null;
            if (cart != null) HostWinchLocal(from, cart);
        }

        public void HostWinchLocal(PlayerAvatar from, PhysGrabCart cart)
        {
            // Only the host moves the cart body.
            if (!Host || from == null || cart == null) return;
            // Distance is measured flat, so height differences neither block nor add to the pull.
            Vector3 toPlayer = from.transform.position - cart.transform.position; toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            // Carts closer than 2.5 m or farther than 11 m are left alone.
            if (dist < 2.5f || dist > 11f) return;
            var rb = Game.Get<Rigidbody>(cart, "rb") ?? cart.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 cur = rb.linearVelocity;
            // Aims for a horizontal speed of 2.2 m/s toward the player.
            var target = toPlayer.normalized * 2.2f;
            // Each call moves the x and z speed at most 1.5 toward the target, e.g. x speed 0 with
            // target 2.2 becomes 1.5, then 2.2 on the next call; the vertical speed is kept, so
            // falls and bounces are untouched.
            rb.linearVelocity = new Vector3(
                Mathf.MoveTowards(cur.x, target.x, 1.5f),
                cur.y,
                Mathf.MoveTowards(cur.z, target.z, 1.5f));
        }

        /// <summary>Recall Beacon: moves the nearest empty cart in front of the player. Once per
        /// level per player.</summary>
        private void HostRecallCart(PlayerAvatar from)
        {
            int actor = Game.ActorNumber(from);
            // One recall per player per level; the notice explains the refusal.
            if (_recallUsed.TryGetValue(actor, out int lv) && lv == RunInfo.LevelIndex)
            {
                Net.SendNotice(from, Notice.Text, 0f, "Recall Beacon: used this level"); return;
            }
            // Picks the nearest cart by squared distance, with no range limit.
            PhysGrabCart best = null; float bd = float.MaxValue;
            foreach (var c in _carts)
            {
                if (c == null) continue;
                if (Game.Get<int>(c, "itemsInCartCount", 0) > 0) continue; // takes the haul with it
                float d = (c.transform.position - from.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null)
            {
                Net.SendNotice(from, Notice.Text, 0f, "Recall Beacon: no empty cart"); return;
            }
            var pgo = Game.Get<PhysGrabObject>(best, "physGrabObject") ?? best.GetComponent<PhysGrabObject>();
            // Uses the flattened facing; when the player looks almost straight up or down it falls
            // back to world forward.
            Vector3 f = from.transform.forward; f.y = 0f;
            // Target spot is 1.8 m ahead of the player and 0.3 m up.
            Vector3 spot = from.transform.position
                         + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * 1.8f
                         + Vector3.up * 0.3f;
            try
            {
                // The Teleport method is looked up once by reflection and cached.
                if (_teleport == null)
                    _teleport = AccessTools.Method(typeof(PhysGrabObject), "Teleport",
                        new[] { typeof(Vector3), typeof(Quaternion) });
                // Without the grab object or the method, the transform is moved directly.
                if (pgo != null && _teleport != null)
                    _teleport.Invoke(pgo, new object[] { spot, best.transform.rotation });
                else best.transform.position = spot;
            }
            catch (Exception ex) { Game.WarnOnce("Recall Beacon failed: " + ex.GetBaseException().Message); return; }
            _recallUsed[actor] = RunInfo.LevelIndex;
            Net.SendNotice(from, Notice.Popup, 0f, "Recall Beacon: a cart is here");
            Plugin.Log.LogInfo($"[research] Recall Beacon: cart to {Game.Get<string>(from, "playerName", "?")}.");
        }

        // =================================================================
        // Researched technology X row
        // =================================================================

        /// <summary>Dispatches the X-row research actions of a living player in a level.</summary>
        private void HandleResearchX(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            // Every X-row action needs research on, a loaded level and a living player; other acts
            // fall through the switch and do nothing.
            if (!Research.On || !Game.InLevel() || !Game.IsAlive(from)) return;
            switch (act)
            {
                case Act.ResX1: HostTwinPadX(from); break;
                case Act.ResX2: HostInsulateX(from); break;
                case Act.ResX3: HostCrackVaultX(from, viewId); break;
            }
        }

        private void HostTwinPadX(PlayerAvatar from)
        {
            // Only the "courier" class may place the second pad.
            if (ClassStats.ClassOf(from) != "courier")
            {
                Net.SendNotice(from, Notice.Text, 0f, "Twin Pads: only a Courier has a Drop Pad");
                return;
            }
            // Later placements overwrite the same single pad position.
            FieldResearch.TwinPad = from.transform.position;
            FieldResearch.TwinPadOn = true;
            FieldResearch.Dirty = true;
            Net.SendNotice(from, Notice.Popup, 0f, "Twin Pads: Drop Pad 2 is here");
            Plugin.Log.LogInfo($"[research] Twin Pads: pad 2 placed by {Game.Get<string>(from, "playerName", "?")}.");
        }

        /// <summary>True when p is on the second Drop Pad.</summary>
        private static bool OnTwinPad(Vector3 p) =>
            FieldResearch.TwinPadOn && OnPad(FieldResearch.TwinPad, p);

        /// <summary>
        /// Uses are tracked per level: the first call in a new level clears the old entries.
        /// </summary>
        private void HostInsulateX(PlayerAvatar from)
        {
            if (_insulatedLevel != RunInfo.LevelIndex) { _insulated.Clear(); _insulatedLevel = RunInfo.LevelIndex; }
            int actor = Game.ActorNumber(from);
            if (_insulated.ContainsKey(actor))
            {
                Net.SendNotice(from, Notice.Text, 0f, "Insulated Cart: already used this level");
                return;
            }
            // Scene data is refreshed before _carts is searched.
            RefreshScene();
            // 36 is 6 squared, so only carts within 6 m qualify.
            PhysGrabCart best = null; float bd = 36f; // 6 m
            foreach (var c in _carts)
            {
                if (c == null) continue;
                float d = (c.transform.position - from.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null)
            {
                Net.SendNotice(from, Notice.Text, 0f, "Insulated Cart: stand next to a cart");
                return;
            }
            // Stores which cart this player insulated; several players may pick the same cart.
            _insulated[actor] = best;
            // Registers the cart with FieldResearch under code 6.
            FieldResearch.HostAdd(best, 6);
            Net.SendNotice(from, Notice.Popup, 0f,
                "Insulated Cart: its valuables lose no value from bumps while it stands still");
        }

        /// <summary>0 = this item is inside an insulated cart that is standing still (its own
        /// bumps cost nothing), otherwise 1 (normal formula).</summary>
        public float InsulatedLossFactor(UnityEngine.Component detector)
        {
            // Factor 1 keeps the normal loss; entries saved in an earlier level are ignored.
            if (detector == null || _insulated.Count == 0 || _insulatedLevel != RunInfo.LevelIndex) return 1f;
            if (!Game.Get<bool>(detector, "inCart")) return 1f;
            var cart = Game.Get<Component>(detector, "currentCart");
            if (cart == null) return 1f;
            // The first stored cart that matches decides the result.
            foreach (var c in _insulated.Values)
            {
                if (c == null || c != cart) continue;
                var rb = Game.Get<Rigidbody>(c, "rb") ?? c.GetComponent<Rigidbody>();
                // 0.09 is 0.3 squared, so a cart slower than 0.3 m/s counts as still; a cart with
                // no body is treated as still.
                return rb == null || rb.linearVelocity.sqrMagnitude < 0.09f ? 0f : 1f; // bumped -> normal
            }
            return 1f;
        }

        private void HostCrackVaultX(PlayerAvatar from, int viewId)
        {
            // With a view id, the valuable's own code-2 entry is used; otherwise the nearest
            // code-2 entry within 3.5 m.
            var pv = viewId != 0 ? PhotonView.Find(viewId) : null;
            var obj = pv != null ? pv.GetComponent<ValuableObject>() : null;
            FieldResearch.Special sp = obj != null ? FieldResearch.Find(obj, 2)
                                                    : FieldResearch.Nearest(from.transform.position,
                                                                            2, 3.5f);
            // The explicit null test also rejects destroyed objects, which the type pattern alone
            // does not.
            if (sp?.Obj is not ValuableObject v || v == null) return;
            if ((v.transform.position - from.transform.position).sqrMagnitude > 3.5f * 3.5f) return;
            int id = v.GetInstanceID();
            float now = Time.time;
            // Hold progress is kept per valuable instance; a new hold starts with Last = now, so
            // its first gap is 0.
            if (!_vaultHolds.TryGetValue(id, out var h)) { h = new VaultHold { Last = now }; _vaultHolds[id] = h; }
            float gap = now - h.Last;
            // Progress grows by the time since the last call, capped at 0.5 per call, and restarts
            // after a gap over 1.2 s. Calls every 0.6 s add 0.5 each, so the 6 s goal needs 12
            // more calls.
            if (gap > 1.2f) h.Progress = 0f; else h.Progress += Mathf.Min(gap, 0.5f);
            h.Last = now;
            // Cracking makes noise at most once per second, drawing monsters within 18 m.
            if (now >= h.NextNoise) { h.NextNoise = now + 1f; Investigate(v.transform.position, 18f); }
            // Needs 6 s of progress and a value already set on the valuable.
            if (h.Progress < 6f || !Game.Get<bool>(v, "dollarValueSet")) return;

            float before = Game.Get<float>(v, "dollarValueCurrent");
            // The new value is the larger of 2.2 times or plus 2000: 1000 becomes 3000, 5000
            // becomes 11000.
            float after = Mathf.Max(before * 2.2f, before + 2000f);
            Game.SetValuableValue(v, after);
            // Switching the entry to code 3 stops code-2 lookups from finding it again.
            FieldResearch.HostSetKind(sp, 3);
            _vaultHolds.Remove(id);
            Research.HostGrantAll(25f, "Vault cracked");
            string who = Game.Get<string>(from, "playerName", "someone");
            foreach (var p in Game.Players())
                if (p != null)
                    Net.SendNotice(p, Notice.Popup, 0f, $"Vault cracked by {who}: now worth ${after:N0}");
            Plugin.Log.LogInfo($"[research] vault cracked by {who}: ${before:N0} -> ${after:N0}.");
        }

        // =================================================================
        // Researched technology X row 2: Trailer Hitch
        // =================================================================

        private static long PairKey(PhysGrabCart a, PhysGrabCart b)
        {
            // Orders the two ids so PairKey(a, b) equals PairKey(b, a): the smaller id sits in the
            // upper 32 bits, XORed with the larger id as unsigned, e.g. ids 5 and 3 give (3 << 32)
            // ^ 5.
            int ia = a.GetInstanceID(), ib = b.GetInstanceID();
            return ((long)Mathf.Min(ia, ib) << 32) ^ (uint)Mathf.Max(ia, ib);
        }

        private bool Hitched(PhysGrabCart c)
        {
            // Linear scan of the live hitches, so a cart belongs to at most one hitch.
            foreach (var h in _hitches) if (h.CartA == c || h.CartB == c) return true;
            return false;
        }

        /// <summary>Host tick: drop hitches whose carts despawned or were pulled more than 4 m
        /// apart, then tether a grabbed free cart to another free cart within 1.9 m with a
        /// SpringJoint.</summary>
        public void TickHitchX()
        {
            // Host only, with trailer_hitch research and a ready level; it runs at most every 0.25
            // s.
            if (!Host || !Research.Lobby("trailer_hitch") || !Game.LevelReady()) return;
            float now = Time.time;
            if (now < _hitchNext) return;
            _hitchNext = now + 0.25f;
            // A new level drops all hitch records and cooldowns.
            if (_hitchLevel != RunInfo.LevelIndex)
            {
                _hitchLevel = RunInfo.LevelIndex; _hitches.Clear(); _hitchCool.Clear();
            }
            RefreshScene();

            // 1) keep / retire existing hitches
            for (int i = _hitches.Count - 1; i >= 0; i--)
            {
                var h = _hitches[i];
                // A missing joint also counts as gone, which covers a joint Unity removed after
                // its break force was exceeded.
                bool gone = h.CartA == null || h.CartB == null || h.Joint == null;
                // 16 is 4 squared: carts more than 4 m apart lose their joint.
                if (!gone && (h.CartA.transform.position - h.CartB.transform.position).sqrMagnitude > 16f)
                { UnityEngine.Object.Destroy(h.Joint); gone = true; } // yanked apart
                if (!gone) continue;
                _hitches.RemoveAt(i);
                if (h.Joint != null) UnityEngine.Object.Destroy(h.Joint);
                FieldResearch.HostRemove(h.CartA, 7);
                FieldResearch.HostRemove(h.CartB, 7);
                // A split pair gets a 4 s cooldown so it is not hitched again at once while still
                // close.
                if (h.CartA != null && h.CartB != null) _hitchCool[PairKey(h.CartA, h.CartB)] = now + 4f;
            }

            // 2) new hitches from grabbed carts
            for (int i = 0; i < _carts.Length; i++)
            {
                var a = _carts[i];
                if (a == null || Hitched(a)) continue;
                var pgo = Game.Get<PhysGrabObject>(a, "physGrabObject") ?? a.GetComponent<PhysGrabObject>();
                // Only a cart that a player is holding starts a hitch.
                if (pgo == null || pgo.playerGrabbing == null || pgo.playerGrabbing.Count == 0) continue;
                for (int j = 0; j < _carts.Length; j++)
                {
                    if (j == i) continue;
                    var b = _carts[j];
                    if (b == null || Hitched(b)) continue;
                    float dist = Vector3.Distance(a.transform.position, b.transform.position);
                    if (dist > 1.9f) continue;
                    // Skips pairs still cooling down after being split.
                    if (_hitchCool.TryGetValue(PairKey(a, b), out float until) && now < until) continue;
                    // If the joint cannot be made, no other partner is tried for this cart this
                    // tick.
                    if (!HitchCartsX(a, b, dist)) break;
                    foreach (var g in pgo.playerGrabbing)
                        if (g != null && g.playerAvatar != null)
                            Net.SendNotice(g.playerAvatar, Notice.Popup, 0f,
                                "Trailer Hitch: carts hitched. Yank them apart to unhitch.");
                    // One hitch per grabbed cart per tick; both carts then count as hitched for
                    // the rest of the scan.
                    break;
                }
            }
        }

        private bool HitchCartsX(PhysGrabCart a, PhysGrabCart b, float dist)
        {
            var rbA = Game.Get<Rigidbody>(a, "rb") ?? a.GetComponent<Rigidbody>();
            var rbB = Game.Get<Rigidbody>(b, "rb") ?? b.GetComponent<Rigidbody>();
            if (rbA == null || rbB == null) return false;
            try
            {
                // The joint sits on cart A and links to B's body.
                var j = rbA.gameObject.AddComponent<SpringJoint>();
                // Forces scale with B's mass, at least 1: mass 4 gives spring 240, damper 24 and
                // break force 600.
                float m = Mathf.Max(1f, rbB.mass);
                j.connectedBody = rbB;
                j.autoConfigureConnectedAnchor = false;
                j.anchor = Vector3.zero; j.connectedAnchor = Vector3.zero; // hitch centres
                j.spring = 60f * m;       // firm tether: a shove moves both carts together
                j.damper = 6f * m;
                // The joint allows distances from 0.15 m below the current gap up to 0.5 m above
                // it.
                j.minDistance = Mathf.Max(0f, dist - 0.15f); // no spring chatter when pushed together
                j.maxDistance = dist + 0.5f;                 // slack up to ~half a metre
                j.tolerance = 0.05f;
                j.enableCollision = true;
                j.breakForce = 150f * m;
                _hitches.Add(new Hitch { CartA = a, CartB = b, Joint = j });
            }
            catch (Exception ex)
            {
                Game.WarnOnce("Trailer Hitch failed: " + ex.GetBaseException().Message);
                return false;
            }
            // Both carts are registered under code 7, matching the removals when a hitch ends.
            FieldResearch.HostAdd(a, 7);
            FieldResearch.HostAdd(b, 7);
            Plugin.Log.LogInfo("[research] Trailer Hitch: two carts hitched.");
            return true;
        }

        // =================================================================
        // Researched technology X row 3: Dumbwaiter
        // =================================================================

        /// <summary>Where a chute sits: its `extractionArea` if it has one, else its
        /// transform.</summary>
        private static Vector3 ChuteSpot(ExtractionPoint ep)
        {
            var pos = ep.transform.position;
            object area = Game.Get<object>(ep, "extractionArea");
            // The cast to UnityEngine.Object makes the null test use Unity's check, which also
            // catches destroyed objects.
            if (area is GameObject ga && (UnityEngine.Object)ga != null) pos = ga.transform.position;
            else if (area is Component ca && (UnityEngine.Object)ca != null) pos = ca.transform.position;
            return pos;
        }

        /// <summary>Host item teleport: while an extraction is open, the first valuable that has
        /// rested ungrabbed on another extraction chute for ~0.9 s is moved to the open point's
        /// landing zone. One use per chute per level.</summary>
        public void TickDumbwaiterX()
        {
            // Host only, with dumbwaiter research and a ready level, at most every 0.5 s.
            if (!Host || !Research.Lobby("dumbwaiter") || !Game.LevelReady()) return;
            float now = Time.time;
            if (now < _chuteNext) return;
            _chuteNext = now + 0.5f;
            if (_chuteLevel != RunInfo.LevelIndex)
            {
                _chuteLevel = RunInfo.LevelIndex;
                // Resetting _chuteScan to 0 forces an immediate rescan of extraction points in the
                // new level.
                _chutesUsed.Clear(); _chuteSeen.Clear(); _chuteScan = 0f;
            }
            if (now >= _chuteScan)
            {
                _chuteScan = now + 3f;
                try { _chuteEps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); }
                catch { _chuteEps = Array.Empty<ExtractionPoint>(); }
            }
            // With no open extraction, all rest timers are cleared, so items must rest again once
            // one opens.
            if (!OpenExtraction(out var target) || target == null) { _chuteSeen.Clear(); return; }

            // Collects every valuable seen on a scanned chute this pass; timers of others are
            // pruned at the end.
            var inArea = new HashSet<int>();
            foreach (var ep in _chuteEps)
            {
                // The open point itself and chutes already used this level are skipped.
                if (ep == null || ep == target || _chutesUsed.Contains(ep.GetInstanceID())) continue;
                Vector3 spot = ChuteSpot(ep);
                foreach (var (v, value) in Game.Valuables())
                {
                    if (value <= 0f) continue;
                    Vector3 d = v.transform.position - spot;
                    // The zone is a 1.3 m radius around the chute, from 0.6 m below to 2 m above
                    // it.
                    if (d.y < -0.6f || d.y > 2f || d.x * d.x + d.z * d.z > 1.3f * 1.3f) continue;
                    int id = v.GetInstanceID();
                    inArea.Add(id);
                    var pgo = v.GetComponent<PhysGrabObject>();
                    // A held item, or one without a grab object, has its rest timer cleared.
                    if (pgo == null || (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0))
                    {
                        _chuteSeen.Remove(id);
                        continue;
                    }
                    // 0.25 is 0.5 squared: an item moving faster than 0.5 m/s waits, but keeps its
                    // timer, so time spent moving still counts once it slows.
                    if (pgo.rb != null && pgo.rb.linearVelocity.sqrMagnitude > 0.25f) continue; // rolling out
                    // The first sighting only starts the timer.
                    if (!_chuteSeen.TryGetValue(id, out float since)) { _chuteSeen[id] = now; continue; }
                    if (now - since < 0.9f) continue;
                    Vector3 land = LandingSpot(target);
                    try
                    {
                        // The item is made indestructible for 1.5 s before the move, and its
                        // velocity is zeroed after, so it arrives at rest.
                        pgo.OverrideIndestructible(1.5f);
                        pgo.Teleport(land, pgo.transform.rotation);
                        if (pgo.rb != null) { pgo.rb.linearVelocity = Vector3.zero; pgo.rb.angularVelocity = Vector3.zero; }
                    }
                    catch (Exception ex)
                    {
                        Game.WarnOnce("Dumbwaiter: couldn't move the item (" + ex.GetBaseException().Message + ")");
                        // On failure the chute stays unused and the timer stays, so the next pass
                        // tries again.
                        continue;
                    }
                    // Marks the chute used for this level; later items on it are no longer
                    // scanned.
                    _chutesUsed.Add(ep.GetInstanceID());
                    _chuteSeen.Remove(id);
                    FieldResearch.HostAdd(ep, 9);
                    Net.SendFx(Fx.DispatchEnd, spot, 1f, 1.2f);
                    Net.SendFx(Fx.DispatchEnd, land, 2f, 2f);
                    foreach (var p in Game.Players())
                        if (p != null) Net.SendNotice(p, Notice.Text, 0f,
                            $"Dumbwaiter: {ItemName(v)} (${value:N0}) sent to the open extraction");
                    Plugin.Log.LogInfo($"[research] Dumbwaiter: {ItemName(v)} ${value:N0} sent to the open extraction.");
                    // Items after this one on the same chute are left out of inArea, so their
                    // timers are pruned below.
                    break; // one item per chute
                }
            }
            // Keys are copied to a list first, because removing entries while enumerating the
            // dictionary's keys would throw.
            var left = new List<int>();
            foreach (var k in _chuteSeen.Keys) if (!inArea.Contains(k)) left.Add(k);
            foreach (var k in left) _chuteSeen.Remove(k);
        }
    }
}
