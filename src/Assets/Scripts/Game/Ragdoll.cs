using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Knocked flat, then left to Unity's joints and an impulse: a rigid body and a CharacterJoint per
/// limb of the model's skeleton, each with a capsule sized from the skin that hangs on it. It lasts
/// until it lands and settles, then freezes where it lies. The mesh itself is left alone; if no skin
/// can be read, the bones alone decide the parts, and with no bones at all one box holds the whole model.
/// </summary>
public class Ragdoll : MonoBehaviour
{
    // — every length here is a share of the body's own size —

    const float Twig = 0.14f;       // a limb shorter than this is not worth a part of its own
    /// <summary>
    /// It is also compared against squared speed in Update: 0.04 means 0.2 m/s.
    /// </summary>
    const float Stub = 0.04f;       // a small share: of the vertices for a heavy bone, of the size for joint slack
    const float Segment = 0.24f;    // a capsule for every stretch of limb about this long
    const float Stray = 0.6f;       // the share of a part's skin its capsule's radius reaches
    const int MostParts = 24;       // the cap on parts per ragdoll
    const float ExtraGravity = 8f;  // extra pull downward, so bodies fall rather than float

    const float SplatSpeed = 5.5f;  // a hit weaker than this marks nothing
    const int MostSplats = 4;
    const float Settle = 6f;        // stop for good, rested or not — a ragdoll is not a simulation to keep

    /// <summary>
    /// The skin data of every readable mesh read so far, so each mesh is copied out only once.
    /// </summary>
    static readonly Dictionary<Mesh, Skin> read = new Dictionary<Mesh, Skin>();
    class Skin
    {
        public BoneWeight[] weights;
        public Vector3[] vertices;
        public Matrix4x4[] binds;
    }

    /// <summary>
    /// One limb of the ragdoll: a capsule from where its bone is to where the next part starts.
    /// </summary>
    class Part
    {
        public Transform bone;                  // what the mesh skins to, from this point downward
        public Vector3 from, to;                // the capsule along it — equal where the bone is a nub
        public Rigidbody body;
        public Collider shape;
        public CharacterJoint joint;            // to the part above — null but the root
        public float volume;
        public readonly List<float> skin = new List<float>();   // how far its vertices sit from it
    }

    readonly List<Part> parts = new List<Part>();
    readonly Dictionary<Transform, Part> partOf = new Dictionary<Transform, Part>();

    /// <summary>
    /// How every transform this rearranged was, for <see cref="Undo"/>.
    /// </summary>
    readonly List<(Transform bone, Vector3 position, Quaternion rotation)> pose = new List<(Transform, Vector3, Quaternion)>();
    readonly List<(Transform bone, Transform parent, int where, Vector3 scale)> moved = new List<(Transform, Transform, int, Vector3)>();
    readonly List<(SkinnedMeshRenderer skin, bool was)> skins = new List<(SkinnedMeshRenderer, bool)>();
    readonly HashSet<Transform> bones = new HashSet<Transform>();
    readonly List<(Vector3 point, Transform bone)> points = new List<(Vector3, Transform)>();
    readonly Dictionary<Transform, List<Vector3>> pointsOf = new Dictionary<Transform, List<Vector3>>();
    readonly Dictionary<Transform, List<Transform>> children = new Dictionary<Transform, List<Transform>>();
    readonly Dictionary<Transform, float> reaches = new Dictionary<Transform, float>();
    readonly Dictionary<Transform, int> carries = new Dictionary<Transform, int>();

    float size;              // the model's, which decides what is a twig, a stub and a segment
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    // ResetStatics, because `read` survives between play sessions when the domain is not reloaded.
    static void ResetStatics() => read.Clear();

    public bool Frozen { get; private set; }

    float since, still, streakUntil, lastSplat = -1f;
    int splats;
    BloodSmear.Streak streak;
    Transform streakBone;
    Vector3 streakPoint, streakNormal;

