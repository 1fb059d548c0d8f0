using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

using UI = UnityEngine.UI;
using Random = UnityEngine.Random;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;

namespace RepoRPG;

// ---------------------------------------------------------------------------
//  Runtime
// ---------------------------------------------------------------------------

internal sealed partial class RpgRuntime : MonoBehaviour
{
    public void Salvage(GearItem g, bool quiet = false)
    {
        Unequip(g);
        ModulesBackToBag(g);
        _store.Data.inventory.Remove(g);
        int xp = Gear.Rarity(g.rarity).salvageXp * (GearX.Has(g, "gear.studious") ? 2 : 1);
        if (CurrentId == "quartermaster")
            xp = Mathf.RoundToInt(xp * (1f + Mathf.Clamp(ClassStat("quartermaster.salvage"), 0f, 100f) / 100f));
        if (quiet) Notify(PopupKind.Loot, $"Inventory full: salvaged {g.name}");
        GiveXp(xp, null, "salvage");
        _store.MarkDirty();
    }

    public void RespecAttributes()
    {
        if (!Plugin.Cfg.AllowRespec.Value) return;
        _attrPending.Clear();
        _attrInFlight = null;
        _attrKnownActive = null;
        _attrLateOk = false;
        _store.Data.attributes.Clear();
        _store.MarkDirty();
        _statsDirty = true;
        Toast("Attribute points refunded", Color.white);
    }

    public HostDirector.Combat LocalCombat() => new HostDirector.Combat
    {
        WeaponDamage = _stats[Stat.WeaponDamage],
        BleedOnHit = _stats[Stat.BleedOnHit],
        StunOnHit = _stats[Stat.StunOnHit],
        Lifesteal = Mathf.Min(_stats[Stat.Lifesteal], Plugin.Cfg.MaxLifesteal.Value),
        ItemProtection = Mathf.Clamp(_stats[Stat.HeldItemProtection], 0f, Plugin.Cfg.MaxHeldItemProtection.Value),
        Appraise = Mathf.Clamp(_stats[Stat.AppraiseValue], 0f, Plugin.Cfg.MaxAppraiseBonus.Value),
        AppraiseRare = Mathf.Clamp(_stats[Stat.AppraiseRareBonus], 0f, Plugin.Cfg.MaxAppraiseBonus.Value),
        AppraiseRadius = Mathf.Clamp(_stats[Stat.AppraiseRadius], 0f, 30f),
        Noise = Mathf.Clamp(_stats[Stat.NoiseReduction], -50f, Plugin.Cfg.MaxNoiseReduction.Value),
        ScrapBonus = Mathf.Clamp(_stats[Stat.ScrapBonus], 0f, Plugin.Cfg.MaxScrapBonus.Value),
    };

    public float StatValue(Stat s) => _stats[s];

    public float StaminaRegenBonus => Current != null
        ? Mathf.Clamp((_stats[Stat.StaminaRegen] + _linkRegen) * Plugin.Cfg.StaminaRegenBonusScale.Value, 0f, Plugin.Cfg.MaxStaminaRegenBonus.Value)
        : 0f;

    public float LevelElapsed => Time.time - _levelStartTime;

    public void SaveRunNow() => _store.SaveNow();

    public void OnSettingsChanged() { _statsDirty = true; CheckPerkMilestones(); }   // new lobby cap → milestones re-evaluate

    // ---- requests (client → host) ----

    public void Buy(string itemKey, string label, int baseCostK, Action onPaid)
    {
        int cost = Shop.Price(baseCostK);

        // Free: nothing to ask the host for.
        if (cost <= 0) { _lastCharged = 0; onPaid(); return; }

        if (!Shop.OpenNow) { Toast("The mod shop is open while you're in the shop between levels", Color.gray); return; }

        foreach (PendingBuy q in _pendingBuys.Values)
            if (q.Label == label) return;                        // already waiting on this one

        int id = ++_nextBuyId;
        _pendingBuys[id] = new PendingBuy { Label = label, OnPaid = onPaid, SentAt = Time.unscaledTime, Item = itemKey, Cost = cost };
        Net.Buy(id, itemKey, cost);
    }

    // ---- a packet from the host ----

