// Stand-in for the Unity engine: the host API (Boot, RunInitializers, Frame, Reset), the live object registry
// and the main-thread SynchronizationContext that runs `await` continuations inside the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        public static bool QuitRequested;
        public static int ExitCode;
        /// Every URL given to Application.OpenURL, in order.
        public static readonly List<string> OpenedUrls = new List<string>();
        public static string[] CommandLine { get; private set; } = new string[0];

        internal static readonly MainThreadContext s_Context = new MainThreadContext();
        internal static int s_MainThread = Thread.CurrentThread.ManagedThreadId;
        internal static bool s_InFrame;

        public static void Boot(string[] commandLine, string persistentDataPath, string projectRoot)
        {
            CommandLine = commandLine ?? new string[0];
            string root = Path.GetFullPath(string.IsNullOrEmpty(projectRoot) ? Directory.GetCurrentDirectory() : projectRoot);
            Application.s_DataPath = Path.Combine(root, "Assets").Replace('\\', '/');
            if (!string.IsNullOrEmpty(persistentDataPath))
            {
                Application.s_PersistentDataPath = Path.GetFullPath(persistentDataPath).Replace('\\', '/');
                Directory.CreateDirectory(Application.s_PersistentDataPath);
            }
            PlayerPrefs.Invalidate();
            s_MainThread = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        public static void RunInitializers(Assembly game, RuntimeInitializeLoadType type)
        {
            var prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            try
            {
                Type[] types;
                try { types = game.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != type || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
            }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }

        public static void Frame(float deltaSeconds)
        {
            var prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_MainThread = Thread.CurrentThread.ManagedThreadId; // the thread that runs frames is the main thread
            s_InFrame = true;
            try
            {
                Time.BeginFrame(deltaSeconds);
                CoreLifecycle.RunPendingStarts();
                // Fixed steps up to the new scaled time.
                float fdt = Time.fixedDeltaTime;
                while (fdt > 0 && Time.s_FixedTime + fdt <= Time.s_Time + 1e-7)
                {
                    Time.s_FixedTime += fdt;
                    Time.s_InFixed = true;
                    try
                    {
                        CoreLifecycle.RunPendingStarts();
                        CoreLifecycle.RunFixedUpdate();
                        try { Physics.Simulate(fdt); } catch (Exception e) { Debug.LogException(e); }
                        CoreCoroutines.s_FixedSteps++;
                        CoreCoroutines.Run(2);
                    }
                    finally { Time.s_InFixed = false; }
                }
                CoreLifecycle.RunPendingStarts();
                CoreLifecycle.RunUpdate();
                CoreInvokes.Run();
                CoreCoroutines.Run(0);
                s_Context.Pump();
                CoreLifecycle.RunLateUpdate();
                CoreLifecycle.ProcessDestroyQueue();
                CoreCoroutines.Run(1);
                CoreLifecycle.ProcessDestroyQueue();
                SceneRegistry.Compact();
            }
            finally
            {
                s_InFrame = false;
                try { InputState.EndFrame(); } catch (Exception e) { Debug.LogException(e); }
                SynchronizationContext.SetSynchronizationContext(prev);
            }
        }

        /// What the engine does when the player ends: OnApplicationQuit on scripts, Application.quitting, PlayerPrefs saved.
        public static void Shutdown()
        {
            CoreLifecycle.ForEachScript("OnApplicationQuit", null);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
        }

        /// What the engine does when the host pauses or resumes the player: OnApplicationPause on scripts.
        public static void Pause(bool paused) => CoreLifecycle.ForEachScript("OnApplicationPause", paused);

        /// Destroys every object and resets time, input and the registries, so a test can start fresh.
        public static void Reset()
        {
            s_MainThread = Thread.CurrentThread.ManagedThreadId;
            foreach (var go in SceneRegistry.s_Roots.ToArray())
                try { CoreLifecycle.DestroyNow(go.gameObject); } catch (Exception e) { Console.WriteLine(e); }
            foreach (var go in SceneRegistry.GameObjects.ToArray())
                try { CoreLifecycle.DestroyNow(go); } catch (Exception e) { Console.WriteLine(e); }
            SceneRegistry.Clear();
            CoreLifecycle.ResetAll();
            CoreCoroutines.ResetAll();
            CoreInvokes.ResetAll();
            Time.ResetAll();
            Random.InitState(Random.kDefaultSeed);
            Resources.ClearCache();
            PlayerPrefs.Invalidate();
            Screen.ResetAll();
            Debug.unityLogger.filterLogType = LogType.Log;
            Debug.unityLogger.logEnabled = true;
            QuitRequested = false;
            ExitCode = 0;
            OpenedUrls.Clear();
            s_Context.Clear();
            try { InputState.Reset(); } catch (Exception e) { Console.WriteLine(e); }
            // Every other owner's static state: internal static parameterless ResetAll()/ResetState() methods.
            foreach (var t in typeof(Engine).Assembly.GetTypes())
            {
                if (t == typeof(Time) || t == typeof(Screen) || t.Namespace == "UnityEngine.StandIn" || t.ContainsGenericParameters) continue;
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((m.Name == "ResetAll" || m.Name == "ResetState") && m.GetParameters().Length == 0 && m.ReturnType == typeof(void))
                        try { m.Invoke(null, null); } catch (Exception e) { Console.WriteLine(e.InnerException ?? e); }
            }
        }
    }

    /// Live objects in creation order. Components&lt;T&gt; includes inactive objects and disabled components.
    internal static class SceneRegistry
    {
        internal static readonly List<Transform> s_Roots = new List<Transform>();
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Component> s_Components = new List<Component>();

        internal static void Register(GameObject go) { s_GameObjects.Add(go); s_Roots.Add(go.m_Transform); }
        internal static void Register(Component c) { s_Components.Add(c); CoreLifecycle.AddToLists(c); }

        public static IEnumerable<GameObject> GameObjects
        {
            get { for (int i = 0; i < s_GameObjects.Count; i++) if (!s_GameObjects[i].m_Destroyed) yield return s_GameObjects[i]; }
        }
        public static IEnumerable<T> Components<T>() where T : Component
        {
            for (int i = 0; i < s_Components.Count; i++) if (!s_Components[i].m_Destroyed && s_Components[i] is T t) yield return t;
        }
        internal static IEnumerable<Component> AllComponents() => Components<Component>();
        internal static IEnumerable<Object> Assets() { yield break; }

        internal static void Compact()
        {
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Components.RemoveAll(c => c.m_Destroyed);
        }
        internal static void Clear() { s_Roots.Clear(); s_GameObjects.Clear(); s_Components.Clear(); }
    }

    /// Unity-like main-thread context: Post queues work that Engine.Frame runs once per frame.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback d, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == Engine.s_MainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            m_Queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
            done.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;

        internal void Pump()
        {
            var prev = Current;
            SetSynchronizationContext(this);
            try
            {
                int n = m_Queue.Count;
                while (n-- > 0 && m_Queue.TryDequeue(out var w))
                {
                    try { w.d(w.state); } catch (Exception e) { Debug.LogException(e); }
                }
            }
            finally { SetSynchronizationContext(prev); }
        }
        internal void Clear() { while (m_Queue.TryDequeue(out _)) { } }
    }
}
