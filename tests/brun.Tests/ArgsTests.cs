/*
 * Checks that a ProcessArgsEvent handled by UtilsService publishes the events that open a tab or
 * close the desktop view, and that ArgsService reads instance names, flags and name=value
 * arguments.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using wellevia.Common;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Logging;
using wellevia.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wellevia.Tests
{
    public class ArgsTests
    {
        [Fact]
        public void ProcessArgsOpensTheChosenTabOrExits()
        {
            var eventAggregator = new EventAggregator();
            var messages = new List<object>();
            // A handler for object receives every published message, so each event UtilsService
            // publishes in reply is captured.
            eventAggregator.Subscribe<object>(messages.Add);
            // The instance is not kept; the test relies on the subscriptions it makes to the
            // aggregator.
            new UtilsService(new Logger(Path.GetTempFileName()), eventAggregator, new ArgsService(new string[0]), new HttpClient());

            eventAggregator.Publish(new ProcessArgsEvent(new[] { "-settings" }));

            Assert.Contains(messages, x => x is ShowConfigViewEvent);
            Assert.Contains(messages, x => x is TabChangedEvent tab && tab.TabType == TabType.Settings);
            Assert.DoesNotContain(messages, x => x is CloseDesktopViewEvent);

            messages.Clear();
            eventAggregator.Publish(new ProcessArgsEvent(new[] { "-exit" }));

            Assert.Contains(messages, x => x is CloseDesktopViewEvent);
            Assert.DoesNotContain(messages, x => x is ShowConfigViewEvent);
        }

        [Fact]
        public void ArgsServiceReadsInstanceFlagsAndValues()
        {
            // A config file name of the form brun_<name>.cfg gives the instance name.
            Assert.Equal("Work", new ArgsService(new[] { "brun_Work.cfg" }).InstanceName);
            Assert.Equal("Home", new ArgsService(new[] { "-i=Home" }).InstanceName);

            var args = new ArgsService(new[] { "-Settings", "-settings", "-a=b=c", "-x=1" });

            Assert.Equal("true", args.GetArgValue("-settings"));
            // A value that itself contains a second '=' yields null.
            Assert.Null(args.GetArgValue("-a"));
            Assert.Equal("1", args.GetArgValue("-x"));
            Assert.Null(args.InstanceName);
            // "-Settings" and "-settings" appear once, "-a" is dropped, and values are left out of
            // the list.
            Assert.Equal("-settings -x", args.GetArgValues());
        }
    }
}
