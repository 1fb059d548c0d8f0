/*
 * Draws several menu tabs: a class-mastery grid, account cosmetics, the Ascension picker and page,
 * and the attribute-point allocation flow with its shared confirmation dialog. Attribute clicks
 * collect in a pending dictionary. Confirming either applies them here or moves them into an
 * in-flight copy sent to the host, and the host's reply or a per-frame timeout with one retry
 * settles that copy. Cached text and bonus sets are keyed by signatures built from the values they
 * show, so drawing every frame rebuilds them only when an input changes. The dialog keeps a kind,
 * staged actions and an after-callback, and closing it dispatches on kind and choice.
 */
namespace RepoRPG;

// The account / ascension / attribute / dialog UI.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

internal sealed partial class RpgRuntime
{
    // --- mastery ---------------------------------------------------------

    private void DrawMastery(Rect area)
    {
        var groups = ClassGroups();
        // Columns come from the usable width in 260-pixel steps, clamped to 1..5; for example, 800
        // pixels of usable width gives floor(800/260) = 3 columns.
        int cols = Mathf.Clamp(Mathf.FloorToInt((area.width - S4) / 260f), 1, 5);
        // The tiles share the width left after the 8-pixel gaps between columns: with 800 pixels
        // and 3 columns, (800 - 16) / 3 ≈ 261 pixels per tile.
        float tileW = (area.width - S4 - (cols - 1) * 8f) / cols;
        float tileH = S4 + LineH(_bodyB) + 2f * LineH(_small);
        float totalH = 0;
        // Each group adds a header plus ceil(count/cols) rows, computed with integers as (count +
        // cols - 1) / cols; 7 classes in 3 columns give 3 rows.
        foreach (var g in groups) totalH += LineH(_bodyB) + 4 + ((g.Item2.Count + cols - 1) / cols) * (tileH + 8f);
        // The content height never drops below the visible area, so short lists still fill the
        // scroll view.
        _accountScroll = BeginScroll(ScrollAccount, area, _accountScroll, new Rect(0, 0, area.width - S4, Mathf.Max(area.height - 2, totalH)));
        float gy = 0;
        foreach (var g in groups)
        {
            ShadowLabel(new Rect(0, gy, area.width, LineH(_bodyB) + 2), g.Item1.ToUpperInvariant(), _bodyB, AccentSoft, 2);
            gy += LineH(_bodyB) + 4;
            var list = g.Item2;
            for (int i = 0; i < list.Count; i++)
            {
                var cd = list[i];
                var ac = Account.Data.classes.Find(x => x.id == cd.id);
                // A class counts as mastered only when the account holds a record for it and that
                // record's masteredAt is set.
                bool mastered = ac != null && ac.masteredAt != "";
                // The tile's column is i % cols and its row is i / cols, offset by this group's
                // running y.
                var tr = new Rect((i % cols) * (tileW + 8f), gy + (i / cols) * (tileH + 8f), tileW, tileH);
                // The value handed to DetailHit below folds the mastered flag into bit 0 and the
                // best level times two above it, so it changes whenever either changes; for
                // example, an unmastered best level of 12 gives 24.
                bool th = Hover(tr);
                // The detail panel for this badge.
                if (DetailHit(tr, cd.id, (mastered ? 1 : 0) + (ac != null ? ac.bestLevel : 0) * 2))
                {
                    var d = _tabDetail;
                    d.Type = "Class mastery"; d.Name = cd.name; d.NameColor = ParseColor(cd.color);
                    // An unmastered class reports progress against the level-30 goal, and a class
                    // with no account record reads as 0/30.
                    d.Status.Add(mastered ? (UiStatus.Maxed, "Mastered") : (UiStatus.Pending, $"Best level {(ac?.bestLevel ?? 0)}/30"));
                    var alt = Account.AltDef(cd.id);
                    d.Now = mastered
                        ? "Mastered " + ac!.masteredAt + "."
                        : $"Reach level 30 with {cd.name} to master it.";
                    if (alt != null) d.NextNote = "Mastery unlocks the alternate passive " + alt.name + " (replaces " + alt.replaces + "): " + alt.desc;
                    d.Needs = $"Mastery XP {ac?.masteryXp ?? 0:N0}.";
                    // The button callback runs later, outside this loop, so it captures the class
                    // through its own local.
                    var bid = cd;
                    d.Act("Open on the Class tab", BtnKind.Secondary, true, () =>
                    {
                        _viewClass = bid;
                        // The Class tab is found by its name, and if no tab carries that name
                        // nothing switches.
                        int k = System.Array.IndexOf(TabNames, "Class");
                        if (k >= 0) SwitchTabTo(k);
                    });
                }
                // Unmastered badges draw dashed, which sets them apart from the solid mastered
                // ones.
                Box(tr, mastered, th, dashed: !mastered);
                string name = (mastered ? "★ " : "") + cd.name.ToUpperInvariant();
                ShadowLabel(new Rect(tr.x + PadIn, tr.y + PadIn - 2, tr.width - S4, LineH(_bodyB) + 2), name, _bodyB, mastered ? ParseColor(cd.color) : TextMuted, 2);
                string status = mastered ? $"<color=#8cf2bf>Mastered {ac!.masteredAt}</color>" : $"Best level {(ac?.bestLevel ?? 0)}/30";
                Label(new Rect(tr.x + PadIn, tr.y + PadIn + LineH(_bodyB), tr.width - S4, LineH(_small) + 2), status, _small);
                Label(new Rect(tr.x + PadIn, tr.y + PadIn + LineH(_bodyB) + LineH(_small), tr.width - S4, LineH(_small) + 2),
                    $"<color=#9a9ca0>Mastery XP {(ac?.masteryXp ?? 0):N0}</color>", _small);
                // Clicking the tile itself does the same as the detail panel's button.
                if (Clicked(tr))
                {
                    _viewClass = cd;
                    int k = System.Array.IndexOf(TabNames, "Class");
                    if (k >= 0) SwitchTabTo(k);
                }
            }
            // Skips past this group's rows, using the same ceiling division as the height total.
            gy += ((list.Count + cols - 1) / cols) * (tileH + 8f);
        }
        EndScroll();
    }
    // --- style -----------------------------------------------------------

