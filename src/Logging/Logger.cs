/*
 * Logs to a file without blocking callers. Each log call checks the current LogLevel, formats a
 * timestamped header line and adds it to an unbounded BlockingCollection. A long-running
 * background task takes entries one at a time and appends each to the file. Write failures are not
 * thrown to callers; they are raised through the LogFailure event on that background thread.
 * Exception messages are gathered from nested and aggregate exceptions, with duplicate texts
 * removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace wellevia.Logging
{
    internal class Logger : ILogger
    {
        private readonly string _logFile;
        private readonly BlockingCollection<string> _logQueue;

        internal Logger(string logFile)
        {
            _logFile = logFile;
            _logQueue = new BlockingCollection<string>();
            // The consumer starts at construction, so the file may be written as soon as the first
            // entry is queued. LongRunning gives the blocking loop its own thread instead of tying
            // up a pool thread.
            Task.Factory.StartNew(() => WriteToFile(), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Error event handler.
        /// </summary>
        public event EventHandler<LogFailureEventArgs> LogFailure;

        /// <summary>
        /// Log level.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// The caller-info parameters are filled by the compiler at the call site. Passing them
        /// explicitly overrides that.
        /// </summary>
        public void Error(Exception exception,
            [System.Runtime.CompilerServices.CallerFilePathAttribute] string memberClass = "",
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
            {
                var sb = new StringBuilder();
                // The leading newline puts the exception text on the line below the header.
                sb.Append(Environment.NewLine).Append(AggregateMessages(exception));
                AddToQueue(sb.ToString(), "ERR", memberClass, memberName, lineNumber);
            }
        }

        public void Error(
            string message, Exception exception,
            [System.Runtime.CompilerServices.CallerFilePathAttribute] string memberClass = "",
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
            {
                var sb = new StringBuilder();
                sb.Append(message)
                    .Append(Environment.NewLine)
                    .Append(AggregateMessages(exception));
                AddToQueue(sb.ToString(), "ERR", memberClass, memberName, lineNumber);
            }
        }

        /// <summary>
        /// This overload has no caller-info parameters, so the entry carries only the timestamp and
        /// type tag.
        /// </summary>
        public void Error(string message)
        {
            if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
            {
                AddToQueue(message, "ERR");
            }
        }

        public void Warn(
            Exception exception,
            [System.Runtime.CompilerServices.CallerFilePathAttribute] string memberClass = "",
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            // Warnings use the same gate as errors, so they are logged at Errors or All.
            if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
            {
                var sb = new StringBuilder();
                sb.Append(Environment.NewLine).Append(AggregateMessages(exception));
                AddToQueue(sb.ToString(), "WRN", memberClass, memberName, lineNumber);
            }
        }

        public void Warn(
            string message, Exception exception,
            [System.Runtime.CompilerServices.CallerFilePathAttribute] string memberClass = "",
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
            {
                var sb = new StringBuilder();
                sb.Append(message)
                    .Append(Environment.NewLine)
                    .Append(AggregateMessages(exception));
                AddToQueue(sb.ToString(), "WRN", memberClass, memberName, lineNumber);
            }
        }

        public void Warn(string message)
        {
            if (LogLevel == LogLevel.Errors || LogLevel == LogLevel.All)
            {
                AddToQueue(message, "WRN");
            }
        }

        public void Info(string message)
        {
            // Informational messages are logged only at All.
            if (LogLevel == LogLevel.All)
            {
                AddToQueue(message, "INF");
            }
        }

        private void WriteToFile()
        {
            // The loop ends only once the collection is marked complete and empty. TryTake with -1
            // waits indefinitely for the next entry.
            while (!_logQueue.IsCompleted)
            {
                if (_logQueue.TryTake(out var item, -1))
                {
                    try
                    {
                        // Adds a trailing newline only when the entry lacks one, so each entry
                        // ends exactly one line. The file is opened and closed for every entry.
                        if (item.EndsWith(Environment.NewLine))
                        {
                            File.AppendAllText(_logFile, item);
                        }
                        else
                        {
                            File.AppendAllText(_logFile, item 
                                + Environment.NewLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Runs on the background writer thread, so handlers must marshal to the UI
                        // thread themselves. The failed entry is dropped.
                        LogFailure?.Invoke(this, new LogFailureEventArgs(ex.Message));
                    }
                }
            }
        }

        private void AddToQueue(string message, string messageType, 
            string memberClass, string memberName, int lineNumber)
        {
            // Header format: date, time with milliseconds and UTC offset, then type, source file
            // name without its folder or extension, member and line. For example: "[ERR] [Logger]
            // [WriteToFile] [42] text" after the timestamp.
            _logQueue.TryAdd($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff zzz}" +
                $" [{messageType}] [{Path.GetFileNameWithoutExtension(memberClass)}]" +
                $" [{memberName}] [{lineNumber}] {message}");
        }

        private void AddToQueue(string message, string messageType)
        {
            _logQueue.TryAdd($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff zzz}" +
                $" [{messageType}] {message}");
        }

        /// <summary>
        /// Joins the distinct messages with spaces, in the order they are found. If an outer "X"
        /// wraps "Y", which wraps another "X", the result is "X Y".
        /// </summary>
        private string AggregateMessages(Exception ex)
        {
            var messages = new List<string>();
            foreach (var innerEx in GetInnerExceptions(ex))
            {
                if (!messages.Contains(innerEx.Message))
                {
                    messages.Add(innerEx.Message);
                }
            }

            return string.Join(" ", messages);
        }

        /// <summary>
        /// Yields an exception, then the children of any aggregate, then its InnerException, all
        /// depth first. For an aggregate, InnerException is also its first inner exception, so that
        /// branch is visited twice; the message dedup in AggregateMessages hides the repeat. With
        /// maxDepth 8, at most eight nested levels are returned.
        /// </summary>
        private IEnumerable<Exception> GetInnerExceptions(Exception ex, int maxDepth = 8)
        {
            if (ex is null)
            {
                yield break;
            }

            if (maxDepth <= 0)
            {
                yield break;
            }

            yield return ex;

            if (ex is AggregateException aggEx)
            {
                foreach (var innerEx in aggEx.InnerExceptions.SelectMany(x =>
                    GetInnerExceptions(x, maxDepth - 1)))
                {
                    yield return innerEx;
                }
            }

            foreach (var innerEx in GetInnerExceptions(ex.InnerException, maxDepth - 1))
            {
                yield return innerEx;
            }
        }
    }
}
