/*
 * The style of an overlay line; ApOverlay picks its colour from it.
 */
namespace SbgArchipelago.Core
{
    internal enum FeedTone
    {
        Info,
        Hole,
        Item,
        Trap,
        Sent,
        Goal,
        Buff,
        Hint,
    }
}
