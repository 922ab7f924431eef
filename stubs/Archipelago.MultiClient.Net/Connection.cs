// Stand-in plumbing of the Archipelago client library: one WebSocket, a blocking send and a receive thread.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Archipelago.MultiClient.Net
{
    internal sealed class Connection
    {
        private readonly ClientWebSocket socket = new();
        private readonly object sendLock = new();
        private int closed;
        private volatile bool closing;   // we sent the close frame ourselves

        /// <summary>Each frame is a JSON list of commands; raised on the receive thread.</summary>
        internal event Action<JArray> Received;
        internal event Action<string> Closed;

        /// <summary>Throws when nothing answers at the address.</summary>
        internal void Open(Uri uri, TimeSpan timeout)
        {
            using var cancel = new CancellationTokenSource(timeout);
            socket.ConnectAsync(uri, cancel.Token).GetAwaiter().GetResult();
            // Its own thread, as the library's events come from its own receive loop.
            new Thread(ReceiveLoop) { IsBackground = true, Name = "Archipelago receive" }.Start();
        }

        internal void Send(JArray commands)
        {
            var bytes = Encoding.UTF8.GetBytes(commands.ToString(Newtonsoft.Json.Formatting.None));
            // A WebSocket takes one send at a time.
            lock (sendLock)
                socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>Sends the close frame; the receive loop ends when the server answers it.</summary>
        internal async Task CloseAsync()
        {
            closing = true;
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client disconnected", CancellationToken.None);
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[16 * 1024];
            var reason = "closed";
            try
            {
                while (true)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = socket.ReceiveAsync(buffer, CancellationToken.None).GetAwaiter().GetResult();
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = closing ? "closed by the client" : string.IsNullOrEmpty(result.CloseStatusDescription) ? "closed by the server" : result.CloseStatusDescription;
                        if (socket.State == WebSocketState.CloseReceived)
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                        break;
                    }
                    Received?.Invoke(JArray.Parse(Encoding.UTF8.GetString(message.ToArray())));
                }
            }
            catch (Exception e) { reason = e.Message; }
            if (Interlocked.Exchange(ref closed, 1) == 0) Closed?.Invoke(reason);
        }
    }
}
