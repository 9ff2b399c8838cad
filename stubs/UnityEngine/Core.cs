// Stand-in for the Unity engine (no registry serves it): objects, components, the transform hierarchy,
// the frame loop, coroutines, time, settings storage, resources and logging, doing their work for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        readonly int m_Id = ++s_NextId;
        internal bool m_Destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_Id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_Destroyed, bn = ReferenceEquals(b, null) || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && m_Destroyed;
        public override int GetHashCode() => m_Id;
        public override string ToString() => name;

        // Destroy waits for the end of the frame, as the engine does.
        public static void Destroy(Object o) { if (o) Host.PendingDestroy.Add(o); }
        public static void Destroy(Object o, float t) { if (o) Host.DelayedDestroy.Add((Time.time + t, o)); }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives loading another one.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        /// <summary>
        /// Cloning a Component here copies that component alone. The copy stays tied to the same
        /// GameObject and is not in its component list. Unity clones the whole GameObject and
        /// returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// worldPositionStays is ignored: the copy keeps its local position, rotation and scale
        /// under the parent, whereas Unity with true keeps its world placement.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)original.CloneObject(parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = (T)original.CloneObject(null);
            var t = c is GameObject g ? g.transform : (c as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var c = Instantiate(original, position, rotation);
            var t = c is GameObject g ? g.transform : (c as Component)?.transform;
            t?.SetParent(parent, true);
            return c;
        }
        internal virtual Object CloneObject(Transform parent)
        {
            var c = (Object)MemberwiseClone();
            typeof(Object).GetField("m_Id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, ++s_NextId);
            return c;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// mode is ignored here, while Unity sorts the results by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            var list = new List<T>();
            foreach (var go in Host.AllObjects.ToArray())
            {
                if (!go || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.m_Components) if (c && c is T t) list.Add(t);
            }
            return list.ToArray();
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        bool m_Active = true;
        internal Scene m_Scene;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public Scene scene => m_Scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            // A RectTransform among the components takes the place of the plain Transform, as UI objects need.
            var rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            m_Components.Add(transform);
            Host.AllObjects.Add(this);
            foreach (var t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is compared as it is; Unity reports an error for a tag not defined in the
        /// project.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            var before = activeInHierarchy;
            m_Active = value;
            if (before != activeInHierarchy) Host.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked, so a second copy is added where Unity would
        /// refuse it.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (var r in type.GetCustomAttributes<RequireComponent>(true)) if (GetComponent(r.Type) == null) AddComponent(r.Type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            m_Components.Add(c);
            if (c is MonoBehaviour mb) Host.Added(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => m_Components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && !(c is Object o && !o); }
        public T[] GetComponents<T>() => m_Components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.m_Components) if (c && c is T t) list.Add(t);
            foreach (var child in go.transform.m_Children.ToArray()) Collect(child.gameObject, includeInactive, list);
        }
        /// <summary>
        /// includeInactive is ignored: components on inactive objects are returned as well, while
        /// Unity skips them unless it is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }
        /// <summary>
        /// includeInactive is ignored here too, so inactive parents also contribute their
        /// components.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>
        /// options is ignored and no arguments are passed; Unity reports an error under
        /// RequireReceiver when no component has the method.
        /// </summary>
        public void SendMessage(string method, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in m_Components.OfType<MonoBehaviour>().ToArray()) Host.Call(c, method);
        }

        public static GameObject Find(string name) =>
            Host.AllObjects.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) =>
            Host.AllObjects.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Host.AllObjects.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_Components.ToArray()) c.DestroyNow();
            transform.parent?.m_Children.Remove(transform);
            m_Destroyed = true;
            Host.AllObjects.Remove(this);
        }

        internal override Object CloneObject(Transform parent)
        {
            // The copy keeps the original name, while Unity appends (Clone) to the name of an
            // instantiated object.
            var copy = new GameObject(name) { tag = tag, layer = layer };
            copy.m_Active = false;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in m_Components)
            {
                if (c is Transform || !c) continue;
                var cc = (Component)c.CloneObject(null);
                cc.Attach(copy);
                copy.m_Components.Add(cc);
            }
            foreach (var child in transform.m_Children.ToArray())
                child.gameObject.CloneObject(copy.transform);
            copy.m_Active = m_Active;
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) Host.Added(mb);
            return copy;
        }
    }

    public class Component : Object
    {
        GameObject m_GameObject;
        internal void Attach(GameObject go) { m_GameObject = go; }
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, SendMessageOptions o = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(method, o);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour mb) Host.Removed(mb);
            m_Destroyed = true;
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                    Host.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntil;
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Until;
        public WaitForSecondsRealtime(float seconds) { m_Until = Time.realtimeSinceStartup + seconds; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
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

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// progress jumps from 0 to 1 here; Unity reports values in between while loading.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        Action<AsyncOperation> m_Completed;
        // As in the engine, a handler added once the operation is done is called at once.
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else m_Completed += value; } remove { m_Completed -= value; } }
        internal void Complete() { isDone = true; m_Completed?.Invoke(this); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            m_Coroutines.Add(co);
            Host.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; m_Coroutines.Remove(co); } }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_Coroutines.ToArray()) if (co.Stack.Contains(routine)) StopCoroutine(co);
        }
        public void StopAllCoroutines() { foreach (var co in m_Coroutines.ToArray()) StopCoroutine(co); }

        public void Invoke(string method, float delay) => Host.Invokes.Add((Time.time + delay, 0f, this, method));
        public void InvokeRepeating(string method, float delay, float rate) => Host.Invokes.Add((Time.time + delay, rate, this, method));
        public void CancelInvoke() => Host.Invokes.RemoveAll(i => i.Target == this);
        public void CancelInvoke(string method) => Host.Invokes.RemoveAll(i => i.Target == this && i.Method == method);
        public bool IsInvoking(string method) => Host.Invokes.Any(i => i.Target == this && i.Method == method);

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            so.name = t.Name;
            Host.Call(so, "Awake");
            Host.Call(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int min, int max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float h) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public readonly Type Type; public RequireComponent(Type t) { Type = t; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
    /// <summary>
    /// The order is discarded here; Unity uses it to order script callbacks between classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString(), "", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Emit(message?.ToString(), "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Emit(message?.ToString(), "", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Application.Emit(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        /// <summary>
        /// DrawLine and DrawRay draw nothing here; Unity shows them in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
    }

    public enum RuntimePlatform { WindowsPlayer, WindowsEditor, LinuxPlayer, LinuxEditor, OSXPlayer, OSXEditor, Android, IPhonePlayer }
    public enum SystemLanguage { English, Unknown }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        // The runner sets the platform; Android starts the headset path.
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Chess";
        public static string companyName { get; set; } = "";
        public static string identifier { get; set; } = "";
        public static string unityVersion => "stand-in";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string persistentDataPath => PlayerPrefs.Folder;
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static bool QuitRequested { get; private set; }

        public static void Quit() { QuitRequested = true; quitting?.Invoke(); }
        /// <summary>
        /// The exit code is dropped here; Unity hands it to the operating system on exit.
        /// </summary>
        public static void Quit(int code) => Quit();
        /// <summary>
        /// This only logs the address; Unity opens it with the system's handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
        public static bool CanStreamedLevelBeLoaded(string name) => SceneManager.IsBuilt(name);
        internal static void Focus(bool f) => focusChanged?.Invoke(f);

        internal static void Emit(string message, string trace, LogType type)
        {
            Host.Log?.Invoke(type, message);
            logMessageReceivedThreaded?.Invoke(message, trace, type);
            logMessageReceived?.Invoke(message, trace, type);
        }
    }

    public static class Time
    {
        // The host advances game time by each frame's step.
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// There is no smoothing here: smoothDeltaTime equals deltaTime, unlike Unity's averaged
        /// value.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static double timeAsDouble => time;
        /// <summary>
        /// This changes only when unscaledTime is set, so it stays put within a frame; Unity's
        /// reads the clock at each call.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>
        /// This equals time here; Unity's restarts from zero when a scene loads.
        /// </summary>
        public static float timeSinceLevelLoad => time;
    }

    public struct Resolution { public int width, height; }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static float dpi { get; set; } = 96f;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static int sleepTimeout { get; set; }
        public static bool fullScreen { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
    }

    // Kept in a file, so settings last from one start to the next. UNITY_PREFS_DIR chooses the folder.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        internal static string Folder =>
            Environment.GetEnvironmentVariable("UNITY_PREFS_DIR") is string d && d.Length > 0 ? d
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".chess-unity");
        static string FilePath => System.IO.Path.Combine(Folder, "prefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, string>();
                if (System.IO.File.Exists(FilePath))
                    foreach (var line in System.IO.File.ReadAllLines(FilePath))
                    {
                        var tab = line.IndexOf('\t');
                        if (tab > 0) s_Values[line.Substring(0, tab)] = Unescape(line.Substring(tab + 1));
                    }
                return s_Values;
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n");
        static string Unescape(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);

        internal static void Reload() { s_Values = null; }
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : def;
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : def;
        /// <summary>
        /// Every value is kept as text, so GetString on a key set by SetInt or SetFloat gives the
        /// number as text, where Unity gives the default.
        /// </summary>
        public static string GetString(string key, string def = "") => Values.TryGetValue(key, out var v) ? v : def;
        public static void SetInt(string key, int v) => Values[key] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float v) => Values[key] = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static void SetString(string key, string v) => Values[key] = v ?? "";
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        /// <summary>
        /// Within this class only Save writes the file; Unity also writes the values out when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            System.IO.Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "\t" + Escape(kv.Value)));
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    // Loads from the project's Resources folder (UNITY_RESOURCES_DIR, else Resources beside the program):
    // PATH.txt as a TextAsset, PATH.json as a ScriptableObject's fields, and an existing art or sound file
    // (png, wav, ogg, fbx, ...) as a blank placeholder of the asked type.
    public static class Resources
    {
        public static string Folder =>
            Environment.GetEnvironmentVariable("UNITY_RESOURCES_DIR") is string d && d.Length > 0 ? d
            : System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (s_Cache.TryGetValue((path, type), out var hit) && hit) return hit;
            var found = Find(path, type);
            if (found != null) s_Cache[(path, type)] = found;
            return found;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = System.IO.Path.Combine(Folder, path);
            if (!System.IO.Directory.Exists(dir)) return new T[0];
            return System.IO.Directory.GetFiles(dir).Select(f => System.IO.Path.GetFileNameWithoutExtension(f)).Distinct()
                .Select(n => Load<T>(path + "/" + n)).Where(o => o != null).ToArray();
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Placeholder(typeof(T), System.IO.Path.GetFileNameWithoutExtension(path));
        public static void UnloadUnusedAssets() { }

        static Object Find(string path, Type type)
        {
            var stem = System.IO.Path.Combine(Folder, path);
            var dir = System.IO.Path.GetDirectoryName(stem);
            if (!System.IO.Directory.Exists(dir)) return null;
            var files = System.IO.Directory.GetFiles(dir, System.IO.Path.GetFileName(stem) + ".*");
            if (files.Length == 0) return null;
            var json = files.FirstOrDefault(f => f.EndsWith(".json"));
            var txt = files.FirstOrDefault(f => f.EndsWith(".txt"));
            if (typeof(ScriptableObject).IsAssignableFrom(type) && json != null)
            {
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(json), so);
                so.name = System.IO.Path.GetFileName(stem);
                return so;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)) && (txt ?? json) != null)
                return new TextAsset(System.IO.File.ReadAllText(txt ?? json)) { name = System.IO.Path.GetFileName(stem) };
            // With no concrete type asked, an art or sound file gives null here, while Unity
            // returns the asset itself.
            if (type == typeof(Object) || type.IsAbstract) return null;
            return Placeholder(type, System.IO.Path.GetFileName(stem));
        }

        /// <summary>
        /// A placeholder GameObject comes back inactive and is removed from Host.AllObjects, so
        /// searches miss it. An AudioClip has 4410 samples at 44100 Hz, so its length is 0.1 s,
        /// with no sample data. A Sprite wraps a 1 by 1 texture.
        /// </summary>
        static Object Placeholder(Type type, string name)
        {
            Object o;
            if (type == typeof(GameObject))
            {
                var go = new GameObject(name);
                go.SetActive(false);
                Host.AllObjects.Remove(go);
                o = go;
            }
            else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 4410, 1, 44100, false);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            else o = (Object)Activator.CreateInstance(type, true);
            o.name = name;
            return o;
        }
    }

    public static class JsonUtility
    {
        static readonly System.Text.Json.JsonSerializerOptions s_Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object o) => ToJson(o, false);
        /// <summary>
        /// System.Text.Json writes public fields and public properties, so the output differs from
        /// Unity's, which writes public and SerializeField fields but no properties.
        /// </summary>
        public static string ToJson(object o, bool pretty) =>
            System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = pretty });
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, s_Options);
        public static object FromJson(string json, Type t) => System.Text.Json.JsonSerializer.Deserialize(json, t, s_Options);

        // Fields named in the JSON are set; a string given for an engine object field loads that resource.
        public static void FromJsonOverwrite(string json, object target)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Private fields are set whether or not they carry SerializeField; Unity only
                // fills serialized fields.
                var f = target.GetType().GetField(p.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) f.SetValue(target, Read(p.Value, f.FieldType));
            }
        }

        static object Read(System.Text.Json.JsonElement e, Type t)
        {
            if (typeof(Object).IsAssignableFrom(t))
                return e.ValueKind == System.Text.Json.JsonValueKind.String ? Resources.Load(e.GetString(), t) : null;
            if (t.IsArray)
            {
                var et = t.GetElementType();
                var items = e.EnumerateArray().Select(x => Read(x, et)).ToArray();
                var arr = Array.CreateInstance(et, items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (t.IsClass && t != typeof(string) || t.IsValueType && !t.IsPrimitive && !t.IsEnum)
            {
                var o = Activator.CreateInstance(t);
                if (e.ValueKind == System.Text.Json.JsonValueKind.Object) FromJsonOverwrite(e.GetRawText(), o);
                return o;
            }
            return System.Text.Json.JsonSerializer.Deserialize(e.GetRawText(), t, s_Options);
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceModel => "stand-in";
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => Environment.MachineName;
        /// <summary>
        /// This is a fixed figure here, not the machine's memory.
        /// </summary>
        public static int systemMemorySize => 24000;
        public static string graphicsDeviceName => "none";
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
