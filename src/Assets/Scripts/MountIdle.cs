using UnityEngine;

/// Fidgeting while he's held still. A still animal that only breathes looks dead.
/// Steer, jump, fly, dig, speak, run, get struck: he snaps back the same frame.
/// Rewritten every frame from the bind pose — nothing accumulates, no drift.
public class MountIdle {
    /// How long a glance takes. Measured off the cleaned head-twist clip: its motion
    /// sits inside [5, 13] and [19, 27] at 30 fps, i.e. between 0.30 and 0.43 s.
    private const float LookSeconds = 0.3f;

    /// Cone each way of the seat, and much tighter while he's bearing someone:
    /// a head turned to look around a rider looks like his mind is on something else.
    private const float LookAround = 55f;
    private const float LookRidden = 30f;

    /// How far to the side something can be before he stops watching it.
    private const float WatchAround = 110f;

    /// How fast an ear swivels to where it is headed.
    private const float EarSeconds = 0.07f;

    /// A sniff is ~6 Hz while the nose tracks ~1 Hz; 7 stays far enough below that
    /// two can't beat against each other, and close enough round the clip's own 5.96
    /// Hz to read as the same absent sniff.
    private const float SniffRate = 7f;

    private static readonly string[] NeckBones = {
        "spine_08", "neck", "neck_01", "neck_02", "head",
    };

    /// Halved from what a direct turn would take: these bones sit under each other in
    /// the chain, so two degrees of neck on top of a shoulder-shifted head is where a
    /// pitch starts to read as the chin going into the chest.
    private static readonly float[] NeckShare = { 0.15f, 0.2f, 0.2f, 0.2f, 0.25f };

    private static readonly string[] TailBones = {
        "tail_02", "tail_03", "tail_04", "tail_05", "tail_06", "tail_07", "tail_08", "tail_09",
    };

    private class Bone {
        public readonly Transform transform;

        /// Bind pose, captured the first frame.
        public Quaternion pose;

        /// Last frame's written pose. Only valid while `MountIdle.turning`, because
        /// every other write-er can move a bone between frames and we must not fight them.
        public Quaternion turned;

        public Bone(Transform bone) {
            transform = bone;
            pose = turned = bone.localRotation;
        }
    }

    private class Ear {
        public Bone root;
        public Bone tip;
        public float side;
        public float swivel;
        public float swivelTo;
        public float swivelSpeed;
        public float lay;
        public float layTo;
        public float laySpeed;
        public float next;

        /// 0..1 through `LookSeconds`, or -1 when idle.
        public float flick = -1f;
    }

    private readonly Transform body;
    private readonly System.Collections.Generic.List<Bone> all = new System.Collections.Generic.List<Bone>();
    private readonly Bone[] neck;
    private readonly Bone[] tail;
    private readonly Bone chestLow;
    private readonly Bone chestHigh;
    private readonly Bone clavicleLeft;
    private readonly Bone clavicleRight;
    private readonly Bone muzzle;
    private readonly Bone[] forearms;
    private readonly Bone[] hands;
    private readonly Ear[] ears;

    private readonly float breathSeconds;
    private readonly float tailSeconds;
    private readonly float pawSeconds;

    private float weight;
    private bool turning;

    private float yaw, yawTo, yawSpeed;
    private float pitch, pitchTo, pitchSpeed;
    private float lookNext;
    private bool watching;

    private float sniffAt;
    private float sniffUntil = -1f;

    private float tailNext;
    private float tailFlick = -1f;
    private float tailSide;

