/*
 * Draws a sketched clock over the sun when the camera looks toward it, showing the DayNightCycle
 * hour with two hands and a short Russian phrase. Awake builds a screen-space canvas and generates
 * the ring, dot and hand sprites in code. Each LateUpdate measures the angle between the camera's
 * forward vector and the light direction, eases three state values toward targets, and places the
 * dial. Layout then sizes every element from a radius taken from the screen size, and Paint sets
 * colours, hand angles and text. Build must run first, since LateUpdate and its helpers use the
 * elements it creates.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A high execution order makes this LateUpdate run after lower-ordered components' LateUpdate, so
/// it reads the camera pose for this frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public class TimeOfDayHud : MonoBehaviour {
    static readonly Color Pencil = new Color(0.23f, 0.19f, 0.16f);
    static readonly Color Chalk = new Color(0.93f, 0.94f, 0.98f);
    static readonly Color Dusk = new Color(0.85f, 0.35f, 0.19f);
    static readonly Color Dawn = new Color(0.36f, 0.79f, 0.65f);

    /// <summary>
    /// Looked up by Thought with index (rounded + 11) % 12, so entry 0 serves hours 1 and 13 and
    /// entry 11 serves 0, 12 and 24.
    /// </summary>
    static readonly string[] Hours = {
        "часа", "двух", "трёх", "четырёх", "пяти", "шести",
        "семи", "восьми", "девяти", "десяти", "одиннадцати", "двенадцати",
    };

    [SerializeField] TMP_FontAsset font;
    /// <summary>
    /// Angles in degrees between gaze and sun: full display at or below showAngle, none at
    /// hideAngle and beyond.
    /// </summary>
    [SerializeField] float showAngle = 22;
    [SerializeField] float hideAngle = 34;
    /// <summary>
    /// Used when the sun is hidden but the view is open: the dial still shows when gaze is within
    /// sideAngle of the sun and fades out by 90 degrees.
    /// </summary>
    [SerializeField] float sideAngle = 80;
    [SerializeField] float sight = 1000;
    [SerializeField] float fadeIn = 2;
    [SerializeField] float fadeOut = 2;

    Canvas canvas;
    RectTransform dial;
    CanvasGroup group;
    Image ring;
    readonly Image[] dots = new Image[12];
    Image hourHand;
    Image minuteHand;
    TMP_Text thought;
    readonly Vector2[] wobble = new Vector2[12];

    Camera view;
    /// <summary>
    /// Eased 0..1 values: shown drives visibility, pencil blends ink from chalk to pencil colour,
    /// and onSun blends the dial from screen centre to the sun's screen position.
    /// </summary>
    float shown;
    float pencil;
    float onSun;

    void Awake() {
        Build();
    }

    void LateUpdate() {
        DayNightCycle cycle = DayNightCycle.Instance;
        if (view == null) {
            view = Camera.main;
        }

        if (cycle == null || view == null) {
            return;
        }

        Vector3 toSun = cycle.LightDirection;
        Vector3 eye = view.transform.position;
        Vector3 gaze = view.transform.forward;
        float offset = Vector3.Angle(gaze, toSun);
        float target = 0;
        // The sqrMagnitude test treats a near-zero light direction as no sun; the raycast makes
        // any collider along the sun ray hide it.
        bool sunVisible = toSun.sqrMagnitude > 0.5f && !Blocked(eye, toSun);

        if (toSun.sqrMagnitude > 0.5f) {
            if (sunVisible) {
                // Example with the default angles: an offset of 28 degrees gives InverseLerp 0.5,
                // SmoothStep 0.5, so target is 0.5.
                target = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(showAngle, hideAngle, offset));
            }
            else if (!Blocked(eye, gaze)) {
                target = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(sideAngle, 90, offset));
            }
        }

        // Unscaled time keeps the fades moving when Time.timeScale is zero; the rate is chosen by
        // direction so fading in and out can differ.
        shown = Mathf.MoveTowards(shown, target, (target > shown ? fadeIn : fadeOut) * Time.unscaledDeltaTime);
        pencil = Mathf.MoveTowards(pencil, sunVisible && cycle.IsDay ? 1 : 0, 3 * Time.unscaledDeltaTime);
        onSun = Mathf.MoveTowards(onSun, sunVisible ? 1 : 0, 4 * Time.unscaledDeltaTime);

        canvas.enabled = shown > 0.001f;
        if (!canvas.enabled) {
            return;
        }

        // Staged reveal: alpha reaches 1 at shown 0.5, the ring fills clockwise from the top over
        // the whole range, and hands and text (after) appear only from shown 0.55 to 1.
        group.alpha = Mathf.SmoothStep(0, 1, Mathf.Min(1, shown * 2));
        ring.fillAmount = Mathf.SmoothStep(0, 1, shown);
        float after = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.55f, 1, shown));

        // Example: a 1920x1080 screen gives 162 pixels; a 400-pixel-high screen gives 60, raised
        // to 70.
        float radius = Mathf.Clamp(Mathf.Min(Screen.width, Screen.height) * 0.15f, 70, 180);
        Vector2 middle = new Vector2(Screen.width, Screen.height) * 0.5f;
        // Projects a point 500 units along the sun direction; z > 0 means it is in front of the
        // camera, otherwise the dial stays centred.
        Vector3 mark = view.WorldToScreenPoint(eye + toSun * 500);
        Vector2 place = mark.z > 0 ? KeepOnScreen(mark, radius) : middle;
        // The dial is anchored at the canvas's bottom-left corner, so anchoredPosition here is in
        // the same pixel coordinates as Screen and WorldToScreenPoint.
        dial.anchoredPosition = Vector2.Lerp(middle, place, Mathf.SmoothStep(0, 1, onSun));

        Layout(radius);
        Paint(cycle, after);
    }

    bool Blocked(Vector3 from, Vector3 direction) {
        return Physics.Raycast(from, direction, sight, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Pulls a point toward screen centre by one uniform factor so the dial keeps its direction
    /// from centre but stays on screen. The bottom margin is larger because the caption sits 1.25r
    /// below the dial. Example at 1920x1080, r 162: halfWidth is 773.7, so a point at (1900, 600)
    /// has offset (940, 60), scale 0.823, result about (1734, 589).
    /// </summary>
    static Vector2 KeepOnScreen(Vector2 point, float r) {
        Vector2 middle = new Vector2(Screen.width, Screen.height) * 0.5f;
        Vector2 offset = point - middle;
        float halfWidth = Mathf.Max(1, middle.x - r * 1.15f);
        float topEdge = Mathf.Max(1, middle.y - r * 1.15f);
        float bottomEdge = Mathf.Max(1, middle.y - r * 1.5f);
        float scale = 1;
        if (Mathf.Abs(offset.x) > halfWidth) {
            scale = Mathf.Min(scale, halfWidth / Mathf.Abs(offset.x));
        }

        if (offset.y > topEdge) {
            scale = Mathf.Min(scale, topEdge / offset.y);
        }

        if (offset.y < -bottomEdge) {
            scale = Mathf.Min(scale, bottomEdge / -offset.y);
        }

        return middle + offset * scale;
    }

    void Paint(DayNightCycle cycle, float after) {
        bool day = cycle.IsDay;
        Color ink = Color.Lerp(Chalk, Pencil, Mathf.SmoothStep(0, 1, pencil));
        ring.color = WithAlpha(ink, 0.85f);
        for (int i = 0; i < dots.Length; i++) {
            // Dot 6 is the bottom marker, coloured by day or night; quarter dots 0, 3 and 9 are
            // more opaque than the rest.
            dots[i].color = i == 6 ? (day ? Dusk : Dawn) : WithAlpha(ink, i % 3 == 0 ? 0.85f : 0.6f);
        }

        float hour = cycle.Hour;
        // Angles are counter-clockwise from the +x axis, so 90 points up. Example: hour 14.25
        // gives 90 - 2.25*30 = 22.5 for the hour hand, and 855 % 60 = 15 minutes gives 0 (pointing
        // right) for the minute hand.
        Turn(hourHand, 90 - hour % 12 * 30);
        Turn(minuteHand, 90 - hour * 60 % 60 * 6);
        hourHand.color = WithAlpha(ink, 0.9f * after);
        minuteHand.color = WithAlpha(ink, 0.8f * after);

        thought.text = Thought(hour);
        thought.color = WithAlpha(ink, 0.9f * after);
    }

    static string Thought(float hour) {
        // The % 24 maps a value rounding to 24 back to 0, so 23.6 reads as midnight. Branches test
        // the raw hour, but the spoken hour is the rounded one, so 17.6 yields evening with the
        // word for six.
        int rounded = Mathf.RoundToInt(hour) % 24;
        string about = "около " + Hours[(rounded + 11) % 12];
        if (hour >= 6 && hour < 18) {
            if (rounded == 12) {
                return "Около полудня…";
            }

            if (hour < 11) {
                return "Утро, " + about + "…";
            }

            if (hour < 17) {
                return "День, " + about + "…";
            }

            return "Вечереет, " + about + "…";
        }

        if (rounded == 0) {
            return "Около полуночи…";
        }

        if (hour >= 5 && hour < 6) {
            return "Скоро рассвет, " + about + "…";
        }

        if (hour >= 2 && hour < 5) {
            return "Глубокая ночь, " + about + "…";
        }

        return "Ночь, " + about + "…";
    }

    /// <summary>
    /// Hands pivot at their base; the sprite points up, so rotating by degrees - 90 aligns it with
    /// Direction(degrees), and the base is nudged 3% of the dial width along that direction.
    /// </summary>
    void Turn(Image hand, float degrees) {
        hand.rectTransform.anchoredPosition = Direction(degrees) * (dial.sizeDelta.x * 0.03f);
        hand.rectTransform.localRotation = Quaternion.Euler(0, 0, degrees - 90);
    }

    /// <summary>
    /// Runs every visible frame so sizes follow screen resizes. Dots sit at 0.86r, starting at the
    /// top for i 0 and going clockwise, plus their fixed jitter of up to 0.015r per axis.
    /// </summary>
    void Layout(float r) {
        dial.sizeDelta = Vector2.one * (2 * r);
        Place(ring, Vector2.zero, Vector2.one * (2.1f * r));

        for (int i = 0; i < dots.Length; i++) {
            float size = r * (i == 6 ? 0.075f : i % 3 == 0 ? 0.055f : 0.035f);
            Place(dots[i], Direction(90 - i * 30) * (r * 0.86f) + wobble[i] * r, Vector2.one * size);
        }

        hourHand.rectTransform.sizeDelta = new Vector2(r * 0.07f, r * 0.45f);
        minuteHand.rectTransform.sizeDelta = new Vector2(r * 0.05f, r * 0.72f);
        Place(thought, new Vector2(0, -r * 1.25f), new Vector2(r * 4, r * 0.30f));
        thought.fontSize = r * 0.16f;
    }

    static Vector2 Direction(float degrees) {
        return new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad));
    }

    static Color WithAlpha(Color color, float alpha) {
        return new Color(color.r, color.g, color.b, alpha);
    }

    static void Place(Graphic graphic, Vector2 position, Vector2 size) {
        RectTransform rect = graphic.rectTransform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    void Build() {
        GameObject root = new GameObject("TimeOfDay", typeof(Canvas), typeof(CanvasGroup));
        root.transform.SetParent(transform, false);
        canvas = root.GetComponent<Canvas>();
        // Overlay canvas with only Canvas and CanvasGroup added, so its units are screen pixels;
        // the group and each element ignore raycasts and never take clicks.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 8;
        canvas.enabled = false;
        group = root.GetComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        dial = new GameObject("Clock", typeof(RectTransform)).GetComponent<RectTransform>();
        dial.SetParent(canvas.transform, false);
        dial.anchorMin = dial.anchorMax = Vector2.zero;

        // Fixed seed gives the same ring and dot jitter on every run; Ring takes the first three
        // draws and the dots the next 24, so reordering these calls changes the look.
        System.Random random = new System.Random(12);

        ring = Element<Image>("Ring");
        ring.sprite = Ring(random);
        ring.type = Image.Type.Filled;
        ring.fillMethod = Image.FillMethod.Radial360;
        ring.fillOrigin = (int)Image.Origin360.Top;
        ring.fillClockwise = true;

        Sprite dot = UiSprites.Circle(0f);
        for (int i = 0; i < dots.Length; i++) {
            dots[i] = Element<Image>("Hour" + (i == 0 ? 12 : i));
            dots[i].sprite = dot;
            wobble[i] = new Vector2((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * 0.03f;
        }

        hourHand = Hand("HourHand", Stroke(48, 0.32f, 0.20f, 0.05f));
        minuteHand = Hand("MinuteHand", Stroke(32, 0.28f, 0.12f, -0.04f));

        thought = Element<TextMeshProUGUI>("Thought");
        thought.font = font;
        thought.fontStyle = FontStyles.Italic;
        thought.alignment = TextAlignmentOptions.Center;
        thought.textWrappingMode = TextWrappingModes.NoWrap;
    }

    Image Hand(string name, Sprite sprite) {
        Image hand = Element<Image>(name);
        hand.sprite = sprite;
        hand.rectTransform.pivot = new Vector2(0.5f, 0);
        return hand;
    }

    T Element<T>(string name) where T : Graphic {
        GameObject item = new GameObject(name, typeof(RectTransform), typeof(T));
        item.transform.SetParent(dial, false);
        RectTransform rect = (RectTransform)item.transform;
        rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
        T graphic = item.GetComponent<T>();
        graphic.raycastTarget = false;
        return graphic;
    }

    /// <summary>
    /// Builds a 512x512 ring by stamping discs along a circle of radius about 235.5 pixels, with
    /// small sine wobbles in radius and width. The main pass runs clockwise over 372 degrees,
    /// overlapping its start; a fainter second pass adds a short outer stroke.
    /// </summary>
    static Sprite Ring(System.Random random) {
        float half = 256;
        float radius = half * 0.92f;
        float p1 = (float)random.NextDouble() * 6.28f;
        float p2 = (float)random.NextDouble() * 6.28f;
        float p3 = (float)random.NextDouble() * 6.28f;
        List<Vector4> stamps = new List<Vector4>();

        void Pass(float from, float to, float offset, float width, float opacity) {
            // About 1.5 stamps per pixel of arc length; for the main pass 6.49 rad * 235.5 * 1.5
            // rounds up to 2294 steps.
            int steps = Mathf.CeilToInt(Mathf.Abs(to - from) * Mathf.Deg2Rad * radius * 1.5f);
            for (int i = 0; i <= steps; i++) {
                float t = i / (float)steps;
                float angle = Mathf.Lerp(from, to, t) * Mathf.Deg2Rad;
                float wobble = 1 + 0.012f * Mathf.Sin(2 * angle + p1)
                    + 0.008f * Mathf.Sin(3 * angle + p2)
                    + 0.004f * Mathf.Sin(7 * angle + p3);
                // Over the last 10% of a pass the stroke pulls inward by up to 2.5% of the radius.
                float reach = radius * (wobble + offset - 0.025f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.9f, 1, t)));
                // Ramps over the first and last twelfth of the stroke, thinning width to 40% and
                // opacity to 50% at the ends.
                float weight = Mathf.Min(1, t * 12, (1 - t) * 12);
                float strokeWidth = width * (0.75f + 0.25f * Mathf.Sin(angle * 1.5f + p2)) * Mathf.Lerp(0.4f, 1, weight);
                stamps.Add(new Vector4(half + Mathf.Cos(angle) * reach, half + Mathf.Sin(angle) * reach,
                    strokeWidth, opacity * Mathf.Lerp(0.5f, 1, weight)));
            }
        }

        Pass(98, -274, 0, 3.6f, 1);
        Pass(-120, -215, 0.018f, 1.8f, 0.4f);
        return Stamp(512, 512, stamps);
    }

    /// <summary>
    /// Draws a tapered hand 512 pixels tall whose centreline bows sideways by bow * width at
    /// mid-length. Example: the hour hand is 48 wide, with disc radius 7.68 at the base, 4.8 at the
    /// tip and a 2.4-pixel bow; y runs from reach to 512 - reach so end discs stay inside.
    /// </summary>
    static Sprite Stroke(int width, float baseWidth, float tipWidth, float bow) {
        List<Vector4> stamps = new List<Vector4>();
        for (int i = 0; i <= 512; i++) {
            float t = i / 512f;
            float centre = width * 0.5f + bow * width * Mathf.Sin(t * Mathf.PI);
            float reach = width * Mathf.Lerp(baseWidth, tipWidth, t) * 0.5f;
            stamps.Add(new Vector4(centre, Mathf.Lerp(reach, 512 - reach, t), reach, 1));
        }

        return Stamp(width, 512, stamps);
    }

    /// <summary>
    /// Each stamp is (x, y, radius, opacity). Pixels keep the maximum coverage from all stamps
    /// rather than a sum, so overlapping discs don't darken. The result is white with coverage in
    /// alpha, mipmapped, centred pivot.
    /// </summary>
    static Sprite Stamp(int width, int height, List<Vector4> stamps) {
        float[] heights = new float[width * height];
        foreach (Vector4 s in stamps) {
            int left = Mathf.Max(0, Mathf.FloorToInt(s.x - s.z - 1));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(s.x + s.z + 1));
            int bottom = Mathf.Max(0, Mathf.FloorToInt(s.y - s.z - 1));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(s.y + s.z + 1));
            for (int y = bottom; y <= top; y++) {
                for (int x = left; x <= right; x++) {
                    float d = Mathf.Sqrt((x + 0.5f - s.x) * (x + 0.5f - s.x) + (y + 0.5f - s.y) * (y + 0.5f - s.y));
                    // One-pixel anti-aliased edge: a pixel exactly at the radius gets 0.5 of the
                    // opacity.
                    float c = Mathf.Clamp01(s.z - d + 0.5f) * s.w;
                    if (c > heights[y * width + x]) {
                        heights[y * width + x] = c;
                    }
                }
            }
        }

        Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++) {
            pixels[i] = new Color32(255, 255, 255, (byte)(heights[i] * 255));
        }

        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100);
    }
}
