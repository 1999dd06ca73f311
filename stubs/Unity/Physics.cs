// Stand-in for Unity: the physics part of the engine surface the game calls (UnityEngine and its packages can't be had here).
// Colliders are tested by their world bounds (axis-aligned boxes, spheres as spheres); bodies move box against box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;
        bool m_Fitted;
        public Vector3 center { get { Fit(); return m_Center; } set { Fit(); m_Center = value; Reshaped(); } }
        public Vector3 size { get { Fit(); return m_Size; } set { Fit(); m_Size = value; Reshaped(); } }

        /// <summary>A new box takes the bounds of the mesh beside it, as Unity's does when added.</summary>
        void Fit()
        {
            if (m_Fitted) return;
            m_Fitted = true;
            if (TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
            {
                m_Center = filter.sharedMesh.bounds.center;
                m_Size = filter.sharedMesh.bounds.size;
            }
        }

        internal override Bounds World() => Box(center, size);
    }
    public sealed partial class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;
        public Vector3 center { get => m_Center; set { m_Center = value; Reshaped(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Reshaped(); } }
        public float height { get => m_Height; set { m_Height = value; Reshaped(); } }
        public int direction { get => m_Direction; set { m_Direction = value; Reshaped(); } }

        internal override Bounds World()
        {
            float d = 2f * radius, h = Math.Max(height, d);
            return Box(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
        }
    }
    /// <summary>An upright capsule (radius 0.5, step offset 0.3, as Unity's defaults) moved only by Move.</summary>
    public partial class CharacterController : Collider
    {
        const float Radius = 0.5f, StepOffset = 0.3f;
        bool m_Grounded;
        Vector3 m_Velocity;

        /// <summary>Moves the body until it meets a collider: floors within the step offset are stood on, walls stop it.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return 0;
            var flags = Physics.Sweep(Collider.Near(World(), motion), World(), c => c == this || Physics.ignoring.Contains((this, c)), motion, StepOffset, out var moved, null);
            transform.position += moved;
            m_Grounded = (flags & CollisionFlags.Below) != 0;
            m_Velocity = Time.deltaTime > 0f ? moved / Time.deltaTime : Vector3.zero;
            return flags;
        }

        public bool isGrounded => m_Grounded;
        public Vector3 velocity => m_Velocity;
        Vector3 m_Center;
        float m_Height = 2f;
        public Vector3 center { get => m_Center; set { m_Center = value; Reshaped(); } }
        public float height { get => m_Height; set { m_Height = value; Reshaped(); } }

        internal override Bounds World()
        {
            var s = transform.lossyScale;
            float d = 2f * Radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            return new Bounds(transform.TransformPoint(center), new Vector3(d, Math.Max(height * Math.Abs(s.y), d), d));
        }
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
        /// <summary>Every collider made, in the order made; the destroyed ones drop out as the triggers are read.</summary>
        static readonly List<Collider> all = new List<Collider>();
        /// <summary>The grid that finds colliders near a place: each cell, Cell metres a side, lists those whose world box
        /// reaches into it, as last placed. Boxes too big for it, and meshes (whose bounds may change), are looked at by every query.</summary>
        static readonly Dictionary<(int, int, int), List<Collider>> grid = new();
        static readonly List<Collider> wide = new List<Collider>();
        /// <summary>Made but not yet placed: a collider is placed once it is live, as the scene read it then.</summary>
        static readonly List<Collider> unplaced = new List<Collider>();
        /// <summary>Cells are Cell metres a side; a query looks Margin further; boxes that reach past Reach go with the wide ones.</summary>
        const float Cell = 8f, Margin = 0.5f, Reach = 1e5f;
        static int made, looks;
        /// <summary>The cells that hold any collider.</summary>
        static (int x, int y, int z) first = (int.MaxValue, int.MaxValue, int.MaxValue), last = (int.MinValue, int.MinValue, int.MinValue);
        // Physics' own bookkeeping, which a copy doesn't take.
        readonly int order = made++;
        [NonSerialized] bool placed, isWide;
        [NonSerialized] int looked;
        [NonSerialized] Bounds box;
        [NonSerialized] (int x, int y, int z) from, to;

        public Collider()
        {
            all.Add(this);
            unplaced.Add(this);
        }

        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public bool isTrigger { get; set; }
        public Bounds bounds => World();
        public PhysicsMaterial sharedMaterial { get; set; }

        /// <summary>The shape's box in world space; a collider with no shape of its own has an empty one.</summary>
        internal virtual Bounds World() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The world box around a local box (center, size) carried through the transform.</summary>
        internal Bounds Box(Vector3 center, Vector3 size)
        {
            var t = transform;
            Vector3 Arm(float x, float y, float z)
            {
                var v = t.TransformVector(new Vector3(x, y, z));
                return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
            }
            return new Bounds(t.TransformPoint(center), Arm(size.x, 0f, 0f) + Arm(0f, size.y, 0f) + Arm(0f, 0f, size.z));
        }

        /// <summary>Not destroyed, switched on, on an object active in the hierarchy.</summary>
        internal bool Live => this != null && enabled && gameObject.activeInHierarchy;

        /// <summary>The shape changed: its box is taken anew at the next query.</summary>
        internal void Reshaped() => transform.Moved();

        /// <summary>The colliders physics sees now of those given, with their world boxes, in the order made.</summary>
        internal static List<(Collider c, Bounds b)> Scene(IEnumerable<Collider> among)
        {
            Sync();
            return among.Where(c => c.Live && c.box.size != Vector3.zero).OrderBy(c => c.order).Select(c => (c, c.box)).ToList();
        }

        /// <summary>The triggers physics sees now, with their world boxes, in the order made; the destroyed colliders drop out.</summary>
        internal static List<(Collider c, Bounds b)> Triggers()
        {
            all.RemoveAll(c =>
            {
                if (!c.destroyed) return false;
                c.Unplace();
                return true;
            });
            return Scene(all.Where(c => c.isTrigger));
        }

        /// <summary>The colliders physics sees now that may meet a box swept along a direction (normalized or zero) for a
        /// length, with their world boxes, in the order made: those in the cells along the way, and the wide ones.</summary>
        internal static List<(Collider c, Bounds b)> Near(Bounds region, Vector3 direction, float length)
        {
            Sync();
            looks++;
            var found = new List<Collider>();
            void Take(Collider c)
            {
                if (c.looked == looks) return;
                c.looked = looks;
                found.Add(c);
            }
            foreach (var c in wide) Take(c);
            if (Far(region) || !float.IsFinite(direction.sqrMagnitude) || float.IsNaN(length) || direction == Vector3.zero && length > Margin)
            {
                foreach (var c in all) if (c.placed) Take(c);
            }
            else if (first.x <= last.x)
            {
                region.Expand(2f * Margin);
                // Past the cells that hold colliders the way meets nothing more.
                float[] lo = Physics.Of(region.min), hi = Physics.Of(region.max), d = Physics.Of(direction),
                    start = { first.x * Cell, first.y * Cell, first.z * Cell }, end = { (last.x + 1) * Cell, (last.y + 1) * Cell, (last.z + 1) * Cell };
                length = direction == Vector3.zero ? 0f : Math.Max(length, 0f);
                for (int i = 0; i < 3; i++)
                {
                    if (d[i] > 0f) length = Math.Min(length, Math.Max(0f, (end[i] - lo[i]) / d[i]));
                    if (d[i] < 0f) length = Math.Min(length, Math.Max(0f, (start[i] - hi[i]) / d[i]));
                }
                int steps = Math.Max(1, (int)Math.Ceiling(length / Cell));
                for (int k = 0; k < steps; k++)
                {
                    var piece = new Bounds(region.center + direction * (length * k / steps), region.size);
                    piece.Encapsulate(new Bounds(region.center + direction * (length * (k + 1) / steps), region.size));
                    var (a, b) = (CellOf(piece.min), CellOf(piece.max));
                    for (int x = Math.Max(a.x, first.x); x <= Math.Min(b.x, last.x); x++)
                        for (int y = Math.Max(a.y, first.y); y <= Math.Min(b.y, last.y); y++)
                            for (int z = Math.Max(a.z, first.z); z <= Math.Min(b.z, last.z); z++)
                                if (grid.TryGetValue((x, y, z), out var cell)) foreach (var c in cell) Take(c);
                }
            }
            found.Sort((a, b) => a.order.CompareTo(b.order));
            return found.Where(c => c.Live && c.box.size != Vector3.zero).Select(c => (c, c.box)).ToList();
        }

        /// <summary>The colliders physics sees now that may meet a box moved by motion an axis at a time: those near the box
        /// around both ends, with their world boxes, in the order made.</summary>
        internal static List<(Collider c, Bounds b)> Near(Bounds box, Vector3 motion)
        {
            box.Encapsulate(new Bounds(box.center + motion, box.size));
            return Near(box, Vector3.zero, 0f);
        }

        /// <summary>Brings the grid up to date: places the colliders newly live, and places anew those under the transforms that
        /// moved (or whose shape changed) since the last query, and the meshes.</summary>
        static void Sync()
        {
            unplaced.RemoveAll(c => c == null);
            foreach (var c in unplaced.Where(c => c.Live).ToList()) c.Place();
            foreach (var t in Transform.moved)
                if (t.stirred)
                    foreach (var g in t.go.Branch(true))
                    {
                        g.tr.stirred = false;
                        foreach (var component in g.components) if (component is Collider { placed: true } c) c.Place();
                    }
            Transform.moved.Clear();
            foreach (var c in wide.OfType<MeshCollider>().ToList()) c.Place();
        }

        /// <summary>Takes the world box now and lists the collider in the cells it reaches, or with the wide ones.</summary>
        void Place()
        {
            var b = World();
            var (lo, hi) = Far(b) ? default : (CellOf(b.min), CellOf(b.max));
            box = b;
            if (placed && !isWide && lo == from && hi == to) return;
            Unplace();
            placed = true;
            unplaced.Remove(this);
            (from, to) = (lo, hi);
            isWide = this is MeshCollider || Far(b) || (hi.x - lo.x + 1L) * (hi.y - lo.y + 1) * (hi.z - lo.z + 1) > 512;
            if (isWide)
            {
                wide.Add(this);
                return;
            }
            first = (Math.Min(first.x, lo.x), Math.Min(first.y, lo.y), Math.Min(first.z, lo.z));
            last = (Math.Max(last.x, hi.x), Math.Max(last.y, hi.y), Math.Max(last.z, hi.z));
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        if (!grid.TryGetValue((x, y, z), out var cell)) grid[(x, y, z)] = cell = new List<Collider>();
                        cell.Add(this);
                    }
        }

        void Unplace()
        {
            if (isWide) wide.Remove(this);
            else if (placed)
                for (int x = from.x; x <= to.x; x++)
                    for (int y = from.y; y <= to.y; y++)
                        for (int z = from.z; z <= to.z; z++)
                            grid[(x, y, z)].Remove(this);
            placed = isWide = false;
        }

        static (int x, int y, int z) CellOf(Vector3 p) => ((int)Math.Floor(p.x / Cell), (int)Math.Floor(p.y / Cell), (int)Math.Floor(p.z / Cell));
        static bool Far(Bounds b) => !(Math.Abs(b.min.x) < Reach && Math.Abs(b.min.y) < Reach && Math.Abs(b.min.z) < Reach
            && Math.Abs(b.max.x) < Reach && Math.Abs(b.max.y) < Reach && Math.Abs(b.max.z) < Reach);
    }
    public partial class Collision
    {
        readonly Collider m_Collider;
        readonly Vector3 m_Relative;
        readonly ContactPoint m_Contact;

        internal Collision(Collider collider, Vector3 relativeVelocity, ContactPoint contact)
        {
            m_Collider = collider;
            m_Relative = relativeVelocity;
            m_Contact = contact;
        }

        public Collider collider => m_Collider;
        public Vector3 relativeVelocity => m_Relative;
        /// <summary>
        /// Always one contact here, taken on the bounding boxes; Unity's collision can carry
        /// several contact points.
        /// </summary>
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => index == 0 ? m_Contact : throw new ArgumentOutOfRangeException(nameof(index));
    }
    public enum CollisionDetectionMode
    {
        /// <summary>
        /// Only ContinuousSpeculative is defined in this stub, and the mode set on a body is never
        /// read; Unity also has Discrete, Continuous and ContinuousDynamic, which change how fast
        /// bodies are swept.
        /// </summary>
        ContinuousSpeculative=3,
    }
    [Flags] public enum CollisionFlags
    {
        Sides=1,
        Above=2,
        Below=4,
    }
    public partial struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
    }
    public enum ForceMode
    {
        Force=0,
        Impulse=1,
        Acceleration=5,
        VelocityChange=2,
    }
    public partial class Joint : Component
    {
        /// <summary>
        /// Joint and CharacterJoint settings are only stored: no step here reads them, so joined
        /// bodies move apart freely, unlike Unity, where a joint holds the bodies together within
        /// its limits.
        /// </summary>
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; }
        public bool enablePreprocessing { get; set; }
    }
    public sealed partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds World() => sharedMesh == null ? base.World() : Box(sharedMesh.bounds.center, sharedMesh.bounds.size);
    }
    public static partial class Physics
    {
        const float Skin = 1e-3f;
        static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        /// <summary>(trigger, body) pairs that overlapped at the last step.</summary>
        static HashSet<(Collider, Collider)> inside = new HashSet<(Collider, Collider)>();
        /// <summary>Pairs kept from stopping each other, both ways round.</summary>
        internal static readonly HashSet<(Collider, Collider)> ignoring = new HashSet<(Collider, Collider)>();

        /// <summary>Moves the bodies and raises trigger and collision messages; the frame loop calls it after FixedUpdate.</summary>
        internal static void Step(float deltaTime)
        {
            Rigidbody.all.RemoveAll(r => r == null);
            ignoring.RemoveWhere(p => p.Item1 == null || p.Item2 == null);
            foreach (var body in Rigidbody.all.ToList())
            {
                if (!body.isKinematic && body.gameObject.activeInHierarchy) Integrate(body, deltaTime);
                body.m_Accel = body.m_Push = Vector3.zero;
            }

            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in Collider.Triggers())
            {
                foreach (var m in Collider.Near(t.b, Vector3.zero, 0f).Where(s => s.c is CharacterController || s.c.attachedRigidbody != null))
                {
                    if (m.c != t.c && (m.c.attachedRigidbody == null || m.c.attachedRigidbody != t.c.attachedRigidbody)
                        && !now.Contains((m.c, t.c)) && Touch(t.b, m.b))
                        now.Add((t.c, m.c));
                }
            }
            var before = inside;
            inside = now;
            // Only enter and exit are raised for triggers, and collisions only raise
            // OnCollisionEnter; Unity also sends OnTriggerStay, OnCollisionStay and
            // OnCollisionExit.
            foreach (var (t, m) in now.Where(p => !before.Contains(p)).ToList()) Meet("OnTriggerEnter", t, m);
            foreach (var (t, m) in before.Where(p => !now.Contains(p) && p.Item1.Live && p.Item2.Live).ToList()) Meet("OnTriggerExit", t, m);
        }

        /// <summary>Gravity, forces and damping, then the move box against box: what it meets stops it (or bounces it) along
        /// the normal, a floor rubs it to rest, and a collider newly met hears OnCollisionEnter as the body does.</summary>
        static void Integrate(Rigidbody body, float dt)
        {
            var v = (body.linearVelocity + (Gravity + body.m_Accel) * dt + body.m_Push) / (1f + body.linearDamping * dt);
            var t = body.transform;
            var own = Collider.Scene(body.GetComponentsInChildren<Collider>()).Where(s => !s.c.isTrigger && s.c.attachedRigidbody == body).ToList();
            var met = new HashSet<Collider>();
            if (own.Count == 0)
            {
                t.position += v * dt;
            }
            else
            {
                var box = own[0].b;
                foreach (var s in own) box.Encapsulate(s.b);
                var touched = new List<(Collider c, Vector3 n, Vector3 p)>();
                var flags = Sweep(Collider.Near(box, v * dt), box, c => c.attachedRigidbody == body || own.Any(s => ignoring.Contains((s.c, c))), v * dt, 0f, out var moved, touched);
                t.position += moved;
                var material = own[0].c.sharedMaterial;
                var hit = v;
                foreach (var (c, n, p) in touched)
                {
                    float into = Vector3.Dot(v, n);
                    if (into < 0f) v -= n * (into * (1f + (into < -2f && material != null ? material.bounciness : 0f)));
                    met.Add(c);
                    if (body.m_Touching.Contains(c)) continue;
                    var other = c.attachedRigidbody;
                    var relative = hit - (other != null ? other.linearVelocity : Vector3.zero);
                    Host.Send(body.gameObject, "OnCollisionEnter", new Collision(c, relative, new ContactPoint(p, n, own[0].c)));
                    // The other collider's body is only told of the hit, and its velocity is left
                    // as it was; in Unity the contact pushes both bodies, weighed by their masses.
                    Host.Send(other != null ? other.gameObject : c.gameObject, "OnCollisionEnter", new Collision(own[0].c, -relative, new ContactPoint(p, -n, c)));
                }
                if ((flags & CollisionFlags.Below) != 0)
                {
                    var rub = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, (material != null ? material.dynamicFriction : 0.6f) * 9.81f * dt);
                    v = new Vector3(rub.x, v.y, rub.z);
                    body.angularVelocity = Vector3.zero;
                }
            }
            body.m_Touching = met;
            body.linearVelocity = v;
            var w = body.angularVelocity;
            if (w.sqrMagnitude > 0f)
            {
                t.rotation = Quaternion.AngleAxis(w.magnitude * Mathf.Rad2Deg * dt, w.normalized) * t.rotation;
                body.angularVelocity = w / (1f + body.angularDamping * dt);
            }
        }

        /// <summary>Moves a box by motion, x then z then y, against the solid colliders it doesn't skip: each axis stops at the
        /// first face ahead (Sides, Above), and the face of a still collider it already sticks through keeps it from going
        /// deeper, as Unity's depenetration would; going down it stands on the highest top below its feet plus step (Below).</summary>
        internal static CollisionFlags Sweep(List<(Collider c, Bounds b)> scene, Bounds body, Func<Collider, bool> skip, Vector3 motion, float step,
            out Vector3 moved, List<(Collider c, Vector3 n, Vector3 p)> touched)
        {
            float[] lo = Of(body.min), hi = Of(body.max), want = Of(motion), start = Of(body.min);
            var solid = scene.Where(s => !s.c.isTrigger && !skip(s.c)).Select(s => (s.c, lo: Of(s.b.min), hi: Of(s.b.max))).ToList();
            CollisionFlags flags = 0;
            foreach (int a in new[] { 0, 2, 1 })
            {
                float d = want[a];
                foreach (var o in solid)
                {
                    bool across = true;
                    for (int i = 0; i < 3; i++)
                        if (i != a) across &= lo[i] + (i == 1 ? step : 0f) < o.hi[i] - Skin && hi[i] > o.lo[i] + Skin;
                    if (!across) continue;
                    float was = d;
                    if (a == 1 && d <= 0f)
                    {
                        if (o.hi[1] <= lo[1] + step + Skin && o.hi[1] > lo[1] + d) d = o.hi[1] - lo[1];
                    }
                    else if (d > 0f && o.lo[a] >= hi[a] - Skin) d = Math.Min(d, Math.Max(0f, o.lo[a] - hi[a]));
                    else if (d < 0f && o.hi[a] <= lo[a] + Skin) d = Math.Max(d, Math.Min(0f, o.hi[a] - lo[a]));
                    else if (d != 0f && (d > 0f ? o.lo[a] > lo[a] + Skin : o.hi[a] < hi[a] - Skin) && o.c.attachedRigidbody == null) d = 0f;
                    if (d == was) continue;
                    flags |= a != 1 ? CollisionFlags.Sides : was > 0f ? CollisionFlags.Above : CollisionFlags.Below;
                    var n = new float[3];
                    n[a] = was > 0f ? -1f : 1f;
                    var p = new float[3];
                    for (int i = 0; i < 3; i++) p[i] = Math.Clamp((lo[i] + hi[i]) / 2f, o.lo[i], o.hi[i]);
                    touched?.Add((o.c, To(n), To(p)));
                }
                lo[a] += d;
                hi[a] += d;
            }
            moved = new Vector3(lo[0] - start[0], lo[1] - start[1], lo[2] - start[2]);
            return flags;
        }

        internal static float[] Of(Vector3 v) => new[] { v.x, v.y, v.z };
        static Vector3 To(float[] v) => new Vector3(v[0], v[1], v[2]);

        static bool Touch(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        /// <summary>Tells both colliders (and a body's rigidbody object) of the other, as Unity does.</summary>
        static void Meet(string message, Collider a, Collider b)
        {
            foreach (var (to, other) in new[] { (a, b), (b, a) })
            {
                Host.Send(to.gameObject, message, other);
                var r = to.attachedRigidbody;
                if (r != null && r.gameObject != to.gameObject) Host.Send(r.gameObject, message, other);
            }
        }

        /// <summary>The colliders a query sees: in the layer mask, and triggers unless asked to ignore them.</summary>
        static IEnumerable<(Collider c, Bounds b)> Query(List<(Collider c, Bounds b)> near, int layerMask, QueryTriggerInteraction triggers) =>
            near.Where(s => (layerMask & (1 << s.c.gameObject.layer)) != 0 && !(s.c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>Hits of a ray, or of a sphere of the radius swept along it, nearest first. A collider the cast starts in is
        /// left out, or with overlaps reported at distance 0 as the sphere casts that return many do.</summary>
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, bool overlaps)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var (c, b) in Query(Collider.Near(new Bounds(origin, Vector3.one * (2f * Math.Max(radius, 0f))), dir, maxDistance), layerMask, triggers))
            {
                float t;
                Vector3 n;
                if (c is SphereCollider)
                {
                    var m = origin - b.center;
                    float r = b.extents.x + radius, h = Vector3.Dot(m, dir), k = m.sqrMagnitude - r * r, disc = h * h - k;
                    if (k > 0f && h > 0f || disc < 0f) continue;
                    t = -h - (float)Math.Sqrt(disc);
                    n = (origin + dir * t - b.center).normalized;
                }
                else
                {
                    b.Expand(2f * radius);
                    if (!Enter(origin, dir, b, out t, out n)) continue;
                }
                if (t > maxDistance) continue;
                if (t < 0f)
                {
                    if (overlaps) hits.Add(new RaycastHit { normal = -dir, m_Collider = c });
                    continue;
                }
                hits.Add(new RaycastHit { point = origin + dir * t - n * radius, normal = n, distance = t, m_Collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        /// <summary>Where a ray enters a box (t below 0 when it starts inside) and that face's normal.</summary>
        static bool Enter(Vector3 origin, Vector3 dir, Bounds box, out float t, out Vector3 normal)
        {
            float[] o = Of(origin), d = Of(dir), lo = Of(box.min), hi = Of(box.max), n = new float[3];
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { t = 0f; normal = default; return false; }
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (Math.Min(a, b) > near)
                {
                    near = Math.Min(a, b);
                    Array.Clear(n);
                    n[i] = -Math.Sign(d[i]);
                }
                far = Math.Min(far, Math.Max(a, b));
            }
            t = near;
            normal = To(n);
            return near <= far && far >= 0f;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        /// <summary>Closest a segment comes to a collider: to a sphere's surface, or to a box by alternating projections.</summary>
        static float Gap(Vector3 a, Vector3 b, Collider c, Bounds box)
        {
            Vector3 OnSegment(Vector3 q)
            {
                var ab = b - a;
                return ab.sqrMagnitude > 0f ? a + ab * Math.Clamp(Vector3.Dot(q - a, ab) / ab.sqrMagnitude, 0f, 1f) : a;
            }
            Vector3 InBox(Vector3 q) => new Vector3(Math.Clamp(q.x, box.min.x, box.max.x), Math.Clamp(q.y, box.min.y, box.max.y), Math.Clamp(q.z, box.min.z, box.max.z));
            if (c is SphereCollider) return Vector3.Distance(OnSegment(box.center), box.center) - box.extents.x;
            var p = a;
            for (int i = 0; i < 16; i++) p = OnSegment(InBox(p));
            return Vector3.Distance(p, InBox(p));
        }

        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Query(Collider.Near(new Bounds(start, Vector3.one * (2f * Math.Max(radius, 0f))), (end - start).normalized, (end - start).magnitude), layerMask, queryTriggerInteraction).Any(s => Gap(start, end, s.c, s.b) <= radius);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        /// <summary>Keeps the two colliders from stopping each other's bodies; queries still see both.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                ignoring.Add((collider1, collider2));
                ignoring.Add((collider2, collider1));
            }
            else
            {
                ignoring.Remove((collider1, collider2));
                ignoring.Remove((collider2, collider1));
            }
        }
    }
    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name)
        {
            this.name = name;
            dynamicFriction = staticFriction = 0.6f;
        }

        public float bounciness { get; set; }
        public float dynamicFriction { get; set; }
        public float staticFriction { get; set; }
    }
    public enum QueryTriggerInteraction
    {
        UseGlobal=0,
        /// <summary>
        /// There is no Collide value here, and UseGlobal always lets triggers be hit; in Unity,
        /// Collide exists and UseGlobal follows Physics.queriesHitTriggers.
        /// </summary>
        Ignore=1,
    }
    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        /// <summary>Hits are taken on bounds, never on a mesh's triangles: none.</summary>
        public int triangleIndex => -1;
    }
    public partial class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        /// <summary>Acceleration and velocity change gathered by AddForce for the next step.</summary>
        internal Vector3 m_Accel, m_Push;
        /// <summary>Colliders the body touched at the last step.</summary>
        internal HashSet<Collider> m_Touching = new HashSet<Collider>();

        public Rigidbody() { all.Add(this); }

        /// <summary>
        /// Mass only divides AddForce's Force and Impulse; collisions here ignore it, unlike Unity,
        /// where mass sets how bodies push each other.
        /// </summary>
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>
        /// Interpolation, detection mode, depenetration speed and solver iterations are kept but
        /// never read in this stub; Unity uses each of them in its simulation.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>Pushes the body as AddForce does; the stand-in gives it no turn from where the push lands.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);
        /// <summary>Force and Impulse are divided by the mass; Force and Acceleration act over the step, the others at once.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            var change = mode == ForceMode.Force || mode == ForceMode.Impulse ? force / mass : force;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) m_Accel += change;
            else m_Push += change;
        }
    }
    public enum RigidbodyInterpolation
    {
        None=0,
        /// <summary>
        /// Extrapolate is not defined in this stub, unlike Unity's enum, and the setting has no
        /// effect here either way.
        /// </summary>
        Interpolate=1,
    }
    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }
    public sealed partial class SphereCollider : Collider
    {
        float m_Radius = 0.5f;
        public float radius { get => m_Radius; set { m_Radius = value; Reshaped(); } }

        internal override Bounds World()
        {
            var s = transform.lossyScale;
            return new Bounds(transform.position, Vector3.one * (2f * radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)))));
        }
    }
    public sealed partial class TerrainCollider : Collider
    {
    }
}
