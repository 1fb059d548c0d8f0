using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

// The contracts board: contract, giver, chain and team-contract data from contracts.json, the
// per-giver reputation ladder, and the seeded generation of the offers on the board.
internal static class ContractBoard
{
    public static ContractFile Data = new ContractFile();
    private static readonly Dictionary<string, ContractDef> ById = new Dictionary<string, ContractDef>();
    public static readonly string[] TierNames  = { "Easy", "Hard", "Brutal" };
    public static readonly Color[]  TierColors = { new Color(0.55f, 0.9f, 0.55f), new Color(1f, 0.75f, 0.3f), new Color(1f, 0.4f, 0.35f) };
    public static readonly int[]    TierScrap  = { 15, 30, 50 };
    public static readonly int[]    TierXp     = { 60, 110, 180 };
    public static readonly int[]    TierRep    = { 1, 2, 3 };
    public static readonly string[] RepTierNames = { "Stranger", "Known", "Trusted", "Partner" };

    // the standing thresholds
    public const int RepHard = 3, RepBrutal = 6, RepExtra = 10, RepMax = 15;
    public const float ChainChance = 0.20f;
    public const float AuditorFine = 0.15f;

    // the reward pick options
    public const string OptGear = "gear", OptParts = "parts", OptModule = "module", OptRep = "rep";

    public static ContractDef Get(string id) => ById.TryGetValue(id ?? "", out var d) ? d : null;
    public static IEnumerable<ContractDef> All => ById.Values;

    public static ChainDef Chain(string id)
    {
        foreach (ChainDef c in Data.chains)
            if (c != null && c.id == id) return c;
        return null;
    }

    public static int GiverIndex(string id)
    {
        for (int i = 0; i < Data.givers.Length; i++)
            if (Data.givers[i].id == id) return i;
        return -1;
    }

    public static ContractGiverDef Giver(string id)
    {
        int i = GiverIndex(id);
        return i < 0 ? null : Data.givers[i];
    }

    public static string TeamGiver(string teamId)
    {
        foreach (TeamGiverDef t in Data.teamGivers)
            if (t != null && t.id == teamId) return t.giver;
        return "";
    }

    public static Color GiverColor(string id)
    {
        ContractGiverDef g = Giver(id);
        return g != null && ColorUtility.TryParseHtmlString(g.color, out Color c) ? c : new Color(0.8f, 0.8f, 0.8f);
    }

    // a line picked by salt so repeats vary
    public static string Line(string[] lines, int salt)
        => lines == null || lines.Length == 0 ? "" : lines[(int)((uint)salt % (uint)lines.Length)];

    // ---- load ---------------------------------------------------------------------------------
    public static void Load()
    {
        // reload: rebuild, never append
        ById.Clear();
        string embedded = ClassDatabase.ReadEmbedded("contracts");
        ContractFile f = null;
        try { f = Json.Deserialize<ContractFile>(ClassDatabase.ReadWithOverride("contracts", embedded)); }
        catch (Exception e) { Plugin.Log.LogError("contracts data parse error: " + e.Message); }
        if (f?.contracts == null || f.contracts.Length == 0)
        {
            try { f = Json.Deserialize<ContractFile>(embedded); } catch { f = new ContractFile(); }
        }
        Data = f ?? new ContractFile();
        if (Data.givers == null) Data.givers = Array.Empty<ContractGiverDef>();
        if (Data.teamGivers == null) Data.teamGivers = Array.Empty<TeamGiverDef>();
        if (Data.chains == null) Data.chains = Array.Empty<ChainDef>();
        foreach (ContractDef d in Data.contracts ?? Array.Empty<ContractDef>())
        {
            if (d == null || d.id == "" || ById.ContainsKey(d.id)) continue;
            // a short targets array must not throw - reuse the last entry
            if (d.targets == null || d.targets.Length < 3)
            {
                var t = new[] { 1, 1, 1 };
                for (int i = 0; i < 3; i++) t[i] = d.targets != null && d.targets.Length > 0 ? d.targets[Math.Min(i, d.targets.Length - 1)] : 1;
                d.targets = t;
            }
            ById[d.id] = d;
        }
        Validate();
    }

