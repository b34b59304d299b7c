/*
 * Creates on demand the Service Bus entities the communication service uses: two shared session
 * queues, a broadcast topic, and a subscription named by a GUID made per instance.
 * CreateQueuesIfNotExist must run before the subscription client is used, because the subscription
 * exists only after that call. The messaging factory is made once and shared by the queue, topic
 * and subscription clients.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using Microsoft.ServiceBus;
	using Microsoft.ServiceBus.Messaging;

	/// <summary>
	/// Every server shares the request and response queues and the broadcast topic, and has its own
	/// subscription to that topic, so that each server gets every broadcast. The factory and the
	/// clients are made on first use.
	/// </summary>
	public class ServiceBusItemsProvider : IServiceBusItemsProvider {
		const string BroadcastTopicName = "dxxrbroadcasts";
		readonly AzureConnectionStringProvider connectionStringProvider;
		/// <summary>
		/// A new GUID per instance gives each provider instance, rather than each machine, its own
		/// subscription, so a broadcast reaches every live instance.
		/// </summary>
		readonly string subscriptionName = Guid.NewGuid().ToString("N");
		MessagingFactory messagingFactory;
		TopicClient topicClient;
		SubscriptionClient subscriptionClient;

		public ServiceBusItemsProvider(AzureConnectionStringProvider connectionStringProvider) {
			this.connectionStringProvider = connectionStringProvider;
		}

		public string RequestQueueName { get { return "dxxrrequests"; } }
		public string ResponseQueueName { get { return "dxxrresponses"; } }

		public void CreateQueuesIfNotExist() {
			var namespaceManager = NamespaceManager.CreateFromConnectionString(connectionStringProvider.ServiceBusConnectionString);
			CreateQueueIfNotExists(namespaceManager, RequestQueueName);
			CreateQueueIfNotExists(namespaceManager, ResponseQueueName);
			if(!namespaceManager.TopicExists(BroadcastTopicName)) {
				namespaceManager.CreateTopic(BroadcastTopicName);
			}
			if(!namespaceManager.SubscriptionExists(BroadcastTopicName, subscriptionName)) {
				// RequiresSession lets each receiver accept only the broadcasts whose SessionId is
				// its entity id.
				namespaceManager.CreateSubscription(new SubscriptionDescription(BroadcastTopicName, subscriptionName) { RequiresSession = true });
			}
		}

		public MessagingFactory GetMessagingFactory() {
			if(messagingFactory == null) {
				messagingFactory = MessagingFactory.CreateFromConnectionString(connectionStringProvider.ServiceBusConnectionString);
			}
			return messagingFactory;
		}

		public TopicClient GetTopicClient() {
			if(topicClient == null) {
				topicClient = GetMessagingFactory().CreateTopicClient(BroadcastTopicName);
			}
			return topicClient;
		}

		public SubscriptionClient GetTopicSubscription() {
			if(subscriptionClient == null) {
				subscriptionClient = GetMessagingFactory().CreateSubscriptionClient(BroadcastTopicName, subscriptionName);
			}
			return subscriptionClient;
		}

		static void CreateQueueIfNotExists(NamespaceManager namespaceManager, string name) {
			if(!namespaceManager.QueueExists(name)) {
				// Sessions are required because requests are addressed by document id, and replies
				// by reply session id, through SessionId.
				namespaceManager.CreateQueue(new QueueDescription(name) { RequiresSession = true });
			}
		}
	}
}
