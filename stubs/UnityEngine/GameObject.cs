// Stand-in for the Unity engine: GameObject (components, active state, tags, layers, Find, primitives).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroyOnLoad;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name ?? "";
            Type tt = typeof(Transform);
            if (components != null) foreach (var c in components) if (c != null && typeof(Transform).IsAssignableFrom(c)) tt = c;
            m_Transform = (Transform)CoreLifecycle.CreateComponent(tt, this);
            m_Components.Add(m_Transform);
            SceneRegistry.Register(this);
            SceneRegistry.Register(m_Transform);
            CoreLifecycle.EnableComponent(m_Transform);
            if (components != null) foreach (var c in components) if (c != null && !typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public bool isStatic { get; set; }
        /// <summary>
        /// Out-of-range values are clamped to 0–31 here, whereas Unity reports an error for a layer
        /// outside that range.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = Math.Clamp(value, 0, 31); }
        /// <summary>
        /// Any non-empty string is accepted and null or empty becomes "Untagged", whereas Unity
        /// throws for a tag not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;
        /// <summary>
        /// Every object not under a DontDestroyOnLoad root reports the current active scene here,
        /// whereas in Unity an object keeps the scene it belongs to after another scene becomes
        /// active.
        /// </summary>
        public Scene scene => m_Transform.root.gameObject.m_DontDestroyOnLoad ? SceneManager.s_DontDestroy : SceneManager.s_Active;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) CoreLifecycle.Activate(this);
            else if (was && !now) CoreLifecycle.Deactivate(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => CoreLifecycle.AddComponent(this, componentType, true);

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in CoreLifecycle.Subtree(this, includeInactive))
            {
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (var go in CoreLifecycle.Subtree(this, includeInactive))
                foreach (var c in go.m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SendMessage(string methodName, object value)
        {
            bool any = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && CoreLifecycle.CallMessage(mb, methodName, value)) any = true;
            if (!any) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- statics ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (var go in SceneRegistry.GameObjects)
                {
                    if (go.m_Transform.m_Parent != null || go.name != first || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    var t = go.m_Transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in SceneRegistry.GameObjects) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => CorePrimitives.Create(type);
    }
}