    // Called once a second. A packet over the link can be dropped without anyone
    // noticing, and a lost reply must not leave the item "waiting" forever - nothing
    // re-runs this purchase, because nothing saw it fail. Resend once, then give up.
    private void TickPendingBuys()
    {
        if (_pendingBuys.Count == 0) return;

        List<int> lost = null, resend = null;
        float now = Time.unscaledTime;
        foreach (KeyValuePair<int, PendingBuy> kv in _pendingBuys)
        {
            PendingBuy q = kv.Value;
            if (now - q.SentAt < 5f) continue;                  // give the host time to answer first
            if (!q.Retried) { q.Retried = true; q.SentAt = now; (resend ??= new List<int>()).Add(kv.Key); }
            else (lost ??= new List<int>()).Add(kv.Key);
        }

        // Send again outside the loop - no collection is modified while it runs.
        if (resend != null)
            foreach (int id in resend)
            { PendingBuy q = _pendingBuys[id]; Net.ResendBuy(id, q.Item, q.Cost); }

        if (lost != null)
            foreach (int id in lost) GiveUpBuy(id, "Couldn't reach the host");
    }

    private void GiveUpBuy(int id, string why)
    {
        if (!_pendingBuys.TryGetValue(id, out PendingBuy q)) return;
        _pendingBuys.Remove(id);

        // The answer can be late rather than lost. Hold this in case it does arrive,
        // so the purchase still goes through instead of being charged into nothing.
        _lateBuys[id] = q;
        if (_lateBuys.Count > 20) _lateBuys.Clear();             // belt and braces

        if (why != "") Toast($"{why} - {q.Label} not bought", Color.gray);
        Plugin.Log.LogWarning($"[net] purchase '{q.Label}' (#{id}) got no answer from the host ({why}).");
    }

    // Called when the current round goes away. A held purchase belongs to that round
    // and the host it was aimed at; let one linger and it could be confirmed onto the
    // wrong one - scrap deducted, callback fired - minutes after the player left.
    public void ClearPendingBuys()
    {
        foreach (int id in new List<int>(_pendingBuys.Keys)) GiveUpBuy(id, "");
        // _lateBuys left in place: a confirmation still in flight may be real, and is
        // acted on when it lands.
    }

    public void OnBuyResult(int id, bool ok, int charged, string reason)
    {
        if (!_pendingBuys.TryGetValue(id, out PendingBuy q))
        {
            // It gave up on this one, but the host was only slow - the deduction looks
            // the same as it always does, so go ahead rather than make it again.
            // `ok` matters: if the host refused, nothing was paid, so nothing is applied.
            if (ok && _lateBuys.TryGetValue(id, out PendingBuy late))
            {
                _lateBuys.Remove(id);
                _lastCharged = charged > 0 ? charged : late.Cost;
                late.OnPaid();
                if (!late.Item.StartsWith("buyback:")) AddReputation(_lastCharged);
                Notify(PopupKind.Other, $"Bought after all: {late.Label}" + (charged > 0 ? $" (-{Scrap.Price(charged)})" : ""), new Color(1f, 0.7f, 0.12f));
                _store.SaveNow();
            }
            return;           // answer to one of our own pending purchases only (stale otherwise)
        }
        _pendingBuys.Remove(id);

        if (!ok)
        {
            // Say why - the host names the reason.
            string why = reason switch
            {
                "shop closed" => "the shop is closed",
                "too fast" => "slow down a moment",
                "unknown item" => "the host's mod version doesn't sell that",
                "not verified" => "the host couldn't confirm who you are yet - try again in a moment",
                _ => charged <= 0 ? $"not enough {Scrap.Short}" : $"not enough {Scrap.Short} ({Scrap.Price(charged)})",
            };

            Toast($"Couldn't buy {q.Label}: {why}", new Color(1f, 0.4f, 0.35f));
            MenuSound(UiSound.Error);
            return;
        }

        // The host charged; what it charged is what counts.
        _lastCharged = charged > 0 ? charged : q.Cost;
        q.OnPaid();
        if (!q.Item.StartsWith("buyback:")) AddReputation(_lastCharged);   // buying backs from the vendor doesn't count for the discount
        Notify(PopupKind.Other, $"Bought: {q.Label}" + (charged > 0 ? $" (-{Scrap.Price(charged)})" : ""), new Color(1f, 0.7f, 0.12f));
        MenuSound(UiSound.Confirm);
        _store.SaveNow();
    }
    public void OnPurchaseNotice(string who, string item, int charged)
    {
        string what;
        switch (item)
        {
            case "crate": what = "a gear crate"; break;
            case "premium": what = "a premium crate"; break;
            case "reroll": what = "a gear reroll"; break;
            case "upgrade": what = "a gear upgrade"; break;
            case "perkreroll": what = "a perk reroll"; break;
            case "respec": what = "a respec"; break;
            case "moduleremove": what = "a module removal"; break;
            case "module": what = "a module"; break;
            case "lock": what = "a stock lock"; break;
            case "svc:affix": what = "an affix reroll"; break;
            case "svc:attune": what = "an attunement boost"; break;
            case "svc:partsup": what = "a parts upgrade"; break;
            default:
                if (item.StartsWith("stock:")) what = "gear from Rivet";
                else if (item.StartsWith("cons:")) what = ShopX.Cons(item.Substring(5))?.name ?? "a consumable";
                else if (item.StartsWith("buyback:")) what = "back salvaged gear";
                else what = item;
                break;
        }
        Notify(PopupKind.Other, $"{who} bought {what} ({Scrap.Price(charged)})");
    }
    private void TickPerkReport()
    {
        if (Time.unscaledTime < _nextPerkReport) return;
        _nextPerkReport = Time.unscaledTime + 60f;
        Net.ReportPerks(_store.Data.perks.ToArray());
    }
    public void BuyRespecSkills() => Buy("respec", "skill respec", Plugin.Cfg.PriceRespec.Value, Respec);
    public void BuyRespecAttributes() => Buy("respec", "attribute respec", Plugin.Cfg.PriceRespec.Value, RespecAttributes);

