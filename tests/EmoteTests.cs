/*
 * Drives the shared example host through emote scenarios and checks the results on
 * EmoteController, the character's animator and the console. Each test moves time forward with
 * HostFixture.Run commands such as wait, hold and scroll, then asserts. Tests that change shared
 * state, such as equipment, config values or the remote player's position, put it back afterwards,
 * because every test in the host collection runs against the same process-wide host.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TooManyEmotes.Tests
{
    // Playing emotes, bands, the camera zoom and co-op sync.
    [Collection("host")]
    public class EmoteTests
    {
        readonly HostFixture host;
        readonly EmoteController controller;

        public EmoteTests(HostFixture host)
        {
            this.host = host;
            // xUnit builds the class anew for each test, so this Reset runs before every test in
            // it.
            host.Reset();
            controller = EmoteController.For(host.Player);
        }

        /// <summary>
        /// Counts only clips blended in almost fully (weight above 0.99), so during a crossfade the
        /// result can be empty rather than naming both clips.
        /// </summary>
        string Playing(Character character) =>
            string.Join(", ", character.Animator.HostPlaying().Where(p => p.weight > 0.99f).Select(p => p.clip));

        [Fact]
        public void EmotePlaysIntroThenLoopPutsTheWeaponAwayAndMovingEndsIt()
        {
            var player = host.Player;
            var torch = host.Equip("Torch");
            // Draws the weapon first if it is sheathed, so the Sheathed assert below can only pass
            // because the emote put it away.
            if (player.Sheathed) player.SheatheInput();
            var emote = EmoteLibrary.ByName["get_down"];

            new EmoteEntry(emote).Play(player);
            host.Run("wait 1");
            Assert.Equal("get_down_start", Playing(player));
            Assert.Equal(1f, controller.Weight);
            Assert.True(player.Sheathed);
            Assert.Null(player.LeftHandEquipment);
            // One second showed the intro; three more seconds reach the looping part.
            host.Run("wait 3");
            Assert.Equal("get_down_loop", Playing(player));

            // A short press of W is enough to end the emote; the weapon and the torch in the left
            // hand then come back.
            host.Run("hold W", "wait 0.2", "release W", "wait 1");
            Assert.False(controller.IsEmoting);
            Assert.Equal("Locomotion", Playing(player));
            Assert.False(player.Sheathed);
            Assert.Same(torch, player.LeftHandEquipment);
            // Reset leaves equipment alone, so the torch is taken off here to keep it out of later
            // tests.
            player.Inventory.UnequipItem(torch, false);
        }

        [Fact]
        public void PoseHoldsItsLastFrameAndAnEmoteWithoutLoopEndsByItself()
        {
            var pose = EmoteLibrary.ByName["peace_out"];
            controller.Play(pose, null);
            // Waits two seconds past the clip's end: a pose keeps emoting with its time held at
            // the clip length, to three decimals.
            host.Run($"wait {pose.Clip.length + 2f}");
            Assert.True(controller.IsEmoting);
            Assert.Equal(pose.Clip.length, controller.CurrentTime, 3);

            // Picks an emote with nothing that keeps it running (no loop, no pose, no sync group),
            // so it should stop once its clip has played.
            var once = EmoteLibrary.Menu.First(e => !e.Loops && !e.IsPose && e.SyncGroup == null);
            controller.Play(once, null);
            host.Run($"wait {once.Clip.length + 1f}");
            Assert.False(controller.IsEmoting);
            Assert.Null(controller.Current);
        }

        [Fact]
        public void SwitchingEmotesKeepsWhatIsToBeRestoredAndTheLeftHandIkFades()
        {
            var player = host.Player;
            var torch = host.Equip("Torch");
            // With this option off the torch stays in the left hand and its IK stays live; the
            // finally block sets it back because the config is shared by all tests.
            Plugin.UnequipLeftHand.Value = false;
            try
            {
                host.Run("wait 0.1");
                Assert.True(player.Animator.GetIKPositionWeight(AvatarIKGoal.LeftHand) > 0f);
                if (player.Sheathed) player.SheatheInput();
                controller.Play(EmoteLibrary.ByName["get_down"], null);
                host.Run("wait 1");
                // The game's left-hand IK is faded out as the emote's weight rises.
                Assert.Equal(0f, player.Animator.GetIKPositionWeight(AvatarIKGoal.LeftHand));
                // Switching from one emote to another keeps the weapon sheathed, and stopping
                // brings back the state saved before the first emote.
                controller.Play(EmoteLibrary.ByName["billy_bounce"], null);
                host.Run("wait 1");
                Assert.True(player.Sheathed);
                controller.Stop();
                host.Run("wait 1");
                Assert.False(player.Sheathed);
                Assert.True(player.Animator.GetIKPositionWeight(AvatarIKGoal.LeftHand) > 0f);
            }
            finally
            {
                Plugin.UnequipLeftHand.Value = true;
                player.Inventory.UnequipItem(torch, false);
            }
        }

        [Fact]
        public void BandEntryJoinsANearbyPerformerInStepOnAFreeSection()
        {
            var remote = EmoteController.For(host.Remote);
            // The remote performs the fiddle section, so the local band entry is expected to take
            // the jug part at the same clip time, within two decimals.
            remote.PlayRemote(EmoteLibrary.ByName["jug_band.fiddle"], 5f);
            host.Run("wait 0.5");
            var band = MenuCatalog.Entries(MenuCatalog.TooManyEmotesTab, host.Player).First(e => e.Key == "tme-band:jug_band");
            band.Play(host.Player);
            host.Run("wait 0.5");
            Assert.Equal("jug_band.jug", controller.Current.Name);
            Assert.Equal(remote.CurrentTime, controller.CurrentTime, 2);

            // Out of range the band entry plays its first section from the start.
            host.Remote.transform.position = new Vector3(0f, 0f, 20f);
            try
            {
                controller.Stop();
                host.Run("wait 1");
                band.Play(host.Player);
                host.Run("wait 0.1");
                Assert.Equal("jug_band.fiddle", controller.Current.Name);
                Assert.True(controller.CurrentTime < 0.5f);
            }
            finally
            {
                // Puts the remote back at 3 m, the position the other tests count on.
                host.Remote.transform.position = new Vector3(0f, 0f, 3f);
            }
        }

        [Fact]
        public void RandomGroupEntryPlaysItsMembers()
        {
            var entry = new EmoteEntry(EmoteLibrary.ByName["rps.paper"]);
            // Twelve plays of one member's entry should land on each member of the group at least
            // once; with an even pick, missing a given member has odds of (2/3)^12, about 0.8%.
            var played = Enumerable.Range(0, 12).Select(_ =>
            {
                entry.Play(host.Player);
                return controller.Current.Name;
            }).Distinct().OrderBy(n => n);
            Assert.Equal(new[] { "rps.paper", "rps.rock", "rps.scissors" }, played);
        }

        [Fact]
        public void WheelZoomsTheCameraWhileEmotingAndHandsItBackAfter()
        {
            string Distance() => host.Run("show").Split('\n').First(l => l.Contains("camera distance"));
            var baseline = Distance();
            // Without an emote the wheel leaves the camera distance unchanged.
            host.Run("scroll -1", "wait 1");
            Assert.Equal(baseline, Distance());

            controller.Play(EmoteLibrary.ByName["get_down"], null);
            // Two notches of scroll -1 give zoom 1, so each notch adds 0.5.
            host.Run("wait 0.5", "scroll -1", "scroll -1", "wait 1");
            Assert.Equal(1f, EmoteCamera.ZoomOf(host.Player));
            Assert.Contains("camera distance 4.50 m", Distance());
            controller.Stop();
            host.Run("wait 2");
            Assert.Equal(baseline, Distance());
        }

        [Fact]
        public void CoopPlayIsBroadcastAndAnotherPlayersMessagesApplyToTheirCharacter()
        {
            var sent = HostFixture.Printed(() =>
            {
                controller.Play(EmoteLibrary.ByName["get_down"], null);
                // The net command's fields are kind, player, emote, time and sending actor; a
                // hello from actor 2 should get back what is playing now.
                host.Run("wait 0.5", "net hello - - 0 2");
            });
            Assert.Contains("[Photon] RaiseEvent 113 [TME1, play, player1, get_down, 0.00] to Others", sent);
            // The hello is answered with what plays now.
            Assert.Contains("[TME1, play, player1, get_down, 0.50]", sent);

            var remote = EmoteController.For(host.Remote);
            // The message's start time of 4 plus the 0.5 s waited gives the expected 4.5.
            host.Run("net play player2 get_down 4 2", "wait 0.5");
            Assert.Equal("get_down", remote.Current.Name);
            Assert.Equal(4.5f, remote.CurrentTime, 1);
            host.Run("net stop player2 - 0 2", "wait 1");
            Assert.False(remote.IsEmoting);

            // Player 5 can't speak for player 2's character, nor anyone for ours.
            host.Run("net play player2 get_down 0 5", "net stop player1 - 0 2", "wait 0.5");
            Assert.False(remote.IsEmoting);
            Assert.True(controller.IsEmoting);
            Assert.Contains(HostFixture.Log, l => l.Contains("Ignored emote message for Player 2 from player 5 (owner 2)"));
        }

        [Fact]
        public void BadAndUnknownNetworkMessagesAreRefused()
        {
            var remote = EmoteController.For(host.Remote);
            host.Run("net play player2 no_such_emote 0 2");
            Assert.Contains(HostFixture.Log, l => l.Contains("Unknown emote 'no_such_emote' from Player 2"));
            // A wrong element type is caught and logged; another mod's message is left alone.
            PhotonNetwork.RaiseEventFromOther(113, new object[] { "TME1", "play", 7, "get_down", 0f }, 2);
            Assert.Contains(HostFixture.Log, l => l.StartsWith("[Warning:") && l.Contains("Bad emote network message"));
            // A different tag and a different event code are other traffic, so the remote
            // character must stay idle.
            PhotonNetwork.RaiseEventFromOther(113, new object[] { "XYZ1", "play", "player2", "get_down", 0f }, 2);
            PhotonNetwork.RaiseEventFromOther(114, new object[] { "TME1", "play", "player2", "get_down", 0f }, 2);
            host.Run("wait 0.2");
            Assert.False(remote.IsEmoting);
        }
    }
}
