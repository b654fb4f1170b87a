/*
 * Keeps a lit lantern carried on the player's belt after a hand switch hides it, persists that
 * choice across saves, and shows and sways its model on every client. Harmony patches on
 * equipping, loading, saving, equipment updates, visual updates and inventory drawing share one
 * Belt record per player in a weak table. The local player's belt is tied to one inventory item by
 * a random token stored on both the item and the player, and is re-resolved through that token
 * whenever the held reference goes stale. The owner publishes the model's quality and variant in
 * one synced long, which other clients read to build the same model.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[BepInPlugin(Id, "Better Dvergr lantern", "1.0.0")]
public sealed class BetterDvergrLantern : BaseUnityPlugin
{
    private const string Id = "com.betterdvergrlantern";
    private const string Prefab = "Lantern";
    private const string BeltKey = Id + ".belt";

    /// <summary>
    /// Hash of the lantern prefab name, used to look up the prefab and to spot lantern models in
    /// AttachBackItem calls.
    /// </summary>
    private static readonly int LanternHash = Prefab.GetStableHashCode();
    /// <summary>
    /// Key of the synced long value: 0 means no belt model, otherwise quality in the high 32 bits
    /// and variant in the low 32.
    /// </summary>
    private static readonly int NetworkBeltKey = (Id + ".visual").GetStableHashCode();
    /// <summary>
    /// A weak table, so a Belt record never keeps its Player alive and is dropped once that Player
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Belt> Belts = new ConditionalWeakTable<Player, Belt>();

    /// <summary>
    /// Open-instance delegates: the first parameter receives the object the private method runs on.
    /// </summary>
    private delegate GameObject AttachBackItem(VisEquipment equipment, int hash, int variant, bool rightHand, int quality);
    private delegate void DrainDurability(Humanoid humanoid, ItemDrop.ItemData item, float dt);
    private delegate InventoryElement GetGridElement(InventoryGrid grid, int x, int y, int width);
    private delegate void RefreshLodGroup(VisEquipment equipment);

    private static AttachBackItem attachBackItem;
    private static DrainDurability drainDurability;
    private static GetGridElement getGridElement;
    private static RefreshLodGroup refreshLodGroup;
    private Harmony harmony;

    /// <summary>
    /// Per-player belt state. Item is set only for the local player. Model, ModelQuality and
    /// ModelVariant describe what is currently attached.
    /// </summary>
    private sealed class Belt
    {
        public ItemDrop.ItemData Item;
        public GameObject Model;
        public int ModelQuality;
        public int ModelVariant;
        /// <summary>
        /// True after an attach with the stored quality and variant returned nothing, so the same
        /// attach is not retried on every visual update.
        /// </summary>
        public bool VisualFailed;
        public VisEquipment Equipment;

        /// <summary>
        /// Hides the model at once, because Destroy only takes effect later in the frame, then has
        /// the owning VisEquipment refresh its LOD group. Clearing VisualFailed lets the next
        /// visual update try again.
        /// </summary>
        public void RemoveModel()
        {
            if (Model)
            {
                Model.SetActive(false);
                UnityEngine.Object.Destroy(Model);
                if (Equipment)
                    refreshLodGroup(Equipment);
            }
            Model = null;
            VisualFailed = false;
        }
    }

    private void Awake()
    {
        // Binds the game's private methods once, so the patches can call them without reflection
        // on every frame.
        attachBackItem = AccessTools.MethodDelegate<AttachBackItem>(
            AccessTools.DeclaredMethod(typeof(VisEquipment), "AttachBackItem"));
        drainDurability = AccessTools.MethodDelegate<DrainDurability>(
            AccessTools.DeclaredMethod(typeof(Humanoid), "DrainEquipedItemDurability"));
        getGridElement = AccessTools.MethodDelegate<GetGridElement>(
            AccessTools.DeclaredMethod(typeof(InventoryGrid), "GetElement"));
        refreshLodGroup = AccessTools.MethodDelegate<RefreshLodGroup>(
            AccessTools.DeclaredMethod(typeof(VisEquipment), "UpdateLodgroup"));

        harmony = new Harmony(Id);
        // If any patch fails, every patch under this id is removed before the exception is
        // rethrown, so no partial set stays active.
        try
        {
            harmony.PatchAll(typeof(BetterDvergrLantern).Assembly);
        }
        catch
        {
            harmony.UnpatchAll(harmony.Id);
            throw;
        }
    }

    private void OnDestroy()
    {
        // Restore the ordinary lantern visuals if the plugin is disabled at runtime.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player && Belts.TryGetValue(player, out Belt belt))
                belt.RemoveModel();
        }

        harmony?.UnpatchAll(harmony.Id);
    }

    private static bool IsLantern(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == Prefab;
    }

    /// <summary>
    /// Items without durability can always light. Others need more than zero durability left.
    /// </summary>
    private static bool CanLight(ItemDrop.ItemData item)
    {
        return !item.m_shared.m_useDurability || item.m_durability > 0f;
    }

    // IDs are copied where items can be copied, and Player custom data survives
    // the save/load clone, so the belt marker can point at the carried instance.
    private static void ClearBelt(Player player, Belt belt)
    {
        belt.Item?.m_customData.Remove(BeltKey);
        player.m_customData.Remove(BeltKey);
        belt.Item = null;
        belt.RemoveModel();
    }

    /// <summary>
    /// A fresh 32-hex-digit token per equip, so an older marker left on another lantern can never
    /// match this one.
    /// </summary>
    private static void EquipBelt(Player player, Belt belt, ItemDrop.ItemData item)
    {
        ClearBelt(player, belt);
        string token = Guid.NewGuid().ToString("N");
        item.m_customData[BeltKey] = token;
        player.m_customData[BeltKey] = token;
        belt.Item = item;
    }

    /// <summary>
    /// Returns the first live lantern stack in the inventory whose stored token equals the
    /// player's, or null.
    /// </summary>
    private static ItemDrop.ItemData FindSavedLantern(Player player, string token)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (IsLantern(item) && item.m_stack > 0
                && item.m_customData.TryGetValue(BeltKey, out string value)
                && token == value)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the belt lantern only if it is still carried and can light, otherwise clears the
    /// belt and returns null. When the cached reference has left the inventory or has an empty
    /// stack, it is looked up again by token and the cache is replaced.
    /// </summary>
    private static ItemDrop.ItemData RefreshBelt(Player player, Belt belt)
    {
        ItemDrop.ItemData item = belt.Item;
        if (item == null)
            return null;

        if (item.m_stack <= 0 || !player.GetInventory().ContainsItem(item))
        {
            item = player.m_customData.TryGetValue(BeltKey, out string token)
                ? FindSavedLantern(player, token)
                : null;
            if (item != null)
                belt.Item = item;
        }

        if (item == null || !CanLight(item))
        {
            ClearBelt(player, belt);
            return null;
        }

        return item;
    }

    /// <summary>
    /// Reuses an existing sway component, so attaching the same model through two paths never adds
    /// a second one.
    /// </summary>
    private static void AddSway(GameObject model, Player player)
    {
        if (!model.TryGetComponent(out LanternBeltSway sway))
            sway = model.AddComponent<LanternBeltSway>();
        sway.Player = player;
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class HandEquip
    {
        /// <summary>
        /// Harmony hands __state from this prefix to the postfix. The right hidden slot is checked
        /// before the left.
        /// </summary>
        private static void Prefix(Humanoid __instance,
            ItemDrop.ItemData ___m_hiddenRightItem, ItemDrop.ItemData ___m_hiddenLeftItem,
            out ItemDrop.ItemData __state)
        {
            // Preserve the lit lantern that this hand switch hides in the belt.
            __state = null;
            Player player = Player.m_localPlayer;
            if (!player || __instance != player)
                return;

            if (IsLantern(___m_hiddenRightItem))
                __state = ___m_hiddenRightItem;
            else if (IsLantern(___m_hiddenLeftItem))
                __state = ___m_hiddenLeftItem;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result,
            ItemDrop.ItemData ___m_hiddenRightItem, ItemDrop.ItemData ___m_hiddenLeftItem,
            ItemDrop.ItemData __state)
        {
            Player player = Player.m_localPlayer;
            // A false result means the equip did not happen, so the belt is left as it was.
            if (!__result || !player || __instance != player)
                return;

            if (IsLantern(item) && Belts.TryGetValue(player, out Belt equippedBelt)
                && RefreshBelt(player, equippedBelt) == item)
            {
                // Drawing the belt lantern into a hand clears the duplicate belt
                // item/model while Valheim's own hand path handles the flame.
                ClearBelt(player, equippedBelt);
            }

            // Only a lantern that this equip hid, and that is still carried and
            // lit, moves to the belt.
            ItemDrop.ItemData hiddenLantern = __state;
            // The lantern moves only if the new item is really in a hand, the lantern is no longer
            // held in either hidden slot after the call, and it is still carried and can light.
            if (hiddenLantern == null || hiddenLantern == item
                || (player.RightItem != item && player.LeftItem != item)
                || (hiddenLantern == ___m_hiddenRightItem
                    || hiddenLantern == ___m_hiddenLeftItem)
                || !player.GetInventory().ContainsItem(hiddenLantern)
                || !CanLight(hiddenLantern))
            {
                return;
            }

            Belt belt = Belts.GetValue(player, _ => new Belt());
            EquipBelt(player, belt, hiddenLantern);
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    private static class RestoreBelt
    {
        private static void Prefix(Player __instance)
        {
            // If Valheim errors and restarts Load, do not let an old model survive
            // into the next character instance.
            if (__instance == Player.m_localPlayer
                && Belts.TryGetValue(__instance, out Belt belt))
            {
                ClearBelt(__instance, belt);
            }
        }

        /// <summary>
        /// Rebuilds the belt from the saved token. It is cleared when no matching lantern is found,
        /// when that lantern cannot light, or when it is already equipped in a hand, so it never
        /// shows twice.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer
                || !__instance.m_customData.TryGetValue(BeltKey, out string token))
            {
                return;
            }

            Belt belt = Belts.GetValue(__instance, _ => new Belt());
            belt.RemoveModel();
            belt.Item = FindSavedLantern(__instance, token);
            if (belt.Item == null || !CanLight(belt.Item) || __instance.IsItemEquiped(belt.Item))
                ClearBelt(__instance, belt);
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    private static class SaveBelt
    {
        /// <summary>
        /// Refreshing before the save clears the player's token if the lantern is gone or burnt
        /// out, so no dead marker is written.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (Belts.TryGetValue(__instance, out Belt belt))
                RefreshBelt(__instance, belt);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    private static class BeltDurability
    {
        // Valheim drains the equipped slot before this postfix. Using the same
        // Humanoid method keeps cost, near-zero threshold and warnings vanilla.
        private static void Postfix(Humanoid __instance, float dt)
        {
            Player player = Player.m_localPlayer;
            if (!player || __instance != player || player.IsDead()
                || !Belts.TryGetValue(player, out Belt belt))
            {
                return;
            }

            ItemDrop.ItemData item = RefreshBelt(player, belt);
            // Lanterns without durability never drain. When durability runs out, ClearBelt also
            // removes the model straight away.
            if (item != null && item.m_shared.m_useDurability)
            {
                drainDurability(player, item, dt);
                if (!CanLight(item))
                    ClearBelt(player, belt);
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    private static class BeltVisual
    {
        /// <summary>
        /// Only the VisEquipment that belongs to the Player on the same object is handled.
        /// </summary>
        private static void Postfix(VisEquipment __instance, ZNetView ___m_nview)
        {
            Player player = __instance.GetComponent<Player>();
            if (!player || player.GetVisEquipment() != __instance)
                return;

            // Owners publish whether a guarded model is currently visible.
            // Non-owners consult the synced Character ZDO, so resyncing is safe.
            ZDO zdo = ___m_nview ? ___m_nview.GetZDO() : null;
            long beltVisual;
            Belt belt;
            if (player == Player.m_localPlayer)
            {
                belt = Belts.GetValue(player, _ => new Belt());
                ItemDrop.ItemData item = RefreshBelt(player, belt);
                // Quality is raised to at least 1, so an active belt never encodes to 0. For
                // example, quality 3 and variant 1 give (3 << 32) | 1 = 12884901889.
                beltVisual = item != null && !player.IsDead()
                    ? ((long)Mathf.Max(1, item.m_quality) << 32) | (uint)item.m_variant
                    : 0L;
                if (zdo != null && ___m_nview.IsOwner())
                    zdo.Set(NetworkBeltKey, beltVisual);
            }
            else
            {
                // A Belt record for another player is created only once that player's synced value
                // is non-zero.
                beltVisual = zdo?.GetLong(NetworkBeltKey, 0L) ?? 0L;
                if (!Belts.TryGetValue(player, out belt))
                {
                    if (beltVisual == 0L)
                        return;
                    belt = Belts.GetValue(player, _ => new Belt());
                }
            }

            if (beltVisual == 0L || player.IsDead())
            {
                belt.RemoveModel();
                return;
            }

            // Decodes the packed value: 12884901889 gives quality 3 from the high half and variant
            // 1 from the low 32 bits.
            int beltQuality = Mathf.Max(1, (int)(beltVisual >> 32));
            int beltVariant = unchecked((int)beltVisual);
            // Skips work while the attached model, or a failed attempt, already matches this
            // quality and variant, so the model is not rebuilt on every update.
            if ((belt.Model || belt.VisualFailed)
                && belt.ModelQuality == beltQuality
                && belt.ModelVariant == beltVariant)
            {
                return;
            }

            if (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(LanternHash))
                return;

            belt.RemoveModel();
            belt.Equipment = __instance;
            // Attached as a back item with rightHand false, using the same call the game uses for
            // stowed items.
            belt.Model = attachBackItem(__instance, LanternHash, beltVariant, false, beltQuality);
            belt.ModelQuality = beltQuality;
            belt.ModelVariant = beltVariant;
            if (belt.Model)
            {
                AddSway(belt.Model, player);

                // Force the authored light children visible so the attached
                // clone shows its beam.
                foreach (Light light in belt.Model.GetComponentsInChildren<Light>(true))
                {
                    light.enabled = true;
                    Transform child = light.transform;
                    // Walks up from each light to the model root, activating every inactive
                    // ancestor that would otherwise hide it.
                    while (child != null && child != belt.Model.transform)
                    {
                        child.gameObject.SetActive(true);
                        child = child.parent;
                    }
                }

                refreshLodGroup(__instance);
            }
            else
            {
                belt.VisualFailed = true;
                Debug.LogWarning(
                    "Better Dvergr lantern: could not attach the vanilla lantern model.");
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    private static class StowedLanternSway
    {
        /// <summary>
        /// Gives every lantern attached to a player's own VisEquipment the same sway, including the
        /// game's stowed lantern as well as the belt model.
        /// </summary>
        private static void Postfix(VisEquipment __instance, int hash, GameObject __result)
        {
            Player player = __instance.GetComponent<Player>();
            if (hash == LanternHash && __result && player
                && player.GetVisEquipment() == __instance)
            {
                AddSway(__result, player);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    private static class BeltIndicator
    {
        private static void Postfix(InventoryGrid __instance, Player player)
        {
            // Acts only when the grid shows the local player's own inventory.
            if (!player || player != Player.m_localPlayer
                || __instance.GetInventory() != player.GetInventory()
                || !Belts.TryGetValue(player, out Belt belt))
            {
                return;
            }

            ItemDrop.ItemData item = RefreshBelt(player, belt);
            if (item == null)
                return;

            // The inventory width is passed along with the item's grid position to locate its slot
            // element.
            InventoryElement element = getGridElement(
                __instance, item.m_gridPos.x, item.m_gridPos.y,
                player.GetInventory().GetWidth());
            // Turns on the equipped marker so the belt lantern's slot reads as equipped.
            if (element && element.m_equiped)
                element.m_equiped.enabled = true;
        }
    }
}

/// <summary>
/// Swings the attached model around its starting local rotation according to the player's
/// horizontal speed.
/// </summary>
internal sealed class LanternBeltSway : MonoBehaviour
{
    public Player Player;

    private Quaternion restRotation;
    private float phase;
    private float amplitude;

    private void Awake()
    {
        // The rest pose is captured when the component is added, and each frame's swing is applied
        // on top of it rather than accumulated.
        restRotation = transform.localRotation;
    }

    private void LateUpdate()
    {
        if (!Player)
            return;

        // Walking-scale motion while grounded. Faster movement amplifies it,
        // while airborne, swimming or standing still fades it out.
        Vector3 velocity = Player.GetVelocity();
        float horizontalSpeed = Mathf.Sqrt(
            velocity.x * velocity.x + velocity.z * velocity.z);
        // For players this client does not own, the grounded test is replaced by a not-swimming
        // test. Speed is mapped from 0.15 to 4.5 onto 0 to 1, so 2.325 gives a target of 0.5.
        float target = (Player.IsOnGround() || (!Player.IsOwner() && !Player.IsSwimming()))
            ? Mathf.InverseLerp(0.15f, 4.5f, horizontalSpeed)
            : 0f;

        float dt = Time.deltaTime;
        // Amplitude moves at most 3 per second, so a change from 0 to full swing takes about a
        // third of a second.
        amplitude = Mathf.MoveTowards(amplitude, target, 3f * dt);
        // Phase advances at 7 to 13 radians per second, 10 at a target of 0.5, and is wrapped to
        // 2π so the float stays small.
        phase = Mathf.Repeat(
            phase + Mathf.Lerp(7f, 13f, target) * dt, Mathf.PI * 2f);

        // The bob runs at twice the sway frequency. At full amplitude it peaks at 3 degrees,
        // against 10 degrees of side sway.
        float bobDegrees = 3f * amplitude * Mathf.Sin(2f * phase);
        float swayDegrees = 10f * amplitude * Mathf.Sin(phase);
        transform.localRotation = restRotation
            * Quaternion.Euler(bobDegrees, 0f, swayDegrees);
    }
}