    /// <summary>
    /// Turn a model into a ragdoll and throw it with the given velocity and spin.
    /// </summary>
    public static Ragdoll Fall(GameObject model, Vector3 velocity, Vector3 spin)
    {
        var doll = model.AddComponent<Ragdoll>();
        doll.Build();
        doll.Launch(velocity, spin);
        return doll;
    }

    /// <summary>
    /// Read the skins, pick the bones that carry weight, and grow the parts, colliders and joints.
    /// </summary>
    void Build()
    {
        // The root's own pose comes first, so Undo puts the model back where it stood.
        pose.Add((transform, transform.localPosition, transform.localRotation));
        bool weighed = false;
        foreach (var skin in GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            skins.Add((skin, skin.updateWhenOffscreen));
            // Bounds must follow the bones once they fly apart, or the mesh can be culled while
            // still on screen; the old setting is kept for Undo.
            skin.updateWhenOffscreen = true;
            weighed |= Weigh(skin);
        }
        if (!weighed)
        {
            // Without vertices every bone counts; one far from the bone above it is a prop, not a limb.
            float span = Span(null);
            var stray = new List<Transform>();
            foreach (var bone in bones)
            {
                var up = Above(bone);
                // Stray's 0.6 of the body size: on a body 1.8 across, a bone more than 1.08 from
                // the bone above it is dropped.
                if (up != null && Vector3.Distance(up.position, bone.position) > Stray * span) stray.Add(bone);
            }
            foreach (var bone in stray) bones.Remove(bone);
        }
        // Vertices, where any were read, give a tighter size than bones.
        size = Span(points.Count > 0 ? points : null);
        foreach (var bone in bones) pose.Add((bone, bone.localPosition, bone.localRotation));

        if (bones.Count == 0) Whole();
        else
        {
            Skeleton();
            Gather();
            // The floor keeps the division finite. The largest part weighs 5, and one with half
            // its volume weighs 3.
            float biggest = 1e-6f;
            foreach (var part in parts) biggest = Mathf.Max(biggest, Shape(part));
            foreach (var part in parts) part.body.mass = Mathf.Lerp(1f, 5f, part.volume / biggest);
        }

        // Parts never push on one another, so capsules that overlap at a joint stay put. With at
        // most 24 parts that is 276 pairs.
        for (int i = 0; i < parts.Count; i++)
            for (int j = i + 1; j < parts.Count; j++)
                Physics.IgnoreCollision(parts[i].shape, parts[j].shape);

        // The local player's own body never catches on the corpse.
        if (Prey.Local != null && Prey.Local.Body != null)
            foreach (var collider in Prey.Local.Body.GetComponentsInChildren<Collider>())
                foreach (var part in parts)
                    Physics.IgnoreCollision(part.shape, collider);
    }

    /// <summary>
    /// Collect a skinned mesh's bones and, where the mesh is readable, where each vertex sits and
    /// which bone carries it. False where only the bones could be had.
    /// </summary>
    bool Weigh(SkinnedMeshRenderer renderer)
    {
        var skinBones = renderer.bones;
        var mesh = renderer.sharedMesh;
        Skin skin = null;
        // Only readable meshes can be copied out. A mesh that fails the checks below stays cached
        // and fails them the same way next time.
        if (mesh != null && mesh.isReadable && !read.TryGetValue(mesh, out skin))
            read[mesh] = skin = new Skin { weights = mesh.boneWeights, vertices = mesh.vertices, binds = mesh.bindposes };

        // Vertices can only be tied to bones when there is a weight per vertex and a bind pose per
        // bone; otherwise every bone inside the model counts.
        if (skin == null || skin.weights.Length == 0 || skin.weights.Length != skin.vertices.Length
            || skin.binds.Length != skinBones.Length)
        {
            foreach (var bone in skinBones)
                if (bone != null && bone.IsChildOf(transform)) bones.Add(bone);
            return false;
        }

        var matrices = new Matrix4x4[skinBones.Length];
        var weighted = new bool[skinBones.Length];
        for (int i = 0; i < skinBones.Length; i++)
            if (skinBones[i] != null) matrices[i] = skinBones[i].localToWorldMatrix * skin.binds[i];

        for (int k = 0; k < skin.vertices.Length; k++)
        {
            var weight = skin.weights[k];
            // A bone counts as carrying skin only where some vertex leans on it by more than 5%.
            if (weight.weight0 > 0.05f) weighted[weight.boneIndex0] = true;
            if (weight.weight1 > 0.05f) weighted[weight.boneIndex1] = true;
            if (weight.weight2 > 0.05f) weighted[weight.boneIndex2] = true;
            if (weight.weight3 > 0.05f) weighted[weight.boneIndex3] = true;

            // Only the main bone places the vertex, through that bone's current pose, so each
            // point sits where the mesh would draw it if that bone alone moved it, and each vertex
            // lands in exactly one bone's list.
            var bone = skinBones[weight.boneIndex0];      // a vertex belongs to its main bone
            if (bone == null) continue;
            var point = matrices[weight.boneIndex0].MultiplyPoint3x4(skin.vertices[k]);
            points.Add((point, bone));
            if (!pointsOf.TryGetValue(bone, out var carried)) pointsOf[bone] = carried = new List<Vector3>();
            carried.Add(point);
        }

        for (int i = 0; i < skinBones.Length; i++)
            if (weighted[i] && skinBones[i] != null && skinBones[i].IsChildOf(transform)) bones.Add(skinBones[i]);
        return true;
    }

