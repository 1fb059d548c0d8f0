/*
 * Chooses which view the class page opens on and draws the class header. ResetClassView clears
 * _classViewSet. The next ApplyClassStartView then applies the configured start view once and
 * returns early until the next reset. ToggleClassView sets the same flag, so a manual switch is
 * not overridden. DrawClassHeader places buttons from the right edge leftward, moving rightAnchor
 * after each, and gives the name the width left over. It returns the y below what it drew.
 * TreeThemes builds and caches a per-class summary of branch descriptions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    // ---------------------------------------------------------------------
    //  Class card header and the class-start choice: which view the page
    //  opens on. ResetClassView arms the start behaviour once per open;
    //  ApplyClassStartView runs it.
    // ---------------------------------------------------------------------
    internal sealed partial class RpgRuntime
    {
        private void ResetClassView()
        {
            _classViewSet = false;
        }

        private void ApplyClassStartView(ClassProgress vp, bool isCurrent)
        {
            // Runs at most once between resets. Later calls in the same open leave the user's view
            // alone.
            if (_classViewSet) { return; }
            _classViewSet = true;
            // Every start mode sets _classTalents. That flag makes DrawClassHeader use the compact
            // talent-card header with the page switcher.
            _classTalents = true;
            switch (Plugin.Cfg.ClassTabStart.Value)
            {
                case ClassTabStartView.TalentsWhenPoints:
                    // Trees open only when the current class has points to spend or pending talent
                    // changes. Otherwise _showEffects keeps its previous value.
                    if (isCurrent && (Leveling.AvailablePoints(vp) > 0 || TalentsHavePending)) { _showEffects = false; }
                    break;
                case ClassTabStartView.Overview:
                    _showEffects = true;
                    break;
                default:
                    _showEffects = false;
                    break;
            }
        }

        // Talent switcher: flip the card between the talent trees and the
        // calculated effects, resetting both scrolls and the effects page.
        private void ToggleClassView()
        {
            _showEffects = !_showEffects;
            // Setting the flag stops a later ApplyClassStartView from overriding the user's
            // choice.
            _classViewSet = true;
            _effectsScroll = Vector2.zero;
            _effectsSig = "";
            _treeScroll = Vector2.zero;
            _hasLastFocus = false;
            MenuSound(UiSound.Tick);
        }

        // Header: the respec or claim button far right, Compare and the page switcher
        // left of it, then the class name with its complexity. The talent view adds one
        // status line and a thin XP bar; the full view adds the role paragraph, a status
        // line and a thick XP bar.
        private float DrawClassHeader(ClassDef vc, ClassProgress vp, ClassProgress shownProg, bool isCurrent,
            float x0, float y, float rw)
        {
            // rightAnchor moves left past each button placed, and the space left of it becomes the
            // name's width.
            float rightAnchor = x0 + rw;
            bool canChoose = Game.ClassPickOpen();

            // What the wide button on the far right offers.
            string claimLabel = null;
            // A null claimLabel means no button. For the current class that happens when respec is
            // disabled or no points are spent.
            if (isCurrent)
            {
                claimLabel = Plugin.Cfg.AllowRespec.Value && vp.SpentPoints() > 0 ? RespecLabel() : null;
            }
            else if (canChoose)
            {
                // Claim states are checked in order: taken by another player, then a claim check
                // in flight, then "Play as".
                claimLabel = ClassClaims.TakenByOther(vc.id, out string ownerName) ? "Taken by " + ownerName
                           : ClaimBusy ? "Checking..." : "Play as " + vc.name;
            }

            // Reserve the right slot for the button: a claim button is as wide as its widest state.
            float cW = claimLabel == null ? 0f : Mathf.Max(TreeMinW, Mathf.Max(TextW("> " + claimLabel.ToUpperInvariant(), _btn),
                isCurrent ? 0f : Mathf.Max(TextW("> CHECKING...", _btn), TextW("> PLAY AS " + vc.name.ToUpperInvariant(), _btn))) + S4);
            // When the class cannot be chosen here, claimLabel is null and the slot holds the
            // notice instead. Its width is capped at rw * 0.3 so it stays in the right-hand
            // part.
            bool note = !isCurrent && !canChoose;
            if (note) // "Class selection opens in the lobby or shop." - cap the width so it stays right-of-center.
            { cW = Mathf.Min(rw * 0.3f, Mathf.Max(TreeMinW, TextW("Class selection opens in the lobby or shop.", _smallLine) + S4)); }
            var claimR = new Rect(rightAnchor - cW, y, cW, BtnH);
            // The next button sits 8px left of the claim slot. With no slot the anchor stays at
            // the card's right edge.
            if (cW > 0f) { rightAnchor = claimR.x - 8f; }

            // Compare sits just left of the button.
            float compareW = Mathf.Max(130f, TextW("> COMPARING...", _btn) + S4);
            var compareR = new Rect(rightAnchor - compareW, y, compareW, BtnH);
            if (Btn(compareR, _comparePick == vc ? "Comparing..." : "Compare", true))
            {
                if (_comparePick == vc) { _comparePick = null; }
                else { StartCompare(vc); }
            }
            // This anchor is the right edge for the switcher, or for the name when the switcher is
            // absent.
            rightAnchor = compareR.x - 8f;
            if (_classTalents)  // page switcher beside Compare: Effects leaves the trees, Trees comes back
            {
                // The switcher is sized for the longer of its two labels, so it keeps its width
                // when toggled.
                float swW = Mathf.Max(130f, Mathf.Max(TextW("> EFFECTS", _btn), TextW("> TREES", _btn)) + S4);
                var swR = new Rect(rightAnchor - swW, y, swW, BtnH);
                if (Btn(swR, _showEffects ? "Trees" : "Effects", true))
                {
                    _showEffects = !_showEffects;
                    _effectsScroll = Vector2.zero;
                    _effectsSig = "";
                }
                rightAnchor = swR.x - 8f;
            }
            // The name gets the space up to 16px short of the leftmost button.
            float nameW = rightAnchor - 16f - x0;   // name never runs under the buttons

            if (claimLabel != null) // buttons act on the class line
            {
                if (isCurrent)
                {
                    // The respec button is enabled here because claimLabel is non-null only when
                    // respec is allowed.
                    if (Btn(claimR, claimLabel, true)) { BuyRespecSkills(); }
                }
                else if (claimLabel.StartsWith("Taken by", StringComparison.Ordinal)) // taken by player
                { Btn(claimR, claimLabel, false); }
                else if (Btn(claimR, claimLabel, !ClaimBusy)) { AskPlayAs(vc); }
            }
            else if (note)
            { Box(claimR, false, false, muted: true); Label(Inset(claimR, 6f), "<color=#ffcc66>Class selection opens in the lobby or shop.</color>", _smallLine); }

            // The points figure uses shownProg, while level and XP come from vp.
            int avail = Leveling.AvailablePoints(shownProg);
            string xpText = vp.level >= Leveling.MaxLevel ? "MAX" : (vp.xp + " / " + Leveling.XpToNext(vp.level) + " XP");
            float xpFrac = vp.level >= Leveling.MaxLevel ? 1f : (float)vp.xp / Leveling.XpToNext(vp.level);

            Color cc = ParseColor(vc.color);
            if (_classTalents)
            {
                // Character-card header: name with its complexity, then one status
                // line (level, XP, skill points, build, scrap) above the bar.
                float hh = LineH(_h2);
                string title = vc.name.ToUpperInvariant();
                // The title is measured but capped at nameW, so it cannot reach the buttons.
                float tw = Mathf.Min(TextW(title, _h2), nameW);
                ShadowLabel(new Rect(x0, y + (BtnH - hh) / 2f, tw + 4f, hh + 2f), title, _h2, cc, 2f);
                // The badge is drawn only on Repaint and only when at least 120px (scaled by
                // _fontMul) remain after the title.
                if (Event.current.type == EventType.Repaint
                    && tw + PadIn + 120f * _fontMul < nameW)
                {
                    DrawComplexityBadge(new Rect(x0 + tw + PadIn, y + (BtnH - LineH(_smallLine)) / 2f,
                        Mathf.Min(220f * _fontMul, nameW - tw - PadIn), LineH(_smallLine) + 2), vc, _smallLine, compact: true);
                }
                y += BtnH + 4;
                string ptsText = avail > 0 ? "<color=#ffd75a><b>" + avail + "</b></color>" : "<b>0</b>";
                string statLine = string.Format("Level <b>{0}</b>/{1}   {2}   Skill points: {3}",
                        vp.level, Leveling.MaxLevel, xpText, ptsText)
                    + (isCurrent ? "   Build: <color=#ffd75a>" + BuildTitle() + "</color>" : "   <i>(preview)</i>")
                    + "   <color=#8cf2bf>" + Scrap.Short + ": <b>" + Scrap.Format(Scrap.Mine) + "</b></color>";
                float statW = rw;
                if (PrestigeTight(vc, rw))  // the prestige switch far right of the status row
                {
                    // The switch is at least 150 wide and otherwise fits its longer
                    // label. It is raised 2px to sit on the status row.
                    float pw = Mathf.Max(150f, Mathf.Max(TextW("> PRESTIGE TREE", _btn),
                        TextW("> MAIN TREES", _btn)) + S4);
                    var pr = new Rect(x0 + rw - pw, y - 2f, pw, BtnH);
                    if (Btn(pr, _prestigeTab ? "Main trees" : "Prestige tree", true))
                    { _prestigeTab = !_prestigeTab; _treeScroll = Vector2.zero; }
                    // The status text is clipped to end 8px before the switch.
                    statW = pr.x - 8f - x0;
                }
                Label(new Rect(x0, y, statW, LineH(_smallLine) + 2), statLine, _smallLine);
                // When the switch is present the row grows to the button's height, so the XP bar
                // clears it.
                y += Mathf.Max(LineH(_smallLine), PrestigeTight(vc, rw) ? BtnH - 2f : 0f) + 4;
                Bar(new Rect(x0, y, rw, 4), xpFrac, Accent);
                // The return leaves the 4px bar plus 8px of spacing.
                return y + 4 + 8;
            }

            float titleH = LineH(_title);
            ShadowLabel(new Rect(x0, y - 4, nameW, titleH + 2), vc.name.ToUpperInvariant(), _title, cc, 3f);
            float titleW = TextW(vc.name.ToUpperInvariant(), _title);
            // Here the badge needs about 140px (scaled) beyond the title and a 16px gap.
            if (Event.current.type == EventType.Repaint && titleW + 16f + 140f * _fontMul < nameW)
            {
                DrawComplexityBadge(new Rect(x0 + titleW + 16, y - 4 + (titleH - LineH(_smallLine)) / 2f,
                    200f * _fontMul, LineH(_smallLine) + 2), vc, _smallLine, compact: true);
            }
            // The row advances by whichever is taller, the title or the button row.
            y += Mathf.Max(titleH - 4, BtnH) + 4;

            // Role-led, one paragraph: role label, core identity, then its COMPLEXITY rating.
            string desc = "<color=#ffb21e><b>" + vc.role.ToUpperInvariant() + "</b></color>  " + vc.desc
                + "\n<color=#c8cacd><b>COMPLEXITY " + Complexity.Name(vc).ToUpperInvariant()
                + "</b>  " + vc.complexityTip + "</color>";
            // The paragraph height is measured with wrapping at the drawn width, so long
            // descriptions push the status line down.
            float descH = TextH(desc, _body, rw - 2);
            Label(new Rect(x0 + 2, y, rw - 2, descH + 2), desc, _body);
            y += descH + 8;

            // The hint about earning more points appears only for the current class with zero
            // points.
            string noPt = (avail == 0 && isCurrent) ? "  <color=#9a9ca0>(no skill points - level up to earn more)</color>" : "";
            string build = isCurrent ? "    Build: <color=#ffd75a>" + BuildTitle() + "</color>" : "";
            string status = string.Format("Level {0}/{1}    {2}    Skill points: <b>{3}</b>{4}    ",
                    vp.level, Leveling.MaxLevel, xpText, avail, noPt + build)
                + "<color=#8cf2bf>" + Scrap.Short + ": <b>" + Scrap.Format(Scrap.Mine) + "</b></color>"
                + (isCurrent ? "" : "    <i>(preview - select this class to spend points)</i>");
            float sh = TextH(status, _body, rw);
            Label(new Rect(x0, y, rw, sh + 2), status, _body);
            Bar(new Rect(x0, y + sh + 4, rw, 8), xpFrac, Accent);
            return y + sh + 4 + 8 + 16;    // blank space about the size of the bar below it
        }

        private string TreeThemes(ClassDef vc)
        {
            // Results are cached per ClassDef, so the string is built once per class definition.
            if (_treeThemes.TryGetValue(vc, out string themes)) { return themes; }
            var parts = new List<string>();
            foreach (var b in vc.branches)
            { if (b.desc != "") { parts.Add("<b>" + b.name.ToUpperInvariant() + "</b>  " + b.desc); } }
            themes = parts.Count == 0 ? ""
                : "<color=#ffb21e><b>TREES</b></color>   "
                    + string.Join("   ·   ", parts.ToArray());
            _treeThemes[vc] = themes;
            return themes;
        }
    }
}
