// Stand-in for FM.IceLink.WebSync4, IceLink's conferences over WebSync: each client met on the conference channel is handed to OnRemoteClient, and the connection it returns is connected, then closed when that client leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using FM.WebSync;

namespace FM.IceLink.WebSync4
{
    public enum ConnectionState { New, Connecting, Connected, Failing, Failed, Closing, Closed }

    public class PeerClient
    {
        internal PeerClient(string id, IDictionary<string, Record> boundRecords) { Id = id; BoundRecords = boundRecords; }
        public string Id { get; }
        public IDictionary<string, Record> BoundRecords { get; }
    }

    public class JoinConferenceArgs : CallbackArgs
    {
        public JoinConferenceArgs(string conferenceChannel) { ConferenceChannel = conferenceChannel; }
        public string ConferenceChannel { get; }
        /// <summary>Returns the connection for the client, or null for none.</summary>
        public Function1<PeerClient, Connection> OnRemoteClient { get; set; }
    }

    public static class ClientExtensions
    {
        public static void JoinConference(this Client client, JoinConferenceArgs args)
        {
            var conference = new Conference(args);
            client.Join(args.ConferenceChannel, conference).Fail(ex => args.OnFailure?.Invoke(new FailureArgs(ex)));
        }

        /// <summary>Makes a new connection to a client that is still in the conference.</summary>
        public static void ReconnectRemoteClient(this Client client, PeerClient remoteClient, Connection connection)
        {
            foreach (var c in client.CurrentConferences()) c.Reconnect(remoteClient, connection);
        }

        /// <summary>Carries no media, so there is nothing to negotiate again.</summary>
        public static void Renegotiate(this Client client, string conferenceChannel, Connection connection) { }
    }

    internal sealed class Conference
    {
        private readonly JoinConferenceArgs args;
        private readonly Dictionary<string, PeerClient> peers = new Dictionary<string, PeerClient>();
        private readonly Dictionary<string, Connection> connections = new Dictionary<string, Connection>();

        public Conference(JoinConferenceArgs args) { this.args = args; }

        /// <summary>The server's answer to the join: the clients already there.</summary>
        public void Joined(List<PeerClient> present)
        {
            args.OnSuccess?.Invoke(new SuccessArgs());
            foreach (var p in present) Add(p);
        }

        public void Add(PeerClient peer)
        {
            lock (peers) peers[peer.Id] = peer;
            Open(peer);
        }

        private void Open(PeerClient peer)
        {
            var c = args.OnRemoteClient?.Invoke(peer);
            if (c == null) return;
            lock (peers) connections[peer.Id] = c;
            c.SetState(ConnectionState.Connecting);
            c.SetState(ConnectionState.Connected);
        }

        public void Remove(string id)
        {
            Connection c;
            lock (peers)
            {
                peers.Remove(id);
                connections.Remove(id, out c);
            }
            if (c != null) { c.SetState(ConnectionState.Closing); c.SetState(ConnectionState.Closed); }
        }

        public void Reconnect(PeerClient peer, Connection old)
        {
            lock (peers)
            {
                if (!peers.ContainsKey(peer.Id) || connections.TryGetValue(peer.Id, out var current) && current != old) return;
            }
            Open(peer);
        }

        private List<Connection> TakeAll()
        {
            lock (peers)
            {
                var all = connections.Values.ToList();
                peers.Clear();
                connections.Clear();
                return all;
            }
        }

        public void CloseAll()
        {
            foreach (var c in TakeAll()) { c.SetState(ConnectionState.Closing); c.SetState(ConnectionState.Closed); }
        }

        /// <summary>The server is gone: every connection fails.</summary>
        public void FailAll()
        {
            foreach (var c in TakeAll()) { c.SetState(ConnectionState.Failing); c.SetState(ConnectionState.Failed); }
        }
    }
}
