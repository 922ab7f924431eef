// The mod loaded once for the whole test run, as the host loads it: BepInEx's config folder under a
// temporary folder, a saved last session in the mod's saves folder, then the plug-in added to a
// GameObject, so Awake binds the config, restores that session and applies every Harmony patch.
// Harmony patches a method once per process, so every test that needs the mod shares this plug-in
// through the "Mod" collection, which also keeps those tests from running in parallel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using SbgArchipelago;
using SbgArchipelago.Ap;
using UnityEngine;
using Xunit;

[CollectionDefinition("Mod", DisableParallelization = true)]
public sealed class ModCollection : ICollectionFixture<ModFixture> { }

public sealed class ModFixture
{
    public ModFixture() => Mod.Load();
}

internal static class Mod
{
    internal const string SEED = "test-seed";
    internal const string SLOT = "Golfer";

    private static readonly object loadLock = new();

    internal static string Root { get; private set; }

    /// <summary>The client Awake made; its events are the ones Plugin subscribed to.</summary>
    internal static ApClient LoadedClient { get; private set; }

    /// <summary>What Awake restored from the saved last session, before any test ran.</summary>
    internal static SlotSettings RestoredAtStart { get; private set; }

    internal static string SavesFolder => Path.Combine(Paths.ConfigPath, "SBG-Archipelago", "saves");

    internal static void Load()
    {
        lock (loadLock)
        {
            if (LoadedClient != null) return;
            Root = Path.Combine(Path.GetTempPath(), "sbg-ap-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            new ApSaveStore(SavesFolder).Save(new ApSave
            {
                Seed = SEED, Slot = SLOT, SlotData = SlotData(), ReceivedItems = new List<string> { "Angle 15" },
            });
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            LoadedClient = Plugin.Client;
            RestoredAtStart = Plugin.Client.Settings;
        }
    }

    /// <summary>
    /// Puts a fresh client in Plugin.Client, restored offline from a save of the given slot data
    /// and received items, as RestoreLastSession restores one. Reset puts the loaded client back.
    /// </summary>
    internal static ApClient UseSeed(Action<Dictionary<string, object>> change = null, params string[] items)
    {
        Dictionary<string, object> slotData = SlotData();
        change?.Invoke(slotData);
        string folder = Path.Combine(Root, "seed-" + Guid.NewGuid().ToString("N"));
        new ApSaveStore(folder).Save(new ApSave { Seed = SEED, Slot = SLOT, SlotData = slotData, ReceivedItems = items.ToList() });
        ApClient client = new ApClient(new ApSaveStore(folder));
        client.RestoreLastSession();
        Plugin.Client = client;
        UnlockGate.SetEnabledForSession(true);
        UnlockGate.TestProfile = null;
        return client;
    }

    internal static void Reset()
    {
        Plugin.Client = LoadedClient;
        UnlockGate.TestProfile = null;
        UnlockGate.SetEnabledForSession(true);
    }

    /// <summary>
    /// A seed for the game stand-in's two courses of three holes: every key SlotSettings.Parse
    /// requires, with angles, power, holes (by whole course), jump, dive, wind, speed and
    /// sidespin gated by items.
    /// </summary>
    internal static Dictionary<string, object> SlotData() => new()
    {
        ["world_version"] = "0.11.0",
        ["score_needed"] = 1,
        ["driving_range_location_id"] = 9000L,
        ["hole_location_id_offset"] = 1000L,
        ["include_driving_range"] = true,
        ["starting_power_cap"] = 40,
        ["power_cap_increment"] = 20,
        ["course_of_hole"] = new[] { "Greenfields", "Greenfields", "Greenfields", "Dunes", "Dunes", "Dunes" },
        ["included_courses"] = new[] { "Greenfields", "Dunes" },
        ["death_link"] = true,
        ["bonus_checks"] = 1,
        ["bonus_tier_id_offsets"] = new[] { 2000L },
        ["hole_pars"] = new[] { 3, 4, 3, 4, 5, 3 },
        ["jump_unlock"] = 1,
        ["control_trap_seconds"] = 10,
        ["power_surge_seconds"] = 10,
        ["goal_under_par"] = 2,
        ["dive_unlock"] = 1,
        ["par_time"] = 2,
        ["sidespin_mode"] = 2,
        ["box_lock_mode"] = 1,
        ["hole_box_items"] = new[] { "Item Boxes: Greenfields 1", "", "", "", "", "" },
        ["solo_item_weights"] = new Dictionary<string, int>(),
        ["restrict_angles"] = true,
        ["restrict_power"] = true,
        ["restrict_holes"] = true,
        ["wind_mode"] = 2,
        ["player_speed_mode"] = 2,
        ["player_speed_increment"] = 25,
        ["max_player_speed"] = 200,
        ["solo_item_pool"] = 1,
        ["walking_only_trap_seconds"] = 10,
        ["angle_lock_trap_seconds"] = 10,
        ["goals"] = new[] { 0 },
        ["goal_progress_key"] = "golfer_goal",
        ["goal_hole_count"] = 4,
        ["goal_score"] = 1,
        ["speedrun_checks"] = true,
        ["chip_in_checks"] = true,
        ["speedrun_location_id_offset"] = 3000L,
        ["chip_in_location_id_offset"] = 4000L,
        ["item_box_mode"] = 0,
        ["unlock_mode"] = 0,
        ["hole_access_items"] = new[]
        {
            "Hole Access: Greenfields 1 - Opening Drive", "Hole Access: Greenfields 2 - Dogleg",
            "Hole Access: Greenfields 3 - Island Green", "Hole Access: Dunes 1 - Sand Trap",
            "Hole Access: Dunes 2 - Long Haul", "Hole Access: Dunes 3 - Windy Ridge",
        },
    };
}
