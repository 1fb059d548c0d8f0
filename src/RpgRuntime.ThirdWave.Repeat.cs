using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
internal sealed partial class RpgRuntime : MonoBehaviour
{
	// ---------- shared third-wave effects ----------
	private void TickGrappler(PlayerAvatar local, float range, bool copied)
	{
		if (_pull == null && _hookChain > 0 && HookGrounded())
		{
			_hookChain = 0;
		}
		// the reticle - recomputed only here, every 0.1 s, off the drawing path
		if (Time.time >= _nextHookAim)
		{
			_nextHookAim = Time.time + 0.1f;
			_reachTarget = false;
			_hookAim = ClassifyHook(local, range, copied, _aimPlan, out var aimHit,
				out var aimItem, out _hookAimWhy);
			_hookAimDist = _hookAim == HookAim.None ? 0f : aimHit.distance;
			if (aimItem != null && aimHit.distance <= 8f)
			{
				_reachTarget = true;
			}
			if (!_reachTarget)
			{
				var pg = local.physGrabber;
				var held = pg != null && Game.Get(pg, "grabbed", false)
					? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject", null) : null;
				_reachTarget = held != null && held.rb != null
					&& held.rb.mass <= SmallMass;
			}
		}
		if (!copied && _reachTarget)
		{
			_stats.AddDyn(Stat.GrabRange, Mathf.Clamp(ClassStat("grappler.reach"), 0f, 200f));
		}
	}

	private static bool HeadForRetrieval(PlayerAvatar local, PhysGrabObject obj)
	{
		return Synergies.Has(local, "body_retrieval")
			&& obj.GetComponent<PlayerDeathHead>() != null;
	}

	// one grab-gun shot - a pull on whatever surface the aim is on
	private bool Hook(PlayerAvatar local, float range, float power, bool copied)
	{
		if (_pull == null && HookGrounded())
		{
			_hookChain = 0;
		}
		var plan = new Pull();
		var aim = ClassifyHook(local, range, copied, plan, out var hit, out var item,
			out var why);
		var cam = Camera.main;
		var shoulder = cam != null ? cam.transform.position
			: local.transform.position + Vector3.up * 1.5f;
		if (aim == HookAim.None)
		{
			Toast("Hook: nothing in reach", Color.gray, 3f);
			return false;
		}
		HookLog($"fired: hit {hit.collider.name} at {hit.point} ({hit.distance:0.0}m), "
			+ $"normal {hit.normal} -> {aim}{(why != "" ? " (" + why + ")" : "")}");
		if (aim == HookAim.Invalid)
		{
			HookDebugDraw.Show(shoulder, hit.point, plan.Points, local.transform.position, false);
			Toast("Can't hook: " + why, new Color(1f, 0.45f, 0.4f), 3f);
			return false;
		}
		if (aim == HookAim.Item && item != null)
		{
			SendAimed(ClassHost.Act.Yank, local.transform.position,
				new[] { range, (power - 1f) * 100f, Plugin.Cfg.GrapplerYankGuard.Value + Mathf.Clamp(ClassStat("grappler.yank_guard"), 0f, 4f), SmallMass }, item);
			return true;
		}
		// the chain drawn along the surface pull, and a dot where it bit
		HookDebugDraw.Show(shoulder, hit.point, plan.Points, local.transform.position, true);
		// a pull in hand ends: climbing on is a new hook, not two yanks stacked
		if (_pull != null)
		{
			EndPull("");
		}
		_hookChain++;
		StartPull(local, plan, power, copied);
		ClassFx.Show(plan.Anchor, 0.4f, 0.6f, ParseColor(Current?.color ?? "#CCAD52"));
		return true;
	}

	private void TickRummage(PlayerAvatar local)
	{
		if (_rummageEnd <= 0f)
		{
			return;
		}
		var moved = (local.transform.position - _rummagePos).sqrMagnitude > 0.7f * 0.7f;
		if (!Game.IsAlive(local) || !Game.InLevel() || moved)
		{
			_rummageEnd = 0f;
			RefundCharge();
			Toast(moved ? "Rummage cancelled - stand still" : "Rummage cancelled", Color.gray, 3f);
			return;
		}
		if (Time.time < _rummageEnd)
		{
			return;
		}
		_rummageEnd = 0f;
		Net.SendClassAction(ClassHost.Act.Rummage, local.transform.position, new[] { _rummageCount }, 0, true);
	}

