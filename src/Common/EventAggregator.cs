/*
 * Routes messages from publishers to subscribed handlers by message type, keeping every
 * subscription in one list that all methods lock. Subscribe stores a Subscription under a fresh
 * token and returns it. Publish snapshots the list and calls each matching handler synchronously
 * on the publishing thread. Unsubscribe removes subscriptions by token, and ClearSubscriptions
 * removes them all.
 */
using System;
using System.Collections.Generic;
using wellevia.Interfaces;

namespace wellevia.Common
{
    sealed class EventAggregator : IEventAggregator
    {
        readonly List<Subscription> _subscriptions = new List<Subscription>();
        public void Publish<T>(T message)
        {
            var messageType = typeof(T);
            Subscription[] subscriptions;
            // Copying under the lock lets handlers run without holding it, and a handler that
            // subscribes or unsubscribes does not change the array this loop walks.
            lock (_subscriptions)
                subscriptions = _subscriptions.ToArray();
            for (var i = 0; i < subscriptions.Length; i++)
            {
                var subscription = subscriptions[i];
                // Matching uses typeof(T), not the runtime type, so a subscriber registered for a
                // base type also receives messages published as a derived type.
                if (subscription.Type.IsAssignableFrom(messageType))
                    subscription.Handle(message);
            }
        }
        public Guid Subscribe<T>(Action<T> action)
        {
            // A null action throws before any subscription is created or added.
            if (action == null)
                throw new NullReferenceException("action");
            var type = typeof(T);
            var token = Guid.NewGuid();
            var subscription = new Subscription(type, action, token);
            lock (_subscriptions)
                _subscriptions.Add(subscription);
            return token;
        }
        public void Unsubscribe(Guid token)
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(x => x.Token == token);
        }
        public void ClearSubscriptions()
        {
            lock (_subscriptions)
                _subscriptions.Clear();
        }
    }
}
