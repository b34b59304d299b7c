// Stand-in for a Service Bus namespace: an in-memory broker, one per connection string's
// endpoint, shared by every client in the process. It keeps queues and topics; a topic gives
// each of its subscriptions a copy of every message. Messages are grouped by session id.
namespace Microsoft.ServiceBus.Messaging {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    class MessageEntity {
        readonly Dictionary<string, Queue<BrokeredMessage>> sessions = new Dictionary<string, Queue<BrokeredMessage>>();

        public MessageEntity(bool requiresSession) {
            RequiresSession = requiresSession;
        }

        public bool RequiresSession { get; private set; }

        public void Enqueue(BrokeredMessage message) {
            if(RequiresSession && message.SessionId == null) {
                throw new InvalidOperationException("The entity requires sessions: the message has no session id.");
            }
            message.EnqueuedTimeUtc = DateTime.UtcNow;
            lock(sessions) {
                Queue<BrokeredMessage> queue;
                if(!sessions.TryGetValue(message.SessionId ?? string.Empty, out queue)) {
                    queue = new Queue<BrokeredMessage>();
                    sessions.Add(message.SessionId ?? string.Empty, queue);
                }
                queue.Enqueue(message);
                Monitor.PulseAll(sessions);
            }
        }

        public BrokeredMessage Dequeue(string sessionId, TimeSpan serverWaitTime) {
            var deadline = DateTime.UtcNow + serverWaitTime;
            lock(sessions) {
                while(true) {
                    Queue<BrokeredMessage> queue;
                    if(sessions.TryGetValue(sessionId, out queue)) {
                        while(queue.Count > 0) {
                            var message = queue.Dequeue();
                            // An expired message is dropped without trace here, while Service Bus
                            // can move expired messages to a dead-letter queue.
                            if(DateTime.UtcNow - message.EnqueuedTimeUtc <= message.TimeToLive) {
                                return message;
                            }
                        }
                    }
                    var left = deadline - DateTime.UtcNow;
                    if(left <= TimeSpan.Zero) {
                        return null;
                    }
                    Monitor.Wait(sessions, left);
                }
            }
        }
    }

    class Broker {
        static readonly Dictionary<string, Broker> brokers = new Dictionary<string, Broker>(StringComparer.OrdinalIgnoreCase);

        public readonly Dictionary<string, MessageEntity> Queues = new Dictionary<string, MessageEntity>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Dictionary<string, MessageEntity>> Topics = new Dictionary<string, Dictionary<string, MessageEntity>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the Endpoint entry is read: SharedAccessKeyName and SharedAccessKey are ignored and
        /// no client is authorized, unlike Service Bus, which refuses a client whose key does not
        /// match.
        /// </summary>
        public static Broker FromConnectionString(string connectionString) {
            var endpoint = (connectionString ?? string.Empty).Split(';')
                .Select(x => x.Split(new[] { '=' }, 2))
                .Where(x => x.Length == 2 && x[0].Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase))
                .Select(x => x[1].Trim())
                .FirstOrDefault();
            if(string.IsNullOrEmpty(endpoint)) {
                throw new ArgumentException("The connection string has no endpoint.", "connectionString");
            }
            lock(brokers) {
                Broker broker;
                if(!brokers.TryGetValue(endpoint, out broker)) {
                    broker = new Broker();
                    brokers.Add(endpoint, broker);
                }
                return broker;
            }
        }

        public MessageEntity GetQueue(string path) {
            lock(this) {
                MessageEntity queue;
                if(!Queues.TryGetValue(path, out queue)) {
                    throw new MessagingEntityNotFoundException(path);
                }
                return queue;
            }
        }

        public Dictionary<string, MessageEntity> GetTopic(string path) {
            lock(this) {
                Dictionary<string, MessageEntity> subscriptions;
                if(!Topics.TryGetValue(path, out subscriptions)) {
                    throw new MessagingEntityNotFoundException(path);
                }
                return subscriptions;
            }
        }
    }

    public class MessagingEntityNotFoundException : Exception {
        public MessagingEntityNotFoundException(string path) : base(string.Format("The messaging entity '{0}' could not be found.", path)) { }
    }
}
