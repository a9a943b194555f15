// Stand-in for UnityEngine's Physics, Ray, RaycastHit and the physics components (the Unity engine
// is not available here). There is no physics world: no collider is ever hit.
namespace UnityEngine
{
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    public static class Physics
    {
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }

    // Present only so the plugin can strip them from its preview copy.
    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class Joint : Component
    {
    }

    public class Cloth : Component
    {
    }
}
