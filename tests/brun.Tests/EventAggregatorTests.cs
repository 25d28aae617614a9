/*
 * Checks that a published message reaches handlers for its own type and for base types, in
 * subscription order, and that unsubscribing works, even from inside a running handler.
 */
using System;
using System.Collections.Generic;
using wellevia.Common;
using wellevia.Events;
using Xunit;

namespace wellevia.Tests
{
    public class EventAggregatorTests
    {
        [Fact]
        public void MessageReachesItsTypeAndBaseTypesUntilUnsubscribed()
        {
            var eventAggregator = new EventAggregator();
            var received = new List<string>();
            var token = eventAggregator.Subscribe<SaveDataEvent>(e => received.Add("save"));
            eventAggregator.Subscribe<object>(e => received.Add("object"));
            eventAggregator.Subscribe<LoadDataEvent>(e => received.Add("load"));

            eventAggregator.Publish(new SaveDataEvent());
            // LoadDataEvent's handler is skipped, while the object handler also receives the
            // SaveDataEvent.
            Assert.Equal(new[] { "save", "object" }, received);

            received.Clear();
            eventAggregator.Unsubscribe(token);
            eventAggregator.Publish(new SaveDataEvent());
            Assert.Equal(new[] { "object" }, received);

            received.Clear();
            // The variable must exist before the lambda captures it, so the handler can
            // unsubscribe its own token.
            var once = Guid.Empty;
            once = eventAggregator.Subscribe<SaveDataEvent>(e => { received.Add("once"); eventAggregator.Unsubscribe(once); });
            eventAggregator.Subscribe<SaveDataEvent>(e => received.Add("after"));
            eventAggregator.Publish(new SaveDataEvent());
            // The handler that removes itself mid-publish does not stop the handler added after it
            // from running.
            Assert.Equal(new[] { "object", "once", "after" }, received);
        }
    }
}
