using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// First-person locomotion driven by the Input System actions asset.
/// CharacterController handles collision, stairs and slopes; the controller owns
/// camera pitch, gravity, jumping (coyote time and buffering) and accel/decel.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class FirstPersonController : MonoBehaviour
{
    const float LungeFade = 9f;
    const float RideBack = 0.3f;        // reverse share of the drive speed
    const float RideSide = 0.35f;       // sideways share of the drive speed
    const float RideAcceleration = 5f;

    [Header("Movement")]
    [SerializeField] float walkSpeed = 4f;
    [SerializeField] float sprintSpeed = 6.5f;
    /// <summary>Scales walk, sprint and ride speed and the ride leap reach.</summary>
    public float SpeedMultiplier { get; set; } = 1f;
    /// <summary>0..1 - scales walk and sprint speed and the jump height.</summary>
    public float Hindrance { get; set; } = 1f;
    /// <summary>0..1 - scales walk and sprint speed.</summary>
    public float Chill { get; set; } = 1f;
    /// <summary>The local hero's speed stat, 1 without a hero.</summary>
    static float HeroSpeed => Hero.Local?.speed ?? 1f;
    /// <summary>The local hero's jump stat, 1 without a hero.</summary>
    static float HeroJump => Hero.Local?.jump ?? 1f;
    /// <summary>Scales look input, e.g. to steady a heavier weapon.</summary>
    public float LookScale { get; set; } = 1f;
    [SerializeField] float groundAcceleration = 12f;
    [SerializeField] float airAcceleration = 2.5f;

    [SerializeField] float jumpHeight = 1.2f;
    [SerializeField] float gravity = -20f;
    [SerializeField] float coyoteTime = 0.12f;
    [SerializeField] float jumpBufferTime = 0.12f;

    [Header("Look")]
    [SerializeField] Transform cameraPivot;
    [SerializeField] float mouseSensitivity = 0.1f;
    [SerializeField] float stickSensitivity = 180f;
    [SerializeField] float maxPitch = 85f;

    [Header("Respawn")]
    [SerializeField] float killHeight = -20f;

    [Header("Ladders")]
    [SerializeField] float climbSpeed = 2.6f;

    /// <summary>The ladder zone the body is in, or null.</summary>
    public Ladder Ladder { get; set; }
    /// <summary>True while the body is on a ladder.</summary>
    public bool Climbing => climbing;
    bool climbing;

    /// <summary>0 afoot, 1 driving, 2 riding as a passenger. Set by Ride.</summary>
    public int Seat { get; private set; }
    /// <summary>True in any seat.</summary>
    public bool Riding => Seat != 0;
    /// <summary>Only the driver steers, accelerates and jumps the vehicle.</summary>
    public bool Driving => Seat == 1;

    float rideSpeed, rideJump, rideReach;
    /// <summary>
    /// The driver's heading offset in degrees about up, 0 dead ahead - turns the drive
    /// direction. Ride resets it.
    /// </summary>
    public float Veer { get; set; }
    /// <summary>Drive speed this frame.</summary>
    public float RideSpeed => rideSpeed * RideLoad * SpeedMultiplier;
    /// <summary>Load share on the drive speed and the ride leap reach.</summary>
    public float RideLoad { get; set; } = 1f;
    /// <summary>
    /// 0..1, 1 at rest - scales the drive speed and the ride leap reach. Ride resets it to 1.
    /// </summary>
    public float Stumble { get; set; } = 1f;

    Vector3 spawnPosition;
    Quaternion spawnRotation;

    // Read only by HeadBob - camera feel hooks that ride on the controller.

    /// <summary>Fires on a successful jump - after checks, not on button press.</summary>
    public event System.Action Jumped;
    /// <summary>Fires on touchdown with the downward speed that was absorbed.</summary>
    public event System.Action<float> Landed;

    /// <summary>This frame's grounded state, read by HeadBob to gate stepping.</summary>
    public bool IsGrounded { get; private set; }
    /// <summary>Normalized move input, read by HeadBob for strafe lean.</summary>
    public Vector2 MoveInput { get; private set; }

    /// <summary>Horizontal speed of the body, read by HeadBob for the step cycle.</summary>
    public float HorizontalSpeed
    {
        get
        {
            Vector3 v = controller.velocity;
            return new Vector2(v.x, v.z).magnitude;
        }
    }

    /// <summary>Ground walk speed this frame with every multiplier applied.</summary>
    public float WalkSpeed => walkSpeed * SpeedMultiplier * HeroSpeed * Hindrance * Chill;
    /// <summary>Sprint speed this frame with every multiplier applied.</summary>
    public float SprintSpeed => sprintSpeed * SpeedMultiplier * HeroSpeed * Hindrance * Chill;

    /// <summary>While set, the body takes no move input and cannot jump.</summary>
    public bool Held { get; set; }

    float pitch;
    Vector2 kickPending;  // (right, up) impulses to spread across frames.
    Vector2 kickBack;     // portion currently applied as rotation.
    /// <summary>
    /// Negative infinity keeps a jump from firing before the first grounding or press.
    /// </summary>
    float lastGroundedTime = float.NegativeInfinity;
    float lastJumpPressedTime = float.NegativeInfinity;

    // Camera pivot position and collider height at rest - Ride offsets both.
    Vector3 eye;
    float standingHeight;

    void Awake()
    {
        controller = GetComponent<CharacterController>();
        // Resting values. Ride offsets the pivot and height from these.
        eye = cameraPivot.localPosition;
        standingHeight = controller.height;

        var map = InputSystem.actions;
        // A missing action throws here, at Awake.
        moveAction = map.FindAction("Player/Move", throwIfNotFound: true);
        lookAction = map.FindAction("Player/Look", throwIfNotFound: true);
        jumpAction = map.FindAction("Player/Jump", throwIfNotFound: true);
        sprintAction = map.FindAction("Player/Sprint", throwIfNotFound: true);

        // Respawn returns to where the body stood at Awake.
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;
    }

    void OnEnable() { SetCursorLocked(true); }
    void OnDisable() { SetCursorLocked(false); }

    /// <summary>
    /// Knockback: a horizontal impulse added to the movement, accumulating with earlier
    /// ones and fading exponentially. Works while airborne. Ignored while Riding.
    /// </summary>
    public void Lunge(Vector3 push) { if (!Riding) lunge += Vector3.ProjectOnPlane(push, Vector3.up); }

    /// <summary>
    /// Camera recoil spread across a few frames. `up` is positive-up degrees, `right`
    /// positive-right degrees; part of the kick is recovered afterwards.
    /// </summary>
    public void Kick(float up, float right) { kickPending += new Vector2(right, up); }

    /// <summary>
    /// Move through the controller's own collision (slopes, steps, slides) and
    /// return the displacement that actually happened.
    /// </summary>
    public Vector3 Nudge(Vector3 motion)
    {
        // Returns zero while the controller is disabled, as it is for a passenger.
        Vector3 before = transform.position;
        if (controller != null && controller.enabled) controller.Move(motion);
        return transform.position - before;
    }

    Vector3 velocity;
    Vector3 lunge;
    CharacterController controller;
    InputAction moveAction, lookAction, jumpAction, sprintAction;

    static void SetCursorLocked(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !locked;
    }

    // Escape releases the cursor, a left click captures it again.
    void UpdateCursor()
    {
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        { SetCursorLocked(false); return; }
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            SetCursorLocked(true);
    }

    void Update()
    {
        UpdateCursor();
        Look();
        Move();

        if (transform.position.y < killHeight)
            Respawn();
    }

    /// <summary>Teleport back to the scene start and clear momentum.</summary>
    public void Respawn()
    {
        Place(spawnPosition, spawnRotation.eulerAngles.y);
    }

    /// <summary>Leave the vehicle: step off by `step` and start with velocity `push`.</summary>
    public void GetOff(Vector3 step, Vector3 push)
    {
        // Ride(0) restores the collider and re-enables it before the step is moved.
        Ride(0, 0f, 0f, 0f, 0f);
        controller.Move(step);
        // Set after Ride, because Ride clears velocity.
        velocity = push;
        IsGrounded = false;
        // No coyote jump right after getting off.
        lastGroundedTime = float.NegativeInfinity;
    }

    /// <summary>Set position and yaw, clear momentum and pitch.</summary>
    public void Place(Vector3 position, float yaw)
    {
        // The controller is off while the transform is set, so it does not overrule the new
        // position.
        controller.enabled = false;
        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        // A passenger's collider stays off.
        controller.enabled = Seat != 2;
        velocity = lunge = Vector3.zero;
        pitch = 0f;
    }

    public float Pitch
    {
        get => pitch;
        set
        {
            pitch = Mathf.Clamp(value, -maxPitch, maxPitch);
            cameraPivot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }
    }

    void Look()
    {
        Vector2 look = lookAction.ReadValue<Vector2>();
        // Pointer deltas are already per frame, so only the stick is scaled by deltaTime.
        bool fromPointer = lookAction.activeControl?.device is Pointer;   // mouse = pixels, stick = stick units
        if (fromPointer)
            // Mouse deltas only turn the view while the cursor is locked.
            look = Cursor.lockState == CursorLockMode.Locked ? look * mouseSensitivity : Vector2.zero;
        else
            look *= stickSensitivity * Time.deltaTime;
        look *= LookScale;

        float dt = Time.deltaTime;
        // Kicks land at a rate of 45 per second, about 53% of the pending kick per frame at 60
        // fps. 60% of each applied kick goes into kickBack and returns at 7 per second, so 40%
        // stays.
        Vector2 kickNow = kickPending * (1f - Mathf.Exp(-45f * dt));
        kickPending -= kickNow;
        Vector2 backNow = kickBack * (1f - Mathf.Exp(-7f * dt));
        kickBack += kickNow * 0.6f - backNow;
        look += kickNow - backNow;
        transform.Rotate(0f, look.x, 0f);
        // Subtracting turns upward input into negative pitch, which tilts the view up.
        pitch = Mathf.Clamp(pitch - look.y, -maxPitch, maxPitch);
        cameraPivot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    void Move()
    {
        float dt = Time.deltaTime;
        if (jumpAction.WasPressedThisFrame())
            lastJumpPressedTime = Time.time;

        MoveInput = Vector2.ClampMagnitude(moveAction.ReadValue<Vector2>(), 1f);

        // A passenger is carried by the vehicle and has no motion of its own.
        if (Seat == 2) { IsGrounded = true; return; }

        // Held skips ladders as well. Climbing drops any knockback.
        if (!Held && ClimbLadder(dt)) { lunge = Vector3.zero; return; }

        // Sprint counts only on foot and while pushing forward.
        bool sprinting = !Riding && sprintAction.IsPressed() && MoveInput.y > 0.1f;
        // Drive speed ignores Hindrance, Chill and the hero's speed stat, but it takes Stumble.
        float speed = Driving ? RideSpeed * Stumble : sprinting ? SprintSpeed : WalkSpeed;
        Quaternion veer = Quaternion.Euler(0f, Driving ? Veer : 0f, 0f);
        Vector3 forward = veer * transform.forward;
        Vector3 right = veer * transform.right;
        Vector3 target = Driving
            ? (forward * (MoveInput.y >= 0f ? MoveInput.y : MoveInput.y * RideBack) + right * MoveInput.x * RideSide) * speed
            : (right * MoveInput.x + forward * MoveInput.y) * speed;
        if (Held) target = Vector3.zero;

        float accel = IsGrounded ? (Driving ? RideAcceleration : groundAcceleration) : airAcceleration;
        // Exponential approach. At 60 fps about 18% of the gap closes per frame on the ground and
        // about 4% in the air.
        Vector3 horizontal = Vector3.Lerp(new Vector3(velocity.x, 0f, velocity.z), target, 1f - Mathf.Exp(-accel * dt));
        velocity.x = horizontal.x;
        velocity.z = horizontal.z;

        if (IsGrounded && velocity.y < 0f)
            velocity.y = -2f;   // keep the controller pressed onto the ground

        // Coyote time allows a jump up to 0.12 s after leaving the ground. The buffer keeps a
        // press alive for 0.12 s before landing.
        bool canJump = Time.time - lastGroundedTime <= coyoteTime;
        bool wantsJump = Time.time - lastJumpPressedTime <= jumpBufferTime;
        if (canJump && wantsJump && !Held)
        {
            // Hindrance 0 still leaves 30% of the jump height.
            float height = Driving ? rideJump : jumpHeight * HeroJump * Mathf.Lerp(0.3f, 1f, Hindrance);
            // v = √(2gh). Height 1.2 with gravity -20 gives about 6.9 upward.
            velocity.y = Mathf.Sqrt(2f * height * -gravity);
            if (Driving)
            {
                // Spread the ride's leap distance over this jump's airtime.
                float reachSpeed = rideReach * RideLoad * Stumble * SpeedMultiplier / (2f * velocity.y / -gravity);
                // Airtime is 2v/g, about 0.69 s for that jump, so a reach of 7 needs about 10
                // forward.
                float along = Vector3.Dot(velocity, forward);
                // Forward speed is only topped up, never reduced. No stick input uses 40% of the
                // reach, and full back uses none.
                velocity += forward * Mathf.Max(0f, reachSpeed * Mathf.Clamp01(MoveInput.y + 0.4f) - along);
            }
            // Clearing both keeps one press or one grounding from giving two jumps.
            lastGroundedTime = float.NegativeInfinity;
            lastJumpPressedTime = float.NegativeInfinity;
            Jumped?.Invoke();
        }

        velocity.y += gravity * dt;
        // Taken before Move, so Landed reports the speed the landing absorbed.
        float fallSpeed = -velocity.y;
        CollisionFlags flags = controller.Move((velocity + lunge) * dt);
        // Knockback falls to about 10% in a quarter second.
        lunge *= Mathf.Exp(-LungeFade * dt);

        if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0f)
            velocity.y = 0f;   // head hit the ceiling

        bool grounded = controller.isGrounded;
        // Fires only on the frame grounding begins.
        if (grounded && !IsGrounded)
            Landed?.Invoke(fallSpeed);
        IsGrounded = grounded;
        if (IsGrounded)
            lastGroundedTime = Time.time;
    }

    /// <summary>
    /// Ladder climbing: pushing forward while facing the ladder starts the climb, forward
    /// and back move up and down, jump leaps off outward, and past the top the body steps
    /// onto the landing. Returns true while climbing handles the movement.
    /// </summary>
    bool ClimbLadder(float dt)
    {
        if (Ladder == null || Riding) { climbing = false; return false; }

        // 1 when facing the ladder squarely. Starting a climb needs more than 0.35.
        float toward = Vector3.Dot(transform.forward, -Ladder.Out);
        // Standing at the top keeps the body from grabbing on again.
        bool gotOnTop = IsGrounded && transform.position.y > Ladder.Top - 0.3f;
        if (!climbing && (gotOnTop || MoveInput.y <= 0.1f || toward <= 0.35f))
            return false;

        // The jump check lives here because climbing returns before Move's jump code.
        if (Time.time - lastJumpPressedTime < jumpBufferTime)
        { climbing = false; lastJumpPressedTime = float.NegativeInfinity; velocity = Ladder.Out * 3f + Vector3.up * 3f; return false; }
        climbing = true;

        // Facing away while climbing turns forward input into descent.
        float rise = MoveInput.y * Mathf.Sign(toward) * climbSpeed;
        float before = transform.position.y;
        // Above the top while climbing up: step forward onto the landing.
        bool stepOff = before > Ladder.Top + 0.05f && rise > 0f;
        // Past the top, the body moves inward at 2.5 per second onto the landing. Otherwise a
        // small inward push keeps it against the ladder.
        Vector3 motion = stepOff ? (-Ladder.Out * 2.5f + Vector3.up * 0.3f) * dt
                                 : (Vector3.up * rise - Ladder.Out * 0.4f) * dt;
        controller.Move(motion);
        velocity = Vector3.zero;   // Move() re-adds gravity next frame

        // Left false so that leaving the ladder onto ground fires Landed.
        IsGrounded = false;
        // Reaching ground while descending, or near the top, ends the climb.
        if (controller.isGrounded && (rise < 0f || before > Ladder.Top - 0.1f))
            climbing = false;
        return true;
    }

    /// <summary>
    /// Take a seat: 0 afoot, 1 driving, 2 riding as a passenger carried by the vehicle
    /// (collider off). Any seat raises the camera by `lift`; the driver's collider grows
    /// by it too. Seat 0 restores the defaults.
    /// </summary>
    public void Ride(int seat, float speed, float jump, float reach, float lift)
    {
        Seat = seat;
        rideSpeed = speed; rideJump = jump; rideReach = reach;
        // Every seat change clears Veer, Stumble, momentum and any climb.
        Veer = 0f;
        Stumble = 1f;
        cameraPivot.localPosition = eye + Vector3.up * (seat != 0 ? lift : 0f);
        controller.height = seat == 1 ? standingHeight + lift : standingHeight;
        // The center sits at half height, so the bottom stays at the feet.
        controller.center = Vector3.up * (controller.height * 0.5f);
        controller.enabled = seat != 2;   // a passenger is carried, not collided
        velocity = lunge = Vector3.zero;
        climbing = false;
    }

    /// <summary>Set the feet position directly, without touching the collider or momentum.</summary>
    public void Carry(Vector3 feet)
    {
        transform.position = feet;
    }

    /// <summary>
    /// Teleport to a feet point with the collider off, then turn it back on unless the body
    /// is a passenger, and clear momentum.
    /// </summary>
    public void MoveTo(Vector3 feet)
    {
        // Same order as Place: the collider is off while the transform moves.
        controller.enabled = false;
        transform.position = feet;
        controller.enabled = Seat != 2;
        velocity = lunge = Vector3.zero;
    }
}
