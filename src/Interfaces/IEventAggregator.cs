/*
 * Contract for EventAggregator: typed publish, a subscribe that returns a token, and removal by
 * token or all at once.
 */
using System;

namespace wellevia.Interfaces
{
    interface IEventAggregator
    {
        void Publish<T>(T message);
        Guid Subscribe<T>(Action<T> action);
        void Unsubscribe(Guid token);
        void ClearSubscriptions();
    }
}