    public MountIdle(GameObject model, Transform frame) {
        body = frame;
        // Each mount draws its own breath, tail and paw periods once, so several mounts never move
        // in lockstep. Breathing takes 3 to 3.8 s per cycle.
        breathSeconds = Random.Range(3f, 3.8f);
        tailSeconds = Random.Range(4.5f, 6f);
        pawSeconds = Random.Range(3.2f, 4.2f);

        var named = new System.Collections.Generic.Dictionary<string, Transform>();
        // TryAdd keeps the first transform found under a name and ignores later duplicates.
        foreach (var t in model.GetComponentsInChildren<Transform>()) named.TryAdd(t.name, t);

        // A bone that isn't in the rig comes back null. Every later use goes through Turn or an
        // explicit check, so a sparse rig only loses that motion.
        Bone Grab(string name) {
            if (!named.TryGetValue(name, out var t)) return null;
            var b = new Bone(t);
            all.Add(b);
            return b;
        }
        // The opposite signs mirror the swivel, so the same swivel value turns the left and right
        // ears outward together.
        Ear MakeEar(string side, float sign) => new Ear {
            root = Grab("ear_01_" + side), tip = Grab("ear_02_" + side),
            side = sign,
            next = Time.time + Random.Range(LookSeconds, 2f),
        };

        neck = System.Array.ConvertAll(NeckBones, Grab);
        tail = System.Array.ConvertAll(TailBones, Grab);
        chestLow = Grab("spine_04");
        chestHigh = Grab("spine_07");
        clavicleLeft = Grab("clavicle_l");
        clavicleRight = Grab("clavicle_r");
        muzzle = Grab("head_001");
        forearms = new[] { Grab("lowerarm_l"), Grab("lowerarm_r") };
        hands = new[] { Grab("hand_l"), Grab("hand_r") };
        ears = new[] { MakeEar("l", 1), MakeEar("r", -1) };

        // The first glance, sniff and tail flick start at staggered random delays, so they don't
        // all fire on the first frame.
        lookNext = Time.time + Random.Range(0.5f, 2f);
        sniffAt = Time.time + Random.Range(2f, 6f);
        tailNext = Time.time + Random.Range(4f, 10f);
    }