	private void TickVentriloquist(PlayerAvatar local)
	{
		var dist = ClassStat("ventriloquist.throw_dist");
		var voice = VoiceInstance.Value();
		var talking = voice != null && Game.Get(voice, "isTalking", false);
		// the voice only throws while the hum key (or the pad chord) is held
		// and chat and menus are closed
		var held = !_menuOpen
			&& ((_held.Contains(Plugin.Cfg.HumKey.Value) && !ChatOpen.Value())
				|| (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadHumButton.Value)));
		_voiceThrown = dist > 0f && (talking || held) && Game.IsAlive(local);
		if (!held || dist <= 0f || !Game.InLevel() || !Game.IsAlive(local)
			|| Time.time < _nextThrow)
		{
			return;
		}
		_nextThrow = Time.time + 1f;
		var cam = Camera.main;
		var point = ClassHost.ThrowPoint(local.transform.position,
			cam != null ? cam.transform.forward : local.transform.forward, dist);
		Net.SendClassAction(ClassHost.Act.Throw, point, Array.Empty<float>(), 0, false);
	}

	private void TickThirdWave(PlayerAvatar local, string id)
	{
		switch (id)
		{
			case "ventriloquist": TickVentriloquist(local); break;
			case "scavenger": TickRummage(local); break;
			case "grappler":
				// the hook's reach follows the active's area
				TickPull(local);
				TickGrappler(local, Current == null ? 18f
					: Current.active.radius * (1f + (_stats[Stat.ActiveArea]
						+ _stats.Custom(Current.active.mods.area)) / 100f),
					false);
				break;
		}
		if (id == "courier" || id == "instigator")
		{
			TickCourierInstigator(local, id);
		}
		// a rummage in progress stops once the class is no longer the scavenger
		if (id != "scavenger" && _rummageEnd > 0f)
		{
			_rummageEnd = 0f;
		}
		// a Grappler climb ends the moment the class changes - the pull stops too
		if (_pull != null && id != "grappler" && id != "mimic")
		{
			EndPull("class changed");
		}
		// a Mimic copy keeps its pull running
		if (_pull != null && id == "mimic")
		{
			TickPull(local);
		}
	}

	private void ApplyThirdWaveExtras(string id)
	{
		switch (id)
		{
			case "ventriloquist":
				// makes no noise itself
				_stats.AddPerm(Stat.NoiseReduction, ClassStat("ventriloquist.quiet"));
				break;
			case "restorer":
				_stats.AddPerm(Stat.HoldingStaminaDrain, -ClassStat("restorer.easy_carry"));
				break;
			case "lookout":
				_stats.AddPerm(Stat.DamageTaken, -ClassStat("lookout.cover"));
				break;
			case "shepherd":
				_stats.AddPerm(Stat.WeaponDamage, ClassStat("shepherd.defend"));
				break;
			case "grappler":
				_stats.AddPerm(Stat.MaxHealth, ClassStat("grappler.sturdy"));
				break;
		}
	}

	private void ThirdWaveReset()
	{
		if (_pull != null)
		{
			EndPull("left the level / menu");
		}
		HookFx.Clear();    // no rope may outlive the level
		_rummageEnd = 0f;
		_pings.Clear();
		_threats.Clear();
		_voiceThrown = false;
		_hookAim = HookAim.None;
		_hookChain = 0;
		_reachTarget = false;
		ThirdWaveFx.Clear();
		NewClassesReset();
	}

	// ---------- watchpost ----------
	public void OnWatchPing(Vector3 pos, string name)
	{
		var cur = Game.LocalPlayer();
		if (cur == null || !Game.InLevel() || Difficulty.Blackout) return;
		if (_pings.Count >= 8)
			_pings.RemoveAt(0);
		_pings.Add(new Ping { Pos = pos, Name = name, Until = Time.time + 3f });
		var dist = Vector3.Distance(cur.transform.position, pos);
		Notify(PopupKind.Other,
			$"Watchpost: {name} {dist:0}m {Direction(pos)}",
			new Color(0.78f, 1f, 0.25f), "watch:" + name);
	}

	// ---------- third-wave effects: the client-side visuals ----------
	private void ShowThirdWaveFx(ClassHost.Fx fx, Vector3 pos, float radius, float seconds)
	{
		switch (fx)
		{
			case ClassHost.Fx.Echo:
				ClassFx.Show(pos, 1.2f, seconds, new Color(0.62f, 0.40f, 1f, 0.9f), 1.6f);
				if (Plugin.Cfg.EchoSound.Value) ThirdWaveFx.PlayGarble(pos, seconds);
				break;
			case ClassHost.Fx.Sensor:
				ClassFx.Show(pos, 0.35f, seconds, new Color(0.78f, 1f, 0.25f, 0.9f), 0.8f);
				ClassFx.Show(pos, radius, 1.2f, new Color(0.78f, 1f, 0.25f, 0.5f), 0f);
				break;
			case ClassHost.Fx.Policy:
				ClassFx.Show(pos, radius, seconds, new Color(0.4f, 1f, 0.73f, 0.85f), 1.2f);
				break;
			default:
				ShowNewClassFx(fx, pos, radius, seconds);
				break;
		}
	}

	// ---------- threat tiers: worked out locally, from this client's line of sight ----------
	// enemies within a nearby lookout's spot range that this client can see get their tier painted
	private void TickThreats(PlayerAvatar local)
	{
		if (Time.time < _nextThreat)
		{
			return;
		}
		_nextThreat = Time.time + 0.25f;
		_threats.Clear();
		if (!Plugin.Cfg.ThreatLabels.Value || !Game.InLevel() || Difficulty.Blackout)
		{
			return;
		}
		// the longest spot range among the lookouts close enough counts
		var watching = 0f;
		foreach (var p in Game.Players())
		{
			if (p == null || ClassStats.ClassOf(p) != "lookout" || !Game.IsAlive(p))
			{
				continue;
			}
			var rad = Mathf.Clamp(ClassStats.Get(p, "lookout.spot_radius"), 0f, 40f);
			if (Synergies.Has(p, "pathfinder"))
			{
				rad += Synergies.V2("pathfinder");
			}
			if (p != local && (p.transform.position - local.transform.position).sqrMagnitude > rad * rad)
			{
				continue;
			}
			watching = Mathf.Max(watching, Mathf.Clamp(
				ClassStats.Get(p, "lookout.spot_range"), 0f, 60f));
		}
		// a scout with Pathfinder sees further
		if (watching > 0 && CurrentId == "scout" && Synergies.Has(local, "pathfinder"))
		{
			watching += Synergies.V("pathfinder");
		}
		if (watching <= 0)
		{
			return;
		}
		var cam = Camera.main;
		if (cam == null)
		{
			return;
		}
		var eye = cam.transform.position;
		foreach (var enemy in Game.LivingEnemies())
		{
			var aim = enemy.transform.position + Vector3.up * 1.6f;
			if ((aim - eye).sqrMagnitude > watching * watching)
			{
				continue;
			}
			if (Physics.Linecast(eye, aim, out var blocked, ~(1 << 2), QueryTriggerInteraction.Ignore)
				&& blocked.collider.attachedRigidbody == null
				&& blocked.collider.GetComponentInParent<EnemyHealth>() != enemy)
			{
				continue;
			}
			var tier = Game.EnemyTier(enemy) + (Elites.TryGet(enemy, out _) ? 1 : 0);
			var def = Plugin.Rpg.Threat(tier);
			_threats.Add(new Threat {
				Eh = enemy,
				Text = ClassHost.EnemyName(enemy) + "  ·  " + (def?.name ?? "Tier " + tier),
				Col = ParseColor(def?.color ?? "#FFFFFF"),
			});
			if (_threats.Count >= 12)
			{
				return;
			}
		}
	}

	// ---------- the HUD's own elements: one per class, read straight off game state ----------
	private void DrawThirdWaveHud(float vw, float vh)
	{
		var cam = Camera.main;
		var cur = Game.LocalPlayer();
		if (cam == null || cur == null || !Game.InLevel())
		{
			return;
		}
		var now = Time.time;
		for (var i = _pings.Count - 1; i >= 0; i--)
		{
			if (now >= _pings[i].Until)
			{
				_pings.RemoveAt(i);
			}
		}
		var aim = CurrentId == "grappler" && CooldownRemaining <= 0f && !_menuOpen
			&& Game.IsAlive(cur);
		var climbing = _pull != null && _pull.Phase == PullPhase.Cling && !_menuOpen;
		PruneNewClassMarks(now);
		if (_pings.Count == 0 && _threats.Count == 0 && !aim && !climbing
			&& !HasNewClassMarks)
		{
			return;
		}
		EnsureScanTextures();
		CollectKeepClear(vw, vh);
		var scale = Mathf.Max(0.01f, _lastUiScale);
		var icon = 16f * _fontMul;
		var lh = 22f * _fontMul;
		var st = ScanStyle();
		var before = GUI.color;
		var origin = cur.transform.position;
		var amber = new Color(0.78f, 1f, 0.25f);
		foreach (var p in _pings)
		{
			if (ToScreen(p.Pos + Vector3.up * 1.5f, out var v))
			{
				DrawOutlined(v, $"{p.Name}  {Vector3.Distance(origin, p.Pos):0}m", amber, _texTri);
			}
		}
		foreach (var t in _threats)
		{
			if (t.Eh == null)
			{
				continue;
			}
			// the tier sits higher when an enemy health bar is shown above the head
			if (ToScreen(t.Eh.transform.position + Vector3.up
					* (Compat.ShowEnemyHealth ? 2.9f : 2.2f),
				out var tp))
			{
				DrawOutlined(tp, t.Text, t.Col);
			}
		}
		// the new classes' tells, judged straight off game state, like the pings above
		if (HasNewClassMarks)
		{
			DrawFightLinks(pos =>
			{
				var onScreen = ToScreen(pos, out var s);
				return (onScreen, s);
			});
		}
		if (HasNewClassMarks)
		{
			DrawNewClassMarks(origin, (pos, label, col) =>
			{
				if (ToScreen(pos, out var v))
				{
					DrawOutlined(v, label, col);
				}
			});
		}
		// the grapple reticle: while the hook is ready and you're alive, or while clinging
		if (aim || climbing)
		{
			DrawHookReticle(vw, vh, st, lh, aim, climbing);
		}
		GUI.color = before;
	}

	// the grapple reticle - one shape and one word per surface the hook can take,
	// ringed with the jump window while the cling is live
	private void DrawHookReticle(float vw, float vh, GUIStyle st, float lh,
		bool aim, bool clinging)
	{
		HookReticles.Ensure();
		var tone = ParseColor(Current?.color ?? "#CCAD52");
		// red marks a surface the hook can't take
		var red = new Color(1f, 0.38f, 0.33f);
		var dot = 22f * _fontMul;
		var center = new Vector2(vw / 2f, vh / 2f);
		var text = "";
		var textColor = tone;
		if (clinging && _pull != null)
		{
			var p = _pull;
			// the jump window as it runs out - full dots, emptying clockwise
			var frac = Mathf.Clamp01((p.ClingUntil - Time.time)
				/ Mathf.Max(0.1f, p.ClingSeconds));
			var lit = Mathf.CeilToInt(frac * 12);
			var ring = dot * 1.1f;
			var d = 5f * _fontMul;
			for (var i = 0; i < 12 && HookReticles.Dot != null; i++)
			{
				var ang = i / 12f * Mathf.PI * 2f - Mathf.PI / 2f;
				var o = center + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * ring;
				GUI.color = i < lit ? tone : new Color(tone.r, tone.g, tone.b, 0.25f);
				GUI.DrawTexture(new Rect(o.x - d / 2, o.y - d / 2, d, d), HookReticles.Dot);
			}
			text = p.CanMantle ? "Jump: climb up  ·  Crouch: drop"
				: p.Kind == HookAim.Ceiling ? "Jump / Crouch: drop"
				: "Jump: push off  ·  Crouch: drop";
		}
		if (aim && _hookAim != HookAim.None)
		{
			switch (_hookAim)
			{
				case HookAim.Item:
					DrawHookCue(HookReticles.Ring, tone, dot * 0.8f); break;
				case HookAim.Ledge:
					DrawHookCue(HookReticles.Up, tone, dot); break;
				case HookAim.Floor:
					DrawHookCue(HookReticles.Bar, tone, dot); break;
				case HookAim.Wall:
					DrawHookCue(HookReticles.Bracket, tone, dot); break;
				case HookAim.Ceiling:
					DrawHookCue(HookReticles.Down, tone, dot); break;
				default:
					DrawHookCue(HookReticles.Cross, red, dot * 0.8f);
					textColor = red;
					break;
			}
			// the text is rebuilt only when the aim, distance, reason or cling text changes
			var distI = Mathf.RoundToInt(_hookAimDist);
			if (_hookAim != _hookTextAim || distI != _hookTextDist
				|| _hookAimWhy != _hookTextWhy || text != _hookTextCling)
			{
				_hookTextAim = _hookAim;
				_hookTextDist = distI;
				_hookTextWhy = _hookAimWhy;
				_hookTextCling = text;
				var cue = _hookAim switch
				{
					HookAim.Item => $"Hook: yank  {distI}m",
					HookAim.Ledge => $"Hook: climb  {distI}m",
					HookAim.Floor => $"Hook: land  {distI}m",
					HookAim.Wall => $"Hook: cling  {distI}m",
					HookAim.Ceiling => $"Hook: hang  {distI}m",
					_ => "Can't hook: " + (_hookAimWhy == "" ? "no target" : _hookAimWhy),
				};
				_hookText = text != "" ? text + "  ·  " + cue : cue;
			}
			text = _hookText;
		}
		if (text == "")
		{
			return;
		}
		_measure.text = text;
		var w = st.CalcSize(_measure).x + 12f;
		var r = AvoidHud(new Rect(vw / 2 - w / 2, vh / 2 + 28f * _fontMul, w, lh), vw, vh);
		GUI.color = Color.white;
		ShadowLabel(r, text, st, textColor, 2f);
	}

	// the third wave's own HUD lines - Rummaging, Voice and Overclock, plus the
	// Courier's and Instigator's
	private void ThirdWaveHudLines(List<(string, Color)> lines, Color col)
	{
		switch (CurrentId)
		{
			case "scavenger":
				if (_rummageEnd > 0f)
				{
					var total = Mathf.Max(0.1f, _rummageEnd - _rummageStart);
					var left = Mathf.Max(0f, _rummageEnd - Time.time);
					var filled = Mathf.RoundToInt((1f - left / total) * 10);
					lines.Add((
						$"Rummaging  [{new string('|', filled)}{new string('.', 10 - filled)}]  stay still",
						col));
				}
				break;
			case "ventriloquist":
				if (_voiceThrown)
				{
					lines.Add(($"Voice thrown {ClassStat("ventriloquist.throw_dist"):0}m ahead", col));
				}
				break;
		}
		CourierInstigatorHudLines(lines, col);
		var me = Game.LocalPlayer();
		if (me != null && ClassHost.Overclocked(me, out var pct, out var left2)
			&& ClassHost.Overclocks.TryGetValue(Game.ActorNumber(me), out var until))
		{
			lines.Add(($"Overclock  +{pct:0}% fire rate  {until.Item1 - Time.time:0}s", col));
		}
	}

	// ---------- attributes: talents, attitudes and temperaments ----------
	private void TickAttrs(PlayerAvatar local)
	{
		var now = Time.time;
		if (!Game.IsAlive(local))
		{
			return;
		}
		var vault = _stats.Custom("attr.vault");
		if (vault > 0f && Game.IsHoldingSomething())
		{
			_stats.AddDyn(Stat.JumpForce, Mathf.Clamp(vault, 0f, 15f));
		}
		if (now < _firmUntil)
		{
			_stats.AddDyn(Stat.GrabStrength, Mathf.Clamp(_stats.Custom("attr.firm_hold"), 0f, 20f));
		}
		var ph = local.playerHealth;
		if (ph != null)
		{
			var hp = Game.Health(ph);
			var max = Mathf.Max(1, Game.MaxHealth(ph));
			// Second Breath: once a level, when health drops below 20%
			var sb = _stats.Custom("attr.second_breath");
			if (sb > 0f && _secondBreathLevel != RunInfo.LevelIndex && hp < max * 0.2f)
			{
				_secondBreathLevel = RunInfo.LevelIndex;
				_secondBreathUntil = now + 10f;
				Toast("Second Breath", Good, 3f);
			}
			if (now < _secondBreathUntil)
			{
				_stats.AddDyn(Stat.HealthRegen, Mathf.Clamp(sb, 0f, 1f));
			}
			var se = _stats.Custom("attr.second_engine");
			if (se > 0f && hp < max * 0.4f)
			{
				_stats.AddDyn(Stat.StaminaRegen, Mathf.Clamp(se, 0f, 4f));
			}
		}
		var parkour = _stats.Custom("attr.parkour");
		if (parkour > 0f)
		{
			var pc = PlayerController.instance;
			var rb = pc != null ? Game.Get<Rigidbody>(pc, "rb", null) : null;
			if (rb != null)
			{
				var vy = rb.linearVelocity.y;
				// a fall faster than 3 m/s that ends in a landing
				if (_airVy < -3f && vy > -0.5f)
				{
					AddSelfDyn(Stat.MoveSpeed, Mathf.Clamp(parkour, 0f, 20f), 1.5f);
					AddSelfDyn(Stat.SprintSpeed, Mathf.Clamp(parkour, 0f, 20f), 1.5f);
				}
				_airVy = vy;
			}
		}
		// throttled to once a second
		if (now < _nextAttrTick)
		{
			return;
		}
		_nextAttrTick = now + 1f;
		// Prospector - valuables nearby are marked
		var pr = Mathf.Clamp(_stats.Custom("attr.prospector"), 0f, 8f);
		if (pr > 0f && Game.InLevel())
		{
			var me = local.transform.position;
			foreach (var (val, m) in Game.Valuables())
			{
				if (val == null || m <= 0f)
				{
					continue;
				}
				if ((val.transform.position - me).sqrMagnitude > pr * pr)
				{
					continue;
				}
				AddTracked(val, m, now + 1.6f, false, null, null);
			}
		}
	}

	// damage taken, scaled by the attitudes - reductions stack multiplicatively
	private float AttrDamageMult(PlayerAvatar local)
	{
		var mult = 1f;
		var now = Time.time;
		if (now < _thickSkinUntil)
		{
			mult *= 1f - Mathf.Clamp(_stats.Custom("attr.thick_skin"), 0f, 30f) / 100f;
		}
		// Warding Spring: less damage while tumbling
		var spring = _stats.Custom("attr.spring");
		if (spring > 0f && Game.Get(local, "isTumbling", false))
		{
			mult *= 1f - Mathf.Clamp(spring, 0f, 50f) / 100f;
		}
		if (now < _patchUpUntil)
		{
			mult *= 1f - Mathf.Clamp(_patchUpPct, 0f, 30f) / 100f;
		}
		return mult;
	}

	private void AttrOnHit()
	{
		if (_stats.Custom("attr.thick_skin") > 0f)
		{
			_thickSkinUntil = Time.time + 3f;
		}
		if (_stats.Custom("attr.firm_hold") > 0f)
		{
			_firmUntil = Time.time + 3f;
		}
	}

	private bool FirmHold => _stats.Custom("attr.firm_hold") > 0f;

	private void AttrOnAbilityUsed()
	{
		var ch = Mathf.Clamp(_stats.Custom("attr.clear_head"), 0f, 3f);
		if (ch > 0f && _clearHeadLevel != RunInfo.LevelIndex)
		{
			_clearHeadLevel = RunInfo.LevelIndex;
			if (_cooldownEnd > Time.time)
			{
				_cooldownEnd -= ch;
			}
		}
		var flow = Mathf.Clamp(_stats.Custom("attr.flow"), 0f, 15f);
		if (flow > 0f)
		{
			AddSelfDyn(Stat.MoveSpeed, flow, 4f);
			AddSelfDyn(Stat.SprintSpeed, flow, 4f);
		}
	}

	// a dodge gives Sidestep's short speed burst
	private void AttrOnDodged()
	{
		var sidestep = Mathf.Clamp(_stats.Custom("attr.sidestep"), 0f, 40f);
		if (sidestep > 0f)
		{
			AddSelfDyn(Stat.MoveSpeed, sidestep, 2f);
			AddSelfDyn(Stat.SprintSpeed, sidestep, 2f);
		}
	}

	// a kill cuts the running cooldown - at most once per 5 s
	private void AttrOnKill()
	{
		var rhythm = Mathf.Clamp(_stats.Custom("attr.rhythm"), 0f, 3f);
		if (rhythm <= 0f || Time.time < _rhythmAt)
		{
			return;
		}
		_rhythmAt = Time.time + 5f;
		if (_cooldownEnd > Time.time)
		{
			_cooldownEnd -= rhythm;
		}
	}

	// being revived, or a revive happening nearby
	private void AttrOnRevived(PlayerAvatar local, PlayerAvatar revived, bool near)
	{
		if (revived == local)
		{
			var bb = Mathf.Clamp(_stats.Custom("attr.bounce_back"), 0f, 25f);
			if (bb > 0)
			{
				AddSelfDyn(Stat.MoveSpeed, bb, 5f);
				AddSelfDyn(Stat.SprintSpeed, bb, 5f);
			}
			// Patch Up: the strongest patcher within 10 m covers the revived player
			var cover = 0f;
			foreach (var pl in Game.Players())
			{
				if (pl != null && pl != local
					&&
					(pl.transform.position - local.transform.position).sqrMagnitude
					<= 100f)
				{
					cover = Mathf.Max(cover, ClassStats.Get(pl, "attr.patch_up"));
				}
			}
			if (cover > 0)
			{
				_patchUpPct = cover;
				_patchUpUntil = Time.time + 4f;
				Toast($"Patched up: {cover:0}% less damage for 4s", Good, 3f);
			}
			return;
		}
		// Lifeblood: a revive nearby heals you
		var lb = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("attr.lifeblood"), 0f, 25f));
		if (lb > 0 && near && !Difficulty.IronBodies && local.playerHealth != null
			&& Game.IsAlive(local))
		{
			Game.HealSelf(local.playerHealth, lb, false);
			NoteHeal(lb, HealKind.Instant, "Lifeblood", "");
		}
	}

	// Feather Fall: a hit that would take health below the talent's value leaves it
	// at that value instead, once a level
	private bool AttrFeatherFall(PlayerHealth ph, int hp)
	{
		var feather = Mathf.RoundToInt(Mathf.Clamp(_stats.Custom("attr.feather"), 0f, 30f));
		if (feather <= 0 || hp <= feather || _featherLevel == RunInfo.LevelIndex)
		{
			return false;
		}
		_featherLevel = RunInfo.LevelIndex;
		SelfHurt(ph, hp - feather);
		Toast($"Feather Fall: caught at {feather} HP", Good, 3f);
		return true;
	}

	private float RegenDelayCut => Mathf.Clamp(_stats.Custom("attr.resilient"), 0f, 3f);

	public void OnLevelStartAttrs()
	{
		_thickSkinUntil = _patchUpUntil = _secondBreathUntil = _firmUntil = _rhythmAt = 0f;
		_airVy = 0f;
	}
}
}
