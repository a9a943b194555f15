/*
 * Harmony postfix on IKControl.LeftHandIK. It scales the left hand's IK position and rotation
 * weights by one minus the emote weight, so the game's hand IK fades out as an emote fades in.
 */
using HarmonyLib;
using UnityEngine;

namespace TooManyEmotes
{
    /// <summary>Fades the game's left-hand IK out as an emote's weight rises.</summary>
    [HarmonyPatch(typeof(IKControl), "LeftHandIK")]
    internal static class HandIKPatch
    {
        internal static bool Enabled = true;

        private static void Postfix(IKControl __instance, Animator ___m_animator,
            float ___m_leftHandWeight, float ___m_leftHandRotWeight)
        {
            if (!Enabled)
                return;
            var emote = __instance.GetComponent<EmoteController>();
            // Without a controller, or at zero emote weight, the original method's weights stay as
            // set.
            if (emote == null || emote.Weight <= 0f)
                return;

            // E.g. emote weight 0.75 and IK weight 1 leave 0.25.
            float weight = 1f - emote.Weight;
            ___m_animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, ___m_leftHandWeight * weight);
            ___m_animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, ___m_leftHandRotWeight * weight);
        }
    }
}
