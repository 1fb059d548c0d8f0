/*
 * Runs the contract side of a run and the cursed-gear effects on the local player. Reputation
 * changes produce tier banners and popups. Contract failures and rival results update status and
 * history and can advance or end a chain, and queued reward picks are paid out on request. The
 * curse half gates jump and crouch input, applies throttled per-tick effects, accumulates curse
 * damage and resolves death saves, including lethal falls. Nearly every method reads or writes the
 * shared run save (CtRun or _store.Data) and flags the store dirty or saves it afterwards.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Applies a reputation delta for one giver and reports it. A zero delta or a run that is
        /// not ready does nothing, and a false return from AddRep aborts before any log or save.
        /// Before and after are read separately because the stored value can move by less than
        /// delta, or not at all. The popups therefore show after - before rather than delta.
        /// </summary>
        public void ChangeRep(string giver, int delta, string why)
        {
            if (delta == 0 || !RunReady)
            {
                return;
            }

            RunSave run = CtRun;
            int before = ContractBoard.Rep(run, giver);
            if (!ContractBoard.AddRep(run, giver, delta))
            {
                return;
            }

            int after = ContractBoard.Rep(run, giver);
            string giverName = ContractBoard.Giver(giver)?.name ?? giver;
            // The {3:+0;-0} format prints delta with an explicit sign, e.g. 2 becomes "+2" and -1
            // stays "-1".
            Plugin.Log.LogInfo(string.Format("[rep] {0}: {1} -> {2} ({3:+0;-0}, {4}).", giverName, before, after, delta, why));
            _store.MarkDirty();
            // AddRep can succeed without changing the value. That case is still logged and saved,
            // but it gets no popup or tier check.
            if (after == before)
            {
                return;
            }

            // A positive NextTierAt means another tier exists. For example, before 3, after 5 and
            // nextAt 8 show "+2 reputation with X (5/8)", while a non-positive value prints ",
            // max)". Only gains get a "+" prefix because after - before already carries the minus
            // sign. The "rep:"+giver tag is passed to Notify together with the popup.
            int nextAt = ContractBoard.NextTierAt(after);
            Notify(PopupKind.Contract,
                string.Format("{0}{1} reputation with {2} ({3}", delta > 0 ? "+" : "", after - before, giverName, after) +
                (nextAt > 0 ? string.Format("/{0})", nextAt) : ", max)"),
                delta > 0 ? ContractBoard.GiverColor(giver) : CtBad, "rep:" + giver);

            // Tiers are derived from the raw values. Crossing upward shows a banner plus the new
            // tier's unlock and returns. Crossing downward names the unlock of the tier that was
            // lost. Staying in the same tier only gets the count popup above.
            int oldTier = ContractBoard.RepTier(before);
            int newTier = ContractBoard.RepTier(after);
            if (newTier > oldTier)
            {
                Banner(giverName.ToUpperInvariant() + ": " + ContractBoard.RepTierNames[newTier].ToUpperInvariant(), ContractBoard.GiverColor(giver), 4f);
                Notify(PopupKind.Contract, giverName + " now offers " + ContractBoard.TierUnlock(newTier) + " (from the next board)", CtGold, "");
                return;
            }

            if (newTier < oldTier)
            {
                Notify(PopupKind.Contract, giverName + ": back to " + ContractBoard.RepTierNames[newTier] + " - " + ContractBoard.TierUnlock(oldTier) + " locked again", CtBad, "");
            }
        }

        /// <summary>
        /// Fails a contract only while it is Active, so a repeated call for the same contract is a
        /// no-op. Each failure costs one reputation with its giver and records history.
        /// </summary>
        private void FailContract(ContractState c, string why)
        {
            if (c.status != Contracts.Active)
            {
                return;
            }

            RunSave run = CtRun;
            c.status = Contracts.Failed;
            _ctFlash[c.uid] = Time.unscaledTime;
            ChangeRep(c.giver, -1, ContractBoard.Name(c));
            // The Auditor's fine is 15% of the reward scrap, rounded and never below 1. For
            // example, a reward of 40 gives a fine of 6, and a reward of 3 gives 0.45, which
            // rounds to 0 and is raised to 1.
            if (c.giver == "auditor" && c.rewardScrap > 0)
            {
                int fine = Mathf.Max(1, Mathf.RoundToInt(c.rewardScrap * 0.15f));
                Net.SendContractFine(fine);
                Notify(PopupKind.Contract, "The Auditor fines you " + Scrap.Price(fine), CtBad, "auditor-fine");
            }

            ContractGiverDef giverDef = ContractBoard.Giver(c.giver);
            // The giver's failure line is chosen with a stable hash of the contract uid, so the
            // selector depends on the contract and not on a fresh random draw. Givers without a
            // definition get no quoted line.
            Notify(PopupKind.Contract,
                "Contract failed: " + ContractBoard.Name(c) + " (" + why + ")" +
                (giverDef != null ? " - \"" + ContractBoard.Line(giverDef.fail, RunInfo.StableHash(c.uid)) + "\"" : ""),
                CtBad, "");
            MenuSound(UiSound.Error);
            AddHistory(c, "Failed", why);
            // Chain handling applies only when the failed contract belongs to the chain currently
            // running. The first failure only sets chainRetried. A second failure records the
            // chain as done, appends a story note, and clears chain, step and retry flag so no
            // chain is active.
            if (c.kind == ContractKind.Chain && run.chain == c.chain)
            {
                if (!run.chainRetried)
                {
                    run.chainRetried = true;
                    Notify(PopupKind.Contract, "Chain step failed - it can be retried once on a later board", CtGold, "");
                }
                else
                {
                    run.chainsDone.Add(run.chain);
                    run.chainStory.Add("(The chain ended after a second failure.)");
                    Notify(PopupKind.Contract, "Chain ended: " + ContractBoard.Chain(run.chain)?.name, CtBad, "");
                    run.chain = "";
                    run.chainStep = 0;
                    run.chainRetried = false;
                }
            }

            _store.MarkDirty();
        }

        /// <summary>
        /// Applies a rival outcome to the single active board rival contract with this id. Unknown
        /// or already settled ids are ignored. Result 0 voids the contract as Failed with no
        /// reputation loss and no failure popup. Result 2 goes through FailContract, which costs
        /// reputation. Any other value counts as a win and is paid with the scrap passed in.
        /// </summary>
        public void OnRivalResult(string id, int result, int scrap, string standing)
        {
            ContractState contract = CtRun.contracts.Find(x => x.type == "Board" && x.kind == ContractKind.Rival && x.id == id && x.status == Contracts.Active);
            if (contract == null)
            {
                return;
            }

            // An empty standing string means there is nothing to announce.
            if (standing != "")
            {
                Notify(PopupKind.Contract, ContractBoard.Name(contract) + ": " + standing, CtGold, "");
            }

            if (result == 0)
            {
                contract.status = Contracts.Failed;
                AddHistory(contract, "Void", "no rivals");
                _store.MarkDirty();
                return;
            }

            if (result == 2)
            {
                FailContract(contract, "a rival won");
                return;
            }

            // A win marks the contract Done and already claimed, stamps the level time, and pays
            // out directly through Paid instead of waiting for a claim step.
            contract.status = Contracts.Done;
            contract.claimed = true;
            contract.doneAt = LevelElapsed;
            _ctFlash[contract.uid] = Time.unscaledTime;
            Banner("RIVAL CONTRACT WON: " + ContractBoard.Name(contract).ToUpperInvariant(), CtGood, 4f);
            MenuSound(UiSound.Confirm);
            Paid(contract, scrap);
        }

        /// <summary>
        /// Upserts the history entry keyed by contract uid, so later calls, such as a failure after
        /// an earlier record, overwrite the result instead of adding a duplicate. The list is held
        /// near 60 entries by dropping the oldest one, at index 0, once per call.
        /// </summary>
        private void AddHistory(ContractState c, string result, string reward)
        {
            List<ContractHistory> history = CtRun.contractHistory;
            ContractHistory entry = history.Find(x => x.uid == c.uid);
            if (entry == null)
            {
                entry = new ContractHistory { uid = c.uid };
                history.Add(entry);
            }

            entry.name = ContractBoard.Name(c);
            entry.giver = c.giver;
            entry.kind = c.kind;
            entry.tier = c.tier;
            entry.level = c.level;
            entry.result = result;
            entry.reward = reward;
            if (history.Count > 60)
            {
                history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Records a completed chain step. If no chain is running, this contract's chain becomes
        /// the running one. The step count is derived from the contract's own chainStep + 1, not by
        /// incrementing the run field, and the retry allowance is restored.
        /// </summary>
        private void AdvanceChain(ContractState c)
        {
            RunSave run = CtRun;
            ChainDef chain = ContractBoard.Chain(c.chain);
            if (chain == null)
            {
                return;
            }

            if (run.chain == "")
            {
                run.chain = chain.id;
            }

            string line = ContractBoard.ChainLine(c);
            if (line != "")
            {
                run.chainStory.Add(line);
            }

            run.chainStep = c.chainStep + 1;
            run.chainRetried = false;
            // For example, in a three-step chain, finishing step index 1 gives chainStep 2, which
            // is below 3, so the popup reads "step 2/3 done". Finishing index 2 gives 3 and falls
            // through to completion.
            if (run.chainStep < chain.steps.Length)
            {
                Notify(PopupKind.Contract,
                    string.Format("{0}: step {1}/{2} done - the next one is on the next board", chain.name, run.chainStep, chain.steps.Length),
                    ContractBoard.GiverColor(chain.giver), "");
                return;
            }

            // Completion marks the chain done and clears the running chain before giving the
            // reward, adding history and bumping the account-wide "chains" counter.
            run.chainsDone.Add(chain.id);
            run.chain = "";
            run.chainStep = 0;
            Banner("CHAIN COMPLETE: " + chain.name.ToUpperInvariant(), CtGold, 6f);
            MenuSound(UiSound.Confirm);
            GiveChainReward(chain);
            AddHistory(c, "Chain complete", chain.rewardDesc);
            Account.Count("chains", 1);
        }

        /// <summary>
        /// Builds the chain's reward item by its reward id. An id not listed in the switch gives
        /// nothing. Each call uses a new unseeded Random. Any item produced gets its freeValue set
        /// to its gross salvage value before it is handed over under the chain's name.
        /// </summary>
        private void GiveChainReward(ChainDef ch)
        {
            RunSave run = CtRun;
            System.Random rng = new System.Random();
            GearItem item = null;
            switch (ch.reward)
            {
                case "setpiece":
                {
                    // A wishlist of the form "s:<set id>" naming a set that exists fixes the set
                    // of the rolled piece. Otherwise MakeSetPiece assigns a set. The rarity is
                    // capped at 3 or at Gear.MaxRarity, whichever is lower.
                    string wishSet = run.wishlist.StartsWith("s:", StringComparison.Ordinal) && GearSets.Get(run.wishlist.Substring(2)) != null
                        ? run.wishlist.Substring(2)
                        : "";
                    item = Gear.RollExact(rng, Mathf.Min(3, Gear.MaxRarity), null, false);
                    if (wishSet != "")
                    {
                        item.@set = wishSet;
                    }
                    else
                    {
                        GearSets.MakeSetPiece(item, rng);
                    }

                    break;
                }
                // A random weapon-slot unique is chosen. If none exists or MakeUnique returns
                // null, a max-rarity weapon is rolled instead.
                case "weaponunique":
                {
                    List<string> names = new List<string>();
                    foreach (UniqueDef unique in Plugin.Rpg.uniques)
                    {
                        if (unique.slot == "weapon")
                        {
                            names.Add(unique.name);
                        }
                    }

                    item = names.Count > 0 ? ShopX.MakeUnique(rng, names[rng.Next(names.Count)]) : null;
                    if (item == null)
                    {
                        item = Gear.RollExact(rng, Gear.MaxRarity, "weapon", true);
                    }

                    break;
                }
                // Falls back to a max-rarity plating roll when the named unique can't be made.
                case "bond":
                    item = ShopX.MakeUnique(rng, "Insurer's Bond") ?? Gear.RollExact(rng, Gear.MaxRarity, "plating", true);
                    break;
                // Servos come with 60 shop reputation on top of the item.
                case "servos":
                    item = Gear.RollExact(rng, Mathf.Min(3, Gear.MaxRarity), "servos", false);
                    AddShopRep(60);
                    break;
            }

            if (item != null)
            {
                item.freeValue = SalvageCalc.Gross(item);
                GiveGear(item, ch.name);
            }
        }

        /// <summary>
        /// ShopTier is read before and after the increase so that crossing a tier threshold gets a
        /// second popup naming the new tier and its unlock. Negative amounts add nothing to
        /// shopRep.
        /// </summary>
        private void AddShopRep(int amount)
        {
            int before = ShopTier;
            CtRun.shopRep += Mathf.Max(0, amount);
            int after = ShopTier;
            Notify(PopupKind.Other, string.Format("+{0} shop reputation", amount), new Color(1f, 0.74f, 0.22f), "");
            if (after > before)
            {
                Notify(PopupKind.Other, "Shop reputation: " + ShopX.TierNames[after] + "! Unlocked " + ShopX.TierUnlocks[after], new Color(1f, 0.85f, 0.35f), "");
            }
        }

        /// <summary>
        /// The options offered depend on the player's current reputation with the contract's giver.
        /// </summary>
        public List<string> RewardChoices(ContractState c)
        {
            return ContractBoard.RewardOptions(c, ContractBoard.Rep(CtRun, c.giver));
        }

        /// <summary>
        /// Board contracts use their own tier clamped to 0..2, so tier 5 gives 2 and -1 gives 0.
        /// Rival contracts always pay as tier 1.
        /// </summary>
        public static int RewardTier(ContractState c)
        {
            if (c.kind != ContractKind.Rival)
            {
                return Mathf.Clamp(c.tier, 0, 2);
            }

            return 1;
        }

        /// <summary>
        /// Pays one queued reward choice. Contracts no longer in rewardQueue are ignored, so a
        /// second click does nothing. An unknown option returns before the removal, which leaves
        /// the contract queued.
        /// </summary>
        public void TakeReward(ContractState c, string opt, string moduleId)
        {
            RunSave run = CtRun;
            if (!run.rewardQueue.Contains(c))
            {
                return;
            }

            int tier = RewardTier(c);
            switch (opt)
            {
                case "gear":
                    // Gear is found one rarity above the reward tier, capped at Gear.MaxRarity.
                    // For example, tier 2 finds rarity 3 when MaxRarity allows it.
                    FindGear(Mathf.Min(Gear.MaxRarity, tier + 1), "contract reward", false);
                    break;
                case "parts":
                    AddParts(ContractBoard.PartsFor(tier), "contract reward");
                    break;
                case "module":
                    // Choosing a specific module needs reward tier 2 and a module id that
                    // resolves. Otherwise a guaranteed (100) random module drop is rolled.
                    if (tier >= 2 && GearX.Module(moduleId) != null)
                    {
                        AddModule(moduleId, "contract reward");
                    }
                    else
                    {
                        RollModuleDrop(100f, "contract reward");
                    }

                    break;
                case "rep":
                    AddShopRep(ContractBoard.RepFor(tier));
                    break;
                default:
                    return;
            }

            // After payout the history entry's "pick waiting" placeholder is replaced with the
            // chosen option's text. The pending module pick is cleared, stats are flagged for
            // recalculation, and the save is written immediately.
            run.rewardQueue.Remove(c);
            ContractHistory entry = run.contractHistory.Find(x => x.uid == c.uid);
            if (entry != null)
            {
                entry.reward = entry.reward.Replace("pick waiting", ContractBoard.OptionText(opt, tier));
            }

            _ctModulePick = "";
            MenuSound(UiSound.Confirm);
            _statsDirty = true;
            _store.SaveNow();
        }

        /// <summary>
        /// Caches the stat key per curse id in CurseKeys so repeated per-tick lookups reuse one
        /// string, e.g. "hunger" maps to "gear.cursed.hunger".
        /// </summary>
        private static string CurseKey(string id)
        {
            if (!CurseKeys.TryGetValue(id, out string key))
            {
                CurseKeys[id] = key = "gear.cursed." + id;
            }

            return key;
        }

        /// <summary>
        /// A value above 0 means the curse is worn. Callers clamp it to 0..1 where it scales an
        /// effect.
        /// </summary>
        public float Curse(string id)
        {
            return _stats.Custom(CurseKey(id));
        }

        /// <summary>
        /// Only Jump and Crouch can be blocked, and only while the matching curse flag is set.
        /// CurseInputBypass lets TickCurses read the real jump press while the block is active.
        /// </summary>
        public static bool CurseBlocksKey(InputKey k)
        {
            if (CurseInputBypass)
            {
                return false;
            }

            if (k == InputKey.Jump)
            {
                return _curseNoJump;
            }

            return k == InputKey.Crouch && _curseNoCrouch;
        }

        /// <summary>
        /// Jump and crouch block flags are refreshed on every call and forced off outside a level
        /// or while dead. The rest of the method is skipped in that case.
        /// </summary>
        private void TickCurses(PlayerAvatar local)
        {
            float now = Time.time;
            bool active = Game.InLevel() && Game.IsAlive(local);
            _curseNoJump = active && Curse("rift") > 0f;
            _curseNoCrouch = active && Curse("hangman") > 0f;
            if (!active)
            {
                return;
            }

            // Each Hungering Edge stack adds 5 weapon damage through AddDyn, up to 5 stacks, which
            // is +25.
            if (_hungerStacks > 0 && Curse("hunger") > 0f)
            {
                _stats.AddDyn(Stat.WeaponDamage, 5f * Mathf.Min(_hungerStacks, 5));
            }

            // The checks below run at most every 0.1 seconds of game time. The holding state they
            // record is also used by the overdrive check on every call.
            if (now >= _nextCurseSlow)
            {
                _nextCurseSlow = now + 0.1f;
                _curseHolding = Game.IsHoldingSomething();
                // During a no-grab window, a held valuable is released. The toast shows once per
                // window because the flag is only reset when a new nograb notice arrives.
                if (now < _noGrabUntil && _curseHolding)
                {
                    PhysGrabber grabber = PhysGrabber.instance;
                    PhysGrabObject held = grabber != null ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
                    if (grabber != null && held != null && held.GetComponent<ValuableObject>() != null && held.photonView != null)
                    {
                        grabber.ReleaseObject(held.photonView.ViewID, 0.2f);
                        if (!_noGrabToast)
                        {
                            _noGrabToast = true;
                            Toast("Overkill Relay: your hands are shaking", Cursed.Text, 3f);
                        }
                    }
                }

                // The parasite multiplier is rebuilt from 1 on each slow tick. A living teammate
                // within 10 units (squared distance up to 100) wearing Parasite lowers it by 15%
                // times their strength. The strongest source wins and sources do not stack, so two
                // full-strength wearers still give 0.85.
                _parasiteMult = 1f;
                foreach (PlayerAvatar player in Game.Players())
                {
                    if (player == null || player == local || !Game.IsAlive(player))
                    {
                        continue;
                    }

                    float parasite = ClassStats.Get(player, "gear.cursed.parasite");
                    if (parasite > 0f && (player.transform.position - local.transform.position).sqrMagnitude <= 100f)
                    {
                        _parasiteMult = Mathf.Min(_parasiteMult, 1f - 0.15f * Mathf.Clamp01(parasite));
                    }
                }

                // Hollow Plating caps health once per level, no earlier than _hollowAt, which is
                // set 3 seconds after level start. The cap is max times (1 - 0.5 × strength) and
                // at least 1, so max 100 at full strength caps at 50. Health at 80 drops to 50,
                // while health already at or below the cap is left alone.
                float hollow = Curse("hollow");
                if (hollow > 0f && _hollowLevel != RunInfo.LevelIndex && _hollowAt > 0f && now >= _hollowAt && local.playerHealth != null)
                {
                    _hollowLevel = RunInfo.LevelIndex;
                    PlayerHealth ph = local.playerHealth;
                    int max = Game.MaxHealth(ph);
                    int hp = Game.Health(ph);
                    int cap = Mathf.Max(1, Mathf.RoundToInt(max * (1f - 0.5f * Mathf.Clamp01(hollow))));
                    if (hp > cap)
                    {
                        SetHealthDirect(local, cap);
                        Toast("Hollow Plating: half health this level", Cursed.Text, 3f);
                    }
                }
            }

            // While holding something with Overdrive, any energy gain since the last call is
            // scaled by (1 - strength), and losses pass through unchanged. For example, last 40,
            // now 50 and strength 0.5 give 45. A last value of -1 means there is no baseline yet,
            // so the first held call only records the current energy.
            float overdrive = Curse("overdrive");
            PlayerController pc = PlayerController.instance;
            if (overdrive > 0f && _curseHolding && pc != null)
            {
                float energy = Game.Get<float>(pc, "EnergyCurrent", 0f);
                if (_odLastEnergy >= 0f && energy > _odLastEnergy)
                {
                    energy = _odLastEnergy + (energy - _odLastEnergy) * (1f - Mathf.Clamp01(overdrive));
                    Game.Set<float>(pc, "EnergyCurrent", energy);
                }

                _odLastEnergy = energy;
            }
            else
            {
                _odLastEnergy = -1f;
            }

            // Rift Striders blocks jump, so a raw jump press with the menu closed triggers a dash
            // when its cooldown has passed. The bypass flag is cleared in finally so later input
            // checks stay blocked even if InputDown throws, and that exception is swallowed.
            if (_curseNoJump && !_menuOpen && pc != null)
            {
                bool pressed = false;
                CurseInputBypass = true;
                try
                {
                    pressed = SemiFunc.InputDown(InputKey.Jump);
                }
                catch
                {
                }
                finally
                {
                    CurseInputBypass = false;
                }

                if (pressed && now >= _riftReadyAt)
                {
                    RiftDash(local, pc);
                }
            }
        }

        /// <summary>
        /// The dash follows horizontal movement when the squared speed exceeds 1.5. Otherwise it
        /// uses the flattened camera forward, or the avatar forward if there is no main camera or
        /// the flattened vector is near zero.
        /// </summary>
        private void RiftDash(PlayerAvatar local, PlayerController pc)
        {
            Vector3 dir = Vector3.zero;
            Rigidbody rb = Game.Get<Rigidbody>(pc, "rb", null);
            if (rb != null)
            {
                Vector3 flat = rb.linearVelocity;
                flat.y = 0f;
                if (flat.sqrMagnitude > 1.5f)
                {
                    dir = flat.normalized;
                }
            }

            if (dir == Vector3.zero)
            {
                Camera cam = Camera.main;
                dir = cam != null ? cam.transform.forward : local.transform.forward;
                dir.y = 0f;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : local.transform.forward;
            }

            try
            {
                pc.MoveForce(dir, 14f, 0.42f);
            }
            catch (Exception e)
            {
                // A failed push warns once and returns before the cooldown starts, so the dash can
                // be tried again on the next press.
                Game.WarnOnce("Rift Striders dash failed: " + e.GetBaseException().Message);
                return;
            }

            // The 4-second cooldown starts only after a successful push. The visual effect is
            // skipped under reduced motion.
            _riftReadyAt = Time.time + 4f;
            if (!ReducedMotion)
            {
                ClassFx.Show(local.transform.position, 0.8f, 0.6f, Cursed.Frame, 0f);
            }
        }

        /// <summary>
        /// Resets per-level curse state: hunger stacks, grab lock, dash cooldown and energy
        /// baseline. It also schedules the one-time Hollow Plating check 3 seconds in.
        /// </summary>
        private void CursesOnLevelStart()
        {
            _hungerStacks = 0;
            _noGrabUntil = 0f;
            _riftReadyAt = 0f;
            _odLastEnergy = -1f;
            _noGrabToast = false;
            _hollowAt = Time.time + 3f;
            _nextCombatSend = 0f;
        }

        /// <summary>
        /// A kill adds a hunger stack, up to 5, only while the curse is worn, and zeroes
        /// _nextCombatSend, as level start also does.
        /// </summary>
        private void CursesOnKill()
        {
            if (Curse("hunger") > 0f && _hungerStacks < 5)
            {
                _hungerStacks++;
                _nextCombatSend = 0f;
            }
        }

        /// <summary>
        /// Returns the value computed by the last slow tick in TickCurses.
        /// </summary>
        private float ParasiteXpMult => _parasiteMult;

        /// <summary>
        /// Only healing of the local player's own health is scaled. Hollow Plating halves it at
        /// full strength. The negated comparison also treats a NaN curse value as inactive.
        /// </summary>
        public float CurseHealMult(PlayerHealth ph)
        {
            PlayerAvatar local = Game.LocalPlayer();
            if (local == null || local.playerHealth != ph)
            {
                return 1f;
            }

            float hollow = Curse("hollow");
            if (!(hollow > 0f))
            {
                return 1f;
            }

            return 1f - 0.5f * Mathf.Clamp01(hollow);
        }

        /// <summary>
        /// The stored index is read by CurseNoFall, where a negative value means no known hurt
        /// source.
        /// </summary>
        public void NoteHurtSource(int index)
        {
            _hurtSource = index;
        }

        /// <summary>
        /// True for Hangman wearers who are tumbling when no hurt source has been noted.
        /// </summary>
        private bool CurseNoFall(PlayerAvatar local)
        {
            return _hurtSource < 0 && Curse("hangman") > 0f && Game.Get<bool>(local, "isTumbling", false);
        }

        /// <summary>
        /// Thorns lowers the dodge multiplier linearly, so strength 1 gives 0.
        /// </summary>
        private float CurseDodgeMult => 1f - Mathf.Clamp01(Curse("thorns"));

        /// <summary>
        /// Thorns reflects twice the damage taken back at the attacker, at most once per 0.25
        /// seconds. The timestamp is set before the local-player check.
        /// </summary>
        public void CurseAfterHurt(Component enemy, int viewId, int damage)
        {
            if (damage <= 0 || enemy == null || Curse("thorns") <= 0f || Time.time - _lastThorns < 0.25f)
            {
                return;
            }

            _lastThorns = Time.time;
            PlayerAvatar local = Game.LocalPlayer();
            if (local == null)
            {
                return;
            }

            // EnemyHealth is searched on the component itself, then its parents, then its
            // children.
            EnemyHealth health = enemy.GetComponent<EnemyHealth>() ?? enemy.GetComponentInParent<EnemyHealth>() ?? enemy.GetComponentInChildren<EnemyHealth>();
            // The host or a single-player game applies the reflection directly. A client sends it
            // as a class action keyed by the enemy's view id, and a view id of 0 sends nothing.
            if (Game.IsMaster() || !Game.IsMultiplayer())
            {
                if (health != null)
                {
                    ClassHost.Instance?.HostThorns(local, health, damage * 2f);
                }

                return;
            }

            if (viewId != 0)
            {
                Net.SendClassAction(ClassHost.Act.CurseThorns, local.transform.position, new float[] { damage * 2f }, viewId, false);
            }
        }

        /// <summary>
        /// Moves 35% of incoming damage to the first nearby living teammate (within 6 units,
        /// squared distance up to 36) who wears Martyr. Only one teammate takes a share, and the
        /// local player always keeps at least 1. For example, 20 damage sends 7 and keeps 13.
        /// Damage of 1 or less is never shared.
        /// </summary>
        private int CurseMartyr(PlayerAvatar local, int damage)
        {
            if (damage <= 1)
            {
                return damage;
            }

            foreach (PlayerAvatar player in Game.Players())
            {
                if (player == null || player == local || !Game.IsAlive(player) || ClassStats.Get(player, "gear.cursed.martyr") <= 0f)
                {
                    continue;
                }

                if ((player.transform.position - local.transform.position).sqrMagnitude > 36f)
                {
                    continue;
                }

                int shared = Mathf.RoundToInt(damage * 0.35f);
                if (shared <= 0)
                {
                    return damage;
                }

                Net.SendClassAction(ClassHost.Act.CurseMartyr, local.transform.position, new float[] { shared }, Game.ActorNumber(player), false);
                return Mathf.Max(1, damage - shared);
            }

            return damage;
        }

        /// <summary>
        /// Dispatches curse notices. For CurseHurt the text carries a health floor before a '|',
        /// e.g. "25|..." gives a floor of 25. A missing bar, a bar at index 0 or an unparsable
        /// number gives floor 0, which means no floor.
        /// </summary>
        private void OnCurseNotice(Notice kind, float value, string text)
        {
            switch (kind)
            {
                case Notice.CurseHurt:
                {
                    int bar = text.IndexOf('|');
                    int floor = bar > 0 && int.TryParse(text.Substring(0, bar), out int parsed) ? parsed : 0;
                    CurseHurt(value, floor);
                    return;
                }
                case Notice.CurseState:
                    if (text == "nograb")
                    {
                        // The no-grab duration is clamped to 0..5 seconds, and the toast is
                        // re-armed for the new window.
                        _noGrabUntil = Time.time + Mathf.Clamp(value, 0f, 5f);
                        _noGrabToast = false;
                        return;
                    }

                    if (text == "starving")
                    {
                        Toast("Hungering Edge is starving: hit something", Cursed.Text, 3f);
                    }

                    return;
                case Notice.CursedDrop:
                    OnCursedDrop(text);
                    return;
            }
        }

        /// <summary>
        /// Accumulates fractional curse damage and applies only whole points, keeping the
        /// remainder. For example, three notices of 0.4 reach 1.2, deal 1 and leave 0.2. Each
        /// amount is clamped to 0..200 and the total is capped at 200.
        /// </summary>
        private void CurseHurt(float amount, int floor)
        {
            PlayerAvatar local = Game.LocalPlayer();
            PlayerHealth ph = local != null ? local.playerHealth : null;
            if (local == null || ph == null || !Game.IsAlive(local) || !Game.InLevel())
            {
                return;
            }

            _curseHurtAcc = Mathf.Min(_curseHurtAcc + Mathf.Clamp(amount, 0f, 200f), 200f);
            int damage = Mathf.FloorToInt(_curseHurtAcc);
            if (damage <= 0)
            {
                return;
            }

            _curseHurtAcc -= damage;
            int hp = Game.Health(ph);
            // A floor keeps health at or above it: hp 30, floor 25 and damage 10 deal only 5. The
            // whole points were already taken from the accumulator, so a floor does not return the
            // remainder.
            if (floor > 0)
            {
                damage = Mathf.Min(damage, hp - floor);
            }

            if (damage <= 0)
            {
                return;
            }

            // A lethal hit that consumes a death save is cut down to leave exactly 1 health.
            if (hp - damage <= 0 && TryDeathSave("curse"))
            {
                damage = hp - 1;
            }

            if (damage <= 0)
            {
                return;
            }

            SelfHurt(ph, damage);
        }

        /// <summary>
        /// Writes health on the component and in StatsManager, then broadcasts it to other clients
        /// in multiplayer. _lastSeenHp is updated even if any of those steps threw.
        /// </summary>
        private void SetHealthDirect(PlayerAvatar local, int now)
        {
            PlayerHealth ph = local.playerHealth;
            if (ph == null)
            {
                return;
            }

            try
            {
                Game.Set<int>(ph, "health", now);
                StatsManager.instance?.SetPlayerHealth(Game.SteamId(local), now, false);
                PhotonView view = Game.Get<PhotonView>(ph, "photonView", null);
                if (Game.IsMultiplayer() && view != null)
                {
                    view.RPC("UpdateHealthRPC", RpcTarget.Others, now, Game.MaxHealth(ph), false);
                }
            }
            catch (Exception e)
            {
                Game.WarnOnce("Set health failed: " + e.GetBaseException().Message);
            }

            _lastSeenHp = now;
        }

        /// <summary>
        /// A definition with no unlock is always allowed. "asc20" requires a highest ascension win
        /// of at least 20. Any other unlock value is never allowed.
        /// </summary>
        private static bool Allowed(CursedDef d)
        {
            return d.unlock == "" || (d.unlock == "asc20" && Ascension.HighestWon >= 20);
        }

        /// <summary>
        /// Picks a cursed item for this player, preferring curses not already in the inventory.
        /// Once every allowed curse is owned, duplicates are allowed. If nothing is allowed,
        /// nothing drops. The beam effect appears only when the text parses as a position.
        /// </summary>
        private void OnCursedDrop(string at)
        {
            if (Cursed.Count == 0)
            {
                return;
            }

            RunSave run = _store.Data;
            HashSet<string> owned = new HashSet<string>();
            foreach (GearItem item in run.inventory)
            {
                if (Cursed.Is(item))
                {
                    owned.Add(item.cursed);
                }
            }

            List<CursedDef> pool = new List<CursedDef>();
            foreach (CursedDef def in Cursed.All)
            {
                if (!owned.Contains(def.id) && Allowed(def))
                {
                    pool.Add(def);
                }
            }

            if (pool.Count == 0)
            {
                foreach (CursedDef def in Cursed.All)
                {
                    if (Allowed(def))
                    {
                        pool.Add(def);
                    }
                }
            }

            if (pool.Count == 0)
            {
                return;
            }

            System.Random rng = new System.Random();
            CursedDef picked = pool[rng.Next(pool.Count)];
            GearItem gear = Cursed.Make(rng, picked);
            gear.freeValue = SalvageCalc.Gross(gear);
            GiveGear(gear, "boss");
            Plugin.Log.LogInfo("[cursed] dropped for you: " + picked.name + " (" + Gear.SlotName(picked.slot) + ").");
            Notify(PopupKind.Loot, "CURSED DROP: " + picked.name + " - " + picked.benefit + " But: " + picked.curse, Cursed.Text, "cursed");
            Banner("CURSED: " + picked.name.ToUpperInvariant(), Cursed.Text, 5f);
            MenuSound(UiSound.Error);
            if (Cursed.TryParsePos(at, out Vector3 pos))
            {
                ClassFx.Beam(pos, 14f, Cursed.Frame);
            }
        }

        /// <summary>
        /// Returns the first equipped cursed item other than the given one. The comparison is by
        /// reference, so a different item with the same curse still counts.
        /// </summary>
        private GearItem OtherCursedWorn(GearItem except)
        {
            foreach (GearItem item in _store.Data.EquippedItems())
            {
                if (!ReferenceEquals(item, except) && Cursed.Is(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the confirmation text, adding the curse's flavor and a warning when another
        /// cursed item is worn, and passes equip to AskConfirm as its action.
        /// </summary>
        private void AskEquipCursed(GearItem g, Action equip)
        {
            CursedDef def = Cursed.Def(g.cursed);
            GearItem other = OtherCursedWorn(g);
            string body = Cursed.Describe(g) +
                (def != null && def.flavor != "" ? "\n\n<color=#9a9ca0><i>\"" + def.flavor + "\"</i></color>" : "") +
                (other != null ? "\n\n<color=#ffd75a>This takes off " + other.name + ": only one cursed item can be worn at a time.</color>" : "") +
                "\n\n<color=#9a9ca0>You can take it off again at any time.</color>";
            AskConfirm("EQUIP " + g.name.ToUpperInvariant() + "?", body, "Equip", equip, false);
        }

        /// <summary>
        /// Keeps the first cursed item in slot order and unequips every later one, with a toast for
        /// each.
        /// </summary>
        private void EnforceOneCursed()
        {
            string[] equipped = _store.Data.equipped;
            bool seen = false;
            for (int i = 0; i < equipped.Length; i++)
            {
                GearItem item = _store.Data.FindItem(equipped[i]);
                if (!Cursed.Is(item))
                {
                    continue;
                }

                if (seen)
                {
                    equipped[i] = "";
                    _store.MarkDirty();
                    _statsDirty = true;
                    Toast("Only one cursed item at a time: " + item.name + " taken off", Cursed.Text, 3f);
                }

                seen = true;
            }
        }

        /// <summary>
        /// Reads the death saves used on the current level. When the level index changes, the count
        /// is zeroed only if the run object differs from the last one tagged here or the level went
        /// down. If the same run object moves to a higher level, the count is kept, and a stored
        /// level of -1 never triggers a zero.
        /// </summary>
        private int DeathSavesUsedThisLevel
        {
            get
            {
                RunSave run = _store.Data;
                int level = RunInfo.LevelIndex;
                if (run.deathSavesLevel != level)
                {
                    bool carried = ReferenceEquals(_deathSavesTagged, run) && level > run.deathSavesLevel;
                    if (run.deathSavesLevel != -1 && !carried)
                    {
                        run.deathSavesUsed = 0;
                    }

                    run.deathSavesLevel = level;
                }

                _deathSavesTagged = run;
                return run.deathSavesUsed;
            }
        }

        /// <summary>
        /// Counts saves, not points. The points are the floored DeathSaves stat plus bonus saves,
        /// minus points used, minus a boss-level penalty, never below 0. Hardcore also caps them at
        /// SaveCost minus used. The result is divided by SaveCost, so 3 points at cost 2 give 1
        /// save, and in Hardcore one save at cost 2 leaves 0.
        /// </summary>
        private int DeathSavesLeft
        {
            get
            {
                int left = Mathf.Max(0, Mathf.FloorToInt(_stats[Stat.DeathSaves]) + _notTodaySaves - DeathSavesUsedThisLevel -
                    (Bosses.IsBossLevel(RunInfo.LevelIndex) ? Ascension.BossLevelSaves : 0));
                if (Difficulty.Hardcore)
                {
                    left = Mathf.Min(left, Mathf.Max(0, Difficulty.SaveCost - DeathSavesUsedThisLevel));
                }

                return left / Difficulty.SaveCost;
            }
        }

        /// <summary>
        /// Tries to prevent a death. With no saves left it falls back to Second Wind, once per
        /// level, when the run shape has it and neither the run shape nor this client has used it
        /// on this level. Second Wind does not charge save points. Every success grants 2.5 seconds
        /// of invulnerability plus the survivor window clamped to 0..5, runs the save hooks, and
        /// saves immediately.
        /// </summary>
        private bool TryDeathSave(string source)
        {
            bool secondWind = false;
            if (DeathSavesLeft <= 0)
            {
                int level = RunInfo.LevelIndex;
                if (!RunShape.Has("second_wind") || RunShape.Cur.SecondWindLevel == level || _windLevel == level)
                {
                    return false;
                }

                secondWind = true;
                _windLevel = level;
                Net.SendSecondWind(level);
            }

            RunSave run = _store.Data;
            if (!secondWind)
            {
                run.deathSavesUsed += Difficulty.SaveCost;
            }

            // The survivor heal fires at most once per level, and it only counts as used when
            // HealPct actually schedules a heal.
            if (_neverDieLevel != RunInfo.LevelIndex && ClassStat("survivor.cap_never") > 0f && HealPct(ClassStat("survivor.cap_never")))
            {
                _neverDieLevel = RunInfo.LevelIndex;
            }

            _invulnUntil = Time.time + 2.5f + Mathf.Clamp(_stats.Custom("survivor.save_window"), 0f, 5f);
            OnDeathSave();
            PerkOnDeathSave();
            GearOnDeathSave(Game.LocalPlayer());
            CEv("deathsave", 1f, 0, 0);
            int left = DeathSavesLeft;
            Toast(secondWind
                    ? "Second Wind! The team's run boon saved you (once a level)"
                    : source == "fall"
                        ? string.Format("Death save! Caught your fall ({0} left this level)", left)
                        : string.Format("Death save! ({0} left this level)", left),
                new Color(1f, 0.85f, 0.3f), 3f);
            MenuSound(UiSound.Confirm);
            _store.MarkDirty();
            _store.SaveNow();
            Plugin.Log.LogInfo(string.Format("Death save used ({0}); {1} left this level.", source, left));
            OnDeathSaveUsed();
            return true;

            // Heals a percentage of max health, clamped to 0..100, after 0.8 seconds through a
            // coroutine. It returns false without healing under Iron Bodies or without a local
            // health component.
            bool HealPct(float pct)
            {
                PlayerAvatar local = Game.LocalPlayer();
                if (local == null || local.playerHealth == null || Difficulty.IronBodies)
                {
                    return false;
                }

                int amount = Mathf.RoundToInt(Game.MaxHealth(local.playerHealth) * Mathf.Clamp(pct, 0f, 100f) / 100f);
                StartCoroutine(HealAfter(local, amount, 0.8f));
                return true;
            }
        }

        /// <summary>
        /// Lethal falls are handled in bands. Above y = -50 the guard re-arms, between -50 and -90
        /// nothing happens, and below -90 the fall is resolved once. When the game is ignoring
        /// damage the flag stays unset, so the fall is checked again on the next call.
        /// </summary>
        private void TickFallGuard(PlayerAvatar local)
        {
            if (!Plugin.Cfg.LethalFalls.Value || !Game.InLevel())
            {
                _fallHandled = false;
                return;
            }
            float y = local.transform.position.y;
            if (y > -50f) { _fallHandled = false; return; }
            if (_fallHandled || y > -90f) return;
            PlayerHealth ph = local.playerHealth;
            if (ph == null || !Game.IsAlive(local)) return;
            if (GameIgnoresHurt(local, ph)) return;
            _fallHandled = true;
            ResolveFall(ph);
        }

        /// <summary>
        /// During invulnerability nothing happens, but the guard is already set, so the fall is not
        /// retried until the player climbs above -50. A death save leaves 1 health. Otherwise
        /// Feather Fall may absorb the fall, and if it doesn't, the full remaining health is taken.
        /// </summary>
        private void ResolveFall(PlayerHealth ph)
        {
            if (Time.time < _invulnUntil) return;
            int before = Game.Health(ph);
            if (TryDeathSave("fall"))
            {
                if (before > 1) SelfHurt(ph, before - 1);
                return;
            }
            if (AttrFeatherFall(ph, before)) return;
            SelfHurt(ph, before);
        }

        /// <summary>
        /// Damage is treated as ignored during the invincibility timer, after death has been set,
        /// in god mode, or whenever the game director is present and not in its Main state.
        /// </summary>
        private static bool GameIgnoresHurt(PlayerAvatar local, PlayerHealth ph)
        {
            if (Game.Get<float>(ph, "invincibleTimer", 0f) > 0f || Game.Get<bool>(local, "deadSet", false) ||
                Game.Get<bool>(ph, "godMode", false))
            {
                return true;
            }
            GameDirector d = GameDirector.instance;
            return d != null && d.currentState != GameDirector.gameState.Main;
        }
    }
}
