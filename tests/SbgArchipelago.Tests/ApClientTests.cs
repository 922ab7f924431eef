// The mod's Archipelago side through ApClient itself, against the server stand-in started in-process on a free
// loopback port with stubs/ApServer/room.json: login and its refusals, items, hole checks (also made offline),
// goals, hints and command replies, DeathLink between two clients.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SbgArchipelago;
using SbgArchipelago.Ap;
using Xunit;

/// <summary>
/// Drives ApClient against a real in-process server and asserts on both what the client reports and
/// what the server recorded. Each test builds its clients through NewClient, so that Dispose can
/// disconnect them all before any server stops. Each client gets its own save folder unless a test
/// passes one in to share saves between clients. Because server replies arrive on other threads,
/// every observation is collected in a ConcurrentQueue or read from server state, and it is polled
/// through WaitFor rather than asserted at once.
/// </summary>
[Collection("Mod")]
public sealed class ApClientTests : IDisposable
{
    private const string GOAL_KEY = "sbg_goal_progress_Golfer";   // room.json's goal_progress_key
    private const int STARTING_CAP = 25, CAP_STEP = 15;            // room.json's power cap settings

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own server. The log
    /// callback discards the server's lines.
    /// </summary>
    private readonly ApServer.Server server = ApServer.Server.Start(0, ApServer.Room.FindDefault(), _ => { });
    private readonly List<ApClient> clients = new();
    private readonly List<ApServer.Server> extraServers = new();

    private string Address => $"127.0.0.1:{server.Port}";

    /// <summary>
    /// Clients disconnect before the servers stop. Mod.Reset then clears the shared mod state,
    /// because the next test in the "Mod" collection runs in the same process; xUnit runs the tests
    /// of one collection one after another.
    /// </summary>
    public void Dispose()
    {
        foreach (var client in clients) client.Disconnect();
        server.Stop();
        foreach (var extra in extraServers) extra.Stop();
        Mod.Reset();
    }

