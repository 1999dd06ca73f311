using System.Collections.Generic;
using TMPro;
using UnityEngine;

// The hub's forge. The shards the visitor has gathered circle the altar. Once
// enough are stashed, E forges them into one vortex that floats there; E again
// picks it up, and E while carrying it puts it back.
public class DejaVuForge : MonoBehaviour
{
    public static DejaVuForge Instance { get; private set; }

    // True while E would do something with a shard or the vortex, so nothing else
    // claims it. Walking past is free.
    public static bool Focused => Instance != null && Instance.focused;

    [SerializeField] private FirstPersonController player;
    [SerializeField] private Camera viewCamera;
    [SerializeField] private HubNetwork network;
    [SerializeField] private Material material;
    [SerializeField] private Material moteMaterial;
    [SerializeField] private TMP_FontAsset font;
    [SerializeField] private AudioClip forgeClip;
    [SerializeField] private AudioClip takeClip;
    [SerializeField] private float reach = 3.6f;

    private const int Shown = 12;
    private const float ForgeSeconds = 1.1f;

    private readonly List<DejaVuShard> stored = new();
    private readonly List<(Transform, Renderer, MaterialPropertyBlock)> storm = new();
    private DejaVuShard core;
    private TMP_Text prompt;
    private AudioSource voice;

    private float forging = -1f;
    private readonly List<DejaVuShard> folding = new();

    private bool focused;
    private bool wasForged;

    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly int WidthId = Shader.PropertyToID("_Width");
    private static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    private static readonly int HueId = Shader.PropertyToID("_Hue");

    private DejaVuField Field => DejaVuField.Instance;

    private void Awake()
    {
        // The last forge to wake becomes Instance.
        Instance = this;
        if (player == null) player = FindAnyObjectByType<FirstPersonController>();
        if (viewCamera == null && player != null) viewCamera = player.GetComponentInChildren<Camera>();
        if (network == null) network = FindAnyObjectByType<HubNetwork>();

        // Its own voice so the sound comes from the altar.
        voice = gameObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 0.8f;
        voice.minDistance = 3f;

        BuildStorm();
        BuildPrompt();
    }

    private void OnDestroy()
    {
        // Cleared only if no other forge has taken Instance since.
        if (Instance == this) Instance = null;
    }

    // Called by ToolHolder. Returns true if it did something.
    public bool Use()
    {
        var field = Field;
        // A negative forging means idle; while shards are still folding, E does nothing and is not
        // claimed.
        if (field == null || forging >= 0f) return false;

        if (field.HasPower)
        {
            // Put the vortex back on the altar.
            field.PutBack();
            Play(takeClip);
            return true;
        }

        if (field.Forged && field.PowerHolder == 0)
        {
            // Take the free vortex from the altar and carry it.
            if (core != null) core.Collect(player.transform);
            core = null;
            field.Forge();
            field.Flash(0.6f);
            Play(takeClip);
            return true;
        }

        if (!field.Forged && field.Stash >= DejaVuField.ForPower)
        {
            // No sound here: the forge clip plays in StartForging once Update sees Forged turn
            // true.
            field.Forge();
            return true;
        }

        return false;
    }

    private void Update()
    {
        var field = Field;
        if (field == null) return;

        // Runs once per change of Forged from false to true, whatever set it, so the fold starts
        // only then.
        if (field.Forged && !wasForged) StartForging();
        wasForged = field.Forged;

        Arrange(field);
        ShowCore(field);
        UpdatePrompt(field);
    }

    private void StartForging()
    {
        // With no orbiting shards there is nothing to fold; forging stays -1 and ShowCore can
        // place the vortex at once.
        if (stored.Count == 0) return;

        // Gather the shards into itself, then form the storm from them.
        forging = 0f;
        folding.Clear();
        // Takes up to ForPower shards from the end of the orbit; fewer if fewer are shown.
        for (int i = 0; i < DejaVuField.ForPower && stored.Count > 0; i++)
        {
            folding.Add(stored[stored.Count - 1]);
            stored.RemoveAt(stored.Count - 1);
        }
        Play(forgeClip);
    }

