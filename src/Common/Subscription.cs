/*
 * Holds one subscriber's message type, handler and token; the handler is stored untyped and cast
 * back to Action<T> on each Handle call.
 */
using System;

namespace wellevia.Common
{
    sealed class Subscription
    {
        internal Subscription(Type type, object handler, Guid token)
        {
            Type = type;
            Handler = handler;
            Token = token;
        }
        internal void Handle<T>(T message) => ((Action<T>)Handler).Invoke(message);
        internal Type Type { get; }
        object Handler { get; }
        internal Guid Token { get; }
    }
}