    private void DrawStyle(Rect area)
    {
        float y = area.y, w = Mathf.Min(area.width, 700f);
        var titles = Account.EarnedTitles();
        // A stored title that is no longer among the earned ones is treated as none.
        string cur = titles.Contains(Account.Data.title) ? Account.Data.title : "";
        // Steps to the next earned title. With no title set, IndexOf gives -1, so i + 1 starts
        // from index 0.
        Action toggleTitle = () =>
        {
            int i = titles.IndexOf(cur);
            Account.Data.title = titles[Mod(i + 1, titles.Count)];
            // Resetting the cache key to int.MinValue forces RefreshAttrCache to rebuild on its
            // next call.
            Account.Save(); _attrCacheKey = int.MinValue;
        };
        var titleR = new Rect(area.x, y, w, BtnH);
        if (Btn(titleR, "Title: " + (cur == "" ? "none" : cur), titles.Count > 0)) toggleTitle.Invoke();
        // Both adjust directions run the same forward step, so either key cycles through the
        // titles.
        AdjustHandlers(titleR, toggleTitle, toggleTitle);
        y += BtnH + 8f;
        ToggleRow("alt_colours", "Alternate class colours", Account.Data.altColours, () => { Account.Data.altColours = !Account.Data.altColours; });
        ToggleRow("gold_frame", "Gold HUD frame", Account.Data.goldFrame, () => { Account.Data.goldFrame = !Account.Data.goldFrame; });
        ToggleRow("flare_callout", "Flare call-out", Account.Data.flareCallout, () => { Account.Data.flareCallout = !Account.Data.flareCallout; });
        Label(new Rect(area.x, y, area.width, LineH(_small) * 3), "<color=#9a9ca0>Your account is saved on this computer (BepInEx/config/RepoRPG/account.json, with a .bak). Teammates see your title, mastery badge and call-out style.</color>", _small);
    }

    // --- Ascension ------------------------------------------------------

    /// <summary>An ascension win changed our record - refresh the menu.</summary>
    public void OnAscensionChanged()
    {
        // The sentinel values make each cached view rebuild on its next draw.
        _rsHudFor = int.MinValue;
        _runDetailsFor = "";
        _ascTextFor = int.MinValue;
    }