    [Fact]
    public void LogsInAndReportsARefusedOrUnreachableOrMismatchedServerWithTheReason()
    {
        // A good login fills OwnSlotName and Settings, and StatusDetail names the slot number.
        var golfer = Connect(NewClient());
        Assert.Equal("Golfer", golfer.OwnSlotName);
        Assert.True(golfer.Settings.DeathLink);
        Assert.Contains("slot 1", golfer.StatusDetail);

        // A refused login leaves Settings null and puts the server's refusal code into
        // StatusDetail.
        var nobody = Failed(NewClient(), Address, "Nobody");
        Assert.Contains("Login refused", nobody.StatusDetail);
        Assert.Contains("InvalidSlot", nobody.StatusDetail);
        Assert.Null(nobody.Settings);

        // Port 1 on loopback is expected to refuse the connection, so no login is attempted and
        // the detail starts with the connect failure.
        Assert.StartsWith("Could not connect", Failed(NewClient(), "127.0.0.1:1", "Golfer").StatusDetail);

        // A seed from another apworld version is closed after a good login, with the mismatch as the reason.
        var room = JObject.Parse(File.ReadAllText(ApServer.Room.FindDefault()));
        // Only the copy is changed. The default room file stays as it is for the other tests, and
        // the extra server is stopped in Dispose.
        room["slots"][0]["slot_data"]["world_version"] = "0.12.0";
        var path = Path.Combine(Mod.Root, $"room-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, room.ToString());
        var other = ApServer.Server.Start(0, path, _ => { });
        extraServers.Add(other);
        var mismatched = Failed(NewClient(), $"127.0.0.1:{other.Port}", "Golfer");
        Assert.Contains("0.12.0", mismatched.StatusDetail);
        Assert.Null(mismatched.Settings);
    }

    [Fact]
    public void ReceivedItemsUnlockAndAreAnnouncedOnceWhileASecondConnectReplaysThemSilently()
    {
        var folder = NewFolder();
        var first = NewClient(folder);
        // The announcement handler is attached before Connect, so any announcement made during
        // login would be counted.
        var announced = Announcements(first);
        Connect(first);
        WaitFor(() => announced.Count == 2, "the starting items");
        Assert.Equal(new[] { "Angle 45 from Server", "Greenfields Access from Server" }, announced);
        Assert.True(first.Unlocks.IsAngleUnlocked(45));
        Assert.True(first.Unlocks.IsCourseUnlocked("Greenfields"));

        // Another slot finds a location holding a power cap for us, while we are connected.
        server.RunCommand("find Friend Red Button");
        WaitFor(() => announced.Count == 3, "the power cap");
        Assert.Equal("Progressive Power Cap from Friend", announced.Last());
        // One Progressive Power Cap raises the cap by one step: 25 + 15 = 40.
        Assert.Equal(STARTING_CAP + CAP_STEP, first.Unlocks.PowerCapPercent(STARTING_CAP, CAP_STEP));
        first.Disconnect();

        // The second client reads the same save folder, so it already knows these items. It must
        // unlock them again without raising NewItemReceived.
        var second = NewClient(folder);
        var replayed = Announcements(second);
        Connect(second);
        Assert.Empty(replayed);
        Assert.Equal(STARTING_CAP + CAP_STEP, second.Unlocks.PowerCapPercent(STARTING_CAP, CAP_STEP));
        Assert.True(second.Unlocks.IsAngleUnlocked(45));
    }

    [Fact]
    public void JoiningASlotThatHasChecksWithoutASaveUnlocksTheBacklogWithoutAnnouncingIt()
    {
        // The find happens before any client connects, and the joiner's folder is new, so the item
        // is waiting on the server with no save to compare against.
        server.RunCommand("find Golfer Greenfields 2 - Dogleg");   // holds Dunes Access for Golfer
        var joiner = NewClient();
        var announced = Announcements(joiner);
        Connect(joiner);
        Assert.True(joiner.Unlocks.IsCourseUnlocked("Dunes"));
        // Location 1001 is the Dogleg check found above; the server's record of it reaches the
        // client's checked set at login.
        Assert.True(joiner.IsLocationChecked(1001));
        Assert.Empty(announced);
    }

    [Fact]
    public void AHolesChecksReachTheServerAndTheItemsSentAreReported()
    {
        var client = Connect(NewClient());
        var sent = new ConcurrentQueue<string>();
        // Each report records the location, the item, the receiving slot and whether the receiver
        // is this slot.
        client.CheckSent += (location, item, receiver, isForSelf) => sent.Enqueue($"{location}: {item} to {receiver} ({isForSelf})");

        // Opening Drive at par with a speedrun: par completion, the par-or-better tier and the speedrun.
        HoleCompletion.Handle(client, new HoleResult(false, 0, 3, 3, isSpeedrun: true, isChipIn: false));
        // The server must end up with four location ids from these two calls, and CheckSent must
        // fire once for each of them.
        HoleCompletion.Handle(client, new HoleResult(true, -1, 0, 0, false, false));
        WaitFor(() => server.CheckedLocations("Golfer").Count == 4, "four checks on the server");
        Assert.Equal(new long[] { 1000, 1100, 1300, 1500 }, server.CheckedLocations("Golfer").OrderBy(id => id));

        WaitFor(() => sent.Count == 4, "four sent reports");
        Assert.Contains("Greenfields 1 - Opening Drive - Par or Better: Button Activation to Friend (False)", sent);
        Assert.Contains("Greenfields 1 - Opening Drive: Progressive Power Cap to Golfer (True)", sent);
    }

    [Fact]
    public void ACheckMadeOfflineIsSentOnTheNextConnectOnce()
    {
        var folder = NewFolder();
        var first = Connect(NewClient(folder));
        // Disconnecting first makes the check below an offline one. The connect before it gave the
        // folder a session that can be restored.
        first.Disconnect();
        first.ReportLocation(1001);

        // A restart restores the queued check from the save.
        var restarted = NewClient(folder);
        restarted.RestoreLastSession();
        Assert.True(restarted.IsLocationChecked(1001));
        // The status line still counts the check as unsent after the restart.
        Assert.EndsWith("Checks waiting to send: 1.", restarted.DescribeStatus());

        Connect(restarted);
        WaitFor(() => server.CheckedLocations("Golfer").Contains(1001), "the offline check");
        WaitFor(() => restarted.DescribeStatus().EndsWith("Checks waiting to send: 0."), "the queue to empty");
        WaitFor(() => restarted.HasReceivedItem("Dunes Access"), "the item the check held");

        // Reporting 1001 again, and reconnecting, must not send it a second time.
        restarted.ReportLocation(1001);
        restarted.Disconnect();
        Connect(restarted);
        restarted.ReportLocation(1002);
        // 1002 is reported after the repeat and reconnect, so by the time it arrives any resend of
        // 1001 has had its chance to reach the server before the count below.
        WaitFor(() => server.CheckedLocations("Golfer").Contains(1002), "a later check");
        Assert.Equal(1, server.LocationChecksReceived("Golfer").Count(id => id == 1001));
    }

    [Fact]
    public void GoalProgressReachesDataStorageAndTheGoalIsSentOnceMet()
    {
        // The room's goal: 4 holes at par or better.
        var client = Connect(NewClient());
        // The value reads as hole_count=holes done/holes needed:goal flag. Four strokes on a par 3
        // adds nothing, so the count stays 0/4.
        Play(client, hole: 0, strokes: 4, par: 3, expect: "hole_count=0/4:0");
        // The same hole at par counts it, giving 1/4. Hole 2 at 2 strokes on par 3 counts as well,
        // since under par is par or better.
        Play(client, hole: 0, strokes: 3, par: 3, expect: "hole_count=1/4:0");
        Play(client, hole: 1, strokes: 4, par: 4, expect: "hole_count=2/4:0");
        Play(client, hole: 2, strokes: 2, par: 3, expect: "hole_count=3/4:0");
        Assert.False(server.GoalReached("Golfer"));

        // The fourth qualifying hole meets the goal: the flag turns to 1, and only now does the
        // server record the goal.
        Play(client, hole: 3, strokes: 4, par: 4, expect: "hole_count=4/4:1");
        WaitFor(() => server.GoalReached("Golfer"), "the goal");
    }

    [Fact]
    public void AHintComesBackAsAHintAndFollowsItsLocationWhileOtherCommandsGetAPlainReply()
    {
        var client = Connect(NewClient());
        // ChatCommands reaches the client through Plugin.Client, so the test sets it to this
        // client.
        Plugin.Client = client;
        var replies = new ConcurrentQueue<(string Text, bool IsHint)>();
        client.ServerReply += (text, isHint) => replies.Enqueue((text, isHint));

        // The lower-case query "dunes" is matched to the item Dunes Access.
        Assert.True(ChatCommands.TryHandle("!hint dunes"));
        WaitFor(() => client.Hints.Count == 1 && replies.Any(r => r.IsHint), "the hint");
        var hint = client.Hints[0];
        Assert.Equal(("Dunes Access", "Greenfields 2 - Dogleg", "Golfer", "Golfer", false),
            (hint.ItemName, hint.LocationName, hint.FindingPlayer, hint.ReceivingPlayer, hint.IsFound));
        Assert.Contains("Dunes Access", replies.Single(r => r.IsHint).Text);

        server.RunCommand("find Golfer Greenfields 2 - Dogleg");
        // Still one hint, so finding its location updates the existing entry rather than adding a
        // second one.
        WaitFor(() => client.Hints.Count == 1 && client.Hints[0].IsFound, "the hint to read found");

        Assert.True(ChatCommands.TryHandle("!players"));
        WaitFor(() => replies.Any(r => !r.IsHint), "the command reply");
        // Single also asserts that exactly one plain reply has arrived by this point.
        Assert.Contains("Friend", replies.Single(r => !r.IsHint).Text);
    }

    [Fact]
    public void ADeathLinkBouncesBetweenTwoClientsAndNotBackToItsSender()
    {
        var first = Connect(NewClient());
        var second = Connect(NewClient());
        // Both clients log in to the same slot. The wait makes sure both carry the DeathLink tag
        // before anything is sent, so that no bounce is lost.
        WaitFor(() => server.Connections("Golfer", "DeathLink") == 2, "both clients to take DeathLinks");
        var atFirst = new ConcurrentQueue<string>();
        var atSecond = new ConcurrentQueue<string>();
        first.DeathLinkReceived += (source, cause) => atFirst.Enqueue($"{source}: {cause}");
        second.DeathLinkReceived += (source, cause) => atSecond.Enqueue($"{source}: {cause}");

        first.SendDeathLink("Player was hit by a golf cart");
        WaitFor(() => atSecond.Count == 1, "the first bounce");
        second.SendDeathLink("Player fell in the water");
        WaitFor(() => atFirst.Count == 1, "the second bounce");

        // Each queue holds only the other client's DeathLink, so no sender received its own. The
        // source reads Golfer because both clients are that slot.
        Assert.Equal(new[] { "Golfer: Player fell in the water" }, atFirst);
        Assert.Equal(new[] { "Golfer: Player was hit by a golf cart" }, atSecond);
    }

    // --- helpers -------------------------------------------------------------------------------------

    private ApClient NewClient(string folder = null)
    {
        var client = new ApClient(new ApSaveStore(folder ?? NewFolder()));
        clients.Add(client);
        return client;
    }

    /// <summary>
    /// This only builds a unique path under Mod.Root; nothing is created here.
    /// </summary>
    private static string NewFolder() => Path.Combine(Mod.Root, "ap-" + Guid.NewGuid().ToString("N"));

    /// <summary>Connects as Golfer and waits for the login to finish: UnlocksChanged once connected is its last step.</summary>
    private ApClient Connect(ApClient client)
    {
        using var loggedIn = new ManualResetEventSlim();
        // The handler is attached before ConnectAsync so that the final UnlocksChanged cannot be
        // missed. It only counts when the state is Connected, because earlier raises may come
        // while the client is still connecting.
        Action mark = () => { if (client.State == ApConnectionState.Connected) loggedIn.Set(); };
        client.UnlocksChanged += mark;
        client.ConnectAsync(Address, "Golfer", "");
        // The wait also stops on Disconnected, so a refused login fails at once with StatusDetail
        // as the assertion message instead of timing out.
        WaitFor(() => loggedIn.IsSet || client.State == ApConnectionState.Disconnected, "the login");
        client.UnlocksChanged -= mark;
        Assert.True(client.State == ApConnectionState.Connected, client.StatusDetail);
        return client;
    }

    private static ApClient Failed(ApClient client, string address, string slot)
    {
        client.ConnectAsync(address, slot, "");
        // Waiting on Disconnected covers all three failures: refusal, an unreachable address and a
        // close after login.
        WaitFor(() => client.State == ApConnectionState.Disconnected, "the refusal");
        return client;
    }

    private static ConcurrentQueue<string> Announcements(ApClient client)
    {
        var announced = new ConcurrentQueue<string>();
        // Events can come from the connection's threads, hence the ConcurrentQueue.
        client.NewItemReceived += (name, kind, from) => announced.Enqueue($"{name} from {from}");
        return announced;
    }

    /// <summary>Each hole waits for its published progress, as the writes travel on separate tasks.</summary>
    private void Play(ApClient client, int hole, int strokes, int par, string expect)
    {
        HoleCompletion.Handle(client, new HoleResult(false, hole, strokes, par, false, false));
        WaitFor(() => server.StorageValue(GOAL_KEY) == expect, expect);
    }

    private static void WaitFor(Func<bool> condition, string what)
    {
        // The loop only sleeps, polling every 20 ms for up to 10 seconds. It runs no EngineLoop
        // frames, so it suits only work that finishes off the game loop.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what + ".");
            Thread.Sleep(20);
        }
    }
}
