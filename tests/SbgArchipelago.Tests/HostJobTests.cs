// Each job of the mod as the host runs it: the mod's Plugin loaded once on a GameObject (ModCollection),
// the game stand-in's level loaded around it, frames ticked, and every action typed through the game's
// developer console. Where a job needs the server, the server stand-in runs in-process with a copy of
// room.json under a seed of its own, and the loaded client connects to it with apConnect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Newtonsoft.Json.Linq;
using SbgArchipelago;
using SbgArchipelago.Ap;
using SbgArchipelago.Ui;
using UnityEngine;
using Xunit;

[Collection("Mod")]
public sealed class HostJobTests : IDisposable
{
    /// <summary>
    /// Every line the game prints goes here through EngineLoop.Output. It is locked together with
    /// Shown.
    /// </summary>
    private readonly List<string> screen = new();
    /// <summary>
    /// Filled by the server's log callback and locked together with ServerSaid.
    /// </summary>
    private readonly List<string> serverLog = new();
    /// <summary>
    /// Captured on construction so that Dispose can restore the printer that was in place before
    /// this test.
    /// </summary>
    private readonly Action<string> previousOutput = EngineLoop.Output;
    /// <summary>
    /// Stays null unless the test calls Connect, which is why Dispose stops it with ?.
    /// </summary>
    private ApServer.Server server;

    public HostJobTests()
    {
        // Reset comes before loading, so the Plugin starts fresh. The two frames let it start, so
        // Mod.RestoredAtStart and the config file exist before any test body runs.
        Mod.Reset();
        EngineLoop.Output = line => { lock (screen) screen.Add(line); };
        GameWorld.Load();
        Frames(2);
    }

    public void Dispose()
    {
        // Disconnecting through the console goes the way a host would, before the server it talks
        // to is stopped.
        if (Plugin.Client.State != ApConnectionState.Disconnected) Type("apDisconnect");
        server?.Stop();
        GameWorld.Unload();
        // Destroys queued by the unload take effect at the end of a frame, so one frame runs
        // before the reset.
        Frames(1);
        Mod.Reset();
        EngineLoop.Output = previousOutput;
    }

    [Fact]
    public void StartRestoresTheLastSessionAndWritesTheConfigWithItsDefaults()
    {
        Assert.NotNull(Mod.RestoredAtStart);
        // The restored session carries the par of every one of the game's six holes.
        Assert.Equal(new[] { 3, 4, 3, 4, 5, 3 }, Mod.RestoredAtStart.HolePars);
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"));
        Assert.Contains("[Connection]", config);
        Assert.Contains("EnforceUnlocks = true", config);
        Assert.Contains("TrackerHotkey = F8", config);
    }

    [Fact]
    public void ReceivedTrapsAndBuffsFireOnlyWhileAHoleIsUnderWay()
    {
        Connect();
        server.RunCommand("find Friend Blue Button");   // a Giant Burger buff for Golfer
        Until(() => Plugin.Client.HasReceivedItem("Giant Burger"), "the buff");
        // Thirty frames with no match running must not apply the buff; it waits until a hole is
        // under way.
        Frames(30);
        Assert.False(Shown("grows giant"));

        StartMatch("1");
        Until(() => Shown("Player eats a jumbo burger and grows giant."), "the buff on the player");
        Assert.True(Shown("Giant Burger buff! Sent by Friend."));

        // A speedrun on the first hole finds the Ice Block Trap placed there; it fires on the next hole.
        Type("hole 3 speedrun");
        // The speedrun check, and the hole's own check 1000, reach the server from the console's
        // hole result.
        Until(() => server.CheckedLocations("Golfer").Contains(1300), "the speedrun check");
        Assert.Contains(1000L, server.CheckedLocations("Golfer"));
        Until(() => Shown("Player is frozen in a block of ice."), "the trap on the player");
        // The trap fires only once the next hole has started, which is global index 1.
        Assert.Equal(1, CourseManager.CurrentHoleGlobalIndex);
        Type("swing");
        Assert.True(Shown("You are frozen and cannot swing."));
    }

