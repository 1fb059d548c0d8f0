/*
 * Turns pad and keyboard input into menu actions and drives a focus cursor across the
 * immediate-mode GUI controls drawn by the menu. HandlePad runs once per update: it picks the
 * active device, handles remapping and hold-to-open, and outside the menu routes pad buttons to
 * gameplay. Inside the menu it maps presses to tab switches, dialog answers, confirm, secondary
 * actions, scrolling and hold-repeat focus moves. During drawing, BeginFocusPass, RegisterFocus,
 * the adjuster and secondary hooks, and EndFocusPass rebuild the list of focus targets on each
 * Repaint. The focus key, the pending activation flag and the adjuster handlers are the shared
 * state that carries a press into the control that acts on it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using RepoRPG.Data;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using Random = UnityEngine.Random;

namespace RepoRPG
{
    /// <summary>
    ///     Owns all RPG state for one profile: attributes, perks, leveling and the authoritative player
    ///     state used by the combat patches. Survives level loads; reset only when the profile changes.
    /// </summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        #region Menu focus / pad navigation

        // Focus keys are a hash of a control's scroll container and its rect – never GUIUtility.GetControlID.
        // Focus targets are registered during the Repaint pass. While menu focus is active the focused control
        // reports itself as focused, so keyboard navigation and the pad share one code path.

        private void HandlePad()
        {
            // Poll runs first so every Connected, AnyActivity, Held and Chord query below reads
            // this frame's pad state.
            Pad.Poll();
            // The pad wins over the keyboard when both are active in the same frame; keyboard
            // presses only switch devices while the menu is open.
            bool padActive = Pad.Connected && Pad.AnyActivity;
            bool kbActive = _menuOpen && _kbPressed.Count > 0;
            if (padActive)
            {
                EnterFocusMode(NavDevice.Pad);
            }
            else if (kbActive)
            {
                EnterFocusMode(NavDevice.Keyboard);
            }

            // An unplugged pad can no longer dictate the prompts
            if (!Pad.Connected && _promptDevice == NavDevice.Pad)
            {
                _promptDevice = NavDevice.Keyboard;
            }

            RebindTimeout();

            // Back aborts a pad-driven capture
            if (IsPadRebind(_rebind) &&
                KbPressed(Plugin.Cfg.MenuBackKey.Value, KeyCode.Escape, KeyCode.Backspace))
            {
                // Capture state is dropped and the keyboard presses are consumed, so the same Back
                // press cannot also close the menu below.
                _rebind = Rebind.None;
                _padCapture.Clear();
                MenuSound(UiSound.Back);
                _kbPressed.Clear();
                return;
            }

            // Remapping takes over everything
            if (_menuOpen && Pad.Connected && CapturePad())
            {
                _kbPressed.Clear();
                return;
            }

            // Hold-to-toggle the menu
            if (Pad.Connected)
            {
                // _menuHoldStart uses -1 as "not holding"; _menuHoldFired limits each hold to one
                // toggle, and releasing the chord resets both for the next hold.
                if (Pad.ChordHeld(Plugin.Cfg.PadMenuButton.Value))
                {
                    if (_menuHoldStart < 0f)
                    {
                        _menuHoldStart = Time.unscaledTime;
                    }

                    if (!_menuHoldFired &&
                        Time.unscaledTime - _menuHoldStart >= Plugin.Cfg.PadMenuHoldSeconds.Value)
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

            // With the menu closed, pad chords go to gameplay (active ability, class input, notice
            // cycling) and no menu navigation runs.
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

                // Keyboard presses gathered for this update are consumed on every exit path, so a
                // press is never replayed on a later call.
                _kbPressed.Clear();
                return;
            }

            // ---- Menu navigation ----
            ModConfig c = Plugin.Cfg;
            // Each action accepts its configured key, any listed fixed fallback keys, or its pad
            // chord.
            bool back = KbPressed(c.MenuBackKey.Value, KeyCode.Backspace) ||
                        PadDown(c.PadBackButton.Value);
            bool confirm = KbPressed(c.MenuConfirmKey.Value, KeyCode.Space, KeyCode.KeypadEnter) ||
                           PadDown(c.PadConfirmButton.Value);
            bool left = KbPressed(c.MenuTabLeftKey.Value) || PadDown(c.PadTabLeftButton.Value);
            bool right = KbPressed(c.MenuTabRightKey.Value) || PadDown(c.PadTabRightButton.Value);
            // Tab alone moves to the next main tab and Shift+Tab to the previous one.
            bool mainLeft = (KbPressed(KeyCode.Tab) && _kbShift) || PadDown(c.PadMainTabLeftButton.Value);
            bool mainRight = (KbPressed(KeyCode.Tab) && !_kbShift) || PadDown(c.PadMainTabRightButton.Value);
            bool secondary = KbPressed(c.MenuSecondaryKey.Value) ||
                             PadDown(c.PadSecondaryButton.Value);
            bool searchBtn = PadDown(c.PadSearchButton.Value);
            bool pgUp = KbPressed(KeyCode.PageUp);
            bool pgDn = KbPressed(KeyCode.PageDown);

            // An out-of-range tab index yields an empty name, which matches none of the
            // tab-specific branches below.
            string tab = _tab < TabNames.Length ? TabNames[_tab] : "";
            if (tab == "Gear" && !_dialogOpen && _gearCompare != "")
            {
                if (KbPressed(c.SalvageKey.Value) || PadDown(c.PadSalvageButton.Value))
                {
                    GearItem target = _store.Data.FindItem(_gearCompare);
                    if (target != null)
                    {
                        AskSalvage(target);
                    }
                }
            }

            if (tab == "Class" && RunReady && !_dialogOpen)
            {
                if (KbPressed(c.MenuClassViewKey.Value) || PadDown(c.PadClassViewButton.Value))
                {
                    ToggleClassView();
                }
            }

            // Because && binds tighter than ||, Host enables refund/reset without RunReady, while
            // Class, Attributes and Perks need it.
            bool classNav = (tab == "Class" || tab == "Attributes" || tab == "Perks") && RunReady ||
                            tab == "Host";
            bool padRefund = classNav && (KbPressed(c.MenuAttrConfirmKey.Value) ||
                                          PadDown(c.PadAttrConfirmButton.Value));
            bool padReset = classNav && (KbPressed(c.MenuAttrResetKey.Value) ||
                                         PadDown(c.PadAttrResetButton.Value));
            // Every keyboard press has been read by this point, so the set is cleared before the
            // dialog branch can return.
            _kbPressed.Clear();

            // While a dialog is open, Back cancels it and confirm only arms activation for the
            // dialog's buttons. Every other action and each registered adjuster or secondary
            // handler is cleared, so nothing behind the dialog can react.
            if (_dialogOpen)
            {
                if (back)
                {
                    CloseDialog(DialogChoice.Cancel);
                    return;
                }

                if (confirm)
                {
                    _padActivate = true;
                }

                back = left = right = mainLeft = mainRight = secondary = padRefund = padReset = false;
                _adjustKey = 0;
                _adjDec = _adjInc = null;
                _adjConfirm = null;
                _secondaryKey = 0;
                _secondaryAction = null;
                pgUp = pgDn = false;
            }

            // Back takes priority over every action below and ends the frame's navigation.
            if (back)
            {
                NavBack();
                return;
            }

            if (searchBtn && TabHasSearch && _rebind == Rebind.None)
            {
                FocusSearch(true);
            }

            // A secondary action only counts when the control that registered it is the one
            // currently focused.
            bool canSecondary = _secondaryAction != null && _secondaryKey == _focusKey;
            // Refund consumes the secondary press, so one button bound to both cannot fire twice.
            if (padRefund)
            {
                ConfirmTab(tab);
                secondary = false;
            }

            // When the same press is also a secondary press and the focused control owns a
            // secondary action, the control's action wins over the tab reset.
            if (padReset && !(secondary && canSecondary))
            {
                ResetTab(tab);
                secondary = false;
            }

            // Sub-tab and main-tab switches run before confirm, so in a dialog-free frame confirm
            // sets activation under the newly chosen tab.
            if (left)
            {
                SwitchSub(-1);
            }

            if (right)
            {
                SwitchSub(1);
            }

            if (mainLeft)
            {
                SwitchMain(-1);
            }

            if (mainRight)
            {
                SwitchMain(1);
            }

            if (confirm)
            {
                // A control that owns its own confirm (buy/remove counters etc.) wins over generic activation.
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
                // A control reveals its actual secondary function by explicitly becoming focused. This keeps
                // gamepad Y, keyboard V, mouse right-click, and the prompt impossible to desynchronize.
                if (_secondaryAction != null && _secondaryKey == _focusKey)
                {
                    MenuSound(UiSound.Click);
                    _secondaryAction();
                }
                else if (tab == "Guide" && _promptDevice != NavDevice.Pad)
                {
                    // Secondary on Guide uses the key where the hint already advertises Secondary
                    _searching = true;
                    MenuSound(UiSound.Click);
                }
                else
                {
                    MenuSound(UiSound.Error);
                }
            }

            // Right-stick scrolls the focused list; the D-pad/arrows move one item at a time
            float scroll = 0f;
            // The deadzone is 0.3. At full deflection and 60 fps, the scroll is about 900 × 0.0167
            // ≈ 15 pixels per frame, and pushing up gives a negative value, which scrolls toward
            // the top. Page Up and Page Down add a fixed 400 pixels per press.
            if (Pad.Connected && Mathf.Abs(Pad.RightStick.y) > 0.3f)
            {
                scroll = -Pad.RightStick.y * 900f * Time.unscaledDeltaTime;
            }

            if (pgUp)
            {
                scroll -= 400f;
            }

            if (pgDn)
            {
                scroll += 400f;
            }

            if (scroll != 0f)
            {
                ScrollFocused(scroll);
            }

            Vector2 dir = Vector2.zero;

            // Direction keys are checked before the pad and only one axis is used. Up is (0,-1)
            // because GUI y grows downward.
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

            // The D-pad is checked only when no key is held.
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

                // No free-floating cursor, so the analog stick is an alternate d-pad
                Vector2 ls = Pad.LeftStick;
                if (dir == Vector2.zero && ls.magnitude > 0.5f)
                {
                    // The stick is read past a 0.5 magnitude and snapped to its dominant axis. For
                    // example, (0.6, -0.4) becomes (1, 0). The y sign is flipped to match GUI
                    // coordinates.
                    dir = Mathf.Abs(ls.x) > Mathf.Abs(ls.y)
                        ? new Vector2(Mathf.Sign(ls.x), 0f)
                        : new Vector2(0f, -Mathf.Sign(ls.y));
                }
            }

            // Releasing every direction resets the repeat timer, so the next press acts at once.
            if (dir == Vector2.zero)
            {
                _navRepeatAt = 0f;
                _navHeldSince = -1f;
                return;
            }

            // _navHeldSince records when the current hold began; the adjuster repeat speed is
            // derived from how long it has lasted.
            float now = Time.unscaledTime;
            if (_navHeldSince < 0f)
            {
                _navHeldSince = now;
            }

            // Gate on the current repeat interval; apply speed on the next
            if (now < _navRepeatAt)
            {
                return;
            }

            // Adjusters get hold-repeat on left/right: sliders and number fields
            bool adjusting = dir.x != 0f && _adjustKey == _focusKey && (_adjDec != null || _adjInc != null);
            // A zero _navRepeatAt marks the first step of a hold, which waits RepeatFirst before
            // repeating. Later steps repeat every 0.11 s for focus moves or at the RepeatGap rate
            // for adjusters. This is checked before the field is overwritten.
            _navRepeatAt = now + (_navRepeatAt == 0f
                               ? RepeatFirst
                               : adjusting
                                   ? RepeatGap(now - _navHeldSince)
                                   : 0.11f);

            // Left and right on a focused adjuster call its decrement or increment instead of
            // moving focus. A missing handler for that side plays an error sound.
            if (adjusting)
            {
                Action act = dir.x < 0f ? _adjDec : _adjInc;
                if (act != null)
                {
                    act();
                    MenuSound(UiSound.Tick);
                }
                else
                {
                    MenuSound(UiSound.Error);
                }

                return;
            }

            MoveFocus(dir);
        }

        /// <summary>
        /// Pad chords only count while a pad is connected.
        /// </summary>
        private static bool PadDown(string chord)
        {
            return Pad.Connected && Pad.ChordDown(chord);
        }

        /// <summary>
        /// Prompts always follow the last used device, even when focus mode is already on for it.
        /// </summary>
        private void EnterFocusMode(NavDevice device)
        {
            _promptDevice = device;
            if (_device == device)
            {
                return;
            }

            bool fromMouse = _device == NavDevice.Mouse;
            _device = device;
            _padMode = true;
            // When leaving the mouse, focus moves to the last hovered control, but only if it was
            // registered in the latest pass.
            if (fromMouse && _lastHoverKey != 0 && _focusItems.Exists(f => f.Key == _lastHoverKey))
            {
                _focusKey = _lastHoverKey;
            }

            // Do not let a stale one-frame pointer hover immediately override a controller/key navigation action.
            if (fromMouse)
            {
                // This delays the first navigation step by 0.2 s. A leftover pointer hover then
                // can't be taken as the first move.
                _navRepeatAt = Time.unscaledTime + 0.2f;
            }
        }

        /// <summary>
        /// Back unwinds in order: on-screen keyboard, key rebinding, shop vote, focus on the tab
        /// row, and finally closing the menu.
        /// </summary>
        private void NavBack()
        {
            // Each Back press undoes exactly one thing
            if (_osk)
            {
                // Closing the on-screen keyboard asks for focus to return to the search field.
                _osk = false;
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

            if (_shopVote != "" && _tab < TabNames.Length && TabNames[_tab] == "Shop")
            {
                _shopVote = "";
                MenuSound(UiSound.Back);
                return;
            }

            // Back drops focus to the tab row first
            int tabKey = _tab < _tabKeys.Length ? _tabKeys[_tab] : 0;
            // In focus mode, Back first moves focus to the current tab's entry in the tab row, if
            // that tab button was registered. The next Back then closes the menu.
            if (_padMode && tabKey != 0 && _focusKey != tabKey &&
                _focusItems.FindIndex(f => f.Key == tabKey) is var ti && ti >= 0)
            {
                SetFocus(_focusItems[ti]);
                MenuSound(UiSound.Back);
                return;
            }

            SetMenuOpen(false);
        }

        /// <summary>
        /// Switching to the current tab, or switching while a dialog is open, does nothing.
        /// </summary>
        private void SwitchTabTo(int t)
        {
            if (t == _tab || _dialogOpen)
            {
                return;
            }

            // Each tab's last focus key is stored, so coming back to a tab restores the control
            // left there.
            _tabFocus[_tab] = _focusKey; // remember where this tab was left
            if (_tab < TabNames.Length && TabNames[_tab] == "Gear")
            {
                // Leaving the Gear tab clears its set of items marked new in this view.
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
            // Opening Contracts records the current contract and board levels as seen.
            if (TabNames[t] == "Contracts" && RunReady)
            {
                _seenContractLevel = _store.Data.contractLevel;
                _seenBoardLevel = _store.Data.boardLevel;
            }

            // A tab with no stored focus gets key 0, which matches no control. EndFocusPass then
            // picks its first item.
            _focusKey = _tabFocus.TryGetValue(t, out int back) ? back : 0;
            // Without a last-focus rect, EndFocusPass uses FirstItem instead of the control
            // nearest to where focus was on the old tab.
            _hasLastFocus = false;
            // Adjuster and secondary handlers belonged to the old tab's controls and are cleared
            // until the new tab registers its own.
            _adjustKey = 0;
            _adjDec = _adjInc = null;
            _adjConfirm = null;
            _secondaryKey = 0;
            _secondaryAction = null;
            MenuSound(UiSound.Tick);
        }

        /// <summary>
        /// Moves focus in a grid direction between controls laid out freely. A candidate in the
        /// same row or column (for a vertical move) is preferred. Otherwise the lowest weighted
        /// distance wins.
        /// </summary>
        private void MoveFocus(Vector2 dir)
        {
            if (_focusItems.Count == 0)
            {
                return;
            }

            int curIdx = _focusItems.FindIndex(f => f.Key == _focusKey);
            // If the focused control is no longer registered, the move lands on the first item
            // instead.
            if (curIdx < 0)
            {
                SetFocus(FirstItem());
                return;
            }

            Rect cur = _focusItems[curIdx].Screen;
            Vector2 from = cur.center;

            int best = -1;
            int best98 = -1;
            float bestScore = float.MaxValue;
            float bestAligned = float.MaxValue;
            for (int i = 0; i < _focusItems.Count; i++)
            {
                if (i == curIdx)
                {
                    continue;
                }

                FocusItem f = _focusItems[i];
                Rect r = f.Screen;
                Vector2 delta = r.center - from;
                // Forward is the distance along the move direction. Candidates less than about 1
                // pixel ahead, or behind, are skipped.
                float forward = Vector2.Dot(delta, dir);
                if (forward <= 1f)
                {
                    continue;
                }

                // Aligned means the candidate overlaps the current control by more than 2 pixels
                // on the cross axis, for example sharing a row when moving sideways. The nearest
                // such candidate is stored in best98.
                bool aligned = dir.x != 0f
                    ? r.yMax > cur.y + 2f &&
                      r.y < cur.yMax - 2f
                    : r.xMax > cur.x + 2f &&
                      r.x < cur.xMax - 2f;
                if (aligned && forward < bestAligned)
                {
                    bestAligned = forward;
                    best98 = i;
                }

                float cross = Mathf.Abs(dir.x != 0f ? delta.y : delta.x);
                // Sideways offset costs 2.5 times as much as forward distance. Moving right, a
                // control at (100, 20) scores 150, which beats one at (60, 40), which scores 160.
                float score = forward + cross * 2.5f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            // An aligned candidate always beats the scored one. If no candidate lies ahead, an
            // error sound plays and focus stays.
            int chosen = best98 >= 0 ? best98 : best;
            if (chosen >= 0)
            {
                SetFocus(_focusItems[chosen]);
            }
            else
            {
                MenuSound(UiSound.Error);
            }
        }

        /// <summary>
        /// Finds the top-left content control. Items within 4 pixels vertically count as one row,
        /// and the leftmost item in that row wins. For example, an item at y=103, x=10 beats one at
        /// y=100, x=50.
        /// </summary>
        private FocusItem FirstItem()
        {
            FocusItem? best = null;
            foreach (FocusItem f in _focusItems)
            {
                // Skip the tab row: anything above content is chrome (tabs/close/profile)
                if (f.Screen.y < _tabRowBottom)
                {
                    continue;
                }

                if (f.ScrollId != 0 && _scrollViewScreen.TryGetValue(f.ScrollId, out Rect view) &&
                    (f.Screen.yMax < view.y || f.Screen.y > view.yMax))
                {
                    continue; // off-screen in a scrollable list: a different control owns that spot
                }

                if (best == null || f.Screen.y < best.Value.Screen.y - 4f ||
                    (Mathf.Abs(f.Screen.y - best.Value.Screen.y) <= 4f && f.Screen.x < best.Value.Screen.x))
                {
                    best = f;
                }
            }

            // If every item was skipped as chrome or off-screen, the first registered item is
            // used. The caller must make sure the list is not empty.
            return best ?? _focusItems[0];
        }

        /// <summary>
        /// Returns the control whose center is closest, by squared distance, to the given screen
        /// rect. It reads item 0 first, so the list must not be empty.
        /// </summary>
        private FocusItem NearestTo(Rect where)
        {
            FocusItem best = _focusItems[0];
            float bestD = float.MaxValue;
            foreach (FocusItem f in _focusItems)
            {
                float d = (f.Screen.center - where.center).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = f;
                }
            }

            return best;
        }

        private void SetFocus(FocusItem f, bool sound = true)
        {
            // Re-focusing the current control is a no-op, so it plays no sound and does not
            // scroll.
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

        /// <summary>
        /// Scrolls the control's list by the least amount that shows the whole control, with an
        /// 8-pixel margin. Controls outside a scroll view, or in one not drawn this pass, are left
        /// alone.
        /// </summary>
        private void KeepInView(FocusItem f)
        {
            if (f.ScrollId == 0 || !_scrollViewHeights.TryGetValue(f.ScrollId, out float viewH))
            {
                return;
            }

            // Local is in scroll-content coordinates, so it compares directly with the scroll
            // offset.
            ref Vector2 sc = ref ScrollRef(f.ScrollId);
            if (f.Local.y < sc.y)
            {
                sc.y = Mathf.Max(0f, f.Local.y - 8f);
            }
            else if (f.Local.yMax > sc.y + viewH)
            {
                // For example, with a view height of 300, a scroll of 0 and a control spanning 320
                // to 350, the scroll becomes 350 − 300 + 8 = 58.
                sc.y = f.Local.yMax - viewH + 8f;
            }
        }

        /// <summary>Scrolls the focused control's list, or the first registered list when nothing scrollable has focus.</summary>
        private void ScrollFocused(float dy)
        {
            // The scroll id comes from the focused control; 0 means it is not inside a scroll
            // view.
            int id = 0;
            int fi = _focusItems.FindIndex(f => f.Key == _focusKey);
            if (fi >= 0)
            {
                id = _focusItems[fi].ScrollId;
            }

            if (id == 0)
            {
                foreach (KeyValuePair<int, float> kv in _scrollViewHeights)
                {
                    id = kv.Key;
                    break;
                }
            }

            if (id == 0)
            {
                return;
            }

            ref Vector2 sc = ref ScrollRef(id);
            // Only the lower bound is applied here.
            sc.y = Mathf.Max(0f, sc.y + dy);
        }

        /// <summary>
        /// Maps a scroll id to the field that holds that list's offset. The field is returned by
        /// reference so callers change it in place.
        /// </summary>
        private ref Vector2 ScrollRef(int id)
        {
            if (id == ScrollClasses)
            {
                return ref _classScroll;
            }

            if (id == ScrollGear)
            {
                return ref _gearScroll;
            }

            if (id == ScrollPerks)
            {
                return ref _perkScroll;
            }

            if (id == ScrollControls)
            {
                return ref _controlsScroll;
            }

            if (id == ScrollShop)
            {
                return ref _shopScroll;
            }

            if (id == ScrollAttributes)
            {
                return ref _attrScroll;
            }

            if (id == ScrollHelp)
            {
                return ref _helpScroll;
            }

            if (id == ScrollGuideCats)
            {
                return ref _guideCatScroll;
            }

            if (id == ScrollHost)
            {
                return ref _hostScroll;
            }

            if (id == ScrollPresets)
            {
                return ref _presetScroll;
            }

            if (id == ScrollAccount)
            {
                return ref _accountScroll;
            }

            if (id == ScrollPerkSide)
            {
                return ref _perkSideScroll;
            }

            if (id == ScrollAttrSide)
            {
                return ref _attrSideScroll;
            }

            if (id == ScrollGearInspect)
            {
                return ref _gearInspectScroll;
            }

            if (id == ScrollGearSide)
            {
                return ref _gearSideScroll;
            }

            if (id == ScrollShopGrid)
            {
                return ref _shopGridScroll;
            }

            if (id == ScrollShopInspect)
            {
                return ref _shopInspectScroll;
            }

            if (id == ScrollResearch)
            {
                return ref _resScroll;
            }

            if (id == ScrollShopResearch)
            {
                return ref _shopResScroll;
            }

            if (id == ScrollDetail)
            {
                return ref _detailScroll;
            }

            if (id == ScrollVotes)
            {
                return ref _voteScroll;
            }

            // Any id not listed above, including 0, falls through to the tree scroll.
            return ref _treeScroll;
        }

        /// <summary>Runs at the start of each menu draw pass; arms the per-pass registries and input holding.</summary>
        private void BeginFocusPass()
        {
            Event e = Event.current;
            HoldEvents(true);

            // Pointer activity here means a move of more than 2 pixels (squared distance 4), a
            // click or a wheel event. Any of these leaves focus mode for mouse mode.
            if (e.type == EventType.Repaint || e.type == EventType.MouseDown || e.type == EventType.MouseDrag ||
                e.type == EventType.ScrollWheel)
            {
                if ((e.mousePosition - _lastMouse).sqrMagnitude > 4f ||
                    e.type == EventType.MouseDown || e.type == EventType.ScrollWheel)
                {
                    _padMode = false;
                    _device = NavDevice.Mouse;
                }

                _lastMouse = e.mousePosition;
            }

            // The registries are rebuilt only on Repaint. The handlers are cleared because
            // controls register them again while being drawn.
            if (e.type == EventType.Repaint)
            {
                _focusBuilding.Clear();
                _focusKeysThisPass.Clear();
                _scrollViewHeights.Clear();
                _adjustKey = 0;
                _adjDec = _adjInc = null;
                _adjConfirm = null;
                _secondaryKey = 0;
                _secondaryLabel = "";
                _secondaryAction = null;
            }
        }

        /// <summary>Commits the registry and resolves the pad/keyboard focus onto an actual control.</summary>
        private void EndFocusPass()
        {
            HoldEvents(false);
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // The list built during this Repaint replaces the previous one, so navigation between
            // frames always uses the latest layout.
            _focusItems.Clear();
            _focusItems.AddRange(_focusBuilding);

            if (_menuOpen && _focusItems.Count > 0)
            {
                int idx = _focusItems.FindIndex(f => f.Key == _focusKey);
                // When the focus key matches no control, focus goes to the control nearest the
                // last focused rect or, failing that, to the first item. The new control is
                // scrolled into view.
                if (idx < 0)
                {
                    FocusItem ni = _hasLastFocus
                        ? NearestTo(_lastFocusScreen)
                        : FirstItem();
                    _focusKey = ni.Key;
                    KeepInView(ni);
                    idx = _focusItems.FindIndex(x => x.Key == _focusKey);
                }

                if (idx >= 0)
                {
                    // The rect is remembered so that if this control disappears later, focus can
                    // go to its nearest neighbour.
                    _lastFocusScreen = _focusItems[idx].Screen;
                    _hasLastFocus = true;
                }
            }

            // A confirm not claimed by any control during this Repaint is dropped, so it can't
            // activate a control in a later frame.
            _padActivate = false;
        }

        /// <summary>Registration key for a focusable control: scroll container + rect.
        /// Independent of GUIUtility.GetControlID, so skipped controls can't desync passes.</summary>
        private int KeyFor(Rect r)
        {
            // Multiplication binds tighter than XOR, so each scaled term is XORed. Height is not
            // part of the key, and the scroll id is, so identical rects in different lists get
            // different keys.
            return _currentScrollId * 397 ^
                   Mathf.RoundToInt(r.x) * 7919 ^ Mathf.RoundToInt(r.y) * 104729 ^ Mathf.RoundToInt(r.width);
        }

        /// <summary>Registers a focus target for the element drawn next and reports whether focus is on it.
        /// Call from the same branch that draws the element; draws nothing itself.</summary>
        private bool RegisterFocus(Rect r)
        {
            // Controls are not focusable in probe mode or while the menu is closed. While a dialog
            // is open, only controls inside the dialog can take focus.
            if (_probeOn || !_menuOpen || (_dialogOpen && !_inDialog))
            {
                return false;
            }

            int key = KeyFor(r);
            // Registration happens only on Repaint. A key already added this pass is not added
            // again, so a repeated rect yields one target.
            if (Event.current.type == EventType.Repaint && _focusKeysThisPass.Add(key))
            {
                // Both corners are converted to screen space, so controls inside different scroll
                // views can be compared by MoveFocus and FirstItem.
                Vector2 p = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y));
                Vector2 q = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
                _focusBuilding.Add(new FocusItem
                {
                    Key = key,
                    Screen = Rect.MinMaxRect(p.x, p.y, q.x, q.y),
                    ScrollId = _currentScrollId,
                    Local = r
                });
                // Hover is recorded only in mouse mode, so that EnterFocusMode can start from it.
                if (!_padMode && r.Contains(Event.current.mousePosition))
                {
                    _lastHoverKey = key;
                }
            }

            // The highlight is reported on every event type, but only in focus mode.
            return _padMode && key == _focusKey;
        }

        /// <summary>True once when the focused control is confirmed (pad confirm or pad click).</summary>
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

            // Clearing the flag lets only one control consume each confirm press.
            _padActivate = false;
            MenuSound(true);
            return true;
        }

        /// <summary>Buzzes when a confirm press lands on a refused button (one sound per press).</summary>
        private void PadRefused(Rect r)
        {
            if (_probeOn)
            {
                return;
            }

            // Same checks as PadActivated, but it consumes the press with an error sound instead
            // of activating anything.
            if (!_padActivate || !_padMode || Event.current.type != EventType.Repaint || KeyFor(r) != _focusKey)
            {
                return;
            }

            _padActivate = false;
            MenuSound(UiSound.Error);
        }

        /// <summary>Pad adjuster: this control displays the focus highlight and owns left/right. Returns mouse hover.</summary>
        private bool Adjuster(Rect r, Action dec, Action inc, Action confirm = null)
        {
            // Hover and handler registration are separate, so a control that draws its own focus
            // box can call AdjustHandlers directly.
            bool hover = Hover(r);
            AdjustHandlers(r, dec, inc, confirm);
            return hover;
        }

        /// <summary>Registers left/right (and optional confirm) handlers for a control that draws its own focus box.</summary>
        private void AdjustHandlers(Rect r, Action dec, Action inc, Action confirm = null)
        {
            if (_probeOn)
            {
                return;
            }

            if (_dialogOpen && !_inDialog)
            {
                return;
            }

            // Only the focused control's handlers are stored, and only on Repaint. This is the
            // same pass in which BeginFocusPass cleared them.
            if (Event.current.type != EventType.Repaint || KeyFor(r) != _focusKey)
            {
                return;
            }

            _adjustKey = _focusKey;
            _adjDec = dec;
            _adjInc = inc;
            _adjConfirm = confirm;
        }

        /// <summary>Registers the focused control's secondary/context action (pad Y / keyboard V / right-click).</summary>
        private void SecondaryAction(Rect r, string label, Action action)
        {
            if (_probeOn)
            {
                return;
            }

            if (_dialogOpen && !_inDialog)
            {
                return;
            }

            // As with adjusters, only the focused control's action is recorded. HandlePad later
            // checks that _secondaryKey still equals the focus key.
            if (Event.current.type != EventType.Repaint || KeyFor(r) != _focusKey)
            {
                return;
            }

            _secondaryKey = _focusKey;
            _secondaryLabel = label;
            _secondaryAction = action;
        }

        /// <summary>Real scrollbar width (skin-derived, ~16), shared between BeginScroll and content-width math.</summary>
        private float ScrollbarW
        {
            get
            {
                GUIStyle v = GUI.skin != null ? GUI.skin.verticalScrollbar : null;
                // Uses the skin's fixed width plus horizontal margin, and never less than 16; 16
                // is also the fallback when no skin is available.
                return v == null ? 16f : Mathf.Max(16f, v.fixedWidth + v.margin.horizontal);
            }
        }

        /// <summary>Inner content width that fits next to a visible scrollbar inside the current container.</summary>
        private float ScrollW(Rect view)
        {
            // For example, a 300-pixel view with a 16-pixel bar leaves 300 − 16 − 6 = 278. The
            // result never drops below 20.
            return Mathf.Max(20f, view.width - ScrollbarW - 6f);
        }

        private Vector2 BeginScroll(int id, Rect view, Vector2 scroll, Rect content)
        {
            // Clamping the content width to the inner width keeps horizontal scrolling from ever
            // being needed.
            content.width = Mathf.Min(content.width, ScrollW(view));
            scroll.x = 0f; // force-close horizontal scroll
            if (_probeOn)
            {
                ProbeScrollBegin(view);
                Vector2 sp = GUI.BeginScrollView(view, scroll, content, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
                sp.x = 0f;
                return scroll;
            }

            // The view height and screen rect recorded here are read by KeepInView, FirstItem and
            // ScrollFocused for this id.
            _scrollViewHeights[id] = view.height;
            Vector2 p = GUIUtility.GUIToScreenPoint(new Vector2(view.x, view.y));
            Vector2 q = GUIUtility.GUIToScreenPoint(new Vector2(view.xMax, view.yMax));
            _scrollViewScreen[id] = Rect.MinMaxRect(p.x, p.y, q.x, q.y);
            // Every control registered until EndScroll is tagged with this id, which also goes
            // into its focus key.
            _currentScrollId = id;
            Color save = GUI.backgroundColor;
            // The accent tint applies only to this scroll view call and is restored right after
            // it.
            GUI.backgroundColor = ClassTheme.Cur.Accent;
            Vector2 o = GUI.BeginScrollView(view, scroll, content, false, false, GUIStyle.none,
                                            GUI.skin.verticalScrollbar);
            o.x = 0f; // force-close horizontal scroll
            GUI.backgroundColor = save;
            return o;
        }

        /// <summary>
        /// This must pair with BeginScroll. Resetting the id to 0 keeps controls drawn after the
        /// list from being tagged with it.
        /// </summary>
        private void EndScroll()
        {
            GUI.EndScrollView();
            ProbeScrollEnd();
            _currentScrollId = 0;
        }

        /// <summary>
        /// The prompt row height is 26 pixels scaled by the font multiplier.
        /// </summary>
        private float PromptRowH => 26f * _fontMul;
        #endregion
    }
}
