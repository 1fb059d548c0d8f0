/*
 * Draws the on-screen action notices (a short-lived banner and a persistent list), handles
 * dismissing, cycling and opening the menu on a notice, and highlights the matching panel and tab
 * in the menu. Notices come from Notices.Active. Both displays cache their text and rebuild only
 * when Notices.Version, the selection, the context or the current whole second changes; setting
 * _nbBuilt or _nlBuilt to -1 marks that cache stale. DrawNoticeList must run before
 * NoticeMouseDismiss and TickNoticeDismiss, because it fills the close-button hit areas in
 * _nlXRects and sets _nlShown. Dismissals only hide a notice on screen: the ids go into
 * _nDismissed and the notice itself stays active.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    #region Main
        #region Helper Methods
            /// <summary>
            /// Banner for the notice ids queued in _nbIds: it drops ids whose notice is gone,
            /// filters the rest into _nbNow, starts a timer on the first frame something is
            /// visible, clears the queue when the lifetime ends, then draws with fades. The text is
            /// rebuilt at most once per second, or when Notices.Version changes.
            /// </summary>
            private void DrawNoticeBanner(float vw, float vh)
            {
                if (_nbIds.Count == 0) return;
                var now = Time.unscaledTime;
                _nbNow.Clear();
                // Walks backwards so RemoveAt does not shift indices still to be visited; a
                // removal marks the banner text stale.
                for (var i = _nbIds.Count - 1; i >= 0; i--)
                    if (NoticeById(_nbIds[i]) is null)
                    {
                        _nbIds.RemoveAt(i);
                        _nbBuilt = -1;
                    }

                // A queued notice shows only when _nContext is 2 or it is a vote, and it is not
                // dismissed. Ids that fail this filter stay queued.
                foreach (var id in _nbIds)
                    if (NoticeById(id) is { } n && (_nContext == 2 || n.IsVote) && !IsDismissed(n))
                        _nbNow.Add(n);
                // An empty queue resets the timer, so the next queued notice gets a full lifetime
                // and plays its sound again.
                if (_nbIds.Count == 0)
                {
                    _nbStart = -1f;
                    return;
                }

                // If ids remain but none pass the filter, _nbStart is left alone; when it is still
                // -1 the lifetime never starts counting.
                if (_nbNow.Count == 0) return;
                // _nbStart below zero marks a new banner, so the sound plays once per banner.
                // Audio errors are swallowed so drawing continues.
                if (_nbStart < 0f)
                {
                    _nbStart = now;
                    if (Plugin.Cfg.NoticeSound.Value)
                    {
                        try
                        {
                            UiAudio.Play(UiSound.Confirm);
                        }
                        catch
                        {
                        }
                    }
                }

                // Example: start at 10.0 with _nbFinal false gives a lifetime of 4.5, so the queue
                // is cleared at 14.5.
                var lifetime = _nbFinal ? 3f : 4.5f;
                if (now >= _nbStart + lifetime)
                {
                    _nbIds.Clear();
                    _nbStart = -1f;
                    return;
                }

                // The timer, expiry and sound above still run when the banner option is off, so
                // the queue expires even though nothing is drawn.
                if (!Plugin.Cfg.NoticeBanner.Value) return;
                var second = Mathf.FloorToInt(now);
                // Rebuilding on each whole second keeps countdown text current without formatting
                // strings every frame.
                if (_nbBuilt != Notices.Version || _nbSecond != second || _nbLines.Count == 0)
                {
                    _nbBuilt = Notices.Version;
                    _nbSecond = second;
                    _nbLines.Clear();
                    var first = _nbNow[0];
                    _nbColor = NoticeColor(first);
                    if (_nbNow.Count == 1)
                    {
                        // For one notice: EndsAt 12.3 with now 9.8 gives CeilToInt(2.5) = 3, so
                        // the title becomes "3 SECONDS LEFT: ". Max(0) keeps a passed deadline at
                        // 0.
                        var cd = Countdown(first);
                        _nbTitle = (_nbFinal
                                       ? $"{Mathf.Max(0, Mathf.CeilToInt(first.EndsAt - now))} SECONDS LEFT: "
                                       : "")
                                       + first.Title.ToUpperInvariant();
                        if (first.Detail != "") _nbLines.Add(first.Detail);
                        _nbLines.Add(NoticeWhere(first) + (cd != "" ? "   ·   " + cd : ""));
                    }
                    else
                    {
                        // Several notices list at most four rows. Example: six notices give four
                        // rows, "+2 more" and the prompt line.
                        _nbTitle = $"{_nbNow.Count} ACTIONS NEEDED";
                        for (var i = 0; i < _nbNow.Count && i < 4; i++)
                        {
                            var n = _nbNow[i];
                            var cd = Countdown(n);
                            _nbLines.Add($"{NoticeMark(n)} {n.Title} → {TabPath(n.Tab)}" +
                                         (cd != "" ? $"  ({cd})" : ""));
                        }

                        if (_nbNow.Count > 4) _nbLines.Add($"+{_nbNow.Count - 4} more");
                        _nbLines.Add($"Open [{MenuPrompt}] RepoRPG  ·  [{NoticeCyclePrompt}] next");
                    }
                }

                // Fades in over 0.2s from the start and out over the last 0.5s. Example with
                // lifetime 4.5 and start 10: at 14.25, fadeOut is 0.25/0.5 = 0.5, and alpha is the
                // smaller of the two fades.
                var fadeIn = Mathf.Clamp01((now - _nbStart) / 0.2f);
                var fadeOut = Mathf.Clamp01((_nbStart + lifetime - now) / 0.5f);
                // Reduced motion skips both fades and the slide. fadeOut is above zero before
                // expiry, so alpha stays 1.
                var alpha = ReducedMotion ? (fadeOut > 0f ? 1f : 0f) : Mathf.Min(fadeIn, fadeOut);
                // Width is capped at 760 scaled by _fontMul, and it keeps 16px of margin on each
                // side on narrow views.
                var w = Mathf.Min(vw - 32f, 760f * _fontMul);
                var rowH = LineH(_small) + 2f;
                var h = S4 + LineH(_h2) + 4f + _nbLines.Count * rowH;
                // Sits 10% down the view, pushed lower while another banner (BannerShowing) is
                // drawn.
                var y = vh * 0.1f + (BannerShowing ? LineH(_h2) + 16f : 0f);
                // The banner slides up to 24px downward as it fades out.
                var slide = ReducedMotion ? 0f : (1f - fadeOut) * 24f;
                var r = new Rect((vw - w) / 2f, y + slide, w, h);
                // GUI.color is a global tint; it is saved and restored so later drawing is not
                // faded by this banner's alpha.
                var prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                Fill(r, new Color(ClassTheme.Cur.Panel.r * 0.6f, ClassTheme.Cur.Panel.g * 0.6f,
                    ClassTheme.Cur.Panel.b * 0.6f, 0.92f));
                Border(r, _nbColor, 2f);
                Fill(new Rect(r.x, r.y, 6f, r.height), _nbColor);
                ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, r.width - S4, LineH(_h2) + 4f), _nbTitle, _h2Center,
                    _nbColor, 2f);
                var ty = r.y + PadIn + LineH(_h2) + 4f;
                for (var i = 0; i < _nbLines.Count; i++)
                {
                    ShadowLabel(new Rect(r.x + PadIn, ty, r.width - S4, rowH), _nbLines[i], _smallCenter, TextMain, 1f);
                    ty += rowH;
                }

                GUI.color = prev;
            }

            /// <summary>
            /// Draws the notice list and returns its top edge only in the default placement,
            /// otherwise -1. It also returns -1 and clears _nlShown when there are no rows.
            /// </summary>
            private float DrawNoticeList(float vw, float vh)
            {
                var second = Mathf.FloorToInt(Time.unscaledTime);
                // Rows need a per-second rebuild only when some active notice has a deadline
                // (EndsAt above zero); otherwise only version, context or selection changes
                // rebuild them.
                var hasTimed = false;
                foreach (var n in Notices.Active)
                    if (n.EndsAt > 0f)
                    {
                        hasTimed = true;
                        break;
                    }

                // An empty row list also forces a rebuild, so with nothing to show,
                // BuildNoticeRows runs every frame.
                if (_nlBuilt != Notices.Version || _nlContext != _nContext || _nlSelBuilt != _nSelId ||
                    (hasTimed && _nlSecond != second) || _nlRows.Count == 0)
                {
                    _nlBuilt = Notices.Version;
                    _nlContext = _nContext;
                    _nlSelBuilt = _nSelId;
                    _nlSecond = second;
                    BuildNoticeRows();
                }

                if (_nlRows.Count == 0)
                {
                    _nlShown = false;
                    return -1f;
                }

                _nlShown = true;
                var rowH = LineH(_small) + 3f;
                var th = LineH(_small) + 4f;
                // Height is padding, the header, one rowH per row, and one extra rowH for the
                // footer.
                var h = PadIn + th + _nlRows.Count * rowH + rowH;
                // Width comes from the widest text cached in BuildNoticeRows, plus room for the ✖
                // button while the cursor is visible, capped at the view width minus 48.
                var w = Mathf.Min(_nlWidth + S4 + PadIn + (Cursor.visible ? LineH(_small) + 6f : 0f), vw - 48f);
                var pos = Plugin.Cfg.NoticeListPos.Value;
                var blockBottom = -1f;
                float lx, ly;
                switch (pos)
                {
                    case NoticeListPosition.LeftMiddle:
                        lx = PopupX;
                        ly = vh * 0.42f - h / 2f;
                        break;
                    case NoticeListPosition.BottomCentre:
                        lx = (vw - w) / 2f;
                        // Bottom-centre placement leaves space for the menu hint row when it is
                        // visible.
                        ly = vh - h - (MenuHintVisible() ? GlyphRowH + 34f : 18f) - 8f;
                        break;
                    default:
                        // The default placement sits 8px above the HUD top, or 20px above the
                        // bottom if that is unknown. It is pulled higher when _blockedTopPx,
                        // divided by the UI scale, is smaller. Example: 600 at scale 1.5 gives
                        // 400, so ly = 392 - h. Max(0.01) avoids dividing by zero.
                        var _around = _hudTopY > 0f ? _hudTopY : vh - 20f;
                        if (_blockedTopPx > 0f)
                            _around = Mathf.Min(_around, _blockedTopPx / Mathf.Max(0.01f, _lastUiScale));
                        lx = PopupX;
                        ly = _around - 8f - h;
                        blockBottom = ly;
                        break;
                }

                var r = new Rect(lx, ly, w, h);
                // Background alpha is the HUD opacity plus 0.2, clamped to 0.45..0.92. Example:
                // 0.1 becomes 0.3, then 0.45.
                Fill(r, new Color(ClassTheme.Cur.Panel.r * 0.6f, ClassTheme.Cur.Panel.g * 0.6f,
                    ClassTheme.Cur.Panel.b * 0.6f,
                    Mathf.Clamp(Plugin.Cfg.HudBackgroundOpacity.Value + 0.2f, 0.45f, 0.92f)));
                Border(r, new Color(Accent.r, Accent.g, Accent.b, 0.8f), 1f);
                var ty = r.y + 6f;
                var tx = r.x + PadIn;
                ShadowLabel(new Rect(tx, ty, r.width - S4, th), _nlHead, _small, NoticeVoteCol, 1f);
                ty += th;
                var showX = Cursor.visible;
                // Hit areas are rebuilt on every draw so NoticeMouseDismiss matches this frame's
                // layout.
                _nlXRects.Clear();
                for (var i = 0; i < _nlRows.Count; i++)
                {
                    var (row, c, sel) = _nlRows[i];
                    if (sel)
                    {
                        Fill(new Rect(r.x + 2f, ty, r.width - 4f, rowH),
                            new Color(Accent.r, Accent.g, Accent.b, 0.22f));
                        Fill(new Rect(r.x + 2f, ty, 3f, rowH), Accent);
                    }

                    ShadowLabel(new Rect(tx, ty, r.width - S4 - (showX ? rowH : 0f), rowH), row, _small, c, 1f);
                    // Only rows with a non-empty id get a close button, so the "+N more" row gets
                    // none. The index check guards against the two parallel lists differing in
                    // length.
                    if (showX && i < _nlRowIds.Count && _nlRowIds[i] != "")
                    {
                        var xr = new Rect(r.xMax - rowH - 4f, ty + 1f, rowH - 2f, rowH - 2f);
                        Fill(xr, new Color(0f, 0f, 0f, 0.45f));
                        Border(xr, new Color(1f, 1f, 1f, 0.5f), 1f);
                        ShadowLabel(xr, "✖", _smallCenter, TextMain, 1f);
                        _nlXRects.Add((xr, _nlRowIds[i]));
                    }

                    ty += rowH;
                }

                ShadowLabel(new Rect(tx, ty, r.width - S4, rowH), _nlFoot, _small, TextMuted, 1f);
                return blockBottom;
            }

            /// <summary>
            /// Fills _nlRows and the parallel _nlRowIds with one row per important on-screen
            /// notice, at most five, then a "+N more" row. Non-important notices are folded into
            /// one reminders row. Context 1 keeps votes only. Example: seven important notices give
            /// five rows and "+2 more".
            /// </summary>
            private void BuildNoticeRows()
            {
                _nlRows.Clear();
                _nlRowIds.Clear();
                int shown = 0, total = 0;
                var minor = new StringBuilder();
                foreach (var n in Notices.Active)
                {
                    if(_nContext == 1 && !n.IsVote) 
                        continue;
                    if (!OnScreen(n))
                        continue;
                    if (!n.Important)
                    {
                        // Each reminder uses its Short text if set, otherwise its upper-cased
                        // title, joined by two spaces.
                        minor.Append(minor.Length > 0 ? "  " : "").Append(n.Short != "" ? n.Short : n.Title.ToUpperInvariant());
                        continue;
                    }

                    // total counts every important notice that passes the filters, even past the
                    // fifth, so the header and the "+N more" row report the full number.
                    total++;
                    if (shown >= 5) continue;
                    shown++;
                    var cd = Countdown(n);
                    _nlRows.Add(($"{NoticeMark(n)} <b>{n.Title}</b>  → {TabPath(n.Tab)}" +
                                 (cd != "" ? $"  <color=#d8d8dc>({cd})</color>" : ""),
                        NoticeColor(n), n.Id == _nSelId));
                    _nlRowIds.Add(n.Id);
                }

                if (total > shown)
                {
                    _nlRows.Add((string.Format("+{0} more", total - shown), TextMain, false));
                    _nlRowIds.Add("");
                }
                if (minor.Length > 0)
                {
                    // The reminders row carries MinorRowId, so dismissing it hides every reminder
                    // for this level. It is highlighted when the selection is a non-important
                    // notice.
                    _nlRows.Add(("· UNSPENT: " + minor + "  → " + MinorTabs(), NoticeMinorCol, IsMinorSelected()));
                    _nlRowIds.Add(MinorRowId);
                }

                _nlHead = total > 0
                    ? string.Format("ACTION NEEDED ({0})", total)
                    : "REMINDERS";
                _nlFoot = "[" + MenuPrompt + "] open   [" + NoticeCyclePrompt + "] next   [" +
                          NoticeDismissPrompt + "] dismiss (hold: all)";
                // The cached width is the widest of the footer, each row and the header, all
                // measured in the small style.
                _nlWidth = TextW(_nlFoot, _small);
                foreach (var (row, _, __) in _nlRows)
                    _nlWidth = Mathf.Max(_nlWidth, TextW(row, _small));
                _nlWidth = Mathf.Max(_nlWidth, TextW(_nlHead, _small));
            }

            /// <summary>
            /// Collects the distinct tabs of all non-important active notices in Active order. It
            /// does not apply the context or on-screen filters.
            /// </summary>
            private string MinorTabs()
            {
                List<string> tabs = new(3);
                foreach (var n in Notices.Active)
                    if (!n.Important && !tabs.Contains(n.Tab))
                        tabs.Add(n.Tab);
                return string.Join(" / ", tabs);
            }

            private bool IsMinorSelected()
            {
                var n = _nSelId != "" ? NoticeById(_nSelId) : null;
                return n != null && !n.Important;
            }

            #region Dismiss
                private string NoticeDismissPrompt
                {
                    get => Pad.Connected ? PadButtons(Plugin.Cfg.PadNoticeDismissButton.Value)
                        : KeyLabel(Plugin.Cfg.NoticeDismissKey.Value);
                }

                /// <summary>
                /// A non-important dismissal is keyed by id plus level (id "x" at level 3 becomes
                /// "x@3"), so it lasts only for that level. An important one is keyed by its bare
                /// id.
                /// </summary>
                private bool IsDismissed(ActionNotice n)
                {
                    return !n.Important
                        ? _nDismissed.Contains(n.Id + "@" + RunInfo.LevelIndex)
                        : _nDismissed.Contains(n.Id);
                }

                /// <summary>
                /// Checks in order: a dismissed notice always hides, even when recalled; a recalled
                /// one then shows despite the hide settings and auto-hide; then the per-kind hide
                /// options apply; then auto-hide. An auto-hide value of 0.5 or less disables it.
                /// </summary>
                private bool OnScreen(ActionNotice n)
                {
                    if(IsDismissed(n)) 
                        return false;
                    var cfg = Plugin.Cfg;
                    if (_nRecalled.Contains(n.Id)) return true;
                    if ((n.IsVote && cfg.NoticeHideVotes.Value) ||
                        (n.Kind == NoticeKind.Choice && cfg.NoticeHideChoices.Value) ||
                        (!n.Important && cfg.NoticeHideReminders.Value))
                        return false;
                    var age = cfg.NoticeAutoHide.Value;
                    // Example: auto-hide 30 with Since 100 hides the notice from now 130.01
                    // onward.
                    return !(age > 0.5f) || !(Time.unscaledTime - n.Since > age);
                }

                // Direct dismissal method, but still not deleting the notice.
                private void DismissNotice(string id)
                {
                    // An empty id belongs to the "+N more" row and does nothing. MinorRowId
                    // dismisses every non-important active notice for the current level.
                    // Afterwards the id leaves the recall set, the selection and the banner queue,
                    // and both caches are marked stale.
                    if (id == "") return;
                    if (id == MinorRowId)
                    {
                        foreach (var n in Notices.Active)
                            if (!n.Important)
                                _nDismissed.Add(n.Id + "@" + RunInfo.LevelIndex);
                    }
                    else
                    {
                        _nDismissed.Add(id);
                    }

                    _nRecalled.Remove(id);
                    if (_nSelId == id) _nSelId = "";
                    _nbIds.Remove(id);
                    _nbBuilt = -1;
                    _nlBuilt = -1;
                    MenuSound(UiSound.Tick);
                    Plugin.Log.LogInfo(
                        $"[notices] dismissed {(id == MinorRowId ? "the reminders" : id)} (hidden on screen only; still in the menu).");
                }

                // Dismisss the current selected notice
                private void DismissSelected()
                {
                    // Dismisses one entry only: the selected notice if it is on screen, or the
                    // reminders row when the selection is minor. Otherwise it dismisses the first
                    // on-screen notice in Active order that fits the context.
                    var sel = _nSelId != "" ? NoticeById(_nSelId) : null;
                    if (sel != null && OnScreen(sel))
                    {
                        DismissNotice(sel.Important ? sel.Id : MinorRowId);
                        return;
                    }

                    foreach (var n in Notices.Active)
                    {
                        if(!OnScreen(n)) continue;
                        if (_nContext == 1 && !n.IsVote) continue;
                        DismissNotice(n.Important ? n.Id : MinorRowId);
                        return;
                    }
                }
                private void DismissAll()
                {
                    // Dismisses each on-screen notice that fits the context, using the same keys
                    // as IsDismissed. Recall, selection and banner queue are cleared even when
                    // nothing matched; the sound and log only happen when count is above zero.
                    var count = 0;
                    foreach (var n in Notices.Active)
                    {
                        if(!OnScreen(n)) continue;
                        if (_nContext == 1 && !n.IsVote) continue;
                        if (n.Important) _nDismissed.Add(n.Id);
                        else _nDismissed.Add(n.Id + "@" + RunInfo.LevelIndex);
                        count++;
                    }

                    _nRecalled.Clear();
                    _nSelId = "";
                    _nbIds.Clear();
                    _nbBuilt = -1;
                    _nlBuilt = -1;
                    if (count <= 0) return;
                    MenuSound(UiSound.Back);
                    Plugin.Log.LogInfo($"[notices] dismissed all ({count}) on screen; still in the menu.");
                }
                /// <summary>
                /// Runs each frame to tell a tap from a hold. It only counts as held while the
                /// menu, dialog and chat are closed. Holding for 0.6s dismisses all once, and the
                /// flag stops a repeat. Releasing earlier dismisses the selected notice. Example:
                /// press at 5.0, release at 5.4 dismisses one; holding to 5.6 dismisses all.
                /// </summary>
                private void TickNoticeDismiss()
                {
                    var cfg = Plugin.Cfg;
                    var held = !_menuOpen && !_dialogOpen && !ChatIsOpen() &&
                               ((cfg.NoticeDismissKey.Value != KeyCode.None &&
                                 _held.Contains(cfg.NoticeDismissKey.Value)) ||
                                (Pad.Connected && Pad.ChordHeld(cfg.PadNoticeDismissButton.Value)));
                    var now = Time.unscaledTime;
                    if (held)
                    {
                        if (_nDismissDownAt < 0f)
                        {
                            _nDismissDownAt = now;
                            _nDismissAllDone = false;
                        }
                        else if (!_nDismissAllDone && now - _nDismissDownAt >= 0.6f)
                        {
                            _nDismissAllDone = true;
                            if (_nlShown) DismissAll();
                        }
                    }
                    else
                    {
                        if (_nDismissDownAt >= 0f && !_nDismissAllDone && _nlShown) DismissSelected();
                        _nDismissDownAt = -1f;
                    }
                }
                private bool NoticeMouseDismiss(Event e)
                {
                    // Reacts only to a left mouse-down while the cursor is visible and the last
                    // list draw produced close buttons.
                    if (e.type != EventType.MouseDown ||
                        e.button != 0 ||
                        _nlXRects.Count == 0 ||
                        !Cursor.visible)
                        return false;

                    // The first hit area containing the mouse wins. The event is consumed and true
                    // is returned so the click does not reach other controls.
                    foreach (var (r, id) in _nlXRects)
                    {
                        if (!r.Contains(e.mousePosition)) continue;
                        DismissNotice(id);
                        e.Use();
                        return true;
                    }

                    return false;
                }
            #endregion
        #endregion
        #region Tab Navigation
            private ActionNotice NoticeToOpen()
            {
                // Uses the selected notice if it still exists, otherwise Notices.TopImportant,
                // which may be null.
                var n = _nSelId != "" ? NoticeById(_nSelId) : null;
                return n ?? Notices.TopImportant;
            }

            private void OpenOnNotice()
            {
                // Does nothing if the option is off, the run is not ready, or the notice's tab is
                // not found in TabNames.
                if (!Plugin.Cfg.NoticeOpenToTab.Value || !RunReady) return;
                var n = NoticeToOpen();
                if (n == null) return;
                var i = Array.IndexOf(TabNames, n.Tab);
                if (i < 0) return;
                _tab = i;
                NoteNavTab(i);
                // Restores the focus remembered for that tab, or 0, before FocusNotice sets the
                // anchor to highlight.
                _focusKey = _tabFocus.TryGetValue(i, out var fk) ? fk : 0;
                _hasLastFocus = false;
                FocusNotice(n);
                Plugin.Log.LogInfo("[notices] menu opened on " + n.Tab + " for " + n.Id + ".");
            }
            private void FocusNotice(ActionNotice n)
            {
                // Records the anchor and the time for NoticeHighlight, which moves focus when the
                // panel with that anchor draws, or drops the request after 2s.
                _noticeFocus = n.Anchor;
                _noticeFocusAt = Time.unscaledTime;
                // Each known tab scrolls back to the top. Votes also selects the matching vote,
                // and Shop opens the matching shop vote.
                switch (n.Tab)
                {
                    case "Votes":
                        _voteScroll = Vector2.zero;
                        _voteSel = VoteIdFor(n.Anchor);
                        break;
                    case "Shop":
                        _shopScroll = Vector2.zero;
                        OpenShopVoteFor(n.Anchor);
                        break;
                    case "Perks":
                        _perkScroll = Vector2.zero;
                        break;
                    case "Contracts":
                        _ctScroll = Vector2.zero;
                        break;
                }
            }
        #endregion
        #region Activity/Action Cyclers
            private void CycleNotice()
            {
                var active = Notices.Active;
                if (active.Count == 0)
                {
                    Toast("Nothing needs doing right now", TextMuted, 2f);
                    return;
                }

                // Builds the cycle order from Active, keeping only the first non-important notice
                // to stand for all reminders.
                List<ActionNotice> list = new();
                var minor = false;
                foreach (var n in active)
                {
                    if (!n.Important)
                    {
                        if (minor) continue;
                        minor = true;
                    }

                    list.Add(n);
                }

                // FindIndex returns -1 when nothing or an absent notice is selected, so (−1+1) %
                // Count starts at the first entry. Example: with three entries and index 2
                // selected, the next is index 0.
                var at = list.FindIndex(n => n.Id == _nSelId);
                var next = list[(at + 1) % list.Count];
                _nSelId = next.Id;
                MenuSound(UiSound.Tick);
                // With the menu open it switches to the notice's tab and focuses it; otherwise it
                // shows a toast naming where the notice lives.
                if (_menuOpen)
                {
                    var i = Array.IndexOf(TabNames, next.Tab);
                    if (i >= 0 && i != _tab) SwitchTabTo(i);
                    FocusNotice(next);
                }
                else
                {
                    Toast(next.Title + " → " + TabPath(next.Tab) + "  ([" + MenuPrompt + "] to open)",
                        NoticeColor(next), 2.5f);
                }
            }
        #endregion
        #region Highlighting Effects
            private void NoticeHighlight(string anchor, Rect panel, Rect firstButton)
            {
                // Called per panel draw. A pending focus matching this panel's anchor moves
                // keyboard focus to the first button, if that button has width, and is then
                // cleared. A pending focus older than 2s is dropped even if no panel matched.
                if (_noticeFocus == anchor)
                {
                    if (firstButton.width > 0f) _focusKey = KeyFor(firstButton);
                    _noticeFocus = "";
                }
                else if (_noticeFocus != "" && Time.unscaledTime - _noticeFocusAt > 2f)
                {
                    _noticeFocus = "";
                }

                if (!Notices.HasAnchor(anchor)) return;
                // The pulsing border alpha is 0.65 + 0.35·sin(4t), which ranges from 0.3 to 1.0;
                // reduced motion holds it at 1.
                var a = ReducedMotion ? 1f : 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);
                Border(new Rect(panel.x - 3f, panel.y - 3f, panel.width + 6f, panel.height + 6f),
                    new Color(NoticeVoteCol.r, NoticeVoteCol.g, NoticeVoteCol.b, a), 2f);
                var w = TextW("ACTION NEEDED", _small) + PadIn;
                var bh = LineH(_small) + 2f;
                var tag = new Rect(panel.xMax - w - 6f, panel.y - bh / 2f, w, bh);
                Fill(tag, NoticeVoteCol);
                BadgeText(tag, "ACTION NEEDED");
            }

            private void DrawTabNoticeBadge(Rect tr, string tab)
            {
                // Counts the important active notices on this tab; the badge takes the colour of
                // the first one found.
                var n = 0;
                ActionNotice first = null;
                foreach (var x in Notices.Active)
                {
                    if (x.Tab != tab || !x.Important) continue;
                    n++;
                    if (first == null) first = x;
                }

                if (n == 0 || first == null) return;
                var label = n.ToString();
                var bh = Mathf.Round(LineH(_small) * 0.9f);
                // The badge is at least square. Example: a narrow "3" gets width bh, and it
                // overhangs the tab's top-right corner.
                var bw = Mathf.Max(bh, TextW(label, _small) + 6f);
                var tag = new Rect(tr.xMax - bw * 0.75f, tr.y - bh * 0.6f, bw, bh);
                Fill(tag, NoticeColor(first));
                Border(tag, Color.black, 1f);
                BadgeText(tag, label);
            }

            private void BadgeText(Rect r, string text)
            {
                // _smallCenter is shared, so its text colour is changed only for this label and
                // restored afterwards. The alpha follows the current GUI tint.
                var ts = _smallCenter;
                var col = ts.normal.textColor;
                ts.normal.textColor = new Color(0.08f, 0.06f, 0.02f, GUI.color.a);
                GUI.Label(r, text, ts);
                ts.normal.textColor = col;
            }
        #endregion
        #region String functions
                private string WaitingFor(string what, int votes, Func<int, bool> voted)
                {
                    // Returns empty text unless this client is master in a multiplayer game.
                    if (!Game.IsMaster() || !Game.IsMultiplayer()) return "";
                    var all = Game.Players();
                    // Results are cached per what, keyed by vote count and player count. Names are
                    // recomputed only when one of these changes, and an empty result is cached
                    // too.
                    var key = votes + "|" + all.Count;
                    if (_waitCache.TryGetValue(what, out var cached) && cached.Item1 == key) return cached.Item2;
                    List<string> left = new();
                    foreach (var p in all)
                    {
                        if (p == null) continue;
                        var actor = Game.ActorNumber(p);
                        if (!voted(actor)) left.Add(ClassClaims.NameOf(actor));
                    }

                    var text = "";
                    if (left.Count > 0)
                    {
                        // At most six names are listed. Example: eight remaining players show six
                        // names and " +2 more".
                        var shown = left.Count > 6
                            ? string.Join(", ", left.GetRange(0, 6)) + string.Format(" +{0} more", left.Count - 6)
                            : string.Join(", ", left);
                        text = "<color=#ffd75a>Waiting for:</color> " + shown;
                    }

                    _waitCache[what] = (key, text);
                    return text;
                }
        #endregion
    #endregion
    #region Input Management
            /// <summary>
            /// True for the navigation key arrays, the configured menu keys, and the fixed keys
            /// Space, KeypadEnter, Backspace, Tab, PageUp and PageDown.
            /// </summary>
            private bool IsMenuKey(KeyCode k)
            {
                var cfg = Plugin.Cfg;
                return Array.IndexOf(NavKeysUp, k) >= 0 ||
                       Array.IndexOf(NavKeysDown, k) >= 0 ||
                       Array.IndexOf(NavKeysLeft, k) >= 0 ||
                       Array.IndexOf(NavKeysRight, k) >= 0 ||
                       k == cfg.MenuConfirmKey.Value ||
                       k == cfg.MenuBackKey.Value ||
                       k == cfg.MenuTabLeftKey.Value ||
                       k == cfg.MenuTabRightKey.Value ||
                       k == cfg.MenuSecondaryKey.Value ||
                       k == cfg.MenuAttrConfirmKey.Value ||
                       k == cfg.MenuAttrResetKey.Value ||
                       k == cfg.SalvageKey.Value ||
                       k == cfg.MenuClassViewKey.Value ||
                       k == KeyCode.Space ||
                       k == KeyCode.KeypadEnter ||
                       k == KeyCode.Backspace ||
                       k == KeyCode.Tab ||
                       k == KeyCode.PageUp ||
                       k == KeyCode.PageDown;
            }
            
            private void OnMenuKey(KeyCode k, bool shift)
            {
                // Records the press in _kbPressed. The shift state is stored only for Tab, so
                // _kbShift reflects the last Tab press.
                _kbPressed.Add(k);
                if (k == KeyCode.Tab) _kbShift = shift;
            }
            
            /// <summary>
            /// Entries of KeyCode.None are ignored, so unbound config keys never count as pressed.
            /// </summary>
            private bool KbPressed(params KeyCode[] keys)
            {
                foreach (var k in keys)
                    if (k != KeyCode.None && _kbPressed.Contains(k))
                        return true;
                return false;
            }
            
            /// <summary>
            /// True if any listed key is in _held.
            /// </summary>
            private bool KbHeld(KeyCode[] keys)
            {
                foreach (var k in keys)
                    if (_held.Contains(k))
                        return true;
                return false;
            }
    #endregion
}
