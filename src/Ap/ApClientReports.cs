/*
 * Read-only value types for reporting received items and goal progress. ReceivedItem pairs an item
 * name with its classified kind and its sender, GoalProgress holds one goal's hole counts, met
 * flag and optional under-par total, and GoalReport bundles every goal's progress with the subset
 * that just moved.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Archipelago.MultiClient.Net;
using Archipelago.MultiClient.Net.Enums;
using Archipelago.MultiClient.Net.Models;
using Newtonsoft.Json.Linq;
using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Ap
{
    /// <summary>
    /// A default ReceivedItem has null Name and From, so readers of a default value must allow for
    /// nulls.
    /// </summary>
    internal readonly struct ReceivedItem
    {
        internal ReceivedItem(string name, ItemKind kind, string from)
        {
            Name = name;
            Kind = kind;
            From = from;
        }

        internal string Name { get; }
        internal ItemKind Kind { get; }
        internal string From { get; }
    }

    internal readonly struct GoalProgress
    {
        /// <summary>
        /// underParTotal is optional and stays null unless a caller passes it; a default
        /// GoalProgress has zero holes and IsMet false.
        /// </summary>
        internal GoalProgress(GoalType goal, int holesDone, int holesRequired, bool isMet, int? underParTotal = null)
        {
            Goal = goal;
            HolesDone = holesDone;
            HolesRequired = holesRequired;
            IsMet = isMet;
            UnderParTotal = underParTotal;
        }

        internal GoalType Goal { get; }
        internal int HolesDone { get; }
        internal int HolesRequired { get; }
        internal bool IsMet { get; }
        internal int? UnderParTotal { get; }
    }

    internal readonly struct GoalReport
    {
        /// <summary>
        /// Both lists are stored as passed in, and either may be null; AllMet treats a null or
        /// empty Goals as not met.
        /// </summary>
        internal GoalReport(IReadOnlyList<GoalProgress> goals, IReadOnlyList<GoalProgress> moved)
        {
            Goals = goals;
            Moved = moved;
        }

        /// <summary>One entry per goal.</summary>
        internal IReadOnlyList<GoalProgress> Goals { get; }

        /// <summary>The goals that just moved.</summary>
        internal IReadOnlyList<GoalProgress> Moved { get; }

        /// <summary>True when there are goals and every one of them is met.</summary>
        internal bool AllMet => Goals != null && Goals.Count > 0 && Goals.All(goal => goal.IsMet);
    }
}