    /// <summary>Our host reports a win at this ascension.</summary>
    public void OnAscensionWin(int lvl, bool newHigh)
    {
        _ascTextFor = int.MinValue;
        // Once the level reaches Ascension.Max, the message no longer offers a next level.
        string next = lvl < Ascension.Max ? $" Ascension {lvl + 1} is open." : " That's the top: Ascension 20.";
        // Level 0 is an ordinary run, so it is announced as a plain win.
        Banner(lvl > 0 ? $"ASCENSION {lvl} CONQUERED" : "RUN WON", AscColor, 6f);
        Notify(PopupKind.Other, (newHigh ? $"New record: Ascension {lvl} won!" : $"Ascension {lvl} won again.") + next, AscColor, "ascension");
    }

    /// <summary>The host's Ascension pick, with the modifiers in force.</summary>
    private float DrawAscensionPicker(Rect area, float y)
    {
        // When Ascension is off, y comes back unchanged and the picker takes no space.
        if (!Ascension.On) return y;
        int lvl = Ascension.Level;
        bool canPick = Ascension.CanPick;
        // A player who can't pick gets max pinned to the current level, which disables the ›
        // button.
        int max = canPick ? Ascension.HostMaxPick() : lvl;
        float stepW = BtnH;
        var row = new Rect(area.x, y, area.width, BtnH);
        Fill(row, new Color(AscColor.r * 0.2f, AscColor.g * 0.2f, AscColor.b * 0.25f, 0.6f));
        Fill(new Rect(row.x, row.y, 5, row.height), AscColor);
        // The two step buttons keep the pick within 0..max, one level at a time.
        if (Btn(new Rect(row.x + 8, row.y + 2, stepW, BtnH - 4), "‹", canPick && lvl > 0)) Ascension.HostPick(lvl - 1);
        if (Btn(new Rect(row.x + 8 + stepW + 4, row.y + 2, stepW, BtnH - 4), "›", canPick && lvl < max)) Ascension.HostPick(lvl + 1);
        // The hint separates the host who is locked for this run from a client who never picks.
        string hint = canPick ? $"up to A{max}" : (Game.IsMaster() ? "fixed for this run" : "the host picks");
        Label(new Rect(row.x + 16 + 2 * (stepW + 4), row.y + (BtnH - LineH(_smallLine)) / 2, row.width - 2 * (stepW + 4) - S4, LineH(_smallLine) + 2),
            $"<b>ASCENSION {lvl}</b>  <color=#9a9ca0>{hint} · {Ascension.RewardLine(lvl)} · your best win: " + (Ascension.HighestWon >= 0 ? "A" + Ascension.HighestWon : "none yet") + "</color>", _smallLine);
        y += BtnH + 4;
        if (lvl > 0)
        {
            // The active modifiers, in force right now, one line.
            var mods = new StringBuilder();
            mods.Append("<color=#9a9ca0>Active: </color>");
            // Lists the first lvl modifiers, bounded by the table length; at A3 it shows Mods[0]
            // through Mods[2].
            for (int i = 0; i < lvl && i < Ascension.Mods.Length; i++)
                mods.Append(i > 0 ? " · " : "").Append($"A{Ascension.Mods[i].N} {Ascension.Mods[i].Name}");
            float mh = TextH(mods.ToString(), _small, area.width);
            Label(new Rect(area.x, y, area.width, mh + 2), mods.ToString(), _small);
            y += mh + 4;
        }
        // Adds 8 pixels of spacing, minus the 4 already added after the last row.
        return y + 8 - 4;
    }

    private void DrawAscensionPage(Rect area)
    {
        // The text is rebuilt only when something it shows changes - this tab is drawn every frame.
        int sig = Ascension.HighestWon * 64 + Ascension.Level + (Ascension.Mine.classBest.Count << 10);
        // Example signature: HighestWon 3, Level 4 and 2 class records give 3*64 + 4 + (2 << 10) =
        // 2244. An empty text also forces a build on the first draw.
        if (sig != _ascTextFor || _ascText == "") { _ascTextFor = sig; _ascText = BuildAscensionText(); }
        Box(area, false, false, true);
        var inner = Inset(area, PadIn);
        float w = ScrollW(inner);
        float th = TextH(_ascText, _body, w);
        _ascScroll = BeginScroll(ScrollAscension, inner, _ascScroll, new Rect(0, 0, w, Mathf.Max(th + 4, inner.height - 2)));
        Label(new Rect(0, 0, w, th + 2), _ascText, _body);
        // Registers a strip up to 40 pixels tall at the top, so keyboard focus has a target on
        // this page.
        RegisterFocus(new Rect(0, 0, w, Mathf.Min(th, 40)));
        EndScroll();
    }

