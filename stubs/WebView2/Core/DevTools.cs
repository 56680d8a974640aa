/*
 * Stand-in for the WebView2 runtime that drives Debian's Chromium: starts headless Chromium on the
 * profile folder and speaks its DevTools protocol (JSON commands and events over a WebSocket). As
 * with the real runtime's browser process, every control on one profile folder shares one Chromium,
 * which ends when the last of them closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class DevTools : IDisposable
    {
        // The running Chromium of each profile folder; a second Chromium on a folder that one holds
        // would only hand over to it and end.
        private static readonly Dictionary<string, DevTools> Browsers = new Dictionary<string, DevTools>();
        private static readonly SemaphoreSlim Opening = new SemaphoreSlim(1);
        private readonly Process process;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private int lastId;
        private bool closed;
        private string folder;
        private int users;
        // Every control on this Chromium receives every event (method, params, sessionId) on the
        // receiving thread.
        internal event Action<string, Dictionary<string, object>, string> Event;

        private DevTools(Process process)
        {
            this.process = process;
        }

        // The Chromium that runs on the environment's profile folder, started when none runs there
        // yet; each control that opens it releases it when it closes.
        internal static async Task<DevTools> OpenAsync(CoreWebView2Environment environment, int width, int height)
        {
            await Opening.WaitAsync();
            try
            {
                DevTools devTools;
                lock (Browsers)
                    if (Browsers.TryGetValue(environment.UserDataFolder, out devTools) && !devTools.closed && !devTools.process.HasExited)
                    {
                        devTools.users++;
                        return devTools;
                    }
                devTools = await StartAsync(environment, width, height);
                devTools.folder = environment.UserDataFolder;
                devTools.users = 1;
                lock (Browsers) Browsers[devTools.folder] = devTools;
                return devTools;
            }
            finally { Opening.Release(); }
        }

        internal void Release()
        {
            lock (Browsers)
            {
                if (--users > 0) return;
                DevTools current;
                if (Browsers.TryGetValue(folder, out current) && current == this) Browsers.Remove(folder);
            }
            Dispose();
        }

        private static async Task<DevTools> StartAsync(CoreWebView2Environment environment, int width, int height)
        {
            Directory.CreateDirectory(environment.UserDataFolder);
            // The switches these machines need: no sandbox (root, no user namespaces), no GPU, and
            // nothing that calls out on its own; port 0 lets Chromium pick a free DevTools port.
            var arguments = string.Join(" ", "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic",
                "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--disable-auto-reload", "--remote-debugging-port=0", "--window-size=" + width + "," + height,
                "\"--user-data-dir=" + environment.UserDataFolder + "\"", environment.Arguments, "about:blank");
            var process = Process.Start(new ProcessStartInfo(environment.Browser, arguments) { UseShellExecute = false, RedirectStandardError = true });
            var endpoint = new TaskCompletionSource<string>();
            // stderr is read to its end, so Chromium never blocks on a full pipe.
            process.ErrorDataReceived += (sender, line) => {
                if (line.Data == null) endpoint.TrySetException(new InvalidOperationException("Chromium ended before it opened DevTools."));
                else if (line.Data.StartsWith("DevTools listening on ")) endpoint.TrySetResult(line.Data.Substring(22).Trim());
            };
            process.BeginErrorReadLine();
            var devTools = new DevTools(process);
            // A program that ends without disposing its controls still takes Chromium with it.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => devTools.Dispose();
            try
            {
                if (await Task.WhenAny(endpoint.Task, Task.Delay(30000)) != endpoint.Task)
                    throw new TimeoutException("Chromium did not open DevTools.");
                await devTools.socket.ConnectAsync(new Uri(await endpoint.Task), CancellationToken.None);
            }
            catch { devTools.Dispose(); throw; }
            var receiving = Task.Run(devTools.ReceiveAsync);
            return devTools;
        }

        internal static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // Commands go out in the order of the calls, so one that is not awaited still reaches
        // Chromium before the next one. A protocol error faults the task; most commands are not
        // awaited, since nothing waits on their answer.
        internal async Task<Dictionary<string, object>> Send(string method, object parameters = null, string session = null)
        {
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var command = new Dictionary<string, object> { ["method"] = method, ["params"] = parameters ?? new object() };
            if (session != null) command["sessionId"] = session;
            lock (pending)
            {
                if (closed) throw new ObjectDisposedException("Chromium");
                command["id"] = ++lastId;
                pending[lastId] = reply;
            }
            var bytes = Encoding.UTF8.GetBytes(Json().Serialize(command));
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await reply.Task;
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var data = (Dictionary<string, object>)Json().DeserializeObject(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    if (!data.ContainsKey("id"))
                    {
                        Event?.Invoke((string)data["method"], Get(data, "params"), Text(data, "sessionId"));
                        continue;
                    }
                    TaskCompletionSource<Dictionary<string, object>> reply;
                    lock (pending)
                        if (pending.TryGetValue((int)data["id"], out reply)) pending.Remove((int)data["id"]);
                    if (reply == null) continue;
                    if (data.ContainsKey("error")) reply.TrySetException(new InvalidOperationException("DevTools: " + Text(Get(data, "error"), "message")));
                    else reply.TrySetResult(Get(data, "result"));
                }
            }
            catch (Exception) { }
            lock (pending)
            {
                closed = true;
                foreach (var reply in pending.Values) reply.TrySetException(new ObjectDisposedException("Chromium"));
                pending.Clear();
            }
        }

        internal static Dictionary<string, object> Get(object data, string key)
        {
            object value = null;
            (data as Dictionary<string, object>)?.TryGetValue(key, out value);
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        internal static string Text(object data, string key)
        {
            object value = null;
            (data as Dictionary<string, object>)?.TryGetValue(key, out value);
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Browser.close lets Chromium end its renderers itself; a browser that does not end in
        // time is killed.
        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    if (socket.State == WebSocketState.Open) _ = Send("Browser.close");
                    if (!process.WaitForExit(3000)) process.Kill();
                }
            }
            catch (Exception) { }
            socket.Abort();
        }
    }
}
