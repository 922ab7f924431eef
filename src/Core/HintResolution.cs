using System.Collections.Generic;

namespace SbgArchipelago.Core;

/// <summary>
/// What a client knows about the game being hinted for: the hole-access items in its seed,
/// its seed's courses, and whether the seed unlocks whole courses.
/// </summary>
internal sealed class HintContext
{
    internal HintContext(
        IReadOnlyList<string> holeAccessItems,
        IReadOnlyList<string> courses,
        bool unlocksWholeCourses)
    {
        // Null lists become empty lists, so readers never need a null check.
        HoleAccessItems = holeAccessItems ?? new List<string>();
        Courses = courses ?? new List<string>();
        UnlocksWholeCourses = unlocksWholeCourses;
    }

    internal IReadOnlyList<string> HoleAccessItems { get; }
    internal IReadOnlyList<string> Courses { get; }
    internal bool UnlocksWholeCourses { get; }
}

/// <summary>
/// What a hint argument meant: one item name to look for, several to choose between,
/// or nothing.
/// </summary>
internal readonly struct HintResolution
{
    /// <summary>
    /// The factories set at most one of the two fields. Nothing leaves both null.
    /// </summary>
    private HintResolution(string itemName, IReadOnlyList<string> choices)
    {
        ItemName = itemName;
        Choices = choices;
    }

    /// <summary>The item to look for; null when nothing was resolved.</summary>
    internal string ItemName { get; }

    /// <summary>The names that matched, when the argument was ambiguous; null otherwise.</summary>
    internal IReadOnlyList<string> Choices { get; }

    internal bool IsResolved => ItemName != null;
    /// <summary>
    /// A single choice is not ambiguous. Several with one name is neither resolved nor ambiguous.
    /// </summary>
    internal bool IsAmbiguous => ItemName == null && Choices != null && Choices.Count > 1;

    internal static HintResolution Found(string itemName) => new HintResolution(itemName, null);
    internal static HintResolution Several(IReadOnlyList<string> choices) => new HintResolution(null, choices);
    internal static HintResolution Nothing => new HintResolution(null, null);
}