    /// <summary>
    /// The body's largest extent: over its vertices, else its bones, else its renderers — never under 0.3.
    /// </summary>
    float Span(List<(Vector3 point, Transform bone)> vertices)
    {
        var box = new Bounds(transform.position, Vector3.zero);
        bool any = false;
        void Take(Vector3 p)
        {
            if (any) box.Encapsulate(p);
            else box = new Bounds(p, Vector3.zero);
            any = true;
        }

        if (vertices != null)
            foreach (var (point, _) in vertices) Take(point);
        else if (bones.Count > 1)
            foreach (var bone in bones) Take(bone.position);
        else
            foreach (var renderer in GetComponentsInChildren<Renderer>())
            {
                Take(renderer.bounds.min);
                Take(renderer.bounds.max);
            }
        // Never under 0.3, so every share of the size stays usable for a tiny model.
        return Mathf.Max(Mathf.Max(box.size.x, box.size.y), Mathf.Max(box.size.z, 0.3f));
    }

    #region — the skeleton —

    /// <summary>
    /// Walk the skeleton, one part per limb worth being: the root that carries the most hangs
    /// everything else off it, and any other root long or heavy enough hangs off the nearest part.
    /// </summary>
    void Skeleton()
    {
        var roots = new List<Transform>();
        foreach (var bone in bones)
        {
            var up = Above(bone);
            if (up == null) roots.Add(bone);
            else
            {
                if (!children.TryGetValue(up, out var kids)) children[up] = kids = new List<Transform>();
                kids.Add(bone);
            }
        }

        // The heaviest root, or the longest with no skin, becomes the heart, and Launch spins
        // every part about it. At least one root always exists, since the topmost kept bone has no
        // kept bone above it.
        roots.Sort((a, b) => points.Count > 0
            ? Carried(b).CompareTo(Carried(a)) : Reach(b).CompareTo(Reach(a)));
        var heart = Add(roots[0], null, roots[0].position);         // capsules hang off the trunk's centre
        Fork(roots[0], heart);
        // The rest of them, in order — each hangs off whichever part is nearest where it starts.
        for (int i = 1; i < roots.Count && parts.Count < MostParts; i++)
            if (Reach(roots[i]) >= Twig * size || Heavy(roots[i]))
                Chain(roots[i], Nearest(roots[i].position, null));
    }

    /// <summary>The nearest kept bone above this one, within the model.</summary>
    Transform Above(Transform bone)
    {
        // The walk stops below the model's parent, so the model's own transform can still count as
        // a bone above.
        for (var up = bone.parent; up != null && up != transform.parent; up = up.parent)
            if (bones.Contains(up)) return up;
        return null;
    }

