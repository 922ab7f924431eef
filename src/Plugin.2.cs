/*
 * Starts the mod by opening the Archipelago client on its save folder, restoring the last session,
 * binding the connection and enforcement settings, subscribing to the client's events and applying
 * the Harmony patches. Each event handler passes its work to MainThread.Post instead of acting
 * directly. Update later drains that queue every frame, after ticking filler grants and traps.
 * Received items become overlay lines, or one summary line when the batch is large. Traps and
 * buffs are queued for TrapRunner, which springs them when the player is in play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Archipelago.MultiClient.Net.Models;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json.Linq;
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
        public const string VERSION = "0.9.0";

        private const string SECTION_CONNECTION = "Connection";
        private const string SECTION_GENERAL = "General";
        private const string DEFAULT_SERVER = "localhost:38281";
        private const string SERVER_SENDER_NAME = "Server";
        private const int MAX_FEED_LINES_PER_BATCH = 4;

        private const string SAVE_FOLDER = "SBG-Archipelago";
        private const string SAVES_SUBFOLDER = "saves";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        internal static ApClient Client;

        internal static ConfigEntry<string> Server;
        internal static ConfigEntry<string> SlotName;
        internal static ConfigEntry<string> Password;
        internal static ConfigEntry<bool> EnforceUnlocks;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // The previous session is restored before the settings below are bound, so Server,
            // SlotName, Password and EnforceUnlocks are still null while it runs. Saves go under
            // the BepInEx config path in SBG-Archipelago/saves.
            Client = new ApClient(new ApSaveStore(Path.Combine(Paths.ConfigPath, SAVE_FOLDER, SAVES_SUBFOLDER)));
            Client.RestoreLastSession();

            Server = Config.Bind(
                SECTION_CONNECTION,
                "Server",
                DEFAULT_SERVER,
                "Archipelago server address and port, for example localhost:38281 or archipelago.gg:38281.");

            SlotName = Config.Bind(
                SECTION_CONNECTION,
                "SlotName",
                "",
                "Your player name exactly as written in your YAML.");

            Password = Config.Bind(
                SECTION_CONNECTION,
                "Password",
                "",
                "Server password. Leave empty if the server has none.");

            EnforceUnlocks = Config.Bind(
                SECTION_GENERAL,
                "EnforceUnlocks",
                true,
                "Restrict the game to what you have unlocked in the loaded Archipelago seed. Turn off to play normally while the mod is installed. The console command 'apEnforce on|off' overrides this for the current session only and never changes this file.");

            // ApOverlay stores itself as the static target in its Awake, and Show does nothing
            // while that target is null, so overlay messages only appear from here on.
            gameObject.AddComponent<ApOverlay>();

            Client.UnlocksChanged += () => MainThread.Post(MatchSetupGate.RefreshAll);
            Client.NewItemReceived += OnNewItemReceived;
            Client.NewItemsReceived += items => MainThread.Post(() => ShowReceivedItems(items));
            Client.ItemSentToOtherPlayer += (item, receiver) =>
                MainThread.Post(() => ApOverlay.Show(
                    FeedText.ForSent(item, receiver),
                    FeedTone.Sent, 6f));

            Client.DeathLinkReceived += (source, cause) => MainThread.Post(() => DeathLinkHandler.OnReceived(source, cause));

            Client.ServerReply += (text, isHint) =>
                MainThread.Post(() => ChatReplies.Show(text, isHint));

            // Patching comes last, once Client and the settings exist, because patched code such
            // as TrapEffects reads Plugin.Client and its settings.
            var harmony = new Harmony(GUID);
            harmony.PatchAll();
            Log.LogInfo($"[SBG-AP] {NAME} v{VERSION} loaded.");
        }

        private static void ShowReceivedItems(IReadOnlyList<ReceivedItem> items)
        {
            SlotSettings settings = Client.Settings;
            // The power cap percentage is worked out once for the whole batch and passed with
            // every line; with no slot settings yet it is passed as 0.
            int powerCapPercent = settings == null
                ? 0
                : Client.Unlocks.PowerCapPercent(settings.StartingPowerCap, settings.PowerCapIncrement);

            var lines = new List<KeyValuePair<string, FeedTone>>();
            foreach (ReceivedItem item in items)
            {
                // Items from your own slot or from the server are flagged fromYou for FeedText.
                bool fromYou = item.From == Client.OwnSlotName || item.From == SERVER_SENDER_NAME;
                string text = FeedText.ForReceived(item.Kind, item.Name, item.From, fromYou, powerCapPercent);
                // A null line means FeedText has nothing to show for that item, so it is neither
                // shown nor counted toward the batch size.
                if (text == null)
                    continue;

                lines.Add(new KeyValuePair<string, FeedTone>(text, FeedText.ToneFor(item.Kind)));
            }

            // With more than four lines, for example six items, only a single summary line for 6
            // is shown. ApOverlay keeps at most four entries, so six separate lines would push
            // older messages off at once.
            if (lines.Count > MAX_FEED_LINES_PER_BATCH)
                ApOverlay.Show(FeedText.ForBatch(lines.Count), FeedTone.Item, 6f);
            else
                foreach (KeyValuePair<string, FeedTone> line in lines)
                    ApOverlay.Show(line.Key, line.Value, 6f);
        }

        /// <summary>
        /// Filler goes to FillerGrants, and a trap or buff with a name TrapKinds recognises goes to
        /// TrapRunner, both through the main-thread queue; other kinds are left to the batch feed.
        /// </summary>
        private static void OnNewItemReceived(string itemName, ItemKind kind, string sender)
        {
            if (kind == ItemKind.Filler)
            {
                MainThread.Post(FillerGrants.Enqueue);
                return;
            }
            if (kind == ItemKind.Trap || kind == ItemKind.Buff)
            {
                if (TrapKinds.TryFromItemName(itemName, out TrapKind effect))
                {
                    MainThread.Post(() => TrapRunner.Enqueue(effect, sender));
                    return;
                }
            }

            // Only a trap or buff whose name has no matching effect is warned about; other
            // unhandled kinds pass silently.
            if (kind == ItemKind.Trap || kind == ItemKind.Buff)
                Log.LogWarning($"[SBG-AP] '{itemName}' is an effect this mod has nothing for; ignored.");
        }

        private void Update()
        {
            // Timers and queues tick before the posted actions run, so something posted this frame
            // is first acted on by the next frame's tick. Drain's callback logs each exception it
            // reports.
            FillerGrants.Tick();
            TrapRunner.Tick();
            MainThread.Drain(exception => Log.LogError($"[SBG-AP] A queued main-thread action failed: {exception}"));
        }

        private void OnDestroy()
        {
            // Closes the server connection when the plugin object is destroyed; the null check
            // covers a Client that was never created.
            Client?.Disconnect();
        }
    }
}
