// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) and AsyncOperation (Unity engine).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// This has no progress or isDone here, unlike Unity's AsyncOperation.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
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
        public string name => D?.name;
        public bool IsValid() => D != null;
        internal GameObject[] GetRootGameObjects() { var h = m_Handle; return Object.live.OfType<GameObject>().Where(g => !g.destroyed && g.tr.parent is null && g.m_scene.m_Handle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // Scenes hold no content of their own: loading one (Single) destroys the root objects of the loaded scenes
    // except those moved to DontDestroyOnLoad, makes the new scene active and fires sceneLoaded.
    public static class SceneManager
    {
        internal sealed class Data { public string name; public int handle; public bool loaded = true; }
        static readonly List<Data> scenes = new List<Data> { new Data { name = "DontDestroyOnLoad", handle = -1 }, new Data { name = "Main", handle = 1 } };
        static int nextHandle = 2;
        static Scene active = new Scene(1);
        internal static Scene dontDestroyScene => new Scene(-1);
        internal static Data Get(int h) => scenes.FirstOrDefault(s => s.handle == h && s.loaded);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The whole load happens inside this call and any name is accepted; Unity finishes the
        /// load on the next frame and refuses a scene that is not in the build settings.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var data = new Data { name = sceneName, handle = nextHandle++ };
            if (mode == LoadSceneMode.Single)
                foreach (var old in scenes.Where(s => s.loaded && s.handle > 0).ToList())
                {
                    foreach (var g in new Scene(old.handle).GetRootGameObjects()) if (!g.destroyed) g.DestroyNow();
                    old.loaded = false;
                }
            scenes.Add(data);
            var scene = new Scene(data.handle);
            if (mode == LoadSceneMode.Single) active = scene;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
