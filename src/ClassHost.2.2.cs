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
        private void VizBegin(ClassHost.Pilot pl, Vector3 pos)
        {
            if (!Plugin.Cfg.CartDebugDraw.Value) { VizClear(pl); return; }
            ClassHost.Viz v = this.VizFor(pl);
            v.Used = 0;
            Transform fwd = pl.Cart.transform;
            Vector3 planarFwd = fwd.forward, flatFwd = new Vector3(planarFwd.x, 0f, planarFwd.z);
            Vector3 f = flatFwd.normalized;
            Vector3 r = Vector3.Cross(Vector3.up, f);
            float hw = pl.HalfWidth + FitMargin, hl = pl.HalfLength;
            Vector3 up = Vector3.up * 0.05f;
            v.Foot.positionCount = 5;
            v.Foot.SetPositions(new Vector3[] { pos + f * hl + r * hw + up, pos + f * hl - r * hw + up, pos - f * hl - r * hw + up, pos - f * hl + r * hw + up, pos + f * hl + r * hw + up });
            v.Foot.startColor = v.Foot.endColor = Color.cyan;
            v.Path.positionCount = pl.Path.Length;
            for (int k = 0; k < pl.Path.Length; k++) v.Path.SetPosition(k, pl.Path[k] + Vector3.up * 0.1f);
            v.Path.startColor = v.Path.endColor = Color.green;
            for (int k = 0; k < pl.Path.Length && k < pl.Gate.Length; k++)
                if (pl.Gate[k]) this.VizMark(pl, pl.Path[k], pl.Path[k] + Vector3.up * 0.8f, Color.yellow);
        }

        // One mark line, reusing the lines of the previous draw; capped so a broken route cannot flood the scene.
        private void VizMark(ClassHost.Pilot pl, Vector3 a, Vector3 b, Color c)
        {
            if (!Plugin.Cfg.CartDebugDraw.Value) return;
            ClassHost.Viz v = this.VizFor(pl);
            if (v.Used >= v.Marks.Count)
            {
                if (v.Marks.Count >= 40) return; // a broken scan must not draw thousands of lines
                v.Marks.Add(NewLine(v.Root.transform, 0.025f));
            }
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
            if (!this._viz.TryGetValue(pl, out ClassHost.Viz v)) return;
            for (int k = v.Used; k < v.Marks.Count; k++) if (v.Marks[k] != null) v.Marks[k].enabled = false;
        }

        // A cart that has been dropped: take the lifeline away.
        private void VizClear(ClassHost.Pilot pl)
        {
            if (!this._viz.TryGetValue(pl, out ClassHost.Viz v)) return;
            if (v.Root != null) Object.Destroy(v.Root);
            this._viz.Remove(pl);
        }

        // Scene unload: the lines die with the scene anyway, but the references must not.
        private void VizClearAll()
        {
            foreach (ClassHost.Viz v in this._viz.Values) if (v.Root != null) Object.Destroy(v.Root);
            this._viz.Clear();
        }

        private static bool Diag { get { return Plugin.Cfg.AbilityDiagnostics.Value; } }
        private static void DiagLog(string msg) { if (Diag) Plugin.Log.LogInfo("[ability] " + msg); }

        // ---- Cartwright: carts follow their player's command ----

        // Each Cartwright with the follow passive gets a pilot for the cart he last grabbed; pilots whose
        // owner no longer qualifies, or whose owner turned following off, are released.
        private void TickCartFollowTargets(List<PlayerAvatar> players)
        {
            foreach (PlayerAvatar pl in players)
            {
                if (pl == null || ClassStats.ClassOf(pl) != "cartwright") continue;
                if (Mathf.Clamp(ClassStats.Get(pl, "cartwright.follow"), 0f, 20f) <= 0f) continue; // passive at level 0
                if (this._followOff.Contains(Game.ActorNumber(pl))) continue;
                if (!this._lastCart.TryGetValue(Game.ActorNumber(pl), out PhysGrabCart cart) || cart == null) continue;
                // The owner of a driven cart stays the Cartwright even after his own hand lets go.
                if (this._pilots.TryGetValue(cart, out ClassHost.Pilot existing)) { if (existing.St != ClassHost.CartSt.Overdrive && existing.Owner != pl) { existing.Owner = pl; existing.AwaitOwner = false; this.CartLog(existing, "follow owner now " + Game.Get<string>(pl, "playerName", "?")); } continue; }
                ClassHost.Pilot np = this.NewPilot(cart, pl);
                if (np != null) { this._pilots[cart] = np; this.CartLog(np, "follow on for " + Game.Get<string>(pl, "playerName", "?") + " (Idle until it needs to move)"); }
            }
            this._pilotGone.Clear();
            foreach (KeyValuePair<PhysGrabCart, ClassHost.Pilot> kv in this._pilots)
            {
                ClassHost.Pilot pl = kv.Value;
                if (pl.St == ClassHost.CartSt.Overdrive) continue; // until it arrives, or dies on the way
                if (pl.Owner != null && this._followOff.Contains(Game.ActorNumber(pl.Owner))) { this.BeginFollowOff(pl); continue; }
                if (pl.Owner == null || !players.Contains(pl.Owner) || ClassStats.ClassOf(pl.Owner) != "cartwright"
                    || ClassStats.Get(pl.Owner, "cartwright.follow") <= 0f || !this._lastCart.TryGetValue(Game.ActorNumber(pl.Owner), out PhysGrabCart last) || last != kv.Key)
                { this._pilotGone.Add(kv.Key); continue; }
            }
            foreach (PhysGrabCart cart in this._pilotGone) this.StopPilot(cart, "");
        }


        // A new pilot for a cart: its starting progress point and its measured size and load.
        private ClassHost.Pilot NewPilot(PhysGrabCart cart, PlayerAvatar owner)
        {
            Rigidbody rb = cart.GetComponent<Rigidbody>();
            if (rb == null) return null;
            ClassHost.Pilot pl = new ClassHost.Pilot { Cart = cart, Rb = rb, Pgo = cart.GetComponent<PhysGrabObject>(), Owner = owner };
            pl.ProgressPos = cart.transform.position;
            pl.ProgressAt = Time.time;
            this.ComputeLoad(pl);
            return pl;
        }

        private void StartDrive(PlayerAvatar from, Vector3 pos, float radius, float seconds, float speedMult, bool convoy)
        {
            this.RefreshScene();
            DiagLog(string.Format("host: Overdrive request from {0} - radius {1:0.#}m, {2:0}s, speed x{3:0.##}, convoy {4}, {5} cart(s) in the level, {6} extraction point(s)",
                Game.Get<string>(from, "playerName", "?"), radius, seconds, speedMult, convoy, this._carts.Length, this._extractions.Length));
            List<PhysGrabCart> inRange = new List<PhysGrabCart>();
            foreach (PhysGrabCart c in this._carts)
                if (c != null && (c.transform.position - pos).sqrMagnitude <= radius * radius) inRange.Add(c);
            if (inRange.Count == 0) { DiagLog("host: refused - no cart in range"); this.Refuse(from, "No cart nearby"); return; }
            inRange.Sort((a, b) => (a.transform.position - pos).sqrMagnitude.CompareTo((b.transform.position - pos).sqrMagnitude));
            if (!convoy) inRange.RemoveRange(1, inRange.Count - 1);
            string failed = ""; int launched = 0;
            foreach (PhysGrabCart c in inRange)
            {
                PhysGrabObject pgo = c.GetComponent<PhysGrabObject>();
                if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) { if (failed == "") failed = "Cart is being held - let go first"; continue; }
                Vector3? target = this.PickExtraction(c.transform.position);
                if (target == null) { if (failed == "") failed = "No extraction point found"; continue; }
                ClassHost.Pilot pl = this._pilots.TryGetValue(c, out ClassHost.Pilot existing) ? existing : this.NewPilot(c, from);
                if (pl == null) continue;
                PlayerAvatar prevOwner = pl.Owner; Vector3 prevTarget = pl.Target;
                pl.Owner = from;
                this.ComputeLoad(pl); // measure the cart and its load before planning
                string err = this.Plan(pl, target.Value);
                if (err != "")
                {
                    DiagLog("host: cart route failed - " + err);
                    if (failed == "") failed = err;
                    if (existing != null) { pl.Owner = prevOwner; pl.Target = prevTarget; pl.Path = Array.Empty<Vector3>(); } // an existing pilot gets its owner and target back
                    continue;
                }
                Vector3[] driven = pl.Path;
                this.SetState(pl, ClassHost.CartSt.Overdrive, "Overdrive by " + Game.Get<string>(from, "playerName", "?"));
                pl.Path = driven; // keep the route just planned
                pl.AwaitOwner = false;
                pl.Target = target.Value;
                pl.BaseSpeed = Mathf.Min(Plugin.Cfg.CartOverdriveSpeed.Value * SprintRef(from) * Mathf.Clamp(speedMult, 0.5f, 3f) * CartTalentMult(from, false), Plugin.Cfg.CartMaxSpeed.Value);
                pl.Top = pl.BaseSpeed;
                pl.End = Time.time + Mathf.Clamp(seconds, 5f, 120f);
                pl.Reroutes = 0;
                pl.StuckUntil = 0f;
                this._pilots[c] = pl;
                launched++;
                DiagLog(string.Format("host: Overdrive launched - {0} path points, load {1:0.#}kg, {2:0.##}m wide x {3:0.##}m tall",
                    pl.Path.Length, pl.LoadMass, pl.HalfWidth * 2f, pl.Height));
            }
            if (launched == 0) this.Refuse(from, failed == "" ? "No safe route" : failed);
        }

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
            foreach (ClassHost.Pilot pl in this._pilots.Values)
            {
                if (pl.Cart == null || pl.Rb == null) continue;
                if (pl.St == ClassHost.CartSt.Overdrive) this.EndOverdrive(pl, "level changed");
                this.RestorePhysics(pl);
            }
            this._pilots.Clear();
            this.VizClearAll();
        }

        // ---- Cart lifecycle (host) ----

        // A cart is no longer driven: end its drive, put the physics back and tell the clients.
        private void StopPilot(PhysGrabCart cart, string finalState)
        {
            if (!this._pilots.TryGetValue(cart, out ClassHost.Pilot pl)) return;
            if (pl.St == ClassHost.CartSt.Overdrive) this.EndOverdrive(pl, "stopped");
            this.SetState(pl, ClassHost.CartSt.Idle, "no longer driven", "");
            this.RestorePhysics(pl);
            this.SendCartState(pl, finalState);
            this.CartLog(pl, "dropped: a normal cart again");
            VizClear(pl);
            this._pilots.Remove(cart);
        }

        // ---- Cart state machine (host) ----

        private void SetState(ClassHost.Pilot pl, ClassHost.CartSt to, string why, string hud = "")
        {
            ClassHost.CartSt from = pl.St;
            if (from != to)
            {
                if (from == ClassHost.CartSt.Overdrive) { pl.End = 0f; pl.Target = Vector3.zero; pl.PlannedFor = Vector3.zero; pl.Path = Array.Empty<Vector3>(); pl.Reroutes = 0; pl.StuckUntil = 0f; pl.BackUntil = 0f; pl.Blocked = false; pl.WaitSince = -1f; }
                if (from == ClassHost.CartSt.Stuck) { pl.StuckUntil = 0f; pl.Reroutes = 0; }
                pl.St = to;
            }
            switch (to)
            {
                case ClassHost.CartSt.Following:
                case ClassHost.CartSt.Overdrive: if (hud != "") this.SendCartState(pl, hud); break;
                default: this.Halt(pl, hud != "" ? hud : HudText(pl)); break;
            }
            if (from != to) this.CartLog(pl, from + " -> " + to + " (" + why + ")");
        }

        private static string HudText(ClassHost.Pilot pl)
        {
            switch (pl.St)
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
            if (pl.St != ClassHost.CartSt.Overdrive) return;
            PlayerAvatar pilot = pl.Owner;
            bool arrived = why == "arrived";
            if (arrived && pl.Cargo.Count > 0) ContractHost.ClsEv(pilot, "cartwright", 1f);
            this.SetState(pl, ClassHost.CartSt.Idle, "Overdrive ended: " + why, arrived ? "parked at extraction" : "overdrive ended (" + why + ")");
            PlayerAvatar follow = this.FollowOwnerOf(pl.Cart);
            if (follow == null) { pl.Remove = true; return; }
            pl.Owner = follow; pl.FollowOff = false; pl.AwaitOwner = arrived;
            if (follow != pilot) { pl.SentState = ""; this.SendCartState(pl, ClassHost.HudText(pl)); }
            this.CartLog(pl, "handed back to the follow passive of " + Game.Get<string>(follow, "playerName", "?") + (arrived ? ", waiting at the extraction" : ""));
        }

        // The Cartwright whose hand last held this cart, if his passive is still on and he is in the round.
        private PlayerAvatar FollowOwnerOf(PhysGrabCart cart)
        {
            foreach (KeyValuePair<int, PhysGrabCart> kv in this._lastCart)
            {
                if (kv.Value != cart || this._followOff.Contains(kv.Key)) continue;
                foreach (PlayerAvatar q in Game.Players())
                    if (q != null && Game.ActorNumber(q) == kv.Key && ClassStats.ClassOf(q) == "cartwright" && ClassStats.Get(q, "cartwright.follow") > 0f) return q;
            }
            return null;
        }

        private void CartLog(ClassHost.Pilot pl, string what)
        {
            if (!Diag && !Plugin.Cfg.CartSpeedLog.Value) return;
            try
            {
                Rigidbody rb = pl.Rb;
                StringBuilder who = new StringBuilder();
                foreach (KeyValuePair<int, PhysGrabCart> kv in this._lastCart) if (kv.Value == pl.Cart) { who.Append(who.Length == 0 ? "" : ","); who.Append(kv.Key); }
                // The physics material on the cart's wheel colliders.
                string floor = "?";
                List<Collider> capsules = Game.Get<List<Collider>>(pl.Cart, "capsuleColliders", null);
                if (capsules != null && capsules.Count > 0 && capsules[0] != null && capsules[0].material != null)
                    floor = capsules[0].material.name.Replace(" (Instance)", "");
                // The network owner of the cart and its distance to the nearest extraction point.
                PhotonView nv = pl.Cart.GetComponent<PhotonView>();
                float near = float.MaxValue;
                foreach (Transform t in this._extractions) if (t != null) near = Mathf.Min(near, Vector3.Distance(t.position, pl.Cart.transform.position));
                Plugin.Log.LogInfo(string.Format("[cart state] {0}: {1} | state {2}{3}, owner {4}, follow link from actor(s) [{5}], " +
                    "game state {6}, kinematic {7}, mass {8:0.#}, drag {9:0.##}, constraints {10}, wheels {11}, brakes off {12}, net owner {13}, held {14}, " +
                    "route {15}/{16}, nearest extraction {17}", pl.Cart.name, what, pl.St, pl.AwaitOwner ? " (waiting for its Cartwright)" : "",
                    pl.Owner != null ? Game.Get<string>(pl.Owner, "playerName", "?") : "none", who,
                    Game.Get<object>(pl.Cart, "currentState", null), rb != null && rb.isKinematic, rb != null ? rb.mass : 0f,
                    rb != null ? Drag(rb) : -1f, rb != null ? rb.constraints.ToString() : "?", floor, pl.BrakesOff,
                    nv != null ? nv.OwnerActorNr.ToString() : "?", pl.Pgo != null && pl.Pgo.playerGrabbing != null && pl.Pgo.playerGrabbing.Count > 0,
                    pl.Index, pl.Path.Length, near < float.MaxValue ? near.ToString("0.0") + "m" : "none"));
            }
            catch (Exception e) { Plugin.Log.LogInfo("[cart state] " + what + " (details failed: " + e.GetBaseException().Message + ")"); }
        }

        private void ComputeLoad(ClassHost.Pilot pl)
        {
            pl.NextLoad = Time.time + 1f;
            Transform T = pl.Cart.transform;
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            pl.Cart.GetComponentsInChildren<Collider>(this._colBuf);
            foreach (Collider c in this._colBuf) if (c != null && c.enabled && !c.isTrigger) AddLocalBounds(c, T, ref lo, ref hi);
            if (lo.x > hi.x) { lo = new Vector3(-0.6f, 0f, -0.8f); hi = new Vector3(0.6f, 1f, 0.8f); }
            float cartTop = hi.y;
            pl.EmptyHalfWidth = Mathf.Max(Mathf.Abs(lo.x), Mathf.Abs(hi.x));
            pl.EmptyHeight = hi.y - lo.y;
            pl.Cargo.Clear(); pl.LoadMass = 0f;
            List<PhysGrabObject> items = Game.Get<List<PhysGrabObject>>(pl.Cart, "itemsInCart", null);
            if (items != null)
                foreach (PhysGrabObject it in items)
                {
                    if (it == null || it.rb == null) continue;
                    if (!InCartBox(pl, it)) continue; // friend hanging off a bumper, held item overhead, etc.
                    pl.Cargo.Add(it); pl.LoadMass += it.rb.mass;
                    it.GetComponentsInChildren<Collider>(this._colBuf);
                    foreach (Collider c in this._colBuf) if (c != null && c.enabled && !c.isTrigger) AddLocalBounds(c, T, ref lo, ref hi);
                }
            pl.HalfWidth = Mathf.Max(Mathf.Abs(lo.x), Mathf.Abs(hi.x));
            pl.HalfLength = Mathf.Max(Mathf.Abs(lo.z), Mathf.Abs(hi.z));
            pl.Height = Mathf.Max(hi.y, cartTop) - lo.y;
        }

        // The cart's own item list is only loosely fenced. An item counts as cargo when its centre of
        // mass lies within the cart's 'inCart' box; a cart without that box counts every item.
        private const float InCartHalf = 0.6f;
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
            if (c == null) return true;
            if (c.GetComponentInParent<PhysGrabCart>() == pl.Cart) return true;
            PhysGrabObject pgo = c.GetComponentInParent<PhysGrabObject>();
            return pgo != null && pl.Cargo.Contains(pgo);
        }

        // NavMesh route → corners pushed off the walls → doorway centering → clearance check. Returns ""
        // on success; on failure pl.Path is left untouched so a follow-cart keeps what it has been driving.
        private string Plan(ClassHost.Pilot pl, Vector3 target)
        {
            pl.PathAt = Time.time; pl.PlannedFor = target; pl.Blocked = false;
            if (!NavMesh.SamplePosition(pl.Cart.transform.position, out NavMeshHit from, 3f, NavMesh.AllAreas))
                return "No safe route (the cart isn't on walkable ground)";
            if (!NavMesh.SamplePosition(target, out NavMeshHit to, 4f, NavMesh.AllAreas))
                return "No safe route to that spot";
            if (this._navPath == null) this._navPath = new NavMeshPath();
            if (!NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, this._navPath) || this._navPath.status != NavMeshPathStatus.PathComplete)
                return "No safe route";
            Vector3[] corners = this._navPath.corners;
            if (corners.Length < 2) return "No safe route";
            float needAirborne = pl.HalfWidth + ClassHost.FitMargin + 0.1f;
            for (int i = 1; i < corners.Length; i++)
            {
                if (!NavMesh.FindClosestEdge(corners[i], out NavMeshHit edge, NavMesh.AllAreas) || edge.distance >= needAirborne) continue;
                Vector3 away = corners[i] - edge.position; away.y = 0f;
                if (away.sqrMagnitude < 0.0001f) away = new Vector3(edge.normal.x, 0f, edge.normal.z);
                if (this.WallDist(pl, corners[i], -away.normalized, edge.distance + 0.6f) < edge.distance + 0.6f) continue;
                if (NavMesh.SamplePosition(corners[i] + away.normalized * (needAirborne - edge.distance), out NavMeshHit moved, 0.6f, NavMesh.AllAreas)) corners[i] = moved.position;
            }
            string bad = this.CenterThroughOpenings(pl, corners, out Vector3[] built, out bool[] gates);
            if (bad != "") return bad;
            if (!this.RouteClear(pl, built, Mathf.Max(0.2f, pl.HalfWidth - 0.15f), pl.Height))
            {
                if (!this.RouteClear(pl, built, Mathf.Max(0.2f, pl.EmptyHalfWidth - 0.15f), pl.EmptyHeight))
                    return "No safe route (too tight for the cart)";
                return "Load too big for this route";
            }
            pl.Path = built; pl.Gate = gates; pl.Index = 1;
            return "";
        }

        // Second opinion on a finished route: a box sweep along every segment. Anything that is not
        // the cart or its cargo and cannot be pushed aside kills the route.
        private bool RouteClear(ClassHost.Pilot pl, Vector3[] corners, float halfWidth, float height)
        {
            Vector3 half = new Vector3(Mathf.Max(0.2f, halfWidth), Mathf.Max(0.2f, height / 2f - 0.15f), 0.1f);
            for (int s = 0; s < corners.Length - 1; s++)
            {
                Vector3 start = corners[s] + Vector3.up * (height / 2f + 0.15f);
                Vector3 dir = corners[s + 1] + Vector3.up * (height / 2f + 0.15f) - start;
                float len = dir.magnitude;
                if (len < 0.05f) continue;
                dir /= len;
                Quaternion rot = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z).sqrMagnitude > 0.0001f ? new Vector3(dir.x, 0f, dir.z) : Vector3.forward);
                int n = Physics.BoxCastNonAlloc(start, half, dir, _rayHits, rot, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = _rayHits[i].collider;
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
            return (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) || c.GetComponentInParent<PhysGrabObject>() != null || c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<EnemyRigidbody>() != null || c.GetComponentInParent<PhysGrabHinge>() != null;
        }

        // Ticks every pilot; those whose cart is gone or that asked to be removed are stopped.
        private void TickPilots(float now)
        {
            this._pilotGone.Clear();
            foreach (KeyValuePair<PhysGrabCart, ClassHost.Pilot> kv in this._pilots)
            {
                ClassHost.Pilot pl = kv.Value;
                if (kv.Key == null || pl.Rb == null) { this._pilotGone.Add(kv.Key); continue; }
                this.TickPilot(pl, now);
                if (pl.Remove) this._pilotGone.Add(kv.Key);
            }
            foreach (PhysGrabCart gone in this._pilotGone)
                if (gone == null) this.RemoveNullPilots();
                else this.StopPilot(gone, this._pilots.TryGetValue(gone, out ClassHost.Pilot p) ? p.SentState : "");
        }

        // A merged-away cart is destroyed without any cleanup running, so its entry goes null rather
        // than leaving with it.
        private void RemoveNullPilots()
        {
            List<PhysGrabCart> gone = new List<PhysGrabCart>();
            foreach (PhysGrabCart c in this._pilots.Keys) if (c == null) gone.Add(c);
            foreach (PhysGrabCart c in gone) this._pilots.Remove(c);
        }
    }
}
