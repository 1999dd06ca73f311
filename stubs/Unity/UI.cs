// Stand-in for Unity: the UI part of the engine surface the game calls (UnityEngine and its packages can't be had here).
// Nothing is drawn: the UI and TextMesh Pro components keep their state.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles
    {
        Normal=0,
        Bold=1,
        Italic=2,
    }
    public enum TextAlignmentOptions
    {
        TopLeft=257,
        Left=4097,
        Center=514,
        MidlineLeft=8193,
        MidlineRight=8196,
        Bottom=1026,
    }
    [RequireComponent(typeof(MeshRenderer)), RequireComponent(typeof(MeshFilter))]
    public partial class TextMeshPro : TMP_Text
    {
    }
    public partial class TextMeshProUGUI : TMP_Text
    {
    }
    public enum TextWrappingModes
    {
        NoWrap=0,
    }
    public abstract partial class TMP_Asset : ScriptableObject
    {
    }
    public partial class TMP_FontAsset : TMP_Asset
    {
    }
    public partial class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset font;
        /// <summary>
        /// The stub makes its own font asset on first use and keeps it; TextMesh Pro takes the
        /// default from its TMP Settings asset instead.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => font ??= new TMP_FontAsset { name = "LiberationSans SDF" };
    }
    public abstract partial class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public float characterSpacing { get; set; }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool richText { get; set; } = true;
    }
}

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
    public enum RenderMode
    {
        ScreenSpaceOverlay=0,
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public partial class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public Image.Type type { get; set; }
        public Image.FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        /// <summary>
        /// No clamping here, unlike Unity's Image, which holds fillAmount between 0 and 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public enum FillMethod
        {
            Horizontal=0,
            Vertical=1,
            Radial360=4,
        }
        public enum Origin360
        {
            Top=2,
        }
        public enum OriginHorizontal
        {
            Left=0,
        }
        public enum Type
        {
            Filled=3,
        }
    }
    public abstract partial class MaskableGraphic : Graphic
    {
    }
}
