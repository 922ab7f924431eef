using System.Collections.Generic;
using Newtonsoft.Json;

namespace SbgArchipelago.Ap;

/// <summary>
/// Everything the mod remembers about one Archipelago session, stored as JSON by
/// <see cref="ApSaveStore"/>. A session is identified by its seed and its slot.
/// </summary>
internal sealed class ApSave
{
    /// <summary>The multiworld that was being played.</summary>
    [JsonProperty("seed")]
    public string Seed;

    /// <summary>The player within it.</summary>
    [JsonProperty("slot")]
    public string Slot;

    /// <summary>How many received items have been applied.</summary>
    [JsonProperty("processed_item_count")]
    public int ProcessedItemCount;

    /// <summary>The names of the items received so far.</summary>
    [JsonProperty("received_items")]
    public List<string> ReceivedItems = new();

    /// <summary>Checks that have been earned but not yet reported.</summary>
    [JsonProperty("pending_locations")]
    public List<long> PendingLocations = new();

    /// <summary>The holes of the goal.</summary>
    [JsonProperty("goal_holes")]
    public List<int> GoalHoles = new();

    /// <summary>Each hole's best result under par.</summary>
    [JsonProperty("hole_best_under_par")]
    public Dictionary<int, int> HoleBestUnderPar = new();

    /// <summary>The slot data of the session.</summary>
    [JsonProperty("slot_data")]
    public Dictionary<string, object> SlotData;
}
