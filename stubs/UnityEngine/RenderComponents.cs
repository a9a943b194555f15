// Stand-in for UnityEngine's renderers, MeshFilter, MaterialPropertyBlock and ParticleSystem (the
// Unity engine is not available here). There are no meshes or materials: only the state the
// plugin reads or copies.
namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        // Nothing is ever drawn, so no camera sees it.
        public bool isVisible => false;

        public bool HasPropertyBlock() => block != null;

        // The block holds no values, so there is nothing to copy into dest.
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
    }

    public class ParticleSystem : Component
    {
    }
}
