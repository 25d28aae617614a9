/*
 * Event arguments that carry one error message string to event handlers.
 */
using System;

namespace wellevia.Logging
{
    public class LogFailureEventArgs : EventArgs
    {
        public LogFailureEventArgs(string error)
        {
            Error = error;
        }

        /// <summary>
        /// Set only by the constructor, which does not check for null.
        /// </summary>
        public string Error { get; private set; }
    }
}
