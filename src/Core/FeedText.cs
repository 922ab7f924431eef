/*
 * Builds the player-facing strings for received items, sent checks, goal progress and item batches
 * from plain values passed in. ForReceived words each item kind and returns null for kinds that
 * get no message, while ToneFor picks the matching feed style. The goal-progress overloads add
 * goal-specific wording on top of a shared default.
 */
namespace SbgArchipelago.Core
{
    /// <summary>
    /// Words for in-game feed messages, kept free of Unity.
    /// </summary>
    internal static class FeedText
    {
        /// <summary>
        /// level carries the unlocked percentage for power cap and player speed, and the count of
        /// unlocked wind steps; other kinds ignore it.
        /// </summary>
        internal static string ForReceived(ItemKind kind, string itemName, string sender,
            bool isFromSelf, int level)
        {
            string phrase;
            switch (kind)
            {
                case ItemKind.HoleAccess:
                    phrase = "Hole unlocked: " + ItemNames.HoleFromAccessItem(itemName);
                    break;
                case ItemKind.Course:
                    phrase = "Course unlocked: " + ItemNames.CourseFromAccessItem(itemName);
                    break;
                case ItemKind.Angle:
                    var degrees = 0;
                    ItemNames.TryParseAngle(itemName, out degrees);
                    phrase = $"Aim angle unlocked: {degrees}°";
                    break;
                case ItemKind.FreeAim:
                    phrase = "Free Aim unlocked: aim at any angle";
                    break;
                case ItemKind.PowerCap:
                    phrase = $"Power cap raised to {level}%";
                    break;
                case ItemKind.PlayerSpeed:
                    phrase = $"Player speed can now go up to {level}%";
                    break;
                case ItemKind.Wind:
                    phrase = "Wind setting unlocked: " + WindName(level);
                    break;
                case ItemKind.Overcharge:
                    phrase = "Overcharge Control found: you can turn overcharge sidespin off";
                    break;
                case ItemKind.BoxLock:
                    phrase = "Item boxes unlocked: " + ItemNames.BoxLockTarget(itemName);
                    break;
                case ItemKind.Dive:
                    phrase = "Dive unlocked";
                    break;
                case ItemKind.Jump:
                    phrase = "Jump unlocked";
                    break;
                case ItemKind.BoxItem:
                    // The box item's enum-style name is spaced out before display, so "FreezeBomb"
                    // reads "Freeze Bomb".
                    phrase = "Item boxes can now give: " + FriendlyItemType(ItemNames.BoxItemType(itemName));
                    break;
                case ItemKind.Filler:
                case ItemKind.Trap:
                case ItemKind.Buff:
                    // Filler, traps and buffs return null, so callers must be ready to show no
                    // message for them.
                    return null;
                default:
                    // An unrecognised kind still produces a message, using the raw item name.
                    phrase = "Received: " + itemName;
                    break;
            }

            // Items found by this slot itself leave out the sender suffix.
            return isFromSelf ? phrase : phrase + " (from " + sender + ")";
        }

        private static string WindName(int unlockedSteps)
        {
            // Only steps 1 to 3 have names; zero, negative counts and anything above 3 all read
            // "Escalating".
            switch (unlockedSteps)
            {
                case 1: return "Off";
                case 2: return "Moderate";
                case 3: return "High";
                default: return "Escalating";
            }
        }

        internal static FeedTone ToneFor(ItemKind kind)
        {
            switch (kind)
            {
                // Course and single-hole unlocks share the hole tone; every kind not listed here
                // gets the generic item tone.
                case ItemKind.Course:
                case ItemKind.HoleAccess:
                    return FeedTone.Hole;
                case ItemKind.Trap:
                    return FeedTone.Trap;
                case ItemKind.Filler:
                    return FeedTone.Info;
                case ItemKind.Buff:
                    return FeedTone.Buff;
                default:
                    return FeedTone.Item;
            }
        }

        internal static string ForCheck(string locationName, string itemName,
            string receiver, bool isForSelf)
        {
            // For the slot's own items, the message names only the location, without the item or
            // receiver.
            return isForSelf
                ? "Check sent: " + locationName
                : "Check sent: " + locationName + " - " + itemName + " for " + receiver;
        }

        internal static string ForNoCheck(ScoreNeeded needed)
        {
            // Any ScoreNeeded value not listed keeps this default wording.
            var rule = "a finished hole";
            switch (needed)
            {
                case ScoreNeeded.Par: rule = "par or better"; break;
                case ScoreNeeded.Birdie: rule = "a birdie or better"; break;
                case ScoreNeeded.Eagle: rule = "an eagle or better"; break;
            }
            return "No check for this hole: this seed needs " + rule + " (score_needed)";
        }

        internal static string ForGoalProgress(int holesDone, int holesRequired, ScoreNeeded goalScore)
        {
            return $"Goal: {holesDone} of {holesRequired} holes{DescribeGoalScore(goalScore)}";
        }

        internal static string ForGoalProgress(
            GoalType goal, int holesDone, int holesRequired, int? underParTotal, int goalUnderPar, ScoreNeeded goalScore)
        {
            switch (goal)
            {
                case GoalType.UnderParTotal:
                    // Example: 3 strokes under par, a target of 5, 9 required holes and 4 played
                    // gives "Goal: -3 of -5 over your best 9 holes (4 played)"; a null total shows
                    // as "E".
                    return $"Goal: {FormatUnderPar(underParTotal ?? 0)} of -{goalUnderPar} over your best {holesRequired} holes " +
                        $"({holesDone} played)";
                case GoalType.AllChecks:
                    return $"Goal: {holesDone} of {holesRequired} holes with every check";
                default:
                    // Every other goal type uses the plain hole-count wording with the score
                    // suffix.
                    return ForGoalProgress(holesDone, holesRequired, goalScore);
            }
        }

        /// <summary>
        /// Positive values mean strokes under par and print with a minus, golf style: 2 becomes
        /// "-2", -1 becomes "+1", and 0 becomes "E".
        /// </summary>
        private static string FormatUnderPar(int strokesUnderPar)
        {
            if (strokesUnderPar > 0) return "-" + strokesUnderPar;
            if (strokesUnderPar < 0) return "+" + -strokesUnderPar;
            return "E";
        }

        internal static string ForGoalComplete() => "Goal complete! Every win condition is met.";

        /// <summary>
        /// The suffix starts with a space so it joins the hole count directly; unlisted values add
        /// nothing.
        /// </summary>
        private static string DescribeGoalScore(ScoreNeeded goalScore)
        {
            switch (goalScore)
            {
                case ScoreNeeded.Par: return " at par or better";
                case ScoreNeeded.Birdie: return " under par";
                case ScoreNeeded.Eagle: return " at eagle or better";
                default: return string.Empty;
            }
        }

        internal static string ForBatch(int itemCount)
        {
            return $"Received {itemCount} items. Your unlocks are up to date.";
        }

        // "SpringBoots" reads better as "Spring Boots", which matters in a chat sentence.
        internal static string FriendlyItemType(string enumName)
        {
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < enumName.Length; i++)
            {
                // A space goes only where a lowercase letter is followed by an uppercase one, so a
                // run of capitals is not split.
                if (i > 0 && char.IsUpper(enumName[i]) && char.IsLower(enumName[i - 1]))
                    builder.Append(' ');
                builder.Append(enumName[i]);
            }
            return builder.ToString();
        }
    }
}
