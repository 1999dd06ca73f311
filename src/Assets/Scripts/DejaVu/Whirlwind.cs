using UnityEngine;
using UnityEngine.InputSystem;

// The hero's air move. While the field has power, holding the aim button raises a vortex
// around the hero that gathers nearby monsters; releasing it flings them at the point the
// view is aimed at, and the move then needs to recharge before it can be used again.
public class Whirlwind : MonoBehaviour
{
    [SerializeField] FirstPersonController player;
    [SerializeField] Camera viewCamera;
    [SerializeField] HeadBob headBob;
    [SerializeField] HubNetwork network;

    [SerializeField] Material glowMaterial;
    [SerializeField] Material moteMaterial;
    [SerializeField] Material bloodMaterial;
    [SerializeField] AudioClip roar;
    [SerializeField] AudioClip release;
    [SerializeField] AudioClip[] smacks;

    [SerializeField] float recharge = 3;
    [SerializeField] float aimRange = 70;

    Vortex vortex;
    float readyAt;
    readonly RaycastHit[] hits = new RaycastHit[24];

    public static Whirlwind Instance { get; private set; }
    public Material GlowMaterial => glowMaterial;
    public Material MoteMaterial => moteMaterial;
    public AudioClip RoarClip => roar;
    public AudioClip ReleaseClip => release;
    public bool Spinning => vortex != null && vortex.Active;
    public float Gathered => vortex != null ? vortex.Spin : 0;
    public int Holding => vortex != null ? vortex.Holding : 0;
    /// <summary>
    /// 0 right after a fling, 1 once recharge seconds have passed. A recharge of 0 or less always
    /// reads ready and avoids dividing by zero.
    /// </summary>
    public float Ready => recharge > 0 ? Mathf.Clamp01(1 - (readyAt - Time.time) / recharge) : 1;
    public bool HasPower => DejaVuField.Instance != null && DejaVuField.Instance.HasPower;

    void Awake()
    {
        Instance = this;
        if (player == null) player = GetComponent<FirstPersonController>();
        // Reads player, so a missing controller fails here.
        if (viewCamera == null) viewCamera = player.GetComponentInChildren<Camera>();
        BloodSmear.Configure(bloodMaterial, smacks);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        // Created in Update, after Awake has set Instance, so Build finds the materials and clips.
        if (vortex == null) vortex = Vortex.On(player.gameObject, true);

        // Losing power or a disabled controller counts as letting go, which flings.
        bool held = HasPower && player.enabled && Pressed();

        // Holding through the recharge starts the vortex as soon as it is ready.
        if (held && !vortex.Active && Time.time >= readyAt)
        {
            vortex.Begin();
            if (network != null) network.SendWhirl(true);
        }
        else if (!held && vortex.Active)
        {
            Vector3 aim = Aim();
            vortex.Fling(aim);
            // The recharge counts from the release, not from the start.
            readyAt = Time.time + recharge;
            if (network != null) network.SendFling(aim);
            if (headBob != null) headBob.Kick(0.45f);
        }

        // Shake the view while the vortex spins.
        if (vortex.Active && headBob != null)
            headBob.Shake(0.012f * vortex.Spin);
    }

    static bool Pressed()
    {
        var mouse = Mouse.current;
        var pad = Gamepad.current;
        // The right button counts only while the cursor is locked.
        return (mouse != null && mouse.rightButton.isPressed && Cursor.lockState == CursorLockMode.Locked)
            || (pad != null && pad.leftTrigger.isPressed);
    }

    // Where the view is pointed - the nearest thing it would meet, or a far point down the view.
    Vector3 Aim()
    {
        var cam = viewCamera.transform;
        // At most 24 hits are kept, in no set order, hence the search for the nearest below.
        int count = Physics.RaycastNonAlloc(cam.position, cam.forward, hits, aimRange, Physics.DefaultRaycastLayers,
                                            QueryTriggerInteraction.Ignore);
        float near = float.MaxValue;
        // With no valid hit, the aim point is 40 ahead, nearer than aimRange.
        Vector3 point = cam.position + cam.forward * 40;
        for (int i = 0; i < count; i++)
        {
            var hit = hits[i];
            var col = hit.collider;
            if (hit.distance >= near) continue;
            // The hero's own body, monsters, remote heroes and tools never take the aim.
            if (col.transform.IsChildOf(player.transform)) continue;
            if (col.GetComponentInParent<Monster>() != null) continue;
            if (col.GetComponentInParent<RemoteHero>() != null) continue;
            if (col.GetComponentInParent<Tool>() != null) continue;
            near = hit.distance;
            point = hit.point;
        }
        return point;
    }
}