    [Fact]
    public void AConsumableReceivedGoesIntoTheInventoryDuringAHole()
    {
        Connect();
        server.RunCommand("find Golfer Greenfields 3 - Island Green - Speedrun");   // Consumable: Coffee
        Until(() => Plugin.Client.HasReceivedItem("Consumable: Coffee"), "the consumable");
        // Forty frames outside a match leave the first slot empty.
        Frames(40);
        Assert.Equal(ItemType.Empty, GameManager.LocalPlayerInfo.Inventory.slots[0].itemType);

        StartMatch("1");
        Until(() => GameManager.LocalPlayerInfo.Inventory.slots[0].itemType == ItemType.Coffee, "the coffee in the inventory");
        Type("inventory");
        Assert.True(Shown("Inventory: [Coffee x1] [empty] [empty]"));
    }

    [Fact]
    public void AnEliminationSendsADeathLinkAndOneReceivedEndsTheMatch()
    {
        Connect();
        StartMatch("1");
        Type("eliminate security");
        // Only the water elimination is expected to send a DeathLink; the course security removal
        // sends none.
        Type("eliminate water");
        Until(() => ServerSaid("DeathLink from Golfer: Golfer fell into the water"), "the DeathLink sent");
        Assert.False(ServerSaid("removed by course security"));

        // Past the window in which a DeathLink coming back counts as our own echo.
        Thread.Sleep(3100);
        Assert.Equal(MatchState.Ongoing, CourseManager.MatchState);
        // A DeathLink from another slot, arriving after the echo window, ends the match and sends
        // the player back to the range.
        server.RunCommand("deathlink Friend fell off a cliff");
        Until(() => CourseManager.MatchState == MatchState.None, "the match to end");
        Assert.True(Shown("DeathLink! fell off a cliff. Back to the driving range."));
    }

    [Fact]
    public void AChatHintIsResolvedAndAskedWhileOtherChatPasses()
    {
        Connect();
        Type("chat !hint jump");
        Until(() => Shown("[chat] [AP] [Hint]: Golfer's Jump is at Greenfields 2 - Dogleg - Par or Better"), "the hint in the chat");
        // The server receives the hint with the item's own capitalisation, Jump, although the
        // player typed jump.
        Assert.True(ServerSaid("Golfer says: !hint Jump"));

        Type("chat hello there");
        Assert.True(Shown("[chat] Player: hello there"));
        Type("chat !players");
        Until(() => ServerSaid("Golfer says: !players"), "the command at the server");
        // Plain chat stays local. Because it was typed before !players, waiting for !players first
        // gives it time to have reached the server if it were sent.
        Assert.False(ServerSaid("hello there"));
    }

    [Fact]
    public void TheTrackerTabsShowTheSeedAndF8OpensAndClosesThem()
    {
        // With no server, the seed is set up directly with only Greenfields Access received.
        Mod.UseSeed(null, "Greenfields Access");
        Type("key F8");
        Frames(4);
        Assert.True(ApTrackerTab.IsTrackerOpen());
        Assert.True(Shown("Tabs: Achievements | [Overview] | Holes | Hints"));
        Assert.True(Shown("Unlocks - "));

        Type("tab Holes");
        Frames(2);
        Assert.True(Shown("Tabs: Achievements | Overview | [Holes] | Hints"));
        Assert.True(Shown("Greenfields 1 - Unlocked"));
        Assert.True(Shown("Dunes 3 - Locked"));

        Type("tab Achievements");
        Frames(2);
        Assert.True(Shown("First Hole - Hole out on any hole."));
        // From the Achievements tab the first F8 leaves the tracker open. Only a second F8 closes
        // it, and that prints the closing line.
        Type("key F8");
        Frames(4);
        Assert.True(ApTrackerTab.IsTrackerOpen());
        Type("key F8");
        Frames(2);
        Assert.False(ApTrackerTab.IsTrackerOpen());
        Assert.True(Shown("Achievements menu closed."));
    }

