/*
 * Plays an emote or a spell cast on a detached copy of a player's model and renders it into a
 * square texture for the menu. Begin builds a per-player stage once, with a camera, lights and a
 * free layer, and then copies the model. Show picks what to play: either a PlayableGraph of the
 * intro and loop clips, or the copied controller's Spell trigger. Update and LateUpdate advance
 * and restart that playback. End drops the copy but keeps the stage, and Destroy releases
 * everything. Static camera and light sets are shared by all previews so the game's cameras and
 * lights can be masked off the preview layer.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace TooManyEmotes
{
    // Renders the emote on a copy of the player's model, placed high above the scene.
    //
    // The copy is just the model - bones, skinned meshes and their materials. The character's
    // components are left behind, so the copy is a standing character on the same avatar, driven by
    // its own animator.
    //
    // Every copy gets its own camera, and the previews share a set of lights on one layer that is
    // excluded from the game's own cameras and directional lights. While a preview camera renders,
    // the scene's ambient light and fog are replaced by a flat ambient.
    public class EmotePreview
    {
        const int TextureSize = 512;
        /// <summary>
        /// Seconds a finished non-pose emote or a finished spell waits before it plays again.
        /// </summary>
        const float RestartPause = 0.6f;
        /// <summary>
        /// Seconds a pose emote holds its last frame before it restarts; UpdateTme chooses between
        /// this and RestartPause by emote.IsPose.
        /// </summary>
        const float PoseHold = 1.5f;

        static readonly Color Background = new Color(0.075f, 0.065f, 0.055f, 1f);
        /// <summary>
        /// Shared by every preview and found once by EnsureStage; -1 until a free layer is found.
        /// </summary>
        static int layer = -1;
        /// <summary>
        /// Cameras and lights of all previews; ExcludeLayerFromGame skips these, and the render
        /// callbacks act only for cameras in this set.
        /// </summary>
        static readonly HashSet<Camera> ourCameras = new HashSet<Camera>();
        static readonly List<Light> ourLights = new List<Light>();

        static AmbientMode savedAmbientMode;
        static Color savedAmbient;
        static bool savedFog;
        /// <summary>
        /// True between OnPreCull and OnPostRender, so a second OnPreCull can't overwrite the saved
        /// scene values with the flat ones.
        /// </summary>
        static bool overridden;

        readonly int playerID;
        readonly Vector3 origin;

        public Texture Texture { get { return texture; } }
        /// <summary>
        /// True only between a successful Begin and the next End or failure.
        /// </summary>
        public bool Active { get { return holder != null; } }
        // Verbose diagnostics.
        internal Animator PreviewAnimator { get { return animator; } }
        internal Camera PreviewCamera { get { return camera; } }
        internal MenuEntry Shown { get { return shown; } }

        static void Trace(string message)
        {
            if (Plugin.Verbose) Plugin.Log.LogMessage("[EmotePreview] " + message);
        }

        RenderTexture texture;
        Camera camera;

        GameObject stage;
        GameObject holder;
        Animator animator;

        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        AnimationClipPlayable intro;
        AnimationClipPlayable loop;

        MenuEntry shown;
        Emote emote;

        /// <summary>
        /// -1 means no spell plays; otherwise the value last passed to PlaySpell, reused for each
        /// restart.
        /// </summary>
        int spellType = -1;
        bool leftIdle;
        float startedAt;
        /// <summary>
        /// -1 while the current playback is still running; otherwise the unscaled time it was seen
        /// to finish.
        /// </summary>
        float endedAt = -1f;

        public EmotePreview(int playerID)
        {
            this.playerID = playerID;
            // Copies sit 50 units apart along x, e.g. player 2 at (100, 6000, 0), beyond each
            // camera's 30-unit far clip, so no preview sees another player's copy.
            origin = new Vector3(playerID * 50f, 6000f, 0f);
        }

        // A preview whose character went away (another scene, or dead) can be reused for another.
        public bool Begin(Character character)
        {
            // Any earlier copy and playback go first; the stage stays for reuse.
            End();
            Animator source = character != null ? character.Animator : null;
            // Only a humanoid animator with an avatar works, since BuildCopy finds bones through
            // HumanBodyBones.
            if (source == null || !source.isHuman || source.avatar == null) return false;

            if (!EnsureStage(character)) return false;
            try
            {
                BuildCopy(character, source);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Emote preview unavailable: " + e);
                // Removes a half-built holder, so a failed copy leaves nothing behind and Active
                // stays false.
                End();
                return false;
            }
            // The camera is disabled at creation and by End, so it renders only while a copy
            // exists.
            camera.enabled = true;
            Trace(string.Format("player {0}: model copied, {1} renderers", playerID, holder.GetComponentsInChildren<Renderer>().Length));
            return true;
        }

        public void End()
        {
            StopAll();
            if (holder != null)
            {
                UnityEngine.Object.Destroy(holder);
            }
            holder = null;
            animator = null;
            shown = null;
            // The camera is kept for a later Begin; only Destroy releases it.
            if (camera != null) camera.enabled = false;
        }

        public void Destroy()
        {
            End();
            if (stage != null)
            {
                // The camera and lights are unregistered from the shared sets before their objects
                // go.
                ourCameras.Remove(camera);
                foreach (Light l in stage.GetComponentsInChildren<Light>(true)) ourLights.Remove(l);
                UnityEngine.Object.Destroy(stage);
            }
            if (texture != null)
            {
                // Frees the texture's GPU memory before the object itself is destroyed.
                texture.Release();
                UnityEngine.Object.Destroy(texture);
            }
            stage = null;
            camera = null;
            texture = null;
        }

        public void Show(MenuEntry entry, Character character)
        {
            // Repeated calls with the current entry don't restart playback; without a copy nothing
            // can play.
            if (entry == shown || animator == null) return;
            Trace("show " + (entry?.Key ?? "nothing"));
            shown = entry;
            // Entries of none of the three kinds, or null, leave the copy standing in Locomotion
            // after this reset.
            StopAll();

            if (entry is EmoteEntry emoteEntry) PlayTme(emoteEntry.Emote);
            else if (entry is CastEntry cast) PlaySpell((int)cast.CastType);
            else if (entry is SkillEntry skillEntry)
            {
                // Plays only if the character has learned the skill; otherwise the copy stays
                // idle.
                Skill skill = SkillEntry.FindLearned(character, skillEntry.ItemID);
                if (skill != null) PlaySpell(SpellTypeOf(skill));
            }
        }

        static int SpellTypeOf(Skill skill)
        {
            // The skill's animation type, plus 1000 for a Mobile cast; e.g. type 3 cast while
            // mobile gives 1003.
            return (int)skill.ActivateEffectAnimType + (skill.CastModifier == Character.SpellCastModifier.Mobile ? 1000 : 0);
        }

        public void Update()
        {
            if (animator == null) return;
            // An emote graph takes precedence; the spell path runs only when no graph is valid.
            if (emote != null && graph.IsValid())
            {
                UpdateTme();
                return;
            }
            if (spellType >= 0) UpdateSpell();
        }

        public void LateUpdate()
        {
            // Only emote playback gets the finger curl; spell casts leave the fingers to the
            // controller.
            if (animator == null || emote == null || !graph.IsValid()) return;

            // What plays now: the intro, and once the loop has taken over, the loop clip.
            bool looping = loop.IsValid() && mixer.GetInputWeight(1) > 0f;
            FingerCurl.Apply(animator, looping ? emote.LoopClip : emote.Clip, 1f);
        }

        void PlayTme(Emote which)
        {
            emote = which;
            // Each emote gets a fresh graph, and StopAll destroys it; unscaled time keeps the
            // preview moving when game time is paused or slowed.
            graph = PlayableGraph.Create("TooManyEmotes_Preview" + playerID);
            graph.SetTimeUpdateMode(DirectorUpdateMode.UnscaledGameTime);
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Preview", animator);
            // Input 0 is the intro and input 1 the optional loop. UpdateTme switches between them
            // by weight, and LateUpdate reads input 1's weight to tell which clip plays.
            mixer = AnimationMixerPlayable.Create(graph, 2);
            intro = AnimationClipPlayable.Create(graph, which.Clip);
            graph.Connect(intro, 0, mixer, 0);
            mixer.SetInputWeight(0, 1f);
            if (which.LoopClip != null)
            {
                loop = AnimationClipPlayable.Create(graph, which.LoopClip);
                graph.Connect(loop, 0, mixer, 1);
                mixer.SetInputWeight(1, 0f);
                // The loop waits paused at weight 0 until the intro ends.
                loop.Pause();
            }
            output.SetSourcePlayable(mixer);
            output.SetWeight(1f);
            graph.Play();
            endedAt = -1f;
            startedAt = Time.unscaledTime;
        }

        void UpdateTme()
        {
            // Once the loop has weight, it plays on and nothing here changes it again.
            if (loop.IsValid() && mixer.GetInputWeight(1) > 0f) return;

            if (endedAt >= 0f)
            {
                // After an intro without a loop ends, this waits 1.5 s for a pose or 0.6 s
                // otherwise, then rewinds; e.g. a non-pose ending at 10.0 s restarts at 10.6 s.
                if (Time.unscaledTime - endedAt >= (emote.IsPose ? PoseHold : RestartPause))
                {
                    intro.SetTime(0);
                    intro.Play();
                    endedAt = -1f;
                }
                return;
            }

            // An intro clip marked looping never hands over or ends; any other clip runs until its
            // time reaches its length.
            if (emote.Clip.isLooping || intro.GetTime() < emote.Clip.length) return;

            if (loop.IsValid())
            {
                loop.SetTime(0);
                loop.Play();
                intro.Pause();
                mixer.SetInputWeight(0, 0f);
                mixer.SetInputWeight(1, 1f);
            }
            else
            {
                // Setting the time to exactly the length and pausing holds the final frame during
                // the wait.
                intro.SetTime(emote.Clip.length);
                intro.Pause();
                endedAt = Time.unscaledTime;
            }
        }

        void PlaySpell(int type)
        {
            spellType = type;
            leftIdle = false;
            // Drives the copy's own controller with the same parameters. leftIdle is cleared so
            // UpdateSpell waits to see the state leave Locomotion again.
            animator.SetInteger("SpellType", type);
            animator.SetTrigger("Spell");
            startedAt = Time.unscaledTime;
            endedAt = -1f;
        }

        /// <summary>
        /// True only when layer 0 has settled in Locomotion, not while it is mid-transition.
        /// </summary>
        bool InLocomotion => animator.GetCurrentAnimatorStateInfo(0).IsName("Locomotion") && !animator.IsInTransition(0);

        void UpdateSpell()
        {
            // The first 0.3 s is ignored, since the trigger may not have moved the state yet.
            if (Time.unscaledTime - startedAt < 0.3f) return;

            if (!InLocomotion)
            {
                // While the cast plays, endedAt stays -1, so the pause counts only from its return
                // to Locomotion.
                leftIdle = true;
                endedAt = -1f;
                return;
            }

            // Until the cast is seen to leave Locomotion, still being in it just means the transition
            // hasn't started.
            if (!leftIdle && Time.unscaledTime - startedAt < 2f) return;

            // The first frame back in Locomotion stamps the end time. RestartPause later the same
            // type is triggered again; e.g. back at 5.0 s, it is re-triggered at 5.6 s.
            if (endedAt < 0f)
            {
                endedAt = Time.unscaledTime;
            }
            else if (Time.unscaledTime - endedAt >= RestartPause)
            {
                PlaySpell(spellType);
            }
        }

        void StopAll()
        {
            // Destroying the graph hands the animator back to its controller.
            if (graph.IsValid()) graph.Destroy();
            emote = null;
            // Only after a spell is the controller reset: pending triggers are cleared and layer 0
            // jumps to Locomotion. Update(0) evaluates that at once, so the next frame doesn't
            // show the cast.
            if (animator != null && spellType >= 0)
            {
                animator.ResetTrigger("Spell");
                animator.ResetTrigger("ForceLocomotion");
                animator.Play("Locomotion", 0, 0f);
                animator.Update(0f);
            }
            spellType = -1;
            endedAt = -1f;
        }

        bool EnsureStage(Character character)
        {
            // The stage is built once per instance. On reuse only the masking is reapplied, which
            // covers game cameras and lights created since the last call.
            if (camera != null)
            {
                ExcludeLayerFromGame();
                return true;
            }

            // Takes the highest layer from 31 down to 3 that has no name, skipping 4 and 5. Since
            // the layer is static, the search runs only until one is found.
            for (int candidate = 31; candidate >= 3 && layer < 0; candidate--)
                if (candidate != 4 && candidate != 5 && string.IsNullOrEmpty(LayerMask.LayerToName(candidate))) layer = candidate;
            if (layer < 0)
            {
                Plugin.Log.LogWarning("Emote preview unavailable: no free layer");
                return false;
            }

            // Settings such as rendering path and HDR come from the character's camera, or from
            // Camera.main when the character has none.
            Camera main = character.CharacterCamera != null ? character.CharacterCamera.CameraScript : Camera.main;
            if (main == null) return false;

            texture = new RenderTexture(TextureSize, TextureSize, 24, RenderTextureFormat.ARGB32) { name = "TooManyEmotes_Preview" + playerID };

            stage = new GameObject("TooManyEmotes_PreviewStage" + playerID);
            // Keeps the stage alive across scene loads so later Begin calls reuse it.
            Object.DontDestroyOnLoad(stage);

            // A camera of its own: it renders to a texture, and sees only the preview layer.
            GameObject camObject = new GameObject("Camera");
            camObject.transform.SetParent(stage.transform, false);
            camera = camObject.AddComponent<Camera>();
            // CopyFrom runs first because it would overwrite the preview-specific settings that
            // follow.
            camera.CopyFrom(main);
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Background;
            camera.cullingMask = 1 << layer;
            camera.fieldOfView = 30f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 30f;
            camera.useOcclusionCulling = false;
            camera.depth = -50f;
            camera.targetTexture = texture;
            ourCameras.Add(camera);

            // Aimed at the body centre, from the front.
            Vector3 point = origin + Vector3.up * 0.88f;
            // Places the camera front-right and slightly above, about 5.4 units from a point 0.88
            // above the feet, so the 30° view frames the whole body.
            camObject.transform.position = point + new Vector3(1.7f, 0.35f, 5.1f);
            camObject.transform.LookAt(point);

            // Directional lights without shadows lighting only the preview layer. Only their
            // rotation matters, so their position under the stage is irrelevant.
            AddLight("Key", new Color(1f, 0.93f, 0.82f), 1.15f, new Vector3(35f, 200f, 0f));
            AddLight("Fill", new Color(0.65f, 0.75f, 1f), 0.45f, new Vector3(10f, 120f, 0f));
            AddLight("Rim", new Color(1f, 0.8f, 0.55f), 0.6f, new Vector3(20f, 20f, 0f));

            // The static callbacks are hooked once, when the first preview camera registers; later
            // previews share them.
            if (ourCameras.Count == 1)
            {
                Camera.onPreCull += OnPreCull;
                Camera.onPostRender += OnPostRender;
            }

            ExcludeLayerFromGame();
            Trace(string.Format("stage {0}: layer {1}, path {2}, hdr {3}, copied from {4}", playerID, layer, camera.actualRenderingPath, camera.allowHDR, main.name));
            return true;
        }

        void AddLight(string name, Color color, float intensity, Vector3 euler)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(stage.transform, false);
            obj.transform.rotation = Quaternion.Euler(euler);
            Light light = obj.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << layer;
            ourLights.Add(light);
        }

        // The game's own cameras and lights render every layer they aren't told otherwise.
        static void ExcludeLayerFromGame()
        {
            // A mask with only the preview layer's bit cleared; &= removes that bit and keeps the
            // rest of each camera's or light's mask.
            int exclude = ~(1 << layer);
            foreach (Camera c in Camera.allCameras)
            {
                if (!ourCameras.Contains(c)) c.cullingMask &= exclude;
            }
            foreach (Light light in Object.FindObjectsOfType<Light>())
            {
                if (light.type == LightType.Directional && !ourLights.Contains(light)) light.cullingMask &= exclude;
            }
        }

        // A flat ambient without fog while a preview camera renders; the scene's own is restored after.
        static void OnPreCull(Camera cam)
        {
            // Scene values are saved only once until OnPostRender restores them.
            if (!ourCameras.Contains(cam) || overridden) return;
            overridden = true;
            savedAmbientMode = RenderSettings.ambientMode;
            savedAmbient = RenderSettings.ambientLight;
            savedFog = RenderSettings.fog;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.4f, 0.38f);
            RenderSettings.fog = false;
        }

        static void OnPostRender(Camera cam)
        {
            if (!ourCameras.Contains(cam) || !overridden) return;
            overridden = false;
            RenderSettings.ambientMode = savedAmbientMode;
            RenderSettings.ambientLight = savedAmbient;
            RenderSettings.fog = savedFog;
        }

        // A copy of the model from the top transform above the hips bone. Hand items are hidden, and
        // every component but transforms, meshes and renderers is removed.
        void BuildCopy(Character character, Animator source)
        {
            Transform hips = source.GetBoneTransform(HumanBodyBones.Hips);
            // Hips must be a strict descendant of the animator, so the climb below ends at the
            // animator's direct child.
            if (hips == null || !hips.IsChildOf(source.transform) || hips == source.transform)
                throw new System.InvalidOperationException("no hips bone below the animator");

            Transform model = hips;
            while (model.parent != source.transform) model = model.parent;
            holder = new GameObject("TooManyEmotes_PreviewModel" + playerID);
            // The holder stays inactive while building, so the cloned components don't wake before
            // they are stripped.
            holder.SetActive(false);
            holder.transform.position = origin;
            GameObject characterRoot = new GameObject("Character");
            characterRoot.transform.SetParent(holder.transform, false);
            GameObject copy = UnityEngine.Object.Instantiate(model.gameObject, characterRoot.transform, false);
            copy.name = model.name;
            copy.transform.localPosition = model.localPosition;
            copy.transform.localRotation = model.localRotation;
            copy.transform.localScale = model.localScale;
            // The character root takes the source's world scale, so the copy has the same size as
            // the player.
            characterRoot.transform.localScale = source.transform.lossyScale;

            // The body's material property blocks live in the original renderers; the copy gets the same ones.
            Renderer[] sources = model.GetComponentsInChildren<Renderer>(true);
            Renderer[] copies = copy.GetComponentsInChildren<Renderer>(true);
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            // Renderers are paired by index, relying on the clone listing them in the same order;
            // pairing stops at the shorter array.
            for (int i = 0; i < sources.Length && i < copies.Length; i++)
            {
                if (!sources[i].HasPropertyBlock()) continue;
                sources[i].GetPropertyBlock(properties);
                copies[i].SetPropertyBlock(properties);
            }

            // Children of the hands that aren't bones of the avatar and carry renderers are held items.
            HashSet<Transform> driven = new HashSet<Transform>();
            // Every humanoid bone the avatar maps, so finger bones under the hands aren't mistaken
            // for items.
            for (HumanBodyBones bone = 0; bone < HumanBodyBones.LastBone; bone++)
            {
                Transform transform = source.GetBoneTransform(bone);
                if (transform != null) driven.Add(transform);
            }
            int hiddenItems = 0;
            foreach (HumanBodyBones hand in new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand })
            {
                Transform socket = source.GetBoneTransform(hand);
                if (socket == null) continue;
                foreach (Transform child in socket)
                {
                    if (driven.Contains(child) || child.GetComponentsInChildren<Renderer>(true).Length == 0) continue;
                    // The path from model to the item also locates it in copy, because copy is a
                    // clone of model.
                    Transform twin = copy.transform.Find(PathFrom(model, child));
                    if (twin != null)
                    {
                        twin.gameObject.SetActive(false);
                        hiddenItems++;
                    }
                }
            }

            // Before the final sweep, these passes remove dependent component kinds first.
            Strip<MonoBehaviour>(copy);
            Strip<Joint>(copy);
            Strip<Cloth>(copy);
            Strip<ParticleSystem>(copy);
            Strip<Behaviour>(copy);
            Strip<Collider>(copy);
            Strip<Rigidbody>(copy);
            // Anything else but transforms, meshes and renderers goes too.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                // Only transforms, mesh filters and mesh renderers, including skinned ones,
                // survive.
                if (c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer) continue;
                UnityEngine.Object.DestroyImmediate(c);
            }

            // Bounds are recomputed every frame, so an animated pose isn't culled on stale bounds.
            foreach (SkinnedMeshRenderer skinned in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                skinned.updateWhenOffscreen = true;

            // Every object under the holder goes on the preview layer, so only preview cameras see
            // it.
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // The animator sits on the copy's parent, as the source animator sits above model, so
            // clip bone paths resolve.
            animator = characterRoot.AddComponent<Animator>();
            animator.avatar = source.avatar;
            animator.runtimeAnimatorController = source.runtimeAnimatorController;
            // Animates regardless of visibility, and without root motion the copy stays at origin.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.applyRootMotion = false;
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            animator.fireEvents = false;
            // Activated only after the avatar and controller are set, so it initializes with them.
            holder.SetActive(true);
            // Bools, floats and ints are copied; triggers are left unset.
            foreach (AnimatorControllerParameter parameter in source.parameters)
            {
                switch (parameter.type)
                {
                    case AnimatorControllerParameterType.Bool: animator.SetBool(parameter.nameHash, source.GetBool(parameter.nameHash)); break;
                    case AnimatorControllerParameterType.Float: animator.SetFloat(parameter.nameHash, source.GetFloat(parameter.nameHash)); break;
                    case AnimatorControllerParameterType.Int: animator.SetInteger(parameter.nameHash, source.GetInteger(parameter.nameHash)); break;
                }
            }
            // The movement parameters are zeroed afterwards, so the copy stands idle whatever the
            // player was doing.
            SetIfPresent("moveForward", 0f);
            SetIfPresent("moveSide", 0f);
            SetIfPresent("Turning", 0f);
            SetIfPresent("IdleTypeBlend", 1f);
            if (HasParameter("IsMoving")) animator.SetBool("IsMoving", false);
            if (HasParameter("Block")) animator.SetBool("Block", false);

            // Layer weights and states carry across from the character.
            for (int layer = 0; layer < animator.layerCount && layer < source.layerCount; layer++)
            {
                animator.SetLayerWeight(layer, layer == 0 ? 1f : source.GetLayerWeight(layer));
                AnimatorStateInfo info = source.GetCurrentAnimatorStateInfo(layer);
                animator.Play(info.fullPathHash, layer, info.normalizedTime);
            }
            // Update(0) applies the Play calls at once. If layer 0 hasn't settled in Locomotion,
            // it is forced there.
            animator.Update(0f);
            if (!InLocomotion) animator.Play("Locomotion", 0, 0f);
            Trace(string.Format("copy of '{0}': {1} hand items hidden, state Locomotion={2}", model.name, hiddenItems, InLocomotion));
        }

        bool HasParameter(string name)
        {
            // A linear scan of the controller's parameters on each call.
            return animator.parameters.Any(p => p.name == name);
        }

        void SetIfPresent(string name, float value)
        {
            if (HasParameter(name)) animator.SetFloat(name, value);
        }

        static void Strip<T>(GameObject root) where T : Component
        {
            // Repeated, since components that others depend on can only go once those are gone.
            for (int pass = 0; pass < 3; pass++)
            {
                T[] found = root.GetComponentsInChildren<T>(true);
                if (found.Length == 0) return;
                foreach (T item in found) UnityEngine.Object.DestroyImmediate(item);
            }
        }

        static string PathFrom(Transform root, Transform child)
        {
            List<string> path = new List<string>();
            // Walks up until root or the top of the hierarchy; root's own name is excluded. E.g.
            // Item under RightHand under Hips under root gives "Hips/RightHand/Item", the form
            // Transform.Find expects.
            for (Transform t = child; t != null && t != root; t = t.parent) path.Add(t.name);
            path.Reverse();
            return string.Join("/", path);
        }
    }
}
