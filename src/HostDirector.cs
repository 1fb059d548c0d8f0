/*
 * Runs the host's share of the game rules: valuable rarity and appraisal, carry credit for banked
 * valuables, elite enemy rolls and upkeep, damage, stun and noise adjustments, bleeds, slows,
 * elemental statuses and field-research events. Update does work only on the master client with a
 * level ready, and wraps UpdateMain in a meter and an error guard. UpdateMain runs slower scans
 * every 1s and appraisals every 0.5s, and it ticks elites, bleeds, slows and elements every frame.
 * Other code calls the public hooks, and BeforeWeaponHit's HitState must be handed to
 * AfterWeaponHit, because the pair raises and then restores the collider's damage and stun. Most
 * per-level dictionaries are keyed by Unity instance id or network view id and are emptied in
 * OnLevelStart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG
{
    // Host-only simulation for everything client plugins can't do: Valuable
    // value boosts (Appraise) and anything enemy-side (elites, bleed-per-hit).
    // Runs on the master client only; clients receive the effects through the
    // already-replicated game state.
    internal sealed class HostDirector : MonoBehaviour
    {
        internal static bool BypassStealth;

        /// <summary>Elemental weapons: the statuses one enemy carries.</summary>
        private sealed class ElemStatus
        {
            /// <summary>
            /// Kept so TickElements can deal burn damage and find dead enemies without looking them
            /// up again.
            /// </summary>
            public EnemyHealth Eh;
            /// <summary>
            /// Network id taken once, when the entry is created; entries whose id is 0 are kept and
            /// ticked but never broadcast.
            /// </summary>
            public int ViewId;
            /// <summary>
            /// Stack counts. Each one counts only while the time is before its matching End time,
            /// so stale stacks are ignored rather than zeroed; a new hit restarts an expired count
            /// from zero.
            /// </summary>
            public int Burn, Chill, Rot, Weaken;
            public float BurnEnd, ChillEnd, RotEnd, WeakenEnd;
            /// <summary>
            /// Times of non-blast chill hits; entries older than 4s are dropped on each chill hit,
            /// and five recent ones trigger a freeze.
            /// </summary>
            public readonly List<float> ChillHits = new List<float>(6);
            /// <summary>
            /// Fractional burn damage carried between 0.25s ticks, so per-tick amounts below 1
            /// still add up to whole hits.
            /// </summary>
            public float BurnAcc;
            public float FrozenUntil;
            /// <summary>
            /// Set to the end of a freeze plus 8s; until then, chill hits still stack but cannot
            /// freeze again.
            /// </summary>
            public float FreezeImmuneUntil;
            public float PanicReady;   // burn stagger cooldown
            /// <summary>
            /// Set to the stun time plus 3s, which also lets TickElements tell that a shock stun
            /// happened within the last 0.4s.
            /// </summary>
            public float StaticReady;  // shock stun cooldown

            /// <summary>
            /// True when every status has zero stacks or has run past its end time and no freeze is
            /// active; TickElements then drops the entry.
            /// </summary>
            public bool Empty(float now)
            {
                return (Burn == 0 || now >= BurnEnd)
                    && (Chill == 0 || now >= ChillEnd)
                    && (Rot == 0 || now >= RotEnd)
                    && (Weaken == 0 || now >= WeakenEnd)
                    && now >= FrozenUntil;
            }
        }

        /// <summary>
        /// Statuses per enemy, keyed by EnemyHealth instance id; entries are created on the first
        /// elemental hit and removed on death or once Empty.
        /// </summary>
        private readonly Dictionary<int, ElemStatus> _elem = new Dictionary<int, ElemStatus>();
        /// <summary>
        /// Scratch list of keys to remove after the loop, since a Dictionary can't be changed while
        /// it is enumerated.
        /// </summary>
        private readonly List<int> _elemGone = new List<int>();
        /// <summary>
        /// Change key of the last status broadcast. Empty together with an empty _elem lets
        /// TickElements return at once.
        /// </summary>
        private string _elemSent = "";
        /// <summary>
        /// _elemNext gates the 0.25s status tick, and _elemSendNext gates the 0.5s broadcast.
        /// </summary>
        private float _elemNext, _elemSendNext;
        /// <summary>
        /// Keys of log lines already written this level, built from level, actor, element and
        /// outcome.
        /// </summary>
        private readonly HashSet<string> _elemLogged = new HashSet<string>();
        /// <summary>
        /// Last wielder summary sent; "" while elements are off or nobody wields one.
        /// </summary>
        private string _elemPlayersSent = "";

        private void ElementsLevelStart()
        {
            _elem.Clear();
            _elemSent = "";
            // No built summary can equal this value, because a non-empty one ends in "; ", so the
            // next ElementsPlayersTick sends even an empty wielder list.
            _elemPlayersSent = "\x01";      // force re-announce of who wields what
            Net.SendElements(new int[0], new byte[0]);      // drop any carried set from last round
        }

        /// <summary>
        /// Creates the status on first use; its ViewId is read only then.
        /// </summary>
        private ElemStatus ElemOf(EnemyHealth eh)
        {
            int id = eh.GetInstanceID();
            ElemStatus st;
            if (!_elem.TryGetValue(id, out st)) _elem[id] = st = new ElemStatus { Eh = eh, ViewId = Elites.ViewId(eh) };
            return st;
        }

        /// <summary>An elemental hit needs a held supported weapon, and the hurt collider
        /// must belong to that weapon or to no grabbable object at all.</summary>
        private static bool ElementalHit(PlayerAvatar attacker, Component col, out bool blast)
        {
            // blast is set before any return, so callers can read it whatever the result.
            blast = ClassHost.IsExplosion(col);
            PhysGrabber pg = attacker.physGrabber;
            // grabbed and grabbedPhysGrabObject are read by field name through Game.Get; held
            // stays null unless the grabber is grabbing.
            PhysGrabObject held = pg != null && Game.Get<bool>(pg, "grabbed") ? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject") : null;
            if (held == null) return false;
            string reason;
            // The held object qualifies if OverclockWeapons accepts it or an ItemMelee sits on it
            // or on a child.
            if (!OverclockWeapons.Supported(held, out reason) && held.GetComponent<ItemMelee>() == null && held.GetComponentInChildren<ItemMelee>() == null) return false;
            // A collider under a different grabbable object makes the hit non-elemental, while one
            // with no grabbable parent at all still counts.
            PhysGrabObject onCol = col.GetComponentInParent<PhysGrabObject>();
            return onCol == null || onCol == held;
        }

        private void ElementOnHit(PlayerAvatar attacker, EnemyHealth target, HurtCollider col, int dealt)
        {
            // Needs the elements toggle, a target and positive damage. Elements.Of returns 0 when
            // the attacker has no element, and 1 to 5 select the cases in ApplyElement.
            if (!Elements.On || target == null || dealt <= 0) return;
            int e = Elements.Of(attacker);
            if (e == 0) return;
            bool blast;
            if (!ElementalHit(attacker, col, out blast))
            {
                // The message is built only if ElemLogOnce writes it, so skipped repeats cost no
                // formatting.
                ElemLogOnce(attacker, e, "miss", () => string.Format("[elements] {0}:{1} has {2} but this hit didn't carry it ({3}; hit by {4}).",
                    Game.ActorNumber(attacker), ClassClaims.NameOf(Game.ActorNumber(attacker)), Elements.Names[e], HeldText(attacker), col.name));
                return;
            }
            // chained is false for direct hits; only a shock arc passes true.
            ApplyElement(target, e, dealt, blast, false);
            ElemLogOnce(attacker, e, "hit", () => "[elements] " + ClassClaims.NameOf(Game.ActorNumber(attacker)) + "'s " + Elements.Names[e]
                + " (" + Elements.SourceOf(attacker, e) + ") applied " + Elements.Status[e] + " to " + ClassHost.EnemyName(target) + (blast ? " (blast)" : "")
                + " with " + HeldText(attacker) + ".");
        }

        // Once per level per player per element per outcome, so the log isn't flooded.
        private void ElemLogOnce(PlayerAvatar p, int e, string kind, Func<string> line)
        {
            // HashSet.Add returns false for a repeat key, so each level, actor, element and
            // outcome logs once.
            if (!_elemLogged.Add(RunInfo.LevelIndex + ":" + Game.ActorNumber(p) + ":" + e + ":" + kind)) return;
            // At 400 keys the whole set is cleared, so lines already logged can appear again.
            if (_elemLogged.Count > 400) _elemLogged.Clear();
            // The Func defers building the string until it is known to be written.
            Plugin.Log.LogInfo(line());
        }

        /// <summary>
        /// Diagnostic text for the element log; it runs the same support test as ElementalHit,
        /// without the collider check.
        /// </summary>
        private static string HeldText(PlayerAvatar p)
        {
            PhysGrabber pg = p.physGrabber;
            PhysGrabObject held = pg != null && Game.Get<bool>(pg, "grabbed") ? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject") : null;
            if (held == null) return "holding nothing";
            string reason;
            bool supported = OverclockWeapons.Supported(held, out reason) || held.GetComponentInChildren<ItemMelee>() != null;
            return "holding " + held.name + " (" + (supported ? "supported" : "not a supported weapon") + ")";
        }

        /// <summary>Who's wielding what, for everyone's tint on visiting players.</summary>
        private void ElementsPlayersTick()
        {
            // With elements off, one empty list goes out to clear tints, then nothing more is sent
            // until they are on again.
            if (!Elements.On) { if (_elemPlayersSent != "") { _elemPlayersSent = ""; Net.SendPlayerElements(new int[0], new byte[0]); } return; }
            List<int> ids = new List<int>();
            List<byte> els = new List<byte>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Players with element 0 are left out, so the id and element arrays stay parallel and
            // hold wielders only.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null) continue;
                int e = Elements.Of(p);
                if (e == 0) continue;
                int actor = Game.ActorNumber(p);
                ids.Add(actor); els.Add((byte)e);
                // The summary includes names and element sources, so a change of source alone also
                // triggers a resend.
                sb.Append(ClassClaims.NameOf(actor)).Append(' ').Append(Elements.Names[e]).Append(" (").Append(Elements.SourceOf(p, e)).Append("); ");
            }
            string s = sb.ToString();
            // Sending happens only when the summary text changed since the last send.
            if (s == _elemPlayersSent) return;
            _elemPlayersSent = s;
            Plugin.Log.LogInfo("[elements] weapon elements: " + (s == "" ? "none" : s.TrimEnd(' ', ';')));
            Net.SendPlayerElements(ids.ToArray(), els.ToArray());
        }

        /// <summary>Adds an element's status to an enemy. Its innate element applies at half
        /// strength, its weakness at double; bosses take half power.</summary>
        private void ApplyElement(EnemyHealth eh, int e, int dealt, bool blast, bool chained)
        {
            // All the timings below are measured in Time.time seconds.
            float now = Time.time;
            float strength = Elements.Strength;
            ElemStatus st = ElemOf(eh);
            bool boss;
            Elites.Info inf;
            // Tier 3 or higher counts as a boss here; bosses get half power and no burn stagger.
            boss = Elites.TryGet(eh, out inf) && inf.Tier >= 3;
            int innate, weakness;
            int tier0;
            Elites.Info info;
            if (Elites.TryGet(eh, out info)) tier0 = info.Tier;
            else tier0 = 0;
            // Affinity returns the enemy's innate and weakness element for its view id and elite
            // tier; tier 0 is used for non-elites.
            var wa = Elements.Affinity(st.ViewId, tier0);
            innate = wa.Item1;
            weakness = wa.Item2;
            // Innate applies half power; weakness doubles it.
            float sev = innate == e ? 0.5f : weakness == e ? 2f : 1f;
            // Gives 2 stacks per hit against a weakness and 1 otherwise; the Max(1, ...) keeps it
            // at least 1 before the innate coin flip below.
            int add = Mathf.Max(1, Mathf.RoundToInt(sev >= 2f ? 2f : 1f));  // stacks per hit: two against a weakness
            // Against innate resistance, half the hits add nothing.
            if (sev < 1f && UnityEngine.Random.value < 0.5f) add = 0;
            // A weakness on a normal enemy at strength 1 gives power 2; the innate element on a
            // boss gives 0.5 × 0.5 = 0.25.
            float power = (boss ? 0.5f : 1f) * sev * strength; // bosses take half
            switch (e)
            {
                case 1: // Burn: shatters a freeze, stacks a DOT, and staggers on a cooldown
                    // Only a non-blast burn hit shatters, and only while a freeze is running.
                    if (!blast && now < st.FrozenUntil)
                    {
                        st.FrozenUntil = now; // the crack shatters a frost lock in progress
                        // Shatter damage at strength 1 with 50 dealt is 50 × 0.30 + 15 = 30, on
                        // top of the hit itself.
                        Game.HurtEnemy(eh, Mathf.RoundToInt((dealt * 0.30f + 15f) * strength), Vector3.up);
                        Net.SendElementCombo(st.ViewId, "SHATTER");
                    }
                    // Stacks cap at 3 and the 4s timer restarts on every burn hit, even one that
                    // adds no stack.
                    st.Burn = Mathf.Min(3, (now < st.BurnEnd ? st.Burn : 0) + add);
                    st.BurnEnd = now + 4f;
                    // Burn can be 0 here only when an innate coin flip added nothing to an expired
                    // burn; then the stagger and its 8s cooldown are skipped.
                    if (!boss && now >= st.PanicReady && st.Burn > 0)
                    {
                        st.PanicReady = now + 8f; // stagger cooldown
                        Game.StunEnemy(eh, 0.6f * strength);
                        return;
                    }
                    break;
                case 2: // Shock: the stun-lock element
                    // Chain hits skip the 3s cooldown check, but they still reset it.
                    if (now >= st.StaticReady || chained)
                    {
                        st.StaticReady = now + 3f;
                        // An active chill soaks the target; a soaked non-blast shock doubles the
                        // stun.
                        bool soaked = st.Chill > 0 && now < st.ChillEnd;
                        // At power 1 the stun is 0.4s, or 0.8s when soaked; a resisted boss hit at
                        // power 0.25 gets 0.1s, still above the 0.05s floor.
                        float sec = 0.4f * power * (soaked && !blast ? 2f : 1f);
                        if (soaked && !blast) Net.SendElementCombo(st.ViewId, "OVERLOAD"); // soaked + conducted = lockdown
                        if (sec > 0.05f) Game.StunEnemy(eh, sec);
                    }
                    // Arc to a neighbor. Chain hits never spawn chain hits.
                    if (!chained && !blast && UnityEngine.Random.value < 0.15f * strength)
                    {
                        // best is a squared distance, so only neighbours within 5m can be picked.
                        EnemyHealth near = null; float best = 25f;
                        foreach (EnemyHealth other in Game.LivingEnemies())
                        {
                            if (other == null || other == eh) continue;
                            // One monster, whatever body the multi-collider rig reports it through.
                            if (other.transform.root == eh.transform.root) continue;
                            float d = (other.transform.position - eh.transform.position).sqrMagnitude;
                            if (d < best) { best = d; near = other; }
                        }
                        if (near != null)
                        {
                            // The arc deals 20% of the triggering hit, at least 1; with 12 dealt
                            // that is round(2.4) = 2.
                            Game.HurtEnemy(near, Mathf.Max(1, Mathf.RoundToInt(dealt * 0.20f)), (near.transform.position - eh.transform.position).normalized);
                            // Passing chained = true makes the neighbour take the stun without
                            // rolling a further arc.
                            ApplyElement(near, 2, 0, false, true);
                            if (st.Burn > 0 && now < st.BurnEnd) // a burning source sets the neighbor alight
                            {
                                ElemStatus nst = ElemOf(near);
                                // A spread burn adds exactly 1 stack to the neighbour, whatever
                                // the source's stacks.
                                nst.Burn = Mathf.Min(3, (now < nst.BurnEnd ? nst.Burn : 0) + 1);
                                nst.BurnEnd = now + 4f;
                                Net.SendElementCombo(nst.ViewId, "SHORT CIRCUIT");
                            }
                        }
                    }
                    break;
                case 3: // Chill
                    // Chill caps at 4 stacks with a 4s timer that restarts on each hit.
                    st.Chill = Mathf.Min(4, (now < st.ChillEnd ? st.Chill : 0) + add);
                    st.ChillEnd = now + 4f;
                    Elites.Info einfo;
                    // Only non-elites get a slow entry here; it replaces any slow already stored
                    // for the enemy. At 3 stacks and strength 1 the speed factor is 1 − 0.3 = 0.7,
                    // and it never goes below 0.6.
                    if (!Elites.TryGet(eh, out einfo)) _slows[eh.GetInstanceID()] = (eh, st.ChillEnd, 1f - Mathf.Min(0.4f, 0.1f * st.Chill * strength));
                    if (!blast) // blasts don't count toward the freeze
                    {
                        // Hit times older than 4s are dropped, so the freeze needs 5 non-blast
                        // hits within that window.
                        st.ChillHits.RemoveAll(x => now - x > 4f);
                        st.ChillHits.Add(now);
                        // Clearing the list means a later freeze needs 5 fresh hits again.
                        if (st.ChillHits.Count >= 5 && now >= st.FreezeImmuneUntil)
                        {
                            st.ChillHits.Clear();
                            float sec = 1.5f * power; // bosses and resistant targets thaw early
                            // At power 1 a freeze lasts 1.5s, and the target can't freeze again
                            // for 9.5s from now.
                            if (sec > 0.05f) { Game.StunEnemy(eh, sec); st.FrozenUntil = now + sec; st.FreezeImmuneUntil = now + sec + 8f; }
                        }
                    }
                    break;
                case 4: // Corrode: extra damage taken
                    // Corrode caps at 4 stacks over 6s; ElementRotPct turns the stacks into extra
                    // damage taken, and active rot also speeds up burn.
                    st.Rot = Mathf.Min(4, (now < st.RotEnd ? st.Rot : 0) + add);
                    st.RotEnd = now + 6f;
                    break;
                case 5: // Weaken
                    // Weaken caps at 3 stacks over 5s; in this class its stacks only feed Empty
                    // and the broadcast.
                    st.Weaken = Mathf.Min(3, (now < st.WeakenEnd ? st.Weaken : 0) + add);
                    st.WeakenEnd = now + 5f;
                    break;
            }
        }

        /// <summary>Corrode: extra damage taken, 5% per stack, capped at the mark limit.</summary>
        private float ElementRotPct(EnemyHealth eh)
        {
            // Returns early while no enemy has a status, which keeps the per-hit cost low.
            if (_elem.Count == 0) return 0f;
            ElemStatus st;
            if (!_elem.TryGetValue(eh.GetInstanceID(), out st) || st.Rot == 0 || Time.time >= st.RotEnd) return 0f;
            // 3 stacks at strength 1 gives 15% extra damage taken, limited by MaxMarkDamage.
            return Mathf.Min(Mathf.Clamp(st.Rot, 0, 4) * 5f * Elements.Strength, Plugin.Cfg.MaxMarkDamage.Value);
        }

        /// <summary>Burn damage over time, status expiry, and the status snapshot broadcast.</summary>
        private void TickElements()
        {
            // Runs when statuses exist, or when the last broadcast was non-empty and still needs
            // clearing.
            if ((_elem.Count == 0 && _elemSent == "") || Time.time < _elemNext) return;
            float now = Time.time;
            _elemNext = now + 0.25f;
            _elemGone.Clear();
            foreach (KeyValuePair<int, ElemStatus> kv in _elem)
            {
                ElemStatus st = kv.Value;
                // Entries for destroyed, dead or zero-health enemies are queued for removal before
                // any damage is dealt.
                if (st.Eh == null || Game.Get<bool>(st.Eh, "dead") || Game.Get<int>(st.Eh, "healthCurrent", 1) <= 0) { _elemGone.Add(kv.Key); continue; }
                if (st.Burn > 0 && now < st.BurnEnd)
                {
                    bool rotted = st.Rot > 0 && now < st.RotEnd;
                    // Burn gives 3 damage per stack per second, 1.5× while rotting. 2 stacks at
                    // strength 1 add 1.5 per 0.25s tick: hurt 1 and carry 0.5, then 2.0 gives a
                    // hurt of 2.
                    st.BurnAcc += 3f * st.Burn * 0.25f * Elements.Strength * (rotted ? 1.5f : 1f);
                    int whole = Mathf.FloorToInt(st.BurnAcc);
                    if (whole > 0) { st.BurnAcc -= whole; Game.HurtEnemy(st.Eh, whole, Vector3.up); }
                }
                if (st.Empty(now)) _elemGone.Add(kv.Key);
            }
            foreach (int id in _elemGone) _elem.Remove(id);
            // Statuses tick every 0.25s, but the snapshot goes out at most every 0.5s.
            if (now < _elemSendNext) return;
            _elemSendNext = now + 0.5f;
            List<int> ids = new List<int>(_elem.Count);
            List<byte> packed = new List<byte>(_elem.Count * 5);
            System.Text.StringBuilder key = new System.Text.StringBuilder();
            foreach (ElemStatus st in _elem.Values)
            {
                // At most 64 enemies go into one snapshot, and enemies without a view id are
                // skipped.
                if (st.ViewId == 0 || ids.Count >= 64) continue;
                byte b = (byte)(now < st.BurnEnd ? st.Burn : 0);
                byte ch = (byte)(now < st.ChillEnd ? st.Chill : 0);
                byte ro = (byte)(now < st.RotEnd ? st.Rot : 0);
                byte we = (byte)(now < st.WeakenEnd ? st.Weaken : 0);
                bool frozen = now < st.FrozenUntil;
                // Bit 2: a shock stun fired within the last 0.4s.
                bool ability = now < st.StaticReady - 2.6f;
                // Flag bits: 1 burn, 2 recent shock stun, 4 chill, 8 rot, 16 weaken, 64 frozen.
                // Each enemy then sends this byte plus four stack counts, 5 bytes, which matches
                // the list's capacity.
                byte ab = (byte)((b > 0 ? 1 : 0) | (ability ? 2 : 0) | (ch > 0 ? 4 : 0) | (ro > 0 ? 8 : 0) | (we > 0 ? 16 : 0) | (frozen ? 64 : 0));
                if (ab == 0) continue; // nothing left to show
                ids.Add(st.ViewId); packed.Add(ab); packed.Add(b); packed.Add(ch); packed.Add(ro); packed.Add(we);
                // The key stores every sent value, so an unchanged snapshot isn't sent again.
                key.Append(st.ViewId).Append(':').Append(ab).Append(b).Append(ch).Append(ro).Append(we).Append(';');
            }
            string s = key.ToString();
            // When every status has faded, s becomes "" and one empty snapshot goes out, after
            // which the early return in this method applies.
            if (s == _elemSent) return;
            _elemSent = s;
            Net.SendElements(ids.ToArray(), packed.ToArray());
        }

        /// <summary>
        /// Set in Awake; the last HostDirector to wake is the one other code reaches.
        /// </summary>
        public static HostDirector Instance { get; private set; }

        /// <summary>Whether a valuable already got its appraisal bonus.</summary>
        public bool WasAppraised(Component v)
        {
            // The id is added in TickAppraisals when a valuable gets its bonus, and the set is
            // cleared at level start.
            return v != null && _appraised.Contains(v.GetInstanceID());
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Resets all per-level state and reseeds the elite rolls.</summary>
        public void OnLevelStart()
        {
            // Starters.HostTick gets the seconds since this moment.
            _levelStartAt = Time.time;
            _valuablesDone.Clear();
            _appraised.Clear();
            _valuableRarity.Clear();
            _carried.Clear();
            _contrib.Clear();
            _marks.Clear();
            _firstStruck.Clear();
            _staticHits.Clear();
            _slows.Clear();
            // Also sends an empty status set, so clients drop statuses left over from the last
            // level.
            ElementsLevelStart();
            // Each research reset runs under PatchGuard, so a failure in one doesn't stop the rest
            // of the reset.
            PatchGuard.Run("research E level", ResearchLevelStartE);
            PatchGuard.Run("research X level", ResearchLevelStartX);
            PatchGuard.Run("research C level", ResearchLevelStartC);
            _valuableList.Clear();
            _enemiesRolled.Clear();
            _eliteCache.Clear();
            // _combat, _vampAt, _lifestealAcc, _lastHitBy and _hustle are not cleared here and
            // carry over between levels.
            _regenAcc.Clear();
            _lastHurt.Clear();
            _shields.Clear();
            _speed.Clear();
            _agents.Clear();
            _bleeds.Clear();
            // The elite roll generator is reseeded from the level index through RunInfo.RngFor, so
            // each level starts with its own seed.
            _rng = RunInfo.RngFor(RunInfo.LevelIndex * 9973 + 5);
            // The elite table is cleared only on the master client.
            if (Game.IsMaster()) Elites.Clear();
            ContractHost.NewLevel();
            Bosses.NewLevel();
            Crafting.NewLevel();
        }

        // Combat stats per remote player, keyed by actor number.
        private readonly Dictionary<int, Combat> _combat = new Dictionary<int, Combat>();

        /// <summary>Stores a player's combat stats.</summary>
        public void SetCombat(int actor, Combat c)
        {
            // Replaces the whole entry for that actor; the local player's value is not read from
            // here.
            _combat[actor] = c;
        }

        /// <summary>Read the host's copy for remote players, falling back to the live lists
        /// the runtime already aggregates locally.</summary>
        public Combat CombatOf(PlayerAvatar p)
        {
            return CombatFor(p);
        }

        /// <summary>Hearing multiplier for a sound: the quietest living player within 3.5m
        /// cuts it, and a loud one (negative noise) raises it.</summary>
        public float NoiseMultiplier(Vector3 at)
        {
            // quiet tracks the highest non-negative noise value and loud the lowest negative one,
            // among living players within range.
            float quiet = 0f, loud = 0f;
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || !Game.IsAlive(p)) continue;
                // 12.25 is 3.5 squared, so only players within 3.5m of the sound count.
                if ((p.transform.position - at).sqrMagnitude > 12.25f) continue;
                float n = CombatFor(p).Noise;
                // Sprint and crouch bonuses apply only to a player who isn't already loud.
                if (n >= 0f && Game.Get<bool>(p, "isSprinting"))
                    n += Mathf.Clamp(ClassStats.Get(p, "attr.sprint_noise"), 0f, 30f);
                if (n >= 0f && Game.Get<bool>(p, "isCrouching"))
                {
                    n += Mathf.Clamp(ClassStats.Get(p, "perk.crouch_noise"), 0f, 20f);
                    n += Mathf.Clamp(ClassStats.Get(p, "attr.crouch_noise"), 0f, 20f);
                    // Quiet crouch sets the player straight to the reduction cap instead of adding
                    // to it.
                    if (ClassStats.Get(p, "perk.quiet_crouch") > 0f) n = Plugin.Cfg.MaxNoiseReduction.Value;
                }
                quiet = Mathf.Max(quiet, n);
                loud = Mathf.Min(loud, n);
            }
            // quiet 30 and loud 0 give 0.7; quiet 0 and loud −20 give 1.2; both together give
            // 0.84. Reduction is capped by MaxNoiseReduction and loudness by 50.
            return (1f - Mathf.Clamp(quiet, 0f, Plugin.Cfg.MaxNoiseReduction.Value) / 100f) * (1f - Mathf.Clamp(loud, -50f, 0f) / 100f);
        }

        private Combat CombatFor(PlayerAvatar p)
        {
            // A null player gives default Combat, all zeros, so callers need no null check.
            if (p == null) return default(Combat);
            // The local player's stats come live from RpgRuntime; remote players use the last
            // SetCombat value, or zeros if none arrived.
            if (p == Game.LocalPlayer()) return RpgRuntime.Instance?.LocalCombat() ?? default(Combat);
            Combat c;
            if (!_combat.TryGetValue(Game.ActorNumber(p), out c)) return default(Combat);
            return c;
        }

        /// <summary>Damage protection for a grabbed item: the best among the players holding it.</summary>
        public float HeldItemProtection(Component detector)
        {
            // Any exception while reading grab state gives no protection instead of breaking the
            // hit.
            try
            {
                if (detector == null) return 0f;
                PhysGrabObject pgo = detector.GetComponent<PhysGrabObject>();
                if (pgo == null) pgo = detector.GetComponentInParent<PhysGrabObject>();
                if (pgo == null) return 0f;
                // playerGrabbing is read as a plain IList by field name; each entry is expected to
                // be a Component.
                System.Collections.IList grabbing = Game.Get<System.Collections.IList>(pgo, "playerGrabbing");
                if (grabbing == null || grabbing.Count == 0) return 0f;
                float best = 0f;
                foreach (object o in grabbing)
                {
                    Component g = o as Component;
                    if (g == null) continue;
                    PlayerAvatar av = Game.Get<PlayerAvatar>(g, "playerAvatar");
                    // Falls back to a PlayerAvatar on the grabber's parents when the playerAvatar
                    // field is empty.
                    if (av == null) av = g.GetComponentInParent<PlayerAvatar>();
                    best = Mathf.Max(best, CombatFor(av).ItemProtection);
                }
                return Mathf.Clamp(best, 0f, Plugin.Cfg.MaxHeldItemProtection.Value);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Valuables whose rarity has been rolled; each is rolled once per level.
        /// </summary>
        private readonly HashSet<int> _valuablesDone = new HashSet<int>();
        private readonly HashSet<int> _appraised = new HashSet<int>();
        /// <summary>
        /// Rarity per valuable; a valuable missing from here reads as 0.
        /// </summary>
        private readonly Dictionary<int, int> _valuableRarity = new Dictionary<int, int>();
        /// <summary>
        /// Filled once per 1s scan from Game.Valuables; appraisal and carrier tracking read this
        /// list.
        /// </summary>
        private readonly List<ValuableObject> _valuableList = new List<ValuableObject>();

        /// <summary>
        /// View ids that already had their elite roll, so each enemy is rolled once.
        /// </summary>
        private readonly HashSet<int> _enemiesRolled = new HashSet<int>();
        /// <summary>
        /// Enemies that are elites, with their view ids; rebuilt each scan and extended by
        /// TrackElite and DebugMakeElite.
        /// </summary>
        private readonly List<(EnemyHealth eh, int id)> _eliteCache = new List<(EnemyHealth, int)>();
        /// <summary>
        /// Fractional regen per view id, carried between frames.
        /// </summary>
        private readonly Dictionary<int, float> _regenAcc = new Dictionary<int, float>();
        /// <summary>
        /// Last time each elite view id took damage; regen and shield reset read it.
        /// </summary>
        private readonly Dictionary<int, float> _lastHurt = new Dictionary<int, float>();
        /// <summary>
        /// The speed an agent would have without our multiplier, and the speed we last set, used to
        /// notice when the game changes it.
        /// </summary>
        private readonly Dictionary<NavMeshAgent, (float baseSpeed, float lastApplied)> _speed =
            new Dictionary<NavMeshAgent, (float, float)>();
        /// <summary>
        /// NavMeshAgents found under each enemy, cached by EnemyHealth instance id.
        /// </summary>
        private readonly Dictionary<int, NavMeshAgent[]> _agents = new Dictionary<int, NavMeshAgent[]>();
        private readonly List<Bleed> _bleeds = new List<Bleed>();
        private System.Random _rng = new System.Random();
        /// <summary>
        /// Hit counter per attacker actor for static gear, counted across all targets.
        /// </summary>
        private readonly Dictionary<int, int> _staticHits = new Dictionary<int, int>();

        /// <summary>
        /// Slows per EnemyHealth instance id, with an end time and a speed factor.
        /// </summary>
        private readonly Dictionary<int, (EnemyHealth eh, float until, float speedMult)> _slows
            = new Dictionary<int, (EnemyHealth, float, float)>();

        /// <summary>
        /// Marks per instance id, with an end time and a percent of extra damage taken.
        /// </summary>
        private readonly Dictionary<int, (float until, float pct)> _marks = new Dictionary<int, (float, float)>();
        /// <summary>
        /// Remaining shield per elite view id.
        /// </summary>
        private readonly Dictionary<int, float> _shields = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _vampAt = new Dictionary<int, float>();
        /// <summary>
        /// Attacker and target pairs that have used their first strike.
        /// </summary>
        private readonly HashSet<long> _firstStruck = new HashSet<long>();
        /// <summary>
        /// Fractional lifesteal per attacker actor.
        /// </summary>
        private readonly Dictionary<int, float> _lifestealAcc = new Dictionary<int, float>();
        /// <summary>
        /// Last player hit per enemy instance id, used to credit kills.
        /// </summary>
        private readonly Dictionary<int, (int actor, float time)> _lastHitBy = new Dictionary<int, (int, float)>();
        private readonly List<int> _slowDone = new List<int>();
        /// <summary>
        /// Scan ticks counted toward the next Side Hustle payout, per actor.
        /// </summary>
        private readonly Dictionary<int, float> _hustle = new Dictionary<int, float>();
        /// <summary>
        /// Last tracer send time per view id.
        /// </summary>
        private readonly Dictionary<int, float> _resETracerAt = new Dictionary<int, float>();

        /// <summary>A player who can appraise this tick: each valuable goes to whoever in
        /// range offers the highest bonus, and the totals are reported back afterwards.</summary>
        private sealed class Appraiser
        {
            public PlayerAvatar Avatar;
            public Combat Stats;
            /// <summary>
            /// Radius squared, so range checks can compare with sqrMagnitude.
            /// </summary>
            public float RadiusSq;
            /// <summary>
            /// Dollars added this pass, with Count and BestRarity reported through SendAppraised.
            /// </summary>
            public int Gained;
            public int Count;
            public int BestRarity;
        }

        /// <summary>
        /// Rebuilt on every appraisal pass.
        /// </summary>
        private readonly List<Appraiser> _appraisers = new List<Appraiser>();

        /// <summary>Per-valuable last known carrier and value, refreshed each 1s scan. When a
        /// valuable disappears (banked), its value is credited to whoever carried it last.</summary>
        private readonly Dictionary<int, (string carrier, float value, PhysGrabObject pgo)> _carried
            = new Dictionary<int, (string, float, PhysGrabObject)>();
        /// <summary>
        /// Dollars banked per carrier id for the level; totals only grow until OnLevelStart.
        /// </summary>
        private readonly Dictionary<string, double> _contrib = new Dictionary<string, double>();
        /// <summary>
        /// Instance ids seen in the current scan; a tracked valuable that is absent counts as gone.
        /// </summary>
        private readonly HashSet<int> _present = new HashSet<int>();
        private readonly List<int> _goneIds = new List<int>();
        /// <summary>Haul Hound bookkeeping: each player's carried valuables that left this scan.</summary>
        private readonly Dictionary<string, (int count, float dollars)> _perkHaul = new Dictionary<string, (int, float)>();

        public Dictionary<string, double> Contributions()
        {
            // Returns the live dictionary, so callers see later credits too and can change it.
            return _contrib;
        }

        private float _nextAppraise, _nextScan;

        /// <summary>Host only: the whole tick is metered, and an exception goes to the guard.</summary>
        private void Update()
        {
            // Only the master client with a ready level runs the simulation.
            if (!Game.IsMaster() || !Game.LevelReady()) return;
            if (!Guard.On("host director")) return;
            long t0 = NetMeter.Begin();
            // An exception goes to Guard.Fail and ends this frame's tick; the meter is still
            // closed afterwards.
            try { UpdateMain(); } catch (Exception ex) { Guard.Fail("host director", ex); }
            NetMeter.EndHost(t0);
        }

        private void UpdateMain()
        {
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 1.0f;
                // The list is refreshed first because every scan step below and TickAppraisals
                // read it.
                _valuableList.Clear();
                // FindAll only at scan rate; appraisal reads the cached list.
                foreach ((ValuableObject v, float _) in Game.Valuables())
                    _valuableList.Add(v);
                // Runs before ScanValuables, so the carried value it records is the value before
                // any rarity boost applied in this same scan.
                TrackCarriers();
                if (Plugin.Cfg.ValuableRarity.Value) ScanValuables();
                if (Plugin.Cfg.EliteEnemies.Value) ScanEnemies();
                // Boss ticks share the seeded level generator with the elite rolls.
                if (Plugin.Cfg.EliteEnemies.Value) Bosses.HostTick(_rng);
                Crafting.HostTick();
                TeamContracts.HostTick();
                Starters.HostTick(Time.time - _levelStartAt);
                ElementsPlayersTick();
                // Each research tick runs under PatchGuard, so one failing doesn't stop the
                // others.
                PatchGuard.Run("research E tick", ResearchTickE);
                PatchGuard.Run("research X tick", ResearchTickX);
                PatchGuard.Run("research C tick", ResearchTickC);
            }

            // Appraisal runs every 0.5s from the cached list, which can be up to 1s old.
            if (Time.time >= _nextAppraise)
            {
                _nextAppraise = Time.time + 0.5f;
                TickAppraisals();
            }

            if (Plugin.Cfg.EliteEnemies.Value)
            {
                TickElites();
            }

            // Bleeds, slows and elements tick every frame; TickElements gates itself to 0.25s.
            TickBleeds();
            if (_slows.Count > 0) TickSlows();
            TickElements();
        }

        private void ScanValuables()
        {
            foreach (ValuableObject v in _valuableList)
            {
                if (v == null) continue;
                // Value is read by field name; valuables with no value yet are left for a later
                // scan.
                float cur = Game.Get<float>(v, "dollarValueCurrent");
                int id = v.GetInstanceID();
                // Rarity is rolled once per valuable, after its value is set.
                if (_valuablesDone.Contains(id) || !Game.Get<bool>(v, "dollarValueSet") || cur <= 0f) continue;
                _valuablesDone.Add(id);
                // Rarity comes from Gear, keyed by the valuable's view id.
                int rarity = Gear.ValuableRarity(Elites.ViewId(v));
                _valuableRarity[id] = rarity;
                float mult = Gear.Rarity(rarity).valueMult;
                // A 1.5 multiplier turns 1000 into 1500; multipliers at or below 1.001 leave the
                // value alone.
                if (mult > 1.001f) Game.SetValuableValue(v, Mathf.Round(cur * mult));
            }
        }

        private void PerkHaul()
        {
            // _perkHaul holds only this scan's banked carries, as filled by TrackCarriers just
            // before.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null) continue;
                string sid = Game.SteamId(p);
                if (string.IsNullOrEmpty(sid) || !_perkHaul.TryGetValue(sid, out var h)) continue;
                // Tell each player how many of their carries were banked; Haul Hound turns
                // part of the value into scrap.
                Net.SendPerkEvent(1, h.count, 0, Game.ActorNumber(p));
                // The Haul Hound share is a percent, clamped from 0 to 10.
                float part = Mathf.Clamp(ClassStats.Get(p, "perk.haul_scrap"), 0f, 10f);
                if (part > 0f)
                {
                    // With part 5 the grant is 5% of Scrap.FromDollars(dollars); amounts under 0.5
                    // scrap are dropped.
                    double s = Scrap.FromDollars(h.dollars) * part / 100.0;
                    if (s >= 0.5) Scrap.HostGrant(p, s, "Haul Hound");
                }
            }
        }

        private void TrackCarriers()
        {
            _present.Clear();
            foreach (ValuableObject v in _valuableList)
            {
                if (v == null) continue;
                int id = v.GetInstanceID();
                _present.Add(id);
                _carried.TryGetValue(id, out var prev); // the cached PGO is reused across scans
                // The PhysGrabObject is looked up once per valuable, on itself or its parents, and
                // then reused.
                if (prev.pgo == null)
                {
                    prev.pgo = v.GetComponent<PhysGrabObject>();
                    if (prev.pgo == null) prev.pgo = v.GetComponentInParent<PhysGrabObject>();
                }
                var pg = prev.pgo == null ? null : Game.Get<System.Collections.IList>(prev.pgo, "playerGrabbing");
                if (pg != null)
                {
                    // The first grabber with a non-empty id becomes the carrier. With nobody
                    // grabbing, the old carrier is kept, so a dropped valuable still credits its
                    // last holder.
                    foreach (object o in pg)
                    {
                        var c = o as Component; if (c == null) continue;
                        var av = Game.Get<PlayerAvatar>(c, "playerAvatar");
                        if (av == null) av = c.GetComponentInParent<PlayerAvatar>();
                        string sid = av == null ? "" : Game.SteamId(av);
                        if (!string.IsNullOrEmpty(sid)) { prev.carrier = sid; break; }
                    }
                }
                // Value is refreshed every scan, so damage taken before the valuable disappears
                // lowers the credit.
                prev.value = Game.Get<float>(v, "dollarValueCurrent");
                _carried[id] = prev;
            }
            _goneIds.Clear();
            // Any tracked valuable missing from this scan is credited, whatever removed it.
            foreach (var kv in _carried) if (!_present.Contains(kv.Key)) _goneIds.Add(kv.Key);
            // Cleared every scan so PerkHaul sees only this scan's departures.
            _perkHaul.Clear();
            foreach (int id in _goneIds)
            {
                var st = _carried[id];
                // Credit needs a known carrier and a positive last value; gone valuables are
                // dropped from tracking either way.
                if (!string.IsNullOrEmpty(st.carrier) && st.value > 0f)
                {
                    _contrib.TryGetValue(st.carrier, out double c);
                    _contrib[st.carrier] = c + st.value;
                    _perkHaul.TryGetValue(st.carrier, out var h);
                    _perkHaul[st.carrier] = (h.count + 1, h.dollars + st.value);
                }
                _carried.Remove(id);
            }
            if (_perkHaul.Count > 0) PatchGuard.Run("perk haul", PerkHaul);
        }

        private void TickAppraisals()
        {
            _appraisers.Clear();
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null) continue;
                Combat c = CombatFor(p);
                // Players without both a bonus and a radius never appraise.
                if (c.Appraise <= 0f || c.AppraiseRadius <= 0f) continue;
                if (Game.Get<bool>(p, "isDisabled")) continue; // disabled players don't appraise
                _appraisers.Add(new Appraiser { Avatar = p, Stats = c, RadiusSq = c.AppraiseRadius * c.AppraiseRadius });
            }
            // With nobody able to appraise, valuables stay unflagged and get checked again next
            // pass.
            if (_appraisers.Count == 0) return;
            foreach (ValuableObject v in _valuableList)
            {
                if (v == null) continue;
                int id = v.GetInstanceID();
                if (_appraised.Contains(id)) continue;
                if (!Game.Get<bool>(v, "dollarValueSet")) continue;
                // A cold valuable still rolling its rarity would be appraised at its
                // common value and then get the ladder on top; wait for the roll.
                if (Plugin.Cfg.ValuableRarity.Value && !_valuablesDone.Contains(id)) continue;
                _valuableRarity.TryGetValue(id, out var rar);
                Vector3 pos = v.transform.position;
                Appraiser best = null; float bestPct = 0f;
                foreach (var a in _appraisers)
                {
                    if ((a.Avatar.transform.position - pos).sqrMagnitude > a.RadiusSq) continue;
                    // Valuables of rarity 2 or higher add the appraiser's AppraiseRare on top.
                    float pct = a.Stats.Appraise + (rar >= 2 ? a.Stats.AppraiseRare : 0f);
                    // Only a strictly higher bonus replaces the current best, so on a tie the
                    // earlier player in Game.Players order wins.
                    if (pct > bestPct) { bestPct = pct; best = a; }
                }
                if (best == null) continue; // out of everyone's range: stays cold, not flagged
                // The valuable is flagged before its value is checked, so a zero-value valuable is
                // never tried again.
                _appraised.Add(id);
                float before = Game.Get<float>(v, "dollarValueCurrent");
                if (before <= 0f) continue;
                bestPct = Mathf.Min(bestPct, Plugin.Cfg.MaxAppraiseBonus.Value);
                // A 1000 valuable at a 15% bonus becomes round(1150) = 1150; the bonus is capped
                // by MaxAppraiseBonus.
                float after = Mathf.Round(before * (1f + bestPct / 100f));
                Game.SetValuableValue(v, after);
                best.Gained += Mathf.RoundToInt(after - before);
                best.Count++;
                best.BestRarity = Mathf.Max(best.BestRarity, rar);
            }
            // Tell each appraiser what they added.
            foreach (Appraiser a in _appraisers)
            {
                // Only appraisers who actually changed something are told; the flag tells whether
                // the receiver is the host.
                if (a.Count > 0)
                    Net.SendAppraised(Game.ActorNumber(a.Avatar), a.Avatar == Game.LocalPlayer(), a.Gained, a.Count, a.BestRarity);
            }
        }

        public void OnEnemyDied(EnemyHealth eh)
        {
            // The boss graveyard and nest guard bookkeeping run first, each under PatchGuard.
            if (!Game.IsMaster() || eh == null) return;
            PatchGuard.Run("killed bosses", () => BossGraveyard.HostOnDied(eh));
            // A nest guard's ViewId leaves the guard set the moment it falls.
            PatchGuard.Run("research X enemy died", () => ResearchEnemyDiedX(eh));
            // Team Player: a kill credits whoever hit it in the last 10s.
            if (_lastHitBy.TryGetValue(eh.GetInstanceID(), out var lh))
            {
                // The entry is removed even when it is too old to credit.
                _lastHitBy.Remove(eh.GetInstanceID());
                if (Time.time - lh.time <= 10f)
                {
                    TeamPlay.HostAdd(lh.actor, TeamPlay.Ev.Kills, 1f);
                    Elites.Info info;
                    if (Elites.TryGet(eh, out info)) TeamPlay.HostAdd(lh.actor, TeamPlay.Ev.Elites, 1f);
                }
            }
            // Once more than 128 entries build up, all pending hit credits are cleared.
            if (_lastHitBy.Count > 128) _lastHitBy.Clear();
            PatchGuard.Run("boss kill", () => Bosses.HostOnKilled(eh));
            PatchGuard.Run("part drop", () => Crafting.HostOnEnemyDied(eh));
            PatchGuard.Run("team contract kill", () => TeamContracts.HostOnKill(eh));
            // Only non-boss elites, tier below 3, count for run-shape rewards.
            if (Elites.TryGet(eh, out var einfo) && einfo.Tier < 3)
                PatchGuard.Run("run shape (elite)", () =>
                {
                    RunShape.HostEliteKilled();
                    if (RunShape.Has("bounty_board"))
                        foreach (PlayerAvatar ap in Game.Players())
                            if (ap != null) Scrap.HostGrant(ap, 10, "Elite kill (Bounty Board)");
                    if (ResearchCrew.HasDrill("bounty_drill"))
                        foreach (PlayerAvatar ap in Game.Players())
                            if (ap != null) Scrap.HostGrant(ap, 4, "Elite kill (Bounty drill)");
                });
            // Free the view id for a new roll, unless the enemy is retired.
            if (!BossGraveyard.IsRetired(eh)) _enemiesRolled.Remove(Elites.ViewId(eh));
        }

        /// <summary>
        /// Uses the seeded level generator, so for a given seed the rolls depend on the order in
        /// which enemies are first seen.
        /// </summary>
        private void ScanEnemies()
        {
            // Rebuild the elite cache and roll each newly seen enemy once.
            _eliteCache.Clear();
            foreach (EnemyHealth eh in Game.LivingEnemies())
            {
                int id = Elites.ViewId(eh);
                // Known elites go back into the cache every scan, before the already-rolled check.
                if (Elites.Contains(id)) _eliteCache.Add((eh, id));
                // Retired enemies are never rolled again.
                if (!_enemiesRolled.Add(id) || BossGraveyard.IsRetired(id)) continue;
                EliteMod mods; int tier;
                // A false Roll means this enemy stays normal; its id remains marked, so it isn't
                // rolled again.
                if (!Elites.Roll(_rng, RunInfo.LevelIndex, out mods, out tier)) continue;
                Elites.Set(id, mods, tier);
                _eliteCache.Add((eh, id));
                // Clients learn of the new elite through this broadcast.
                Net.BroadcastElite(id, mods, tier);
                Plugin.Log.LogInfo("Elite " + Elites.TierName(tier) + " (" + Elites.Describe(mods) + ") on " + eh.name + ".");
            }
        }

        /// <summary>Registers an elite set up elsewhere so it gets ticked and is never rolled again.</summary>
        public void TrackElite(EnemyHealth eh, int id)
        {
            // Marking the id as rolled keeps ScanEnemies from rolling it again.
            _enemiesRolled.Add(id);
            // Adds the pair only when the id isn't cached yet, so the cache holds no duplicate for
            // it.
            if (!_eliteCache.Exists(x => x.id == id)) _eliteCache.Add((eh, id));
        }

        /// <summary>Nearest living enemy to pos becomes a random elite. Returns false
        /// if no enemy is alive.</summary>
        public bool DebugMakeElite(Vector3 pos)
        {
            if (!Game.IsMaster()) return false;
            EnemyHealth best = null; float bestSq = float.MaxValue;
            foreach (EnemyHealth eh in Game.LivingEnemies())
            {
                float d = (eh.transform.position - pos).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = eh; }
            }
            if (best == null) return false;
            // A fresh unseeded generator, so debug elites don't consume the level's seeded rolls.
            System.Random r = new System.Random();
            // Two picks are OR'd together; when both picks land on the same modifier, the elite
            // gets only one.
            EliteMod mods = Elites.ModList[r.Next(Elites.ModList.Length)] | Elites.ModList[r.Next(Elites.ModList.Length)];
            int tier = r.Next(2) == 0 ? 1 : 2;
            int id = Elites.ViewId(best);
            _enemiesRolled.Add(id);
            // Cached only when the id wasn't already an elite; an existing elite is left where it
            // is in the cache.
            if (!Elites.Contains(id)) _eliteCache.Add((best, id));
            Elites.Set(id, mods, tier);
            Net.BroadcastElite(id, mods, tier);
            return true;
        }

        /// <summary>Re-announce every locally cached elite.</summary>
        public void ResendElites()
        {
            foreach (KeyValuePair<int, Elites.Info> kv in Elites.All)
                Net.BroadcastElite(kv.Key, kv.Value.Mods, kv.Value.Tier);
        }

        private void TickElites()
        {
            foreach (var (eh, id) in _eliteCache)
            {
                // Inactive or dead elites are skipped but stay cached until the next scan rebuild.
                if (eh == null || !eh.gameObject.activeInHierarchy || Game.Get<bool>(eh, "dead")) continue;
                if (!Elites.TryGet(id, out var info)) continue;
                // health is the maximum and healthCurrent the current value, both read by field
                // name.
                int max = Game.Get<int>(eh, "health");
                int cur = Game.Get<int>(eh, "healthCurrent");
                // Regenerating: +1.5% of max/sec after 3s out of combat.
                if ((info.Mods & EliteMod.Regenerating) != 0 && max > 0 && cur < max)
                {
                    // An elite never hurt reads last hurt as 0, so it regenerates once the game
                    // clock passes 3s.
                    float lastH; _lastHurt.TryGetValue(id, out lastH);
                    if (Time.time - lastH > 3f)
                    {
                        _regenAcc.TryGetValue(id, out float acc);
                        // A 200-health elite regains 3 health per second; at 60 frames per second
                        // that is 0.05 a frame, collected until it reaches whole points.
                        acc += max * 0.015f * Time.deltaTime;
                        int whole = Mathf.FloorToInt(acc);
                        _regenAcc[id] = acc - whole;
                        if (whole > 0) Game.Set(eh, "healthCurrent", Mathf.Min(max, cur + whole));
                    }
                }
                // Speed: swift, enraged below half health, juggernaut slowed, plus
                // any live slow debuff on top.
                float mult = 1f;
                if ((info.Mods & EliteMod.Swift) != 0) mult *= 1.3f;
                if ((info.Mods & EliteMod.Juggernaut) != 0) mult *= 0.85f;
                // Enraged counts below half of max, using integer division: max 101 means below
                // 50.
                if ((info.Mods & EliteMod.Enraged) != 0 && max > 0 && cur < max / 2) mult *= 1.20f;
                bool slowed = _slows.TryGetValue(eh.GetInstanceID(), out var slow);
                // A Swift and Enraged elite under half health moves at 1.3 × 1.2 = 1.56; with a
                // 0.7 slow it moves at about 1.09.
                if (slowed) mult *= slow.speedMult;
                // Elites without speed modifiers are touched only while slowed; TickSlows puts
                // them back at the end.
                if ((info.Mods & (EliteMod.Swift | EliteMod.Enraged | EliteMod.Juggernaut)) != 0 || slowed)
                    ApplySpeed(eh, mult);
            }
        }

        private void ApplySpeed(EnemyHealth eh, float mult)
        {
            int key = eh.GetInstanceID();
            NavMeshAgent[] ags;
            if (!_agents.TryGetValue(key, out ags))
            {
                // Agents are searched from the parent when there is one, so sibling agents of the
                // same rig are included; the result is cached.
                ags = (eh.transform.parent != null ? eh.transform.parent : eh.transform).GetComponentsInChildren<NavMeshAgent>();
                _agents[key] = ags;
            }
            foreach (NavMeshAgent ag in ags)
            {
                if (ag == null) continue;
                float cur = ag.speed;
                // When the agent's speed no longer matches what was last set, the game changed it,
                // and that value becomes the new baseline. Base 3 at 1.3 gives 3.9; if the game
                // later sets 2, the next call gives 2.6.
                if (!_speed.TryGetValue(ag, out var st) || Mathf.Abs(cur - st.lastApplied) > 0.001f)
                    st.baseSpeed = cur; // game changed it since we did: new baseline
                st.lastApplied = st.baseSpeed * mult;
                // Calling with mult 1 puts the agent back at its baseline.
                ag.speed = st.lastApplied;
                _speed[ag] = st;
            }
        }

        /// <summary>Extra damage taken for a while; consumed in ModifyEnemyDamage. A new mark
        /// keeps the higher percentage and the later expiry.</summary>
        public void Mark(EnemyHealth eh, float pct, float seconds)
        {
            if (eh == null) return;
            int id = eh.GetInstanceID();
            float until = Time.time + seconds;
            // An old 20% mark with 3s left plus a new 10% mark for 5s gives 20% for 5s. An expired
            // old mark is simply replaced.
            if (_marks.TryGetValue(id, out var old) && old.until > Time.time)
            {
                pct = Mathf.Max(pct, old.pct);
                until = Mathf.Max(until, old.until);
            }
            _marks[id] = (until, pct);
        }

        /// <summary>Damage an enemy takes: bleed amp, corrode, marks, monster health scaling,
        /// and the elite modifiers (armor, shields, boss scaling).</summary>
        public void ModifyEnemyDamage(EnemyHealth eh, ref int damage)
        {
            float amp = 0f;
            // Bleeds don't add up: only the strongest amp on this target counts.
            foreach (Bleed b in _bleeds)
                if (b.Target == eh && b.Amp > amp) amp = b.Amp;
            // A 10% amp turns 50 into 55. Each multiplier below rounds on its own, in this order.
            if (amp > 0f) damage = Mathf.RoundToInt(damage * (1f + amp / 100f));
            float rot = ElementRotPct(eh);
            if (rot > 0f) damage = Mathf.RoundToInt(damage * (1f + rot / 100f));
            if (_marks.TryGetValue(eh.GetInstanceID(), out var mark))
            {
                // Expired marks are removed here, when they are first read after ending.
                if (Time.time < mark.until) damage = Mathf.RoundToInt(damage * (1f + mark.pct / 100f));
                else _marks.Remove(eh.GetInstanceID());
            }
            // Monster health scaling is applied as damage taken; bosses have their own scale.
            float hpScale = PlayerScaling.MonsterHealth;
            // At a health scale of 2, 50 damage becomes 25 and never less than 1; tier 3+ elites
            // skip this because they have their own scale.
            if (Mathf.Abs(hpScale - 1f) > 0.005f)
            {
                Elites.Info scaled;
                if (!Elites.TryGet(eh, out scaled) || scaled.Tier < 3)
                    damage = Mathf.Max(1, Mathf.RoundToInt(damage / hpScale));
            }
            Elites.Info info;
            // Non-elites get only the warlord guard after the shared multipliers.
            if (!Elites.TryGet(eh, out info))
            {
                damage = WarlordGuard(eh, damage);
                return;
            }
            int id = Elites.ViewId(eh);
            float lastHurt;
            _lastHurt.TryGetValue(id, out lastHurt);
            // The previous hit time is kept in lastHurt before the update, so the shield reset
            // below measures the gap since the last hit.
            _lastHurt[id] = Time.time;
            float mult = 1f;
            if ((info.Mods & EliteMod.Armored) != 0) mult *= 0.6f;
            // Juggernaut divides by 1.6, that is × 0.625; with Armored too the product is 0.375.
            if ((info.Mods & EliteMod.Juggernaut) != 0) mult /= 1.6f;
            if (info.Tier < 3) mult *= WarlordGuard(eh, 1f);
            int max = Game.Get<int>(eh, "health");
            int cur = Game.Get<int>(eh, "healthCurrent");
            if ((info.Mods & EliteMod.Enraged) != 0 && max > 0 && cur < max / 2) mult *= 0.75f;
            // With HealthScale 2 for the player count, no milestone and Heat 1, a boss takes half
            // damage; the multiplier never drops below 0.1.
            if (info.Tier >= 3)
                mult = Mathf.Max(0.1f, mult / (Bosses.HealthScale(Game.Players().Count)
                    * (RunShape.IsMilestoneLevel(RunInfo.LevelIndex) ? RunShape.MilestoneBossHealth(RunInfo.LevelIndex) : 1f)
                    * Heat.BossHealth));
            if (info.Tier >= 3 && RunShape.Has("marked_for_death")) mult *= 1.15f;
            // Dividing by 0.7 raises boss damage by about 43% while the twin flag is set.
            if (info.Tier >= 3 && Bosses.Twin) mult /= 0.7f;
            // Multipliers within 0.001 of 1 leave damage unrounded; otherwise the result is at
            // least 1.
            if (Mathf.Abs(mult - 1f) > 0.001f) damage = Mathf.Max(1, Mathf.RoundToInt(damage * mult));
            // Shielded: a shield of 25% max health, restored after 8s without damage.
            if ((info.Mods & EliteMod.Shielded) != 0 && damage > 0)
            {
                int maxHp = Game.Get<int>(eh, "health");
                float shield;
                // The shield refills to 25% of max when none is stored yet or 8s passed since the
                // last hit. At max 400 it is 100: a 60 hit leaves 40 shield and 0 damage, and the
                // next 60 deals 20.
                if (!_shields.TryGetValue(id, out shield) || Time.time - lastHurt > 8f) shield = maxHp * 0.25f;
                float absorbed = Mathf.Min(shield, (float)damage);
                _shields[id] = shield - absorbed;
                damage -= Mathf.FloorToInt(absorbed);
            }
        }

        /// <summary>Vampiric elite heals 20% of its max health, at most once a second.</summary>
        public void VampHeal(int id)
        {
            Elites.Info info;
            // Only the master applies the heal, and only to Vampiric elites.
            if (!Game.IsMaster() || !Elites.TryGet(id, out info) || (info.Mods & EliteMod.Vampiric) == 0) return;
            float last;
            // At most one heal per second for each elite id.
            if (_vampAt.TryGetValue(id, out last) && Time.time - last < 1f) return;
            _vampAt[id] = Time.time;
            // Past 64 entries the cooldown table is cleared, which resets every elite's cooldown.
            if (_vampAt.Count > 64) _vampAt.Clear();
            foreach (var (eh, eid) in _eliteCache)
            {
                if (eid != id || eh == null || Game.Get<bool>(eh, "dead")) continue;
                int max = Game.Get<int>(eh, "health");
                int cur = Game.Get<int>(eh, "healthCurrent");
                // A 300-health elite heals CeilToInt(60) = 60, up to its max; the loop stops at
                // the first live match.
                if (max > 0 && cur < max) Game.Set(eh, "healthCurrent", Mathf.Min(max, cur + Mathf.CeilToInt(max * 0.2f)));
                return;
            }
        }

        private int WarlordGuard(EnemyHealth eh, int damage)
        {
            // 10 damage becomes round(7.5) = 8 next to a warlord; hits above 1 keep at least 1,
            // and 0 stays 0.
            return Mathf.Max(damage > 1 ? 1 : 0, Mathf.RoundToInt(damage * WarlordGuard(eh, 1f)));
        }

        /// <summary>Warlord: a living warlord boss within 12m makes other monsters take 25% less.</summary>
        private float WarlordGuard(EnemyHealth eh, float one)
        {
            // The guard does nothing until the warlord depth is unlocked.
            if (!RunDepth.Unlocked("warlord")) return one;
            Vector3 at = eh.transform.position;
            foreach (var (other, id) in _eliteCache)
            {
                if (other == null || other == eh) continue;
                Elites.Info info;
                if (!Elites.TryGet(id, out info) || info.Tier < 3 || (info.Mods & EliteMod.Warlord) == 0 || Game.Get<bool>(other, "dead")) continue;
                // 144 is 12 squared; one nearby warlord is enough and several don't stack.
                if ((other.transform.position - at).sqrMagnitude <= 144f) return one * 0.75f;
            }
            return one;
        }

        /// <summary>Unstoppable elites shrug off 70% of any stun.</summary>
        public void ModifyStun(object stunState, ref float seconds)
        {
            Component c = stunState as Component;
            // The (object) cast is a plain reference check that skips Unity's overloaded null
            // test.
            if ((object)c == null) return;
            EnemyHealth eh = c.GetComponentInParent<EnemyHealth>();
            // Falls back to any EnemyHealth under the stun component's parent when none is on its
            // parents.
            if (eh == null && c.transform.parent != null) eh = c.transform.parent.GetComponentInChildren<EnemyHealth>();
            Elites.Info info;
            // A 2s stun on an Unstoppable elite becomes 0.6s.
            if (eh != null && Elites.TryGet(eh, out info) && (info.Mods & EliteMod.Unstoppable) != 0) seconds *= 0.3f;
            if (eh != null && seconds > 0f) ClassHost.Instance?.NoteStunned(eh);
        }

        /// <summary>Raises the collider's damage and stun for this hit; AfterWeaponHit restores them.</summary>
        public HitState BeforeWeaponHit(HurtCollider col, Enemy enemy, PlayerAvatar attacker)
        {
            // Records the collider's own damage and stun so AfterWeaponHit can put them back after
            // this hit.
            HitState st = new HitState { Valid = true, Damage = col.enemyDamage, Stun = col.enemyStunTime, Attacker = attacker };
            EnemyHealth target = null;
            if (enemy != null)
            {
                target = enemy.GetComponent<EnemyHealth>();
                if (target == null) target = enemy.GetComponentInParent<EnemyHealth>();
            }
            st.Target = target;
            // Health before the hit is passed on to the curse handling in AfterWeaponHit.
            if (st.Target != null) st.HpBefore = Game.Get<int>(st.Target, "healthCurrent");
            // Stalwart elites take half damage from explosions.
            Elites.Info info;
            if (st.Target != null && col.enemyDamage > 0 && Elites.TryGet(st.Target, out info) && (info.Mods & EliteMod.Stalwart) != 0
                && col.GetComponentInParent<ParticlePrefabExplosion>() != null)
                col.enemyDamage = Mathf.Max(1, col.enemyDamage / 2);
            // A monster's attack landing on another monster.
            Component host = attacker == null ? Game.Get<Component>(col, "enemyHost") : null;
            // A host sharing the target's root is the same monster and doesn't count as
            // monster-on-monster.
            if (host != null && st.Target != null && host.transform.root != st.Target.transform.root) st.MonsterHost = host;
            if (col.enemyDamage > 0 && st.Target != null && ClassHost.Instance != null)
            {
                float fight = ClassHost.Instance.FightHitMult(col, st.Target, st.MonsterHost != null);
                if (fight > 1.001f) col.enemyDamage = Mathf.Max(1, Mathf.RoundToInt(col.enemyDamage * fight));
            }
            // Monster attacks and zero-damage colliders stop here, before any player bonuses.
            if (attacker == null || col.enemyDamage <= 0) return st;
            ResearchOnHitE(attacker, st.Target);
            if (Difficulty.PlayerDamageMult() > 1.001f)
                col.enemyDamage = Mathf.Max(1, Mathf.RoundToInt(col.enemyDamage * Difficulty.PlayerDamageMult()));
            Combat c = CombatFor(attacker);
            // Stat and perk bonuses are percents. 40 damage at +25 becomes 50; at −95 the factor
            // is floored at 0.1, giving 4.
            float bonus = c.WeaponDamage + PerkWeaponBonus(attacker, st.Target);
            if (bonus != 0f) col.enemyDamage = Mathf.Max(1, Mathf.RoundToInt(col.enemyDamage * Mathf.Max(0.1f, 1f + bonus / 100f)));
            float gun = ClassHost.GunDamageMult(attacker, col);
            if (gun > 1.001f) col.enemyDamage = Mathf.Max(1, Mathf.RoundToInt(col.enemyDamage * gun));
            // StunOnHit is a percent chance of at least a 1.5s stun.
            if (c.StunOnHit > 0f && UnityEngine.Random.value * 100f < c.StunOnHit)
                col.enemyStunTime = Mathf.Max(col.enemyStunTime, 1.5f);
            float stunAll = Mathf.Clamp(ClassStats.Get(attacker, "gear.stun_all"), 0f, 1f);
            if (stunAll > 0f) col.enemyStunTime = Mathf.Max(col.enemyStunTime, stunAll);
            // Static gear: every fifth hit stuns.
            if (ClassStats.Get(attacker, "gear.static") > 0f)
            {
                int actor = Game.ActorNumber(attacker);
                int hits;
                _staticHits.TryGetValue(actor, out hits);
                // The counter is per attacker across all targets; every fifth hit gives at least
                // 1s of stun and starts the count again.
                if (++hits >= 5)
                {
                    hits = 0;
                    col.enemyStunTime = Mathf.Max(col.enemyStunTime, 1f);
                }
                _staticHits[actor] = hits;
            }
            return st;
        }

        private float PerkWeaponBonus(PlayerAvatar attacker, EnemyHealth target)
        {
            float bonus = 0f;
            if (target != null)
            {
                float first = ClassStats.Get(attacker, "attr.first_strike");
                // The key packs the target id shifted 20 bits left with the actor number, so each
                // attacker gets first strike once per target until the set is cleared at 2048.
                if (first > 0f && _firstStruck.Add(((long)target.GetInstanceID() << 20) ^ Game.ActorNumber(attacker)))
                    bonus += Mathf.Clamp(first, 0f, 30f);
                if (_firstStruck.Count > 2048) _firstStruck.Clear();
                float finisher = ClassStats.Get(attacker, "attr.finisher");
                if (finisher > 0f)
                {
                    int max = Game.Get<int>(target, "health");
                    int cur = Game.Get<int>(target, "healthCurrent");
                    // Finisher applies below 30% of max health.
                    if (max > 0 && cur < max * 0.3f) bonus += Mathf.Clamp(finisher, 0f, 20f);
                }
            }
            // The cursed apex bonus is a flat 40 points against bosses, with no clamp.
            if (target != null && Bosses.IsBoss(target) && ClassStats.Get(attacker, "gear.cursed.apex") > 0f) bonus += 40f;
            float elite = ClassStats.Get(attacker, "perk.elite_dmg");
            Elites.Info info;
            if (elite > 0f && target != null && Elites.TryGet(target, out info)) bonus += Mathf.Clamp(elite, 0f, 20f);
            float low = ClassStats.Get(attacker, "perk.low_dmg");
            if (low > 0f && attacker.playerHealth != null)
            {
                int hp = Game.Health(attacker.playerHealth);
                int maxHp = Game.MaxHealth(attacker.playerHealth);
                // The low-health bonus applies below 25% of the attacker's max health.
                if (maxHp > 0 && hp < maxHp * 0.25f) bonus += Mathf.Clamp(low, 0f, 25f);
            }
            return bonus;
        }

        /// <summary>Restores the collider and applies the on-hit effects of a landed hit.</summary>
        public void AfterWeaponHit(HurtCollider col, bool hit, HitState st)
        {
            if (!st.Valid) return;
            // dealt is the boosted damage used for this hit, read before the original is restored.
            int dealt = col.enemyDamage;
            col.enemyDamage = st.Damage;
            col.enemyStunTime = st.Stun;
            // Monster-on-monster reporting needs a landed hit and a positive original damage.
            if (hit && st.MonsterHost != null && st.Target != null && st.Damage > 0)
                ClassHost.Instance?.OnMonsterHitMonster(st.MonsterHost, st.Target);
            // The rest applies only to landed player hits whose original damage was positive.
            if (!hit || st.Attacker == null || st.Damage <= 0) return;
            if (st.Target != null) _lastHitBy[st.Target.GetInstanceID()] = (Game.ActorNumber(st.Attacker), Time.time);
            ContractHost.NoteClassEvent(st.Attacker, "gunsmith", 1f);
            ClassHost.Instance?.CurseOnWeaponHit(st.Attacker, st.Target, dealt, st.HpBefore);
            if (st.Target != null) ElementOnHit(st.Attacker, st.Target, col, dealt);
            float mark = ClassStats.Get(st.Attacker, "perk.mark");
            // Marks last 5s and are capped by MaxMarkDamage.
            if (mark > 0f && st.Target != null) Mark(st.Target, Mathf.Clamp(mark, 0f, Plugin.Cfg.MaxMarkDamage.Value), 5f);
            Combat c = CombatFor(st.Attacker);
            if (ClassStats.ClassOf(st.Attacker) == "bloodbound")
            {
                // Net health cost per hit: the class's cost minus its leech.
                float net = Mathf.Clamp(ClassStats.Get(st.Attacker, "bloodbound.cost"), 0f, 20f)
                    - Mathf.Clamp(ClassStats.Get(st.Attacker, "bloodbound.leech"), 0f, 20f);
                // Cost 10 and leech 4 give a net of 6; Transfusion lowers a positive net, but not
                // below 0.
                if (net > 0f && Synergies.Has(st.Attacker, "transfusion")) net = Mathf.Max(0f, net - Synergies.V("transfusion"));
                // Only a notice is sent to the attacker; no health changes here.
                if (Mathf.Abs(net) > 0.01f) Net.SendNotice(st.Attacker, Notice.BloodCost, net, "");
            }
            // Lifesteal 0.4 a hit builds 0.4, 0.8, then 1.2, healing 1 on the third hit and
            // keeping 0.2.
            if (c.Lifesteal > 0f && st.Attacker.playerHealth != null && !Difficulty.IronBodies)
            {
                int actor = Game.ActorNumber(st.Attacker);
                float acc;
                _lifestealAcc.TryGetValue(actor, out acc);
                acc += c.Lifesteal;
                int whole = Mathf.FloorToInt(acc);
                _lifestealAcc[actor] = acc - whole;
                if (whole > 0)
                {
                    Game.HealOther(st.Attacker.playerHealth, whole, false, true);
                    Net.SendHealNotice(st.Attacker, whole, RpgRuntime.HealKind.OverTime, "Lifesteal", true);
                }
            }
            // BleedOnHit is a percent chance. Ticks use a sixth of the original collider damage,
            // at least 2: 30 gives 4 ticks of 5.
            if (st.Target != null && c.BleedOnHit > 0f && UnityEngine.Random.value * 100f < c.BleedOnHit)
                _bleeds.Add(new Bleed
                {
                    Target = st.Target,
                    Damage = Mathf.Max(2, st.Damage / 6),
                    TicksLeft = 4,
                    Next = Time.time + 1f,
                    Amp = Mathf.Clamp(ClassStats.Get(st.Attacker, "gear.bleed_amp"), 0f, 20f)
                });
            float slow = Mathf.Clamp(ClassStats.Get(st.Attacker, "gear.slow_hit"), 0f, 40f);
            // A slow of 25 gives a factor of 0.75 for 2s and replaces any slow already stored for
            // the target.
            if (slow > 0f && st.Target != null) _slows[st.Target.GetInstanceID()] = (st.Target, Time.time + 2f, 1f - slow / 100f);
        }

        private void TickSlows()
        {
            _slowDone.Clear();
            foreach (var kv in _slows)
            {
                EnemyHealth eh = kv.Value.eh;
                if (eh == null || Game.Get<bool>(eh, "dead")) { _slowDone.Add(kv.Key); continue; }
                // A finished slow gets one last pass so non-elites are set back to speed factor 1
                // before the entry is removed.
                bool over = Time.time >= kv.Value.until;
                // Elites get the slow folded into their own speed in TickElites.
                Elites.Info info;
                // Elites are skipped here; TickElites multiplies the stored factor into their
                // speed.
                if (!Elites.TryGet(eh, out info)) ApplySpeed(eh, over ? 1f : kv.Value.speedMult);
                if (over) _slowDone.Add(kv.Key);
            }
            foreach (int id in _slowDone)
            {
                Elites.Info info;
                // An elite whose slow ended is set back to factor 1 here unless it is Swift or
                // Enraged.
                if (_slows.TryGetValue(id, out var s) && s.eh != null && Elites.TryGet(s.eh, out info)
                    && (info.Mods & (EliteMod.Swift | EliteMod.Enraged)) == 0)
                    ApplySpeed(s.eh, 1f);
                _slows.Remove(id);
            }
        }

        /// <summary>Echo gear: a sound near a living wearer is heard from a random spot up to 6m away.</summary>
        public Vector3 EchoOffset(Vector3 at)
        {
            // The first living wearer within 3.5m, in Game.Players order, decides; the sound moves
            // exactly r metres in a random flat direction.
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || !Game.IsAlive(p)) continue;
                if ((p.transform.position - at).sqrMagnitude > 12.25f) continue;
                float r = Mathf.Clamp(ClassStats.Get(p, "gear.echo"), 0f, 6f);
                if (r <= 0f) continue;
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                return at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
            }
            return at;
        }

        /// <summary>Bleed: a DOT ticking once a second for four ticks or until the enemy dies.
        /// Amp raises the damage the target takes while it bleeds (capped 20%).</summary>
        private sealed class Bleed
        {
            public EnemyHealth Target;
            public int Damage;
            public int TicksLeft;
            public float Next;
            public float Amp;
        }

        private void TickBleeds()
        {
            // Walks the list backwards so RemoveAt doesn't skip the next entry.
            for (int i = _bleeds.Count - 1; i >= 0; i--)
            {
                Bleed b = _bleeds[i];
                // Bleeds on destroyed or dead targets are dropped without dealing damage.
                if (b.Target == null || Game.Get<bool>(b.Target, "dead")) { _bleeds.RemoveAt(i); continue; }
                if (Time.time < b.Next) continue;
                b.Next = Time.time + 1f;
                Game.HurtEnemy(b.Target, b.Damage, Vector3.up);
                // Four ticks one second apart, starting a second after the hit.
                if (--b.TicksLeft <= 0) _bleeds.RemoveAt(i);
            }
        }

        private void ResearchLevelStartC()
        {
            ResearchCrew.HostLevelStart();
        }

        /// <summary>Side Hustle: scrap for its holders every few seconds in a level.</summary>
        private void ResearchTickC()
        {
            // Called from the 1s scan, so each call adds one second to the player's count.
            if (!Game.IsMaster() || !Game.InLevel() || !Research.On || !Research.Lobby("synergies2")) return;
            // The interval is at least 10; with 10, a holder is paid on the tenth scan after the
            // last payout.
            float every = Mathf.Max(10f, Synergies.V2("side_hustle"));
            // Payout is clamped from 0 to 50 scrap.
            int pay = Mathf.Clamp(Mathf.RoundToInt(Synergies.V("side_hustle")), 0, 50);
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || !Synergies.Has(p, "side_hustle")) continue;
                int actor = Game.ActorNumber(p);
                float secs;
                _hustle.TryGetValue(actor, out secs);
                secs++;
                if (secs >= every)
                {
                    secs = 0f;
                    if (pay > 0) Scrap.HostGrant(p, pay, "Side Hustle");
                }
                _hustle[actor] = secs;
            }
        }

        private void ResearchLevelStartE()
        {
            // Tracer cooldowns start fresh each level.
            _resETracerAt.Clear();
        }

        private void ResearchTickE()
        {
        }

        /// <summary>Tracer gear: marks the hit enemy for everyone, at most once a second per enemy.</summary>
        private void ResearchOnHitE(PlayerAvatar attacker, EnemyHealth target)
        {
            // Tracer needs research on, gear on the attacker and a target with a view id.
            if (target == null || !Research.On) return;
            float tracer = ClassStats.Get(attacker, "gear.tracer");
            if (tracer <= 0f) return;
            int id = Elites.ViewId(target);
            if (id == 0) return;
            float now = Time.time;
            float last;
            // The 1s cooldown is per enemy and shared by all attackers.
            if (_resETracerAt.TryGetValue(id, out last) && now - last < 1f) return;
            _resETracerAt[id] = now;
            // Past 128 entries every tracer cooldown is cleared.
            if (_resETracerAt.Count > 128) _resETracerAt.Clear();
            // The sent value is clamped from 1 to 6.
            Net.SendTracerE(id, Mathf.Clamp(tracer, 1f, 6f));
        }

        private float _levelStartAt;
        /// <summary>
        /// Instance id of the current LevelGenerator; a change means a new level and resets the
        /// research state.
        /// </summary>
        private int _rxKey;
        /// <summary>
        /// Time of the last reset; every research event timer counts from it.
        /// </summary>
        private float _rxSeen;
        private float _rxNextSend;
        private float _rxSupplyAt;
        private float _rxNestNext;
        /// <summary>
        /// One-shot flags, so each research event is checked at most once per level.
        /// </summary>
        private bool _rxFromSet, _rxVaultDone, _rxAnomalyDone, _rxSupplyDone, _rxNestDone, _rxCoreDone;
        /// <summary>
        /// _rxFrom is the team's average start position; _rxLastGuard is where the last nest guard
        /// fell.
        /// </summary>
        private Vector3 _rxFrom, _rxLastGuard;
        private static int _rxMask = -1;
        private readonly List<EnemyHealth> _rxGuards = new List<EnemyHealth>();
        private readonly HashSet<int> _rxGuardsDown = new HashSet<int>();
        /// <summary>
        /// Spawned valuables waiting for their value to be set, with the factor to apply and the
        /// time they were queued.
        /// </summary>
        private readonly List<(GameObject go, float scale, float first)> _rxPending = new List<(GameObject, float, float)>();
        /// <summary>
        /// Reused buffer for the anomaly overlap query; colliders past 128 aren't reported.
        /// </summary>
        private readonly Collider[] _rxOverlap = new Collider[128];

        private static int RxMask
        {
            get
            {
                // −1 means not looked up yet. If the layer isn't found, −1 stays, which as a layer
                // mask matches every layer, and the lookup is tried again next time.
                if (_rxMask == -1)
                {
                    int mask = LayerMask.GetMask("PhysGrabObject");
                    _rxMask = mask != 0 ? mask : -1;
                }
                return _rxMask;
            }
        }

        /// <summary>
        /// Only the master resets; clients keep what the host sends.
        /// </summary>
        private void ResearchLevelStartX() { if (Game.IsMaster()) ResetX(); }

        private void ResetX()
        {
            FieldResearch.Reset();
            _rxSeen = Time.time; _rxNextSend = 0f; _rxSupplyAt = 0f; _rxNestNext = 0f;
            _rxFromSet = false; _rxVaultDone = _rxAnomalyDone = _rxSupplyDone = _rxNestDone = _rxCoreDone = false;
            _rxGuards.Clear(); _rxGuardsDown.Clear(); _rxPending.Clear();
        }

        private void ResearchTickX()
        {
            if (!Game.IsMaster() || !Research.On || !Game.InLevel()) return;
            // 0 when there is no LevelGenerator, and any change of key resets research.
            int key = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (key != _rxKey) { _rxKey = key; ResetX(); }
            float now = Time.time;
            // t is the number of seconds since the last reset.
            float t = now - _rxSeen;
            // Drop site: where the team actually stands, a second in.
            if (!_rxFromSet && t >= 1f)
            {
                Vector3 sum = Vector3.zero; int n = 0;
                foreach (PlayerAvatar p in Game.Players()) if (p != null) { sum += p.transform.position; n++; }
                // The average of all players' positions becomes the drop site, taken once a second
                // or more after the reset.
                if (n > 0) { _rxFrom = sum / n; _rxFromSet = true; }
            }
            // Per-level seeded draws, so each event's outcome is fixed for the level.
            System.Random kr = RunInfo.RngFor(RunInfo.LevelIndex * 6151 + 29);
            double vaultRoll = kr.NextDouble(), anomRoll = kr.NextDouble(), nestRoll = kr.NextDouble(), supRoll = kr.NextDouble();
            // The vault is decided once, 6s in, and needs level 1 or later with a 50% roll.
            if (_rxFromSet && !_rxVaultDone && t >= 6f)
            {
                _rxVaultDone = true;
                if (Research.Lobby("vault_cracking") && RunInfo.LevelIndex >= 1 && vaultRoll < 0.5)
                {
                    ValuableObject v = PickDeepX();
                    if (v != null) { FieldResearch.HostAdd(v, 2); Plugin.Log.LogInfo("[research] vault: " + v.name + "."); }
                }
            }
            if (_rxFromSet && !_rxAnomalyDone && t >= 7f)
            {
                // The anomaly is decided once, 7s in, and needs level 2 or later with a 35% roll.
                _rxAnomalyDone = true;
                if (Research.Lobby("anomaly_rooms") && RunInfo.LevelIndex >= 2 && anomRoll < 0.35)
                {
                    ValuableObject v = PickDeepX();
                    if (v != null)
                    {
                        FieldResearch.HostAdd(v, 5);
                        FieldResearch.Anomaly = v.transform.position; FieldResearch.AnomalyOn = true; FieldResearch.Dirty = true;
                        Plugin.Log.LogInfo("[research] anomaly room around " + v.name + ".");
                    }
                }
            }
            // The anomaly pull is applied on every research tick while it is active.
            if (FieldResearch.AnomalyOn) TickAnomalyX();
            // The nest pick starts 30s in and retries every 10s until TickNestPickX marks it done.
            if (!_rxNestDone && t >= 30f && now >= _rxNestNext) TickNestPickX(nestRoll);
            if (!_rxSupplyDone && FieldResearch.LevelHas("supply_drop"))
            {
                // The drop time is fixed between 70s and 120s, from the level's supply roll.
                if (_rxSupplyAt <= 0f) _rxSupplyAt = 70f + (float)supRoll * 50f;
                if (t >= _rxSupplyAt) { _rxSupplyDone = true; SupplyDropX(); }
            }
            if (FieldResearch.LevelHas("blackout"))
            {
                // Blackout: every monster moves 12% slower, unless a stronger slow is running.
                foreach (EnemyHealth e in Game.LivingEnemies())
                {
                    int k = e.GetInstanceID();
                    // A slower factor with more than 1s left is kept; anything weaker is replaced
                    // by 0.88 for 2.5s, renewed each scan.
                    if (_slows.TryGetValue(k, out var cur) && cur.speedMult < 0.88f && cur.until > now + 1f) continue;
                    _slows[k] = (e, now + 2.5f, 0.88f);
                }
            }
            for (int i = _rxPending.Count - 1; i >= 0; i--)
            {
                GameObject go = _rxPending[i].go;
                ValuableObject v = go != null ? go.GetComponent<ValuableObject>() : null;
                if (v == null) { _rxPending.RemoveAt(i); continue; }
                // Valuables still without a value wait up to 15s after queueing, then are dropped
                // from the queue.
                if (!Game.Get<bool>(v, "dollarValueSet")) { if (now - _rxPending[i].first > 15f) _rxPending.RemoveAt(i); continue; }
                // The factor is applied once, with a floor of 1; a supply crate worth 200 becomes
                // 320.
                Game.SetValuableValue(v, Mathf.Max(1f, Game.Get<float>(v, "dollarValueCurrent") * _rxPending[i].scale));
                _rxPending.RemoveAt(i);
            }
            FieldResearch.HostPrune();
            // State is sent when marked dirty, and also every 10s while any state exists.
            if (FieldResearch.Dirty || (now >= _rxNextSend && FieldResearch.HasState))
            {
                _rxNextSend = now + 10f; FieldResearch.HostSend();
            }
        }

        /// <summary>A random valuable among the fifth farthest from the drop site.</summary>
        private ValuableObject PickDeepX()
        {
            List<ValuableObject> cands = new List<ValuableObject>();
            // Valuables with no value, samples, and ones already used by research are excluded.
            foreach ((ValuableObject v, float val) in Game.Valuables())
                if (v != null && val > 0f && !ResearchSamples.IsSample(v) && !FieldResearch.IsAny(v))
                    cands.Add(v);
            if (cands.Count == 0) return null;
            Vector3 from = _rxFrom;
            // Sorted farthest first from the drop site.
            cands.Sort((a, b) => (b.transform.position - from).sqrMagnitude.CompareTo((a.transform.position - from).sqrMagnitude));
            // 23 candidates give n = 4, so one of the 4 farthest is picked; with fewer than 10, n
            // is 1 and the farthest one is picked.
            int n = Mathf.Max(1, cands.Count / 5);
            return cands[UnityEngine.Random.Range(0, n)];
        }

        private void TickAnomalyX()
        {
            // Trigger colliders are ignored; only the PhysGrabObject layer is searched when it
            // exists.
            int n = Physics.OverlapSphereNonAlloc(FieldResearch.Anomaly, 6f, _rxOverlap, RxMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _rxOverlap[i]; if (c == null) continue;
                PhysGrabObject pgo = c.GetComponentInParent<PhysGrabObject>();
                // Only grabbable objects carrying a ValuableObject are affected.
                if (pgo == null || pgo.GetComponent<ValuableObject>() == null) continue;
                pgo.OverrideZeroGravity(1.3f);
                pgo.OverrideDrag(1.2f, 1.3f);
            }
        }

        private void TickNestPickX(double roll)
        {
            // Sets when to try again if this attempt ends without a pick.
            _rxNestNext = Time.time + 10f;
            // Failing the lobby, level or 50% roll settles the nest for the whole level.
            if (!Research.Lobby("nest_hunting") || RunInfo.LevelIndex < 1 || roll >= 0.5) { _rxNestDone = true; return; }
            List<EnemyHealth> bodies = new List<EnemyHealth>();
            foreach (EnemyHealth e in Game.LivingEnemies()) if (e != null && !Bosses.IsBoss(e)) bodies.Add(e);
            // Needs at least 2 non-boss enemies; waiting stops 150s after the reset.
            if (bodies.Count < 2) { if (Time.time - _rxSeen > 150f) _rxNestDone = true; return; }
            _rxNestDone = true;
            // Guards number 2 plus one per 6 players, between 2 and 4, and never more than the
            // enemies available: 7 players give 3.
            int n = Mathf.Min(bodies.Count, Mathf.Clamp(2 + Game.Players().Count / 6, 2, 4));
            for (int i = 0; i < n; i++)
            {
                // Picked without repeats, since each pick is removed from the pool.
                int k = UnityEngine.Random.Range(0, bodies.Count);
                _rxGuards.Add(bodies[k]);
                FieldResearch.HostAdd(bodies[k], 8);
                bodies.RemoveAt(k);
            }
            foreach (PlayerAvatar p in Game.Players()) if (p != null)
                Net.SendNotice(p, Notice.Popup, 0f, "Monster Nest: " + n + " monsters guard it. Kill them all for a nest core.");
            Plugin.Log.LogInfo("[research] Monster Nest: " + n + " guards.");
        }

        private void ResearchEnemyDiedX(EnemyHealth eh)
        {
            if (_rxGuards.Count == 0 || _rxCoreDone) return;
            // The HashSet keeps a guard from counting twice if its death is reported again.
            if (!_rxGuards.Contains(eh) || !_rxGuardsDown.Add(eh.GetInstanceID())) return;
            // Centre of the body the camera tracks, not the hitbox floor.
            _rxLastGuard = BossCenterX(eh);
            FieldResearch.HostRemove(eh, 8);
            // The core appears only after the last guard falls.
            if (_rxGuardsDown.Count < _rxGuards.Count) return;
            _rxCoreDone = true;
            Vector3 at = _rxLastGuard;
            // Moves the spot onto the NavMesh when a point lies within 3m.
            if (NavMesh.SamplePosition(at, out var samp, 3f, ~0)) at = samp.position;
            GameObject go = FieldResearch.SpawnValuable(at + Vector3.up * 0.8f, "smallValuables", "tinyValuables");
            ValuableObject v = go != null ? go.GetComponent<ValuableObject>() : null;
            if (v != null)
            {
                FieldResearch.HostAdd(v, 4);
                PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();
                if (pgo != null) pgo.OverrideIndestructible(3f);
                foreach (PlayerAvatar p in Game.Players()) if (p != null)
                    Net.SendNotice(p, Notice.Popup, 0f, "Nest cleared: a nest core dropped. Extract it for Research Data.");
            }
            else Research.HostGrantAll(20f, "Nest core");
            Plugin.Log.LogInfo("[research] Monster Nest cleared: nest core.");
        }

        /// <summary>The enemy's centre transform, else a metre above its root.</summary>
        private static Vector3 BossCenterX(EnemyHealth eh)
        {
            // enemy and CenterTransform are read by field name; without them, a point 1m above the
            // EnemyHealth is used.
            Component en = Game.Get<Component>(eh, "enemy");
            Transform c = en != null ? Game.Get<Transform>(en, "CenterTransform") : null;
            return c != null ? c.position : eh.transform.position + Vector3.up;
        }

        private void SupplyDropX()
        {
            // The crate lands by the living player farthest from the drop site.
            PlayerAvatar best = null; float bestD = -1f;
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p == null || !Game.IsAlive(p)) continue;
                float d = (p.transform.position - _rxFrom).sqrMagnitude;
                if (d > bestD) { bestD = d; best = p; }
            }
            if (best == null) return;
            // The forward vector is flattened; when it is near vertical, world forward is used so
            // the offset stays 3m.
            Vector3 f = best.transform.forward; f.y = 0f;
            Vector3 at = best.transform.position + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * 3f
                + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
            if (NavMesh.SamplePosition(at, out var samp, 3f, ~0)) at = samp.position;
            // A ray up from the spot finds the ceiling, and the crate starts 0.4m below it but at
            // least 0.6m up, or 3m up when nothing is hit.
            float drop = Physics.Raycast(at + Vector3.up * 0.3f, Vector3.up, out RaycastHit hit, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(0.6f, hit.distance - 0.4f) : 3f;
            GameObject go = FieldResearch.SpawnValuable(at + Vector3.up * drop, "mediumValuables", "smallValuables");
            ValuableObject v = go != null ? go.GetComponent<ValuableObject>() : null;
            if (go == null || v == null) return;
            PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();
            if (pgo != null) pgo.OverrideIndestructible(4f);
            // The crate's value is raised by 1.6 once the game sets it, through the pending list
            // in ResearchTickX.
            _rxPending.Add((go, 1.6f, Time.time));
            FieldResearch.HostAdd(v, 1);
            // Falls back to "someone" when the name field can't be read.
            string who = Game.Get<string>(best, "playerName", "someone");
            foreach (PlayerAvatar p in Game.Players()) if (p != null)
                Net.SendNotice(p, Notice.Popup, 0f, "Supply Drop: a crate fell near " + who);
            Plugin.Log.LogInfo("[research] Supply Drop near " + who + ".");
        }

        /// <summary>
        /// Per-player combat stats. Most are percents: weapon damage, bleed and stun chance,
        /// appraisal bonus and its rare bonus. Lifesteal is health per hit, collected as fractions.
        /// AppraiseRadius is in metres. A positive Noise lowers hearing and a negative one raises
        /// it.
        /// </summary>
        public struct Combat
        {
            public float WeaponDamage;
            public float BleedOnHit;
            public float StunOnHit;
            public float Lifesteal;
            public float ItemProtection;
            public float Appraise;
            public float AppraiseRare;
            public float AppraiseRadius;
            public float Noise;
            public float ScrapBonus;
        }

        /// <summary>
        /// Carries the collider's original damage and stun from BeforeWeaponHit to AfterWeaponHit;
        /// a default value has Valid false, so AfterWeaponHit ignores it.
        /// </summary>
        public struct HitState
        {
            public bool Valid;
            public int Damage;
            public float Stun;
            public PlayerAvatar Attacker;
            public EnemyHealth Target;
            public Component MonsterHost;
            public int HpBefore;
        }
    }
}
