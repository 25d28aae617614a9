/*
 * Logging verbosity, rising from None (0) through Errors (1) to All (2).
 */
namespace wellevia.Logging
{
    public enum LogLevel
    {
        None = 0,
        Errors = 1,
        All = 2,
    }
}