    // A contract whose giver isn't in the giver table earns its giver nothing - so the mismatch
    // is loud: one warning per contract, and an error if no contract giver parsed at all.
    private static void Validate()
    {
        int bad = 0;
        var ids = new HashSet<string>();
        void Check(string what, string id, string giver)
        {
            if (ids.Contains(giver ?? "")) return;
            bad++;
            Plugin.Log.LogWarning($"[contracts] {what} '{id}' has giver '{giver}', which isn't one of " +
                $"{string.Join(", ", ids)}: it gives no reputation.");
        }
        foreach (ContractGiverDef g in Data.givers) if (g != null && g.id != "") ids.Add(g.id);
        if (ids.Count == 0) { Plugin.Log.LogError("[contracts] no contract givers in contracts.json: reputation can't work."); return; }
        foreach (ContractDef d in Data.contracts ?? Array.Empty<ContractDef>()) if (d != null) Check("contract", d.id, d.giver);
        foreach (ChainDef c in Data.chains) if (c != null) Check("chain", c.id, c.giver);
        foreach (TeamGiverDef t in Data.teamGivers) if (t != null) Check("team contract", t.id, t.giver);
        // a tier that can't earn reputation
        foreach (int r in TierRep) if (r <= 0) { bad++; Plugin.Log.LogWarning("[contracts] a contract tier gives no reputation."); }
        Plugin.Log.LogInfo(bad == 0
            ? $"[contracts] data OK: {ById.Count} contracts, {Data.chains.Length} chains, {Data.teamGivers.Length} team contracts, " +
              $"{ids.Count} givers with reputation tiers {RepHard}/{RepBrutal}/{RepExtra} (max {RepMax})."
            : $"[contracts] {bad} problem(s) in the contract data (see above).");
    }

    // ---- reputation ---------------------------------------------------------------------------
    public static int Rep(RunSave run, string giver)
    {
        int i = GiverIndex(giver);
        return i < 0 || run.giverRep == null || i >= run.giverRep.Length ? 0 : run.giverRep[i];
    }

    // false = not applied: an unknown giver gets nothing, and that is logged.
    public static bool AddRep(RunSave run, string giver, int delta)
    {
        int i = GiverIndex(giver);
        if (i < 0)
        {
            Plugin.Log.LogWarning($"[rep] reputation {delta:+0;-0} for unknown giver '{giver}' - the contract has no valid giver.");
            return false;
        }
        if (run.giverRep == null || run.giverRep.Length < Data.givers.Length)
        {
            var v = new int[Math.Max(4, Data.givers.Length)];
            if (run.giverRep != null) Array.Copy(run.giverRep, v, Math.Min(run.giverRep.Length, v.Length));
            run.giverRep = v;
        }
        run.giverRep[i] = Mathf.Clamp(run.giverRep[i] + delta, 0, RepMax);
        return true;
    }

    // the ladder: 0 = nothing yet, 1 = Hard contracts at 3, 2 = Brutal contracts at 6,
    // 3 = the third reward option at 10 (TierUnlock names these).
    public static int RepTier(int rep) => rep >= RepExtra ? 3 : rep >= RepBrutal ? 2 : rep >= RepHard ? 1 : 0;
    // the next tier's start, -1 at the top
    public static int NextTierAt(int rep) => rep < RepHard ? RepHard : rep < RepBrutal ? RepBrutal : rep < RepExtra ? RepExtra : -1;
    public static string TierUnlock(int tier) => tier switch
    {
        1 => "Hard contracts",
        2 => "Brutal contracts and their chain",
        3 => "a third reward option",
        _ => "",
    };

    // the highest contract tier a giver's reputation allows
    public static int MaxTier(int rep) => rep >= RepBrutal ? 2 : rep >= RepHard ? 1 : 0;

