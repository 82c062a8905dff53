// Stand-in for the Unity engine: UnityEngine.Object (identity, destroyed == null, Destroy, Instantiate, Find*).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Include = 1 }

    public class Object
    {
        static int s_NextId;
        internal readonly int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
        internal bool m_Destroyed, m_Destroying;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_Destroyed);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            CoreLifecycle.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any scene object;
        /// Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            CoreLifecycle.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object makes its whole hierarchy persist by flagging its root; Unity accepts
            // only a root GameObject or a component on one, and for a child it logs a warning and
            // keeps nothing.
            go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => CoreClone.Clone(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => CoreClone.Clone(original, null, false, true, position, rotation, true);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => CoreClone.Clone(original, parent, true, true, position, rotation, true);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        // ---- Find ----
        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            if (typeof(T) == typeof(GameObject) || typeof(T).IsSubclassOf(typeof(GameObject)))
            {
                foreach (var go in SceneRegistry.GameObjects)
                    if (includeInactive || go.activeInHierarchy) if (go is T t) yield return t;
                yield break;
            }
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object))
            {
                foreach (var c in SceneRegistry.AllComponents())
                    if (c is T t && (includeInactive || c.gameObject.activeInHierarchy)) yield return t;
                if (typeof(T) != typeof(Object)) yield break;
            }
            foreach (var o in SceneRegistry.Assets())
                if (o is T t) yield return t;
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(FindAll<T>(false), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => Sort(FindAll<T>(inactive == FindObjectsInactive.Include), sortMode);
        static T[] Sort<T>(IEnumerable<T> items, FindObjectsSortMode mode) where T : Object
            => mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.m_InstanceID).ToArray() : items.ToArray();
    }
}
