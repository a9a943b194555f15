// Stand-in for UnityEngine's AssetBundle and its requests (the Unity engine is not available here).
// A bundle is a placeholder text file, one clip a line: `<clip name> <length in seconds> [loop]`,
// `#` starts a comment. Loads finish at once.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object[] allAssets { get; internal set; }
    }

    public class AssetBundle : Object
    {
        // Unity refuses a bundle while one of the same name is loaded.
        static readonly HashSet<string> loaded = new HashSet<string>();

        readonly List<AnimationClip> clips;

        AssetBundle(string name, List<AnimationClip> clips)
        {
            this.name = name;
            this.clips = clips;
        }

        // A missing, malformed or already loaded bundle gives a null assetBundle.
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest { isDone = true };
            string name = Path.GetFileName(path);
            if (!File.Exists(path) || loaded.Contains(name)) return request;
            var clips = new List<AnimationClip>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                bool loop = parts.Length == 3 && parts[2] == "loop";
                if (parts.Length != 2 && !loop || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float length))
                {
                    return request;
                }
                clips.Add(new AnimationClip(parts[0], length, loop));
            }
            loaded.Add(name);
            request.assetBundle = new AssetBundle(name, clips);
            return request;
        }

        public AssetBundleRequest LoadAllAssetsAsync<T>()
        {
            return new AssetBundleRequest { isDone = true, allAssets = clips.OfType<T>().Cast<Object>().ToArray() };
        }

        // Unloading all loaded objects destroys the clips too, as in Unity.
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(name);
            if (unloadAllLoadedObjects)
            {
                foreach (var clip in clips) DestroyImmediate(clip);
            }
            DestroyImmediate(this);
        }
    }
}
