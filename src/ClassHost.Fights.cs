/*
 * Runs host-side fights between monsters. A provoke request is checked first: the target must be
 * alive, within range plus 2 m, in clear sight and not on the neverTarget list. The nearest
 * eligible monster is then recorded in _fights as the attacker. TickFights walks each attacker
 * toward its target, makes noise from between them, and deals damage and a shove once it is within
 * reach. A fight ends on death, timeout, failure, or when it is pushed out by the maxFights cap.
 * Bad Blood starts extra fights when monsters hit each other, and class and synergy hooks scale
 * hits or lengthen fights.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class ClassHost : MonoBehaviour
{
    /// <summary>brawl.json, loaded once; monster types this game version lacks are logged and skipped.</summary>
    static BrawlFile Brawl
    {
        // The first read parses the data, fills in missing arrays, resolves the type names into
        // NeverAttackTypes and NeverTargetTypes, and caches the result. Later reads return the
        // cache, so the type lists are appended to only once.
        get
        {
            if (_brawl != null) return _brawl;
            BrawlFile brawl;
            try
            {
                // The embedded text is passed as the fallback for the override read. A null
                // deserialize result becomes a default file, and a parse exception is logged and
                // also falls back to defaults, so fights keep working.
                brawl = Json.Deserialize<BrawlFile>(ClassDatabase.ReadWithOverride("brawl", ClassDatabase.ReadEmbedded("brawl"))) ?? new BrawlFile();
            }
            catch (Exception ex)
            { Plugin.Log.LogError($"brawl data parse error: {ex.Message}"); brawl = new BrawlFile(); }
            // Null lists become empty so that the type resolution below can loop over them without
            // checks.
            brawl.neverAttack ??= Array.Empty<string>();
            brawl.neverTarget ??= Array.Empty<string>();
            // The fight tick indexes this array by monster tier, clamped to the array's length, so
            // it must never be empty.
            if (brawl.hitDamage == null || brawl.hitDamage.Length == 0) brawl.hitDamage = new[] { 10, 18, 28 };
            // Each name that resolves to no type is logged and dropped, and the rest of the file
            // is still used.
            void Types(string[] names, List<Type> into)
            {
                foreach (var t in names) { var ty = AccessTools.TypeByName(t); if (ty != null) into.Add(ty); else Plugin.Log.LogInfo($"[fights] brawl.json: no monster type '{t}' in this game version (ignored)."); }
            }
            Types(brawl.neverAttack, NeverAttackTypes);
            Types(brawl.neverTarget, NeverTargetTypes);
            Plugin.Log.LogInfo($"[fights] {NeverAttackTypes.Count} monster types never attack, {NeverTargetTypes.Count} are never attacked.");
            // Cached only after the type lists are filled, so any later reader sees them complete.
            _brawl = brawl;
            return brawl;
        }
    }

    /// <summary>Whether this monster is of a type brawl.json says never attacks; <paramref name="type"/> names that type.</summary>
    public static bool NeverAttacks(EnemyHealth eh, out string type)
    {
        // type stays empty on every false return.
        type = "";
        if (eh == null) return false;
        // Forces the lazy load so NeverAttackTypes is filled before the scan.
        _ = Brawl;
        // Searches the whole root hierarchy, inactive children included, because the defining
        // component can sit on any child. Unlike Listed, the result is not cached.
        var root = eh.transform.root;
        foreach (var t in NeverAttackTypes)
            if (root.GetComponentInChildren(t, true) != null) { type = t.Name; return true; }
        return false;
    }

    /// <summary>
    /// Hits and sight checks aim at the body centre, which can sit away from the health component's
    /// transform.
    /// </summary>
    static Vector3 BodyPos(EnemyHealth eh)
    {
        var enemy = EnemyOf(eh);
        var center = enemy != null ? Game.Get<Transform>(enemy, "CenterTransform") : null;
        return center != null ? center.position : eh.transform.position;
    }

    static void FightLog(string msg) => Plugin.Log.LogInfo("[provoke] " + msg);

    /// <summary>
    /// Uses the stored enemy field first and falls back to searching the parents.
    /// </summary>
    static Enemy EnemyOf(EnemyHealth eh) =>
        eh != null ? Game.Get<Enemy>(eh, "enemy") ?? eh.GetComponentInParent<Enemy>() : null;

    /// <summary>
    /// Each monster is scanned once per cache and keyed by instance id, and the result never
    /// changes afterwards. Each caller pairs one cache with its matching type list.
    /// </summary>
    static bool Listed(EnemyHealth eh, Dictionary<int, bool> cache, List<Type> types)
    {
        int id = eh.GetInstanceID();
        if (cache.TryGetValue(id, out bool got)) return got;
        got = false;
        var root = eh.transform.root;
        foreach (var t in types)
            if (root.GetComponentInChildren(t, true) != null) { got = true; break; }
        cache[id] = got;
        return got;
    }

    /// <summary>
    /// Tier 3 or higher in Elites counts as a boss.
    /// </summary>
    static bool IsBoss(EnemyHealth eh) => Elites.TryGet(eh, out var info) && info.Tier >= 3;   // name pattern, no type lists needed

    /// <summary>
    /// Inactive objects and monsters flagged dead both count as not alive.
    /// </summary>
    static bool Alive([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] EnemyHealth eh) =>
        eh != null && eh.gameObject.activeInHierarchy && !Game.Get<bool>(eh, "dead");
    bool InFight(EnemyHealth eh)
    {
        foreach (var f in _fights) if (f.Attacker == eh || f.Target == eh) return true;
        return false;
    }

    /// <summary>
    /// Only the attacker role counts here, so a monster that is only a target can still be picked
    /// to attack.
    /// </summary>
    bool Attacking(EnemyHealth eh)
    {
        foreach (var f in _fights) if (f.Attacker == eh) return true;
        return false;
    }

    /// <summary>Eligible to start a fight: alive, not already attacking, not listed as never attacking, not stunned, spawned.</summary>
    bool CanAttack(EnemyHealth eh, bool feud)
    {
        // A monster can lead only one fight at a time.
        if (!Alive(eh) || Attacking(eh) || Listed(eh, _neverAttack, NeverAttackTypes)) return false;
        if (IsBoss(eh) && !feud) return false;                // don't hand out bosses — only the feud makes one fair game
        var enemy = EnemyOf(eh);
        if (enemy == null) return false;
        // If IsStunned throws, the monster is treated as not stunned.
        try { if (enemy.IsStunned()) return false; } catch { }
        var parent = Game.Get<Component>(enemy, "EnemyParent");
        // A missing parent counts as spawned, and so does a Spawned value that cannot be read,
        // because it defaults to true.
        if (parent != null && !Game.Get<bool>(parent, "Spawned", true)) return false;
        return true;
    }

    /// <summary>The nearest living monster that can actually take a fight.</summary>
    EnemyHealth NearestAttacker(EnemyHealth target, float range, bool feud, EnemyHealth skip)
    {
        // Squared distances avoid square roots, and the strict comparison excludes a monster
        // exactly at the range. Example: range 10 gives a bound of 100.
        EnemyHealth best = null; float bestD = range * range;
        var at = target.transform.position;
        foreach (var e in Game.LivingEnemies())
        {
            // skip keeps the monster already chosen out of the search for a second fighter.
            if (e == target || e == skip || !CanAttack(e, feud)) continue;
            float d = (e.transform.position - at).sqrMagnitude;
            if (d < bestD) { best = e; bestD = d; }
        }
        return best;
    }

    /// <summary>
    /// True when any Instigator player has a positive feud stat.
    /// </summary>
    static bool AnyFeud()
    {
        foreach (var pl in Game.Players()) if (pl != null && ClassStats.ClassOf(pl) == "instigator" && ClassStats.Get(pl, "instigator.feud") > 0) return true;
        return false;
    }

    /// <summary>
    /// copied marks a request repeated from a Mimic copy. Such a request gets no feud, no wide_net
    /// bonus, no second fighter, and no escalation later.
    /// </summary>
    void Provoke(PlayerAvatar from, int enemyView, float range, float seconds, float power, bool copied)
    {
        EnemyHealth target = null;
        var found = Target(from, enemyView);
        var who = Game.Get<string>(from, "playerName", "?") + (copied ? " (Mimic copy)" : "");
        FightLog($"host: request from {who}: view {enemyView}, range {range:0.#} m, {seconds:0.#} s, power x{power:0.##}; found {(found != null ? found.name : "nothing")}.");
        // The health component may sit on a child, a parent, or elsewhere under the root of the
        // found object, so all three are tried.
        if (found != null) target = found.GetComponentInChildren<EnemyHealth>() ?? found.GetComponentInParent<EnemyHealth>()
            ?? found.transform.root.GetComponentInChildren<EnemyHealth>();
        if (target == null || !Alive(target))
        {
            FightLog("host: refused - no living monster for that view.");
            Refuse(from, "Look at a monster to provoke it"); return;
        }
        float dist = Vector3.Distance(target.transform.position, from.transform.position);
        // Allows 2 m of slack beyond the stated range.
        if (dist > range + 2f)
        { FightLog($"host: refused - {EnemyName(target)} is {dist:0.#} m away (range {range:0.#})."); Refuse(from, "Look at a monster to provoke it"); return; }
        // Two sight lines run from 1.5 m above the player's feet: one to the body centre, one to 1
        // m above the target's origin. Either being clear is enough.
        if (!LineClear(from.transform.position + Vector3.up * 1.5f, BodyPos(target)) && !LineClear(from.transform.position + Vector3.up * 1.5f, target.transform.position + Vector3.up))
        { FightLog($"host: refused - a wall between {who} and {EnemyName(target)}."); Refuse(from, "Look at a monster to provoke it"); return; }
        // Reading Brawl here also fills the type lists before Listed and NearestAttacker use them.
        var brawl = Brawl;
        if (Listed(target, _neverTarget, NeverTargetTypes)) { FightLog($"host: refused - {EnemyName(target)} is on brawl.json's neverTarget list."); Refuse(from, "That monster can't be provoked"); return; }
        bool feud = !copied && ClassStats.Get(from, "instigator.feud") > 0;
        // Example: a search radius of 20 with wide_net 25 clamps the bonus to 15, giving 35 m.
        float search = brawl.search + (copied ? 0 : Mathf.Clamp(ClassStats.Get(from, "instigator.wide_net"), 0, 15));
        var fighter = NearestAttacker(target, search, feud, null);
        if (fighter == null) { FightLog($"host: refused - no monster that can fight within {search:0} m of {EnemyName(target)} ({SearchReport(target, search, feud)})."); Refuse(from, "No monster nearby to provoke"); return; }
        int owner = Game.ActorNumber(from);
        FightLog($"host: {EnemyName(fighter)} ({TypeName(fighter)}, {Vector3.Distance(fighter.transform.position, target.transform.position):0.#} m away) goes after {EnemyName(target)} ({TypeName(target)}).");
        // Only this first fight is marked refundable. A second fighter's fight is not.
        StartFight(fighter, target, owner, seconds, power, false, copied, true);
        int count = 1;
        // Instigator "two" adds a second fighter against the same target, found with the first one
        // skipped.
        if (!copied && ClassStats.Get(from, "instigator.two") > 0)
        {
            var second = NearestAttacker(target, search, feud, fighter);
            if (second != null) { StartFight(second, target, owner, seconds, power, false, false, false); count++; }
        }
        Net.SendNotice(from, Notice.Chain, 0, count == 1 ? $"Provoked: {EnemyName(fighter)} vs {EnemyName(target)} ({seconds:0}s)"
                                                        : $"Provoked: two monsters vs {EnemyName(target)} ({seconds:0}s)");
    }

    /// <summary>
    /// For logs only. Returns the first game-assembly component under the root whose type name
    /// starts with "Enemy" and is longer than that prefix, leaving out the generic Enemy, health,
    /// parent, state, navigation, vision and rigidbody components.
    /// </summary>
    static string TypeName(EnemyHealth eh)
    {
        if (EnemyOf(eh) == null) return "?";
        foreach (var c in eh.transform.root.GetComponentsInChildren<MonoBehaviour>(true))
            if (c != null && c.GetType().Name.StartsWith("Enemy", StringComparison.Ordinal) && c.GetType().Name.Length > 5
                && c.GetType().Assembly == typeof(Enemy).Assembly && c is not Enemy and not EnemyHealth
                && c.GetType().Name != "EnemyParent" && !c.GetType().Name.StartsWith("EnemyState", StringComparison.Ordinal)
                && !c.GetType().Name.StartsWith("EnemyNav", StringComparison.Ordinal) && c.GetType().Name != "EnemyVision" && c.GetType().Name != "EnemyRigidbody")
                return c.GetType().Name;
        return "?";
    }

    /// <summary>
    /// Lists why each monster within range was passed over, capped at six entries. The checks run
    /// in roughly the order CanAttack uses. "?" marks a monster that fails none of the listed
    /// checks.
    /// </summary>
    string SearchReport(EnemyHealth target, float range, bool feud)
    {
        var parts = new List<string>();
        foreach (var e in Game.LivingEnemies())
        {
            if (e == target) continue;
            float d = Vector3.Distance(e.transform.position, target.transform.position);
            if (d > range) continue;
            string why = Attacking(e) ? "already fighting"
                       : NeverAttacks(e, out var t) ? $"{t} never attacks"
                       : (IsBoss(e) && !feud) ? "a boss" : (!CanAttack(e, feud)) ? "stunned or not spawned" : "?";
            parts.Add($"{EnemyName(e)} {d:0} m: {why}");
            if (parts.Count >= 6) break;
        }
        return parts.Count == 0 ? "no other monster in range" : string.Join("; ", parts);
    }

    /// <summary>Starts a fight of <paramref name="attacker"/> against <paramref name="target"/>, ending the oldest ones past the limit.</summary>
    void StartFight(EnemyHealth attacker, EnemyHealth target, int owner, float seconds, float power, bool badBlood, bool copied, bool refundable = false)
    {
        // Fights are appended, so index 0 is the oldest. Oldest fights are ended and removed until
        // there is room, and a maxFights below 1 counts as 1. Example: maxFights 3 with three
        // running ends the oldest, leaving two, then adds the new one.
        float now = Time.time;
        while (_fights.Count >= Mathf.Max(1, Brawl.maxFights)) { EndFight(_fights[0], true); _fights.RemoveAt(0); }
        // HardEnd sits 3 s past End. Power is clamped to 0.2–3, and the first hit comes no sooner
        // than 0.6 s after the start. ProgressAt starts now, so the 4-second reach timeout is
        // measured from creation.
        var f = new Fight { Attacker = attacker, Target = target, Owner = owner, End = now + seconds, HardEnd = now + seconds + 3f,
            Power = Mathf.Clamp(power, 0.2f, 3f), BadBlood = badBlood, Copied = copied, NextHit = now + 0.6f,
            Refundable = refundable, ProgressAt = now, NextLog = now + 2f };
        var enemy = EnemyOf(attacker);
        f.Agent = enemy != null ? Game.Get<EnemyNavMeshAgent>(enemy, "NavMeshAgent") : null;
        if (f.Agent == null) FightLog($"host: {EnemyName(attacker)} has no navigation agent - it fights where it stands.");
        _fights.Add(f);
        Net.SendFx(Fx.Fight, target.transform.position, 1.6f, seconds);
        Net.SendFx(Fx.FightLink, attacker.transform.position, 0, seconds);
        // Credits the provoking player only when the owner actor number is positive.
        if (owner > 0) ContractHost.NoteClassEvent(owner, "instigator", 1);
        DiagLog($"host: fight {(badBlood ? "(Bad Blood) " : "")}{EnemyName(attacker)} -> {EnemyName(target)} for {seconds:0.#}s");
    }

    /// <summary>Bad Blood: a monster hitting a monster draws a new fight.</summary>
    public void OnMonsterHitMonster(Component hitterPart, EnemyHealth victim)
    {
        // Runs only on the host.
        if (!Host || victim == null || !Game.InLevel()) return;
        var hitter = hitterPart.GetComponentInChildren<EnemyHealth>() ?? hitterPart.GetComponentInParent<EnemyHealth>()
                  ?? hitterPart.transform.root.GetComponentInChildren<EnemyHealth>();
        if (hitter == null || hitter == victim || !Alive(hitter)) return;
        // The Instigator with the highest bad_blood becomes the owner. maxSeconds and feud are
        // gathered across all living Instigators.
        PlayerAvatar owner = null; float best = 0, maxSeconds = 0; bool feud = false;
        foreach (var pl in Game.Players())
            if (pl != null && Game.IsAlive(pl) && ClassStats.ClassOf(pl) == "instigator")
            {
                float v = ClassStats.Get(pl, "instigator.bad_blood");
                if (v > best) { best = v; owner = pl; }
                maxSeconds = Mathf.Max(maxSeconds, ClassStats.Get(pl, "instigator.bad_blood_max"));
                feud |= ClassStats.Get(pl, "instigator.feud") > 0;
            }
        if (owner == null || best <= 0) return;
        // Builds an order-independent key from the smaller instance id in the high 32 bits and the
        // larger in the low 32, so A hitting B and B hitting A share one key. The uint cast stops
        // a negative id from filling the high half with sign bits.
        long pair = ((long)Mathf.Min(hitter.GetInstanceID(), victim.GetInstanceID()) << 32) | (uint)Mathf.Max(hitter.GetInstanceID(), victim.GetInstanceID());
        // The same pair can trigger Bad Blood at most once every 6 s.
        if (_badBloodAt.TryGetValue(pair, out var at) && Time.time - at < 6f) return;
        int open = 0; foreach (var f in _fights) if (f.BadBlood) open++;
        // Example: bad_blood_max 2.5 becomes floor(2.501) = 2, allowing 4 Bad Blood fights at
        // once.
        if (open >= 2 + Mathf.FloorToInt(Mathf.Clamp(maxSeconds, 0f, 4f) + 0.001f)) return;   // 2-6 running at once by level
        // The victim strikes back, so it must be able to attack, and the hitter must not be on the
        // neverTarget list.
        if (!CanAttack(victim, feud) || Listed(hitter, _neverTarget, NeverTargetTypes)) return;
        _badBloodAt[pair] = Time.time;
        // Clearing also drops cooldowns that are still running, so those pairs can trigger again
        // at once.
        if (_badBloodAt.Count > 256) _badBloodAt.Clear();       // keys linger past the cooldown; a run is small but don't let it creep
        // Lasts bad_blood seconds clamped to 1–20, at base power, and is not refundable.
        StartFight(victim, hitter, Game.ActorNumber(owner), Mathf.Clamp(best, 1f, 20f), 1f, true, false, false);
    }

    /// <summary>Ringside Seats: monster-on-monster hits near a living Instigator land harder.</summary>
    static float RingsideMult(Vector3 pos)
    {
        // Takes the best bonus of any living Instigator in radius; bonuses are not summed.
        // Example: ring_radius 10 and ringside 25 with the player 8 m away gives 1.25. The cap is
        // 1.8.
        float bonus = 0;
        foreach (var pl in Game.Players())
            if (pl != null && Game.IsAlive(pl) && ClassStats.ClassOf(pl) == "instigator"
                && (pl.transform.position - pos).sqrMagnitude <= Mathf.Clamp(ClassStats.Get(pl, "instigator.ring_radius"), 0, 30) * Mathf.Clamp(ClassStats.Get(pl, "instigator.ring_radius"), 0, 30))
                bonus = Mathf.Max(bonus, Mathf.Clamp(ClassStats.Get(pl, "instigator.ringside"), 0, 80));
        return 1f + bonus / 100f;
    }

    /// <summary>Collateral Damage / Ringside Seats: monster-hits-monster scales by Ringside Seats; explosions on a
    /// fighting monster scale and extend its brawl once.</summary>
    public float FightHitMult(HurtCollider col, EnemyHealth target, bool monsterHit)
    {
        // On the host only, a monster's hit on a monster uses Ringside alone. Other hits count
        // only when they are explosions and collateral_damage is active.
        if (!Host || target == null) return 1f;
        if (monsterHit) return RingsideMult(target.transform.position);
        if (_fights.Count == 0 || !Synergies.AnyActive("collateral_damage") || !IsExplosion(col)) return 1f;
        bool in_fight = false;
        // Every fight involving the target is extended, each only once. End grows by V2 clamped to
        // 0–5 s, and HardEnd moves to 3 s past the new End.
        foreach (var f in _fights) if (f.Attacker == target || f.Target == target)
        {
            in_fight = true;
            if (!f.Extended) { f.Extended = true; f.End += Mathf.Clamp(Synergies.V2("collateral_damage"), 0, 5); f.HardEnd = f.End + 3f; }
        }
        // Example: a collateral_damage value of 50 gives 1.5× damage. The value is clamped to
        // 0–100.
        return in_fight ? 1f + Mathf.Clamp(Synergies.V("collateral_damage"), 0, 100) / 100f : 1f;
    }

    /// <summary>Pile On: an AoE landing near a Brute lengthens a fight it hits and damages the fighters in range.</summary>
    public void OnAreaHit(Vector3 origin, float radius, int damage, float stun)
    {
        // Works only on the host, with fights running and pile_on active somewhere.
        if (!Host || _fights.Count == 0 || !Synergies.AnyActive("pile_on")) return;
        bool near = false;
        // A Brute with pile_on must stand within 2.5 m of the blast origin.
        foreach (var pl in Game.Players()) if (pl != null && ClassStats.ClassOf(pl) == "brute" && Synergies.Has(pl, "pile_on"))
        { if ((pl.transform.position - origin).sqrMagnitude < 2.5f * 2.5f) { near = true; break; } }
        if (!near) return;
        float r2 = radius * radius;
        foreach (var f in _fights)
        {
            bool a = Alive(f.Attacker) && (f.Attacker.transform.position - origin).sqrMagnitude <= r2;
            bool t = Alive(f.Target) && (f.Target.transform.position - origin).sqrMagnitude <= r2;
            if (!a && !t) continue;
            // The stun time lengthens a fight only once, but the damage below applies on every
            // qualifying area hit.
            if (!f.Piled && stun > 0) { f.Piled = true; f.End += stun; f.HardEnd = f.End + 3f; }
            // Example: 40 damage with pile_on 25 deals 10 to each fighter inside the radius. A
            // result that rounds to 0 deals nothing.
            int aoe = Mathf.RoundToInt(damage * Mathf.Clamp(Synergies.V("pile_on"), 0, 100) / 100f);
            if (aoe > 0 && a) Game.HurtEnemy(f.Attacker, aoe, Vector3.up);
            if (aoe > 0 && t) Game.HurtEnemy(f.Target, aoe, Vector3.up);
        }
    }

    /// <summary>Not My Fight: a crouched Phantom isn't looked for by a monster that's already fighting.</summary>
    bool FightIgnores(Component enemy, PlayerAvatar player)
    {
        // Only a crouching Phantom with not_my_fight is hidden, and only while fights exist.
        if (enemy == null || _fights.Count == 0 || ClassStats.ClassOf(player) != "phantom"
            || !Synergies.Has(player, "not_my_fight") || !Game.Get<bool>(player, "isCrouching")) return false;
        // Roots are compared, so any component of the enemy matches its fight.
        var root = enemy.transform.root;
        foreach (var f in _fights)
            if ((f.Attacker != null && f.Attacker.transform.root == root) || (f.Target != null && f.Target.transform.root == root)) return true;
        return false;
    }

    // The fight tick. Two monsters don't aggro each other, so the host walks the fighter to its target and strikes.
    void TickFights(List<PlayerAvatar> players, float now)
    {
        // Runs at most every 0.1 s whatever the frame rate.
        if (_fights.Count == 0 || now < _nextFightTick) return;
        _nextFightTick = now + 0.1f;
        var brawl = Brawl;
        // The loop runs backwards so RemoveAt(i) never skips the next fight.
        for (int i = _fights.Count - 1; i >= 0; i--)
        {
            var f = _fights[i];
            try
            {
                if (!Alive(f.Attacker) || !Alive(f.Target) || now >= f.End || now >= f.HardEnd)
                {
                    EndFight(f, false);
                    _fights.RemoveAt(i); continue;
                }
                var enemy = EnemyOf(f.Attacker);
                // An attacker that lost its Enemy component ends its fight with the flag set to
                // true, as fights pushed out by the cap do.
                if (enemy == null) { EndFight(f, true); _fights.RemoveAt(i); continue; }
                bool stunned = false; try { stunned = enemy.IsStunned(); } catch { }
                // A stunned attacker is not steered and does not hit, but its timers keep running
                // toward End and HardEnd.
                if (stunned) FightNav.Release(f.Agent);     // stunned mid-brawl: let go of its agent
                var dest = f.Target.transform.position;
                var at = f.Attacker.transform.position;
                var body = BodyPos(f.Target);
                var attackerBody = BodyPos(f.Attacker);
                if (now >= f.NextMove && !stunned)
                {
                    // Vision and chase are turned off for 0.5 s, two steering intervals, so they
                    // stay off between refreshes.
                    f.NextMove = now + 0.25f;
                    try
                    {
                        Game.Get<EnemyVision>(enemy, "Vision")?.DisableVision(0.5f);
                        enemy.DisableChase(0.5f);
                        if (f.Agent != null)
                        {
                            // Speed is the agent's DefaultSpeed, or 3 when unreadable, multiplied
                            // by 1.6.
                            float speed = Game.Get<float>(f.Agent, "DefaultSpeed", 3f) * 1.6f;
                            FightNav.Set(f.Agent, dest, speed);
                            // FightNav.Ours is true only around these two agent calls. The finally
                            // block resets it even if a call throws.
                            FightNav.Ours = true;
                            try { f.Agent.OverrideAgent(speed, 12f, 0.5f); f.Agent.SetDestination(dest); }
                            finally { FightNav.Ours = false; }
                        }
                        // Monsters with an investigate state are also pointed at the target every
                        // 1.5 s.
                        if (now >= f.NextInvestigate && Game.Get<bool>(enemy, "HasStateInvestigate"))
                        { f.NextInvestigate = now + 1.5f; Game.Get<EnemyStateInvestigate>(enemy, "StateInvestigate")?.Set(dest, false); }
                    }
                    catch (Exception ex) { FailFight(f, $"couldn't steer {EnemyName(f.Attacker)} ({ex.GetBaseException().Message})"); }
                }
                // A steering failure ends the fight in the same tick.
                if (f.Failed != "") { EndFight(f, false); _fights.RemoveAt(i); continue; }
                if (now >= f.NextNoise)
                {
                    f.NextNoise = now + 2f;   // the noise comes from between the two
                    // Every 2 s, noise is made at the midpoint between the two monsters' origins.
                    Investigate((at + dest) * 0.5f, FightNoise(f));
                }
                var apart = dest - at; apart.y = 0;
                var gap = body - attackerBody; gap.y = 0;
                // Uses horizontal distance only, taking the shorter of the origin-to-origin and
                // body-to-body gaps.
                float d = Mathf.Min(apart.magnitude, gap.magnitude);
                // Only an approach of more than 0.5 m counts as progress.
                if (d < f.Best - 0.5f) { f.Best = d; f.ProgressAt = now; }
                if (now >= f.NextLog) { f.NextLog = now + 2f; DiagLog($"[provoke] {EnemyName(f.Attacker)} -> {EnemyName(f.Target)}: {d:0.#} m, {f.Hits} hits, {f.Damage:0} damage, {f.End - now:0.#} s left{(stunned ? " (stunned)" : "")}"); }
                // An attacker that has not hit yet and has not closed in for 4 s while out of
                // reach is treated as stuck.
                if (f.Hits == 0 && !stunned && d > brawl.reach && now - f.ProgressAt > 4f)
                {
                    FailFight(f, $"{EnemyName(f.Attacker)} couldn't reach {EnemyName(f.Target)} ({d:0.#} m left)");
                    EndFight(f, false); _fights.RemoveAt(i); continue;
                }
                if (stunned || now < f.NextHit || d > brawl.reach) continue;
                // Hits are spaced by hitEvery, with a minimum of 0.4 s.
                f.NextHit = now + Mathf.Max(0.4f, brawl.hitEvery);
                int tier = Mathf.Clamp(Game.EnemyTier(f.Attacker), 1, brawl.hitDamage.Length);
                // Example: hitDamage {10,18,28} with a tier-2 attacker, power 1.5 and no Ringside
                // bonus gives 27.
                float dmg = brawl.hitDamage[tier - 1] * f.Power * RingsideMult(dest);
                float esc = f.Copied ? 0 : Mathf.Clamp(ClassStats.Get(PlayerOf(f.Owner), "instigator.escalate"), 0, 20);
                // Example: escalate 10 with 2 earlier hits multiplies by 1.2, so 27 becomes 32.4
                // and rounds to 32. Counting stops at 3 hits, so the boost is at most +60%.
                dmg *= 1 + esc * Mathf.Min(f.Hits, 3) / 100f;                       // the same monster hits harder over its first hits
                int hit = Mathf.Max(1, Mathf.RoundToInt(dmg));
                // Pushes along the horizontal gap. If both monsters overlap, it falls back to
                // world forward.
                var dir = apart.sqrMagnitude > 0.01f ? apart.normalized : gap.sqrMagnitude > 0.01f ? gap.normalized : Vector3.forward;
                Game.HurtEnemy(f.Target, hit, dir);
                Shove(f.Target, dir);
                f.Hits++;
                f.Damage += hit;
                Net.SendFx(Fx.FightHit, body, 0.8f, 0.5f);
                if (f.Hits == 1) Plugin.Log.LogInfo($"[provoke] host: first hit - {EnemyName(f.Attacker)} hits {EnemyName(f.Target)} for {hit}.");
            }
            catch (Exception ex) { FailFight(f, $"error ({ex.GetBaseException().Message})"); try { EndFight(f, false); } catch { FightNav.Release(f.Agent); } if (i < _fights.Count && _fights[i] == f) _fights.RemoveAt(i); }
        }
    }

    /// <summary>The current navigation paths of the fighting monsters.</summary>
    public void FightPaths(List<Vector3[]> into)
    {
        // The list is always cleared first, so a non-host gets an empty result.
        into.Clear();
        if (!Host) return;
        // A fight whose path can't be read is skipped without stopping the others.
        foreach (var f in _fights) try
        { var a = f.Agent != null ? Game.Get<UnityEngine.AI.NavMeshAgent>(f.Agent, "Agent") : null; if (a != null && a.hasPath) into.Add(a.path.corners); } catch { }
    }

    /// <summary>Marks a fight as failed and logs why, once.</summary>
    void FailFight(Fight f, string why)
    {
        // The first reason wins. An empty Failed means the fight has not failed.
        if (f.Failed != "") return;
        f.Failed = why;
        Plugin.Log.LogWarning($"[provoke] host: fight ended early - {why}.");
    }

    /// <summary>
    /// With no owner, or a noise stat of 0 or less, the base is 12. Muffle cuts up to 70%, and the
    /// result is never below 4. Example: noise 20 with muffle 50 gives 10.
    /// </summary>
    float FightNoise(Fight f)
    {
        var owner = PlayerOf(f.Owner);
        float n = owner != null ? Mathf.Clamp(ClassStats.Get(owner, "instigator.noise"), 0, 25f) : 12f;
        if (n <= 0) n = 12f;
        if (owner != null) n *= 1f - Mathf.Clamp(ClassStats.Get(owner, "instigator.muffle"), 0, 70) / 100f;
        return Mathf.Max(4f, n);
    }

    /// <summary>
    /// The impulse runs along the hit direction tilted slightly upward, with strength of mass × 3
    /// clamped to 2–40. Kinematic bodies are skipped and errors are ignored.
    /// </summary>
    static void Shove(EnemyHealth eh, Vector3 dir)
    {
        try
        {
            var enemy = EnemyOf(eh);
            var rig = enemy != null ? Game.Get<Component>(enemy, "Rigidbody") : null;
            var rb = rig != null ? Game.Get<Rigidbody>(rig, "rb") ?? rig.GetComponent<Rigidbody>() : null;
            if (rb != null && !rb.isKinematic)
                rb.AddForce((dir + Vector3.up * 0.3f) * Mathf.Clamp(rb.mass * 3f, 2f, 40f), ForceMode.Impulse);
        }
        catch { }
    }
}
