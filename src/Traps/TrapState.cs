using System.Collections.Generic;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Traps
{
    /// <summary>
    /// The duration traps as one timer each, read by the Harmony patches while they are running.
    /// Nothing here touches a networked field, so it holds for your own screen only - and clears
    /// itself as soon as no hole is under way.
    /// </summary>
    internal static class TrapState
    {
        // With free aim the locked pitch is a multiple of this step, up to the highest angle.
        private const float FREE_AIM_LOCK_STEP = 5f;
        private const float MAX_AIM_ANGLE = 60f;

        /// <summary>
        /// Each timer holds an unscaledTime end point, so game time scaling does not stretch it; 0
        /// means not running.
        /// </summary>
        private static float walkingOnlyUntil;
        private static float angleLockUntil;
        private static float lockedAngle;
        private static float inverseControlsUntil;
        private static float invertedMouseUntil;
        private static float flippedMeterUntil;
        private static float powerSurgeUntil;

        internal static bool IsWalkingOnly => Time.unscaledTime < walkingOnlyUntil;
        internal static bool IsAngleLocked => Time.unscaledTime < angleLockUntil;
        internal static float LockedAngle => lockedAngle;
        internal static bool IsInverseControls => Time.unscaledTime < inverseControlsUntil;
        internal static bool IsInvertedMouse => Time.unscaledTime < invertedMouseUntil;
        internal static bool IsFlippedMeter => Time.unscaledTime < flippedMeterUntil;
        internal static bool IsPowerSurge => Time.unscaledTime < powerSurgeUntil;

        /// <summary>
        /// Starting again replaces the end time rather than adding to it. A 10 s trap at t=100 that
        /// was due to end at 105 now ends at 110.
        /// </summary>
        internal static void StartWalkingOnly(float seconds)
        {
            walkingOnlyUntil = Time.unscaledTime + seconds;
        }

        internal static void StartInverseControls(float seconds) => inverseControlsUntil = Time.unscaledTime + seconds;
        internal static void StartInvertedMouse(float seconds) => invertedMouseUntil = Time.unscaledTime + seconds;
        internal static void StartFlippedMeter(float seconds) => flippedMeterUntil = Time.unscaledTime + seconds;
        internal static void StartPowerSurge(float seconds) => powerSurgeUntil = Time.unscaledTime + seconds;

        /// <returns>The pitch that was locked, so the caller can pin the current swing to it.</returns>
        internal static float StartAngleLock(float seconds, IReadOnlyList<int> usableAngles, bool hasFreeAim)
        {
            // Free aim picks a random step of the bar; otherwise a random unlocked angle is used.
            lockedAngle = hasFreeAim
                ? UnityEngine.Random.Range(0, (int)(MAX_AIM_ANGLE / FREE_AIM_LOCK_STEP) + 1) * FREE_AIM_LOCK_STEP
                : (usableAngles.Count == 0 ? 0f : usableAngles[UnityEngine.Random.Range(0, usableAngles.Count)]);
            angleLockUntil = Time.unscaledTime + seconds;
            return lockedAngle;
        }

        internal static void Tick()
        {
            bool anyActive = IsWalkingOnly || IsAngleLocked || IsInverseControls || IsInvertedMouse || IsFlippedMeter || IsPowerSurge;
            // Between holes every timer is cleared, so no effect carries over into the next one.
            if (anyActive && !PlayState.IsHoleUnderWay)
                EndAll();

            // This runs every tick, so the bar turns upright again once the timer lapses.
            ApplyMeterFlip();

            if (IsInverseControls)
            {
                // While controls are inverted, the walk toggle follows the jump key. SetWalkHeld
                // still forces walking if Walking Only is also running.
                SetWalkHeld(InverseControlsInput.IsJumpKeyHeld());
                return;
            }

            if (IsWalkingOnly)
                SetWalkHeld(true);
        }

        private static void EndAll()
        {
            walkingOnlyUntil = 0f;
            angleLockUntil = 0f;
            inverseControlsUntil = 0f;
            invertedMouseUntil = 0f;
            flippedMeterUntil = 0f;
            powerSurgeUntil = 0f;
        }

        private static void SetWalkHeld(bool held)
        {
            PlayerInfo player = GameManager.LocalPlayerInfo;
            if (player != null && player.Input != null)
                player.Input.IsHoldingWalk = held || IsWalkingOnly;
        }

        /// <summary>The meter is flipped rather than inverted, so which strength is the sweet spot stays put.</summary>
        private static void ApplyMeterFlip()
        {
            if (!SingletonBehaviour<SwingPowerBarUi>.HasInstance)
                return;

            Transform bar = SingletonBehaviour<SwingPowerBarUi>.Instance.transform;
            Vector3 scale = bar.localScale;
            // Only the sign changes and the magnitude is kept. The comparison avoids rewriting the
            // scale every frame.
            float vertical = Mathf.Abs(scale.y) * (IsFlippedMeter ? -1f : 1f);
            if (!Mathf.Approximately(scale.y, vertical))
                bar.localScale = new Vector3(scale.x, vertical, scale.z);
        }
    }
}
