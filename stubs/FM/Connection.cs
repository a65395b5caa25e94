// Stand-in for FM.IceLink's peer connection: streams, ICE servers, the connection and its state (moved by the WebSync4 stand-in; carries no media).
using System;
using System.Collections.ObjectModel;
using FM.IceLink.WebSync4;

namespace FM.IceLink
{
    public abstract class Stream
    {
        protected Stream(LocalMedia localMedia, RemoteMedia remoteMedia) { }
        public bool LocalSend { get; set; } = true;
        public bool LocalReceive { get; set; } = true;
    }

    public class AudioStream : Stream
    {
        public AudioStream(LocalMedia localMedia, RemoteMedia remoteMedia) : base(localMedia, remoteMedia) { }
        /// <summary>kbit/s.</summary>
        public int LocalBandwidth { get; set; }
    }

    public class VideoStream : Stream
    {
        public VideoStream(LocalMedia localMedia, RemoteMedia remoteMedia) : base(localMedia, remoteMedia) { }
    }

    public class IceServer
    {
        /// <summary>
        /// The URL and the credentials are ignored in this stub, whereas IceLink uses its ICE
        /// servers to gather candidates for the connection.
        /// </summary>
        public IceServer(string url) { }
        public IceServer(string url, string username, string password) { }
    }

    public class Connection
    {
        private readonly object sync = new object();

        /// <summary>
        /// The streams are ignored here, so the connection sends and receives nothing; in IceLink
        /// they decide what media the connection carries.
        /// </summary>
        public Connection(Stream[] streams) { }

        public IceServer[] IceServers { get; set; }
        public DtlsCertificate LocalDtlsCertificate { get; set; }
        public ConnectionState State { get; private set; } = ConnectionState.New;
        public event Action1<Connection> OnStateChange;

        internal void SetState(ConnectionState state)
        {
            lock (sync)
            {
                if (State == state || State == ConnectionState.Closed || State == ConnectionState.Failed) return;
                State = state;
            }
            OnStateChange?.Invoke(this);
        }
    }

    public class ConnectionCollection : Collection<Connection> { }

    public class RemoteMediaCollection : Collection<RemoteMedia>
    {
        public RemoteMedia ValueAt(int index) { return this[index]; }
    }
}
