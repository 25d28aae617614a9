/*
 * Checks that the log level filters entries by severity and that a log file which cannot be
 * written raises LogFailure.
 */
using System;
using System.IO;
using System.Threading;
using wellevia.Logging;
using Xunit;

namespace wellevia.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void EachLevelWritesWhatItShould()
        {
            var file = Path.GetTempFileName();
            ILogger log = new Logger(file);

            // Before a level is set, even an error is not written.
            log.Error("none-error");
            log.LogLevel = LogLevel.Errors;
            log.Info("errors-info");
            log.Warn("errors-warn");
            // An error entry carries the calling class and method names and the inner exception's
            // message.
            log.Error("errors-error", new InvalidOperationException("inner-message"));
            log.LogLevel = LogLevel.All;
            log.Info("all-info");

            // Entries reach the file after a delay, so the file is polled until the last entry
            // appears.
            var text = WaitFor(file, "all-info");
            Assert.DoesNotContain("none-error", text);
            Assert.DoesNotContain("errors-info", text);
            Assert.Contains("[WRN] errors-warn", text);
            Assert.Contains("[ERR] [LoggingTests] [EachLevelWritesWhatItShould]", text);
            Assert.Contains("inner-message", text);
            Assert.Contains("[INF] all-info", text);
        }

        [Fact]
        public void UnwritableLogFileRaisesLogFailure()
        {
            // The folder named by a new Guid does not exist, so writing the file fails.
            var log = new Logger(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "brun.log")) { LogLevel = LogLevel.Errors };
            var failed = new ManualResetEventSlim();
            log.LogFailure += (s, e) => failed.Set();

            log.Error("cannot be written");

            // The failure may be reported after Error returns, so the test waits up to ten
            // seconds.
            Assert.True(failed.Wait(TimeSpan.FromSeconds(10)));
        }

        private static string WaitFor(string file, string text)
        {
            // Up to 100 tries of at least 300 ms each, about 30 seconds in all.
            for (var i = 0; i < 100; i++)
            {
                // reads only once the logger has stopped writing: under Mono an open reader makes its appends fail
                var length = new FileInfo(file).Length;
                Thread.Sleep(300);
                // The file is read only when it is non-empty and its length did not change during
                // the sleep.
                if (length > 0 && length == new FileInfo(file).Length)
                {
                    var content = File.ReadAllText(file);
                    if (content.Contains(text))
                    {
                        return content;
                    }
                }
            }
            // After the last try the content is returned anyway, so the asserts show what was
            // written.
            return File.ReadAllText(file);
        }
    }
}
