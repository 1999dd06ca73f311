// Stand-in for Unity: rendering part of the engine surface the game calls (UnityEngine and its packages can't be had here).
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
    public sealed partial class Animation : Behaviour, System.Collections.IEnumerable
    {
        public AnimationClip clip { get; set; }
        public bool Play(string animation) => throw new NotImplementedException();
        public void CrossFade(string animation, float fadeLength) => throw new NotImplementedException();
        public AnimationState this[string name] => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }
    public sealed partial class AnimationClip : Object
    {
    }
    public partial class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => throw new NotImplementedException();
    }
    public sealed partial class AnimationState : TrackedReference
    {
        public float time { get; set; }
        public float normalizedTime { get; set; }
        public float speed { get; set; }
        public float length => throw new NotImplementedException();
        public string name { get; set; }
        public WrapMode wrapMode { get; set; }
    }
    public partial class Animator : Behaviour
    {
        public bool isHuman => throw new NotImplementedException();
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Quaternion bodyRotation { get; set; }
        public AnimatorControllerParameter[] parameters => throw new NotImplementedException();
        public static int StringToHash(string name) => throw new NotImplementedException();
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => throw new NotImplementedException();
        public int GetLayerIndex(string layerName) => throw new NotImplementedException();
        public void SetLayerWeight(int layerIndex, float weight) => throw new NotImplementedException();
        public void SetBool(int id, bool value) => throw new NotImplementedException();
        public void SetFloat(int id, float value) => throw new NotImplementedException();
        public void SetInteger(int id, int value) => throw new NotImplementedException();
        public void SetTrigger(int id) => throw new NotImplementedException();
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => throw new NotImplementedException();
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => throw new NotImplementedException();
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => throw new NotImplementedException();
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => throw new NotImplementedException();
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) => throw new NotImplementedException();
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) => throw new NotImplementedException();
    }
    public partial class AnimatorControllerParameter
    {
        public int nameHash => throw new NotImplementedException();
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
        public static Camera main => throw new NotImplementedException();
        public float fieldOfView { get; set; }
        public CameraType cameraType { get; set; }
        public Vector3 WorldToScreenPoint(Vector3 position) => throw new NotImplementedException();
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
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) => throw new NotImplementedException();
    }
    public partial struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }
    public partial struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }
    public static partial class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) => throw new NotImplementedException();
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
        public Keyframe(float time, float value) { }
    }
    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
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
        public int positionCount { get; set; }
        public bool useWorldSpace { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; }
        public void SetPosition(int index, Vector3 position) => throw new NotImplementedException();
    }
    public partial class Material : Object
    {
        public Material(Shader shader) { }
        public Material(Material source) { }
        public Texture mainTexture { get; set; }
        public Color color { get; set; }
        public void SetColor(string name, Color value) => throw new NotImplementedException();
        public void SetFloat(string name, float value) => throw new NotImplementedException();
        public void SetTexture(string name, Texture value) => throw new NotImplementedException();
        public void EnableKeyword(string keyword) => throw new NotImplementedException();
    }
    public sealed partial class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) => throw new NotImplementedException();
        public void SetColor(int nameID, Color value) => throw new NotImplementedException();
        public void SetFloat(int nameID, float value) => throw new NotImplementedException();
    }
    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public partial class MeshRenderer : Renderer
    {
    }
    public sealed partial class ParticleSystem : Component
    {
        public ParticleSystem.MainModule main => throw new NotImplementedException();
        public ParticleSystem.EmissionModule emission => throw new NotImplementedException();
        public ParticleSystem.ShapeModule shape => throw new NotImplementedException();
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime => throw new NotImplementedException();
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime => throw new NotImplementedException();
        public ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime => throw new NotImplementedException();
        public ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime => throw new NotImplementedException();
        public ParticleSystem.ForceOverLifetimeModule forceOverLifetime => throw new NotImplementedException();
        public ParticleSystem.RotationOverLifetimeModule rotationOverLifetime => throw new NotImplementedException();
        public ParticleSystem.RotationBySpeedModule rotationBySpeed => throw new NotImplementedException();
        public ParticleSystem.NoiseModule noise => throw new NotImplementedException();
        public ParticleSystem.CollisionModule collision => throw new NotImplementedException();
        public ParticleSystem.TextureSheetAnimationModule textureSheetAnimation => throw new NotImplementedException();
        public void Play() => throw new NotImplementedException();
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => throw new NotImplementedException();
        public void Emit(int count) => throw new NotImplementedException();
        public void Emit(ParticleSystem.EmitParams emitParams, int count) => throw new NotImplementedException();
        public partial struct Burst
        {
            public Burst(float _time, ParticleSystem.MinMaxCurve _count) { }
        }
        public partial struct CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public ParticleSystemCollisionQuality quality { get; set; }
            public ParticleSystem.MinMaxCurve bounce { get; set; }
            public ParticleSystem.MinMaxCurve dampen { get; set; }
            public bool enableDynamicColliders { get; set; }
            public float radiusScale { get; set; }
            public void SetPlane(int index, Transform transform) => throw new NotImplementedException();
        }
        public partial struct ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxGradient color { get; set; }
        }
        public partial struct EmissionModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve rateOverTime { get; set; }
            public float rateOverTimeMultiplier { get; set; }
            public void SetBursts(ParticleSystem.Burst[] bursts) => throw new NotImplementedException();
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
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public ParticleSystem.MinMaxCurve x { get; set; }
            public ParticleSystem.MinMaxCurve y { get; set; }
            public ParticleSystem.MinMaxCurve z { get; set; }
        }
        public partial struct LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve limit { get; set; }
            public ParticleSystem.MinMaxCurve drag { get; set; }
            public bool multiplyDragByParticleSize { get; set; }
            public bool multiplyDragByParticleVelocity { get; set; }
        }
        public partial struct MainModule
        {
            public float duration { get; set; }
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public int maxParticles { get; set; }
            public ParticleSystem.MinMaxCurve startLifetime { get; set; }
            public float startLifetimeMultiplier { get; set; }
            public ParticleSystem.MinMaxCurve startSpeed { get; set; }
            public float startSpeedMultiplier { get; set; }
            public bool startSize3D { get; set; }
            public ParticleSystem.MinMaxCurve startSize { get; set; }
            public float startSizeMultiplier { get; set; }
            public bool startRotation3D { get; set; }
            public ParticleSystem.MinMaxCurve startRotation { get; set; }
            public ParticleSystem.MinMaxGradient startColor { get; set; }
            public ParticleSystem.MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public ParticleSystemStopAction stopAction { get; set; }
        }
        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { }
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public static implicit operator ParticleSystem.MinMaxCurve(float constant) => throw new NotImplementedException();
        }
        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max) { }
            public static implicit operator ParticleSystem.MinMaxGradient(Color color) => throw new NotImplementedException();
            public static implicit operator ParticleSystem.MinMaxGradient(Gradient gradient) => throw new NotImplementedException();
        }
        public partial struct NoiseModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve strength { get; set; }
            public float frequency { get; set; }
            public int octaveCount { get; set; }
            public ParticleSystem.MinMaxCurve scrollSpeed { get; set; }
        }
        public partial struct RotationBySpeedModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public ParticleSystem.MinMaxCurve x { get; set; }
            public ParticleSystem.MinMaxCurve y { get; set; }
            public ParticleSystem.MinMaxCurve z { get; set; }
            public Vector2 range { get; set; }
        }
        public partial struct RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve z { get; set; }
        }
        public partial struct ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
            public float radiusThickness { get; set; }
            public float angle { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; }
        }
        public partial struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystem.MinMaxCurve size { get; set; }
        }
        public partial struct TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public ParticleSystemAnimationMode mode { get; set; }
            public ParticleSystemAnimationType animation { get; set; }
            public ParticleSystemAnimationTimeMode timeMode { get; set; }
            public int numTilesX { get; set; }
            public int numTilesY { get; set; }
            public float fps { get; set; }
            public ParticleSystem.MinMaxCurve frameOverTime { get; set; }
            public ParticleSystem.MinMaxCurve startFrame { get; set; }
        }
        public partial struct VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public ParticleSystem.MinMaxCurve x { get; set; }
            public ParticleSystem.MinMaxCurve y { get; set; }
            public ParticleSystem.MinMaxCurve z { get; set; }
            public ParticleSystem.MinMaxCurve orbitalY { get; set; }
            public ParticleSystem.MinMaxCurve radial { get; set; }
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
        public void SetMeshes(Mesh[] meshes) => throw new NotImplementedException();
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
        public bool enabled { get; set; }
        public Bounds bounds { get; set; }
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; }
        public Material material { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => throw new NotImplementedException();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => throw new NotImplementedException();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => throw new NotImplementedException();
    }
    public partial struct RenderParams
    {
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
    }
    public sealed partial class Shader : Object
    {
        public static Shader Find(string name) => throw new NotImplementedException();
        public static int PropertyToID(string name) => throw new NotImplementedException();
        public static void SetGlobalFloat(int nameID, float value) => throw new NotImplementedException();
    }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }
    public sealed partial class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => throw new NotImplementedException();
        public TerrainData terrainData { get; set; }
        public bool drawHeightmap { get; set; }
        public bool drawTreesAndFoliage { get; set; }
        public float SampleHeight(Vector3 worldPosition) => throw new NotImplementedException();
    }
    public sealed partial class TerrainData : Object
    {
        public Vector3 size { get; set; }
        public int alphamapWidth => throw new NotImplementedException();
        public int alphamapHeight => throw new NotImplementedException();
        public int alphamapLayers => throw new NotImplementedException();
        public TerrainLayer[] terrainLayers { get; set; }
        public DetailPrototype[] detailPrototypes { get; set; }
        public float[,,] GetAlphamaps(int x, int y, int width, int height) => throw new NotImplementedException();
        public int detailResolution => throw new NotImplementedException();
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer) => throw new NotImplementedException();
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details) => throw new NotImplementedException();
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
        public void Evaluate(Vector3[] directions, Color[] results) => throw new NotImplementedException();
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
