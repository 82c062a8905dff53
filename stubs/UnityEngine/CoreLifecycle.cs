// Stand-in for the Unity engine: component life cycle (Awake/OnEnable/Start/OnDisable/OnDestroy), update lists,
// destroy queue, coroutine scheduler and Invoke timers. Internal machinery behind GameObject/MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class CoreLifecycle
    {
        [ThreadStatic] internal static GameObject s_Constructing;

        internal sealed class ScriptInfo
        {
            public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy;
            public int Order;
        }

        static readonly Dictionary<Type, ScriptInfo> s_Infos = new Dictionary<Type, ScriptInfo>();
        static readonly Dictionary<Type, (bool update, bool fixedUpdate)> s_EngineHooks = new Dictionary<Type, (bool, bool)>();
        const BindingFlags kAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo FindMethod(Type t, string name, int paramCount)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var m in t.GetMethods(kAll))
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == paramCount) return m;
            return null;
        }

        internal static ScriptInfo Info(Type t)
        {
            lock (s_Infos)
            {
                if (s_Infos.TryGetValue(t, out var info)) return info;
                info = new ScriptInfo
                {
                    Awake = FindMethod(t, "Awake", 0), Start = FindMethod(t, "Start", 0), Update = FindMethod(t, "Update", 0),
                    LateUpdate = FindMethod(t, "LateUpdate", 0), FixedUpdate = FindMethod(t, "FixedUpdate", 0),
                    OnEnable = FindMethod(t, "OnEnable", 0), OnDisable = FindMethod(t, "OnDisable", 0), OnDestroy = FindMethod(t, "OnDestroy", 0),
                    Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                s_Infos[t] = info;
                return info;
            }
        }

        static (bool update, bool fixedUpdate) EngineHooks(Type t)
        {
            lock (s_EngineHooks)
            {
                if (s_EngineHooks.TryGetValue(t, out var h)) return h;
                bool Over(string n) => t.GetMethod(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).DeclaringType != typeof(Component);
                h = (Over(nameof(Component.EngineUpdate)), Over(nameof(Component.EngineFixedUpdate)));
                s_EngineHooks[t] = h;
                return h;
            }
        }

        internal static object Call(Component target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        static void Guard(Action a, Object context)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e, context); }
        }

        internal static bool CallMessage(MonoBehaviour mb, string name, object value)
        {
            var m = FindMethod(mb.GetType(), name, 1);
            if (m != null) { Call(mb, m, new[] { value }); return true; }
            m = FindMethod(mb.GetType(), name, 0);
            if (m != null) { Call(mb, m); return true; }
            return false;
        }

        // ---------------- creation ----------------
        internal static Component CreateComponent(Type t, GameObject go)
        {
            var prev = s_Constructing;
            s_Constructing = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(t, true); }
            finally { s_Constructing = prev; }
            c.m_GameObject = go;
            if (c is MonoBehaviour mb) mb.m_Info = Info(t);
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            if (go == null || go.m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.m_Transform)) return null;
                return ReplaceTransform(go, type);
            }
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null)
            {
                foreach (var existing in go.m_Components)
                    if (!existing.m_Destroyed && existing.GetType() == type)
                    {
                        Debug.LogWarning("The component " + type.Name + " can't be added because " + go.name + " already contains the same component.");
                        return null;
                    }
            }
            // Only m_Type0 is read here, so at most one required component is added per
            // RequireComponent attribute, while Unity adds each of the up to three types that the
            // attribute names.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && go.GetComponent(rc.m_Type0) == null) AddComponent(go, rc.m_Type0, lifecycle);

            var c = CreateComponent(type, go);
            go.m_Components.Add(c);
            SceneRegistry.Register(c);
            if (lifecycle && go.activeInHierarchy) Awaken(c);
            return c;
        }

        static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.m_Transform;
            var t = (Transform)CreateComponent(type, go);
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            var sib = old.SiblingList();
            int i = sib.IndexOf(old);
            if (i >= 0) sib[i] = t; else sib.Add(t);
            foreach (var ch in old.m_Children) { ch.m_Parent = t; t.m_Children.Add(ch); }
            old.m_Children.Clear();
            old.m_Destroyed = true;
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.m_Transform = t;
            SceneRegistry.Register(t);
            if (go.activeInHierarchy) Awaken(t);
            return t;
        }

        /// First activation of one component on an active object: Awake (scripts) then enable.
        static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (!mb.m_Awoken) { mb.m_Awoken = true; Call(mb, mb.m_Info.Awake); }
                if (mb.m_Enabled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) EnableComponent(mb);
            }
            else if (c is Behaviour b) { if (b.m_Enabled) EnableComponent(b); }
            else EnableComponent(c);
        }

        internal static void EnableComponent(Component c)
        {
            if (c.m_RuntimeEnabled || c.m_Destroyed) return;
            c.m_RuntimeEnabled = true;
            if (c is MonoBehaviour mb)
            {
                Call(mb, mb.m_Info.OnEnable);
                if (!mb.m_Started && !mb.m_StartQueued && !mb.m_Destroyed) { mb.m_StartQueued = true; s_PendingStart.Add(mb); }
            }
            if (!c.m_Destroyed) Guard(c.EngineOnEnable, c);
        }

        internal static void DisableComponent(Component c)
        {
            if (!c.m_RuntimeEnabled) return;
            c.m_RuntimeEnabled = false;
            if (c is MonoBehaviour mb) Call(mb, mb.m_Info.OnDisable);
            Guard(c.EngineOnDisable, c);
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c.m_Destroyed || c.m_GameObject != go) continue;
                Awaken(c);
            }
            foreach (var ch in go.m_Transform.m_Children.ToArray())
                if (!ch.m_Destroyed && ch.m_GameObject.m_ActiveSelf && go.activeInHierarchy) Activate(ch.m_GameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                DisableComponent(c);
                if (c is MonoBehaviour mb) foreach (var co in mb.m_Coroutines.ToArray()) CoreCoroutines.Stop(co);
            }
            foreach (var ch in go.m_Transform.m_Children.ToArray())
                if (!ch.m_Destroyed && ch.m_GameObject.m_ActiveSelf) Deactivate(ch.m_GameObject);
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(go.m_Transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t.m_Destroyed) continue;
                yield return t.m_GameObject;
                for (int i = t.m_Children.Count - 1; i >= 0; i--)
                {
                    var ch = t.m_Children[i];
                    if (includeInactive || ch.m_GameObject.m_ActiveSelf) stack.Push(ch);
                }
            }
        }

        // ---------------- destroy ----------------
        static readonly List<(Object obj, double due)> s_DestroyQueue = new List<(Object, double)>();

        internal static void QueueDestroy(Object obj, float t)
        {
            lock (s_DestroyQueue) s_DestroyQueue.Add((obj, t > 0 ? Time.timeAsDouble + t : double.NegativeInfinity));
        }

        internal static void ProcessDestroyQueue()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                List<Object> due = new List<Object>();
                lock (s_DestroyQueue)
                {
                    double now = Time.timeAsDouble;
                    for (int i = 0; i < s_DestroyQueue.Count; i++)
                        if (s_DestroyQueue[i].due <= now) { due.Add(s_DestroyQueue[i].obj); s_DestroyQueue.RemoveAt(i); i--; }
                }
                if (due.Count == 0) return;
                foreach (var o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c: DestroyComponent(c); break;
                default: obj.m_Destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroying) return;
            var all = Subtree(go, true).ToList();
            foreach (var g in all) g.m_Destroying = true;
            if (go.activeInHierarchy) Deactivate(go);
            // OnDestroy runs while every object of the tree is still alive, as under the engine.
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray()) NotifyDestroy(c);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components) { c.m_Destroyed = true; RemoveFromLists(c); }
                g.m_Destroyed = true;
            }
            var tr = go.m_Transform;
            tr.SiblingList().Remove(tr);
        }

        static void NotifyDestroy(Component c)
        {
            if (c.m_Destroyed || c.m_Destroying) return;
            c.m_Destroying = true;
            if (c is MonoBehaviour mb)
            {
                foreach (var co in mb.m_Coroutines.ToArray()) CoreCoroutines.Stop(co);
                CoreInvokes.Cancel(mb, null);
                if (mb.m_Awoken) Call(mb, mb.m_Info.OnDestroy);
            }
            Guard(c.EngineOnDestroy, c);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroying) return;
            DisableComponent(c);
            NotifyDestroy(c);
            c.m_Destroyed = true;
            RemoveFromLists(c);
            c.m_GameObject?.m_Components.Remove(c);
        }

        // ---------------- update lists ----------------
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_Scripts = new List<MonoBehaviour>();
        static readonly List<Component> s_EngineUpdate = new List<Component>(), s_EngineFixed = new List<Component>();
        static MonoBehaviour[] s_ScriptSnapshot;
        static Component[] s_EngineUpdateSnapshot, s_EngineFixedSnapshot;
        static long s_Seq;
        static readonly Dictionary<MonoBehaviour, long> s_SeqOf = new Dictionary<MonoBehaviour, long>();

        internal static void AddToLists(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                var info = mb.m_Info;
                if (info.Update != null || info.LateUpdate != null || info.FixedUpdate != null)
                {
                    s_SeqOf[mb] = s_Seq++;
                    int i = s_Scripts.Count;
                    while (i > 0 && s_Scripts[i - 1].m_Info.Order > info.Order) i--;
                    s_Scripts.Insert(i, mb);
                    s_ScriptSnapshot = null;
                }
            }
            var h = EngineHooks(c.GetType());
            if (h.update) { s_EngineUpdate.Add(c); s_EngineUpdateSnapshot = null; }
            if (h.fixedUpdate) { s_EngineFixed.Add(c); s_EngineFixedSnapshot = null; }
        }

        static void RemoveFromLists(Component c)
        {
            if (c is MonoBehaviour mb && s_SeqOf.Remove(mb)) { s_Scripts.Remove(mb); s_ScriptSnapshot = null; }
            if (s_EngineUpdate.Remove(c)) s_EngineUpdateSnapshot = null;
            if (s_EngineFixed.Remove(c)) s_EngineFixedSnapshot = null;
        }

        internal static void RunPendingStarts()
        {
            for (int guard = 0; guard < 64 && s_PendingStart.Count > 0; guard++)
            {
                var batch = s_PendingStart.OrderBy(m => m.m_Info.Order).ToArray();
                s_PendingStart.Clear();
                foreach (var mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_RuntimeEnabled) continue;
                    mb.m_Started = true;
                    var r = Call(mb, mb.m_Info.Start);
                    if (r is IEnumerator e && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) CoreCoroutines.Start(mb, e);
                }
            }
        }

        static bool Ready(MonoBehaviour mb) => mb.m_Started && mb.m_RuntimeEnabled && !mb.m_Destroyed;

        internal static void RunUpdate()
        {
            foreach (var mb in s_ScriptSnapshot ??= s_Scripts.ToArray()) if (mb.m_Info.Update != null && Ready(mb)) Call(mb, mb.m_Info.Update);
            foreach (var c in s_EngineUpdateSnapshot ??= s_EngineUpdate.ToArray())
                if (!c.m_Destroyed && c.m_RuntimeEnabled) Guard(c.EngineUpdate, c);
        }

        internal static void RunLateUpdate()
        {
            foreach (var mb in s_ScriptSnapshot ??= s_Scripts.ToArray()) if (mb.m_Info.LateUpdate != null && Ready(mb)) Call(mb, mb.m_Info.LateUpdate);
        }

        internal static void RunFixedUpdate()
        {
            foreach (var mb in s_ScriptSnapshot ??= s_Scripts.ToArray()) if (mb.m_Info.FixedUpdate != null && Ready(mb)) Call(mb, mb.m_Info.FixedUpdate);
            foreach (var c in s_EngineFixedSnapshot ??= s_EngineFixed.ToArray())
                if (!c.m_Destroyed && c.m_RuntimeEnabled) Guard(c.EngineFixedUpdate, c);
        }

        internal static void ForEachScript(string message, object arg)
        {
            foreach (var c in SceneRegistry.AllComponents().ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken) CallMessage(mb, message, arg);
        }

        internal static void ResetAll()
        {
            lock (s_DestroyQueue) s_DestroyQueue.Clear();
            s_PendingStart.Clear(); s_Scripts.Clear(); s_SeqOf.Clear(); s_EngineUpdate.Clear(); s_EngineFixed.Clear();
            s_ScriptSnapshot = null; s_EngineUpdateSnapshot = null; s_EngineFixedSnapshot = null;
        }
    }

    internal static class CoreCoroutines
    {
        // Wait kinds.
        const int kNextFrame = 0, kSeconds = 1, kEndOfFrame = 2, kFixed = 3, kCoroutine = 4, kAsync = 5;
        static readonly List<Coroutine> s_All = new List<Coroutine>();
        internal static int s_FixedSteps;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            owner.m_Coroutines.Add(co);
            s_All.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Owner?.m_Coroutines.Remove(co);
        }

        static void Step(Coroutine co)
        {
            for (int guard = 0; guard < 100000; guard++)
            {
                if (co.m_Done) return;
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Stop(co); return; }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Stop(co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case null: Wait(co, kNextFrame); return;
                    case WaitForSeconds w: co.m_WaitUntil = Time.timeAsDouble + w.m_Seconds; Wait(co, kSeconds); return;
                    case WaitForEndOfFrame _: Wait(co, kEndOfFrame); return;
                    case WaitForFixedUpdate _: Wait(co, kFixed); co.m_ReadyFrame = s_FixedSteps + 1; return;
                    case Coroutine c: if (c.m_Done) continue; co.m_WaitOn = c; Wait(co, kCoroutine); return;
                    case AsyncOperation a: if (a.isDone) continue; co.m_WaitOn = a; Wait(co, kAsync); return;
                    case IEnumerator e: co.m_Stack.Push(e); continue;
                    default: Wait(co, kNextFrame); return;
                }
            }
        }

        static void Wait(Coroutine co, int kind) { co.m_WaitKind = kind; co.m_ReadyFrame = Time.frameCount + 1; co.m_WaitOn = kind >= kCoroutine ? co.m_WaitOn : null; }

        static bool Due(Coroutine co, int phase)
        {
            switch (co.m_WaitKind)
            {
                case kNextFrame: return phase == 0 && Time.frameCount >= co.m_ReadyFrame;
                case kSeconds: return phase == 0 && Time.frameCount >= co.m_ReadyFrame && Time.timeAsDouble >= co.m_WaitUntil;
                case kEndOfFrame: return phase == 1;
                case kFixed: return phase == 2 && s_FixedSteps >= co.m_ReadyFrame;
                case kCoroutine: return phase == 0 && ((Coroutine)co.m_WaitOn).m_Done;
                case kAsync: return phase == 0 && ((AsyncOperation)co.m_WaitOn).isDone;
            }
            return false;
        }

        /// phase 0: after Update; 1: end of frame; 2: after a fixed step.
        internal static void Run(int phase)
        {
            int n = s_All.Count;
            for (int i = 0; i < n && i < s_All.Count; i++)
            {
                var co = s_All[i];
                if (co.m_Done || !Due(co, phase)) continue;
                var o = co.m_Owner;
                if (o == null || !o.m_GameObject.activeInHierarchy) { Stop(co); continue; }
                co.m_WaitOn = null;
                Step(co);
            }
            s_All.RemoveAll(c => c.m_Done);
        }

        internal static void ResetAll() { s_All.Clear(); s_FixedSteps = 0; }
    }

    internal static class CoreInvokes
    {
        sealed class Entry { public MonoBehaviour mb; public string name; public double due; public float repeat; }
        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour mb, string name, float time, float repeat)
            => s_Entries.Add(new Entry { mb = mb, name = name, due = Time.timeAsDouble + Math.Max(0f, time), repeat = repeat });
        internal static void Cancel(MonoBehaviour mb, string name) => s_Entries.RemoveAll(e => e.mb == (object)mb && (name == null || e.name == name));

        internal static void Run()
        {
            double now = Time.timeAsDouble;
            foreach (var e in s_Entries.ToArray())
            {
                if (!s_Entries.Contains(e) || e.due > now) continue;
                if (e.mb.m_Destroyed) { s_Entries.Remove(e); continue; }
                if (e.repeat > 0) e.due += e.repeat; else if (e.repeat == 0) e.due = now; else s_Entries.Remove(e);
                var m = CoreLifecycle.FindMethod(e.mb.GetType(), e.name, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + e.mb.GetType().Name + "." + e.name + " couldn't be called.");
                else CoreLifecycle.Call(e.mb, m);
            }
        }

        internal static void ResetAll() => s_Entries.Clear();
    }
}

namespace UnityEngine
{
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
