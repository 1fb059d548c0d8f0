/*
 * Runs host-side upkeep for the Courier class: the Dispatch countdown that teleports a still
 * valuable to the truck, and the Drop Pad zone whose contents are banked into the haul. It also
 * covers a throttled team-health broadcast, per-player cleanup on leave, and the host half of
 * several weapon curses. TickCourier gates everything at 4 Hz, advances queued Dispatched records
 * through TickDispatches, and re-scans the pad once a second. Dispatch validates a request and
 * appends to _dispatches; TickDispatches either cancels with a refund or calls Deliver. FindPad
 * locates the pad lazily once per level. CourierLevelStart and CursesLevelStart clear the shared
 * state between levels.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    // Host-side classes: Courier's Dispatch (send a valuable ahead to the
    // truck) and the Drop Pad (a zone at the truck that banks deliveries).
    internal sealed partial class ClassHost : MonoBehaviour
    {
        /// <summary>
        /// Sends at most every 0.25 s. Each player's id, health, max and downed flag are folded
        /// into a 17/31 rolling hash, and a send happens only when that hash changes or 2 s have
        /// passed, so unchanged health is still resent periodically.
        /// </summary>
        void TickTeamHealth(List<PlayerAvatar> players, float now)
        {
            if (now < _teamHealthNext) return;
            _teamHealthNext = now + 0.25f;

            // Non-null players are counted first so the four parallel arrays are sized exactly;
            // the second loop skips nulls the same way, so i ends at n.
            int n = 0;
            foreach (var p in players) if (p != null) n++;
            int[] id = new int[n], hp = new int[n], max = new int[n], down = new int[n];
            int i = 0, sig = 17;
            foreach (var p in players)
            {
                if (p == null) { continue; }
                id[i] = Game.ActorNumber(p);
                var h = p.playerHealth;
                hp[i] = h != null ? Game.Health(h) : 0;
                // A player with no health component is reported as 0 of 100.
                max[i] = h != null ? Game.MaxHealth(h) : 100;
                down[i] = Game.IsAlive(p) ? 0 : 1;
                sig = sig * 31 + id[i];
                sig = sig * 31 + hp[i];
                sig = sig * 31 + max[i];
                sig = sig * 31 + down[i];
                i++;
            }

            // Example: an unchanged hash at now=10 with _teamHealthFull=11 returns here; at now=11
            // the same data is resent and the refresh moves to 13. A hash collision can at most
            // hold an update back until that refresh.
            if (sig == _teamHealthSig && now < _teamHealthFull) return;
            _teamHealthSig = sig;
            _teamHealthFull = now + 2f;
            Net.SendTeamHealth(id, hp, max, down);
        }

        // ---- leaving players ------------------------------------------------
        public void OnPlayerLeft(int actor)
        {
            // Each per-actor map drops the leaving actor so later lookups by that actor number
            // find nothing stale.
            Research.OnPlayerLeft(actor);
            _held.Remove(actor);
            _lastCart.Remove(actor);
            _followOff.Remove(actor);
            ThirdWavePlayerLeft(actor);
        }

        void TickCourier(List<PlayerAvatar> players, float now)
        {
            // The 4 Hz gate also bounds the 1 Hz pad check, which is only tested when this gate
            // opens.
            if (now < _nextCourierTick) return;
            _nextCourierTick = now + 0.25f;

            // TickDispatches is skipped entirely while no countdown is queued.
            if (_dispatches.Count > 0) TickDispatches(now);

            if (now >= _nextPadTick)
            {
                _nextPadTick = now + 1f;
                TickPad(players, now);
            }
        }

        static string SizeOf(ValuableObject v)
        {
            // volumeType is read by name and turned into its enum text; a missing field gives an
            // empty string, which SmallOrMedium rejects.
            return Game.Get<object>(v, "volumeType", null)?.ToString() ?? "";
        }

        static bool SmallOrMedium(string size)
        {
            // Any other size name, including Big, returns false.
            return size == "Tiny" || size == "Small" || size == "Medium";
        }

        static PlayerAvatar PlayerOf(int actor)
        {
            // Linear scan of the live players; null once the actor has left.
            foreach (var p in Game.Players())
                if (p != null && Game.ActorNumber(p) == actor) return p;
            return null;
        }

        // The open extraction point: active or warning, and not yet at its
        // haul goal.
        static bool OpenExtraction(out ExtractionPoint ep)
        {
            // On a false result ep may still hold a point found before a later check failed.
            ep = null;
            var rd = RoundDirector.instance;
            if (rd == null || !Game.Get<bool>(rd, "extractionPointActive", false)) return false;
            ep = Game.Get<ExtractionPoint>(rd, "extractionPointCurrent", null);
            if (ep == null) return false;
            string state = Game.Get<object>(ep, "currentState", null)?.ToString() ?? "";
            if (state != "Active" && state != "Warning") return false;
            int goal = Game.Get<int>(ep, "haulGoal", 0);
            // currentHaul is read as an object and converted, so an int or a float field both
            // work; a missing value counts as 0.
            float haul = System.Convert.ToSingle(Game.Get<object>(rd, "currentHaul", 0f) ?? 0f);
            // A goal of zero or less counts as no goal. Example: haul 3000 against goal 3000 is
            // closed, 2999 is open.
            return goal <= 0 || haul < goal;
        }

        // A jittered spot just above the extraction area for a Dispatch to land.
        static Vector3 LandingSpot(ExtractionPoint ep)
        {
            // Falls back to the point's own position when extractionArea is missing or is neither
            // a GameObject nor a Component.
            Vector3 at = ep.transform.position;
            var area = Game.Get<object>(ep, "extractionArea", null);
            if (area is GameObject go && go != null) at = go.transform.position;
            else if (area is Component c && c != null) at = c.transform.position;

            // Lands within 0.6 m horizontally of the area centre and 0.6 m above it, so several
            // dispatches don't stack exactly.
            Vector2 jit = UnityEngine.Random.insideUnitCircle * 0.6f;
            return at + new Vector3(jit.x, 0.6f, jit.y);
        }

        // ---- Dispatch -------------------------------------------------------
        void Dispatch(PlayerAvatar from, int viewId, float reach, bool copied)
        {
            // Checks run in a fixed order: a valuable in reach, grabbable, an allowed size, not
            // held, not already queued, under the owner's cap, and a destination. The first
            // failure refuses with its message and returns.
            int actor = Game.ActorNumber(from);
            var hit = Target(from, viewId);
            var val = hit != null ? (hit.GetComponent<ValuableObject>() ?? hit.GetComponentInParent<ValuableObject>()) : null;

            // Nothing named: the nearest valuable within reach.
            if (val == null)
            {
                // best starts at reach squared, so only valuables within reach qualify; with <= a
                // later valuable at an equal distance replaces an earlier one.
                float best = reach * reach;
                foreach (var nv in Game.Valuables())
                {
                    var v = nv.Item1;
                    Vector3 d = v.transform.position - from.transform.position;
                    float q = d.sqrMagnitude;
                    if (q <= best) { best = q; val = v; }
                }
            }
            // The extra 1 m of slack also applies to a valuable named directly by viewId.
            if (val == null || (val.transform.position - from.transform.position).sqrMagnitude > (reach + 1f) * (reach + 1f))
            { Refuse(from, "No valuable within reach to dispatch"); return; }

            var grab = val.GetComponent<PhysGrabObject>();
            if (grab == null) { Refuse(from, "That can't be dispatched"); return; }

            string size = SizeOf(val);
            // Oversize applies only to the courier's own dispatch, with the stat above zero, and
            // only to Big items.
            bool oversize = !copied && ClassStats.Get(from, "courier.oversize") > 0f && size == "Big";
            // A copied Dispatch accepts Tiny or Small; the courier's own accepts Tiny, Small or
            // Medium, plus Big when oversize holds.
            if (copied ? !(size == "Tiny" || size == "Small") : !(SmallOrMedium(size) || oversize))
            { Refuse(from, copied ? "A copied Dispatch only takes tiny and small items" : "Too big to dispatch"); return; }
            if (grab.playerGrabbing != null && grab.playerGrabbing.Count > 0)
            { Refuse(from, "Put it down first: it has to sit still"); return; }
            foreach (var d in _dispatches) if (d.Obj == grab) { Refuse(from, "Already on its way"); return; }

            int mine = 0;
            foreach (var d in _dispatches) if (d.Owner == actor) mine++;
            // The cap is 2 with same_day on an own dispatch, otherwise 1, counted over every
            // queued dispatch of this owner, copied or not.
            int cap = !copied && ClassStats.Get(from, "courier.same_day") > 0f ? 2 : 1;
            if (mine >= cap) { Refuse(from, cap > 1 ? "Two dispatches are already counting down" : "A dispatch is already counting down"); return; }

            bool toPad = false;
            // Reading PadReady here triggers FindPad on first use; Dead Drop also needs PadRoom
            // above zero.
            if (!OpenExtraction(out _))
            {
                // Dead Drop: with no open extraction, the pad itself is the destination.
                if (!copied && ClassStats.Get(from, "courier.dead_drop") > 0f && PadReady && PadRoom() > 0) toPad = true;
                else { Refuse(from, "No open extraction"); return; }
            }

            // Parsed as copied ? 14 : (10 - bonus), the bonus clamped to 0..6. Example:
            // countdown_less 4 gives 6 s, oversize adds 5 for 11 s; the result is never below 3 s.
            float wait = copied ? 14f : 10f - Mathf.Clamp(ClassStats.Get(from, "courier.countdown_less"), 0f, 6f);
            if (oversize) wait += 5f;    // hefting it takes time
            if (Synergies.Has(from, "same_day_find") && _scavenged.ContainsKey(grab.GetInstanceID())) wait -= Synergies.V("same_day_find");
            wait = Mathf.Max(3f, wait);
            // Hum Shield: a dispatched item hums as it waits, drawing the
            // wandering enemies. Quiet Pack then trims the radius.
            float hum = copied ? 10f : Mathf.Clamp(ClassStats.Get(from, "courier.hum_radius"), 0f, 20f);
            if (hum <= 0f) hum = 10f;
            hum *= 1f - Mathf.Clamp(ClassStats.Get(from, "courier.hum_quiet"), 0f, 70f) / 100f;
            if (Synergies.Has(from, "registered_mail") && PolicyOn(grab) != null)
                hum *= 1f - Mathf.Clamp(Synergies.V("registered_mail"), 0f, 60f) / 100f;

            // Start position and StartValue are stored so later ticks can tell whether the item
            // moved or lost value; Refund lies between 50 and 90 percent.
            var d2 = new Dispatched
            {
                Obj = grab, Val = val, Owner = actor, Start = grab.transform.position,
                End = Time.time + wait, Copied = copied, ToPad = toPad,
                StartValue = Game.Get<float>(val, "dollarValueCurrent", 0f),
                HumRadius = Mathf.Max(3f, hum),
                Fragile = copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "courier.fragile"), 0f, 20f),
                Nudge = copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "courier.nudge"), 0f, 1.5f),
                Refund = 50f + (copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "courier.refund"), 0f, 40f))
            };
            _dispatches.Add(d2);
            // The effect's duration is the countdown length.
            Net.SendFx(Fx.Dispatch, d2.Start, 0.7f, wait);
            Net.SendNotice(from, Notice.Popup, 0,
                $"Dispatch: {ItemName(val)} {(toPad ? "goes to your Drop Pad" : "leaves")} in {wait:0}s - nobody touch it");
            DiagLog($"host: Dispatch by {Game.Get<string>(from, "playerName", "?")}: {ItemName(val)} ({size}), {wait:0.#}s{(toPad ? ", to the pad" : "")}");
        }

        // Watching each countdown: grabbed, moved or damaged cancels with a
        // partial refund, a closed extraction refunds all, otherwise the item lands.
        void TickDispatches(float now)
        {
            // Walks backwards so RemoveAt doesn't skip the next entry.
            for (int i = _dispatches.Count - 1; i >= 0; i--)
            {
                var d = _dispatches[i];
                // A destroyed item or valuable ends the dispatch with no refund.
                if (d.Obj == null || d.Val == null)
                {
                    _dispatches.RemoveAt(i);
                    Tell(d.Owner, "Dispatch lost: the item broke");
                    continue;
                }
                Vector3 pos = d.Obj.transform.position;

                string why = "";
                float refund = d.Refund;
                // Only the first matching reason applies. A move tolerance of 0.5 m plus Nudge
                // allows up to 2 m. Example for damage: a 1000 start with Fragile 10 cancels below
                // 899.5. A closed extraction refunds fully, and pad-bound dispatches skip that
                // check.
                if (d.Obj.playerGrabbing != null && d.Obj.playerGrabbing.Count > 0) why = "someone grabbed it";
                else if ((pos - d.Start).sqrMagnitude > Mathf.Pow(0.5f + d.Nudge, 2f)) why = "it was moved";
                else if (Game.Get<float>(d.Val, "dollarValueCurrent", 0f) < d.StartValue * (1f - d.Fragile / 100f) - 0.5f) why = "it was damaged";
                else if (!d.ToPad && !OpenExtraction(out _)) { why = "the extraction closed"; refund = 100f; }

                if (why != "")
                {
                    _dispatches.RemoveAt(i);
                    CancelDispatch(d, pos, why, refund);
                    continue;
                }

                // Still waiting: it hums, drawing nearby enemies.
                if (now >= d.NextHum) { d.NextHum = now + 2f; Investigate(pos, d.HumRadius); }

                // Delivery is checked after the hum, so an item can hum and land on the same tick.
                if (now >= d.End)
                {
                    _dispatches.RemoveAt(i);
                    Deliver(d);
                }
            }
        }

        void CancelDispatch(Dispatched d, Vector3 pos, string why, float refundPct)
        {
            // The end effect plays even when the owner has left; only the notices need the owner.
            Net.SendFx(Fx.DispatchEnd, pos, 0f, 1.6f);
            var owner = PlayerOf(d.Owner);
            if (owner == null) return;
            Net.SendNotice(owner, Notice.Text, 0f, "Dispatch cancelled: " + why);
            Net.SendNotice(owner, Notice.RefundPart, Mathf.Clamp(refundPct, 0f, 100f), "");
        }

        void Deliver(Dispatched d)
        {
            // The departure point is captured before the teleport for the leaving effect.
            Vector3 from = d.Obj.transform.position;
            Vector3 landing;
            if (d.ToPad)
            {
                landing = _padPos + new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), 0.5f, UnityEngine.Random.Range(-0.4f, 0.4f));
            }
            else
            {
                ExtractionPoint ep;
                // The extraction is re-read here to get its landing area; if it has closed, the
                // refund is full.
                if (!OpenExtraction(out ep) || ep == null)
                { CancelDispatch(d, from, "the extraction closed", 100f); return; }
                landing = LandingSpot(ep);
            }

            try
            {
                // Indestructible for 1.5 s covers the landing impact; zeroing both velocities
                // stops the item carrying its old motion to the truck.
                d.Obj.OverrideIndestructible(1.5f);
                d.Obj.Teleport(landing, d.Obj.transform.rotation);
                if (d.Obj.rb != null) { d.Obj.rb.linearVelocity = Vector3.zero; d.Obj.rb.angularVelocity = Vector3.zero; }
            }
            catch (System.Exception e)
            {
                // Any failure while moving cancels with a full refund; the warning is logged once.
                Game.WarnOnce($"Dispatch: couldn't move the item ({e.GetBaseException().Message})");
                CancelDispatch(d, from, "it couldn't be moved", 100f);
                return;
            }

            // Synergy bonus: the arriving item is worth a bit more. Copies don't count.
            var owner = PlayerOf(d.Owner);
            float arriveBonus = 0f;
            if (!d.Copied && owner != null)
            {
                // Up to 20% from arrive_value plus the Priority Appraisal synergy on an appraised
                // item, capped at 25% on the next step. Example: 1000 with 20+10 becomes 1250.
                arriveBonus = Mathf.Clamp(ClassStats.Get(owner, "courier.arrive_value"), 0f, 20f);
                if (Synergies.Has(owner, "priority_appraisal") && HostDirector.Instance != null
                    && HostDirector.Instance.WasAppraised(d.Val))
                    arriveBonus += Synergies.V("priority_appraisal");
            }
            float shown = Game.Get<float>(d.Val, "dollarValueCurrent", 0f);
            // Worthless items and zero bonuses leave the value alone; shown is the value reported
            // to the owner either way.
            if (arriveBonus > 0f && shown > 0f)
            {
                shown *= 1f + Mathf.Min(arriveBonus, 25f) / 100f;
                Game.SetValuableValue(d.Val, shown);
            }
            // Registered Mail: a dispatch that reaches the truck counts the
            // protection as served, whatever happened on the way.
            var p = PolicyOn(d.Obj);
            if (p != null && owner != null && Synergies.Has(owner, "registered_mail"))
                p.Moved = Mathf.Max(p.Moved, p.Required);
            if (p != null) p.Last = landing;        // its hum should arrive too

            // Pad deliveries are marked as courier-held so TickPad will count them.
            if (d.ToPad) _courierHeld.Add(d.Obj.GetInstanceID());
            Net.SendFx(Fx.DispatchEnd, from, 1f, 1.2f);
            Net.SendFx(Fx.DispatchEnd, landing, 2f, 2f);
            TeamPlay.HostAdd(d.Owner, TeamPlay.Ev.Dispatched, 1f);
            ContractHost.NoteClassEvent(d.Owner, "courier", 1f);
            // Rush Fee: the courier's own dispatch pays every player a bit of scrap.
            float rush = owner != null && !d.Copied ? Mathf.Clamp(ClassStats.Get(owner, "courier.rush_scrap"), 0f, 5f) : 0f;
            if (rush > 0f)
                foreach (var pl in Game.Players()) if (pl != null) Scrap.HostGrant(pl, rush, "Rush Fee");
            if (owner != null) Net.SendNotice(owner, Notice.Courier, shown, d.ToPad ? "pad" : "landed");
            DiagLog($"host: Dispatch landed: {ItemName(d.Val)} ${shown:N0}{(d.ToPad ? " on the Drop Pad" : "")}");
        }

        Policy PolicyOn(PhysGrabObject obj)
        {
            // Linear search; null when the object carries no policy.
            foreach (var p in _policies) if (p.Obj == obj) return p;
            return null;
        }

        void Tell(int actor, string text)
        {
            var p = PlayerOf(actor);
            if (p != null) Net.SendNotice(p, Notice.Text, 0f, text);
        }

        // ---- the Drop Pad ---------------------------------------------------
        bool PadReady { get { FindPad(); return _padFound; } }

        void FindPad()
        {
            // Marked as looked before the work, so a failed search is not retried until the next
            // level start.
            if (_padLooked) return;
            _padLooked = true;
            _padFound = false;
            try
            {
                // The truck is the biggest volume with its Truck flag set (smaller volumes inside belong to it).
                Bounds? best = null;
                // Among volumes flagged Truck, the one whose collider bounds have the largest
                // diagonal wins.
                foreach (var v in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                {
                    if (v == null || !Game.Get<bool>(v, "Truck", false)) continue;
                    var col = v.GetComponent<Collider>();
                    if (col == null) continue;
                    if (best == null || col.bounds.size.sqrMagnitude > best.Value.size.sqrMagnitude) best = col.bounds;
                }
                if (best == null) { Game.WarnOnce("Drop Pad: no truck found on this level."); return; }

                Bounds b = best.Value;
                // The ray starts at the volume's horizontal centre, 0.2 m below its top.
                Vector3 start = new Vector3(b.center.x, b.max.y - 0.2f, b.center.z);
                // Cast down onto the truck's floor; fall back to the bottom of the volume.
                _padPos = Physics.Raycast(start, Vector3.down, out var hit, b.size.y + 1f, ~(1 << 2), QueryTriggerInteraction.Ignore)
                    ? hit.point : new Vector3(b.center.x, b.min.y, b.center.z);
                _padFound = true;
            }
            catch (System.Exception e) { Game.WarnOnce("Drop Pad unavailable: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// The strongest courier's pad_slots decides; with no courier present it returns 0.
        /// </summary>
        int PadSlots()
        {
            float cap = 0f;
            // Best courier on the team decides.
            foreach (var q in Game.Players())
                if (q != null && ClassStats.ClassOf(q) == "courier") cap = Mathf.Max(cap, ClassStats.Get(q, "courier.pad_slots"));
            // The 0.001 nudge keeps a stat like 2.9999 from flooring to 2; the result is clamped
            // to 0..12.
            return Mathf.Clamp(Mathf.FloorToInt(cap + 0.001f), 0, 12);
        }

        /// <summary>
        /// Never negative, even if more items are listed than slots.
        /// </summary>
        int PadRoom() { return Mathf.Max(0, PadSlots() - _padItems.Count); }

        static bool OnPad(Vector3 padPos, Vector3 p)
        {
            Vector3 d = p - padPos;
            // A 1 m radius cylinder from 0.4 m below to 1.6 m above the pad point.
            return d.y > -0.4f && d.y < 1.6f && d.x * d.x + d.z * d.z <= 1f;
        }

        // Re-check the pad: courier-carried small or medium valuables sitting
        // on it now. Runs at 1 Hz.
        void TickPad(List<PlayerAvatar> players, float now)
        {
            // Items a courier carries are marked; anyone else picking one up clears the mark.
            foreach (var p in players)
            {
                // A mark set by a courier stays after the item is put down; only a non-courier
                // picking it up clears it.
                var g = p != null ? HeldBy(p) : null;
                if (g == null || g.GetComponent<ValuableObject>() == null) continue;
                if (ClassStats.ClassOf(p) == "courier") _courierHeld.Add(g.GetInstanceID());
                else _courierHeld.Remove(g.GetInstanceID());
            }

            // The item list and credit are rebuilt from scratch each second, so anything taken off
            // the pad drops out.
            int slots = PadSlots();
            _padItems.Clear();
            _padCredit = 0f;
            if (slots <= 0 || !PadReady) { SendPadState(0, 0); return; }

            // The best courier pad_value, 0..30%, is kept in _padBonus for BankPad.
            float bonus = 0f;
            foreach (var p in players)
                if (p != null && ClassStats.ClassOf(p) == "courier")
                    bonus = Mathf.Max(bonus, Mathf.Clamp(ClassStats.Get(p, "courier.pad_value"), 0f, 30f));
            _padBonus = bonus;

            foreach (var nv in Game.Valuables())
            {
                var v = nv.Item1;
                float worth = nv.Item2;
                // Once slots fill, later valuables in enumeration order are ignored.
                if (_padItems.Count >= slots) break;
                if (v == null || worth <= 0f) continue;
                if (!OnPad(_padPos, v.transform.position) && !OnTwinPad(v.transform.position)) continue;
                var grab = v.GetComponent<PhysGrabObject>();
                // Only courier-marked Tiny, Small or Medium valuables that nobody is holding
                // count.
                if (grab == null || !_courierHeld.Contains(grab.GetInstanceID()) || !SmallOrMedium(SizeOf(v))) continue;
                if (grab.playerGrabbing != null && grab.playerGrabbing.Count > 0) continue;
                _padItems.Add(v);
                // Example: a 400 item at a 25% bonus adds 500 credit.
                _padCredit += worth * (1f + bonus / 100f);
            }

            // The pad effect repeats every 3 s with a 3.4 s life, so consecutive effects overlap.
            if (now >= _nextPadFx)
            {
                _nextPadFx = now + 3f;
                Net.SendFx(Fx.Pad, _padPos, 1f, 3.4f);
            }
            // SendPadState decides whether this actually reaches anyone.
            SendPadState(_padItems.Count, slots);
        }

        void SendPadState(int count, int slots)
        {
            // Packs count, slots and credit (in steps of 50) into one int. Example: 2 items, 3
            // slots, 500 credit gives 1002003. Credit moves smaller than a rounding step can go
            // unsent.
            int sig = count * 1000 + slots + Mathf.RoundToInt(_padCredit / 50f) * 100000;
            // Level start sets _padSent to -1 so the first state is sent; only couriers receive
            // it.
            if (sig == _padSent) return;
            _padSent = sig;
            foreach (var p in Game.Players())
                if (p != null && ClassStats.ClassOf(p) == "courier")
                    Net.SendNotice(p, Notice.Courier, _padCredit, $"pad|{count}|{slots}");
        }

        // Zero while there's nothing to deliver (no or closed extraction).
        float PadCredit { get { ExtractionPoint ep; return OpenExtraction(out ep) ? _padCredit : 0f; } }

        // The round's end: the pad's contents are removed and their worth,
        // with the pad bonus, is added to the truck haul.
        void BankPad()
        {
            // Nothing is banked with an empty pad or no round director.
            if (_padItems.Count == 0) return;
            var rd = RoundDirector.instance;
            if (rd == null) return;

            // The totalHaul field is looked up once with Harmony's AccessTools and cached.
            if (_totalHaul == null) _totalHaul = AccessTools.Field(rd.GetType(), "totalHaul");
            float total = 0f;
            _padLast.Clear();
            // The list is copied first so the loop works on a fixed snapshot while items are
            // destroyed.
            _padLast.AddRange(_padItems);
            foreach (var v in _padLast)
            {
                if (v == null) continue;
                // Worth is re-read from the current value at banking time rather than taken from
                // the last tick's credit.
                float worth = Game.Get<float>(v, "dollarValueCurrent", 0f) * (1f + _padBonus / 100f);
                total += worth;
                var g = v.GetComponent<PhysGrabObject>();
                // If removal throws, the warning is logged once and the item's worth has already
                // been counted.
                try { g?.DestroyPhysGrabObject(); }
                catch (System.Exception e) { Game.WarnOnce($"Drop Pad: couldn't remove a delivered item ({e.GetBaseException().Message})"); }
            }

            // The same total feeds the haul, the team contracts and the run tracker.
            AddNumber(_totalHaul, rd, total);
            TeamContracts.HostOnExtracted(total);
            RunShape.HostExtracted(total);
            _padItems.Clear();
            _padCredit = 0f;
            _padLast.Clear();
            foreach (var p in Game.Players())
                if (p != null && ClassStats.ClassOf(p) == "courier")
                    Net.SendNotice(p, Notice.Popup, 0f, $"Drop Pad delivered: ${total:N0} with the haul");
            Plugin.Log.LogInfo($"[courier] Drop Pad delivered ${total:N0} with the extraction.");
        }

        // Courier Sure-Footed: value lost by an item a sprinting courier carries.
        // Returns the multiplier for the lost value.
        public float CourierLossFactor(Component detector, float lost)
        {
            // Returns 1, meaning no change, unless on the host with a detector and a positive
            // loss.
            if (!Host || detector == null || lost <= 0f) return 1f;
            var grab = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (grab == null || grab.playerGrabbing == null || grab.playerGrabbing.Count == 0) return 1f;

            float resist = 0f;
            // The strongest sure_footed value, 0..80, among sprinting couriers holding the item is
            // used.
            foreach (var pg in grab.playerGrabbing)
            {
                var p = pg != null ? pg.playerAvatar : null;
                if (p == null || ClassStats.ClassOf(p) != "courier") continue;
                if (!Game.Get<bool>(p, "isSprinting", false)) continue;
                resist = Mathf.Max(resist, Mathf.Clamp(ClassStats.Get(p, "courier.sure_footed"), 0f, 80f));
            }
            if (resist <= 0f) return 1f;

            // Only Small/Medium items are spared; a tiny loss is ignored outright.
            var v = grab.GetComponent<ValuableObject>();
            if (v == null || !SmallOrMedium(SizeOf(v))) return 1f;
            // A loss up to 4% of current value is dropped entirely. Example: value 1000, loss 40
            // gives 0; loss 100 at 50 resist gives 0.5.
            if (lost <= Game.Get<float>(v, "dollarValueCurrent", 0f) * 0.04f) return 0f;

            return 1f - resist / 100f;
        }

        void CourierLevelStart()
        {
            // Clears every per-level courier record; zeroed timers let the first tick run at once.
            _dispatches.Clear();
            _courierHeld.Clear();
            _padItems.Clear();
            _padLast.Clear();
            _padLooked = false;
            _padFound = false;
            _padCredit = 0f;
            _padBonus = 0f;
            _padSent = -1;
            _nextPadFx = 0f;
            _nextPadTick = 0f;
            _nextCourierTick = 0f;
        }

        // ---- curses / Level Start -------------------------------------------
        void CursesLevelStart()
        {
            // Restarts the curse clocks, with the level start as the baseline for hunger.
            _lastWeaponHit.Clear();
            _hungerNext.Clear();
            _feedbackAt.Clear();
            _curseActAt.Clear();
            _curseLevelStart = Time.time;
        }

        // Host half of the curses: weapon hits feed Feedback Coil and
        // Overkill, the once-a-second tick drives Hungering Edge.
        static float CurseOf(PlayerAvatar p, string id)
        { return Mathf.Clamp01(ClassStats.Get(p, "gear.cursed." + id)); }

        /// <summary>
        /// The hit time is stored before the target and damage checks, so any call resets Hungering
        /// Edge.
        /// </summary>
        public void CurseOnWeaponHit(PlayerAvatar attacker, EnemyHealth target, int dealt, int hpBefore)
        {
            if (!Host || attacker == null) return;
            int actor = Game.ActorNumber(attacker);
            float now = Time.time;
            _lastWeaponHit[actor] = now;
            if (target == null || dealt <= 0) return;

            // Feedback Coil: an echo to the nearest other enemy.
            float fb = CurseOf(attacker, "feedback");
            // Throttled to once per 0.15 s per attacker; the echo deals half the damage, at least
            // 1, to the nearest other enemy within 4 m, and the notice is sent even with no
            // neighbour.
            if (fb > 0f && (!_feedbackAt.TryGetValue(actor, out var last) || now - last >= 0.15f))
            {
                _feedbackAt[actor] = now;
                var other = NearestOtherEnemy(target, 4f);
                if (other != null) Game.HurtEnemy(other, Mathf.Max(1, dealt / 2), (other.transform.position - target.transform.position).normalized);
                Net.SendNotice(attacker, Notice.CurseHurt, 2f * fb, "0|Feedback Coil");
            }

            // Overkill: the excess of a killing blow spills to a neighbour.
            if (CurseOf(attacker, "overkill") > 0f)
            {
                // Health is read after the hit; zero or less means this blow killed. Example: 50
                // dealt against 20 before spills 30 to an enemy within 6 m.
                int pre = Game.Get<int>(target, "healthCurrent", 1);
                if (pre <= 0)
                {
                    int over = dealt - Mathf.Max(0, hpBefore);
                    var other = over > 0 ? NearestOtherEnemy(target, 6f) : null;
                    if (other != null) Game.HurtEnemy(other, over, (other.transform.position - target.transform.position).normalized);
                    Net.SendNotice(attacker, Notice.CurseState, 3f * CurseOf(attacker, "overkill"), "nograb");
                }
            }
        }

        static EnemyHealth NearestOtherEnemy(EnemyHealth from, float within)
        {
            EnemyHealth hit = null;
            float bestD = within * within;
            // Enemies sharing the target's root transform are skipped as parts of the same enemy;
            // a strict < keeps the first of equal distances.
            Transform owner = from.transform.root;
            foreach (var eh in Game.LivingEnemies())
            {
                if (eh == null || eh == from || eh.transform.root == owner) continue;
                float d = (eh.transform.position - from.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; hit = eh; }
            }
            return hit;
        }

        // Hungering Edge: a 1 Hz tick; everyone whose last weapon hit is
        // stale gets pinged by the blade, faster with a stronger curse.
        void TickCursesHost(List<PlayerAvatar> players, float now)
        {
            // Runs once a second and only in a level.
            if (now < _nextCurseTick || !Game.InLevel()) return;
            _nextCurseTick = now + 1f;
            foreach (var p in players)
            {
                if (p == null || !Game.IsAlive(p)) continue;
                float mult = CurseOf(p, "hunger");
                if (mult <= 0f) continue;
                int actor = Game.ActorNumber(p);
                // With no hit yet this level, the stale clock starts from the level start.
                float last = _lastWeaponHit.TryGetValue(actor, out var lh) ? lh : _curseLevelStart;
                // A hit within the last 45 s clears any pending schedule, so the next starvation
                // warns again.
                if (now - last < 45f) { _hungerNext.Remove(actor); continue; }
                if (!_hungerNext.TryGetValue(actor, out var due))
                {
                    // Just starved: warn the wearer.
                    Net.SendNotice(p, Notice.CurseState, 0f, "starving");
                    // Newly starving players are warned and pinged on this same tick.
                    due = now;
                }
                if (now < due) continue;
                Net.SendNotice(p, Notice.CurseHurt, 1f, "10|Hungering Edge");
                // The interval is 3 s divided by the curse strength with a 0.5 floor. Example:
                // strength 1 gives 3 s, 0.5 gives 6 s, 0.25 is floored to 6 s.
                _hungerNext[actor] = now + 3f / Mathf.Max(0.5f, mult);
            }
        }

        // Thorns of the Hushed, host half: reflect to one enemy in 10 m.
        public void HostThorns(PlayerAvatar wearer, EnemyHealth eh, float damage)
        {
            if (!Host || wearer == null || eh == null || CurseOf(wearer, "thorns") <= 0f) return;
            // 100 is 10 m squared.
            if ((eh.transform.position - wearer.transform.position).sqrMagnitude > 100f) return;
            Vector3 away = eh.transform.position - wearer.transform.position;
            // Replacing the height with 0.3 keeps the push mostly horizontal with a slight lift;
            // damage is rounded and held to 1..200.
            away.y = 0.3f;
            Game.HurtEnemy(eh, Mathf.Clamp(Mathf.RoundToInt(damage), 1, 200), away.normalized);
        }
    }
}
