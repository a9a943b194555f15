using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TooManyEmotes
{
    /// <summary>
    /// Curls the fingers of emote clips that drive them, after the clip's own pose has been applied.
    /// Only bone rotations are touched, so the curl is the same on rigs of any scale.
    /// </summary>
    public static class FingerCurl
    {
        /// <summary>Which hand(s) a clip drives the fingers of.</summary>
        [System.Flags]
        public enum Hands
        {
            /// <summary>
            /// For returns None for clips not listed in HandsByClip, and Apply skips them.
            /// </summary>
            None = 0,
            Left = 1,
            Right = 2,
        }

        /// <summary>
        /// Tips follow the middle bone by this ratio of its curl, for an ordinary (non-fist) hand.
        /// </summary>
        private const float DistalRatio = 0.7f;

        // The curl, in degrees, a fist brings the base and middle bones up to, and the tips' share
        // of the middle's curl in a fist.
        private const float FoldBase = 88f;
        /// <summary>
        /// The middle bone folds further than the base in a fist.
        /// </summary>
        private const float FoldMiddle = 105f;
        private const float FoldDistalRatio = 0.8f;
        // For a FoldCurled hand, only fingers already curled past this many degrees close into the fist.
        private const float FoldedFrom = 45f;

        /// <summary>The hand shapes a clip can be given.</summary>
        private enum Shape
        {
            /// <summary>
            /// The shape of every clip not in Shapes: the base and tip follow the clip's own
            /// middle-bone bend.
            /// </summary>
            None,
            /// <summary>Curl the four fingers into a fist - not the thumb - over the clip's own pose.</summary>
            Fist,
            /// <summary>Close into the fist only the fingers the clip already curls.</summary>
            FoldCurled,
            /// <summary>Open hand: close any open spread (see CloseSpread).</summary>
            Flat,
        }

        /// <summary>
        /// When false, Apply returns at once and the bones keep the clip's pose.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Explicit hand shapes for the clips whose gesture isn't plain curling.
        /// </summary>
        private static readonly Dictionary<string, Shape> Shapes = new Dictionary<string, Shape>
        {
            ["rps.random.rock"] = Shape.Fist,
            ["rps.random.scissors"] = Shape.FoldCurled,
            ["rps.random.paper"] = Shape.Flat,
        };

        /// <summary>The four fingers that are curled; the thumb is left alone.</summary>
        private static readonly string[] Fingers = new[] { "Index", "Middle", "Ring", "Little" };

        /// <summary>Degrees each finger stays spread from the middle finger when an open hand is closed.</summary>
        private static readonly Dictionary<string, float> Convergence = new Dictionary<string, float>
        {
            ["Index"] = 2.5f,
            ["Ring"] = 2.5f,
            ["Little"] = 4f,
        };

        /// <summary>
        /// Per-animator cache. A null value means Setup failed, and RigOf returns it without
        /// retrying.
        /// </summary>
        private static readonly Dictionary<Animator, Rig> rigs = new Dictionary<Animator, Rig>();

        private class Finger
        {
            public Hands Hand;
            public string Name;
            public Transform Base, Middle, Distal;
            /// <summary>
            /// These are local rotations from the avatar's skeleton. DistalRest is identity when
            /// Distal is null.
            /// </summary>
            public Quaternion BaseRest, MiddleRest, DistalRest;
        }

        private class Rig
        {
            /// <summary>
            /// Compared by RigOf so the rig is rebuilt when the animator's avatar is swapped.
            /// </summary>
            public Avatar Avatar;
            public List<Finger> Fingers;
        }

        /// <summary>
        /// Clip name → hand(s) whose fingers the clip drives.
        /// </summary>
        private static readonly Dictionary<string, Hands> HandsByClip = new Dictionary<string, Hands>
        {
            ["a_bar_song_start"] = Hands.Left | Hands.Right,
            ["a_tear_in_space_start"] = Hands.Left,
            ["afk_loop"] = Hands.Left,
            ["attraction_start"] = Hands.Left | Hands.Right,
            ["be_seeing_you"] = Hands.Left,
            ["best_mates"] = Hands.Left | Hands.Right,
            ["bird_is_the_word"] = Hands.Left | Hands.Right,
            ["bobbin'"] = Hands.Left,
            ["bold_stance"] = Hands.Left | Hands.Right,
            ["bratty_start"] = Hands.Left | Hands.Right,
            ["bring_it_around"] = Hands.Left | Hands.Right,
            ["brite_moves_start"] = Hands.Left | Hands.Right,
            ["brokenhearted_start"] = Hands.Left | Hands.Right,
            ["bye-bye-bye_loop"] = Hands.Left | Hands.Right,
            ["bye-bye-bye_start"] = Hands.Left | Hands.Right,
            ["california_gurls"] = Hands.Left | Hands.Right,
            ["cheer"] = Hands.Left | Hands.Right,
            ["cheer_up"] = Hands.Left | Hands.Right,
            ["clix_groove_loop"] = Hands.Left | Hands.Right,
            ["controller_crew_loop"] = Hands.Left,
            ["death_pose.random.fly_back"] = Hands.Left | Hands.Right,
            ["death_pose.random.forward"] = Hands.Left | Hands.Right,
            ["deep_explorer_start"] = Hands.Left | Hands.Right,
            ["desirable_loop"] = Hands.Left | Hands.Right,
            ["desirable_start"] = Hands.Left | Hands.Right,
            ["dream_stance_loop"] = Hands.Left,
            ["drippin'_flavor"] = Hands.Left | Hands.Right,
            ["fancy_feet"] = Hands.Right,
            ["fantasy_faceoff_loop"] = Hands.Left | Hands.Right,
            ["fantasy_faceoff_start"] = Hands.Left | Hands.Right,
            ["fast_slow_disco_start"] = Hands.Left | Hands.Right,
            ["feelin'_jaunty"] = Hands.Left | Hands.Right,
            ["feelin'_royal_start"] = Hands.Left | Hands.Right,
            ["firework_start"] = Hands.Left | Hands.Right,
            ["floss"] = Hands.Left | Hands.Right,
            ["fly_to_tokyo_start"] = Hands.Left,
            ["freedom_wheels"] = Hands.Left | Hands.Right,
            ["fresh"] = Hands.Left | Hands.Right,
            ["get_HOT_start"] = Hands.Left | Hands.Right,
            ["gwen-step_loop"] = Hands.Left | Hands.Right,
            ["harmony_loop"] = Hands.Left | Hands.Right,
            ["headspin_loop"] = Hands.Left | Hands.Right,
            ["hello_friend_loop"] = Hands.Left,
            ["hello_friend_start"] = Hands.Left,
            ["hip_thrust"] = Hands.Left | Hands.Right,
            ["independence_start"] = Hands.Left | Hands.Right,
            ["infinite_dab_loop"] = Hands.Left,
            ["invisible_stairs_loop"] = Hands.Right,
            ["it's_ok_i'm_ok_start"] = Hands.Left | Hands.Right,
            ["jubi_slide"] = Hands.Left | Hands.Right,
            ["jubilation_loop"] = Hands.Left | Hands.Right,
            ["jug_band.layer_1.jug"] = Hands.Right,
            ["junk_food_loop"] = Hands.Left,
            ["line_dancin'_start"] = Hands.Left | Hands.Right,
            ["loser_dance"] = Hands.Left | Hands.Right,
            ["miku_live_loop"] = Hands.Left | Hands.Right,
            ["miku_live_start"] = Hands.Left | Hands.Right,
            ["nana_nana"] = Hands.Left | Hands.Right,
            ["no_cure_loop"] = Hands.Right,
            ["no_tears_start"] = Hands.Right,
            ["no_way"] = Hands.Left | Hands.Right,
            ["old_school"] = Hands.Left | Hands.Right,
            ["paddle_royale_loop"] = Hands.Left,
            ["peace_out_pose"] = Hands.Left,
            ["praise_the_sun_pose"] = Hands.Left | Hands.Right,
            ["prickly_pose_loop"] = Hands.Right,
            ["raise_the_roof"] = Hands.Right,
            ["rambunctious"] = Hands.Left | Hands.Right,
            ["red_card"] = Hands.Right,
            ["ride_the_pony_loop"] = Hands.Left,
            ["rocket_rodeo"] = Hands.Left | Hands.Right,
            ["rps.random.paper"] = Hands.Left | Hands.Right,
            ["rps.random.rock"] = Hands.Left | Hands.Right,
            ["rps.random.scissors"] = Hands.Left | Hands.Right,
            ["sad_trombone"] = Hands.Left,
            ["shimmy_wiggle_loop"] = Hands.Left,
            ["showstopper"] = Hands.Left | Hands.Right,
            ["skyward_loop"] = Hands.Left,
            ["slide_stride"] = Hands.Left | Hands.Right,
            ["smitten_loop"] = Hands.Right,
            ["smitten_start"] = Hands.Left | Hands.Right,
            ["soar_above_loop"] = Hands.Right,
            ["soar_above_start"] = Hands.Left | Hands.Right,
            ["sprinkler"] = Hands.Right,
            ["squeak_step_start"] = Hands.Left | Hands.Right,
            ["stand_off_loop"] = Hands.Right,
            ["starting_prance_start"] = Hands.Left | Hands.Right,
            ["step_it_up_loop"] = Hands.Left | Hands.Right,
            ["still_into_you_loop"] = Hands.Left | Hands.Right,
            ["still_into_you_start"] = Hands.Left | Hands.Right,
            ["the_spark_start"] = Hands.Right,
            ["touch_start"] = Hands.Left | Hands.Right,
            ["travelers.layer_1.harmonica"] = Hands.Left | Hands.Right,
            ["travelers.layer_2.drums"] = Hands.Left | Hands.Right,
            ["travelers.layer_4.whistle"] = Hands.Left | Hands.Right,
            ["travelers.layer_5.piano"] = Hands.Left | Hands.Right,
            ["travelers.layer_6.bow"] = Hands.Left | Hands.Right,
            ["twist"] = Hands.Left | Hands.Right,
            ["what_you_want_loop"] = Hands.Left,
            ["where_is_matt"] = Hands.Left | Hands.Right,
        };

        /// <summary>
        /// Angle (in degrees, at most 180) and axis of the rotation from rest to current.
        /// </summary>
        internal static float CurlOf(Quaternion rest, Quaternion current, out Vector3 axis)
        {
            (Quaternion.Inverse(rest) * current).ToAngleAxis(out float angle, out axis);
            // ToAngleAxis gives angles in [0, 360]. An angle over 180 is the same rotation taken
            // the short way around the flipped axis, e.g. 270° about +x becomes 90° about -x.
            if (angle > 180f)
            {
                angle = 360f - angle;
                axis = -axis;
            }
            return angle;
        }

        private static Rig RigOf(Animator animator)
        {
            // A cached null is returned whatever the avatar, so a failed setup is tried once per
            // animator.
            if (rigs.TryGetValue(animator, out Rig rig) && (rig == null || rig.Avatar == animator.avatar))
                return rig;

            // Drop the entries of destroyed animators, so the cache doesn't keep one rig per
            // animator ever seen.
            foreach (var dead in rigs.Keys.Where(a => a == null).ToList())
                rigs.Remove(dead);

            // A null result is cached too, so a failing rig doesn't run Setup and log a warning
            // every frame.
            rig = Setup(animator);
            rigs[animator] = rig;
            return rig;
        }

        private static Rig Setup(Animator animator)
        {
            try
            {
                // Rest poses come from the avatar's description, not the live transforms.
                var rest = new Dictionary<string, Quaternion>();
                // Rest rotations are matched to transforms by bone name. With duplicate names, the
                // last one wins.
                foreach (var bone in animator.avatar.humanDescription.skeleton)
                    rest[bone.name] = bone.rotation;

                var rig = new Rig { Avatar = animator.avatar, Fingers = new List<Finger>() };
                foreach (var hand in new[] { Hands.Left, Hands.Right })
                {
                    foreach (var name in Fingers)
                    {
                        // Builds e.g. "LeftIndexProximal". first + 1 and first + 2 rely on the
                        // enum listing Intermediate and Distal right after Proximal.
                        var first = (HumanBodyBones)System.Enum.Parse(
                            typeof(HumanBodyBones), $"{hand}{name}Proximal");
                        var bone = animator.GetBoneTransform(first);
                        var middle = animator.GetBoneTransform(first + 1);
                        // The base is turned around the middle's bend axis, so the two must be
                        // chained parent to child and both need rest poses. Otherwise the finger
                        // is left out.
                        if (bone == null || middle == null || middle.parent != bone
                            || !rest.TryGetValue(bone.name, out Quaternion r)
                            || !rest.TryGetValue(middle.name, out Quaternion m))
                            continue;

                        var distal = animator.GetBoneTransform(first + 2);
                        // With no distal mapped by the avatar, the middle's first child serves as
                        // the tip.
                        if (distal == null && middle.childCount > 0)
                            distal = middle.GetChild(0);
                        Quaternion d = Quaternion.identity;
                        if (distal != null && !rest.TryGetValue(distal.name, out d))
                            distal = null; // not in the avatar's skeleton: no rest pose to curl from
                        rig.Fingers.Add(new Finger
                        {
                            Hand = hand, Name = name,
                            Base = bone, Middle = middle, Distal = distal,
                            BaseRest = r, MiddleRest = m, DistalRest = d,
                        });
                    }
                }
                Plugin.Log.LogInfo($"Finger curl set up on {animator.avatar.name}: {rig.Fingers.Count} fingers ("
                    + string.Join(", ", rig.Fingers.Select(f => f.Base.name
                        + (f.Distal != null ? "+" + f.Distal.name : ""))) + ")");
                return rig;
            }
            catch (System.Exception e)
            {
                // Leave the emote intact even if some variant rig doesn't fit: ship without the curl
                // rather than not at all.
                Plugin.Log.LogWarning("Finger curl unavailable: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The hand(s) whose fingers the clip drives, or None.
        /// </summary>
        public static Hands For(AnimationClip clip)
        {
            // Exact, case-sensitive match on the clip name. A null clip gives None.
            if (clip != null && HandsByClip.TryGetValue(clip.name, out Hands hands))
                return hands;
            return Hands.None;
        }

        /// <summary>
        /// Curls the fingers of the hands the clip drives, blended in by weight.
        /// </summary>
        public static void Apply(Animator animator, AnimationClip clip, float weight)
        {
            var hands = For(clip);
            // A null clip already returned None above, so clip.name below is safe to read.
            if (!Enabled || hands == Hands.None || weight <= 0f || animator == null
                || !animator.isHuman)
                return;

            var rig = RigOf(animator);
            if (rig == null)
                return;
            var shape = Shapes.TryGetValue(clip.name, out Shape s) ? s : Shape.None;

            foreach (var f in rig.Fingers)
            {
                if ((hands & f.Hand) == 0)
                    continue;

                // Everything follows the clip's middle-bone bend. Its axis, in the middle's rest
                // frame, is reused for the base and the tip.
                float angle = CurlOf(f.MiddleRest, f.Middle.localRotation, out Vector3 axis);
                // Below 1° the axis is unreliable, and a NaN axis means there is no bend at all.
                if (float.IsNaN(axis.x) || angle < 1f)
                    continue; // no bend to follow: no axis to curl around

                // && binds tighter than ||: a Fist always folds, while FoldCurled folds only
                // fingers already past 45°.
                bool fold = shape == Shape.Fist
                    || shape == Shape.FoldCurled && angle > FoldedFrom;
                // Post-multiplying around the same axis adds to the bend. E.g. angle 60, weight
                // 0.5 adds 22.5°, and the Lerp keeps angle in step at 82.5. Middles past 105° are
                // left as they are.
                if (fold && angle < FoldMiddle)
                {
                    f.Middle.localRotation *= Quaternion.AngleAxis((FoldMiddle - angle) * weight, axis);
                    angle = Mathf.Lerp(angle, FoldMiddle, weight);
                }
                // In a fist the base reaches at least 88°. Otherwise it matches the middle, e.g.
                // middle 40° gives a base target of 40°.
                float target = fold ? Mathf.Max(angle, FoldBase) : angle;

                // At most two passes, each closing the base's remaining gap to the target.
                for (int pass = 0; pass < 2; pass++)
                {
                    float missing = target - CurlOf(f.BaseRest, f.Base.localRotation, out _);
                    if (missing <= .5f)
                        break;
                    // MiddleRest * axis carries the middle's bend axis into the base's frame,
                    // where this post-multiplied turn acts.
                    f.Base.localRotation *= Quaternion.AngleAxis(
                        missing * weight, f.MiddleRest * axis);
                }

                if (f.Distal != null)
                {
                    // The tip target is a share of the middle's curl: middle 60° gives 42°
                    // normally, or 48° in a fold. The tip is only ever curled further, never
                    // opened.
                    float missing = angle * (fold ? FoldDistalRatio : DistalRatio)
                        - CurlOf(f.DistalRest, f.Distal.localRotation, out _);
                    if (missing > 0f)
                        f.Distal.localRotation = Quaternion.AngleAxis(
                            missing * weight, axis) * f.Distal.localRotation;
                }
            }

            // Flat hands still get the curl above; only the spread is closed on top.
            if (shape == Shape.Flat)
                CloseSpread(rig, hands, weight);
        }

        /// <summary>
        /// Closes an open hand's spread: each finger is swung in the palm's plane to lie beside the
        /// middle finger, kept apart from it by its Convergence angle.
        /// </summary>
        private static void CloseSpread(Rig rig, Hands hands, float weight)
        {
            foreach (var hand in new[] { Hands.Left, Hands.Right })
            {
                if ((hands & hand) == 0)
                    continue;
                // Names are unique per hand, because Setup adds each finger name once per hand.
                var fingers = rig.Fingers.Where(f => f.Hand == hand).ToDictionary(f => f.Name);
                // Middle, Index and Little define the palm. Ring is optional.
                if (!fingers.TryGetValue("Middle", out Finger middle)
                    || !fingers.TryGetValue("Index", out Finger index)
                    || !fingers.TryGetValue("Little", out Finger little))
                    continue;

                // The palm's plane is modelled from the knuckle line and the middle finger.
                Vector3 side = index.Base.position - little.Base.position;
                Vector3 normal = Vector3.Cross(side, middle.Middle.position - middle.Base.position).normalized;
                // normalized returns zero for a near-zero vector. That happens when the knuckles
                // line up, or when the middle finger runs along the knuckle line.
                if (normal == Vector3.zero)
                    continue; // knuckles collinear: no plane to project onto
                Vector3 reach = Vector3.ProjectOnPlane(middle.Middle.position - middle.Base.position, normal);
                Vector3 across = Vector3.Cross(normal, reach);

                foreach (var finger in fingers.Values)
                {
                    if (finger == middle || !Convergence.TryGetValue(finger.Name, out float convergence))
                        continue;
                    // The swing around the palm normal that would lay this finger along the middle
                    // finger.
                    float extension = Vector3.SignedAngle(
                        Vector3.ProjectOnPlane(finger.Middle.position - finger.Base.position, normal),
                        reach, normal);
                    // Which side of the middle the knuckle sits on, so the finger stays
                    // convergence degrees off on its own side. Mathf.Sign(0) is 1.
                    float ownSide = Mathf.Sign(Vector3.Dot(finger.Base.position - middle.Base.position, across));

                    // Pre-multiplying the world rotation turns the base about the world-space palm
                    // normal. E.g. extension 10°, ownSide 1, convergence 2.5 at full weight gives a
                    // 12.5° turn.
                    finger.Base.rotation = Quaternion.AngleAxis(
                        (extension + ownSide * convergence) * weight, normal)
                        * finger.Base.rotation;
                }
            }
        }
    }
}
