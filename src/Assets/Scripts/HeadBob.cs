using UnityEngine;

/// <summary>
/// Camera feel, kept off the gameplay logic: reads the controller through its
/// public HorizontalSpeed / IsGrounded / MoveInput / events and writes only the
/// camera's own local offset, rotation and field of view. Delete the component and
/// nothing else notices; adjust a number here and nothing in the body changes.
/// </summary>
public class HeadBob : MonoBehaviour
{
    [SerializeField] FirstPersonController character;
    [SerializeField] Camera targetCamera;

    [Header("Step cycle (walk -> sprint)")]
    [SerializeField] float baseCadence = 1.4f;      // steps/s at standstill creep
    [SerializeField] float cadencePerSpeed = 0.25f; // +steps/s per m/s of horizontal speed
    [SerializeField] Vector2 verticalAmplitude = new Vector2(0.022f, 0.045f);  // walk, sprint
    [SerializeField] Vector2 lateralAmplitude = new Vector2(0.018f, 0.030f);
    [SerializeField] Vector2 rollAmplitude = new Vector2(0.4f, 1f);            // degrees
    [SerializeField] Vector2 heelStrikeNod = new Vector2(0.35f, 0.8f);         // degrees
    [SerializeField] float blendSharpness = 8f;     // 1/s convergence of weights and breath

    [Header("Strafe lean")]
    [SerializeField] float strafeLean = 1.2f; // degrees

    [Header("Jump / landing spring")]
    [SerializeField] float springStiffness = 140f;
    [SerializeField] float springDamping = 15f;
    [SerializeField] float landingImpulse = 0.12f;  // metres of offset per m/s of impact
    [SerializeField] float minLandingSpeed = 2.5f;  // below this, touchdown stays silent
    [SerializeField] float jumpImpulse = -0.3f;     // downward kick into the spring on takeoff
    [SerializeField] float maxDip = 0.18f;          // metres, clamps spring undershoot
    [SerializeField] float landingPitch = 20f;      // degrees forward per metre of travel

    [Header("Idle breathing")]
    [SerializeField] float breathAmplitude = 0.004f;
    [SerializeField] float breathRate = 0.25f;      // Hz

    [Header("Sprint FOV")]
    [SerializeField] float sprintFovBoost = 6f;
    [SerializeField] float fovSharpness = 4f;       // 1/s convergence

    /// <summary>Fires at the bob's footfall peak - start the footstep trigger here, never per frame.</summary>
    public event System.Action Stepped;

    void OnEnable()
    {
        character.Jumped += OnJumped;
        character.Landed += OnLanded;
        // The base FOV is read on enable, so this sets the FOV each frame until disabled.
        baseFov = targetCamera.fieldOfView;
    }

    void OnDisable()
    {
        character.Jumped -= OnJumped;
        character.Landed -= OnLanded;
        targetCamera.fieldOfView = baseFov;   // hand back a sane FOV for editor use
    }

    // A downward kick into the landing spring.
    public void Kick(float strength) => springVelocity -= strength;

    float moveWeight;
    float sprintWeight;
    float lean;
    float springOffset;
    float springVelocity;
    float breathTime;
    float baseFov;
    // Impact shake: the strongest request this frame wins, then it eases out.
    public void Shake(float amplitude) { shakeTarget = Mathf.Max(shakeTarget, amplitude); }
    float shakeTarget;
    float shake;
    // Zoom factor above 1 narrows the field of view.
    public float Zoom { get; set; } = 1f;
    const float MaxSpringStep = 1f / 120f;
    const float RideBob = 0.35f;
    float stepCount;
    int lastStep;

    void OnJumped() => springVelocity += jumpImpulse;

