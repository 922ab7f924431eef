/*
 * Scales only the percentage the swing meter displays, as a Harmony prefix that rewrites the
 * argument before SetNormalizedPower runs. With a fraction of 0.6, a full 1.0 label reads as 0.6.
 * When no cap applies, the argument passes through untouched.
 */
using HarmonyLib;
using SbgArchipelago.Ap;

namespace SbgArchipelago.Patches
{
    /// <summary>
    /// Keeps the swing-power meter's percentage label truthful while a power cap is unlocked short of
    /// full, by scaling the label's normalized power by the unlocked cap fraction.
    /// </summary>
    [HarmonyPatch(typeof(SwingPowerBarUi), nameof(SwingPowerBarUi.SetNormalizedPower))]
    internal static class PatchPowerBarLabel
    {
        private static void Prefix(ref float labelNormalizedPower)
        {
            if (UnlockGate.IsPowerCapApplied)
            {
                labelNormalizedPower *= UnlockGate.PowerCapFraction;
            }
        }
    }
}
