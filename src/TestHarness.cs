/*
 * Runs an in-game test pass when the game starts with --tme-test. A MonoBehaviour added to a host
 * object waits for a local character and the emote library, then runs the requested suites one
 * after another from a single coroutine. Each suite plays emotes, works the radial menu or fakes
 * inputs, and writes "tme-test:" log lines, PNG captures under the BepInEx root, and PASS/FAIL
 * checks whose totals are logged at the end. Harmony postfixes on the game's input methods read
 * static flags that the suites set, and prefixes count the local player's attack and sheathe
 * calls. LateUpdate samples bone and hand rotations whenever a suite has switched recording on.
 */
using HarmonyLib;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TooManyEmotes
{
    /// <summary>
    /// Plays emotes on the local character, logs what happens and saves the
    /// camera's view as PNGs so the animation can be inspected from disk.
    /// Runs when the game is launched with
    ///   --tme-test [--tme-test-emote &lt;name&gt;] [--tme-test-suites &lt;list&gt;]
    /// </summary>
    public class TestHarness : MonoBehaviour
    {
        /// <summary>When true, the attack button reads as held.</summary>
        internal static bool FakeAttackHeld;
        /// <summary>Frames on which the attack button reads as pressed or
        /// released; -1 for none.</summary>
        internal static int FakeAttackDownFrame = -1;
        /// <summary>
        /// The postfixes compare this with Time.frameCount. Setting it to frameCount + 1 makes the
        /// button read as released on exactly the next frame and on no other. Because frame counts
        /// are never negative, -1 never matches.
        /// </summary>
        internal static int FakeAttackUpFrame = -1;

        // Counts weapon inputs the game lets through, to check that a click
        // that picks an emote does not also attack or sheathe.
        static int attackInputs;
        /// <summary>
        /// Both counters are static because the static Harmony prefixes below increment them.
        /// ClicksSuite zeroes them just before each faked click, so only the inputs that the click
        /// leads to are counted.
        /// </summary>
        static int sheatheInputs;

        /// <summary>
        /// Every harness line carries the same prefix, so a run's output can be filtered out of the
        /// shared BepInEx log.
        /// </summary>
        static void Log(string message) => Plugin.Log.LogMessage("tme-test: " + message);

        /// <summary>
        /// These are the bones whose local rotations the basic suite compares with the idle pose.
        /// Run skips any bone the avatar does not map when it fills the bones dictionary, so a
        /// missing bone never reaches LateUpdate.
        /// </summary>
        static readonly HumanBodyBones[] SampledBones =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftLowerArm,
            HumanBodyBones.RightLowerArm, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
        };
        /// <summary>
        /// These are the bones whose positions CompareSuite samples, in this order. The order
        /// becomes the index t when two sample sets are compared, so both sets must be taken from
        /// this same array.
        /// </summary>
        static readonly HumanBodyBones[] Effectors =
        {
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightFoot, HumanBodyBones.Head,
        };
        /// <summary>
        /// Run fills this once from SampledBones, and LateUpdate reads it each frame while sampling
        /// is on. idlePose and maxDelta use the same keys.
        /// </summary>
        readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        /// <summary>
        /// These local rotations are taken two frames after the basic suite starts, before the
        /// emote plays. LateUpdate measures how far each bone has moved away from them.
        /// </summary>
        readonly Dictionary<HumanBodyBones, Quaternion> idlePose = new Dictionary<HumanBodyBones, Quaternion>();
        /// <summary>
        /// Holds the largest angle, in degrees, seen per bone while sampling is on. It starts
        /// empty, so a bone only appears here after its first sample.
        /// </summary>
        readonly Dictionary<HumanBodyBones, float> maxDelta = new Dictionary<HumanBodyBones, float>();

        /// <summary>
        /// Stays null when --tme-test-emote is absent or has no value after it. PickEmote then
        /// chooses an emote by its own rule.
        /// </summary>
        string emoteName;
        string outputDir;
        HashSet<string> suites;
        Animator animator;
        /// <summary>
        /// Switched on right after the basic suite calls Play and off after four seconds. Only
        /// while it is on does LateUpdate update maxDelta.
        /// </summary>
        bool sampling;
        /// <summary>
        /// MeasureHands replaces this on each call, and the old instance is then left unused.
        /// LateUpdate calls Sample on every frame, but samples count only while Recording is set.
        /// </summary>
        HandSamples handSamples;
        /// <summary>
        /// Static, so the SideLoader template is built and applied at most once per process,
        /// however many suites spawn the dummy.
        /// </summary>
        static SL_Character dummyTemplate;

        /// <summary>
        /// Returns at once unless --tme-test is on the command line. AddComponent does not run
        /// Start straight away; Start runs before the component's first update. So emoteName and
        /// suites are already set here when Run begins.
        /// </summary>
        public static void StartIfRequested(GameObject host)
        {
            var args = Environment.GetCommandLineArgs();
            if (!args.Contains("--tme-test")) { return; }
            var harness = host.AddComponent<TestHarness>();
            var index = Array.IndexOf(args, "--tme-test-emote");
            // If the flag is the last argument it has no value, so the emote stays unset and
            // PickEmote picks one.
            harness.emoteName = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            var suiteIndex = Array.IndexOf(args, "--tme-test-suites");
            // The default list leaves out image, groups, clicks, diag, preview, fingers and
            // compare, which run only when named. The suites always run in Run's fixed order, not
            // the listed order. For example, "--tme-test-suites clicks,menu" runs menu first, then
            // clicks.
            var requested = suiteIndex >= 0 && suiteIndex + 1 < args.Length ? args[suiteIndex + 1] : "basic,offhand,weapons,menu,controls,network,poses,unequip";
            // Split keeps items exactly as written. A list such as "menu, clicks" therefore holds
            // " clicks" with its leading space, which matches no suite.
            harness.suites = new HashSet<string>(requested.Split(','));
            Plugin.Verbose = true;
        }

        void Start()
        {
            // Every PNG the suites write goes into this one folder under the BepInEx root. Files
            // with the same label are overwritten on each run.
            outputDir = Path.Combine(BepInEx.Paths.BepInExRootPath, "TooManyEmotesTest");
            // CreateDirectory does nothing when the folder exists. It is called here, before Run
            // starts, so the first capture never fails on a missing path.
            Directory.CreateDirectory(outputDir);
            StartCoroutine(Run());
        }

        /// <summary>
        /// Drives every stage from one coroutine, so suites never overlap. Each suite is awaited
        /// with yield return in a fixed order, and they all share the controller, the animator
        /// field, the static fake-input flags and the check counters. A suite must therefore leave
        /// those flags and the character's hands as it found them.
        /// </summary>
        IEnumerator Run()
        {
            // Wait for a character that can be animated. The local one only
            // exists once a level is running.
            Character character = null;
            // Real time since startup is used rather than scaled game time. A paused or slowed
            // game still hits the ten-minute limit.
            var deadline = Time.realtimeSinceStartup + 600;
            while (character == null)
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    Plugin.Log.LogError("tme-test: FAILED no local character after 600 s");
                    yield break;
                }
                // The yield comes before the checks, so each pass of the loop polls exactly once
                // per frame until a level has finished loading.
                yield return null;
                var levelLoader = NetworkLevelLoader.Instance;
                if (levelLoader == null || !levelLoader.IsOverallLoadingDone) { continue; }
                // While scene objects are still initialising, this lookup can throw a
                // NullReferenceException. The catch swallows it and leaves character null, so
                // polling simply continues on the next frame.
                try { character = CharacterManager.Instance?.GetFirstLocalCharacter(); }
                catch (NullReferenceException) { /* scene objects not initialised yet */ }
            }
            // There is no time limit on this wait. If the library never reports ready, the
            // coroutine stays here.
            while (!EmoteLibrary.Ready) { yield return null; }
            // Give the level a moment to settle.
            yield return WaitRealtime(5);
            Log("local character " + character.Name + " in " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            animator = character.Animator;
            // These three dumps only log the rig, the cosmetic skills and a fixed list of Rewired
            // action ids. They change no state and can be removed without affecting the suites.
            DumpRig(character);
            DumpCosmeticSkills(character);
            DumpActionNames(18, 24, 69, 76, 89, 92, 126);
            // Picks the emote that the basic, offhand and weapons suites all use. Without one the
            // whole run stops here, before any setting has been changed.
            Emote emote = PickEmote();
            if (emote == null)
            {
                Plugin.Log.LogError("tme-test: FAILED no emote to play");
                yield break;
            }
            // Batchmode renders nothing, so a culled animator would never
            // pose the bones. Animate on every frame for the duration of the test.
            var culling = animator.cullingMode;
            // The original mode is kept in culling and restored at the end of Run. Run has no
            // early exit between these two points.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Log($"cullingMode {culling} -> AlwaysAnimate for the test");
            foreach (var bone in SampledBones)
            {
                // GetBoneTransform returns null for a bone the avatar does not map. Such bones are
                // left out, so the loops over bones never meet a null transform.
                Transform transform = animator.GetBoneTransform(bone);
                if (transform != null) { bones[bone] = transform; }
            }
            // One controller for the local character serves every suite. Any state it is left in
            // by one suite carries over to the next.
            var controller = EmoteController.For(character);
            if (suites.Contains("basic"))
            {
                // Let the character settle before taking the idle baseline.
                yield return null;
                // Two frames let the animator pose the character after the culling change, before
                // the idle baseline is read.
                yield return null;
                foreach (var pair in bones) { idlePose[pair.Key] = pair.Value.localRotation; }
                Capture(character, "1_idle");

                Log("state before play: " + controller.DescribeState());
                Log($"playing {emote.Name} (clip {emote.Clip.name}, {emote.Clip.length:0.00} s, loop clip {emote.LoopClip?.name ?? "none"})");
                controller.Play(emote, null);
                // Sampling starts on the same frame as Play, so maxDelta includes the blend into
                // the emote as well as the emote itself.
                sampling = true;
                var start = Time.realtimeSinceStartup;
                var nextReport = 0f;
                var captured = false;
                while (Time.realtimeSinceStartup - start < 4f)
                {
                    var elapsed = Time.realtimeSinceStartup - start;
                    // nextReport moves on by 0.5 per report, not to the next half second after
                    // elapsed. After a long stall, several reports can therefore follow on
                    // consecutive frames until it catches up.
                    if (elapsed >= nextReport)
                    {
                        Log($"t={elapsed:0.0} {controller.DescribeGraph()} | {DescribeDeltas()}");
                        nextReport += 0.5f;
                    }
                    // A single capture is taken, on the first frame at or after 1.5 s, when the
                    // emote is well under way.
                    if (!captured && elapsed >= 1.5f)
                    {
                        Capture(character, "2_emote");
                        captured = true;
                    }
                    yield return null;
                }
                sampling = false;
                // Takes the largest deviation over all bones. With no bones mapped the dictionary
                // is empty and the result is 0, which the line below reports as not following.
                var maximum = maxDelta.Count > 0 ? maxDelta.Values.Max() : 0f;
                Log($"max bone deviation from idle: {maximum:0.0} deg ({DescribeDeltas()})");
                // Fifteen degrees is the pass line. For example, a maximum of 42 (say on an upper
                // arm) logs that the bones follow, while 8 logs that they do not.
                Log(maximum > 15f ? "RESULT bones follow the emote" : "RESULT bones do NOT follow the emote");

                controller.Stop();
                // The wait lets the blend out finish, so the graph described afterwards shows the
                // stopped state.
                yield return WaitRealtime(1f);
                Log("after stop: " + controller.DescribeGraph());
            }
            if (suites.Contains("offhand"))
            {
                yield return OffHandSuite(character, controller, emote);
            }
            if (suites.Contains("weapons"))
            {
                yield return WeaponSuite(character, controller, emote);
            }
            if (suites.Contains("menu"))
            {
                yield return MenuSuite(character, controller);
            }
            if (suites.Contains("controls"))
            {
                yield return ControlsSuite(character, controller);
            }
            if (suites.Contains("network"))
            {
                yield return NetworkSuite(character, controller);
            }
            if (suites.Contains("poses"))
            {
                yield return PosesSuite(character, controller);
            }
            if (suites.Contains("unequip")) { yield return UnequipSuite(character, controller); }
            if (suites.Contains("image")) { yield return ImageSuite(character); }
            if (suites.Contains("groups")) { yield return GroupsSuite(character, controller); }
            if (suites.Contains("clicks")) { yield return ClicksSuite(character, controller); }

            if (suites.Contains("diag")) { yield return DiagSuite(character); }
            if (suites.Contains("preview")) { yield return PreviewSuite(character, controller); }
            if (suites.Contains("fingers")) { yield return FingersSuite(character, controller); }

            if (suites.Contains("compare")) { yield return CompareSuite(character); }
            // Restores the culling mode saved before the suites ran. The remote character's and
            // the dummy's animators, set to AlwaysAnimate inside suites, are left as they are.
            animator.cullingMode = culling;
            // Only suites that call Check add to the counters. For example, 12 checks with 2
            // failures logs "10/12 passed". When no check ran, the line is left out.
            if (checks > 0) { Log($"checks: {checks - failures}/{checks} passed"); }
            Plugin.Log.LogMessage("tme-test: done");
        }

        // Fake weapon inputs for the clicks suite, and counters of the
        // weapon actions the game carried out.
        [HarmonyPatch(typeof(ControlsInput), nameof(ControlsInput.Attack1))]
        static class FakeAttackDownPatch
        {
            /// <summary>
            /// Forces a press only on the frame stored in FakeAttackDownFrame. On every other frame
            /// the game's own result passes through unchanged, so real input still works.
            /// </summary>
            static void Postfix(ref bool __result) { if (Time.frameCount == FakeAttackDownFrame) { __result = true; } }
        }
        [HarmonyPatch(typeof(ControlsInput), nameof(ControlsInput.Attack1Press))]
        static class FakeAttackHeldPatch
        {
            /// <summary>
            /// Unlike the press and release flags, this one is frame-independent. The button reads
            /// as held for as long as FakeAttackHeld stays true.
            /// </summary>
            static void Postfix(ref bool __result) { if (FakeAttackHeld) { __result = true; } }
        }
        [HarmonyPatch(typeof(ControlsInput), nameof(ControlsInput.Attack1Release))]
        static class FakeAttackUpPatch
        {
            /// <summary>
            /// Works like the press postfix, with its own frame number. This lets a click be built
            /// from a press, a hold and a release on separate frames.
            /// </summary>
            static void Postfix(ref bool __result) { if (Time.frameCount == FakeAttackUpFrame) { __result = true; } }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.AttackInput))]
        static class CountAttacks
        {
            /// <summary>
            /// Counts before the game's method runs, and only for the local player. AI and remote
            /// characters calling AttackInput do not change the count.
            /// </summary>
            static void Prefix(Character __instance) { if (__instance.IsLocalPlayer) { attackInputs++; } }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.SheatheInput))]
        static class CountSheathes
        {
            /// <summary>
            /// Counts sheathe and draw calls alike, because both go through SheatheInput. The
            /// clicks checks expect exactly one when the weapon starts drawn.
            /// </summary>
            static void Prefix(Character __instance) { if (__instance.IsLocalPlayer) { sheatheInputs++; } }
        }

        /// <summary>When true, the inventory and lock-target inputs read as
        /// pressed.</summary>
        internal static bool FakeInventory;
        [HarmonyPatch(typeof(ControlsInput), nameof(ControlsInput.ToggleInventory))]
        static class FakeInventoryPatch
        {
            static void Postfix(ref bool __result) { if (FakeInventory) { __result = true; } }
        }
        /// <summary>
        /// Read by the postfix below. ControlsSuite sets it together with FakeInventory for two
        /// frames while the wheel is open.
        /// </summary>
        internal static bool FakeLockToggle;
        [HarmonyPatch(typeof(ControlsInput), nameof(ControlsInput.LockToggle))]
        static class FakeLockTogglePatch
        {
            static void Postfix(ref bool __result) { if (FakeLockToggle) { __result = true; } }
        }
        /// <summary>
        /// Zero means no override. FakeMove sets it to 1 for a given time, which replaces the
        /// game's vertical move axis with 1.
        /// </summary>
        internal static float FakeMoveVertical;
        [HarmonyPatch(typeof(ControlsInput), nameof(ControlsInput.MoveVertical))]
        static class FakeMovePatch
        {
            /// <summary>
            /// A real axis value is replaced only while the fake is nonzero, so player input is
            /// untouched the rest of the time.
            /// </summary>
            static void Postfix(ref float __result) { if (FakeMoveVertical != 0) { __result = FakeMoveVertical; } }
        }

        /// <summary>
        /// Records both hands' rotations relative to the chest on every frame
        /// while recording is on.
        /// </summary>
        class HandSamples
        {
            readonly Transform chest;
            readonly Transform left;
            readonly Transform right;
            /// <summary>
            /// MeasureHands sets this around its three-second window. Sample is called every
            /// LateUpdate but returns at once while this is off.
            /// </summary>
            public bool Recording;
            public readonly Jerk Left = new Jerk();
            public readonly Jerk Right = new Jerk();
            /// <summary>
            /// Counts the recorded frames. The first frame gives each Jerk only its starting
            /// rotation, so each Jerk ends with Frames - 1 steps.
            /// </summary>
            public int Frames;

            public HandSamples(Transform chest, Transform left, Transform right)
            {
                this.chest = chest;
                this.left = left;
                this.right = right;
            }

            public void Sample()
            {
                if (!Recording) { return; }
                Frames++;
                // Multiplying by the chest's inverse world rotation expresses each hand relative
                // to the chest. Turning or leaning the whole body therefore does not count as hand
                // motion.
                var toChest = Quaternion.Inverse(chest.rotation);
                Left.Add(toChest * left.rotation);
                Right.Add(toChest * right.rotation);
            }
        }

        /// <summary>How much a hand's motion changes from frame to frame: the
        /// mean rotation per frame, its maximum, and the mean change between
        /// successive steps. The units are degrees per frame.</summary>
        class Jerk
        {
            /// <summary>
            /// Null until the first Add. That first call only stores the rotation, because a step
            /// needs two samples.
            /// </summary>
            Quaternion? previous;
            /// <summary>
            /// Angles are never negative, so -1 marks that no step exists yet. The first step then
            /// adds no jerk.
            /// </summary>
            float previousStep = -1;
            float stepSum;
            float jerkSum;
            float maxStep;
            int steps;
            int jerks;

            /// <summary>
            /// For example, rotations at 0, 2, 5 and 6 degrees about one axis give steps of 2, 3
            /// and 1, so the mean step is 2 and the maximum is 3. The step changes are |3-2| = 1
            /// and |1-3| = 2, giving a mean jerk of 1.5.
            /// </summary>
            public void Add(Quaternion rotation)
            {
                if (previous.HasValue)
                {
                    var step = Quaternion.Angle(previous.Value, rotation);
                    stepSum += step;
                    steps++;
                    maxStep = Mathf.Max(maxStep, step);
                    if (previousStep >= 0)
                    {
                        jerkSum += Mathf.Abs(step - previousStep);
                        jerks++;
                    }
                    previousStep = step;
                }
                previous = rotation;
            }

            public string Describe()
            {
                var meanStep = steps > 0 ? stepSum / steps : 0;
                var meanJerk = jerks > 0 ? jerkSum / jerks : 0;
                // The ratio relates jerk to motion. In the example above it is 1.5 / 2 = 0.75.
                // With no samples every figure, and the ratio, reads 0.
                return $"step {meanStep:0.00} deg/frame, max {maxStep:0.0}, jerk {meanJerk:0.00} (x{(meanStep > 0 ? meanJerk / meanStep : 0):0.00})";
            }
        }

        /// <summary>
        /// Runs four passes: unguarded first, then guarded, each with the weapon sheathed and then
        /// drawn. Each pass opens the wheel, hovers a looping emote outside any sync group and
        /// fakes a click on it. Only the guarded passes are checked; the unguarded ones are just
        /// logged for comparison.
        /// </summary>
        IEnumerator ClicksSuite(Character character, EmoteController controller)
        {
            // A click that picks an emote from the wheel, with the weapon
            // sheathed and drawn, with and without the weapon input guard.
            foreach (var guard in new[] { false, true })
            {
                foreach (var drawn in new[] { false, true })
                {
                    // The guard flag belongs to MenuInput and is set at the start of every pass.
                    // The suite sets it back to true at the end.
                    MenuInput.GuardWeaponInputs = guard;
                    var label = (drawn ? "weapon drawn" : "weapon sheathed") + (guard ? "" : ", unguarded (1.1.0)");
                    yield return EmptyHands(character);
                    // Hands are emptied and a fresh sword is equipped on every pass, so no pass
                    // starts from the previous one's draw state.
                    var sword = EquipNew(character, Weapon.WeaponType.Sword_1H);
                    var deadline = Time.realtimeSinceStartup + 5f;
                    while (character.CurrentWeapon != sword && Time.realtimeSinceStartup < deadline) { yield return null; }
                    yield return WaitRealtime(1f);
                    // Sheathed equal to drawn means the weapon is in the opposite state to the one
                    // this pass needs, so one sheathe input flips it. The wait also requires
                    // locomotion, so the draw or sheathe animation has ended before the click.
                    if (character.Sheathed == drawn)
                    {
                        character.SheatheInput();
                        deadline = Time.realtimeSinceStartup + 4f;
                        while ((character.Sheathed == drawn || !character.InLocomotion) && Time.realtimeSinceStartup < deadline) { yield return null; }
                        yield return WaitRealtime(0.5f);
                    }
                    Log($"clicks [{label}]: holding {character.CurrentWeapon?.Name} sheathed={character.Sheathed}");
                    var menu = RadialMenu.For(character);
                    menu.Open(true);
                    menu.SetCategory(MenuCatalog.TooManyEmotesTab, false);
                    // The first looping entry outside any sync group is used, so the emote keeps
                    // playing long enough for its weight to be checked after three seconds.
                    var index = menu.Entries.FindIndex(e => e is EmoteEntry entry && entry.Emote.Loops && entry.Emote.SyncGroup == null);
                    yield return HoverEntry(menu, index);
                    var chosen = (menu.HoveredEntry as EmoteEntry)?.Emote;
                    // Counters are zeroed immediately before the click, so weapon inputs from the
                    // setup above are not counted.
                    attackInputs = sheatheInputs = 0;
                    FakeAttackHeld = true;
                    // The press fires on the next frame and the button reads as held from now on.
                    // For example, at frame 1000 the press reads true on frame 1001, and the
                    // release is set for the first frame after 0.3 s.
                    FakeAttackDownFrame = Time.frameCount + 1;
                    var everDrawn = false;
                    var start = Time.realtimeSinceStartup;
                    var released = false;
                    while (Time.realtimeSinceStartup - start < 3f)
                    {
                        if (!released && Time.realtimeSinceStartup - start > 0.3f)
                        {
                            FakeAttackHeld = false;
                            FakeAttackUpFrame = Time.frameCount + 1;
                            released = true;
                        }
                        yield return null;
                        // Read after every frame of the three-second window. A brief draw that has
                        // already been undone by the end still shows up as everDrawn.
                        if (!character.Sheathed) { everDrawn = true; }
                    }
                    // Both frame fakes are reset to -1, so no later frame can match them.
                    FakeAttackDownFrame = FakeAttackUpFrame = -1;
                    Log($"clicks [{label}]: menu open={menu.IsOpen} playing={controller.Current?.Name} (chose {chosen?.Name}) weight={controller.Weight:0.00} " +
                        $"attacks={attackInputs} sheathe inputs={sheatheInputs} drawn at some point={everDrawn} sheathed now={character.Sheathed}");
                    if (!guard)
                    {
                        controller.Stop();
                        yield return WaitRealtime(2.5f);
                    }
                    else
                    {
                        Check(!menu.IsOpen, $"clicks [{label}]: the click closes the wheel");
                        Check(attackInputs == 0, $"clicks [{label}]: no attack from the click ({attackInputs})");
                        // The check needs both the emote taken from the hovered entry and a weight
                        // above 0.9, meaning it has blended almost fully in.
                        Check(controller.Current == chosen && controller.Weight > 0.9f, $"clicks [{label}]: the chosen emote plays");
                        if (drawn)
                        {
                            // With the weapon drawn, exactly one sheathe input is expected, and
                            // the character must be sheathed at the end.
                            Check(sheatheInputs == 1 && character.Sheathed, $"clicks [{label}]: sheathed once, then the emote ({sheatheInputs} sheathe inputs)");
                        }
                        else
                        {
                            // With the weapon sheathed, any sheathe input or any frame with the
                            // weapon drawn fails the check.
                            Check(sheatheInputs == 0 && !everDrawn, $"clicks [{label}]: never drawn ({sheatheInputs} sheathe inputs)");
                        }
                        controller.Stop();
                        yield return WaitRealtime(1.5f);
                    }
                }
            }
            // Guarding is turned back on so the suites that follow run with it, whatever pass ran
            // last.
            MenuInput.GuardWeaponInputs = true;
            yield return EmptyHands(character);
        }

        /// <summary>
        /// Measures hand motion during the emote, first with the left hand empty, then with one
        /// left-hand item for each case below. Each item is measured twice, with the left-hand IK
        /// fader off and then on. The item is taken into the inventory, equipped if taking it did
        /// not do so, optionally lit, and unequipped again afterwards.
        /// </summary>
        IEnumerator OffHandSuite(Character character, EmoteController controller, Emote emote)
        {
            // The hands with no left-hand item, then with an item of each IK
            // mode, lit or unlit, with the vanilla IK pass and with it faded.
            var cases = new[]
            {
                (Equipment.IKMode.ONE_HANDED, false),
                (Equipment.IKMode.ONE_HANDED, true),
                (Equipment.IKMode.TWO_HANDED, true),
                (Equipment.IKMode.QUIVER, false),
            };
            // This baseline runs with the fader on, so later runs can be compared with hand motion
            // that has no item involved.
            yield return MeasureHands(character, controller, emote, "no item", patch: true);
            foreach (var (mode, lit) in cases)
            {
                // Uses the first prefab found with the wanted IK mode. A mode that no prefab has
                // is logged and skipped.
                var prefab = ResourcesPrefabManager.ITEM_PREFABS.Values.OfType<Equipment>()
                    .FirstOrDefault(e => e.IKType == mode);
                if (prefab == null)
                {
                    Log($"no item prefab with IK mode {mode}");
                    continue;
                }
                var item = ItemManager.Instance.GenerateItemNetwork(prefab.ItemID) as Equipment;
                character.Inventory.TakeItem(item, true);
                // One frame lets the take finish before the code checks whether it also equipped
                // the item.
                yield return null;
                if (character.LeftHandEquipment != item)
                {
                    // Taking it did not equip it.
                    character.Inventory.EquipItem(item, false);
                }
                var deadline = Time.realtimeSinceStartup + 5;
                // Waits up to five seconds for the item to reach the left hand. A case that never
                // gets there is logged and skipped.
                while (character.LeftHandEquipment != item && Time.realtimeSinceStartup < deadline) { yield return null; }
                if (character.LeftHandEquipment != item)
                {
                    Log($"could not equip {prefab.Name} ({prefab.ItemID}) in the left hand");
                    continue;
                }
                if (lit) { item.SetLight(true); }
                yield return WaitRealtime(2);
                // The label includes the item's lit status after SetLight, so the log shows
                // whether lighting took effect.
                var label = $"{prefab.Name} ({prefab.ItemID}, {mode}, {item.LitStatus})";
                yield return MeasureHands(character, controller, emote, label + " vanilla IK", patch: false);
                yield return MeasureHands(character, controller, emote, label + " IK faded", patch: true);
                // Unequipping leaves the item in the inventory. The pause lets the next case start
                // with the left hand empty.
                character.Inventory.UnequipItem(item, false);
                yield return WaitRealtime(1.5f);
            }
        }

        /// <summary>
        /// Walks the radial menu. It logs the layout, plays the hovered entry on confirm,
        /// temporarily stars an entry to fill the favourites tab, lists every tab, checks library
        /// names, then plays selected skills and poses of the game and checks that moving ends an
        /// emote. Captures pass the wheel's canvas so it shows in the PNGs.
        /// </summary>
        IEnumerator MenuSuite(Character character, EmoteController controller)
        {
            var menu = RadialMenu.For(character);
            var canvas = menu.GetComponentInParent<Canvas>();
            // The cast requires the menu's parent to be a RectTransform. Its rect is logged next
            // to the screen and canvas scale for comparison.
            var parentRect = ((RectTransform)menu.transform.parent).rect;
            Log($"menu parent '{menu.transform.parent.name}' rect={parentRect.width:0}x{parentRect.height:0} " +
                $"canvas={canvas?.rootCanvas.name} mode={canvas?.rootCanvas.renderMode} scale={canvas?.rootCanvas.scaleFactor:0.00} " +
                $"screen={UnityEngine.Screen.width}x{UnityEngine.Screen.height}");
            // The input lock is read before Open, so the log shows how opening the wheel changes
            // it.
            var locked = character.CharacterControl.InputLocked;
            menu.Open(true);
            Log($"menu open={menu.IsOpen} category={menu.Category} entries={menu.Entries.Count} pages={menu.PageCount} " +
                $"inputLocked {locked} -> {character.CharacterControl.InputLocked}");
            Log("menu tabs: " + string.Join(" | ", menu.Tabs));
            menu.SetCategory(MenuCatalog.TooManyEmotesTab, false);
            menu.SetPage(3);
            // Aims up and to the right on the fourth page (SetPage is zero-based). The hovered
            // slot follows from the same angle rule HoverEntry uses.
            menu.SetAim(new Vector2(0.7f, 0.7f));
            yield return null;
            // Page + 1 turns the zero-based page into the one-based number that is logged next to
            // the page count.
            Log($"menu page={menu.Page + 1}/{menu.PageCount} hovered slot {menu.Hovered} = {menu.HoveredEntry?.Key}");
            Capture(character, "menu_all", ui: canvas);

            // Confirming closes the wheel and plays the hovered entry.
            var chosen = menu.HoveredEntry as EmoteEntry;
            menu.ConfirmAndClose();
            Log($"menu closed open={menu.IsOpen} inputLocked={character.CharacterControl.InputLocked}");
            yield return WaitRealtime(1.5f);
            Log($"menu emote playing={controller.Current?.Name} expected={chosen?.Emote.Name} weight={controller.Weight:0.00}");
            Capture(character, "menu_all_played");
            controller.Stop();
            yield return WaitRealtime(1f);

            // Favourites tab with the first entry starred.
            menu.Open(true);
            // Whatever entry sits at the left of the wheel is starred.
            menu.SetAim(new Vector2(-1f, 0f));
            var starred = menu.HoveredEntry?.Key;
            // The suite stars an entry only if it is not already a favourite, so the toggle back
            // below removes only what the suite added.
            bool added = starred != null && !Favorites.Contains(starred);
            if (added) { Favorites.Toggle(starred); }
            menu.SetCategory(MenuCatalog.FavoritesTab, false);
            // An aim of (0, 1) points straight up. HoverEntry puts the first slot of a page there,
            // since sin 0 = 0 and cos 0 = 1.
            menu.SetAim(new Vector2(0f, 1f));
            Log($"favorites: added {starred}, category entries={menu.Entries.Count} first={menu.Entries.FirstOrDefault()?.Key} hovered={menu.HoveredEntry?.Key}");
            Capture(character, "menu_favorites", ui: canvas);
            menu.Close();
            // The entry starred here is unstarred again after the capture; a favourite the player
            // already had stays.
            if (added) { Favorites.Toggle(starred); }

            // Every tab, with the first entries of each.
            menu.Open(true);
            foreach (var tab in menu.Tabs)
            {
                menu.SetCategory(tab, false);
                // Logs at most the first six labels per tab, to keep each line short.
                Log($"tab '{tab}': {menu.Entries.Count} entries, first: " +
                    string.Join(", ", menu.Entries.Take(6).Select(e => e.Label)));
            }

            // Which entries the library lists.
            var library = MenuCatalog.Entries(MenuCatalog.TooManyEmotesTab, character).Select(e => e.Label).ToList();
            Log($"library: Get Down present={library.Contains("Get Down")} Death Pose present={library.Contains("Death Pose")} Death present={library.Contains("Death")}");
            var deathPose = MenuCatalog.Entries(MenuCatalog.TooManyEmotesTab, character)
                .FirstOrDefault(e => e.Label == "Death Pose");
            if (deathPose != null)
            {
                // Play it a few times to see which variants it picks.
                var played = new List<string>();
                // Six plays, 0.8 s apart, are logged one per play, so the variants it chooses can
                // be read off the line.
                for (int i = 0; i < 6; i++)
                {
                    deathPose.Play(character);
                    yield return WaitRealtime(0.8f);
                    played.Add(controller.Current?.Name ?? "none");
                }
                controller.Stop();
                yield return WaitRealtime(1f);
                Log("library: Death Pose variants played: " + string.Join(", ", played));
            }
            menu.SetCategory("Emotes Additions", false);
            menu.SetAim(new Vector2(0f, 1f));
            Capture(character, "menu_mod_tab", ui: canvas);

            // The game's own skills and poses.
            menu.SetCategory(MenuCatalog.OutwardTab, false);
            // The game's own entries are every entry in the all tab that is not an emote entry.
            // Only skills and casts among them are played below.
            var outward = MenuCatalog.Entries(MenuCatalog.AllTab, character).Where(e => !(e is EmoteEntry)).ToList();
            Log("outward entries: " + string.Join(", ", outward.Select(e => $"{e.Key}='{e.Label}'")));
            menu.SetAim(new Vector2(0f, 1f));
            Capture(character, "menu_outward", ui: canvas);
            menu.Close();

            // Play each emote-like skill and each pose in turn; a character
            // left casting or out of locomotion is walked free afterwards.
            var toTest = outward.OfType<SkillEntry>()
                .Where(e => IsEmoteLikeSkill(character, e) && (e.Label == "Fireworks" || e.Label == "Clapping" || e.Label == "Waving"))
                .Cast<MenuEntry>().Concat(outward.OfType<CastEntry>());
            foreach (var entry in toTest)
            {
                // One at a time, a second apart.
                yield return WaitRealtime(1f);
                entry.Play(character);
                yield return WaitRealtime(0.8f);
                // Cooldown is logged only for skill entries; casts show "-".
                var skill = entry is SkillEntry skillEntry ? SkillEntry.FindLearned(character, skillEntry.ItemID) : null;
                Log($"outward play {entry.Key} '{entry.Label}': casting={character.IsCasting} cast={character.CurrentSpellCast} " +
                    "cooldown=" + (skill != null ? skill.InCooldown().ToString() : "-"));
                Capture(character, "outward_" + new string(entry.Label.Where(char.IsLetterOrDigit).ToArray()));
                // Let the cast finish on its own timing.
                var until = Time.realtimeSinceStartup + 6f;
                while ((character.IsCasting || !character.InLocomotion) && Time.realtimeSinceStartup < until) { yield return null; }
                Log($"outward {entry.Key} after 6 s: casting={character.IsCasting} locomotion={character.InLocomotion}");
                // A character still casting or out of locomotion after the wait is walked forward
                // briefly, and the result is logged.
                if (!character.InLocomotion || character.IsCasting)
                {
                    yield return FakeMove(character, 0.6f);
                    Log($"outward {entry.Key} after moving: casting={character.IsCasting} locomotion={character.InLocomotion}");
                }
            }
            // Plays the first looping menu emote, then walks for 0.3 s. The two log lines show
            // whether movement ended the emote and what weight remains.
            controller.Play(EmoteLibrary.Menu.First(e => e.Loops), null);
            yield return WaitRealtime(1f);
            Log($"move test: emoting before={controller.IsEmoting}");
            yield return FakeMove(character, 0.3f);
            Log($"move test: emoting after move={controller.IsEmoting} weight={controller.Weight:0.00}");
        }

        // Inputs blocked while the wheel is open, and the camera zoom while
        // an emote plays.
        IEnumerator ControlsSuite(Character character, EmoteController controller)
        {
            Log($"keyboard: key under Escape = {MenuInput.KeyUnderEscape()}, mouse owner = {ControlsInput.GetMouseOwner()}");

            // With the menu open, the game's inventory and lock-target inputs
            // must not get through.
            var menu = RadialMenu.For(character);
            // The fakes stay on for two frames while the wheel is open. One more frame then passes
            // with them off before the game's menu focus and target lock are read.
            menu.Open(true);
            FakeInventory = FakeLockToggle = true;
            yield return null;
            yield return null;
            FakeInventory = FakeLockToggle = false;
            yield return null;
            Log($"blocked inputs: menu open={menu.IsOpen} game menu focused={character.CharacterUI.IsMenuFocused} " +
                $"target locked={character.TargetingSystem.Locked}");
            menu.Close();
            yield return WaitRealtime(0.5f);

            // While an emote plays, the scroll wheel zooms the camera.
            var emote = EmoteLibrary.Menu.First(e => e.Loops && e.SyncGroup == null);
            controller.Play(emote, null);
            yield return WaitRealtime(1.5f);
            var baseline = CameraDistance(character);
            // A negative delta counts as zooming out; four notches take eight frames, as Scroll
            // spreads each notch over two.
            yield return Scroll(-1f, 4);
            yield return WaitRealtime(1f);
            var zoomed = CameraDistance(character);
            Log($"zoom: baseline {baseline:0.00} m, after 4 notches out {zoomed:0.00} m (target {EmoteCamera.ZoomOf(character):0.0})");
            Capture(character, "zoom_out");

            // While the menu is open the same scroll pages the menu instead.
            menu.Open(true);
            // Scrolls one notch with the wheel open and logs the page before and after, alongside
            // the zoom target. This shows which of the two the wheel moved.
            menu.SetCategory(MenuCatalog.TooManyEmotesTab, false);
            var page = menu.Page;
            yield return Scroll(-1f, 1);
            Log($"zoom: menu open, wheel changed page {page} -> {menu.Page}, zoom target {EmoteCamera.ZoomOf(character):0.0}");

            // Switching emotes with the zoom still out.
            menu.SetAim(new Vector2(0f, 1f));
            // Aims at the first slot and confirms, so the emote switches while the zoom is still
            // out.
            menu.ConfirmAndClose();
            yield return WaitRealtime(1.5f);
            Log($"zoom: after switching to {controller.Current?.Name}: {CameraDistance(character):0.00} m (target {EmoteCamera.ZoomOf(character):0.0})");

            // Ten notches in, more than the four taken out, so the zoom is pushed past where it
            // started.
            yield return Scroll(1f, 10);
            yield return WaitRealtime(1f);
            Log($"zoom: after 10 notches in {CameraDistance(character):0.00} m (target {EmoteCamera.ZoomOf(character):0.0})");
            Capture(character, "zoom_in");
            controller.Stop();
            yield return WaitRealtime(2f);
            Log($"zoom: emote stopped, {CameraDistance(character):0.00} m (baseline {baseline:0.00}), target {EmoteCamera.ZoomOf(character):0.0}");
            // With no emote the game's own zoom must work as before.
            yield return Scroll(-1f, 3);
            yield return WaitRealtime(1f);
            Log($"zoom: no emote, after 3 notches out {CameraDistance(character):0.00} m");
        }

        /// <summary>
        /// Checks the network path. It records outgoing messages through TestSink, round-trips a
        /// sample message through Photon's serializer, feeds play and stop messages in as if
        /// received, and plays a remote emote on the nearest other humanoid, spawning a dummy first
        /// so one exists. The last two arguments of Receive vary between calls, and each result is
        /// logged.
        /// </summary>
        IEnumerator NetworkSuite(Character character, EmoteController controller)
        {
            var sent = new List<object[]>();
            // The sink is reset to null at the end of the suite. Until then, every outgoing
            // message lands in sent instead of being passed to it.
            EmoteNetwork.TestSink = message => sent.Add(message);
            string Sent() => string.Join(", ", sent.Select(DescribeMessage));
            try
            {
                // Finds the Photon protocol type by name across loaded assemblies and round-trips
                // a message through it. Any failure, including the type not being found, ends up
                // in the catch below and only logs.
                var protocol = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("ExitGames.Client.Photon.Protocol")).FirstOrDefault(t => t != null);
                var serialize = protocol.GetMethod("Serialize", new[] { typeof(object) });
                var deserialize = protocol.GetMethod("Deserialize", new[] { typeof(byte[]) });
                // The message layout matches DescribeMessage: the message type at index 1, the
                // emote name at 3 and a time at 4. So this array describes as "play billy_bounce
                // 2.50".
                var original = new object[] { "TME1", "play", character.UID.ToString(), "billy_bounce", 2.5f };
                var bytes = (byte[])serialize.Invoke(null, new object[] { original });
                var roundTrip = (object[])deserialize.Invoke(null, new object[] { bytes });
                Log($"network: photon round trip {bytes.Length} bytes -> " +
                    string.Join(" | ", roundTrip.Select(o => $"{o} ({o.GetType().Name})")));
            }
            catch (Exception e) { Log("network: photon round trip failed: " + e.Message); }

            var emote = EmoteLibrary.Menu.First(e => e.Loops && e.SyncGroup == null);
            controller.Play(emote, null);
            yield return WaitRealtime(2f);
            EmoteNetwork.Receive("hello", "", "", 0f, 7);
            controller.Stop();
            yield return WaitRealtime(1f);
            // A cast entry plays the Sit pose. StopAll then stops it, and the log shows whether
            // locomotion is back.
            new CastEntry(Character.SpellCastType.Sit, "Sit").Play(character);
            yield return WaitRealtime(1.5f);
            controller.StopAll();
            yield return WaitRealtime(1.5f);
            Log($"network: sent [{Sent()}] locomotion after cancel={character.InLocomotion}");
            sent.Clear();

            controller.Play(emote, null);
            yield return WaitRealtime(1.5f);
            var menu = RadialMenu.For(character);
            menu.Open(true);
            // A zero aim hovers nothing, so confirming here is a release in the middle of the
            // wheel. The log shows whether the running emote survives it and what is sent.
            menu.SetAim(Vector2.zero);
            menu.ConfirmAndClose();
            yield return WaitRealtime(1f);
            Log($"network: center release -> emoting={controller.IsEmoting} weight={controller.Weight:0.00} sent [{Sent()}]");
            sent.Clear();

            var dummy = SpawnDummy(character);
            yield return WaitRealtime(3f);
            Log($"network: dummy spawned={dummy != null} human={dummy?.Animator?.isHuman}");
            // Picks the nearest living humanoid that is not the local player. This may be the
            // dummy just spawned, or any other such character present.
            var remote = CharacterManager.Instance.Characters.Values
                .Where(c => c != null && !c.IsLocalPlayer && c.Animator != null && c.Animator.isHuman && !c.IsDead)
                .OrderBy(c => Vector3.Distance(c.transform.position, character.transform.position))
                .FirstOrDefault();
            if (remote == null)
            {
                Log("network: no other humanoid character in the scene, remote playback not tested");
            }
            else
            {
                var remoteController = EmoteController.For(remote);
                Log($"network: '{remote.Name}' animator culling={remote.Animator.cullingMode} enabled={remote.Animator.enabled} -> AlwaysAnimate (batchmode renders nothing)");
                // Remote characters are usually out of view in batchmode. Without this their bones
                // would not be posed, and the arm would never seem to move.
                remote.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                var arm = remote.Animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                var armRest = arm.localRotation;
                EmoteNetwork.Receive("play", remote.UID.ToString(), emote.Name, 2.5f, -1);
                var armMoved = 0f;
                var until = Time.realtimeSinceStartup + 1.5f;
                // Over 1.5 s, keeps the largest angle between the arm's rest rotation and its
                // current one, as a sign that the remote emote drives the bones.
                while (Time.realtimeSinceStartup < until)
                {
                    yield return null;
                    armMoved = Mathf.Max(armMoved, Quaternion.Angle(armRest, arm.localRotation));
                }
                Log($"network: remote play on '{remote.Name}' ({Vector3.Distance(remote.transform.position, character.transform.position):0} m, AI={remote.IsAI}): " +
                    $"current={remoteController.Current?.Name} time={remoteController.CurrentTime:0.00} weight={remoteController.Weight:0.00} arm moved {armMoved:0} deg, sent [{Sent()}]");
                EmoteNetwork.Receive("stop", remote.UID.ToString(), "", 0f, -1);
                yield return WaitRealtime(1f);
                Log($"network: remote stop -> emoting={remoteController.IsEmoting} weight={remoteController.Weight:0.00}");
                EmoteNetwork.Receive("play", remote.UID.ToString(), emote.Name, 0f, 9999);
                yield return WaitRealtime(0.5f);
                Log($"network: spoofed sender (owner {remote.photonView?.ownerId}) -> emoting={remoteController.IsEmoting}");
                remoteController.Stop();
            }
            EmoteNetwork.TestSink = null;
        }

        /// <summary>
        /// Reads the message type, emote name and time from indices 1, 3 and 4. For example, {
        /// "TME1", "play", uid, "billy_bounce", 2.5f } becomes "play billy_bounce 2.50".
        /// </summary>
        internal static string DescribeMessage(object[] message) =>
            string.Format("{0} {1} {2:0.00}", message[1], message[3], Convert.ToSingle(message[4]));

        /// <summary>
        /// Plays the game's poses and skills through the controller in sequence, switching between
        /// them, then moves from Sit into a looping emote. State is logged after each step. The
        /// sink records just the type of each outgoing message.
        /// </summary>
        IEnumerator PosesSuite(Character character, EmoteController controller)
        {
            var sent = new List<string>();
            EmoteNetwork.TestSink = message => sent.Add((string)message[1]);
            var all = MenuCatalog.Entries(MenuCatalog.AllTab, character);
            // Returns null when no entry has the label. Clapping and Waving are checked for null
            // below.
            MenuEntry Find(string label) => all.FirstOrDefault(e => e.Label == label);
            string State() => $"casting={character.IsCasting} cast={character.CurrentSpellCast} locomotion={character.InLocomotion} emoting={controller.IsEmoting}";
            var stretch = Find("Idle Stretch");
            var sit = Find("Sit");
            var clapping = Find("Clapping");
            var waving = Find("Waving");
            // Uses the first looping emote entry outside any sync group, so the Sit-to-emote
            // switch has something that keeps running.
            var looping = all.OfType<EmoteEntry>().First(e => e.Emote.Loops && e.Emote.SyncGroup == null);

            controller.PlayEntry(stretch);
            // Six seconds lets the stretch run for a while before the next entry interrupts it.
            yield return WaitRealtime(6f);
            Log("poses: Idle Stretch after 6 s: " + State());
            if (clapping == null)
            {
                Log("poses: no Clapping entry (Emotes_Additions missing?)");
            }
            else
            {
                controller.PlayEntry(clapping);
                yield return WaitRealtime(1.5f);
                Log("poses: Idle Stretch -> Clapping: " + State());
                if (waving != null)
                {
                    controller.PlayEntry(waving);
                    yield return WaitRealtime(1.5f);
                    Log("poses: Clapping -> Waving: " + State());
                }
                var until = Time.realtimeSinceStartup + 6f;
                // Waits up to six seconds for any cast to end, so Sit starts from a character that
                // is not casting.
                while (character.IsCasting && Time.realtimeSinceStartup < until) { yield return null; }
            }
            controller.PlayEntry(sit);
            yield return WaitRealtime(2f);
            Log("poses: Sit: " + State());
            controller.PlayEntry(looping);
            yield return WaitRealtime(2f);
            Log("poses: Sit -> " + looping.Emote.Name + ": " + State());
            controller.StopAll();
            yield return WaitRealtime(1f);
            Log("poses: sent [" + string.Join(", ", sent) + "]");
            EmoteNetwork.TestSink = null;
        }

        /// <summary>
        /// Tests the settings that unequip the left hand during an emote and redraw the weapon
        /// afterwards. It uses a lit one-handed light item, a sword with a shield, and a two-handed
        /// sword, running one round per combination. Both settings are saved first and restored at
        /// the end.
        /// </summary>
        IEnumerator UnequipSuite(Character character, EmoteController controller)
        {
            // Two looping emotes outside any sync group are needed: the first for every round, the
            // second for the switch round.
            var entries = EmoteLibrary.Menu.Where(e => e.Loops && e.SyncGroup == null).Take(2)
                .Select(e => new EmoteEntry(e, null, false)).ToList();
            // Takes the first equipment prefab with one-handed IK as the light item; it is lit
            // once equipped.
            var torch = ResourcesPrefabManager.ITEM_PREFABS.Values.OfType<Equipment>()
                .First(e => e.IKType == Equipment.IKMode.ONE_HANDED);
            var savedUnequip = Plugin.UnequipLeftHand.Value;
            var savedDraw = Plugin.DrawWeaponAfterEmote.Value;

            string Hands() =>
                "right=" + (character.CurrentWeapon?.Name ?? "none") +
                " left=" + (character.LeftHandEquipment?.Name ?? "none") + " " +
                $"lit={character.LeftHandEquipment?.LitStatus.ToString() ?? "-"} sheathed={character.Sheathed}";

            // Takes the new item into the inventory, equips it, and waits for the equip to take
            // effect.
            IEnumerator Equip(Equipment prefab)
            {
                var item = ItemManager.Instance.GenerateItemNetwork(prefab.ItemID) as Equipment;
                character.Inventory.TakeItem(item, false);
                character.Inventory.EquipItem(item, false);
                yield return WaitRealtime(1.5f);
            }

            // SheatheInput toggles, so it is sent only when a weapon is held and sheathed.
            // Otherwise it would sheathe a drawn weapon.
            IEnumerator Draw()
            {
                if (character.Sheathed && character.CurrentWeapon != null)
                {
                    character.SheatheInput();
                    yield return WaitRealtime(1.5f);
                }
            }

            // Applies both settings, then notes the hands before the emote and during it. It
            // optionally switches emote, ends either by moving or by StopAll, and logs all three
            // hand states on one line.
            IEnumerator Round(string label, bool unequipLeft, bool drawAfter, bool switchEmote = false, bool endByMove = false)
            {
                Plugin.UnequipLeftHand.Value = unequipLeft;
                Plugin.DrawWeaponAfterEmote.Value = drawAfter;
                var before = Hands();
                controller.PlayEntry(entries[0]);
                yield return WaitRealtime(2.5f);
                var during = Hands();
                if (switchEmote)
                {
                    controller.PlayEntry(entries[1]);
                    yield return WaitRealtime(2f);
                    during = during + " | after switch to " + controller.Current?.Name + ": " + Hands();
                }
                if (endByMove)
                {
                    yield return FakeMove(character, 0.4f);
                }
                else
                {
                    controller.StopAll();
                }
                // The fixed wait gives the after state time to settle before it is logged.
                yield return WaitRealtime(3.5f);
                Log($"hands [{label}, unequip={unequipLeft}, draw={drawAfter}]: before {before} || during {during} || after {Hands()}");
            }

            yield return EmptyHands(character);
            yield return Equip(torch);
            character.LeftHandEquipment?.SetLight(true);
            yield return WaitRealtime(0.5f);
            // The same lit item is run with unequipping on and then off. The two lines can be
            // compared.
            yield return Round("lit torch", true, true);
            yield return Round("lit torch", false, true);

            yield return EmptyHands(character);
            EquipNew(character, Weapon.WeaponType.Sword_1H);
            // One frame passes between the sword and the shield, so the second equip does not land
            // on the same frame as the first.
            yield return null;
            EquipNew(character, Weapon.WeaponType.Shield);
            yield return WaitRealtime(1.5f);
            yield return Draw();
            yield return Round("sword + shield drawn", true, true);
            yield return Draw();
            yield return Round("sword + shield drawn, emote switch", true, true, switchEmote: true);
            yield return Draw();
            yield return Round("sword + shield drawn, ended by moving", true, true, endByMove: true);
            yield return Draw();
            // No Draw runs before the following round, so it starts from whatever state this
            // no-redraw round left behind.
            yield return Round("sword + shield drawn, no redraw", true, false);
            yield return Round("sword + shield sheathed", true, true);

            yield return EmptyHands(character);
            EquipNew(character, Weapon.WeaponType.Sword_2H);
            yield return WaitRealtime(1.5f);
            yield return Draw();
            yield return Round("two-handed sword drawn", true, true);
            yield return EmptyHands(character);

            Plugin.UnequipLeftHand.Value = savedUnequip;
            Plugin.DrawWeaponAfterEmote.Value = savedDraw;
        }

        /// <summary>
        /// Writes the wheel and a title text as separate PNG layers. It finds the game's UI font
        /// first, then captures the wheel with and without its hint and cursor, then builds a gold
        /// outlined title and a plain white title and captures each one. CaptureLayer moves each
        /// piece onto its own canvas and puts it back afterwards.
        /// </summary>
        IEnumerator ImageSuite(Character character)
        {
            var menu = RadialMenu.For(character);
            // Uses the font of the first UI Text under the character UI that has one. It stays
            // null when none does, and the titles are then built without a font.
            var font = character.CharacterUI.GetComponentsInChildren<UnityEngine.UI.Text>(true).FirstOrDefault(t => t.font != null)?.font;
            Log("image: game font = " + font?.name);
            menu.Open(true);
            menu.SetCategory(MenuCatalog.TooManyEmotesTab, false);
            menu.SetPage(0);
            menu.SetAim(new Vector2(0f, 1f));
            yield return null;
            // The wheel is rendered at scale 2 into a 2400 by 2000 texture, larger than on screen.
            yield return CaptureLayer(character, (RectTransform)menu.transform, "layer_wheel", 2400, 2000, 2f);

            // The same wheel without the hint and the cursor.
            menu.SetAim(Vector2.zero);
            var hint = menu.transform.Find("Hint");
            var cursor = menu.transform.Find("Cursor");
            // Find returns null for a child that does not exist, and the null-conditional then
            // skips it. Both children are reactivated after the capture.
            hint?.gameObject.SetActive(false);
            cursor?.gameObject.SetActive(false);
            yield return null;
            yield return CaptureLayer(character, (RectTransform)menu.transform, "layer_wheel_clean", 2400, 2000, 2f);
            hint?.gameObject.SetActive(true);
            cursor?.gameObject.SetActive(true);
            menu.Close();

            // The title, in gold with an outline and a shadow, and plain white.
            foreach (var (label, color, outlined) in new[] { ("layer_title", new Color(1f, 0.82f, 0.48f), true), ("layer_title_white", Color.white, false) })
            {
                var title = new GameObject("TME_Title", typeof(RectTransform));
                var text = title.AddComponent<UnityEngine.UI.Text>();
                text.font = font;
                text.fontSize = 140;
                text.alignment = TextAnchor.MiddleCenter;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.color = color;
                text.text = "Too Many Emotes";
                text.rectTransform.sizeDelta = new Vector2(1800f, 300f);
                if (outlined)
                {
                    var outline = title.AddComponent<UnityEngine.UI.Outline>();
                    outline.effectColor = new Color(0.1f, 0.06f, 0.02f, 1f);
                    outline.effectDistance = new Vector2(4f, -4f);
                    var shadow = title.AddComponent<UnityEngine.UI.Shadow>();
                    shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
                    shadow.effectDistance = new Vector2(8f, -10f);
                }
                yield return CaptureLayer(character, text.rectTransform, label, 2400, 600, 1f);
                // The title object exists only for its capture and is destroyed straight after.
                Destroy(title);
            }
        }

        /// <summary>
        /// Measures from the camera to a point 1.5 m above the character's root. For example, a
        /// camera 3 m behind and 1.5 m up gives 3.00.
        /// </summary>
        static float CameraDistance(Character character) =>
            Vector3.Distance(character.CharacterCamera.CameraScript.transform.position, character.transform.position + Vector3.up * 1.5f);

        /// <summary>
        /// Each notch sets the test scroll for one frame and clears it for the next. For example,
        /// four notches take eight frames, and the input reads as four separate scroll events.
        /// </summary>
        static IEnumerator Scroll(float delta, int notches)
        {
            for (int i = 0; i < notches; i++)
            {
                MenuInput.TestScroll = delta;
                yield return null;
                MenuInput.TestScroll = null;
                yield return null;
            }
        }

        /// <summary>
        /// Holds the fake forward axis for the given time, releases it, and waits half a second
        /// before logging how far the character moved.
        /// </summary>
        static IEnumerator FakeMove(Character character, float seconds)
        {
            var start = character.transform.position;
            FakeMoveVertical = 1;
            yield return WaitRealtime(seconds);
            FakeMoveVertical = 0;
            yield return WaitRealtime(0.5f);
            Log($"fake move {seconds:0.0} s: moved {(character.transform.position - start).magnitude:0.00} m");
        }

        /// <summary>
        /// Only skills that the character has learned and that have an activation animation type
        /// count as emote-like. Unlearned skills return false.
        /// </summary>
        static bool IsEmoteLikeSkill(Character character, SkillEntry entry)
        {
            var skill = SkillEntry.FindLearned(character, entry.ItemID);
            return skill != null && skill.ActivateEffectAnimType != Character.SpellCastType.NONE;
        }

        /// <summary>
        /// Runs the hand measurement once per main-hand weapon type and once per sword and off-hand
        /// pairing. Before each run it empties both hands, equips fresh items and draws the weapon,
        /// so the emote always starts from a drawn weapon.
        /// </summary>
        IEnumerator WeaponSuite(Character character, EmoteController controller, Emote emote)
        {
            // Main-hand weapons alone, then a one-handed sword with each
            // off-hand item.
            var mains = new (Weapon.WeaponType main, Weapon.WeaponType? off)[]
            {
                (Weapon.WeaponType.Sword_1H, null),
                (Weapon.WeaponType.Sword_2H, null),
                (Weapon.WeaponType.Spear_2H, null),
                (Weapon.WeaponType.FistW_2H, null),
                (Weapon.WeaponType.Bow, null),
                (Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Shield),
                (Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Dagger_OH),
                (Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Pistol_OH),
                (Weapon.WeaponType.Sword_1H, Weapon.WeaponType.Chakram_OH),
            };
            foreach (var (main, off) in mains)
            {
                yield return EmptyHands(character);
                var mainItem = EquipNew(character, main);
                // A weapon type with no prefab skips the whole case. EquipNew has already logged
                // why.
                if (mainItem == null) { continue; }
                Equipment offItem = null;
                if (off.HasValue)
                {
                    // One frame between the main-hand equip and the off-hand equip lets the game
                    // pick the off-hand slot after the main hand is set.
                    yield return null;
                    offItem = EquipNew(character, off.Value);
                    // If the off-hand item is missing, the main weapon is left equipped; the next
                    // case empties the hands first.
                    if (offItem == null) { continue; }
                }
                var deadline = Time.realtimeSinceStartup + 5;
                // Waits up to five seconds until the right hand holds the main item and, when one
                // is expected, the left hand holds the off-hand item.
                while ((character.CurrentWeapon != mainItem ||
                        (offItem != null && character.LeftHandEquipment != offItem)) &&
                       Time.realtimeSinceStartup < deadline) { yield return null; }
                yield return WaitRealtime(1f);
                if (character.Sheathed)
                {
                    // Start drawn, as the player would be.
                    character.SheatheInput();
                    deadline = Time.realtimeSinceStartup + 4;
                    while ((character.Sheathed || !character.InLocomotion) && Time.realtimeSinceStartup < deadline) { yield return null; }
                    yield return WaitRealtime(0.5f);
                }
                var label = mainItem.Name + (offItem != null ? " + " + offItem.Name : "");
                Log($"[{label}] holding right={character.CurrentWeapon?.Name ?? "none"} ({character.CurrentWeapon?.ItemID}) " +
                    $"left={character.LeftHandEquipment?.Name ?? "none"} ({character.LeftHandEquipment?.ItemID}) " +
                    $"sheathed={character.Sheathed}");
                yield return MeasureHands(character, controller, emote, label, patch: true);
            }
            yield return EmptyHands(character);
        }

        /// <summary>
        /// Prefers a prefab that is not two-handed and, for shields, one whose name contains
        /// "Shield". When nothing matches, it falls back to the first prefab of the type at all. A
        /// type with no prefab is logged and returns null.
        /// </summary>
        static Equipment EquipNew(Character character, Weapon.WeaponType type)
        {
            var weapon = ResourcesPrefabManager.ITEM_PREFABS.Values.OfType<Weapon>()
                .FirstOrDefault(w => w.Type == type && !w.TwoHanded &&
                    (type != Weapon.WeaponType.Shield || w.Name.Contains("Shield")))
                ?? ResourcesPrefabManager.ITEM_PREFABS.Values.OfType<Weapon>().FirstOrDefault(w => w.Type == type);
            if (weapon == null)
            {
                Log("no weapon prefab of type " + type);
                return null;
            }
            var item = ItemManager.Instance.GenerateItemNetwork(weapon.ItemID) as Equipment;
            // Let the game choose the hand.
            character.Inventory.TakeItem(item, false);
            character.Inventory.EquipItem(item, false);
            return item;
        }

        /// <summary>
        /// Unequips the right hand, then the left, and waits 1.5 s. With nothing held, it is just
        /// the wait.
        /// </summary>
        static IEnumerator EmptyHands(Character character)
        {
            if (character.CurrentWeapon != null)
            {
                character.Inventory.UnequipItem(character.CurrentWeapon, false);
            }
            if (character.LeftHandEquipment != null)
            {
                character.Inventory.UnequipItem(character.LeftHandEquipment, false);
            }
            yield return WaitRealtime(1.5f);
        }

        /// <summary>Measures how much the hands move while an emote plays, with
        /// the left-hand IK fader on or off.</summary>
        IEnumerator MeasureHands(Character character, EmoteController controller, Emote emote,
                                 string label, bool patch)
        {
            // The flag set here is set back to true at the end, so code outside this method sees
            // the fader on.
            HandIKPatch.Enabled = patch;
            var chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            var left = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            var right = animator.GetBoneTransform(HumanBodyBones.RightHand);
            // A new sampler is created for every call, so the counts logged below cover only this
            // run.
            handSamples = new HandSamples(chest, left, right);
            bool drawn = character.CurrentWeapon != null && !character.Sheathed;
            float playTime = Time.realtimeSinceStartup;
            controller.Play(emote, null);
            // Waits up to four seconds for the emote's weight to reach full. The log shows how
            // long the blend took, including any sheathing first.
            while (controller.Weight < 1f && Time.realtimeSinceStartup - playTime < 4f) { yield return null; }
            Log($"[{label}] weapon drawn={drawn} -> full emote after {Time.realtimeSinceStartup - playTime:0.00} s, " +
                $"weight={controller.Weight:0.00} sheathed={character.Sheathed} {controller.DescribeState()}");
            // Samples start only after the blend, so the figures cover three seconds of the emote
            // at full weight.
            handSamples.Recording = true;
            var start = Time.realtimeSinceStartup;
            var captured = false;
            while (Time.realtimeSinceStartup - start < 3f)
            {
                if (!captured && Time.realtimeSinceStartup - start > 1f)
                {
                    // Keeps just the letters and digits of the label for the file name. For
                    // example, "no item" gives hands_noitem.png.
                    Capture(character, "hands_" + new string(label.Where(char.IsLetterOrDigit).ToArray()));
                    captured = true;
                }
                yield return null;
            }
            handSamples.Recording = false;
            Log($"hands [{label}] emoting={controller.IsEmoting} frames={handSamples.Frames} " +
                $"left {handSamples.Left.Describe()} | right {handSamples.Right.Describe()}");
            controller.Stop();
            yield return WaitRealtime(1f);
            HandIKPatch.Enabled = true;
        }

        /// <summary>
        /// Runs after the animator has updated for the frame. The rotations read here are therefore
        /// this frame's animated pose.
        /// </summary>
        void LateUpdate()
        {
            handSamples?.Sample();
            if (!sampling) { return; }
            foreach (var pair in bones)
            {
                // Measures the angle between the idle rotation and this frame's rotation in local
                // space. Each bone's maximum stays in maxDelta until the end of the run.
                var delta = Quaternion.Angle(idlePose[pair.Key], pair.Value.localRotation);
                if (!maxDelta.TryGetValue(pair.Key, out var current) || delta > current)
                {
                    maxDelta[pair.Key] = delta;
                }
            }
        }

        /// <summary>
        /// Formats each bone's maximum to whole degrees, for example "Hips=3 Head=21". A trailing
        /// space is trimmed off.
        /// </summary>
        string DescribeDeltas()
        {
            var sb = new StringBuilder();
            foreach (var pair in maxDelta) { sb.Append($"{pair.Key}={pair.Value:0} "); }
            return sb.ToString().TrimEnd();
        }

        Emote PickEmote()
        {
            // Logs up to the first thirty menu emotes, so the names available for --tme-test-emote
            // can be read off the log.
            Log($"{EmoteLibrary.Menu.Count} emotes in menu, first: " + string.Join(", ", EmoteLibrary.Menu.Take(30).Select(e => e.Name)));
            if (!string.IsNullOrEmpty(emoteName))
            {
                // An unknown name is logged, and the run falls through to the automatic choice
                // below instead of stopping.
                if (EmoteLibrary.ByName.TryGetValue(emoteName, out Emote named)) { return named; }
                Log("unknown emote " + emoteName + ", picking one");
            }
            // An animated emote without a looping clip, so the output shows a
            // full start, middle and end.
            return EmoteLibrary.Menu.FirstOrDefault(e => e.LoopClip == null && e.Clip.length > 3f && e.SyncGroup == null)
                   ?? EmoteLibrary.Menu.FirstOrDefault();
        }

        /// <summary>
        /// Reaches Rewired's action table through reflection and logs the name and category of each
        /// id. Any failure, including the type not being found, is caught and logged as a single
        /// line.
        /// </summary>
        static void DumpActionNames(params int[] ids)
        {
            try
            {
                // Rewired's action table, reached through ReInput.mapping.
                var reInput = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Rewired.ReInput")).FirstOrDefault(t => t != null);
                var mapping = reInput.GetProperty("mapping").GetValue(null);
                var getAction = mapping.GetType().GetMethod("GetAction", new[] { typeof(int) });
                foreach (var id in ids)
                {
                    var action = getAction.Invoke(mapping, new object[] { id });
                    // The null-conditionals log an empty name and category for an id with no
                    // action, instead of throwing.
                    var name = action?.GetType().GetProperty("name")?.GetValue(action);
                    var category = action?.GetType().GetProperty("categoryId")?.GetValue(action);
                    Log($"rewired action {id} = '{name}' category {category}");
                }
            }
            catch (Exception e) { Log("rewired action names failed: " + e.Message); }
        }

        static void DumpCosmeticSkills(Character character)
        {
            // Logs every cosmetic skill prefab, then each cosmetic skill the character has
            // learned, looked up by UID.
            foreach (var skill in ResourcesPrefabManager.ITEM_PREFABS.Values.OfType<Skill>().Where(s => s.IsCosmetic))
            {
                Log($"cosmetic skill prefab {skill.ItemID} '{skill.Name}' anim={skill.ActivateEffectAnimType} cooldown={skill.Cooldown}");
            }
            foreach (var uid in character.Inventory.SkillKnowledge.GetLearnedCosmeticSkillUIDs())
            {
                var skill = ItemManager.Instance.GetItem(uid) as Skill;
                Log($"learned cosmetic skill {skill?.ItemID} '{skill?.Name}'");
            }
        }

        /// <summary>
        /// Logs the main animator's setup, every other animator under the character, the hips bone,
        /// and up to twelve skinned meshes. It shows whether each mesh's root bone lies under the
        /// main animator and whether the mesh is bound to its hips.
        /// </summary>
        void DumpRig(Character character)
        {
            Log($"Character.Animator on '{PathOf(animator.transform, character.transform)}' enabled={animator.enabled} isHuman={animator.isHuman} " +
                $"avatar={animator.avatar?.name} valid={animator.avatar?.isValid} human={animator.avatar?.isHuman} " +
                $"controller={animator.runtimeAnimatorController?.name} ({animator.runtimeAnimatorController?.GetType().Name}) " +
                $"update={animator.updateMode} culling={animator.cullingMode} rootMotion={animator.applyRootMotion} " +
                $"hasBoundPlayables={animator.hasBoundPlayables} layers={animator.layerCount}");
            foreach (var other in character.GetComponentsInChildren<Animator>(true))
            {
                if (other == animator) { continue; }
                Log($"other Animator '{PathOf(other.transform, character.transform)}' enabled={other.enabled} isHuman={other.isHuman} " +
                    $"avatar={other.avatar?.name} controller={other.runtimeAnimatorController?.name}");
            }

            var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            Log($"hips bone: {(hips != null ? PathOf(hips, character.transform) : "none")}");
            foreach (var skinned in character.GetComponentsInChildren<SkinnedMeshRenderer>(true).Take(12))
            {
                var root = skinned.rootBone;
                // A mesh whose root bone is outside the animator's hierarchy, or that does not use
                // the hips, is not moved by the bones this harness samples.
                bool underAnimator = root != null && root.IsChildOf(animator.transform);
                bool usesHips = hips != null && skinned.bones.Contains(hips);
                Log($"skinned '{PathOf(skinned.transform, character.transform)}' enabled={skinned.enabled} visible={skinned.isVisible} " +
                    $"rootBone={(root != null ? PathOf(root, character.transform) : "none")} underAnimator={underAnimator} usesHips={usesHips} bones={skinned.bones.Length}");
            }
        }

        /// <summary>
        /// Builds a path from the root down to t, leaving the root out. For example, a hand at
        /// root/Armature/Hips/Hand gives "Armature/Hips/Hand". When t is the root itself, the
        /// result is "&lt;root&gt;".
        /// </summary>
        static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (var cur = t; cur != null && cur != root; cur = cur.parent)
            {
                parts.Add(cur.name);
            }
            parts.Reverse();
            return parts.Count == 0 ? "<root>" : string.Join("/", parts);
        }

        /// <summary>Renders the character camera's view to a PNG named after
        /// the label, with the given canvas drawn by the camera as well.</summary>
        void Capture(Character character, string label, Canvas ui = null)
        {
            // The canvas settings are saved before anything changes, and the finally block
            // restores them even when rendering or writing fails.
            var root = ui != null ? ui.rootCanvas : null;
            var savedMode = root != null ? root.renderMode : RenderMode.ScreenSpaceOverlay;
            var savedCamera = root != null ? root.worldCamera : null;
            var savedDistance = root != null ? root.planeDistance : 0f;
            try
            {
                // Uses the character's camera when it has one, otherwise the scene's main camera.
                // With neither, the capture is logged as skipped.
                var camera = character.CharacterCamera != null ? character.CharacterCamera.CameraScript : Camera.main;
                if (camera == null)
                {
                    Log("no camera to capture " + label);
                    return;
                }
                var width = UnityEngine.Screen.width;
                var height = UnityEngine.Screen.height;
                // A temporary texture the size of the screen with a 24-bit depth buffer, released
                // again once the pixels have been read.
                var target = RenderTexture.GetTemporary(width, height, 24);
                var savedTarget = camera.targetTexture;
                var savedMask = camera.cullingMask;
                camera.targetTexture = target;
                if (root != null)
                {
                    // Adds the canvas layer to the camera's culling mask, then moves the canvas
                    // into camera space just past the near plane. The UI is drawn in front of the
                    // scene in this one render.
                    camera.cullingMask |= 1 << root.gameObject.layer;
                    root.renderMode = RenderMode.ScreenSpaceCamera;
                    root.worldCamera = camera;
                    root.planeDistance = camera.nearClipPlane + 0.05f;
                    Canvas.ForceUpdateCanvases();
                }
                camera.Render();
                // The camera's target and mask are restored right after the single render, so the
                // game's own rendering is not left aimed at the temporary texture.
                camera.targetTexture = savedTarget;
                camera.cullingMask = savedMask;
                var previous = RenderTexture.active;
                // ReadPixels copies from the active render texture. The previous one is put back
                // straight after.
                RenderTexture.active = target;
                var shot = new Texture2D(width, height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                shot.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                var path = Path.Combine(outputDir, label + ".png");
                File.WriteAllBytes(path, shot.EncodeToPNG());
                // The Texture2D is destroyed once encoded, since each capture creates a new one.
                Destroy(shot);
                Log("captured " + path);
            }
            catch (Exception e)
            {
                Log("capture " + label + " failed: " + e.Message);
            }
            finally
            {
                if (root != null)
                {
                    root.renderMode = savedMode;
                    root.worldCamera = savedCamera;
                    root.planeDistance = savedDistance;
                }
            }
        }

        /// <summary>
        /// Uses real time, so waits keep their length when the game is paused or its time scale
        /// changes. A zero or negative time finishes without yielding.
        /// </summary>
        static IEnumerator WaitRealtime(float seconds)
        {
            var end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end) { yield return null; }
        }

        /// <summary>Renders a piece of UI on its own, once over black and once
        /// over white, and writes both to PNGs so that its colour and
        /// transparency can be recovered from the pair.</summary>
        IEnumerator CaptureLayer(Character character, RectTransform content, string label, int width, int height, float scale)
        {
            var camera = character.CharacterCamera.CameraScript;
            var oldParent = content.parent;
            // Records every child's layer before they are all moved to layer 31. Each one is put
            // back afterwards.
            var oldLayers = content.GetComponentsInChildren<Transform>(true).ToDictionary(t => t, t => t.gameObject.layer);
            var oldPosition = content.anchoredPosition;
            var canvasObject = new GameObject("TME_LayerCanvas", typeof(RectTransform));
            // Layer 31 is the layer the camera is limited to below: mask 0x80000000 has only bit
            // 31 set.
            canvasObject.layer = 31;
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            var render = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            var savedTarget = camera.targetTexture;
            var savedMask = camera.cullingMask;
            var savedClear = camera.clearFlags;
            var savedBackground = camera.backgroundColor;
            camera.targetTexture = render;
            canvas.worldCamera = camera;
            canvas.planeDistance = camera.nearClipPlane + 0.05f;
            canvas.scaleFactor = scale;
            // Passing false keeps the content's local layout instead of its world position. The
            // anchors and position are then centred on the new canvas.
            content.SetParent(canvasObject.transform, false);
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 0.5f);
            content.anchoredPosition = Vector2.zero;
            foreach (var t in content.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = 31; }
            // One frame lets the canvas lay out the moved content before the first render.
            yield return null;

            camera.cullingMask = unchecked((int)0x80000000); // render only the content layer
            camera.clearFlags = CameraClearFlags.SolidColor;
            // The camera's other enabled behaviours are switched off for the two renders, so only
            // the plain camera draws. Exactly those behaviours are re-enabled afterwards.
            var disabled = camera.GetComponents<Behaviour>()
                .Where(b => b != camera && b.enabled).ToList();
            disabled.ForEach(b => b.enabled = false);
            foreach (var (suffix, color) in new[] { ("black", Color.black), ("white", Color.white) })
            {
                camera.backgroundColor = color;
                camera.targetTexture = render;
                Canvas.ForceUpdateCanvases();
                camera.Render();
                var previous = RenderTexture.active;
                RenderTexture.active = render;
                var shot = new Texture2D(width, height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                shot.Apply();
                RenderTexture.active = previous;
                // Pixels brighter (black run) or darker (white run) than the
                // background.
                var coverage = shot.GetPixels32().Count(p =>
                    suffix == "black" ? p.r + p.g + p.b > 30 : p.r + p.g + p.b < 735);
                var path = Path.Combine(outputDir, $"{label}_{suffix}.png");
                File.WriteAllBytes(path, shot.EncodeToPNG());
                Destroy(shot);
                Log($"image: {label}_{suffix}.png {width}x{height}, {coverage} non-background pixels");
            }
            disabled.ForEach(b => b.enabled = true);
            camera.targetTexture = savedTarget;
            camera.cullingMask = savedMask;
            camera.clearFlags = savedClear;
            camera.backgroundColor = savedBackground;
            // The content goes back to its old parent with its old anchored position. Its anchors
            // keep the centred values set above.
            content.SetParent(oldParent, false);
            content.anchoredPosition = oldPosition;
            // Entries whose transform was destroyed in the meantime compare equal to null and are
            // skipped.
            foreach (var pair in oldLayers) { if (pair.Key != null) { pair.Key.gameObject.layer = pair.Value; } }
            Destroy(canvasObject);
            // The render texture was created with new rather than taken from the temporary pool,
            // so it is released and destroyed here.
            render.Release();
            Destroy(render);
        }

        /// <summary>
        /// Returns the dummy that already exists under the fixed UID, if any. Otherwise it spawns
        /// one two metres to the character's right from the template, building the template first
        /// if this is the first spawn.
        /// </summary>
        static Character SpawnDummy(Character character)
        {
            var existing = CharacterManager.Instance.GetCharacter("TME_EmoteDummy");
            if (existing != null) { return existing; }
            if (dummyTemplate == null)
            {
                dummyTemplate = new SL_Character { UID = "TME_EmoteDummy", Name = "Emote Dummy", SaveType = SideLoader.CharSaveType.Temporary, Faction = Character.Factions.NONE };
                dummyTemplate.ApplyTemplate();
            }
            return dummyTemplate.Spawn(character.transform.position + character.transform.right * 2f, null, null);
        }

        IEnumerator GroupsSuite(Character character, EmoteController controller)
        {
            // Every sync group: its members, and what its first member plays
            // over four activations.
            var groups = EmoteLibrary.All.Where(e => e.SyncGroup != null).Select(e => e.SyncGroup).Distinct().ToList();
            foreach (var group in groups)
            {
                var first = group[0];
                var menuNames = EmoteLibrary.Menu.Where(e => e.SyncGroup == group).Select(e => e.DisplayName).ToList();
                Log("group '" + first.SyncGroupName + "': members [" +
                    string.Join(", ", group.Select(e => e.Name + (e.SyncLayer >= 0 ? " L" + e.SyncLayer : "") + (e.RandomInGroup ? " R" : ""))) +
                    "] menu [" + string.Join(", ", menuNames) + "]");
                var entry = new EmoteEntry(first, null, false);
                var plays = new List<string>();
                // Four activations, 0.6 s apart, show whether repeated plays of the same entry
                // pick different members.
                for (int i = 0; i < 4; i++)
                {
                    entry.Play(character);
                    yield return WaitRealtime(0.6f);
                    var current = controller.Current;
                    // Records each play as the emote's name and either "loop" or its clip length.
                    // For example, "travelers.banjo(loop)".
                    plays.Add(current == null ? "none" : current.Name + "(" + (current.Loops ? "loop" : current.Clip.length.ToString("0.0") + "s") + ")");
                }
                controller.Stop();
                yield return WaitRealtime(0.8f);
                Log("group '" + first.SyncGroupName + "': 4 plays -> " + string.Join(", ", plays));
            }

            var entries = MenuCatalog.Entries(MenuCatalog.TooManyEmotesTab, character);
            // Looks entries up by exact label, which throws if the label is not in the list.
            MenuEntry Entry(string label) => entries.First(e => e.Label == label);
            Log($"groups: {entries.Count} entries in Too Many Emotes; " +
                string.Join(", ", entries.Where(e => e.Label.StartsWith("Jug") || e.Label.StartsWith("Travelers") || e.Label.StartsWith("Rock")).Select(e => $"{e.Label} [{e.Key}]")));
            Entry("Jug Band").Play(character);
            yield return WaitRealtime(1f);
            Log("groups: solo Jug Band -> " + controller.Current?.Name);
            controller.Stop();
            yield return WaitRealtime(1f);

            // Joining a dummy that already plays a member of the group.
            var dummy = SpawnDummy(character);
            yield return WaitRealtime(3f);
            dummy.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var dummyController = EmoteController.For(dummy);
            var sent = new List<object[]>();
            EmoteNetwork.TestSink = message => sent.Add(message);
            // The dummy plays a band member from five seconds in. Joining the band half a second
            // later should give a member whose time matches, and the logged diff shows how
            // closely.
            dummyController.PlayRemote(EmoteLibrary.ByName["jug_band.fiddle"], 5f);
            yield return WaitRealtime(0.5f);
            Entry("Jug Band").Play(character);
            yield return WaitRealtime(1.5f);
            Log($"groups: dummy plays {dummyController.Current?.Name} at {dummyController.CurrentTime:0.00} s -> band entry gives {controller.Current?.Name} at {controller.CurrentTime:0.00} s " +
                $"(diff {Mathf.Abs(dummyController.CurrentTime - controller.CurrentTime):0.000}), sent [{string.Join(", ", sent.Select(DescribeMessage))}]");
            controller.Stop();
            dummyController.Stop();
            yield return WaitRealtime(1f);

            sent.Clear();
            // The same join test with another group and a later start time, joined through the
            // named bow entry.
            dummyController.PlayRemote(EmoteLibrary.ByName["travelers.banjo"], 10f);
            yield return WaitRealtime(0.5f);
            Entry("Travelers - Bow").Play(character);
            yield return WaitRealtime(1.5f);
            Log($"groups: dummy plays {dummyController.Current?.Name} at {dummyController.CurrentTime:0.00} s -> 'Travelers - Bow' gives {controller.Current?.Name} at {controller.CurrentTime:0.00} s " +
                $"(diff {Mathf.Abs(dummyController.CurrentTime - controller.CurrentTime):0.000})");
            controller.Stop();
            dummyController.Stop();
            EmoteNetwork.TestSink = null;
            yield return WaitRealtime(1f);
        }

        /// <summary>
        /// Every check is logged as PASS or FAIL and counted. Run prints the totals once all suites
        /// have finished.
        /// </summary>
        void Check(bool ok, string message)
        {
            checks++;
            if (!ok) { failures++; }
            Log((ok ? "PASS " : "FAIL ") + message);
        }

        int checks;
        int failures;

        /// <summary>
        /// Parses the same way as StartIfRequested. The fallback is returned when the flag is
        /// missing or is the last argument.
        /// </summary>
        static string Arg(string name, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            var at = Array.IndexOf(args, name);
            return at < 0 || at + 1 >= args.Length ? fallback : args[at + 1];
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with an underscore. For example,
        /// "rps.rock" becomes "rps_rock" and "Get Down" becomes "Get_Down".
        /// </summary>
        static string Sanitize(string name) =>
            new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

        /// <summary>
        /// Logs the scene's layers, cameras and lights, the character's
        /// duplicated transforms and finger limits, and which joints the
        /// Right Index 1 muscle moves.
        /// </summary>
        IEnumerator DiagSuite(Character character)
        {
            // --- lighting ---
            for (int i = 0; i < 32; i++)
            {
                // Scans every renderer in the scene once per layer, 32 times in all. This is
                // affordable only as a one-off diagnostic.
                var count = FindObjectsOfType<Renderer>().Count(r => r.gameObject.layer == i);
                Log($"diag: layer {i} '{LayerMask.LayerToName(i)}' renderers={count}");
            }
            foreach (var c in Camera.allCameras)
            {
                Log($"diag: camera '{c.name}' enabled={c.enabled} mask=0x{c.cullingMask:x8} far={c.farClipPlane} path={c.actualRenderingPath} depth={c.depth} target={c.targetTexture?.name}");
            }
            foreach (var light in FindObjectsOfType<Light>().Where(l => l.type == LightType.Directional))
            {
                Log($"diag: directional light '{light.name}' enabled={light.enabled} mask=0x{light.cullingMask:x8} intensity={light.intensity}");
            }
            Log($"diag: ambient {RenderSettings.ambientMode} {RenderSettings.ambientLight} fog={RenderSettings.fog}");

            // --- duplicated transforms ---
            var dupes = character.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name)
                .Where(g => g.Count() > 1).ToList();
            Log($"diag: {dupes.Count} duplicated transform names under the character, e.g. " +
                string.Join(", ", dupes.Take(12).Select(g => $"{g.Key} x{g.Count()} ({string.Join(" | ", g.Select(t => PathOf(t, character.transform)).Take(3))})")));

            // --- what the animator says the hand points at ---
            var animatorHand = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            Log($"diag: animator RightIndexProximal = {PathOf(animatorHand, character.transform)}");

            // --- limits of the right index and little fingers ---
            foreach (var bone in animator.avatar.humanDescription.human
                .Where(h => h.humanName.StartsWith("Right Index") || h.humanName.StartsWith("Right Little")))
            {
                Log($"diag: limit {bone.humanName} ({bone.boneName}): default={bone.limit.useDefaultValues} " +
                    $"min={bone.limit.min} max={bone.limit.max} center={bone.limit.center}");
            }

            Log($"diag: avatar human bones {animator.avatar.humanDescription.human.Length}, skeleton {animator.avatar.humanDescription.skeleton.Length}");

            // --- do the finger muscles move their joints? ---
            var handler = new HumanPoseHandler(animator.avatar, animator.transform);
            var pose = new HumanPose();
            handler.GetHumanPose(ref pose);
            // Looks the muscle up by name, so its index follows Unity's own muscle list instead of
            // a fixed number.
            var idx = Array.IndexOf(HumanTrait.MuscleName, "Right Index 1 Stretched");
            var before = character.GetComponentsInChildren<Transform>(true).ToDictionary(t => t, t => t.localRotation);
            var saved = pose.muscles[idx];
            pose.muscles[idx] = -1.0f;
            handler.SetHumanPose(ref pose);
            var moved = before.Where(p => p.Key.name.StartsWith("finger1") && Quaternion.Angle(p.Value, p.Key.localRotation) > 1f)
                .Select(p => $"{PathOf(p.Key, character.transform)} {Quaternion.Angle(p.Value, p.Key.localRotation):0}deg")
                .ToList();
            Log($"diag: Right Index 1 {saved:0.00} -> -1 moves: {string.Join(", ", moved)}");
            pose.muscles[idx] = saved;
            handler.SetHumanPose(ref pose);
            yield return null;
        }

        /// <summary>
        /// Measures the right hand's fingers for rock, paper and scissors,
        /// with the finger curl correction off and on, and saves close-ups.
        /// </summary>
        IEnumerator FingersSuite(Character character, EmoteController controller)
        {
            // Rest rotations come from the avatar's skeleton description. When a name occurs
            // twice, the first entry is kept.
            var rest = animator.avatar.humanDescription.skeleton.GroupBy(b => b.name)
                .ToDictionary(g => g.Key, g => g.First().rotation);
            var names = new[] { "Index", "Middle", "Ring", "Little" };
            var wrist = animator.GetBoneTransform(HumanBodyBones.RightHand);

            // Builds the enum name from its parts. For example, "Index" and "Proximal" give
            // RightIndexProximal.
            Transform Bone(string finger, string part) => animator.GetBoneTransform((HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), "Right" + finger + part));
            // The tip joint is taken as the intermediate bone's first child, since the human bone
            // list used here stops at the intermediate.
            Transform TipBone(string finger) { var intermediate = Bone(finger, "Intermediate"); return intermediate != null && intermediate.childCount > 0 ? intermediate.GetChild(0) : null; }
            Vector3 TipPosition(string finger)
            {
                var tip = TipBone(finger);
                // Falls back to the intermediate joint when there is no tip, and to the tip itself
                // when it has no child. Reach is then measured to the farthest point available.
                if (tip == null) { return Bone(finger, "Intermediate").position; }
                return tip.childCount > 0 ? tip.GetChild(0).position : tip.position;
            }
            float CurlIn(Transform joint) =>
                joint != null && rest.TryGetValue(joint.name, out var restRotation) ? FingerCurl.CurlOf(restRotation, joint.localRotation, out _) : -1f;
            Dictionary<string, FingerShape> Measure()
            {
                // The palm centre is the mean of the wrist and the index and little knuckles. The
                // palm normal is the cross product of the knuckle line and the middle finger's
                // direction.
                var palm = (wrist.position + Bone("Index", "Proximal").position + Bone("Little", "Proximal").position) / 3;
                var middleDirection = Bone("Middle", "Intermediate").position - Bone("Middle", "Proximal").position;
                var normal = Vector3.Cross(Bone("Index", "Proximal").position - Bone("Little", "Proximal").position, middleDirection).normalized;
                var reference = Vector3.ProjectOnPlane(middleDirection, normal);
                return names.ToDictionary(k => k, k => new FingerShape
                {
                    Base = CurlIn(Bone(k, "Proximal")),
                    Middle = CurlIn(Bone(k, "Intermediate")),
                    Tip = CurlIn(TipBone(k)),
                    Spread = Vector3.SignedAngle(Vector3.ProjectOnPlane(Bone(k, "Intermediate").position - Bone(k, "Proximal").position, normal), reference, normal),
                    Reach = Vector3.Distance(TipPosition(k), palm) * 100,
                });
            }
            bool Folded(Dictionary<string, FingerShape> shape, string finger) =>
                shape[finger].Base >= 80 && shape[finger].Middle >= 95 && (shape[finger].Tip < 0 || shape[finger].Tip >= 65);

            Log($"fingers: tip bones {string.Join(", ", names.Select(k => TipBone(k)?.name ?? "none"))}; idle {DescribeFingers(Measure())}");
            var raw = new Dictionary<string, Dictionary<string, FingerShape>>();
            // The raw pass runs first, so its paper spreads are stored before the fixed pass
            // checks and logs them next to its own.
            foreach (var fix in new[] { false, true })
            {
                FingerCurl.Enabled = fix;
                foreach (var variant in new[] { "rps.rock", "rps.paper", "rps.scissors" })
                {
                    if (!EmoteLibrary.ByName.TryGetValue(variant, out var emote)) { Check(false, "fingers: no emote " + variant); continue; }
                    controller.Play(emote, null);
                    var start = Time.realtimeSinceStartup;
                    // Waits for full weight, then 1.5 s, then the end of the frame, so the bones
                    // are read after this frame's animation and late updates.
                    while (controller.Weight < 1f && Time.realtimeSinceStartup - start < 3f) { yield return null; }
                    yield return WaitRealtime(1.5f);
                    yield return new WaitForEndOfFrame();
                    var m = Measure();
                    var mode = fix ? "fixed" : "raw";
                    Log($"fingers [{mode}] {variant}: curl base/middle/tip, spread to middle finger, tip to palm: {DescribeFingers(m)}");
                    if (!fix) { raw[variant] = m; }
                    else if (variant.EndsWith("rock"))
                    {
                        Check(names.All(k => Folded(m, k)), "fingers: rock is a tight fist (every finger base >= 80, middle >= 95, tip >= 65 deg)");
                    }
                    else if (variant.EndsWith("scissors"))
                    {
                        // Scissors needs index and middle bases under 35 degrees and the ring and
                        // little fingers folded.
                        Check(m["Index"].Base < 35 && m["Middle"].Base < 35 && Folded(m, "Ring") && Folded(m, "Little"), "fingers: scissors: index and middle out, ring and little tightly folded");
                    }
                    else
                    {
                        var flat = new[] { "Index", "Ring", "Little" };
                        // Paper needs the index, ring and little spreads within six degrees of the
                        // middle finger and every base under 35. The message shows each spread
                        // before and after the correction.
                        Check(flat.All(k => Mathf.Abs(m[k].Spread) <= 6) && names.All(k => m[k].Base < 35), $"fingers: paper is flat (spread {string.Join(", ", flat.Select(k => $"{k} {raw[variant][k].Spread:0}->{m[k].Spread:0}"))} deg)");
                    }
                    CaptureHand(character, $"fingers_{mode}_{Sanitize(variant)}");
                    controller.Stop();
                    yield return WaitRealtime(1);
                }
            }
            // The correction is turned back on after the raw passes, whatever its setting was
            // before.
            FingerCurl.Enabled = true;
        }

        /// <summary>
        /// Lists each finger in the order of the dictionary passed in. For example, "Index
        /// 85/100/70 spread 3 tip 4.2cm | Middle ...".
        /// </summary>
        static string DescribeFingers(Dictionary<string, FingerShape> shapes) =>
            string.Join(" | ", shapes.Select(p => $"{p.Key} {p.Value}"));

        void CaptureHand(Character character, string name)
        {
            var camera = character.CharacterCamera?.CameraScript;
            var hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            var knuckle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            // Skips the capture without a log line when the camera or either bone is missing.
            if (camera == null || hand == null || knuckle == null) { return; }
            var focus = (hand.position + knuckle.position) / 2;
            var shot = new GameObject("TMEHandCamera");
            var cam = shot.AddComponent<Camera>();
            // The copy takes over the main camera's settings but is disabled, so it draws only on
            // the manual Render calls below.
            cam.CopyFrom(camera); cam.enabled = false;
            cam.fieldOfView = 22;
            cam.nearClipPlane = 0.05f;
            var target = RenderTexture.GetTemporary(384, 384, 24);
            cam.targetTexture = target;
            var index = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            var little = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            var middle = animator.GetBoneTransform(HumanBodyBones.RightMiddleIntermediate);
            // Uses the same palm normal as Measure: the knuckle line crossed with the middle
            // finger's direction.
            var normal = Vector3.Cross(index.position - little.position, middle.position - knuckle.position).normalized;
            // Three views side by side: from the front, from the side and
            // along the palm's normal.
            var image = new Texture2D(384 * 3, 384, TextureFormat.RGB24, false);
            var aims = new[] { character.transform.forward * 0.55f + Vector3.up * 0.1f,
                               character.transform.right * 0.55f + Vector3.up * 0.1f,
                               normal * 0.5f };
            for (int shotIndex = 0; shotIndex < aims.Length; shotIndex++)
            {
                cam.transform.position = focus + aims[shotIndex];
                cam.transform.LookAt(focus);
                cam.Render();
                var saved = RenderTexture.active;
                RenderTexture.active = target;
                // Each view is copied into the image at x = shotIndex × 384. For example, the side
                // view lands at x 384.
                image.ReadPixels(new Rect(0, 0, 384, 384), shotIndex * 384, 0);
                RenderTexture.active = saved;
            }
            image.Apply();
            File.WriteAllBytes(Path.Combine(outputDir, name + ".png"), image.EncodeToPNG());
            RenderTexture.ReleaseTemporary(target);
            Destroy(image);
            Destroy(shot);
        }

        class FingerShape
        {
            /// <summary>
            /// The three curls are in degrees from FingerCurl.CurlOf against the rest pose; -1
            /// means the joint could not be measured.
            /// </summary>
            public float Base;
            public float Middle;
            public float Tip;
            /// <summary>Degrees between the finger and the middle finger, in
            /// the plane of the palm.</summary>
            public float Spread;
            /// <summary>Distance from the palm centre to the fingertip, in
            /// centimetres.</summary>
            public float Reach;
            /// <summary>
            /// For example, "85/100/70 spread 3 tip 4.2cm". An unmeasured joint shows as -1.
            /// </summary>
            public override string ToString() => $"{Base:0}/{Middle:0}/{Tip:0} spread {Spread:0} tip {Reach:0.0}cm";
        }

        /// <summary>
        /// Checks the preview model that opens with the wheel. It must show, follow the hovered
        /// entry, animate, play its own states for the game's entries, and go back to idle with
        /// nothing hovered. Closing the wheel must remove the copy, and the preview option must
        /// take effect on the next open. Results go to checks, logs and preview PNGs.
        /// </summary>
        IEnumerator PreviewSuite(Character character, EmoteController controller)
        {
            var menu = RadialMenu.For(character);
            menu.Open(true);
            yield return null;
            var preview = menu.Preview;
            Check(menu.PreviewShown && preview != null && preview.Active, "preview: shown when the wheel opens");
            // Without a preview the remaining steps have nothing to inspect, so the wheel is
            // closed and the suite ends.
            if (!menu.PreviewShown) { menu.Close(); yield break; }
            var model = preview.PreviewAnimator;
            Log("preview: copy components " + string.Join(", ",
                model.GetComponentsInChildren<Component>(true).GroupBy(c => c.GetType().Name)
                    .Select(g => $"{g.Key} x{g.Count()}")));
            Log($"preview: copy avatar={model.avatar?.name} human={model.isHuman} controller={model.runtimeAnimatorController?.name} layers={model.layerCount} " +
                $"state Locomotion={model.GetCurrentAnimatorStateInfo(0).IsName("Locomotion")}, camera path {preview.PreviewCamera.actualRenderingPath} hdr={preview.PreviewCamera.allowHDR}");
            // Lists the character's enabled renderers that lie outside the branch holding its
            // hips, so anything drawn apart from the model can be seen.
            var renderers = character.GetComponentsInChildren<Renderer>(false)
                .Where(r => r.enabled && !IsUnder(r.transform, character.Animator.GetBoneTransform(HumanBodyBones.Hips), character.transform))
                .Select(r => PathOf(r.transform, character.transform)).ToList();
            Log($"preview: active renderers of the character outside its model: {renderers.Count} {string.Join(", ", renderers.Take(10))}");
            yield return WaitRealtime(1);
            SavePreview(preview, "preview_idle", out var bare);
            // A model counts as visible above 3000 pixels that differ from the preview background,
            // as counted by SavePreview.
            Check(bare > 3000, $"preview: idle model visible ({bare} model pixels)");

            // Each hovered entry is shown on the preview model and animates it.
            menu.SetCategory(MenuCatalog.TooManyEmotesTab, false);
            // The emotes to preview can be overridden with a comma-separated --tme-preview-emotes
            // list.
            var labels = Arg("--tme-preview-emotes", "Rock Paper Scissors,Get Down,Death Pose,Jug Band").Split(',');
            foreach (var label in labels)
            {
                // Matches the label ignoring case, or the key formed by adding "tme:" in front of
                // it.
                var index = menu.Entries.FindIndex(e => e.Label.Equals(label, StringComparison.OrdinalIgnoreCase) || e.Key == "tme:" + label);
                if (index < 0) { Log("preview: no entry " + label); continue; }
                yield return HoverEntry(menu, index);
                Check(preview.Shown == menu.HoveredEntry, "preview: shows hovered entry " + menu.HoveredEntry?.Key);
                var hand = model.GetBoneTransform(HumanBodyBones.RightHand);
                var track = new List<Vector3>();
                for (int frame = 0; frame < 4; frame++)
                {
                    yield return WaitRealtime(0.5f);
                    // The hand is tracked in the model's own space, so moving the preview model as
                    // a whole adds nothing. There are four samples 0.5 s apart, and the PNG is
                    // saved at the third.
                    track.Add(model.transform.InverseTransformPoint(hand.position));
                    if (frame == 2) { SavePreview(preview, "preview_" + Sanitize(label), out var withEmote); Check(withEmote > 3000, $"preview: {label} visible ({withEmote} model pixels)"); }
                }
                float distance = 0;
                for (int j = 1; j < track.Count; j++) { distance += Vector3.Distance(track[j - 1], track[j]); }
                // Sums the three segments between the four samples. For example, steps of 0.02,
                // 0.03 and 0.01 m give 0.06 m, which passes the 0.05 m line.
                Check(distance > 0.05f, $"preview: {label} animates (right hand moved {distance:0.00} m over 1.5 s)");
            }

            // The game's own entries: each must leave Locomotion and play
            // states of its own.
            menu.SetCategory(MenuCatalog.OutwardTab, false);
            var previous = new List<string>();
            foreach (var probed in new[] { "Sit", "Fireworks", "Idle Stretch" })
            {
                var at = menu.Entries.FindIndex(e => e.Label == probed);
                if (at < 0) { Log("preview: no Outward entry " + probed); continue; }
                yield return HoverEntry(menu, at);
                var seen = new List<string>();
                for (int i = 0; i < 8; i++)
                {
                    yield return WaitRealtime(0.4f);
                    var state = model.GetCurrentAnimatorStateInfo(0);
                    // Samples the base layer's state every 0.4 s. It records "loco" for
                    // Locomotion, otherwise the first four hex digits of the state's short name
                    // hash.
                    seen.Add(state.IsName("Locomotion") ? "loco" : state.shortNameHash.ToString("x8").Substring(0, 4));
                    if (i == 3) { SavePreview(preview, "preview_outward_" + Sanitize(probed), out _); }
                }
                Log($"preview: {probed} SpellType={model.GetInteger("SpellType")} base states every 0.4 s: {string.Join(" ", seen)}");
                // Passes if any sample is neither Locomotion nor a state seen for the previous
                // entry, so an entry stuck in the last entry's animation fails.
                Check(seen.Any(s => s != "loco" && !previous.Contains(s)), $"preview: {probed} plays its own animation (leaves Locomotion and the previous entry's states)");
                previous = seen;
            }

            // Nothing hovered leaves the idle model.
            menu.SetAim(Vector2.zero);
            yield return WaitRealtime(0.5f);
            Check(preview.Shown == null, "preview: nothing hovered -> idle");
            menu.Close();
            yield return null;
            Check(!preview.Active && preview.PreviewAnimator == null, "preview: copy removed when the wheel closes");
            // The copy's object name ends in the owner's player ID, so the search finds only this
            // character's copy.
            Check(GameObject.Find("TooManyEmotes_PreviewModel" + character.OwnerPlayerSys.PlayerID) == null, "preview: no copy left in the scene");

            // The wheel with the preview beside it.
            menu.Open(true);
            menu.SetCategory(MenuCatalog.TooManyEmotesTab, false);
            var rps = menu.Entries.FindIndex(e => e.Label == "Rock Paper Scissors");
            if (rps >= 0)
            {
                yield return HoverEntry(menu, rps);
            }
            yield return WaitRealtime(1f);
            Capture(character, "preview_menu", ui: menu.GetComponentInParent<Canvas>());
            menu.Close();

            // The option reads on the next open.
            Plugin.ShowPreview.Value = false;
            menu.Open(true);
            Check(!menu.PreviewShown, "preview: option off -> no preview");
            menu.Close();
            Plugin.ShowPreview.Value = true;
        }

        /// <summary>Whether a transform lives under the character's direct
        /// child that holds the given bone.</summary>
        static bool IsUnder(Transform candidate, Transform bone, Transform characterRoot)
        {
            var child = bone;
            while (child != null && child.parent != characterRoot) { child = child.parent; }
            return child != null && candidate.IsChildOf(child);
        }

        /// <summary>Pages the wheel to an entry and aims at its slot.</summary>
        static IEnumerator HoverEntry(RadialMenu menu, int index)
        {
            // Slots per page are clamped to 6–16, the same way the angle below is divided up.
            var perPage = Mathf.Clamp(Plugin.SlotsPerPage.Value, 6, 16);
            menu.SetPage(index / perPage);
            // Slot 0 is straight up and slots run clockwise. For example, with 8 slots and index
            // 11 the page is 1 and the slot is 3. That gives 135 degrees, an aim of about (0.71,
            // -0.71): down and to the right.
            var angle = index % perPage * 2f * Mathf.PI / perPage;
            menu.SetAim(new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)));
            yield return null;
        }

        /// <summary>Renders the preview to a PNG and counts the pixels that
        /// differ from its background.</summary>
        void SavePreview(EmotePreview preview, string name, out int modelPixels)
        {
            var texture = (RenderTexture)preview.Texture;
            // The preview camera is rendered on demand so the texture is current before it is
            // read.
            preview.PreviewCamera.Render();
            var previous = RenderTexture.active;
            RenderTexture.active = texture;
            var shot = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            shot.Apply();
            RenderTexture.active = previous;
            var background = new Color32(19, 17, 14, 255);
            // Counts pixels whose summed channel difference from the background exceeds 24. For
            // example, (40, 30, 20) differs by 21 + 13 + 6 = 40 and counts.
            modelPixels = shot.GetPixels32().Count(p =>
                Math.Abs(p.r - background.r) + Math.Abs(p.g - background.g) + Math.Abs(p.b - background.b) > 24);
            File.WriteAllBytes(Path.Combine(outputDir, name + ".png"), shot.EncodeToPNG());
            Destroy(shot);
            Log($"preview: saved {name}.png, {modelPixels} model pixels");
        }

        /// <summary>
        /// Loads the emote bundles from each of the directories given with
        /// --tme-compare-dirs, samples every clip's hand, foot and head
        /// positions, and compares each set with the first.
        /// </summary>
        IEnumerator CompareSuite(Character character)
        {
            // Directories are separated by ';' and empty items are dropped. For example, "A;B"
            // gives a reference of A and one candidate, B.
            var dirs = Arg("--tme-compare-dirs", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // The invariant culture is used so that "0.1" parses the same on any system locale.
            var step = float.Parse(Arg("--tme-compare-step", "0.1"), CultureInfo.InvariantCulture);
            if (dirs.Length < 2)
            {
                Check(false, "compare: needs --tme-compare-dirs reference;candidate");
                yield break;
            }
            var root = character.transform;
            var rootMotion = animator.applyRootMotion;
            // Root motion is turned off so the sampling does not move the character. The saved
            // setting is restored at the end.
            animator.applyRootMotion = false;
            Dictionary<string, List<Vector3[]>> reference = null;

            List<Vector3[]> Sample(AnimationClip clip)
            {
                var graph = PlayableGraph.Create("TMECompare");
                // Manual update mode means the graph advances only on Evaluate, so each sample
                // shows exactly the time that was set.
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                var output = AnimationPlayableOutput.Create(graph, "Compare", animator);
                var playable = AnimationClipPlayable.Create(graph, clip);
                output.SetSourcePlayable(playable);
                var frames = new List<Vector3[]>();
                // For example, with a one-second clip and a step of 0.1 there are 11 samples. The
                // small epsilon keeps the last sample at the end of the clip despite float
                // rounding in the summed time.
                for (var time = 0f; time <= clip.length + 0.0001f; time += step)
                {
                    playable.SetTime(time);
                    graph.Evaluate(0f);
                    // Positions are stored in the character's local space, so where the character
                    // stands does not change the comparison.
                    frames.Add(Effectors.Select(effector => root.InverseTransformPoint(animator.GetBoneTransform(effector).position)).ToArray());
                }
                graph.Destroy();
                return frames;
            }

            foreach (var dir in dirs)
            {
                // All bundles are unloaded with their loaded assets and the list is cleared, so
                // clips from the previous directory cannot mix with this one's.
                foreach (var bundle in EmoteLibrary.Bundles) { bundle.Unload(true); }
                EmoteLibrary.Bundles.Clear();
                var watch = Stopwatch.StartNew();
                var clips = new List<AnimationClip>();
                foreach (var bundleName in EmoteLibrary.BundleNames)
                {
                    var load = AssetBundle.LoadFromFileAsync(Path.Combine(dir, bundleName));
                    // Yielding on the async request resumes the coroutine once the bundle has
                    // loaded. A bundle that fails counts as one failed check.
                    yield return load;
                    if (load.assetBundle == null)
                    {
                        Check(false, "compare: " + dir + "\\" + bundleName + " does not load");
                        continue;
                    }
                    EmoteLibrary.Bundles.Add(load.assetBundle);
                    var assets = load.assetBundle.LoadAllAssetsAsync<AnimationClip>();
                    yield return assets;
                    clips.AddRange(assets.allAssets.OfType<AnimationClip>());
                }
                var loaded = watch.ElapsedMilliseconds;
                // Clips are keyed by name. When a name appears in more than one bundle, only the
                // first clip is sampled.
                var samples = clips.GroupBy(c => c.name).ToDictionary(g => g.Key, g => Sample(g.First()));
                Log($"compare: {dir}: {clips.Count} clips loaded in {loaded} ms, sampled in {watch.ElapsedMilliseconds - loaded} ms");
                yield return null;
                if (reference == null)
                {
                    reference = samples;
                    continue;
                }
                var worst = 0f;
                var worstAt = "";
                var perClip = new List<float>();
                foreach (var pair in reference)
                {
                    // A clip missing from the candidate, or with a different sample count, fails a
                    // check and is left out of the offsets.
                    if (!samples.TryGetValue(pair.Key, out var candidate) || candidate.Count != pair.Value.Count)
                    {
                        Check(false, "compare: clip " + pair.Key + " missing or of another length in " + dir);
                        continue;
                    }
                    var clipWorst = 0f;
                    for (int s = 0; s < candidate.Count; s++)
                    {
                        for (int t = 0; t < Effectors.Length; t++)
                        {
                            var offset = Vector3.Distance(pair.Value[s][t], candidate[s][t]);
                            if (offset > clipWorst) { clipWorst = offset; }
                            if (offset > worst)
                            {
                                worst = offset;
                                // Sample index s is turned back into time with the step. For
                                // example, s = 7 with step 0.1 is logged as t=0.7.
                                worstAt = $"{pair.Key} t={s * step:0.0} {Effectors[t]}";
                            }
                        }
                    }
                    perClip.Add(clipWorst);
                }
                perClip.Sort();
                Log($"compare: {dir}: hands/feet/head offset max {worst * 1000f:0.00} mm ({worstAt}), per-clip median {Percentile(perClip, 0.5f) * 1000f:0.00} p95 {Percentile(perClip, 0.95f) * 1000f:0.00} mm");
                // Offsets are in metres, so 0.005 is the five-millimetre limit. A candidate with
                // more or fewer clips fails even when every shared clip matches.
                Check(reference.Count == samples.Count && worst < 0.005f, $"compare: {dir}: {samples.Count}/{reference.Count} clips, max offset {worst * 1000f:0.00} mm < 5 mm");
            }
            animator.applyRootMotion = rootMotion;
        }

        /// <summary>
        /// Takes the value at index floor(fraction × count), capped at the last index. For example,
        /// with 10 sorted values the median is the one at index 5 and the 95th percentile the one
        /// at index 9. An empty list gives 0.
        /// </summary>
        static float Percentile(List<float> sorted, float fraction) =>
            sorted.Count != 0 ? sorted[Math.Min(sorted.Count - 1, (int)(fraction * sorted.Count))] : 0f;
    }
}