    // ---- the board ----------------------------------------------------------------------------
    public static int BoardSize => Mathf.Clamp(Plugin.Cfg.ContractBoardSize.Value, 3, 8) + (Account.Active("contract_board") ? 1 : 0);
    public static int Slots => Mathf.Clamp(Plugin.Cfg.ContractSlots.Value, 1, 5) + (Account.Active("contractors_license") ? 1 : 0);

    // the most slots a host can ever get, license included
    public static int HostMaxSlots => Mathf.Clamp(Plugin.Cfg.ContractSlots.Value, 1, 5) + 1;
    public static int RerollPrice(int done) => RunShape.Has("free_estimate") && done <= 0 ? 0
        : Mathf.Max(0, Plugin.Cfg.ContractRerollScrap.Value) + Mathf.Max(0, Plugin.Cfg.ContractRerollStep.Value) * Mathf.Max(0, (RunShape.Has("free_estimate") ? done - 1 : done));

    private static int Target(int t) => Mathf.Max(1, Mathf.CeilToInt((RunShape.Has("easy_money") ? Mathf.CeilToInt(t * 0.8f) : t) * Ascension.ContractTargetMult));

    // the contract economy in one place: a contract's scrap is its tier's base * the bonus
    // * the configured reward multiplier * the run's threat, shape and depth multipliers.
    // Rival and chain contracts always pay at the middle tier.
    public static float RewardMult => Mathf.Clamp(Plugin.Cfg.ContractRewardMultiplier.Value, 0f, 4f);
    public static int ScrapFor(int kind, int tier, bool bonus)
    {
        int k = kind == ContractKind.Rival || kind == ContractKind.Chain ? 1 : Mathf.Clamp(tier, 0, 2);
        float mult = TierScrap[k] * (bonus ? 1.5f : 1f) * RewardMult * RunThreat.RewardMult(RunThreat.Fixed)
            * RunShape.ContractScrapMult * RunDepth.ContractMult;
        return Mathf.Max(0, Mathf.RoundToInt(mult));
    }

    public static int XpFor(int kind, int tier, int level)
    {
        int k = kind == ContractKind.Rival || kind == ContractKind.Chain ? 1 : Mathf.Clamp(tier, 0, 2);
        return Mathf.RoundToInt(TierXp[k] * (1f + Mathf.Max(0, level) * 0.04f));
    }

    public static string NewUid() => Guid.NewGuid().ToString("N").Substring(0, 10);

    public static ContractState Make(ContractDef d, int tier, bool withBonus, int level)
    {
        tier = Mathf.Clamp(tier, 0, 2);
        int kind = ContractKind.Parse(d.kind);
        if (kind == ContractKind.Rival) { tier = 1; withBonus = false; }
        return new ContractState
        {
            type = "Board", uid = NewUid(), id = d.id, giver = d.giver, obj = d.obj, cls = d.cls, kind = kind, tier = tier,
            target = Target(d.targets[tier]), level = level, rewardGearFloor = -1,
            bonus = withBonus ? d.bonus : "", bonusArg = d.bonusArg,
            rewardScrap = Mathf.RoundToInt(ScrapFor(kind, tier, false) * Mathf.Clamp(d.rewardMult, 0.1f, 5f)),
            rewardXp    = Mathf.RoundToInt(XpFor(kind, tier, level) * Mathf.Clamp(d.rewardMult, 0.1f, 5f)),
        };
    }

    // a chain step is its own contract uid - its obj/target come from the chain's step table,
    // not contracts.targets.
    public static ContractState MakeChainStep(string chainId, int step, int level)
    {
        ChainDef ch = Chain(chainId);
        if (ch == null || step < 0 || step >= ch.steps.Length) return null;
        ChainStepDef s = ch.steps[step];
        var c = new ContractState
        {
            type = "Board", uid = NewUid(), id = ch.id + "#" + step, giver = ch.giver,
            obj = s.obj, kind = ContractKind.Chain, tier = 1, target = Target(s.target), level = level,
            chain = ch.id, chainStep = step, rewardGearFloor = -1,
        };
        c.rewardScrap = ScrapFor(c.kind, 1, false); c.rewardXp = XpFor(c.kind, 1, level);
        return c;
    }

