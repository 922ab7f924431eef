/*
 * Entry point of the mod. Awake builds the multiworld client with a save store, restores the last
 * session, binds the settings, adds the overlay and hotkey components, subscribes to the client's
 * events and applies the Harmony patches. Most event handlers do not act right away. They post
 * their work through MainThread, and Update runs it by draining that queue. Update also ticks the
 * filler grants and the trap runner, and it logs a failed queued action instead of letting it stop
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SbgArchipelago.Ap;
using SbgArchipelago.Core;
using SbgArchipelago.Traps;
using SbgArchipelago.Ui;
using UnityEngine;

namespace SbgArchipelago
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.sbg.archipelago";
        public const string NAME = "SBG-Archipelago";
        public const string VERSION = "0.11.0";

        const string SECTION_CONNECTION = "Connection";
        const string SECTION_GENERAL = "General";
        const string DEFAULT_SERVER = "localhost:38281";
        const string DEFAULT_TRACKER_HOTKEY = "F8";

        const string SERVER_SENDER_NAME = "Server";
        const int MAX_FEED_LINES_PER_BATCH = 4;

        const string SAVE_FOLDER = "SBG-Archipelago";
        const string SAVES_SUBFOLDER = "saves";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static ApClient Client;

        internal static ConfigEntry<string> Server;
        internal static ConfigEntry<string> SlotName;
        internal static ConfigEntry<string> Password;
        internal static ConfigEntry<bool> EnforceUnlocks;
        internal static ConfigEntry<string> TrackerHotkey;

        void Awake()
        {
            Log = Logger;
            Instance = this;

            // Saves live under the BepInEx config folder, in SBG-Archipelago/saves.
            string savesFolder = Path.Combine(Paths.ConfigPath, SAVE_FOLDER, SAVES_SUBFOLDER);
            Client = new ApClient(new ApSaveStore(savesFolder));
            Client.RestoreLastSession();

            Server = Config.Bind(SECTION_CONNECTION, "Server", DEFAULT_SERVER,
                "Archipelago server address and port, for example localhost:38281 or archipelago.gg:38281.");
            SlotName = Config.Bind(SECTION_CONNECTION, "SlotName", "",
                "Your player name exactly as written in your YAML.");
            Password = Config.Bind(SECTION_CONNECTION, "Password", "",
                "Server password. Leave empty if the server has none.");
            EnforceUnlocks = Config.Bind(SECTION_GENERAL, "EnforceUnlocks", true,
                "Restrict the game to what you have unlocked in the loaded Archipelago seed. Turn off to play normally while the mod is installed. The console command 'apEnforce on|off' " +
                "overrides this for the current session only and never changes this file.");
            TrackerHotkey = Config.Bind(SECTION_GENERAL, "TrackerHotkey", DEFAULT_TRACKER_HOTKEY,
                "The key that opens the Archipelago tracker (the Archipelago button of the Achievements menu). Use a Unity Input System key name such as F8, Tab or Backquote.");

            gameObject.AddComponent<ApOverlay>();
            gameObject.AddComponent<ApTrackerHotkey>();

            // Each subscriber posts its own action, so one unlock change queues both a match-setup
            // refresh and a tracker refresh, and they run in the order they were subscribed.
            Client.UnlocksChanged += () => MainThread.Post(MatchSetupGate.RefreshAll);
            Client.UnlocksChanged += () => MainThread.Post(ApTrackerTab.RefreshAll);
            Client.HintsChanged += () => MainThread.Post(ApTrackerTab.RefreshAll);
            Client.NewItemReceived += OnNewItemReceived;
            Client.NewItemsReceived += items => MainThread.Post(() => ShowReceivedItems(items));
            Client.CheckSent += (location, item, receiver, isForSelf) => MainThread.Post(ApTrackerTab.RefreshAll);
            // A check whose item goes to this player is shown in the Hole tone. Any other check is
            // shown in the Sent tone.
            Client.CheckSent += (location, item, receiver, isForSelf) => MainThread.Post(() =>
                ApOverlay.Show(FeedText.ForCheck(location, item, receiver, isForSelf), isForSelf ? FeedTone.Hole : FeedTone.Sent));
            Client.DeathLinkReceived += (source, cause) => MainThread.Post(() =>
                DeathLinkHandler.OnReceived(source, cause));
            Client.ServerReply += (text, isHint) => MainThread.Post(() => ChatReplies.Show(text, isHint));

            // Patches every Harmony patch in this assembly, after the client and the config
            // entries exist.
            new Harmony(GUID).PatchAll();
            Log.LogInfo($"[SBG-AP] {NAME} v{VERSION} loaded.");
        }

        // Presents one batch of items as one entry per item, up to a threshold.
        // Past it they share one announcement rather than scrolling past.
        static void ShowReceivedItems(IReadOnlyList<ReceivedItem> items)
        {
            // Settings can be null before slot settings are known. In that case the cap is 0 and
            // LevelAfter returns 0 for every item.
            SlotSettings settings = Client.Settings;
            // Read once, not per item, so every entry of the batch names the same cap.
            int powerCap = settings == null ? 0 : Client.Unlocks.PowerCapPercent(settings.StartingPowerCap, settings.PowerCapIncrement);

            var lines = new List<KeyValuePair<string, FeedTone>>();
            foreach (ReceivedItem item in items)
            {
                // The server name counts as ourselves too, so items granted by the server are
                // worded like our own finds.
                bool fromOurselves = item.From == Client.OwnSlotName || item.From == SERVER_SENDER_NAME;
                string line = FeedText.ForReceived(item.Kind, item.Name, item.From, fromOurselves,
                    LevelAfter(item.Kind, settings, powerCap));
                // ForReceived can return null. Such items add no line and do not count toward the
                // batch threshold.
                if (line != null) { lines.Add(new KeyValuePair<string, FeedTone>(line, FeedText.ToneFor(item.Kind))); }
            }

            // For example, five shown lines exceed the limit of four, so only one batch notice,
            // built from the count 5, is shown. Exactly four lines are still shown one by one.
            if (lines.Count > MAX_FEED_LINES_PER_BATCH)
            {
                ApOverlay.Show(FeedText.ForBatch(lines.Count), FeedTone.Item);
                return;
            }

            foreach (KeyValuePair<string, FeedTone> line in lines) { ApOverlay.Show(line.Key, line.Value); }
        }

        /// <summary>
        /// Returns the level shown beside an item: the power cap percent, the speed cap percent
        /// from speed steps, increment and maximum, or the raw wind step count. Every other kind
        /// gives 0.
        /// </summary>
        static int LevelAfter(ItemKind kind, SlotSettings settings, int powerCap)
        {
            if (settings == null) { return 0; }
            switch (kind)
            {
                case ItemKind.PowerCap: return powerCap;
                case ItemKind.PlayerSpeed:
                    return RuleLimits.SpeedCapPercent(Client.Unlocks.PlayerSpeedSteps, settings.PlayerSpeedIncrement, settings.MaxPlayerSpeed);
                case ItemKind.Wind: return Client.Unlocks.WindSteps;
                default: return 0;
            }
        }

        // Filler items are handed to the filler grants, and 'Trap' and 'Buff' items
        // with a known effect are handed to the trap runner by name.
        static void OnNewItemReceived(string itemName, ItemKind kind, string sender)
        {
            if (kind == ItemKind.Filler)
            {
                MainThread.Post(() => FillerGrants.Enqueue(itemName));
                return;
            }

            // Only names that TrapKinds recognises reach the runner. The parsed effect and the
            // sender are posted together.
            if ((kind == ItemKind.Trap || kind == ItemKind.Buff) && TrapKinds.TryFromItemName(itemName, out TrapKind effect))
            {
                MainThread.Post(() => TrapRunner.Enqueue(effect, sender));
                return;
            }

            // Reached only by Trap or Buff items whose name has no known effect. Other kinds fall
            // through silently.
            if (kind == ItemKind.Trap || kind == ItemKind.Buff)
            {
                Log.LogWarning($"[SBG-AP] '{itemName}' is an effect this mod has nothing for; ignored.");
            }
        }

        /// <summary>
        /// Tick runs before Drain. An enqueue posted through MainThread is therefore drained after
        /// this frame's ticks, and it is first ticked on the next Update.
        /// </summary>
        void Update()
        {
            FillerGrants.Tick();
            TrapRunner.Tick();
            // The callback receives the exception of each failing queued action, so one failure is
            // logged instead of stopping the rest.
            MainThread.Drain(exception => Log.LogError($"[SBG-AP] A queued main-thread action failed: {exception}"));
        }

        void OnDestroy()
        {
            // The null check covers the case where Awake never assigned the client.
            Client?.Disconnect();
        }
    }
}