    private void Arrange(DejaVuField field)
    {
        // The loose shards orbit the altar, one for each stashed shard up to the
        // number shown; the ones left over are put away.
        int wanted = Mathf.Min(field.Stash, Shown);
        while (stored.Count < wanted)
            stored.Add(DejaVuShard.Create(transform, transform.position,
                new DejaVuShard.Look { size = 0.32f, motes = 3f }, material, moteMaterial, stored.Count * 0.17f));
        while (stored.Count > wanted)
        {
            var extra = stored[stored.Count - 1];
            stored.RemoveAt(stored.Count - 1);
            if (extra != null) Destroy(extra.gameObject);
        }

        float t = Time.time;
        for (int i = 0; i < stored.Count; i++)
        {
            // Shards are spaced evenly around the circle, so 4 sit a quarter turn apart, and the
            // circle turns 0.5 rad/s.
            float a = t * 0.5f + i * Mathf.PI * 2f / Mathf.Max(stored.Count, 1);
            stored[i].transform.position = transform.position
                + new Vector3(Mathf.Cos(a) * 0.55f, 0.12f * Mathf.Sin(t * 1.3f + i), Mathf.Sin(a) * 0.55f);
        }

        if (forging < 0f) return;

        forging += Time.deltaTime;
        // p runs 0 to 1 over ForgeSeconds; at 0.55 s, p is 0.5.
        float p = Mathf.Clamp01(forging / ForgeSeconds);
        for (int i = 0; i < folding.Count; i++)
        {
            if (folding[i] == null) continue;
            // Spin rises from 2 to 16 rad/s and the radius shrinks from 0.55 to 0, both with p
            // squared; at p 0.5 the radius is about 0.41 and the height 0.15.
            float a = t * (2f + 14f * p * p) + i * Mathf.PI * 2f / folding.Count;
            float r = 0.55f * (1f - p * p);
            folding[i].transform.position = transform.position
                + new Vector3(Mathf.Cos(a) * r, 0.3f * p, Mathf.Sin(a) * r);
        }

        if (p < 1f) return;

        // Fold into the core, or into the bearer if the power is already carried.
        foreach (var s in folding)
            if (s != null) s.Collect(field.HasPower ? player.transform : transform);
        folding.Clear();
        // Back to -1 here, which lets ShowCore count the vortex as free and create it.
        forging = -1f;

        if (field.HasPower) field.Flash(1f);
    }

    private void ShowCore(DejaVuField field)
    {
        // The vortex sits on the altar while it is free.
        bool free = field.Forged && field.PowerHolder == 0 && forging < 0f;

        if (free && core == null)
        {
            core = DejaVuShard.Create(transform, transform.position + Vector3.up * 0.25f,
                new DejaVuShard.Look { size = 0.55f, light = true, motes = 14f },
                material, moteMaterial, 0.4f);
        }
        else if (!free && core != null && !core.Collecting)
        {
            Destroy(core.gameObject);
            core = null;
        }

        // Three rings spin around the altar while the vortex is free there.
        float t = Time.time;
        for (int i = 0; i < storm.Count; i++)
        {
            var (tr, r, mpb) = storm[i];
            r.enabled = free;
            if (!free) continue;
            tr.position = transform.position + Vector3.up * (0.1f + i * 0.15f);
            // Rings alternate direction at 300, -390 and 480 degrees per second.
            tr.rotation = Quaternion.Euler(20f * Mathf.Sin(t + i), t * (300f + 90f * i) * (i % 2 == 0 ? 1f : -1f), 15f * i);
            // Alpha pulses between 0.6 and 1.0.
            mpb.SetFloat(AlphaId, 0.8f + 0.2f * Mathf.Sin(t * 6f + i));
            // A property block per ring keeps the shared material shared.
            r.SetPropertyBlock(mpb);
        }
    }

