using UnityEngine;
using System.Collections.Generic;

namespace TooManyEmotes
{
    // A single emote: an animation plus optional looping state.
    public class Emote
    {
        public string Name;          // full animation clip name (cache key)
        public string DisplayName;   // label shown in the menu
        public string VariantName = ""; // last part of "<group>[.<qualifier>].<variant>"
        public string SyncGroupName = ""; // first part of "<group>[.<qualifier>].<variant>"
        public int SyncLayer = -1;   // from a "layer_<n>" qualifier; position within the sync group
        public AnimationClip Clip;
        public AnimationClip LoopClip; // "_loop" clip that follows a "_start" clip
        public bool IsPose;          // clip name marked with "_pose"
        public bool RandomInGroup;   // ".random." variant: always play a random member of the group
        public List<Emote> SyncGroup; // other emotes whose animations layer with this one

        /// <summary>
        /// Reads Clip, so it throws if Clip is unset; true when the clip loops itself or a "_loop"
        /// clip follows it.
        /// </summary>
        public bool Loops => Clip.isLooping || LoopClip != null;
        /// <summary>
        /// Only a sync group's first member is listed, so each group gets one menu entry; ungrouped
        /// emotes are always listed.
        /// </summary>
        public bool ShownInMenu => SyncGroup == null || SyncGroup.IndexOf(this) == 0;

        public override string ToString() => Name;
    }
}
