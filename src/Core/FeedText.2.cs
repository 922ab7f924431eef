using System.Text;

namespace SbgArchipelago.Core;

/// <summary>
/// The plain-text lines shown in the feed for received and sent items and for goal progress.
/// </summary>
internal static class FeedText
{
    /// <summary>
    /// The feed line for an unlock, or null for items the feed skips entirely (traps, buffs,
    /// filler). <paramref name="powerCapPercent"/> is the cap AFTER this item applied.
    /// </summary>
    internal static string ForReceived(
        ItemKind kind,
        string itemName,
        string sender,
        bool isFromSelf,
        int powerCapPercent)
    {
        string text;
        switch (kind)
        {
            case ItemKind.HoleAccess:
                text = "Hole unlocked: " + ItemNames.HoleFromAccessItem(itemName);
                break;
            case ItemKind.Course:
                text = "Course unlocked: " + ItemNames.CourseFromAccessItem(itemName);
                break;
            case ItemKind.Angle:
                ItemNames.TryParseAngle(itemName, out int angle);
                text = $"Aim angle unlocked: {angle}°";
                break;
            case ItemKind.FreeAim:
                text = "Free Aim unlocked: aim at any angle";
                break;
            // powerCapPercent already includes this item, so the line shows the new cap.
            case ItemKind.PowerCap:
                text = $"Power cap raised to {powerCapPercent}%";
                break;
            case ItemKind.Dive:
                text = "Dive unlocked";
                break;
            case ItemKind.Jump:
                text = "Jump unlocked";
                break;
            case ItemKind.BoxItem:
                text = "Item boxes can now give: "
                    + FriendlyItemType(ItemNames.BoxItemType(itemName));
                break;
            case ItemKind.Filler:
            case ItemKind.Trap:
            case ItemKind.Buff:
                // Null means "show nothing", so callers must check for it before adding a line.
                return null;
            default:
                text = "Received: " + itemName;
                break;
        }

        // Items you found yourself leave out the sender.
        return isFromSelf ? text : text + " (from " + sender + ")";
    }

    /// <summary>The feed's colour class for an item kind.</summary>
    internal static FeedTone ToneFor(ItemKind kind)
    {
        switch (kind)
        {
            case ItemKind.Course:
            case ItemKind.HoleAccess:
                return FeedTone.Hole;
            case ItemKind.Trap:
                return FeedTone.Trap;
            case ItemKind.Filler:
                return FeedTone.Info;
            case ItemKind.Buff:
                return FeedTone.Buff;
            // Every unlock kind, and any kind not listed, uses the Item colour.
            default:
                return FeedTone.Item;
        }
    }

    /// <summary>The feed line for an item sent to another player.</summary>
    internal static string ForSent(string itemName, string receiver)
    {
        return "Sent " + itemName + " to " + receiver;
    }

    /// <summary>
    /// The goal line: holes done out of holes required, followed by the required score
    /// when there is one.
    /// </summary>
    internal static string ForGoalProgress(int holesDone, int holesRequired, ScoreNeeded goalScore)
    {
        return $"Goal: {holesDone} of {holesRequired} holes{DescribeGoalScore(goalScore)}";
    }

    /// <summary>The goal-aware goal line. Each goal reads in its own words.</summary>
    internal static string ForGoalProgress(
        GoalType goal,
        int holesDone,
        int holesRequired,
        int? underParTotal,
        int goalUnderPar,
        ScoreNeeded goalScore)
    {
        switch (goal)
        {
            case GoalType.UnderParTotal:
                // A null total is shown as E. For example: "Goal: -4 of -10 over your best 5 holes
                // (3 played)".
                return $"Goal: {FormatUnderPar(underParTotal.GetValueOrDefault())} of -{goalUnderPar} over your best"
                    + $" {holesRequired} holes ({holesDone} played)";
            case GoalType.AllChecks:
                return $"Goal: {holesDone} of {holesRequired} holes with every check";
            default:
                // Every other goal uses the plain holes line, with its score requirement.
                return ForGoalProgress(holesDone, holesRequired, goalScore);
        }
    }

    /// <summary>An under-par total in golf's own words: -12, E, +3.</summary>
    private static string FormatUnderPar(int strokesUnderPar)
    {
        // Positive values count strokes under par: 3 gives "-3", -2 gives "+2", and 0 gives "E".
        if (strokesUnderPar > 0)
            return "-" + strokesUnderPar;
        if (strokesUnderPar < 0)
            return "+" + -strokesUnderPar;
        return "E";
    }

    internal static string ForGoalComplete()
    {
        return "Goal complete! Every win condition is met.";
    }

    private static string DescribeGoalScore(ScoreNeeded goalScore)
    {
        switch (goalScore)
        {
            case ScoreNeeded.Par:
                return " at par or better";
            case ScoreNeeded.Birdie:
                // Birdie requires a score strictly under par.
                return " under par";
            case ScoreNeeded.Eagle:
                return " at eagle or better";
            default:
                // Any other requirement adds nothing to the line.
                return string.Empty;
        }
    }

    /// <summary>The closing line of a batch of received items.</summary>
    internal static string ForBatch(int itemCount)
    {
        return $"Received {itemCount} items. Your unlocks are up to date.";
    }

    /// <summary>An enum name split into words: "PowerCapTrap" to "Power Cap Trap".</summary>
    internal static string FriendlyItemType(string enumName)
    {
        var result = new StringBuilder();
        for (int i = 0; i < enumName.Length; i++)
        {
            // A space is added only where a lowercase letter is followed by an uppercase one.
            // "AirHorn" becomes "Air Horn", but a run of capitals stays joined.
            if (i > 0 && char.IsUpper(enumName[i]) && char.IsLower(enumName[i - 1]))
                result.Append(' ');
            result.Append(enumName[i]);
        }

        return result.ToString();
    }
}
