// Stand-in for Unity's player loop: the driver the Host calls (frames, keys, clicks, screen text, quit, log).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        public static string DataPath = Path.Combine(Path.GetTempPath(), "unity-standin");
        public static event Action<string> Log;
        internal static void Write(string line) => Log?.Invoke(line);

        internal const float Step = 1f / 60f;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static readonly Queue<Event> queued = new Queue<Event>();
        internal static List<GUI.Drawn> lastDrawn = new List<GUI.Drawn>();

        // ---- messages by name, cached per type ----
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal static MethodInfo Method(Type type, string name)
        {
            if (!methods.TryGetValue(type, out var d)) methods[type] = d = new Dictionary<string, MethodInfo>();
            if (d.TryGetValue(name, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return d[name] = m;
        }
        internal static object Call(Object target, string name)
        {
            var m = Method(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        // ---- activation ----
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb) || c.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true; behaviours.Add(mb);
                Call(mb, "Awake");
            }
            if (!mb.destroyed && mb.m_enabled && !mb.enabledCalled && mb.gameObject.activeInHierarchy) { mb.enabledCalled = true; Call(mb, "OnEnable"); }
        }
        static void Subtree(GameObject g, List<GameObject> into) { into.Add(g); foreach (var c in g.tr.children.ToArray()) Subtree(c.gameObject, into); }
        internal static void ChangeActive(GameObject g, Action change)
        {
            var all = new List<GameObject>(); Subtree(g, all);
            var was = all.Select(x => x.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < all.Count; i++)
            {
                var x = all[i]; if (x.destroyed || x.building) continue;
                bool now = x.activeInHierarchy;
                if (now && !was[i]) foreach (var c in x.comps.ToArray()) { if (x.activeInHierarchy) Wake(c); }
                else if (!now && was[i])
                    foreach (var c in x.comps.ToArray())
                        if (c is MonoBehaviour mb) { if (mb.enabledCalled) { mb.enabledCalled = false; Call(mb, "OnDisable"); } mb.StopAllCoroutines(); }
            }
        }
        internal static void SetBuilding(GameObject g, bool on) { var all = new List<GameObject>(); Subtree(g, all); foreach (var x in all) x.building = on; }
        internal static void Activate(GameObject g) { var all = new List<GameObject>(); Subtree(g, all); foreach (var x in all) foreach (var c in x.comps.ToArray()) if (x.activeInHierarchy) Wake(c); }
        // Instantiate's copy: a script keeps what Unity serializes (public or [SerializeField] fields, lists copied);
        // an engine component copies all its state. References into the copied hierarchy point at the copies.
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool script = from is MonoBehaviour;
            object Map(object v)
            {
                if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
                if (!script) return v;
                if (v is Array a) { var c = (Array)a.Clone(); for (int i = 0; i < c.Length; i++) c.SetValue(Map(c.GetValue(i)), i); return c; }
                if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)) { var c = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) c.Add(Map(x)); return c; }
                return v;
            }
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (script && (f.IsInitOnly || !(f.IsPublic && !f.IsNotSerialized || f.IsDefined(typeof(SerializeField), false)))) continue;
                    f.SetValue(to, Map(f.GetValue(from)));
                }
        }
        internal static void QueueDestroy(Object o, float at) { if (!o.destroyQueued) { o.destroyQueued = true; doomed.Add(new KeyValuePair<Object, float>(o, at)); } }

        // ---- the frame ----
        static List<MonoBehaviour> Live(bool needStarted)
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.Where(b => !b.destroyed && b.m_enabled && b.gameObject != null && b.gameObject.activeInHierarchy && (!needStarted || b.started)).ToList();
        }
        static void Each(string message, bool needStarted = true)
        {
            foreach (var mb in Live(needStarted))
                if (!mb.destroyed && mb.m_enabled && mb.gameObject.activeInHierarchy && Method(mb.GetType(), message) != null) Call(mb, message);
        }
        static void Starts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var todo = Live(false).Where(b => !b.started).ToList();
                if (todo.Count == 0) return;
                foreach (var mb in todo)
                {
                    if (mb.started || mb.destroyed) continue;
                    mb.started = true;
                    if (Call(mb, "Start") is IEnumerator e && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
                }
            }
        }
        static void Coroutines(int phase)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (mb.destroyed || mb.routines.Count == 0 || !mb.gameObject.activeInHierarchy) continue;
                foreach (var c in mb.routines.ToArray()) if (!c.done && c.Ready(phase)) c.Step();
            }
        }

        public static void Frame()
        {
            // Each frame advances time by exactly Step, a sixtieth of a second, however much real
            // time has passed. Unity's deltaTime instead follows the real frame time.
            Time.Advance(Step);
            Input.BeginFrame(held, pressed);
            var down = pressed.ToList(); pressed.Clear();
            Starts();
            // FixedUpdate and the physics step run exactly once per frame here. Unity runs them
            // zero or more times per frame, as many fixed steps as fit the elapsed time.
            Each("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Coroutines(1);
            Starts();
            Each("Update");
            Coroutines(0);
            AI.NavMeshAgent.Walk(Time.deltaTime);
            Each("LateUpdate");
            Gui();
            // a pressed key is released after its frame: its KeyUp event comes with the next frame's GUI events
            foreach (var k in down) if (!held.Contains(k) && k < KeyCode.Mouse0) queued.Enqueue(KeyEvent(EventType.KeyUp, k));
            Coroutines(2);
            var due = doomed.Where(d => d.Value <= Time.time).ToList();
            // Queued destroys are carried out here only after OnGUI and the end-of-frame
            // coroutines, and only once their time is due. Unity carries out Destroy after the
            // current Update loop, before rendering.
            foreach (var d in due) { doomed.Remove(d); if (!d.Key.destroyed) d.Key.DestroyNow(); }
        }

        static void Gui()
        {
            var guis = Live(true).Where(b => Method(b.GetType(), "OnGUI") != null).ToList();
            void Pass(Event e)
            {
                Event.current = e; GUI.BeginPass(e.type == EventType.Repaint);
                foreach (var mb in guis.OrderBy(b => b.depthHint))
                {
                    if (mb.destroyed || !mb.m_enabled || !mb.gameObject.activeInHierarchy) continue;
                    GUI.ResetState(); Call(mb, "OnGUI"); mb.depthHint = GUI.depth;
                }
            }
            while (queued.Count > 0)
            {
                var e = queued.Dequeue();
                Pass(new Event { type = EventType.Layout, screenMouse = e.screenMouse });
                Pass(e);
            }
            var mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            Pass(new Event { type = EventType.Layout, screenMouse = mouse });
            Pass(new Event { type = EventType.Repaint, screenMouse = mouse });
            lastDrawn = GUI.TakeDrawn();
            Event.current = new Event { type = EventType.Ignore };
        }

        public static void PressKey(KeyCode key)
        {
            pressed.Add(key);
            if (key < KeyCode.Mouse0) queued.Enqueue(KeyEvent(EventType.KeyDown, key));
        }
        static Event KeyEvent(EventType type, KeyCode key) => new Event { type = type, screenMouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y), keyCode = key, character = type == EventType.KeyDown ? Input.CharOf(key, held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift)) : '\0' };
        public static void HoldKey(KeyCode key, bool down) { if (down) held.Add(key); else if (held.Remove(key) && key < KeyCode.Mouse0) queued.Enqueue(KeyEvent(EventType.KeyUp, key)); }

        public static bool Click(string text, int least = 0)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // a control (a button, or its caption: a label an invisible button lies under) wins over
            // plain text; then a whole match over a part; then a button over such a label; then the same case. Among
            // equals the last drawn (topmost) wins. Nothing is clicked when the best scores under least (the Host asks
            // for a whole control, 12, then a control, 8, MenuLib's buttons between).
            // a control under the pointer is drawn hovered, "> " before its text: its whole match reads the text without that
            var at = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            // the controls a drawn text is the caption of: those drawn after it over its middle, and those drawn before it that hold it whole
            IEnumerable<GUI.Drawn> Under(GUI.Drawn d) { int k = lastDrawn.IndexOf(d); return lastDrawn.Where((c, i) => c.clickable && (i >= k ? c.screenRect.Contains(d.screenRect.center)
                : c.screenRect.xMin <= d.screenRect.xMin && c.screenRect.yMin <= d.screenRect.yMin && c.screenRect.xMax >= d.screenRect.xMax && c.screenRect.yMax >= d.screenRect.yMax)); }
            string Plain(GUI.Drawn d) => d.text.StartsWith("> ") && Under(d).Any(c => c.screenRect.Contains(at)) ? d.text.Substring(2) : d.text;
            bool Holds(GUI.Drawn d) => d.text != null && (d.text.Contains(text) || d.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            int Score(GUI.Drawn d) => (d.clickable || Under(d).Any() ? 8 : 0)
                + (Plain(d).Equals(text, StringComparison.OrdinalIgnoreCase) ? 4 : 0) + (d.clickable ? 2 : 0) + (d.text.Contains(text) ? 1 : 0);
            GUI.Drawn hit = null; int best = -1;
            foreach (var d in lastDrawn) if (Holds(d)) { var sc = Score(d); if (sc >= best) { best = sc; hit = d; } }
            if (hit == null || best < least) return false;
            var p = PointAt(hit);
            pressed.Add(KeyCode.Mouse0);
            queued.Enqueue(new Event { type = EventType.MouseDown, button = 0, screenMouse = p });
            queued.Enqueue(new Event { type = EventType.MouseUp, button = 0, screenMouse = p });
            return true;
        }
        // puts the pointer on the middle of the drawn text's part inside the visible area it is drawn in
        static Vector2 PointAt(GUI.Drawn d)
        {
            var (r, v) = (d.screenRect, d.clip);
            var p = Rect.MinMaxRect(Math.Max(r.xMin, v.xMin), Math.Max(r.yMin, v.yMin), Math.Min(r.xMax, v.xMax), Math.Min(r.yMax, v.yMax)).center;
            Input.mousePosition = new Vector3(p.x, UnityEngine.Screen.height - p.y, 0);
            return p;
        }
        // turns the wheel N steps (down when N > 0) for the next frame, the pointer over the drawn text `over` if given
        public static bool Scroll(float steps, string over = null)
        {
            var hit = string.IsNullOrEmpty(over) ? null : lastDrawn.LastOrDefault(d => d.text != null && d.text.IndexOf(over, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit == null && !string.IsNullOrEmpty(over)) return false;
            if (hit != null) PointAt(hit);
            Input.wheel = new Vector2(0, -steps);
            queued.Enqueue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 3 * steps), screenMouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y) });
            return true;
        }
        public static List<string> Screen() => lastDrawn.Where(d => !string.IsNullOrEmpty(d.text)).Select(d => d.text).ToList();

        public static void Quit()
        {
            // Only OnApplicationQuit is sent here. Unity follows it with OnDisable and OnDestroy
            // as it tears the scene down.
            foreach (var mb in behaviours.ToArray()) if (!mb.destroyed && Method(mb.GetType(), "OnApplicationQuit") != null) Call(mb, "OnApplicationQuit");
        }
    }
}
