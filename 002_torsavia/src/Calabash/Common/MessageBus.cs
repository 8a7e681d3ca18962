/*
 * Subscriptions are kept per exact type, so Publish<T> reaches only handlers subscribed with that
 * same T and not those of a base type. Subscre inserts each handler at its sorted position.
 * Publish copies the list under the lock and calls the handlers outside it. Desubscre removes one
 * matching entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calabash.Common
{
    /// <summary>
    /// Delivers each message synchronously on the publisher's thread to the handlers subscribed to
    /// its type, in ascending order (equal orders in subscription order). A handler that throws is
    /// logged and the rest still run.
    /// </summary>
    internal class MessageBus : IMessageBus
    {
        private class Subscription
        {
            public Subscription(Delegate handler, int order)
            {
                this.Handler = handler;
                this.Order = order;
            }

            public Delegate Handler { get; }

            public int Order { get; }
        }

        private readonly object lockObject = new object();
        private readonly Dictionary<Type, List<Subscription>> subscriptions = new Dictionary<Type, List<Subscription>>();
        private readonly ILogger logger;

        public MessageBus(ILoggerProvider loggerProvider)
        {
            this.logger = loggerProvider.GetLogger("MessageBus");
        }

        public void Publish<T>(T message) where T : class
        {
            List<Subscription> handlers;
            lock (this.lockObject)
            {
                if (!this.subscriptions.TryGetValue(typeof(T), out var list))
                {
                    return;
                }
                // Because of this copy, handlers can subscribe or unsubscribe during delivery
                // without changing the current round, and the lock is not held while handlers run.
                handlers = list.ToList();
            }
            foreach (var subscription in handlers)
            {
                try
                {
                    ((Action<T>)subscription.Handler).Invoke(message);
                }
                catch (Exception err)
                {
                    this.logger.Error($"handler of {typeof(T).FullName} failed: {err}");
                }
            }
        }

        public void Subscre<T>(Action<T> handler, int hanlderOrde = 9999) where T : class
        {
            lock (this.lockObject)
            {
                if (!this.subscriptions.TryGetValue(typeof(T), out var list))
                {
                    list = new List<Subscription>();
                    this.subscriptions.Add(typeof(T), list);
                }
                // The new entry goes after the last entry whose Order is less than or equal to its
                // own. With orders [1, 5, 5, 9], a new 5 gets FindLastIndex 2 and index 3, so it
                // goes after the existing 5s and before 9. When no entry qualifies, -1 + 1 puts it
                // first.
                var index = list.FindLastIndex(p => p.Order <= hanlderOrde) + 1;
                list.Insert(index, new Subscription(handler, hanlderOrde));
            }
        }

        public void Desubscre<T>(Action<T> handler) where T : class
        {
            lock (this.lockObject)
            {
                if (this.subscriptions.TryGetValue(typeof(T), out var list))
                {
                    // Delegate equality compares target and method, so the same method on the same
                    // object matches. Only the first match is removed, so a handler subscribed
                    // twice needs two calls.
                    var index = list.FindIndex(p => p.Handler.Equals(handler));
                    if (index >= 0)
                    {
                        list.RemoveAt(index);
                    }
                }
            }
        }
    }
}
