using HarmonyLib;
using SbgArchipelago.Ap;

namespace SbgArchipelago.Patches;

/// <summary>
/// Swaps in the item pool chosen in the slot settings when you are the only player of
/// a hole that is under way. Every other match keeps the normal item pool.
/// </summary>
[HarmonyPatch(typeof(ItemSpawnerSettings), nameof(ItemSpawnerSettings.GetItemPoolFor))]
internal static class PatchSoloItemPool
{
    private static void Postfix(ItemSpawnerSettings __instance, ref ItemPool __result)
    {
        if (!UnlockGate.IsActive || !PlayState.IsHoleUnderWay || !PlayState.IsOnlyPlayerInMatch)
            return;

        var pools = __instance.ItemPools;
        int poolSetting = Plugin.Client.Settings.SoloItemPool;
        // The setting is 1-based. A setting of 3 with five pools gives index 2. A setting of 1 or
        // below gives index 0, which leaves the pool unchanged.
        int index = UnityEngine.Mathf.Clamp(poolSetting, 1, pools.Count) - 1;

        // Only the first pool is replaced, and only when the setting picks a later one.
        if (pools.Count > 0 && __result == pools[0].pool && index > 0)
            __result = pools[index].pool;
    }
}
