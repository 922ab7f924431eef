/*
 * Toggles the tracker from the configured key. Update parses the key name each frame without
 * regard to case, and does nothing when there is no keyboard or the name is not a valid key. An
 * open tracker is closed by hiding the achievements menu. Otherwise a coroutine pauses the game,
 * waits a frame, finds and activates the menu, waits again, and then shows the tracker tab.
 */
using System;
using System.Collections;
using SbgArchipelago.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SbgArchipelago.Ui
{
    // Opens and closes the tracker from anywhere, with the pause menu opened first
    // because the achievements menu exists only while the game is paused.
    internal sealed class ApTrackerHotkey : MonoBehaviour
    {
        static ApTrackerHotkey instance;

        void Awake()
        {
            instance = this;
        }

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // The name is parsed every frame, so a changed config value takes effect without a
            // restart.
            if (keyboard == null
                || !Enum.TryParse(Plugin.TrackerHotkey.Value, ignoreCase: true, out Key key)
                || key == Key.None) { return; }

            if (keyboard[key].wasPressedThisFrame) { Toggle(); }
        }

        internal static void Toggle()
        {
            if (instance == null) { return; }

            AchievementMenu menu = ApTrackerTab.FindMenu();
            if (menu != null && ApTrackerTab.IsTrackerOpen())
            {
                menu.gameObject.SetActive(false);
                return;
            }

            // The coroutine is started on the component because Toggle is static.
            instance.StartCoroutine(instance.OpenRoutine());
        }

        IEnumerator OpenRoutine()
        {
            if (!PauseMenu.IsPaused) { PauseMenu.Pause(); }

            // The achievements menu is raised by the pause event on the next pass.
            yield return null;

            AchievementMenu menu = ApTrackerTab.FindMenu();
            if (menu == null)
            {
                ApOverlay.Show("The achievements menu was not found, so the tracker cannot open.");
                yield break;
            }

            menu.gameObject.SetActive(true);
            yield return null;

            // activeInHierarchy stays false when a parent object is inactive, even after
            // SetActive(true).
            if (!menu.gameObject.activeInHierarchy)
            {
                ApOverlay.Show("Open the pause menu, then Achievements, and press the Archipelago button.");
                yield break;
            }

            ApTrackerTab.Show(menu, true);
        }
    }
}
