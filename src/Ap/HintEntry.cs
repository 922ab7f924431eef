/*
 * Immutable hint record whose six values, the location's checked state included, are all fixed in
 * the constructor.
 */
namespace SbgArchipelago.Ap;

/// <summary>
/// One hint: which item sits at which location, who finds it and who receives it.
/// </summary>
internal sealed class HintEntry
{
    internal HintEntry(string itemName, string locationName, string findingPlayer, string receivingPlayer, string entrance, bool isFound)
    {
        ItemName = itemName;
        LocationName = locationName;
        FindingPlayer = findingPlayer;
        ReceivingPlayer = receivingPlayer;
        Entrance = entrance;
        IsFound = isFound;
    }

    internal string ItemName { get; }

    internal string LocationName { get; }

    internal string FindingPlayer { get; }

    internal string ReceivingPlayer { get; }

    internal string Entrance { get; }

    /// <summary>Whether the location has already been checked.</summary>
    internal bool IsFound { get; }
}
