/*
 * Measures the mod's own network traffic and per-frame cost, and logs one summary for each
 * 30-second window. Senders and receivers call Sent and Received to add per-event-code message
 * counts and estimated bytes. Hot paths wrap their work in Begin and then EndMod or EndHost to add
 * elapsed milliseconds. Tick must run every frame: its first enabled call only opens a window and
 * snapshots Photon's traffic counters, later calls add frame times, and once the window has
 * passed, Log writes the rates and a new window starts. Switching the meter off clears the
 * counters and turns Photon's traffic stats off again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG {
	/// <summary>Optional meter: counts the mod's own messages per event code, times the mod's per-frame work,
	/// and every 30 seconds writes one summary line to the log, together with Photon's own totals.</summary>
	internal static class NetMeter {
		private const float Window = 30f;

		/// <summary>
		/// Per event code, the messages and estimated bytes sent in the current window; a send
		/// counts once per recipient.
		/// </summary>
		private static readonly Dictionary<byte, (int count, long bytes)> Out = new Dictionary<byte, (int count, long bytes)>();
		private static readonly Dictionary<byte, (int count, long bytes)> In = new Dictionary<byte, (int count, long bytes)>();
		/// <summary>
		/// -1 means no window is open, and the next enabled Tick opens one.
		/// </summary>
		private static float _start = -1f;
		private static float _frameMax;
		private static float _frameSum;
		private static int _frames;
		private static double _modMs;
		private static double _modMax;
		private static double _hostMs;
		private static double _hostMax;
		/// <summary>
		/// Photon's game-level traffic stats object, fetched by reflection; null when it could not
		/// be read.
		/// </summary>
		private static object _stats;
		/// <summary>
		/// Keeps EnablePhotonStats from fetching the stats object more than once per window.
		/// </summary>
		private static bool _statsTried;
		/// <summary>
		/// -1 means the count could not be read at window start, which makes Log print that Photon
		/// totals are unavailable.
		/// </summary>
		private static long _photonOutAtStart = -1L;
		private static long _photonInAtStart = -1L;
		/// <summary>Messages sent / received since start, never reset (Perf takes its own differences).</summary>
		public static long TotalOut, TotalIn;

		public static bool On => Plugin.Cfg.NetMeter.Value;

		public static void Sent(byte type, object payload, int recipients) {
			Out.TryGetValue(type, out (int count, long bytes) a);
			// A recipient count below one counts as one; for example, a 10-byte payload sent to 3
			// recipients adds 3 messages and 30 bytes.
			Out[type] = (a.count + Mathf.Max(1, recipients), a.bytes + Size(payload) * Mathf.Max(1, recipients));
			TotalOut += Mathf.Max(1, recipients);
		}

		public static void Received(byte type, object payload) {
			In.TryGetValue(type, out (int count, long bytes) a);
			In[type] = (a.count + 1, a.bytes + Size(payload));
			TotalIn++;
		}

		/// <summary>Rough serialized size of a payload, in bytes.</summary>
		private static int Size(object o, int depth = 0) {
			// Each value costs a small fixed overhead plus its element sizes; for example, a
			// 5-character string counts 8, and object[] { 1, 2f } counts 3 + 5 + 5 = 13.
			if (o == null) return 1;
			if (o is byte || o is bool) return 2;
			if (o is int || o is float) return 5;
			if (o is string s) return 3 + s.Length;
			if (o is float[] fa) return 3 + fa.Length * 4;
			if (o is int[] ia) return 3 + ia.Length * 4;
			if (o is byte[] ba) return 3 + ba.Length;
			if (o is object[] oa) {
				// Past depth 3, nested arrays are not walked and each element counts 4 bytes,
				// which bounds the recursion.
				if (depth > 3) return 3 + oa.Length * 4;
				int n = 3;
				foreach (object x in oa) n += Size(x, depth + 1);
				return n;
			}
			if (o is Array arr) return 3 + arr.Length * 4;
			return 8;
		}

		/// <summary>
		/// Returns 0 while the meter is off, and EndMod and EndHost skip a 0 start, so nothing is
		/// timed then.
		/// </summary>
		public static long Begin() => On ? Stopwatch.GetTimestamp() : 0L;

		public static void EndMod(long t0) {
			if (t0 == 0L) return;
			// Converts ticks to milliseconds; for example, 20,000 ticks at a frequency of
			// 10,000,000 give 2 ms.
			double ms = (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;
			_modMs += ms;
			if (ms > _modMax) _modMax = ms;
		}

		public static void EndHost(long t0) {
			if (t0 == 0L) return;
			double ms = (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;
			_hostMs += ms;
			if (ms > _hostMax) _hostMax = ms;
		}

		public static void Tick() {
			if (!On) {
				// Teardown runs only while a window is open, so the disabled path does nothing on
				// later frames.
				if (_start >= 0f) { Reset(); DisablePhotonStats(); }
				return;
			}
			float now = Time.unscaledTime;
			if (_start < 0f) {
				Reset();
				_start = now;
				EnablePhotonStats();
				_photonOutAtStart = PhotonCount("TotalOutgoingMessageCount");
				_photonInAtStart = PhotonCount("TotalIncomingMessageCount");
				// This frame is not counted, because the window only starts now.
				return;
			}
			float dt = Time.unscaledDeltaTime;
			_frames++;
			_frameSum += dt;
			if (dt > _frameMax) _frameMax = dt;
			if (now - _start < Window) return;
			Log(now - _start);
			Reset();
			// Clearing the flag makes EnablePhotonStats fetch the stats object again from the
			// current peer for the new window.
			_statsTried = false;
			EnablePhotonStats();
			_start = now;
			_photonOutAtStart = PhotonCount("TotalOutgoingMessageCount");
			_photonInAtStart = PhotonCount("TotalIncomingMessageCount");
		}

		private static void Reset() {
			Out.Clear(); In.Clear();
			_start = -1f;
			_frames = 0; _frameSum = 0f; _frameMax = 0f;
			_hostMax = _hostMs = _modMax = _modMs = 0d;
		}

		private static void Log(float secs) {
			int players = PlayerScaling.RoomPlayers();
			string role = Game.IsMaster() ? "host" : "client";
			// For example, 1800 frames summing to 30 seconds give 60 FPS.
			float fps = _frameSum > 0f ? _frames / _frameSum : 0f;
			string outTop = Top(Out, out float outMsgs, out float outBytes);
			string inTop = Top(In, out float inMsgs, out float inBytes);
			long photonOut = PhotonCount("TotalOutgoingMessageCount");
			long photonIn = PhotonCount("TotalIncomingMessageCount");
			// Photon rates are the counter differences over the window divided by its length in
			// seconds.
			string photon = photonOut >= 0L && _photonOutAtStart >= 0L
				? string.Format("Photon (all of the game): {0:0} out/s, {1:0} in/s (room limit about 500 msg/s)", (photonOut - _photonOutAtStart) / secs, (photonIn - _photonInAtStart) / secs)
				: "Photon totals unavailable";
			Plugin.Log.LogInfo(
				string.Format("[netmeter] {0}, {1} players, {2:0}s: FPS {3:0} (worst frame {4:0} ms) | ", role, players, secs, fps, _frameMax * 1000f)
				+ string.Format("mod per frame {0:0.00} ms avg, {1:0.0} ms max", _frames > 0 ? _modMs / _frames : 0d, _modMax)
				+ (Game.IsMaster() ? string.Format(" | host director {0:0.00} ms avg, {1:0.0} ms max", _frames > 0 ? _hostMs / _frames : 0d, _hostMax) : "")
				+ string.Format(" | RepoRPG sent {0:0.0} msg/s ({1:0.0} KB/s est.) [{2}] | received {3:0.0} msg/s ({4:0.0} KB/s est.) [{5}] | {6}",
					outMsgs, outBytes / 1024f, outTop, inMsgs, inBytes / 1024f, inTop, photon));

			// Rates for one direction, and its six busiest event codes.
			string Top(Dictionary<byte, (int count, long bytes)> d, out float msgPs, out float bytesPs) {
				long msgs = 0L, bytes = 0L;
				var rows = new List<(byte code, int count, long bytes)>();
				foreach (KeyValuePair<byte, (int count, long bytes)> kv in d) {
					msgs += kv.Value.count;
					bytes += kv.Value.bytes;
					rows.Add((kv.Key, kv.Value.count, kv.Value.bytes));
				}
				// Sorts by count, highest first, so the loop below lists at most the six busiest
				// codes.
				rows.Sort((x, y) => y.count.CompareTo(x.count));
				msgPs = msgs / secs;
				bytesPs = bytes / secs;
				var parts = new List<string>();
				for (int i = 0; i < rows.Count && i < 6; i++) parts.Add(string.Format("#{0} {1:0.0}/s", rows[i].code, rows[i].count / secs));
				return string.Join(", ", parts);
			}
		}

		private static void EnablePhotonStats() {
			if (_statsTried) return;
			_statsTried = true;
			try {
				LoadBalancingPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
				// With no peer yet, the flag is cleared again so a later call can retry.
				if (peer == null) { _statsTried = false; return; }
				peer.TrafficStatsEnabled = true;
				_stats = AccessTools.Property(peer.GetType(), "TrafficStatsGameLevel")?.GetValue(peer);
			} catch {
				_stats = null;
			}
		}

		private static void DisablePhotonStats() {
			if (!_statsTried) return;
			_statsTried = false;
			_stats = null;
			try {
				LoadBalancingPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
				if (peer != null) peer.TrafficStatsEnabled = false;
			} catch { }
		}

		/// <summary>
		/// Returns -1 when the stats object or the property is missing, or the value cannot be
		/// converted.
		/// </summary>
		private static long PhotonCount(string name) {
			try {
				if (_stats == null) return -1L;
				object v = AccessTools.Property(_stats.GetType(), name)?.GetValue(_stats);
				return v == null ? -1L : Convert.ToInt64(v);
			} catch {
				return -1L;
			}
		}
	}
}
