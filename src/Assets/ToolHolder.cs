/*
 * Keeps two hand slots for the local player, a striking weapon and a carried thing, and shows each
 * as a copy parented to the view camera. Update reads input: it picks a target with FindTarget,
 * sends E to Interact, Q to PutDown and the attack button to Swing, then refreshes the on-screen
 * prompt. LateUpdate poses both copies and advances swingTime, which is -1 while idle. Partway
 * through the swing it calls Lunge, Strike and, for mowing tools, Mow. Take, Swing and the drops
 * report to HubNetwork, while Hold and Release change only local state.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// One hand for a weapon, one for a carried thing. E takes what you point at, or puts the current one down.
/// The attack button swings the weapon; Q sets the carried thing down. The scythe sweeps instead of chopping.
/// Taking, swinging and dropping are reported over the network.
/// </summary>
public class ToolHolder : MonoBehaviour
{
    [SerializeField] private FirstPersonController player;
    [SerializeField] private Camera viewCamera;
    [SerializeField] private HeadBob headBob;
    [SerializeField] private PlayerAudio playerAudio;
    [SerializeField] private HubNetwork network;
    [SerializeField] private TMP_FontAsset font;
    [SerializeField] private Material dustMaterial;
    [SerializeField] private AudioClip[] whooshes;
    [SerializeField] private AudioClip[] woodHits;
    [SerializeField] private AudioClip[] stoneHits;
    [SerializeField] private AudioClip[] groundHits;
    /// <summary>
    /// Measured from the camera to a tool's Center; takeAngle is in degrees and FindTarget widens
    /// it for nearby tools.
    /// </summary>
    [SerializeField] private float takeDistance = 2.6f;
    [SerializeField] private float takeAngle = 10f;

    /// <summary>
    /// Grip fills Weapon with tools whose Info.strikes is true and Thing with all others, so each
    /// slot holds at most one tool.
    /// </summary>
    public Tool Weapon { get; private set; }
    public Tool Thing { get; private set; }

    // Where the weapon sits in view: low on the right, blade head up and out.
    private static readonly Vector3 RestGrip = new Vector3(0.27f, -0.42f, 0.42f);
    /// <summary>
    /// Camera-space direction of the weapon head at rest; SwingPose's angle rotates it around the
    /// camera's x axis.
    /// </summary>
    private static readonly Vector3 RestHead = new Vector3(-0.22f, 0.5f, 0.84f).normalized;
    /// <summary>
    /// Offsets added to RestGrip, blended in by SwingPose: toward WindupShift while winding up,
    /// then toward StrikeShift.
    /// </summary>
    private static readonly Vector3 WindupShift = new Vector3(0.02f, 0.06f, -0.06f);
    private static readonly Vector3 StrikeShift = new Vector3(-0.12f, -0.08f, 0.18f);

    // The thing you carry goes over the left shoulder, leaning so it never crosses the middle
    // of the screen. It sways with a boombox's beat.
    private const float ShoulderLean = -8f;
    /// <summary>
    /// Camera-space spot for the carried copy, before Carry cancels the view pitch.
    /// </summary>
    private static readonly Vector3 ShoulderGrip = new Vector3(-0.29f, 0f, 0.1f);
    /// <summary>
    /// Crossed with the leaning down direction in Carry to give the carried copy's facing.
    /// </summary>
    private static readonly Vector3 ShoulderFront = new Vector3(-1f, 0f, 0.25f).normalized;

    // The scythe is two-handed: its own grip, head pointing out ahead, blade flat and forward.
    // It sweeps sideways instead of overhead.
    private static readonly Vector3 ScytheGrip = new Vector3(0.38f, -0.42f, 0.3f);
    /// <summary>
    /// Scythe head and blade face in camera space; LateUpdate turns both around the vertical axis
    /// by the sweep angle.
    /// </summary>
    private static readonly Vector3 ScytheHead = new Vector3(-0.22f, -0.2f, 0.95f).normalized;
    private static readonly Vector3 ScytheFace = new Vector3(-1f, 0f, -0.23f);
    /// <summary>
    /// Offsets for the sweep: lifted back while winding out, dipped forward as the blade crosses.
    /// </summary>
    private static readonly Vector3 SweepLift = new Vector3(0.04f, 0.08f, -0.04f);
    private static readonly Vector3 SweepDip = new Vector3(0f, -0.04f, 0.04f);

    /// <summary>
    /// Seconds after a grip during which UpdatePrompt shows the usage hint; counted from heldSince.
    /// </summary>
    private const float HintSeconds = 5f;

    /// <summary>
    /// Recomputed every Update; null while the player is disabled or a station is focused.
    /// </summary>
    public Tool Target { get; private set; }

    public bool CanSwing => Weapon != null && !player.Driving && !Sheathed;

    // While sheathed the weapon is hidden and cannot swing.
    public bool Sheathed { get; set; }

    /// <summary>
    /// Raised only when a striking tool is gripped, not when a carried thing is.
    /// </summary>
    public event Action Gripped;

    public bool Empty => Weapon == null && Thing == null;
    /// <summary>
    /// False for null, so DropAt and Hold can pass an empty slot safely.
    /// </summary>
    public bool Carries(Tool tool) => tool != null && (tool == Weapon || tool == Thing);

    // The current power scaled by the local hero's skill with the held weapon.
    public float StrikePower => Vibe.Power * (Weapon != null && Hero.Local != null ? Hero.Local.StrikeWith(Weapon.Type) : 1f);

    /// <summary>
    /// Multiplies deltaTime in LateUpdate; at 1.5, a 0.3 wind-up completes after 0.2 real seconds.
    /// It is 1 with no weapon or no local hero.
    /// </summary>
    private float SwingSpeed => Weapon != null && Hero.Local != null ? Hero.Local.SwingWith(Weapon.Type) : 1f;

    /// <summary>
    /// Falls back to -1 rather than 0 because FindTarget treats Holder 0 as free, so a tool gripped
    /// without a network still counts as held.
    /// </summary>
    private int LocalId => network != null && network.LocalId != 0 ? network.LocalId : -1;

    private InputAction interactAction;
    private InputAction attackAction;
    private GameObject weaponView;
    private GameObject thingView;

    /// <summary>
    /// -1 means idle; otherwise swing time so far, scaled by SwingSpeed. Swing only starts a new
    /// swing while this is negative.
    /// </summary>
    private float swingTime = -1f;
    /// <summary>
    /// Shared buffer for Cast; hits beyond 16 are dropped by the NonAlloc queries.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[16];
    /// <summary>
    /// Ensures Strike fires once per swing.
    /// </summary>
    private bool struck;
    /// <summary>
    /// Cursor lock state as of the previous frame, read by the attack check in Update.
    /// </summary>
    private bool cursorWasLocked;
    /// <summary>
    /// Time of the last grip; starts the hint window in UpdatePrompt.
    /// </summary>
    private float heldSince;

    private TMP_Text prompt;
    private AudioSource whooshSource;
    private AudioSource impactSource;
    private ParticleSystem dust;

    private void Awake()
    {
        // The true argument makes FindAction throw if the action is missing, so a wrong name fails
        // in Awake rather than later.
        interactAction = InputSystem.actions.FindAction("Player/Interact", true);
        attackAction = InputSystem.actions.FindAction("Player/Attack", true);

        // Whoosh plays fully 2D from the camera, while the impact source is 3D on its own child
        // object, moved to each hit point before playing.
        whooshSource = viewCamera.gameObject.AddComponent<AudioSource>();
        whooshSource.playOnAwake = false;
        whooshSource.spatialBlend = 0f;

        var impact = new GameObject("ToolImpact");
        impact.transform.SetParent(transform, false);
        impactSource = impact.AddComponent<AudioSource>();
        impactSource.playOnAwake = false;
        impactSource.spatialBlend = 1f;
        impactSource.minDistance = 2f;

        // Creates prompt and dust, which Update, UpdatePrompt and Strike use without null checks.
        BuildPrompt();
        BuildDust();
    }

    private void Update()
    {
        // While the controller is disabled, no input is handled and the prompt is hidden.
        if (!player.enabled)
        {
            Target = null;
            prompt.gameObject.SetActive(false);
            return;
        }

        // Clearing Target while a station is focused stops E from taking a tool instead of using
        // the station.
        Target = DejaVuForge.Focused || Mount.Focused || Arsenal.Focused ? null : FindTarget();
        // Interact runs before the Q and attack checks, so a tool taken this frame can already be
        // swung in the same frame.
        if (interactAction.WasPressedThisFrame())
        {
            Interact();
        }

        // Q sets the carried thing down.
        if (Thing != null && Keyboard.current != null && Keyboard.current.qKey.wasPressedThisFrame)
        {
            PutDown(Thing);
        }

        // A pointer click that only recaptured the cursor does not swing.
        var attackDevice = attackAction.activeControl?.device;
        // A press from a pointer swings only if the cursor was locked on the previous frame. Keys
        // and gamepad buttons always swing.
        if (attackAction.WasPressedThisFrame() && (!(attackDevice is Pointer) || cursorWasLocked))
        {
            Swing();
        }
        // Recorded after the check, so the click that locks the cursor still sees the old unlocked
        // state.
        cursorWasLocked = Cursor.lockState == CursorLockMode.Locked;

        UpdatePrompt();
    }

    /// <summary>
    /// Runs after every Update, so a swing started or a tool gripped this frame is already posed.
    /// </summary>
    private void LateUpdate()
    {
        if (Thing != null)
        {
            Carry(Thing.Info);
        }

        if (Weapon == null)
        {
            return;
        }

        // Sheathing hides the copy and cancels any swing, so unsheathing starts at rest.
        weaponView.SetActive(!Sheathed);
        if (Sheathed)
        {
            swingTime = -1f;
            return;
        }

        var spec = Weapon.Info;

        float yaw = 0f;
        var lateral = Vector3.zero;
        // Idle sway of ±0.004 units, added to either pose.
        float bob = Mathf.Sin(Time.time * 1.3f) * 0.004f;
        if (swingTime >= 0f)
        {
            // The swing runs at the hero's own swing speed.

            var from = swingTime;
            // from keeps the pre-advance time so Mow receives exactly the span covered this frame.
            var winding = swingTime < spec.windup;
            swingTime += Time.deltaTime * SwingSpeed;

            // Fires once, on the frame the time crosses the end of the wind-up.
            if (winding && swingTime >= spec.windup)
            {
                Lunge(spec);
            }

            if (spec.mows)
            {
                Mow(spec, from, swingTime);
                SweepPose(spec, swingTime, out yaw, out lateral);
            }
            else
            {
                SwingPose(spec, swingTime, out yaw, out lateral);
            }

            // The hit lands 60% into the strike phase; with windup 0.3 and strike 0.2 that is at
            // 0.42.
            if (!struck && swingTime >= spec.windup + spec.strike * 0.6f)
            {
                struck = true;
                Strike(spec);
            }

            // With windup 0.3, strike 0.2 and recover 0.4, the swing ends at 0.9 and resets to -1,
            // letting Swing start again.
            if (swingTime >= spec.windup + spec.strike + spec.recover)
            {
                swingTime = -1f;
            }
        }

        // The scythe turns around the vertical axis; other weapons tilt around the horizontal one.
        if (spec.mows)
        {
            var lean = Quaternion.AngleAxis(yaw, Vector3.up);
            // The yaw also rotates the grip position, so the scythe orbits around the camera
            // rather than spinning in place.
            weaponView.transform.localPosition = lean * (ScytheGrip + lateral) + new Vector3(0f, bob, 0f);
            weaponView.transform.localRotation = lean * Tool.Orient(spec, ScytheHead, ScytheFace);
        }
        else
        {
            var rotation = Quaternion.AngleAxis(yaw, Vector3.right);
            weaponView.transform.localPosition = RestGrip + lateral + new Vector3(0f, bob, 0f);
            // Here the angle turns only head and face around the camera's x axis; the grip moves
            // by the linear shift alone.
            weaponView.transform.localRotation = Tool.Orient(spec, rotation * RestHead, rotation * Vector3.forward);
        }
    }

    // Where this client's own hands go on the weapon: right at the grip, left further up the
    // handle for heavy weapons. Null while nothing is in hand.
    public void Grips(out HandGrip? right, out HandGrip? left)
    {
        right = null;
        left = null;
        // Both grips stay null while the copy is hidden or missing, not only when no weapon is
        // held.
        if (Weapon == null || weaponView == null || Sheathed || !weaponView.activeSelf)
        {
            return;
        }

        var spec = Weapon.Info;
        var toWorld = weaponView.transform;
        // The spec's head and face are turned into world space by the copy's rotation. The left
        // hand sits 0.24 units further along the head for weights of 0.5 and up.
        var head = toWorld.rotation * spec.head.normalized;
        var face = toWorld.rotation * spec.face.normalized;

        right = HandGrip.OnHandle(toWorld.position, head, face, false);
        if (spec.weight >= 0.5f)
        {
            left = HandGrip.OnHandle(toWorld.position + head * 0.24f, head, face, true);
        }
    }

    private void Carry(Tool.Spec spec)
    {
        // A boombox sways to its own beat.
        float beat = Thing.TryGetComponent(out Boombox box) ? box.Beat : 0f;

        // Settles over the left shoulder, kept level regardless of where the view is pitched.
        var lean = Quaternion.Euler(0f, 0f, ShoulderLean - beat * 2f);
        // The handle points down, rolled by the lean; crossing ShoulderFront with it gives the
        // face handed to Tool.Orient.
        var head = lean * Vector3.down;
        // Inverse of the player's pitch, applied to both position and rotation, so ShoulderGrip is
        // measured in an unpitched frame.
        var hang = Quaternion.Inverse(Quaternion.Euler(player.Pitch, 0f, 0f));
        thingView.transform.localPosition = hang * (ShoulderGrip + new Vector3(0f, beat * 0.01f, 0f));
        thingView.transform.localRotation = hang * Tool.Orient(spec, Vector3.Cross(ShoulderFront, head), head);
    }

    // Overhead swing: wind back, strike forward, then recover; heavier weapons travel further.
    private static void SwingPose(Tool.Spec spec, float t, out float angle, out Vector3 shift)
    {
        // Degrees back and forward: weight 0 gives 50 and 40, weight 1 gives 75 and 55, and weight
        // 0.5 gives 62.5 and 47.5.
        float distance = Mathf.Lerp(50f, 75f, spec.weight);
        float finish = Mathf.Lerp(40f, 55f, spec.weight);

        if (t < spec.windup)
        {
            // Ease-out, 1-(1-u)², fast at first; halfway through the wind-up, k is 0.75.
            float k = 1f - (1f - t / spec.windup) * (1f - t / spec.windup);
            angle = -distance * k;
            shift = WindupShift * k;
        }
        else if (t < spec.windup + spec.strike)
        {
            float k = (t - spec.windup) / spec.strike;
            // Squared progress accelerates into the strike.
            k *= k;
            angle = Mathf.Lerp(-distance, finish, k);
            shift = Vector3.Lerp(WindupShift, StrikeShift, k);
        }
        else
        {
            // SmoothStep eases in and out of the return to rest.
            float k = Mathf.SmoothStep(0f, 1f, (t - spec.windup - spec.strike) / spec.recover);
            angle = Mathf.Lerp(finish, 0f, k);
            shift = Vector3.Lerp(StrikeShift, Vector3.zero, k);
        }
    }

    // A sideways sweep: wound out to one side, swept across the body, then back to rest.
    private static void SweepPose(Tool.Spec spec, float t, out float angle, out Vector3 shift)
    {
        if (t < spec.windup)
        {
            float k = 1f - (1f - t / spec.windup) * (1f - t / spec.windup);
            // Positive yaw around up turns right, so the scythe winds out 70 degrees to the right
            // and sweeps to 60 degrees left.
            angle = 70f * k;
            shift = SweepLift * k;
            return;
        }

        if (t < spec.windup + spec.strike)
        {
            float k = (t - spec.windup) / spec.strike;
            angle = Mathf.Lerp(70f, -60f, k);
            // The quarter sine moves most of the dip early in the sweep.
            shift = Vector3.Lerp(SweepLift, SweepDip, Mathf.Sin(k * Mathf.PI * 0.5f));
            return;
        }

        float r = Mathf.SmoothStep(0f, 1f, (t - spec.windup - spec.strike) / spec.recover);
        angle = Mathf.Lerp(-60f, 0f, r);
        shift = Vector3.Lerp(SweepDip, Vector3.zero, r);
    }

    // Mows the part of the sweep's arc covered since the last frame.
    private void Mow(Tool.Spec spec, float from, float to)
    {
        // Fractions of the strike phase at the frame's start and end, clamped to 0..1, so only
        // strike frames give b > a. With windup 0.3 and strike 0.2, a step from 0.35 to 0.4 gives
        // a 0.25 and b 0.5.
        float a = Mathf.Clamp01((from - spec.windup) / spec.strike);
        float b = Mathf.Clamp01((to - spec.windup) / spec.strike);
        if (b > a)
        {
            // The fractions interpolate from SwathRight toward SwathLeft, following the blade
            // across the body.
            Mowing.Swath(player.transform.position, player.transform.forward,
                         Mathf.Lerp(Mowing.SwathRight, Mowing.SwathLeft, a), Mathf.Lerp(Mowing.SwathRight, Mowing.SwathLeft, b));
        }
    }

    // The strike carries the body a little forward along the view.
    private void Lunge(Tool.Spec spec)
    {
        // The flattened view direction; when looking nearly straight up or down its length is
        // under 0.1 and no lunge happens.
        var forward = Vector3.ProjectOnPlane(viewCamera.transform.forward, Vector3.up);
        if (forward.sqrMagnitude > 0.01f)
        {
            // Mowing lunges 2.8; other weapons go from 3.6 at weight 0 to 5.8 at weight 1.
            player.Lunge(forward.normalized * (spec.mows ? 2.8f : Mathf.Lerp(3.6f, 5.8f, spec.weight)));
        }
    }

    public void Interact()
    {
        // One action per press, in priority order: focused stations, then the target, then the
        // weapon, then the carried thing.
        if (DejaVuForge.Focused)
        {
            DejaVuForge.Instance.Use();
            return;
        }

        if (Mount.Focused)
        {
            Mount.Instance.Use();
            return;
        }

        if (Arsenal.Focused)
        {
            Arsenal.Instance.Use();
            return;
        }

        if (Hearth.Focused)
        {
            Hearth.Instance.Use();
            return;
        }

        if (Target != null)
        {
            Take(Target);
            return;
        }

        // Nothing to take: put down the weapon first, then the carried thing.
        if (Weapon != null && !Sheathed)
        {
            PutDown(Weapon);
            return;
        }

        if (Thing != null)
        {
            PutDown(Thing);
        }
    }

    public void Swing()
    {
        // Presses during a running swing are ignored; nothing is queued.
        if (!CanSwing || swingTime >= 0f)
        {
            return;
        }

        swingTime = 0f;
        struck = false;
        var spec = Weapon.Info;

        // Heavier weapons whoosh lower, from 1.15 down to 0.8, with ±5% jitter.
        whooshSource.pitch = Mathf.Lerp(1.15f, 0.8f, spec.weight) * UnityEngine.Random.Range(0.95f, 1.05f);
        whooshSource.clip = whooshes[UnityEngine.Random.Range(0, whooshes.Length)];
        // The whoosh starts late in the wind-up, at the swing's own speed.
        whooshSource.PlayDelayed(spec.windup * 0.7f / SwingSpeed);

        if (network != null)
        {
            network.SendSwing();
        }
    }

    /// <summary>Lose a grip without telling the network.</summary>
    public void Release(Tool tool)
    {
        if (tool == null)
        {
            return;
        }

        // Only the in-view copy is destroyed; the tool object itself is not moved.
        if (tool == Weapon)
        {
            if (weaponView != null)
            {
                Destroy(weaponView);
            }
            weaponView = null;
            Weapon = null;
            swingTime = -1f;
        }
        else if (tool == Thing)
        {
            if (thingView != null)
            {
                Destroy(thingView);
            }
            thingView = null;
            Thing = null;
        }
    }

    /// <summary>Take a tool into hand without telling the network, freeing its hand first.</summary>
    public void Hold(Tool tool)
    {
        if (Carries(tool))
        {
            return;
        }
        // Frees the slot the new tool needs without placing the old tool in the world.
        Release(tool.Info.strikes ? Weapon : Thing);
        Grip(tool);
    }

    private void Take(Tool tool)
    {
        // Swapping drops the occupant first, so the network receives its drop before the take.
        var hand = tool.Info.strikes ? Weapon : Thing;
        if (hand != null)
        {
            PutDown(hand);
        }

        Grip(tool);
        if (network != null)
        {
            network.SendTake(tool.Id);
        }
    }

    private void Grip(Tool tool)
    {
        // Shadows are turned off only on the first MeshRenderer found in the copy.
        var copy = tool.MakeCopy(viewCamera.transform);
        copy.GetComponentInChildren<MeshRenderer>().shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;

        if (tool.Info.strikes)
        {
            Weapon = tool;
            weaponView = copy;
            swingTime = -1f;
            Gripped?.Invoke();
        }
        else
        {
            Thing = tool;
            thingView = copy;
        }

        // heldSince restarts the prompt's hint window on every grip.
        tool.SetHolder(LocalId);
        heldSince = Time.time;
    }

    private void PutDown(Tool tool)
    {
        // Drops 0.8 units ahead of the player's feet along the flattened view.
        var forward = Vector3.ProjectOnPlane(viewCamera.transform.forward, Vector3.up).normalized;
        DropAt(tool, player.transform.position + forward * 0.8f);
    }

    /// <summary>Drop everything carried at the given spot, the carried thing a little to the left.</summary>
    public void DropAt(Vector3 spot)
    {
        // The negated, flattened camera right points left, so the carried thing lands 0.6 units
        // left of the weapon.
        var right = -Vector3.ProjectOnPlane(viewCamera.transform.right, Vector3.up).normalized;
        // Empty slots are skipped by Carries inside the private DropAt.
        DropAt(Weapon, spot);
        DropAt(Thing, spot + right * 0.6f);
    }

    private void DropAt(Tool tool, Vector3 spot)
    {
        if (!Carries(tool))
        {
            return;
        }

        // The slot is cleared first. The tool is placed 0.3 above the spot, facing along the view,
        // and its resulting transform is what the network receives.
        Release(tool);
        var forward = Vector3.ProjectOnPlane(viewCamera.transform.forward, Vector3.up).normalized;
        tool.PutDown(spot + Vector3.up * 0.3f, tool.RestingRotation(forward));

        if (network != null)
        {
            network.SendDrop(tool.Id, tool.transform.position, tool.transform.rotation);
        }
    }

    private Tool FindTarget()
    {
        var cam = viewCamera.transform;
        Tool best = null;
        // Starting at 1 means a tool must lie inside its tolerance cone to qualify; the lowest
        // angle-to-tolerance ratio wins.
        float bestScore = 1f;

        foreach (var tool in Tool.All)
        {
            if (tool.Holder != 0)
            {
                continue;
            }

            var offset = tool.Center - cam.position;
            float distance = offset.magnitude;
            if (distance > takeDistance)
            {
                continue;
            }

            // Widens up close, so a nearby tool is not a sliver of a target.
            float tolerance = takeAngle + Mathf.Atan2(0.35f, distance) * Mathf.Rad2Deg;
            float score = Vector3.Angle(cam.forward, offset) / tolerance;
            // Line of sight is checked only for tools that would beat the current best, saving
            // casts.
            if (score < bestScore && InSight(cam.position, tool))
            {
                best = tool;
                bestScore = score;
            }
        }

        return best;
    }

    private void Strike(Tool.Spec spec)
    {
        var cam = viewCamera.transform;
        // Positive rotation around the camera's right tilts the aim 12 degrees below the view.
        var aim = Quaternion.AngleAxis(12f, cam.right) * cam.forward;

        // Monsters in the arc in front of the view take the hit.
        int caught = Monster.Sweep(cam.position, cam.forward, spec.reach + 0.4f,
            spec.mows ? 70f : Mathf.Lerp(30f, 65f, spec.weight), Monster.ToolDamage(spec.weight, StrikePower));

        // Machines of the current maze can be struck too.
        if (MazeMachines.Current != null && Weapon != null)
        {
            MazeMachines.Current.Strike(cam.position, cam.forward, spec.reach,
                                        Weapon.Type, Monster.ToolDamage(spec.weight, StrikePower));
        }

        // A hit on firewood handles its own effects; only the camera kick is added.
        if (Firewood.Instance != null && Weapon != null
            && Firewood.Instance.Strike(cam.position, cam.forward, spec.reach, Weapon.Type, StrikePower))
        {
            if (headBob != null)
            {
                headBob.Kick(Mathf.Lerp(0.12f, 0.4f, spec.weight) * StrikePower);
            }
            return;
        }

        // Scythe hits on surfaces facing mostly up, within about 53 degrees of flat, count as
        // misses.
        if (!Cast(cam.position, aim, 0.12f, spec.reach, out var hit)
            || (spec.mows && hit.normal.y > 0.6f))
        {
            if (caught > 0 && headBob != null)
            {
                headBob.Kick(Mathf.Lerp(0.12f, 0.4f, spec.weight) * StrikePower);
            }
            return;
        }

        // Without playerAudio the surface is Dirt, which selects groundHits.
        var surface = playerAudio != null ? playerAudio.SurfaceAt(hit) : PlayerAudio.Surface.Dirt;
        var clips = surface switch
        {
            PlayerAudio.Surface.Wood => woodHits,
            PlayerAudio.Surface.Stone => stoneHits,
            _ => groundHits
        };

        // The impact sounds and kicks in proportion to the strike's power.
        float power = StrikePower;
        impactSource.transform.position = hit.point;
        // Dividing pitch by the square root of power deepens strong hits: at power 4 the pitch
        // halves, while volume scales linearly.
        impactSource.pitch = Mathf.Lerp(1.2f, 0.85f, spec.weight) * UnityEngine.Random.Range(0.94f, 1.06f)
            / Mathf.Sqrt(power);
        impactSource.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)],
            Mathf.Lerp(0.6f, 1f, spec.weight) * power);

        if (headBob != null)
        {
            headBob.Kick(Mathf.Lerp(0.12f, 0.4f, spec.weight) * power);
        }

        var dustColor = surface switch
        {
            PlayerAudio.Surface.Wood => new Color(0.62f, 0.48f, 0.32f),
            PlayerAudio.Surface.Stone => new Color(0.62f, 0.6f, 0.56f),
            PlayerAudio.Surface.Grass or PlayerAudio.Surface.Leaves => new Color(0.42f, 0.4f, 0.24f),
            _ => new Color(0.5f, 0.4f, 0.3f)
        };

        // The cone of the dust shape points along the hit normal.
        dust.transform.SetPositionAndRotation(hit.point, Quaternion.LookRotation(hit.normal));
        var emit = new ParticleSystem.EmitParams
        {
            startColor = dustColor,
            applyShapeToPosition = true,
        };
        // Weight 0.5 at power 1 gives 18 particles.
        dust.Emit(emit, Mathf.RoundToInt(Mathf.Lerp(10f, 26f, spec.weight) * power));
    }

    private bool InSight(Vector3 eye, Tool tool)
    {
        // The tool is visible if either its Center or Top can be reached unblocked.
        foreach (var point in new[] { tool.Center, tool.Top })
        {
            var offset = point - eye;
            float distance = offset.magnitude;
            // The ray stops 0.7 short of the point, with at least 0.05 units, so colliders near
            // the point, including the tool's own, do not hide it.
            if (!Cast(eye, offset / distance, 0f, Mathf.Max(distance - 0.7f, 0.05f), out _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps the closest hit that is not on the player's own colliders; hits at distance 0 are
    /// skipped too. It returns false when none remain.
    /// </summary>
    private bool Cast(Vector3 origin, Vector3 direction, float radius, float distance, out RaycastHit nearest)
    {
        int count = radius > 0f
            ? Physics.SphereCastNonAlloc(origin, radius, direction, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            : Physics.RaycastNonAlloc(origin, direction, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

        nearest = default;
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var candidate = hits[i];
            if (candidate.distance <= 0f || candidate.distance >= best ||
                candidate.collider.transform.IsChildOf(player.transform))
            {
                continue;
            }
            nearest = candidate;
            best = candidate.distance;
        }
        return best < float.MaxValue;
    }

    private void UpdatePrompt()
    {
        string text = null;
        // The Arsenal prompt comes first; other focused stations hide the prompt.
        if (Arsenal.Focused)
            text = Arsenal.Instance.Prompt;
        else if (!DejaVuForge.Focused && !Mount.Focused && !Hearth.Focused)
            if (Target != null)
            {
                var held = Target.Info.strikes ? Weapon : Thing;
                // The text offers a swap when the slot the target needs is occupied, and a take
                // otherwise.
                text = "<b>E</b>  " + (held != null ? "поменять " + held.Info.name + " на " + Target.Info.name : "взять " + Target.Info.name)
                       + (Hero.Local != null && Hero.Local.Masters(Target.Type)
                          ? "   ·   <color=#E3B56B>ты мастер</color>"
                          : "");
            }
            else if (!Empty && !Sheathed && Time.time - heldSince < HintSeconds)
            {
                // With only a carried thing this starts empty, so the append below has no leading
                // separator and shows E, which Interact then uses for the thing.
                text = Weapon != null ? "<b>ЛКМ</b>  " + (Weapon.Info.mows ? "косить" : "удар") + "   ·   <b>E</b>  положить " + Weapon.Info.name : "";
                if (Thing != null)
                {
                    text += (Weapon != null ? "   ·   <b>Q</b>" : "<b>E</b>") + "  поставить " + Thing.Info.name;
                }
            }

        prompt.gameObject.SetActive(text != null);
        if (text == null)
        {
            return;
        }

        // Only assign when the text changed, so the text mesh is not rebuilt every frame.
        if (prompt.text != text)
        {
            prompt.text = text;
        }

        // Sized by the shorter screen side: at 1080 the font size computes to 34.6, is clamped to
        // 30, and sits 129.6 pixels up.
        float scale = Mathf.Min(Screen.width, Screen.height);
        prompt.fontSize = Mathf.Clamp(scale * 0.032f, 15f, 30f);
        prompt.rectTransform.anchoredPosition = new Vector2(0f, scale * 0.12f);
    }

    private void BuildPrompt()
    {
        // An overlay canvas owned by this object holds a bottom-centred 900 by 60 label; it starts
        // hidden and takes no raycasts.
        var canvasObject = new GameObject("ToolPrompt", typeof(Canvas));
        canvasObject.transform.SetParent(transform, false);
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;

        var textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(canvasObject.transform, false);
        var rect = (RectTransform)textObject.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(900f, 60f);

        prompt = textObject.GetComponent<TextMeshProUGUI>();
        prompt.font = font;
        prompt.alignment = TextAlignmentOptions.Bottom;
        prompt.color = new Color(0.94f, 0.89f, 0.81f, 0.92f);
        prompt.outlineWidth = 0.2f;
        prompt.outlineColor = new Color32(0, 0, 0, 160);
        prompt.raycastTarget = false;
        textObject.SetActive(false);
    }

    private void BuildDust()
    {
        var dustObject = new GameObject("ToolDust", typeof(ParticleSystem));
        dustObject.transform.SetParent(transform, false);
        dust = dustObject.GetComponent<ParticleSystem>();
        // Emission is disabled below, so dust appears only from Strike's Emit calls. World
        // simulation keeps particles in place as the player moves, and the gradient fades their
        // alpha from 1 to 0.
        dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = dust.main;
        main.playOnAwake = false;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.07f);
        main.gravityModifier = 1.2f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;

        var emission = dust.emission;
        emission.enabled = false;

        var shape = dust.shape;
        shape.shapeType = ParticleSystemShapeType.ConeVolume;
        shape.angle = 55f;
        shape.radius = 0.05f;

        var fade = dust.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;

        dustObject.GetComponent<ParticleSystemRenderer>().sharedMaterial = dustMaterial;
    }
}
