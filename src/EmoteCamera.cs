using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TooManyEmotes
{
    // Third-person camera distance used while emoting, zoomed by wheel notches or a held input.
    // Once the emote ends and the menu is closed, the target distance returns to 0 and, after the
    // blend has finished, this class stops touching the camera.
    public static class EmoteCamera
    {
        const float Step = 0.5f;          // metres of zoom per wheel notch
        const float HeldSpeed = 4f;       // metres per second while held
        const float MinZoom = -3f;        // closer than the base distance
        const float MaxZoom = 6f;         // further than the base distance
        const float SmoothSpeed = 8f;
        const float MinPivotDistance = 0.4f; // keep some camera/head separation at the closest zoom

        class State
        {
            public float Target;            // desired extra distance
            public float Current;           // distance actually applied
            public bool Applied;
            public Vector3 SavedLocalPosition;
        }

        /// <summary>
        /// One entry per camera, present only while the mod zooms or blends back; removing it
        /// restores stock behaviour.
        /// </summary>
        static readonly Dictionary<CharacterCamera, State> states = new Dictionary<CharacterCamera, State>();

        // Extra distance currently applied by the mod (0 when it isn't active).
        public static float ZoomOf(Character character)
        {
            var cc = character.CharacterCamera;
            return cc != null && states.TryGetValue(cc, out var state) ? state.Target : 0f;
        }

        public static void UpdateFor(Character character, bool emoteActive, bool menuOpen, int zoomStep, bool wheelNotch)
        {
            var cc = character.CharacterCamera;
            if (cc == null) return;

            states.TryGetValue(cc, out var state);

            if (!emoteActive && !menuOpen)
            {
                // The entry stays until the postfix has blended Current back to 0 and removes it.
                if (state != null) state.Target = 0f; // let the game (or the fight target lock) take over
                return;
            }
            // Menu open or no input leaves Target unchanged; an entry is created only on real zoom
            // input.
            if (menuOpen || !emoteActive || zoomStep == 0) return;

            if (state == null) states[cc] = state = new State();

            // A notch moves 0.5 m; held input scales with frame time, e.g. 4 m/s at 60 fps is
            // about 0.067 m per frame.
            float per = wheelNotch ? Step : HeldSpeed * Time.deltaTime;
            // Positive zoomStep lowers Target (closer); the result stays within -3..6 m.
            state.Target = Mathf.Clamp(state.Target - zoomStep * per, MinZoom, MaxZoom);
        }

        [HarmonyPatch(typeof(CharacterCamera), "LateUpdate")]
        static class Apply
        {
            // Restore the camera's real position before the game's LateUpdate runs, so the game
            // always works from its own position rather than the one moved by the postfix.
            [HarmonyPriority(Priority.First)]
            static void Prefix(CharacterCamera __instance)
            {
                if (states.TryGetValue(__instance, out var state) && state.Applied && __instance.CameraScript != null)
                {
                    __instance.CameraScript.transform.localPosition = state.SavedLocalPosition;
                    state.Applied = false;
                }
            }

            // Applied after the game's own camera logic; it only moves the camera along its own
            // forward axis and pulls back at the first obstruction.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(CharacterCamera __instance)
            {
                if (!states.TryGetValue(__instance, out var state) || __instance.CameraScript == null || __instance.TargetCharacter == null)
                    return;

                // At least 8 m/s, faster the larger the gap: a 4 m gap at 60 fps moves about 0.53
                // m that frame.
                float speed = SmoothSpeed * Time.deltaTime * Mathf.Max(1f, Mathf.Abs(state.Target - state.Current));
                state.Current = Mathf.MoveTowards(state.Current, state.Target, speed);

                // The prefix already restored the game's position this frame, so dropping the
                // entry leaves the camera where the game put it.
                if (Mathf.Abs(state.Current) < 0.001f && state.Target == 0f)
                {
                    states.Remove(__instance); // back to stock behaviour
                    return;
                }

                var transform = __instance.CameraScript.transform;
                // Saved so the next prefix can undo this frame's move.
                state.SavedLocalPosition = transform.localPosition;
                state.Applied = true;

                var pivot = __instance.TargetCharacter.transform.position + Vector3.up * 1.5f;
                float cameraDistance = Vector3.Distance(transform.position, pivot);
                // Closer zoom is capped at the camera's distance to the pivot minus 0.4 m: 2 m
                // away with Current -3 gives -1.6.
                float applied = Mathf.Max(state.Current, -Mathf.Max(0f, cameraDistance - MinPivotDistance));
                var desired = transform.position - transform.forward * applied;

                // Don't zoom through walls/objects: pull back to the first obstruction.
                var offset = desired - pivot;
                // The length check avoids a zero-length cast; a hit leaves the camera 0.2 m off
                // the surface.
                if (offset.sqrMagnitude > 0.0001f && Physics.SphereCast(new Ray(pivot, offset), 0.2f, out var hit, offset.magnitude, Global.LargeEnvironmentMask))
                    desired = hit.point + hit.normal * 0.2f;

                transform.position = desired;
            }
        }
    }
}
