/*
 * Client-side per-frame logic for wager banners, the gunsmith's cart recharge, class-stat sync and
 * timed buffs, all held in fields of one MonoBehaviour. Server bet updates land in _betMarks
 * through OnBetState, and DrawBetMarks draws and expires them on repaint. TickNewClasses drives
 * each frame. It runs the cart charger, where a scan every 0.25 s sets _ccState for
 * DrawCartCharger to read. It also expires buffs and re-adds them to _stats, and refreshes the
 * monster and aura checks twice a second. NewClassDamageMult and OnHitTaken read the same buff
 * list and class stats to scale incoming hits.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Object = UnityEngine.Object;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>A wager this run: a toast and an error sound when one is
    /// already running or the level's limit is used up.</summary>
    private bool BetAllowedLocally()
    {
        // A running bet is checked first, so it gets its own toast even when the level limit is
        // also spent.
        if (MyBet() != null)
        {
            Toast("You already have a bet running", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return false;
        }
        // Only a known limit of exactly 0 blocks. An unknown (negative) limit lets the bet go to
        // the server.
        if (LimitsKnown && _betLeft == 0)
        {
            Toast("Double or Nothing: already used this level", Color.gray, 3f);
            MenuSound(UiSound.Error);
            return false;
        }
        return true;
    }

    /// <summary>Every player ticks his own copy from the server's order, so all
    /// screens agree. A message ends the wager and is shown as a notice.</summary>
    public void OnBetState(int viewId, int actor, float mult, float remaining, float armed, string message)
    {
        // A non-empty message is a final result, so the mark is dropped. The colour follows the
        // multiplier: 0 or less is a loss, up to 1.001 is even, and anything above is a win.
        if (message != "")
        {
            _betMarks.Remove(viewId);
            var col = mult <= 0f
                ? new Color(1f, 0.42f, 0.38f)
                : mult <= 1.001f
                    ? new Color(0.7f, 0.7f, 0.72f)
                    : new Color(1f, 0.18f, 0.6f);
            Notify(PopupKind.Other, message, col);
            // Zeroing this makes the next HUD build due at once.
            _nextHudBuild = 0;
            return;
        }
        // Marks are keyed by view id. An update for a known id reuses its object, so the cached
        // Target and LookedUp survive.
        if (!_betMarks.TryGetValue(viewId, out var m)) _betMarks[viewId] = m = new BetMark();
        m.Actor = actor;
        m.Mult = mult;
        m.Remaining = remaining;
        m.Armed = armed;
        // DrawBetMarks drops a mark that has had no update for 4 s.
        m.At = Time.unscaledTime;
        // Remaining is rounded up, so 2.1 s shows as 3s. While Armed is below 1 the text ends in
        // ARMING.
        m.Text = armed < 1f
            ? $"x{mult:0.0}  {UnityEngine.Mathf.CeilToInt(remaining)}s  ARMING"
            : $"x{mult:0.0}  {UnityEngine.Mathf.CeilToInt(remaining)}s";
    }

    /// <summary>The wager banner over the stake. It rides the object itself, so
    /// it follows it and dies with it.</summary>
    private void DrawBetMarks()
    {
        // Drawing and expiry happen only on Repaint, once per frame rather than on every IMGUI
        // event.
        if (_betMarks.Count == 0 || Event.current.type != EventType.Repaint) return;
        var cam = Camera.main;
        if (cam == null) return;
        var t = Time.unscaledTime;
        // Screen pixels are divided by the UI scale to get GUI coordinates. The scale is floored
        // at 0.01 so it never divides by zero.
        var s = UnityEngine.Mathf.Max(0.01f, _lastUiScale);
        // Expired ids are gathered and removed after the loop, because a Dictionary can't change
        // while it is enumerated.
        _betGone.Clear();
        foreach (var kv in _betMarks)
        {
            var m = kv.Value;
            if (t - m.At > 4f) { _betGone.Add(kv.Key); continue; }
            // A missing target is looked up at most once a second per mark. A destroyed object
            // compares equal to null in Unity, so it is searched for again.
            if (m.Target == null && t >= m.LookedUp)
            {
                m.LookedUp = t + 1f;
                var view = PhotonView.Find(kv.Key);
                m.Target = view != null ? view.transform : null;
            }
            if (m.Target == null) continue;
            var o = Game.ToScreen(cam, m.Target.position + Vector3.up * 0.7f);
            // z of 0 or less means the point is behind the camera.
            if (o.z <= 0) continue;
            var sx = o.x / s;
            // Screen y grows upward and GUI y grows downward, hence the flip.
            var sy = (Screen.height - o.y) / s;
            var w = 260f * _fontMul;
            var h = LineH(_h2Center);
            // The banner is centred on the point and sits just above it.
            ShadowLabel(new Rect(sx - w / 2f, sy - h, w, h), m.Text, _h2Center, new Color(1f, 0.18f, 0.6f), 2f);
        }
        foreach (var id in _betGone) _betMarks.Remove(id);
    }

    /// <summary>
    /// The charger exists only for the gunsmith class with a positive charge_rate stat.
    /// </summary>
    private bool HasFieldCharger => CurrentId == "gunsmith" && ClassStat("gunsmith.charge_rate") > 0;

    private void TickCartCharger(PlayerAvatar local)
    {
        // Outside these conditions all charger state resets, so no stale prompt, marker or partial
        // hold survives.
        if (!HasFieldCharger || !Game.InLevel() || !Game.IsAlive(local))
        {
            _ccState = ChargeState.Off;
            _ccMarks.Clear();
            _ccHoldStart = -1f;
            return;
        }
        if (Time.time >= _ccNextScan)
        {
            _ccNextScan = Time.time + 0.25f;
            ScanCharger(local);
        }
        // Hold the Interact key beside the cart.
        var down = false;
        // An input error is swallowed and treated as not held. The held input is InputKey.Aim.
        try { down = SemiFunc.InputHold(InputKey.Aim); }
        catch { }
        // Releasing the input clears the one-shot lock and the hold timer.
        if (!down)
        {
            _ccWaitRelease = false;
            _ccHoldStart = -1f;
            return;
        }
        // While locked, in the menu or not Ready, the timer stays reset. A hold begun before the
        // cart was Ready starts counting only once it is.
        if (_ccWaitRelease || _menuOpen || _ccState != ChargeState.Ready)
        {
            _ccHoldStart = -1f;
            return;
        }
        if (_ccHoldStart < 0) _ccHoldStart = Time.time;
        // A send needs _ccHold seconds of holding and at least 0.8 s since the last send. For
        // example, with _ccHold 1.5, a hold begun at t=10 sends at t=11.5.
        if (Time.time - _ccHoldStart < _ccHold || Time.time - _ccSentAt < 0.8f) return;
        _ccSentAt = Time.time;
        _ccHoldStart = -1f;
        _ccWaitRelease = true;
        // The client sends only the request with the player's position.
        Net.SendClassAction(ClassHost.Act.CartRecharge, local.transform.position, System.Array.Empty<float>());
        MenuSound(UiSound.Tick);
    }

    private void ScanCharger(PlayerAvatar local)
    {
        // Each pass starts from Off with no marks, so any early return leaves the prompt hidden.
        _ccState = ChargeState.Off;
        _ccMarks.Clear();
        if (Time.time >= _ccCartsAt)
        {
            _ccCartsAt = Time.time + 2f;
            // A failed search leaves an empty array rather than null, so the loops below stay
            // valid.
            try { _ccCarts = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None); }
            catch { _ccCarts = System.Array.Empty<PhysGrabCart>(); }
        }
        var reach = ClassHost.ChargerReach(local);
        // Hold time is derived from the charge rate on every scan, so a stat change takes effect
        // within 0.25 s.
        _ccHold = ClassHost.ChargerHoldSeconds(ClassHost.ChargerRate(local, ClassStat("gunsmith.charge_rate")));
        var p = local.transform.position;
        var near = false;
        var any = false;
        foreach (var cart in _ccCarts)
        {
            if (cart == null) continue;
            var dd = (cart.transform.position - p).sqrMagnitude;
            // Carts beyond 15 units are ignored. Squared distances avoid a square root.
            if (dd > 15f * 15f) continue;
            var total = BatteryRule.CartBatteries(cart, _ccBatteries);
            // Any cart holding batteries gets a marker, even beyond reach. Only carts within reach
            // set near.
            if (_ccBatteries.Count > 0) _ccMarks.Add(new CartMark { Cart = cart, Count = _ccBatteries.Count, Total = total });
            if (dd > reach * reach) continue;
            near = true;
            // The state becomes Ready only if a cart in reach has a total above 0.5; otherwise it
            // is NoBattery.
            if (total > 0.5f) any = true;
        }
        var grabber = local.physGrabber;
        // The held object is read by field name from the grabber, and stays null unless grabbed is
        // true.
        var held = grabber != null && Game.Get(grabber, "grabbed", false)
            ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject") : null;
        // The prompt needs a cart in reach and a held object that OverclockWeapons supports.
        if (!near || held == null || !OverclockWeapons.Supported(held, out _)) return;
        // The battery may sit on the root or on a child.
        var battery = held.GetComponent<ItemBattery>() ?? held.GetComponentInChildren<ItemBattery>();
        if (battery == null) return;
        _ccGunLife = BatteryRule.Life(battery);
        // Full takes priority over Ready, so a gun at 99.5% or more shows "Gun is full" even
        // beside charged carts.
        _ccState = _ccGunLife >= 99.5f ? ChargeState.Full : any ? ChargeState.Ready : ChargeState.NoBattery;
    }

    private string InteractKey()
    {
        // The cached text is returned between refreshes. On any failure the previous text stays.
        if (Time.unscaledTime < _ccKeyAt) return _ccKey;
        _ccKeyAt = Time.unscaledTime + 3f;
        try
        {
            if (!_keyStringLooked)
            {
                _keyStringLooked = true;
                // These are looked up only once. If the method or field isn't found they stay
                // null, and every later call returns the cached text.
                _keyStringM = AccessTools.Method(typeof(InputManager), "GetKeyString", [typeof(InputKey)]);
                _imField = AccessTools.Field(typeof(InputManager), "instance");
            }
            var im = _imField?.GetValue(null);
            if (_keyStringM != null && im != null)
            {
                var raw = _keyStringM.Invoke(im, [InputKey.Aim]) as string;
                if (raw is { Length: > 0 })
                {
                    // Only the part after the last '/' of the binding path is kept. With no '/',
                    // LastIndexOf gives -1 and the whole string is kept.
                    var s = raw[(raw.LastIndexOf('/') + 1)..];
                    // Mouse buttons and gamepad face buttons get short names. Other names longer
                    // than 2 characters get a capital first letter (space becomes Space); shorter
                    // ones are upper-cased (e becomes E).
                    _ccKey = s switch
                    {
                        "leftButton" => "LMB",
                        "rightButton" => "RMB",
                        "middleButton" => "MMB",
                        "buttonSouth" => "A",
                        "buttonEast" => "B",
                        "buttonWest" => "X",
                        "buttonNorth" => "Y",
                        _ => s.Length > 2 ? char.ToUpperInvariant(s[0]) + s[1..] : s.ToUpperInvariant(),
                    };
                }
            }
        }
        catch { }
        return _ccKey;
    }

    private void DrawCartCharger(float vw, float vh)
    {
        if (Event.current.type != EventType.Repaint || _menuOpen || !HasFieldCharger) return;
        // A fixed hex colour is used when no class is set.
        var col = ParseColor(Current?.color ?? "#FFC04D");
        // Cart markers are drawn even when the prompt is Off.
        DrawCartMarks(vw, vh, col);
        if (_ccState == ChargeState.Off) return;
        var text = _ccState switch
        {
            ChargeState.Full => "Gun is full",
            ChargeState.NoBattery => "No battery in cart",
            _ => $"[Hold {InteractKey()}] Recharge from cart  <color=#9a9ca0>(gun {_ccGunLife:0}%)</color>",
        };
        var lh = LineH(_smallCenter) + 2f;
        // The width fits the text plus padding. It is at least 260 times the font scale and at
        // most the view width minus 32.
        var w = Mathf.Min(vw - 32f, Mathf.Max(260f * _fontMul, TextW(text, _smallCenter) + S4));
        var box = new Rect((vw - w) / 2f, vh * 0.6f, w, lh);
        ShadowLabel(box, text, _smallCenter,
            _ccState == ChargeState.Ready ? TextMain : CcDim);
        if (_ccState == ChargeState.Ready)
        {
            // While held, the bar shows hold progress. For 0.5 s after a send it is full, and
            // otherwise empty. The 0.1 s floor avoids dividing by a zero hold time.
            var p = _ccHoldStart >= 0f ? Mathf.Clamp01((Time.time - _ccHoldStart) / Mathf.Max(0.1f, _ccHold))
                : Time.time - _ccSentAt < 0.5f ? 1f : 0f;
            var barH = 6f * _fontMul;
            var barW = Mathf.Min(w, 220f * _fontMul);
            var bar = new Rect((vw - barW) / 2f, box.yMax + 2f, barW, barH);
            Fill(bar, new Color(0f, 0f, 0f, 0.55f));
            if (p > 0f) Fill(new Rect(bar.x, bar.y, bar.width * p, barH), col);
            Border(bar, new Color(1f, 1f, 1f, 0.35f));
        }
    }

    private void DrawCartMarks(float vw, float vh, Color col)
    {
        if (_ccMarks.Count == 0) return;
        var cam = Camera.main;
        if (cam == null) return;
        var s = UnityEngine.Mathf.Max(0.01f, _lastUiScale);
        var cw = 22f * _fontMul;
        var ch = 12f * _fontMul;
        var lh = LineH(_smallCenter);
        foreach (var m0 in _ccMarks)
        {
            var m = m0;
            if (m.Cart == null) continue;
            var o = Game.ToScreen(cam, m.Cart.transform.position + Vector3.up * 1.3f);
            if (o.z <= 0) continue;
            var sx = o.x / s;
            var sy = (Screen.height - o.y) / s;
            // Markers outside the visible view are skipped.
            if (sx < 0 || sx > vw || sy < 0 || sy > vh) continue;
            var count = "x" + m.Count.ToString();
            var tw = TextW(count, _smallCenter) + 4f;
            // The card, its tab and the count label are centred together on the cart.
            var x = sx - (cw + 4f + tw) / 2f;
            var y = sy - ch / 2f;
            var card = new Rect(x, y, cw, ch);
            Fill(new Rect(card.x - 1f, card.y - 1f, card.width + 2f + 4f * _fontMul, card.height + 2f), new Color(0f, 0f, 0f, 0.45f));
            Fill(card, new Color(0.08f, 0.09f, 0.10f, 0.85f));
            Fill(new Rect(card.xMax, card.y + ch * 0.3f, 3f * _fontMul, ch * 0.4f), col);
            // The fill fraction is the cart's battery total over 100, clamped. For example, a
            // Total of 45 fills 45% of the inner card.
            var frac = Mathf.Clamp01(m.Total / 100f);
            Fill(new Rect(card.x + 2f, card.y + 2f, (cw - 4f) * frac, ch - 4f), col);
            Border(card, col);
            ShadowLabel(new Rect(card.xMax + 4f * _fontMul + 2f, sy - lh / 2f, tw + 4f, lh), count, _smallCenter, TextMain);
        }
    }

    /// <summary>
    /// Empty when no class is chosen; every class check compares against this.
    /// </summary>
    public string CurrentId => Current?.id ?? "";

    public float ClassStat(string name)
    {
        return _stats.Custom(name);
    }

    private void TickClassStatsSend()
    {
        if (!Game.IsMultiplayer()) return;
        var pg = PhysGrabber.instance;
        // With no PhysGrabber, -1 and -10 are sent in place of real grab and throw values.
        var g = pg != null ? pg.grabStrength : -1f;
        var th = pg != null ? pg.throwStrength : -10f;
        // Held grips change throw force every push; without this the server
        // replays a stale throw forever. Cheap check, rare resend.
        if (Time.unscaledTime >= _nextGripCheck)
        {
            _nextGripCheck = Time.unscaledTime + 0.5f;
            // A change of more than 0.02 in either value zeroes the send time. That forces a send
            // now instead of waiting out the 10 s gap.
            if (Mathf.Abs(g - _sentGrab) > 0.02f || Mathf.Abs(th - _sentThrow) > 0.02f)
                _classStatsSendAt = 0f;
        }
        if (Time.unscaledTime < _classStatsSendAt) return;
        // Otherwise sends are spaced 10 s apart.
        _classStatsSendAt = Time.unscaledTime + 10f;
        var cls = CurrentId;
        // Class-prefixed stats go in first. The set, perk, attr, gear and shop stats are merged
        // over them, and a later write wins on an equal key.
        if (cls != "") _stats.CustomWithPrefix(cls + ".", _classStatsBuf);
        else _classStatsBuf.Clear();
        _stats.CustomWithPrefix("set.", _setStatsBuf);
        foreach (var kv in _setStatsBuf) _classStatsBuf[kv.Key] = kv.Value;
        _stats.CustomWithPrefix("perk.", _setStatsBuf);
        foreach (var kv in _setStatsBuf) _classStatsBuf[kv.Key] = kv.Value;
        _stats.CustomWithPrefix("attr.", _setStatsBuf);
        foreach (var kv in _setStatsBuf) _classStatsBuf[kv.Key] = kv.Value;
        _stats.CustomWithPrefix("gear.", _setStatsBuf);
        foreach (var kv in _setStatsBuf) _classStatsBuf[kv.Key] = kv.Value;
        _stats.CustomWithPrefix("shop.", _setStatsBuf);
        foreach (var kv in _setStatsBuf) _classStatsBuf[kv.Key] = kv.Value;
        // Values are recorded as sent, so the drift check compares against what was last sent.
        _sentGrab = g;
        _sentThrow = th;
        Net.SendClassStats(ClassStats.Encode(cls, _classStatsBuf), g, th);
    }

    public void OnAllyBuff(AllyBuff b)
    {
        // Only buffs with a speed, grip or guard part are kept as timed entries. Their duration is
        // floored at 0.5 s.
        if (b.Speed > 0 || b.Grip > 0 || b.Guard > 0)
            _buffs.Add(new TimedBuff
            {
                Speed = b.Speed,
                Grip = b.Grip,
                Guard = b.Guard,
                Until = Time.time + Mathf.Max(0.5f, b.Duration),
                Source = b.Source ?? "",
            });
        // A brute with the war_cry synergy gains frenzy stacks from Rally Cry. The synergy value
        // is rounded and clamped to 0–3, so 2.6 gives 3.
        if (b.Source == "Rally Cry" && CurrentId == "brute"
            && Synergies.Has(Game.LocalPlayer(), "war_cry"))
        {
            for (var i = 0; i < Mathf.Clamp(Mathf.RoundToInt(Synergies.V("war_cry")), 0, 3); i++) AddFrenzy();
        }
        // Health is applied 0.6 s later by TickNewClasses.
        if (b.HealthPct > 0)
        {
            _pendingHealthPct = b.HealthPct;
            _pendingHealthAt = Time.time + 0.6f;
        }
        if (b.StaminaPct > 0)
        {
            var pc = PlayerController.instance;
            if (pc != null)
            {
                var maxE = Game.Get(pc, "EnergyStart", 0f);
                var cur = Game.Get(pc, "EnergyCurrent", 0f);
                // Stamina adds a percent of max energy, capped at max. For example, max 40,
                // current 30 and 50% give min(40, 50) = 40.
                Game.Set(pc, "EnergyCurrent", Mathf.Min(maxE, cur + maxE * b.StaminaPct / 100f));
            }
        }
        // A notice appears only for a buff with a source and a timed part.
        if (!string.IsNullOrEmpty(b.Source)
            && (b.Speed > 0 || b.Guard > 0 || b.Grip > 0))
            Notify(PopupKind.Other, b.Source + ": " + BuffText(b.Speed, b.Grip, b.Guard), ParseColor(Current?.color ?? "#FFFFFF"), "buff:" + b.Source);
    }

    private static string BuffText(float speed, float grip, float guard)
    {
        // Gives an empty string when all three values are zero or less.
        var parts = new List<string>();
        if (speed > 0) parts.Add($"+{speed:0}% speed");
        if (grip > 0) parts.Add($"+{grip:0}% grip");
        if (guard > 0) parts.Add($"-{guard:0}% damage");
        return string.Join(", ", parts);
    }

    private void AddSelfBuff(AllyBuff b)
    {
        // Self buffs take the same path as ally buffs, notice included.
        OnAllyBuff(b);
    }

    /// <summary>One of your own made by you, for the seconds the rule says.</summary>
    private void AddSelfDyn(Stat s, float v, float seconds)
    {
        _selfDyn.Add((s, v, Time.time + seconds));
    }

    /// <summary>Upkeep, traps, near-only bonuses; cheap, local.</summary>
    private void TickNewClasses(PlayerAvatar local)
    {
        var t = Time.time;
        var id = CurrentId;

        TickCartCharger(local);

        // Expired entries are removed back to front so RemoveAt doesn't skip items.
        for (var i = _buffs.Count - 1; i >= 0; i--)
            if (t >= _buffs[i].Until)
                _buffs.RemoveAt(i);
        for (var i = _selfDyn.Count - 1; i >= 0; i--)
            if (t >= _selfDyn[i].Until)
                _selfDyn.RemoveAt(i);

        // Timed buffs don't stack. The largest speed goes to both move and sprint speed, and the
        // largest grip to grab strength.
        var sprint = 0f;
        var grip = 0f;
        foreach (var b in _buffs)
        {
            sprint = Mathf.Max(sprint, b.Speed);
            grip = Mathf.Max(grip, b.Grip);
        }
        if (sprint > 0)
        {
            _stats.AddDyn(Stat.MoveSpeed, sprint);
            _stats.AddDyn(Stat.SprintSpeed, sprint);
        }
        if (grip > 0) _stats.AddDyn(Stat.GrabStrength, grip);

        // Each self bonus is added on its own, unlike the max-only ally buffs.
        foreach (var dyn in _selfDyn)
            _stats.AddDyn(dyn.Stat, dyn.Value);

        if (_pendingHealthPct > 0 && t >= _pendingHealthAt) ApplyPendingHealth(local);

        if (t >= _nextNearCheck)
        {
            _nextNearCheck = t + 0.5f;
            _monsterNear = false;
            // Any living enemy within 10 units sets _monsterNear. Checked every 0.5 s.
            foreach (var e in Game.LivingEnemies())
                if ((e.transform.position - local.transform.position).sqrMagnitude < 10f * 10f)
                {
                    _monsterNear = true;
                    break;
                }

            // Every ally's aura counts.
            var sp = 0f;
            var gp = 0f;
            foreach (var (aura, dist) in NearbyAuras(local))
            {
                if (aura.Inspire <= 0 || dist > aura.InspireRadius) continue;
                // An aura counts only within its radius, and its speed and grip are scaled by its
                // Inspire percent. The largest wins: InspireSpeed 20 at Inspire 50 gives 10.
                sp = Mathf.Max(sp, aura.InspireSpeed * aura.Inspire / 100f);
                gp = Mathf.Max(gp, aura.InspireGrip * aura.Inspire / 100f);
            }
            _inspireFromAllies = (sp, gp);
        }
        if (_inspireFromAllies.speed > 0)
        {
            _stats.AddDyn(Stat.MoveSpeed, _inspireFromAllies.speed);
            _stats.AddDyn(Stat.SprintSpeed, _inspireFromAllies.speed);
        }
        if (_inspireFromAllies.grip > 0) _stats.AddDyn(Stat.GrabStrength, _inspireFromAllies.grip);

        // Pact drain applies to every class but the bloodbound; the gate sits inside.
        if (id != "bloodbound") TickPactDrain(local);

        // Re-deal in case the gambler just took a level up.
        if (id == "gambler" && t >= _gambleCheckAt)
        {
            _gambleCheckAt = t + 2f;
            EnsureGambleRoll();
        }

        // Per-class ticks. The physicist's throw bonus is a stat read that is re-added every tick.
        switch (id)
        {
            case "herald": TickHerald(local); break;
            case "mimic": TickMimic(local); break;
            case "undertaker": TickUndertaker(local); break;
            case "physicist":
                _stats.AddDyn(Stat.ThrowStrength, ClassStat("physicist.throw"));
                break;
            case "bloodbound": TickBloodbound(local); break;
        }

        // These run for every class.
        TickThirdWave(local, id);
        TickThreats(local);
        TickAltPassives(local, id, t);
    }

    private float NewClassDamageMult()
    {
        // Guard buffs don't stack either. The largest is capped at 50%, so mul starts between 0.5
        // and 1.
        var cut = 0f;
        foreach (var b in _buffs)
            cut = Mathf.Max(cut, b.Guard);
        var mul = 1f - Mathf.Clamp(cut, 0f, 50f) / 100f;
        // Class reductions multiply on top, each capped at 40% or 30%. For example, a 30% guard
        // and a 20% herald near_guard give 0.7 × 0.8 = 0.56.
        switch (CurrentId)
        {
            case "herald":
                if (_monsterNear) mul *= 1f - Mathf.Clamp(ClassStat("herald.near_guard"), 0f, 40f) / 100f;
                if (_inspire > 50f) mul *= 1f - Mathf.Clamp(ClassStat("herald.rod_guard"), 0f, 40f) / 100f;
                break;
            case "undertaker":
                if (HoldingHead()) mul *= 1f - Mathf.Clamp(ClassStat("undertaker.carry_guard"), 0f, 40f) / 100f;
                break;
            case "juggernaut":
            {
                var anchor = Mathf.Clamp(ClassStat("juggernaut.alt_anchor"), 0f, 30f);
                var still = PlayerController.instance;
                var rb = still != null ? Game.Get<Rigidbody>(still, "rb") : null;
                // The juggernaut anchor needs a speed below 0.5, checked as a squared speed below
                // 0.25.
                if (anchor > 0 && rb != null && rb.linearVelocity.sqrMagnitude < 0.25f) mul *= 1f - anchor / 100f;
                break;
            }
            case "cartwright":
            {
                var shelter = ClassStat("cartwright.cart_shelter");
                // The cartwright shelter needs a cart within 4 units.
                if (shelter > 0 && CartNear(4f)) mul *= 1f - Mathf.Clamp(shelter, 0f, 40f) / 100f;
                break;
            }
        }
        var me = Game.LocalPlayer();
        if (me != null) mul *= SynergyDamageMult(me);
        return mul;
    }

    private void OnHitTaken()
    {
        var grudge = Mathf.Clamp(ClassStat("brute.alt_grudge"), 0f, 60f);
        if (grudge > 0 && CurrentId == "brute")
        {
            // Brute grudge gives a 3 s weapon-damage bonus, capped at 60.
            AddSelfDyn(Stat.WeaponDamage, grudge, 3f);
            _nextCombatSend = 0; // the stamp goes on the next write; none would be coming
        }
        // Each hit gives the herald inspire, never a negative amount, capped at 100.
        if (CurrentId == "herald")
            _inspire = Mathf.Min(100f, _inspire + Mathf.Max(0, ClassStat("herald.hurt_gain")));
    }

    private bool CartNear(float range)
    {
        var me = Game.LocalPlayer();
        if (me == null) return false;
        // Keeps its own cart cache, refreshed every 2 s and separate from the charger's.
        if (Time.time >= _nextCartLook)
        {
            _nextCartLook = Time.time + 2f;
            try { _cartsNear = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None); }
            catch { _cartsNear = System.Array.Empty<PhysGrabCart>(); }
        }
        // Returns on the first cart within range, using squared distances.
        foreach (var c in _cartsNear)
            if (c != null && (c.transform.position - me.transform.position).sqrMagnitude <= range * range)
                return true;
        return false;
    }
}
