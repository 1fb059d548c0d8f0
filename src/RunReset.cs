/*
 * Starts a new run for the host's current save, at most once per save every 30 seconds. It closes
 * out the old run's recap, gets a new run id, records it, broadcasts run info and resends each
 * player's Scrap balance.
 */
using System;
namespace RepoRPG;
internal static class RunReset
{
	private static string _lastFor = "";
	private static float _lastAt = -10f;

	public static void HostNewRun(string saveId, string why)
	{
		// Only the master acts, and only for the save RunInfo currently tracks.
		if (Game.IsMaster() && !(RunInfo.Key != saveId))
		{
			if (!(saveId == _lastFor && UnityEngine.Time.unscaledTime - _lastAt < 30f))
			{
				_lastFor = saveId;
				_lastAt = UnityEngine.Time.unscaledTime;
				PatchGuard.Run("run recap", RunShape.HostRunEnded);
				string runId = SaveBook.StartNewRun(saveId);
				// An empty run id means no run was started, so nothing is announced.
				if (!(runId == ""))
				{
					RunInfo.NoteNewRun(saveId);
					Plugin.Log.LogInfo("[run] NEW RUN in save '" + saveId + "' (" + why + "): run id '" + runId + "'. Every player's run progress and Scrap reset; account progress kept.");
					RunInfo.SetRunId(runId);
					PatchGuard.Run("new run (run info)", Net.BroadcastRunInfo);
					var players = Game.Players();
					foreach (PlayerAvatar player in players)
					{
						if (!(player == null))
						{
							string steamId = Game.SteamId(player);
							if (steamId != "")
							{
								Scrap.HostSendBalance(steamId, Game.ActorNumber(player));
							}
						}
					}
				}
			}
		}
	}
}