    // A fresh offer set: a chain step at the head (the one in progress, or a new chain by chance
    // once a giver is at 6+), then class + rival, then the personal pool. Reputation decides the tier mix.
    public static List<ContractState> Generate(System.Random rng, RunSave run, string classId, int level, int players)
    {
        var out_ = new List<ContractState>();
        int size = BoardSize;
        bool multi = players >= 2;

        // a chain already in progress keeps its step on the board
        if (run.chain != "") { ContractState cs = MakeChainStep(run.chain, run.chainStep, level); if (cs != null) out_.Add(cs); }
        else
        {
            var eligible = new List<ChainDef>();
            foreach (ChainDef ch in Data.chains)
                if (ch != null && ch.steps.Length > 0 && Rep(run, ch.giver) >= RepBrutal && !run.chainsDone.Contains(ch.id)) eligible.Add(ch);
            if (eligible.Count > 0 && rng.NextDouble() < ChainChance)
            {
                ContractState cs = MakeChainStep(eligible[rng.Next(eligible.Count)].id, 0, level);
                if (cs != null) out_.Add(cs);
            }
        }

        if (classId != "")
            foreach (ContractDef d in ById.Values)
                if (d.kind == "class" && d.cls == classId && (multi || !d.mp))
                { out_.Add(Roll(rng, d, run, level)); break; }

        // rival contracts: multiplayer only, at a 50% chance
        if (multi && Plugin.Cfg.RivalContracts.Value && out_.Count < size && rng.NextDouble() < 0.5)
        {
            var rivals = new List<ContractDef>();
            foreach (ContractDef d in ById.Values) if (d.kind == "rival") rivals.Add(d);
            if (rivals.Count > 0) out_.Add(Roll(rng, rivals[rng.Next(rivals.Count)], run, level));
        }

        var pool = new List<ContractDef>();
        foreach (ContractDef d in ById.Values)
            if (d.kind == "personal" && (multi || !d.mp) && (d.unlock == "" || RunDepth.Unlocked(d.unlock)) && (d.research == "" || Research.Lobby(d.research))) pool.Add(d);
        // a stable order before the seeded draw, so the same seed gives the same board
        pool.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
        while (out_.Count < size && pool.Count > 0)
        {
            int i = rng.Next(pool.Count);
            ContractDef pick = pool[i];
            out_.Add(Roll(rng, pick, run, level));
            pool.RemoveAt(i);
            if (pick.unlock != "") pool.RemoveAll(x => x.giver == pick.giver && x.unlock != "");
            if (pick.research != "") pool.RemoveAll(x => x.giver == pick.giver && x.research != "");
        }
        return out_;
    }

    // the tier mix IS the unlock ladder: 0 Easy only, 1 (3+) Hard 40%, 2 (6+) Hard 40% / Brutal 20%
    public static ContractState Roll(System.Random rng, ContractDef d, RunSave run, int level)
    {
        int max = MaxTier(Rep(run, d.giver));
        double roll = rng.NextDouble();
        int tier = max == 0 ? 0 : max == 1 ? (roll < 0.6 ? 0 : 1) : (roll < 0.4 ? 0 : roll < 0.8 ? 1 : 2);
        return Make(d, tier, d.bonus != "" && rng.NextDouble() < 0.5, level);
    }

    public static string Name(ContractState c)
    {
        if (c.kind == ContractKind.Chain) { ChainDef ch = Chain(c.chain); return ch == null ? c.id : $"{ch.name} ({c.chainStep + 1}/{ch.steps.Length})"; }
        ContractDef d = Get(c.id);
        // an unknown id of another contract type names itself through Title(); a board contract
        // that isn't in this mod's data is still just its id.
        return d != null ? d.name : (c.type != "" && c.type != "Board") ? Contracts.Title(c) : c.id;
    }

