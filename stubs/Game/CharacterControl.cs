// Stand-in for Outward's character controls, UI, camera and IK (the game is not available here):
// each frame the local controls read ControlsInput, the camera follows its character and the IK
// pass sets the left hand's weights.
using System.Runtime.CompilerServices;
using UnityEngine;

// Every character has one; the local players' is LocalCharacterControl.
public class CharacterControl : MonoBehaviour
{
    public Character Character => GetComponent<Character>();
    // Locked input stops the movement (menus lock it while open).
    public bool InputLocked { get; set; }
}

public class LocalCharacterControl : CharacterControl
{
    const float Speed = 3f;

    int PlayerID => Character.OwnerPlayerSys.PlayerID;

    void Update()
    {
        if (Character == null || Character.OwnerPlayerSys == null)
        {
            return;
        }
        UpdateMenuInputs();
        UpdateTargeting();
        UpdateQuickSlots();
        UpdateWeapon();
        UpdateInteraction();
        UpdateMovement();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMenuInputs()
    {
        var ui = Character.CharacterUI;
        if (ui == null)
        {
            return;
        }
        if (ControlsInput.ToggleInventory(PlayerID))
        {
            ui.IsMenuFocused = !ui.IsMenuFocused;
        }
        else if (ui.IsMenuFocused && ControlsInput.MenuCancel(PlayerID))
        {
            ui.IsMenuFocused = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTargeting()
    {
        if (ControlsInput.LockToggle(PlayerID))
        {
            Character.TargetingSystem.Locked = !Character.TargetingSystem.Locked;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateQuickSlots()
    {
        // The example binds nothing to the quick slots.
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWeapon()
    {
        if (ControlsInput.Attack1(PlayerID))
        {
            Character.AttackInput(0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateInteraction()
    {
        // There is nothing to interact with in the example level.
    }

    // Walks along the character's facing; getting up is part of walking off.
    void UpdateMovement()
    {
        var character = Character;
        float forward = ControlsInput.MoveVertical(PlayerID);
        float side = ControlsInput.MoveHorizontal(PlayerID);
        bool moving = !InputLocked && (forward != 0f || side != 0f);
        if (moving)
        {
            if (character.CurrentSpellCast == Character.SpellCastType.Sit)
            {
                character.ForceCancel(true, false);
            }
            var step = character.transform.forward * forward + character.transform.right * side;
            character.transform.position += step * (Speed * Time.deltaTime);
        }
        var animator = character.Animator;
        animator.SetFloat("moveForward", moving ? forward : 0f);
        animator.SetFloat("moveSide", moving ? side : 0f);
        animator.SetBool("IsMoving", moving);
    }
}

public class CharacterUI : MonoBehaviour
{
    // A game menu (inventory) has the focus.
    public bool IsMenuFocused { get; set; }
}

// Keeps CameraScript behind and above its character, turned by the camera axes.
public class CharacterCamera : MonoBehaviour
{
    const float Distance = 3.5f;
    const float PivotHeight = 1.5f;
    const float DegreesPerUnit = 2f;

    public Camera CameraScript;
    public Character TargetCharacter;

    bool m_placed;
    float m_yaw;
    float m_pitch = 15f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (CameraScript == null || TargetCharacter == null)
        {
            return;
        }
        if (!m_placed)
        {
            // Start straight behind the character.
            var facing = TargetCharacter.transform.forward;
            m_yaw = Mathf.Atan2(facing.x, facing.z) * 180f / Mathf.PI;
            m_placed = true;
        }
        int player = TargetCharacter.OwnerPlayerSys != null ? TargetCharacter.OwnerPlayerSys.PlayerID : 0;
        m_yaw += ControlsInput.RotateCameraHorizontal(player) * DegreesPerUnit;
        m_pitch = Mathf.Clamp(m_pitch - ControlsInput.RotateCameraVertical(player) * DegreesPerUnit, -30f, 70f);
        var pivot = TargetCharacter.transform.position + Vector3.up * PivotHeight;
        var camera = CameraScript.transform;
        camera.position = pivot - Quaternion.Euler(m_pitch, m_yaw, 0f) * Vector3.forward * Distance;
        camera.LookAt(pivot);
    }
}

// The game's IK pass: the left hand follows a held left-hand item's grip.
public class IKControl : MonoBehaviour
{
    Animator m_animator;
    Character m_character;
    float m_leftHandWeight = 1f;
    float m_leftHandRotWeight = 1f;

    void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponent<Character>();
    }

    // Unity runs the IK pass inside the animator's update; here it runs once a frame.
    void Update()
    {
        LeftHandIK();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LeftHandIK()
    {
        bool held = m_character != null && m_character.LeftHandEquipment != null;
        m_animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, held ? m_leftHandWeight : 0f);
        m_animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, held ? m_leftHandRotWeight : 0f);
    }
}
