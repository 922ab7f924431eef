// Stand-in for an Archipelago server's room data: the one seed the server stand-in serves, read from room.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApServer
{
    public sealed class Room
    {
        [JsonProperty("seed")] public string Seed = "";
        /// <summary>Empty or missing: no password.</summary>
        [JsonProperty("password")] public string Password = "";
        [JsonProperty("slots")] public List<RoomSlot> Slots = new();
        /// <summary>Game -> item name -> item id.</summary>
        [JsonProperty("items")] public Dictionary<string, Dictionary<string, long>> Items = new();
        [JsonProperty("locations")] public List<RoomLocation> Locations = new();

        /// <summary>Reads the room and refuses one whose locations name unknown slots or items.</summary>
        public static Room Load(string path)
        {
            var room = JsonConvert.DeserializeObject<Room>(File.ReadAllText(path)) ?? throw new InvalidDataException($"{path} is empty.");
            foreach (var slot in room.Slots)
                foreach (var item in slot.StartingItems) room.ItemId(slot.Number, item);
            foreach (var location in room.Locations)
            {
                room.SlotOf(location.Slot);
                room.ItemId(location.Receiver, location.Item);
            }
            if (room.Locations.GroupBy(l => l.Id).Any(g => g.Count() > 1)) throw new InvalidDataException("Two locations share an id.");
            return room;
        }

        /// <summary>room.json in the working folder's stubs/ApServer or the working folder itself, else the one
        /// beside the ApServer project, found by walking up from the program's folder.</summary>
        public static string FindDefault()
        {
            var candidates = new List<string>
            {
                Path.Combine(Environment.CurrentDirectory, "stubs", "ApServer", "room.json"),
                Path.Combine(Environment.CurrentDirectory, "room.json"),
            };
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                candidates.Add(Path.Combine(dir.FullName, "room.json"));
                candidates.Add(Path.Combine(dir.FullName, "stubs", "ApServer", "room.json"));
            }
            return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("No room.json found; pass --room <path>.");
        }

        internal RoomSlot SlotOf(int number) =>
            Slots.FirstOrDefault(s => s.Number == number) ?? throw new InvalidDataException($"No slot {number} in the room.");

        internal long ItemId(int receiver, string item) =>
            Items.TryGetValue(SlotOf(receiver).Game, out var names) && names.TryGetValue(item, out var id)
                ? id : throw new InvalidDataException($"No item '{item}' in game {SlotOf(receiver).Game}.");

        internal string ItemName(int receiver, long id) =>
            Items.TryGetValue(SlotOf(receiver).Game, out var names) ? names.FirstOrDefault(p => p.Value == id).Key : null;
    }

    public sealed class RoomSlot
    {
        [JsonProperty("slot")] public int Number;
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("game")] public string Game = "";
        [JsonProperty("slot_data")] public JObject SlotData = new();
        /// <summary>Given to the slot before anything else, from slot 0 (the server).</summary>
        [JsonProperty("starting_items")] public List<string> StartingItems = new();
    }

    public sealed class RoomLocation
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("name")] public string Name = "";
        /// <summary>The slot whose world holds the location.</summary>
        [JsonProperty("slot")] public int Slot;
        [JsonProperty("item")] public string Item = "";
        /// <summary>The slot that receives the item placed here.</summary>
        [JsonProperty("receiver")] public int Receiver;
    }
}
