/*
 * Draws the vote tab's poll options and recent results as immediate-mode GUI, and builds the
 * detail pane text behind them. Each card's By array is read as flat pairs: an actor number, then
 * that actor's option index. That layout drives the voter icons, the counts and the who-voted
 * text. Option and result rows go through VtItem, which on Repaint fills the shared detail pane
 * through VtFill on hover, or through VtSelect when pinned. The pane's buttons call CastVote, and
 * pin state lives in _vtPin as ids of the form "opt:card:index", "res:index" or "card:id".
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // Vote tab: one card per poll, an option button per choice.
        #region Tab vote polls (omen level ups + voting)

        /// <summary>One vote option in a poll: NAME-tag prefix, flavour line,
        /// <c>YOUR VOTE</c> stamp when it's ours, icon strip of voters on its
        /// right (private votes show no voters).</summary>
        bool DrawVoteOption(Rect r, VCard c, int ci, int oi, bool chip = false, bool shortLines = true)
        {
            VOpt o = c.Opts[oi];
            // The id must match the "opt:" form that VtItem compares against _vtPin, so a pinned
            // option is recognised again on the next frame.
            string id = "opt:" + c.Id + ":" + oi;
            bool hit, go;
            hit = VtItem(r, id, _vSig, 1, ci, oi, out go);
            bool pinned = _vtPin == id;
            var T = ClassTheme.Cur;
            // Our own option is tinted toward the card colour whatever the hover state; otherwise
            // hover picks the brighter panel.
            Fill(r, o.Mine ? Color.Lerp(T.Panel, c.Col, 0.35f)
                 : hit ? T.PanelHi : T.PanelDim);
            Border(r, o.Mine || pinned ? c.Col : new Color(c.Col.r, c.Col.g, c.Col.b, hit ? 0.9f : 0.45f),
                o.Mine || pinned || hit ? 2f : 1f);
            if (_padMode && IsFocused(r))
                Border(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), Color.white, 2f);

            float h = LineH(_smallLine), mh = LineH(_metaB);
            float pad = 8f, x = r.x + pad, W = r.width - pad * 2f, right = x + W;

            // Public polls count voters per option; private ones show none.
            int yourN = 0;
            // Starting at index 1 and stepping by 2 reads only the option half of each pair; e.g.
            // By {7,0,9,1,12,0} gives option 0 two voters.
            if (c.Public)
                for (int vv = 1; vv < c.By.Length; vv += 2)
                    if (c.By[vv] == oi) yourN++;
            // Width is reserved for at most four icons plus a "+9"-wide tail; e.g. six voters
            // reserve 4*(IconSz+2) plus that tail, and DrawVoterIcons then decides how many fit.
            float iconsW = yourN > 0 ? Mathf.Min(yourN, 4) * (IconSz + 2f) + (yourN > 4 ? TextW("+9", _smallLine) : 0f) : 0f;
            string mark = o.Mine ? "YOUR VOTE" : "";
            float lineY = r.y + 4f;
            Color nameC = o.Enabled || o.Mine ? TextMain : TextMuted;
            if (chip)
            {
                // Chip layout puts the name and the right-aligned icons on one line, with the
                // short line underneath.
                float nameW = W - (iconsW > 0 ? iconsW + 4f : 0f);
                ShadowLabel(new Rect(x, lineY, nameW, mh + 2), Fit(o.Name.ToUpperInvariant(), _metaB, nameW), _metaB, nameC);
                if (iconsW > 0) DrawVoterIcons(new Rect(right - iconsW, lineY + (mh - IconSz) / 2f, iconsW, IconSz), c, oi);
                if (shortLines)
                {
                    // In a chip, our vote is announced in the short line, because the chip has no
                    // YOUR VOTE stamp.
                    string s2 = o.Mine ? "Your vote" + (o.Short != "" ? " · " + o.Short : "") : o.Short;
                    Label(new Rect(x, lineY + mh, W, h + 2), Fit(s2, _smallLine, W), _smallLine);
                }
            }
            else
            {
                // Row layout packs the stamp and the icons from the right edge, and clamps the
                // name to what is left.
                float markW = mark != "" ? TextW(mark, _metaB) + 8f : 0f;
                float avail = W - markW - (iconsW > 0 ? iconsW + 8f : 0f);
                string up = o.Name.ToUpperInvariant();
                float upW = Mathf.Min(TextW(up, _metaB), avail);
                ShadowLabel(new Rect(x, lineY + (h - mh) / 2f, upW + 2, mh + 2), Fit(up, _metaB, upW + 1), _metaB, nameC);
                float rx = x + upW + 8f;
                // The short line is drawn only when more than 30 pixels remain after the name and
                // its 8-pixel gap.
                if (shortLines && o.Short != "" && avail - upW - 8f > 30f)
                    Label(new Rect(rx, lineY, avail - upW - 8f, h + 2), Fit(o.Short, _smallLine, avail - upW - 8f), _smallLine);
                if (iconsW > 0) DrawVoterIcons(new Rect(right - markW - iconsW, lineY + (h - IconSz) / 2f, iconsW, IconSz), c, oi);
                if (mark != "") ShadowLabel(new Rect(right - markW + 8f, lineY + (h - mh) / 2f, markW, mh + 2), mark, _metaB, c.Col);
            }
            // A mouse click counts only outside pad mode; in pad mode activation arrives through
            // VtItem's out flag instead.
            if (!_padMode && Clicked(r)) return true;
            if (go) return true;
            return false;
        }

        /// <summary>Square class-coloured icons with the voter's initial, then
        /// a <c>+N</c> tail - never more icons than the row fits.</summary>
        void DrawVoterIcons(Rect r, VCard c, int oi = -1)
        {
            float s = IconSz;
            float x = r.x;
            // max is how many s-sized icons with 2-pixel gaps fit, and the added 2 covers the
            // missing gap after the last one; e.g. width 100 and s=16 give floor(102/18)=5, never
            // fewer than 1.
            int shown = 0, max = Mathf.Max(1, Mathf.FloorToInt((r.width + 2f) / (s + 2f)));
            void Icon(int actor, bool voted, int opt)
            {
                // Past the limit an icon is only counted, so shown - max later becomes the "+N"
                // tail.
                if (shown >= max) { shown++; return; }
                var iconR = new Rect(x, r.y, s, s);
                string cls = ClassClaims.ClassOf(actor);
                ClassDef def = cls != "" ? Plugin.Db.Get(cls) : null;
                // Players with no claimed class get a neutral grey.
                var col = def != null ? ParseColor(def.color)
                    : new Color(0.7f, 0.72f, 0.76f);   // still in character creation
                string who = ClassClaims.NameOf(actor);
                if (voted)
                {
                    Fill(iconR, new Color(col.r * 0.55f, col.g * 0.55f, col.b * 0.55f, 1f));
                    Border(iconR, col, 1f);
                }
                else Border(iconR, new Color(0.65f, 0.67f, 0.7f, 0.9f), 1f);
                if (actor == ClassClaims.LocalActor)
                    Border(new Rect(iconR.x - 1, iconR.y - 1, iconR.width + 2, iconR.height + 2), Color.white, 1f);
                string lt = who.Length > 0 ? who.Substring(0, 1).ToUpperInvariant() : "?";
                ShadowLabel(new Rect(iconR.x, iconR.y + (s - LineH(_smallCenter)) / 2f, s, LineH(_smallCenter) + 1f),
                    lt, _smallCenter, voted ? Color.white : TextMuted);
                // The tooltip needs the mouse position, so it is set only on Repaint and only
                // outside pad mode.
                if (Event.current.type == EventType.Repaint && !_padMode && iconR.Contains(Event.current.mousePosition))
                    SetTip(iconR, who.ToUpperInvariant(), !voted ? "Hasn't voted yet." :
                        (opt >= 0 && opt < c.Opts.Count ? "Voted: " + c.Opts[opt].Name : "Has voted."), "");
                x += s + 2f;
                shown++;
            }
            if (oi >= 0)   // this option's voters only
            {
                for (int v = 0; v + 1 < c.By.Length; v += 2)
                    if (c.By[v + 1] == oi) Icon(c.By[v], true, oi);
            }
            else           // the whole card: voters, then those still waiting
            {
                // When public votes name options, each option already draws its own voters, so the
                // card strip shows only the players still waiting.
                bool perOpt = c.Public && OptsShowVoters(c);
                if (!perOpt)
                    for (int v = 0; v + 1 < c.By.Length; v += 2) Icon(c.By[v], true, c.By[v + 1]);
                // Players with no vote yet follow; when voters sit under the
                // options a "waiting:" caption heads them.
                bool wait = false;
                foreach (PlayerAvatar pa in Game.Players()) {
                    if (pa == null) continue;
                    int an = Game.ActorNumber(pa);
                    bool voted2 = false;
                    // A player counts as voted if their actor number appears at any even index of
                    // By.
                    for (int v = 0; v + 1 < c.By.Length; v += 2) if (c.By[v] == an) { voted2 = true; break; }
                    if (voted2) continue;
                    if (!wait && perOpt) {
                        // The caption is part of the row's budget: the icons
                        // after it must still fit on the card.
                        float lw = TextW("waiting:", _smallLine);
                        // If the caption plus one icon would overflow the rect, the waiting list
                        // is dropped entirely.
                        if (x + lw + s > r.xMax) break;
                        Label(new Rect(x, r.y + (s - LineH(_smallLine)) / 2f, lw + 2, LineH(_smallLine) + 2), "waiting:", _smallLine);
                        x += lw + 4f;
                        // max becomes the slots left after the caption plus the icons already
                        // counted, so the overflow test below still compares totals; e.g. shown 0
                        // and 60 pixels left with s=16 gives floor(62/18)=3.
                        max = Mathf.Max(0, Mathf.FloorToInt((r.xMax - x + 2f) / (s + 2f))) + shown;
                        wait = true;
                    }
                    Icon(an, false, -1);
                }
            }
            if (shown > max)
            {
                string of = string.Format("+{0}", shown - max);
                // The tail is pulled left when needed, so it never runs past the rect's right
                // edge.
                Label(new Rect(Mathf.Min(x, r.xMax - TextW(of, _smallLine)),
                    r.y + (s - LineH(_smallLine)) / 2f, TextW(of, _smallLine) + 2, LineH(_smallLine) + 2), of, _smallLine);
            }
        }

        /// <summary>Whether any vote names an option, so voters can sit
        /// under the options.</summary>
        static bool OptsShowVoters(VCard c)
        {
            // A pair whose option index is negative names no option and does not count.
            for (int v = 1; v < c.By.Length; v += 2)
                if (c.By[v] >= 0) return true;
            return false;
        }

        /// <summary>The recent results list: a caption plus one row per
        /// result, each with an icon and its text.</summary>
        void DrawVoteResults(Rect r, List<VResult> shown)
        {
            float h = LineH(_smallLine), mh = LineH(_metaB);
            ShadowLabel(new Rect(r.x, r.y, r.width, mh + 2), "RECENT RESULTS", _metaB, Accent);
            float y = r.y + mh + 4f, rowH = h + 8f;
            for (int ri = 0; ri < shown.Count; ri++)
            {
                var x = shown[ri];
                var row = new Rect(r.x, y, r.width, rowH);
                // The index in _voteResults, not in shown, is what VtFill reads, so the detail
                // still points at the right result if shown is a filtered subset.
                int ci = _voteResults.IndexOf(x);
                string id = "res:" + ci;
                bool hit, go;
                // The text's hash is the detail version, so a changed result text rebuilds the
                // pane.
                hit = VtItem(row, id, x.Text.GetHashCode(), 2, ci, -1, out go);
                Card(row, _vtPin == id, hit && _vtPin != id, false, StMax);
                float gl = Mathf.Round(h * 0.85f);
                StatusIcon(new Rect(row.x + 8, row.y + (rowH - gl) / 2f, gl, gl), UiStatus.Maxed, null);
                float x2 = row.x + 8 + gl + 8;
                Label(new Rect(x2, row.y + 4, row.xMax - 8 - x2, h + 2), Fit(x.Text, _smallLine, row.xMax - 8 - x2), _smallLine);
                y += rowH + 4f;
            }
        }

        /// <summary>
        /// The shared hover/pin/pad handling of a vote option (kind 1) or a
        /// result row (kind 2): it fills the detail pane on hover or pin.
        /// <paramref name="activated"/> is a pad A on this row.
        /// </summary>
        bool VtItem(Rect r, string id, int ver, int kind, int a, int b, out bool activated)
        {
            activated = false;
            bool hit = Hover(r);
            // An option also counts as pinned when its whole card is pinned, which stops hovering
            // that card's options from replacing the pane.
            bool pinned = _vtPin == id || (kind == 1 && _vtPin == "card:" + (a >= 0 && a < _vCards.Count ? _vCards[a].Id : ""));
            // Detail work runs once per frame on Repaint, and not while _probeOn is set.
            if (Event.current.type == EventType.Repaint && !_probeOn)
            {
                if (_vtPin == id) { _vtPinSeen = true;
                    // Re-selecting only when the pane holds another tab, id or version stops a
                    // pinned row from being rebuilt every frame.
                    if (_tabDetailTab != TabNames[_tab] || _tabDetailId != id || _tabDetailVer != ver) VtSelect(id, ver, kind, a, b); }
                else if (_vtPin != "" && pinned) _vtPinSeen = true;
                else if (_padMode || _vtPin == "") { if (DetailHit(r, id, ver)) VtFill(_tabDetail, kind, a, b); }
            }
            // Clicks on options are left to DrawVoteOption; only result rows toggle a pin here.
            if (kind == 1)                                      // vote option
            {
                if (_padMode && PadActivated(r)) activated = true;
                return hit;
            }
            if (Clicked(r))
            {
                if (_padMode) activated = true;
                else { _vtPin = (_vtPin == id ? "" : id);       // click toggles the pin
                    if (_vtPin == id) VtSelect(id, ver, kind, a, b); }
            }
            // A pinned result row keeps reporting hit, so its caller keeps drawing it as selected.
            return hit || _vtPin == id;
        }

        void VtSelect(string id, int ver, int kind, int a, int b)
        {
            // Stores the same tab, id and version triple that VtItem compares, and keys Begin with
            // all three joined by "|".
            _tabDetailTab = TabNames[_tab]; _tabDetailId = id;
            _tabDetailVer = ver;
            _tabDetail.Begin(_tabDetailTab + "|" + id + "|" + ver);
            VtFill(_tabDetail, kind, a, b);
        }

        void VtFill(DetailInfo d, int kind, int a, int b)
        {
            if (kind == 2)                                      // a score row
            {
                if (a < 0 || a >= _voteResults.Count) return;
                var rr = _voteResults[a];
                d.Type = "Decided";
                // The first colon splits the text; e.g. "Omen: Bloodmoon" gives the name
                // "Bloodmoon" and the chip "Omen". A colon at index 0 or no colon keeps the whole
                // text as the name.
                int ci = rr.Text.IndexOf(':');
                d.Name = ci > 0 ? rr.Text.Substring(ci + 1).Trim() : rr.Text;
                // The text before the colon becomes the status chip;
                // without one the chip reads "Result".
                d.Status.Add(new ValueTuple<UiStatus, string>(UiStatus.Maxed,
                    ci > 0 ? rr.Text.Substring(0, ci) : "Result"));
                d.NowHead = "WHAT IT DOES"; d.Now = rr.Detail;
                return;
            }
            if (a < 0 || a >= _vCards.Count) return;
            VCard c = _vCards[a];
            // A pane button casts on the card listed under its vote's id while its title and option name are the ones drawn, so nothing once that vote has closed.
            void CastListed(string cid, string ct, int oi, string on) { var cc = _vCards.Find(x => x.Id == cid); if (cc != null && cc.Title == ct && oi < cc.Opts.Count && cc.Opts[oi].Name == on) CastVote(cc, oi); }
            d.NameColor = c.Col;
            // Kind 1 with an out-of-range option index falls through to the whole-card view.
            if (kind == 1 && b >= 0 && b < c.Opts.Count)        // a vote option
            {
                VOpt o = c.Opts[b];
                d.Type = c.Kind + " · " + c.Title;
                d.Name = o.Name;
                if (o.Mine) d.Status.Add(new ValueTuple<UiStatus, string>(UiStatus.Selected, "Your vote"));
                else if (!o.Enabled && o.Why != "") d.Status.Add(new ValueTuple<UiStatus, string>(UiStatus.Locked, o.Why.TrimEnd('.')));
                d.NowHead = "WHAT IT DOES"; d.Now = o.Full;
                d.NextHead = "RULES";
                // Only the deadline value "countdown" gets a fixed sentence; any other value is
                // shown as its own sentence.
                d.NextNote = (c.Deadline == "countdown" ? "The vote closes when its timer runs out." : c.Deadline + ".")
                    + " " + c.Rules + (c.Personal ? "" : " You can change your vote until it closes.");
                if (!c.Personal) { d.NeedsHead = "WHO VOTED FOR IT"; d.Needs = WhoText(c, b); }
                // These per-call copies give the button's lambda its own option, card id, title and option name (the cards are pooled).
                int oi = b; string cid = c.Id, ct = c.Title, on = o.Name;
                // Personal polls say "Take it"; if another option is already ours the label offers
                // a change. The button is disabled when the option is disabled or already ours.
                d.Act(o.Mine ? "Your vote" : (c.Personal ? "Take it" : (c.Opts.Exists(x => x.Mine) ? "Change vote to this" : "Vote for this")),
                    BtnKind.Primary, o.Enabled && !o.Mine, () => CastListed(cid, ct, oi, on), o.Mine ? "You voted for this." : o.Why);
            }
            else                                                // the whole card
            {
                d.Type = c.Kind;
                d.Name = c.Title;
                // With c.Mine set, the card shows as waiting on us; otherwise it shows as voted or
                // chosen.
                d.Status.Add(c.Mine ? new ValueTuple<UiStatus, string>(UiStatus.Pending, c.Personal ? "Waiting for you" : "Waiting for your vote")
                    : new ValueTuple<UiStatus, string>(UiStatus.Selected, c.Personal ? "Chosen" : "You've voted"));
                if (!c.Personal) d.Status.Add(new ValueTuple<UiStatus, string>(UiStatus.Available, string.Format("{0}/{1} voted", c.Votes, c.Voters)));
                d.NowHead = "OPTIONS";
                var lines = new StringBuilder();
                foreach (VOpt o in c.Opts)
                    lines.Append(lines.Length > 0 ? "\n\n" : "").Append(o.Full).Append(o.Mine ? "  <color=#7fb8ff>(your vote)</color>" : "");
                d.Now = lines.ToString();
                d.NextHead = "RULES";
                d.NextNote = (c.Deadline == "countdown" ? "The vote closes when its timer runs out." : c.Deadline + ".")
                    + " " + c.Rules + (c.Personal ? "" : " You can change your vote until it closes.");
                if (!c.Personal) { d.NeedsHead = "WHO VOTED"; d.Needs = WhoText(c, -1); }
                // One button per option; ours is drawn as Primary and disabled.
                for (int oL = 0; oL < c.Opts.Count; oL++)
                {
                    VOpt o = c.Opts[oL];
                    int oi = oL; string cid = c.Id, ct = c.Title, on = o.Name;
                    d.Act(o.Mine ? o.Name + " (your vote)" : o.Name, o.Mine ? BtnKind.Primary : BtnKind.Default,
                        o.Enabled && !o.Mine, () => CastListed(cid, ct, oi, on), o.Mine ? "Your vote." : o.Why);
                }
            }
        }

        /// <summary>Who voted: per option when votes are public and name an
        /// option, otherwise just the list of voters; then the players still
        /// waiting.</summary>
        string WhoText(VCard c, int oi)
        {
            var sb = new StringBuilder();
            if (c.Public && OptsShowVoters(c))
            {
                for (int v = 0; v < c.Opts.Count; v++)
                {
                    // With oi set, only that option is listed, and its bold heading is left out.
                    if (oi >= 0 && v != oi) continue;
                    var names = new List<string>();
                    for (int m = 0; m + 1 < c.By.Length; m += 2)
                        if (c.By[m + 1] == v) names.Add(ClassClaims.NameOf(c.By[m]));
                    if (oi < 0) sb.Append("<b>" + c.Opts[v].Name + "</b>: ");
                    // Each option line reads as a count, a dash and the comma-joined names, or
                    // "nobody yet".
                    sb.Append(names.Count > 0 ? string.Format("{0} - {1}", names.Count, string.Join(", ", names.ToArray())) : "nobody yet").Append('\n');
                }
            }
            else
            {
                var names = new List<string>();
                for (int m = 0; m + 1 < c.By.Length; m += 2) names.Add(ClassClaims.NameOf(c.By[m]));
                sb.Append(names.Count > 0 ? "Voted: " + string.Join(", ", names.ToArray()) + "\n" : "Nobody has voted yet.\n");
                // The private-votes note appears only once someone has voted.
                if (c.By.Length != 0 && !c.Public) sb.Append("<color=#9a9ca0>The host keeps votes private (Team/VotesShowWho): who voted, not for what.</color>\n");
            }
            var wait = new List<string>();
            // Waiting players are those whose actor number appears in no pair of By.
            foreach (PlayerAvatar pa in Game.Players())
            {
                if (pa == null) continue;
                int a = Game.ActorNumber(pa);
                bool voted = false;
                for (int m = 0; m + 1 < c.By.Length; m += 2)
                    if (c.By[m] == a) { voted = true; break; }
                if (!voted) wait.Add(ClassClaims.NameOf(a));
            }
            if (wait.Count > 0) sb.Append("<color=#ffd75a>Waiting for:</color> " + string.Join(", ", wait.ToArray()));
            else if (c.Votes > 0 && c.By.Length == 0) sb.Append(string.Format("{0} vote(s) cast.", c.Votes));
            // Trailing newlines are trimmed so the pane's text doesn't end on a blank line.
            return sb.ToString().TrimEnd('\n');
        }
        #endregion
    }
}