    /// <summary>How far the skeleton runs on past a bone, along its longest branch.</summary>
    float Reach(Transform bone)
    {
        // Memoised, so it must only be called once `children` is complete.
        if (reaches.TryGetValue(bone, out var reach)) return reach;
        reach = 0f;
        if (children.TryGetValue(bone, out var kids))
            foreach (var kid in kids)
                reach = Mathf.Max(reach, Vector3.Distance(bone.position, kid.position) + Reach(kid));
        return reaches[bone] = reach;
    }

    /// <summary>How long the branch through a child is, from the bone it hangs off.</summary>
    float Length(Transform bone, Transform kid) => Vector3.Distance(bone.position, kid.position) + Reach(kid);

    /// <summary>How many vertices a bone and everything below it carry.</summary>
    int Carried(Transform bone)
    {
        if (carries.TryGetValue(bone, out var carried)) return carried;
        carried = pointsOf.TryGetValue(bone, out var own) ? own.Count : 0;
        if (children.TryGetValue(bone, out var kids))
            foreach (var kid in kids) carried += Carried(kid);
        return carries[bone] = carried;
    }

    /// <summary>A bone that carries a fair share of the skin, however short it is.</summary>
    bool Heavy(Transform bone) => points.Count > 0 && Carried(bone) >= Stub * points.Count;

    /// <summary>What hangs off a bone that is going to be a capsule.</summary>
    List<Transform> Limbs(Transform bone)
    {
        var limbs = new List<Transform>();
        if (children.TryGetValue(bone, out var kids))
            foreach (var kid in kids)
                if (Length(bone, kid) >= Twig * size
                    && (Reach(kid) >= 0.07f * size || points.Count == 0 || Heavy(kid)))
                    limbs.Add(kid);
        limbs.Sort((a, b) => Length(bone, b).CompareTo(Length(bone, a)));   // the longest first
        return limbs;
    }

    void Fork(Transform bone, Part part)
    {
        foreach (var limb in Limbs(bone)) Chain(limb, part);
    }

    /// <summary>
    /// A run of limb down to where it ends or forks, cut into one to three capsules by its length,
    /// each cut at the bone nearest an even share of it; at a fork, new chains begin.
    /// </summary>
    void Chain(Transform first, Part from)
    {
        var run = new List<Transform> { first };
        var limbs = Limbs(first);
        while (limbs.Count == 1) { first = limbs[0]; limbs = Limbs(first); run.Add(first); }
        var forking = limbs.Count > 1;
        // The fork bone leaves the run so it gets a part of its own, and its limbs branch from
        // that part.
        if (forking) run.RemoveAt(run.Count - 1);    // it hangs off its own capsule, from the fork

        // The run ends at the fork, or at the tip of its skin.
        Vector3 end;
        if (forking) end = first.position;
        else
            end = Tip(first, run.Count > 1 ? run[run.Count - 2].position : from.bone.position);
        var part = from;
        if (run.Count > 0)
        {
            var longitude = new float[run.Count + 1];
            for (int i = 1; i <= run.Count; i++) longitude[i] = longitude[i - 1]
                + Vector3.Distance(run[i - 1].position, i < run.Count ? run[i].position : end);
            // One capsule per Segment of body size, one to three. With a size of 1.8, a run of 0.6
            // gives 0.6 / 0.432 ≈ 1.4, so one capsule, and a run of 1.0 gives about 2.3, so two.
            var cuts = Mathf.Clamp(Mathf.RoundToInt(longitude[run.Count] / (Segment * size)), 1, 3);

            var cut = new List<int>();
            for (int k = 0; k < cuts; k++)
            {
                float at = longitude[run.Count] * k / cuts;
                int which = -1;
                float off = float.MaxValue;
                // The search starts past the last cut, so cuts only move down the limb. The first
                // cut, at length zero, is always the run's first bone. With fewer bones than cuts,
                // later cuts find nothing and the run gets fewer capsules.
                for (int i = cut.Count > 0 ? cut[cut.Count - 1] + 1 : 0; i < run.Count; i++)
                    if (Mathf.Abs(longitude[i] - at) < off) { off = Mathf.Abs(longitude[i] - at); which = i; }
                if (which >= 0) cut.Add(which);
            }

            for (int i = 0; i < cut.Count && parts.Count < MostParts; i++)
                part = Add(run[cut[i]], part, i + 1 < cut.Count ? run[cut[i + 1]].position : end);
        }
        if (forking && parts.Count < MostParts) Fork(first, Add(first, part, first.position));
    }

