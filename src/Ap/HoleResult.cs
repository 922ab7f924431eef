/*
 * Immutable description of a finished hole, passed to HoleCompletion.Handle. IsDrivingRange picks
 * the driving-range path; otherwise the index, strokes, par and the two style flags choose the
 * checks.
 */
namespace SbgArchipelago.Ap;

/// <summary>How a finished hole went, as <see cref="HoleCompletion"/> reads it.</summary>
internal readonly struct HoleResult
{
    internal HoleResult(bool isDrivingRange, int holeGlobalIndex, int strokes, int par, bool isSpeedrun, bool isChipIn)
    {
        IsDrivingRange = isDrivingRange;
        HoleGlobalIndex = holeGlobalIndex;
        Strokes = strokes;
        Par = par;
        IsSpeedrun = isSpeedrun;
        IsChipIn = isChipIn;
    }

    internal bool IsDrivingRange { get; }

    /// <summary>
    /// Compared against the bounds of the per-hole lists in SlotSettings, such as HolePars.
    /// </summary>
    internal int HoleGlobalIndex { get; }

    internal int Strokes { get; }

    internal int Par { get; }

    internal bool IsSpeedrun { get; }

    internal bool IsChipIn { get; }
}
