/*
 * The tab strip half of ApTrackerTab: copies the first tab of a live MenuTabs strip once per tab
 * label, wires each copy to its page and lays the strip out on the menu.
 */
using SbgArchipelago.Ap;

namespace SbgArchipelago.Ui
{
    internal static partial class ApTrackerTab
    {
        // False leaves the menu to the fallback button.
        static bool TryBuildTabStrip(AchievementMenu menu, MenuState state)
        {
            MenuTabs template = FindTabTemplate();
            if (template == null) return false;

            for (int index = 0; index < TabLabels.Length; index++)
            {
                // Tab 0 is the stock list; tab i shows Pages[i - 1]. The copy keeps its own index.
                TrackerView? page = index == 0 ? null : Pages[index - 1];
                state.Tabs.Add(CloneTab(template.tabButtons[0], menu.transform, TAB_OBJECT_NAME + index,
                    TabLabels[index], () => Show(menu, page)));
            }
            state.SelectedColor = template.selectedColor;
            state.UnselectedColor = template.unselectedColor;
            PlaceTabStrip(menu, state);
            ShowSelectedTab(state, state.Current);
            return true;
        }
    }
}
