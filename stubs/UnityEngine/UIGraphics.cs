// Stand-in for UnityEngine.UI's graphics and effects (Unity's UI package is not available here).
// Each component holds what the plugin sets on it; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only two of the types here; Unity's Image.Type also has Sliced and Tiled, as 1 and 2.
        /// </summary>
        public enum Type
        {
            Simple = 0,
            Filled = 3,
        }

        public enum FillMethod
        {
            Radial360 = 4,
        }

        public enum Origin360
        {
            Top = 2,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMaxSize { get; set; } = 40;
        public int resizeTextMinSize { get; set; } = 10;
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    /// <summary>
    /// Adds nothing to Shadow here, while Unity's Outline draws the effect on four sides instead of
    /// once.
    /// </summary>
    public class Outline : Shadow
    {
    }
}