    /// `still` 0..1 from the puppet's own `Motion.Speed`, not the rider's intent —
    /// a horse being led into a wall is not idle, and mid-gait isn't either.
    public void Apply(float still, Vector3? watch, bool ridden) {
        float dt = Time.deltaTime, now = Time.time;

        /// Last frame's poses become this frame's base. A bone another script wrote in
        /// between is taken as-is rather than snapped back: `StrikeReaction` runs after
        /// this inside `LateUpdate`, so overwriting there would erase the hit flinch the
        /// frame it landed.
        foreach (var b in all) {
            // Unity's Quaternion == is an approximate dot-product test. A bone counts as untouched
            // only if it still sits at our own last write.
            if (turning && b.transform.localRotation == b.turned)
                b.transform.localRotation = b.pose;
            // When not turning, this records whatever the frame holds, so the base follows other
            // writers while the fidget is off.
            b.pose = b.transform.localRotation;
        }

        // At 4 per second, a full fade in or out takes 0.25 s.
        weight = Mathf.MoveTowards(weight, Mathf.Clamp01(still), 4f * dt);
        turning = weight > 0.001f;
        // Returning here skips the turned snapshot. With turning false, the next frame's loop
        // takes every bone as it stands.
        if (!turning) return;

        Look(now, dt, watch, ridden);

        /// Ears wide while he's already watching something, so a twitch isn't covering
        /// a moment of inattention he didn't actually have.
        bool attentive = watching || now < sniffUntil;
        foreach (var e in ears) Think(e, now, dt, attentive);

        // The next sniff is scheduled from the end of this one, so sniffs are 3 to 10 s apart.
        if (now >= sniffAt) {
            sniffUntil = now + Random.Range(0.5f, 1.4f);
            sniffAt = sniffUntil + Random.Range(3f, 10f);
        }

        if (now >= tailNext) {
            tailNext = now + Random.Range(5f, 14f);
            tailFlick = 0f;
            tailSide = Random.value < 0.5f ? -1f : 1f;
        }
        // The tail flick runs 0 to 1 over 0.9 s, and -1 marks it idle.
        if (tailFlick >= 0f && (tailFlick += dt / 0.9f) >= 1f) tailFlick = -1f;

        var up = body.up;
        var right = body.right;
        var forward = body.forward;
        float w = weight;

        /// A few degrees, not the visible pump: `puppet.minWidth`/`maxWidth` is 0.9..1.1,
        /// so the clip already covers that range and this would double it.
        float breath = (1f - Mathf.Cos(now * 2f * Mathf.PI / breathSeconds)) * 0.5f;
        // The low and high chest turn in opposite directions so the back arches, and the clavicles
        // mirror each other.
        Turn(chestLow, -1.2f * breath * w, right);
        Turn(chestHigh, 1f * breath * w, right);
        Turn(clavicleLeft, -1.5f * breath * w, forward);
        Turn(clavicleRight, 1.5f * breath * w, forward);

        // The shares sum to 1.0, so the head ends at the full yaw. For example, yaw 30 gives 4.5,
        // 6, 6, 6 and 7.5.
        for (int i = 0; i < neck.Length; i++) {
            Turn(neck[i], yaw * NeckShare[i] * w, up);
            Turn(neck[i], pitch * NeckShare[i] * w, right);
        }

        /// Everything downstream of the neck is carried by the swing, so ears and nose
        /// come out pointing where the head points instead of holding a stale heading.
        var facing = Quaternion.AngleAxis(yaw * w, up) * right;

        // The nose moves ±2.5 degrees at 7 Hz, and only inside the sniff window.
        float nose = now < sniffUntil ? Mathf.Sin(now * 2f * Mathf.PI * SniffRate) * 2.5f : 0f;
        Turn(muzzle, nose * w, facing);

        foreach (var e in ears) {
            // An ear missing either bone is skipped whole, because its swivel axis needs both
            // ends.
            if (e.root == null || e.tip == null) continue;
            // This is measured after the neck turns, so the swivel follows where the ear points
            // now.
            var toTip = (e.tip.transform.position - e.root.transform.position).normalized;
            Turn(e.root, e.swivel * e.side * w, toTip);
            Turn(e.root, e.lay * w, facing);

            // Two full sine cycles over the flick, fading linearly. At flick 0.125 this gives
            // sin(π/2) × 0.875 × 14 ≈ 12.3 degrees.
            float twitch = e.flick >= 0f
                ? Mathf.Sin(e.flick * 4f * Mathf.PI) * (1f - e.flick) * 14f
                : 0f;
            Turn(e.tip, twitch * w, facing);
        }

        // The 1.7 rad offset keeps the two legs out of step. Each hand runs at 1.3 times its
        // forearm's rate.
        for (int i = 0; i < 2; i++) {
            float phase = now * 2f * Mathf.PI / pawSeconds + i * 1.7f;
            Turn(forearms[i], (Mathf.Sin(phase) * 3f + breath * 1.5f) * w, right);
            Turn(hands[i], Mathf.Sin(phase * 1.3f + 0.8f) * 6f * w, right);
        }

        float wag = now * 2f * Mathf.PI / tailSeconds;
        float flick = tailFlick >= 0f ? Mathf.Sin(tailFlick * Mathf.PI) : 0f;
        for (int i = 0; i < tail.Length; i++) {
            // Reach runs from 1/8 at the root to 1 at the tip, so the tip swings most.
            float reach = (i + 1f) / tail.Length;
            float idle = Mathf.Sin(wag - i * 0.5f) * 2.2f;
            // A wave of 1.5 cycles travels down the tail inside a sin(π·flick) envelope. When
            // idle, flick is 0, so this term is zero.
            float shot = tailSide * Mathf.Sin(tailFlick * 3f * Mathf.PI - i * 0.6f)
                * 7f * flick;
            Turn(tail[i], (idle + shot) * reach * w, up);
        }

        // This snapshot lets the next frame tell our writes apart from anyone else's.
        foreach (var b in all) b.turned = b.transform.localRotation;
    }

