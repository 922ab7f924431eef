namespace SbgArchipelago.Ap {
    using SbgArchipelago.Core;
    using SbgArchipelago.Ui;
    using UnityEngine;

    // Glue between the game and DeathLink: sends our own elimination and respawns a
    // golfer we were told just died. The timing policy lives in DeathLinkPolicy.
    internal static class DeathLinkHandler {
        private const float COOLDOWN_SECONDS = 5f;
        private const float SUPPRESS_SEND_AFTER_RECEIVE_SECONDS = 8f;

        private const RespawnTarget RESPAWN_TARGET = RespawnTarget.GolfBall;

        private static readonly DeathLinkPolicy Policy =
            new DeathLinkPolicy(COOLDOWN_SECONDS, SUPPRESS_SEND_AFTER_RECEIVE_SECONDS);

        // Sends this player's elimination when DeathLink is on and the policy allows it.
        internal static void OnLocalPlayerEliminated(string reasonText) {
            var settings = Plugin.Client.Settings;
            if (settings is not { DeathLink: true }) {
                return;
            }

            // Unscaled time, so pausing or a changed time scale does not stretch the cooldown.
            if (!Policy.TryAcceptSend(Time.unscaledTime)) {
                return;
            }

            // Sent as "<slot name> <reason text>".
            Plugin.Client.SendDeathLink($"{Plugin.Client.OwnSlotName} {reasonText}");
        }

        // Called when a DeathLink arrives. Only a golfer in the middle of a hole is
        // respawned, and the policy keeps our own death out.
        internal static void OnReceived(string source, string cause) {
            // A DeathLink that arrives outside a hole is dropped before the policy ever sees it.
            var golfer = PlayState.GetLocalGolferInPlay();
            if (golfer == null) {
                Plugin.Log.LogInfo(
                    $"[SBG-AP] DeathLink from {source} ignored: you are not in the middle of a hole.");
                return;
            }

            if (!Policy.TryAcceptReceived(Time.unscaledTime, source, Plugin.Client.OwnSlotName)) {
                return;
            }

            var respawning = golfer.PlayerInfo.Movement.TryBeginRespawn(
                ballFlewOut: false,
                RESPAWN_TARGET,
                showText: true);

            // An empty or null cause falls back to "<source> died".
            var description = string.IsNullOrEmpty(cause) ? $"{source} died" : cause;
            Plugin.Log.LogInfo($"[SBG-AP] DeathLink from {source}: {description} (respawn started: {respawning}).");
            ApOverlay.Show($"DeathLink! {description}", FeedTone.Trap, 6f);
        }
    }
}
