// Stand-in for UnityEngine's Animator and AnimatorStateInfo (the Unity engine is not available
// here). The controller's state machine is plain: states switch at once (no transitions) and no
// bone is posed; playable graphs bound to the animator are reported by HostPlaying.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        UnscaledTime = 2,
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int fullPathHash, int shortNameHash, float normalizedTime)
        {
            this.fullPathHash = fullPathHash;
            this.shortNameHash = shortNameHash;
            this.normalizedTime = normalizedTime;
        }

        public int fullPathHash { get; }
        public int shortNameHash { get; }
        public float normalizedTime { get; }

        // Either the short name ("Locomotion") or the full path ("Base Layer.Locomotion").
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == fullPathHash || hash == shortNameHash;
        }
    }

    public class Animator : Behaviour
    {
        const string Locomotion = RuntimeAnimatorController.Locomotion;

        // Every hashed string, so Play(hash) can find the state a hash names.
        static readonly Dictionary<int, string> hashed = new Dictionary<int, string>();

        RuntimeAnimatorController controller;
        // Parameter values in the controller's order; bools and triggers are 0 or 1. Arrays only,
        // so Instantiate's field copy gives the copy state of its own.
        float[] values = new float[0];
        // Per layer: the current state, seconds in it, weight and a Play waiting for the next update.
        string[] states = new string[0];
        float[] times = new float[0];
        float[] weights = new float[0];
        string[] pending = new string[0];
        float[] pendingTimes = new float[0];
        readonly float[] ikPositionWeights = new float[4];
        readonly float[] ikRotationWeights = new float[4];

        public Avatar avatar { get; set; }

        // A new controller starts over: default parameter values, every layer in Locomotion.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                int count = value != null ? value.layers.Length : 0;
                states = Enumerable.Repeat(Locomotion, count).ToArray();
                times = new float[count];
                weights = Enumerable.Repeat(1f, count).ToArray();
                pending = new string[count];
                pendingTimes = new float[count];
                values = value == null ? new float[0] : value.parameters.Select(p => p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f).ToArray();
            }
        }

        public bool isHuman => avatar != null && avatar.isValid && avatar.isHuman;

        public AnimatorCullingMode cullingMode { get; set; }

        public AnimatorUpdateMode updateMode { get; set; }

        public bool applyRootMotion { get; set; }

        public bool fireEvents { get; set; } = true;

        public bool hasBoundPlayables => PlayableGraph.OutputsOf(this, false).Any();

        public int layerCount => states.Length;

        public AnimatorControllerParameter[] parameters => controller != null ? controller.parameters.ToArray() : new AnimatorControllerParameter[0];

        // CRC-32 of the UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
            }
            int hash = (int)~crc;
            lock (hashed) hashed[hash] = name;
            return hash;
        }

        // The avatar maps Unity's bone name to the transform's name, found under the animator.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < HumanBodyBones.Hips || humanBoneId >= HumanBodyBones.LastBone) return null;
            string humanName = HumanTrait.BoneName[(int)humanBoneId];
            foreach (var bone in avatar.humanDescription.human)
            {
                if (bone.humanName == humanName) return FindBone(transform, bone.boneName);
            }
            return null;
        }

        // Depth first under root, root itself left out.
        internal static Transform FindBone(Transform root, string name)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindBone(child, name);
                if (found != null) return found;
            }
            return null;
        }

        // Parameters missing or of another type are ignored, as Unity only warns about them.
        float Get(int id, AnimatorControllerParameterType type)
        {
            int index = controller != null ? controller.IndexOf(id, type) : -1;
            return index >= 0 ? values[index] : 0f;
        }

        void Set(int id, AnimatorControllerParameterType type, float value)
        {
            int index = controller != null ? controller.IndexOf(id, type) : -1;
            if (index >= 0) values[index] = value;
        }

        public bool GetBool(int id) => Get(id, AnimatorControllerParameterType.Bool) != 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float);
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id, AnimatorControllerParameterType.Int);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public void SetTrigger(string name) => Set(StringToHash(name), AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => Set(StringToHash(name), AnimatorControllerParameterType.Trigger, 0f);

        bool Consume(string trigger)
        {
            if (Get(StringToHash(trigger), AnimatorControllerParameterType.Trigger) == 0f) return false;
            ResetTrigger(trigger);
            return true;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= states.Length) return default(AnimatorStateInfo);
            string state = states[layerIndex];
            float length = controller.LengthOf(state);
            return new AnimatorStateInfo(StringToHash(controller.layers[layerIndex] + "." + state), StringToHash(state),
                length > 0f ? times[layerIndex] / length : 1f);
        }

        // States switch at once, so there is never a transition.
        public bool IsInTransition(int layerIndex) => false;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(StringToHash(stateName), layer, normalizedTime);

        // Takes effect on the next update; an unknown state is ignored (Unity only warns).
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            layer = Math.Max(layer, 0);
            if (controller == null || layer >= states.Length) return;
            string name;
            lock (hashed) hashed.TryGetValue(stateNameHash, out name);
            string prefix = controller.layers[layer] + ".";
            if (name != null && name.StartsWith(prefix)) name = name.Substring(prefix.Length);
            if (name == null || !controller.HasState(name)) return;
            pending[layer] = name;
            pendingTimes[layer] = normalizedTime;
        }

        // Advances the state machine: pending Play calls, time in state, then layer 0's spell: the
        // "Spell" trigger leaves Locomotion for "Spell_<SpellType>", which returns to Locomotion
        // after its duration or at once on "ForceLocomotion".
        public void Update(float deltaTime)
        {
            if (controller == null) return;
            for (int layer = 0; layer < states.Length; layer++)
            {
                string next = pending[layer];
                pending[layer] = null;
                float normalized = pendingTimes[layer];
                // No time given keeps a state that already plays, else starts it from 0.
                if (next != null && (next != states[layer] || !float.IsNegativeInfinity(normalized)))
                {
                    float length = controller.LengthOf(next);
                    Enter(layer, next, float.IsNegativeInfinity(normalized) || float.IsInfinity(length) ? 0f : normalized * length);
                }
                times[layer] += deltaTime;
            }
            if (states.Length == 0) return;
            if (RuntimeAnimatorController.SpellType(states[0]) >= 0 && times[0] >= controller.LengthOf(states[0])) Enter(0, Locomotion, 0f);
            if (Consume("ForceLocomotion"))
            {
                if (states[0] != Locomotion) Enter(0, Locomotion, 0f);
            }
            else if (states[0] == Locomotion && Consume("Spell"))
            {
                Enter(0, "Spell_" + GetInteger("SpellType"), 0f);
            }
        }

        void Enter(int layer, string state, float time)
        {
            states[layer] = state;
            times[layer] = time;
        }

        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < weights.Length ? weights[layerIndex] : 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex >= 0 && layerIndex < weights.Length) weights[layerIndex] = weight;
        }

        public float GetIKPositionWeight(AvatarIKGoal goal) => ikPositionWeights[(int)goal];
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => ikPositionWeights[(int)goal] = Math.Max(0f, Math.Min(1f, value));
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => ikRotationWeights[(int)goal] = Math.Max(0f, Math.Min(1f, value));

        // Host-only: what the animator plays. The clips that playing graphs bound to it reach, with
        // their local time and weight (output weight x mixer input weights) > 0; then layer 0's
        // state, time in it and the weight the outputs leave.
        public IEnumerable<(string clip, float time, float weight)> HostPlaying()
        {
            float taken = 0f;
            foreach (var output in PlayableGraph.OutputsOf(this, true).ToList())
            {
                taken += output.weight;
                if (output.source == null) continue;
                foreach (var playing in output.source.Clips(output.weight)) yield return playing;
            }
            if (states.Length > 0 && taken < 1f) yield return (states[0], times[0], 1f - taken);
        }

        // Frame step 6 of EngineHost.RunFrame: enabled animators on active objects, in their time.
        internal static void TickAll()
        {
            foreach (var animator in FindObjectsOfType<Animator>())
            {
                if (!animator.enabled || !animator.gameObject.activeInHierarchy) continue;
                animator.Update(animator.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }
    }
}
