using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Your hold on the body, and the way it gives. A thing that hurts you thins you
/// out and darkens the edges of your sight.
///
/// Two rates. Beside the Gates, in the lit circle between them, you are whole
/// again in seconds. Out on the black ground it takes its time. Run out of it and
/// you are dead.
/// </summary>
public class PlayerHealth : MonoBehaviour
{
    [SerializeField] private float maxHealth = 100f;

    // Linked, because this touches things other game objects own.
    [SerializeField] private NightDeath death;
    [SerializeField] private HeadBob headBob;

    /// <summary>
    /// How long you must go untouched before anything can be patched up.
    /// </summary>
    [SerializeField] private float regenDelay = 6f;
    /// <summary>
    /// What you claw back a second when left alone on the ground. Slower than
    /// `hubRegenRate`.
    /// </summary>
    [SerializeField] private float regenRate = 4f;
    /// <summary>
    /// What you recover a second beside the Gates.
    /// </summary>
    [SerializeField] private float hubRegenRate = 20f;

    [Header("Voice")]
    [SerializeField] private AudioClip[] maleHurt;
    [SerializeField] private AudioClip[] femaleHurt;
    [SerializeField] private AudioClip[] maleDying;
    [SerializeField] private AudioClip[] femaleDying;

    private float health;
    /// <summary>
    /// Starts far in the past, so the regen delay has already run out at startup.
    /// </summary>
    private float lastHurt = -999f;

    // The image falls away rather than disappearing, so a hit reads as a flinch
    // and not a blackout.
    private float flash;
    private bool wasDead;
    private Image edges;

    private AudioSource voice;
    private float nextCry;

    HubNetwork network;

    public float Health => health;
    /// <summary>
    /// Reads 0 instead of dividing when the maximum is zero.
    /// </summary>
    public float Fraction => maxHealth > 0f ? health / maxHealth : 0f;

    /// <summary>
    /// The most health you can have.
    /// </summary>
    public float Max => maxHealth;
    /// <summary>
    /// When you were last hurt.
    /// </summary>
    public float LastHurt => lastHurt;

    /// <summary>
    /// Alive only while there is health left and the death screen does not say
    /// you are gone.
    /// </summary>
    public bool Alive
    {
        get
        {
            return health > 0f && (death == null || !death.Dead);
        }
    }

    // A client in a networked game: the host decides what hurts and what heals.
    bool Online => network != null && network.Online && !network.IsServer;

    private void Awake()
    {
        health = maxHealth;
        BuildEdges();

        // A spatial blend of 0 makes the voice 2D, so cries play at the same loudness wherever the
        // listener is.
        voice = gameObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.spatialBlend = 0f;

        network = Object.FindAnyObjectByType<HubNetwork>();
    }

    // -------------------------------------------------- Voice ------------------

    bool Female
    {
        get
        {
            var look = network != null ? network.LocalLook : null;
            // Any missing link along the way falls back to the male voices.
            return look != null && look.model != null && look.model.name.Contains("Female");
        }
    }

    // A grunt on a timer, so a monster hitting you twice in a half-second does not
    // sound like you were swallowed. Dying is the one that always comes through.
    void Cry(bool dying)
    {
        var pool = dying ? (Female ? femaleDying : maleDying)
                         : (Female ? femaleHurt : maleHurt);
        // A dying cry skips the timer but still pushes it back.
        if (pool == null || pool.Length == 0 || (!dying && Time.time < nextCry)) return;
        nextCry = Time.time + 0.35f;
        voice.pitch = Random.Range(0.96f, 1.04f);
        voice.PlayOneShot(pool[Random.Range(0, pool.Length)], dying ? 1f : 0.85f);
    }

    // A monster did this, so that is what the death screen says.
    public void Hurt(float amount, Monster from, bool pounce = false)
    {
        // On a client this is ignored, and the host's report arrives through Struck. The name of
        // from is read, so it must not be null.
        if (!Alive || Online) return;
        Blow(amount, Mathf.Max(0f, health - amount), pounce, from.Info.name);
    }

    // Something in the walls did this. There is no monster to name, so the death
    // screen says what you walked into.
    public void Harm(float amount, MazeMachines.Hazard hazard)
    {
        if (!Alive || Online) return;
        Blow(amount, Mathf.Max(0f, health - amount), false, null, hazard);
    }


    // -------------------------------------------------- From the host ---------------

    /// <summary>
    /// A blow as the host reports it: how much it took, what is left, whether it
    /// was a pounce, and what dealt it. Values from 100 up name a machine in the
    /// walls; below that, a kind of monster.
    /// </summary>
    public void Struck(float amount, float left, bool pounce, byte by)
    {
        // There is no Online check here: this is the path clients take.
        if (!Alive) return;
        // Values at or above HazardBase are a hazard index offset by HazardBase.
        if (by >= MazeMachines.HazardBase)
        {
            // A machine did this, so the death screen names the machine.
            Blow(amount, left, pounce, null,
                (MazeMachines.Hazard)(by - MazeMachines.HazardBase));
            return;
        }
        Blow(amount, left, pounce, Monster.For((Monster.Kind)by).name);
    }

