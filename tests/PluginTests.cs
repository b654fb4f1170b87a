/*
 * xUnit tests of the plug-in against the stubbed game; the constructor builds a fresh world for
 * each test, with a database holding the lantern prefab, an owner player carrying the lantern and
 * an axe, and then the loaded plug-in, and Dispose destroys it all again. Stow replays the calls
 * that put the lantern on the belt: equip it, hide the hand items, equip the axe. OnBelt counts
 * the lantern as stowed only when it and the player hold the same non-null token under
 * World.BeltKey. Frames plays 0.1 s frames, so models and ZDO values appear only after at least
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Harmony's patches and the game's statics are shared, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    private readonly ZDO zdo = new ZDO();
    private readonly ObjectDB database = World.Database(World.LanternPrefab());
    private readonly Player player;
    private readonly ItemDrop.ItemData lantern;
    private readonly ItemDrop.ItemData axe;
    private readonly BetterDvergrLantern plugin;

    public PluginTests()
    {
        player = Player.m_localPlayer = World.Character(zdo, owner: true);
        lantern = World.Carry(player, database.m_items[0], 0);
        axe = World.Carry(player, new GameObject("AxeBronze"), 1);
        plugin = World.LoadPlugin();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(plugin.gameObject);
        UnityEngine.Object.Destroy(database.gameObject);
        // ToArray is needed because destroying a player runs its OnDestroy, which removes it from
        // the static list being walked; every character a test made, remote copies included, goes
        // so none leaks into the next test.
        foreach (Player character in Player.GetAllPlayers().ToArray())
            UnityEngine.Object.Destroy(character.gameObject);
    }

    private void Stow()
    {
        player.EquipItem(lantern);
        player.HideHandItems();
        player.EquipItem(axe);
    }

    private static void Frames(int count)
    {
        for (int frame = 0; frame < count; frame++)
            Time.PlayFrame(0.1f);
    }

    private static string Token(ItemDrop.ItemData item) => item.m_customData.GetValueOrDefault(World.BeltKey);

    /// <summary>
    /// The null check keeps a lantern and a player that both lack a token from counting as stowed.
    /// </summary>
    private bool OnBelt() =>
        Token(lantern) != null && Token(lantern) == player.m_customData.GetValueOrDefault(World.BeltKey);

    /// <summary>
    /// A unit rotation with no x or z part turns only about the vertical axis, so any x or z
    /// component means the model is tilted.
    /// </summary>
    private static bool Swaying(Player character)
    {
        Quaternion rotation = World.Model(character).localRotation;
        return rotation.x != 0f || rotation.z != 0f;
    }

    private Player Reload()
    {
        ZPackage save = new ZPackage();
        player.Save(save);
        // m_localPlayer is set before Load because the plug-in acts only for the local player, as
        // the last case of the NoStow test shows; the new ZDO keeps the copy apart from the
        // original.
        Player loaded = Player.m_localPlayer = World.Character(new ZDO(), owner: true);
        loaded.Load(save);
        return loaded;
    }

    [Fact]
    public void LoadingPatchesTheGameAndDestroyingRemovesModelAndPatches()
    {
        Stow();
        Frames(1);
        Assert.True(OnBelt());
        Assert.True(World.Model(player));

        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.False(World.Model(player));
        // The tokens from the first stow are cleared by hand so the last check shows that a new
        // Stow adds none once the patches are gone.
        lantern.m_customData.Clear();
        player.m_customData.Clear();
        Stow();
        Frames(1);
        Assert.False(OnBelt() || World.Model(player));
    }

    [Fact]
    public void StowingPutsOneFreshTokenOnLanternAndPlayer()
    {
        Stow();
        string first = Token(lantern);
        Assert.True(OnBelt());

        Stow();
        Assert.True(OnBelt());
        Assert.NotEqual(first, Token(lantern));
    }

    [Fact]
    public void NoStowOnFailedEquipBurntOutOrDroppedLanternOrForAnotherCharacter()
    {
        player.EquipItem(lantern);
        player.HideHandItems();
        // An item outside the inventory makes EquipItem return false, and that failed equip must
        // not stow the hidden lantern.
        Assert.False(player.EquipItem(new ItemDrop.ItemData()));
        Assert.False(OnBelt());

        lantern.m_durability = 0f;
        Stow();
        Assert.False(OnBelt());

        lantern.m_durability = 100f;
        player.EquipItem(lantern);
        player.HideHandItems();
        player.GetInventory().GetAllItems().Remove(lantern);
        player.EquipItem(axe);
        Assert.False(OnBelt());

        player.GetInventory().GetAllItems().Add(lantern);
        Player.m_localPlayer = World.Character(new ZDO(), owner: true);
        Stow();
        Assert.False(OnBelt());
    }

    [Fact]
    public void DrawingTheBeltLanternClearsTheBelt()
    {
        Stow();
        player.EquipItem(lantern);
        Assert.Null(Token(lantern));
        Assert.Empty(player.m_customData);
    }

    [Fact]
    public void LoadPutsTheBeltBackOnTheNewLanternInstance()
    {
        Stow();
        Player loaded = Reload();
        ItemDrop.ItemData restored = loaded.GetInventory().GetAllItems()[0];
        Frames(1);
        Assert.NotSame(lantern, restored);
        Assert.Equal(Token(lantern), Token(restored));
        Assert.Equal(Token(lantern), loaded.m_customData[World.BeltKey]);
        Assert.True(World.Model(loaded));
    }

    [Fact]
    public void LoadSkipsEmptiedStacksAndHeldLanternsAndSaveDropsAStaleMarker()
    {
        lantern.m_customData[World.BeltKey] = player.m_customData[World.BeltKey] = "token";
        // A stack of 0 stands for an emptied lantern, so Load must not restore the player's marker
        // even though both tokens match.
        lantern.m_stack = 0;
        Assert.Empty(Reload().m_customData);

        lantern.m_stack = 1;
        player.EquipItem(lantern);
        Player loaded = Reload();
        Assert.Empty(loaded.m_customData);
        Assert.Null(Token(loaded.GetInventory().GetAllItems()[0]));

        // Reload pointed m_localPlayer at the loaded copy; it is set back so this player's Stow
        // and Save are handled again.
        Player.m_localPlayer = player;
        Stow();
        player.GetInventory().GetAllItems().Remove(lantern);
        // Saving while the marked lantern is gone drops the player's stale marker; the package
        // itself is thrown away.
        player.Save(new ZPackage());
        Assert.Empty(player.m_customData);
    }

    [Fact]
    public void EachEquipmentUpdateDrainsTheBeltLantern()
    {
        Stow();
        Time.PlayFrame(2f);
        // 98 = 100 − 1 × 2: a drain of 1 per second, the SharedData default, over one 2 s frame.
        Assert.Equal(98f, lantern.m_durability);
    }

    [Fact]
    public void TheBeltClearsInTheUpdateThatBurnsTheLanternOut()
    {
        Stow();
        // Disabling VisEquipment stops its LateUpdate, so any clearing seen must come from the
        // equipment update in Player.Update.
        player.GetVisEquipment().enabled = false;
        lantern.m_durability = 1f;
        Time.PlayFrame(2f);
        // Only 1 is left against a drain of 2, so the expected value is 0, not −1, and the same
        // update clears both tokens.
        Assert.Equal(0f, lantern.m_durability);
        Assert.Null(Token(lantern));
        Assert.Empty(player.m_customData);
    }

    [Fact]
    public void TheOwnerDrawsTheLitModelAndPublishesItToRemoteCopies()
    {
        Player remote = World.Character(zdo, owner: false);
        lantern.m_quality = 3;
        lantern.m_variant = 2;
        Stow();
        Frames(1);
        Assert.True(World.Lit(player));
        // Quality goes in the high 32 bits and variant in the low ones: (3 << 32) | 2 =
        // 12884901890.
        Assert.Equal((3L << 32) | 2L, zdo.GetLong(World.VisualKey, 0L));
        Assert.True(World.Lit(remote));
    }

    [Fact]
    public void NoModelForAnEmptyZdoOrADeadCharacter()
    {
        Player empty = World.Character(new ZDO(), owner: false);
        Player remote = World.Character(zdo, owner: false);
        Stow();
        Frames(1);
        Assert.False(World.Model(empty));
        Assert.True(World.Model(remote));

        remote.m_dead = true;
        Frames(1);
        Assert.False(World.Model(remote));

        player.m_dead = true;
        Frames(1);
        Assert.False(World.Model(player));
        // The -1 default shows the owner wrote 0 to the key on death rather than leaving it unset.
        Assert.Equal(0L, zdo.GetLong(World.VisualKey, -1L));
    }

    [Fact]
    public void AttachWaitsForThePrefabAndAFailureWarnsOnceUntilQualityChanges()
    {
        database.m_items.Clear();
        Stow();
        StringWriter log = new StringWriter();
        TextWriter console = Console.Out;
        // The stub's Debug.LogWarning writes to Console, so redirecting Console.Out captures the
        // warnings; it is restored before the asserts so a failure cannot leave it redirected.
        Console.SetOut(log);
        Frames(1);
        Assert.Equal("", log.ToString());

        GameObject prefab = new GameObject("Lantern");
        database.m_items.Add(prefab);
        Frames(1);
        // The prefab spent one frame without an attach child, which fails; adding the child
        // afterwards still gives no model and the log keeps a single line, until the quality
        // change below lets the attach be tried again.
        World.Child(prefab, "attach");
        Frames(1);
        Console.SetOut(console);
        Assert.Single(log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.False(World.Model(player));

        lantern.m_quality = 2;
        Frames(1);
        Assert.True(World.Model(player));
    }

    [Fact]
    public void TheBackAndBeltModelsSwayWhileWalking()
    {
        player.m_velocity = new Vector3(3f, 0f, 0f);
        player.EquipItem(lantern);
        player.HideHandItems();
        Frames(5);
        Assert.True(Swaying(player));

        player.EquipItem(axe);
        Frames(5);
        Assert.True(Swaying(player));
    }

    [Fact]
    public void TheSwayFadesOutInTheAirAndWhileSwimming()
    {
        Player remote = World.Character(zdo, owner: false);
        player.m_velocity = remote.m_velocity = new Vector3(3f, 0f, 0f);
        Stow();
        Frames(5);
        Assert.True(Swaying(player) && Swaying(remote));

        player.m_onGround = remote.m_onGround = false;
        remote.m_swimming = true;
        Frames(4);
        Assert.False(Swaying(player) || Swaying(remote));
    }

    [Fact]
    public void TheGridMarksTheBeltLanternOfTheLocalInventoryOnly()
    {
        Stow();
        InventoryGrid grid = new GameObject("InventoryGrid").AddComponent<InventoryGrid>();
        grid.m_inventory = player.GetInventory();
        grid.UpdateGui(player, null);
        Assert.True(grid.m_elements[0].m_equiped.enabled);

        // A different inventory holding the same lantern must not show it marked, since only the
        // local player's inventory counts.
        grid.m_inventory = new Inventory(8, 4);
        grid.m_inventory.GetAllItems().Add(lantern);
        grid.UpdateGui(player, null);
        Assert.False(grid.m_elements[0].m_equiped.enabled);
    }
}
