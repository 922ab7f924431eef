// Stand-in for Archipelago.MultiClient.Net's session helpers (socket, items, locations, players, hints,
// data storage, message log, room state), written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Archipelago.MultiClient.Net.MessageLog.Messages;
using Archipelago.MultiClient.Net.Models;
using Newtonsoft.Json.Linq;

namespace Archipelago.MultiClient.Net.Helpers
{
    /// <summary>
    /// Keeps what the server reports about this slot: the items it has received, the locations it
    /// has checked, the players, followed data storage keys, hints and printed messages. The
    /// session feeds each helper through its Read methods on the receive thread. The game reads
    /// these helpers under the same locks that the Read methods take. Item and location ids are
    /// turned into names through the session, using the game of the player they belong to.
    /// </summary>
    public sealed class ArchipelagoSocketHelper
    {
        private readonly ArchipelagoSession session;
        internal ArchipelagoSocketHelper(ArchipelagoSession session) { this.session = session; }

        /// <summary>Raised once, on the receive thread, with the reason the socket closed.</summary>
        public event Action<string> SocketClosed;

        public Task DisconnectAsync() => session.Connection.CloseAsync();

        internal void RaiseClosed(string reason) => SocketClosed?.Invoke(reason);
    }

    public sealed class RoomStateHelper
    {
        public string Seed { get; internal set; }
    }

    public interface IReceivedItemsHelper
    {
        bool Any();
        ItemInfo DequeueItem();
    }

    /// <summary>Every item the server has given this slot, in the server's order, read out once each.</summary>
    public sealed class ReceivedItemsHelper : IReceivedItemsHelper
    {
        private readonly ArchipelagoSession session;
        private readonly List<ItemInfo> all = new();
        private int dequeued;

        internal ReceivedItemsHelper(ArchipelagoSession session) { this.session = session; }

        /// <summary>Raised on the receive thread after each newly arrived item is queued.</summary>
        public event Action<ReceivedItemsHelper> ItemReceived;

        public bool Any() { lock (all) return dequeued < all.Count; }

        public ItemInfo DequeueItem()
        {
            lock (all)
            {
                if (dequeued >= all.Count) throw new InvalidOperationException("No received item is waiting.");
                return all[dequeued++];
            }
        }

        public string GetItemName(long id, string game = null) => session.ItemName(id, game);

        /// <summary>"index" is the position of the first item sent; what we hold already is skipped,
        /// and a gap asks the server for the whole list again.</summary>
        internal void Read(JObject command)
        {
            var index = (int)command["index"];
            var items = command["items"] as JArray ?? new JArray();
            var added = new List<ItemInfo>();
            lock (all)
            {
                if (index > all.Count)
                {
                    session.Send(new JObject { ["cmd"] = "Sync" });
                    return;
                }
                foreach (var item in items.Skip(all.Count - index))
                {
                    var sender = session.Players.GetPlayerInfo((int)item["player"]);
                    var info = new ItemInfo
                    {
                        ItemId = (long)item["item"],
                        LocationId = (long)item["location"],
                        ItemName = session.ItemName((long)item["item"], session.Game),
                        LocationName = session.LocationName((long)item["location"], sender?.Game),
                        Player = sender,
                    };
                    all.Add(info);
                    added.Add(info);
                }
            }
            foreach (var _ in added) ItemReceived?.Invoke(this);
        }
    }

    public sealed class LocationCheckHelper
    {
        private readonly ArchipelagoSession session;
        private readonly List<long> checkedIds = new();

        internal LocationCheckHelper(ArchipelagoSession session) { this.session = session; }

        /// <summary>Raised on the receive thread with the checks the server reports that were new here.</summary>
        public event Action<ReadOnlyCollection<long>> CheckedLocationsUpdated;

        public ReadOnlyCollection<long> AllLocationsChecked { get { lock (checkedIds) return checkedIds.ToList().AsReadOnly(); } }

        public void CompleteLocationChecks(params long[] ids)
        {
            session.Send(new JObject { ["cmd"] = "LocationChecks", ["locations"] = new JArray(ids) });
            lock (checkedIds) checkedIds.AddRange(ids.Where(id => !checkedIds.Contains(id)));
        }

        public string GetLocationNameFromId(long id, string game = null) => session.LocationName(id, game);

        internal void Read(JArray ids, bool raise)
        {
            var fresh = new List<long>();
            lock (checkedIds)
            {
                foreach (var id in (ids ?? new JArray()).Select(token => (long)token))
                    if (!checkedIds.Contains(id)) { checkedIds.Add(id); fresh.Add(id); }
            }
            if (raise && fresh.Count > 0) CheckedLocationsUpdated?.Invoke(fresh.AsReadOnly());
        }
    }

    public sealed class PlayerHelper
    {
        /// <summary>Slot 0 is the server itself: starting items come from it.</summary>
        private readonly Dictionary<int, PlayerInfo> players = new()
        {
            [0] = new PlayerInfo { Slot = 0, Name = "Server", Game = "Archipelago" },
        };

        internal PlayerHelper(ArchipelagoSession session) { }

        public PlayerInfo GetPlayerInfo(int slot) { lock (players) return players.TryGetValue(slot, out var player) ? player : null; }

        public string GetPlayerAlias(int slot) => GetPlayerInfo(slot)?.ToString();

