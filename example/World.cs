// The game's part of the example host: a loaded level in a Photon room with the local player, a
// split-screen player on a gamepad beside them, a second client's character, the item prefabs,
// the cosmetic skills (one of the base game, two from a SideLoader pack) and the base character
// that SideLoader spawns from. The plugin is not added.
using System.Collections.Generic;
using System.Linq;
using SideLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TooManyEmotes.Example
{
    /// <summary>
    /// Build is the only way the three players get set; everything it makes exists before the host
    /// adds the plugin.
    /// </summary>
    public class World
    {
        public Character LocalPlayer { get; private set; }
        public Character RemotePlayer { get; private set; }
        public Character SplitPlayer { get; private set; }

        /// <summary>
        /// These IDs tie together the prefab table, the SideLoader pack and the skills each local
        /// player learns, so each must match in all three places.
        /// </summary>
        const int SwordID = 2000010;
        const int FireworksID = 8100010;
        const int ClappingID = -14001;
        const int WavingID = -14002;

        public static World Build()
        {
            var managers = new GameObject("GameManagers");
            managers.AddComponent<CharacterManager>();
            managers.AddComponent<ItemManager>();
            // Kept so loading can be flagged done once every character is in place.
            var loader = managers.AddComponent<NetworkLevelLoader>();

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // Prefabs wait under an inactive holder; their copies come out active.
            var prefabs = new GameObject("Prefabs");
            // Deactivated before anything is added, so no prefab under it wakes; only copies made
            // elsewhere come out active.
            prefabs.SetActive(false);
            AddItemPrefabs(prefabs.transform);
            // Runs after AddItemPrefabs, so the pack's target ID and both new IDs are already in
            // ITEM_PREFABS.
            AddSkillPack();
            // One controller is shared by the base character and all three players.
            var controller = NewController();
            // The base character stays under the inactive holder and is never passed to Spawn, so
            // it has no UID and is not in the character table.
            CharacterManager.BaseCharacterPrefab = NewCharacter("BaseCharacter", controller, false, 0, prefabs.transform).gameObject;

            var world = new World();
            // Players 1 and 3 are both local with owner 1, so they share this client; player 2 has
            // owner 2 and plays the second client's character.
            world.LocalPlayer = Spawn(NewCharacter("Player 1", controller, true, 1, null), "player1", Vector3.zero, 0f);
            // Three metres ahead and turned 180 degrees, so the two players face each other.
            world.RemotePlayer = Spawn(NewCharacter("Player 2", controller, false, 2, null), "player2", new Vector3(0f, 0f, 3f), 180f);
            world.SplitPlayer = Spawn(NewCharacter("Player 3", controller, true, 1, null), "player3", new Vector3(2f, 0f, 0f), 0f);
            var keyboard = new RewiredInputs();
            // The keyboard map binds only Attack2, to the right mouse button; the gamepad map gets
            // the full button list.
            keyboard.Bind(ControlsInput.GetGameplayActionName(ControlsInput.GameplayActions.Attack2), KeyCode.Mouse1);
            SetUpLocalPlayer(world.LocalPlayer, 0, keyboard, "Main Camera");
            // Player IDs 0 and 1 index both the PlayerSystem and ControlsInput's input table, so
            // each player reads its own map.
            SetUpLocalPlayer(world.SplitPlayer, 1, GamepadBindings(), "Player 3 Camera");

            // The room and loading flags are set last, once every character and item exists.
            PhotonNetwork.inRoom = true;
            PhotonNetwork.offlineMode = false;
            loader.IsOverallLoadingDone = true;
            return world;
        }

        /// <summary>
        /// Every prefab is stored by ID; a repeated ID would overwrite the earlier entry.
        /// </summary>
        static void AddItemPrefabs(Transform holder)
        {
            // Left-hand items: a torch and a lantern that burn, and a quiver.
            NewPrefab<Equipment>(holder, 5100000, "Torch", Equipment.IKMode.ONE_HANDED).LitStatus = Equipment.LightStatus.Unlit;
            // Both lights start unlit; the quiver gets no light status.
            NewPrefab<Equipment>(holder, 5100010, "Lantern", Equipment.IKMode.TWO_HANDED).LitStatus = Equipment.LightStatus.Unlit;
            NewPrefab<Equipment>(holder, 5100020, "Quiver", Equipment.IKMode.QUIVER);
            var weapons = new (int id, string name, Weapon.WeaponType type)[]
            {
                (SwordID, "Iron Sword", Weapon.WeaponType.Sword_1H),
                (2100010, "Iron Claymore", Weapon.WeaponType.Sword_2H),
                (2130010, "Iron Spear", Weapon.WeaponType.Spear_2H),
                (2160010, "Iron Knuckles", Weapon.WeaponType.FistW_2H),
                (2200010, "Simple Bow", Weapon.WeaponType.Bow),
                (2300010, "Round Shield", Weapon.WeaponType.Shield),
                (5110010, "Iron Dagger", Weapon.WeaponType.Dagger_OH),
                (5110020, "Flintlock Pistol", Weapon.WeaponType.Pistol_OH),
                (5110030, "Iron Chakram", Weapon.WeaponType.Chakram_OH),
            };
            foreach (var (id, name, type) in weapons)
            {
                // Weapons share one IK mode; only their type differs, set after creation.
                NewPrefab<Weapon>(holder, id, name, Equipment.IKMode.NONE).Type = type;
            }
            NewSkill(holder, FireworksID, "Fireworks", Character.SpellCastType.Fireworks);
            NewSkill(holder, ClappingID, "Clapping", Character.SpellCastType.Clap);
            NewSkill(holder, WavingID, "Waving", Character.SpellCastType.Wave);
        }

        /// <summary>
        /// The Equipment constraint lets weapons use the same builder.
        /// </summary>
        static T NewPrefab<T>(Transform holder, int id, string name, Equipment.IKMode ik) where T : Equipment
        {
            var go = new GameObject(name);
            // Passing false keeps the new object's local position at the holder's origin.
            go.transform.SetParent(holder, false);
            // Held items show, so the preview knows to hide them.
            go.AddComponent<MeshRenderer>();
            var item = go.AddComponent<T>();
            item.ItemID = id;
            item.Name = name;
            item.IKType = ik;
            ResourcesPrefabManager.ITEM_PREFABS[id] = item;
            return item;
        }

        /// <summary>
        /// Skills get no MeshRenderer, unlike held items, and each carries its own cast animation
        /// and a 5 s cooldown.
        /// </summary>
        static void NewSkill(Transform holder, int id, string name, Character.SpellCastType animation)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            var skill = go.AddComponent<Skill>();
            skill.ItemID = id;
            skill.Name = name;
            skill.IsCosmetic = true;
            skill.ActivateEffectAnimType = animation;
            skill.Cooldown = 5f;
            ResourcesPrefabManager.ITEM_PREFABS[id] = skill;
        }

        // The pack that made Clapping and Waving from the base game's Fireworks.
        static void AddSkillPack()
        {
            var pack = new SLPack { Name = "Emotes_Additions", ActualFolderName = "Emotes_Additions" };
            // Each entry copies Fireworks under a new ID and name.
            pack.AddContent("Clapping.xml", new SL_Item { Target_ItemID = FireworksID, New_ItemID = ClappingID, Name = "Clapping" });
            pack.AddContent("Waving.xml", new SL_Item { Target_ItemID = FireworksID, New_ItemID = WavingID, Name = "Waving" });
            SL.AddFolderPack(pack);
            // Loading is finished only after the pack is added, so both entries are part of it.
            SL.FinishLoading();
        }

        // Locomotion and the parameters the game and the plugin read; a spell state lasts as long
        // as the character's cast, and Sit holds until ForceLocomotion.
        static RuntimeAnimatorController NewController()
        {
            // These names must match what is read by name, such as GetInteger("SpellType") in
            // Host.Show.
            var parameters = new (string name, AnimatorControllerParameterType type)[]
            {
                ("SpellType", AnimatorControllerParameterType.Int),
                ("Spell", AnimatorControllerParameterType.Trigger),
                ("ForceLocomotion", AnimatorControllerParameterType.Trigger),
                ("moveForward", AnimatorControllerParameterType.Float),
                ("moveSide", AnimatorControllerParameterType.Float),
                ("Turning", AnimatorControllerParameterType.Float),
                ("IdleTypeBlend", AnimatorControllerParameterType.Float),
                ("IsMoving", AnimatorControllerParameterType.Bool),
                ("Block", AnimatorControllerParameterType.Bool),
            };
            // A single Locomotion state; Character.CastDuration is passed as the length of a spell
            // state.
            var controller = new RuntimeAnimatorController("HumanoidController",
                parameters.Select(p => new AnimatorControllerParameter { name = p.name, type = p.type }),
                new[] { "Locomotion" }, Character.CastDuration);
            // Indexed by the cast type's integer value.
            controller.SpellDurations[(int)Character.SpellCastType.Sit] = float.PositiveInfinity;
            return controller;
        }

        // A humanoid character, built inactive so its parts wake together once it is complete.
        static Character NewCharacter(string name, RuntimeAnimatorController controller, bool local, int owner, Transform parent)
        {
            var root = new GameObject(name);
            // Set inactive before any component is added, so none of them wakes while the
            // character is still missing parts.
            root.SetActive(false);
            // A null parent leaves the character at the scene root; the base character passes the
            // prefab holder.
            root.transform.SetParent(parent, false);
            var description = BuildRig(root.transform);
            var animator = root.AddComponent<Animator>();
            // The avatar is built from the rig before the controller is set, since the
            // controller's humanoid parameters need it.
            animator.avatar = AvatarBuilder.BuildHumanAvatar(root, description);
            animator.avatar.name = "HumanoidAvatar";
            animator.runtimeAnimatorController = controller;
            root.AddComponent<IKControl>();
            // Owner 1 marks this client's characters and owner 2 the second client's.
            root.AddComponent<PhotonView>().ownerId = owner;
            if (local)
            {
                root.AddComponent<LocalCharacterControl>();
            }
            else
            {
                root.AddComponent<CharacterControl>();
            }
            // Added after the animator, IK, network view and control component, so all of them are
            // present when the root is activated.
            var character = root.AddComponent<Character>();
            character.Name = name;
            // Under the inactive prefab holder it stays asleep; its copies wake.
            root.SetActive(true);
            return character;
        }

        /// <summary>
        /// Registers the character under its UID; a second Spawn with the same UID replaces the
        /// first in the table.
        /// </summary>
        static Character Spawn(Character character, string uid, Vector3 position, float yaw)
        {
            character.UID = uid;
            character.transform.position = position;
            character.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            CharacterManager.Instance.Characters[uid] = character;
            return character;
        }

        // The rig under "Armature": a body, head, arms with four three-jointed fingers and a tip
        // each, and legs, in rest pose along +y (up), x (sides) and +z (forward). Returns the
        // avatar's description: Unity's bone names mapped to the rig's, and the rest pose.
        static HumanDescription BuildRig(Transform root)
        {
            // Positions are offsets from the parent, and each parent must come before its children
            // in the list, since the build loop looks it up by name. The head sits at 1 + 0.1 +
            // 0.2 + 0.22 + 0.1 = 1.62 m.
            var bones = new List<(string human, string bone, string parent, Vector3 at)>
            {
                ("Hips", "hips", "Armature", new Vector3(0f, 1f, 0f)),
                ("Spine", "spine", "hips", new Vector3(0f, 0.1f, 0f)),
                ("Chest", "chest", "spine", new Vector3(0f, 0.2f, 0f)),
                ("Neck", "neck", "chest", new Vector3(0f, 0.22f, 0f)),
                ("Head", "head", "neck", new Vector3(0f, 0.1f, 0f)),
            };
            string[] fingers = { "Index", "Middle", "Ring", "Little" };
            string[] joints = { "Proximal", "Intermediate", "Distal" };
            // x mirrors the arm along the sides: the left hand sits 0.05 + 0.12 + 0.28 + 0.25 =
            // 0.70 m to the left of the chest.
            foreach (var (side, s, x) in new[] { ("Left", "L", -1f), ("Right", "R", 1f) })
            {
                bones.Add((side + "Shoulder", "shoulder." + s, "chest", new Vector3(0.05f * x, 0.17f, 0f)));
                bones.Add((side + "UpperArm", "upper_arm." + s, "shoulder." + s, new Vector3(0.12f * x, 0f, 0f)));
                bones.Add((side + "LowerArm", "forearm." + s, "upper_arm." + s, new Vector3(0.28f * x, 0f, 0f)));
                bones.Add((side + "Hand", "hand." + s, "forearm." + s, new Vector3(0.25f * x, 0f, 0f)));
                for (int f = 0; f < fingers.Length; f++)
                {
                    string parent = "hand." + s;
                    // The first joint sits 0.09 m out from the hand, and z steps down 0.02 per
                    // finger: index 0.03, middle 0.01, ring -0.01, little -0.03.
                    var at = new Vector3(0.09f * x, 0f, 0.03f - 0.02f * f);
                    for (int j = 0; j < joints.Length; j++)
                    {
                        // For example, the left middle finger's last joint is finger2.03.L.
                        string bone = $"finger{f + 1}.0{j + 1}.{s}";
                        bones.Add(($"{side} {fingers[f]} {joints[j]}", bone, parent, at));
                        parent = bone;
                        // Every later joint hangs 0.03 m beyond the one before it.
                        at = new Vector3(0.03f * x, 0f, 0f);
                    }
                    // The tip ends the finger; it is no bone of the avatar.
                    bones.Add((null, $"finger{f + 1}.04.{s}", parent, new Vector3(0.02f * x, 0f, 0f)));
                }
                bones.Add((side + "UpperLeg", "thigh." + s, "hips", new Vector3(0.1f * x, -0.05f, 0f)));
                bones.Add((side + "LowerLeg", "shin." + s, "thigh." + s, new Vector3(0f, -0.45f, 0f)));
                // The foot ends at 1 - 0.05 - 0.45 - 0.42 = 0.08 m above the ground.
                bones.Add((side + "Foot", "foot." + s, "shin." + s, new Vector3(0f, -0.42f, 0f)));
                bones.Add((side + "Toes", "toe." + s, "foot." + s, new Vector3(0f, -0.05f, 0.12f)));
            }

            var armature = new GameObject("Armature").transform;
            armature.SetParent(root, false);
            // Keyed by bone name, so every bone name must be unique.
            var made = new Dictionary<string, Transform> { { "Armature", armature } };
            foreach (var (_, bone, parent, at) in bones)
            {
                var t = new GameObject(bone).transform;
                // Throws KeyNotFoundException if the parent has not been made yet.
                t.SetParent(made[parent], false);
                t.localPosition = at;
                made[bone] = t;
            }
            // The skin, bound to every bone.
            var body = new GameObject("Body");
            body.transform.SetParent(armature, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.rootBone = made["hips"];
            // Same order as the list, finger tips included.
            skin.bones = bones.Select(b => made[b.bone]).ToArray();

            // Only entries with a human name become human bones, which leaves out the tips; the
            // skeleton lists the root, the armature and every made bone with its rest pose.
            return new HumanDescription
            {
                human = bones.Where(b => b.human != null)
                    .Select(b => new HumanBone { humanName = b.human, boneName = b.bone, limit = new HumanLimit { useDefaultValues = true } })
                    .ToArray(),
                skeleton = new[] { root }.Concat(made.Values)
                    .Select(t => new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale })
                    .ToArray(),
            };
        }

        // The gamepad's buttons for the split-screen player, as the README lists them.
        static readonly (string action, KeyCode button)[] GamepadButtons =
        {
            (ControlsInput.InteractAction, KeyCode.JoystickButton0),
            (ControlsInput.MenuCancelAction, KeyCode.JoystickButton1),
            (ControlsInput.Attack1Action, KeyCode.JoystickButton2),
            (ControlsInput.GetGameplayActionName(ControlsInput.GameplayActions.Attack2), KeyCode.JoystickButton3),
            (MenuInput.PreviousPageAction, KeyCode.JoystickButton4),
            (MenuInput.NextPageAction, KeyCode.JoystickButton5),
            (MenuInput.NextCategoryAction, KeyCode.JoystickButton6),
            (MenuInput.OpenAction, KeyCode.JoystickButton7),
            (MenuInput.ZoomOutAction, KeyCode.JoystickButton8),
            (MenuInput.ZoomInAction, KeyCode.JoystickButton9),
            (MenuInput.FavoriteAction, KeyCode.JoystickButton10),
        };

        static RewiredInputs GamepadBindings()
        {
            // Marked as a gamepad map, unlike the keyboard map.
            var inputs = new RewiredInputs { Gamepad = true };
            foreach (var (action, button) in GamepadButtons) inputs.Bind(action, button);
            return inputs;
        }

        // A local player's UI, camera, inputs, drawn sword and learned cosmetic skills.
        static void SetUpLocalPlayer(Character player, int playerID, RewiredInputs inputs, string cameraName)
        {
            player.OwnerPlayerSys = new PlayerSystem { PlayerID = playerID };
            // This slot must use the same ID as the PlayerSystem above.
            ControlsInput.m_playerInputManager[playerID] = inputs;

            var canvas = new GameObject("Canvas", typeof(RectTransform));
            // Unity's built-in UI layer.
            canvas.layer = 5;
            canvas.AddComponent<Canvas>();
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            var ui = new GameObject("CharacterUI", typeof(RectTransform));
            ui.layer = 5;
            ui.transform.SetParent(canvas.transform, false);
            ((RectTransform)ui.transform).sizeDelta = new Vector2(1920f, 1080f);
            // Host.Show finds a text's owner through this component, so the label must sit under
            // it.
            player.CharacterUI = ui.AddComponent<CharacterUI>();
            var label = new GameObject("PlayerName", typeof(RectTransform));
            label.layer = 5;
            label.transform.SetParent(ui.transform, false);
            var text = label.AddComponent<Text>();
            text.font = new Font { name = "GameFont" };
            // The label shows the player's name, which Show prints as this player's text.
            text.text = player.Name;

            var camera = new GameObject(cameraName);
            var characterCamera = camera.AddComponent<CharacterCamera>();
            characterCamera.CameraScript = camera.AddComponent<Camera>();
            // Camera and character are linked both ways.
            characterCamera.TargetCharacter = player;
            player.CharacterCamera = characterCamera;

            var sword = (Weapon)ItemManager.Instance.GenerateItemNetwork(SwordID);
            // Taken into the inventory before it is equipped; SheatheInput runs only once it is in
            // hand.
            player.Inventory.TakeItem(sword, false);
            player.Inventory.EquipItem(sword, false);
            player.SheatheInput();

            foreach (int id in new[] { FireworksID, ClappingID, WavingID })
            {
                // Each player learns its own generated copy of all three skills.
                player.Inventory.SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork(id));
            }
        }
    }
}
