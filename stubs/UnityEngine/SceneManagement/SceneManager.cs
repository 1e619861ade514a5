// Stands in for Unity's UnityEngine.SceneManagement: one active scene (plus the DontDestroyOnLoad one), loading by name with the load/unload events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Keeps one active scene as a handle and name. Loading swaps it at once, destroying unkept
    /// root objects in Single mode, then fires unloaded, loaded and active-changed in that order.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_handle;
        internal string m_name;
        internal Scene(int handle, string name) { m_handle = handle; m_name = name; }

        public int handle => m_handle;
        public string name => m_name;
        public string path => m_name == null ? null : "Assets/" + m_name + ".unity";
        public int buildIndex => m_handle > 0 ? m_handle - 1 : -1;
        public bool isLoaded => m_handle != 0;
        public bool IsValid() => m_handle != 0;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Object.LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null && g.scene == self).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        static int s_nextHandle = 2;
        static Scene s_active;
        internal static readonly Scene s_dontDestroy = new Scene(-1, "DontDestroyOnLoad");

        static SceneManager() => Reset();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 0;
        public static Scene GetActiveScene() => s_active;
        public static Scene GetSceneAt(int index) => index == 0 ? s_active : throw new ArgumentException("Invalid scene index");
        public static Scene GetSceneByName(string name) => s_active.name == name ? s_active : default;
        public static bool SetActiveScene(Scene scene) => scene == s_active;

        // Loading a scene (Single): every object not kept by DontDestroyOnLoad is destroyed, then the new scene is the active one.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Completes within the call, and Additive also replaces the active scene, unlike Unity,
        /// which finishes loading in the next frame and keeps the active scene on an additive load.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = s_active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in Object.LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null && !g.m_dontDestroyOnLoad).ToList())
                    Object.DestroyImmediate(go);
                sceneUnloaded?.Invoke(old);
            }
            s_active = new Scene(s_nextHandle++, sceneName);
            Time.MarkLevelLoad();
            sceneLoaded?.Invoke(s_active, mode);
            if (old != s_active) activeSceneChanged?.Invoke(old, s_active);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }

        internal static void Reset()
        {
            s_active = new Scene(1, "start");
            s_nextHandle = 2;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
