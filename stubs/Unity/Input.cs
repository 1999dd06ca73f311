// Stand-in for Unity's Input System package: the devices, controls and project-wide actions the game reads.
// The devices' state is set by the device stand-in (Devices.cs); nothing here reads real hardware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        internal InputDevice owner;
        public InputDevice device => owner ?? this as InputDevice;
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public partial class InputDevice : InputControl
    {
        internal readonly Dictionary<string, InputControl> controls = new();

        internal T Control<T>(string path) where T : InputControl, new()
        {
            if (!controls.TryGetValue(path, out var control))
                controls[path] = control = new T { owner = this };
            return (T)control;
        }
    }

    public partial class Pointer : InputDevice
    {
    }

    public partial class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        internal KeyControl this[string key] => Control<KeyControl>(key);
        public KeyControl spaceKey => this["space"];
        public KeyControl enterKey => this["enter"];
        public KeyControl escapeKey => this["escape"];
        public KeyControl eKey => this["e"];
        public KeyControl fKey => this["f"];
        public KeyControl rKey => this["r"];
        public KeyControl qKey => this["q"];
        public KeyControl mKey => this["m"];
        public KeyControl digit1Key => this["1"];
        public KeyControl digit2Key => this["2"];
        public KeyControl digit3Key => this["3"];
        public KeyControl digit4Key => this["4"];
        public KeyControl digit5Key => this["5"];
    }

    public partial class Mouse : Pointer
    {
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton => Control<ButtonControl>("leftButton");
        public ButtonControl rightButton => Control<ButtonControl>("rightButton");
        public Vector2Control scroll => Control<Vector2Control>("scroll");
        internal Vector2Control delta => Control<Vector2Control>("delta");
    }

    public partial class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        public ButtonControl buttonSouth => Control<ButtonControl>("buttonSouth");
        public ButtonControl leftShoulder => Control<ButtonControl>("leftShoulder");
        public ButtonControl rightShoulder => Control<ButtonControl>("rightShoulder");
        public ButtonControl leftTrigger => Control<ButtonControl>("leftTrigger");
        public DpadControl dpad => Control<DpadControl>("dpad");
    }

    public sealed partial class InputAction
    {
        // A binding is one control, or a 2D composite of four buttons (up, down, left, right).
        internal readonly List<(InputControl control, string part)> bindings = new();

        public InputControl activeControl
        {
            get
            {
                foreach (var (control, _) in bindings)
                    if (Actuated(control)) return control;
                return null;
            }
        }

        static bool Actuated(InputControl control) => control switch
        {
            ButtonControl button => button.isPressed,
            Vector2Control stick => stick.value.sqrMagnitude > 0,
            _ => false,
        };

        /// <summary>
        /// For a Vector2 this stub adds up every bound stick and every pressed composite part. Up
        /// plus right gives (1, 1), and two sticks pushed fully up give (0, 2). Unity's action
        /// reports one control at a time and normalizes a digital 2D composite by default, so up
        /// plus right reads about (0.71, 0.71) there.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2))
            {
                Vector2 sum = Vector2.zero;
                foreach (var (control, part) in bindings)
                {
                    if (control is Vector2Control stick) sum += stick.value;
                    else if (control is ButtonControl button && button.isPressed)
                        sum += part switch { "up" => Vector2.up, "down" => Vector2.down, "left" => new Vector2(-1, 0), "right" => new Vector2(1, 0), _ => Vector2.zero };
                }
                return (TValue)(object)sum;
            }
            float most = 0;
            foreach (var (control, _) in bindings)
                if (control is ButtonControl button) most = Math.Max(most, button.value);
            return (TValue)Convert.ChangeType(most, typeof(TValue));
        }

        public bool IsPressed() => activeControl != null;

        public bool WasPressedThisFrame()
        {
            foreach (var (control, _) in bindings)
                if (control is ButtonControl button && button.wasPressedThisFrame) return true;
            return false;
        }
    }

    public partial class InputActionAsset : ScriptableObject
    {
        internal readonly Dictionary<string, InputAction> byName = new(StringComparer.OrdinalIgnoreCase);

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Lookup is only by action name or map/action name, ignoring case. Unity's FindAction
            // also accepts an action's id, which finds nothing in this stub.
            if (byName.TryGetValue(actionNameOrId, out var action)) return action;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return null;
        }

        /// <summary>Reads a Unity .inputactions file: its maps, their actions and the bindings to the stand-in's devices.</summary>
        internal static InputActionAsset Load(string path)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var asset = new InputActionAsset { name = json.RootElement.GetProperty("name").GetString() };
            foreach (var map in json.RootElement.GetProperty("maps").EnumerateArray())
            {
                string mapName = map.GetProperty("name").GetString();
                foreach (var action in map.GetProperty("actions").EnumerateArray())
                {
                    var made = new InputAction();
                    asset.byName[action.GetProperty("name").GetString()] = made;
                    asset.byName[mapName + "/" + action.GetProperty("name").GetString()] = made;
                }
                foreach (var binding in map.GetProperty("bindings").EnumerateArray())
                {
                    string controlPath = binding.GetProperty("path").GetString();
                    if (!asset.byName.TryGetValue(binding.GetProperty("action").GetString(), out var made)) continue;
                    var control = InputSystem.Resolve(controlPath);
                    if (control != null) made.bindings.Add((control, binding.TryGetProperty("name", out var part) ? part.GetString() : ""));
                }
            }
            return asset;
        }
    }

    public static partial class InputSystem
    {
        public static InputActionAsset actions { get; set; }

        internal static int updateCount;

        /// <summary>A control by its binding path, such as "&lt;Keyboard&gt;/w" or "&lt;Mouse&gt;/delta".</summary>
        internal static InputControl Resolve(string path)
        {
            int cut = path.IndexOf('/');
            if (cut < 0) return null;
            string device = path.Substring(0, cut).Trim('<', '>'), control = path.Substring(cut + 1);
            return device switch
            {
                "Keyboard" => Keyboard.current?[control],
                "Mouse" => control == "delta" ? Mouse.current?.delta : Mouse.current?.Control<ButtonControl>(control),
                "Gamepad" => Gamepad.current?.Control<ButtonControl>(control),
                _ => null,
            };
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
    }

    public partial class ButtonControl : AxisControl
    {
        internal int pressedAt = -1;
        public bool isPressed => value > 0.5f;
        public bool wasPressedThisFrame => pressedAt == InputSystem.updateCount;

        internal void Set(bool down)
        {
            if (down && !isPressed) pressedAt = InputSystem.updateCount;
            value = down ? 1 : 0;
        }
    }

    public partial class DpadControl : Vector2Control
    {
        public ButtonControl down => owner.Control<ButtonControl>("dpad/down");
    }

    public partial class KeyControl : ButtonControl
    {
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
    }
}
