// Stand-in for Unity: input part of the engine surface the game calls (UnityEngine and its packages can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine.InputSystem
{
    public partial class Gamepad : InputDevice
    {
        public static Gamepad current => throw new NotImplementedException();
        public ButtonControl buttonSouth => throw new NotImplementedException();
        public ButtonControl leftShoulder => throw new NotImplementedException();
        public ButtonControl rightShoulder => throw new NotImplementedException();
        public ButtonControl leftTrigger => throw new NotImplementedException();
        public DpadControl dpad => throw new NotImplementedException();
    }
    public sealed partial class InputAction
    {
        public InputControl activeControl => throw new NotImplementedException();
        public TValue ReadValue<TValue>() where TValue : struct => throw new NotImplementedException();
        public bool IsPressed() => throw new NotImplementedException();
        public bool WasPressedThisFrame() => throw new NotImplementedException();
    }
    public partial class InputActionAsset : ScriptableObject
    {
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) => throw new NotImplementedException();
    }
    public abstract partial class InputControl
    {
        public InputDevice device => throw new NotImplementedException();
    }
    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => throw new NotImplementedException();
    }
    public partial class InputDevice : InputControl
    {
    }
    public static partial class InputSystem
    {
        public static InputActionAsset actions { get; set; }
    }
    public partial class Keyboard : InputDevice
    {
        public static Keyboard current => throw new NotImplementedException();
        public KeyControl spaceKey => throw new NotImplementedException();
        public KeyControl enterKey => throw new NotImplementedException();
        public KeyControl escapeKey => throw new NotImplementedException();
        public KeyControl eKey => throw new NotImplementedException();
        public KeyControl fKey => throw new NotImplementedException();
        public KeyControl rKey => throw new NotImplementedException();
        public KeyControl qKey => throw new NotImplementedException();
        public KeyControl digit1Key => throw new NotImplementedException();
        public KeyControl digit2Key => throw new NotImplementedException();
        public KeyControl digit3Key => throw new NotImplementedException();
        public KeyControl digit4Key => throw new NotImplementedException();
        public KeyControl digit5Key => throw new NotImplementedException();
    }
    public partial class Mouse : Pointer
    {
        public static Mouse current => throw new NotImplementedException();
        public ButtonControl leftButton => throw new NotImplementedException();
        public ButtonControl rightButton => throw new NotImplementedException();
        public Vector2Control scroll => throw new NotImplementedException();
    }
    public partial class Pointer : InputDevice
    {
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
    }
    public partial class ButtonControl : AxisControl
    {
        public bool isPressed => throw new NotImplementedException();
        public bool wasPressedThisFrame => throw new NotImplementedException();
    }
    public partial class DpadControl : Vector2Control
    {
        public ButtonControl down => throw new NotImplementedException();
    }
    public partial class KeyControl : ButtonControl
    {
    }
    public partial class Vector2Control : InputControl<Vector2>
    {
    }
}
