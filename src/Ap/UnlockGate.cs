/*
 * The one place that answers what the player may do under the loaded seed: which aim angles, how
 * much swing power, whether jump and dive work, and how far the gated match rules may go. It is
 * active only while a seed's settings are loaded and restrictions are on. The config's
 * EnforceUnlocks turns restrictions on or off; apEnforce overrides it for this session only. A
 * play-test profile replaces the received angles, free aim and power cap while it is set. The
 * Power Surge buff lifts the power cap, and the Angle Lock and Walking Only traps take effect here.
 */
using SbgArchipelago.Core;
using SbgArchipelago.Traps;

namespace SbgArchipelago.Ap;

internal static class UnlockGate
{
    private const int FULL_POWER_PERCENT = 100;

    // Null until apEnforce is used; the config file is never written by it.
    private static bool? enabledForSession;

    internal static bool IsEnabled => enabledForSession ?? Plugin.EnforceUnlocks.Value;

    internal static void SetEnabledForSession(bool enabled) => enabledForSession = enabled;

    internal static bool IsActive => Plugin.Client.Settings != null && IsEnabled;

    /// <summary>Set by apTest; null means the received unlocks apply.</summary>
    internal static TestProfile TestProfile { get; set; }

    internal static int PowerCapPercent
    {
        get
        {
            if (TrapState.IsPowerSurge) return FULL_POWER_PERCENT;
            if (TestProfile != null) return TestProfile.PowerCapPercent;
            SlotSettings settings = Plugin.Client.Settings;
            return Plugin.Client.Unlocks.PowerCapPercent(settings.StartingPowerCap, settings.PowerCapIncrement);
        }
    }

    internal static float PowerCapFraction => PowerScale.Fraction(PowerCapPercent);

    /// <summary>An unrestricted seed leaves power alone unless a play-test sets a cap.</summary>
    internal static bool IsPowerCapApplied =>
        IsActive && (TestProfile != null || Plugin.Client.Settings.RestrictPower);

    internal static float SwingPowerFor(float lobbyValue) =>
        IsPowerCapApplied ? lobbyValue * PowerCapFraction : lobbyValue;

    /// <summary>The pitch the aim may take when the player asks for <paramref name="requested"/>.</summary>
    internal static float AllowedPitch(float requested, float current)
    {
        // The Angle Lock trap holds the pitch whatever is unlocked.
        if (TrapState.IsAngleLocked) return TrapState.LockedAngle;
        if (TestProfile != null)
            return TestProfile.HasFreeAim ? requested : AngleSnap.Snap(requested, current, TestProfile.Angles);

        UnlockState unlocks = Plugin.Client.Unlocks;
        if (!Plugin.Client.Settings.RestrictAngles || unlocks.HasFreeAim) return requested;
        return AngleSnap.Snap(requested, current, unlocks.UnlockedAngles());
    }

    internal static bool IsJumpAllowed =>
        Plugin.Client.Settings.JumpMode == JumpMode.Allowed || Plugin.Client.Unlocks.HasJump;

    /// <summary>Walking Only takes the dive away too, whatever is unlocked.</summary>
    internal static bool IsDiveAllowed =>
        !TrapState.IsWalkingOnly
        && (Plugin.Client.Settings.DiveMode == DiveMode.Allowed || Plugin.Client.Unlocks.HasDive);

    /// <summary>Sidespin is held on while its rule is locked, or until Overcharge Control arrives.</summary>
    internal static bool IsSidespinLocked
    {
        get
        {
            if (!IsActive) return false;
            switch (Plugin.Client.Settings.SidespinMode)
            {
                case RuleMode.Locked: return true;
                case RuleMode.Item: return !Plugin.Client.Unlocks.HasOvercharge;
                default: return false;
            }
        }
    }

    internal static int WindSteps => Plugin.Client.Unlocks.WindSteps;

    internal static int PlayerSpeedCapPercent
    {
        get
        {
            SlotSettings settings = Plugin.Client.Settings;
            return RuleLimits.SpeedCapPercent(Plugin.Client.Unlocks.PlayerSpeedSteps,
                settings.PlayerSpeedIncrement, settings.MaxPlayerSpeed);
        }
    }
}
