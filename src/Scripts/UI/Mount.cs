/*
 * Runs a two-seat kangaroo mount on the client and draws its body, its riders, its reins and its
 * on-screen text. Update applies the local rules while no server is deciding: the buck timer, the
 * stray-home timer and the unskilled wobble. It also handles the call key. LateUpdate then poses
 * the body from the front rider or from its own position, works out speed, hop phase, the arrival
 * fade and the buck tilt, and places the seated heroes. Every change of riders or position goes
 * through Set, whether it comes from the local Decide, from the server's Apply, or from Welcomed
 * and Alone; Set restarts the timers and calls Sit when the local player's seat changes. With an
 * execution order of -50, Update runs before scripts left at the default order.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

/// <summary>
/// The kangaroo: a mount with a front and a back seat. Left alone outside the maze for a
/// while it goes back home.
///
/// Riding in front takes skill. Ride without it and the kangaroo wanders to either side
/// and soon throws you off. Riding behind is how you learn; the server keeps that count.
///
/// In solo the rules are decided right here. In a session the server decides and its
/// word arrives through <see cref="Apply"/> and <see cref="ApplyRiding"/>.
/// </summary>
[DefaultExecutionOrder(-50)]
public class Mount : MonoBehaviour
{
    /// <summary>
    /// Looked up in Awake when not assigned; its Seat tells which seat the local player holds.
    /// </summary>
    [SerializeField] private FirstPersonController player;
    [SerializeField] private Camera viewCamera;
    [SerializeField] private HubNetwork network;
    [SerializeField] private TMP_FontAsset font;
    [SerializeField] private GameObject model;
    [SerializeField] private Material reinsMaterial;
    // The recall fade: a transparent copy, chosen only while fading (the opaque stays).
    [SerializeField] private Material fadeMaterial;

    /// <summary>
    /// Added in the body's rotated frame after the bounce, so the model sits this far from the
    /// point the body stands on.
    /// </summary>
    [SerializeField] private Vector3 modelOffset = new Vector3(0, 0, -0.25f);
    /// <summary>
    /// Seat offsets from the ground point in the body's frame, used to place seated heroes and the
    /// default rein hands.
    /// </summary>
    [SerializeField] private Vector3 frontSeat = new Vector3(0, 1.06f, 0);
    [SerializeField] private Vector3 backSeat = new Vector3(0, 0.94f, -0.45f);
    /// <summary>
    /// Pose targets handed to each seated hero; the front hand is mirrored on x for the left rein.
    /// </summary>
    [SerializeField] private Vector3 frontFoot = new Vector3(0.33f, 0.12f, -0.08f);
    [SerializeField] private Vector3 frontKnee = new Vector3(0.46f, 0.62f, 0.18f);
    [SerializeField] private Vector3 backFoot = new Vector3(0.49f, 0.1f, -0.15f);
    [SerializeField] private Vector3 backKnee = new Vector3(0.5f, 0.6f, 0.1f);
    [SerializeField] private Vector3 backHand = new Vector3(0.17f, 1f, 0.32f);
    [SerializeField] private Vector3 frontHand = new Vector3(0.18f, 0.72f, 0.32f);
    /// <summary>
    /// Degrees of lean given only to the front rider.
    /// </summary>
    [SerializeField] private float frontLean = 40f;
    /// <summary>
    /// Passed to the player's Ride as the eye height; the back seat adds BehindEyes.y, which is
    /// zero.
    /// </summary>
    [SerializeField] private float eyeLift = 0.96f;
    [SerializeField] private float jumpHeight = 2.8f;
    [SerializeField] private float jumpReach = 14f;
    /// <summary>
    /// hopLift is the most a hop raises the body; hopLength is metres covered per hop when running.
    /// </summary>
    [SerializeField] private float hopLift = 0.5f;
    [SerializeField] private float hopLength = 4f;
    /// <summary>
    /// Distance limit for focusing on the body in UpdateFocus.
    /// </summary>
    [SerializeField] private float reach = 3.6f;

    public const string Called = "кенгуру";

    /// <summary>
    /// Ride speed handed to the player, and the divisor for Pace.
    /// </summary>
    public const float Speed = 12;
    /// <summary>
    /// Multiplier given to the player's RideLoad when both seats are filled.
    /// </summary>
    public const float Loaded = 0.7f;

    // How long it takes to learn to ride.
    public const float LearnSeconds = 5 * 60;

    // When an unskilled front rider gets thrown.
    public const float BuckMin = 8;
    /// <summary>
    /// An unskilled front rider is thrown after a random 8 to 15 seconds.
    /// </summary>
    public const float BuckMax = 15;

    /// <summary>
    /// ThrownSeconds blocks a new ride after being thrown; StraySeconds is the wait before going
    /// home; CallSeconds is the cooldown between calls.
    /// </summary>
    public const float ThrownSeconds = 3;
    public const float StraySeconds = 20;
    public const float CallSeconds = 10;

    /// <summary>
    /// Degrees per second the body turns toward its heading; a half turn takes a third of a second.
    /// </summary>
    private const float TurnRate = 540f;
    /// <summary>
    /// Arrival lasts 1.3 s and starts 6 m back when called, or 2.5 m back when going home.
    /// </summary>
    private const float ArriveSeconds = 1.3f;
    private const float ArriveFrom = 6;
    private const float HomeFrom = 2.5f;
    private const float ArriveHops = 3;
    private const float ArriveHop = 0.7f;
    /// <summary>
    /// Fade is given t / 0.35, so the body is solid again once 35% of the arrival, about 0.46 s,
    /// has passed.
    /// </summary>
    private const float FadeShare = 0.35f;
    private const float CallSpot = 2.2f;
    private const float BuckSeconds = 0.8f;
    private const float HintSeconds = 5;
    private const float NoticeSeconds = 4;
    /// <summary>
    /// Phase used for the running pose while airborne.
    /// </summary>
    private const float AirPhase = 0.45f;
    /// <summary>
    /// Speed below which the idle weight rises toward 1.
    /// </summary>
    private const float StillBelow = 1.5f;
    private const float WatchFrom = 7;

    /// <summary>
    /// Only x shifts the carried back rider; y adds nothing to the eye height.
    /// </summary>
    private static readonly Vector3 BehindEyes = new Vector3(0.2f, 0, 0);
    // A hop's lift over its phase.
    private static readonly float[] Lift = { 0f, 0.51f, 0.91f, 1f, 0.62f, 0f, 0f, 0f, 0f };
    /// <summary>
    /// Candidate directions around the caller's heading, alternating sides and widening, so the
    /// ones nearest straight ahead are tried first.
    /// </summary>
    private static readonly float[] CallTurns = { 0f, 40f, -40f, 80f, -80f, 130f, -130f, 180f };

    /// <summary>
    /// Why a state changed, as given to Set: Called and Home start an arrival, and Bucked starts
    /// the tilt and flings a rider who was seated.
    /// </summary>
    public enum How : byte
    {
        Still,
        Called,
        Home,
        Bucked,
    }

    /// <summary>
    /// Set in Awake even on a server build; cleared in OnDestroy only by the instance that holds
    /// it.
    /// </summary>
    public static Mount Instance
    {
        get;
        private set;
    }

    /// <summary>There's a seat to take.</summary>
    public static bool Focused => Instance != null && Instance.focused;

    /// <summary>Where the kangaroo returns when left alone, and the way it faces.</summary>
    public Vector3 Home { get; private set; }
    public float HomeYaw { get; private set; }

    /// <summary>
    /// Hops is a running hop count whose fractional part is the hop phase; Bounce is the current
    /// lift; Pace is speed over Speed, from 0 to 1.
    /// </summary>
    public float Hops { get; private set; }
    public float Bounce { get; private set; }
    public float Pace { get; private set; }

    // Steering and going: server truth in a session, driven right here in solo.
    private int front;
    /// <summary>
    /// front and back hold player ids and 0 means empty; offline, Me is -1, so -1 marks the local
    /// rider.
    /// </summary>
    private int back;
    /// <summary>
    /// The logical position used whenever nobody rides in front.
    /// </summary>
    private Vector3 at;       // the place in the body; the pose may be elsewhere mid-motion
    private float yaw;        // the body's heading
    /// <summary>
    /// Set by Apply and cleared by Welcomed and Alone; ServerDecides needs it.
    /// </summary>
    private bool told = false;  // a session is being told
    private bool rides = false;
    private bool learning = false;
    /// <summary>
    /// Suppresses the "now you can ride" notice on the first ApplyRiding after joining.
    /// </summary>
    private bool ridingKnown = false;
    /// <summary>
    /// Seconds learned as of the server's message, and when that message came; the shown clock
    /// extrapolates from these.
    /// </summary>
    private float learned;
    private float learnedAt;

    // The wander of somebody who can't ride.
    private float veer, veerTo, veerAt;

    private Transform body;
    // Every mesh, for fading it out.
    private Renderer[] shapes;
    /// <summary>
    /// Original shared materials, in the same order as shapes, put back when a fade ends.
    /// </summary>
    private Material[] solid;
    private MaterialPropertyBlock fadeBlock;
    private bool faded = false;
    private Transform muzzle;
    private LineRenderer reins;
    private CreatureAnimation clips;
    private MountIdle idle;
    /// <summary>
    /// Where the body stands this frame, and where it stood last frame, for measuring speed.
    /// </summary>
    private Vector3 ground;
    private Vector3 lastGround;
    /// <summary>
    /// Smoothed heading the body is drawn with.
    /// </summary>
    private float bodyYaw;
    private float speed;      // what the body has actually been doing
    /// <summary>
    /// False until the first LateUpdate, which snaps the body and heading instead of easing them.
    /// </summary>
    private bool placed = false;
    /// <summary>
    /// Where the arrival starts, behind the arrival point.
    /// </summary>
    private Vector3 arriveFrom;
    private bool focused = false;

    private TMP_Text prompt;
    private TMP_Text status;
    private string notice;
    private float noticeUntil;
    private PlayerHealth health;

    /// <summary>
    /// Infinity means no buck is pending.
    /// </summary>
    private float buckAt = float.PositiveInfinity;
    /// <summary>
    /// Infinity means the kangaroo is not waiting to go home.
    /// </summary>
    private float strayedAt = float.PositiveInfinity;
    /// <summary>
    /// Starts far in the past so the first ride and the first call are allowed.
    /// </summary>
    private float thrownAt = -999;
    private float calledAt = -999;
    /// <summary>
    /// -1 when not arriving, otherwise arrival progress from 0 to 1.
    /// </summary>
    private float arriving = -1;
    /// <summary>
    /// -1 when not bucking, otherwise seconds since the buck.
    /// </summary>
    private float bucking = -1;
    private float hintUntil = -1;
    /// <summary>
    /// Once set it never drops below zero again, so the call hint shows only once, for 8 s.
    /// </summary>
    private float callHintUntil = -1;

    /// <summary>
    /// The local id as a session client; -1 offline or on the host that is the server.
    /// </summary>
    private int Me => network == null || !network.Online || network.IsServer ? -1 : network.LocalId;

    /// <summary>
    /// False before the first Apply of a session, so until then the local rules still run.
    /// </summary>
    private bool ServerDecides => told && network != null && network.Online && !network.IsServer;

    private int Seat => player == null ? 0 : player.Seat;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: skilled if the server said so, or if the local hero rides.
    /// </summary>
    private bool Skilled => rides || Hero.Local != null && Hero.Local.rides;

    /// <summary>
    /// True when there is no health component.
    /// </summary>
    private bool Alive => health == null || health.Alive;

    /// <summary>
    /// Home and the pose are taken before the server check, so a server instance still reports
    /// Home; it is then disabled and builds no body.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Home = at = transform.position;
        HomeYaw = yaw = bodyYaw = transform.eulerAngles.y;

        if (NetConfig.IsServer)
        {
            enabled = false;
            return;
        }
        if (player == null)
            player = FindAnyObjectByType<FirstPersonController>();
        if (viewCamera == null && player != null)
            viewCamera = player.GetComponentInChildren<Camera>();
        if (network == null)
            network = FindAnyObjectByType<HubNetwork>();
        if (player != null)
            health = player.GetComponent<PlayerHealth>();

        // BuildBody places the body at Home, so it must follow the lines that set Home.
        BuildBody();
        BuildText();
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        if (player == null)
            return;

        // A rider who died while the local rules run is put off the mount.
        if (Seat != 0 && !Alive && !ServerDecides)
            Decide(Wire.Msg.GetOff);
        // These timers are set only by Set while ServerDecides is false; when the server decides,
        // it sends the result instead.
        if (!ServerDecides)
        {
            // Thrown once an unskilled rider's time is up.
            if (Seat == 1 && Time.time >= buckAt)
                Set(0, 0, ground, bodyYaw, How.Bucked);

            // Left alone outside the maze long enough: back home.
            if (front == 0 && back == 0 && Time.time - strayedAt > StraySeconds)
                Set(0, 0, Home, HomeYaw, How.Home);
        }

        // Both seats filled slows the player to Loaded.
        player.RideLoad = front != 0 && back != 0 ? Loaded : 1;

        // Only an unskilled front rider wobbles; every other case clears the veer and restores
        // full stumble.
        if (Seat == 1 && !Skilled)
            Wobble();
        else
        {
            player.Veer = veer = veerTo = 0;
            player.Stumble = 1;
        }

        if (Hero.Local != null && Hero.Local.rides && player.enabled && callHintUntil < 0)
            callHintUntil = Time.time + 8;

        // Not on top of a drawn Arsenal, which shares the button.
        if (Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame && !Arsenal.Drawn)
            Call();

        // Focus is refreshed before the text, which reads it.
        UpdateFocus();
        UpdateText();
    }

    /// <summary>
    /// A new target in ±45° is picked every 0.3–0.9 s and approached at 110°/s, so a full swing
    /// (0.82 s) often gets cut short by the next pick. Lerp clamps, so Stumble stays between 0.55
    /// and 1.05.
    /// </summary>
    private void Wobble()
    {
        if (Time.time >= veerAt)
        {
            veerTo = Random.Range(-45f, 45f);
            veerAt = Time.time + Random.Range(0.3f, 0.9f);
        }
        veer = Mathf.MoveTowards(veer, veerTo, 110f * Time.deltaTime);
        player.Veer = veer;
        player.Stumble = Mathf.Lerp(0.55f, 1.05f,
            Mathf.PerlinNoise(Time.time * 1.9f, 3.7f));
    }

    /// <summary>
    /// Draws the body after the player's own movement for this frame, so the local front rider's
    /// position is current.
    /// </summary>
    private void LateUpdate()
    {
        if (body == null || player == null)
            return;

        float dt = Time.deltaTime;
        var me = Me;
        float heading;
        bool grounded = true;

        // The body follows the local front rider, a remote front rider's pose, or its own
        // position, in that order.
        if (front != 0 && front == me)
        {
            ground = player.transform.position; // their body is already updated
            heading = player.transform.eulerAngles.y + player.Veer;
            grounded = player.IsGrounded;
        }
        else if (front != 0 && network != null && network.TryGetHero(front, out var rider))
        {
            ground = rider.PosePosition;
            heading = rider.PoseYaw;
            grounded = rider.PoseGrounded;
        }
        else
        {
            ground = at;
            heading = yaw;
        }

        if (!placed)
        {
            lastGround = ground;
            bodyYaw = heading;
            placed = true;
        }

        // Turns at most TurnRate·dt degrees per frame, the short way around.
        bodyYaw = Mathf.MoveTowardsAngle(bodyYaw, heading, TurnRate * dt);

        var step = ground - lastGround;
        lastGround = ground;
        // Horizontal speed only: a step of 0.2 m in 0.02 s reads 10 m/s.
        float now = dt > 0 ? new Vector2(step.x, step.z).magnitude / dt : 0;
        if (now > 40)
            now = 0; // a jump in place, not a run
        // Exponential smoothing at a rate of 8 per second: at dt 0.016 about 12% of the gap closes
        // each frame.
        speed = Mathf.Lerp(speed, now, 1 - Mathf.Exp(-8 * dt));
        Pace = Mathf.Clamp01(speed / Speed);

        // While moving, hops per second are speed / hopLength but at least 1.6: 12 m/s gives 3, 2
        // m/s gives 1.6. Standing still, Hops creeps to the next whole number, which is phase 0.
        if (grounded && speed > 0.4f)
            Hops += Mathf.Max(speed / hopLength, 1.6f) * dt;
        else if (grounded)
            Hops = Mathf.MoveTowards(Hops, Mathf.Ceil(Hops), 2.5f * dt);
        float phase = grounded ? Hops - Mathf.Floor(Hops) : AirPhase;
        // Bounce is full from 2 m/s up: at 1 m/s it is half.
        Bounce = grounded ? hopLift * LiftAt(phase) * Mathf.Clamp01(speed / 2) : 0;

        var rotation = Quaternion.Euler(0, bodyYaw, 0);
        var bob = Vector3.up * Bounce;
        var added = Vector3.zero;
        float tilt = 0;

        // During arrival the pose phase and offset come from arrival progress, not from running.
        if (arriving >= 0)
        {
            // ArriveHops hops across the distance, fading in.
            arriving += dt / ArriveSeconds;
            var t = Mathf.Clamp01(arriving);
            phase = t * ArriveHops;
            phase -= Mathf.Floor(phase);
            // The offset shrinks linearly to zero, with one sine hop per third: at t = 0.5 half
            // the offset is left, and phase 0.5 gives the full 0.7 m lift.
            added = (arriveFrom - at) * (1 - t) + Vector3.up * (Mathf.Sin(phase * Mathf.PI) * ArriveHop);
            Fade(t / FadeShare);
            // At the end the offset and phase are cleared in the same frame, so the body lands
            // exactly on at.
            if (arriving >= 1)
            {
                arriving = -1;
                phase = 0;
                added = Vector3.zero;
            }
        }
        // Skipped when there is no model, because clips is then null.
        clips?.Pose(CreatureAnimation.Role.Run, phase);

        // A fresh buck jerks the whole body back once.
        if (bucking >= 0)
        {
            bucking += dt;
            // Pitches back to -40° at half of BuckSeconds (0.4 s) and returns to 0 at the end.
            tilt = -40f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(bucking / BuckSeconds));
            if (bucking >= BuckSeconds)
                bucking = -1;
        }

        // Position is ground plus bounce, arrival offset and model offset; the buck tilt pitches
        // the body.
        body.SetPositionAndRotation(ground + bob + added + rotation * modelOffset, rotation * Quaternion.Euler(tilt, 0, 0));

        // Remote riders are placed at their seats and posed.
        if (network != null)
            foreach (var entry in network.Heroes)
            {
                var seated = entry.Value;
                if (seated == null)
                    continue;
                // Every hero gets its seat rewritten, so a hero no longer in front or back goes
                // back to 0.
                var seat = front != 0 && entry.Key == front ? 1 : back != 0 && entry.Key == back ? 2 : 0;
                seated.Seat = seat;
                if (seat != 0)
                {
                    // Seated heroes bob with the body and face its heading.
                    seated.transform.SetPositionAndRotation(ground + bob + rotation * (seat == 1 ? frontSeat : backSeat), rotation);
                    seated.Foot = seat == 1 ? frontFoot : backFoot;
                    seated.Knee = seat == 1 ? frontKnee : backKnee;
                    seated.Hand = seat == 1 ? frontHand : backHand;
                    seated.Lean = seat == 1 ? frontLean : 0;
                }
            }

        // The rider behind is carried where the seat is.
        if (Seat == 2)
            player.Carry(ground + rotation * new Vector3(backSeat.x + BehindEyes.x, 0, backSeat.z));

        // 1 when standing still, 0 at 1.5 m/s or while arriving, bucking or airborne; at 0.75 m/s
        // it is 0.5.
        float waiting = grounded && arriving < 0 && bucking < 0 ? 1 - Mathf.Clamp01(speed / StillBelow) : 0;
        idle?.Apply(waiting, Watch(), front != 0);

        // Reins hang from the bobbing seat height.
        HoldReins(ground + bob, rotation);
    }

    // The local player's eyes, when near and nobody rides.
    private Vector3? Watch()
    {
        // Null whenever anyone rides, the player is disabled or there is no camera; otherwise the
        // eyes, if within WatchFrom.
        if (front != 0 || back != 0 || !player.enabled || viewCamera == null)
            return null;
        var eyes = viewCamera.transform.position;
        return (eyes - body.position).sqrMagnitude < WatchFrom * WatchFrom ? eyes : default(Vector3?);
    }

    // Front rider's hands to the kangaroo's muzzle.
    private void HoldReins(Vector3 seat, Quaternion rotation)
    {
        // The reins show only while the front seat is taken.
        if (reins == null)
            return;
        reins.enabled = front != 0;
        if (front == 0)
            return;
        // Default hands are the front seat plus frontHand, with x negated for the left.
        var handLeft = seat + rotation * (frontSeat + new Vector3(-frontHand.x, frontHand.y, frontHand.z));
        var handRight = seat + rotation * (frontSeat + frontHand);
        // A remote front rider's real hand bones replace the defaults where they exist.
        if (front != Me && network != null && network.TryGetHero(front, out var rider))
        {
            var left = rider.HandBone(false);
            var right = rider.HandBone(true);
            if (left != null)
                handLeft = left.position;
            if (right != null)
                handRight = right.position;
        }
        // The two muzzle points sit 0.14 m apart across the head, giving the four points hand,
        // muzzle, muzzle, hand.
        var across = rotation * Vector3.right * 0.07f;
        reins.SetPosition(0, handLeft);
        reins.SetPosition(1, muzzle.position - across);
        reins.SetPosition(2, muzzle.position + across);
        reins.SetPosition(3, handRight);
    }

    /// <summary>A hop's lift at a phase, from the <see cref="Lift"/> table.</summary>
    private static float LiftAt(float phase)
    {
        // Phase 0.3 gives step 2.4, so it blends Lift[2] and Lift[3] at 0.4: 0.946. Phase 1 is
        // clamped to the last pair, which gives 0.
        float step = Mathf.Clamp01(phase) * (Lift.Length - 1);
        int at = Mathf.Min((int)step, Lift.Length - 2);
        return Mathf.Lerp(Lift[at], Lift[at + 1], step - at);
    }

    /// <summary>Takes a seat or gets off; false when there's no seat to take.</summary>
    public bool Use()
    {
        // A seated player always gets off; E is handled here in both directions.
        if (Seat != 0)
        {
            Ask(Wire.Msg.GetOff);
            return true;
        }
        // Refused when not looking at it, when both seats are full, or when dead.
        if (!focused || (front != 0 && back != 0) || !Alive)
            return false;
        Ask(Wire.Msg.Ride);
        return true;
    }

    /// <summary>Calls the kangaroo to the player, for those who can ride.</summary>
    private void Call()
    {
        // Only a rider who can ride, is on foot, is enabled and is alive can call.
        if (Hero.Local == null || !Hero.Local.rides || Seat != 0 || !player.enabled || !Alive)
            return;
        // Someone's already taken it: say so.
        if (front != 0 || back != 0)
        {
            Notice("кенгуру занят: на нём " + NameOf(front != 0 ? front : back));
            return;
        }
        // The cooldown counts only from calls that went through.
        if (Time.time - calledAt < CallSeconds)
        {
            Notice("кенгуру ещё не отдышался, позови чуть позже");
            return;
        }
        calledAt = Time.time;

        // The spot is picked locally in both modes; in a session the server is asked to place it
        // there.
        CallSpotFor(out var spot, out var facing);
        if (ServerDecides)
            network.SendSummon(spot, facing);
        else
            Set(0, 0, spot, facing, How.Called);
    }

    /// <summary>
    /// Where to set it down for the caller: on ground near them, with head room, and the
    /// clearest way toward them.
    /// </summary>
    private void CallSpotFor(out Vector3 spot, out float facing)
    {
        // Falls back to the player's own feet, facing back along the player's heading.
        var feet = player.transform.position;
        var heading = player.transform.eulerAngles.y;
        spot = feet;
        facing = heading + 180;

        float best = -1;
        foreach (float turn in CallTurns)
        {
            var way = Quaternion.Euler(0, heading + turn, 0) * Vector3.forward;
            var near = feet + way * CallSpot;
            // Looks for ground from 1.5 m above to 2.5 m below the candidate, and rejects ground
            // more than 1 m below the feet.
            if (!Physics.Raycast(near + Vector3.up * 1.5f, Vector3.down, out var hit, 4, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore)
                || hit.point.y < feet.y - 1) // over a drop it'd arrive standing on air
                continue;
            near = hit.point;
            // Rejects a candidate whose body space, 0.6 to 1.6 m up with radius 0.45, is blocked.
            if (Physics.CheckCapsule(near + Vector3.up * 0.6f, near + Vector3.up * 1.6f, 0.45f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
                continue;
            // Keeps the candidate with the longest clear run onward, up to 6 m; ties keep the
            // earlier one, and a full 6 m ends the search. best starts at -1, so the first valid
            // candidate wins even with a run of 0.
            var clear = ClearRun(near, way, 6);
            if (clear <= best)
                continue;
            best = clear;
            spot = near;
            facing = heading + 180 + turn;
            if (clear >= 6)
                break;
        }
    }

    /// <summary>How far there is to run before the nearest thing in the way, or most.</summary>
    private static float ClearRun(Vector3 spot, Vector3 way, float most)
    {
        // Casts a 0.45 m sphere from 1 m up and keeps a 0.5 m margin: a hit at 3.2 m gives 2.7, a
        // hit within 0.5 m gives 0.
        if (!Physics.SphereCast(spot + Vector3.up, 0.45f, way, out var bump, most, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            return most;
        return Mathf.Max(0, bump.distance - 0.5f);
    }

    /// <summary>Solo decides here; a session leaves the decision to the server.</summary>
    private void Ask(Wire.Msg wish)
    {
        // In a session the wish goes to the server, and the answer comes back through Apply.
        if (ServerDecides)
        {
            if (wish == Wire.Msg.Ride)
                network.SendRide();
            else
                network.SendGetOff();
            return;
        }
        Decide(wish);
    }

    /// <summary>
    /// Locally a ride always takes the front seat at the current position, and is refused within
    /// ThrownSeconds of a throw. Getting off leaves the body where it is drawn.
    /// </summary>
    private void Decide(Wire.Msg wish)
    {
        if (wish == Wire.Msg.Ride && front == 0 && Time.time - thrownAt >= ThrownSeconds)
            Set(Me, 0, at, yaw, How.Still);
        else if (wish == Wire.Msg.GetOff && Seat != 0)
            Set(0, 0, ground, bodyYaw, How.Still);
    }

    /// <summary>The server's latest state for this kangaroo.</summary>
    public void Apply(int newFront, int newBack, Vector3 newAt, float newYaw, How how)
    {
        // Marks the session as told, so from here on ServerDecides holds and the local timers
        // stop.
        told = true;
        Set(newFront, newBack, newAt, newYaw, how);
    }

    /// <summary>The server's word on whether the local player can ride, and the learning so far.</summary>
    public void ApplyRiding(bool newRides, float seconds, bool nowLearning)
    {
        // The notice shows only when a known non-rider becomes a rider, not on the first report.
        if (ridingKnown && newRides && !rides)
            Notice("Теперь ты умеешь ездить на кенгуру!", 6);
        ridingKnown = true;
        rides = newRides;
        learned = seconds;
        learning = nowLearning;
        learnedAt = Time.time;
    }

    /// <summary>The local player joined a session: what was known of riding is dropped.</summary>
    public void Welcomed(int id)
    {
        // The server has not spoken yet: a back rider is put off, and a front rider keeps the seat
        // under the new id.
        told = false;
        ridingKnown = false;
        rides = learning = false;
        if (Seat == 2)
            Set(0, 0, ground, bodyYaw, How.Still);
        front = Seat == 1 ? id : 0;
        back = 0;
    }

    /// <summary>No server any more: back to the game's own judgement of who's riding.</summary>
    public void Alone()
    {
        // The logical position takes the drawn pose so the body does not jump; a front rider keeps
        // the seat as -1, which is Me offline.
        told = false;
        at = ground;
        yaw = bodyYaw;
        if (Seat == 2)
            Set(0, 0, ground, bodyYaw, How.Still);
        front = Seat == 1 ? -1 : 0;
        back = 0;
    }

    /// <summary>
    /// The old seat, ground and heading are kept before anything changes, because Arrive rewrites
    /// ground and Sit needs where the body was.
    /// </summary>
    private void Set(int newFront, int newBack, Vector3 newAt, float newYaw, How how)
    {
        var me = Me;
        var was = Seat;
        var hadGround = ground;
        var hadBody = bodyYaw;
        front = newFront;
        back = newBack;
        at = newAt;
        yaw = newYaw;

        // The local player's seat after this change: 1 front, 2 back, 0 none.
        int newSeat = front != 0 && front == me ? 1 : back != 0 && back == me ? 2 : 0;
        if (!ServerDecides)
        {
            // A buck is scheduled only on newly taking the front seat; staying in front keeps the
            // running timer.
            if (newSeat == 1 && was != 1)
                buckAt = Skilled ? float.PositiveInfinity : Time.time + Random.Range(BuckMin, BuckMax);
            else if (newSeat != 1)
                buckAt = float.PositiveInfinity;

            // It strays only with the front empty and outside the maze; without MazeGates it never
            // strays.
            bool strayed = front == 0 && MazeGates.Instance != null && !MazeGates.Instance.IsInside(at);
            strayedAt = strayed ? Time.time : float.PositiveInfinity;
        }

        // Called arrivals start 6 m back, homecomings 2.5 m.
        if (how == How.Called || how == How.Home)
            Arrive(how == How.Called ? ArriveFrom : HomeFrom);

        // thrownAt is set only if the local player was seated, which starts the ThrownSeconds
        // block.
        if (how == How.Bucked)
        {
            bucking = 0;
            if (was != 0)
                thrownAt = Time.time;
        }

        if (newSeat != was)
            Sit(newSeat, was, how, hadGround, hadBody);
    }

    /// <summary>
    /// Starts behind the new facing, brought closer by any obstacle. ground and lastGround are
    /// snapped to the spot so the next speed reading sees no jump, and the body starts fully
    /// transparent.
    /// </summary>
    private void Arrive(float distance)
    {
        var from = Quaternion.Euler(0, yaw, 0) * Vector3.back;
        arriveFrom = at + from * ClearRun(at, from, distance);
        arriving = 0;

        ground = lastGround = at;
        bodyYaw = yaw;
        Fade(0);
    }

    /// <summary>
    /// Does nothing without a fade material or a model.
    /// </summary>
    private void Fade(float alpha)
    {
        if (fadeMaterial == null || shapes == null)
            return;

        // Only while actually fading, and back to solid the moment it's done.
        bool fading = alpha < 1;
        // Materials are swapped only when fading starts or stops, not every frame.
        if (fading != faded)
        {
            for (int i = 0; i < shapes.Length; i++)
                shapes[i].sharedMaterial = fading ? fadeMaterial : solid[i];
            faded = fading;
        }
        if (fading)
            fadeBlock.SetColor("_BaseColor", new Color(1, 1, 1, alpha));
        // A null block clears the alpha override once solid.
        foreach (var shape in shapes)
            shape.SetPropertyBlock(fading ? fadeBlock : null);
    }

    /// <summary>Taking or leaving a seat.</summary>
    private void Sit(int seat, int was, How how, Vector3 ground, float heading)
    {
        // Getting off steps the player 0.9 m to the body's left. A buck also flings them up 5.5,
        // back 3.5 and up to 3 to either side.
        if (seat == 0)
        {
            var quaternion = Quaternion.Euler(0, heading, 0);
            var fling = how == How.Bucked
                ? quaternion * new Vector3(Random.Range(-3f, 3f), 0, -3.5f) + Vector3.up * 5.5f
                : Vector3.zero;
            player.GetOff(quaternion * Vector3.left * 0.9f, fling);
            if (how == How.Bucked)
                Notice("кенгуру сбросил тебя!");
            return;
        }

        // Jump and speed settings come from the mount; the back seat adds BehindEyes.y to the eye
        // height.
        player.Ride(seat, Speed, jumpHeight, jumpReach, eyeLift + (seat == 2 ? BehindEyes.y : 0));
        // Only the front rider is moved onto the body; the back rider is carried in LateUpdate.
        if (seat == 1)
            player.MoveTo(ground);
        hintUntil = Time.time + HintSeconds;

        if (seat == 1 && !Skilled)
            Notice("Ты не умеешь ездить: кенгуру скоро тебя сбросит");
    }

    /// <summary>
    /// A seated player always counts as focused, so Use can get them off.
    /// </summary>
    private void UpdateFocus()
    {
        focused = false;
        if (!player.enabled || viewCamera == null)
            return;
        if (Seat != 0)
        {
            focused = true;
            return;
        }
        var eye = viewCamera.transform;
        var toBody = body.position + Vector3.up * 1.1f - eye.position;
        float distance = toBody.magnitude;
        // The cone is 15° plus atan(0.8 / distance): at 2 m about 37°, at 3.6 m about 27.5°.
        focused = distance < reach && Vector3.Angle(eye.forward, toBody) < 15 + Mathf.Atan2(0.8f, distance) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Falls back to a generic label when the network or the name is missing.
    /// </summary>
    private string NameOf(int id)
    {
        string name = network != null ? network.NameOf(id) : null;
        return name ?? "другой игрок";
    }

    private void Notice(string text, float seconds = NoticeSeconds)
    {
        notice = text;
        noticeUntil = Time.time + seconds;
    }

    /// <summary>
    /// Minutes and zero-padded seconds: 300 gives 5:00, 75.9 gives 1:15.
    /// </summary>
    private static string Clock(float seconds)
    {
        int whole = Mathf.FloorToInt(seconds);
        return string.Format("{0}:{1:00}", whole / 60, whole % 60);
    }

    /// <summary>
    /// A disabled player sees neither line.
    /// </summary>
    private void UpdateText()
    {
        if (!player.enabled)
        {
            Show(prompt, null, 0);
            Show(status, null, 0);
            return;
        }

        const string key = "<b>E</b>  ";
        string line = null;
        // Seated players see the get-off hint only for HintSeconds after sitting; on foot the
        // prompt depends on which seats are free.
        if (Seat != 0)
        {
            if (Time.time < hintUntil)
                line = key + "слезть" + (Seat == 1 ? "   ·   <b>Пробел</b>  прыжок" : "");
        }
        else if (focused)
        {
            if (front != 0 && back != 0)
                line = "на кенгуру уже двое";
            else if (front == 0)
                line = key + "сесть на кенгуру" + (Skilled ? "" : "   ·   <color=#E3B56B>ты ещё не умеешь ездить</color>");
            else
                line = key + "сесть сзади" + (Skilled ? "" : "   ·   <color=#E3B56B>сзади учатся ездить</color>");
        }
        Show(prompt, line, 0.12f);

        // Priority is notice, then the unskilled front warning, then back-seat learning, then the
        // one-time call hint. The learning clock adds the time since the server's last report,
        // capped at LearnSeconds.
        string state = null;
        if (notice != null && Time.time < noticeUntil)
            state = notice;
        else if (Seat == 1 && !Skilled)
            state = "Ты не умеешь ездить: кенгуру скоро тебя сбросит";
        else if (Seat == 2 && !Skilled)
            state = learning
                ? "Учишься ездить: " + Clock(Mathf.Min(learned + Time.time - learnedAt, LearnSeconds)) + " из " + Clock(LearnSeconds)
                : "Учатся на ходу и за тем, кто умеет ездить";
        else if (Time.time < callHintUntil && Seat == 0 && !Arsenal.Drawn)
            state = "<b>R</b>  позвать кенгуру";
        Show(status, state, 0.16f);
    }

    /// <summary>
    /// Font size is 3.2% of the shorter screen side, clamped to 15–30: 1080 gives 30. rise lifts
    /// the label by that fraction of the side.
    /// </summary>
    private static void Show(TMP_Text label, string text, float rise)
    {
        label.gameObject.SetActive(text != null);
        if (text == null)
            return;
        // Setting the same text again is skipped.
        if (label.text != text)
            label.text = text;
        float side = Mathf.Min(Screen.width, Screen.height);
        label.fontSize = Mathf.Clamp(side * 0.032f, 15, 30);
        label.rectTransform.anchoredPosition = new Vector2(0, side * rise);
    }

    /// <summary>
    /// The model's colliders are removed. A part named head_001 is the muzzle over one named head;
    /// without either, there are no reins.
    /// </summary>
    private void BuildBody()
    {
        body = new GameObject("MountBody").transform;
        body.SetParent(transform, false);
        if (model != null)
        {
            var instance = Instantiate(model, body, false);
            clips = new CreatureAnimation(instance);
            idle = new MountIdle(instance, body);
            shapes = instance.GetComponentsInChildren<Renderer>();
            // Taken before any fade, so these are the solid materials.
            solid = System.Array.ConvertAll(shapes, r => r.sharedMaterial);
            fadeBlock = new MaterialPropertyBlock();
            foreach (var collider in instance.GetComponentsInChildren<Collider>())
                Destroy(collider);
            foreach (var part in instance.GetComponentsInChildren<Transform>())
                if (part.name == "head_001" || muzzle == null && part.name == "head")
                    muzzle = part;
            if (muzzle != null)
                BuildReins();
        }
        else
        {
            BuildStandIn();
        }
        // The body starts at Home, facing HomeYaw.
        body.SetPositionAndRotation(Home, Quaternion.Euler(0, HomeYaw, 0));
    }

    /// <summary>
    /// Four world-space points, no shadows; a plain brown Lit material is made when none is
    /// assigned. Hidden until someone rides in front.
    /// </summary>
    private void BuildReins()
    {
        reins = new GameObject("Reins").AddComponent<LineRenderer>();
        reins.transform.SetParent(transform, false);
        reins.positionCount = 4;
        reins.useWorldSpace = true;
        reins.widthMultiplier = 0.018f;
        reins.numCapVertices = 2;
        reins.shadowCastingMode = ShadowCastingMode.Off;
        if (reinsMaterial == null)
        {
            reinsMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "M_Reins" };
            reinsMaterial.SetColor("_BaseColor", new Color(0.22f, 0.13f, 0.08f));
        }
        reins.sharedMaterial = reinsMaterial;
        reins.enabled = false;
    }

    // A kangaroo of primitives, when there's no model.
    private void BuildStandIn()
    {
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "M_MountStandIn" };
        material.SetColor("_BaseColor", new Color(0.55f, 0.33f, 0.2f));
        material.SetFloat("_Smoothness", 0.15f);

        // Each primitive drops its collider and shares the one material.
        void Part(PrimitiveType type, Vector3 position, Vector3 euler, Vector3 scale)
        {
            var part = GameObject.CreatePrimitive(type);
            Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(body, false);
            part.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(euler));
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
        }

        Part(PrimitiveType.Capsule, new Vector3(0, 0.85f, 0), new Vector3(60, 0, 0), new Vector3(0.7f, 0.65f, 0.7f));
        Part(PrimitiveType.Capsule, new Vector3(0, 0.35f, -0.85f), new Vector3(70, 0, 0), new Vector3(0.25f, 0.55f, 0.25f));
        Part(PrimitiveType.Capsule, new Vector3(0.22f, 0.12f, -0.05f), new Vector3(90, 0, 0), new Vector3(0.16f, 0.32f, 0.12f));
        Part(PrimitiveType.Capsule, new Vector3(-0.22f, 0.12f, -0.05f), new Vector3(90, 0, 0), new Vector3(0.16f, 0.32f, 0.12f));
        Part(PrimitiveType.Capsule, new Vector3(0.15f, 0.95f, 0.45f), new Vector3(40, 0, 0), new Vector3(0.1f, 0.2f, 0.1f));
        Part(PrimitiveType.Capsule, new Vector3(-0.15f, 0.95f, 0.45f), new Vector3(40, 0, 0), new Vector3(0.1f, 0.2f, 0.1f));
        Part(PrimitiveType.Sphere, new Vector3(0, 1.45f, 0.5f), Vector3.zero, new Vector3(0.3f, 0.3f, 0.45f));
        Part(PrimitiveType.Capsule, new Vector3(0.09f, 1.72f, 0.42f), new Vector3(-10, 0, 0), new Vector3(0.08f, 0.16f, 0.05f));
        Part(PrimitiveType.Capsule, new Vector3(-0.09f, 1.72f, 0.42f), new Vector3(-10, 0, 0), new Vector3(0.08f, 0.16f, 0.05f));
    }

    /// <summary>
    /// An overlay canvas with the prompt anchored at the bottom centre and the status at screen
    /// centre.
    /// </summary>
    private void BuildText()
    {
        var root = new GameObject("MountText", typeof(Canvas));
        root.transform.SetParent(transform, false);
        var canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;
        prompt = Label(root.transform, "Prompt", new Vector2(0.5f, 0));
        status = Label(root.transform, "Status", new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// With the pivot at the bottom, Show's rise lifts the label from its anchor; it starts hidden
    /// until Show gives it text.
    /// </summary>
    private TMP_Text Label(Transform parent, string name, Vector2 anchor)
    {
        var holder = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        holder.transform.SetParent(parent, false);
        var rect = (RectTransform)holder.transform;
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = new Vector2(0.5f, 0);
        rect.sizeDelta = new Vector2(900, 60);
        var text = holder.GetComponent<TextMeshProUGUI>();
        text.font = font;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(0.94f, 0.89f, 0.81f, 0.92f);
        text.outlineWidth = 0.2f;
        text.outlineColor = new Color32(0, 0, 0, 160);
        text.raycastTarget = false;
        holder.SetActive(false);
        return text;
    }
}
