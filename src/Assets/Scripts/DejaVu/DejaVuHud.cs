/*
 * Builds a screen-space overlay HUD in code and redraws it every frame from the state of
 * DejaVuField and Whirlwind: a top-left column with six cells, a count line and the whirlwind
 * rows, plus a short centred "punch" banner for pickups and stores. Awake builds every element
 * once, LateUpdate subscribes to the current field, fades the column and places everything by
 * hand, and the field's Picked and Stored events trigger the banner. All timing uses unscaled
 * time, so the HUD keeps animating when the game's time scale changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DejaVuHud : MonoBehaviour
{
    [SerializeField] private TMP_FontAsset font;
    [SerializeField] private FirstPersonController player;

    /// <summary>
    /// Number of cells in the row; it also serves as the stash target shown in the count and the
    /// banner.
    /// </summary>
    private const int Cells = 6;
    private const float LingerSeconds = 6f;
    private const float PunchSeconds = 2.2f;

    private readonly Image[] cells = new Image[Cells];
    private RectTransform root;
    private RectTransform punchRoot;
    private CanvasGroup group;
    private CanvasGroup punchGroup;
    private Image smudge;
    private Image spiral;
    private Image ready;
    private Image punchSmudge;
    private TMP_Text title;
    private TMP_Text count;
    private TMP_Text powerTitle;
    private TMP_Text powerHint;
    private TMP_Text punchTitle;
    private TMP_Text punchBody;
    private float alpha;
    /// <summary>
    /// Timestamps start at -100 so the linger window and the banner envelope are already over on
    /// the first frame.
    /// </summary>
    private float changedAt = -100f;
    private float punchAt = -100f;
    /// <summary>
    /// End time of the one-off ScreenMessage; -1 means no message is pending.
    /// </summary>
    private float messageUntil = -1f;
    /// <summary>
    /// Running total of stores that arrived within 1.5 s of each other, shown as one banner.
    /// </summary>
    private int stored;
    private float storedAt = -100f;
    private bool hadPower;
    private DejaVuField field;

    private static readonly Color Chalk = new Color(0.93f, 0.94f, 0.98f);
    private static readonly Color Pink = new Color(1f, 0.45f, 0.80f);

    private void Awake()
    {
        Build();
    }

    private void Start()
    {
        if (player == null)
        {
            player = FindAnyObjectByType<FirstPersonController>();
        }
    }

    /// <summary>
    /// Subscribes to DejaVuField.Instance whenever it differs from the cached field, so a field
    /// created after this HUD is picked up on a later frame. It returns early while no field
    /// exists.
    /// </summary>
    private void Hook()
    {
        if (field == DejaVuField.Instance)
            return;
        field = DejaVuField.Instance;
        if (field == null)
            return;
        field.Picked += carried =>
        {
            changedAt = Time.unscaledTime;
            if (carried <= 0)
                return;
            Punch("ДЕЖАВЮ", carried == 1
                ? "одно с собой · неси в хаб"
                : $"{carried} с собой · неси в хаб");
        };
        field.Stored += n =>
        {
            changedAt = Time.unscaledTime;
            // Stores that arrive less than 1.5 s apart add up. For example, 2 stored at t=10 and 3
            // at t=11 show "+5", while 1 more at t=13 shows "+1".
            stored = Time.unscaledTime - storedAt < 1.5f ? stored + n : n;
            storedAt = Time.unscaledTime;
            int stash = field.Stash;
            // Once the stash reaches the cell count and nothing is forged yet, the body text
            // switches to the longer hint. Otherwise it shows the stash capped at 6, so 8 reads as
            // "6 из 6".
            Punch($"+{stored} В МАСТЕРСКОЙ",
                stash >= Cells && !field.Forged
                    ? $"{stash} из {Cells} · в мастерской можно сделать вихрь"
                    : $"{Mathf.Min(stash, Cells)} из {Cells}");
        };
    }

    private void LateUpdate()
    {
        Hook();
        float now = Time.unscaledTime;
        bool has = field != null && field.HasPower;

        // First sight of the power — say what it is, once.
        if (has && !hadPower)
        {
            changedAt = now;
            if (ScreenMessage.Instance != null)
            {
                ScreenMessage.Instance.Show("ВИХРЬ",
                    "Держи ПКМ — враги вокруг закрутятся.\nОтпусти — они полетят, куда ты смотришь, и размажутся о стену.",
                    true);
                messageUntil = now + 6.5f;
            }
        }
        hadPower = has;
        if (messageUntil > 0f && now > messageUntil)
        {
            messageUntil = -1f;
            ScreenMessage.Instance?.Hide();
        }

        bool insideMaze = player != null && MazeGates.Instance != null
                          && !MazeGates.Instance.IsInside(player.transform.position);
        bool visible = field != null && (field.Carried > 0 || has || insideMaze || now - changedAt < LingerSeconds);
        // Fades in at 1/0.3 per second (0.3 s to full) and out at 1/1.5 per second (1.5 s to
        // zero). SmoothStep then eases the linear value.
        alpha = Mathf.MoveTowards(alpha, visible ? 1f : 0f, Time.unscaledDeltaTime / (visible ? 0.3f : 1.5f));
        group.alpha = Mathf.SmoothStep(0f, 1f, alpha);
        // Deactivates the column once fully faded, so Draw and its layout work are skipped.
        root.gameObject.SetActive(alpha > 0f);

        // The shorter screen side sizes everything. At 1920x1080 this is 1080, giving a 48.6 px
        // cell and a 28 px margin after clamping.
        float unit = Mathf.Min(Screen.width, Screen.height);
        if (alpha > 0f)
            Draw(unit, has);
        DrawPunch(unit);
    }

    private void Draw(float unit, bool has)
    {
        // Clamped so the cells stay readable on small screens and don't grow past 50 px on large
        // ones.
        float cell = Mathf.Clamp(unit * 0.045f, 22f, 50f);
        float margin = Mathf.Clamp(unit * 0.03f, 10f, 28f);
        root.anchoredPosition = new Vector2(margin, -margin);
        float now = Time.unscaledTime;
        int stash = field.Stash;
        int carried = field.Carried;

        // The cells read together: the shimmering ones are stored, the pulsing pink
        // ones are carried, the pale ones are empty.
        title.text = "ДЕЖАВЮ";
        title.fontSize = cell * 0.72f;
        title.color = DejaVuShard.Iridescence(now * 0.15f);
        Place(title.rectTransform, new Vector2(0f, 0f), new Vector2(cell * 8f, cell * 0.9f));

        // One row at a fixed pitch, left to right from zero.
        float pitch = cell * 1.2f;
        for (int i = 0; i < Cells; i++)
        {
            Image cellImage = cells[i];
            Place(cellImage.rectTransform, new Vector2(i * pitch, -cell * 0.95f), Vector2.one * cell * 1.15f);
            // Stored cells fill from the left, then carried cells continue after them. With stash
            // 2 and carried 3, cells 0–1 shimmer, 2–4 pulse pink and 5 stays pale. With a stash of
            // 6 or more, every cell shimmers.
            if (i < stash)
                cellImage.color = WithAlpha(DejaVuShard.Iridescence(now * 0.15f + i * 0.12f), 0.95f);
            else if (i < stash + carried)
                cellImage.color = WithAlpha(Pink, 0.55f + 0.4f * Mathf.Sin(now * 5f + i));
            else
                cellImage.color = WithAlpha(Chalk, 0.28f);
        }

        count.fontSize = cell * 0.42f;
        count.color = WithAlpha(Chalk, 0.9f);
        count.text = (carried > 0 ? $"с собой {carried} · " : "")
                     + $"в мастерской {stash}"
                     + (field.Forged ? "" : $" из {Cells}");
        Place(count.rectTransform, new Vector2(0f, -cell * 2.2f), new Vector2(cell * 10f, cell * 0.6f));

        // The whirlwind gets its own rows below, and only while there is one.
        var gather = Whirlwind.Instance;
        foreach (var graphic in new Graphic[] { spiral, ready, powerTitle, powerHint })
            graphic.enabled = has;
        // Height of the column for the backing smear, extended to 4.6 cells when the whirlwind
        // rows are shown.
        float block = cell * 2.7f;
        if (has)
        {
            float spin = gather != null ? gather.Gathered : 0f;
            Vector2 icon = new Vector2(cell * 0.8f, -cell * 3.65f);
            Place(spiral.rectTransform, icon, Vector2.one * cell * 1.45f);
            // Spins at 40°/s when nothing is gathered, rising to 940°/s at Gathered = 1.
            spiral.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -now * (40f + 900f * spin));
            spiral.color = Color.Lerp(WithAlpha(Chalk, 0.9f), DejaVuShard.Iridescence(now * 0.4f), spin);
            Place(ready.rectTransform, icon, Vector2.one * cell * 1.75f);
            // Without a Whirlwind instance the charge ring is drawn full.
            ready.fillAmount = gather != null ? gather.Ready : 1f;
            ready.color = WithAlpha(gather != null && gather.Ready >= 1f ? Pink : Chalk, 0.75f);

            powerTitle.fontSize = cell * 0.6f;
            powerTitle.color = Color.Lerp(Pink, Color.white, spin * 0.5f);
            powerTitle.text = gather != null && gather.Spinning
                ? $"ВИХРЬ · {gather.Holding}"
                : "ВИХРЬ";
            Place(powerTitle.rectTransform, new Vector2(cell * 1.9f, -cell * 2.95f), new Vector2(cell * 8f, cell * 0.8f));
            powerHint.fontSize = cell * 0.36f;
            powerHint.color = WithAlpha(Chalk, 0.75f);
            powerHint.text = "держи <b>ПКМ</b> · отпусти — бросок";
            Place(powerHint.rectTransform, new Vector2(cell * 1.9f, -cell * 3.7f), new Vector2(cell * 10f, cell * 0.6f));
            block = cell * 4.6f;
        }

        // A rough ink smear behind the whole column, so the characters read against
        // the arena walls without a rectangle around it.
        Place(smudge.rectTransform, new Vector2(-cell * 0.8f, cell * 0.5f),
            new Vector2(cell * 10f, block + cell * 1.4f));
        smudge.color = new Color(0f, 0f, 0f, 0.4f);
    }

    /// <summary>
    /// Restarts the banner envelope from zero and replaces its text. DrawPunch does the rest on the
    /// next LateUpdate.
    /// </summary>
    private void Punch(string head, string body)
    {
        punchAt = Time.unscaledTime;
        punchTitle.text = head;
        punchBody.text = body;
    }

    private void DrawPunch(float unit)
    {
        float age = Time.unscaledTime - punchAt;
        // Ramps in over 0.12 s and out over the last 0.6 s of the 2.2 s life. For example, age
        // 0.06 gives 0.5, age 1.0 gives 1 and age 1.9 gives 0.5.
        float strength = age < PunchSeconds
            ? Mathf.Clamp01(age / 0.12f) * Mathf.Clamp01((PunchSeconds - age) / 0.6f)
            : 0f;
        punchGroup.alpha = strength;
        punchRoot.gameObject.SetActive(strength > 0f);
        if (strength <= 0f)
            return;

        punchRoot.anchoredPosition = new Vector2(0f, unit * 0.22f);
        // Starts at 1.35x and decays quickly, reaching about 1.04x after 0.25 s.
        punchRoot.localScale = Vector3.one * (1f + 0.35f * Mathf.Exp(-age * 9f));
        punchTitle.fontSize = unit * 0.07f;
        punchTitle.color = DejaVuShard.Iridescence(Time.unscaledTime * 0.3f);
        Place(punchTitle.rectTransform, new Vector2(0f, unit * 0.03f), new Vector2(unit * 1.6f, unit * 0.09f));
        punchBody.fontSize = unit * 0.032f;
        punchBody.color = WithAlpha(Chalk, 0.95f);
        Place(punchBody.rectTransform, new Vector2(0f, -unit * 0.035f), new Vector2(unit * 1.6f, unit * 0.05f));
        Place(punchSmudge.rectTransform, Vector2.zero, new Vector2(unit * 1.1f, unit * 0.2f));
        punchSmudge.color = new Color(0f, 0f, 0f, 0.35f);
    }

    private static Color WithAlpha(Color color, float a)
    {
        return new Color(color.r, color.g, color.b, a);
    }

    private static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Must run before the first LateUpdate, since every layout method dereferences the elements it
    /// creates.
    /// </summary>
    private void Build()
    {
        GameObject canvasObject = new GameObject("DejaVu", typeof(Canvas));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 7 decides which overlay canvases this HUD draws above or below.
        canvas.sortingOrder = 7;

        GameObject corner = new GameObject("Corner", typeof(RectTransform), typeof(CanvasGroup));
        corner.transform.SetParent(canvasObject.transform, false);
        root = (RectTransform)corner.transform;
        // A zero-size rect anchored at the top-left corner. Children anchored at its centre are
        // positioned as offsets from that corner.
        root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
        root.sizeDelta = Vector2.zero;
        group = corner.GetComponent<CanvasGroup>();
        // Together with raycastTarget off on each element, this keeps the HUD from catching
        // pointer input.
        group.interactable = group.blocksRaycasts = false;

        // Created first so it renders behind every later sibling.
        smudge = Element<Image>(root, "Smudge", new Vector2(0f, 1f));
        smudge.sprite = UiSprites.Soft();

        title = Text(root, "Title", FontStyles.Bold | FontStyles.Italic, TextAlignmentOptions.TopLeft, new Vector2(0f, 1f));
        title.characterSpacing = 4f;

        Sprite cellSprite = UiSprites.SketchDejaVu();
        for (int i = 0; i < Cells; i++)
        {
            cells[i] = Element<Image>(root, $"Cell{i}", new Vector2(0f, 1f));
            cells[i].sprite = cellSprite;
        }

        count = Text(root, "Count", FontStyles.Italic, TextAlignmentOptions.TopLeft, new Vector2(0f, 1f));

        // The whirlwind's charge and its hint, under the cells: what you would hold,
        // and what releasing it does. Drawn only while the power is held.
        ready = Element<Image>(root, "Ready", new Vector2(0.5f, 0.5f));
        ready.sprite = UiSprites.Circle(0.1f);
        ready.type = Image.Type.Filled;
        ready.fillMethod = Image.FillMethod.Radial360;
        ready.fillOrigin = (int)Image.Origin360.Top;
        spiral = Element<Image>(root, "Spiral", new Vector2(0.5f, 0.5f));
        spiral.sprite = UiSprites.SketchSpiral();

        powerTitle = Text(root, "Power", FontStyles.Bold | FontStyles.Italic, TextAlignmentOptions.TopLeft, new Vector2(0f, 1f));
        powerTitle.characterSpacing = 3f;
        powerHint = Text(root, "Hint", FontStyles.Italic, TextAlignmentOptions.TopLeft, new Vector2(0f, 1f));
        // Both roots start inactive; LateUpdate activates them once their alpha or strength rises
        // above zero.
        corner.SetActive(false);

        // The moment's own line, above the middle of the screen.
        GameObject punch = new GameObject("Punch", typeof(RectTransform), typeof(CanvasGroup));
        punch.transform.SetParent(canvasObject.transform, false);
        punchRoot = (RectTransform)punch.transform;
        punchRoot.anchorMin = punchRoot.anchorMax = new Vector2(0.5f, 0.5f);
        punchRoot.sizeDelta = Vector2.zero;
        punchGroup = punch.GetComponent<CanvasGroup>();
        punchGroup.interactable = punchGroup.blocksRaycasts = false;

        punchSmudge = Element<Image>(punchRoot, "Smudge", new Vector2(0.5f, 0.5f));
        punchSmudge.sprite = UiSprites.Soft();
        punchTitle = Text(punchRoot, "Title", FontStyles.Bold | FontStyles.Italic, TextAlignmentOptions.Center,
            new Vector2(0.5f, 0.5f));
        punchTitle.characterSpacing = 8f;
        punchBody = Text(punchRoot, "Body", FontStyles.Italic, TextAlignmentOptions.Center,
            new Vector2(0.5f, 0.5f));

        punch.SetActive(false);
    }

    private TMP_Text Text(Transform parent, string name, FontStyles style, TextAlignmentOptions alignment, Vector2 pivot)
    {
        TextMeshProUGUI text = Element<TextMeshProUGUI>(parent, name, pivot);
        text.font = font;
        text.fontStyle = style;
        text.alignment = alignment;
        // No wrapping, so long strings run past the narrow rects set by Place instead of breaking
        // onto new lines.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return text;
    }

    /// <summary>
    /// Anchors sit at the parent's centre; with the zero-size roots that is the root's own point,
    /// so Place positions are plain pixel offsets from it.
    /// </summary>
    private static T Element<T>(Transform parent, string name, Vector2 pivot) where T : Graphic
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = pivot;
        T graphic = go.GetComponent<T>();
        graphic.raycastTarget = false;
        return graphic;
    }
}
