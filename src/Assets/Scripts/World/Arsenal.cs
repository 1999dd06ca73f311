/*
 * Runs the hero's firearms: a right handgun with an optional left one, a single long gun, ammo
 * reserves per gun class, drawing, aiming, firing, reloading, and taking guns from racks or ammo
 * from crates. Update handles input in a fixed order each frame: network edge check, focus search,
 * slot switching, then aiming, reload and trigger while a firearm is drawn, and finally Settle for
 * crosshair spread. LateUpdate poses the gun views against the camera afterwards. Fire sends its
 * ray through Trace, which damages monsters nearest first and returns where the shot stopped, so
 * effects and the network message use that point. Guns, reserves and the drawn slot are written to
 * PlayerPrefs on take, hang-back, refill, loss, finished reload and quit, and they are read back
 * in Start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Оружие героя: до двух пистолетов или один длинный ствол, патроны,
/// перезарядка, прицел и стрельба.
/// </summary>
public class Arsenal : MonoBehaviour
{
    /// <summary>
    /// Awake fills this from the parents when it is unset. Update returns before any aiming or
    /// firing step when it is null or disabled.
    /// </summary>
    [SerializeField] FirstPersonController player;
    [SerializeField] Camera viewCamera;
    [SerializeField] HeadBob headBob;
    [SerializeField] ToolHolder tools;
    [SerializeField] HubNetwork network;
    /// <summary>
    /// Farthest distance in metres from the camera to a rack or crate centre that Consider will
    /// accept as a focus.
    /// </summary>
    [SerializeField] float takeDistance = 2.8f;

    /// <summary>За сколько секунд оружие поднимается.</summary>
    const float DrawSeconds = 0.3f;
    /// <summary>
    /// Ceiling in degrees for the extra spread that automatics build up shot by shot. Settle decays
    /// it.
    /// </summary>
    const float MaxBloom = 6f;

    /// <summary>Не чаще чем раз в столько секунд выстрел поднимает шум.</summary>
    const float NoiseEvery = 0.5f;

    /// <summary>
    /// The numeric order matters: Switching cycles with (int + step + 3) % 3, and Save and Load
    /// store the slot as 0..2.
    /// </summary>
    public enum Slot { Melee, Handguns, Long }

    /// <summary>
    /// Runtime state of one carried gun: its spec from Gun.For, magazine rounds, and the view copy
    /// under the camera with its named child nodes. Any of these nodes can be null when Fx or the
    /// camera is missing.
    /// </summary>
    class Held
    {
        public Gun.Kind kind;
        public Gun.Spec spec;
        public int rounds;
        public GameObject view;
        public Transform muzzle;
        public Transform ejector;
        public Transform scope;
        public Transform support;
        /// <summary>Отдача ствола, гаснет к нулю.</summary>
        public float kick;
        /// <summary>Когда этот ствол снова готов стрелять.</summary>
        public float ready;
        /// <summary>Номер места на стойке, −1 — не со стойки.</summary>
        public int slot = -1;
        /// <summary>Когда передёрнуть затвор, −1 — не нужно.</summary>
        public float boltAt = -1f;
    }

    /// <summary>
    /// Take fills right before left, and Forget moves left into right when right is removed, so the
    /// pair fills from the right side. longGun holds any class other than Handgun.
    /// </summary>
    Held right, left, longGun;
    /// <summary>
    /// Set after each handgun shot: true only when right fired and a left gun exists, so shots
    /// alternate between the hands.
    /// </summary>
    bool leftNext;
    /// <summary>Какой пистолет менять следующим: true — правый.</summary>
    bool rightOlder = true;
    /// <summary>
    /// Changed only by Draw and Lose.
    /// </summary>
    public Slot Hands { get; private set; }
    /// <summary>
    /// The last Awake wins. OnDestroy clears it only if it still points here. Focused and Drawn
    /// read it.
    /// </summary>
    public static Arsenal Instance { get; private set; }

    public event Action<string> Said;

    /// <summary>Есть ли вообще оружие.</summary>
    public bool Empty => right == null && longGun == null;
    /// <summary>
    /// Melee always counts. Handguns needs only right, because Take and Forget never leave left set
    /// without right.
    /// </summary>
    public bool Has(Slot s) => s == Slot.Melee || (s == Slot.Handguns && right != null) || (s == Slot.Long && longGun != null);

    public Gun.Kind? RightGun => right?.kind;
    public Gun.Kind? LeftGun => left?.kind;
    public Gun.Kind? LongGun => longGun?.kind;

    /// <summary>Сколько осталось патронов на руке, 0 — нет вовсе.</summary>
    public int RoundsOf(int hand) => (hand == 0 ? right : hand == 1 ? left : longGun)?.rounds ?? 0;

    /// <summary>Запас патронов для класса оружия.</summary>
    public int Reserve(Gun.Class type) => reserve[(byte)type];

    public static bool Focused => Instance != null && Instance.focus != null;
    public static bool Drawn => Instance != null && Instance.Hands != Slot.Melee;

    /// <summary>
    /// One pool per class index. Both pistols share one pool, and Fill draws from it for right
    /// first, then left.
    /// </summary>
    readonly int[] reserve = new int[3];
    /// <summary>
    /// Draw progress from 0 to 1. Draw zeroes it on a real slot change and LateUpdate brings it
    /// back over DrawSeconds. Aiming needs more than 0.9 and Trigger more than 0.85.
    /// </summary>
    float raise = 1f;
    /// <summary>
    /// Starts far in the past so Settle's bloom decay is not held off at startup.
    /// </summary>
    float lastShot = -9f;

    /// <summary>>0 — перезаряжает прямо сейчас и до какого времени.</summary>
    float reloadUntil = -1f;
    /// <summary>
    /// Length of the current reload, which is the longest among the guns being reloaded. Reloading
    /// divides by it.
    /// </summary>
    float reloadSeconds = 1f;
    /// <summary>
    /// Time at which an automatic reload starts after a magazine empties. -1 means none is
    /// scheduled.
    /// </summary>
    float reloadPending = -1f;
    /// <summary>
    /// Whether the magIn sound has already played in this reload.
    /// </summary>
    bool reloadHalf;

    /// <summary>
    /// RaycastNonAlloc writes at most 32 hits, so any hits beyond that along the ray are not seen.
    /// </summary>
    readonly RaycastHit[] rays = new RaycastHit[32];
    /// <summary>
    /// Monsters already damaged by the current shot, so a monster with several colliders is hit
    /// once per shot.
    /// </summary>
    readonly List<Monster> pierced = new List<Monster>();
    float nextNoise;
    /// <summary>
    /// Sampled at the end of Update, so this frame's trigger and scroll checks see the lock state
    /// from the end of the previous frame.
    /// </summary>
    bool cursorWasLocked;
    /// <summary>
    /// Used for edge detection: arms are resent on each transition to online.
    /// </summary>
    bool wasOnline;
    /// <summary>
    /// The rack or crate under the crosshair, found again every Update. Use acts on it.
    /// </summary>
    Component focus;
    InputAction attackAction;
    /// <summary>
    /// The player's collider, handed to Fx.Eject along with each casing.
    /// </summary>
    Collider body;
    GunFx Fx => GunFx.Instance;

    /// <summary>Подсказка под точкой прицела: что сделает «взять», —
    /// или пусто, если смотреть не на что.</summary>
    public string Prompt { get; private set; }

    /// <summary>Попадание: в голову ли, убит ли.</summary>
    public event Action<bool, bool> Hit;

    public event Action Fired;

    /// <summary>
    /// Fills in missing references. FindAction with true throws if the action does not exist.
    /// </summary>
    void Awake()
    {
        Instance = this;
        if (player == null) player = GetComponentInParent<FirstPersonController>();
        if (tools == null) tools = FindAnyObjectByType<ToolHolder>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (headBob == null && viewCamera != null) headBob = viewCamera.GetComponent<HeadBob>();
        if (network == null) network = FindAnyObjectByType<HubNetwork>();
        attackAction = InputSystem.actions.FindAction("Player/Attack", true);
        body = player != null ? player.GetComponent<Collider>() : null;
    }

    void Start()
    {
        // Gripping a tool puts away any drawn gun.
        if (tools != null) tools.Gripped += () => Draw(Slot.Melee);
        Load();
    }

    void OnDestroy() { if (Instance == this) Instance = null; }
    void OnApplicationQuit() { Save(); }

    void Update()
    {
        // Reacts only to changes in the online state, and sends arms only when going online.
        if (network != null && network.Online != wasOnline)
        {
            wasOnline = network.Online;
            if (wasOnline) SendArms();
        }

        // With no active player, focus and aim are cleared and Settle still runs, so zoom and look
        // scale go back to 1.
        if (player == null || !player.enabled)
        {
            focus = null; aim = 0f;
            Settle();
            return;
        }

        focus = FindFocus();
        Prompt = focus != null ? PromptFor(focus) : null;

        // Runs before Aiming so that Draw's aim reset happens before this frame's aim step.
        Switching();
        if (Hands != Slot.Melee)
        {
            Aiming();
            Reload();
            Trigger();
        }
        else aim = 0f;

        Settle();
        cursorWasLocked = Cursor.lockState == CursorLockMode.Locked;
    }

    void LateUpdate()
    {
        if (viewCamera == null) return;
        float dt = Time.deltaTime;

        // For example, at dt 0.016 raise climbs about 0.053 per frame and reaches 1 in 0.3 s.
        raise = Mathf.MoveTowards(raise, 1f, dt / DrawSeconds);

        Show(right, Hands == Slot.Handguns);
        Show(left, Hands == Slot.Handguns);
        // The long gun view is hidden while scoped, so only the scope overlay shows.
        Show(longGun, Hands == Slot.Long && !Scoped);
        if (Hands == Slot.Melee) return;

        float rt = Reloading;
        // Reload progress from 0 to 1 passed through sin gives 0 at both ends and 1 halfway, so
        // the gun dips and comes back.
        float dip = rt < 0f ? 0f : Mathf.Sin(rt * Mathf.PI);

        if (Hands == Slot.Handguns)
        {
            // A single pistol starts near the centre (OneHand) and moves toward HandAim on x = 0.
            // With two pistols, each hand moves toward its own mirrored HandAim. aim * 0.5 means
            // handguns only go halfway into the aim pose.
            Place(right, left != null ? Vector3.Lerp(RightHand, HandAim, aim * 0.5f) : Vector3.Lerp(OneHand, new Vector3(0f, HandAim.y, HandAim.z), aim * 0.5f), dip, +1f, dt);
            Place(left, Vector3.Lerp(LeftHand, new Vector3(-HandAim.x, HandAim.y, HandAim.z), aim * 0.5f), dip, -1f, dt);
            return;
        }
        if (longGun != null)
        {
            // с оптикой окуляр встаёт прямо перед камерой
            var poseAim = SightAim;
            // InverseTransformPoint gives the scope's offset in the gun's own space. Subtracting
            // it from a point 0.14 m ahead of the camera gives the gun position that brings the
            // eyepiece to that point.
            if (longGun.scope != null && longGun.scope != longGun.view.transform)
                poseAim = new Vector3(0f, 0f, 0.14f) - longGun.view.transform.InverseTransformPoint(longGun.scope.position);
            Place(longGun, Vector3.Lerp(Shoulder, poseAim, aim), dip, +1f, dt);
        }
    }
    /// <summary>
    /// On a rack, it takes the gun if the rack still holds one, otherwise it hangs a carried gun
    /// back. On a crate, it refills.
    /// </summary>
    public void Use()
    {
        if (focus is GunRack rack)
        {
            if (rack.Hanging) Take(rack); else HangBack(rack);
            return;
        }
        if (focus is AmmoCrate crate) Refill(crate);
    }

    void Take(GunRack rack)
    {
        Armory armory = Armory.Instance;
        // Hanging is checked again because the focus was found earlier in the frame.
        if (armory == null || !rack.Hanging) return;
        armory.Take(rack.Slot);

        Held gun = Make(rack.Kind);
        // The rack slot is remembered so Refused can find this gun if the server rejects the take.
        gun.slot = rack.Slot;

        if (gun.spec.type != Gun.Class.Handgun)
        {
            // The previous long gun goes back to a free rack of its kind and its view is
            // destroyed.
            Return(longGun);
            longGun = gun;
            Draw(Slot.Long, true);
        }
        else
        {
            // A third pistol replaces the older one. Trace: right alone, then take left
            // (rightOlder true), next take replaces right (now false), the one after replaces left
            // (true again).
            if (right == null) right = gun;
            else if (left == null) { left = gun; rightOlder = true; }
            else if (rightOlder) { Return(right); right = gun; rightOlder = false; }
            else { Return(left); left = gun; rightOlder = true; }
            // Forced so the arms message goes out even when handguns were already drawn.
            Draw(Slot.Handguns, true);
        }

        if (Fx != null) Fx.Play(Fx.Clips?.grab, null, 0.9f);
        Save();
    }

    void HangBack(GunRack rack)
    {
        // For a non-pistol rack, only a long gun of the same kind is hung back. For a pistol rack,
        // it hangs left if present, otherwise right, whatever their kinds.
        Held gun = rack.Kind != Gun.Kind.Pistol
            ? (longGun != null && longGun.kind == rack.Kind ? longGun : null)
            : (left ?? right);
        if (gun == null || Armory.Instance == null) return;

        Armory.Instance.Put(rack.Slot);
        Forget(gun);
        if (Fx != null) Fx.Play(Fx.Clips?.grab, rack.Center, 0.7f);
        Save();
    }

    /// <summary>Возвращает ствол на свободное место стойки для его вида.</summary>
    void Return(Held gun)
    {
        if (gun == null) return;
        Armory armory = Armory.Instance;
        // EmptyFor returns -1 when no slot is free. The gun is then dropped without being put on a
        // rack.
        int idle = armory != null ? armory.EmptyFor(gun.kind) : -1;
        if (idle >= 0) armory.Put(idle);
        Drop(gun);
    }

    void Forget(Held gun)
    {
        Drop(gun);
        if (gun == left) left = null;
        else if (gun == right) { right = left; left = null; }
        else if (gun == longGun) longGun = null;
        // If the drawn slot is now empty, it draws handguns, else the long gun, else melee.
        // Otherwise it only resends arms so others see the change.
        if (!Has(Hands)) Draw(right != null ? Slot.Handguns : longGun != null ? Slot.Long : Slot.Melee, true);
        else SendArms();
    }

    /// <summary>Сервер отказал: этот ствол со стойки уже взял другой.</summary>
    public void Refused(int rackSlot)
    {
        // Checks right, left and long in that order and forgets only the first gun taken from that
        // rack slot.
        foreach (var h in new[] { right, left, longGun })
            if (h != null && h.slot == rackSlot) { Forget(h); Said?.Invoke("Этот уже взяли"); return; }
    }

    Held Make(Gun.Kind kind)
    {
        var spec = Gun.For(kind);
        // New guns start with a full magazine.
        var held = new Held { kind = kind, spec = spec, rounds = spec.magazine };
        if (Fx != null && viewCamera != null)
        {
            held.view = Fx.MakeCopy(kind, viewCamera.transform);
            held.muzzle = GunFx.Node(held.view, "Muzzle");
            held.ejector = GunFx.Node(held.view, "Ejector");
            held.scope = GunFx.Node(held.view, "Scope");
            held.support = GunFx.Node(held.view, "Support");
            // Kept hidden until LateUpdate's Show turns it on for the drawn slot. Missing nodes
            // stay null, and callers fall back to the eye or the view itself.
            held.view.SetActive(false);
        }
        return held;
    }

    static void Drop(Held held) { if (held?.view != null) Destroy(held.view); }

    void Refill(AmmoCrate crate)
    {
        bool any = false;
        // Every reserve is set to its maximum. any records whether a reserve or magazine was
        // actually short, so the crate can react to a pointless refill.
        for (int i = 0; i < reserve.Length; i++)
        {
            any |= reserve[i] < Gun.MaxAmmo((Gun.Class)i);
            reserve[i] = Gun.MaxAmmo((Gun.Class)i);
        }
        foreach (var h in new[] { right, left, longGun })
            if (h != null && h.rounds < h.spec.magazine)
            {
                h.rounds = h.spec.magazine; any = true;
            }
        crate.Open(any);
        Save();
    }

    void Switching()
    {
        Keyboard keyboard = Keyboard.current;
        Gamepad pad = Gamepad.current;

        if (keyboard != null)
        {
            // Number keys pick a slot directly, and Draw ignores slots that are not carried.
            if (keyboard.digit1Key.wasPressedThisFrame) Draw(Slot.Melee);
            if (keyboard.digit2Key.wasPressedThisFrame) Draw(Slot.Handguns);
            if (keyboard.digit3Key.wasPressedThisFrame) Draw(Slot.Long);
        }

        // колёсико — только когда мышь заперта, чтобы прокрутка в меню не меняла оружие
        float scroll = Mouse.current != null && cursorWasLocked ? Mouse.current.scroll.ReadValue().y : 0f;
        // Scrolling up steps back (-1) and scrolling down steps forward (+1). The right shoulder
        // always steps forward.
        int step = scroll > 0.1f ? -1 : scroll < -0.1f ? 1 : 0;
        if (pad != null && pad.rightShoulder.wasPressedThisFrame) step = 1;
        if (step == 0) return;

        Slot to = Hands;
        // Tries at most three slots. Melee is always available, so the loop stops there at worst.
        // For example, from Melee with step 1, no handguns and a long gun, it skips Handguns and
        // picks Long.
        for (int i = 0; i < 3; i++)
        {
            to = (Slot)(((int)to + step + 3) % 3);
            if (Has(to)) break;
        }
        Draw(to);
    }

    /// <summary>Достать или спрятать.</summary>
    public void Draw(Slot to, bool force = false)
    {
        // Does nothing when the slot is not carried, or when it is the current slot without force.
        // Forced calls are used to resend arms and reset aim.
        if (!Has(to) || (to == Hands && !force)) return;
        // raise resets only on a real change, so a forced redraw of the same slot does not replay
        // the raise.
        if (to != Hands) raise = 0f;
        Hands = to;
        // Any reload in progress is cancelled and aim and bloom start fresh.
        reloadUntil = -1f;
        aim = 0f;
        bloom = 0f;

        if (tools != null) tools.Sheathed = Hands != Slot.Melee;
        if (Hands != Slot.Melee && Fx != null) Fx.Play(Fx.Clips?.grab, null, 0.5f);
        SendArms();
    }

    /// <summary>Всё оружие и патроны потеряны.</summary>
    public void Lose()
    {
        // Views are destroyed, pools are zeroed, hands go to melee, and the empty state is saved.
        Drop(right); Drop(left); Drop(longGun);
        right = left = longGun = null;
        for (int i = 0; i < reserve.Length; i++) reserve[i] = 0;
        Hands = Slot.Melee;
        reloadUntil = -1f;
        aim = 0f;
        if (tools != null) tools.Sheathed = false;
        SendArms();
        Save();
    }

    /// <summary>Сообщает остальным, что в руках.</summary>
    void SendArms()
    {
        if (network == null || !network.Online) return;
        byte f = Gun.None;
        byte s = Gun.None;
        // The first byte is the drawn main gun and the second is the left pistol. Both stay
        // Gun.None in melee.
        if (Hands == Slot.Handguns && right != null)
        {
            f = (byte)right.kind;
            s = left != null ? (byte)left.kind : Gun.None;
        }
        else if (Hands == Slot.Long && longGun != null) f = (byte)longGun.kind;
        network.SendArms(f, s);
    }

    // --- Прицел ---

    float aim;
    float bloom;

    public float Spread { get; private set; }
    public float Aim => aim;

    /// <summary>Снайперка смотрит в оптику.</summary>
    public bool Scoped => aim > 0.85f && Hands == Slot.Long && longGun != null && longGun.spec.type == Gun.Class.Sniper;

    void Aiming()
    {
        Mouse mouse = Mouse.current;
        Gamepad pad = Gamepad.current;
        bool held = (mouse != null && mouse.rightButton.isPressed) || (pad != null && pad.leftTrigger.isPressed);
        // Aim ramps from 0 to 1 in 0.16 s while the button is held, the gun is over 90% raised and
        // no reload is running. Otherwise it falls back at the same rate.
        bool ready = raise > 0.9f && reloadUntil < 0f;
        aim = Mathf.MoveTowards(aim, held && ready ? 1f : 0f, Time.deltaTime / 0.16f);

        float zoom = 1f;
        // Snipers use their own zoom, other long guns 1.35 and handguns 1.15.
        if (Hands == Slot.Long && longGun != null) zoom = longGun.spec.type == Gun.Class.Sniper ? longGun.spec.zoom : 1.35f;
        else if (Hands == Slot.Handguns) zoom = 1.15f;

        if (headBob != null) headBob.Zoom = Mathf.Lerp(1f, zoom, aim * aim);
        // aim * aim eases the zoom in. For example, at full aim with zoom 1.35, LookScale = 1 /
        // 1.35^0.85 ≈ 0.775, which slows turning.
        player.LookScale = 1f / Mathf.Pow(Mathf.Lerp(1f, zoom, aim * aim), 0.85f);
    }

    void Trigger()
    {
        var device = attackAction.activeControl?.device;
        // Pointer clicks count only while the cursor was locked. Other devices always count.
        bool usable = !(device is Pointer) || cursorWasLocked;
        bool pressed = attackAction.WasPressedThisFrame() && usable;
        bool held = attackAction.IsPressed() && (!(device is Pointer) || cursorWasLocked);
        // No shot is fired while the gun is still rising or a reload is running.
        if (raise <= 0.85f || reloadUntil >= 0f || !(pressed || held)) return;

        if (Hands == Slot.Handguns)
        {
            Held pick = leftNext && left != null ? left : right;
            Held other = pick == right ? left : right;
            // If the chosen hand is empty, it falls to the other pistol. A dry click happens only
            // on a fresh press, not while holding.
            Held gun = pick.rounds > 0 ? pick : other != null && other.rounds > 0 ? other : null;
            if (gun == null) { if (pressed) DryFire(pick); return; }
            // при удержании ствол стреляет чуть реже, чем частыми нажатиями
            if (Time.time < gun.ready + (pressed ? 0f : gun.spec.interval * 0.15f)) return;
            int hand = gun == right ? 0 : 1;
            Fire(gun, hand);
            gun.ready = Time.time + gun.spec.interval;
            // вторая рука стреляет не раньше, чем через полинтервала
            Held accomplice = gun == right ? left : right;
            // For example, with two 0.2 s pistols, the second gun cannot fire within 0.1 s of the
            // first.
            if (accomplice != null) accomplice.ready = Mathf.Max(accomplice.ready,
                Time.time + Mathf.Min(gun.spec.interval, accomplice.spec.interval) * 0.5f);
            leftNext = left != null && gun == right;
            return;
        }

        // The local variable shadows the field. It is null unless the long gun is drawn.
        Held longGun = Hands == Slot.Long ? this.longGun : null;
        if (longGun == null) return;
        if (longGun.rounds <= 0) { if (pressed) DryFire(longGun); return; }
        // A pending bolt cycle (boltAt > 0) blocks firing until Reload clears it.
        if (Time.time < longGun.ready || longGun.boltAt > 0f) return;

        // болтовая стреляет только по нажатию
        if (longGun.spec.bolt && !pressed) return;

        Fire(longGun, 0);
        longGun.ready = Time.time + longGun.spec.interval;
    }

    /// <summary>Щелчок пустого магазина — и попытка перезарядиться.</summary>
    void DryFire(Held gun)
    {
        if (Fx != null) Fx.Play(Fx.Clips?.dryFire, null, 0.8f);
        // Delays the next attempt by 0.25 s. StartReload does nothing when no reload is possible.
        if (gun != null) gun.ready = Time.time + 0.25f;
        StartReload();
    }

    /// <summary>Один выстрел.</summary>
    void Fire(Held gun, int hand)
    {
        Gun.Spec spec = gun.spec;
        gun.rounds--;
        gun.kick = 1f;
        lastShot = Time.time;

        var eye = viewCamera.transform;
        // Snipers blend from hip spread to aimSpread, while other guns shrink to 55% at full aim.
        // Bloom is added on top. For example, spread 2, full aim, bloom 1 and walking gives (1.1 +
        // 1) × 1.25 = 2.625°.
        float spread = (spec.type == Gun.Class.Sniper
            ? Mathf.Lerp(spec.spread, spec.aimSpread, aim)
            : spec.spread * Mathf.Lerp(1f, 0.55f, aim)) + bloom;
        if (!player.IsGrounded) spread *= 1.8f;
        else if (player.HorizontalSpeed > 0.5f) spread *= 1.25f;
        Vector3 dir = Scatter(eye, spread);

        // Bloom grows after this shot's spread is set, so it affects the next shot.
        if (spec.type == Gun.Class.Automatic) bloom = Mathf.Min(MaxBloom, bloom + spec.bloom);

        // If nothing is hit, the tracer ends at full range with a normal facing back along the
        // shot.
        Vector3 end = eye.position + dir * spec.range, normal = -dir;
        GunFx.Struck what = GunFx.Struck.Nothing;
        Trace(eye.position, dir, gun.kind, ref end, ref normal, ref what);

        Vector3 muzzle = gun.muzzle != null ? gun.muzzle.position : eye.position + eye.forward * 0.5f;
        Vector3 facing = gun.view != null ? gun.view.transform.forward : eye.forward;
        if (Fx != null)
        {
            Fx.Boom(gun.kind, muzzle, true);
            // When scoped, the flash is drawn smaller just in front of the eye because the gun
            // view is hidden.
            if (!Scoped) Fx.Flash(muzzle, facing, spec.size);
            else Fx.Flash(eye.position + eye.forward * 1.2f - eye.up * 0.15f, eye.forward, spec.size * 0.6f);
            Fx.Tracer(Scoped ? eye.position - eye.up * 0.1f + eye.forward * 0.6f : muzzle, end, spec.size);

            switch (what)
            {
                // Misses and flesh get no impact effect; Trace already adds blood to flesh hits.
                case GunFx.Struck.Nothing: break;
                case GunFx.Struck.Flesh: break;
                default: Fx.Impact(end, normal, dir, what, spec.size); break;
            }

            // Bolt guns eject their casing when the bolt cycles, 40% into the interval, inside
            // Reload. Other guns eject immediately.
            if (spec.bolt) gun.boltAt = Time.time + spec.interval * 0.4f;
            else Eject(gun);
        }

        // Recoil drops by 30% at full aim. The sideways part is random and mirrored for the left
        // hand.
        float wobble = spec.recoil * Mathf.Lerp(1f, 0.7f, aim);
        player.Kick(wobble, UnityEngine.Random.Range(-0.35f, 0.35f) * wobble * (hand == 1 ? -1f : 1f));
        if (headBob != null)
        {
            headBob.Kick(Mathf.Lerp(0.02f, 0.5f, spec.size));
            if (spec.size > 0.6f) headBob.Shake(spec.size * 0.012f);
        }
        // Pushes the player backwards along the ground, ignoring camera pitch.
        if (spec.shove > 0f) player.Lunge(-Vector3.ProjectOnPlane(eye.forward, Vector3.up).normalized * spec.shove);

        if (network != null && network.Online) network.SendShot(gun.kind, hand, end, (byte)what);

        // Noise is raised at most once per NoiseEvery. Its radius grows from 25 to 60 with gun
        // size.
        if (Time.time >= nextNoise && MazeMachines.Current != null)
        {
            nextNoise = Time.time + NoiseEvery;
            MazeMachines.Current.Noise(player.transform.position, Mathf.Lerp(25f, 60f, spec.size));
        }
        Tally.Shot(gun.kind);
        Fired?.Invoke();

        // магазин кончился, а запас есть — перезарядка чуть позже
        if (gun.rounds <= 0 && ReserveFor(gun) > 0) reloadPending = Time.time + 0.25f;
    }

    void Trace(Vector3 from, Vector3 dir, Gun.Kind kind, ref Vector3 end, ref Vector3 normal, ref GunFx.Struck what)
    {
        Gun.Spec spec = Gun.For(kind);
        int count = Physics.RaycastNonAlloc(from, dir, rays, spec.range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // Sorted nearest first so pierce and stop rules follow the ray's order.
        System.Array.Sort(rays, 0, count, ByDistance);
        pierced.Clear();

        // Per-shot damage scaled by Vibe.Power. It drops for each monster passed.
        float power = spec.damage * Vibe.Power;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = rays[i];
            Collider collider = hit.collider;
            // Skips the shooter's own colliders, remote heroes, mounts and spent casings so they
            // never stop a shot.
            if (player != null && collider.transform.IsChildOf(player.transform)) continue;
            if (collider.GetComponentInParent<RemoteHero>() != null
                || collider.GetComponentInParent<Mount>() != null
                || collider.GetComponent<GunShell>() != null) continue;

            Monster monster = collider.GetComponentInParent<Monster>();
            // Anything that is not a live monster ends the shot, except dead monster bodies hit by
            // a sniper. A dead monster without a free rigidbody ends the shot on the surface path.
            // Free rigidbodies get a push scaled by gun size.
            if (monster == null || monster.Dead)
            {
                if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                {
                    hit.rigidbody.AddForceAtPosition(dir * Mathf.Lerp(3f, 12f, spec.size), hit.point, ForceMode.VelocityChange);

                    if (monster != null)
                    {
                        if (Fx != null) Fx.Bleed(hit.point, dir, spec.size * 0.6f);
                        // снайперка проходит сквозь мёртвые тушки
                        if (spec.type == Gun.Class.Sniper) continue;
                        end = hit.point; normal = hit.normal; what = GunFx.Struck.Flesh;
                        return;
                    }
                }
                end = hit.point; normal = hit.normal;
                // Stone is used as the surface type when no effects object exists.
                what = Fx != null ? Fx.SurfaceOf(hit) : GunFx.Struck.Stone;
                return;
            }
            // Once a monster is hit by this shot, further hits on its other colliders are skipped.
            if (pierced.Contains(monster)) continue;
            pierced.Add(monster);

            bool headshot = monster.IsHead(hit.point);
            float damage = power * (headshot ? Gun.HeadBonus(kind) : 1f);
            bool kill = monster.TakeHit(damage, dir, Prey.Local, (int)kind);
            if (Fx != null) Fx.Bleed(hit.point, dir, spec.size);
            // Automatics leave a gore splat only on a kill. Other classes leave one on every hit.
            if (spec.type != Gun.Class.Automatic || kill) Gore(hit.point, dir, spec.size);
            Tally.Struck(kind, headshot, kill, hit.distance);
            Hit?.Invoke(headshot, kill);

            // spec.pierce is the number of extra monsters a shot may pass. With 0 it stops at the
            // first, and with 1 it passes one and stops at the second.
            if (pierced.Count > spec.pierce)
            {
                end = hit.point;
                normal = -dir;
                what = GunFx.Struck.Flesh;
                return;
            }
            // For example, a third monster in line takes 0.85² ≈ 72% of the base damage.
            power *= 0.85f;
        }
    }

    /// <summary>Пятно крови на том, что позади попадания.</summary>
    static void Gore(Vector3 at, Vector3 dir, float size)
    {
        // Guns smaller than 0.4 leave no smear. The ray starts 0.3 m past the hit so it leaves the
        // struck monster.
        if (size < 0.4f) return;
        const float reach = 3.5f;
        if (!Physics.Raycast(at + dir * 0.3f, dir, out RaycastHit hit, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
        if (hit.collider.GetComponentInParent<Monster>() != null) return;
        // Smaller at distance. For example, size 1 at 1.75 m gives 1.4 × 0.8 = 1.12.
        BloodSmear.Splat(hit.point, hit.normal, Mathf.Lerp(0.5f, 1.4f, size) * Mathf.Lerp(1f, 0.6f, hit.distance / reach));
    }

    /// <summary>Случайное направление в конусе заданного угла.</summary>
    static Vector3 Scatter(Transform eye, float degrees)
    {
        // A disc of radius tan(angle) one unit ahead gives a cone with that half-angle. For
        // example, 2° gives a radius of about 0.035.
        Vector2 disc = UnityEngine.Random.insideUnitCircle * Mathf.Tan(degrees * Mathf.Deg2Rad);
        return (eye.forward + eye.right * disc.x + eye.up * disc.y).normalized;
    }

    void Eject(Held gun)
    {
        // No casing is ejected while scoped, because the gun view is hidden.
        if (Fx == null || gun.view == null || Scoped) return;
        Vector3 at = gun.ejector != null ? gun.ejector.position : gun.view.transform.position;
        // Casings inherit the player's movement velocity when a CharacterController is present.
        Vector3 carried = player.GetComponent<CharacterController>()?.velocity ?? Vector3.zero;
        Fx.Eject(at, gun.view.transform.rotation, carried, gun.spec.size, body);
    }

    // --- Перезарядка ---

    /// <summary>Доля перезарядки 0..1, −1 — не перезаряжает.</summary>
    public float Reloading => reloadUntil > 0f
        ? Mathf.Clamp01(1f - (reloadUntil - Time.time) / reloadSeconds)
        : -1f;

    int ReserveFor(Held gun) => gun != null ? reserve[(byte)gun.spec.type] : 0;

    void Reload()
    {
        bool r = Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame;
        bool lb = Gamepad.current != null && Gamepad.current.leftShoulder.wasPressedThisFrame;
        // A manual key or the scheduled auto-reload starts a reload, and the schedule is cleared
        // either way.
        if (r || lb || (reloadPending > 0f && Time.time >= reloadPending)) { reloadPending = -1f; StartReload(); }

        // Bolt cycles finish here for every carried gun whose time has come, playing the sound and
        // ejecting the casing.
        foreach (var h in new[] { right, left, longGun })
        {
            if (h == null || h.boltAt <= 0f || Time.time < h.boltAt) continue;
            h.boltAt = -1f;
            if (Fx != null) Fx.Play(Fx.Clips?.boltCycle, null, 0.8f);
            Eject(h);
        }

        if (reloadUntil < 0f) return;
        // Picked before filling so the finishing sound matches the drawn gun.
        Held gun = Hands == Slot.Long ? longGun : right;

        // The magIn sound plays once at 60% progress.
        if (!reloadHalf && Time.time >= reloadUntil - reloadSeconds * 0.4f)
        {
            reloadHalf = true;
            if (Fx != null) Fx.Play(Fx.Clips?.magIn, null, 0.8f);
        }

        if (Time.time < reloadUntil) return;
        reloadUntil = -1f;
        // Both pistols fill from one pool with right first. For example, with a reserve of 10 and
        // 8 rounds missing in each, right gets 8 and left gets 2.
        if (Hands == Slot.Handguns) { Fill(right); Fill(left); }
        else Fill(longGun);

        if (Fx != null && gun != null)
            if (gun.spec.bolt) Fx.Play(Fx.Clips?.boltCycle, null, 0.7f); else Fx.Play(Fx.Clips?.slideRack, null, 0.7f);

        Save();
    }

    void StartReload()
    {
        // A running reload or melee hands block a new one.
        if (reloadUntil > 0f || Hands == Slot.Melee) return;

        float seconds = 0f;
        bool any = false;
        // Only guns that are short of rounds and have reserve count. The reload lasts as long as
        // the slowest of those guns.
        foreach (var h in Hands == Slot.Long ? new[] { longGun } : new[] { right, left })
            if (h != null && h.rounds < h.spec.magazine && ReserveFor(h) > 0)
            {
                any = true;
                seconds = Mathf.Max(seconds, h.spec.reload);
            }
        if (!any) return;

        reloadSeconds = seconds;
        reloadUntil = Time.time + seconds;
        reloadHalf = false;
        aim = 0f;
        if (Fx != null) Fx.Play(Fx.Clips?.magOut, null, 0.8f);
    }

    void Fill(Held gun)
    {
        if (gun == null) return;
        int type = (byte)gun.spec.type;
        // Takes the smaller of the rounds missing and the pool. An empty pool adds nothing.
        int take = Mathf.Min(gun.spec.magazine - gun.rounds, reserve[type]);
        gun.rounds += take;
        reserve[type] -= take;
    }

    // --- Заготовленные руки ---

    /// <summary>Куда класть руки сейчас; null — держать нечего.</summary>
    public void Grips(out HandGrip? rightHand, out HandGrip? leftHand)
    {
        rightHand = leftHand = null;
        // Only while the view is shown. With one pistol, the left hand supports the right gun.
        // With two, each hand holds its own gun. A long gun takes the left hand on its support
        // node.
        if (Hands == Slot.Handguns && right?.view != null && right.view.activeSelf)
        {
            rightHand = HandGrip.OnGun(right.view.transform, right.support, Gun.Class.Handgun, false, false);
            leftHand = left?.view != null
                ? HandGrip.OnGun(left.view.transform, left.support, Gun.Class.Handgun, true, false)
                : HandGrip.OnGun(right.view.transform, right.support, Gun.Class.Handgun, true, true);
        }
        else if (Hands == Slot.Long && longGun?.view != null && longGun.view.activeSelf)
        {
            rightHand = HandGrip.OnGun(longGun.view.transform, longGun.support, longGun.spec.type, false, false);
            leftHand = HandGrip.OnGun(longGun.view.transform, longGun.support, longGun.spec.type, true, true);
        }
    }

    // --- Внешний вид ---

    void Show(Held gun, bool shown) { if (gun?.view != null && gun.view.activeSelf != shown) gun.view.SetActive(shown); }

    void Place(Held gun, Vector3 at, float dip, float side, float dt)
    {
        if (gun?.view == null) return;
        Gun.Spec spec = gun.spec;

        // Kick decays exponentially, at rate 16 for small guns and 7 for large ones, plus 0.2 per
        // second linearly so it reaches zero. For example, size 0 after 0.1 s leaves about 0.20.
        gun.kick = Mathf.MoveTowards(gun.kick * Mathf.Exp(-Mathf.Lerp(16f, 7f, spec.size) * dt), 0f, dt * 0.2f);
        float kick = gun.kick;

        float sway = Mathf.Sin(Time.time * 1.3f) * 0.003f * (1f - aim);
        float draw = 1f - raise;

        // Sway only applies while not aiming. An undrawn gun sits 0.3 m lower and a mid-reload gun
        // 0.12 m lower. Kick lifts the gun slightly and pushes it back.
        Vector3 pos = at + new Vector3(0f, sway - draw * 0.3f - dip * 0.12f + kick * 0.012f,
                                       -kick * Mathf.Lerp(0.03f, 0.11f, spec.size));

        var eye = viewCamera.transform;
        // The gun turns toward a point 30 m ahead so its barrel converges on the crosshair.
        Vector3 world = eye.TransformPoint(pos), target = eye.position + eye.forward * 30f;
        // смотрит в точку впереди камеры
        Quaternion look = Quaternion.Inverse(eye.rotation) * Quaternion.LookRotation(target - world, eye.up);

        // Muzzle climb and cant are in degrees. Cant is mirrored by side for the left pistol.
        float dropClimb = kick * Mathf.Lerp(6f, 28f, spec.size) + draw * 50f + dip * 20f;
        float cant = dip * 35f * side + kick * 4f * side;

        gun.view.transform.localPosition = pos;
        gun.view.transform.localRotation = look * Quaternion.Euler(-dropClimb, 0f, -cant);
    }

    void Settle()
    {
        float dt = Time.deltaTime;
        // Bloom decays at 9° per second, starting 0.12 s after the last shot.
        if (Time.time - lastShot > 0.12f) bloom = Mathf.MoveTowards(bloom, 0f, dt * 9f);

        // Mirrors Fire's spread formula for the crosshair, with 2° in melee. With two pistols it
        // uses the wider spread.
        float spread = 2f;
        if (Hands == Slot.Handguns && right != null)
            spread = Mathf.Max(right.spec.spread, (left?.spec.spread) ?? 0f) * Mathf.Lerp(1f, 0.55f, aim);
        else if (Hands == Slot.Long && longGun != null)
            spread = longGun.spec.type == Gun.Class.Sniper
                ? Mathf.Lerp(longGun.spec.spread, longGun.spec.aimSpread, aim)
                : longGun.spec.spread * Mathf.Lerp(1f, 0.55f, aim);
        if (player != null && !player.IsGrounded) spread *= 1.8f;
        else if (player != null && player.HorizontalSpeed > 0.5f) spread *= 1.25f;
        Spread = spread + bloom;

        if (Hands == Slot.Melee || player == null || !player.enabled)
        {
            if (headBob != null) headBob.Zoom = 1f;
            if (player != null) player.LookScale = 1f;
        }
    }

    // --- Что смотрим ---

    /// <summary>Что под точкой прицела: висит перед лучом в пределах ширины
    /// цели и ближе, чем дотягиваешься, и не закрыто стеной.</summary>
    Component FindFocus()
    {
        // Finds nothing while the forge or a mount holds focus.
        if (viewCamera == null || DejaVuForge.Focused || Mount.Focused) return null;
        Transform eye = viewCamera.transform;

        Component best = null;
        // Starting at 1 means a candidate must lie within its aperture to be chosen.
        float bestScore = 1f;

        foreach (var rack in GunRack.All)
            if (rack.Hanging || Carries(rack.Kind)) Consider(rack, rack.Center, 0.12f, eye, ref best, ref bestScore);
        foreach (var crate in AmmoCrate.All)
            Consider(crate, crate.Center, 0.35f, eye, ref best, ref bestScore);

        return best;
    }

    bool Carries(Gun.Kind kind) => (right != null && right.kind == kind) || (left != null && left.kind == kind) || (longGun != null && longGun.kind == kind);

    void Consider(Component candidate, Vector3 center, float radius, Transform eye, ref Component best, ref float bestScore)
    {
        Vector3 to = center - eye.position;
        float distance = to.magnitude;
        if (distance > takeDistance) return;

        const float margin = 6f;   // градусов запаса вокруг цели
        // For example, a crate of radius 0.35 at 2 m gives an aperture of 6 + 9.9 ≈ 15.9°. Looking
        // 8° off gives a score of about 0.5. The lowest score wins.
        float aperture = margin + Mathf.Atan2(radius, distance) * Mathf.Rad2Deg;

        float score = Vector3.Angle(eye.forward, to) / aperture;
        if (score >= bestScore) return;

        // The occlusion ray stops 0.45 m short of the centre (at least 0.05 m) so the target's own
        // collider does not block it. Hits on the player are ignored.
        if (Physics.Raycast(eye.position, to / distance, out RaycastHit hit, Mathf.Max(distance - 0.45f, 0.05f), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) &&
            !hit.collider.transform.IsChildOf(player.transform)) return;

        best = candidate; bestScore = score;
    }

    string PromptFor(Component target)
    {
        if (target is AmmoCrate)
        {
            bool full = true;
            for (int i = 0; i < reserve.Length; i++) full &= reserve[i] >= Gun.MaxAmmo((Gun.Class)i);
            // The prompt also notes when every reserve is already full.
            return "<b>E</b>  набрать патронов" + (full ? "   ·   <alpha=#99>карманы полны" : "");
        }

        var rack = (GunRack)target;
        var spec = Gun.For(rack.Kind);
        if (!rack.Hanging) return "<b>E</b>  повесить " + spec.accusative + " обратно";

        string grab;
        // Uses the same rightOlder rule as Take, so the prompt names the pistol that would be
        // swapped.
        if (spec.type == Gun.Class.Handgun)
            grab = right == null ? "взять " + spec.accusative
                 : left == null ? "взять " + spec.accusative + " во вторую руку"
                 : "поменять " + (rightOlder ? right : left).spec.accusative + " на этот";
        else
            grab = longGun != null ? "поменять " + longGun.spec.accusative + " на " + spec.accusative : "взять " + spec.accusative;

        // Rich-text tags put the gun's description on a smaller, dimmer second line.
        return "<b>E</b>  " + grab + "\n<size=70%><alpha=#B0>" + spec.about + "</size>";
    }

    /// <summary>
    /// Camera-local positions in metres: x right, y up, z forward.
    /// </summary>
    readonly static Vector3 OneHand = new Vector3(0.06f, -0.23f, 0.45f);
    readonly static Vector3 RightHand = new Vector3(+0.28f, -0.25f, 0.45f);
    readonly static Vector3 LeftHand = new Vector3(-0.28f, -0.25f, 0.45f);
    readonly static Vector3 Shoulder = new Vector3(0.16f, -0.20f, 0.15f);
    readonly static Vector3 HandAim = new Vector3(0.14f, -0.17f, 0.42f);
    readonly static Vector3 SightAim = new Vector3(0f, -0.085f, 0.2f);
    /// <summary>
    /// One shared comparer used by Trace's sort.
    /// </summary>
    readonly static Nearer ByDistance = new Nearer();

    // --- Сохранение ---

    string Key => SaveKey + (NetConfig.AccountProfile is { Length: > 0 } profile ? "." + profile : "");

    /// <summary>
    /// Base PlayerPrefs key. Key appends the account profile when one is set.
    /// </summary>
    const string SaveKey = "arsenal";

    void Save()
    {
        string Write(Held h) => h == null ? "-" : $"{(int)h.kind}:{h.rounds}";

        // Seven comma fields: right, left, long as "kind:rounds" or "-", three reserves, then the
        // slot. For example, a right pistol with 7 rounds and handguns drawn gives
        // "k:7,-,-,30,0,0,1", where k is its kind number.
        PlayerPrefs.SetString(Key, $"{Write(right)},{Write(left)},{Write(longGun)},{reserve[0]},{reserve[1]},{reserve[2]},{(int)Hands}");
    }

    void Load()
    {
        Held Read(string s)
        {
            var parts = s.Split(':');
            // "-" and malformed entries fail to parse and give null. Rounds are clamped to the
            // magazine size.
            if (parts.Length != 2 || !int.TryParse(parts[0], out int k) || !Gun.Valid(k) || !int.TryParse(parts[1], out int rounds)) return null;
            Held gun = Make((Gun.Kind)k);
            gun.rounds = Mathf.Clamp(rounds, 0, gun.spec.magazine);
            return gun;
        }

        string[] parts = PlayerPrefs.GetString(Key, "").Split(',');
        // A missing key gives an empty string, which splits into one field and is ignored. So is
        // any other count.
        if (parts.Length != 7) return;

        right = Read(parts[0]);
        // left is only read when right was read.
        left = right != null ? Read(parts[1]) : null;
        longGun = Read(parts[2]);

        // Guns whose class does not fit their slot are discarded.
        if (left != null && left.spec.type != Gun.Class.Handgun) { Drop(left); left = null; }
        if (right != null && right.spec.type != Gun.Class.Handgun) { Drop(right); right = null; }
        if (longGun != null && longGun.spec.type == Gun.Class.Handgun) { Drop(longGun); longGun = null; }

        for (int i = 0; i < 3; i++)
            reserve[i] = int.TryParse(parts[3 + i], out int n) ? Mathf.Clamp(n, 0, Gun.MaxAmmo((Gun.Class)i)) : 0;

        // Forced so arms are sent. Draw still ignores a slot whose gun failed to load.
        if (int.TryParse(parts[6], out int hands) && hands >= 0 && hands <= 2) Draw((Slot)hands, true);
    }

    /// <summary>Сортирует попадания по расстоянию.</summary>
    class Nearer : IComparer<RaycastHit>
    {
        /// <summary>
        /// Ascending distance: nearest hit first.
        /// </summary>
        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }
}