    public void BuyGearCrate(bool premium) => Buy(premium ? "premium" : "crate", premium ? "premium gear crate" : "gear crate",
        premium ? Plugin.Cfg.PricePremiumCrate.Value : Plugin.Cfg.PriceGearCrate.Value,
        delegate
        {
            // A module drops at two thirds of the usual chance.
            GearItem g = FindGear(premium ? 2 : 1, premium ? "premium crate" : "gear crate");
            RollModuleDrop(Plugin.Cfg.ModuleDropChance.Value * 2f / 3f, "crate");
            // It just cost the looker its scrap - don't let that read as a healthy gear sale.
            g.freeValue = 0;
            g.scrapIn = Math.Max(0, _lastCharged);
        });

    // Second Opinion: the first perk reroll of the run is free.
    public void BuyPerkReroll()
    {
        if (Account.Active("second_opinion") && !_store.Data.freeRerollUsed)
        {
            _store.Data.freeRerollUsed = true;
            RollPerkChoices();
            _store.MarkDirty();
            Toast("Second opinion: free perk reroll", Accent);
            return;
        }
        Buy("perkreroll", "perk reroll", Perks.RerollBase(_store.Data), delegate
        {
            RunSave s = _store.Data;
            if (s.rerollLevel != RunInfo.LevelIndex) { s.rerollLevel = RunInfo.LevelIndex; s.rerollCount = 0; }
            s.rerollCount++;
            RollPerkChoices();
            _perkRevealAt = Time.unscaledTime;   // the new roll animates in and re-announces itself
        });
    }