    private static string BuildAscensionText()
    {
        var m = Ascension.Mine;
        var sb = new StringBuilder();
        sb.Append("<b>ASCENSION</b>  <color=#c79aff>Highest won: " + (m.highest >= 0 ? "A" + m.highest : "none yet") + "</color>  <color=#9a9ca0>"
            + "Win a run (beat The Liquidator, the finale boss, and extract) to open the next level. Each level adds a modifier on top "
            + "of the lower ones and better rewards: " + Ascension.RewardLine(1) + " per level. A win at each level for the first time gives Research Data (100 + 25 per level).</color>\n\n");
        foreach (var am in Ascension.Mods)
        {
            // A modifier is shown in full when it is at most one level above the highest win; with
            // highest 4, A5 is readable and A6 onward stays hidden. Levels at or below highest get
            // the "won" tag.
            bool open = am.N <= m.highest + 1;
            sb.Append(open ? $"<b>A{am.N} {am.Name}</b>  {am.Desc}" : $"<color=#9a9ca0>A{am.N} - win A{am.N - 1} to see</color>").Append(m.highest >= am.N ? "  <color=#73ff66>won</color>" : "").Append('\n');
        }
        sb.Append("\n<b>REWARDS</b>\n");
        sb.Append("Titles: Ascended (A1), Ascendant (A5), Exalted (A10), Transcendent (A15), Apex (A20). Your rank (\"A7\") shows by your name.\n");
        // The Crown of Ascent line switches from a goal to an unlocked drop at a highest win of
        // 10; the Apex Brand line does the same at 20.
        sb.Append(m.highest >= 10 ? "<color=#ffa62b>Crown of Ascent</color> (a Unique: your heat vote counts twice) can drop for you.\n" : "<color=#9a9ca0>Win A10: the Unique Crown of Ascent joins your drops.</color>\n");
        sb.Append(m.highest >= 20 ? "<color=#E0344B>Apex Brand</color> (cursed) can drop for you from bosses.\n" : "<color=#9a9ca0>Win A20: the cursed Apex Brand joins your boss drops.</color>\n");
        sb.Append("\n<b>CLASS RECORDS</b>  <color=#9a9ca0>(highest Ascension won with each class)</color>\n");
        if (m.classBest.Count == 0) sb.Append("<color=#9a9ca0>None yet.</color>\n");
        foreach (var cb in m.classBest)
        {
            var cd = Plugin.Db.Get(cb.id);
            // Class records whose id no longer resolves in the database are skipped.
            if (cd == null) continue;
            // The stored rank is printed minus one, so a rank of 4 shows as A3.
            sb.Append($"<color={cd.color}>A{cb.rank - 1} {cd.name}</color>   ");
        }
        return sb.ToString();
    }
    // --- Attribute points (Attributes tab) -------------------------------
    // Pending (not yet confirmed) adjustments. Every card reads the pending
    // value on top of the saved one, so the player sees their future state
    // before committing; Confirm ships the batch off as one command.
    private bool AttrHasPending => _attrPending.Count > 0;
    /// <summary>
    /// Busy lasts from sending a plan to the host until a reply, a rejection or a run change clears
    /// it.
    /// </summary>
    private bool AttrBusy => _attrInFlight != null;
    /// <summary>
    /// While a plan is in flight the sums read that copy, because _attrPending was emptied at send
    /// and the cards must still show the sent points.
    /// </summary>
    private int AttrPendingTotal() { int t = 0; foreach (var v in (_attrInFlight ?? _attrPending).Values) t += v; return t; }
    private int AttrPendingOf(string id) { int v; return (_attrInFlight ?? _attrPending).TryGetValue(id, out v) ? v : 0; }

    private void AttrAddPending(AttributeDef a)
    {
        // No queuing while busy, so the in-flight plan and the new pending set never mix.
        if (AttrBusy) return;
        _attrPending.TryGetValue(a.id, out int v);
        _attrPending[a.id] = v + 1;
        // Only additions are recorded for undo.
        PushUndo(UndoKind.Attribute, a.id);
    }

