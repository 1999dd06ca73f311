using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Бумбокс. Играет с того мирового времени, которое поставил сервер, так что у всех
/// звучит одно и то же место песни; рядом с ним музыка даёт вайб (Vibe).
/// Кто его несёт, включает и выключает его ЛКМ; M глушит музыку у себя.
/// </summary>
[RequireComponent(typeof(Tool))]
public class Boombox : MonoBehaviour
{
    public static Boombox Instance { get; private set; }
    public static bool Muted { get; private set; }

    [SerializeField] float radius = 12f;
    [SerializeField] float fadeSeconds = 1.5f;
    [SerializeField] float beatsPerMinute = 96f;
    [SerializeField] AudioClip song;

    Tool tool;
    AudioSource source;
    InputAction attack;
    ToolHolder holder;
    HubNetwork network;
    double since = double.NaN;

    public bool Playing => !double.IsNaN(since);
    public float Radius => radius;
    public float FadeSeconds => fadeSeconds;

    /// <summary>Толчок музыки: 1 на каждую долю, до следующей спадает к нулю.</summary>
    public float Beat => Playing ? Mathf.Pow(1f - Mathf.Repeat((float)(DayNightCycle.ServerTime - since) * beatsPerMinute / 60f, 1f), 3f) : 0f;

    /// <summary>Откуда слышно: от того, кто несёт, иначе от самого бумбокса.</summary>
    public Vector3 SoundPosition
    {
        get
        {
            if (holder != null && holder.Carries(tool)) return holder.transform.position;
            if (tool.Holder != HubNetwork.ServerId && network != null && network.TryGetHero(tool.Holder, out var hero)) return hero.transform.position;
            return transform.position;
        }
    }

    /// <summary>Громкость у слушателя: полная рядом, к двум радиусам сходит на нет.</summary>
    public float LoudnessAt(Vector3 listener)
    {
        if (!Playing || Muted) return 0f;
        return Mathf.Clamp01(1f - (listener - SoundPosition).magnitude / (radius * 2f));
    }

    /// <summary>Играет с мирового времени <paramref name="since"/>; NaN — молчит.</summary>
    public void Sync(double since)
    {
        this.since = since;
        if (!Playing) { source.Stop(); return; }
        if (song != null) source.time = Mathf.Repeat((float)(DayNightCycle.ServerTime - since), song.length);
        source.Play();
    }

    void Awake()
    {
        Instance = this;
        tool = GetComponent<Tool>();
        var speaker = new GameObject("Speaker", typeof(AudioSource));
        speaker.transform.SetParent(transform, false);
        source = speaker.GetComponent<AudioSource>();
        source.clip = song;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.maxDistance = radius * 2f;
    }

    void Start()
    {
        holder = FindAnyObjectByType<ToolHolder>();
        network = FindAnyObjectByType<HubNetwork>();
        attack = InputSystem.actions?.FindAction("Player/Attack");
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.mKey.wasPressedThisFrame) Muted = !Muted;
        source.volume = Muted ? 0f : 1f;
        source.transform.position = SoundPosition;

        if (attack != null && attack.WasPressedThisFrame() && holder != null && holder.Thing == tool && holder.Weapon == null && !Arsenal.Drawn)
            Switch();
    }

    /// <summary>Включает или выключает; в сети время ставит сервер и присылает всем.</summary>
    void Switch()
    {
        if (network != null && network.Online)
        {
            if (Playing) network.SendStop(tool.Id); else network.SendPlay(tool.Id);
        }
        else Sync(Playing ? double.NaN : DayNightCycle.ServerTime);
    }
}
