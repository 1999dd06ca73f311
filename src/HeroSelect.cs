/*
 * Builds its own overlay canvas in Awake and ties it to the component's enabled state. While
 * enabled, the canvas shows and the player controller is off. Update reads keys and repaints the
 * list every frame. Pick stores the name under a per-profile key, then either grants the hero at
 * once or waits for HubNetwork's HeroGranted or HeroRefused event. Granted sets Hero.Local and
 * disables the component, which closes the overlay through OnDisable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Выбор героя. Пока включён, поверх всего открыт список героев, а игрок стоит на месте.
/// Q и E ведут по списку, R даёт другое имя, Enter или пробел берут героя.
/// Героя берут у сервера: он даёт его или говорит, у кого он уже; без сети герой даётся сразу.
/// Получен герой — выбор закрывается.
/// </summary>
public class HeroSelect : MonoBehaviour
{
    [SerializeField] TMP_FontAsset font;

    /// <summary>
    /// Rename redraws until the name changes, so this list needs at least two different names.
    /// </summary>
    static readonly string[] Names =
        { "Бродяга", "Следопыт", "Ворон", "Лис", "Сыч", "Барсук", "Филин", "Рысь", "Куница", "Щегол", "Сойка", "Ёж" };
    static readonly Color Chalk = new Color(0.93f, 0.94f, 0.98f);
    static readonly Color Ember = new Color(1f, 0.72f, 0.4f);

    HubNetwork network;
    FirstPersonController player;
    Canvas canvas;
    TMP_Text heading, list, footer, status;
    /// <summary>
    /// An index into Hero.All, kept in range by the modular steps in Update.
    /// </summary>
    int current;
    string playerName;
    /// <summary>
    /// The last reason shown. The status text is rewritten only when the reason changes, so
    /// "waiting" and refusal messages otherwise stay.
    /// </summary>
    string refusal;

    // Имя помнится для каждого профиля, как арсенал.
    static string NameKey => "name" + (NetConfig.AccountProfile is { Length: > 0 } profile ? "." + profile : "");

    void Awake()
    {
        // Build runs first because OnEnable, which follows Awake, uses the canvas.
        Build();
        network = FindAnyObjectByType<HubNetwork>();
        player = FindAnyObjectByType<FirstPersonController>();
        playerName = PlayerPrefs.GetString(NameKey, "");
        // Without a saved name a random one is drawn; it is stored only when a hero is picked.
        if (playerName.Length == 0) Rename();
        if (network != null)
        {
            // Subscribed in Awake rather than OnEnable, so a reply still arrives after the
            // component disables itself. OnDestroy removes both handlers.
            network.HeroGranted += Granted;
            network.HeroRefused += Refused;
        }
    }

    void OnDestroy()
    {
        if (network == null) return;
        network.HeroGranted -= Granted;
        network.HeroRefused -= Refused;
    }

    void OnEnable()
    {
        canvas.enabled = true;
        if (player != null) player.enabled = false;
    }

    void OnDisable()
    {
        canvas.enabled = false;
        if (player != null) player.enabled = true;
    }

    void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            // Adding Length keeps the remainder from going negative. With four heroes and current
            // at 0, Q gives (0 + 4 − 1) % 4 = 3.
            if (keyboard.qKey.wasPressedThisFrame) current = (current + Hero.All.Length - 1) % Hero.All.Length;
            if (keyboard.eKey.wasPressedThisFrame) current = (current + 1) % Hero.All.Length;
            if (keyboard.rKey.wasPressedThisFrame) Rename();
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame) Pick(current);
        }
        Paint();
    }

    /// <summary>Другое имя из списка.</summary>
    public void Rename()
    {
        // Starting from an empty name, any draw differs, so the loop runs once.
        string was = playerName;
        while (playerName == was) playerName = Names[Random.Range(0, Names.Length)];
    }

    /// <summary>Берёт героя под текущим именем: без сети сразу, в сети — когда сервер согласится.</summary>
    public void Pick(int hero)
    {
        current = hero;
        PlayerPrefs.SetString(NameKey, playerName);
        status.text = "ждём ответа…";
        // When ClaimHero returns true the hero is granted here. Otherwise the grant or refusal
        // comes later through the events.
        if (network == null || network.ClaimHero(hero, playerName)) Granted(hero);
    }

    void Granted(int hero)
    {
        // Disabling triggers OnDisable, which hides the canvas and gives control back to the
        // player.
        Hero.Local = Hero.Get(hero);
        enabled = false;
    }

    void Refused(int hero, string holder)
    {
        status.text = $"«{Hero.All[hero].title}» уже у игрока {holder}. Выбери другого.";
    }

    void Paint()
    {
        // Sizes scale with the shorter screen side. At 1920×1080 the heading is 54 and the other
        // texts are about 30.2.
        float unit = Mathf.Min(Screen.width, Screen.height);
        heading.fontSize = unit * 0.05f;
        list.fontSize = footer.fontSize = status.fontSize = unit * 0.028f;

        var text = new System.Text.StringBuilder();
        string holder = null;
        for (int i = 0; i < Hero.All.Length; i++)
        {
            Hero hero = Hero.All[i];
            // holder is read only when taken is true.
            bool taken = network != null && network.IsTaken(i, out holder);
            // Выбранный горит, занятые другими тускнеют.
            text.Append(i == current ? "<color=#FFB866>▸ " : taken ? "<color=#8C8F99>" : "<color=#EDF0FA>")
                .Append($"<b>{hero.title}</b> — {hero.knack}{(taken ? $"  <i>(у игрока {holder})</i>" : "")}\n")
                .Append($"<size=75%>{hero.about}</size></color>\n\n");
        }
        list.text = text.ToString();
        // Пока сервер не пускает, внизу сказано почему; пустили — надпись уходит.
        string reason = network == null || network.Refusal == null ? null
            : network.Full ? "Мир полон. Ждём, когда освободится место…" : network.Refusal;
        if (reason != refusal) status.text = (refusal = reason) ?? "";
        footer.text = $"Имя: <b>{playerName}</b>   ·   <b>Q</b>/<b>E</b> выбор   ·   <b>R</b> другое имя   ·   <b>Enter</b> в путь";
    }

    void Build()
    {
        var root = new GameObject("HeroSelect", typeof(Canvas));
        root.transform.SetParent(transform, false);
        canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 20 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 20;

        var shade = Element<Image>(root.transform, "Shade", Vector2.zero, Vector2.one);
        shade.color = new Color(0f, 0f, 0f, 0.75f);

        heading = Text(root.transform, "Heading", new Vector2(0.1f, 0.85f), new Vector2(0.9f, 0.95f));
        heading.text = "ВЫБЕРИ ГЕРОЯ";
        list = Text(root.transform, "Heroes", new Vector2(0.2f, 0.2f), new Vector2(0.8f, 0.84f));
        list.alignment = TextAlignmentOptions.MidlineLeft;
        footer = Text(root.transform, "Footer", new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.17f));
        status = Text(root.transform, "Status", new Vector2(0.1f, 0.04f), new Vector2(0.9f, 0.1f));
        status.color = Ember;
    }

    TMP_Text Text(Transform parent, string name, Vector2 min, Vector2 max)
    {
        var text = Element<TextMeshProUGUI>(parent, name, min, max);
        text.font = font != null ? font : TMP_Settings.defaultFontAsset;
        text.alignment = TextAlignmentOptions.Center;
        text.color = Chalk;
        text.richText = true;
        text.text = "";
        return text;
    }

    /// <summary>
    /// Anchors are fractions of the parent, so each element covers the same share of any screen.
    /// </summary>
    static T Element<T>(Transform parent, string name, Vector2 min, Vector2 max) where T : Graphic
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(T));
        obj.transform.SetParent(parent, false);
        var rect = (RectTransform)obj.transform;
        rect.anchorMin = min;
        rect.anchorMax = max;
        // Zero offsets make the rect fill its anchors exactly.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var graphic = obj.GetComponent<T>();
        // Elements ignore pointer raycasts, since the selection is driven only by the keyboard.
        graphic.raycastTarget = false;
        return graphic;
    }
}
