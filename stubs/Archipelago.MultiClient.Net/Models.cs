// Stand-in for Archipelago.MultiClient.Net's item, player and hint models and its items-handling flags,
// written from what the mod calls.
using System;

namespace Archipelago.MultiClient.Net.Enums
{
    /// <summary>The protocol's items_handling bits: items from other worlds (1), from our own world (2) and the
    /// starting inventory (4).</summary>
    [Flags]
    public enum ItemsHandlingFlags
    {
        AllItems = 1 | 2 | 4,
    }
}

namespace Archipelago.MultiClient.Net.Models
{
    public sealed class PlayerInfo
    {
        internal int Slot { get; init; }
        internal string Alias { get; init; }
        public string Name { get; init; }
        public string Game { get; init; }

        /// <summary>The name shown for the player: the alias it chose, else its slot name.</summary>
        public override string ToString() => Alias ?? Name;
    }

    public sealed class ItemInfo
    {
        internal long ItemId { get; init; }
        internal long LocationId { get; init; }
        public string ItemName { get; init; }
        public string LocationName { get; init; }
        /// <summary>The player whose location held the item.</summary>
        public PlayerInfo Player { get; init; }
    }

    /// <summary>One hint, with the raw ids and slots the server sends.</summary>
    public sealed class Hint
    {
        public int ReceivingPlayer { get; init; }
        public int FindingPlayer { get; init; }
        public long ItemId { get; init; }
        public long LocationId { get; init; }
        public string Entrance { get; init; }
        public bool Found { get; init; }
    }
}
