// Stand-in for Archipelago.MultiClient.Net's session, factory and login results, written from what the mod calls.
// It speaks JSON commands shaped like Archipelago's public network protocol over a real WebSocket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Archipelago.MultiClient.Net.Enums;
using Archipelago.MultiClient.Net.Helpers;
using Newtonsoft.Json.Linq;

namespace Archipelago.MultiClient.Net
{
    public static class ArchipelagoSessionFactory
    {
        /// <summary>"host:port" names its own port; a bare host takes the port argument.</summary>
        public static ArchipelagoSession CreateSession(string hostname, int port = 38281)
        {
            if (hostname.Contains("://")) return new ArchipelagoSession(new Uri(hostname));
            return new ArchipelagoSession(new Uri(hostname.Contains(':') ? "ws://" + hostname : $"ws://{hostname}:{port}"));
        }
    }

    public abstract class LoginResult { }

    public sealed class LoginSuccessful : LoginResult
    {
        internal LoginSuccessful(int slot, Dictionary<string, object> slotData) { Slot = slot; SlotData = slotData; }
        public int Slot { get; }
        public Dictionary<string, object> SlotData { get; }
    }

    public sealed class LoginFailure : LoginResult
    {
        internal LoginFailure(string[] errors) { Errors = errors; }
        public string[] Errors { get; }
    }

    public sealed class ArchipelagoSession
    {
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

        private readonly Uri uri;
        internal readonly Connection Connection = new();
        // Replies the login waits for; set from the receive thread.
        private readonly TaskCompletionSource<JObject> roomInfo = NewWait(), dataPackage = NewWait(), loginReply = NewWait();
        // Game -> id -> name, from the DataPackage.
        private readonly Dictionary<string, Dictionary<long, string>> itemNames = new(), locationNames = new();
        internal readonly List<string> Tags = new();
        internal int Team;
        internal int Slot = -1;
        internal string Game;

        /// <summary>Every Bounced command; the DeathLink service picks out its own.</summary>
        internal event Action<JObject> Bounced;

        internal ArchipelagoSession(Uri uri)
        {
            this.uri = uri;
            Socket = new ArchipelagoSocketHelper(this);
            Items = new ReceivedItemsHelper(this);
            Locations = new LocationCheckHelper(this);
            Players = new PlayerHelper(this);
            Hints = new HintsHelper(this);
            DataStorage = new DataStorageHelper(this);
            MessageLog = new MessageLogHelper(this);
            RoomState = new RoomStateHelper();
            Connection.Received += Handle;
            Connection.Closed += reason =>
            {
                var error = new InvalidOperationException("Connection closed: " + reason);
                roomInfo.TrySetException(error); dataPackage.TrySetException(error); loginReply.TrySetException(error);
                Socket.RaiseClosed(reason);
            };
        }

        public ArchipelagoSocketHelper Socket { get; }
        public ReceivedItemsHelper Items { get; }
        public LocationCheckHelper Locations { get; }
        public PlayerHelper Players { get; }
        public HintsHelper Hints { get; }
        public DataStorageHelper DataStorage { get; }
        public MessageLogHelper MessageLog { get; }
        public RoomStateHelper RoomState { get; }

        /// <summary>Blocks through the whole handshake: RoomInfo, DataPackage, Connect and its reply.
        /// Throws when the server cannot be reached or stops answering.</summary>
        public LoginResult TryConnectAndLogin(string game, string name, ItemsHandlingFlags itemsHandlingFlags,
            Version version = null, string[] tags = null, string uuid = null, string password = null, bool requestSlotData = true)
        {
            // A server that cannot be reached or stops answering makes this stub throw, here or in
            // Wait, unlike Archipelago.MultiClient.Net, which reports such failures as a
            // LoginFailure returned from TryConnectAndLogin.
            Connection.Open(uri, ReplyTimeout);
            var room = Wait(roomInfo, "RoomInfo");
            RoomState.Seed = (string)room["seed_name"];

            Send(new JObject { ["cmd"] = "GetDataPackage", ["games"] = room["games"] ?? new JArray() });
            Wait(dataPackage, "DataPackage");

            version ??= new Version(0, 6, 0);
            Tags.Clear();
            Tags.AddRange(tags ?? Array.Empty<string>());
            Game = game;
            Send(new JObject
            {
                ["cmd"] = "Connect",
                ["password"] = password,
                ["game"] = game,
                ["name"] = name,
                ["uuid"] = uuid ?? Guid.NewGuid().ToString(),
                ["version"] = new JObject { ["major"] = version.Major, ["minor"] = version.Minor, ["build"] = Math.Max(version.Build, 0), ["class"] = "Version" },
                ["items_handling"] = (int)itemsHandlingFlags,
                ["tags"] = new JArray(Tags),
                ["slot_data"] = requestSlotData,
            });
            var reply = Wait(loginReply, "Connected");
            if ((string)reply["cmd"] == "ConnectionRefused")
                return new LoginFailure((reply["errors"] as JArray ?? new JArray()).Select(e => Explain((string)e)).ToArray());

            var slotData = new Dictionary<string, object>();
            foreach (var pair in reply["slot_data"] as JObject ?? new JObject())
                slotData[pair.Key] = pair.Value is JValue plain ? plain.Value : pair.Value;
            return new LoginSuccessful(Slot, slotData);
        }

