/*
 * Refuses item box pickups on holes whose box-lock item has not been received yet. LockingItemHere
 * works out the current hole's locking item from the slot settings and the client's unlocks. The
 * Harmony prefix uses it to cancel ItemSpawner's trigger entry and show an overlay message.
 */
using HarmonyLib;
using UnityEngine;
using SbgArchipelago.Core;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Ap;

/// <summary>
/// Enforces <see cref="BoxLockMode"/> on item boxes.
///
/// Entering a box's trigger is refused before its pickup starts, with a readable explanation.
/// </summary>
internal static class BoxLockGate
{
    private const float MESSAGE_SECONDS = 4f;

    /// <summary>The locking item if the item boxes of the current hole are locked, otherwise null.</summary>
    internal static string LockingItemHere()
    {
        // When the unlock gate is off or no hole is under way, nothing is locked.
        if (!UnlockGate.IsActive || !PlayState.IsHoleUnderWay) return null;

        SlotSettings settings = Plugin.Client.Settings;
        int hole = CourseManager.CurrentHoleGlobalIndex;

        // A hole index outside HoleBoxItems, such as -1, counts as unlocked rather than throwing.
        if (settings.BoxLockMode == BoxLockMode.AllUnlocked
            || hole < 0 || hole >= settings.HoleBoxItems.Count) return null;

        string item = settings.HoleBoxItems[hole];

        // An empty entry means the hole has no lock item.
        return !string.IsNullOrEmpty(item) && !Plugin.Client.Unlocks.IsBoxLockUnlocked(item) ? item : null;
    }

    internal static void ExplainLock(string item) =>
        ApOverlay.Show($"Item boxes here are locked. Find \"{item}\" to use them.", FeedTone.Info, MESSAGE_SECONDS);
}

/// <summary>
/// Refuses an item box's trigger while the hole's box-lock item has not been found.
/// </summary>
[HarmonyPatch(typeof(ItemSpawner), "OnTriggerEnter")]
internal static class PatchItemBoxLock
{
    private static bool Prefix(Collider other)
    {
        string locking = BoxLockGate.LockingItemHere();
        if (locking == null) return true;

        BoxLockGate.ExplainLock(locking);
        // Returning false from a Harmony prefix skips the original OnTriggerEnter, so the pickup
        // never starts; the message repeats on every trigger entry while the box stays locked.
        return false;
    }
}