    [Fact]
    public void AimSnapsToUnlockedAnglesAndSwingPowerIsScaledByTheCap()
    {
        // Only the 15° angle is unlocked, so aiming at 40° snaps to 15°.
        Mod.UseSeed(null, "Angle 15");
        Type("aim 40");
        Assert.Equal(15f, GameManager.LocalPlayerInfo.AsGolfer.SwingPitch);
        Type("swing 100");
        // The bar fills to 100 while the label, and the power actually used, are limited to 40%.
        Assert.True(Shown("Power bar: filled to 100%, label reads 40%."));
        Assert.True(Shown("You swing at 15° with 40% power"));

        // With enforcement off, the same aim and swing go through unchanged.
        Type("apEnforce off");
        Type("aim 40");
        Assert.Equal(40f, GameManager.LocalPlayerInfo.AsGolfer.SwingPitch);
        Type("swing 100");
        Assert.True(Shown("You swing at 40° with 100% power"));
    }

    [Fact]
    public void JumpAndDiveAreBlockedUntilTheirItemsArrive()
    {
        Connect();
        Type("jump");
        Type("dive");
        Assert.True(Shown("You stay on the ground."));
        Assert.True(Shown("Jumping is locked: find the Jump item."));
        Assert.True(Shown("You do not dive."));

        // These two finds give the slot its Jump and Dive items.
        server.RunCommand("find Golfer Greenfields 2 - Dogleg - Par or Better");   // Jump
        server.RunCommand("find Golfer Dunes 1 - Sand Trap - Par or Better");       // Dive
        Until(() => Plugin.Client.Unlocks.HasJump && Plugin.Client.Unlocks.HasDive, "jump and dive");
        Type("jump");
        Type("dive");
        Assert.True(Shown("You jump."));
        Assert.True(Shown("You dive forward."));
    }

    [Fact]
    public void MatchSetupMarksLockedCoursesRefusesTheStartAndHoldsLockedRules()
    {
        // UseSeed with no items leaves every course, rule and item locked.
        Mod.UseSeed();
        Type("menu");
        Assert.True(Shown("1. Greenfields (locked)"));
        Assert.True(Shown("2. Dunes (locked)"));
        Assert.True(Shown("Start button: disabled"));
        Type("start");
        Assert.Equal(MatchState.None, CourseManager.MatchState);
        Assert.True(Shown("this course includes locked holes (Opening Drive, Dogleg, Island Green)"));

        Type("setrule wind High");
        Type("setrule sidespin Off");
        Assert.True(Shown("Swing Power: 1 (range 0.5-1, locked); gameplay reads 0.4"));
        // Asking for High wind is refused; the rule and the value gameplay reads both stay Low.
        Assert.True(Shown("Wind: Low; gameplay reads Low"));
        Assert.True(Shown("The sidespin control is locked."));
        Assert.True(Shown("Overcharge Sidespin: On (locked); gameplay reads On"));
        Assert.True(Shown("Coffee 40% (dimmed) (locked)"));

        // With Greenfields and one box item: the menu moves off Dunes, and only that item shows as possible.
        Mod.UseSeed(null, "Greenfields Access", "Item Box: Coffee");
        Type("apEnforce");
        Type("course 2");
        // Choosing the locked Dunes leaves the selection on Greenfields.
        Assert.True(Shown("> 1. Greenfields\n    2. Dunes (locked)"));
        Type("pause");
        Assert.True(Shown("Coffee (changed): 100% Front"));
        Assert.True(Shown("Airhorn (dimmed) (changed): 0% Front"));
    }

    [Fact]
    public void ItemBoxesRollOnlyUnlockedItemsAndRefuseAHoleWhoseBoxLockIsMissing()
    {
        Mod.UseSeed(null, "Greenfields Access", "Item Box: Coffee");
        Type("box");
        Type("box");
        // Outside a match, boxes roll only the single unlocked item, so both rolls give Coffee.
        Assert.Equal(2, GameManager.LocalPlayerInfo.Inventory.slots.Count(slot => slot.itemType == ItemType.Coffee));

        StartMatch("1");
        Type("box");
        Assert.True(Shown("Item boxes here are locked. Find \"Item Boxes: Greenfields 1\" to use them."));
        // The refused box leaves the third slot empty.
        Assert.Equal(ItemType.Empty, GameManager.LocalPlayerInfo.Inventory.slots[2].itemType);
    }

