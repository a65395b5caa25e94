// Stands in for the app's ASP.NET SignalR 2 server: hub CamHub over server-sent events and long polling, relaying among the devices of a group.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CamHub
{
    class Conn
    {
        public string Id, Group, Device;
        public long Cursor;
        public volatile bool Busy;                  // a stream or a poll is open
        public DateTime LastSeen = DateTime.UtcNow;
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
    }

    static class Program
    {
        const int KeepAliveSec = 5, DisconnectSec = 30, PollSec = 20;
        static readonly ConcurrentDictionary<string, Conn> conns = new ConcurrentDictionary<string, Conn>();
        static readonly Dictionary<(string group, string device), string> deviceInfos = new Dictionary<(string, string), string>();
        static readonly Dictionary<string, string> globalOptions = new Dictionary<string, string>();
        static readonly object state = new object();
        static string webSyncUrl;
        static string[] turnServers;
        static Timer sweeper;

        // CamHub [http://127.0.0.1:8765/]  (or CAMHUB_URL); CAMHUB_WEBSYNC_URL (default the next port's /websync.ashx) and CAMHUB_TURN_SERVERS ("url" or "url;user;password", space separated) are handed out by ServerAddressRequest
        static async Task Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("CAMHUB_URL") ?? "http://127.0.0.1:8765/";
            if (!url.EndsWith("/")) url += "/";
            // The WebSync relay is hosted by the first app that finds its port free: the next port by default, not the hub's own.
            webSyncUrl = Environment.GetEnvironmentVariable("CAMHUB_WEBSYNC_URL") ?? new UriBuilder(url) { Port = new Uri(url).Port + 1, Path = "websync.ashx" }.ToString();
            turnServers = (Environment.GetEnvironmentVariable("CAMHUB_TURN_SERVERS") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "signalr/");
            listener.Start();
            sweeper = new Timer(_ => { foreach (var c in conns.Values) if (!c.Busy && (DateTime.UtcNow - c.LastSeen).TotalSeconds > DisconnectSec) Drop(c); }, null, 1000, 1000);
            Console.WriteLine("CamHub listening on " + url);
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(ctx));
            }
        }

        static async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string action = req.Url.AbsolutePath.TrimEnd('/');
                action = action.Substring(action.LastIndexOf('/') + 1);
                bool sse = req.QueryString["transport"] == "serverSentEvents";
                if (action == "negotiate")
                {
                    var c = new Conn { Id = Guid.NewGuid().ToString("N") };
                    conns[c.Id] = c;
                    // TryWebSockets is always false because this stub has no WebSocket transport,
                    // so clients connect with server-sent events or long polling. An ASP.NET
                    // SignalR 2 server on a host that supports WebSockets reports true and accepts
                    // WebSocket connections.
                    await Reply(res, JsonSerializer.Serialize(new
                    {
                        Url = "/signalr", ConnectionToken = c.Id, ConnectionId = c.Id, KeepAliveTimeout = 20.0, DisconnectTimeout = (double)DisconnectSec,
                        ConnectionTimeout = 110.0, TryWebSockets = false, ProtocolVersion = req.QueryString["clientProtocol"], TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                    }));
                    return;
                }
                if (action == "ping")
                {
                    await Reply(res, "{\"Response\":\"pong\"}");
                    return;
                }
                if (!conns.TryGetValue(req.QueryString["connectionToken"] ?? "", out var conn))
                {
                    res.StatusCode = 403;
                    res.Close();
                    return;
                }
                switch (action)
                {
                    case "connect":
                    case "reconnect":
                        if (sse) await Stream(conn, res, action == "connect");
                        else if (action == "connect") await Reply(res, Frame(conn, new List<string>(), true));
                        else await Poll(conn, res);
                        break;
                    case "poll": await Poll(conn, res); break;
                    case "start": await Reply(res, "{\"Response\":\"started\"}"); break;
                    case "send":
                        string form = await new StreamReader(req.InputStream).ReadToEndAsync();
                        string data = WebUtility.UrlDecode(form.StartsWith("data=") ? form.Substring(5) : form);
                        await Reply(res, Invoke(conn, JsonNode.Parse(data)));
                        break;
                    case "abort": Drop(conn); await Reply(res, ""); break;
                    default: res.StatusCode = 404; res.Close(); break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("CamHub " + req.Url.AbsolutePath + ": " + ex.Message);
                try { res.Abort(); } catch { }
            }
        }

        static async Task Reply(HttpListenerResponse res, string body)
        {
            var b = Encoding.UTF8.GetBytes(body);
            res.ContentType = "application/json; charset=UTF-8";
            res.ContentLength64 = b.Length;
            await res.OutputStream.WriteAsync(b);
            res.Close();
        }

        static string Frame(Conn c, List<string> msgs, bool init = false) =>
            "{\"C\":\"" + Interlocked.Increment(ref c.Cursor) + "\"" + (init ? ",\"S\":1" : "") + ",\"M\":[" + string.Join(",", msgs) + "]}";

        // waits up to the given time for messages; null once the connection is dropped
        static async Task<List<string>> Take(Conn c, int seconds)
        {
            using var cts = new CancellationTokenSource(seconds * 1000);
            try { if (!await c.Out.Reader.WaitToReadAsync(cts.Token)) return null; }
            catch (OperationCanceledException) { }
            var list = new List<string>();
            while (c.Out.Reader.TryRead(out var m)) list.Add(m);
            return list;
        }

        static async Task Stream(Conn c, HttpListenerResponse res, bool init)
        {
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            c.Busy = true;
            try
            {
                async Task Write(string s)
                {
                    await res.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("data: " + s + "\n\n"));
                    await res.OutputStream.FlushAsync();
                }
                await Write("initialized");
                if (init) await Write(Frame(c, new List<string>(), true));
                for (List<string> msgs; (msgs = await Take(c, KeepAliveSec)) != null;)
                    await Write(msgs.Count == 0 ? "{}" : Frame(c, msgs));
            }
            catch (Exception) { }
            finally
            {
                c.LastSeen = DateTime.UtcNow;
                c.Busy = false;
                try { res.Close(); } catch { }
            }
        }

        static async Task Poll(Conn c, HttpListenerResponse res)
        {
            c.Busy = true;
            try { await Reply(res, Frame(c, await Take(c, PollSec) ?? new List<string>())); }
            finally
            {
                c.LastSeen = DateTime.UtcNow;
                c.Busy = false;
            }
        }

        static void Drop(Conn c)
        {
            if (!conns.TryRemove(c.Id, out _)) return;
            c.Out.Writer.TryComplete();
            lock (state)
                if (c.Device != null && !Online(c.Group, c.Device))
                    ToGroup(c.Group, null, "updateConnectionState", c.Group, c.Device, false);
        }

        static bool Online(string group, string device) => conns.Values.Any(o => o.Group == group && o.Device == device);

        static string Msg(string method, object[] args) => JsonSerializer.Serialize(new { H = "CamHub", M = method, A = args });

        static void To(Conn c, string method, params object[] args) => c.Out.Writer.TryWrite(Msg(method, args));

        static void ToDevice(string group, string device, string method, params object[] args)
        {
            foreach (var o in conns.Values) if (o.Group == group && o.Device == device) To(o, method, args);
        }

        static void ToGroup(string group, Conn except, string method, params object[] args)
        {
            foreach (var o in conns.Values) if (o.Group == group && o != except) To(o, method, args);
        }

        // the calling device joins its group; the others learn that it is online
        static void Own(Conn c, string group, string device)
        {
            bool wasOnline = Online(group, device);
            c.Group = group;
            c.Device = device;
            if (!wasOnline) ToGroup(group, c, "updateConnectionState", group, device, true);
        }

        // hub calls: (groupName, accessToken, deviceName, ...) as SignalRService invokes them; the answer is the hub result
        static string Invoke(Conn c, JsonNode inv)
        {
            string id = inv["I"]?.ToString();
            try
            {
                var a = inv["A"]?.AsArray() ?? new JsonArray();
                string A(int i) => i < a.Count ? a[i]?.GetValue<string>() : null;
                string g = A(0), dev = A(2), m = inv["M"]?.GetValue<string>() ?? "";
                lock (state)
                {
                    c.Group = g;
                    switch (m.ToLowerInvariant())
                    {
                        case "deviceinforequest":
                            Own(c, g, dev);
                            To(c, "deviceInfoResponse", g, dev, deviceInfos.GetValueOrDefault((g, dev)) ?? "", globalOptions.GetValueOrDefault(g) ?? "");
                            break;
                        case "joingroup":
                            Own(c, g, dev);
                            deviceInfos[(g, dev)] = A(3);
                            ToGroup(g, null, "addDeviceInfo", g, dev, dev, A(3), true);
                            foreach (var di in deviceInfos.Where(o => o.Key.group == g && o.Key.device != dev))
                                To(c, "addDeviceInfo", g, di.Key.device, di.Key.device, di.Value, Online(g, di.Key.device));
                            break;
                        case "senddeviceinfo":  // a viewer may send a camera's DeviceInfo: it is kept under the device it describes
                            Own(c, g, dev);
                            string name = JsonNode.Parse(A(3))?["deviceName"]?.GetValue<string>() ?? dev;
                            deviceInfos[(g, name)] = A(3);
                            ToGroup(g, null, "addDeviceInfo", g, name, dev, A(3), Online(g, name));
                            break;
                        case "sendcammessage":
                            Own(c, g, dev);
                            ToGroup(g, c, "addCamMessage", g, dev, A(3), A(4));
                            break;
                        case "cammessagesuccessfulreceived":  // a receiver's receipt goes to the sending device; the sender's own receipt ends there
                            if (c.Device != dev) ToDevice(g, dev, "addCamMessageResponse", g, dev, A(3));
                            break;
                        case "sendthumb":
                            Own(c, g, dev);
                            ToGroup(g, c, "addThumb", g, dev, A(3));
                            break;
                        case "sendzoom":
                            ToDevice(g, dev, "sendZoom", A(3));
                            break;
                        case "sendshrequest":
                            Own(c, g, dev);
                            ToGroup(g, null, "sendShResponse", g, dev, A(3));
                            break;
                        case "sendoptionsrequest":
                            Own(c, g, dev);
                            globalOptions[g] = A(3);
                            ToGroup(g, null, "sendOptionsResponse", g, dev, A(3));
                            break;
                        case "serveraddressrequest":
                            Own(c, g, dev);
                            To(c, "serverAddressResponse", g, dev, turnServers, webSyncUrl);
                            break;
                        default: throw new InvalidOperationException("'" + m + "' method could not be resolved.");
                    }
                }
                return JsonSerializer.Serialize(new { I = id });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { I = id, E = ex.Message });
            }
        }
    }
}
