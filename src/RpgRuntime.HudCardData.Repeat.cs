/*
 * Turns live mod state into HUD text and layout. Guide text is expanded from tokens into config
 * values, key bindings and counts, and a per-stat breakdown sheet is built. Healing is measured by
 * sampling local health; DrawHealFeedback reads the resulting _healCount and _healLastAt to draw a
 * green glow and a "+N HP" label beside the game's health panel. BuildHudCard fills the shared _hc
 * card data, pulling cached run chips from RunStatusChips. HcSignature and HcLayout both read that
 * data, so the card must be built before it is signed or laid out for the result to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    // The live mod: tracks local play, XP, abilities, and draws the HUD.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        //  Expands {cfg:Section.Key}, {cfg:Section.Key?yes:no}, {key:...}, {live:difficulty},
        //  {count:...} and {list:slots} so docs and the in-game menu can never drift.
        private string ResolveGuide(string text)
        {
            // Null comes back as "" and text with no '{' comes back unchanged, so plain strings
            // skip the regex pass entirely.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? "";
            // Each regex match is replaced by whatever the lambda returns; group 1 is read as the
            // token kind and group 2 as its argument.
            return GuideToken.Replace(text, match =>
            {
                string kind = match.Groups[1].Value, arg = match.Groups[2].Value;
                switch (kind)
                {
                    case "cfg":
                        // For "{cfg:Audio.On?loud:quiet}" the split gives key "Audio.On", yes
                        // "loud" and no "quiet"; for "{cfg:Audio.On?loud}" there is no colon, so
                        // yes is "loud" and no is "".
                        int q = arg.IndexOf('?');
                        if (q < 0) return CfgValue(arg, out _);       // {cfg:Section.Key}
                        string key = arg[..q], rest = arg[(q + 1)..]; // {cfg:Section.Key?ifTrue:ifFalse} (':' optional)
                        int colon = rest.IndexOf(':');
                        string yes = colon < 0 ? rest : rest[..colon];
                        string no = colon < 0 ? "" : rest[(colon + 1)..];
                        CfgValue(key, out bool known);
                        // An unrecognised config key leaves the whole token text in place rather
                        // than silently picking the false branch.
                        if (!known) return match.Value;
                        return CfgBool(key) ? yes : no;
                    case "key":
                        return KeyToken(arg);
                    case "live":
                        // Only the "difficulty" argument is supported; any other {live:} argument
                        // renders as "?".
                        return arg == "difficulty" ? DifficultyPresets.Label : "?";
                    case "count":
                        return arg switch
                        {                                              //  counts: drift-proof like {key:}/{cfg:}
                            "classes" => Plugin.Db.Classes.Count.ToString(),
                            "synergies" => Synergies.All.Count.ToString(),
                            "perks" => Plugin.Rpg.perks.Length.ToString(),
                            "attributes" => Plugin.Rpg.attributes.Length.ToString(),
                            "rarities" => Plugin.Rpg.rarities.Length.ToString(),
                            _ => "?",
                        };
                    case "list":
                        // Only the "slots" list exists; its entries are the pack's slot names
                        // joined by ", ", in pack order.
                        if (arg != "slots") return "?";                 //  item slots, from the pack
                        List<string> sn = new();
                        foreach (SlotDef s in Plugin.Rpg.slots) sn.Add(s.name);
                        return string.Join(", ", sn);
                    default:
                        return match.Value;   // unknown token: shown literally
                }
            });
        }

        //  Key tokens shown as the mod's actual binding, in [] (e.g. the menu key if you've moved it off O);
        // the pad menu button shows "(hold)".
        private string KeyToken(string name)
        {
            var c = Plugin.Cfg;
            // Pad labels are used only when the last prompt device was the pad and a pad is still
            // connected; otherwise keyboard labels are shown.
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            string pk = Pad.Kind;
            (KeyCode k, string pb) = name switch
            {
                "menu" => (c.MenuKey.Value, c.PadMenuButton.Value),
                "ability" => (c.AbilityKey.Value, c.PadAbilityButton.Value),
                "confirm" => (c.MenuConfirmKey.Value, c.PadConfirmButton.Value),
                "back" => (c.MenuBackKey.Value, c.PadBackButton.Value),
                "secondary" => (c.MenuSecondaryKey.Value, c.PadSecondaryButton.Value),
                "apply" => (c.MenuAttrConfirmKey.Value, c.PadAttrConfirmButton.Value),
                "reset" => (c.MenuAttrResetKey.Value, c.PadAttrResetButton.Value),
                "undo" => (c.MenuUndoKey.Value, ""),
                "salvage" => (c.SalvageKey.Value, c.PadSalvageButton.Value),
                "callout" => (c.CallOutKey.Value, c.PadCallOutButton.Value),
                "highlights" => (c.HighlightsKey.Value, c.PadHighlightsButton.Value),
                "teampanel" => (c.TeamPanelKey.Value, c.PadTeamPanelButton.Value),
                "notices" => (c.NoticeCycleKey.Value, c.PadNoticeCycleButton.Value),
                "hum" => (c.HumKey.Value, c.PadHumButton.Value),
                "handoff" => (c.HandOffKey.Value, c.PadHandOffButton.Value),
                "mimic" => (c.MimicSwapKey.Value, c.PadMimicSwapButton.Value),
                "cart" => (c.CartFollowKey.Value, c.PadCartFollowButton.Value),
                "tabs" => (KeyCode.None, ""),          // pair handled below
                _ => (KeyCode.None, ""),
            };
            // The tab switch has two bindings, so it builds a "left / right" pair instead of using
            // the single-binding path below.
            if (name == "tabs")
            {
                //  Class|Stats|Synergies switch: device-appropriate pair (cycler vs both bumpers).
                string tabs = pad ? PadLabel(c.PadTabLeftButton.Value, pk) + " / " + PadLabel(c.PadTabRightButton.Value, pk)
                                  : KeyLabel(c.MenuTabLeftKey.Value) + " / " + KeyLabel(c.MenuTabRightKey.Value);
                return "<b><color=" + Hex(Accent) + ">[" + tabs + "]</color></b>";
            }
            string key;
            // The pad label wins only when the action has a pad binding; "undo" has none, so it
            // always shows its keyboard key. An unknown name maps to KeyCode.None and renders as
            // "unbound".
            if (pad && pb != "")
                key = PadLabel(pb, pk) + (name == "menu" ? " (hold)" : "");
            else
                key = k == KeyCode.None ? "unbound" : KeyLabel(k);
            return "<b><color=" + Hex(Accent) + ">[" + key + "]</color></b>";
        }

        /// <summary>
        /// Builds one line per non-zero stat: the described total in bold, then a grey breakdown of
        /// sources, class bonus, active ability and momentary modifiers.
        /// </summary>
        private List<string> StatSheetLines()
        {
            List<string> list = new();
            // Stats with no value drop out here.
            foreach (Stat k in (Stat[])Enum.GetValues(typeof(Stat)))
            {
                float v = _stats[k];
                // Totals within 0.001 of zero are treated as no value, which filters out float
                // leftovers.
                if (Mathf.Abs(v) < 0.001f) continue;
                List<string> ps = [];
                float classSum = 0f;
                foreach ((string source, float amount) in StatSheet.Explain(k.ToString(), Current, CurrentProgress,
                                     _store.Data, Plugin.Rpg))
                {
                    // The format "+0.#;-0.#" gives an explicit sign and at most one decimal, e.g.
                    // 2.5 → "+2.5" and -3 → "-3".
                    ps.Add(string.Format("{0} {1:+0.#;-0.#}", source, amount));
                    classSum += amount;
                }
                // Whatever part of the permanent value the explained sources do not cover is shown
                // as a class bonus. For example, Perm 10 with sources summing to 7.5 adds "class
                // bonus +2.5".
                float missed = _stats.Perm(k) - classSum;
                if (Mathf.Abs(missed) > 0.001f)
                    ps.Add(string.Format("class bonus {0:+0.#;-0.#}", missed));
                if (Mathf.Abs(_stats.Temp(k)) > 0.001f)
                    ps.Add(string.Format("active ability {0:+0.#;-0.#}", _stats.Temp(k)));
                if (Mathf.Abs(_stats.Dyn(k)) > 0.001f)
                    ps.Add(string.Format("right now {0:+0.#;-0.#}", _stats.Dyn(k)));
                // Name + how it works, then where it comes from, so the HUD reads on its own.
                list.Add("<b>" + StatInfo.Describe(k, v) + "</b>\n<color=#9a9ca0>   " + string.Join("  ·  ", ps) + "</color>");
            }
            // When every stat is zero the sheet still shows one line, chosen by whether a class is
            // picked.
            if (list.Count == 0) list.Add(Current == null
                ? "Pick a class to see your stats."
                : "No bonuses yet: level up, spend points and equip gear.");
            return list;
        }

        //  Heal feedback: the HealthUI edge glows green with a "+N HP" readout beside it;
        //  popups name teammate heals, revives and large instant heals.
        private static HealFeedbackLevel HealLevel => Plugin.Cfg.HealFeedback.Value;

        /// <summary>
        /// Records a heal as a popup and optionally a sound. Nothing is recorded below the Numbers
        /// level; the glow and readout come from health sampling instead.
        /// </summary>
        public void NoteHeal(int amount, HealKind kind, string source, string fromPlayer = "")
        {
            HealFeedbackLevel lvl = HealLevel;
            if (lvl < HealFeedbackLevel.Numbers) return;
            bool fromMate = fromPlayer != "";
            // The threshold is at least 1, so a configured 0 makes every positive instant heal
            // count as large. With threshold 20, an instant +25 qualifies and +15 does not.
            bool large = kind == HealKind.Instant && amount >= Mathf.Max(1, Plugin.Cfg.LargeHealThreshold.Value);
            // A heal is shown if it is a revive, a typed heal from a teammate, a large instant
            // heal, or any heal at the Detailed level.
            if (!(kind == HealKind.Revive || (fromMate && kind != default(HealKind)) || large || lvl == HealFeedbackLevel.Detailed)) return;
            if (kind == HealKind.Revive)
                PopupHeal(fromMate ? "revive:" + fromPlayer : "revive", amount, fromMate ? "Revived by " + fromPlayer : "Revived");
            else
            {
                string label = fromMate
                    ? "Healed by " + fromPlayer + (lvl == HealFeedbackLevel.Detailed && source != "" ? " (" + source + ")" : "")
                    : source;
                // This key decides which popups merge. At Numbers level a teammate's heals share
                // one popup whatever their source; at Detailed level each source gets its own
                // popup; self heals are keyed by source.
                PopupHeal(fromMate ? "mate:" + fromPlayer + ":" + (lvl == HealFeedbackLevel.Detailed ? source : "") : "self:" + source, amount, label);
            }
            // The tick sound plays only for teammate heals and revives, never for self heals.
            if ((fromMate && kind != default(HealKind)) || kind == HealKind.Revive)
            {
                if (Plugin.Cfg.HealSounds.Value) MenuSound(UiSound.Tick);
            }
        }

        /// <summary>
        /// Popups sharing a merge key accumulate their amounts. Two +10 heals under one key read
        /// "+20 HP – label"; negative amounts add nothing, and a zero total shows the label alone.
        /// </summary>
        private void PopupHeal(string key, int amount, string label)
        {
            if (!Plugin.Cfg.PopupsEnabled.Value) return;
            Popup p = Merge("heal:" + key, PopupKind.Other, HealGreen);
            p.Amount += Mathf.Max(0, amount);
            p.Text = p.Amount > 0 ? string.Format("+{0} HP – {1}", p.Amount, label) : label;
        }

        //  _healSampleHp reset to -1 on death/undrone so a later revive doesn't count as a heal.
        private void TickHealFeedback(PlayerAvatar local)
        {
            float now = Time.unscaledTime;
            // Sampling uses unscaled time and runs at most four times a second, so it keeps
            // running under any timescale.
            if (now < _healNextSample) return;
            _healNextSample = now + 0.25f;
            PlayerHealth health = local != null ? local.playerHealth : null;
            // A missing health component or a dead player sets the -1 sentinel, so the next living
            // sample only sets a baseline.
            if (health == null || !Game.IsAlive(local)) { _healSampleHp = -1; return; }
            int hp = Game.Health(health);
            // Only rises count as healing. A rise more than 2 s after the last one restarts the
            // total: samples 50→65 give 15, and a further +10 within 2 s makes 25.
            if (_healSampleHp >= 0 && hp > _healSampleHp)
            {
                if (now - _healLastAt > 2f) _healCount = 0;
                _healCount += hp - _healSampleHp;
                _healLastAt = now;
            }
            // The baseline follows every sample, so damage lowers it and a later heal is measured
            // from the lower value.
            _healSampleHp = hp;
        }

        // The game's HealthUI rect in full-screen px from its own canvas transform
        // (scale-correct at any resolution / UI scale); converted to the current scale on read.
        // Only a plausible top-left rect is used, else the default corner.
        private Rect HealthUiRect()
        {
            float now = Time.unscaledTime;
            // The panel is looked up at most every 2 s. The default corner rect is reset at each
            // lookup, so a failed lookup falls back to it.
            if (now >= _nextHealthUiLook)
            {
                _nextHealthUiLook = now + 2f;
                _healthUiRect = new Rect(S4, S4, 150f, 40f);
                try
                {
                    // The HealthUI type is resolved by name through Harmony's AccessTools. The
                    // found component is cached until it is destroyed or an exception clears it.
                    if (_healthUi == null) { var t = AccessTools.TypeByName("HealthUI"); _healthUi = t != null ? UnityEngine.Object.FindFirstObjectByType(t) as Component : null; }
                    if (_healthUi != null && _healthUi.transform is RectTransform rt && rt.gameObject.activeInHierarchy)
                    {
                        var canvas = rt.GetComponentInParent<Canvas>();
                        // Overlay canvases map to screen space without a camera; other render
                        // modes use the canvas's world camera.
                        Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                        float us = Mathf.Max(0.01f, _lastUiScale);
                        if (ScreenRect(rt, cam, Screen.width, Screen.height, out Rect px))
                        {
                            // The y axis is flipped into top-down GUI coordinates and the rect is
                            // divided by the UI scale. With height 1080, y 980–1040 and scale 1,
                            // the result spans 40–100.
                            Rect r = Rect.MinMaxRect(px.xMin / us, (Screen.height - px.yMax) / us, px.xMax / us, (Screen.height - px.yMin) / us);
                            // The rect is accepted only if it is larger than 4×4, narrower than
                            // 60% of the scaled screen, and centred in the top-left quadrant.
                            if (r.width > 4f && r.height > 4f && r.width < Screen.width / us * 0.6f && r.center.y < Screen.height / us * 0.5f && r.center.x < Screen.width / us * 0.5f)
                                _healthUiRect = r;
                        }
                    }
                }
                catch { _healthUi = null; }
            }
            return _healthUiRect;
        }

        private void DrawHealFeedback()
        {
            // Drawing happens only in the Repaint event, so the glow easing advances once per
            // frame rather than once per GUI event.
            if (Event.current.type != EventType.Repaint) return;
            HealFeedbackLevel lvl = HealLevel;
            // Turning the feature off also zeroes the glow, so it does not flash back when
            // re-enabled.
            if (lvl == HealFeedbackLevel.Off) { _healGlow = 0f; return; }
            float now = Time.unscaledTime;
            float age = now - _healLastAt;
            // Glow edge: ease in fast, out slow; reduced effects keep it steady instead of pulsing.
            float target = age < 0.6f ? 1f : 0f;
            // The glow targets full for 0.6 s after the last heal, rising at 5 per second (about
            // 0.2 s) and fading at 2 per second (about 0.5 s).
            _healGlow = Mathf.MoveTowards(_healGlow, target, Time.unscaledDeltaTime * (target > _healGlow ? 5f : 2f));
            bool numbersOn = lvl >= HealFeedbackLevel.Numbers && _healCount > 0 && age < 2f;
            if (_healGlow <= 0.01f && !numbersOn) return;
            Rect r = HealthUiRect();
            if (_healGlow > 0.01f)
            {
                // Without reduced effects the pulse swings between 0.3 and 1.0 at four radians per
                // second.
                float pulse = Plugin.Cfg.ReducedEffects.Value
                    ? 0.8f
                    : 0.65f + 0.35f * Mathf.Sin(now * 4f);
                float sheen = _healGlow * pulse;
                for (int i = 0; i < 3; i++)   // 3 stacked translucent frames = soft glow without a texture
                {
                    // The three frames sit 3, 6 and 9 px outside the panel with alpha factors
                    // 0.45, 0.32 and 0.19, so the outer frame is faintest.
                    float g = 3f + i * 3f;
                    Border(new Rect(r.x - g, r.y - g, r.width + g * 2f, r.height + g * 2f),
                        new Color(HealGreen.r, HealGreen.g, HealGreen.b, sheen * (0.45f - i * 0.13f)), 2f);
                }
            }
            if (numbersOn)
            {
                // The number holds full opacity until age 1.5 s, then fades out by 2 s; at age
                // 1.75 s, alpha is 0.5.
                float a = Mathf.Clamp01((2f - age) / 0.5f);
                float fh = 30f * _fontMul;
                // The label sits 14 px right of the health panel, vertically centred, and sized by
                // the font multiplier.
                ShadowLabel(new Rect(r.xMax + 14f, r.center.y - fh / 2, 160f * _fontMul, fh), string.Format("+{0} HP", (object)_healCount),
                    _hud, new Color(HealGreen.r, HealGreen.g, HealGreen.b, a), 2f);
            }
        }

        /// <summary>
        /// Popups align with the card's left edge once it is known (positive); until then they use
        /// the default margin.
        /// </summary>
        private float PopupX => _hcLeftX > 0 ? _hcLeftX : S4;

        private static bool HcCompact => Plugin.Cfg.HudCompact.Value;
        private void BuildHudCard()
        {
            HcData d = _hc;
            // Clearing first keeps stale fields from the previous frame from surviving a case that
            // returns early.
            d.Clear();
            if (!RunReady) { d.Message = "LOADING YOUR PROGRESS..."; d.MessageCol = Accent; return; }
            if (Current == null || CurrentProgress == null)
            {
                // The class-choice prompt appears only while class pick is open outside the lobby
                // menu; otherwise the card stays empty.
                if (Game.ClassPickOpen() && !Game.InLobbyMenu())
                { d.Message = (Pad.Connected ? "CHOOSE YOUR CLASS - " + MenuPrompt : "CHOOSE YOUR CLASS - PRESS " + MenuPrompt).ToUpperInvariant(); d.MessageCol = Color.white; }
                return;
            }
            ClassProgress cp = CurrentProgress;
            d.ClassId = Current.id;
            d.Col = ParseColor(Current.color);
            d.ColText = ClassReadable(Current.id);
            d.Name = Current.name.ToUpperInvariant();
            d.Initial = Current.name.Length > 0 ? Current.name[..1].ToUpperInvariant() : "?";
            d.LevelNum = cp.level;
            d.Level = cp.level >= Leveling.MaxLevel ? string.Format("LV {0} MAX", cp.level) : string.Format("LV {0}", cp.level);
            // At max level the bar is full. Otherwise the fill is xp over XP-to-next, clamped to
            // 0–1: 150 of 600 gives 0.25, and Max(1, …) avoids dividing by zero.
            d.Xp = cp.level >= Leveling.MaxLevel ? 1f : Mathf.Clamp01((float)cp.xp / Mathf.Max(1, Leveling.XpToNext(cp.level)));
            d.Scrap = Scrap.Format(Scrap.Mine);
            d.Key = AbilityPrompt.ToUpperInvariant();
            d.Ability = ActiveName().ToUpperInvariant();
            d.MaxCh = MaxCharges;
            // The cooldown total is kept at 0.1 or more so it stays positive.
            d.CdTotal = Mathf.Max(0.1f, CooldownSeconds());
            d.BuffTotal = _buffTotal;
            string effClass = EffectiveAbilityClass();
            // Exhaustion applies only when limits are known. A quartermaster is exhausted with no
            // supply left and a negative price; a gambler with no bets left and no current bet.
            bool exhausted = LimitsKnown && ((effClass == "quartermaster" && _supplyLeft == 0 && _supplyPrice < 0)
                || (effClass == "gambler" && _betLeft == 0 && MyBet() == null));
            // The branch order sets priority: an active buff (2) beats outside-level lock (3),
            // exhaustion (3), cooldown (1) and ready (0).
            if (BuffRemaining > 0f) { d.AbMode = 2; d.State = ""; }
            else if (!Game.InLevel()) { d.AbMode = 3; d.Locked = true; d.State = "Usable in levels"; }
            else if (exhausted) { d.AbMode = 3; d.Locked = true; d.State = "Used this level"; }
            else if (CooldownRemaining > 0f) { d.AbMode = 1; d.State = ""; }
            else { d.AbMode = 0; d.State = ""; }
            if (Current != null && Current.id == "mimic")
            {
                ClassDef copy = MimicCopy();
                if (copy != null) { d.CopyInitial = copy.name.Length > 0 ? copy.name[..1].ToUpperInvariant() : "?"; d.CopyCol = ClassReadable(copy.id); }
            }
            //  Battery drain is always visible while overclocked (Extra = its dedicated status row).
            PlayerAvatar ocA = Game.LocalPlayer();
            if (ocA != null && ClassHost.Overclocked(ocA, out _, out _))
            {
                // The cost is clamped to 0–100; anything at or under 0.01 reads "NO BATTERY COST".
                float bp = Mathf.Clamp(Plugin.Cfg.OverclockBatteryCost.Value, 0f, 100f);
                string drain = bp <= 0.01f ? "NO BATTERY COST" : string.Format("BATTERY {0:0}%", bp);
                d.Extra = d.Extra == "" ? drain : d.Extra + "  " + drain;
            }
            // Locked abilities skip the limit text. Once limit text is appended, the whole Extra
            // row is uppercased.
            string limitInfo = d.Locked ? "" : AbilityLimitText().Trim();
            if (limitInfo != "") d.Extra = (d.Extra == "" ? limitInfo : d.Extra + "  " + limitInfo).ToUpperInvariant();
            int hcPts = Leveling.AvailablePoints(cp);
            int hcAtt = Leveling.AvailableAttributePoints(cp, _store.Data);
            int hcPerk = _store.Data.perkPicksPending;
            // Each pool is floored at zero so a negative count cannot cancel another pool's
            // points.
            int toSpend = Mathf.Max(0, hcPts) + Mathf.Max(0, hcAtt) + Mathf.Max(0, hcPerk);
            bool hcCompact = HcCompact;
            foreach ((string t, Color col) in RunStatusChips()) d.Chips.Add((t, col));
            // HcLayout widens only these leading run-status chips to make room for their icon.
            d.RunChips = d.Chips.Count;   // first RunChips entries carry the icon/tooltip
            if (Game.InLevel())
            {   //  ROUTE chip during the level itself: "MODIFIER + REWARD"
                string hcRoute = Routes.ChosenFor(RunInfo.LevelIndex);
                // Null, empty and "safe" routes add no chip.
                if (hcRoute != null && hcRoute != "" && hcRoute != "safe")
                {
                    var (mods, reward) = Routes.Parse(hcRoute);
                    d.Chips.Add((hcCompact ? "ROUTE" : (mods?.name ?? "").ToUpperInvariant() + " + " + (reward?.name ?? "").ToUpperInvariant(), new Color(0.55f, 0.9f, 0.75f)));
                }
            }
            if (toSpend > 0) d.Chips.Add((hcCompact ? string.Format("+{0}", toSpend) : string.Format("+{0} TO SPEND  {1}", toSpend, MenuPrompt).ToUpperInvariant(), HcGold));
            if (_synActive.Count > 0) d.Chips.Add((hcCompact ? "SYN" : _synActive.Count == 1 ? "SYNERGY: " + _synActive[0].name.ToUpperInvariant() : (_synActive.Count + " SYNERGIES"), new Color(0.55f, 0.85f, 1f)));
            if (_behind) d.Chips.Add((hcCompact ? "XP+" : "CATCH-UP XP", new Color(0.55f, 0.95f, 0.6f)));
            if (!hcCompact)
            {
                if (_stats[Stat.EnemySense] > 0f && Game.InLevel())
                    d.Lines.Add((_senseCount == 0 ? string.Format("NO ENEMIES WITHIN {0:0}M", _stats[Stat.EnemySense]) : string.Format("! {0} ENEM{1} NEARBY - CLOSEST {2:0}M", _senseCount, _senseCount == 1 ? "Y" : "IES", _senseNearest),
                        _senseCount == 0 ? new Color(0.6f, 0.8f, 0.6f) : new Color(1f, 0.45f, 0.35f)));
                // Only lines added after the enemy-sense line are uppercased below.
                int senseEnd = d.Lines.Count;
                SignatureHudLines(d.Lines);
                foreach ((Vector3 pos, float value, float dist) in _scanHits)
                    d.Lines.Add((string.Format("${0:N0}  {1:0}m {2}", value, dist, Direction(pos)), new Color(1f, 0.85f, 0.4f)));
                for (int i = senseEnd; i < d.Lines.Count; i++) d.Lines[i] = (d.Lines[i].Text.ToUpperInvariant(), d.Lines[i].Col);  // signature/scan lines read as UI readouts
                // More than six lines collapse to five plus a counter. Nine lines become five plus
                // "+4 MORE"; exactly six are kept as they are.
                if (d.Lines.Count > 6) { int hcHidden = d.Lines.Count - 5; d.Lines.RemoveRange(5, d.Lines.Count - 5); d.Lines.Add((string.Format("+{0} MORE", hcHidden), HcDim)); }   // gizmo readout noise caps
            }
        }

        //  Run-status chips (chapter, milestone, streak, boons, heat, ...), cached by their key.
        private List<(string, Color)> RunStatusChips()
        {
            // Chips show always, or only outside levels in TruckAndShop mode.
            RunLineShow show = Plugin.Cfg.RunLineMode.Value;
            bool want = show == RunLineShow.Always || (show == RunLineShow.TruckAndShop && !Game.InLevel());
            string key = want ? string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", RunShapeKey(), Heat.Total, Ascension.Level,
                RunShape.CrewLevel, RunShape.Cur.Boons.Length, Difficulty.Badge(), DepthHudLine(), HcCompact) : "off";
            // The key joins every listed input, with "off" when hidden. An unchanged key returns
            // the same cached list instance, which BuildHudCard copies entry by entry.
            if (key == _runChipsFor) return _runChips;
            _runChipsFor = key; _runChips.Clear();
            //  Recomputed only when the key changes, not every HUD frame.
            if (!want || !RunUnderWay) return _runChips;
            ModConfig c = Plugin.Cfg;
            bool hcCompact = HcCompact;
            bool inLevelC = Game.InLevel();
            if (c.MilestonesOn.Value)
            {
                // With seasons on, the chapter label is shortened from "Chapter " to "CH ";
                // otherwise the plain chapter number is shown.
                string ch = Season.On ? Season.ChapterLabel(RunShape.Chapter).Replace("Chapter ", "CH ").ToUpperInvariant() : string.Format("CH {0}", RunShape.Chapter);
                bool milNow = inLevelC && RunShape.IsMilestoneLevel(RunInfo.LevelIndex);
                bool final = Season.IsFinaleLevel(RunInfo.LevelIndex);
                _runChips.Add((ch, RunChipGold));
                int hcToMil = RunShape.LevelsToMilestone;
                // Inside a milestone level it shows MILESTONE LEVEL or FINALE. Outside levels it
                // shows a countdown: 2 levels remaining reads "MILESTONE IN 3", and 0 reads "NEXT:
                // …". In an ordinary level no second chip appears.
                if (milNow) _runChips.Add((final ? "FINALE" : "MILESTONE LEVEL", RunChipGold));
                else if (!inLevelC) _runChips.Add((hcToMil == 0 ? (final ? "NEXT: FINALE" : "NEXT: MILESTONE")
                    : string.Format("MILESTONE IN {0}", hcToMil + 1), RunChipGold));
            }
            if (c.StreaksOn.Value && RunShape.Cur.Streak > 0)
                _runChips.Add((hcCompact ? string.Format("STREAK {0}", RunShape.Cur.Streak) : string.Format("STREAK {0} +{1:0}%", RunShape.Cur.Streak, RunShape.StreakXpPct), RunChipGold));
            if (c.ShowBoons.Value && RunShape.Cur.Boons.Length > 0) _runChips.Add((string.Format("BOONS {0}", RunShape.Cur.Boons.Length), RunChipBlue));
            if (Heat.Total > 0) _runChips.Add((string.Format("HEAT {0}", Heat.Total), RunChipHot));
            if (Ascension.Level > 0) _runChips.Add((string.Format("A{0}", Ascension.Level), new Color(0.78f, 0.6f, 1f)));
            if (c.CrewOn.Value && !inLevelC) _runChips.Add((string.Format("CREW {0}", RunShape.CrewLevel), RunChipBlue));
            if (!hcCompact)
            {
                string badge = Difficulty.Badge(); // selected difficulty
                if (badge != "") _runChips.Add((badge, RunChipHot));
                string depth = DepthHudLine();
                if (depth != "") _runChips.Add((depth, new Color(1f, 0.6f, 0.25f)));
            }
            return _runChips;
        }
        private string HcSignature()
        {
            HcData d = _hc; _hcSb.Clear();
            // Every displayed text field is joined with separators; colours are left out, so a
            // colour-only change keeps the same signature. MaxCh and CopyInitial are appended with
            // no separator between them.
            _hcSb.Append(d.Message).Append('|').Append(d.Name).Append('|').Append(d.Level).Append('|').Append(d.Scrap).Append('|').Append(d.Key).Append('|').Append(d.Ability).Append('|').Append(d.Extra).Append('|').Append(d.State).Append('|').Append(d.MaxCh).Append(d.CopyInitial);   // State needed for key parity
            // The '#' and '~' prefixes keep chip text and line text distinct within the signature.
            foreach ((string t, Color _) in d.Chips) _hcSb.Append('#').Append(t);
            foreach ((string t, Color _) in d.Lines) _hcSb.Append('~').Append(t);
            _hcSb.Append('|').Append(_fontMul.ToString("0.00")).Append(HcCompact ? 'c' : 'n');   // font AND compact switches invalidate the traced card
            return _hcSb.ToString();
        }
        private float HcPad => PromptGapTight * _fontMul;
        private float HcIconW => PromptGapTight * _fontMul;
        private float HcGap => 6f * _fontMul;
        private void HcLayout(float vw)
        {
            HcData d = _hc; float pad = HcPad, g = HcGap;
            // Width is 380 × the font multiplier, held between 260 and 38% of the viewport (never
            // below 260). At viewport 1920 and multiplier 1 it is 380; at 600 it is 260.
            _hcW = Mathf.Clamp(380f * _fontMul, 260f, Mathf.Max(260f, vw * 0.38f));
            float cw = _hcW - 2 * pad; float y = pad;
            _hcChipRects.Clear(); _hcLineRects.Clear();
            if (d.Message != "")
            {
                float mH = LineH(_hud) + 4f;
                _hcIdR = new Rect(pad, y, cw, mH); y += mH;
                // A message card has only the message row: the other rects are zeroed and the
                // height is the row plus padding.
                _hcChipsR = _hcXpR = _hcAbR = _hcLinesR = Rect.zero; _hcH = y + pad; return;
            }
            if (d.Chips.Count > 0)
            {
                float ch = LineH(_smallCenter) + 4f; float rx = 0f, ry = y; int hr = 0;
                //  Run-status chips carry an icon, so their pill grows by it.
                foreach ((string t, Color c) in d.Chips)
                {
                    string txt = t;
                    // Run-status chips (the first RunChips entries) get extra icon width; every
                    // chip is capped at the content width.
                    float w = Mathf.Min(cw, TextW(txt, _smallCenter) + 14f * _fontMul + (hr++ < d.RunChips ? HcIconW : 0f));
                    // A chip wraps to a new row when it would overflow, except when it is first on
                    // its row, so the loop always advances.
                    if (rx > 0f && rx + w > cw) { rx = 0f; ry += ch + 4f; }
                    _hcChipRects.Add(new Rect(pad + rx, ry, w, ch)); rx += w + 5f * _fontMul;
                }
                // The chip block spans from its top to the bottom of the last row.
                _hcChipsR = new Rect(pad, y, cw, ry + ch - y); y = ry + ch; y += g;
            }
            else _hcChipsR = Rect.zero;
            float idH = Mathf.Max(LineH(_hud), 22f * _fontMul);
            _hcIdR = new Rect(pad, y, cw, idH); y += idH + g * 0.6f;
            float xpH = Mathf.Max(5f, 6f * _fontMul);
            _hcXpR = new Rect(pad, y, cw, xpH); y += xpH + g;
            float abH = Mathf.Max(LineH(_smallLine) + PromptGapTight, 30f * _fontMul);
            _hcAbR = new Rect(pad, y, cw, abH); y += abH;
            if (d.Lines.Count > 0)
            {
                y += g * 0.6f; float lh = LineH(_smallLine); float ty = y;
                foreach ((string _, Color _) in d.Lines) { _hcLineRects.Add(new Rect(pad, y, cw, lh)); y += lh; }
                // The lines rect runs from the first line's top to the bottom of the last line.
                _hcLinesR = new Rect(pad, ty, cw, y + (-ty));
            }
            else _hcLinesR = Rect.zero;
            _hcH = y + pad;
        }
        private Vector2 HcAnchor(float vh)
        {
            float us = Mathf.Max(0.01f, _lastUiScale);
            Rect sa = Screen.safeArea;
            // The safe-area offsets, converted to UI units, set the left edge and, subtracted from
            // the viewport height, the top edge.
            float x0 = Mathf.Max(0f, sa.x) / us, yTop = vh - Mathf.Max(0f, sa.y) / us;
            float inset = 18f;
            // The anchor is inset 18 units from both edges and lifted by _hcLift. At scale 2 with
            // safe-area x 40, x is 20 + 18 = 38.
            return new Vector2(x0 + inset, yTop - inset - _hcLift);
        }
    }
}
