/*
 * Keeps per-player class ids and stat values: ClassOf and Get answer for the local player from
 * RpgRuntime and for anyone else from Remote entries keyed by actor number, falling back to "" or
 * 0. Encode turns a class id and stats into one string, OnRemote parses such a string into that
 * player's entry, and Forget and Clear drop entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RepoRPG;

internal static class ClassStats
{
	public sealed class Entry
	{
		public float At;

		public string ClassId = "";

		public readonly Dictionary<string, float> Stats = new Dictionary<string, float>();

		public float Grab = -1f;

		public float Throw = float.NaN;
	}

	private static readonly Dictionary<int, Entry> Remote = new Dictionary<int, Entry>();

	public static string ClassOf(PlayerAvatar p)
	{
		if ((UnityEngine.Object)p == (UnityEngine.Object)null)
		{
			return "";
		}
		if ((UnityEngine.Object)p == (UnityEngine.Object)Game.LocalPlayer())
		{
			return RpgRuntime.Instance?.CurrentId ?? "";
		}
		Entry e;
		return Remote.TryGetValue(Game.ActorNumber(p), out e) ? e.ClassId : "";
	}

	public static float Get(PlayerAvatar p, string stat)
	{
		if ((UnityEngine.Object)p == (UnityEngine.Object)null)
		{
			return 0f;
		}
		if ((UnityEngine.Object)p == (UnityEngine.Object)Game.LocalPlayer())
		{
			return RpgRuntime.Instance?.ClassStat(stat) ?? 0f;
		}
		if (Remote.TryGetValue(Game.ActorNumber(p), out var e) && e.Stats.TryGetValue(stat, out var v))
		{
			return v;
		}
		return 0f;
	}

	public static Entry Of(int actor)
	{
		return Remote.TryGetValue(actor, out var e) ? e : null;
	}

	/// <summary>
	/// Writes "classId|key=value;key=value" with invariant culture and at most three decimals, so a
	/// class "c" with c.speed = 1.23456 becomes "c|c.speed=1.235".
	/// </summary>
	public static string Encode(string classId, Dictionary<string, float> stats)
	{
		StringBuilder sb = new StringBuilder(classId);
		sb.Append('|');
		bool first = true;
		foreach (KeyValuePair<string, float> kv in stats)
		{
			if (!first)
			{
				sb.Append(';');
			}
			first = false;
			sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("0.###", CultureInfo.InvariantCulture));
		}
		return sb.ToString();
	}

	public static void OnRemote(int actor, string payload, float grab, float thr)
	{
		// An over-long payload is ignored and leaves any earlier entry as it was.
		if (payload.Length > 4000)
		{
			return;
		}
		if (!Remote.TryGetValue(actor, out var e))
		{
			Remote[actor] = e = new Entry();
		}
		e.Stats.Clear();
		int cut = payload.IndexOf('|');
		// Without a '|' the class id is empty and no stats are read; a leading '|' also gives an
		// empty id but still reads pairs.
		e.ClassId = ((cut > 0) ? payload.Substring(0, cut) : "");
		if (cut >= 0)
		{
			string[] pairs = payload.Substring(cut + 1).Split(';');
			foreach (string kv in pairs)
			{
				int eq = kv.IndexOf('=');
				if (eq <= 0)
				{
					continue;
				}
				string k = kv.Substring(0, eq);
				// Only keys under the class id or the set, perk, attr, gear and shop prefixes are
				// kept, and NaN values are dropped.
				if ((k.StartsWith(e.ClassId + ".", StringComparison.Ordinal) || k.StartsWith("set.", StringComparison.Ordinal) || k.StartsWith("perk.", StringComparison.Ordinal) || k.StartsWith("attr.", StringComparison.Ordinal) || k.StartsWith("gear.", StringComparison.Ordinal) || k.StartsWith("shop.", StringComparison.Ordinal)) && float.TryParse(kv.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && !float.IsNaN(v))
				{
					e.Stats[k] = Mathf.Clamp(v, -1000f, 1000f);
				}
			}
		}
		// Grab below 0 or NaN becomes -1, otherwise 0..20; Throw that is NaN or at most -9 becomes
		// NaN, otherwise -0.5..20, so -3 is stored as -0.5.
		e.Grab = ((grab < 0f || float.IsNaN(grab)) ? (-1f) : Mathf.Clamp(grab, 0f, 20f));
		e.Throw = ((float.IsNaN(thr) || thr <= -9f) ? float.NaN : Mathf.Clamp(thr, -0.5f, 20f));
		e.At = Time.unscaledTime;
	}

	public static void Forget(int actor)
	{
		Remote.Remove(actor);
	}

	public static void Clear()
	{
		Remote.Clear();
	}
}