    // Banish a card from open set `pick` for the rest of the run and replace it in place.
    public void BanishPerk(int pick, string id)
    {
        RunSave run = _store.Data;
        PerkDef def = Plugin.Rpg.Perk(id);
        if (def == null || PerksBusy) return;
        if (Perks.BanishesLeft(run) <= 0)
        {
            Toast(Plugin.Cfg.PerkBanishes.Value <= 0 ? "Banishing is off in this lobby" : "No banishes left this run", Bad); MenuSound(UiSound.Error);
            return;
        }
        List<List<string>> sets = PerkAlloc.Sets(run);
        if (pick < 0 || pick >= sets.Count || !sets[pick].Contains(id)) return;   // stale card

        run.banished.Add(id);
        foreach (KeyValuePair<int, string> pend in new List<KeyValuePair<int, string>>(_perkPending))
            if (pend.Value == id) _perkPending.Remove(pend.Key);   // about to be replaced - don't strand the pick

        // Replace it now, in the same spot. Later sets keep their rolls; EnsurePerkChoices tops them up.
        int at = sets[pick].IndexOf(id);
        sets[pick].RemoveAt(at);
        List<string> one = RollPerkSet(run, sets, new System.Random(), 1, Current?.id);   // one card, this set still excluded
        if (one.Count > 0) sets[pick].Insert(Mathf.Min(at, sets[pick].Count), one[0]);

        PerkAlloc.WriteSets(run, sets);
        EnsurePerkChoices();
        _store.MarkDirty(); _store.SaveNow();
        Notify(PopupKind.Perk, $"Banished: {def.name} (never offered again this run)", Perks.CursedColor);
        MenuSound(UiSound.Back);
    }

    public void BuyGearReroll(GearItem g, bool upgrade)
    {
        if (upgrade && g.rarity >= Gear.MaxRarity) return;
        if (Starters.Is(g)) { Toast("Starter items can't be rerolled or upgraded", Color.white); return; }
        string uid = g.uid;
        int cost = Shop.Price(upgrade ? Plugin.Cfg.PriceGearUpgrade.Value : Plugin.Cfg.PriceGearReroll.Value);
        string verb = upgrade ? $"Upgrades to {Gear.Rarity(g.rarity + 1).name} and rerolls" : "Rerolls";
        string info = $"{verb}: {GearX.RandomAffixCount(g)} affix{(GearX.RandomAffixCount(g) == 1 ? "" : "es")}"
            + (upgrade ? " (the base stat grows with the rarity)" : "")
            + $"\nKeeps: {RerollKeeps(g)}" + $"\n\nCost: {Scrap.Price(cost)}";
        AskConfirm(upgrade ? $"RARITY UP: {g.name.ToUpperInvariant()}?" : $"REROLL {g.name.ToUpperInvariant()}?", info, upgrade ? "Rarity up" : "Reroll", delegate
        {
            Buy(upgrade ? "upgrade" : "reroll", (upgrade ? "upgrade " : "reroll ") + g.name,
                upgrade ? Plugin.Cfg.PriceGearUpgrade.Value : Plugin.Cfg.PriceGearReroll.Value, delegate
                {
                    RunSave save = _store.Data;
                    int i = save.inventory.FindIndex(x => x.uid == uid);
                    if (i < 0) { Toast("That item is gone - bought a gear crate roll instead", Color.gray); FindGear(1, "refund"); return; }
                    GearItem orig = save.inventory[i];
                    GearItem gs = GearX.Reroll(orig, new System.Random(), upgrade ? Mathf.Min(orig.rarity + 1, Gear.MaxRarity) : orig.rarity);
                    if (gs.freeValue < 0) gs.freeValue = SalvageCalc.Gross(orig);   // keep the old price if the roll is junk
                    gs.scrapIn = orig.scrapIn + Math.Max(0, _lastCharged);            // guaranteed gain, whatever the new rolls are
                    save.inventory[i] = gs; _statsDirty = true; _store.MarkDirty(); _store.SaveNow();
                    Plugin.Log.LogInfo($"[gear] {(upgrade ? "upgraded" : "rerolled")} {orig.name} -> {gs.name}: set '{gs.set}', sockets {gs.sockets} [{string.Join(",", gs.modules)}], attune {gs.attune}, unique '{gs.unique}'.");
                    RarityDef rd = Gear.Rarity(gs.rarity);
                    Notify(PopupKind.Loot, $"{(upgrade ? "Upgraded" : "Rerolled")}: {rd.name} {gs.name}", ParseColor(rd.color));
                    string before = string.Join("\n", Lines(orig)), after = string.Join("\n", Lines(gs));
                    AskConfirm("REROLL RESULT", $"<b>BEFORE</b> - {orig.name}\n{before}\n\n<b>NOW</b> - {gs.name}\n<color=#73ff66>{after}</color>\n\n<color=#9a9ca0>Kept: {RerollKeeps(gs)}</color>", "OK", delegate { }, cancelButton: false);
                });
        }, cancelButton: false);
    }
    /// <summary>What a reroll, and an upgrade-and-reroll, leave untouched.</summary>
    private static string RerollKeeps(GearItem g)
    {
        List<string> kept = new();
        SetDef set = GearSets.Get(g.set);
        if (set != null) kept.Add(set.name);
        if (g.unique != "") kept.Add("its Unique effect and name");
        if (g.sockets > 0)
        {
            int fitted = 0;
            foreach (string m in g.modules) if (!string.IsNullOrEmpty(m)) fitted++;
            kept.Add($"{g.sockets} socket{(g.sockets == 1 ? "" : "s")}"
                + (fitted > 0 ? $" with {fitted} module{(fitted == 1 ? "" : "s")}" : ""));
        }
        if (g.attune > 0) kept.Add("attunement");
        if (g.hasBase) kept.Add("base stat");
        // What the work cost survives, even though the roll changed around it.
        if (g.up > 0) kept.Add($"upgrade level +{g.up}" + (g.upSteps > 0 ? $" and its +{g.upSteps * (GearX.Pack.upgrades ?? new GearUpgradeDef()).step:0}%" : "")
            + (g.upFx.Length > 0 ? " (its upgrade lines roll again on a reroll)" : ""));
        if (g.crafts > 0) kept.Add("crafting");
        return kept.Count > 0 ? string.Join(", ", kept) + ", slot and rarity" : "slot and rarity";
    }

