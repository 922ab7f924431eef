/*
 * Console commands that drive the Archipelago integration by hand. Each one normalises its loose
 * string arguments, rejects bad input with a usage message, and hands the work to shared static
 * services such as Plugin.Client, UnlockGate, HoleCatalog, TrapRunner and ChatCommands. Some
 * commands depend on call order: apConnect starts a connection whose result only apStatus shows,
 * apTestResult needs a profile set by apTest, and apEnforce changes session state before it
 * refreshes the match setup gates.
 */
using System.Linq;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using UnityEngine;

namespace SbgArchipelago.Commands
{
    /// <summary>
    /// Console commands for testing the Archipelago connection in-game.
    /// Output goes to the Unity log.
    /// </summary>
    internal static class ApCommands
    {
        [CCommand("apDumpHoles",
            "Write every hole (global index, course, name, par) to BepInEx/config/SBG-Archipelago/holes.json", false, false)]
        private static void ApDumpHoles()
        {
            // Export returns null when no holes have been loaded yet, which is the only case
            // treated as a failure here.
            var path = HoleCatalog.Export();
            if (path == null)
            {
                Debug.Log("[SBG-AP] No holes loaded yet. Open the course menu or enter a hole, then run apDumpHoles again.");
                return;
            }

            // The count comes from a second read of the catalog, not from the export call.
            Debug.Log($"[SBG-AP] Wrote {HoleCatalog.ReadHoles().Count} holes to {path}");
        }

        [CCommand("apConnect",
            "Connect to Archipelago: apConnect [server:port] [slot] [password]. Missing values come from the config file.", false, false)]
        private static void ApConnect(string server = "", string slot = "", string password = "")
        {
            // Blank arguments fall back to the config values; server and slot treat whitespace as
            // missing, but the password only falls back when empty, so a whitespace password is
            // used as typed.
            string serverToUse = string.IsNullOrWhiteSpace(server) ? Plugin.Server.Value : server;
            string slotToUse = string.IsNullOrWhiteSpace(slot) ? Plugin.SlotName.Value : slot;
            string passwordToUse = string.IsNullOrEmpty(password) ? Plugin.Password.Value : password;

            // Only the slot is required here; the resolved server goes to ConnectAsync as is.
            if (string.IsNullOrWhiteSpace(slotToUse))
            {
                Debug.Log("[SBG-AP] No slot name. Use: apConnect <server:port> <slot> [password], or set SlotName in the config file.");
                return;
            }

            // The connection is started but not awaited, so this message prints before the outcome
            // is known.
            Plugin.Client.ConnectAsync(serverToUse, slotToUse, passwordToUse);
            Debug.Log($"[SBG-AP] Connecting to {serverToUse} as {slotToUse}. Run apStatus to see the result.");
        }

        [CCommand("apDisconnect", "Disconnect from the Archipelago server.", false, false)]
        private static void ApDisconnect()
        {
            Plugin.Client.Disconnect();
            Debug.Log("[SBG-AP] Disconnected.");
        }

        [CCommand("apEnforce",
            "Turn the Archipelago restrictions on or off for this session: apEnforce [on|off]", false, false)]
        private static void ApEnforce(string state = "")
        {
            // Matching ignores case and surrounding spaces, and a null argument counts as empty,
            // which only shows the state without changing it.
            var argument = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (argument == "on" || argument == "off")
            {
                UnlockGate.SetEnabledForSession(argument == "on");
            }
            else if (argument.Length > 0)
            {
                Debug.Log("[SBG-AP] Unknown argument. Use: apEnforce on, apEnforce off, or apEnforce to show the state.");
                return;
            }

            // Gates are refreshed on every call, even when only the state is shown.
            MatchSetupGate.RefreshAll();
            // Reports the session setting next to the config default, and notes when no seed is
            // loaded.
            Debug.Log("[SBG-AP] Restrictions are " + (UnlockGate.IsEnabled ? "ON" : "OFF")
                + $" for this session (config default: {(Plugin.EnforceUnlocks.Value ? "on" : "off")})"
                + (Plugin.Client.Settings == null ? ". No seed is loaded, so nothing is restricted yet" : string.Empty) + ".");
        }

        [CCommand("apPower", "Show the power cap and the game's overcharge settings.", false, false)]
        private static void ApPower()
        {
            // The cap is shown only while the gate is active; otherwise the two conditions are
            // printed so the reason can be seen.
            string cap = UnlockGate.IsActive
                ? $"{UnlockGate.PowerCapPercent}% (shots scaled by {UnlockGate.PowerCapFraction:0.00})"
                : $"NOT applied: seed loaded = {Plugin.Client.Settings != null}, restrictions on = {UnlockGate.IsEnabled}";
            // A full bar is 1x, so with MaxSwingOvercharge 0.25 the charge can reach 1.25x.
            Debug.Log("[SBG-AP] Power cap: " + cap
                + ". Game overcharge: charge can reach "
                + $"{1f + GameManager.GolfSettings.MaxSwingOvercharge:0.###}x of a full bar "
                + $"(MaxSwingOvercharge = {GameManager.GolfSettings.MaxSwingOvercharge:0.###}). "
                + $"Swing Power rule as read by gameplay: "
                + $"{MatchSetupRules.GetValue(MatchSetupRules.Rule.Power):0.###}.");
        }

