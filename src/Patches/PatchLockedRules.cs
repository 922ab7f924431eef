/*
 * Adjusts the value that MatchSetupRules.GetValue returns for five rules, but only while
 * UnlockGate is active. Per rule, the slot settings decide whether the lobby value passes through,
 * is clamped to what received items allow, or is replaced by a fixed value. Swing power and
 * sidespin consult UnlockGate alone. Because this runs as a Harmony postfix, every caller of
 * GetValue sees the adjusted number, and only the returned value is changed.
 */
using HarmonyLib;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;

namespace SbgArchipelago.Patches
{
    /// <summary>
    /// While a seed is connected, combines the lobby's chosen value with the unlock-gated cap for
    /// Swing Power, Wind, Par Time, Player Speed, and Sidespin. With no seed connected,
    /// MatchSetupRules.GetValue runs untouched.
    /// </summary>
    [HarmonyPatch(typeof(MatchSetupRules), nameof(MatchSetupRules.GetValue))]
    internal static class PatchLockedRules
    {
        // Wind option 1 is Low, which RuleLimits allows without a Wind item; a locked wind holds it.
        private const float LOW_WIND = 1f;
        // A locked player speed holds the game's own speed, 100 percent.
        private const float LOCKED_PLAYER_SPEED = 1f;

        /// <summary>
        /// Harmony fills __result with the value GetValue computed, and writing to it replaces the
        /// value every caller receives.
        /// </summary>
        private static void Postfix(MatchSetupRules.Rule rule, ref float __result)
        {
            if (!UnlockGate.IsActive)
            {
                return;
            }

            // Read once here, so every rule below is judged against the same settings object.
            var settings = Plugin.Client.Settings;

            // Rules not listed below fall through with the computed value unchanged.
            switch (rule)
            {
                case MatchSetupRules.Rule.Power:
                    __result = UnlockGate.SwingPowerFor(__result);
                    break;
                case MatchSetupRules.Rule.Wind:
                    __result = WindFor(settings, __result);
                    break;
                case MatchSetupRules.Rule.ParTime:
                    __result = ParTimeFor(settings, __result);
                    break;
                case MatchSetupRules.Rule.Speed:
                    __result = PlayerSpeedFor(settings, __result);
                    break;
                case MatchSetupRules.Rule.Sidespin:
                    __result = SidespinFor(settings, __result);
                    break;
            }
        }

        private static float SidespinFor(SlotSettings settings, float lobbyValue)
        {
            // A locked sidespin reports 1 whatever the lobby picked; once unlocked, the lobby
            // value stands.
            return UnlockGate.IsSidespinLocked ? RulesGate.ON_OPTION : lobbyValue;
        }

        private static float WindFor(SlotSettings settings, float lobbyValue)
        {
            switch (settings.WindMode)
            {
                case RuleMode.Item:
                    // The float is truncated to an int step before clamping, so a lobby value of
                    // 2.7 is treated as step 2.
                    return RuleLimits.ClampWind((int)lobbyValue, UnlockGate.WindSteps);
                case RuleMode.Locked:
                    return LOW_WIND;
                default:
                    return lobbyValue;
            }
        }

        private static float ParTimeFor(SlotSettings settings, float lobbyValue)
        {
            // Off and On override the lobby with 0 and 1; any other mode leaves the choice to the
            // lobby.
            switch (settings.ParTime)
            {
                case ParTimeMode.Off:
                    return RulesGate.OFF_OPTION;
                case ParTimeMode.On:
                    return RulesGate.ON_OPTION;
                default:
                    return lobbyValue;
            }
        }

        private static float PlayerSpeedFor(SlotSettings settings, float lobbyValue)
        {
            switch (settings.PlayerSpeedMode)
            {
                case RuleMode.Item:
                    // The lobby percentage is clamped against the speed cap that received items
                    // have unlocked.
                    return RuleLimits.ClampSpeed(lobbyValue, UnlockGate.PlayerSpeedCapPercent);
                case RuleMode.Locked:
                    return LOCKED_PLAYER_SPEED;
                default:
                    return lobbyValue;
            }
        }
    }
}
