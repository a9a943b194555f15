/*
 * Maps item IDs created by SideLoader packs to a readable pack name, which is used to group skills
 * into tabs. The map is built once, on the first lookup after SideLoader reports its packs loaded,
 * by reading SideLoader's pack dictionaries through reflection. DisplayName trims a leading prefix
 * from each pack folder name and splits it into spaced words.
 */
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace TooManyEmotes
{
    public static class ModSources
    {
        private static Dictionary<int, string> modByItemID;

        // The display name of the SideLoader pack that created an item, or null.
        public static string ModOf(int itemID)
        {
            // Before the packs load, lookups return null without building the map, so a later call
            // builds it once.
            if (modByItemID == null && SL.PacksLoaded) Build();
            return modByItemID != null && modByItemID.TryGetValue(itemID, out var name) ? name : null;
        }

        // Every item SideLoader created remembers which pack created it.
        private static void Build()
        {
            modByItemID = new Dictionary<int, string>();
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            // A missing field, or one that is not a dictionary, is skipped rather than failing the
            // whole build.
            foreach (string fieldName in new[] { "folderPacks", "bundlePacks", "embeddedArchivePacks" })
            {
                var dictionary = typeof(SL).GetField(fieldName, statics)?.GetValue(null) as IDictionary;
                if (dictionary == null) continue;
                foreach (object value in dictionary.Values)
                {
                    var pack = value as SLPack;
                    if (pack == null) continue;
                    string modName = DisplayName(FolderName(pack));
                    // Entries with a new ID of -1, or one equal to the target's ID, are not
                    // counted. When two packs claim one ID, the pack read last wins.
                    foreach (SL_Item content in pack.GetContentOfType<SL_Item>().Values)
                        if (content.New_ItemID != -1 && content.New_ItemID != content.Target_ItemID)
                            modByItemID[content.New_ItemID] = modName;
                }
            }
            Plugin.Log.LogMessage($"Found {modByItemID.Count} items created by SideLoader packs");
        }

        private static string FolderName(SLPack pack)
        {
            string folder = pack.IsInLegacyFolder ? pack.Name : pack.ActualFolderName;
            if (string.IsNullOrEmpty(folder)) folder = pack.Name;
            var sorting = folder.IndexOf('-');
            // Drops everything up to the first dash if that dash is neither the first nor the last
            // character: '01-MyPack' gives 'MyPack', while '-MyPack' stays whole.
            return sorting > 0 && sorting < folder.Length - 1 ? folder.Substring(sorting + 1) : folder;
        }

        // 'I_am_the_lich' -> 'I am the lich'
        public static string DisplayName(string name)
        {
            var sb = new StringBuilder();
            string spaced = name.Replace('_', ' ');
            for (int i = 0; i < spaced.Length; i++)
            {
                char c = spaced[i];
                // An upper-case letter starts a new word unless a space already comes before it,
                // so 'TooManyEmotes' becomes 'Too Many Emotes'. Consecutive capitals are split
                // too, so 'UI' gives 'U I'.
                if (char.IsUpper(c) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                // A space is kept only after a non-space, which collapses runs of spaces and drops
                // leading ones; Trim removes a trailing one.
                if (c != ' ' || (sb.Length > 0 && sb[sb.Length - 1] != ' ')) sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
