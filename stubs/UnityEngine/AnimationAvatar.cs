// Stand-in for UnityEngine's humanoid avatar types: Avatar, AvatarBuilder, HumanDescription and
// its bones, HumanBodyBones, HumanTrait, HumanPose(Handler), AvatarIKGoal (the Unity engine is not
// available here). No retargeting: an avatar is its description, a pose is its muscle values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    // Unity's order: the three finger bones of each finger are consecutive.
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal = 24, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal = 39, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest = 54,
        LastBone = 55,
    }

    public enum AvatarIKGoal
    {
        /// <summary>
        /// Only LeftHand is defined here, with Unity's value 2; Unity also has LeftFoot 0,
        /// RightFoot 1 and RightHand 3.
        /// </summary>
        LeftHand = 2,
    }

    public struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
        public Vector3 min { get; set; }
        public Vector3 max { get; set; }
        public Vector3 center { get; set; }
    }

    public struct HumanBone
    {
        public string boneName { get; set; }
        public string humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
    }

    public class Avatar : Object
    {
        internal Avatar(HumanDescription description, bool valid)
        {
            humanDescription = description;
            isValid = valid;
        }

        public bool isValid { get; }

        /// <summary>
        /// Always true in this stub, unlike Unity, where an avatar built as generic gives false;
        /// here only isValid can make Animator.isHuman false.
        /// </summary>
        public bool isHuman => true;

        public HumanDescription humanDescription { get; }
    }

    public static class AvatarBuilder
    {
        // Valid when the hips are mapped and every mapped bone is found under the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            HumanBone[] human = humanDescription.human ?? new HumanBone[0];
            // The skeleton array is never read here, unlike Unity, which takes the rest pose from
            // it and needs the spine, head, legs, arms and hands mapped as well as the hips.
            bool valid = human.Any(b => b.humanName == "Hips")
                && human.All(b => Animator.FindBone(go.transform, b.boneName) != null);
            return new Avatar(humanDescription, valid);
        }
    }

    public static class HumanTrait
    {
        static readonly string[] Sides = { "Left", "Right" };
        static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };

        // The body bones are named as the enum; finger bones are spaced, "Left Index Proximal".
        static readonly string[] boneNames = Enumerable.Range(0, (int)HumanBodyBones.LastBone)
            .Select(i => ((HumanBodyBones)i).ToString())
            .Select((n, i) => i >= (int)HumanBodyBones.LeftThumbProximal && i < (int)HumanBodyBones.UpperChest ? Regex.Replace(n, "(?<!^)([A-Z])", " $1") : n)
            .ToArray();

        static readonly string[] muscleNames = Muscles().ToArray();

        public static string[] BoneName => boneNames;

        public static string[] MuscleName => muscleNames;

        internal static int MuscleCount => muscleNames.Length;

        // Unity's 95 muscles, in Unity's order.
        static IEnumerable<string> Muscles()
        {
            foreach (var part in new[] { "Spine", "Chest", "UpperChest" })
            {
                foreach (var axis in new[] { " Front-Back", " Left-Right", " Twist Left-Right" }) yield return part + axis;
            }
            foreach (var part in new[] { "Neck", "Head" })
            {
                foreach (var axis in new[] { " Nod Down-Up", " Tilt Left-Right", " Turn Left-Right" }) yield return part + axis;
            }
            foreach (var name in new[] { "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out", "Jaw Close", "Jaw Left-Right" }) yield return name;
            foreach (var side in Sides)
            {
                foreach (var axis in new[] { "Upper Leg Front-Back", "Upper Leg In-Out", "Upper Leg Twist In-Out", "Lower Leg Stretch", "Lower Leg Twist In-Out", "Foot Up-Down", "Foot Twist In-Out", "Toes Up-Down" })
                    yield return side + " " + axis;
            }
            foreach (var side in Sides)
            {
                foreach (var axis in new[] { "Shoulder Down-Up", "Shoulder Front-Back", "Arm Down-Up", "Arm Front-Back", "Arm Twist In-Out", "Forearm Stretch", "Forearm Twist In-Out", "Hand Down-Up", "Hand In-Out" })
                    yield return side + " " + axis;
            }
            foreach (var side in Sides)
            {
                foreach (var finger in Fingers)
                {
                    foreach (var axis in new[] { " 1 Stretched", " Spread", " 2 Stretched", " 3 Stretched" }) yield return side + " " + finger + axis;
                }
            }
        }
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    // Keeps the pose last set; nothing is retargeted onto the bones.
    public class HumanPoseHandler
    {
        readonly float[] muscles = new float[HumanTrait.MuscleCount];
        Vector3 bodyPosition;
        Quaternion bodyRotation = Quaternion.identity;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar == null || !avatar.isValid || !avatar.isHuman) throw new ArgumentException("The avatar is not a valid human avatar.");
            // The root is only checked for null; Unity's handler reads and writes the bone
            // transforms under it.
            if (root == null) throw new ArgumentNullException(nameof(root));
        }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.bodyPosition = bodyPosition;
            humanPose.bodyRotation = bodyRotation;
            humanPose.muscles = (float[])muscles.Clone();
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles == null || humanPose.muscles.Length != muscles.Length) throw new ArgumentException("The pose needs " + muscles.Length + " muscles.");
            bodyPosition = humanPose.bodyPosition;
            bodyRotation = humanPose.bodyRotation;
            humanPose.muscles.CopyTo(muscles, 0);
        }
    }
}
