// Stand-in for UnityEngine's Canvas, Font and text enums (the Unity engine is not available here).
// Plain settings; nothing is laid out or drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;

        // The topmost canvas at or above this one.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }

        // No layout to rebuild.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class Font : Object
    {
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4,
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow,
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }
}
