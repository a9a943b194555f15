using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TooManyEmotes
{
    // The start that BepInEx calls: binds the settings, hooks up the parts and, each frame, opens
    // the wheel and drives the emote camera for every local player.
    [BepInPlugin(GUID, "TooManyEmotes", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "TooManyEmotes";

        public static ManualLogSource Log;
        // Extra diagnostics in the log; the self test turns it on.
        public static bool Verbose;

        public static ConfigEntry<int> SlotsPerPage;
        public static ConfigEntry<bool> ShowPreview;
        public static ConfigEntry<bool> UnequipLeftHand;
        public static ConfigEntry<bool> DrawWeaponAfterEmote;

        bool wasOnline;

        void Awake()
        {
            Log = Logger;
            SlotsPerPage = Config.Bind("Menu", "Slots per page", 8,
                new ConfigDescription("How many emotes one page of the wheel shows.", new AcceptableValueRange<int>(6, 16)));
            ShowPreview = Config.Bind("Menu", "Show preview", true,
                "Shows the hovered emote on a copy of your character in the middle of the wheel.");
            UnequipLeftHand = Config.Bind("Emotes", "Unequip left hand", true,
                "Puts the left-hand item (shield, torch, lantern) away while an emote plays, and equips it again after.");
            DrawWeaponAfterEmote = Config.Bind("Emotes", "Draw weapon after emote", true,
                "Draws the weapon again after an emote for which it was sheathed.");

            Favorites.Bind(Config);
            EmoteNetwork.Init(Config);
            MenuInput.Init(Config);
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);

            // The bundles sit beside the DLL and load in the background.
            StartCoroutine(EmoteLibrary.Load(Path.GetDirectoryName(Info.Location)));
            TestHarness.StartIfRequested(gameObject);
        }

        void Update()
        {
            // A client that has just joined a room asks the others what they are playing.
            bool online = PhotonNetwork.inRoom && !PhotonNetwork.offlineMode;
            if (online && !wasOnline) EmoteNetwork.SendHello();
            wasOnline = online;

            if (CharacterManager.Instance == null) return;
            foreach (var character in CharacterManager.Instance.Characters.Values)
            {
                if (character == null || !character.IsLocalPlayer || character.OwnerPlayerSys == null) continue;
                int playerID = character.OwnerPlayerSys.PlayerID;

                var menu = RadialMenu.For(character);
                if (menu != null && !menu.IsOpen && MenuInput.OpenDown(playerID)) menu.Open();

                var controller = character.GetComponent<EmoteController>();
                int zoom = MenuInput.ZoomStep(playerID, out bool notch);
                EmoteCamera.UpdateFor(character, controller != null && controller.EmoteActive,
                    menu != null && menu.IsOpen, zoom, notch);
            }
        }
    }
}
