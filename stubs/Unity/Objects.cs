// Stand-in for Unity: objects part of the engine surface the game calls (UnityEngine and its packages can't be had here).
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

namespace UnityEngine
{
    public static partial class Application
    {
        public static bool isPlaying => throw new NotImplementedException();
        public static bool isEditor => throw new NotImplementedException();
        public static bool isBatchMode => throw new NotImplementedException();
        public static string persistentDataPath => throw new NotImplementedException();
        public static void Quit(int exitCode) => throw new NotImplementedException();
        public static event Action quitting;
    }
    public partial class AsyncOperation : YieldInstruction
    {
    }
    public partial class Behaviour : Component
    {
        public bool enabled { get; set; }
        public bool isActiveAndEnabled => throw new NotImplementedException();
    }
    public partial class Component : Object
    {
        public Transform transform => throw new NotImplementedException();
        public GameObject gameObject => throw new NotImplementedException();
        public T GetComponent<T>() => throw new NotImplementedException();
        public bool TryGetComponent<T>(out T component) => throw new NotImplementedException();
        public T GetComponentInChildren<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => throw new NotImplementedException();
        public T GetComponentInParent<T>() => throw new NotImplementedException();
        public T[] GetComponents<T>() => throw new NotImplementedException();
        public bool CompareTag(string tag) => throw new NotImplementedException();
    }
    public sealed partial class Coroutine : YieldInstruction
    {
    }
    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }
    public enum CursorLockMode
    {
        None=0,
        Locked=1,
    }
    public static partial class Debug
    {
        public static void Log(object message) => throw new NotImplementedException();
        public static void LogWarning(object message) => throw new NotImplementedException();
        public static void LogError(object message) => throw new NotImplementedException();
    }
    public partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { }
    }
    public sealed partial class ExecuteAlways : Attribute
    {
    }
    public sealed partial class GameObject : Object
    {
        public GameObject(string name) { }
        public GameObject(string name, params Type[] components) { }
        public Transform transform => throw new NotImplementedException();
        public GameObject gameObject => throw new NotImplementedException();
        public int layer { get; set; }
        public bool activeSelf => throw new NotImplementedException();
        public void SetActive(bool value) => throw new NotImplementedException();
        public T AddComponent<T>() where T : Component => throw new NotImplementedException();
        public T GetComponent<T>() => throw new NotImplementedException();
        public T GetComponentInChildren<T>() => throw new NotImplementedException();
        public T GetComponentInChildren<T>(bool includeInactive) => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>() => throw new NotImplementedException();
        public static GameObject CreatePrimitive(PrimitiveType type) => throw new NotImplementedException();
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
        public Coroutine StartCoroutine(IEnumerator routine) => throw new NotImplementedException();
    }
    public partial class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public static void Destroy(Object obj) => throw new NotImplementedException();
        public static void Destroy(Object obj, float t) => throw new NotImplementedException();
        public static void DestroyImmediate(Object obj) => throw new NotImplementedException();
        public static void DontDestroyOnLoad(Object target) => throw new NotImplementedException();
        public static T FindAnyObjectByType<T>() where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => throw new NotImplementedException();
        public static implicit operator bool(Object exists) => throw new NotImplementedException();
        public static bool operator ==(Object x, Object y) => throw new NotImplementedException();
        public static bool operator !=(Object x, Object y) => throw new NotImplementedException();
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
    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
    public sealed partial class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { }
    }
    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object => throw new NotImplementedException();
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
        public static int width => throw new NotImplementedException();
        public static int height => throw new NotImplementedException();
    }
    public partial class ScriptableObject : Object
    {
    }
    public sealed partial class SerializeField : Attribute
    {
    }
    public static partial class Time
    {
        public static float time => throw new NotImplementedException();
        public static float deltaTime => throw new NotImplementedException();
        public static float unscaledTime => throw new NotImplementedException();
        public static float unscaledDeltaTime => throw new NotImplementedException();
        public static float realtimeSinceStartup => throw new NotImplementedException();
        public static double realtimeSinceStartupAsDouble => throw new NotImplementedException();
    }
    public partial class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip) { }
    }
    public partial class TrackedReference
    {
    }
    public partial class Transform : Component, System.Collections.IEnumerable
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localScale { get; set; }
        public Vector3 lossyScale => throw new NotImplementedException();
        public Vector3 forward { get; set; }
        public Vector3 right { get; set; }
        public Vector3 up { get; set; }
        public Transform parent { get; set; }
        public Transform GetChild(int index) => throw new NotImplementedException();
        public Transform Find(string n) => throw new NotImplementedException();
        public void SetParent(Transform parent, bool worldPositionStays) => throw new NotImplementedException();
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => throw new NotImplementedException();
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) => throw new NotImplementedException();
        public Vector3 TransformPoint(Vector3 position) => throw new NotImplementedException();
        public Vector3 InverseTransformPoint(Vector3 position) => throw new NotImplementedException();
        public Vector3 TransformDirection(Vector3 direction) => throw new NotImplementedException();
        public Vector3 InverseTransformDirection(Vector3 direction) => throw new NotImplementedException();
        public Vector3 TransformVector(Vector3 vector) => throw new NotImplementedException();
        public int GetSiblingIndex() => throw new NotImplementedException();
        public void SetSiblingIndex(int index) => throw new NotImplementedException();
        public bool IsChildOf(Transform parent) => throw new NotImplementedException();
        public Matrix4x4 localToWorldMatrix => throw new NotImplementedException();
        public void Rotate(float xAngle, float yAngle, float zAngle) => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) { }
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
        public GameObject[] GetRootGameObjects() => throw new NotImplementedException();
    }
    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
    }
}