        internal void Read(JObject connected)
        {
            var slotInfo = connected["slot_info"] as JObject ?? new JObject();
            lock (players)
            {
                foreach (var player in connected["players"] as JArray ?? new JArray())
                {
                    var slot = (int)player["slot"];
                    players[slot] = new PlayerInfo
                    {
                        Slot = slot,
                        Name = (string)player["name"],
                        Alias = (string)player["alias"],
                        Game = (string)slotInfo[slot.ToString()]?["game"],
                    };
                }
            }
        }
    }

    /// <summary>Keys of the server's data storage, written with Set and followed with SetNotify.</summary>
    public sealed class DataStorageHelper
    {
        private readonly ArchipelagoSession session;
        private readonly Dictionary<string, Action<JToken>> watchers = new();

        internal DataStorageHelper(ArchipelagoSession session) { this.session = session; }

        /// <summary>
        /// This stub only offers a setter that takes a string. Setting it sends a Set command with
        /// one replace operation and no reply wanted. The library's indexer can also read a key's
        /// value.
        /// </summary>
        public string this[string key]
        {
            set => session.Send(new JObject
            {
                ["cmd"] = "Set",
                ["key"] = key,
                ["default"] = null,
                ["want_reply"] = false,
                ["operations"] = new JArray(new JObject { ["operation"] = "replace", ["value"] = value }),
            });
        }

        /// <summary>Asks for the key's value now and whenever it changes.</summary>
        internal void Follow(string key, bool retrieveNow, Action<JToken> onValue)
        {
            lock (watchers) watchers[key] = onValue;
            session.Send(new JObject { ["cmd"] = "SetNotify", ["keys"] = new JArray(key) });
            if (retrieveNow) session.Send(new JObject { ["cmd"] = "Get", ["keys"] = new JArray(key) });
        }

        internal void Read(JObject values)
        {
            foreach (var pair in values ?? new JObject())
            {
                Action<JToken> watcher;
                lock (watchers) watchers.TryGetValue(pair.Key, out watcher);
                watcher?.Invoke(pair.Value);
            }
        }
    }

    public sealed class HintsHelper
    {
        private readonly ArchipelagoSession session;
        internal HintsHelper(ArchipelagoSession session) { this.session = session; }

        /// <summary>The server keeps a slot's hints under the protocol's _read_hints_{team}_{slot} key;
        /// the callback gets the whole list each time it changes.</summary>
        public void TrackHints(Action<Hint[]> onHintsUpdated, bool retrieveCurrentlyUnlockedHints = true)
        {
            session.DataStorage.Follow($"_read_hints_{session.Team}_{session.Slot}", retrieveCurrentlyUnlockedHints,
                value => onHintsUpdated((value as JArray ?? new JArray()).Select(hint => new Hint
                {
                    ReceivingPlayer = (int)hint["receiving_player"],
                    FindingPlayer = (int)hint["finding_player"],
                    ItemId = (long)hint["item"],
                    LocationId = (long)hint["location"],
                    Entrance = (string)hint["entrance"] ?? string.Empty,
                    Found = (bool?)hint["found"] ?? false,
                }).ToArray()));
        }
    }

    public sealed class MessageLogHelper
    {
        private readonly ArchipelagoSession session;
        internal MessageLogHelper(ArchipelagoSession session) { this.session = session; }

        /// <summary>Raised on the receive thread for every PrintJSON.</summary>
        public event Action<LogMessage> OnMessageReceived;

        internal void Read(JObject print)
        {
            var text = string.Concat((print["data"] as JArray ?? new JArray()).Select(PartText));
            LogMessage message = (string)print["type"] switch
            {
                "ItemSend" => new ItemSendLogMessage(text, Item(print), session.Slot),
                "Hint" => new HintItemSendLogMessage(text, Item(print), session.Slot),
                "CommandResult" => new CommandResultLogMessage(text),
                _ => new LogMessage(text),
            };
            OnMessageReceived?.Invoke(message);
        }

        /// <summary>Sender, receiver and item of an ItemSend or Hint print.</summary>
        private (PlayerInfo Sender, PlayerInfo Receiver, ItemInfo Item) Item(JObject print)
        {
            var item = print["item"];
            var sender = session.Players.GetPlayerInfo((int)item["player"]);
            var receiver = session.Players.GetPlayerInfo((int)print["receiving"]);
            return (sender, receiver, new ItemInfo
            {
                ItemId = (long)item["item"],
                LocationId = (long)item["location"],
                ItemName = session.ItemName((long)item["item"], receiver?.Game),
                LocationName = session.LocationName((long)item["location"], sender?.Game),
                Player = sender,
            });
        }

        /// <summary>Ids in a part are turned into names: an item in its receiver's game, a location in
        /// its finder's game.</summary>
        private string PartText(JToken part)
        {
            var text = (string)part["text"] ?? string.Empty;
            var slot = (int?)part["player"] ?? 0;
            switch ((string)part["type"])
            {
                case "player_id": return session.Players.GetPlayerAlias(int.Parse(text)) ?? text;
                case "item_id": return session.ItemName(long.Parse(text), session.Players.GetPlayerInfo(slot)?.Game) ?? text;
                case "location_id": return session.LocationName(long.Parse(text), session.Players.GetPlayerInfo(slot)?.Game) ?? text;
                default: return text;
            }
        }
    }
}
