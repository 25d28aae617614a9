/*
 * Declares the logging contract the services use: errors and warnings given as an exception, a
 * message with an exception, or a message alone, plus plain info messages, a settable LogLevel and
 * a LogFailure event.
 */
using System;
using System.Runtime.CompilerServices;

namespace wellevia.Logging
{
    internal interface ILogger
    {
        event EventHandler<LogFailureEventArgs> LogFailure;

        LogLevel LogLevel { get; set; }

        /// <summary>
        /// The caller-info attributes let the compiler fill in the calling file path, member and
        /// line, and memberClass receives the file path, not a class name. The message-only
        /// overloads carry no caller information.
        /// </summary>
        void Error(Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
        void Error(string message, Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
        void Error(string message);

        void Warn(Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
        void Warn(string message, Exception exception, [CallerFilePath] string memberClass = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
        void Warn(string message);

        void Info(string message);
    }
}
