using UnityEngine;

// Arms and fingers are bones joint by joint; this file turns those joints toward a target.
//
// Two-bone solver: move the wrist to where it belongs and bend the elbow toward the hint.
public class HandRig
{
    public readonly bool left;

    readonly Transform upper, lower, hand;
    readonly Quaternion upperRest, lowerRest, handRest;
    readonly Transform[] fingers;
    readonly Quaternion[] fingerRest;

    // Wrist space: how this hand points while it is gripping. Toward the fingertips,
    // and toward the palm.
    readonly Vector3 fingersLocal, palmLocal;
    readonly float upperLength, lowerLength;
    public float HandLength { get; }

    public Vector3 Shoulder => upper.position;

    static readonly HumanBodyBones[] RightFingers =
    {
        HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
        HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal,
    };

    static readonly HumanBodyBones[] LeftFingers =
    {
        HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
        HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal,
    };

    public static HandRig For(Animator animator, bool left)
    {
        // Returns null for a non-human rig or a missing arm bone, so callers must check.
        if (animator == null || !animator.isHuman) return null;

        var upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
        var lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
        var hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
        if (upper == null || lower == null || hand == null) return null;

        var bones = left ? LeftFingers : RightFingers;
        var fingers = new Transform[bones.Length];
        for (int i = 0; i < bones.Length; i++) fingers[i] = animator.GetBoneTransform(bones[i]);

        return new HandRig(upper, lower, hand, fingers, left);
    }

    HandRig(Transform upper, Transform lower, Transform hand, Transform[] fingers, bool left)
    {
        this.left = left; this.upper = upper; this.lower = lower; this.hand = hand; this.fingers = fingers;
        upperRest = upper.localRotation; lowerRest = lower.localRotation; handRest = hand.localRotation;

        // A missing finger keeps a default slot here, but its null bone is skipped wherever this
        // is read.
        fingerRest = new Quaternion[fingers.Length];
        for (int i = 0; i < fingers.Length; i++)
            if (fingers[i] != null) fingerRest[i] = fingers[i].localRotation;

        upperLength = Vector3.Distance(upper.position, lower.position);
        lowerLength = Vector3.Distance(lower.position, hand.position);

        // Toward the base of the middle finger: the direction the fingers run.
        // Where the index and little fingers lie says which way the palm faces;
        // without them, the thumb does.
        var tip = fingers[6] ?? fingers[3] ?? fingers[9];   // middle base, else index or ring
        var along = tip != null ? tip.position - hand.position : (hand.position - lower.position);
        // Without any finger bones the length falls back to 0.08.
        HandLength = tip != null ? along.magnitude : 0.08f;

        var index = fingers[3] ?? fingers[6];                // index base
        var pinky = fingers[12] ?? fingers[9];                // pinky base
        var facing = index != null && pinky != null && index != pinky
            ? Vector3.ProjectOnPlane(pinky.position - index.position, along)
            : Vector3.zero;
        var thumb = fingers[0] != null
            ? Vector3.ProjectOnPlane(fingers[0].position - hand.position, along)
            : Vector3.zero;

        // Left and right hands are mirrored, so the cross order flips to keep the palm vector on
        // the same physical side of both hands.
        var across = facing.sqrMagnitude > 1e-8f
            ? (left ? Vector3.Cross(along, facing) : Vector3.Cross(facing, along))
            : (thumb.sqrMagnitude > 1e-8f
                ? (left ? Vector3.Cross(thumb, along) : Vector3.Cross(along, thumb))
                : Vector3.ProjectOnPlane(Vector3.down, along));

        // Kept in wrist space so Turn can map these directions onto a grip whatever pose the hand
        // is in now.
        fingersLocal = hand.InverseTransformDirection(along).normalized;
        palmLocal = hand.InverseTransformDirection(across).normalized;
    }

    // Where the wrist must be for the gripping fingers to reach the grip itself.
    // The fingers run from the wrist, so the wrist sits back along the fingers,
    // and a little off the palm.
    public Vector3 WristFor(HandGrip grip)
        => grip.point - grip.fingers * (HandLength * 0.55f) - grip.palm * 0.03f;

