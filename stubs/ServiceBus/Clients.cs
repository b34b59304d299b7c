// Stand-in for the Service Bus client (Microsoft.ServiceBus and Microsoft.ServiceBus.Messaging):
// the client's names and shapes, over the in-memory broker of Broker.cs.
namespace Microsoft.ServiceBus {
    using Microsoft.ServiceBus.Messaging;

    public class NamespaceManager {
        readonly Broker broker;

        NamespaceManager(Broker broker) {
            this.broker = broker;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString) {
            return new NamespaceManager(Broker.FromConnectionString(connectionString));
        }

        public bool QueueExists(string path) {
            lock(broker) {
                return broker.Queues.ContainsKey(path);
            }
        }

        public void CreateQueue(QueueDescription description) {
            lock(broker) {
                // A duplicate path makes Dictionary.Add throw ArgumentException, where the
                // library's NamespaceManager throws MessagingEntityAlreadyExistsException.
                broker.Queues.Add(description.Path, new MessageEntity(description.RequiresSession));
            }
        }

        public bool TopicExists(string path) {
            lock(broker) {
                return broker.Topics.ContainsKey(path);
            }
        }

        public void CreateTopic(string path) {
            lock(broker) {
                broker.Topics.Add(path, new System.Collections.Generic.Dictionary<string, MessageEntity>());
            }
        }

        public bool SubscriptionExists(string topicPath, string name) {
            lock(broker) {
                return broker.GetTopic(topicPath).ContainsKey(name);
            }
        }

        public void CreateSubscription(SubscriptionDescription description) {
            lock(broker) {
                broker.GetTopic(description.TopicPath).Add(description.Name, new MessageEntity(description.RequiresSession));
            }
        }
    }
}

namespace Microsoft.ServiceBus.Messaging {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class QueueDescription {
        public QueueDescription(string path) {
            Path = path;
        }

        public string Path { get; private set; }
        public bool RequiresSession { get; set; }
    }

    public class SubscriptionDescription {
        public SubscriptionDescription(string topicPath, string name) {
            TopicPath = topicPath;
            Name = name;
        }

        public string TopicPath { get; private set; }
        public string Name { get; private set; }
        public bool RequiresSession { get; set; }
    }

    public class BrokeredMessage {
        readonly object body;

        public BrokeredMessage(object body) {
            this.body = body;
            Properties = new Dictionary<string, object>();
            TimeToLive = TimeSpan.MaxValue;
        }

        public IDictionary<string, object> Properties { get; private set; }
        public string SessionId { get; set; }
        public string ReplyToSessionId { get; set; }
        public TimeSpan TimeToLive { get; set; }
        internal DateTime EnqueuedTimeUtc { get; set; }

        /// <summary>
        /// The stored object is only cast, so T must match its runtime type; the library instead
        /// deserializes the body from the message's serialized stream.
        /// </summary>
        public T GetBody<T>() {
            return (T)body;
        }

        public BrokeredMessage Clone() {
            var clone = new BrokeredMessage(body) { SessionId = SessionId, ReplyToSessionId = ReplyToSessionId, TimeToLive = TimeToLive };
            foreach(var property in Properties) {
                clone.Properties.Add(property);
            }
            return clone;
        }

        /// <summary>
        /// The stand-in removes a message when it is received, so there is nothing left to settle.
        /// </summary>
        public void Complete() { }
    }

    public class MessageSession {
        readonly MessageEntity entity;
        readonly string sessionId;

        internal MessageSession(MessageEntity entity, string sessionId) {
            this.entity = entity;
            this.sessionId = sessionId;
        }

        public BrokeredMessage Receive(TimeSpan serverWaitTime) {
            return entity.Dequeue(sessionId, serverWaitTime);
        }

        public void Close() { }

        /// <summary>
        /// No session lock is taken, so two receivers can accept the same session at once and Close
        /// has nothing to release; Service Bus locks a session to one receiver.
        /// </summary>
        internal static MessageSession Accept(MessageEntity entity, string sessionId) {
            if(!entity.RequiresSession) {
                throw new InvalidOperationException("The entity does not require sessions.");
            }
            return new MessageSession(entity, sessionId);
        }
    }

    public class MessagingFactory {
        readonly Broker broker;

        MessagingFactory(Broker broker) {
            this.broker = broker;
        }

        public static MessagingFactory CreateFromConnectionString(string connectionString) {
            return new MessagingFactory(Broker.FromConnectionString(connectionString));
        }

        public QueueClient CreateQueueClient(string path) {
            return new QueueClient(broker, path);
        }

        public TopicClient CreateTopicClient(string path) {
            return new TopicClient(broker, path);
        }

        public SubscriptionClient CreateSubscriptionClient(string topicPath, string name) {
            return new SubscriptionClient(broker, topicPath, name);
        }
    }

    public class QueueClient {
        readonly Broker broker;
        readonly string path;

        internal QueueClient(Broker broker, string path) {
            this.broker = broker;
            this.path = path;
        }

        public void Send(BrokeredMessage message) {
            broker.GetQueue(path).Enqueue(message);
        }

        /// <summary>
        /// The session is accepted at once, even while it has no messages: Receive waits for them.
        /// </summary>
        public MessageSession AcceptMessageSession(string sessionId, TimeSpan serverWaitTime) {
            return MessageSession.Accept(broker.GetQueue(path), sessionId);
        }
    }

    public class TopicClient {
        readonly Broker broker;
        readonly string path;

        internal TopicClient(Broker broker, string path) {
            this.broker = broker;
            this.path = path;
        }

        public void Send(BrokeredMessage message) {
            List<MessageEntity> subscriptions;
            lock(broker) {
                subscriptions = broker.GetTopic(path).Values.ToList();
            }
            foreach(var subscription in subscriptions) {
                subscription.Enqueue(message.Clone());
            }
        }
    }

    public class SubscriptionClient {
        readonly Broker broker;
        readonly string topicPath;
        readonly string name;

        internal SubscriptionClient(Broker broker, string topicPath, string name) {
            this.broker = broker;
            this.topicPath = topicPath;
            this.name = name;
        }

        public MessageSession AcceptMessageSession(string sessionId, TimeSpan serverWaitTime) {
            MessageEntity subscription;
            lock(broker) {
                // A missing subscription name throws KeyNotFoundException from the indexer, unlike
                // the library, which throws MessagingEntityNotFoundException.
                subscription = broker.GetTopic(topicPath)[name];
            }
            return MessageSession.Accept(subscription, sessionId);
        }
    }
}
