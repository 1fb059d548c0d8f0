/*
 * Draws the host's apply dialog, the crew vote rows and panels, the spectator uplink, the Lab
 * Network picker and the gear trade lists, and supplies the research stat multipliers. A
 * once-per-second tick runs the host-only crew and trade checks and lets a stale trade lapse. Crew
 * state syncs raise vote popups and invalidate the cached crew text that the shop page draws.
 * Local votes, uplinks and borrow requests are sent through Net. Replies come back through
 * OnUplinkC and OnBorrowListC, which fill the per-sender throttle map and the borrow option list
 * that the picker later reads.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

/// <summary>Client UI + localVisual combat juice. The menu window is drawn from code.</summary>
internal sealed partial class RpgRuntime
{
	/// <summary>The host's confirm dialog: lists the pending setting changes and applies them.</summary>
	private void DrawHostApplyDialog(Rect win)
	{
		float pad = S4;
		// Width is at least 760, grows with the font multiplier capped at 1.4 (at most 1064), and
		// never exceeds the window minus 40; for example, _fontMul 1.2 gives 912, but an 800-wide
		// window cuts it to 760.
		float w = Mathf.Min(Mathf.Max(760f, 760f * Mathf.Min(_fontMul, 1.4f)), win.width - 40f);
		float inner = w - 2f * pad;
		var list = new System.Text.StringBuilder();
		int shown = 0;
		foreach (KeyValuePair<ConfigEntryBase, object> p in _hostPending)
		{
			// Lists at most 18 entries, then adds one "more" line; when the count
			// equals 18 exactly, the loop ends first and no note is added.
			if (shown++ >= 18)
			{
				list.Append($"  ...and {_hostPending.Count - 18} more\n");
				break;
			}
			// Each row shows the entry's current serialized value, then the pending value as TOML,
			// then when the change takes effect.
			list.Append("  • <b>" + Spaced(p.Key.Definition.Key) + "</b>: " + p.Key.GetSerializedValue() + " → " + HostSettings.TomlOf(p.Key, p.Value)
				+ "  <color=#9a9ca0>(" + HostSettings.TimingLabel(HostSettings.EffectiveTiming(p.Key)) + ")</color>\n");
		}
		// A negative result means the pending set matches no preset, so no difficulty heading is
		// shown.
		int preset = DifficultyPresets.PendingPreset(_hostPending);
		string head = preset >= 0 ? "<b>Difficulty: " + DifficultyPresets.Names[preset] + "</b>\n" : "";
		string intro = Game.IsMultiplayer() ? "These go to every player in the lobby and are saved to your config:\n" : "Saved to your config:\n";
		string body = head + intro + list.ToString();
		float titleH = LineH(_title);
		// The body is capped at the window height minus 200 so the box stays on screen; longer
		// text is clipped by the label rect.
		float bodyH = Mathf.Min(TextH(body, _body, inner), win.height - 200f);
		float h = 2f * pad + titleH + 8f + bodyH + 16f + BtnH;
		Rect box = new(win.x + (win.width - w) / 2f, win.y + (win.height - h) / 2f, w, h);
		Fill(win, new Color(0f, 0f, 0f, 0.55f));
		Fill(box, ClassTheme.Cur.Panel);
		Fill(new Rect(box.x, box.y, box.width, 3f), Accent);
		Border(box, ClassTheme.Cur.Line, 1f);
		ShadowLabel(new Rect(box.x + pad, box.y + pad, inner, titleH + 2f),
			$"APPLY {_hostPending.Count} CHANGE{(_hostPending.Count == 1 ? "" : "S")}?", _title, Accent, 3f);
		Label(new Rect(box.x + pad, box.y + pad + titleH + 8f, inner, bodyH + 2f), body, _body);
		float bw = (inner - 8f) / 2f;
		Rect apply = new(box.x + pad, box.yMax - pad - BtnH, bw, BtnH);
		// Focus moves to Apply once, on the first repaint, so later frames don't pull focus back
		// from what the player selected.
		if (!_dialogFocusSet && Event.current.type == EventType.Repaint)
		{
			_focusKey = KeyFor(apply);
			_dialogFocusSet = true;
		}
		// Apply stays disabled during a transition or while a level is loading.
		bool busy = _transitioning || (Game.InLevel() && Game.IsLoading());
		if (Btn(apply, "Apply", !busy))
		{
			// The pending map is copied because it is cleared before HostSettings.Apply runs; the
			// return below skips drawing Cancel on this frame.
			var changes = new Dictionary<ConfigEntryBase, object>(_hostPending);
			_hostPending.Clear();
			CloseDialog(DialogChoice.Cancel);
			HostSettings.Apply(changes);
			HostSearchDirty();
			_presetApplied = true;
			PresetNote($"Applied {changes.Count} change{(changes.Count == 1 ? "" : "s")}"
				+ (HostSettings.Scheduled > 0 ? " - some wait for the next level / run" : ""), true, 4f);
			return;
		}
		if (Btn(new Rect(apply.xMax + 8f, apply.y, bw, BtnH), "Cancel", true))
			CloseDialog(DialogChoice.Cancel);
	}

	private void TickResearchC(PlayerAvatar local)
	{
		// Unscaled time keeps the one-second cadence independent of the game's time scale.
		float now = Time.unscaledTime;
		if (now < _crewNextTick) return;
		_crewNextTick = now + 1f;
		// Only the master client runs the crew check and the trade tick.
		if (Game.IsMaster())
		{
			PatchGuard.Run("research crew", ResearchCrew.HostCheck);
			PatchGuard.Run("gear trade", HostTradeTick);
		}
		// the gift rider lapses
		if (_tradeState != 0 && now > _tradeUntil + 10f)
			ClearTrade();
	}

	// level start: names and uplinks are per level
	private void ResearchLevelStartClientC() => ClearTrade();

	// ---- Stat hooks ----
	/// <summary>XP multiplier from Research Crew bonuses.</summary>
	private float ResearchXpMultC()
	{
		// Bonuses multiply together: quick_study and study_hall give 1.1 × 1.06 = 1.166, and a
		// physicist whose study_group value is 50 is clamped to 30 for another × 1.3, about 1.516.
		float m = 1f;
		if (RunShape.Has("quick_study")) m *= 1.1f;
		if (ResearchCrew.HasDrill("study_hall")) m *= 1.06f;
		string cls = CurrentId;
		if (cls == "physicist" || cls == "appraiser")
		{
			PlayerAvatar me = Game.LocalPlayer();
			if (me != null && Synergies.Has(me, "study_group"))
				m *= 1f + Mathf.Clamp(Synergies.V("study_group"), 0f, 30f) / 100f;
		}
		return m;
	}

	/// <summary>Damage received multiplier from synergies / crew drills (us taking damage).</summary>
	private float ResearchDamageMultC(PlayerAvatar me, string c)
	{
		float m = 1f;
		// iron_wall is clamped to at most a 20% cut; a warden with a value of 25 takes 0.8 of the
		// damage.
		if (c == "warden" || c == "juggernaut")
			if (Synergies.Has(me, "iron_wall")) m *= 1f - Mathf.Clamp(Synergies.V("iron_wall"), 0f, 20f) / 100f;
		if (ResearchCrew.HasDrill("tight_formation"))
		{
			Vector3 p = me.transform.position;
			// Squared distances are compared against 64, and the break applies the 6% cut once no
			// matter how many living teammates are within 8 units; with iron_wall this gives 0.8 ×
			// 0.94 = 0.752.
			foreach (PlayerAvatar o in Game.Players())
				if (o != null && o != me && Game.IsAlive(o) && (o.transform.position - p).sqrMagnitude <= 8f * 8f)
				{ m *= 0.94f; break; }
		}
		return m;
	}

	/// <summary>Shop re-buy cooldown multiplier.</summary>
	private float ResearchCooldownMultC(string cls)
	{
		float m = 1f;
		// quick_patch is capped at 30% off, and quick_draw multiplies by 0.94, so both together
		// give 0.7 × 0.94 = 0.658.
		if (cls == "medic" || cls == "scout")
		{
			PlayerAvatar me = Game.LocalPlayer();
			if (me != null && Synergies.Has(me, "quick_patch"))
				m *= 1f - Mathf.Clamp(Synergies.V("quick_patch"), 0f, 30f) / 100f;
		}
		if (ResearchCrew.HasDrill("quick_draw")) m *= 0.94f;
		return m;
	}

	// ---- Research Crew ----
	/// <summary>Crew-state sync.</summary>
	public void OnCrewStateC(ResearchCrew.State old, ResearchCrew.State s)
	{
		NoteCrewResults(old, s);
		_resCrewFor = null;               // refresh the text
		// a fresh crew-drill panel to vote on
		if (s.DrillFor != 0 && s.DrillFor != old.DrillFor && s.DrillOffer.Length != 0)
			Notify(PopupKind.Other, $"Crew level {s.DrillFor}: vote on a crew drill (Shop tab)",
				new Color(0.45f, 0.85f, 1f), "crewdrill");
		// The sponsor popup fires only when offers first appear and no sponsor is chosen yet.
		if (s.Sponsor == "" && s.SponsorOffer.Length != 0 && old.SponsorOffer.Length == 0)
			Notify(PopupKind.Other, "Sponsors: vote on the run's sponsor (Shop tab)",
				new Color(1f, 0.82f, 0.4f), "sponsor");
	}

	/// <summary>Appends the drill / sponsor panels to the vote list while the vote is open: every client votes.</summary>
	private void BuildVoteRowsC(bool inLevel, int players)
	{
		// Vote rows exist only between levels and only while research is on.
		if (inLevel || !Research.On) return;
		ResearchCrew.State cs = ResearchCrew.Cur;
		if (cs.DrillFor != 0 && cs.DrillOffer.Length != 0)
		{
			// A negative index means no vote yet; an index past the offer length shows no pick and
			// leaves the row saying "Change".
			bool unset = ResearchCrew.MyDrillVote < 0;
			string pick = unset || ResearchCrew.MyDrillVote >= cs.DrillOffer.Length ? ""
				: ResearchCrew.DrillName(cs.DrillOffer[ResearchCrew.MyDrillVote]);
			_voteRows.Add(new VoteRow
			{
				Id = "drill", Col = DrillCol, Mine = unset, Btn = unset ? "Vote" : "Change",
				Text = $"<b>CREW DRILL (CREW LEVEL {cs.DrillFor})</b>  {cs.DrillVotes}/{players} voted"
				     + (pick != "" ? $"  <color=#9a9ca0>· your vote: {pick}</color>" : ""),
			});
		}
		if (cs.Sponsor == "" && cs.SponsorOffer.Length != 0)
		{
			bool unset = ResearchCrew.MySponsorVote < 0;
			string pick = unset || ResearchCrew.MySponsorVote >= cs.SponsorOffer.Length ? ""
				: ResearchCrew.SponsorName(cs.SponsorOffer[ResearchCrew.MySponsorVote]);
			_voteRows.Add(new VoteRow
			{
				Id = "sponsor", Col = SponsorCol, Mine = unset, Btn = unset ? "Vote" : "Change",
				Text = $"<b>SPONSOR VOTE</b>  {cs.SponsorVotes}/{players} voted"
				     + (pick != "" ? $"  <color=#9a9ca0>· your vote: {pick}</color>" : ""),
			});
		}
	}

	/// <summary>The name + effect text of a drill / sponsor vote card.</summary>
	private string CrewOptionText(bool drill, string id)
	{
		if (drill)
		{
			ResearchCrew.Drill d = ResearchCrew.DrillDef(id);
			// An unknown drill id falls back to showing the raw id.
			return d == null ? id : $"<b>{d.Name}</b>\n{d.Desc}";
		}
		// The sponsor goal target depends on the current player count; the payout is 150 × the
		// sponsor multiplier, rounded, so a multiplier of 1.5 shows 225 through Scrap.Price.
		int target = ResearchCrew.TargetFor(id, Game.Players().Count);
		float sMult = ResearchCrew.SponsorMult(id);
		return $"<b>{ResearchCrew.SponsorName(id)}</b>\n{ResearchCrew.SponsorGoal(id, target)}"
			+ $"\n<color=#9a9ca0>Pays {Scrap.Price(Mathf.RoundToInt(150f * sMult))} each and Research Data at the run's end (half at half way).</color>";
	}

	/// <summary>The shop's pinned vote panel for the research crew: a drill offer after level 3/6/9, the sponsor vote before the run.</summary>
	private float DrawVotePanelC(Rect area, float y, string which)
	{
		ResearchCrew.State cs = ResearchCrew.Cur;
		bool drill = which == "drill";
		string[] offer = drill ? cs.DrillOffer : cs.SponsorOffer;
		// Nothing is drawn inside a level, with no offers, for a drill when DrillFor is 0, or for
		// the sponsor once one is chosen.
		if (Game.InLevel() || offer.Length == 0 || (drill ? cs.DrillFor == 0 : cs.Sponsor != ""))
			return y;
		Color col = drill ? DrillCol : SponsorCol;
		float inner = area.width - 24f;
		int n = Mathf.Min(3, offer.Length);
		float gap = 4f;
		// At most three cards share the width after 4-pixel gaps; an inner width of 600 gives (600
		// − 8) / 3 ≈ 197.3 per card.
		float cw = (inner - (n - 1) * gap) / n;
		float bodyH = 0f;
		// The tallest card text sets the height of every card so their vote buttons line up.
		for (int i = 0; i < n; i++) bodyH = Mathf.Max(bodyH, TextH(CrewOptionText(drill, offer[i]), _small, cw - 24f));
		float panelH = 24f + LineH(_h2) + 4f + LineH(_small) + 4f + bodyH + BtnH + 36f;
		Rect ch = new(area.x, y, area.width, panelH);
		Fill(ch, Color.Lerp(ClassTheme.Cur.Panel, col * 0.3f, 0.25f));
		Border(ch, col, 2f);
		float cy = ch.y + 12f, cx = ch.x + 12f;
		ShadowLabel(new Rect(cx, cy, inner, LineH(_h2) + 2f),
			drill ? $"CREW LEVEL {cs.DrillFor}: PICK A CREW DRILL" : "PICK THE RUN'S SPONSOR", _h2, col, 2f);
		cy += LineH(_h2) + 4f;
		int voted = drill ? cs.DrillVotes : cs.SponsorVotes;
		string effect = drill ? "The drill is a team rule for the rest of the run." : "The sponsor's goal runs all run and pays out when the run ends.";
		Label(new Rect(cx, cy, inner, LineH(_small) + 2f),
			$"<color=#9a9ca0>{voted}/{Mathf.Max(1, Game.Players().Count)} voted; decided when everyone has, or when the next level starts. {effect}</color>", _small);
		cy += LineH(_small) + 4f;
		int mine = drill ? ResearchCrew.MyDrillVote : ResearchCrew.MySponsorVote;
		for (int i = 0; i < n; i++)
		{
			Rect o = new(cx + i * (cw + gap), cy, cw, bodyH + BtnH + 36f);
			// The selected card is the one whose index matches the stored local vote.
			bool sel = mine == i;
			Box(o, sel, false, false);
			if (sel) Border(o, col, 2f);
			Label(new Rect(o.x + 12f, o.y + 12f, o.width - 24f, bodyH + 2f), CrewOptionText(drill, offer[i]), _small);
			Rect b = new(o.x + 12f, o.yMax - 12f - BtnH, o.width - 24f, BtnH);
			if (Btn(b, sel ? "Your vote" : "Vote", !sel))
			{
				// The local index is stored before sending, so the card shows "Your vote" at once;
				// the message carries 0 for a drill with its crew level, or 1 for the sponsor with
				// level 0.
				if (drill) ResearchCrew.MyDrillVote = i; else ResearchCrew.MySponsorVote = i;
				Net.SendCrewVote(drill ? 0 : 1, drill ? cs.DrillFor : 0, i);
				_shopVote = "";   // re-prompt the distribution
				MenuSound(UiSound.Confirm);
			}
		}
		return ch.yMax + 8f;
	}

	/// <summary>Research: uplink a monster/valuable the local dead player is looking at; teammates see a timed marker.</summary>
	private bool TrySpectatorPingC()
	{
		PlayerAvatar me = Game.LocalPlayer();
		// Returns false only when the uplink doesn't apply (alive, not researched, or outside a
		// loaded level); every later path returns true, even when nothing is sent.
		if (me == null || Game.IsAlive(me) || !Research.Has("spectator_uplink") || !Game.InLevel() || Game.IsLoading()) return false;
		float now = Time.time;
		if (now < _uplinkNext) { Toast($"Uplink ready in {_uplinkNext - now:0} s", Color.gray, 1.5f); return true; }
		Camera cam = Camera.main;
		if (cam == null) return true;
		Vector3 eye = cam.transform.position, fwd = cam.transform.forward;
		int kind = -1;
		Vector3 at = Vector3.zero;
		// Starting best at 8 means only targets within 8 degrees of the view can be chosen, and
		// the closest angle wins.
		float best = 8f, val = 0f;          // degrees; off-axis beyond this is not what the player is looking at
		foreach (EnemyHealth eh in Game.LivingEnemies())
		{
			if (eh == null) continue;
			// Monsters are aimed half a unit above their transform position.
			Vector3 p = eh.transform.position + Vector3.up * 0.5f;
			float ang = UplinkAngle(eye, fwd, p);
			if (ang < best && UplinkVisible(eye, p, eh.transform)) { best = ang; kind = 0; at = p; }
		}
		foreach ((ValuableObject vo, float value) in Game.Valuables())
		{
			if (vo == null) continue;
			Vector3 p = vo.transform.position;
			// With the 1° bias, a valuable at 3° scores 4°, so a monster at 3.5° still wins.
			float ang = UplinkAngle(eye, fwd, p) + 1f;     // be a touch biased toward monsters
			if (ang < best && UplinkVisible(eye, p, vo.transform)) { best = ang; kind = 1; at = p; val = value; }
		}
		if (kind < 0) { Toast("Uplink: aim the view at a monster or a valuable", Color.gray, 2f); return true; }
		// The 4-second cooldown is set only when a target is actually marked.
		_uplinkNext = now + 4f;
		string label = kind == 0 ? "MONSTER" : $"VALUABLE ${val:N0}";
		OnUplinkC(Game.ActorNumber(me), kind, at, label);            // local too (so you see your own ping)
		Net.SendUplink(kind, at, label);
		Toast("Uplink: marked for the team", ResTeal, 1.5f);
		return true;
	}

	private static float UplinkAngle(Vector3 eye, Vector3 fwd, Vector3 pos)
	{
		Vector3 d = pos - eye;
		float dist = d.magnitude;
		// Targets closer than 0.5 or farther than 45 units return 999, which can never beat the
		// 8-degree threshold.
		if (dist < 0.5f || dist > 45f) return 999f;
		return Vector3.Angle(fwd, d);
	}

	/// <summary>Not something across an obvious wall (shields big bosses etc., but no wallhack through level).</summary>
	private static bool UplinkVisible(Vector3 eye, Vector3 pos, Transform target)
	{
		Vector3 d = pos - eye;
		float dist = d.magnitude;
		// A target at the eye counts as visible, and the early return avoids dividing by a zero
		// distance.
		if (dist < 0.01f) return true;
		if (Physics.Raycast(eye, d / dist, out RaycastHit hit, dist, ~4, QueryTriggerInteraction.Ignore))
		{
			// A hit within 1.5 units of the target, on the target's own root, or on a player
			// avatar doesn't block; any other nearer hit hides the target.
			if (hit.distance < dist - 1.5f && hit.transform.root != target.root
				&& (hit.collider == null || hit.collider.GetComponentInParent<PlayerAvatar>() == null))
				return false;
		}
		return true;
	}

	internal void OnUplinkC(int sender, int kind, Vector3 pos, string label)
	{
		// Pings are dropped outside a level or while loading.
		if (!Game.InLevel() || Game.IsLoading()) return;
		// only pings from dead senders count; 2 s throttle per sender
		PlayerAvatar v = null;
		// The actor number is resolved to an avatar; pings from unknown senders are ignored.
		foreach (PlayerAvatar p in Game.Players()) if (p != null && Game.ActorNumber(p) == sender) { v = p; break; }
		if (v == null || Game.IsAlive(v)) return;
		float now = Time.time;
		// The throttle is kept per sender in _uplinkLast; the local call also passes through it,
		// and the 4-second send cooldown keeps it under the 2-second limit.
		if (_uplinkLast.TryGetValue(sender, out float last) && now - last < 2f) return;
		_uplinkLast[sender] = now;
		Color col = kind == 0 ? UplinkMonster : UplinkValuable;
		string who = Game.Get<string>(v, "playerName", "?");
		// The mark key includes the sender, and the label names the sender, falling back to "?".
		AddWorldMark("uplink:" + sender, pos + Vector3.up * 0.4f, $"{label} ({who})", col, 10f);
		ClassFx.Show(pos, 1.1f, 4f, col, 1f, false);
	}

	/// <summary>Research vignette for a dead player's spectate view.</summary>
	private void DrawResearchHudC(float vw, float vh)
	{
		// Drawn only on repaint, only with the menu closed and inside a level.
		if (Event.current.type != EventType.Repaint || _menuOpen || !Game.InLevel()) return;
		PlayerAvatar me = Game.LocalPlayer();
		if (me == null || Game.IsAlive(me) || !Research.Has("spectator_uplink")) return;
		float cd = _uplinkNext - Time.time;
		// Shows a countdown while cooling down, otherwise the prompt with the bound ability key.
		string txt = cd > 0 ? $"Uplink ready in {cd:0} s" : $"[{KeyName(Plugin.Cfg.AbilityKey.Value)}] Uplink: mark the monster or valuable you look at";
		float th = LineH(_smallCenter) + 2f;
		ShadowLabel(new Rect(0, vh * 0.74f, vw, th), txt, _smallCenter, ResTeal, 1f);
	}

	/// <summary>Host -> us: the Lab Network picker's options ("effect|pid,pid2").</summary>
	internal void OnBorrowListC(string[] list)
	{
		_borrowOpts.Clear();
		// The reply flag is set even for an empty list, so the picker switches from "Asking" to
		// the no-options note.
		_borrowGot = true;
		HashSet<string> seen = new();
		foreach (string row in list)
		{
			if (row == null) continue;
			int sep = row.IndexOf('|');
			// Rows without a '|' separator are skipped.
			if (sep < 0) continue;
			string effect = row.Substring(0, sep);
			foreach (string id in row.Substring(sep + 1).Split(','))
			{
				ResearchDef d = Research.Def(id);
				// Keeps only known, built "you"-scope unlocks that aren't researched yet, excludes
				// lab_network and parallel_lab, and keeps the first row that offers an id.
				if (d == null || d.scope != "you" || !d.built || Research.Done(id) || id == "lab_network" || id == "parallel_lab" || !seen.Add(id)) continue;
				// At most 12 options are kept, and each effect is truncated to 24 characters.
				if (_borrowOpts.Count < 12) _borrowOpts.Add((id, effect.Length > 24 ? effect.Substring(0, 24) : effect));
			}
		}
	}

	/// <summary>The Research tab's middle: Lab Network (borrow a unique a teammate has researched, once per run).</summary>
	private float DrawResearchTabC(Rect area, float y)
	{
		// The block is hidden until lab_network is researched.
		if (!Research.Done("lab_network")) return y;
		ResearchSave me = Research.Mine;
		float th = LineH(_small) + 2f;
		if (ResearchCrew.BorrowedThisRun)
		{
			// The borrowed unlock's name falls back to its id when no definition exists.
			Label(new Rect(area.x, y, area.width, th), $"<b>LAB NETWORK:</b> borrowed <color=#40f2d9>{Research.Def(me.borrowId)?.name ?? me.borrowId}</color> for this run.", _small);
			return y + th + 4f;
		}
		// An empty RunId means no run is active, so only the explanation is shown.
		if (RunInfo.RunId == "")
		{
			Label(new Rect(area.x, y, area.width, th), "<b>LAB NETWORK:</b> <color=#9a9ca0>once per run, borrow a personal unlock a teammate has researched (in a run).</color>", _small);
			return y + th + 4f;
		}
		float bw = Mathf.Min(area.width, 460f * _fontMul);
		if (!_borrowOpen)
		{
			if (Btn(new Rect(area.x, y, bw, BtnH), "Lab Network: borrow a teammate's unlock", true))
			{
				// Opening the picker clears stale options, records the ask time and requests the
				// list; the host's answer arrives through OnBorrowListC.
				_borrowOpen = true;
				_borrowGot = false;
				_borrowOpts.Clear();
				_borrowAskedAt = Time.unscaledTime;
				Net.SendBorrowAsk();
				MenuSound(UiSound.Click);
			}
			return y + (BtnH + 4f);
		}
		// The picker: scrolling gray text would be unreadable, so list the known candidates as buttons.
		const float closeW = 160f;
		float btH = BtnH;
		// Close button sits on the right; the prompt gets the rest.
		float cw = Mathf.Min(closeW * _fontMul, area.width / 4f);
		Label(new Rect(area.x, y + (btH - LineH(_small)) / 2f, area.width - cw - 4f, th),
			"<b>LAB NETWORK:</b> pick one personal unlock to use for the rest of this run (once per run).", _small);
		if (Btn(new Rect(area.xMax - cw, y, cw, btH), "Close", true)) { _borrowOpen = false; MenuSound(UiSound.Back); }
		y += BtnH + 4f;
		if (_borrowOpts.Count == 0)
		{
			// Within 5 seconds of asking with no reply, the note says the host is being asked;
			// after that, it reports that there are no options.
			string note = !_borrowGot && Time.unscaledTime - _borrowAskedAt < 5f ? "Asking the host..." : "No teammate has a finished personal unlock you don't have yet.";
			Label(new Rect(area.x, y, area.width, th), "<color=#9a9ca0>" + note + "</color>", _small);
			return y + th + 4f;
		}
		float x = area.x;
		foreach ((string id, string effect) in _borrowOpts)
		{
			ResearchDef d = Research.Def(id);
			if (d == null) continue;
			string label = d.name + " (" + effect + ")";
			// The width is measured on the upper-cased label with a "> " prefix plus 24 pixels,
			// and is capped at the area width.
			float bw2 = Mathf.Min(area.width, TextW("> " + label.ToUpperInvariant(), _btn) + 24f);
			// Buttons wrap to a new row when they would overflow, but the first button in a row is
			// always placed.
			if (x > area.x && x + bw2 > area.xMax) { x = area.x; y += BtnH + 4f; }
			if (Btn(new Rect(x, y, bw2, BtnH), label, true))
			{
				// These values are copied into locals so the confirm callback holds this button's
				// values.
				string pid = id;
				string pname = d.name;
				string peffect = d.unlock;
				AskConfirm("BORROW " + pname.ToUpperInvariant() + "?",
					peffect + "\n\nYou can use it until this run ends. Lab Network borrows once per run, so this is your pick for the run.",
					"Borrow", () =>
					{
						// Lab Network borrows once per run: mark the borrow for this run in my research save.
						ResearchSave me2 = Research.Mine;
						// Rechecked when confirming, because a borrow may have happened or the run
						// may have ended while the dialog was open.
						if (ResearchCrew.BorrowedThisRun || RunInfo.RunId == "") return;
						me2.borrowId = pid;
						me2.borrowRun = RunInfo.RunId;
						// The borrow is saved at once so the once-per-run limit is stored under
						// this run id.
						Account.MarkDirty();
						Account.SaveNow();
						_borrowOpen = false;
						Plugin.Log.LogInfo($"[research] Lab Network: borrowed {pid} for run {RunInfo.RunId}.");
						Toast($"Lab Network: {pname} borrowed for this run", ResTeal, 3f);
						MenuSound(UiSound.Confirm);
					}, false);
			}
			x += bw2 + 4f;
		}
		return y + BtnH + 4f;
	}
	/// <summary>Anything the shop's research page shows: crew, exchange, or an open trade dialog.</summary>
	private bool ShopResearchAnyC()
		=> Research.On && (Research.Has("gear_exchange") || _tradeState == 1
			|| ResearchCrew.Cur.Drills.Length != 0 || ResearchCrew.Cur.Sponsor != "");
	/// <summary>The Research page's crew block: sponsor + chosen drills.</summary>
	private string ResCrewText()
	{
		ResearchCrew.State cs = ResearchCrew.Cur;
		// The cache is keyed by reference: the text is rebuilt only when ResearchCrew.Cur is a
		// different object, or after OnCrewStateC nulls _resCrewFor.
		if (ReferenceEquals(_resCrewFor, cs)) return _resCrewText;
		_resCrewFor = cs;
		var b = new System.Text.StringBuilder();
		if (cs.Sponsor != "")
			b.Append($"<b>SPONSOR:</b> <color=#ffd166>{ResearchCrew.SponsorName(cs.Sponsor)}</color>  {cs.SponsorLine}\n");
		if (cs.Drills.Length != 0)
		{
			b.Append("<b>CREW DRILLS</b>\n");
			foreach (string id in cs.Drills)
			{
				ResearchCrew.Drill d = ResearchCrew.DrillDef(id);
				if (d != null) b.Append($"<color=#73d9ff>{d.Name}</color>: {d.Desc}\n");
			}
		}
		// Trailing newlines are trimmed; with no sponsor and no drills the text is empty, and the
		// shop page then skips the crew box.
		return _resCrewText = b.ToString().TrimEnd('\n');
	}

	/// <summary>The crew goal + exchange blocks of the research page.</summary>
	private float DrawShopResearchC(Rect area, float y)
	{
		string crew = ResCrewText();
		if (crew != "")
		{
			float w = area.width - 24f;
			float h = TextH(crew, _small, w);
			Rect cr = new(area.x, y, area.width, h + 24f);
			Box(cr, false, false, false);
			Label(new Rect(cr.x + 12f, cr.y + 12f, w, h + 2f), crew, _small);
			y = cr.yMax + 8f;
		}
		// The exchange is drawn when gear_exchange is researched, or when _tradeState is 1 even
		// without it.
		if (Research.Has("gear_exchange") || _tradeState == 1)
			y = DrawGearExchange(area, y);
		return y;
	}

	// ---- Gear exchange ----
	private void ClearTrade()
	{
		// Called at level start and when a trade lapses in the tick.
		_tradeState = 0;
		_tradeId = 0;
		_tradeOtherName = "";
		_tradeItemText = "";
	}

	/// <summary>The trade picker's text for an item, cached by uid.</summary>
	private string TradeItemText(GearItem g)
	{
		// The text is cached per uid, and the whole cache is dropped once it holds more than 64
		// entries.
		if (_tradeText.TryGetValue(g.uid, out string t)) return t;
		RarityDef r = Gear.Rarity(g.rarity);
		t = $"<color={r.color}><b>{r.name} {g.name}</b></color> <color=#9a9ca0>({Gear.SlotName(g.slot)})</color>  {Gear.Describe(g)}";
		if (g.unique != "") t += "  <b>UNIQUE</b>";
		if (g.modules != null && g.modules.Length != 0)
		{
			int n = 0;
			// Only non-empty module slots are counted.
			foreach (string m in g.modules) if (!string.IsNullOrEmpty(m)) n++;
			if (n > 0) t += $"  <color=#9a9ca0>+{n} module{(n == 1 ? "" : "s")} (they go with it)</color>";
		}
		if (_tradeText.Count > 64) _tradeText.Clear();
		return _tradeText[g.uid] = t;
	}

	/// <summary>Tradable gear: not equipped, not a starter, not soulbound.</summary>
	private static bool Tradable(RunSave run, GearItem g) => !run.IsEquipped(g) && !Starters.Is(g) && !GearX.Soulbound(g);

	/// <summary>A caption with ‹ value › buttons that cycle idx through count options; returns the next y.</summary>
	private float TradeCycle(Rect area, float y, string label, string value, ref int idx, int count)
	{
		float lw = Mathf.Min(150f * _fontMul, area.width / 4f);
		float h = BtnH;
		float th = LineH(_smallLine) + 2f;
		Label(new Rect(area.x, y + (BtnH - th) / 2f, lw, th), "<b>" + label + "</b>", _smallLine);
		float vx = area.x + lw + 4f;
		// Wraps cyclically: with idx 0 and count 3, "‹" gives 2. Both arrows are disabled when
		// count is 1 or less, and Max(1, count) keeps the modulo off zero.
		if (Btn(new Rect(vx, y, h, BtnH), "‹", count > 1)) { idx = (idx - 1 + count) % Mathf.Max(1, count); MenuSound(UiSound.Tick); }
		// The value field fills the space between the two arrow buttons.
		Rect vr = new(vx + h + 4f, y, area.xMax - vx - 2f * (h + 4f), BtnH);
		Fill(vr, new Color(0, 0, 0, 0.3f));
		Label(new Rect(vr.x + 6f, vr.y + (BtnH - th) / 2f, vr.width - 12f, th), value, _smallLine);
		if (Btn(new Rect(area.xMax - h, y, h, BtnH), "›", count > 1)) { idx = (idx + 1) % Mathf.Max(1, count); MenuSound(UiSound.Tick); }
		return y + BtnH + 4f;
	}

	private void RefreshTradeLists()
	{
		RunSave run = _store.Data;
		_tradeItems.Clear();
		// Lists only inventory gear that passes Tradable.
		foreach (GearItem g in run.inventory) if (g != null && Tradable(run, g)) _tradeItems.Add(g);
		_tradeMates.Clear();
		PlayerAvatar me = Game.LocalPlayer();
		foreach (PlayerAvatar p in Game.Players())
			if (p != null && p != me && Game.ActorNumber(p) > 0) _tradeMates.Add(p);
		// Selections that fall past the rebuilt lists, for example after an item leaves the
		// inventory, reset to the first entry.
		if (_tradeItem >= _tradeItems.Count) _tradeItem = 0;
		if (_tradeMate >= _tradeMates.Count) _tradeMate = 0;
	}
}
