/*
 * Draws the contract tab of an in-game overlay and logs, for diagnosis, any other on-screen text
 * that overlaps the panel. DrawContractsTab lays out a crew card, a status note with a reroll
 * button and a row of section tabs. It then shows the head of any pending reward queue and hands
 * the remaining area to one of five section drawers. The card helpers CardBody, CardH and DrawCard
 * serve both the measuring pass and the drawing pass, so the scroll heights computed before
 * BeginScroll match what is drawn. A click inside a scroll region is only recorded; its
 * confirmation dialog opens after EndScroll, and the dialog's callback does the actual change. Tab
 * state such as _ctSection, _ctScroll and _ctModulePick persists across frames.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---------- contract board tab: Board / Active / Chains / History / Givers ----------

        #region setup
        private void ScanOverlaps(int frame)
        {
            // The list is rebuilt from scratch on every scan.
            _overlapParts.Clear();
            Canvas[] canvases;
            // If the search throws, the scan stops here and nothing is logged, leaving
            // _overlapLast unchanged.
            try { canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None); } catch { return; }

            foreach (Canvas c in canvases)
            {
                // Only active root canvases rendered as screen-space overlay are examined;
                // elements under them are reached through GetComponentsInChildren.
                if (c == null || !c.isActiveAndEnabled || !c.isRootCanvas || c.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                // Passing false skips inactive children.
                foreach (RectTransform rt in c.GetComponentsInChildren<RectTransform>(false))
                {
                    // Once 12 entries are collected, the rest are skipped, though the loops keep
                    // iterating to the end.
                    if (rt == null || rt == c.transform || _overlapParts.Count >= 12) continue;
                    string txt = TextOf(rt);
                    // Elements that carry no visible text are not reported.
                    if (txt == "") continue;
                    rt.GetWorldCorners(_hudCorners);
                    // Corner 0 is bottom-left and corner 2 is top-right, so this rectangle is the
                    // element's on-screen bounds, compared in the same space as _cDiagPanelScreen.
                    Rect screen = Rect.MinMaxRect(_hudCorners[0].x, _hudCorners[0].y, _hudCorners[2].x, _hudCorners[2].y);
                    if (!screen.Overlaps(_cDiagPanelScreen)) continue;
                    // Text is cut to 40 characters, so a 55-character label shows only its first
                    // 40.
                    _overlapParts.Add($"{c.name} (order {c.sortingOrder}) / {rt.name}: \"{(txt.Length > 40 ? txt.Substring(0, 40) : txt)}\" at {screen.x:0},{screen.y:0} {screen.width:0}x{screen.height:0}");
                }
            }
            string report = string.Join("\n    ", _overlapParts);
            // A report identical to the last one logs nothing, so an unchanging layout is logged
            // once rather than on every scan.
            if (report == _overlapLast) return;
            _overlapLast = report;
            // An empty report, meaning nothing overlaps, is also logged only when it differs from
            // the previous one.
            Plugin.Log.LogInfo(report == ""
                ? $"[hud contracts] frame {frame}: no other UI text overlaps the panel"
                : $"[hud contracts] frame {frame}: other UI text overlapping the panel:\n    {report}");
        }
        #endregion
        /// <summary>The visible text of a UI element: TMP's .text or a legacy Text — whichever component it carries.</summary>
        private static string TextOf(RectTransform rt)
        {
            // Components are matched by reflection: any type whose name contains "Text" and that
            // has a string "text" property qualifies, which covers both TMP and legacy UI Text.
            foreach (Component comp in rt.GetComponents<Component>())
            {
                // A component slot can come back null, for example when a script is missing, so it
                // is skipped.
                if (comp == null) continue;
                // Disabled or inactive behaviours are skipped, so hidden text does not count as
                // overlapping.
                if (comp is Behaviour b && !b.isActiveAndEnabled) continue;
                Type t = comp.GetType();
                if (!t.Name.Contains("Text")) continue;
                PropertyInfo p = t.GetProperty("text");
                if (p == null || p.PropertyType != typeof(string)) continue;
                // An exception from the getter is swallowed, and the loop moves on to the next
                // component.
                try
                {
                    string s = p.GetValue(comp) as string;
                    // The first non-empty text wins, and newlines are flattened so each log entry
                    // stays on one line.
                    if (!string.IsNullOrEmpty(s)) return s.Replace('\n', ' ');
                }
                catch { }
            }
            // The empty string is the "no text" result that ScanOverlaps filters on.
            return "";
        }
        private void DrawContractsTab(Rect area)
        {
            RunSave rs = _store.Data;
            // Unless _probeOn is set, each draw records the current contract and board levels as
            // seen.
            if (!_probeOn)
            {
                _seenContractLevel = rs.contractLevel;
                _seenBoardLevel = rs.boardLevel;
            }
            bool open = ContractBoardOpen;

            // The crew card draws first, and the rest of the tab starts under it; the height is
            // clamped at zero so a tall card cannot produce a negative rectangle.
            float crewBottom = DrawCrewCard(area, area.y);
            area = new Rect(area.x, crewBottom, area.width, Mathf.Max(0, area.yMax - crewBottom));

            string note = open
                ? $"<color=#73ff66>BOARD OPEN</color>  ·  Slots {CtUsedSlots}/{ContractBoard.Slots}"
                : "<color=#9a9ca0>BOARD CLOSED</color> - it opens in the lobby and the shop between levels";
            // Elapsed level time is shown as minutes:seconds; for example, 125.7 seconds gives
            // 2:05.
            if (Game.InLevel()) note += $"  ·  Level time {Mathf.FloorToInt(LevelElapsed / 60f)}:{Mathf.FloorToInt(LevelElapsed % 60f):00}";
            int price = RerollPrice;
            string rerollLabel = price > 0 ? "Reroll board  " + Scrap.Price(price) : "Reroll board (free)";
            // The reroll button is as wide as its uppercased label with the "> " prefix plus S4
            // padding, capped at 40% of the width; the note gets the rest, less an 8 px gap.
            float rerollW = Mathf.Min(area.width * 0.4f, TextW("> " + rerollLabel.ToUpperInvariant(), _btn) + S4);
            float noteW = area.width - rerollW - 8f;
            // The note row is at least one button tall so the note and the button line up.
            float noteH = Mathf.Max(BtnH, TextH(note, _small, noteW));

            // Centres the note vertically within the row height.
            Label(new Rect(area.x, area.y + (noteH - TextH(note, _small, noteW)) / 2f, noteW, TextH(note, _small, noteW) + 1), note, _small);
            // The button is active only while the board is open and the reroll is either free or
            // affordable; the tiny epsilon accepts a balance that equals the price despite
            // rounding. The dialog also quotes the following reroll's price, using boardRerolls +
            // 1.
            if (Btn(new Rect(area.xMax - rerollW, area.y, rerollW, BtnH), rerollLabel, open && (price <= 0 || Scrap.Mine + 0.000001 >= price)))
                AskPurchase("REROLL THE BOARD?",
                    "New offers for " + Scrap.Price(price) + ". Contracts you already took stay.\nThe next reroll this visit costs " + Scrap.Price(ContractBoard.RerollPrice(rs.boardRerolls + 1)) + ".",
                    RerollBoard);

            float y = area.y + noteH + 4;
            int n = CtSections.Length;
            // The tabs split the width equally with 4 px gaps; for example, five tabs across 520
            // px are (520 - 16) / 5 = 100.8 px each.
            float tw = (area.width - (n - 1) * 4) / n;
            for (int i = 0; i < n; i++)
            {
                Rect tr = new Rect(area.x + i * (tw + 4), y, tw, BtnH);
                string tl = CtSections[i];
                // The Board tab shows its offer count only while the board is open.
                if (i == 0 && open && rs.board.Count > 0) tl += $" ({rs.board.Count})";
                if (i == 1)
                {
                    // The Active count adds this level's contracts only while in a level whose
                    // index matches the saved contractLevel, the same test DrawActiveSection
                    // applies.
                    int n2 = rs.accepted.Count + (rs.contractLevel == RunInfo.LevelIndex && Game.InLevel() ? rs.contracts.Count : 0);
                    if (n2 > 0) tl += $" ({n2})";
                }
                // A dot marks the Chains tab whenever a chain id is set.
                if (i == 2 && rs.chain != "") tl += " •";
                // Switching tabs resets the scroll position and any open module pick; clicking the
                // current tab changes nothing.
                if (Btn(tr, tl, true) && _ctSection != i) { _ctSection = i; _ctScroll = Vector2.zero; _ctModulePick = ""; }
                // A 3 px accent underline marks the selected tab.
                if (_ctSection == i) Fill(new Rect(tr.x, tr.yMax - 3, tr.width, 3), Accent);
            }
            y += BtnH + 8;

            // Only the first queued reward is offered at a time; the title notes how many more are
            // waiting.
            if (rs.rewardQueue.Count > 0)
            {
                ContractState head = rs.rewardQueue[0];
                // While the module picker is open for the head reward, it fills the whole area and
                // no section body is drawn this frame.
                if (_ctModulePick == head.uid) { DrawModulePick(new Rect(area.x, y, area.width, area.yMax - y), head); return; }
                y = DrawRewardChoice(new Rect(area.x, y, area.width, area.yMax - y), head, rs.rewardQueue.Count);
            }

            Rect body = new Rect(area.x, y, area.width, area.yMax - y);
            // The hint is set before the sections draw; a card under the pointer then fills the
            // detail with its own contract through FillContractDetail.
            ShowDetail(TabDetail("Point at a contract", "What it asks, its bonus and its reward show here."));
            // Below 40 px of height, no section is drawn.
            if (body.height < 40) return;
            // Any index past 3 falls through to the Givers section.
            switch (_ctSection)
            {
                case 0: DrawBoardSection(body, rs, open); break;
                case 1: DrawActiveSection(body, rs, open); break;
                case 2: DrawChainsSection(body, rs); break;
                case 3: DrawHistorySection(body, rs); break;
                default: DrawGiversSection(body, rs); break;
            }
        }

        // ---------- one contract, as a card ----------

        private void FillContractDetail(DetailInfo d, ContractState c)
        {
            // The giver can be null, in which case the type line carries no giver name.
            ContractGiverDef g = ContractBoard.Giver(c.giver);
            d.Type = StripRich(TierTag(c)) + (g != null ? " · " + g.name : "");
            d.Name = ContractBoard.Name(c);
            d.NameColor = ContractBoard.GiverColor(c.giver);
            // A Done or Failed status takes precedence; otherwise progress appears only once it is
            // above zero, for example "3/5".
            if (c.status == Contracts.Done) d.Status.Add((UiStatus.Maxed, "Done"));
            else if (c.status == Contracts.Failed) d.Status.Add((UiStatus.Locked, "Failed"));
            else if (c.progress > 0) d.Status.Add((UiStatus.Pending, c.progress + "/" + c.target));
            // A bonusState of 1 means the bonus was met and 2 means it was missed; any other value
            // adds no status.
            if (c.bonusState == 1) d.Status.Add((UiStatus.Available, "Bonus met"));
            else if (c.bonusState == 2) d.Status.Add((UiStatus.Locked, "Bonus missed"));
            // full is true here, so the story line of a Run and the rules of an Extract are
            // included.
            d.Now = CardBody(c, false, true);
            d.Needs = "Reward: " + ContractBoard.RewardText(c);
        }

        private void GiverBadge(Rect r, string giverId)
        {
            ContractGiverDef g = ContractBoard.Giver(giverId);
            Color col = ContractBoard.GiverColor(giverId);
            // The background is a near-black blended 35% toward the giver's colour.
            Fill(r, Color.Lerp(new Color(0.05f, 0.05f, 0.06f, 0.95f), col, 0.35f));
            Border(r, col, 2);
            // An unknown giver shows "?" as its badge letter.
            ShadowLabel(new Rect(r.x, r.y + (r.height - LineH(_bodyB)) / 2, r.width, LineH(_bodyB)), g?.mono ?? "?", _bodyCenterB, Color.white, 1);
        }
        #region card body
        private static string TierTag(ContractState c)
        {
            string kind = ContractKind.Name(c.kind).ToUpperInvariant();
            // Extract and Run contracts carry no tier label.
            if (c.kind == ContractKind.Extract || c.kind == ContractKind.Run) return kind;
            // The tier is clamped to the three table entries, so a tier of 5 uses index 2 and a
            // negative tier uses index 0.
            Color col = ContractBoard.TierColors[Mathf.Clamp(c.tier, 0, 2)];
            return kind + "  ·  <color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + ContractBoard.TierNames[Mathf.Clamp(c.tier, 0, 2)].ToUpperInvariant() + "</color>";
        }

        /// <summary>The objective line and its optional bonus line, as one little block of text.</summary>
        private string CardBody(ContractState c, bool withReward, bool full = false)
        {
            string t = ContractBoard.Objective(c);
            string bonus = ContractBoard.BonusText(c);
            if (bonus != "")
            {
                // A bonus that was met gets a tick and one that was missed gets a cross; a pending
                // bonus gets no mark.
                string mark = c.bonusState == 1 ? " <color=#73ff66>✔</color>" : c.bonusState == 2 ? " <color=#ff7a6b>✖</color>" : "";
                t += "\n<color=#ffd75a>BONUS</color> " + bonus + " (+50% " + Scrap.Short + ")" + mark;
            }
            // The story line only needs room when the card is open on its own tab.
            if (full && c.kind == ContractKind.Run)
            {
                string story = ContractBoard.ChainLine(c);
                if (story != "") t += "\n<i><color=#c8c8c8>\"" + story + "\"</color></i>";
            }
            // The competition rules for Extract contracts appear only in the full view.
            if (full && c.kind == ContractKind.Extract) t += "\n<color=#9a9ca0>Everyone who takes it competes; best score wins (ties split, top 2 paid with 5+). Needs 2 entrants.</color>";
            // CardH passes the same withReward flag, so the measured height includes the reward
            // line exactly when the drawn card does.
            if (withReward) t += "\n<color=#ffb21e>REWARD</color> " + ContractBoard.RewardText(c);
            return t;
        }
        #endregion
        private bool CtFlashing(string uid, out float k)
        {
            k = 0;
            // A uid with no recorded flash time is not flashing.
            if (!_ctFlash.TryGetValue(uid, out float t)) return false;
            float age = Time.unscaledTime - t;
            if (age > 1.5f) return false;
            // k fades linearly from 1 to 0 over 1.5 seconds; a flash 0.6 seconds old gives k = 1 -
            // 0.4 = 0.6.
            k = 1 - age / 1.5f;
            return true;
        }

        /// <summary>Height of one card (margins + name + tags + body + one button row).</summary>
        private float CardH(ContractState c, float w, bool withReward, bool withBtn)
        {
            // The wrap width is the same r.width - S4 - 6 that DrawCard uses, so the text wraps
            // identically; any change to DrawCard's layout must be mirrored here.
            float wd = w - S4 - 6;
            // The sum is padding, the name line, the tag line, the wrapped body, and, when a
            // button is shown, a gap plus one button height.
            return S4 + LineH(_bodyB) + 4 + LineH(_smallLine) + 4 + TextH(CardBody(c, withReward), _small, wd) + (withBtn ? 4 + BtnH : 0);
        }

        /// <summary>One card. Returns true when its button is clicked; <paramref name="btn"/> empty shows no button.</summary>
        private bool DrawCard(Rect r, ContractState c, bool withReward, string btn, bool btnOn, bool dim)
        {
            Color col = ContractBoard.GiverColor(c.giver);
            Box(r, false, false, dim);
            // A 5 px stripe in the giver's colour runs down the left edge; the text starts past it
            // at 6 + PadIn.
            Fill(new Rect(r.x, r.y, 5, r.height), col);
            // The flash border's alpha is k, so it fades out as the flash ages.
            if (CtFlashing(c.uid, out float k)) Border(r, new Color(1, 0.85f, 0.35f, k), 4);
            float x = r.x + 6 + PadIn;
            float cw = r.width - S4 - 6;
            float y = r.y + PadIn;
            // The name is the one line in the card nobody should have to look twice at to read.
            string nm = ContractBoard.Name(c).ToUpperInvariant();
            ShadowLabel(new Rect(x, y, cw, LineH(_bodyB)), nm, _bodyB, dim ? TextMuted : TextMain, 1);
            y += LineH(_bodyB) + 4;
            Label(new Rect(x, y, cw, LineH(_smallLine) + 1), TierTag(c), _smallLine);
            y += LineH(_smallLine) + 4;
            string body = CardBody(c, withReward);
            float bh = TextH(body, _small, cw);
            Label(new Rect(x, y, cw, bh + 1), body, _small);
            // Progress, status and bonus state are folded into one number passed with the uid to
            // DetailHit; for example, progress 3, status 1 and bonus 1 give 24 + 2 + 64 = 90.
            int det = c.progress * 8 + c.status * 2 + c.bonusState * 64;
            if (DetailHit(r, c.uid, det)) FillContractDetail(_tabDetail, c);
            // With no button label, the card can never report a click.
            if (btn == "") return false;
            // The button is pinned to the card's bottom edge, so cards stretched to a shared row
            // height keep their buttons aligned.
            Rect b = new Rect(x, r.yMax - PadIn - BtnH, cw, BtnH);
            // Pointing at the button fills the detail as well.
            if (DetailHit(b, c.uid, det)) FillContractDetail(_tabDetail, c);
            return Btn(b, btn, btnOn);
        }
        #region offers
        private void DrawBoardSection(Rect r, RunSave run, bool open)
        {
            if (!open)
            {
                EmptyState(r, "list", "The board is closed", $"It opens in the lobby and in the shop between levels. Take up to {ContractBoard.Slots} contracts into the next level.", "");
                return;
            }
            float w = ScrollW(r);
            // Three columns from 900 px, two from 560 px, otherwise one; for example, 700 px gives
            // two cards of (700 - 8) / 2 = 346 px.
            int cols = w >= 900f ? 3 : (w >= 560 ? 2 : 1);
            float cardW = (w - (cols - 1) * 8f) / cols;
            var groups = new List<(string, List<ContractState>)>();
            // Groups follow the order of the giver definitions, and empty groups are left out.
            foreach (ContractGiverDef g in ContractBoard.Data.givers)
            {
                List<ContractState> list = run.board.FindAll(b => b.giver == g.id);
                if (list.Count > 0) groups.Add((g.id, list));
            }
            // Offers whose giver is not in the definitions collect into a single group with an
            // empty id, drawn last under "OTHER".
            List<ContractState> own = run.board.FindAll(b => ContractBoard.GiverIndex(b.giver) < 0);
            if (own.Count > 0) groups.Add(("", own));

            bool showTeamCard = TeamBoxH(w) > 0;
            // The header is at least 40 px tall so the 40 px badge fits.
            float headH = Mathf.Max(LineH(_bodyB) + 4 + LineH(_smallLine), 40);
            // This first pass measures the content height with the same row logic as the drawing
            // loop below; the two must agree or the scroll range will be wrong.
            float viewH = showTeamCard ? TeamBoxH(w) + 16 : 0;
            foreach (var (gid, list) in groups)
            {
                viewH += headH + 4;
                int si = 0;
                while (si < list.Count)
                {
                    float rowH = 0;
                    // Each row is as tall as its tallest card, so the cards in a row line up.
                    for (int j = si; j < si + cols && j < list.Count; j++) rowH = Mathf.Max(rowH, CardH(list[j], cardW, true, true));
                    viewH += rowH + 8;
                    si += cols;
                }
                viewH += 4;
            }
            // With no offers left, room is reserved for the placeholder box instead.
            if (groups.Count == 0) viewH += PlaceholderH(false) + S4;

            _ctScroll = BeginScroll(ScrollCtBoard, r, _ctScroll, new Rect(0, 0, w, viewH));
            float yy = 0;
            // DrawTeamContractBox returns the y position below the box, where drawing continues.
            if (showTeamCard) yy = DrawTeamContractBox(new Rect(0, 0, w, 0), yy);
            if (groups.Count == 0)
            {
                Rect box = new Rect(0, yy, w, PlaceholderH(false) + S4);
                Box(box, false, false, true);
                Placeholder(Inset(box, PadIn), "list", "NO OFFERS LEFT", "Reroll the board for new ones.", null, null, true);
            }
            // The accepted offer is only remembered here; its confirmation opens after the scroll
            // region ends.
            ContractState taking = null;
            foreach (var (gid, list) in groups)
            {
                ContractGiverDef g = ContractBoard.Giver(gid);
                Rect head = new Rect(0, yy, w, headH);
                GiverBadge(new Rect(0, yy + (headH - 40) / 2, 40, 40), gid);
                float tx = 40 + 8, tw = w - tx;
                int rep = ContractBoard.Rep(run, gid);
                string title = g != null ? g.name.ToUpperInvariant() + "  <color=#9a9ca0>" + g.title + "</color>" : "OTHER";
                Label(new Rect(tx, head.y, tw, LineH(_bodyB) + 1), title, _bodyB);
                // The value passed to Line changes with each level and each reroll; for example,
                // board level 2 after one reroll gives 15.
                string line = g != null ? $"Reputation {rep}  ·  <i>\"{ContractBoard.Line(g.offer, run.boardLevel * 7 + run.boardRerolls)}\"</i>" : "";
                Label(new Rect(tx, head.y + LineH(_bodyB) + 4, tw, LineH(_smallLine) + 1), line, _smallLine);
                yy += headH + 4;
                int si = 0;
                while (si < list.Count)
                {
                    float rowH = 0;
                    for (int j = si; j < si + cols && j < list.Count; j++) rowH = Mathf.Max(rowH, CardH(list[j], cardW, true, true));
                    for (int j = si; j < si + cols && j < list.Count; j++)
                    {
                        ContractState c = list[j];
                        // When the offer cannot be accepted, the reason becomes the button's
                        // label.
                        bool can = CanAccept(c, out string why);
                        Rect cr = new Rect((j - si) * (cardW + 8), yy, cardW, rowH);
                        // Unavailable cards are dimmed, except when the reason is "Waiting for the
                        // host".
                        if (DrawCard(cr, c, true, can ? "Accept" : why, can, !can && why != "Waiting for the host")) taking = c;
                    }
                    yy += rowH + 8;
                    si += cols;
                }
                yy += 4;
            }
            EndScroll();
            // Taking a contract costs a slot for the next level, so it asks first.
            if (taking != null)
            {
                ContractState c = taking;
                // The dialog shows the slot count as it will be after accepting, hence the + 1.
                AskPurchase("ACCEPT THIS CONTRACT?", $"{ContractBoard.Name(c)} ({TierTag(c)})\n{ContractBoard.Objective(c)}\n\nIt is for the next level. Slots used: {CtUsedSlots + 1}/{ContractBoard.Slots}. Failing costs only reputation with the giver.", () => AcceptOffer(c));
            }
        }
        #endregion
        #region active
        private void DrawActiveSection(Rect r, RunSave run, bool open)
        {
            float w = ScrollW(r);
            // This level's contracts count only while in a level whose index matches the saved
            // contractLevel; otherwise an empty list stands in and only the kept contracts show.
            List<ContractState> level = Game.InLevel() && run.contractLevel == RunInfo.LevelIndex ? run.contracts : new List<ContractState>();
            List<ContractState> kept = run.accepted;
            // The team box appears here only during a level.
            bool team = Game.InLevel() && TeamBoxH(w) > 0;
            float viewH = 0, headH = LineH(_bodyB) + 4;
            if (team) viewH += TeamBoxH(w) + 16;
            if (level.Count > 0)
            {
                viewH += headH;
                foreach (ContractState c in level) viewH += ActiveRowH(c, w) + 8;
                viewH += 16;
            }
            if (kept.Count > 0)
            {
                viewH += headH;
                // Kept cards have a button only while the board is open, so open is passed as
                // withBtn for both measuring and drawing.
                foreach (ContractState c in kept) viewH += CardH(c, w, true, open) + 8;
            }
            // The empty state shows only when there is nothing to list and no team box; its
            // action, offered only while the board is open, returns to the Board tab and resets
            // the scroll.
            if (level.Count == 0 && kept.Count == 0 && !team)
            {
                EmptyState(r, "list", "No active contracts", open ? "Take contracts from the board for the next level." : "The board opens in the lobby and in the shop between levels.",
                    open ? "Go to the board" : "", open ? () => { _ctSection = 0; _ctScroll = Vector2.zero; } : (Action)null);
                return;
            }
            _ctScroll = BeginScroll(ScrollCtActive, r, _ctScroll, new Rect(0, 0, w, viewH));
            float yy = 0;
            if (team) yy = DrawTeamContractBox(new Rect(0, 0, w, 0), yy);
            if (level.Count > 0)
            {
                ShadowLabel(new Rect(0, yy, w, LineH(_bodyB)), "THIS LEVEL", _bodyB, Accent, 1);
                yy += headH;
                foreach (ContractState c in level)
                {
                    float ch = ActiveRowH(c, w);
                    DrawActiveRow(new Rect(0, yy, w, ch), c);
                    yy += ch + 8;
                }
                yy += 16;
            }
            ContractState drop = null;
            if (kept.Count > 0)
            {
                ShadowLabel(new Rect(0, yy, w, LineH(_bodyB)), "TAKEN INTO THE NEXT LEVEL  (" + kept.Count + "/" + ContractBoard.Slots + ")", _bodyB, Accent, 1);
                yy += headH;
                foreach (ContractState c in kept)
                {
                    float ch = CardH(c, w, true, open);
                    // As on the board, the click is recorded and confirmed after EndScroll.
                    if (DrawCard(new Rect(0, yy, w, ch), c, true, open ? "Drop (back to the board)" : "", open, false)) drop = c;
                    yy += ch + 8;
                }
            }
            EndScroll();
            // The dialog states the drop has no cost; DropAccepted runs only if the player
            // confirms.
            if (drop != null) { ContractState c = drop; AskPurchase("DROP THIS CONTRACT?", ContractBoard.Name(c) + " goes back on the board. No cost.", () => DropAccepted(c)); }
        }

        /// <summary>Progress as a count most of the time, and as what is actually left for the board contracts.</summary>
        private string ProgressText(ContractState c)
        {
            // Contracts that are not board contracts always show a plain count.
            if (c.type != "Board") return c.progress + "/" + c.target;
            float left = LevelElapsed;
            switch (c.obj)
            {
                case "speed":
                case "speedall":
                    // target is in minutes; for example, a 5-minute target with 190 seconds
                    // elapsed leaves 110 seconds, shown as "1:50 left", and the time left never
                    // drops below zero.
                    float s = Mathf.Max(0, c.target * 60f - left);
                    return Mathf.FloorToInt(s / 60f) + ":" + Mathf.FloorToInt(s % 60f).ToString("00") + " left";
                case "unscathed":
                    // For unscathed contracts, progress is the damage taken so far.
                    return c.progress + "/" + c.target + " damage taken";
                case "nodeath":
                    return "nobody has died";
                case "value":
                case "strictvalue":
                case "cls.appraiser":
                case "cls.restorer":
                    // Money targets use N0 formatting, which adds thousands separators.
                    return "$" + c.progress.ToString("N0") + " / $" + c.target.ToString("N0");
                default:
                    // Extract contracts have no running count; they are settled at the end.
                    if (c.kind == ContractKind.Extract) return "judged when every extraction is done";
                    // The double bonus shows its threshold at twice the target, for example "4/10
                    // (bonus at 20)".
                    return c.bonus == "double" ? c.progress + "/" + c.target + "  (bonus at " + c.target * 2 + ")" : c.progress + "/" + c.target;
            }
        }
        #endregion
        /// <summary>
        /// This sums the same pieces DrawActiveRow stacks (padding, name line, body, gaps, the bar
        /// area and the giver line); any change to that layout must be mirrored here or rows will
        /// overlap.
        /// </summary>
        private float ActiveRowH(ContractState c, float w) => S4 + LineH(_bodyB) + 4 + TextH(CardBody(c, true), _small, w - S4 - 6) + 4 + PromptGapTight + 4 + LineH(_smallLine);

        private void DrawActiveRow(Rect r, ContractState c)
        {
            // Board contracts use their giver's colour; all others use the accent colour.
            Color col = c.type == "Board" ? ContractBoard.GiverColor(c.giver) : Accent;
            bool done = c.status == Contracts.Done, failed = c.status == Contracts.Failed;
            // A done row draws highlighted and a failed row draws dimmed.
            Box(r, done, false, failed);
            Fill(new Rect(r.x, r.y, 5, r.height), col);
            // The flash border is green for a completed contract and red otherwise.
            if (CtFlashing(c.uid, out float k)) Border(r, done ? new Color(0.55f, 1, 0.55f, k) : new Color(1, 0.45f, 0.4f, k), 4);
            float x = r.x + 6 + PadIn, cw = r.width - S4 - 6;
            float y = r.y + PadIn;
            string head = done ? "<color=#73ff66>COMPLETE</color>" : failed ? "<color=#ff6152>FAILED</color>" : ProgressText(c);
            // The status label takes its text width plus 8 px, capped at 45% of the row; the name
            // gets the remaining width less an 8 px gap.
            float hw = Mathf.Min(cw * 0.45f, TextW(head, _smallLine) + 8);
            // Two short labels on one line each, name on the left, progress on the right.
            string nm = c.type == "Board" ? ContractBoard.Name(c).ToUpperInvariant() + "  <color=#9a9ca0>" + TierTag(c) + "</color>" : ContractBoard.Name(c).ToUpperInvariant();
            Label(new Rect(x, y, cw - hw - 8, LineH(_bodyB) + 1), nm, _bodyB);
            Label(new Rect(x + cw - hw, y, hw, LineH(_smallLine) + 1), head, _smallLine);
            y += LineH(_bodyB) + 4;
            string body = CardBody(c, true);
            float bh = TextH(body, _small, cw);
            Label(new Rect(x, y, cw, bh + 1), body, _small);
            y += bh + 4;
            // Timed objectives fill as time runs out, so the bar shows the time left rather than looking empty.
            float frac = c.obj == "speed" || c.obj == "speedall" ? 1 - Mathf.Clamp01(LevelElapsed / Mathf.Max(1, c.target * 60f)) :
                         c.obj == "unscathed" ? 1 - Mathf.Clamp01((float)c.progress / Mathf.Max(1, c.target)) :
                         (done ? 1 : (float)c.progress / Mathf.Max(1, c.target));
            // Worked examples: a speed contract with a 4-minute target after 60 seconds fills 1 -
            // 60/240 = 0.75; an unscathed contract with target 100 and 30 damage fills 0.7. The
            // Max(1, …) guards keep a zero target from dividing by zero.
            Bar(new Rect(x, y, cw, 10), frac, failed ? new Color(0.5f, 0.5f, 0.5f) : done ? new Color(0.45f, 0.95f, 0.45f) : col);
            y += 14f;
            ContractGiverDef g = ContractBoard.Giver(c.giver);
            // The giver's name line is drawn only when the giver is known.
            if (g != null) Label(new Rect(x, y, cw, LineH(_smallLine) + 1), "<color=#9a9ca0>" + g.name + "</color>", _smallLine);
        }
        #region reward choice
        private float DrawRewardChoice(Rect area, ContractState c, int waiting)
        {
            // Each reward option gets one button; cols is at least 1, so the width formula still
            // works when there are no options.
            List<string> opts = RewardChoices(c);
            int tier = RewardTier(c);
            string title = "REWARD WAITING: " + ContractBoard.Name(c).ToUpperInvariant() + (waiting > 1 ? "  (+" + (waiting - 1) + " more)" : "");
            float cols = Mathf.Max(1, opts.Count);
            // The options share the panel's inner width with 4 px gaps; three options get (width -
            // S4 - 8) / 3 each.
            float bw = (area.width - S4 - (cols - 1) * 4f) / cols;
            float bodyH = S4 + LineH(_h2) + 4 + LineH(_smallLine) + 4 + BtnH;
            Rect panel = new Rect(area.x, area.y, area.width, bodyH);
            Color gold = new Color(1f, 0.8f, 0.3f);
            Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.45f, 0.35f, 0.05f), 0.25f));
            // Unless motion is reduced, the border's alpha pulses between 0.3 and 1.0 (0.65 ±
            // 0.35) with a sine of time.
            Border(panel, Reduced ? gold : new Color(1f, 0.8f, 0.3f, 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 3)), 2);
            ShadowLabel(new Rect(panel.x + PadIn, panel.y + PadIn, panel.width - S4, LineH(_h2)), title, _h2, gold, 2);
            Label(new Rect(panel.x + PadIn, panel.y + PadIn + LineH(_h2) + 4, panel.width - S4, LineH(_smallLine) + 1), "Choose one - the others are gone once you pick.", _smallLine);
            float by = panel.yMax - PadIn - BtnH;
            // The first option's button is highlighted; with no options, no button rectangle is
            // given.
            NoticeHighlight("reward", panel, opts.Count > 0 ? new Rect(panel.x + PadIn, by, bw, BtnH) : Rect.zero);
            for (int i = 0; i < opts.Count; i++)
            {
                string opt = opts[i];
                string t = ContractBoard.OptionText(opt, tier);
                // The loop copies the contract into a local, and the confirmation callback
                // captures that copy.
                ContractState cc = c;
                if (Btn(new Rect(panel.x + PadIn + i * (bw + 4), by, bw, BtnH), t, true))
                {
                    // A module reward at tier 2 or above opens the module picker, which replaces
                    // the tab on the next frame, instead of asking for confirmation.
                    if (opt == "module" && tier >= 2)
                    {
                        _ctModulePick = c.uid;
                        _ctScroll = Vector2.zero;
                    }
                    else AskPurchase("TAKE THIS REWARD?", t + "\n\nThe other option" + (opts.Count > 2 ? "s are" : " is") + " gone once you take it.", () => TakeReward(cc, opt, ""));
                }
            }
            // Returns the y position just below the panel plus an 8 px gap, where the section body
            // begins.
            return area.y + bodyH + 8;
        }
        #endregion
    }
}
