// Stand-in for the player's devices: a keyboard, a mouse and a gamepad driven by typed commands, and a screen
// that prints what a player would read. No real hardware or window is used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class Devices
    {
        public const string Help =
            "press KEY [s] · click left|right [s] · pad BUTTON [s] · look DX DY · wait S · screen";

        static readonly Queue<string> typed = new();
        static readonly List<(float at, ButtonControl button)> releases = new();
        static float busyUntil;

        /// <summary>Plugs in the keyboard, mouse and gamepad, and loads the project-wide actions from their file.</summary>
        public static void Attach(string actionsFile)
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Gamepad.current = new Gamepad();
            InputSystem.actions = InputActionAsset.Load(actionsFile);
        }

        /// <summary>Takes one typed command; it is carried out on the main thread, at the next input update.</summary>
        public static void Type(string line)
        {
            lock (typed) typed.Enqueue(line);
        }

        /// <summary>The input update at the start of each frame: ends taps and holds, then runs what was typed.</summary>
        internal static void Update()
        {
            InputSystem.updateCount++;
            if (Mouse.current != null) Mouse.current.delta.value = Vector2.zero;
            for (int i = releases.Count - 1; i >= 0; i--)
                if (Time.time >= releases[i].at) { releases[i].button.Set(false); releases.RemoveAt(i); }
            while (Time.time >= busyUntil)
            {
                string line;
                lock (typed) if (!typed.TryDequeue(out line)) return;
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine("? " + Help);
                }
            }
        }

        static float Number(string[] words, int at, float fallback = 0) =>
            words.Length > at ? float.Parse(words[at], CultureInfo.InvariantCulture) : fallback;

        static void Run(string[] words)
        {
            if (words.Length == 0) return;
            switch (words[0])
            {
                case "press":
                case "hold":
                    Press(Keyboard.current?[words[1]], Number(words, 2));
                    break;
                case "click":
                    Press(Mouse.current?.Control<ButtonControl>(words[1] + "Button"), Number(words, 2));
                    break;
                case "pad":
                    Press(Gamepad.current?.Control<ButtonControl>(words[1]), Number(words, 2));
                    break;
                case "look":
                    if (Mouse.current != null) Mouse.current.delta.value = new Vector2(Number(words, 1), Number(words, 2));
                    break;
                case "wait":
                    busyUntil = Time.time + Number(words, 1);
                    break;
                case "screen":
                    Console.WriteLine(Screen.Describe());
                    break;
                default:
                    throw new ArgumentException(words[0]);
            }
        }

        static void Press(ButtonControl button, float seconds)
        {
            if (button == null) return;
            button.Set(true);
            releases.Add((Time.time + seconds, button));
        }
    }
}

namespace UnityEngine
{
    public static partial class Screen
    {
        /// <summary>What a player would read: the enabled HUD texts, where the player stands and faces, and what the view meets.</summary>
        internal static string Describe()
        {
            var text = new StringBuilder();
            foreach (var label in SceneObjects.All<TMP_Text>())
                if (label.isActiveAndEnabled && label.color.a > 0f && !string.IsNullOrWhiteSpace(label.text) && OnScreen(label.transform))
                    text.AppendLine(Regex.Replace(label.text, "<[^>]*>", "").Trim());
            var eye = Camera.main?.transform;
            if (eye == null) return text.Append("no camera").ToString();
            var p = eye.position;
            var f = eye.forward;
            text.Append(string.Format(CultureInfo.InvariantCulture, "at ({0:0.0}, {1:0.0}, {2:0.0}) facing {3:0}° pitch {4:0}°",
                p.x, p.y, p.z, eye.eulerAngles.y, Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg));
            return text.Append(Physics.Raycast(p, f, out var hit)
                ? string.Format(CultureInfo.InvariantCulture, ", looking at {0} {1:0.0} m away", hit.collider.name, hit.distance)
                : ", looking at nothing").ToString();
        }

        /// <summary>Under an enabled canvas, with no canvas group on the way up faded out.</summary>
        static bool OnScreen(Transform t)
        {
            bool canvas = false;
            for (; t != null; t = t.parent)
            {
                if (t.GetComponent<CanvasGroup>() is { alpha: <= 0f }) return false;
                canvas |= t.GetComponent<Canvas>() is { isActiveAndEnabled: true };
            }
            return canvas;
        }
    }
}
