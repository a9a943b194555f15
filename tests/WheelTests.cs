/*
 * Drives the radial wheel through the host's scripted input commands, such as press, hold, mouse,
 * stick, scroll, wait and show. It checks what the wheel, the emote controller and the player's
 * character do in response. xUnit builds a new instance for each test, so the constructor resets
 * the host and fetches the first player's wheel and controller every time. Tests that swap global
 * state, such as the favourites binding or SideLoader's pack tables, put it back in finally blocks
 * so later tests get the plugin's own state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SideLoader;
using UnityEngine;
using Xunit;

namespace TooManyEmotes.Tests
{
    // The wheel, favourites, the game's poses and skills, the preview, a split-screen player's
    // wheel on the gamepad.
    [Collection("host")]
    public class WheelTests
    {
        readonly HostFixture host;
        readonly RadialMenu menu;
        readonly EmoteController controller;

        public WheelTests(HostFixture host)
        {
            this.host = host;
            // Reset runs before the wheel and controller are fetched, so no test starts from the
            // wheel state the previous test left.
            host.Reset();
            menu = RadialMenu.For(host.Player);
            controller = EmoteController.For(host.Player);
        }

        // A tap leaves the wheel open on the given tab.
        void OpenOn(string tab)
        {
            host.Run("press BackQuote", "wait 0.3");
            // The tab is set after the wait, on the wheel that is already open.
            menu.SetCategory(tab);
        }

        [Fact]
        public void HoldAimReleasePlaysTheHoveredEntry()
        {
            host.Run("hold BackQuote");
            menu.SetCategory(MenuCatalog.TooManyEmotesTab);
            // With the key still held, moving the mouse right aims at slot 2, the right-hand slot
            // in the aim mapping tested below. Releasing the key then plays that entry and closes
            // the wheel.
            host.Run("mouse 30 0", "wait 0.3");
            var hovered = (EmoteEntry)menu.HoveredEntry;
            Assert.Equal(2, menu.Hovered);
            host.Run("release BackQuote", "wait 0.5");
            Assert.False(menu.IsOpen);
            Assert.Same(hovered.Emote, controller.Current);
        }

        [Fact]
        public void SplitScreenGamepadPlayerAimsWithTheStickPagesAndPlaysOnTheirOwnCharacter()
        {
            // host.Split is a second local player with a wheel of its own, so it is opened and
            // checked separately from the first player's.
            var padMenu = RadialMenu.For(host.Split);
            host.Run("hold JoystickButton7");
            padMenu.SetCategory(MenuCatalog.TooManyEmotesTab);
            var show = host.Run("stick 1 0", "wait 0.2", "stick 0 0", "wait 0.2", "show");
            // The stick springing back into its dead zone keeps the hover.
            Assert.Equal(2, padMenu.Hovered);
            // The split player's texts carry the "(Player 3)" tag, which keeps them apart from the
            // first player's.
            Assert.Contains($"text Name (Player 3): {padMenu.HoveredEntry.Label}", show);
            Assert.Contains("text Hint (Player 3): Stick: choose   center: stop / Page / Category / Favorite: see Controls", show);
            Assert.False(menu.IsOpen);
            // This button pages forward, from page 0 to page 1, while the hovered slot stays at 2.
            host.Run("press JoystickButton5");
            Assert.Equal(1, padMenu.Page);

            var chosen = (EmoteEntry)padMenu.HoveredEntry;
            // Printed collects what is printed during the release; the play message names player3
            // and the chosen emote's name.
            var sent = HostFixture.Printed(() => host.Run("release JoystickButton7", "wait 0.5"));
            Assert.Same(chosen.Emote, EmoteController.For(host.Split).Current);
            // The first player's controller stays idle, so the emote went only to the split
            // player's character.
            Assert.Null(controller.Current);
            Assert.Contains($"[TME1, play, player3, {chosen.Emote.Name}, 0.00]", sent);

            // The keyboard opens only the mouse owner's wheel.
            host.Run("press BackQuote", "wait 0.3");
            Assert.True(menu.IsOpen);
            Assert.False(padMenu.IsOpen);
        }

        [Fact]
        public void OpenWheelPagesShowsItsTextsAndBlocksTheGamesInputs()
        {
            var player = host.Player;
            OpenOn(MenuCatalog.TooManyEmotesTab);
            Assert.True(menu.IsOpen);
            // Scrolling down once goes to page 2, and aiming up hovers slot 0. With 8 slots per
            // page, Label0 shows entry 1 × 8 + 0 = 8.
            var show = host.Run("scroll -1", "mouse 0 30", "show");
            Assert.Contains("Too Many Emotes</color></b>", show);
            Assert.Contains($"text Title (Player 1): page 2/{menu.PageCount}", show);
            Assert.Contains($"text Label0 (Player 1): {menu.Entries[8].Label}", show);
            Assert.Contains("text Hint (Player 1): Wheel: page   Tab: category / F: favorite   center: stop", show);
            // From the last tab, Too Many Emotes, Tab wraps around to Favorites, the first tab in
            // the order tested below.
            host.Run("press Tab");
            Assert.Equal(MenuCatalog.FavoritesTab, menu.Category);

            var camera = player.CharacterCamera.CameraScript.transform;
            var view = camera.rotation;
            host.Run("mouse 200 0", "press I", "press T", "wait 0.2");
            Assert.Equal(view, camera.rotation);
            Assert.False(player.CharacterUI.IsMenuFocused);
            Assert.False(player.TargetingSystem.Locked);

            // Right click closes the wheel with nothing played.
            host.Run("press Mouse1", "wait 0.2");
            Assert.False(menu.IsOpen);
            Assert.Null(controller.Current);
            // Once the wheel is closed, the same mouse movement turns the camera again, which
            // shows the blocking ended with the wheel.
            host.Run("mouse 200 0");
            Assert.NotEqual(view, camera.rotation);
        }

        [Fact]
        public void ClickThatPicksAnEmoteCausesNoAttack()
        {
            var player = host.Player;
            if (player.Sheathed) player.SheatheInput();
            OpenOn(MenuCatalog.TooManyEmotesTab);
            // A full click on slot 0 picks that entry. The test then waits a second so that any
            // attack the click set off would show up in the checks below.
            host.Run("mouse 0 30", "hold Mouse0", "wait 0.2", "release Mouse0", "wait 1");
            Assert.False(menu.IsOpen);
            // An attack would leave locomotion and end the emote, or draw the weapon.
            Assert.True(controller.IsEmoting);
            Assert.True(player.Sheathed);
        }

        [Fact]
        public void FavoriteIsStarredListedAndSaved()
        {
            OpenOn(MenuCatalog.TooManyEmotesTab);
            host.Run("mouse 0 30");
            var key = menu.HoveredEntry.Key;
            // F toggles the hovered entry as a favourite. The star is added to its name, and the
            // key is written to the config file at once.
            var show = host.Run("press F", "show");
            Assert.Contains($"text Name (Player 1): {menu.HoveredEntry.Label} *", show);
            Assert.Contains("Favorites = " + key, HostFixture.ConfigText);
            menu.SetCategory(MenuCatalog.FavoritesTab);
            Assert.Equal(new[] { key }, menu.Entries.Select(e => e.Key));

            // The saved list is read back on the next start.
            Favorites.Bind(new ConfigFile(host.Host.Plugin.Config.ConfigFilePath, false));
            Assert.Equal(new[] { key }, Favorites.Keys);
            Favorites.Bind(host.Host.Plugin.Config);

            // On the Favorites tab, pressing F again on the same entry removes it, which empties
            // the tab and saves an empty list.
            host.Run("mouse 0 30", "press F");
            Assert.Empty(menu.Entries);
            Assert.Contains("Favorites = \n", HostFixture.ConfigText);
        }

        [Fact]
        public void SitIsCastFromTheWheelAndTheCentreCancelsIt()
        {
            var player = host.Player;
            OpenOn(MenuCatalog.OutwardTab);
            Assert.Equal(new[] { "Sit", "Idle Stretch", "Fireworks" }, menu.Entries.Select(e => e.Label));
            // Aiming up hovers slot 0, Sit, and the click casts it.
            host.Run("mouse 0 30", "press Mouse0", "wait 1");
            Assert.Equal(Character.SpellCastType.Sit, player.CurrentSpellCast);

            // Reopening the wheel while sitting puts Stop in the centre, and a click with no slot
            // hovered picks it and ends the cast.
            var show = host.Run("press BackQuote", "wait 0.3", "show");
            Assert.Contains("text Name (Player 1): <color=#c0c0c0>Stop</color>", show);
            host.Run("press Mouse0", "wait 0.5");
            Assert.False(player.IsCasting);
            Assert.True(player.InLocomotion);
        }

        [Fact]
        public void PackSkillsHaveTheirOwnTabAndChoosingOneUsesIt()
        {
            // Tab order: the two catch-all tabs first, then the game's tab, then each skill pack's
            // tab, then this plugin's emotes.
            Assert.Equal(new[] { "Favorites", "All", "Outward", "Emotes Additions", "Too Many Emotes" }, MenuCatalog.Tabs(host.Player));
            OpenOn("Emotes Additions");
            Assert.Equal(new[] { "Clapping", "Waving" }, menu.Entries.Select(e => e.Label));
            host.Run("mouse 0 30", "press Mouse0", "wait 0.5");
            var clapping = SkillEntry.FindLearned(host.Player, ((SkillEntry)menu.Entries[0]).ItemID);
            // A cooldown on the learned skill shows that choosing the entry used the skill, and
            // the emote stays active only until about three seconds have passed.
            Assert.True(clapping.InCooldown());
            Assert.True(controller.EmoteActive);
            host.Run("wait 3");
            Assert.False(controller.EmoteActive);

            // A skill from this plugin's own pack is on the emote tab, before the emotes.
            var packs = typeof(SL).GetField("folderPacks", BindingFlags.Static | BindingFlags.NonPublic);
            var table = typeof(ModSources).GetField("modByItemID", BindingFlags.Static | BindingFlags.NonPublic);
            // A fake pack named after this plugin claims the Waving skill by giving its item ID as
            // New_ItemID, through SideLoader's non-public static fields.
            var own = new SLPack { Name = "TooManyEmotes", ActualFolderName = "TooManyEmotes" };
            own.AddContent("Waving.xml", new SL_Item { Target_ItemID = 8100010, New_ItemID = ((SkillEntry)menu.Entries[1]).ItemID });
            SL.AddFolderPack(own);
            // The item-to-mod table is nulled both after the pack is added and after it is
            // removed, so no mapping built while the fake pack differs from the live one is left
            // in it.
            table.SetValue(null, null);
            try
            {
                Assert.Equal("Waving", MenuCatalog.Entries(MenuCatalog.TooManyEmotesTab, host.Player)[0].Label);
            }
            finally
            {
                ((IDictionary<string, SLPack>)packs.GetValue(null)).Remove(own.Name);
                table.SetValue(null, null);
            }
        }

        [Fact]
        public void PreviewCopyPlaysTheHoveredEntryAndGoesWithTheWheel()
        {
            OpenOn(MenuCatalog.TooManyEmotesTab);
            // The preview works on a copy of the character, named with index 0 for the first
            // player.
            var copy = menu.Preview.PreviewAnimator;
            Assert.NotNull(GameObject.Find("TooManyEmotes_PreviewModel0"));
            host.Run("mouse 0 30", "wait 0.5");
            var emote = ((EmoteEntry)menu.HoveredEntry).Emote;
            // The hovered emote's clip plays on the copy at full weight.
            Assert.Contains(copy.HostPlaying(), p => p.clip == emote.Clip.name && p.weight == 1f);
            menu.SetCategory(MenuCatalog.OutwardTab);
            host.Run("mouse 0 30", "wait 0.5");
            // For a cast entry the copy is driven through its SpellType parameter instead of a
            // clip.
            Assert.Equal((int)Character.SpellCastType.Sit, copy.GetInteger("SpellType"));
            // Escape closes the wheel, which stops the preview and destroys the copy.
            host.Run("press Escape");
            Assert.False(menu.Preview.Active);
            Assert.Null(GameObject.Find("TooManyEmotes_PreviewModel0"));
        }

        [Fact]
        public void PagesWrapAndAimPicksTheSlotUnderIt()
        {
            OpenOn(MenuCatalog.TooManyEmotesTab);
            // Paging wraps both ways: -1 goes to the last page, and PageCount goes back to page 0.
            menu.SetPage(-1);
            Assert.Equal(menu.PageCount - 1, menu.Page);
            menu.SetPage(menu.PageCount);
            Assert.Equal(0, menu.Page);

            // The eight slots run clockwise from the top in 45° steps: up is 0, right is 2, down
            // is 4 and up-left is 7. The point (0.2, 0.2) lies only about 0.28 from the centre.
            var slots = new Dictionary<Vector2, int>
            {
                [new Vector2(0f, 1f)] = 0,
                [new Vector2(1f, 0f)] = 2,
                [new Vector2(0f, -1f)] = 4,
                [new Vector2(-0.7f, 0.7f)] = 7,
                // Within the dead zone the centre is hovered.
                [new Vector2(0.2f, 0.2f)] = -1,
            };
            foreach (var pair in slots)
            {
                menu.SetAim(pair.Key);
                Assert.Equal(pair.Value, menu.Hovered);
            }

            // Empty slots of the last page count as the centre.
            menu.SetPage(menu.PageCount - 1);
            // For example, 19 entries give 3 pages, and the last one holds 19 − 2 × 8 = 3. Slot 7
            // is then empty, and aiming at it hovers the centre, -1.
            int filled = menu.Entries.Count - menu.Page * 8;
            menu.SetAim(new Vector2(-0.7f, 0.7f));
            Assert.Equal(filled > 7 ? 7 : -1, menu.Hovered);
        }

        [Fact]
        public void CatchAllTabsMergeEveryCategoryOnceAndFavoritesKeepTheirOrder()
        {
            var player = host.Player;
            var all = MenuCatalog.Entries(MenuCatalog.AllTab, player);
            var parts = MenuCatalog.Entries(MenuCatalog.OutwardTab, player)
                .Concat(MenuCatalog.Entries("Emotes Additions", player))
                .Concat(MenuCatalog.Entries(MenuCatalog.TooManyEmotesTab, player));
            // The All tab holds each key from the three category tabs exactly once.
            Assert.Equal(parts.Select(e => e.Key).Distinct().OrderBy(k => k), all.Select(e => e.Key).OrderBy(k => k));
            // Its labels are sorted alphabetically with case ignored.
            Assert.Equal(all.Select(e => e.Label).OrderBy(l => l, System.StringComparer.InvariantCultureIgnoreCase), all.Select(e => e.Label));
            Assert.Empty(MenuCatalog.Entries("No Such Tab", player));

            // Saved favourites keep their order, and one with no entry now is skipped but kept.
            var config = new ConfigFile(System.IO.Path.Combine(HostFixture.Root, "favorites.cfg"), false);
            // This saved string traces as follows: the empty piece and the second tme:get_down are
            // dropped, which leaves three keys. skill:999 has no entry, so the tab shows two.
            // Toggling cast:Sit removes it, and the saved value keeps skill:999.
            config.Bind("Menu", "Favorites", "").Value = "tme:get_down||cast:Sit|skill:999|tme:get_down";
            Favorites.Bind(config);
            try
            {
                Assert.Equal(new[] { "tme:get_down", "cast:Sit", "skill:999" }, Favorites.Keys);
                Assert.Equal(new[] { "tme:get_down", "cast:Sit" }, MenuCatalog.Entries(MenuCatalog.FavoritesTab, player).Select(e => e.Key));
                Favorites.Toggle("cast:Sit");
                Assert.Equal("tme:get_down|skill:999", config.Bind("Menu", "Favorites", "").Value);
            }
            finally
            {
                // Rebinding to the plugin's own config puts the favourites back on the live
                // settings, even after a failure.
                Favorites.Bind(host.Host.Plugin.Config);
            }
        }
    }
}
