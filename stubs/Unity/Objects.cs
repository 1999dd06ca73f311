// Stand-in for Unity: the objects part of the engine surface the game calls (UnityEngine and its packages can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public static partial class Application
    {
        internal static volatile bool quit;
        internal static int exitCode;
        /// <summary>
        /// In this stub both flags are fixed: isPlaying is always true and isEditor always false,
        /// whereas Unity reports whether the editor or a built player is running and whether play
        /// mode is on.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; internal set; }
        /// <summary>
        /// Each read creates the folder under the user's local application data and returns its
        /// full path. Unity's path instead depends on the platform and on the company and product
        /// names.
        /// </summary>
        public static string persistentDataPath => Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Glade")).FullName;
        /// <summary>
        /// Here Quit only stores the code and raises the quit flag. Unity's Quit ends the player,
        /// and in the editor it is ignored.
        /// </summary>
        public static void Quit(int exitCode) { Application.exitCode = exitCode; quit = true; }
        public static event Action quitting;
        internal static void Quitting() => quitting?.Invoke();
        internal static void Reset() { quit = false; exitCode = 0; quitting = null; isBatchMode = false; }
    }
    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>Whether a coroutine that yields this may go on; a subclass says when its work is done.</summary>
        internal virtual bool isDone => true;
    }
    public partial class Behaviour : Component
    {
        internal bool on = true, awoken, live, started;
        internal int order;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                if (value) Host.Enable(this);
                else Host.Disable(this, false);
            }
        }
        public bool isActiveAndEnabled => live;
    }
    public partial class Component : Object
    {
        /// <summary>Every type of component made so far: a search for a type that none of them is skips the scene.</summary>
        static readonly HashSet<Type> kinds = new();
        internal GameObject go;
        public Component() { kinds.Add(GetType()); }
        internal static bool Made(Type type) => kinds.Any(type.IsAssignableFrom);
        public Transform transform => go.tr;
        public GameObject gameObject => go;
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = go.GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = go.tr; t is not null; t = t.above)
                if (t.go.activeInHierarchy && t.go.GetComponent<T>() is T found) return found;
            return default;
        }
        public T[] GetComponents<T>() => go.components.OfType<T>().ToArray();
        /// <summary>
        /// In this stub any string is compared as is. Unity reports an error for a tag that isn't
        /// defined in the project.
        /// </summary>
        public bool CompareTag(string tag) => go.tag == tag;
    }
    /// <summary>A running coroutine: its stack of nested routines and what it waits for.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new();
        internal readonly MonoBehaviour owner;
        internal bool done;
        object wait;
        double due;
        int frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
            Step();
        }

        /// <summary>Whether it goes on in this pass: after Update for a frame's wait, before FixedUpdate for the rest.</summary>
        internal bool Ready(bool afterUpdate) => wait switch
        {
            WaitForSeconds => !afterUpdate && Time.now >= due,
            AsyncOperation operation => !afterUpdate && operation.isDone,
            Coroutine other => !afterUpdate && other.done,
            _ => afterUpdate && frame < Time.frame,
        };

        internal void Step()
        {
            try
            {
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    wait = top.Current;
                    frame = Time.frame;
                    if (wait is WaitForSeconds seconds) due = Time.now + seconds.seconds;
                    return;
                }
            }
            catch (Exception e) { Debug.LogError(e); }
            done = true;
        }
    }
    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
    public enum CursorLockMode
    {
        None=0,
        Locked=1,
    }
    public static partial class Debug
    {
        /// <summary>
        /// Messages go to standard output, and warnings and errors to standard error, with no stack
        /// trace or context object. Unity writes them to its own log and console.
        /// </summary>
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
    public partial class DefaultExecutionOrder : Attribute
    {
        internal readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    public sealed partial class ExecuteAlways : Attribute
    {
    }
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Transform tr;
        internal bool self = true, kept;
        internal string tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Host.roots.Add(tr);
            foreach (var type in components) AddComponent(type);
        }
        public Transform transform => tr;
        public GameObject gameObject => this;
        /// <summary>
        /// In this stub any integer is kept. Unity accepts only layers 0 to 31 and logs an error
        /// for others.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => self;
        internal bool activeInHierarchy => self && (tr.above is null || tr.above.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = activeInHierarchy;
            self = value;
            Host.Activation(this, was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) && tr is not RectTransform ? tr.ToRect() : tr;
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(need.type.IsInstanceOfType)) AddComponent(need.type);
            var added = Attach(type);
            if (added is Behaviour behaviour && activeInHierarchy) Host.Wake(behaviour);
            return added;
        }
        /// <summary>Puts a new component of the type on the object, without its messages.</summary>
        internal Component Attach(Type type)
        {
            var added = (Component)Activator.CreateInstance(type, true);
            added.go = this;
            components.Add(added);
            if (added is Behaviour behaviour) Host.Register(behaviour);
            return added;
        }
        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        internal T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();
        /// <summary>The object and its descendants depth first, leaving out inactive ones unless asked.</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive) => includeInactive || activeInHierarchy ? Branch(includeInactive) : Enumerable.Empty<GameObject>();
        /// <summary>The object and its descendants depth first, skipping those set inactive themselves (and theirs) unless all.</summary>
        internal List<GameObject> Branch(bool all)
        {
            var found = new List<GameObject>();
            void Walk(GameObject g)
            {
                found.Add(g);
                foreach (var child in g.tr.children) if (all || child.go.self) Walk(child.go);
            }
            Walk(this);
            return found;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var made = new GameObject(type.ToString());
            var size = type == PrimitiveType.Capsule ? new Vector3(1, 2, 1) : new Vector3(1, 1, 1);
            // In this stub the primitive's mesh has only a name and bounds (1×2×1 for a capsule,
            // 1×1×1 otherwise) and no vertices. Unity builds the real primitive mesh.
            made.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(new Vector3(0, 0, 0), size) };
            made.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };   // the pipeline's default, as Unity gives
            if (type == PrimitiveType.Sphere) made.AddComponent<SphereCollider>().radius = 0.5f;
            else if (type == PrimitiveType.Cube) made.AddComponent<BoxCollider>().size = size;
            else
            {
                var capsule = made.AddComponent<CapsuleCollider>();
                capsule.radius = 0.5f;
                capsule.height = 2;
                capsule.direction = 1;
            }
            return made;
        }
    }
    public partial class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header) { }
    }
    [Flags] public enum HideFlags
    {
        HideInHierarchy=1,
        DontSave=52,
    }
    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var started = new Coroutine(this, routine);
            Host.routines.Add(started);
            return started;
        }
    }
    public partial class Object
    {
        internal bool destroyed;
        string title;
        public string name
        {
            get => this is Component c ? c.go.name : title;
            set { if (this is Component c) c.go.name = value; else title = value; }
        }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => $"{name} ({GetType().FullName})";
        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t) => Host.doomed.Add((obj, Time.now + t));
        public static void DestroyImmediate(Object obj) => Host.DestroyNow(obj);
        /// <summary>
        /// In this stub any object is marked, child or root. Unity keeps only root objects and
        /// warns about others.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => (target is Component c ? c.go : (GameObject)target).kept = true;
        public static T FindAnyObjectByType<T>() where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(GameObject)) && !Component.Made(typeof(T))) return null;
            foreach (var root in Host.roots)
                foreach (var g in root.go.Tree(false))
                {
                    if (g is T self) return self;
                    foreach (var c in g.components) if (c is T found) return found;
                }
            return null;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component c ? c.go : original as GameObject;
            var map = new Dictionary<Object, Object>();
            var clone = Copy(source, null, map);
            clone.name = source.name + "(Clone)";
            foreach (var (from, to) in map) if (from is Component && from is not Transform) CopyFields(from, to, map);
            clone.tr.SetParent(parent, false);
            if (worldPositionStays)
            {
                clone.tr.SetPositionAndRotation(source.tr.position, source.tr.rotation);
                clone.tr.localScale = parent is null ? source.tr.lossyScale : Transform.Div(source.tr.lossyScale, parent.lossyScale);
            }
            clone.self = source.self;
            Host.Activation(clone, false);
            return (T)map[original];
        }

        /// <summary>Builds the copy of one object and its children, inactive at the root, with its components' types only.</summary>
        static GameObject Copy(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name, from.tr is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            to.self = parent is not null && from.self;
            to.layer = from.layer;
            to.tag = from.tag;
            to.hideFlags = from.hideFlags;
            map[from] = to;
            map[from.tr] = to.tr;
            to.tr.SetParent(parent, false);
            to.tr.CopyPose(from.tr);
            foreach (var c in from.components)
                if (c is not Transform) map[c] = to.Attach(c.GetType());
            foreach (var child in from.tr.children) Copy(child.go, to.tr, map);
            return to;
        }

        /// <summary>Copies what the engine would: an engine component's state, a script's serialized fields (public or [SerializeField]), references into the copied tree turned to the copies.</summary>
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).on = b.on;
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Serializable(f.FieldType)
                        && (t.Assembly == typeof(Object).Assembly || f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, Dup(f.GetValue(from), map));
        }

        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.Assembly == typeof(Object).Assembly
            || t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            || t.IsDefined(typeof(SerializableAttribute)) && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly;

        static object Dup(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a when a.Rank == 1:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(Dup(a.GetValue(i), map), i);
                    return array;
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var items = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) items.Add(Dup(item, map));
                    return items;
                case not null when value.GetType() is { IsClass: true } t && t.IsDefined(typeof(SerializableAttribute)) && value is not string && value is not Delegate
                        && t.Assembly != typeof(object).Assembly && t.Assembly != typeof(Object).Assembly:
                    var made = Activator.CreateInstance(t, true);
                    CopyFields(value, made, map);
                    return made;
                default:
                    return value;
            }
        }

        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
    }
    public enum PrimitiveType
    {
        Sphere=0,
        Capsule=1,
        Cube=3,
    }
    public abstract partial class PropertyAttribute : Attribute
    {
    }
    public sealed partial class RangeAttribute : PropertyAttribute
    {
        public RangeAttribute(float min, float max) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }
    public static partial class Resources
    {
        /// <summary>No assets are shipped with the stand-in, so nothing is found.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }
    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration=4,
    }
    public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
    public static partial class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920×1080 unless internal code sets it. Unity reports the
        /// real display or window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
    public partial class ScriptableObject : Object
    {
    }
    public sealed partial class SerializeField : Attribute
    {
    }
    public static partial class Time
    {
        internal static double now;
        internal static int frame;
        internal static Stopwatch clock = Stopwatch.StartNew();
        public static float time => (float)now;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)now;
        /// <summary>
        /// No time scale exists here, so scaled and unscaled time and delta are always equal. In
        /// Unity they differ whenever timeScale is not 1.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }
    public partial class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip) { }
    }
    public partial class TrackedReference
    {
    }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public partial class YieldInstruction
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
    }
    public partial struct Scene
    {
        /// <summary>
        /// In this stub the scene value is ignored: every root not marked by DontDestroyOnLoad is
        /// returned. Unity returns only the roots of that scene.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Host.roots.Where(t => !t.go.kept).Select(t => t.go).ToArray();
    }
    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// In this stub listeners get a default Scene and a default mode. Unity passes the scene
        /// that was loaded and how it was loaded.
        /// </summary>
        internal static void Loaded() => sceneLoaded?.Invoke(default, default);
        internal static void Reset() => sceneLoaded = null;
    }
}
