using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

/// <summary>
/// Scales the dungeon for the size of the current lobby: bigger lobbies get more and tougher
/// monsters, more loot, a bigger haul goal and a higher elite chance.
/// Decided once per level on the host - so everything agrees - and broadcast.
/// </summary>
internal static class PlayerScaling
{
    // Weights at 100% strength: monster amount / monster HP / monster damage /
    // valuables / haul goal / elite chance.
    public const float WMonsters = 1.0f;
    public const float WHealth = 0.5f;
    public const float WDamage = 0.3f;
    public const float WValuables = 1.2f;
    public const float WHaul = 1.0f;
    public const float WElites = 0.5f;

    private static ModConfig C => Plugin.Cfg;

    public struct Values
    {
        public int Players;
        public float Monsters;  // count multiplier
        public float Health;    // monster HP multiplier
        public float Damage;    // monster damage multiplier
        public float Valuables; // multiplier on valuables (and the room's total budget)
        public float Haul;      // multiplier on the haul goal
        public float Elites;    // multiplier on the elite monster odds
        public float Economy;   // scrap multiplier for lobbies above 4
        public float Threat;    // RunThreat rating this level (0 off) - for the banner/log only
        public bool BossExtra;  // one more random modifier on bosses (>=12 players)

        public static Values One(int n) => new Values
        {
            Players = n, Monsters = 1f, Health = 1f, Damage = 1f,
            Valuables = 1f, Haul = 1f, Elites = 1f, Economy = 1f
        };

        // whether nothing at all is off (so the log/banner can skip the neutral case)
        public bool Neutral =>
            Mathf.Abs(Monsters - 1f) < 0.005f && Mathf.Abs(Health - 1f) < 0.005f &&
            Mathf.Abs(Damage - 1f) < 0.005f && Mathf.Abs(Valuables - 1f) < 0.005f &&
            Mathf.Abs(Haul - 1f) < 0.005f && Mathf.Abs(Elites - 1f) < 0.005f &&
            Mathf.Abs(Economy - 1f) < 0.005f && !BossExtra;
    }

    private static string _mutatorNote = "";  // announce "mutator active -> scaling left out" once per level (host)
    private static Values _current = Values.One(1);
    private static int _levelKey = int.MinValue;
    private static bool _haveFromHost;
    private static MethodInfo? _pick; // EnemyDirector.PickEnemies(level), resolved lazily

    public static bool ValuablesHooked;

    /// <summary>Scaling for an N-player lobby.</summary>
    public static Values For(int players)
    {
        Values v = ForScaled(players);

        // "Base amounts & strength" multipliers, applied on top of the scaling
        v.Monsters = Mathf.Clamp(v.Monsters * BasePct(C.MonsterCount.Value), 0.25f, 4f);
        v.Health = Mathf.Clamp(v.Health * BasePct(C.MonsterHealth.Value), 0.25f, 4f);
        v.Damage = Mathf.Clamp(v.Damage * BasePct(C.MonsterDamage.Value), 0.25f, 4f);

        // Ascension modifiers
        v.Damage = Mathf.Clamp(v.Damage * Ascension.MonsterDamage, 0.25f, 4f);
        v.Health = Mathf.Clamp(v.Health * Ascension.MonsterHealth, 0.25f, 4f);
        v.Haul = Mathf.Clamp(v.Haul * Ascension.HaulMult, 0.25f, 4f);

        // heat: more monsters
        v.Monsters = Mathf.Clamp(v.Monsters * Heat.Monsters, 0.25f, 4f);

        // chosen run depth
        if (RunDepth.HasMods)
        {
            v.Monsters = Mathf.Clamp(v.Monsters * RunDepth.Monsters, 0.25f, 4f);
            v.Valuables = Mathf.Clamp(v.Valuables * RunDepth.Valuables, 0.25f, 4f);
            v.Haul = Mathf.Clamp(v.Haul * RunDepth.Haul, 0.25f, 4f);
        }

        return v;
    }

    private static float BasePct(float pct) => Mathf.Clamp(pct, 25f, 300f) / 100f;

