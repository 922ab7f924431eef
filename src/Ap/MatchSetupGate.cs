/*
 * Keeps the match setup menu on holes the player has unlocked. Apply marks each course that
 * includes locked holes, TryRedirectToUnlockedHoles moves a local course pick to the first course
 * without any, and the start button stays off while GetStartBlockReason names locked holes.
 * Whether a hole is unlocked follows the seed's unlock mode: whole courses or one Hole Access item
 * per hole.
 */
using System.Collections.Generic;
using System.Linq;
using SbgArchipelago.Core;
using TMPro;

namespace SbgArchipelago.Ap;

internal static class MatchSetupGate
{
    private const string LOCKED_SUFFIX = " (locked)";

    internal static void Apply(MatchSetupMenu menu)
    {
        if (menu == null || menu.courseButtons == null) return;
        List<string> names = CourseNames();
        // The label is rebuilt from the course name each time, so an unlocked course loses its mark.
        for (int index = 0; index < menu.courseButtons.Count && index < names.Count; index++)
        {
            TMP_Text label = menu.courseButtons[index].GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = names[index] + (LockedHolesOf(index).Count > 0 ? LOCKED_SUFFIX : string.Empty);
        }
    }

    internal static void ApplyStartBlock(MatchSetupMenu menu)
    {
        // Only ever switches the button off: the game's own refresh decides when it is on.
        if (menu != null && menu.startMatchButton != null && GetStartBlockReason(menu) != null)
            menu.startMatchButton.interactable = false;
    }

    /// <summary>Null when nothing blocks the menu's course.</summary>
    internal static string GetStartBlockReason(MatchSetupMenu menu)
    {
        IReadOnlyList<int> locked = LockedHolesOf(menu.activeCourse);
        if (locked.Count == 0) return null;
        return HoleGate.DescribeBlocked(locked.Select(HoleName).ToList());
    }

    /// <returns>True when the index was moved to a course without locked holes.</returns>
    internal static bool TryRedirectToUnlockedHoles(ref int courseIndex)
    {
        if (LockedHolesOf(courseIndex).Count == 0) return false;
        int courseCount = CourseNames().Count;
        for (int index = 0; index < courseCount; index++)
        {
            if (LockedHolesOf(index).Count == 0)
            {
                courseIndex = index;
                return true;
            }
        }
        // Every course has locked holes: the pick stays and the start block explains why.
        return false;
    }

    internal static bool IsHoleUnlocked(int holeGlobalIndex)
    {
        if (!UnlockGate.IsActive || !Plugin.Client.Settings.RestrictHoles) return true;
        SlotSettings settings = Plugin.Client.Settings;
        return HoleGate.IsHoleUnlocked(holeGlobalIndex, settings.CourseOfHole, settings.IncludedCourses, IsUnlockedByItems);
    }

    internal static void RefreshAll()
    {
        if (SingletonNetworkBehaviour<MatchSetupMenu>.HasInstance)
        {
            MatchSetupMenu menu = SingletonNetworkBehaviour<MatchSetupMenu>.Instance;
            Apply(menu);
            // The game's refresh may turn the button back on; the start block patch then has the last word.
            menu.RefreshStartMatchButton();
        }
        RulesGate.RefreshAll();
        ItemOddsGate.RefreshAll();
    }

    private static bool IsUnlockedByItems(int holeGlobalIndex, string course)
    {
        SlotSettings settings = Plugin.Client.Settings;
        UnlockState unlocks = Plugin.Client.Unlocks;
        if (settings.UnlockMode == UnlockMode.WholeCourses) return unlocks.IsCourseUnlocked(course);
        return holeGlobalIndex < settings.HoleAccessItems.Count
            && unlocks.IsHoleAccessUnlocked(settings.HoleAccessItems[holeGlobalIndex]);
    }

    private static IReadOnlyList<int> LockedHolesOf(int courseIndex)
    {
        return HolesOfCourse(courseIndex).Where(index => !IsHoleUnlocked(index)).ToList();
    }

    // The menu's course index counts the game's courses in the order their holes come.
    private static IEnumerable<int> HolesOfCourse(int courseIndex)
    {
        var courses = GameManager.AllCourses;
        if (courses == null) return Enumerable.Empty<int>();
        var parents = courses.allHoles.Select(hole => hole.ParentCourse).Distinct().ToList();
        return courses.allHoles.Where(hole => parents.IndexOf(hole.ParentCourse) == courseIndex)
            .Select(hole => hole.GlobalIndex).ToList();
    }

    private static List<string> CourseNames()
    {
        var courses = GameManager.AllCourses;
        if (courses == null) return new List<string>();
        return courses.allHoles.Select(hole => hole.ParentCourse).Distinct()
            .Select(course => course.LocalizedName.GetLocalizedString()).ToList();
    }

    private static string HoleName(int holeGlobalIndex)
    {
        return GameManager.AllCourses.allHoles.First(hole => hole.GlobalIndex == holeGlobalIndex)
            .LocalizedName.GetLocalizedString();
    }
}