    public void OnAppraised(int gained, int count, int bestRarity)
    {
        if (gained <= 0 || count <= 0) return;
        string desc = count == 1
            ? (bestRarity >= 2 ? $"a {Gear.Rarity(bestRarity).name} item" : "1 item")
            : $"{count} items";
        Notify(PopupKind.Loot, $"Appraised {desc}: +${gained:N0} value", new Color(0.94f, 0.63f, 0.82f));
    }
    public void OnUpgradeUsed(string key, int viewId)
    {
        if (string.IsNullOrEmpty(key)) return;
        RunSave save = _store.Data;
        int rarity = Plugin.Cfg.UpgradeRarity.Value ? Upgrades.Rarity(viewId) : 0;
        bool aligned = Current != null && Current.HasAffinity(key);
        RarityDef def = Gear.Rarity(rarity);
        int levels = aligned ? 2 : 1;
        bool exists = false;
        foreach (NodeRank n in save.upgradeBonus) if (n.id == key) { n.rank += levels; exists = true; break; }
        if (!exists) save.upgradeBonus.Add(new NodeRank { id = key, rank = levels });
        _statsDirty = true;
        Notify(PopupKind.Loot, $"{def.name} {Upgrades.Name(key)} upgrade" + (aligned ? " – class affinity x2!" : ""), ParseColor(def.color));
        if (Current == null) Toast($"Pick a class ({MenuPrompt}) to earn XP from upgrades", Color.gray, 4f);
        int xpGain = Mathf.RoundToInt(Plugin.Cfg.UpgradeXp.Value * Upgrades.XpMultiplier(rarity) * (aligned ? 2f : 1f));
        GiveXp(xpGain, null, "upgrade");
        if (rarity >= 2)
        {
            save.bonusAttributePoints++;
            Notify(PopupKind.Level, "+1 attribute point (upgrade)");
        }
        if (rarity >= 3) FindGear(2, "upgrade bonus");
        if (rarity >= 4)
        {
            save.perkPicksPending++;
            Account.Max("runpicks", save.perks.Count + save.perkPicksPending);
            EnsurePerkChoices();
            Notify(PopupKind.Perk, $"Perk pick! Choose one in the menu ({MenuPrompt})", null, "perkpick");
        }
        _store.SaveNow();
    }
    private void CheckPerkMilestones()
    {
        RunSave save = _store.Data;
        int every = Plugin.Cfg.PerkEvery.Value;
        if (every <= 0 || Plugin.Rpg.perks.Length == 0) return;
        int maxLevel = 1;
        foreach (ClassProgress cp in save.classes) maxLevel = Mathf.Max(maxLevel, cp.level);
        int offerable = 0;
        foreach (PerkDef d in Plugin.Rpg.perks) if (Perks.Offerable(save, d)) offerable++;
        while (save.perkMilestone + every <= maxLevel)
        {
            save.perkMilestone += every;
            // Bank no more picks than there are perks left to offer.
            if (save.perkPicksPending < offerable)
            {
                save.perkPicksPending++;
                Account.Max("runpicks", save.perks.Count + save.perkPicksPending);
                Notify(PopupKind.Perk, $"Perk ready! Choose one in the menu ({MenuPrompt})", null, "perkpick");
            }
        }
        EnsurePerkChoices();
        _store.MarkDirty();
    }
    /// <summary>Tops the run's open perk sets up to the pending pick count: drops
    /// taken or unknown perks, refills emptied sets, then adds sets until every
    /// pending pick has one. If the pool runs dry, the pending count shrinks to
    /// the sets that could be offered.</summary>
    private void EnsurePerkChoices()
    {
        RunSave run = _store.Data;
        List<List<string>> sets = PerkAlloc.Sets(run);
        bool changed = false;

        foreach (List<string> s in sets) if (s.RemoveAll(id => run.perks.Contains(id) || Plugin.Rpg.Perk(id) == null) > 0) changed = true;

        int want = Mathf.Max(0, run.perkPicksPending);
        if (sets.Count > want) { sets.RemoveRange(want, sets.Count - want); changed = true; }   // reroll/respec shrank the count

        System.Random rng = new();
        int n = Mathf.Clamp(Plugin.Cfg.PerkChoices.Value + (Account.Active("wider_pick") ? 1 : 0), 1, 6);
        for (int i = 0; i < sets.Count; i++)
            if (sets[i].Count <= 0)                                                       // an emptied set rolls again
            {
                List<string> one = RollPerkSet(run, sets, rng, n, Current?.id);
                if (one.Count == 0) break;                                                // nothing free to roll (pool maxed)
                sets[i] = one;
                changed = true;
            }
        while (sets.Count > 0 && sets[^1].Count == 0) { sets.RemoveAt(sets.Count - 1); changed = true; }

        while (sets.Count < want)
        {
            List<string> one = RollPerkSet(run, sets, rng, n, Current?.id);
            if (one.Count == 0) break;
            sets.Add(one);
            changed = true;
        }
        if (sets.Count < want)
        {
            // Pool exhaustion left requested picks unbackable - never let the menu say
            // it's asking about picks that aren't there.
            run.perkPicksPending = sets.Count;
            changed = true;
        }
        if (!changed) return;

        PerkAlloc.WriteSets(run, sets);
        _store.MarkDirty();
    }
    /// <summary>
    /// One fresh perk set: up to `n` distinct cards, excluding every offer still
    /// standing in `sets`. If nothing is left that way, the other sets' offers are
    /// allowed again.
    /// Cursed cards come from the separate cursed pool - about 5% of sets get one
    /// when there's at least one regular alternative, never alone (the tradeoff is
    /// the point). A set is never all curses.
    /// </summary>
    private static List<string> RollPerkSet(RunSave run, List<List<string>> sets, System.Random rng, int n, string classId)
    {
        List<string> picks = new();

        List<string> pool = new(), cursePool = new();
        foreach (PerkDef p in Plugin.Rpg.perks)
            if (Perks.Offerable(run, p) && !sets.Exists(s => s.Contains(p.id))) (p.cursed ? cursePool : pool).Add(p.id);
        if (pool.Count == 0 && cursePool.Count == 0)
            foreach (PerkDef p in Plugin.Rpg.perks) if (Perks.Offerable(run, p)) (p.cursed ? cursePool : pool).Add(p.id);

        bool cursedSet = cursePool.Count > 0 && n >= 2 && pool.Count > 0 && rng.NextDouble() * 100 < 5;

        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            if (cursedSet && i == n - 1) break;                                 // the gamble is its own card, not a regular draw
            string id = Perks.WeightedPick(pool, run, classId, rng);
            if (id == null) break;
            picks.Add(id);
            pool.Remove(id);
        }
        if (cursedSet)
        {
            string curse = cursePool[rng.Next(cursePool.Count)];
            picks.Insert(rng.Next(picks.Count + 1), curse);
        }
        return picks;
    }
    public void RollPerkChoices()
    {
        RunSave run = _store.Data;
        _perkPending.Clear();
        run.perkChoices.Clear();
        run.perkChoiceSets.Clear();
        // Re-roll every open set, first one included.
        EnsurePerkChoices();
        if (run.perkChoices.Count == 0) run.perkPicksPending = 0;   // nothing could be offered
        _store.MarkDirty();
    }
    public void PickPerk(string id)
    {
        RunSave run = _store.Data;
        if (run.perkPicksPending <= 0 || !run.perkChoices.Contains(id) || PerksBusy) return;
        _perkPending.Clear();
        _perkPending[0] = id;
        ConfirmPerks();
    }
    public void OnLevelStart()
    {
        NetReliability.CancelAll("The level changed");   // rides the old level out otherwise - an arrival must be applied where the player is now
        Game.ClearSceneCache();          // scene objects just changed - force one fresh lookup
        Upgrades.ClearPaid();            // a new level is a new run of upgrades to be charged for
        _extractionsThisLevel = 0;
        DepthLevelStart();
        OnLevelStartClasses();
        OnLevelStartPerks();
        OnLevelStartAttrs();
        GearOnLevelStart();
        CursesOnLevelStart();
        ShopOnLevelStart();
        OnLevelStartTeam();
        ClearPartDrops();
        _store.Data.deathSavesUsed = 0;
        _store.Data.deathSavesLevel = -1;
        _deathSavesTagged = null;
        _invulnUntil = 0f;                      // toll i-frames never carry between levels
        _lastDamageTime = -999f;                // let ambient off-screen damage through again
        _lastSeenHp = -1;                       // re-baseline health-delta detection
        _healSampleHp = -1;
        _healCount = 0;
        _regenAcc = 0f;
        _allyHealAcc.Clear();
        _levelStartTime = Time.time;
        // Tracked scene fields can still point at the old level's objects. Open a window
        // in which they relink to the live ones; it covers a slow server join, where the
        // sync can land seconds after the load event.
        TrackedField.OpenRebaseWindow(6f);
        ResetAbilityState(false);
        _statsDirty = true;
    }
    public static Color ParseColor(string hex) => ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;

    // Loyalty Card: never below the first tier.
    public int ShopTier => ShopX.Tier(Account.Active("loyalty_card") ? Mathf.Max(_store.Data.shopRep, ShopX.TierAt[1]) : _store.Data.shopRep);
    private void Vendor(string[] lines) { _vendorLine = lines[Random.Range(0, lines.Length)]; _vendorLineAt = Time.unscaledTime; }
    private void TickShop(PlayerAvatar local)
    {
        // Next item off the cart. One every 0.6s rather than all at once.
        if (_cartQueue.Count > 0 && Time.unscaledTime >= _nextCartBuy)
        {
            _nextCartBuy = Time.unscaledTime + 0.6f;
            _cartQueue.Dequeue()();
        }

        // Ticked every frame, not once a second like Regeneration - that's seconds of
        // standing in a corner near dead just to heal a sliver.
        float patch = Mathf.Clamp(_stats.Custom("shop.medpatch"), 0f, 40f);
        // Once a level.
        if (patch > 0f && Game.InLevel() && _medPatchLevel != RunInfo.LevelIndex
            && local.playerHealth != null && Game.IsAlive(local) && !Difficulty.IronBodies)
        {
            int h = Game.Health(local.playerHealth), mh = Mathf.Max(1, Game.MaxHealth(local.playerHealth));
            if (h < mh * 0.3f)
            {
                _medPatchLevel = RunInfo.LevelIndex;
                Game.HealSelf(local.playerHealth, Mathf.RoundToInt(patch), false);
                NoteHeal(Mathf.RoundToInt(patch), HealKind.Instant, "Med Patch");
            }
        }

        if (Time.unscaledTime < _nextShopTick) return;
        _nextShopTick = Time.unscaledTime + 1f;

        RunSave save = _store.Data;
        bool shopScene = Game.InShopLevel() && !Game.IsLoading();
        if (shopScene && !_shopRotatedScene && save.shopVisit != RunInfo.LevelIndex) { RotateStock(); return; }
        if (shopScene) { _shopRotatedScene = true; return; }
        if (Plugin.Cfg.ShopAnywhere.Value && save.shopStock.Count == 0) { RotateStock(); return; }
    }
}
