/*
 * Keeps the favorite emote keys as an ordered list, persisted in one config entry joined with '|'.
 * Bind must run before Toggle.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace TooManyEmotes
{
    public static class Favorites
    {
        static ConfigEntry<string> entry;
        static List<string> keys = new List<string>();

        public static IReadOnlyList<string> Keys { get { return keys; } }

        public static void Bind(ConfigFile config)
        {
            entry = config.Bind("Menu", "Favorites", "",
                "Favorite emotes, in menu order (managed from the emote menu).");
            // Empty pieces and duplicates are dropped, so "a||b|a" loads as [a, b].
            keys = entry.Value.Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
        }

        public static bool Contains(string key) { return keys.Contains(key); }

        public static void Toggle(string key)
        {
            // Present keys are removed and new ones appended, keeping menu order; the whole list
            // is written back.
            if (!keys.Remove(key)) keys.Add(key);
            entry.Value = string.Join("|", keys);
        }
    }
}
