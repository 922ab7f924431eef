namespace SbgArchipelago.Ap {
    using Mirror;
    using SbgArchipelago.Core;
    using SbgArchipelago.Ui;
    using UnityEngine;

    // Hands out queued filler items as item-box rolls for the local player, one at a
    // time, as soon as the player can hold one.
    internal static class FillerGrants {
        private const float RETRY_SECONDS = 0.5f;

        private static int pendingGrants;
        private static float nextAttemptTime;

        /// <summary>
        /// Each call queues one grant. Zeroing the retry time makes the next Tick try at once
        /// instead of waiting out a pending delay.
        /// </summary>
        internal static void Enqueue() {
            pendingGrants++;
            nextAttemptTime = 0f;
        }

        // Ticks on the main thread from Plugin and retries every half second while
        // grants are waiting.
        internal static void Tick() {
            if (pendingGrants == 0 || Time.unscaledTime < nextAttemptTime) {
                return;
            }

            // The delay is set before any check, so a failed readiness check or a failed add waits
            // half a second rather than retrying every frame.
            nextAttemptTime = Time.unscaledTime + RETRY_SECONDS;
            if (!TryGetInventoryReadyForItem(out var inventory)) {
                return;
            }

            var granted = SingletonNetworkBehaviour<MatchSetupRules>.Instance.itemSpawnerSettings
                .GetRandomItemFor(GameManager.LocalPlayerInfo);

            // A roll of nothing still uses up the grant; it is not kept for later.
            if (granted == ItemBoxGate.NOTHING) {
                pendingGrants--;
                ApOverlay.Show(
                    "Item Box Pickup: you have no item box items unlocked yet, so it gave nothing.",
                    FeedTone.Item, 6f);
                return;
            }

            // The grant is not taken off the queue here, so it is tried again on a later Tick.
            if (!GameManager.AllItems.TryGetItemData(granted, out var data) ||
                !inventory.ServerTryAddItem(granted, data.MaxUses)) {
                // Inventory filled up between the check and the add; try again shortly.
                Plugin.Log.LogWarning($"[SBG-AP] Could not add {granted} to the inventory; will try again.");
                return;
            }

            pendingGrants--;
            ApOverlay.Show(
                $"Item Box Pickup: you got {data.LocalizedName.GetLocalizedString()}.",
                FeedTone.Item, 6f);
            Plugin.Log.LogInfo($"[SBG-AP] Filler granted {granted}. {pendingGrants} more waiting.");
        }

        // Only the server gives items, and only to a live local player on the driving
        // range or in a hole under way, with space in the inventory.
        private static bool TryGetInventoryReadyForItem(out PlayerInventory inventory) {
            inventory = null;
            var player = GameManager.LocalPlayerInfo;
            if (!NetworkServer.active || player == null || player.Inventory == null) {
                return false;
            }

            // The driving range counts as ready even when no hole is under way.
            if (!SingletonBehaviour<DrivingRangeManager>.HasInstance && !PlayState.IsHoleUnderWay) {
                return false;
            }

            if (!player.Inventory.HasSpaceForItem(out _)) {
                return false;
            }

            inventory = player.Inventory;
            return true;
        }
    }
}
