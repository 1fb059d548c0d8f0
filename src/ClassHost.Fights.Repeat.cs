/*
 * Runs host-side monster-versus-monster fights and the curse acts players send to the host.
 * Provoke checks a player's request (range, line of sight, the neverTarget list) and picks the
 * nearest monster able to fight. StartFight records each fight in the shared _fights list.
 * TickFights then steers each attacker toward its target every 0.1 s, lands timed hits and removes
 * fights that end or fail. Bad Blood, Ringside, Collateral Damage and Pile On add fights, scale
 * damage or extend fights already in _fights. The Brawl property loads the brawl data once and
 * fills NeverAttackTypes and NeverTargetTypes, which the attacker and target checks read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RepoRPG;

internal sealed partial class ClassHost : MonoBehaviour
{
    /// <summary>
    /// Returns false only when the act is not one of the three curse acts. Every curse act returns
    /// true, even when it is dropped by the checks below.
    /// </summary>
    private bool HandleCurseAct(PlayerAvatar from, Act act, Vector3 pos, float[] a, int viewId)
    {
        if (act != Act.CurseThorns && act != Act.CurseMartyr && act != Act.CurseNoise) return false;
        // Drops the act when this is not the host, the sender is missing, no level is running, or
        // the reported position is more than 40 m from the sender (compared squared, against
        // 1600).
        if (!Host || from == null || !Game.InLevel() || (from.transform.position - pos).sqrMagnitude > 40f * 40f) return true;
        // One throttle key per sender and act: actor 3 with an act value of 10 gives 3*8 + 2 = 26.
        int key = Game.ActorNumber(from) * 8 + (byte)act % 8;
        // The same sender repeating the same curse act within 0.2 s is ignored.
        if (_curseActAt.TryGetValue(key, out float d0) && Time.time - d0 < 0.2f) return true;
        _curseActAt[key] = Time.time;
        // The first payload float is the damage amount, or 0 when the payload is empty.
        float dmg = a.Length > 0 ? a[0] : 0f;
        switch (act)
        {
            case Act.CurseThorns:
                // For Thorns, viewId is a PhotonView id. EnemyHealth is looked for on that object
                // first, then its children, then its parents.
                PhotonView pv = viewId != 0 ? PhotonView.Find(viewId) : null;
                EnemyHealth ce = pv != null ? pv.GetComponent<EnemyHealth>() ?? pv.GetComponentInChildren<EnemyHealth>() ?? pv.GetComponentInParent<EnemyHealth>() : null;
                if (ce != null) HostThorns(from, ce, Mathf.Clamp(dmg, 0f, 200f));
                break;
            case Act.CurseMartyr:
                PlayerAvatar victim = null;
                // For Martyr, viewId carries an actor number rather than a view id. If several
                // players match, the last one found wins.
                foreach (PlayerAvatar p in Game.Players()) if (p != null && Game.ActorNumber(p) == viewId) victim = p;
                float m = CurseOf(victim, "martyr");
                if (victim == null || victim == from || m <= 0f || !Game.IsAlive(victim)) break;
                // The victim must be within 9 m of the sender.
                if ((victim.transform.position - from.transform.position).sqrMagnitude > 9f * 9f) break;
                // Damage is clamped to 0..100 and then scaled by the victim's curse strength, so
                // 40 damage at strength 0.5 sends 20.
                Net.SendNotice(victim, Notice.CurseHurt, Mathf.Clamp(dmg, 0f, 100f) * m, "0|Martyr's Mail");
                break;
            case Act.CurseNoise:
                float n = CurseOf(from, "echo");
                // Radius is 14 times the echo strength, clamped to 4..16 m. Strength 0.5 gives 7
                // m, strength 2 gives 28 and is capped at 16, strength 0.2 gives 2.8 and is raised
                // to 4.
                if (n > 0f) Investigate(from.transform.position, Mathf.Clamp(14f * n, 4f, 16f));
                break;
        }
        return true;
    }

    /// <summary>
    /// Lazily loads the brawl data on first use and caches it in _brawl. The never-attack and
    /// never-target type lists are filled during that same first load.
    /// </summary>
    private static BrawlFile Brawl
    {
        get
        {
            // Resolves each configured type name through Harmony's AccessTools.TypeByName. Names
            // that don't resolve are logged and skipped, so a bad entry never stops the load.
            void Types(string[] names, List<Type> into)
            {
                foreach (string name in names)
                {
                    Type t = AccessTools.TypeByName(name);
                    if (t != null) into.Add(t);
                    else Plugin.Log.LogInfo("[fights] brawl.json: no monster type '" + name + "' in this game version (ignored).");
                }
            }

            if (_brawl != null) return _brawl;
            BrawlFile b;
            try
            {
                // A null deserialize result is replaced by a default BrawlFile.
                b = Json.Deserialize<BrawlFile>(ClassDatabase.ReadWithOverride("brawl",
                        ClassDatabase.ReadEmbedded("brawl"))) ?? new BrawlFile();
            }
            catch (Exception e)
            {
                // Any exception while reading or parsing falls back to defaults, so the property
                // still returns data.
                Plugin.Log.LogError("brawl data parse error: " + e.Message);
                b = new BrawlFile();
            }
            // Null lists are replaced with empty arrays so the Types loops below don't fail. An
            // empty hitDamage table gets the defaults 10/18/28 for tiers 1..3, which TickFights
            // indexes by tier.
            b.neverAttack ??= Array.Empty<string>();
            b.neverTarget ??= Array.Empty<string>();
            if (b.hitDamage == null || b.hitDamage.Length == 0) b.hitDamage = new[] { 10, 18, 28 };
            Types(b.neverAttack, NeverAttackTypes);
            Types(b.neverTarget, NeverTargetTypes);
            Plugin.Log.LogInfo($"[fights] {NeverAttackTypes.Count} monster types never attack, {NeverTargetTypes.Count} are never attacked.");
            // The cache is set only after both type lists are filled.
            _brawl = b;
            return b;
        }
    }

    /// <summary>
    /// Searches the enemy's whole root hierarchy, inactive children included, for any never-attack
    /// type. Unlike Listed, the answer is not cached. type holds the name of the first match, or
    /// stays empty.
    /// </summary>
    public static bool NeverAttacks(EnemyHealth eh, out string type)
    {
        type = "";
        if (eh == null) return false;
        // Reading the property forces the lazy load so NeverAttackTypes is filled before the loop.
        _ = Brawl;
        Transform r = eh.transform.root;
        foreach (Type t in NeverAttackTypes)
            if (r.GetComponentInChildren(t, true) != null) { type = t.Name; return true; }
        return false;
    }

    /// The game names an enemy's SCRIPT (EnemyUnknown, EnemyBeamer, EnemyHunter...), so the plugin speaks the game's names too.
    private static string TypeName(EnemyHealth eh)
    {
        // Returns "?" when no Enemy is found. Otherwise it returns the first component from the
        // game's own assembly whose type name starts with "Enemy" and is longer than those five
        // letters, skipping the generic enemy parts (Enemy, EnemyHealth, EnemyParent, EnemyState*,
        // EnemyNav*, EnemyVision, EnemyRigidbody).
        Enemy en = EnemyOf(eh);
        if (en == null) return "?";
        foreach (MonoBehaviour c in eh.transform.root.GetComponentsInChildren<MonoBehaviour>(true))
            if (c != null && c.GetType().Name.StartsWith("Enemy", StringComparison.Ordinal) && c.GetType().Name.Length > 5
                && c.GetType().Assembly == typeof(Enemy).Assembly && c is not Enemy && c is not EnemyHealth
                && c.GetType().Name != "EnemyParent" && !c.GetType().Name.StartsWith("EnemyState", StringComparison.Ordinal)
                && !c.GetType().Name.StartsWith("EnemyNav", StringComparison.Ordinal) && c.GetType().Name != "EnemyVision"
                && c.GetType().Name != "EnemyRigidbody")
                return c.GetType().Name;
        return "?";
    }

    /// What's within reach of a refused target, and why each one can't fight.
    private string SearchReport(EnemyHealth target, float range, bool feud)
    {
        // Lists at most six nearby living monsters with the first reason that applies to each, for
        // the refusal log.
        List<string> rows = new();
        foreach (EnemyHealth crit in Game.LivingEnemies())
        {
            if (crit == target) continue;
            float d = Vector3.Distance(crit.transform.position, target.transform.position);
            if (d > range) continue;
            // Checks run in order and the first match names the row. "?" means none of these
            // reasons matched.
            string why = Attacking(crit) ? "already fighting"
                : NeverAttacks(crit, out string t) ? t + " never attacks"
                : IsBoss(crit) && !feud ? "a boss"
                : !CanAttack(crit, feud) ? "stunned or not spawned" : "?";
            rows.Add($"{EnemyName(crit)} {d:0} m: {why}");
            if (rows.Count >= 6) break;
        }
        return rows.Count > 0 ? string.Join("; ", rows) : "no other monster in range";
    }

    /// Where the monster's body is, not where its feet are.
    private static Vector3 BodyPos(EnemyHealth eh)
    {
        Enemy en = EnemyOf(eh);
        // Uses the Enemy's CenterTransform field when present, otherwise the EnemyHealth position.
        Transform t = en != null ? Game.Get<Transform>(en, "CenterTransform") : null;
        return t != null ? t.position : eh.transform.position;
    }

    private static void FightLog(string msg) { Plugin.Log.LogInfo("[provoke] " + msg); }

    private static Enemy EnemyOf(EnemyHealth eh)
    {
        if (eh == null) return null;
        // Prefers the enemy field stored on EnemyHealth and otherwise searches parent objects.
        return Game.Get<Enemy>(eh, "enemy") ?? eh.GetComponentInParent<Enemy>();
    }

    /// <summary>
    /// Memoises, per EnemyHealth instance id, whether its root hierarchy contains any of the given
    /// types. Callers pair _neverAttack with NeverAttackTypes and _neverTarget with
    /// NeverTargetTypes. Once an id is cached, its answer is reused for later calls.
    /// </summary>
    private static bool Listed(EnemyHealth eh, Dictionary<int, bool> cache, List<Type> types)
    {
        int id = eh.GetInstanceID();
        if (cache.TryGetValue(id, out bool hit)) return hit;
        hit = false;
        Transform r = eh.transform.root;
        foreach (Type t in types)
            if (r.GetComponentInChildren(t, true) != null) { hit = true; break; }
        cache[id] = hit;
        return hit;
    }

    /// Tier 3 and above counts as a boss.
    private static bool IsBoss(EnemyHealth eh) { return Elites.TryGet(eh, out Elites.Info e) && e.Tier >= 3; }

    /// <summary>
    /// NotNullWhen(true) lets callers use eh without null checks after a true result. Alive
    /// requires an active object and the private dead flag unset.
    /// </summary>
    private static bool Alive([NotNullWhen(true)] EnemyHealth eh)
    {
        return eh != null && eh.gameObject.activeInHierarchy && !Game.Get<bool>(eh, "dead");
    }

    /// <summary>
    /// True when the monster is on either side of any fight.
    /// </summary>
    private bool InFight(EnemyHealth eh)
    {
        foreach (Fight f in _fights) if (f.Attacker == eh || f.Target == eh) return true;
        return false;
    }

    /// <summary>
    /// Only the attacker role counts, so a monster that is currently a target can still be picked
    /// as an attacker.
    /// </summary>
    private bool Attacking(EnemyHealth eh)
    {
        foreach (Fight f in _fights) if (f.Attacker == eh) return true;
        return false;
    }

    private bool CanAttack(EnemyHealth eh, bool feud)
    {
        // A monster can attack only one target at a time. Never-attack types are rejected through
        // the cached lookup.
        if (!Alive(eh) || Attacking(eh) || Listed(eh, _neverAttack, NeverAttackTypes)) return false;
        if (IsBoss(eh) && !feud) return false;   // only the Feud tempts a boss: the point is what a boss can do when it's mad
        Enemy e = EnemyOf(eh);
        if (e == null) return false;
        // If IsStunned throws, the monster is treated as not stunned.
        try { if (e.IsStunned()) return false; }
        catch { }
        Component ep = Game.Get<Component>(e, "EnemyParent");
        // With no EnemyParent the monster counts as spawned. Otherwise its Spawned flag is read,
        // defaulting to true.
        return ep == null || Game.Get<bool>(ep, "Spawned", true);
    }

    /// <summary>
    /// bd starts at range squared, so only candidates strictly closer than range qualify, and each
    /// closer hit tightens the bound. With range 10 the bound is 100; a monster at 6 m (36) is
    /// taken and a later one at 8 m (64) is rejected. skip excludes the first attacker when a
    /// second is picked.
    /// </summary>
    private EnemyHealth NearestAttacker(EnemyHealth target, float range, bool feud, EnemyHealth skip)
    {
        EnemyHealth best = null;
        float bd = range * range;
        Vector3 p = target.transform.position;
        foreach (EnemyHealth eh in Game.LivingEnemies())
        {
            if (eh == target || eh == skip || !CanAttack(eh, feud)) continue;
            float d = (eh.transform.position - p).sqrMagnitude;
            if (d >= bd) continue;
            bd = d;
            best = eh;
        }
        return best;
    }

    /// <summary>
    /// True when any instigator has a positive Feud stat.
    /// </summary>
    private static bool AnyFeud()
    {
        foreach (PlayerAvatar p in Game.Players())
            if (p != null && ClassStats.ClassOf(p) == "instigator" && ClassStats.Get(p, "instigator.feud") > 0f) return true;
        return false;
    }

    /// Pit two monsters against each other. FULLY host-side: every client's enemies are transform-synced from
    /// the host's, so steering the agents here steers them for everyone.
    private void Provoke(PlayerAvatar from, int enemyView, float range, float seconds, float power, bool copied)
    {
        EnemyHealth target = null;
        // Resolves the view id the client sent into a component on the host.
        Component hit = Target(from, enemyView);
        string who = Game.Get<string>(from, "playerName", "?") + (copied ? " (Mimic copy)" : "");
        FightLog($"host: request from {who}: view {enemyView}, range {range:0.#} m, {seconds:0.#} s, power x{power:0.##}; found {(hit ? hit.name : "nothing")}.");
        // Looks for EnemyHealth below the hit object, then above it, then anywhere under its root.
        if (hit != null) target = hit.GetComponentInChildren<EnemyHealth>() ?? hit.GetComponentInParent<EnemyHealth>()
            ?? hit.transform.root.GetComponentInChildren<EnemyHealth>();
        if (target == null || !Alive(target))
        {
            FightLog("host: refused - no living monster for that view.");
            Refuse(from, "Look at a monster to provoke it");
            return;
        }
        float d0 = Vector3.Distance(target.transform.position, from.transform.position);
        // Allows 2 m of slack, so with an 8 m range a monster up to 10 m away is accepted.
        if (d0 > range + 2f)
        {
            FightLog($"host: refused - {EnemyName(target)} is {d0:0.#} m away (range {range:0.#}).");
            Refuse(from, "Look at a monster to provoke it");
            return;
        }
        Vector3 eye = from.transform.position + Vector3.up * 1.5f;
        // Sight runs from 1.5 m above the player's feet to the monster's body, with a second try
        // at 1 m above its feet. The request is refused only when both lines are blocked.
        if (!LineClear(eye, BodyPos(target)) && !LineClear(eye, target.transform.position + Vector3.up))
        {
            FightLog($"host: refused - a wall between {who} and {EnemyName(target)}.");
            Refuse(from, "Look at a monster to provoke it");
            return;
        }
        BrawlFile B = Brawl;
        if (Listed(target, _neverTarget, NeverTargetTypes))
        {
            FightLog($"host: refused - {EnemyName(target)} is on brawl.json's neverTarget list.");
            Refuse(from, "That monster can't be provoked");
            return;
        }
        // Mimic copies get no Feud and no Wide Net bonus, and below they also get no second
        // attacker.
        bool feud = !copied && ClassStats.Get(from, "instigator.feud") > 0f;
        // Wide Net adds 0..15 m to the base search, so a base of 10 with a stat of 20 searches 25
        // m.
        float search = B.search + (copied ? 0f : Mathf.Clamp(ClassStats.Get(from, "instigator.wide_net"), 0f, 15f));
        EnemyHealth att = NearestAttacker(target, search, feud, null);
        if (att == null)
        {
            FightLog($"host: refused - no monster that can fight within {search:0} m of {EnemyName(target)} ({SearchReport(target, search, feud)}).");
            Refuse(from, "No monster nearby to provoke");
            return;
        }
        int owner = Game.ActorNumber(from);
        FightLog($"host: {EnemyName(att)} ({TypeName(att)}, {Vector3.Distance(att.transform.position, target.transform.position):0.#} m away) goes after {EnemyName(target)} ({TypeName(target)}).");
        // Only this first fight passes refundable as true. The second fight started below uses the
        // default false.
        StartFight(att, target, owner, seconds, power, false, copied, true);
        int count = 1;
        if (!copied && ClassStats.Get(from, "instigator.two") > 0f)
        {
            EnemyHealth second = NearestAttacker(target, search, feud, att);
            if (second != null) { StartFight(second, target, owner, seconds, power, false, false); count++; }
        }
        // The success text travels as a Refund notice with an amount of 0.
        Net.SendNotice(from, Notice.Refund, 0f, count == 1
            ? $"Provoked: {EnemyName(att)} vs {EnemyName(target)} ({seconds:0}s)"
            : $"Provoked: two monsters vs {EnemyName(target)} ({seconds:0}s)");
    }

    private void StartFight(EnemyHealth attacker, EnemyHealth target, int owner, float seconds, float power, bool badBlood, bool copied, bool refundable = false)
    {
        float now = Time.time;
        // Evicts the oldest fights from the front of the list until there is room under maxFights,
        // which is treated as at least 1. Evicted fights end with the flag true.
        while (_fights.Count >= Mathf.Max(1, Brawl.maxFights))
        {
            EndFight(_fights[0], true);
            _fights.RemoveAt(0);
        }
        // HardEnd trails End by 3 s. Power is clamped to 0.2..3, and the first hit can land no
        // sooner than 0.6 s after the fight starts.
        Fight f = new()
        {
            Attacker = attacker,
            Target = target,
            Owner = owner,
            End = now + seconds,
            HardEnd = now + seconds + 3f,
            Power = Mathf.Clamp(power, 0.2f, 3f),
            BadBlood = badBlood,
            Copied = copied,
            NextHit = now + 0.6f,
            Refundable = refundable,
            ProgressAt = now,
            NextLog = now + 2f
        };
        Enemy en = EnemyOf(attacker);
        // Without an agent, TickFights never steers the attacker, so it only hits targets already
        // within reach.
        f.Agent = en != null ? Game.Get<EnemyNavMeshAgent>(en, "NavMeshAgent") : null;
        if (f.Agent == null) FightLog($"host: {EnemyName(attacker)} has no navigation agent - it fights where it stands.");
        _fights.Add(f);
        Net.SendFx(Fx.Fight, target.transform.position, 1.6f, seconds);
        Net.SendFx(Fx.FightLink, attacker.transform.position, 0f, seconds);
        // Bad Blood fights pass the strongest instigator as owner, so they count here too.
        if (owner > 0) ContractHost.NoteClassEvent(owner, "instigator", 1f);
        DiagLog($"host: fight {(badBlood ? "(Bad Blood) " : "")}{EnemyName(attacker)} -> {EnemyName(target)} for {seconds:0.#}s");
    }

    /// Bad Blood: a monster hit by another may turn on its attacker, for the instigator with the strongest grudge.
    public void OnMonsterHitMonster(Component hitterPart, EnemyHealth victim)
    {
        if (!Host || victim == null || !Game.InLevel()) return;
        // Finds the EnemyHealth of the monster that owns the hitting part.
        EnemyHealth attacker = hitterPart.GetComponentInChildren<EnemyHealth>() ?? hitterPart.GetComponentInParent<EnemyHealth>()
            ?? hitterPart.transform.root.GetComponentInChildren<EnemyHealth>();
        if (attacker == null || attacker == victim || !Alive(attacker)) return;
        PlayerAvatar best = null;
        float hp = 0f, capMax = 0f;
        bool feud = false;
        // The instigator with the highest Bad Blood stat owns the fight and sets its length. The
        // cap comes from the highest bad_blood_max of any living instigator, and Feud applies if
        // any of them has it.
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "instigator") continue;
            float v = ClassStats.Get(p, "instigator.bad_blood");
            if (v > hp) { hp = v; best = p; }
            capMax = Mathf.Max(capMax, ClassStats.Get(p, "instigator.bad_blood_max"));
            feud |= ClassStats.Get(p, "instigator.feud") > 0f;
        }
        if (best == null || hp <= 0f) return;
        // The key does not depend on order: the smaller id is shifted left 32 bits and XORed with
        // the larger, so A hitting B and B hitting A share one cooldown. Ids 5 and 9 give
        // (5<<32)^9.
        long pair = ((long)Mathf.Min(attacker.GetInstanceID(), victim.GetInstanceID()) << 32) ^ (uint)Mathf.Max(attacker.GetInstanceID(), victim.GetInstanceID());
        if (_badBloodAt.TryGetValue(pair, out float at) && Time.time - at < 6f) return;
        int active = 0;
        foreach (Fight f in _fights) if (f.BadBlood) active++;
        // Allows 2 + floor(capMax) concurrent Bad Blood fights, with capMax clamped to 0..4; 1.5
        // allows 3. The 0.001 keeps values like 0.9999 from flooring one short.
        if (active >= 2 + Mathf.FloorToInt(Mathf.Clamp(capMax, 0f, 4f) + 0.001f)) return;
        // The victim becomes the attacker, so it must be able to attack, and the original hitter
        // must be a valid target.
        if (!CanAttack(victim, feud) || Listed(attacker, _neverTarget, NeverTargetTypes)) return;
        _badBloodAt[pair] = Time.time;
        // Clearing the whole map keeps its size bounded but also resets every pair's cooldown.
        if (_badBloodAt.Count > 256) _badBloodAt.Clear();
        // The fight lasts as many seconds as the Bad Blood stat, clamped to 1..20, at power 1.
        StartFight(victim, attacker, Game.ActorNumber(best), Mathf.Clamp(hp, 1f, 20f), 1f, true, false);
    }

    /// <summary>
    /// Takes the largest Ringside bonus (0..80 %) among living instigators whose ring radius (0..30
    /// m) covers pos. A bonus of 25 returns 1.25, and no qualifying instigator returns 1.
    /// </summary>
    private static float RingsideMult(Vector3 pos)
    {
        float bonus = 0f;
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || !Game.IsAlive(p) || ClassStats.ClassOf(p) != "instigator") continue;
            float radius = Mathf.Clamp(ClassStats.Get(p, "instigator.ring_radius"), 0f, 30f);
            if ((p.transform.position - pos).sqrMagnitude <= radius * radius)
                bonus = Mathf.Max(bonus, Mathf.Clamp(ClassStats.Get(p, "instigator.ringside"), 0f, 80f));
        }
        return 1f + bonus / 100f;
    }

    /// <summary>
    /// Monster-on-monster hits get the Ringside factor. Other hits count only when they are
    /// explosions, Collateral Damage is active and at least one fight exists.
    /// </summary>
    public float FightHitMult(HurtCollider col, EnemyHealth target, bool monsterHit)
    {
        if (!Host || target == null) return 1f;
        if (monsterHit) return RingsideMult(target.transform.position);
        if (_fights.Count == 0 || !Synergies.AnyActive("collateral_damage") || !IsExplosion(col)) return 1f;
        bool fighting = false;
        foreach (Fight f in _fights)
        {
            if (f.Attacker != target && f.Target != target) continue;
            fighting = true;
            // Each fight is extended once by V2 seconds (0..5), and HardEnd moves with it.
            if (f.Extended) continue;
            f.Extended = true;
            f.End += Mathf.Clamp(Synergies.V2("collateral_damage"), 0f, 5f);
            f.HardEnd = f.End + 3f;
        }
        return fighting ? 1f + Mathf.Clamp(Synergies.V("collateral_damage"), 0f, 100f) / 100f : 1f;
    }

    /// <summary>
    /// Pile On requires a brute with the synergy within 2.5 m of the blow's origin.
    /// </summary>
    public void OnAreaHit(Vector3 origin, float radius, int damage, float stun)
    {
        if (!Host || _fights.Count == 0 || !Synergies.AnyActive("pile_on")) return;
        bool near = false;
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p != null && ClassStats.ClassOf(p) == "brute" && Synergies.Has(p, "pile_on")
                && (p.transform.position - origin).sqrMagnitude < 2.5f * 2.5f)
            {
                near = true;
                break;
            }
        }
        if (!near) return;
        float r2 = radius * radius;
        foreach (Fight f in _fights)
        {
            bool hitAttacker = Alive(f.Attacker) && (f.Attacker.transform.position - origin).sqrMagnitude <= r2;
            bool hitTarget = Alive(f.Target) && (f.Target.transform.position - origin).sqrMagnitude <= r2;
            if (!hitAttacker && !hitTarget) continue;
            // The first stunning area hit on a fight extends it by the stun time. Later area hits
            // add damage only.
            if (!f.Piled && stun > 0f)
            {
                f.Piled = true;
                f.End += stun;
                f.HardEnd = f.End + 3f;
            }
            // Extra damage is the Pile On percentage of the blow, so 40 damage at 25 % adds 10 to
            // each fighter inside the radius.
            int extra = Mathf.RoundToInt(damage * Mathf.Clamp(Synergies.V("pile_on"), 0f, 100f) / 100f);
            if (extra > 0 && hitAttacker) Game.HurtEnemy(f.Attacker, extra, Vector3.up);
            if (extra > 0 && hitTarget) Game.HurtEnemy(f.Target, extra, Vector3.up);
        }
    }

    /// <summary>
    /// Returns true only for a crouching phantom with Not My Fight when the enemy's root matches
    /// the root of either side of some fight.
    /// </summary>
    private bool FightIgnores(Component enemy, PlayerAvatar player)
    {
        if (enemy == null || _fights.Count == 0 || ClassStats.ClassOf(player) != "phantom" || !Synergies.Has(player, "not_my_fight")) return false;
        if (!Game.Get<bool>(player, "isCrouching")) return false;
        Transform root = enemy.transform.root;
        foreach (Fight f in _fights)
            if ((f.Attacker != null && f.Attacker.transform.root == root) || (f.Target != null && f.Target.transform.root == root)) return true;
        return false;
    }

    private void TickFights(List<PlayerAvatar> players, float now)
    {
        // Runs at most every 0.1 s. The loop walks backward so RemoveAt(i) never skips a fight.
        if (_fights.Count == 0 || now < _nextFightTick) return;
        _nextFightTick = now + 0.1f;
        BrawlFile B = Brawl;
        for (int i = _fights.Count - 1; i >= 0; i--)
        {
            Fight f = _fights[i];
            try
            {
                // This is the normal end: either side died or time ran out.
                if (!Alive(f.Attacker) || !Alive(f.Target) || now >= f.End || now >= f.HardEnd)
                {
                    EndFight(f, false);
                    _fights.RemoveAt(i);
                    continue;
                }
                Enemy en = EnemyOf(f.Attacker);
                if (en == null)
                {
                    // A missing Enemy ends the fight with the flag true.
                    EndFight(f, true);
                    _fights.RemoveAt(i);
                    continue;
                }
                bool stunned = false;
                try { stunned = en.IsStunned(); }
                catch { }
                // A stunned attacker gives up navigation control and is neither steered nor
                // allowed to hit this tick.
                if (stunned) FightNav.Release(f.Agent);
                Vector3 tp = f.Target.transform.position;
                Vector3 ap = f.Attacker.transform.position;
                Vector3 tb = BodyPos(f.Target);
                Vector3 ab = BodyPos(f.Attacker);
                // Steering repeats every 0.25 s. Vision and chase are disabled for 0.5 s, longer
                // than that interval, so they stay off between refreshes.
                if (now >= f.NextMove && !stunned)
                {
                    f.NextMove = now + 0.25f;
                    try
                    {
                        Game.Get<EnemyVision>(en, "Vision")?.DisableVision(0.5f);
                        en.DisableChase(0.5f);
                        if (f.Agent != null)
                        {
                            // Fight speed is 1.6 times DefaultSpeed, read with a default of 3, so
                            // 3 becomes 4.8.
                            float speed = Game.Get<float>(f.Agent, "DefaultSpeed", 3f) * 1.6f;
                            FightNav.Set(f.Agent, tp, speed);
                            // Ours is true only while our own override and destination calls run,
                            // and the finally resets it even if they throw.
                            FightNav.Ours = true;
                            try
                            {
                                f.Agent.OverrideAgent(speed, 12f, 0.5f);
                                f.Agent.SetDestination(tp);
                            }
                            finally { FightNav.Ours = false; }
                        }
                        // The investigate state is pointed at the target at most every 1.5 s, and
                        // only for monsters that have one.
                        if (now >= f.NextInvestigate && Game.Get<bool>(en, "HasStateInvestigate"))
                        {
                            f.NextInvestigate = now + 1.5f;
                            Game.Get<EnemyStateInvestigate>(en, "StateInvestigate")?.Set(tp, false);
                        }
                    }
                    catch (Exception e)
                    {
                        FailFight(f, "couldn't steer " + EnemyName(f.Attacker) + " (" + e.GetBaseException().Message + ")");
                    }
                }
                // A steering failure recorded above ends the fight on this same tick.
                if (f.Failed != "")
                {
                    EndFight(f, false);
                    _fights.RemoveAt(i);
                    continue;
                }
                // Every 2 s the fight makes noise at the midpoint between the two fighters.
                if (now >= f.NextNoise)
                {
                    f.NextNoise = now + 2f;
                    Investigate((ap + tp) * 0.5f, FightNoise(f));
                }
                Vector3 flat = tp - ap;
                flat.y = 0f;
                Vector3 bodyFlat = tb - ab;
                bodyFlat.y = 0f;
                // Uses horizontal distance only, taking the smaller of the feet-to-feet and
                // body-to-body gaps.
                float dist = Mathf.Min(flat.magnitude, bodyFlat.magnitude);
                // Counts as progress only when the attacker gets more than 0.5 m closer than its
                // best so far.
                if (dist < f.Best - 0.5f)
                {
                    f.Best = dist;
                    f.ProgressAt = now;
                }
                if (now >= f.NextLog)
                {
                    f.NextLog = now + 2f;
                    DiagLog($"[provoke] {EnemyName(f.Attacker)} -> {EnemyName(f.Target)}: {dist:0.#} m, {f.Hits} hits, {f.Damage:0} damage, {f.End - now:0.#} s left{(stunned ? " (stunned)" : "")}");
                }
                // An attacker that has not landed a hit and has not made progress for 4 s while
                // out of reach fails the fight.
                if (f.Hits == 0 && !stunned && dist > B.reach && now - f.ProgressAt > 4f)
                {
                    FailFight(f, $"{EnemyName(f.Attacker)} couldn't reach {EnemyName(f.Target)} ({dist:0.#} m left)");
                    EndFight(f, false);
                    _fights.RemoveAt(i);
                    continue;
                }
                if (stunned || now < f.NextHit || dist > B.reach) continue;
                // Hits are spaced by hitEvery, but never less than 0.4 s apart.
                f.NextHit = now + Mathf.Max(0.4f, B.hitEvery);
                // Tier picks the damage row, clamped to the table. For tier 2 with the defaults:
                // 18 × power 1.5 × Ringside 1.25 = 33.75, then × 1.2 for escalate 10 after 2 hits
                // = 40.5, which rounds half-to-even to 40.
                int tier = Mathf.Clamp(Game.EnemyTier(f.Attacker), 1, B.hitDamage.Length);
                float dmg = B.hitDamage[tier - 1] * f.Power * RingsideMult(tp);
                float escalate = f.Copied ? 0f : Mathf.Clamp(ClassStats.Get(PlayerOf(f.Owner), "instigator.escalate"), 0f, 20f);
                // Escalate counts at most three earlier hits.
                dmg *= 1f + escalate * Mathf.Min(f.Hits, 3) / 100f;
                int damage = Mathf.Max(1, Mathf.RoundToInt(dmg));
                // Falls back from the feet direction to the body direction, then to world forward,
                // when the gap is almost zero.
                Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : bodyFlat.sqrMagnitude > 0.01f ? bodyFlat.normalized : Vector3.forward;
                Game.HurtEnemy(f.Target, damage, dir);
                Shove(f.Target, dir);
                f.Hits++;
                f.Damage += damage;
                Net.SendFx(Fx.FightHit, tb, 0.8f, 0.5f);
                if (f.Hits == 1) FightLog($"host: first hit - {EnemyName(f.Attacker)} hits {EnemyName(f.Target)} for {damage}.");
            }
            catch (Exception e)
            {
                // Any error fails and ends the fight. If EndFight throws as well, the agent is
                // still released. The removal checks the index first so it doesn't drop the wrong
                // fight.
                FailFight(f, "error (" + e.GetBaseException().Message + ")");
                try { EndFight(f, false); }
                catch { FightNav.Release(f.Agent); }
                if (i < _fights.Count && _fights[i] == f) _fights.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Fills into with the path corners of every fight agent that has a path. The list stays empty
    /// on non-hosts, and a fight that throws is skipped.
    /// </summary>
    public void FightPaths(List<Vector3[]> into)
    {
        into.Clear();
        if (!Host) return;
        foreach (Fight f in _fights)
        {
            try
            {
                NavMeshAgent agent = f.Agent != null ? Game.Get<NavMeshAgent>(f.Agent, "Agent") : null;
                if (agent != null && agent.hasPath) into.Add(agent.path.corners);
            }
            catch { }
        }
    }

    /// <summary>
    /// An empty Failed string means the fight hasn't failed. Only the first reason is kept and
    /// logged.
    /// </summary>
    private void FailFight(Fight f, string why)
    {
        if (f.Failed != "") return;
        f.Failed = why;
        Plugin.Log.LogWarning("[provoke] host: fight ended early - " + why + ".");
    }

    /// <summary>
    /// Uses the owner's noise stat clamped to 0..25, or 12 when there is no owner or the stat is
    /// zero. Muffle then cuts it by 0..70 %, with a floor of 4: noise 20 with muffle 50 gives 10,
    /// and 12 with 70 gives 3.6, raised to 4.
    /// </summary>
    private float FightNoise(Fight f)
    {
        PlayerAvatar owner = PlayerOf(f.Owner);
        float noise = owner != null ? Mathf.Clamp(ClassStats.Get(owner, "instigator.noise"), 0f, 25f) : 12f;
        if (noise <= 0f) noise = 12f;
        if (owner != null) noise *= 1f - Mathf.Clamp(ClassStats.Get(owner, "instigator.muffle"), 0f, 70f) / 100f;
        return Mathf.Max(4f, noise);
    }
}
