/*
 * Builds a screen-space overlay canvas in code and, every LateUpdate, reads Vibe, Boombox and the
 * player position to drive a speaker module in the bottom-right corner and a pink rim around the
 * screen. The module fades in while the vibe is on or its level is above zero, and fades out once
 * LingerSeconds have passed after that. Its waves fill with a smoothed loudness, and its text
 * shows run and strike bonuses scaled by level. The rim shows only while level is positive, during
 * the pulse that follows the start of playback. All timing uses unscaled time, so pausing with
 * timeScale does not stall it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Значок динамика в правом нижнем углу: включён ли вайб, насколько громко слышна
/// музыка рядом и какую прибавку к бегу и удару он даёт. Красная рамка по краю
/// экрана вспыхивает, когда музыка начинает играть, и гаснет через несколько секунд.
/// </summary>
public class VibeHud : MonoBehaviour
{
    [SerializeField] TMPro.TMP_FontAsset font;
    [SerializeField] FirstPersonController player;

    const float LingerSeconds = 1f;
    const float FadeSeconds = 1.5f;
    const float EdgeSeconds = 5f;    // сколько идёт пульс красной рамки
    const float EdgeFadeSeconds = 1f;
    const int Waves = 4;
    static readonly Color Chalk = new Color(0.93f, 0.94f, 0.98f);
    static readonly Color Pink = new Color(1f, 0.45f, 0.8f);

    RectTransform root;
    CanvasGroup group;

    Image smudge;
    readonly Image[] waves = new Image[Waves];
    /// <summary>
    /// Fill range per wave from UiSprites.WaveSpan: x is the fillAmount at zero loudness for that
    /// wave and y the amount when it is full.
    /// </summary>
    readonly Vector2[] spans = new Vector2[Waves];
    Image speaker, ghost, cross;
    Image edges;
    TMPro.TMP_Text title, run, strike, music;

    /// <summary>
    /// These timestamps start far in the past so that no pop, linger or pulse is active on the
    /// first frame.
    /// </summary>
    float changedAt = -100;
    float vibedAt = -100;
    float playedAt = -100;
    bool wasOn;
    bool wasPlaying;
    /// <summary>
    /// Visibility progress from 0 to 1, eased by SmoothStep into the group alpha.
    /// </summary>
    float alpha;
    float shownLoudness;

    void Awake() => Build();

    void Start()
    {
        // Falls back to a scene search; without a player the loudness heard at the player stays 0.
        if (player == null) player = Object.FindAnyObjectByType<FirstPersonController>();
    }

    void LateUpdate()
    {
        var vibe = Vibe.Instance;
        var box = Boombox.Instance;
        bool on = vibe != null && vibe.On;
        float level = vibe != null ? vibe.Level : 0f;
        float loudness = box != null ? box.Beat : 0f;
        float perceived = box != null && player != null ? box.LoudnessAt(player.transform.position) : 0f;

        // Дуги догоняют громкость плавно, а не скачут на каждом акценте.
        shownLoudness = Mathf.MoveTowards(shownLoudness, perceived, Time.unscaledDeltaTime * 1.5f);

        if (on != wasOn) { wasOn = on; changedAt = Time.unscaledTime; }
        // Refreshing vibedAt every frame while active keeps the module up; once both are off it
        // stays for LingerSeconds before fading.
        if (on || level > 0) vibedAt = Time.unscaledTime;

        bool playing = box != null && box.Playing;
        // Reacts only to the moment playback starts, so the rim pulse restarts each time music
        // begins instead of staying lit.
        if (playing && !wasPlaying) playedAt = Time.unscaledTime;
        wasPlaying = playing;

        // Красная рамка горит первые секунды после того, как музыка заиграла,
        // и гаснет за секунду.
        float pulse = 1 - Mathf.Clamp01((Time.unscaledTime - playedAt - EdgeSeconds) / EdgeFadeSeconds);

        float target = Time.unscaledTime - vibedAt < LingerSeconds ? 1f : 0f;
        // Each step is deltaTime divided by a duration, so the module fades in over 0.3 s and out
        // over FadeSeconds.
        alpha = Mathf.MoveTowards(alpha, target, Time.unscaledDeltaTime / (target > alpha ? 0.3f : FadeSeconds));
        group.alpha = Mathf.SmoothStep(0, 1, alpha);
        // Deactivating at zero alpha stops the module drawing; the rim settings below still run.
        root.gameObject.SetActive(alpha > 0);

        edges.enabled = level > 0 && pulse > 0;
        // Example: level 1, pulse 1 and a beat of 0.5 give an alpha of 0.1 × 0.65 = 0.065.
        edges.color = WithAlpha(Pink, 0.1f * level * pulse * (0.3f + 0.7f * loudness));
        // Layout and colours are skipped while the module is hidden.
        if (alpha <= 0) return;

        float unit = Mathf.Min(Screen.width, Screen.height);
        // The icon radius is 10% of the shorter screen side, clamped to 50–110 px; e.g. a height
        // of 1080 gives 108.
        float r = Mathf.Clamp(unit * 0.1f, 50f, 110f);

        Layout(unit, r);

        speaker.color = WithAlpha(Chalk, 0.9f);
        speaker.rectTransform.localScale = Vector3.one * (1f + 0.07f * loudness);
        ghost.color = WithAlpha(Chalk, 0.22f);

        Color wave = on ? Pink : Chalk;
        for (int i = 0; i < Waves; i++)
        {
            // Each wave covers a quarter of the loudness range: at 0.6, waves 0 and 1 are full,
            // wave 2 is 40% filled and wave 3 is empty.
            float fill = Mathf.Clamp01(shownLoudness * Waves - i);
            waves[i].fillAmount = Mathf.Lerp(spans[i].x, spans[i].y, fill);
            waves[i].color = WithAlpha(Color.Lerp(wave, Color.white, loudness * 0.35f), on ? 0.95f : 0.7f);
        }

        cross.enabled = Boombox.Muted;
        cross.color = WithAlpha(Pink, 0.95f);

        // The bonus is a fraction scaled by level, e.g. a RunBonus of 0.2 at level 0.5 shows +10%.
        int plus = Mathf.RoundToInt((vibe != null ? vibe.RunBonus : 0) * level * 100f);
        int swing = Mathf.RoundToInt((vibe != null ? vibe.StrikeBonus : 0) * level * 100f);
        title.text = on ? "+ВАЙБ" : "−ВАЙБ";
        title.color = on ? Pink : WithAlpha(Chalk, 0.9f);
        // The title grows by 25% when on changes, and the extra size decays exponentially to about
        // a tenth after a third of a second.
        title.rectTransform.localScale = Vector3.one * (1f + 0.25f * Mathf.Exp(-(Time.unscaledTime - changedAt) * 7f));

        bool reading = level > 0.01f;
        // With no bonus to show, the line asks the player to come closer if music reaches them,
        // and otherwise says running and striking are normal.
        run.text = reading ? $"бег +{plus}%" : perceived > 0 ? "подойди ближе" : "бег и удар как обычно";
        strike.text = reading ? $"удар +{swing}%" : "";
        run.color = strike.color = WithAlpha(Chalk, 0.92f);

        music.text = Boombox.Muted ? "<b>M</b>  включить музыку" : "<b>M</b>  выключить музыку";
        music.color = WithAlpha(Chalk, 0.6f);

        smudge.color = new Color(0f, 0f, 0f, 0.4f);
    }

    void Layout(float unit, float r)
    {
        float margin = Mathf.Clamp(unit * 0.03f, 10f, 28f);
        // The root is anchored to the bottom-right corner, so these offsets move the icon centre
        // inward by the margin plus the radius.
        root.anchoredPosition = new Vector2(-margin - r, margin + r);
        foreach (var image in new[] { speaker, ghost, cross })
            image.rectTransform.sizeDelta = Vector2.one * (2 * r);
        foreach (var w in waves) w.rectTransform.sizeDelta = Vector2.one * (2 * r);

        title.fontSize = r * 0.42f;
        // Text sits to the left of the icon with a right-edge pivot, so each x is where the text
        // ends.
        Place(title.rectTransform, new Vector2(-r * 1.05f, r * 0.42f), new Vector2(r * 4f, r * 0.5f));
        run.fontSize = strike.fontSize = r * 0.24f;
        Place(run.rectTransform, new Vector2(-r * 1.05f, r * 0.02f), new Vector2(r * 4f, r * 0.3f));
        Place(strike.rectTransform, new Vector2(-r * 1.05f, -r * 0.28f), new Vector2(r * 4f, r * 0.3f));
        music.fontSize = r * 0.17f;
        Place(music.rectTransform, new Vector2(-r * 1.05f, -r * 0.68f), new Vector2(r * 4f, r * 0.25f));
        Place(smudge.rectTransform, new Vector2(-r * 1.4f, 0), new Vector2(r * 6.2f, r * 3.2f));
    }

    static Color WithAlpha(Color color, float a)
    {
        return new Color(color.r, color.g, color.b, a);
    }

    static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    void Build()
    {
        var obj = new GameObject("Vibe", typeof(Canvas));
        obj.transform.SetParent(transform, false);
        var canvas = obj.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 7;

        // Рамка растянута на весь холст: якоря держат её по краям при любом размере окна.
        edges = Element<Image>(obj.transform, "Edges");
        edges.sprite = UiSprites.Vignette();
        var rim = edges.rectTransform;
        rim.anchorMin = Vector2.zero;
        rim.anchorMax = Vector2.one;
        // Zero offsets with full-stretch anchors make the rim cover the canvas exactly.
        rim.offsetMax = rim.offsetMin = Vector2.zero;
        edges.enabled = false;

        var module = new GameObject("Speaker", typeof(RectTransform), typeof(CanvasGroup));
        module.transform.SetParent(obj.transform, false);
        root = (RectTransform)module.transform;
        root.anchorMin = root.anchorMax = new Vector2(1, 0);
        root.sizeDelta = Vector2.zero;
        group = module.GetComponent<CanvasGroup>();
        // The module never takes input or blocks clicks.
        group.interactable = group.blocksRaycasts = false;

        smudge = Element<Image>(root, "Smudge");
        smudge.sprite = UiSprites.Soft();

        ghost = Element<Image>(root, "Waves");
        // Created before the wave images, so it draws behind them.
        ghost.sprite = UiSprites.SketchWaves(-1);
        for (int i = 0; i < Waves; i++)
        {
            waves[i] = Element<Image>(root, "Wave" + i);
            waves[i].sprite = UiSprites.SketchWaves(i);
            // A vertical fill from origin 0 (bottom) lets fillAmount reveal each wave from the
            // bottom up.
            waves[i].type = Image.Type.Filled;
            waves[i].fillMethod = Image.FillMethod.Vertical;
            waves[i].fillOrigin = 0;
            spans[i] = UiSprites.WaveSpan(i);
        }

        speaker = Element<Image>(root, "Icon");
        speaker.sprite = UiSprites.SketchSpeaker();
        cross = Element<Image>(root, "Muted");
        cross.sprite = UiSprites.SketchCross();

        title = Text("Title", TMPro.FontStyles.Bold | TMPro.FontStyles.Italic);
        title.characterSpacing = 4;
        run = Text("Run", TMPro.FontStyles.Italic);
        strike = Text("Strike", TMPro.FontStyles.Italic);
        music = Text("Music", TMPro.FontStyles.Italic);
        // Starts inactive; LateUpdate activates it once alpha rises above zero.
        module.SetActive(false);
    }

    TMPro.TMP_Text Text(string name, TMPro.FontStyles style)
    {
        var text = Element<TMPro.TextMeshProUGUI>(root, name);
        text.font = font;
        text.fontStyle = style;
        text.alignment = TMPro.TextAlignmentOptions.MidlineRight;
        text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        text.rectTransform.pivot = new Vector2(1, 0.5f);
        return text;
    }

    static T Element<T>(Transform parent, string name) where T : Graphic
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(T));
        obj.transform.SetParent(parent, false);
        var rect = (RectTransform)obj.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        var g = obj.GetComponent<T>();
        // Turning off raycasts stops these graphics from catching pointer events.
        g.raycastTarget = false;
        return g;
    }
}
