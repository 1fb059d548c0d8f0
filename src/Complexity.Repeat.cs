using System.Runtime.CompilerServices;
using UnityEngine;

namespace RepoRPG;

internal static class Complexity
{
	public static readonly string[] Names = { "Unrated", "Easy", "Medium", "Hard" };
	public static readonly string[] Filters = { "All", "Easy", "Medium", "Hard" };

	public static int Of(ClassDef c) => Mathf.Clamp(c.complexity <= 0 ? 2 : c.complexity, 1, 3);

	public static string Name(ClassDef c) => Names[Of(c)];

	/// <summary>The badge tooltip's complexity line: the rating, plus the class's config note when it has one.</summary>
	public static string TipLine(ClassDef c)
		=> string.IsNullOrEmpty(c.complexityTip) ? Name(c) : $"{Name(c)}: {c.complexityTip}";
}
