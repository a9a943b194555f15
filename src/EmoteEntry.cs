using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TooManyEmotes
{
    /// <summary>
    /// A menu choice that plays an emote, optionally joining a nearby band.
    /// </summary>
    public class EmoteEntry : MenuEntry
    {
        /// <summary>
        /// How far away performers of the same sync group still count as one band.
        /// </summary>
        public const float BandRadius = 10f;

        public readonly Emote Emote;
        private readonly string label;
        private readonly bool joinBand;

        public EmoteEntry(Emote emote, string label = null, bool joinBand = false)
        {
            Emote = emote;
            // A null label falls back to the emote's display name.
            this.label = label ?? emote.DisplayName;
            this.joinBand = joinBand;
        }

        // Band entries share one key per sync group.
        public override string Key => joinBand ? "tme-band:" + Emote.SyncGroupName : "tme:" + Emote.Name;
        public override string Label => label;

        public override void Play(Character character)
        {
            Emote emote = Emote;
            // Random.Range with ints excludes the upper bound, so the index runs from 0 to Count -
            // 1.
            if (emote.RandomInGroup && emote.SyncGroup != null && emote.SyncGroup.Count > 0)
                emote = emote.SyncGroup[Random.Range(0, emote.SyncGroup.Count)];

            EmoteController partner = null;
            // Only emotes with a non-negative SyncLayer and a group look for nearby performers.
            if (emote.SyncLayer >= 0 && emote.SyncGroup != null)
            {
                var within = EmoteController.PerformersOf(emote.SyncGroup, character.transform.position,
                    BandRadius, character);
                // The partner is taken whether or not joinBand is set. It is null when nobody is
                // within BandRadius.
                partner = within.FirstOrDefault();
                if (joinBand && within.Count > 0)
                {
                    // Take the first section nobody nearby is playing yet; failing that, the first one.
                    var taken = new HashSet<int>(within.Select(p => p.Current.SyncLayer));
                    // E.g. with sections 0 and 1 taken, the first member on another layer is
                    // chosen. If every layer is taken, SyncGroup[0] is played.
                    emote = emote.SyncGroup.FirstOrDefault(m => !taken.Contains(m.SyncLayer))
                        ?? emote.SyncGroup[0];
                }
            }
            EmoteController.For(character).Play(emote, partner);
        }
    }
}
