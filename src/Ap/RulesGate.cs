/*
 * Keeps score-gated match rules within their bounds while the unlock gate is active. Apply runs
 * ApplyLocks under a reentry flag. ApplyLocks first widens the player speed maximum. On the server
 * it then writes back any locked rule whose value lies past its bounded form, and it then disables
 * the matching sliders and dropdowns. Two sets record which controls the gate itself disabled, so
 * only those are re-enabled when a lock lifts. Harmony patches widen the speed limit before
 * Initialize caches it, and they reapply the gate after a wind, power, sidespin or player speed
 * change.
 */
using HarmonyLib;
using Mirror;
using SbgArchipelago.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SbgArchipelago.Ap
{
    /// <summary>
    /// Makes match rules score-gated. Rules an unapplied unlock left locked are reset to their
    /// bounded form whenever the gate is applied, because the consumers of those rules read
    /// them live.
    /// </summary>
    internal static class RulesGate
    {
        private const float FULL_SWING_POWER = 1f;
        private const float PERCENT_PER_UNIT = 100f;
        internal const int OFF_OPTION = 0;
        internal const int ON_OPTION = 1;
        private const int WIND_OPTION_LOCKED = 1;
        private const int LOCKED_PLAYER_SPEED_PERCENT = 100;

        /// <summary>
        /// Holds the controls this class made non-interactable. A control that was already
        /// non-interactable is never added, so the gate never re-enables something it did not
        /// disable.
        /// </summary>
        private static readonly HashSet<Selectable> DisabledByGate = new HashSet<Selectable>();
        private static readonly HashSet<DropdownOption> DropdownsDisabledByGate = new HashSet<DropdownOption>();
        /// <summary>
        /// True while ApplyLocks runs, so a nested Apply reached during that time returns at once
        /// instead of recursing.
        /// </summary>
        private static bool isApplying;

        internal static void Apply(MatchSetupRules rules)
        {
            if (rules == null || isApplying)
            {
                return;
            }
            isApplying = true;
            try
            {
                ApplyLocks(rules);
            }
            finally
            {
                isApplying = false;
            }
        }

        /// <summary>
        /// Reapplies the gate to the current rules instance when HasInstance reports one; otherwise
        /// it does nothing.
        /// </summary>
        internal static void RefreshAll()
        {
            if (SingletonNetworkBehaviour<MatchSetupRules>.HasInstance)
            {
                Apply(SingletonNetworkBehaviour<MatchSetupRules>.Instance);
            }
        }

        private static void ApplyLocks(MatchSetupRules rules)
        {
            // Drops entries whose Unity objects were destroyed, because a destroyed Selectable
            // compares equal to null.
            DisabledByGate.RemoveWhere(selectable => selectable == null);
            // Runs even when the gate is inactive, because WidenPlayerSpeedLimit checks IsActive
            // itself and returns.
            WidenPlayerSpeedLimit(rules);
            bool active = UnlockGate.IsActive;
            // Settings are read only when the gate is active. Every later use sits behind an
            // `active &&` test, so the null is never dereferenced.
            SlotSettings settings = active ? Plugin.Client.Settings : null;
            if (active)
            {
                ResetLockedValues(rules, settings);
            }
            SetSliderLocked(rules.swingPower != null ? rules.swingPower.Slider : null,
                active && settings.RestrictPower);
            SetDropdownLocked(rules.wind, active && settings.WindMode == RuleMode.Locked);
            SetDropdownLocked(rules.maxTimeBasedOnPar, active && settings.ParTime != ParTimeMode.Free);
            SetSliderLocked(rules.playerSpeed != null ? rules.playerSpeed.Slider : null,
                active && settings.PlayerSpeedMode == RuleMode.Locked);
            SetDropdownLocked(rules.overchargeSideSpin, active && UnlockGate.IsSidespinLocked);
        }

        /// <summary>
        /// Widens the player speed slider's maximum to the slot's maximum player speed, before the
        /// slider caches its limits (Initialize).
        /// </summary>
        internal static void WidenPlayerSpeedLimit(MatchSetupRules rules)
        {
            // Only the Item player speed mode widens the slider. Locked pins speed at the fixed
            // percent, and Free leaves the limits alone.
            if (rules.playerSpeed == null || !UnlockGate.IsActive
                || Plugin.Client.Settings.PlayerSpeedMode != RuleMode.Item)
            {
                return;
            }
            // The slot gives a percent and the slider works in units. For example, a
            // MaxPlayerSpeed of 250 gives 2.5, so a slider whose maximum is 2 gets SetLimits(min,
            // 2.5). A maximum already at or above 2.5 is kept, so limits are never narrowed.
            float resolvedMax = Plugin.Client.Settings.MaxPlayerSpeed / PERCENT_PER_UNIT;
            Slider slider = rules.playerSpeed.Slider;
            if (slider.maxValue < resolvedMax)
            {
                rules.playerSpeed.SetLimits(slider.minValue, resolvedMax);
            }
        }

        /// <summary>
        /// On the server, resets every locked rule that holds a value beyond its bounded form.
        /// </summary>
        private static void ResetLockedValues(MatchSetupRules rules, SlotSettings settings)
        {
            // Only the server writes rule values, while clients still get their controls locked by
            // ApplyLocks.
            if (!rules.isServer)
            {
                return;
            }
            // Restricted power is pinned to full swing power. Approximately keeps float noise from
            // causing a rewrite.
            if (settings.RestrictPower && rules.swingPower != null
                && !Mathf.Approximately(rules.swingPower.value, FULL_SWING_POWER))
            {
                rules.swingPower.SetValue(FULL_SWING_POWER);
            }
            ResetWind(rules, settings);
            ResetSidespin(rules);
            ResetParTime(rules, settings);
            ResetPlayerSpeed(rules, settings);
        }

        private static void ResetWind(MatchSetupRules rules, SlotSettings settings)
        {
            if (rules.wind == null || settings.WindMode == RuleMode.Free)
            {
                return;
            }
            // Locked wind is forced to one fixed option. Item clamps the current option through
            // RuleLimits.ClampWind with the unlocked wind step count. A write happens only when
            // the value differs.
            int bounded = settings.WindMode == RuleMode.Locked
                ? WIND_OPTION_LOCKED
                : RuleLimits.ClampWind(rules.wind.value, UnlockGate.WindSteps);
            if (rules.wind.value != bounded)
            {
                rules.wind.SetValue(bounded);
            }
        }

        private static void ResetSidespin(MatchSetupRules rules)
        {
            // While sidespin is locked, overcharge sidespin is held at the on option.
            if (rules.overchargeSideSpin != null && UnlockGate.IsSidespinLocked
                && rules.overchargeSideSpin.value != ON_OPTION)
            {
                rules.overchargeSideSpin.SetValue(ON_OPTION);
            }
        }

        private static void ResetParTime(MatchSetupRules rules, SlotSettings settings)
        {
            if (rules.maxTimeBasedOnPar == null || settings.ParTime == ParTimeMode.Free)
            {
                return;
            }
            // The On mode forces the on option, and any other non-Free mode forces the off option.
            int bounded = settings.ParTime == ParTimeMode.On ? ON_OPTION : OFF_OPTION;
            if (rules.maxTimeBasedOnPar.value != bounded)
            {
                rules.maxTimeBasedOnPar.SetValue(bounded);
            }
        }

        private static void ResetPlayerSpeed(MatchSetupRules rules, SlotSettings settings)
        {
            if (rules.playerSpeed == null || settings.PlayerSpeedMode == RuleMode.Free)
            {
                return;
            }
            // Locked uses a fixed 100 percent, and Item uses the cap earned so far. For example,
            // with a cap of 120 the bound is 1.2, so a value of 1.5 is reset to 1.2 while 0.8 is
            // kept.
            int boundedPercent = settings.PlayerSpeedMode == RuleMode.Locked
                ? LOCKED_PLAYER_SPEED_PERCENT
                : UnlockGate.PlayerSpeedCapPercent;
            float bounded = boundedPercent / PERCENT_PER_UNIT;
            // The Epsilon tolerance means Item mode lowers only values above the bound. Locked mode
            // always writes the bound, even when the value already equals it.
            if (rules.playerSpeed.value > bounded + Mathf.Epsilon
                || settings.PlayerSpeedMode == RuleMode.Locked)
            {
                rules.playerSpeed.SetValue(bounded);
            }
        }

        private static void SetSliderLocked(Selectable selectable, bool locked)
        {
            if (selectable == null)
            {
                return;
            }
            // Only an interactable control gets disabled and recorded. Unlocking re-enables it
            // only when Remove finds it in the set.
            if (locked && selectable.interactable)
            {
                selectable.interactable = false;
                DisabledByGate.Add(selectable);
            }
            else if (!locked && DisabledByGate.Remove(selectable))
            {
                selectable.interactable = true;
            }
        }

        /// <summary>
        /// Uses the same bookkeeping as SetSliderLocked, kept in a separate set for dropdown
        /// options.
        /// </summary>
        private static void SetDropdownLocked(DropdownOption dropdown, bool locked)
        {
            if (dropdown == null)
            {
                return;
            }
            if (locked && dropdown.Interactable)
            {
                dropdown.Interactable = false;
                DropdownsDisabledByGate.Add(dropdown);
            }
            else if (!locked && DropdownsDisabledByGate.Remove(dropdown))
            {
                dropdown.Interactable = true;
            }
        }
    }

    // The slider's widened maximum must already be in place when Initialize caches it.
    [HarmonyPatch(typeof(MatchSetupRules), "Initialize")]
    internal static class PatchRulesInitializeLimits
    {
        private static void Prefix(MatchSetupRules __instance)
        {
            RulesGate.WidenPlayerSpeedLimit(__instance);
        }
    }

    [HarmonyPatch(typeof(MatchSetupRules), "SetValue",
        new[] { typeof(MatchSetupRules.Rule), typeof(float) })]
    internal static class PatchRuleChanged
    {
        // Only these four rules trigger a reapply, and only while the gate is active.
        private static void Postfix(MatchSetupRules __instance, MatchSetupRules.Rule rule)
        {
            if ((rule == MatchSetupRules.Rule.Wind || rule == MatchSetupRules.Rule.Power
                    || rule == MatchSetupRules.Rule.Sidespin || rule == MatchSetupRules.Rule.Speed)
                && UnlockGate.IsActive)
            {
                RulesGate.Apply(__instance);
            }
        }
    }
}
