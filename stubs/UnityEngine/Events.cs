// Stand-in for the Unity engine: UnityEngine.Events (UnityAction delegates, UnityEvent with runtime listeners).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only listeners added at runtime are kept and invoked, whereas Unity also invokes
        /// persistent listeners set in the Inspector.
        /// </summary>
        internal readonly List<Delegate> m_Listeners = new List<Delegate>();
        protected void AddDelegate(Delegate d) { if (d != null) m_Listeners.Add(d); }
        protected void InvokeAll(Action<Delegate> call)
        {
            foreach (var d in m_Listeners.ToArray())
            {
                try { call(d); } catch (Exception e) { Debug.LogException(e); }
            }
        }
        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void Invoke() => InvokeAll(d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
    }
}