    /// <summary>
    /// Where a limb's last capsule ends: down its longest branch to the end bone, then as far as
    /// most of that bone's skin reaches, or a share of the bone's length where it has too little skin.
    /// </summary>
    Vector3 Tip(Transform bone, Vector3 before)
    {
        var end = bone;
        while (children.TryGetValue(end, out var kids) && kids.Count > 0)
        {
            var next = kids[0];
            foreach (var kid in kids) if (Length(end, kid) > Length(end, next)) next = kid;
            end = next;
        }
        // At a leaf, the bone's direction comes from the bone before it. The default run is 40% of
        // that length, and never under 6% of the size.
        var axis = end.position - (end == bone ? before : bone.position);
        var direction = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.down;
        // Past a leaf the end bone is the tip, unless its skin says otherwise.
        float run = end == bone ? Mathf.Max(axis.magnitude * 0.4f, 0.06f * size) : 0f;
        if (pointsOf.TryGetValue(end, out var carried) && carried.Count >= 8)
        {
            var centre = Vector3.zero;
            foreach (var point in carried) centre += point;
            centre = centre / carried.Count - end.position;
            // At a leaf, the skin's centre is a better direction than the bone's, once it sits
            // clearly off the joint.
            if (end == bone && centre.magnitude > 0.02f * size) direction = centre.normalized;
            var ahead = new List<float>(carried.Count);
            foreach (var point in carried) ahead.Add(Vector3.Dot(point - end.position, direction));
            // With ten values, 0.9 picks the ninth smallest.
            run = Mathf.Max(Percentile(ahead, 0.9f), 0.03f * size);   // the limb's own 0.9 share, not the bone's next joint
        }
        return end.position + direction * run;
    }

    /// <summary>
    /// One part: the bone's own body, and the joint to the part above it.
    /// </summary>
    Part Add(Transform bone, Part parent, Vector3 tail)
    {
        var part = new Part { bone = bone, from = bone.position, to = tail };
        part.body = Body(bone.gameObject);
        if (parent != null)
        {
            // The joint's axis runs along the capsule, or from the part above where the capsule is too short.
            var skeleton = tail - part.from;
            var down = skeleton.magnitude >= 0.03f * size
                ? skeleton.normalized : (part.from - parent.bone.position).normalized;
            var axis = down;
            // A zero vector stays zero when normalised, so this catches a part that sits right on
            // the part above it.
            if (axis.sqrMagnitude < 0.5f) axis = Vector3.up;    // no direction at all: any will do
            // The swing axis must not be parallel to the twist axis, so a nearly vertical axis is
            // crossed with forward.
            var across = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
            var joint = bone.gameObject.AddComponent<CharacterJoint>();
            joint.connectedBody = parent.body;
            joint.anchor = Vector3.zero;                       // at each bone, which is where the mesh hinges
            // Joint axes are in the bone's local space.
            joint.axis = Quaternion.Inverse(bone.rotation) * axis;
            joint.swingAxis = Quaternion.Inverse(bone.rotation) * across;
            // Limits are in degrees.
            joint.lowTwistLimit = new SoftJointLimit { limit = -35f };
            joint.highTwistLimit = new SoftJointLimit { limit = 35f };
            joint.swing1Limit = new SoftJointLimit { limit = 70f };
            joint.swing2Limit = new SoftJointLimit { limit = 45f };
            // Projection pulls a part back when the solver lets it drift too far from its joint.
            joint.enableProjection = true;
            joint.projectionDistance = Stub * size;
            joint.projectionAngle = 25f;
            joint.enablePreprocessing = false;
            part.joint = joint;
        }
        parts.Add(part);
        partOf[bone] = part;
        return part;
    }

