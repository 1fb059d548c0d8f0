/*
 * Runs on the host and applies research unlocks: consumables that blind, lure or stun monsters; a
 * drill that shortens an extraction count-down while every living player stands at the point;
 * winch and recall moves for carts; a second courier pad; cart insulation; vault cracking by
 * holding; spring-joint hitching of carts; and a chute that ships resting valuables from closed
 * extraction points to the open one. Request handlers get the sending avatar, act on scene objects
 * directly, then report through Net.SendNotice. Tick methods are throttled by next-run times and
 * keep per-level state that resets when RunInfo.LevelIndex changes. Once-per-level limits store
 * the level index at which an actor last used something, so a new level re-enables them without
 * clearing anything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class ClassHost
    {
        // ---- Consumables ---------------------------------------------------
        private void HostConsumableE(PlayerAvatar from, int actor, int kind, Vector3 pos)
        {
            // Maps the kind code to its stat id. An unknown kind gives the empty string, so the
            // next line rejects it before any state is touched.
            string id = kind == Research.EKindSmoke ? Special.IdSmoke : kind == Research.EKindPing ? Special.IdPing : kind == Research.EKindFlash ? Special.IdFlash : "";
            // The sender must hold a positive value of the stat. This is checked before the use is
            // recorded, so a refused request does not spend the level's charge.
            if (id == "" || ClassStats.Get(from, id) <= 0f) return;
            // Packs actor and kind into one key. For example, actor 3 and kind 2 give 3 * EKeyMul
            // + 2. For non-negative kinds, keys stay distinct only while kind is below
            // Research.EKeyMul.
            long ekey = (long)actor * Research.EKeyMul + kind;
            int now = RunInfo.LevelIndex;
            if (_resEConsUsed.TryGetValue(ekey, out int lv) && lv == now) return; // once per player, per kind, per level
            // Stores the current level index rather than a flag, so the same key becomes usable
            // again once the level index changes.
            _resEConsUsed[ekey] = now;
            // Smoke and flash measure their radius from the sender's position; only the whistle
            // uses pos.
            Vector3 my = from.transform.position;
            int n = 0;
            if (kind == Research.EKindSmoke)
            {
                foreach (EnemyHealth e in Game.LivingEnemies())
                {
                    // Compares squared distances against the squared radius, so no square root is
                    // taken per enemy.
                    if ((e.transform.position - my).sqrMagnitude > Research.SmokeR * Research.SmokeR) continue;
                    // The Enemy component may sit on the same object as EnemyHealth or on a
                    // parent.
                    Enemy en = e.GetComponent<Enemy>() ?? e.GetComponentInParent<Enemy>();
                    // The try covers each enemy on its own, so one failing enemy does not stop the
                    // rest. n counts in-range enemies whose calls threw nothing.
                    try
                    {
                        EnemyVision vis = en != null ? Game.Get<EnemyVision>(en, "Vision") : null;
                        vis?.DisableVision(Research.SmokeSec);
                        en?.DisableChase(Research.SmokeSec);
                        n++;
                    }
                    catch (Exception ex) { Game.WarnOnce("Smoke Canister failed: " + ex.GetBaseException().Message); }
                }
                // Pluralises by count: 1 gives "monster", 2 gives "monsters", and 0 gives the
                // plain burst message instead.
                Net.SendNotice(from, Notice.Text, 0, n > 0 ? string.Format("Smoke: {0} monster{1} lost sight of you", n, n == 1 ? "" : "s") : "Smoke Canister burst");
            }
            else if (kind == Research.EKindPing)
            {
                // A target farther than PingR from the sender is replaced by the sender's own
                // position, so the decoy can never sound beyond that radius.
                if ((pos - my).sqrMagnitude > Research.PingR * Research.PingR) pos = my;
                Investigate(pos, Research.PingNoise);
                Net.SendNotice(from, Notice.Popup, 0, "Decoy Whistle: monsters go to check it out");
            }
            else
            {
                // Every living enemy within FlashR of the sender is stunned for FlashSec and
                // counted.
                foreach (EnemyHealth e in Game.LivingEnemies())
                {
                    if ((e.transform.position - my).sqrMagnitude > Research.FlashR * Research.FlashR) continue;
                    Game.StunEnemy(e, Research.FlashSec);
                    n++;
                }
                Net.SendNotice(from, Notice.Text, 0, n > 0 ? string.Format("Flash: {0} monster{1} stunned", n, n == 1 ? "" : "s") : "Flash Charge went off");
            }
            Plugin.Log.LogInfo(string.Format("[research] {0} by {1}: {2} monster(s).", id, ClassClaims.NameOf(actor), n));
        }

        // ---- Extraction Drill ----------------------------------------------
        private void TickResearchHost(List<PlayerAvatar> players, float now)
        {
            // Runs only when the lobby has the drill unlocked, at most once every 0.1 s, and only
            // inside a level.
            if (!Research.Lobby("extraction_drill") || now < _drillNext || !Game.InLevel()) return;
            // Each tick below removes an extra 0.1 from a qualifying point's timer, so the 0.1 s
            // step sets how much extra time is taken off per second.
            _drillNext = now + 0.1f;
            // The point list is rescanned every 3 s instead of every tick. A failed search leaves
            // an empty array, so the loop does nothing.
            if (now >= _drillScan)
            {
                _drillScan = now + 3f;
                try { _drillEps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); }
                catch { _drillEps = Array.Empty<ExtractionPoint>(); }
            }
            // The private fields are looked up once by name and cached. If either cannot be found,
            // the drill does nothing.
            if (_epState == null) _epState = AccessTools.Field(typeof(ExtractionPoint), "currentState");
            if (_epTimer == null) _epTimer = AccessTools.Field(typeof(ExtractionPoint), "stateTimer");
            if (_epState == null || _epTimer == null) return;
            foreach (ExtractionPoint ep in _drillEps)
            {
                if (ep == null) continue;
                // The state is compared by its name string, so no reference to the enum type is
                // needed.
                object st = _epState.GetValue(ep);
                if (st == null || st.ToString() != "Warning") continue; // timer only runs during the count-down
                // occupied starts true and turns false at the first living player more than 4.5
                // units away on the ground plane. For example, an offset of (3, 4) is 5 away and
                // cancels the bonus; null and dead players are ignored.
                bool occupied = true;
                int alive = 0;
                foreach (PlayerAvatar p in players)
                {
                    if (p == null || !Game.IsAlive(p)) continue;
                    alive++;
                    Vector3 d = p.transform.position - ep.transform.position;
                    d.y = 0f;
                    if (d.sqrMagnitude > 4.5f * 4.5f) { occupied = false; break; }
                }
                // Without the alive check, a point with no living players would count as occupied,
                // because the loop would never set occupied to false.
                if (!occupied || alive == 0) continue;
                float t = (float)_epTimer.GetValue(ep);
                // The timer is lowered only while above 0.15, so the drill leaves it above 0.05.
                // For example, 0.2 becomes 0.1, and then the drill stops touching it.
                if (t > 0.15f) _epTimer.SetValue(ep, t - 0.1f);
            }
        }

        // ---- Cart Winch ----------------------------------------------------
        private void HostCartWinch(PlayerAvatar from, int viewId)
        {
            // A view id of 0 means no cart was given.
            PhotonView view = viewId != 0 ? PhotonView.Find(viewId) : null;
            // The cart component may be on the view's own object or on a parent.
            PhysGrabCart cart = view != null ? view.GetComponent<PhysGrabCart>() ?? view.GetComponentInParent<PhysGrabCart>() : null;
            if (cart != null) HostWinchLocal(from, cart);
        }

        /// <summary>Host: nudge a cart toward the player who winches it.</summary>
        public void HostWinchLocal(PlayerAvatar from, PhysGrabCart cart)
        {
            if (!Host || from == null || cart == null) return;
            Vector3 d = from.transform.position - cart.transform.position;
            // Height is dropped so the pull is purely horizontal and the distance is measured on
            // the ground plane.
            d.y = 0f;
            float dist = d.magnitude;
            // Acts only between 2.5 and 11 units. A closer cart is left alone and a farther one is
            // out of reach.
            if (dist < 2.5f || dist > 11f) return;
            Rigidbody rb = Game.Get<Rigidbody>(cart, "rb") ?? cart.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 v = rb.linearVelocity;
            // The target velocity is 2.2 toward the player; each call moves the horizontal
            // velocity at most 1.5 toward it.
            Vector3 tug = d.normalized * 2.2f;
            // The vertical speed is kept as it is. For example, a resting cart with the player due
            // +x gets x velocity 1.5 after one call and 2.2 after the second.
            rb.linearVelocity = new Vector3(Mathf.MoveTowards(v.x, tug.x, 1.5f), v.y, Mathf.MoveTowards(v.z, tug.z, 1.5f));
        }

        // ---- Recall Beacon -------------------------------------------------
        private void HostRecallCart(PlayerAvatar from)
        {
            int actor = Game.ActorNumber(from);
            // Same per-level rule as the consumables: the stored level index, not a flag, blocks a
            // second use in the same level.
            if (_recallUsed.TryGetValue(actor, out int lv) && lv == RunInfo.LevelIndex)
            {
                Net.SendNotice(from, Notice.Text, 0, "Recall Beacon: used this level");
                return;
            }
            PhysGrabCart best = null;
            float bd = float.MaxValue;
            // Picks the nearest cart in _carts whose itemsInCartCount is not above zero, at any
            // distance.
            foreach (PhysGrabCart c in _carts)
            {
                if (c == null || Game.Get<int>(c, "itemsInCartCount", 0) > 0) continue;
                float d = (c.transform.position - from.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null) { Net.SendNotice(from, Notice.Text, 0, "Recall Beacon: no empty cart"); return; }

            PhysGrabObject pgo = Game.Get<PhysGrabObject>(best, "physGrabObject") ?? best.GetComponent<PhysGrabObject>();
            Vector3 fwd = from.transform.forward;
            fwd.y = 0f;
            // The spot is 1.8 units ahead of the player's flattened facing and 0.3 up. If the
            // player looks nearly straight up or down, the flattened facing is near zero, so world
            // forward is used instead.
            Vector3 spot = from.transform.position + (fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) * 1.8f + Vector3.up * 0.3f;
            try
            {
                // Teleport is looked up once by its (Vector3, Quaternion) signature and cached.
                // Without a PhysGrabObject or the method, the cart's transform is moved directly.
                if (_teleport == null) _teleport = AccessTools.Method(typeof(PhysGrabObject), "Teleport", new[] { typeof(Vector3), typeof(Quaternion) });
                if (pgo != null && _teleport != null) _teleport.Invoke(pgo, new object[] { spot, best.transform.rotation });
                else best.transform.position = spot;
            }
            catch (Exception e) { Game.WarnOnce("Recall Beacon failed: " + e.GetBaseException().Message); return; }
            _recallUsed[actor] = RunInfo.LevelIndex;
            Net.SendNotice(from, Notice.Popup, 0, "Recall Beacon: a cart is here");
            Plugin.Log.LogInfo("[research] Recall Beacon: cart to " + Game.Get<string>(from, "playerName", "?") + ".");
        }

        // ---- Twin Pads, Insulated Cart, Crack the Vault --------------------
        private void HandleResearchX(PlayerAvatar from, Act act, Vector3 pos, float[] values, int viewId)
        {
            // Shared gate for the three X actions: research on, in a level, and the sender alive.
            // An act not listed in the switch is ignored.
            if (!Research.On || !Game.InLevel() || !Game.IsAlive(from)) return;
            switch (act)
            {
                case Act.ResX1:
                    HostTwinPadX(from);
                    return;
                case Act.ResX2:
                    HostInsulateX(from);
                    return;
                case Act.ResX3:
                    HostCrackVaultX(from, viewId);
                    return;
            }
        }

        private void HostTwinPadX(PlayerAvatar from)
        {
            if (ClassStats.ClassOf(from) != "courier")
            {
                Net.SendNotice(from, Notice.Text, 0, "Twin Pads: only a Courier has a Drop Pad");
                return;
            }
            // The pad lives in shared FieldResearch state. Placing it again moves it, since
            // nothing here limits uses.
            FieldResearch.TwinPad = from.transform.position;
            FieldResearch.TwinPadOn = true;
            FieldResearch.Dirty = true;
            Net.SendNotice(from, Notice.Popup, 0, "Twin Pads: Drop Pad 2 is here");
            Plugin.Log.LogInfo("[research] Twin Pads: pad 2 placed by " + Game.Get<string>(from, "playerName", "?") + ".");
        }

        private static bool OnTwinPad(Vector3 p)
        {
            // True only while a second pad has been placed and OnPad accepts the point against it.
            return FieldResearch.TwinPadOn && OnPad(FieldResearch.TwinPad, p);
        }

        private void HostInsulateX(PlayerAvatar from)
        {
            // State from an earlier level is cleared lazily, on the first use in a new level.
            if (_insulatedLevel != RunInfo.LevelIndex)
            {
                _insulated.Clear();
                _insulatedLevel = RunInfo.LevelIndex;
            }
            int actor = Game.ActorNumber(from);
            if (_insulated.ContainsKey(actor))
            {
                Net.SendNotice(from, Notice.Text, 0, "Insulated Cart: already used this level");
                return;
            }
            // Refreshes the cart cache before searching, so carts that appeared since the last
            // scan are found.
            RefreshScene();
            PhysGrabCart best = null;
            // The best distance starts at 36, which is 6 squared, so only carts within 6 units can
            // be chosen.
            float bd = 36f;
            foreach (PhysGrabCart c in _carts)
            {
                if (c == null) continue;
                float d = (c.transform.position - from.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null)
            {
                Net.SendNotice(from, Notice.Text, 0, "Insulated Cart: stand next to a cart");
                return;
            }
            // Maps the actor to the cart. Two actors may insulate the same cart.
            _insulated[actor] = best;
            FieldResearch.HostAdd(best, 6);
            Net.SendNotice(from, Notice.Popup, 0, "Insulated Cart: its valuables lose no value from bumps while it stands still");
        }

        /// <summary>0 while the detector's cart is insulated and standing still, otherwise 1.</summary>
        public float InsulatedLossFactor(Component detector)
        {
            // Returns full loss when nothing is insulated or the entries belong to an earlier
            // level. This check is needed because clearing only happens on the next use.
            if (detector == null || _insulated.Count == 0 || _insulatedLevel != RunInfo.LevelIndex) return 1f;
            if (!Game.Get<bool>(detector, "inCart", false)) return 1f;
            Component cart = Game.Get<Component>(detector, "currentCart", null);
            if (cart == null) return 1f;
            foreach (PhysGrabCart c in _insulated.Values)
            {
                if (c == null || c != cart) continue;
                Rigidbody rb = Game.Get<Rigidbody>(c, "rb") ?? c.GetComponent<Rigidbody>();
                // Returns at the first match. 0.09 is 0.3 squared, so a cart slower than 0.3
                // counts as standing still; a cart with no rigidbody also gives 0.
                return rb != null && rb.linearVelocity.sqrMagnitude >= 0.09f ? 1f : 0f;
            }
            return 1f;
        }

        private void HostCrackVaultX(PlayerAvatar from, int viewId)
        {
            PhotonView view = viewId != 0 ? PhotonView.Find(viewId) : null;
            ValuableObject picked = view != null ? view.GetComponent<ValuableObject>() : null;
            // A valuable resolved from the view is looked up directly. Otherwise the nearest entry
            // of kind 2 within 3.5 units of the sender is used.
            FieldResearch.Special vault = picked != null ? FieldResearch.Find(picked, 2) : FieldResearch.Nearest(from.transform.position, 2, 3.5f);
            if (vault == null || !(vault.Obj is ValuableObject v) || v == null) return;
            // The range check is repeated because the lookup by view has no distance limit.
            if ((v.transform.position - from.transform.position).sqrMagnitude > 3.5f * 3.5f) return;

            // Hold state is kept per vault instance and survives between requests, so cracking is
            // done by repeated requests over time.
            int key = v.GetInstanceID();
            float now = Time.time;
            if (!_vaultHolds.TryGetValue(key, out VaultHold hold))
            {
                hold = new VaultHold { Last = now };
                _vaultHolds[key] = hold;
            }
            // Progress adds the time since the last request, capped at 0.5 per request. A gap over
            // 1.2 s resets it. Requests every 0.3 s need 20 requests, about 6 s; the very first
            // request adds 0.
            float gap = now - hold.Last;
            if (gap > 1.2f) hold.Progress = 0f; // let go too long: start over
            else hold.Progress += Mathf.Min(gap, 0.5f);
            hold.Last = now;
            // Noise is raised at the vault at most once a second, with radius 18, for as long as
            // the hold goes on.
            if (now >= hold.NextNoise)
            {
                hold.NextNoise = now + 1f;
                Investigate(v.transform.position, 18f);
            }
            // Needs 6 s of progress and a set value. Until then, progress is kept, so later
            // requests can still finish the job.
            if (hold.Progress < 6f || !Game.Get<bool>(v, "dollarValueSet", false)) return;

            float before = Game.Get<float>(v, "dollarValueCurrent", 0f);
            // Takes whichever is larger. 1000 becomes max(2200, 3000) = 3000, and 5000 becomes
            // max(11000, 7000) = 11000; the two formulas meet near 1667.
            float after = Mathf.Max(before * 2.2f, before + 2000f);
            Game.SetValuableValue(v, after);
            // The vault is switched to kind 3 and its hold state is dropped, so it cannot be
            // cracked again through this entry.
            FieldResearch.HostSetKind(vault, 3);
            _vaultHolds.Remove(key);
            Research.HostGrantAll(25f, "Vault cracked");
            string who = Game.Get<string>(from, "playerName", "someone");
            foreach (PlayerAvatar p in Game.Players())
                if (p != null) Net.SendNotice(p, Notice.Popup, 0, string.Format("Vault cracked by {0}: now worth ${1:N0}", who, after));
            Plugin.Log.LogInfo(string.Format("[research] vault cracked by {0}: ${1:N0} -> ${2:N0}.", who, before, after));
        }

        // ---- Trailer Hitch -------------------------------------------------
        private static long PairKey(PhysGrabCart a, PhysGrabCart b)
        {
            int ia = a.GetInstanceID(), ib = b.GetInstanceID();
            // The smaller id goes in the high 32 bits and the larger one, cast to uint, goes in
            // the low bits, so (a, b) and (b, a) give the same key.
            return ((long)Mathf.Min(ia, ib) << 32) + (uint)Mathf.Max(ia, ib);
        }

        /// <summary>
        /// A linear scan over all hitches; a cart counts whether it is on either end.
        /// </summary>
        private bool Hitched(PhysGrabCart c)
        {
            foreach (Hitch h in _hitches)
                if (h.CartA == c || h.CartB == c) return true;
            return false;
        }

        /// <summary>Host: join carts that are being moved into place next to each other.</summary>
        public void TickHitchX()
        {
            // Host only, with the hitch unlocked and the level ready; the body then runs at most
            // every 0.25 s.
            if (!Host || !Research.Lobby("trailer_hitch") || !Game.LevelReady()) return;
            float now = Time.time;
            if (now < _hitchNext) return;
            _hitchNext = now + 0.25f;

            // A new level discards all hitches and cooldowns before any other work.
            if (_hitchLevel != RunInfo.LevelIndex) { _hitchLevel = RunInfo.LevelIndex; _hitches.Clear(); _hitchCool.Clear(); }
            RefreshScene();

            // Retire any hitch whose joint died, whose carts drifted too far apart, or whose cart vanished.
            for (int i = _hitches.Count - 1; i >= 0; i--)
            {
                Hitch h = _hitches[i];
                // The joint reference turns null once Unity destroys it after its break force is
                // exceeded.
                bool gone = h.CartA == null || h.CartB == null || h.Joint == null;
                // 16 is 4 squared, so carts more than 4 units apart are unhitched and their joint
                // destroyed.
                if (!gone && (h.CartA.transform.position - h.CartB.transform.position).sqrMagnitude > 16f) { Destroy(h.Joint); gone = true; }
                if (gone)
                {
                    _hitches.RemoveAt(i);
                    if (h.Joint != null) Destroy(h.Joint);
                    FieldResearch.HostRemove(h.CartA, 7);
                    FieldResearch.HostRemove(h.CartB, 7);
                    // A 4 s cooldown on this pair stops the pushing cart from re-hitching at once.
                    // Entries are only cleared on a level change.
                    if (h.CartA != null && h.CartB != null) _hitchCool[PairKey(h.CartA, h.CartB)] = now + 4f; // can't re-hitch sprung carts on the spot
                }
            }

            // Pair up: the cart someone is pushing, next to any cart not already spoken for.
            for (int i = 0; i < _carts.Length; i++)
            {
                // Only a cart held by at least one player starts a hitch; the partner need not be
                // held.
                PhysGrabCart a = _carts[i];
                if (a == null || Hitched(a)) continue;
                PhysGrabObject apgo = Game.Get<PhysGrabObject>(a, "physGrabObject") ?? a.GetComponent<PhysGrabObject>();
                if (apgo == null || apgo.playerGrabbing == null || apgo.playerGrabbing.Count == 0) continue;
                for (int j = 0; j < _carts.Length; j++)
                {
                    if (j == i) continue;
                    PhysGrabCart b = _carts[j];
                    if (b == null || Hitched(b)) continue;
                    float d = Vector3.Distance(a.transform.position, b.transform.position);
                    // Centres must be within 1.9 units.
                    if (d > 1.9f) continue;
                    if (_hitchCool.TryGetValue(PairKey(a, b), out float cd) && now < cd) continue;
                    if (HitchCartsX(a, b, d))
                    {
                        foreach (PhysGrabber g in apgo.playerGrabbing)
                            if (g != null && g.playerAvatar != null)
                                Net.SendNotice(g.playerAvatar, Notice.Popup, 0, "Trailer Hitch: carts hitched. Yank them apart to unhitch.");
                    }
                    // Stops after the first partner in range that is not on cooldown, whether
                    // hitching worked or not. A hitched cart is then skipped by Hitched on later
                    // passes.
                    break;
                }
            }
        }

        private bool HitchCartsX(PhysGrabCart a, PhysGrabCart b, float dist)
        {
            Rigidbody ra = Game.Get<Rigidbody>(a, "rb") ?? a.GetComponent<Rigidbody>();
            Rigidbody rb = Game.Get<Rigidbody>(b, "rb") ?? b.GetComponent<Rigidbody>();
            if (ra == null || rb == null) return false;
            try
            {
                // The joint sits on the first cart and is connected to the second.
                SpringJoint j = ra.gameObject.AddComponent<SpringJoint>();
                // Spring, damper and break force all scale with the second cart's mass, floored at
                // 1.
                float mass = Mathf.Max(1f, rb.mass);
                j.connectedBody = rb;
                j.autoConfigureConnectedAnchor = false;
                j.anchor = Vector3.zero;
                j.connectedAnchor = Vector3.zero;
                j.spring = 60f * mass;
                j.damper = 6f * mass;
                // Limits sit around the present spacing: at 1.5 units apart, the joint allows 1.35
                // to 2.0.
                j.minDistance = Mathf.Max(0f, dist - 0.15f);
                j.maxDistance = dist + 0.5f;
                j.tolerance = 0.05f;
                j.enableCollision = true;
                j.breakForce = 150f * mass;
                // The hitch is recorded inside the try, so an exception leaves it unlisted and
                // returns false.
                _hitches.Add(new Hitch { CartA = a, CartB = b, Joint = j });
            }
            catch (Exception e)
            {
                Game.WarnOnce("Trailer Hitch failed: " + e.GetBaseException().Message);
                return false;
            }
            FieldResearch.HostAdd(a, 7);
            FieldResearch.HostAdd(b, 7);
            Plugin.Log.LogInfo("[research] Trailer Hitch: two carts hitched.");
            return true;
        }

        // ---- Dumbwaiter ----------------------------------------------------
        private static Vector3 ChuteSpot(ExtractionPoint ep)
        {
            // Uses extractionArea's position when it is a GameObject or Component; otherwise it
            // uses the point's own position.
            Vector3 p = ep.transform.position;
            object area = Game.Get<object>(ep, "extractionArea");
            if (area is GameObject g && g != null) p = g.transform.position;
            else if (area is Component c && c != null) p = c.transform.position;
            return p;
        }

        /// <summary>Host: anything of value resting on a closed extraction point ships itself to the open one.</summary>
        public void TickDumbwaiterX()
        {
            if (!Host || !Research.Lobby("dumbwaiter") || !Game.LevelReady()) return;
            float now = Time.time;
            if (now < _chuteNext) return;
            _chuteNext = now + 0.5f;

            // A new level clears used chutes and rest timers, and setting _chuteScan to 0 forces
            // an immediate rescan.
            if (_chuteLevel != RunInfo.LevelIndex) { _chuteLevel = RunInfo.LevelIndex; _chutesUsed.Clear(); _chuteSeen.Clear(); _chuteScan = 0f; }
            if (now >= _chuteScan)
            {
                _chuteScan = now + 3f;
                try { _chuteEps = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None); }
                catch { _chuteEps = Array.Empty<ExtractionPoint>(); }
            }
            // Nothing ships without an open extraction point, and that point is never used as a
            // source.
            if (!OpenExtraction(out ExtractionPoint open) || open == null) { _chuteSeen.Clear(); return; }

            HashSet<int> inArea = new HashSet<int>();
            foreach (ExtractionPoint ep in _chuteEps)
            {
                // Each closed point ships at most one item per level, since it is marked used
                // after a move.
                if (ep == null || ep == open || _chutesUsed.Contains(ep.GetInstanceID())) continue;
                Vector3 spot = ChuteSpot(ep);
                foreach ((ValuableObject v, float val) in Game.Valuables())
                {
                    if (val <= 0f) continue;
                    Vector3 d = v.transform.position - spot;
                    // The pickup zone is a cylinder around the spot: from 0.6 below to 2 above,
                    // with radius 1.3 on the ground plane.
                    if (d.y < -0.6f || d.y > 2f) continue;
                    if (d.x * d.x + d.z * d.z > 1.3f * 1.3f) continue;
                    int key = v.GetInstanceID();
                    inArea.Add(key);
                    PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();
                    // A carried item loses its rest timer, so it must settle again after being
                    // dropped.
                    if (pgo == null || pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) { _chuteSeen.Remove(key); continue; } // being carried
                    // Speed above 0.5 is skipped but the timer is kept.
                    if (pgo.rb != null && pgo.rb.linearVelocity.sqrMagnitude > 0.25f) continue; // still sliding in
                    // The first still sighting only starts the timer, and the item ships 0.9 s
                    // after that if it is still resting and in the zone.
                    if (!_chuteSeen.TryGetValue(key, out float since)) { _chuteSeen[key] = now; continue; }
                    if (now - since < 0.9f) continue; // it has to come to rest on the pad first
                    Vector3 land = LandingSpot(open);
                    try
                    {
                        pgo.OverrideIndestructible(1.5f);
                        pgo.Teleport(land, pgo.transform.rotation);
                        // Velocities are zeroed after the teleport, so the item does not arrive
                        // carrying its old motion.
                        if (pgo.rb != null) { pgo.rb.linearVelocity = Vector3.zero; pgo.rb.angularVelocity = Vector3.zero; }
                    }
                    catch (Exception e) { Game.WarnOnce("Dumbwaiter: couldn't move the item (" + e.GetBaseException().Message + ")"); continue; }
                    // The point is marked used only after a move that threw nothing, so a failure
                    // lets it try again next tick.
                    _chutesUsed.Add(ep.GetInstanceID());
                    _chuteSeen.Remove(key);
                    FieldResearch.HostAdd(ep, 9);
                    Net.SendFx(Fx.DispatchEnd, spot, 1f, 1.2f);
                    Net.SendFx(Fx.DispatchEnd, land, 2f, 2f);
                    foreach (PlayerAvatar p in Game.Players())
                        if (p != null) Net.SendNotice(p, Notice.Text, 0f, string.Format("Dumbwaiter: {0} (${1:N0}) sent to the open extraction", ItemName(v), val));
                    Plugin.Log.LogInfo(string.Format("[research] Dumbwaiter: {0} ${1:N0} sent to the open extraction.", ItemName(v), val));
                    break; // one item per pad
                }
            }
            // An item that left the pads loses its rest timer, so it must settle again if it comes back.
            foreach (int k in new List<int>(_chuteSeen.Keys)) if (!inArea.Contains(k)) _chuteSeen.Remove(k);
        }
    }
}
