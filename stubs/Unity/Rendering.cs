// Stand-in for Unity: the rendering part of the engine surface the game calls (UnityEngine and its packages can't be had here).
// Nothing is drawn: these keep the state the game gives them and answer from it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>The components of a type on the scene's active objects, in hierarchy order.</summary>
    internal static class SceneObjects
    {
        internal static IEnumerable<T> All<T>() =>
            Component.Made(typeof(T)) ? Host.roots.SelectMany(r => r.go.Tree(false)).SelectMany(g => g.components).OfType<T>() : Enumerable.Empty<T>();
    }
    public sealed partial class Animation : Behaviour, System.Collections.IEnumerable
    {
        /// <summary>One state per clip the model carries.</summary>
        internal readonly List<AnimationState> states = new List<AnimationState>();
        internal AnimationState playing;
        public AnimationClip clip { get; set; }
        public bool Play(string animation)
        {
            var state = this[animation];
            if (state == null) return false;
            playing = state;
            return true;
        }
        /// <summary>
        /// The fade length is ignored, and the named state becomes the playing one at once. Unity
        /// instead blends from the current animation over fadeLength seconds.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) => Play(animation);
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public IEnumerator GetEnumerator() => states.GetEnumerator();
    }
    public sealed partial class AnimationClip : Object
    {
    }
    public partial class AnimationCurve
    {
        internal Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
    public sealed partial class AnimationState : TrackedReference
    {
        internal float clipLength;
        public float time { get; set; }
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
        public float speed { get; set; } = 1f;
        public float length => clipLength;
        public string name { get; set; }
        public WrapMode wrapMode { get; set; }
    }
    public partial class Animator : Behaviour
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        internal readonly Dictionary<(string, int), object> ik = new Dictionary<(string, int), object>();
        /// <summary>A humanoid avatar: bones under the animator's object named as the avatar maps them; none without them.</summary>
        public bool isHuman => Enum.GetValues<HumanBodyBones>().Any(b => GetBoneTransform(b) != null);
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Quaternion bodyRotation { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters.ToArray() ?? new AnimatorControllerParameter[0];
        /// <summary>The CRC-32 of the name, as the engine hashes it.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == humanBoneId.ToString());
        public int GetLayerIndex(string layerName) => runtimeAnimatorController?.layers.IndexOf(layerName) ?? -1;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;
        public void SetBool(int id, bool value) => values[id] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetInteger(int id, int value) => values[id] = value;
        /// <summary>
        /// The trigger is stored as true and stays true until it is set again. In Unity, a
        /// transition that consumes the trigger resets it.
        /// </summary>
        public void SetTrigger(int id) => values[id] = true;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => ik[("position", (int)goal)] = goalPosition;
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => ik[("positionWeight", (int)goal)] = value;
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => ik[("rotation", (int)goal)] = goalRotation;
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => ik[("rotationWeight", (int)goal)] = value;
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) => ik[("hint", (int)hint)] = hintPosition;
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) => ik[("hintWeight", (int)hint)] = value;
    }
    public partial class AnimatorControllerParameter
    {
        internal string name;
        public int nameHash => Animator.StringToHash(name);
    }
    public enum AnimatorCullingMode
    {
        AlwaysAnimate=0,
    }
    public enum AvatarIKGoal
    {
        LeftFoot=0,
        RightFoot=1,
        LeftHand=2,
        RightHand=3,
    }
    public enum AvatarIKHint
    {
        LeftKnee=0,
        RightKnee=1,
        LeftElbow=2,
    }
    public sealed partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => SceneObjects.All<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        /// <summary>Pixels from the screen's bottom left, and the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // This is always a perspective projection spread across the whole screen. Unity also
            // applies the camera's viewport rect, and uses an orthographic projection when the
            // camera is set to one.
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = Screen.width / (float)Screen.height;
            return new Vector3((1f + local.x / (local.z * tan * aspect)) * 0.5f * Screen.width,
                (1f + local.y / (local.z * tan)) * 0.5f * Screen.height, local.z);
        }
    }
    public enum CameraType
    {
        Game=1,
        SceneView=2,
    }
    public sealed partial class DetailPrototype
    {
    }
    public partial class Gradient
    {
        internal GradientColorKey[] colorKeys = new GradientColorKey[0];
        internal GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
    public partial struct GradientAlphaKey
    {
        internal float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public partial struct GradientColorKey
    {
        internal Color color;
        internal float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public static partial class Graphics
    {
        /// <summary>Nothing is drawn here.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }
    }
    public enum HumanBodyBones
    {
        Neck=9,
        Head=10,
        Chest=8,
        LeftUpperArm=13,
        RightUpperArm=14,
        LeftLowerArm=15,
        RightLowerArm=16,
        LeftHand=17,
        RightHand=18,
        LeftThumbProximal=24,
        LeftThumbIntermediate=25,
        LeftThumbDistal=26,
        LeftIndexProximal=27,
        LeftIndexIntermediate=28,
        LeftIndexDistal=29,
        LeftMiddleProximal=30,
        LeftMiddleIntermediate=31,
        LeftMiddleDistal=32,
        LeftRingProximal=33,
        LeftRingIntermediate=34,
        LeftRingDistal=35,
        LeftLittleProximal=36,
        LeftLittleIntermediate=37,
        LeftLittleDistal=38,
        RightThumbProximal=39,
        RightThumbIntermediate=40,
        RightThumbDistal=41,
        RightIndexProximal=42,
        RightIndexIntermediate=43,
        RightIndexDistal=44,
        RightMiddleProximal=45,
        RightMiddleIntermediate=46,
        RightMiddleDistal=47,
        RightRingProximal=48,
        RightRingIntermediate=49,
        RightRingDistal=50,
        RightLittleProximal=51,
        RightLittleIntermediate=52,
        RightLittleDistal=53,
    }
    public partial struct Keyframe
    {
        internal float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
    public enum LightShadows
    {
        None=0,
    }
    public enum LightType
    {
        Point=2,
    }
    public sealed partial class LineRenderer : Renderer
    {
        internal Vector3[] positions = new Vector3[2];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
    public partial class Material : Object
    {
        internal Shader shader;
        /// <summary>The renderer whose own copy this is (Renderer.material).</summary>
        internal Renderer owner;
        /// <summary>The shader properties set, by name; color and mainTexture are the render pipeline's _BaseColor and _BaseMap.</summary>
        internal Dictionary<string, object> properties = new Dictionary<string, object> { ["_BaseColor"] = Color.white };
        internal HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }
        public Texture mainTexture { get => properties.GetValueOrDefault("_BaseMap") as Texture; set => properties["_BaseMap"] = value; }
        public Color color { get => properties.GetValueOrDefault("_BaseColor") is Color c ? c : default; set => properties["_BaseColor"] = value; }
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
    }
    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public partial class MeshRenderer : Renderer
    {
    }
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        /// <summary>The modules' settings as "module.property" and value (a list, so that Instantiate copies it).</summary>
        internal List<(string key, object value)> settings = new List<(string key, object value)>();
        /// <summary>One module's view of the system's settings.</summary>
        internal struct Store
        {
            internal ParticleSystem system;
            internal string module;
            /// <summary>
            /// A setting that was never set comes back as its type's default (0, false, null, or an
            /// all-zero curve). Unity instead gives a new system its own defaults, such as a
            /// duration of 5 seconds and 1000 max particles.
            /// </summary>
            internal T Get<T>([CallerMemberName] string key = null)
            {
                string name = module + "." + key;
                int at = system.settings.FindIndex(e => e.key == name);
                return at < 0 ? default : (T)system.settings[at].value;
            }
            internal void Set(object value, [CallerMemberName] string key = null)
            {
                string name = module + "." + key;
                system.settings.RemoveAll(e => e.key == name);
                system.settings.Add((name, value));
            }
        }
        Store Module([CallerMemberName] string name = null) => new Store { system = this, module = name };
        internal bool playing;
        /// <summary>Particles emitted and not cleared; nothing moves them here.</summary>
        internal int particleCount;
        public ParticleSystem.MainModule main => new ParticleSystem.MainModule { s = Module() };
        public ParticleSystem.EmissionModule emission => new ParticleSystem.EmissionModule { s = Module() };
        public ParticleSystem.ShapeModule shape => new ParticleSystem.ShapeModule { s = Module() };
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime => new ParticleSystem.ColorOverLifetimeModule { s = Module() };
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime => new ParticleSystem.SizeOverLifetimeModule { s = Module() };
        public ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime => new ParticleSystem.VelocityOverLifetimeModule { s = Module() };
        public ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new ParticleSystem.LimitVelocityOverLifetimeModule { s = Module() };
        public ParticleSystem.ForceOverLifetimeModule forceOverLifetime => new ParticleSystem.ForceOverLifetimeModule { s = Module() };
        public ParticleSystem.RotationOverLifetimeModule rotationOverLifetime => new ParticleSystem.RotationOverLifetimeModule { s = Module() };
        public ParticleSystem.RotationBySpeedModule rotationBySpeed => new ParticleSystem.RotationBySpeedModule { s = Module() };
        public ParticleSystem.NoiseModule noise => new ParticleSystem.NoiseModule { s = Module() };
        public ParticleSystem.CollisionModule collision => new ParticleSystem.CollisionModule { s = Module() };
        public ParticleSystem.TextureSheetAnimationModule textureSheetAnimation => new ParticleSystem.TextureSheetAnimationModule { s = Module() };
        public void Play()
        {
            foreach (var system in GetComponentsInChildren<ParticleSystem>()) system.playing = true;
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this })
            {
                system.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.particleCount = 0;
            }
        }
        /// <summary>
        /// The count only grows by the number asked for. Unity caps live particles at
        /// main.maxParticles and removes each one when its lifetime ends.
        /// </summary>
        public void Emit(int count) => particleCount += count;
        /// <summary>
        /// The emit parameters are ignored here. Unity gives each emitted particle the position,
        /// velocity, size, color and lifetime set in them, in place of the main module's start
        /// values.
        /// </summary>
        public void Emit(ParticleSystem.EmitParams emitParams, int count) => particleCount += count;
        public partial struct Burst
        {
            internal float time;
            internal ParticleSystem.MinMaxCurve count;
            public Burst(float _time, ParticleSystem.MinMaxCurve _count) { time = _time; count = _count; }
        }
        public partial struct CollisionModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystemCollisionType type { get => s.Get<ParticleSystemCollisionType>(); set => s.Set(value); }
            public ParticleSystemCollisionMode mode { get => s.Get<ParticleSystemCollisionMode>(); set => s.Set(value); }
            public ParticleSystemCollisionQuality quality { get => s.Get<ParticleSystemCollisionQuality>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve bounce { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve dampen { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public bool enableDynamicColliders { get => s.Get<bool>(); set => s.Set(value); }
            public float radiusScale { get => s.Get<float>(); set => s.Set(value); }
            public void SetPlane(int index, Transform transform) => s.Set(transform, "plane" + index);
        }
        public partial struct ColorOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxGradient color { get => s.Get<ParticleSystem.MinMaxGradient>(); set => s.Set(value); }
        }
        public partial struct EmissionModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve rateOverTime { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public float rateOverTimeMultiplier { get => s.Get<float>(); set => s.Set(value); }
            public void SetBursts(ParticleSystem.Burst[] bursts) => s.Set(bursts.Clone(), "bursts");
        }
        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
        public partial struct ForceOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get<ParticleSystemSimulationSpace>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve x { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve y { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve z { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
        }
        public partial struct LimitVelocityOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve limit { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve drag { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public bool multiplyDragByParticleSize { get => s.Get<bool>(); set => s.Set(value); }
            public bool multiplyDragByParticleVelocity { get => s.Get<bool>(); set => s.Set(value); }
        }
        public partial struct MainModule
        {
            internal Store s;
            public float duration { get => s.Get<float>(); set => s.Set(value); }
            public bool loop { get => s.Get<bool>(); set => s.Set(value); }
            public bool playOnAwake { get => s.Get<bool>(); set => s.Set(value); }
            public int maxParticles { get => s.Get<int>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve startLifetime { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public float startLifetimeMultiplier { get => s.Get<float>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve startSpeed { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public float startSpeedMultiplier { get => s.Get<float>(); set => s.Set(value); }
            public bool startSize3D { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve startSize { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public float startSizeMultiplier { get => s.Get<float>(); set => s.Set(value); }
            public bool startRotation3D { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve startRotation { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxGradient startColor { get => s.Get<ParticleSystem.MinMaxGradient>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve gravityModifier { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get<ParticleSystemSimulationSpace>(); set => s.Set(value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get<ParticleSystemScalingMode>(); set => s.Set(value); }
            public ParticleSystemStopAction stopAction { get => s.Get<ParticleSystemStopAction>(); set => s.Set(value); }
        }
        public partial struct MinMaxCurve
        {
            internal float constantMin, curveMultiplier;
            internal AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constant = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }
            public ParticleSystemCurveMode mode { get; set; }
            /// <summary>The constant, or the upper one of two.</summary>
            public float constant { get; set; }
            public static implicit operator ParticleSystem.MinMaxCurve(float constant) => new ParticleSystem.MinMaxCurve(constant);
        }
        public partial struct MinMaxGradient
        {
            internal Color colorMin, colorMax;
            internal Gradient gradient;
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public static implicit operator ParticleSystem.MinMaxGradient(Color color) => new ParticleSystem.MinMaxGradient { colorMax = color };
            public static implicit operator ParticleSystem.MinMaxGradient(Gradient gradient) => new ParticleSystem.MinMaxGradient { gradient = gradient };
        }
        public partial struct NoiseModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve strength { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public float frequency { get => s.Get<float>(); set => s.Set(value); }
            public int octaveCount { get => s.Get<int>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve scrollSpeed { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
        }
        public partial struct RotationBySpeedModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public bool separateAxes { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve x { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve y { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve z { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public Vector2 range { get => s.Get<Vector2>(); set => s.Set(value); }
        }
        public partial struct RotationOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve z { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
        }
        public partial struct ShapeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystemShapeType shapeType { get => s.Get<ParticleSystemShapeType>(); set => s.Set(value); }
            public float radius { get => s.Get<float>(); set => s.Set(value); }
            public float radiusThickness { get => s.Get<float>(); set => s.Set(value); }
            public float angle { get => s.Get<float>(); set => s.Set(value); }
            public Vector3 rotation { get => s.Get<Vector3>(); set => s.Set(value); }
            public Vector3 scale { get => s.Get<Vector3>(); set => s.Set(value); }
        }
        public partial struct SizeOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve size { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
        }
        public partial struct TextureSheetAnimationModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystemAnimationMode mode { get => s.Get<ParticleSystemAnimationMode>(); set => s.Set(value); }
            public ParticleSystemAnimationType animation { get => s.Get<ParticleSystemAnimationType>(); set => s.Set(value); }
            public ParticleSystemAnimationTimeMode timeMode { get => s.Get<ParticleSystemAnimationTimeMode>(); set => s.Set(value); }
            public int numTilesX { get => s.Get<int>(); set => s.Set(value); }
            public int numTilesY { get => s.Get<int>(); set => s.Set(value); }
            public float fps { get => s.Get<float>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve frameOverTime { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve startFrame { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
        }
        public partial struct VelocityOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get<bool>(); set => s.Set(value); }
            public ParticleSystemSimulationSpace space { get => s.Get<ParticleSystemSimulationSpace>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve x { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve y { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve z { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve orbitalY { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
            public ParticleSystem.MinMaxCurve radial { get => s.Get<ParticleSystem.MinMaxCurve>(); set => s.Set(value); }
        }
    }
    public enum ParticleSystemAnimationMode
    {
        Grid=0,
    }
    public enum ParticleSystemAnimationTimeMode
    {
        FPS=2,
    }
    public enum ParticleSystemAnimationType
    {
        WholeSheet=0,
    }
    public enum ParticleSystemCollisionMode
    {
        Collision3D=0,
    }
    public enum ParticleSystemCollisionQuality
    {
        Low=2,
    }
    public enum ParticleSystemCollisionType
    {
        Planes=0,
        World=1,
    }
    public enum ParticleSystemCurveMode
    {
        Constant=0,
        Curve=1,
        TwoCurves=2,
        TwoConstants=3,
    }
    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float lengthScale { get; set; }
        public float velocityScale { get; set; }
        public float maxParticleSize { get; set; }
        public Vector3 pivot { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        internal Mesh[] meshes = new Mesh[0];
        public void SetMeshes(Mesh[] meshes) => this.meshes = (Mesh[])meshes.Clone();
    }
    public enum ParticleSystemRenderMode
    {
        Billboard=0,
        Stretch=1,
        Mesh=4,
    }
    public enum ParticleSystemRenderSpace
    {
        World=1,
    }
    public enum ParticleSystemScalingMode
    {
        Shape=2,
    }
    public enum ParticleSystemShapeType
    {
        Sphere=0,
        Cone=4,
        Box=5,
        ConeVolume=8,
        Circle=10,
    }
    public enum ParticleSystemSimulationSpace
    {
        Local=0,
        World=1,
    }
    public enum ParticleSystemSortMode
    {
        Distance=1,
    }
    public enum ParticleSystemStopAction
    {
        Destroy=2,
    }
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear=0,
        StopEmitting=1,
    }
    public partial class Renderer : Component
    {
        Material[] materials = new Material[0];
        Bounds? given;
        /// <summary>Property block values, by material index + 1 (0: the whole renderer); each is replaced, never changed.</summary>
        internal Dictionary<int, object>[] blocks = new Dictionary<int, object>[1];
        public bool enabled { get; set; } = true;
        /// <summary>The world box around the mesh bounds as the transform places them, unless set.</summary>
        public Bounds bounds
        {
            get
            {
                if (given is Bounds set) return set;
                Mesh mesh = this is SkinnedMeshRenderer skin ? skin.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh is null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 world = transform.localToWorldMatrix;
                Bounds local = mesh.bounds, box = new Bounds(world.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(world.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return box;
            }
            set => given = value;
        }
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared is null || shared.owner != this)
                {
                    sharedMaterial = shared is null ? new Material(Shader.Find("Universal Render Pipeline/Lit")) : new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial.owner = this;
                }
                return materials[0];
            }
            set
            {
                sharedMaterial = value;
                value.owner = this;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in blocks[0] ?? new Dictionary<int, object>()) properties.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (blocks.Length < materialIndex + 2) Array.Resize(ref blocks, materialIndex + 2);
            blocks[materialIndex + 1] = new Dictionary<int, object>(properties.values);
        }
    }
    public partial struct RenderParams
    {
        /// <summary>
        /// The material argument is dropped here, while Unity's constructor keeps it as the
        /// parameters' material.
        /// </summary>
        public RenderParams(Material mat) { }
        public Camera camera { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
    }
    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }
    public partial class RuntimeAnimatorController : Object
    {
        internal List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        internal List<string> layers = new List<string>();
    }
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, float> globals = new Dictionary<int, float>();
        /// <summary>The one shader object of that name (every shader is at hand here).</summary>
        public static Shader Find(string name) => shaders.TryGetValue(name, out var shader) ? shader : shaders[name] = new Shader { name = name };
        /// <summary>A number for the name, the same for the whole run.</summary>
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
    }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
    public sealed partial class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => SceneObjects.All<Terrain>().Where(t => t.enabled).ToArray();
        public TerrainData terrainData { get; set; }
        public bool drawHeightmap { get; set; } = true;
        public bool drawTreesAndFoliage { get; set; } = true;
        /// <summary>Height above the terrain's own position: its heightmap stays flat, as nothing here can raise it.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
    public sealed partial class TerrainData : Object
    {
        internal int alphamapResolution = 16, detailSize = 16;
        /// <summary>Splat weights [y, x, layer]; unpainted ground is all the first layer.</summary>
        internal float[,,] alphas;
        internal readonly Dictionary<int, int[,]> detailLayers = new Dictionary<int, int[,]>();
        public Vector3 size { get; set; }
        public int alphamapWidth => alphamapResolution;
        public int alphamapHeight => alphamapResolution;
        public int alphamapLayers => terrainLayers.Length;
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var map = new float[height, width, alphamapLayers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int k = 0; k < alphamapLayers; k++)
                        map[j, i, k] = alphas != null && k < alphas.GetLength(2) ? alphas[y + j, x + i, k] : k == 0 ? 1f : 0f;
            return map;
        }
        public int detailResolution => detailSize;
        /// <summary>Detail counts [y, x] of one layer.</summary>
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var cells = new int[height, width];
            if (detailLayers.TryGetValue(layer, out var all))
                for (int j = 0; j < height; j++)
                    for (int i = 0; i < width; i++) cells[j, i] = all[yBase + j, xBase + i];
            return cells;
        }
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            if (!detailLayers.TryGetValue(layer, out var all)) detailLayers[layer] = all = new int[detailSize, detailSize];
            for (int j = 0; j < details.GetLength(0); j++)
                for (int i = 0; i < details.GetLength(1); i++) all[yBase + j, xBase + i] = details[j, i];
        }
    }
    public sealed partial class TerrainLayer : Object
    {
    }
    public enum WrapMode
    {
        Once=1,
        Loop=2,
        ClampForever=8,
    }
}

namespace UnityEngine.Rendering
{
    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
    public partial struct ScriptableRenderContext
    {
    }
    public enum ShadowCastingMode
    {
        Off=0,
        On=1,
        ShadowsOnly=3,
    }
    public partial struct SphericalHarmonicsL2
    {
        /// <summary>No light is baked here: the probe's coefficients are all zero, so every direction is black.</summary>
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length; i++) results[i] = Color.black;
        }
    }
    public partial struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
    }
    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight;
        public VolumeProfile sharedProfile;
    }
    public sealed partial class VolumeProfile : ScriptableObject
    {
    }
}
