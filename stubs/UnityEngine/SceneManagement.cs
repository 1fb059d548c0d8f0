// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) and AsyncOperation (Unity engine).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int h) { m_Handle = h; }
        SceneManager.Data D => SceneManager.Get(m_Handle);
        public int handle => m_Handle;
        public string name => D?.name;
        public string path => D == null ? null : "Assets/Scenes/" + D.name + ".unity";
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D != null && D.loaded;
        public bool IsValid() => D != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { var h = m_Handle; return Object.live.OfType<GameObject>().Where(g => !g.destroyed && g.tr.parent is null && g.m_scene.m_Handle == h).ToArray(); }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public string name; public int handle, buildIndex; public bool loaded = true; }
        static readonly List<Data> scenes = new List<Data> { new Data { name = "DontDestroyOnLoad", handle = -1, buildIndex = -1 }, new Data { name = "Main", handle = 1, buildIndex = 0 } };
        static readonly List<string> buildNames = new List<string> { "Main" };
        static int nextHandle = 2;
        static Scene active = new Scene(1);
        internal static Scene dontDestroyScene => new Scene(-1);
        internal static Data Get(int h) => scenes.FirstOrDefault(s => s.handle == h && s.loaded);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => scenes.Count(s => s.loaded && s.handle > 0);
        public static int sceneCountInBuildSettings => buildNames.Count;
        public static Scene GetActiveScene() => active;
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = active; active = scene; if (old != scene) activeSceneChanged?.Invoke(old, scene); return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(scenes.Where(s => s.loaded && s.handle > 0).ElementAt(index).handle);
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.loaded && s.handle > 0 && s.name == name)?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.FirstOrDefault(s => s.loaded && s.handle > 0 && s.buildIndex == buildIndex)?.handle ?? 0);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go && go.transform.parent is null) go.m_scene = scene; }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex < buildNames.Count ? buildNames[sceneBuildIndex] : "Scene" + sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(sceneBuildIndex < buildNames.Count ? buildNames[sceneBuildIndex] : "Scene" + sceneBuildIndex, mode);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var idx = buildNames.IndexOf(sceneName); if (idx < 0) { buildNames.Add(sceneName); idx = buildNames.Count - 1; }
            var data = new Data { name = sceneName, handle = nextHandle++, buildIndex = idx };
            if (mode == LoadSceneMode.Single)
                foreach (var old in scenes.Where(s => s.loaded && s.handle > 0).ToList()) Unload(old);
            scenes.Add(data);
            var scene = new Scene(data.handle);
            var prev = active;
            if (mode == LoadSceneMode.Single) { active = scene; Time.levelStart = Time.time; activeSceneChanged?.Invoke(prev, scene); }
            sceneLoaded?.Invoke(scene, mode);
        }
        static void Unload(Data d)
        {
            foreach (var g in new Scene(d.handle).GetRootGameObjects()) if (!g.destroyed) g.DestroyNow();
            d.loaded = false;
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneBuildIndex, mode); return new AsyncOperation(); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = Get(scene.handle); if (d != null && d.handle > 0) Unload(d);
            if (active == scene) { var next = scenes.FirstOrDefault(s => s.loaded && s.handle > 0); if (next != null) SetActiveScene(new Scene(next.handle)); }
            return new AsyncOperation();
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
    }
}
