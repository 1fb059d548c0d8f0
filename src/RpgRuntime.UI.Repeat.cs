using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace RepoRPG
{
    /// <summary>The in-game UI: toggles, the three-column page, lobby picker, toasts.</summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // The class page is one frame: title + level + XP + skill points on top, passives and the ability
        // down the left column, talent trees across a fixed-row grid in widescreen, or one at a time (with a
        // tab row) in the 4:5 portrait.

        private void DrawLeftColumn(Rect col, LeftLayout L, ClassDef vc, ClassProgress vp,
            ClassProgress shownProg, bool isCurrent, float treesW)
        {
            float x0 = col.x, cw = col.width, y = col.y;

            // Title + tags to the column width, short line before Level, passives and ability as a card
            // stack sized to fill and the synergies in to the bottom edge.
            ShadowLabel(new Rect(x0, y, cw, LineH(_h2) + 2f),
                FitWidth("pn|" + vc.id + cw.ToString("0"), vc.name.ToUpperInvariant(), _h2, cw),
                _h2, ParseColor(vc.color), 2f);
            y += LineH(_h2) + 4f;
            // Measured as the badge draws so we know how much room is left, then the role takes whatever
            // the badge does not. On Repaint only.
            Rect metaR = new Rect(x0, y, cw, LineH(_smallLine) + 2f);
            float roleGap = Event.current.type == EventType.Repaint
                ? DrawComplexityBadge(metaR, vc, _smallLine, true) + PromptGapTight : 0f;
            if (roleGap > 0f && roleGap < cw - 40f)
                Label(new Rect(x0 + roleGap, y, cw - roleGap, LineH(_smallLine) + 2f),
                    "<color=#ffb21e><b>" + vc.role.ToUpperInvariant() + "</b></color>", _smallLine);
            Rect metaRow = new Rect(x0, y, cw, LineH(_smallLine));
            if (Hover(metaRow) && Event.current.type == EventType.Repaint)
                SetTip(metaRow, vc.name.ToUpperInvariant(), vc.desc,
                    "<color=#c8cacd><b>COMPLEXITY " + Complexity.Name(vc).ToUpperInvariant() + "</b>  "
                    + vc.complexityTip + "</color>");
            y += LineH(_smallLine) + 8f;

            int ap = Leveling.AvailablePoints(vp);
            int shown = Leveling.AvailablePoints(shownProg);
            int pending = Mathf.Max(0, ap - shown);
            string xp = vp.level >= Leveling.MaxLevel ? "MAX" : $"{vp.xp} / {Leveling.XpToNext(vp.level)} XP";
            float frac = vp.level >= Leveling.MaxLevel ? 1f
                         : (float)vp.xp / Leveling.XpToNext(vp.level);

            float rh = LineH(_smallLine) + 4f;
            Label(new Rect(x0, y, cw, rh),
                $"Level <b>{vp.level}</b>/{Leveling.MaxLevel}   <color=#9a9ca0>{xp}</color>", _smallLine);
            y += rh;
            Bar(new Rect(x0, y, cw, 4f), frac, Accent);
            y += 8f;
            string ptsText = (shown > 0 ? $"Skill points: <color=#ffd75a><b>{shown}</b></color>" : "Skill points: <b>0</b>")
                           + (pending > 0 ? $"   <color=#ffb21e>{pending} pending</color>" : "")
                           + (isCurrent ? "" : "   <i>(preview)</i>");
            Label(new Rect(x0, y, cw, rh), ptsText, _smallLine);
            y += rh;
            // The chosen build belongs with the points it changes, followed by the run scrap.
            string stat = (isCurrent ? "Build: <color=#ffd75a>" + BuildTitle() + "</color>   " : "")
                        + "<color=#8cf2bf>" + Scrap.Short + ": <b>" + Scrap.Format(Scrap.Mine) + "</b></color>";
            Label(new Rect(x0, y, cw, rh), stat, _smallLine);

            y = col.y + L.TopH;

            // Passives and ability as headed cards. The synergies get a dedicated row under the cards
            // (DrawSynergyChips), which adds nothing when none apply (ChipsH 0).
            AltPassiveDef altV = Account.AltDef(vc.id);
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(x0, y, cw, L.CardH);
                string tag, title, body, foot;
                bool choice;
                if (i < 2 && i < vc.passives.Length)
                {
                    PassiveDef pd = vc.passives[i];
                    bool swapped = altV != null && altV.replaces == pd.name
                                   && Account.AltInRun(_store.Data, vc.id);
                    tag   = swapped ? "<color=#ffd166>ALTERNATE</color>" : "<color=#9a9ca0>PASSIVE</color>";
                    title = (swapped ? altV.name : pd.name).ToUpperInvariant();
                    body  = swapped ? "Replaces " + pd.name + ": " + altV.desc : pd.desc;
                    foot  = swapped
                        ? "<color=#9a9ca0>Mastery: the alternate passive is on for this class this run.</color>"
                        : "<color=#9a9ca0>Passive: always on.</color>";
                }
                else if (i == 2)
                {
                    tag   = "<color=#ffb21e>ACTIVE [" + AbilityPrompt + "]</color>";
                    title = vc.active.name.ToUpperInvariant();
                    body  = vc.active.desc;
                    foot  = $"<color=#9a9ca0>{vc.active.cooldown:0} s cooldown. "
                          + "Talents change its numbers: Effects shows them now.</color>";
                }
                else
                {
                    y += L.CardH + 8f;
                    continue; // a class without this passive keeps the slot empty
                }

                bool hov = Hover(r);
                Box(r, false, hov);
                float inner = cw - 2 * PadIn;
                float tagW = Mathf.Min(inner * 0.5f, TextW(tag, _smallLine) + 4f);
                float titleH = LineH(_bodyB);
                Label(new Rect(r.xMax - PadIn - tagW, r.y + PadIn + (titleH - LineH(_smallLine)) / 2f, tagW,
                        LineH(_smallLine) + 2f), tag, _smallLine);
                float titleW2 = inner - tagW - 4f;
                ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, titleW2, titleH + 2f),
                    FitWidth("cn|" + vc.id + i + "|" + title + titleW2.ToString("0"), title, _bodyB, titleW2),
                    _bodyB, TextMain, 1f);
                Label(new Rect(r.x + PadIn, r.y + PadIn + titleH + 4f, inner,
                        r.height - 2 * PadIn - titleH),
                    FitLines("cd|" + vc.id + i + "|" + body.Length, body, _small, inner, L.DescLines), _small);
                if (hov && Event.current.type == EventType.Repaint)
                    SetTip(r, tag + "  <b>" + title + "</b>", body, foot);
                y += L.CardH + 8f;
            }

            // Two synergies do not fit one button, but they do read fine in one wide row under the cards.
            // When none apply the row is not drawn.
            if (L.ChipsH > 0f)
                y = DrawSynergyChips(new Rect(x0, y, cw, L.ChipsH), vc, L.ChipsCompact);

            float by = col.yMax - L.BottomH + 8f;
            DrawPageButtons(new Rect(x0, by, cw, L.BottomH - 8f), vc, vp, isCurrent, treesW);
        }

        // The synergies under the cards: one summary chip when compact, otherwise one chip per synergy,
        // wrapping to the column width. The full sentence is the hover.
        private float DrawSynergyChips(Rect r, ClassDef vc, bool compact)
        {
            float x0 = r.x, y = r.y;
            float chipH = LineH(_smallLine) + PromptGapTight;
            bool on = Plugin.Cfg.Synergies.Value;
            if (compact)
            {
                int count = Synergies.For(vc.id).Count;
                Rect sumR = new Rect(x0, y,
                    Mathf.Min(r.width, TextW($"SYNERGIES ({count})", _smallLine) + 16f), chipH);
                bool hov = Hover(sumR);
                Box(sumR, false, hov, !on);
                Label(new Rect(sumR.x + 8f, sumR.y + 5f, sumR.width - PromptGapTight, LineH(_smallLine) + 2f),
                    $"<color=#ffb21e><b>SYNERGIES</b></color> ({count})", _smallLine);
                if (hov && Event.current.type == EventType.Repaint)
                    SetTip(sumR, "SYNERGIES", SynergyLine(vc),
                        on ? "" : "<color=#9a9ca0>Off on this host.</color>");
                return y + chipH + 4f;
            }

            Label(new Rect(x0, y, r.width, LineH(_smallLine) + 2f),
                on ? "<color=#ffb21e><b>SYNERGIES</b></color>"
                   : "<color=#9a9ca0><b>SYNERGIES (off on this host)</b></color>", _smallLine);
            y += LineH(_smallLine) + 4f;
            float x = x0;
            foreach (SynergyDef syn in Synergies.For(vc.id))
            {
                ClassDef partner = Plugin.Db.Get(syn.PartnerOf(vc.id));
                string text = ChipText(vc, syn);
                float w = Mathf.Min(r.width, TextW(text, _smallLine) + 16f);
                if (x > x0 && x + w > x0 + r.width)
                {
                    x = x0;
                    y += chipH + 4f;
                }
                Rect cr = new Rect(x, y, w, chipH);
                bool hov = Hover(cr);
                Box(cr, false, hov, !on);
                if (partner != null)
                    Fill(new Rect(cr.x, cr.y, 3f, cr.height), ParseColor(partner.color));
                Label(new Rect(cr.x + 8f, cr.y + 5f, w - PromptGapTight, LineH(_smallLine) + 2f),
                    FitWidth("sc|" + syn.name + w.ToString("0"), text, _smallLine, w - PadIn), _smallLine);
                if (hov && Event.current.type == EventType.Repaint)
                    SetTip(cr, syn.name.ToUpperInvariant(),
                        (partner != null ? "With <color=" + partner.color + "><b>" + partner.name + "</b></color>: " : "")
                        + syn.Text,
                        on ? "<color=#9a9ca0>Works while both classes are in the lobby.</color>"
                           : "<color=#9a9ca0>Synergies are off on this host.</color>");
                x += w + 4f;
            }
            return y + chipH + 8f;
        }

        private void DrawPageButtons(Rect r, ClassDef vc, ClassProgress vp, bool isCurrent, float treesW)
        {
            // Effects / Compare side by side on the first row.
            float half = (r.width - 4f) / 2f;
            if (Btn(new Rect(r.x, r.y, half, BtnH), _showEffects ? "Trees" : "Effects", true))
            {   // flips the page and points it at the top
                _showEffects = !_showEffects;
                _effectsScroll = Vector2.zero;
                _effectsSig = "";
            }
            if (Btn(new Rect(r.x + half + 4f, r.y, half, BtnH), _comparePick == vc ? "Comparing..." : "Compare", true))
            {
                if (_comparePick == vc) _comparePick = null; // the same button clears its own comparison
                else StartCompare(vc);
            }
            r.y += BtnH + 4f; // rows are BtnH+4 apart so a stack reads as buttons, not one wide one

            // Respec on the player's own class, otherwise the claim button while class selection is open.
            bool pick = Game.ClassPickOpen();
            Rect claimRect = new Rect(r.x, r.y, r.width, BtnH);
            if (isCurrent)
            {
                bool canRespec = Plugin.Cfg.AllowRespec.Value && vp.SpentPoints() > 0;
                // One button whose name says what it will cost.
                if (Btn(claimRect, canRespec ? RespecLabel() : "Respec (no points spent)", canRespec))
                    BuyRespecSkills();
            }
            else if (!pick)
            {
                // A note in the button's place while class selection is closed.
                Box(claimRect, false, false, true);
                Label(Inset(claimRect, 6f), "<color=#ffcc66>Class selection opens in the lobby or shop.</color>", _smallLine);
            }
            else if (ClassClaims.TakenByOther(vc.id, out var owner))
                Btn(claimRect, "Taken by " + owner, false);
            else if (Btn(claimRect, ClaimBusy ? "Checking..." : "Play as " + vc.name, !ClaimBusy))
                AskPlayAs(vc);

            // The mastered alternate, when this class is at max and one is earned. On or off for the run.
            r.y += BtnH + 4f;
            AltPassiveDef alt = Account.AltDef(vc.id);
            if (Account.Mastered(vc.id) && alt != null && Plugin.Cfg.AlternatePassives.Value)
            {
                RunSave data = _store.Data;
                bool on = data.altClasses.Contains(vc.id);
                bool canToggle = vp.SpentPoints() == 0;   // a respec resets it with the points, same rule as synergies
                Rect altR = new Rect(r.x, r.y, r.width, BtnH);
                if (Btn(altR, on ? "Alternate ON: " + alt.name : "Use alternate: " + alt.name, canToggle))
                {
                    if (on) data.altClasses.Remove(vc.id); else data.altClasses.Add(vc.id);
                    _statsDirty = true;
                    _store.MarkDirty();
                }
                if (Hover(altR) && Event.current.type == EventType.Repaint)
                    SetTip(altR, "★ MASTERED", "Replaces " + alt.replaces + ": " + alt.desc,
                        canToggle ? "" : "<color=#9a9ca0>Locked for this run once points are spent (a respec frees it).</color>");
                r.y += BtnH + 4f;
            }

            // When four trees do not fit, the prestige branch lives behind a second tab.
            if (PrestigeTight(vc, treesW))
            {
                if (Btn(new Rect(r.x, r.y, r.width, BtnH),
                    _prestigeTab ? "Main trees" : "Prestige tree", true))
                { _prestigeTab = !_prestigeTab; _treeScroll = Vector2.zero; }
            }
        }

        // One wide row under the skill cards. Each chip is name + role, the full sentence is the hover.
        private float DrawAbilityChips(Rect r, ClassDef vc, ClassProgress vp, bool isCurrent)
        {
            // One chip per slot. A missing passive or a missing synergy list drops that slot rather than
            // leaving a hole. The alternate, when this class is mastered, takes the passive's slot it
            // replaces and gets a clickable chip of its own.
            List<(string head, string tag, string body, string foot)> items = new List<(string, string, string, string)>();
            AltPassiveDef altA = Account.AltDef(vc.id);
            for (int i = 0; i < 2 && i < vc.passives.Length; i++)
            {
                PassiveDef pd = vc.passives[i];
                bool swapped = altA != null && altA.replaces == pd.name && Account.AltInRun(_store.Data, vc.id);
                string n = swapped ? altA.name : pd.name;
                items.Add((n.ToUpperInvariant(), (swapped ? "ALTERNATE  " : "PASSIVE  ") + n.ToUpperInvariant(),
                    swapped ? "Replaces " + pd.name + ": " + altA.desc : pd.desc, ""));
            }
            items.Add(("[" + AbilityPrompt + "] " + vc.active.name.ToUpperInvariant(),
                "ACTIVE  " + vc.active.name.ToUpperInvariant(), vc.active.desc,
                $"<color=#9a9ca0>{vc.active.cooldown:0} s cooldown</color>"));
            string chips = SynergyLine(vc);
            if (chips != "")
                items.Add(("SYNERGIES", "SYNERGIES", chips, ""));

            // The mastered alternate is its own clickable chip rather than a third line of text.
            int altSlot = -1;
            bool masteredWithAlt = Account.Mastered(vc.id) && altA != null && Plugin.Cfg.AlternatePassives.Value;
            bool onAlt = masteredWithAlt && _store.Data.altClasses.Contains(vc.id);
            if (masteredWithAlt)
            {
                altSlot = items.Count;
                items.Add((onAlt ? "★ ALTERNATE ON" : "★ ALTERNATE OFF", "★ MASTERED: " + altA.name.ToUpperInvariant(),
                    "Replaces " + altA.replaces + ": " + altA.desc,
                    vp.SpentPoints() == 0 ? "<color=#9a9ca0>Select to switch it.</color>"
                                          : "<color=#9a9ca0>Locked for this run once points are spent (a respec frees it).</color>"));
            }

            // One line, the chips sharing the row's width evenly.
            float wSlot = (r.width - (items.Count - 1) * 4f) / items.Count;
            for (int i = 0; i < items.Count; i++)
            {
                Rect cr = new Rect(r.x + i * (wSlot + 4f), r.y, wSlot, r.height);
                bool hov = Hover(cr);
                Box(cr, false, hov);
                var it = items[i];
                Label(new Rect(cr.x + 8f, cr.y + (cr.height - LineH(_smallLine)) / 2f, wSlot - PadIn,
                        LineH(_smallLine) + 2f),
                    FitWidth("ac|" + vc.id + i + "|" + it.head + wSlot.ToString("0"), it.head, _smallLine, wSlot - 14f), _smallLine);
                if (hov && Event.current.type == EventType.Repaint) SetTip(cr, it.tag, it.body, it.foot);
                if (i == altSlot && Clicked(cr))
                {
                    if (vp.SpentPoints() != 0) MenuSound(UiSound.Error);
                    else
                    {
                        RunSave data = _store.Data;
                        if (onAlt) data.altClasses.Remove(vc.id); else data.altClasses.Add(vc.id);
                        _statsDirty = true;
                        _store.MarkDirty();
                    }
                }
            }
            return r.yMax;
        }

        private void HideMapWhileMenu()
        {
            // The map tool closes while the menu is open.
            MapToolController map = MapToolController.instance;
            if (map == null) return;
            if (Game.Get<bool>(map, "mapToggled", false)) Game.Set<bool>(map, "mapToggled", false);
        }

        private void ResetClassView() { _classViewSet = false; }

        /// <summary>The first page opened after the class changes starts where the settings ask. Later
        /// clicks choose the view until the class changes again.</summary>
        private void ApplyClassStartView(ClassProgress vp, bool isCurrent)
        {
            if (_classViewSet) return;
            _classViewSet = true;
            _classTalents = true;
            switch (Plugin.Cfg.ClassTabStart.Value)
            {
                case ClassTabStartView.Overview: _showEffects = true; break;
                case ClassTabStartView.TalentsWhenPoints:
                    // Only the player's own class with points to spend, talent points included, opens on
                    // the trees; otherwise the view stays as it was.
                    if (isCurrent && (Leveling.AvailablePoints(vp) > 0 || TalentsHavePending))
                        _showEffects = false;
                    break;
                default: _showEffects = false; break;   // Talents
            }
        }

        /// <summary>One shared toggle for both levels page styles, so the two tabs can never disagree. It
        /// points the list's scroll at the top because that list is a different height each way and the old
        /// offset would otherwise land mid-way.</summary>
        private void ToggleClassView()
        {
            _showEffects = !_showEffects;
            _classViewSet = true;       // a chosen view survives reopening the menu, until a new class
            _effectsScroll = Vector2.zero;
            _effectsSig = "";
            _treeScroll = Vector2.zero;
            _hasLastFocus = false;
            MenuSound(UiSound.Tick);
        }

        // ---- the class page: one frame, with the talent row that used to be its own tab ----

        /// <summary>The class name, the level, the skill points, and where the player is in the talent
        /// page. One place, because the player should not have to ask which frame has what.</summary>
        private float DrawClassHeader(ClassDef vc, ClassProgress vp, ClassProgress shownProg,
            bool isCurrent, float x0, float y, float rw)
        {
            // The whole frame's right edge, not the column's: the compare and view buttons sit at the far
            // right whatever the tab.
            float frameRight = x0 + rw;
            // The respec or claim button sits on this row at the far right, beside the compare picker.
            bool pick = Game.ClassPickOpen();
            string claim = isCurrent
                ? Plugin.Cfg.AllowRespec.Value && vp.SpentPoints() > 0 ? RespecLabel() : null
                : !pick ? null
                : ClassClaims.TakenByOther(vc.id, out var owner) ? "Taken by " + owner
                : ClaimBusy ? "Checking..." : "Play as " + vc.name;
            float claimW = claim == null ? 0f
                : Mathf.Max(TreeMinW, Mathf.Max(TextW("> " + claim.ToUpperInvariant(), _btn),
                                   (isCurrent ? 0f
                                   : Mathf.Max(TextW("> CHECKING...", _btn),
                                               TextW("> PLAY AS " + vc.name.ToUpperInvariant(), _btn))))
                                 + S4);
            // Reserved even with no claim button, or the preview page overlaps its own Compare
            // picker: clicks and the hover tips both land on whichever control is drawn on top.
            bool lockNote = !isCurrent && !pick;
            if (lockNote)
                claimW = Mathf.Min(rw * 0.3f, Mathf.Max(TreeMinW, TextW(
                    "Class selection opens in the lobby or shop.", _smallLine) + S4));
            Rect claimR = new Rect(frameRight - claimW, y, claimW, BtnH);
            float pickRight = claimW > 0f ? claimR.x - 8f : frameRight;
            float pickW = Mathf.Max(130f, TextW("> COMPARING...", _btn) + S4);
            Rect pickR = new Rect(pickRight - pickW, y, pickW, BtnH);
            if (Btn(pickR, _comparePick == vc ? "Comparing..." : "Compare", true))
            {
                if (_comparePick == vc) _comparePick = null; else StartCompare(vc);
            }
            float tabRight = pickR.x - 8f;

            // The view toggle sits left of the compare picker on the same row.
            if (_classTalents)
            {
                float toggleW = Mathf.Max(130f,
                    Mathf.Max(TextW("> EFFECTS", _btn), TextW("> TREES", _btn)) + S4);
                Rect toggleR = new Rect(tabRight - toggleW, y, toggleW, BtnH);
                if (Btn(toggleR, _showEffects ? "Trees" : "Effects", true))
                {   // flips the page and points it at the top
                    _showEffects = !_showEffects;
                    _effectsScroll = Vector2.zero;
                    _effectsSig = "";
                }
                tabRight = toggleR.x - 8f;
            }

            float nameMax = tabRight - 16f - x0;
            if (claim != null)
            {
                if (isCurrent)
                {
                    if (Btn(claimR, claim, true)) BuyRespecSkills();
                }
                else if (claim.StartsWith("Taken by", StringComparison.Ordinal)) Btn(claimR, claim, false);
                else if (Btn(claimR, claim, !ClaimBusy)) AskPlayAs(vc);
            }
            else if (lockNote)
            {
                Box(claimR, false, false, true);
                Label(Inset(claimR, 6f),
                    "<color=#ffcc66>Class selection opens in the lobby or shop.</color>", _smallLine);
            }

            int shown = Leveling.AvailablePoints(shownProg);
            string xp = vp.level >= Leveling.MaxLevel ? "MAX"
                : $"{vp.xp} / {Leveling.XpToNext(vp.level)} XP";
            float frac = vp.level >= Leveling.MaxLevel ? 1f
                : (float)vp.xp / Leveling.XpToNext(vp.level);
            Color accent = ParseColor(vc.color);

            if (_classTalents)
            {
                // Name on the button row, then the level line under it.
                float nameH = LineH(_h2);
                string nm = vc.name.ToUpperInvariant();
                float nameW = Mathf.Min(TextW(nm, _h2), nameMax);
                ShadowLabel(new Rect(x0, y + (BtnH - nameH) / 2f, nameW + 4f, nameH + 2f), nm, _h2, accent, 2f);
                if (Event.current.type == EventType.Repaint
                    && nameW + PadIn + 120f * _fontMul < nameMax)
                    DrawComplexityBadge(new Rect(x0 + nameW + PadIn, y + (BtnH - LineH(_smallLine)) / 2f,
                        Mathf.Min(220f * _fontMul, nameMax - nameW - PadIn), LineH(_smallLine) + 2f),
                        vc, _smallLine, true);
                y += BtnH + 4f;

                string ptsText = shown > 0 ? $"<color=#ffd75a><b>{shown}</b></color>" : "<b>0</b>";
                string left = $"Level <b>{vp.level}</b>/{Leveling.MaxLevel}   {xp}   Skill points: {ptsText}"
                    + (isCurrent ? "   Build: <color=#ffd75a>" + BuildTitle() + "</color>" : "   <i>(preview)</i>")
                    + "   <color=#8cf2bf>" + Scrap.Short + ": <b>" + Scrap.Format(Scrap.Mine) + "</b></color>";
                // The prestige trigger rides this row when the four trees no longer fit the window.
                float lineW = rw;
                if (PrestigeTight(vc, rw))
                {
                    float preW = Mathf.Max(150f,
                        Mathf.Max(TextW("> PRESTIGE TREE", _btn), TextW("> MAIN TREES", _btn)) + S4);
                    Rect preR = new Rect(frameRight - preW, y - 2f, preW, BtnH);
                    if (Btn(preR, _prestigeTab ? "Main trees" : "Prestige tree", true))
                    { _prestigeTab = !_prestigeTab; _treeScroll = Vector2.zero; }
                    lineW = preR.x - 8f - x0;
                }
                Label(new Rect(x0, y, lineW, LineH(_smallLine) + 2f), left, _smallLine);
                y += Mathf.Max(LineH(_smallLine),
                    PrestigeTight(vc, rw) ? BtnH - 2f : 0f) + 4f;
                Bar(new Rect(x0, y, rw, 4f), frac, Accent);
                return y + 4f + 8f;
            }

            // Identity: name in the class colour, the role, then the description.
            float titleH = LineH(_title), titleW = TextW(vc.name.ToUpperInvariant(), _title);
            ShadowLabel(new Rect(x0, y - 4f, nameMax, titleH + 2f),
                vc.name.ToUpperInvariant(), _title, accent, 3f);
            if (Event.current.type == EventType.Repaint && titleW + 16f + 140f * _fontMul < nameMax)
                DrawComplexityBadge(new Rect(x0 + titleW + 16f, y - 4f + (titleH - LineH(_smallLine)) / 2f,
                    200f * _fontMul, LineH(_smallLine) + 2f), vc, _smallLine, true);
            y += Mathf.Max(titleH - 4f, BtnH) + 4f;
            string desc = "<color=#ffb21e><b>" + vc.role.ToUpperInvariant() + "</b></color>  " + vc.desc
                        + "\n<color=#c8cacd><b>COMPLEXITY " + Complexity.Name(vc).ToUpperInvariant()
                        + "</b>  " + vc.complexityTip + "</color>";
            float identityH = TextH(desc, _body, rw - 2f);
            Label(new Rect(x0 + 2f, y, rw - 2f, identityH + 2f), desc, _body);
            y += identityH + 8f;

            // Points next to the level, where the player is already looking when a level-up lands.
            string noPt = shown == 0 && isCurrent
                ? "  <color=#9a9ca0>(no skill points - level up to earn more)</color>" : "";
            string build = isCurrent ? "    Build: <color=#ffd75a>" + BuildTitle() + "</color>" : "";
            string stats = $"Level {vp.level}/{Leveling.MaxLevel}    {xp}    Skill points: <b>{shown}</b>{noPt}{build}    "
                         + "<color=#8cf2bf>" + Scrap.Short + ": <b>" + Scrap.Format(Scrap.Mine) + "</b></color>"
                         + (isCurrent ? "" : "    <i>(preview - select this class to spend points)</i>");
            float lineH = TextH(stats, _body, rw);
            Label(new Rect(x0, y, rw, lineH + 2f), stats, _body);
            Bar(new Rect(x0, y + lineH + 4f, rw, 8f), frac, Accent);

            return y + lineH + 4f + 8f + 16f;
        }

        /// <summary>Each branch's theme line, joined into one line under the frame. Cached per class,
        /// since the text never changes.</summary>
        private string TreeThemes(ClassDef vc)
        {
            if (_treeThemes.TryGetValue(vc, out string built)) return built;
            List<string> parts = new List<string>();
            foreach (BranchDef br in vc.branches)
                if (br.desc != "") parts.Add("<b>" + br.name.ToUpperInvariant() + "</b>  " + br.desc);
            built = parts.Count == 0 ? "" : "<color=#ffb21e><b>TREES</b></color>   " + string.Join("   ·   ", parts);
            _treeThemes[vc] = built;
            return built;
        }

        private bool PrestigeTight(ClassDef vc, float rw)
        {
            if (!Account.PrestigeUsable(vc.id) || vc.branches.Length < 4) return false;
            return (rw - 48f) / 4f < 230f * _fontMul;
        }

        /// <summary>The talent row: every branch the player sees, sized to the levels tab's width.</summary>
        private void DrawTalentTrees(Rect area, ClassDef vc, ClassProgress vp, ClassProgress shownProg, bool isCurrent)
        {
            // The prestige branch counts as a fourth tree for a player who earned it, and is hidden until
            // then. A window that cannot fit four full trees tabs it instead of cramming them.
            _cols.Clear();
            bool prestigeCol = Account.PrestigeUsable(vc.id) && vc.branches.Length >= 4;
            if (prestigeCol && PrestigeTight(vc, area.width))
            {
                if (_prestigeTab) _cols.Add(3); else for (int i = 0; i < 3; i++) _cols.Add(i);
            }
            else
                for (int i = 0; i < Mathf.Min(vc.branches.Length, prestigeCol ? 4 : 3); i++) _cols.Add(i);
            if (_cols.Count == 0) return;

            int deepest = 1;
            foreach (int b in _cols) deepest = Mathf.Max(deepest, vc.branches[b].nodes.Length);
            float gap = 16f;
            float bw = (area.width - (_cols.Count - 1) * gap) / _cols.Count;
            if (_cols.Count == 1) bw = Mathf.Min(bw, 520f * _fontMul);
            float rowW = _cols.Count * bw + (_cols.Count - 1) * gap;
            float x = area.x + (area.width - rowW) / 2f, y = area.y;

            string key = vc.id + "|" + _cols.Count + "|" + deepest + "|" + area.width.ToString("0")
                       + "|" + area.height.ToString("0") + "|" + _fontMul.ToString("0.00") + "|" + _builtStyle;
            if (_treeLayout.Key != key) _treeLayout = LayoutTrees(key, area.height, deepest);
            // A page that does not fit scrolls, with 20 px off the width for the bar.
            if (_treeLayout.Scroll)
            {
                _treeScroll = BeginScroll(ScrollTree, area, _treeScroll,
                    new Rect(0f, 0f, area.width - 20f, _treeLayout.ContentH));
                bw = (area.width - 20f - (_cols.Count - 1) * gap) / _cols.Count;
                if (_cols.Count == 1) bw = Mathf.Min(bw, 520f * _fontMul);
                x = (area.width - 20f - (_cols.Count * bw + (_cols.Count - 1) * gap)) / 2f;
                y = 0f;
            }

            _treeLayoutActive = true;
            try
            {
            for (int n = 0; n < _cols.Count; n++)
            {
                int bi = _cols[n];
                BranchDef branch = vc.branches[bi];
                float bx = x + n * (bw + gap);
                DrawTreeHeader(new Rect(bx, y, bw, _treeLayout.HeadH), vc, branch, vp, shownProg, bi == 3);

                float top = y + _treeLayout.HeadH;
                for (int i = 0; i < branch.nodes.Length; i++)
                {
                    NodeDef nd = ClassDatabase.RequiredNode(vc, branch, branch.nodes[i]);
                    int src = nd == null ? -1 : Array.IndexOf(branch.nodes, nd);
                    if (src < 0 || src == i) continue;

                    Rect srcR = NodeRect(bx, top, bw, src), dstR = NodeRect(bx, top, bw, i);
                    bool lit = shownProg.RankOf(nd.id) > 0;
                    // A 3 px connector down the middle of the column, between the required node and this one.
                    float mx = bx + bw / 2f - 1.5f;
                    float y0 = Mathf.Min(srcR.yMax, dstR.y);
                    float y1 = Mathf.Max(srcR.yMax, dstR.y);
                    if (src > i) { y0 = dstR.yMax; y1 = srcR.y; }
                    Fill(new Rect(mx, y0, 3f, Mathf.Max(0f, y1 - y0)),
                        lit ? Accent : new Color(1f, 1f, 1f, 0.22f));
                }

                for (int i = 0; i < branch.nodes.Length; i++)
                    DrawNode(NodeRect(bx, top, bw, i), vc, branch, branch.nodes[i], vp, shownProg, isCurrent);
            }
            } finally { _treeLayoutActive = false; }
            if (_treeLayout.Scroll) EndScroll();
        }

        private Rect NodeRect(float x, float top, float bw, int row)
        {
            return new Rect(x, top + row * (_treeLayout.NodeH + _treeLayout.Gap), bw, _treeLayout.NodeH);
        }

        // One layout for every tree on a page, cached by key, so the text is measured only when the window,
        // the scale or a class's talent count changes, not every frame. Preferred tiers first; when none
        // fits, the smallest tiles and a scrolling column.
        private TreeLayout LayoutTrees(string key, float height, int rows)
        {
            float nameH = LineH(_bodyB), stH = LineH(_smallLine);
            // Description heights for one, two and three lines.
            float e1 = TextH("Ag", _small, 400f);
            float e2 = TextH("Ag\nAg", _small, 400f);
            float e3 = TextH("Ag\nAg\nAg", _small, 400f);
            // One tile: padding, the name, the description lines when shown and the status line when shown.
            float H(int eff, bool st, float pad)
                => 2f * pad + nameH + (eff > 0 ? 4f + (eff == 3 ? e3 : eff == 2 ? e2 : e1) : 0f)
                   + (st ? 4f + stH : 0f);
            // The investment row under each branch, its own line.
            float headerH = LineH(_bodyB) + 4f + 2f;
            float usable = height - headerH;
            // Description lines, status line, padding, gap between rows.
            (int, bool, float, float)[] tiers =
            {
                (3, true, 12f, 14f), (3, true, 8f, 8f), (2, true, 8f, 8f), (2, true, 6f, 6f),
                (1, true, 6f, 6f), (1, true, 5f, 4f), (0, true, 5f, 4f), (0, false, 5f, 4f)
            };
            foreach (var tier in tiers)
            {
                float nh = H(tier.Item1, tier.Item2, tier.Item3);
                float need = rows * nh + (rows - 1) * tier.Item4;
                if (need > usable) continue;
                // The row's own gap opens while there is room, up to 36 px.
                float fill = rows > 1 ? Mathf.Min(tier.Item4 + (usable - need) / (rows - 1), 36f) : tier.Item4;
                return new TreeLayout { Key = key, EffectLines = tier.Item1, Status = tier.Item2, Pad = tier.Item3,
                    NodeH = nh, Gap = fill, HeadH = headerH, ContentH = height,
                    Scroll = false };
            }
            // Floor reached: scroll.
            float floorH = H(1, true, 6f);
            return new TreeLayout { Key = key, EffectLines = 1, Status = true, Pad = 6f,
                NodeH = floorH, Gap = 6f, HeadH = headerH,
                ContentH = headerH + rows * floorH + (rows - 1) * 6f + PadIn, Scroll = true };
        }
    }
}