        public void Say(string message) => Send(new JObject { ["cmd"] = "Say", ["text"] = message });

        /// <summary>Status 30 is the protocol's "goal reached" client status.</summary>
        public void SetGoalAchieved() => Send(new JObject { ["cmd"] = "StatusUpdate", ["status"] = 30 });

        internal void Send(JObject command) => Connection.Send(new JArray(command));

        internal string ItemName(long id, string game) => Lookup(itemNames, id, game);
        internal string LocationName(long id, string game) => Lookup(locationNames, id, game);

        /// <summary>Ids only mean something inside one game; without a game every game is searched.</summary>
        private static string Lookup(Dictionary<string, Dictionary<long, string>> names, long id, string game)
        {
            lock (names)
            {
                if (game != null) return names.TryGetValue(game, out var map) && map.TryGetValue(id, out var name) ? name : null;
                return names.Values.Select(map => map.TryGetValue(id, out var name) ? name : null).FirstOrDefault(name => name != null);
            }
        }

        /// <summary>Runs on the receive thread. A login reply is released only after the whole frame is
        /// handled, so the items that come with Connected are queued before the login returns.</summary>
        private void Handle(JArray frame)
        {
            JObject login = null;
            foreach (var command in frame.OfType<JObject>())
            {
                switch ((string)command["cmd"])
                {
                    case "RoomInfo": roomInfo.TrySetResult(command); break;
                    case "DataPackage": ReadDataPackage(command); dataPackage.TrySetResult(command); break;
                    case "ConnectionRefused": login = command; break;
                    case "Connected":
                        Team = (int)command["team"];
                        Slot = (int)command["slot"];
                        Players.Read(command);
                        Locations.Read(command["checked_locations"] as JArray, raise: false);
                        login = command;
                        break;
                    case "ReceivedItems": Items.Read(command); break;
                    case "RoomUpdate": Locations.Read(command["checked_locations"] as JArray, raise: true); break;
                    case "PrintJSON": MessageLog.Read(command); break;
                    case "Retrieved": DataStorage.Read(command["keys"] as JObject); break;
                    case "SetReply": DataStorage.Read(new JObject { [(string)command["key"]] = command["value"] }); break;
                    case "Bounced": Bounced?.Invoke(command); break;
                }
            }
            if (login != null) loginReply.TrySetResult(login);
        }

        private void ReadDataPackage(JObject command)
        {
            foreach (var game in command["data"]?["games"] as JObject ?? new JObject())
            {
                lock (itemNames) itemNames[game.Key] = Invert(game.Value["item_name_to_id"] as JObject);
                lock (locationNames) locationNames[game.Key] = Invert(game.Value["location_name_to_id"] as JObject);
            }
        }

        private static Dictionary<long, string> Invert(JObject nameToId) =>
            (nameToId ?? new JObject()).Properties().ToDictionary(p => (long)p.Value, p => p.Name);

        /// <summary>The protocol's refusal codes, with a few words a player can act on.</summary>
        private static string Explain(string code) => code switch
        {
            "InvalidSlot" => "InvalidSlot: no slot of that name in this room",
            "InvalidGame" => "InvalidGame: the slot belongs to another game",
            "InvalidPassword" => "InvalidPassword: wrong or missing password",
            "IncompatibleVersion" => "IncompatibleVersion: the server refuses this client version",
            _ => code,
        };

        private static TaskCompletionSource<JObject> NewWait() => new(TaskCreationOptions.RunContinuationsAsynchronously);

        private static JObject Wait(TaskCompletionSource<JObject> wait, string what)
        {
            if (Task.WhenAny(wait.Task, Task.Delay(ReplyTimeout)).GetAwaiter().GetResult() != wait.Task)
                throw new TimeoutException($"The server did not send {what} in time.");
            return wait.Task.GetAwaiter().GetResult();
        }
    }
}
