// Stand-in for the Unity engine: Behaviour, MonoBehaviour (coroutines, Invoke) and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value || m_Destroyed) return;
                m_Enabled = value;
                if (m_GameObject == null || !m_GameObject.activeInHierarchy) return;
                if (this is MonoBehaviour mb && !mb.m_Awoken) return;
                if (value) CoreLifecycle.EnableComponent(this);
                else CoreLifecycle.DisableComponent(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_StartQueued;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal CoreLifecycle.ScriptInfo m_Info;

        public bool useGUILayout { get; set; } = true;
        public bool runInEditMode { get; set; }

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return CoreCoroutines.Start(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = CoreLifecycle.FindMethod(GetType(), methodName, value != null ? 1 : 0) ?? CoreLifecycle.FindMethod(GetType(), methodName, 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var e = m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null) as IEnumerator;
            if (e == null) return null;
            var c = StartCoroutine(e);
            if (c != null) c.m_MethodName = methodName;
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) CoreCoroutines.Stop(routine); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) CoreCoroutines.Stop(c);
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var c in m_Coroutines.ToArray()) if (c.m_MethodName == methodName) CoreCoroutines.Stop(c);
        }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) CoreCoroutines.Stop(c); }

        public void Invoke(string methodName, float time) => CoreInvokes.Add(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => CoreInvokes.Add(this, methodName, time, repeatRate);
        public void CancelInvoke() => CoreInvokes.Cancel(this, null);
        public void CancelInvoke(string methodName) => CoreInvokes.Cancel(this, methodName);
        public bool IsInvoking() => CoreInvokes.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => CoreInvokes.IsInvoking(this, methodName);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal int m_WaitKind;     // see CoreCoroutines
        internal double m_WaitUntil;
        internal int m_ReadyFrame;
        internal object m_WaitOn;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_Until;
                if (!wait) m_Until = -1;
                return wait;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }
}