    /// <summary>The player-count danger + the rolled threat. Values are clamped 0.25-4 at the point they're applied.</summary>
    private static Values ForScaled(int players)
    {
        Values v = ForPlayers(players);
        // With an active mutator the threat rating is left out; in SkipDanger mode the
        // player-count danger too.
        MutatorMode mode = C.WithMutators.Value;
        string mutator = mode == MutatorMode.Ignore ? "" : Compat.ActiveMutator();
        if (mutator != "")
        {
            if (mode == MutatorMode.SkipDanger)
            {
                v.Monsters = v.Health = v.Damage = v.Elites = 1f;    // count, monster HP, monster damage, elite chance: neutral
                v.BossExtra = false;
            }
            string key = $"{RunInfo.LevelIndex}:{mutator}";   // announce once per level
            if (key != _mutatorNote)
            {
                _mutatorNote = key;
                Plugin.Log.LogInfo($"[scaling] mutator '{mutator}' this level: RepoRPG's threat"
                    + (mode == MutatorMode.SkipDanger ? " and player-count danger" : "")
                    + " left out (Threat/WithMutators).");
            }
            return v;
        }
        float material = RunThreat.Rating;
        v.Threat = material;
        if (material > 0.001f)
        {
            v.Monsters = Mathf.Clamp(v.Monsters * RunThreat.Monsters(material), 0.25f, 4f);
            v.Health = Mathf.Clamp(v.Health * RunThreat.Health(material), 0.25f, 4f);
            v.Damage = Mathf.Clamp(v.Damage * RunThreat.Damage(material), 0.25f, 4f);
            v.Elites = Mathf.Clamp(v.Elites * RunThreat.Elites(material), 0.25f, 4f);
            // loot raised with the threat, capped at the 4x ceiling
            float gate = Mathf.Max(1f, Mathf.Min(RunThreat.Loot(material),
                Mathf.Min(4f / Mathf.Max(0.01f, v.Valuables), 4f / Mathf.Max(0.01f, v.Haul))));
            v.Valuables *= gate;
            v.Haul *= gate;
        }
        return v;
    }

    private static Values ForPlayers(int players)
    {
        int n = Mathf.Clamp(players, 1, 20);
        Values v = Values.One(n);
        if (!C.ScalingEnabled.Value) return v;
        if (n <= 4 && !C.ScaleSmallLobbies.Value) return v;

        float s = Mathf.Clamp(C.ScalingStrength.Value, 0f, 200f) / 100f;
        // group term: 0 at 4 players, 1.0 at 16; concave (square root) so each further
        // step adds less than the last.
        float t = Mathf.Sqrt(n / 4f) - 1f;
        float M(float w, float pct) =>
            Mathf.Clamp(1f + w * s * Mathf.Clamp(pct, 0f, 200f) / 100f * t, 0.25f, 4f);

        v.Monsters = M(WMonsters, C.ScaleMonsters.Value);
        v.Health = M(WHealth, C.ScaleHealth.Value);
        v.Damage = M(WDamage, C.ScaleDamage.Value);
        v.Valuables = M(WValuables, C.ScaleValuables.Value);
        v.Haul = M(WHaul, C.ScaleHaulGoal.Value);
        v.Elites = M(WElites, C.ScaleElites.Value);

        if (n > 4)
        {
            // more players, more scrap to go around: follows the player count relative to the
            // effective valuables boost. Only for lobbies above 4.
            float baseV = n / 4f / Mathf.Max(0.25f, v.Valuables);
            v.Economy = Mathf.Clamp(1f + (baseV - 1f) * Mathf.Clamp(C.ScaleEconomy.Value, 0f, 200f) / 100f, 0.25f, 6f);
        }

        // one more random modifier on bosses
        v.BossExtra = n >= 12 && s > 0f && C.ScaleElites.Value > 0f;
        return v;
    }

