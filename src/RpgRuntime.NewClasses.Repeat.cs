/*
 * Drives several class features on the local client: floating bet markers over networked objects,
 * the gunsmith's hold-to-recharge from a cart, periodic broadcast of class stats, incoming ally
 * buffs, per-frame ticking of newer classes, their incoming-damage multiplier and the herald's
 * inspire meter. TickNewClasses is the per-frame hub; it runs the cart charger, expires timed
 * buffs, pushes speed, grip and throw values into the dynamic stat layer, and hands off to
 * class-specific ticks. The Draw methods are IMGUI code that only paint on Repaint events. They
 * read state the ticks leave behind: _betMarks, the _cc charger fields, _buffs, _selfDyn and
 * _inspire.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// A non-empty message means the bet has resolved: the marker is removed and a popup is tinted
    /// by multiplier (red at 0 or below, grey up to about 1, pink above). Otherwise the marker for
    /// this PhotonView id is created or refreshed. For example, mult 2.5, remaining 7.2 and armed
    /// 0.4 give "x2.5  8s  ARMING".
    /// </summary>
    public void OnBetState(int viewId, int actor, float mult, float remaining, float armed, string message)
    {
        if (message != "")
        {
            _betMarks.Remove(viewId);
            Color col = mult <= 0f ? new Color(1f, 0.42f, 0.38f)
                : mult <= 1.001f ? new Color(0.7f, 0.7f, 0.72f) : new Color(1f, 0.18f, 0.6f);
            Notify(PopupKind.Other, message, col, "");
            _nextHudBuild = 0f;
            return;
        }
        if (!_betMarks.TryGetValue(viewId, out BetMark mark)) _betMarks[viewId] = mark = new BetMark();
        mark.Actor = actor; mark.Mult = mult; mark.Remaining = remaining; mark.Armed = armed;
        // Stamped on the unscaled clock; DrawBetMarks drops any marker that has not been refreshed
        // for more than 4 seconds.
        mark.At = Time.unscaledTime;
        mark.Text = armed < 1f
            ? $"x{mult:0.0}  {Mathf.CeilToInt(remaining)}s  ARMING"
            : $"x{mult:0.0}  {Mathf.CeilToInt(remaining)}s";
    }

    private void DrawBetMarks()
    {
        // IMGUI calls OnGUI for layout and input events as well; drawing only on Repaint avoids
        // doing the work several times a frame.
        if (_betMarks.Count == 0 || Event.current.type != EventType.Repaint) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        float now = Time.unscaledTime;
        float us = Mathf.Max(0.01f, _lastUiScale);
        // Expired ids are collected first and removed after the loop, because a Dictionary cannot
        // be changed while it is being enumerated.
        _betGone.Clear();
        foreach (var kv in _betMarks)
        {
            BetMark mark = kv.Value;
            if (now - mark.At > 4f) { _betGone.Add(kv.Key); continue; }
            // The PhotonView lookup is throttled through LookedUp, so a missing target is searched
            // for at most once per second.
            if (mark.Target == null && now >= mark.LookedUp)
            {
                mark.LookedUp = now + 1f;
                PhotonView pv = PhotonView.Find(kv.Key);
                mark.Target = pv != null ? pv.transform : null;
            }
            if (mark.Target == null) continue;
            Vector3 sp = Game.ToScreen(cam, mark.Target.position + Vector3.up * 0.7f);
            // A z of 0 or less means the anchor is behind the camera, so no label is drawn.
            if (sp.z <= 0f) continue;
            // Screen space has its origin at the bottom left and GUI space at the top left, so y
            // is flipped; both axes are divided by the UI scale, clamped to at least 0.01.
            // Example: height 1080, sp.y 800, scale 1.5 gives gy = 280 / 1.5 ≈ 186.7.
            float gx = sp.x / us, gy = (Screen.height - sp.y) / us;
            float w = 260f * _fontMul, lh = LineH(_h2Center);
            // The label is 260 units wide times the font multiplier, centred on gx, with its
            // bottom edge at the anchor point.
            ShadowLabel(new Rect(gx - w / 2f, gy - lh, w, lh), mark.Text, _h2Center, new Color(1f, 0.18f, 0.6f), 2f);
        }
        foreach (int id in _betGone) _betMarks.Remove(id);
    }

    private bool HasFieldCharger => CurrentId == "gunsmith" && ClassStat("gunsmith.charge_rate") > 0f;

    /// <summary>
    /// Hold-to-use state machine: ScanCharger sets _ccState four times a second. Holding Interact
    /// while Ready for _ccHold seconds sends one CartRecharge action. _ccWaitRelease then blocks
    /// another send until the key is let go, and a 0.8 s gap between sends applies as well. Leaving
    /// the class, the level or life resets everything.
    /// </summary>
    private void TickCartCharger(PlayerAvatar local)
    {
        if (!HasFieldCharger || !Game.InLevel() || !Game.IsAlive(local))
        { _ccState = ChargeState.Off; _ccMarks.Clear(); _ccHoldStart = -1f; return; }
        float now = Time.time;
        if (now >= _ccNextScan) { _ccNextScan = now + 0.25f; ScanCharger(local); }
        bool held = false;
        // If the input call throws, the key counts as not held.
        try { held = SemiFunc.InputHold(InputKey.Interact); } catch { }
        if (!held) { _ccWaitRelease = false; _ccHoldStart = -1f; return; }
        // Any blocking condition clears the start time, so the hold timer always counts from zero
        // once the conditions allow it.
        if (_ccWaitRelease || _menuOpen || _ccState != ChargeState.Ready) { _ccHoldStart = -1f; return; }
        if (_ccHoldStart < 0f) _ccHoldStart = now;
        if (now - _ccHoldStart < _ccHold || now - _ccSentAt < 0.8f) return;
        _ccSentAt = now; _ccHoldStart = -1f; _ccWaitRelease = true;
        Net.SendClassAction(ClassHost.Act.CartRecharge, local.transform.position, Array.Empty<float>(), 0, false);
        MenuSound(UiSound.Tick);
    }

    /// <summary>
    /// Rebuilds the state from scratch each scan. Carts within 15 m (225 is 15 squared) that hold
    /// batteries get a badge. A cart inside ClassHost reach marks inReach, and one with more than
    /// 0.5 life marks liveInReach. The held, supported weapon's battery then decides: Full at 99.5
    /// or more, Ready with a live cart in reach, otherwise NoBattery. Any earlier return leaves the
    /// state Off.
    /// </summary>
    private void ScanCharger(PlayerAvatar local)
    {
        _ccState = ChargeState.Off; _ccMarks.Clear();
        // The cart list comes from a scene-wide search, so it is refreshed at most every 2
        // seconds; a failed search leaves an empty list.
        if (Time.time >= _ccCartsAt) { _ccCartsAt = Time.time + 2f;
            try { _ccCarts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None); }
            catch { _ccCarts = Array.Empty<PhysGrabCart>(); } }
        float reach = ClassHost.ChargerReach(local);
        // The hold time needed is derived from the gunsmith charge_rate stat through ClassHost.
        _ccHold = ClassHost.ChargerHoldSeconds(ClassHost.ChargerRate(local, ClassStat("gunsmith.charge_rate")));
        Vector3 me = local.transform.position;
        bool inReach = false, liveInReach = false;
        foreach (PhysGrabCart cart in _ccCarts)
        {
            if (cart == null) continue;
            float d = (cart.transform.position - me).sqrMagnitude;
            if (d > 225f) continue;
            float life = BatteryRule.CartBatteries(cart, _ccBatteries);
            if (_ccBatteries.Count > 0) _ccMarks.Add(new CartMark { Cart = cart, Count = _ccBatteries.Count, Total = life });
            if (d <= reach * reach) { inReach = true; if (life > 0.5f) liveInReach = true; }
        }
        if (!inReach) return;
        var pg = local.physGrabber;
        // The grabbed object is read through Game.Get field lookups, and only while the grabber
        // reports grabbed.
        PhysGrabObject held = pg != null && Game.Get<bool>(pg, "grabbed", false)
            ? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject") : null;
        if (held == null || !OverclockWeapons.Supported(held, out _)) return;
        var bat = held.GetComponent<ItemBattery>() ?? held.GetComponentInChildren<ItemBattery>();
        if (bat == null) return;
        _ccGunLife = BatteryRule.Life(bat);
        _ccState = _ccGunLife >= 99.5f ? ChargeState.Full : (liveInReach ? ChargeState.Ready : ChargeState.NoBattery);
    }

    /// <summary>
    /// The label is cached for 3 s of unscaled time, and the reflection members are resolved only
    /// once. The binding text after the last '/' is mapped: mouse and pad names become short
    /// labels, names longer than 2 characters get a capital first letter, and shorter ones are
    /// uppercased. Examples: "leftButton" gives "LMB" and "space" gives "Space". On any failure the
    /// previous _ccKey is kept.
    /// </summary>
    private string InteractKey()
    {
        if (Time.unscaledTime < _ccKeyAt) return _ccKey;
        _ccKeyAt = Time.unscaledTime + 3f;
        try
        {
            if (!_keyStringLooked)
            {
                _keyStringLooked = true;
                _keyStringM = AccessTools.Method(typeof(InputManager), "GetKeyString", new[] { typeof(InputKey) });
                _imField = AccessTools.Field(typeof(InputManager), "instance");
            }
            object im = _imField?.GetValue(null);
            if (_keyStringM != null && im != null)
            {
                string raw = _keyStringM.Invoke(im, new object[] { InputKey.Interact }) as string;
                if (!string.IsNullOrEmpty(raw))
                {
                    string name = raw.Substring(raw.LastIndexOf('/') + 1);
                    string pretty = name switch
                    {
                        "leftButton" => "LMB",
                        "rightButton" => "RMB",
                        "buttonSouth" => "A",
                        "buttonEast" => "B",
                        "buttonWest" => "X",
                        "buttonNorth" => "Y",
                        "middleButton" => "MMB",
                        _ => name.Length > 2
                            ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name.ToUpperInvariant()
                    };
                    _ccKey = pretty;
                }
            }
        }
        catch { }
        return _ccKey;
    }

    /// <summary>
    /// Cart badges draw whenever the charger exists; the prompt draws only when the state is not
    /// Off. Its width is at least 260 times the font multiplier or the text width plus 24, capped
    /// at the view width minus 32, and it sits at 60% of the view height.
    /// </summary>
    private void DrawCartCharger(float vw, float vh)
    {
        if (Event.current.type != EventType.Repaint || _menuOpen || !HasFieldCharger) return;
        Color accent = ParseColor(Current?.color ?? "#FFC04D");
        DrawCartMarks(vw, vh, accent);
        if (_ccState == ChargeState.Off) return;
        string text = _ccState switch
        {
            ChargeState.Full => "Gun is full",
            ChargeState.NoBattery => "No battery in cart",
            _ => $"[Hold {InteractKey()}] Recharge from cart  <color=#9a9ca0>(gun {_ccGunLife:0}%)</color>",
        };
        float h = LineH(_smallCenter) + 2f;
        float w = Mathf.Min(vw - 32f, Mathf.Max(260f * _fontMul, TextW(text, _smallCenter) + 24f));
        var r = new Rect((vw - w) / 2f, vh * 0.6f, w, h);
        ShadowLabel(r, text, _smallCenter, _ccState == ChargeState.Ready ? TextMain : CcDim);
        if (_ccState != ChargeState.Ready) return;
        // The bar fill is the elapsed hold divided by the hold time, floored at 0.1 s to avoid
        // dividing by zero; for example, 0.6 s into a 1.5 s hold gives 0.4. After a send the bar
        // shows full for 0.5 s.
        float held = _ccHoldStart >= 0f ? Mathf.Clamp01((Time.time - _ccHoldStart) / Mathf.Max(0.1f, _ccHold))
            : (Time.time - _ccSentAt < 0.5f ? 1f : 0f);
        float bh = 6f * _fontMul, bw = Mathf.Min(w, 220f * _fontMul);
        var bar = new Rect((vw - bw) / 2f, r.yMax + 2f, bw, bh);
        Fill(bar, new Color(0f, 0f, 0f, 0.55f));
        if (held > 0f) Fill(new Rect(bar.x, bar.y, bar.width * held, bh), accent);
        Border(bar, new Color(1f, 1f, 1f, 0.35f));
    }

    /// <summary>
    /// Each cart gets a battery-like badge (dark box, accent nub on the right, fill from Total /
    /// 100 clamped to 0–1) followed by an "xN" count. Badge and label are centred together on the
    /// anchor, and anchors outside the view are skipped. Example: Total 40 fills 40%; Total 150
    /// fills completely.
    /// </summary>
    private void DrawCartMarks(float vw, float vh, Color col)
    {
        if (_ccMarks.Count == 0) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        float us = Mathf.Max(0.01f, _lastUiScale);
        float w = 22f * _fontMul, h = 12f * _fontMul, lh = LineH(_smallCenter);
        foreach (CartMark mark in _ccMarks)
        {
            if (mark.Cart == null) continue;
            Vector3 sp = Game.ToScreen(cam, mark.Cart.transform.position + Vector3.up * 1.3f);
            if (sp.z <= 0f) continue;
            float gx = sp.x / us, gy = (Screen.height - sp.y) / us;
            if (gx < 0f || gx > vw || gy < 0f || gy > vh) continue;
            string countText = "x" + mark.Count;
            float labW = TextW(countText, _smallCenter) + 4f;
            float total = w + 4f + labW;
            var badge = new Rect(gx - total / 2f, gy - h / 2f, w, h);
            Fill(new Rect(badge.x - 1f, badge.y - 1f, badge.width + 2f + 4f * _fontMul, badge.height + 2f),
                new Color(0f, 0f, 0f, 0.45f));
            Fill(badge, new Color(0.08f, 0.09f, 0.10f, 0.85f));
            Fill(new Rect(badge.xMax, badge.y + h * 0.3f, 3f * _fontMul, h * 0.4f), col);
            float pct = Mathf.Clamp01(mark.Total / 100f);
            Fill(new Rect(badge.x + 2f, badge.y + 2f, (w - 4f) * pct, h - 4f), col);
            Border(badge, col);
            ShadowLabel(new Rect(badge.xMax + 4f * _fontMul + 2f, gy - lh / 2f, labW + 4f, lh),
                countText, _smallCenter, TextMain);
        }
    }

    /// <summary>
    /// Empty string when no class is selected; the class checks below compare against this.
    /// </summary>
    public string CurrentId => Current?.id ?? "";

    public float ClassStat(string name) => _stats.Custom(name);

    // Sends the class, set, perk, attribute, gear and shop stats plus grab and
    // throw strength to the room.
    private void TickClassStatsSend()
    {
        // Only runs in multiplayer. Without a grabber, -1 and -10 are sent in place of grab and
        // throw strength.
        if (!Game.IsMultiplayer()) return;
        var grip = PhysGrabber.instance;
        float g = grip != null ? grip.grabStrength : -1f;
        float t = grip != null ? grip.throwStrength : -10f;
        // Resend at once when grab or throw strength changes (a grip upgrade).
        if (Time.unscaledTime >= _nextGripCheck)
        {
            _nextGripCheck = Time.unscaledTime + 0.5f;
            // A change above 0.02 zeroes the timer, so the send below happens in this same call;
            // otherwise stats go out every 10 seconds.
            if (Mathf.Abs(g - _sentGrab) > 0.02f || Mathf.Abs(t - _sentThrow) > 0.02f)
                _classStatsSendAt = 0f;
        }
        if (Time.unscaledTime < _classStatsSendAt) return;
        _classStatsSendAt = Time.unscaledTime + 10f;
        string id = CurrentId;
        // _setStatsBuf is reused as scratch space for each prefix and merged into _classStatsBuf.
        // With no class, the buffer is cleared, so only the shared prefixes are sent.
        if (id != "") _stats.CustomWithPrefix(id + ".", _classStatsBuf); else _classStatsBuf.Clear();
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
        // The sent values become the baseline for the next change check.
        _sentGrab = g; _sentThrow = t;
        Net.SendClassStats(ClassStats.Encode(id, _classStatsBuf), g, t);
    }

    /// <summary>
    /// Adds a timed stat buff when any of speed, grip or guard is positive, lasting at least 0.5 s.
    /// Health is queued 0.6 s ahead and applied by TickNewClasses. Stamina is added at once as a
    /// percentage of the maximum, capped at the maximum: with max 100, current 70 and 50%, the
    /// result is min(100, 120) = 100.
    /// </summary>
    public void OnAllyBuff(AllyBuff b)
    {
        bool stat = b.Speed > 0f || b.Grip > 0f || b.Guard > 0f;
        if (stat) _buffs.Add(new TimedBuff { Speed = b.Speed, Grip = b.Grip, Guard = b.Guard, Until = Time.time + Mathf.Max(0.5f, b.Duration), Source = b.Source ?? "" });
        if (b.Source == "Rally Cry" && CurrentId == "brute" && Synergies.Has(Game.LocalPlayer(), "war_cry"))
            for (int wc = 0; wc < Mathf.Clamp(Mathf.RoundToInt(Synergies.V("war_cry")), 0, 3); wc++) AddFrenzy();
        if (b.HealthPct > 0f) { _pendingHealthPct = b.HealthPct; _pendingHealthAt = Time.time + 0.6f; }
        if (b.StaminaPct > 0f)
        {
            var pc = PlayerController.instance;
            if (pc != null)
            {
                float max = Game.Get<float>(pc, "EnergyStart"), cur = Game.Get<float>(pc, "EnergyCurrent");
                Game.Set(pc, "EnergyCurrent", Mathf.Min(max, cur + max * b.StaminaPct / 100f));
            }
        }
        // A popup appears only when the buff names a source; its key "buff:" plus the source ties
        // repeats from one source together.
        if (!string.IsNullOrEmpty(b.Source) && (stat || b.Guard > 0f || b.Grip > 0f))
            Notify(PopupKind.Other, b.Source + ": " + BuffText(b.Speed, b.Grip, b.Guard), ParseColor(Current?.color ?? "#FFFFFF"), "buff:" + b.Source);
    }

    /// <summary>
    /// Builds text such as "+15% speed, -20% damage" for speed 15, grip 0 and guard 20; all zeros
    /// give an empty string.
    /// </summary>
    private static string BuffText(float speed, float grip, float guard)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (speed > 0f) parts.Add($"+{speed:0}% speed");
        if (grip > 0f) parts.Add($"+{grip:0}% grip");
        if (guard > 0f) parts.Add($"-{guard:0}% damage");
        return string.Join(", ", parts);
    }

    // Self-buffs take the same path as ally buffs.
    private void AddSelfBuff(AllyBuff b) => OnAllyBuff(b);

    // A timed self stat layer.
    private void AddSelfDyn(Stat s, float v, float seconds) => _selfDyn.Add((s, v, Time.time + seconds));

    /// <summary>
    /// The order matters: buffs and self layers expire before they are summed, so an expired buff
    /// adds nothing in its last frame.
    /// </summary>
    private void TickNewClasses(PlayerAvatar local)
    {
        float now = Time.time; string id = CurrentId;
        TickCartCharger(local);

        // Timed buffs and self layers expire.
        for (int i = _buffs.Count - 1; i >= 0; i--) if (now >= _buffs[i].Until) _buffs.RemoveAt(i);
        for (int i = _selfDyn.Count - 1; i >= 0; i--) if (now >= _selfDyn[i].Item3) _selfDyn.RemoveAt(i);

        // Ally-buff speed/grip ride the dynamic layer — never felt twice, gone on expiry.
        float speed = 0f, grip = 0f;
        // The strongest active buff wins for speed and for grip; values are not summed. Buffs of
        // 10 and 25 speed give 25.
        foreach (var b in _buffs) { if (b.Speed > speed) speed = b.Speed; if (b.Grip > grip) grip = b.Grip; }
        if (speed > 0f) { _stats.AddDyn(Stat.MoveSpeed, speed); _stats.AddDyn(Stat.SprintSpeed, speed); }
        if (grip > 0f) _stats.AddDyn(Stat.GrabStrength, grip);
        foreach (var s in _selfDyn) _stats.AddDyn(s.Item1, s.Item2);

        // The health queued by OnAllyBuff is applied once its 0.6 s delay has passed.
        if (_pendingHealthPct > 0f && now >= _pendingHealthAt) ApplyPendingHealth(local);

        // Every 0.5 s: is a monster within 10 m, and the strongest inspire aura
        // of the allies around.
        if (now >= _nextNearCheck)
        {
            _nextNearCheck = now + 0.5f;
            _monsterNear = false;
            foreach (var enemy in Game.LivingEnemies())
            {
                // 100 is 10 squared, so this checks for a living enemy within 10 m.
                if ((enemy.transform.position - local.transform.position).sqrMagnitude >= 100f) continue;
                _monsterNear = true; break;
            }
            float iSpd = 0f, iGrip = 0f;
            foreach (var (a, sq) in NearbyAuras(local))
            {
                if (a.Inspire <= 0f || sq > a.InspireRadius) continue;
                // Each aura is scaled by the ally's inspire level, and the strongest is kept.
                // InspireSpeed 20 at Inspire 50 gives 10.
                iSpd = Mathf.Max(iSpd, a.InspireSpeed * a.Inspire / 100f);
                iGrip = Mathf.Max(iGrip, a.InspireGrip * a.Inspire / 100f);
            }
            // Cached so the values can be applied every frame between the half-second checks.
            _inspireFromAllies = (iSpd, iGrip);
        }
        if (_inspireFromAllies.Item1 > 0f) { _stats.AddDyn(Stat.MoveSpeed, _inspireFromAllies.Item1); _stats.AddDyn(Stat.SprintSpeed, _inspireFromAllies.Item1); }
        if (_inspireFromAllies.Item2 > 0f) _stats.AddDyn(Stat.GrabStrength, _inspireFromAllies.Item2);

        // Pact drain for every class but the bloodbound.
        if (id != "bloodbound") TickPactDrain(local);

        // Gambler: the coin lands ~every 2 s.
        if (id == "gambler" && now >= _gambleCheckAt) { _gambleCheckAt = now + 2f; EnsureGambleRoll(); }

        switch (id)
        {
            case "herald": TickHerald(local); break;
            case "mimic": TickMimic(local); break;
            case "undertaker": TickUndertaker(local); break;
            case "physicist": _stats.AddDyn(Stat.ThrowStrength, ClassStat("physicist.throw")); break;
            case "bloodbound": TickBloodbound(local); break;
        }
        TickThirdWave(local, id);
        TickThreats(local);
        TickAltPassives(local, id, now);
    }

    /// <summary>
    /// Returns the factor applied to incoming damage. The strongest guard among active buffs is
    /// capped at 50%, then class factors multiply in. Example: guard 30, then a herald with a
    /// monster near and near_guard 20 gives 0.7 × 0.8 = 0.56.
    /// </summary>
    private float NewClassDamageMult()
    {
        float guard = 0f;
        foreach (var b in _buffs) guard = Mathf.Max(guard, b.Guard);
        float mult = 1f - Mathf.Clamp(guard, 0f, 50f) / 100f;
        switch (CurrentId)
        {
            case "herald":
                if (_monsterNear) mult *= 1f - Mathf.Clamp(ClassStat("herald.near_guard"), 0f, 40f) / 100f;
                if (_inspire > 50f) mult *= 1f - Mathf.Clamp(ClassStat("herald.rod_guard"), 0f, 40f) / 100f;
                break;
            case "undertaker":
                if (HoldingHead()) mult *= 1f - Mathf.Clamp(ClassStat("undertaker.carry_guard"), 0f, 40f) / 100f;
                break;
            case "juggernaut":
            {
                float anchor = Mathf.Clamp(ClassStat("juggernaut.alt_anchor"), 0f, 30f);
                var pc = PlayerController.instance;
                Rigidbody rb = pc != null ? Game.Get<Rigidbody>(pc, "rb") : null;
                // The juggernaut anchor applies only while almost still: squared velocity below
                // 0.25 means a speed under 0.5.
                if (anchor > 0f && rb != null && rb.linearVelocity.sqrMagnitude < 0.25f) mult *= 1f - anchor / 100f;
                break;
            }
            case "cartwright":
            {
                float shelter = ClassStat("cartwright.cart_shelter");
                if (shelter > 0f && CartNear(4f)) mult *= 1f - Mathf.Clamp(shelter, 0f, 40f) / 100f;
                break;
            }
        }
        var local = Game.LocalPlayer();
        if (local != null) mult *= SynergyDamageMult(local);
        return mult;
    }

    // Brute grudge and herald inspire on taking a hit.
    private void OnHitTaken()
    {
        // The brute grudge is capped at 60 and gives a 3-second weapon damage layer;
        // _nextCombatSend is zeroed as well. The herald gains hurt_gain inspire, capped at 100.
        float grudge = Mathf.Clamp(ClassStat("brute.alt_grudge"), 0f, 60f);
        if (grudge > 0f && CurrentId == "brute") { AddSelfDyn(Stat.WeaponDamage, grudge, 3f); _nextCombatSend = 0f; }
        if (CurrentId == "herald") _inspire = Mathf.Min(100f, _inspire + Mathf.Max(0f, ClassStat("herald.hurt_gain")));
    }

    // Is a cart within range of the local player.
    private bool CartNear(float range)
    {
        var local = Game.LocalPlayer();
        if (local == null) return false;
        // Keeps its own cart list, separate from the charger's, refreshed at most every 2 seconds.
        if (Time.time >= _nextCartLook) { _nextCartLook = Time.time + 2f; try { _cartsNear = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None); } catch { _cartsNear = Array.Empty<PhysGrabCart>(); } }
        foreach (var c in _cartsNear)
            if (c != null && (c.transform.position - local.transform.position).sqrMagnitude <= range * range)
                return true;
        return false;
    }

    private void TickHerald(PlayerAvatar local)
    {
        float dt = Time.deltaTime;
        // A dead herald stops talking and gains or loses no inspire.
        if (!Game.IsAlive(local)) { _talking = false; return; }

        // Talking: voice loudness over the threshold, or the hum key (not while
        // chatting) or the pad chord.
        bool voice = false;
        object vc = VoiceInstance.Value();
        if (vc != null) voice = Game.Get<float>(vc, "clipLoudness", 0f) > Plugin.Cfg.HeraldVoiceThreshold.Value;
        bool hum = !_menuOpen && ((_held.Contains(Plugin.Cfg.HumKey.Value) && !ChatOpen.Value()) ||
                                  (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadHumButton.Value)));
        _talking = voice || hum;

        // The whisper alternative draws no monsters.
        bool whisper = ClassStat("herald.alt_whisper") > 0f;
        float draw = whisper ? 0f : ClassStat("herald.voice_draw");
        if (_talking && draw > 0f && Time.time >= _nextVoiceDraw && Game.InLevel())
        { _nextVoiceDraw = Time.time + 2f;
          // Chorus: the lure point moves ahead of the herald onto the navmesh.
          var lurePos = local.transform.position;
          // The forward direction is flattened to the ground and pushed out up to 12 m, then
          // snapped to the navmesh within 3 m; if no point is found, the herald's own position is
          // used.
          if (Synergies.Has(local, "chorus")) { var fwd = local.transform.forward; fwd.y = 0f; lurePos = UnityEngine.AI.NavMesh.SamplePosition(lurePos + fwd.normalized * Mathf.Clamp(Synergies.V("chorus"), 0f, 12f), out var dwH, 3f, UnityEngine.AI.NavMesh.AllAreas) ? dwH.position : lurePos; }
          // A lure goes out at most every 2 s, with its strength capped at 30.
          Net.SendClassAction(ClassHost.Act.Investigate, lurePos, new[] { Mathf.Min(draw, 30f) }, 0, false); }

        // Voice gives full gain; humming alone gives 40%. With inspire_gain 10, humming to an
        // audience adds 4 per second.
        float gain = Mathf.Max(0f, ClassStat("herald.inspire_gain")) * (voice ? 1f : 0.4f);
        // The audience check runs every 0.5 s over living players other than the herald, within a
        // radius of at least 1 m.
        if (Time.time >= _nextAudienceCheck) { _nextAudienceCheck = Time.time + 0.5f;
            float radius = Mathf.Max(1f, ClassStat("herald.inspire_radius"));
            _audience = false; _whisperTalk = false;
            foreach (var other in Game.Players())
            {
                if (other == null || other == local || !Game.IsAlive(other)) continue;
                if ((other.transform.position - local.transform.position).sqrMagnitude > radius * radius) continue;
                _audience = true;
                if (ClassStat("herald.alt_whisper") > 0f)
                {
                    object ov = Game.Get<object>(other, "voiceChat");
                    if (ov != null && Game.Get<bool>(ov, "isTalking", false)) _whisperTalk = true;
                }
            }
        }
        if (_talking && _audience) _inspire += gain * dt;
        else if (whisper && _whisperTalk) _inspire += Mathf.Max(0f, ClassStat("herald.inspire_gain")) * 0.5f * dt;
        else
        {
            // Otherwise a small silent gain up to a cap, or decay.
            float cap = Mathf.Max(0f, ClassStat("herald.silent_cap")), sg = Mathf.Max(0f, ClassStat("herald.silent_gain"));
            // With silent gain, inspire rises to the cap; at or above the cap it decays at 0.5 or
            // more per second, so it settles around the cap.
            if (sg > 0f && _inspire < cap) _inspire = Mathf.Min(cap, _inspire + sg * dt);
            else _inspire -= Mathf.Max(0.5f, ClassStat("herald.inspire_decay")) * dt;
        }
        _inspire = Mathf.Clamp(_inspire, 0f, 100f);
        // The full event fires only on the frame inspire first reaches 100.
        if (_inspire >= 100f && !_inspireWasFull) CEv("cls.herald");
        _inspireWasFull = _inspire >= 100f;

        // Broadcast the aura on a change of 2 or more, or on reaching empty or full.
        bool edge = (_inspire <= 0f && _lastInspireSent > 0f) || (_inspire >= 100f && _lastInspireSent < 100f);
        if (Time.unscaledTime >= _nextInspireSend && (Mathf.Abs(_inspire - _lastInspireSent) >= 2f || edge))
        {
            // Sends are spaced at least 0.3 s apart, or 0.5 s in rooms with more than 10 players.
            _nextInspireSend = Time.unscaledTime + (PlayerScaling.RoomPlayers() > 10 ? 0.5f : 0.3f);
            _lastInspireSent = _inspire; _auraSentNonZero = true;
            Net.SendAura(LocalAura());
        }
    }
}
