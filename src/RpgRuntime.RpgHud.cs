/*
 * Draws the mod's immediate-mode GUI: the right-side HUD block, the fading contracts block, the
 * class-tree headers, nodes and hover tips, and the complexity badges. DrawRpgHud drives the HUD
 * each call. It copies rebuilt status lines into the right block and places it below any canvas
 * text in the top-right corner via RightBlockTop. It then asks UpdateContractLines whether
 * contracts should be visible and fades that block toward the answer. Contract lines are rebuilt
 * only when a signature string changes, and _sigSb is one shared builder that UpdateContractLines,
 * BlockStyle and ContractsDiag each clear before use. Tree drawing cuts text through FitWidth and
 * FitLines, which share the _fitText cache, and hover tips are stored by SetTip in screen space so
 * DrawClassTip can draw them last, above the nodes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using RepoRPG;

namespace RepoRPG
{
    /// <summary>The whole RPG mod: the class menu, the HUD and the gameplay hooks, driven by one MonoBehaviour.</summary>
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Returns the fade target for the contracts block. As a side effect it refreshes the team
        /// lines and rebuilds _contractsBlock.Lines when anything shown in them has changed.
        /// </summary>
        private bool UpdateContractLines(float now)
        {
            RunSave run = _store.Data;
            bool inLevel = Game.InLevel();
            // Team lines are refreshed at most every 0.25 s inside a level. Outside a level they
            // are cleared on every call, so team text never outlives the level.
            if (now >= _teamLinesNext || !inLevel)
            {
                _teamLinesNext = now + 0.25f;
                _teamLines.Clear();
                if (inLevel) TeamContractHudLines(_teamLines);
            }
            // The run's own contracts count only when they were saved for the current level index:
            // contractLevel 3 while LevelIndex is 4 ignores them. Team lines count on their own.
            bool haveContracts = inLevel
                && ((run.contractLevel == RunInfo.LevelIndex && run.contracts.Count > 0) || _teamLines.Count > 0);
            // The key changes when either the run key or the level index changes, and that forces
            // an immediate recheck below.
            string levelKey = RunInfo.Key + "#" + RunInfo.LevelIndex;
            if (haveContracts)
            {
                // Marks the last time there was something to show; the 1.5 s grace further down is
                // measured from here.
                _contractLastHave = now;
                // The signature is rebuilt at most every 0.25 s, except on a level change, which
                // is handled at once.
                if (now >= _contractNextCheck || levelKey != _contractLevelKey)
                {
                    _contractNextCheck = now + 0.25f;
                    // ClassTheme.Version is part of the signature, so a change of theme rebuilds
                    // the lines even when no contract changed.
                    _sigSb.Clear().Append(levelKey).Append('@').Append(ClassTheme.Version);
                    foreach (ContractState c in run.contracts)
                        _sigSb.Append('|').Append(c.type).Append(c.id).Append(':').Append(c.status)
                              .Append(':').Append(c.progress).Append('/').Append(c.target).Append(':')
                              .Append(c.bonusState);
                    // Only the text of team lines goes into the signature, not their colour.
                    foreach ((string text, Color _) in _teamLines) _sigSb.Append('#').Append(text);
                    string sig = _sigSb.ToString();
                    // Lines are rebuilt only on a real change, so the list stays the same between
                    // changes and BlockStyle can reuse its cached style.
                    if (sig != _contractSig)
                    {
                        if (HudDiag) Plugin.Log.LogInfo($"[hud contracts] frame {Time.frameCount}: lines rebuilt "
                                                       + $"({(_contractSig == "" ? "first build" : levelKey != _contractLevelKey ? "new level" : "a contract changed")}): {sig}");
                        _contractSig = sig;
                        _contractLevelKey = levelKey;
                        // BuildContractLines clears the list first. The team lines inserted at
                        // index 0 after it therefore sit above the CONTRACTS header.
                        BuildContractLines(_contractsBlock.Lines, run);
                        // Team contracts share the HUD but live outside RunSave.
                        _contractsBlock.Lines.InsertRange(0, _teamLines);
                    }
                }
            }
            // Keep showing through a flicker; hide as soon as we're clearly not in a level.
            bool fadeTarget = haveContracts
                || (_contractsBlock.Lines.Count > 0 && levelKey == _contractLevelKey && inLevel
                    && now - _contractLastHave < 1.5f);
            // The block is not wanted but still holds lines. Within the same level the lines are
            // kept, so the fade-out in DrawRpgHud still has text to draw. They are dropped only
            // once the level was left or changed.
            if (!fadeTarget && _contractsBlock.Lines.Count > 0)
            {
                bool stale = !inLevel || levelKey != _contractLevelKey;
                if (stale)
                {
                    if (HudDiag) Plugin.Log.LogInfo($"[hud contracts] frame {Time.frameCount}: cleared "
                                                   + $"({(!inLevel ? "left the level" : "new level")})");
                    _contractsBlock.Lines.Clear();
                    // Resetting the signature makes the next build log as a first build and
                    // guarantees it differs from any real signature.
                    _contractSig = "";
                }
            }
            // Example: contracts vanish at t = 10.0 in the same level; this still returns true
            // until t = 11.5, then false, and the alpha fades out.
            return fadeTarget;
        }

        /// <summary>
        /// Writes a header plus one upper-cased, coloured line per contract. The list stays empty
        /// when the saved contracts belong to another level or there are none.
        /// </summary>
        private void BuildContractLines(List<(string text, Color color)> lines, RunSave run)
        {
            lines.Clear();
            if (run.contractLevel != RunInfo.LevelIndex || run.contracts.Count == 0) return;
            lines.Add(("CONTRACTS", Accent));
            // With more than four contracts, board lines drop their objective text to stay short.
            bool compact = run.contracts.Count > 4;
            foreach (ContractState c in run.contracts)
            {
                // Status is read as 0 active, 1 done and 2 failed throughout this method.
                string done = c.status == Contracts.Done ? "[done] " : c.status == Contracts.Failed ? "[failed] " : "";
                // Board lines are made of the name, the objective (only when active and not
                // compact), a live count (only when active) and a bonus marker. The marker is "
                // +BONUS" when bonusState is 1, nothing when it is 2, and " (+bonus)" otherwise,
                // provided a bonus is set. Other types get a count only while active, when target
                // > 1 and when not Speedrun: progress 2 of target 5 gives " (2/5)".
                string text = c.type == "Board"
                    ? done + ContractBoard.Name(c)
                      + (compact || c.status != Contracts.Active ? "" : ": " + ContractBoard.Objective(c))
                      + (c.status != Contracts.Active ? "" : HudCount(c))
                      + (c.bonus == "" ? "" : c.bonusState == 1 ? " +BONUS" : c.bonusState == 2 ? "" : " (+bonus)")
                    : done + Contracts.Title(c) + (c.status == Contracts.Active && c.target > 1 && c.type != "Speedrun" ? $" ({c.progress}/{c.target})" : "");
                // Green for done, grey for failed, a warm tone for active contracts.
                var col = c.status == Contracts.Done ? new Color(0.6f, 1f, 0.6f)
                        : c.status == Contracts.Failed ? new Color(0.6f, 0.6f, 0.6f)
                        : new Color(0.95f, 0.85f, 0.6f);
                lines.Add((text.ToUpperInvariant(), col));
            }
        }

        /// <summary>Live progress suffix for a board contract's HUD line; empty for objectives that have
        /// no count to show.</summary>
        private static string HudCount(ContractState c)
        {
            // Timing and no-death objectives have no count. Example for a value objective:
            // progress 12500 and target 40000 give " ($12,500/$40,000)", with group separators
            // from the current culture.
            switch (c.obj)
            {
                case "speed": case "speedall": case "nodeath": return "";
                case "unscathed": return $" ({c.progress}/{c.target} DMG)";
                case "value": case "strictvalue": case "cls.appraiser": case "cls.restorer":
                    return $" (${c.progress:N0}/${c.target:N0})";
                default:
                    // Any other objective shows a plain count when kind is not 2 and the target is
                    // above 1 or the bonus is "double".
                    return (c.kind != ContractKind.Rival && (c.target > 1 || c.bonus == "double"))
                        ? $" ({c.progress}/{c.target})" : "";
            }
        }

        /// <summary>A block's style: its lines are measured together so the widest one fits <paramref name="width"/>,
        /// rebuilt only when the width, the base style or the digit shape of the lines changes.</summary>
        private GUIStyle BlockStyle(HudBlock b, GUIStyle baseStyle, float width, float lineH)
        {
            // The cache key is the DigitShape of every line joined by newlines. Text changes that
            // keep that shape reuse the cached style.
            _sigSb.Clear();
            foreach ((string text, _) in b.Lines) _sigSb.Append(DigitShape(text)).Append('\n');
            string shape = _sigSb.ToString();
            // The cached style is reused when the shape matches, the width is within 0.5 px and
            // the base style is the same instance.
            if (b.Style != null && shape == b.Shape && Mathf.Abs(b.StyleFor - width) < 0.5f
                && b.Base == baseStyle) return b.Style;
            b.Shape = shape;
            b.Base = baseStyle;
            b.StyleFor = width;
            // Each line is fitted on its own and the smallest resulting font wins, so all lines
            // share one size. Lines fitting at 18 px and 15 px are both drawn at 15 px.
            GUIStyle style = baseStyle;
            foreach ((string text, _) in b.Lines)
            {
                GUIStyle s = FitStyle(baseStyle, text, new Rect(0, 0, width, lineH));
                if (s.fontSize < style.fontSize) style = s;
            }
            b.Style = style;
            // These two calls run only when the style is rebuilt, not on every frame.
            NoteHudSize(style);
            PrewarmHudFont();
            return style;
        }

        /// <summary>
        /// vw and vh are the viewport size in GUI units. The right block is drawn first, then the
        /// contracts block. Both are 24 units from the right edge and scale with _fontMul: at 1.25
        /// they are 650 wide with 30-unit lines.
        /// </summary>
        private void DrawRpgHud(float vw, float vh)
        {
            // Right-hand lines are rebuilt only when flagged, and copied into the block only when
            // their text or colour differs.
            if (_hudRebuild)
            {
                BuildRpgHudLines(_hudRight);
                if (!SameLines(_rightBlock.Lines, _hudRight))
                {
                    _rightBlock.Lines.Clear();
                    _rightBlock.Lines.AddRange(_hudRight);
                }
            }

            float now = Time.unscaledTime;
            float rw = 520f * _fontMul;
            float lh = 24f * _fontMul;
            // The corner scan in RightBlockTop runs only when there is something to place.
            float atop = _rightBlock.Lines.Count > 0 ? RightBlockTop(now, vw, rw) : RightTopMin;
            _rightRect = _rightBlock.Lines.Count > 0
                ? new Rect(vw - rw - 24f, atop, rw, _rightBlock.Lines.Count * lh) : Rect.zero;
            if (_rightBlock.Lines.Count > 0)
            {
                GUIStyle rs = BlockStyle(_rightBlock, _smallRight, rw, lh);
                float ry = atop;
                foreach ((string text, Color col) in _rightBlock.Lines)
                {
                    ShadowLabel(new Rect(vw - rw - 24f, ry, rw, lh), text, rs, col, 2f);
                    ry += lh;
                }
            }

            // Fade the contracts block in/out over ~0.2s.
            bool drawContracts = UpdateContractLines(now) && HudVis.Contracts;
            float target = drawContracts ? 1f : 0f;
            float prevAlpha = _contractsAlpha;
            _contractsAlpha = Plugin.Cfg.ReducedEffects.Value
                ? target : Mathf.MoveTowards(_contractsAlpha, target, Time.unscaledDeltaTime / 0.2f);
            // Logged only on the frame the block turns visible or invisible, with a stack trace of
            // the caller.
            if (HudDiag && prevAlpha > 0f != _contractsAlpha > 0f)
                Plugin.Log.LogInfo($"[hud contracts] frame {Time.frameCount}: "
                                   + $"{(_contractsAlpha > 0f ? "shown" : "hidden")} (in level {Game.InLevel()}, contracts for level "
                                   + $"{_store.Data.contractLevel} vs level {RunInfo.LevelIndex}, {_store.Data.contracts.Count} contracts)\n"
                                   + new System.Diagnostics.StackTrace(1, false));
            // Nothing is drawn once fully faded or when there are no lines. _contractsRect is
            // zeroed so nothing treats the block as on screen.
            if (_contractsAlpha <= 0f || _contractsBlock.Lines.Count == 0)
            {
                _contractsRect = Rect.zero;
                ContractsDiag(false, "not shown", Rect.zero, null);
                return;
            }
            float lineH = 24f * _fontMul;
            GUIStyle st = BlockStyle(_contractsBlock, _smallRight, rw, lineH);
            // Bottom right, raised by the configured offset.
            float offset = Mathf.Clamp(Plugin.Cfg.ContractsHudOffset.Value, 0f, 600f);
            float x = vw - rw - 24f;
            // The bottom of the block sits 24 units plus the offset above vh. With vh 1080, offset
            // 0 and five 24-unit lines, y = 1080 − 24 − 120 = 936.
            float y = vh - 24f - offset - _contractsBlock.Lines.Count * lineH;
            var panel = new Rect(x, y, rw, _contractsBlock.Lines.Count * lineH);
            _contractsRect = panel;
            Color prev = GUI.color;
            // The fade is applied by scaling GUI.color's alpha. It is restored after the loop, so
            // later GUI drawing is unaffected.
            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * _contractsAlpha);
            foreach ((string text, Color col) in _contractsBlock.Lines)
            {
                ShadowLabel(new Rect(x, y, rw, lineH), text, st, col, 2f);
                y += lineH;
            }
            GUI.color = prev;
            ContractsDiag(true, "", panel, st);
        }

        /// <summary>Top of the right HUD block: below any game text in the top-right corner, rechecked twice a
        /// second, and only moved up again after it has stayed clear for three seconds.</summary>
        private float RightBlockTop(float now, float vw, float w)
        {
            // Between scans the cached top is returned; a full scan runs at most twice a second.
            if (now < _rightTopNext) return _rightTop;
            _rightTopNext = now + 0.5f;
            // _lastUiScale converts GUI units to screen pixels. The 0.01 floor keeps the division
            // further down finite.
            float scale = Mathf.Max(0.01f, _lastUiScale);
            // The block's left edge in screen pixels; only text reaching to the right of it can
            // push the block down.
            float left = (vw - w - 24f) * scale;
            // Only text whose top lies in the upper 45% of the screen counts as corner text.
            float band = Screen.height * 0.45f;
            float lowest = 0f;
            try
            {
                foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    // World-space canvases are skipped, and so are nested canvases, whose elements
                    // are already covered by their root's GetComponentsInChildren.
                    if (canvas == null || !canvas.isActiveAndEnabled || !canvas.isRootCanvas
                        || canvas.renderMode == RenderMode.WorldSpace) continue;
                    // Overlay canvases pass a null camera to WorldToScreenPoint; camera canvases
                    // use their world camera.
                    Camera cam = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
                    float sx = 1f, sy = 1f;
                    // A camera rendering into a texture of another size gets its points rescaled
                    // to screen pixels.
                    if (cam != null && cam.targetTexture != null && cam.pixelWidth > 0 && cam.pixelHeight > 0)
                    {
                        sx = (float)Screen.width / cam.pixelWidth;
                        sy = (float)Screen.height / cam.pixelHeight;
                    }
                    foreach (RectTransform rt in canvas.GetComponentsInChildren<RectTransform>(false))
                    {
                        // Elements with no text, and the canvas root itself, are ignored.
                        if (rt == null || rt == canvas.transform || TextOf(rt) == "") continue;
                        rt.GetWorldCorners(_rtCorners);
                        Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, _rtCorners[0]);
                        Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, _rtCorners[2]);
                        p0.x *= sx; p0.y *= sy;
                        p2.x *= sx; p2.y *= sy;
                        float right = Mathf.Max(p0.x, p2.x);
                        float yMin = Mathf.Min(p0.y, p2.y);
                        float yMax = Mathf.Max(p0.y, p2.y);
                        // Skips elements ending left of the block and elements under 1 px wide.
                        if (right <= left || right - Mathf.Min(p0.x, p2.x) < 1f) continue;
                        // Unity screen y grows upward, so it is flipped to the top-down y used for
                        // the GUI.
                        float top = Screen.height - yMax;
                        float bottom = Screen.height - yMin;
                        // With Screen.height 1080 the band is 486: text from y 40 to 90 counts,
                        // while text starting at 500 or ending below 606 is ignored. The lowest
                        // bottom found wins.
                        if (!(top > band) && !(bottom > band + 120f) && bottom > lowest) lowest = bottom;
                    }
                }
            }
            catch
            {
                // Any failure during the scan keeps the previous position.
                return _rightTop;
            }
            // Converted back to GUI units with an 8-unit gap, and never above RightTopMin.
            float want = Mathf.Max(RightTopMin, lowest / scale + 8f);
            // Moving down happens at once and records the time. Moving up waits until the lower
            // position has gone unneeded for 3 s: if corner text vanishes at t = 10, the block
            // rises on the first scan at or after t = 13.
            if (want >= _rightTop) _rightHighAt = now;
            else if (now - _rightHighAt < 3f) want = _rightTop;
            if (Mathf.Abs(want - _rightTop) > 0.5f && HudDiag)
                Plugin.Log.LogInfo($"[hud right] block moved to y {want:0} (other text in the corner down to {lowest:0}px)");
            _rightTop = want;
            return _rightTop;
        }

        /// <summary>
        /// Equal only when both lists have the same length and every entry matches in text and
        /// colour, in order.
        /// </summary>
        private static bool SameLines(List<(string text, Color color)> a, List<(string text, Color color)> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].text != b[i].text || a[i].color != b[i].color) return false;
            return true;
        }

        /// <summary>
        /// Diagnostics that run only when HudDiag is set. A state line is logged with a stack trace
        /// only when it changes. The panel is kept in screen pixels for ScanOverlaps every 0.25 s,
        /// and the instance count is checked every 2 s.
        /// </summary>
        private void ContractsDiag(bool drawn, string why, Rect panel, GUIStyle st = null)
        {
            if (!HudDiag) return;
            int frame = Time.frameCount;
            if (drawn)
            {
                // A second draw in the same frame is counted and warned about.
                if (frame == _cDiagFrame)
                {
                    _cDiagDraws++;
                    Plugin.Log.LogWarning($"[hud contracts] frame {frame}: drawn {_cDiagDraws} times in one frame");
                }
                else
                {
                    _cDiagFrame = frame;
                    _cDiagDraws = 1;
                }
            }
            _sigSb.Clear();
            _sigSb.Append(drawn ? "drawn" : "not drawn (" + why + ")");
            if (drawn && st != null)
            {
                _sigSb.Append($" | alpha {(_contractsAlpha >= 1f ? "1" : "fading")} | font {(st.font != null ? st.font.name : "default")} "
                              + $"{st.fontSize}px {st.fontStyle} | rect {panel.x:0},{panel.y:0} {panel.width:0}x{panel.height:0} "
                              + $"| GUI depth {GUI.depth} | ui scale {_lastUiScale:0.###} x{_fontMul:0.##}");
                foreach ((string text, Color col) in _contractsBlock.Lines)
                    _sigSb.Append("\n    ").Append(text).Append("  #").Append(ColorUtility.ToHtmlStringRGBA(col));
            }
            string state = _sigSb.ToString();
            // _diagFontRebuilds is compared with the last value seen, so each font texture rebuild
            // is logged once.
            if (_diagFontRebuilds != _cDiagFontAt)
            {
                _cDiagFontAt = _diagFontRebuilds;
                Plugin.Log.LogInfo($"[hud contracts] frame {frame}: the font texture was rebuilt (glyphs drawn earlier this frame can blank)");
            }
            if (state != _cDiagLast)
            {
                Plugin.Log.LogInfo($"[hud contracts] frame {frame}: {state}\n{new System.Diagnostics.StackTrace(1, false)}");
                _cDiagLast = state;
            }
            float now = Time.unscaledTime;
            if (drawn)
            {
                float scale = Mathf.Max(0.01f, _lastUiScale);
                // Converted to screen pixels with y flipped. After one draw the last rect stays
                // set, so overlap scans continue while the block is hidden.
                _cDiagPanelScreen = new Rect(panel.x * scale, Screen.height - panel.yMax * scale,
                                             panel.width * scale, panel.height * scale);
            }
            if (now >= _cDiagNextScan && _cDiagPanelScreen.width > 0f)
            {
                _cDiagNextScan = now + 0.25f;
                ScanOverlaps(frame);
            }
            if (now >= _cDiagNextInstances)
            {
                _cDiagNextInstances = now + 2f;
                if (_instances != 1)
                    Plugin.Log.LogWarning($"[hud contracts] {_instances} RepoRPG HUD instances exist (should be 1)");
            }
        }

        // ====== Class tree ========================================================

        private void DrawTreeHeader(Rect r, ClassDef vc, BranchDef b, ClassProgress vp, ClassProgress shownProg, bool prestige)
        {
            // The points total sums the shown ranks of every node in the branch. The capstone part
            // reads "★ TAKEN" when nothing is left, otherwise for example "★ IN 3, LV 10". The
            // level appears only while vp's level is below the one CapstoneNeed asks for.
            int pts = 0;
            foreach (NodeDef node in b.nodes) pts += shownProg.RankOf(node.id);
            (int left, int needLv) = CapstoneNeed(b, shownProg);
            string cap = left == 0 ? "  ★ TAKEN" : $"  ★ IN {left}{(vp.level < needLv ? $", LV {needLv}" : "")}";
            string head = (prestige ? "PRESTIGE: " : "") + b.name.ToUpperInvariant()
                          + $"  <size={Mathf.RoundToInt(MinTextPx * _fontMul)}>{pts} PTS{cap}</size>";
            ShadowLabel(new Rect(r.x, r.y, r.width, LineH(_bodyB) + 2f),
                        FitWidth("hd|" + head + "|" + r.width.ToString("0"), head, _bodyB, r.width),
                        _bodyB, Accent, 2f);
            Fill(new Rect(r.x, r.y + LineH(_bodyB) + 1f, r.width, 2f), new Color(Accent.r, Accent.g, Accent.b, 0.5f));
            // The branch description tip is set only on Repaint with the mouse over the header,
            // outside pad mode and when a description exists.
            if (b.desc != "" && !_padMode && r.Contains(Event.current.mousePosition)
                && Event.current.type == EventType.Repaint)
                SetTip(r, b.name.ToUpperInvariant(), b.desc, "");
        }

        /// <summary>Cuts <paramref name="text"/> with an ellipsis so it fits in <paramref name="lines"/> lines
        /// of width <paramref name="w"/>; results are cached by key.</summary>
        private string FitLines(string key, string text, GUIStyle st, float w, int lines)
        {
            // Width, line count and _fontMul are added to the key, so a resize or font-scale
            // change never returns an old cut.
            key = key + "|" + w.ToString("0") + "|" + lines + "|" + _fontMul.ToString("0.00");
            if (_fitText.TryGetValue(key, out string fit)) return fit;
            // The limit is the measured height of a probe with the wanted number of lines, plus 1
            // unit of tolerance.
            float maxH = TextH(LinesProbe(lines), st, w) + 1f;
            if (TextH(text, st, w) <= maxH)
            {
                fit = text;
            }
            else
            {
                // Binary search for the longest prefix that still fits with "…" appended. mid
                // rounds up, so lo always advances and the loop ends. If the first 57 of 100
                // characters fit, the result is those 57 trimmed plus "…"; if none fit, it is "…"
                // alone.
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (TextH(text.Substring(0, mid).TrimEnd() + "…", st, w) <= maxH) lo = mid;
                    else hi = mid - 1;
                }
                fit = text.Substring(0, lo).TrimEnd() + "…";
            }
            // The cache is emptied wholesale past 6000 entries instead of evicting single keys.
            if (_fitText.Count > 6000) _fitText.Clear();
            _fitText[key] = fit;
            return fit;
        }

        /// <summary>Fits <paramref name="text"/> on one line of width <paramref name="w"/>: first drops any rich
        /// text tail, then cuts with an ellipsis; results are cached by key.</summary>
        private string FitWidth(string key, string text, GUIStyle st, float w)
        {
            // The "w|" prefix keeps these keys apart from FitLines keys in the shared cache.
            key = "w|" + key + "|" + _fontMul.ToString("0.00");
            if (_fitText.TryGetValue(key, out string fit)) return fit;
            if (TextW(text, st) <= w)
            {
                fit = text;
            }
            else
            {
                // The rich-text tail is cut at the first '<'. A tag at index 0 is not treated as a
                // tail.
                int tag = text.IndexOf('<');
                string plain = tag > 0 ? text.Substring(0, tag).TrimEnd() : text;
                if (TextW(plain, st) <= w)
                {
                    fit = plain;
                }
                else
                {
                    // Same search as in FitLines, but on width, applied to the plain part.
                    int lo = 0, hi = plain.Length;
                    while (lo < hi)
                    {
                        int mid = (lo + hi + 1) / 2;
                        if (TextW(plain.Substring(0, mid).TrimEnd() + "…", st) <= w) lo = mid;
                        else hi = mid - 1;
                    }
                    fit = plain.Substring(0, lo).TrimEnd() + "…";
                }
            }
            if (_fitText.Count > 6000) _fitText.Clear();
            _fitText[key] = fit;
            return fit;
        }

        /// <summary>
        /// rank is the committed rank and now includes pending points. The pips are right-aligned:
        /// the last one ends exactly at the right padding. Pip size follows _fontMul capped at 1.5,
        /// so _fontMul 2 gives 14-unit pips 18 apart.
        /// </summary>
        private void DrawCompactNode(Rect r, ClassDef c, BranchDef b, NodeDef n, bool interactive,
                                     int rank, int now, ClassDatabase.RankBlock block)
        {
            float pad = _treeLayout.Pad;
            float cw = r.width - 2f * pad;
            float pip = Mathf.Round(9f * Mathf.Min(_fontMul, 1.5f));
            float step = pip + 4f;
            float lh = LineH(_bodyB);
            for (int i = 0; i < n.maxRank; i++)
            {
                var p = new Rect(r.xMax - pad - (n.maxRank - i) * step + 4f, r.y + pad + (lh - pip) / 2f, pip, pip);
                // Solid for committed ranks, translucent with an outline for pending ones, faint
                // for ranks not taken.
                if (i < rank)
                {
                    Fill(p, Accent);
                }
                else if (i < now)
                {
                    Fill(p, new Color(Accent.r, Accent.g, Accent.b, 0.35f));
                    Border(p, Accent, 1.5f);
                }
                else
                {
                    Fill(p, new Color(1f, 1f, 1f, 0.18f));
                }
            }
            // The name gets the content width minus the pip row and a 4-unit gap.
            float nameW = cw - n.maxRank * step - 4f;
            string name = (n.capstone ? "★ " : "") + n.name.ToUpperInvariant();
            ShadowLabel(new Rect(r.x + pad, r.y + pad, nameW, lh + 2f),
                        FitWidth("n|" + n.id + "|" + nameW.ToString("0"), name, _bodyB, nameW),
                        _bodyB, n.capstone ? new Color(1f, 0.75f, 0.2f) : TextMain, 1f);
            float y = r.y + pad + lh;
            // _treeLayout.EffectLines is the number of effect-text lines (1 to 3). The box height is measured from
            // the same number of "Ag" probe lines.
            if (_treeLayout.EffectLines > 0)
            {
                y += 4f;
                float eh = _treeLayout.EffectLines == 3 ? TextH("Ag\nAg\nAg", _small, cw)
                         : _treeLayout.EffectLines == 2 ? TextH("Ag\nAg", _small, cw)
                         : TextH("Ag", _small, cw);
                Label(new Rect(r.x + pad, y, cw, eh + 2f), FitLines("e|" + n.id, NodeText(n), _small, cw, _treeLayout.EffectLines), _small);
            }
            string status = NodeStatus(c, b, n, interactive, rank, now, block, out Color col);
            // When the layout shows a status line, it gets a tier or capstone prefix and the
            // colour strip is skipped. Otherwise a 3-unit strip along the bottom carries the
            // status colour, unless it is clear.
            if (_treeLayout.Status)
            {
                Label(new Rect(r.x + pad, r.yMax - pad - LineH(_smallLine), cw, LineH(_smallLine) + 2f),
                      (n.capstone ? "CAPSTONE  " : $"T{n.tier}  ") + status, _smallLine);
                return;
            }
            if (col.a > 0f) Fill(new Rect(r.x + 1f, r.yMax - 4f, r.width - 2f, 3f), col);
        }

        /// <summary>Status line of a node and the colour of its strip (clear when there is none).</summary>
        private string NodeStatus(ClassDef c, BranchDef b, NodeDef n, bool interactive, int rank, int now,
                                  ClassDatabase.RankBlock block, out Color col)
        {
            // Pending points take priority but only in interactive mode. After that the block
            // reason decides. NoPoints shows the rank only once a point is held. Nothing blocking
            // shows "▲ CAN ADD" only in interactive mode.
            col = Color.clear;
            if (now > rank && interactive)
            {
                col = Accent;
                return $"<color=#ffb21e>RANK {rank} → {now}</color>  <color=#9a9ca0>(pending)</color>";
            }
            switch (block)
            {
                case ClassDatabase.RankBlock.Maxed:
                    col = new Color(0.6f, 1f, 0.6f);
                    return "<color=#99ff99>MAXED</color>";
                case ClassDatabase.RankBlock.LevelTooLow:
                    col = new Color(1f, 0.6f, 0.6f, 0.7f);
                    return $"<color=#ff9999>Unlocks at level {ClassDatabase.UnlockLevel(n)}</color>";
                case ClassDatabase.RankBlock.NeedsPrevious:
                    col = new Color(1f, 0.6f, 0.6f, 0.7f);
                    return "<color=#ff9999>Requires " + ClassDatabase.RequiredNode(c, b, n)?.name + "</color>";
                case ClassDatabase.RankBlock.NoPoints:
                    return now > 0 ? $"<color=#d9d9d9>Rank {now}/{n.maxRank}</color>" : "";
                default:
                    if (interactive)
                    {
                        col = new Color(Accent.r, Accent.g, Accent.b, 0.6f);
                        return "<color=#ffb21e>▲ CAN ADD</color>";
                    }
                    return "";
            }
        }

        /// <summary>Sets this frame's hover tip for the area <paramref name="r"/>, stored in screen space.</summary>
        private void SetTip(Rect r, string title, string body, string foot = "")
        {
            if (_probeOn) return; // A probe read must not open a drawn panel.
            // The corners are stored in screen space so DrawClassTip can map them back under
            // whatever GUI group or matrix is active when it draws.
            _tip = new ClassTip { On = true,
                                  Min = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y)),
                                  Max = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax)),
                                  Title = title, Body = body, Foot = foot };
        }

        /// <summary>
        /// Builds the node tip: title with tier or capstone and current rank, effect text plus the
        /// values at the current rank, and a footer. The footer joins the status, the requirement
        /// text and the click hint, dropping empty parts.
        /// </summary>
        private void TipForNode(Rect r, ClassDef c, BranchDef b, NodeDef n, bool interactive,
                                int rank, int now, ClassDatabase.RankBlock block)
        {
            string title = (n.capstone ? "★ " : "") + n.name.ToUpperInvariant()
                           + $"   <size={Mathf.RoundToInt(MinTextPx * _fontMul)}>{(n.capstone ? "CAPSTONE" : "T" + n.tier)} · RANK {now}/{n.maxRank}</size>";
            string values = NodeValues(n, now);
            string body = NodeText(n) + (values != "" ? "\n<color=#d9d9d9>" + values + "</color>" : "");
            string status = NodeStatus(c, b, n, interactive, rank, now, block, out _);
            int lvl = ClassDatabase.UnlockLevel(n);
            NodeDef need = ClassDatabase.RequiredNode(c, b, n);
            string need2 = (need != null ? "Needs a point in " + need.name : "")
                           + (lvl > 1 ? (need != null ? " · " : "") + $"class level {lvl}" : "");
            string foot = interactive ? (_padMode ? "" : "Click: add a point · right-click: take a pending one back") : "";
            // Empty entries are removed by trimming the outer newlines and collapsing doubles.
            // With only the requirement present, "\nX\n" becomes "X"; with the middle entry empty,
            // "A\n\nC" becomes "A\nC".
            string fy = string.Join("\n", new[] { status, need2 != "" ? "<color=#9a9ca0>" + need2 + "</color>" : "",
                                                foot != "" ? "<color=#9a9ca0>" + foot + "</color>" : "" }).Trim('\n').Replace("\n\n", "\n");
            SetTip(r, title, body, fy);
        }

        private void DrawClassTip(Rect win)
        {
            // Drawn only on Repaint, never during a probe read or while a dialog is open.
            if (_probeOn || !_tip.On || _dialogOpen || Event.current.type != EventType.Repaint) return;

            Vector2 mn = GUIUtility.ScreenToGUIPoint(_tip.Min);
            Vector2 mx = GUIUtility.ScreenToGUIPoint(_tip.Max);
            var node = new Rect(mn.x, mn.y, mx.x - mn.x, mx.y - mn.y);
            // Tip width is 420 scaled by _fontMul up to 1.6, capped at a 0.45 share of the
            // window. The content width subtracts two 12-unit pads.
            float w = Mathf.Min(420f * Mathf.Min(_fontMul, 1.6f), win.width * 0.45f), pad = 12f;
            float cw = w - 24f;
            float th = TextH(_tip.Title, _bodyB, cw);
            float bh = _tip.Body != "" ? TextH(_tip.Body, _small, cw) : 0f;
            float fh = _tip.Foot != "" ? TextH(_tip.Foot, _small, cw) : 0f;
            // The height is 24 for the two pads, plus title, body and footer heights, each
            // optional part with a 4-unit gap.
            float h = 24f + th + (bh > 0 ? 4 + bh : 0f) + (fh > 0 ? 4 + fh : 0f);
            // Right of the node, flipped left when there's no room, clamped into the window.
            float sx = node.xMax + 8f;
            // If the right side overflows, the tip flips left. If it then starts left of the
            // window, it is clamped inside instead.
            if (sx + w > win.xMax - 8f) sx = node.x - 8f - w;
            if (sx < win.x + 8f) sx = Mathf.Clamp(node.x, win.x + 8f, win.xMax - 8f - w);
            // Kept between the main area's top and the actions bar (or the content bottom); a box taller
            // than that space sticks to the top.
            float sy = Mathf.Clamp(node.y, _rMain.y,
                                   Mathf.Max(_rMain.y, (_tplOn ? _rActions.y : _contentBottom) - h - 4f));
            var r = new Rect(sx, sy, w, h);
            ClassTheme.Palette pal = ClassTheme.Cur;
            // The drop shadow is offset 3 units down and right.
            Fill(new Rect(r.x + 3, r.y + 3, r.width, r.height), new Color(0f, 0f, 0f, 0.45f));
            // Nearly opaque: it draws last, over the nodes under it.
            Color bg = Color.Lerp(pal.Bg, pal.Panel, 0.7f);
            Fill(r, bg);
            Border(r, Accent, 2f);
            float y = r.y + pad;
            Label(new Rect(r.x + pad, y, cw, th + 2), _tip.Title, _bodyB);
            y += th;
            if (bh > 0f) { y += 4f; Label(new Rect(r.x + pad, y, cw, bh + 2), _tip.Body, _small); y += bh; }
            if (fh > 0f) { y += 4f; Label(new Rect(r.x + pad, y, cw, fh + 2), _tip.Foot, _small); }
        }

        // ====== Complexity glyphs =================================================

        /// <summary>Width of the three complexity squares drawn for a line of <paramref name="st"/>.</summary>
        private float ComplexityPipsW(GUIStyle st)
        {
            // Must stay in step with DrawComplexityBadge's sizing. With a 24-unit line height:
            // side = round(10.08) = 10, gap = 4, width = 3·10 + 2·4 = 38.
            float s = LineH(st);
            float side = Mathf.Max(6f, Mathf.Round(s * 0.42f)), gap = Mathf.Max(2f, side * 0.4f);
            return 3 * side + 2 * gap;
        }

        private float DrawComplexityBadge(Rect r, ClassDef c, GUIStyle st, bool label = true, bool compact = false)
        {
            // lv is the number of filled squares out of three; it is also used as an index into
            // Complexity.Names.
            int lv = Complexity.Of(c);
            float g = LineH(st);
            float side = Mathf.Max(6f, Mathf.Round(g * (compact ? 0.34f : 0.42f))), gap = Mathf.Max(2f, side * 0.4f);
            // Squares are centred vertically in the smaller of the rect height and one line
            // height.
            float y = r.y + (Mathf.Min(r.height, g) - side) / 2f;
            Color fill = TextMain, brd = new Color(TextMain.r, TextMain.g, TextMain.b, 0.35f);
            for (int i = 0; i < 3; i++)
            {
                var p = new Rect(r.x + i * (side + gap), y, side, side);
                if (i < lv) Fill(p, fill);
                // Filled squares get a dark edge; empty ones get a faint outline in the text
                // colour.
                Border(p, i < lv ? new Color(0f, 0f, 0f, 0.6f) : brd, 1f);
            }
            float pipsW = 3 * side + 2 * gap;
            if (!label) return pipsW;
            string name = Complexity.Names[lv].ToUpperInvariant();
            float bw = TextW(name, st) + 4f;
            ShadowLabel(new Rect(r.x + pipsW + gap * 2, r.y, bw, Mathf.Min(r.height, g + 2f)),
                        name, st, TextMain, 1f);
            // Returns the width used, so callers can place what follows: the pips alone when label
            // is false, otherwise pips, a gap of twice the spacing, and the name.
            return pipsW + gap * 2 + bw;
        }
    }
}
