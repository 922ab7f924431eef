/*
 * Turns each trap or buff kind into one action on the given golfer or on the match, and reports
 * whether it took hold. TrapRunner calls Apply for the next pending trap; a false result sends the
 * trap back to its queue to be tried again later. Some effects act at once through game calls,
 * such as freezing, spawning mines or editing stroke counts. Timed effects only start a TrapState
 * timer, with lengths taken from the slot settings. Butterfingers alone is kept here, as a flag
 * the swing-release patch spends.
 */
using System;
using Mirror;
using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Traps
{
    /// <summary>
    /// Carries out each trap and buff through the game's own actions. Timed effects take their
    /// length from the slot settings.
    /// </summary>
    internal static class TrapEffects
    {
        /// <summary>
        /// Ten mines spaced evenly on a ring of radius 4.5, raised 1.5 above the golfer's position.
        /// </summary>
        private const int MINE_COUNT = 10;
        private const float MINE_RING_RADIUS = 4.5f;
        private const float MINE_SPAWN_HEIGHT = 1.5f;

        /// <summary>
        /// Set by ArmButterfingers and cleared by PatchButterfingers when it forces a fumble;
        /// nothing in TrapState.EndAll resets it, so it carries over between holes until a swing
        /// uses it.
        /// </summary>
        internal static bool ButterfingersArmed;

        /// <returns>False if there is nothing for this effect to act on right now, so the trap waits your turn.</returns>
        internal static bool Apply(TrapKind kind, PlayerGolfer golfer)
        {
            // An unhandled kind throws instead of returning false, since false would requeue a
            // trap that could never succeed.
            switch (kind)
            {
                case TrapKind.IceBlock:
                    return FreezePlayer(golfer);
                case TrapKind.PenaltyStroke:
                    return AddPenaltyStroke(golfer);
                case TrapKind.BallReset:
                    return ResetBall(golfer);
                case TrapKind.Butterfingers:
                    return ArmButterfingers();
                case TrapKind.MineField:
                    return SpawnMineField(golfer);
                case TrapKind.HighWind:
                    return RaiseWind();
                case TrapKind.Flashbang:
                    return Flash(golfer);
                case TrapKind.WalkingOnly:
                    return StartWalkingOnly();
                case TrapKind.Pickpocket:
                    return TakeEveryItem(golfer);
                case TrapKind.AngleLock:
                    return LockAngle(golfer);
                case TrapKind.InverseControls:
                    // Start runs an effect that has no failure case here and always reports
                    // success.
                    return Start(() => TrapState.StartInverseControls(ControlSeconds));
                case TrapKind.InvertedMouse:
                    return Start(() => TrapState.StartInvertedMouse(ControlSeconds));
                case TrapKind.FlippedMeter:
                    return Start(() => TrapState.StartFlippedMeter(ControlSeconds));
                case TrapKind.Mulligan:
                    return GiveBackStroke(golfer);
                case TrapKind.SpeedBoost:
                    return Start(golfer.PlayerInfo.Movement.InformOfPerfectShotAtTeeOff);
                case TrapKind.MagnetShield:
                    return Start(() => golfer.PlayerInfo.LocalPlayerActivateElectromagnetShield(ItemUseId.Invalid));
                case TrapKind.PowerSurge:
                    return Start(() => TrapState.StartPowerSurge(Plugin.Client.Settings.PowerSurgeSeconds));
                case TrapKind.GiantBurger:
                    return Start(() => golfer.PlayerInfo.LocalPlayerActivateJumboBurgerGiantForm(ItemUseId.Invalid));
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "No effect is written for this trap.");
            }
        }

        private static bool FreezePlayer(PlayerGolfer golfer)
        {
            Hittable hittable = golfer.PlayerInfo.AsHittable;
            // Hits the player's own hittable with the ice item. Success is judged afterwards from
            // FrozenState, so a hit that leaves the player unfrozen returns false and is retried.
            hittable.HitWithItem(ItemType.IceSolidifier, ItemUseId.Invalid, Vector3.zero, Vector3.up, Vector3.zero,
                0f, null, applyTransformAdjustments: false, applyStatusEffect: false, anySlotIsBeingUsed: true,
                predictedTime: NetworkTime.predictedTime, seed: 0);
            return hittable.FrozenState != Hittable.FrozenStateKind.Unfrozen;
        }

        private static bool AddPenaltyStroke(PlayerGolfer golfer)
        {
            // Always counts as applied; the penalty goes through the course manager's own call.
            CourseManager.AddPenaltyStroke(golfer, false);
            return true;
        }

        /// <summary>Back to where the last stroke was played, which is how the course recovers a ball it has lost.</summary>
        private static bool ResetBall(PlayerGolfer golfer)
        {
            GolfBall ball = golfer.OwnBall;
            // With no ball yet, for example before tee-off, the trap waits instead of failing for
            // good.
            if (ball == null)
                return false;

            Vector3 lastStroke = ball.ServerLastStrokePosition;
            // Lets the game treat the move as a teleport rather than as movement.
            ball.AsEntity.InformWillTeleport();
            Rigidbody body = ball.AsEntity.Rigidbody;
            // Velocities are cleared so the ball rests at the last stroke position instead of
            // carrying its old motion. Both the rigidbody and the transform are moved so the
            // physics body and the object agree at once.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.position = lastStroke;
            ball.transform.position = lastStroke;
            ball.AsEntity.InformTeleported();
            return true;
        }

        private static bool ArmButterfingers()
        {
            ButterfingersArmed = true;
            return true;
        }

        /// <summary>
        /// A ring of real landmines around whoever was struck.
        /// </summary>
        private static bool SpawnMineField(PlayerGolfer golfer)
        {
            PlayerInventory inventory = golfer.PlayerInfo.Inventory;
            // No inventory means nothing to pass as the spawner, so the trap waits.
            if (inventory == null)
                return false;

            Vector3 centre = golfer.transform.position + Vector3.up * MINE_SPAWN_HEIGHT;
            for (int i = 0; i < MINE_COUNT; i++)
            {
                // Mine i sits at angle i × 36°. Mine 0 lands 4.5 along +x, and mine 1 at about
                // (3.64, 0, 2.65) from the centre, all 1.5 above the golfer.
                float angle = i * (Mathf.PI * 2f / MINE_COUNT);
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * MINE_RING_RADIUS;
                CourseManager.ServerSpawnLandmine(centre + offset, Quaternion.identity,
                    Vector3.zero, Vector3.zero, LandmineArmType.ArmingPad, ItemUseId.Invalid, inventory);
            }
            return true;
        }

        private static bool RaiseWind()
        {
            // With no wind manager in the scene there is nothing to raise, so the trap waits.
            if (!SingletonNetworkBehaviour<WindManager>.HasInstance)
                return false;

            // Writes the networked wind speed straight to the highest possible value.
            SingletonNetworkBehaviour<WindManager>.Instance.NetworkcurrentWindSpeed = WindManager.MaxPossibleWindSpeed;
            return true;
        }

        private static float ControlSeconds => Plugin.Client.Settings.ControlTrapSeconds;

        private static bool Start(Action effect)
        {
            effect();
            return true;
        }

        private static bool GiveBackStroke(PlayerGolfer golfer)
        {
            CourseManager courseManager = SingletonNetworkBehaviour<CourseManager>.Instance;
            // The golfer's entry is found by its connection; no entry means no strokes to give
            // back.
            if (!courseManager.TryGetPlayerStateIndex(golfer.connectionToClient, out int index))
                return false;

            CourseManager.PlayerState state = courseManager.playerStates[index];
            // A player with no strokes yet this match gets nothing, which keeps the count from
            // going below zero; the buff waits for a stroke instead.
            if (state.matchStrokes <= 0)
                return false;

            // Match and course counts both drop by one, and the edited state is stored back at the
            // same index.
            state.matchStrokes--;
            state.courseStrokes--;
            courseManager.playerStates[index] = state;
            return true;
        }

        private static bool StartWalkingOnly()
        {
            TrapState.StartWalkingOnly(Plugin.Client.Settings.WalkingOnlyTrapSeconds);
            return true;
        }

        private static bool TakeEveryItem(PlayerGolfer golfer)
        {
            PlayerInventory inventory = golfer.PlayerInfo.Inventory;
            if (inventory == null)
                return false;

            // Removes every non-empty slot in place, flagged as neither use nor a throw; an
            // inventory that is already empty still counts as applied.
            for (int slot = 0; slot < inventory.slots.Count; slot++)
                if (inventory.slots[slot].itemType != ItemType.Empty)
                    inventory.RemoveItemAt(slot, removedDueToUse: false, removedDueToThrownItem: false);
            return true;
        }

        private static bool LockAngle(PlayerGolfer golfer)
        {
            UnlockState unlocks = Plugin.Client.Unlocks;
            // TrapState picks the pitch from the unlocked angles, or from the whole free-aim range
            // if free aim is unlocked. SetPitch then moves the current swing to it straight away,
            // since the timer alone only governs what follows.
            float locked = TrapState.StartAngleLock(
                Plugin.Client.Settings.AngleLockTrapSeconds,
                unlocks.UnlockedAngles(),
                unlocks.HasFreeAim);
            golfer.SetPitch(locked);
            return true;
        }

        private static bool Flash(PlayerGolfer golfer)
        {
            // Runs the flash-camera hit handler on this client with 0 as its argument.
            golfer.PlayerInfo.UserCode_RpcInformOfFlashCameraHit__Single(0f);
            return true;
        }
    }
}
