using UnityEngine;
using UnityEngine.UI;

// A green haze drawn over the whole screen while spores are breathed in. It builds up
// with sustained breathing and fades out over a few seconds once it stops.
public class SporeVeil : MonoBehaviour
{
    static SporeVeil instance;
    Image image;
    float level;

    public static void Breathe(float amount)
    {
        if (MazeSound.Silent) return;
        if (instance == null)
        {
            var canvasObject = new GameObject("SporeVeil");
            DontDestroyOnLoad(canvasObject);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;
            var haze = new GameObject("Haze");
            haze.transform.SetParent(canvasObject.transform, false);
            var rect = haze.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            instance = canvasObject.AddComponent<SporeVeil>();
            instance.image = haze.AddComponent<Image>();
            instance.image.raycastTarget = false;
        }
        instance.level = Mathf.Min(1f, instance.level + amount * Time.deltaTime * 2f);
    }

    void Update()
    {
        level = Mathf.Max(0f, level - Time.deltaTime * 0.25f);
        image.color = new Color(0.45f, 0.55f, 0.2f, level * 0.45f);
        image.enabled = level > 0.01f;
    }
}
