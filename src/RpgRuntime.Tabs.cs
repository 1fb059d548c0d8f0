/*
 * Builds the IMGUI pages for unlocks, class mastery, cosmetic style and Ascension, and runs the
 * attribute-point spend from pending picks to an applied allocation. Spends collect in
 * `_attrPending`, and `ConfirmAttributes` either applies them at once or moves them to
 * `_attrInFlight` and sends them to the host. The host's reply arrives in `OnAttributesResult`,
 * and `TickAttributes` re-sends once and then gives up after repeated five-second silences. The
 * confirm dialog holds a follow-up action that runs only after Confirm or Discard, and the
 * Ascension and bonus text is cached behind keys that the change handlers reset.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // ===== UNLOCKS: every unlock with its condition, lit when earned ====
    private void DrawUnlocks(Rect area)
    {
        // Filter index 0 shows all unlocks, 1 shows only earned ones and 2 shows only unearned
        // ones; each button's width is capped at 160 px.
        string[] names = ["All", "Earned", "Not yet"];
        float fw = Mathf.Min(160f, (area.width - 2 * Gap) / 3f);
        for (int f = 0; f < 3; f++)
        {
            if (Btn(new Rect(area.x + f * (fw + Gap), area.y, fw, BtnH), (f == _unlockFilter ? "▸ " : "") + names[f])) _unlockFilter = f;
        }
        float top = area.y + BtnH + Gap;

        List<UnlockDef> shown = [];
        foreach (UnlockDef u in Account.Unlocks)
        {
            bool earned = Account.Has(u.id);
            if (_unlockFilter == 1 && !earned) continue;
            if (_unlockFilter == 2 && earned) continue;
            shown.Add(u);
        }

        // Two columns are used only when the area is wider than 900. The row count rounds up, so 5
        // unlocks in 2 columns need 3 rows.
        int cols = area.width > 900f ? 2 : 1;
        float cw = (area.width - S4 - (cols - 1) * Gap) / cols;
        float rowH = S4 + LineH(_bodyB) + 2f * LineH(_small) + 14f;
        int rows = (shown.Count + cols - 1) / cols;
        Rect viewport = new(area.x, top, area.width, area.yMax - top);
        // The content height never drops below the viewport height, so a short list still fills
        // the scroll area.
        _accountScroll = BeginScroll(ScrollAccount, viewport, _accountScroll, new Rect(0f, 0f, area.width - S4, Mathf.Max(viewport.height - 2f, rows * (rowH + Gap))));

        for (int i = 0; i < shown.Count; i++)
        {
            UnlockDef u = shown[i];
            // Cells are placed in scroll-local coordinates starting at 0, not at area.x, because
            // they are drawn inside the scroll view.
            Rect cell = new(i % cols * (cw + Gap), i / cols * (rowH + Gap), cw, rowH);
            bool earned = Account.Has(u.id);
            bool hover = Hover(cell);
            // The detail key combines earned state and counter value (value × 2 + earned), so the
            // panel is rebuilt when either changes: a counter at 5 gives 10 when unearned and 11
            // once earned.
            if (DetailHit(cell, u.id, (earned ? 1 : 0) + Account.Value(u.counter) * 2))
            {
                DetailInfo d = _tabDetail;
                d.Type = "Unlock" + (u.kind != "" ? " · " + u.kind : "");
                d.Name = u.name;
                d.Status.Add(earned ? (UiStatus.Maxed, "Earned") : (UiStatus.Locked, "Not yet"));
                d.Now = u.gives;
                // Progress is capped at the target, so a counter past its goal still reads
                // target/target.
                int have = Mathf.Min(Account.Value(u.counter), u.target);
                d.Needs = earned ? "Earned " + Account.EarnedAt(u.id) + "." : $"{u.how}: {have:N0}/{u.target:N0}.";
            }

            Box(cell, earned, hover, !earned);
            Color nameCol = new(1f, 0.82f, 0.35f);
            ShadowLabel(new Rect(cell.x + PadIn, cell.y + PadIn - 2f, cell.width - S4, LineH(_bodyB) + 2f), (earned ? "★ " : "") + u.name.ToUpperInvariant(), _bodyB, earned ? nameCol : TextMuted, 2f);
            Label(new Rect(cell.x + PadIn, cell.y + PadIn + LineH(_bodyB), cell.width - S4, LineH(_small) + 2f), u.gives, _small);
            int shownProg = Mathf.Min(Account.Value(u.counter), u.target);
            string prog = earned
                ? "<color=#8cf2bf>Earned " + Account.EarnedAt(u.id) + "</color>"
                : $"<color=#9a9ca0>{u.how}: {shownProg:N0}/{u.target:N0}</color>";
            Label(new Rect(cell.x + PadIn, cell.y + PadIn + LineH(_bodyB) + LineH(_small), cell.width - S4, LineH(_small) + 2f), prog, _small);
            if (!earned)
            {
                // The fill ratio falls back to 0 when the target is 0, which avoids dividing by
                // zero.
                Bar(new Rect(cell.x + PadIn, cell.yMax - 8f, cell.width - S4, 4f), u.target > 0 ? (float)shownProg / u.target : 0f, Accent);
            }
        }
        EndScroll();
    }

    // ===== MASTERY: per-class progress, and the gateway to each class's tab ==========
    private void DrawMastery(Rect area)
    {
        List<(string Group, List<ClassDef> Classes)> groups = ClassGroups();
        // Columns are the number of 260 px slots that fit, clamped to 1–5; if the width minus S4
        // is 800, that gives 3.
        int cols = Mathf.Clamp(Mathf.FloorToInt((area.width - S4) / 260f), 1, 5);
        float cw = (area.width - S4 - (cols - 1) * Gap) / cols;
        float rowH = S4 + LineH(_bodyB) + 2f * LineH(_small);
        float total = 0f;
        // Pre-sums every group's header plus its rounded-up rows so the scroll content is tall
        // enough before any cell is drawn.
        foreach ((string _, List<ClassDef> list) in groups) total += LineH(_bodyB) + Gap / 2f + (((list.Count + cols - 1) / cols) * (rowH + Gap));
        _accountScroll = BeginScroll(ScrollAccount, area, _accountScroll, new Rect(0f, 0f, area.width - S4, Mathf.Max(area.height - 2f, total)));
        float y = 0f;
        foreach ((string group, List<ClassDef> cls) in groups)
        {
            ShadowLabel(new Rect(0f, y, area.width, LineH(_bodyB) + 2f), group.ToUpperInvariant(), _bodyB, AccentSoft, 2f);
            y += LineH(_bodyB) + Gap / 2f;
            for (int i = 0; i < cls.Count; i++)
            {
                ClassDef c = cls[i];
                // A class with no account record counts as unmastered with best level 0 and no
                // mastery XP.
                AccountClass ac = Account.Data.classes.Find(x => x.id == c.id);
                // Mastery is recorded only as a non-empty `masteredAt` stamp.
                bool mastered = ac != null && ac.masteredAt != "";
                Rect cell = new(i % cols * (cw + Gap), y + i / cols * (rowH + Gap), cw, rowH);
                bool hover = Hover(cell);
                if (DetailHit(cell, c.id, (mastered ? 1 : 0) + (ac?.bestLevel ?? 0) * 2)) {
                    DetailInfo d = _tabDetail;
                    d.Type = "Class mastery"; d.Name = c.name; d.NameColor = ParseColor(c.color);
                    d.Status.Add(mastered ? (UiStatus.Maxed, "Mastered") : (UiStatus.Pending, "Best level " + (ac?.bestLevel ?? 0) + "/" + Account.MasteryLevel));
                    AltPassiveDef a = Account.AltDef(c.id);
                    d.Now = mastered ? "Mastered " + ac.masteredAt + "." : $"Reach level {Account.MasteryLevel} with {c.name} to master it.";
                    if (a != null) d.NextNote = "Mastery unlocks the alternate passive " + a.name + " (replaces " + a.replaces + "): " + a.desc;
                    d.Needs = "Mastery XP " + (ac?.masteryXp ?? 0).ToString("N0") + ".";
                    // The button switches to the Class tab only if a tab named "Class" exists;
                    // otherwise it just sets `_viewClass`.
                    d.Act("Open on the Class tab", BtnKind.Secondary, true, delegate { _viewClass = c; int tt = Array.IndexOf(TabNames, "Class"); if (tt >= 0) SwitchTabTo(tt); });
                }

                Box(cell, mastered, hover, !mastered);
                ShadowLabel(new Rect(cell.x + PadIn, cell.y + PadIn - 2f, cell.width - S4, LineH(_bodyB) + 2f), (mastered ? "★ " : "") + c.name.ToUpperInvariant(), _bodyB, mastered ? ParseColor(c.color) : TextMuted, 2f);
                string status = mastered ? "<color=#8cf2bf>Mastered " + ac.masteredAt + "</color>" : "Best level " + (ac?.bestLevel ?? 0) + "/" + Account.MasteryLevel;
                Label(new Rect(cell.x + PadIn, cell.y + PadIn + LineH(_bodyB), cell.width - S4, LineH(_small) + 2f), status, _small);
                Label(new Rect(cell.x + PadIn, cell.y + PadIn + LineH(_bodyB) + LineH(_small), cell.width - S4, LineH(_small) + 2f), $"<color=#9a9ca0>Mastery XP {(ac?.masteryXp ?? 0):N0}</color>", _small);
                // Clicking the card itself does the same as the detail button: it selects the
                // class and jumps to the Class tab.
                if (Clicked(cell)) { _viewClass = c; int t = Array.IndexOf(TabNames, "Class"); if (t >= 0) SwitchTabTo(t); }
            }
            // Moves y past this group's rows so the next group's header starts below them.
            y += ((cls.Count + cols - 1) / cols) * (rowH + Gap);
        }
        EndScroll();
    }

    // ===== STYLE: cosmetics earned (or bought) =========================
    private void DrawStyle(Rect area)
    {
        float y = area.y;
        float fw = Mathf.Min(area.width, 700f);

        // Title cycler: none + what's earned.
        List<string> titles = Account.EarnedTitles();
        titles.Insert(0, "");
        // A stored title that is no longer among the earned titles is shown and cycled as "none".
        string cur = titles.Contains(Account.Data.title) ? Account.Data.title : "";
        // Steps to the next title, wrapping around at the end. When `cur` is not in the list,
        // IndexOf gives -1 and the step lands on index 0. An empty choice is stored as null, and
        // every change is saved at once.
        Action doTitle = () => { int i = titles.IndexOf(cur); cur = titles[(i + 1 + titles.Count) % titles.Count]; Account.Data.title = cur == "" ? null : cur; Account.SaveNow(); };
        Rect titleRect = new(area.x, y, fw, BtnH);
        if (Btn(titleRect, "Title: " + (cur == "" ? "none" : cur), titles.Count > 1))
        {
            doTitle();
        }

        // The adjust handlers let left and right input cycle the title in the same single
        // direction as a click.
        AdjustHandlers(titleRect, doTitle, doTitle, null);
        y += BtnH + Gap;
        void AccountToggle(string unlock, string label, bool on, Action flip) { bool has = Account.Has(unlock); Action act = () => { flip(); Account.SaveNow(); }; Rect r = new(area.x, y, fw, BtnH); if (Btn(r, label + (!has ? ": locked" : on ? ": on" : ": off"), has)) act(); if (has) AdjustHandlers(r, act, act, null); y += BtnH + Gap; }
        AccountToggle("alt_colours", "Alternate class colours", Account.Data.altColours, () => Account.Data.altColours = !Account.Data.altColours);
        AccountToggle("gold_frame", "Gold HUD frame", Account.Data.goldFrame, () => Account.Data.goldFrame = !Account.Data.goldFrame);
        AccountToggle("flare_callout", "Flare call-out", Account.Data.flareCallout, () => Account.Data.flareCallout = !Account.Data.flareCallout);
        Label(new Rect(area.x, y, area.width, 3f * LineH(_small)), "<color=#9a9ca0>Your account is saved on this computer (BepInEx/config/RepoRPG/account.json, with a .bak). Teammates see your title, mastery badge and call-out style.</color>", _small);
    }

    /// <summary>
    /// Resetting the stored keys to int.MinValue makes the HUD, the run details and the Ascension
    /// text rebuild on their next draw.
    /// </summary>
    public void OnAscensionChanged()
    {
        _rsHudFor = int.MinValue;
        _runDetailsFor = "";
        _ascTextFor = int.MinValue;
    }

    public void OnAscensionWin(int lvl, bool newHigh)
    {
        _ascTextFor = int.MinValue;
        // Every level below 20 names the one above it: a win at level 7 says Ascension 8 is open.
        string next = lvl < Ascension.Max ? $" Ascension {lvl + 1} is open." : " That's the top: Ascension 20.";
        // Level 0 is a plain run, so its banner reads "RUN WON" instead of naming an Ascension
        // level.
        Banner(lvl > 0 ? $"ASCENSION {lvl} CONQUERED" : "RUN WON", AscColor, 6f);
        Notify(PopupKind.Other, (newHigh ? $"New record: Ascension {lvl} won!" : $"Ascension {lvl} won again.") + next, AscColor, "ascension");
    }


    private float DrawAscensionPicker(Rect area, float y)
    {
        // Returns y unchanged, so no row or space is taken, while Ascension is off.
        if (!Ascension.On) return y;
        int lvl = Ascension.Level;
        bool can = Ascension.CanPick;
        // When the player can't pick, the upper bound is the current level, so the "›" arrow stays
        // disabled.
        int hi = can ? Ascension.HostMaxPick() : lvl;
        float arrow = BtnH;
        Rect row = new(area.x, y, area.width, BtnH);
        Fill(row, new Color(AscColor.r * 0.2f, AscColor.g * 0.2f, AscColor.b * 0.25f, 0.6f));
        Fill(new Rect(row.x, row.y, 5f, row.height), AscColor);
        if (Btn(new Rect(row.x + 8f, row.y + 2f, arrow, BtnH - 4f), "‹", can && lvl > 0)) Ascension.HostPick(lvl - 1);
        if (Btn(new Rect(row.x + 8f + arrow + 4f, row.y + 2f, arrow, BtnH - 4f), "›", can && lvl < hi)) Ascension.HostPick(lvl + 1);
        // The note has three cases: a player who can pick sees the limit, the master sees the
        // level is fixed, and everyone else sees that the host picks.
        string note = can ? $"up to A{hi}" : Game.IsMaster() ? "fixed for this run" : "the host picks";
        Label(new Rect(row.x + 16f + 2f * (arrow + 4f), row.y + (BtnH - LineH(_smallLine)) / 2f, row.width - 2f * (arrow + 4f) - S4, LineH(_smallLine) + 2f),
            $"<b>ASCENSION {lvl}</b>  <color=#9a9ca0>{note} · {Ascension.RewardLine(lvl)} · your best win: {(Ascension.HighestWon >= 0 ? "A" + Ascension.HighestWon : "none yet")}</color>", _smallLine);
        y += BtnH + 4f;
        if (lvl > 0)
        {
            StringBuilder on = new("<color=#9a9ca0>Active: </color>");
            // Lists one modifier per level up to the current one, bounded by the table length: at
            // level 3 it shows `Mods[0]` to `Mods[2]`.
            for (int i = 0; i < lvl && i < Ascension.Mods.Length; i++) on.Append(i > 0 ? " · " : "").Append($"A{Ascension.Mods[i].N} {Ascension.Mods[i].Name}");
            float oh = TextH(on.ToString(), _small, area.width);
            Label(new Rect(area.x, y, area.width, oh + 2f), on.ToString(), _small);
            y += oh + 4f;
        }
        return y + Gap / 2;
    }

    private void DrawAscensionPage(Rect area)
    {
        // The cache key mixes the highest win, the current level and the number of class records,
        // so the text rebuilds when any of them changes.
        int key = Ascension.HighestWon * 64 + Ascension.Level + (Ascension.Mine.classBest.Count << 10);
        // An empty cached text also forces a rebuild.
        if (key != _ascTextFor || _ascText == "")
        {
            _ascTextFor = key;
            _ascText = BuildAscensionText();
        }

        Box(area, false, false, true);
        Rect inner = Inset(area, PadIn);
        float cw = ScrollW(inner);
        float th = TextH(_ascText, _body, cw);
        _ascScroll = BeginScroll(ScrollAscension, inner, _ascScroll, new Rect(0f, 0f, cw, Mathf.Max(th + Gap / 2, inner.height - 2f)));
        Label(new Rect(0f, 0f, cw, th + 2f), _ascText, _body);
        // The focus area covers at most the first 40 px of text.
        RegisterFocus(new Rect(0f, 0f, cw, Mathf.Min(th, 40f)));
        EndScroll();
    }

    private static string BuildAscensionText()
    {
        AscensionSave m = Ascension.Mine;
        StringBuilder s = new();
        s.Append("<b>ASCENSION</b>  <color=#c79aff>Highest won: " + (m.highest >= 0 ? "A" + m.highest : "none yet") + "</color>  <color=#9a9ca0>Win a run (beat The Liquidator, the finale boss, and extract) to open "
            + "the next level. Each level adds a modifier on top of the lower ones and better rewards: " + Ascension.RewardLine(1) + " per level. "
            + "A win at each level for the first time gives Research Data (100 + 25 per level).</color>\n\n");
        foreach (Ascension.Mod x in Ascension.Mods)
        {
            // A modifier is described only up to one level past the highest win: with A4 won,
            // A1–A5 are shown and later ones stay hidden.
            bool unlocked = x.N <= m.highest + 1;
            s.Append(unlocked ? $"<b>A{x.N} {x.Name}</b>  {x.Desc}" : $"<color=#9a9ca0>A{x.N} - win A{x.N - 1} to see</color>");
            if (m.highest >= x.N) s.Append("  <color=#73ff66>won</color>");
            s.Append('\n');
        }
        s.Append("\n<b>REWARDS</b>\n");
        s.Append("Titles: Ascended (A1), Ascendant (A5), Exalted (A10), Transcendent (A15), Apex (A20). Your rank (\"A7\") shows by your name.\n");
        s.Append(m.highest >= 10 ? "<color=#ffa62b>Crown of Ascent</color> (a Unique: your heat vote counts twice) can drop for you.\n" : "<color=#9a9ca0>Win A10: the Unique Crown of Ascent joins your drops.</color>\n");
        s.Append(m.highest >= 20 ? "<color=#E0344B>Apex Brand</color> (cursed) can drop for you from bosses.\n" : "<color=#9a9ca0>Win A20: the cursed Apex Brand joins your boss drops.</color>\n");
        s.Append("\n<b>CLASS RECORDS</b>  <color=#9a9ca0>(highest Ascension won with each class)</color>\n");
        if (m.classBest.Count == 0)
        {
            s.Append("<color=#9a9ca0>None yet.</color>\n");
        }

        foreach (NodeRank r in m.classBest)
        {
            ClassDef c = Plugin.Db.Get(r.id);
            // Records store one more than the level won, so a rank of 8 is shown as A7; records
            // for classes missing from the database are skipped.
            if (c != null) s.Append($"<color={c.color}>A{r.rank - 1} {c.name}</color>   ");
        }

        return s.ToString();
    }

    private bool AttrHasPending => _attrPending.Count > 0;
    private bool AttrBusy => _attrInFlight != null;

    /// <summary>
    /// While a request is in flight its totals are counted instead of the pending ones;
    /// `_attrPending` is cleared the moment a request is sent.
    /// </summary>
    private int AttrPendingTotal()
    {
        int n = 0;
        foreach (int v in (_attrInFlight ?? _attrPending).Values) n += v;

        return n;
    }

    private int AttrPendingOf(string id) => (_attrInFlight ?? _attrPending).TryGetValue(id, out int pending) ? pending : 0;
    private void AttrAddPending(AttributeDef a)
    {
        // No edits are accepted while a request awaits the host.
        if (AttrBusy) return;
        _attrPending.TryGetValue(a.id, out int pending);
        _attrPending[a.id] = pending + 1;
        PushUndo(UndoKind.Attribute, a.id);
    }

    private void AttrRemovePending(AttributeDef a)
    {
        if (AttrBusy) return;
        if (!_attrPending.TryGetValue(a.id, out int pending)) return;
        // Removing the last point deletes the entry, so `_attrPending.Count` stays a true test of
        // whether anything is pending.
        if (pending <= 1) { _attrPending.Remove(a.id); return; }
        _attrPending[a.id] = pending - 1;
    }

    /// <summary>
    /// Returns whether anything was cleared, so the caller can tell an empty reset apart.
    /// </summary>
    private bool CancelPending() { if (_attrPending.Count == 0) return false; _attrPending.Clear(); return true; }
    private void ResetAttributes()
    {
        if (AttrBusy || !CancelPending()) { MenuSound(UiSound.Error); return; }
        MenuSound(UiSound.Back);
    }

    private void ConfirmAttributes()
    {
        if (AttrBusy || !AttrHasPending) { MenuSound(UiSound.Error); return; }
        // Copies the pending picks so later clearing of `_attrPending` can't alter what is
        // validated, applied or sent.
        var requested = new Dictionary<string, int>(_attrPending);
        RunSave sd = _store.Data;
        string err = AttributeAlloc.Validate(sd, requested);
        if (err != "") { AttrRejected(err); return; }

        // The local path applies, clears and marks stats dirty in one step, with no network round
        // trip; it saves immediately only on the master.
        if (DecideLocally)
        {
            AttributeAlloc.Apply(sd, requested);
            _attrPending.Clear();
            _store.MarkDirty();
            if (Game.IsMaster()) _store.SaveNow();
            _statsDirty = true;
            AttrApplied();
            return;
        }
        // Saves before handing the request to the host.
        _store.SaveNow();
        _attrInFlight = requested;
        _attrPending.Clear();
        // A fresh request id lets `OnAttributesResult` ignore replies to older requests.
        _attrRequestId++;
        _attrLateOk = false;
        _attrRetried = false;
        _attrSentAt = Time.unscaledTime;
        // The timestamp set just above starts the five-second wait that `TickAttributes` checks.
        Net.SendAttributes(_attrRequestId, RunInfo.Key, AttributeAlloc.Encode(requested));
    }

    public void OnAttributesResult(int requestId, bool ok, string reason, string totals)
    {
        // Any reply, matching or not, records that a host answers these checks.
        _hostChecks = HostChecks.Yes;
        if (requestId != _attrRequestId) { return; }
        if (_attrInFlight == null)
        {
            // With nothing in flight, only a successful late reply to a request that timed out is
            // accepted; a late refusal is dropped.
            if (!(ok && _attrLateOk)) { return; }
        }
        _attrLateOk = false;
        _attrInFlight = null;
        if (!ok) { AttrRejected(reason); return; }
        RunSave sd = _store.Data;
        // When the totals can't be decoded, nothing is written, but the spend is still reported as
        // applied.
        Dictionary<string, int> accepted = AttributeAlloc.Decode(totals);
        if (accepted != null)
        {
            foreach (KeyValuePair<string, int> kv in accepted)
            {
                // Ids unknown to this client are skipped.
                AttributeDef e = AttributeAlloc.Find(kv.Key);
                if (e != null)
                {
                    // Clamped: a hostile or unusual host must not push a stat out of range.
                    sd.SetAttribute(e.id, Mathf.Clamp(kv.Value, 0, e.maxPoints));
                }
            }
        }
        _store.MarkDirty();
        _statsDirty = true;
        AttrApplied();
    }

    private void AttrApplied()
    {
        LoopTrace.Note("attribute points spent (applied)");
        MenuSound(UiSound.Confirm);
        Notify(PopupKind.Other, "Attributes updated", Accent);
        AttrNoteUnlocks();
    }

    private void AttrRejected(string reason)
    {
        // Clears both pending and in-flight picks, so after a refusal the player starts over from
        // the saved allocation.
        _attrPending.Clear();
        _attrInFlight = null;
        MenuSound(UiSound.Error);
        Toast("Attributes not applied: " + reason, Bad, 4f);
        Plugin.Log.LogInfo($"Attribute allocation refused: {reason}.");
    }

    private void TickAttributes()
    {
        string key = RunInfo.Key;
        // A new run key discards every pending and in-flight spend and other pending changes, and
        // closes any open dialog without running its follow-up.
        if (key != _attrRunKey)
        {
            _attrRunKey = key;
            _attrPending.Clear();
            _attrInFlight = null;
            _attrLateOk = false;
            DropAllPending();
            if (_dialogOpen) { _dialogOpen = false; _dialogAfter = null; }
        }

        // The host owns persist.json; if it never answers, say so rather than let the spend silently hang.
        if (AttrBusy && Time.unscaledTime - _attrSentAt > 5f)
        {
            // The first time, re-ask: the answer may have been lost in the network, not the host.
            if (!_attrRetried)
            {
                // The retry reuses the same request id and restarts the timer, so an answer to
                // either send is accepted.
                _attrRetried = true;
                _attrSentAt = Time.unscaledTime;
                Net.SendAttributes(_attrRequestId, RunInfo.Key, AttributeAlloc.Encode(_attrInFlight));
                return;
            }
            Plugin.Log.LogWarning("[net] the host never answered an attribute confirm: not saved.");
            AttrRejected("couldn't reach the host");
            // After the second silence the spend is reported as failed, but a late successful
            // reply is still allowed to apply.
            _attrLateOk = true;
        }
    }

    private void OpenDialog(DialogKind kind, Action after = null)
    {
        // A second open while one is showing is ignored, so the first dialog's action is kept.
        if (_dialogOpen) return;
        _dialogKind = kind;
        _dialogOpen = true;
        _dialogAfter = after;
        _dialogFocusSet = false;
        // Remembers the current focus so `CloseDialog` can put it back.
        _dialogReturnFocus = _focusKey;
        CancelNumEdit();
        // Clears held, adjust and secondary input state so a key still held under the dialog can't
        // act on the page behind it.
        _holdKey = 0;
        _adjustKey = 0;
        _adjDec = _adjInc = _adjConfirm = null;
        _secondaryKey = 0;
        _secondaryAction = null;
        MenuSound(UiSound.Click);
    }

    private void OpenLeaveDialog(Action after) => OpenDialog(DialogKind.Leave, after);

    private void CloseDialog(DialogChoice choice)
    {
        if (!_dialogOpen) return;
        // The action and kind are read before the fields are cleared, because the branches below
        // need them.
        Action after = _dialogAfter;
        DialogKind kind = _dialogKind;
        _dialogOpen = false;
        _dialogAfter = null;
        _focusKey = _dialogReturnFocus;
        // Cancel clears every prompt-specific target, so a later dialog starts without a stale
        // purchase, salvage, craft or play-as choice.
        if (choice == DialogChoice.Cancel)
        {
            MenuSound(UiSound.Back);
            _playAsTarget = null;
            _salvageAsk = null;
            _salvageAskBulk = null;
            _craftPick = null;
            _purchaseAction = null;
            // Cancel keeps the pending changes and the pause open.
            return;
        }

        // Purchase, salvage and play-as prompts run only their own action and never invoke
        // `after`.
        if (kind == DialogKind.Purchase)
        {
            Action go = _purchaseAction;
            _purchaseAction = null;
            go?.Invoke();
            return;
        }

        if (kind == DialogKind.Salvage)
        {
            DoSalvageAsk();
            return;
        }

        if (kind == DialogKind.PlayAs)
        {
            ClassDef target = _playAsTarget;
            _playAsTarget = null;
            if (target != null) RequestClass(target);
            return;
        }

        // For the changes dialog, Confirm applies everything and saves settings, Discard rolls
        // both back, and either then runs the follow-up action.
        if (choice == DialogChoice.Confirm) { ConfirmAll(); SettingsSync.SaveAll(); }
        else { DiscardAll(); SettingsSync.UndoAll(); MenuSound(UiSound.Back); }
        after?.Invoke();
    }

    private void DrawLeaveDialog(Rect win)
    {
        if (!_dialogOpen) return;
        // The finally block resets `_inDialog` even on the early returns below.
        _inDialog = true;
        try
        {
        if (_dialogKind == DialogKind.Compare) { DrawCompareDialog(win); return; }
        if (_dialogKind == DialogKind.Craft) { DrawCraftDialog(win); return; }
        if (_dialogKind == DialogKind.HostApply) { DrawHostApplyDialog(win); return; }

        bool craftPrompt = _dialogKind == DialogKind.Salvage || _dialogKind == DialogKind.Purchase;
        // A play-as prompt needs a target; without one it falls through to the pending-changes
        // dialog.
        bool threeButton = _dialogKind == DialogKind.PlayAs && _playAsTarget != null || craftPrompt;
        string title = craftPrompt ? _purchaseTitle : threeButton ? "PLAY AS " + _playAsTarget!.name.ToUpperInvariant() + "?" : "APPLY CHANGES?";
        string body;
        if (_dialogKind == DialogKind.Purchase) body = _purchaseBody;
        else if (_dialogKind == DialogKind.Salvage) body = SalvageDialogText(out title);
        else if (threeButton) body = PlayAsText(_playAsTarget!);
        else
        {
            List<string> lines = PendingLines();
            body = "You have changes that aren't confirmed yet:\n" + string.Join("\n", lines.ConvertAll(l => "  • " + l));
        }
        float pad = S4;
        // The width is at least 680 px scaled by the font multiplier, capped at 1.4×, but no wider
        // than the window minus 40: a multiplier of 1.2 gives 816 px.
        float width = Mathf.Min(Mathf.Max(680f, 680f * Mathf.Min(_fontMul, 1.4f)), win.width - 40f);
        float innerW = width - 2 * pad;
        float titleH = LineH(_title);
        // When `threeButton` is true, two buttons (confirm and cancel) are laid out; otherwise
        // three (confirm, discard and cancel).
        int nBtn = threeButton ? 2 : 3;
        float bw = (innerW - (nBtn - 1) * Gap) / nBtn;
        float btnMinW = TextW(_dialogKind == DialogKind.Purchase ? _purchaseOkProbe : "> CONFIRM ALL", _btn) + S4;
        // The buttons stack vertically when the widest expected label plus S4 won't fit in an
        // equal share of the row.
        bool stackBtns = btnMinW > bw;
        float rowH = stackBtns ? nBtn * BtnH + (nBtn - 1) * Gap : BtnH;
        if (stackBtns) bw = innerW;
        float bodyH = TextH(body, _body, innerW);
        float maxBodyH = win.height - 40f - (2f * pad + titleH + Gap + Gap * 2 + rowH);
        // The body is shrunk so the panel fits the window, but never below one line.
        bodyH = Mathf.Min(bodyH, Mathf.Max(LineH(_body), maxBodyH));
        float height = 2f * pad + titleH + Gap + bodyH + Gap * 2 + rowH;
        Rect panel = new(win.x + (win.width - width) / 2f, win.y + (win.height - height) / 2f, width, height);
        Fill(win, new Color(0f, 0f, 0f, 0.55f));
        Fill(panel, ClassTheme.Cur.Panel);
        Fill(new Rect(panel.x, panel.y, panel.width, 3f), Accent);
        Border(panel, ClassTheme.Cur.Line);
        ShadowLabel(new Rect(panel.x + pad, panel.y + pad, innerW, titleH + 2f), title, _title, Accent, 3f);
        Label(new Rect(panel.x + pad, panel.y + pad + titleH + Gap, innerW, bodyH + 2f), body, _body);
        Rect BtnAt(int i)
        {
            float by = panel.yMax - pad - rowH;
            return stackBtns ? new Rect(panel.x + pad, by + i * (BtnH + Gap), bw, BtnH)
                : new Rect(panel.x + pad + i * (bw + Gap), by, bw, BtnH);
        }
        if (threeButton)
        {
            Rect confirm = BtnAt(0);
            Rect cancel = BtnAt(1);
            // Initial focus is set once, on a Repaint event, after the buttons' rects exist; a
            // purchase may ask to focus Cancel instead of Confirm.
            if (!_dialogFocusSet && UnityEngine.Event.current.type == EventType.Repaint) { _focusKey = KeyFor(_dialogKind == DialogKind.Purchase && _purchaseFocusCancel ? cancel : confirm); _dialogFocusSet = true; }
            if (Btn(confirm, _dialogKind == DialogKind.Salvage ? "Salvage" : _dialogKind == DialogKind.Purchase ? _purchaseOk : "Confirm")) { CloseDialog(DialogChoice.Confirm); return; }
            if (Btn(cancel, "Cancel")) { CloseDialog(DialogChoice.Cancel); return; }
        }
        else
        {
            Rect confirm = BtnAt(0);
            Rect discard = BtnAt(1);
            Rect cancel = BtnAt(2);
            if (!_dialogFocusSet && UnityEngine.Event.current.type == EventType.Repaint) { _focusKey = KeyFor(confirm); _dialogFocusSet = true; }
            if (Btn(confirm, "Confirm All")) { CloseDialog(DialogChoice.Confirm); return; }
            if (Btn(discard, "Discard")) { CloseDialog(DialogChoice.Discard); return; }
            if (Btn(cancel, "Cancel")) { CloseDialog(DialogChoice.Cancel); }
        }
        }
        finally { _inDialog = false; }
    }
    private int AttrPts(RunSave run, string id) => run.AttributePoints(id);          // never counts a pending spend
    private int AttrPtsAfter(RunSave run, string id) => run.AttributePoints(id) + AttrPendingOf(id); // counting bonuses: light the moment a spend is made, before confirm


    /// <summary>active bonuses at the current (maybe pending) allocation: only rebuilt when the player's
    /// class, applied attributes or pending spends change.</summary>
    private void RefreshAttrCache(RunSave run)
    {
        // Builds a key from the class, the two bonus switches and each attribute's applied and
        // pending points; the bonus lists are rebuilt only when this key changes.
        int key = (Current?.id ?? "").GetHashCode() * 7 + (AttrBonus.MilestonesOn ? 1 : 0) + (AttrBonus.PairingsOn ? 2 : 0);
        foreach (var a in Plugin.Rpg.attributes) key = key * 31 + AttrPts(run, a.id) * 37 + AttrPendingOf(a.id);
        if (key == _attrCacheKey) return;
        _attrCacheKey = key;
        string? cls = Current?.id;
        _attrActiveNow.Clear(); _attrActiveAfter.Clear(); _attrTotalLines.Clear();
        // Two passes are made: one with applied points only, and one that also counts pending
        // picks.
        foreach (var (bid, playerLine, who, _) in AttrBonus.Active(id => AttrPts(run, id), cls)) _attrActiveNow.Add(bid);
        foreach (var (bid, playerLine, who, _) in AttrBonus.Active(id => AttrPtsAfter(run, id), cls))
        {
            _attrActiveAfter.Add(bid);
            // A bonus that is active only with the pending picks is marked NEW.
            bool fresh = !_attrActiveNow.Contains(bid);
            // Bonus ids that start with "p:" are pairings; all others are milestones.
            string type = bid.StartsWith("p:") ? "Pairing" : "Milestone";
            _attrTotalLines.Add(fresh ? "<color=#ffd75a><b>NEW</b> " + playerLine + "</color> <color=#9a9ca0>(" + type + ")</color>: " + who
                : "<color=#73ff66><b>" + playerLine + "</b></color> <color=#9a9ca0>(" + type + ")</color>: " + who);
        }
        _attrTitleNow = AttrBonus.Title(id => AttrPts(run, id));
        _attrTitleAfter = AttrBonus.Title(id => AttrPtsAfter(run, id));
        string forKey = (Current?.id ?? "") + "|" + RunInfo.Key;
        // A new class or run forgets the known set, and it is then seeded with whatever is already
        // active.
        if (forKey != _attrKnownFor) { _attrKnownFor = forKey; _attrKnownActive = null; }
        _attrKnownActive ??= new HashSet<string>(_attrActiveNow); // first sight: whatever's already on is known
    }

    public string BuildTitle()
    {
        RunSave run = _store.Data;
        RefreshAttrCache(run);
        // Refreshes the cache first, then returns the title for applied points only, so pending
        // picks never change it.
        return _attrTitleNow;
    }

}
