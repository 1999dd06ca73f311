// Stand-in for Unity: physics part of the engine surface the game calls (UnityEngine and its packages can't be had here).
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
    public sealed partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }
    public sealed partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; }
        public float height { get; set; }
        public int direction { get; set; }
    }
    public partial class CharacterController : Collider
    {
        public CollisionFlags Move(Vector3 motion) => throw new NotImplementedException();
        public bool isGrounded => throw new NotImplementedException();
        public Vector3 velocity => throw new NotImplementedException();
        public Vector3 center { get; set; }
        public float height { get; set; }
    }
    public partial class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; }
        public float projectionAngle { get; set; }
    }
    public partial class Collider : Component
    {
        public bool enabled { get; set; }
        public Rigidbody attachedRigidbody => throw new NotImplementedException();
        public bool isTrigger { get; set; }
        public Bounds bounds => throw new NotImplementedException();
        public PhysicsMaterial sharedMaterial { get; set; }
    }
    public partial class Collision
    {
        public Collider collider => throw new NotImplementedException();
        public Vector3 relativeVelocity => throw new NotImplementedException();
        public int contactCount => throw new NotImplementedException();
        public ContactPoint GetContact(int index) => throw new NotImplementedException();
    }
    public enum CollisionDetectionMode
    {
        ContinuousSpeculative=3,
    }
    [Flags] public enum CollisionFlags
    {
        Above=2,
    }
    public partial struct ContactPoint
    {
        public Vector3 point => throw new NotImplementedException();
        public Vector3 normal => throw new NotImplementedException();
        public Collider thisCollider => throw new NotImplementedException();
    }
    public enum ForceMode
    {
        Acceleration=5,
        VelocityChange=2,
    }
    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; }
        public bool enablePreprocessing { get; set; }
    }
    public sealed partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }
    public static partial class Physics
    {
        /// <summary>Moves the bodies and raises trigger and collision messages; the frame loop calls it after FixedUpdate.</summary>
        internal static void Step(float deltaTime) { }
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => throw new NotImplementedException();
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) => throw new NotImplementedException();
    }
    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; }
        public float staticFriction { get; set; }
    }
    public enum QueryTriggerInteraction
    {
        UseGlobal=0,
        Ignore=1,
    }
    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => throw new NotImplementedException();
        public Rigidbody rigidbody => throw new NotImplementedException();
        public int triangleIndex => throw new NotImplementedException();
    }
    public partial class Rigidbody : Component
    {
        public float mass { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; }
        public int solverIterations { get; set; }
        public int solverVelocityIterations { get; set; }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => throw new NotImplementedException();
        public void AddForce(Vector3 force, ForceMode mode) => throw new NotImplementedException();
    }
    public enum RigidbodyInterpolation
    {
        None=0,
        Interpolate=1,
    }
    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }
    public sealed partial class SphereCollider : Collider
    {
        public float radius { get; set; }
    }
    public sealed partial class TerrainCollider : Collider
    {
    }
}
