/*
 * A menu choice that casts one spell cast type, aimed at the character's own game object. It stops
 * any playing emote first. If the cast is accepted, it hands the cast type to the emote controller
 * to watch.
 */
using UnityEngine;

namespace TooManyEmotes
{
    public class CastEntry : MenuEntry
    {
        private readonly Character.SpellCastType castType;
        private readonly string label;

        public CastEntry(Character.SpellCastType castType, string label)
        {
            this.castType = castType;
            this.label = label;
        }

        public Character.SpellCastType CastType => castType;

        public override string Key => "cast:" + castType;
        public override string Label => label;

        public override void Play(Character character)
        {
            // Returns before Stop, so a press while casting or out of locomotion leaves the
            // current emote playing.
            if (!character.InLocomotion || character.IsCasting)
                return;

            EmoteController controller = EmoteController.For(character);
            controller.Stop();

            // Only a successful cast is watched; a refusal is only logged, and only when verbose.
            if (character.CastSpell(castType, character.gameObject))
                controller.WatchPose(castType);
            else if (Plugin.Verbose)
                Plugin.Log.LogMessage($"[CastEntry] {castType} refused: {controller.DescribeState()} "
                    + $"next={character.NextIsLocomotion}");
        }
    }
}
