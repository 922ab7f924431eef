/*
 * The goals a seed can set; slot data sends them as these numbers.
 */
namespace SbgArchipelago.Core
{
    internal enum GoalType
    {
        AllHoles,
        HoleCount,
        UnderParTotal,
        AllChecks,
    }
}
