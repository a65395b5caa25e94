// Stand-in for FM.WebSync, the signalling client, and its server: clients on this machine meet through a small relay on 127.0.0.1 (one line of JSON a message), hosted by the first client that finds the URL's port free.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using FM.IceLink;
using FM.IceLink.WebSync4;

namespace FM.WebSync.Subscribers
{
    /// <summary>Placeholder: the app only imports this namespace.</summary>
    public static class Placeholder { }
}

namespace FM.WebSync
{
    /// <summary>A value a client binds to itself, seen by the others; ValueJson is JSON (a string in quotes).</summary>
    public class Record
    {
        public Record(string key, string valueJson) { Key = key; ValueJson = valueJson; }
        public string Key { get; }
        public string ValueJson { get; }
    }

    public class SuccessArgs { }

    public class FailureArgs
    {
        public FailureArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }

    /// <summary>What a client call reports when it is done.</summary>
    public abstract class CallbackArgs
    {
        public Action1<SuccessArgs> OnSuccess { get; set; }
        public Action1<FailureArgs> OnFailure { get; set; }

        internal void Report(Future<object> done)
        {
            done.Then(o => OnSuccess?.Invoke(new SuccessArgs())).Fail(e => OnFailure?.Invoke(new FailureArgs(e)));
        }
    }

    public class ConnectArgs : CallbackArgs { }

    public class BindArgs : CallbackArgs
    {
        public BindArgs(Record record) { Record = record; }
        public Record Record { get; }
    }

    public class UnbindArgs : CallbackArgs
    {
        public UnbindArgs(string key) { Key = key; }
        public string Key { get; }
    }

    public class SubscribeArgs : CallbackArgs
    {
        public SubscribeArgs(string channel) { Channel = channel; }
        public string Channel { get; }
        public Action1<SubscribeReceiveArgs> OnReceive { get; set; }
    }

    public class SubscribeReceiveArgs
    {
        public SubscribeReceiveArgs(string dataJson) { DataJson = dataJson; }
        public string DataJson { get; }
    }

    public class UnsubscribeArgs : CallbackArgs
    {
        public UnsubscribeArgs(string channel) { Channel = channel; }
        public string Channel { get; }
    }

    public class PublishArgs : CallbackArgs
    {
        public PublishArgs(string channel, string dataJson) { Channel = channel; DataJson = dataJson; }
        public string Channel { get; }
        public string DataJson { get; }
    }

    /// <summary>
    /// Connects to the server named by the URL's host and port. Only this machine is reached: a loopback URL whose port
    /// nobody serves gets a relay hosted in this process; any other URL fails, as a server that does not answer.
    /// </summary>
    public class Client
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly object sync = new object();
        private readonly Dictionary<string, Action1<SubscribeReceiveArgs>> subscriptions = new Dictionary<string, Action1<SubscribeReceiveArgs>>();
        private readonly Dictionary<string, Conference> conferences = new Dictionary<string, Conference>();
        private Future<object> connecting;
        private TcpClient tcp;
        private StreamWriter writer;
        private bool leaving;

        private readonly string requestUrl, id = Guid.NewGuid().ToString();

        public Client(string requestUrl) { this.requestUrl = requestUrl; }

        public void Connect(ConnectArgs args) { args.Report(Connect()); }

        private Future<object> Connect()
        {
            lock (sync)
            {
                if (connecting != null && connecting.State != FutureState.Rejected) return connecting;
                var p = new Promise<object>();
                connecting = p;
                leaving = false;
                ManagedThread.Dispatch(() =>
                {
                    try { Open(); p.Resolve(null); }
                    catch (Exception ex) { p.Reject(ex); }
                });
                return p;
            }
        }

