/*
 * The tracker's pages and the kinds of row they hold.
 */
namespace SbgArchipelago.Ap;

internal enum TrackerView
{
    Overview,
    Holes,
    Hints,
}

internal enum TrackerRowKind
{
    Info,
    Header,
    Progress,
}
