using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RepoRPG;

// =====================================================================
//  Controller input, read straight from the pad.
//
//  A game can keep controllers away from Unity's input layer: the legacy
//  Input.GetJoystickNames() comes back empty, and the new Input System's
//  device list has no gamepad in it, even with the device plugged in.
//
//  So the XInput slot is read directly first: an Xbox or Steam Deck
//  controller, or any pad that shows up in that slot, needs nothing else.
//  The Unity Input System is still there as a fallback for any pad not in
//  the slot, with the game's device restriction lifted for the mod.
//
//  Bindings are chords: "a", or "rb+a" with every button held and one of
//  them newly pressed this frame. A bare button still works, since a
//  one-button chord is that button.
// =====================================================================
internal static class Pad
{
	private static int _diagnoseCount;

	// The controller read this frame: button name -> held, plus both sticks.
	private static readonly Dictionary<string, bool> Now = new(StringComparer.OrdinalIgnoreCase);
	private static readonly Dictionary<string, bool> Before = new(StringComparer.OrdinalIgnoreCase);

	private static readonly string[] All =
	[
		"a", "b", "x", "y", "lb", "rb", "lt", "rt",
		"start", "select", "ls", "rs",
		"up", "down", "left", "right",
	];

	/// <summary>Xbox names of the buttons the controller check reads, in screen order.</summary>
	public static IReadOnlyList<string> ButtonNames => All;

	/// <summary>Left stick, -1 to +1 either way.</summary>
	public static Vector2 LeftStick { get; private set; }
	public static Vector2 RightStick { get; private set; }
	public static bool Connected { get; private set; }
	public static string Source { get; private set; } = "none";
	private static string _lastSource = "";

	// Chords used to be split into button names on every press, several times a frame.
	private static readonly Dictionary<string, string[]> Chords = new();
	private static string[] ChordParts(string chord)
	{
		if (Chords.TryGetValue(chord, out var cached)) return cached;
		cached = chord.Split('+');
		for (int i = 0; i < cached.Length; i++) cached[i] = cached[i].Trim();
		Chords[chord] = cached;
		return cached;
	}

	/// <summary>
	/// Who made the connected pad, for the setup screen. The Xinput slot does not
	/// say (a DualShock 4 sits in it beside a Deck), so match the reported device
	/// name against the names platforms give themselves.
	/// </summary>
	public static string Kind
	{
		get
		{
			string name = Source.ToLowerInvariant();
			if (name.Contains("dualshock") || name.Contains("dualsense")
				|| name.Contains("playstation") || name.Contains("wireless controller"))
			{
				return "PlayStation";
			}
			return IsDeck ? "Steam Deck" : "Xbox";
		}
	}
	private static readonly bool IsDeck = Environment.GetEnvironmentVariable("SteamDeck") == "1";
	private static int _lastXSlot = -1;
	private static string _xSource = "";
	private static string _uSource = "";
	private static string _lastUName = "";
	public static bool AnyActivity { get; private set; }

	private static void Diagnose()
	{
		var sb = new StringBuilder("Controller check: ");
		sb.Append("XInput: ").Append(XInput.Describe()).Append(". ");
		sb.Append("Unity Input System devices: ").Append(UnityPad.DescribeDevices()).Append(". ");
		try
		{
			string[] legacy = Input.GetJoystickNames();
			sb.Append("Legacy joysticks: ")
				.Append(legacy.Length == 0 ? "none" : string.Join(", ", legacy)).Append('.');
		}
		catch (Exception e)
		{
			sb.Append("Legacy input unavailable (").Append(e.GetType().Name).Append(").");
		}
		Plugin.Log.LogInfo(sb.ToString());
		if (XInput.AllSlotsEmpty())
		{
			Plugin.Log.LogInfo("Windows reports no Xbox controller to this game. If one is connected, "
				+ "Steam Input is most likely hiding it: Steam > R.E.P.O. > Properties > Controller > "
				+ "'Disable Steam Input', then restart the game.");
		}
	}

	private static float _nextDiagnose = 5f;

