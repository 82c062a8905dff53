// Stand-in for the Unity engine: UnityEngine.SceneManagement (one code-built scene plus DontDestroyOnLoad; LoadScene
// is plain: non-DontDestroyOnLoad objects are destroyed and sceneUnloaded/sceneLoaded fire at the end of the frame).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal const int kDontDestroyHandle = -1;

        public string name => m_Handle == kDontDestroyHandle ? "DontDestroyOnLoad" : m_Handle == 0 ? null : SceneManager.s_ActiveName;
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return SceneRegistry.s_Roots.Where(t => !t.m_Destroyed && t.m_GameObject.scene.m_Handle == h).Select(t => t.m_GameObject).ToArray();
        }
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

        public static Scene GetActiveScene() => s_Active;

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
