/*
 * Builds an overlay canvas in code with a firewood counter near the bottom-left corner and a frost
 * vignette around the screen, and refreshes both every Update. It subscribes to
 * Firewood.Instance's Changed and Said events once the instance exists; the handlers only record
 * times and text. Update then works out visibility from wood carried, a recent change, a recent
 * quote and Cold.Frost. It fades the module and lays it out scaled to the screen. The hint line
 * shows a recent quote first, then the frost warning, then the carry hint.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Счётчик дров у левого нижнего угла. Появляется, пока игрок несёт дрова, после
/// изменения их числа, на время реплики и при сильном морозе, затем плавно гаснет.
/// Мороз дополнительно окрашивает края экрана голубым.
/// </summary>
public class WoodHud : MonoBehaviour
{
    [SerializeField] TMPro.TMP_FontAsset font;

    const float LingerSeconds = 5f;
    const float SaySeconds = 3f;
    static readonly Color Chalk = new Color(0.93f, 0.94f, 0.98f);
    static readonly Color Ice = new Color(0.72f, 0.86f, 1f);

    RectTransform root;
    CanvasGroup group;

    Image smudge;
    Image frost;
    TMPro.TMP_Text title, count, line;

    float alpha;
    float changedAt = -100;
    float saidAt = -100;
    string said;
    Firewood wood;

    void Awake() => Build();

    void Update()
    {
        // Retried every frame until Firewood.Instance is found; the handlers are attached once for
        // each instance found.
        if (wood == null)
        {
            wood = Firewood.Instance;
            if (wood != null)
            {
                wood.Changed += (_, _) => changedAt = Time.unscaledTime;
                wood.Said += text => { said = text; saidAt = Time.unscaledTime; };
            }
        }

        // Мороз показывается здесь же: голубая кромка держится, пока действует холод.
        float frost = Cold.Instance != null ? Cold.Instance.Frost : 0f;
        // Alpha reaches 0.3 at full frost, eased by SmoothStep; e.g. a frost of 0.5 gives 0.15.
        this.frost.color = new Color(Ice.r, Ice.g, Ice.b, 0.3f * Mathf.SmoothStep(0, 1, frost));
        this.frost.enabled = frost > 0.001f;

        int carried = wood != null ? wood.Carried : 0;
        bool quoting = Time.unscaledTime - saidAt < SaySeconds;
        // Shown while carrying wood, for SaySeconds after a quote, while frost is above half, or
        // for LingerSeconds after the count changes.
        bool show = carried > 0 || quoting || frost > 0.5f || Time.unscaledTime - changedAt < LingerSeconds;
        // Fades in over 0.3 s and out over 1.2 s.
        alpha = Mathf.MoveTowards(alpha, show ? 1f : 0f, Time.unscaledDeltaTime / (show ? 0.3f : 1.2f));
        group.alpha = Mathf.SmoothStep(0, 1, alpha);
        root.gameObject.SetActive(alpha > 0);
        if (alpha <= 0) return;

        float unit = Mathf.Min(Screen.width, Screen.height);
        // Radius and margin follow the shorter screen side with the same clamps as the vibe HUD,
        // so the two modules scale together.
        float r = Mathf.Clamp(unit * 0.1f, 50f, 110f);
        float margin = Mathf.Clamp(unit * 0.03f, 10f, 28f);

        // Сразу после изменения счётчик коротко вздрагивает.
        float beat = Mathf.Exp(-(Time.unscaledTime - changedAt) * 8f);
        // Anchored to the bottom-left corner; the jitter fades with beat, e.g. 0.1 s after a
        // change beat is e^-0.8 ≈ 0.45, so the shake reaches up to about 1.8% of r.
        root.anchoredPosition = new Vector2(margin + r * 0.3f, margin + r * 2.55f)
            + Random.insideUnitCircle * beat * r * 0.04f;

        title.fontSize = r * 0.42f;
        count.fontSize = r * 0.62f;
        line.fontSize = r * 0.23f;
        Place(title.rectTransform, new Vector2(0, r * 0.05f), new Vector2(r * 2.2f, r * 0.6f));
        Place(count.rectTransform, new Vector2(r * 1.55f, r * 0.08f), new Vector2(r * 2.2f, r * 0.8f));
        Place(line.rectTransform, new Vector2(0, -r * 0.42f), new Vector2(r * 5, r * 0.36f));
        Place(smudge.rectTransform, new Vector2(r * 1.5f, -r * 0.1f), new Vector2(r * 5, r * 1.9f));

        bool full = carried >= Firewood.Carry;
        title.text = "ДРОВА";
        count.text = $"{carried}<size=60%> / {Firewood.Carry}</size>";
        title.color = WithAlpha(Chalk, 0.9f);
        // The count stays orange while the load is full; otherwise it flashes orange just after a
        // change and fades back to chalk as beat decays.
        count.color = WithAlpha(Color.Lerp(Chalk, new Color(1f, 0.72f, 0.4f), full ? 1f : beat), 0.95f);

        // A recent quote takes priority over the frost warning and the carry hint.
        if (quoting)
        {
            line.text = said;
            line.color = WithAlpha(Chalk, 0.85f);
        }
        else if (frost > 0.5f)
        {
            line.text = "холодно: ноги еле идут до заката";
            line.color = WithAlpha(Ice, 0.9f);
        }
        else
        {
            line.text = carried > 0 ? "неси в очаг в хабе" : "";
            line.color = WithAlpha(Chalk, 0.7f);
        }

        smudge.color = new Color(0, 0, 0, 0.38f);
    }

    static Color WithAlpha(Color color, float a) => new(color.r, color.g, color.b, a);

    static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    void Build()
    {
        var obj = new GameObject("Wood", typeof(Canvas));
        obj.transform.SetParent(transform, false);
        var canvas = obj.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 7;

        frost = Element<Image>(obj.transform, "Frost");
        frost.sprite = UiSprites.Vignette();
        var rim = frost.rectTransform;
        rim.anchorMin = Vector2.zero;
        rim.anchorMax = Vector2.one;
        rim.offsetMin = rim.offsetMax = Vector2.zero;
        frost.enabled = false;

        var module = new GameObject("Count", typeof(RectTransform), typeof(CanvasGroup));
        module.transform.SetParent(obj.transform, false);
        root = (RectTransform)module.transform;
        root.anchorMin = root.anchorMax = Vector2.zero;
        root.sizeDelta = Vector2.zero;
        group = module.GetComponent<CanvasGroup>();
        group.interactable = group.blocksRaycasts = false;

        smudge = Element<Image>(root, "Smudge");
        smudge.sprite = UiSprites.Soft();

        title = Text("Title", TMPro.FontStyles.Normal);
        count = Text("Count", TMPro.FontStyles.Bold);
        line = Text("Line", TMPro.FontStyles.Italic);
        module.SetActive(false);
    }

    TMPro.TMP_Text Text(string name, TMPro.FontStyles style)
    {
        var text = Element<TMPro.TextMeshProUGUI>(root, name);
        // Falls back to the TextMeshPro default font when none is assigned.
        text.font = font != null ? font : TMPro.TMP_Settings.defaultFontAsset;
        text.fontStyle = style;
        text.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        // The left-middle pivot makes Place set where each text starts.
        text.rectTransform.pivot = new Vector2(0, 0.5f);
        return text;
    }

    static T Element<T>(Transform parent, string name) where T : Graphic
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(T));
        obj.transform.SetParent(parent, false);
        var rect = (RectTransform)obj.transform;
        // Children are anchored to the root's bottom-left, matching the root's own corner anchor.
        rect.anchorMin = rect.anchorMax = new Vector2(0, 0);
        var g = obj.GetComponent<T>();
        g.raycastTarget = false;
        return g;
    }
}
