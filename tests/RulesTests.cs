/*
 * Checks single rules of the plugin on the shared host: how pack names are shown, how configured
 * zoom inputs and zoom limits behave, how finger curl is measured and carried, that entries which
 * can't start leave the running action alone, and how the wheel reopens and confirms. Each test
 * starts from HostFixture.Reset, and tests that change config or bone rotations restore them in
 * finally blocks, since the host and its config are shared by every test in the collection.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TooManyEmotes.Tests
{
    // The rules the features rest on: names, zoom inputs and limits, finger curl, entry guards,
    // confirming with Interact.
    [Collection("host")]
    public class RulesTests
    {
        readonly HostFixture host;
        readonly EmoteController controller;

        public RulesTests(HostFixture host)
        {
            this.host = host;
            host.Reset();
            controller = EmoteController.For(host.Player);
        }

        [Theory]
        [InlineData("TooManyEmotes", "Too Many Emotes")]
        [InlineData("I_am_the_lich", "I am the lich")]
        [InlineData("Emotes__Additions_", "Emotes Additions")]
        [InlineData("ABC", "A B C")]
        public void PackNamesAreSpacedForTheirTab(string name, string shown)
        {
            // Underscores become single spaces with trailing ones dropped, and a capital letter
            // starts a new word, so "ABC" becomes three words.
            Assert.Equal(shown, ModSources.DisplayName(name));
        }

        [Fact]
        public void ConfiguredZoomKeysZoomWhileEmotingWithinLimits()
        {
            // With this section, key and type already bound, BepInEx's Bind gives back the same
            // entry the plugin uses, so setting its value changes the plugin's input.
            var zoomIn = host.Host.Plugin.Config.Bind("Camera", "Zoom in input (keyboard/mouse)", "WheelUp");
            // Written in lower case, so the key name must be read without regard to case.
            zoomIn.Value = "pageup";
            try
            {
                controller.Play(EmoteLibrary.ByName["get_down"], null);
                host.Run("hold PageUp", "wait 0.5", "release PageUp");
                // Held input zooms 4 m a second.
                Assert.InRange(EmoteCamera.ZoomOf(host.Player), -2.1f, -1.9f);
                host.Run("hold PageUp", "wait 2", "release PageUp");
                // Two more seconds would reach -10, but zoom stops at -3.
                Assert.Equal(-3f, EmoteCamera.ZoomOf(host.Player));
                for (int i = 0; i < 20; i++) host.Run("scroll -1");
                // At 0.5 per notch, 20 notches from -3 would reach 7; the upper limit holds it at
                // 6.
                Assert.Equal(6f, EmoteCamera.ZoomOf(host.Player));

                // Nothing zooms with the input off, nor without an emote.
                zoomIn.Value = "None";
                // The zoom-in input is now None, so wheel up changes nothing.
                host.Run("scroll 1");
                Assert.Equal(6f, EmoteCamera.ZoomOf(host.Player));
                controller.Stop();
                // After the emote ends the zoom is back at 0 and the wheel no longer moves it.
                host.Run("wait 1", "scroll -1");
                Assert.Equal(0f, EmoteCamera.ZoomOf(host.Player));
            }
            finally
            {
                zoomIn.Value = "WheelUp";
            }
        }

        [Fact]
        public void FingersFollowTheClipsBendAndCloseIntoAFist()
        {
            var animator = host.Player.Animator;
            var proximal = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            var intermediate = animator.GetBoneTransform(HumanBodyBones.RightMiddleIntermediate);
            // Rest rotations come from the avatar's skeleton by bone name; every current local
            // rotation is saved so the finally block can undo the test's changes to shared bones.
            var rest = animator.avatar.humanDescription.skeleton.ToDictionary(b => b.name, b => b.rotation);
            var saved = animator.GetComponentsInChildren<Transform>().ToDictionary(t => t, t => t.localRotation);
            float Curl(Transform bone) => FingerCurl.CurlOf(rest[bone.name], bone.localRotation, out _);
            try
            {
                // The clip bends the middle joint; the curl brings the base along to the same angle.
                intermediate.localRotation = rest[intermediate.name] * Quaternion.AngleAxis(40f, Vector3.forward);
                controller.Play(EmoteLibrary.ByName["a_bar_song"], null);
                host.Run("wait 1");
                // Compared to zero decimals, so the base joint must match the 40 degrees to the
                // whole degree.
                Assert.Equal(40f, Curl(proximal), 0);

                // The rock hand is expected to close into a fist, bending both joints well past
                // the earlier 40 degrees.
                controller.Play(EmoteLibrary.ByName["rps.rock"], null);
                host.Run("wait 0.5");
                Assert.True(Curl(proximal) >= 87.5f);
                Assert.True(Curl(intermediate) >= 104.5f);
            }
            finally
            {
                controller.Stop();
                host.Run("wait 1");
                foreach (var pair in saved) pair.Key.localRotation = pair.Value;
            }

            // An angle past 180 is the same turn the short way round.
            Assert.Equal(90f, FingerCurl.CurlOf(Quaternion.identity, Quaternion.AngleAxis(270f, Vector3.right), out var axis), 3);
            // A 270 degree turn about +x equals 90 degrees about -x, so the reported axis has x of
            // -1.
            Assert.Equal(-1f, axis.x, 3);
        }

        [Fact]
        public void EntriesThatCantStartLeaveTheRunningOneAlone()
        {
            var player = host.Player;
            new CastEntry(Character.SpellCastType.Idle_Stretch, "Idle Stretch").Play(player);
            host.Run("wait 0.5");
            // Tried half a second into the stretch: the sit can't start, so the running cast is
            // left as it is.
            new CastEntry(Character.SpellCastType.Sit, "Sit").Play(player);
            Assert.Equal(Character.SpellCastType.Idle_Stretch, player.CurrentSpellCast);
            host.Run("wait 3");
            // The stretch ends by itself within the three seconds.
            Assert.False(controller.EmoteActive);

            controller.Play(EmoteLibrary.ByName["get_down"], null);
            // A skill the character hasn't learned.
            var unlearned = new GameObject("Unlearned").AddComponent<Skill>();
            unlearned.ItemID = 8100999;
            // Nothing changes: the emote keeps playing and no cast begins.
            new SkillEntry(unlearned).Play(player);
            host.Run("wait 0.2");
            Assert.True(controller.IsEmoting);
            Assert.False(player.IsCasting);
        }

        [Fact]
        public void WheelReopensOnTheLastTabButNotOnAnEmptyFavorites()
        {
            var menu = RadialMenu.For(host.Player);
            // BackQuote opens the wheel and Escape closes it.
            host.Run("press BackQuote", "wait 0.3");
            menu.SetCategory(MenuCatalog.OutwardTab);
            host.Run("press Escape", "press BackQuote", "wait 0.3");
            Assert.Equal(MenuCatalog.OutwardTab, menu.Category);
            menu.SetCategory(MenuCatalog.FavoritesTab);
            host.Run("press Escape", "press BackQuote", "wait 0.3");
            // Favorites has nothing in it, so the wheel reopens on the All tab instead.
            Assert.Equal(MenuCatalog.AllTab, menu.Category);
        }

        [Fact]
        public void InteractConfirmsAStickyWheelOnlyOnAGamepad()
        {
            var menu = RadialMenu.For(host.Player);
            // On keyboard and mouse, pressing E with a slot pointed at does not confirm it: the
            // wheel stays open.
            host.Run("press BackQuote", "wait 0.3", "mouse 0 30", "press E");
            Assert.True(menu.IsOpen);

            var padMenu = RadialMenu.For(host.Split);
            host.Run("press JoystickButton7", "wait 0.3");
            padMenu.SetCategory(MenuCatalog.TooManyEmotesTab);
            // On the split player's gamepad, holding the stick up and pressing JoystickButton0
            // picks the slot, closes the wheel and starts an emote.
            host.Run("stick 0 1", "press JoystickButton0", "stick 0 0", "wait 0.3");
            Assert.False(padMenu.IsOpen);
            Assert.True(EmoteController.For(host.Split).IsEmoting);
        }
    }
}
