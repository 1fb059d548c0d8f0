/*
 * Draws the class page's left column and a one-row ability chip strip with immediate-mode GUI
 * calls. Each method lays out, draws and handles clicks in the same pass and runs on every GUI
 * event. DrawLeftColumn stacks the header, the level block and the spell cards down from col.y. It
 * gives the reserved chip band to DrawSynergyChips and pins DrawPageButtons to the column bottom
 * using the LeftLayout heights. Buttons and chips change shared page state (_showEffects,
 * _comparePick, _prestigeTab, scroll positions) and the saved altClasses set. Tooltips are set
 * only on Repaint events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RepoRPG
{
    // ---------------------------------------------------------------------
    //  The class page's left column: header, level and points, the spell
    //  cards (passives and active), synergy chips and the page buttons
    //  (Effects/Trees, Compare, Respec or Play as, alternate passive,
    //  prestige switch). Also the one-row ability chip strip.
    // ---------------------------------------------------------------------
    internal sealed partial class RpgRuntime
    {
        /// <summary>
        /// vp is the class's real progress and shownProg is the progress being displayed. The
        /// difference in their available points is reported as pending, and treesW is passed
        /// through so the prestige switch can test the tree width.
        /// </summary>
        private void DrawLeftColumn(Rect col, LeftLayout L, ClassDef vc, ClassProgress vp, ClassProgress shownProg,
            bool isCurrent, float treesW)
        {
            // y is a running cursor that each block below advances by its own height plus spacing.
            float x = col.x, w = col.width, y = col.y;

            // Header.
            Color cc = ParseColor(vc.color);
            // The fit key joins the class id with the column width rounded to whole pixels, so a
            // different width gives a different key.
            ShadowLabel(new Rect(x, y, w, LineH(_h2) + 2), FitWidth("pn|" + vc.id + w.ToString("0"), vc.name.ToUpperInvariant(), _h2, w), _h2, cc, 2f);
            y += LineH(_h2) + 4;
            Rect roleR = new Rect(x, y, w, LineH(_smallLine) + 2);
            // The badge is drawn and measured only on Repaint. On other events badgeW is 0, which
            // skips the role label, so the role text exists only in the Repaint pass.
            float badgeW = Event.current.type == EventType.Repaint
                ? DrawComplexityBadge(roleR, vc, _smallLine, compact: true) + PromptGapTight : 0f;
            // The role label is drawn only if the badge leaves more than 40px of the row.
            if (badgeW > 0f && badgeW < w - 40f)
            {
                Label(new Rect(x + badgeW, y, w - badgeW, LineH(_smallLine) + 2),
                    "<color=#ffb21e><b>" + vc.role.ToUpperInvariant() + "</b></color>", _smallLine);
            }
            // The tooltip hotspot covers the whole role row, one small line high, not just the
            // badge.
            Rect ttH = new Rect(x, y, w, LineH(_smallLine));
            if (Hover(ttH) && Event.current.type == EventType.Repaint)
            {
                SetTip(ttH, vc.name.ToUpperInvariant(), vc.desc,
                    "<color=#c8cacd><b>COMPLEXITY " + Complexity.Name(vc).ToUpperInvariant() + "</b>  "
                    + vc.complexityTip + "</color>");
            }
            y += LineH(_smallLine) + 8;

            // Level, XP and points, then build and scrap.
            int avail = Leveling.AvailablePoints(vp);
            int availShown = Leveling.AvailablePoints(shownProg);
            // Points that vp still has but shownProg no longer counts as available show as
            // pending, clamped at zero. For example, 5 available on vp and 3 shown gives "2
            // pending".
            int pending = Mathf.Max(0, avail - availShown);
            // At max level the XP text reads MAX and the bar is full. Otherwise it is xp over
            // XpToNext(level); for example, 150 of 600 gives a bar fraction of 0.25.
            string xpText = vp.level >= Leveling.MaxLevel ? "MAX" : (vp.xp + " / " + Leveling.XpToNext(vp.level) + " XP");
            float frac = vp.level >= Leveling.MaxLevel ? 1f : (float)vp.xp / Leveling.XpToNext(vp.level);
            float infoH = LineH(_smallLine) + 4;   // a full line: descender UI text needs the room
            Label(new Rect(x, y, w, infoH), string.Format("Level <b>{0}</b>/{1}   <color=#9a9ca0>{2}</color>",
                vp.level, Leveling.MaxLevel, xpText), _smallLine);
            y += infoH;
            Bar(new Rect(x, y, w, 4), frac, Accent);
            y += 8;
            // The count shown is availShown, not vp's count, and it turns gold only when above
            // zero. A non-current class gets a "(preview)" tag.
            string pts = (availShown > 0 ? "Skill points: <color=#ffd75a><b>" + availShown + "</b></color>" : "Skill points: <b>0</b>")
                + (pending > 0 ? "   <color=#ffb21e>" + pending + " pending</color>" : "")
                + (isCurrent ? "" : "   <i>(preview)</i>");
            Label(new Rect(x, y, w, infoH), pts, _smallLine);
            y += infoH;
            // The build title appears only for the class currently played. The scrap total always
            // follows.
            string bldLine = (isCurrent ? "Build: <color=#ffd75a>" + BuildTitle() + "</color>   " : "")
                + "<color=#8cf2bf>" + Scrap.Short + ": <b>" + Scrap.Format(Scrap.Mine) + "</b></color>";
            Label(new Rect(x, y, w, infoH), bldLine, _smallLine);

            // Spell cards, below the top block.
            float cy = col.y + L.TopH;
            AltPassiveDef leftAlt = Account.AltDef(vc.id);
            // Slots 0 and 1 are passives and slot 2 is the active. A class with fewer than two
            // passives still advances cy for the missing slot, so the active card keeps its
            // position.
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(x, cy, w, L.CardH);                 // card at full content width
                string kind, title, body, foot;
                if (i < 2 && i < vc.passives.Length)
                {
                    PassiveDef p = vc.passives[i];
                    // A passive shows as the alternate only when the class's alternate names this
                    // passive in replaces and AltInRun holds for this class. Otherwise the normal
                    // passive is shown.
                    bool onAlt = leftAlt != null && leftAlt.replaces == p.name && Account.AltInRun(_store.Data, vc.id);
                    kind = onAlt ? "<color=#ffd166>ALTERNATE</color>" : "<color=#9a9ca0>PASSIVE</color>";
                    title = (onAlt ? leftAlt.name : p.name).ToUpperInvariant();
                    body = onAlt ? "Replaces " + p.name + ": " + leftAlt.desc : p.desc;
                    foot = onAlt ? "<color=#9a9ca0>Mastery: the alternate passive is on for this class this run.</color>"
                        : "<color=#9a9ca0>Passive: always on.</color>";
                }
                else if (i == 2)
                {
                    kind = "<color=#ffb21e>ACTIVE [" + AbilityPrompt + "]</color>";
                    title = vc.active.name.ToUpperInvariant();
                    body = vc.active.desc;
                    foot = string.Format("<color=#9a9ca0>{0:0} s cooldown. Talents change its numbers: Effects shows them now.</color>",
                        vc.active.cooldown);
                }
                else
                {
                    cy += L.CardH + 8f;
                    continue;
                }

                bool hov = Hover(r);
                Box(r, false, hov, muted: false);
                // Pad every text line in 12px from each card edge.
                float textW = w - S4, kindW = Mathf.Min(textW * 0.5f, TextW(kind, _smallLine) + 4);
                float headH = LineH(_bodyB);
                // The kind tag is right-aligned inside the card padding and centred vertically on
                // the taller bold title row.
                Label(new Rect(r.xMax - PadIn - kindW, r.y + PadIn + (headH - LineH(_smallLine)) / 2f, kindW, LineH(_smallLine) + 2), kind, _smallLine);
                // The title gets whatever width the kind tag leaves, minus a 4px gap, so the two
                // never overlap.
                float titleW = textW - kindW - 4;
                ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, titleW, headH + 2),
                    FitWidth("cn|" + vc.id + i + "|" + title + titleW.ToString("0"), title, _bodyB, titleW), _bodyB, TextMain, 1f);
                // The body is clipped to L.DescLines lines. The full text stays available in the
                // hover tooltip.
                Label(new Rect(r.x + PadIn, r.y + PadIn + headH + 4, textW, r.height - S4 - headH),
                    FitLines("cd|" + vc.id + i + "|" + body.Length, body, _small, textW, L.DescLines), _small);
                if (hov && Event.current.type == EventType.Repaint)
                {
                    SetTip(r, kind + "  <b>" + title + "</b>", body, foot);
                }
                cy += L.CardH + 8;
            }

            // Synergies, a chip per pairing you have.
            if (L.ChipsH > 0f)
            {
                cy = DrawSynergyChips(new Rect(x, cy, w, L.ChipsH), vc, L.ChipsCompact);
            }

            // Compare, Trees, Play as, alternate passive, anchored above col.yMax.
            float bby = col.yMax - L.BottomH + 8;
            DrawPageButtons(new Rect(x, bby, w, L.BottomH - 8), vc, vp, isCurrent, treesW);
        }

        /// <summary>
        /// Returns the y just below the last chip row. Every chip is drawn muted when the Synergies
        /// setting is off.
        /// </summary>
        private float DrawSynergyChips(Rect r, ClassDef vc, bool compact)
        {
            float x = r.x, y = r.y, h = LineH(_smallLine) + PromptGapTight;
            bool on = Plugin.Cfg.Synergies.Value;
            if (compact)
            {
                // One chip with a count; the full list stays in its tooltip.
                int count = Synergies.For(vc.id).Count;
                // The compact chip is as wide as its label plus 16px, but never wider than the
                // column.
                Rect b = new Rect(x, y, Mathf.Min(r.width, TextW("SYNERGIES (" + count + ")", _smallLine) + 16f), h);
                bool hovB = Hover(b);
                Box(b, false, hovB, muted: !on);
                float bw = b.width;
                Label(new Rect(b.x + 8, b.y + 5, bw - PromptGapTight, LineH(_smallLine) + 2),
                    "<color=#ffb21e><b>SYNERGIES</b></color> (" + count + ")", _smallLine);
                if (hovB && Event.current.type == EventType.Repaint)
                {
                    SetTip(b, "SYNERGIES", SynergyLine(vc), on ? "" : "<color=#9a9ca0>Off on this host.</color>");
                }
                // The compact form is a single row: one chip height plus 4px.
                return y + h + 4;
            }
            Label(new Rect(x, y, r.width, LineH(_smallLine) + 2),
                on ? "<color=#ffb21e><b>SYNERGIES</b></color>" : "<color=#9a9ca0><b>SYNERGIES (off on this host)</b></color>", _smallLine);
            y += LineH(_smallLine) + 4;
            float cx = x;
            foreach (var syn in Synergies.For(vc.id))
            {
                ClassDef partner = Plugin.Db.Get(syn.PartnerOf(vc.id));
                string txt = ChipText(vc, syn);
                // Clamp each chip to the column width, so a wide chip still wraps
                // instead of pushing the next one off the right edge.
                float cw = Mathf.Min(r.width, TextW(txt, _smallLine) + 16f);
                // A chip wraps only when it is not first on its row and would cross the right
                // edge. For example, in a 300px column with cx at 200, a 120px chip reaches 320
                // and starts a new row. A first-in-row chip is never wrapped, so it cannot loop.
                if (cx > x && cx + cw > x + r.width) { cx = x; y += h + 4; }
                Rect cr = new Rect(cx, y, cw, h);
                bool hov = Hover(cr);
                Box(cr, false, hov, muted: !on);
                // A 3px stripe in the partner class's colour marks the chip's left edge, drawn
                // only when the partner id resolves.
                if (partner != null) { Fill(new Rect(cr.x, cr.y, 3, cr.height), ParseColor(partner.color)); }
                Label(new Rect(cr.x + 8, cr.y + 5, cw - PromptGapTight, LineH(_smallLine) + 2),
                    FitWidth("sc|" + syn.name + cw.ToString("0"), txt, _smallLine, cw - 12), _smallLine);
                if (hov && Event.current.type == EventType.Repaint)
                {
                    SetTip(cr, syn.name.ToUpperInvariant(),
                        (partner != null ? "With <color=" + partner.color + "><b>" + partner.name + "</b></color>: " : "") + syn.Text,
                        on ? "<color=#9a9ca0>Works while both classes are in the lobby.</color>" : "<color=#9a9ca0>Synergies are off on this host.</color>");
                }
                // The next chip starts after this chip's width plus a 4px gap.
                cx += cw + 4;
            }
            // Returns the y below the last row, with 8px spacing where the compact form uses 4px.
            return y + h + 8;
        }

        /// <summary>
        /// The buttons stack in rows of BtnH plus 4px: Effects/Compare, then respec or claim, then
        /// the optional alternate and prestige rows. r.height must cover every row that applies.
        /// </summary>
        private void DrawPageButtons(Rect r, ClassDef vc, ClassProgress vp, bool isCurrent, float treesW)
        {
            float x = r.x, w = r.width, y = r.y;
            // The first row is split into two equal halves with a 4px gap. For example, w = 300
            // gives two buttons of 148px.
            float sw = (w - 4) / 2f;
            if (Btn(new Rect(x, y, sw, BtnH), _showEffects ? "Trees" : "Effects", true))
            {
                _showEffects = !_showEffects;
                _effectsScroll = Vector2.zero;
                _effectsSig = "";              // rebuild the calculated effects on entry
            }
            // Compare again on the class being compared turns it off.
            if (Btn(new Rect(x + sw + 4, y, sw, BtnH), _comparePick == vc ? "Comparing..." : "Compare", true))
            {
                if (_comparePick == vc) { _comparePick = null; }
                else { StartCompare(vc); }
            }
            y += BtnH + 4;
            // The respec/claim row has four cases. The current class gets respec. When the class
            // pick is closed, a notice is shown. A class held by another player gets a disabled
            // button. Otherwise the claim button is shown.
            bool canChoose = Game.ClassPickOpen();
            Rect respecR = new Rect(x, y, w, BtnH);
            if (isCurrent)
            {
                // Respec is enabled only when the host setting allows it and at least one point is
                // spent. Otherwise a disabled label explains why.
                bool canRespec = Plugin.Cfg.AllowRespec.Value && vp.SpentPoints() > 0;
                if (Btn(respecR, canRespec ? RespecLabel() : "Respec (no points spent)", canRespec))
                {
                    BuyRespecSkills();
                }
            }
            else if (!canChoose)
            {
                Box(respecR, false, false, true);
                Label(Inset(respecR, 6f), "<color=#ffcc66>Class selection opens in the lobby or shop.</color>", _smallLine);
            }
            else if (ClassClaims.TakenByOther(vc.id, out string ownerName))
            {
                Btn(respecR, "Taken by " + ownerName, false);
            }
            else
            {
                // While a claim check is in flight the button reads "Checking..." and is disabled,
                // so a second request cannot be sent.
                string claimLabel = ClaimBusy ? "Checking..." : "Play as " + vc.name;
                if (Btn(respecR, claimLabel, !ClaimBusy)) { AskPlayAs(vc); }
            }
            y += BtnH + 4;

            // Alternate passive (mastery), on its own row below: an extra passive for the class
            // you play, and it replaces one passive so only one of the two counts. Shown only
            // once mastered and with the option on.
            AltPassiveDef alt = Account.AltDef(vc.id);
            // The row appears only when the class is mastered, an alternate is defined for it and
            // the AlternatePassives setting is on.
            if (Account.Mastered(vc.id) && alt != null && Plugin.Cfg.AlternatePassives.Value)
            {
                var data = _store.Data;
                bool onAlt = data.altClasses.Contains(vc.id);
                // Switching is allowed only with zero spent points. Once any point is spent the
                // button is disabled until a respec.
                bool canToggle = vp.SpentPoints() == 0;
                Rect altR = new Rect(x, y, w, BtnH);
                if (Btn(altR, onAlt ? "Alternate ON: " + alt.name : "Use alternate: " + alt.name, canToggle))
                {
                    // The class id is added to or removed from the saved altClasses set. That set
                    // is what onAlt reads on the next draw.
                    if (onAlt) { data.altClasses.Remove(vc.id); } else { data.altClasses.Add(vc.id); }
                    // Marks the stats for recalculation and the store as changed, so the new
                    // choice is applied and saved.
                    _statsDirty = true; _store.MarkDirty();
                }
                if (Hover(altR) && Event.current.type == EventType.Repaint)
                {
                    SetTip(altR, "★ MASTERED", "Replaces " + alt.replaces + ": " + alt.desc,
                        canToggle ? "" : "<color=#9a9ca0>Locked for this run once points are spent (a respec frees it).</color>");
                }
                y += BtnH + 4;
            }

            // Prestige tree: a switch over the main trees when the columns don't all fit.
            if (PrestigeTight(vc, treesW))
            {
                if (Btn(new Rect(x, y, w, BtnH), _prestigeTab ? "Main trees" : "Prestige tree", true))
                {
                    _prestigeTab = !_prestigeTab;
                    // The tree scroll is reset because the main and prestige tabs have different
                    // content.
                    _treeScroll = Vector2.zero;
                }
            }
        }

        // ----------------------------------------------------------------- chips
        // One row of pills: your passives, your active, your synergies and, once
        // mastered, the alternate passive toggle.
        private float DrawAbilityChips(Rect r, ClassDef vc, ClassProgress vp, bool isCurrent)
        {
            // Each chip holds its short label, the tooltip title, the tooltip body and the tooltip
            // footer.
            var chips = new List<(string Short, string Kind, string Desc, string Foot)>();
            AltPassiveDef alt = Account.AltDef(vc.id);
            // Up to two passives are added, each replaced by the alternate under the same rule the
            // spell cards use.
            for (int i = 0; i < 2 && i < vc.passives.Length; i++)
            {
                var p = vc.passives[i];
                bool onAlt = alt != null && alt.replaces == p.name && Account.AltInRun(_store.Data, vc.id);
                string nm = onAlt ? alt.name : p.name;
                chips.Add((nm.ToUpperInvariant(), (onAlt ? "ALTERNATE  " : "PASSIVE  ") + nm.ToUpperInvariant(),
                    onAlt ? "Replaces " + p.name + ": " + alt.desc : p.desc, ""));
            }
            chips.Add(("[" + AbilityPrompt + "] " + vc.active.name.ToUpperInvariant(), "ACTIVE  " + vc.active.name.ToUpperInvariant(),
                vc.active.desc, string.Format("<color=#9a9ca0>{0:0} s cooldown</color>", vc.active.cooldown)));
            string syn = SynergyLine(vc);
            // A synergy chip is added only when SynergyLine returns text for this class.
            if (syn != "")
            {
                chips.Add(("SYNERGIES", "SYNERGIES", syn, ""));
            }
            // -1 means no chip is clickable. When mastered, the mastery chip is added last and its
            // index is stored here.
            int clickable = -1;   // which chip is the master toggle
            bool masteredNow = Account.Mastered(vc.id) && alt != null && Plugin.Cfg.AlternatePassives.Value;
            // onAltNow is read once before the loop. A click toggles from this value, and the
            // label catches up on the next draw.
            bool onAltNow = masteredNow && _store.Data.altClasses.Contains(vc.id);
            if (masteredNow)
            {
                clickable = chips.Count;
                chips.Add((onAltNow ? "★ ALTERNATE ON" : "★ ALTERNATE OFF", "★ MASTERED: " + alt.name.ToUpperInvariant(),
                    "Replaces " + alt.replaces + ": " + alt.desc,
                    vp.SpentPoints() == 0 ? "<color=#9a9ca0>Select to switch it.</color>"
                                          : "<color=#9a9ca0>Locked for this run once points are spent (a respec frees it).</color>"));
            }
            // Split the strip evenly, so the row has no empty space at the right edge.
            float chipW = (r.width - (chips.Count - 1) * 4f) / chips.Count;
            for (int i = 0; i < chips.Count; i++)
            {
                var c = chips[i];
                Rect b = new Rect(r.x + i * (chipW + 4), r.y, chipW, r.height);
                bool hov = Hover(b);
                Box(b, false, hov, muted: false);
                Label(new Rect(b.x + 8, b.y + (b.height - LineH(_smallLine)) / 2f, chipW - 12, LineH(_smallLine) + 2),
                    FitWidth("ac|" + vc.id + i + "|" + c.Short + chipW.ToString("0"), c.Short, _smallLine, chipW - 14f), _smallLine);
                if (hov && Event.current.type == EventType.Repaint) { SetTip(b, c.Kind, c.Desc, c.Foot); }
                // Only the mastery chip reacts to clicks. With points spent it plays the error
                // sound and leaves altClasses unchanged.
                if (i == clickable && Clicked(b))
                {
                    if (vp.SpentPoints() != 0)
                    { MenuSound(UiSound.Error); }
                    else
                    {
                        var data = _store.Data;
                        if (onAltNow) { data.altClasses.Remove(vc.id); } else { data.altClasses.Add(vc.id); }
                        _statsDirty = true; _store.MarkDirty();
                    }
                }
            }
            // The strip takes up exactly the rect it was given.
            return r.yMax;
        }
    }
}
