// Stand-in for Unity: the host calls that do the engine's part, starting the game and running its frames (the player loop), for play/ and for tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>The scene's root transforms, in order.</summary>
        internal static readonly List<Transform> roots = new();
        /// <summary>Every behaviour, in [DefaultExecutionOrder] order, then in the order they were added.</summary>
        internal static readonly List<Behaviour> scripts = new();
        internal static readonly List<Coroutine> routines = new();
        /// <summary>Objects that Destroy was asked for, with the game time they go at.</summary>
        internal static readonly List<(Object obj, double at)> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static readonly MainThread mainThread = new();

        /// <summary>The main thread's context, as Unity's: what an await on the main thread resumes, the frame loop runs there.</summary>
        sealed class MainThread : SynchronizationContext
        {
            readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback call, object state)> posted = new();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            internal void Run()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var p); n--)
                {
                    try { p.call(p.state); }
                    catch (Exception e) { Debug.LogError(e); }
                }
            }
        }

        /// <summary>Starts the engine with the command line (Application's flags), then calls the [RuntimeInitializeOnLoadMethod] methods.</summary>
        public static void Start(params string[] args)
        {
            Application.isBatchMode = args.Contains("-batchmode");
            SynchronizationContext.SetSynchronizationContext(mainThread);
            Assembly.Load("Assembly-CSharp");
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
            foreach (var method in methods) Invoke(method, null, null);
        }

        /// <summary>Raises SceneManager.sceneLoaded, once the scene's objects are in place.</summary>
        public static void SceneLoaded() => SceneManager.Loaded();

        /// <summary>Gives an object its tag, as a scene does (MainCamera marks Camera.main).</summary>
        public static void Tag(GameObject target, string tag) => target.tag = tag;

        /// <summary>Runs one frame that advances game time by deltaTime.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            InputSystem.Devices.Update();
            Time.frame++;
            Time.now += deltaTime;
            Time.deltaTime = deltaTime;
            Starts();
            Resume(false);
            Each("FixedUpdate");
            Physics.Step(deltaTime);
            Starts();
            Each("Update");
            mainThread.Run();
            Resume(true);
            Each("LateUpdate");
            var due = doomed.FindAll(d => d.at <= Time.now);
            doomed.RemoveAll(d => d.at <= Time.now);
            foreach (var (obj, _) in due) DestroyNow(obj);
            scripts.RemoveAll(b => b.destroyed);
            routines.RemoveAll(r => r.done);
        }

        /// <summary>Runs frames paced in real time until the condition holds (true) or the seconds run out or the game quits (false).</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            var clock = Stopwatch.StartNew();
            double last = -1 / 60.0;
            while (!condition())
            {
                double now = clock.Elapsed.TotalSeconds;
                if (Application.quit || now >= seconds) return false;
                Frame((float)Math.Min(now - last, 1 / 3.0));
                last = now;
                int rest = (int)((now + 1 / 60.0 - clock.Elapsed.TotalSeconds) * 1000);
                if (rest > 0) Thread.Sleep(rest);
            }
            return true;
        }

        /// <summary>Runs frames paced in real time until Application.Quit (or a stop signal); returns the exit code.</summary>
        public static int Run()
        {
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            RunUntil(() => false, float.PositiveInfinity);
            foreach (var b in scripts.ToArray()) if (b.live) Call(b, "OnApplicationQuit");
            Application.Quitting();
            foreach (var root in roots.ToArray()) DestroyNow(root.go);
            return Application.exitCode;
        }

        static void Stop(PosixSignalContext context)
        {
            context.Cancel = !Application.quit; // a second signal ends the process at once
            Application.Quit(0);
        }

        /// <summary>Destroys every object and clears the engine's static state, for the next test.</summary>
        public static void Reset()
        {
            foreach (var root in roots.ToArray()) DestroyNow(root.go);
            roots.Clear();
            scripts.Clear();
            routines.Clear();
            doomed.Clear();
            Application.Reset();
            SceneManager.Reset();
            Time.now = Time.frame = 0;
            Time.deltaTime = 0;
            Time.clock.Restart();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (SynchronizationContext.Current == mainThread) SynchronizationContext.SetSynchronizationContext(null);
        }

        /// <summary>Calls the named message (OnTriggerEnter, OnCollisionEnter…) on the object's enabled behaviours.</summary>
        internal static void Send(GameObject target, string method, object argument)
        {
            foreach (var c in target.components.ToArray())
                if (c is Behaviour { live: true } b) Call(b, method, argument);
        }

        /// <summary>Adds a behaviour to the frame loop after those of its order.</summary>
        internal static void Register(Behaviour b)
        {
            b.order = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            int i = scripts.Count;
            while (i > 0 && scripts[i - 1].order > b.order) i--;
            scripts.Insert(i, b);
        }

        /// <summary>Awake the first time its object is active, then OnEnable if enabled.</summary>
        internal static void Wake(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.on && !b.destroyed) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.live) return;
            b.live = true;
            Call(b, "OnEnable");
        }

        /// <summary>OnDisable if it was enabled; its coroutines stop too when its object goes inactive or away.</summary>
        internal static void Disable(Behaviour b, bool stop)
        {
            if (b.live)
            {
                b.live = false;
                Call(b, "OnDisable");
            }
            if (stop) foreach (var r in routines) if (ReferenceEquals(r.owner, b)) r.done = true;
        }

        /// <summary>Runs the messages of a change that may have turned the object (and its children) active or inactive.</summary>
        internal static void Activation(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (var g in go.Branch(false))
                foreach (var c in g.components.ToArray())
                    if (c is Behaviour b && !b.destroyed)
                    {
                        if (now) Wake(b);
                        else Disable(b, true);
                    }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed || obj is Transform) return;
            if (obj is GameObject go)
            {
                var branch = go.Branch(true);
                foreach (var g in branch)
                {
                    foreach (var c in g.components.ToArray()) if (c is not Transform) DestroyNow(c);
                    g.destroyed = g.tr.destroyed = true;
                }
                go.tr.Siblings.Remove(go.tr);
                return;
            }
            if (obj is Behaviour b)
            {
                Disable(b, true);
                if (b.awoken) Call(b, "OnDestroy");
            }
            if (obj is Component component) component.go.components.Remove(component);
            obj.destroyed = true;
        }

        static void Starts()
        {
            foreach (var b in scripts.ToArray())
                if (b.live && !b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                }
        }

        static void Each(string message)
        {
            foreach (var b in scripts.ToArray()) if (b.live && b.started) Call(b, message);
        }

        static void Resume(bool afterUpdate)
        {
            foreach (var r in routines.ToArray()) if (!r.done && r.Ready(afterUpdate)) r.Step();
        }

        /// <summary>Calls a message of a behaviour's script by name, if it has one; an exception is logged as the engine does.</summary>
        static void Call(Behaviour b, string name, object argument = null)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, name), out var method))
            {
                for (var t = type; method is null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
                messages[(type, name)] = method;
            }
            if (method is not null) Invoke(method, b, method.GetParameters().Length == 1 ? new[] { argument } : null);
        }

        static void Invoke(MethodInfo method, object target, object[] arguments)
        {
            try { method.Invoke(target, arguments); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }
}
