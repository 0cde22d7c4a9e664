// Stand-in for WebView2 (its runtime needs Windows): the DevTools protocol connection to one
// headless Chromium. Commands go out in the order they are sent; replies and events come back on
// a background thread, in the order Chromium sent them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class DevTools
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> replies = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private int lastId;

        /// <summary>Raised on the receiving thread with the session id (null for the browser), the method and its parameters.</summary>
        public event Action<string, string, JObject> EventReceived;

        public async Task ConnectAsync(Uri address)
        {
            await socket.ConnectAsync(address, CancellationToken.None).ConfigureAwait(false);
            new Thread(SendLoop) { IsBackground = true }.Start();
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        /// <summary>Sends a command; the task gives its result, or throws with Chromium's error message.</summary>
        public Task<JObject> Send(string method, JObject parameters = null, string sessionId = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            replies[id] = reply;
            var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JObject() };
            if (sessionId != null) message["sessionId"] = sessionId;
            try { outgoing.Add(Encoding.UTF8.GetBytes(message.ToString(Formatting.None))); }
            catch (InvalidOperationException) { Fail(new ObjectDisposedException("DevTools")); }
            return reply.Task;
        }

        public void Close()
        {
            outgoing.CompleteAdding();
            try { socket.Abort(); } catch { }
        }

        private void SendLoop()
        {
            try
            {
                foreach (byte[] data in outgoing.GetConsumingEnumerable())
                    socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch { }
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    Dispatch(text);
                }
            }
            catch { }
            Fail(new IOException("The browser connection closed."));
        }

        private void Dispatch(string text)
        {
            JObject message;
            // Dates stay text, so a script's result is handed back exactly as the page made it.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                message = JObject.Load(reader);
            if (message["id"] != null)
            {
                if (!replies.TryRemove((int)message["id"], out var reply)) return;
                if (message["error"] != null) reply.TrySetException(new InvalidOperationException((string)message["error"]["message"]));
                else reply.TrySetResult((JObject)message["result"]);
            }
            else
            {
                // A bad event must not end the connection.
                try { EventReceived?.Invoke((string)message["sessionId"], (string)message["method"], (JObject)message["params"]); }
                catch { }
            }
        }

        private void Fail(Exception error)
        {
            foreach (int id in replies.Keys)
                if (replies.TryRemove(id, out var reply)) reply.TrySetException(error);
        }
    }
}
