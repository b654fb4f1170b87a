// Builds the game's world from the stand-ins and loads the plug-in, as the game and the mod loader do.
using UnityEngine;

public static class World
{
    public const string BeltKey = "com.betterdvergrlantern.belt";
    // Where the owner publishes the belt model (quality and variant) in the character's ZDO.
    public static readonly int VisualKey = "com.betterdvergrlantern.visual".GetStableHashCode();

    // The "Lantern" prefab: its model under "attach", whose Light sits disabled on an inactive child.
    public static GameObject LanternPrefab()
    {
        GameObject prefab = new GameObject("Lantern");
        GameObject light = new GameObject("light");
        light.transform.parent = Child(prefab, "attach").transform;
        light.SetActive(false);
        light.AddComponent<Light>().enabled = false;
        return prefab;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    public static ObjectDB Database(params GameObject[] prefabs)
    {
        ObjectDB database = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        database.m_items.AddRange(prefabs);
        return database;
    }

    public static Player Character(ZDO zdo, bool owner)
    {
        GameObject gameObject = new GameObject("Player");
        ZNetView view = gameObject.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        view.m_owner = owner;
        gameObject.AddComponent<VisEquipment>();
        return gameObject.AddComponent<Player>();
    }

    public static ItemDrop.ItemData Carry(Player player, GameObject prefab, int x)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_dropPrefab = prefab, m_gridPos = new Vector2i(x, 0) };
        item.m_shared.m_useDurability = true;
        player.GetInventory().GetAllItems().Add(item);
        return item;
    }

    public static BetterDvergrLantern LoadPlugin() => new GameObject("BepInEx").AddComponent<BetterDvergrLantern>();

    // The lantern model that the game or the plug-in attached on the character, if any.
    public static Transform Model(Player player) => player.transform.Find("attach");

    public static bool Lit(Player player)
    {
        Light light = Model(player).gameObject.GetComponentsInChildren<Light>(true)[0];
        return light.enabled && light.gameObject.activeInHierarchy;
    }
}