    // Move the wrist to the target, bending the elbow toward the hint.
    public void Reach(Vector3 wrist, Vector3 elbowHint)
    {
        // Rebuild from rest, or tracking drifts elbow-up over a few frames.
        upper.localRotation = upperRest;
        lower.localRotation = lowerRest;

        var shoulder = upper.position;
        var toWrist = wrist - shoulder;
        float upperLen = upperLength, lowerLen = lowerLength;

        // Clamping keeps the triangle solvable: the wrist can be neither closer than the gap
        // between the bones nor quite at full stretch. With bones of 0.3 and 0.25, distance stays
        // within 0.06 to 0.5445. At exactly full stretch the elbow's sideways offset would vanish.
        float distance = Mathf.Clamp(toWrist.magnitude,
            Mathf.Abs(upperLen - lowerLen) + 0.01f, (upperLen + lowerLen) * 0.999f);
        var axis = toWrist.sqrMagnitude > 1e-8f ? toWrist.normalized : Vector3.forward;

        // Law of cosines: how far along the axis the elbow sits, and how far off it.
        float a = (upperLen * upperLen + distance * distance - lowerLen * lowerLen) / (2f * upperLen * distance);
        // Rounding can push the cosine just past ±1, and Sqrt of a negative below would give NaN.
        a = Mathf.Clamp(a, -1f, 1f);

        var bendSide = Vector3.ProjectOnPlane(elbowHint - shoulder, axis);
        if (bendSide.sqrMagnitude < 1e-8f) bendSide = Vector3.ProjectOnPlane(Vector3.down, axis);

        var elbow = shoulder + axis * (upperLen * a) + bendSide.normalized * (upperLen * Mathf.Sqrt(1f - a * a));

        // Aim the bones, not their parents: point shoulder→elbow and elbow→wrist at their
        // targets, each held by its own rest orientation. This gives the same answer wherever
        // the rig sits.
        upper.rotation = Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation;
        // Aims at the clamped point on the axis, not at the wrist itself, so an unreachable target
        // leaves the hand short of it on the same line.
        lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, shoulder + axis * distance - lower.position) * lower.rotation;
    }

    // Turn the wrist so the fingers point where the grip says, with the palm to match.
    public void Turn(HandGrip grip)
    {
        // The right-hand factor undoes the wrist's own fingers and palm frame, and the left factor
        // puts the grip's frame in its place. LookRotation squares the palm against the fingers.
        hand.rotation = Quaternion.LookRotation(grip.fingers, grip.palm)
                      * Quaternion.Inverse(Quaternion.LookRotation(fingersLocal, palmLocal));
    }

    // Per joint, base to tip: thumb and fingers.
    static readonly float[] ThumbBend = { 15f, 25f, 20f };
    static readonly float[] FingerBend = { 60f, 70f, 45f };

    // amount: 0 = fingers resting where the rig has them, 1 = full curl.
    public void Curl(float amount)
    {
        // Every bone turns about the same axis, read off the whole hand. One axis per bone
        // is where this goes wrong — a thin bone gives an axis of noise, and the knuckle
        // opens backwards or scarcely moves.
        var curlAxis = hand.rotation * palmLocal;

        for (int f = 0; f < 5; f++)
        {
            var bend = f == 0 ? ThumbBend : FingerBend;
            for (int i = 0; i < 3; i++)
            {
                // Bones come in threes, base to tip, in the order thumb, index, middle, ring,
                // little, matching the finger tables and the bend arrays.
                int b = f * 3 + i;
                var bone = fingers[b];
                if (bone == null) continue;

                // Back to rest first, then curl: Curl is relative, and it may be called again
                // every frame, so without this the fist would go on tightening forever.
                bone.localRotation = fingerRest[b];

                // The last joint has no child, so it borrows the direction from the joint before
                // it.
                var onward = i < 2 ? fingers[b + 1] : null;
                var step = onward != null ? onward.position - bone.position
                         : (i > 0 && fingers[b - 1] != null ? bone.position - fingers[b - 1].position : Vector3.zero);
                if (step.sqrMagnitude < 1e-10f) continue;

                var wrapped = Vector3.Cross(step, curlAxis);
                // A bone lying along the curl axis gives no bend direction, so it is left at rest.
                if (wrapped.sqrMagnitude < 1e-10f) continue;

                bone.rotation = Quaternion.AngleAxis(bend[i] * amount, wrapped) * bone.rotation;
            }
        }
    }

    public void Rest()
    {
        upper.localRotation = upperRest;
        lower.localRotation = lowerRest;
        hand.localRotation = handRest;
        for (int i = 0; i < fingers.Length; i++)
            if (fingers[i] != null) fingers[i].localRotation = fingerRest[i];
    }
}
