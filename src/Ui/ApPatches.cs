/*
 * Harmony hooks tie each AchievementMenu's lifecycle to ApTrackerTab: waking attaches the tabs,
 * the stock repopulation is skipped while a tracker page shows, exiting resets to the stock list,
 * and destruction drops the menu's stored state.
 */
using HarmonyLib;

namespace SbgArchipelago.Ui
{
    // Each achievements menu gets its tabs when it wakes.
    [HarmonyPatch(typeof(AchievementMenu), "Awake")]
    static class PatchAchievementMenuAwake
    {
        static void Postfix(AchievementMenu __instance)
        {
            ApTrackerTab.Attach(__instance);
        }
    }

    // UpdateAchievements() repopulates the stock list; while one of our pages is showing, the
    // later sweeps must leave it alone.
    [HarmonyPatch(typeof(AchievementMenu), "UpdateAchievements")]
    static class PatchAchievementMenuUpdate
    {
        /// <summary>
        /// Returning false makes Harmony skip the original; ApTrackerTab.Show clears Current before
        /// asking for its own restore, so that call passes.
        /// </summary>
        static bool Prefix(AchievementMenu __instance)
        {
            return !ApTrackerTab.IsShowing(__instance);
        }
    }

    // Closing the screen resets it to the stock list for the next open.
    [HarmonyPatch(typeof(AchievementMenu), "ExitMenu")]
    static class PatchAchievementMenuExit
    {
        /// <summary>
        /// As a prefix, the reset runs before the stock exit logic.
        /// </summary>
        static void Prefix(AchievementMenu __instance)
        {
            ApTrackerTab.ResetView(__instance);
        }
    }

    // The screen lives in a scene that gets reloaded; forget destroyed menus so their
    // rows, state entries and listeners cannot pile up per session.
    [HarmonyPatch(typeof(AchievementMenu), "OnDestroy")]
    static class PatchAchievementMenuDestroy
    {
        static void Postfix(AchievementMenu __instance)
        {
            ApTrackerTab.Forget(__instance);
        }
    }
}
