// Stand-in for UnityEngine's RuntimeAnimatorController and AnimatorControllerParameter (the Unity
// engine is not available here). A controller is host data: its parameters, its state names and
// how long a spell state lasts; Animator runs it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        // The state every layer starts in, and the one spell states return to.
        internal const string Locomotion = "Locomotion";

        internal readonly AnimatorControllerParameter[] parameters;
        internal readonly string[] states;
        internal readonly string[] layers;
        internal readonly float spellDuration;

        // Host-only: how long "Spell_<SpellType>" lasts for some spell types, overriding the
        // controller's duration; float.PositiveInfinity holds the state until "ForceLocomotion".
        public readonly Dictionary<int, float> SpellDurations = new Dictionary<int, float>();

        // Host-only: the controller's data. states are the named states besides the spell states
        // ("Spell_<n>", entered by the "Spell" trigger); layers are the layer names, the first
        // being "Base Layer" unless given.
        public RuntimeAnimatorController(string name, IEnumerable<AnimatorControllerParameter> parameters, IEnumerable<string> states,
            float spellDuration, params string[] layers)
        {
            this.name = name;
            this.parameters = parameters.ToArray();
            this.states = states.Contains(Locomotion) ? states.ToArray() : states.Prepend(Locomotion).ToArray();
            this.spellDuration = spellDuration;
            this.layers = layers.Length > 0 ? layers : new[] { "Base Layer" };
        }

        internal int IndexOf(int hash, AnimatorControllerParameterType type) =>
            Array.FindIndex(parameters, p => p.type == type && p.nameHash == hash);

        // -1 for a state that isn't a spell state.
        internal static int SpellType(string state) =>
            state.StartsWith("Spell_") && int.TryParse(state.Substring(6), out int type) ? type : -1;

        internal bool HasState(string state) => states.Contains(state) || SpellType(state) >= 0;

        // Seconds a state lasts: spell states end, others loop over one nominal second.
        internal float LengthOf(string state)
        {
            int type = SpellType(state);
            if (type < 0) return 1f;
            return SpellDurations.TryGetValue(type, out float duration) ? duration : spellDuration;
        }
    }
}
