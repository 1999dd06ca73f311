/*
 * Adds a handheld compass to the client's first-person player in each loaded scene and animates it
 * in front of the camera. Update reads keys 4 and 5 or the gamepad d-pad into the chosen kind.
 * LateUpdate turns that choice into what is actually held, fading the current model out before
 * switching, then places it with Hold and drives the needle through CompassModel. Each change of
 * the held kind is sent once to the network, and a one-time prompt hints at the keys.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Компас в руке игрока: 4 — простой, 5 — дежавю, второе нажатие прячет.
/// Рука подносит компас к глазам, когда игрок смотрит вниз.
/// </summary>
public class Compass : MonoBehaviour
{
    public enum Kind { None, Plain, DejaVu }

    /// <summary>
    /// ReadFrom and ReadAt are the camera pitch range, in degrees, over which the hand lifts the
    /// compass to reading height; ShowSeconds is a full fade in or out.
    /// </summary>
    private const float ReadFrom = 5f, ReadAt = 38f, ShowSeconds = 0.22f, HintSeconds = 7f;

    public static Compass Instance { get; private set; }
    public Kind Chosen => chosen;

    public bool Usable => enabled && player.enabled && !Dead && !Choosing;

    /// <summary>
    /// Reports None once the fade reaches zero, even though showing still holds the last kind.
    /// </summary>
    public Kind Shown => shown > 0f ? showing : Kind.None;

    public Transform Held =>
        Shown == Kind.Plain ? plain.Root.transform
        : Shown == Kind.DejaVu ? dejaVu.Root.transform
        : null;

    private FirstPersonController player;
    private Camera view;
    private NightDeath death;
    private HeroSelect heroSelect;
    private HubNetwork network;
    private CompassModel plain, dejaVu;
    private TMP_Text prompt;
    private AudioSource voice;
    private AudioClip clasp;
    private Kind chosen = Kind.None;
    private Kind showing = Kind.None;
    /// <summary>
    /// shown runs 0 to 1; turning is smoothed yaw speed in degrees per second; stride is smoothed
    /// horizontal speed mapped so 7 units per second gives 1.
    /// </summary>
    private float shown, lastYaw, turning, stride;
    private Vector3 lastPosition;
    private bool clicked;
    /// <summary>
    /// The kind last sent and the network id it was sent under; a new id forces a resend.
    /// </summary>
    private Kind told = Kind.None;
    private int toldId;

    /// <summary>
    /// Offsets in the camera's local space: LowGrip when looking ahead, ReadGrip when looking down,
    /// PocketShift added while closed.
    /// </summary>
    private static readonly Vector3 LowGrip = new Vector3(-0.110f, -0.340f, 0.250f);
    private static readonly Vector3 ReadGrip = new Vector3(-0.072f, -0.255f, 0.238f);
    private static readonly Vector3 PocketShift = new Vector3(-0.040f, -0.160f, -0.060f);

    /// <summary>
    /// Runs before the first scene loads and clears statics so they do not carry over between play
    /// sessions; removing the handler first keeps it from being subscribed twice.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Hook()
    {
        Instance = null;
        hinted = false;

        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (NetConfig.IsServer)
            return;

        FirstPersonController player = null;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            // If any Compass already exists in the scene, inactive ones included, nothing is
            // added; otherwise the first FirstPersonController found gets one.
            if (root.GetComponentInChildren<Compass>(true) != null)
                return;

            if (player == null)
                player = root.GetComponentInChildren<FirstPersonController>();
        }

        if (player != null)
            player.gameObject.AddComponent<Compass>();
    }

    private bool Dead => death != null && death.Dead;

    private bool Choosing => heroSelect != null && heroSelect.enabled;

    private bool InMaze => MazeGates.Instance != null && !MazeGates.Instance.IsInside(player.transform.position);

    private bool HandsFull => Arsenal.Drawn || player.Driving || player.Climbing;

    private void Awake()
    {
        Instance = this;

        player = GetComponent<FirstPersonController>();
        // Takes the first camera but lets a MainCamera-tagged one replace it.
        foreach (var camera in GetComponentsInChildren<Camera>(true))
            if (view == null || camera.CompareTag("MainCamera"))
                view = camera;

        death = GetComponent<NightDeath>();
        if (death == null)
            death = FindAnyObjectByType<NightDeath>();

        heroSelect = FindAnyObjectByType<HeroSelect>();
        network = FindAnyObjectByType<HubNetwork>();

        // Выключен до обвязки, включается в конце.
        enabled = false;
        // With no camera the component stays disabled, so Update and LateUpdate never run.
        if (view == null)
            return;

        plain = CompassModel.Plain(view.transform);
        dejaVu = CompassModel.DejaVu(view.transform);
        plain.Root.SetActive(false);
        dejaVu.Root.SetActive(false);

        BuildPrompt();

        clasp = Resources.Load<AudioClip>("Compass/Compass_Clasp");
        voice = view.gameObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 0f;

        // Seeding these makes the first frame's turn and stride rates zero instead of a spike.
        lastYaw = player.transform.eulerAngles.y;
        lastPosition = player.transform.position;
        enabled = true;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        if (Dead)
        {
            // Умер — открытый компас закрывается.
            chosen = Kind.None;
        }
        else if (player.enabled && !Choosing)
        {
            Choose();
        }

        Hint();
    }

    // 4 и 5 переключают, второе нажатие прячет.
    private void Choose()
    {
        Keyboard keyboard = Keyboard.current;
        Gamepad pad = Gamepad.current;

        if (keyboard != null && keyboard.digit4Key.wasPressedThisFrame)
            chosen = chosen == Kind.Plain ? Kind.None : Kind.Plain;

        if (keyboard != null && keyboard.digit5Key.wasPressedThisFrame)
            chosen = chosen == Kind.DejaVu ? Kind.None : Kind.DejaVu;

        // На джойстике крестовина вниз перебирает компасы по кругу.
        if (pad != null && pad.dpad.down.wasPressedThisFrame)
            Cycle();

        // Picking a compass cancels a hint that is still on screen.
        if (chosen != Kind.None)
            hintUntil = -1f;
    }

    // Перебор по кругу: пусто, простой, дежавю.
    public void Cycle()
    {
        if (Usable)
            chosen = (Kind)(((int)chosen + 1) % 3);
    }

    private void LateUpdate()
    {
        // Capping delta at 0.05 keeps a frame hitch from producing huge rates and jumps.
        float delta = Mathf.Min(Time.deltaTime, 0.05f);

        // Поворот тела и шаг сглаживаются: ими качается рука и дрожит стрелка.
        float yaw = player.transform.eulerAngles.y;
        // DeltaAngle handles wrap: 359 to 1 degree counts as +2, so at 60 fps the rate is about
        // 120 degrees per second, not -21480.
        float rate = delta > 0f ? Mathf.DeltaAngle(lastYaw, yaw) / delta : 0f;
        lastYaw = yaw;
        // 1 - exp(-k·delta) makes the smoothing independent of frame rate; at 60 fps the factor is
        // about 0.15.
        turning = Mathf.Lerp(turning, Mathf.Clamp(rate, -400f, 400f), 1f - Mathf.Exp(-10f * delta));

        Vector3 at = player.transform.position;
        float step = delta > 0f
            ? new Vector2(at.x - lastPosition.x, at.z - lastPosition.z).magnitude / delta : 0f;
        lastPosition = at;
        stride = Mathf.Lerp(stride, Mathf.Clamp01(step / 7f), 1f - Mathf.Exp(-8f * delta));

        // Driving, climbing, a drawn weapon or hero select lower the compass without clearing the
        // choice.
        Kind held = chosen != Kind.None && !HandsFull && !Choosing ? chosen : Kind.None;
        Tell(held);

        // A switch fades the old model out at 1/ShowSeconds per second, and only then changes
        // showing so the new one fades in; Plain to DejaVu from fully open takes 0.22 s out and
        // 0.22 s in.
        if (showing != held)
        {
            Click(false);
            shown = Mathf.MoveTowards(shown, 0f, delta / ShowSeconds);
            if (shown <= 0f)
                showing = held;
        }
        else
        {
            if (held != Kind.None)
                Click(true);
            shown = Mathf.MoveTowards(shown, held != Kind.None ? 1f : 0f, delta / ShowSeconds);
        }

        // At most one model is active, and neither while fully hidden.
        plain.Root.SetActive(showing == Kind.Plain && shown > 0f);
        dejaVu.Root.SetActive(showing == Kind.DejaVu && shown > 0f);

        if (showing == Kind.None || shown <= 0f)
            return;

        CompassModel model = showing == Kind.Plain ? plain : dejaVu;
        Hold(model.Root.transform);

        if (showing == Kind.Plain)
            model.North(stride, delta);
        else
            model.Seek(view.transform.position, stride, delta);
    }

    // Остальным отправляется, что в руках, только при смене.
    private void Tell(Kind held)
    {
        // An id of 0 means offline or no network, and nothing is sent.
        int id = network != null && network.Online ? network.LocalId : 0;
        if (id == 0 || (id == toldId && held == told))
            return;

        network.SendCompass((byte)held);
        told = held;
        toldId = id;
    }

    private void Click(bool opening)
    {
        // Plays only on a change of state, so the clasp sounds once per open or close.
        if (clicked == opening)
            return;

        clicked = opening;
        if (clasp == null)
            return;

        // Открывание выше и громче, закрывание ниже и тише.
        voice.pitch = (opening ? 1.05f : 0.88f) * Random.Range(0.97f, 1.03f);
        voice.PlayOneShot(clasp, opening ? 0.55f : 0.45f);
    }

    private void Hold(Transform root)
    {
        float pitch = player.Pitch;
        // Pitch 5 gives 0 and 38 gives 1; pitch 21.5 gives 0.5 before and after SmoothStep.
        float read = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ReadFrom, ReadAt, pitch));

        // При закрытии компас сдвигается к карману.
        float opening = 1f - (1f - shown) * (1f - shown);
        // opening eases shown out: shown 0.5 gives 0.75, leaving a quarter of PocketShift applied.
        Vector3 at = Vector3.Lerp(LowGrip, ReadGrip, read) + PocketShift * (1f - opening);

        // Поворот тела отводит компас, рука слегка покачивается.
        at.x -= turning * 0.00005f;
        at.y += Mathf.Sin(Time.time * 1.3f) * 0.0025f;

        // Rotating the offset and the tilt by the inverse pitch expresses the grip as if the
        // camera were level.
        Quaternion axis = Quaternion.Inverse(Quaternion.Euler(pitch, 0f, 0f));
        root.localPosition = axis * at;
        root.localRotation = axis * Quaternion.Euler(
            -Mathf.Lerp(10f, 30f, read) - 35f * (1f - opening),
            -12f + turning * 0.01f,
            -turning * 0.015f);
    }

    // Подсказка — одна за запуск; если компас уже в руке, она не показывается.
    private static bool hinted;

    /// <summary>
    /// A negative value keeps the prompt hidden.
    /// </summary>
    private float hintUntil = -1f;

    private void Hint()
    {
        // hinted is static, so the hint fires once per run across scenes until Hook resets it.
        if (!hinted && player.enabled && !Choosing && !Dead && InMaze)
        {
            hinted = true;
            // If a compass is already chosen, the hint is used up without showing.
            if (chosen == Kind.None)
                hintUntil = Time.time + HintSeconds;
        }

        bool show = Time.time < hintUntil && player.enabled && !Dead;
        prompt.gameObject.SetActive(show);
        if (!show)
            return;

        // Sized from the shorter screen side: at 1080 the font would be 30.24 and clamps to 26,
        // raised 194.4 pixels.
        float scale = Mathf.Min(Screen.width, Screen.height);
        prompt.fontSize = Mathf.Clamp(scale * 0.028f, 14f, 26f);
        prompt.rectTransform.anchoredPosition = new Vector2(0f, scale * 0.18f);
        // Fades out over the last 0.8 seconds.
        prompt.alpha = Mathf.Clamp01((hintUntil - Time.time) / 0.8f);
    }

    private void BuildPrompt()
    {
        GameObject root = new GameObject("CompassPrompt", typeof(Canvas));
        root.transform.SetParent(transform, false);
        Canvas canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;

        GameObject text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(root.transform, false);
        RectTransform rect = (RectTransform)text.transform;
        // Anchored at bottom centre, so anchoredPosition.y is the height above the bottom edge.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(900f, 60f);

        prompt = text.GetComponent<TextMeshProUGUI>();
        prompt.font = TMP_Settings.defaultFontAsset;
        prompt.alignment = TextAlignmentOptions.Center;
        prompt.color = new Color(0.94f, 0.89f, 0.81f, 0.92f);
        prompt.outlineWidth = 0.2f;
        prompt.outlineColor = new Color32(0, 0, 0, 160);
        prompt.raycastTarget = false;
        prompt.text = "<b>4</b>  компас   ·   <b>5</b>  компас дежавю";

        // Stays hidden until Hint activates it.
        text.SetActive(false);
    }
}
