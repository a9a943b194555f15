using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace TooManyEmotes
{
    // Plays emotes on a character's Animator through a playable graph of its own: the intro clip,
    // then its loop clip, blended over whatever the game's controller plays.
    //
    // It also remembers a game pose or skill cast started from the wheel, so the wheel can offer
    // "Stop" for it, and what the emote put away (a drawn weapon, the left-hand item) so it comes
    // back after.
    public class EmoteController : MonoBehaviour
    {
        const float BlendIn = 0.25f;
        const float BlendOut = 0.3f;

        Character character;
        Animator animator;

        PlayableGraph graph;
        AnimationPlayableOutput output;
        AnimationMixerPlayable mixer;
        AnimationClipPlayable intro;
        AnimationClipPlayable loop;
        bool stopping;

        // A pose or skill cast started from the wheel, until the character is back in locomotion.
        bool watching;
        // What the emote put away, restored when it ends.
        bool redraw;
        Equipment stowedLeft;
        bool stowedLit;

        public Emote Current { get; private set; }
        public float Weight { get; private set; }
        public bool IsEmoting => Current != null && !stopping;
        public bool EmoteActive => IsEmoting || watching;

        bool Looping => loop.IsValid() && mixer.GetInputWeight(1) > 0f;

        /// <summary>
        /// Seconds since the emote started, the intro's length included once the loop plays; this
        /// is the time sent over the network and taken by PlayRemote.
        /// </summary>
        public float CurrentTime => !graph.IsValid() || Current == null ? 0f
            : Looping ? Current.Clip.length + (float)loop.GetTime() : (float)intro.GetTime();

        public static EmoteController For(Character character)
        {
            var controller = character.GetComponent<EmoteController>();
            if (controller == null) controller = character.gameObject.AddComponent<EmoteController>();
            return controller;
        }

        /// <summary>
        /// The controllers of other characters within radius that play a member of the group.
        /// </summary>
        public static List<EmoteController> PerformersOf(List<Emote> group, Vector3 position, float radius, Character except)
        {
            return FindObjectsOfType<EmoteController>()
                .Where(c => c.character != null && c.character != except && c.IsEmoting && group.Contains(c.Current)
                    && Vector3.Distance(c.character.transform.position, position) <= radius)
                .ToList();
        }

        void Awake()
        {
            character = GetComponent<Character>();
            animator = character != null ? character.Animator : null;
        }

        /// <summary>
        /// Plays the emote, in step with the partner when one is given; the local player's play is
        /// broadcast.
        /// </summary>
        public void Play(Emote emote, EmoteController partner)
        {
            if (animator == null) return;
            float time = partner != null && partner.IsEmoting ? partner.CurrentTime : 0f;
            // Switching from one emote to another keeps what the first one put away.
            if (!IsEmoting) PutAway();
            Begin(emote, time);
            EmoteNetwork.SendPlay(character, emote, time);
        }

        // Another player's emote, at the time their client plays it; their own client handles
        // their equipment.
        public void PlayRemote(Emote emote, float time)
        {
            if (animator == null) return;
            Begin(emote, time);
        }

        public void PlayEntry(MenuEntry entry)
        {
            // A pose or cast from the wheel gives way to the next choice.
            if (watching) CancelWatched();
            entry.Play(character);
        }

        public void Stop()
        {
            if (!IsEmoting) return;
            stopping = true;
            Restore();
            EmoteNetwork.SendStop(character);
        }

        public void StopAll()
        {
            Stop();
            if (watching) CancelWatched();
        }

        public void WatchPose(Character.SpellCastType castType)
        {
            watching = true;
        }

        public void NoteSkillCast()
        {
            watching = true;
        }

        void CancelWatched()
        {
            watching = false;
            if (character.IsCasting || !character.InLocomotion) character.ForceCancel(true, true);
            EmoteNetwork.SendCancel(character);
        }

        void PutAway()
        {
            if (character.CurrentWeapon != null && !character.Sheathed)
            {
                character.SheatheInput();
                redraw = true;
            }
            if (Plugin.UnequipLeftHand.Value && character.LeftHandEquipment != null)
            {
                stowedLeft = character.LeftHandEquipment;
                // Stowing puts a light out; it is lit again when it comes back.
                stowedLit = stowedLeft.LitStatus == Equipment.LightStatus.Lit;
                character.Inventory.UnequipItem(stowedLeft, false);
            }
        }

        void Restore()
        {
            if (stowedLeft != null)
            {
                character.Inventory.EquipItem(stowedLeft, false);
                if (stowedLit) stowedLeft.SetLight(true);
                stowedLeft = null;
            }
            if (redraw && Plugin.DrawWeaponAfterEmote.Value && character.CurrentWeapon != null && character.Sheathed)
                character.SheatheInput();
            redraw = false;
        }

        void Begin(Emote emote, float time)
        {
            // A switch blends on from the weight reached so far rather than from the game's pose.
            float weight = IsEmoting ? Weight : 0f;
            if (graph.IsValid()) graph.Destroy();

            graph = PlayableGraph.Create("TooManyEmotes_" + character.UID);
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            output = AnimationPlayableOutput.Create(graph, "Emote", animator);
            // Input 0 is the intro clip and input 1 the optional loop clip.
            mixer = AnimationMixerPlayable.Create(graph, 2);
            intro = AnimationClipPlayable.Create(graph, emote.Clip);
            graph.Connect(intro, 0, mixer, 0);
            loop = default(AnimationClipPlayable);
            if (emote.LoopClip != null)
            {
                loop = AnimationClipPlayable.Create(graph, emote.LoopClip);
                graph.Connect(loop, 0, mixer, 1);
            }

            // A time past the intro starts in the loop, so players stay in step.
            bool inLoop = loop.IsValid() && time >= emote.Clip.length;
            if (inLoop)
            {
                intro.SetTime(emote.Clip.length);
                intro.Pause();
                loop.SetTime(time - emote.Clip.length);
            }
            else
            {
                intro.SetTime(time);
                if (loop.IsValid()) loop.Pause();
            }
            mixer.SetInputWeight(0, inLoop ? 0f : 1f);
            if (loop.IsValid()) mixer.SetInputWeight(1, inLoop ? 1f : 0f);
            output.SetSourcePlayable(mixer);
            output.SetWeight(weight);
            graph.Play();

            Current = emote;
            Weight = weight;
            stopping = false;
        }

        void Update()
        {
            if (watching && character.InLocomotion && !character.IsCasting) watching = false;
            if (!graph.IsValid()) return;

            // Moving, attacking, casting or dodging ends the emote.
            if (IsEmoting && (Moving() || !character.InLocomotion)) Stop();

            if (IsEmoting && !Looping && !Current.Clip.isLooping && intro.GetTime() >= Current.Clip.length)
            {
                if (loop.IsValid())
                {
                    // The loop takes over where the intro ran past its end.
                    loop.SetTime(intro.GetTime() - Current.Clip.length);
                    loop.Play();
                    intro.Pause();
                    mixer.SetInputWeight(0, 0f);
                    mixer.SetInputWeight(1, 1f);
                }
                else if (Current.IsPose)
                {
                    // A pose holds its last frame.
                    intro.SetTime(Current.Clip.length);
                    intro.Pause();
                }
                else
                {
                    Stop();
                }
            }

            Weight = stopping ? Mathf.MoveTowards(Weight, 0f, Time.deltaTime / BlendOut)
                : Mathf.MoveTowards(Weight, 1f, Time.deltaTime / BlendIn);
            output.SetWeight(Weight);
            if (stopping && Weight <= 0f)
            {
                // Destroying the graph hands the pose back to the game's controller.
                graph.Destroy();
                Current = null;
                stopping = false;
            }
        }

        bool Moving()
        {
            // Only the local player's own input counts; other players' clients send a stop.
            if (!character.IsLocalPlayer || character.OwnerPlayerSys == null) return false;
            int playerID = character.OwnerPlayerSys.PlayerID;
            return ControlsInput.MoveVertical(playerID) != 0f || ControlsInput.MoveHorizontal(playerID) != 0f;
        }

        void LateUpdate()
        {
            // After the animator has written this frame's pose.
            if (graph.IsValid() && Current != null)
                FingerCurl.Apply(animator, Looping ? Current.LoopClip : Current.Clip, Weight);
        }

        void OnDestroy()
        {
            if (graph.IsValid()) graph.Destroy();
        }

        public string DescribeState() =>
            $"emote={Current?.Name ?? "none"} emoting={IsEmoting} weight={Weight:0.00} time={CurrentTime:0.00} watching={watching} "
            + $"locomotion={character.InLocomotion} casting={character.IsCasting} sheathed={character.Sheathed}";

        public string DescribeGraph() => !graph.IsValid() ? "no graph"
            : $"graph {Current?.Name} {(Looping ? "loop " + Current.LoopClip.name : "intro " + Current.Clip.name)} "
            + $"t={CurrentTime:0.00} weight={Weight:0.00}{(stopping ? " stopping" : "")}";
    }
}