        private void Open()
        {
            var uri = new Uri(requestUrl);
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (TryConnect(uri.Host, uri.Port)) return;
                if (!uri.IsLoopback || !Relay.TryHost(uri.Port)) break;
            }
            if (!TryConnect(uri.Host, uri.Port)) throw new Exception("No WebSync server answers at " + requestUrl + ".");
        }

        /// <summary>
        /// Speaks one JSON object per line over plain TCP, after a hello and welcome exchange with
        /// a 3000 ms limit on both the connect and the reply. The WebSync client instead reaches
        /// its server over HTTP requests or WebSockets at the request URL, so no server at this
        /// URL's host other than the in-process relay will answer this stub.
        /// </summary>
        private bool TryConnect(string host, int port)
        {
            var t = new TcpClient();
            try
            {
                if (!t.ConnectAsync(host, port).Wait(3000)) throw new TimeoutException();
                var stream = t.GetStream();
                var w = new StreamWriter(stream, Utf8) { AutoFlush = true };
                var reader = new StreamReader(stream, Utf8);
                w.WriteLine(new JsonObject { ["op"] = "hello", ["id"] = id }.ToJsonString());
                stream.ReadTimeout = 3000;
                if ((string)JsonNode.Parse(reader.ReadLine() ?? "{}")["op"] != "welcome") throw new IOException("Not a WebSync server.");
                stream.ReadTimeout = Timeout.Infinite;
                lock (sync) { tcp = t; writer = w; }
                new Thread(() => Read(t, reader)) { IsBackground = true, Name = "WebSync client" }.Start();
                return true;
            }
            catch (Exception)
            {
                t.Dispose();
                return false;
            }
        }

        private void Read(TcpClient t, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try { Handle(JsonNode.Parse(line).AsObject()); }
                    catch (Exception ex) when (!(ex is IOException)) { Log.Error("WebSync message failed: " + line, ex); }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            List<Conference> lost;
            lock (sync)
            {
                if (tcp != t) return;
                tcp = null; writer = null; connecting = null;
                if (leaving) return;
                lost = conferences.Values.ToList();
                conferences.Clear();
            }
            foreach (var c in lost) c.FailAll();
        }

        private void Handle(JsonObject m)
        {
            string ch = (string)m["ch"];
            if (ch == null) return;
            Conference conference;
            Action1<SubscribeReceiveArgs> onReceive;
            lock (sync)
            {
                conferences.TryGetValue(ch, out conference);
                subscriptions.TryGetValue(ch, out onReceive);
            }
            switch ((string)m["op"])
            {
                case "peers": conference?.Joined(m["peers"].AsArray().Select(Peer).ToList()); break;
                case "joined": conference?.Add(Peer(m["peer"])); break;
                case "left": conference?.Remove((string)m["id"]); break;
                case "pub": onReceive?.Invoke(new SubscribeReceiveArgs((string)m["data"])); break;
            }
        }

        private static PeerClient Peer(JsonNode n) { return new PeerClient((string)n["id"], Records(n["records"])); }

        private static IDictionary<string, Record> Records(JsonNode n)
        {
            return n.AsObject().ToDictionary(kv => kv.Key, kv => new Record(kv.Key, (string)kv.Value));
        }

        private void Write(JsonObject message)
        {
            lock (sync)
            {
                if (writer == null) throw new IOException("Not connected to the WebSync server.");
                writer.WriteLine(message.ToJsonString());
            }
        }

        private Future<object> Send(JsonObject message) { return Connect().Then(o => { Write(message); }); }

        public void Bind(BindArgs args) { args.Report(Send(new JsonObject { ["op"] = "bind", ["key"] = args.Record.Key, ["value"] = args.Record.ValueJson })); }

        public void Unbind(UnbindArgs args) { args.Report(Send(new JsonObject { ["op"] = "unbind", ["key"] = args.Key })); }

        public void Subscribe(SubscribeArgs args)
        {
            lock (sync) subscriptions[args.Channel] = args.OnReceive;
            args.Report(Send(new JsonObject { ["op"] = "sub", ["ch"] = args.Channel }));
        }

        /// <summary>Leaves the channel, and the conference on it: its connections close.</summary>
        public void Unsubscribe(UnsubscribeArgs args)
        {
            Conference conference;
            lock (sync)
            {
                subscriptions.Remove(args.Channel);
                conferences.Remove(args.Channel, out conference);
            }
            conference?.CloseAll();
            args.Report(Send(new JsonObject { ["op"] = "unsub", ["ch"] = args.Channel }));
        }

        /// <summary>To the channel's other subscribers.</summary>
        public void Publish(PublishArgs args) { args.Report(Send(new JsonObject { ["op"] = "pub", ["ch"] = args.Channel, ["data"] = args.DataJson })); }

        internal Future<object> Join(string channel, Conference conference)
        {
            return Connect().Then(o =>
            {
                lock (sync) conferences[channel] = conference;
                Write(new JsonObject { ["op"] = "join", ["ch"] = channel });
            });
        }

        internal List<Conference> CurrentConferences() { lock (sync) return conferences.Values.ToList(); }

        /// <summary>Leaves the server; the conferences' connections close.</summary>
        public void Disconnect()
        {
            List<Conference> left;
            lock (sync)
            {
                leaving = true;
                tcp?.Dispose();
                tcp = null; writer = null; connecting = null;
                left = conferences.Values.ToList();
                conferences.Clear();
                subscriptions.Clear();
            }
            foreach (var c in left) c.CloseAll();
        }
    }

    /// <summary>
    /// The server's part: keeps each client's bound records and channels; tells a client joining a channel who is there,
    /// and those there that it joined or left; hands a publication to the channel's other subscribers.
    /// </summary>
    internal sealed class Relay
    {
        private sealed class Session
        {
            public StreamWriter Writer;
            public string Id;
            public readonly Dictionary<string, string> Records = new Dictionary<string, string>();
            public readonly HashSet<string> Subscribed = new HashSet<string>(), Joined = new HashSet<string>();
        }

        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly List<Session> sessions = new List<Session>();

        internal static bool TryHost(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException) { return false; }
            var relay = new Relay();
            new Thread(() =>
            {
                while (true)
                {
                    var c = listener.AcceptTcpClient();
                    new Thread(() => relay.Serve(c)) { IsBackground = true, Name = "WebSync relay" }.Start();
                }
            }) { IsBackground = true, Name = "WebSync relay" }.Start();
            return true;
        }

        private void Serve(TcpClient client)
        {
            var s = new Session();
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Utf8);
                s.Writer = new StreamWriter(stream, Utf8) { AutoFlush = true };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        lock (sessions) Handle(s, JsonNode.Parse(line).AsObject());
                }
                catch (Exception) { }
                lock (sessions)
                {
                    sessions.Remove(s);
                    foreach (var ch in s.Joined) Left(s, ch);
                }
            }
        }

        private JsonObject Peer(Session s)
        {
            var records = new JsonObject();
            foreach (var r in s.Records) records[r.Key] = r.Value;
            return new JsonObject { ["id"] = s.Id, ["records"] = records };
        }

        private static void Send(Session s, JsonObject message)
        {
            try { s.Writer.WriteLine(message.ToJsonString()); }
            catch (Exception) { }
        }

        private void Left(Session s, string ch)
        {
            foreach (var o in sessions.Where(o => o.Joined.Contains(ch)))
                Send(o, new JsonObject { ["op"] = "left", ["ch"] = ch, ["id"] = s.Id });
        }

        private void Handle(Session s, JsonObject m)
        {
            string ch = (string)m["ch"];
            switch ((string)m["op"])
            {
                case "hello":
                    s.Id = (string)m["id"];
                    sessions.Add(s);
                    Send(s, new JsonObject { ["op"] = "welcome" });
                    break;
                case "bind": s.Records[(string)m["key"]] = (string)m["value"]; break;
                case "unbind": s.Records.Remove((string)m["key"]); break;
                case "sub": s.Subscribed.Add(ch); break;
                case "join":
                    var peers = new JsonArray();
                    foreach (var o in sessions.Where(o => o != s && o.Joined.Contains(ch)))
                    {
                        peers.Add(Peer(o));
                        Send(o, new JsonObject { ["op"] = "joined", ["ch"] = ch, ["peer"] = Peer(s) });
                    }
                    s.Joined.Add(ch);
                    Send(s, new JsonObject { ["op"] = "peers", ["ch"] = ch, ["peers"] = peers });
                    break;
                case "unsub":
                    s.Subscribed.Remove(ch);
                    if (s.Joined.Remove(ch)) Left(s, ch);
                    break;
                case "pub":
                    foreach (var o in sessions.Where(o => o != s && o.Subscribed.Contains(ch)))
                        Send(o, new JsonObject { ["op"] = "pub", ["ch"] = ch, ["data"] = (string)m["data"] });
                    break;
            }
        }
    }
}
