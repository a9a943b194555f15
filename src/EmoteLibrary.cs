/*
 * Loads animation clips from a fixed list of asset bundles in one directory as a coroutine,
 * reading each bundle asynchronously and keeping the first clip found for each name. Once every
 * bundle has been read, Build turns the clips into emotes: Parse reads each clip name into an
 * Emote, and Build gathers members of a sync group into one shared list. It then fills All, ByName
 * and the alphabetical Menu, and only after that does Load set Ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TooManyEmotes
{
    public static class EmoteLibrary
    {
        internal static readonly string[] BundleNames =
        {
            "emotes_complementary",
            "emotes_0",
            "emotes_1",
            "emotes_2",
            "emotes_3",
            "emotes_special",
        };

        public static readonly List<Emote> All = new List<Emote>();
        public static readonly Dictionary<string, Emote> ByName = new Dictionary<string, Emote>();
        public static List<Emote> Menu = new List<Emote>();

        // Set once Load() has finished loading the bundles asynchronously.
        public static bool Ready { get; private set; }
        internal static readonly List<AssetBundle> Bundles = new List<AssetBundle>();

        // Some clips are shipped without a usable display name.
        static readonly Dictionary<string, string> DisplayNameOverrides = new Dictionary<string, string>
        {
            ["death"] = "Death Pose",
            ["rps"] = "Rock Paper Scissors",
        };

        public static IEnumerator Load(string assetsDir)
        {
            var timer = Stopwatch.StartNew();
            var clips = new Dictionary<string, AnimationClip>();

            // Bundles are read in this order, so a clip from an earlier bundle wins over a clip
            // with the same name in a later one.
            foreach (var bundleName in BundleNames)
            {
                string path = Path.Combine(assetsDir, bundleName);
                var request = AssetBundle.LoadFromFileAsync(path);
                // Yielding on the request lets the caller's coroutine resume only when the file
                // has been read, which spreads loading over frames.
                yield return request;

                var bundle = request.assetBundle;
                // An unreadable bundle is logged and skipped, and the remaining bundles still
                // load.
                if (bundle == null)
                {
                    Plugin.Log.LogError($"Failed to load emote bundle {path}");
                    continue;
                }
                Bundles.Add(bundle);

                var assets = bundle.LoadAllAssetsAsync<AnimationClip>();
                yield return assets;
                foreach (var clip in assets.allAssets.OfType<AnimationClip>())
                    if (!clips.ContainsKey(clip.name)) clips.Add(clip.name, clip);
            }

            // Build waits for every bundle because a _start clip may need a _loop clip that sits
            // in another bundle.
            Build(clips);
            Ready = true;
            Plugin.Log.LogMessage($"Emote library loaded in {timer.ElapsedMilliseconds} ms (in the background)");
        }

        static void Build(Dictionary<string, AnimationClip> clips)
        {
            var groups = new Dictionary<string, List<Emote>>();

            foreach (var clip in clips.Values)
            {
                if (clip.name.EndsWith("_loop")) continue; // merged into its _start clip
                var emote = Parse(clip, clips);
                // A null result means the name had a bad format. If a second clip parses to the
                // same Name, such as "wave" after "wave_start" with "wave_loop", only the first
                // one reached is kept.
                if (emote == null || ByName.ContainsKey(emote.Name)) continue;

                if (emote.SyncGroupName.Length > 0)
                {
                    if (!groups.TryGetValue(emote.SyncGroupName, out var list))
                        groups.Add(emote.SyncGroupName, list = new List<Emote>());
                    // Layered members sit at their layer index, with gaps padded by nulls;
                    // unlayered ones are appended, as is a member already in that slot.
                    if (emote.SyncLayer >= 0)
                    {
                        while (list.Count <= emote.SyncLayer) list.Add(null);
                        // Example in group "dance": "dance.layer_1.b" gives [null, b], "dance.a"
                        // then gives [null, b, a], and "dance.layer_1.c" gives [null, c, a, b].
                        if (list[emote.SyncLayer] != null) list.Add(list[emote.SyncLayer]);
                        list[emote.SyncLayer] = emote;
                    }
                    else
                    {
                        list.Add(emote);
                    }
                    // Every member points at the same list object, so the nulls removed below
                    // disappear for all of them.
                    emote.SyncGroup = list;
                }

                All.Add(emote);
                ByName.Add(emote.Name, emote);
            }

            // Removing the padding shifts the indices, and ShownInMenu then lists only the member
            // now at index 0 of each group.
            foreach (var list in groups.Values) list.RemoveAll(e => e == null);
            Menu = All.Where(e => e.ShownInMenu).OrderBy(e => e.DisplayName, StringComparer.InvariantCultureIgnoreCase).ToList();

            Plugin.Log.LogMessage($"Loaded {clips.Count} clips: {All.Count} emotes, {Menu.Count} in menu, {groups.Count} sync groups.");
        }

        static Emote Parse(AnimationClip clip, Dictionary<string, AnimationClip> clips)
        {
            var emote = new Emote { Clip = clip };
            string remainder = clip.name;

            // "<name>_start" + "<name>_loop" -> one emote with an idle loop segment (single clips only).
            if (remainder.Contains("_start") && !remainder.Contains("_start_") &&
                clips.TryGetValue(remainder.Replace("_start", "_loop"), out var loop))
            {
                emote.LoopClip = loop;
                remainder = remainder.Replace("_start", "");
            }
            else if (remainder.Contains("_pose"))
            {
                emote.IsPose = true;
                remainder = remainder.Replace("_pose", "");
            }

            string group = remainder;
            if (remainder.Contains("."))
            {
                var segments = remainder.Split('.');
                // Names such as ".a" or "a.b.c.d" are rejected.
                if (segments.Length > 3 || segments[0].Length == 0)
                {
                    Plugin.Log.LogWarning($"Unexpected emote name format: {clip.name}");
                    return null;
                }

                emote.SyncGroupName = segments[0];
                emote.VariantName = Prettify(segments[segments.Length - 1]);
                if (segments.Length == 3)
                {
                    var qualifier = segments[1].ToLowerInvariant();
                    // "layer_2" sets layer 2. A qualifier with an unreadable number or any other
                    // word except "random" is ignored.
                    if (qualifier.StartsWith("layer_") && int.TryParse(qualifier.Substring(6), out int layer))
                        emote.SyncLayer = layer;
                    else if (qualifier == "random")
                        emote.RandomInGroup = true;
                }
                // The qualifier is dropped from the key, so "dance.layer_0.left" is stored in
                // ByName as "dance.left".
                remainder = segments[0] + "." + segments[segments.Length - 1];
                group = segments[0];
            }

            emote.Name = remainder;
            // The label comes from the group, not the variant, so "rock_paper.x" is shown as "Rock
            // Paper".
            emote.DisplayName = DisplayNameOverrides.TryGetValue(group, out var display) ? display : Prettify(group);
            return emote;
        }

        static string Prettify(string name)
        {
            // ToTitleCase raises each word's first letter but leaves words that are fully upper
            // case as they are.
            string s = name.Replace('_', ' ').Trim();
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s);
        }
    }
}
