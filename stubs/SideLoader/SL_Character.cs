// Stand-in for SideLoader's SL_Character (the mod is not available here): a character template
// that spawns a copy of the game's base character.
using UnityEngine;

namespace SideLoader
{
    public enum CharSaveType
    {
        Temporary,
    }

    public class SL_Character
    {
        public string UID;
        public string Name;
        public CharSaveType SaveType;
        public Character.Factions Faction;

        // SideLoader keeps applied templates for spawns sent over the network; with no network
        // there is nothing to prepare.
        public void ApplyTemplate()
        {
        }

        // A copy of the base character with this template's UID and name, registered and placed.
        public Character Spawn(Vector3 position, string characterUID, string extraRpcData)
        {
            var copy = Object.Instantiate(CharacterManager.BaseCharacterPrefab);
            copy.name = Name;
            copy.transform.position = position;
            var character = copy.GetComponent<Character>();
            character.UID = characterUID ?? UID;
            character.Name = Name;
            character.IsAI = true;
            CharacterManager.Instance.Characters[character.UID] = character;
            return character;
        }
    }
}
