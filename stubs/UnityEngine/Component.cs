// Stand-in for the Unity engine: Component (owner object, GetComponent family, engine hooks for built-ins).
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        /// True between the engine's enable and disable of this component (OnEnable ran, OnDisable not yet).
        internal bool m_RuntimeEnabled;

        protected Component() { m_GameObject = CoreLifecycle.s_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public override string name { get => !(m_GameObject is null) ? m_GameObject.name : base.name; set { if (!(m_GameObject is null)) m_GameObject.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        // Engine hooks for built-in components (see the team contract).
        internal virtual void EngineUpdate() { }
        internal virtual void EngineFixedUpdate() { }
        internal virtual void EngineOnEnable() { }
        internal virtual void EngineOnDisable() { }
        internal virtual void EngineOnDestroy() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
    }
}
