/*
 * Holds one immutable row of the tracker's task list, with its kind, text and progress counts.
 */
namespace SbgArchipelago.Ap
{
    /// <summary>One row of the tracker's task list.</summary>
    internal sealed class TrackerRow
    {
        internal TrackerRow(TrackerRowKind kind, string title, string detail, int current, int required)
        {
            Kind = kind;
            Title = title;
            Detail = detail;
            Current = current;
            Required = required;
        }

        internal TrackerRowKind Kind { get; }
        internal string Title { get; }
        internal string Detail { get; }
        internal int Current { get; }
        internal int Required { get; }
        /// <summary>
        /// Current 3 of Required 3 is done. Required 0 or a non-progress kind never counts as done.
        /// </summary>
        internal bool IsDone => Kind == TrackerRowKind.Progress && Required > 0 && Current >= Required;
    }
}
