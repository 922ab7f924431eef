/*
 * Adds AP tracker tabs to each achievements menu and swaps the menu's stock entry list for tracker
 * rows on demand. Attach builds per-menu state once, either a tab strip or a single fallback
 * button beside exit, and stores it in States; every later call looks that state up and does
 * nothing for a menu it lacks. Show is the single switch: it destroys the previous rows, records
 * the current page and updates the tab looks. It then either hides the stock entries and builds
 * rows from TrackerModel, or calls UpdateAchievements to restore the stock list. The
 * UpdateAchievements patch blocks that method while a page shows, so Show must clear Current
 * before it asks for the restore.
 */
using SbgArchipelago.Ap;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SbgArchipelago.Ui
{
    // The achievements screen grows a strip of AP tabs. The first tab keeps the stock achievements
    // list; the others replace it with tracker rows (overview, holes, hints).
    internal static partial class ApTrackerTab
    {
        /// <summary>
        /// Name given to the fallback button's copy of the exit button, and the start of each cloned
        /// tab's name.
        /// </summary>
        const string TAB_OBJECT_NAME = "ApTrackerTab";
        /// <summary>
        /// Object name of the menu's own tab image, which the strip is laid out on.
        /// </summary>
        const string TITLE_TAB_NAME = "Tab";
        /// <summary>
        /// TextMeshPro bold tag that header rows' titles are wrapped in.
        /// </summary>
        const string HEADER_FORMAT = "<b>{0}</b>";

        // Tab labels, the stock Achievements list first; Pages holds the tracker view behind each later tab.
        static readonly string[] TabLabels = { "Achievements", "Overview", "Holes", "Hints" };
        /// <summary>
        /// Pages[i] belongs to TabLabels[i + 1]; ShowSelectedTab relies on that offset, so both
        /// arrays must stay in the same order.
        /// </summary>
        static readonly TrackerView[] Pages =
        {
            TrackerView.Overview,
            TrackerView.Holes,
            TrackerView.Hints,
        };

        const float TAB_GAP = 16f;          // local units between the tabs
        const float SELECTED_TILT_DEGREES = 2f; // the selected tab's tilt
        /// <summary>
        /// A fraction of Screen.height: 0.055 of 1080 gives about 59.
        /// </summary>
        const float FALLBACK_TAB_HEIGHT_FRACTION = 0.055f; // used only if the menu's own tab row can't be read

        // Per-menu state, so several menus can each carry their own tabs and restore their own view.
        static readonly Dictionary<AchievementMenu, MenuState> States = new Dictionary<AchievementMenu, MenuState>();

        /// <summary>
        /// Everything one menu needs between calls; either Tabs is filled or FallbackButton is set,
        /// and TryUpgradeToTabStrip can move a menu from the second case to the first.
        /// </summary>
        sealed class MenuState
        {
            /// <summary>
            /// In TabLabels order, so index 0 is the stock Achievements tab.
            /// </summary>
            public readonly List<Button> Tabs = new List<Button>();
            /// <summary>
            /// Label colours for the selected and the other tabs, applied by SetTabSelected.
            /// </summary>
            public Color SelectedColor, UnselectedColor;
            public GameObject FallbackButton;          // only when no tab strip could be built
            public TextMeshProUGUI Label;              // the fallback button's own label
            /// <summary>
            /// The fallback button's label if it uses a legacy UI Text; either label may be null,
            /// and SetLabel skips a missing one.
            /// </summary>
            public Text LegacyLabel;
            public readonly List<GameObject> Rows = new List<GameObject>();
            /// <summary>
            /// Null means the stock list is showing; IsShowing and the UpdateAchievements patch
            /// both read this.
            /// </summary>
            public TrackerView? Current;               // the view modded rows are shown for
            /// <summary>
            /// Lets the fallback toggle and Show(menu, true) reopen the last page; before any page
            /// was shown it holds the enum's default value.
            /// </summary>
            public TrackerView LastPage;

            public bool HasTabStrip { get { return Tabs.Count > 0; } }

            public void SetLabel(string text)
            {
                if (Label != null) Label.text = text;
                if (LegacyLabel != null) LegacyLabel.text = text;
            }
        }

        // --- entry points ---

        internal static bool IsShowing(AchievementMenu menu)
        {
            MenuState state;
            // Menus without state, such as ones whose Attach failed, never count as showing.
            return menu != null && States.TryGetValue(menu, out state) && state.Current != null;
        }

        // Build the tab strip once per menu, collapsed.
        internal static void Attach(AchievementMenu menu)
        {
            try
            {
                // A second Awake on the same menu keeps its existing tabs.
                if (menu == null || States.ContainsKey(menu)) return;

                // Only a fully built state is stored; if CreateTabs throws, the menu stays unknown
                // and every later Show on it returns early.
                States[menu] = CreateTabs(menu);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Could not add the Archipelago tabs to the achievements menu: {ex}");
                LogHierarchy(menu);
            }
        }

        // Called when a menu object is destroyed (scene change): the screen lives in a scene that
        // gets reloaded, so old menu references would otherwise pile up for the whole session.
        internal static void Forget(AchievementMenu menu)
        {
            // Removing a menu that has no entry does nothing.
            States.Remove(menu);
        }

        // An AP event arrived: refresh every open tracker page.
        internal static void RefreshAll()
        {
            // The matching menus are copied to a list before the loop, and the null test uses
            // Unity's equality, so destroyed menus still left in States are skipped.
            foreach (AchievementMenu menu in States.Keys.Where(candidate => candidate != null && IsShowing(candidate)).ToList())
                Show(menu, States[menu].Current);
        }

        // The screen that's actually open (the map's, the title's or the pause menu's), if any.
        internal static AchievementMenu FindMenu()
        {
            // FindObjectsOfTypeAll also returns assets such as prefabs that belong to no scene;
            // the IsValid test keeps only scene instances. An active one is preferred; else the
            // match may be inactive, which is why IsTrackerOpen also checks activeInHierarchy.
            return Resources.FindObjectsOfTypeAll<AchievementMenu>()
                .OrderByDescending(menu => menu.gameObject.activeInHierarchy).FirstOrDefault(
                menu => menu.gameObject.scene.IsValid());
        }

        // --- toggling ---

        // Opens the page modded rows were last shown for, or restores the stock list.
        internal static void Show(AchievementMenu menu, bool showTracker)
        {
            MenuState state;
            if (menu == null || !States.TryGetValue(menu, out state)) return;

            // True reopens LastPage; false passes null, which means the stock list.
            Show(menu, showTracker ? state.LastPage : null);
        }

        // Shows a tracker page, or (null) removes our rows and shows the stock list again.
        internal static void Show(AchievementMenu menu, TrackerView? page)
        {
            MenuState state;
            if (menu == null || !States.TryGetValue(menu, out state)) return;

            // Only a request for a tracker page retries the strip, so a menu that started with the
            // fallback button gets real tabs the first time a page opens after a tab template
            // exists.
            if (page != null && !state.HasTabStrip)
                TryUpgradeToTabStrip(menu, state);

            // Old rows go first, whether switching pages or returning to the stock list, so rows
            // never stack up.
            ClearRows(state);
            // Current must change before the restore below, because the patch skips
            // UpdateAchievements while Current is set.
            state.Current = page;
            if (page != null) state.LastPage = page.Value;
            ShowSelectedTab(state, page);

            if (page != null)
            {
                // Swept every show, not cached once: entries that register later would otherwise
                // show their own text over our rows.
                foreach (AchievementEntryUi entry in menu.achievementEntries.Values)
                    entry.gameObject.SetActive(false);

                BuildRows(menu, state, page.Value);
            }
            else
            {
                menu.UpdateAchievements(); // restore the original list
            }
        }

        // Back to the stock list if a tracker page is showing.
        internal static void ResetView(AchievementMenu menu)
        {
            // Does nothing when the stock list is already showing.
            if (IsShowing(menu)) Show(menu, null);
        }

        // Is any AP tracker page open right now?
        internal static bool IsTrackerOpen()
        {
            AchievementMenu menu = FindMenu();
            // A menu that exists but is inactive counts as closed.
            return menu != null && menu.gameObject.activeInHierarchy && IsShowing(menu);
        }

        // --- building ---

        // Dumps the menu's hierarchy to the log, to help when the tabs could not be added.
        static void LogHierarchy(AchievementMenu menu)
        {
            // Caught so a failure while logging cannot escape from Attach's own error handler.
            try
            {
                Plugin.Log.LogInfo(
                    $"[SBG-AP] Achievements menu: exit button = {(menu.exitMenuButton == null ? "null" : menu.exitMenuButton.name)}, " +
                    $"root = {(menu.root == null ? "null" : menu.root.name)}, " +
                    $"template = {(menu.template == null ? "null" : menu.template.name)}.");

                // Lists the exit button's subtree when it exists, otherwise the whole menu,
                // inactive objects included.
                Transform parent = menu.exitMenuButton != null ? menu.exitMenuButton.transform : menu.transform;
                foreach (Transform node in parent.GetComponentsInChildren<Transform>(true))
                {
                    string components = string.Join(", ",
                        node.GetComponents<Component>().Where(component => component != null).Select(component => component.GetType().Name));
                    Plugin.Log.LogInfo($"[SBG-AP]   {node.name}: {components}");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Could not list the achievements menu: {ex.Message}");
            }
        }

        // The tab strip when it can be built, otherwise a single button beside exit.
        static MenuState CreateTabs(AchievementMenu menu)
        {
            // The fallback button is a copy of exit, so without one neither layout is possible;
            // the exception reaches Attach, which logs it.
            if (menu.exitMenuButton == null) throw new System.InvalidOperationException("the menu has no exit button to copy");

            MenuState state = new MenuState();
            // TryBuildTabStrip reports failure by returning false, and only then is the single
            // button built.
            if (!TryBuildTabStrip(menu, state))
                BuildFallbackButton(menu, state);
            return state;
        }

        // The first live tab strip with at least one tab button.
        static MenuTabs FindTabTemplate()
        {
            // Same scene filter as FindMenu; the first button is checked because it is the one
            // that gets copied.
            return Resources.FindObjectsOfTypeAll<MenuTabs>().FirstOrDefault(strip =>
                strip.gameObject.scene.IsValid() &&
                strip.tabButtons != null && strip.tabButtons.Length > 0 && strip.tabButtons[0] != null);
        }

        static Button CloneTab(Button source, Transform parent, string objectName, string label, System.Action onClick)
        {
            GameObject copy = Object.Instantiate(source.gameObject, parent);
            copy.name = objectName;
            RemoveLocalization(copy);
            Button button = copy.GetComponent<Button>();
            // A fresh event drops every listener copied from the source, so the clone never
            // triggers the original tab's action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());

            // Child 1 is the label in the tab layout SetTabSelected uses; otherwise the first
            // TextMeshPro text anywhere below, inactive ones included.
            TMP_Text text = copy.transform.childCount > 1
                ? copy.transform.GetChild(1).GetComponent<TMP_Text>() : null;
            if (text == null) text = copy.GetComponentInChildren<TMP_Text>(true);
            text.text = label;

            return button;
        }

        // Localize components would override the labels we set at the next language refresh.
        static void RemoveLocalization(GameObject root)
        {
            // Any behaviour whose class name contains "Localize" is removed, on the copy only;
            // Object.Destroy takes effect at the end of the frame.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null && behaviour.GetType().Name.Contains("Localize"))
                    Object.Destroy(behaviour);
        }

        // Tabs on the menu's own tab row, right where its tab sits, or a strip above the list.
        // Placement is done in WORLD units, so differing canvas scales across menus don't matter:
        // a world width w lands localSize = w / lossyScale either way.
        static void PlaceTabStrip(AchievementMenu menu, MenuState state)
        {
            Image titleTab = FindTitleTab(menu);

            // The list's width in world units: from its left edge to its right edge.
            Vector3[] listCorners = new Vector3[4];
            ListRect(menu).GetWorldCorners(listCorners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so this is the
            // width along the top edge.
            float listWidth = listCorners[2].x - listCorners[1].x;

            Vector3 bottomLeft;   // world position of the tab row's bottom left
            float height;         // world height of the tab row
            float rowWidth;       // world width of the tab row
            Transform row = menu.transform; // fallback row parent lives under the menu itself
            // -1 means there is no sibling position to follow, and the tabs are then appended at
            // the end.
            int sibling = -1;
            if (titleTab != null)
            {
                // Same height, width and place as the menu's own tab.
                Vector3[] tabCorners = new Vector3[4];
                ((RectTransform)titleTab.transform).GetWorldCorners(tabCorners);
                bottomLeft = tabCorners[0];
                height = tabCorners[2].y - tabCorners[0].y;
                rowWidth = tabCorners[2].x - tabCorners[0].x;
                // Tabs become siblings of the menu's own tab, so they share its canvas and draw
                // order.
                row = titleTab.transform.parent;
                sibling = titleTab.transform.GetSiblingIndex();
            }
            else // no tab of the menu's own: fall back to a strip above the list
            {
                height = Screen.height * FALLBACK_TAB_HEIGHT_FRACTION;
                rowWidth = listWidth;
                // The strip's bottom sits TAB_GAP above the list's top-left corner.
                bottomLeft = listCorners[1] + new Vector3(0f, TAB_GAP, 0f);
            }
            // A hidden or collapsed row would give zero-size tabs; throwing stops the layout
            // instead.
            if (height <= 0f || rowWidth <= 0f) throw new System.InvalidOperationException("the tab row has no size to copy");

            // TAB_GAP is in the menu's local units; multiplying by its scale turns it into world
            // units like the other sizes.
            float gap = TAB_GAP * menu.transform.lossyScale.x;
            // Tabs share the list width minus the gaps but never grow wider than the menu's own
            // tab. With scale 1, four tabs, a list 800 wide and an own tab 150 wide: (800 - 3 ×
            // 16) / 4 = 188, so each tab is 150.
            float width = Mathf.Min(rowWidth, (listWidth - gap * (state.Tabs.Count - 1)) / state.Tabs.Count);
            float x = bottomLeft.x;
            for (int index = 0; index < state.Tabs.Count; index++)
            {
                RectTransform rect = state.Tabs[index].GetComponent<RectTransform>();
                // Reparenting without keeping world position and then resetting localScale makes
                // lossyScale below equal the new parent's scale.
                rect.SetParent(row, false);
                rect.localScale = Vector3.one;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                // With centre anchors and the pivot at zero, sizeDelta is the plain size and
                // position is the bottom-left corner.
                rect.pivot = Vector2.zero;
                // World size divided by world scale gives local size; for example, 150 world units
                // at scale 0.5 become 300.
                rect.sizeDelta = new Vector2(width / rect.lossyScale.x, height / rect.lossyScale.y);
                rect.position = new Vector3(x, bottomLeft.y, bottomLeft.z);
                // Keeps the tabs in TabLabels order right after the menu's own tab.
                if (sibling >= 0) rect.SetSiblingIndex(sibling + 1 + index);
                else rect.SetAsLastSibling();
                FitLabel(state.Tabs[index]);
                // In the example above the tabs start at x, x + 166, x + 332 and x + 498.
                x += width + gap;
            }
            Plugin.Log.LogInfo(
                $"[SBG-AP] Tabs placed {(titleTab != null ? "on the menu's own tab row" : "above the list")}: " +
                $"{state.Tabs.Count} x {width:0}x{height:0} at {bottomLeft}.");
        }

        // The menu's own "Tab" image outside the list and outside any button (inactive ones included).
        static Image FindTitleTab(AchievementMenu menu)
        {
            // Images under the list root belong to entries, and images inside any button, our tabs
            // included, are part of tab buttons rather than the row's own tab.
            return menu.GetComponentsInChildren<Image>(true).FirstOrDefault(image =>
                image.name == TITLE_TAB_NAME && !image.transform.IsChildOf(menu.root) &&
                image.GetComponentInParent<Button>() == null);
        }

        // The stock rows' container: ours must trace the same viewport.
        static RectTransform ListRect(AchievementMenu menu)
        {
            // The ScrollRect's own rect is the visible viewport; without one the root itself is
            // used.
            ScrollRect scroll = menu.root.GetComponentInParent<ScrollRect>();
            return scroll != null ? scroll.GetComponent<RectTransform>() : (RectTransform)menu.root;
        }

        // Smaller tabs keep their old padding, so the labels wouldn't fit; let them shrink instead.
        static void FitLabel(Button tab)
        {
            foreach (TMP_Text label in tab.GetComponentsInChildren<TMP_Text>(true))
            {
                // The current size becomes the maximum, so a label only ever shrinks, down to size
                // 1.
                label.enableAutoSizing = true;
                label.fontSizeMax = label.fontSize;
                label.fontSizeMin = 1f;
            }
        }

        // Which tab shows its selected look; page null means the stock Achievements view.
        // Without a strip, the fallback button's label says where a press leads.
        static void ShowSelectedTab(MenuState state, TrackerView? page)
        {
            if (!state.HasTabStrip)
            {
                // With no strip the one button toggles, so while a page shows it is labelled with
                // the way back.
                state.SetLabel(page != null ? TabLabels[0] : "Archipelago");
                return;
            }
            // Tab 0 is the stock list and page i sits at tab i + 1: Holes is Pages[1], so tab 2 is
            // selected.
            int selected = page != null ? System.Array.IndexOf(Pages, page.Value) + 1 : 0;
            for (int index = 0; index < state.Tabs.Count; index++)
                SetTabSelected(state, state.Tabs[index], index == selected);
        }

        static void SetTabSelected(MenuState state, Button tab, bool isSelected)
        {
            // Child 0 is the selected marker, child 1 the label; the selected tab tilts one way,
            // the others the other.
            Transform tabTransform = tab.transform;
            // Guarded so a tab with no children only gets its rotation.
            if (tabTransform.childCount > 0)
                tabTransform.GetChild(0).gameObject.SetActive(isSelected);

            TMP_Text text = tabTransform.childCount > 1
                ? tabTransform.GetChild(1).GetComponent<TMP_Text>() : null;
            if (text != null) text.color = isSelected ? state.SelectedColor : state.UnselectedColor;
            // The tilt is set on every call, so switching tabs flips the old one back.
            tabTransform.localRotation = Quaternion.Euler(0f, 0f, isSelected ? SELECTED_TILT_DEGREES : -SELECTED_TILT_DEGREES);
        }

        // The strip could not be built: one button beside exit that toggles the tracker.
        static void BuildFallbackButton(AchievementMenu menu, MenuState state)
        {
            Button exit = menu.exitMenuButton;
            // The copy sits in exit's parent, so it shares exit's layout.
            GameObject copy = Object.Instantiate(exit.gameObject, exit.transform.parent);
            copy.name = TAB_OBJECT_NAME;
            RemoveLocalization(copy);
            Button button = copy.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            // Each press flips between the stock list and the last tracker page through the bool
            // overload of Show.
            button.onClick.AddListener(() => Show(menu, !IsShowing(menu)));

            state.FallbackButton = copy;
            // Either kind of label can be present; both are kept and written together.
            state.Label = copy.GetComponentInChildren<TextMeshProUGUI>(true);
            state.LegacyLabel = copy.GetComponentInChildren<Text>(true);
            state.SetLabel("Archipelago");
            PlaceBeside(exit, copy);
        }

        // A menu that got the fallback button because no tab template existed yet gets the full
        // strip once one does.
        static void TryUpgradeToTabStrip(AchievementMenu menu, MenuState state)
        {
            // Without a template the fallback button stays and nothing changes.
            if (FindTabTemplate() == null) return;

            if (state.FallbackButton != null)
            {
                Object.Destroy(state.FallbackButton); // also drops its onClick listener
                state.FallbackButton = null;
                // Nulling the labels makes later SetLabel calls do nothing.
                state.Label = null;
                state.LegacyLabel = null;
            }
            TryBuildTabStrip(menu, state);
        }

        // Layout groups place it themselves; otherwise sit left of exit.
        static void PlaceBeside(Button exit, GameObject tab)
        {
            // A layout group on exit's parent moves its children itself and would override a
            // manual position.
            if (exit.transform.parent.GetComponent<LayoutGroup>() != null) return;

            RectTransform rect = exit.GetComponent<RectTransform>();
            // The offset is in exit's anchored units: one exit width plus TAB_GAP to the left, so
            // a 200-wide exit puts the tab 216 to its left.
            tab.GetComponent<RectTransform>().anchoredPosition =
                rect.anchoredPosition + new Vector2(-(rect.rect.width + TAB_GAP), 0f);
        }

        // --- content on/off ---

        static void ClearRows(MenuState state)
        {
            // Rows already destroyed with their parent read as null and are skipped; Destroy is
            // deferred, so the list is cleared right away.
            foreach (GameObject row in state.Rows)
                if (row != null) Object.Destroy(row);
            state.Rows.Clear();
        }

        // The page's rows, each a copy of the menu's own entry template.
        static void BuildRows(AchievementMenu menu, MenuState state, TrackerView page)
        {
            foreach (TrackerRow row in CollectRows(page))
            {
                // Instantiate copies the template's active state, so the copy is switched on
                // explicitly.
                AchievementEntryUi entry = Object.Instantiate(menu.template, menu.root);
                entry.gameObject.SetActive(true);
                Fill(entry, row, menu.settings);
                // Tracked so ClearRows removes exactly these copies.
                state.Rows.Add(entry.gameObject);
            }
        }

        // The right rows for the current world, or a connect prompt offline.
        static System.Collections.Generic.IReadOnlyList<TrackerRow> CollectRows(TrackerView page)
        {
            ApClient client = Plugin.Client;
            SlotSettings settings = client.Settings;
            // No settings means no slot connection yet, so a single info row is returned instead
            // of tracker rows.
            if (settings == null)
                return new List<TrackerRow>
                {
                    new TrackerRow(TrackerRowKind.Info, "Not connected", "Use apConnect <address:port> <slot> in the console.", 0, 0)
                };

            // The hole unlock check is passed as a delegate, so TrackerModel asks MatchSetupGate
            // per hole.
            return TrackerModel.Build(page, settings, client.Unlocks, client.IsLocationChecked,
                MatchSetupGate.IsHoleUnlocked,
                client.ReadGoals(), client.Hints);
        }

        // One row: progress rows use the stock entry layout; the others show only a title
        // (headers in bold) and a detail line.
        static void Fill(AchievementEntryUi entry, TrackerRow row, AchievementMenuSettings settings)
        {
            // Progress rows go through the stock Initialize, which receives the row's done flag
            // and its Current and Required counts; only the icon is hidden afterwards.
            if (row.Kind == TrackerRowKind.Progress)
            {
                entry.Initialize((AchievementId)0, row.Title, row.Detail, null, row.IsDone, false, true, row.Current, row.Required, settings);
                entry.icon.enabled = false;
                return;
            }

            // Other rows set title and description directly and switch off every progress visual
            // the template copy carries.
            entry.title.text = row.Kind == TrackerRowKind.Header
                ? string.Format(HEADER_FORMAT, row.Title) : row.Title;
            entry.description.text = row.Detail;
            entry.icon.enabled = false;
            entry.progress.enabled = false;
            entry.emblem.enabled = false;
            entry.checkbox.enabled = false;
            entry.progressBar.enabled = false;
            entry.progressBarStripes.enabled = false;
            // The background is deactivated as a whole object, not just its graphic.
            entry.progressBarBackground.gameObject.SetActive(false);
        }
    }
}
