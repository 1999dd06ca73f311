/*
 * Mirrors another player as a local proxy. Timestamped poses enter through AddPose and are
 * buffered. Update renders them a fixed delay behind an adaptive clock offset, blends between the
 * two poses that bracket that moment, and feeds the result to the Animator through Apply. During
 * the Animator's IK pass, PlaceLimbs, reached through AnimatorIkRelay, blends riding, gun and
 * carry targets. LateUpdate then lays the shouldered tool, the guns, the finger grips, the head
 * pitch and the name label over the finished pose. Hold, HoldGuns and LetGo swap held objects, and
 * each swap regathers renderers so the close-camera shadow-only mode covers them.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class RemoteHero : MonoBehaviour
{
    /// <summary>
    /// A model prefab and the material array that Dress puts on every renderer of its instance.
    /// </summary>
    [System.Serializable]
    public class Look
    {
        public GameObject model;
        public Material[] materials;
    }

    /// <summary>
    /// One received snapshot; time is on the sender's clock, not the local one.
    /// </summary>
    struct Pose
    {
        public float time;
        public Vector3 position;
        public float yaw;
        public float pitch;
        public bool grounded;
    }

    /// <summary>
    /// Rendering lags the estimated sender time by this many seconds, so a newer pose has usually
    /// arrived to blend toward.
    /// </summary>
    const float InterpolationDelay = 0.12f;
    static readonly Color[] HairColors =
    {
        new Color(0.28f, 0.18f, 0.11f), new Color(0.12f, 0.09f, 0.07f), new Color(0.55f, 0.4f, 0.24f),
        new Color(0.45f, 0.2f, 0.1f), new Color(0.7f, 0.58f, 0.4f), new Color(0.2f, 0.13f, 0.09f), new Color(0.62f, 0.3f, 0.15f),
    };

    static readonly int SpeedId = Animator.StringToHash("Speed");
    static readonly int GroundedId = Animator.StringToHash("Grounded");
    static readonly int SwingId = Animator.StringToHash("Swing");
    static readonly int SeatId = Animator.StringToHash("Seat");

    Animator animator;
    Transform head;

    /// <summary>
    /// Steps through the palette three at a time: id 1 gives index 3, id 3 gives 9 % 7 = 2, so
    /// neighbouring ids get distinct colours.
    /// </summary>
    public static Color HairFor(int id) => HairColors[id * 3 % HairColors.Length];

    readonly List<Pose> poses = new List<Pose>();
    /// <summary>
    /// NaN means no pose yet; the first AddPose takes its measurement as is.
    /// </summary>
    float clockOffset = float.NaN;
    /// <summary>
    /// Empty until Build or Restyle fills it, so UpdateVisibility has nothing to touch on a bare
    /// proxy.
    /// </summary>
    Renderer[] renderers = System.Array.Empty<Renderer>();

    GameObject weapon;
    GameObject thing;
    Tool.Spec weaponSpec;
    Tool.Spec thingSpec;
    /// <summary>
    /// Slot 0 is the right hand, slot 1 the left; gunKick is set to 1 by Shoot and decays in
    /// Update.
    /// </summary>
    readonly GameObject[] guns = new GameObject[2];
    readonly Gun.Kind[] gunKinds = new Gun.Kind[2];
    readonly float[] gunKick = new float[2];
    /// <summary>
    /// Gun IK blend, ramped in PlaceLimbs at 5 per second; Grip waits until it passes 0.5.
    /// </summary>
    float gunWeight;
    HandRig rightRig, leftRig;   // two hands, two touches on the grip; see HandGrip
    HandGrip? rightGrip, leftGrip;
    float carryWeight;
    public bool PoseGrounded { get; private set; } = true;
    /// <summary>
    /// 0 on foot, 1 seated, ramped at 5 per second, so mounting blends over 0.2 s.
    /// </summary>
    float rideWeight;
    /// <summary>
    /// Used when the model has no neck bone; otherwise LateUpdate keeps it near the animated neck
    /// height.
    /// </summary>
    float neckHeight = 1.45f;
    Transform neck;

    /// <summary>
    /// Only the right-hand slot decides whether the figure counts as armed.
    /// </summary>
    bool armed => guns[0] != null;
    bool raised => weapon != null && !armed;   // a tool, never a gun
    bool shouldered => thing != null;

    /// <summary>
    /// Stays -1 when there is no Tool layer; Update and Swing then leave layer weight and the
    /// trigger alone.
    /// </summary>
    int toolLayer = -1;
    float toolWeight;
    const float HideRadius = 0.7f;
    const float HeadPitchShare = 0.7f;
    const float NameAboveNeck = 0.62f;
    /// <summary>
    /// The name is fully opaque up to 18 m, fades to nothing at 28 m, and is hidden closer than 1.5
    /// m.
    /// </summary>
    const float NameFadeFrom = 18f, NameFadeTo = 28f, NameNear = 1.5f;
    Vector3 lastPosition;
    float speed;
    float pitch;
    bool shadowOnly;
    bool seatable;
    TextMeshPro nameLabel;
    public int Seat { get; set; }                 // 0 on foot, otherwise the seat, from the relay
    public Vector3 Foot { get; set; }             // IK targets, local to the figure
    public Vector3 Knee { get; set; }
    public Vector3 Hand { get; set; }             // zero when the seat needs no hand
    public float Lean { get; set; }
    public Vector3 PosePosition { get; private set; }
    public float PoseYaw { get; private set; }

    /// <summary>
    /// Build runs first because BuildName names the label after this object. The label is parented
    /// to the given parent rather than to the figure, so OnDestroy removes it.
    /// </summary>
    public static RemoteHero Create(int id, Look look, Color hair, string playerName,
        RuntimeAnimatorController controller, Transform parent)
    {
        var root = new GameObject("RemoteHero_" + id);
        root.transform.SetParent(parent, false);
        var hero = root.AddComponent<RemoteHero>();
        hero.Build(look, hair, controller);
        if (!string.IsNullOrEmpty(playerName)) hero.BuildName(playerName, parent);
        return hero;
    }

    // The same proxy, without a body.
    public static RemoteHero CreateBare(int id, Transform parent)
    {
        var root = new GameObject("PlayerProxy_" + id);
        root.transform.SetParent(parent, false);
        var hero = root.AddComponent<RemoteHero>();
        hero.toolLayer = -1;
        return hero;
    }

    /// <summary>
    /// Materials are assigned as the shared array. Each slot whose material name marks it as hair
    /// gets the colour through a property block for that sub-mesh index, so the material assets
    /// stay untouched.
    /// </summary>
    public static Renderer[] Dress(GameObject model, Look look, Color hair)
    {
        var renderers = model.GetComponentsInChildren<Renderer>();
        foreach (var r in renderers)
        {
            r.sharedMaterials = look.materials;
            for (int m = 0; m < look.materials.Length; m++)
            {
                if (!look.materials[m].name.StartsWith("M_Hero_Hair")) continue;
                var block = new MaterialPropertyBlock();
                block.SetColor(BaseColorId, hair);
                r.SetPropertyBlock(block, m);
            }
        }
        return renderers;
    }

    void OnDestroy()
    {
        // The label lives outside this hierarchy, so it does not go away with the figure.
        if (nameLabel != null) Destroy(nameLabel.gameObject);
    }

    void Build(Look look, Color hair, RuntimeAnimatorController controller)
    {
        // The model must carry its Animator on its root object.
        var model = Instantiate(look.model, transform, false);
        animator = model.GetComponent<Animator>();
        animator.runtimeAnimatorController = controller;
        animator.applyRootMotion = false;
        // AlwaysAnimate keeps bones and the IK pass running off-screen, so the guns, grips and
        // neck height stay current.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        head = animator.GetBoneTransform(HumanBodyBones.Head);
        neck = animator.GetBoneTransform(HumanBodyBones.Neck);
        // The neck height is measured at spawn, relative to the root.
        neckHeight = neck != null ? neck.position.y - transform.position.y : 1.45f;
        toolLayer = animator.GetLayerIndex("Tool");
        // Checked once so that Apply only sets Seat on controllers that declare it.
        seatable = System.Array.Exists(animator.parameters, p => p.nameHash == SeatId);
        var relay = model.AddComponent<AnimatorIkRelay>();
        // The IK pass calls PlaceLimbs each frame through this relay.
        relay.Ik += PlaceLimbs;

        renderers = Dress(model, look, hair);

        // One rig per hand, built before any weapon exists, so each hand's bone
        // orientation is the one it started with.
        rightRig = HandRig.For(animator, false);
        leftRig = HandRig.For(animator, true);
    }

    // The name over the head: a TMP label, camera facing, fading with the distance,
    // hidden while the camera is inside the figure.
    void BuildName(string playerName, Transform parent)
    {
        var go = new GameObject("Name_" + name, typeof(TextMeshPro));
        go.transform.SetParent(parent, false);
        nameLabel = go.GetComponent<TextMeshPro>();
        nameLabel.richText = false;           // their typed name never styles the label
        nameLabel.text = playerName;
        nameLabel.fontSize = 2.2f;
        nameLabel.alignment = TextAlignmentOptions.Bottom;
        nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
        nameLabel.color = new Color(0.94f, 0.89f, 0.81f);
        nameLabel.outlineWidth = 0.22f;
        nameLabel.outlineColor = new Color32(12, 10, 10, 255);
        nameLabel.rectTransform.sizeDelta = new Vector2(4f, 0.4f);
        var labelRenderer = go.GetComponent<MeshRenderer>();
        labelRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        labelRenderer.receiveShadows = false;
    }

    void PlaceName()
    {
        // Without a main camera the label keeps whatever state it last had.
        var cam = Camera.main;
        if (cam == null) return;
        var above = transform.position + Vector3.up * (neckHeight + NameAboveNeck);
        var toCam = above - cam.transform.position;
        float d = toCam.magnitude;
        // At d = 23 m, InverseLerp gives 0.5, so appear and the alpha are 0.5.
        float appear = 1f - Mathf.InverseLerp(NameFadeFrom, NameFadeTo, d);
        bool show = !shadowOnly && appear > 0f && d > NameNear;
        nameLabel.gameObject.SetActive(show);
        if (!show) return;
        nameLabel.transform.SetPositionAndRotation(above,
            Quaternion.LookRotation(toCam / d, cam.transform.up));
        // Grows with distance so the label stays legible: 1.0 at 8 m, floored at 0.7 below 5.6 m
        // and capped at 1.8 beyond 14.4 m.
        nameLabel.transform.localScale = Vector3.one * Mathf.Clamp(d / 8f, 0.7f, 1.8f);
        nameLabel.alpha = appear;
    }

    // Someone in the world has a tool up. The proxy gets the same tool in the same hand.
    // A tool that does not strike goes on the shoulder instead.
    public void Hold(Tool tool)
    {
        // A bare proxy has no animator, so it shows no tools at all.
        if (tool == null || animator == null) return;
        if (!tool.Info.strikes)
        {
            // Any previous shoulder tool is replaced, never stacked.
            if (thing != null) Destroy(thing);
            thingSpec = tool.Info;
            thing = tool.MakeCopy(transform);
            PlaceOnShoulder();
            Restyle();
            return;
        }
        var hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
        var index = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
        var little = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
        var middle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
        // The grip is worked out from these four bones; a model that lacks one shows no tool.
        if (hand == null || index == null || little == null || middle == null) return;

        if (weapon != null) Destroy(weapon);
        weaponSpec = tool.Info;
        weapon = tool.MakeCopy(hand);
        // Hidden while a gun is up. The knuckles give the palm's width, the hand to the
        // middle finger the direction the grip runs.
        weapon.SetActive(!armed);
        var knuckles = hand.InverseTransformDirection(index.position - little.position);
        var toPommel = hand.InverseTransformDirection(middle.position - hand.position);
        // Both directions are in hand space, so the copy's local rotation stays valid as the hand
        // animates.
        weapon.transform.localRotation = Tool.Orient(tool.Info, knuckles, toPommel);
        // The grip sits 60% of the way from the wrist to the root of the middle finger.
        weapon.transform.position = Vector3.Lerp(hand.position, middle.position, 0.6f);
        // The new renderers must receive the current shadow-only mode.
        Restyle();
    }

    // Both hands take up arms at once; every hold packet sends both.
    public void HoldGuns(byte right, byte left)
    {
        if (GunFx.Instance == null || animator == null) return;
        for (int h = 0; h < 2; h++)
        {
            byte kind = h == 0 ? right : left;
            // A slot whose kind changed or became invalid is cleared; an unchanged kind keeps its
            // existing object.
            if (guns[h] != null && (!Gun.Valid(kind) || (byte)gunKinds[h] != kind))
            {
                Destroy(guns[h]);
                guns[h] = null;
            }
            if (!Gun.Valid(kind) || guns[h] != null) continue;
            gunKinds[h] = (Gun.Kind)kind;
            // Guns hang from the root, not the hand; PlaceGuns poses them and IK then brings the
            // hands to them.
            guns[h] = GunFx.Instance.MakeCopy(gunKinds[h], transform);
            foreach (var rend in guns[h].GetComponentsInChildren<Renderer>())
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        // An armed right hand hides the raised tool, and putting the guns away shows it again.
        if (weapon != null) weapon.SetActive(!armed);
        PlaceGuns();
        Restyle();
    }

    // Someone in the world fired. The flash comes off the model's own muzzle node, and the
    // byte at the end is what the round found, so the impact is never a guess.
    public void Shoot(Gun.Kind kind, int hand, Vector3 to, byte what)
    {
        var fx = GunFx.Instance;
        if (fx == null) return;
        // The left gun fires only if one exists; any other hand index falls back to the right gun.
        hand = hand == 1 && guns[1] != null ? 1 : 0;
        var gun = guns[hand];
        var spec = Gun.For(kind);
        gunKick[hand] = 1f;

        var muzzle = gun != null ? GunFx.Node(gun, "Muzzle") : null;
        var from = muzzle != null ? muzzle.position
            : transform.position + Vector3.up * (neckHeight - 0.2f) + transform.forward * 0.5f;
        var heading = to - from;
        // A target within 1 cm of the muzzle gives no usable direction, so the figure's forward is
        // used.
        var dir = heading.sqrMagnitude > 0.0001f ? heading.normalized : transform.forward;
        fx.Boom(kind, from, false);
        fx.Flash(from, dir, spec.size);
        fx.Tracer(from, to, spec.size);
        // Casings only near the camera.
        var cam = Camera.main;
        var camPos = cam != null ? cam.transform.position : transform.position;
        // Squared distance against 30 m squared avoids a square root.
        if (gun != null && (transform.position - camPos).sqrMagnitude < 30f * 30f)
        {
            var port = GunFx.Node(gun, "Ejector");
            fx.Eject(port.position, gun.transform.rotation, Vector3.zero, spec.size, null);
        }

        var struck = (GunFx.Struck)what;
        // Flesh bleeds, Nothing leaves no mark, and every other surface gets an impact facing back
        // along the shot.
        if (struck == GunFx.Struck.Flesh) fx.Bleed(to, dir, spec.size);
        else if (struck != GunFx.Struck.Nothing) fx.Impact(to, -dir, dir, struck, spec.size);
    }

    // Both hands follow the gun, every frame: a gun that moves changes where the
    // fingertips have to be.
    void Grip()
    {
        // Below half weight the arm is still blending in, so the fingers wait. The grips used here
        // were computed in this frame's IK pass, which runs before LateUpdate.
        if (!armed || gunWeight < 0.5f) return;
        if (rightGrip != null && rightRig != null)
        {
            rightRig.Turn(rightGrip.Value);
            rightRig.Curl(1f);
        }
        if (leftGrip != null && leftRig != null)
        {
            leftRig.Turn(leftGrip.Value);
            leftRig.Curl(1f);
        }
    }

    void PlaceGuns()
    {
        if (!armed) return;
        // The chest follows the aim, so the guns point where the figure looks.
        var rot = Quaternion.Euler(Mathf.Clamp(pitch, -60f, 60f), transform.eulerAngles.y, 0f);
        var chest = transform.position + Vector3.up * (neckHeight - 0.22f);
        bool twin = guns[1] != null;
        // The first gun's class decides the stance for both hands.
        bool pistols = Gun.ClassOf(gunKinds[0]) == Gun.Class.Handgun;
        for (int h = 0; h < 2; h++)
        {
            var gun = guns[h];
            if (gun == null) continue;
            float side = h == 0 ? 1f : -1f;
            var spec = Gun.For(gunKinds[h]);
            // A pair of handguns is one in each fist, wide apart; anything else is held
            // at the right side of the chest.
            var at = pistols ? chest + rot * new Vector3(twin ? 0.2f * side : 0.12f, -0.05f, 0.45f)
                : chest + rot * new Vector3(0.14f, 0.02f, 0.18f);
            guns[h].transform.SetPositionAndRotation(
                at - rot * Vector3.forward * gunKick[h] * 0.06f,
                rot * Quaternion.Euler(-gunKick[h] * Mathf.Lerp(8f, 25f,
                    spec.size), 0f, 0f));
        }
    }

    public void LetGo(Tool tool)
    {
        // The tool's strike flag picks which slot to clear; whatever object is in that slot is
        // destroyed.
        bool holding = tool != null && tool.Info.strikes && weapon != null;
        bool shouldering = tool != null && !tool.Info.strikes && thing != null;
        if (!holding && !shouldering) return;
        if (holding) { Destroy(weapon); weapon = null; }
        else { Destroy(thing); thing = null; }
        Restyle();
    }

    // Tools come and go, so the renderers are gathered anew.
    void Restyle()
    {
        renderers = GetComponentsInChildren<Renderer>();
        // Forced, because the gathered renderers may include new ones that have not yet had the
        // current mode applied.
        UpdateVisibility(true);
    }

    /// <summary>
    /// Static initialisers run before any static method, so Dress can use this despite its
    /// position.
    /// </summary>
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    public Transform HandBone(bool right)
    {
        return animator != null
            ? animator.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand)
            : null;
    }

    // The representative swings and the weapon cuts.
    public void Swing()
    {
        if (animator == null) return;
        // The swing animation plays only on a model with a Tool layer and a raised tool.
        if (toolLayer >= 0 && raised) animator.SetTrigger(SwingId);
        if (raised && weaponSpec.mows) StartCoroutine(Mow(weaponSpec));
    }

    /// <summary>
    /// After the windup, the swath sweeps from SwathRight to SwathLeft over strike seconds, each
    /// frame cutting only the arc since the last one. With strike 0.3 and frames of 0.1 s, that
    /// gives arcs of 0 to 0.33, 0.33 to 0.67 and 0.67 to 1.
    /// </summary>
    IEnumerator Mow(Tool.Spec spec)
    {
        yield return new WaitForSeconds(spec.windup);
        float elapsed = 0f;
        while (elapsed < spec.strike)
        {
            float span = elapsed / spec.strike;
            elapsed = Mathf.Min(elapsed + Time.deltaTime, spec.strike);
            // Lowering or swapping the tool mid-swing stops the cut.
            if (!raised || !weaponSpec.mows) yield break;
            Mowing.Swath(transform.position, transform.forward,
                Mathf.Lerp(Mowing.SwathRight, Mowing.SwathLeft, span), Mathf.Lerp(Mowing.SwathRight, Mowing.SwathLeft, elapsed / spec.strike));
            yield return null;
        }
    }

    // Positions the sender was at `senderTime`, translated to render now. The offset
    // adapts down instantly (a fast clock means a later deadline) and up slowly, so a
    // jump in latency never teleports a corpse across the field.
    public void AddPose(float senderTime, Vector3 position, float yaw, float pitch, bool grounded)
    {
        float measured = Time.unscaledTime - senderTime;   // apparent latency (+ clock skew)
        // The offset follows the smallest measurement at once and creeps upward by 1% of the
        // difference per pose. If it holds 0.20 and 0.30 arrives, it becomes 0.201; if 0.18
        // arrives, it becomes 0.18 at once.
        clockOffset = float.IsNaN(clockOffset) || measured < clockOffset
            ? measured : Mathf.Lerp(clockOffset, measured, 0.01f);
        // The clock offset is updated even for dropped poses, because their measurement is still
        // valid.
        if (poses.Count > 0 && senderTime <= poses[poses.Count - 1].time) return;   // UDP reorder / duplicate
        poses.Add(new Pose { time = senderTime, position = position, yaw = yaw, pitch = pitch, grounded = grounded });
        // The first pose snaps, so no speed is derived from the initial zero lastPosition.
        if (poses.Count == 1) { Apply(poses[0], true); UpdateVisibility(false); }
    }

    void Update()
    {
        if (poses.Count == 0) return;
        // For example, with local time 10.0 and an offset of 0.2, rendering shows sender time
        // 9.68.
        float renderTime = Time.unscaledTime - clockOffset - InterpolationDelay;

        while (poses.Count > 2 && poses[1].time <= renderTime) poses.RemoveAt(0);

        var pose = poses[0];
        // Before the first pose's time, it is shown unblended. Past the last pair, t clamps to 1
        // and the figure holds the newest pose instead of extrapolating.
        if (poses.Count > 1 && renderTime > pose.time)
        {
            var next = poses[1];
            float t = Mathf.Clamp01((renderTime - pose.time) / Mathf.Max(next.time - pose.time, 0.0001f));
            pose.position = Vector3.Lerp(pose.position, next.position, t);
            pose.yaw = Mathf.LerpAngle(pose.yaw, next.yaw, t);
            pose.pitch = Mathf.LerpAngle(pose.pitch, next.pitch, t);
            // Grounded is a flag, so it switches only when the newer pose is fully reached.
            if (t >= 1f) pose.grounded = next.grounded;
        }
        Apply(pose, false);
        UpdateVisibility(false);
        for (int h = 0; h < gunKick.Length; h++)
            gunKick[h] = Mathf.MoveTowards(gunKick[h] * Mathf.Exp(-10f * Time.deltaTime), 0f, Time.deltaTime * 0.2f);
        if (toolLayer >= 0)
        {
            // The tool layer fades in or out over a quarter second.
            toolWeight = Mathf.MoveTowards(toolWeight, raised ? 1f : 0f, Time.deltaTime * 4f);
            animator.SetLayerWeight(toolLayer, toolWeight);
        }
    }

    void LateUpdate()
    {
        // These run after the Animator, so the animated pose does not overwrite the placement.
        // Guns come before Grip because the hands follow the gun's final place.
        if (shouldered) PlaceOnShoulder();
        PlaceGuns();
        Grip();
        // The neck height is smoothed, so the name and guns do not jitter with every head bob.
        if (neck != null) neckHeight = Mathf.Lerp(neckHeight, neck.position.y - transform.position.y,
            1f - Mathf.Exp(-20f * Time.deltaTime));
        if (head != null)
            head.rotation = Quaternion.AngleAxis(Mathf.Clamp(pitch, -60f, 60f) * HeadPitchShare
                    - Lean * rideWeight * 0.8f, transform.right)
                * head.rotation;
        if (nameLabel != null) PlaceName();
    }

    /// <summary>
    /// The grip is 17 cm to the figure's left and 3 cm below the neck, facing left and rolled 8°;
    /// the tool's own grip offset is rotated into that frame.
    /// </summary>
    Vector3 ShoulderGrip(out Quaternion rotation)
    {
        var rest = -transform.right;
        rotation = Quaternion.AngleAxis(-8f, transform.forward)
            * Quaternion.LookRotation(rest, Vector3.up);
        return transform.position + rest * 0.17f + Vector3.up * (neckHeight - 0.03f)
            + rotation * thingSpec.grip;
    }

    // The carried tool rides on the left shoulder.
    void PlaceOnShoulder()
    {
        var at = ShoulderGrip(out var rotation);
        thing.transform.SetPositionAndRotation(at, rotation);
    }

    // Runs inside the Animator, after its own pose, where SetIKPosition is finally heard.
    // Riding legs asked elsewhere were unmade when the clip finished.
    void PlaceLimbs(Animator animator)
    {
        rideWeight = Mathf.MoveTowards(rideWeight, Seat != 0 ? 1f : 0f, Time.deltaTime * 5f);
        if (rideWeight > 0f && Lean != 0f)
            animator.bodyRotation = Quaternion.AngleAxis(Lean * rideWeight, transform.right)
                                    * animator.bodyRotation;

        Straddle(animator, AvatarIKGoal.LeftFoot, AvatarIKHint.LeftKnee, -1f);
        Straddle(animator, AvatarIKGoal.RightFoot, AvatarIKHint.RightKnee, 1f);

        // A zero Hand means this seat leaves the hands free.
        bool driving = Seat != 0 && Hand != Vector3.zero;
        gunWeight = Mathf.MoveTowards(gunWeight, armed ? 1f : 0f, Time.deltaTime * 5f);
        if (gunWeight > 0f && armed)
        {
            // Placed again here because the gun position from the previous LateUpdate is a frame
            // old.
            PlaceGuns();   // after the clip
            var handClass = Gun.ClassOf(gunKinds[0]);
            var support = GunFx.Node(guns[0], "Support");
            rightGrip = HandGrip.OnGun(guns[0].transform, support, handClass, false, false);
            // The left hand holds the second gun, or supports the first; a shouldered
            // tool keeps it busy.
            leftGrip = !shouldered
                ? (guns[1] != null
                    ? HandGrip.OnGun(guns[1].transform, GunFx.Node(guns[1], "Support"),
                        handClass, true, false)
                    : HandGrip.OnGun(guns[0].transform, support, handClass, true, true))
                : (HandGrip?)null;
            animator.SetIKPositionWeight(AvatarIKGoal.RightHand, gunWeight);
            animator.SetIKPosition(AvatarIKGoal.RightHand, rightRig != null
                ? rightRig.WristFor(rightGrip.Value) : guns[0].transform.position);
            if (leftGrip != null)
            {
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, gunWeight);
                animator.SetIKPosition(AvatarIKGoal.LeftHand, leftRig != null
                    ? leftRig.WristFor(leftGrip.Value) : leftGrip.Value.point);
                // Both hands are on guns, so the riding and carry targets below are skipped.
                return;
            }
        }
        else rightGrip = leftGrip = null;
        // Only an empty, unarmed right hand reaches for the seat's handle.
        float rightWeight = driving && !raised && !armed ? rideWeight : 0f;   // weapon keeps raised reach priority
        // When armed, the gun branch has already set the right-hand weight, and it must not be
        // reset here.
        if (!armed) animator.SetIKPositionWeight(AvatarIKGoal.RightHand,
            rightWeight);
        if (rightWeight > 0f) animator.SetIKPosition(AvatarIKGoal.RightHand,
            transform.TransformPoint(Hand));

        carryWeight = Mathf.MoveTowards(carryWeight, shouldered ? 1f : 0f, Time.deltaTime * 4f);
        // The left hand blends toward whichever is stronger, carrying or steering.
        float leftWeight = Mathf.Max(carryWeight, driving ? rideWeight : 0f);
        animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, leftWeight);
        animator.SetIKHintPositionWeight(AvatarIKHint.LeftElbow, carryWeight);
        if (leftWeight <= 0f) return;
        if (carryWeight <= 0f)
        {
            animator.SetIKPosition(AvatarIKGoal.LeftHand,
                transform.TransformPoint(new Vector3(-Hand.x, Hand.y, Hand.z)));
            return;
        }
        var at = ShoulderGrip(out var rotation);
        animator.SetIKPosition(AvatarIKGoal.LeftHand,
            at + Vector3.up * 0.03f);
        animator.SetIKHintPosition(AvatarIKHint.LeftElbow,
            transform.position - transform.right * 0.45f + transform.forward * 0.15f
                + Vector3.up * (neckHeight - 0.1f));
    }

    /// <summary>
    /// side mirrors the shared Foot and Knee targets: −1 for the left leg, +1 for the right. The
    /// foot is pitched 25° and yawed 10° outward by side.
    /// </summary>
    void Straddle(Animator animator, AvatarIKGoal goal, AvatarIKHint hint, float side)
    {
        animator.SetIKPositionWeight(goal, rideWeight);
        animator.SetIKRotationWeight(goal, rideWeight);
        animator.SetIKHintPositionWeight(hint, rideWeight);
        // Weights are written even at zero, so leaving a seat releases the legs.
        if (rideWeight <= 0f) return;
        animator.SetIKPosition(goal, transform.TransformPoint(new Vector3(Foot.x * side, Foot.y, Foot.z)));
        animator.SetIKRotation(goal, transform.rotation * Quaternion.Euler(25f, 10f * side, 0f));
        animator.SetIKHintPosition(hint,
            transform.TransformPoint(new Vector3(Knee.x * side, Knee.y, Knee.z)));
    }

    void Apply(Pose pose, bool snap)
    {
        PosePosition = pose.position;
        PoseYaw = pose.yaw;
        PoseGrounded = pose.grounded;
        // Only yaw turns the root; pitch is applied to the head and guns later.
        transform.SetPositionAndRotation(pose.position, Quaternion.Euler(0f, pose.yaw, 0f));
        pitch = pose.pitch;   // LateUpdate gives the head some of it
        if (animator == null) return;
        animator.SetBool(GroundedId, pose.grounded || Seat != 0);   // a seat is not the air
        if (seatable) animator.SetInteger(SeatId, Seat);   // a model that cannot sit is not asked to

        // lastPosition is updated even on a snap, so the next delta starts from the snapped place.
        Vector3 delta = pose.position - lastPosition;
        lastPosition = pose.position;
        float dt = Time.deltaTime;
        if (snap || dt <= 0f) return;
        float horizontal = Seat != 0 ? 0f
            : new Vector2(delta.x, delta.z).magnitude;
        // More than 3 m in one step is a teleport, not running.
        if (horizontal > 3f) horizontal = 0f; // respawn or join: keep the idle
        // The speed eases toward the measured speed at a rate of 10 per second, independent of
        // frame rate.
        speed = Mathf.Lerp(speed, horizontal / dt, 1f - Mathf.Exp(-10f * dt));
        animator.SetFloat(SpeedId, speed);
    }

    // When the camera is inside the figure the near plane passes through the body, so
    // within the radius the figure only casts its shadow.
    void UpdateVisibility(bool force = false)
    {
        var cam = Camera.main;
        bool near = false;
        if (cam != null)
        {
            var d = cam.transform.position - transform.position;
            // Only on foot: the camera must be within 0.7 m horizontally and from 0.5 m below to
            // 2.3 m above the root.
            near = Seat == 0
                && d.x * d.x + d.z * d.z < HideRadius * HideRadius && d.y > -0.5f && d.y < 2.3f;
        }
        // Renderers are touched only when the mode changes, or when Restyle forces it.
        if (near == shadowOnly && !force) return;
        shadowOnly = near;
        foreach (var r in renderers)
            if (r != null) r.shadowCastingMode = near
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : UnityEngine.Rendering.ShadowCastingMode.On;
    }
}
