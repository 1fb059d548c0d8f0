/*
 * Runs the panel plumbing for the character menu and the flow for queuing and confirming picks. On
 * the Repaint pass, the focused control registers its adjust and secondary handlers under the
 * focus key, and BuildPrompts later reads them to choose which button hints to show. Scroll views
 * record their screen rect and height for wheel and stick input. The prompt strip's height comes
 * from the maximal prompt list, so it stays fixed while the current list is drawn with the same
 * wrapping rule. Talent and perk picks collect in pending dictionaries; confirming validates them,
 * then applies them here or sends one commit per kind to the host, and that in-flight commit
 * blocks further edits of the same kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Stores dec, inc and confirm only for the control whose rect key equals the focus key, so
    /// left/right input later goes to the focused row through _adjustKey. Nothing is stored while
    /// _probeOn is set, or for controls outside an open dialog, so rows behind a dialog cannot take
    /// the handlers.
    /// </summary>
    private void AdjustHandlers(Rect r, Action dec, Action inc, Action confirm = null)
    {
        if (_probeOn) return;
        if (_dialogOpen && !_inDialog) return;
        // Only the Repaint event registers, so the handlers are captured once per frame and not
        // again for every IMGUI event.
        if (Event.current.type != EventType.Repaint || KeyFor(r) != _focusKey) return;
        _adjustKey = _focusKey;
        _adjDec = dec;
        _adjInc = inc;
        _adjConfirm = confirm;
    }

    /// <summary>
    /// Uses the same gating as AdjustHandlers. The stored label becomes the prompt text in
    /// BuildPrompts, but only while _secondaryKey matches the focus key in pad mode.
    /// </summary>
    private void SecondaryAction(Rect r, string label, Action action)
    {
        if (_probeOn) return;
        if (_dialogOpen && !_inDialog) return;
        if (Event.current.type != EventType.Repaint || KeyFor(r) != _focusKey) return;
        _secondaryKey = _focusKey;
        _secondaryLabel = label;
        _secondaryAction = action;
    }

    // ---------------------------------------------------------------------
    //  Scroll views
    // ---------------------------------------------------------------------

    private float ScrollbarW
    {
        get
        {
            // Takes the skin scrollbar's fixed width plus its horizontal margins, never less than
            // 16, and falls back to 16 when there is no skin or scrollbar style.
            var bar = GUI.skin != null ? GUI.skin.verticalScrollbar : null;
            if (bar != null) return Mathf.Max(16f, bar.fixedWidth + bar.margin.horizontal);
            return 16f;
        }
    }

    /// <summary>
    /// Width left for content beside the scrollbar and a 6-pixel gutter. For example, a 300-wide
    /// view with a 16-wide bar gives 278; the floor of 20 stops very narrow views from reaching
    /// zero or going negative.
    /// </summary>
    private float ScrollW(Rect view) => Mathf.Max(20f, view.width - ScrollbarW - 6f);

    /// Vertical-only scroll view; remembers where it sits on screen so the
    /// wheel and pad stick can find it.
    private Vector2 BeginScroll(int id, Rect view, Vector2 scroll, Rect content)
    {
        // Clamping the content width and forcing x to zero keep the view vertical-only: there is
        // no horizontal bar (GUIStyle.none) and no sideways drift.
        content.width = Mathf.Min(content.width, ScrollW(view));
        scroll.x = 0f;
        // In probe mode the view is still opened, so EndScroll stays paired with it. No rect,
        // height or current id is recorded, and the incoming scroll is returned unchanged.
        if (_probeOn)
        {
            ProbeScrollBegin(view);
            GUI.BeginScrollView(view, scroll, content, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar);
            return scroll;
        }
        // Stored per id so wheel and stick input can find the view under the pointer and scroll it
        // by its height. A non-empty _scrollViewHeights also turns on the Scroll prompt.
        _scrollViewHeights[id] = view.height;
        // GUIToScreenPoint removes the offsets of enclosing groups, so the stored rect lines up
        // with the screen-space mouse position.
        var min = GUIUtility.GUIToScreenPoint(new Vector2(view.x, view.y));
        var max = GUIUtility.GUIToScreenPoint(new Vector2(view.xMax, view.yMax));
        _scrollViewScreen[id] = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        _currentScrollId = id;
        // The accent tint colors the scrollbar, and the previous background color is restored
        // right after so the tint does not reach later controls.
        var oldBg = GUI.backgroundColor;
        GUI.backgroundColor = ClassTheme.Cur.Accent;
        var result = GUI.BeginScrollView(view, scroll, content, false, false,
            GUIStyle.none, GUI.skin.verticalScrollbar);
        result.x = 0f;
        GUI.backgroundColor = oldBg;
        return result;
    }

    /// <summary>
    /// Must follow every BeginScroll, in probe mode or not; resetting _currentScrollId to 0 means
    /// no scroll view is open.
    /// </summary>
    private void EndScroll()
    {
        GUI.EndScrollView();
        ProbeScrollEnd();
        _currentScrollId = 0;
    }

    // ---------------------------------------------------------------------
    //  Button prompts
    // ---------------------------------------------------------------------

    private float PromptRowH => 26f * _fontMul;

    /// Fills the prompt list for the current state; maximal lists every
    /// prompt that can ever show, so the strip's height never jumps.
    private void BuildPrompts(bool maximal)
    {
        _prompts.Clear();
        var cfg = Plugin.Cfg;
        // Pad glyphs are shown only when the pad was the last device used and is still connected;
        // otherwise keyboard labels are shown.
        var pad = _promptDevice == NavDevice.Pad && Pad.Connected;
        var kind = Pad.Kind;

        string[] Glyphs(string padChord, KeyCode key) =>
            pad ? new[] { PadLabel(padChord, kind) } : new[] { KeyLabel(key) };

        _prompts.Add((pad ? new[] { PadLabel("up", kind) } : new[] { "WASD" }, "Move"));
        // An open dialog shows only Move, Select and Cancel. The maximal pass ignores the dialog
        // so the strip is sized for every prompt.
        if (_dialogOpen && !maximal)
        {
            _prompts.Add((Glyphs(cfg.PadConfirmButton.Value, cfg.MenuConfirmKey.Value), "Select"));
            _prompts.Add((Glyphs(cfg.PadBackButton.Value, cfg.MenuBackKey.Value), "Cancel"));
            return;
        }
        // && binds tighter than ||, so adjusting is true in the maximal pass, or when a control
        // registered adjust handlers (_adjustKey not 0), that control has focus, and pad mode is
        // on.
        var adjusting = maximal || _adjustKey != 0 && _adjustKey == _focusKey && _padMode;
        if (adjusting)
            _prompts.Add((pad ? new[] { "D-PAD L/R" } : new[] { "A/D" }, "Adjust"));
        // The confirm glyph reads Confirm instead of Select when the focused adjustable control
        // also registered a confirm action.
        _prompts.Add((Glyphs(cfg.PadConfirmButton.Value, cfg.MenuConfirmKey.Value),
            maximal || adjusting && _adjConfirm != null ? "Confirm" : "Select"));
        _prompts.Add((Glyphs(cfg.PadBackButton.Value, cfg.MenuBackKey.Value), "Back"));
        _prompts.Add((pad
            ? new[] { PadLabel(cfg.PadMainTabLeftButton.Value, kind), PadLabel(cfg.PadMainTabRightButton.Value, kind) }
            : new[] { "1-4" }, "Main tabs"));
        _prompts.Add((pad
            ? new[] { PadLabel(cfg.PadTabLeftButton.Value, kind), PadLabel(cfg.PadTabRightButton.Value, kind) }
            : new[] { KeyLabel(cfg.MenuTabLeftKey.Value), KeyLabel(cfg.MenuTabRightKey.Value) }, "Sub-tabs"));
        var secondaryShown = _secondaryAction != null && _secondaryKey == _focusKey && _padMode;
        if (maximal || secondaryShown)
            _prompts.Add((Glyphs(cfg.PadSecondaryButton.Value, cfg.MenuSecondaryKey.Value),
                maximal ? "Action" : _secondaryLabel));
        // An out-of-range tab index gives an empty name, which matches no tab below, so
        // TabHasPending returns false.
        var tab = _tab < TabNames.Length ? TabNames[_tab] : "";
        if (maximal || TabHasPending(tab))
        {
            _prompts.Add((Glyphs(cfg.PadAttrConfirmButton.Value, cfg.MenuAttrConfirmKey.Value), "Apply"));
            // Reset is not shown when it shares its button with a shown action.
            var resetShared = !maximal && secondaryShown && (pad
                ? cfg.PadAttrResetButton.Value.Trim().ToLowerInvariant() ==
                  cfg.PadSecondaryButton.Value.Trim().ToLowerInvariant()
                : cfg.MenuAttrResetKey.Value == cfg.MenuSecondaryKey.Value);
            if (!resetShared)
                _prompts.Add((Glyphs(cfg.PadAttrResetButton.Value, cfg.MenuAttrResetKey.Value), "Reset"));
            if (!pad && (maximal || CanUndo))
                _prompts.Add((new[] { KeyLabel(cfg.MenuUndoKey.Value) }, "Undo"));
        }
        // The toggle label names the view it switches to: Trees while effects are showing, Effects
        // otherwise.
        if (maximal || tab == "Class" && RunReady)
            _prompts.Add((Glyphs(cfg.PadClassViewButton.Value, cfg.MenuClassViewKey.Value),
                maximal ? "Effects" : _showEffects ? "Trees" : "Effects"));
        if (!pad && (maximal || tab == "Guide"))
            _prompts.Add((new[] { _searching ? "ENTER" : KeyLabel(cfg.MenuSecondaryKey.Value) },
                _searching ? "Done searching" : "Search guide"));
        // The Host tab's search prompts depend on whether a search is being typed; none are added
        // while a preset name is being typed.
        if (!maximal && tab == "Host" && !_presetTyping)
        {
            if (_searching && !pad)
            {
                _prompts.Add((new[] { "ENTER" }, "Done"));
                _prompts.Add((new[] { "DOWN" }, "Results"));
                _prompts.Add((new[] { "ESC" }, "Clear"));
            }
            else if (!_searching)
            {
                _prompts.Add((pad ? new[] { PadLabel(cfg.PadSearchButton.Value, kind) } : new[] { "/", "CTRL+F" },
                    "Search"));
            }
        }
        if (!maximal && tab == "Guide" && !_searching && pad)
            _prompts.Add((new[] { PadLabel(cfg.PadSearchButton.Value, kind) }, "Search"));
        // A non-zero _numEditKey means a number field is being typed into.
        if (!pad && !maximal && _numEditKey != 0)
        {
            _prompts.Add((new[] { "ENTER" }, "Set value"));
            _prompts.Add((new[] { "ESC" }, "Cancel"));
        }
        // A preset rename is in progress when _presetEdit differs from its default value.
        if (!pad && !maximal && tab == "Host" && _searching && _presetEdit != default(PresetEdit))
        {
            _prompts.Add((new[] { "ENTER" }, "Save name"));
            _prompts.Add((new[] { "ESC" }, "Cancel"));
        }
        if (!pad && (maximal || !_dialogOpen))
            _prompts.Add((new[] { "5-9" }, "Gear, Shop, Votes, Contracts, Settings"));
        if (maximal || _scrollViewHeights.Count > 0)
            _prompts.Add((pad ? new[] { PadLabel("rs", kind) } : new[] { "WHEEL" }, "Scroll"));
    }

    /// <summary>
    /// Measured in the tab style with 14 scaled units of padding, and never narrower than the row
    /// height, so single-letter glyphs get square boxes.
    /// </summary>
    private float GlyphW(string g)
    {
        _measure.text = g;
        return Mathf.Max(PromptRowH, _tabStyle.CalcSize(_measure).x + 14f * _fontMul);
    }

    /// <summary>
    /// Measured in upper case because labels are drawn in upper case.
    /// </summary>
    private float LabelW(string label)
    {
        _measure.text = label.ToUpperInvariant();
        return _promptStyle.CalcSize(_measure).x + 2f;
    }

    /// <summary>
    /// Each glyph takes its width plus 4, then 4 more before the label. For example, one 26-wide
    /// glyph and a 40-wide label give 26+4+4+40 = 74. This matches how far DrawPadHints advances x.
    /// </summary>
    private float PromptW((string[], string) p)
    {
        var w = 0f;
        foreach (var g in p.Item1) w += GlyphW(g) + 4f;
        return w + 4f + LabelW(p.Item2);
    }

    /// How many rows the prompts need in this width; tightens the gap first
    /// before wrapping.
    private int PromptRows(float width, out float gap)
    {
        // First tries one row with a 22 gap, then one row with PromptGapTight, and only then wraps
        // greedily with the tight gap. For example, prompts totalling 500 in 8 entries need 654
        // with the wide gap; at width 600 the tight gap is tried before wrapping.
        var total = 0f;
        foreach (var p in _prompts) total += PromptW(p);
        var count = _prompts.Count;
        gap = 22f;
        if (total + gap * (count - 1) <= width) return 1;
        gap = PromptGapTight;
        if (total + gap * (count - 1) <= width) return 1;
        var rows = 1;
        var x = 0f;
        foreach (var p in _prompts)
        {
            var w = PromptW(p);
            // x > 0 means the row already holds a prompt, so a prompt wider than the whole width
            // still gets a row to itself instead of looping.
            if (x > 0f && x + w > width)
            {
                rows++;
                x = 0f;
            }
            x += w + gap;
        }
        return rows;
    }

    private float PromptStripHeight(Rect win)
    {
        // Sizing from the maximal list keeps the strip height the same as state changes. It also
        // leaves _prompts in its maximal form, which DrawPadHints rebuilds.
        BuildPrompts(true);
        var rows = PromptRows(win.width - 44f, out _);
        // 44 is the 22 inset on each side used when drawing; rows are 6 apart, with 18 of vertical
        // padding. For example, 2 rows at font scale 1 give 52+6+18 = 76.
        _promptStripH = rows * PromptRowH + (rows - 1) * 6f + 18f;
        return _promptStripH;
    }

    private void DrawPadHints(Rect win)
    {
        if (Event.current.type != EventType.Repaint) return;
        var pal = ClassTheme.Cur;
        var strip = new Rect(win.x, win.yMax - _promptStripH, win.width, _promptStripH);
        Fill(strip, pal.Bg);
        Fill(new Rect(strip.x, strip.y, strip.width, 1f),
            new Color(pal.Accent.r, pal.Accent.g, pal.Accent.b, 0.35f));
        // Replaces the maximal list with the prompts for the current state; the strip keeps the
        // height stored in _promptStripH.
        BuildPrompts(false);
        var width = strip.width - 44f;
        // Called here only to get the gap; the loop below repeats the same wrapping test, so lines
        // break where the count predicted.
        PromptRows(width, out var gap);
        var h = PromptRowH;
        var left = strip.x + 22f;
        var x = left;
        var y = strip.y + 9f;
        foreach (var p in _prompts)
        {
            var w = PromptW(p);
            if (x > left && x + w > left + width)
            {
                x = left;
                y += h + 6f;
            }
            foreach (var g in p.Item1)
            {
                var gw = GlyphW(g);
                var box = new Rect(x, y, gw, h);
                Fill(box, pal.Panel);
                Border(box, GlyphColor(g), 2f);
                ShadowLabel(box, g, _tabStyle, GlyphColor(g), 1f);
                x += gw + 4f;
            }
            var lw = LabelW(p.Item2);
            ShadowLabel(new Rect(x + 4f, y, lw + 2f, h), p.Item2.ToUpperInvariant(), _promptStyle, TextMain, 1f);
            x += 4f + lw + gap;
        }
    }

    /// <summary>
    /// Only an exact face-button name gets its pad color, so chords such as "LB+A" and all other
    /// labels use Accent.
    /// </summary>
    private static Color GlyphColor(string g)
    {
        switch (g)
        {
            case "A": return new Color(0.45f, 0.85f, 0.3f);
            case "B": return new Color(0.95f, 0.35f, 0.3f);
            case "X": return new Color(0.35f, 0.6f, 1f);
            case "Y": return new Color(1f, 0.85f, 0.25f);
            case "CROSS": return new Color(0.45f, 0.6f, 1f);
            case "CIRCLE": return new Color(1f, 0.4f, 0.4f);
            case "SQUARE": return new Color(0.95f, 0.5f, 0.85f);
            case "TRIANGLE": return new Color(0.4f, 0.9f, 0.7f);
            default: return Accent;
        }
    }

    /// Turns a configured chord ("lb+a") into the labels printed on the
    /// connected pad.
    private static string PadLabel(string chord, string kind)
    {
        // A blank chord shows "?".
        if (string.IsNullOrWhiteSpace(chord)) return "?";
        // Each '+' part is mapped separately; "lb+a" becomes "L1+CROSS" on PlayStation and "LB+A"
        // otherwise. Steam Deck shares the PlayStation bumper and trigger names but keeps the
        // letter face buttons, and unknown parts are just upper-cased.
        var parts = chord.Split('+');
        for (var i = 0; i < parts.Length; i++)
        {
            var key = parts[i].Trim().ToLowerInvariant();
            var ps = kind == "PlayStation";
            var deck = kind == "Steam Deck";
            parts[i] = key switch
            {
                "a" => ps ? "CROSS" : "A",
                "b" => ps ? "CIRCLE" : "B",
                "x" => ps ? "SQUARE" : "X",
                "y" => ps ? "TRIANGLE" : "Y",
                "lb" => ps || deck ? "L1" : "LB",
                "rb" => ps || deck ? "R1" : "RB",
                "lt" => ps || deck ? "L2" : "LT",
                "rt" => ps || deck ? "R2" : "RT",
                "select" => ps ? "SHARE" : "VIEW",
                "start" => ps ? "OPTIONS" : "MENU",
                "ls" => ps ? "L3" : "L-STICK",
                "rs" => ps ? "R3 / R-STICK" : "R-STICK",
                "up" or "down" or "left" or "right" => "D-PAD",
                _ => key.ToUpperInvariant()
            };
        }
        return string.Join("+", parts);
    }

    /// <summary>
    /// Only a few keys are renamed; all others show their KeyCode name in upper case, for example
    /// Alpha1 becomes "ALPHA1".
    /// </summary>
    private static string KeyLabel(KeyCode k)
    {
        switch (k)
        {
            case KeyCode.Return: return "ENTER";
            case KeyCode.Escape: return "ESC";
            case KeyCode.Backspace: return "BKSP";
            case KeyCode.Space: return "SPACE";
            case KeyCode.LeftShift: return "SHIFT";
            case KeyCode.RightShift: return "SHIFT";
            case KeyCode.Tab: return "TAB";
            default: return k.ToString().ToUpperInvariant();
        }
    }

    private bool TalentsHavePending => _talentPending.Count > 0;

    private bool PerksHavePending => _perkPending.Count > 0;

    // (claims and class switches have no pending state of their own - taking
    // one is immediate and only reports back)

    // ---------------------------------------------------------------------
    //  Asking the host (multiplayer)
    // ---------------------------------------------------------------------

    private bool TalentsBusy => _commits.ContainsKey(Commit.Talents);
    /// <summary>
    /// Commit types as used by Send: 1 for talents, 2 for perks, 3 for class claims. A key is
    /// present while that request is in flight, and it blocks edits of that kind.
    /// </summary>
    private bool PerksBusy => _commits.ContainsKey(Commit.Perks);
    private bool ClaimBusy => _commits.ContainsKey(Commit.Claim);

    /// <summary>
    /// Adds up the pending points over all nodes, so {n1: 2, n2: 1} gives 3.
    /// </summary>
    private int TalentPendingTotal()
    {
        var n = 0;
        foreach (var v in _talentPending.Values) n += v;
        return n;
    }

    /// Singleplayer, the host, a temporary run, or a host that cannot check:
    /// picks are applied here instead of being sent.
    private bool DecideLocally =>
        !Game.IsMultiplayer() || Game.IsMaster() || RunStore.IsTempKey(RunInfo.Key) ||
        _hostChecks == HostChecks.No;

    private bool TabHasPending(string tab)
    {
        switch (tab)
        {
            case "Class": return TalentsHavePending;
            case "Attributes": return AttrHasPending;
            case "Perks": return PerksHavePending;
            case "Host": return HostHasPending;
            default: return false;
        }
    }

    private bool AnyPending => TalentsHavePending || AttrHasPending || PerksHavePending;

    /// <summary>
    /// The Host tab does not apply directly; it opens a confirmation dialog, and only when there
    /// are changes and the player can edit host settings.
    /// </summary>
    private void ConfirmTab(string tab)
    {
        switch (tab)
        {
            case "Class":
                ConfirmTalents();
                break;
            case "Attributes":
                ConfirmAttributes();
                break;
            case "Perks":
                ConfirmPerks();
                break;
            case "Host":
                if (HostHasPending && CanEditHost) OpenDialog(DialogKind.HostApply);
                break;
        }
    }

    /// <summary>
    /// The Host tab's pending changes are cleared directly, with no busy check and no sound.
    /// </summary>
    private void ResetTab(string tab)
    {
        switch (tab)
        {
            case "Class":
                ResetTalents();
                break;
            case "Attributes":
                ResetAttributes();
                break;
            case "Perks":
                ResetPerks();
                break;
            case "Host":
                _hostPending.Clear();
                break;
        }
    }

    /// Sends a commit to the host and remembers it as in flight until the
    /// answer comes back; returns the request id.
    private int Send(byte type, string payload, string classId = "")
    {
        // Pre-increment means ids start at 1. Records are keyed by type, so a later send of the
        // same type replaces the earlier record. The record is stored before the network call so
        // the answer can be matched by id.
        var id = ++_commitSeq;
        _commits[type] = new InFlight
        {
            Id = id,
            SentAt = Time.unscaledTime,
            Payload = payload,
            ClassId = classId
        };
        Net.SendCommit(id, type, RunInfo.Key, payload);
        return id;
    }

    // ---------------------------------------------------------------------
    //  Talent tree
    // ---------------------------------------------------------------------

    /// Simulates the pending talent picks in order on a scratch copy - so the
    /// confirm button mirrors exactly what the host will do when it reruns
    /// the allocator - and returns that scratch progress. applied gets what
    /// the allocator would actually apply, in order.
    private ClassProgress TalentPreview(out Dictionary<string, int> applied)
    {
        // applied defaults to the live pending dictionary, so callers get a value even when the
        // method returns null or there are no picks.
        applied = _talentPending;
        if (Current == null || CurrentProgress == null) return null;
        // Pending picks belong to one class; once the current class changes, they are dropped.
        if (_talentPendingClass != Current.id)
        {
            _talentPending.Clear();
            _talentPendingClass = Current.id;
        }
        // With no picks, the live progress itself is returned, not a scratch copy.
        if (_talentPending.Count == 0) return CurrentProgress;
        applied = TalentAlloc.Simulate(Current, CurrentProgress,
            _talentPending, out var scratch, out _);
        return scratch;
    }

    private void TalentAdd(BranchDef b, NodeDef n)
    {
        if (TalentsBusy || Current == null || CurrentProgress == null)
        {
            MenuSound(UiSound.Error);
            return;
        }
        // The rank-up check runs against the simulated progress, so earlier pending picks count.
        // For example, a child whose parent is only pending, or a second rank of the same node,
        // can still be added.
        var scratch = TalentPreview(out _);
        if (scratch == null ||
            ClassDatabase.RankUpBlock(Current, b, n, scratch) != ClassDatabase.RankBlock.None)
        {
            MenuSound(UiSound.Error);
            return;
        }
        _talentPendingClass = Current.id;
        _talentPending.TryGetValue(n.id, out var have);
        // TryGetValue leaves have at 0 when the node is absent, so the first pick stores 1. Each
        // point pushes its own undo entry.
        _talentPending[n.id] = have + 1;
        PushUndo(UndoKind.Talent, n.id);
    }

    /// Takes one pending point off this node, then reruns the allocator and
    /// keeps only the picks that still apply, so anything that depended on
    /// the removed point goes with it.
    private void TalentRemove(NodeDef n)
    {
        if (TalentsBusy || Current == null || CurrentProgress == null ||
            !_talentPending.TryGetValue(n.id, out var have))
        {
            MenuSound(UiSound.Error);
            return;
        }
        if (have <= 1) _talentPending.Remove(n.id);
        else _talentPending[n.id] = have - 1;
        // Example: if a child pick depends on a pending parent point and that point is removed,
        // the allocator no longer applies the child, so rebuilding from applied drops it.
        var applied = TalentAlloc.Simulate(Current, CurrentProgress,
            _talentPending, out _, out _);
        _talentPending.Clear();
        foreach (var kv in applied) _talentPending[kv.Key] = kv.Value;
    }

    private void ResetTalents()
    {
        if (TalentsBusy || !TalentsHavePending)
        {
            MenuSound(UiSound.Error);
            return;
        }
        _talentPending.Clear();
        MenuSound(UiSound.Back);
    }

    private void ConfirmTalents()
    {
        if (TalentsBusy || !TalentsHavePending || Current == null ||
            CurrentProgress == null)
        {
            MenuSound(UiSound.Error);
            return;
        }
        // What the host will actually apply is what the allocator does to the
        // picks - which is what the tree preview has been showing all along.
        var applied = TalentAlloc.Simulate(Current, CurrentProgress,
            _talentPending, out var scratch, out var reason);
        // A non-empty reason refuses the whole batch, and TalentsRejected clears every pick.
        if (reason != "")
        {
            TalentsRejected(reason);
            return;
        }
        if (DecideLocally)
        {
            // Sets each applied node to its final rank from the scratch progress instead of adding
            // the pending counts again.
            foreach (var kv in applied)
                CurrentProgress.SetRank(kv.Key, scratch.RankOf(kv.Key));
            _talentPending.Clear();
            TalentsApplied();
            return;
        }
        _store.SaveNow();
        // The payload is the class id, "|" and the encoded picks; the class id is also kept on the
        // in-flight record. Pending picks are cleared as soon as the request is sent.
        Send(Commit.Talents,
            Current.id + "|" + AttributeAlloc.Encode(applied), Current.id);
        _talentPending.Clear();
    }

    /// <summary>
    /// Marks the store dirty and flags stats for recalculation after talents change.
    /// </summary>
    private void TalentsApplied()
    {
        LoopTrace.Note(
            $"skill points spent (applied): {(Current?.id ?? "?")}, {(CurrentProgress != null ? Leveling.AvailablePoints(CurrentProgress) : 0)} left");
        _store.MarkDirty();
        _statsDirty = true;
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Other, "Talents updated", Accent);
    }

    private void TalentsRejected(string reason)
    {
        _talentPending.Clear();
        MenuSound(UiSound.Error);
        Toast("Talents not applied: " + reason, Bad, 4f);
        Plugin.Log.LogInfo("Talents refused: " + reason + ".");
    }

    /// Toggling a pick only marks it; confirm applies them. One choice per
    /// pick, and a perk can be marked on only one pick at a time.
    private void PerkSelect(int pick, string perkId)
    {
        if (PerksBusy) { MenuSound(UiSound.Error); return; }
        // Works on a copy because entries cannot be removed from a dictionary while it is being
        // enumerated. Example: if perk P is marked on pick 0 and is now chosen on pick 1, it moves
        // off pick 0; choosing P on pick 1 again unmarks it.
        foreach (var kv in new List<KeyValuePair<int, string>>(_perkPending))
            if (kv.Key != pick && kv.Value == perkId) _perkPending.Remove(kv.Key);
        if (_perkPending.TryGetValue(pick, out var cur) && cur == perkId)
        {
            _perkPending.Remove(pick);
            return;
        }
        _perkPending[pick] = perkId;
    }

    private void ResetPerks()
    {
        if (PerksBusy || !PerksHavePending)
        {
            MenuSound(UiSound.Error);
            return;
        }
        _perkPending.Clear();
        MenuSound(UiSound.Back);
    }

    // ---------------------------------------------------------------------
    //  Confirm
    // ---------------------------------------------------------------------

    private void ConfirmPerks()
    {
        if (PerksBusy)
        {
            MenuSound(UiSound.Error);
            return;
        }
        if (!PerksHavePending)
        {
            MenuSound(UiSound.Error);
            return;
        }
        // A snapshot, so clearing _perkPending afterwards leaves the set passed to Apply and
        // PerksApplied unchanged.
        var pending = new Dictionary<int, string>(_perkPending);
        var data = _store.Data;
        var reason = PerkAlloc.Validate(data, pending);
        if (reason != "")
        {
            PerksRejected(reason);
            return;
        }
        if (DecideLocally)
        {
            PerkAlloc.Apply(data, pending);
            _perkPending.Clear();
            PerksApplied(pending.Values);
            return;
        }
        _store.SaveNow();
        // Perk commits carry no class id.
        Send(Commit.Perks, PerkAlloc.Encode(pending));
        _perkPending.Clear();
    }

    private void PerksApplied(IEnumerable<string> ids)
    {
        _nextPerkReport = 0f;
        _statsDirty = true;
        MenuSound(UiSound.Confirm);
        // The ids are copied to a list once, because they are enumerated several times and used
        // for Contains.
        var ids2 = new List<string>(ids);
        Account.SeePerks(ids2);
        foreach (var id in ids2)
        {
            var p = Plugin.Rpg.Perk(id);
            // Unknown perk ids are skipped with no popup and no flash.
            if (p != null)
            {
                Notify(PopupKind.Perk,
                    (p.cursed ? "Cursed perk" : Perks.RarityName(p.rarity) + " perk") + ": " + p.name,
                    Perks.ColorOf(p));
                _perkFlash[id] = Time.unscaledTime;
            }
        }
        var data = _store.Data;
        // Compare the previous perk set against the new one so we can report any
        // tag tiers that newly activated - the player wants to see
        // e.g. "Fatal tier 3 activated" immediately.
        var before = new List<string>(data.perks);
        // Rebuilds the set before this pick by removing every newly applied id from the current
        // perks. Example: a tag at tier 2 before and tier 3 now announces only tier 3, because
        // that (tag, tier) pair was not active before.
        before.RemoveAll(ids2.Contains);
        var wasActive = Perks.ActiveTags(before);
        foreach (var (tag, tier, _, desc) in Perks.ActiveTags(data.perks))
        {
            if (!wasActive.Exists(x => x.Item1 == tag && x.Item2 == tier))
            {
                Notify(PopupKind.Perk, $"Tag bonus: {tag.tag} x{tier} – {desc}", new Color(1f, 0.85f, 0.35f));
                _tagFlash[tag.tag] = Time.unscaledTime;
            }
        }
        // New perk choices are prepared after the announcements, and the store is saved last.
        EnsurePerkChoices();
        _store.SaveNow();
    }

    private void PerksRejected(string reason)
    {
        _perkPending.Clear();
        MenuSound(UiSound.Error);
        Toast("Perks not applied: " + reason, Bad, 4f);
        Plugin.Log.LogInfo("Perk pick refused: " + reason + ".");
    }

    /// <summary>
    /// Runs the same taken and switch-allowed checks as RequestClass, then keeps the class in
    /// _playAsTarget so the PlayAs dialog knows which class it is about.
    /// </summary>
    private void AskPlayAs(ClassDef def)
    {
        if (ClassClaims.TakenByOther(def.id, out var who))
        {
            Toast("Taken by " + who, Bad, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        if (!CanSwitchClass(out var refuse))
        {
            Toast(refuse, Bad, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        _playAsTarget = def;
        OpenDialog(DialogKind.PlayAs);
    }

    /// What Confirm on a class row does: refuse here if the class is taken or
    /// switching is not allowed; decide here when there are no lobby claims,
    /// we are the host, or the host cannot check; otherwise ask the host.
    public void RequestClass(ClassDef def)
    {
        ClassTrace(
            $"1 confirm pressed: {def.id} (we are {(Game.IsMaster() ? "the host" : Game.IsMultiplayer() ? "a client" : "singleplayer")}, claims {(ClassClaims.Active ? "on" : "off")}, actor {ClassClaims.LocalActor}, run '{RunInfo.Key}')");
        if (ClassClaims.TakenByOther(def.id, out var who))
        {
            ClassTrace("1 refused here: taken by " + who);
            Toast("Taken by " + who, Bad, 3f);
            MenuSound(UiSound.Error);
            return;
        }
        if (!CanSwitchClass(out var refuse))
        {
            ClassTrace("1 refused here: " + refuse);
            Toast(refuse, Bad, 3f);
            return;
        }
        // A second press while a claim is waiting for the host is dropped silently.
        if (ClaimBusy)
        {
            ClassTrace("1 ignored: a pick is already waiting for the host");
            return;
        }
        if (!ClassClaims.Active || Game.IsMaster() || _hostChecks == HostChecks.No)
        {
            // When claims are on and we are the host, our own claim must be recorded through
            // HostTryClaim first; a failure means another player holds the class, and who is
            // overwritten with their name.
            if (Game.IsMaster() && ClassClaims.Active &&
                !ClassClaims.HostTryClaim(ClassClaims.LocalActor, def.id, out who))
            {
                ClassTrace("4 host (us): refused - taken by " + who);
                Toast("Taken by " + who, Bad, 3f);
                MenuSound(UiSound.Error);
                return;
            }
            ClassTrace("2-5 decided here (" +
                (Game.IsMaster()
                    ? "we are the host"
                    : !ClassClaims.Active ? "no lobby claims" : "the host's mod can't check") +
                "): ok");
            TakeClass(def);
            return;
        }
        // A client only sends the request with the class id as payload; nothing changes locally on
        // this path, and TakeClass is not called.
        var req = Send(Commit.Claim, def.id, def.id);
        ClassTrace(
            $"2 sent to host: request #{req}, Photon event {NetCodes.Event} (message {NetCodes.Commit}), class {def.id}");
    }

    /// Switches to the class, applying a milestone switch when one is due.
    private void TakeClass(ClassDef def)
    {
        // Pending talents are dropped because they belong to the class being left. The milestone
        // check and the previous class name are read before SelectClass changes the current class.
        _talentPending.Clear();
        var milestone = MilestoneSwitch(def, out var msLevel, out var msNum);
        var fromName = Current?.name ?? "";
        SelectClass(def.id, true);
        // The milestone switch runs guarded so a failure in it cannot abort
        // the rest of the switch.
        if (milestone && Current == def)
        {
            PatchGuard.Run("milestone class switch", () =>
                ApplyMilestoneSwitch(msLevel, msNum, fromName));
        }
        _viewClass = def;
        // If SelectClass did not make def current, the failure is traced and no confirm sound
        // plays, although _viewClass has already been set to def.
        if (Current != def)
        {
            ClassTrace($"6 FAILED: asked for {def.id}, playing {(Current?.id ?? "none")} after setting it");
            return;
        }
        MenuSound(UiSound.Confirm);
    }
}
