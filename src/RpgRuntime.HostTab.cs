/*
 * Draws two menu flows for the partial RpgRuntime MonoBehaviour with immediate-mode GUI: a confirm
 * dialog that previews and performs one gear upgrade, and the Host tab where the lobby rules are
 * edited or viewed. For the editor, rows edit a shared pending map (_hostPending) that the group
 * reset, Discard, the Apply dialog, the status line and the "pending" search chip all read. For a
 * client, WaitingForHostSettings holds play until the host's values arrive or a timeout passes.
 * Search results, the header text and the status line are cached in fields and rebuilt only when
 * their inputs change, because these draw methods run every GUI frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // ---- Gear upgrade ---------------------------------------------------------
    // Confirm dialog for one upgrade step: every stat line before -> after, then the cost.
    private void AskGearUp(GearItem g, EffectDef line)
    {
        // Bail out before any pricing or preview work, showing the reason CanUpgrade gave.
        if (!GearUp.CanUpgrade(g, out var why))
        {
            Toast(why, Color.gray, 3f);
            return;
        }
        // The price key drives both the Scrap price shown here and the later Buy call, so the
        // dialog and the charge use the same key.
        var key = GearUp.PriceKey(g);
        var cost = Shop.Price(ShopX.BasePrice(key));
        var parts = GearUp.PartsFor(g);
        // next is the level after this step; the confirm callback compares against next - 1 to
        // detect that the item changed meanwhile.
        var next = g.up + 1;
        // A new line is previewed and listed only when a candidate line was passed in and AddsLine
        // agrees for this item.
        var addsLine = line != null && GearUp.AddsLine(g);

        // a copy that takes the upgrade, so the preview can show the new values
        var preview = new GearItem
        {
            slot = g.slot, rarity = g.rarity, unique = g.unique, cursed = g.cursed, cursedLines = g.cursedLines,
            hasBase = g.hasBase, sockets = g.sockets, effects = g.effects, upFx = g.upFx, upFxAt = g.upFxAt,
            upSteps = g.upSteps, up = g.up, modules = g.modules,
        };
        // Apply runs on the copy with 0 as its last argument, while the real upgrade passes
        // _lastCharged, so only the copy's values feed the before/after text.
        GearUp.Apply(preview, addsLine ? line : null, 0);

        // One builder collects the dialog body; StatLine appends a single stat as "now", plus a "→
        // after" part in colour when the value moves.
        var sb = new StringBuilder();
        void StatLine(int stat, float now, float after)
        {
            sb.Append(StatInfo.Describe((Stat)stat, now));
            // The 0.001 tolerance keeps float noise from showing an arrow on a line the upgrade
            // leaves unchanged.
            if (Mathf.Abs(after - now) > 0.001f)
                sb.Append("  →  <color=#73ff66>" + StatInfo.Describe((Stat)stat, after) + "</color>");
            sb.Append('\n');
        }

        // Header line, e.g. "+2 → +3" for an item at up 2.
        sb.Append($"<b>+{g.up} → +{next}</b>\n");
        // Base lines are scaled by LineMult with their index i, so the old item and the preview
        // give the same line under two multipliers.
        for (var i = 0; i < g.effects.Length; i++)
        {
            var fx = g.effects[i];
            // Lines with a negative StatIndex have no stat to describe and are left out of the
            // preview.
            if (fx.StatIndex < 0) continue;
            StatLine(fx.StatIndex,
                GearUp.Shown(fx.value * GearUp.LineMult(g, i)),
                GearUp.Shown(fx.value * GearUp.LineMult(preview, i)));
        }
        // Lines added by earlier upgrades use UpMult per effect instead of a per-index multiplier.
        foreach (var fx in g.upFx)
        {
            if (fx.StatIndex < 0) continue;
            StatLine(fx.StatIndex,
                GearUp.Shown(fx.value * GearUp.UpMult(g, fx)),
                GearUp.Shown(fx.value * GearUp.UpMult(preview, fx)));
        }
        // Either a new line is announced or, on a level where IsLineLevel holds but no line can be
        // added, the note says every line grows instead; other levels get neither.
        if (addsLine && line.StatIndex >= 0)
            sb.Append("<color=#73ff66>New line: " + StatInfo.Describe((Stat)line.StatIndex, line.value) + "</color>\n");
        else if (GearUp.IsLineLevel(next))
            sb.Append("<color=#ffd75a>No room for another line: every line gets stronger instead.</color>\n");
        // A socket is announced only when the preview ends up with more sockets than the item has
        // now.
        if (preview.sockets > g.sockets)
            sb.Append("<color=#73ff66>+1 socket</color>\n");
        sb.Append("\nKeeps its set, sockets and modules, attunement, and any Unique or cursed effect.\nCost: "
                  + Scrap.Price(cost) + " and " + Crafting.Describe(parts));

        // Only the uid is captured, so the callback looks the item up again instead of trusting a
        // reference that may be stale when the player confirms.
        var uid = g.uid;
        AskConfirm($"UPGRADE {g.name.ToUpperInvariant()} TO +{next}?", sb.ToString(), "Upgrade", () =>
        {
            // Buy receives the base price, the same key and a description; the inner callback
            // holds the actual change.
            Buy(key, $"upgrade +{next} on {g.name}", ShopX.BasePrice(key), () =>
            {
                // the item or the parts may have changed while the dialog was open
                var item = _store.Data.FindItem(uid);
                // Refuses if the item is gone, was upgraded meanwhile (up no longer next - 1), or
                // the parts can no longer be paid, e.g. after confirming twice.
                if (item == null || item.up != next - 1 || !CanAfford(parts))
                {
                    Toast("The upgrade couldn't finish (item or parts changed) - nothing was upgraded",
                        new Color(1f, 0.5f, 0.4f), 4f);
                    return;
                }
                // Four part kinds are paid by subtracting each count from the array returned by
                // Parts, before the upgrade is applied.
                var stash = Parts;
                for (var p = 0; p < 4; p++) stash[p] -= parts[p];
                GearUp.Apply(item, line, _lastCharged);
                // After the upgrade the pick is reset, stats are flagged for recalculation and the
                // store is saved right away, not only marked dirty.
                _upPickUid = "";
                _statsDirty = true;
                _store.MarkDirty();
                _store.SaveNow();
                MenuSound(UiSound.Confirm);
                Notify(PopupKind.Loot, "Upgraded: " + GearUp.Title(item), RarityCol(item), "");
                // The log names the stat of the last added line when a line was passed and one
                // exists, otherwise the percentage step every line gained.
                var what = line != null && item.upFx.Length != 0
                    ? "new line " + item.upFx[item.upFx.Length - 1].stat
                    : "lines +" + GearUpStepPct() + "%";
                Plugin.Log.LogInfo($"[gear] upgraded {item.name} to +{item.up} ({what}, {_lastCharged} Scrap, {Crafting.Describe(parts)}).");
            });
        }, false);
    }

    /// <summary>
    /// Falls back to a default GearUpgradeDef when the pack defines no upgrades, so the step is
    /// always read from an object.
    /// </summary>
    private static float GearUpStepPct() => (GearX.Pack.upgrades ?? new GearUpgradeDef()).step;

    // ---- Host settings sync ----------------------------------------------------
    private bool CanEditHost => !Game.IsMultiplayer() || Game.IsMaster();

    /// <summary>
    /// True while the host has edits that have not gone through Apply.
    /// </summary>
    public bool HostHasPending => _hostPending.Count > 0;

    /// <summary>
    /// Shown when the host's mod version differs; IsOlder picks whether the popup and banner ask
    /// the host to update or only state the mismatch.
    /// </summary>
    public void OnVersionMismatch(string hostVersion)
    {
        var older = SettingsSync.IsOlder(hostVersion);
        Notify(PopupKind.Other, older
                ? "The host runs an older version (" + hostVersion + "; Semibot RPG is RepoRPG's old name). Ask them to update to RepoRPG " + Plugin.Version + ". The mod is paused in this lobby."
                : "The host runs RepoRPG " + hostVersion + ", you run " + Plugin.Version + ". The mod is paused in this lobby - everyone needs the same version.",
            new Color(1f, 0.5f, 0.4f), "version");
        Banner(older ? "REPORPG PAUSED: THE HOST NEEDS TO UPDATE" : "REPORPG PAUSED: HOST HAS VERSION " + hostVersion.ToUpperInvariant(),
            new Color(1f, 0.5f, 0.4f), 10f);
    }

    /// <summary>
    /// Pluralises the count, e.g. 1 gives "1 change" and 3 gives "3 changes"; "hostsettings" is the
    /// popup's key.
    /// </summary>
    public void OnHostSettingsUpdated(int changes)
    {
        Notify(PopupKind.Other,
            $"Host updated settings ({changes} change{(changes == 1 ? "" : "s")}) - open the menu's Host tab to view them",
            new Color(1f, 0.8f, 0.35f), "hostsettings");
    }

    // A client waits for the host's settings, asking again every 3 s; after 20 s it
    // gives up and plays with its own values.
    private bool WaitingForHostSettings()
    {
        // The host and singleplayer never wait; the timers are reset so a later join as client
        // starts a fresh wait.
        if (!Game.IsMultiplayer() || Game.IsMaster())
        {
            _settingsWaitSince = -1f;
            _settingsTimeoutSaid = false;
            return false;
        }
        // A version block keeps the client waiting for good, and it is checked before Overridden,
        // so even received settings don't release it.
        if (SettingsSync.VersionBlocked) return true;
        // Once host values are in, waiting ends; the timeout flag stays set, so the timeout
        // warning is not repeated.
        if (SettingsSync.Overridden)
        {
            _settingsWaitSince = -1f;
            return false;
        }
        var now = Time.unscaledTime;
        // The first call of a wait stamps its start and schedules the first ask 3 s later, not at
        // once.
        if (_settingsWaitSince < 0f)
        {
            _settingsWaitSince = now;
            _nextSettingsAsk = now + 3f;
        }
        // Example: a wait started at t = 100 sends asks at 103, 106 and so on, and from just after
        // 120 returns false with a one-time warning.
        if (now - _settingsWaitSince > 20f)
        {
            if (!_settingsTimeoutSaid)
            {
                _settingsTimeoutSaid = true;
                Plugin.Log.LogWarning("[settings] no host settings after 20 s (the host may not have RepoRPG): using your own values.");
            }
            return false;
        }
        // Each due ask sends both requests and schedules the next one 3 s on.
        if (now >= _nextSettingsAsk)
        {
            _nextSettingsAsk = now + 3f;
            Net.AskSettings();
            Net.RequestRunInfo();
        }
        return true;
    }

    // ---- Host tab --------------------------------------------------------------
    private void DrawHostTab(Rect area)
    {
        var edit = CanEditHost;
        // Treated as locked while a transition runs or a level is loading; this blocks Apply and
        // is shown in the status line.
        var loading = _transitioning || (Game.InLevel() && Game.IsLoading());

        // The head only changes when the settings/player count do - rebuild + measure
        // at most twice a second or on resize instead of 60x/s.
        if (Time.unscaledTime - _hostHeadAt >= 0.5f || Mathf.Abs(area.width - _hostHeadW) > 0.5f)
        {
            _hostHeadAt = Time.unscaledTime;
            _hostHeadW = area.width;
            _hostHead = BuildHostHead(edit);
            _hostHeadH = TextH(_hostHead, _body, area.width);
        }

        var head = _hostHead;
        var headH = _hostHeadH;
        // The header label gets 2 px of slack over its measured height, and the selector starts 8
        // px below it.
        Label(new Rect(area.x, area.y, area.width, headH + 2f), head, _body);
        var y = area.y + headH + 8f;
        y = DrawDifficultySelector(area, y, false);

        // Sets the default hint for the detail pane, shown when no setting is pointed at.
        ShowDetail(TabDetail("Point at a setting", "What it does, when it applies and its default show here."));
        DrawHostTabBody(area, edit, loading, y);
    }

    private string BuildHostHead(bool edit)
    {
        // Three header texts: host in a lobby (with the settings version and the count of players
        // who confirmed it), singleplayer, or a read-only client, which is told either that the
        // versions block play or that the values are locked.
        var s = edit
            ? (Game.IsMultiplayer()
                ? $"You're the host: these rules apply to everyone. Settings version {SettingsSync.Version}, confirmed by {HostSettings.AckedCount(SettingsSync.Version)} player(s)."
                : "Your settings (singleplayer). In a lobby the host's apply to everyone.")
            : (SettingsSync.VersionBlocked
                ? "<color=#ff9999>Paused: the host runs RepoRPG " + SettingsSync.HostModVersion + ", you run " + Plugin.Version + ".</color>"
                : "<color=#9a9ca0>[LOCKED] Set by host - read only. Your own config file is never changed.</color>");
        // Per-level player scaling is added only inside a level once scaling is known; the threat
        // and lobby-size lines only when they have text.
        var se = Game.InLevel() && PlayerScaling.Known ? PlayerScaling.DescribeCurrent() : "";
        if (se != "") s += "\n<color=#ffcc66>This level: " + se + "</color>";
        var th = RunThreat.BannerText();
        if (th != "") s += "\n<color=#ff8c4d>" + th + "</color>";
        if (BigLobby.StandDown)
            s += "\n<color=#9a9ca0>Lobby size is controlled by " + BigLobby.OtherModName + "; Players/MaxPlayers is ignored.</color>";
        return s;
    }

    private void DrawHostTabBody(Rect area, bool edit, bool locked, float y)
    {
        // Only the editor gets the action bar; a client instead sees the host's most recent
        // changes.
        if (edit)
        {
            y = DrawHostActions(area, locked, y);
        }
        else
        {
            // A client can't edit presets, so an open preset editor is closed.
            if (_presetEdit != PresetEdit.None) ClosePresetEdit();
            if (SettingsSync.LastChanges.Count > 0)
            {
                // Up to six recent changes are joined; e.g. nine give six names plus "and 3 more".
                var tail = SettingsSync.LastChanges.GetRange(0, Mathf.Min(6, SettingsSync.LastChanges.Count));
                var more = SettingsSync.LastChanges.Count > 6
                    ? $"  and {SettingsSync.LastChanges.Count - 6} more"
                    : "";
                var lc = "<color=#ffcc66>Last change from the host:</color> " + string.Join("  ·  ", tail) + more;
                // capped so one huge change can't push the list off-screen
                var lh = Mathf.Min(TextH(lc, _small, area.width), LineH(_small) * 3f);
                Label(new Rect(area.x, y, area.width, lh + 2f), lc, _small);
                y += lh + 8f;
            }
        }

        // Groups are triples of name, description and entries; both the measuring and the drawing
        // loops below walk them in the same order with the same open rules.
        var groups = HostSettings.Entries();
        RefreshHostSearch(groups, edit);
        y = DrawHostSearch(area, y, edit);
        // While searching, a group is open unless closed in _hsClosed, and only matching rows
        // show; otherwise a group is open only when listed in _hostOpen.
        var searching = _hsActive;

        // Measure first: while searching only matching groups/rows count.
        var barW = ScrollW(area);
        // Content height must equal what the drawing loop adds (header BtnH + 8, each row HostRowH
        // + 4, 8 after an open group), or the scroll area won't fit the rows.
        var contentH = 0f;
        foreach (var (gName, gDesc, entries) in groups)
        {
            if (searching && !_hsGroupCount.ContainsKey(gName)) continue;
            contentH += BtnH + 8f;
            if (searching ? !_hsClosed.Contains(gName) : _hostOpen.Contains(gName))
            {
                foreach (var e in entries)
                    if (!searching || _hsVisible.Contains(e))
                        contentH += HostRowH(e, barW - 12f) + 4f;
                contentH += 8f;
            }
        }

        // The view takes the rest of the area but is never shorter than one button.
        var viewRect = new Rect(area.x, y, area.width, Mathf.Max(BtnH, area.yMax - y));
        // With nothing found the empty message replaces the scroll view; returning before
        // BeginScroll means no EndScroll is owed.
        if (searching && _hsFound == 0) { DrawHostSearchEmpty(viewRect); return; }
        // Content height is at least the view height minus 2, so a short list still fills the
        // scroll view.
        _hostScroll = BeginScroll(ScrollHost, viewRect, _hostScroll, new Rect(0f, 0f, barW, Mathf.Max(contentH, viewRect.height - 2f)));

        var gy = 0f;
        foreach (var (gName, gDesc, entries) in groups)
        {
            var isOpen = searching ? !_hsClosed.Contains(gName) : _hostOpen.Contains(gName);
            // Reset-group button beside the header. Hidden while searching - can't
            // mutate what isn't on screen.
            float rw = edit && !searching
                ? Mathf.Max(170f, TextW("> RESET GROUP", _btn) + S4) : 0f;
            var hr = new Rect(0f, gy, barW - (rw > 0f ? rw + 8f : 0f), BtnH);
            if (searching)
            {
                // Groups with no label have no matches; they are skipped before gy moves, matching
                // the measuring loop.
                if (!_hsGroupLabels.TryGetValue(gName, out var glab)) continue;
                if (Btn(hr, isOpen ? glab.Item1 : glab.Item2, true))
                {
                    if (isOpen) _hsClosed.Add(gName); else _hsClosed.Remove(gName);
                }
            }
            else
            {
                // count the group's pending changes, to surface in the header
                var pending = 0;
                // The header shows how many of the group's entries have a pending value.
                foreach (var b in entries) if (_hostPending.ContainsKey(b)) pending++;
                var header = string.Format("{0} {1}  ({2}){3}  -  {4}", isOpen ? "▾" : "▸", gName, entries.Count,
                    pending > 0 ? string.Format("  · {0} pending", pending) : "", gDesc);
                if (Btn(hr, header, true))
                {
                    if (isOpen) _hostOpen.Remove(gName); else _hostOpen.Add(gName);
                }
                // Reset group stages defaults as pending instead of writing them: an entry already
                // at its default (its scheduled value, else its live one) drops any pending value,
                // every other entry gets its default pending, and Apply still has to be pressed.
                if (edit && Btn(new Rect(barW - rw, gy, rw, BtnH), "Reset group", true))
                {
                    foreach (var b in entries)
                        if (object.Equals(DifficultyPresets.Effective(b), b.DefaultValue)) _hostPending.Remove(b);
                        else _hostPending[b] = b.DefaultValue;
                }
            }
            gy += BtnH + 8f;

            // Closed groups take only their header height.
            if (!isOpen) continue;
            foreach (var b in entries)
            {
                if (searching && !_hsVisible.Contains(b)) continue;
                // Rows are indented 12 px, the same width used when measuring.
                var h = HostRowH(b, barW - 12f);
                var rr = new Rect(12f, gy, barW - 12f, h);
                DrawHostRow(rr, b, edit);
                gy += h + 4f;
            }
            gy += 8f;
        }
        EndScroll();
    }

    /// <summary>
    /// Sets the flag that RefreshHostSearch checks to rebuild matches on its next call.
    /// </summary>
    private void HostSearchDirty() => _hsDirty = true;

    // One search document per setting: its spaced name, raw key, section, group and description.
    private SearchDoc DocOf(ConfigEntryBase e, string group, string groupDesc)
    {
        // Documents are cached per entry, so the group name and description from the first call
        // stay in it.
        if (_hsDocs.TryGetValue(e, out var d)) return d;
        var key = e.Definition.Key;
        // The spaced and raw key are both indexed, so a search matches either form of the name.
        d = TextSearch.Doc(Spaced(key) + " " + key + " " + e.Definition.Section
                           + " " + group + " " + groupDesc
                           + " " + e.Description?.Description, true);
        _hsDocs[e] = d;
        return d;
    }

    // Rebuilds the matches, highlights and group labels only when the query, chips,
    // accent or the settings list changed.
    private void RefreshHostSearch(List<(string group, string groupDesc, List<ConfigEntryBase> entries)> groups, bool edit)
    {
        // Only the editor sees the Pending chip, so a client drops it from the active chips.
        if (!edit) _hostChips &= ~(int)HostChip.Pending;
        // Search is active when the query has name characters or any chip is on; leaving it
        // restores the list's scroll and clears the groups closed during the search.
        if (!(HasNameChars(_hostQuery) || _hostChips != 0))
        {
            if (_hsWasActive) { _hostScroll = _hostScrollSaved; _hsClosed.Clear(); }
            _hsWasActive = _hsActive = false;
            return;
        }
        // Entering search saves the normal list's scroll so it can be restored on exit.
        if (!_hsWasActive) { _hostScrollSaved = _hostScroll; _hostScroll = Vector2.zero; }
        _hsWasActive = _hsActive = true;

        // Accent can change while the query stands still: rebuild the highlight map.
        var acc = Accent;
        var accChanged = acc != _hsAccentFor;
        // The query is compared by reference, so any reassignment of _hostQuery counts as a
        // change, even to equal text.
        var changed = !ReferenceEquals(_hostQuery, _hsQueryFor) || _hostChips != _hsChipsFor;
        // With the Pending chip on, emptying the pending map (Apply or Discard) changes neither
        // query nor chips, so the results are marked dirty to stop showing the old hits.
        if ((_hostChips & (int)HostChip.Pending) != 0 && _hostPending.Count == 0 && _hsFound > 0) _hsDirty = true;
        // Nothing changed: the cached matches, highlights and labels are reused.
        if (!changed && !accChanged && !_hsDirty && ReferenceEquals(groups, _hsListFor)) return;
        if (accChanged)
        {
            _hsAccentFor = acc;
            _hsHex = VanillaStyle.Hex(acc);
        }
        if (changed) _hostScroll = Vector2.zero; // a new search / new filter starts at its top
        _hsQueryFor = _hostQuery;
        _hsChipsFor = _hostChips;
        _hsListFor = groups;
        _hsDirty = false;

        // Empty tokens mean only chips filter, and then no highlight strings are built.
        var keep = TextSearch.Tokens(_hostQuery); // lowercased once, not per row
        _hsVisible.Clear();
        _hsGroupCount.Clear();
        _hsGroupLabels.Clear();
        _hsHighlights.Clear();
        // any "when" chip picked -> only settings of those timings (several stack)
        var when = _hostChips & (int)(HostChip.NextLevel | HostChip.NextRun | HostChip.Now);
        // Each entry must pass every active filter in turn: text match, modified, pending, then
        // timing.
        foreach (var (gName, gDesc, entries) in groups)
        {
            var found = 0;
            foreach (var e in entries)
            {
                if (keep.Length != 0 && !TextSearch.Matches(DocOf(e, gName, gDesc), keep)) continue;
                // chips: "modified" hides settings still at their default
                if ((_hostChips & (int)HostChip.Changed) != 0 && object.Equals(HostShown(e), e.DefaultValue)) continue;
                if ((_hostChips & (int)HostChip.Pending) != 0 && !_hostPending.ContainsKey(e)) continue;
                if (when != 0)
                {
                    // Any timing that is neither NextLevel nor Now counts as NextRun, so every
                    // entry falls under exactly one timing chip.
                    var w = HostSettings.TimingOf(e) switch
                    {
                        HostSettings.When.NextLevel => HostChip.NextLevel,
                        HostSettings.When.Now => HostChip.Now,
                        _ => HostChip.NextRun,
                    };
                    if ((when & (int)w) == 0) continue;
                }
                _hsVisible.Add(e);
                found++;
                if (keep.Length != 0)
                {
                    var a = ActsOf(e);
                    var title = "<b>" + TextSearch.Highlight(
                        Spaced(e.Definition.Key), keep, _hsHex) + "</b>  " + a.Tag;
                    var desc = "<color=#9a9ca0>" + TextSearch.Highlight(e.Description?.Description ?? "", keep, _hsHex)
                               + "  Default: " + HostSettings.TomlOf(e, e.DefaultValue) + "</color>";
                    // Three strings per entry: the title, the title with a pending tag, and the
                    // description with its default value.
                    _hsHighlights[e] = (title, title + "  <color=#ffb21e>(pending)</color>", desc);
                }
            }
            // Groups without matches get no count and no label, which is how the draw loops skip
            // them.
            if (found == 0) continue;
            _hsGroupCount[gName] = found;
            var n = found == 1 ? "1 setting" : $"{found} settings";
            // Open and closed variants of the group label, e.g. "▾ Loot  (1 setting)" and "▸ Loot
            // (1 setting)".
            _hsGroupLabels[gName] = ("▾ " + gName + "  (" + n + ")", "▸ " + gName + "  (" + n + ")");
        }
        _hsFound = _hsVisible.Count;
        _hsCountText = _hsFound == 1 ? "1 setting found" : $"{_hsFound} settings found";
        var key = _hostQuery.Trim();
        // Wording depends on whether text was typed and whether chips are on, e.g. "No settings
        // match 'xp' with these filters."
        _hsEmptyText = key != ""
            ? "No settings match '" + key + "'" + (_hostChips != 0 ? " with these filters." : ".")
            : "No settings match these filters.";
    }

    // ---- Host search + filter chips ------------------------------------------
    private const string SearchPlaceholder = "Search settings...";

    private float DrawHostSearch(Rect area, float y, bool edit)
    {
        // The box counts as busy only when the host search, not the preset name field, has typing
        // focus.
        var searchBusy = _searching && !_presetTyping;
        // Narrower than a full half, so the chip row beside it has room.
        var boxW = Mathf.Clamp(area.width * 0.34f, 260f, 520f);
        var box = new Rect(area.x, y, Mathf.Min(boxW, area.width), BtnH);

        switch (SearchBox(box, _hostQuery, searchBusy, SearchPlaceholder))
        {
            // Clicking the box takes typing over from the preset field and closes the on-screen
            // keys; clicking it while already typing ends typing.
            case SearchAct.Type:
                CancelNumEdit();
                if (_presetTyping) _presetTyping = false; // hand typing over to the host search
                _osk = false;
                _searching = !searchBusy;
                break;
            // Toggles the on-screen keys and flags them for focus when shown; typing focus is
            // dropped.
            case SearchAct.Keys:
                _osk = !_osk;
                _oskFocusPending = _osk;
                _searching = false;
                break;
            case SearchAct.Clear:
                _hostQuery = "";
                break;
        }

        // chips flow to the right of the box and wrap under each other
        var chipsX = box.xMax + 8f;
        var x = chipsX;
        var rowY = y;
        for (var i = 0; i < HostChips.Length; i++)
        {
            var (chip, label) = HostChips[i];
            if (chip == HostChip.Pending && !edit) continue;
            var w = TextW(label, _btn) + S4 + PromptGapTight;
            // A chip wraps only when it isn't first on its row, so a chip wider than the space
            // stays put and is clipped at the area's edge.
            if (x > chipsX && x + w > area.xMax)
            {
                x = chipsX;
                rowY += BtnH + 4f;
            }
            var on = (_hostChips & (int)chip) != 0;
            if (Chip(new Rect(x, rowY, Mathf.Min(w, area.xMax - x), BtnH), label, on))
            {
                // Each click flips that chip's bit; RefreshHostSearch picks up the change through
                // _hsChipsFor.
                _hostChips ^= (int)chip;
                MenuSound(UiSound.Click);
            }
            x += w + 4f;
        }

        var bottom = rowY + BtnH;
        if (_hsActive)
        {
            // the hit count sits after the last chip, or on its own line if it doesn't fit
            var cw = TextW(_hsCountText, _body);
            if (x + 8f + cw <= area.xMax)
            {
                Label(new Rect(x + 8f, rowY + (BtnH - LineH(_body)) / 2f - 1f, cw + 4f, LineH(_body) + 2f), _hsCountText, _body);
            }
            else
            {
                Label(new Rect(chipsX, bottom + 4f, area.xMax - chipsX, LineH(_body) + 2f), _hsCountText, _body);
                bottom += 4f + LineH(_body);
            }
        }
        y = bottom + 8f;
        // The on-screen keys edit _hostQuery directly, capped at 40 characters.
        if (_osk) y = DrawSearchKeys(area, y, ref _hostQuery, 40);
        return y;
    }

    /// <summary>
    /// Drawn highlighted when on or hovered; returns true on the frame it was clicked.
    /// </summary>
    private bool Chip(Rect r, string label, bool on)
    {
        var hover = Hover(r);
        Box(r, on, hover, false);
        ShadowLabel(r, ChipText(label), _btn, on || hover ? Accent : TextMain, 2f);
        return Clicked(r);
    }

    // upper-cased chip labels, cached
    private string ChipText(string label)
    {
        // Upper-casing is done once per label and stored, not on every frame.
        if (!_chipUpper.TryGetValue(label, out var up))
            _chipUpper[label] = up = label.ToUpperInvariant();
        return up;
    }

    private void DrawHostSearchEmpty(Rect view)
    {
        var th = TextH(_hsEmptyText, _body, view.width);
        Label(new Rect(view.x, view.y + 8f, view.width, th + 2f), _hsEmptyText, _body);
        // The button is at least 220 px wide and widens to fit its upper-cased label.
        var bw = Mathf.Max(220f, TextW("> CLEAR SEARCH", _btn) + S4);
        if (Btn(new Rect(view.x, view.y + 8f + th + 8f, bw, BtnH), "Clear search", true))
        {
            // Clears text and chips alike, so search ends on the next frame; focus returns to the
            // search box.
            _hostQuery = "";
            _hostChips = 0;
            _osk = false;
            _searchFocusReq = true;
        }
    }

    // ---- Host actions: apply / discard / presets --------------------------------
    private float DrawHostActions(Rect area, bool locked, float y)
    {
        // Status text and labels come from the cache; the status line says why Apply is disabled
        // while locked.
        RefreshHostStatus(locked);
        // Four buttons share the row, each at most 220 px, with 8 px between them.
        var bw = Mathf.Min(220f, (area.width - S4) / 4f);
        var apply = new Rect(area.x, y, bw, BtnH);
        var discard = new Rect(apply.xMax + 8f, y, bw, BtnH);
        var save = new Rect(discard.xMax + 8f, y, bw, BtnH);
        var presets = new Rect(save.xMax + 8f, y, bw, BtnH);

        // Apply doesn't apply on its own; it needs pending edits, no level load, and it opens the
        // HostApply dialog.
        if (Btn(apply, _applyLabel, _hostPending.Count > 0 && !locked))
            OpenDialog(DialogKind.HostApply, null);
        // Discard drops every pending edit and marks the search dirty, since the Pending chip's
        // results depend on the map; a loaded preset's name is kept only if that preset was
        // applied.
        if (Btn(discard, "Discard", _hostPending.Count > 0))
        {
            _hostPending.Clear();
            HostSearchDirty();
            if (!_presetApplied) _loadedPreset = "";
            MenuSound(UiSound.Back);
        }
        // Both preset buttons are disabled while a preset name is being edited.
        if (Btn(save, "Save preset", _presetEdit == PresetEdit.None))
            OpenPresetEdit(PresetEdit.New, "");
        if (Btn(presets, _presetsLabel, _presetEdit == PresetEdit.None))
        {
            _presetsOpen = !_presetsOpen;
            MenuSound(UiSound.Click);
        }
        y += BtnH;

        // The status goes to the right of the buttons when it fits on one line there, else it
        // wraps across the full width below them.
        if (_hostStatus != "")
        {
            // beside the buttons when it fits, else wrapped below them
            var sx = presets.xMax + 16f;
            var sw = area.xMax - sx;
            if (TextW(_hostStatus, _small) <= sw)
            {
                Label(new Rect(sx, presets.y + (BtnH - LineH(_small)) / 2f - 1f, sw, LineH(_small) + 2f), _hostStatus, _small);
            }
            else
            {
                var sh = TextH(_hostStatus, _small, area.width);
                Label(new Rect(area.x, y + 4f, area.width, sh + 2f), _hostStatus, _small);
                y += sh + 4f;
            }
        }
        y += 8f;

        // The name editor takes the slot of the preset list; both can't show at once.
        if (_presetEdit != PresetEdit.None) y = DrawPresetNamer(area, y);
        else if (_presetsOpen) y = DrawPresetList(area, y, locked);
        return y;
    }

    // The button labels and the status line change rarely - rebuilt only when one of
    // their inputs did.
    private void RefreshHostStatus(bool locked)
    {
        // The note counts as shown only until its deadline, so its expiry alone is an input change
        // that rebuilds the text.
        var note = _presetNote != "" && Time.unscaledTime < _presetNoteUntil;
        var count = _hostPending.Count;
        var sched = HostSettings.Scheduled;
        var presetCount = HostSettings.PresetCount;
        // Every input is compared with its value from the last build; _loadedPreset is compared by
        // reference, so reassigning it always rebuilds.
        if (count == _stCount && sched == _stSched && ReferenceEquals(_loadedPreset, _stName)
            && _presetApplied == _stApplied && locked == _stLocked && note == _stNote
            && presetCount == _stPresets && _presetsOpen == _stOpen) return;
        _stCount = count;
        _stSched = sched;
        _stName = _loadedPreset;
        _stApplied = _presetApplied;
        _stLocked = locked;
        _stNote = note;
        _stPresets = presetCount;
        _stOpen = _presetsOpen;

        _applyLabel = count > 0 ? $"Apply ({count})" : "Apply";
        _presetsLabel = _presetsOpen ? "Hide presets" : $"Presets ({presetCount}) ▾";

        var sb = new StringBuilder();
        void Part(string s)
        {
            if (sb.Length > 0) sb.Append("  ·  ");
            sb.Append(s);
        }

        if (note)
            Part(_presetNoteGood ? "<color=#8cf2bf>" + _presetNote + "</color>" : "<color=#ff9999>" + _presetNote + "</color>");
        var changes = count == 1 ? "1 change" : $"{count} changes";
        // At most one preset-or-pending part: a loaded preset with changes asks for Apply, a
        // loaded preset alone says it was loaded, otherwise plain pending changes.
        if (_loadedPreset != "" && count > 0)
            Part("<color=#ffcc66>Preset '" + _loadedPreset + "': " + changes + " pending - press Apply</color>");
        else if (_loadedPreset != "")
            Part("<color=#8cf2bf>Preset '" + _loadedPreset + "' loaded</color>");
        else if (count > 0)
            Part("<color=#ffcc66>" + changes + " pending - press Apply</color>");
        // The locked notice is shown instead of the scheduled count, never alongside it.
        if (locked)
            Part("<color=#ffcc66>Can't apply while a level is loading or changing</color>");
        else if (sched > 0)
            Part($"<color=#ffcc66>{sched} waiting for the next level / run</color>");
        _hostStatus = sb.ToString();
    }

    public void PresetNote(string text, bool good, float seconds = 4f)
    {
        _presetNote = text;
        _presetNoteGood = good;
        _presetNoteUntil = Time.unscaledTime + seconds;
        // The count is never -1, so the next RefreshHostStatus sees a change and shows the note.
        _stCount = -1; // forces the status line to rebuild
    }

    /// <summary>
    /// The preset is recorded as applied, so Discard keeps its name; the note stays 8 s instead of
    /// the usual 4.
    /// </summary>
    public void OnDefaultPresetApplied(string name, int changes)
    {
        _loadedPreset = name;
        _presetApplied = true;
        var plural = changes == 1 ? "" : "s";
        PresetNote($"Default preset '{name}' applied ({changes} change{plural})", true, 8f);
        Notify(PopupKind.Other, $"Default preset '{name}' applied to your lobby ({changes} change{plural})",
            new Color(0.55f, 0.95f, 0.75f), "defaultpreset");
    }

    private float PresetRowH(bool twoLine)
    {
        // One-line rows are as tall as the taller of a button (plus 6) and the two text lines;
        // two-line rows stack the buttons below the text.
        if (!twoLine) return Mathf.Max(BtnH + 6f, LineH(_body) + LineH(_small) + 6f);
        return LineH(_body) + LineH(_small) + 6f + BtnH + 4f;
    }

    /// <summary>
    /// Wide enough for the longer of its two longest upper-cased labels, and at least 96 px.
    /// </summary>
    private float PresetBtnW => Mathf.Max(96f, Mathf.Max(TextW("> CLEAR DEFAULT", _btn), TextW("> OVERWRITE", _btn)) + S4);
}