    [Fact]
    public void ApTestResultAppendsThePlayTestOfTheCurrentHole()
    {
        Mod.UseSeed(null, "Greenfields Access");
        string file = Path.Combine(Paths.ConfigPath, "SBG-Archipelago", "hole_tests.jsonl");
        // Earlier tests may have left lines in this file, so the count is taken first and the test
        // checks that exactly one line is added.
        int before = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
        Type("apTest 0,30 50");
        Type("apTestResult pass");
        // Outside a hole the result is refused and nothing is written.
        Assert.True(Shown("Run this while you are in a real hole"));

        StartMatch("1");
        Type("apTestResult fail the green is out of reach");
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(before + 1, lines.Length);
        JObject entry = JObject.Parse(lines.Last());
        Assert.Equal(0, (int)entry["hole"]);
        Assert.False((bool)entry["passed"]);
        Assert.Equal("the green is out of reach", (string)entry["note"]);
        // The entry keeps the power cap from the earlier apTest 0,30 50 line.
        Assert.Equal(50, (int)entry["power_cap"]);
    }

    [Fact]
    public void ApDumpHolesWritesEveryHoleOfTheGame()
    {
        Type("apDumpHoles");
        JArray holes = JArray.Parse(File.ReadAllText(Path.Combine(Paths.ConfigPath, "SBG-Archipelago", "holes.json")));
        // Index 3 is the first Dunes hole, and index 4 has par 5, matching the pars restored at
        // start.
        Assert.Equal(6, holes.Count);
        Assert.Equal("Dunes", (string)holes[3]["course"]);
        Assert.Equal("Sand Trap", (string)holes[3]["name"]);
        Assert.Equal(1, (int)holes[3]["course_hole_number"]);
        Assert.Equal(5, (int)holes[4]["par"]);
    }

    // --- the host's part ---

    /// <summary>A line typed in the console, run at the start of a frame.</summary>
    private void Type(string line)
    {
        // The line runs in the next frame, so one frame follows it before the test reads what it
        // printed.
        DevConsole.Run(line);
        Frames(1);
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }

    /// <summary>Runs frames (about 100 a second) until the condition holds.</summary>
    private static void Until(Func<bool> condition, string what, double seconds = 15)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain for " + what + ".");
            EngineLoop.RunFrame();
            Thread.Sleep(10);
        }
    }

    private bool Shown(string text)
    {
        // Null lines are skipped before matching.
        lock (screen) return screen.Any(line => line != null && line.Contains(text));
    }

    private bool ServerSaid(string text)
    {
        lock (serverLog) return serverLog.Any(line => line.Contains(text));
    }

    private void StartMatch(string course)
    {
        Type("menu");
        Type("course " + course);
        Type("start");
        // Fails the test at once if the start was refused, for example because of a locked course.
        Assert.Equal(MatchState.Ongoing, CourseManager.MatchState);
    }

    /// <summary>Serves room.json under a seed of this test's own and connects the loaded client to it.</summary>
    private void Connect()
    {
        JObject room = JObject.Parse(File.ReadAllText(ApServer.Room.FindDefault()));
        // The room file is named after this seed under Mod.Root, so each test serves its own copy.
        room["seed"] = "host-" + Guid.NewGuid().ToString("N");
        string path = Path.Combine(Mod.Root, room["seed"] + ".json");
        File.WriteAllText(path, room.ToString());
        server = ApServer.Server.Start(0, path, line => { lock (serverLog) serverLog.Add(line); });
        Type($"apConnect 127.0.0.1:{server.Port} Golfer");
        Until(() => Plugin.Client.State == ApConnectionState.Connected, "the login");
        // Waiting for the starting items as well as the login means every test begins with
        // Greenfields unlocked.
        Until(() => Plugin.Client.HasReceivedItem("Greenfields Access"), "the starting items");
    }
}