    // the objective: data text with {t} filled - a money target gets thousands separators
    private static bool IsMoney(string obj) => obj == "value" || obj == "strictvalue" || obj == "cls.appraiser" || obj == "cls.restorer";
    public static string Objective(ContractState c)
    {
        if (c.type != "Board") return Contracts.Title(c);   // other contract types name themselves
        string d;
        if (c.kind == ContractKind.Chain) { ChainDef ch = Chain(c.chain); d = ch != null && c.chainStep < ch.steps.Length ? ch.steps[c.chainStep].desc : c.obj; }
        else d = Get(c.id)?.desc ?? c.obj;
        string n = IsMoney(c.obj) ? c.target.ToString("N0") : c.target.ToString();
        return d.Replace("{t}", n).Replace("{s}", c.target == 1 ? "" : "s");
    }

    // the bonus condition in readable words
    public static string BonusText(ContractState c)
    {
        if (c.bonus == "") return "";
        ContractDef d = Get(c.id);
        return d != null && d.bonusDesc != "" ? d.bonusDesc : c.bonus;
    }

    // the giver's line for this chain step
    public static string ChainLine(ContractState c)
    {
        ChainDef ch = Chain(c.chain);
        return ch != null && c.chainStep < ch.steps.Length ? ch.steps[c.chainStep].line : "";
    }

    // the reward line: scrap + XP, the bonus, and a reward pick (or the chain's final reward)
    public static string RewardText(ContractState c)
    {
        string basePart = $"{c.rewardScrap} {Scrap.Short} + {c.rewardXp} XP";
        if (c.bonus != "") basePart += $"  (bonus: +{Mathf.RoundToInt(c.rewardScrap * 0.5f)} {Scrap.Short})";
        if (c.giver == "archivist") basePart += ResearchCrew.ArchivistRewardText(c.tier);
        if (c.kind == ContractKind.Rival) return $"Winner: {c.rewardScrap} {Scrap.Short} + {c.rewardXp} XP + a reward pick";
        if (c.kind == ContractKind.Chain)
        {
            ChainDef ch = Chain(c.chain);
            return ch != null && c.chainStep == ch.steps.Length - 1 ? basePart + " + " + ch.rewardDesc : basePart;
        }
        return basePart + " + a reward pick";
    }

    // the reward pick is a choice between categories
    public static List<string> RewardOptions(ContractState c, int giverRep)
    {
        int tier = c.kind == ContractKind.Rival ? 1 : Mathf.Clamp(c.tier, 0, 2);
        var opts = new List<string> { OptGear, OptRep };
        if (Plugin.Cfg.CraftingParts.Value) opts.Add(OptParts);
        if (tier >= 1) opts.Add(OptModule);
        // seeded by the contract's uid, so every client shows the same options
        var rng = new System.Random(RunInfo.StableHash(c.uid));
        // three options from reputation 10 (RepTier 3's "a third reward option"), two below
        int n = Mathf.Min(opts.Count, giverRep >= RepExtra ? 3 : 2);
        var picked = new List<string>();
        while (picked.Count < n) { int i = rng.Next(opts.Count); picked.Add(opts[i]); opts.RemoveAt(i); }
        return picked;
    }

    public static int[] PartsFor(int tier) => tier switch { 1 => new[] { 0, 2, 0, 0 }, >= 2 => new[] { 0, 0, 1, 0 }, _ => new[] { 3, 0, 0, 0 } };
    // the reputation a rep pick grants per tier
    public static int RepFor(int tier) => tier switch { 1 => 30, >= 2 => 60, _ => 15 };

    public static string OptionText(string opt, int tier)
    {
        tier = Mathf.Clamp(tier, 0, 2);
        return opt switch
        {
            OptGear => "Gear: " + Gear.Rarity(Mathf.Min(Gear.MaxRarity, tier + 1)).name + " or better",
            OptParts => "Crafting parts: " + Crafting.Describe(PartsFor(tier)),
            OptModule => tier >= 2 ? "A module of your choice" : "A random module",
            OptRep => $"+{RepFor(tier)} shop reputation",
            _ => opt,
        };
    }
}