    /// <summary>
    /// The part nearest a point that isn't the given one — where a limb with no part above it hangs from.
    /// </summary>
    Part Nearest(Vector3 point, Part besides)
    {
        Part best = null;
        float bestOff = float.MaxValue;
        foreach (var part in parts)
        {
            float off = Off(point, part);             // along the capsule, not to its midpoint
            if (part != besides && off < bestOff) { bestOff = off; best = part; }
        }
        return best;
    }

    /// <summary>How far a point is from a capsule's axis segment.</summary>
    static float Off(Vector3 point, Part part)
    {
        var axis = part.to - part.from;
        // Clamped to the segment ends. A capsule with no length is measured from its start.
        float t = axis.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(point - part.from, axis) / axis.sqrMagnitude) : 0f;
        return Vector3.Distance(point, part.from + axis * t);
    }

    /// <summary>
    /// Hang every bone that belongs to no part under the nearest part's bone, so it moves with it,
    /// then measure how far each vertex sits from the part that carries it.
    /// </summary>
    void Gather()
    {
        var free = new List<Transform>();
        foreach (var bone in bones) if (Carrier(bone) == null) free.Add(bone);
        // Shallowest first: rehanging a bone carries its children along, so they then have a
        // carrier and are skipped.
        free.Sort((a, b) => Depth(a).CompareTo(Depth(b)));   // the outermost first, so the inner follow it
        foreach (var bone in free)
        {
            if (Carrier(bone) != null) continue;
            var near = Nearest(bone.position, null);
            // Never under its own child.
            if (near == null || near.bone.IsChildOf(bone)) continue;
            // Recorded so Undo can put it back in its old place and order.
            moved.Add((bone, bone.parent, bone.GetSiblingIndex(), bone.localScale));
            bone.SetParent(near.bone, true);                 // keeps its place; the limb comes with it
        }
        foreach (var (point, bone) in points)
        {
            var carrier = Carrier(bone);
            // Vertices on bones with no part above them are not measured.
            carrier?.skin.Add(Off(point, carrier));
        }
    }

    /// <summary>
    /// The part a bone belongs to: its own, or the nearest one above it within the model.
    /// </summary>
    Part Carrier(Transform bone)
    {
        for (var at = bone; at != null && at != transform.parent; at = at.parent)
            if (partOf.TryGetValue(at, out var part)) return part;
        return null;
    }

    static int Depth(Transform bone)
    {
        int depth = 0;
        for (var at = bone.parent; at != null; at = at.parent) depth++;
        return depth;
    }

    #endregion

    #region — what it weighs and what it hangs from —

    static float Percentile(List<float> values, float share)
    {
        // Sorts the list in place.
        values.Sort();
        return values[Mathf.Clamp(Mathf.RoundToInt((values.Count - 1) * share), 0, values.Count - 1)];
    }

    /// <summary>
    /// The part's collider — a capsule along it, or a sphere where it is too short for one — with a
    /// radius from how far its skin sits, and its volume for the mass.
    /// </summary>
    float Shape(Part part)
    {
        var holder = Holder(part.bone);
        var length = part.to - part.from;
        float along = length.magnitude;
        // The radius reaches 60% of the part's vertices; with fewer than eight it is 30% of the
        // length.
        float thin = part.skin.Count >= 8 ? Percentile(part.skin, Stray) : along * 0.3f;
        // Kept between 2.5% and 18% of the body size.
        thin = Mathf.Clamp(thin, 0.025f * size, 0.18f * size);
        if (along < 0.03f * size || along < thin)
        {
            holder.transform.position = (part.from + part.to) / 2f;
            var sphere = holder.AddComponent<SphereCollider>();
            sphere.radius = Mathf.Max(thin, along / 2f);
            part.shape = sphere;
            // 4.19 is about 4/3·π.
            part.volume = 4.19f * sphere.radius * sphere.radius * sphere.radius;
        }
        else
        {
            // The capsule lies along its local y, so local up is turned onto the part's axis.
            holder.transform.SetPositionAndRotation((part.from + part.to) / 2f, Quaternion.FromToRotation(Vector3.up, length / along));
            var capsule = holder.AddComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = thin;
            // Unity's height includes both caps, so each cap runs half a radius past its end
            // point.
            capsule.height = along + thin;
            part.shape = capsule;
            // A cylinder the full length plus one sphere of the same radius.
            part.volume = 3.14f * thin * thin * (along + 1.33f * thin);
        }
        return part.volume;
    }

    /// <summary>
    /// One empty child under the bone, scaled back to world size whatever the bone's scale.
    /// </summary>
    static GameObject Holder(Transform bone)
    {
        // Layer 2 is Unity's Ignore Raycast layer.
        var child = new GameObject("RagdollShape") { layer = 2 };    // Ignore Raycast: it's a hull, not a surface
        child.transform.SetParent(bone, false);
        var scale = bone.lossyScale;
        // Undoes the bone's scale so collider sizes are in world units. Absolute values drop
        // mirroring; the floor keeps the division finite.
        child.transform.localScale = new Vector3(1f / Mathf.Max(Mathf.Abs(scale.x), 1e-4f),
            1f / Mathf.Max(Mathf.Abs(scale.y), 1e-4f), 1f / Mathf.Max(Mathf.Abs(scale.z), 1e-4f));
        return child;
    }

    /// <summary>The whole-body fallback: one box spanning the model.</summary>
    void Whole()
    {
        var renderers = GetComponentsInChildren<Renderer>();
        var bounds = new Bounds(transform.position, Vector3.zero);
        bool any = false;
        foreach (var renderer in renderers)
        {
            if (any) bounds.Encapsulate(renderer.bounds);
            else bounds = renderer.bounds;
            any = true;
        }

        var holder = Holder(transform);
        holder.transform.SetPositionAndRotation(bounds.center, Quaternion.identity);
        var box = holder.AddComponent<BoxCollider>();
        box.size = Vector3.Max(bounds.size, Vector3.one * 0.1f);
        var body = Body(gameObject);
        body.mass = 6f;
        // The start and end are the same point; the box is the whole body.
        parts.Add(new Part { bone = transform, from = bounds.center, to = bounds.center, shape = box, body = body });
    }

    Rigidbody Body(GameObject on)
    {
        var body = on.AddComponent<Rigidbody>();
        body.linearDamping = 0.05f;
        body.angularDamping = 0.6f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        body.solverIterations = 12;
        body.solverVelocityIterations = 4;
        body.maxDepenetrationVelocity = 4f;   // out of embedded geometry, not across the map
        on.AddComponent<RagdollBone>().Owner = this;
        return body;
    }

    #endregion

    #region — the push —

    void Launch(Vector3 velocity, Vector3 spin)
    {
        // `parts[0]` is the heart, or the single box.
        var around = parts[0].bone.position;
        foreach (var part in parts)
        {
            // Spin crossed with the offset is the velocity a rigid body turning about the heart
            // would give that point, with up to 1.2 m/s of scatter on top.
            part.body.linearVelocity = velocity + Vector3.Cross(spin, part.bone.position - around)
                + Random.insideUnitSphere * 1.2f;
            part.body.angularVelocity = spin + Random.insideUnitSphere * 3f;
        }
    }

    void FixedUpdate()
    {
        if (Frozen) return;
        // Acceleration mode pulls every part alike, whatever its mass.
        foreach (var part in parts) part.body.AddForce(Vector3.down * ExtraGravity, ForceMode.Acceleration);
    }

    void Update()
    {
        if (Frozen) return;
        since += Time.deltaTime;
        bool moving = false;
        foreach (var part in parts) moving |= part.body.linearVelocity.sqrMagnitude > Stub;
        still = moving ? 0f : still + Time.deltaTime;
        if (streak != null)
        {
            var tip = streakBone.position;
            // The streak ends after two seconds, or once the limb is more than a quarter of the
            // body size off the wall.
            if (Time.time > streakUntil || Vector3.Dot(tip - streakPoint, streakNormal) > 0.25f * size)
            {
                streak = null;               // it slid off the wall or ran out of time
            }
            else streak.Reach(tip);
        }
        // It freezes after at least a second with half a second of stillness, or after Settle
        // seconds regardless.
        if ((since > 1f && still > 0.5f) || since > Settle) Freeze();
    }

    /// <summary>
    /// A part hit something: a hard enough hit leaves a splat, and the first one on a wall starts a
    /// streak that follows the limb down it. Only a few, and not in quick succession.
    /// </summary>
    public void Hit(Collision collision)
    {
        // At most four splats, 0.12 s apart.
        if (Frozen || splats >= MostSplats || Time.time - lastSplat < 0.12f
            || collision.contactCount == 0) return;
        var contact = collision.GetContact(0);
        // Only the speed into the surface counts, not the speed sliding along it.
        float velocity = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contact.normal));
        if (velocity < SplatSpeed || collision.collider.GetComponentInParent<Monster>() != null) return;

        splats++;
        lastSplat = Time.time;
        // A normal within about 33° of horizontal means a wall steeper than about 57°.
        bool upright = Mathf.Abs(contact.normal.y) < 0.55f;
        // From 0.4 to 0.8 of the body size as the hit goes from 5.5 to 16 m/s. A body 1.8 across
        // hitting a wall at 16 m/s leaves a 1.44 mark.
        var size = this.size * Mathf.Lerp(0.4f, 0.8f, Mathf.InverseLerp(SplatSpeed, 16f, velocity))
            * (upright ? 1f : 0.75f);                        // floors get smaller marks than walls
        BloodSmear.Splat(contact.point, contact.normal, size);

        // One run down the first wall it hits.
        if (!upright || streak != null) return;
        var down = Vector3.ProjectOnPlane(Vector3.up, contact.normal).normalized;
        streak = BloodSmear.BeginStreak(contact.point, contact.normal, down, size * 0.5f);
        // The streak follows the part that struck, or the heart when the collider has no body.
        streakBone = contact.thisCollider.attachedRigidbody != null
            ? contact.thisCollider.attachedRigidbody.transform : parts[0].bone;
        streakPoint = contact.point;
        streakNormal = contact.normal;
        streakUntil = Time.time + 2f;
    }

    /// <summary>Stop for good: the bodies turn kinematic and their colliders switch off.</summary>
    void Freeze()
    {
        Frozen = true;
        streak = null;
        foreach (var part in parts)
        {
            part.body.interpolation = RigidbodyInterpolation.None;
            part.body.isKinematic = true;
            part.shape.enabled = false;
        }
    }

    public void Undo()
    {
        // All joints go before any body, since a Rigidbody cannot be removed while a joint still
        // connects to it.
        foreach (var part in parts)
            if (part.joint != null) DestroyImmediate(part.joint);
        foreach (var part in parts)
        {
            DestroyImmediate(part.bone.GetComponent<RagdollBone>());
            // Every shape sits on its own holder child, so this removes only the holder.
            DestroyImmediate(part.shape.gameObject);
            DestroyImmediate(part.body);
        }
        parts.Clear();
        streak = null;
        // Hierarchy, pose and render mode back as they were.
        for (int i = moved.Count - 1; i >= 0; i--)          // back the way the skeleton grew it
        {
            var (bone, parent, where, scale) = moved[i];
            // Local values are kept as they are, and the pose below puts them back exactly.
            bone.SetParent(parent, false);
            bone.SetSiblingIndex(where);
            bone.localScale = scale;
        }
        // Poses are restored after the hierarchy, because local position and rotation only mean
        // the old pose under the old parents.
        foreach (var (bone, position, rotation) in pose)
            if (bone != null) bone.SetLocalPositionAndRotation(position, rotation);
        foreach (var (skin, was) in skins) if (skin != null) skin.updateWhenOffscreen = was;
        Object.Destroy(this);
    }

    #endregion
}
