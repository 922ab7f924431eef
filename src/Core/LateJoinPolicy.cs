namespace SbgArchipelago.Core
{
    /// <summary>
    /// What to do with an AP server's received-items backlog on connect.
    /// </summary>
    internal static class LateJoinPolicy
    {
        /// <summary>
        /// The backlog is skipped only when there is no save for this seed and slot but locations
        /// have already been checked.
        /// </summary>
        internal static bool ShouldSkipBacklog(bool hasSaveForThisSeedAndSlot, int locationsAlreadyChecked)
        {
            // A save for this seed and slot always replays the backlog, and so does a slot with
            // nothing checked yet.
            return hasSaveForThisSeedAndSlot == false && locationsAlreadyChecked > 0;
        }
    }
}
