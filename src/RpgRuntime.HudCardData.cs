/*
 * Builds the text and numbers behind the mod's in-game interface. It fills guide text tokens with
 * live settings, bound controls and table counts, and writes a per-source breakdown of each stat.
 * It also turns heals into merged popups, a glow and a gain counter beside the game's health bar,
 * and fills the shared _hc card model from class progress, ability state and run chips.
 * TickHealFeedback must keep sampling health so that DrawHealFeedback has _healLastAt and
 * _healCount to show. BuildHudCard clears and refills _hc on each call, and HcSignature turns the
 * result into a string so a redraw happens only when the shown content changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using HarmonyLib;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        private string ResolveGuide(string text)
        {
            // Text with no brace cannot hold a token, so it comes back as it is without running
            // the regex; null comes back as an empty string.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? "";
            // Each match yields a function name (group 1) and an argument (group 2), and the
            // lambda's return value replaces the whole token.
            return GuideToken.Replace(text, m =>
            {
                // Both values come from the match, so an unknown function or argument is answered
                // here rather than throwing.
                string func = m.Groups[1].Value, arg = m.Groups[2].Value;
                switch (func)
                {
                    case "cfg":
                    {
                        // {cfg:EntryName} or {cfg:EntryName?whenTrue:whenFalse}, so a note only says
                        // what the running settings actually do.
                        int q = arg.IndexOf('?');
                        // With no '?' the token is replaced by the setting's value text itself.
                        if (q < 0) return CfgValue(arg, out _);
                        // The split uses the first '?' and then the first ':' after it, so
                        // {cfg:X?on:off} gives key "X", yes "on", no "off"; a whenTrue text cannot
                        // contain ':', but a whenFalse text can.
                        string key = arg.Substring(0, q), rest = arg.Substring(q + 1);
                        int colon = rest.IndexOf(':');
                        string yes = colon >= 0 ? rest.Substring(0, colon) : rest;
                        // With no colon, {cfg:X?on} prints "on" when the setting is true and
                        // nothing when it is false.
                        string no = colon >= 0 ? rest.Substring(colon + 1) : "";
                        CfgValue(key, out bool known);
                        if (!known) return m.Value;
                        // The branch is picked by CfgBool on the same key.
                        return CfgBool(key) ? yes : no;
                    }
                    case "key":  return KeyToken(arg);
                    case "live":
                        // "difficulty" is the only live value, and it gives the preset label; any
                        // other argument prints "?".
                        return arg == "difficulty" ? DifficultyPresets.Label : "?";
                    case "count":
                        // Comments describe THIS mod's design, never quote a pool's size: the
                        // number is a tuning knob, the advice isn't.
                        return arg switch
                        {
                            "classes"    => Plugin.Db.Classes.Count.ToString(),
                            "synergies"  => Synergies.All.Count.ToString(),
                            "perks"      => Plugin.Rpg.perks.Length.ToString(),
                            "attributes" => Plugin.Rpg.attributes.Length.ToString(),
                            "rarities"   => Plugin.Rpg.rarities.Length.ToString(),
                            _            => "?",
                        };
                    case "list":
                        // Slot comments enumerate the table: count and terminology stay out, and
                        // a new slot type shows up in the note without anyone editing it.
                        if (arg == "slots")
                        {
                            var names = new List<string>();
                            // Names appear in the order of the slots table.
                            foreach (var s in Plugin.Rpg.slots) names.Add(s.name);
                            return string.Join(", ", names);
                        }
                        // "slots" is the only list; any other argument prints "?".
                        return "?";
                    default:
                        // An unknown function leaves the token text in place, so a typo stays
                        // visible in the guide.
                        return m.Value;
                }
            });
        }

        /// <summary>A keyboard/pad control, with whatever is actually bound right now.</summary>
        private string KeyToken(string name)
        {
            var cfg = Plugin.Cfg;
            // Pad labels are used only when prompts follow the pad and a pad is connected;
            // otherwise keyboard labels are shown, even if a pad is plugged in.
            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            string padKind = Pad.Kind;
            (KeyCode Key, string Button) bind = name switch
            {
                "menu"       => (cfg.MenuKey.Value, cfg.PadMenuButton.Value),
                "ability"    => (cfg.AbilityKey.Value, cfg.PadAbilityButton.Value),
                "confirm"    => (cfg.MenuConfirmKey.Value, cfg.PadConfirmButton.Value),
                "back"       => (cfg.MenuBackKey.Value, cfg.PadBackButton.Value),
                "secondary"  => (cfg.MenuSecondaryKey.Value, cfg.PadSecondaryButton.Value),
                "apply"      => (cfg.MenuAttrConfirmKey.Value, cfg.PadAttrConfirmButton.Value),
                "reset"      => (cfg.MenuAttrResetKey.Value, cfg.PadAttrResetButton.Value),
                "undo"       => (cfg.MenuUndoKey.Value, ""),
                "salvage"    => (cfg.SalvageKey.Value, cfg.PadSalvageButton.Value),
                "callout"    => (cfg.CallOutKey.Value, cfg.PadCallOutButton.Value),
                "highlights" => (cfg.HighlightsKey.Value, cfg.PadHighlightsButton.Value),
                "teampanel"  => (cfg.TeamPanelKey.Value, cfg.PadTeamPanelButton.Value),
                "notices"    => (cfg.NoticeCycleKey.Value, cfg.PadNoticeCycleButton.Value),
                "hum"        => (cfg.HumKey.Value, cfg.PadHumButton.Value),
                "handoff"    => (cfg.HandOffKey.Value, cfg.PadHandOffButton.Value),
                "mimic"      => (cfg.MimicSwapKey.Value, cfg.PadMimicSwapButton.Value),
                "cart"       => (cfg.CartFollowKey.Value, cfg.PadCartFollowButton.Value),
                _            => (KeyCode.None, ""),
            };
            string label;
            // "tabs" has no entry in the switch, so it is built as a left/right pair. A pad
            // binding with a button wins next, and the menu button gets "(hold)". Entries with an
            // empty button, such as "undo", fall back to the keyboard key even on a pad, and an
            // unknown name or a None key prints "unbound".
            if (name == "tabs")
                label = pad
                    ? PadLabel(cfg.PadTabLeftButton.Value, padKind) + " / " + PadLabel(cfg.PadTabRightButton.Value, padKind)
                    : KeyLabel(cfg.MenuTabLeftKey.Value) + " / " + KeyLabel(cfg.MenuTabRightKey.Value);
            else if (pad && bind.Button != "")
                label = PadLabel(bind.Button, padKind) + (name == "menu" ? " (hold)" : "");
            else
                label = bind.Key == KeyCode.None ? "unbound" : KeyLabel(bind.Key);
            // Every control label comes out bold and in the accent colour, inside square brackets,
            // whether it is a key, a button or "unbound".
            return "<b><color=" + Hex(Accent) + ">[" + label + "]</color></b>";
        }

        // --- my stats -----------------------------------------------------------
        // A character sheet in OUR colours.
        private List<string> StatSheetLines()
        {
            var lines = new List<string>();
            // Goes through every Stat value in declaration order, so a new stat joins the sheet
            // without any change here.
            foreach (Stat s in Enum.GetValues(typeof(Stat)))
            {
                float v = _stats[s];
                // Near-zero totals are skipped, so the sheet lists only stats that actually move.
                if (Mathf.Abs(v) < 0.001f) continue;
                var bits = new List<string>();
                // Collects the sum of the named sources so the part they leave out can be worked
                // out below.
                float explained = 0f;
                // Per-source breakdown of the PERMANENT total, from the SAME functions that build
                // it -- change one side and the game plays while this lies, so it does not keep its
                // own arithmetic.
                foreach (var (src, amt) in StatSheet.Explain(s.ToString(), Current,
                             CurrentProgress, _store.Data, Plugin.Rpg))
                {
                    // The "+0.#;-0.#" format always shows a sign and at most one decimal: 2.5
                    // gives "+2.5", -1 gives "-1", 3.04 gives "+3".
                    bits.Add($"{src} {amt:+0.#;-0.#}");
                    explained += amt;
                }
                // Whatever the named sources do not cover is shown rather than hidden.
                float classBonus = _stats.Perm(s) - explained;
                // The rest of the permanent value: if Perm is 10 and the sources explain 7, "class
                // bonus +3" is shown.
                if (Mathf.Abs(classBonus) > 0.001f) bits.Add($"class bonus {classBonus:+0.#;-0.#}");
                // Temporary and dynamic parts are listed on their own, outside the permanent
                // breakdown.
                if (Mathf.Abs(_stats.Temp(s)) > 0.001f) bits.Add($"active ability {_stats.Temp(s):+0.#;-0.#}");
                if (Mathf.Abs(_stats.Dyn(s)) > 0.001f) bits.Add($"right now {_stats.Dyn(s):+0.#;-0.#}");
                // The bold header describes the full value v, and the grey line under it gives the
                // parts.
                lines.Add("<b>" + StatInfo.Describe(s, v) + "</b>\n<color=#9a9ca0>   " + string.Join("  ·  ", bits) + "</color>");
            }
            // An empty sheet still gets one line, and the wording depends on whether a class is
            // chosen.
            if (lines.Count == 0)
                lines.Add(Current == null ? "Pick a class to see your stats."
                                          : "No bonuses yet: level up, spend points and equip gear.");
            return lines;
        }

        // --- heal feedback --------------------------------------------------------
        private static HealFeedbackLevel HealLevel => Plugin.Cfg.HealFeedback.Value;

        /// <summary>One entry point for the gate; a revive is always said.</summary>
        public void NoteHeal(int amount, HealKind kind, string source = "", string fromPlayer = "")
        {
            var level = HealLevel;
            // Off and any level below Popups are silent, revives included, because this return
            // comes before the revive rule.
            if (level < HealFeedbackLevel.Popups) return;
            // A non-empty fromPlayer marks a heal that came from a teammate.
            bool team = fromPlayer != "";

            // Only instant heals can count as large, and the threshold is kept at 1 or more: with
            // a threshold of 25, an instant heal of 30 is large and one of 20 is not.
            bool large = kind == HealKind.Instant && amount >= Mathf.Max(1, Plugin.Cfg.LargeHealThreshold.Value);
            // Revives always speak.
            bool say = kind == HealKind.Revive || (team && kind != HealKind.OverTime)
                       || large || level == HealFeedbackLevel.Detailed;
            // At Popups level a small self heal, or any passive teammate heal, is dropped;
            // Detailed shows every heal.
            if (!say) return;

            // Revives get their own popup key for each reviver, so revives by two teammates stay
            // on separate lines.
            if (kind == HealKind.Revive)
            {
                PopupHeal(team ? "revive:" + fromPlayer : "revive", amount,
                    team ? "Revived by " + fromPlayer : "Revived");
            }
            else
            {
                // WHO. The raw ability string stays at DETAILED, where the digging is wanted.
                string label = team
                    ? "Healed by " + fromPlayer + (level == HealFeedbackLevel.Detailed && source != ""
                        ? " (" + source + ")" : "")
                    : source;
                // The key decides which heals merge into one popup: teammate heals merge per
                // player, split by source only at Detailed, and self heals merge per source. In
                // the sound check below, && binds tighter than ||, so it reads as (teammate and
                // not passive) or revive.
                PopupHeal(team ? "mate:" + fromPlayer + ":" + (level == HealFeedbackLevel.Detailed ? source : "")
                               : "self:" + source, amount, label);
            }
            // The heal sound for a non-passive team heal or a revive.
            if (team && kind != HealKind.OverTime || kind == HealKind.Revive)
                if (Plugin.Cfg.HealSounds.Value) MenuSound(UiSound.Tick);
        }

        private void PopupHeal(string key, int amount, string label)
        {
            // With popups off, heals are still counted for the health-bar glow, but no text
            // appears.
            if (!Plugin.Cfg.PopupsEnabled.Value) return;
            // The popup comes from Merge under a "heal:" key in the heal colour.
            var p = Merge("heal:" + key, PopupKind.Other, HealGreen);
            // Amount is added to, not set, and negative amounts count as 0, so the text shows a
            // running sum.
            p.Amount += Mathf.Max(0, amount);
            // Heals of 10 then 5 under one key read "+15 HP – label"; a zero total shows only the
            // label.
            p.Text = p.Amount > 0 ? $"+{p.Amount} HP – {label}" : label;
        }

        /// <summary>When the local health bar last ticked up, and by how much, counted per window so
        /// the glow can say "+14" instead of just flashing.</summary>
        private void TickHealFeedback(PlayerAvatar local)
        {
            // Unscaled time keeps sampling going while the game's time scale changes.
            float now = Time.unscaledTime;
            if (now < _healNextSample) return;
            // Health is read at most four times a second, and a rise between two samples counts as
            // one gain.
            _healNextSample = now + 0.25f;
            var ph = local != null ? local.playerHealth : null;
            // Missing health or a dead player resets the sample to -1, so the jump on a revive is
            // not counted as healing.
            if (ph == null || !Game.IsAlive(local)) { _healSampleHp = -1; return; }
            int cur = Game.Health(ph);
            // Only rises count, so damage never lowers the shown gain.
            if (_healSampleHp >= 0 && cur > _healSampleHp)
            {
                // A gap of more than 2 seconds starts a new window; within a window gains add up,
                // so 50 to 58 and then 58 to 64 show "+14".
                if (now - _healLastAt > 2f) _healCount = 0;
                _healCount += cur - _healSampleHp;
                _healLastAt = now;
            }
            // The baseline moves every sample, after damage too, so each gain is measured from the
            // latest reading.
            _healSampleHp = cur;
        }

        /// <summary>The game's own health bar, in the same reference space the toasts use.</summary>
        private Rect HealthUiRect()
        {
            float now = Time.unscaledTime;
            // The health bar is looked up at most every 2 seconds, and the last result is returned
            // in between.
            if (now >= _nextHealthUiLook)
            {
                _nextHealthUiLook = now + 2f;
                // Every lookup starts from this fixed top-left box, which stays in use when the
                // bar can't be found or its reading is refused.
                _healthUiRect = new Rect(24f, 24f, 150f, 40f);
                try
                {
                    if (_healthUi == null)
                    {
                        // The game's health UI is found by type name through reflection and the
                        // component is cached, so the scene search runs only while it is null.
                        var t = AccessTools.TypeByName("HealthUI");
                        _healthUi = t != null ? UnityEngine.Object.FindFirstObjectByType(t) as Component : null;
                    }
                    if (_healthUi != null && _healthUi.transform is RectTransform rt && rt.gameObject.activeInHierarchy)
                    {
                        var canvas = rt.GetComponentInParent<Canvas>();
                        // Screen-space overlay canvases need no camera for the screen conversion;
                        // other render modes use the canvas camera.
                        var cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                        // The scale is kept at 0.01 or more, so the divisions below never divide
                        // by zero.
                        float uiScale = Mathf.Max(0.01f, _lastUiScale);
                        if (ScreenRect(rt, cam, Screen.width, Screen.height, out var r))
                        {
                            // Reference space = pixels / UI scale.
                            var box = Rect.MinMaxRect(r.xMin / uiScale, (Screen.height - r.yMax) / uiScale,
                                                      r.xMax / uiScale, (Screen.height - r.yMin) / uiScale);
                            // Anything too wide or outside the top-left quarter of the screen is a
                            // stale reading, not a health bar -- refuse it.
                            if (box.width > 4f && box.height > 4f
                                && box.width < Screen.width / uiScale * 0.6f
                                && box.center.y < Screen.height / uiScale * 0.5f
                                && box.center.x < Screen.width / uiScale * 0.5f)
                                _healthUiRect = box;
                        }
                    }
                }
                catch { _healthUi = null; }
            }
            return _healthUiRect;
        }

        private void DrawHealFeedback()
        {
            // Only the repaint event draws and advances the glow, so the easing runs once per
            // frame and not once per GUI event.
            if (Event.current.type != EventType.Repaint) return;
            var level = HealLevel;
            // With feedback off the glow is zeroed, so nothing is left half-faded when it is
            // turned back on.
            if (level == HealFeedbackLevel.Off) { _healGlow = 0f; return; }

            float now = Time.unscaledTime;
            float age = now - _healLastAt;
            // A quick in-and-fade, not a metronome: up in a frame or two, held ~0.6s.
            float target = age < 0.6f ? 1f : 0f;
            // The glow rises at 5 per second and falls at 2 per second: full in 0.2 s, gone 0.5 s
            // after the 0.6 s hold.
            _healGlow = Mathf.MoveTowards(_healGlow, target, Time.unscaledDeltaTime * (target > _healGlow ? 5f : 2f));

            // The number needs Popups level or higher, a counted gain, and a window less than 2
            // seconds old.
            bool numberShows = level >= HealFeedbackLevel.Popups;
            bool number = numberShows && _healCount > 0 && age < 2f;
            // When there is neither glow nor number, the health bar is not looked up.
            if (_healGlow <= 0.01f && !number) return;

            var box = HealthUiRect();
            if (_healGlow > 0.01f)
            {
                // ReducedEffects flattens the breathe.
                float breathe = Plugin.Cfg.ReducedEffects.Value ? 0.8f : 0.65f + 0.35f * Mathf.Sin(now * 4f);
                float a = _healGlow * breathe;
                // Three rings around the bar.
                for (int i = 0; i < 3; i++)
                {
                    // Rings sit 3, 6 and 9 units outside the bar, with alpha factors 0.45, 0.32
                    // and 0.19, so the outer rings are fainter.
                    float grow = 3f + i * 3f;
                    Border(new Rect(box.x - grow, box.y - grow, box.width + grow * 2f, box.height + grow * 2f),
                        new Color(HealGreen.r, HealGreen.g, HealGreen.b, a * (0.45f - i * 0.13f)), 2f);
                }
            }

            // The gain itself, beside the bar.
            if (number)
            {
                // The number stays fully opaque until an age of 1.5 s and fades to zero at 2 s.
                float fade = Mathf.Clamp01((2f - age) / 0.5f);
                float h = 30f * _fontMul;
                // The gain is drawn 14 units right of the bar and centred on it vertically, with
                // height and width scaled by the font.
                ShadowLabel(new Rect(box.xMax + 14f, box.center.y - h / 2f, 160f * _fontMul, h),
                            $"+{_healCount} HP", _hud, new Color(HealGreen.r, HealGreen.g, HealGreen.b, fade), 2f);
            }
        }

        // --- in-game HUD card ----------------------------------------------------

        /// <summary>The trailing edge a popup should stay clear of; the screen-edge margin until
        /// the card has been drawn.</summary>
        private float PopupX => _hcLeftX > 0f ? _hcLeftX : S4;

        /// <summary>
        /// Read from config on each access, so a change applies on the next build.
        /// </summary>
        private static bool HcCompact => Plugin.Cfg.HudCompact.Value;

        private void BuildHudCard()
        {
            // The card is rebuilt from scratch each call, so a field not set below keeps its
            // cleared value.
            _hc.Clear();
            if (!RunReady)
            {
                // Until the run's data is ready, the card shows only this message.
                _hc.Message = "LOADING YOUR PROGRESS...";
                _hc.MessageCol = Accent;
                return;
            }
            if (Current == null || CurrentProgress == null)
            {
                // With no class, the prompt shows only while class picking is open outside the
                // lobby menu; otherwise the card stays empty.
                if (Game.ClassPickOpen() && !Game.InLobbyMenu())
                {
                    // On a pad the prompt drops the word "PRESS"; both forms end up upper case.
                    _hc.Message = (Pad.Connected
                        ? $"CHOOSE YOUR CLASS - {MenuPrompt}"
                        : $"CHOOSE YOUR CLASS - PRESS {MenuPrompt}").ToUpperInvariant();
                    _hc.MessageCol = Color.white;
                }
                return;
            }

            var cp = CurrentProgress;
            _hc.ClassId = Current.id;
            _hc.Col = ParseColor(Current.color);
            _hc.ColText = ClassReadable(Current.id);
            _hc.Name = Current.name.ToUpperInvariant();
            // An empty class name gives "?" as its initial.
            _hc.Initial = Current.name.Length > 0 ? Current.name.Substring(0, 1).ToUpperInvariant() : "?";
            _hc.LevelNum = cp.level;
            _hc.Level = cp.level >= Leveling.MaxLevel ? $"LV {cp.level} MAX" : $"LV {cp.level}";
            // At max level the bar is full; otherwise it is xp over xp-to-next, with the divisor
            // at 1 or more: 150 of 400 gives 0.375.
            _hc.Xp = cp.level >= Leveling.MaxLevel ? 1f
                : Mathf.Clamp01((float)cp.xp / Mathf.Max(1, Leveling.XpToNext(cp.level)));
            _hc.Scrap = Scrap.Format(Scrap.Mine);

            _hc.Key = AbilityPrompt.ToUpperInvariant();
            _hc.Ability = ActiveName().ToUpperInvariant();
            _hc.MaxCh = MaxCharges;
            // Cooldown total is kept at 0.1 s or more, so ratios against it don't divide by zero.
            _hc.CdTotal = Mathf.Max(0.1f, CooldownSeconds());
            _hc.BuffTotal = _buffTotal;

            string cab = EffectiveAbilityClass();
            // Counts as used up only when limits are known: a quartermaster with no supply left
            // and a negative price, or a gambler with no bets left and no current bet.
            bool consumed = LimitsKnown && ((cab == "quartermaster" && _supplyLeft == 0 && _supplyPrice < 0)
                                         || (cab == "gambler" && _betLeft == 0 && MyBet() == null));
            // The checks go in priority order, so a running buff (mode 2) shows even outside a
            // level, before the locked states (mode 3), cooldown (1) and ready (0).
            if (BuffRemaining > 0f) { _hc.AbMode = 2; _hc.State = ""; }
            else if (!Game.InLevel()) { _hc.AbMode = 3; _hc.Locked = true; _hc.State = "Usable in levels"; }
            else if (consumed) { _hc.AbMode = 3; _hc.Locked = true; _hc.State = "Used this level"; }
            else if (CooldownRemaining > 0f) { _hc.AbMode = 1; _hc.State = ""; }
            else { _hc.AbMode = 0; _hc.State = ""; }
            // For the mimic, the card also shows the initial and colour of the class being copied.
            if (Current != null && Current.id == "mimic") // Mimic: show what it is COPYING
            {
                var copied = MimicCopy();
                if (copied != null)
                {
                    _hc.CopyInitial = copied.name.Length > 0 ? copied.name.Substring(0, 1).ToUpperInvariant() : "?";
                    _hc.CopyCol = ClassReadable(copied.id);
                }
            }

            // Overclock's battery cost, shown only while it is active.
            var localSelf = Game.LocalPlayer();
            // The overclock cost appears only while the local player is overclocked.
            if (localSelf != null && ClassHost.Overclocked(localSelf, out var ocLeft, out var ocPct))
            {
                // Cost is clamped to 0–100 percent, and 0.01 or less reads as no cost.
                float cost = Mathf.Clamp(Plugin.Cfg.OverclockBatteryCost.Value, 0f, 100f);
                string oc = cost <= 0.01f ? "NO BATTERY COST" : $"BATTERY {cost:0}%";
                _hc.Extra = _hc.Extra == "" ? oc : _hc.Extra + "  " + oc;
            }

            // Hidden while the ability is locked.
            string cap = _hc.Locked ? "" : AbilityLimitText().Trim();
            // The limit text is added after the overclock text, and the whole Extra line is made
            // upper case.
            if (cap != "") _hc.Extra = (_hc.Extra == "" ? cap : _hc.Extra + "  " + cap).ToUpperInvariant();

            BuildHudKeys(_hc.Keys);

            // Three kinds of unspent points go into one chip.
            int ptsH = Leveling.AvailablePoints(cp);
            int ptsA = Leveling.AvailableAttributePoints(cp, _store.Data);
            int ptsP = _store.Data.perkPicksPending;
            // Negative counts are treated as 0: 2 stat points, 1 attribute point and no perk picks
            // give "+3 TO SPEND".
            int spend = Mathf.Max(0, ptsH) + Mathf.Max(0, ptsA) + Mathf.Max(0, ptsP);
            // COMPACT trims the words; the menu key is still there.
            bool compact = HcCompact;
            var hc = Plugin.Cfg;
            // Run chips come first, and RunChips records how many of the chips are run chips.
            foreach (var (txt, tint) in RunStatusChips()) _hc.Chips.Add((txt, tint));
            _hc.RunChips = _hc.Chips.Count;
            if (hc.HudChipRoute.Value && Game.InLevel())
            {
                string route = Routes.ChosenFor(RunInfo.LevelIndex);
                // A missing, empty or "safe" route adds no chip.
                if (route != null && route != "" && route != "safe")
                {
                    var (m, r) = Routes.Parse(route);
                    // The full card joins both parsed names and shows an empty string for any part
                    // that didn't parse.
                    _hc.Chips.Add((compact ? "ROUTE" : $"{(m != null ? m.name : "")} + {(r != null ? r.name : "")}".ToUpperInvariant(),
                        new Color(0.55f, 0.90f, 0.75f)));
                }
            }
            if (spend > 0 && hc.HudChipPoints.Value)
                _hc.Chips.Add((compact ? $"+{spend}" : $"+{spend} TO SPEND  {MenuPrompt}".ToUpperInvariant(), HcGold));
            // A synergy BUILD is a reason to keep the points unspent: how many builds, and which one.
            if (_synActive.Count > 0 && hc.SynergyHud.Value)
                _hc.Chips.Add((compact ? "SYN" : _synActive.Count == 1
                        ? "SYNERGY: " + _synActive[0].name.ToUpperInvariant()
                        : $"{_synActive.Count} SYNERGIES", new Color(0.55f, 0.85f, 1f)));
            // The catch-up chip shows only while _behind is set and its setting is on.
            if (_behind && hc.HudChipCatchUp.Value) _hc.Chips.Add((compact ? "XP+" : "CATCH-UP XP", new Color(0.55f, 0.95f, 0.6f)));
            // Class lines appear only on the full card and when class lines are visible.
            if (!compact && HudVis.ClassLines)
            {
                // Enemy sense shows in a level only if the stat is positive, turning red when
                // anything is in range.
                if (_stats[Stat.EnemySense] > 0f && Game.InLevel())
                    _hc.Lines.Add((_senseCount == 0
                            ? $"NO ENEMIES WITHIN {_stats[Stat.EnemySense]:0}M"
                            : $"! {_senseCount} ENEM{(_senseCount == 1 ? "Y" : "IES")} NEARBY - CLOSEST {_senseNearest:0}M",
                        _senseCount == 0 ? new Color(0.6f, 0.8f, 0.6f) : new Color(1f, 0.45f, 0.35f)));
                // Lines from here on are made upper case below, since the sense line above is
                // already upper case.
                int before = _hc.Lines.Count;
                SignatureHudLines(_hc.Lines);
                // Each scan hit shows its value with group separators, its distance and its
                // direction.
                foreach (var (pos, val, dist) in _scanHits)
                    _hc.Lines.Add(($"${val:N0}  {dist:0}m {Direction(pos)}", new Color(1f, 0.85f, 0.4f)));
                // Every uplift line in upper case, like the rest of the card.
                for (int i = before; i < _hc.Lines.Count; i++)
                    _hc.Lines[i] = (_hc.Lines[i].Text.ToUpperInvariant(), _hc.Lines[i].Col);
                // More than six lines are cut to five plus a summary: eight lines keep five and
                // add "+3 MORE"; exactly six all stay.
                if (_hc.Lines.Count > 6)
                {
                    int more = _hc.Lines.Count - 5;
                    _hc.Lines.RemoveRange(5, _hc.Lines.Count - 5);
                    _hc.Lines.Add((string.Format("+{0} MORE", more), HcDim));
                }
            }

        }

        /// <summary>The RUN meta rail: the live numbers that decide what the next rerolls and levels
        /// are worth, plus upcoming milestone/finale arrivals. Display only, and memoized against a
        /// key that covers every source the chips read.</summary>
        private List<(string Text, Color Col)> RunStatusChips()
        {
            // Run chips show always, or in the truck and shop only, depending on the RunLineMode
            // setting.
            var show = Plugin.Cfg.RunLineMode.Value;
            bool station = show == RunLineShow.Always || (show == RunLineShow.TruckAndShop && !Game.InLevel());
            var cfg = Plugin.Cfg; bool c1 = HcCompact, c2 = Game.InLevel();
            // The key joins every value the chips read, and any mode that hides the chips shares
            // the key "off".
            string key = station
                // cfg included: a host toggling HudChipHeat must clear the stale chip right away,
                // not on the next unrelated number change.
                ? $"{RunShapeKey()}|{cfg.HudChipChapter.Value}{cfg.HudChipStreak.Value}{cfg.ShowBoons.Value}{cfg.HudChipHeat.Value}{cfg.HudChipAscension.Value}{cfg.HudChipCrew.Value}{cfg.HudChipPayout.Value}{cfg.HudChipMapMod.Value}|{Heat.Total}|{Ascension.Level}|{RunShape.CrewLevel}|{RunShape.Cur.Boons.Length}|{Difficulty.Badge()}|{DepthHudLine()}|{HcCompact}"
                : "off";
            // An unchanged key returns the same list instance, so callers copy from it and must
            // not change it.
            if (key == _runChipsFor) return _runChips;
            _runChipsFor = key;
            _runChips.Clear();
            // When hidden, or with no run under way, the empty list is cached under this key.
            if (!station || !RunUnderWay) return _runChips;
            var hcC = Plugin.Cfg;
            if (hcC.MilestonesOn.Value && hcC.HudChipChapter.Value)
            {
                // With seasons on, the season label is shortened from "Chapter " to "CH ";
                // otherwise the chapter number is used.
                string chapter = Season.On ? Season.ChapterLabel(RunShape.Chapter).Replace("Chapter ", "CH ").ToUpperInvariant() : $"CH {RunShape.Chapter}";
                bool milestone = c2 && RunShape.IsMilestoneLevel(RunInfo.LevelIndex);
                bool finale = Season.IsFinaleLevel(RunInfo.LevelIndex);
                _runChips.Add((chapter, RunChipGold));
                int left = RunShape.LevelsToMilestone;
                // In a milestone level the chip names it; outside a level it shows the next one,
                // so 2 levels left shows "MILESTONE IN 3" and 0 left shows "NEXT".
                if (milestone) _runChips.Add((finale ? "FINALE" : "MILESTONE LEVEL", RunChipGold));
                else if (!c2) _runChips.Add((left == 0 ? (finale ? "NEXT: FINALE" : "NEXT: MILESTONE") : $"MILESTONE IN {left + 1}", RunChipGold));
            }
            // Compact cards drop the streak's XP percent.
            if (hcC.StreaksOn.Value && hcC.HudChipStreak.Value && RunShape.Cur.Streak > 0)
                _runChips.Add((c1 ? $"STREAK {RunShape.Cur.Streak}" : $"STREAK {RunShape.Cur.Streak} +{RunShape.StreakXpPct:0}%", RunChipGold));
            if (hcC.ShowBoons.Value && RunShape.Cur.Boons.Length > 0) _runChips.Add(($"BOONS {RunShape.Cur.Boons.Length}", RunChipBlue));
            if (Heat.Total > 0 && hcC.HudChipHeat.Value) _runChips.Add(($"HEAT {Heat.Total}", RunChipHot));
            if (Ascension.Level > 0 && hcC.HudChipAscension.Value) _runChips.Add(($"A{Ascension.Level}", new Color(0.78f, 0.6f, 1f)));
            // The crew chip shows only outside a level.
            if (hcC.CrewOn.Value && hcC.HudChipCrew.Value && !c2) _runChips.Add(($"CREW {RunShape.CrewLevel}", RunChipBlue));
            // Difficulty payout and map-modifier chips only on the full card.
            if (!c1)
            {
                // A badge or modifier line that is empty adds no chip.
                var payout = Difficulty.Badge();
                if (payout != "" && hcC.HudChipPayout.Value) _runChips.Add((payout, RunChipHot));
                var mod = DepthHudLine();
                if (mod != "" && hcC.HudChipMapMod.Value) _runChips.Add((mod, new Color(1f, 0.6f, 0.25f)));
            }
            return _runChips;
        }

        /// <summary>
        /// Joins every shown text of the card, the key states, the font scale, the compact flag and
        /// the visibility signature into one string, so equal strings mean nothing visible changed.
        /// </summary>
        private string HcSignature()
        {
            var h = _hc;
            // One builder is reused, so each call allocates only the result string.
            _hcSb.Clear();
            _hcSb.Append(h.Message).Append('|').Append(h.Name).Append('|').Append(h.Level)
                 .Append('|').Append(h.Scrap).Append('|').Append(h.Key).Append('|').Append(h.Ability)
                 .Append('|').Append(h.Extra).Append('|').Append(h.State)
                 .Append('|').Append(h.MaxCh).Append(h.CopyInitial);
            foreach (var c in h.Chips) _hcSb.Append('#').Append(c.Text);
            foreach (var ln in h.Lines) _hcSb.Append('~').Append(ln.Text);
            foreach (var k in h.Keys) _hcSb.Append('^').Append(k.Glyph).Append(k.Label).Append(k.State).Append(k.Usable ? '1' : '0');
            // Font scale is written with two decimals, so a scale change smaller than 0.005 leaves
            // the signature the same.
            _hcSb.Append('|').Append(_fontMul.ToString("0.00")).Append(HcCompact ? 'c' : 'n').Append(HudVis.CardSig());
            return _hcSb.ToString();
        }

        /// <summary>Padding, scaled with the font.</summary>
        private float HcPad => PromptGapTight * _fontMul;
        /// <summary>
        /// Icon width uses the same scaled gap as the padding.
        /// </summary>
        private float HcIconW => PromptGapTight * _fontMul;
        // The clearance between the card and the durations drawn above it.
        private float HcGap => 6f * _fontMul;
    }
}
