/*
 * Checks plugin start-up through the shared host fixture: the saved settings, the registered open
 * action and the emote library built from the bundles. The second test reloads the library from a
 * temporary directory that lacks one bundle and has an extra sync group appended. It checks the
 * logged error and the grouping, then takes the added emotes back out so later tests in the
 * collection see the library as start-up left it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TooManyEmotes.Tests
{
    /// <summary>
    /// Tests in the "host" collection share one HostFixture instance, and xUnit does not run them
    /// in parallel with each other.
    /// </summary>
    [Collection("host")]
    public class StartTests
    {
        readonly HostFixture host;

        public StartTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void StartSavesSettingsRegistersActionsAndBuildsTheLibrary()
        {
            var config = HostFixture.ConfigText;
            Assert.Contains("Slots per page = 8", config);
            Assert.Contains("Photon event code = 113", config);
            Assert.Contains("Open key (keyboard) = BackQuote", config);
            Assert.Contains(MenuInput.OpenAction, SideLoader.CustomKeybindings.Actions);

            Assert.True(EmoteLibrary.Ready);
            // "jug_band.layer_1.jug" joins its group at layer 1 under the name "jug_band.jug".
            var jug = EmoteLibrary.ByName["jug_band.jug"];
            Assert.Equal(1, jug.SyncLayer);
            Assert.Equal(new[] { "jug_band.fiddle", "jug_band.jug", "jug_band.washboard" }, jug.SyncGroup.Select(e => e.Name));
            Assert.Equal("get_down_loop", EmoteLibrary.ByName["get_down"].LoopClip.name);
            Assert.True(EmoteLibrary.ByName["peace_out"].IsPose);
            Assert.True(EmoteLibrary.ByName["rps.rock"].RandomInGroup);
            Assert.Equal("Death Pose", EmoteLibrary.ByName["death.forward"].DisplayName);
            // Only a group's first member is listed.
            Assert.DoesNotContain(jug, EmoteLibrary.Menu);
        }

        [Fact]
        public void MissingBundleIsLoggedAndTheRestStillLoad()
        {
            var dir = Path.Combine(HostFixture.Root, "bundles");
            Directory.CreateDirectory(dir);
            var assets = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            // Every bundle but emotes_2 is copied, so the load has exactly one missing file to
            // report.
            foreach (var name in EmoteLibrary.BundleNames.Where(n => n != "emotes_2"))
                File.Copy(Path.Combine(assets, name), Path.Combine(dir, name), true);
            // A group whose unlayered member comes first and two of whose members share a layer.
            File.AppendAllLines(Path.Combine(dir, "emotes_special"), new[]
            {
                "duet.solo 2.00", "duet.layer_0.lead 2.00", "duet.layer_1.back 2.00", "duet.layer_1.echo 2.00",
            });
            // A bundle name can be loaded once at a time, so the plugin's own are let go first.
            foreach (var bundle in EmoteLibrary.Bundles) bundle.Unload(false);
            // Clearing the list after unloading means the count checked below covers only bundles
            // from this load.
            EmoteLibrary.Bundles.Clear();

            var load = EmoteLibrary.Load(dir);
            // Load yields steps, and moving through every step here runs the whole load at once
            // without a frame loop.
            while (load.MoveNext()) { }

            Assert.Contains(HostFixture.Log, l => l.StartsWith("[Error:") && l.Contains("Failed to load emote bundle") && l.EndsWith("emotes_2"));
            Assert.Equal(5, EmoteLibrary.Bundles.Count);

            var duet = EmoteLibrary.All.Where(e => e.SyncGroupName == "duet").ToList();
            try
            {
                Assert.Equal(4, duet.Count);
                // Sorting both sides by name shows that each member ends up in one shared group,
                // whatever order its lines had in the file.
                Assert.Equal(duet.OrderBy(e => e.Name), duet[0].SyncGroup.OrderBy(e => e.Name));
            }
            finally
            {
                // Removing the duet emotes from All, ByName and Menu in a finally block restores
                // the library even when an assertion above fails.
                foreach (var emote in duet)
                {
                    EmoteLibrary.All.Remove(emote);
                    EmoteLibrary.ByName.Remove(emote.Name);
                    EmoteLibrary.Menu.Remove(emote);
                }
            }
        }
    }
}
