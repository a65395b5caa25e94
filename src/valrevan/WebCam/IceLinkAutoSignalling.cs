using System;
using FM.IceLink;
using FM.IceLink.WebSync4;

namespace valrevan.WebCam
{
	/// <summary>
	/// A client for the automatic, signalling-only server.
	/// </summary>
	public class IceLinkAutoSignalling : IceLinkSignalling
	{
		public IceLinkAutoSignalling(string serverUrl, string name, string sessionId, Function1<PeerClient, Connection> createConnection, Action2<string, string> onReceivedText)
		: base(serverUrl, name, sessionId, createConnection, onReceivedText)
		{
		}

		/// <summary>
		/// Defines the channels using the session id.
		/// </summary>
		protected override void DefineChannels()
		{
			// Both channels come from the session id alone, so every device with the same id meets
			// on the same channel.
			SessionChannel = "/" + SessionId;
			MetadataChannel = SessionChannel + "/metadata";
		}

		/// <summary>
		/// Performs the asynchronous join (returns a promise).
		/// </summary>
		/// <param name="promise">The promise.</param>
		protected override void DoJoinAsync(Promise<object> promise)
		{
			// User id and name are bound before subscribing, so the remote side sees both once
			// this client joins.
			BindUserMetadata(UserIdKey, UserId)
				.Then(o => BindUserMetadata(UserNameKey, UserName))
				.Then(o => SubscribeToSessionChannel())
				.Then(o =>
				{
					// The state check keeps the promise from being settled twice if it was already
					// resolved or rejected elsewhere.
					if (promise.State == FutureState.Pending)
						promise.Resolve(o);
				})
				.Fail(e =>
				{
					if (promise.State == FutureState.Pending)
						promise.Reject(e);
				});
		}

		/// <summary>
		/// Performs the asynchronous leave (returns a promise).
		/// </summary>
		/// <returns>
		/// The promise.
		/// </returns>
		protected override Future<object> DoLeaveAsync()
		{
			// Leaving runs in the reverse order of joining: unsubscribe first, then unbind.
			return UnsubscribeFromChannel(SessionChannel)
				.Then(o => UnbindUserMetadata(UserIdKey))
				.Then(o => UnbindUserMetadata(UserNameKey));
		}

		/// <summary>
		/// Subscribes to the session channel.
		/// </summary>
		/// <returns></returns>
		private Future<object> SubscribeToSessionChannel()
		{
			var promise = new Promise<object>();
			try
			{
				Client.JoinConference(new JoinConferenceArgs(SessionChannel)
				{
					OnSuccess = o => promise.Resolve(o),
					OnFailure = e => promise.Reject(e.Exception),
					OnRemoteClient = remoteClient =>
					{
						// Each remote client found on joining gets a new connection, which is
						// tracked in Connections.
						var connection = CreateConnection(remoteClient);
						Connections.Add(connection);
						return connection;
					}
				});
			}
			catch (Exception ex) { promise.Reject(ex); }

			return promise;
		}

		public override void Reconnect(PeerClient remoteClient, Connection connection)
		{
			Client.ReconnectRemoteClient(remoteClient, connection);
		}

		public override void RenegotiateSessionChannel(Connection connection)
		{
			Client.Renegotiate(SessionChannel, connection);
		}
	}
}