    // Built once, at the altar. Every client draws its own copy; none of it is synced.
    private void BuildStorm()
    {
        // Without a material the storm stays empty and ShowCore's ring loop does nothing.
        if (material == null) return;
        var ring = DejaVuShard.Ring("ForgeRing", 48);
        for (int i = 0; i < 3; i++)
        {
            var tr = new GameObject("ForgeRing").transform;
            tr.SetParent(transform, false);
            // Radii come out 0.38, 0.52 and 0.66.
            float r = 0.38f + i * 0.14f;
            tr.localScale = Vector3.one * r;
            tr.gameObject.AddComponent<MeshFilter>().sharedMesh = ring;
            var renderer = tr.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Hidden until ShowCore finds the vortex free.
            renderer.enabled = false;
            var mpb = new MaterialPropertyBlock();
            // Width is divided by the ring's scale r: 0.012 / 0.38 is about 0.032 on the inner
            // ring.
            mpb.SetFloat(WidthId, 0.012f / r);
            mpb.SetFloat(IntensityId, 3.0f);
            mpb.SetFloat(HueId, i * 0.3f);
            storm.Add((tr, renderer, mpb));
        }
    }

    private void Play(AudioClip clip)
    {
        if (clip != null) voice.PlayOneShot(clip, 0.9f);
    }

    private void UpdatePrompt(DejaVuField field)
    {
        // Aimed rather than raycast: the altar is sized to be found by walking to it.
        focused = false;
        if (player != null && player.enabled && viewCamera != null)
        {
            var cam = viewCamera.transform;
            Vector3 to = transform.position - cam.position;
            float dist = to.magnitude;
            // The cone is 12 degrees plus the angle a 0.6 radius fills: about 23 degrees at 3 m,
            // about 43 at 1 m.
            focused = dist < reach && Vector3.Angle(cam.forward, to) < 12f + Mathf.Atan2(0.6f, dist) * Mathf.Rad2Deg;
        }

        string text = null;
        if (focused)
        {
            string k = "<b>E</b>  ";
            // No prompt while shards are folding.
            if (forging >= 0f) text = null;
            else if (field.HasPower) text = k + "оставить вихрь в мастерской";
            else if (field.Forged && field.PowerHolder == 0) text = k + "забрать <color=#F07ACB>вихрь</color>";
            else if (field.Forged) text = "вихрь у " + (network != null ? network.NameOf(field.PowerHolder) ?? "другого игрока" : "другого игрока");
            else if (field.Stash >= DejaVuField.ForPower) text = k + "сплавить " + DejaVuField.ForPower + " дежавю в <color=#F07ACB>вихрь</color>";
            else text = "дежавю в мастерской: " + field.Stash + " из " + DejaVuField.ForPower;
        }

        prompt.gameObject.SetActive(text != null);
        if (text == null) return;
        // Assigned only when it changes, so the text is not rebuilt every frame.
        if (prompt.text != text) prompt.text = text;
        float s = Mathf.Min(Screen.width, Screen.height);
        // Sized from the shorter screen side: 1080 gives 34.6, clamped to 30, and 130 px up from
        // the bottom.
        prompt.fontSize = Mathf.Clamp(s * 0.032f, 15f, 30f);
        prompt.rectTransform.anchoredPosition = new Vector2(0f, s * 0.12f);
    }

    private void BuildPrompt()
    {
        var go = new GameObject("ForgePrompt", typeof(Canvas));
        go.transform.SetParent(transform, false);
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;

        var textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        textGo.transform.SetParent(go.transform, false);
        var rt = (RectTransform)textGo.transform;
        // Anchored and pivoted at bottom centre, so anchoredPosition is the height above the
        // screen's bottom edge.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.sizeDelta = new Vector2(900f, 60f);

        prompt = textGo.GetComponent<TextMeshProUGUI>();
        prompt.font = font;
        prompt.alignment = TextAlignmentOptions.Center;
        prompt.color = new Color(0.94f, 0.89f, 0.81f, 0.92f);
        prompt.outlineWidth = 0.2f;
        prompt.outlineColor = new Color32(0, 0, 0, 160);
        prompt.raycastTarget = false;

        textGo.SetActive(false);
    }
}
