/*
 * Plain data shapes for the research system, with no logic of their own. ResearchFile is the
 * catalogue: cost and level tables, plus branches and projects, where each project names its
 * branch by id. ResearchSave is the progress record: data totals, done and unseen project ids, and
 * in-progress projects stored as ResearchActive entries. Every array and string field starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

/// <summary>
/// Research catalogue: cost curves, branches and projects.
/// </summary>
public class ResearchFile
{
    public int version;
    public int[] costs = Array.Empty<int>();
    public int[] levels = Array.Empty<int>();
    public ResearchBranchDef[] branches = Array.Empty<ResearchBranchDef>();
    public ResearchDef[] projects = Array.Empty<ResearchDef>();
}

public class ResearchBranchDef
{
    public string id = "";
    public string name = "";
}

public class ResearchDef
{
    public bool built;
    public string id = "";
    public string branch = "";
    public string name = "";
    public string scope = "you";     // "you" | "everyone"
    public string unlock = "";
    public int tier = 1;
    public string[] requires = Array.Empty<string>();
}

/// <summary>
/// Saved research progress.
/// </summary>
[Serializable]
public class ResearchSave
{
    public int version = 1;
    public float data;
    public float earned;
    public List<string> done = new();
    public List<string> unseen = new();
    public string lastRun = "";
    /// <summary>
    /// Starts at -1 as the value before any level has been stored.
    /// </summary>
    public int lastLevel = -1;
    public List<ResearchActive> active = new();
    public string borrowId = "";
    public string borrowRun = "";
}

[Serializable]
public class ResearchActive
{
    public string id = "";
    public int progress;
    public int need;
}
