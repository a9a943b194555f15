// Stand-in for UnityEngine.Playables (PlayableGraph and its playables; the Unity engine is not
// available here). No curves are sampled: a graph only keeps time, play state and weights.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3,
    }

    public enum PlayState
    {
        Paused = 0,
        Playing = 1,
    }

    // The structs of both namespaces implement this, so Connect and SetSourcePlayable take any.
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    // A reference to a node; the default handle (null node) is invalid.
    public struct PlayableHandle
    {
        internal PlayableNode node;

        internal PlayableHandle(PlayableNode node)
        {
            this.node = node;
        }

        internal bool IsValid() => node != null && !node.graph.destroyed;

        // Real Unity throws on an invalid handle as well.
        internal PlayableNode Node => IsValid() ? node : throw new InvalidOperationException("The Playable is invalid.");
    }

    // One playable: a clip (no inputs) or a mixer (inputs with weights).
    internal sealed class PlayableNode
    {
        internal readonly GraphData graph;
        internal readonly AnimationClip clip;
        internal readonly PlayableNode[] inputs;
        internal readonly float[] weights;
        internal double time;
        internal PlayState state = PlayState.Playing;

        internal PlayableNode(GraphData graph, AnimationClip clip, int inputCount)
        {
            this.graph = graph;
            this.clip = clip;
            inputs = new PlayableNode[inputCount];
            weights = new float[inputCount];
        }

        // The clips reached from here, with their local time and the weight down the path.
        internal IEnumerable<(string clip, float time, float weight)> Clips(float weight)
        {
            if (clip != null)
            {
                if (weight > 0f) yield return (clip.name, (float)time, weight);
                yield break;
            }
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i] == null) continue;
                foreach (var reached in inputs[i].Clips(weight * weights[i])) yield return reached;
            }
        }

        internal void Collect(HashSet<PlayableNode> into)
        {
            if (!into.Add(this)) return;
            foreach (var input in inputs) input?.Collect(into);
        }
    }

    internal sealed class OutputData
    {
        internal GraphData graph;
        internal string name;
        internal Animator target;
        internal PlayableNode source;
        internal float weight = 1f;
    }

    internal sealed class GraphData
    {
        internal string name;
        internal bool playing;
        internal bool destroyed;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<OutputData> outputs = new List<OutputData>();
    }

    public struct PlayableGraph
    {
        // Graphs not yet destroyed, for TickAll and the animators' bound outputs.
        static readonly List<GraphData> live = new List<GraphData>();

        readonly GraphData data;

        PlayableGraph(GraphData data)
        {
            this.data = data;
        }

        internal GraphData Data => IsValid() ? data : throw new InvalidOperationException("The PlayableGraph is invalid.");

        public static PlayableGraph Create(string name)
        {
            var data = new GraphData { name = name };
            live.Add(data);
            return new PlayableGraph(data);
        }

        public bool IsValid() => data != null && !data.destroyed;

        public void Play() => Data.playing = true;

        public void Destroy()
        {
            Data.destroyed = true;
            live.Remove(data);
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value) => Data.mode = value;

        // Manual graphs only move here; any graph may be evaluated, playing or not.
        public void Evaluate(float deltaTime = 0f) => Advance(Data, deltaTime);

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode from = source.GetHandle().Node, to = destination.GetHandle().Node;
            if (from.graph != Data || to.graph != data || destinationInputPort < 0 || destinationInputPort >= to.inputs.Length) return false;
            to.inputs[destinationInputPort] = from;
            return true;
        }

        internal PlayableHandle Add(AnimationClip clip, int inputCount) => new PlayableHandle(new PlayableNode(Data, clip, inputCount));

        internal OutputData AddOutput(string name, Animator target)
        {
            var output = new OutputData { graph = Data, name = name, target = target };
            data.outputs.Add(output);
            return output;
        }

        // Playing nodes reached from the outputs move on by deltaTime.
        static void Advance(GraphData graph, float deltaTime)
        {
            var reached = new HashSet<PlayableNode>();
            foreach (var output in graph.outputs) output.source?.Collect(reached);
            foreach (var node in reached)
            {
                if (node.state == PlayState.Playing) node.time += deltaTime;
            }
        }

        // Frame step 5 of EngineHost.RunFrame.
        internal static void TickAll()
        {
            foreach (var graph in live.ToArray())
            {
                if (!graph.playing || graph.mode == DirectorUpdateMode.Manual) continue;
                Advance(graph, graph.mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }

        // Outputs of live graphs that drive the animator; playingOnly leaves out stopped graphs.
        internal static IEnumerable<OutputData> OutputsOf(Animator animator, bool playingOnly) =>
            live.Where(g => !playingOnly || g.playing).SelectMany(g => g.outputs).Where(o => ReferenceEquals(o.target, animator));
    }
}