	/// <summary>Call once per frame. Picks whichever API this game can actually see.</summary>
	public static void Poll()
	{
		// Shift the previous frame's state first so Down() means "pressed this frame".
		foreach (string b in All) Before[b] = Now.TryGetValue(b, out bool was) && was;

		foreach (string b in All) Now[b] = false;
		RightStick = LeftStick = Vector2.zero;

		if (Plugin.Cfg.PadUseXInput.Value && XInput.Poll(Now, out Vector2 l, out Vector2 r, out int slot))
		{
			Connected = true;
			if (slot != _lastXSlot) { _lastXSlot = slot; _xSource = $"XInput (Xbox controller, slot {slot + 1})"; }
			Source = _xSource;
			LeftStick = l;
			RightStick = r;
		}
		else if (UnityPad.Poll(Now, out Vector2 l2, out Vector2 r2, out string name))
		{
			Connected = true;
			if (name != _lastUName) { _lastUName = name; _uSource = "Unity Input System (" + name + ")"; }
			Source = _uSource;
			LeftStick = l2;
			RightStick = r2;
		}
		else
		{
			Connected = false;
			Source = "none";
		}

		if (Source != _lastSource)
		{
			_lastSource = Source;
			Plugin.Log.LogInfo(Connected ? $"Controller detected via {Source}." : "No controller detected.");
		}
		if (!Connected && _diagnoseCount < 3 && Time.unscaledTime >= _nextDiagnose)
		{
			_diagnoseCount++;
			_nextDiagnose = Time.unscaledTime + (_diagnoseCount == 1 ? 25f : 90f);
			try { Diagnose(); }
			catch (Exception e) { Plugin.Log.LogInfo("Controller check failed: " + e.Message); }
		}

		AnyActivity = false;
		foreach (string b in All)
			if (Now[b]) AnyActivity = true;
		if (LeftStick.sqrMagnitude > 0.25f || RightStick.sqrMagnitude > 0.25f) AnyActivity = true;
	}

	public static bool Held(string button) => Now.TryGetValue(button, out bool down) && down;

	public static bool Down(string button)
		=> Held(button) && !(Before.TryGetValue(button, out bool was) && was);

	/// <summary>
	/// "a" or "rb" or a chord like "rb+a" (all buttons held, one of them newly
	/// pressed). Chords are how a pad gets more actions than it has buttons.
	/// </summary>
	public static bool ChordDown(string chord)
	{
		if (string.IsNullOrWhiteSpace(chord)) return false;
		bool anyNew = false;
		foreach (string part in ChordParts(chord))
		{
			if (!Held(part)) return false;
			if (Down(part)) anyNew = true;
		}
		return anyNew;
	}

	/// <summary>True while every button of the chord is held down right now.</summary>
	public static bool ChordHeld(string chord)
	{
		if (string.IsNullOrWhiteSpace(chord)) return false;
		foreach (string part in ChordParts(chord))
			if (!Held(part)) return false;
		return true;
	}

	// ---- XInput: an Xbox or Steam Deck controller ---------------------------

	private static class XInput
	{
		private const int DeviceNotConnected = 1167;

		private static float _nextScan;

		// Which DLL answers: 0 xinput1_4, 1 xinput1_3, 2 xinput9_1_0, 3 none.
		// Failures are sticky, so a missing DLL is not looked up again every frame.
		private static int _dll = -1;
		private static string _failure = "";
		private static readonly int[] LastCodes = { -1, -1, -1, -1 };
		private static int _slot = -1;

