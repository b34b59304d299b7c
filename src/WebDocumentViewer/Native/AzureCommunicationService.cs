namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using System.Collections.Generic;
	using DevExpress.XtraReports.Web.ClientControls;
	using DevExpress.XtraReports.Web.Native.ClientControls;
	using DevExpress.XtraReports.Web.Native.ClientControls.Services;
	using Microsoft.ServiceBus.Messaging;

	/// <summary>
	/// A request goes to the request queue in the session of its entity, so it reaches the server
	/// that processes that entity; the reply comes back on the response queue in the reply session
	/// that the request names. Broadcasts go through the topic to every server's subscription.
	/// </summary>
	public class AzureCommunicationService : IAzureCommunicationService {
		const string ActionNamePropertyName = "ActionName";
		const string FaultMessagePropertyName = "FaultMessage";
		static LoggerService Logger { get { return DefaultLoggerService.LoggerInstance; } }
		static readonly TimeSpan ReceiveWaitTime = TimeSpan.FromSeconds(1);
		readonly IServiceBusItemsProvider serviceBusItemsProvider;
		QueueClient requestQueueClient;
		QueueClient responseQueueClient;

		QueueClient RequestQueueClient {
			get {
				if(requestQueueClient == null) {
					requestQueueClient = serviceBusItemsProvider.GetMessagingFactory().CreateQueueClient(serviceBusItemsProvider.RequestQueueName);
				}
				return requestQueueClient;
			}
		}

		QueueClient ResponseQueueClient {
			get {
				if(responseQueueClient == null) {
					responseQueueClient = serviceBusItemsProvider.GetMessagingFactory().CreateQueueClient(serviceBusItemsProvider.ResponseQueueName);
				}
				return responseQueueClient;
			}
		}

		/// <summary>
		/// The queues, the topic and this server's subscription are made here, so that this server
		/// gets the broadcasts sent from now on.
		/// </summary>
		public AzureCommunicationService(IServiceBusItemsProvider serviceBusItemsProvider) {
			this.serviceBusItemsProvider = serviceBusItemsProvider;
			serviceBusItemsProvider.CreateQueuesIfNotExist();
		}

		public TContract Request<TContract>(string id, string actionName, string jsonArgs, int timeoutSeconds, TimeSpan? timeToLive) where TContract : class {
			var replySessionId = Guid.NewGuid().ToString("N");
			var request = CreateMessage(id, actionName, jsonArgs, timeToLive);
			request.ReplyToSessionId = replySessionId;
			RequestQueueClient.Send(request);
			var timeout = TimeSpan.FromSeconds(timeoutSeconds);
			var session = ResponseQueueClient.AcceptMessageSession(replySessionId, timeout);
			try {
				var reply = session.Receive(timeout);
				if(reply == null) {
					return null;
				}
				reply.Complete();
				object faultMessage;
				if(reply.Properties.TryGetValue(FaultMessagePropertyName, out faultMessage)) {
					throw new InvalidOperationException((string)faultMessage);
				}
				return ActionHelper.Read<TContract>(reply.GetBody<string>());
			} finally {
				session.Close();
			}
		}

		public void Request(string id, string actionName, string jsonArgs, TimeSpan? timeToLive) {
			RequestQueueClient.Send(CreateMessage(id, actionName, jsonArgs, timeToLive));
		}

		public void SendBroadcastMessage(string id, string actionName, string jsonArgs, TimeSpan? timeToLive) {
			serviceBusItemsProvider.GetTopicClient().Send(CreateMessage(id, actionName, jsonArgs, timeToLive));
		}

		public void ProcessIncomingSessionRequests(string entityId, Func<bool> stopPredicate, Dictionary<string, TypedAction> sessionActions, Dictionary<string, TypedAction> broadcastActions) {
			var requestSession = RequestQueueClient.AcceptMessageSession(entityId, ReceiveWaitTime);
			var broadcastSession = serviceBusItemsProvider.GetTopicSubscription().AcceptMessageSession(entityId, ReceiveWaitTime);
			try {
				while(!stopPredicate()) {
					var request = requestSession.Receive(ReceiveWaitTime);
					if(request != null) {
						ProcessRequest(request, sessionActions);
					}
					var broadcast = broadcastSession.Receive(TimeSpan.Zero);
					if(broadcast != null) {
						ProcessRequest(broadcast, broadcastActions);
					}
				}
			} finally {
				requestSession.Close();
				broadcastSession.Close();
			}
		}

		public void ProcessIncomingBroadcastMessages(string entityId, Func<bool> stopPredicate, Dictionary<string, TypedAction> broadcastActions) {
			var broadcastSession = serviceBusItemsProvider.GetTopicSubscription().AcceptMessageSession(entityId, ReceiveWaitTime);
			try {
				while(!stopPredicate()) {
					var broadcast = broadcastSession.Receive(ReceiveWaitTime);
					if(broadcast != null) {
						ProcessRequest(broadcast, broadcastActions);
					}
				}
			} finally {
				broadcastSession.Close();
			}
		}

		static BrokeredMessage CreateMessage(string id, string actionName, string jsonArgs, TimeSpan? timeToLive) {
			var message = new BrokeredMessage(jsonArgs) { SessionId = id };
			message.Properties[ActionNamePropertyName] = actionName;
			if(timeToLive.HasValue) {
				message.TimeToLive = timeToLive.Value;
			}
			return message;
		}

		/// <summary>
		/// Runs the action that the message names. Where the sender waits, the reply carries the
		/// action's result as JSON, or the fault when the action throws or no action has that name;
		/// an action without a return type gives nothing to reply with.
		/// </summary>
		void ProcessRequest(BrokeredMessage message, Dictionary<string, TypedAction> actions) {
			message.Complete();
			var actionName = (string)message.Properties[ActionNamePropertyName];
			TypedAction action;
			BrokeredMessage reply;
			try {
				if(!actions.TryGetValue(actionName, out action)) {
					throw new InvalidOperationException(string.Format("There is no action with name: '{0}'", actionName));
				}
				var result = action.Action(message.GetBody<string>());
				if(action.ReturnType == null) {
					return;
				}
				reply = new BrokeredMessage(JsonSerializer.Stringify(result));
			} catch(Exception e) {
				reply = new BrokeredMessage(null);
				reply.Properties[FaultMessagePropertyName] = Methods.GetFaultMessage(e);
				if(message.ReplyToSessionId == null) {
					Logger.Error(e, string.Format("The '{0}' action failed for '{1}'.", actionName, message.SessionId));
				}
			}
			if(message.ReplyToSessionId != null) {
				reply.SessionId = message.ReplyToSessionId;
				ResponseQueueClient.Send(reply);
			}
		}
	}
}
