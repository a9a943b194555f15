/*
 * A menu choice that uses a learned skill, kept by item ID and name only. The Skill is looked up
 * afresh in the character's skill knowledge on each press. Play stops any emote, logs the skill's
 * requirement checks when verbose, uses the skill through its quick-slot path, and then tells the
 * emote controller a skill was cast.
 */
using System.Linq;

namespace TooManyEmotes
{
    /// <summary>
    /// A menu choice that uses a learned skill, identified by its item ID.
    /// </summary>
    public class SkillEntry : MenuEntry
    {
        private readonly int itemID;
        private readonly string name;

        public SkillEntry(Skill skill)
        {
            itemID = skill.ItemID;
            name = skill.Name;
        }

        public int ItemID => itemID;
        /// <summary>
        /// One key per item ID, e.g. "skill:" followed by the ID.
        /// </summary>
        public override string Key => "skill:" + itemID;
        public override string Label => name;

        public override void Play(Character character)
        {
            Skill skill = FindLearned(character, itemID);
            // A skill the character no longer knows makes the press do nothing, and any emote
            // keeps playing.
            if (skill == null)
                return;
            EmoteController.For(character).Stop();
            if (Plugin.Verbose)
                Plugin.Log.LogMessage($"[SkillEntry] {itemID} '{name}': {DescribeRequirements(skill, character)}");
            skill.TryQuickSlotUse();
            // Runs after TryQuickSlotUse whatever that call's outcome.
            EmoteController.For(character).NoteSkillCast();
        }

        private static string DescribeRequirements(Skill skill, Character character)
        {
            return $"requirements={skill.HasAllRequirements(false)} child={skill.IsChildToCharacter} "
                + $"additional={skill.HasAllAdditionalConditions(false)} dlc={skill.m_DLCID} "
                + $"owned={skill.GetIsDLCOwned()} " + $"owner={skill.OwnerCharacter?.Name} locomotion={character.InLocomotion}/{character.NextIsLocomotion} "
                + $"cooldown={skill.InCooldown()} bag={character.IsHandlingBag} weapon={character.IsHandlingWeapon}";
        }

        /// <summary>
        /// The character's learned skill with this item ID, or null.
        /// </summary>
        internal static Skill FindLearned(Character character, int itemID)
        {
            var knowledge = character.Inventory?.SkillKnowledge;
            // No inventory or no skill knowledge gives null.
            if (knowledge == null)
                return null;
            // Returns the first learned Skill whose item ID matches, or null if none does.
            return knowledge.GetLearnedItems().OfType<Skill>().FirstOrDefault(s => s.ItemID == itemID);
        }

    }
}
