// Stand-in for Outward's managers and globals (the game is not available here): the characters and
// items of the level, the item prefabs, the level loader's state and the environment layer mask.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; private set; }

    // Host-only: the game's base character, copied for the characters SideLoader spawns.
    public static GameObject BaseCharacterPrefab;

    public Dictionary<string, Character> Characters { get; } = new Dictionary<string, Character>();

    void Awake()
    {
        Instance = this;
    }

    public Character GetCharacter(string _uid) =>
        _uid != null && Characters.TryGetValue(_uid, out Character character) ? character : null;

    public Character GetFirstLocalCharacter() => Characters.Values.FirstOrDefault(c => c != null && c.IsLocalPlayer);
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance { get; private set; }

    readonly Dictionary<string, Item> m_items = new Dictionary<string, Item>();
    int m_lastUID;

    void Awake()
    {
        Instance = this;
    }

    // A new item copied from its prefab, with a UID of its own (nothing is sent: there is no server).
    public Item GenerateItemNetwork(int _itemID)
    {
        if (!ResourcesPrefabManager.ITEM_PREFABS.TryGetValue(_itemID, out Item prefab))
        {
            return null;
        }
        var item = Instantiate(prefab);
        item.gameObject.name = prefab.gameObject.name;
        item.UID = "item" + ++m_lastUID;
        m_items[item.UID] = item;
        return item;
    }

    public Item GetItem(string _uid) => _uid != null && m_items.TryGetValue(_uid, out Item item) ? item : null;
}

public static class ResourcesPrefabManager
{
    // Every item's prefab by item ID; the host fills it.
    public static readonly Dictionary<int, Item> ITEM_PREFABS = new Dictionary<int, Item>();
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance { get; private set; }

    // Host-only setter: the host says when the level has loaded.
    public bool IsOverallLoadingDone { get; set; }

    void Awake()
    {
        Instance = this;
    }
}

public static class Global
{
    // The level's large geometry lies on the Default layer.
    public static int LargeEnvironmentMask = 1 << 0;
}
