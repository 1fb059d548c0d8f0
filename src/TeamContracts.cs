using System;

namespace RepoRPG
{
    /// <summary>A team contract: a whole-team goal, worth a reward on success; failing may cost scrap
    /// or apply a curse.</summary>
    [Serializable]
    public class TeamContractDef
    {
        public string id = "", name = "", goal = "";
        public int scrap, attr, gear = -1;      // gear: Rarities index (-1 = none)
        public int[] parts = new int[4];
        public int target = 1;
        public int loss;                   // scrap removed on failure
        public string curse = "";          // curse id applied on failure ("" = none)
        public bool bossOnly;              // only rolled on a boss level
    }

    /// <summary>A level curse.</summary>
    [Serializable]
    public class CurseDef
    {
        public string id = "", desc = "";
    }

    /// <summary>The data/contracts.json file: the contract pool plus the curse pool.</summary>
    [Serializable]
    public class TeamContractFile
    {
        public int version = 1;
        public TeamContractDef[] contracts = Array.Empty<TeamContractDef>();
        public CurseDef[] curses = Array.Empty<CurseDef>();
    }
}