    // Health as the host sees it. A dead player is only brought back by a value
    // above zero.
    public void Set(float value)
    {
        // Any positive value is clamped into 0 to max, which can lift a dead player back above
        // zero.
        if (!Alive && value <= 0f) return;
        health = Mathf.Clamp(value, 0f, maxHealth);
    }

    void Blow(float amount, float left, bool pounce, string by, MazeMachines.Hazard? hazard = null)
    {
        // Health is taken from left, not reduced by amount. Amount only drives the flash and the
        // kick.
        health = left;
        // This restarts the regen delay. For example, a 25-point hit raises the flash by 0.95 and
        // kicks by 0.5, or by 1.25 on a pounce.
        lastHurt = Time.time;

        // Added to what is still showing, so blows in quick succession build up.
        flash = Mathf.Clamp01(flash + 0.45f + amount / 50f);

        // The screen lifting with the blow is what makes it land; a pounce lands
        // harder.
        if (headBob != null) headBob.Kick((0.2f + amount * 0.012f) * (pounce ? 2.5f : 1f));

        // The cry comes before the death check, so the dying cry still plays.
        Cry(health <= 0f);

        // Without a NightDeath link, health can reach zero without any death screen.
        if (health > 0f || death == null) return;

        // A machine does not have quite the sentence a monster does — there is no
        // monster in the room to be writing about — so its words come from the
        // machine itself.
        if (hazard is MazeMachines.Hazard kind)
        {
            var (headline, explanation) = MazeMachines.Death(kind);
            death.Kill(headline, explanation + "\nВсё, что было при тебе, осталось там.");
            return;
        }

        if (NightHorde.Hunting)
        {
            // Whole seconds shown as m:ss: 125 becomes 2:05.
            int total = Mathf.FloorToInt(NightHorde.Elapsed);
            death.Kill("НОЧЬ В ЛАБИРИНТЕ",
                $"Их было слишком много. Последнее, что ты видишь, — {by}.\n" +
                $"Ты продержался {total / 60}:{total % 60:00}. Всё, что было при тебе, осталось там.");
        }
        else
        {
            death.Kill("ЛАБИРИНТ НЕ ПРОЩАЕТ",
                $"Последнее, что ты видишь, — {by}.\nВсё, что было при тебе, осталось там.");
        }
    }

    private void Update()
    {
        bool dead = death != null && death.Dead;
        // When the death screen clears, the player returns at full health.
        if (wasDead && !dead)
        {
            health = maxHealth;
        }
        wasDead = dead;

        if (!dead && !Online)
        {
            // Nothing grows back while the horde is hunting.
            if (health < maxHealth && Time.time - lastHurt > regenDelay && !NightHorde.Hunting)
            {
                bool inside = MazeGates.Instance != null && MazeGates.Instance.IsInside(transform.position);
                // From 50 of 100, this takes 2.5 seconds inside the gates at 20 a second and 12.5
                // outside at 4. With no gates, the slower rate applies.
                health = Mathf.Min(maxHealth, health + (inside ? hubRegenRate : regenRate) * Time.deltaTime);
            }
        }

        // The flash falls away, and once it has gone the low-health haze takes over,
        // so the two never stack into a red that is too bright to see through.
        flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 1.6f);

        // The haze starts below 60% of max: at 30 of 100 it is 1 − 30/60 = 0.5. The pulse then
        // scales it between 0.33 and 0.57.
        float hazeLevel = dead ? 0f : Mathf.Clamp01(1f - health / (maxHealth * 0.6f));
        // Taking the larger of the two, rather than their sum, keeps alpha at or below 0.9.
        float alpha = Mathf.Max(flash * 0.9f, hazeLevel * (0.45f + 0.12f * Mathf.Sin(Time.time * 4.5f)));

        edges.color = new Color(0.55f, 0.02f, 0.02f, alpha);
        // Near-zero alpha disables the image so it is not drawn at all.
        edges.enabled = alpha > 0.005f;
    }

    // A vignette that is zero in the middle of the screen and only gets to full at
    // the corners — drawn once rather than shipped as a texture, so the game has no
    // asset that could go missing.
    void BuildEdges()
    {
        const int size = 128;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;

        var pix = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are mapped to −1..1, and dividing by √2 brings the corner distance
                // to about 1.
                float nx = (x + 0.5f) / size * 2f - 1f;
                float ny = (y + 0.5f) / size * 2f - 1f;
                float d = Mathf.Sqrt(nx * nx + ny * ny) / Mathf.Sqrt(2f);

                // Nothing until you are most of the way to a corner, then quick.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, d));
                pix[x + y * size] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(pix);
        // Passing true frees the CPU copy, so the pixels can no longer be read back.
        tex.Apply(false, true);

        var go = new GameObject("HurtEdges", typeof(Canvas));
        go.transform.SetParent(transform, false);
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 8;

        var img = new GameObject("Edges", typeof(RectTransform), typeof(Image));
        img.transform.SetParent(go.transform, false);
        var rt = (RectTransform)img.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        edges = img.GetComponent<Image>();
        edges.sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        // With raycastTarget off, the overlay never catches clicks meant for the UI beneath it.
        edges.raycastTarget = false;
        edges.enabled = false;
    }
}
