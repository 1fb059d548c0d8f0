/*
 * Host-side driving of carts for the Cartwright class, plus a client-side speed log. Each
 * qualifying player gets a follow pilot for the cart he last grabbed, and an Overdrive request
 * plans a NavMesh route from the nearest cart (or every cart in range, for a convoy) to the
 * closest usable extraction point. Pilots live in _pilots, keyed by cart: TickCartFollowTargets
 * and TickPilots decide which pilots to create or drop, Plan builds and checks routes, and
 * DrivePilots writes rigidbody velocities using the fixed time step. StopPilot and ResetPilots end
 * drives, put the wheel materials back and, in StopPilot's case, tell the owner. Optional debug
 * lines and logs show routes, state changes and speeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    // With debug drawing on, each driven cart shows its route in the world for the host: a cyan
    // footprint box around the cart, a green line along the path and yellow marks at the doorway points.
    internal sealed partial class ClassHost : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Starts a fresh debug draw by setting Used to 0, so later VizMark calls overwrite the
        /// lines from the previous draw in order. Marks past Used stay visible until VizEnd hides
        /// them, so a caller draws with VizBegin, then any VizMark calls, then VizEnd.
        /// </summary>
        private void VizBegin(ClassHost.Pilot pl, Vector3 pos)
        {
            // Turning the option off also destroys any lines already drawn for this pilot, rather
            // than just leaving them frozen.
            if (!Plugin.Cfg.CartDebugDraw.Value) { VizClear(pl); return; }
            ClassHost.Viz v = this.VizFor(pl);
            v.Used = 0;
            Transform fwd = pl.Cart.transform;
            // The forward vector is flattened so a tilted cart still gets a level footprint box.
            Vector3 planarFwd = fwd.forward, flatFwd = new Vector3(planarFwd.x, 0f, planarFwd.z);
            Vector3 f = flatFwd.normalized;
            // Cross(up, forward) gives the cart's right side in Unity's left-handed axes; r and f
            // span the footprint.
            Vector3 r = Vector3.Cross(Vector3.up, f);
            // The width includes FitMargin, the same margin Plan adds before pushing corners off
            // walls, so the box shows the room the planner keeps.
            float hw = pl.HalfWidth + FitMargin, hl = pl.HalfLength;
            Vector3 up = Vector3.up * 0.05f;
            // Five points with the last equal to the first close the rectangle; the 0.05 m lift
            // keeps the line from sinking into the floor.
            v.Foot.positionCount = 5;
            v.Foot.SetPositions(new Vector3[] { pos + f * hl + r * hw + up, pos + f * hl - r * hw + up, pos - f * hl - r * hw + up, pos - f * hl + r * hw + up, pos + f * hl + r * hw + up });
            v.Foot.startColor = v.Foot.endColor = Color.cyan;
            v.Path.positionCount = pl.Path.Length;
            for (int k = 0; k < pl.Path.Length; k++) v.Path.SetPosition(k, pl.Path[k] + Vector3.up * 0.1f);
            v.Path.startColor = v.Path.endColor = Color.green;
            // The loop is bounded by both arrays, so a Gate array shorter than the path marks only
            // the points it covers; each doorway point gets a 0.8 m upright post.
            for (int k = 0; k < pl.Path.Length && k < pl.Gate.Length; k++)
                if (pl.Gate[k]) this.VizMark(pl, pl.Path[k], pl.Path[k] + Vector3.up * 0.8f, Color.yellow);
        }

        // One mark line, reusing the lines of the previous draw; capped so a broken route cannot flood the scene.
        private void VizMark(ClassHost.Pilot pl, Vector3 a, Vector3 b, Color c)
        {
            if (!Plugin.Cfg.CartDebugDraw.Value) return;
            ClassHost.Viz v = this.VizFor(pl);
            // A new line is made only once every pooled line is in use this draw; at 40 lines
            // further marks are dropped silently.
            if (v.Used >= v.Marks.Count)
            {
                if (v.Marks.Count >= 40) return; // a broken scan must not draw thousands of lines
                v.Marks.Add(NewLine(v.Root.transform, 0.025f));
            }
            // Post-increment: the line at the old Used index is taken and Used moves past it.
            LineRenderer l = v.Marks[v.Used++];
            l.enabled = true;
            l.positionCount = 2;
            l.SetPosition(0, a);
            l.SetPosition(1, b);
            l.startColor = l.endColor = c;
        }

        // Marks not reused by this draw are hidden.
        private void VizEnd(ClassHost.Pilot pl)
        {
            // A pilot that was never drawn has nothing to hide.
            if (!this._viz.TryGetValue(pl, out ClassHost.Viz v)) return;
            // The null check covers lines already destroyed with their scene.
            for (int k = v.Used; k < v.Marks.Count; k++) if (v.Marks[k] != null) v.Marks[k].enabled = false;
        }

        // A cart that has been dropped: take the lifeline away.
        private void VizClear(ClassHost.Pilot pl)
        {
            if (!this._viz.TryGetValue(pl, out ClassHost.Viz v)) return;
            // The mark lines are created under Root, so destroying Root takes them along with it.
            if (v.Root != null) Object.Destroy(v.Root);
            this._viz.Remove(pl);
        }

        // Scene unload: the lines die with the scene anyway, but the references must not.
        private void VizClearAll()
        {
            // Every pilot's Root is destroyed, then the map is emptied, so no entry keeps pointing
            // at a dead object.
            foreach (ClassHost.Viz v in this._viz.Values) if (v.Root != null) Object.Destroy(v.Root);
            this._viz.Clear();
        }

        /// <summary>
        /// Read from the config on each use, so switching diagnostics on or off takes effect
        /// immediately.
        /// </summary>
        private static bool Diag { get { return Plugin.Cfg.AbilityDiagnostics.Value; } }
        private static void DiagLog(string msg) { if (Diag) Plugin.Log.LogInfo("[ability] " + msg); }

        // ---- Cartwright: carts follow their player's command ----

        // Each Cartwright with the follow passive gets a pilot for the cart he last grabbed; pilots whose
        // owner no longer qualifies, or whose owner turned following off, are released.
        private void TickCartFollowTargets(List<PlayerAvatar> players)
        {
            // First pass: attach or re-own a pilot for each qualifying Cartwright's last cart.
            // Second pass: collect pilots that no longer qualify into _pilotGone and stop them
            // afterwards, because StopPilot removes from _pilots and the dictionary cannot change
            // while it is being enumerated.
            foreach (PlayerAvatar pl in players)
            {
                if (pl == null || ClassStats.ClassOf(pl) != "cartwright") continue;
                // The stat is clamped to 0..20 first, so zero and negative levels both skip the
                // player.
                if (Mathf.Clamp(ClassStats.Get(pl, "cartwright.follow"), 0f, 20f) <= 0f) continue; // passive at level 0
                if (this._followOff.Contains(Game.ActorNumber(pl))) continue;
                if (!this._lastCart.TryGetValue(Game.ActorNumber(pl), out PhysGrabCart cart) || cart == null) continue;
                // The owner of a driven cart stays the Cartwright even after his own hand lets go.
                if (this._pilots.TryGetValue(cart, out ClassHost.Pilot existing)) { if (existing.State != ClassHost.CartSt.Overdrive && existing.Owner != pl) { existing.Owner = pl; existing.AwaitOwner = false; this.CartLog(existing, "follow owner now " + Game.Get<string>(pl, "playerName", "?")); } continue; }
                ClassHost.Pilot np = this.NewPilot(cart, pl);
                // NewPilot returns null for a cart without a Rigidbody; nothing is stored and the
                // same check repeats on the next tick.
                if (np != null) { this._pilots[cart] = np; this.CartLog(np, "follow on for " + Game.Get<string>(pl, "playerName", "?") + " (Idle until it needs to move)"); }
            }
            // _pilotGone is a shared buffer, also used by TickPilots, so it is cleared before each
            // use.
            this._pilotGone.Clear();
            foreach (KeyValuePair<PhysGrabCart, ClassHost.Pilot> kv in this._pilots)
            {
                ClassHost.Pilot pl = kv.Value;
                if (pl.State == ClassHost.CartSt.Overdrive) continue; // until it arrives, or dies on the way
                // A pilot whose owner turned following off is handed to BeginFollowOff instead of
                // being stopped here.
                if (pl.Owner != null && this._followOff.Contains(Game.ActorNumber(pl.Owner))) { this.BeginFollowOff(pl); continue; }
                // A pilot is dropped when its owner is null, left the player list, changed class,
                // has the follow stat at 0 or below, or last grabbed a different cart.
                if (pl.Owner == null || !players.Contains(pl.Owner) || ClassStats.ClassOf(pl.Owner) != "cartwright"
                    || ClassStats.Get(pl.Owner, "cartwright.follow") <= 0f || !this._lastCart.TryGetValue(Game.ActorNumber(pl.Owner), out PhysGrabCart last) || last != kv.Key)
                { this._pilotGone.Add(kv.Key); continue; }
            }
            foreach (PhysGrabCart cart in this._pilotGone) this.StopPilot(cart, "");
        }


        // A new pilot for a cart: its starting progress point and its measured size and load.
        private ClassHost.Pilot NewPilot(PhysGrabCart cart, PlayerAvatar owner)
        {
            // Without a Rigidbody there is nothing to drive, so no pilot is made.
            Rigidbody rb = cart.GetComponent<Rigidbody>();
            if (rb == null) return null;
            ClassHost.Pilot pl = new ClassHost.Pilot { Cart = cart, Rb = rb, Pgo = cart.GetComponent<PhysGrabObject>(), Owner = owner };
            // Progress tracking starts from where the cart stands at creation time.
            pl.ProgressPos = cart.transform.position;
            pl.ProgressAt = Time.time;
            // Size and load are measured once here; ComputeLoad also sets the next time the load
            // is due for re-measuring.
            this.ComputeLoad(pl);
            return pl;
        }

        /// <summary>
        /// Handles an Overdrive request: finds carts within radius of pos, keeps only the nearest
        /// unless convoy is set, plans a route to an extraction point for each and switches each
        /// one with a valid route to Overdrive. The requester is refused only when no cart at all
        /// launches, with the first failure reason met.
        /// </summary>
        private void StartDrive(PlayerAvatar from, Vector3 pos, float radius, float seconds, float speedMult, bool convoy)
        {
            // The cart and extraction arrays are refreshed first, so the counts logged and the
            // range search below use the current scene.
            this.RefreshScene();
            DiagLog(string.Format("host: Overdrive request from {0} - radius {1:0.#}m, {2:0}s, speed x{3:0.##}, convoy {4}, {5} cart(s) in the level, {6} extraction point(s)",
                Game.Get<string>(from, "playerName", "?"), radius, seconds, speedMult, convoy, this._carts.Length, this._extractions.Length));
            List<PhysGrabCart> inRange = new List<PhysGrabCart>();
            foreach (PhysGrabCart c in this._carts)
                if (c != null && (c.transform.position - pos).sqrMagnitude <= radius * radius) inRange.Add(c);
            if (inRange.Count == 0) { DiagLog("host: refused - no cart in range"); this.Refuse(from, "No cart nearby"); return; }
            // Sorted nearest first, so a single-cart request takes the closest one.
            inRange.Sort((a, b) => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude));
            // With at least one cart in the list, this leaves exactly the nearest.
            if (!convoy) inRange.RemoveRange(1, inRange.Count - 1);
            // failed keeps only the first reason met; later reasons are ignored.
            string failed = ""; int launched = 0;
            foreach (PhysGrabCart c in inRange)
            {
                PhysGrabObject pgo = c.GetComponent<PhysGrabObject>();
                // A cart someone is holding cannot be launched and is skipped.
                if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) { if (failed == "") failed = "Cart is being held - let go first"; continue; }
                Vector3? target = this.PickExtraction(c.transform.position);
                if (target == null) { if (failed == "") failed = "No extraction point found"; continue; }
                // A cart already followed reuses its pilot; otherwise a new pilot owned by the
                // requester is made. When TryGetValue fails, existing is null, which marks the
                // new-pilot case below.
                ClassHost.Pilot pl = this._pilots.TryGetValue(c, out ClassHost.Pilot existing) ? existing : this.NewPilot(c, from);
                if (pl == null) continue;
                // Kept so a failed plan leaves an existing pilot as it was; a new pilot that fails
                // is never stored in _pilots.
                PlayerAvatar prevOwner = pl.Owner; Vector3 prevTarget = pl.Target; Vector3[] prevPath = pl.Path;
                pl.Owner = from;
                this.ComputeLoad(pl); // measure the cart and its load before planning
                // Plan returns "" on success and an error text otherwise.
                string err = this.Plan(pl, target.Value);
                if (err != "")
                {
                    DiagLog("host: cart route failed - " + err);
                    if (failed == "") failed = err;
                    if (existing != null) { pl.Owner = prevOwner; pl.Target = prevTarget; pl.Path = prevPath; } // an existing pilot gets its owner and target back
                    continue;
                }
                // SetState clears Path when a pilot leaves Overdrive, so the fresh route is held
                // aside and written back after the state change.
                Vector3[] driven = pl.Path;
                this.SetState(pl, ClassHost.CartSt.Overdrive, "Overdrive by " + Game.Get<string>(from, "playerName", "?"));
                pl.Path = driven; // keep the route just planned
                pl.AwaitOwner = false;
                pl.Target = target.Value;
                // Speed is config speed × SprintRef of the requester × speedMult clamped to 0.5..3
                // × talent factor, capped at CartMaxSpeed. Example: 4 × 1.5 × 3 (a request of 5
                // clamps to 3) × 1 = 18, cut to a max speed of 8.
                pl.BaseSpeed = Mathf.Min(Plugin.Cfg.CartOverdriveSpeed.Value * SprintRef(from) * Mathf.Clamp(speedMult, 0.5f, 3f) * CartTalentMult(from, false), Plugin.Cfg.CartMaxSpeed.Value);
                pl.TopSpeed = pl.BaseSpeed;
                // The drive length is clamped to 5..120 s, so a request of 200 s ends after 120 s.
                pl.End = Time.time + Mathf.Clamp(seconds, 5f, 120f);
                // Reroute count and stuck timer start fresh for each drive.
                pl.Reroutes = 0;
                pl.StuckUntil = 0f;
                this._pilots[c] = pl;
                launched++;
                DiagLog(string.Format("host: Overdrive launched - {0} path points, load {1:0.#}kg, {2:0.##}m wide x {3:0.##}m tall",
                    pl.Path.Length, pl.LoadMass, pl.HalfWidth * 2f, pl.Height));
            }
            // Partial success in a convoy is not reported; a refusal goes out only when launched
            // stays 0.
            if (launched == 0) this.Refuse(from, failed == "" ? "No safe route" : failed);
        }

        /// <summary>
        /// Returns the nearest usable extraction point, or when none is usable, the nearest point
        /// of any kind. Points without an ExtractionPoint component count as usable. The result is
        /// null only when every transform is null or the array is empty.
        /// </summary>
        private Vector3? PickExtraction(Vector3 from)
        {
            Vector3? best = null, any = null; float bestSq = float.MaxValue, anySq = float.MaxValue;
            foreach (Transform t in this._extractions)
            {
                if (t == null) continue;
                float d = (t.position - from).sqrMagnitude;
                if (d < anySq) { anySq = d; any = t.position; }
                ExtractionPoint ep = t.GetComponent<ExtractionPoint>();
                if (ep != null) // locked, spent, or already full are not places to drive a cart to
                {
                    if (Game.Get<bool>(ep, "isLocked", false)) continue;
                    // The state is compared by its name, so it works whatever type the field
                    // holds.
                    string st = Game.Get<object>(ep, "currentState", null)?.ToString() ?? "";
                    if (st == "Complete" || st == "Surplus" || st == "TaxReturn") continue;
                }
                if (d < bestSq) { bestSq = d; best = t.position; }
            }
            return best ?? any;
        }

        // A level change destroys every cart, but not the dictionary. End any drive, put the physics
        // back where the cart still lives, and drop all pilots and their lines.
        private void ResetPilots()
        {
            // Pilots whose cart is already destroyed are skipped, but still cleared with the rest;
            // no state is sent to owners here.
            foreach (ClassHost.Pilot pl in this._pilots.Values)
            {
                if (pl.Cart == null || pl.Rb == null) continue;
                // Overdrive ends before physics is restored, so its state change and HUD text
                // still run against a live cart.
                if (pl.State == ClassHost.CartSt.Overdrive) this.EndOverdrive(pl, "level changed");
                this.RestorePhysics(pl);
            }
            this._pilots.Clear();
            this.VizClearAll();
        }

        // ---- Cart lifecycle (host) ----

        // A cart is no longer driven: end its drive, put the physics back and tell the clients.
        private void StopPilot(PhysGrabCart cart, string finalState)
        {
            // Steps run in order: end any Overdrive, set Idle, restore wheel materials, send
            // finalState to the owner, log, remove the lines, remove the entry.
            if (!this._pilots.TryGetValue(cart, out ClassHost.Pilot pl)) return;
            if (pl.State == ClassHost.CartSt.Overdrive) this.EndOverdrive(pl, "stopped");
            // The empty hud makes SetState fall back to HudText for Idle.
            this.SetState(pl, ClassHost.CartSt.Idle, "no longer driven", "");
            this.RestorePhysics(pl);
            // An empty finalState is sent like any other text, unless the last sent state was
            // already empty.
            this.SendCartState(pl, finalState);
            this.CartLog(pl, "dropped: a normal cart again");
            VizClear(pl);
            this._pilots.Remove(cart);
        }

        // ---- Cart state machine (host) ----

        private void SetState(ClassHost.Pilot pl, ClassHost.CartSt to, string why, string hud = "")
        {
            // Leaving Overdrive clears all route and drive fields; leaving Stuck clears its timer
            // and reroute count. Following and Overdrive send HUD text only when some is given;
            // every other state calls Halt, with HudText computed after State is set. Halt runs
            // even when the state does not change; only the log line needs a change.
            ClassHost.CartSt from = pl.State;
            if (from != to)
            {
                if (from == ClassHost.CartSt.Overdrive) { pl.End = 0f; pl.Target = Vector3.zero; pl.PlannedFor = Vector3.zero; pl.Path = Array.Empty<Vector3>(); pl.Reroutes = 0; pl.StuckUntil = 0f; pl.BackUntil = 0f; pl.Blocked = false; pl.WaitSince = -1f; }
                if (from == ClassHost.CartSt.Stuck) { pl.StuckUntil = 0f; pl.Reroutes = 0; }
                pl.State = to;
            }
            switch (to)
            {
                case ClassHost.CartSt.Following:
                case ClassHost.CartSt.Overdrive: if (hud != "") this.SendCartState(pl, hud); break;
                default: this.Halt(pl, hud != "" ? hud : HudText(pl)); break;
            }
            if (from != to) this.CartLog(pl, from + " -> " + to + " (" + why + ")");
        }

        /// <summary>
        /// Text for the owner's HUD per state; Idle reads "parked" when AwaitOwner is set, "ready
        /// to follow" when there is an owner, and plain "idle" otherwise.
        /// </summary>
        private static string HudText(ClassHost.Pilot pl)
        {
            switch (pl.State)
            {
                case ClassHost.CartSt.Idle: return pl.AwaitOwner ? "parked - push it or walk up to it" : pl.Owner != null ? "ready to follow" : "idle";
                case ClassHost.CartSt.Following: return pl.GoalHud != "" ? pl.GoalHud : "following";
                case ClassHost.CartSt.Paused: return "paused (held)";
                case ClassHost.CartSt.Overdrive: return "overdrive";
                case ClassHost.CartSt.Stuck: return "stuck";
                default: return "";
            }
        }

        // The ride is over. The cart goes back to the follow passive of its Cartwright if there is
        // one; otherwise its pilot is removed.
        private void EndOverdrive(ClassHost.Pilot pl, string why)
        {
            // Does nothing unless the pilot is in Overdrive, so a second call for the same drive
            // is harmless.
            if (pl.State != ClassHost.CartSt.Overdrive) return;
            PlayerAvatar pilot = pl.Owner;
            bool arrived = why == "arrived";
            // A contract event counts only when the cart arrived and carried cargo at its last
            // load measurement.
            if (arrived && pl.Cargo.Count > 0) ContractHost.NoteClassEvent(pilot, "cartwright", 1f);
            this.SetState(pl, ClassHost.CartSt.Idle, "Overdrive ended: " + why, arrived ? "parked at extraction" : "overdrive ended (" + why + ")");
            PlayerAvatar follow = this.FollowOwnerOf(pl.Cart);
            // With no follow owner the pilot is flagged for removal; TickPilots stops it on its
            // next pass.
            if (follow == null) { pl.Remove = true; return; }
            // An arrived cart waits at the extraction (AwaitOwner) rather than following right
            // away.
            pl.Owner = follow; pl.FollowOff = false; pl.AwaitOwner = arrived;
            // SentState only remembers the text, not who got it, so clearing it forces the state
            // through to a new owner even if the text is the same.
            if (follow != pilot) { pl.SentState = ""; this.SendCartState(pl, ClassHost.HudText(pl)); }
            this.CartLog(pl, "handed back to the follow passive of " + Game.Get<string>(follow, "playerName", "?") + (arrived ? ", waiting at the extraction" : ""));
        }

        // The Cartwright whose hand last held this cart, if his passive is still on and he is in the round.
        private PlayerAvatar FollowOwnerOf(PhysGrabCart cart)
        {
            // Checks every actor whose last cart is this one, skipping those with following off,
            // and returns the first who is in the round as a Cartwright with the follow stat above
            // 0; dictionary order decides which one wins when several match.
            foreach (KeyValuePair<int, PhysGrabCart> kv in this._lastCart)
            {
                if (kv.Value != cart || this._followOff.Contains(kv.Key)) continue;
                foreach (PlayerAvatar q in Game.Players())
                    if (q != null && Game.ActorNumber(q) == kv.Key && ClassStats.ClassOf(q) == "cartwright" && ClassStats.Get(q, "cartwright.follow") > 0f) return q;
            }
            return null;
        }

        /// <summary>
        /// Writes one state line for a cart when diagnostics or the speed log are on. All reads sit
        /// inside a try, so a failure still logs the event with the error text.
        /// </summary>
        private void CartLog(ClassHost.Pilot pl, string what)
        {
            if (!Diag && !Plugin.Cfg.CartSpeedLog.Value) return;
            try
            {
                Rigidbody rb = pl.Rb;
                StringBuilder who = new StringBuilder();
                // Lists the actor numbers whose last cart is this one, comma-separated, with no
                // comma before the first.
                foreach (KeyValuePair<int, PhysGrabCart> kv in this._lastCart) if (kv.Value == pl.Cart) { who.Append(who.Length == 0 ? "" : ","); who.Append(kv.Key); }
                // The physics material on the cart's wheel colliders.
                string floor = "?";
                List<Collider> capsules = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
                // Unity names copied materials with an " (Instance)" suffix; it is stripped so the
                // log shows the base material name.
                if (capsules != null && capsules.Count > 0 && capsules[0] != null && capsules[0].material != null)
                    floor = capsules[0].material.name.Replace(" (Instance)", "");
                // The network owner of the cart and its distance to the nearest extraction point.
                PhotonView nv = pl.Cart.GetComponent<PhotonView>();
                // near stays at MaxValue when no extraction transform exists, which prints as
                // "none".
                float near = float.MaxValue;
                foreach (Transform t in this._extractions) if (t != null) near = Mathf.Min(near, Vector3.Distance(t.position, pl.Cart.transform.position));
                Plugin.Log.LogInfo(string.Format("[cart state] {0}: {1} | state {2}{3}, owner {4}, follow link from actor(s) [{5}], " +
                    "game state {6}, kinematic {7}, mass {8:0.#}, drag {9:0.##}, constraints {10}, wheels {11}, brakes off {12}, net owner {13}, held {14}, " +
                    "route {15}/{16}, nearest extraction {17}", pl.Cart.name, what, pl.State, pl.AwaitOwner ? " (waiting for its Cartwright)" : "",
                    pl.Owner != null ? Game.Get<string>(pl.Owner, "playerName", "?") : "none", who,
                    Game.Get<object>(pl.Cart, "currentState", null), rb != null && rb.isKinematic, rb != null ? rb.mass : 0f,
                    rb != null ? Drag(rb) : -1f, rb != null ? rb.constraints.ToString() : "?", floor, pl.BrakesOff,
                    nv != null ? nv.OwnerActorNr.ToString() : "?", pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0,
                    pl.Index, pl.Path.Length, near < float.MaxValue ? near.ToString("0.0") + "m" : "none"));
            }
            catch (Exception e) { Plugin.Log.LogInfo("[cart state] " + what + " (details failed: " + e.GetBaseException().Message + ")"); }
        }

        /// <summary>
        /// Measures the cart in its own local frame: the bounds of its solid, enabled colliders
        /// give the empty width and height, then each cargo item's colliders widen the same bounds
        /// for the loaded size. _colBuf is reused for each GetComponentsInChildren call, which
        /// refills the list each time.
        /// </summary>
        private void ComputeLoad(ClassHost.Pilot pl)
        {
            pl.NextLoad = Time.time + 1f;
            Transform T = pl.Cart.transform;
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            pl.Cart.GetComponentsInChildren<Collider>(this._colBuf);
            foreach (Collider c in this._colBuf) if (c != null && c.enabled && !c.isTrigger) AddLocalBounds(c, T, ref lo, ref hi);
            // lo.x > hi.x means no collider was added; a default box 1.2 m wide, 1 m tall and 1.6
            // m long is used instead.
            if (lo.x > hi.x) { lo = new Vector3(-0.6f, 0f, -0.8f); hi = new Vector3(0.6f, 1f, 0.8f); }
            float cartTop = hi.y;
            // Half width is taken from the farther side, so off-centre bounds give a symmetric
            // width: lo.x -0.5, hi.x 0.7 gives 0.7.
            pl.EmptyHalfWidth = Mathf.Max(Mathf.Abs(lo.x), Mathf.Abs(hi.x));
            pl.EmptyHeight = hi.y - lo.y;
            // The cargo list and mass are rebuilt from scratch on each measurement.
            pl.Cargo.Clear(); pl.LoadMass = 0f;
            List<PhysGrabObject> items = Game.Get<List<PhysGrabObject>>(pl.Cart, "itemsInCart", null);
            if (items != null)
                foreach (PhysGrabObject it in items)
                {
                    if (it == null || it.rb == null) continue;
                    // Items the cart lists but which are not inside its box add neither mass nor
                    // size.
                    if (!InCartBox(pl, it)) continue; // friend hanging off a bumper, held item overhead, etc.
                    pl.Cargo.Add(it); pl.LoadMass += it.rb.mass;
                    it.GetComponentsInChildren<Collider>(this._colBuf);
                    foreach (Collider c in this._colBuf) if (c != null && c.enabled && !c.isTrigger) AddLocalBounds(c, T, ref lo, ref hi);
                }
            // The loaded sizes include cargo bounds; length uses the same farther-side rule as
            // width.
            pl.HalfWidth = Mathf.Max(Mathf.Abs(lo.x), Mathf.Abs(hi.x));
            pl.HalfLength = Mathf.Max(Mathf.Abs(lo.z), Mathf.Abs(hi.z));
            pl.Height = Mathf.Max(hi.y, cartTop) - lo.y;
        }

        // The cart's own item list is only loosely fenced. An item counts as cargo when its centre of
        // mass lies within the cart's 'inCart' box; a cart without that box counts every item.
        private const float InCartHalf = 0.6f;
        /// <summary>
        /// Positions are compared in the box's local space, which includes its scale. Example: an
        /// item at local (0.3, 0.7, 0) fails, since 0.7 &gt; 0.6 on y.
        /// </summary>
        private static bool InCartBox(ClassHost.Pilot pl, PhysGrabObject it)
        {
            Transform box = Game.Get<Transform>(pl.Cart, "inCart", null);
            if (box == null || it.rb == null) return true;
            Vector3 pos = box.InverseTransformPoint(it.rb.worldCenterOfMass);
            return Mathf.Abs(pos.x) <= InCartHalf && Mathf.Abs(pos.y) <= InCartHalf && Mathf.Abs(pos.z) <= InCartHalf;
        }


        // ---- Route planning ----

        // Colliders that belong to the cart itself or to its cargo.
        private bool IsSelfOrCargo(ClassHost.Pilot pl, Collider c)
        {
            // A null collider counts as self, so sweeps ignore it.
            if (c == null) return true;
            if (c.GetComponentInParent<PhysGrabCart>() == pl.Cart) return true;
            PhysGrabObject pgo = c.GetComponentInParent<PhysGrabObject>();
            return pgo != null && pl.Cargo.Contains(pgo);
        }

        // NavMesh route → corners pushed off the walls → doorway centering → clearance check. Returns ""
        // on success; on failure pl.Path is left untouched so a follow-cart keeps what it has been driving.
        private string Plan(ClassHost.Pilot pl, Vector3 target)
        {
            // PathAt and PlannedFor are set even when planning fails. The cart must be within 3 m
            // of the NavMesh and the target within 4 m.
            pl.PathAt = Time.time; pl.PlannedFor = target; pl.Blocked = false;
            if (!NavMesh.SamplePosition(pl.Cart.transform.position, out NavMeshHit from, 3f, NavMesh.AllAreas))
                return "No safe route (the cart isn't on walkable ground)";
            if (!NavMesh.SamplePosition(target, out NavMeshHit to, 4f, NavMesh.AllAreas))
                return "No safe route to that spot";
            // One NavMeshPath is kept and reused for every plan.
            if (this._navPath == null) this._navPath = new NavMeshPath();
            if (!NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, this._navPath) || this._navPath.status != NavMeshPathStatus.PathComplete)
                return "No safe route";
            Vector3[] corners = this._navPath.corners;
            if (corners.Length < 2) return "No safe route";
            float needAirborne = pl.HalfWidth + ClassHost.FitMargin + 0.1f;
            // Corners after the start that lie closer to a NavMesh edge than needAirborne are
            // pushed away by the shortfall and snapped back onto the mesh within 0.6 m. Example:
            // needAirborne 1.0 and an edge 0.3 m away moves the corner 0.7 m. The push happens
            // only when WallDist toward the edge reports at least edge distance + 0.6 m.
            for (int i = 1; i < corners.Length; i++)
            {
                if (!NavMesh.FindClosestEdge(corners[i], out NavMeshHit edge, NavMesh.AllAreas) || edge.distance >= needAirborne) continue;
                Vector3 away = corners[i] - edge.position; away.y = 0f;
                // A corner lying right on the edge has no usable offset, so the edge normal gives
                // the push direction.
                if (away.sqrMagnitude < 0.0001f) away = new Vector3(edge.normal.x, 0f, edge.normal.z);
                if (this.WallDist(pl, corners[i], -away.normalized, edge.distance + 0.6f) < edge.distance + 0.6f) continue;
                if (NavMesh.SamplePosition(corners[i] + away.normalized * (needAirborne - edge.distance), out NavMeshHit moved, 0.6f, NavMesh.AllAreas)) corners[i] = moved.position;
            }
            // CenterThroughOpenings builds the final point list and its doorway flags, or returns
            // an error text.
            string bad = this.CenterThroughOpenings(pl, corners, out Vector3[] built, out bool[] gates);
            if (bad != "") return bad;
            // The sweep first uses the loaded size; if that fails, a second sweep with the empty
            // size decides the message: a pass with the empty size means the load is what does not
            // fit. Widths shrink by 0.15 m with a 0.2 m floor: 0.8 becomes 0.65, 0.3 becomes 0.2.
            if (!this.RouteClear(pl, built, Mathf.Max(0.2f, pl.HalfWidth - 0.15f), pl.Height))
            {
                if (!this.RouteClear(pl, built, Mathf.Max(0.2f, pl.EmptyHalfWidth - 0.15f), pl.EmptyHeight))
                    return "No safe route (too tight for the cart)";
                return "Load too big for this route";
            }
            // Index starts at 1 because point 0 is where the cart already is.
            pl.Path = built; pl.Gate = gates; pl.Index = 1;
            return "";
        }

        // Second opinion on a finished route: a box sweep along every segment. Anything that is not
        // the cart or its cargo and cannot be pushed aside kills the route.
        private bool RouteClear(ClassHost.Pilot pl, Vector3[] corners, float halfWidth, float height)
        {
            // The box is centred at height/2 + 0.15 with a half height of height/2 - 0.15, so it
            // spans 0.3 m above the route up to height. Example: height 1.2 gives centre 0.75 and
            // half 0.45, covering 0.3..1.2, so low floor bumps are not hits. The 0.1 m half depth
            // makes it a thin slab swept along each segment.
            Vector3 half = new Vector3(Mathf.Max(0.2f, halfWidth), Mathf.Max(0.2f, height / 2f - 0.15f), 0.1f);
            for (int s = 0; s < corners.Length - 1; s++)
            {
                Vector3 start = corners[s] + Vector3.up * (height / 2f + 0.15f);
                Vector3 dir = corners[s + 1] + Vector3.up * (height / 2f + 0.15f) - start;
                float len = dir.magnitude;
                // Segments shorter than 5 cm are skipped; they also give no stable direction.
                if (len < 0.05f) continue;
                dir /= len;
                // The box is turned to face the flat segment direction; a purely vertical segment
                // falls back to world forward.
                Quaternion rot = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z).sqrMagnitude > 0.0001f ? new Vector3(dir.x, 0f, dir.z) : Vector3.forward);
                // _rayHits is a shared buffer; BoxCastNonAlloc returns at most as many hits as it
                // holds.
                int n = Physics.BoxCastNonAlloc(start, half, dir, _rayHits, rot, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = _rayHits[i].collider;
                    // Hits at distance 0 are colliders already overlapping the box at its start;
                    // these are skipped along with self, cargo and pushable objects.
                    if (c == null || this.IsSelfOrCargo(pl, c) || ClassHost.IsMovable(c) || _rayHits[i].distance <= 0f) continue;
                    return false;
                }
            }
            return true;
        }

        // Non-kinematic bodies, grabbable objects, players, enemies and hinged doors can be pushed
        // aside; level geometry cannot.
        private static bool IsMovable(Collider c)
        {
            // The first term covers any dynamic rigidbody; the rest count by component on the
            // collider or a parent, even when kinematic.
            return (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) || c.GetComponentInParent<PhysGrabObject>() != null || c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<EnemyRigidbody>() != null || c.GetComponentInParent<PhysGrabHinge>() != null;
        }

        // Ticks every pilot; those whose cart is gone or that asked to be removed are stopped.
        private void TickPilots(float now)
        {
            // Pilots with a destroyed cart or a lost Rigidbody, or that set Remove while ticking,
            // are collected and handled after the loop, since stopping edits _pilots.
            this._pilotGone.Clear();
            foreach (KeyValuePair<PhysGrabCart, ClassHost.Pilot> kv in this._pilots)
            {
                ClassHost.Pilot pl = kv.Value;
                // kv.Key == null uses Unity's destroyed-object equality, so a destroyed cart reads
                // as null while its entry remains.
                if (kv.Key == null || pl.Rb == null) { this._pilotGone.Add(kv.Key); continue; }
                this.TickPilot(pl, now);
                if (pl.Remove) this._pilotGone.Add(kv.Key);
            }
            // A destroyed cart triggers a full scan for null keys; with several destroyed carts
            // later scans find nothing left. Others are stopped with their last sent state as
            // finalState, so SendCartState sends nothing and the owner's last HUD text stays.
            foreach (PhysGrabCart gone in this._pilotGone)
                if (gone == null) this.RemoveNullPilots();
                else this.StopPilot(gone, this._pilots.TryGetValue(gone, out ClassHost.Pilot p) ? p.SentState : "");
        }

        // A merged-away cart is destroyed without any cleanup running, so its entry goes null rather
        // than leaving with it.
        private void RemoveNullPilots()
        {
            // Destroyed keys are collected first, then removed, as the key collection cannot
            // change while enumerated.
            List<PhysGrabCart> gone = new List<PhysGrabCart>();
            foreach (PhysGrabCart c in this._pilots.Keys) if (c == null) gone.Add(c);
            foreach (PhysGrabCart c in gone) this._pilots.Remove(c);
        }

        /// <summary>
        /// Client-only: every 0.5 s, each cart's flat speed is estimated from its position change
        /// since the last sample. Example: 1.5 m in 0.5 s logs 3.00 m/s; speeds of 0.3 m/s or less
        /// are not logged.
        /// </summary>
        void TickClientCartLog()
        {
            if (!Plugin.Cfg.CartSpeedLog.Value || Host || !Game.InLevel() || Time.time < _clientLogAt) return;
            _clientLogAt = Time.time + 0.5f;
            RefreshScene();
            foreach (var cart in _carts)
            {
                if (cart == null) continue;
                var now = cart.transform.position;
                // A cart's first sample only stores its position and time; the guard on elapsed
                // time avoids dividing by a near-zero interval.
                if (_seenCarts.TryGetValue(cart, out var before) && Time.time - before.At > 0.01f)
                {
                    var d = now - before.Pos; d.y = 0f;
                    var meters = d.magnitude / (Time.time - before.At);
                    if (meters > 0.3f) Plugin.Log.LogInfo($"[cart speed] client view: {cart.name} moving {meters:0.00} m/s");
                }
                _seenCarts[cart] = (now, Time.time);
            }
        }

        // --- cart driving ---------------------------------------------------------
        void DrivePilots()
        {
            // Per fixed step, each moving pilot gets a wanted speed, ramped with the pilot's
            // accel/decel, plus a boost that makes up the shortfall against real speed; the
            // horizontal velocity is moved toward that and the cart is turned to face its motion.
            // Destroyed, stopped, kinematic or held carts are left to physics.
            var dt = Time.fixedDeltaTime;
            foreach (var pr in _pilots)
            {
                var pl = pr.Value;
                if (pr.Key == null || pl.Rb == null || !pl.Moving || pl.Rb.isKinematic) continue;
                if (pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0) continue;   // a player has hold of it
                var pos = pl.Cart.transform.position;
                Vector3 dir;
                float want;
                // While BackUntil lies ahead, the cart backs along BackDir at a fixed 0.8 m/s,
                // ignoring the path.
                if (Time.time < pl.BackUntil)
                {
                    dir = pl.BackDir;
                    want = 0.8f;
                }
                else
                {
                    // With no path, nothing is written this step and the cart coasts.
                    if (pl.Path.Length == 0) continue;
                    // Points within about 0.89 m (0.8 squared) on the flat are passed; the last
                    // point is never skipped.
                    while (pl.Index < pl.Path.Length - 1
                           && new Vector3(pl.Path[pl.Index].x - pos.x, 0f, pl.Path[pl.Index].z - pos.z).sqrMagnitude < 0.8f)
                        pl.Index++;
                    dir = SteerDir(pl, pos);
                    // Cross(up, dir) points to dir's right, so a positive nudge steers right; the
                    // nudge fades at 1.5 per second.
                    if (Mathf.Abs(pl.Nudge) > 0.01f) dir = (dir + Vector3.Cross(Vector3.up, dir) * pl.Nudge).normalized;
                    pl.Nudge = Mathf.MoveTowards(pl.Nudge, 0f, 1.5f * dt);
                    want = pl.BaseSpeed * LoadFactor(pl) * pl.SpeedLimit;
                    if (pl.Mode == PilotMode.Overdrive)
                    {
                        // Ease off in time to stop at the end of the path.
                        var left = pl.Path[pl.Path.Length - 1] - pos; left.y = 0f;
                        // The braking curve v = sqrt(0.25 + 2·decel·d), with d the flat distance
                        // beyond ArriveDist, lets the cart stop at the end. Example: decel 4 and d
                        // 3 give sqrt(24.25) ≈ 4.9 m/s; at ArriveDist it falls to 0.5 m/s.
                        want = Mathf.Min(want, Mathf.Sqrt(0.25f + 2f * Decel(pl) * Mathf.Max(0f, left.magnitude - ArriveDist)));
                    }
                }
                // The max-speed cap also applies to backing.
                want = Mathf.Min(want, Plugin.Cfg.CartMaxSpeed.Value);
                pl.CurSpeed = Mathf.MoveTowards(pl.CurSpeed, want, (want > pl.CurSpeed ? Accel(pl) : Decel(pl)) * dt);
                var vel = pl.Rb.linearVelocity;
                var flat = new Vector3(vel.x, 0f, vel.z);
                var along = Vector3.Dot(flat, dir);
                pl.Actual = along;
                // Boost makes up for what friction and load take off the commanded speed.
                if (pl.SpeedLimit > 0.2f && Time.time >= pl.BackUntil && pl.CurSpeed > 0.5f)
                    pl.Boost = Mathf.Clamp(pl.Boost + (pl.CurSpeed - along) * 4f * dt, 0f, 0.6f * pl.CurSpeed + 0.5f);
                else
                    pl.Boost = Mathf.MoveTowards(pl.Boost, 0f, 4f * dt);
                var sent = dir * (pl.CurSpeed + pl.Boost);
                // The velocity change per step is limited to (2·accel + 15)·dt, and upward speed
                // is capped at 1.5 m/s so the cart cannot be launched.
                var next = Vector3.MoveTowards(flat, sent, (Accel(pl) * 2f + 15f) * dt);
                // LastDv is kept only for the speed log.
                pl.LastDv = (next - flat).magnitude / dt;
                pl.Rb.linearVelocity = new Vector3(next.x, Mathf.Min(vel.y, 1.5f), next.z);
                // No steering while backing or when almost still, below about 0.22 m/s.
                if (next.sqrMagnitude > 0.05f && Time.time >= pl.BackUntil)
                {
                    var turn = Vector3.SignedAngle(pl.Cart.transform.forward, next, Vector3.up);
                    // Yaw rate is 3× the heading error in radians, clamped to ±2.5 rad/s. Example:
                    // 30° gives 0.52 × 3 ≈ 1.57 rad/s.
                    pl.Rb.angularVelocity = new Vector3(0f, Mathf.Clamp(turn * Mathf.Deg2Rad * 3f, -2.5f, 2.5f), 0f);
                }
                // Carry the loose load along with the cart.
                var carry = Mathf.Lerp(0.35f, 0.6f, Mathf.InverseLerp(2f, 7f, next.magnitude));
                foreach (var o in pl.Cargo)
                {
                    if (o == null || o.rb == null || o.rb.isKinematic) continue;
                    if (o.playerGrabbing != null && o.playerGrabbing.Count > 0) continue;
                    if (!InCartBox(pl, o)) continue;
                    var ov = o.rb.linearVelocity;
                    var ot = Vector3.Lerp(new Vector3(ov.x, 0f, ov.z), new Vector3(next.x, 0f, next.z), carry);
                    // Cargo vertical speed is clamped to -6..0.8 so the cart's motion cannot throw
                    // items upward.
                    o.rb.linearVelocity = new Vector3(ot.x, Mathf.Clamp(ov.y, -6f, 0.8f), ot.z);
                }
                // LogPilot pushes LogAt 0.5 s ahead, which throttles this to two lines per second
                // per cart.
                if ((Plugin.Cfg.CartSpeedLog.Value || Diag) && Time.time >= pl.LogAt) LogPilot(pl, want, sent.magnitude);
            }
        }

        /// <summary>
        /// The damping property is looked up once by reflection, preferring linearDamping over
        /// drag, and cached in statics; -1 means neither property exists or reading it failed.
        /// </summary>
        static float Drag(Rigidbody rb)
        {
            if (!_dragLooked)
            {
                _dragLooked = true;
                _dragProp = typeof(Rigidbody).GetProperty("linearDamping") ?? typeof(Rigidbody).GetProperty("drag");
            }
            try { return _dragProp != null ? Convert.ToSingle(_dragProp.GetValue(rb)) : -1f; }
            catch { return -1f; }
        }

        /// <summary>
        /// Logs the whole speed chain: target × load × limit = want, ramped speed + boost = sent,
        /// then actual speed and the implied force. With the default mode and an owner, the owner's
        /// distance and speed are added.
        /// </summary>
        void LogPilot(Pilot pl, float want, float commanded)
        {
            pl.LogAt = Time.time + 0.5f;
            var wheels = "?";
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (caps != null && caps.Count > 0 && caps[0] != null && caps[0].material != null)
                wheels = caps[0].material.name.Replace(" (Instance)", "");
            var mass = pl.Rb.mass;
            var slow = pl.Slow != "" ? " [" + pl.Slow + "]" : "";
            var owner = pl.Mode == default(PilotMode) && pl.Owner != null
                ? $"; Cartwright {pl.OwnerDist:0.0}m away at {PlayerSpeed(pl.Owner):0.0} m/s, sprint {SprintRef(pl.Owner):0.0}"
                : $"; sprint ref {SprintRef(pl.Owner):0.0}";
            Plugin.Log.LogInfo(
                $"[cart speed] {pl.Mode} {pl.Cart.name}: target {pl.BaseSpeed:0.00} (top {pl.TopSpeed:0.00}) x load {LoadFactor(pl):0.00} x limit {pl.SpeedLimit:0.00}"
                + $"{slow} = want {want:0.00}; ramped {pl.CurSpeed:0.00} + boost {pl.Boost:0.00} = sent {commanded:0.00}; "
                + $"actual {pl.Actual:0.00} m/s; dv {pl.LastDv:0.0} m/s2 (force ~{mass * pl.LastDv:0} N); accel {Accel(pl):0.0}/decel {Decel(pl):0.0}; "
                + $"cart mass {mass:0.#} + load {pl.LoadMass:0.#} ({pl.Cargo.Count} items); drag {Drag(pl.Rb):0.##}; wheels {wheels}; brakes off {pl.BrakesOff}"
                + owner
                + $"; path {pl.Index}/{pl.Path.Length}");
        }

        /// <summary>
        /// Swaps every wheel collider to the cart's slippery material. BrakesOff makes repeated
        /// calls do nothing and tells RestorePhysics there is something to undo; it is set even
        /// when the material or list cannot be read.
        /// </summary>
        void ReleaseBrakes(Pilot pl)
        {
            if (pl.BrakesOff) return;
            pl.BrakesOff = true;
            var slip = Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialSlippery", null);
            var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
            if (slip != null && caps != null) foreach (var c in caps) if (c != null) c.material = slip;
        }

        /// <summary>
        /// Undoes ReleaseBrakes by choosing the material that matches the cart's current state:
        /// normal for Locked, slightly slippery for Dragged, slippery otherwise. An unreadable
        /// state counts as Locked.
        /// </summary>
        void RestorePhysics(Pilot pl)
        {
            if (pl.Rb == null) return;
            if (pl.BrakesOff)
            {
                pl.BrakesOff = false;
                var state = Game.Get<object>(pl.Cart, "currentState", null)?.ToString() ?? "Locked";
                PhysicsMaterial m = state == "Locked" ? Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialNormal", null)
                    : state == "Dragged" ? Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialALilSlippery", null)
                    : Game.Get<PhysicsMaterial>(pl.Cart, "physMaterialSlippery", null);
                var caps = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
                if (m != null && caps != null) foreach (var c in caps) if (c != null) c.material = m;
            }
        }

        // --- Drive safety: remember where the ground is, and save a car that slides off the world -------
        void NoteSafe(Pilot pl, Vector3 pos)
        {
            // Only genuinely grounded, level spots count - an edge or an in-air moment is never a respawn target.
            if (Mathf.Abs(pl.Rb.linearVelocity.y) > 1f) return;
            // The stored spot is the nearest NavMesh point within 1 m, not the cart's own
            // position.
            if (!NavMesh.SamplePosition(pos, out var nav, 1f, NavMesh.AllAreas)) return;   // not on walkable ground
            // GroundY is probed from 0.5 m above the cart; a null result means no ground was
            // found.
            if (GroundY(pl, pos + Vector3.up * 0.5f, out _) == null) return;                // nothing under us: we are at an edge
            pl.LastSafe = nav.position;
            pl.HasSafe = true;
        }

        /// <summary>
        /// Teleports a fallen cart back to its last recorded spot. Example: LastSafe.y 2 and the
        /// cart at -5 while sinking at 3 m/s counts as fallen; below -60 always counts. Nothing
        /// happens before a first spot is recorded.
        /// </summary>
        void FallFailsafe(Pilot pl, Vector3 pos, float now)
        {
            if (!pl.HasSafe) return;
            // Two ways to be "fallen": a quick drop (y well below the ground we had, while sinking), or
            // being far below the level.
            var fell = (pos.y < pl.LastSafe.y - 6f && pl.Rb.linearVelocity.y < -2f) || pos.y < -60f;
            if (!fell) return;
            var back = pl.LastSafe + Vector3.up * 0.4f;
            // Carry the load along: remember each item's offset from the cart and put it back the same way.
            var cargo = new List<(PhysGrabObject o, Vector3 off)>();
            foreach (var o in pl.Cargo) if (o != null) cargo.Add((o, o.transform.position - pos));
            try
            {
                // Only yaw is kept, so a cart that flipped while falling comes back upright.
                pl.Pgo?.Teleport(back, Quaternion.Euler(0f, pl.Cart.transform.eulerAngles.y, 0f));
                pl.Rb.linearVelocity = Vector3.zero;
                foreach (var (o, off) in cargo)
                {
                    // Items land 0.2 m higher than their old offset so they settle back rather
                    // than intersect the cart.
                    o.Teleport(back + off + Vector3.up * 0.2f, o.transform.rotation);
                    if (o.rb != null) o.rb.linearVelocity = Vector3.zero;
                }
            }
            catch (Exception e) { Game.WarnOnce("Cart recovery failed: " + e.GetBaseException().Message); }
            // Halt, the cleared path and the one-second ResumeAt delay run even if a teleport
            // threw.
            Halt(pl, "recovered");
            pl.Path = Array.Empty<Vector3>();
            pl.ResumeAt = now + 1f;
            if (pl.Owner != null) Net.SendNotice(pl.Owner, Notice.Popup, 0f, "Your cart fell - brought it back with its load");
        }

        // --- Cartwright cart state: sent to the owner only when it changes ---
        void SendCartState(Pilot pl, string state)
        {
            // Sends only when the text differs from the last one sent and there is an owner;
            // SentState is updated before the send.
            if (state == pl.SentState || pl.Owner == null) return;
            pl.SentState = state;
            Net.SendNotice(pl.Owner, Notice.CartState, 0f, state);
        }

        /// <summary>Guard, in percent, for an object riding in the cargo of a moving pilot: the owner's
        /// cart guard, at least 50 and at most 90. Objects outside such cargo get 0.</summary>
        float PilotGuard(PhysGrabObject obj)
        {
            foreach (var pr in _pilots)
            {
                var pl = pr.Value;
                // The first moving pilot whose cargo holds the object decides the value. A pilot
                // without an owner counts as guard 0, which becomes 50; a guard of 120 becomes 90.
                if (!pl.Moving || !pl.Cargo.Contains(obj)) continue;
                var guard = pl.Owner != null ? ClassStats.Get(pl.Owner, "cartwright.cart_guard") : 0f;
                return Mathf.Clamp(Mathf.Max(guard, 50f), 0f, 90f);
            }
            return 0f;
        }
    }
}
