/*
 * Tracks which run the local game belongs to: a key (the save name or a session fallback), a level
 * index, a host flag, a fresh token, a contract count and a run id. The host derives these in
 * RefreshAsHost, while clients fill placeholders in EnsureClient and keep asking the host. Set and
 * SetRunId raise Changed only when a tracked value differs. CheckRoom clears per-room state
 * whenever the room or its master changes.
 */
using System;
using System.Reflection;
using UnityEngine;
namespace RepoRPG;
internal static class RunInfo
{
	public static string Key { get; private set; } = "";
	/// <summary>
	/// Fallback key for when no save name is known; OnRunReset replaces it with a fresh random one.
	/// </summary>
	private static string _sessionKey = "session-" + Guid.NewGuid().ToString("N").Substring(0, 8);
	private static string _liveKey = "";
	private static int _liveLevel;
	private static int _hostFreshToken;
	private static float _nextRequest;
	private static string _room = "";
	public static string NotedSave { get; private set; } = "";
	public static int Seed { get; private set; }

	public static int LevelIndex { get; private set; }

	public static bool FromHost { get; private set; }

	public static int FreshToken { get; private set; }

	public static int ContractCount { get; private set; } = 3;

	public static string RunId { get; private set; } = "";

	public static event Action Changed;

	public static void RefreshAsHost()
	{
		string saveName = "";
		try
		{
			FieldInfo saveFileField = Game.Field(typeof(StatsManager), "saveFileCurrent");
			if (saveFileField != null && StatsManager.instance != null)
			{
				saveName = saveFileField.GetValue(StatsManager.instance) as string ?? "";
			}
		}
		catch
		{
		}

		// If the save name can't be read by reflection, the last name given to NoteSave is used.
		if (string.IsNullOrEmpty(saveName))
		{
			saveName = NotedSave;
		}

		string key = (string.IsNullOrEmpty(saveName) ? _sessionKey : saveName);
		int levels = LocalLevelsCompleted();
		// Only live scenes with a non-temporary key update the tracked save and level. A drop to
		// zero levels in the same save, such as 3 then 0, counts as a new run.
		if ((Game.InLevel() || Game.InLobby() || Game.InShopLevel()) && !RunStore.IsTempKey(key))
		{
			bool wentBack = key == _liveKey && levels == 0 && _liveLevel > 0;
			int liveLevel = _liveLevel;
			_liveKey = key;
			_liveLevel = levels;
			if (wentBack)
			{
				RunReset.HostNewRun(key, $"levels completed went from {liveLevel} back to 0 in the same save");
			}
		}

		Set(key, levels, fromHost: true, _hostFreshToken, Plugin.Cfg.ContractsPerLevel.Value);
		SetRunId(RunStore.IsTempKey(key) ? "" : SaveBook.RunIdFor(key));
	}

	public static void NoteNewRun(string key)
	{
		_liveKey = key;
		_liveLevel = 0;
	}

	public static void SetRunId(string id)
	{
		if (id == null)
		{
			id = "";
		}

		if (!(id == RunId))
		{
			Plugin.Log.LogInfo("[run] run id '" + RunId + "' -> '" + id + "' (save '" + Key + "').");
			RunId = id;
			RunInfo.Changed?.Invoke();
		}
	}

	public static void NoteSave(string name)
	{
		if (!string.IsNullOrEmpty(name))
		{
			NotedSave = name;
			if (Game.IsMaster())
			{
				RefreshAsHost();
			}
		}
	}

	public static void ForgetSave(string name)
	{
		if (!string.IsNullOrEmpty(name) && NotedSave == name)
		{
			NotedSave = "";
		}
	}

	public static void CheckRoom()
	{
		string room = "";
		try
		{
			if (Photon.Pun.PhotonNetwork.InRoom)
			{
				room = Photon.Pun.PhotonNetwork.CurrentRoom.Name + "/" + Photon.Pun.PhotonNetwork.MasterClient?.ActorNumber;
			}
		}
		catch
		{
		}

		// The room string includes the master's actor number, so a host change within the same
		// room also clears per-room state.
		if (!(room == _room))
		{
			_room = room;
			RpgRuntime.Instance?.SaveRunNow();
			Elites.Clear();
			ClassClaims.Reset();
			RunShape.Reset();
			Net.AskPicks();
			RpgRuntime.Instance?.ResendState();
			Scrap.ForgetLocal();
			SettingsSync.RestoreLocal();
			RpgRuntime.Instance?.ClearPendingBuys();
			NetReliability.ForgetReplies();
			// Falls back to an empty non-host key until the host sends run info again.
			Set("", 0, fromHost: false, 0, Plugin.Cfg.ContractsPerLevel.Value);
			SetRunId("");
		}
	}

	public static void OnRunReset()
	{
		_sessionKey = "session-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		// Next(1, int.MaxValue) never returns 0, the token clients use. A new token makes the
		// host's next Set raise Changed even when the key and level are unchanged.
		_hostFreshToken = new System.Random().Next(1, int.MaxValue);
		NotedSave = "";
	}

	public static void Set(string key, int levelIndex, bool fromHost, int freshToken, int contractCount)
	{
		// ContractCount is not compared here, so a contract count change on its own raises no
		// Changed.
		bool changed = key != Key || levelIndex != LevelIndex || fromHost != FromHost || freshToken != FreshToken;
		FreshToken = freshToken;
		// Clamped to 0..7, so a value of 10 becomes 7.
		ContractCount = Math.Max(0, Math.Min(7, contractCount));
		Key = key;
		Seed = StableHash(key);
		LevelIndex = Math.Max(0, levelIndex);
		FromHost = fromHost;
		if (changed)
		{
			RunInfo.Changed?.Invoke();
		}
	}

	public static void EnsureClient()
	{
		if (!FromHost || Key == "")
		{
			// Requests to the host are throttled to one every five seconds.
			if (UnityEngine.Time.unscaledTime >= _nextRequest)
			{
				_nextRequest = UnityEngine.Time.unscaledTime + 5f;
				Net.RequestRunInfo();
			}

			if (Key == "")
			{
				Set("nohost", LocalLevelsCompleted(), fromHost: false, 0, Plugin.Cfg.ContractsPerLevel.Value);
			}
			else if (!FromHost && LocalLevelsCompleted() != LevelIndex)
			{
				Set(Key, LocalLevelsCompleted(), fromHost: false, 0, ContractCount);
			}
		}
	}

	public static int LocalLevelsCompleted()
	{
		try
		{
			return (RunManager.instance != null) ? RunManager.instance.levelsCompleted : 0;
		}
		catch
		{
			return 0;
		}
	}

	public static int StableHash(string s)
	{
		unchecked
		{
			// This is 32-bit FNV-1a over UTF-16 chars. Unchecked lets the multiply wrap, and the
			// cast to int can give a negative seed.
			uint hash = 2166136261u;
			for (int i = 0; i < s.Length; i++)
			{
				char ch = s[i];
				hash ^= ch;
				hash *= 16777619u;
			}

			return (int)hash;
		}
	}

	public static System.Random RngFor(int salt)
	{
		// The same key and salt always give the same Random seed.
		return new System.Random(Seed * 31 + salt);
	}
}
