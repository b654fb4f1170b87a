// The start: does the host's part (builds the world, loads the plug-in as the mod loader does, calls the
// game's methods and plays frames) and prints what a player would see after each step.
using System;
using UnityEngine;

// The lantern prefab is m_items[0] and the axe m_items[1]; the two Carry calls below take them in
// that order.
ObjectDB database = World.Database(World.LanternPrefab(), new GameObject("AxeBronze"));
ZDO zdo = new ZDO();
Player player = Player.m_localPlayer = World.Character(zdo, owner: true);
ItemDrop.ItemData lantern = World.Carry(player, database.m_items[0], 0);
World.Carry(player, database.m_items[1], 1);
InventoryGrid grid = new GameObject("InventoryGrid").AddComponent<InventoryGrid>();
// remote stays null until step 6, so Show's last part converts it to false through the implicit
// bool operator and && skips World.Model, printing False before then.
Player remote = null;

void Show(string step)
{
    Transform model = World.Model(player);
    Console.WriteLine($"{step}:\n  belt token on lantern {lantern.m_customData.ContainsKey(World.BeltKey)}, " +
        $"on player {player.m_customData.ContainsKey(World.BeltKey)}; durability {lantern.m_durability:F1}\n" +
        $"  model {(model ? $"shown, light on {World.Lit(player)}, rotation {model.localRotation}" : "none")}\n" +
        $"  ZDO {zdo.GetLong(World.VisualKey, 0L)}; " +
        $"remote copy's model {remote && World.Model(remote)}");
}

BetterDvergrLantern plugin = World.LoadPlugin();
Show("1. plug-in loaded");
player.EquipItem(lantern);
player.HideHandItems();
Time.PlayFrame(0.1f);
Show("2. lantern lit in hand, hands hidden: the game hangs it on the back");
player.EquipItem(player.GetInventory().GetAllItems()[1]);
Show("2. axe equipped: the lantern is stowed on the belt (the back model goes at the next frame)");
Time.PlayFrame(2f);
Show("5, 6. a frame of 2 s: drained, drawn on the belt");
// UpdateGui marks cell y × width + x, so element 0 is grid position (0, 0) and element 1 is (1, 0)
// in the 8-wide inventory.
grid.m_inventory = player.GetInventory();
grid.UpdateGui(player, null);
Console.WriteLine($"8. inventory grid: lantern cell marked {grid.m_elements[0].m_equiped.enabled}, axe cell (in hand) {grid.m_elements[1].m_equiped.enabled}");
ZPackage save = new ZPackage();
player.Save(save);
// Destroy runs Player.OnDestroy at once in the stub, so the old character leaves GetAllPlayers
// before the fresh one, built on the same ZDO, loads the save.
UnityEngine.Object.Destroy(player.gameObject);
player = Player.m_localPlayer = World.Character(zdo, owner: true);
player.Load(save);
// Load makes new item instances, so lantern is read again; the old reference is no longer in the
// inventory.
lantern = player.GetInventory().GetAllItems()[0];
Time.PlayFrame(0.1f);
Show("4. saved, then loaded into a fresh player");
remote = World.Character(zdo, owner: false);
Time.PlayFrame(0.1f);
Show("6. a remote copy of the character reads the ZDO");
player.m_velocity = remote.m_velocity = new Vector3(3f, 0f, 0f);
// Four 0.1 s frames give the sway time to build on both the owner and the remote copy.
for (int frame = 0; frame < 4; frame++)
    Time.PlayFrame(0.1f);
Show("7. walking on the ground: the model sways");
player.EquipItem(lantern);
Time.PlayFrame(0.1f);
Show("3. lantern drawn into the hand");
player.HideHandItems();
player.EquipItem(player.GetInventory().GetAllItems()[1]);
Time.PlayFrame(0.1f);
Show("2. stowed again");
UnityEngine.Object.Destroy(plugin.gameObject);
Show("1. plug-in destroyed");
