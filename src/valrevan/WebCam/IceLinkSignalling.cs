using System;
using FM.IceLink;
using FM.IceLink.WebSync4;
using FM.WebSync;
using Newtonsoft.Json;

namespace valrevan.WebCam
{
	/// <summary>
	/// Signalling through a WebSync server: connects a client, binds the user's id and name as
	/// metadata (the remote side reads "userName" from PeerClient.BoundRecords), carries text
	/// lines on the metadata channel and leaves again. A subclass defines the channels and how
	/// the session is joined and left.
	/// </summary>
	public abstract class IceLinkSignalling
	{
		public string ServerUrl { get; private set; }
		public string SessionId { get; private set; }
		public string UserName { get; private set; }
		public string UserId { get; private set; } = Guid.NewGuid().ToString();
		public string UserIdKey { get { return "userId"; } }
		public string UserNameKey { get { return "userName"; } }

		protected string SessionChannel { get; set; }
		protected string MetadataChannel { get; set; }
		protected Client Client { get; private set; }
		protected Function1<PeerClient, Connection> CreateConnection { get; private set; }
		protected ConnectionCollection Connections { get; private set; } = new ConnectionCollection();

		private Action2<string, string> onReceivedText;

		protected IceLinkSignalling(string serverUrl, string name, string sessionId, Function1<PeerClient, Connection> createConnection, Action2<string, string> onReceivedText)
		{
			ServerUrl = serverUrl;
			UserName = name;
			SessionId = sessionId;
			CreateConnection = createConnection;
			this.onReceivedText = onReceivedText;
		}

		protected abstract void DefineChannels();

		protected abstract void DoJoinAsync(Promise<object> promise);

		protected abstract Future<object> DoLeaveAsync();

		public abstract void Reconnect(PeerClient remoteClient, Connection connection);

		public abstract void RenegotiateSessionChannel(Connection connection);

		/// <summary>
		/// Connects to the server, subscribes to the metadata channel for text lines, then joins
		/// the session the subclass's way.
		/// </summary>
		public Future<object> JoinAsync()
		{
			var promise = new Promise<object>();
			try
			{
				DefineChannels();
				Client = new Client(ServerUrl);
				Client.Connect(new ConnectArgs
				{
					OnSuccess = o =>
					{
						Client.Subscribe(new SubscribeArgs(MetadataChannel)
						{
							OnSuccess = s => DoJoinAsync(promise),
							OnFailure = e => promise.Reject(e.Exception),
							OnReceive = r =>
							{
								var line = JsonConvert.DeserializeObject<string[]>(r.DataJson);
								onReceivedText.Invoke(line[0], line[1]);
							}
						});
					},
					OnFailure = e => promise.Reject(e.Exception)
				});
			}
			catch (Exception ex) { promise.Reject(ex); }
			return promise;
		}

		/// <summary>
		/// Leaves the session the subclass's way, then disconnects the client.
		/// </summary>
		public Future<object> LeaveAsync()
		{
			var promise = new Promise<object>();
			if (Client == null)
			{
				promise.Resolve(null);
				return promise;
			}
			DoLeaveAsync()
				.Then(o =>
				{
					Client.Disconnect();
					promise.Resolve(o);
				})
				.Fail(e =>
				{
					Client.Disconnect();
					promise.Reject(e);
				});
			return promise;
		}

		/// <summary>
		/// Sends a text line to everyone in the session as [name, line].
		/// </summary>
		public void WriteLine(string message)
		{
			Client?.Publish(new PublishArgs(MetadataChannel, JsonConvert.SerializeObject(new[] { UserName, message })));
		}

		protected Future<object> BindUserMetadata(string key, string value)
		{
			var promise = new Promise<object>();
			try
			{
				Client.Bind(new BindArgs(new Record(key, JsonConvert.SerializeObject(value)))
				{
					OnSuccess = o => promise.Resolve(null),
					OnFailure = e => promise.Reject(e.Exception)
				});
			}
			catch (Exception ex) { promise.Reject(ex); }
			return promise;
		}

		protected Future<object> UnbindUserMetadata(string key)
		{
			var promise = new Promise<object>();
			try
			{
				Client.Unbind(new UnbindArgs(key)
				{
					OnSuccess = o => promise.Resolve(null),
					OnFailure = e => promise.Reject(e.Exception)
				});
			}
			catch (Exception ex) { promise.Reject(ex); }
			return promise;
		}

		protected Future<object> UnsubscribeFromChannel(string channel)
		{
			var promise = new Promise<object>();
			try
			{
				Client.Unsubscribe(new UnsubscribeArgs(channel)
				{
					OnSuccess = o => promise.Resolve(null),
					OnFailure = e => promise.Reject(e.Exception)
				});
			}
			catch (Exception ex) { promise.Reject(ex); }
			return promise;
		}
	}
}