    public static int RoomPlayers()
    {
        try
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                return Mathf.Max(1, PhotonNetwork.CurrentRoom.PlayerCount);
        }
        catch { /* not in a room */ }
        return Mathf.Max(1, Game.Players().Count);
    }

    /// <summary>Values in effect this level (host: decided fresh at each level's start; everyone else: the host's last word).</summary>
    public static Values Current
    {
        get
        {
            // self-heal: the host decides on demand when the level changed
            if (Game.IsMaster()) EnsureHost();
            return _current;
        }
    }

    private static int LevelKey()
    {
        try
        {
            var lvl = LevelGenerator.Instance;
            return lvl != null ? lvl.GetInstanceID() : 0;
        }
        catch { return 0; }
    }

    private static void EnsureHost()
    {
        if (!Game.InLevel()) return;
        int key = LevelKey();
        if (key == 0 || key == _levelKey) return;
        _levelKey = key;
        RunShape.HostRouteDecide();                  // route for the new level, before anything reads per-level rules
        _current = For(RoomPlayers());
        Plugin.Log.LogInfo($"[scaling] level {RunInfo.LevelIndex + 1}: {Describe(_current, true)}");
        Net.SendScaling(_current);
    }

    /// <summary>Re-broadcast the values this level was decided with (for a client that arrived late or missed the first send). Host only, and only once EnsureHost has decided - it never decides anything itself.</summary>
    public static void Resend() { if (Game.IsMaster() && _levelKey != int.MinValue) Net.SendScaling(_current); }

    /// <summary>Apply the host's numbers (clients only).</summary>
    public static void FromHost(Values v)
    {
        if (Game.IsMaster()) return;
        _current = v;
        _haveFromHost = true;
    }

    /// <summary>Back to neutral (level changed to menu/lobby).</summary>
    public static void Reset()
    {
        _current = Values.One(1);
        _levelKey = int.MinValue;
        _haveFromHost = false;
    }

    public static bool Known => Game.IsMaster() ? _levelKey != int.MinValue : _haveFromHost;

    // ---- applied halves ----

    /// <summary>Multiplier on damage a monster deals us.</summary>
    public static float DamageTaken => Game.InLevel() ? Mathf.Clamp(_current.Damage, 0.25f, 4f) : 1f;
    public static float MonsterHealth => Game.InLevel() ? Mathf.Clamp(Current.Health, 0.25f, 4f) : 1f;
    public static float EliteChance => Mathf.Clamp(Current.Elites, 0.25f, 4f);
    public static float Economy => Mathf.Clamp(_current.Economy, 0.25f, 6f);
    public static bool BossExtraModifier => Current.BossExtra;

    /// <summary>After a level's monster picks are chosen: adjust how many enemies spawn at all.
    /// Never below one enemy in total. Host only.</summary>
    public static void AfterEnemyAmounts(object director)
    {
        if (!Game.IsMaster() || director == null || !Game.InLevel()) return;
        float mul = Current.Monsters;
        if (Mathf.Abs(mul - 1f) < 0.01f) return;

        int base0 = Game.Get<int>(director, "amountCurve1Value", 0);
        int base1 = Game.Get<int>(director, "amountCurve2Value", 0);
        int base2 = Game.Get<int>(director, "amountCurve3Value", 0);
        int baseTotal = base0 + base1 + base2;
        if (baseTotal <= 0) return;

        // stochastic rounding so even a light count bump survives on small levels
        float target = baseTotal * mul;
        int total = Mathf.FloorToInt(target);
        if (UnityEngine.Random.value < target - total) total++;
        total = Mathf.Max(1, total);
        if (total == baseTotal) return;

        if (total > baseTotal)
        {
            if (_pick == null)
                _pick = AccessTools.Method(director.GetType(), "PickEnemies");
            if (_pick == null) { Game.WarnOnce("[scaling] EnemyDirector.PickEnemies not found: monster count isn't scaled."); return; }
            object? d1 = Game.Get<object>(director, "enemiesDifficulty1");
            object? d2 = Game.Get<object>(director, "enemiesDifficulty2");
            object? d3 = Game.Get<object>(director, "enemiesDifficulty3");
            int extra = total - baseTotal;
            int added = 0;
            for (int i = 0; i < extra; i++)
            {
                // each added pick follows the level's own difficulty distribution
                float r = UnityEngine.Random.value * baseTotal;
                int tier = r < base2 ? 3 : r < base2 + base1 ? 2 : 1;
                object? diff = tier == 3 ? d3 : tier == 2 ? d2 : d1;
                if (diff == null) continue;
                try { _pick.Invoke(director, [diff]); }
                catch (Exception e) { Game.WarnOnce("[scaling] couldn't add a monster pick: " + e.GetBaseException().Message); break; }
                Game.Set(director, tier == 3 ? "amountCurve3Value" : tier == 2 ? "amountCurve2Value" : "amountCurve1Value",
                    Game.Get<int>(director, tier == 3 ? "amountCurve3Value" : tier == 2 ? "amountCurve2Value" : "amountCurve1Value", 0) + 1);
                added++;
            }
            Game.Set(director, "totalAmount", Game.Get<int>(director, "totalAmount", baseTotal) + added);
            Plugin.Log.LogInfo($"[scaling] monsters {baseTotal} -> {baseTotal + added} (x{mul:0.00}).");
        }
        else
        {
            // shrink: trim the base picks at the tail of the list, tier by tier
            System.Collections.IList? enemyList = Game.Get<System.Collections.IList>(director, "enemyList");
            System.Collections.IList? currentList = Game.Get<System.Collections.IList>(director, "enemyListCurrent");
            if (enemyList == null || enemyList.Count < baseTotal) return;
            int remove = baseTotal - total;
            int removed = 0;
            int offset = enemyList.Count - baseTotal;   // where the base picks start
            int[] tierCount = [base2, base1, base0];
            int[] cut = new int[3];
            for (int i2 = 0; i2 < 3; i2++)
                cut[i2] = Mathf.Min(tierCount[i2], Mathf.RoundToInt(tierCount[i2] * (1f - mul)));
            int want = cut[0] + cut[1] + cut[2];
            // rounding: top up from the last tier, then trim from the first, until the cut matches
            for (int i2 = 2; want < remove && i2 >= 0; i2--) { int a = Mathf.Min(tierCount[i2] - cut[i2], remove - want); cut[i2] += a; want += a; }
            for (int i2 = 0; want > remove && i2 < 3; i2++) { int a = Mathf.Min(cut[i2], want - remove); cut[i2] -= a; want -= a; }
            int[] tierStart = [offset, offset + base2, offset + base2 + base1];
            string[] counterName = ["amountCurve3Value", "amountCurve2Value", "amountCurve1Value"];
            for (int tier = 2; tier >= 0; tier--)   // from the tail backwards: indices of the earlier tiers stay put
            {
                for (int k = 0; k < cut[tier]; k++)
                {
                    int idx = tierStart[tier] + tierCount[tier] - 1 - k;
                    if (idx < offset || idx >= enemyList.Count) break;   // base part of the list exhausted
                    object? victim = enemyList[idx];
                    enemyList.RemoveAt(idx);
                    if (currentList != null) currentList.Remove(victim);
                    removed++;
                }
                Game.Set(director, counterName[tier], Mathf.Max(0, tierCount[tier] - cut[tier]));
            }
            if (removed > 0)
            {
                Game.Set(director, "totalAmount", Mathf.Max(1, Game.Get<int>(director, "totalAmount", baseTotal) - removed));
                Plugin.Log.LogInfo($"[scaling] monsters {baseTotal} -> {baseTotal - removed} (x{mul:0.00}).");
            }
        }
        // the despawn timer scales with the crowd
        float t = Game.Get<float>(director, "despawnedTimeMultiplier", 1f);
        if (t > 0f) Game.Set(director, "despawnedTimeMultiplier", t / Mathf.Sqrt(Mathf.Clamp(mul, 0.25f, 4f)));
    }

    // original value per valuable-director - don't stack on the previous level's number
    private static readonly Dictionary<int, int> BaseTotalAmount = new Dictionary<int, int>();

    /// <summary>Before the valuable groups are spawned: boost the room's total valuables
    /// budget. Host only.</summary>
    public static void BeforeValuables(object director)
    {
        if (!Game.IsMaster() || !Game.InLevel() || !(director is UnityEngine.Object cmp) || cmp == null) return;
        int key = cmp.GetInstanceID();
        if (!BaseTotalAmount.TryGetValue(key, out int baseAmt))
        {
            if (BaseTotalAmount.Count > 16) BaseTotalAmount.Clear();
            baseAmt = Game.Get<int>(director, "totalMaxAmount", 50);
            BaseTotalAmount[key] = baseAmt;
        }
        float mul = Current.Valuables;
        Game.Set(director, "totalMaxAmount", Mathf.Max(1, Mathf.RoundToInt(baseAmt * mul)));
    }

    /// <summary>Scale an int (e.g. valuable value or how many fit in a volume) with the current boost.</summary>
    public static int ValuableInt(int value)
    {
        try
        {
            if (!Game.IsMaster() || !Game.InLevel()) return value;
            float mul = Current.Valuables;
            if (Mathf.Abs(mul - 1f) < 0.01f || value <= 0) return value;
            return Mathf.Max(1, Mathf.RoundToInt(value * mul));
        }
        catch { return value; }
    }

    /// <summary>Multiplier for SemiFunc.RunGetDiveHaul: the bag we get home (more monsters, bigger haul).</summary>
    public static float HaulAdjust
    {
        get
        {
            Values v = Current;
            float haul = RunShape.Has("light_load") ? 0.9f : 1f;
            float playerFactor = ValuablesHooked
                ? v.Haul / Mathf.Max(0.25f, v.Valuables)   // content scale already makes valuables pay more
                : v.Haul;                                  // otherwise the haul goal needs players to match
            return Mathf.Clamp(playerFactor * haul, 0.2f, 5f);
        }
    }

    // ---------------- I/O helpers ----------------

    private static Values _descV;
    private static bool _descHave;

    /// <summary>One-line description for the UI; re-uses the cached string unless the numbers changed.</summary>
    public static string DescribeCurrent()
    {
        Values cur = Current;
        if (!_descHave || !Same(cur, _descV))
        {
            _descV = cur;
            _descS = Describe(cur);
            _descHave = true;
        }
        return _descS;
    }

    private static bool Same(Values a, Values b) =>
        a.Players == b.Players && a.Monsters == b.Monsters && a.Health == b.Health && a.Damage == b.Damage &&
        a.Valuables == b.Valuables && a.Haul == b.Haul && a.Elites == b.Elites && a.Economy == b.Economy &&
        a.BossExtra == b.BossExtra && a.Threat == b.Threat;

    /// <summary>One-line description of a scaling result ("" or "<N> player(s): no scaling" when neutral).</summary>
    public static string Describe(Values v, bool forLog = false)
    {
        var who = $"{v.Players} player{(v.Players == 1 ? "" : "s")}";
        if (v.Neutral) return forLog ? $"{who}: no scaling" : "";
        var parts = new List<string>();
        void P(string name, float x) { if (Mathf.Abs(x - 1f) >= 0.005f) parts.Add($"{name} x{x:0.0#}"); }
        P("Monsters", v.Monsters); P("Health", v.Health); P("Damage", v.Damage);
        P("Valuables", v.Valuables); P("Haul goal", v.Haul); P("Elites", v.Elites); P("Scrap", v.Economy);
        if (v.BossExtra) parts.Add("Bosses +1 modifier");
        return $"{who}: " + string.Join(", ", parts);
    }

    private static string _descS = "";
    private static string _bannerText = "";
    private static float _bannerAt = -1f;

    /// <summary>Banner text: the difficulty story, the lobby size, the threat and the scaling,
    /// up to 0.5 s stale so polling UIs can call it every frame.</summary>
    public static string Banner()
    {
        float now = Time.unscaledTime;
        if (now - _bannerAt < 0.5f) return _bannerText;
        _bannerAt = now;
        string big = BigLobby.SizeText();
        int rp = RoomPlayers();
        string scaling = Describe(For(rp));
        string threat = RunThreat.BannerText();
        bool bigLobby = BigLobby.GameMax() > BigLobby.VanillaMax || rp > 4;
        string story = DifficultyPresets.BannerText;
        string danger = RpgRuntime.RunShapeBanner();
        if (danger != "") story += "  ·  " + danger;
        if (scaling == "" && !bigLobby && threat == "") { _bannerText = story; return _bannerText; }
        string core = threat != "" ? (big != "" ? big + "  ·  " + threat : threat) : big;
        core = core != "" ? story + "  ·  " + core : story;
        if (scaling != "")
            core = (core != "" ? core + "  ·  " : "") + "Next level: " + scaling[(scaling.IndexOf(':') + 1)..].Trim();
        else if (!C.ScalingEnabled.Value && rp > 4) core += "  ·  Difficulty scaling off";
        if (BigLobby.StandDown && core != "") core += "  ·  lobby size by " + BigLobby.OtherModName;
        _bannerText = core;
        return _bannerText;
    }

    /// <summary>Loot share for the Nth person (rank) extracting: 1/(rank+1) in scaled lobbies
    /// above 4 players, 1 otherwise.</summary>
    public static float StackShare(int rank)
    {
        if (rank <= 0) return 1f;
        if (!C.ScalingEnabled.Value || RoomPlayers() <= 4) return 1f;   // small lobbies: loot as the game balanced it
        return 1f / (rank + 1);
    }
}
