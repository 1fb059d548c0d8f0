/*
 * Reads one controller per frame into a shared button table. Native XInput slots are tried first,
 * and Unity's Input System is used through reflection when no XInput pad answers. Pad.Poll must
 * run once per frame: it copies the current table into the previous one, clears it, and lets
 * whichever backend succeeds fill in buttons and sticks. It then updates the source label,
 * connection logging and the activity flag. Held, Down and the chord queries only read those two
 * tables, so a press counts as new for exactly one poll. While nothing is connected, Poll
 * schedules up to three log entries that query both backends and the legacy joystick list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace RepoRPG
{
    // Controller input, read without touching the legacy `Input` class. Two paths:
    //  1. Xbox-compatible controllers are read straight from XInput (xinput1_4, 1_3 or 9_1_0).
    //  2. Everything else (e.g. PlayStation pads) is read via Unity's Input System through reflection.
    //     If the game limits input to certain device types, that limit is lifted.
    // If no controller shows up, a controller check is logged (a few times, spaced out).
    internal static class Pad
    {
        /// <summary>
        /// Button states from the latest poll, keyed by the names in All. Keys are
        /// case-insensitive, so "A" and "a" are the same button. Only Poll and the backends it
        /// calls write here.
        /// </summary>
        private static readonly Dictionary<string, bool> Now = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Snapshot of Now taken at the start of the previous poll. Down compares the two tables,
        /// so a button counts as newly pressed only on the first poll where it is seen held.
        /// </summary>
        private static readonly Dictionary<string, bool> Before = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Poll resets every one of these names to false before a backend writes. A name a backend
        /// never sets, such as the dpad directions on a UnityPad device without a dpad, therefore
        /// stays released.
        /// </summary>
        private static readonly string[] All =
        {
            "a", "b", "x", "y", "lb", "rb", "lt", "rt", "start", "select", "ls", "rs", "up", "down", "left", "right"
        };

        /// <summary>
        /// Read once when the type loads; true only when that environment variable is exactly "1".
        /// </summary>
        private static readonly bool IsDeck = Environment.GetEnvironmentVariable("SteamDeck") == "1";

        public static IReadOnlyList<string> ButtonNames => All;

        public static Vector2 LeftStick { get; private set; }
        public static Vector2 RightStick { get; private set; }

        public static bool Connected { get; private set; }

        // Name of where input came from, for the test line: "XInput (Xbox controller...)" or
        // "Unity Input System (Wireless Controller)", or "none".
        public static string Source { get; private set; } = "none";
        /// <summary>
        /// Holds the last label that was logged, so the detection message fires once per change
        /// instead of every frame. It starts empty, so the first Poll always logs.
        /// </summary>
        private static string _lastSource = "";
        /// <summary>
        /// These cache the slot and device name whose label is stored in _xSource and _uSource. The
        /// label string is rebuilt only when the slot or name changes, so the per-frame Source
        /// assignment does not allocate.
        /// </summary>
        private static int _lastXSlot = -1;
        private static string _xSource = "", _uSource = "", _lastUName = "";

        // Present hardware identifying itself by name.
        public static string Kind
        {
            // Matched against the Source label, so it follows whichever backend is active. Any
            // label without the PlayStation words falls through to the environment check and then
            // to "Xbox", and that includes "none".
            get
            {
                var s = Source.ToLowerInvariant();
                if (s.Contains("dualshock") || s.Contains("dualsense") || s.Contains("playstation")
                    || s.Contains("wireless controller"))
                    return "PlayStation";
                if (IsDeck) return "Steam Deck";
                return "Xbox";
            }
        }

        // True while any button or stick is moved/held.
        public static bool AnyActivity { get; private set; }

        // "a+lb" -> ["a","lb"], cached - this runs every frame while waiting for input, and splitting
        // allocates.
        private static readonly Dictionary<string, string[]> Chords = new Dictionary<string, string[]>();

        /// <summary>
        /// Returned arrays are shared with the cache, so callers must not modify them. An empty
        /// part, as in "a+", trims to "", which Held never reports, so such a chord never fires.
        /// The cache grows by one entry per distinct chord string.
        /// </summary>
        private static string[] ChordParts(string chord)
        {
            if (!Chords.TryGetValue(chord, out var p))
            {
                p = chord.Split('+');
                for (int i = 0; i < p.Length; i++) p[i] = p[i].Trim();
                Chords[chord] = p;
            }
            return p;
        }

        /// <summary>
        /// The first check is due at 5 s of unscaled time. Worked example: the check at 5 s sets
        /// the next one to 30 s, the check at 30 s sets 120 s, and the third check at 120 s reaches
        /// the cap, so no more follow.
        /// </summary>
        private static float _nextDiagnose = 5f;
        private static int _diagnoseCount;

        /// <summary>
        /// XInput.Describe must run before AllSlotsEmpty, because Describe re-queries every slot
        /// and refreshes the per-slot codes that AllSlotsEmpty reads.
        /// </summary>
        private static void Diagnose()
        {
            var sb = new StringBuilder("Controller check: ");
            sb.Append("XInput: ").Append(XInput.Describe()).Append(". ");
            sb.Append("Unity Input System devices: ").Append(UnityPad.DescribeDevices()).Append(". ");
            // Legacy Input can throw when the project uses only the new Input System. In that case
            // the exception type goes into the message and the check carries on.
            try
            {
                var joy = Input.GetJoystickNames();
                sb.Append("Legacy joysticks: ").Append(joy.Length == 0 ? "none" : string.Join(", ", joy)).Append('.');
            }
            catch (Exception e) { sb.Append("Legacy input unavailable (").Append(e.GetType().Name).Append(")."); }
            Plugin.Log.LogInfo(sb.ToString());
            if (XInput.AllSlotsEmpty())
                Plugin.Log.LogInfo("Windows reports no Xbox controller to this game. If one is connected, "
                    + "Steam Input is most likely hiding it: Steam > R.E.P.O. > Properties > Controller > "
                    + "'Disable Steam Input', then restart the game.");
        }

        /// <summary>
        /// Call once per frame, before any Held, Down or chord query. A second call in the same
        /// frame copies Now into Before and wipes out that frame's fresh presses.
        /// </summary>
        public static void Poll()
        {
            // Before has to be copied before Now is cleared. Keys missing on the very first poll
            // read as released.
            foreach (var b in All) Before[b] = Now.TryGetValue(b, out var p) && p;
            foreach (var b in All) Now[b] = false;
            RightStick = LeftStick = Vector2.zero;

            // XInput is tried first when enabled, so a pad that both backends can see is read
            // through XInput. UnityPad is consulted only when XInput finds nothing on this poll.
            if (Plugin.Cfg.PadUseXInput.Value && XInput.Poll(Now, out var l, out var r, out var slot))
            {
                Connected = true;
                if (slot != _lastXSlot) { _lastXSlot = slot; _xSource = "XInput (Xbox controller, slot " + (slot + 1) + ")"; }
                Source = _xSource;
                LeftStick = l;
                RightStick = r;
            }
            else if (UnityPad.Poll(Now, out var ul, out var ur, out var uname))
            {
                Connected = true;
                if (uname != _lastUName) { _lastUName = uname; _uSource = "Unity Input System (" + uname + ")"; }
                Source = _uSource;
                LeftStick = ul;
                RightStick = ur;
            }
            else
            {
                Connected = false;
                Source = "none";
            }

            // Compares label strings, so a change of backend, XInput slot or device name is logged
            // exactly once.
            if (Source != _lastSource)
            {
                _lastSource = Source;
                Plugin.Log.LogInfo(Connected ? "Controller detected via " + Source + "." : "No controller detected.");
            }

            // Nothing found: log a check after 5s, again 25s later, then every 90s (capped at 3).
            if (!Connected && _diagnoseCount < 3 && Time.unscaledTime >= _nextDiagnose)
            {
                _diagnoseCount++;
                _nextDiagnose = Time.unscaledTime + (_diagnoseCount == 1 ? 25f : 90f);
                try { Diagnose(); } catch (Exception e) { Plugin.Log.LogInfo("Controller check failed: " + e.Message); }
            }

            // A squared magnitude above 0.25 means a stick counts as activity only past half
            // deflection. That is well above the 0.24 deadzone used on the XInput path.
            AnyActivity = false;
            foreach (var b in All) if (Now[b]) AnyActivity = true;
            if (LeftStick.sqrMagnitude > 0.25f || RightStick.sqrMagnitude > 0.25f) AnyActivity = true;
        }

        public static bool Held(string button) => Now.TryGetValue(button, out var p) && p;
        /// <summary>
        /// True only on the first poll where the button is held after a poll where it was not.
        /// </summary>
        public static bool Down(string button) => Held(button) && !(Before.TryGetValue(button, out var p) && p);

        /// <summary>
        /// Fires when every part is held and at least one part became held on this poll. Example
        /// "a+lb": hold lb, then press a, and it fires once. On the next poll both are still held
        /// but neither is new, so it returns false. Any released part returns false at once.
        /// </summary>
        public static bool ChordDown(string chord)
        {
            if (string.IsNullOrWhiteSpace(chord)) return false;
            bool fire = false;
            foreach (var b in ChordParts(chord))
            {
                if (!Held(b)) return false;
                if (Down(b)) fire = true;
            }
            return fire;
        }

        /// <summary>
        /// True on every poll while all parts are held. An empty or whitespace chord is never held.
        /// </summary>
        public static bool ChordHeld(string chord)
        {
            if (string.IsNullOrWhiteSpace(chord)) return false;
            foreach (var b in ChordParts(chord))
                if (!Held(b)) return false;
            return true;
        }

        // Windows XInput (xinput1_4 first, falling back to 1_3 then 9_1_0 for games packaged without the
        // newer runtime).
        private static class XInput
        {
            /// <summary>
            /// Field order and types mirror the native XINPUT_GAMEPAD layout that XInputGetState
            /// fills, so they must not be reordered.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct XGamepad
            {
                public ushort wButtons;
                public byte bLeftTrigger, bRightTrigger;
                public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct XState
            {
                public uint dwPacketNumber;
                public XGamepad Gamepad;
            }

            [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
            private static extern int Get14(int user, out XState state);
            [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
            private static extern int Get13(int user, out XState state);
            [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
            private static extern int Get910(int user, out XState state);

            /// <summary>
            /// Selects which import TryGet calls. The value only moves forward, so a DLL that has
            /// failed is never tried again.
            /// </summary>
            private static int _dll = -1; // -1 not tried, 0..2 = loaded DLL, 3 gave up
            private static string _failure = "";

            // Last XInputGetState code per player slot: 0 = ok, 1167 = ERROR_DEVICE_NOT_CONNECTED.
            private static readonly int[] LastCodes = { -1, -1, -1, -1 };

            /// <summary>
            /// Queries all four slots as a side effect, which refreshes LastCodes. Any code other
            /// than 0 or 1167 is printed as a raw number.
            /// </summary>
            public static string Describe()
            {
                if (_dll >= 3) return "unavailable" + (_failure == "" ? "" : " (" + _failure + ")");
                var slots = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    TryGet(i, out _);
                    slots[i] = LastCodes[i] == 0 ? "connected" : LastCodes[i] == 1167 ? "empty"
                        : "code " + LastCodes[i];
                }
                if (_dll >= 3) return "unavailable" + (_failure == "" ? "" : " (" + _failure + ")");
                var dll = _dll == 0 ? "xinput1_4" : _dll == 1 ? "xinput1_3" : _dll == 2 ? "xinput9_1_0" : "not tried";
                return dll + ", slots [" + string.Join(", ", slots) + "]";
            }

            // True when XInput is usable and no slot reported a connected controller.
            public static bool AllSlotsEmpty()
            {
                // Returns false when XInput is unavailable, so the hint is logged only when XInput
                // works and still reports no pad. Before any query, LastCodes hold -1, which
                // counts as empty.
                if (_dll >= 3) return false;
                for (int i = 0; i < 4; i++) if (LastCodes[i] == 0) return false;
                return true;
            }

            /// <summary>
            /// Walks through the three DLLs. A missing DLL or entry point advances _dll and retries
            /// within the same call, so one call can move from 1_4 all the way to 9_1_0. After the
            /// third such failure _dll reaches 3, and every later call returns false. Any other
            /// exception disables XInput at once.
            /// </summary>
            private static bool TryGet(int user, out XState st)
            {
                st = default;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (_dll == -1) _dll = 0;
                    if (_dll >= 3) return false;
                    int code;
                    try
                    {
                        code = _dll == 0 ? Get14(user, out st) : _dll == 1 ? Get13(user, out st) : Get910(user, out st);
                        // Only slots 0 to 3 are recorded. Code 0 means success; anything else,
                        // including not connected, returns false.
                        if (user >= 0 && user < 4) LastCodes[user] = code;
                        return code == 0;
                    }
                    catch (DllNotFoundException) { _dll++; _failure = "DLL not found"; }
                    catch (EntryPointNotFoundException) { _dll++; _failure = "entry point missing"; }
                    catch (Exception e)
                    {
                        _dll = 3; _failure = e.GetType().Name;
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// _slot is the last slot that answered. While no slot is known, _nextScan limits full
            /// four-slot scans to one per second, so a missing controller costs at most four native
            /// calls per second.
            /// </summary>
            private static int _slot = -1;
            private static float _nextScan;

            public static bool Poll(Dictionary<string, bool> now, out Vector2 left, out Vector2 right, out int slot)
            {
                left = right = Vector2.zero;
                slot = -1;
                if (_dll >= 3) return false;

                XState st = default;
                bool any = _slot >= 0 && TryGet(_slot, out st);
                if (!any && Time.unscaledTime >= _nextScan)
                {
                    _nextScan = Time.unscaledTime + 1f;
                    for (int u = 0; u < 4 && !any; u++)
                        if (TryGet(u, out st)) { any = true; _slot = u; }
                    // Losing the slot clears it. Until the next scan time, Poll then returns false
                    // without calling XInput at all.
                    if (!any) _slot = -1;
                }
                if (!any) return false;

                // Each mask bit maps to one logical button. All sixteen names in All are written
                // on every successful poll.
                ushort b = st.Gamepad.wButtons;
                now["up"] = (b & 0x0001) != 0;
                now["down"] = (b & 0x0002) != 0;
                now["left"] = (b & 0x0004) != 0;
                now["right"] = (b & 0x0008) != 0;
                now["start"] = (b & 0x0010) != 0;
                now["select"] = (b & 0x0020) != 0; // Back/View
                now["ls"] = (b & 0x0040) != 0;
                now["rs"] = (b & 0x0080) != 0;
                now["lb"] = (b & 0x0100) != 0;
                now["rb"] = (b & 0x0200) != 0;
                now["a"] = (b & 0x1000) != 0;
                now["b"] = (b & 0x2000) != 0;
                now["x"] = (b & 0x4000) != 0;
                now["y"] = (b & 0x8000) != 0;
                // Triggers range from 0 to 255; only values above 60 count as pressed, so about
                // the first quarter of travel is ignored.
                now["lt"] = st.Gamepad.bLeftTrigger > 60;
                now["rt"] = st.Gamepad.bRightTrigger > 60;
                left = Stick(st.Gamepad.sThumbLX, st.Gamepad.sThumbLY);
                right = Stick(st.Gamepad.sThumbRX, st.Gamepad.sThumbRY);
                slot = _slot;
                return true;
            }

            /// <summary>
            /// Raw axes span -32768 to 32767 and are scaled to about -1..1. Below magnitude 0.24
            /// the result is zero: 7000/32767 ≈ 0.21 is dropped, while 8000 ≈ 0.244 passes. A full
            /// diagonal (1, 1) has magnitude 1.41 and is clamped to about (0.71, 0.71).
            /// </summary>
            private static Vector2 Stick(short x, short y)
            {
                var v = new Vector2(x / 32767f, y / 32767f); // up = positive y
                return v.magnitude < 0.24f ? Vector2.zero : Vector2.ClampMagnitude(v, 1f);
            }
        }

        // Unity's Input System (PlayStation pads and anything else that isn't read through XInput).
        // Accessed purely by reflection.
        private static class UnityPad
        {
            /// <summary>
            /// Filled once by Current. If the Gamepad type is not loaded, _current stays null and
            /// Current returns null on every poll without searching again.
            /// </summary>
            private static System.Type _gamepadType;
            private static PropertyInfo _current;
            private static bool _lookedUp;
            private static bool _unlocked;

            /// <summary>
            /// The first call also runs UnlockGamepads, so any device restriction is lifted before
            /// a gamepad is read. If reading Gamepad.current throws through reflection, it is
            /// treated as no gamepad.
            /// </summary>
            private static object Current()
            {
                if (!_lookedUp)
                {
                    _lookedUp = true;
                    _gamepadType = AccessTools.TypeByName("UnityEngine.InputSystem.Gamepad");
                    _current = _gamepadType == null ? null : AccessTools.Property(_gamepadType, "current");
                    if (_gamepadType != null) UnlockGamepads();
                }
                try { return _current?.GetValue(null); } catch { return null; }
            }

            // Games can limit input to certain device types; replacing the supported device list with an
            // empty one lifts that limit so gamepads can connect again.
            private static void UnlockGamepads()
            {
                // _unlocked is set before the attempt, so a failed change is logged once and never
                // retried.
                if (_unlocked) return;
                _unlocked = true;
                try
                {
                    var isType = AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem");
                    var settings = isType == null ? null : AccessTools.Property(isType, "settings")?.GetValue(null);
                    var pSupported = settings == null ? null : AccessTools.Property(settings.GetType(), "supportedDevices");
                    if (pSupported == null) return;
                    var cur = pSupported.GetValue(settings);
                    // The count comes from ICollection when available, otherwise from a reflected
                    // Count property. A null list gives 0 and is treated as unrestricted.
                    int count = cur is ICollection c ? c.Count : (int)(AccessTools.Property(cur?.GetType(), "Count")?.GetValue(cur) ?? 0);
                    if (count == 0) return; // already unrestricted
                    // Builds the property's own type from an empty string array, so the new value
                    // has exactly the type the setter expects.
                    object empty = Activator.CreateInstance(pSupported.PropertyType, new object[] { new string[0] });
                    pSupported.SetValue(settings, empty);
                    Plugin.Log.LogInfo("The game limited input to " + count + " device type(s); gamepads re-enabled for the mod.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogInfo("Couldn't change Input System device list: " + e.GetBaseException().Message);
                }
            }

            // Names of devices Unity knows about (for diagnostics).
            public static string DescribeDevices()
            {
                try
                {
                    var isType = AccessTools.TypeByName("UnityEngine.InputSystem.InputSystem");
                    if (isType == null) return "Input System not present";
                    var devs = AccessTools.Property(isType, "devices")?.GetValue(null);
                    var en = devs as System.Collections.IEnumerable;
                    if (en != null)
                    {
                        var names = new List<string>();
                        foreach (var d in en)
                            if (d != null) names.Add((Prop(d, "displayName") as string) ?? d.GetType().Name);
                        return names.Count == 0 ? "none" : string.Join(", ", names);
                    }
                    return "unknown";
                }
                catch (Exception e) { return "error " + e.GetType().Name; }
            }

            /// <summary>
            /// Keyed by runtime type and property name. A lookup that found nothing is cached as
            /// null, so missing properties are not searched again and Prop returns null for them.
            /// </summary>
            private static readonly Dictionary<(Type, string), PropertyInfo> PropCache =
                new Dictionary<(Type, string), PropertyInfo>();

            private static object Prop(object o, string name)
            {
                var key = (o.GetType(), name);
                if (!PropCache.TryGetValue(key, out var p)) PropCache[key] = p = AccessTools.Property(key.Item1, name);
                try { return p?.GetValue(o); } catch { return null; }
            }

            // Logical name (same convention everywhere else) -> Gamepad property holding its ButtonControl.
            private static readonly Dictionary<string, string> Controls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "a", "buttonSouth" }, { "b", "buttonEast" }, { "x", "buttonWest" }, { "y", "buttonNorth" },
                { "lb", "leftShoulder" }, { "rb", "rightShoulder" }, { "lt", "leftTrigger" }, { "rt", "rightTrigger" },
                { "start", "startButton" }, { "select", "selectButton" }, { "ls", "leftStickButton" }, { "rs", "rightStickButton" }
            };

            /// <summary>
            /// Anything other than a bool true, including a failed read, counts as released.
            /// </summary>
            private static bool Pressed(object control)
            {
                if (control == null) return false;
                var b = Prop(control, "isPressed");
                return b is bool v && v;
            }

            /// <summary>
            /// Caches the parameterless ReadValue method per control type, including a null result
            /// when that method is absent.
            /// </summary>
            private static readonly Dictionary<Type, MethodInfo> ReadCache = new Dictionary<Type, MethodInfo>();

            /// <summary>
            /// Returns the vector as the control reports it; the 0.24 deadzone and the clamp apply
            /// only on the XInput path. Anything that is not a Vector2 becomes zero.
            /// </summary>
            private static Vector2 Stick(object control)
            {
                if (control == null) return Vector2.zero;
                try
                {
                    var t = control.GetType();
                    if (!ReadCache.TryGetValue(t, out var m)) ReadCache[t] = m = AccessTools.Method(t, "ReadValue", new Type[0]);
                    var v = m?.Invoke(control, null);
                    return v is Vector2 vec ? vec : Vector2.zero;
                }
                catch { return Vector2.zero; }
            }

            /// <summary>
            /// Succeeds whenever a current gamepad exists, even with nothing pressed, and that is
            /// what makes Pad report Connected. The dpad is read from its own sub-controls; without
            /// a dpad, the four directions keep the false that Pad.Poll set.
            /// </summary>
            public static bool Poll(Dictionary<string, bool> now, out Vector2 left, out Vector2 right, out string name)
            {
                left = right = Vector2.zero;
                name = "";
                var gp = Current();
                if (gp == null) return false;
                name = (Prop(gp, "displayName") as string) ?? "gamepad";
                foreach (var kv in Controls) now[kv.Key] = Pressed(Prop(gp, kv.Value));
                var dpad = Prop(gp, "dpad");
                if (dpad != null)
                {
                    now["up"] = Pressed(Prop(dpad, "up"));
                    now["down"] = Pressed(Prop(dpad, "down"));
                    now["left"] = Pressed(Prop(dpad, "left"));
                    now["right"] = Pressed(Prop(dpad, "right"));
                }
                left = Stick(Prop(gp, "leftStick"));
                right = Stick(Prop(gp, "rightStick"));
                return true;
            }
        }
    }
}
