// Stand-in for the Unity engine: UnityEngine.SceneManagement (one code-built scene plus DontDestroyOnLoad).
using System;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal const int kDontDestroyHandle = -1;

        public string name => m_Handle == kDontDestroyHandle ? "DontDestroyOnLoad" : m_Handle == 0 ? null : SceneManager.kActiveName;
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
        internal const string kActiveName = "Main";
        internal static readonly Scene s_Active = new Scene(1);
        internal static readonly Scene s_DontDestroy = new Scene(Scene.kDontDestroyHandle);

        /// <summary>
        /// Nothing in this stub raises this event, whereas Unity raises it each time a scene is
        /// unloaded.
        /// </summary>
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => s_Active;
    }
}
