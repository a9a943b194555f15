// Stand-in for UnityEngine's Camera and Screen (the Unity engine is not available here).
// A camera holds its settings; Render draws nothing but runs the callbacks and clears its target.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }

    public enum RenderingPath
    {
        Forward = 1,
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        // Unity's defaults for a new camera.
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool useOcclusionCulling { get; set; } = true;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        // No renderer to choose a path: every camera reports forward rendering.
        public RenderingPath actualRenderingPath => RenderingPath.Forward;

        // Enabled cameras on active objects.
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        // The first enabled camera named like Unity's "Main Camera", else the first enabled one.
        public static Camera main
        {
            get
            {
                var cameras = allCameras;
                return cameras.FirstOrDefault(c => c.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? cameras.FirstOrDefault();
            }
        }

        // Like Unity, this copies the settings, the transform's placement and the layer.
        public void CopyFrom(Camera other)
        {
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            useOcclusionCulling = other.useOcclusionCulling;
            depth = other.depth;
            targetTexture = other.targetTexture;
            allowHDR = other.allowHDR;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        // Nothing is drawn: the target ends up holding the background colour.
        public void Render()
        {
            onPreCull?.Invoke(this);
            if (targetTexture != null) targetTexture.clearColor = backgroundColor;
            onPostRender?.Invoke(this);
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