    void OnLanded(float impactSpeed)
    {
        if (impactSpeed > minLandingSpeed)
            springVelocity -= impactSpeed * landingImpulse;
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;

        // Weights converge to their targets instead of switching, so halting eases
        // back to flat rather than snapping when the player stops.
        float blend = 1f - Mathf.Exp(-blendSharpness * dt);
        float speed = character.HorizontalSpeed;
        bool grounded = character.IsGrounded;
        var mount = character.Riding ? Mount.Instance : null;
        moveWeight = Mathf.Lerp(moveWeight,
            grounded && mount == null ? Mathf.Clamp01(speed / character.WalkSpeed) : 0f, blend);
        sprintWeight = Mathf.Lerp(sprintWeight,
            Mathf.InverseLerp(character.WalkSpeed, character.SprintSpeed, speed), blend);

        // Mounted, the mount's hops drive the step cycle.
        if (mount != null) stepCount = mount.Hops;
        else if (grounded) stepCount += (baseCadence + cadencePerSpeed * speed)
            * Mathf.Clamp01(speed / 0.5f) * dt;

        int step = Mathf.FloorToInt(stepCount);
        if (step != lastStep)
        {
            lastStep = step;
            // && binds tighter than ||, so this fires either for a grounded walker above a quarter
            // of the move weight or for a mount pacing above 0.1.
            if (grounded && moveWeight > 0.25f || mount != null && mount.Pace > 0.1f)
                Stepped?.Invoke();
        }

        float phase = stepCount * 2f * Mathf.PI;
        float lift = Mathf.Sin(stepCount * Mathf.PI);   // one footfall per pi of stepCount

        float bobTerm = -Mathf.Cos(phase) * Mathf.Lerp(verticalAmplitude.x, verticalAmplitude.y, sprintWeight);
        float swayTerm = lift * Mathf.Lerp(lateralAmplitude.x, lateralAmplitude.y, sprintWeight);
        float rollTerm = -lift * Mathf.Lerp(rollAmplitude.x, rollAmplitude.y, sprintWeight);
        // The sixth power of the clipped cosine gives a short pulse at each whole stepCount, where
        // the bob is lowest.
        float nodTerm = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(phase)), 6f)
            * Mathf.Lerp(heelStrikeNod.x, heelStrikeNod.y, sprintWeight);

        lean = Mathf.Lerp(lean, -character.MoveInput.x * strafeLean * (grounded ? 1f : 0.5f), blend);

        // Spring pass at fixed 1/120s steps so bounce feel doesn't drift with framerate.
        int springSteps = Mathf.CeilToInt(dt / MaxSpringStep);
        // dt is split into equal substeps no longer than 1/120 s; at dt = 0.02 that is 3 substeps
        // of about 0.0067 s. A zero dt gives no substeps, so a paused frame leaves the spring
        // untouched.
        float sdt = springSteps > 0 ? dt / springSteps : 0f;
        for (int i = 0; i < springSteps; i++)
        {
            float accel = -springStiffness * springOffset - springDamping * springVelocity;
            springVelocity += accel * sdt;
            springOffset += springVelocity * sdt;

            if (springOffset < -maxDip)
            {
                springOffset = -maxDip;
                // At the floor only downward velocity is removed, so the spring can still rebound
                // from full dip.
                springVelocity = Mathf.Max(springVelocity, 0f);
            }
        }

        breathTime += dt;
        float breath = Mathf.Sin(breathTime * breathRate * 2f * Mathf.PI) * breathAmplitude * (1f - moveWeight);

        shake = Mathf.Lerp(shake, shakeTarget, 1f - Mathf.Exp(-6f * dt));
        // Cleared every frame, so a caller must keep calling Shake to hold a shake; once calls
        // stop, it eases to zero.
        shakeTarget = 0f;
        float sn = Time.time * 14f;
        Vector3 quake = new Vector3(Mathf.PerlinNoise(sn, 0.3f) - 0.5f,
            Mathf.PerlinNoise(0.7f, sn) - 0.5f, 0f) * (2f * shake);
        float roll = (Mathf.PerlinNoise(sn * 0.7f, 5.1f) - 0.5f) * shake * 40f;
        float bounce = mount != null ? mount.Bounce * RideBob : 0f;
        transform.localPosition = new Vector3(
            swayTerm * moveWeight,
            bobTerm * moveWeight + breath + springOffset + bounce,
            0f) + quake;
        transform.localRotation = Quaternion.Euler(
            nodTerm * moveWeight - springOffset * landingPitch,
            0f,
            rollTerm * moveWeight + lean + roll);

        float targetFov = baseFov + sprintFovBoost * (mount != null ? mount.Pace : sprintWeight * moveWeight);
        if (Zoom > 1.01f)
            targetFov = 2f * Mathf.Atan(Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) / Zoom) * Mathf.Rad2Deg;
        // Converges at 18/s while zoomed or while the FOV sits more than a degree below base, so
        // zooming in and coming back out are both quick.
        float speedFov = Zoom > 1.01f || targetCamera.fieldOfView < baseFov - 1f ? 18f : fovSharpness;
        targetCamera.fieldOfView = Mathf.Lerp(targetCamera.fieldOfView, targetFov,
            1f - Mathf.Exp(-speedFov * dt));
    }
}
