using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TooManyEmotes.Example;
using UnityEngine;
using Xunit;

namespace TooManyEmotes.Tests
{
    // The example host, started once for the test process: the plugin's statics and Harmony
    // patches are process-wide, so every test that uses it runs in this one collection.
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    public class HostFixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tme-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly List<string> Log = new List<string>();
        public Host Host { get; }

        public HostFixture()
        {
            ManualLogSource.Logged += line => { lock (Log) Log.Add(line); };
            Host = Host.Start(Path.Combine(Root, "BepInEx"));
            Run("wait 1");
        }

        public Character Player => Host.World.LocalPlayer;
        public Character Remote => Host.World.RemotePlayer;
        public Character Split => Host.World.SplitPlayer;

        // Runs the example's commands, one a line, and returns what `show` printed.
        public string Run(params string[] lines)
        {
            var output = new StringWriter();
            foreach (var line in lines) Host.Run(line, output);
            return output.ToString();
        }

        // What the action writes to the console, such as the Photon stand-in's raised events.
        public static string Printed(Action action)
        {
            var printed = new StringWriter();
            var console = Console.Out;
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        public static string ConfigText => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", Plugin.GUID + ".cfg"));

        // A new item of the prefab with this name, equipped on the player.
        public Equipment Equip(string name)
        {
            var prefab = ResourcesPrefabManager.ITEM_PREFABS.Values.First(i => i.Name == name);
            var item = (Equipment)ItemManager.Instance.GenerateItemNetwork(prefab.ItemID);
            Player.Inventory.TakeItem(item, false);
            Player.Inventory.EquipItem(item, false);
            return item;
        }

        // Leaves the local players as a test found them: wheel closed, no emote, pose or zoom.
        public void Reset()
        {
            foreach (var player in new[] { Player, Split })
            {
                var menu = RadialMenu.For(player);
                if (menu.IsOpen) menu.Close();
                EmoteController.For(player).StopAll();
            }
            EmoteController.For(Remote).Stop();
            Run("wait 3");
        }
    }
}
