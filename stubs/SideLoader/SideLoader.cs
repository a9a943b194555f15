// Stand-in for SideLoader, the mod API the plugin builds on (not available here): its loaded
// content packs, the item templates they hold and its custom keybindings.
using System;
using System.Collections.Generic;

namespace SideLoader
{
    public enum KeybindingsCategory
    {
        CustomKeybindings,
    }

    public enum ControlType
    {
        Both = 2,
    }

    public enum InputType
    {
        Button = 1,
    }

    public static class SL
    {
        // True once every pack has been read.
        public static bool PacksLoaded { get; private set; }

        // The pack dictionaries by kind of pack; plugins read them by reflection.
        static readonly Dictionary<string, SLPack> folderPacks = new Dictionary<string, SLPack>();
        static readonly Dictionary<string, SLPack> bundlePacks = new Dictionary<string, SLPack>();
        static readonly Dictionary<string, SLPack> embeddedArchivePacks = new Dictionary<string, SLPack>();

        // Host-only: a folder pack that was read from disk.
        public static void AddFolderPack(SLPack pack)
        {
            folderPacks[pack.Name] = pack;
        }

        // Host-only: the game has finished loading packs.
        public static void FinishLoading()
        {
            PacksLoaded = true;
        }
    }

    public class SLPack
    {
        public string Name;
        public string ActualFolderName;
        public bool IsInLegacyFolder;

        readonly Dictionary<Type, Dictionary<string, object>> content = new Dictionary<Type, Dictionary<string, object>>();

        // Host-only: a template read from the pack's files, under the name of its file.
        public void AddContent(string fileName, object template)
        {
            if (!content.TryGetValue(template.GetType(), out var ofType))
                content.Add(template.GetType(), ofType = new Dictionary<string, object>());
            ofType[fileName] = template;
        }

        public Dictionary<string, object> GetContentOfType<T>() =>
            content.TryGetValue(typeof(T), out var ofType) ? ofType : new Dictionary<string, object>();
    }

    // An item template: a copy of the game's item Target_ItemID, made as New_ItemID.
    public class SL_Item
    {
        public int Target_ItemID = -1;
        public int New_ItemID = -1;
        public string Name;
    }

    public static class CustomKeybindings
    {
        // Host-only: the actions registered so far, in order.
        public static readonly List<string> Actions = new List<string>();

        public static void AddAction(string name, KeybindingsCategory category, ControlType controlType, InputType type)
        {
            if (!Actions.Contains(name)) Actions.Add(name);
        }
    }
}