        [CCommand("apTest",
            "Play-test a hole with fixed aiming and power: apTest <angles|free> [powerCap], e.g. apTest 0,60 20. apTest off ends it.", false, false)]
        private static void ApTest(string angles = "", string powerCap = "100")
        {
            var argument = (angles ?? string.Empty).Trim().ToLowerInvariant();
            // Both "off" and no argument clear the profile.
            if (argument == "off" || argument.Length == 0)
            {
                // Recorded before clearing so the message can say whether anything was switched
                // off.
                bool hadProfile = UnlockGate.TestProfile != null;
                UnlockGate.TestProfile = null;
                Debug.Log(hadProfile
                    ? "[SBG-AP] Test profile off. Your seed's unlocks apply again."
                    : "[SBG-AP] No test profile is set. Use: apTest <angles|free> [powerCap], for example apTest 0,60 20.");
                return;
            }

            // Only the number format is checked here; any range limit is left to
            // TestProfile.TryParse, whose error text is printed as is.
            if (!int.TryParse(powerCap, out int cap))
            {
                Debug.Log("[SBG-AP] The power cap must be a whole number from 1 to 100.");
                return;
            }

            if (!TestProfile.TryParse(argument, cap, out TestProfile profile, out string error))
            {
                Debug.Log("[SBG-AP] " + error);
                return;
            }

            UnlockGate.TestProfile = profile;
            // The profile is kept even when the gate is inactive; the warning only explains why
            // nothing changes yet.
            string warning = UnlockGate.IsActive ? string.Empty
                : " Warning: no seed is loaded or restrictions are off, so nothing is applied yet.";
            Debug.Log($"[SBG-AP] Testing with {profile.Describe()}. Play the hole, then run apTestResult pass or fail." + warning);
        }

        [CCommand("apTestResult",
            "Record the play-test of the current hole: apTestResult <pass|fail> [note]", false, false)]
        private static void ApTestResult(string result = "", string note = "")
        {
            // Only "pass" or "fail" are accepted, in any case; the note is passed through
            // unchanged.
            var verdict = (result ?? string.Empty).Trim().ToLowerInvariant();
            if (verdict != "pass" && verdict != "fail")
            {
                Debug.Log("[SBG-AP] Use: apTestResult pass [note] or apTestResult fail [note].");
                return;
            }
            if (UnlockGate.TestProfile == null)
            {
                Debug.Log("[SBG-AP] No test profile is set. Run apTest <angles|free> [powerCap] first.");
                return;
            }

            // A negative index means no hole is loaded, and the driving range is rejected even if
            // it reports an index.
            int holeGlobalIndex = CourseManager.CurrentHoleGlobalIndex;
            if (holeGlobalIndex < 0 || DrivingRangeManager.HasInstance)
            {
                Debug.Log("[SBG-AP] Run this while you are in a real hole (not the driving range or a menu).");
                return;
            }

            // The verdict is stored as a bool, true for pass, along with the active profile.
            string file = HoleTestLog.Append(holeGlobalIndex, UnlockGate.TestProfile, verdict == "pass", note);
            Debug.Log($"[SBG-AP] Recorded hole {holeGlobalIndex}: {verdict} with {UnlockGate.TestProfile.Describe()}. File: {file}");
        }

        [CCommand("apEffect",
            "Fire a trap or buff on yourself to try it, during a hole: apEffect <name>, e.g. apEffect inversecontrols. apEffect alone lists them.", false, false)]
        private static void ApEffect(string name = "")
        {
            // Spaces are removed and case is dropped on both the input and each display name, so a
            // display name such as "Inverse Controls" matches "inversecontrols".
            var wanted = (name ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            (TrapKind kind, string text)[] known = System.Enum.GetValues(typeof(TrapKind)).Cast<TrapKind>()
                .Select(kind => (kind, text: TrapKinds.DisplayName(kind).Replace(" ", string.Empty).ToLowerInvariant()))
                .ToArray();
            // The first kind whose normalised name matches wins.
            foreach (var entry in known)
            {
                if (entry.text == wanted)
                {
                    // The effect is only queued under the sender name "the console"; it runs
                    // later, during a hole.
                    Traps.TrapRunner.Enqueue(entry.kind, "the console");
                    Debug.Log("[SBG-AP] Queued " + TrapKinds.DisplayName(entry.kind) + ". It fires while you are playing a hole.");
                    return;
                }
            }
            // An empty or unknown name lists every normalised name, in enum order.
            string list = string.Join(", ", known.Select(entry => entry.text));
            Debug.Log($"[SBG-AP] Unknown effect '{name}'. Use one of: {list}");
        }

        [CCommand("apHint",
            "Ask Archipelago where an item is: apHint power | angle 45 | free aim | dive | jump | hole cove | box airhorn", false, false)]
        private static void ApHint(string first = "", string second = "", string third = "", string fourth = "", string fifth = "")
        {
            // Empty words are dropped and the rest joined with single spaces, so "angle" and "45"
            // become "angle 45".
            var words = new[] { first, second, third, fourth, fifth }.Where(word => !string.IsNullOrEmpty(word));
            var request = string.Join(" ", words);
            if (request.Length == 0)
            {
                Debug.Log("[SBG-AP] " + ChatCommand.HINT_USAGE);
                return;
            }
            // The request goes through the chat command handler as a "!hint" line; a false return
            // is reported as no seed loaded.
            if (!ChatCommands.TryHandle("!hint " + request))
            {
                Debug.Log("[SBG-AP] No seed is loaded, so there is nothing to hint about. Use apConnect first.");
            }
        }

        [CCommand("apStatus", "Show the Archipelago connection status.", false, false)]
        private static void ApStatus()
        {
            // The status text comes entirely from the client.
            Debug.Log("[SBG-AP] " + Plugin.Client.DescribeStatus());
        }
    }
}
