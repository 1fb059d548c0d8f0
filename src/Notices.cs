using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG {
	/// <summary>One of the things a player needs to act on. Code that needs the attention posts one of these
	/// into the channel, or reports it from a provider, and whatever draws notices reads the shared list.</summary>
	internal sealed class ActionNotice {
		public string Id = "";
		public string Title = "";
		public string Detail = "";
		/// <summary>Which tab the notice belongs to; counted and looked up per tab.</summary>
		public string Tab = "";
		public string Anchor = "";
		public string Short = "";
		public NoticeKind Kind = NoticeKind.Choice;
		/// <summary>Real time when it stops being worth saying, or -1 for "until it is dealt with".</summary>
		public float EndsAt = -1f;
		public int Responded = -1;
		public int Total = -1;

		/// <summary>Local time at which the channel first saw the notice.</summary>
		public float Since;
		public bool Bannered;
		public bool FinalReminded;

		public bool Important => Kind >= NoticeKind.Urgent;
		public bool IsVote => Kind == NoticeKind.Vote;
	}

	/// <summary>One place that collects everything that wants an answer from the player. Systems either post
	/// notices directly or register a provider that reports its current notices on every refresh; the
	/// merged, sorted result is kept in <see cref="Active"/>.</summary>
	internal static class Notices {
		public delegate void Provider(List<ActionNotice> into);

		/// <summary>Providers are registered by the module that owns the thing, once, at startup.</summary>
		public static void Register(Provider p) {
			if (!Providers.Contains(p)) Providers.Add(p);
			Dirty = true;
		}

		public static void Post(ActionNotice n) {
			if (n == null || n.Id == "") return;
			Posted[n.Id] = n;
			Dirty = true;
		}
		public static void Clear(string id) { if (Posted.Remove(id)) Dirty = true; }

		/// <summary>Marks a notice as dealt with, so it stays hidden even while a provider keeps reporting it.</summary>
		public static void Acted(string id) { ActedIds.Add(id); Dirty = true; }
		/// <summary>Marks every active notice with this anchor as dealt with.</summary>
		public static void ActedOn(string anchor) {
			foreach (ActionNotice n in Active) if (n.Anchor == anchor) ActedIds.Add(n.Id);
			Dirty = true;
		}

		/// <summary>Something it watches has changed outside a post or a provider (say, the map): ask again now.</summary>
		public static void Poke() { Dirty = true; }

		/// <summary>Forgets every posted, answered and expired notice.</summary>
		public static void Reset() {
			Posted.Clear(); ActedIds.Clear(); ExpiredIds.Clear(); ActiveById.Clear(); Active.Clear();
			Version++; Dirty = true;
		}

		public static ActionNotice Top => Active.Count > 0 ? Active[0] : null;
		public static ActionNotice TopImportant => Active.Count > 0 && Active[0].Important ? Active[0] : null;
		public static int CountForTab(string tab) { int n = 0; foreach (ActionNotice a in Active) if (a.Tab == tab) n++; return n; }
		public static ActionNotice TopForTab(string tab) { foreach (ActionNotice a in Active) if (a.Tab == tab) return a; return null; }
		public static bool HasAnchor(string anchor) { foreach (ActionNotice a in Active) if (a.Anchor == anchor) return true; return false; }
		public static int ImportantCount { get { int n = 0; foreach (ActionNotice a in Active) if (a.Important) n++; return n; } }

		private static readonly List<Provider> Providers = new List<Provider>();
		private static readonly Dictionary<string, ActionNotice> Posted = new Dictionary<string, ActionNotice>();
		private static readonly HashSet<string> ActedIds = new HashSet<string>();
		private static readonly HashSet<string> ExpiredIds = new HashSet<string>();
		private static readonly Dictionary<string, ActionNotice> ActiveById = new Dictionary<string, ActionNotice>();
		private static readonly List<ActionNotice> Scratch = new List<ActionNotice>();
		private static readonly HashSet<string> SeenIds = new HashSet<string>();

		/// <summary>The current answer: most urgent first, then oldest first. Version goes up whenever a
		/// refresh finds the list or any notice's shown content changed.</summary>
		public static int Version { get; private set; }
		public static readonly List<ActionNotice> Active = new List<ActionNotice>();

		public static bool Dirty { get; private set; } = true;

		/// <summary>Asks every provider again, merges in posted notices and rebuilds the active list.
		/// <c>arrived</c> receives notices seen for the first time; <c>closed</c> receives notices that expired
		/// and votes that disappeared without being answered.</summary>
		public static void Refresh(float now, List<ActionNotice> arrived, List<ActionNotice> closed) {
			Dirty = false;
			arrived.Clear(); closed.Clear(); Scratch.Clear();
			foreach (Provider p in Providers) {
				try { p(Scratch); }
				catch (Exception e) { Plugin.Log.LogWarning("[notices] a provider failed: " + e.GetBaseException().Message); }
			}
			foreach (KeyValuePair<string, ActionNotice> kv in Posted) Scratch.Add(kv.Value);

			bool changed = false;
			SeenIds.Clear();
			List<ActionNotice> live = new List<ActionNotice>(Scratch.Count);
			foreach (ActionNotice n in Scratch) {
				if (n == null || n.Id == "" || !SeenIds.Add(n.Id)) continue;
				if (ExpiredIds.Contains(n.Id) || ActedIds.Contains(n.Id)) continue;
				if (n.EndsAt > 0f && now >= n.EndsAt) {
					// Expired notices are remembered, so a provider that still reports one does not bring it back.
					ExpiredIds.Add(n.Id);
					if (ActiveById.TryGetValue(n.Id, out ActionNotice gone)) closed.Add(gone);
					Posted.Remove(n.Id);
					continue;
				}
				if (ActiveById.TryGetValue(n.Id, out ActionNotice same)) {
					if (same.Title != n.Title || same.Detail != n.Detail || same.Responded != n.Responded
						|| same.Total != n.Total || same.Short != n.Short || Mathf.Abs(same.EndsAt - n.EndsAt) > 0.5f
						|| same.Tab != n.Tab) changed = true;
					n.Since = same.Since; n.Bannered = same.Bannered; n.FinalReminded = same.FinalReminded;
				} else {
					n.Since = now;
					arrived.Add(n);
					changed = true;
				}
				live.Add(n);
			}
			foreach (KeyValuePair<string, ActionNotice> kv in ActiveById) {
				if (SeenIds.Contains(kv.Key) && !ActedIds.Contains(kv.Key) && !ExpiredIds.Contains(kv.Key)) continue;
				changed = true;
				ActionNotice gone = kv.Value;
				if (gone.IsVote && !ActedIds.Contains(kv.Key) && !closed.Contains(gone) && !SeenIds.Contains(kv.Key)) closed.Add(gone);
			}
			ActedIds.RemoveWhere(id => !SeenIds.Contains(id) && !Posted.ContainsKey(id));
			ExpiredIds.RemoveWhere(id => !SeenIds.Contains(id));
			live.Sort((a, b) => a.Kind != b.Kind ? ((int)b.Kind).CompareTo((int)a.Kind) : a.Since.CompareTo(b.Since));
			ActiveById.Clear();
			foreach (ActionNotice n in live) ActiveById[n.Id] = n;
			if (!changed && live.Count == Active.Count) for (int i = 0; i < live.Count; i++) if (live[i].Id != Active[i].Id) { changed = true; break; }
			Active.Clear(); Active.AddRange(live);
			if (changed) Version++;
		}
	}
}
