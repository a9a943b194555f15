// Stand-in for UnityEngine's AnimationClip (the Unity engine is not available here). The art is
// missing, so a clip is a name, a length and whether it loops; it has no curves.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        // Host-only: a clip as read from a placeholder bundle.
        public AnimationClip(string name, float length, bool loop)
        {
            this.name = name;
            this.length = length;
            isLooping = loop;
        }

        public float length { get; }

        public bool isLooping { get; }
    }
}
