/*
 * Reads the emote-menu inputs for a given player and suppresses the game's own handling of them.
 * Each query combines a rebindable SideLoader action, read through the player's Rewired inputs,
 * with a keyboard or mouse fallback that counts only for the player owning the mouse. Init must
 * run before any query, because the config entries it binds are read directly. SetOpen marks a
 * player's menu as open, and the Harmony prefixes then skip the game's camera, menu, targeting,
 * quick slot, weapon and interaction updates for that player. After closing, weapon and
 * interaction updates stay skipped until the buttons that closed the menu are released.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TooManyEmotes
{
    // Keeps the game's own input handling from reacting while an emote
    // menu is on screen: camera rotation reads zero, and the menu, targeting,
    // quick slot, weapon and interaction updates are skipped.
    public static class MenuInput
    {
        // Rebindable actions registered through SideLoader's custom keybindings.
        public const string OpenAction = "Emote Menu";
        public const string NextPageAction = "Emote Menu - Next Page";
        public const string PreviousPageAction = "Emote Menu - Previous Page";
        public const string NextCategoryAction = "Emote Menu - Next Category";
        public const string FavoriteAction = "Emote Menu - Toggle Favorite";
        public const string ZoomInAction = "Emote Camera - Zoom In";
        public const string ZoomOutAction = "Emote Camera - Zoom Out";

        private static ConfigEntry<KeyboardShortcut> openKey;
        private static ConfigEntry<KeyboardShortcut> nextCategoryKey;
        private static ConfigEntry<KeyboardShortcut> favoriteKey;
        private static ConfigEntry<string> zoomInInput;
        private static ConfigEntry<string> zoomOutInput;
        public static ConfigEntry<float> MouseSensitivity;

        // Set while this class reads the camera axes itself, so the blocking prefixes let them through.
        internal static bool ReadingAim;
        /// <summary>
        /// When set, this value replaces the mouse wheel delta in every scroll read below.
        /// </summary>
        internal static float? TestScroll;

        public static void Init(ConfigFile config)
        {
            // Each action is registered as a button usable from both keyboard and gamepad, under
            // SideLoader's custom keybindings category.
            foreach (string name in new[] { OpenAction, NextPageAction, PreviousPageAction, NextCategoryAction, FavoriteAction, ZoomInAction, ZoomOutAction })
                SideLoader.CustomKeybindings.AddAction(name,
                    SideLoader.KeybindingsCategory.CustomKeybindings, SideLoader.ControlType.Both, SideLoader.InputType.Button);

            // The key under Escape has no name that works everywhere: BackQuote on US layouts,
            // other key codes on other layouts.
            var defaultOpen = KeyUnderEscape();
            // Bind keeps any value already saved in the config file; the detected key is only the
            // default for a new entry.
            openKey = config.Bind("Menu", "Open key (keyboard)", new KeyboardShortcut(defaultOpen),
                "Keyboard fallback for the 'Emote Menu' binding. Hold, aim, release to play; or tap to keep the menu open and click.");
            // One-time convenience: a config on which the key was auto-chosen is moved to the
            // right key - but a player who typed their own key keeps it.
            if (openKey.Value.MainKey == KeyCode.BackQuote
                && !openKey.Value.Modifiers.Any() && defaultOpen != KeyCode.BackQuote)
            {
                // Runs only when the saved key is a bare BackQuote and the layout reports a
                // different key, so a shortcut with modifiers or any other key is left alone. Once
                // changed, the condition no longer holds on later starts.
                Plugin.Log.LogMessage("Keyboard layout: the key under Escape is " + defaultOpen
                    + ", open key changed from BackQuote");
                openKey.Value = new KeyboardShortcut(defaultOpen);
            }

            nextCategoryKey = config.Bind("Menu", "Next category key (keyboard)",
                new KeyboardShortcut(KeyCode.Tab),
                "Switches between Favorites, All Emotes and Outward (vanilla and other mods' emotes) while the menu is open. The mouse wheel changes page.");
            favoriteKey = config.Bind("Menu", "Toggle favorite key (keyboard)",
                new KeyboardShortcut(KeyCode.F),
                "Adds or removes the highlighted emote from the favorites while the menu is open.");

            // The range on the description holds the value between 0.005 and 0.3.
            MouseSensitivity = config.Bind("Menu", "Mouse sensitivity", 0.04f,
                new ConfigDescription("How fast the mouse moves the selection.",
                    new AcceptableValueRange<float>(0.005f, 0.3f)));
            // Stored as strings rather than shortcuts so the two wheel directions, which are not
            // KeyCodes, can be chosen. ConfiguredInput interprets them.
            zoomInInput = config.Bind("Camera", "Zoom in input (keyboard/mouse)", "WheelUp",
                "Zooms the camera in while an emote plays and the menu is closed: WheelUp, WheelDown, None, or a Unity KeyCode name (e.g. PageUp).");
            zoomOutInput = config.Bind("Camera", "Zoom out input (keyboard/mouse)", "WheelDown",
                "Zooms the camera out while an emote plays and the menu is closed: WheelUp, WheelDown, None, or a Unity KeyCode name (e.g. PageDown).");
        }

        // The key at the physical position below Escape, by the virtual key
        // the current keyboard layout gives it.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetKeyboardLayout(uint threadId);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        // 1 is MAPVK_VSC_TO_VK: scan code to virtual key.
        private static extern uint MapVirtualKeyEx(uint code, uint mapType, IntPtr layout);
        /// <summary>
        /// Passes scan code 0x29 to MapVirtualKeyEx with the current thread's layout and translates
        /// the returned virtual key into a Unity KeyCode. Any unlisted result falls back to
        /// BackQuote, as does an exception from the native calls, for example where user32 is
        /// unavailable.
        /// </summary>
        internal static KeyCode KeyUnderEscape()
        {
            try
            {
                switch (MapVirtualKeyEx(0x29, 1, GetKeyboardLayout(0)))
                {
                    case 0xC0: return KeyCode.BackQuote;
                    case 0xDE: return KeyCode.Quote;
                    case 0xDC: return KeyCode.Backslash;
                    case 0xBA: return KeyCode.Semicolon;
                    case 0xBF: return KeyCode.Slash;
                    case 0xDB: return KeyCode.LeftBracket;
                    case 0xDD: return KeyCode.RightBracket;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Keyboard layout detection failed: " + e.Message); }
            return KeyCode.BackQuote;
        }

        public static string NextCategoryKeyName => nextCategoryKey.Value.ToString();
        public static string FavoriteKeyName => favoriteKey.Value.ToString();

        /// <summary>
        /// Keyboard and mouse fallbacks count only for the player who owns the mouse, so other
        /// local players ignore them.
        /// </summary>
        private static bool OwnsKeyboard(int playerID) => ControlsInput.GetMouseOwner() == playerID;

        private static RewiredInputs Inputs(int playerID)
        {
            // Returns null before the input manager exists or for an unknown player; Down and Held
            // turn that null into false.
            if (ControlsInput.m_playerInputManager == null
                || !ControlsInput.m_playerInputManager.TryGetValue(playerID, out var inputs))
                return null;
            return inputs;
        }

        private static bool Down(int playerID, string action) => Inputs(playerID)?.GetButtonDown(action) ?? false;
        private static bool Held(int playerID, string action) => Inputs(playerID)?.GetButton(action) ?? false;

        /// <summary>
        /// A shortcut bound to None never fires. Every modifier must be held, but extra keys held
        /// alongside are not checked.
        /// </summary>
        private static bool KeyHeld(KeyboardShortcut shortcut) =>
            shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);

        /// <summary>
        /// Only the main key needs a press this frame; the modifiers just need to be held.
        /// </summary>
        private static bool KeyDown(KeyboardShortcut shortcut) =>
            shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);

        public static bool OpenDown(int playerID) =>
            Down(playerID, OpenAction) || (OwnsKeyboard(playerID) && KeyDown(openKey.Value));

        public static bool OpenHeld(int playerID) =>
            Held(playerID, OpenAction) || (OwnsKeyboard(playerID) && KeyHeld(openKey.Value));

        private static float Scroll() => TestScroll ?? Input.mouseScrollDelta.y;

        /// <summary>
        /// Actions and wheel add up without clamping. Next Page pressed while the wheel scrolls
        /// down (negative delta) gives 2, and Next with Previous cancel to 0.
        /// </summary>
        public static int PageStep(int playerID)
        {
            int step = 0;
            if (Down(playerID, NextPageAction)) step++;
            if (Down(playerID, PreviousPageAction)) step--;
            if (OwnsKeyboard(playerID))
            {
                float scroll = Scroll();
                if (scroll < 0f) step++;
                else if (scroll > 0f) step--;
            }
            return step;
        }

        public static bool NextCategory(int playerID) =>
            Down(playerID, NextCategoryAction) || (OwnsKeyboard(playerID) && KeyDown(nextCategoryKey.Value));

        public static bool ToggleFavorite(int playerID) =>
            Down(playerID, FavoriteAction) || (OwnsKeyboard(playerID) && KeyDown(favoriteKey.Value));

        /// <summary>
        /// Interact also confirms, but only when the player's last input came from a gamepad.
        /// </summary>
        public static bool Confirm(int playerID) =>
            ControlsInput.Attack1Press(playerID) || (IsGamepad(playerID) && ControlsInput.Interact(playerID));

        public static bool Cancel(int playerID) =>
            ControlsInput.MenuCancel(playerID) || ControlsInput.Attack2(playerID);

        public static bool IsGamepad(int playerID) => ControlsInput.IsLastActionGamepad(playerID);

        /// <summary>
        /// Zoom reads held inputs, so it repeats every frame while a key or action is held. The sum
        /// is reduced to its sign: the zoom-in action plus a WheelUp binding gives 2 and returns 1.
        /// fromWheel is set only for the mouse owner, when the net step is non-zero and the wheel
        /// moved this frame.
        /// </summary>
        public static int ZoomStep(int playerID, out bool fromWheel)
        {
            fromWheel = false;
            int step = 0;
            if (Held(playerID, ZoomInAction)) step++;
            if (Held(playerID, ZoomOutAction)) step--;
            if (OwnsKeyboard(playerID))
            {
                if (ConfiguredInput(zoomInInput.Value)) step++;
                if (ConfiguredInput(zoomOutInput.Value)) step--;
                fromWheel = step != 0 && Scroll() != 0f;
            }
            return Math.Sign(step);
        }

        private static bool ConfiguredInput(string input)
        {
            // The wheel names and None match exactly, but KeyCode names match case-insensitively.
            // An unknown name never triggers.
            if (string.IsNullOrEmpty(input) || input == "None") return false;
            if (input == "WheelUp") return Scroll() > 0f;
            if (input == "WheelDown") return Scroll() < 0f;
            return Enum.TryParse(input, true, out KeyCode key) && Input.GetKey(key);
        }

        // Shared with the camera controller, which reads the aim while the camera axes are blocked.
        public static Vector2 Aim(int playerID)
        {
            // ReadingAim makes the camera prefixes let these two calls through. The finally block
            // clears it even if a read throws, so the blocking is never left switched off.
            ReadingAim = true;
            try
            {
                return new Vector2(ControlsInput.RotateCameraHorizontal(playerID), ControlsInput.RotateCameraVertical(playerID));
            }
            finally
            {
                ReadingAim = false;
            }
        }

        /// <summary>
        /// Player IDs whose menu is open, and player IDs whose closing buttons are still being
        /// swallowed.
        /// </summary>
        private static readonly HashSet<int> openFor = new HashSet<int>();
        private static readonly HashSet<int> swallowFor = new HashSet<int>();
        /// <summary>
        /// When false, the weapon and interaction prefixes always let the game's methods run,
        /// ignoring both sets.
        /// </summary>
        internal static bool GuardWeaponInputs = true;

        // After closing, the buttons that closed the menu are swallowed until released.
        internal static void SetOpen(int playerID, bool open)
        {
            if (open)
            {
                openFor.Add(playerID);
                return;
            }
            openFor.Remove(playerID);
            // Closing always starts swallowing, even when no button is held; Swallowing ends it on
            // the first check that finds none held.
            swallowFor.Add(playerID);
        }

        private static bool ActionHeld(int playerID, ControlsInput.GameplayActions action)
        {
            var inputs = Inputs(playerID);
            string name = ControlsInput.GetGameplayActionName(action);
            // GetButtonUp also counts the release frame, so the release that ends a press is still
            // swallowed.
            return inputs != null && (inputs.GetButton(name) || inputs.GetButtonUp(name));
        }

        private static bool MenuButtonsHeld(int playerID) =>
            ControlsInput.Attack1Press(playerID) || ControlsInput.Attack1Release(playerID)
            || ActionHeld(playerID, ControlsInput.GameplayActions.Attack2)
            || ControlsInput.InteractHold(playerID) || ControlsInput.InteractUp(playerID);

        /// <summary>
        /// Removes the player and stops swallowing on the first call that finds none of the menu
        /// buttons held. Until then, weapon and interaction updates stay skipped.
        /// </summary>
        internal static bool Swallowing(int playerID)
        {
            if (!swallowFor.Contains(playerID)) return false;
            if (MenuButtonsHeld(playerID)) return true;
            swallowFor.Remove(playerID);
            return false;
        }

        public static bool IsOpenFor(int playerID) => openFor.Contains(playerID);

        // Called from the Harmony prefixes below.
        private static bool Pass(int playerID, ref float result)
        {
            // Returning false skips the game's method, and the value it would have returned is
            // replaced by zero.
            if (ReadingAim || !openFor.Contains(playerID)) return true;
            result = 0f;
            return false;
        }

        private static bool SwallowingFor(LocalCharacterControl control)
        {
            var character = control.Character;
            // Calling this also ends the swallow state once no menu button is held, because
            // Swallowing removes the player.
            return character != null && character.OwnerPlayerSys != null && Swallowing(character.OwnerPlayerSys.PlayerID);
        }

        private static bool MenuOpenFor(LocalCharacterControl control)
        {
            var character = control.Character;
            return character != null && character.OwnerPlayerSys != null && openFor.Contains(character.OwnerPlayerSys.PlayerID);
        }

        /// <summary>
        /// Both camera axes read zero for a player whose menu is open, except inside Aim.
        /// </summary>
        [HarmonyPatch(typeof(ControlsInput), "RotateCameraHorizontal")]
        private static class BlockCameraHorizontal
        {
            private static bool Prefix(int _playerID, ref float __result) => Pass(_playerID, ref __result);
        }

        [HarmonyPatch(typeof(ControlsInput), "RotateCameraVertical")]
        private static class BlockCameraVertical
        {
            private static bool Prefix(int _playerID, ref float __result) => Pass(_playerID, ref __result);
        }

        [HarmonyPatch(typeof(LocalCharacterControl), "UpdateMenuInputs")]
        private static class BlockGameMenus
        {
            /// <summary>
            /// Game menu inputs are skipped only while the menu is open, not while closing buttons
            /// are being swallowed.
            /// </summary>
            private static bool Prefix(LocalCharacterControl __instance) => !MenuOpenFor(__instance);
        }

        [HarmonyPatch(typeof(LocalCharacterControl), "UpdateTargeting")]
        private static class BlockTargeting
        {
            private static bool Prefix(LocalCharacterControl __instance) => !MenuOpenFor(__instance);
        }

        [HarmonyPatch(typeof(LocalCharacterControl), "UpdateQuickSlots")]
        private static class BlockQuickSlots
        {
            private static bool Prefix(LocalCharacterControl __instance) => !MenuOpenFor(__instance);
        }

        [HarmonyPatch(typeof(LocalCharacterControl), "UpdateWeapon")]
        private static class BlockWeapon
        {
            /// <summary>
            /// MenuOpenFor is checked first, so SwallowingFor, and its removal of the player, only
            /// runs once the menu is closed.
            /// </summary>
            private static bool Prefix(LocalCharacterControl __instance) =>
                !GuardWeaponInputs || (!MenuOpenFor(__instance) && !SwallowingFor(__instance));
        }

        [HarmonyPatch(typeof(LocalCharacterControl), "UpdateInteraction")]
        private static class BlockInteraction
        {
            private static bool Prefix(LocalCharacterControl __instance) =>
                !GuardWeaponInputs || (!MenuOpenFor(__instance) && !SwallowingFor(__instance));
        }
    }
}
