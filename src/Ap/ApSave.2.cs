using System.Collections.Generic;
using Newtonsoft.Json;

namespace SbgArchipelago.Ap
{
    // Progress that outlives a connection: disconnects, game restarts,
    // and connections that never complete.
    //
    // Location ids queued while offline, items already processed, and enough of the slot's
    // settings to carry on as that slot without being re-accepted - dropping any one of
    // them means losing a check the server already had, handing an item back, or not being
    // able to check the goal once a connection succeeds.
    internal sealed class ApSave
    {
        [JsonProperty("seed")] public string Seed;
        [JsonProperty("slot")] public string Slot;
        /// <summary>
        /// The number of received items whose one-off effects have already fired. Later deliveries
        /// are compared with it.
        /// </summary>
        [JsonProperty("processed_item_count")] public int ProcessedItemCount;
        [JsonProperty("slot_data")] public Dictionary<string, object> SlotData;
        /// <summary>
        /// Names in received order, used to rebuild unlocks offline.
        /// </summary>
        [JsonProperty("received_items")] public List<string> ReceivedItems = new List<string>();
        [JsonProperty("pending_locations")] public List<long> PendingLocations = new List<long>();
        /// <summary>
        /// Holes that met the score rule, with no repeats.
        /// </summary>
        [JsonProperty("goal_holes")] public List<int> GoalHoles = new List<int>();
        /// <summary>
        /// Each hole maps to its best par minus strokes, which can be negative.
        /// </summary>
        [JsonProperty("hole_best_under_par")] public Dictionary<int, int> HoleBestUnderPar = new Dictionary<int, int>();
    }
}
