using UnityEngine;
using TMPro;

/// <summary>
/// The full-screen announcement the player sees.
/// It draws itself from nothing: the frame fades in, a long rule opens
/// from the middle, the title letter-spaces into place under it, and the line beneath
/// fades up last. Hidden again the same way.
///
/// The most recently awakened instance is reachable through Instance.
/// </summary>
public class ScreenMessage : MonoBehaviour
{
    public static ScreenMessage Instance { get; private set; }

    [SerializeField] CanvasGroup group;
    [SerializeField] RectTransform content;
    [SerializeField] TMP_Text title;
    [SerializeField] TMP_Text body;
    [SerializeField] RectTransform ruleTop;
    [SerializeField] RectTransform ruleBottom;
    [SerializeField] AudioSource sting;

    [SerializeField] float fadeIn = 1.6f;
    [SerializeField] float fadeOut = 1.2f;
    [SerializeField] float ruleWidth = 820f;
    [SerializeField] float titleSpacingFrom = 46f;
    [SerializeField] float titleSpacingTo = 22f;

    float target;
    float visible;

    void Awake()
    {
        Instance = this;
        // Draws the hidden state at once, whatever the scene was authored with.
        Apply();
    }

    /// <summary>
    /// `restart` resets the screen to fully hidden before showing it again, so the
    /// new text is taken and the drawing-in starts over.
    /// </summary>
    public void Show(string titleText, string bodyText, bool restart = false)
    {
        // Dropping to zero lets the text check below pass.
        if (restart) visible = 0f;

        // Anything already shown or already on its way keeps the text it was
        // first shown with, and the stinger is not played again.
        if (visible < 0.02f && (restart || target < 1f))
        {
            title.text = titleText;
            body.text = bodyText;
            if (sting != null) sting.Play();
        }
        target = 1f;
    }

    public void Hide()
    {
        target = 0f;
    }

    void Update()
    {
        if (Mathf.Approximately(visible, target)) return;

        float seconds = target > visible ? fadeIn : fadeOut;
        // Unscaled time keeps the fade running while timeScale is 0; each full pass takes fadeIn
        // or fadeOut seconds, e.g. 1.6 s in.
        visible = Mathf.MoveTowards(visible, target, Time.unscaledDeltaTime / seconds);
        Apply();
    }

    void Apply()
    {
        // Stages overlap in visible: frame full by 0.56, rule spans 0.06–0.69, title 0.13–0.8, and
        // the body only 0.44–1.0, so hiding takes the body away first.
        float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(visible * 1.8f));          // frame
        float m = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(visible * 1.6f - 0.1f));   // rule, by its middle
        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(visible * 1.5f - 0.2f));   // title, slightly after
        float b = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(visible * 1.8f - 0.8f));   // body line, last

        group.alpha = e;

        ruleTop.sizeDelta = new Vector2(ruleWidth * m, ruleTop.sizeDelta.y);
        ruleBottom.sizeDelta = new Vector2(ruleWidth * m, ruleBottom.sizeDelta.y);

        title.alpha = t;
        title.characterSpacing = Mathf.Lerp(titleSpacingFrom, titleSpacingTo, t);
        body.alpha = b;

        // Settles from 105% on the title's curve.
        content.localScale = Vector3.one * Mathf.Lerp(1.05f, 1f, t);
    }
}
