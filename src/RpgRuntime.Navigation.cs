/*
 * Runs the menu's keyboard and gamepad navigation and its action notices. OnMenuKey queues key
 * presses, and HandlePad reads them once per tick: it picks the active device, handles rebind
 * cancels and the pad open/close chord, then turns confirm, back, tab, adjust, scroll and move
 * input into actions. During each IMGUI repaint, rows call RegisterFocus between BeginFocusPass
 * and EndFocusPass. The collected list replaces _focusItems when the pass ends, and MoveFocus,
 * FirstItem and NearestTo choose among those screen rects. OpenOnNotice and CycleNotice send the
 * menu to a notice's tab and arm _noticeFocus, which NoticeHighlight consumes when that anchor is
 * drawn. The _padActivate flag that HandlePad sets is consumed by PadActivated or PadRefused
 * during the next repaint and is cleared when EndFocusPass ends that repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // ---------------- notice menu ----------------

    private void OpenOnNotice()
    {
        // Jumping to a notice only happens when the config asks for it and the run is ready.
        if (!Plugin.Cfg.NoticeOpenToTab.Value || !RunReady)
        {
            return;
        }

        var n = NoticeToOpen();
        if (n == null)
        {
            return;
        }

        // A notice whose tab is not in TabNames leaves the menu where it was.
        var idx = Array.IndexOf(TabNames, n.Tab);
        if (idx < 0)
        {
            return;
        }

        // _tab is set directly rather than through SwitchTabTo, so the old tab's focus is not
        // saved into _tabFocus and the per-switch resets and tick sound are skipped.
        _tab = idx;
        NoteNavTab(idx);
        // A key that matches no registered row makes EndFocusPass pick a fallback on the next
        // repaint.
        _focusKey = _tabFocus.TryGetValue(idx, out var k) ? k : 0;
        // Clearing this makes that fallback FirstItem, instead of the row nearest to a rect on the
        // previous tab.
        _hasLastFocus = false;
        FocusNotice(n);
        Plugin.Log.LogInfo($"[notices] menu opened on {n.Tab} for {n.Id}.");
    }

    private void FocusNotice(ActionNotice n)
    {
        // The anchor waits here until NoticeHighlight sees it drawn; the timestamp lets the
        // request lapse if it never is.
        _noticeFocus = n.Anchor;
        _noticeFocusAt = Time.unscaledTime;

        // The tab the notice lives on starts at the top of its list.
        if (n.Tab == "Votes")
        {
            // Votes returns early, so none of the other tabs' scroll resets run for it.
            _voteScroll = Vector2.zero;
            _voteSel    = VoteIdFor(n.Anchor);
            return;
        }

        if (n.Tab == "Shop")
        {
            _shopScroll  = Vector2.zero;
            OpenShopVoteFor(n.Anchor);
        }
        else if (n.Tab == "Perks")
        {
            _perkScroll  = Vector2.zero;
        }
        else if (n.Tab == "Contracts")
        {
            // Both contract scroll views go back to the top, and the pin is cleared.
            _ctScroll = _ctScrollMid = Vector2.zero;
            _ctPin    = "";
        }
    }

    private void CycleNotice()
    {
        var live = Notices.Active;
        if (live.Count == 0)
        {
            Toast("Nothing needs doing right now", TextMuted, 2f);
            return;
        }

        // Every important notice in order, and of the quiet ones only the first.
        var cycle = new List<ActionNotice>();
        // Example: active [A important, q1 quiet, B important, q2 quiet] gives the cycle [A, q1,
        // B].
        var low = false;
        foreach (var n in live)
        {
            if (!n.Important)
            {
                if (low)
                {
                    continue;
                }
                low = true;
            }
            cycle.Add(n);
        }

        // FindIndex gives -1 when the last selected id is gone, so (i + 1) % Count starts at 0.
        // From the last entry, e.g. i = 2 of 3, it wraps to 0.
        var i = cycle.FindIndex(n => n.Id == _nSelId);
        var next = cycle[(i + 1) % cycle.Count];
        _nSelId = next.Id;
        MenuSound(UiSound.Tick);

        // With the menu open the view jumps to the notice; with it closed, only a toast names the
        // tab and the key to open it.
        if (_menuOpen)
        {
            var ti = Array.IndexOf(TabNames, next.Tab);
            if (ti >= 0 && ti != _tab)
            {
                // SwitchTabTo does nothing while a dialog is open, but FocusNotice still runs and
                // resets that tab's scroll state.
                SwitchTabTo(ti);
            }
            FocusNotice(next);
        }
        else
        {
            Toast($"{next.Title} → {TabPath(next.Tab)}  ([{MenuPrompt}] to open)", NoticeColor(next), 2.5f);
        }
    }

    // <summary>
    // The thing a notice points at takes the focus once when the menu is sent to it (a request
    // that nobody picks up lapses after two seconds), and keeps a pulsing ring with a badge for
    // as long as the notice is active.
    // </summary>
    private void NoticeHighlight(string anchor, Rect panel, Rect firstButton = default)
    {
        if (_noticeFocus == anchor)
        {
            // A zero-width first button means the panel offers nothing to focus, so focus stays
            // put; the request is cleared either way.
            if (firstButton.width > 0f)
            {
                _focusKey = KeyFor(firstButton);
            }
            _noticeFocus = "";
        }
        else if (_noticeFocus != "" && Time.unscaledTime - _noticeFocusAt > 2f)
        {
            // Reached whenever a different anchor is drawn more than two seconds after the
            // request, so an anchor that never appears cannot grab focus later.
            _noticeFocus = "";
        }
        // The ring and badge depend only on the notice being active, not on any pending focus
        // request.
        if (!Notices.HasAnchor(anchor))
        {
            return;
        }

        // With reduced motion the ring keeps full alpha; otherwise its alpha swings around 0.65
        // with a sine of four times the unscaled time.
        var pulse = ReducedMotion ? 1f : 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);
        // The ring sits 3 px outside the panel on every side and is 2 px thick.
        Border(new Rect(panel.x - 3f, panel.y - 3f, panel.width + 6f, panel.height + 6f),
            new Color(NoticeVoteCol.r, NoticeVoteCol.g, NoticeVoteCol.b, pulse), 2f);

        // The badge sits on the panel's top right corner, sized to its text.
        var label = "ACTION NEEDED";
        var bw = TextW(label, _small) + PadIn;
        var bh = LineH(_small) + 2f;
        // The badge's right edge is 6 px inside the panel's right edge, and it is centred on the
        // panel's top edge. Example: panel y = 100 and bh = 20 put it from y 90 to 110.
        var bd = new Rect(panel.xMax - bw - 6f, panel.y - bh / 2f, bw, bh);
        Fill(bd, NoticeVoteCol);
        BadgeText(bd, label);
    }

    // A tab shows how many important notices it holds, in the colour of the first of them.
    private void DrawTabNoticeBadge(Rect tr, string tab)
    {
        var n = 0;
        ActionNotice pick = null;
        foreach (var a in Notices.Active)
        {
            if (a.Tab == tab && a.Important)
            {
                n++;
                pick ??= a;
            }
        }
        if (n == 0 || pick == null)
        {
            return;
        }

        var text = n.ToString();
        // Example: a line height of 20 gives d = 18. A "3" 7 px wide needs 13, so w = 18 and the
        // badge is square; a "12" 14 px wide needs 20, so it widens.
        var d = Mathf.Round(LineH(_small) * 0.9f); // square until the count needs more room than that
        var w = Mathf.Max(d, TextW(text, _small) + 6f);
        // Since x is xMax minus three quarters of w, a quarter of the badge sticks out past the
        // tab's right edge.
        var b = new Rect(tr.xMax - w * 0.75f, tr.y - d * 0.6f, w, d);
        Fill(b, NoticeColor(pick));
        Border(b, Color.black, 1f);
        BadgeText(b, text);
    }

    // Badge text in dark ink over the bright fill; the shared style gets its colour back afterwards.
    private void BadgeText(Rect r, string text)
    {
        var s = _smallCenter;
        var prev = s.normal.textColor;
        // The style is shared by every later label, so its colour is put back right after drawing.
        // Alpha follows GUI.color, so fades still apply to the badge.
        s.normal.textColor = new Color(0.08f, 0.06f, 0.02f, GUI.color.a);
        GUI.Label(r, text, s);
        s.normal.textColor = prev;
    }

    // <summary>
    // For the host in multiplayer: the names of the players who have not voted yet. Cached per
    // vote and player count, since it is asked for every frame the button is drawn.
    // </summary>
    private string WaitingFor(string what, int votes, Func<int, bool> voted)
    {
        // Outside multiplayer, and for anyone but the master client, no waiting text is shown.
        if (!Game.IsMaster() || !Game.IsMultiplayer())
        {
            return "";
        }
        var players = Game.Players();
        // For a given key, the text is rebuilt only when the vote count or the player count
        // changes.
        var sig = $"{votes}|{players.Count}";
        if (_waitCache.TryGetValue(what, out var c) && c.sig == sig)
        {
            return c.text;
        }

        var missing = new List<string>();
        foreach (var p in players)
        {
            // Null entries in the player list are skipped.
            if (p == null)
            {
                continue;
            }
            var n = Game.ActorNumber(p);
            if (!voted(n))
            {
                missing.Add(ClassClaims.NameOf(n));
            }
        }
        var text = "";
        if (missing.Count > 0)
        {
            // Example: 8 missing players shows the first six names and then " +2 more".
            var shown = missing.Count > 6
                ? string.Join(", ", missing.GetRange(0, 6)) + string.Format(" +{0} more", missing.Count - 6)
                : string.Join(", ", missing);
            text = "<color=#ffd75a>Waiting for:</color> " + shown;
        }
        // An empty result is cached too, so a fully voted state costs nothing per frame.
        _waitCache[what] = (sig, text);
        return text;
    }

    // Keys the menu reacts to.
    private bool IsMenuKey(KeyCode k)
    {
        // Besides the configured keys, the fixed keys that HandlePad reads directly are listed
        // here: Space, KeypadEnter, Backspace, Tab, PageUp and PageDown.
        var c = Plugin.Cfg;
        return Array.IndexOf(NavKeysUp, k) >= 0
            || Array.IndexOf(NavKeysDown, k) >= 0
            || Array.IndexOf(NavKeysLeft, k) >= 0
            || Array.IndexOf(NavKeysRight, k) >= 0
            || k == c.MenuConfirmKey.Value || k == c.MenuBackKey.Value
            || k == c.MenuTabLeftKey.Value || k == c.MenuTabRightKey.Value
            || k == c.MenuSecondaryKey.Value
            || k == c.MenuAttrConfirmKey.Value || k == c.MenuAttrResetKey.Value
            || k == c.SalvageKey.Value || k == c.MenuClassViewKey.Value
            || k == KeyCode.Space || k == KeyCode.KeypadEnter || k == KeyCode.Backspace
            || k == KeyCode.Tab || k == KeyCode.PageUp || k == KeyCode.PageDown;
    }

    // <summary>
    // Remembers a key press for the next tick; for Tab also whether Shift was held with it,
    // since that tells the two tab directions apart.
    // </summary>
    private void OnMenuKey(KeyCode k, bool shift)
    {
        // The presses stay queued until HandlePad, which clears them on every one of its return
        // paths.
        _kbPressed.Add(k);
        if (k == KeyCode.Tab)
        {
            // Only a Tab press records Shift; if Tab is pressed more than once in a tick, the last
            // one decides.
            _kbShift = shift;
        }
    }

    private bool KbPressed(params KeyCode[] keys)
    {
        foreach (var k in keys)
        {
            // KeyCode.None is skipped, so an unbound config key never counts as pressed.
            if (k != KeyCode.None && _kbPressed.Contains(k))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This reads continuously held keys rather than this tick's presses, so holding a key keeps
    /// producing movement at the repeat timing set in HandlePad.
    /// </summary>
    private bool KbHeld(KeyCode[] keys)
    {
        foreach (var k in keys)
        {
            if (_held.Contains(k))
            {
                return true;
            }
        }
        return false;
    }

    private void HandlePad()
    {
        // Polling first makes Connected, AnyActivity and the chord checks describe this tick.
        Pad.Poll();
        var padActivity = Pad.Connected && Pad.AnyActivity;
        // Keyboard presses count as activity only while the menu is open. When the pad and the
        // keyboard both act, the pad wins.
        var kbActivity = _menuOpen && _kbPressed.Count > 0;

        // Whichever device acted is the one the player is on.
        if (padActivity)
        {
            EnterFocusMode(NavDevice.Pad);
        }
        else if (kbActivity)
        {
            EnterFocusMode(NavDevice.Keyboard);
        }

        if (!Pad.Connected && _promptDevice == NavDevice.Pad)
        {
            // Instant fallback when it is actually unplugged, instead of waiting for a
            // keypress to arrive on the keyboard.
            _promptDevice = NavDevice.Keyboard;
        }

        RebindTimeout();

        // While a pad button is being rebound, a keyboard back press cancels the capture and
        // discards the rest of this tick's keys.
        if (IsPadRebind(_rebind) && KbPressed(Plugin.Cfg.MenuBackKey.Value, KeyCode.Escape, KeyCode.Backspace))
        {
            _rebind = Rebind.None;
            _padCapture.Clear();
            MenuSound(UiSound.Back);
            _kbPressed.Clear();
            return;
        }

        // When CapturePad returns true, the tick ends here and this tick's keyboard presses are
        // dropped.
        if (_menuOpen && Pad.Connected && CapturePad())
        {
            _kbPressed.Clear();
            return;
        }

        // Holding the pad's menu chord for the configured time opens or closes the menu.
        if (Pad.Connected)
        {
            if (Pad.ChordHeld(Plugin.Cfg.PadMenuButton.Value))
            {
                // A negative start time means the chord was not held on the previous tick.
                if (_menuHoldStart < 0f)
                {
                    _menuHoldStart = Time.unscaledTime;
                }
                // _menuHoldFired allows one toggle per hold. Example: with a 0.5 s setting,
                // holding for 2 s toggles once, and releasing re-arms it.
                if (!_menuHoldFired
                    && Time.unscaledTime - _menuHoldStart >= Plugin.Cfg.PadMenuHoldSeconds.Value)
                {
                    _menuHoldFired = true;
                    SetMenuOpen(!_menuOpen);
                }
            }
            else
            {
                _menuHoldStart = -1f;
                _menuHoldFired = false;
            }
        }

        // With the menu closed, only the pad's ability, class and notice-cycle chords act, and
        // keyboard presses are discarded.
        if (!_menuOpen)
        {
            if (Pad.Connected && Pad.ChordDown(Plugin.Cfg.PadAbilityButton.Value))
            {
                TryUseActive();
            }
            OnClassPad();
            if (Pad.Connected && Pad.ChordDown(Plugin.Cfg.PadNoticeCycleButton.Value))
            {
                CycleNotice();
            }
            _kbPressed.Clear();
            return;
        }

        var c = Plugin.Cfg;
        // Every input is read into locals before _kbPressed is cleared below, because KbPressed
        // reads that collection.
        var back = KbPressed(c.MenuBackKey.Value, KeyCode.Backspace) || PadDown(c.PadBackButton.Value);
        var confirm = KbPressed(c.MenuConfirmKey.Value, KeyCode.Space, KeyCode.KeypadEnter)
            || PadDown(c.PadConfirmButton.Value);
        var subL = KbPressed(c.MenuTabLeftKey.Value) || PadDown(c.PadTabLeftButton.Value);
        var subR = KbPressed(c.MenuTabRightKey.Value) || PadDown(c.PadTabRightButton.Value);
        // Shift+Tab moves to the left main tab and plain Tab to the right one.
        var mainL = KbPressed(KeyCode.Tab) && _kbShift || PadDown(c.PadMainTabLeftButton.Value);
        var mainR = KbPressed(KeyCode.Tab) && !_kbShift || PadDown(c.PadMainTabRightButton.Value);
        var secondary = KbPressed(c.MenuSecondaryKey.Value) || PadDown(c.PadSecondaryButton.Value);
        var search = PadDown(c.PadSearchButton.Value);
        var pageUp = KbPressed(KeyCode.PageUp);
        var pageDown = KbPressed(KeyCode.PageDown);

        // Guards against an out-of-range _tab when reading the tab name.
        var tabNow = _tab < TabNames.Length ? TabNames[_tab] : "";
        // Salvage acts only with a gear item under comparison and no dialog open, and only if the
        // store still finds that item.
        if (tabNow == "Gear" && !_dialogOpen && _gearCompare != "")
        {
            if (KbPressed(c.SalvageKey.Value) || PadDown(c.PadSalvageButton.Value))
            {
                var it = _store.Data.FindItem(_gearCompare);
                if (it != null)
                {
                    AskSalvage(it);
                }
            }
        }

        // The class panel's detail view flips on its own key / pad button.
        if (tabNow == "Class" && RunReady && !_dialogOpen)
        {
            if (KbPressed(c.MenuClassViewKey.Value) || PadDown(c.PadClassViewButton.Value))
            {
                ToggleClassView();
            }
        }

        // Because && binds tighter than ||, the Host tab accepts confirm and reset even when
        // RunReady is false.
        var adjustable = (tabNow == "Class" || tabNow == "Attributes" || tabNow == "Perks") && RunReady
            || tabNow == "Host";
        var confirmAttr = adjustable && (KbPressed(c.MenuAttrConfirmKey.Value) || PadDown(c.PadAttrConfirmButton.Value));
        var reset = adjustable && (KbPressed(c.MenuAttrResetKey.Value) || PadDown(c.PadAttrResetButton.Value));

        _kbPressed.Clear();

        // Inside a dialog, back cancels it, and every action except confirm is dropped, including
        // the handlers that rows behind it registered. Movement still passes through, and only the
        // dialog's rows are registered then.
        if (_dialogOpen)
        {
            if (back)
            {
                CloseDialog(DialogChoice.Cancel);
                return;
            }
            // While a dialog is open, confirm only activates its focused button.
            if (confirm)
            {
                _padActivate = true;
            }
            // With the adjust handlers cleared, left and right below fall through to MoveFocus
            // between the dialog's buttons.
            reset = confirmAttr = secondary = mainR = mainL = subR = subL = confirm = false;
            _adjustKey = 0;
            _adjDec = _adjInc = _adjConfirm = null;
            _secondaryKey = 0;
            _secondaryAction = null;
            pageUp = pageDown = false;
        }

        if (back)
        {
            // Back ends the tick, so nothing else pressed at the same time runs.
            NavBack();
            return;
        }
        // Search can only take focus when no rebind is in progress.
        if (search && TabHasSearch && _rebind == Rebind.None)
        {
            FocusSearch(true);
        }

        // Reset yields to a secondary action registered on the focused row.
        var secondaryWins = _secondaryAction != null && _secondaryKey == _focusKey;
        // A confirm on an adjustable tab uses up the secondary press for this tick.
        if (confirmAttr)
        {
            ConfirmTab(tabNow);
            secondary = false;
        }
        // Example: reset and secondary pressed together while the focused row has a secondary
        // action: reset is skipped and the secondary action runs below. Otherwise reset runs and
        // secondary is dropped.
        if (reset && !(secondary && secondaryWins))
        {
            ResetTab(tabNow);
            secondary = false;
        }
        if (subL)
        {
            SwitchSub(-1);
        }
        if (subR)
        {
            SwitchSub(1);
        }
        if (mainL)
        {
            SwitchMain(-1);
        }
        if (mainR)
        {
            SwitchMain(1);
        }
        if (confirm)
        {
            // The row being adjusted owns the confirm key; otherwise the focused row is activated.
            if (_adjConfirm != null && _adjustKey == _focusKey)
            {
                _adjConfirm();
            }
            else
            {
                _padActivate = true;
            }
        }
        if (secondary)
        {
            if (_secondaryAction != null && _secondaryKey == _focusKey)
            {
                MenuSound(UiSound.Click);
                _secondaryAction();
            }
            else if (tabNow == "Guide" && _promptDevice != NavDevice.Pad)
            {
                // On the Guide tab, when the player is not on the pad, the secondary key starts
                // search typing.
                _searching = true;
                MenuSound(UiSound.Click);
            }
            else
            {
                MenuSound(UiSound.Error);
            }
        }

        // Scrolling: the right stick, and PageUp / PageDown in fixed steps.
        var scroll = 0f;
        // Right-stick scrolling scales with deflection, 900 and frame time, so its speed does not
        // depend on frame rate. Pushing up, a positive y, scrolls toward the top.
        if (Pad.Connected && Mathf.Abs(Pad.RightStick.y) > 0.3f)
        {
            scroll = -Pad.RightStick.y * 900f * Time.unscaledDeltaTime;
        }
        // Each PageUp or PageDown moves 400 units, and pressing both in one tick cancels out.
        if (pageUp)
        {
            scroll -= 400f;
        }
        if (pageDown)
        {
            scroll += 400f;
        }
        if (scroll != 0f)
        {
            // The view that ScrollFocused moves is clamped at zero only.
            ScrollFocused(scroll);
        }

        // Movement: held navigation keys first, then the d-pad and the left stick, with a
        // delay before the first repeat.
        var dir = Vector2.zero;
        // Keyboard directions are checked in the order up, down, left, right, and only one axis is
        // used.
        if (KbHeld(NavKeysUp))
        {
            dir = new Vector2(0f, -1f);
        }
        else if (KbHeld(NavKeysDown))
        {
            dir = new Vector2(0f, 1f);
        }
        else if (KbHeld(NavKeysLeft))
        {
            dir = new Vector2(-1f, 0f);
        }
        else if (KbHeld(NavKeysRight))
        {
            dir = new Vector2(1f, 0f);
        }

        // The pad is read only when no navigation key is held.
        if (dir == Vector2.zero && Pad.Connected)
        {
            if (Pad.Held("up"))
            {
                dir = new Vector2(0f, -1f);
            }
            else if (Pad.Held("down"))
            {
                dir = new Vector2(0f, 1f);
            }
            else if (Pad.Held("left"))
            {
                dir = new Vector2(-1f, 0f);
            }
            else if (Pad.Held("right"))
            {
                dir = new Vector2(1f, 0f);
            }
            // D-pad AND left stick both move focus.
            var stick = Pad.LeftStick;
            if (dir == Vector2.zero && stick.magnitude > 0.5f)
            {
                // The stronger axis wins, and y is flipped because stick-up means screen-up.
                // Example: a stick at (0.3, 0.7) gives (0, -1).
                dir = Mathf.Abs(stick.x) > Mathf.Abs(stick.y)
                    ? new Vector2(Mathf.Sign(stick.x), 0f)
                    : new Vector2(0f, -Mathf.Sign(stick.y));
            }
        }

        if (dir == Vector2.zero)
        {
            // Releasing resets the repeat timer, so the next press acts at once.
            _navRepeatAt = 0f;
            _navHeldSince = -1f;
            return;
        }

        var now = Time.unscaledTime;
        if (_navHeldSince < 0f)
        {
            _navHeldSince = now;
        }
        if (now < _navRepeatAt)
        {
            return;
        }

        var horizontalAdjust = dir.x != 0f && _adjustKey == _focusKey && (_adjDec != null || _adjInc != null);
        // Example: a press at t = 10 acts and waits until 10 plus RepeatFirst. After that, plain
        // movement repeats every 0.11 s, and adjusting repeats at RepeatGap of the time held. The
        // zero check runs before _navRepeatAt is overwritten.
        _navRepeatAt = now + (_navRepeatAt == 0f
            ? RepeatFirst
            : horizontalAdjust
                ? RepeatGap(now - _navHeldSince)
                : 0.11f);

        // Left or right on the row being adjusted calls its dec or inc handler instead of moving
        // focus; a direction without a handler gives the error sound.
        if (horizontalAdjust)
        {
            var act = dir.x < 0f ? _adjDec : _adjInc;
            if (act != null)
            {
                act();
                MenuSound(UiSound.Tick);
                return;
            }
            MenuSound(UiSound.Error);
            return;
        }

        MoveFocus(dir);
    }

    private static bool PadDown(string chord) => Pad.Connected && Pad.ChordDown(chord);

    private void EnterFocusMode(NavDevice device)
    {
        _promptDevice = device;        // follows the MOST RECENT input, not most recent change

        // Switching to the device already in use changes nothing more.
        if (_device == device)
        {
            return;
        }

        // Handing over from the mouse lands you on what the mouse was over.
        var fromMouse = _device == NavDevice.Mouse;
        _device  = device;
        _padMode = true;
        // Focus takes over the hovered row only if that row is still registered.
        if (fromMouse && _lastHoverKey != 0 && _focusItems.Exists(f => f.Key == _lastHoverKey))
        {
            _focusKey = _lastHoverKey;
        }
        if (fromMouse)
        {
            // HandlePad calls this before its movement step, so this 0.2 s hold makes the first
            // pad or key press after the mouse only hand focus over, without moving it.
            _navRepeatAt = Time.unscaledTime + 0.20f;
        }
    }

    private void NavBack()
    {
        // Each back press undoes one layer: the on-screen keyboard, then a rebind, then a shop
        // vote, then focus returns to the tab button, and only after that does the menu close.
        if (_osk)
        {
            _osk = false;
            // Closing the on-screen keyboard asks for focus to go back to the search field.
            _searchFocusReq = true;
            MenuSound(UiSound.Back);
            return;
        }
        if (_rebind != Rebind.None)
        {
            _rebind = Rebind.None;
            MenuSound(UiSound.Back);
            return;
        }
        // On the shop tab, back first drops a pending shop vote.
        if (_shopVote != "" && _tab < TabNames.Length && TabNames[_tab] == "Shop")
        {
            _shopVote = "";
            MenuSound(UiSound.Back);
            return;
        }
        // Then back to the tab's own button, and only from there does the menu close.
        var tabKey = _tab < _tabKeys.Length ? _tabKeys[_tab] : 0;
        // This step applies only in pad mode. If the tab button was not registered this pass, back
        // closes the menu.
        if (_padMode && tabKey != 0 && _focusKey != tabKey)
        {
            var at = _focusItems.FindIndex(f => f.Key == tabKey);
            if (at >= 0)
            {
                SetFocus(_focusItems[at], true);
                MenuSound(UiSound.Back);
                return;
            }
        }
        SetMenuOpen(false);
    }

    // ---------------- pad / mouse seam ----------------
    private void SwitchTabTo(int t)
    {
        // The same tab, or any open dialog, makes this a no-op.
        if (t == _tab || _dialogOpen)
        {
            return;
        }

        // The tab being left keeps its focus for when it is opened again.
        _tabFocus[_tab] = _focusKey;
        // Leaving the gear tab marks its new items as seen.
        if (_tab < TabNames.Length && TabNames[_tab] == "Gear")
        {
            _newThisView.Clear();
        }
        _tab = t;
        NoteNavTab(t);
        if (TabNames[t] == "Class")
        {
            ResetClassView();
        }
        _tabSwitchedAt = Time.unscaledTime;
        _searching = false;
        CancelNumEdit();
        _osk = false;

        // Opening Contracts marks the current contract and board levels as seen.
        if (TabNames[t] == "Contracts" && RunReady)
        {
            _seenContractLevel = _store.Data.contractLevel;
            _seenBoardLevel = _store.Data.boardLevel;
        }

        _focusKey = _tabFocus.TryGetValue(t, out var k) ? k : 0;
        _hasLastFocus = false;
        // The adjust and secondary handlers belonged to the old tab's rows and stay empty until
        // the next repaint registers new ones.
        _adjustKey = 0;
        _adjDec = _adjInc = _adjConfirm = null;
        _secondaryKey = 0;
        _secondaryAction = null;
        MenuSound(UiSound.Tick);
    }

    // <summary>
    // Spatial navigation: prefer the nearest item ahead that lines up with the current one,
    // else the item ahead with the best distance score, and scroll it into view.
    // </summary>
    private void MoveFocus(Vector2 dir)
    {
        if (_focusItems.Count == 0)
        {
            return;
        }

        var cur = _focusItems.FindIndex(f => f.Key == _focusKey);
        // If the current focus is not registered, focus jumps to FirstItem whatever the direction.
        if (cur < 0)
        {
            SetFocus(FirstItem(), true);
            return;
        }

        var from = _focusItems[cur].Screen;
        var fc = @from.center;

        int bestAb = -1, bestSide = -1;
        var bestScore = float.MaxValue;
        var bestSideScore = float.MaxValue;
        for (var i = 0; i < _focusItems.Count; i++)
        {
            if (i == cur)
            {
                continue;
            }
            var r = _focusItems[i].Screen;
            var d = r.center - fc;
            // along is the distance in the direction of travel; anything less than 1 px ahead is
            // skipped.
            var along = Vector2.Dot(d, dir);
            if (along <= 1f)
            {
                continue;
            }   // not ahead of us
            // In line: the item overlaps this one across the direction of travel.
            var lane = dir.x != 0f
                ? r.yMax > from.y + 2f && r.y < from.yMax - 2f
                : r.xMax > from.x + 2f && r.x < from.xMax - 2f;
            if (lane && along < bestSideScore)
            {
                bestSideScore = along;
                bestSide = i;
            }
            // Distance, with the cross-axis heavily weighted so a row directly across beats
            // something merely nearer but off to the side.
            var cross = Mathf.Abs(dir.x != 0f ? d.y : d.x);
            // Example: moving right, a row 200 ahead and 0 across scores 200, which beats a row
            // 100 ahead and 60 across at 250.
            var score = along + cross * 2.5f;
            if (score < bestScore)
            {
                bestScore = score;
                bestAb = i;
            }
        }

        // An in-line candidate always beats the best-scoring one; with nothing ahead the error
        // sound plays.
        var pick = bestSide >= 0 ? bestSide : bestAb;
        if (pick >= 0)
        {
            SetFocus(_focusItems[pick], true);
            return;
        }

        MenuSound(UiSound.Error);
    }

    // <summary>
    // The top-left item below the tab row that is visible within its scroll view; the first
    // registered item when none qualifies.
    // </summary>
    private FocusItem FirstItem()
    {
        FocusItem? first = null;
        foreach (var f in _focusItems)
        {
            // _tabRowBottom is in screen coordinates, the same space as Screen.
            if (f.Screen.y < _tabRowBottom)
            {
                continue;     // the tab row is never a start
            }
            // Rows entirely above or below their scroll view's visible area are skipped.
            if (f.ScrollId != 0
                && _scrollViewScreen.TryGetValue(f.ScrollId, out var view)
                && (f.Screen.yMax < view.y || f.Screen.y > view.yMax))
            {
                continue;
            }
            // Rows whose y is within 4 px of each other count as one line. Example: with the
            // current pick at (200, 100), a row at (50, 103) replaces it because it is further
            // left on that line.
            if (first is { } cur && (f.Screen.y > cur.Screen.y + 4f
                    || (Mathf.Abs(f.Screen.y - cur.Screen.y) <= 4f && f.Screen.x >= cur.Screen.x)))
            {
                continue;
            }
            first = f;
        }
        // Falling back to _focusItems[0] needs a non-empty list, which both callers check.
        return first ?? _focusItems[0];
    }

    // <summary>
    // The item whose centre lies nearest the centre of the given rect.
    // </summary>
    private FocusItem NearestTo(Rect where)
    {
        // Needs a non-empty list; on a tie the earlier item is kept.
        var best = _focusItems[0];
        var bestD = float.MaxValue;
        foreach (var f in _focusItems)
        {
            var d = (f.Screen.center - where.center).sqrMagnitude;
            if (d < bestD)
            {
                bestD  = d;
                best    = f;
            }
        }
        return best;
    }

    private void SetFocus(FocusItem f, bool sound = true)
    {
        // Re-focusing the current row plays no sound and does not scroll.
        if (f.Key == _focusKey)
        {
            return;
        }
        _focusKey = f.Key;
        if (sound)
        {
            MenuSound(false);
        }
        KeepInView(f);
    }

    private void KeepInView(FocusItem f)
    {
        // Only rows inside a scroll view whose height was recorded in this pass can be scrolled
        // into view.
        if (f.ScrollId == 0 || !_scrollViewHeights.TryGetValue(f.ScrollId, out var h))
        {
            return;
        }

        ref var pos = ref ScrollRef(f.ScrollId);
        // Example: view height 300, scroll 0, row from 320 to 360: the scroll becomes 360 - 300 +
        // 8 = 68. A row above the view is placed 8 px below its top, but never above 0.
        if (f.Local.y < pos.y)
        {
            pos = new Vector2(pos.x, Mathf.Max(0f, f.Local.y - 8f));
        }
        else if (f.Local.yMax > pos.y + h)
        {
            pos = new Vector2(pos.x, f.Local.yMax - h + 8f);
        }
    }

    private void ScrollFocused(float dy)
    {
        var targetId = 0;
        var i = _focusItems.FindIndex(f => f.Key == _focusKey);
        if (i >= 0)
        {
            targetId = _focusItems[i].ScrollId;
        }

        // Otherwise the first scrollable view on screen takes the input.
        if (targetId == 0)
        {
            // Without a focused scroll view, the first entry the dictionary enumerates takes the
            // input.
            foreach (var kv in _scrollViewHeights)
            {
                targetId = kv.Key;
                break;
            }
        }

        if (targetId == 0)
        {
            return;
        }

        ref var pos = ref ScrollRef(targetId);
        // The scroll is clamped only at zero here.
        pos = new Vector2(pos.x, Mathf.Max(0f, pos.y + dy));
    }

    private ref Vector2 ScrollRef(int id)
    {
        // The position field is returned by ref so callers write it in place; any id not listed
        // falls through to _treeScroll.
        if (id == ScrollClasses) return ref _classScroll;
        if (id == ScrollGear) return ref _gearScroll;
        if (id == ScrollPerks) return ref _perkScroll;
        if (id == ScrollControls) return ref _controlsScroll;
        if (id == ScrollShop) return ref _shopScroll;
        if (id == ScrollAttributes) return ref _attrScroll;
        if (id == ScrollHelp) return ref _helpScroll;
        if (id == ScrollGuideCats) return ref _guideCatScroll;
        if (id == ScrollHost) return ref _hostScroll;
        if (id == ScrollPresets) return ref _presetScroll;
        if (id == ScrollAccount) return ref _accountScroll;
        if (id == ScrollPerkSide) return ref _perkSideScroll;
        if (id == ScrollAttrSide) return ref _attrSideScroll;
        if (id == ScrollGearInspect) return ref _gearInspectScroll;
        if (id == ScrollGearSide) return ref _gearSideScroll;
        if (id == ScrollShopGrid) return ref _shopGridScroll;
        if (id == ScrollShopInspect) return ref _shopInspectScroll;
        if (id == ScrollResearch) return ref _resScroll;
        if (id == ScrollShopResearch) return ref _shopResScroll;
        if (id == ScrollDetail) return ref _detailScroll;
        if (id == ScrollVotes) return ref _voteScroll;
        return ref _treeScroll;
    }

    // ---------------- the register pass ----------------
    //
    // Focusable rows register themselves while a repaint draws them; the collected list takes
    // effect when the pass ends.
    private void BeginFocusPass()
    {
        var evt = Event.current;

        HoldEvents(true);

        // Moving more than 2 px, clicking or using the wheel hands control back to the mouse and
        // leaves pad mode.
        if (evt.type == EventType.Repaint || evt.type == EventType.MouseDown
            || evt.type == EventType.MouseDrag || evt.type == EventType.ScrollWheel)
        {
            if ((evt.mousePosition - _lastMouse).sqrMagnitude > 2f * 2f
                || evt.type == EventType.MouseDown || evt.type == EventType.ScrollWheel)
            {
                _padMode = false;
                _device  = NavDevice.Mouse;
            }
            _lastMouse = evt.mousePosition;
        }

        // Only a repaint rebuilds the list; other events keep the last pass's items.
        if (evt.type != EventType.Repaint)
        {
            return;
        }

        _focusBuilding.Clear();
        _focusKeysThisPass.Clear();
        _scrollViewHeights.Clear();
        // The handlers are cleared so that only rows drawn in this repaint can register adjust or
        // secondary actions.
        _adjustKey = 0;
        _adjDec = _adjInc = _adjConfirm = null;
        _secondaryKey = 0;
        _secondaryLabel = "";
        _secondaryAction = null;
    }

    private void EndFocusPass()
    {
        HoldEvents(false);

        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        // The new list replaces the old one in full.
        _focusItems.Clear();
        _focusItems.AddRange(_focusBuilding);

        if (_menuOpen && _focusItems.Count > 0)
        {
            var cur = _focusItems.FindIndex(f => f.Key == _focusKey);

            if (cur < 0)
            {
                // The focused item is gone: take the one nearest where it was, or the first
                // item when there is no earlier position.
                var fallback = _hasLastFocus ? NearestTo(_lastFocusScreen) : FirstItem();
                _focusKey = fallback.Key;
                KeepInView(fallback);
                cur = _focusItems.FindIndex(f => f.Key == _focusKey);
            }
            if (cur >= 0)
            {
                // This rect is what NearestTo searches from the next time the focused row
                // disappears.
                _lastFocusScreen = _focusItems[cur].Screen;
                _hasLastFocus = true;
            }
        }
        // A confirm that no row took during this repaint is dropped here, so it cannot activate
        // anything later. Other event types return above and keep the flag for the repaint.
        _padActivate = false;
    }

    private int KeyFor(Rect r)
    {
        // The key mixes the scroll id with the rounded x, y and width; height is not used. Because
        // it uses the rect as passed, a row in a scroll view keeps its key while the view scrolls.
        return _currentScrollId * 397
            ^ Mathf.RoundToInt(r.x) * 7919
            ^ Mathf.RoundToInt(r.y) * 104729
            ^ Mathf.RoundToInt(r.width);
    }

    // Registers a focusable row during the repaint; true when the pad focus sits on it.
    private bool RegisterFocus(Rect r)
    {
        // Nothing registers while probing or with the menu closed, and while a dialog is open only
        // the dialog's rows register; the others get false, so no highlight.
        if (_probeOn || !_menuOpen || (_dialogOpen && !_inDialog))
        {
            return false;
        }

        var key = KeyFor(r);
        // A second rect with the same key in one pass is not added again, but it still reports
        // whether it has focus.
        if (Event.current.type == EventType.Repaint && _focusKeysThisPass.Add(key))
        {
            // Corners go to screen space so rows from different groups and scroll views can be
            // compared in MoveFocus.
            var min = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y));
            var max = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            _focusBuilding.Add(new FocusItem
            {
                Key = key,
                Screen = Rect.MinMaxRect(min.x, min.y, max.x, max.y),
                ScrollId = _currentScrollId,
                Local = r,
            });
            // Hover is recorded only in mouse mode, for the handover in EnterFocusMode.
            if (!_padMode && r.Contains(Event.current.mousePosition))
            {
                _lastHoverKey = key;
            }
        }
        // The focus highlight shows only in pad mode.
        return _padMode && key == _focusKey;
    }

    // True once when confirm was pressed with the pad focus on this row.
    private bool PadActivated(Rect r)
    {
        if (_probeOn || !_padActivate || !_padMode || Event.current.type != EventType.Repaint)
        {
            return false;
        }
        if (KeyFor(r) != _focusKey)
        {
            return false;
        }
        // The first matching row drawn in the repaint consumes the confirm.
        _padActivate = false;
        MenuSound(true);
        return true;
    }

    // A focused row that cannot act consumes the confirm with an error sound.
    private void PadRefused(Rect r)
    {
        if (_probeOn)
        {
            return;
        }
        // These are the same conditions as PadActivated, but here the confirm is only used up,
        // with an error sound.
        if (!_padActivate || !_padMode || Event.current.type != EventType.Repaint || KeyFor(r) != _focusKey)
        {
            return;
        }
        _padActivate = false;
        MenuSound(UiSound.Error);
    }

    private bool Adjuster(Rect r, Action dec, Action inc, Action confirm = null)
    {
        // Returns the mouse hover state, and passes this row's dec, inc and confirm handlers to
        // AdjustHandlers.
        var hover = Hover(r);
        AdjustHandlers(r, dec, inc, confirm);
        return hover;
    }
}
