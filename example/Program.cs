// The example host: plays BepInEx's part (a config folder, a manager object with the plugin) and
// the engine's (frames of simulated time, input from standard input) around the game world that
// World builds.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace TooManyEmotes.Example
{
    /// <summary>
    /// Start builds the level and adds the plugin; Run then drives it one input line at a time, and
    /// Show prints what those frames produced.
    /// </summary>
    public class Host
    {
        public World World { get; private set; }
        public Plugin Plugin { get; private set; }

        // The level first, then the plugin, as BepInEx loads plugins into a running game.
        public static Host Start(string bepInExRoot)
        {
            // Set before the plugin component is added, so the plugin finds this root from the
            // moment it exists.
            Paths.SetRoot(bepInExRoot);
            var host = new Host { World = World.Build() };
            var manager = new GameObject("BepInEx_Manager");
            host.Plugin = manager.AddComponent<Plugin>();
            return host;
        }

        // Runs one command line; input commands take one frame, `wait` as many as its seconds.
        public void Run(string line, TextWriter output)
        {
            // A null separator splits on any whitespace and empty entries are dropped, so "mouse
            // 10 -5" gives the three words mouse, 10 and -5.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and comment lines run no frame.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            // Arguments are not checked: a missing word throws IndexOutOfRangeException, a bad
            // number FormatException, and an unknown key name ArgumentException.
            switch (words[0])
            {
                case "hold":
                    Input.SetKey(Key(words[1]), true);
                    EngineHost.RunFrame();
                    break;
                case "release":
                    Input.SetKey(Key(words[1]), false);
                    EngineHost.RunFrame();
                    break;
                // Down and up fall in separate frames, so a press costs two frames and each state
                // is seen for one.
                case "press":
                    Input.SetKey(Key(words[1]), true);
                    EngineHost.RunFrame();
                    Input.SetKey(Key(words[1]), false);
                    EngineHost.RunFrame();
                    break;
                case "mouse":
                    Input.SetMouseMove(Number(words[1]), Number(words[2]));
                    EngineHost.RunFrame();
                    break;
                case "stick":
                    Input.SetRightStick(Number(words[1]), Number(words[2]));
                    EngineHost.RunFrame();
                    break;
                case "scroll":
                    Input.SetScroll(Number(words[1]));
                    EngineHost.RunFrame();
                    break;
                case "wait":
                    EngineHost.Run(Number(words[1]));
                    break;
                case "net":
                    // A word can never be empty after splitting, so "-" stands for an empty emote
                    // name; "net stop player2 - 0 2" sends op stop, UID player2, no emote, time 0,
                    // from sender 2.
                    Receive(words[1], words[2], words[3] == "-" ? "" : words[3], Number(words[4]), int.Parse(words[5]));
                    EngineHost.RunFrame();
                    break;
                case "show":
                    Show(output);
                    break;
                default:
                    output.WriteLine("unknown command: " + line);
                    break;
            }
        }

        // Another player's plugin sends [magic, op, UID, emote, time] on the configured event code.
        void Receive(string op, string uid, string emote, float time, int sender)
        {
            // Bind hands back the entry with the value the config holds; 113 is used only when the
            // config has none.
            var code = Plugin.Config.Bind("Network", "Photon event code", 113);
            // The cast keeps only the low byte, so a configured code arrives unchanged only within
            // 0 to 255.
            PhotonNetwork.RaiseEventFromOther((byte)code.Value, new object[] { "TME1", op, uid, emote, time }, sender);
        }

        public void Show(TextWriter output)
        {
            foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.enabled && t.text.Length > 0))
            {
                // Each local player has a UI of their own.
                var ui = text.GetComponentInParent<CharacterUI>();
                // The null check matters: without it, a text outside any CharacterUI would match
                // the first character whose CharacterUI is also null.
                var owner = CharacterManager.Instance.Characters.Values.FirstOrDefault(c => ui != null && c.CharacterUI == ui);
                // Line breaks become " / " so each text stays on one output line.
                output.WriteLine($"[show] text {text.name} ({(owner != null ? owner.Name : "no player")}): {text.text.Replace("\n", " / ")}");
            }
            // Every animator: the characters' and the wheel's preview copy.
            foreach (var animator in UnityEngine.Object.FindObjectsOfType<Animator>())
            {
                var character = animator.GetComponent<Character>();
                // Climbing to the root lets an animator with no Character be named by its top
                // object.
                var top = animator.transform;
                while (top.parent != null) top = top.parent;
                var playing = animator.HostPlaying().Select(p => $"{p.clip} t={p.time:0.00} w={p.weight:0.00}");
                // Write, not WriteLine: the line is finished below, either bare or with the
                // character's hands.
                output.Write($"[show] {(character != null ? character.Name : top.name)}: {string.Join(", ", playing)}; "
                    + $"SpellType {animator.GetInteger("SpellType")}");
                if (character == null)
                {
                    output.WriteLine();
                    continue;
                }
                output.WriteLine($"; right hand {(character.CurrentWeapon != null ? character.CurrentWeapon.Name + (character.Sheathed ? " (sheathed)" : " (drawn)") : "empty")}, "
                    + $"left hand {(character.LeftHandEquipment != null ? character.LeftHandEquipment.Name : "empty")}");
                // Distance is measured to a point 1.5 m above the character's position; with no
                // camera nothing more is printed.
                var camera = character.CharacterCamera != null ? character.CharacterCamera.CameraScript : null;
                if (camera != null)
                    output.WriteLine($"[show] {character.Name} camera distance "
                        + $"{Vector3.Distance(camera.transform.position, character.transform.position + Vector3.up * 1.5f):0.00} m");
            }
        }

        /// <summary>
        /// Case is ignored, so "hold space" and "hold Space" pick the same KeyCode.
        /// </summary>
        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>
        /// The invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }

    public static class Program
    {
        public static void Main()
        {
            var host = Host.Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            string line;
            while ((line = Console.ReadLine()) != null)
                host.Run(line, Console.Out);
        }
    }
}
