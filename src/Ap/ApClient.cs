/*
 * Keeps one Archipelago session for the golf mod in step with the player's progress file.
 * ConnectAsync runs the login on a threadpool task. OnLoginSucceeded then parses the slot
 * settings, loads or creates the save for this seed and slot, rebuilds unlocks by replaying every
 * item, wires up the server callbacks, and flushes queued checks and the goal. Checks enter
 * through ReportLocation, are saved at once, and leave through FlushPendingLocations and
 * SendChecks, where inFlightLocations keeps an id off two sends at the same time. checkLock guards
 * the check sets and save writes, and itemLock guards the item replay; when both are held,
 * itemLock is always taken first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Archipelago.MultiClient.Net;
using Archipelago.MultiClient.Net.BounceFeatures.DeathLink;
using Archipelago.MultiClient.Net.Enums;
using Archipelago.MultiClient.Net.Models;
using SbgArchipelago.Core;

namespace SbgArchipelago.Ap;

/// <summary>
/// Owns the Archipelago connection: connect, login, receive items, report checks and goal progress.
///
/// Threading: the network calls (TryConnectAndLogin, CompleteLocationChecks, SetGoalAchieved) are
/// blocking, so they run on threadpool tasks. Items are processed strictly in order, so the save's
/// processed item count is safe to use as a "how far we have got" cursor.
/// </summary>
internal sealed class ApClient
{
    /// <summary>
    /// Sent as the game name at login, so it must match the game the slot was generated for.
    /// </summary>
    internal const string GAME_NAME = "Super Battle Golf";

    /// <summary>
    /// Guards reportedLocations, pendingLocations, inFlightLocations and the save's check and goal
    /// data, because send tasks and server callbacks touch them off the main thread.
    /// </summary>
    private readonly object checkLock = new();
    /// <summary>
    /// Guards the item replay state (Unlocks, receivedItemNames, itemPosition) and the swap of save
    /// and Settings at login.
    /// </summary>
    private readonly object itemLock = new();
    private readonly ApSaveStore store;

    /// <summary>
    /// A location is added here once, whether the server reported it or the player hit it locally;
    /// the result of Add is what makes ReportLocation idempotent.
    /// </summary>
    private readonly HashSet<long> reportedLocations = new();    // every check in the slot, by id
    /// <summary>
    /// Mirrors save.PendingLocations, and every change is written through SavePendingLocations, so
    /// a check made offline survives a restart.
    /// </summary>
    private readonly List<long> pendingLocations = new();        // checked but not yet sent
    /// <summary>
    /// Ids are added in FlushPendingLocations and always removed in the finally block of
    /// SendChecks, whether the send worked or not.
    /// </summary>
    private readonly HashSet<long> inFlightLocations = new();    // on a send task right now

    /// <summary>
    /// Human-readable text for DescribeStatus and the UI, set on connect, on login, on failure and
    /// when the socket closes.
    /// </summary>
    internal string StatusDetail { get; private set; } = "Not connected.";

    /// <summary>Every hint on this slot, refreshed by the server.</summary>
    internal IReadOnlyList<HintEntry> Hints => hints;
    /// <summary>
    /// Volatile because the hint callback replaces the whole list from a library thread, so a
    /// reader gets the old list or the new one, never one half built.
    /// </summary>
    private volatile IReadOnlyList<HintEntry> hints = new List<HintEntry>();

    /// <summary>
    /// The save for the current seed and slot. It stays null until RestoreLastSession or a login,
    /// and most check methods return early while it is null.
    /// </summary>
    private ApSave? save;
    private ArchipelagoSession? session;
    /// <summary>
    /// Counts the items dequeued since the last login and is compared with save.ProcessedItemCount
    /// to tell a replayed item from a new one.
    /// </summary>
    private int itemPosition;

    /// <summary>True only while replaying items the server sent before we joined; they unlock
    /// without being announced.</summary>
    private bool skipBacklogEffects;

    /// <summary>
    /// The store is kept for the client's whole lifetime; every save read and write goes through
    /// it.
    /// </summary>
    internal ApClient(ApSaveStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Null unless the current seed turned DeathLink on; SendDeathLink sends nothing while it is
    /// null.
    /// </summary>
    private DeathLinkService? deathLinkService;
    /// <summary>
    /// Set at login and used as the source of outgoing bounces; Disconnect leaves it set.
    /// </summary>
    private string? ownSlotName;

    /// <summary>This player's own slot name, so a DeathLink of our own is not played back at us.</summary>
    internal string OwnSlotName => ownSlotName ?? string.Empty;

    /// <summary>What the client has received from the server.</summary>
    internal UnlockState Unlocks { get; private set; } = new();

    /// <summary>
    /// A new item arrived: the item name, its kind, and who sent it.
    /// </summary>
    internal event Action<string, ItemKind, string>? NewItemReceived;

    /// <summary>The new items of one batch, displayed as one summary instead of one by one.</summary>
    internal event Action<IReadOnlyList<ReceivedItem>>? NewItemsReceived;

    /// <summary>One of our own checks just went out to another player: location name, the item
    /// handed over, its recipient, and whether the recipient is this player. Fires only for our
    /// own sends, not for items we received.</summary>
    internal event Action<string, string, string, bool>? CheckSent;

    /// <summary>Someone in the co-op died (a DeathLink bounce); source and cause.</summary>
    internal event Action<string, string>? DeathLinkReceived;

    /// <summary>A !command result or a hint concerning this player from the server, and whether
    /// it should be highlighted.</summary>
    internal event Action<string, bool>? ServerReply;

    /// <summary>The unlock set changed (an item arrived).</summary>
    internal event Action? UnlocksChanged;

    /// <summary>The hint list changed.</summary>
    internal event Action? HintsChanged;

    /// <summary>
    /// Goes from Disconnected to Connecting in ConnectAsync, to Connected on a good login, and back
    /// to Disconnected on failure, on Disconnect or when the socket closes; the send methods use it
    /// as a gate.
    /// </summary>
    internal ApConnectionState State { get; private set; } = ApConnectionState.Disconnected;

    /// <summary>True once a seed has been connected to this session; stays true through a dropped
    /// connection, so the UI can keep showing the last known script without offering to Start.</summary>
    internal bool HasLiveSeed { get; private set; }

    /// <summary>What the apworld decided for the current seed. Null until connected.</summary>
    internal SlotSettings? Settings { get; private set; }

    /// <summary>
    /// Builds the status line on demand; the pending count is read under checkLock because send
    /// tasks change that list at the same time.
    /// </summary>
    internal string DescribeStatus()
    {
        var unlockSummary = Settings is null ? "no seed loaded" : Unlocks.Summary(Settings.StartingPowerCap, Settings.PowerCapIncrement);
        int pending;
        lock (checkLock) { pending = pendingLocations.Count; }
        return string.Format(
            "{0}: {1} Unlocks: {2}. Checks waiting to send: {3}.",
            State, StatusDetail, unlockSummary, pending);
    }

    /// <summary>
    /// Answers from the local set, which holds the checks the server knows plus those still waiting
    /// to send, so a hole reported offline already reads as checked.
    /// </summary>
    internal bool IsLocationChecked(long locationId)
    {
        lock (checkLock) return reportedLocations.Contains(locationId);
    }

    /// <summary>
    /// Searches the ordered list in full; a duplicate name does not change the answer.
    /// </summary>
    internal bool HasReceivedItem(string itemName)
    {
        lock (itemLock) return receivedItemNames.Contains(itemName);
    }
    /// <summary>
    /// Rebuilt from scratch at every login and copied into save.ReceivedItems, so
    /// RestoreLastSession can rebuild unlocks without a server.
    /// </summary>
    private readonly List<string> receivedItemNames = new(); // in order, so a save is self-contained

    /// <summary>The player's progress towards each goal of the seed; empty while no seed is loaded.</summary>
    internal IReadOnlyList<GoalProgress> ReadGoals()
    {
        // Read once before the lock, so the null test and the goal read use the same settings
        // object.
        var settings = Settings;
        lock (checkLock)
        {
            // Without a seed or a save this returns an empty list, not goals with zero progress.
            if (save is null || settings is null) return new List<GoalProgress>();
            return ReadGoalsLocked(settings);
        }
    }

    /// <summary>
    /// Reloads the seed saved last, without a server, so its settings and unlocks are known
    /// when AP was not running at startup.
    /// </summary>
    internal void RestoreLastSession()
    {
        var last = store.LoadLastSession();
        // Nothing is restored when there is no last session or it was saved without slot data; the
        // client stays empty.
        if (last?.SlotData is null) return;

        // Settings are parsed first, so a parse failure returns before the save or the unlocks are
        // touched.
        try { Settings = SlotSettings.Parse(last.SlotData); }
        catch (System.InvalidOperationException e)
        {
            Plugin.Log.LogWarning($"[SBG-AP] Could not restore the last session ({last.Slot}): {e.Message}");
            return;
        }

        save = last;
        // The null server list means nothing is known to be checked on the server, so every saved
        // pending id goes back into the queue and into reportedLocations.
        ResetForSave(last, checkedOnServer: null);
        Unlocks = new UnlockState();
        receivedItemNames.AddRange(last.ReceivedItems);
        // Applies the names in their saved order, the same way ProcessReceivedItems applied them.
        foreach (var item in last.ReceivedItems) Unlocks.Apply(item);

        StatusDetail = $"Not connected. Restored the last session for slot {last.Slot} (offline).";
        Plugin.Log.LogInfo($"[SBG-AP] {StatusDetail} {last.PendingLocations.Count} check(s) waiting to send.");
    }

    internal void ConnectAsync(string server, string slotName, string password)
    {
        // Only a fully disconnected client may start; a second call while Connecting would
        // otherwise run two logins at once.
        if (State != ApConnectionState.Disconnected)
        {
            Plugin.Log.LogWarning($"[SBG-AP] Already {State}. Run apDisconnect first.");
            return;
        }

        // Set before the task starts, so a call made straight after this one is refused.
        State = ApConnectionState.Connecting;
        StatusDetail = $"Connecting to {server} as {slotName}...";
        Plugin.Log.LogInfo($"[SBG-AP] {StatusDetail}");

        // The task is not awaited; its result comes back only through State, StatusDetail and the
        // events.
        _ = Task.Run(() => ConnectAndLogin(server, slotName, password));
    }

    internal void Disconnect()
    {
        // The field is cleared first, so send paths that copy it see null and stop; the socket is
        // closed afterwards through the copied reference.
        var activeSession = session;
        session = null;
        deathLinkService = null;
        // Save, Settings and Unlocks are kept, so the last seed's progress stays readable offline.
        hints = new List<HintEntry>();

        State = ApConnectionState.Disconnected;
        HasLiveSeed = false;
        StatusDetail = "Not connected.";

        // The task returned by DisconnectAsync is not awaited; only an exception thrown
        // synchronously is caught here.
        try { activeSession?.Socket.DisconnectAsync(); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[SBG-AP] Error while disconnecting: {e.Message}"); }
    }

    /// <summary>
    /// Marks a location as checked. Idempotent: re-reporting an already-sent check is a no-op,
    /// which is what makes it safe to call again after every load.
    /// </summary>
    internal void ReportLocation(long locationId)
    {
        lock (checkLock)
        {
            // Returns when no save is loaded or the id is already in reportedLocations, so a
            // repeat call neither queues nor writes anything.
            if (save is null || !reportedLocations.Add(locationId)) return;
            pendingLocations.Add(locationId);
            // The queue is saved before any send is tried, so the check is already on disk if the
            // send never completes.
            SavePendingLocations();
        }

        // Called outside the lock because it takes checkLock itself; while disconnected it only
        // logs.
        FlushPendingLocations();
    }

    /// <summary>
    /// Records a hole result: holes played, and (for an under-par goal) the best score under par.
    /// Progress is saved at once; it is published and the goal sent only while connected.
    /// </summary>
    internal GoalReport UpdateGoal(int holeGlobalIndex, int strokes, int par)
    {
        // Read once, so the whole update works against one settings object even if a login
        // replaces it meanwhile.
        var settings = Settings;

        IReadOnlyList<GoalProgress> before;
        IReadOnlyList<GoalProgress> after;

        lock (checkLock) // reportedLocations is read under this lock elsewhere
        {
            // With no seed or no save this returns a default GoalReport, and nothing is recorded.
            if (save is null || settings is null) return default;

            // The before and after snapshots are taken under the same lock, so the comparison
            // below sees only this hole's change.
            before = ReadGoalsLocked(settings);

            // The save is written only when the hole improved something; an equal or worse result
            // writes nothing.
            if (ApplyHoleToGoalsLocked(settings, holeGlobalIndex, strokes, par)) PersistSave();

            after = ReadGoalsLocked(settings);
        }

        var moved = new List<GoalProgress>();
        // Both lists follow settings.Goals in the same order, so index i names the same goal in
        // each. A goal is listed whenever its hole count or under-par total moved, met or not: for
        // example, HolesDone going from 3 to 4 of 18 is listed.
        for (var i = 0; i < after.Count; i++)
        {
            if (after[i].HolesDone != before[i].HolesDone || after[i].UnderParTotal != before[i].UnderParTotal) moved.Add(after[i]);
        }

        var report = new GoalReport(after, moved);
        // Publishing and the goal send happen outside the lock, and both return at once unless the
        // client is connected.
        PublishGoalProgress(settings, after);
        // SendGoalIfMet reads the goals again under the lock before it sends anything.
        if (report.AllMet) SendGoalIfMet();
        return report;
    }

    /// <summary>Updates the save file from one hole; the caller holds the check lock. Returns
    /// whether anything changed.</summary>
    private bool ApplyHoleToGoalsLocked(SlotSettings settings, int hole, int strokes, int par)
    {
        var changed = false;

        // The all-holes and hole-count goals count the same set, save.GoalHoles, which holds each
        // hole index at most once.
        var completionGoal = settings.Goals.Contains(GoalType.AllHoles)
                          || settings.Goals.Contains(GoalType.HoleCount);
        // A hole counts only when ScoreRule accepts the strokes for the seed's GoalScore, and a
        // later worse round never removes it.
        if (completionGoal && ScoreRule.IsMet(settings.GoalScore, strokes, par) && !save!.GoalHoles.Contains(hole))
        {
            save.GoalHoles.Add(hole);
            changed = true;
        }

        if (settings.Goals.Contains(GoalType.UnderParTotal))
        {
            // A positive value means under par: par 4 in 3 strokes gives 1, and in 6 strokes gives
            // -2. Only the best value per hole is kept, so 1 followed by -2 leaves 1. A hole's
            // first result is stored even when it is over par.
            var underPar = par - strokes;
            if (!save!.HoleBestUnderPar.TryGetValue(hole, out var best) || underPar > best)
            {
                save.HoleBestUnderPar[hole] = underPar;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Returns one entry per goal in settings.Goals order, which UpdateGoal relies on when it
    /// compares the two lists.
    /// </summary>
    private IReadOnlyList<GoalProgress> ReadGoalsLocked(SlotSettings settings) =>
        settings.Goals.Select(goal => ReadGoalLocked(settings, goal)).ToList();

    /// <summary>The player's progress towards one goal. Needs <see cref="checkLock"/>.</summary>
    private GoalProgress ReadGoalLocked(SlotSettings settings, GoalType goal)
    {
        var required = settings.RequiredHolesFor(goal);

        switch (goal)
        {
            case GoalType.UnderParTotal:
                // The goal is met only with a non-null total that reaches GoalUnderPar. When the
                // total is null, the number shown falls back to the total over every hole known so
                // far, and then to 0.
                var total = GoalRule.BestHolesTotal(save!.HoleBestUnderPar.Values, required);
                var shownTotal = total ?? GoalRule.BestHolesTotal(save.HoleBestUnderPar.Values,
                                                                   save.HoleBestUnderPar.Count);
                return new GoalProgress(goal, save.HoleBestUnderPar.Count, required,
                    total is not null && total.Value >= settings.GoalUnderPar,
                    shownTotal ?? 0);

            // A hole counts only when every location the seed expects on it is in
            // reportedLocations, which includes checks still waiting to send.
            case GoalType.AllChecks:
                var done = settings.HolesWithLocations
                    .Count(hole => settings.ExpectedLocationsFor(hole).All(reportedLocations.Contains));
                return new GoalProgress(goal, done, required,
                    GoalRule.IsMet(done, required), null);

            // AllHoles, HoleCount and any other goal type read the count of holes that met the
            // score rule; RequiredHolesFor sets how many are needed.
            default:
                var holes = save!.GoalHoles.Count;
                return new GoalProgress(goal, holes, required,
                    GoalRule.IsMet(holes, required), null);
        }
    }

    /// <summary>
    /// Publishes the per-goal numbers the apworld's tracker reads, one entry per goal the seed
    /// demands: holes done out of holes required, or for the par goal the score against the par
    /// needed.
    /// </summary>
    private void PublishGoalProgress(SlotSettings settings, IReadOnlyList<GoalProgress> goals)
    {
        // Copied, so a Disconnect running at the same time cannot null the field between the test
        // and the write.
        var activeSession = session;
        // Skipped while offline or when the seed gives no storage key; the progress stays in the
        // save and goes out with the next hole played while connected.
        if (activeSession is null || State != ApConnectionState.Connected
            || string.IsNullOrEmpty(settings.GoalProgressKey)) return;

        // The par goal reports its total against GoalUnderPar, using 0 when no total is known; the
        // other goals report holes done against holes required.
        var value = GoalProgressText.Join(goals.Select(goal =>
            goal.Goal == GoalType.UnderParTotal
                ? GoalProgressText.Entry(goal.Goal, goal.UnderParTotal.GetValueOrDefault(), settings.GoalUnderPar, goal.IsMet)
                : GoalProgressText.Entry(goal.Goal, goal.HolesDone, goal.HolesRequired, goal.IsMet)));

        // The data-storage write blocks, so it runs on a threadpool task; a failure is logged and
        // not retried here.
        _ = Task.Run(() =>
        {
            try { activeSession.DataStorage[settings.GoalProgressKey!] = value; }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Could not publish the goal progress for the tracker: {e.Message}");
            }
        });
    }

    private void SendGoalIfMet()
    {
        var activeSession = session;
        var settings = Settings;
        var allMet = false;
        lock (checkLock)
        {
            // A seed with no goals never counts as met, because All over an empty list would
            // return true.
            allMet = save is not null && settings is not null && settings.Goals.Count > 0
                     && ReadGoalsLocked(settings).All(goal => goal.IsMet);
        }
        if (activeSession is null || !allMet || State != ApConnectionState.Connected) return;

        // Idempotent on the server, so repeating it after every hole is safe.
        _ = Task.Run(() =>
        {
            try
            {
                activeSession.SetGoalAchieved();
                Plugin.Log.LogInfo("[SBG-AP] Goal reached; sent to the server.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[SBG-AP] Could not send the goal; it will be retried on the next connection. Cause: {e.Message}");
            }
        });
    }

    private void FlushPendingLocations()
    {
        var activeSession = session;
        // While offline, checks stay queued in memory and in the save, and the network is not
        // touched.
        if (State != ApConnectionState.Connected || activeSession is null)
        {
            Plugin.Log.LogInfo($"[SBG-AP] Not connected: {pendingLocations.Count} location check(s) saved until you connect.");
            return;
        }

        long[] toSend;
        lock (checkLock)
        {
            // Never put the same check on two send tasks at once. Both would be processed by
            // the server (chats twice, effects twice); the second to land leaves the first's
            // id pending forever, so it would stay unsent until the next reconnect.
            toSend = pendingLocations.Where(id => !inFlightLocations.Contains(id)).ToArray();
            // Marked in flight inside the same lock that selected them, so a flush running at the
            // same time sees them as taken.
            inFlightLocations.UnionWith(toSend);
        }

        // Nothing new to send when every pending id is already on a task.
        if (toSend.Length == 0) return;

        // The copied session is passed in, so the task sends on the connection that was live when
        // the batch was chosen.
        _ = Task.Run(() => SendChecks(activeSession, toSend));
    }

    private void SendChecks(ArchipelagoSession activeSession, long[] locationIds)
    {
        try
        {
            // This call blocks. If it throws, the removal below is skipped and the ids stay
            // pending for a later flush.
            activeSession.Locations.CompleteLocationChecks(locationIds);
            lock (checkLock)
            {
                // The server has definitely got them, even if our save write fails below.
                pendingLocations.RemoveAll(id => locationIds.Contains(id));
                SavePendingLocations();
            }

            Plugin.Log.LogInfo($"[SBG-AP] Sent location check(s): {string.Join(", ", locationIds)}");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[SBG-AP] Could not send location check(s) {string.Join(", ", locationIds)}; they will be retried on the next connection. Cause: {e.Message}");
        }
        finally
        {
            // Runs on success and on failure alike, so an id whose send failed can be picked up by
            // the next flush.
            lock (checkLock) inFlightLocations.ExceptWith(locationIds);
        }
    }

    /// <summary>
    /// Sends a DeathLink bounce (we died). No-op unless the connection asked for DeathLink.
    /// Works only while connected, silently otherwise: a death while playing offline is not an error.
    /// </summary>
    internal void SendDeathLink(string cause)
    {
        // Copied and tested so a seed with DeathLink off, or an offline client, sends nothing and
        // logs nothing.
        var service = deathLinkService;
        if (service is null || State != ApConnectionState.Connected) return;

        _ = Task.Run(() =>
        {
            try
            {
                // The slot name goes out as the source; incoming bounces carry it back in
                // link.Source, which callers can compare with OwnSlotName.
                service.SendDeathLink(new DeathLink(ownSlotName!, cause));
                Plugin.Log.LogInfo($"[SBG-AP] DeathLink sent: {cause}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Could not send the DeathLink: {e.Message}");
            }
        });
    }

    /// <summary>
    /// The caller holds checkLock; the list is copied so the save never shares the live queue.
    /// </summary>
    private void SavePendingLocations()
    {
        save!.PendingLocations = pendingLocations.ToList();
        PersistSave();
    }

    /// <summary>
    /// Callers take checkLock first so the save is not changed during the write. A write failure is
    /// logged and swallowed, and the next successful write brings the file up to date.
    /// </summary>
    private void PersistSave()
    {
        try { store.Save(save!); }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"[SBG-AP] Could not write the save file for slot {save!.Slot}. Progress is still on the server. Cause: {e.Message}");
        }
    }

    /// <summary>
    /// The connect/login half of the connect flow, run on a threadpool task. Every network call
    /// here blocks, so it must not run on the Unity main thread. Continues on OnLoginSucceeded.
    /// </summary>
    private void ConnectAndLogin(string server, string slotName, string password)
    {
        try
        {
            var newSession = ArchipelagoSessionFactory.CreateSession(server, 38281);
            // Attached before login, so once the state is Connected a dropped socket reaches
            // OnSocketClosed.
            newSession.Socket.SocketClosed += OnSocketClosed;

            // Asks for all items, including those from this world and the starting inventory, and
            // for slot data, with the AP tag; an empty password is sent as null.
            var result = newSession.TryConnectAndLogin(
                GAME_NAME, slotName, ItemsHandlingFlags.AllItems, null, new[] { "AP" }, null,
                string.IsNullOrEmpty(password) ? null : password, true);

            if (result is LoginSuccessful success)
            {
                OnLoginSucceeded(newSession, slotName, success);
                return;
            }

            // Any result other than LoginSuccessful is a LoginFailure, whose list of errors
            // becomes the status text.
            var failure = (LoginFailure)result;
            Fail($"Login refused: {string.Join("; ", failure.Errors)}");
        }
        catch (System.Exception e)
        {
            // Any exception while connecting or logging in ends in a failed state, and the session
            // field is never set on this path.
            Fail($"Could not connect to {server}: {e.Message}");
        }
    }

    private void OnLoginSucceeded(ArchipelagoSession newSession, string slotName, LoginSuccessful success)
    {
        SlotSettings settings;
        try
        {
            // If the slot data cannot be parsed, the new session is closed and the previous save
            // and settings stay in place.
            settings = SlotSettings.Parse(success.SlotData);
        }
        catch (System.InvalidOperationException e)
        {
            RejectLogin(newSession, e.Message);
            return;
        }

        // A non-null result means the apworld version does not fit this mod, and that message
        // becomes the status text.
        var versionMismatch = WorldVersionCheck.Check(settings.WorldVersion);
        if (versionMismatch is not null)
        {
            RejectLogin(newSession, versionMismatch);
            return;
        }

        var seed = newSession.RoomState.Seed;
        // Saves are keyed by room seed and slot name, so each seed and slot keeps its own
        // progress.
        var existing = store.Load(seed, slotName);
        var target = existing ?? new ApSave { Seed = seed, Slot = slotName };
        // The slot data is copied into the save so that RestoreLastSession can parse the settings
        // without a server.
        target.SlotData = new Dictionary<string, object>(success.SlotData);

        // A player who joins a slot that already has checks, with no local save, gets the
        // items received so far without their one-off effects.
        skipBacklogEffects = existing is null && newSession.Locations.AllLocationsChecked.Count > 0;
        // Only the first replay after this login skips effects; the flag is cleared once
        // ProcessReceivedItems returns.
        if (skipBacklogEffects)
            Plugin.Log.LogInfo("[SBG-AP] Joining a game already in progress: items received so far will unlock things but not fire their one-off effects.");

        // A check from a dead connection may have completed on the server after we stopped
        // waiting for its answer; the new server's checked list is the authority.
        lock (checkLock) inFlightLocations.Clear();

        // Set before DeathLink is enabled, so every bounce this session sends carries the name.
        ownSlotName = slotName;

        // All item-side state is swapped together under itemLock, so a replay running at the same
        // time sees either the old seed or the new one.
        lock (itemLock)
        {
            Unlocks = new UnlockState();
            receivedItemNames.Clear();
            itemPosition = 0;            // full resync on connect; the save file says where to resume later
            save = target;
            Settings = settings;
        }

        // The server's checked list fills reportedLocations, and saved offline checks that the
        // server does not have go back into the queue.
        ResetForSave(target, new HashSet<long>(newSession.Locations.AllLocationsChecked));

        // session and State are set only after the save and the sets are ready, so no send path
        // starts on half-built state.
        session = newSession;
        State = ApConnectionState.Connected;
        HasLiveSeed = true;
        StatusDetail = $"Connected as slot {success.Slot} ({slotName}), apworld {settings.WorldVersion}, "
                     + $"score needed: {settings.ScoreNeeded}.";

        Plugin.Log.LogInfo($"[SBG-AP] {StatusDetail}");
        Plugin.Log.LogInfo("[SBG-AP] Co-op: everyone in the same lobby should connect to this same slot.");

        // The handlers are attached after save and Settings are in place, so any callback finds
        // them set.
        newSession.MessageLog.OnMessageReceived += OnLogMessage;
        newSession.Locations.CheckedLocationsUpdated += OnCheckedLocationsUpdated;
        TrackHints(newSession);

        EnableDeathLinkIfRequested(newSession, settings);

        // The handler is attached before the backlog is drained; both paths go through
        // ProcessReceivedItems under itemLock, so they run one after the other.
        newSession.Items.ItemReceived += OnItemReceived;
        // Drains every item the server has sent so far; because itemPosition restarted at 0, items
        // up to save.ProcessedItemCount only unlock and are not announced.
        ProcessReceivedItems(newSession.Items);
        skipBacklogEffects = false;

        // Raised even when the backlog is empty, because Unlocks was replaced with a new object
        // above.
        UnlocksChanged?.Invoke();

        // Writes the save once, with the new slot data, the replayed items and the merged queue.
        lock (checkLock) PersistSave();
        // Queued offline checks go out first; then the goal is sent if the saved progress already
        // meets it.
        FlushPendingLocations();
        SendGoalIfMet();
    }

    private void OnCheckedLocationsUpdated(System.Collections.ObjectModel.ReadOnlyCollection<long> newChecks)
    {
        lock (checkLock)
        {
            // Checks made elsewhere on this slot, for example by a co-op player, become known
            // locally, so ReportLocation will not queue them again.
            foreach (var id in newChecks) reportedLocations.Add(id);
        }
    }

    /// <summary>Keeps the hint list current: follows it on the server and resolves the raw ids
    /// into readable names as hints arrive.</summary>
    private void TrackHints(ArchipelagoSession newSession)
    {
        try
        {
            newSession.Hints.TrackHints(updated =>
            {
                // The callback may run on a library thread, so it replaces the whole list in a
                // single assignment to the volatile field.
                hints = ResolveHints(newSession, updated);
                HintsChanged?.Invoke();
            }, true);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[SBG-AP] Could not follow the hints, so the tracker will not list them: {e.Message}");
        }
    }

    /// <summary>Item, location, and player names instead of the ids the server sends.</summary>
    private static IReadOnlyList<HintEntry> ResolveHints(ArchipelagoSession activeSession, Hint[]? updated)
    {
        var entries = new List<HintEntry>();
        // A null update counts as no hints and gives an empty list.
        foreach (var hint in updated ?? System.Array.Empty<Hint>())
        {
            try
            {
                // Item names are looked up in the receiving player's game and location names in
                // the finding player's game, because an id only has meaning inside one game.
                var itemGame = activeSession.Players.GetPlayerInfo(hint.ReceivingPlayer)?.Game;
                var locationGame = activeSession.Players.GetPlayerInfo(hint.FindingPlayer)?.Game;
                entries.Add(new HintEntry(
                    activeSession.Items.GetItemName(hint.ItemId, itemGame) ?? $"Item {hint.ItemId}",
                    activeSession.Locations.GetLocationNameFromId(hint.LocationId, locationGame) ?? $"Location {hint.LocationId}",
                    activeSession.Players.GetPlayerAlias(hint.FindingPlayer),
                    activeSession.Players.GetPlayerAlias(hint.ReceivingPlayer),
                    hint.Entrance,
                    hint.Found));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[SBG-AP] Skipped a hint that could not be read: {e.Message}");
            }
        }
        return entries;
    }

    /// <summary>Turns DeathLink bounces on when the connection asked for them; otherwise leaves
    /// the service off so no bounce is sent or acted on.</summary>
    private void EnableDeathLinkIfRequested(ArchipelagoSession newSession, SlotSettings settings)
    {
        // When DeathLink is off, the field is cleared so SendDeathLink does nothing and no handler
        // is attached.
        if (!settings.DeathLink)
        {
            deathLinkService = null;
            return;
        }

        deathLinkService = DeathLinkProvider.CreateDeathLinkService(newSession);
        // The handler is attached before EnableDeathLink, so it is in place as soon as bounces can
        // arrive.
        deathLinkService.OnDeathLinkReceived += link => DeathLinkReceived?.Invoke(link.Source, link.Cause);
        deathLinkService.EnableDeathLink();
        Plugin.Log.LogInfo("[SBG-AP] DeathLink is on for this seed.");
    }

    /// <summary>
    /// Routes a server message: a hint concerning this player and a !command result go to
    /// <see cref="ServerReply"/>, and an item sent from one of our own checks goes to <see cref="CheckSent"/>.
    /// </summary>
    private void OnLogMessage(Archipelago.MultiClient.Net.MessageLog.Messages.LogMessage message)
    {
        // Tested before the general item-send case and always returns, so a hint message never
        // reaches CheckSent.
        if (message is Archipelago.MultiClient.Net.MessageLog.Messages.HintItemSendLogMessage hintReply)
        {
            // A hint that concerns this player is shown highlighted.
            if (hintReply.IsRelatedToActivePlayer) ServerReply?.Invoke(hintReply.ToString(), true);
            return;
        }

        if (message is Archipelago.MultiClient.Net.MessageLog.Messages.CommandResultLogMessage commandReply)
        {
            ServerReply?.Invoke(commandReply.ToString(), false);
            return;
        }

        // Any other message type is ignored.
        if (message is not Archipelago.MultiClient.Net.MessageLog.Messages.ItemSendLogMessage itemSend) return;

        // Only sends from this slot are reported; the last argument tells the UI whether the item
        // stayed with this player.
        if (itemSend.IsSenderTheActivePlayer)
            CheckSent?.Invoke(itemSend.Item.LocationName, itemSend.Item.ItemName, itemSend.Receiver.Name, itemSend.IsReceiverTheActivePlayer);
    }

    /// <summary>Sends whatever the player typed in the chat panel. False when not connected.
    /// Blocking socket write, so it runs on a threadpool task.</summary>
    internal bool Say(string text)
    {
        var activeSession = session;
        if (activeSession is null || State != ApConnectionState.Connected) return false;

        _ = Task.Run(() =>
        {
            try { activeSession.Say(text); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[SBG-AP] Could not send '{text}': {e.Message}"); }
        });
        // True means the text was handed to a task, not that the server received it.
        return true;
    }

    /// <summary>
    /// Loads the in-memory report/pending sets from a save: what the server had at login
    /// (a check the server has is never re-sent), and then the checks the player hit while
    /// offline go back into the queue.
    /// </summary>
    private void ResetForSave(ApSave target, HashSet<long>? checkedOnServer)
    {
        lock (checkLock)
        {
            reportedLocations.Clear();
            pendingLocations.Clear();

            // Null means the server's list is unknown, as in an offline restore; then only the
            // saved queue fills reportedLocations.
            if (checkedOnServer != null) reportedLocations.UnionWith(checkedOnServer);

            // Offline checks that the server already has are dropped: for example, a saved queue
            // of 3 and 7 with 7 on the server queues only 3.
            foreach (var id in target.PendingLocations.Where(id => checkedOnServer?.Contains(id) != true))
            {
                // The Add test also drops ids that appear twice in the saved queue.
                if (reportedLocations.Add(id)) pendingLocations.Add(id);
            }

            // The save's queue is rewritten to match but is not written to disk here; a later
            // PersistSave stores it.
            target.PendingLocations = pendingLocations.ToList();
        }
    }

    private void RejectLogin(ArchipelagoSession rejectedSession, string message)
    {
        // The rejected session is closed before Fail records the message.
        try { rejectedSession.Socket.DisconnectAsync(); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[SBG-AP] Error while closing the rejected session: {e.Message}"); }

        Fail(message);
    }

    private void Fail(string message)
    {
        // Save, Settings and Unlocks are left as they were, so a refused login does not wipe the
        // restored offline state.
        session = null;
        State = ApConnectionState.Disconnected;
        StatusDetail = message;
        Plugin.Log.LogError($"[SBG-AP] {message}");
    }

    // --- item receiving -----------------------------------------------------

    private void OnItemReceived(Archipelago.MultiClient.Net.Helpers.ReceivedItemsHelper helper)
    {
        // Library callback for items that arrive while connected; it shares the replay logic with
        // the login path.
        ProcessReceivedItems(helper);
    }

    /// <summary>
    /// Applies every pending item in order.
    /// </summary>
    private void ProcessReceivedItems(Archipelago.MultiClient.Net.Helpers.IReceivedItemsHelper helper)
    {
        // Items to announce are collected under the lock and announced after it is released, so
        // event handlers never run while itemLock is held.
        var toAnnounce = new List<(string Name, ItemKind Kind, string From)>();
        var any = false;

        lock (itemLock)
        {
            // Dequeues until nothing is left; the helper hands items out in the order the server
            // sent them.
            while (helper.Any())
            {
                var item = helper.DequeueItem();
                any = true;
                // Positions start at 1: the first item dequeued after a login is item 1.
                itemPosition++;

                // The unlock is applied whether or not we replay the effect, so checks are accurate.
                var kind = Unlocks.Apply(item.ItemName);
                receivedItemNames.Add(item.ItemName);
                // Unknown names are still counted and stored, so positions stay aligned with the
                // server's item list.
                if (kind == ItemKind.Unknown)
                    Plugin.Log.LogWarning($"[SBG-AP] Item #{itemPosition} '{item.ItemName}' is not recognised by this mod.");

                // Example: with ProcessedItemCount 4 and six items replayed, items 1 to 4 only
                // unlock, while items 5 and 6 raise the count to 6 and are announced.
                if (itemPosition > save!.ProcessedItemCount)
                {
                    // New to this player: record it, and announce it unless we are catching up
                    // after joining someone else's session.
                    save.ProcessedItemCount = itemPosition;

                    // While the backlog is being skipped, the count still moves forward, so these
                    // items are never announced on a later login.
                    if (!skipBacklogEffects)
                        toAnnounce.Add((item.ItemName, kind, item.Player.ToString()));
                }
            }

            // The save is written when something new arrived or after joining a game in progress,
            // so it holds the full item list and count; a plain replay of known items writes
            // nothing.
            if (toAnnounce.Count > 0 || skipBacklogEffects)
            {
                save!.ReceivedItems = receivedItemNames.ToList();
                // checkLock is taken inside itemLock here, and no path takes the two the other way
                // round.
                lock (checkLock) PersistSave();
            }
        }

        foreach (var (name, kind, from) in toAnnounce)
        {
            Plugin.Log.LogInfo($"[SBG-AP] New item: {name} ({kind}) from {from}");
            NewItemReceived?.Invoke(name, kind, from);
        }
        // The batch event fires once with all the new items, after the per-item events.
        if (toAnnounce.Count > 0)
            NewItemsReceived?.Invoke(toAnnounce.Select(item => new ReceivedItem(item.Name, item.Kind, item.From)).ToList());

        // Raised for any dequeued item, even one already known, because the unlock state was
        // rebuilt.
        if (any) UnlocksChanged?.Invoke();
    }

    private void OnSocketClosed(string reason)
    {
        // A close while Connecting or after Disconnect is ignored; a failed login reports through
        // Fail instead.
        if (State != ApConnectionState.Connected) return;
        // Save, Settings and HasLiveSeed are kept, so the UI goes on showing the last seed.
        session = null;
        State = ApConnectionState.Disconnected;
        StatusDetail = $"Connection closed: {reason}";
        Plugin.Log.LogWarning($"[SBG-AP] {StatusDetail}");
    }
}
