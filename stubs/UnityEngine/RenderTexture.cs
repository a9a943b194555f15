// Stand-in for UnityEngine's Texture, RenderTexture, Texture2D and Sprite (the Unity engine is not
// available here). A render texture holds only the colour it was last cleared to; a Texture2D
// holds real pixels and encodes them to a real PNG.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture
    {
        // What a camera's Render leaves in it: the camera's background colour.
        internal Color clearColor;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        // No pool: a temporary texture is a new one.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) =>
            new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();

        // The contents are gone once released.
        public void Release() => clearColor = default;
    }

    public class Texture2D : Texture
    {
        readonly TextureFormat format;
        readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        // RGB24 has no alpha channel, which reads back as opaque.
        bool HasAlpha => format != TextureFormat.RGB24;

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            var copy = (Color32[])pixels.Clone();
            if (!HasAlpha) for (int i = 0; i < copy.Length; i++) copy[i].a = 255;
            return copy;
        }

        // Pixels live on the CPU only, so there is nothing to upload.
        public void Apply()
        {
        }

        // Copies RenderTexture.active (its clear colour; black for the screen) into the rect at
        // (destX, destY), clipped to both textures.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            Color32 colour = from != null ? from.clearColor : new Color(0f, 0f, 0f, 1f);
            int w = (int)source.width, h = (int)source.height;
            if (from != null)
            {
                w = Math.Min(w, from.width - (int)source.x);
                h = Math.Min(h, from.height - (int)source.y);
            }
            for (int y = Math.Max(0, destY); y < Math.Min(height, destY + h); y++)
                for (int x = Math.Max(0, destX); x < Math.Min(width, destX + w); x++)
                    pixels[y * width + x] = colour;
        }

        public byte[] EncodeToPNG() => Png.Encode(width, height, GetPixels32(), HasAlpha);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}
