/*
 * Draws the whole-party vote panel for the next crew drill or the run's sponsor, and handles the
 * Spectator Uplink, where a dead player marks a monster or valuable in view for the team. It also
 * runs the Lab Network borrow picker and the Shop tab's research section, with cached crew-rule
 * text and the gear-exchange panel. Trades run as a small state machine: _tradeState is 0 when
 * idle, 1 when an offer came to this player and 2 while this player's own offer waits. Every state
 * change arrives through OnTradeC. On the host, the static _trade holds the one open trade;
 * HostTradeTick cancels it on timeout, when a level starts or when a player leaves, and TellTrade
 * routes each update either to the local instance or over the network.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // ---- Server Drill: the run's team rule and the run's sponsor, whole-party votes ----

        /// <summary>The whole-party vote panel for the next crew drill or the run's sponsor:
        /// up to three options side by side, one vote per player.</summary>
        private float DrawVotePanelC(Rect area, float y, string which)
        {
            // The panel is skipped, and y comes back unchanged, inside a level, when there is
            // nothing to vote on, or when the vote is settled. For drills a DrillFor of 0 means no
            // drill is pending; for the sponsor a non-empty Sponsor means one is already chosen.
            ResearchCrew.State crew = ResearchCrew.Cur;
            bool drill = which == "drill";
            string[] offer = drill ? crew.DrillOffer : crew.SponsorOffer;
            if (Game.InLevel() || offer.Length == 0 || (drill ? crew.DrillFor == 0 : crew.Sponsor != ""))
                return y;

            Color col = drill ? DrillCol : SponsorCol;
            float inner = area.width - S4;
            // At most three cards share the width minus 4 px gaps, e.g. inner 600 with three
            // offers gives (600 - 8) / 3 = 197.33 px per card.
            int count = Mathf.Min(3, offer.Length);
            float cardW = (inner - (count - 1) * 4f) / count;
            // Uses the tallest option text so every card, and the panel height below, fits the
            // longest option.
            float textH = 0f;
            for (int i = 0; i < count; i++)
                textH = Mathf.Max(textH, TextH(CrewOptionText(drill, offer[i]), _small, cardW - S4));

            // Panel height must be known before anything is drawn: padding, heading, the tally
            // line, then one card (text plus button plus card margins).
            float height = S4 + LineH(_h2) + 4f + LineH(_small) + 4f + textH + BtnH + 36f;
            var panel = new Rect(area.x, y, area.width, height);
            // Blends the theme panel colour a quarter of the way toward a darkened accent, so
            // drill and sponsor panels tint differently.
            Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, col * 0.3f, 0.25f));
            Border(panel, col, 2f);
            float cy = panel.y + PadIn;
            float cx = panel.x + PadIn;
            ShadowLabel(new Rect(cx, cy, inner, LineH(_h2) + 2f),
                drill ? string.Format("CREW LEVEL {0}: PICK A CREW DRILL", crew.DrillFor) : "PICK THE RUN'S SPONSOR",
                _h2, col, 2f);
            cy += LineH(_h2) + 4f;

            int votes = drill ? crew.DrillVotes : crew.SponsorVotes;
            string note = drill
                ? "The drill is a team rule for the rest of the run."
                : "The sponsor's goal runs all run and pays out when the run ends.";
            Label(new Rect(cx, cy, inner, LineH(_small) + 2f),
                string.Format("<color=#9a9ca0>{0}/{1} voted; decided when everyone has, or when the next level starts. {2}</color>",
                    votes, Mathf.Max(1, Game.Players().Count), note), _small);
            cy += LineH(_small) + 4f;

            // The card whose index equals the stored local vote is highlighted; any value outside
            // 0..count-1 highlights none.
            int mine = drill ? ResearchCrew.MyDrillVote : ResearchCrew.MySponsorVote;
            for (int i = 0; i < count; i++)
            {
                var card = new Rect(cx + i * (cardW + 4f), cy, cardW, textH + BtnH + 36f);
                bool picked = mine == i;
                Box(card, picked, false, false);
                if (picked)
                    Border(card, col, 2f);
                Label(new Rect(card.x + PadIn, card.y + PadIn, card.width - S4, textH + 2f), CrewOptionText(drill, offer[i]), _small);
                var button = new Rect(card.x + PadIn, card.yMax - PadIn - BtnH, card.width - S4, BtnH);
                // The button is disabled on the card already voted for, so only a change of vote
                // sends a new message.
                if (Btn(button, picked ? "Your vote" : "Vote", !picked))
                {
                    if (drill)
                        ResearchCrew.MyDrillVote = i;
                    else
                        ResearchCrew.MySponsorVote = i;
                    // Vote kind 0 is a drill and carries the crew level it is for; kind 1 is the
                    // sponsor and carries 0 there. The last value is the chosen card index.
                    Net.SendCrewVote(drill ? 0 : 1, drill ? crew.DrillFor : 0, i);
                    _shopVote = "";
                    MenuSound(UiSound.Confirm);
                }
            }
            return panel.yMax + 8f;
        }

        // ---- Spectator Uplink: a dead player marks what they look at for the team ----

        private bool TrySpectatorPingC()
        {
            PlayerAvatar me = Game.LocalPlayer();
            // Returns false only when the uplink does not apply (no local player, alive, research
            // missing, outside a level or loading), so the caller can handle the key another way;
            // every later path returns true, even when no mark is made.
            if (me == null || Game.IsAlive(me) || !Research.Has("spectator_uplink") || !Game.InLevel() || Game.IsLoading())
                return false;

            float now = Time.time;
            // The 4 s cooldown is set only after a successful mark; while it runs, a press just
            // shows the time left.
            if (now < _uplinkNext)
            {
                Toast(string.Format("Uplink ready in {0:0} s", _uplinkNext - now), Color.gray, 1.5f);
                return true;
            }
            Camera cam = Camera.main;
            if (cam == null)
                return true;

            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            int kind = -1;
            Vector3 target = Vector3.zero;
            // best starts at 8 degrees, so only targets within 8 degrees of the view centre can be
            // picked, and the smallest angle wins.
            float best = 8f;
            float worth = 0f;
            foreach (EnemyHealth enemy in Game.LivingEnemies())
            {
                if (enemy == null)
                    continue;
                // Aims half a metre above the enemy's pivot for both the angle and the
                // line-of-sight test.
                Vector3 pos = enemy.transform.position + Vector3.up * 0.5f;
                float angle = UplinkAngle(eye, fwd, pos);
                if (angle < best && UplinkVisible(eye, pos, enemy.transform))
                {
                    best = angle;
                    kind = 0;
                    target = pos;
                }
            }
            foreach (var entry in Game.Valuables())
            {
                ValuableObject valuable = entry.Item1;
                if (valuable == null)
                    continue;
                Vector3 pos = valuable.transform.position;
                // Valuables get one extra degree, so a monster wins when both are nearly centred:
                // a monster at 3 degrees beats a valuable at 2.5 (scored 3.5).
                float angle = UplinkAngle(eye, fwd, pos) + 1f;
                if (angle < best && UplinkVisible(eye, pos, valuable.transform))
                {
                    best = angle;
                    kind = 1;
                    target = pos;
                    worth = entry.Item2;
                }
            }
            if (kind < 0)
            {
                Toast("Uplink: aim the view at a monster or a valuable", Color.gray, 2f);
                return true;
            }

            _uplinkNext = now + 4f;
            string label = kind == 0 ? "MONSTER" : string.Format("VALUABLE ${0:N0}", worth);
            // Applies the mark locally, then sends it, so the sender sees it too; OnUplinkC
            // accepts it because the sender is dead.
            OnUplinkC(Game.ActorNumber(me), kind, target, label);
            Net.SendUplink(kind, target, label);
            Toast("Uplink: marked for the team", ResTeal, 1.5f);
            return true;
        }

        private static float UplinkAngle(Vector3 eye, Vector3 fwd, Vector3 pos)
        {
            Vector3 to = pos - eye;
            float dist = to.magnitude;
            // Targets nearer than 0.5 m or farther than 45 m get 999, which can never beat the
            // 8-degree start.
            if (dist < 0.5f || dist > 45f)
                return 999f;
            return Vector3.Angle(fwd, to);
        }

        private static bool UplinkVisible(Vector3 eye, Vector3 pos, Transform target)
        {
            Vector3 to = pos - eye;
            float dist = to.magnitude;
            // A near-zero distance would make the direction to / dist divide by almost nothing, so
            // it counts as visible.
            if (dist < 0.01f)
                return true;
            // The ray ignores triggers; with nothing hit before the target, it is visible.
            if (!Physics.Raycast(eye, to / dist, out RaycastHit hit, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return true;
            // A hit within 1.5 m short of the target, or on anything under the target's own root
            // transform, still counts as visible, so the target's own colliders and close clutter
            // do not block it.
            if (hit.distance >= dist - 1.5f || hit.transform.root == target.root)
                return true;
            // Otherwise visible only when the blocker belongs to a player avatar, so other players
            // standing in the way do not stop a mark.
            return hit.collider != null && hit.collider.GetComponentInParent<PlayerAvatar>() != null;
        }

        /// <summary>
        /// Receives a mark from the network or from TrySpectatorPingC. It is shown only if the
        /// sender is a present player who is dead, and at most once every 2 s per sender.
        /// </summary>
        internal void OnUplinkC(int sender, int kind, Vector3 pos, string label)
        {
            if (!Game.InLevel() || Game.IsLoading())
                return;

            PlayerAvatar from = null;
            foreach (PlayerAvatar p in Game.Players())
            {
                if (p != null && Game.ActorNumber(p) == sender)
                {
                    from = p;
                    break;
                }
            }
            if (from == null || Game.IsAlive(from))
                return;

            float now = Time.time;
            // The per-sender time in _uplinkLast is updated only when a mark is accepted; marks
            // inside the 2 s window are dropped without refreshing it.
            if (_uplinkLast.TryGetValue(sender, out float last) && now - last < 2f)
                return;
            _uplinkLast[sender] = now;

            Color col = kind == 0 ? UplinkMonster : UplinkValuable;
            string name = Game.Get<string>(from, "playerName", "?");
            // The world-mark key is built from the sender's actor number, so each sender has one
            // key; the label gets the sender's name appended.
            AddWorldMark("uplink:" + sender.ToString(), pos + Vector3.up * 0.4f, label + " (" + name + ")", col, 10f);
            ClassFx.Show(pos, 1.1f, 4f, col, 1f);
        }

        private void DrawResearchHudC(float vw, float vh)
        {
            // Draws only on Repaint events and not while the menu is open, so the hint is drawn
            // once per frame and only over gameplay.
            if (Event.current.type != EventType.Repaint || _menuOpen || !Game.InLevel())
                return;
            PlayerAvatar me = Game.LocalPlayer();
            if (me == null || Game.IsAlive(me) || !Research.Has("spectator_uplink"))
                return;

            // Shows the remaining cooldown while it runs, otherwise the ability key prompt,
            // centred at 74% of screen height.
            float left = _uplinkNext - Time.time;
            string text = left > 0f
                ? string.Format("Uplink ready in {0:0} s", left)
                : "[" + KeyName(Plugin.Cfg.AbilityKey.Value) + "] Uplink: mark the monster or valuable you look at";
            float h = LineH(_smallCenter) + 2f;
            ShadowLabel(new Rect(0f, vh * 0.74f, vw, h), text, _smallCenter, ResTeal, 1f);
        }

        // ---- Lab Network: borrow one teammate's personal unlock per run ----

        internal void OnBorrowListC(string[] list)
        {
            // Each line is "owner|id,id,..."; lines with no bar are skipped, and the list is
            // rebuilt from scratch on every reply.
            _borrowOpts.Clear();
            // _borrowGot tells the tab that an answer arrived, so an empty list then reads as
            // "nothing to borrow" rather than "asking".
            _borrowGot = true;
            var seen = new HashSet<string>();
            foreach (string line in list)
            {
                if (line == null)
                    continue;
                int bar = line.IndexOf('|');
                if (bar < 0)
                    continue;
                string owner = line.Substring(0, bar);
                foreach (string id in line.Substring(bar + 1).Split(','))
                {
                    ResearchDef def = Research.Def(id);
                    // Keeps only built personal ("you" scope) unlocks this player has not
                    // finished, excluding Lab Network itself and Parallel Lab. seen.Add sits late
                    // in the condition, so an id that fails an earlier test is not marked seen,
                    // and the first owner listed for an id keeps it. The list stops at 12 options.
                    if (def != null && def.scope == "you" && def.built && !Research.Done(id)
                        && id != "lab_network" && id != "parallel_lab"
                        && seen.Add(id) && _borrowOpts.Count < 12)
                    {
                        // Owner names longer than 24 characters are cut to 24 for the button
                        // labels.
                        _borrowOpts.Add((id, owner.Length > 24 ? owner.Substring(0, 24) : owner));
                    }
                }
            }
        }

        private float DrawResearchTabC(Rect area, float y)
        {
            // Nothing is drawn until Lab Network is researched.
            if (!Research.Done("lab_network"))
                return y;

            ResearchSave mine = Research.Mine;
            float lineH = LineH(_small) + 2f;
            // Once a borrow is recorded for this run, only its name is shown, falling back to the
            // raw id when the definition is missing.
            if (ResearchCrew.BorrowedThisRun)
            {
                Label(new Rect(area.x, y, area.width, lineH),
                    "<b>LAB NETWORK:</b> borrowed <color=#40f2d9>" + (Research.Def(mine.borrowId)?.name ?? mine.borrowId) + "</color> for this run.", _small);
                return y + lineH + 4f;
            }
            // An empty RunId means no run is active, so borrowing is explained but not offered.
            if (RunInfo.RunId == "")
            {
                Label(new Rect(area.x, y, area.width, lineH),
                    "<b>LAB NETWORK:</b> <color=#9a9ca0>once per run, borrow a personal unlock a teammate has researched (in a run).</color>", _small);
                return y + lineH + 4f;
            }

            float openW = Mathf.Min(area.width, 460f * _fontMul);
            if (!_borrowOpen)
            {
                // Opening resets the list and the reply flag and stamps the ask time before
                // sending, so stale options from an earlier ask never show.
                if (Btn(new Rect(area.x, y, openW, BtnH), "Lab Network: borrow a teammate's unlock", true))
                {
                    _borrowOpen = true;
                    _borrowGot = false;
                    _borrowOpts.Clear();
                    _borrowAskedAt = Time.unscaledTime;
                    Net.SendBorrowAsk();
                    MenuSound(UiSound.Click);
                }
                return y + BtnH + 4f;
            }

            float closeW = Mathf.Min(160f * _fontMul, area.width / 4f);
            Label(new Rect(area.x, y + (BtnH - LineH(_small)) / 2f, area.width - closeW - 4f, lineH),
                "<b>LAB NETWORK:</b> pick one personal unlock to use for the rest of this run (once per run).", _small);
            if (Btn(new Rect(area.xMax - closeW, y, closeW, BtnH), "Close", true))
            {
                _borrowOpen = false;
                MenuSound(UiSound.Back);
            }
            y += BtnH + 4f;

            if (_borrowOpts.Count == 0)
            {
                // For the first 5 s after asking with no reply, "Asking the host..." shows; after
                // that, or once an empty reply arrives, the no-options message shows.
                string msg = !_borrowGot && Time.unscaledTime - _borrowAskedAt < 5f
                    ? "Asking the host..."
                    : "No teammate has a finished personal unlock you don't have yet.";
                Label(new Rect(area.x, y, area.width, lineH), "<color=#9a9ca0>" + msg + "</color>", _small);
                return y + lineH + 4f;
            }

            float x = area.x;
            foreach (var opt in _borrowOpts)
            {
                string id = opt.Item1;
                string owner = opt.Item2;
                ResearchDef def = Research.Def(id);
                if (def == null)
                    continue;
                string text = def.name + " (" + owner + ")";
                // Each button is as wide as its uppercased text with a "> " prefix plus padding,
                // but never wider than the area.
                float w = Mathf.Min(area.width, TextW("> " + text.ToUpperInvariant(), _btn) + S4);
                // Wraps to a new row when the button would overflow. The x > area.x test keeps a
                // button that starts a row on that row, so one too-wide button cannot loop.
                if (x > area.x && x + w > area.xMax)
                {
                    x = area.x;
                    y += BtnH + 4f;
                }
                if (Btn(new Rect(x, y, w, BtnH), text, true))
                {
                    // Copies id, name and unlock text into locals so the confirm callback uses the
                    // option that was clicked, not the loop variable.
                    string pid = id;
                    string pname = def.name;
                    string unlock = def.unlock;
                    AskConfirm("BORROW " + pname.ToUpperInvariant() + "?",
                        unlock + "\n\nYou can use it until this run ends. Lab Network borrows once per run, so this is your pick for the run.",
                        "Borrow", () =>
                        {
                            ResearchSave save = Research.Mine;
                            // Re-checks at confirm time, because a borrow may have been recorded
                            // or the run may have ended while the dialog was open.
                            if (ResearchCrew.BorrowedThisRun || RunInfo.RunId == "")
                                return;
                            save.borrowId = pid;
                            save.borrowRun = RunInfo.RunId;
                            // The borrow is marked dirty and saved at once, so the once-per-run
                            // pick survives a crash or quit.
                            Account.MarkDirty();
                            Account.SaveNow();
                            _borrowOpen = false;
                            Plugin.Log.LogInfo("[research] Lab Network: borrowed " + pid + " for run " + RunInfo.RunId + ".");
                            Toast("Lab Network: " + pname + " borrowed for this run", ResTeal, 3f);
                            MenuSound(UiSound.Confirm);
                        }, false);
                }
                x += w + 4f;
            }
            return y + BtnH + 4f;
        }

        // ---- Shop tab, Research section ----

        private bool ShopResearchAnyC()
        {
            // The Research section appears only when research is on and there is something to
            // show: Gear Exchange, an incoming offer (state 1), active drills or a chosen sponsor.
            return Research.On && (Research.Has("gear_exchange") || _tradeState == 1
                || ResearchCrew.Cur.Drills.Length != 0 || ResearchCrew.Cur.Sponsor != "");
        }

        private string ResCrewText()
        {
            ResearchCrew.State crew = ResearchCrew.Cur;
            // The cache is keyed by reference identity, so the text is rebuilt only when
            // ResearchCrew.Cur is a different State object.
            if (ReferenceEquals(_resCrewFor, crew))
                return _resCrewText;
            _resCrewFor = crew;

            var sb = new StringBuilder();
            if (crew.Sponsor != "")
                sb.Append("<b>SPONSOR:</b> <color=#ffd166>" + ResearchCrew.SponsorName(crew.Sponsor) + "</color>  " + crew.SponsorLine + "\n");
            if (crew.Drills.Length != 0)
            {
                sb.Append("<b>CREW DRILLS</b>\n");
                foreach (string id in crew.Drills)
                {
                    ResearchCrew.Drill drill = ResearchCrew.DrillDef(id);
                    // Drill ids with no definition are skipped silently.
                    if (drill != null)
                        sb.Append("<color=#73d9ff>" + drill.Name + "</color>: " + drill.Desc + "\n");
                }
            }
            // Trims the trailing newline; the result is "" when there is neither a sponsor nor
            // drills, and DrawShopResearchC then skips the box.
            _resCrewText = sb.ToString().TrimEnd('\n');
            return _resCrewText;
        }

        private float DrawShopResearchC(Rect area, float y)
        {
            string crewText = ResCrewText();
            if (crewText != "")
            {
                float inner = area.width - S4;
                float h = TextH(crewText, _small, inner);
                var box = new Rect(area.x, y, area.width, h + S4);
                Box(box, false, false, false);
                Label(new Rect(box.x + PadIn, box.y + PadIn, inner, h + 2f), crewText, _small);
                y = box.yMax + 8f;
            }
            // State 1 also draws the exchange, so a player can answer an incoming offer without
            // the Gear Exchange research.
            if (Research.Has("gear_exchange") || _tradeState == 1)
                y = DrawGearExchange(area, y);
            return y;
        }

        // ---- Gear trading between teammates (host arbitrates) ------------------------

        private void ClearTrade()
        {
            // Returns the trade UI to idle (state 0).
            _tradeState = 0;
            _tradeId = 0;
            _tradeOtherName = "";
            _tradeItemText = "";
        }

        private string TradeItemText(GearItem g)
        {
            // Text is cached by item uid, because it is asked for every frame.
            if (_tradeText.TryGetValue(g.uid, out string text))
                return text;

            RarityDef rarity = Gear.Rarity(g.rarity);
            text = "<color=" + rarity.color + "><b>" + rarity.name + " " + g.name + "</b></color> <color=#9a9ca0>("
                + Gear.SlotName(g.slot) + ")</color>  " + Gear.Describe(g);
            if (g.unique != "")
                text += "  <b>UNIQUE</b>";
            if (g.modules != null && g.modules.Length != 0)
            {
                // Counts only filled module slots, e.g. modules ["a", "", null] gives "+1 module".
                int modules = 0;
                foreach (string m in g.modules)
                {
                    if (!string.IsNullOrEmpty(m))
                        modules++;
                }
                if (modules > 0)
                    text += string.Format("  <color=#9a9ca0>+{0} module{1} (they go with it)</color>", modules, modules == 1 ? "" : "s");
            }
            // The cache is cleared all at once when it holds more than 64 entries, so it stays at
            // 65 at most.
            if (_tradeText.Count > 64)
                _tradeText.Clear();
            _tradeText[g.uid] = text;
            return text;
        }

        private static bool Tradable(RunSave run, GearItem g)
        {
            // The same tests as the equipped, starter and soulbound checks in TradeBlock, used to
            // fill the local picker.
            return !run.IsEquipped(g) && !Starters.Is(g) && !GearX.Soulbound(g);
        }

        /// <summary>One picker row: a label, a back and a next button around the current value.</summary>
        private float TradeCycle(Rect area, float y, string label, string value, ref int idx, int count)
        {
            float labelW = Mathf.Min(150f * _fontMul, area.width / 4f);
            float arrowW = BtnH;
            float lineH = LineH(_smallLine) + 2f;
            Label(new Rect(area.x, y + (BtnH - lineH) / 2f, labelW, lineH), "<b>" + label + "</b>", _smallLine);
            float x = area.x + labelW + 4f;
            if (Btn(new Rect(x, y, arrowW, BtnH), "‹", count > 1))
            {
                // Steps back with wrap-around: with count 3 and idx 0 it gives (0 - 1 + 3) % 3 =
                // 2. Mathf.Max keeps the modulo from dividing by zero when the list is empty.
                idx = (idx - 1 + count) % Mathf.Max(1, count);
                MenuSound(UiSound.Tick);
            }
            // The value field fills the space between the two arrow buttons.
            var field = new Rect(x + arrowW + 4f, y, area.xMax - x - 2f * (arrowW + 4f), BtnH);
            Fill(field, new Color(0f, 0f, 0f, 0.3f));
            Label(new Rect(field.x + 6f, field.y + (BtnH - lineH) / 2f, field.width - 12f, lineH), value, _smallLine);
            if (Btn(new Rect(area.xMax - arrowW, y, arrowW, BtnH), "›", count > 1))
            {
                idx = (idx + 1) % Mathf.Max(1, count);
                MenuSound(UiSound.Tick);
            }
            return y + BtnH + 4f;
        }

        private void RefreshTradeLists()
        {
            // Rebuilt every time the exchange is drawn, so items equipped or removed since the
            // last frame drop out at once.
            RunSave run = _store.Data;
            _tradeItems.Clear();
            foreach (GearItem g in run.inventory)
            {
                if (g != null && Tradable(run, g))
                    _tradeItems.Add(g);
            }
            _tradeMates.Clear();
            PlayerAvatar me = Game.LocalPlayer();
            foreach (PlayerAvatar p in Game.Players())
            {
                // Candidates are every other present player with a positive actor number.
                if (p != null && p != me && Game.ActorNumber(p) > 0)
                    _tradeMates.Add(p);
            }
            // Indices go back to 0 when a list has shrunk under them, so later indexing stays in
            // range; an empty list leaves 0, and callers check Count first.
            if (_tradeItem >= _tradeItems.Count)
                _tradeItem = 0;
            if (_tradeMate >= _tradeMates.Count)
                _tradeMate = 0;
        }

        private float DrawGearExchange(Rect area, float y)
        {
            var accent = new Color(0.55f, 0.9f, 0.75f);
            float inner = area.width - S4;
            float left = area.x + PadIn;
            RefreshTradeLists();
            float now = Time.unscaledTime;

            // Button rows per state: an incoming offer needs a picker and an accept/decline row
            // (2), a waiting offer needs only Cancel (1), and idle needs mate picker, item picker
            // and the Offer button (3).
            int rows = _tradeState == 1 ? 2 : _tradeState == 2 ? 1 : 3;
            string text = _tradeState == 1
                ? "<b>" + _tradeOtherName + "</b> offers you:\n" + _tradeItemText
                : _tradeState == 2
                    ? string.Format("Waiting for <b>{0}</b> to answer ({1:0} s). You offered:\n{2}", _tradeOtherName, Mathf.Max(0f, _tradeUntil - now), _tradeItemText)
                    : "Swap one item for one item with a teammate. Both confirm; the host moves both at once. Equipped, class starter and soulbound items can't be traded; socketed modules go with the item.";
            float textH = TextH(text, _small, inner);
            // The height is computed before drawing, from the same text and row count used below.
            float height = S4 + LineH(_h2) + 4f + textH + 4f + rows * (BtnH + 4f);

            var panel = new Rect(area.x, y, area.width, height);
            Box(panel, false, false, false);
            Fill(new Rect(panel.x, panel.y, 5f, panel.height), accent);
            float cy = panel.y + PadIn;
            ShadowLabel(new Rect(left, cy, inner, LineH(_h2) + 2f), "GEAR EXCHANGE", _h2, accent, 2f);
            cy += LineH(_h2) + 4f;
            Label(new Rect(left, cy, inner, textH + 2f), text, _small);
            cy += textH + 4f;

            var row = new Rect(left, 0f, inner, 0f);
            if (_tradeState == 1)
            {
                string give = _tradeItems.Count > 0
                    ? TradeItemText(_tradeItems[_tradeItem])
                    : "<color=#9a9ca0>nothing you can trade (unequip something first)</color>";
                cy = TradeCycle(row, cy, "You give:", give, ref _tradeItem, _tradeItems.Count);
                float half = (inner - 4f) / 2f;
                // Accepting is only allowed outside a level with something to give; the index is
                // checked again before it is used.
                if (Btn(new Rect(left, cy, half, BtnH), "Accept the trade", _tradeItems.Count > 0 && !Game.InLevel())
                    && _tradeItem < _tradeItems.Count)
                {
                    // Copies the shown item's uid and name, the other player's name and the trade
                    // id into locals, so the confirm callback acts on what the player saw.
                    GearItem item = _tradeItems[_tradeItem];
                    string uid = item.uid;
                    string itemName = item.name;
                    string otherName = _tradeOtherName;
                    int id = _tradeId;
                    AskConfirm("TRADE GEAR?", "You give " + itemName + " to " + otherName + " and get their item. This can't be undone.",
                        "Trade", () =>
                        {
                            // Request kind 1 accepts trade id with the item given back; kind 2
                            // (decline or cancel) and kind 0 (offer to an actor number) are sent
                            // below.
                            Net.SendTradeRequest(1, id, uid);
                            MenuSound(UiSound.Confirm);
                        }, false);
                }
                if (Btn(new Rect(left + half + 4f, cy, half, BtnH), "Decline", true))
                {
                    Net.SendTradeRequest(2, _tradeId, "");
                    // The local state is cleared right away, without waiting for the host's cancel
                    // message.
                    ClearTrade();
                    MenuSound(UiSound.Back);
                }
                cy += BtnH + 4f;
            }
            else if (_tradeState == 2)
            {
                if (Btn(new Rect(left, cy, Mathf.Min(inner, 300f * _fontMul), BtnH), "Cancel the offer", true))
                {
                    Net.SendTradeRequest(2, _tradeId, "");
                    ClearTrade();
                    MenuSound(UiSound.Back);
                }
                cy += BtnH + 4f;
            }
            else
            {
                string mate = _tradeMates.Count > 0
                    ? Game.Get<string>(_tradeMates[_tradeMate], "playerName", "?")
                    : "<color=#9a9ca0>no teammate here</color>";
                cy = TradeCycle(row, cy, "Teammate:", mate, ref _tradeMate, _tradeMates.Count);
                string give = _tradeItems.Count > 0
                    ? TradeItemText(_tradeItems[_tradeItem])
                    : "<color=#9a9ca0>nothing you can trade (unequip something first)</color>";
                cy = TradeCycle(row, cy, "You give:", give, ref _tradeItem, _tradeItems.Count);
                // Offering needs a teammate, a tradable item, and to be outside a level; the
                // button's own enabled state is checked again after the click.
                bool canOffer = _tradeMates.Count > 0 && _tradeItems.Count > 0 && !Game.InLevel();
                if (Btn(new Rect(left, cy, Mathf.Min(inner, 300f * _fontMul), BtnH), "Offer the trade", canOffer) && canOffer)
                {
                    GearItem item = _tradeItems[_tradeItem];
                    int to = Game.ActorNumber(_tradeMates[_tradeMate]);
                    string uid = item.uid;
                    string itemName = item.name;
                    string mateName = Game.Get<string>(_tradeMates[_tradeMate], "playerName", "?");
                    AskConfirm("OFFER A TRADE?",
                        "Offer " + itemName + " to " + mateName + ". They pick one of their items to give back and confirm; nothing moves until they do (60 s).",
                        "Offer", () =>
                        {
                            Net.SendTradeRequest(0, to, uid);
                            MenuSound(UiSound.Confirm);
                        }, false);
                }
                cy += BtnH + 4f;
            }
            return panel.yMax + 8f;
        }

        /// <summary>A trade update from the host: 1 offered to me, 2 my offer is waiting,
        /// 3 done (drop the given item, add the received one), anything else cancelled.</summary>
        internal void OnTradeC(int id, int state, int other, string otherName, string itemJson, string removeUid, string text)
        {
            GearItem item = null;
            // A bad item payload is logged and left null; the offer then shows "?" and a finished
            // trade adds nothing.
            if (itemJson != "")
            {
                try
                {
                    item = Json.Deserialize<GearItem>(itemJson);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[trade] unreadable item: " + e.Message);
                }
            }

            if (state == 1 || state == 2)
            {
                _tradeId = id;
                // States 1 and 2 record the trade, the other player and the item text, and start a
                // local countdown of TradeSeconds for the waiting display.
                _tradeState = (byte)state;
                _tradeOtherName = otherName;
                _tradeItemText = item != null ? TradeItemText(item) : "?";
                _tradeUntil = Time.unscaledTime + TradeSeconds;
                if (state == 1)
                {
                    Notify(PopupKind.Other, otherName + " offers you a gear trade (Shop tab, Research)", new Color(0.55f, 0.9f, 0.75f), "geartrade");
                    MenuSound(UiSound.Tick);
                }
                return;
            }

            if (state == 3)
            {
                RunSave run = _store.Data;
                // On completion the given item is unequipped, then removed. Its uid is recorded in
                // salvaged even if it was not found, so TradeBlock rejects it from then on.
                GearItem given = removeUid != "" ? run.FindItem(removeUid) : null;
                string givenName = given?.name ?? "";
                if (given != null)
                {
                    Unequip(given);
                    run.inventory.Remove(given);
                }
                _gearRowText.Remove(removeUid);
                if (removeUid != "" && !run.salvaged.Contains(removeUid))
                    run.salvaged.Add(removeUid);
                // The received item is added only if it has a uid that is not in the inventory
                // yet, so a repeated completion message does not add it twice.
                if (item != null && item.uid != "" && run.FindItem(item.uid) == null)
                {
                    // Null arrays from the JSON become empty ones, so later code can loop over
                    // them.
                    if (item.effects == null)
                        item.effects = Array.Empty<EffectDef>();
                    if (item.modules == null)
                        item.modules = Array.Empty<string>();
                    if (item.hidden == null)
                        item.hidden = Array.Empty<EffectDef>();
                    run.inventory.Add(item);
                }
                _statsDirty = true;
                // The run save is marked and written at once, so both sides of a finished trade
                // persist together.
                _store.MarkDirty();
                _store.SaveNow();
                ClearTrade();
                Plugin.Log.LogInfo("[trade] done with " + otherName + ": gave " + (givenName != "" ? givenName : removeUid)
                    + ", got " + (item?.name ?? "?") + ".");
                Notify(PopupKind.Loot, "Trade done: you got " + (item?.name ?? "an item") + " from " + otherName,
                    new Color(0.55f, 0.9f, 0.75f), "");
                MenuSound(UiSound.Confirm);
                return;
            }

            // For any other state the local trade is cleared when the message has id 0, matches
            // the current trade, or nothing is open; a reason text, if present, is shown as a
            // toast.
            if (id == 0 || id == _tradeId || _tradeState == 0)
                ClearTrade();
            if (text != "")
                Toast("Gear trade: " + text, new Color(1f, 0.6f, 0.45f), 3f);
        }

        private static bool TradeLocked(string uid)
        {
            // Host side: the offered item stays locked while the trade is open and for 2 s after
            // its deadline.
            return _trade != null && Time.unscaledTime < _trade.Until + 2f && _trade.FromUid == uid;
        }

        private static bool IsLocalActor(int actor)
        {
            // In single player every actor counts as local.
            return !Game.IsMultiplayer() || actor == ClassClaims.LocalActor;
        }

        private static RunSave HostRunOf(int actor)
        {
            // The local player's run comes from this instance's store; other players' runs are
            // looked up by run key and Steam id. The result is null when the player or Steam id is
            // unknown, or when the run key is temporary.
            if (IsLocalActor(actor))
                return Instance?._store.Data;
            PlayerAvatar player = ContractHost.PlayerOf(actor);
            string steamId = player != null ? Game.SteamId(player) : "";
            if (steamId == "" || RunStore.IsTempKey(RunInfo.Key))
                return null;
            return SaveBook.Get(RunInfo.Key, steamId);
        }

        /// <summary>Why an item can't be traded, or "" when it can.</summary>
        private static string TradeBlock(RunSave run, GearItem g)
        {
            // Checks run in order, and the first failing reason is returned.
            if (g == null)
                return "the host doesn't have that item (try again in a moment)";
            if (run.salvaged.Contains(g.uid))
                return "that item was salvaged";
            if (run.IsEquipped(g))
                return "unequip it first";
            if (Starters.Is(g))
                return "class starter items can't be traded";
            if (GearX.Soulbound(g))
                return "soulbound items can't be traded";
            return "";
        }

        private static void TellTrade(int actor, int id, int state, int other, string otherName, string itemJson, string removeUid, string text)
        {
            // A local actor's update is applied directly; everyone else gets it over the network.
            if (IsLocalActor(actor))
            {
                Instance?.OnTradeC(id, state, other, otherName, itemJson, removeUid, text);
                return;
            }
            Net.SendTradeState(actor, id, state, other, otherName, itemJson, removeUid, text);
        }

        private static void CancelTrade(GearTrade t, string why)
        {
            // _trade is cleared only if it is still this trade, so cancelling a stale one leaves a
            // newer trade alone.
            if (_trade == t)
                _trade = null;
            // Both sides get state 4 (cancelled), each told about the other player, with the same
            // reason.
            TellTrade(t.From, t.Id, 4, t.To, t.ToName, "", "", why);
            TellTrade(t.To, t.Id, 4, t.From, t.FromName, "", "", why);
            Plugin.Log.LogInfo("[trade] " + t.FromName + " -> " + t.ToName + " cancelled: " + why + ".");
        }

        private static void HostTradeTick()
        {
            // Checks run once per tick; the first condition that holds cancels the trade.
            GearTrade t = _trade;
            if (t == null)
                return;
            if (Time.unscaledTime >= t.Until)
            {
                CancelTrade(t, "no answer in time");
                return;
            }
            if (Game.InLevel())
            {
                CancelTrade(t, "a level started");
                return;
            }
            if (ContractHost.PlayerOf(t.From) == null || ContractHost.PlayerOf(t.To) == null)
                CancelTrade(t, "a player left");
        }

        private static GearItem CloneTradeGear(GearItem g)
        {
            // Makes a deep copy by a JSON round trip and gives it a new 12-character hex uid,
            // taken from a Guid, so the copy does not share the source's uid.
            GearItem copy = Json.Deserialize<GearItem>(Json.Serialize(g, false));
            copy.uid = Guid.NewGuid().ToString("N").Substring(0, 12);
            return copy;
        }
    }
}
