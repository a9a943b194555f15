/*
 * Builds the tab list and the entry list for each tab of the emote wheel. Emote entries come from
 * EmoteLibrary and are cached once it is ready. Learned cosmetic skills are regrouped through
 * ModSources on every Tabs or Entries call, so newly learned skills appear without a reset. Tabs
 * puts Favorites, All and Outward first and the sorted mod tabs after them. Entries returns one
 * tab's list; All and Favorites are drawn from the merged, de-duplicated set of every other tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TooManyEmotes
{
    // Everything the wheel can show: this mod's emotes (including the synced
    // variants), the base game's poses and the cosmetic skills a character has
    // learned, grouped by the SideLoader pack that created them.
    public static class MenuCatalog
    {

        // The emote page: every emote and variant, alphabetically.
        private static List<MenuEntry> emoteEntries;
        private static List<MenuEntry> EmoteEntries
        {
            get
            {
                if (emoteEntries == null)
                {
                    // Returns a fresh empty list without caching it, so the first call after the
                    // library becomes ready still builds and stores the real list.
                    if (!EmoteLibrary.Ready) return new List<MenuEntry>();
                    emoteEntries = BuildEmoteEntries();
                }
                return emoteEntries;
            }
        }

        private static List<MenuEntry> BuildEmoteEntries()
        {
            var entries = new List<MenuEntry>();
            foreach (var emote in EmoteLibrary.Menu)
            {
                // A variant group is expanded only when the emote has both a group and a
                // non-negative layer. The parent entry carries the synced flag, and each part
                // becomes its own unflagged entry labelled "DisplayName - VariantName".
                bool synced = emote.SyncGroup != null && emote.SyncLayer >= 0;
                entries.Add(new EmoteEntry(emote, null, synced));
                if (synced) entries.AddRange(emote.SyncGroup.Select(part =>
                    new EmoteEntry(part, emote.DisplayName + " - " + part.VariantName, false)));
            }
            // Sorting runs after the variants are appended, so each one is placed by its own
            // combined label, ignoring case.
            return entries.OrderBy(e => e.Label, StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        private static Dictionary<string, List<MenuEntry>> CosmeticSkillsByTab(Character character)
        {
            var tabs = new Dictionary<string, List<MenuEntry>>();
            var knowledge = character.Inventory?.SkillKnowledge;
            if (knowledge == null) return tabs;

            foreach (var skill in knowledge.GetLearnedItems().OfType<Skill>()
                .Where(s => s.IsCosmetic).OrderBy(s => s.Name))
            {
                // A skill from a SideLoader pack goes to that pack's tab. Any other skill goes to
                // Outward when its ID is non-negative and to Other Mods when it is negative.
                string tab = ModSources.ModOf(skill.ItemID) ?? (skill.ItemID >= 0 ? OutwardTab : OtherModsTab);
                // A pack whose display name equals a fixed tab would otherwise merge into that
                // tab, so its skills are moved to Other Mods.
                if (tab == FavoritesTab || tab == AllTab) tab = OtherModsTab;
                if (!tabs.TryGetValue(tab, out var list)) tabs.Add(tab, list = new List<MenuEntry>());
                list.Add(new SkillEntry(skill));
            }
            return tabs;
        }

        // Pose skills that have always existed for every character.
        private static List<MenuEntry> OutwardEntries(Dictionary<string, List<MenuEntry>> skills)
        {
            var entries = new List<MenuEntry>
            {
                new CastEntry(Character.SpellCastType.Sit, "Sit"),
                new CastEntry(Character.SpellCastType.Idle_Stretch, "Idle Stretch"),
            };
            // Cosmetic skills that were sorted into the Outward tab follow the two built-in poses.
            if (skills.TryGetValue(OutwardTab, out var fromSkills)) entries.AddRange(fromSkills);
            return entries;
        }

        /// <summary>
        /// Uses the same DisplayName rule that ModSources applies to pack folders, so a pack that
        /// resolves to this name shares the tab with the emotes.
        /// </summary>
        public static readonly string TooManyEmotesTab = ModSources.DisplayName("TooManyEmotes");

        public const string FavoritesTab = "Favorites";
        public const string AllTab = "All";
        public const string OutwardTab = "Outward";
        public const string OtherModsTab = "Other Mods";

        public static List<string> Tabs(Character character)
        {
            // Outward is dropped here because it is always listed among the fixed tabs.
            var skillTabs = CosmeticSkillsByTab(character).Keys.Where(k => k != OutwardTab).ToList();
            // The emote tab is listed even when no skill belongs to it, because it always holds
            // the emotes.
            if (!skillTabs.Contains(TooManyEmotesTab)) skillTabs.Add(TooManyEmotesTab);
            skillTabs.Sort(StringComparer.OrdinalIgnoreCase);
            return new[] { FavoritesTab, AllTab, OutwardTab }.Concat(skillTabs).ToList();
        }

        public static List<MenuEntry> Entries(string tab, Character character)
        {
            var cosmetic = CosmeticSkillsByTab(character);
            if (tab == OutwardTab) return OutwardEntries(cosmetic);
            // This mod's own skills, if there are any, come before the sorted emotes.
            if (tab == TooManyEmotesTab) return cosmetic.TryGetValue(tab, out var own) ? own.Concat(EmoteEntries).ToList() : EmoteEntries;
            if (cosmetic.TryGetValue(tab, out var perMod)) return perMod;

            // The catch-all tabs show everything in every category, alphabetically.
            var everything = OutwardEntries(cosmetic)
                .Concat(cosmetic.Where(p => p.Key != OutwardTab).SelectMany(p => p.Value))
                .Concat(EmoteEntries)
                .GroupBy(e => e.Key).Select(g => g.First()).ToList();
            // De-duplication by Key keeps the first occurrence, so a built-in pose beats a skill
            // and a skill beats an emote with the same key. The All tab then re-sorts the
            // remaining entries by label.
            if (tab == AllTab) return everything.OrderBy(e => e.Label, StringComparer.InvariantCultureIgnoreCase).ToList();

            // Favorites keeps its saved ordering.
            if (tab == FavoritesTab)
            {
                var byKey = everything.ToDictionary(e => e.Key);
                // Follows the saved order of Favorites.Keys and drops saved keys that have no
                // current entry, such as skills not learned by this character. ToDictionary cannot
                // meet a duplicate key here, because the keys were de-duplicated above.
                return Favorites.Keys.Where(byKey.ContainsKey).Select(k => byKey[k]).ToList();
            }
            return new List<MenuEntry>();
        }
    }
}
