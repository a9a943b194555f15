// Stand-in for Outward's items, skills, inventory and skill knowledge (the game is not available
// here): items are prefab copies; equipping puts them in the hand their kind needs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    public string UID;

    public Character OwnerCharacter { get; internal set; }
    public bool IsChildToCharacter => OwnerCharacter != null;
}

public class Equipment : Item
{
    // How the left hand holds the item.
    public enum IKMode
    {
        NONE,
        ONE_HANDED,
        TWO_HANDED,
        QUIVER,
    }

    public enum LightStatus
    {
        NoLight,
        Unlit,
        Lit,
    }

    public IKMode IKType;
    // Items that can burn start Unlit (set on the prefab); others have NoLight.
    public LightStatus LitStatus;

    public void SetLight(bool _lit)
    {
        if (LitStatus != LightStatus.NoLight)
        {
            LitStatus = _lit ? LightStatus.Lit : LightStatus.Unlit;
        }
    }
}

public class Weapon : Equipment
{
    public enum WeaponType
    {
        Sword_1H,
        Sword_2H,
        Spear_2H,
        FistW_2H,
        Bow,
        Shield,
        Dagger_OH,
        Pistol_OH,
        Chakram_OH,
    }

    public WeaponType Type;

    public bool TwoHanded => Type == WeaponType.Sword_2H || Type == WeaponType.Spear_2H
        || Type == WeaponType.FistW_2H || Type == WeaponType.Bow;

    // Shields and off-hand weapons go in the left hand.
    internal bool OffHand => Type == WeaponType.Shield || Type == WeaponType.Dagger_OH
        || Type == WeaponType.Pistol_OH || Type == WeaponType.Chakram_OH;
}

public class Skill : Item
{
    public bool IsCosmetic;
    public Character.SpellCastType ActivateEffectAnimType;
    public Character.SpellCastModifier CastModifier;
    public float Cooldown;
    // No skill here belongs to a DLC.
    public int m_DLCID;

    float m_lastUse = float.NegativeInfinity;

    public bool InCooldown() => Time.time < m_lastUse + Cooldown;

    public bool HasAllRequirements(bool _tryingToActivate) => OwnerCharacter != null && OwnerCharacter.InLocomotion;

    public bool HasAllAdditionalConditions(bool _tryingToActivate) => true;

    public bool GetIsDLCOwned() => true;

    // The owner casts the skill's animation, and the cooldown starts.
    public void TryQuickSlotUse()
    {
        if (!HasAllRequirements(true) || InCooldown())
        {
            return;
        }
        if (OwnerCharacter.CastSpell(ActivateEffectAnimType, gameObject, CastModifier))
        {
            m_lastUse = Time.time;
        }
    }
}

// A character's items: carried ones wait in an inactive pouch, equipped ones sit in the hands.
public class CharacterInventory
{
    readonly Character m_character;
    readonly List<Item> m_items = new List<Item>();
    Transform m_pouch;

    internal CharacterInventory(Character character)
    {
        m_character = character;
        SkillKnowledge = new CharacterSkillKnowledge(character, this);
    }

    public CharacterSkillKnowledge SkillKnowledge { get; }

    public void TakeItem(Item _item, bool _tryToEquip)
    {
        if (!m_items.Contains(_item))
        {
            m_items.Add(_item);
            _item.OwnerCharacter = m_character;
            Stow(_item);
        }
        if (_tryToEquip && _item is Equipment equipment)
        {
            EquipItem(equipment, false);
        }
    }

    // A main-hand weapon takes the right hand (a two-handed one both); anything else the left.
    public void EquipItem(Equipment _item, bool _playAnim)
    {
        var c = m_character;
        if (_item == null || _item == c.CurrentWeapon || _item == c.LeftHandEquipment)
        {
            return;
        }
        TakeItem(_item, false);
        if (_item is Weapon weapon && !weapon.OffHand)
        {
            Unequip(c.CurrentWeapon);
            if (weapon.TwoHanded)
            {
                Unequip(c.LeftHandEquipment);
            }
            c.CurrentWeapon = weapon;
            Hold(weapon, HumanBodyBones.RightHand);
        }
        else
        {
            Unequip(c.LeftHandEquipment);
            if (c.CurrentWeapon != null && c.CurrentWeapon.TwoHanded)
            {
                Unequip(c.CurrentWeapon);
            }
            c.LeftHandEquipment = _item;
            Hold(_item, HumanBodyBones.LeftHand);
        }
    }

    public void UnequipItem(Equipment _item, bool _playAnim)
    {
        Unequip(_item);
    }

    void Unequip(Equipment item)
    {
        if (item == null || (item != m_character.CurrentWeapon && item != m_character.LeftHandEquipment))
        {
            return;
        }
        if (item == m_character.CurrentWeapon)
        {
            m_character.CurrentWeapon = null;
        }
        else
        {
            m_character.LeftHandEquipment = null;
        }
        // A light put in the bag goes out.
        item.SetLight(false);
        Stow(item);
    }

    void Hold(Equipment item, HumanBodyBones hand)
    {
        item.transform.SetParent(m_character.Animator.GetBoneTransform(hand), false);
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
    }

    internal void Stow(Item item)
    {
        if (m_pouch == null)
        {
            var pouch = new GameObject("Pouch");
            pouch.SetActive(false);
            m_pouch = pouch.transform;
            m_pouch.SetParent(m_character.transform, false);
        }
        item.transform.SetParent(m_pouch, false);
    }
}

public class CharacterSkillKnowledge
{
    readonly Character m_character;
    readonly CharacterInventory m_inventory;
    readonly List<Item> m_learned = new List<Item>();

    internal CharacterSkillKnowledge(Character character, CharacterInventory inventory)
    {
        m_character = character;
        m_inventory = inventory;
    }

    public List<Item> GetLearnedItems() => m_learned.ToList();

    public List<string> GetLearnedCosmeticSkillUIDs() =>
        m_learned.OfType<Skill>().Where(s => s.IsCosmetic).Select(s => s.UID).ToList();

    // Host-only: the character learns the skill (an item made by ItemManager).
    public void AddItem(Item _item)
    {
        m_learned.Add(_item);
        _item.OwnerCharacter = m_character;
        m_inventory.Stow(_item);
    }
}
