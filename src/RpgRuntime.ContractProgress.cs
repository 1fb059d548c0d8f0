/*
 * Tracks board contracts during a level and applies the penalties of cursed gear. CEvOne turns
 * gameplay events into progress, completion or failure of open contracts. Completion marks the
 * contract done and sends a claim. Paid is the single payout path: it grants XP and reputation,
 * then either advances the story chain or queues a reward pick for TakeReward. Rival contracts are
 * settled by OnRivalResult instead. The curse half reads custom stat values through Curse each
 * tick in TickCurses, with level-start, kill and damage hooks feeding per-level state. Status 0 is
 * open, 1 done and 2 failed or void; bonusState 1 is met and 2 lost.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Gameplay events enter here. Key names the event and amount is a count or value. The
        /// meaning of a and b depends on the key: a is the object id for cls.mimic, the clean flag
        /// for valuable and the fast flag for revive, and b must reach 2 for rarecarry. The method
        /// does nothing outside a level, when no contracts exist, or when the contracts were rolled
        /// for a different level index.
        /// </summary>
        private void CEvOne(string key, float amount, int a, int b)
        {
            RunSave r = CtRun;
            if (!Game.InLevel() || r.contractLevel != RunInfo.LevelIndex || r.contracts.Count == 0)
                return;
            if (key == "kill")
            {
                float kt = Time.time;
                // Kill times form a 30-second sliding window that killburst reads. With kills at
                // 0, 10 and 35 s, the 0 s entry is dropped at 35 s (35 - 0 > 30), which leaves a
                // count of 2.
                _ctKillTimes.Add(kt);
                _ctKillTimes.RemoveAll(delegate(float t) { return kt - t > 30f; });
            }
            if (key == "cls.mimic")
            {
                // Each nonzero mimic id counts once, because _ctCopied rejects repeats. Forcing
                // amount to 1 makes the default branch step by exactly one.
                if (a == 0 || !_ctCopied.Add(a.ToString()))
                    return;
                amount = 1f;
            }
            bool dirty = false;
            // Loops over a snapshot, so changes to r.contracts made while handling a contract
            // cannot disturb the loop.
            foreach (ContractState c in r.contracts.ToArray())
            {
                if (c.type != "Board" || c.status != Contracts.Active)
                    continue;
                // These snapshots let the check after the switch tell whether anything changed and
                // the run needs saving.
                int preP = c.progress;
                int preB = c.bonusState;
                switch (key)
                {
                    case "kill":
                        if (c.obj == "kill") Step(c, 1);
                        else if (c.obj == "killburst")
                            c.progress = Mathf.Max(c.progress, Mathf.Min(c.target, _ctKillTimes.Count));
                        break;
                    case "elite":
                        if (c.obj == "elite" || c.obj == "trophy") Step(c, 1);
                        break;
                    case "boss":            // 2 credits
                        if (c.obj == "trophy") Step(c, 2);
                        break;
                    case "valuable":
                        // Value objectives step by the rounded amount, while the carry variants
                        // step by one per valuable. For example, amount 12000 with a == 1 steps
                        // value by 12000 and also satisfies bigclean. Amount 2500 steps value, but
                        // not cls.hauler, which needs at least 3000.
                        int credits = Mathf.RoundToInt(amount);
                        bool clean = a == 1;
                        if (c.obj == "value" || c.obj == "strictvalue") Step(c, credits);
                        else if (c.obj == "carry") Step(c, 1);
                        else if (c.obj == "cleancarry" && clean) Step(c, 1);
                        else if (c.obj == "rarecarry" && b >= 2) Step(c, 1);
                        else if (c.obj == "bigclean" && clean && amount >= 10000f) Step(c, 1);
                        else if (c.obj == "cls.hauler" && amount >= 3000f) Step(c, 1);
                        break;
                    case "broke":
                        // A bonusState of 2 means a flag bonus is lost for good. Strictvalue fails
                        // outright, and continue skips the completion check below for this
                        // contract.
                        if (c.bonus == "nobreak") c.bonusState = 2;
                        if (c.obj == "strictvalue") { FailContract(c, "a valuable broke"); dirty = true; continue; }
                        break;
                    case "damage":
                        if (c.bonus == "nodamage") c.bonusState = 2;
                        if (c.obj == "unscathed")
                        {
                            // Unscathed counts damage upward toward a failure limit, and every hit
                            // counts at least 1. With target 50, hits of 30 and 20 reach 50 and
                            // fail the contract; a hit of 0.3 still adds 1.
                            c.progress += Mathf.Max(1, Mathf.RoundToInt(amount));
                            if (c.progress >= c.target) { FailContract(c, "too much damage"); dirty = true; continue; }
                        }
                        break;
                    case "deathsave":
                        if (c.bonus == "nosave") c.bonusState = 2;
                        if (c.obj == "cls.survivor")
                            c.progress = Mathf.Min(c.target, c.progress + 1);
                        break;
                    case "death":
                        if (c.bonus == "nodeath") c.bonusState = 2;
                        // Any death fails both nodeath and speedall contracts.
                        if (c.obj == "nodeath" || c.obj == "speedall") { FailContract(c, "someone died"); dirty = true; continue; }
                        break;
                    case "revive":
                        if (c.obj == "revive")
                        {
                            // The fastrevive bonus is only set as met here. BonusMet later reads
                            // the 1 left behind.
                            if (a == 1 && c.bonus == "fastrevive") c.bonusState = 1;
                            Step(c, 1);
                        }
                        break;
                    default:
                        // Any other key advances an objective with the same name, by at least one
                        // step.
                        if (c.obj == key) Step(c, Mathf.Max(1, Mathf.RoundToInt(amount)));
                        break;
                }
                if (c.progress != preP || c.bonusState != preB) dirty = true;
                // EndType objectives never complete here. All others complete once progress
                // reaches Goal: with target 5 and the double bonus, that means 10.
                if (c.status == Contracts.Active && !EndType(c.obj) && c.progress >= Goal(c))
                    CompleteContract(c);
            }
            if (dirty)
                _store.MarkDirty();
        }
        // Double bonus: target is doubled
        private static int Goal(ContractState c) { return c.bonus == "double" ? c.target * 2 : c.target; }
        /// <summary>
        /// Clamps progress to Goal and treats a negative n as 0. With Goal 10 and progress 9,
        /// Step(c, 3) yields 10.
        /// </summary>
        private static void Step(ContractState c, int n)
        {
            c.progress = Mathf.Min(Goal(c), c.progress + Mathf.Max(0, n));
        }
        // judged at completion, from the saved flags / elapsed time
        private bool BonusMet(ContractState c)
        {
            // The within bonus needs doneAt to be set (not negative) and no later than bonusArg
            // units of 60 seconds. Flag bonuses count as met unless an event stored 2.
            switch (c.bonus)
            {
                case "": return false;
                case "within": return c.doneAt >= 0f && c.doneAt <= c.bonusArg * 60f;
                case "fastrevive": return c.bonusState == 1;
                case "double": return c.progress >= Goal(c);
                default: return c.bonusState != 2; // nodamage/nodeath/nobreak/nosave
            }
        }
        // Debug trace for contracts; only prints with ContractDebug = true
        private void CtTrace(string what)
        {
            // Messages carry milliseconds since startup and the frame number, so events from the
            // same frame can be told apart.
            if (Plugin.Cfg.ContractDebug.Value)
                Plugin.Log.LogInfo("[contracts] t=" + (Time.realtimeSinceStartup * 1000f).ToString("0")
                    + " ms (frame " + Time.frameCount + "): " + what);
        }
        private void CompleteContract(ContractState c)
        {
            // A contract that is already done or failed returns here, so repeated completion calls
            // do nothing.
            if (c.status != Contracts.Active)
                return;
            // A throw in the pop-up code must never silently kill the completion flow (status saved, reward lost).
            try { CompleteContractCore(c); }
            catch (Exception e) { Guard.Fail("contracts", e); }
        }
        private void CompleteContractCore(ContractState c)
        {
            CtTrace("complete " + c.id + " (" + c.uid + "): start");
            c.status = Contracts.Done;
            // doneAt must be set before BonusMet runs, because the within bonus compares against
            // it.
            c.doneAt = LevelElapsed;
            if (c.bonus != "")
                c.bonusState = BonusMet(c) ? 1 : 2;
            _ctFlash[c.uid] = Time.unscaledTime;
            ContractGiverDef g = ContractBoard.Giver(c.giver);
            // The giver's quote is picked by a stable hash of uid, so the same contract always
            // shows the same line.
            Notify(PopupKind.Contract, "Contract complete: " + ContractBoard.Name(c)
                + (c.bonusState == 1 ? " + bonus!" : "")
                + (g != null ? " - \"" + ContractBoard.Line(g.done, RunInfo.StableHash(c.uid)) + "\"" : ""), CtGood, "");
            MenuSound(UiSound.Confirm);
            if (Game.InLevel())
                TeamPlay.Add(TeamPlay.Ev.Contracts, 1f);
            _store.MarkDirty();
            // Stores the time a claim retry falls due, 10 s of unscaled time ahead, keyed by uid.
            // It is set before the claim goes out.
            _ctClaimRetry[c.uid] = Time.unscaledTime + 10f;
            CtTrace("complete " + c.id + ": marked done, pop-up shown, claim sent");
            SendClaim(c);
        }
        private void Paid(ContractState c, int scrap)
        {
            // The uid is added before PaidCore runs, so even if PaidCore throws, a later call for
            // the same contract is ignored rather than paying twice.
            if (!_ctPaid.Add(c.uid))
            {
                CtTrace("paid " + c.id + ": already paid, ignored");
                return;
            }
            try { PaidCore(c, scrap); }
            catch (Exception e) { Guard.Fail("contracts", e); }
        }
        private void PaidCore(ContractState c, int scrap)
        {
            RunSave r = CtRun;
            CtTrace(string.Format("paid {0}: {1} Scrap, {2} XP", c.id, scrap, c.rewardXp));
            GiveXp(c.rewardXp, null, "contract");
            Account.Count("contracts", 1);
            CtTrace("paid " + c.id + ": XP given");
            // Chain (kind 3) and rival (kind 2) contracts use reputation index 1; other kinds use
            // tier clamped to 0..2, so tier 5 reads index 2.
            ChangeRep(c.giver, ContractBoard.TierRep[c.kind == ContractKind.Chain || c.kind == ContractKind.Rival ? 1 : Mathf.Clamp(c.tier, 0, 2)], ContractBoard.Name(c));
            CtTrace("paid " + c.id + ": reputation done");
            // With scrap 0 and 120 XP, the text is just "120 XP"; the price part appears only when
            // scrap is positive.
            string rewardText = (scrap > 0 ? Scrap.Price(scrap) + " + " : "") + c.rewardXp + " XP";
            if (c.kind == ContractKind.Chain)            // a chain advance is the payout
            {
                AddHistory(c, "Complete", rewardText, scrap);
                AdvanceChain(c);
                CtTrace("paid " + c.id + ": chain advanced");
            }
            else
            {
                // The Contains check keeps a contract from being queued twice for a pick.
                if (!r.rewardQueue.Contains(c)) r.rewardQueue.Add(c);   // pick the contract reward at a safe moment
                AddHistory(c, "Complete", rewardText + " + pick waiting", scrap);
                Notify(PopupKind.Contract, "Reward waiting: choose it on the Contracts tab (" + MenuPrompt + ")", CtGold, "ctreward");
            }
            // In a level the save is deferred; elsewhere it is written immediately.
            if (Game.InLevel()) _store.MarkDirty(); else _store.SaveNow();
            CtTrace("paid " + c.id + ": done");
        }
        public void ChangeRep(string giver, int delta, string why)
        {
            // A zero change, or a run that is not ready, is ignored. If AddRep returns false,
            // nothing is logged or shown.
            if (delta == 0 || !RunReady) return;
            RunSave r = CtRun;
            int before = ContractBoard.Rep(r, giver);
            if (!ContractBoard.AddRep(r, giver, delta)) return;
            int after = ContractBoard.Rep(r, giver);
            string gn = ContractBoard.Giver(giver)?.name ?? giver;
            Plugin.Log.LogInfo("[rep] " + gn + ": " + before + " -> " + after + " (" + delta.ToString("+0;-0") + ", " + why + ").");
            _store.MarkDirty();
            // If the stored value did not move, for example because AddRep left it unchanged, no
            // pop-up appears.
            if (after == before) return;
            int next = ContractBoard.NextTierAt(after);
            // The pop-up shows the actual change rather than delta. Going from 3 to 5 with the
            // next tier at 10 reads "+2 reputation with X (5/10)". When NextTierAt returns 0 or
            // less, it shows ", max".
            Notify(PopupKind.Contract, (delta > 0 ? "+" : "") + (after - before) + " reputation with " + gn + " (" + after + (next > 0 ? "/" + next + ")" : ", max)"), delta > 0 ? ContractBoard.GiverColor(giver) : CtBad, "rep:" + giver);
            // Crossing a tier upward gives a banner and an unlock notice; dropping a tier
            // announces the unlock that is locked again.
            int oldTier = ContractBoard.RepTier(before), newTier = ContractBoard.RepTier(after);
            if (newTier > oldTier)
            {
                Banner(gn.ToUpperInvariant() + ": " + ContractBoard.RepTierNames[newTier].ToUpperInvariant(), ContractBoard.GiverColor(giver));
                Notify(PopupKind.Contract, gn + " now offers " + ContractBoard.TierUnlock(newTier) + " (from the next board)", CtGold, "");
            }
            else if (newTier < oldTier)
                Notify(PopupKind.Contract, gn + ": back to " + ContractBoard.RepTierNames[newTier] + " - " + ContractBoard.TierUnlock(oldTier) + " locked again", CtBad, "");
        }
        private void FailContract(ContractState c, string why)
        {
            // Only open contracts can fail, so events arriving after completion or a prior failure
            // return here.
            if (c.status != Contracts.Active)
                return;
            RunSave r = CtRun;
            c.status = Contracts.Failed;
            _ctFlash[c.uid] = Time.unscaledTime;
            ChangeRep(c.giver, -1, ContractBoard.Name(c));
            // fine: 15 % of reward, rounded
            if (c.giver == "auditor" && c.rewardScrap > 0)
            {
                // The fine is at least 1: a rewardScrap of 2 gives 0.3, which rounds to 0 and is
                // raised to 1, while 40 gives 6.
                int fine = Mathf.Max(1, Mathf.RoundToInt(c.rewardScrap * 0.15f));
                Net.SendContractFine(fine);
                Notify(PopupKind.Contract, "The Auditor fines you " + Scrap.Price(fine), CtBad, "auditor-fine");
            }
            ContractGiverDef g = ContractBoard.Giver(c.giver);
            Notify(PopupKind.Contract, "Contract failed: " + ContractBoard.Name(c) + " (" + why + ")"
                + (g != null ? " - \"" + ContractBoard.Line(g.fail, RunInfo.StableHash(c.uid)) + "\"" : ""), CtBad, "");
            MenuSound(UiSound.Error);
            AddHistory(c, "Failed", why);
            // chain: one retry per chain; after that the chain ends
            if (c.kind == ContractKind.Chain && r.chain == c.chain)
            {
                if (!r.chainRetried)
                {
                    r.chainRetried = true;
                    Notify(PopupKind.Contract, "Chain step failed - it can be retried once on a later board", CtGold, "");
                }
                else
                {
                    // After the second failure the chain is recorded as done and all active-chain
                    // fields are cleared.
                    r.chainsDone.Add(r.chain);
                    r.chainStory.Add("(The chain ended after a second failure.)");
                    Notify(PopupKind.Contract, "Chain ended: " + ContractBoard.Chain(r.chain)?.name, CtBad, "");
                    r.chain = "";
                    r.chainStep = 0;
                    r.chainRetried = false;
                }
            }
            _store.MarkDirty();
        }
        // Host result: 0 void, 2 a rival won, anything else won.
        public void OnRivalResult(string id, int result, int scrap, string standing)
        {
            // Only an open rival contract with this id matches. Unknown ids and contracts already
            // settled are ignored, so repeated results do nothing.
            ContractState c = CtRun.contracts.Find(delegate(ContractState x) { return x.type == "Board" && x.kind == ContractKind.Rival && x.id == id && x.status == Contracts.Active; });
            if (c == null)
                return;
            if (standing != "")
                Notify(PopupKind.Contract, ContractBoard.Name(c) + ": " + standing, CtGold, "");
            if (result == 0)
            {
                // A void result sets status 2 directly and skips FailContract, so there is no
                // reputation loss, fine or failure notice.
                c.status = Contracts.Failed;
                AddHistory(c, "Void", "no rivals");
                _store.MarkDirty();
                return;
            }
            if (result == 2)
            {
                // A rival win goes through FailContract, which applies the reputation loss and any
                // Auditor fine.
                FailContract(c, "a rival won");
                return;
            }
            // The contract is marked done and claimed before Paid, whose _ctPaid check still
            // prevents a second payout.
            c.status = Contracts.Done;
            c.claimed = true;
            c.doneAt = LevelElapsed;
            _ctFlash[c.uid] = Time.unscaledTime;
            Banner("RIVAL CONTRACT WON: " + ContractBoard.Name(c).ToUpperInvariant(), CtGood);
            MenuSound(UiSound.Confirm);
            Paid(c, scrap);
        }
        private void AddHistory(ContractState c, string result, string reward, int scrap = 0)
        {
            List<ContractHistory> h = CtRun.contractHistory;
            // History is keyed by uid, so a later result for the same contract overwrites its
            // entry instead of adding one.
            ContractHistory e = h.Find(delegate(ContractHistory x) { return x.uid == c.uid; });
            if (e == null) { e = new ContractHistory(); e.uid = c.uid; h.Add(e); }
            e.name = ContractBoard.Name(c);
            e.giver = c.giver;
            e.kind = c.kind;
            e.tier = c.tier;
            e.level = c.level;
            e.result = result;
            e.reward = reward;
            e.scrap = scrap;
            // Each call adds at most one entry, so removing the oldest once keeps the list at 60
            // or fewer.
            if (h.Count > 60) h.RemoveAt(0);
        }
        private void AdvanceChain(ContractState c)
        {
            RunSave r = CtRun;
            ChainDef ch = ContractBoard.Chain(c.chain);
            // An unknown chain id gives no advance at all.
            if (ch == null) return;
            if (r.chain == "") r.chain = ch.id;
            string line = ContractBoard.ChainLine(c);
            if (line != "") r.chainStory.Add(line);
            // The next step is taken from the contract's own chainStep. For a 3-step chain,
            // finishing step 1 sets 2, which is below 3, so the "step 2/3" notice appears;
            // finishing step 2 sets 3 and completes the chain.
            r.chainStep = c.chainStep + 1;
            r.chainRetried = false;
            if (r.chainStep < ch.steps.Length)
            {
                Notify(PopupKind.Contract, ch.name + ": step " + r.chainStep + "/" + ch.steps.Length + " done - the next one is on the next board", ContractBoard.GiverColor(ch.giver));
                return;
            }
            r.chainsDone.Add(ch.id);
            r.chain = "";
            r.chainStep = 0;
            Banner("CHAIN COMPLETE: " + ch.name.ToUpperInvariant(), CtGold, 6f);
            MenuSound(UiSound.Confirm);
            GiveChainReward(ch);
            AddHistory(c, "Chain complete", ch.rewardDesc);
            Account.Count("chains", 1);
        }
        private void GiveChainReward(ChainDef ch)
        {
            RunSave r = CtRun;
            // A fresh unseeded generator is made on each call.
            System.Random rg = new System.Random();
            GearItem g = null;
            switch (ch.reward)
            {
                case "setpiece":                      // a set piece: the wishlisted set if there is one
                    // A wishlist entry of "s:" followed by a known set id fixes the set; otherwise
                    // MakeSetPiece picks one.
                    string setId = r.wishlist.StartsWith("s:", StringComparison.Ordinal) && GearSets.Get(r.wishlist.Substring(2)) != null ? r.wishlist.Substring(2) : "";
                    g = Gear.RollExact(rg, Mathf.Min(3, Gear.MaxRarity), null, false);
                    if (setId != "")
                        g.set = setId;
                    else
                        GearSets.MakeSetPiece(g, rg);
                    break;
                case "weaponunique":                  // named weapon; if none exist, explorable fallback
                    List<string> weapons = new List<string>();
                    foreach (UniqueDef u in Plugin.Rpg.uniques)
                        if (u.slot == "weapon")
                            weapons.Add(u.name);
                    // If no weapon unique is defined, or MakeUnique returns null, an explorable
                    // weapon of the highest rarity is rolled instead.
                    g = weapons.Count > 0 ? ShopX.MakeUnique(rg, weapons[rg.Next(weapons.Count)]) : null;
                    if (g == null)
                        g = Gear.RollExact(rg, Gear.MaxRarity, "weapon", true);         // no unique yet: explorable weapon
                    break;
                case "bond":                          // "the Insurer's bond" unique; fallback explorable plating
                    g = ShopX.MakeUnique(rg, "Insurer's Bond") ?? Gear.RollExact(rg, Gear.MaxRarity, "plating", true);
                    break;
                case "servos":
                    g = Gear.RollExact(rg, Mathf.Min(3, Gear.MaxRarity), "servos", false);
                    // The servos reward also grants 60 shop reputation.
                    AddShopRep(60);
                    break;
                default:
                    break;
            }
            // An unrecognised reward id leaves g null, so nothing is given.
            if (g != null)
            {
                g.freeValue = SalvageCalc.Gross(g);        // chain prizes are free goods
                GiveGear(g, ch.name);
            }
        }
        private void AddShopRep(int amount)
        {
            // The tier is read before and after the change, and the unlock notice only appears on
            // a rise.
            int before = ShopTier;
            CtRun.shopRep += Mathf.Max(0, amount);
            int after = ShopTier;
            Notify(PopupKind.Other, "+" + amount + " shop reputation", new Color(1f, 0.74f, 0.22f));
            if (after > before)
                Notify(PopupKind.Other, "Shop reputation: " + ShopX.TierNames[after] + "! Unlocked " + ShopX.TierUnlocks[after], new Color(1f, 0.85f, 0.35f));
        }
        public List<string> RewardChoices(ContractState c)
        {
            // The choices depend on the current reputation with the contract's giver.
            return ContractBoard.RewardOptions(c, ContractBoard.Rep(CtRun, c.giver));
        }
        public static int RewardTier(ContractState c)
        {
            return c.kind == ContractKind.Rival ? 1 : Mathf.Clamp(c.tier, 0, 2);     // rivals pay like NORMAL
        }
        public void TakeReward(ContractState c, string opt, string moduleId)
        {
            RunSave r = CtRun;
            // Only queued contracts can be taken. An unknown opt returns before the removal below,
            // leaving the pick waiting.
            if (!r.rewardQueue.Contains(c))
                return;
            int t = RewardTier(c);
            switch (opt)
            {
                // Gear rarity is one above the reward tier, capped: tier 2 gives rarity 3 when
                // MaxRarity allows it.
                case "gear": FindGear(Mathf.Min(Gear.MaxRarity, t + 1), "contract reward"); break;
                case "parts": AddParts(ContractBoard.PartsFor(t), "contract reward"); break;
                case "module":
                    // A chosen module needs tier 2 or more and a valid id; anything else falls
                    // back to a random module drop.
                    if (t >= 2 && GearX.Module(moduleId) != null) AddModule(moduleId, "contract reward");   // elite only
                    else RollModuleDrop(100, "contract reward");
                    break;
                case "rep": AddShopRep(ContractBoard.RepFor(t)); break;
                default: return;
            }
            r.rewardQueue.Remove(c);
            ContractHistory h = r.contractHistory.Find(delegate(ContractHistory x) { return x.uid == c.uid; });
            // The placeholder text "pick waiting" in the history entry is replaced by the chosen
            // option's text.
            if (h != null) h.reward = h.reward.Replace("pick waiting", ContractBoard.OptionText(opt, t));
            _ctModulePick = "";
            MenuSound(UiSound.Confirm);
            _statsDirty = true;
            _store.SaveNow();
        }

        private static string CurseKey(string id)
        {
            string k;
            // Each built key string is cached in CurseKeys, so later calls look it up instead of
            // rebuilding it.
            if (!CurseKeys.TryGetValue(id, out k)) CurseKeys[id] = k = "gear.cursed." + id;
            return k;
        }
        /// <summary>
        /// A positive value means the curse is active. Most effects scale with the value clamped to
        /// 0..1.
        /// </summary>
        public float Curse(string id) { return _stats.Custom(CurseKey(id)); }
        public static bool CurseBlocksKey(InputKey k)
        {
            // While CurseInputBypass is set, nothing is blocked, so TickCurses can still read the
            // real jump press.
            if (CurseInputBypass) return false;
            return (k == InputKey.Jump && _curseNoJump) || (k == InputKey.Crouch && _curseNoCrouch);
        }
        private void TickCurses(PlayerAvatar local)
        {
            float t = Time.time;
            bool alive = Game.InLevel() && Game.IsAlive(local);
            // Both flags are recomputed every tick and are false when dead or out of a level,
            // which unblocks input.
            _curseNoJump = alive && Curse("rift") > 0f;
            _curseNoCrouch = alive && Curse("hangman") > 0f;
            if (!alive) return;
            // Hunger: +5 weapon damage per stack, at most 5 stacks
            if (_hungerStacks > 0 && Curse("hunger") > 0f)
                _stats.AddDyn(Stat.WeaponDamage, 5f * Mathf.Min(_hungerStacks, 5));
            // The checks below run at most once every 0.1 s.
            if (t >= _nextCurseSlow)
            {
                _nextCurseSlow = t + 0.1f;
                _curseHolding = Game.IsHoldingSomething();
                // The grab ban lasts until _noGrabUntil. Only held objects carrying a
                // ValuableObject are released.
                if (t < _noGrabUntil && _curseHolding)      // Overkill Relay curse: hands shaking
                {
                    // release the valuable only
                    PhysGrabber grb = PhysGrabber.instance;
                    PhysGrabObject held = grb != null ? Game.Get<PhysGrabObject>(grb, "grabbedPhysGrabObject") : null;
                    if (grb != null && held != null && held.GetComponent<ValuableObject>() != null && held.photonView != null)
                    {
                        grb.ReleaseObject(held.photonView.ViewID, 0.2f);
                        // The toast shows once per ban window, because OnCurseNotice clears
                        // _noGrabToast when a new ban arrives.
                        if (!_noGrabToast) { _noGrabToast = true; Toast("Overkill Relay: your hands are shaking", Cursed.Text); }
                    }
                }
                // Spore Collar strongest nearby parasite: XP -15 % within 10 m
                _parasiteMult = 1f;
                foreach (PlayerAvatar op in Game.Players())
                {
                    if (op == null || op == local || !Game.IsAlive(op)) continue;
                    float para = ClassStats.Get(op, "gear.cursed.parasite");
                    // A squared distance of 100 is 10 m. Minimum takes the strongest nearby
                    // parasite rather than stacking them: para 0.5 gives 0.925.
                    if (para > 0f && (op.transform.position - local.transform.position).sqrMagnitude <= 100f)
                        _parasiteMult = Mathf.Min(_parasiteMult, 1f - 0.15f * Mathf.Clamp01(para));
                }
                // Hollow Plating: cut health in half once a level; current health may not exceed the cut
                float curseHollow = Curse("hollow");
                // The cut happens once per level index and only after _hollowAt, which level start
                // sets 3 s ahead. With max health 100 and hollow 1 the cap is 50: health 80 is set
                // to 50, and health 40 is left alone.
                if (curseHollow > 0f && _hollowLevel != RunInfo.LevelIndex && _hollowAt > 0f && t >= _hollowAt && local.playerHealth != null)
                {
                    _hollowLevel = RunInfo.LevelIndex;
                    PlayerHealth lh = local.playerHealth;
                    int fullCurse = Game.MaxHealth(lh);
                    int cur = Game.Health(lh);
                    int cap2 = Mathf.Max(1, Mathf.RoundToInt(fullCurse * (1f - 0.5f * Mathf.Clamp01(curseHollow))));
                    if (cur > cap2) { SetHealthDirect(local, cap2); Toast("Hollow Plating: half health this level", Cursed.Text); }
                }
            }
            // Overdrive Gauntlets: EnergyCurrent refund loss while holding something
            float od = Curse("overdrive");
            PlayerController pc = PlayerController.instance;
            if (od > 0f && _curseHolding && pc != null)
            {
                float curEn = Game.Get<float>(pc, "EnergyCurrent", 0f);
                // Only energy gains are scaled. With a last value of 10, a current value of 14 and
                // od 0.5, the energy is set to 12. A last value of -1 means there is no baseline
                // yet.
                if (_odLastEnergy >= 0f && curEn > _odLastEnergy)
                {
                    curEn = _odLastEnergy + (curEn - _odLastEnergy) * (1f - Mathf.Clamp01(od));
                    Game.Set<float>(pc, "EnergyCurrent", curEn);
                }
                _odLastEnergy = curEn;
            }
            else _odLastEnergy = -1f;
            // Rift Striders: binding dash replaces normal jump; 4 s reuse delay
            if (_curseNoJump && !_menuOpen && pc != null)
            {
                bool jumpDown = false;
                CurseInputBypass = true;
                // The bypass flag is raised only around InputDown, and finally lowers it even if
                // the call throws.
                try { jumpDown = SemiFunc.InputDown(InputKey.Jump); } catch { } finally { CurseInputBypass = false; }
                if (jumpDown && t >= _riftReadyAt)
                    RiftDash(local, pc);
            }
        }

        private void RiftDash(PlayerAvatar local, PlayerController pc)
        {
            // dash along travel/look forward: real velocity when moving, else camera forward (flat)
            Vector3 dir = Vector3.zero;
            Rigidbody rb = Game.Get<Rigidbody>(pc, "rb");
            if (rb != null)
            {
                Vector3 v = rb.linearVelocity;
                v.y = 0f;
                // A squared speed above 1.5 (about 1.22 units/s) counts as moving.
                if (v.sqrMagnitude > 1.5f) dir = v.normalized;
            }
            if (dir == Vector3.zero)
            {
                Camera cam = Camera.main;
                dir = cam != null ? cam.transform.forward : local.transform.forward;
                dir.y = 0f;
                // If the flattened camera forward is near zero, such as when looking straight up,
                // the avatar's forward is used.
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : local.transform.forward;
            }
            try { pc.MoveForce(dir, 14f, 0.42f); }
            catch (Exception e) { Game.WarnOnce("Rift Striders dash failed: " + e.GetBaseException().Message); return; }
            // The 4 s delay starts only after MoveForce succeeds, so a failed dash does not start
            // it.
            _riftReadyAt = Time.time + 4f;
            if (!ReducedMotion) ClassFx.Show(local.transform.position, 0.8f, 0.6f, Cursed.Frame);
        }
        private void CursesOnLevelStart()
        {
            // _hollowLevel is not cleared here, because the per-level check compares it against
            // the level index.
            _hungerStacks = 0;
            _noGrabUntil = 0f;
            _riftReadyAt = 0f;
            _odLastEnergy = -1f;
            _noGrabToast = false;
            _hollowAt = Time.time + 3f;      // cut lands 3 s in
            _nextCombatSend = 0f;
        }
        // Hungering Edge: one stack per kill, 5 stacks at most
        private void CursesOnKill()
        {
            if (Curse("hunger") > 0f && _hungerStacks < 5)
            {
                _hungerStacks++;
                _nextCombatSend = 0f;
            }
        }
        /// <summary>
        /// Refreshed every 0.1 s in TickCurses; 1 means no XP penalty.
        /// </summary>
        private float ParasiteXpMult { get { return _parasiteMult; } }
        // Hollow Plating also halves healing of the local player
        public float CurseHealMult(PlayerHealth ph)
        {
            PlayerAvatar local = Game.LocalPlayer();
            // Only the local player's own health is affected; anyone else gets 1.
            if (local == null || local.playerHealth != ph) return 1f;
            float hollow = Curse("hollow");
            // This is written as not-greater rather than less-or-equal, so NaN also counts as
            // inactive. Hollow 0.6 gives 0.7.
            if (!(hollow > 0f)) return 1f;
            return 1f - 0.5f * Mathf.Clamp01(hollow);
        }
        public void NoteHurtSource(int index) { _hurtSource = index; }
        private bool CurseNoFall(PlayerAvatar local)
        {
            // True only when the stored hurt source is below zero, Hangman is active and the
            // player is tumbling.
            return _hurtSource < 0 && Curse("hangman") > 0f && Game.Get<bool>(local, "isTumbling", false);
        }
        /// <summary>
        /// Thorns 0.3 gives 0.7, and thorns 1 or more gives 0.
        /// </summary>
        private float CurseDodgeMult { get { return 1f - Mathf.Clamp01(Curse("thorns")); } }
        public void CurseAfterHurt(Component enemy, int viewId, int damage)
        {
            // Reflections are limited to one per 0.25 s. A hit for 10 reflects 20.
            if (damage <= 0 || enemy == null || Curse("thorns") <= 0f || Time.time - _lastThorns < 0.25f) return;
            _lastThorns = Time.time;
            PlayerAvatar local = Game.LocalPlayer();
            if (local == null) return;
            // The health component is searched on the enemy itself, then its parents, then its
            // children.
            EnemyHealth eh = enemy.GetComponent<EnemyHealth>() ?? enemy.GetComponentInParent<EnemyHealth>() ?? enemy.GetComponentInChildren<EnemyHealth>();
            // The host, or a single-player game, applies the reflection directly. A client sends
            // it by view id, and a view id of 0 drops it.
            if (Game.IsMaster() || !Game.IsMultiplayer())
            {
                if (eh != null) ClassHost.Instance?.HostThorns(local, eh, damage * 2f);
            }
            else if (viewId != 0)
                Net.SendClassAction(ClassHost.Act.CurseThorns, local.transform.position, new float[] { damage * 2f }, viewId);
        }
        // Martyrs Yoke: 35 % of a wound goes to the first living ally with the yoke within 6 m.
        private int CurseMartyr(PlayerAvatar local, int damage)
        {
            // Damage of 1 or less is never shared. Only the first ally in range takes a share.
            if (damage <= 1) return damage;
            foreach (PlayerAvatar op in Game.Players())
            {
                if (op == null || op == local || !Game.IsAlive(op) || ClassStats.Get(op, "gear.cursed.martyr") <= 0f) continue;
                // A squared distance of 36 is 6 m.
                if ((op.transform.position - local.transform.position).sqrMagnitude > 36f) continue;
                // Damage 20 shares 7 and the local player takes 13. Damage 2 shares 1, and the
                // floor of 1 keeps the local player taking 1.
                int share = Mathf.RoundToInt(damage * 0.35f);
                if (share <= 0) return damage;
                Net.SendClassAction(ClassHost.Act.CurseMartyr, local.transform.position, new float[] { share }, Game.ActorNumber(op));
                return Mathf.Max(1, damage - share);
            }
            return damage;
        }

        private void OnCurseNotice(Notice kind, float value, string text)
        {
            switch (kind)
            {
                case Notice.CurseHurt:            // "floor|...": curse health loss
                {
                    int bar = text.IndexOf('|');
                    // Text "12|x" gives a floor of 12. Text with no bar, or with the bar first,
                    // gives 0.
                    int floor = bar > 0 && int.TryParse(text.Substring(0, bar), out int fl) ? fl : 0;
                    CurseHurt(value, floor);
                    break;
                }
                case Notice.CurseState:
                    // The ban length is clamped to 0..5 s, and clearing the toast flag lets the
                    // next ban announce itself again.
                    if (text == "nograb") { _noGrabUntil = Time.time + Mathf.Clamp(value, 0f, 5f); _noGrabToast = false; }
                    else if (text == "starving") Toast("Hungering Edge is starving: hit something", Cursed.Text);
                    break;
                case Notice.CursedDrop:
                    OnCursedDrop(text);
                    break;
            }
        }
        // Entropy Ring: health loss with fractions carried over, kept above the floor;
        // Death Save can turn the decisive hit survivable.
        private void CurseHurt(float amount, int floor)
        {
            PlayerAvatar local = Game.LocalPlayer();
            PlayerHealth ph = local != null ? local.playerHealth : null;
            if (local == null || ph == null || !Game.IsAlive(local) || !Game.InLevel()) return;
            // The accumulator is capped at 200, and only whole points are applied. For example,
            // 0.4 plus 0.9 applies 1 and keeps 0.3.
            _curseHurtAcc = Mathf.Min(_curseHurtAcc + Mathf.Clamp(amount, 0f, 200f), 200f);
            int whole = Mathf.FloorToInt(_curseHurtAcc);
            if (whole <= 0) return;
            _curseHurtAcc -= whole;
            int health = Game.Health(ph);
            // Loss stops at the floor: at health 20 with floor 18, a loss of 5 becomes 2, and at
            // or below the floor nothing is lost.
            if (floor > 0) whole = Mathf.Min(whole, health - floor);
            if (whole <= 0) return;
            // If a death save succeeds on a killing loss, the player is left at 1 health.
            if (health - whole <= 0 && TryDeathSave("curse")) whole = health - 1;
            if (whole <= 0) return;
            SelfHurt(ph, whole);
        }
    }
}