		[DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
		private static extern int Get14(int user, out XState state);

		[DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
		private static extern int Get13(int user, out XState state);

		[DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
		private static extern int Get910(int user, out XState state);

		public static string Describe()
		{
			if (_dll >= 3) return "unavailable" + (_failure == "" ? "" : " (" + _failure + ")");
			var slots = new string[4];
			for (int i = 0; i < 4; i++)
			{
				TryGet(i, out _);
				slots[i] = LastCodes[i] == 0 ? "connected"
					: LastCodes[i] == DeviceNotConnected ? "empty"
					: $"code {LastCodes[i]}";
			}
			if (_dll >= 3) return "unavailable" + (_failure == "" ? "" : " (" + _failure + ")");
			string dll = _dll switch
			{
				0 => "xinput1_4",
				1 => "xinput1_3",
				2 => "xinput9_1_0",
				_ => "not tried",
			};
			return dll + ", slots [" + string.Join(", ", slots) + "]";
		}

		public static bool AllSlotsEmpty()
		{
			if (_dll >= 3) return false;
			for (int i = 0; i < 4; i++)
				if (LastCodes[i] == 0) return false;
			return true;
		}

		private static bool TryGet(int user, out XState state)
		{
			state = default;
			for (int attempt = 0; attempt < 3; attempt++)
			{
				if (_dll == -1) _dll = 0;
				if (_dll >= 3) return false;
				try
				{
					int code = _dll == 0 ? Get14(user, out state)
						: _dll == 1 ? Get13(user, out state)
						: Get910(user, out state);
					if (user >= 0 && user < 4) LastCodes[user] = code;
					return code == 0;
				}
				catch (DllNotFoundException)
				{
					_dll++;
					_failure = "DLL not found";
				}
				catch (EntryPointNotFoundException)
				{
					_dll++;
					_failure = "entry point missing";
				}
				catch (Exception e)
				{
					_dll = 3;
					_failure = e.GetType().Name;
					return false;
				}
			}
			return false;
		}

		public static bool Poll(Dictionary<string, bool> now, out Vector2 left, out Vector2 right, out int slot)
		{
			left = right = Vector2.zero;
			slot = -1;
			if (_dll >= 3) return false;

			XState state = default;
			bool found = _slot >= 0 && TryGet(_slot, out state);
			// Looking through the empty slots once a second is enough to notice a new pad.
			if (!found && Time.unscaledTime >= _nextScan)
			{
				_nextScan = Time.unscaledTime + 1f;
				for (int i = 0; i < 4 && !found; i++)
				{
					if (TryGet(i, out state))
					{
						found = true;
						_slot = i;
					}
				}
				if (!found) _slot = -1;
			}
			if (!found) return false;

			ushort buttons = state.Gamepad.wButtons;
			now["up"] = (buttons & 0x0001) != 0;
			now["down"] = (buttons & 0x0002) != 0;
			now["left"] = (buttons & 0x0004) != 0;
			now["right"] = (buttons & 0x0008) != 0;
			now["start"] = (buttons & 0x0010) != 0;
			now["select"] = (buttons & 0x0020) != 0;
			now["ls"] = (buttons & 0x0040) != 0;
			now["rs"] = (buttons & 0x0080) != 0;
			now["lb"] = (buttons & 0x0100) != 0;
			now["rb"] = (buttons & 0x0200) != 0;
			now["a"] = (buttons & 0x1000) != 0;
			now["b"] = (buttons & 0x2000) != 0;
			now["x"] = (buttons & 0x4000) != 0;
			now["y"] = (buttons & 0x8000) != 0;
			now["lt"] = state.Gamepad.bLeftTrigger > 60;
			now["rt"] = state.Gamepad.bRightTrigger > 60;
			left = Stick(state.Gamepad.sThumbLX, state.Gamepad.sThumbLY);
			right = Stick(state.Gamepad.sThumbRX, state.Gamepad.sThumbRY);
			slot = _slot;
			return true;
		}

		private static Vector2 Stick(short x, short y)
		{
			var value = new Vector2(x / 32767f, y / 32767f);
			return value.magnitude < 0.24f ? Vector2.zero : Vector2.ClampMagnitude(value, 1f);
		}

		private struct XGamepad
		{
			public ushort wButtons;
			public byte bLeftTrigger;
			public byte bRightTrigger;
			public short sThumbLX;
			public short sThumbLY;
			public short sThumbRX;
			public short sThumbRY;
		}

		private struct XState
		{
			public uint dwPacketNumber;
			public XGamepad Gamepad;
		}
	}

	// ---- Unity Input System: any pad the game lets through ------------------

	private static class UnityPad
	{
		private static Type _gamepadType;
		private static PropertyInfo _current;
		private static bool _lookedUp;
		private static bool _unlocked;

		private static readonly Dictionary<string, string> Controls = new(StringComparer.OrdinalIgnoreCase)
		{
			["a"] = "buttonSouth",
			["b"] = "buttonEast",
			["x"] = "buttonWest",
			["y"] = "buttonNorth",
			["lb"] = "leftShoulder",
			["rb"] = "rightShoulder",
			["lt"] = "leftTrigger",
			["rt"] = "rightTrigger",
			["start"] = "startButton",
			["select"] = "selectButton",
			["ls"] = "leftStickButton",
			["rs"] = "rightStickButton",
		};

		private static readonly Dictionary<(Type, string), PropertyInfo> PropCache = new();
		private static readonly Dictionary<Type, MethodInfo> ReadCache = new();

		private static object Current()
		{
			if (!_lookedUp)
			{
				_lookedUp = true;
				_gamepadType = AccessTools.TypeByName("UnityEngine.InputSystem.Gamepad");
				_current = _gamepadType == null ? null : AccessTools.Property(_gamepadType, "current");
				if (_gamepadType != null) UnlockGamepads();
			}
			try { return _current?.GetValue(null); }
			catch { return null; }
		}

		// A game can limit the Input System to a list of device types; an empty
		// list means every device, gamepads included.
		private static void UnlockGamepads()
		{
			if (_unlocked) return;
			_unlocked = true;
			try
			{
				Type inputSystem = AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem");
				object settings = inputSystem == null ? null : AccessTools.Property(inputSystem, "settings")?.GetValue(null);
				PropertyInfo supported = settings == null ? null : AccessTools.Property(settings.GetType(), "supportedDevices");
				if (supported == null) return;
				object list = supported.GetValue(settings);
				int count = list is ICollection collection
					? collection.Count
					: (int)(AccessTools.Property(list?.GetType(), "Count")?.GetValue(list) ?? 0);
				if (count == 0) return;
				object everything = Activator.CreateInstance(supported.PropertyType, new object[] { Array.Empty<string>() });
				supported.SetValue(settings, everything);
				Plugin.Log.LogInfo($"The game limited input to {count} device type(s); gamepads re-enabled for the mod.");
			}
			catch (Exception e)
			{
				Plugin.Log.LogInfo("Couldn't change Input System device list: " + e.GetBaseException().Message);
			}
		}

		public static string DescribeDevices()
		{
			try
			{
				Type inputSystem = AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem");
				if (inputSystem == null) return "Input System not present";
				if (AccessTools.Property(inputSystem, "devices")?.GetValue(null) is not IEnumerable devices) return "unknown";
				var names = new List<string>();
				foreach (object device in devices)
				{
					if (device != null) names.Add(Prop(device, "displayName") as string ?? device.GetType().Name);
				}
				return names.Count == 0 ? "none" : string.Join(", ", names);
			}
			catch (Exception e)
			{
				return "error " + e.GetType().Name;
			}
		}

		private static object Prop(object target, string name)
		{
			var key = (target.GetType(), name);
			if (!PropCache.TryGetValue(key, out PropertyInfo prop))
				PropCache[key] = prop = AccessTools.Property(key.Item1, name);
			try { return prop?.GetValue(target); }
			catch { return null; }
		}

		private static bool Pressed(object control)
			=> control != null && Prop(control, "isPressed") is bool pressed && pressed;

		private static Vector2 Stick(object control)
		{
			if (control == null) return Vector2.zero;
			try
			{
				Type type = control.GetType();
				if (!ReadCache.TryGetValue(type, out MethodInfo read))
					ReadCache[type] = read = AccessTools.Method(type, "ReadValue", Type.EmptyTypes);
				return read?.Invoke(control, null) is Vector2 value ? value : Vector2.zero;
			}
			catch
			{
				return Vector2.zero;
			}
		}

		public static bool Poll(Dictionary<string, bool> now, out Vector2 left, out Vector2 right, out string name)
		{
			left = right = Vector2.zero;
			name = "";
			object pad = Current();
			if (pad == null) return false;
			name = Prop(pad, "displayName") as string ?? "gamepad";
			foreach (var control in Controls)
				now[control.Key] = Pressed(Prop(pad, control.Value));
			object dpad = Prop(pad, "dpad");
			if (dpad != null)
			{
				now["up"] = Pressed(Prop(dpad, "up"));
				now["down"] = Pressed(Prop(dpad, "down"));
				now["left"] = Pressed(Prop(dpad, "left"));
				now["right"] = Pressed(Prop(dpad, "right"));
			}
			left = Stick(Prop(pad, "leftStick"));
			right = Stick(Prop(pad, "rightStick"));
			return true;
		}
	}
}

// ---------------------------------------------------------------------
//  Every level or scene transition, and leaving the room, is reported
//  to the runtime before it starts. One patch covers every path.
// ---------------------------------------------------------------------
[HarmonyPatch]
static class TransitionStartPatch
{
	static readonly (string Type, string Method)[] Targets =
	{
		("RunManager", "ChangeLevel"),
		("RunManager", "RestartScene"),
		("RunManager", "LeaveToMainMenu"),
		("RunManager", "SceneHandoffBegin"),
		("RunManager", "SceneHandoffStart"),
		("RunManager", "LeavePhotonRoom"),
		("NetworkManager", "LeavePhotonRoom"),
		("LoadingUI", "StartLoading"),
		("GameDirector", "OutroStart"),
	};

	static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
	{
		foreach (var (typeName, method) in Targets)
		{
			Type type = AccessTools.TypeByName(typeName);
			if (type == null) continue;
			foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
			{
				if (m.Name != method || m.IsAbstract || m.ContainsGenericParameters) continue;
				yield return m;
			}
		}
	}

	[HarmonyPrepare]
	static bool Prepare() => TargetMethods().GetEnumerator().MoveNext();

	[HarmonyPrefix]
	[HarmonyPriority(Priority.First)]
	static void Prefix(MethodBase __originalMethod)
	{
		try { RpgRuntime.OnTransitionStart(__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name); }
		catch { }
	}
}
