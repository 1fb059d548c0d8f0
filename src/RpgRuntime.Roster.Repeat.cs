/*
 * Draws the in-world class nameplates over other players, the hold-to-show team roster panel, and
 * the spectate caption, and supplies the tab labels, tab dispatch and cached text pieces for the
 * RPG window. The nameplates, team lines and spectate caption each store the Roster.Version they
 * were built from and rebuild only when it changes, so roster text is not rebuilt every frame.
 * Nameplates keep per-actor state in _plates, including a line-of-sight result refreshed at most
 * five times a second. The shop services column measures its own height during Repaint, and the
 * next frame uses that height to decide whether to scroll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
	/// <summary>
	/// Casts one ray toward the target, stopping 0.2 short of it. The shared PlateHits buffer caps
	/// how many hits are seen, and hit order does not matter because any single blocking hit
	/// returns false.
	/// </summary>
	private static bool SightClear(Vector3 from, Vector3 to)
	{
		Vector3 d = to - from;
		float len = d.magnitude;
		// Points under 0.1 apart count as visible, which also keeps the direction from being
		// divided by a near-zero length.
		if (len < 0.1f) return true;
		int n = Physics.RaycastNonAlloc(from, d / len, PlateHits, len - 0.2f, -5, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < n; i++)
		{
			Collider c = PlateHits[i].collider;
			// Null colliders, loose (non-kinematic) rigidbodies and any part of a player avatar
			// never block the view, so a nameplate is not hidden by the player it belongs to.
			if (c == null || (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) || c.GetComponentInParent<PlayerAvatar>() != null) continue;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Runs only on Repaint, and only when the roster has at least two rows. A downed player's
	/// plate is placed over their death head and is skipped while that head is inactive.
	/// </summary>
	private void DrawNameplates(float vw, float vh)
	{
		if (!Plugin.Cfg.Nameplates.Value || Event.current.type != EventType.Repaint || Roster.Rows.Count < 2) return;
		if (!(Game.InLevel() || Game.InShopLevel() || Game.InLobby()) || Game.IsLoading()) return;
		Camera cam = UnityEngine.Camera.main;
		PlayerAvatar me = Game.LocalPlayer();
		if (cam == null || me == null) return;
		EnsureScanTextures();

		// The configured range is clamped to 5 to 60 units before any distance test.
		float range = Mathf.Clamp(Plugin.Cfg.NameplateRange.Value, 5f, 60f);
		float scale = Mathf.Max(0.01f, _lastUiScale);
		bool freeSee = Plugin.Cfg.NameplatesThroughWalls.Value;
		GUIStyle style = ScanStyle();
		float labelH = LineH(style) + 2f;
		// When SeesTeamHealth is set, living players' plates are lifted by a further label height
		// plus a bar-sized gap. Downed plates are not lifted.
		float hpH = SeesTeamHealth ? labelH + 10f * _fontMul + 4f : 0f;
		Vector3 camPos = cam.transform.position;
		float now = Time.unscaledTime;
		foreach (PlayerAvatar p in Game.Players())
		{
			if (p == null || p == me) continue;
			int actor = Game.ActorNumber(p);
			Roster.Row row = Roster.Of(actor);
			if (row == null || row.Class == "") continue;

			bool up = Game.IsAlive(p);
			Vector3 worldPos;
			if (up) worldPos = p.transform.position + Vector3.up * 2.1f;
			else
			{
				PlayerDeathHead head = Game.DeathHead(p);
				if (head == null || !head.gameObject.activeInHierarchy) continue;
				worldPos = head.transform.position + Vector3.up * 0.5f;
			}
			float dist = Vector3.Distance(camPos, worldPos);
			if (dist > range) continue;

			// Plate state is keyed by actor number and is created the first time that actor passes
			// the range test.
			if (!_plates.TryGetValue(actor, out Plate plate)) _plates[actor] = plate = new Plate();
			// The raycast is throttled per plate to once every 0.2 seconds of unscaled time, and
			// the cached Seen value is reused in between. When through-wall plates are on, the
			// raycast is skipped.
			if (!freeSee && now >= plate.NextSight)
			{
				plate.NextSight = now + 0.2f;
				plate.Seen = SightClear(camPos, worldPos);
			}
			if (!freeSee && !plate.Seen) continue;

			// Folds the roster version and the down state into one key. For example, version 7
			// gives 14 when up and 15 when down, so the text rebuilds when either one changes.
			int ver = Roster.Version * 2 + (up ? 0 : 1);
			if (plate.For != ver)
			{
				plate.For = ver;
				plate.Text = ClassName(row.Class) + (row.Level > 0 ? $" Lv {row.Level}" : "") + (up ? "" : " - Down");
				plate.Col = ClassReadable(row.Class);
			}
			Vector3 s = Game.ToScreen(cam, worldPos);
			// A z at or below zero means the point is behind the camera, where the projected x and
			// y are meaningless.
			if (s.z <= 0f) continue;
			// Converts to GUI space by dividing by the UI scale and flipping y, because screen y
			// grows upward and GUI y grows downward.
			float sx = s.x / scale;
			float sy = (Screen.height - s.y) / scale - (up ? hpH : 0f);
			if (sx < 0f || sx > vw || sy < 0f || sy > vh) continue;

			// Fully opaque inside 75% of the range, then fades linearly to zero at the range. With
			// range 20: dist 15 gives 1, dist 17.5 gives 0.5, and dist 20 gives 0.
			float a = 1f - Mathf.Clamp01((dist - range * 0.75f) / (range * 0.25f));
			if (a <= 0.02f) continue;
			_measure.text = plate.Text;
			float width = style.CalcSize(_measure).x + 10f;
			Rect lr = AvoidHud(new Rect(sx - width / 2f, sy - labelH, width, labelH), vw, vh);
			// Labels that land in the top-right region (right of 60% of the width and above 30% of
			// the height) are dropped rather than drawn there.
			if (lr.xMax > vw * 0.6f && lr.y < vh * 0.3f) continue;
			if (BannerShowing && lr.Overlaps(BannerRect(vw, vh))) continue;
			ShadowLabel(lr, plate.Text, style, new Color(plate.Col.r, plate.Col.g, plate.Col.b, a), 2f);
		}
		// Bounds the cache by clearing it when it exceeds 40 entries. Cleared entries are
		// recreated the next time they are used.
		if (_plates.Count > 40) _plates.Clear();
	}

	// Hold the team-panel key (or pad chord) for a roster: every known player with class, level and XP.
	private bool TeamPanelHeld()
	{
		if (!Plugin.Cfg.TeamPanel.Value || _menuOpen || _dialogOpen || Game.IsLoading() || ChatIsOpen() || VanillaPageUp()) return false;
		// The pad chord counts only while a pad is connected. The key is tested against the _held
		// set.
		return _held.Contains(Plugin.Cfg.TeamPanelKey.Value) ||
			(Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadTeamPanelButton.Value));
	}

	private void BuildTeamLines()
	{
		// Records the roster version and sort mode the lines were built for, so DrawTeamPanel
		// rebuilds only when either one changes.
		_teamFor = Roster.Version;
		_teamSort = Plugin.Cfg.TeamPanelSort.Value;
		_teamPanelLines.Clear();
		// Sorts a copy so Roster.Rows keeps its own order. Level sort is descending, with ties
		// broken by case-insensitive name. Any other mode sorts by Join, ascending.
		List<Roster.Row> ordered = new(Roster.Rows);
		if (_teamSort == TeamSort.Level)
			ordered.Sort((a, b) => b.Level != a.Level ? b.Level.CompareTo(a.Level) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
		else
			ordered.Sort((a, b) => a.Join.CompareTo(b.Join));
		foreach (Roster.Row row in ordered)
		{
			// In single-player, every row is marked as the local player.
			bool you = row.Actor == ClassClaims.LocalActor || !Game.IsMultiplayer();
			List<string> bits = new();
			if (row.Mastered) bits.Add("★");
			if (row.Unspent > 0) bits.Add($"+{row.Unspent} pts");
			if (row.Down) bits.Add("DOWN");
			_teamPanelLines.Add(new TeamLine
			{
				Name = row.Name + (you ? " (you)" : ""),
				Self = you,
				Xp = row.Xp,
				Cls = row.Class != ""
					? ClassName(row.Class) + (row.Level > 0 ? $"  Lv {row.Level}" : "")
					: row.Choosing ? "Choosing..." : "No class yet",
				Col = row.Class != "" ? ClassReadable(row.Class) : Neutral,
				Badges = string.Join("  ", bits),
			});
		}
	}

	private string SpectatedLine()
	{
		try
		{
			// The spectated avatar is read from the camera's "player" member. Any failure along
			// the way yields an empty caption.
			PlayerAvatar avatar = SpectateCamera.instance != null
				? Game.Get<PlayerAvatar>(SpectateCamera.instance, "player") : null;
			if (avatar == null) return "";
			Roster.Row row = Roster.Of(Game.ActorNumber(avatar));
			// The cache key joins actor and roster version: actor 3 at version 12 gives "3:12".
			string key = Game.ActorNumber(avatar) + ":" + Roster.Version;
			if (key == _specFor) return _specLine;
			_specFor = key;
			_specLine = row == null ? ""
				: "Spectating " + row.Name + (row.Class != "" ? "  ·  "
					+ ClassName(row.Class) + (row.Level > 0 ? $" Lv {row.Level}" : "") : "");
			return _specLine;
		}
		catch { return ""; }
	}

	// Team list: two columns once there are more than 10 players, rows capped to the room on screen.
	private void DrawTeamPanel(float vw, float vh)
	{
		if (Event.current.type != EventType.Repaint || !TeamPanelHeld() || Roster.Rows.Count == 0) return;
		if (_teamFor != Roster.Version || _teamSort != Plugin.Cfg.TeamPanelSort.Value) BuildTeamLines();
		GUIStyle name = _smallLine;
		float rowH = LineH(name) + 8f * _fontMul;
		float pad = 12f;
		float colW = 440f * _fontMul;
		float bar = 3f * _fontMul;

		string watching = SpectatedLine();
		float headerH = LineH(_hud) + 6f + (watching != "" ? LineH(name) + 4f : 0f);
		int total = _teamPanelLines.Count;
		// Two columns only above 10 players, so exactly 10 still fits in one column.
		int maxCols = total > 10 ? 2 : 1;
		string foot = RunDetailsText();
		// Capped at 60% of the view. With _fontMul 1 and one column: 440 + 24 = 464 wide.
		float colsW = Mathf.Min(vw * 0.6f, maxCols * colW + 2f * pad);  // width that holds the maximum columns
		float panelY = SafeTop((vw - colsW) / 2f, (vw + colsW) / 2f, vw, vh, vh * 0.08f);
		float bottomRoom = vh - panelY - vh * 0.06f;
		// How high the footer + divider need: measured wrapped to the width, so a
		// length change can't get clipped.
		float footH = foot != ""
			? TextH(foot, _small, colsW - 2f * pad) + 8f + 2f
			: 0f;
		// Rows per column that fit between the header and the footer, never below one. For
		// example, bottomRoom 600, header 40, no footer and rowH 30 give (600 - 40 - 24) / 30,
		// floored to 17.
		int per = Mathf.Max(1, Mathf.FloorToInt((bottomRoom - headerH - footH - 2f * pad) / rowH));
		int shown = Mathf.Min(total, per * maxCols);
		// For 13 players in two columns, rows = ceil(6.5) = 7.
		int rows = Mathf.CeilToInt(shown / (float)maxCols);
		// Height fits what's shown, so a short list isn't padded with blank space.
		float panelH = headerH + rows * rowH + footH + 2f * pad;
		// Centred vertically, but never placed above the SafeTop result.
		Rect panel = new((vw - colsW) / 2f, Mathf.Max(panelY, (vh - panelH) / 2f), colsW, panelH);
		Fill(panel, RosterBg);
		Border(panel, Current != null ? ClassReadable(Current.id) : Neutral, 2f);
		ShadowLabel(new Rect(panel.x + pad, panel.y + pad, colsW - 2f * pad, LineH(_hud)),
			$"TEAM   {total} player{(total == 1 ? "" : "s")}", _hud, TextMain, 2f);
		if (watching != "")
			ShadowLabel(new Rect(panel.x + pad, panel.y + pad + LineH(_hud) + 4f,
				colsW - 2f * pad, LineH(name)), watching, name, Accent, 2f);

		float cellW = (colsW - 2f * pad) / maxCols;
		float glyphPad = 10f * _fontMul;
		for (int i = 0; i < shown; i++)
		{
			TeamLine row = _teamPanelLines[i];
			// Fills column-major: with 7 rows, entries 0 to 6 go in the left column and 7 to 12 in
			// the right.
			int col = maxCols == 1 ? 0 : i / rows, rowi = maxCols == 1 ? i : i % rows;
			Rect r = new(panel.x + pad + col * cellW, panel.y + pad + headerH + rowi * rowH, cellW - 8f, rowH);
			if (row.Self) Fill(r, new Color(1f, 1f, 1f, 0.06f));
			Fill(new Rect(r.x, r.y + (rowH - bar - glyphPad) / 2f, glyphPad, glyphPad), row.Col);
			// The name cell is a fixed share of the cell so neither the
			// class column nor the XP bar moves from row to row.
			float nameW = cellW * 0.36f;
			float nameH = rowH - bar - 2f;
			ShadowLabel(new Rect(r.x + glyphPad + 6f, r.y, nameW, nameH), row.Name, name, TextMain, 2f);
			// The badges are measured first, and the class label gets whatever width is left
			// between the name cell and the badges.
			float badgesW = TextW(row.Badges, name) + 4f;
			ShadowLabel(new Rect(r.x + glyphPad + 6f + nameW, r.y, r.width - glyphPad - 6f - nameW - badgesW, nameH),
				row.Cls, name, row.Col, 2f);
			if (row.Badges != "")
				ShadowLabel(new Rect(r.xMax - badgesW, r.y, badgesW, nameH), row.Badges, name, Warn, 2f);
			Rect bar2 = new(r.x + glyphPad + 6f, r.yMax - bar - 2f, r.width - glyphPad - 6f, bar);
			Fill(bar2, new Color(1f, 1f, 1f, 0.12f));
			// The fill width is the bar width times Xp, so Xp acts as a 0-to-1 fraction. A value
			// of 0 draws only the track.
			if (row.Xp > 0f) Fill(new Rect(bar2.x, bar2.y, bar2.width * row.Xp, bar), new Color(row.Col.r, row.Col.g, row.Col.b, 0.9f));
		}

		// Run details go to the bottom of the panel: divider line, then the
		// text, wrapped to the panel's full inner width.
		if (foot != "")
		{
			// footH counts 8 for spacing and 2 for the divider. The text starts 8 below the
			// footer's top, and the divider sits 5 above the text.
			float footY = panel.yMax - pad - footH + 8f;
			Fill(new Rect(panel.x + pad, footY - 4f - 1f, colsW - 2f * pad, 1f), new Color(1f, 1f, 1f, 0.15f));
			Label(new Rect(panel.x + pad, footY, colsW - 2f * pad, footH - 8f), foot, _small);
		}
	}

	/// <summary>
	/// The debug set is used only while DebugAvailable is true.
	/// </summary>
	private string[] TabNames => DebugAvailable ? TabsDebug : TabsBase;

	private string TabLabel(int t)
	{
		string name = TabNames[t];
		// Counts unspent class points, attribute points or pending perk picks for the matching
		// tab. Before RunReady, every count is 0.
		int n = !RunReady ? 0 : name switch
		{
			"Class" => CurrentProgress == null ? 0 : Mathf.Max(0, Leveling.AvailablePoints(CurrentProgress)),
			"Attributes" => Mathf.Max(0, Leveling.AvailableAttributePoints(CurrentProgress, _store.Data)),
			"Perks" => _store.Data.perkPicksPending,
			_ => 0,
		};
		// Number hints "1 " to "9 " are shown only for the first nine tabs, and only when the
		// prompt device is not a connected pad.
		string key = _promptDevice == NavDevice.Pad && Pad.Connected ? "" : t < 9 ? ((t + 1)) + " " : "";
		// A pending vote marker replaces the point count on that tab.
		if (TabHasPending(name)) return key + name + " •";  // someone's unresolved vote here
		return n > 0 ? $"{key}{name} ({n})" : key + name;
	}

	private void DrawRpgTab(Rect win)
	{
		Rect area = _rContent;  // set by DrawDetailsWindow for this frame
		// Resets to the first tab when the tab list has shrunk below the stored index.
		if (_tab >= TabNames.Length) _tab = 0;
		// Recording is on only while the Settings tab is showing and the probe is off.
		SettingsSync.Record = TabNames[_tab] == "Settings" && !_probeOn;
		switch (TabNames[_tab])
		{
			case "Attributes": DrawAttributesTab(area); break;
			case "Gear": DrawGearTab(area); break;
			case "Perks": DrawPerksTab(area); break;
			case "Contracts": DrawContractsTab(area); break;
			case "Votes": DrawVotesTab(area); break;
			case "Shop": DrawShopTab(area); break;
			case "Settings": DrawControlsTab(area); break;
			case "Account": DrawAccountTab(area); break;
			case "Research": DrawResearchTab(area); break;
			case "Host": DrawHostTab(area); break;
			case "Guide": DrawGuideTab(area); break;
			case "Debug": DrawDebugTab(area); break;
		}
	}

	private static string AttrEffects(AttributeDef a, float points)
	{
		List<string> bits = new();
		// Each effect is scaled by the point count. Effects with a negative StatIndex are left
		// out.
		foreach (EffectDef e in a.effects) if (e.StatIndex >= 0) bits.Add(StatInfo.Describe((Stat)e.StatIndex, e.value * points));
		return string.Join(", ", bits);
	}

	// Slow parts of the tab (effect text, summaries) built once and reused: they
	// don't change between frames, and rebuilding them every frame was allocation.
	private string AttrDetail(string part, Func<string> build)
	{
		// The builder runs only on the first request for a key, so a key must name text that stays
		// the same.
		if (!_attrDetail.TryGetValue(part, out string s)) _attrDetail[part] = s = build();
		return s;
	}

	private string AttributeSummary(int pendingTotal, bool busy)
	{
		// With nothing pending, a hint is shown instead of a summary.
		if (pendingTotal == 0) return "<color=#9a9ca0>Choose points with + / - (or left / right), then confirm.</color>";
		List<string> lines = new();
		foreach (AttributeDef a in Plugin.Rpg.attributes)
		{
			int p = AttrPendingOf(a.id);
			if (p > 0) lines.Add($"{a.name} +{p}");
		}
		return (busy ? "<color=#73ff66><b>Applying...</b></color>  " : $"<color=#73ff66><b>{pendingTotal} pending:</b></color>  ") + string.Join(", ", lines);
	}

	// The boxed + / - (or d-pad left/right chip on a pad) beside a value, dimmed
	// when there's nothing to press it on.
	private void DrawGlyph(Rect r, string g, bool enabled)
	{
		Color c = enabled ? GlyphColor(g) : TextMuted;
		Fill(r, new Color(0f, 0f, 0f, 0.6f));
		Border(r, c, 2f);
		ShadowLabel(r, g, _tabStyle, c, 1f);
	}

	private string RespecLabel()
	{
		int cost = Shop.Price(Plugin.Cfg.PriceRespec.Value);
		// A zero price shows the bare label with no scrap cost.
		return cost > 0 ? "Respec " + Scrap.Price(cost) : "Respec";
	}

	// The perk's own effects as text, cached per id:
	// it doesn't depend on the run at all.
	private string PerkFx(PerkDef p)
	{
		// The first request builds and stores the text, and later requests return it unchanged.
		if (_perkFx.TryGetValue(p.id, out string s)) return s;
		List<string> bits = new();
		foreach (EffectDef e in p.effects) if (e.StatIndex >= 0) bits.Add(StatInfo.Describe((Stat)e.StatIndex, e.value));
		_perkFx[p.id] = s = string.Join(", ", bits);
		return s;
	}

	// The services column, scrolling when its content outgrows the area.
	private void DrawShopServices(Rect area)
	{
		float content = _shopContentH;
		// Scrolls when the area is shorter than the height measured on the last Repaint, so a
		// change in content height takes effect one frame later.
		bool scroll = area.height < content;
		if (scroll)
		{
			_shopScroll = BeginScroll(ScrollShop, area, _shopScroll, new Rect(0, 0, ScrollW(area), content));
			area = new Rect(0, 0, ScrollW(area), content);
		}
		float h = DrawShopContent(area);
		if (scroll) EndScroll();
		// Height is recorded only on Repaint, rounded up so a fractional height doesn't make the
		// scroll flicker on and off.
		if (Event.current.type == EventType.Repaint) _shopContentH = Mathf.Ceil(h);
	}
}
