/*
 * Serializable shapes for a versioned file of boon definitions, each with rarity, display text,
 * color and a weight.
 */
using System;
namespace RepoRPG;
[Serializable]
public class BoonDef
{
	public int rarity;

	public string id = "";

	public string name = "";

	public string desc = "";

	public string code = "";

	public string color = "#ffd75a";

	public string research = "";

	public float weight = 1f;
}
[Serializable]
public class MilestoneFile
{
	public int version = 1;

	public BoonDef[] boons = Array.Empty<BoonDef>();
}
