using System;
using System.Collections.Generic;
using System.IO;
using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Logging;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class ArgsTests
    {
        [Fact]
        public void ProcessArgsOpensTheChosenTabOrExits()
        {
            var eventAggregator = new EventAggregator();
            var messages = new List<object>();
            eventAggregator.Subscribe<object>(messages.Add);
            var log = new Logger(Path.GetTempFileName());
            new UtilsService(log, eventAggregator, new ArgsService(new string[0]), new System.Net.Http.HttpClient());

            eventAggregator.Publish(new ProcessArgsEvent(new[] { "-settings" }));

            Assert.Contains(messages, x => x is ShowConfigViewEvent);
            Assert.Contains(messages, x => x is TabChangedEvent tab && tab.TabType == TabType.Settings);
            Assert.DoesNotContain(messages, x => x is CloseDesktopViewEvent);

            messages.Clear();
            eventAggregator.Publish(new ProcessArgsEvent(new[] { "-exit" }));

            Assert.Contains(messages, x => x is CloseDesktopViewEvent);
            Assert.DoesNotContain(messages, x => x is ShowConfigViewEvent);
        }
    }
}
