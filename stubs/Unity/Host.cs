// Stand-in for Unity: the host calls that do the engine's part, starting the game and running its frames (the player loop), for play/ and for tests.
using System;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>Starts the engine with the command line (Application's flags), then calls the [RuntimeInitializeOnLoadMethod] methods.</summary>
        public static void Start(params string[] args) => throw new NotImplementedException();

        /// <summary>Raises SceneManager.sceneLoaded, once the scene's objects are in place.</summary>
        public static void SceneLoaded() => throw new NotImplementedException();

        /// <summary>Runs one frame that advances game time by deltaTime.</summary>
        public static void Frame(float deltaTime = 1f / 60f) => throw new NotImplementedException();

        /// <summary>Runs frames paced in real time until the condition holds (true) or the seconds run out or the game quits (false).</summary>
        public static bool RunUntil(Func<bool> condition, float seconds) => throw new NotImplementedException();

        /// <summary>Runs frames paced in real time until Application.Quit; returns the exit code.</summary>
        public static int Run() => throw new NotImplementedException();

        /// <summary>Destroys every object and clears the engine's static state, for the next test.</summary>
        public static void Reset() => throw new NotImplementedException();

        /// <summary>Calls the named message (OnTriggerEnter, OnCollisionEnter…) on the object's enabled behaviours.</summary>
        internal static void Send(GameObject target, string method, object argument) => throw new NotImplementedException();
    }
}
