/*
 * Draws the contract board rows and fills the detail cards of the contracts tab. Each row
 * registers with CtItem under a key and a version number packed from its visible state, then draws
 * its card, tag, name and progress from live contract, chain or run data. A press on most rows is
 * refused through PadRefusedNow, while the history line can pin "history" into _ctPin and select
 * it. The Fill methods turn a contract, team vote, chain, giver, crew or history into a DetailInfo
 * with a type line, status chips, three headed sections and action buttons whose callbacks capture
 * the shown object. DrawRewardChoice lays out one button per reward option and returns where the
 * caller continues below it.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RepoRPG
{
    // Contracts tab maths + rendering: board items, detail panels, reward
    // pickers.
    internal sealed partial class RpgRuntime
    {
        // Row fill shared by active and finished contracts: a title line plus
        // the second line - the progress bar (active rows) or the objective
        // (other rows). Returns whether the row was activated while open;
        // otherwise activation is refused with the pad feedback.
        private bool DrawActiveRow(Rect r, ContractState c, int kind, bool open, bool two)
        {
            // Kind 1 marks an active row; every other kind is drawn with the "Next level" tag and,
            // on two-line rows, the objective text instead of a bar.
            bool act = kind == 1;
            bool won = c.status == Contracts.Done;
            bool lost = c.status == Contracts.Failed;
            Color giverCol = c.type == "Board" ? ContractBoard.GiverColor(c.giver) : Accent;
            // The version is CtVer(c), plus 3 for non-active rows, plus whole elapsed seconds
            // times 4096 for active timed objectives so the number changes every second; e.g.
            // CtVer 5, active "speed", 12.7 s elapsed gives 5 + 12*4096 = 49157.
            bool hit = CtItem(r, c.uid, CtVer(c) + (act ? 0 : 3)
                + (act && (c.obj == "speed" || c.obj == "speedall")
                    ? Mathf.FloorToInt(LevelElapsed) * 4096 : 0),
                kind, c, out bool pressed);
            // The hover look is passed only when the row is hit and not already pinned, so a
            // pinned row keeps its pinned look.
            Card(r, _ctPin == c.uid, hit && _ctPin != c.uid, lost, giverCol);
            // The flash border is green for a won contract and red otherwise, its alpha fading
            // with fl from 1 to 0.
            if (CtFlashing(c.uid, out float fl))
                Border(r, won ? new Color(0.55f, 1f, 0.55f, fl)
                    : new Color(1f, 0.45f, 0.4f, fl), 3f);
            float lh = LineH(_bodyB);
            float ls = LineH(_smallLine);
            float x0 = r.x + 8f + 3f;
            float x1 = r.xMax - 8f;
            // Non-active rows read "Next level" even when won; active rows show Complete, Failed
            // or the progress text with rich tags stripped.
            string tag = !act ? "Next level"
                : won ? "Complete" : lost ? "Failed" : StripRich(ProgressText(c));
            Color ns = won ? StAvail
                : lost ? DangerCol : !act ? TextSecondary : TextMain;
            // The tag takes at most 45% of the inner width; with 300 px inside, a long tag is cut
            // to 135 px and the name gets 300 - 135 - 8 = 157 px.
            float tw = Mathf.Min(TextW(tag, _metaB), (x1 - x0) * 0.45f);
            ShadowLabel(new Rect(x1 - tw, r.y + 8f + (lh - LineH(_metaB)) / 2f,
                tw + 2f, LineH(_metaB) + 2f), Fit(tag, _metaB, tw + 1f), _metaB, ns);
            float nw = x1 - tw - 8f - x0;
            ShadowLabel(new Rect(x0, r.y + 8f, nw, lh + 2f),
                Fit(ContractBoard.Name(c).ToUpperInvariant(), _bodyB, nw),
                _bodyB, lost ? TextMuted : TextMain);
            float prog = 0f;
            if (act)
            {
                // Timed objectives fill by time left against target minutes: target 5, 90 s
                // elapsed gives 1 - 90/300 = 0.7; Max(1, ...) keeps a zero target from dividing by
                // zero.
                if (c.obj == "speed" || c.obj == "speedall")
                    prog = 1f - Mathf.Clamp01(LevelElapsed / Mathf.Max(1f, c.target * 60f));
                else if (c.obj == "unscathed")
                    prog = 1f - Mathf.Clamp01((float)c.progress / Mathf.Max(1, c.target));
                else prog = won ? 1f : Mathf.Clamp01((float)c.progress / Mathf.Max(1, c.target));
            }
            Color bar = lost ? new Color(0.5f, 0.5f, 0.5f) : won ? new Color(0.45f, 0.95f, 0.45f) : giverCol;
            // Two-line rows put the giver name at the right, capped at 35% of the width, and leave
            // a 16 px gap before the bar or objective; one-line active rows get a 2 px strip along
            // the bottom edge instead.
            if (two)
            {
                float y2 = r.y + 8f + lh + 4f;
                string rn = ContractBoard.Giver(c.giver)?.name ?? "";
                float rw = rn != "" ? Mathf.Min(TextW(rn, _smallLine), (x1 - x0) * 0.35f) : 0f;
                if (rn != "") Label(new Rect(x1 - rw, y2, rw + 2f, ls + 2f), Fit(rn, _smallLine, rw + 1f), _smallLine);
                float w2 = x1 - x0 - (rw > 0f ? rw + 16f : 0f);
                if (act) Bar(new Rect(x0, y2 + (ls - 6f) / 2f, w2, 6f), prog, bar);
                else Label(new Rect(x0, y2, w2, ls + 2f), Fit(StripRich(ContractBoard.Objective(c)), _smallLine, w2), _smallLine);
            }
            else if (act)
                Fill(new Rect(r.x + 3f, r.yMax - 3f, (r.width - 3f) * prog, 2f), bar);
            // Only a non-active row pressed while open reports activation; active rows and closed
            // boards get the refusal feedback and false.
            if (pressed)
            {
                if (!act && open) return true;
                PadRefusedNow();
            }
            return false;
        }
        // Chain row: name, step chip and either the progress bar or the
        // final reward line.
        private void DrawChainRow(Rect r, ChainDef ch, RunSave run, bool two)
        {
            // A chain counts as offerable once the giver's reputation reaches 6.
            bool active = run.chain == ch.id;
            bool done = run.chainsDone.Contains(ch.id);
            bool rep = ContractBoard.Rep(run, ch.giver) >= 6;
            Color cc = ContractBoard.GiverColor(ch.giver);
            // The version packs (step+1)*64 for the active chain, 1 for done, 2 for rep, 8 for a
            // retried step and 4096 per story line; active step 2, rep met, 3 story lines gives
            // 192 + 2 + 12288 = 12482.
            int cv = (active ? run.chainStep + 1 : 0) * 64 + (done ? 1 : 0) + (rep ? 2 : 0)
                + run.chainStory.Count * 4096 + (run.chainRetried ? 8 : 0);
            bool hit = CtItem(r, "chain:" + ch.id, cv, 4, ch, out bool pressed);
            // A chain that is neither active, done nor rep-unlocked is drawn as locked.
            Card(r, _ctPin == "chain:" + ch.id, hit && _ctPin != "chain:" + ch.id, !active && !rep && !done, cc);
            float lh = LineH(_bodyB);
            float ls = LineH(_smallLine);
            float x0 = r.x + 8f + 3f;
            float x1 = r.xMax - 8f;
            int total = Mathf.Max(1, ch.steps.Length);
            // The shown step is clamped to the step count, so a chain that has passed its last
            // step reads 3/3, not 4/3.
            string meta = active ? string.Format("Step {0}/{1}", Mathf.Min(run.chainStep + 1, total), total)
                : done ? "Done"
                : rep ? (run.chain != "" ? "After this chain" : "Can be offered")
                : string.Format("Needs rep {0}", 6);
            UiStatus sc = active ? UiStatus.Selected : done ? UiStatus.Complete : rep ? UiStatus.Available : UiStatus.Locked;
            float cw = ChipW(meta, true);
            Chip(x1 - cw, r.y + 8f + (lh - ChipH) / 2f, sc, meta);
            float nw = x1 - cw - 8f - x0;
            ShadowLabel(new Rect(x0, r.y + 8f, nw, lh + 2f),
                Fit(ch.name.ToUpperInvariant(), _bodyB, nw), _bodyB, active || done || rep ? TextMain : TextMuted);
            // Progress is completed steps over the total; the Max(1, ...) total keeps an empty
            // step list from dividing by zero.
            float prog = active ? (float)run.chainStep / total : done ? 1f : 0f;

            if (two)
            {
                float y2 = r.y + 8f + lh + 4f;
                string gname = ContractBoard.Giver(ch.giver)?.name ?? "";
                float gw = gname != "" ? Mathf.Min(TextW(gname, _smallLine), (x1 - x0) * 0.35f) : 0f;
                if (gname != "") Label(new Rect(x1 - gw, y2, gw + 2f, ls + 2f), Fit(gname, _smallLine, gw + 1f), _smallLine);
                float w2 = x1 - x0 - (gw > 0f ? gw + 16f : 0f);
                if (active || done) Bar(new Rect(x0, y2 + (ls - 6f) / 2f, w2, 6f), prog, cc);
                else Label(new Rect(x0, y2, w2, ls + 2f), Fit(StripRich(ch.rewardDesc), _smallLine, w2), _smallLine);
            }
            else if (active)
                Fill(new Rect(r.x + 3f, r.yMax - 3f, (r.width - 3f) * prog, 2f), cc);
            // Chain rows never activate anything; any press only gives the refusal feedback.
            if (pressed) PadRefusedNow();
        }

        // Run tally of finished contracts plus the button that opens the
        // history card.
        private void DrawHistoryLine(Rect r, RunSave run)
        {
            var hist = run.contractHistory;
            int passed = 0, failedN = 0, cash = 0;
            foreach (var h in hist)
            {
                // Results starting with "Complete" or "Chain" count as passed, exactly "Failed"
                // counts as failed; any other result counts in neither, but its scrap still adds
                // to the cash total.
                if (h.result.StartsWith("Complete") || h.result.StartsWith("Chain"))
                    passed++;
                else if (h.result == "Failed")
                    failedN++;
                cash += h.scrap;
            }
            // With 4 passed, 1 failed and 250 scrap the tally reads "This run: 4 completed · 1
            // failed · +" followed by Scrap.Price(250).
            string tally = hist.Count == 0 ? "This run: no contracts finished yet"
                : string.Format("This run: {0} completed · {1} failed", passed, failedN)
                    + (cash > 0 ? " · +" + Scrap.Price(cash) : "");
            float btnW = BtnW("View history", 110f);
            float th = LineH(_smallLine);
            var rb = new Rect(r.xMax - btnW, r.y, btnW, r.height);
            Label(new Rect(r.x, r.y + (r.height - th) / 2f, rb.x - 8f - r.x, th + 2f), Fit(tally, _smallLine, rb.x - 8f - r.x), _smallLine);
            // The version hist.Count*7 + passed*131 + failedN changes when the history grows or
            // its counts shift.
            CtItem(rb, "history", hist.Count * 7 + passed * 131 + failedN, 7, null, out bool hov);
            // && binds tighter than ||, so this is the button press, or the CtItem flag with a
            // non-empty history; the button itself is disabled while the history is empty.
            if (UBtn(rb, "View history", BtnKind.Secondary, hist.Count > 0) || hov && hist.Count > 0)
            {
                _ctPin = "history";
                CtSelect("history", hist.Count * 7 + passed * 131 + failedN, 7, null);
            }
        }

        // One contract's detail screen: name, where it came from, a three-part
        // briefing (objective / reward / stakes) - shared by the offered view
        // (Accept button), the active one and the queued one (Drop button).
        private void FillContractDetail(DetailInfo d, ContractState c, int kind = 0)
        {
            // kind 0 is the offered view, 1 the active one and 2 the queued one.
            var giver = ContractBoard.Giver(c.giver);
            string tier = CtTypeTier(c, out Color tierCol);
            d.Type = tier + (giver != null ? " · " + giver.name : "");
            d.Name = ContractBoard.Name(c);
            d.NameColor = ContractBoard.GiverColor(c.giver);
            // The reason string from CanAccept doubles as state: "Accepted" means already taken
            // and drives both the "Taken" chip and the button label.
            bool ok = CanAccept(c, out string why);
            if (kind == 2)
                d.Status.Add((UiStatus.Selected, "Taken for the next level"));
            else if (kind == 0 && why == "Accepted")
                d.Status.Add((UiStatus.Selected, "Taken"));
            // Done or Failed wins over the active progress chip, so a resolved contract shows no
            // progress status.
            if (c.status == Contracts.Done) d.Status.Add((UiStatus.Maxed, "Done"));
            else if (c.status == Contracts.Failed) d.Status.Add((UiStatus.Locked, "Failed"));
            else if (kind == 1)
                d.Status.Add((UiStatus.Pending, StripRich(ProgressText(c))));
            if (c.bonusState == 1)
                d.Status.Add((UiStatus.Available, "Bonus met"));
            else if (c.bonusState == 2)
                d.Status.Add((UiStatus.Locked, "Bonus missed"));
            // Objective, reward and stakes each get their own heading.
            d.NowHead = "OBJECTIVE";
            d.Now = CardBody(c, false, true);
            // The progress line is added only to active contracts that are not yet resolved.
            if (kind == 1 && c.status == Contracts.Active)
                d.Now += "\n<color=#9a9ca0>Progress:</color> " + ProgressText(c);
            d.NextHead = "REWARD";
            // The reward-pick note is left off for kinds 2 and 3.
            d.NextNote = ContractBoard.RewardText(c)
                + (c.kind != ContractKind.Chain && c.kind != ContractKind.Rival
                    ? "\n<color=#9a9ca0>A reward pick: gear, crafting parts, a module or shop reputation - you choose once it's paid.</color>" : "");
            d.NeedsHead = "STAKES";
            var sb = new StringBuilder();
            if (c.kind == ContractKind.Chain)
                sb.Append("Failing a step once is allowed; a second failure ends the chain.");
            else if (c.kind == ContractKind.Rival)
                sb.Append("Only the best score is paid. Needs 2 entrants; with fewer it's void (no loss).");
            else
                sb.Append("Failing costs only reputation with "
                    + (giver != null ? giver.name : "the giver") + " (-1). Nothing else is lost.");
            sb.Append("\nIt counts in the next level you play after taking it.");
            // A refusal reason is shown only on the offered view, and never for an empty reason or
            // "Accepted".
            if (kind == 0 && !ok && why != "" && why != "Accepted")
                sb.Append("\n<color=#ffb53d>Can't take it now:</color> " + why + ".");
            if (c.kind == ContractKind.Class && c.cls != "")
                sb.Append("\nFor the " + (Plugin.Db.Get(c.cls)?.name ?? c.cls) + " only.");
            // The quote comes from the giver's offer lines on the offered view and the accept
            // lines otherwise, keyed by the hash of c.uid.
            if (giver != null)
                sb.Append("\n\n<i><color=#c8c8c8>" + giver.name + ": \""
                    + ContractBoard.Line(kind == 0 ? giver.offer : giver.accept,
                        c.uid.GetHashCode()) + "\"</color></i>");
            d.Needs = sb.ToString();
            if (kind == 0)
            {
                // The callback captures the contract shown when the card was filled.
                var cc2 = c;
                d.Act(why == "Accepted" ? "Accepted" : "Accept",
                    BtnKind.Primary, ok, () => AskAccept(cc2), why);
            }
            else if (kind == 2)
            {
                var cc2 = c;
                // Drop is enabled only while ContractBoardOpen holds; the note passed with it says
                // where dropping works.
                d.Act("Drop (back to the board)", BtnKind.Secondary, ContractBoardOpen, () => AskDrop(cc2),
                    "Contracts can be dropped in the lobby and the shop.");
            }
        }

        // A team contract: shared goal + the shared stakes + the vote state.
        private void FillTeamDetail(DetailInfo d)
        {
            // Without a team contract definition the card is left empty.
            if (_tcDef == null) return;
            var td = _tcDef;
            var giver = ContractBoard.Giver(ContractBoard.TeamGiver(td.id));
            d.Type = "Team contract" + (giver != null ? " · " + giver.name : "");
            d.Name = td.name;
            d.NameColor = new Color(1f, 0.75f, 0.3f);
            // State 0 is the open vote, 1 accepted, 2 complete, 3 failed; any other value is shown
            // as declined.
            switch (_tcState)
            {
                case TeamContracts.Voting:
                    d.Status.Add(_tcVoted ? (UiStatus.Selected, "You've voted") : (UiStatus.Pending, "Waiting for your vote"));
                    break;
                case TeamContracts.Accepted:
                    d.Status.Add((UiStatus.Available, IsTeamParticipant() ? "Accepted - you're in" : "Accepted - not in it"));
                    break;
                case TeamContracts.Success:
                    d.Status.Add((UiStatus.Maxed, "Complete"));
                    break;
                case TeamContracts.Failed:
                    d.Status.Add((UiStatus.Locked, "Failed"));
                    break;
                default:
                    d.Status.Add((UiStatus.Locked, "Declined"));
                    break;
            }
            d.NowHead = "OBJECTIVE";
            d.Now = TeamContracts.Goal(td, _tcTarget)
                + (TeamHaulLine() != "" ? "\n<color=#ffd75a>" + TeamHaulLine() + "</color>" : "");
            d.NextHead = "REWARD";
            d.NextNote = TeamContracts.RewardText(td, _tcScale) + " (everyone in it)";
            d.NeedsHead = "STAKES AND THE VOTE";
            // The vote line appears only while voting: a board vote closes when the level starts,
            // otherwise the seconds left are shown, floored at 0 and rounded by {0:0}, so 11.6 s
            // reads "12s left".
            string voteLine = _tcState == TeamContracts.Voting
                ? "\n" + TeamVoteCount() + " · " + VoteRuleText()
                  + (_tcBoardVote ? " · closes when the level starts"
                      : string.Format(" · {0:0}s left", Mathf.Max(0f, _tcVoteEnd - Time.time))) : "";
            d.Needs = TeamContracts.LossText(td, _tcScale) + voteLine
                + (TeamVoters() != "" ? "\n" + TeamVoters() : "")
                + "\n<color=#9a9ca0>In a level you can also hold the call-out key to accept.</color>";
            if (_tcState == TeamContracts.Voting)
            {
                // Once the vote window closes the buttons become inert.
                bool voting = TeamVoting && !_tcVoted;
                // Both buttons share the "voting" flag and the "You've voted." note.
                d.Act("Vote accept", BtnKind.Primary, voting,
                    () => VoteTeam(true), "You've voted.");
                d.Act("Vote decline", BtnKind.Secondary, voting,
                    () => VoteTeam(false), "You've voted.");
            }
        }

        private void FillChainDetail(DetailInfo d, ChainDef ch)
        {
            // Chain state is read from the stored save data, not from a run passed in.
            var store = _store.Data;
            var giver = ContractBoard.Giver(ch.giver);
            bool active = store.chain == ch.id;
            bool done = store.chainsDone.Contains(ch.id);
            int rep = ContractBoard.Rep(store, ch.giver);
            d.Type = string.Format("Chain · {0} steps", ch.steps.Length) + (giver != null ? " · " + giver.name : "");
            d.Name = ch.name;
            d.NameColor = ContractBoard.GiverColor(ch.giver);
            // Status precedence is active step, then done, then rep 6 or more, then locked.
            if (active)
                d.Status.Add((UiStatus.Pending, string.Format("Step {0}/{1}", Mathf.Min(store.chainStep + 1, ch.steps.Length), ch.steps.Length)));
            else if (done) d.Status.Add((UiStatus.Maxed, "Done this run"));
            else if (rep >= 6) d.Status.Add((UiStatus.Available, store.chain != "" ? "After the current chain" : "Can be offered"));
            else d.Status.Add((UiStatus.Locked, string.Format("Needs reputation {0}", 6)));
            // On an active chain a used retry adds a second chip.
            if (active && store.chainRetried)
                d.Status.Add((UiStatus.Locked, "One failed step"));

            d.NowHead = "STEPS";
            var sb = new StringBuilder();
            for (int i = 0; i < ch.steps.Length; i++)
            {
                var st = ch.steps[i];
                // A done chain marks every step done; an active chain marks steps before chainStep
                // done and chainStep itself as now.
                string mark = (active && i < store.chainStep) || done ? "<color=#73ff66>[done]</color>"
                    : active && i == store.chainStep ? "<color=#ffd75a>[now]</color>" : "<color=#9a9ca0>[ ]</color>";
                // The current step notes whether an accepted contract belongs to this chain.
                string note = active && i == store.chainStep
                    ? (store.accepted.Exists(a => a.chain == ch.id)
                        ? " <color=#9a9ca0>(taken for the next level)</color>" : " <color=#9a9ca0>(on the board between levels)</color>")
                    : "";
                if (i > 0) sb.Append('\n');
                sb.Append(mark + " " + (i + 1) + ". " + st.desc + note);
            }
            d.Now = sb.ToString();
            d.NextHead = "FINAL REWARD";
            d.NextNote = ch.rewardDesc;
            // Active chains show the story so far; locked chains show the reputation rule; done
            // chains leave this section unset.
            d.NeedsHead = active ? "THE STORY SO FAR" : "NEEDS";
            if (active)
            {
                var sb2 = new StringBuilder();
                foreach (var line in store.chainStory)
                    sb2.Append("<i>\"" + line + "\"</i>\n");
                // The next-step line is skipped once chainStep has run past the last step.
                if (store.chainStep < ch.steps.Length)
                    sb2.Append("<color=#9a9ca0>Next:</color> <i>\"" + ch.steps[store.chainStep].line + "\"</i>\n");
                sb2.Append("<color=#9a9ca0>A step can fail once; a second failure ends the chain.</color>");
                d.Needs = sb2.ToString();
            }
            else if (!done)
                d.Needs = string.Format("Reputation {0} with {1} (you: {2}). Then it can be offered on a board (20% each board), one chain at a time.",
                    6, giver?.name ?? "its giver", rep);
        }

        private void FillGiverDetail(DetailInfo d, ContractGiverDef g)
        {
            // next is the reputation of the next tier, and 0 or less means no tier is left; the t
            // + 1 lookups below rely on that.
            int rep = ContractBoard.Rep(_store.Data, g.id);
            int t = ContractBoard.RepTier(rep);
            int next = ContractBoard.NextTierAt(rep);
            d.Type = "Contract giver · " + g.title;
            d.Name = g.name;
            d.NameColor = ContractBoard.GiverColor(g.id);
            // Tier 3 or more shows as complete, tiers 1 and 2 as available and tier 0 as locked.
            d.Status.Add((t >= 3 ? UiStatus.Complete : t > 0 ? UiStatus.Available : UiStatus.Locked, ContractBoard.RepTierNames[t]));
            d.Status.Add((UiStatus.Selected, string.Format("Reputation {0}/{1}", rep, 15)));
            d.NowHead = "WHAT THEY OFFER";
            d.Now = g.theme + "\n<color=#9a9ca0>Now:</color> " + ContractBoard.TierUnlock(t);
            d.NextHead = "NEXT TIER";
            d.NextNote = next > 0
                ? string.Format("{0} at {1} ({2} to go): {3}", ContractBoard.RepTierNames[t + 1], next, next - rep,
                    ContractBoard.TierUnlock(t + 1))
                : "Everything unlocked.";
            d.NeedsHead = "REPUTATION";
            d.Needs = "Yours, for this run: Easy +1, Hard +2 (rival, chain step and team contract +2 too), Brutal +3 on completion, -1 on a failure. New tiers show on the next board."
                + "\n\n<i><color=#c8c8c8>\""
                + ContractBoard.Line(g.offer, rep) + "\"</color></i>";
        }

        // Crew level + bonus ladder: reached bonuses, the next one, the rest.
        private void FillCrewDetail(DetailInfo d)
        {
            int lvl = RunShape.CrewLevel;
            // need 0 or less marks the top crew level and switches the chip to "Max crew level".
            var (cur, need) = RunShape.CrewProgress(RunShape.Cur.CrewXp);
            d.Type = "The crew · the whole team";
            d.Name = string.Format("Crew level {0}", lvl);
            d.NameColor = new Color(0.55f, 0.85f, 1f);
            d.Status.Add(need > 0
                ? (UiStatus.Pending, string.Format("{0}/{1} crew XP", cur, need))
                : (UiStatus.Maxed, "Max crew level"));
            d.NowHead = "BONUSES";
            var sb = new StringBuilder();
            for (int k = 2; k <= 10; k++)
            {
                string line = string.Format("{0}. {1}", k, RunShape.CrewBonus[k]);
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(k <= lvl ? "<color=#8cf2bf>" + line + "</color>"
                    : k == lvl + 1 ? "<color=#ffd75a><b>" + line + "</b></color> (next)"
                    : "<color=#9a9ca0>" + line + "</color>");
            }
            d.Now = sb.ToString();
            d.NeedsHead = "CREW XP";
            d.Needs = "Extractions, contracts, elites, bosses and milestones, for the whole team.";
        }

        // Read-only list of this run's finished contracts, newest first.
        private void FillHistoryDetail(DetailInfo d)
        {
            var hist = _store.Data.contractHistory;
            d.Type = "This run";
            d.Name = "Contract history";
            int passed = 0, failedN = 0;
            var sb = new StringBuilder();
            // The loop runs from the end of the list so the newest entry is printed first, and it
            // tallies the counts in the same pass.
            for (int i = hist.Count - 1; i >= 0; i--)
            {
                var h = hist[i];
                bool pass = h.result.StartsWith("Complete") || h.result.StartsWith("Chain");
                if (pass) passed++;
                else if (h.result == "Failed") failedN++;
                string head = pass ? "<color=#73ff66>" + h.result + "</color>"
                    : h.result == "Failed" ? "<color=#ff6152>Failed</color>"
                    : "<color=#9a9ca0>" + h.result + "</color>";
                // Kinds 2 and 3 show just the kind name; others add the tier name, with the tier
                // clamped to 0..2.
                string kind = h.kind == ContractKind.Rival || h.kind == ContractKind.Chain
                    ? ContractKind.Name(h.kind) : ContractKind.Name(h.kind) + ", " + ContractBoard.TierNames[Mathf.Clamp(h.tier, 0, 2)];
                if (sb.Length > 0) sb.Append("\n\n");
                // The level is shown as h.level plus one, and an unknown giver shows "?".
                sb.Append("<b>" + h.name + "</b>  " + head + "\n"
                    + "<color=#9a9ca0>" + string.Format("Level {0} · {1} · {2}", h.level + 1, kind, ContractBoard.Giver(h.giver)?.name ?? "?") + "</color>\n"
                    + h.reward);
            }
            d.Status.Add((UiStatus.Available, string.Format("{0} completed", passed)));
            if (failedN > 0) d.Status.Add((UiStatus.Locked, string.Format("{0} failed", failedN)));
            d.NowHead = "NEWEST FIRST";
            d.Now = sb.Length > 0 ? sb.ToString() : "No contracts finished yet.";
        }

        // Small badge: dark fill tinted toward the giver colour, a ring in
        // that colour and the giver's mark in white.
        private void GiverBadge(Rect r, string giverId)
        {
            var giver = ContractBoard.Giver(giverId);
            Color a = ContractBoard.GiverColor(giverId);
            Fill(r, Color.Lerp(new Color(0.05f, 0.05f, 0.06f, 0.95f), a, 0.35f));
            Border(r, a, 2f);
            string mono = giver?.mono ?? "?";
            // The bold body style is used when the badge is at least a body line plus 4 px tall,
            // otherwise the small centred style.
            var st = r.height >= LineH(_bodyB) + 4f ? _bodyCenterB : _smallCenter;
            ShadowLabel(new Rect(r.x, r.y + (r.height - LineH(st)) / 2f, r.width, LineH(st)),
                mono, st, Color.white, 1f);
        }

        /// <summary>
        /// Kinds 2 and 3 return the plain kind name; other kinds append the tier name wrapped in
        /// its tier colour, with the tier clamped to 0..2.
        /// </summary>
        private static string TierTag(ContractState c)
        {
            string kind = ContractKind.Name(c.kind).ToUpperInvariant();
            if (c.kind == ContractKind.Rival || c.kind == ContractKind.Chain) return kind;
            Color tc = ContractBoard.TierColors[Mathf.Clamp(c.tier, 0, 2)];
            return kind + "  ·  <color=#" + ColorUtility.ToHtmlStringRGB(tc) + ">"
                + ContractBoard.TierNames[Mathf.Clamp(c.tier, 0, 2)].ToUpperInvariant() + "</color>";
        }

        private string CardBody(ContractState c, bool withReward, bool full = false)
        {
            string body = ContractBoard.Objective(c);
            string bo = ContractBoard.BonusText(c);
            // A bonus line is added only when the contract has bonus text, with a met or missed
            // note from bonusState.
            if (bo != "")
            {
                string st = c.bonusState == 1 ? " <color=#73ff66>(met)</color>"
                    : c.bonusState == 2 ? " <color=#ff7a6b>(missed)</color>" : "";
                body += "\n<color=#ffd75a>BONUS</color> " + bo
                    + " (+50% " + Scrap.Short + ")" + st;
            }
            // The full form adds the chain line for kind 3 and the competition rules for kind 2;
            // withReward appends the reward line last.
            if (full && c.kind == ContractKind.Chain)
            {
                string ln = ContractBoard.ChainLine(c);
                if (ln != "") body += "\n<i><color=#c8c8c8>\"" + ln + "\"</color></i>";
            }
            if (full && c.kind == ContractKind.Rival)
                body += "\n<color=#9a9ca0>Everyone who takes it competes; best score wins (ties split, top 2 paid with 5+). Needs 2 entrants.</color>";
            if (withReward) body += "\n<color=#ffb21e>REWARD</color> " + ContractBoard.RewardText(c);
            return body;
        }

        // Flash after a change, 1.5 s long. k runs 1 -> 0.
        private bool CtFlashing(string uid, out float k)
        {
            // k stays 0 whenever no flash is running; 0.6 s after the flash started, k is 1 -
            // 0.6/1.5 = 0.6.
            k = 0;
            if (!_ctFlash.TryGetValue(uid, out float t0)) return false;
            float a = Time.unscaledTime - t0;
            if (a > 1.5f) return false;
            k = 1f - a / 1.5f;
            return true;
        }

        private string ProgressText(ContractState c)
        {
            // Contracts that are not of type "Board" show plain progress over target.
            if (c.type != "Board") return c.progress + "/" + c.target;
            float el = LevelElapsed;
            switch (c.obj)
            {
                case "speed": case "speedall":
                    {
                        // The target is in minutes; target 5 with 130 s elapsed leaves 170 s,
                        // shown as "2:50 left".
                        float left = Mathf.Max(0f, c.target * 60f - el);
                        return Mathf.FloorToInt(left / 60f)
                            + ":" + Mathf.FloorToInt(left % 60f).ToString("00") + " left";
                    }
                case "unscathed": return string.Format("{0}/{1} damage", c.progress, c.target);
                case "nodeath": return "nobody died";
                // Value objectives are shown as dollar amounts with thousands separators.
                case "value": case "strictvalue": case "cls.appraiser": case "cls.restorer": return string.Format("${0:N0} / ${1:N0}", c.progress, c.target);
            }
            // For objectives not matched above, kind 2 is judged at the end, and a "double" bonus
            // shows the doubled target beside progress.
            if (c.kind == ContractKind.Rival) return "judged at the end";
            return c.bonus == "double" ? string.Format("{0}/{1} (bonus {2})", c.progress, c.target, c.target * 2)
                                       : c.progress + "/" + c.target;
        }

        // Reward picker for a paid contract: one button per option. Returns
        // the picker's bottom edge plus a gap so the caller lays out the rest
        // below it.
        private float DrawRewardChoice(Rect area, ContractState c, int waiting)
        {
            // RewardTier(c) is passed to OptionText for each label and decides whether a module
            // pick opens the module picker.
            var opts = RewardChoices(c);
            int tier = RewardTier(c);
            string head = "REWARD WAITING: " + ContractBoard.Name(c).ToUpperInvariant()
                + (waiting > 1 ? string.Format("  (+{0} more)", waiting - 1) : "");
            float n = Mathf.Max(1, opts.Count);
            // Buttons share the inner width less 4 px gaps: 500 px with 3 options gives (500 - 16
            // - 8) / 3 ≈ 158.7 px each; Max(1, ...) keeps an empty list from dividing by zero.
            float bw = (area.width - 16f - (n - 1f) * 4f) / n;
            float lh = LineH(_bodyB);
            float ls = LineH(_smallLine);
            float H = 16f + lh + 4f + BtnH;
            var panel = new Rect(area.x, area.y, area.width, H);
            var gold = new Color(1f, 0.8f, 0.3f);
            Fill(panel, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.45f, 0.35f, 0.05f), 0.25f));
            // Unless Reduced is set, the border alpha pulses between 0.3 and 1.0 with a sine of
            // unscaled time.
            Border(panel, Reduced ? gold
                : new Color(1f, 0.8f, 0.3f, 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 3f)), 2f);
            float hw = TextW(head, _bodyB);
            float inner = panel.width - 16f;
            ShadowLabel(new Rect(panel.x + 8f, panel.y + 8f, inner, lh + 2f), Fit(head, _bodyB, inner),
                _bodyB, gold, 2f);
            // The hint is drawn only when it fits beside the header on the same line.
            if (hw + 16f + TextW("Choose one - the others are gone once you pick.", _smallLine) <= inner)
                Label(new Rect(panel.x + 8f + hw + 16f, panel.y + 8f + (lh - ls) / 2f, inner - hw - 16f, ls + 2f),
                    "Choose one - the others are gone once you pick.", _smallLine);
            float by = panel.yMax - 8f - BtnH;
            // With no options the highlight target is Rect.zero.
            NoticeHighlight("reward", panel, opts.Count > 0 ? new Rect(panel.x + 8f, by, bw, BtnH) : Rect.zero);
            for (int i = 0; i < opts.Count; i++)
            {
                string opt = opts[i];
                string t = ContractBoard.OptionText(opt, tier);
                var cc = c;
                var br = new Rect(panel.x + 8f + i * (bw + 4f), by, bw, BtnH);
                if (UBtn(br, Fit(t.ToUpperInvariant(), _btn, bw - 24f - TextW("> ", _btn)),
                    BtnKind.Secondary, true))
                {
                    // A module option at tier 2 or above opens the module picker and resets its
                    // scroll; any other pick asks for confirmation before TakeReward runs with the
                    // captured contract and option.
                    if (opt == "module" && tier >= 2) { _ctModulePick = c.uid; _ctScroll = Vector2.zero; }
                    else AskPurchase("TAKE THIS REWARD?",
                        t + "\n\nThe other option" + (opts.Count > 2 ? "s are" : " is") + " gone once you take it.",
                        () => TakeReward(cc, opt, ""));
                }
            }
            // The returned y is the panel bottom plus an 8 px gap.
            return area.y + H + 8f;
        }
    }
}
