// Stand-in for the Unity engine: UnityEngine.SceneManagement (one code-built scene plus DontDestroyOnLoad; LoadScene
// is plain: non-DontDestroyOnLoad objects are destroyed and sceneUnloaded/sceneLoaded fire at the end of the frame).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal const int kDontDestroyHandle = -1;

        public int handle => m_Handle;
        public string name => m_Handle == kDontDestroyHandle ? "DontDestroyOnLoad" : m_Handle == 0 ? null : SceneManager.s_ActiveName;
        public string path => m_Handle > 0 ? "Assets/Scenes/" + name + ".unity" : "";
        public int buildIndex => m_Handle > 0 ? SceneManager.s_ActiveIndex : -1;
        public bool isLoaded => m_Handle != 0;
        public bool isDirty => false;
        public bool isSubScene { get => false; set { } }
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return SceneRegistry.s_Roots.Where(t => !t.m_Destroyed && t.m_GameObject.scene.m_Handle == h).Select(t => t.m_GameObject).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal static string s_ActiveName = "Main";
        internal static int s_ActiveIndex;
        static int s_NextHandle = 1;
        internal static Scene s_Active = new Scene(s_NextHandle);
        internal static readonly Scene s_DontDestroy = new Scene(Scene.kDontDestroyHandle);
        static (string name, int index)? s_Pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => s_Active;
        public static Scene GetSceneAt(int index) => s_Active;
        public static Scene GetSceneByName(string name) => name == s_ActiveName ? s_Active : default;
        public static Scene GetSceneByBuildIndex(int buildIndex) => buildIndex == s_ActiveIndex ? s_Active : default;
        public static bool SetActiveScene(Scene scene) => scene == s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) { s_Pending = (sceneName, sceneName == s_ActiveName ? s_ActiveIndex : 0); if (!Engine.s_InFrame) ProcessPendingLoad(); }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { s_Pending = (sceneBuildIndex == s_ActiveIndex ? s_ActiveName : "Scene" + sceneBuildIndex, sceneBuildIndex); if (!Engine.s_InFrame) ProcessPendingLoad(); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneName, mode);
            var op = new AsyncOperation();
            if (!Engine.s_InFrame) op.MarkDone(); else s_PendingOps.Add(op);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadScene(sceneBuildIndex, mode);
            var op = new AsyncOperation();
            if (!Engine.s_InFrame) op.MarkDone(); else s_PendingOps.Add(op);
            return op;
        }
        static readonly List<AsyncOperation> s_PendingOps = new List<AsyncOperation>();

        internal static void ProcessPendingLoad()
        {
            if (s_Pending == null) return;
            var (name, index) = s_Pending.Value;
            s_Pending = null;
            var old = s_Active;
            foreach (var root in old.GetRootGameObjects()) CoreLifecycle.DestroyNow(root);
            s_ActiveName = name; s_ActiveIndex = index;
            s_Active = new Scene(++s_NextHandle);
            Time.s_LevelLoadTime = Time.s_Time;
            try { sceneUnloaded?.Invoke(old); } catch (Exception e) { Debug.LogException(e); }
            try { activeSceneChanged?.Invoke(old, s_Active); } catch (Exception e) { Debug.LogException(e); }
            try { sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
            foreach (var op in s_PendingOps.ToArray()) op.MarkDone();
            s_PendingOps.Clear();
        }

        internal static void ResetAll() { s_Pending = null; s_PendingOps.Clear(); s_ActiveName = "Main"; s_ActiveIndex = 0; }
    }
}
