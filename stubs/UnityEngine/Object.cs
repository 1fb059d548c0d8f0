// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour and MonoBehaviour (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int nextId;
        int m_id;
        string m_name = "";
        internal bool destroyed, destroyQueued;
        public HideFlags hideFlags { get; set; }

        public Object() { Register(); }
        internal void Register() { m_id = --nextId; destroyed = false; destroyQueued = false; live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string v) => m_name = v ?? "";
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destruction
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            Engine.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (Alive(obj) && !(obj is Transform)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.m_scene = SceneManager.dontDestroyScene;
        }

        // Instantiate
        public static Object Instantiate(Object original) => original.CloneObject(null, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => original.CloneObject(parent, instantiateInWorldSpace, default, default, true);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => original.CloneObject(null, false, position, rotation, false, true);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => original.CloneObject(parent, false, position, rotation, true, true);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        internal virtual Object CloneObject(Transform parent, bool worldStays, Vector3 pos, Quaternion rot, bool hasParent = false, bool hasPose = false)
        {
            if (!Alive(this)) throw new ArgumentException("The Object you want to instantiate is null.");
            var o = (Object)MemberwiseClone(); o.Register(); o.m_name = m_name + "(Clone)"; return o;
        }

        // Finding
        static bool Visible(Object o, bool includeInactive)
        {
            if (o.destroyed) return false;
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy;
            return true;
        }
        internal static List<T> Find<T>(Type type, bool includeInactive, bool sort) where T : class
        {
            var r = new List<T>();
            foreach (var o in live.ToArray()) if (type.IsInstanceOfType(o) && Visible(o, includeInactive)) r.Add(o as T);
            if (sort) r.Sort((a, b) => (a as Object).m_id.CompareTo((b as Object).m_id));
            return r;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Find<T>(typeof(T), includeInactive, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Find<Object>(type, includeInactive, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find<T>(typeof(T), includeInactive, true).ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Find<Object>(type, includeInactive, true).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => Find<Object>(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => FindFirstObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => Find<Object>(type, findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => FindAnyObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => Find<Object>(type, findObjectsInactive == FindObjectsInactive.Include, false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool m_active = true;
        internal Scene m_scene;
        internal bool building;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name; m_scene = SceneManager.GetActiveScene();
            tr = new Transform(); Attach(tr);
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool bare) { this.name = name; m_scene = SceneManager.GetActiveScene(); }

        void Attach(Component c) { c.go = this; comps.Add(c); }
        public Transform transform => tr;
        public GameObject gameObject => this;
        public Scene scene => tr.root.gameObject.m_scene;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !destroyed && (tr is null || tr.parent is null || tr.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public void SetActive(bool value)
        {
            if (m_active == value || destroyed) return;
            Engine.ChangeActive(this, () => m_active = value);
        }
        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(tr)) return tr;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                if (tr != null) { nt.CopyFrom(tr); comps.Remove(tr); tr.destroyed = true; Object.live.Remove(tr); }
                nt.go = this; comps.Insert(0, nt); tr = nt; return nt;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (rt != null && GetComponent(rt) is null) AddComponent(rt);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null) return null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (!building && activeInHierarchy) Engine.Wake(c);
            return c;
        }
        internal static bool Wanted(Component c, Type t) => !c.destroyed && t.IsInstanceOfType(c);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in comps) if (Wanted(c, type)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in comps) if (!c.destroyed && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => comps.Where(c => Wanted(c, typeof(T))).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => comps.Where(c => Wanted(c, type)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var c = GetComponent(type); if (c != null) return c;
            foreach (var ch in tr.children) { var r = ch.gameObject.GetComponentInChildren(type, includeInactive); if (r != null) return r; }
            return null;
        }
        internal void Collect(Type type, bool includeInactive, List<Component> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in comps) if (Wanted(c, type)) into.Add(c);
            foreach (var ch in tr.children.ToArray()) ch.gameObject.Collect(type, includeInactive, into);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<Component>(); Collect(typeof(T), includeInactive, l); return l.Cast<T>().ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Collect(type, includeInactive, l); return l.ToArray(); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = tr; !(t is null); t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = tr; !(t is null); t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb && !c.destroyed) Engine.Send(mb, methodName, value);
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in GetComponentsInChildren<MonoBehaviour>()) Engine.Send(c, methodName, parameter);
        }

        public static GameObject Find(string name)
        {
            foreach (var o in live.ToArray())
                if (o is GameObject g && !g.destroyed && g.activeInHierarchy && (name.Contains("/") ? g.Path().EndsWith(name.TrimStart('/')) && (!name.StartsWith("/") || g.tr.parent is null || g.Path() == name.TrimStart('/')) : g.name == name)) return g;
            return null;
        }
        internal string Path() => tr.parent is null ? name : tr.parent.gameObject.Path() + "/" + name;
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag) => live.OfType<GameObject>().Where(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Engine.ChangeActive(this, () => m_active = false);
            m_active = false;
            foreach (var ch in tr.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb && mb.awoken) Engine.Call(mb, "OnDestroy");
            foreach (var c in comps.ToArray()) { c.destroyed = true; live.Remove(c); }
            if (!(tr.parent is null)) tr.parent.children.Remove(tr);
            base.DestroyNow();
        }

        internal override Object CloneObject(Transform parent, bool worldStays, Vector3 pos, Quaternion rot, bool hasParent = false, bool hasPose = false)
        {
            if (destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(map);
            clone.name = name + "(Clone)";
            foreach (var kv in map) if (kv.Key is Component src && !(src is Transform)) Engine.CopyFields(src, (Component)kv.Value, map);
            if (hasParent && !(parent is null)) clone.tr.SetParent(parent, worldStays);
            if (hasPose) { clone.tr.position = pos; clone.tr.rotation = rot; }
            Engine.SetBuilding(clone, false);
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return clone;
        }
        GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var g = new GameObject(name, true) { layer = layer, tag = tag, m_active = m_active, building = true, hideFlags = hideFlags, isStatic = isStatic };
            map[this] = g;
            foreach (var c in comps)
            {
                if (c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g; g.comps.Add(n); map[c] = n;
                if (c is Transform t) { g.tr = (Transform)n; g.tr.CopyFrom(t); }
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
            }
            foreach (var ch in tr.children) { var cg = ch.gameObject.CloneTree(map); cg.tr.parent_ = g.tr; g.tr.children.Add(cg.tr); }
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public string tag { get => go.tag; set => go.tag = value; }
        internal override string GetName() => go is null ? base.GetName() : go.name;
        internal override void SetName(string v) { if (go is null) base.SetName(v); else go.name = v; }
        public bool CompareTag(string tag) => go.tag == tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => go.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => go.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => go.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.BroadcastMessage(methodName, parameter, options);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) { if (mb.enabledCalled) { mb.enabledCalled = false; Engine.Call(mb, "OnDisable"); } mb.StopAllCoroutines(); if (mb.awoken) Engine.Call(mb, "OnDestroy"); }
            go?.comps.Remove(this);
            base.DestroyNow();
        }
        internal override Object CloneObject(Transform parent, bool worldStays, Vector3 pos, Quaternion rot, bool hasParent = false, bool hasPose = false)
        {
            var g = (GameObject)go.CloneObject(parent, worldStays, pos, rot, hasParent, hasPose);
            var i = go.comps.IndexOf(this); return g.comps[i];
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !destroyed && go != null && go.activeInHierarchy && mb.awoken)
                {
                    if (value && !mb.enabledCalled) { mb.enabledCalled = true; Engine.Call(mb, "OnEnable"); }
                    else if (!value && mb.enabledCalled) { mb.enabledCalled = false; Engine.Call(mb, "OnDisable"); }
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledCalled;
        internal int depthHint;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        internal readonly List<Engine.Invocation> invokes = new List<Engine.Invocation>();
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine(this, routine); routines.Add(c); c.Step(); return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Engine.Method(GetType(), methodName);
            var e = m?.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null) as IEnumerator;
            if (e == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            var c = StartCoroutine(e); if (c != null) c.methodName = methodName; return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in routines.ToArray()) if (c.root == routine) StopCoroutine(c); }
        public void StopCoroutine(string methodName) { foreach (var c in routines.ToArray()) if (c.methodName == methodName) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in routines.ToArray()) StopCoroutine(c); }

        public void Invoke(string methodName, float time) => invokes.Add(new Engine.Invocation { method = methodName, at = Time.time + time, repeat = -1 });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add(new Engine.Invocation { method = methodName, at = Time.time + time, repeat = repeatRate });
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking() => invokes.Count > 0;
        public bool IsInvoking(string methodName) => invokes.Any(i => i.method == methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var s = (ScriptableObject)Activator.CreateInstance(type, true); Engine.Call(s, "Awake"); Engine.Call(s, "OnEnable"); return s; }
    }

    // Coroutines and what they wait on
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { if (until < 0) until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < until) return true; until = -1; return false; } }
        public override void Reset() => until = -1;
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;
        internal string methodName;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        // Whether what it waits on is over; phase: 0 update, 1 fixed, 2 end of frame.
        internal bool Ready(int phase)
        {
            switch (wait)
            {
                case null: return phase == 0 && frame != Time.frameCount;
                case WaitForSeconds _: return phase == 0 && Time.time >= until;
                case WaitForFixedUpdate _: return phase == 1;
                case WaitForEndOfFrame _: return phase == 2;
                case Coroutine c: return phase == 0 && c.done;
                case CustomYieldInstruction y: return phase == 0 && !y.keepWaiting;
                default: return phase == 0 && frame != Time.frameCount;
            }
        }
        internal void Step()
        {
            frame = Time.frameCount;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); Finish(); return; }
                if (!more) { stack.Pop(); continue; }
                var cur = top.Current;
                wait = cur;
                switch (cur)
                {
                    case WaitForSeconds w: until = Time.time + w.seconds; return;
                    case Coroutine c: if (c.done) continue; return;
                    case CustomYieldInstruction y: if (!y.keepWaiting) { wait = null; return; } return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: return;
                }
            }
            Finish();
        }
        void Finish() { done = true; owner?.routines.Remove(this); }
    }

    // Attributes the code carries
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() { height = 8; } public SpaceAttribute(float height) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute() { } public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
}