    private void AttrRemovePending(AttributeDef a)
    {
        if (AttrBusy || !_attrPending.TryGetValue(a.id, out int v)) return;
        // Removing the last point deletes the key, so AttrHasPending turns false once every count
        // is back to zero.
        if (v <= 1) _attrPending.Remove(a.id); else _attrPending[a.id] = v - 1;
    }

    private bool CancelPending()
    {
        // Returns whether anything was dropped, which drives the sound in ResetAttributes.
        if (_attrPending.Count == 0) return false;
        _attrPending.Clear();
        return true;
    }

    private void ResetAttributes()
    {
        // The error sound plays when a request is in flight or nothing is pending.
        if (AttrBusy || !CancelPending())
        {
            MenuSound(UiSound.Error);
            return;
        }
        MenuSound(UiSound.Back);                  // cancelling feels like backing out
    }

    private void ConfirmAttributes()
    {
        if (AttrBusy || !AttrHasPending)
        {
            MenuSound(UiSound.Error);             // nothing to confirm (or one already in flight)
            return;
        }
        // Snapshots the pending set, so later clicks can't change the plan being validated or
        // sent.
        var plan = new Dictionary<string, int>(_attrPending);
        var run = _store.Data;
        // Any non-empty reason rejects the plan before anything is applied or sent.
        string why = AttributeAlloc.Validate(run, plan);                  // our view, shown early
        if (why != "") { AttrRejected(why); return; }
        // In the local path only the master saves at once; others just mark the store dirty.
        if (DecideLocally)
        {
            AttributeAlloc.Apply(run, plan);                              // decided here, no round trip
            _attrPending.Clear();
            _store.MarkDirty();
            if (Game.IsMaster()) _store.SaveNow();
            _statsDirty = true;
            AttrApplied();
            return;
        }
        _store.SaveNow();                                                 // pending points aren't saved locally
        // From here the cards read _attrInFlight, and AttrAddPending and AttrRemovePending refuse
        // input until it clears.
        _attrInFlight = plan; _attrPending.Clear();
        // A fresh request id makes replies to earlier sends fall through the id check in
        // OnAttributesResult. The retry flag and the send time feed the timeout in TickAttributes.
        _attrRequestId++; _attrLateOk = false; _attrRetried = false; _attrSentAt = Time.unscaledTime;
        Net.SendAttributes(_attrRequestId, RunInfo.Key, AttributeAlloc.Encode(plan));
    }

    /// <summary>The host's answer to a confirm we sent.</summary>
    public void OnAttributesResult(int requestId, bool ok, string reason, string totals)
    {
        // Any reply, even a stale one, shows that the host handles these checks.
        _hostChecks = HostChecks.Yes;
        if (requestId != _attrRequestId) return;                          // an old, superseded request
        if (_attrInFlight == null) { if (!ok || !_attrLateOk) return; }   // late: apply only a grant, never a refusal
        // Clearing the late flag lets at most one late grant through per request.
        _attrLateOk = false;
        _attrInFlight = null;
        if (!ok) { AttrRejected(reason); return; }
        var run = _store.Data;
        // A null decode applies nothing but still finishes as applied below.
        var granted = AttributeAlloc.Decode(totals);                      // the host's view is authoritative (it clamps)
        if (granted != null)
            foreach (var kv in granted)
            {
                var def = AttributeAlloc.Find(kv.Key);
                // Ids the attribute table doesn't know are ignored, and each value is clamped to
                // 0..maxPoints.
                if (def != null) run.SetAttribute(def.id, Mathf.Clamp(kv.Value, 0, def.maxPoints));
            }
        _store.MarkDirty();                                               // a client saves and re-pushes its view
        _statsDirty = true;
        AttrApplied();
    }

