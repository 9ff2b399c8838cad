// Stand-in for the Unity engine (no registry serves it): the player loop. The runner calls Start once
// and Frame for each frame; it calls the scripts' Awake/OnEnable/Start/Update/LateUpdate/OnGUI/OnDestroy
// in the engine's order, steps coroutines and Invoke calls, and runs await continuations on this thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> AllObjects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<(float At, Object Target)> DelayedDestroy = new List<(float, Object)>();
        internal static readonly List<(float At, float Rate, MonoBehaviour Target, string Method)> Invokes = new List<(float, float, MonoBehaviour, string)>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly MainThreadContext s_Context = new MainThreadContext();

        /// <summary>Every Debug line and engine message, for the runner to print.</summary>
        public static Action<LogType, string> Log;
        /// <summary>Seconds of game time each frame adds.</summary>
        public static float FrameSeconds = 1f / 30f;

        /// <summary>Installs the main-thread context and calls every [RuntimeInitializeOnLoadMethod] of the
        /// given assembly, the scene-load ones last, as the engine does after the first scene loads.</summary>
        public static void Start(Assembly game)
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null)
                .OrderBy(x => x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0);
            foreach (var (m, _) in methods) m.Invoke(null, null);
        }

        /// <summary>One frame: Start for new scripts, Update, coroutines, LateUpdate, the IMGUI passes
        /// (a Layout and a Repaint, plus one for each queued input event), then end-of-frame destroys.</summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            // Each frame advances by the fixed FrameSeconds scaled by timeScale, not by the real
            // time that passed, which Unity measures.
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.time += Time.deltaTime;
            Time.unscaledTime += FrameSeconds;
            Time.frameCount++;
            Input.BeginFrame();
            s_Context.Pump();

            foreach (var mb in Live()) if (!mb.m_Started) { mb.m_Started = true; Call(mb, "Start"); }
            foreach (var mb in Live()) Call(mb, "Update");
            foreach (var inv in Invokes.ToArray())
            {
                if (inv.At > Time.time) continue;
                Invokes.Remove(inv);
                if (!inv.Target) continue;
                if (inv.Rate > 0) Invokes.Add((inv.At + inv.Rate, inv.Rate, inv.Target, inv.Method));
                Call(inv.Target, inv.Method);
            }
            foreach (var mb in Live()) foreach (var co in mb.m_Coroutines.ToArray()) Step(co);
            foreach (var mb in Live()) Call(mb, "LateUpdate");
            s_Context.Pump();

            GUI.RunPasses(() => { foreach (var mb in Live()) Call(mb, "OnGUI"); });

            foreach (var d in DelayedDestroy.ToArray())
                if (d.At <= Time.time) { DelayedDestroy.Remove(d); PendingDestroy.Add(d.Target); }
            foreach (var o in PendingDestroy.ToArray()) Object.DestroyImmediate(o);
            PendingDestroy.Clear();
            Input.EndFrame();
        }

        /// <summary>Ends the game: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var mb in Live()) Call(mb, "OnApplicationQuit");
            foreach (var go in AllObjects.ToArray()) if (go && go.transform.parent == null) Object.DestroyImmediate(go);
        }

        static MonoBehaviour[] Live() => s_Behaviours.Where(mb => mb && mb.isActiveAndEnabled).ToArray();

        internal static void Added(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            mb.m_Awoken = true;
            Call(mb, "Awake");
            if (mb && mb.enabled) Call(mb, "OnEnable");
        }

        internal static void Removed(MonoBehaviour mb)
        {
            if (mb.isActiveAndEnabled) Call(mb, "OnDisable");
            if (mb.m_Awoken) Call(mb, "OnDestroy");
            mb.m_Coroutines.Clear();
            s_Behaviours.Remove(mb);
            Invokes.RemoveAll(i => i.Target == mb);
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (nowActive && !mb.gameObject.activeInHierarchy) continue;
                if (nowActive && !mb.m_Awoken) { mb.m_Awoken = true; Call(mb, "Awake"); }
                if (mb.enabled) Call(mb, nowActive ? "OnEnable" : "OnDisable");
                if (!nowActive) mb.m_Coroutines.Clear();
            }
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(object target, string method)
        {
            var key = (target.GetType(), method);
            if (!s_Methods.TryGetValue(key, out var m))
            {
                for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Methods[key] = m;
            }
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                if (e.InnerException is ExitGUIException) throw e.InnerException;
                Debug.LogException(e.InnerException);
            }
        }

        internal static void Step(Coroutine co)
        {
            while (!co.Done && co.Stack.Count > 0)
            {
                switch (co.Waiting)
                {
                    case WaitForSeconds w when Time.time < co.WaitUntil: return;
                    case AsyncOperation op when !op.isDone: return;
                    case Coroutine other when !other.Done: return;
                    case CustomYieldInstruction c when c.keepWaiting: return;
                }
                co.Waiting = null;
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Done = true; break; }
                if (!more) { co.Stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case null: co.Waiting = null; return;
                    case WaitForSeconds w: co.Waiting = w; co.WaitUntil = Time.time + w.Seconds; return;
                    case CustomYieldInstruction c: co.Waiting = c; if (c.keepWaiting) return; co.Waiting = null; return;
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    // Any other yielded value only resumes at the next frame's coroutine step,
                    // after Update. Unity instead resumes WaitForEndOfFrame after rendering and
                    // WaitForFixedUpdate after physics.
                    default: co.Waiting = y; return;
                }
            }
            co.Done = true;
            co.Owner?.m_Coroutines.Remove(co);
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                var n = m_Queue.Count;
                while (n-- > 0 && m_Queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal string m_Name;
        internal bool m_Loaded;
        public string name => m_Name;
        public bool IsValid() => m_Name != null;
        public bool isLoaded => m_Loaded;
        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return Host.AllObjects.Where(g => g && g.transform.parent == null && g.m_Scene == self).ToArray();
        }
        public int rootCount => GetRootGameObjects().Length;
        public static bool operator ==(Scene a, Scene b) => a.m_Name == b.m_Name;
        public static bool operator !=(Scene a, Scene b) => a.m_Name != b.m_Name;
        public bool Equals(Scene o) => this == o;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
    }

    // The stand-in holds one built scene, the empty one the game starts in; no other scene can load.
    public static class SceneManager
    {
        static Scene s_Active = new Scene { m_Name = "Main", m_Loaded = true };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => s_Active;
        public static bool SetActiveScene(Scene s) { if (!s.isLoaded) return false; s_Active = s; return true; }
        public static Scene GetSceneByName(string name) => name == s_Active.name ? s_Active : default;
        /// <summary>
        /// The index is ignored and sceneCount is fixed at 1, while Unity returns the scene at that
        /// index among those loaded.
        /// </summary>
        public static Scene GetSceneAt(int i) => s_Active;
        internal static bool IsBuilt(string name) => name == s_Active.name;
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!IsBuilt(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings."); return null; }
            // sceneLoaded is raised at once and no object is destroyed, even in Single mode. Unity
            // unloads the old scene's objects and raises the event when loading completes.
            sceneLoaded?.Invoke(s_Active, mode);
            return new AsyncOperation();
        }
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(name, mode);
        /// <summary>
        /// Unloading does nothing here, while Unity destroys the scene's objects.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene s) => new AsyncOperation();
        public static AsyncOperation UnloadSceneAsync(string name) => new AsyncOperation();
        public static void MoveGameObjectToScene(GameObject go, Scene s) { go.m_Scene = s; }
    }
}
