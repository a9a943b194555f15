// Stand-in for Outward's Character and the small parts it owns (the game is not available here):
// the state the plugin reads (casting, locomotion, weapons, inventory) and the inputs it patches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum SpellCastType
    {
        NONE,
        Sit,
        Idle_Stretch,
        Fireworks,
        Clap,
        Wave,
    }

    public enum SpellCastModifier
    {
        Immobilized,
        Mobile,
    }

    public enum Factions
    {
        NONE,
    }

    // Host-only: how long a cast other than Sit lasts; the example's animator controller uses the
    // same length for its spell states.
    public const float CastDuration = 2.5f;
    // An attack keeps the character out of locomotion this long.
    const float AttackDuration = 0.6f;

    // Set by whoever builds the character (the host, SideLoader's spawn).
    public string UID { get; set; }
    public string Name { get; set; }
    public bool IsAI { get; set; }
    public PlayerSystem OwnerPlayerSys { get; set; }
    public CharacterUI CharacterUI { get; set; }
    public CharacterCamera CharacterCamera { get; set; }

    // Nothing hurts anyone here.
    public bool IsDead => false;

    public Animator Animator => GetComponent<Animator>();
    public PhotonView photonView => GetComponent<PhotonView>();
    public CharacterControl CharacterControl => GetComponent<CharacterControl>();
    // Only the local players are driven by the local controls.
    public bool IsLocalPlayer => CharacterControl is LocalCharacterControl;

    // Made on waking, so a copy of the base character gets parts of its own.
    public CharacterInventory Inventory { get; private set; }
    public TargetingSystem TargetingSystem { get; private set; }

    public Weapon CurrentWeapon { get; internal set; }
    public Equipment LeftHandEquipment { get; internal set; }
    // A character starts with its weapon put away.
    public bool Sheathed { get; private set; } = true;

    // Bags and weapons change hands at once here, so nothing is ever mid-way.
    public bool IsHandlingBag => false;
    public bool IsHandlingWeapon => false;

    SpellCastType m_cast;
    float m_castEnd;
    float m_actionEnd;

    public SpellCastType CurrentSpellCast => m_cast;
    public bool IsCasting => m_cast != SpellCastType.NONE;
    // Out of locomotion while casting or attacking.
    public bool InLocomotion => !IsCasting && Time.time >= m_actionEnd;
    // No transitions here: the next state is the current one.
    public bool NextIsLocomotion => InLocomotion;

    void Awake()
    {
        Inventory = new CharacterInventory(this);
        TargetingSystem = new TargetingSystem();
    }

    void Update()
    {
        if (IsCasting && Time.time >= m_castEnd)
        {
            m_cast = SpellCastType.NONE;
        }
    }

    // Starts a cast from locomotion: the animator plays the spell state named by SpellType
    // (plus 1000 for a mobile cast). Sit holds until the character moves or the cast is cancelled.
    public bool CastSpell(SpellCastType _type, GameObject _source, SpellCastModifier _modifier = SpellCastModifier.Immobilized)
    {
        if (_type == SpellCastType.NONE || !InLocomotion)
        {
            return false;
        }
        m_cast = _type;
        m_castEnd = _type == SpellCastType.Sit ? float.PositiveInfinity : Time.time + CastDuration;
        Animator.SetInteger("SpellType", (int)_type + (_modifier == SpellCastModifier.Mobile ? 1000 : 0));
        Animator.SetTrigger("Spell");
        return true;
    }

    // Ends any cast or attack at once; the animator goes back to Locomotion on the trigger.
    public void ForceCancel(bool _animTrigger, bool _sync)
    {
        m_cast = SpellCastType.NONE;
        m_actionEnd = 0f;
        if (_animTrigger)
        {
            Animator.SetTrigger("ForceLocomotion");
        }
    }

    // Puts the weapon away or draws it, at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SheatheInput()
    {
        Sheathed = !Sheathed;
    }

    // The first attack with the weapon away draws it; an attack takes a moment out of locomotion.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttackInput(int _type, int _id = 0)
    {
        if (!InLocomotion)
        {
            return;
        }
        if (Sheathed && CurrentWeapon != null)
        {
            Sheathed = false;
        }
        else
        {
            m_actionEnd = Time.time + AttackDuration;
        }
    }
}

// The player behind a local character (split-screen index).
public class PlayerSystem
{
    public int PlayerID;
}

public class TargetingSystem
{
    public bool Locked;
}
