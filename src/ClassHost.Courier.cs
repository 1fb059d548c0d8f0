/*
 * Runs the Courier class and the gear curses on the host. Dispatch checks a player's request and
 * queues a Dispatched record in _dispatches. Every quarter second TickCourier runs TickDispatches,
 * which cancels a record if its item was grabbed, moved, damaged or lost its extraction. Otherwise
 * it pings Investigate every two seconds and, when the countdown ends, calls Deliver to teleport
 * the item to the extraction or the Drop Pad. Once a second TickPad recounts the Courier-carried
 * valuables resting on the pad and what they would credit, and BankPad destroys them and adds that
 * credit to the total haul. The curse methods react to weapon hits, thorns, hunger ticks and
 * client-reported acts, rate-limited by per-player timestamps, and both halves keep per-level
 * state that CourierLevelStart and CursesLevelStart reset.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoRPG
{
    // Host-side class mechanics: the Courier's Dispatch and Pad, and the curses.
    internal sealed partial class ClassHost : MonoBehaviour
    {
        // An open extraction point, or false. Re-read every call.
        private static bool OpenExtraction(out ExtractionPoint ep)
        {
            // The out value is cleared first, so every false return leaves it null.
            ep = null;
            RoundDirector rd = RoundDirector.instance;
            // Game.Get reads a field by name and returns the given default when it can't, so a
            // missing director or an inactive flag reads as closed.
            if (rd == null || !Game.Get<bool>(rd, "extractionPointActive", false)) return false;
            ep = Game.Get<ExtractionPoint>(rd, "extractionPointCurrent", null);
            if (ep == null) return false;
            // The state is compared by its name; a null state becomes an empty string and matches
            // neither accepted name.
            string state = Game.Get<object>(ep, "currentState", null)?.ToString() ?? "";
            if (state != "Active" && state != "Warning") return false;
            // A point with a haul goal only accepts while that goal is still unmet.
            int goal = Game.Get<int>(ep, "haulGoal", 0);
            // The haul is read as an object and converted, so an int or float field both work and
            // a missing one counts as 0. With a goal of 5000, a haul of 4999.5 still accepts and
            // 5000 does not.
            float haul = Convert.ToSingle(Game.Get<object>(rd, "currentHaul", 0) ?? 0);
            return goal <= 0 || haul < goal;
        }

        private static Vector3 LandingSpot(ExtractionPoint ep)
        {
            // The centre of the extraction area if the point has one, else the point itself,
            // with a little scatter and a lift so the item drops onto the ground.
            Vector3 centre = ep.transform.position;
            object area = Game.Get<object>(ep, "extractionArea", null);
            // The area may be a GameObject or a Component, and the null checks use Unity's
            // equality, so a destroyed area falls back to the point's own position.
            if (area is GameObject go && go != null) centre = go.transform.position;
            else if (area is Component c && c != null) centre = c.transform.position;
            // The scatter stays within 0.6 m horizontally of the centre, and the 0.6 m lift is
            // added on top.
            Vector2 inSquare = UnityEngine.Random.insideUnitCircle * 0.6f;
            return centre + new Vector3(inSquare.x, 0.6f, inSquare.y);
        }

        // The refund share is fixed at request time.
        //
        // If the target is not a valuable, the nearest valuable within reach is taken instead.
        // An item that is being carried can't be dispatched, because it has to sit still.
        private void Dispatch(PlayerAvatar from, int viewId, float reach, bool copied)
        {
            // The actor number is the owner key used to count this player's dispatches and to send
            // them notices later.
            int actor = Game.ActorNumber(from);
            Component target = Target(from, viewId);
            // The valuable is looked for on the target and then on its parents, so pointing at a
            // child collider still finds it.
            ValuableObject val = target == null ? null : target.GetComponent<ValuableObject>() ?? target.GetComponentInParent<ValuableObject>();
            if (val == null)
            {
                // The fallback search starts at reach squared and shrinks to each closer valuable,
                // so it ends on the nearest one, and a tie keeps the first. With reach 3 and
                // valuables at 2 m and 2.5 m, the 2 m one is picked.
                float bestSq = reach * reach;
                foreach (var e in Game.Valuables())
                {
                    Vector3 dv = e.Item1.transform.position - from.transform.position;
                    float dsq = dv.sqrMagnitude;
                    if (dsq <= bestSq) { bestSq = dsq; val = e.Item1; }
                }
            }
            // The final check allows reach plus one metre, so a directly targeted valuable up to 1
            // m past reach still passes. A fallback pick is always inside reach already.
            if (val == null || (val.transform.position - from.transform.position).sqrMagnitude > (reach + 1f) * (reach + 1f))
            { Refuse(from, "No valuable within reach to dispatch"); return; }
            PhysGrabObject obj = val.GetComponent<PhysGrabObject>();
            if (obj == null) { Refuse(from, "That can't be dispatched"); return; }
            string size = SizeOf(val);
            // Oversize Cargo lets the Courier take one big item. A copied Dispatch stays
            // within what it copied.
            bool big = !copied && ClassStats.Get(from, "courier.oversize") > 0f && size == "Big";
            // A copied Dispatch takes only Tiny or Small items. An own Dispatch takes whatever
            // SmallOrMedium accepts, plus Big when Oversize Cargo is on.
            if (copied ? (size != "Tiny" && size != "Small") : (!SmallOrMedium(size) && !big))
            { Refuse(from, copied ? "A copied Dispatch only takes tiny and small items" : "Too big to dispatch"); return; }
            if (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0)
            { Refuse(from, "Put it down first: it has to sit still"); return; }
            // This scans every player's dispatches, so no item can be queued twice by anyone.
            foreach (Dispatched o in _dispatches) if (o.Obj == obj) { Refuse(from, "Already on its way"); return; }
            // One running at a time, unless Same Day Delivery is on.
            int mine = 0;
            foreach (var o in _dispatches) if (o.Owner == actor) mine++;
            // A copied Dispatch is allowed one. The count covers all of this owner's dispatches,
            // copied or not.
            int allow = !copied && ClassStats.Get(from, "courier.same_day") > 0f ? 2 : 1;
            if (mine >= allow) { Refuse(from, allow > 1 ? "Two dispatches are already counting down" : "A dispatch is already counting down"); return; }
            // With no open extraction, the Dead Drop routes the item to the Drop Pad instead,
            // as long as the pad has room.
            bool toPad = false;
            // The pad is only used when no extraction is open. With an open extraction the item
            // always goes there, even with Dead Drop.
            if (!OpenExtraction(out ExtractionPoint epExists))
            {
                if (!copied && ClassStats.Get(from, "courier.dead_drop") > 0f && PadReady && PadRoom() > 0) toPad = true;
                else { Refuse(from, "No open extraction"); return; }
            }
            // The conditional covers the whole subtraction, so a copy gets a flat 14 s and an own
            // Dispatch 10 s minus countdown_less clamped to 0..6. For example, countdown_less 4 on
            // a big item gives 6 + 5 = 11 s, then same_day_find subtracts its value for scavenged
            // items, and the floor is 3 s.
            float countdown = copied ? 14f : 10f - Mathf.Clamp(ClassStats.Get(from, "courier.countdown_less"), 0f, 6f);
            if (big) countdown += 5f;
            if (Synergies.Has(from, "same_day_find") && _scavenged.ContainsKey(obj.GetInstanceID()))
                countdown -= Synergies.V("same_day_find");
            countdown = Mathf.Max(3f, countdown);
            // A hum stat of 0 means the default 10 m. hum_quiet cuts up to 70% and Registered Mail
            // on an insured item up to 60% more. With 10 m, quiet 50 and mail 20, the result is 10
            // × 0.5 × 0.8 = 4 m, and the record floors it at 3 m.
            float hum = copied ? 10f : Mathf.Clamp(ClassStats.Get(from, "courier.hum_radius"), 0f, 20f);
            if (hum <= 0f) hum = 10f;
            hum *= 1f - Mathf.Clamp(ClassStats.Get(from, "courier.hum_quiet"), 0f, 70f) / 100f;
            if (Synergies.Has(from, "registered_mail") && PolicyOn(obj) != null) hum *= 1f - Mathf.Clamp(Synergies.V("registered_mail"), 0f, 60f) / 100f;
            // StartValue is the baseline for the damage check, Fragile the percent of value it may
            // lose, Nudge the extra metres it may drift past 0.5, and Refund a fee share of 50..90
            // percent.
            Dispatched d = new Dispatched
            {
                Obj = obj, Val = val, Owner = actor, Start = obj.transform.position,
                End = Time.time + countdown, Copied = copied, ToPad = toPad,
                StartValue = Game.Get<float>(val, "dollarValueCurrent", 0f),
                HumRadius = Mathf.Max(3f, hum),
                Fragile = copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "courier.fragile"), 0f, 20f),
                Nudge = copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "courier.nudge"), 0f, 1.5f),
                // A copied Dispatch is paid what it cost and nothing extra.
                Refund = 50f + (copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "courier.refund"), 0f, 40f)),
            };
            _dispatches.Add(d);
            Net.SendFx(Fx.Dispatch, d.Start, 0.7f, countdown);
            Net.SendNotice(from, Notice.DispatchStart, 0, $"Dispatch: {ItemName(val)} {(toPad ? "goes to your Drop Pad" : "leaves")} in {countdown:0}s - nobody touch it");
            DiagLog($"host: Dispatch by {Game.Get<string>(from, "playerName", "?")}: {ItemName(val)} ({size}), {countdown:0.#}s{(toPad ? ", to the pad" : "")}");
        }

        private void TickDispatches(float now)
        {
            // The loop runs backwards so RemoveAt never skips the next record.
            for (int i = _dispatches.Count - 1; i >= 0; i--)
            {
                Dispatched d = _dispatches[i];
                // Unity's null check also catches destroyed objects. Tell drops the message if the
                // owner has left.
                if (d.Obj == null || d.Val == null)
                { _dispatches.RemoveAt(i); Tell(d.Owner, "Dispatch lost: the item broke"); continue; }
                Vector3 pos = d.Obj.transform.position;
                string fail = null;
                // Each failure returns part of the fee. The only refund that takes the whole fee
                // is the extraction closing, because nothing the item could do about it.
                float back = d.Refund;
                // The first matching failure wins: grabbed, then moved, then damaged, then
                // extraction closed. For example, with StartValue 1000 and Fragile 10 the item
                // fails once its value drops below 899.5.
                if (d.Obj.playerGrabbing != null && d.Obj.playerGrabbing.Count > 0) fail = "someone grabbed it";
                else if ((pos - d.Start).sqrMagnitude > Mathf.Pow(0.5f + d.Nudge, 2f)) fail = "it was moved";
                else if (Game.Get<float>(d.Val, "dollarValueCurrent", 0f) < d.StartValue * (1f - d.Fragile / 100f) - 0.5f) fail = "it was damaged";
                else if (!d.ToPad && !OpenExtraction(out _)) { fail = "the extraction closed"; back = 100f; }
                if (fail != null)
                {
                    _dispatches.RemoveAt(i);
                    CancelDispatch(d, pos, fail, back);
                    continue;
                }
                // NextHum starts at 0, so the first tick pings at once and then every 2 s with the
                // record's hum radius.
                if (now >= d.NextHum) { d.NextHum = now + 2f; Investigate(pos, d.HumRadius); }
                // The record is removed before Deliver, so a cancellation inside Deliver never
                // leaves it listed.
                if (now >= d.End) { _dispatches.RemoveAt(i); Deliver(d); }
            }
        }

        // Announces the failure to the player who paid and returns the given share of the fee.
        private void CancelDispatch(Dispatched d, Vector3 pos, string why, float refundPct)
        {
            // The end effect plays even when the owner has left; only the notices need an owner.
            Net.SendFx(Fx.DispatchEnd, pos, 0f, 1.6f);
            PlayerAvatar owner = PlayerOf(d.Owner);
            if (owner == null) return;
            // The reason and the refund travel as separate notices.
            Net.SendNotice(owner, Notice.Text, 0f, "Dispatch cancelled: " + why);
            // The share travels as the notice's value, clamped to 0..100 percent, and the reason
            // goes separately with an empty share.
            Net.SendNotice(owner, Notice.RefundPart, Mathf.Clamp(refundPct, 0f, 100f), "");
        }

        private void Deliver(Dispatched d)
        {
            Vector3 from = d.Obj.transform.position;
            Vector3 to;
            // The pad spot is not rechecked at landing: ±0.4 m of scatter and 0.5 m up.
            if (d.ToPad) to = _padPos + new Vector3(Random.Range(-0.4f, 0.4f), 0.5f, Random.Range(-0.4f, 0.4f));
            else
            {
                // The extraction is re-read at landing, so one that closes in the final moment
                // still cancels with the full fee back.
                if (OpenExtraction(out ExtractionPoint ep) && ep != null) to = LandingSpot(ep);
                else { CancelDispatch(d, from, "the extraction closed", 100f); return; }
            }
            try
            {
                // Kept indestructible for a moment so the landing can't break it.
                d.Obj.OverrideIndestructible(1.5f);
                d.Obj.Teleport(to, d.Obj.transform.rotation);
                // Velocities are cleared so the body doesn't carry its old momentum into the
                // landing.
                if (d.Obj.rb != null) { d.Obj.rb.linearVelocity = Vector3.zero; d.Obj.rb.angularVelocity = Vector3.zero; }
            }
            catch (Exception e)
            {
                // Any exception while moving is warned about once per message, and the fee is
                // refunded in full.
                Game.WarnOnce("Dispatch: couldn't move the item (" + (e.GetBaseException().Message) + ")");
                CancelDispatch(d, from, "it couldn't be moved", 100f);
                return;
            }
            PlayerAvatar owner = PlayerOf(d.Owner);
            float mend = 0f;
            // Copied dispatches and owners who have left get no mend and no rush fee.
            if (!d.Copied && owner != null)
            {
                mend = Mathf.Clamp(ClassStats.Get(owner, "courier.arrive_value"), 0f, 20f);
                // Priority Appraisal adds its bonus to the mend when the item was appraised.
                if (Synergies.Has(owner, "priority_appraisal") && HostDirector.Instance != null
                    && HostDirector.Instance.WasAppraised(d.Val)) mend += Synergies.V("priority_appraisal");
            }
            float now = Game.Get<float>(d.Val, "dollarValueCurrent", 0f);
            // The mend raises the item's value on arrival, capped at MendExtraPct.
            if (mend > 0f && now > 0f)
            {
                // The mend is capped by MendExtraPct. For example, a value of 1000 with a mend of
                // 15, under the cap, becomes 1150. A zero value is never touched.
                now *= 1f + Mathf.Min(mend, MendExtraPct) / 100f;
                Game.SetValuableValue(d.Val, now);
            }
            Policy pol = PolicyOn(d.Obj);
            // Registered Mail marks the policy's movement as met, and Max means it never lowers
            // progress already made.
            if (pol != null && owner != null && Synergies.Has(owner, "registered_mail"))
                pol.Moved = Mathf.Max(pol.Moved, pol.Required);
            if (pol != null) pol.Last = to;
            // An item delivered to the pad counts as carried by the Courier.
            if (d.ToPad) _courierHeld.Add(d.Obj.GetInstanceID());
            Net.SendFx(Fx.DispatchEnd, from, 1f, 1.2f);
            Net.SendFx(Fx.DispatchEnd, to, 2f, 2f);
            TeamPlay.HostAdd(d.Owner, TeamPlay.Ev.Dispatched, 1f);
            ContractHost.NoteClassEvent(d.Owner, "courier", 1f);
            float rush = owner != null && !d.Copied ? Mathf.Clamp(ClassStats.Get(owner, "courier.rush_scrap"), 0f, 5f) : 0f;
            // The rush fee, 0..5, goes to every player in the game, not only the owner.
            if (rush > 0f) foreach (PlayerAvatar m in Game.Players()) if (m != null) Scrap.HostGrant(m, rush, "Rush Fee");
            // The notice carries the value after any mend.
            if (owner != null) Net.SendNotice(owner, Notice.DispatchLanded, now, d.ToPad ? "pad" : "landed");
            DiagLog($"host: Dispatch landed: {ItemName(d.Val)} ${now:N0}{(d.ToPad ? " on the Drop Pad" : "")}");
        }

        private Policy PolicyOn(PhysGrabObject obj)
        {
            // This is a linear search, and the first policy on the object is returned.
            foreach (Policy p in _policies) if (p.Obj == obj) return p;
            return null;
        }

        private void Tell(int actor, string text)
        {
            PlayerAvatar p = PlayerOf(actor);
            if (p != null) Net.SendNotice(p, Notice.Text, 0, text);
        }

        // ---- the Courier's Drop Pad ---------------------------------------------------
        private bool PadReady { get { FindPad(); return _padFound; } }

        // Finds the pad's spot on the truck floor, once per level.
        private void FindPad()
        {
            // The flag is set before searching, so a failed search isn't retried every tick. Only
            // CourierLevelStart clears it.
            if (_padLooked) return;
            _padLooked = true;
            _padFound = false;
            try
            {
                // The largest room volume flagged as the truck; the pad sits on its floor.
                Bounds? best = null;
                foreach (RoomVolume r in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                {
                    if (r == null || !Game.Get<bool>(r, "Truck", false)) continue;
                    Collider c = r.GetComponent<Collider>();
                    if (c == null) continue;
                    // The largest volume is judged by the squared diagonal of its collider bounds.
                    if (best == null || c.bounds.size.sqrMagnitude > ((Bounds)best).size.sqrMagnitude) best = c.bounds;
                }
                if (best == null) { Game.WarnOnce("Drop Pad: no truck found on this level."); return; }
                Bounds b = (Bounds)best;
                // The middle of the floor, a hand above it, and the floor beneath it, so
                // the items sit on the deck and not in it.
                Vector3 probe = new Vector3(b.center.x, b.max.y - 0.2f, b.center.z);
                _padPos = Physics.Raycast(probe, Vector3.down, out RaycastHit hit, b.size.y + 1f, ~0, QueryTriggerInteraction.Ignore)
                    ? hit.point
                    : new Vector3(b.center.x, b.min.y, b.center.z);
                _padFound = true;
            }
            catch (Exception e) { Game.WarnOnce("Drop Pad unavailable: " + e.GetBaseException().Message); }
        }

        private int PadSlots()
        {
            float best = 0f;
            foreach (PlayerAvatar p in Game.Players())
                if (p != null && ClassStats.ClassOf(p) == "courier") best = Mathf.Max(best, ClassStats.Get(p, "courier.pad_slots"));
            // This takes the best pad_slots stat among Couriers. The 0.001 lets 2.9999 floor to 3,
            // the result is clamped to 0..12, and with no Courier there are no slots.
            return Mathf.Clamp(Mathf.FloorToInt(best + 0.001f), 0, 12);
        }

        /// <summary>
        /// _padItems comes from the last TickPad, so the room seen here can be up to a second old.
        /// </summary>
        private int PadRoom() { return Mathf.Max(0, PadSlots() - _padItems.Count); }

        // The pad is a circle sitting on the floor: a small step either way is allowed and
        // anything below the floor or level with a head is not.
        private static bool OnPad(Vector3 padPos, Vector3 p)
        {
            Vector3 d = p - padPos;
            // The height window runs from 0.4 m below the pad up to 1.6 m, and the horizontal
            // radius is 1 m. An offset of (0.8, 0.1, 0.5) gives 0.64 + 0.25 = 0.89, which is on
            // the pad.
            return d.y > -0.4f && d.y < 1.6f && d.x * d.x + d.z * d.z <= 1f;
        }

        // Counts the valuables the Courier brought that rest on the pad, and what banking
        // them now would credit.
        private void TickPad(List<PlayerAvatar> players, float now)
        {
            // Track who last carried each item: a Courier's carry marks it, anyone else's clears it.
            foreach (PlayerAvatar p in players)
            {
                // Only valuables currently held change the mark. An item put down keeps whatever
                // mark its last holder gave it.
                PhysGrabObject held = p == null ? null : HeldBy(p);
                if (held == null || held.GetComponent<ValuableObject>() == null) continue;
                if (ClassStats.ClassOf(p) == "courier") _courierHeld.Add(held.GetInstanceID());
                else _courierHeld.Remove(held.GetInstanceID());
            }

            int slots = PadSlots();
            // The list and the credit are rebuilt from scratch every pad tick.
            _padItems.Clear(); _padCredit = 0f;
            if (slots <= 0 || !PadReady) { SendPadState(0, 0); return; }
            float bonus = 0f;
            foreach (PlayerAvatar p in players)
                if (p != null && ClassStats.ClassOf(p) == "courier") bonus = Mathf.Max(bonus, Mathf.Clamp(ClassStats.Get(p, "courier.pad_value"), 0f, 30f));
            _padBonus = bonus;
            foreach (var e in Game.Valuables())
            {
                ValuableObject v = e.Item1; float val = e.Item2;
                // Counting stops once the slots are full, so extra items on the pad are ignored in
                // Game.Valuables order.
                if (_padItems.Count >= slots) break;
                if (v == null || val <= 0f) continue;
                if (!OnPad(_padPos, v.transform.position) && !OnTwinPad(v.transform.position)) continue;
                PhysGrabObject obj = v.GetComponent<PhysGrabObject>();
                if (obj == null || !_courierHeld.Contains(obj.GetInstanceID()) || !SmallOrMedium(SizeOf(v))) continue;
                // An item somebody is still holding is not resting on the pad yet.
                if (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0) continue;
                _padItems.Add(v);
                // For example, a 400 valuable with a 20 bonus adds 480.
                _padCredit += val * (1f + bonus / 100f);
            }
            // The pad effect repeats every 3 s while the pad is active.
            if (now >= _nextPadFx) { _nextPadFx = now + 3f; Net.SendFx(Fx.Pad, _padPos, 1f, 3.4f); }
            SendPadState(_padItems.Count, slots);
        }

        private void SendPadState(int count, int slots)
        {
            // Count, slots and credit in $50 steps are packed into one number so Couriers are only
            // told when something changes. For count 3, slots 5 and credit 1240: 25 × 100000 +
            // 3000 + 5 = 2503005. With slots capped at 12, the fields don't overlap.
            int code = count * 1000 + slots + Mathf.RoundToInt(_padCredit / 50f) * 100000;
            // _padSent is -1 at level start, which forces the first send.
            if (code == _padSent) return;
            _padSent = code;
            foreach (PlayerAvatar p in Game.Players())
                if (p != null && ClassStats.ClassOf(p) == "courier") Net.SendNotice(p, Notice.Courier, _padCredit, $"pad|{count}|{slots}");
        }

        private float PadCredit
        {
            // The credit only counts while an extraction is open.
            get { return OpenExtraction(out _) ? _padCredit : 0f; }
        }

        // Banks the pad with the extraction: the items are removed and their value, with the
        // pad's bonus, is added straight to the run's total haul.
        private void BankPad()
        {
            if (_padItems.Count == 0) return;
            RoundDirector rd = RoundDirector.instance;
            if (rd == null) return;
            // The field info is looked up once and cached in _totalHaul.
            if (_totalHaul == null) _totalHaul = AccessTools.Field(rd.GetType(), "totalHaul");
            float total = 0f;
            _padLast.Clear();
            // The items are copied into _padLast, and that copy is walked while each item is
            // destroyed.
            _padLast.AddRange(_padItems);
            foreach (ValuableObject v in _padLast)
            {
                if (v == null) continue;
                // Values are re-read at banking time with the stored bonus, so the total can
                // differ from the credit last shown.
                total += Game.Get<float>(v, "dollarValueCurrent", 0f) * (1f + _padBonus / 100f);
                PhysGrabObject obj = v.GetComponent<PhysGrabObject>();
                try { obj?.DestroyPhysGrabObject(); }
                catch (Exception e) { Game.WarnOnce("Drop Pad: couldn't remove a delivered item (" + e.GetBaseException().Message + ")"); }
            }
            // The same total is added to the haul field and reported to contracts and to the run
            // shape.
            AddNumber(_totalHaul, rd, total);
            TeamContracts.HostOnExtracted(total);
            RunShape.HostExtracted(total);
            _padItems.Clear(); _padCredit = 0f; _padLast.Clear();
            foreach (PlayerAvatar p in Game.Players())
                if (p != null && ClassStats.ClassOf(p) == "courier") Net.SendNotice(p, Notice.Popup, 0f, $"Drop Pad delivered: ${total:N0} with the haul");
            Plugin.Log.LogInfo($"[courier] Drop Pad delivered ${total:N0} with the extraction.");
        }

        /// <summary>
        /// The courier's "Sure-Footed" rule: sprinting and holding a small or medium item
        /// shields it from a hazard's "lose money" damage. Returns the fraction of `lost`
        /// the courier keeps (1.0 = unchanged, 0 = fully shielded).
        /// </summary>
        public float CourierLossFactor(Component detector, float lost)
        {
            // A factor of 1 leaves the loss unchanged: this happens when not host, with no
            // detector, or with no positive loss.
            if (!Host || detector == null || lost <= 0f) return 1f;
            PhysGrabObject obj = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (obj == null || obj.playerGrabbing == null || obj.playerGrabbing.Count == 0) return 1f;
            float sure = 0f;
            // The best sure_footed stat among sprinting Courier grabbers is used, clamped to 0..80
            // percent.
            foreach (PhysGrabber grabber in obj.playerGrabbing)
            {
                PlayerAvatar pa = grabber != null ? grabber.playerAvatar : null;
                if (pa == null || ClassStats.ClassOf(pa) != "courier" || !Game.Get<bool>(pa, "isSprinting", false)) continue;
                sure = Mathf.Max(sure, Mathf.Clamp(ClassStats.Get(pa, "courier.sure_footed"), 0f, 80f));
            }
            if (sure <= 0f) return 1f;
            ValuableObject val = obj.GetComponent<ValuableObject>();
            if (val == null || !SmallOrMedium(SizeOf(val))) return 1f;
            // A hazard delivers its punch in several ticks, so each tick is tiny and would slip
            // under the fraction below. A per-tick loss this small cannot be a real
            // hazard hit, so stand it down entirely whatever the item is worth.
            if (lost <= Game.Get<float>(val, "dollarValueCurrent", 0f) * 0.04f) return 0f;
            // Because the stat is clamped to 80, a larger hit always keeps at least 20% of its
            // loss.
            return 1f - sure / 100f;
        }

        private void TickCourier(List<PlayerAvatar> players, float now)
        {
            // Dispatches are checked every quarter second, and the pad tick inside is gated to
            // once per second.
            if (now < _nextCourierTick) return;
            _nextCourierTick = now + 0.25f;
            if (_dispatches.Count > 0) TickDispatches(now);
            if (now >= _nextPadTick)
            {
                _nextPadTick = now + 1f;
                TickPad(players, now);
            }
        }

        private void CourierLevelStart()
        {
            // Dispatches do not cross into the next floor.
            _dispatches.Clear();
            // Clearing the carry marks means items carried on the last level don't count on the
            // new pad.
            _courierHeld.Clear(); _padItems.Clear(); _padLast.Clear();
            // The pad is looked for again on the new level.
            _padLooked = false; _padFound = false; _padCredit = 0f; _padBonus = 0f;
            _padSent = -1; _nextPadFx = 0f; _nextPadTick = 0f;
            _nextCourierTick = 0f;
        }

        // ---- the gear curses ----------------------------------------------------------
        private void CursesLevelStart()
        {
            _lastWeaponHit.Clear(); _hungerNext.Clear(); _feedbackAt.Clear(); _curseActAt.Clear();
            // The level start time stands in for the last weapon hit of any player who hasn't
            // fought yet.
            _curseLevelStart = UnityEngine.Time.time;
        }

        private static float CurseOf(PlayerAvatar p, string id)
        {
            // Curse strength is clamped to 0..1 and scales each effect as a fraction.
            return Mathf.Clamp01(ClassStats.Get(p, "gear.cursed." + id));
        }

        /// <summary>
        /// Called on the host when a player's weapon hits an enemy. Feedback Coil hurts the
        /// nearest other enemy for half the damage dealt and the attacker a little, at most
        /// once every 0.15s. Overkill carries the overflow past a kill to the next enemy.
        /// </summary>
        public void CurseOnWeaponHit(PlayerAvatar attacker, EnemyHealth target, int dealt, int hpBefore)
        {
            if (!Host || attacker == null) return;
            int pid = Game.ActorNumber(attacker);
            float now = UnityEngine.Time.time;
            // The hit time is recorded before the target check, so even an empty hit keeps hunger
            // away.
            _lastWeaponHit[pid] = now;
            if (target == null || dealt <= 0) return;
            float fb = CurseOf(attacker, "feedback");
            if (fb > 0f)
            {
                // Feedback fires at most once every 0.15 s per player. The attacker gets a
                // self-hurt notice worth 2 × strength.
                if ((!_feedbackAt.TryGetValue(pid, out float last) || now - last >= 0.15f))
                {
                    _feedbackAt[pid] = now;
                    EnemyHealth other = NearestOtherEnemy(target, 4f);
                    // The other enemy takes half the damage, at least 1, so 5 dealt gives 2,
                    // pushed away from the target.
                    if (other != null) Game.HurtEnemy(other, Mathf.Max(1, dealt / 2), ((other.transform.position - target.transform.position).normalized));
                    Net.SendNotice(attacker, Notice.CurseHurt, 2f * fb, "0|Feedback Coil");
                }
            }
            // Overkill: only counted when the target actually reached 0, and only spent
            // when another enemy is standing near enough.
            if (CurseOf(attacker, "overkill") > 0f && Game.Get<int>(target, "healthCurrent", 1) <= 0)
            {
                // The overflow is what passed the target's remaining health: 30 dealt on 12 health
                // carries 18 to the nearest other enemy within 6 m. The notice is sent even when
                // nothing is carried.
                int overflow = dealt - Mathf.Max(0, hpBefore);
                EnemyHealth other = overflow > 0 ? NearestOtherEnemy(target, 6f) : null;
                if (other != null) Game.HurtEnemy(other, overflow, ((other.transform.position - target.transform.position).normalized));
                Net.SendNotice(attacker, Notice.CurseState, 3f * CurseOf(attacker, "overkill"), "nograb");
            }
        }

        private static EnemyHealth NearestOtherEnemy(EnemyHealth from, float within)
        {
            EnemyHealth best = null;
            float bestSq = within * within;
            // Comparing roots skips other health parts of the same enemy body.
            Transform rootBody = from.transform.root;
            foreach (EnemyHealth eh in Game.LivingEnemies())
            {
                if (eh == null || eh == from || eh.transform.root == rootBody) continue;
                float dsq = (eh.transform.position - from.transform.position).sqrMagnitude;
                // The comparison is strict, so an enemy exactly at the limit is not picked.
                if (dsq < bestSq) { bestSq = dsq; best = eh; }
            }
            return best;
        }

        private void TickCursesHost(List<PlayerAvatar> players, float now)
        {
            // The timer is not advanced outside a level, so the first tick in a level runs at
            // once.
            if (now < _nextCurseTick || !Game.InLevel()) return;
            _nextCurseTick = now + 1f;
            foreach (PlayerAvatar p in players)
            {
                if (p == null || !Game.IsAlive(p)) continue;
                float hun = CurseOf(p, "hunger");
                if (hun <= 0f) continue;
                int pid = Game.ActorNumber(p);
                // Within FreshRoomSeconds of the last fight (or of the level start) there is
                // no hunger, and the starvation clock is reset.
                bool fresh = now - (_lastWeaponHit.TryGetValue(pid, out float last) ? last : _curseLevelStart) < FreshRoomSeconds;
                if (fresh) { _hungerNext.Remove(pid); continue; }
                if (!_hungerNext.TryGetValue(pid, out float next))
                {
                    // Entering starvation: one notice, not one per tick.
                    Net.SendNotice(p, Notice.CurseState, 0f, "starving");
                    next = now;
                }
                if (now < next) continue;
                Net.SendNotice(p, Notice.CurseHurt, 1f, "10|Hungering Edge");
                // The next bite comes after 3 / strength seconds, with strength floored at 0.5, so
                // between 3 s and 6 s.
                _hungerNext[pid] = now + 3f / Mathf.Max(0.5f, hun);
            }
        }

        /// <summary>
        /// Thorns: reflects a hit back to the attacking enemy, capped per hit.
        /// </summary>
        public void HostThorns(PlayerAvatar wearer, EnemyHealth eh, float damage)
        {
            if (!Host || wearer == null || eh == null || CurseOf(wearer, "thorns") <= 0f) return;
            // One room's fight cannot come from across the level.
            if ((eh.transform.position - wearer.transform.position).sqrMagnitude > 10f * 10f) return;
            // Push the attacker away from the wearer.
            Vector3 push = ((eh.transform.position) - wearer.transform.position); push.y = 0.3f;
            // The damage is rounded and clamped to 1..200. Setting y to 0.3 before normalising
            // gives the push a slight upward tilt.
            Game.HurtEnemy(eh, Mathf.Clamp(Mathf.RoundToInt(damage), 1, 200), push.normalized);
        }

        /// <summary>
        /// The curse acts a client reports. CurseThorns carries the PhotonView id of the enemy
        /// that attacked, CurseMartyr the actor number of the Martyr's Mail wearer, and
        /// CurseNoise no id.
        /// </summary>
        private bool HandleCurseAct(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
        {
            // False hands the act back to the caller; true means it was consumed, even when
            // ignored.
            if (act != Act.CurseThorns && act != Act.CurseMartyr && act != Act.CurseNoise) return false;
            if (!Host || from == null || !Game.InLevel()) return true;
            if ((pos - from.transform.position).sqrMagnitude > 40f * 40f) return true; // a lie
            int pid = Game.ActorNumber(from);
            // One answer per player per action per tick: the RPCs are client-initiated
            // and the curses cannot be spammed into anything.
            int key = pid * 8 + ((byte)act % 8);
            if (_curseActAt.TryGetValue(key, out float at) && Time.time - at < 0.2f) return true;
            _curseActAt[key] = Time.time;
            // The first float is the damage, and an empty array means 0.
            float dmg = a.Length > 0 ? a[0] : 0f;
            switch (act)
            {
                case Act.CurseThorns:
                    PhotonView v = viewId != 0 ? PhotonView.Find(viewId) : null;
                    // The health is looked for on the view, then its children, then its parent.
                    EnemyHealth eh = v == null ? null : v.GetComponent<EnemyHealth>() ?? v.GetComponentInChildren<EnemyHealth>() ?? v.GetComponentInParent<EnemyHealth>();
                    if (eh != null) HostThorns(from, eh, Mathf.Clamp(dmg, 0f, 200f));
                    break;
                case Act.CurseMartyr:
                    PlayerAvatar mate = null;
                    // Here viewId holds an actor number, and if several players match, the last
                    // one wins.
                    foreach (PlayerAvatar p in Game.Players()) if (p != null && Game.ActorNumber(p) == viewId) mate = p;
                    float martyr = CurseOf(mate, "martyr");
                    // The act is ignored for self, a dead or uncursed mate, or a mate more than 9
                    // m away.
                    if (mate == null || mate == from || martyr <= 0f || !Game.IsAlive(mate)) break;
                    if ((mate.transform.position - from.transform.position).sqrMagnitude > 9f * 9f) break;
                    // The damage is clamped to 0..100 and scaled by the mate's strength, so 40 at
                    // 0.5 sends 20.
                    Net.SendNotice(mate, Notice.CurseHurt, Mathf.Clamp(dmg, 0f, 100f) * martyr, "0|Martyr's Mail");
                    break;
                case Act.CurseNoise:
                    float echo = CurseOf(from, "echo");
                    if (echo <= 0f) break;
                    // The echo radius is 14 × strength clamped to 4..16 m, so strength 0.5 gives 7
                    // m.
                    Investigate(from.transform.position, Mathf.Clamp(14f * echo, 4f, 16f));
                    break;
            }
            return true;
        }
    }
}
