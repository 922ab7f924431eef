// Stand-in for an Archipelago server: serves one room from room.json over WebSocket on 127.0.0.1, speaking JSON
// commands shaped like Archipelago's public network protocol, as far as the client stand-in needs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApServer
{
    public sealed class Server
    {
        private const int CLIENT_GOAL = 30;   // the protocol's "goal reached" client status
        private const string DEATH_LINK = "DeathLink";

        private readonly Room room;
        private readonly HttpListener listener = new();
        private readonly Action<string> output;
        // Every handler runs under this lock, so commands from all connections and the console are applied one
        // at a time.
        private readonly object gate = new();
        private readonly List<Client> clients = new();
        private readonly Dictionary<int, SlotState> slots = new();
        private readonly Dictionary<string, JToken> storage = new();
        private volatile bool stopped;

        private sealed class Client
        {
            internal Client(WebSocket socket) { Socket = socket; }
            internal readonly WebSocket Socket;
            internal readonly object SendLock = new();
            internal RoomSlot Slot;                        // null until the login is accepted
            internal HashSet<string> Tags = new();
            internal readonly HashSet<string> Notify = new();
        }

        private sealed class SlotState
        {
            internal readonly List<long> Checked = new();
            internal readonly List<long> CheckLog = new();     // every id LocationChecks brought, repeats too
            internal readonly List<JObject> Received = new();  // network items, in the order given
            internal bool Goal;
        }

        private Server(Room room, int port, Action<string> output)
        {
            this.room = room;
            this.output = output ?? Console.WriteLine;
            Port = port;
            foreach (var slot in room.Slots)
            {
                var state = slots[slot.Number] = new SlotState();
                // Starting items come first, from slot 0 and no location (-2 is the protocol's "starting inventory").
                foreach (var item in slot.StartingItems)
                    state.Received.Add(NetworkItem(room.ItemId(slot.Number, item), -2, 0));
            }
            // Both names of the loopback address: the listener matches a request's Host header against its prefixes,
            // and the mod's default server address is localhost.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        /// <summary>Starts serving the room on 127.0.0.1. Port 0 takes a free port. Events go to output (default:
        /// standard output).</summary>
        public static Server Start(int port, string roomPath, Action<string> output = null)
        {
            var server = new Server(Room.Load(roomPath), port == 0 ? FreePort() : port, output);
            server.listener.Start();
            _ = Task.Run(server.AcceptLoop);
            server.Print($"Serving seed {server.room.Seed} on ws://127.0.0.1:{server.Port}/ ({server.room.Slots.Count} slots, {server.room.Locations.Count} locations).");
            return server;
        }

        public int Port { get; }

        /// <summary>Stops listening and drops every connection; clients see their socket close.</summary>
        public void Stop()
        {
            stopped = true;
            // The listener closes its open connections on Stop and throws when one of them is being closed by
            // its client at that moment; the listener has stopped all the same.
            try { listener.Stop(); }
            catch (Exception e) when (e is ObjectDisposedException or IOException) { }
            lock (gate) foreach (var client in clients.ToList()) client.Socket.Abort();
        }

        // --- state, for the console and for tests --------------------------------------------------

        public IReadOnlyList<long> CheckedLocations(string slot) { lock (gate) return State(slot).Checked.ToList(); }

        /// <summary>Every location id clients sent for the slot, in arrival order, repeats included.</summary>
        public IReadOnlyList<long> LocationChecksReceived(string slot) { lock (gate) return State(slot).CheckLog.ToList(); }

        public bool GoalReached(string slot) { lock (gate) return State(slot).Goal; }

        /// <summary>Logged-in connections of the slot, or only those carrying the tag.</summary>
        public int Connections(string slot, string tag = null)
        {
            lock (gate)
            {
                var number = FindSlot(slot).Number;
                return clients.Count(c => c.Slot?.Number == number && (tag == null || c.Tags.Contains(tag)));
            }
        }

        /// <summary>The stored value as JSON text (a string value without quotes), or null.</summary>
        public string StorageValue(string key)
        {
            lock (gate)
                return storage.TryGetValue(key, out var value) ? (value is JValue { Type: JTokenType.String } text ? (string)text : value.ToString(Formatting.None)) : null;
        }

        // --- the console: acting for a slot ---------------------------------------------------------

        public const string CONSOLE_HELP =
            "Commands:\n" +
            "  find <slot> <location name or id>  check one of that slot's locations\n" +
            "  deathlink <slot> [cause]           send a DeathLink from that slot\n" +
            "  say <slot> <text>                  chat as that slot (!hint <item> and other !commands work)\n" +
            "  status                             slots, checks, items and goals\n" +
            "  help                               this list\n" +
            "  quit                               stop the server";

        /// <summary>Runs one console line; slots may be named or numbered.</summary>
        public void RunCommand(string line)
        {
            var words = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            lock (gate)
            {
                try
                {
                    switch (words[0].ToLowerInvariant())
                    {
                        case "find" when words.Length == 3: Find(FindSlot(words[1]), words[2]); break;
                        case "deathlink" when words.Length >= 2:
                            var source = FindSlot(words[1]);
                            DeathLinkFrom(null, source.Name, words.Length == 3 ? words[2] : $"{source.Name} died");
                            break;
                        case "say" when words.Length == 3: Chat(null, FindSlot(words[1]), words[2]); break;
                        case "status": PrintStatus(); break;
                        case "help": Print(CONSOLE_HELP); break;
                        default: Print($"Unknown or incomplete command '{line.Trim()}'.\n{CONSOLE_HELP}"); break;
                    }
                }
                catch (InvalidDataException e) { Print(e.Message); }
            }
        }

        private void Find(RoomSlot slot, string location)
        {
            var own = room.Locations.Where(l => l.Slot == slot.Number).ToList();
            var match = own.FirstOrDefault(l => l.Id.ToString() == location)
                        ?? own.FirstOrDefault(l => string.Equals(l.Name, location, StringComparison.OrdinalIgnoreCase));
            if (match == null) { Print($"{slot.Name} has no location '{location}'. Its locations: {string.Join(", ", own.Select(l => $"{l.Name} ({l.Id})"))}"); return; }
            CheckLocations(slot, new[] { match.Id });
        }

        private void PrintStatus()
        {
            foreach (var slot in room.Slots)
            {
                var state = slots[slot.Number];
                Print($"{slot.Name} (slot {slot.Number}, {slot.Game}): {state.Checked.Count}/{room.Locations.Count(l => l.Slot == slot.Number)} checked, "
                      + $"{state.Received.Count} item(s) received, goal {(state.Goal ? "reached" : "not reached")}, "
                      + $"{clients.Count(c => c.Slot == slot)} client(s) connected ({clients.Count(c => c.Slot == slot && c.Tags.Contains(DEATH_LINK))} with DeathLink).");
            }
        }

        // --- connections ----------------------------------------------------------------------------

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // stopped
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var client = new Client((await context.AcceptWebSocketAsync(null)).WebSocket);
            lock (gate)
            {
                clients.Add(client);
                // The stub fixes the version, hint cost, check points and permissions and sends no
                // data package checksums. The Archipelago server reports its own version, the
                // room's settings and a checksum per game.
                Send(client, new JObject
                {
                    ["cmd"] = "RoomInfo",
                    ["version"] = Version(),
                    ["generator_version"] = Version(),
                    ["tags"] = new JArray("AP"),
                    ["password"] = !string.IsNullOrEmpty(room.Password),
                    ["permissions"] = new JObject(),
                    ["hint_cost"] = 0,
                    ["location_check_points"] = 0,
                    ["games"] = new JArray(room.Slots.Select(s => s.Game).Distinct()),
                    ["datapackage_checksums"] = new JObject(),
                    ["seed_name"] = room.Seed,
                    ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                });
            }
            var buffer = new byte[16 * 1024];
            try
            {
                while (client.Socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await client.Socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    foreach (var command in JArray.Parse(Encoding.UTF8.GetString(message.ToArray())).OfType<JObject>())
                        lock (gate) Handle(client, command);
                }
            }
            catch (Exception e) when (e is WebSocketException or JsonException or OperationCanceledException or ObjectDisposedException)
            {
                if (!stopped) Print($"Connection dropped: {e.Message}");
            }
            lock (gate)
            {
                clients.Remove(client);
                if (client.Slot != null) Print($"{client.Slot.Name} disconnected.");
            }
        }

        private void Handle(Client client, JObject command)
        {
            var cmd = (string)command["cmd"];
            // Before a login only the handshake commands are taken.
            if (client.Slot == null && cmd != "Connect" && cmd != "GetDataPackage")
            {
                Send(client, new JObject { ["cmd"] = "InvalidPacket", ["type"] = "cmd", ["original_cmd"] = cmd, ["text"] = "Log in first." });
                return;
            }
            switch (cmd)
            {
                case "GetDataPackage": Send(client, DataPackage()); break;
                case "Connect": Connect(client, command); break;
                case "Sync": Send(client, ReceivedItemsCommand(client.Slot, 0)); break;
                case "LocationChecks":
                    var ids = (command["locations"] as JArray ?? new JArray()).Select(id => (long)id).ToArray();
                    slots[client.Slot.Number].CheckLog.AddRange(ids);
                    CheckLocations(client.Slot, ids);
                    break;
                case "Say": Chat(client, client.Slot, (string)command["text"] ?? ""); break;
                case "Bounce": Bounce(client, command); break;
                case "ConnectUpdate":
                    client.Tags = new HashSet<string>((command["tags"] as JArray ?? new JArray()).Select(t => (string)t));
                    Print($"{client.Slot.Name} changed its tags: {string.Join(", ", client.Tags)}.");
                    break;
                case "Set": SetStorage(client, command); break;
                case "Get":
                    var keys = new JObject();
                    foreach (var key in (command["keys"] as JArray ?? new JArray()).Select(k => (string)k))
                        keys[key] = storage.TryGetValue(key, out var value) ? value.DeepClone() : JValue.CreateNull();
                    Send(client, new JObject { ["cmd"] = "Retrieved", ["keys"] = keys });
                    break;
                case "SetNotify":
                    client.Notify.UnionWith((command["keys"] as JArray ?? new JArray()).Select(k => (string)k));
                    break;
                case "StatusUpdate": StatusUpdate(client.Slot, (int?)command["status"] ?? 0); break;
                default:
                    Send(client, new JObject { ["cmd"] = "InvalidPacket", ["type"] = "cmd", ["original_cmd"] = cmd, ["text"] = $"Unknown command {cmd}." });
                    Print($"{client.Slot.Name} sent an unknown command: {cmd}");
                    break;
            }
        }

        // --- login ----------------------------------------------------------------------------------

        private void Connect(Client client, JObject command)
        {
            var name = (string)command["name"] ?? "";
            var game = (string)command["game"] ?? "";
            // Only the password, slot name and game are checked here. The Archipelago server also
            // refuses a client with an incompatible version or invalid items handling, and this
            // stub reads neither field.
            var errors = new List<string>();
            if (!string.IsNullOrEmpty(room.Password) && (string)command["password"] != room.Password) errors.Add("InvalidPassword");
            var slot = room.Slots.FirstOrDefault(s => s.Name == name);
            if (slot == null) errors.Add("InvalidSlot");
            else if (slot.Game != game) errors.Add("InvalidGame");
            if (errors.Count > 0)
            {
                Send(client, new JObject { ["cmd"] = "ConnectionRefused", ["errors"] = new JArray(errors) });
                Print($"Refused the login of '{name}' ({game}): {string.Join(", ", errors)}.");
                return;
            }

            client.Slot = slot;
            client.Tags = new HashSet<string>((command["tags"] as JArray ?? new JArray()).Select(t => (string)t));
            var state = slots[slot.Number];
            // Every slot is on team 0 and no slot is a group. The whole item list goes out
            // whatever items handling the client asked for, unlike the Archipelago server, which
            // supports teams and groups and leaves out the items the client says it handles
            // itself.
            var own = room.Locations.Where(l => l.Slot == slot.Number).Select(l => l.Id).ToList();
            // Connected and the full item list travel in one frame: the client has its items when its login returns.
            Send(client, new JObject
            {
                ["cmd"] = "Connected",
                ["team"] = 0,
                ["slot"] = slot.Number,
                ["players"] = new JArray(room.Slots.Select(s => new JObject { ["team"] = 0, ["slot"] = s.Number, ["alias"] = s.Name, ["name"] = s.Name })),
                ["missing_locations"] = new JArray(own.Except(state.Checked)),
                ["checked_locations"] = new JArray(state.Checked),
                ["slot_data"] = (bool?)command["slot_data"] == false ? null : slot.SlotData.DeepClone(),
                ["slot_info"] = new JObject(room.Slots.Select(s => new JProperty(s.Number.ToString(),
                    new JObject { ["name"] = s.Name, ["game"] = s.Game, ["type"] = 1, ["group_members"] = new JArray() }))),
                ["hint_points"] = 0,
            }, ReceivedItemsCommand(slot, 0));
            Print($"{slot.Name} (slot {slot.Number}) logged in, tags: {string.Join(", ", client.Tags)}; "
                  + $"{state.Received.Count} item(s) sent, {state.Checked.Count} location(s) already checked.");
        }

        // --- checks and items -----------------------------------------------------------------------

        private void CheckLocations(RoomSlot finder, IEnumerable<long> ids)
        {
            var state = slots[finder.Number];
            var fresh = new List<RoomLocation>();
            foreach (var id in ids)
            {
                var location = room.Locations.FirstOrDefault(l => l.Id == id && l.Slot == finder.Number);
                if (location == null) { Print($"{finder.Name} checked {id}, which is not one of its locations; ignored."); continue; }
                if (state.Checked.Contains(id)) continue;
                state.Checked.Add(id);
                fresh.Add(location);
            }
            if (fresh.Count == 0) return;

            SendToSlot(finder.Number, new JObject { ["cmd"] = "RoomUpdate", ["checked_locations"] = new JArray(fresh.Select(l => l.Id)) });
            foreach (var location in fresh)
            {
                var itemId = room.ItemId(location.Receiver, location.Item);
                var received = slots[location.Receiver].Received;
                received.Add(NetworkItem(itemId, location.Id, finder.Number));
                SendToSlot(location.Receiver, ReceivedItemsCommand(room.SlotOf(location.Receiver), received.Count - 1));

                var receiver = room.SlotOf(location.Receiver).Name;
                Print($"{finder.Name} checked {location.Name} ({location.Id}): {location.Item} for {receiver}.");
                Broadcast(new JObject
                {
                    ["cmd"] = "PrintJSON",
                    ["type"] = "ItemSend",
                    ["receiving"] = location.Receiver,
                    ["item"] = NetworkItem(itemId, location.Id, finder.Number),
                    ["data"] = new JArray(PlayerPart(finder.Number), Text(" sent "), ItemPart(itemId, location.Receiver),
                        Text(" to "), PlayerPart(location.Receiver), Text(" ("), LocationPart(location.Id, finder.Number), Text(")")),
                });
                MarkHintsFound(location.Id);
            }
        }

        private JObject ReceivedItemsCommand(RoomSlot slot, int from) => new()
        {
            ["cmd"] = "ReceivedItems",
            ["index"] = from,
            ["items"] = new JArray(slots[slot.Number].Received.Skip(from).Select(i => i.DeepClone())),
        };

        /// <summary>
        /// Items always carry flags 0, so no item is marked as progression, useful or trap. The
        /// Archipelago server sends each item's classification in these flags.
        /// </summary>
        private static JObject NetworkItem(long item, long location, int player) =>
            new() { ["item"] = item, ["location"] = location, ["player"] = player, ["flags"] = 0 };

        private void StatusUpdate(RoomSlot slot, int status)
        {
            if (status != CLIENT_GOAL) { Print($"{slot.Name} reports status {status}."); return; }
            var first = !slots[slot.Number].Goal;
            slots[slot.Number].Goal = true;
            Print($"{slot.Name} reached its goal{(first ? "" : " (again)")}.");
            if (first) Broadcast(new JObject { ["cmd"] = "PrintJSON", ["type"] = "Goal", ["slot"] = slot.Number, ["data"] = new JArray(PlayerPart(slot.Number), Text(" has completed their goal.")) });
        }

        // --- chat, commands and hints ---------------------------------------------------------------

        /// <summary>From a connection or, with client null, from the console acting for the slot.</summary>
        private void Chat(Client client, RoomSlot slot, string text)
        {
            Print($"{slot.Name} says: {text}");
            if (text.StartsWith("!hint ", StringComparison.OrdinalIgnoreCase)) { Hint(client, slot, text.Substring(6).Trim()); return; }
            if (text.StartsWith("!"))
            {
                var word = text.Split(' ')[0].ToLowerInvariant();
                // Only !help, !players and !hint are answered. The Archipelago server has more
                // chat commands, such as !release, !collect and !remaining, and here these get the
                // unknown-command reply.
                Reply(client, slot, word switch
                {
                    "!help" => "Commands: !hint <item name> (where your item is), !hint (your hints), !players, !help.",
                    "!players" => string.Join("; ", room.Slots.Select(s => $"{s.Name} ({s.Game}): {clients.Count(c => c.Slot == s)} connected")),
                    "!hint" => HintList(slot),
                    _ => $"Unknown command {word}. Type !help for the list.",
                });
                return;
            }
            Broadcast(new JObject { ["cmd"] = "PrintJSON", ["type"] = "Chat", ["team"] = 0, ["slot"] = slot.Number, ["message"] = text, ["data"] = new JArray(Text($"{slot.Name}: {text}")) });
        }

        private void Reply(Client client, RoomSlot slot, string text)
        {
            Print($"-> {slot.Name}: {text}");
            var reply = new JObject { ["cmd"] = "PrintJSON", ["type"] = "CommandResult", ["data"] = new JArray(Text(text)) };
            if (client != null) Send(client, reply);
            else SendToSlot(slot.Number, reply);
        }

        /// <summary>Finds where the slot's item is placed (an unchecked copy first), records the hint for the
        /// receiver and the finder, pushes both hint lists to their followers and sends the hint message.</summary>
        private void Hint(Client client, RoomSlot slot, string itemName)
        {
            var placed = room.Locations.Where(l => l.Receiver == slot.Number && string.Equals(l.Item, itemName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Hints cost nothing here and hint points stay at 0, while the Archipelago server
            // charges hint points for a new hint according to the room's hint cost.
            if (placed.Count == 0) { Reply(client, slot, $"No item named '{itemName}' is placed for {slot.Name} in this room."); return; }
            var location = placed.FirstOrDefault(l => !slots[l.Slot].Checked.Contains(l.Id)) ?? placed[0];
            var found = slots[location.Slot].Checked.Contains(location.Id);
            var itemId = room.ItemId(slot.Number, location.Item);
            var hint = new JObject
            {
                ["receiving_player"] = slot.Number,
                ["finding_player"] = location.Slot,
                ["location"] = location.Id,
                ["item"] = itemId,
                ["found"] = found,
                ["entrance"] = "",
                ["item_flags"] = 0,
            };
            foreach (var owner in new[] { slot.Number, location.Slot }.Distinct())
            {
                var list = HintsOf(owner);
                if (!list.Any(h => (long)h["location"] == location.Id && (int)h["finding_player"] == location.Slot)) list.Add(hint.DeepClone());
                Notify(HintKey(owner));
            }
            Print($"Hint for {slot.Name}: {location.Item} is at {location.Name} in {room.SlotOf(location.Slot).Name}'s world ({(found ? "found" : "not found")}).");
            var message = new JObject
            {
                ["cmd"] = "PrintJSON",
                ["type"] = "Hint",
                ["receiving"] = slot.Number,
                ["item"] = NetworkItem(itemId, location.Id, location.Slot),
                ["found"] = found,
                ["data"] = new JArray(Text("[Hint]: "), PlayerPart(slot.Number), Text("'s "), ItemPart(itemId, slot.Number), Text(" is at "),
                    LocationPart(location.Id, location.Slot), Text(" in "), PlayerPart(location.Slot), Text($"'s World. ({(found ? "found" : "not found")})")),
            };
            foreach (var owner in new[] { slot.Number, location.Slot }.Distinct()) SendToSlot(owner, message);
        }

        private string HintList(RoomSlot slot)
        {
            var list = HintsOf(slot.Number);
            if (list.Count == 0) return "No hints yet.";
            return string.Join("\n", list.Select(h => $"{room.ItemName((int)h["receiving_player"], (long)h["item"])} at "
                + $"{room.Locations.First(l => l.Id == (long)h["location"]).Name} ({((bool)h["found"] ? "found" : "not found")})"));
        }

        private void MarkHintsFound(long locationId)
        {
            foreach (var slot in room.Slots)
            {
                var changed = false;
                foreach (var hint in HintsOf(slot.Number).Where(h => (long)h["location"] == locationId && !(bool)h["found"]))
                {
                    hint["found"] = true;
                    changed = true;
                }
                if (changed) Notify(HintKey(slot.Number));
            }
        }

        /// <summary>A slot's hints live in data storage under the protocol's key, so Get and SetNotify serve them.</summary>
        private JArray HintsOf(int slot)
        {
            var key = HintKey(slot);
            if (storage.TryGetValue(key, out var list) && list is JArray hints) return hints;
            storage[key] = hints = new JArray();
            return hints;
        }

        private static string HintKey(int slot) => $"_read_hints_0_{slot}";

        // --- DeathLink and bounces ------------------------------------------------------------------

        /// <summary>Passes a bounce on to the other connections that match one of its tags, slots or games.</summary>
        private void Bounce(Client sender, JObject command)
        {
            var tags = (command["tags"] as JArray ?? new JArray()).Select(t => (string)t).ToList();
            var toSlots = (command["slots"] as JArray ?? new JArray()).Select(s => (int)s).ToList();
            var toGames = (command["games"] as JArray ?? new JArray()).Select(g => (string)g).ToList();
            var data = command["data"] as JObject ?? new JObject();
            var targets = clients.Where(c => c != sender && c.Slot != null
                && (c.Tags.Overlaps(tags) || toSlots.Contains(c.Slot.Number) || toGames.Contains(c.Slot.Game))).ToList();
            foreach (var target in targets)
                Send(target, new JObject { ["cmd"] = "Bounced", ["tags"] = new JArray(tags), ["slots"] = new JArray(toSlots), ["games"] = new JArray(toGames), ["data"] = data.DeepClone() });
            Print(tags.Contains(DEATH_LINK)
                ? $"DeathLink from {(string)data["source"]}: {(string)data["cause"]} (passed to {targets.Count} client(s))."
                : $"Bounce from {sender?.Slot?.Name} passed to {targets.Count} client(s).");
        }

        private void DeathLinkFrom(Client sender, string source, string cause) => Bounce(sender, new JObject
        {
            ["tags"] = new JArray(DEATH_LINK),
            ["data"] = new JObject { ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, ["source"] = source, ["cause"] = cause },
        });

        // --- data storage ---------------------------------------------------------------------------

        private void SetStorage(Client client, JObject command)
        {
            var key = (string)command["key"] ?? "";
            var original = storage.TryGetValue(key, out var current) ? current : JValue.CreateNull();
            var value = original.Type == JTokenType.Null ? command["default"] ?? JValue.CreateNull() : original;
            foreach (var operation in command["operations"] as JArray ?? new JArray())
            {
                switch ((string)operation["operation"])
                {
                    case "replace": value = operation["value"] ?? JValue.CreateNull(); break;
                    case "default": break;
                    // Only replace and default are applied. The Archipelago server also takes
                    // operations such as add, mul, max, min, remove and update, which this stub
                    // skips after printing a note.
                    default: Print($"Data storage: operation '{(string)operation["operation"]}' is not supported; ignored."); break;
                }
            }
            storage[key] = value.DeepClone();
            Print($"Data storage: {key} = {value.ToString(Formatting.None)} (from {client.Slot.Name})");
            Notify(key, original, (bool?)command["want_reply"] == true ? client : null);
        }

        /// <summary>Sends the key's value to every connection following it (and to one that asked for a reply).</summary>
        private void Notify(string key, JToken original = null, Client alsoTo = null)
        {
            var reply = new JObject { ["cmd"] = "SetReply", ["key"] = key, ["value"] = storage[key].DeepClone(), ["original_value"] = original ?? JValue.CreateNull() };
            foreach (var client in clients.Where(c => c.Notify.Contains(key) || c == alsoTo)) Send(client, reply);
        }

        // --- sending --------------------------------------------------------------------------------

        private void Send(Client client, params JObject[] commands)
        {
            var bytes = Encoding.UTF8.GetBytes(new JArray(commands).ToString(Formatting.None));
            try
            {
                lock (client.SendLock)
                    client.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                Print($"Could not send to {client.Slot?.Name ?? "a client"}: {e.Message}");
            }
        }

        private void SendToSlot(int slot, JObject command)
        {
            foreach (var client in clients.Where(c => c.Slot?.Number == slot).ToList()) Send(client, command);
        }

        private void Broadcast(JObject command)
        {
            foreach (var client in clients.Where(c => c.Slot != null).ToList()) Send(client, command);
        }

        // --- small helpers --------------------------------------------------------------------------

        private JObject DataPackage()
        {
            var games = new JObject();
            foreach (var game in room.Slots.Select(s => s.Game).Distinct())
            {
                var items = room.Items.TryGetValue(game, out var names) ? names : new Dictionary<string, long>();
                var locations = room.Locations.Where(l => room.SlotOf(l.Slot).Game == game).ToDictionary(l => l.Name, l => l.Id);
                // Each game's checksum is left empty, whereas the Archipelago server sends a hash
                // of that game's data package.
                games[game] = new JObject { ["item_name_to_id"] = JObject.FromObject(items), ["location_name_to_id"] = JObject.FromObject(locations), ["checksum"] = "" };
            }
            return new JObject { ["cmd"] = "DataPackage", ["data"] = new JObject { ["games"] = games } };
        }

        private static JObject Version() => new() { ["major"] = 0, ["minor"] = 6, ["build"] = 0, ["class"] = "Version" };
        private static JObject Text(string text) => new() { ["text"] = text };
        private static JObject PlayerPart(int slot) => new() { ["type"] = "player_id", ["text"] = slot.ToString() };
        private static JObject ItemPart(long item, int receiver) => new() { ["type"] = "item_id", ["text"] = item.ToString(), ["player"] = receiver, ["flags"] = 0 };
        private static JObject LocationPart(long location, int finder) => new() { ["type"] = "location_id", ["text"] = location.ToString(), ["player"] = finder };

        private RoomSlot FindSlot(string nameOrNumber) =>
            room.Slots.FirstOrDefault(s => string.Equals(s.Name, nameOrNumber, StringComparison.OrdinalIgnoreCase) || s.Number.ToString() == nameOrNumber)
            ?? throw new InvalidDataException($"No slot '{nameOrNumber}'. Slots: {string.Join(", ", room.Slots.Select(s => $"{s.Number} {s.Name}"))}.");

        private SlotState State(string slot) => slots[FindSlot(slot).Number];

        private void Print(string text) => output(text);

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
