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
        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.m_scene = SceneManager.dontDestroyScene;
        }

        // Instantiate
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => original.CloneObject(null, false, position, rotation, false, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

        internal virtual Object CloneObject(Transform parent, bool worldStays, Vector3 pos, Quaternion rot, bool hasParent = false, bool hasPose = false)
        {
            if (!Alive(this)) throw new ArgumentException("The Object you want to instantiate is null.");
            // The copy is a shallow MemberwiseClone, so fields that hold lists, arrays or other
            // references are shared between the original and the clone in this stub. Unity
            // instantiates such objects by copying their serialized data, so a serialized list on
            // the clone is its own list.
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
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => Find<Object>(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => FindFirstObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => Find<Object>(type, findObjectsInactive == FindObjectsInactive.Include, true).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool m_active = true;
        internal Scene m_scene;
        internal bool building;
        /// <summary>
        /// Any integer is stored here, unlike Unity, which logs an error and keeps the old layer
        /// when the value is outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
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
        public Scene scene => tr.root.gameObject.m_scene;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !destroyed && (tr is null || tr.parent is null || tr.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_active == value || destroyed) return;
            Engine.ChangeActive(this, () => m_active = value);
        }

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
                if (GetComponent(rc.m_Type0) is null) AddComponent(rc.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (!building && activeInHierarchy) Engine.Wake(c);
            return c;
        }
        internal static bool Wanted(Component c, Type t) => !c.destroyed && t.IsInstanceOfType(c);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in comps) if (Wanted(c, type)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in comps) if (!c.destroyed && c.GetType().Name == type) return c; return null; }
        public T[] GetComponents<T>() => comps.Where(c => Wanted(c, typeof(T))).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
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
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Collect(type, includeInactive, l); return l.ToArray(); }
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = tr; !(t is null); t = t.parent)
                if (includeInactive || ReferenceEquals(t, tr) || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }   // its own object is always searched
            return null;
        }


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
            var g = new GameObject(name, true) { layer = layer, tag = tag, m_active = m_active, building = true, hideFlags = hideFlags };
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
        internal override string GetName() => go is null ? base.GetName() : go.name;
        internal override void SetName(string v) { if (go is null) base.SetName(v); else go.name = v; }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false. Unity also logs
        /// an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => go.tag == tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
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
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine(this, routine); routines.Add(c); c.Step(); return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (var c in routines.ToArray()) StopCoroutine(c); }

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

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;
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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }
}
