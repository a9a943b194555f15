// Stand-in for UnityEngine.Animations' playables and output (the Unity engine is not available
// here). Unity's PlayableExtensions methods are instance methods here; callers read the same.
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        readonly PlayableHandle handle;

        AnimationClipPlayable(PlayableHandle handle)
        {
            this.handle = handle;
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable(graph.Add(clip, 0));

        public PlayableHandle GetHandle() => handle;
        public bool IsValid() => handle.IsValid();
        public void Play() => handle.Node.state = PlayState.Playing;
        public void Pause() => handle.Node.state = PlayState.Paused;
        public void SetTime(double value) => handle.Node.time = value;
        public double GetTime() => handle.Node.time;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        readonly PlayableHandle handle;

        AnimationMixerPlayable(PlayableHandle handle)
        {
            this.handle = handle;
        }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationMixerPlayable(graph.Add(null, inputCount));

        public PlayableHandle GetHandle() => handle;
        public void SetInputWeight(int inputIndex, float weight) => handle.Node.weights[inputIndex] = weight;
        public float GetInputWeight(int inputIndex) => handle.Node.weights[inputIndex];
    }

    public struct AnimationPlayableOutput
    {
        readonly OutputData data;

        AnimationPlayableOutput(OutputData data)
        {
            this.data = data;
        }

        OutputData Data => IsValid() ? data : throw new System.InvalidOperationException("The PlayableOutput is invalid.");

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) =>
            new AnimationPlayableOutput(graph.AddOutput(name, target));

        public bool IsValid() => data != null && !data.graph.destroyed;
        public void SetWeight(float value) => Data.weight = value;

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable
        {
            PlayableNode node = value.GetHandle().Node;
            Data.source = node.graph == data.graph ? node : throw new System.ArgumentException("The playable belongs to another graph.");
        }
    }
}
