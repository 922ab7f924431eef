/*
 * Connects the game to an Archipelago server and keeps a local save for each seed and slot in step
 * with it. ConnectAsync starts a background login that parses the slot settings, loads or creates
 * the save, rebuilds the reported and pending checks, replays received items into a fresh
 * UnlockState, and then flushes queued checks and the goal. Game code calls ReportLocation for
 * checks and UpdateGoal for finished holes; both write the save first and send only while
 * connected, so offline work waits in PendingLocations. Network sends run through Task.Run and log
 * their failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Archipelago.MultiClient.Net;
using Archipelago.MultiClient.Net.BounceFeatures.DeathLink;
using Archipelago.MultiClient.Net.Enums;
using Archipelago.MultiClient.Net.Helpers;
using Archipelago.MultiClient.Net.MessageLog.Messages;
using Archipelago.MultiClient.Net.Models;
using SbgArchipelago.Core;

namespace SbgArchipelago.Ap
{
    // One Archipelago seed per process; connecting twice is refused until Disconnect().
    internal sealed class ApClient
    {
        /// <summary>
        /// Passed to TryConnectAndLogin as the game this slot belongs to.
        /// </summary>
        internal const string GAME_NAME = "Super Battle Golf";

        /// <summary>
        /// Guards reportedLocations, pendingLocations and inFlightLocations; every PersistSave call
        /// in this class also runs while holding it.
        /// </summary>
        private readonly object checkLock = new object();
        /// <summary>
        /// Guards the item replay state: itemPosition, receivedItemNames and the Unlocks swap.
        /// ProcessReceivedItems takes checkLock while already holding this lock.
        /// </summary>
        private readonly object itemLock = new object();

        private readonly ApSaveStore store;

        /// <summary>
        /// Every location id known to be checked, whether the server reported it at login or this
        /// client reported it; used to drop duplicates and to score the AllChecks goal.
        /// </summary>
        private readonly HashSet<long> reportedLocations = new HashSet<long>();
        /// <summary>
        /// Reported ids not yet confirmed by the server, mirrored into save.PendingLocations on
        /// every change so they survive a restart.
        /// </summary>
        private readonly List<long> pendingLocations = new List<long>();
        /// <summary>
        /// FlushPendingLocations skips these, so a second flush won't resend a batch whose
        /// CompleteLocationChecks call hasn't returned yet; cleared at each login.
        /// </summary>
        private readonly HashSet<long> inFlightLocations = new HashSet<long>();   // sent or sending right now

        /// <summary>
        /// Item names in the order they were dequeued, copied into save.ReceivedItems so
        /// RestoreLastSession can rebuild unlocks offline.
        /// </summary>
        private readonly List<string> receivedItemNames = new List<string>();

        private ArchipelagoSession session;
        private DeathLinkService deathLinkService;
        private ApSave save;
        /// <summary>
        /// Count of items dequeued since the last login, reset to 0 there; compared with
        /// save.ProcessedItemCount to tell replayed items from new ones.
        /// </summary>
        private int itemPosition;
        /// <summary>
        /// Set only for the first ProcessReceivedItems call at login, then cleared.
        /// </summary>
        private bool skipBacklogEffects;                                          // see ProcessReceivedItems
        private string ownSlotName;

        internal string StatusDetail { get; private set; } = "Not connected.";

        internal event Action<string, ItemKind, string> NewItemReceived;
        internal event Action<IReadOnlyList<ReceivedItem>> NewItemsReceived;
        internal event Action<string, string> ItemSentToOtherPlayer;
        internal event Action<string, string> DeathLinkReceived;
        internal event Action<string, bool> ServerReply;                          // text, whether it concerns this player
        internal event Action UnlocksChanged;

        internal ApConnectionState State { get; private set; } = ApConnectionState.Disconnected;
        internal SlotSettings Settings { get; private set; }
        internal UnlockState Unlocks { get; private set; } = new UnlockState();
        internal string OwnSlotName => ownSlotName ?? string.Empty;

        internal ApClient(ApSaveStore store)
        {
            this.store = store;
        }

        internal string DescribeStatus()
        {
            string unlocks = Settings == null
                ? "no seed loaded"
                : Unlocks.Summary(Settings.StartingPowerCap, Settings.PowerCapIncrement);
            int unsent;
            // Locked because SendChecks removes entries from a background task.
            lock (checkLock) { unsent = pendingLocations.Count; }
            return $"{State}: {StatusDetail} Unlocks: {unlocks}. Checks waiting to send: {unsent}.";
        }

        // Puts the last played seed back on screen offline, before the next connect
        // succeeds. The checks already missed are restored too, and re-queued when
        // connecting with the same seed and slot.
        internal void RestoreLastSession()
        {
            var last = store.LoadLastSession();
            // Without slot data there are no SlotSettings to parse, so nothing is restored.
            if (last?.SlotData == null) return;

            try
            {
                // On failure Settings keeps whatever it held before and save is left untouched.
                Settings = SlotSettings.Parse(last.SlotData);
            }
            catch (InvalidOperationException ex)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Could not restore the last session ({last.Slot}): {ex.Message}");
                return;
            }

            save = last;
            // With no server set, every saved pending id is marked reported and stays queued, so
            // ReportLocation won't queue it a second time.
            ResetForSave(last, null);

            // Unlocks come from the saved names alone; no item events fire and ProcessedItemCount
            // stays as saved.
            Unlocks = new UnlockState();
            receivedItemNames.AddRange(last.ReceivedItems);
            foreach (string name in last.ReceivedItems) Unlocks.Apply(name);

            StatusDetail = "Not connected. Restored the last session for slot " + last.Slot + " (offline).";
            Plugin.Log.LogInfo($"[SBG-AP] {StatusDetail} {last.PendingLocations.Count} check(s) waiting to send.");
        }

        internal void ConnectAsync(string server, string slotName, string password)
        {
            // Only Disconnected may connect; refusing Connecting as well keeps two logins from
            // running at once.
            if (State != ApConnectionState.Disconnected)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Already {State}. Run apDisconnect first.");
                return;
            }

            State = ApConnectionState.Connecting;
            StatusDetail = $"Connecting to {server} as {slotName}...";
            Plugin.Log.LogInfo($"[SBG-AP] {StatusDetail}");

            // The result reaches callers only through State and StatusDetail, which
            // OnLoginSucceeded or Fail set later.
            Task.Run(() => ConnectAndLogin(server, slotName, password));
        }

        internal void Disconnect()
        {
            // session is nulled before the socket closes so later sends return early; State is
            // already Disconnected when OnSocketClosed runs, so that handler leaves StatusDetail
            // as set here.
            var oldSession = session;
            session = null;
            deathLinkService = null;
            State = ApConnectionState.Disconnected;
            StatusDetail = "Not connected.";

            // The returned task is not awaited; this catch sees only exceptions thrown while
            // starting the disconnect.
            try { oldSession?.Socket.DisconnectAsync(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Error while disconnecting: {ex.Message}");
            }
        }

        internal void ReportLocation(long locationId)
        {
            lock (checkLock)
            {
                if (save == null) return;                                          // no seed loaded: nothing to save into
                // Example: reporting id 42 twice while offline queues it once and writes the save
                // once.
                if (!reportedLocations.Add(locationId)) return;     // already reported: never re-send

                pendingLocations.Add(locationId);
                SavePendingLocations();                             // survives quitting before we're connected
            }

            // Runs outside the lock; when not connected it only logs and the id waits for the next
            // login's flush.
            FlushPendingLocations();
        }

        /// <summary>
        /// Applies one finished hole to the goals and returns every goal plus the ones whose hole
        /// count or under-par total moved.
        /// </summary>
        internal GoalReport UpdateGoal(int holeGlobalIndex, int strokes, int par)
        {
            // Read once so a login replacing Settings mid-call can't mix two seeds' settings.
            SlotSettings settings = Settings;
            IReadOnlyList<GoalProgress> before;
            IReadOnlyList<GoalProgress> after;

            lock (checkLock)
            {
                // A default report when no seed is loaded.
                if (save == null || settings == null) return default;

                // Before and after are read under the same lock so the diff reflects only this
                // hole.
                before = ReadGoalsLocked(settings);
                if (ApplyHoleToGoalsLocked(settings, holeGlobalIndex, strokes, par)) PersistSave();
                after = ReadGoalsLocked(settings);
            }

            var changed = new List<GoalProgress>();
            // Indexes line up because both lists follow settings.Goals in the same order. Example:
            // AllHoles at 3 of 18, finishing new hole 7 within GoalScore gives 4 of 18 and that
            // goal is listed as changed; replaying hole 7 leaves 4 and nothing changes.
            for (int index = 0; index < after.Count; index++)
            {
                if (after[index].HolesDone != before[index].HolesDone ||
                    after[index].UnderParTotal != before[index].UnderParTotal)
                    changed.Add(after[index]);
            }

            var report = new GoalReport(after, changed);
            // Both calls only start background work, so they run after the lock is released.
            PublishGoalProgress(settings, after);
            // SendGoalIfMet re-reads the goals under the lock before sending.
            if (report.AllMet) SendGoalIfMet();

            return report;
        }

        /// <summary>
        /// Returns whether the save changed, so UpdateGoal writes only then. Caller holds
        /// checkLock.
        /// </summary>
        private bool ApplyHoleToGoalsLocked(SlotSettings settings, int hole, int strokes, int par)
        {
            bool stateChanged = false;
            // A hole counts toward the hole goals only when AllHoles or HoleCount is active and
            // ScoreRule accepts the score against par.
            bool countsAsDone = (settings.Goals.Contains(GoalType.AllHoles) || settings.Goals.Contains(GoalType.HoleCount))
                && ScoreRule.IsMet(settings.GoalScore, strokes, par);

            // GoalHoles is kept free of duplicates, so replaying a hole doesn't raise the count.
            if (countsAsDone && !save.GoalHoles.Contains(hole))
            {
                save.GoalHoles.Add(hole);
                stateChanged = true;
            }

            if (settings.Goals.Contains(GoalType.UnderParTotal))
            {
                // Example: par 4 in 3 strokes gives 1, in 6 gives -2. Only the best per hole is
                // kept, so a worse replay never lowers it; the first score is stored even if
                // negative.
                int underPar = par - strokes;
                if (!save.HoleBestUnderPar.TryGetValue(hole, out int best) || underPar > best)
                {
                    save.HoleBestUnderPar[hole] = underPar;
                    stateChanged = true;
                }
            }

            return stateChanged;
        }

        private IReadOnlyList<GoalProgress> ReadGoalsLocked(SlotSettings settings)
        {
            // One entry per goal in settings.Goals order, which UpdateGoal's diff depends on.
            // Caller holds checkLock.
            return settings.Goals.Select(goal => ReadGoalLocked(settings, goal)).ToList();
        }

        private GoalProgress ReadGoalLocked(SlotSettings settings, GoalType goal)
        {
            int required = settings.RequiredHolesFor(goal);

            switch (goal)
            {
                case GoalType.UnderParTotal:
                {
                    int? best = GoalRule.BestHolesTotal(save.HoleBestUnderPar.Values, required);
                    // The shown total falls back to the best total over every hole played, then to
                    // 0; only a total over the required count can meet the goal.
                    int total = best ?? GoalRule.BestHolesTotal(save.HoleBestUnderPar.Values, save.HoleBestUnderPar.Count) ?? 0;
                    bool enough = best.HasValue && best.Value >= settings.GoalUnderPar;
                    return new GoalProgress(goal, save.HoleBestUnderPar.Count, required, enough, total);
                }
                case GoalType.AllChecks:
                {
                    // A hole counts once all its expected locations are in reportedLocations,
                    // whether reported here or by the server at login.
                    int holesChecked = settings.HolesWithLocations.Count(hole =>
                        settings.ExpectedLocationsFor(hole).All(reportedLocations.Contains));
                    return new GoalProgress(goal, holesChecked, required, GoalRule.IsMet(holesChecked, required), null);
                }
                default:
                {
                    // Every other goal type counts GoalHoles; RequiredHolesFor sets how many are
                    // needed.
                    int done = save.GoalHoles.Count;
                    return new GoalProgress(goal, done, required, GoalRule.IsMet(done, required), null);
                }
            }
        }

        private void PublishGoalProgress(SlotSettings settings, IReadOnlyList<GoalProgress> goals)
        {
            var activeSession = session;
            // The tracker is only updated while connected; offline progress shows up on the first
            // UpdateGoal after a login.
            if (activeSession == null || State != ApConnectionState.Connected) return;
            if (string.IsNullOrEmpty(settings.GoalProgressKey)) return;

            // The under-par goal shows its total against GoalUnderPar; the others show holes done
            // against holes required.
            string progressText = GoalProgressText.Join(goals.Select(goal => goal.Goal == GoalType.UnderParTotal
                ? GoalProgressText.Entry(goal.Goal, goal.UnderParTotal.GetValueOrDefault(), settings.GoalUnderPar, goal.IsMet)
                : GoalProgressText.Entry(goal.Goal, goal.HolesDone, goal.HolesRequired, goal.IsMet)));

            Task.Run(() =>
            {
                try { activeSession.DataStorage[settings.GoalProgressKey] = progressText; }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[SBG-AP] Could not publish the goal progress for the tracker: " + ex.Message);
                }
            });
        }

        private void SendGoalIfMet()
        {
            var activeSession = session;
            SlotSettings settings = Settings;

            bool met;
            lock (checkLock)
            {
                // A seed with no goals is never met, since All over an empty list would be true.
                met = save != null && settings != null && settings.Goals.Count > 0
                    && ReadGoalsLocked(settings).All(goal => goal.IsMet);
            }

            if (activeSession == null || !met || State != ApConnectionState.Connected) return;

            // SetGoalAchieved is idempotent server-side and the goal is re-derived from the
            // save on every connect, so a failed send just waits for the next connection.
            Task.Run(() =>
            {
                try
                {
                    activeSession.SetGoalAchieved();
                    Plugin.Log.LogInfo("[SBG-AP] Goal reached; sent to the server.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(
                        "[SBG-AP] Could not send the goal; it will be retried on the next connection. Cause: " + ex.Message);
                }
            });
        }

        private void FlushPendingLocations()
        {
            // Copied so a Disconnect during this call can't swap the session under the send.
            var activeSession = session;
            if (State != ApConnectionState.Connected || activeSession == null)
            {
                Plugin.Log.LogInfo($"[SBG-AP] Not connected: {pendingLocations.Count} location check(s) saved until you connect.");
                return;
            }

            long[] toSend;
            lock (checkLock)
            {
                // Example: pending {10, 11, 12} with 10 in flight sends {11, 12} and marks them in
                // flight.
                toSend = pendingLocations.Where(id => !inFlightLocations.Contains(id)).ToArray();
                inFlightLocations.UnionWith(toSend);
            }
            if (toSend.Length == 0) return;

            Task.Run(() => SendChecks(activeSession, toSend));
        }

        private void SendChecks(ArchipelagoSession activeSession, long[] locationIds)
        {
            try
            {
                // Ids leave the pending list and the save only after this returns; a throw keeps
                // them pending in memory and on disk for the next login's flush.
                activeSession.Locations.CompleteLocationChecks(locationIds);
                lock (checkLock)
                {
                    pendingLocations.RemoveAll(id => locationIds.Contains(id));
                    SavePendingLocations();
                }
                Plugin.Log.LogInfo("[SBG-AP] Sent location check(s): " + string.Join(", ", locationIds));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"[SBG-AP] Could not send location check(s) {string.Join(", ", locationIds)}; "
                    + "they will be retried on the next connection. Cause: " + ex.Message);
            }
            finally
            {
                // Released whether the send worked or not, so a later flush can retry failures.
                lock (checkLock) { inFlightLocations.ExceptWith(locationIds); }
            }
        }

        internal void SendDeathLink(string cause)
        {
            var service = deathLinkService;
            // The service exists only while connected to a seed with DeathLink on.
            if (service == null || State != ApConnectionState.Connected) return;

            Task.Run(() =>
            {
                try
                {
                    service.SendDeathLink(new DeathLink(ownSlotName, cause));
                    Plugin.Log.LogInfo($"[SBG-AP] DeathLink sent: {cause}");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[SBG-AP] Could not send the DeathLink: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Returns true once the message is queued, not once the server has it.
        /// </summary>
        internal bool Say(string text)
        {
            var activeSession = session;
            if (activeSession == null || State != ApConnectionState.Connected) return false;

            Task.Run(() =>
            {
                try { activeSession.Say(text); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[SBG-AP] Could not send '{text}': {ex.Message}");
                }
            });
            return true;
        }

        private void ConnectAndLogin(string server, string slotName, string password)
        {
            try
            {
                var newSession = ArchipelagoSessionFactory.CreateSession(server, 38281);
                // Subscribed before login so a drop is seen; OnSocketClosed ignores it until State
                // is Connected.
                newSession.Socket.SocketClosed += OnSocketClosed;

                // The final true requests slot data, which OnLoginSucceeded needs to build
                // SlotSettings.
                LoginResult result = newSession.TryConnectAndLogin(
                    GAME_NAME, slotName, ItemsHandlingFlags.AllItems,
                    null, new[] { "AP" }, null,
                    string.IsNullOrEmpty(password) ? null : password, true);

                if (result is LoginSuccessful success)
                {
                    OnLoginSucceeded(newSession, slotName, success);
                    return;
                }

                // Any result other than LoginSuccessful is treated as a LoginFailure.
                var failure = (LoginFailure)result;
                Fail("Login refused: " + string.Join("; ", failure.Errors));
            }
            catch (Exception ex)
            {
                Fail("Could not connect to " + server + ": " + ex.Message);
            }
        }

        private void OnLoginSucceeded(ArchipelagoSession newSession, string slotName, LoginSuccessful success)
        {
            SlotSettings settings;
            try
            {
                settings = SlotSettings.Parse(success.SlotData);
            }
            catch (InvalidOperationException ex)
            {
                RejectLogin(newSession, ex.Message);
                return;
            }

            // null means the apworld version is accepted; any text is shown as the failure.
            string versionProblem = WorldVersionCheck.Check(settings.WorldVersion);
            if (versionProblem != null)
            {
                RejectLogin(newSession, versionProblem);
                return;
            }

            string seed = newSession.RoomState.Seed;
            ApSave existing = store.Load(seed, slotName);
            // The first connection to this seed and slot starts an empty save.
            ApSave target = existing ?? new ApSave { Seed = seed, Slot = slotName };
            // Slot data is stored with the save so RestoreLastSession can parse it offline.
            target.SlotData = new Dictionary<string, object>(success.SlotData);

            skipBacklogEffects = LateJoinPolicy.ShouldSkipBacklog(existing != null, newSession.Locations.AllLocationsChecked.Count);
            if (skipBacklogEffects)
                Plugin.Log.LogInfo("[SBG-AP] Joining a game already in progress: items received so far will unlock things but not fire their one-off effects.");

            // In-flight marks from a previous session would otherwise block these ids from being
            // flushed now.
            lock (checkLock) { inFlightLocations.Clear(); }

            ownSlotName = slotName;
            // Swapped under itemLock so an item replay can't mix the old seed's unlocks with the
            // new save.
            lock (itemLock)
            {
                Unlocks = new UnlockState();
                receivedItemNames.Clear();
                itemPosition = 0;
                save = target;
                Settings = settings;
            }

            // Ids the server already has are marked reported and dropped from the pending list.
            ResetForSave(target, new HashSet<long>(newSession.Locations.AllLocationsChecked));

            // Set before the handlers and the flush, which all return early unless connected.
            session = newSession;
            State = ApConnectionState.Connected;
            StatusDetail = $"Connected as slot {success.Slot} ({slotName}), apworld {settings.WorldVersion}, "
                + $"score needed: {settings.ScoreNeeded}.";
            Plugin.Log.LogInfo($"[SBG-AP] {StatusDetail}");
            Plugin.Log.LogInfo("[SBG-AP] Co-op: everyone in the same lobby should connect to this same slot.");

            newSession.MessageLog.OnMessageReceived += OnLogMessage;
            EnableDeathLinkIfRequested(newSession, settings);

            // The handler is attached before the existing queue is drained; skipBacklogEffects
            // applies only to this drain and is cleared right after.
            newSession.Items.ItemReceived += OnItemReceived;
            ProcessReceivedItems(newSession.Items);
            skipBacklogEffects = false;
            UnlocksChanged?.Invoke();

            // Written once here so the new slot data and the trimmed pending list reach disk even
            // when no item forced a write.
            lock (checkLock) { PersistSave(); }

            FlushPendingLocations();
            SendGoalIfMet();
        }

        private void EnableDeathLinkIfRequested(ArchipelagoSession newSession, SlotSettings settings)
        {
            if (!settings.DeathLink)
            {
                deathLinkService = null;
                return;
            }

            deathLinkService = DeathLinkProvider.CreateDeathLinkService(newSession);
            // Forwards the sender and cause to DeathLinkReceived.
            deathLinkService.OnDeathLinkReceived += link => DeathLinkReceived?.Invoke(link.Source, link.Cause);
            deathLinkService.EnableDeathLink();
            Plugin.Log.LogInfo("[SBG-AP] DeathLink is on for this seed.");
        }

        private void OnLogMessage(LogMessage message)
        {
            if (message is HintItemSendLogMessage hint)
            {
                // Hints are forwarded only when they involve this player.
                if (hint.IsRelatedToActivePlayer) ServerReply?.Invoke(hint.ToString(), true);
                return;
            }

            if (message is CommandResultLogMessage commandResult)
            {
                ServerReply?.Invoke(commandResult.ToString(), false);
                return;
            }

            // Only items this player sent to someone else; items received arrive through
            // ProcessReceivedItems.
            if (message is ItemSendLogMessage itemSend
                && itemSend.IsSenderTheActivePlayer && !itemSend.IsReceiverTheActivePlayer)
            {
                ItemSentToOtherPlayer?.Invoke(itemSend.Item.ItemName, itemSend.Receiver.Name);
            }
        }

        // Rebuilds the reported and pending checks for a save; checks the server already
        // has are dropped from the pending list.
        private void ResetForSave(ApSave target, HashSet<long> checkedOnServer)
        {
            lock (checkLock)
            {
                reportedLocations.Clear();
                pendingLocations.Clear();
                if (checkedOnServer != null) reportedLocations.UnionWith(checkedOnServer);

                // Example: saved pending {5, 6, 7} with {6} on the server leaves reported {5, 6,
                // 7}, pending {5, 7}, and save.PendingLocations {5, 7}.
                foreach (long id in target.PendingLocations.Where(id => checkedOnServer == null || !checkedOnServer.Contains(id)))
                {
                    if (reportedLocations.Add(id)) pendingLocations.Add(id);
                }

                target.PendingLocations = pendingLocations.ToList();
            }
        }

        private void RejectLogin(ArchipelagoSession rejectedSession, string message)
        {
            // The socket is closed before Fail so the rejected session is not left open.
            try { rejectedSession.Socket.DisconnectAsync(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Error while closing the rejected session: {ex.Message}");
            }

            Fail(message);
        }

        private void Fail(string message)
        {
            // save, Settings and Unlocks are kept, so the last loaded seed stays available
            // offline.
            session = null;
            State = ApConnectionState.Disconnected;
            StatusDetail = message;
            Plugin.Log.LogError($"[SBG-AP] {message}");
        }

        private void OnItemReceived(ReceivedItemsHelper helper)
        {
            ProcessReceivedItems(helper);
        }

        // Every item unlocks; only items past the saved count fire their one-off effects,
        // and none do while skipBacklogEffects is set.
        private void ProcessReceivedItems(IReceivedItemsHelper helper)
        {
            var newItems = new List<(string Name, ItemKind Kind, string Sender)>();
            bool anyReceived = false;

            lock (itemLock)
            {
                // Example: ProcessedItemCount 3 and five items dequeued: all five unlock, items 4
                // and 5 fire their effects, and the count becomes 5.
                while (helper.Any())
                {
                    ItemInfo item = helper.DequeueItem();
                    anyReceived = true;
                    itemPosition++;

                    ItemKind kind = Unlocks.Apply(item.ItemName);
                    receivedItemNames.Add(item.ItemName);
                    if (kind == ItemKind.Unknown)
                        Plugin.Log.LogWarning($"[SBG-AP] Item #{itemPosition} '{item.ItemName}' is not recognised by this mod.");

                    // Only items past the saved count move it forward, so reconnecting never
                    // replays effects already handed out.
                    if (itemPosition > save.ProcessedItemCount)
                    {
                        save.ProcessedItemCount = itemPosition;
                        if (!skipBacklogEffects) newItems.Add((item.ItemName, kind, item.Player.ToString()));
                    }
                }

                // While skipping the backlog the save is still written so ProcessedItemCount
                // catches up even with no effects fired.
                if (newItems.Count > 0 || skipBacklogEffects)
                {
                    save.ReceivedItems = receivedItemNames.ToList();
                    lock (checkLock) { PersistSave(); }
                }
            }

            // Events are raised after both locks are released.
            foreach (var (name, kind, sender) in newItems)
            {
                Plugin.Log.LogInfo($"[SBG-AP] New item: {name} ({kind}) from {sender}");
                NewItemReceived?.Invoke(name, kind, sender);
            }

            if (newItems.Count > 0)
                NewItemsReceived?.Invoke(newItems.Select(item => new ReceivedItem(item.Name, item.Kind, item.Sender)).ToList());

            if (anyReceived) UnlocksChanged?.Invoke();
        }

        private void OnSocketClosed(string reason)
        {
            // Closes during a login or after Disconnect are ignored here; Fail and Disconnect set
            // their own status.
            if (State != ApConnectionState.Connected) return;

            session = null;
            State = ApConnectionState.Disconnected;
            StatusDetail = "Connection closed: " + reason;
            Plugin.Log.LogWarning($"[SBG-AP] {StatusDetail}");
        }

        // Existing pending locations are not lost if they were never sent.
        private void SavePendingLocations()
        {
            // Caller holds checkLock and save is non-null.
            save.PendingLocations = pendingLocations.ToList();
            PersistSave();
        }

        private void PersistSave()
        {
            try
            {
                // A write failure is only logged; the in-memory state stays as it is.
                store.Save(save);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"[SBG-AP] Could not write the save file for slot {save.Slot}. Progress is still on the server. Cause: {ex.Message}");
            }
        }
    }
}