    private void Look(float now, float dt, Vector3? watch, bool ridden) {
        if (now >= lookNext) {
            lookNext = now + Random.Range(1.5f, 5f);
            watching = watch != null && Random.value < 0.7f;
            if (!watching) {
                /// Some looks land dead ahead instead of sweeping to a cone edge
                /// every time.
                bool ahead = Random.value < 0.3f;
                yawTo = ahead ? 0f : Random.Range(-1f, 1f) * (ridden ? LookRidden : LookAround);
                pitchTo = ahead ? 0f : Random.Range(-15f, 12f);
            }
        }

        // The last neck bone is the head. If it is missing, watching is always turned off.
        var tip = neck[neck.Length - 1];
        if (watching && watch != null && tip != null) {
            /// Into the body's frame, so a turn onto a slope doesn't tilt what gets
            /// solved for. A head can point at the sky, not into the ground.
            var into = Quaternion.Inverse(body.rotation) * (watch.Value - tip.transform.position);
            float toYaw = Mathf.Atan2(into.x, into.z) * Mathf.Rad2Deg;
            // Beyond 110 degrees he stops watching, and the last target holds until the next look.
            if (Mathf.Abs(toYaw) > WatchAround) {
                watching = false;
            } else {
                yawTo = Mathf.Clamp(toYaw, ridden ? -LookRidden : -LookAround, ridden ? LookRidden : LookAround);
                // Negative pitch turns the head up. A target 10 m ahead and 10 m up gives -45,
                // which is clamped to -25.
                pitchTo = Mathf.Clamp(
                    -Mathf.Atan2(into.y, new Vector2(into.x, into.z).magnitude) * Mathf.Rad2Deg,
                    -25f, 20f);
            }
        } else {
            watching = false;
        }

        yaw = Mathf.SmoothDamp(yaw, yawTo, ref yawSpeed, LookSeconds, float.PositiveInfinity, dt);
        pitch = Mathf.SmoothDamp(pitch, pitchTo, ref pitchSpeed, LookSeconds, float.PositiveInfinity, dt);
    }

    private void Think(Ear ear, float now, float dt, bool attentive) {
        if (now >= ear.next) {
            ear.next = now + Random.Range(0.6f, 4f);
            // While attentive, the swivel stays within ±10 degrees. Otherwise it ranges from -35
            // to 60, mirrored by side.
            ear.swivelTo = attentive ? Random.Range(-10f, 10f) : Random.Range(-35f, 60f);
            ear.layTo = Random.value < 0.2f ? Random.Range(-25f, -10f) : Random.Range(-6f, 6f);
            if (Random.value < 0.3f) ear.flick = 0f;

            /// Sometimes the other ear catches the same sound a moment later.
            var other = ear == ears[0] ? ears[1] : ears[0];
            if (Random.value < 0.3f)
                other.next = Mathf.Min(other.next, now + Random.Range(0.1f, LookSeconds));
        }

        ear.swivel = Mathf.SmoothDamp(ear.swivel, ear.swivelTo, ref ear.swivelSpeed, EarSeconds, float.PositiveInfinity, dt);
        ear.lay = Mathf.SmoothDamp(ear.lay, ear.layTo, ref ear.laySpeed, 0.119f, float.PositiveInfinity, dt);
        if (ear.flick >= 0f && (ear.flick += dt / LookSeconds) >= 1f) ear.flick = -1f;
    }

    private static void Turn(Bone bone, float degrees, Vector3 axis) {
        if (bone == null || degrees == 0f) return;
        // Pre-multiplying the world rotation turns about a world-space axis, which is why callers
        // pass body axes rather than the bone's own.
        bone.transform.rotation = Quaternion.AngleAxis(degrees, axis) * bone.transform.rotation;
    }
}
