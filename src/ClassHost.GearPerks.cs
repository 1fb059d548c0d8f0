/*
 * Runs the host side of several class abilities, as partial members of ClassHost. Per-level
 * methods (FightsLevelStart, GearLevelStart, PerkLevelStart) empty the per-player and per-object
 * tables, and most of those tables are keyed by actor number or Unity instance ID. Release and
 * grab events record throws in _perkThrows. TickPerks then advances those throws each frame and
 * calls the magnet and the other host ticks. The loss-factor methods multiply the value a valuable
 * loses on impact. OnValueLost and TryRestore keep a per-valuable ValueBook, which caps how much
 * value can later be given back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

// Host-side implementations of the class abilities.
internal sealed partial class ClassHost : MonoBehaviour
        {
            /// <summary>
            /// Ends one provoked monster fight and restores the attacker's chase and vision timers.
            /// When quiet is false (the fight ended naturally), it also applies the owner's
            /// end-of-fight bonuses. The reason string and the possible refund message are produced
            /// either way.
            /// </summary>
            void EndFight(Fight f, bool quiet)
            {
                var who = PlayerOf(f.Owner);
                // Afterglow is read only for a fight that has a known owner and is not a copy. It
                // is clamped to 0 to 5 seconds and later blinds each surviving enemy on a natural
                // end.
                float facing = who != null && !f.Copied ? Mathf.Clamp(ClassStats.Get(who, "instigator.afterglow"), 0f, 5f) : 0f;      // item D11
                FightNav.Release(f.Agent);
                // Both sides are visited; either may be null or already gone, and EnemyOf may also
                // fail to resolve, so each is skipped individually.
                foreach (var e in new[] { f.Attacker, f.Target })
                {
                    Enemy en = e != null ? EnemyOf(e) : null;
                    if (en == null) continue;
                    try
                    {
                        var vis = Game.Get<EnemyVision>(en, "Vision");
                        // Only the attacker had its timers and path taken over, so only the
                        // attacker gets them zeroed and its path reset.
                        if (e == f.Attacker)
                        {
                            if (vis != null) Game.Set(vis, "DisableTimer", 0f);
                            Game.Set(en, "DisableChaseTimer", 0f);
                            FightNav.Ours = true;
                            // FightNav.Ours is true only for the duration of the ResetPath call,
                            // and the finally block clears it even if that call throws.
                            try { Game.Get<EnemyNavMeshAgent>(en, "NavMeshAgent")?.ResetPath(); } finally { FightNav.Ours = false; }
                        }
                        if (!quiet && facing > 0f && Alive(e)) vis?.DisableVision(facing);
                    }
                    catch (Exception ex) { Game.WarnOnce("Monster fight end: " + ex.GetBaseException().Message); }
                }
                if (f.Target != null) Net.SendFx(Fx.Fight, f.Target.transform.position, 0f, 0f);
                // Picks the first matching reason in order: an explicit failure, a downed target,
                // a downed attacker, then quiet ("cut short") versus natural ("time's up").
                string why = f.Failed != "" ? "failed: " + f.Failed
                    : !Alive(f.Target) ? "the target went down"
                    : !Alive(f.Attacker) ? "the attacker went down" : (quiet ? "cut short" : "time's up");
                FightLog($"host: fight over - {why} ({f.Hits} hits, {f.Damage:0} damage).");
                // The cooldown message is sent only for a failed, refundable fight that landed no
                // hits. It is also suppressed if another fight by the same owner against the same
                // target has already landed hits.
                if (f.Failed != "" && f.Refundable && f.Hits == 0 && who != null)
                {
                    bool didDamage = false;
                    foreach (var o in _fights) if (o != f && o.Owner == f.Owner && o.Target == f.Target && o.Hits > 0) didDamage = true;
                    if (!didDamage) Refuse(who, "Provoke: " + (f.Attacker != null ? EnemyName(f.Attacker) : "the attacker") + " couldn't reach " + (f.Target != null ? EnemyName(f.Target) : "its target") + " - cooldown refunded");
                }
                // Everything below is reserved for natural ends, so level-start cleanup grants no
                // stuns, prizes or team stats.
                if (quiet) return;
                float stampede = who != null && !f.Copied ? Mathf.Clamp(ClassStats.Get(who, "instigator.stampede"), 0f, 4f) : 0f;    // item D22
                if (stampede > 0f) { if (Alive(f.Attacker)) Game.StunEnemy(f.Attacker, stampede); if (Alive(f.Target)) Game.StunEnemy(f.Target, stampede); }
                // Counts downed combatants, 0 to 2. A null side counts as not downed here,
                // although Alive treats it as down in the reason text.
                int downed = (f.Target != null && !Alive(f.Target) ? 1 : 0) + (f.Attacker != null && !Alive(f.Attacker) ? 1 : 0);
                if (who != null && !f.Copied)
                {
                    // The prize scales with the number downed and is paid to every player. For
                    // example, a prize stat of 4 with both enemies down grants 8 to each player.
                    float prize = Mathf.Clamp(ClassStats.Get(who, "instigator.prize"), 0f, 10f) * downed;
                    if (prize > 0f) foreach (var pp in Game.Players()) if (pp != null) Scrap.HostGrant(pp, prize, "Prize Money");
                    float refund = Mathf.Clamp(ClassStats.Get(who, "instigator.free_shot"), 0f, 60f);
                    // The free-shot notice is sent only when the target died and the fight is not
                    // marked BadBlood.
                    if (refund > 0f && !f.BadBlood && f.Target != null && !Alive(f.Target)) Net.SendNotice(who, Notice.RefundPart, refund, "");
                }
                if (f.Owner > 0) TeamPlay.HostBest(f.Owner, TeamPlay.Ev.Fight, f.Damage);
                DiagLog($"host: fight over ({f.Hits} hits, {f.Damage:0} damage{(downed > 0 ? $", {downed} down" : "")})");
            }
            void FightsLevelStart()
            {
                // Each fight is ended quietly before the list is cleared, so enemy timers and
                // paths are restored without end-of-fight rewards.
                foreach (var f in _fights) EndFight(f, true);
                _fights.Clear();
                FightNav.Clear();
                _badBloodAt.Clear();
                _neverAttack.Clear();
                _neverTarget.Clear();
                _nextFightTick = 0f;
            }
                        void GearLevelStart()
        {
            _prospected.Clear();
            _jumpTrack.Clear();
            _taxAt.Clear();
            _padUsed.Clear();
        }
        /// <summary>
        /// Boosts the value of the first valuable a player picks up in a level, when that player
        /// has a prospect stat.
        /// </summary>
        void GearOnHolding(PlayerAvatar p, PhysGrabObject now, bool fresh)
        {
            if (!fresh) return;
            float prospect = Mathf.Clamp(ClassStats.Get(p, "gear.prospect"), 0f, 10f);
            if (prospect <= 0f) return;
            var v = now.GetComponent<ValuableObject>();
            // HashSet.Add returns false for a player already recorded, so only the first fresh
            // valuable grab per player per level is boosted.
            if (v == null || !_prospected.Add(Game.ActorNumber(p))) return;   // once per level
            float value = Game.Get<float>(v, "dollarValueCurrent", 0f);
            if (value <= 0f) return;
            // For example, a value of 1000 with prospect 5 becomes round(1000 × 1.05) = 1050.
            Game.SetValuableValue(v, Mathf.Round(value * (1f + prospect / 100f)));
            Net.SendNotice(p, Notice.Text, 0f, $"Prospecting: +{prospect:0}% value");
        }
        /// <summary>
        /// Every 0.1 s, detects players with the rocket stat leaving the ground and calls
        /// Investigate at their position with radius 6.
        /// </summary>
        void TickGearHost(List<PlayerAvatar> players, float now)
        {
            if (now < _nextGearTick) return;
            _nextGearTick = now + 0.1f;
            foreach (var p in players)
            {
                if (p == null || !Game.IsAlive(p) || ClassStats.Get(p, "gear.rocket") <= 0f) continue;
                int key = Game.ActorNumber(p); float y = p.transform.position.y;
                // A missing entry yields (0, 0), and the prev.Item1 != 0 check below then skips
                // the first sample.
                _jumpTrack.TryGetValue(key, out var prev);
                // The speed assumes samples are exactly one tick (0.1 s) apart. For example, y
                // going from 1.0 to 1.3 gives 3 m/s.
                float rise = (y - prev.Item1) / 0.1f;                      // m/s
                // Fires only on the first fast-rising sample after a near-still one (previous rise
                // below 0.5), so a long climb triggers once and not every tick.
                if (prev.Item1 != 0f && rise > 2.5f && prev.Item2 < 0.5f) Investigate(p.transform.position, 6f);
                _jumpTrack[key] = (y, rise);
            }
        }
        /// <summary>
        /// Makes valuables held by other players within 8 m of the bonding player indestructible
        /// for bond seconds, clamped to 0 to 10.
        /// </summary>
        public void HostBond(PlayerAvatar who)
        {
            if (!Host || who == null) return;
            float bond = Mathf.Clamp(ClassStats.Get(who, "gear.bond"), 0f, 10f);
            if (bond <= 0f) return;
            foreach (var other in Game.Players())
            {
                if (other == null || other == who) continue;
                // 64 is 8 m squared.
                if ((other.transform.position - who.transform.position).sqrMagnitude > 64f) continue;
                var po = HeldBy(other);
                if (po == null || po.GetComponent<ValuableObject>() == null) continue;
                po.OverrideIndestructible(bond);
            }
        }
        /// <summary>
        /// Returns a multiplier for value lost by a held valuable. It returns 1 for a non-valuable
        /// or an object nobody is grabbing, and 0 when a padding charge absorbs the loss.
        /// </summary>
        float GearLossFactor(PhysGrabObject obj)
        {
            if (obj.playerGrabbing == null || obj.GetComponent<ValuableObject>() == null) return 1f;
            float factor = 1f;
            PlayerAvatar bonded = null;
            foreach (var gr in obj.playerGrabbing)
            {
                var pa = gr != null ? gr.playerAvatar : null;
                if (pa == null) continue;
                // The first grabber becomes the bonded player and is excluded from the tax loop
                // below.
                if (bonded == null) bonded = pa;
                int shield = Mathf.RoundToInt(Mathf.Clamp(ClassStats.Get(pa, "shop.padding"), 0f, 6f));
                int key = Game.ActorNumber(pa);
                _padUsed.TryGetValue(key, out int used);
                // Each grabber has up to 6 padding charges per level. The first grabber with a
                // charge left spends it and returns 0 at once, which skips both midas and tax.
                // With shield 2 and used 0, used becomes 1 and the notice says "1 left".
                if (shield > used)
                {
                    _padUsed[key] = used + 1;
                    Net.SendNotice(pa, Notice.Text, 0f, $"Padding Kit: no value lost ({shield - used - 1} left)");
                    return 0f;
                }
                float midas = Mathf.Clamp(ClassStats.Get(pa, "gear.midas"), 0f, 25f);
                // Each grabber's midas multiplies the factor. For example, midas 20 gives ×1.2.
                if (midas > 0f) factor *= 1f + midas / 100f;
            }
            if (bonded != null)
            {
                // Every other player with the tax stat, checked at most once per 10 s each, takes 1%
                // of the bonded player's balance, and only when that balance is at least 1.
                foreach (var treasurer in Game.Players())
                {
                    if (treasurer == null || treasurer == bonded || ClassStats.Get(treasurer, "gear.tax") <= 0f) continue;
                    int k = Game.ActorNumber(treasurer);
                    if (_taxAt.TryGetValue(k, out float at) && Time.time - at < 10f) continue;   // at most once every 10s
                    _taxAt[k] = Time.time;
                    double balT = Scrap.HostBalance(Game.SteamId(bonded));
                    if (balT >= 1) Scrap.HostTake(bonded, balT * 0.01, "Taxman's Ledger");
                }
            }
            return factor;
        }
                        void PerkLevelStart()
        {
            _perkThrows.Clear();
            _dropGuardUsed.Clear();
            _carefulUsed.Clear();
            _ghostAt.Clear();
            _lastHp.Clear();
        }
        /// <summary>
        /// Applies thrower perks on release. A gentle set-down can make a valuable briefly
        /// unbreakable. A throw with at least one active effect is queued in _perkThrows for
        /// TickPerks and PerkOnGrabbed.
        /// </summary>
        void PerkOnReleased(PlayerAvatar p, PhysGrabObject obj, bool thrown, bool valuable)
        {
            if (!thrown && valuable && obj.rb != null)
            {
                // Speed below 1.5 m/s counts as set down; 2.25 is the squared threshold.
                if (obj.rb.linearVelocity.sqrMagnitude < 1.5f * 1.5f)            // d25: a valuable set down gently stays
                {
                    float soft = Mathf.Clamp(ClassStats.Get(p, "attr.artisan"), 0f, 3f);   // unbreakable for a while
                    if (soft > 0f) obj.OverrideIndestructible(soft);
                }
            }
            if (!thrown) return;
            if (valuable && ClassStats.Get(p, "perk.throw_guard") > 0f) obj.OverrideIndestructible(1f);
            // The stronger of the two stun stats is used; the two are not added.
            float stun = Mathf.Max(Mathf.Clamp(ClassStats.Get(p, "perk.throw_stun"), 0f, 2f),
                                   Mathf.Clamp(ClassStats.Get(p, "attr.throw_stun"), 0f, 2f));   // item A2
            bool catchIt = valuable && ClassStats.Get(p, "perk.catch") > 0f;
            float bullseye = valuable ? Mathf.Clamp(ClassStats.Get(p, "attr.bullseye"), 0f, 50f) : 0f;   // item A3
            bool guided = ClassStats.Get(p, "attr.guided") > 0f;                                          // item A2
            float throwDmg = Mathf.Clamp(ClassStats.Get(p, "gear.throw_dmg"), 0f, 30f);                   // item C30
            if (throwDmg > 0f)
            {
                var comb = HostDirector.Instance?.CombatOf(p);
                // Weapon damage percent scales throw damage, with the multiplier held to 0.5 to 3.
                // For example, 10 throw damage with +50% weapon damage gives 15.
                throwDmg *= Mathf.Clamp(1f + (comb?.WeaponDamage ?? 0f) / 100f, 0.5f, 3f);                // item D26
            }
            // Throws with no effect are not tracked at all.
            if (stun <= 0f && !catchIt && bullseye <= 0f && !guided && throwDmg <= 0f) return;
            // When the count passes 32, the oldest entry is dropped before the new one is added,
            // so the list never exceeds 33 entries.
            if (_perkThrows.Count > 32) _perkThrows.RemoveAt(0);
            _perkThrows.Add(new PerkThrow { Obj = obj, By = p, Start = Time.time, End = Time.time + 3f,
                                            Stun = stun > 0f, StunSec = stun, Catch = catchIt, Bullseye = bullseye, Guided = guided, ThrowDmg = throwDmg });
        }
        /// <summary>
        /// Rewards catching a tracked throw: the first live catch-enabled throw of this object
        /// raises the valuable's value by the thrower's catch percent.
        /// </summary>
        void PerkOnGrabbed(PlayerAvatar p, PhysGrabObject obj)
        {
            foreach (var t in _perkThrows)
            {
                // Grabs within 0.15 s of the throw are ignored, so an immediate regrab does not
                // count as a catch.
                if (t.Done || !t.Catch || t.Obj != obj || Time.time - t.Start < 0.15f) continue;
                // A catch consumes all remaining effects and marks the throw done, so TickPerks
                // drops it on its next pass.
                t.Catch = false; t.Bullseye = 0f; t.Guided = false; t.Done = true;
                var v = obj.GetComponent<ValuableObject>();
                if (v == null) return;
                float pct = Mathf.Clamp(ClassStats.Get(t.By, "perk.catch"), 0f, 10f);
                float value = Game.Get<float>(v, "dollarValueCurrent", 0f);
                if (value <= 0f || pct <= 0f) return;
                Game.SetValuableValue(v, Mathf.Round(value * (1f + pct / 100f)));
                Net.SendNotice(t.By, Notice.Text, 0f, $"Catch! +{pct:0}% value");
                // The thrower always gets the notice; the catcher gets a copy only if they are a
                // different player.
                if (p != t.By) Net.SendNotice(p, Notice.Text, 0f, $"Catch! +{pct:0}% value");
                return;
            }
        }
        void TickPerks(List<PlayerAvatar> players, float now)
        {
            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _perkThrows.Count - 1; i >= 0; i--)
            {
                var t = _perkThrows[i];
                // Throws that are finished, destroyed, have lost their thrower, or are older than
                // 3 s are dropped.
                if (t.Done || t.Obj == null || t.Obj.rb == null || t.By == null || now >= t.End) { _perkThrows.RemoveAt(i); continue; }
                // For the first 0.6 s, horizontal velocity above 2 m/s is rotated at most 4
                // degrees per tick toward the thrower's flat facing. Speed and vertical velocity
                // are kept.
                if (t.Guided && now - t.Start < 0.6f)
                {
                    var v = t.Obj.rb.linearVelocity;
                    var flat = new Vector3(v.x, 0f, v.z);
                    var f = t.By.transform.forward; f.y = 0f;
                    if (flat.sqrMagnitude > 4f && f.sqrMagnitude > 0.01f)
                    {
                        var aim = Vector3.RotateTowards(flat, f.normalized * flat.magnitude, 0.0698131700797732f, 0f);  // 4 deg
                        t.Obj.rb.linearVelocity = new Vector3(aim.x, v.y, aim.z);
                    }
                }
                if (!t.Stun && t.ThrowDmg <= 0f) continue;
                // Contact effects apply only while the object moves at 3 m/s or more.
                if (t.Obj.rb.linearVelocity.sqrMagnitude < 3f * 3f) continue;
                var at = t.Obj.transform.position;
                foreach (var eh in Game.LivingEnemies())
                {
                    // Only the first living enemy within 1.5 m is hit, and only once: stun and
                    // damage are cleared afterwards.
                    if ((eh.transform.position - at).sqrMagnitude >= 1.5f * 1.5f) continue;
                    if (t.Stun) Game.StunEnemy(eh, t.StunSec);
                    if (t.ThrowDmg > 0f) Game.HurtEnemy(eh, Mathf.RoundToInt(t.ThrowDmg), t.Obj.rb.linearVelocity.normalized);
                    // The throw stays tracked if a catch or bullseye is still pending, and is
                    // finished otherwise.
                    t.Stun = false; t.ThrowDmg = 0f; if (!t.Catch && t.Bullseye <= 0f) { t.Done = true; }
                    break;
                }
            }
            // The magnet runs every 0.3 s; the other host ticks are called every frame and
            // throttle themselves.
            if (now >= _nextMagnet) { _nextMagnet = now + 0.3f; TickMagnet(players); }
            TickAttrHost(players, now);
            TickGearHost(players, now);
            TickCursesHost(players, now);     // items C4/C5/C23
            TickResearchHost(players, now);  // d12/d13/d15/d16/d25
        }
        /// <summary>
        /// Pulls loose Tiny and Small valuables toward nearby magnet players. Each object is pulled
        /// by at most one player per tick.
        /// </summary>
        void TickMagnet(List<PlayerAvatar> players)
        {
            // The list is allocated only when some living player has a magnet radius, and the
            // method returns early otherwise.
            List<(PlayerAvatar, float)> mag = null;
            foreach (var p in players)
            {
                if (p == null || !Game.IsAlive(p)) continue;
                float r = Mathf.Clamp(ClassStats.Get(p, "perk.magnet"), 0f, 5f);
                if (r > 0f) (mag ??= new List<(PlayerAvatar, float)>()).Add((p, r));
            }
            if (mag == null) return;
            foreach (var entry in Game.Valuables())
            {
                var o = entry.Item1;
                if (o == null) continue;
                string size = Game.Get<object>(o, "volumeType")?.ToString() ?? "";
                if (size != "Tiny" && size != "Small") continue;
                var pg = o.GetComponent<PhysGrabObject>();
                if (pg == null || pg.rb == null) continue;
                // Objects currently grabbed by anyone are left alone.
                if (pg.playerGrabbing != null && pg.playerGrabbing.Count > 0) continue;
                var at = o.transform.position;
                foreach (var (p, r) in mag)
                {
                    // The pull aims 0.8 m above the player's position.
                    var to = p.transform.position + Vector3.up * 0.8f - at;
                    float mg = to.magnitude;
                    // Objects beyond the player's radius or already within 1 m are skipped. The
                    // first player in list order that qualifies wins.
                    if (mg > r || mg < 1f) continue;
                    // Each tick adds a 0.9 m/s velocity change toward the target, with no mass
                    // scaling.
                    pg.rb.AddForce(to / mg * 0.9f, ForceMode.VelocityChange);
                    break;
                }
            }
        }
        /// <summary>
        /// Returns the perk-based impact loss multiplier. A one-time drop guard or careful charge
        /// returns 0, and a bullseye throw in flight lowers the factor.
        /// </summary>
        float PerkLossFactor(PhysGrabObject obj)
        {
            if (obj.GetComponent<ValuableObject>() == null) return 1f;
            float factor = 1f;
            foreach (var t in _perkThrows)
            {
                if (t.Done || t.Obj != obj || t.Bullseye <= 0f) continue;
                // Only the first matching throw counts. For example, bullseye 30 gives 0.7.
                factor *= 1f - t.Bullseye / 100f;                                   // item A3
                break;
            }
            if (obj.playerGrabbing == null) return factor;
            foreach (var gr in obj.playerGrabbing)
            {
                var pa = gr != null ? gr.playerAvatar : null;
                if (pa == null) continue;
                int key = Game.ActorNumber(pa);
                // Drop guard is checked before careful. Each is used at most once per player per
                // level, because HashSet.Add succeeds only once until PerkLevelStart clears it.
                if (ClassStats.Get(pa, "perk.drop_guard") > 0f && _dropGuardUsed.Add(key))
                {
                    Net.SendNotice(pa, Notice.Text, 0f, "Butterfingers Insurance: no value lost");
                    return 0f;
                }
                if (ClassStats.Get(pa, "attr.careful") > 0f && _carefulUsed.Add(key))
                {
                    Net.SendNotice(pa, Notice.Text, 0f, "Careful: no value lost");
                    return 0f;
                }
            }
            return factor;
        }
                /// <summary>
                /// Lazily creates the loss and restore ledger for a valuable, keyed by its instance
                /// ID.
                /// </summary>
                ValueBook Book(Component v)
        {
            int id = v.GetInstanceID();
            if (!_books.TryGetValue(id, out var b)) _books[id] = b = new ValueBook();
            return b;
        }
        /// <summary>
        /// Records value lost by a valuable, found on the detector or its parent. It then credits
        /// the first holder with breakage and passes the loss on to insurer coverage.
        /// </summary>
        public void OnValueLost(Component detector, float lost)
        {
            if (!Host || detector == null || lost <= 0f) return;
            var v = detector.GetComponent<ValuableObject>() ?? detector.GetComponentInParent<ValuableObject>();
            if (v == null) return;
            var book = Book(v);
            book.Lost += lost;
            var holder = HolderOf(detector);
            if (holder != null)
            {
                TeamPlay.HostAdd(Game.ActorNumber(holder), TeamPlay.Ev.Broken, lost);
                ContractHost.HostBroke(Game.ActorNumber(holder));
            }
            InsurerCoverage(v, book, lost);
        }
        /// Raises a valuable's displayed value back toward its original, within the remaining budget.
        float TryRestore(ValuableObject v, float want, int by = 0, float extraPct = 0f)
        {
            if (v == null || want <= 0f) return 0f;
            var b = Book(v);
            // The budget is the smallest of three limits. First, the configured percent (plus
            // extra, capped at 100) of total lost, less what was already restored. Second, lost
            // less insured less restored. Third, original value less current value. With lost 200
            // at 50%, insured 50 and value 820 of 1000, the limits are 100, 150 and 180. A request
            // for 120 therefore pays 100.
            float budget = Mathf.Clamp(Plugin.Cfg.RestorerMaxPercent.Value + extraPct, 0f, 100f) / 100f * b.Lost - b.Restored;
            budget = Mathf.Min(budget, b.Lost - b.Insured - b.Restored);
            float cur = Game.Get<float>(v, "dollarValueCurrent", 0f);
            float orig = Game.Get<float>(v, "dollarValueOriginal", cur);
            budget = Mathf.Min(budget, orig - cur);
            float pay = Mathf.Min(want, budget);
            // Restorations under 1 are refused and leave the ledger untouched.
            if (pay < 1f) return 0f;
            b.Restored += pay;
            TeamPlay.HostAdd(by, TeamPlay.Ev.Restored, pay);
            ContractHost.NoteClassEvent(by, "restorer", pay);
            Game.SetValuableValue(v, cur + pay);
            return pay;
        }
        /// <summary>
        /// Multiplies impact loss by holder class protection, scavenging, the Fragile curse,
        /// difficulty, ascension and a nearby freight-line cartwright. The result is clamped to 0
        /// to 3.
        /// </summary>
        public float ThirdWaveLossFactor(UnityEngine.Component detector)
        {
            if (detector == null) return 1f;
            var obj = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (obj == null) return 1f;
            float f = 1f;
            if (obj.playerGrabbing != null)
                foreach (PhysGrabber gr in obj.playerGrabbing)
                {
                    PlayerAvatar pa = gr != null ? gr.playerAvatar : null;
                    if (pa == null) continue;
                    string cls = ClassStats.ClassOf(pa);
                    // Each restorer or insurer holder takes up to 40% off, compounding. A restorer
                    // at 20 under Fragile gives 0.8 × 1.25 = 1.0.
                    if (cls == "restorer") f *= 1f - Mathf.Clamp(ClassStats.Get(pa, "restorer.protect"), 0f, 40f) / 100f;   // item 4
                    if (cls == "insurer") f *= 1f - Mathf.Clamp(ClassStats.Get(pa, "insurer.held_guard"), 0f, 40f) / 100f;  // item D4
                }
            if (_scavenged.TryGetValue(obj.GetInstanceID(), out float sc)) f *= sc;   // item A13
            if (TeamContracts.CurseNow == "Fragile") f *= 1.25f;                      // item C5
            if (Difficulty.FragileGoods) f *= 1.25f;                                        // item B6-A
            f *= Ascension.ValuableDamageMult;                                           // item B23
            var cart = Game.Get<UnityEngine.Component>(obj, "impactDetector");
            // In a cart, only the first cartwright with freight_line within 8 m applies the
            // reduction.
            if (cart != null && Game.Get<bool>(cart, "inCart"))
                foreach (PlayerAvatar pa in Game.Players())
                    if (pa != null && ClassStats.ClassOf(pa) == "cartwright" && Synergies.Has(pa, "freight_line"))
                        if ((pa.transform.position - obj.transform.position).sqrMagnitude <= 64f) { f *= 1f - Mathf.Clamp(Synergies.V("freight_line"), 0f, 40f) / 100f; break; }
            return Mathf.Clamp(f, 0f, 3f);
        }
                        /// <summary>
                        /// Refreshes the cached hinge list at most every 3 s and falls back to an
                        /// empty array if the search throws.
                        /// </summary>
                        void RefreshHinges()
        {
            if (Time.time < _nextHingeScan) return;
            _nextHingeScan = Time.time + 3f;
            try { _hinges = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None); }
            catch { _hinges = Array.Empty<PhysGrabHinge>(); }
        }
        /// <summary>
        /// Every 0.5 s, records the time each room is first entered by any player. Each room is
        /// counted once in total, not once per player.
        /// </summary>
        void TickEnteredRooms(List<PlayerAvatar> players, float now)
        {
            if (now < _nextRoomCheck) return;
            _nextRoomCheck = now + 0.5f;
            foreach (var p in players)
            {
                Component c = p != null ? Game.Get<Component>(p, "RoomVolumeCheck") : null;
                if (c == null) continue;
                if (Game.Get<object>(c, "CurrentRooms") is not IList cur) continue;
                foreach (object o in cur)
                    if (o is RoomVolume rv && rv != null && _entered.Add(rv.GetInstanceID()))
                    { _enteredAt[rv.GetInstanceID()] = now; if (!Game.Get<bool>(rv, "Truck")) TeamPlay.HostAdd(Game.ActorNumber(p), TeamPlay.Ev.Rooms, 1f); }
            }
        }
        static List<RoomVolume> RoomsOf(Component c)
        {
            var list = new List<RoomVolume>();
            // Tries the lower-case field name first, then the capitalised one.
            var v = Game.Get<Component>(c, "roomVolumeCheck") ?? Game.Get<Component>(c, "RoomVolumeCheck");
            if (v != null && Game.Get<object>(v, "CurrentRooms") is IList cur)
                foreach (object o in cur)
                    if (o is RoomVolume rv && rv != null) list.Add(rv);
            return list;
        }
        /// <summary>
        /// Returns whether a ray from a to b meets nothing solid. It stops 0.05 m short of b, and
        /// points closer than 0.05 m count as clear.
        /// </summary>
        static bool LineClear(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.05f) return true;
            int n = Physics.RaycastNonAlloc(a, d / len, _losHits, len - 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = _losHits;
            // A full buffer may have dropped hits, so the query is repeated with RaycastAll to see
            // them all.
            if (n >= _losHits.Length) { hits = Physics.RaycastAll(a, d / len, len - 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore); n = hits.Length; }
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                // Hits on moving physics bodies, grabbable objects, players and enemies are
                // ignored; only static or kinematic geometry blocks. Any single blocking hit
                // decides, so hit order does not matter.
                if (h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
                if (h.collider.GetComponentInParent<PhysGrabObject>() != null || h.collider.GetComponentInParent<PlayerAvatar>() != null || h.collider.GetComponentInParent<EnemyRigidbody>() != null) continue;
                return false;
            }
            return true;
        }
        static PlayerAvatar HolderOf(Component detector)
        {
            // Returns the first non-null grabber of the detector's object, or null if nobody holds
            // it.
            var obj = detector.GetComponent<PhysGrabObject>() ?? detector.GetComponentInParent<PhysGrabObject>();
            if (obj == null || obj.playerGrabbing == null) return null;
            foreach (var gr in obj.playerGrabbing)
                if (gr != null && gr.playerAvatar != null) return gr.playerAvatar;
            return null;
        }

        /// <summary>
        /// Uses the root transform, so any collider or child of an enemy maps to the same key.
        /// </summary>
        static int EnemyKey(Component c) => c.transform.root.GetInstanceID();
        /// <summary>
        /// Resamples a player's position at most every 0.5 s and reports still if they moved under
        /// 0.3 m (0.09 squared). Between samples the cached answer is returned, and the first call
        /// returns false.
        /// </summary>
        bool StandingStill(PlayerAvatar p)
        {
            int k = Game.ActorNumber(p); var pos = p.transform.position;
            if (!_stillCheck.TryGetValue(k, out var st)) { _stillCheck[k] = (pos, Time.time, false); return false; }
            if (Time.time - st.Item2 < 0.5f) return st.Item3;
            bool yes = (pos - st.Item1).sqrMagnitude < 0.09f;
            _stillCheck[k] = (pos, Time.time, yes);
            return yes;
        }
        /// <summary>
        /// True if any unexpired field covers the point. Expired fields are only skipped here, not
        /// removed.
        /// </summary>
        public bool InZeroG(Vector3 pos)
        {
            float now = Time.time;
            foreach (var f in _fields)
                if (now < f.End && (f.Pos - pos).sqrMagnitude <= f.Radius * f.Radius) return true;
            return false;
        }
        public void NoteStunned(Component enemyPart)
        {
            // Records the stun time only on the host.
            if (Host) _stunnedAt[EnemyKey(enemyPart)] = Time.time;
        }
        void MarkSheep(EnemyHealth eh, float seconds)
        {
            // The sheep duration is clamped to 0 to 30 s from now.
            _sheepUntil[EnemyKey(eh)] = Time.time + Mathf.Clamp(seconds, 0f, 30f);
        }
}
