// Stand-in for the game's own classes (Valheim's main assembly), written from what the plug-in calls: each
// member does the plain work the plug-in relies on, and the ones the plug-in patches or binds keep its names.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same for a string in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        int hash = 5381;
        foreach (char c in text)
            hash = unchecked(hash * 33 ^ c);
        return hash;
    }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

// The synced data of a network object; the owner and its remote copies share one.
public class ZDO
{
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();

    public void Set(int hash, long value) => longs[hash] = value;
    public long GetLong(int hash, long defaultValue) => longs.TryGetValue(hash, out long value) ? value : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner;

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_owner;
}

// What a save carries, read back in the order written.
public class ZPackage
{
    private readonly Queue<object> values = new Queue<object>();

    /// <summary>
    /// Values are queued as objects, not written as bytes as the game's package does, so Read
    /// returns the very instance written; Player.Save therefore writes copies.
    /// </summary>
    public void Write(object value) => values.Enqueue(value);
    public T Read<T>() => (T)values.Dequeue();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public bool m_useDurability;
        public float m_durabilityDrain = 1f;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
}

public class InventoryElement : UnityEngine.Object
{
    public Behaviour m_equiped;
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    // Lays one element a cell and marks the cells of the player's equipped items.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        while (m_elements.Count < width * m_inventory.GetHeight())
            m_elements.Add(new InventoryElement { m_equiped = new GameObject("equiped").AddComponent<Behaviour>() });
        foreach (InventoryElement element in m_elements)
            element.m_equiped.enabled = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            GetElement(item.m_gridPos.x, item.m_gridPos.y, width).m_equiped.enabled = player.IsItemEquiped(item);
    }

    private InventoryElement GetElement(int x, int y, int width) => m_elements[y * width + x];
}

public class Character : MonoBehaviour
{
    public Vector3 m_velocity;
    public bool m_onGround = true;
    public bool m_swimming;
    public bool m_dead;

    public bool IsDead() => m_dead;
    public Vector3 GetVelocity() => m_velocity;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public bool IsOwner() => GetComponent<ZNetView>().IsOwner();
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory(8, 4);
    internal ItemDrop.ItemData m_hiddenRightItem;
    internal ItemDrop.ItemData m_hiddenLeftItem;

    public ItemDrop.ItemData RightItem { get; private set; }
    public ItemDrop.ItemData LeftItem { get; private set; }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();
    /// <summary>
    /// Only the two hand slots count here, unlike the game, which also checks its armour, ammo and
    /// utility slots.
    /// </summary>
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == RightItem || item == LeftItem);

    // Puts a carried item in the hand; the hidden hand items are put away.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.ContainsItem(item))
            return false;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        // Every item goes to the right hand and LeftItem is never set here, unlike the game, which
        // picks the slot from the item's type.
        RightItem = item;
        return true;
    }

    public void HideHandItems()
    {
        m_hiddenRightItem = RightItem;
        m_hiddenLeftItem = LeftItem;
        RightItem = LeftItem = null;
    }

    protected void UpdateEquipment(float dt)
    {
        foreach (ItemDrop.ItemData item in new[] { RightItem, LeftItem })
        {
            if (item != null)
                DrainEquipedItemDurability(item, dt);
        }
    }

    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (item.m_shared.m_useDurability)
            item.m_durability = System.Math.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);
    private void Update() => UpdateEquipment(Time.deltaTime);

    public static List<Player> GetAllPlayers() => s_players;

    public void Save(ZPackage pkg)
    {
        pkg.Write(new Dictionary<string, string>(m_customData));
        pkg.Write(m_inventory.GetAllItems().Count);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            pkg.Write(item.Clone());
            pkg.Write(IsItemEquiped(item));
        }
    }

    // Every loaded item is a new instance.
    public void Load(ZPackage pkg)
    {
        m_customData = pkg.Read<Dictionary<string, string>>();
        m_inventory.GetAllItems().Clear();
        for (int count = pkg.Read<int>(); count > 0; count--)
        {
            ItemDrop.ItemData item = pkg.Read<ItemDrop.ItemData>();
            m_inventory.GetAllItems().Add(item);
            if (pkg.Read<bool>())
                EquipItem(item);
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    private ZNetView m_nview;
    private ItemDrop.ItemData m_backItem;
    private GameObject m_backModel;
    private Transform[] m_lodGroup;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void LateUpdate() => UpdateEquipmentVisuals();

    // Shows a hidden hand item on the back.
    private void UpdateEquipmentVisuals()
    {
        Humanoid humanoid = GetComponent<Humanoid>();
        ItemDrop.ItemData backItem = humanoid.m_hiddenRightItem ?? humanoid.m_hiddenLeftItem;
        if (backItem == m_backItem)
            return;
        m_backItem = backItem;
        Destroy(m_backModel);
        m_backModel = backItem == null ? null : AttachBackItem(backItem.m_dropPrefab.name.GetStableHashCode(),
            backItem.m_variant, backItem == humanoid.m_hiddenRightItem, backItem.m_quality);
        UpdateLodgroup();
    }

    // Clones the prefab's "attach" child onto the character; null when there is none.
    private GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach)
            return null;
        GameObject model = Instantiate(attach.gameObject);
        model.transform.parent = transform;
        return model;
    }

    // The LOD group holds what is shown under the character.
    private void UpdateLodgroup() => m_lodGroup = gameObject.GetComponentsInChildren<Transform>(false);
}
