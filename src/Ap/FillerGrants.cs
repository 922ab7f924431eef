/*
 * Queues received items and hands them out one at a time from Tick, which makes at most one
 * attempt every half second of unscaled time. A grant goes ahead only on the server, with the
 * local player's inventory present, a hole under way and a free slot. A failed add leaves the item
 * at the head of the queue so it is tried again. Names that do not parse to an ItemType are queued
 * as null and become a random item from the match's spawner settings when granted.
 */
using System.Collections.Generic;
using Mirror;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Ap;

/// <summary>
/// Grants received items straight into the local player's inventory, retrying until a hole is
/// under way and there is room. An item that names no known item type grants a random one from
/// the match's item box settings.
/// </summary>
internal static class FillerGrants
{
    internal static void Enqueue(string itemName)
    {
        ItemType? type = System.Enum.TryParse(ItemNames.ConsumableType(itemName), out ItemType parsed)
            ? parsed
            : null;

        Pending.Enqueue(type);
        // Re-arm the next retry's time so a freshly queued grant is checked right away.
        nextAttemptTime = 0f;
    }

    private static readonly Queue<ItemType?> Pending = new();
    private const float RETRY_SECONDS = 0.5f;
    private static float nextAttemptTime;

    internal static void Tick()
    {
        // Tick must be called repeatedly; between attempts it returns at once.
        if (Pending.Count == 0 || UnityEngine.Time.unscaledTime < nextAttemptTime) return;
        // The next time is set before the readiness check, so an unready player is polled only
        // every 0.5 seconds.
        nextAttemptTime = UnityEngine.Time.unscaledTime + RETRY_SECONDS;

        if (!TryGetInventoryReadyForItem(out PlayerInventory inventory)) return;

        // Peek rather than Dequeue keeps the item queued until the add succeeds.
        ItemType? queued = Pending.Peek();
        // The random item is rolled on every attempt, so a retry can roll a different type.
        ItemType itemType = queued.HasValue
            ? queued.Value
            : SingletonNetworkBehaviour<MatchSetupRules>.Instance.itemSpawnerSettings
                .GetRandomItemFor(GameManager.LocalPlayerInfo);

        // A roll of NONE is dropped rather than retried.
        if (itemType == ItemType.NONE)
        {
            Pending.Dequeue();
            ApOverlay.Show("Item Box Pickup: you have no item box items unlocked yet, so it gave nothing.", FeedTone.Item);
            return;
        }

        if (!GameManager.AllItems.TryGetItemData(itemType, out ItemData itemData)
            || !inventory.ServerTryAddItem(itemType, itemData.MaxUses))
        {
            Plugin.Log.LogWarning($"[SBG-AP] Could not add {itemType} to the inventory; will try again.");
            return;
        }

        Pending.Dequeue();
        ApOverlay.Show("You got " + itemData.LocalizedName.GetLocalizedString() + ".", FeedTone.Item);
        Plugin.Log.LogInfo($"[SBG-AP] Filler granted {itemType}. {Pending.Count} more waiting.");
    }

    private static bool TryGetInventoryReadyForItem(out PlayerInventory inventory)
    {
        inventory = null;

        PlayerInfo localPlayer = GameManager.LocalPlayerInfo;
        if (!NetworkServer.active || localPlayer == null || localPlayer.Inventory == null) return false;
        if (!PlayState.IsHoleUnderWay || !localPlayer.Inventory.HasSpaceForItem(out _)) return false;

        inventory = localPlayer.Inventory;
        return true;
    }
}
