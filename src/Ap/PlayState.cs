/*
 * What the game is doing right now, as the gates and the trap runner need it: whether a hole of a
 * match is under way (the driving range is not a hole), the local golfer while it is, and whether
 * the local player is alone in the match.
 */
namespace SbgArchipelago.Ap;

internal static class PlayState
{
    /// <summary>The local golfer while a hole is under way, else null.</summary>
    internal static PlayerGolfer GetLocalGolferInPlay()
    {
        if (!IsHoleUnderWay) return null;
        PlayerInfo player = GameManager.LocalPlayerInfo;
        return player != null ? player.AsGolfer : null;
    }

    internal static bool IsHoleUnderWay =>
        SingletonNetworkBehaviour<CourseManager>.HasInstance && !DrivingRangeManager.HasInstance
        && CourseManager.MatchState == MatchState.Ongoing;

    internal static bool IsOnlyPlayerInMatch => CourseManager.PlayerStates.Count <= 1;
}
