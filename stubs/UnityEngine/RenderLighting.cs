// Stand-in for UnityEngine's Light, RenderSettings, LayerMask and Rendering.AmbientMode (the
// Unity engine is not available here). Plain settings, nothing is lit.
namespace UnityEngine
{
    public enum LightType
    {
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
    }

    public struct LayerMask
    {
        // Unity's built-in layer names; the rest are unnamed.
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3,
    }
}
