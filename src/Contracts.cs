using System;

namespace RepoRPG;

/// <summary>One contract giver: name, speaker styling and the lines spoken when offering, accepting, completing and failing a contract.</summary>
[Serializable]
public class ContractGiverDef
{
    public string id = "";
    public string name = "";
    public string title = "";        // speaker-bar subtitle
    public string mono = "";         // avatar initials
    public string color = "#ffffff"; // speaker name color
    public string theme = "";
    public string[] offer = Array.Empty<string>();
    public string[] accept = Array.Empty<string>();
    public string[] done = Array.Empty<string>();
    public string[] fail = Array.Empty<string>();
}

/// <summary>A contract definition (contracts.json). Targets: easy / mid / stretch.</summary>
[Serializable]
public class ContractDef
{
    public string id = "";
    public string name = "";
    public string kind = "personal"; // personal | class | rival
    public string giver = "";
    public string obj = "";
    public string cls = "";          // class kind: required class id
    public string desc = "";         // objective blurb
    public int[] targets = { 1, 1, 1 };
    public string bonus = "";
    public int bonusArg;
    public string bonusDesc = "";
    public bool mp;                  // shows in multiplayer only
    public string unlock = "";
    public float rewardMult = 1f;
    public string research = "";
}

/// <summary>One step of a travel chain: an objective with its own speaker line on arrival.</summary>
[Serializable]
public class ChainStepDef
{
    public string obj = "";
    public string desc = "";
    public string line = "";
    public int target = 1;
}

/// <summary>A travel chain: a giver and an ordered list of steps with a reward.</summary>
[Serializable]
public class ChainDef
{
    public string id = "";
    public string name = "";
    public string giver = "";
    public string reward = "";
    public string rewardDesc = "";
    public ChainStepDef[] steps = Array.Empty<ChainStepDef>();
}

/// <summary>A giver used for team contracts.</summary>
[Serializable]
public class TeamGiverDef
{
    public string id = "";
    public string giver = "";
}

[Serializable]
public class ContractFile
{
    public int version = 1;
    public ContractGiverDef[] givers = Array.Empty<ContractGiverDef>();
    public TeamGiverDef[] teamGivers = Array.Empty<TeamGiverDef>();
    public ContractDef[] contracts = Array.Empty<ContractDef>();
    public ChainDef[] chains = Array.Empty<ChainDef>();
}

internal static class ContractKind
{
    public const int Personal = 0, Class = 1, Rival = 2, Chain = 3;
    public static readonly string[] Names = { "Personal", "Class", "Rival", "Chain" };
    public static string Name(int k) => k >= 0 && k < Names.Length ? Names[k] : "Contract";
    public static int Parse(string s) => s == "class" ? Class : s == "rival" ? Rival : Personal;
}
