/*
 * Builds a screen-space health bar entirely in code when the component wakes, then each LateUpdate
 * turns the player's health share into visuals. It fades the whole group in or out, sizes
 * everything from the screen's shorter side, and eases a fill toward the current health. A paler
 * trailing bar lags behind that fill, the bar shakes and flares after a hit, a heart pulses, and a
 * caption changes with the share. Build must run before the first LateUpdate, which Awake
 * guarantees.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HealthHud : MonoBehaviour
{
    [SerializeField] private TMP_FontAsset font;
    [SerializeField] private PlayerHealth health;

    private const float LingerSeconds = 2.5f;

    private const float FadeSeconds = 1.5f;

    /// <summary>
    /// Width-to-height ratio used by Layout to derive bar height; for example, a width of 420 gives
    /// a height of 420 / 5.333 = 78.75.
    /// </summary>
    private const float BarAspect = 512f / 96f;
    static readonly Color Chalk = new Color(0.93f, 0.94f, 0.98f);
    static readonly Color Blood = new Color(0.88f, 0.29f, 0.26f);

    RectTransform root;
    CanvasGroup group;
    Image smudge, heart, frame, fill, trail;
    TMP_Text thought;

    Vector2 span;   // clip fractions at 0% and 100%, from the sprite
    Vector2 home;
    /// <summary>
    /// The displayed fill and trail lag behind the real share; alpha is the unsmoothed fade level
    /// from 0 to 1.
    /// </summary>
    float shown = 1f, trailShown = 1f, alpha;
    /// <summary>
    /// changedAt starts far in the past so the linger window has already expired at startup, and
    /// lastShare starts at 1 so full health does not count as a change.
    /// </summary>
    float changedAt = -100f, lastShare = 1f, beat;

    void Awake() => Build();

    void Start()
    {
        if (health == null)
        {
            health = FindAnyObjectByType<PlayerHealth>();
        }
    }

    void LateUpdate()
    {
        if (health == null)
        {
            return;
        }
        float share = Mathf.Clamp01(health.Health / health.Max);
        if (!Mathf.Approximately(share, lastShare))
        {
            lastShare = share;
            changedAt = Time.unscaledTime;
        }

        // Visible while alive and either damaged, NightHorde.Hunting, or within 2.5 s of the last
        // health change.
        bool present = health.Alive && (share < 0.999f || NightHorde.Hunting || Time.unscaledTime - changedAt < LingerSeconds);
        alpha = Mathf.MoveTowards(alpha, present ? 1f : 0f,
            Time.unscaledDeltaTime / (present && alpha < 1f ? 0.3f : FadeSeconds));    // open fast, away slow
        group.alpha = Mathf.SmoothStep(0f, 1f, alpha);
        root.gameObject.SetActive(alpha > 0f);
        if (alpha <= 0f)
        {
            // While hidden, the displayed values snap to the real share so a reappearing bar does
            // not replay an old change.
            shown = trailShown = share;
            return;
        }

        float unit = Mathf.Min(Screen.width, Screen.height);
        // A 1920x1080 screen gives unit 1080 and r 108; r stays within 50..110.
        float r = Mathf.Clamp(unit * 0.1f, 50f, 110f);
        Layout(unit, r);

        float hurt = Time.time - health.LastHurt;

        // At 2.5 per second, a drop from full to empty takes 0.4 s.
        shown = Mathf.MoveTowards(shown, share, Time.unscaledDeltaTime * 2.5f);
        // The trail holds still for 0.7 s after a hit, then drains at 0.5 per second.
        if (hurt > 0.7f)
        {
            trailShown = Mathf.MoveTowards(trailShown, shown, Time.unscaledDeltaTime * 0.5f);
        }
        // The trail never sits below the fill, so on healing it rises together with it.
        trailShown = Mathf.Max(trailShown, shown);
        // Lerp through span maps share 0 and 1 onto the sprite's visible ends.
        fill.fillAmount = Mathf.Lerp(span.x, span.y, shown);
        trail.fillAmount = Mathf.Lerp(span.x, span.y, trailShown);

        // angry is 1 at the moment of a hit and about 0.05 half a second later.
        float angry = Mathf.Exp(-Mathf.Max(hurt, 0f) * 6f);      // ink flares, shake
        fill.color = WithAlpha(Color.Lerp(Blood, Color.white, angry * 0.75f), 0.95f);
        trail.color = WithAlpha(Chalk, 0.4f);
        frame.color = WithAlpha(Chalk, 0.9f);
        root.anchoredPosition = home + UnityEngine.Random.insideUnitCircle * angry * r * 0.08f;

        // The beat runs at 2.8 cycles per second when empty and at 1 when full.
        beat += Time.unscaledDeltaTime * Mathf.Lerp(2.8f, 1.0f, share);
        // Only the positive half of the sine counts, and the sixth power sharpens it into a brief
        // spike each cycle.
        float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(beat * Mathf.PI * 2f)), 6f);
        heart.rectTransform.localScale = Vector3.one * (1f + 0.14f * pulse * Mathf.Lerp(1.6f, 0.6f, share));
        // The heart is pure Blood at a share of 0.1875 or below and pure Chalk at 0.8125 or above.
        heart.color = WithAlpha(Color.Lerp(Blood, Chalk, Mathf.Clamp01(share * 1.6f - 0.3f)), 0.95f);

        // The caption is chosen by share thresholds 0.999, 0.6, 0.3 and 0.12, checked from the
        // top.
        thought.text = share >= 0.999f ? "ни царапины"
            : share > 0.6f ? "пара царапин"
            : share > 0.3f ? "больно…"
            : share > 0.12f ? "кровь заливает глаза…"
            : "ещё один удар — и всё";
        thought.color = WithAlpha(Chalk, 0.85f);
        smudge.color = new Color(0f, 0f, 0f, 0.4f);
    }

    void Layout(float unit, float r)
    {
        float pad = Mathf.Clamp(unit * 0.03f, 10f, 28f);
        home = new Vector2(pad + r * 0.6f, pad + r * 0.7f);
        heart.rectTransform.sizeDelta = Vector2.one * r * 1.05f;

        float w = r * 4.2f;
        Vector2 size = new Vector2(w, w / BarAspect);
        // Frame, fill and trail share one rect so they stack exactly.
        foreach (Image img in new[] { frame, fill, trail })
        {
            Place(img.rectTransform, new Vector2(r * 0.6f + w * 0.5f, r * 0.12f), size);
        }
        thought.fontSize = r * 0.23f;
        Place(thought.rectTransform, new Vector2(r * 0.75f, -r * 0.42f), new Vector2(w, r * 0.32f));
        Place(smudge.rectTransform, new Vector2(r * 2.2f, -r * 0.05f), new Vector2(r * 6.6f, r * 2.6f));
    }

    static Color WithAlpha(Color color, float a) => new Color(color.r, color.g, color.b, a);

    static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Positions are set later by Layout; all elements anchor to the bottom-left corner.
    /// </summary>
    void Build()
    {
        GameObject layer = new GameObject("Health", typeof(Canvas));
        layer.transform.SetParent(transform, false);
        Canvas canvas = layer.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 7;

        GameObject barGo = new GameObject("Bar", typeof(RectTransform), typeof(CanvasGroup));
        barGo.transform.SetParent(layer.transform, false);
        root = (RectTransform)barGo.transform;
        root.anchorMin = root.anchorMax = Vector2.zero;
        root.sizeDelta = Vector2.zero;
        group = barGo.GetComponent<CanvasGroup>();
        group.interactable = group.blocksRaycasts = false;

        // Sibling order sets draw order: smudge behind, the trail under the fill, the frame over
        // both, then the heart and the caption.
        smudge = Element<Image>(root, "Smudge");
        smudge.sprite = UiSprites.Soft();
        Sprite fillSprite = UiSprites.SketchBarFill();
        trail = Filled("Lost", fillSprite);
        fill = Filled("Left", fillSprite);
        frame = Element<Image>(root, "Frame");
        frame.sprite = UiSprites.SketchBar();
        heart = Element<Image>(root, "Heart");
        heart.sprite = UiSprites.SketchHeart();
        span = UiSprites.BarSpan;

        thought = Element<TextMeshProUGUI>(root, "Thought");
        thought.font = font;
        thought.fontStyle = FontStyles.Italic;
        thought.alignment = TextAlignmentOptions.Left;
        thought.textWrappingMode = TextWrappingModes.NoWrap;
        thought.rectTransform.pivot = new Vector2(0f, 0.5f);
        // Starts hidden; LateUpdate activates the bar once alpha rises above zero.
        barGo.SetActive(false);
    }

    Image Filled(string name, Sprite sprite)
    {
        Image image = Element<Image>(root, name);
        image.sprite = sprite;
        image.type = Image.Type.Filled;
        image.fillMethod = Image.FillMethod.Horizontal;
        // The bar fills from the left, so a lower fillAmount shortens it from the right.
        image.fillOrigin = (int)Image.OriginHorizontal.Left;
        return image;
    }

    /// <summary>
    /// Creates a child graphic anchored bottom-left with raycasts off, so the HUD never catches
    /// pointer input.
    /// </summary>
    static T Element<T>(Transform parent, string name) where T : Graphic
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
        T graphic = go.GetComponent<T>();
        graphic.raycastTarget = false;
        return graphic;
    }
}
