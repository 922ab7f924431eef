/*
 * The modes a seed's slot data sets, sent as the numbers of these members in declaration order.
 */
namespace SbgArchipelago.Ap;

/// <summary>How a match rule is bound: left to the lobby, fixed, or widened by received items.</summary>
internal enum RuleMode
{
    Free,
    Locked,
    Item,
}

/// <summary>Par Time left to the lobby, forced off or forced on.</summary>
internal enum ParTimeMode
{
    Free,
    Off,
    On,
}

/// <summary>Whether holes unlock by whole courses or one Hole Access item each.</summary>
internal enum UnlockMode
{
    WholeCourses,
    PerHole,
}

/// <summary>Whether item boxes roll only unlocked items.</summary>
internal enum ItemBoxMode
{
    UnlockedOnly,
    Unrestricted,
}

/// <summary>Whether every hole's item boxes are usable or each hole waits for its box-lock item.</summary>
internal enum BoxLockMode
{
    AllUnlocked,
    PerHole,
}

internal enum JumpMode
{
    Allowed,
    NeedsItem,
}

internal enum DiveMode
{
    Allowed,
    NeedsItem,
}

/// <summary>The number of bonus score tiers a hole may send.</summary>
internal enum BonusChecks
{
    None,
    One,
    Two,
    Three,
    Four,
    Five,
}