    private void AttrApplied()
    {
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Other, "Attributes updated", Accent);
        AttrNoteUnlocks();
    }

    private void AttrRejected(string reason)
    {
        _attrPending.Clear();                                             // drop an incoherent queue too
        // Dropping the in-flight plan ends the busy state, so the player can edit again.
        _attrInFlight = null;
        MenuSound(UiSound.Error);
        Toast("Attributes not applied: " + reason, Bad, 4f);
        Plugin.Log.LogInfo($"Attribute allocation refused: {reason}.");
    }

    /// <summary>Per-frame upkeep: run change, late-answer window, one retry before giving up.</summary>
    private void TickAttributes()
    {
        string key = RunInfo.Key;
        // A run change discards all pending and in-flight points and closes any open dialog
        // without running its after-callback.
        if (key != _attrRunKey)
        {
            _attrRunKey = key;
            _attrPending.Clear(); _attrInFlight = null; _attrLateOk = false;
            DropAllPending();
            if (_dialogOpen) { _dialogOpen = false; _dialogAfter = null; }
        }
        // The wait is measured in unscaled time, so a paused or slowed game doesn't stretch the
        // 5-second limit.
        if (AttrBusy && Time.unscaledTime - _attrSentAt > 5f)
        {
            // The first timeout resends the same request id; the second, about 10 seconds after
            // the original send, gives up.
            if (!_attrRetried)
            {
                // The reply may have been lost: one retry - the host dedups by request id.
                _attrRetried = true;
                _attrSentAt = Time.unscaledTime;
                Net.SendAttributes(_attrRequestId, RunInfo.Key, AttributeAlloc.Encode(_attrInFlight!));
                return;
            }
            Plugin.Log.LogWarning("[net] the host never answered an attribute confirm: not saved.");
            AttrRejected("couldn't reach the host");
            // AttrRejected has just cleared the in-flight plan, so a grant arriving afterwards
            // takes the late branch in OnAttributesResult.
            _attrLateOk = true;                                           // but a delayed grant still gets applied
        }
    }

    // --- shared confirmation dialog (Leave, and any other "really?" prompt) ----

    /// <summary>Open the shared dialog; <paramref name="after"/> runs only if the user
    /// chose Confirm or Discard - Cancel never runs it.</summary>
    private void OpenDialog(DialogKind kind, Action? after)
    {
        // Only one dialog at a time; opening while one is showing is ignored and keeps the first
        // dialog's callback.
        if (_dialogOpen) return;
        _dialogKind = kind; _dialogOpen = true; _dialogAfter = after;
        _dialogFocusSet = false;
        _dialogReturnFocus = _focusKey;            // where keyboard focus was, restored on close
        CancelNumEdit();                           // a number being edited must not type into the dialog
        _holdKey = 0; _adjustKey = 0;              // stop hold-to-repeat cleanly, for every path that opens
        _adjDec = _adjInc = _adjConfirm = null;
        _secondaryKey = 0; _secondaryAction = null;
        MenuSound(UiSound.Click);
    }

    /// <summary>Ask before discarding unconfirmed changes; the all-or-nothing trio
    /// (Confirm all / Discard / Cancel) disciplines the player into a deliberate choice.</summary>
    private void OpenLeaveDialog(Action? after) => OpenDialog(DialogKind.Leave, after);

    /// <summary>Close the dialog. Nothing happens on Cancel.
    /// Confirm confirms every tab's pending changes; Discard reverts every tab.</summary>
    private void CloseDialog(DialogChoice choice)
    {
        if (!_dialogOpen) return;
        // The callback and kind are read before the fields are cleared, so the callback can open a
        // new dialog once _dialogOpen is false.
        var after = _dialogAfter;
        var kindOpen = _dialogKind;
        _dialogOpen = false;
        _dialogAfter = null;
        _focusKey = _dialogReturnFocus;            // hand focus back to the control that opened it
        // Cancel drops every staged action from any kind, so none of them can run on a later
        // close.
        if (choice == DialogChoice.Cancel)
        {
            MenuSound(UiSound.Back);
            _playAsTarget = null;                  // cancelled: keep the current class
            _salvageAsk = null; _salvageAskBulk = null;   // cancelled: keep everything
            _craftPick = null;                     // cancelled: craft nothing
            _purchaseAction = null;                // cancelled: don't buy anything
            return;
        }
        // Purchase, Salvage and PlayAs treat any non-Cancel choice as yes, run their own action
        // and skip the after-callback.
        if (kindOpen == DialogKind.Purchase)
        {
            var act = _purchaseAction;
            _purchaseAction = null;
            act?.Invoke();
            return;
        }
        if (kindOpen == DialogKind.Salvage) { DoSalvageAsk(); return; }   // the items salvage now
        if (kindOpen == DialogKind.PlayAs)
        {
            var target = _playAsTarget;
            _playAsTarget = null;
            if (target != null) RequestClass(target);
            return;
        }
        // The Leave prompt runs the after-callback after either Confirm All or Discard.
        if (choice == DialogChoice.Confirm)
        {
            ConfirmAll();
            SettingsSync.SaveAll();                // unsaved mod-settings edits too
        }
        else
        {
            DiscardAll();
            SettingsSync.UndoAll();                // menu-settings edits revert to what they were
            MenuSound(UiSound.Back);               // a deliberate discard
        }
        after?.Invoke();
    }

    /// <summary>The centred Leave / decision prompt.</summary>
    private void DrawLeaveDialog(Rect win)
    {
        if (!_dialogOpen) return;
        // The finally block resets _inDialog on every path, including the early returns below.
        _inDialog = true;
        try
        {
        // Compare, Craft and HostApply draw their own layouts.
        if (_dialogKind == DialogKind.Compare) { DrawCompareDialog(win); return; }
        if (_dialogKind == DialogKind.Craft) { DrawCraftDialog(win); return; }
        if (_dialogKind == DialogKind.HostApply) { DrawHostApplyDialog(win); return; }
        bool salvage = _dialogKind == DialogKind.Salvage;
        bool purchase = _dialogKind == DialogKind.Purchase;
        bool playAs = _dialogKind == DialogKind.PlayAs && _playAsTarget != null;
        // Two-button kinds show Confirm and Cancel; the Leave prompt adds Discard as a third.
        bool binary = salvage || purchase || playAs;
        // PlayAs without a target falls through to the generic APPLY CHANGES text.
        string title = purchase || salvage ? _purchaseTitle : playAs ? $"PLAY AS {_playAsTarget!.name.ToUpperInvariant()}?" : "APPLY CHANGES?";
        string text = purchase ? _purchaseBody
            : salvage ? SalvageDialogText(out title)
            : playAs ? PlayAsText(_playAsTarget)
            : "You have changes that aren't confirmed yet:\n" + string.Join("\n", PendingLines().ConvertAll(l => "  • " + l));
        // Size from the content, so the action buttons stay attached to it.
        float pad = S4;
        // The width is 680 scaled by a font multiplier capped at 1.4, so 816 at 1.2, but never
        // wider than the window minus 40.
        float w = Mathf.Min(Mathf.Max(680f, 680 * Mathf.Min(_fontMul, 1.4f)), win.width - 40);
        float bw = w - 2 * pad;
        float tH = LineH(_title);
        int n = binary ? 2 : 3;
        // Splits the row among n buttons with 8-pixel gaps between them.
        bw = (bw - (n - 1) * 8f) / n;
        // When the longest label plus padding won't fit its share, the buttons stack vertically at
        // full width.
        bool stackBtns = TextW(purchase ? _purchaseOkProbe : "> CONFIRM ALL", _btn) + S4 > bw;
        float btnRowH = stackBtns ? n * BtnH + (n - 1) * 8f : BtnH;
        if (stackBtns) bw = w - 2 * pad;
        float bodyH = TextH(text, _body, w - 2 * pad);
        // The body is capped so the whole panel fits the window height minus 40, but never below
        // one line.
        bodyH = Mathf.Min(bodyH, Mathf.Max(LineH(_body), (win.height - 40) - (2 * pad + tH + 8 + 16 + btnRowH)));
        float h = 2 * pad + tH + 8 + bodyH + 16 + btnRowH;
        var pr = new Rect(win.x + (win.width - w) / 2, win.y + (win.height - h) / 2, w, h);
        Fill(win, new Color(0, 0, 0, 0.55f));
        Fill(pr, ClassTheme.Cur.Panel);
        Fill(new Rect(pr.x, pr.y, pr.width, 3), Accent);
        Border(pr, ClassTheme.Cur.Line);
        ShadowLabel(new Rect(pr.x + pad, pr.y + pad, w - 2 * pad, tH + 2), title, _title, Accent, 3);
        Label(new Rect(pr.x + pad, pr.y + pad + tH + 8, w - 2 * pad, bodyH + 2), text, _body);
        float by = pr.yMax - pad - btnRowH;
        Rect B(int i)
        {
            return stackBtns ? new Rect(pr.x + pad, by + i * (BtnH + 8f), bw, BtnH)
                             : new Rect(pr.x + pad + i * (bw + 8f), by, bw, BtnH);
        }
        if (binary)
        {
            var rPlay = B(0);
            var rStay = B(1);
            // Initial focus is set once, on a Repaint event, when the rects are final. A purchase
            // can ask to start on Cancel.
            if (!_dialogFocusSet && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(purchase && _purchaseFocusCancel ? rStay : rPlay); _dialogFocusSet = true; }
            // Returning right after a close stops the rest of the dialog from drawing this pass.
            if (Btn(rPlay, salvage ? "Salvage" : purchase ? _purchaseOk : "Confirm", true)) { CloseDialog(DialogChoice.Confirm); return; }
            if (Btn(rStay, "Cancel", true)) { CloseDialog(DialogChoice.Cancel); return; }
        }
        else
        {
            var rConfirm = B(0);
            var rDiscard = B(1);
            var rCancel = B(2);
            if (!_dialogFocusSet && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(rConfirm); _dialogFocusSet = true; }
            if (Btn(rConfirm, "Confirm All", true)) { CloseDialog(DialogChoice.Confirm); return; }
            if (Btn(rDiscard, "Discard", true)) { CloseDialog(DialogChoice.Discard); return; }
            if (Btn(rCancel, "Cancel", true)) { CloseDialog(DialogChoice.Cancel); return; }
        }
        }
        finally { _inDialog = false; }
    }
    // Totals = saved + pending; cached per run.
    // After* include the pending points, so a +1 click can already show the
    // bonus it's crossing into.
    private int AttrPts(RunSave run, string id) => run.AttributePoints(id);
    /// <summary>
    /// Adds the pending or in-flight points, which is what lets a +1 click preview a bonus it
    /// crosses into.
    /// </summary>
    private int AttrPtsAfter(RunSave run, string id) => run.AttributePoints(id) + AttrPendingOf(id);

    private void RefreshAttrCache(RunSave run)
    {
        // The key mixes the class id's hash, the two bonus switches, and each attribute's saved
        // and pending points, so any change among them forces a rebuild.
        int key = (Current?.id ?? "").GetHashCode() * 7 + (AttrBonus.MilestonesOn ? 1 : 0) + (AttrBonus.PairingsOn ? 2 : 0);
        foreach (var a in Plugin.Rpg.attributes) key = key * 31 + AttrPts(run, a.id) * 37 + AttrPendingOf(a.id);
        if (key == _attrCacheKey) return;
        _attrCacheKey = key;
        var cls = Current?.id;
        _attrActiveNow.Clear(); _attrActiveAfter.Clear(); _attrTotalLines.Clear();
        // The active set is computed twice, before and after pending points, so the lines can tell
        // bonuses the pending points would add from ones already held.
        foreach (var a in AttrBonus.Active(id => AttrPts(run, id), cls)) _attrActiveNow.Add(a.key);
        foreach (var a in AttrBonus.Active(id => AttrPtsAfter(run, id), cls))
        {
            _attrActiveAfter.Add(a.key);
            bool news = !_attrActiveNow.Contains(a.key);
            // Keys starting with "p:" are labelled as pairings; every other key is labelled as a
            // milestone.
            string what = a.key.StartsWith("p:") ? "Pairing" : "Milestone";
            _attrTotalLines.Add(news ? $"<color=#ffd75a><b>NEW</b> {a.head}</color> <color=#9a9ca0>({what})</color>: {a.line}"
                                     : $"<color=#73ff66><b>{a.head}</b></color> <color=#9a9ca0>({what})</color>: {a.line}");
        }
        _attrTitleNow = AttrBonus.Title(id => AttrPts(run, id));
        _attrTitleAfter = AttrBonus.Title(id => AttrPtsAfter(run, id));
        // First sight of a (class, run) is baseline, not news. The player's
        // LOCAL set, which drives the unlock notes: even while a confirm of
        // theirs is in flight, note only what was already unlocked BEFORE it
        // started, so a grant echoed back by the host can't re-announce.
        string scope = (Current?.id ?? "") + "|" + RunInfo.Key;
        // A new class or run resets the baseline, and ??= keeps the earlier set otherwise.
        if (scope != _attrKnownFor) { _attrKnownFor = scope; _attrKnownActive = null; }
        _attrKnownActive ??= new HashSet<string>(_attrActiveNow);
    }

    /// <summary>The character-panel title, with the current run's milestone prefix.</summary>
    public string BuildTitle()
    {
        // Refreshes first, so the title reflects the current class, run and points.
        RefreshAttrCache(_store.Data);
        return _attrTitleNow;
    }
}
