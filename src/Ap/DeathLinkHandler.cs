/*
 * Links local eliminations and incoming deaths to Archipelago DeathLink, but only while the slot
 * enables it and the client is connected. A DeathLinkPolicy, built from the two timing constants
 * and fed Unity's unscaled time, decides whether each send or receipt goes ahead. Both paths end
 * the match through the game's own calls.
 */
using SbgArchipelago.Core;
using SbgArchipelago.Ui;

namespace SbgArchipelago.Ap;

/// <summary>
/// Archipelago's DeathLink: a player eliminated here is sent to the multiworld, and a death
/// received from it ends this match.
/// </summary>
internal static class DeathLinkHandler
{
    private const float COOLDOWN_SECONDS = 5f;
    private const float SUPPRESS_SEND_AFTER_RECEIVE_SECONDS = 8f;

    private static readonly SbgArchipelago.Core.DeathLinkPolicy Policy = new(COOLDOWN_SECONDS, SUPPRESS_SEND_AFTER_RECEIVE_SECONDS);

    private static bool IsDeathLinkOn =>
        Plugin.Client.Settings != null
        && Plugin.Client.Settings.DeathLink
        && Plugin.Client.State == ApConnectionState.Connected;

    internal static void OnPlayerEliminated(string playerName, string reasonText)
    {
        if (!IsDeathLinkOn || !Policy.TryAcceptSend(UnityEngine.Time.unscaledTime)) return;

        Plugin.Client.SendDeathLink($"{playerName} {reasonText}");

        // A sent death ends the match through MainThread.Post unless the local player is alone in
        // the match.
        if (!PlayState.IsOnlyPlayerInMatch) MainThread.Post(EndMatch);
    }

    internal static void OnReceived(string source, string cause)
    {
        // A death arriving while no local golfer is in play is logged and dropped before the
        // policy is asked.
        if (!IsDeathLinkOn || PlayState.GetLocalGolferInPlay() == null)
        {
            Plugin.Log.LogInfo($"[SBG-AP] DeathLink from {source} ignored: you are not in the middle of a hole.");
            return;
        }

        if (!Policy.TryAcceptReceived(UnityEngine.Time.unscaledTime)) return;

        // When the cause is empty, the text falls back to "{source} died".
        string shownCause = string.IsNullOrEmpty(cause) ? $"{source} died" : cause;
        Plugin.Log.LogInfo($"[SBG-AP] DeathLink from {source}: {shownCause}. Ending the match.");

        ApOverlay.Show($"DeathLink! {shownCause}. Back to the driving range.", FeedTone.Trap);
        EndMatch();
    }

    /// <summary>The game's own end-of-match path.</summary>
    private static void EndMatch()
    {
        // Closes the setup menu if one exists, unpauses, and then ends the course.
        if (SingletonNetworkBehaviour<MatchSetupMenu>.HasInstance)
        {
            SingletonNetworkBehaviour<MatchSetupMenu>.Instance.SetEnabled(false);
        }

        PauseMenu.Unpause();
        CourseManager.EndCourse();
    }
}
